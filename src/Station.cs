/*
 * Runs the ship's airlock: an inner and an outer sliding door plus a timed eject cycle. AirSetup
 * finds every part once under Root, or leaves _air null so each airlock method returns early. On
 * the boss, AirStep reads the wall buttons through the animator, AirPress turns them into phase
 * changes, AirRun advances the timed phases, and AirShare sends the phase with its start time to
 * the lobby; other machines adopt it in AirIn, shifted into their own clock. Every frame AirStep
 * drives alarms, beeps and screens from the phase, and AirDoors eases both doors toward the
 * phase's targets. AirTakes, AirLetsGo and AirWind answer who is blown out and in which direction.
 */
using System;
using System.Collections.Generic;
using BoneLib;
using LabFusion.Entities;
using LabFusion.Network;
using LabFusion.Player;
using MelonLoader;
using UnityEngine;

namespace StationShip
{
    // ===== THE AIRLOCK ======================================================
    // An inner and an outer door on the hull, and an eject cycle (count, vent,
    // closing) that the boss runs and shares with the lobby.
    // ==========================================================================
    internal sealed partial class Station : INetThing
    {
        // Everything the airlock is built from, found once on Root.
        private sealed class AirParts
        {
            /// <summary>
            /// AirDoors slides both pivots; the cover's rotation, measured against CoverHome,
            /// decides AirCoverOpen.
            /// </summary>
            public Transform OuterPivot, InnerPivot, Cover;
            /// <summary>
            /// The door pivots' local positions as read at setup, taken to be the closed pose;
            /// AirDoors always offsets from these.
            /// </summary>
            public Vector3 OuterHome, InnerHome;
            public Quaternion CoverHome;
            /// <summary>
            /// One-shot sound objects and alarm objects, played with Sound or switched on and off
            /// by AirStep.
            /// </summary>
            public GameObject AlarmRoom, AlarmTunnel, BeepRoom, BeepTunnel, Rush;
            public GameObject DoorOut, DoorIn, ThunkOut, ThunkIn, Burst, Swirl;
            /// <summary>
            /// The "On" children of the three beacons, switched together so they flash in step.
            /// </summary>
            public GameObject[] Beacons;
            public Canvas Tunnel, Room, Big;
        }

        private const float AirCount = 3f;          // eject button held, then the door opens
        private const float AirVent = 3.4f;         // siren going, then the puff-out
        private const float AirOutOpen = 0.55f;     // outer door up
        private const float AirOutClose = 2.4f;     // held shut this long after the puff
        private const float AirInMove = 1.4f;       // inner door travel
        private const float AirPushFrom = 0.3f;     // crew are pushed out only once the door is open
        /// <summary>
        /// Hull-local X behind which AirWind stops steering toward the door plane and blows
        /// straight aft.
        /// </summary>
        private const float AirOutBackX = -3.9f;
        private const float AirOutSlide = 2.147f;   // measured slide, outer pivot local to hull
        private const float AirInSlide = 1.681f;    // measured slide, inner pivot local to hull
        private const float AirOutDoorZ = 0.35f;    // outer door plane, local Z
        private Station.AirParts _air;
        /// <summary>
        /// Only AirEnter changes this, so each phase entry also resets the per-phase flags below.
        /// </summary>
        private Station.AirPhase _airPhase = Station.AirPhase.Idle;
        /// <summary>
        /// Local Time.time at which the current phase began; AirT is measured from here, and AirIn
        /// backdates it to match the boss.
        /// </summary>
        private float _airAt;
        /// <summary>
        /// Door openness, 0 shut to 1 open, moved by AirDoors at a fixed rate and eased with
        /// SmoothStep before it reaches the pivots.
        /// </summary>
        private float _airIn, _airOut;
        /// <summary>
        /// The moving flags hold last frame's motion so door sounds fire only on start and stop;
        /// the vent and warned flags make those effects happen once per phase.
        /// </summary>
        private bool _airInMoving, _airOutMoving, _airVentFx, _airWarned;
        /// <summary>
        /// Earliest Time.time for the next routine share, set to 6 s ahead when idle and 2 s
        /// otherwise.
        /// </summary>
        private float _airNextShare, _airNextDraw;
        /// <summary>
        /// Cleared on every phase change.
        /// </summary>
        private UnityEngine.Rigidbody[] _airRig;
        private int _airErrors;

