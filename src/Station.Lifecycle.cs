/*
 * Builds a working ship from a spawned prefab root and takes it apart again. The constructor
 * resets the animator, looks up named children and loose console bodies, runs each subsystem's
 * setup, stands the ship on the ground, builds its per-frame step list and only then registers it
 * on ArkBus. Dispose leaves the bus and runs a fenced series of teardown steps. Standing works
 * through HoldLevel, which pins the hull to the root, and Stand, which drops the root onto the
 * highest ground under its feet; KeepStanding repeats this once a second when needed. Launch and
 * land presses queue a Go through Want, and Pending starts the flight once the doors are closed
 * and a delay has run out.
 */
using System;
using System.Collections.Generic;
using MelonLoader;
using UnityEngine;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.Warehouse;
using Il2CppUltEvents;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace StationShip;

/// <summary>
/// One mothership: the art from the prefab, its physics held by hand, and its buttons doing
/// whatever their TriggerEvents wire them to.
///
/// Every ship is its own Station, each with its own console, buttons, and crew. Disposing one
/// stops and accounts for everything it was doing so nothing is moved along after the ship is gone.
/// </summary>
internal sealed partial class Station : INetThing
{
    /// <summary>
    /// Time fields that start well below zero read as long past when compared with Time.time.
    /// </summary>
    private float _airThrown = -100f;
    private float _airLastBeep = -1f;
    private string _airDrawn = "";
    private readonly HashSet<nint> _airPushed = new HashSet<nint>();
    private readonly ShipCarry _carry = new ShipCarry();
    private readonly List<Rigidbody> _cHeld = new List<Rigidbody>();
    private string _cWhyNot = "";
    private readonly List<(Material, Color)> _dimMats = new List<(Material, Color)>();
    private float _dimWant = 1f;
    private float _dimNow = 1f;
    private readonly float[] _eqLvl = new float[5];
    private float _binHz = -1f;
    private int _rateSaid = -1;
    private string _padLine = "";
    private string _speedLine = "";
    private readonly List<(AudioSource, float)> _clicks = new List<(AudioSource, float)>();
    private string _lastTouch = "none yet";
    private readonly List<Material> _pcRgb = new List<Material>();
    private readonly List<Transform> _pcFans = new List<Transform>();
    private readonly List<(MeshRenderer, Material)> _pcRestore = new List<(MeshRenderer, Material)>();
    private string _pcShownWas = "";
    private readonly List<Pad> _pads = new List<Pad>();
    private readonly List<(Renderer, Material)> _kpRestore = new List<(Renderer, Material)>();
    private readonly KeyLock _lock = new KeyLock();
    private bool _kLocked = true;
    private int _kOwner = -1;
    private readonly HashSet<byte> _kAccess = new HashSet<byte>();
    private int _kTries = 3;
    private uint _kSentFlags = uint.MaxValue;
    private string _kSentAccess = "";
    private readonly Dictionary<byte, float> _kDenyTo = new Dictionary<byte, float>();
    private float _outsidePressAt = -10f;
    private readonly List<Material> _mvRgb = new List<Material>();
    private readonly List<(Renderer, Material)> _mvRestore = new List<(Renderer, Material)>();
    private readonly MovieState _mv = new MovieState();
    private string _mvUrl = "";
    private string _mvDrawn = "";
    private string _mvMsgLogged = "";
    private float _mvLen = -1f;
    private readonly Canvas[] _mvStrips = new Canvas[2];
    private string _mvUrlId = "";
    private string _mvSpkWas = "";
    private readonly List<Track> _tracks = new List<Track>();
    private readonly List<AudioSource> _spkMusic = new List<AudioSource>();
    private readonly List<AudioSource> _spkVoice = new List<AudioSource>();
    private readonly List<Behaviour> _spkFilters = new List<Behaviour>();
    private readonly Material[] _rings = new Material[8];
    private float _duck = 1f;
    private float _startedAt = -100f;
    private float _farMusicAt = -100f;
    private bool _launchOn = true;
    private float _lightLevel = -1f;
    private readonly List<Collider> _padNear = new List<Collider>();
    private readonly List<(Collider, Collider)> _padIgnored = new List<(Collider, Collider)>();
    private readonly List<(MeshRenderer, Material)> _padRestore = new List<(MeshRenderer, Material)>();
    private readonly List<Material> _padRgb = new List<Material>();
    private bool _padFlyShown = true;
    private string _padMsg = "";
    private string _padMsg2 = "";
    private string _padDrawn = "";
    private float _podHatch = 1f;
    private float _podTunnel = 1f;
    private bool _podHatchOpen = true;
    private readonly List<(Collider, Collider)> _podIgnored = new List<(Collider, Collider)>();
    private string _podDrawn = "";
    private readonly HashSet<(nint, nint)> _podIgnoredSet = new HashSet<(nint, nint)>();
    private readonly List<(Transform, string)> _podHandButtons = new List<(Transform, string)>();
    private readonly List<Load> _loads = new List<Load>();
    private readonly HashSet<nint> _loadTops = new HashSet<nint>();
    private float _stunUntil = -1f;
    private readonly System.Random _jag = new System.Random();
    private readonly Dictionary<string, byte> _seatTaken = new Dictionary<string, byte>();
    private string _seatSent = "";
    private string _sitDrawn = "";
    /// <summary>
    /// Taken from Time.time when the Station is built; KeepStanding uses it for the one settle
    /// after the first second and for the age shown in its warning.
    /// </summary>
    private readonly float _born = Time.time;
    public readonly ShipSim Sim = new ShipSim();
    private readonly List<Rigidbody> _loose = new List<Rigidbody>();
    private readonly List<Rigidbody> _cargo = new List<Rigidbody>();
    private readonly HashSet<nint> _cargoSeen = new HashSet<nint>();
    private float _goAt = -1f;
    private string _wallSaid = "";
    private readonly PanelData _p = new PanelData();
    private readonly List<string> _mission = new List<string>();
    private readonly List<Vector3> _npcAt = new List<Vector3>();
    private readonly List<Vector3> _playerAt = new List<Vector3>();
    private float _missionStart = -1f;
    private readonly List<string> _lines = new List<string>();
    private string _lzSaid = "";
    private float _pressAt = -100f;
    private readonly Laser _laser = new Laser();
    private readonly Transform[] _yields = new Transform[4];
    private float _groundY = float.NaN;
    private readonly Dictionary<string, UltEventHolder> _sends = new Dictionary<string, UltEventHolder>();
    /// <summary>
    /// Empty until BuildSteps replaces it at the end of the constructor, so a constructor that
    /// throws before then leaves no steps.
    /// </summary>
    private (string, Action)[] _frame = new (string, Action)[0];
    private readonly Dictionary<string, int> _stepErrors = new Dictionary<string, int>();
    private readonly List<TriggerEvents3D> _entries = new List<TriggerEvents3D>();
    private readonly Dictionary<string, UltEventHolder> _rpcs = new Dictionary<string, UltEventHolder>();
    private readonly ShipFollower _fm = new ShipFollower();
    private uint _sentFlags = uint.MaxValue;
    private float _farPilotAt = -100f;
    private float _lastInput = -100f;
    private float _sentSegStart = float.NaN;
    private float _sentRate = float.NaN;
    private bool _wasBoss = true;
    private int _farStep = 2;
    private int _farAimStep = 1;
    private readonly List<Line> _voiceLines = new List<Line>();
    private readonly List<string> _sayNext = new List<string>();
    private float _rate = 1f;
    private readonly Transform[] _legs = new Transform[12];
    private readonly Quaternion[] _legRest = new Quaternion[12];
    private readonly List<(Collider, Collider)> _ignored = new List<(Collider, Collider)>();
    private readonly Dictionary<string, GameObject> _voices = new Dictionary<string, GameObject>();
    private readonly List<(Transform, string)> _handButtons = new List<(Transform, string)>();
    private float _craneVoiceAt = -1f;
    private readonly List<Collider> _contacts = new List<Collider>();

