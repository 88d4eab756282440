/*
 * Runs the ship's airlock. AirSetup finds its doors, sounds, beacons and overlay canvases under
 * the ship; if any are missing, _air stays null and every other air method returns early. On the
 * host, AirPress and AirGo turn button presses (read from animator parameters) into phase changes,
 * and AirRun moves the timed eject cycle from Count to Vent to Closing to Idle. Each phase change
 * stores its start time in _airAt; AirShare sends that instant to the lobby and AirIn rebuilds it
 * on clients, so AirT reads the same on every machine. AirStep drives alarms, beacons, beeps and
 * effects from the phase and AirT, AirDoors eases both door pivots, and the box and wind helpers
 * decide which points the vent pulls out and in which direction.
 */
using System;
using System.Linq;
using BoneLib;
using BoneLib.BoneMenu;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.Warehouse;
using LabFusion.API;
using LabFusion.Network;
using LabFusion.Player;
using LabFusion.Representation;
using LabFusion.Extensions;
using MelonLoader;
using UnityEngine;
using UnityEngine.Video;
using Il2CppUltEvents;
using Avatar = Il2CppSLZ.VRMK.Avatar;
using Random = System.Random;

namespace StationShip
{
    internal sealed partial class Station : INetThing
    {
        private const byte DimStage = 95; private const float DimRate = 0.7f;
        private float _nightWant, _nightNow; private Il2CppStructArray<float> _spec; private bool _specBroken;
        private Quaternion _stickRest, _knobHome; private Rigidbody _stickRb, _knobRb; private Vector3 _stickHome; private Transform _knob;
        private Vector2 _thumb; private bool _piloting, _flying, _landAfterFly, _flySaid; private Vector3 _flyVel, _flyWant;
        private float _flyYawV, _quietFor, _nextParkedHint, _noTakeOver, _nextFlyLog, _grip; private int _rateSaid;
        private Camera _camTop, _camTgt, _camChase; private float _nextTop, _nextPip; private int _view;
        private Vector3 _camRestPos; private Quaternion _camRestRot; private bool _camSeen, _bDown;
        private GameObject[] _viewWall, _viewStrip; private GameObject _crossWall, _crossStrip; private float _nextClickLog;
        private bool _kNeeds, _kReady;
        private float _kNextShare, _kNextOwner, _kNextSet, _kNextDraw, _kNextLight, _kNextLeft, _kMyOutUntil, _kNextDeny, _nextRefuse;
        private const int MovieNetEv = 11; private const float MovieNear = 15f;
        private Transform _mvRoot, _mvScreen, _mvPanelT; private VideoPlayer _vp; private MeshRenderer _vidR; private AudioSource _mvAudio;
        private Canvas _mvOsd, _mvPanel;
        private bool _mvPrepared, _vpPlaying, _mvSeekBroken, _mvNearWas, _mvFailed;
        private float _mvPrepAt, _mvNextSync, _mvNextShare, _mvOsdUntil, _mvNextDraw, _mvNextLight, _mvNextSeek, _mvLastPress;
        private ButtonGate.Entry _mvHold; private float _mvHoldAt, _mvHoldRate; private int _mvHoldDir;
        private const float PodMovieNear = 4f;
        private Transform _pmScreen; private MeshRenderer _pmVidR; private Canvas _pmOsd;
        private Vector3 _mvAudioHome; private bool _mvAudioInPod, _mvHeldJuke;
        private const float ScreenBlend = 0.8f, WholeBlend = 0.3f;
        private bool _mvWholeWas; private float _mvSpkSaid;
        private const byte MusicStage = 98; private const float NotPlaying = -1f, StateOnly = -2f; private const int LaunchOffFlag = 100;
        private AudioSource _big; private Canvas _jukeScreen; private int _choice, _lightMode, _lightColor;
        private float _sharedVol, _sharedShown, _musicFade, _inside, _musicPos, _lightClock, _jukeAt, _nextJuke, _farMusicPos, _nextMusicNet, _nextDrift, _nextLight;
        private bool _farWant, _wantWas, _liftSaid, _jukeOn, _hushed, _isLaunch, _missing;
        private Track _playing; private bool _jukeHeld; private float _jukeHeldPos, _nextMusicCheck, _lightFlash;
        private const float PodSep = 5.5f, PodRedock = 4.5f, PodHatchSecs = 1.6f;
        private PodParts _pod; private PodPhase _podPhase;
        private float _podAt, _podPrevT, _podNextShare, _podNextDraw, _podNextBelt, _podNextCam, _podNextLight;
        private bool _podHatchMoving, _podCapsHeld, _podLate, _podFromReturn, _podCamLive; private int _podView;
        private PodPath _podPath; private ReturnPath _podReturn; private Vector3 _podLandPos; private float _podLandYaw, _podYaw;
        private Seat _podStrapped; private float _podRefusedUntil; private bool _podBoarded; private int _podErrors;
        private bool _pinOn; private Vector3 _pinLocal; private float _pinFrom, _pinWorst; private Rigidbody[] _pinBodies; private int _pinSteps;
        private bool _pinHave, _podWaitSaid; private float _pinPhaseWorst, _pinNextWarn, _podNextIgnore; private int _pinPhaseSteps;
        private Vector3 _pinHeadLocal, _pinSum; private int _pinLogUntil, _pinLogged; private bool _podLiveDot;
        private const float RoomR = 4.35f, RoomAft = -12.8f, RoomFore = 14.7f;
        private Vector3 _shipP; private Quaternion _shipR; private bool _shipSet; private float _nextRide; private bool _stunned;
        private const int SeatNetEv = 12; private const float SitHold = 1f;
        private bool _sitChoice; private float _seatNextShare, _seatNextClean; private bool _bHeld, _bNeedRelease; private float _bAt; private Seat _bTarget;
        private Canvas _sitHint; private GameObject _sitHintGo;
        private const float SafeDistance = 30f, ShipHalf = 22f, GroundFromAbove = 900f, Lift = 5.9f, Reach = 16f, Countdown = 5f,
            DeckY = -2f, Belly = 6.5f, BeamLen = 476f, MostSlope = 2.5f;
        public readonly Transform Root, HullT; public readonly Rigidbody Hull; private readonly Animator _a; private readonly int _doorLayer;
        private FishTank _fishTank; private float _nextStand; private bool _placed; private readonly GameObject _doorFree, _sndLaunch, _sndLand;
        private readonly Transform _beamRig, _pilotRig, _coneRig, _charge;
        private Go _pending; private float _nextCargo, _nextToggle, _height;
        private RideMethod _method; private bool _frozen, _hasLz; private Vector3 _lz;
        private float _worstAbove, _worstBelow, _flightStart, _lastFrame, _worstFrame;
        private int _aboardSteps, _steps; private bool _lostSaid, _aboardAtStart; private float _waitAfterDoors;
        private readonly Canvas _data, _logScreen, _wall, _wallTop, _wallOrbit, _wallRight;
        private readonly GameObject _wallTx, _wallSafe, _armedLamp, _wallClose, _wallNone, _wallFire, _wallFlash, _lit,
            _bcWarning, _bcWatched, _bcCount, _say0, _say1,
            _lockInd; private readonly Transform _scan;
        private float _nextLive, _nextScan, _flashUntil, _lastAlt; private int _killsSeen;
        private bool _wasBcW, _wasBcS, _wasBcC, _wasSay0, _wasSay1, _wasTalkLog, _wasLock, _wasArmed, _wasFall, _wasMoving; private float _nextDraw; private bool _wasBeamLog;
        private float _nextKillLog;
        private float _nextWords;
        private bool _wasHitNow;
        private readonly Rigidbody _probe; private readonly Transform _probeT;
        private readonly Transform _strike, _aimF, _aimR, _mark, _fireT, _fireD, _safeOn;
        private bool _safeSeen, _lastSafe, _wantApply; private float _applyAt; private int _safetyVersion;
        private readonly GameObject _tooClose, _tooCloseMain, _noBeacon, _noBeaconMain;
        private readonly Il2CppArrayBase<CrateSpawner> _spawners;
        private Transform _target;
        private bool _wasStriking, _abortSent, _wasFired, _wasBeam, _wasImpact;
        private float _talkSince, _talkLast;
        private bool _talking, _hearApplied, _hearOk; private readonly GameObject _sayOn;
        private readonly GameObject _bcAllowed, _shockHit, _shockEnd;
        private bool _hitWasOn, _endWasOn; private float _nextPulse;
        private float _txLevel; private float _nextTxLog;
        private readonly GameObject _txPanel, _txLight, _txMuted, _voiceOut;
        private readonly Transform _txBar;
        private readonly GameObject _gTalk, _gSolo, _gPref, _talkLamp;
        private readonly Il2CppUltEvents.UltEventHolder _talkRelease;
        private float _nextGround;
        private readonly Transform _stick, _stickHandle;
        private bool _aDown;
        private float _nextZoom;
        private bool _wasCloseArmed, _wasOpening, _wasClosing;
        private int _txPos;

