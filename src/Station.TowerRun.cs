using MelonLoader;
using UnityEngine;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.Utilities;
using BoneLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppUltEvents;
using System;
using System.Collections.Generic;

namespace StationShip;

// Launch tower run, seatbelts and touch controls of one ship.
internal sealed partial class Station : INetThing
{
    // ---------- buttons ----------
    private void GateButtons()
    {
        try
        {
            int buttons = 0, knobStops = 0;

            // Knob_ lamps on the hull, matched below to their Stop triggers.
            var knobLamps = new List<Transform>();
            foreach (Transform t in HullT.GetComponentsInChildren<Transform>(true))
                if (t.name.StartsWith("Knob_")) knobLamps.Add(t);
            foreach (TriggerEvents3D te in Root.GetComponentsInChildren<TriggerEvents3D>(true))
            {
                Transform contact = te.transform;
                if (contact.name == "Contact")
                {
                    string n = contact.parent.name;
                    // A keypad key: Btn_KP followed by a digit and the key name.
                    bool keypad = n.StartsWith("Btn_KP") && n.Length > 7 && char.IsDigit(n[6]);
                    var entry = ButtonGate.Add(this, te, contact.parent, n,
                        false, (n == "Btn_TALK" || keypad || n == "Btn_PODCAM" || n.StartsWith("Btn_MV")),
                        EntryIndex(te));
                    if (keypad) { entry.Keypad = n[6] - '0'; entry.Key = n.Substring(7); }
                    entry.Outside = _outsidePanelT != null && contact.IsChildOf(_outsidePanelT);
                    buttons++;
                    continue;
                }
                if (contact.name.StartsWith("Stop"))
                {
                    // The nearest state lamp under the same parent.
                    Transform knob = null; float best = float.MaxValue;
                    foreach (Transform k in knobLamps)
                    {
                        float d = (k.position - contact.position).sqrMagnitude;
                        // Only lamps sharing the Stop trigger's parent count. A Stop with no such
                        // lamp isn't gated or counted.
                        if (k.parent == contact.parent && d < best) { best = d; knob = k; }
                    }
                    if (knob != null)
                    {
                        ButtonGate.Add(this, te, knob, knob.name + " " + contact.name, true,
                            false, EntryIndex(te));
                        knobStops++;
                    }
                }
            }

            // The console's own click sounds.
            foreach (AudioSource snd in HullT.GetComponentsInChildren<AudioSource>(true))
                if (snd.name == "SndClick" || snd.name == "SndTick" || snd.name == "SndClunk"
                    || snd.name == "SndAbort" || snd.name == "SndTalk")
                    _clicks.Add((snd, -1f));
            MelonLogger.Msg($"[StationShip] touch gate on {buttons} buttons and {knobStops} knob stops, " +
                $"watching {_clicks.Count} console sounds");
        }
        catch (Exception e) { MelonLogger.Warning("[StationShip] couldn't gate the buttons: " + e.Message); }
    }

    // Every line plays here and is sent on to the other players.
    private void Speak(string name, bool now = false) { SpeakHere(name, now); Show(ArkEvent.Speak, name, "", now ? 1u : 0u); }
    private void SpeakHere(string name, bool now = false)
    {
        // During the silent window every line is dropped, immediate ones included.
        if (Time.time < _silentUntil) return;
        if (now)
        {
            // An immediate line clears the queue and hides any Say_ line already playing, so two
            // lines never overlap.
            _sayNext.Clear();
            foreach (Line l in _voiceLines)
                if (l.Name.StartsWith("Say_") && l.Go.activeSelf) l.Go.SetActive(false);
            PlayLine(name);
            return;
        }
        // The queue keeps at most 4 lines, and the oldest is dropped first.
        if (_sayNext.Count >= 4) _sayNext.RemoveAt(0);
        _sayNext.Add(name);
    }
    private void PlayLine(string name)
    {
        if (!_voices.TryGetValue(name, out GameObject go))
        {
            go = World.Deep(Root, "Say_" + name).gameObject; _voices[name] = go;
        }
        var src = go.GetComponent<AudioSource>();
        // Voice is busy until the clip ends plus 0.15 s, or 1 s when there is no clip. A 2.4 s
        // clip frees it after 2.55 s.
        _voiceFree = Time.time + ((src != null && src.clip != null) ? src.clip.length : 1f) + 0.15f;
        // When the speakers take the line, the child isn't toggled and _forced keeps its old
        // value.
        if (VoiceOnSpeakers(name, src != null ? src.clip : null)) return;
        // Toggling the child restarts its AudioSource from the top.
        go.SetActive(false); go.SetActive(true);
        _forced = name;
    }