    public Station(Transform root)
    {
        Root = root;
        // The prefab must have Hull, the animator and every child looked up below; a name that
        // cannot be found throws here and the ship is not built.
        Fresh.Apply(root, "at spawn");
        // Turned off, a SkinnedMeshRenderer stops playing its animation, and no single listing names
        // every bone that drives. Keep it alive instead.
        Life.StayAwake(root);
        _a = root.GetComponent<Animator>();
        try
        {
            // Rebind and a zero-length Update put the animator at its default pose, and clearing
            // every trigger stops a queued one from firing on the first frame. A failure here is
            // only logged, so construction goes on.
            _a.Rebind();
            _a.Update(0f);
            foreach (string trigger in AllTriggers)
                _a.ResetTrigger(trigger);
        }
        catch (Exception e) { MelonLogger.Warning("[StationShip] animator reset: " + e.Message); }
        // Hull must be a direct child of the root and carry a Rigidbody, because everything after
        // uses Hull.
        HullT = root.Find("Hull");
        Hull = HullT.GetComponent<Rigidbody>();
        _doorLayer = _a.GetLayerIndex("Doors");
        _doorFree = World.Deep(root, "GDoorFree").gameObject;
        _sndLaunch = World.Deep(root, "SndLaunch").gameObject;
        _sndLand = World.Deep(root, "SndLand").gameObject;
        _beamRig = World.Deep(root, "BeamRig");
        _pilotRig = World.Deep(root, "PilotRig");
        _coneRig = World.Deep(root, "ConeRig");
        _charge = World.Deep(root, "ChargeFx");
        _data = new Canvas(World.Deep(root, "ModOverlay_Data"), 215, 121, blank: true);
        _logScreen = new Canvas(World.Deep(root, "ModOverlay_Log"), 215, 121, blank: true);
        _wall = new Canvas(World.Deep(root, "ModOverlay_Wall"), 230, 200, blank: true);
        _wallTop = new Canvas(World.Deep(root, "ModOverlay_WallTop"), 160, 300, blank: true);
        _wallOrbit = new Canvas(World.Deep(root, "ModOverlay_WallBar"), 160, 140, blank: true);
        _wallRight = new Canvas(World.Deep(root, "ModOverlay_WallRight"), 160, 440, blank: true);
        _wallTx = World.Deep(root, "WallTx").gameObject;
        _scan = World.Deep(root, "WallScan");
        _wallFire = World.Deep(root, "WallFire").gameObject;
        _wallFlash = World.Deep(root, "WallFlash").gameObject;
        _lit = World.Deep(root, "WallScreens").Find("Lit").gameObject;
        _bcWarning = World.Deep(root, "Bc_WARNING").gameObject;
        _bcWatched = World.Deep(root, "Bc_WATCHED").gameObject;
        _bcCount = World.Deep(root, "SndCount").gameObject;
        _say0 = World.Deep(root, "Say0").gameObject;
        _say1 = World.Deep(root, "Say1").gameObject;
        _lockInd = World.Deep(root, "Lamp_LOCKED").gameObject;
        _wallSafe = World.Deep(root, "WallSafe").gameObject;
        _armedLamp = World.Deep(root, "Lamp_ARMED").gameObject;
        _wallClose = World.Deep(root, "TooCloseWall").gameObject;
        _wallNone = World.Deep(root, "NoBeaconWall").gameObject;
        // Every non-kinematic Rigidbody under the hull except the hull itself, inactive ones
        // included, counts as a loose console part; these are the parts Freeze holds.
        foreach (var r in HullT.GetComponentsInChildren<Rigidbody>(true))
            if (r != Hull && !r.isKinematic)
                _loose.Add(r);

        // Cameras are matched by exact name and any other camera is ignored; if a name appears
        // twice, the last one found wins.
        foreach (var cam in root.GetComponentsInChildren<Camera>(true))
            if (cam.name == "CamTop") _camTop = cam;
            else if (cam.name == "CamTgt") _camTgt = cam;
            else if (cam.name == "CamChase") _camChase = cam;

        _probeT = World.Deep(root, "Probe");
        _probe = _probeT.GetComponent<Rigidbody>();
        _strike = World.Deep(root, "Strike");
        _aimF = World.Deep(root, "AimF");
        _aimR = World.Deep(root, "AimR");
        _mark = World.Deep(root, "TargetMark");
        _fireT = World.Deep(root, "FireTarget");
        _fireD = World.Deep(root, "FireDistance");
        _safeOn = World.Deep(root, "SafeOn");
        _tooClose = World.Deep(root, "TooClose").gameObject;
        _tooCloseMain = World.Deep(root, "TooCloseMain").gameObject;
        _noBeacon = World.Deep(root, "NoBeacon").gameObject;
        _noBeaconMain = World.Deep(root, "NoBeaconMain").gameObject;
        _spawners = root.GetComponentsInChildren<CrateSpawner>(true);
        // Fills Y0 to Y3, one per slot of the four-element array.
        for (int i = 0; i < _yields.Length; i++)
            _yields[i] = World.Deep(root, "Y" + i);
        _laser.Burn = World.Deep(root, "BurnFx").gameObject;
        _shockHit = World.Deep(root, "ShockHit").gameObject;
        _shockEnd = World.Deep(root, "ShockEnd").gameObject;
        _sayOn = World.Deep(root, "SayOn").gameObject;
        _bcAllowed = World.Deep(root, "BcAllowed").gameObject;
        _gTalk = World.Deep(root, "GTalk").gameObject;
        _gSolo = World.Deep(root, "GTalkSolo").gameObject;
        _gPref = World.Deep(root, "GTalkPref").gameObject;
        _txPanel = World.Deep(root, "TxPanel").gameObject;
        _txBar = World.Deep(root, "TxBar");
        _txLight = World.Deep(root, "TxLight").gameObject;
        _txMuted = World.Deep(root, "TxMuted").gameObject;
        _voiceOut = World.Deep(root, "VoiceOut").gameObject;
        _talkLamp = World.Deep(root, "Sel_TALK").gameObject;
        _talkRelease = World.Deep(root, "TalkRelease").GetComponent<UltEventHolder>();

        MelonLogger.Msg($"[StationShip] ship spawned: root {root.position.ToString("F2")} turned " +
            $"{root.eulerAngles.ToString("F1")}, hull fixed {Hull.isKinematic}, {_loose.Count} loose console parts");
        // Only the fish tank and the dimmer are fenced, so a ship without them still spawns; a
        // throw in any other setup aborts construction.
        TowerSetup();
        VoiceSetup();
        MusicSetup();
        try { _fishTank = new FishTank(this, World.Deep(root, "FishTank")); }
        catch (Exception e) { MelonLogger.Warning("[StationShip] no fish tank on this ship: " + e); }
        try { DimSetup(); }
        catch (Exception e) { MelonLogger.Warning("[StationShip] no dimmer on this ship: " + e.Message); }
        AirSetup();
        PodSetup();
        KeySetup();
        MovieSetup();
        PadSetup();
        PcSetup();

        // The far search reaches 246 m down instead of 24 m, so a ship spawned high above the
        // ground still finds somewhere to stand.
        Stand("at spawn", true);
        Measure();
        StillLoose();
        SayHere("SYSTEMS READY");
        // The step list and the bus registration come last, so nothing outside sees a half-built
        // ship.
        _frame = BuildSteps();
        ArkBus.Line("ship spawned clean: landed, power off, nothing queued. " + ArkNet.Entity(root));
        ArkBus.Add(this);
    }

