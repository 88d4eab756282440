/*
 * Brings a spawned ship prefab to life and runs its launch and landing requests. The constructor
 * resets the Animator, finds named child objects, builds the overlay canvases, collects the loose
 * console bodies and runs each subsystem setup. It then stands the ship on the ground, builds the
 * per-frame step list and registers with ArkBus. The Press methods queue a request through Want,
 * and Pending waits for the doors to report Closed, then for a delay, before handing the flight to
 * ShipBody and Sim. HoldLevel and Stand keep the hull kinematic at a fixed offset under Root, so
 * the ship moves only when Root moves.
 */
using System;
using System.Collections.Generic;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Warehouse;
using Il2CppUltEvents;
using MelonLoader;
using UnityEngine;

namespace StationShip;

internal sealed partial class Station : INetThing
{
    public Station(Transform root)
    {
        Root = root;
        // Fresh.Apply and StayAwake run on the root before any lookup or setup below.
        Fresh.Apply(root, "at spawn");
        Life.StayAwake(root);
        _a = root.GetComponent<Animator>();
        try
        {
            // Some prefab clips animate root transform properties, which
            // drag the whole ship out of where we put it. Back to the pose
            // the clips define.
            _a.Rebind();
            // A zero-length update applies the rebound pose at once without advancing any clip.
            _a.Update(0f);
            // A trigger that happens to be waiting at bring-up would still
            // fire. Clear them before anything is live.
            foreach (string t in AllTriggers)
            {
                _a.ResetTrigger(t);
            }
        }
        catch (Exception ex)
        {
            // Only the message is logged and construction goes on, so a failed reset doesn't stop
            // the ship from spawning.
            MelonLogger.Warning("[StationShip] animator reset: " + ex.Message);
        }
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

        _data = new Canvas(World.Deep(root, "ModOverlay_Data"), 215, 121, true);
        _logScreen = new Canvas(World.Deep(root, "ModOverlay_Log"), 215, 121, true);
        _wall = new Canvas(World.Deep(root, "ModOverlay_Wall"), 230, 200, true);
        _wallTop = new Canvas(World.Deep(root, "ModOverlay_WallTop"), 160, 300, true);
        _wallOrbit = new Canvas(World.Deep(root, "ModOverlay_WallBar"), 160, 140, true);
        _wallRight = new Canvas(World.Deep(root, "ModOverlay_WallRight"), 160, 440, true);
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

        // Gathers every non-kinematic body under the hull except the hull itself, inactive ones
        // included. Freeze and HoldLoose act on this list later, and the spawn log reports its
        // count.
        foreach (Rigidbody r in HullT.GetComponentsInChildren<Rigidbody>(true))
        {
            if (r != Hull && !r.isKinematic) _loose.Add(r);
        }

        _stick = World.Deep(root, "Stick");
        _stickHandle = _stick.Find("Handle");
        // The stick and knob rest poses are read from the prefab before KeepStick runs, so the
        // captured values are the untouched ones.
        _stickRest = _stick.localRotation;
        _stickRb = _stick.GetComponent<Rigidbody>();
        _knob = World.Deep(root, "Knob_SPEED");
        _knobRb = _knob.GetComponent<Rigidbody>();
        _knobHome = _knob.localRotation;
        _stickHome = _stick.localPosition;
        KeepStick();
        foreach (Camera c in root.GetComponentsInChildren<Camera>(true))
        {
            // Cameras are matched by exact name. Any other camera is ignored, and a missing name
            // leaves its field null.
            switch (c.name)
            {
                case "CamTop": _camTop = c; break;
                case "CamTgt": _camTgt = c; break;
                case "CamChase": _camChase = c; break;
            }
        }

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
        // _yields has four slots, so the children "Y0" through "Y3" are looked up.
        for (int i = 0; i < _yields.Length; i++)
        {
            _yields[i] = World.Deep(root, "Y" + i);
        }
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

        MelonLogger.Msg(
            $"[StationShip] ship spawned: root {root.position.ToString("F2")} turned {root.eulerAngles.ToString("F1")}, hull fixed {Hull.isKinematic}, {_loose.Count} loose console parts");
        TowerSetup();
        VoiceSetup();
        MusicSetup();
        try
        {
            // Any exception while building the tank is logged in full as a warning and
            // construction continues with _fishTank left null.
            _fishTank = new FishTank(this, World.Deep(root, "FishTank"));
        }
        catch (Exception ex)
        {
            MelonLogger.Warning(
                "[StationShip] no fish tank on this ship: " + ex);
        }
        try
        {
            // Unlike the fish tank, only the exception message is logged here.
            DimSetup();
        }
        catch (Exception ex)
        {
            MelonLogger.Warning(
                "[StationShip] no dimmer on this ship: " + ex.Message);
        }
        AirSetup();
        PodSetup();
        KeySetup();
        MovieSetup();
        // The ship is stood level only after every lookup and setup, with the long downward reach
        // used at spawn. Measure and StillLoose then run against the settled pose.
        Stand("at spawn", far: true);
        Measure();
        StillLoose();
        SayHere("SYSTEMS READY");

        // The step list is built after all fields are assigned. Until then _frame holds an empty
        // array.
        _frame = BuildSteps();

        ArkBus.Line(
            $"ship spawned clean: landed, power off, nothing queued. {ArkNet.Entity(root)}");

        // The ship is added to ArkBus last, so it is registered only once construction has
        // completed without throwing.
        ArkBus.Add(this);
    }