    // Banner, mission line, notification and the tower's sign; sent to the others too.
    private void Tell(string line, string small = "") { TellHere(line, small); Show(ArkEvent.Tell, line, small, 0); }
    private void TellHere(string line, string small)
    {
        SayHere(line); Mission(line);
        World.Notify(line);
        _tw?.Show(line, small);
    }

    // A refused command: banner, the nearest tower's sign, and the voice line if there is one.
    private void Refuse(string line, string voice)
    {
        // The nearest tower's sign is written after Tell, so "CANNOT START" replaces Tell's empty
        // small line when it is the same tower.
        Tell(line);
        var tower = World.NearestTower(Hull.position);
        if (tower != null) tower.Show(line, "CANNOT START");
        if (voice != null) Speak(voice);
    }

    // From a remote terminal.
    public void Command(string b)
    {
        // Unknown commands are ignored.
        if (b == "TowerGo")        { PressTower(true);  return; }
        if (b == "TowerLoad")      { PressTower(false); return; }
        if (b == "Launch")         { PressLaunch();     return; }
        if (b == "FlightAbort")    { PressAbort();      return; }
        if (b == "MusicLaunch")    { MusicLaunchToggle(); return; }
    }

    public void PressTower(bool auto)
    {
        if (_run == Run.InStand) { StartCount(); return; }
        // Only Run.None reaches the checks below. Any other state either starts the count
        // (InStand) or only arms auto launch.
        if (_run != Run.None) { if (auto) _auto = true; return; }   // a second press while it's coming just arms the auto launch
        if (!Parked || _pending != Go.None) { Say("NOT LANDED"); return; }
        if (!Door("Closed")) { Refuse("HULL OPEN", "ship_hull_open_blocked"); return; }
        var tw = World.NearestTower(Hull.position);
        if (tw == null) { Refuse("NOT AT TOWER", "ship_not_at_tower"); return; }
        // A tower held by another ship that is disposed counts as free.
        if (tw.Holder != null && tw.Holder != this && !tw.Holder.Disposed) { Refuse("TOWER BUSY", null); return; }
        // The ship has to be on the pad: offset measured in the pad frame.
        Vector3 o = tw.Root.InverseTransformPoint(Hull.position);
        // Only the horizontal distance counts. Height above the pad is ignored, and the limit is
        // ShipHalf.
        if (new Vector2(o.x - TowerPath.Pad.x, o.z - TowerPath.Pad.z).magnitude > ShipHalf)
        {
            Refuse("NOT AT TOWER", "ship_not_at_tower"); return;
        }
        _tw = tw; _auto = auto;
        tw.Hold(this);
        // DeltaAngle wraps the difference into -180..180. For example, hull 350° against tower 10°
        // gives 340, which becomes -20.
        float yaw = Mathf.DeltaAngle(0, Hull.rotation.eulerAngles.y - tw.Root.eulerAngles.y);
        // The pivot is the hook point 1.9 m ahead of the hull centre along its forward axis.
        // PoseCrane subtracts the same 1.9 m, so the first pose puts the hull back where it stood.
        BeginLoad(tw.Root.InverseTransformPoint(Hull.position + Hull.rotation * new Vector3(0, 0, 1.9f)), yaw);
        // This is kept for Sim.HoldAt when the climb ends.
        _padHull = Hull.position;
        Tell("SEATBELTS - TAKE YOUR SEATS");
        Speak("chime"); Speak("ship_seatbelts_on");
        // BeltCheck plays the crane line once this time passes.
        _craneVoiceAt = Time.time + 6f;
        MelonLogger.Msg($"[StationShip] LOAD: ship at {o.ToString("F1")} from the stand, yaw {yaw:F0}, " +
            $"auto launch {auto}, crane speed {StationMod.CraneSpeed:F1}");
    }