    public void Dispose(bool forget = true)
    {
        // A second call returns at once, so teardown never runs twice.
        if (Disposed) return;
        Disposed = true;
        // Each step is fenced and names this ship: a throw in one must not stop the steps after it.
        var td = new Teardown { was = Uid, Owner = this };
        // A ship that is gone leaves the bus: forget removes it for good instead of just freeing it.
        ArkBus.Remove(this, forget);
        td.Guard("music", td.StopBig);
        td.Guard("seatbelt", Unstrap);
        td.Guard("props", td.EndRide);
        td.Guard("button pad", PadDispose);
        td.Guard("gaming PC", PcDispose);
        td.Guard("tower", td.ReleaseTower);
        td.Guard("lights", DimReset);
        td.Guard("screens", td.DisposeScreens);
        td.Guard("airlock", AirDispose);
        td.Guard("pod", PodDispose);
        td.Guard("keypads", KeyDispose);
        td.Guard("movies", MovieDispose);
        td.Guard("sit", SitDispose);
        td.Guard("speaker", td.DestroyPa);
        td.Guard("despawn", td.FreshOnDespawn);
        ArkBus.Line($"ship {td.was} ended: sequences stopped, riders released, nothing carried over");
    }

    private void HoldLevel()
    {
        // With the hull kinematic, gravity off, all axes frozen and no interpolation, its place
        // depends only on the root: Lift above it and unrotated. KeepStanding checks exactly these
        // values to spot drift.
        Hull.isKinematic = true;
        Hull.useGravity = false;
        Hull.constraints = RigidbodyConstraints.FreezeAll;
        Hull.interpolation = RigidbodyInterpolation.None;
        HullT.localPosition = Vector3.up * Lift;
        HullT.localRotation = Quaternion.identity;
    }

