using System;
using System.Collections.Generic;
using BoneLib;
using HarmonyLib;
using Il2CppSLZ.Bonelab;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Combat;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.Warehouse;
using Il2CppUltEvents;
using MelonLoader;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;
using GameObject = UnityEngine.GameObject;
using Transform = UnityEngine.Transform;
using Vector3 = UnityEngine.Vector3;
using Random = UnityEngine.Random;

namespace StationShip;

/// <summary>
/// One ship's Station driver, shared by the real part and every duplicate: button presses travel to the host,
/// and what the host decides comes back to all of them. It also measures the hull, keeps ships from overlapping
/// and plays the voice lines.
/// </summary>
internal sealed partial class Station : INetThing
{
    // ------------------------------------------------------------- one-time snapshot

    /// <summary>Every child transform under the hull, mods and cameras left out. Built the same way on every
    /// machine, so the i-th one is the same part everywhere.</summary>
    private List<GameObject> SnapObjects()
    {
        var list = new List<GameObject>();
        foreach (var t in Root.GetComponentsInChildren<Transform>(true))
        {
            string n = t.name;
            if (t == Root || n.StartsWith("L_") || n.StartsWith("Snd") || n.StartsWith("Say")
                || n.StartsWith("Bc_") || n.StartsWith("Det") || n.StartsWith("ModOverlay")) continue;
            if (t.GetComponent<AudioSource>() != null || t.GetComponent<ParticleSystem>() != null) continue;
            if (t.GetComponent<LifeCycleEvents>() != null || t.GetComponent<Camera>() != null) continue;
            list.Add(t.gameObject);
        }
        return list;
    }

    /// <summary>The host's picture of which parts are on and where the animator stands, taken once. Only an
    /// answer meant for this machine counts, and only when its part count matches this ship's.</summary>
    private void TakeSnapshot(ArkWire w)
    {
        // The flag is set before the part count is checked, so an answer with the wrong count is
        // still the only one taken; a second snapshot is never applied.
        if (_snapDone || Boss || w.Who != ArkBus.Me) return;
        _snapDone = true;
        // sounds arriving right after the snapshot are already part of it
        _silentUntil = Time.time + 2f;

        var objs = SnapObjects();
        // A count mismatch means index i would point at a different part here, so nothing is
        // applied at all rather than flipping the wrong parts.
        if (w.Index != objs.Count || w.Blob == null)
        {
            ArkBus.Log($"ignored a state of {w.Index} parts: this ship has {objs.Count}");
            return;
        }
        int n0 = 0;
        for (int i = 0; i < objs.Count; i++)
        {
            // Bit i of the blob is part i's active flag, eight parts per byte, lowest bit first:
            // part 11 is bit 3 of byte 1. This only lines up because SnapObjects walks the hull in
            // the same order on every machine.
            bool on = (w.Blob[i / 8] & (1 << (i % 8))) != 0;
            if (objs[i].activeSelf != on) { objs[i].SetActive(on); n0++; }
        }

        // The numbers come in a fixed order: one per bool parameter, then one per int parameter,
        // then the door flag, the shared volume, the dim level and the night level. Changing
        // either parameter list or this order on one side shifts every later value.
        int k = 0;
        foreach (var name in BoolParams) _a.SetBool(name, w.Nums[k++] > 0.5f);
        foreach (var name in IntParams) _a.SetInteger(name, (int)w.Nums[k++]);
        if (w.Nums[k++] == 1f) _a.Play("Open", _doorLayer, 1f);
        _sharedVol = w.Nums[k++];
        _dimWant = w.Nums[k++];
        _nightWant = w.Nums[k];

        ArkBus.Log($"took ship {Uid}'s state once: {n0} parts changed, nothing pressed, nothing said");
    }

    // ---------------------------------------------------------------- receiving

