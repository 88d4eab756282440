/*
 * Carries the ship's animation state as one ArkWire message and keeps a local estimate of host
 * time. ToWire writes every scalar and vector into a fixed 40-float array and folds the small
 * integers and booleans into the Flags word via Code. FromWire reads the same slots back, so both
 * sides must change together whenever a field is added or moved. NetClock turns ping replies, or
 * one-way timestamps before the first ping, into an offset that Host adds to local time.
 */
using UnityEngine;

namespace StationShip
{
    /// <summary>The ship's animation state as plain numbers, packed into and read back from a
    /// wire message.</summary>
    public sealed class ShipState
    {
        /// <summary>Which kind of move is underway.</summary>
        public const int Run_None = 0;
        public const int Run_Load = 1;
        public const int Run_InStand = 2;
        public const int Run_Count = 3;
        public const int Run_Climb = 4;

        /// <summary>
        /// Travels in the message's own Seq field, not in the float array.
        /// </summary>
        public ushort Seq;

        /// <summary>
        /// Sent in the message's Index field and cast back to ushort on read.
        /// </summary>
        public ushort Tower;

        public int Run, Phase, Pending;
        public bool Flying, Frozen, DoorFree, Flames, Belts, Auto, FlatDone;
        public float HostTime;
        public float Clock;
        public float Rate;
        public float Yaw;

        public float Height;

        public float LegU;

        /// <summary>
        /// Starts at 1, so RunRate during Run_Load equals Rate until a crane factor is set.
        /// </summary>
        public float Crane = 1;

        public float RootYaw;

        public float SimClock;

        public Vector3 HullPos;
        public Vector3 HullEuler;
        public Vector3 RootPos;

        public Vector3 Pivot;
        public Vector3 Home;

        public Vector3 LastPos;

        public ShipSeg Seg;

        /// <summary>Number of floats in a state message.</summary>
        public const int Count = 40;

        /// <summary>Rate the current move runs at: <i>Rate</i> scaled by <i>Crane</i> while loading,
        /// backwards while counting, forwards while climbing.</summary>
        public float RunRate
        {
            get
            {
                // Run_None, Run_InStand and any unknown value fall to the default and give 0.
                switch (Run)
                {
                    case Run_Load:
                        return Rate * Crane;
                    case Run_Count:
                        return -1;
                    case Run_Climb:
                        return 1;
                    default:
                        return 0;
                }
            }
        }

        /// <summary>Packs the run, phase, pending step, the flags and the segment kind into one
        /// field.</summary>
        public uint Code()
        {
            // Bits 0-2 hold Run, 3-5 Phase, 6-7 Pending, 8-14 the seven flags and 15-16 the
            // segment kind; wider values are cut by the masks. Run_Count with Phase 2, Pending 1
            // and Flying gives 3 + 16 + 64 + 256 = 339.
            uint f = (uint)(Run & 7);
            f |= (uint)((Phase & 7) << 3);
            f |= (uint)((Pending & 3) << 6);
            if (Flying) { f |= 256; }
            if (Frozen) { f |= 512; }
            if (DoorFree) { f |= 1024; }
            if (Flames) { f |= 2048; }
            if (Belts) { f |= 4096; }
            if (Auto) { f |= 8192; }
            if (FlatDone) { f |= 16384; }
            // Only kinds 0 to 3 survive the two-bit field.
            f |= (uint)((Seg.Kind & 3) << 15);
            return f;
        }

        static void Put(float[] n, int at, Vector3 v)
        {
            n[at] = v.x; n[at + 1] = v.y; n[at + 2] = v.z;
        }

        static Vector3 Get(float[] n, int at)
        {
            return new Vector3(n[at], n[at + 1], n[at + 2]);
        }