    /// <summary>The highest solid ground under a point. Only a collider that is the world is taken:
    /// not ours, not another ship's, not a body that is free to move.</summary>
    private bool GroundUnder(Vector3 from, float reach, out float y)
    {
        // Starts at float.MinValue with nothing found; when no hit qualifies the method returns
        // false and y keeps that value.
        y = float.MinValue;
        bool any = false;
        // Hits from RaycastNonAlloc come back in no set order and are capped at the buffer's
        // length, so every returned hit is checked and the highest point kept. All layers are
        // tested and triggers are ignored. For example, hits at y 3.2 on terrain and 5.0 on our
        // own hull give y = 3.2.
        int n = Physics.RaycastNonAlloc(from, Vector3.down, Hits, reach, ~0, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < n; i++)
        {
            var h = Hits[i];
            if (h.collider == null) continue;
            if (h.collider.transform.IsChildOf(Root)) continue;          // our own hull, jig, measure
            if (h.rigidbody != null && !h.rigidbody.isKinematic) continue;   // a prop, a body free to fall
            if (World.InAShip(h.collider.transform)) continue;           // another ship's hull, its cage
            if (h.point.y > y) { y = h.point.y; any = true; }
        }
        return any;
    }

    /// <summary>Hold the hull level, keep only the ship's yaw, and set it on the highest ground found
    /// under its feet.
    /// <param name="far">Search much further down than the usual reach.</param></summary>
    private void Stand(string why, bool far = false)
    {
        HoldLevel();
        // Only the yaw survives, so any pitch or roll the root picked up is dropped.
        float yaw = ShipSpace.YawOf(Root.rotation);
        Root.rotation = Quaternion.Euler(0f, yaw, 0f);
        float feet = float.MinValue;
        int found = 0;
        // Each foot is cast from Reach above the root's height, not from the foot's own height, so
        // every foot starts its search at the same level.
        foreach (var local in Feet)
        {
            var under = Root.TransformPoint(local);
            under.y = Root.position.y + Reach;
            if (!GroundUnder(under, far ? 246f : 24f, out float y)) continue;
            // The ship sits on the highest ground under any foot. Feet finding 1.0, 1.4, nothing
            // and 1.2 give three found and a root height of 1.4.
            feet = Mathf.Max(feet, y);
            found++;
        }

        // If no foot finds ground, the root keeps its height and only the level and the yaw are
        // corrected.
        if (found > 0) Root.position = new Vector3(Root.position.x, feet, Root.position.z);

        MelonLogger.Msg($"[StationShip] stood level {why}: {found} of 4 feet over ground, ground " +
            $"{(found > 0 ? feet.ToString("F2") : "not found")}, facing {yaw:F0}");
    }