    public readonly ShipSim Sim = new();

    /// <summary>
    /// Each entry pairs a material with its colour at setup, so dimming can be undone. _dimWant and
    /// _dimNow start at full level.
    /// </summary>
    private readonly List<(Material m, Color orig)> _dimMats = new();
    private float _dimWant = 1f;
    private float _dimNow = 1f;

    private readonly float[] _eqLvl = new float[5];

    private float _binHz = -1f;
    private string _holdWord = "NOT HELD";
    private string _dbg1 = "";
    private string _dbg2 = "";

    private readonly List<(AudioSource, float)> _clicks = new();
    private string _lastTouch = "none yet";
    private readonly List<Station.Pad> _pads = new();
    private readonly List<(Renderer, Material)> _kpRestore = new();

    private readonly KeyLock _lock = new();

    /// <summary>
    /// The key lock starts locked with no owner (-1) and three tries.
    /// </summary>
    private bool _kLocked = true;
    private int _kOwner = -1;
    private readonly HashSet<byte> _kAccess = new();
    private int _kTries = 3;
    private uint _kSentFlags = uint.MaxValue;
    private string _kSentAccess = "";
    private readonly Dictionary<byte, float> _kDenyTo = new();
    /// <summary>
    /// These timestamps start well in the past, so Time.time minus any of them is already large on
    /// the first frame.
    /// </summary>
    private float _outsidePressAt = -10f;
    private readonly List<Material> _mvRgb = new();
    private readonly List<(Renderer r, Material orig)> _mvRestore = new();
    private readonly MovieState _mv = new();
    private string _mvUrl = "";
    private string _mvDrawn = "";
    private string _mvMsgLogged = "";
    private float _mvLen = -1f;
    private readonly Canvas[] _mvStrips = new Canvas[2];
    private string _mvUrlId = "";
    private string _mvSpkWas = "";
    private readonly List<Track> _tracks = new();

    private readonly List<AudioSource> _spkMusic = new();
    private readonly List<AudioSource> _spkVoice = new();

    private readonly List<Behaviour> _spkFilters = new();

    private readonly Material[] _rings = new Material[8];
    private float _duck = 1f;

    private float _startedAt = -100f;

    private readonly List<Line> _lines2 = new();
    private float _farMusicAt = -100f;

    private bool _launchOn = true;
    private float _lightLevel = -1f;
    private float _podHatch = 1f;
    private float _podTunnel = 1f;
    private bool _podHatchOpen = true;
    /// <summary>
    /// _podIgnored keeps the collider pairs in order, and _podIgnoredSet holds their native
    /// pointers for quick duplicate checks.
    /// </summary>
    private readonly List<(Collider pod, Collider col)> _podIgnored = new();

    private string _podDrawn = "";

    private readonly HashSet<(nint, nint)> _podIgnoredSet = new();
    private readonly List<(Transform, string)> _podHandButtons = new();
    private readonly List<Station.Load> _loads = new();
    private readonly HashSet<nint> _loadTops = new();
    private float _stunUntil = -1f;