        private const float AirSpeed = 11f;
        private const float AirAccel = 48f;
        private const float CarrySlipStep = 0.0005f;
        private bool _cOn, _cRing, _cSaidError, _cSeated;
        private UnityEngine.Rigidbody[] _cBodies;
        private float[] _cDrag;
        private IntPtr _cRigPtr;
        private float _cNextList, _cNextLine, _cTurned, _cWorst, _cWorstHead, _cFrom, _cShifted;
        private int _cSteps, _cShifts, _cErrors;
        private Vector3 _cFeet0, _cHead0, _cFeetNow, _cPend;

        private const byte DimStage = 95;
        private const float DimRate = 0.7f;
        private float _nightWant, _nightNow;
        private Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<float> _spec;
        private bool _specBroken;

        private bool _flying, _landAfterFly, _flySaid, _padBrake;
        private Vector3 _flyVel, _flyWant;
        private float _flyYawV, _quietFor, _noTakeOver, _nextFlyLog;

        private Camera _camTop, _camTgt, _camChase;
        private float _nextTop, _nextPip;
        private int _view;
        private Vector3 _camRestPos;
        private Quaternion _camRestRot;
        private bool _camSeen;
        private GameObject[] _viewWall, _viewStrip;
        private GameObject _crossWall, _crossStrip;
        private float _nextClickLog;

        private Transform _pcRoot, _pcMonT;
        private Canvas _pcStatus, _pcMon;
        private MeshRenderer _pcVidR, _pcLiveR;
        private Material _pcLiveMat;
        private float _pcNextDraw, _pcNextRgb, _pcFanSpin;
        private bool _pcMovieOn;

        private bool _kNeeds, _kReady;
        private float _kNextShare, _kNextOwner, _kNextSet, _kNextDraw, _kNextLight, _kNextLeft, _kMyOutUntil, _kNextDeny;
        private float _nextRefuse;

        private const int MovieNetEv = 11;
        private const float MovieNear = 15f;
        private Transform _mvRoot, _mvScreen, _mvPanelT;
        private UnityEngine.Video.VideoPlayer _vp;
        private MeshRenderer _vidR;
        private AudioSource _mvAudio;
        private Canvas _mvOsd, _mvPanel;
        private bool _mvPrepared, _vpPlaying, _mvSeekBroken, _mvNearWas, _mvFailed;
        private float _mvPrepAt, _mvNextSync, _mvNextShare, _mvOsdUntil, _mvNextDraw, _mvNextLight, _mvNextSeek, _mvLastPress;
        private ButtonGate.Entry _mvHold;
        private float _mvHoldAt, _mvHoldRate;
        private int _mvHoldDir;
        private const float PodMovieNear = 4f;
        private Transform _pmScreen;
        private MeshRenderer _pmVidR;
        private Canvas _pmOsd;
        private Vector3 _mvAudioHome;
        private bool _mvAudioInPod, _mvHeldJuke;
        private const float ScreenBlend = 0.8f;
        private const float WholeBlend = 0.3f;
        private bool _mvWholeWas;
        private float _mvSpkSaid;

        private const byte MusicStage = 98;
        private const float NotPlaying = -1f;
        private const float StateOnly = -2f;
        private const int LaunchOffFlag = 100;
        private AudioSource _big;
        private Canvas _jukeScreen;
        private int _choice, _lightMode, _lightColor;
        private float _sharedVol, _sharedShown, _musicFade, _inside, _musicPos, _lightClock, _jukeAt, _nextJuke,
                      _farMusicPos, _nextMusicNet, _nextDrift, _nextLight;
        private bool _farWant, _wantWas, _liftSaid, _jukeOn, _hushed, _isLaunch, _missing;
        private Station.Track _playing;
        private bool _jukeHeld;
        private float _jukeHeldPos, _nextMusicCheck, _lightFlash;

        private const float ZoomRepeat = 0.6f;
        private List<Station.PadKey> _padKeys;
        private bool _padIgnoreL, _padIgnoreR, _padNearDone;
        private Transform _padT;
        private float _padNextIgnore;
        private Canvas _padScreen;
        private Material _padHub;
        private GameObject _padSnd;
        private int _padBits;
        private float _padMsgUntil, _padNextDraw;

