/*
 * Gathers the nested helper types, enums and static tables that the rest of the partial Station
 * class draws on, along with three small helpers: a status label for the current run, a per-light
 * colour picker and an audio cue starter. The static readonly fields hold colours, box corners,
 * shader property ids, name tables and preallocated Il2Cpp hit buffers. Being static, each of
 * these is shared by every Station instance rather than held once per ship. The nested classes are
 * plain state holders, except Track, which polls its audio for readiness, and Teardown, which runs
 * shutdown steps on its owning Station.
 */
using System;
using System.Collections.Generic;
using MelonLoader;
using UnityEngine;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;

namespace StationShip
{
    internal sealed partial class Station : INetThing
    {
        /// <summary>
        /// Builds the label from _run, and from _rate and _tt while loading. A negative _rate wins
        /// over any _tt, so a reversing load always reads ABORTING. Otherwise _tt is tested against
        /// rising limits: _tt = 100 fails the 48 test and passes the 193 test, giving "ON CRANE".
        /// Values other than Load, InStand and Count, None included, reach the final "LIFT OFF".
        /// </summary>
        private string RunWord()
        {
            if (_run == Run.Load)
            {
                if (_rate < 0f) return "ABORTING";
                if (_tt < 48f) return "CRANE";
                if (_tt < 193f) return "ON CRANE";
                return "CRANE DONE";
            }
            if (_run == Run.InStand) return "IN STAND";
            if (_run == Run.Count) return "COUNTDOWN";
            return "LIFT OFF";
        }