    /// <summary>Once a second, stand the ship again if it was turned, its hull moved or came loose;
    /// and once shortly after spawn.</summary>
    private void KeepStanding()
    {
        // Runs at most once a second.
        if (Time.time < _nextStand) return;
        _nextStand = Time.time + 1f;
        // Compares the rotation with pure yaw about its own euler y; more than 0.1 degrees apart
        // means the root has picked up pitch or roll.
        bool yawed = Quaternion.Angle(Root.rotation, Quaternion.Euler(0f, Root.eulerAngles.y, 0f)) > 0.1f;
        // A squared offset of 0.0001 is a drift of 1 cm from the Lift position.
        bool hullDrift = (HullT.localPosition - Vector3.up * Lift).sqrMagnitude > 0.0001f ||
            Quaternion.Angle(HullT.localRotation, Quaternion.identity) > 0.1f;
        bool loose = !Hull.isKinematic;
        if (yawed || hullDrift || loose)
            MelonLogger.Warning($"[StationShip] ship disturbed {Time.time - _born:F0} s after spawn: root turned " +
                $"{Root.eulerAngles.ToString("F1")}, hull at {HullT.localPosition.ToString("F2")}, hull free " +
                $"{loose}. Standing it again");
        // Without any disturbance, the ship is stood once more after its first second, when things
        // have settled; _placed makes that happen only once. At 1.3 s with nothing moved it stands
        // "after settling".
        if (yawed || hullDrift || loose || (!_placed && Time.time - _born > 1f))
        {
            _placed = true;
            Stand(yawed || hullDrift || loose ? "again" : "after settling");
        }
    }