    private void BeginLoad(Vector3 pivot, float yaw)
    {
        _flatPivot = pivot; _flatYaw = yaw;
        _path = new TowerPath(pivot, yaw);
        _run = Run.Load; _tt = 0; _rate = 1;
        _wasHooked = false; _wasLocked = false; _beltFree = false; _flatDone = false;
        _abortClimb = false;
        _method = StationMod.Method;
        _doorFree.SetActive(false);
        Freeze(true);
        Hull.constraints = RigidbodyConstraints.None;
        Hull.isKinematic = true;   // the tower drives it
        Hull.interpolation = RigDrawn();
        _lastPos = Hull.position;
        // The first belt attempt comes 8 s / CraneSpeed after the start, with the speed floored at
        // 1. Speed 2 gives 4 s, and speed 0.5 still gives 8 s.
        _belts = true; _nextBelt = Time.time + 8f / Mathf.Max(StationMod.CraneSpeed, 1f);
    }

    public void PressAbort()
    {
        if (_run == Run.Load)
        {
            // Pressed while the arm swings in: bring it back down and stop at the pad.
            if (_rate > 0) { _rate = -1; Speak("launch_abort", true); Tell("ABORT - BACK TO THE PAD"); }
            return;
        }
        if (_run == Run.InStand)
        {
            // The crane has to come back down too.
            _run = Run.Load; _tt = 240f; _rate = -1; Speak("launch_abort", true); Tell("ABORT - BACK TO THE PAD");
            return;
        }
        if (_run == Run.Count)
        {
            _run = Run.InStand;
            Speak("launch_abort", true);
            Tell("COUNTDOWN STOPPED");
            return;
        }
        if (_run == Run.Climb)
        {
            if (!_abortClimb) { _abortClimb = true; Speak("launch_abort", true); Tell("ABORT - LANDING WHEN FLAT"); }
            return;
        }
        if (_pending == Go.Launch) { PressLand(); return; }   // before liftoff, aborting is just landing
        if (Sim.Phase == ShipPhase.Climb || Sim.Phase == ShipPhase.Side)
        { Speak("launch_abort", true); Say("ABORT - LANDING"); Sim.Land(); Mission("ABORT"); }
    }

    // ---------- loading run ----------
    private void StartCount()
    {
        _run = Run.Count; _cnt = CountFrom; _auto = false; _clampsSaid = false;
        // Room overhead: climb to the set height, or to 10 m under whatever is in the way.
        float want = StationMod.Height, freeUp = 2000f;
        var shots = new[] { new Vector3(0, 0, ShipHalf), new Vector3(4, 0, 20), new Vector3(-4, 0, 20) };
        foreach (Vector3 ls in shots)
        {
            // Each ray reaches 20 m past the wanted height, uses every layer and ignores triggers.
            int n = Physics.RaycastNonAlloc(HullT.TransformPoint(ls), Vector3.up, Hits, want + 20f, -1, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                var h = Hits[i];
                // Hits on this ship or on the tower itself don't count as blocking.
                if (h.collider == null || h.collider.transform.IsChildOf(Root) ||
                    h.collider.transform.IsChildOf(_tw.Root)) continue;
                freeUp = Mathf.Min(freeUp, h.distance);
            }
        }
        // For example, with height 300 and the nearest hit at 150 m, the climb is 140 m. With no
        // hit, freeUp stays 2000 and the set height is used whenever it is below that.
        _towerHeight = freeUp < want ? freeUp - 10f : want;
        // The run is set back to InStand before refusing, so the ship stays clamped and Launch can
        // be pressed again.
        if (_towerHeight < 40f) { _run = Run.InStand; Refuse("SKY BLOCKED", null); return; }
        Speak("launch_countdown", true);
        Tell("COUNTDOWN");
    }