        private const float PodSep = 5.5f;
        private const float PodRedock = 4.5f;
        private const float PodHatchSecs = 1.6f;
        private Station.PodParts _pod;
        private Station.PodPhase _podPhase;
        private float _podAt, _podPrevT, _podNextShare, _podNextDraw, _podNextBelt, _podNextCam, _podNextLight;
        private bool _podHatchMoving, _podCapsHeld, _podLate, _podFromReturn, _podCamLive;
        private int _podView;
        private PodPath _podPath;
        private ReturnPath _podReturn;
        private Vector3 _podLandPos;
        private float _podLandYaw, _podYaw;
        private Il2CppSLZ.Marrow.Seat _podStrapped;
        private float _podRefusedUntil;
        private bool _podBoarded;
        private int _podErrors;
        private bool _pinOn;
        private Vector3 _pinLocal;
        private float _pinFrom, _pinWorst;
        private UnityEngine.Rigidbody[] _pinBodies;
        private int _pinSteps;
        private bool _pinHave, _podWaitSaid;
        private float _pinPhaseWorst, _pinNextWarn, _podNextIgnore;
        private int _pinPhaseSteps;
        private Vector3 _pinHeadLocal, _pinSum;
        private int _pinLogUntil, _pinLogged;
        private bool _podLiveDot;

        private const float RoomR = 4.35f;
        private const float RoomAft = -12.8f;
        private const float RoomFore = 14.7f;
        private Vector3 _shipP;
        private Quaternion _shipR;
        private bool _shipSet;
        private float _nextRide;
        private bool _stunned;

        private const int SeatNetEv = 12;
        private const float SitHold = 1f;
        private bool _sitChoice;
        private float _seatNextShare, _seatNextClean;
        private bool _bHeld, _bNeedRelease;
        private float _bAt;
        private Il2CppSLZ.Marrow.Seat _bTarget;
        private Canvas _sitHint;
        private GameObject _sitHintGo;

        private const float SafeDistance = 30f;
        private const float ShipHalf = 22f;
        private const float GroundFromAbove = 900f;
        private const float Lift = 5.9f;
        private const float Reach = 16f;
        private const float Countdown = 5f;
        private const float DeckY = -2f;
        private const float Belly = 6.5f;
        private const float BeamLen = 476f;
        private const float MostSlope = 2.5f;
        public readonly Transform Root;
        public readonly Transform HullT;
        public readonly UnityEngine.Rigidbody Hull;
        private readonly Animator _a;
        private readonly int _doorLayer;
        private FishTank _fishTank;
        private float _nextStand;
        private bool _placed;
        private readonly GameObject _doorFree, _sndLaunch, _sndLand;
        private readonly Transform _beamRig, _pilotRig, _coneRig, _charge;
        private Station.Go _pending;
        private float _nextCargo, _nextToggle, _height;
        private RideMethod _method;
        private bool _frozen, _hasLz;
        private Vector3 _lz;
        private float _worstAbove, _worstBelow, _flightStart, _lastFrame, _worstFrame;
        private int _aboardSteps, _steps;
        private bool _lostSaid, _aboardAtStart;
        private float _waitAfterDoors;
        private readonly Canvas _data, _logScreen, _wall, _wallTop, _wallOrbit, _wallRight;
        private readonly GameObject _wallTx, _wallSafe, _armedLamp, _wallClose, _wallNone, _wallFire, _wallFlash, _lit;
        private readonly GameObject _bcWarning, _bcWatched, _bcCount, _say0, _say1, _lockInd;
        private readonly Transform _scan;
        private float _nextLive, _nextScan, _flashUntil, _lastAlt;
        private int _killsSeen;
        private bool _wasBcW, _wasBcS, _wasBcC, _wasSay0, _wasSay1, _wasTalkLog, _wasLock, _wasArmed, _wasFall, _wasMoving;
        private float _nextDraw;
        private bool _wasBeamLog;
        private float _nextKillLog, _nextWords;
        private bool _wasHitNow;
        private readonly UnityEngine.Rigidbody _probe;
        private readonly Transform _probeT, _strike, _aimF, _aimR, _mark, _fireT, _fireD, _safeOn;
        private bool _safeSeen, _lastSafe, _wantApply;
        private float _applyAt;
        private int _safetyVersion;
        private readonly GameObject _tooClose, _tooCloseMain, _noBeacon, _noBeaconMain;
        private readonly Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppArrayBase<Il2CppSLZ.Marrow.Warehouse.CrateSpawner> _spawners;
        private Transform _target;
        private bool _wasStriking, _abortSent, _wasFired, _wasBeam, _wasImpact;
        private float _talkSince, _talkLast;
        private bool _talking, _hearApplied, _hearOk;
        private readonly GameObject _sayOn, _bcAllowed, _shockHit, _shockEnd;
        private bool _hitWasOn, _endWasOn;
        private float _nextPulse, _txLevel, _nextTxLog;
        private readonly GameObject _txPanel, _txLight, _txMuted, _voiceOut;
        private readonly Transform _txBar;
        private readonly GameObject _gTalk, _gSolo, _gPref, _talkLamp;
        private readonly Il2CppUltEvents.UltEventHolder _talkRelease;
        private float _nextGround;
        private bool _wasCloseArmed, _wasOpening, _wasClosing;
        private int _txPos;
        private ushort _shareSeq, _poseSeq, _sentTower;
        private float _nextShare, _nextPose, _nextPilot, _silentUntil;
        private bool _fAway, _wasPilot;
        private int _farBits;
        private bool _farFly, _jammed, _gliding, _noRoomSaid;
        private Vector3 _glideTo;
        private float _jamSince;
        private static bool _measured;
        private static Vector3 _boxMid, _boxHalf;
        private AudioSource _pa, _humSound;
        private float _voiceFree;
        private string _forced;

