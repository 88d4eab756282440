using System;
using System.Collections.Generic;
using System.Linq;
using MelonLoader;
using UnityEngine;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Attributes;
using Il2CppInterop.Runtime.Injection;
using BoneLib;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Input;
using Il2CppSLZ.Marrow.Interaction;

namespace StationShip
{
    // --------------------------------------------------------------------------
    // STATION. A "ship" is one FLIGHT CONSOLE instance. The structure is a couch
    // with a hull around it, so not one thing is ever zeroed and nothing is pulled
    // off a seat: a held port stays held. The object has to move, the couch and the
    // buttons ride it.
    // --------------------------------------------------------------------------
    internal sealed partial class Station : INetThing
    {
        public void NetIn(ArkWire w)
        {
            switch (w.Kind)
            {
                case ArkKind.Pilot:
                    if (!Boss) { return; }
                    // A stop packet backdates the last drive 100 s before the clock's zero, which
                    // closes the FarPilot window at once.
                    _farPilotAt = (w.Flags & 1) != 0 ? Time.time : -100f;
                    _farFly = (w.Flags & 2) != 0;
                    // Short packets update only the drive and fly flags; bits and steps keep their
                    // last values. The steps are clamped to 0-4 and 0-2, matching PadSpeedStep and
                    // PadAimStep.
                    if (w.Nums != null && w.Nums.Length >= 3)
                    {
                        _farBits = (int)w.Nums[0];
                        _farStep = Mathf.Clamp((int)w.Nums[1], 0, 4);
                        _farAimStep = Mathf.Clamp((int)w.Nums[2], 0, 2);
                    }
                    // A stale pilot's last buttons must never keep driving the host's sim.
                    if (!FarPilot) { _farBits = 0; }
                    break;
                case ArkKind.Pose:
                {
                    // Ten numbers: the first passed through, then position xyz, Euler angles xyz
                    // in degrees (as Quaternion.Euler takes them), then velocity xyz.
                    if (Boss || w.Nums == null || w.Nums.Length < 10) { return; }
                    var n = w.Nums;
                    _fm.Pose(n[0], new Vector3(n[1], n[2], n[3]), Quaternion.Euler(n[4], n[5], n[6]), new Vector3(n[7], n[8], n[9]));
                    break;
                }
                case ArkKind.Snapshot:
                    TakeSnapshot(w);
                    break;
                case ArkKind.Event:
                    if (!Boss) { EventIn(w); }
                    break;
                case ArkKind.State:
                {
                    if (Boss) { return; }
                    var s = ShipState.FromWire(w);
                    if (s == null) { return; }
                    // The clock is sampled before Accept so HostNow already uses this state's
                    // timing. Only states _fm accepts are applied.
                    ArkBus.Core.Clock.Sample(s.HostTime, ArkBus.NetNow);
                    if (_fm.Accept(s, ArkBus.Core.HostNow())) { FollowApply(s); }
                    break;
                }
                // Asking for state needs no handling on this path.
                case ArkKind.AskState:
                    return;
            }
        }

        private void EventIn(ArkWire w)
        {
            switch ((ArkEvent)w.Index)
            {
                case ArkEvent.Tell:
                    TellHere(w.Text, w.Text2);
                    break;
                case ArkEvent.Say:
                    SayHere(w.Text);
                    break;
                case ArkEvent.Speak:
                    SpeakHere(w.Text, w.Flags != 0);
                    break;
                case ArkEvent.Sound:
                    if (Time.time < _silentUntil) { break; }
                    if (w.Text == "launch") { Sound(_sndLaunch); } else if (w.Text == "land") { Sound(_sndLand); } else if (w.Text == "land-off") { _sndLand.SetActive(false); }
                    break;
                case ArkEvent.Trigger:
                    _a.SetTrigger(w.Text);
                    break;
                case ArkEvent.TowerShow:
                    if (_tw != null) { _tw.Show(w.Text, w.Text2); }
                    break;
                case ArkEvent.Notify:
                    World.Notify(w.Text);
                    break;
                default:
                    // Events 7-10 are matched by index here, so they are reached only while no
                    // named case above uses the same number.
                    if (w.Index == (int)AirNet.Phase) { AirIn(w); }
                    else if (w.Index == (int)PodNet.Phase) { PodIn(w); }
                    else if (w.Index == MovieNetEv) { MovieIn(w); }
                    else if (w.Index == SeatNetEv) { SeatIn(w); }
                    else if (w.Index == (int)KeyNetEv.State) { KeyStateIn(w); }
                    else if (w.Index == (int)KeyNetEv.Alarm)
                    {
                        // Flags packs the key in bits 0-3 and the ShockMode in bits 4-5. For
                        // example, 0x23 gives key 3 and mode 2.
                        KeyAlarmHere((int)w.Flags & 0xF, w.Who, (ShockMode)((int)(w.Flags >> 4) & 3));
                    }
                    break;
            }
        }