    // Sets the rigidbody and aims the ship.
    private void Place(Vector3 pos, Quaternion rot, bool teleport)
    {
        if (teleport) { Hull.position = pos; Hull.rotation = rot; }
        else { Hull.MovePosition(pos); Hull.MoveRotation(rot); }
        Aim(pos, rot);
        // Speed along the path, per fixed step.
        _runSpeed = (pos - _lastPos).magnitude / Time.fixedDeltaTime;
        _lastPos = pos;
    }

    // One frame of a loading run: the hull pose and the whole tower rig.
    private void PoseCrane(TowerPose p)
    {
        Transform l = _tw.Root;
        Quaternion rot = l.rotation * TowerPath.Turn(p.Yaw, p.Pitch);
        // The pose is the hook point; the hull hangs beneath it.
        Vector3 pos = l.TransformPoint(p.Pivot) - rot * new Vector3(0, 0, 1.9f);
        Place(pos, rot, false);
        _legU = p.Legs;
        TowerRig.FoldLegs(_legs, _legRest, _legU);
        // The two rig anchors sit 7.2 m to each side at the hook's forward offset.
        _tw.Rig.Apply(p, l, pos + rot * new Vector3(-7.2f, 0, 1.9f), pos + rot * new Vector3(7.2f, 0, 1.9f));
    }

    private void RunStep(float dt)
    {
        if (_tw == null || _tw.Gone)
        { MelonLogger.Warning("[StationShip] the tower went away during a launch: back on the ground"); EndAtPad(); return; }
        switch (_run)
        {
            case Run.Load:
                // _tt always stays in 0..240. The sign of _rate sets the direction. For example,
                // speed 2, dt 0.02 and rate 1 advance it by 0.04.
                _tt = Mathf.Clamp(_tt + dt * _rate * StationMod.CraneSpeed, 0, 240f);
                TowerPose p = _path.At(_tt);
                PoseCrane(p);
                _tw.Noises(p, true);
                if (p.Hooked != _wasHooked) { _wasHooked = p.Hooked; _tw.HookClank(); Mission(p.Hooked ? "HOOKED ON" : "HOOK RELEASED"); }
                // Clamps count as locked above 0.98, and the clank and the line fire only on a
                // change.
                bool locked = p.Clamps > 0.98f;
                if (locked != _wasLocked)
                {
                    _wasLocked = locked;
                    _tw.ClampClank();
                    if (locked) { Speak("launch_clamps_locked"); Tell("CLAMPS LOCKED"); }
                }
                if (_rate > 0 && _tt >= 240f)
                {
                    _run = Run.InStand; _tw.Silence();
                    Tell("SHIP IN THE STAND", "PRESS LAUNCH");
                    // Auto: count down straight away.
                    if (_auto) StartCount();
                    else Speak("launch_tower_ready");
                }
                else if (_rate < 0 && _tt <= 0)
                { Tell("BACK ON THE PAD"); EndAtPad(); }
                break;

            case Run.InStand:
                // In the stand the hull is re-placed at its last pose every step, so it doesn't
                // drift.
                Place(_lastPos, Hull.rotation, false);
                _runSpeed = 0f;
                break;

            case Run.Count:
                _cnt -= dt;
                TowerPose c = CountPose();
                PoseCrane(c);
                _tw.Noises(c, true);
                // Each of these fires once per countdown, at 0.15 s and 1 s left.
                if (_cnt <= 0.15f && !_clampsSaid) { _clampsSaid = true; Speak("launch_clamps_released"); }
                if (_cnt <= 1f && !_flames.activeSelf) _flames.SetActive(true);
                // The shown number is the ceiling of the clamped count, so 3.2 s left shows "4".
                _tw.Show(Mathf.CeilToInt(Mathf.Clamp(_cnt, 0f, 10f)).ToString(), "COUNTDOWN");
                if (_cnt <= 0f)
                {
                    _tw.Silence();
                    _run = Run.Climb; _climbT = 0; _flatDone = false;
                    _climb = TowerPath.Climb(_lastPos, _towerHeight);
                    SoundAll(_sndLaunch, "launch");
                    Speak("launch_liftoff");
                    _pitchSaid = false;
                    Tell("LIFT OFF");
                    MelonLogger.Msg($"[StationShip] LIFT OFF: height {_towerHeight:F0} m, belted {_strapped != null}");
                }
                break;

            case Run.Climb:
                ClimbStep(dt);
                break;
        }
    }

