/*
 * Runs the Station ship's per-frame launch-tower tick, routes incoming run-stage messages, and
 * holds the static tables and small state classes the ship keeps. TowerUpdate runs the belt,
 * button and voice checks, then sets the crane hum, hull shake pulses, outside-panel visibility
 * and leg folding from `_run`, `_tt` and `_legU`, and calls NetShare last. OnRun sends fish-tank
 * stages on before checking the sender, and accepts every other stage only from the owner.
 * Everything static here is shared by all Station instances: colours, fixed-size collider and
 * raycast buffers, and lists of trigger and parameter names. Teardown runs each despawn step
 * through Step, so a step that throws is logged as a warning instead of being thrown on.
 */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using MelonLoader;
using UnityEngine;

namespace StationShip;

internal sealed partial class Station : INetThing
{
    /// <summary>
    /// A hand counts as near when its squared distance to the transform is under 0.01, about 0.1
    /// units, which avoids a square root. A null hand is never near.
    /// </summary>
    static bool Near(Hand h, Transform t) => h != null && (h.transform.position - t.position).sqrMagnitude < 0.010000001f;

    /// <summary>
    /// The belt, button and voice checks run before the hum and visibility updates, and NetShare
    /// runs after every change this method makes to its fields.
    /// </summary>
    void TowerUpdate()
    {
        BeltCheck();
        HandButtons();
        VoiceWatch();
        // The hum is on only during a load run while `_tt` is strictly between 51 and 185.
        bool hum = _run == Run.Load && _tt > 51f && _tt < 185f;
        // Volume scales with the machine preference read as a percent: at 50 it is 0.28 × 50 / 100
        // = 0.14.
        if (hum) { _humSound.volume = 0.28f * (float)StationMod.PrefMachine.Value / 100f; }
        if (_hum.activeSelf != hum) { _hum.SetActive(hum); }
        // `_nextHum` only moves when a pulse fires, so after an idle stretch the first qualifying
        // frame pulses at once. The gaps are then 2.4 s while humming, 0.45 s while climbing below
        // SafeDistance, and 0.3 s while `_cnt` is under 1 in a countdown.
        if (Time.time >= _nextHum)
        {
            if (hum) { _nextHum = Time.time + 2.4f; ImpactShake.Pulse(Hull.position); }
            else if (_run == Run.Climb && _climbT < SafeDistance) { _nextHum = Time.time + 0.45f; ImpactShake.Pulse(Hull.position); }
            else if (_run == Run.Count && _cnt < 1f) { _nextHum = Time.time + 0.3f; ImpactShake.Pulse(Hull.position); }
        }
        // The outside panel is dead while the ship is on a run or off the pad: it and its post duck out of sight.
        bool hung = _run != Run.None || !Parked;
        // When activeSelf equals `hung`, the visibility is wrong, so the panel and the post are
        // flipped together. Otherwise SetActive is not called at all.
        if (_outsidePanel.activeSelf == hung) { _outsidePanel.SetActive(!hung); _post.SetActive(!hung); }
        // The legs come in when the ship is away: right after separation, or once it is back off the ground.
        if (_legU > 0f && _run == Run.None)
        {
            // Folding happens only with no run active, and then only during descent, or below
            // height 200 while off the pad.
            if (Sim.Phase == ShipPhase.Descend || (Sim.Height < 200f && !Parked))
            {
                // `_legU` drops by 1/7 per second, so from 1 the legs take seven seconds to fold.
                // It stops at 0, and the outer check then ends the fold.
                _legU = Mathf.MoveTowards(_legU, 0f, Time.deltaTime / 7f);
                TowerRig.FoldLegs(_legs, _legRest, _legU);
            }
        }
        NetShare();
    }