        private ushort _shareSeq, _poseSeq, _sentTower;
        private float _nextShare, _nextPose, _nextPilot, _silentUntil;
        private bool _fAway, _wasPilot, _snapDone;
        private Vector2 _farTilt, _farThumb;
      private bool _jammed, _gliding, _noRoomSaid; private Vector3 _glideTo; private float _jamSince;
        /// <summary>
        /// Static, so one measurement and its box are shared by every Station instance rather than
        /// held per ship.
        /// </summary>
        private static bool _measured;
        private static Vector3 _boxMid, _boxHalf;
        private AudioSource _pa, _humSound; private float _voiceFree;
        private string _forced;
        private const float CountFrom = 14f;
        private Run _run; private LaunchTower _tw; private TowerPath _path; private float _tt, _cnt, _climbT, _height2, _nextHum, _runSpeed, _nextSync, _nextBelt, _legU, _beltLog;
        private bool _auto, _abortClimb, _wasHooked, _wasLocked, _flatDone, _belts, _beltFree;
        private Vector3 _padHull, _flatPivot, _lastPos; private float _flatYaw;
        private ShipPath _climb;
        private Seat _strapped; private Seat[] _seats;
        private GameObject _hum, _flames, _outsidePanel, _post; private Transform _outsidePanelT;
        private float _nextHandPress;
        private bool _clampsSaid, _pitchSaid, _sideSeen;
        private bool _rider; private float _nextCatch;