    // Countdown pose: the arm swings off between 3 s and 1 s, the clamps open over the last 0.9 s.
    private TowerPose CountPose()
    {
        TowerPose p = _path.At(240f);
        // The arm eases from 1 at 3 s left to 0 at 1 s. The clamps go from 1 at 0.9 s to 0 at
        // zero.
        p.Arm = TowerPath.Ease(Mathf.Clamp01((_cnt - 1f) / 2f));
        p.Clamps = TowerPath.Ease(Mathf.Clamp01(_cnt / 0.9f));
        p.ClampsMoving = _cnt < 3f;
        return p;
    }

    private void ClimbStep(float dt)
    {
        _climbT += dt;
        float pitch = TowerPath.ClimbPitch(_climbT / _climb.Time);
        Quaternion rot = _tw.Root.rotation * TowerPath.Turn(_path.EndYaw, pitch);
        Vector3 pos = _climb.Pos(_climbT);
        // The pitch-over line plays once, when the pitch first drops below 88°.
        if (!_pitchSaid && pitch < 88f) { _pitchSaid = true; Speak("launch_pitch_over"); }
        // The ship has levelled out: take the straps off.
        if (!_flatDone && pitch < 0.05f)
        {
            _flatDone = true;
            Belts(false);
            Speak("chime"); Speak("ship_seatbelts_off");
            Tell("SEATBELTS OFF");
        }
        // Ride method B, once flat: teleport the hull and shift everything aboard with it.
        if (_flatDone && _method == RideMethod.B_SameStepShift)
        {
            // The delta has to be taken before Place overwrites _lastPos.
            Vector3 move = pos - _lastPos;
            // Cargo is refreshed at most every 0.1 s, not every step.
            if (Time.time >= _nextCargo) { _nextCargo = Time.time + 0.1f; RefreshCargo(); }
            Place(pos, rot, true);
            ShiftEverything(move);
        }
        else Place(pos, rot, false);
        Sample();
        if (_climbT >= _climb.Time)
        {
            _run = Run.None; _flames.SetActive(false);
            Sim.HoldAt(pos, _padHull);
            ShipBody.Park(Hull, pos);
            Hull.rotation = rot;
            Hull.interpolation = RigidbodyInterpolation.None;
            Freeze(false);
            _doorFree.SetActive(true);
            TowerShow("SHIP IN ORBIT", "READY FOR THE NEXT ONE");
            _tw.Home();
            _tw.Release(this);
            Tell($"HOLDING AT {Sim.Height:F0} M");
            Report("TOWER LAUNCH HOLD");
            if (!_abortClimb) Speak("ship_orbit_reached");
            // An abort during the climb lands only after the hold is set up and the tower is
            // released.
            if (_abortClimb) { _abortClimb = false; PressLand(); }
        }
    }

    // The arm came back down to the pad.
    private void EndAtPad()
    {
        _run = Run.None; _rate = 1;
        Belts(false);
        Speak("chime");
        _hum.SetActive(false); _flames.SetActive(false);
        // The tower is released even when it is gone, so it never stays held by this ship.
        if (_tw != null && !_tw.Gone) { _tw.Silence(); _tw.Home(); }
        _tw?.Release(this);
        Hull.interpolation = RigidbodyInterpolation.None;
        Hull.constraints = RigidbodyConstraints.FreezeAll;
        _legU = 0f;
        TowerRig.FoldLegs(_legs, _legRest, 0f);
        Freeze(false);
        _doorFree.SetActive(true);
        _sideSeen = false;
        Stand("back on the pad", false);
    }

    // ---------- belts ----------
    private void Belts(bool on)
    {
        _belts = on;
        // A seat the player chose stays taken. Pod belts always come off.
        if (!on) { if (!_sitChoice) Unstrap(); PodBeltsOff(); _beltFree = false; }
    }

    private void BeltsOn()
    {
        _belts = true; _beltFree = false;
        _nextBelt = Time.time + 2.5f;
        Speak("chime"); Speak("ship_seatbelts_on");
        Tell("SEATBELTS - TAKE YOUR SEATS");
    }