        private void FollowApply(ShipState s)
        {
            var run = (Run)s.Run;
            var ph = (ShipPhase)s.Phase;
            _pending = (Go)s.Pending;
            _auto = s.Auto;
            _flatDone = s.FlatDone;
            _rate = s.Rate;
            _towerHeight = s.Height;
            if (run != _run)
            {
                ArkBus.Log($"ship {Uid}: the host says run {run}, phase {ph}");
                if (_run == Run.None)
                {
                    var tower = ArkBus.Tower(s.Tower) ?? World.NearestTower(Hull.position);
                    if (tower == null)
                    {
                        ArkBus.Log("no tower here for that run");
                        // With no tower, this returns before _run is set, so the next state
                        // retries the run; nothing below it (flight, freeze, doors, flames, belts,
                        // legs) is applied from this state.
                        return;
                    }
                    _tw = tower;
                    tower.Hold(this);
                    BeginLoad(s.Pivot, s.Yaw);
                    // The pad rate too: the host's depot rate is the truth, and a
                    // launch from the airlock reads the pad rate at the hull.
                    _rate = s.Rate;
                }
                else if (run == Run.None)
                {
                    // The host went back to the ship without launching: what this
                    // machine started (a landing, a crane run) is never reported
                    // finished, so without this the player's own run would sit in
                    // ANIMAN forever.
                    FollowRunOver(ph);
                }
                if (run == Run.Climb)
                {
                    _climb = TowerPath.Climb(s.LastPos, s.Height);
                }
                // Load and Idle leave _lastPos untouched.
                if (run != Run.None && run != Run.Load)
                {
                    _lastPos = s.LastPos;
                }
                _run = run;
            }
            if (_run == Run.Load)
            {
                // The load path runs 0-240 s. FollowRun poses InStand at the same 240 s end.
                _tt = Mathf.Clamp(_fm.RunClock.Value, 0f, 240f);
            }
            else if (_run == Run.Count)
            {
                _cnt = _fm.RunClock.Value;
            }
            else if (_run == Run.Climb)
            {
                // Only the lower bound is applied here; FollowRun clamps to the climb's length.
                _climbT = Mathf.Max(0f, _fm.RunClock.Value);
            }
            if (s.Flying && !_flying)
            {
                FlyBegin();
                // Poses buffered from an earlier flight are dropped so the new flight is not drawn
                // through them.
                _fm.Poses.Clear();
            }
            else if (!s.Flying && _flying)
            {
                FlyEnd();
            }
            if (s.Frozen != _frozen) { Freeze(s.Frozen); }
            if (_doorFree.activeSelf != s.DoorFree) { _doorFree.SetActive(s.DoorFree); }
            if (_flames.activeSelf != s.Flames) { _flames.SetActive(s.Flames); }
            if (s.Belts != _belts)
            {
                // Belts on sets the fields directly, with the next belt check 2.5 s
                // out; off goes through Belts(false).
                if (s.Belts)
                {
                    _belts = true;
                    _beltFree = false;
                    _nextBelt = Time.time + 2.5f;
                }
                else
                {
                    Belts(false);
                }
            }
            // The legs lock while a run plays (the host does the same) so two
            // machines never write the same joints.
            if (_run == Run.None && Mathf.Abs(_legU - s.LegU) > 0.001f)
            {
                _legU = s.LegU;
                TowerRig.FoldLegs(_legs, _legRest, _legU);
            }
        }

        /// The host went back to the ship: a landing, a crane run, or anything else
        /// still playing over here ends. Without it the follower sits in its own
        /// run with ANIMAN forever, least of all any doors the run did not reach.
        private void FollowRunOver(ShipPhase phase)
        {
            // Flames and the amp hum first, so a launch that died mid-run does not
            // carry on if the player stays on.
            _flames.SetActive(false);
            _hum.SetActive(false);
            if (_tw != null && !_tw.Gone)
            {
                _tw.Silence();
                _tw.Home();
                _tw.Release(this);
            }
            Hull.interpolation = RigidbodyInterpolation.None;
            if (phase == ShipPhase.Grounded)
            {
                // The host is back on the pad. A parked ship does not simulate, and
                // the next state arrives when the next trip does, so other players
                // would see the hull at the last flight pose until then: lock it at
                // the pad pose it answered with now.
                Hull.constraints = RigidbodyConstraints.FreezeAll;
                _legU = 0f;
                TowerRig.FoldLegs(_legs, _legRest, 0f);
                Stand("back on the pad", false);
                Sim.Reset(Hull.position);
                _fAway = false;
                return;
            }
            // Away stops Follow from calling ShipBody.Fly a second time, and makes the next
            // grounded state re-park the hull at the pad pose.
            _fAway = true;
        }