        private const float CountFrom = 14f;
        private Station.Run _run;
        private LaunchTower _tw;
        private TowerPath _path;
        private float _tt, _cnt, _climbT, _towerHeight, _nextHum, _runSpeed, _nextSync, _nextBelt, _legU, _beltLog;
        private bool _auto, _abortClimb, _wasHooked, _wasLocked, _flatDone, _belts, _beltFree;
        private Vector3 _padHull, _flatPivot, _lastPos;
        private float _flatYaw;
        private ShipPath _climb;
        private Il2CppSLZ.Marrow.Seat _strapped;
        private Il2CppSLZ.Marrow.Seat[] _seats;
        private GameObject _hum, _flames, _outsidePanel, _post;
        private Transform _outsidePanelT;
        private float _nextHandPress;
        private bool _clampsSaid, _pitchSaid, _sideSeen, _rider;
        private float _nextCatch;

        /// <summary>
        /// Seconds since the current phase began, in the local clock.
        /// </summary>
        private float AirT => Time.time - _airAt;
        /// <summary>
        /// True once the cover is turned more than 35 degrees away from the rotation it had at
        /// setup.
        /// </summary>
        private bool AirCoverOpen =>
            _air != null && Quaternion.Angle(_air.Cover.localRotation, _air.CoverHome) > 35f;

        /// <summary>
        /// Collects every airlock part in one try block: if any lookup throws, _air stays null and
        /// the ship runs with the lock shut and inert.
        /// </summary>
        private void AirSetup()
        {
            try
            {
                // Doors are looked up under HullT, the rest under this Airlock node.
                Transform root = World.Deep(Root, "Airlock");
                // Called only after the null check below, so root is never null when it runs.
                GameObject G(string n) => World.Deep(root, n).gameObject;
                if (root == null)
                { MelonLogger.Msg("[StationShip] no airlock on this ship (a pack older than 1.1.0)"); return; }
                // Each G call and each Find("On") that fails throws inside the try, so a partly
                // built airlock is rejected whole.
                Station.AirParts air = new Station.AirParts
                {
                    OuterPivot = World.Deep(HullT, "AirlockOuterPivot"),
                    InnerPivot = World.Deep(HullT, "AirlockInnerPivot"),
                    Cover = World.Deep(root, "Cover_AIREJECT"),

                    AlarmRoom = G("AirAlarmRoom"), AlarmTunnel = G("AirAlarmTunnel"),
                    BeepRoom = G("AirBeepRoom"), BeepTunnel = G("AirBeepTunnel"),
                    Rush = G("AirRush"),
                    DoorIn = G("AirDoorIn"), DoorOut = G("AirDoorOut"),
                    ThunkIn = G("AirThunkIn"), ThunkOut = G("AirThunkOut"),
                    Burst = G("AirBurst"), Swirl = G("AirSwirl"),
                    Beacons = new[]
                    {
                        World.Deep(root, "AirBeaconTunnel").Find("On").gameObject,
                        World.Deep(root, "AirBeaconRoom0").Find("On").gameObject,
                        World.Deep(root, "AirBeaconRoom1").Find("On").gameObject,
                    },
                };
                // These poses are captured before anything moves, so setup has to run while both
                // doors are closed.
                air.OuterHome = air.OuterPivot.localPosition;
                air.InnerHome = air.InnerPivot.localPosition;
                air.CoverHome = air.Cover.localRotation;
                air.Tunnel = new Canvas(World.Deep(root, "ModOverlay_AirTunnel"), 150, 48, true);
                air.Room = new Canvas(World.Deep(root, "ModOverlay_AirRoom"), 110, 45, true);
                air.Big = new Canvas(World.Deep(root, "ModOverlay_AirBig"), 198, 72, true);
                // the buttons on the lock wall, each with the packet it sends
                foreach ((string name, string send) in new[]
                {
                    ("Btn_AIROPEN", "Send_AirOpen"), ("Btn_AIRCLOSE", "Send_AirClose"),
                    ("Btn_AIREJECT", "Send_AirEject"), ("Btn_AIRROOM", "Send_AirRoom"),
                })
                    _handButtons.Add((World.Deep(root, name), send));
                // Assigned last, so _air is never left half filled.
                _air = air;
                MelonLogger.Msg("[StationShip] airlock ready: inner door shut, outer door shut");
            }
            catch (Exception e)
            { _air = null; MelonLogger.Warning("[StationShip] airlock not found or incomplete, it stays shut: " + e.Message); }
        }