    /// <summary>
    /// Each box is given by its min and max corners.
    /// </summary>
    static readonly Vector3 AirRoomMin = new(-3.98f, -2.1f, -1.24f), AirRoomMax = new(-1.9f, 2.2f, 2.6f);
    static readonly Vector3 AirDoorMin = new(-4.8f, -2.1f, -0.6f), AirDoorMax = new(-3.9f, 0.45f, 1.3f);
    /// <summary>
    /// Static buffer: one 256-slot array shared by every Station instance.
    /// </summary>
    static readonly Il2CppReferenceArray<Collider> AirHits = new(256);
    static readonly Color32 AirRed = new(255, 50, 40, 255), AirGreen = new(70, 255, 110, 255),
                            AirAmber = new(255, 175, 40, 255), AirWhite = new(225, 235, 255, 255);
    static readonly Color NightTint = new(0.1f, 0.14f, 0.42f);
    /// <summary>
    /// BaseColor, KpColor and ColorId all hold the ID of the same "_BaseColor" shader property.
    /// </summary>
    static readonly int BaseColor = Shader.PropertyToID("_BaseColor");
    static readonly float[] EqEdges = { 20f, 150f, 500f, 2000f, 6000f, 16000f };
    static readonly string[] ViewWords = { "TARGET", "BELOW", "FRONT", "REAR", "OUTSIDE CHASE" };
    static readonly int KpColor = Shader.PropertyToID("_BaseColor");
    static readonly Color32 KGreen = new(70, 255, 120, 255), KRed = new(255, 60, 50, 255), KAmber = new(255, 180, 50, 255),
                            KDim = new(120, 170, 210, 255), KWhite = new(230, 240, 255, 255);
    static readonly Color32 MvWhite = new(230, 238, 250, 255), MvCyan = new(90, 220, 255, 255), MvDim = new(110, 140, 170, 255),
                            MvBar = new(40, 50, 60, 255), MvBack = new(5, 7, 11, 210), MvRed = new(255, 80, 70, 255);
    static readonly int ColorId = Shader.PropertyToID("_BaseColor");
    static readonly Il2CppStructArray<RaycastHit> Hits = new(64);
    static readonly Il2CppReferenceArray<Collider> Overlaps = new(128);
    static readonly Color32 Green = new(90, 255, 150, 255), Amber = new(255, 190, 70, 255),
                            White = new(225, 235, 245, 255), Red = new(255, 80, 70, 255);
    static readonly Il2CppStructArray<RaycastHit> GroundHits = new(32);

    /// <summary>
    /// The home pose of each moving part is stored next to its transform.
    /// </summary>
    sealed class AirParts
    {
        public Transform OuterPivot, InnerPivot, Cover;
        public Vector3 OuterHome, InnerHome;
        public Quaternion CoverHome;
        public GameObject AlarmRoom, AlarmTunnel, BeepRoom, BeepTunnel, Rush;
        public GameObject DoorIn, DoorOut, ThunkIn, ThunkOut, Burst, Swirl;
        public GameObject[] Beacons;
        public Canvas Tunnel, Room, Big;
    }
    enum AirPhase { Idle, InnerOpen, Count, Vent, Closing }
    /// <summary>
    /// The explicit value 7 differs from PodNet.Phase (8) and from KeyNetEv (9 and 10).
    /// </summary>
    enum AirNet { Phase = 7 }

    /// <summary>
    /// The meaning of each parameter depends on the stage. Stage 95, for example, reads `clock` as
    /// a dim level and `yaw` as a night flag.
    /// </summary>
    public void OnRun(byte stage, float clock, Vector3 pivot, float yaw, float height, byte from)
    {
        // Stages 96 and 97 are handled before the owner check, so they are taken from any player.
        // With no fish tank they are dropped.
        if (stage == 97 || stage == 96) { _fishTank?.Message(stage, clock, pivot, yaw, height); return; }
        // Every other stage must come from the owner id; otherwise it is logged and ignored.
        if (from != ArkBus.Core.OwnerId) { ArkBus.Log($"ignored stage {stage} for ship {Uid} from player {from}: player {ArkBus.Core.OwnerId} owns the ships"); return; }
        if (stage == 98) { MusicMessage(clock, pivot, yaw, height); return; }
        if (stage == 95)
        {
            // For example, clock 0.6 gives 60 percent and clock 1.4 clamps to 100 percent. Stages
            // other than 95–98 do nothing here.
            _dimWant = Mathf.Clamp01(clock);
            _nightWant = yaw > 0.5f ? 1f : 0f;
            StationMod.SetCabin(_dimWant * 100f, yaw > 0.5f);
        }
    }

    /// <summary>
    /// In a load run, a negative `_rate` shows ABORTING whatever `_tt` is. Otherwise the label
    /// steps at `_tt` thresholds AirAccel and 193. Climb and None both fall to the default, LIFT
    /// OFF.
    /// </summary>
    string RunWord() => _run switch { Run.Load => _rate < 0f ? "ABORTING" : _tt < AirAccel ? "CRANE" : _tt < 193f ? "ON CRANE" : "CRANE DONE", Run.InStand => "IN STAND", Run.Count => "COUNTDOWN", _ => "LIFT OFF" };