        /// <summary>
        /// Min and max corners of two boxes, one for the room and one for the door; every component
        /// of each Min is below the matching Max. The door box starts at x -4.8 and ends at -3.9,
        /// so it overlaps the room box, which starts at -3.98.
        /// </summary>
        private static readonly Vector3 AirRoomMin = new Vector3(-3.98f, -2.1f, -1.24f);
        private static readonly Vector3 AirRoomMax = new Vector3(-1.9f, 2.2f, 2.6f);
        private static readonly Vector3 AirDoorMin = new Vector3(-4.8f, -2.1f, -0.6f);
        private static readonly Vector3 AirDoorMax = new Vector3(-3.9f, 0.45f, 1.3f);
        /// <summary>
        /// Preallocated result buffer of 256 colliders, created once so queries need not allocate;
        /// its length caps how many results fit.
        /// </summary>
        private static readonly Il2CppReferenceArray<Collider> AirHits = new Il2CppReferenceArray<Collider>(256L);
        private static readonly Color32 AirRed = new Color32(255, 50, 40, 255);
        private static readonly Color32 AirGreen = new Color32(70, 255, 110, 255);
        private static readonly Color32 AirAmber = new Color32(255, 175, 40, 255);
        private static readonly Color32 AirWhite = new Color32(225, 235, 255, 255);
        private static readonly Color NightTint = new Color(0.1f, 0.14f, 0.42f);
        /// <summary>
        /// Holds the same id as KpColor and ColorId, because Shader.PropertyToID returns one fixed
        /// id per property name.
        /// </summary>
        private static readonly int BaseColor = Shader.PropertyToID("_BaseColor");
        private static readonly float[] EqEdges = { 20f, 150f, 500f, 2000f, 6000f, 16000f };
        private static readonly string[] ViewWords = { "TARGET", "BELOW", "FRONT", "REAR", "OUTSIDE CHASE" };
        private static readonly int KpColor = Shader.PropertyToID("_BaseColor");
        private static readonly Color32 KGreen = new Color32(70, 255, 120, 255);
        private static readonly Color32 KRed = new Color32(255, 60, 50, 255);
        private static readonly Color32 KAmber = new Color32(255, 180, 50, 255);
        private static readonly Color32 KDim = new Color32(120, 170, 210, 255);
        private static readonly Color32 KWhite = new Color32(230, 240, 255, 255);
        private static readonly Color32 MvWhite = new Color32(230, 238, 250, 255);
        private static readonly Color32 MvCyan = new Color32(90, 220, 255, 255);
        private static readonly Color32 MvDim = new Color32(110, 140, 170, 255);
        private static readonly Color32 MvBar = new Color32(40, 50, 60, 255);
        private static readonly Color32 MvBack = new Color32(5, 7, 11, 210);
        private static readonly Color32 MvRed = new Color32(255, 80, 70, 255);
        private static readonly int ColorId = Shader.PropertyToID("_BaseColor");
        /// <summary>
        /// Components above 1.0 go beyond the standard colour range, so these four pad colours are
        /// brighter than plain white.
        /// </summary>
        private static readonly Color PadLit = new Color(0.35f, 0.85f, 1.3f);
        private static readonly Color PadOn = new Color(1.4f, 2.1f, 2.6f);
        private static readonly Color PadBigLit = new Color(1.5f, 0.35f, 0.25f);
        private static readonly Color PadBigOn = new Color(2.6f, 1.1f, 0.9f);
        private static readonly string[] ZoomWords = { "1X", "2X", "5X", "10X", "20X" };
        private static readonly Il2CppReferenceArray<Collider> PadHits = new Il2CppReferenceArray<Collider>(64L);
        private static readonly Color32 PadGreen = new Color32(70, 255, 110, 255);
        private static readonly Color32 PadAmber = new Color32(255, 175, 40, 255);
        private static readonly Color32 PadWhite = new Color32(225, 235, 255, 255);
        private static readonly Color32 PadCyan = new Color32(90, 220, 255, 255);
        private static readonly Color32 PadRed = new Color32(255, 70, 60, 255);
        private static readonly string[] PodViews = { "DOWN", "FRONT", "REAR" };
        private static readonly Color32 LiveRed = new Color32(255, 45, 40, 255);
        /// <summary>
        /// The largest of the collider buffers, with room for 1024 entries.
        /// </summary>
        private static readonly Il2CppReferenceArray<Collider> RideHits = new Il2CppReferenceArray<Collider>(1024L);
        /// <summary>
        /// Four points on the y = 0 plane at the corners of a rectangle, x from -4.7 to 4.7 and z
        /// from -14 to 16.5.
        /// </summary>
        private static readonly Vector3[] Feet =
        {
            new Vector3(-4.7f, 0f, -14f), new Vector3(4.7f, 0f, -14f),
            new Vector3(-4.7f, 0f, 16.5f), new Vector3(4.7f, 0f, 16.5f)
        };
        /// <summary>
        /// Centre and half-extents of one box: it spans x -7 to 7, y -4.5 to 6.5 and z -16 to 18.
        /// </summary>
        private static readonly Vector3 CabinCentre = new Vector3(0f, 1f, 1f);
        private static readonly Vector3 CabinHalf = new Vector3(7f, 5.5f, 17f);
        /// <summary>
        /// Buffer for up to 64 raycast hits; GroundHits below is a separate buffer with room for
        /// 32.
        /// </summary>
        private static readonly Il2CppStructArray<RaycastHit> Hits = new Il2CppStructArray<RaycastHit>(64L);
        private static readonly Il2CppReferenceArray<Collider> Overlaps = new Il2CppReferenceArray<Collider>(128L);
        private static readonly Color32 Green = new Color32(90, 255, 150, 255);
        private static readonly Color32 Amber = new Color32(255, 190, 70, 255);
        private static readonly Color32 White = new Color32(225, 235, 245, 255);
        private static readonly Color32 Red = new Color32(255, 80, 70, 255);
        private static readonly Il2CppStructArray<RaycastHit> GroundHits = new Il2CppStructArray<RaycastHit>(32L);
        private static readonly string[] BoolParams = { "On", "Over", "Beam", "AutoCount", "Home", "Up", "Fly" };
        private static readonly string[] IntParams = { "Weapon", "Pip", "Zoom", "BeaconMode", "BeamW", "Dim", "ShipSpeed" };
        /// <summary>
        /// Every name here also appears in AllTriggers: this list has 25 names and AllTriggers has
        /// 33. The eight names found only in AllTriggers are Arm, Fire, Abort, BeaconNext, Toggle,
        /// CamNext, Debounce and PodCam.
        /// </summary>
        private static readonly string[] BossTriggers =
        {
            "Launch", "LandCmd", "SetLz", "MusicNext", "MusicUp", "MusicDown", "MusicLaunch", "JukePlay",
            "JukeLights", "TowerGo", "TowerLoad", "FlightAbort", "DimDown", "DimUp", "Dim100", "Dim60",
            "Dim30", "DimNight", "AirOpen", "AirClose", "AirEject", "AirRoom", "PodLaunch", "PodHatch", "PodReturn"
        };
        private static readonly string[] AllTriggers =
        {
            "Arm", "Fire", "Abort", "BeaconNext", "Launch", "LandCmd", "SetLz", "Toggle", "TowerGo",
            "TowerLoad", "FlightAbort", "CamNext", "MusicNext", "MusicUp", "MusicDown", "MusicLaunch",
            "JukePlay", "JukeLights", "DimDown", "DimUp", "Dim100", "Dim60", "Dim30", "DimNight", "Debounce",
            "AirOpen", "AirClose", "AirEject", "AirRoom", "PodLaunch", "PodHatch", "PodReturn", "PodCam"
        };