        private void Follow(float dt)
        {
            var s = _fm.S;
            if (s == null) { return; }
            // During a tower run the replay owns the hull, and the pose logic below is skipped.
            if (_run != Run.None)
            {
                FollowRun(dt);
                return;
            }
            var ph = (ShipPhase)s.Phase;
            if (ph == ShipPhase.Grounded && !_flying)
            {
                if (_fAway)
                {
                    // The host is back on the pad: rejoin the pad pose instead of
                    // walking the hull home through the couch.
                    _fAway = false;
                    ShipBody.Park(Hull, s.HullPos);
                    Root.SetPositionAndRotation(s.RootPos, Quaternion.Euler(0f, s.RootYaw, 0f));
                    _legU = 0f;
                    TowerRig.FoldLegs(_legs, _legRest, 0f);
                    Stand("after landing", false);
                    Sim.Reset(Hull.position);
                }
                else if (new Vector2(s.RootPos.x - Root.position.x, s.RootPos.z - Root.position.z).sqrMagnitude > 1f)
                {
                    // Re-seat only when the root has drifted from the host's ~10 Hz
                    // snapshots (free-play walking): a full Stand per state snap
                    // zeroed velocity and spun the player out at the pad.
                    Root.SetPositionAndRotation(s.RootPos, Quaternion.Euler(0f, s.RootYaw, 0f));
                    Stand("where the host has it", false);
                    Sim.Reset(Hull.position);
                }
                return;
            }
            // The body switches to flight mode once per trip away, with the method current at that
            // moment.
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
                // The flight only pauses by local transport. Behind a free camera it
                // keeps flying, and the host now flies too: the object keeps drawing
                // its manual poses through the margin, so a vanished per-frame stream
                // is a jump, not a hold. The object never flies: any pose the host
                // drew (buttons, or the free camera) shows at the margin's moment,
                // the last known one staying aimed at while none comes.
                Vector3 vel;
                // Poses are drawn 0.1 s behind the host clock so two received poses usually
                // bracket the moment. With none, the hull keeps its current pose and Aim and
                // Sample are skipped for this frame.
                if (!_fm.Poses.At(ArkBus.Core.HostNow() - 0.1f, out pos, out rot, out vel))
                {
                    return;
                }
                _flyVel = vel;
                // Body motion is the host's and never local, but its speed is not
                // known here: the sim is fed the correction the drawn poses send, so
                // the wind and the falling-apart watch read the real flight instead
                // of a still body.
                Sim.ManualStep(pos, vel);
            }
            else if (s.Seg.Kind != 0)
            {
                Sim.Play(ph, s.Seg, _fm.SimClock.Step(dt), s.Home);
                pos = Sim.Pos;
                rot = Hull.rotation;
            }
            else
            {
                // Exponential smoothing independent of frame rate: k = 1 - e^(-8·dt). At 60 fps
                // (dt ≈ 0.0167) k ≈ 0.125, so about an eighth of the gap closes per frame.
                float k = 1f - Mathf.Exp(-dt * 8f);
                pos = Vector3.Lerp(Hull.position, s.HullPos, k);
                rot = Quaternion.Slerp(Hull.rotation, Quaternion.Euler(s.HullEuler), k);
                Sim.Mirror(ph, pos, Vector3.zero, s.Home);
            }
            // 25 is 5 m squared. A gap larger than that is set directly rather than swept by
            // MovePosition through whatever lies between.
            if ((Hull.position - pos).sqrMagnitude > 25f)
            {
                Hull.position = pos;
                Hull.rotation = rot;
            }
            else
            {
                Hull.MovePosition(pos);
                Hull.MoveRotation(rot);
            }
            Aim(pos, rot);
            Sample();
        }