    public void NetIn(ArkWire w)
    {
        switch (w.Kind)
        {
            case ArkKind.Pilot:
                if (!Boss) break;
                // Flag bit 0 set stamps the time of the last pilot wire; clear puts the stamp far
                // in the past so FarPilot drops at once instead of waiting out its window.
                _farPilotAt = (w.Flags & 1u) != 0 ? Time.time : -100f;
                if (w.Nums != null && w.Nums.Length >= 4)
                {
                    _farTilt = new Vector2(w.Nums[0], w.Nums[1]);
                    _farThumb = new Vector2(w.Nums[2], w.Nums[3]);
                }
                break;
            case ArkKind.Pose:
                // Ten numbers: the host time, then position, Euler angles in degrees, then
                // velocity.
                if (Boss || w.Nums == null || w.Nums.Length < 10) break;
                var p = w.Nums;
                _fm.Pose(p[0], new Vector3(p[1], p[2], p[3]), Quaternion.Euler(p[4], p[5], p[6]), new Vector3(p[7], p[8], p[9]));
                break;
            case ArkKind.Snapshot: TakeSnapshot(w); break;
            case ArkKind.Event:
                if (!Boss) EventIn(w);
                break;
            case ArkKind.State:
                if (Boss) break;
                var state = ShipState.FromWire(w);
                if (state == null) break;
                // Every state feeds the clock estimate before it is accepted, so even a state that
                // is too old to apply still helps the clock.
                ArkBus.Core.Clock.Sample(state.HostTime, ArkBus.NetNow);
                if (_fm.Accept(state, ArkBus.Core.HostNow())) FollowApply(state);
                break;
            case ArkKind.AskState:   break;   // answered by whichever machine runs this ship
        }
    }

    private void EventIn(ArkWire w)
    {
        switch ((ArkEvent)w.Index)
        {
            case ArkEvent.Tell:    TellHere(w.Text, w.Text2); break;
            case ArkEvent.Say:     SayHere(w.Text); break;
            case ArkEvent.Speak:   SpeakHere(w.Text, w.Flags != 0); break;
            case ArkEvent.Sound:
                if (Time.time >= _silentUntil)   // a snapshot isn't an event, and mustn't bleed through
                {
                    if (w.Text == "launch") Sound(_sndLaunch);
                    else if (w.Text == "land") Sound(_sndLand);
                    else if (w.Text == "land-off") _sndLand.SetActive(false);
                }
                break;
            case ArkEvent.Trigger: _a.SetTrigger(w.Text); break;
            case ArkEvent.TowerShow: _tw?.Show(w.Text, w.Text2); break;
            case ArkEvent.Notify:  World.Notify(w.Text); break;
            default:
                // These event numbers sit outside the switch's cases and are compared as ints, so
                // an index with no match is simply ignored.
                if ((int)w.Index == (int)ArkEvent.Air) AirIn(w);
                else if ((int)w.Index == (int)ArkEvent.Pod) PodIn(w);
                else if ((int)w.Index == MovieNetEv) MovieIn(w);
                else if ((int)w.Index == SeatNetEv) SeatIn(w);
                else if ((int)w.Index == (int)ArkEvent.KeyState) KeyStateIn(w);
                else if ((int)w.Index == (int)ArkEvent.KeyAlarm) KeyAlarmHere((int)(w.Flags & 0xf), w.Who, (ShockMode)(int)((w.Flags >> 4) & 3));
                break;
        }
    }