        /// <summary>
        /// Only the three canvases are released; with no airlock there is nothing to free.
        /// </summary>
        private void AirDispose()
        {
            if (_air == null) return;
            // Each canvas is null-checked on its own.
            _air.Tunnel?.Dispose(); _air.Room?.Dispose(); _air.Big?.Dispose();
        }

        // is this point inside the lock chamber? judged in the hull's own space.
        private bool InBox(Vector3 l, Vector3 min, Vector3 max) =>
            l.x > min.x && l.x < max.x && l.y > min.y && l.y < max.y && l.z > min.z && l.z < max.z;
        /// <summary>
        /// Converts the world point into hull space first, so the test moves with the ship; a point
        /// on a box face counts as outside, since InBox uses strict comparisons.
        /// </summary>
        private bool InAirlock(Vector3 world)
        {
            Vector3 l = HullT.InverseTransformPoint(world);
            // The lock is the chamber box plus the doorway box; a point in either one counts.
            return InBox(l, AirRoomMin, AirRoomMax) || InBox(l, AirDoorMin, AirDoorMax);
        }

        // a button on the lock wall was pressed
        private void AirButtons()
        {
            // Each button sets an animator parameter of the same name; it is read here and reset
            // so a press is handled once.
            foreach (string b in new[] { "AirOpen", "AirClose", "AirEject", "AirRoom" })
            {
                // GetBool on a trigger reads whether it is set.
                if (!_a.GetBool(b)) continue;
                // Reset even when _air is null, so a press made before the airlock is ready does
                // not linger.
                _a.ResetTrigger(b);
                if (_air != null) AirPress(b);
            }
        }