        /// A tower run the host is playing, replayed here on the run clock.
        private void FollowRun(float dt)
        {
            if (_tw == null || _tw.Gone) { return; }
            float t = _fm.RunClock.Step(dt);
            switch (_run)
            {
                case Run.Load:
                {
                    _tt = Mathf.Clamp(t, 0f, 240f);
                    var pose = _path.At(_tt);
                    PoseCrane(pose);
                    _tw.Noises(pose, true);
                    // Clanks play only on a change, not every frame the hook or clamp holds.
                    if (pose.Hooked != _wasHooked)
                    {
                        _wasHooked = pose.Hooked;
                        _tw.HookClank();
                    }
                    // Clamps above 0.98 count as locked.
                    bool locked = pose.Clamps > 0.98f;
                    if (locked != _wasLocked)
                    {
                        _wasLocked = locked;
                        _tw.ClampClank();
                    }
                    break;
                }
                case Run.InStand:
                    PoseCrane(_path.At(240f));
                    _runSpeed = 0f;
                    break;
                case Run.Count:
                {
                    _cnt = t;
                    var pose = CountPose();
                    PoseCrane(pose);
                    _tw.Noises(pose, true);
                    // The display rounds up within 0-10. For example, 3.2 s shows "4", and 0 shows
                    // "0".
                    _tw.Show(Mathf.CeilToInt(Mathf.Clamp(_cnt, 0f, 10f)).ToString(), "COUNTDOWN");
                    break;
                }
                case Run.Climb:
                    _climbT = Mathf.Clamp(t, 0f, _climb.Time);
                    // Pitch follows the fraction of the climb done, 0 at the start and 1 at the
                    // top.
                    Place(_climb.Pos(_climbT), _tw.Root.rotation * TowerPath.Turn(_path.EndYaw, TowerPath.ClimbPitch(_climbT / _climb.Time)), false);
                    Sample();
                    break;
            }
        }

        /// Pilot intent toward the host, 20 Hz, only while someone is driving or
        /// someone was just driving (the moment zero is sent). The body never
        /// rides along: the host simulates it.
        private void PilotShare()
        {
            // Solo or the host itself: nobody else drives this object.
            if (Boss || Uid == 0 || !ArkNet.InLobby) { return; }
            int bits = _padBits;
            bool drive = bits != 0;
            // Sends only while driving, plus exactly one packet after driving stops, which carries
            // bits 0.
            if (!drive && !_wasPilot) { return; }
            // The throttle is 0.05 s, i.e. 20 Hz. It applies only while driving, so the stop
            // packet is never held back.
            if (drive && Time.time < _nextPilot) { return; }
            _nextPilot = Time.time + 0.05f;
            _wasPilot = drive;
            // Bit 1 is driving and bit 2 is the Fly animator flag, read by NetIn in the same
            // order. Nums is bits, speed step, aim step.
            uint flags = (uint)((drive ? 1 : 0) | (_a.GetBool("Fly") ? 2 : 0));
            var w = new ArkWire();
            w.Kind = ArkKind.Pilot; w.Uid = Uid; w.Flags = flags;
            w.Nums = new[] { (float)bits, PadSpeedStep, PadAimStep };
            // The second argument is true only for the stop packet.
            ArkNet.SendWire(w, !drive);
        }

        private bool FarPilot => Time.time - _farPilotAt < 0.35f;

        private void BossWatch()
        {
            bool boss = Boss;
            // Only the moment this machine becomes host: the follower's manual flight ends, and a
            // moving sim holds at the hull's current position.
            if (boss && !_wasBoss)
            {
                // Taking over an ongoing flight: start from where the object is.
                if (Sim.Moving) { Sim.HoldAt(Hull.position, Sim.Home); }
                if (_flying) { FlyEnd(); }
                ArkBus.Log($"ship {Uid}: this machine runs it now");
            }
            _wasBoss = boss;
        }

        // ----------------------------------------------------- on-board views

        // The on-board Layout strip shows the same lines the console screen does,
        // pushed on change: the connection status plus the host's part of it, and
        // the player's own session next to the net lines.
        private List<string> NetLines()
        {
            var c = ArkBus.Core;
            return new List<string>
            {
                "NET " + (ArkNet.InLobby ? "LOBBY" : "SOLO") + " V1.6.2",
                $"SHIP {Uid}  " + (Boss ? "I RUN IT" : "HOST P" + c.OwnerId),
                $"ASKED {c.Asked} APPLIED {c.Applied}",
                $"IGNORED {c.Ignored} OLD STATES {_fm.Older}",
                Boss ? $"SENT STATE {_shareSeq} POSE {_poseSeq}" : $"STATE {(_fm.S != null ? _fm.S.Seq.ToString() : "NONE")} RUN {_run}",
                $"PHASE {Sim.Phase} " + (_flying ? "MANUAL" : ""),
                Boss ? "CLOCK: MINE" : "PING " + (c.Clock.Rtt >= 0f ? (c.Clock.Rtt * 1000f).ToString("F0") + " MS" : "..."),
            };
        }