    private void FollowApply(ShipState s)
    {
        var past = (Run)s.Run;
        var phase = (ShipPhase)s.Phase;
        _pending = (Go)s.Pending;
        _auto = s.Auto;
        _flatDone = s.FlatDone;
        _rate = s.Rate;
        _height2 = s.Height;

        if (past != _run)
        {
            ArkBus.Log($"ship {Uid}: the host says run {past}, phase {phase}");
            // A follower that has no run of its own is joining partway through, so it has to set
            // up the tower and load path before the run can be followed.
            if (_run == Run.Idle)
            {                   // joining in the middle of one: take the host's own tower, same spot and angle
                var tw = ArkBus.Tower(s.Tower) ?? World.NearestTower(Hull.position);
                // With no tower to run against, the run is not taken on and _run stays as it was,
                // so the next state tries again.
                if (tw == null) { ArkBus.Log("no tower here for that run"); return; }
                else
                {
                    _tw = tw; tw.Hold(this);
                    BeginLoad(s.Pivot, s.Yaw);
                    _rate = s.Rate;
                }
            }
            else if (past == Run.Idle) FollowRunOver(phase);
            // The climb path is rebuilt from the host's start point and height so the follower
            // climbs the same curve.
            if (past == Run.Climb) _climb = TowerPath.Climb(s.LastPos, s.Height);
            // The load stage keeps its own position, so the host's last position is only taken for
            // the other non-idle runs.
            if (past != Run.Idle && past != Run.Load) _lastPos = s.LastPos;
            _run = past;
        }

        // The run's own clock follows the host's
        if (_run == Run.Load) _tt = Mathf.Clamp(_fm.RunClock.Value, 0f, 240f);
        else if (_run == Run.Count) _cnt = _fm.RunClock.Value;
        else if (_run == Run.Climb) _climbT = Mathf.Max(0f, _fm.RunClock.Value);

        // Poses buffered before the flight began would otherwise be played back as part of it.
        if (s.Flying && !_flying) { FlyBegin(); _fm.Poses.Clear(); }
        else if (!s.Flying && _flying) FlyEnd();

        if (s.Frozen != _frozen) Freeze(s.Frozen);

        // The door parts and the engine flames are wire data, not animation: each machine would otherwise only
        // ever show a local press, so the open one stayed open for everyone that hadn't pressed it.
        if (_doorFree.activeSelf != s.DoorFree) _doorFree.SetActive(s.DoorFree);
        if (_flames.activeSelf != s.Flames) _flames.SetActive(s.Flames);

        if (s.Belts && !_belts)
        {
            // Belts going on arrive as plain state, without the local belt sequence; the first
            // belt check waits MostSlope seconds.
            _belts = true; _beltFree = false;
            _nextBelt = Time.time + MostSlope;
        }
        else if (!s.Belts && _belts) Belts(false);

        // During a run the legs follow the tower, not the host's fold value
        if (_run == Run.Idle && Mathf.Abs(_legU - s.LegU) > 0.001f)
        {
            _legU = s.LegU;
            TowerRig.FoldLegs(_legs, _legRest, _legU);
        }
    }

    /// <summary>The host's run is over: let go of the tower, then either stand back on the pad or stay in
    /// the air.</summary>
    private void FollowRunOver(ShipPhase phase)
    {
        // The effects are switched off before the tower lets go, so none are left running on a
        // ship the tower no longer drives.
        _flames.SetActive(false);
        _hum.SetActive(false);
        if (_tw != null && !_tw.Gone)
        {
            _tw.Silence();
            _tw.Home();
            _tw.Release(this);
        }
        Hull.interpolation = RigidbodyInterpolation.None;
        if (phase == ShipPhase.Ground)
        {
            // A ship back on the pad is held completely still until the next launch.
            Hull.constraints = RigidbodyConstraints.FreezeAll;
            _legU = 0f; TowerRig.FoldLegs(_legs, _legRest, 0f);
            Stand("back on the pad", false);
            Sim.Reset(Hull.position);
            _fAway = false;
        }
        else
        {
            // The ship stays in the air, and Follow parks it when the host later reports it on the
            // ground.
            _fAway = true;
        }
    }