        /// <summary>
        /// Seconds since the current airlock phase began, on the local clock; AirIn backdates
        /// _airAt so this value matches the host's.
        /// </summary>
        private float AirT => Time.time - _airAt;
        private void AirSetup()
        {
            try
            {
                // Any missing child makes the chained Find or gameObject access throw, and the
                // catch then leaves _air null, so a half-built airlock never runs.
                Transform root = World.Deep(Root, "Airlock");
                // The helper is declared before the null check but only called after it, so a ship
                // without an airlock returns cleanly without touching it.
                GameObject G(string n) => World.Deep(root, n).gameObject;
                if (root == null) { MelonLogger.Msg("[StationShip] no airlock on this ship (a pack older than 1.1.0)"); return; }
                var a = new AirParts
                {
                    OuterPivot = World.Deep(HullT, "AirlockOuterPivot"), InnerPivot = World.Deep(HullT, "AirlockInnerPivot"),
                    Cover = World.Deep(root, "Cover_AIREJECT"),
                    AlarmRoom = G("AirAlarmRoom"), AlarmTunnel = G("AirAlarmTunnel"),
                    BeepRoom = G("AirBeepRoom"), BeepTunnel = G("AirBeepTunnel"),
                    Rush = G("AirRush"), DoorIn = G("AirDoorIn"), DoorOut = G("AirDoorOut"),
                    ThunkIn = G("AirThunkIn"), ThunkOut = G("AirThunkOut"),
                    Burst = G("AirBurst"), Swirl = G("AirSwirl"),
                    Beacons = new[] { World.Deep(root, "AirBeaconTunnel").Find("On").gameObject,
                        World.Deep(root, "AirBeaconRoom0").Find("On").gameObject, World.Deep(root, "AirBeaconRoom1").Find("On").gameObject }
                };
                // These rest poses are what AirDoors offsets the pivots from and what AirCoverOpen
                // measures the cover's angle against.
                a.OuterHome = a.OuterPivot.localPosition; a.InnerHome = a.InnerPivot.localPosition; a.CoverHome = a.Cover.localRotation;
                a.Tunnel = new Canvas(World.Deep(root, "ModOverlay_AirTunnel"), 150, 48, true);
                a.Room = new Canvas(World.Deep(root, "ModOverlay_AirRoom"), 110, 45, true);
                a.Big = new Canvas(World.Deep(root, "ModOverlay_AirBig"), 198, 72, true);
                // Each hand button transform is paired with the wire name it stands for and added
                // to _handButtons; the four names match the four animator parameters read in
                // AirButtons.
                foreach (var (o, wire) in new[] { ("Btn_AIROPEN", "Send_AirOpen"), ("Btn_AIRCLOSE", "Send_AirClose"), ("Btn_AIREJECT", "Send_AirEject"), ("Btn_AIRROOM", "Send_AirRoom") })
                    _handButtons.Add((World.Deep(root, o), wire));
                _air = a;
                MelonLogger.Msg("[StationShip] airlock ready: inner door shut, outer door shut");
            }
            catch (Exception e) { _air = null; MelonLogger.Warning("[StationShip] airlock not found or incomplete, it stays shut: " + e.Message); }
        }
        private void AirDispose()
        {
            // Only the three overlay canvases are disposed; the other parts are scene objects
            // found under the ship.
            if (_air == null) return;
            _air.Tunnel?.Dispose(); _air.Room?.Dispose(); _air.Big?.Dispose();
        }
        /// <summary>
        /// The cover counts as open once it has turned more than 35 degrees from the rotation
        /// recorded in AirSetup.
        /// </summary>
        private bool AirCoverOpen => _air != null && Quaternion.Angle(_air.Cover.localRotation, _air.CoverHome) > 35f;