        private List<(string, bool)> PlayerLines() { return ArkBus.Core.Lines(Time.time); }

        // ---------------------------------------------------------- placement

        // Everything the placement scan compares is relative to the console root,
        // since the object spawns at the root and may print at any heading.

        /// Nothing here can burn it at the root: a run, a fly, a move or a flight.
        public bool Still
        {
            get { return Parked && _pending == Go.None && _run == Run.None && !_flying && !Sim.Moving; }
        }

        public Footprint Print
        {
            get
            {
                // The measured box centre, turned into world space. The footprint spans centre.y ±
                // half height.
                var c = HullT.position + HullT.rotation * _boxMid;
                return Footprint.At(c, ShipSpace.YawOf(HullT.rotation), _boxHalf.x, _boxHalf.z,
                    c.y - _boxHalf.y, c.y + _boxHalf.y);
            }
        }

        /// <summary>
        /// Returns the collider's box in its own local frame. Shapes other than box, mesh, sphere
        /// and capsule return false.
        /// </summary>
        private static bool LocalBox(Collider c, out Vector3 centre, out Vector3 size)
        {
            centre = Vector3.zero; size = Vector3.zero;
            var b = c.TryCast<BoxCollider>();
            if (b != null) { centre = b.center; size = b.size; return true; }
            var m = c.TryCast<MeshCollider>();
            if (m != null)
            {
                var mesh = m.sharedMesh;
                if (mesh == null) { return false; }
                var bb = mesh.bounds;
                centre = bb.center; size = bb.size;
                return true;
            }
            var s = c.TryCast<SphereCollider>();
            if (s != null) { centre = s.center; size = Vector3.one * (s.radius * 2f); return true; }
            // A capsule is its diameter on two axes and its height on the direction axis (0 x, 1
            // y, 2 z), never shorter than the diameter. Radius 0.5, height 3, direction 1 gives
            // (1, 3, 1).
            var cap = c.TryCast<CapsuleCollider>();
            if (cap != null)
            {
                centre = cap.center;
                float d = cap.radius * 2f;
                size = new Vector3(d, d, d);
                if (cap.direction == 0) { size.x = Mathf.Max(d, cap.height); }
                else if (cap.direction == 1) { size.y = Mathf.Max(d, cap.height); }
                else { size.z = Mathf.Max(d, cap.height); }
                return true;
            }
            return false;
        }

        /// Once per object, the first time someone near looks at it: every
        /// collider under the prefab in the console's frame.
        private void Measure()
        {
            if (_measured) { return; }
            // Starting at the extremes lets the first box set both bounds.
            var lo = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
            var hi = -lo;
            int kept = 0, far = 0, mesh = 0;
            try
            {
                foreach (var c in Root.GetComponentsInChildren<Collider>(false))
                {
                    if (c == null || c.isTrigger || !c.enabled) { continue; }
                    Vector3 cen, sz;
                    if (!LocalBox(c, out cen, out sz)) { mesh++; continue; }
                    var t = c.transform;
                    var h = sz * 0.5f;
                    var blo = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
                    var bhi = -blo;
                    // The bits of i pick each of the eight corners. Every corner is taken into the
                    // hull frame, so the result is axis-aligned to the hull, not to the collider.
                    for (int i = 0; i < 8; i++)
                    {
                        var p = cen + new Vector3((i & 1) == 0 ? -h.x : h.x, (i & 2) == 0 ? -h.y : h.y, (i & 4) == 0 ? -h.z : h.z);
                        var q = HullT.InverseTransformPoint(t.TransformPoint(p));
                        blo = Vector3.Min(blo, q);
                        bhi = Vector3.Max(bhi, q);
                    }
                    // Boxes reaching beyond 60 m of the hull origin are left out of the size.
                    if (blo.magnitude > 60f || bhi.magnitude > 60f) { far++; continue; }
                    lo = Vector3.Min(lo, blo);
                    hi = Vector3.Max(hi, bhi);
                    kept++;
                }
            }
            catch (Exception ex)
            {
                MelonLogger.Warning("[StationShip] measuring the ship: " + ex.Message);
                // A failed scan counts as nothing measured, which forces the default box below.
                kept = 0;
            }
            if (mesh > 0)
            {
                MelonLogger.Msg($"[StationShip] ship size: {mesh} collider(s) of another shape left out");
            }
            var half = (hi - lo) * 0.5f;
            // Fewer than 10 colliders, or a half-size outside x 3-25, z 12-45 or y 4-30,
            // falls back to the default. The default is 18 × 26 × 48 m, centred 7.1 m up and 1 m
            // forward.
            if (kept < 10 || half.x < 3f || half.x > 25f || half.z < 12f || half.z > 45f || half.y < 4f || half.y > 30f)
            {
                _boxMid = new Vector3(0, 7.1f, 1f);
                _boxHalf = new Vector3(9f, 13f, 24f);
                MelonLogger.Warning($"[StationShip] ship size: measured {kept} colliders, size {(hi - lo).ToString("F1")} doesn't look right, using the default box {(_boxHalf * 2f).ToString("F1")}");
            }
            else
            {
                _boxMid = (lo + hi) * 0.5f;
                _boxHalf = half;
                MelonLogger.Msg($"[StationShip] ship size: {(_boxHalf * 2f).ToString("F1")} m (width, height, length) from {kept} colliders, {far} far ones left out");
            }
            // Set on the fallback too, so a failed measure is never retried.
            _measured = true;
        }