        /// <summary>
        /// An explicit a.state overrides every mode. Mode 0 offsets the hue by i / n so lights
        /// spread around the wheel: with n = 4, i = 1 and a.now = 0, Hue receives 0.25. The offset
        /// then grows by 0.07 per unit of a.now. Mathf.Max keeps n = 0 from dividing by zero.
        /// </summary>
        private Color LightColor(int i, int n, ref LightState a)
        {
            if (a.state.HasValue) return a.state.Value;
            switch (a.mode)
            {
                case 0:
                    return Hue(a.now * 0.07f + (float)i / Mathf.Max(1, n), 1.45f);
                case 1:
                    // Mode 1 gives bright green when a.access is set and bright red otherwise.
                    return a.access ? new Color(0.2f, 1.2f, 0.35f) : new Color(1.2f, 0.1f, 0.07f);
                case 2:
                    return SpeakerColor(i) * 1.2f;
                // Any mode other than 0, 1 or 2 gives a near-black colour.
                default:
                    return new Color(0.03f, 0.03f, 0.035f);
            }
        }

        /// <summary>
        /// Stops the source, swaps in the track's clip and seeks a little past a.pos, by 0.12. The
        /// seek is clamped so playback never starts in the last 0.2 of the clip: with Length 10 and
        /// pos 9.95, the result is min(10.07, 9.8) = 9.8. Max(0, ...) keeps the seek at zero for
        /// clips shorter than 0.2.
        /// </summary>
        private static void Cue(AudioSource s, ref CueState a)
        {
            s.Stop();
            s.clip = a.t.Clip;
            s.time = Mathf.Min(a.pos + 0.12f, Mathf.Max(0f, a.t.Length - 0.2f));
            // When a.timed is set, a.at is passed to PlayScheduled, which Unity reads as a time on
            // the audio DSP clock. Otherwise playback starts at once.
            if (a.timed)
            {
                s.PlayScheduled(a.at);
                return;
            }
            s.Play();
        }

        private sealed class Pad
        {
            public int N;
            public Transform Root;
            public Canvas Screen;
            public Material Bar, Slot0, Slot1, Main;
            public GameObject Ok, Bad, Alarm, Beep;
            public Color32 MsgColor;
            public float MsgUntil, GreenUntil, RedUntil, AlarmUntil, NextHand, IntruderUntil;
            public readonly List<Material> Rgb = new List<Material>();
            public readonly List<Material> Faces = new List<Material>();
            public readonly Dictionary<string, Material> KeyMat = new Dictionary<string, Material>();
            public readonly Dictionary<string, float> KeyFlash = new Dictionary<string, float>();
            public readonly List<(Transform, string)> Caps = new List<(Transform, string)>();
            public string Typed = "", Msg = "", Msg2 = "", Drawn = "";
            public float NextJag;
            public byte Victim;
            public bool Mine;
            public Transform BoltGroup, Flash;
            public Transform[] Segs, Forks;
            public ParticleSystem Sparks;
            public GameObject Zap, Thunder;
            /// <summary>
            /// These two fields start at -1 rather than the default 0.
            /// </summary>
            public float BoltUntil = -1f, ThunderAt = -1f;
        }