    private readonly System.Random _jag = new();
    private readonly Dictionary<string, byte> _seatTaken = new();
    private string _seatSent = "";
    private string _sitDrawn = "";
    /// <summary>
    /// Captured at construction. KeepStanding uses it for its one-second grace period and in the
    /// disturbed warning.
    /// </summary>
    private readonly float _born = Time.time;
    private readonly List<Rigidbody> _loose = new();
    private readonly List<Rigidbody> _cargo = new();
    private readonly HashSet<nint> _cargoSeen = new();
    private float _goAt = -1f;
    private string _wallSaid = "";
    private readonly PanelData _p = new();
    private readonly List<string> _mission = new();
    private readonly List<Vector3> _npcAt = new();
    private readonly List<Vector3> _playerAt = new();
    private float _missionStart = -1f;
    private readonly List<string> _lines = new();

    private string _lzSaid = "";
    private float _pressAt = -100f;
    private readonly Laser _laser = new();
    private readonly Transform[] _yields = new Transform[4];
    /// <summary>
    /// NaN marks that no ground height has been stored yet.
    /// </summary>
    private float _groundY = float.NaN;

    private readonly Dictionary<string, UltEventHolder> _sends = new();

    private (string name, System.Action run)[] _frame = Array.Empty<(string, System.Action)>();
    /// <summary>
    /// A per-step counter keyed by step name, kept next to _frame.
    /// </summary>
    private readonly Dictionary<string, int> _stepErrors = new();

    private readonly List<TriggerEvents3D> _entries = new();
    private readonly Dictionary<string, UltEventHolder> _rpcs = new();
    private readonly ShipFollower _fm = new();
    private uint _sentFlags = uint.MaxValue;
    private float _farPilotAt = -100f;
    private float _lastInput = -100f;
    private float _sentSegStart = float.NaN;
    private float _sentRate = float.NaN;
    private bool _wasBoss = true;
    private readonly List<string> _sayNext = new();
    private float _rate = 1f;
    private readonly Transform[] _legs = new Transform[12];
    private readonly Quaternion[] _legRest = new Quaternion[12];
    private readonly List<(Collider, Collider)> _ignored = new();
    private readonly Dictionary<string, GameObject> _voices = new();
    private readonly List<(Transform, string)> _handButtons = new();
    private float _craneVoiceAt = -1f;
    private readonly List<Collider> _contacts = new();

    private float _airThrown = -100f;
    private float _airLastBeep = -1f;

    private string _airDrawn = "";

    private readonly HashSet<nint> _airPushed = new();

    /// <summary>
    /// Pins the hull to Root: kinematic, no gravity, all axes frozen, no interpolation, raised Lift
    /// along Root's up axis and unrotated. After this only Root's transform decides where the ship
    /// is.
    /// </summary>
    private void HoldLevel()
    {
        Hull.isKinematic = true;
        Hull.useGravity = false;
        Hull.constraints = RigidbodyConstraints.FreezeAll;
        Hull.interpolation = RigidbodyInterpolation.None;
        HullT.localPosition = Vector3.up * Lift;
        HullT.localRotation = Quaternion.identity;
    }

    /// <summary>
    /// Casts straight down over reach on all layers, ignoring triggers, and keeps the highest hit.
    /// The cast skips null colliders, anything under Root, non-kinematic bodies and other ships.
    /// Example: a floor hit at y 2.0 and a kinematic ledge at 3.5 give y = 3.5 and true. With no
    /// usable hit, y stays float.MinValue and the result is false. Hits beyond the Hits buffer's
    /// length are not returned by RaycastNonAlloc.
    /// </summary>
    private bool GroundUnder(Vector3 from, float reach, out float y)
    {
        y = float.MinValue;
        bool any = false;
        int count = Physics.RaycastNonAlloc(
            from, Vector3.down, Hits, reach, ~0, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < count; i++)
        {
            RaycastHit h = Hits[i];
            if (h.collider == null || h.collider.transform.IsChildOf(Root))
            {
                continue;
            }
            if (h.rigidbody != null && !h.rigidbody.isKinematic)
            {
                continue;
            }
            if (World.InAShip(h.collider.transform))
            {
                continue; // stacking on top of another hull would roll it over
            }
            if (h.point.y <= y)
            {
                continue;
            }
            y = h.point.y;
            any = true;
        }
        return any;
    }