        /// All four feet on ground within the step limit with this much extra
        /// fall room (holes either side), with the box down to this much shifted.
        private bool CanStandShifted(Vector3 shift)
        {
            var c = Root.position + new Vector3(shift.x, 0, shift.z);
            var q = ShipSpace.Upright(Root.rotation);
            float lo = float.MaxValue, hi = float.MinValue;
            int n = 0;
            foreach (var f in Feet)
            {
                var o = c + q * f;
                // Each ray starts Reach + SafeDistance above the root and searches 246 units down.
                o.y = c.y + Reach + SafeDistance;
                float y;
                if (GroundUnder(o, 246f, out y)) { lo = Mathf.Min(lo, y); hi = Mathf.Max(hi, y); n++; }
            }
            // Exactly four hits are needed, with their heights no more than MostSlope apart.
            return n == 4 && hi - lo <= MostSlope;
        }

        /// The spawn verdict: stand where the scan can at all, move clear of any
        /// footprint it overlaps, or watch the object as a jam. Returns the
        /// verdict so the spawn can tell the player.
        public SpawnVerdict Place(int alreadyHere, List<Footprint> others)
        {
            var mine = Print;
            Vector3 centre;
            // The scan offers candidate centres; the shift handed to CanStandShifted is measured
            // from this ship's own centre.
            var v = ShipSpace.Decide(0, 8, mine, others, m => CanStandShifted(m - mine.Centre), out centre);
            if (v == SpawnVerdict.Move)
            {
                var move = centre - mine.Centre;
                // Moves stay horizontal, and Stand then settles the height.
                move.y = 0f;
                Root.position += move;
                Stand("moved clear of another ship", true);
                StillLoose();
                ArkBus.Line($"spawned inside another ship: moved {move.magnitude:F0} m to a clear spot ({alreadyHere} other ship(s) here)");
                World.Notify("Spawned inside another ship: moved it to a clear spot");
            }
            else if (v == SpawnVerdict.NoRoom)
            {
                ArkBus.Line($"spawned inside another ship and nothing near is clear ({alreadyHere} other ship(s) here)");
            }
            return v;
        }

        /// A held confetti until now went on normally at the spawn pose: hand it
        /// straight on to the held state so it stays where the player put it.
        private void StillLoose()
        {
            foreach (var r in _loose)
            {
                if (r != null && !r.isKinematic)
                {
                    r.velocity = Vector3.zero;
                    r.angularVelocity = Vector3.zero;
                }
            }
        }

        public void Jam(bool on)
        {
            // Only a change logs and reapplies the hold, so a repeated call is a no-op.
            if (_jammed == on) { return; }
            _jammed = on;
            if (on) { _jamSince = Time.time; }
            else { _gliding = false; _noRoomSaid = false; }
            HoldLoose();
            ArkBus.Line(on
                ? $"ship {Uid} is inside another ship: loose parts held still and buttons off, so nothing fights"
                : $"ship {Uid} is clear of the other ship again ({Time.time - _jamSince:F1} s)");
        }

        /// The player's own ship never glides: it is theirs. The spawn already
        /// resolved it.
        public void GlideClear(List<Footprint> others)
        {
            // A glide already under way keeps its target.
            if (_gliding) { return; }
            var mine = Print;
            Vector3 centre;
            bool clear = ShipSpace.FindSpot(mine, others, m => CanStandShifted(m - mine.Centre), out centre);
            if (clear)
            {
                // The target is the root shifted by the horizontal offset between the footprint
                // centres.
                _glideTo = Root.position + new Vector3(centre.x - mine.Centre.x, 0, centre.z - mine.Centre.z);
                _gliding = true;
                ArkBus.Line($"ship {Uid} glides {(centre - mine.Centre).magnitude:F0} m out of the other ship");
                World.Notify("Two ships overlap: the newer one is moving out");
                return;
            }
            // The no-room notice shows once per jam.
            if (!_noRoomSaid)
            {
                _noRoomSaid = true;
                World.Notify("Two ships overlap and there's no clear spot near: despawn one of them");
            }
        }