    /// <summary>Where this ship's model should be right now, according to the host: standing on its pad,
    /// following the remote pilot's poses, playing the same moves as the host's own, or easing toward the
    /// host's position. A run is followed by FollowRun instead.</summary>
    private void Follow(float dt)
    {
        var s = _fm.S;
        if (s == null) return;
        if (_run != Run.Idle) { FollowRun(dt); return; }
        var phase = (ShipPhase)s.Phase;

        if (phase == ShipPhase.Ground && !_flying)
        {
            // The ship has just come down from flight or a run, so it is parked once on the host's
            // hull and root positions.
            if (_fAway)
            {
                _fAway = false;
                ShipBody.Park(Hull, s.HullPos);
                Root.SetPositionAndRotation(s.RootPos, Quaternion.Euler(0f, s.RootYaw, 0f));
                _legU = 0f; TowerRig.FoldLegs(_legs, _legRest, 0f);
                Stand("after landing", false);
                Sim.Reset(Hull.position);
            }
            // moved on the ground by the host: go where it has it
            else if (new Vector2(s.RootPos.x - Root.position.x, s.RootPos.z - Root.position.z).sqrMagnitude > 1f)
            {
                Root.SetPositionAndRotation(s.RootPos, Quaternion.Euler(0f, s.RootYaw, 0f));
                Stand("where the host has it", false);
                Sim.Reset(Hull.position);
            }
            return;
        }

        if (!_fAway)
        {
            _fAway = true;
            _method = StationMod.Method;
            ShipBody.Fly(Hull, _method, RigDrawn());
        }

        Vector3 pos;
        Quaternion rot;
        if (_flying)
        {
            // Poses are sampled 0.1 s behind host time so there are usually two to blend between;
            // with no pose yet, the ship stays where it is.
            if (!_fm.Poses.At(ArkBus.Core.HostNow() - 0.1f, out pos, out rot, out Vector3 vel)) return;
            _flyVel = vel;
            Sim.ManualStep(pos, vel);
        }
        else if (s.Seg.Kind != ShipSeg.Idle)
        {
            Sim.Play(phase, s.Seg, _fm.SimClock.Step(dt), s.Home);
            pos = Sim.Pos; rot = Hull.rotation;     // the ship's own turn isn't part of the dance
        }
        else
        {
            // Frame-independent easing: at 90 fps, t is about 0.085, so roughly 8.5% of the gap
            // closes each frame.
            float t = 1f - Mathf.Exp(-dt * 8f);
            pos = Vector3.Lerp(Hull.position, s.HullPos, t);
            rot = Quaternion.Slerp(Hull.rotation, Quaternion.Euler(s.HullEuler), t);
            Sim.Mirror(phase, pos, Vector3.zero, s.Home);
        }
        // A gap of more than 5 m (25 squared) snaps the hull instead of sweeping the rigidbody
        // through everything in between.
        if ((Hull.position - pos).sqrMagnitude > 25f) { Hull.position = pos; Hull.rotation = rot; }
        else { Hull.MovePosition(pos); Hull.MoveRotation(rot); }
        Aim(pos, rot);
        Sample();
    }

    /// <summary>Shared run, follower side: the same tables as the host, run against this machine's own tower
    /// on the host's clock.</summary>
    private void FollowRun(float dt)
    {
        if (_tw == null || _tw.Gone) return;
        // The run clock is stepped here and corrected by each host state, so it keeps running
        // between states.
        float t = _fm.RunClock.Step(dt);
        switch (_run)
        {
            case Run.Load:
                _tt = Mathf.Clamp(t, 0f, 240f);
                var pose = _path.At(_tt);
                PoseCrane(pose); _tw.Noises(pose, true);
                if (pose.Hooked != _wasHooked) { _wasHooked = pose.Hooked; _tw.HookClank(); }
                bool locked = pose.Clamps > 0.98f;
                if (locked != _wasLocked) { _wasLocked = locked; _tw.ClampClank(); }
                break;
            case Run.InStand:
                PoseCrane(_path.At(240f));
                _runSpeed = 0f;
                break;
            case Run.Count:
                _cnt = t;
                var p = CountPose(); PoseCrane(p); _tw.Noises(p, true);
                _tw.Show(Mathf.CeilToInt(Mathf.Clamp(_cnt, 0f, 10f)).ToString(), "COUNTDOWN");
                break;
            case Run.Climb:
                // The climb time is clamped to the path's length so the pose stays at the top
                // after the host's clock has run past it.
                _climbT = Mathf.Clamp(t, 0f, _climb.Time);
                Place(_climb.Pos(_climbT), _tw.Root.rotation * TowerPath.Turn(_path.EndYaw, TowerPath.ClimbPitch(_climbT / _climb.Time)), false);
                Sample();
                break;
        }
    }

    /// <summary>Tell the host what our pilot's hands are doing: a one-off wire when piloting stops, and a light
    /// one on the tilt while it's on.</summary>
    private void PilotShare()
    {
        if (Boss || Uid == 0 || !ArkNet.InLobby) return;
        bool piloting = _piloting && _a.GetBool("Fly");
        // Nothing is sent while idle; one last wire goes out after piloting stops so the host can
        // clear FarPilot.
        if (!piloting && !_wasPilot) return;            // nothing to tell about
        if (piloting && Time.time < _nextPilot) return;
        // While piloting, wires go at most every 0.05 s, about 20 per second.
        _nextPilot = Time.time + 0.05f;
        _wasPilot = piloting;
        var tilt = StickTilt();
        var w = new ArkWire { Kind = ArkKind.Pilot, Uid = Uid, Flags = piloting ? 1u : 0u };
        w.Nums = new[] { tilt.x, tilt.y, _thumb.x, _thumb.y };
        // The second argument marks the wire reliable only for the stop, so a lost stop cannot
        // leave the host thinking someone is still flying.
        ArkNet.SendWire(w, !piloting);                  // the off always arrives; the on rides with the rest
    }