        // every airlock press goes through here
        private void AirPress(string what)
        {
            // Every press is logged with the phase it arrived in.
            MelonLogger.Msg($"[StationShip] AIRLOCK {what} pressed, phase {_airPhase}");
            // OPEN: from Idle it opens the inner door, during the countdown it cancels the eject
            // by opening the inner door, while already open it does nothing, and in Vent or
            // Closing it answers with a wait.
            if (what == "AirOpen")
            {
                if (_airPhase == Station.AirPhase.Idle) AirGo(Station.AirPhase.InnerOpen, "AIRLOCK: INNER DOOR OPENING");
                else if (_airPhase == Station.AirPhase.Count) AirGo(Station.AirPhase.InnerOpen, "AIRLOCK: EJECT CANCELLED");
                else if (_airPhase != Station.AirPhase.InnerOpen) Say("AIRLOCK CYCLING - WAIT");
            }
            else if (what == "AirClose")
            {
                // CLOSE only acts with the inner door open; in any other phase it is ignored
                // without a message.
                if (_airPhase == Station.AirPhase.InnerOpen) AirGo(Station.AirPhase.Idle, "AIRLOCK: INNER DOOR CLOSING");
            }
            else if (what == "AirRoom")
            {
                // The inside button toggles: Idle opens, InnerOpen closes, and Count cancels the
                // eject just like OPEN.
                if (_airPhase == Station.AirPhase.Idle) AirGo(Station.AirPhase.InnerOpen, "AIRLOCK: INNER DOOR OPENING");
                else if (_airPhase == Station.AirPhase.Count) AirGo(Station.AirPhase.InnerOpen, "AIRLOCK: EJECT CANCELLED FROM INSIDE");
                else if (_airPhase == Station.AirPhase.InnerOpen) AirGo(Station.AirPhase.Idle, "AIRLOCK: INNER DOOR CLOSING");
                else Say("AIRLOCK CYCLING - WAIT");
            }
            else if (what == "AirEject")
            {
                // Eject is refused while the inner door is open or still travelling; 0.01 allows
                // for a door that is not quite home, so a door at 0.5 on its way shut still
                // blocks.
                if (_airPhase == Station.AirPhase.InnerOpen || _airIn > 0.01f)
                {
                    // The spoken line and the lobby notice both go out here, then the press is
                    // dropped.
                    Say("AIRLOCK: CLOSE THE INNER DOOR FIRST");
                    NotifyAll("Airlock: close the inner door first");
                    return;
                }
                else if (_run != Station.Run.None) Say("AIRLOCK: NOT DURING A TOWER LAUNCH");
                else if (PodOnDoor)
                { Say("AIRLOCK: ESCAPE POD DOCKED - NO EJECT"); NotifyAll("Airlock: the escape pod is docked on the outer door"); }
                else if (_airPhase == Station.AirPhase.Idle) AirGo(Station.AirPhase.Count, "AIRLOCK: EJECT IN 3");
            }
        }
        // a phase change is worth one line, a tick every 6s keeps late comers in step
        private void AirGo(Station.AirPhase p, string line)
        { AirEnter(p, Time.time); Say(line); AirShare(true); }

        /// <summary>
        /// Switches the local phase and starts its clock at the given time; every phase change,
        /// local or from the network, passes through here.
        /// </summary>
        private void AirEnter(Station.AirPhase p, float at)
        {
            // A repeat of the current phase only retimes the clock if it is more than 0.25 s off,
            // so periodic shares do not jitter it: 0.1 s off is ignored, 0.4 s off is adopted.
            if (_airPhase == p) { if (Mathf.Abs(_airAt - at) > 0.25f) _airAt = at; return; }
            Station.AirPhase was = _airPhase;
            _airPhase = p; _airAt = at;
            // One-shot flags reset so the new phase plays its warning, vent effects and beeps
            // afresh; the beep marker of -1 lets second 0 beep.
            _airVentFx = false; _airWarned = false; _airLastBeep = -1f;
            _airPushed.Clear();
            _airRig = null;
            // The transition is recorded on the bus log with both phase names.
            ArkBus.Line($"airlock {was} -> {p}");
        }

        /// <summary>
        /// Timed transitions run only on the boss; other machines follow through AirIn. A full
        /// eject takes 3 s of count, 3.4 s of vent, then at least 2.4 s of closing.
        /// </summary>
        private void AirRun()
        {
            if (!Boss) return;
            // Each branch calls AirGo, which shares at once, so the lobby sees each step without
            // waiting for the periodic tick.
            if (_airPhase == Station.AirPhase.Count && AirT >= AirCount)
                AirGo(Station.AirPhase.Vent, "AIRLOCK: VENTING");
            else if (_airPhase == Station.AirPhase.Vent && AirT >= AirVent)
                AirGo(Station.AirPhase.Closing, "AIRLOCK: OUTER DOOR CLOSING");
            else if (_airPhase == Station.AirPhase.Closing && _airOut <= 0f && AirT >= AirOutClose)
                AirGo(Station.AirPhase.Idle, "AIRLOCK READY");
        }