        private void GlideStep()
        {
            if (!_gliding) { return; }
            // Anything that starts moving the ship, or the jam clearing, ends the glide.
            if (!Still || !_jammed)
            {
                _gliding = false;
                return;
            }
            var p = Root.position;
            bool done = ShipSpace.GlideStep(ref p, _glideTo, Time.deltaTime);
            Root.position = p;
            if (done)
            {
                _gliding = false;
                Stand("moved clear of another ship", true);
            }
        }

        // -------------------------------------------------------- safety locks

        /// Held ports and confetti: loose by design so a spare part can be piled
        /// and left, which means held still only while something is wrong. They
        /// are sleeping kinematic bodies until a hand or a collision disturbs
        /// them, so only the two problem states touch them.
        private void HoldLoose()
        {
            bool still = _frozen || _jammed;
            foreach (var r in _loose)
            {
                if (r == null) { continue; }
                if (still)
                {
                    // Keep the live velocity while only frozen (an abort keeps the
                    // confetti drifting relative to the hull); a jam is "held still".
                    if (_jammed && !r.isKinematic) { r.velocity = Vector3.zero; r.angularVelocity = Vector3.zero; }
                    // A loose dynamic body gets eased toward the moving hull by
                    // Rigidbody interpolation (it is not a child of the hull), so
                    // during a destination tilt the held port lags and *slides* off
                    // the couch and clamps. Turn interpolation off while held.
                    r.interpolation = RigidbodyInterpolation.None;
                    r.isKinematic = true;
                }
                else
                {
                    r.isKinematic = false;
                    r.WakeUp();
                }
            }
            foreach (var c in _contacts)
            {
                // Contact triggers are off while held, and on again when released.
                if (c != null) { c.enabled = !still; }
            }
        }

        // ---------------------------------------------------------- voices

        /// The voice lines: every AudioSource under the chair (Voices) and the
        /// airlock (Speaker), the airlock ones marked as far, with its clip
        /// force-loaded: left out of a bundle, an unloaded clip plays nothing,
        /// silently.
        private void VoiceSetup()
        {
            var roots = new[] { "Voices", "Speaker" };
            foreach (var groupName in roots)
            {
                foreach (var src in World.Deep(Root, groupName).GetComponentsInChildren<AudioSource>(true))
                {
                    // SndHang is the hum object, not a voice line.
                    if (src.clip == null || src.gameObject.name == "SndHang") { continue; }
                    if (src.clip.loadState != AudioDataLoadState.Loaded) { src.clip.LoadAudioData(); }
                    // Lines under Speaker are marked far.
                    _voiceLines.Add(new Line { Name = src.gameObject.name, Go = src.gameObject, Source = src, Far = groupName == "Speaker" });
                }
            }
            MelonLogger.Msg($"[StationShip] {_voiceLines.Count} voice lines ready");
        }