    /// <summary>Whether someone on another machine has been piloting this ship lately.</summary>
    private bool FarPilot => Time.time - _farPilotAt < AirOutDoorZ;
    /// <summary>Whoever's at the pad: here, or on another machine.</summary>
    private bool Piloted => _piloting || FarPilot;
    /// <summary>Their hand for the plane, wherever it's being held.</summary>
    private Vector2 PilotTilt => FarPilot ? _farTilt : StickTilt();
    /// <summary>Their hand for the cone.</summary>
    private Vector2 PilotThumb => FarPilot ? _farThumb : _thumb;

    /// <summary>When this machine becomes the one that runs the ship, it takes over from wherever the
    /// followed motion was.</summary>
    private void BossWatch()
    {
        bool boss = Boss;
        if (boss && !_wasBoss)
        {
            // A move that was being followed is held where the hull is now, so the new host does
            // not jump to a stale target.
            if (Sim.Moving) Sim.HoldAt(Hull.position, Sim.Home);
            if (_flying) FlyEnd();
            ArkBus.Log($"ship {Uid}: this machine runs it now");
        }
        _wasBoss = boss;
    }

    private List<string> NetLines()
    {
        var c = ArkBus.Core;
        var lines = new List<string> { "NET " + (ArkNet.InLobby ? "LOBBY" : "SOLO") + " V1.6.1" };
        lines.Add($"SHIP {Uid}  {(Boss ? "I RUN IT" : $"HOST P{c.OwnerId}")}");
        lines.Add($"ASKED {c.Asked} APPLIED {c.Applied}");
        lines.Add($"IGNORED {c.Ignored} OLD STATES {_fm.Older}");
        lines.Add(Boss ? $"SENT STATE {_shareSeq} POSE {_poseSeq}" : $"STATE {(_fm.S != null ? _fm.S.Seq.ToString() : "NONE")} RUN {_run}");
        lines.Add($"PHASE {Sim.Phase} {(_flying ? "MANUAL" : "")}");
        lines.Add(Boss ? "CLOCK: MINE" : "PING " + (c.Clock.Rtt >= 0 ? (c.Clock.Rtt * 1000).ToString("F0") + " MS" : "..."));
        return lines;
    }

    /// <summary>Names and connection state of the other players.</summary>
    private List<(string name, bool live)> PlayerLines() => ArkBus.Core.Lines(Time.time);

    /// <summary>Parked with nothing pending, no run, no flight and no move under way.</summary>
    public bool Still => Parked && _pending == Go.None && _run == Run.Idle && !_flying && !Sim.Moving;

    /// <summary>This ship's measured box where the hull stands now.</summary>
    public Footprint Print
    {
        get
        {
            // The box midpoint is stored in hull space, so it is rotated and offset by the hull's
            // current pose here.
            var mid = HullT.position + HullT.rotation * _boxMid;
            return Footprint.At(mid, ShipSpace.YawOf(HullT.rotation), _boxHalf.x, _boxHalf.z, mid.y - _boxHalf.y, mid.y + _boxHalf.y);
        }
    }

    // ----------------------------------------------------------------- own fit