        /// <summary>
        /// Only the boss in a lobby with a nonzero Uid shares; now=true skips the throttle.
        /// </summary>
        private void AirShare(bool now = false)
        {
            if (_air == null || !ArkNet.InLobby || !Boss || Uid == 0) return;
            if (!now && Time.time < _airNextShare) return;
            // An idle lock repeats every 6 s, any running phase every 2 s, so a late joiner
            // catches up fast mid-cycle.
            _airNextShare = Time.time + (_airPhase == Station.AirPhase.Idle ? 6f : 2f);
            // Sends the moment the phase began rather than its age: with NetNow at 100 and AirT at
            // 1.2, at is 98.8.
            float at = ArkBus.NetNow - AirT;
            ArkNet.SendWire(new ArkWire { Kind = ArkKind.Event, Uid = Uid, Index = (int)AirNet.Phase,
                Flags = (uint)_airPhase, Nums = new[] { at } }, now);
        }

        /// <summary>
        /// Takes the boss's phase and start time and enters it locally.
        /// </summary>
        private void AirIn(ArkWire w)
        {
            // Packets with no start time are dropped.
            if (_air == null || w.Nums == null || w.Nums.Length < 1) return;
            // The flag is clamped to 0 to 4 before the cast, so an out-of-range value lands on one
            // of those two ends.
            Station.AirPhase p = (Station.AirPhase)Mathf.Clamp((int)w.Flags, 0, 4);
            // Age of the phase as seen here: with HostNow at 100.5 and a start of 98.8, age is 1.7
            // s, so AirT starts at 1.7 and the push is already on if that phase is Vent.
            float age = ArkBus.Core.HostNow() - w.Nums[0];
            // anchored at the boss's clock, so a late joiner meets the door already open
            AirEnter(p, Time.time - Mathf.Max(0f, age));
        }

        /// <summary>
        /// Per-frame airlock driver: input and timing first, then the effects that read the
        /// resulting phase.
        /// </summary>
        private void AirStep()
        {
            if (_air == null) return;
            // Buttons are handled only on the boss; AirPress reaches others through the shared
            // phase.
            if (Boss) AirButtons();
            AirRun();
            AirShare();

            // Captured after AirRun, so a phase entered this frame is seen with t near 0.
            float t = AirT;
            // Alarms run through the whole eject cycle, from count to closing.
            bool alarm = _airPhase == Station.AirPhase.Count ||
                         _airPhase == Station.AirPhase.Vent || _airPhase == Station.AirPhase.Closing;
            // The room alarm's state stands for both; they are switched only on a change.
            if (_air.AlarmRoom.activeSelf != alarm) { _air.AlarmRoom.SetActive(alarm); _air.AlarmTunnel.SetActive(alarm); }
            // the beacon lights flash in step with it
            bool beat = alarm && (Time.time * 3f % 1f) < 0.5f;
            // Beacons flash at three beats a second, lit for the first half of each, and go dark
            // when the alarm stops.
            foreach (GameObject b in _air.Beacons) if (b.activeSelf != beat) b.SetActive(beat);

            if (_airPhase == Station.AirPhase.Count)
            {
                // One beep per whole second of the countdown: seconds 0, 1 and 2, since s must
                // stay below 3.
                int s = Mathf.FloorToInt(t);
                if (s != (int)_airLastBeep && s < (int)Station.AirCount)
                { _airLastBeep = s; Sound(_air.BeepRoom); Sound(_air.BeepTunnel); }
                // The warning is local: each player inside the lock sees it once per countdown.
                if (!_airWarned && AirMeInside())
                {
                    _airWarned = true;
                    World.Notify("AIRLOCK EJECT IN 3 SECONDS - press OPEN DOOR to stop it");
                }
            }
            // The vent burst plays once per Vent entry on every machine, including the opening
            // door sound that AirDoors leaves out.
            if (_airPhase == Station.AirPhase.Vent && !_airVentFx)
            {
                _airVentFx = true;
                Sound(_air.Rush); Sound(_air.DoorOut); Sound(_air.Burst); Sound(_air.Swirl);
                // The shake is centred on the player's head, or on the hull when no head is found.
                if (AirMeInside()) ImpactShake.Pulse(BoneLib.Player.Head != null ? BoneLib.Player.Head.position : Hull.position);
            }
            // Screens are drawn from the same phase time.
            AirScreens(t);
        }