        /// Every real transition on a line is reported; the queue and the one-PA
        /// rule are enforced here too, since the watch is the only thing that sees
        /// a line start from the outside.
        private void VoiceWatch()
        {
            // At most one queued line starts per frame, and only once _voiceFree has passed.
            if (_sayNext.Count > 0 && Time.time >= _voiceFree)
            {
                var next = _sayNext[0];
                _sayNext.RemoveAt(0);
                PlayLine(next);
            }
            foreach (var l in _voiceLines)
            {
                bool on = l.Go.activeInHierarchy;
                // A line is checked on the frame it turns on. The forced line is checked even if
                // it was already on.
                if (on) { if (!l.Was || l.Name == "Say_" + _forced) { l.Check = true; } }
                l.Was = on;
                if (!l.Check) { continue; }
                l.Check = false;
                var src = l.Source;
                float d = BoneLib.Player.Head != null ? Vector3.Distance(BoneLib.Player.Head.position, src.transform.position) : 0f;
                bool playing = src.isPlaying;
                bool far = d > src.maxDistance * 0.8f;
                bool loaded = src.clip.loadState == AudioDataLoadState.Loaded;
                // Near lines are repeated on the head speaker when they did not start or the
                // listener is beyond 0.8 of their reach. Far lines never are.
                bool sent = !l.Far && (!playing || far);
                if (sent) { Pa(src.clip); }
                var pos = src.transform.position;
                MelonLogger.Msg($"[StationShip] VOICE {l.Name}: {(playing ? "playing" : "DID NOT START")}, {d:F0} m away (reach {src.maxDistance:F0}), clip {(loaded ? "loaded" : "NOT LOADED")}{(sent ? ", also on the ship's speaker" : "")}{(l.Far ? $", LOUDSPEAKER at ({pos.x:0}, {pos.y:0}, {pos.z:0}), target only" : "")}");
            }
            // A forced check lasts a single pass.
            _forced = null;
        }

        /// The ship's speaker: a flat source on the player's head, made on first use.
        private void Pa(AudioClip clip)
        {
            if (BoneLib.Player.Head == null) { return; }
            var speaker = _pa;
            if (speaker == null)
            {
                var go = new GameObject("StationShip_PA");
                go.transform.SetParent(BoneLib.Player.Head, false);
                speaker = go.AddComponent<AudioSource>();
                // A flat 2D source at top priority, so the level does not change with distance.
                speaker.spatialBlend = 0f;
                speaker.priority = 0;
                speaker.playOnAwake = false;
                speaker.volume = 1f;
                _pa = speaker;
            }
            speaker.PlayOneShot(clip, 0.9f);
        }

        // ------------------------------------------------------------ towers

        public bool InRun { get { return _run != Run.None; } }

        /// Finds the four legs and the seats, and lines every seat up on its own
        /// butt target.
        private void TowerSetup()
        {
            var legs = _legs;
            int li = 0;
            foreach (var t in HullT.GetComponentsInChildren<Transform>(true))
            {
                // Legs fill the array in hierarchy order, not name order. _legRest shares each
                // index.
                if (li >= legs.Length) { break; }
                var nm = t.name;
                if (nm == "Leg0" || nm == "Leg1" || nm == "Leg2" || nm == "Leg3")
                {
                    legs[li] = t;
                    _legRest[li++] = t.localRotation;
                }
            }
            _seats = HullT.GetComponentsInChildren<Seat>(true);
            foreach (var s in _seats)
            {
                try
                {
                    var up = s.transform.parent;
                    // Each seat is moved so its butt target lands on its parent's position.
                    s.transform.position += up.position - s.buttTargetInWorld;
                }
                catch (Exception ex)
                {
                    MelonLogger.Warning("[StationShip] seat line-up: " + ex.Message);
                    // The first failure stops the line-up, and later seats keep their prefab
                    // position.
                    break;
                }
            }
            foreach (var c in HullT.GetComponentsInChildren<Collider>(true))
            {
                // Only trigger colliders named Contact are switched by HoldLoose.
                if (c.isTrigger && c.gameObject.name == "Contact") { _contacts.Add(c); }
            }
            _viewWall = new GameObject[5];
            _viewStrip = new GameObject[5];
            for (int i = 0; i < 5; i++)
            {
                _viewWall[i] = World.Deep(Root, "WallView" + i).gameObject;
                _viewStrip[i] = World.Deep(Root, "StripView" + i).gameObject;
            }
            _crossWall = World.Deep(Root, "WallCross").gameObject;
            _crossStrip = World.Deep(Root, "Crosshair").gameObject;
            _hum = World.Deep(Root, "SndHang").gameObject;
            _humSound = _hum.GetComponent<AudioSource>();
            _flames = World.Deep(Root, "Flames").gameObject;
            _outsidePanel = World.Deep(Root, "OutsidePanel").gameObject;
            _post = World.Deep(Root, "OutsidePost").gameObject;
            _outsidePanelT = _outsidePanel.transform;
            // The hand (the flight deck) reaches the engines and the airlock and
            // towers: the same tablet buttons as the console.
            var hand = new (string, string)[]
            {
                ("Btn_ABORT", "Send_FlightAbort"),
                ("Btn_LAUNCHTOWER", "Send_TowerGo"),
                ("Btn_LAUNCHDIRECT", "Send_Launch"),
                ("Btn_LAND", "Send_LandCmd"),
                ("Btn_FLY/AIM", "Send_SwFLY"),
                ("Btn_CAMERA", ""),
            };
            foreach (var (nm, send) in hand)
            {
                // The camera button sends nothing.
                _handButtons.Add((World.Deep(World.Deep(Root, "Console"), nm), send));
            }
            MelonLogger.Msg($"[StationShip] {_seats.Length} seats, {li} leg parts");
            GateButtons();
        }
    }
}