    /// <summary>One collider's box in its own coordinates, for the shapes that have one; false for any
    /// other shape, or a mesh collider without a mesh.</summary>
    private static bool LocalBox(Collider c, out Vector3 centre, out Vector3 size)
    {
        centre = Vector3.zero; size = Vector3.zero;
        var box = c.TryCast<BoxCollider>();
        if (box != null) { centre = box.center; size = box.size; return true; }
        var mesh = c.TryCast<MeshCollider>();
        if (mesh != null)
        {
            var sm = mesh.sharedMesh;
            if (sm == null) return false;
            var b = sm.bounds;
            centre = b.center; size = b.size;
            return true;
        }
        var sph = c.TryCast<SphereCollider>();
        if (sph != null) { centre = sph.center; size = Vector3.one * (sph.radius * 2f); return true; }
        var cap = c.TryCast<CapsuleCollider>();
        if (cap != null)
        {
            centre = cap.center;
            float d = cap.radius * 2f;
            size = new Vector3(d, d, d);
            // A capsule is never shorter along its axis than its diameter; direction 0, 1, 2 stand
            // for x, y, z.
            if (cap.direction == 0) size.x = Mathf.Max(d, cap.height);
            else if (cap.direction == 1) size.y = Mathf.Max(d, cap.height);
            else size.z = Mathf.Max(d, cap.height);
            return true;
        }
        return false;
    }

    /// <summary>The hull's box, measured from its solid colliders in hull space. Colliders far from the hull
    /// are left out; a result of implausible size falls back to a default box and says so.</summary>
    private void Measure()
    {
        if (_measured) return;
        var mins = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
        var maxs = new Vector3(float.MinValue, float.MinValue, float.MinValue);
        int used = 0, far = 0, other = 0;
        try
        {
            foreach (var c in Root.GetComponentsInChildren<Collider>(false))
            {
                if (c == null || c.isTrigger || !c.enabled) continue;
                if (!LocalBox(c, out var c0, out var s0)) { other++; continue; }

                var t = c.transform;
                var h = s0 * 0.5f;
                var cmin = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
                var cmax = new Vector3(float.MinValue, float.MinValue, float.MinValue);
                // Each corner is taken into hull space one by one, so a collider that is turned
                // relative to the hull still gives a box that encloses it.
                for (int i = 0; i < 8; i++)   // all eight corners
                {
                    var corner = c0 + new Vector3((i & 1) == 0 ? -h.x : h.x, (i & 2) == 0 ? -h.y : h.y, (i & 4) == 0 ? -h.z : h.z);
                    var pt = HullT.InverseTransformPoint(t.TransformPoint(corner));
                    cmin = Vector3.Min(cmin, pt); cmax = Vector3.Max(cmax, pt);
                }
                // A collider with any corner more than 60 m from the hull origin is counted as far
                // and left out of the box.
                if (cmin.magnitude > 60f || cmax.magnitude > 60f) { far++; continue; }   // not this hull
                mins = Vector3.Min(mins, cmin); maxs = Vector3.Max(maxs, cmax);
                used++;
            }
        }
        catch (Exception ex) { MelonLogger.Warning($"[StationShip] measuring the ship: {ex.Message}"); used = 0; }
        if (other > 0) MelonLogger.Msg($"[StationShip] ship size: {other} collider(s) of another shape left out");

        var half = (maxs - mins) * 0.5f;
        // Fewer than 10 colliders, or half sizes outside these ranges, mean the measurement is not
        // trusted.
        if (used < 10 || half.x < 3f || half.x > 25f || half.z < 12f || half.z > 45f || half.y < 4f || half.y > SafeDistance)
        {
            _boxMid = new Vector3(0, 7.1f, 1f);
            _boxHalf = new Vector3(9f, 13f, 24f);
            MelonLogger.Warning($"[StationShip] ship size: measured {used} colliders, size {(maxs - mins).ToString("F1")} doesn't look right, using the default box {(_boxHalf * 2f).ToString("F1")}");
        }
        else
        {
            _boxMid = (mins + maxs) * 0.5f;
            _boxHalf = half;
            MelonLogger.Msg($"[StationShip] ship size: {(_boxHalf * 2f).ToString("F1")} m (width, height, length) from {used} colliders, {far} far ones left out");
        }
        _measured = true;
    }

