/*
 * Runs a ship's tower launch. Setup gathers the hull's leg parts, seats, contact triggers, view
 * objects and console buttons, and registers touch gates. PressTower checks that the ship is
 * parked, closed and on a free tower's pad, then starts a crane path. RunStep, called once per
 * physics step, then moves through Run.Load, InStand, Count and Climb, posing hull and crane each
 * step, and hands the hull to Sim at the top. Alongside, the seatbelt code straps the local player
 * into a seat, SafetyNet puts a fallen rider back on the deck, and HandButtons lets a hand press
 * console buttons while the ship is frozen.
 */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using Il2CppUltEvents;
using MelonLoader;
using UnityEngine;
using BoneLib;

namespace StationShip
{
    internal sealed partial class Station
    {
        // ---- setup --------------------------------------------------------------

        private void TowerSetup()
        {
            // legs counts the matched leg parts and is also the next slot in _legs and _legRest;
            // once _legs is full, further matches are ignored. The rest rotations are what
            // TowerRig.FoldLegs folds from in PoseCrane and EndAtPad.
            int legs = 0;
            foreach (Transform t in HullT.GetComponentsInChildren<Transform>(true))
            {
                if (legs < _legs.Length && (t.name == "Leg0" || t.name == "Leg1" || t.name == "Leg2" || t.name == "Leg3"))
                {
                    _legs[legs] = t;
                    _legRest[legs++] = t.localRotation;
                }
            }
            // _seats is the pool that Strap searches for a free seat.
            _seats = (Seat[])HullT.GetComponentsInChildren<Seat>(true);
            // Line each seat up so its butt target sits on its parent's position.
            foreach (Seat s in _seats)
            {
                try
                {
                    Transform parent = s.transform.parent;
                    // Moving the seat by (parent position minus butt target) lands the butt target
                    // on the parent: with the parent at (0,1,0) and the butt target at
                    // (0,1.4,0.2), the seat moves by (0,-0.4,-0.2).
                    s.transform.position += parent.position - s.buttTargetInWorld;
                }
                catch (Exception ex)
                {
                    MelonLogger.Warning("[StationShip] seat line-up: " + ex.Message);
                    // The first failure stops the loop, so every seat after the failing one stays
                    // where it was.
                    break;
                }
            }
            foreach (Collider c in HullT.GetComponentsInChildren<Collider>(true))
                if (c.isTrigger && c.gameObject.name == "Contact") _contacts.Add(c);

            _viewWall = new GameObject[5];
            _viewStrip = new GameObject[5];
            for (int i = 0; i < 5; i++)
            {
                // The five view pairs are found by name with indices 0 to 4, for example WallView3
                // and StripView3.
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

            // Console buttons a hand can press while the ship is moving; an empty send is the camera button.
            foreach (var pair in new (string, string)[]
            {
                ("Btn_ABORT", "Send_FlightAbort"),
                ("Btn_LAUNCHTOWER", "Send_TowerGo"),
                ("Btn_LAUNCHDIRECT", "Send_Launch"),
                ("Btn_LAND", "Send_LandCmd"),
                ("Btn_FLY/AIM", "Send_SwFLY"),
                ("Btn_CAMERA", ""),
            })
            {
                // Each entry pairs a console button transform with the send that HandButtons
                // issues; an empty send becomes Send_CamNext there.
                _handButtons.Add((World.Deep(World.Deep(Root, "Console"), pair.Item1), pair.Item2));
            }
            MelonLogger.Msg($"[StationShip] {_seats.Length} seats, {legs} leg parts");
            // Runs last because GateButtons reads _outsidePanelT, which is set above.
            GateButtons();
        }

        private void GateButtons()
        {
            // Everything is in one try, so an exception part-way leaves the remaining buttons and
            // stops ungated and only logs a warning.
            try
            {
                int buttons = 0;
                int stops = 0;
                var knobs = new List<Transform>();
                // Knobs are gathered first because each stop found below is matched to one of
                // them.
                foreach (Transform t in HullT.GetComponentsInChildren<Transform>(true))
                    if (t.name.StartsWith("Knob_")) knobs.Add(t);

                // Gates are searched under Root, while knobs, seats and sounds come from HullT.
                foreach (TriggerEvents3D te in Root.GetComponentsInChildren<TriggerEvents3D>(true))
                {
                    Transform t = te.transform;
                    if (t.name == "Contact")
                    {
                        string name = t.parent.name;
                        // A keypad name is Btn_KP, then a digit at index 6, then at least one more
                        // character. For "Btn_KP2A", Keypad becomes 2 and Key becomes "A".
                        // "Btn_KP2" alone is too short and is treated as an ordinary button.
                        bool keypad = name.StartsWith("Btn_KP") && name.Length > 7 && char.IsDigit(name[6]);
                        ButtonGate.Entry entry = ButtonGate.Add(this, te, t.parent, name, false,
                            name == "Btn_TALK" || keypad || name == "Btn_PODCAM" || name.StartsWith("Btn_MV"), EntryIndex(te));
                        if (keypad)
                        {
                            entry.Keypad = name[6] - '0';
                            entry.Key = name.Substring(7);
                        }
                        // Outside is false whenever the outside panel was not found, and otherwise
                        // true only for contacts under it.
                        entry.Outside = _outsidePanelT != null && t.IsChildOf(_outsidePanelT);
                        buttons++;
                    }
                    else if (t.name.StartsWith("Stop"))
                    {
                        // A knob stop gates the nearest knob under the same parent.
                        Transform knob = null;
                        // Only knobs with the same parent as the stop can win; among those, the
                        // one with the smallest squared distance is taken. A stop with no sibling
                        // knob is skipped and not counted.
                        float best = float.MaxValue;
                        foreach (Transform k in knobs)
                        {
                            float d = (k.position - t.position).sqrMagnitude;
                            if (k.parent == t.parent && d < best) { best = d; knob = k; }
                        }
                        if (knob != null)
                        {
                            // The entry is named from both parts, for example "Knob_Speed Stop2",
                            // and is registered on the knob rather than on the stop.
                            ButtonGate.Add(this, te, knob, knob.name + " " + t.name, true, false, EntryIndex(te));
                            stops++;
                        }
                    }
                }

                // Only the five listed sound names are watched; each is stored with -1 as its
                // second value.
                foreach (AudioSource src in HullT.GetComponentsInChildren<AudioSource>(true))
                {
                    if (src.name == "SndClick" || src.name == "SndTick" || src.name == "SndClunk" || src.name == "SndAbort" || src.name == "SndTalk")
                        _clicks.Add((src, -1f));
                }
                MelonLogger.Msg($"[StationShip] touch gate on {buttons} buttons and {stops} knob stops, watching {_clicks.Count} console sounds");
            }
            catch (Exception ex)
            {
                MelonLogger.Warning("[StationShip] couldn't gate the buttons: " + ex.Message);
            }
        }

        /// <summary>
        /// Exact string match; any other command string is ignored. TowerLoad loads without the
        /// automatic launch that TowerGo asks for.
        /// </summary>
        public void Command(string b)
        {
            if (b == "TowerGo") { PressTower(true); return; }
            if (b == "TowerLoad") { PressTower(false); return; }
            if (b == "Launch") { PressLaunch(); return; }
            if (b == "FlightAbort") { PressAbort(); return; }
            if (b == "MusicLaunch") { MusicLaunchToggle(); }
        }

        /// <summary>Button on the hull, or the tower managing its own ship with <paramref name="auto"/>
        /// meaning straight through into launch once the ship is in the stand.</summary>
        public void PressTower(bool auto)
        {
            // The order matters. A press while in the stand starts the countdown. A press during
            // any other run can only switch auto on. Only an idle ship goes through the pad checks
            // below.
            if (_run == Run.InStand) { StartCount(); return; }
            if (_run != Run.None) { if (auto) _auto = true; return; }
            if (!Parked || _pending != Go.None) { Say("NOT LANDED"); return; }
            if (!Door("Closed")) { Refuse("HULL OPEN", "ship_hull_open_blocked"); return; }
            LaunchTower tw = World.NearestTower(Hull.position);
            if (tw == null) { Refuse("NOT AT TOWER", "ship_not_at_tower"); return; }
            // The holder is compared by reference to this ship; a holder that has been disposed no
            // longer blocks the tower.
            if (tw.Holder != null && tw.Holder != (object)this && !tw.Holder.Disposed)
            { Refuse("TOWER BUSY", null); return; }
            Vector3 local = tw.Root.InverseTransformPoint(Hull.position);
            // Only the horizontal distance from the pad in tower space counts. A ship 3 m along x
            // and 4 m along z from the pad is 5 m off, and it is refused if ShipHalf is under 5.
            if (new Vector2(local.x - TowerPath.Pad.x, local.z - TowerPath.Pad.z).magnitude > ShipHalf)
            { Refuse("NOT AT TOWER", "ship_not_at_tower"); return; }

            _tw = tw;
            _auto = auto;
            tw.Hold(this);
            // Bearing of the nose relative to the tower, degrees: the tower is upright,
            // so DeltaAngle around the vertical IS the heading difference.
            float yaw = Mathf.DeltaAngle(0f, Hull.rotation.eulerAngles.y - tw.Root.eulerAngles.y);
            // The pivot is the point 1.9 m ahead of the hull along its nose, in tower space;
            // PoseCrane subtracts the same 1.9 m to get the hull back. For yaw, a hull at 350
            // degrees on a tower at 10 gives 340, which DeltaAngle wraps to -20.
            BeginLoad(tw.Root.InverseTransformPoint(Hull.position + Hull.rotation * new Vector3(0, 0, 1.9f)), yaw);
            // Kept for Sim.HoldAt at the top of the climb.
            _padHull = Hull.position;

            Tell("SEATBELTS - TAKE YOUR SEATS", "");
            Speak("chime"); Speak("ship_seatbelts_on");
            // The crane callout comes once the seatbelt line is over.
            _craneVoiceAt = Time.time + 6.0f;
            MelonLogger.Msg($"[StationShip] LOAD: ship at {local.ToString("F1")} from the stand, yaw {yaw:F0}, " +
                            $"auto launch {auto}, crane speed {StationMod.CraneSpeed:F1}");
        }

        private void BeginLoad(Vector3 pivot, float yaw)
        {
            // Resets all per-launch state. _tt is the crane timeline from 0 to 240, and _rate +1
            // runs it forward toward the stand.
            _flatPivot = pivot;
            _flatYaw = yaw;
            _path = new TowerPath(pivot, yaw);
            _run = Run.Load;
            _tt = 0f;
            _rate = 1f;
            _wasHooked = _wasLocked = false;
            _beltFree = false;      // a fresh launch puts the seatbelt back on
            _flatDone = false;      // the seatbelt sign comes on again for a fresh climb
            _abortClimb = false;
            _method = StationMod.Method;
            _doorFree.SetActive(false);
            Freeze(true);
            Hull.constraints = RigidbodyConstraints.None;
            // The body is kinematic, so the MovePosition calls in Place drive it rather than
            // forces.
            Hull.isKinematic = true;    // from here the crane owns it
            Hull.interpolation = RigDrawn();
            _lastPos = Hull.position;
            _belts = true;
            // The first strap attempt waits 8 s divided by the crane speed, with speeds under 1
            // counted as 1: speed 2 gives 4 s, and speed 0.5 gives 8 s.
            _nextBelt = Time.time + 8f / Mathf.Max(StationMod.CraneSpeed, 1f);
        }

        /// <summary>Abort button: back to the pad while loading or in the stand, stop a countdown,
        /// land once flat during the climb, or land from a flight on the way up.</summary>
        public void PressAbort()
        {
            // In Load, only a forward run is reversed, so repeated presses do nothing more. In the
            // stand, the run goes back to Load at _tt 240 running backward, so the same path
            // carries the ship to the pad. A countdown drops back to the stand. A climb only sets
            // a flag, and ClimbStep lands once the top is reached.
            if (_run == Run.Load)
            {
                if (_rate > 0f) { _rate = -1f; Speak("launch_abort", true); Tell("ABORT - BACK TO THE PAD", ""); }
            }
            else if (_run == Run.InStand) { _run = Run.Load; _tt = 240f; _rate = -1f; Speak("launch_abort", true); Tell("ABORT - BACK TO THE PAD", ""); }
            else if (_run == Run.Count) { _run = Run.InStand; Speak("launch_abort", true); Tell("COUNTDOWN STOPPED", ""); }
            else if (_run == Run.Climb) { if (!_abortClimb) { _abortClimb = true; Speak("launch_abort", true); Tell("ABORT - LANDING WHEN FLAT", ""); } }
            else if (_pending == Go.Launch) PressLand();
            else if (Sim.Phase == ShipPhase.Climb || Sim.Phase == ShipPhase.Side) { Speak("launch_abort", true); Say("ABORT - LANDING"); Sim.Land(); Mission("ABORT"); }
        }

        // ---- seated: countdown, burn, and the crane running it with the hull ----

        private void StartCount()
        {
            // How high up there is headroom is decided now, not at panel-open time.
            _run = Run.Count;
            // _cnt is seconds left; RunStep takes dt off it each step.
            _cnt = CountFrom;
            _auto = false;
            _clampsSaid = false;
            float want = StationMod.Height;
            // Three rays go straight up from the nose and from two points 4 m to each side, 20 m
            // along, each reaching 20 m past the wanted height. Hits on the ship or on the tower
            // are skipped, and cap becomes the nearest other hit.
            float cap = 2000f;
            foreach (Vector3 probe in new[] { new Vector3(0f, 0f, ShipHalf), new Vector3(4f, 0f, 20f), new Vector3(-4f, 0f, 20f) })
            {
                int n = Physics.RaycastNonAlloc(HullT.TransformPoint(probe), Vector3.up, Hits, want + 20f, ~0, QueryTriggerInteraction.Ignore);
                for (int i = 0; i < n; i++)
                {
                    RaycastHit h = Hits[i];
                    if (h.collider == null || h.collider.transform.IsChildOf(Root) || h.collider.transform.IsChildOf(_tw.Root)) continue;
                    cap = Mathf.Min(cap, h.distance);
                }
            }
            // With a wanted height of 500 and the nearest hit at 300, the climb height is 290.
            // With no hit, cap stays 2000 and the wanted height is used, unless the wanted height
            // is over 2000, in which case 1990 is used.
            _height2 = cap < want ? cap - 10f : want;
            if (_height2 < 40f)   // under 40 m there's no room to climb
            {
                // The refused ship stays in the stand, so a later PressTower can try the count
                // again.
                _run = Run.InStand;
                Refuse("SKY BLOCKED", null);
                return;
            }
            Speak("launch_countdown", true);
            Tell("COUNTDOWN", "");
        }

        // Moves the hull, teleported or through the physics step, and aims the ship with it.
        private void Place(Vector3 pos, Quaternion rot, bool teleport)
        {
            // A teleport sets the pose at once; otherwise MovePosition and MoveRotation carry the
            // kinematic body there over the physics step.
            if (teleport) { Hull.position = pos; Hull.rotation = rot; }
            else { Hull.MovePosition(pos); Hull.MoveRotation(rot); }
            Aim(pos, rot);
            // Speed assumes one call per physics step: 0.5 m moved with a fixed step of 0.02 s
            // gives 25 m/s.
            _runSpeed = (pos - _lastPos).magnitude / Time.fixedDeltaTime;
            _lastPos = pos;
        }

        private void PoseCrane(TowerPose p)
        {
            Transform tw = _tw.Root;
            // The hull rotation is the tower rotation turned by the pose's yaw and pitch, and the
            // hull sits 1.9 m behind the pivot along its nose, which undoes the offset used in
            // PressTower.
            Quaternion rot = tw.rotation * TowerPath.Turn(p.Yaw, p.Pitch);
            Vector3 pos = tw.TransformPoint(p.Pivot) - rot * new Vector3(0f, 0f, 1.9f);
            Place(pos, rot, false);
            _legU = p.Legs;
            TowerRig.FoldLegs(_legs, _legRest, _legU);
            // The rig gets the two points 7.2 m to each side of the pivot, level with it.
            _tw.Rig.Apply(p, tw, pos + rot * new Vector3(-7.2f, 0f, 1.9f), pos + rot * new Vector3(7.2f, 0f, 1.9f));
        }

        private void RunStep(float dt)
        {
            // Checked first on every step, so a missing tower ends any run at the pad, even
            // mid-climb.
            if (_tw == null || _tw.Gone)
            {
                // The tower went away while the ship was riding it: back on the ground.
                MelonLogger.Warning("[StationShip] the tower went away during a launch: back on the ground");
                EndAtPad();
                return;
            }
            if (_run == Run.Load)
            {
                // At crane speed 2 and a 0.02 s step, _tt moves 0.04 per step, so the full 240
                // takes 120 s; with _rate -1 the same clamp stops it at 0.
                _tt = Mathf.Clamp(_tt + dt * _rate * StationMod.CraneSpeed, 0f, 240f);
                TowerPose p = _path.At(_tt);
                PoseCrane(p);
                _tw.Noises(p, true);

                // The hook engaged or let go.
                if (p.Hooked != _wasHooked) { _wasHooked = p.Hooked; _tw.HookClank(); Mission(p.Hooked ? "HOOKED ON" : "HOOK RELEASED"); }

                // One line and one report for the clamps, as for the hook.
                bool locked = p.Clamps > 0.98f;
                // Clamps above 0.98 count as locked. The clank comes on both changes, the voice
                // line only on locking.
                if (locked != _wasLocked) { _wasLocked = locked; _tw.ClampClank(); if (locked) { Speak("launch_clamps_locked"); Tell("CLAMPS LOCKED", ""); } }

                // With auto set, the count starts straight away and the tower-ready line is
                // skipped.
                if (_rate > 0f && _tt >= 240f)
                {
                    _run = Run.InStand;
                    _tw.Silence();
                    Tell("SHIP IN THE STAND", "PRESS LAUNCH");
                    if (_auto) { StartCount(); return; }
                    Speak("launch_tower_ready");
                }
                else if (_rate < 0f && _tt <= 0f)
                {
                    Tell("BACK ON THE PAD", "");
                    // Reaching 0 while running backward is the end of an abort.
                    EndAtPad();
                }
            }
            else if (_run == Run.InStand)
            {
                // Pin the hull to the seat point.
                Place(_lastPos, Hull.rotation, false);
                _runSpeed = 0f;
            }
            else if (_run == Run.Count)
            {
                // Below 0.15 s the clamp release line plays once, and below 1 s the flames come
                // on. The shown number is the ceiling of the count clamped to 0..10: 9.3 shows 10,
                // 0.4 shows 1, and -0.1 shows 0.
                _cnt -= dt;
                TowerPose p = CountPose();
                PoseCrane(p);
                _tw.Noises(p, true);
                if (_cnt <= 0.15f && !_clampsSaid) { _clampsSaid = true; Speak("launch_clamps_released"); }
                if (_cnt <= 1f && !_flames.activeSelf) _flames.SetActive(true);
                _tw.Show(Mathf.CeilToInt(Mathf.Clamp(_cnt, 0f, 10f)).ToString(), "COUNTDOWN");
                if (_cnt <= 0f)
                {
                    _tw.Silence();
                    // The climb starts from where the stand left the hull, up to the height fixed
                    // in StartCount.
                    _run = Run.Climb;
                    _climbT = 0f;
                    _flatDone = false;
                    _climb = TowerPath.Climb(_lastPos, _height2);
                    SoundAll(_sndLaunch, "launch");
                    Speak("launch_liftoff");
                    _pitchSaid = false;
                    Tell("LIFT OFF", "");
                    MelonLogger.Msg($"[StationShip] LIFT OFF: height {_height2:F0} m, belted {_strapped != null}");
                }
            }
            else if (_run == Run.Climb)
            {
                ClimbStep(dt);
            }
        }

        private TowerPose CountPose()
        {
            // The stand's final pose with Arm and Clamps rewritten from the count. Arm's input is
            // 1 from 3 s left and 0 at 1 s left (0.5 at 2 s). Clamps' input stays 1 until 0.9 s
            // left and falls to 0 at zero. ClampsMoving is set from 3 s left.
            TowerPose p = _path.At(240f);     // pinned up in the stand
            p.Arm = TowerPath.Ease(Mathf.Clamp01((_cnt - 1f) / 2f));
            p.Clamps = TowerPath.Ease(Mathf.Clamp01(_cnt / 0.9f));
            p.ClampsMoving = _cnt < 3f;
            return p;
        }

        private void ClimbStep(float dt)
        {
            _climbT += dt;
            // Pitch comes from the fraction of the climb done, and the heading stays at the path's
            // end yaw, so the ship climbs facing the way it stood.
            float pitch = TowerPath.ClimbPitch(_climbT / _climb.Time);
            Quaternion rot = _tw.Root.rotation * TowerPath.Turn(_path.EndYaw, pitch);
            Vector3 pos = _climb.Pos(_climbT);

            // The pitch-over line is said once, when the pitch first drops under 88 degrees; under
            // 0.05 degrees counts as flat and turns the belts off.
            if (!_pitchSaid && pitch < 88f) { _pitchSaid = true; Speak("launch_pitch_over"); }
            if (!_flatDone && pitch < 0.05f)
            {
                _flatDone = true;
                Belts(false);
                Speak("chime"); Speak("ship_seatbelts_off");
                Tell("SEATBELTS OFF", "");
            }

            // Once flat, with the same-step method, the hull is teleported and everything on
            // board is shifted by the same step.
            if (_flatDone && _method == RideMethod.B_SameStepShift)
            {
                // The step is taken before Place, because Place overwrites _lastPos. Cargo is
                // refreshed at most every 0.1 s.
                Vector3 step = pos - _lastPos;
                if (Time.time >= _nextCargo) { _nextCargo = Time.time + 0.1f; RefreshCargo(); }
                Place(pos, rot, true);
                ShiftEverything(step);
            }
            else Place(pos, rot, false);
            Sample();

            if (_climbT >= _climb.Time)
            {
                // Clearing the run first stops RunStep from calling ClimbStep again.
                _run = Run.None;
                _flames.SetActive(false);
                // Top of the climb: hand the hull to the sim, holding there.
                Sim.HoldAt(pos, _padHull);
                ShipBody.Park(Hull, pos);
                Hull.rotation = rot;
                Hull.interpolation = RigidbodyInterpolation.None;
                Freeze(false);
                _doorFree.SetActive(true);
                TowerShow("SHIP IN ORBIT", "READY FOR THE NEXT ONE");
                _tw.Home();
                _tw.Release(this);
                Tell($"HOLDING AT {Sim.Height:F0} M", "");
                Report("TOWER LAUNCH HOLD");
                // The abort flag is cleared before PressLand, so a later launch starts without it.
                if (!_abortClimb) Speak("ship_orbit_reached");
                // An abort asked for during the climb lands now.
                if (_abortClimb) { _abortClimb = false; PressLand(); }
            }
        }

        /// <summary>Back down on the pad: the tower let go and the hull on its own again.</summary>
        private void EndAtPad()
        {
            // _rate goes back to +1 so the next load runs forward. Position and rotation are
            // frozen on all axes to hold the hull on the pad, and the legs go back to their rest
            // rotations.
            _run = Run.None;
            _rate = 1f;
            Belts(false);
            Speak("chime");
            _hum.SetActive(false);
            _flames.SetActive(false);
            // Silence and Home are only sent to a tower that still exists; Release is called
            // whenever a tower was held.
            if (_tw != null && !_tw.Gone) { _tw.Silence(); _tw.Home(); }
            _tw?.Release(this);
            Hull.interpolation = RigidbodyInterpolation.None;
            Hull.constraints = RigidbodyConstraints.FreezeRotation |
                               RigidbodyConstraints.FreezePositionX | RigidbodyConstraints.FreezePositionY | RigidbodyConstraints.FreezePositionZ;
            _legU = 0f;
            TowerRig.FoldLegs(_legs, _legRest, 0f);
            Freeze(false);
            _doorFree.SetActive(true);
            _sideSeen = false;
            Stand("back on the pad", false);
        }

        // ---- seatbelts ----------------------------------------------------------

        private void Belts(bool on)
        {
            // Turning off skips Unstrap when _sitChoice is set, and clears _beltFree so the next
            // belt cycle can strap again; turning on only sets the flag.
            _belts = on;
            if (!on) { if (!_sitChoice) Unstrap(); PodBeltsOff(); _beltFree = false; }
        }

        private void BeltsOn()
        {
            _belts = true;
            _beltFree = false;
            // The first strap attempt waits MostSlope seconds.
            _nextBelt = Time.time + MostSlope;
            Speak("chime"); Speak("ship_seatbelts_on");
            Tell("SEATBELTS - TAKE YOUR SEATS", "");
        }

        private void BeltsOff()
        {
            // Already off means no repeated chime or notice.
            if (!_belts) return;
            Belts(false);
            Speak("chime"); Speak("ship_seatbelts_off");
            Tell("SEATBELTS OFF", "");
        }

        // A local rider who falls off the deck while the ship is off the ground is put back on it.
        // A strapped-in player is safe.
        private void SafetyNet()
        {
            // The deck check runs only in flight with the door closed. The condition reads as
            // (parked and no run) or door open. AirLetsGo and PodHolds also clear _rider, while a
            // strapped player counts as a rider.
            RigManager rm = Player.RigManager;
            if (rm == null || rm.physicsRig == null) return;
            if (Parked && _run == Run.None || !Door("Closed")) { _rider = false; return; }
            if (AirLetsGo) { _rider = false; return; }
            if (PodHolds) { _rider = false; return; }   // the capsule is the floor: a rider in it is not falling off
            if (_strapped != null) { _rider = true; return; }
            // Only while the hull is upright.
            if (Vector3.Dot(HullT.up, Vector3.up) < 0.9f) return;
            // On the deck means inside the hull with 0.6 of margin and no lower than 2.9 m below
            // the hull's middle in hull space.
            Vector3 feet = rm.physicsRig.rbFeet.position;
            Vector3 lp = HullT.InverseTransformPoint(feet);
            bool on = Inside(feet, 0.6f) && lp.y > -2.9f;
            if (on) { _rider = true; return; }

            if (!_rider || Time.time < _nextCatch) return;
            // Only a player last seen on the deck is caught, at most twice a second. The drop
            // point is 2.2 m to the side and 1.8 m below the middle, with z clamped to -5..12, so
            // feet at z 20 land at z 12.
            _nextCatch = Time.time + 0.5f;
            // Back down at a spot on the deck.
            Vector3 drop = HullT.TransformPoint(new Vector3(2.2f, -1.8f, Mathf.Clamp(lp.z, -5f, 12f)));
            MelonLogger.Warning($"[StationShip] RIDER CAUGHT at {Sim.Height:F1} m: feet {lp.ToString("F1")} from the ship's middle, put back on the deck");
            // A failed teleport is logged, and _rider stays set so the next catch tries again.
            try { rm.Teleport(drop, true); ButtonGate.Settle("put back on the deck", 0.6f); } catch (Exception ex) { MelonLogger.Warning($"[StationShip] couldn't put the rider back: {ex.Message}"); }
        }

        /// <summary>While the seatbelts are on, strap the local player into a seat once he's on the deck.</summary>
        private void BeltCheck()
        {
            // The crane callout, once its time has come.
            if (_craneVoiceAt > 0f && Time.time >= _craneVoiceAt) { _craneVoiceAt = -1f; Speak("launch_load_start"); }
            // Retries are at most once a second. The gates above stop strapping while belts are
            // off, released, already strapped, not yet due, or when AirLetsGo or PodHolds is set.
            RigManager rm = Player.RigManager;
            if (rm == null) return;
            // Thrown out of a seat without the local rig being cleared: strap him in again.
            if (_strapped != null && _strapped.rigManager != rm && _belts && !_beltFree)
            { MelonLogger.Warning("[StationShip] thrown out of the seat: strapping in again"); _strapped = null; }
            if (!_belts || _beltFree || _strapped != null || Time.time < _nextBelt || AirLetsGo || PodHolds) return;
            _nextBelt = Time.time + 1f;
            // Strap the local player in if he's on the deck.
            if (Inside(rm.physicsRig.rbFeet.position, 0.6f)) Strap(rm);
        }

        private void Strap(RigManager rig, Seat pick = null)
        {
            // A given pick skips the search. Otherwise, among free ordinary seats the nearest to
            // the feet wins, and the first free SeatS seat is kept as a fallback: with free chairs
            // 1.5 m and 3 m away, the 1.5 m one is taken.
            Vector3 feet = rig.physicsRig.rbFeet.position;
            // The nearest free seat; the SeatS seats only when no other is free.
            Seat nearest = pick;            // given by the caller
            Seat sub = null;                // a free SeatS seat
            float best = float.MaxValue;
            if (pick == null)
                foreach (Seat sv in _seats)
                {
                    if (sv == null || sv.rigManager != null || SeatTakenByOther(sv)) continue;     // taken
                    if (sv.transform.parent.name.StartsWith("SeatS")) { if (sub == null) sub = sv; continue; }
                    float d = (sv.transform.position - feet).sqrMagnitude;
                    if (d < best) { best = d; nearest = sv; }
                }
            Seat chosen = nearest ?? sub;
            // With no seat free, the warning is logged at most once every 20 s.
            if (chosen == null) { if (Time.time > _beltLog) { _beltLog = Time.time + 20f; MelonLogger.Warning("[StationShip] no seat left for this player"); } return; }
            try
            {
                // No ordinary seat free: move the fallback seat to where he stands, facing the way he looks.
                if (nearest == null)
                {
                    // The fallback seat is moved 0.75 m above the feet along hull up, facing the
                    // head's forward flattened onto the deck, or the hull's forward when there is
                    // no head.
                    Transform tr = chosen.transform.parent;
                    tr.position = feet + HullT.up * 0.75f;
                    tr.rotation = Quaternion.LookRotation(Vector3.ProjectOnPlane(Player.Head != null ? Player.Head.forward : HullT.forward, HullT.up).normalized, HullT.up);
                }
                // Unseating is blocked before seating and unblocked again only if seating fails.
                chosen.blockUnseatAction = true;
                IgnoreHull(rig);        // so his body doesn't push on the hull colliders around him
                bool placed = false;
                // A failed teleport is logged, and the ingress is still tried.
                try { placed = chosen.TeleportRigToSeat(rig); }
                catch (Exception ex) { MelonLogger.Warning($"[StationShip] TeleportRigToSeat: {ex.Message}"); }
                chosen.IngressRig(rig);
                ButtonGate.Settle("belted into a seat", 0.6f);
                // Did it actually stick?
                bool seated = chosen.rigManager == rig;
                _strapped = seated ? chosen : null;
                MelonLogger.Msg($"[StationShip] belted in: {chosen.transform.parent.name}, {(nearest != null ? "chair" : "where you stood")}, teleport {placed}, ok {seated}");
                if (!seated) { UnIgnore(); chosen.blockUnseatAction = false; }
            }
            catch (Exception ex) { MelonLogger.Warning($"[StationShip] couldn't belt in: {ex.Message}"); }
        }
        /// <summary>Let go of the local player's seat.</summary>
        private void Unstrap()
        {
            // _strapped and _sitChoice are cleared before the null check, so a call with no seat
            // still resets them.
            Seat s = _strapped;
            _strapped = null; _sitChoice = false;
            if (s == null) return;
            s.blockUnseatAction = false;
            RigManager rm = Player.RigManager;
            // The seat is only exited if it still holds the local rig.
            try { if (rm != null && s.rigManager == rm) s.EgressRig(true); } catch (Exception ex) { MelonLogger.Warning($"[StationShip] EgressRig: {ex.Message}"); }
            ButtonGate.Settle("out of a seat", 0.6f);
            UnIgnore();
            MelonLogger.Msg("[StationShip] seatbelt released");
        }

        /// <summary>Full release: local seat, and the capsule strap when the capsule is idle.</summary>
        public void ReleaseBelt()
        {
            // _beltFree stops BeltCheck from strapping again until a later Belts(false) or BeltsOn
            // clears it.
            _beltFree = true;
            Unstrap();
            if (_pod != null && _podPhase == PodPhase.None) PodUnstrap();
            World.Notify("Seatbelt released");
        }

        /// <summary>Keep the rig's colliders off the hull colliders near his feet while strapped down.</summary>
        private void IgnoreHull(RigManager rig)
        {
            // Earlier pairs are restored first. Every solid rig collider is then paired with every
            // solid hull collider whose closest point is within 5 m of the feet, so 20 body
            // colliders and 10 nearby hull parts make 200 pairs, all recorded for UnIgnore.
            UnIgnore();
            if (rig.physicsRig == null) return;
            Vector3 feet = rig.physicsRig.rbFeet.position;
            var bodies = new List<Collider>();
            foreach (Collider c in rig.physicsRig.GetComponentsInChildren<Collider>())
                if (c != null && !c.isTrigger) bodies.Add(c);
            foreach (Collider c in HullT.GetComponentsInChildren<Collider>(true))
            {
                if (c == null || c.isTrigger || Vector3.Distance(c.ClosestPoint(feet), feet) > 5f) continue;
                foreach (Collider b in bodies) { Physics.IgnoreCollision(b, c, true); _ignored.Add((b, c)); }
            }
        }
        private void UnIgnore()
        {
            // Pairs whose colliders were destroyed are skipped, and the list is cleared either
            // way.
            foreach (var p in _ignored)
                if (p.Item1 != null && p.Item2 != null) Physics.IgnoreCollision(p.Item1, p.Item2, false);
            _ignored.Clear();
        }

        // ---- physical buttons --------------------------------------------------

        private void HandButtons()
        {
            // Works only while _frozen, with 1.5 s between presses, and not at all when
            // Fingertip.Known is set.
            if (!_frozen || Time.time < _nextHandPress) return;
            if (Fingertip.Known) return;
            // The first button in list order within reach of either hand wins, and only one is
            // pressed per call.
            foreach (var hb in _handButtons)
            {
                Transform btn = hb.Item1;
                if (hb.Item2 == "Send_AirEject" && !AirCoverOpen) continue;   // covered
                if (Near(Player.LeftHand, btn) || Near(Player.RightHand, btn))
                {
                    _nextHandPress = Time.time + 1.5f;
                    // The left hand is checked first, so a press with both hands near is logged as
                    // LeftHand.
                    MelonLogger.Msg($"[StationShip] {btn.name} pressed by {(Near(Player.LeftHand, btn) ? "LeftHand" : "RightHand")} (ship moving)");
                    Send(hb.Item2.Length == 0 ? "Send_CamNext" : hb.Item2);
                    return;
                }
            }
        }
    }
}