    /// <summary>
    /// Strips pitch and roll from Root, then casts down from each foot, starting at Reach above
    /// Root's height so the feet can't begin below the ground. Root drops or rises to the highest
    /// ground found. Example: feet hitting 1.2, 1.5 and 1.4 give a root y of 1.5. If no foot finds
    /// ground, Root keeps its height.
    /// </summary>
    private void Stand(string why, bool far = false)
    {
        HoldLevel();
        float yaw = ShipSpace.YawOf(Root.rotation);
        Root.rotation = Quaternion.Euler(0f, yaw, 0f);
        float baseY = float.MinValue;
        int found = 0;
        // At spawn the cast reaches 246 m, and on later re-stands it reaches 24 m.
        float reach = far ? 246f : 24f;
        foreach (Vector3 foot in Feet)
        {
            Vector3 from = Root.TransformPoint(foot);
            from.y = Root.position.y + Reach;
            if (GroundUnder(from, reach, out float y))
            {
                baseY = Mathf.Max(baseY, y);
                found++;
            }
        }
        if (found > 0)
        {
            Root.position = new Vector3(Root.position.x, baseY, Root.position.z);
        }
        MelonLogger.Msg(
            $"[StationShip] stood level {why}: {found} of 4 feet over ground, ground " +
            $"{(found > 0 ? baseY.ToString("F2") : "not found")}, facing {yaw:F0}");
    }

    /// <summary>
    /// Checks at most once per second. Upright allows 0.1° of tilt, and holding allows a hull
    /// offset of 0.01 m (the sqrMagnitude limit is 0.0001) and 0.1° of turn.
    /// </summary>
    private void KeepStanding()
    {
        if (Time.time < _nextStand)
        {
            return;
        }
        _nextStand = Time.time + 1f;
        bool upright = Quaternion.Angle(
            Root.rotation, Quaternion.Euler(0f, Root.eulerAngles.y, 0f)) <= 0.1f;
        bool holding = (HullT.localPosition - Vector3.up * Lift).sqrMagnitude
            <= 0.0001f && Quaternion.Angle(HullT.localRotation,
            Quaternion.identity) <= 0.1f;
        bool loose = !Hull.isKinematic;
        if (!upright || !holding || loose)
        {
            MelonLogger.Warning(
                $"[StationShip] ship disturbed {Time.time - _born:F0} s after spawn: " +
                $"root turned {Root.eulerAngles.ToString("F1")}, hull at " +
                $"{HullT.localPosition.ToString("F2")}, hull free {loose}. Standing it again");
        }
        // A good pose returns early during the first second after spawn or once _placed is set.
        // The first good check after that second still runs one "after settling" stand. Any bad
        // pose always re-stands.
        if (upright && holding && loose == false && (_placed || Time.time - _born <= 1f))
        {
            return;
        }
        _placed = true;
        Stand(upright && holding && !loose ? "after settling" : "again");
    }

    /// <summary>
    /// Turning the object off and on makes its components go through disable and enable again, so a
    /// sound restarts even if it was already active.
    /// </summary>
    private void Sound(GameObject s)
    {
        s.SetActive(false);
        s.SetActive(true);
    }