    /// <summary>Whether the ship can stand shifted that far from its own spot: all four feet over a floor,
    /// level with each other within MostSlope.</summary>
    private bool CanStandShifted(Vector3 shift)
    {
        // Only the horizontal part of the shift is used; the height comes from the ground probes.
        var spawnXZ = Root.position + new Vector3(shift.x, 0f, shift.z);
        var up = ShipSpace.Upright(Root.rotation);
        float mn = float.MaxValue, mx = float.MinValue; int n = 0;
        foreach (var f in Feet)
        {
            var p = spawnXZ + up * f;
            // Each probe starts Reach plus SafeDistance above the spawn height and searches 246 m
            // down, so feet on lower ground are still found.
            p.y = spawnXZ.y + Reach + SafeDistance;
            if (GroundUnder(p, 246f, out float h)) { mn = Mathf.Min(mn, h); mx = Mathf.Max(mx, h); n++; }
        }
        // All four feet have to hit ground; a foot with no hit makes the spot unusable whatever
        // the slope.
        return n == 4 && mx - mn <= MostSlope;
    }

    // --------------------------------------------------------------- no overlap

    public SpawnVerdict Place(int alreadyHere, List<Footprint> others)
    {
        var mine = Print;
        SpawnVerdict v;
        v = ShipSpace.Decide(0, 8, mine, others, c => CanStandShifted(c - mine.Centre), out var moveTo);
        if (v == SpawnVerdict.Move)
        {
            var move = moveTo - mine.Centre;
            // Only a horizontal move is applied, and Stand settles the height afterward.
            move.y = 0f;
            Root.position += move;
            Stand("moved clear of another ship", true);
            // Stopping loose parts right after the teleport keeps them from carrying velocity into
            // the new spot.
            StillLoose();
            ArkBus.Line($"spawned inside another ship: moved {move.magnitude:F0} m to a clear spot ({alreadyHere} other ship(s) here)");
            World.Notify("Spawned inside another ship: moved it to a clear spot");
        }
        else if (v == SpawnVerdict.NoRoom)
            ArkBus.Line($"spawned inside another ship and nothing near is clear ({alreadyHere} other ship(s) here)");
        return v;
    }

    /// <summary>Stop every loose part dead, without disturbing its mass or settings.</summary>
    private void StillLoose()
    {
        foreach (var rb in _loose)
        {
            if (rb == null || rb.isKinematic) continue;
            rb.velocity = Vector3.zero; rb.angularVelocity = Vector3.zero;
        }
    }

    /// <summary>The overlap verdict: while inside another ship, loose parts are held still and buttons are
    /// off, so nothing fights.</summary>
    public void Jam(bool on)
    {
        if (_jammed == on) return;
        _jammed = on;
        if (on) _jamSince = Time.time;
        else { _gliding = false; _noRoomSaid = false; }
        HoldLoose();
        ArkBus.Line(on ? $"ship {Uid} is inside another ship: loose parts held still and buttons off, so nothing fights"
                       : $"ship {Uid} is clear of the other ship again ({Time.time - _jamSince:F1} s)");
    }

    /// <summary>Start gliding out to the nearest clear spot, or say once that there is none.</summary>
    public void GlideClear(List<Footprint> others)
    {
        if (_gliding) return;
        var mine = Print;
        if (ShipSpace.FindSpot(mine, others, c => CanStandShifted(c - mine.Centre), out var spot))
        {
            _glideTo = Root.position + new Vector3(spot.x - mine.Centre.x, 0f, spot.z - mine.Centre.z);
            _gliding = true;
            ArkBus.Line($"ship {Uid} glides {(spot - mine.Centre).magnitude:F0} m out of the other ship");
            World.Notify("Two ships overlap: the newer one is moving out");
            return;
        }
        if (!_noRoomSaid)
        {
            _noRoomSaid = true;
            World.Notify("Two ships overlap and there's no clear spot near: despawn one of them");
        }
    }

    private void GlideStep()
    {
        if (!_gliding) return;
        // A glide stops as soon as the ship is doing anything else, or is no longer inside another
        // ship.
        if (!Still || !_jammed) { _gliding = false; return; }
        var pos = Root.position;
        bool there = ShipSpace.GlideStep(ref pos, _glideTo, Time.deltaTime);
        Root.position = pos;
        if (there)
        {
            _gliding = false;
            Stand("moved clear of another ship", true);
        }
    }