        private sealed class Track
        {
            public string Word;
            public string Env;
            public AudioClip Clip;
            public float Drop;
            public int Id;
            public SongBook.Song File;

            /// <summary>
            /// Returns false until the audio can play, so callers keep polling. When File is set,
            /// SongBook decides readiness, and Clip and Env are copied from it only once it reports
            /// ready. Without File, an unloaded Clip gets a LoadAudioData request and the call
            /// returns false; a later call returns true once loadState reaches Loaded.
            /// </summary>
            public bool Ready()
            {
                if (File != null)
                {
                    bool ready = SongBook.Ready(File);
                    if (ready)
                    {
                        Clip = File.Clip;
                        Env = File.Env;
                    }
                    return ready;
                }
                if (Clip.loadState != AudioDataLoadState.Loaded)
                {
                    Clip.LoadAudioData();
                    return false;
                }
                return true;
            }

            /// <summary>
            /// Reads 0 when no clip is assigned yet.
            /// </summary>
            public float Length => Clip != null ? Clip.length : 0f;
        }

        private sealed class PadKey
        {
            public int K;
            public ButtonGate.Entry E;
            public Transform Cap;
            public GameObject Fly, Aim;
            public bool HeldFly, HeldLeft;
            public float NextRepeat;
            public Vector3 CapHome;
            /// <summary>
            /// Held and Since only forward to G, a HoldGate created once per key and never
            /// replaced.
            /// </summary>
            public bool Held => G.On;
            public float Since => G.Since;
            public readonly HoldGate G = new HoldGate();
            public readonly List<Material> Lit = new List<Material>();
        }

        private sealed class PodParts
        {
            public Transform Pod, Dock, Hatch, Chute, Tunnel, Collar;
            public Rigidbody Body;
            public GameObject Flames, Hiss, Thrust, Pop, Thud, HatchMove, TunnelMove, Clamps;
            public Seat[] Seats;
            public Rigidbody[] Loose;
            public Collider[] Solid;
            public Canvas Panel, Sign, CamName;
            public Vector3 ChuteScale;
            public Transform Cover;
            public Quaternion CoverHome;
            public Camera Cam;
            /// <summary>
            /// Held and Contacts start as empty arrays rather than null, so they can be iterated
            /// before anything fills them.
            /// </summary>
            public HeldPart[] Held = new HeldPart[0];
            public Collider[] Contacts = new Collider[0];
            /// <summary>
            /// Fixed at three slots.
            /// </summary>
            public readonly Transform[] Mounts = new Transform[3];
            public readonly List<Material> Rgb = new List<Material>();
            /// <summary>
            /// Pairs each renderer with a material kept for it.
            /// </summary>
            public readonly List<(Renderer, Material)> Restore = new List<(Renderer, Material)>();
        }

        private sealed class HeldPart
        {
            public Rigidbody B;
            public Transform T, Lid;
            public Vector3 Lp;
            public Quaternion Lr;
            public bool Cover, On;
            /// <summary>
            /// Keeps the body's interpolation mode so it can be put back later; Part.Was holds the
            /// same kind of value.
            /// </summary>
            public RigidbodyInterpolation Was;
        }

        private sealed class Part
        {
            public Rigidbody Rb;
            public Vector3 Pos;
            public Quaternion Rot;
            public RigidbodyInterpolation Was;
        }

        private sealed class Load
        {
            public Transform Top;
            public InteractableHost[] Hosts;
            public bool Settled;
            public float Fall, Half;
            public readonly List<Part> Parts = new List<Part>();
        }

        private sealed class Line
        {
            public string Name;
            public GameObject Go;
            public AudioSource Source;
            public bool Was, Check, Far;
        }