    Color StripColor(int i, int n, Color? state, int mode, float now, bool access)
    {
        // A non-null state overrides every mode.
        if (state.HasValue) { return state.Value; }
        switch (mode)
        {
            // The hue moves with time and each light is offset by i/n: with n = 8, light 2 is
            // offset by 0.25. Max(1, n) keeps n = 0 from dividing by zero.
            case 0: return Hue(now * 0.07f + (float)i / Mathf.Max(1, n), 1.45f);
            case 1: return access ? new Color(0.2f, 1.2f, 0.35f) : new Color(1.2f, 0.1f, 0.07f);
            case 2: return SpeakerColor(i) * 1.2f;
            // Any mode other than 0–2 gives near-black.
            default: return new Color(0.03f, 0.03f, 0.035f);
        }
    }

    static void PlayTrack(AudioSource s, Track t, float pos, bool timed, double at)
    {
        s.Stop();
        s.clip = t.Clip;
        // Playback starts 0.12 s after `pos`, capped 0.2 s before the end and floored at 0. A 10 s
        // clip with pos 9.95 starts at 9.8, and a 0.1 s clip starts at 0.
        s.time = Mathf.Min(pos + 0.12f, Mathf.Max(0f, t.Length - 0.2f));
        // A timed start is queued for DSP time `at`; an untimed one plays immediately.
        if (timed) { s.PlayScheduled(at); return; }
        s.Play();
    }

    sealed class Pad
    {
        public List<Material> Rgb = new(), Faces = new();
        public Dictionary<string, Material> KeyMat = new();
        public Dictionary<string, float> KeyFlash = new();
        public List<(Transform T, string Key)> Caps = new();
        /// <summary>
        /// The strings start empty rather than null.
        /// </summary>
        public string Typed = "", Msg = "", Msg2 = "", Drawn = "";
        public Color32 MsgColor;
        public float MsgUntil, GreenUntil, RedUntil, AlarmUntil, NextHand, IntruderUntil;
        public int N;
        public Transform Root;
        public Canvas Screen;
        public Material Bar, Slot0, Slot1, Main;
        public GameObject Ok, Bad, Alarm, Beep;
        public Transform BoltGroup, Flash;
        public Transform[] Segs, Forks;
        public ParticleSystem Sparks;
        public GameObject Zap, Thunder;
        public float BoltUntil = -1f, ThunderAt = -1f, NextJag;
        public byte Victim;
        public bool Mine;
    }
    enum KeyNetEv { State = 9, Alarm = 10 }

    sealed class Track
    {
        public string Word, Env;
        public AudioClip Clip;
        public float Drop;
        public int Id;
        public SongBook.Song File;
        /// <summary>
        /// Returns true only when the clip is playable, so callers poll it until it does.
        /// </summary>
        public bool Ready()
        {
            if (File != null)
            {
                bool ready = SongBook.Ready(File);
                // Clip and Env are copied from the song only once SongBook reports it ready.
                if (ready) { Clip = File.Clip; Env = File.Env; }
                return ready;
            }
            // Without a song file, Clip must be non-null. The first call starts the load and
            // returns false, and later calls return false until the state is Loaded.
            if (Clip.loadState != AudioDataLoadState.Loaded) { Clip.LoadAudioData(); return false; }
            return true;
        }
        /// <summary>
        /// Returns zero when there is no clip.
        /// </summary>
        public float Length => Clip != null ? Clip.length : 0f;
    }

    sealed class Load
    {
        public Transform Top;
        public readonly List<Part> Parts = new();
        public InteractableHost[] Hosts;
        public bool Settled;
        public float Fall, Half;
    }
    sealed class Part
    {
        public Rigidbody Rb;
        public Vector3 Pos;
        public Quaternion Rot;
        public RigidbodyInterpolation Was;
    }

    enum Go { None, Launch, Land }

    sealed class Line
    {
        public string Name;
        public GameObject Go;
        public AudioSource Source;
        public bool Was, Check, Far;
    }
    /// <summary>
    /// Shared buffer with 1024 slots.
    /// </summary>
    static readonly Il2CppReferenceArray<Collider> RideHits = new(1024);
    /// <summary>
    /// Four points at x ±4.7 and z −14 or 16.5, all at height 0.
    /// </summary>
    static readonly Vector3[] Feet = { new(-4.7f, 0, -14f), new(4.7f, 0, -14f), new(-4.7f, 0, 16.5f), new(4.7f, 0, 16.5f) };
    static readonly Vector3 CabinCentre = new(0, 1f, 1f), CabinHalf = new(7f, 5.5f, 17f);