    /// <summary>Loose parts go kinematic and contacts off while the ship is frozen or jammed, and back on
    /// otherwise.</summary>
    private void HoldLoose()
    {
        bool hold = _frozen || _jammed;
        foreach (var rb in _loose)
        {
            // The stick rigidbody is left out of holding and release altogether.
            if (rb == null || rb == _stickRb) continue;
            // While flying and only frozen, the knob stays live so it can still be worked.
            if (hold && rb == _knobRb && _flying && !_jammed) continue;
            if (hold)
            {
                // Velocity is zeroed before going kinematic only on a jam, so the part does not
                // drift once it is let go.
                if (_jammed && !rb.isKinematic) { rb.velocity = Vector3.zero; rb.angularVelocity = Vector3.zero; }
                rb.interpolation = RigidbodyInterpolation.None;
                rb.isKinematic = true;
            }
            else
            {
                // Going back to dynamic does not put back the interpolation that was turned off.
                rb.isKinematic = false;
                rb.WakeUp();
            }
        }
        foreach (var c in _contacts)
            if (c != null) c.enabled = !hold;
    }

    // --------------------------------------------------------------- voice lines

    private void VoiceSetup()
    {
        foreach (var group in new[] { "Voices", "Speaker" })
        {
            foreach (var source in World.Deep(Root, group).GetComponentsInChildren<AudioSource>(true))
            {
                if (source.clip == null || source.gameObject.name == "SndHang") continue;
                // Clip data is loaded up front so the first play of a line is not silent while it
                // loads.
                if (source.clip.loadState != AudioDataLoadState.Loaded) source.clip.LoadAudioData();
                _lines2.Add(new Line { Name = source.gameObject.name, Go = source.gameObject, Source = source, Far = group == "Speaker" });
            }
        }
        MelonLogger.Msg($"[StationShip] {_lines2.Count} voice lines ready");
    }

    /// <summary>Plays the next queued line when the voice is free, and reports every line that has just come
    /// on; one that can't be heard from here also plays on the ship's speaker.</summary>
    private void VoiceWatch()
    {
        if (_sayNext.Count > 0 && Time.time >= _voiceFree)
        {
            string next = _sayNext[0];
            _sayNext.RemoveAt(0);
            PlayLine(next);
        }
        foreach (var line in _lines2)
        {
            bool on = line.Go.activeInHierarchy;
            // A forced line counts as newly on even if it was already active, so it is checked
            // again.
            if (on && (!line.Was || line.Name == "Say_" + _forced)) line.Check = true;
            line.Was = on;
            if (!line.Check) continue;
            line.Check = false;

            var source = line.Source;
            float dist = Player.Head != null ? Vector3.Distance(Player.Head.position, source.transform.position) : 0f;
            bool playing = source.isPlaying;
            // Past the source's maxDistance times ScreenBlend, the line counts as out of hearing
            // range.
            bool far = dist > source.maxDistance * ScreenBlend;
            bool loaded = source.clip.loadState == AudioDataLoadState.Loaded;
            // Speaker-group lines are never sent to the ship's speaker as well.
            bool pa = !line.Far && (!playing || far);
            if (pa) Pa(source.clip);
            var at = source.transform.position;
            MelonLogger.Msg($"[StationShip] VOICE {line.Name}: {(playing ? "playing" : "DID NOT START")}, {dist:F0} m away (reach {source.maxDistance:F0}), clip {(loaded ? "loaded" : "NOT LOADED")}{(pa ? ", also on the ship's speaker" : "")}{(line.Far ? $", LOUDSPEAKER at ({at.x:0}, {at.y:0}, {at.z:0}), target only" : "")}");
        }
        // The forced name holds for one pass only.
        _forced = null;
    }

    /// <summary>The ship's speaker: a flat source on the player's head.</summary>
    private void Pa(AudioClip clip)
    {
        if (Player.Head == null) return;
        var pa = _pa;
        if (pa == null)
        {
            var go = new GameObject("StationShip_PA");
            go.transform.SetParent(Player.Head, false);
            pa = go.AddComponent<AudioSource>();
            // A spatial blend of 0 makes the sound fully 2D, so it plays at full level wherever
            // the head is.
            pa.spatialBlend = 0f;
            pa.priority = 0;
            pa.playOnAwake = false;
            pa.volume = 1f;
            _pa = pa;
        }
        pa.PlayOneShot(clip, 0.9f);
    }

    public bool InRun => _run != Run.Idle;
}