        public ArkWire ToWire(ushort uid)
        {
            // Slots 0-8 are scalars and 9-26 six vectors; 27-39 hold the segment, ending exactly
            // at Count.
            var n = new float[Count];
            n[0] = HostTime;
            n[1] = Clock;
            n[2] = Rate;
            n[3] = Yaw;
            n[4] = Height;
            n[5] = LegU;
            n[6] = Crane;
            n[7] = RootYaw;
            n[8] = SimClock;
            Put(n, 9, HullPos);
            Put(n, 12, HullEuler);
            Put(n, 15, RootPos);
            Put(n, 18, Pivot);
            Put(n, 21, Home);
            Put(n, 24, LastPos);
            n[27] = Seg.Start;
            n[28] = Seg.Time;
            n[29] = Seg.Ramp;
            n[30] = Seg.Top;
            Put(n, 31, Seg.From);
            Put(n, 34, Seg.To);
            Put(n, 37, Seg.Vel);
            return new ArkWire
            {
                Kind = ArkKind.State, Uid = uid, Seq = Seq, Flags = Code(),
                Index = Tower, Nums = n,
            };
        }

        /// <summary>Null when the message carries fewer than <see cref="Count"/> numbers.</summary>
        public static ShipState FromWire(ArkWire w)
        {
            var n = w.Nums;
            // Short or missing arrays are rejected before any slot is read, so callers must handle
            // null.
            if (n == null || n.Length < Count)
            {
                return null;
            }
            uint f = w.Flags;
            return new ShipState
            {
                Seq = w.Seq,
                Tower = (ushort)w.Index,
                Run = (int)f & 7,
                Phase = (int)f >> 3 & 7,
                Pending = (int)f >> 6 & 3,
                Flying = (f & 256) != 0,
                Frozen = (f & 512) != 0,
                DoorFree = (f & 1024) != 0,
                Flames = (f & 2048) != 0,
                Belts = (f & 4096) != 0,
                Auto = (f & 8192) != 0,
                FlatDone = (f & 16384) != 0,
                HostTime = n[0],
                Clock = n[1],
                Rate = n[2],
                Yaw = n[3],
                Height = n[4],
                LegU = n[5],
                Crane = n[6],
                RootYaw = n[7],
                SimClock = n[8],
                HullPos = Get(n, 9),
                HullEuler = Get(n, 12),
                RootPos = Get(n, 15),
                Pivot = Get(n, 18),
                Home = Get(n, 21),
                LastPos = Get(n, 24),
                Seg = new ShipSeg
                {
                    Kind = (int)f >> 15 & 3,
                    Start = n[27],
                    Time = n[28],
                    Ramp = n[29],
                    Top = n[30],
                    From = Get(n, 31),
                    To = Get(n, 34),
                    Vel = Get(n, 37),
                },
            };
        }
    }

    /// <summary>Estimates the offset from local to host time, from round-trip pings or, until a
    /// ping has arrived, from one-way samples.</summary>
    public sealed class NetClock
    {
        float _off, _rttAt;
        /// <summary>
        /// Starts at the largest float so the first ping can never be rejected as slow.
        /// </summary>
        float _rtt = float.MaxValue;
        bool _have, _pinged;
        /// <summary>
        /// Reads -1 until a ping has been accepted.
        /// </summary>
        public float Rtt => _pinged ? _rtt : -1;

        public void Reset()
        {
            // The last offset is kept, so Host keeps working until new samples replace it.
            _have = _pinged = false;
            _rtt = float.MaxValue;
        }

        /// <summary>Takes a new round trip unless it is more than 25% slower than the one kept
        /// within the last 30 s.</summary>
        public void Ping(float sent, float hostTime, float received)
        {
            float t = Mathf.Max(0f, received - sent);
            // With a kept trip of 0.2 s the limit is 0.26 s, so a 0.27 s trip within 30 s of it is
            // ignored.
            if (_pinged && t > _rtt * 1.25f + 0.01f && received - _rttAt < 30f)
            {
                return;
            }
            // Assumes equal travel both ways: sent 10.0, received 10.2 and host time 55.1 give an
            // offset of 45.0.
            _off = hostTime - (sent + received) * 0.5f;
            _rtt = t;
            _rttAt = received;
            _have = _pinged = true;
        }

        public void Sample(float hostTime, float now)
        {
            // Once a round trip exists, one-way samples are ignored.
            if (_pinged)
            {
                return;
            }
            float off = hostTime - now;
            // A larger offset is taken at once, while a smaller one can only lower the kept offset
            // by 2 ms per sample.
            _off = _have ? Mathf.Max(off, _off - 0.002f) : off;
            _have = true;
        }

        public float Host(float now)
        {
            // Before any ping or sample the offset is 0, so this returns local time unchanged.
            return now + _off;
        }
    }
}