    /// <summary>
    /// Turning the object off and on again restarts whatever it does when enabled, even if it was
    /// already active.
    /// </summary>
    private void Sound(GameObject s) { s.SetActive(false); s.SetActive(true); }

    /// <summary>How much empty space the cabin has overhead, and what is nearest.</summary>
    private float ClearUp(float height)
    {
        // Five points on the hull, one near the centre top and four near the corners, each cast
        // straight up to 20 m past the wanted height. The nearest hit among them is returned, or
        // float.MaxValue when all are clear. Unlike GroundUnder, only our own colliders are
        // skipped, so other ships and moving props count as blocking.
        float reach = height + 20f;
        float hit = float.MaxValue;
        string what = "nothing";
        var at = new Vector3[]
        {
            new Vector3(0f, 7.0f, 2f),
            new Vector3(5f, 5.0f, 15f), new Vector3(-5f, 5.0f, 15f),
            new Vector3(5f, 5.0f, -14f), new Vector3(-5f, 5.0f, -14f),
        };
        foreach (var local in at)
        {
            int n = Physics.RaycastNonAlloc(HullT.TransformPoint(local),
                Vector3.up, Hits, reach, ~0, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                var h = Hits[i];
                if (h.collider == null) continue;
                if (h.collider.transform.IsChildOf(Root)) continue;
                if (h.distance >= hit) continue;
                hit = h.distance;
                what = h.collider.name;
            }
        }
        MelonLogger.Msg("[StationShip] sky check: " + (hit == float.MaxValue
            ? $"clear to {reach.ToString("F0")} m"
            : $"hit {what} {hit.ToString("F1")} m up"));
        return hit;
    }