        /// <summary>
        /// Moves both doors by dt at a fixed rate and places their pivots; it runs on every machine
        /// from the shared phase.
        /// </summary>
        private void AirDoors(float dt)
        {
            if (_air == null) return;
            // The inner door is open only in InnerOpen and closes in every other phase.
            float wantIn = _airPhase == Station.AirPhase.InnerOpen ? 1f : 0f;
            // The outer door opens in Vent, or while the escape pod holds it, whatever the phase.
            float wantOut = _airPhase == Station.AirPhase.Vent || PodHoldsDoor ? 1f : 0f;
            float before_I = _airIn, before_O = _airOut;
            // A full inner travel takes 1.4 s: at dt 0.02 it moves about 0.0143 a frame.
            _airIn = Mathf.MoveTowards(_airIn, wantIn, dt / AirInMove);
            // The outer door opens in 0.55 s only when opening for a vent; closing, and opening
            // for the pod, use the slower 2.4 s rate.
            _airOut = Mathf.MoveTowards(_airOut, wantOut, dt / ((wantOut > _airOut
                      && _airPhase == Station.AirPhase.Vent) ? AirOutOpen : AirOutClose));
            // Motion is compared with last frame's values to find starts and stops.
            bool movedIn = _airIn != before_I, movedOut = _airOut != before_O;
            // the thunk is the door's own end-stop, one per direction
            if (movedIn && !_airInMoving) Sound(_air.DoorIn);
            // The inner thunk marks a stop at either end.
            if (!movedIn && _airInMoving) Sound(_air.ThunkIn);
            // The outer door sound on starting is played only when closing, since the vent opening
            // plays it in AirStep.
            if (movedOut && !_airOutMoving && wantOut < 0.5f) Sound(_air.DoorOut);
            // The outer thunk sounds only when the door comes to rest fully shut.
            if (!movedOut && _airOutMoving && _airOut <= 0f) Sound(_air.ThunkOut);
            _airInMoving = movedIn; _airOutMoving = movedOut;

            // SmoothStep eases the ends of travel: openness 0.5 stays 0.5, so the inner door sits
            // 0.8405 units out.
            float si = Mathf.SmoothStep(0f, 1f, _airIn), so = Mathf.SmoothStep(0f, 1f, _airOut);
            // both doors slide along their local forward axis only
            _air.InnerPivot.localPosition = _air.InnerHome + Vector3.forward * (Station.AirInSlide * si);
            // Offsets run along the local forward axis from the closed pose, so at 1 the outer
            // door is 2.147 units from home.
            _air.OuterPivot.localPosition = _air.OuterHome + Vector3.forward * (Station.AirOutSlide * so);
        }

        // the local player is inside when the rig's feet or head are in the lock
        private bool AirMeInside()
        {
            // Without a rig or physics rig the player is counted outside.
            Il2CppSLZ.Marrow.RigManager rm = BoneLib.Player.RigManager;
            if (rm == null || rm.physicsRig == null) return false;
            // Either the feet or the head in the lock is enough.
            return InAirlock(rm.physicsRig.rbFeet.position) ||
                   (BoneLib.Player.Head != null && InAirlock(BoneLib.Player.Head.position));
        }

        // only somebody standing in the lock itself is pushed, and only once the
        // vent has run long enough for the outer door to be opening.
        private bool AirTakes(Vector3 world) =>
            _air != null && _airPhase == Station.AirPhase.Vent && AirT >= AirPushFrom && InAirlock(world);
        // whether the eject still carries the local player: for 25 s after a
        // throw, or while venting with them inside the lock.
        private bool AirLetsGo =>
            _air != null && ((Time.time - _airThrown) < 25f || (_airPhase == Station.AirPhase.Vent && AirMeInside()));
        // push direction, hull local: straight aft behind the door's back edge,
        // otherwise swung toward the outer door's plane.
        private Vector3 AirWind(Vector3 world)
        {
            // Works in hull space so the result turns with the ship.
            Vector3 l = HullT.InverseTransformPoint(world);
            // Behind the door's back edge the push is straight aft with a small lift; elsewhere
            // its Z turns toward the door plane, 0.9 per unit of offset, capped at 1.2 either way:
            // at l.z 1.35 that gives (0.35 - 1.35) * 0.9 = -0.9.
            Vector3 d = l.x < Station.AirOutBackX
                ? new Vector3(-1f, 0.06f, -0.05f)
                : new Vector3(-1f, 0.12f, Mathf.Clamp((Station.AirOutDoorZ - l.z) * 0.9f, -1.2f, 1.2f));
            // Normalized in hull space, then turned back into a world direction of unit length.
            return HullT.TransformDirection(d.normalized);
        }

    }
}