    private void BeltsOff()
    {
        // The call does nothing when the belts are already off, so the announcement isn't
        // repeated.
        if (!_belts) return;
        Belts(false);
        Speak("chime"); Speak("ship_seatbelts_off");
        Tell("SEATBELTS OFF");
    }

    // ---------- rider safety net ----------
    // A rider who ends up outside a moving ship is put back on the deck.
    private void SafetyNet()
    {
        var rig = Player.RigManager;
        if (rig == null || rig.physicsRig == null) return;
        // && binds tighter than ||, so this reads (parked with no run) or (door not closed).
        // Either one clears the rider flag.
        if (Parked && _run == Run.None || !Door("Closed")) { _rider = false; return; }
        if (AirLetsGo) { _rider = false; return; }
        if (PodHolds) { _rider = false; return; }
        if (_strapped != null) { _rider = true; return; }   // belted in
        // On a deck more than about 26° from level, _rider keeps its value and nobody is moved.
        if (Vector3.Dot(HullT.up, Vector3.up) < 0.9f) return;   // deck tilted: leave it
        Vector3 feet = rig.physicsRig.rbFeet.position;
        Vector3 local = HullT.InverseTransformPoint(feet);
        // Feet more than 2.9 m below the hull centre count as off the deck, even inside the zone.
        if (Inside(feet, 0.6f) && local.y > -2.9f) { _rider = true; return; }   // standing on the deck
        // Only someone who was a rider is caught, and at most every 0.5 s.
        if (!_rider || Time.time < _nextCatch) return;
        _nextCatch = Time.time + 0.5f;
        // The landing spot is fixed across and below, with the length clamped to -5..12. Feet at z
        // 20 land at z 12.
        Vector3 back = HullT.TransformPoint(new Vector3(2.2f, -1.8f, Mathf.Clamp(local.z, -5f, 12f)));
        MelonLogger.Warning($"[StationShip] RIDER CAUGHT at {Sim.Height:F1} m: feet {local.ToString("F1")} " +
            $"from the ship's middle, put back on the deck");
        try { rig.Teleport(back, true); ButtonGate.Settle("put back on the deck"); } catch (Exception e) { MelonLogger.Warning("[StationShip] couldn't put the rider back: " + e.Message); }
    }

    // Plays the crane's line when due, and belts in a player who is inside the ship.
    private void BeltCheck()
    {
        if (_craneVoiceAt > 0f && Time.time >= _craneVoiceAt)
        {
            _craneVoiceAt = -1f;
            Speak("launch_load_start");
        }
        var rig = Player.RigManager;
        if (rig == null) return;
        // Lost the seat while the belts are on: strap in again.
        if (_strapped != null && _strapped.rigManager != rig && _belts && !_beltFree)
        {
            MelonLogger.Warning("[StationShip] thrown out of the seat: strapping in again");
            _strapped = null;
        }
        if (!_belts || _beltFree || _strapped != null || Time.time < _nextBelt
            || AirLetsGo || PodHolds) return;
        // While belts are on, a free player is checked once a second.
        _nextBelt = Time.time + 1f;
        Vector3 feet = rig.physicsRig.rbFeet.position;
        if (!Inside(feet, 0.6f)) return;
        Strap(rig);
    }