    /// <summary>
    /// Casts upward from five hull-local points over the height plus 20 m and returns the nearest
    /// hit on a collider outside this ship, or float.MaxValue when clear. Example: height 100 casts
    /// 120 m, and the nearest hit at 60 m returns 60.
    /// </summary>
    private float ClearUp(float height)
    {
        float needed = height + 20f;
        float hit = float.MaxValue;
        string what = "nothing";
        Vector3[] points = { new Vector3(0f, 7f, 2f), new Vector3(5f, 5f, MovieNear), new Vector3(-5f, 5f, MovieNear), new Vector3(5f, 5f, -14f), new Vector3(-5f, 5f, -14f) };
        foreach (Vector3 p in points)
        {
            Vector3 from = HullT.TransformPoint(p);
            int count = Physics.RaycastNonAlloc(
                from, Vector3.up, Hits, needed, ~0, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
            {
                RaycastHit h = Hits[i];
                if (h.collider == null
                    || h.collider.transform.IsChildOf(Root)
                    || h.distance >= hit)
                {
                    continue;
                }
                hit = h.distance;
                what = h.collider.name;
            }
        }
        MelonLogger.Msg(
            "[StationShip] sky check: "
            + (hit == float.MaxValue
                ? "clear to " + needed.ToString("F0") + " m"
                : "hit " + what + " " + hit.ToString("F1") + " m up"));
        return hit;
    }

    /// <summary>
    /// The checks run in order: a tower stand starts its count, any other run state or queued
    /// request refuses, and a ship that isn't parked refuses. Only then is the sky checked.
    /// </summary>
    public void PressLaunch()
    {
        if (_run == Run.InStand)
        {
            StartCount();
            return;
        }
        if (_run != Run.Idle)
        {
            Say("TOWER LAUNCH RUNNING");
            return;
        }
        if (_pending != Go.None)
        {
            Say(_pending == Go.Launch
                ? "COUNTDOWN RUNNING"
                : "LANDING");
            return;
        }
        if (!Parked)
        {
            Say(Sim.Phase == ShipPhase.Hold ? "ALREADY UP" : "ALREADY FLYING");
            return;
        }
        Sim.Reset(Hull.position);
        float height = StationMod.Height;
        float clearUp = ClearUp(height);
        // The sky limit is applied here. A gap below SafeDistance aborts the launch, and a shorter
        // gap caps the height 10 m under it. Example: height 100 with a hit at 60 m launches to
        // 50.
        if (clearUp < SafeDistance)
        {
            Say($"SKY BLOCKED AT {clearUp:F0} M");
            World.Notify(
                $"Sky blocked {clearUp:F0} m up: not launching");
            return;
        }
        if (clearUp < height)
        {
            height = clearUp - 10f;
            Say($"SKY LIMIT {height:F0} M");
        }
        _height = height;
        _method = StationMod.Method;
        Want(Go.Launch, 5f);
        // Whether the player is aboard is captured now, before the countdown, and the LAUNCH log
        // in Pending reports this value.
        _aboardAtStart = Aboard();
        Say($"LAUNCH IN {5f:F0} S");
        BeltsOn();
        if (!_aboardAtStart)
        {
            World.Notify(
                "You're not inside the ship: it goes without you");
        }
    }

    public void PressLand()
    {
        if (_run != Run.Idle)
        {
            Say("LAUNCH IN PROGRESS");
            return;
        }
        _noTakeOver = Time.time + 2f;
        // A ship still flying faster than 0.4 is not landed at once: _landAfterFly is set instead.
        if (_flying && _flyVel.magnitude > 0.4f)
        {
            _landAfterFly = true;
            Say("STOPPING, THEN LANDING");
            return;
        }
        FlyEnd();
        // a launch that hasn't taken off yet just gets cancelled
        if (_pending == Go.Launch)
        {
            _pending = Go.None;
            // Want turned _doorFree off, so a cancelled launch turns it back on.
            _doorFree.SetActive(true);
            Say("LAUNCH CANCELLED");
            BeltsOff();
            return;
        }
        if (_pending == Go.Land)
        {
            return; // already on its way down
        }
        if (Parked)
        {
            Say("ALREADY LANDED");
            return;
        }
        if (_hasLz)
        {
            Sim.SetHome(_lz);
        }
        // When Sim is already moving, it lands directly without waiting for the doors. Otherwise a
        // Land request is queued with a 4 s wait after the doors close.
        if (Sim.Moving)
        {
            Sim.Land();
            Say("LANDING");
            return;
        }
        if (Striking)
        {
            TriggerAll("Abort");
        }
        BeltsOn();
        Speak("ship_autoland", false);
        Want(Go.Land, 4f);
        Say(_hasLz ? "LANDING AT LZ" : "LANDING AT LAUNCH SPOT");
    }

    public void PressStop()
    {
        // "STOPPING" is shown only when Sim.Stop returns true.
        if (Sim.Stop())
        {
            Say("STOPPING");
        }
    }

    public void BackAboard()
    {
        RigManager rig = BoneLib.Player.RigManager;
        if (rig != null)
        {
            // The player is placed at a fixed point in hull space, so the spot follows the hull
            // wherever it is.
            rig.Teleport(
                HullT.TransformPoint(new Vector3(0f, -1.9f, 3f)), true);
            ButtonGate.Settle("brought back aboard", 0.6f);
        }
    }

    /// <summary>
    /// Resetting _goAt to -1 makes Pending start its wait only after the doors report Closed, not
    /// from the moment of the request.
    /// </summary>
    private void Want(Go what, float wait)
    {
        _pending = what;
        _goAt = -1f;
        _waitAfterDoors = wait;
        _doorFree.SetActive(false);
    }

    private void Pending()
    {
        if (_pending == Go.None)
        {
            return;
        }

        // While the doors aren't closed, open doors get a Toggle at most once a second. Doors that
        // are neither open nor closed are left to finish moving.
        if (!Door("Closed"))
        {
            if (Door("Open") && Time.time >= _nextToggle)
            {
                _nextToggle = Time.time + 1f;
                TriggerAll("Toggle");
            }
            return;
        }
        // The first call with the doors closed only sets the go time. Example: a launch with a 5 s
        // wait and doors closed at t = 10 takes off on the first call at t ≥ 15.
        if (_goAt < 0f)
        {
            _goAt = Time.time + _waitAfterDoors;
            return;
        }
        if (Time.time < _goAt)
        {
            return;
        }
        Go put = _pending;
        // The request is cleared before flight starts, so each queued request runs only once. The
        // worst-value and step counters are reset so they cover this flight only.
        _pending = Go.None;
        Freeze(true);
        _worstAbove = _worstBelow = 0f;
        _steps = _aboardSteps = 0;
        _lostSaid = false;
        _flightStart = Time.time;
        _worstFrame = 0f;
        if (put == Go.Launch)
        {
            ShipBody.Fly(Hull, _method, RigDrawn());
            Sim.Launch(_height);
            SoundAll(_sndLaunch, "launch");
            Speak("launch_direct", false);
            Say("LAUNCH");
            MelonLogger.Msg(
                $"[StationShip] LAUNCH: method {_method}, height {_height:F0} m, " +
                $"{(_aboardAtStart ? "aboard" : "NOT ABOARD")}");
        }
        else
        {
            ShipBody.Fly(Hull, _method, RigDrawn());
            Sim.Land();
            SoundAll(_sndLand, "land");
            Say("DESCENDING");
        }
    }

    /// <summary>
    /// Returns at once when the state is unchanged. The console counts as off when frozen or when
    /// _jammed is set.
    /// </summary>
    private void Freeze(bool on)
    {
        if (_frozen == on)
        {
            return;
        }
        _frozen = on;
        HoldLoose();
        bool off = _frozen || _jammed;
        MelonLogger.Msg(
            $"[StationShip] console {(off ? "frozen" : "free")}" +
            $"{(_jammed ? " (inside another ship)" : "")}: {_loose.Count} loose parts, " +
            $"{_contacts.Count} button contacts {(off ? "off" : "on")}");
    }

    /// <summary>
    /// Majority vote over the active bodies of the player's physics rig. Example: 10 interpolated
    /// against 8 not gives Interpolate, and a tie gives None. With no rig the result is None.
    /// </summary>
    private UnityEngine.RigidbodyInterpolation RigDrawn()
    {
        RigManager rig = BoneLib.Player.RigManager;
        if (rig == null)
        {
            return RigidbodyInterpolation.None;
        }
        int none = 0;
        int on = 0;
        foreach (Rigidbody b in rig.physicsRig.GetComponentsInChildren<Rigidbody>(false))
        {
            if (b.interpolation == RigidbodyInterpolation.None)
            {
                none++;
            }
            else
            {
                on++;
            }
        }
        return on > none ? RigidbodyInterpolation.Interpolate : RigidbodyInterpolation.None;
    }

    /// <summary>
    /// Moves the point into hull space and tests it against the cabin box, widening each
    /// half-extent by margin. With margin 0.6, a point passes on x when |dx| &lt; CabinHalf.x +
    /// 0.6.
    /// </summary>
    private bool Inside(Vector3 world, float margin)
    {
        Vector3 d = HullT.InverseTransformPoint(world) - CabinCentre;
        return Mathf.Abs(d.x) < CabinHalf.x + margin
            && Mathf.Abs(d.y) < CabinHalf.y + margin
            && Mathf.Abs(d.z) < CabinHalf.z + margin;
    }

    private bool Aboard()
    {
        RigManager rig = BoneLib.Player.RigManager;
        // Only the feet body is tested, with a 0.6 margin, and there is no rig the player counts
        // as not aboard.
        return rig != null && Inside(rig.physicsRig.rbFeet.position, 0.6f);
    }
}