        /// <summary>
        /// Comparisons are strict, so a point lying exactly on a face of the box counts as outside.
        /// </summary>
        private static bool InBox(Vector3 l, Vector3 min, Vector3 max) =>
            l.x > min.x && l.x < max.x && l.y > min.y && l.y < max.y && l.z > min.z && l.z < max.z;
        private bool InAirlock(Vector3 world)
        {
            // Works in hull-local space, so the two boxes move and turn with the ship; a point
            // inside either the room box or the door box is in the airlock.
            Vector3 l = HullT.InverseTransformPoint(world);
            return InBox(l, AirRoomMin, AirRoomMax) || InBox(l, AirDoorMin, AirDoorMax);
        }

        /// <summary>
        /// Only called on the host, from AirStep. Each parameter is read and then reset, so one
        /// press is handled once; presses are still consumed when _air is null.
        /// </summary>
        private void AirButtons()
        {
            foreach (string p in new[] { "AirOpen", "AirClose", "AirEject", "AirRoom" })
            {
                if (!_a.GetBool(p)) continue;
                _a.ResetTrigger(p);
                if (_air != null) AirPress(p);
            }
        }
        private void AirPress(string what)
        {
            MelonLogger.Msg($"[StationShip] AIRLOCK {what} pressed, phase {_airPhase}");
            switch (what)
            {
                // From Idle this opens the inner door; during the eject countdown it cancels the
                // eject by going to InnerOpen. In Vent or Closing it only says wait, and when the
                // door is already open it does nothing.
                case "AirOpen":
                    if (_airPhase == Station.AirPhase.Idle) AirGo(Station.AirPhase.InnerOpen, "AIRLOCK: INNER DOOR OPENING");
                    else if (_airPhase == Station.AirPhase.Count) AirGo(Station.AirPhase.InnerOpen, "AIRLOCK: EJECT CANCELLED");
                    else if (_airPhase != Station.AirPhase.InnerOpen) Say("AIRLOCK CYCLING - WAIT");
                    break;
                // Closing is honoured only while the inner door is open; in every other phase the
                // press is ignored.
                case "AirClose":
                    if (_airPhase == Station.AirPhase.InnerOpen) AirGo(Station.AirPhase.Idle, "AIRLOCK: INNER DOOR CLOSING");
                    break;
                case "AirEject":
                    // Refuses while the inner door is open or still moving (_airIn above 0.01),
                    // during any tower run, or while the pod sits on the outer door. The countdown
                    // can start only from Idle, so a press mid-cycle does nothing.
                    if (_airPhase == Station.AirPhase.InnerOpen || _airIn > 0.01f) { Say("AIRLOCK: CLOSE THE INNER DOOR FIRST"); NotifyAll("Airlock: close the inner door first"); }
                    else if (_run != Run.Off) Say("AIRLOCK: NOT DURING A TOWER LAUNCH");
                    else if (PodOnDoor)
                    {
                        Say("AIRLOCK: ESCAPE POD DOCKED - NO EJECT");
                        NotifyAll("Airlock: the escape pod is docked on the outer door");
                    }
                    else if (_airPhase == Station.AirPhase.Idle) AirGo(Station.AirPhase.Count, "AIRLOCK: EJECT IN 3");
                    break;
                // The room-side button toggles the inner door and can cancel a countdown from
                // inside, so someone trapped in the chamber can stop the eject.
                case "AirRoom":
                    if (_airPhase == Station.AirPhase.Idle) AirGo(Station.AirPhase.InnerOpen, "AIRLOCK: INNER DOOR OPENING");
                    else if (_airPhase == Station.AirPhase.Count) AirGo(Station.AirPhase.InnerOpen, "AIRLOCK: EJECT CANCELLED FROM INSIDE");
                    else if (_airPhase == Station.AirPhase.InnerOpen) AirGo(Station.AirPhase.Idle, "AIRLOCK: INNER DOOR CLOSING");
                    else Say("AIRLOCK CYCLING - WAIT");
                    break;
            }
        }
        /// <summary>
        /// Enters the phase at the current time, announces it, and forces an immediate share
        /// instead of waiting for the periodic one.
        /// </summary>
        private void AirGo(Station.AirPhase p, string line) { AirEnter(p, Time.time); Say(line); AirShare(true); }
        private void AirEnter(Station.AirPhase p, float at)
        {
            // A repeat of the current phase only re-times it when the start differs by more than
            // 0.25 s, so periodic shares do not make AirT jitter.
            if (_airPhase == p) { if (Mathf.Abs(_airAt - at) > 0.25f) _airAt = at; return; }
            Station.AirPhase was = _airPhase;
            // Resetting _airLastBeep to -1 lets the countdown beep on second 0, and clearing the
            // effect and warning flags lets the new phase fire them once.
            _airPhase = p; _airAt = at; _airVentFx = false; _airWarned = false; _airLastBeep = -1f;
            _airPushed.Clear(); _airRig = null;
            ArkBus.Line($"airlock {was} -> {p}");
        }
        private void AirRun()
        {
            if (!Boss) return; // the host's clock is the truth
            // With the current constants an eject pressed at 0 s vents at 3 s, starts closing at
            // 6.4 s, and returns to Idle once the outer door reads fully shut and at least 2.4 s
            // have passed in Closing.
            if (_airPhase == Station.AirPhase.Count && AirT >= AirCount) AirGo(Station.AirPhase.Vent, "AIRLOCK: VENTING");
            else if (_airPhase == Station.AirPhase.Vent && AirT >= AirVent) AirGo(Station.AirPhase.Closing, "AIRLOCK: OUTER DOOR CLOSING");
            else if (_airPhase == Station.AirPhase.Closing && _airOut <= 0f && AirT >= AirOutClose) AirGo(Station.AirPhase.Idle, "AIRLOCK READY");
        }
        private void AirShare(bool now = false)
        {
            // Only the host of a lobby sends, and only once this ship has a nonzero Uid.
            if (_air == null || !ArkNet.InLobby || !Boss || Uid == 0) return;
            if (!now && Time.time < _airNextShare) return;
            // Resends every 6 s while idle and every 2 s during a cycle, so late joiners and
            // dropped packets catch up.
            _airNextShare = Time.time + (_airPhase == Station.AirPhase.Idle ? 6f : 2f);
            // Sends the instant the phase began on the network clock rather than the elapsed time,
            // so transit delay does not shift the receiver's timer.
            float t = ArkBus.NetNow - AirT;
            ArkNet.SendWire(new ArkWire { Kind = ArkKind.Event, Uid = Uid, Index = 7, Flags = (uint)_airPhase, Nums = new[] { t } }, now);
        }
        private void AirIn(ArkWire w)
        {
            if (_air == null || w.Nums == null || w.Nums.Length < 1) return;
            // Out-of-range flags are clamped to the last phase instead of producing an undefined
            // enum value.
            var p = (Station.AirPhase)Mathf.Clamp((int)w.Flags, 0, (int)Station.AirPhase.Closing);
            // Turns the sent start instant into seconds elapsed on the host. Example: host clock
            // 50.0 and start 48.8 give 1.2, so _airAt becomes Time.time minus 1.2. A negative
            // value is clamped to zero.
            float tHost = ArkBus.Core.HostNow() - w.Nums[0];
            AirEnter(p, Time.time - Mathf.Max(0f, tHost)); // a host-clock instant, expressed in OUR clock
        }
        private void AirStep()
        {
            if (_air == null) return;
            // Buttons and timed transitions act only on the host; AirRun and AirShare also return
            // at once on clients.
            if (Boss) AirButtons();
            AirRun();
            AirShare();

            float t = AirT;
            // The alarm is on for the whole eject cycle and is toggled only when its state
            // changes, so SetActive is not called every frame.
            bool alarm = _airPhase == Station.AirPhase.Count || _airPhase == Station.AirPhase.Vent || _airPhase == Station.AirPhase.Closing;
            if (_air.AlarmRoom.activeSelf != alarm) { _air.AlarmRoom.SetActive(alarm); _air.AlarmTunnel.SetActive(alarm); }
            // Three cycles per second, lit for the first half of each third of a second.
            bool blink = alarm && Time.time * 3f % 1f < 0.5f;
            foreach (var b in _air.Beacons) if (b.activeSelf != blink) b.SetActive(blink);

            if (_airPhase == Station.AirPhase.Count)
            {
                int sec = Mathf.FloorToInt(t);
                // Beeps once per whole second of the countdown while below AirCount, so with 3 s
                // it beeps at seconds 0, 1 and 2.
                if (sec != _airLastBeep && sec < (int)Station.AirCount) { _airLastBeep = sec; Sound(_air.BeepRoom); Sound(_air.BeepTunnel); }
                // The warning goes to the local player only, once per countdown, and only while
                // their feet or head is inside.
                if (!_airWarned && AirMeInside()) { _airWarned = true; World.Notify("AIRLOCK EJECT IN 3 SECONDS - press OPEN DOOR to stop it"); }
            }
            if (_airPhase == Station.AirPhase.Vent && !_airVentFx)
            {
                // Sounds and shake fire once per Vent phase; the flag is cleared again in
                // AirEnter.
                _airVentFx = true;
                Sound(_air.Rush); Sound(_air.DoorOut); Sound(_air.Burst); Sound(_air.Swirl);
                if (AirMeInside()) ImpactShake.Pulse(BoneLib.Player.Head != null ? BoneLib.Player.Head.position : Hull.position);
            }
            AirScreens(t);
        }
        private void AirDoors(float dt)
        {
            if (_air == null) return;
            // Targets are 0 for shut and 1 for open. The inner door opens only in InnerOpen; the
            // outer door opens while venting or whenever the pod holds it.
            float inT = _airPhase == Station.AirPhase.InnerOpen ? 1f : 0f; // wants to be open
            float outT = _airPhase == Station.AirPhase.Vent || PodHoldsDoor ? 1f : 0f;
            float prevIn = _airIn, prevOut = _airOut;
            _airIn = Mathf.MoveTowards(_airIn, inT, dt / Station.AirInMove);
            // The step is dt over a full-travel time, so the outer door snaps open in 0.55 s when
            // opening for a vent but takes 2.4 s for any other move, including opening for the
            // pod.
            _airOut = Mathf.MoveTowards(_airOut, outT, dt / (outT > _airOut && _airPhase == Station.AirPhase.Vent ? Station.AirOutOpen : Station.AirOutClose));
            bool inMove = _airIn != prevIn, outMove = _airOut != prevOut;
            if (inMove && !_airInMoving) Sound(_air.DoorIn);
            if (!inMove && _airInMoving) Sound(_air.ThunkIn);
            // The outer door's start sound is played here only when it starts closing, because the
            // opening sound is already played with the vent effects.
            if (outMove && !_airOutMoving && outT < 0.5f) Sound(_air.DoorOut);
            // The closing thunk needs the outer door fully shut, not merely stopped part-way.
            if (!outMove && _airOutMoving && _airOut <= 0f) Sound(_air.ThunkOut);
            _airInMoving = inMove; _airOutMoving = outMove;
            // SmoothStep eases the linear progress, so the doors start and stop gently while the
            // timing stays the same.
            float i = Mathf.SmoothStep(0f, 1f, _airIn), o = Mathf.SmoothStep(0f, 1f, _airOut);
            // Slides along the pivot's local forward axis from its recorded home by up to
            // AirInSlide or AirOutSlide.
            _air.InnerPivot.localPosition = _air.InnerHome + Vector3.forward * (Station.AirInSlide * i);
            _air.OuterPivot.localPosition = _air.OuterHome + Vector3.forward * (Station.AirOutSlide * o);
        }