    sealed class Teardown
    {
        public Station Ship;
        public ushort Id;
        /// <summary>
        /// Runs one action and, if it throws, logs a warning naming the ship id and the step label
        /// instead of rethrowing.
        /// </summary>
        internal void Step(string what, System.Action a)
        {
            try { a(); }
            catch (System.Exception e) { MelonLogger.Warning($"[StationShip] ending ship {Id}, {what}: {e.Message}"); }
        }
        internal void StopMusic()
        {
            if (Ship._big != null) { Ship.StopAll(); }
        }
        internal void EndRide()
        {
            if (Ship._loads.Count > 0) { Ship.RideEnd(); }
        }
        internal void FreeTower()
        {
            // The tower is reset only if it exists, is not gone, and a run is active. Release is
            // called on any non-null tower.
            if (Ship._tw != null && !Ship._tw.Gone && Ship._run != Run.None)
            {
                Ship._tw.Silence();
                Ship._tw.Home();
                Ship._tw.Show("LAUNCH TOWER READY", "PARK THE SHIP ON THE PAD");
            }
            Ship._tw?.Release(Ship);
        }
        internal void DisposeScreens()
        {
            Ship._data.Dispose();
            Ship._logScreen.Dispose();
            Ship._wall.Dispose();
            Ship._wallTop.Dispose();
            Ship._wallOrbit.Dispose();
            Ship._wallRight.Dispose();
        }
        internal void DestroyPa()
        {
            // Destroys the whole game object, not just the component.
            if (Ship._pa != null) { UnityEngine.Object.Destroy(Ship._pa.gameObject); }
        }
        internal void RefreshRoot()
        {
            // Fresh.Apply runs only when the root is inactive in the hierarchy.
            if (Ship.Root != null && !Ship.Root.gameObject.activeInHierarchy) { Fresh.Apply(Ship.Root, "on despawn"); }
        }
    }
    static readonly string[] BoolParams = { "On", "Over", "Beam", "AutoCount", "Home", "Up", "Fly" };
    static readonly string[] IntParams = { "Weapon", "Pip", "Zoom", "BeaconMode", "BeamW", "Dim", "ShipSpeed" };
    /// <summary>
    /// Every name here also appears in AllTriggers, which adds Arm, Fire, Abort, BeaconNext,
    /// Toggle, CamNext, Debounce and PodCam.
    /// </summary>
    static readonly string[] BossTriggers = { "Launch", "LandCmd", "SetLz", "MusicNext", "MusicUp", "MusicDown", "MusicLaunch", "JukePlay", "JukeLights", "TowerGo",
        "TowerLoad", "FlightAbort", "DimDown", "DimUp", "Dim100", "Dim60", "Dim30", "DimNight", "AirOpen", "AirClose", "AirEject", "AirRoom", "PodLaunch", "PodHatch", "PodReturn" };
    static readonly string[] AllTriggers = { "Arm", "Fire", "Abort", "BeaconNext", "Launch", "LandCmd", "SetLz", "Toggle", "TowerGo", "TowerLoad", "FlightAbort", "CamNext",
        "MusicNext", "MusicUp", "MusicDown", "MusicLaunch", "JukePlay", "JukeLights", "DimDown", "DimUp", "Dim100", "Dim60", "Dim30", "DimNight", "Debounce",
        "AirOpen", "AirClose", "AirEject", "AirRoom", "PodLaunch", "PodHatch", "PodReturn", "PodCam" };
    static readonly string[] PodViews = { "DOWN", "FRONT", "REAR" };

    // ------------------------------------------------------------------ launch pod: panel and lights, cameras, chute

    sealed class PodParts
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
        /// Held and Contacts start as empty arrays rather than null, and Mounts always has three
        /// slots.
        /// </summary>
        public HeldPart[] Held = Array.Empty<HeldPart>();
        public Collider[] Contacts = Array.Empty<Collider>();
        public readonly Transform[] Mounts = new Transform[3];
        public readonly List<Material> Rgb = new();
        public readonly List<(Renderer, Material)> Restore = new();
    }
    sealed class HeldPart
    {
        public Rigidbody B;
        public Transform T, Lid;
        public Vector3 Lp;
        public Quaternion Lr;
        public bool Cover, On;
        public RigidbodyInterpolation Was;
    }
    static readonly Color32 LiveRed = new(255, 45, 40, 255);
    enum PodNet { Phase = 8 }
    enum PodPhase { Docked, Sealing, Away, Landed, Redock, Return }
    enum ArkEvent { Tell, Say, Speak, Sound, Trigger, TowerShow, Notify }

    /// <summary>
    /// Byte-backed, so a run value fits in one byte; None is 0.
    /// </summary>
    public enum Run : byte { None, Load, InStand, Count, Climb }
}