    // Puts the rig into the given seat, or the nearest free chair, or else a standing
    // place moved to where the player stands.
    private void Strap(RigManager rig, Seat pick = null)
    {
        Vector3 feet = rig.physicsRig.rbFeet.position;
        Seat best = pick, stand = null; float bd = float.MaxValue;
        if (pick == null)
        foreach (Seat s in _seats)
        {
            if (s == null || s.rigManager != null || SeatTakenByOther(s)) continue;
            // Standing places count only when no chair is free, and the first free one is used.
            if (s.transform.parent.name.StartsWith("SeatS")) { if (stand == null) stand = s; continue; }
            float d = (s.transform.position - feet).sqrMagnitude;
            if (d < bd) { bd = d; best = s; }
        }
        // No chair was found, so any seat from here on is a standing place that gets moved.
        bool standing = best == null;
        Seat seat = best ?? stand;
        if (seat == null)
        {
            if (Time.time > _beltLog) { _beltLog = Time.time + 20f; MelonLogger.Warning("[StationShip] no seat left for this player"); }
            return;
        }
        try
        {
            // A standing place: put it where the player stands, facing the way they look.
            if (standing)
            {
                Transform t = seat.transform.parent;
                // The standing place goes 0.75 m above the feet along the hull's up.
                t.position = feet + HullT.up * 0.75f;
                t.rotation = Quaternion.LookRotation(
                    Vector3.ProjectOnPlane(Player.Head != null ? Player.Head.forward : HullT.forward, HullT.up).normalized,
                    HullT.up);
            }
            // Keep the seat from unseating while the rig goes in.
            seat.blockUnseatAction = true;
            IgnoreHull(rig);
            bool warped = false;
            // A failed teleport is logged, and ingress is still tried.
            try { warped = seat.TeleportRigToSeat(rig); } catch (Exception e) { MelonLogger.Warning("[StationShip] TeleportRigToSeat: " + e.Message); }
            seat.IngressRig(rig);
            ButtonGate.Settle("belted into a seat");
            // Check that the seat actually took the rig.
            bool won = seat.rigManager == rig;
            _strapped = won ? seat : null;
            MelonLogger.Msg($"[StationShip] belted in: {seat.transform.parent.name}, {(standing ? "where you stood" : "chair")}, teleport {warped}, ok {won}");
            // When the seat didn't take the rig, collisions come back and the seat can unseat
            // again.
            if (!won) { UnIgnore(); seat.blockUnseatAction = false; }
        }
        catch (Exception e) { MelonLogger.Warning("[StationShip] couldn't belt in: " + e.Message); }
    }

    // Lets the rig out of its seat, then stands it on the seat's Stand spot if it has one.
    private void Unstrap()
    {
        Seat s = _strapped;
        // State is cleared before the null check, so a call with no seat still resets the choice.
        _strapped = null;
        _sitChoice = false;
        if (s == null) return;
        s.blockUnseatAction = false;
        RigManager rig = Player.RigManager;
        // Only this player's own rig is made to leave the seat.
        bool mine = rig != null && s.rigManager == rig;
        try
        {
            if (mine) s.EgressRig(true);
        }
        catch (Exception e) { MelonLogger.Warning("[StationShip] EgressRig: " + e.Message); }
        try
        {
            var stand = s.transform.parent != null ? s.transform.parent.Find("Stand") : null;
            if (mine && stand != null)
            {
                rig.Teleport(stand.position + HullT.up * 0.05f, true);
                MelonLogger.Msg($"[StationShip] out of {s.transform.parent.name}: placed on its stand-up spot beside it");
            }
        }
        catch (Exception e) { MelonLogger.Warning("[StationShip] stand-up spot: " + e.Message); }
        ButtonGate.Settle("out of a seat");
        UnIgnore();
        MelonLogger.Msg("[StationShip] seatbelt released");
    }

    public void ReleaseBelt()
    {
        // This keeps BeltCheck from strapping them back in until belts are switched on again.
        _beltFree = true;   // the player chose to leave: stop strapping them back in
        Unstrap();
        if (_pod != null && _podPhase == PodPhase.Docked) PodUnstrap();
        World.Notify("Seatbelt released");
    }

    // ---------- no collision with the player who's in the ship ----------
    private void IgnoreHull(RigManager rig)
    {
        // Earlier pairs are restored first, so only one rider's set is ever ignored.
        UnIgnore();
        if (rig.physicsRig == null) return;
        Vector3 feet = rig.physicsRig.rbFeet.position;
        var rider = new List<Collider>();
        // Only active, non-trigger colliders of the rig are used.
        foreach (Collider c in rig.physicsRig.GetComponentsInChildren<Collider>(false))
            if (c != null && !c.isTrigger) rider.Add(c);
        foreach (Collider c in HullT.GetComponentsInChildren<Collider>(true))
        {
            if (c == null || c.isTrigger) continue;
            if (Vector3.Distance(c.ClosestPoint(feet), feet) > 5f) continue;   // only hull colliders within 5 m of the feet
            foreach (Collider r in rider) { Physics.IgnoreCollision(r, c, true); _ignored.Add((r, c)); }
        }
    }