    /// <summary>The console's own call to start a flight.</summary>
    public void PressLaunch()
    {
        // During a tower stand the launch button starts its countdown instead of queueing a
        // launch.
        if (_run == Run.InStand)
        {
            StartCount();
            return;
        }

        // Refusals are checked in order: a tower run, then a queued sequence, then a ship already
        // off the ground.
        if (_run != Run.None) { Say("TOWER LAUNCH RUNNING"); return; }
        if (_pending != Go.None) { Say(_pending == Go.Launch ? "COUNTDOWN RUNNING" : "LANDING"); return; }
        if (!Parked) { Say(Sim.Phase == ShipPhase.Hold ? "ALREADY UP" : "ALREADY FLYING"); return; }

        // The sim takes its start point from where the hull stands now.
        Sim.Reset(Hull.position);                  // lifts from wherever it stands
        float want = StationMod.Height;
        float up = ClearUp(want);

        // Not enough sky for even the near end of the climb: say so rather than flying up through it.
        if (up < SafeDistance)
        {
            Say($"SKY BLOCKED AT {up:F0} M");
            World.Notify($"Sky blocked {up:F0} m up: not launching");
            return;
        }

        // A sky that is clear but lower than wanted caps the climb 10 m below the obstacle;
        // wanting 300 m with a hit at 120 m flies to 110 m.
        if (up < want)
        {
            want = up - 10f;
            Say($"SKY LIMIT {want:F0} M");
        }
        _height = want;
        _method = StationMod.Method;
        Want(Go.Launch, 5f);
        // Whether the player was aboard is taken at the press, not at liftoff; Pending uses it for
        // its launch log line.
        _aboardAtStart = Aboard();
        Say("LAUNCH IN 5 S");
        BeltsOn();
        if (!_aboardAtStart) World.Notify("You're not inside the ship: it goes without you");
    }

    public void PressLand()
    {
        // A tower launch in progress is not this button's to cancel.
        if (_run != Run.None) { Say("LAUNCH IN PROGRESS"); return; }

        // Set 2 s ahead.
        _noTakeOver = Time.time + 2f;

        // Still flying under way: stop first, then land.
        if (_flying && _flyVel.magnitude > 0.4f) { _landAfterFly = true; Say("STOPPING, THEN LANDING"); return; }
        FlyEnd();

        // A queued launch is cancelled: the door button is enabled again and the belts are
        // released.
        if (_pending == Go.Launch)
        {
            _pending = Go.None;
            _doorFree.SetActive(true);
            Say("LAUNCH CANCELLED");
            BeltsOff();
            return;
        }
        if (_pending == Go.Land) return;

        if (Parked) { Say("ALREADY LANDED"); return; }
        // The landing spot is set before either landing path, so both the moving sim and the
        // queued landing use it.
        if (_hasLz) Sim.SetHome(_lz);                        // come down at the spot the panel set

        // A ship already in motion lands through the sim straight away, with no door wait.
        if (Sim.Moving) { Sim.Land(); Say("LANDING"); return; }

        if (Striking) TriggerAll("Abort");
        BeltsOn();
        Speak("ship_autoland");
        Want(Go.Land, 4f);
        Say(_hasLz ? "LANDING AT LZ" : "LANDING AT LAUNCH SPOT");
    }

    /// <summary>Hold where it is, if the flight has anything to stop.</summary>
    public void PressStop()
    {
        if (Sim.Stop()) Say("STOPPING");
    }

    /// <summary>Teleport the local player back into the cabin.</summary>
    public void BackAboard()
    {
        var rm = BoneLib.Player.RigManager;
        if (rm == null) return;
        rm.Teleport(HullT.TransformPoint(new Vector3(0f, -1.9f, 3f)), true);
        ButtonGate.Settle("brought back aboard");
    }

    private void Want(Go what, float wait)
    {
        _pending = what;
        // Resetting the go time makes Pending start the wait only after the doors close again.
        _goAt = -1f;
        _waitAfterDoors = wait;
        // Nothing presses this while a sequence is on its way, so a second press cannot stack a
        // launch on top of a descent.
        _doorFree.SetActive(false);
    }