        /// <summary>
        /// Runs the shutdown steps for its Owner Station, reading and changing that Station's
        /// private fields directly. The value in was only labels the log messages.
        /// </summary>
        private sealed class Teardown
        {
            public ushort was;
            public Station Owner;

            /// <summary>
            /// Runs one step and turns any exception into a warning naming the ship and the step,
            /// so the failure is logged instead of thrown to the caller.
            /// </summary>
            internal void Guard(string what, Action a)
            {
                try
                {
                    a();
                }
                catch (Exception e)
                {
                    MelonLogger.Warning($"[StationShip] ending ship {was}, {what}: {e.Message}");
                }
            }

            /// <summary>
            /// Calls StopAll only when _big is set.
            /// </summary>
            internal void StopBig()
            {
                if (Owner._big != null) Owner.StopAll();
            }

            /// <summary>
            /// Calls RideEnd only when _loads is not empty.
            /// </summary>
            internal void EndRide()
            {
                if (Owner._loads.Count > 0) Owner.RideEnd();
            }

            /// <summary>
            /// The tower is silenced, sent home and shown its ready text only if it exists, is not
            /// Gone and a run is under way. Release is called whenever _tw is non-null, even when
            /// it is Gone.
            /// </summary>
            internal void ReleaseTower()
            {
                if (Owner._tw != null && !Owner._tw.Gone && Owner._run != Run.None)
                {
                    Owner._tw.Silence();
                    Owner._tw.Home();
                    Owner._tw.Show("LAUNCH TOWER READY", "PARK THE SHIP ON THE PAD");
                }
                Owner._tw?.Release(Owner);
            }

            internal void DisposeScreens()
            {
                Owner._data.Dispose();
                Owner._logScreen.Dispose();
                Owner._wall.Dispose();
                Owner._wallTop.Dispose();
                Owner._wallOrbit.Dispose();
                Owner._wallRight.Dispose();
            }

            /// <summary>
            /// Destroys the whole GameObject that _pa sits on, not just the component.
            /// </summary>
            internal void DestroyPa()
            {
                if (Owner._pa != null) UnityEngine.Object.Destroy(Owner._pa.gameObject);
            }

            /// <summary>
            /// Applies Fresh only when Root exists and is inactive in the hierarchy.
            /// </summary>
            internal void FreshOnDespawn()
            {
                if (Owner.Root != null && !Owner.Root.gameObject.activeInHierarchy)
                    Fresh.Apply(Owner.Root, "on despawn");
            }
        }

        /// <summary>
        /// Inputs for LightColor, passed by ref.
        /// </summary>
        private struct LightState
        {
            public Color? state;
            public int mode;
            public float now;
            public bool access;
            public Station owner;
        }

        /// <summary>
        /// Inputs for Cue, passed by ref.
        /// </summary>
        private struct CueState
        {
            public Track t;
            public float pos;
            public bool timed;
            public double at;
        }

        /// <summary>
        /// AirNet, PodNet and KeyNetEv use the values 7, 8, 9 and 10, so no two of their members
        /// share a number.
        /// </summary>
        private enum AirNet
        {
            Phase = 7,
        }

        private enum AirPhase
        {
            Idle = 0,
            InnerOpen = 1,
            Count = 2,
            Vent = 3,
            Closing = 4,
        }

        private enum ArkEvent
        {
            Tell = 0,
            Say = 1,
            Speak = 2,
            Sound = 3,
            Trigger = 4,
            TowerShow = 5,
            Notify = 6,
        }

        private enum Go
        {
            None = 0,
            Launch = 1,
            Land = 2,
        }

        private enum KeyNetEv
        {
            State = 9,
            Alarm = 10,
        }

        private enum PodNet
        {
            Phase = 8,
        }

        private enum PodPhase
        {
            Docked = 0,
            Sealing = 1,
            Away = 2,
            Landed = 3,
            Redock = 4,
            Return = 5,
        }

        /// <summary>
        /// Backed by byte, so a Run value fits in a single byte.
        /// </summary>
        public enum Run : byte
        {
            None = 0,
            Load = 1,
            InStand = 2,
            Count = 3,
            Climb = 4,
        }
    }
}