        private bool AirMeInside()
        {
            var rig = BoneLib.Player.RigManager;
            if (rig == null || rig.physicsRig == null) return false;
            // Checks both feet and head, so a player counts as inside while only partly in the
            // chamber.
            return InAirlock(rig.physicsRig.rbFeet.position)
                || (BoneLib.Player.Head != null && InAirlock(BoneLib.Player.Head.position));
        }
        /// <summary>
        /// Points are pulled out only during Vent and only after AirPushFrom (0.3 s), which gives
        /// the outer door time to start opening.
        /// </summary>
        private bool AirTakes(Vector3 world) => _air != null && _airPhase == Station.AirPhase.Vent && AirT >= Station.AirPushFrom && InAirlock(world);
        /// <summary>
        /// True for 25 s after _airThrown, or while the local player is inside during a vent.
        /// </summary>
        private bool AirLetsGo => _air != null && (Time.time - _airThrown < 25f || (_airPhase == Station.AirPhase.Vent && AirMeInside()));
        private Vector3 AirWind(Vector3 world)
        {
            Vector3 l = HullT.InverseTransformPoint(world);
            // Behind AirOutBackX the flow runs straight along minus x. Nearer the door it is
            // steered in z toward AirOutDoorZ. Example: local z of -1 gives (0.35 + 1) × 0.9 =
            // 1.215, which is clamped to 1.2, and a point at z 0.35 gets no sideways push.
            Vector3 dir = l.x < Station.AirOutBackX
                ? new Vector3(-1f, 0.06f, -0.05f)
                : new Vector3(-1f, 0.12f, Mathf.Clamp((Station.AirOutDoorZ - l.z) * 0.9f, -1.2f, 1.2f));
            // The direction is normalized in hull-local space and turned into world space, so it
            // follows the ship's rotation.
            return HullT.TransformDirection(dir.normalized);
        }

        /// <summary>
        /// Times in seconds: countdown, vent length, outer door open and close times, inner door
        /// travel, and the delay before the vent starts pulling.
        /// </summary>
        private const float AirCount = 3f, AirVent = 3.4f, AirOutOpen = 0.55f, AirOutClose = 2.4f, AirInMove = 1.4f, AirPushFrom = 0.3f;
        /// <summary>
        /// Slide distances in local units, and the hull-local x and z that shape AirWind.
        /// </summary>
        private const float AirOutSlide = 2.147f, AirInSlide = 1.681f, AirOutDoorZ = 0.35f, AirOutBackX = -3.9f, AirSpeed = 11f, AirAccel = 48f;
        private AirParts _air; private AirPhase _airPhase;
        private float _airAt;
        private float _airIn, _airOut;
        private float _airNextShare;
        private float _airNextDraw;
        private bool _airInMoving, _airOutMoving, _airVentFx, _airWarned;
        private Rigidbody[] _airRig;
        private int _airErrors;
    }

}
