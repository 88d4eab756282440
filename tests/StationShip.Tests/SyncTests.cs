/*
 * Tests the pieces that follow the host's ship on other machines. SeqClock keeps a clock and works
 * off small gaps to the host's value. PoseBuffer blends between stored poses and holds at the
 * ends. ShipFollower accepts only newer states, with sequence numbers that wrap. ShipState must
 * survive a round trip through its wire form. The numbers in the asserts come from the rates and
 * times passed in.
 */
using System.Reflection;
using UnityEngine;
using Xunit;

namespace StationShip.Tests
{
    public class SyncTests
    {
        [Fact]
        public void SeqClock_SnapsWhenAskedOrFarOff_AndOtherwiseWorksTheGapOffSlowly()
        {
            var c = new SeqClock();
            // 10 at host time 100, rate 2, now 100.5: 10 + 0.5 × 2 = 11, and snapped.
            c.Set(10f, 100f, 2f, 100.5f, true);
            Assert.Equal(11f, c.Value, 4);

            // The target 11.5 is 0.5 ahead of 11, close enough to glide.
            c.Set(11.5f, 100.5f, 2f, 100.5f, false);             // half a second ahead: glide
            Assert.Equal(11f, c.Value, 4);
            // A step of 0.02 s adds 2 × 0.02 = 0.04 from the rate, plus 0.005 of the gap.
            Assert.Equal(11f + 0.04f + 0.005f, c.Step(0.02f), 4);
            for (int i = 0; i < 99; i++) c.Step(0.02f);
            // 100 steps of 0.005 use up the 0.5 gap.
            Assert.Equal(11f + 100 * 0.04f + 0.5f, c.Value, 3);
            Assert.Equal(c.Value + 0.04f, c.Step(0.02f), 3);       // the gap is gone

            c.Set(30f, 0f, 1f, 0f, false);                         // more than a second off: jump
            Assert.Equal(30f, c.Value, 4);
        }

        [Fact]
        public void PoseBuffer_Blends_DeadReckonsBriefly_AndHoldsAtTheEnds()
        {
            var b = new PoseBuffer();
            // An empty buffer has no pose to give.
            Assert.False(b.At(1f, out _, out _, out _));
            var v = new Vector3(10f, 0f, 0f);
            // Samples at t = 1 (origin) and t = 2 (x = 10), both moving 10 per second along x.
            b.Add(1f, Vector3.zero, Quaternion.identity, v);
            b.Add(2f, v, Quaternion.Euler(0f, 90f, 0f), v);
            b.Add(2f, Vector3.one, Quaternion.identity, v);                  // not newer: dropped
            Vector3 At(float t) { b.At(t, out Vector3 p, out _, out _); return p; }

            Assert.True(b.At(1.5f, out Vector3 pos, out Quaternion rot, out _));
            // Halfway between the samples: x = 5, and a 45 degree turn.
            Near.Is(new Vector3(5f, 0f, 0f), pos);
            Near.Is(Quaternion.Euler(0f, 45f, 0f) * Vector3.forward, rot * Vector3.forward);
            // Past the last sample it moves on by velocity: 10 + 0.1 × 10 = 11.
            Near.Is(new Vector3(11f, 0f, 0f), At(2.1f));
            // At t = 5 it moves on for 0.25 s at most: 10 + 0.25 × 10 = 12.5.
            Near.Is(new Vector3(12.5f, 0f, 0f), At(5f));                     // a quarter second at most
            // Before the first sample it holds the first pose.
            Near.Is(Vector3.zero, At(0f));

            // Samples at times 3 to 31 bring the total to 31, so the sample at t = 1 is dropped
            // and the oldest left is the one at t = 2.
            for (int i = 3; i <= 31; i++) b.Add(i, Vector3.zero, Quaternion.identity, Vector3.zero);
            Near.Is(v, At(0f));                                              // 30 kept: the oldest went first
        }

        /// <summary>
        /// Rate 2 and Crane 1.5 are the same in every state.
        /// </summary>
        private static ShipState State(ushort seq, int run, float clock, float hostTime, float segStart = 0f, float sim = 0f) =>
            new ShipState { Seq = seq, Run = run, Clock = clock, HostTime = hostTime, Rate = 2f, Crane = 1.5f, SimClock = sim,
                            Seg = new ShipSeg { Kind = 1, Start = segStart } };