    private void Pending()
    {
        if (_pending == Go.None) return;
        // Until the doors read Closed nothing launches; an open hatch is toggled at most once a
        // second, and a hatch in between is left to finish moving.
        if (!Door("Closed"))
        {
            // A hatch left open is toggled shut, at most once a second.
            if (Door("Open") && Time.time >= _nextToggle)
            {
                _nextToggle = Time.time + 1f;
                TriggerAll("Toggle");
            }
            return;
        }
        // The delay counts from the first frame with the doors closed: Want(Launch, 5) with the
        // doors shut at 12 s goes at 17 s.
        if (_goAt < 0f) { _goAt = Time.time + _waitAfterDoors; return; }
        if (Time.time < _goAt) return;
        Go go = _pending;
        // The queue is cleared before the flight starts, so a sequence starts only once.
        _pending = Go.None;
        Freeze(true);
        // Per-flight records are zeroed here, at the moment of departure, not at the press.
        _worstAbove = _worstBelow = 0f;
        _steps = _aboardSteps = 0;               // counts of what the ship did this flight
        _lostSaid = false;
        _flightStart = Time.time;
        _worstFrame = 0f;
        if (go == Go.Launch)
        {
            ShipBody.Fly(Hull, _method, RigDrawn());
            Sim.Launch(_height);
            SoundAll(_sndLaunch, "launch");
            Speak("launch_direct", false);
            Say("LAUNCH");
            MelonLogger.Msg($"[StationShip] LAUNCH: method {_method}, height {_height:F0} m, " +
                $"{(_aboardAtStart ? "aboard" : "NOT ABOARD")}");
        }
        else
        {
            // Landing reuses the method last set by PressLaunch.
            ShipBody.Fly(Hull, _method, RigDrawn());
            Sim.Land();
            SoundAll(_sndLand, "land");
            Say("DESCENDING");
        }
    }

    /// <summary>Freeze or free the console's loose parts.</summary>
    private void Freeze(bool on)
    {
        // Setting the state it is already in does nothing, so repeated calls do not log or hold
        // again.
        if (_frozen == on) return;
        _frozen = on;
        HoldLoose();
        // A jam holds the console whether or not the ship is flying, so turning one off must not
        // switch the static parts back on.
        bool held = _frozen || _jammed;
        MelonLogger.Msg($"[StationShip] console {(held ? "frozen" : "free")}{(_jammed ? " (inside another ship)" : "")}: " +
            $"{_loose.Count} loose parts, {_contacts.Count} button contacts {(held ? "off" : "on")}");
    }

    /// <summary>The interpolation most of the player's physics rig uses, so the hull is drawn the
    /// same way they are.</summary>
    private RigidbodyInterpolation RigDrawn()
    {
        var player = BoneLib.Player.RigManager;
        if (player == null) return RigidbodyInterpolation.None;
        // A vote over the player's active physics bodies, where a tie goes to None: 10 without
        // interpolation and 14 with it give Interpolate. With no player rig the answer is None.
        int none = 0, other = 0;
        foreach (var r in player.physicsRig.GetComponentsInChildren<Rigidbody>(false))
            if (r.interpolation == RigidbodyInterpolation.None) none++; else other++;
        return other > none ? RigidbodyInterpolation.Interpolate : RigidbodyInterpolation.None;
    }

    /// <summary>Is a world point inside the passenger cabin, with a little slack round the walls?</summary>
    private bool Inside(Vector3 world, float margin)
    {
        // The cabin is a box in hull space around CabinCentre, widened by the margin on every
        // axis; a point exactly on the widened edge is outside. With CabinHalf.x 3 and margin 0.6,
        // an x offset of 3.5 is inside.
        Vector3 off = HullT.InverseTransformPoint(world) - CabinCentre;
        return Mathf.Abs(off.x) < CabinHalf.x + margin &&
               Mathf.Abs(off.y) < CabinHalf.y + margin &&
               Mathf.Abs(off.z) < CabinHalf.z + margin;
    }

    private bool Aboard()
    {
        var rm = BoneLib.Player.RigManager;
        // Goes by the player's feet, with 0.6 m of slack; with no rig there is no player aboard.
        return rm != null && Inside(rm.physicsRig.rbFeet.position, 0.6f);
    }
}