    private void UnIgnore()
    {
        foreach (var p in _ignored) if (p.Item1 != null && p.Item2 != null) Physics.IgnoreCollision(p.Item1, p.Item2, false);
        _ignored.Clear();
    }

    // Buttons pressed by touching them with a hand while the ship is moving.
    private void HandButtons()
    {
        // Presses count only while frozen, at most every 1.5 s, and not while Fingertip.Known.
        if (!_frozen || Time.time < _nextHandPress || Fingertip.Known) return;
        foreach (var p in _handButtons)
        {
            Transform bt = p.Item1;
            if (p.Item2 == "Send_AirEject" && !AirCoverOpen) continue;
            if (Near(Player.LeftHand, bt) || Near(Player.RightHand, bt))
            {
                _nextHandPress = Time.time + 1.5f;
                MelonLogger.Msg($"[StationShip] {bt.name} pressed by {(Near(Player.LeftHand, bt) ? "LeftHand" : "RightHand")} (ship moving)");
                // An entry with an empty name sends Send_CamNext.
                Send(p.Item2.Length == 0 ? "Send_CamNext" : p.Item2);
                return;   // one press per tap, whichever hand
            }
        }
    }

    private static bool Near(Hand h, Transform t)
    {
        // A hand counts within 10 cm of the button.
        return h != null && (h.transform.position - t.position).sqrMagnitude < 0.1f * 0.1f;
    }

    // ---------- update ----------
    private void TowerUpdate()
    {
        BeltCheck();
        HandButtons();
        VoiceWatch();
        // Hum and shudder while the arm is moving.
        bool moving = _run == Run.Load && _tt > 51f && _tt < 185f;
        // A pref of 50 gives a volume of 0.14.
        if (moving) _humSound.volume = 0.28f * StationMod.PrefMachine.Value / 100f;
        if (_hum.activeSelf != moving) _hum.SetActive(moving);
        if (Time.time >= _nextHum)
        {
            if (moving) { _nextHum = Time.time + 2.4f; ImpactShake.Pulse(Hull.position); }
            else if (_run == Run.Climb && _climbT < 30f)
            { _nextHum = Time.time + 0.45f; ImpactShake.Pulse(Hull.position); }
            else if (_run == Run.Count && _cnt < 1f)
            { _nextHum = Time.time + 0.3f; ImpactShake.Pulse(Hull.position); }
        }

        // Outside panel: only while parked with no run going.
        bool hide = _run != Run.None || !Parked;
        // The panel and post switch only when the wanted state differs.
        if (_outsidePanel.activeSelf == hide) { _outsidePanel.SetActive(!hide); _post.SetActive(!hide); }

        // Fold the legs away when descending or low down off the pad.
        if (_legU > 0f && _run == Run.None
            && (Sim.Phase == ShipPhase.Descend || Sim.Height < 200f && !Parked))
        { _legU = Mathf.MoveTowards(_legU, 0f, Time.deltaTime / 7f); TowerRig.FoldLegs(_legs, _legRest, _legU); }

        NetShare();
    }

    // ---------- network ----------
    public void OnRun(byte stage, float clock, Vector3 pivot, float yaw, float height, byte from)
    {
        // Stages 96 and 97 go to the fish tank.
        if (stage == 97 || stage == 96) { _fishTank?.Message(stage, clock, pivot, yaw, height); return; }
        // Ship messages count only from the player who owns the ships.
        if (from != ArkBus.Core.OwnerId) { ArkBus.Log($"ignored stage {stage} for ship {Uid} from player {from}: player {ArkBus.Core.OwnerId} owns the ships"); return; }
        // Only messages from the owner of the ships get this far.
        if (stage == MusicStage) { MusicMessage(clock, pivot, yaw, height); return; }
        // The dim level comes from clock (0..1), and yaw above 0.5 means night.
        if (stage == DimStage) { _dimWant = Mathf.Clamp01(clock); _nightWant = yaw > 0.5f ? 1f : 0f; StationMod.SetCabin(_dimWant * 100f, _nightWant == 1f); return; }
    }
}