        [Fact]
        public void Follower_TakesNewerStates_AndFollowsTheHostsClocks()
        {
            var f = new ShipFollower();
            // Loading from 20 at host time 100, now 100.5: 20 + 0.5 × 2 × 1.5 = 21.5. The sim
            // clock goes 5 + 0.5 = 5.5.
            Assert.True(f.Accept(State(65530, ShipState.Run_Load, 20f, 100f, 0f, 5f), 100.5f));
            Assert.Equal(20f + 0.5f * 3f, f.RunClock.Value, 4);     // loading runs at Rate x Crane
            Assert.Equal(5.5f, f.SimClock.Value, 4);

            // An older number and an equal one are both refused, and each counts in Older.
            Assert.False(f.Accept(State(65529, ShipState.Run_Load, 99f, 100f), 101f));
            Assert.False(f.Accept(State(65530, ShipState.Run_Load, 99f, 100f), 101f));
            Assert.Equal(2, f.Older);

            // The same run a little off glides; the same segment glides too.
            Assert.True(f.Accept(State(65531, ShipState.Run_Load, 22.2f, 101f, 0f, 6.3f), 101f));
            // 22.2 is a small gap from 21.5 in the same run, so the clock glides instead of
            // jumping.
            Assert.Equal(21.5f, f.RunClock.Value, 4);
            Assert.Equal(5.5f, f.SimClock.Value, 4);

            // A new run and a new segment snap; a count runs backwards; numbers wrap past 65535.
            Assert.True(f.Accept(State(65535, ShipState.Run_Count, 10f, 102f, 3f, 6f), 102f));
            Assert.Equal(10f, f.RunClock.Value, 4);
            Assert.Equal(6f, f.SimClock.Value, 4);
            // The count goes from 10 to 9 in one second.
            Assert.Equal(9f, f.RunClock.Step(1f), 4);
            // Sequence 2 after 65535 is newer, since the numbers wrap.
            Assert.True(f.Accept(State(2, ShipState.Run_Climb, 0f, 103f, 3f, 8f), 103f));
            Assert.Equal(1f, f.RunClock.Step(1f), 4);
        }

        [Fact]
        public void ShipState_ComesBackFromTheWire_FieldForField()
        {
            // Every field gets a different value, so a swapped or dropped field shows up.
            var s = new ShipState
            {
                Seq = 4321, Tower = 65000, Run = ShipState.Run_Climb, Phase = (int)ShipPhase.Brake, Pending = 3,
                HostTime = 1.5f, Clock = 2.5f, Rate = 3.5f, Yaw = 4.5f, Height = 5.5f, LegU = 6.5f, Crane = 7.5f,
                RootYaw = 8.5f, SimClock = 9.5f,
                HullPos = new Vector3(1f, 2f, 3f), HullEuler = new Vector3(4f, 5f, 6f), RootPos = new Vector3(7f, 8f, 9f),
                Pivot = new Vector3(10f, 11f, 12f), Home = new Vector3(13f, 14f, 15f), LastPos = new Vector3(16f, 17f, 18f),
                Seg = new ShipSeg
                {
                    Kind = 2, From = new Vector3(19f, 20f, 21f), To = new Vector3(22f, 23f, 24f), Vel = new Vector3(25f, 26f, 27f),
                    Start = 28f, Time = 29f, Ramp = 30f, Top = 31f,
                },
            };
            Same(s, ShipState.FromWire(s.ToWire(77)));

            // Each flag bit travels alone.
            foreach (FieldInfo flag in typeof(ShipState).GetFields())
            {
                if (flag.FieldType != typeof(bool)) continue;
                var one = new ShipState();
                flag.SetValue(one, true);
                Same(one, ShipState.FromWire(one.ToWire(1)));
            }

            // Too wide a run is cut to its three bits and spills into nothing else.
            ShipState wide = ShipState.FromWire(new ShipState { Run = 9, Phase = 2 }.ToWire(1));
            // 9 in three bits is 9 & 7 = 1, and Phase keeps its own 2.
            Assert.Equal(1, wide.Run);
            Assert.Equal(2, wide.Phase);
            // The layout Station's own flags use: run 2, phase 3, pending 1 and flying give 346.
            Assert.Equal(346u, new ShipState { Run = 2, Phase = 3, Pending = 1, Flying = true }.Code());

            // A wire one number short gives null.
            Assert.Null(ShipState.FromWire(new ArkWire { Kind = ArkKind.State, Nums = new float[ShipState.Count - 1] }));
        }

        private static void Same(ShipState want, ShipState got)
        {
            Assert.NotNull(got);
            // Constants such as the Run_ values are skipped; every other field must be equal.
            foreach (FieldInfo f in typeof(ShipState).GetFields())
                if (!f.IsLiteral) Assert.True(Equals(f.GetValue(want), f.GetValue(got)), $"{f.Name}: {f.GetValue(want)} became {f.GetValue(got)}");
        }
    }
}
