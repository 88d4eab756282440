/*
 * Lets the player fly the ship from the pad and animates the gaming PC. TakeOver cancels an
 * automatic landing once pad input arrives and seeds manual flight with the ship's velocity.
 * FlyStep then turns pad bits into wanted motion each step, integrates _flyVel and _flyYawV, moves
 * Hull and reports the step to Sim; if _landAfterFly is set, it calls PressLand once the ship
 * rests. FlyWatch, AimSpeed and CameraBeat keep readouts, logs, _a parameters and cameras in step
 * with that state. PcSetup gathers the PC's parts, PcStep animates them and picks the monitor's
 * source, and PcDispose restores materials; a null _pcRoot turns PcStep off.
 */
using System;
using BoneLib;
using MelonLoader;
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace StationShip;

internal sealed partial class Station
{
    /// <summary>
    /// Acts only while a landing is pending or under way. It returns early for _landAfterFly, a
    /// parked ship, a time before _noTakeOver, a phase outside Descend, Cross, Brake and Side with
    /// no landing pending, or pad bits that PadRules.Any rejects.
    /// </summary>
    private void TakeOver()
    {
        if (_landAfterFly || Parked) { return; }
        if (Time.time < _noTakeOver) { return; }
        var p = Sim.Phase;
        if (_pending != Go.Land && p != ShipPhase.Descend && p != ShipPhase.Cross && p != ShipPhase.Brake && p != ShipPhase.Side) { return; }
        if (!PadRules.Any(PadFlyBits(out _))) { return; }

        _pending = Go.None;
        // Manual flight starts from the autopilot's velocity, so FlyStep's first integration
        // carries on at that speed instead of starting from rest.
        _flyVel = Sim.Vel;
        if (Sim.Moving) { Sim.HoldAt(Sim.Pos, Sim.Home); }
        _sndLand.SetActive(false);
        Show(ArkEvent.Sound, "land-off", "", 0);
        // The door is freed before FlyBegin. MayNow refuses the door button while _doorFree is
        // inactive, so the door stays usable during manual flight.
        _doorFree.SetActive(true);
        BeltsOff();
        FlyBegin();
        Say("FLY: YOU HAVE CONTROL");
        World.Notify("Landing cancelled: you have control");
    }

    private void FlyStep(float dt)
    {
        // wantP and wantY stay zero, steering the ship toward rest, unless there is pad input, no
        // _landAfterFly and no brake latched.
        var wantP = Vector3.zero;
        var wantY = 0f;
        var bits = PadFlyBits(out var rate);
        // Bit 1024, named land here, latches _padBrake; any other pad input unlatches it, and with
        // no input the latch keeps its last value.
        var land = (bits & 1024) != 0;
        var any = PadRules.Any(bits);
        if (land) { _padBrake = true; }
        else if (any) { _padBrake = false; }

        if (!_landAfterFly && any && !_padBrake)
        {
            wantP = PadRules.Want(HullT.forward, PadRules.Move(bits), PadRules.Top(StationMod.PrefFlySpeed.Value, rate), _lastAlt, rate);
            wantY = PadRules.WantYaw(PadRules.Turn(bits), rate);
        }
        _flyWant = wantP;
        if (_padBrake)
        {
            PadRules.Brake(ref _flyVel, ref _flyYawV, dt);
            // The brake unlatches itself once speed is under 0.01 m/s (1e-4 squared) and the yaw
            // rate is exactly zero, unless land is still held; HOVERING is announced only then.
            if (!land && _flyVel.sqrMagnitude < 1e-4f && _flyYawV == 0f) { _padBrake = false; if (_flying) { SayHere("HOVERING"); } }
        }
        else
        {
            PadRules.Step(ref _flyVel, ref _flyYawV, wantP, wantY, rate, dt);
        }

        // Activity means a speed above 0.03 m/s, a yaw rate above 0.05 deg/s, a wanted speed above
        // 0.1 m/s, or any wanted yaw; the vector tests compare squared values.
        var active = _flyVel.sqrMagnitude > 0.0009f || Mathf.Abs(_flyYawV) > 0.05f || wantP.sqrMagnitude > 0.01f || wantY != 0f;
        if (active) { _quietFor = 0f; FlyBegin(); }
        else if (_flying)
        {
            // Flight ends only after more than one second of unbroken quiet, and any activity
            // resets the timer, so brief pauses in input keep it going.
            _quietFor += dt;
            if (_quietFor > 1f) { FlyEnd(); }
        }
        // With _landAfterFly set, landing is pressed on the first quiet step, after FlyEnd, and
        // the step returns before the hull is moved.
        if (_landAfterFly && !active) { _landAfterFly = false; FlyEnd(); PressLand(); return; }
        if (!_flying) { return; }

        // The position is advanced from Sim.Pos, not from Hull, and Sim.ManualStep gets the same
        // point and velocity. For example, _flyVel (0,0,5) and _flyYawV 30 over dt 0.02 give a 0.1
        // m move and a 0.6 degree turn.
        var next = Sim.Pos + _flyVel * dt;
        // The yaw is multiplied on the left, so it turns about world up whatever the hull's pitch
        // or roll.
        var rot = Quaternion.AngleAxis(_flyYawV * dt, Vector3.up) * Hull.rotation;
        Hull.MovePosition(next);
        Hull.MoveRotation(rot);
        Aim(next, rot);
        Sim.ManualStep(next, _flyVel);
        Sample();
    }

    /// <summary>
    /// The magnitude is rounded to hundredths before the sign is chosen, so -0.004 gives "+0.00",
    /// never "-0.00", and -1.236 gives "-1.24".
    /// </summary>
    private static string Sg(float v) { var a = Mathf.Round(Mathf.Abs(v) * 100f) / 100f; return ((v < 0f) && (a > 0f) ? "-" : "+") + a.ToString("0.00"); }
    /// <summary>
    /// The first match wins: tower run, manual flight, pending land, pending launch, parked, then
    /// the Sim phase. Any phase other than Hold and Climb shows as AUTO LAND.
    /// </summary>
    private string StateWord() { if (_run != Run.None) { return "TOWER"; } if (_flying) { return "MANUAL"; } if (_pending == Go.Land) { return "CLOSING"; } if (_pending == Go.Launch) { return "COUNTDOWN"; } if (Parked) { return "LAUNCH FIRST"; } return Sim.Phase == ShipPhase.Hold ? "HOLDING" : (Sim.Phase == ShipPhase.Climb ? "CLIMBING" : "AUTO LAND"); }

    private void FlyWatch()
    {
        // Mode and speed announcements fire only when the _a "Fly" flag or RateNow changes. A
        // _rateSaid below zero only records the first rate without announcing it.
        var fly = _a.GetBool("Fly");
        var rate = RateNow;
        if (fly != _flySaid)
        {
            _flySaid = fly;
            SayHere(fly ? "FLY MODE" : "AIM MODE");
            SpeakHere(fly ? "ship_fly_mode" : "ship_aim_mode", false);
        }
        if (rate != _rateSaid)
        {
            if (_rateSaid >= 0) { SayHere($"SPEED {PadRules.SpeedNames[rate]} {TopSpeed:F0} M/S"); }
            _rateSaid = rate;
        }
        if (!fly) { _padLine = _speedLine = ""; return; }

        var bits = PadFlyBits(out _);
        _padLine = "PAD " + PadWords(bits);
        _speedLine = $"{_flyVel.magnitude:F1}/{TopSpeed:F0} M/S {StateWord()}";
        var busy = bits != 0 || _flying;
        // The log line repeats every second while pad bits are set or the ship flies, and every
        // five seconds otherwise.
        if (Time.time < _nextFlyLog) { return; }
        _nextFlyLog = Time.time + (busy ? 1f : 5f);
        // A non-negative CarryOff is reported as the carried feet offset; otherwise _cWhyNot is
        // added, but only while flying.
        MelonLogger.Msg($"[StationShip] FLY: {StateWord()}, pad keys {PadWords(bits)}{(_padBrake ? ", braking" : "")}, wants {_flyWant.magnitude:F1} m/s, going {_flyVel.magnitude:F1} m/s, turning {_flyYawV:F1} deg/s, speed {PadRules.SpeedNames[rate]} {TopSpeed:F0} m/s, height {_lastAlt:F0} m{(CarryOff >= 0f ? $", carried: feet {CarryOff:F1} cm from where they stood" : (_flying ? ", not carried: " + _cWhyNot : ""))}");
    }

    private void AimSpeed()
    {
        // In fly mode AimRS and AimFS are forced to zero; otherwise they copy AimRV and AimFV.
        var z = _a.GetBool("Fly") ? 0f : 1f;
        _a.SetFloat("AimRS", _a.GetFloat("AimRV") * z);
        _a.SetFloat("AimFS", _a.GetFloat("AimFV") * z);
    }

    private void CameraBeat()
    {
        // While _lit is inactive, drawTop and drawPip stay false, so all three cameras end up
        // disabled.
        var on = _lit.activeInHierarchy;
        var drawTop = false;
        var drawPip = false;
        if (on) { PoseCamera(); }
        if (on)
        {
            var u = Time.unscaledTime;
            // At most one camera group renders a frame: the top camera at up to 30 Hz, and the
            // picture-in-picture at up to 15 Hz only in frames the top skipped. Max with u sets
            // the next time to now after a stall, so a 2 s hitch gives one immediate draw rather
            // than sixty catch-up draws.
            if (u >= _nextTop) { _nextTop = Mathf.Max(_nextTop + (1f / 30f), u); drawTop = true; }
            else if (u >= _nextPip) { _nextPip = Mathf.Max(_nextPip + (1f / 15f), u); drawPip = true; }
        }
        if (_camTop.enabled != drawTop) { _camTop.enabled = drawTop; }
        var pip = _a.GetInteger("Pip");
        // While _podCamLive is set, neither picture-in-picture camera draws. A "Pip" value of 1
        // picks the chase camera, and any other value picks the target camera.
        if (_podCamLive) { drawPip = false; }
        var target = drawPip && pip != 1;
        var chase = drawPip && pip == 1;
        if (_camTgt.enabled != target) { _camTgt.enabled = target; }
        if (_camChase.enabled != chase) { _camChase.enabled = chase; }
    }

    private void PcSetup()
    {
        // Any exception leaves _pcRoot null, which keeps PcStep idle; materials already recorded
        // in _pcRestore are still put back by PcDispose.
        try
        {
            // Takes the first transform named GamingPc anywhere under Root, inactive ones
            // included.
            foreach (var x in Root.GetComponentsInChildren<Transform>(true))
            {
                if (x.name == "GamingPc") { _pcRoot = x; break; }
            }
            if (_pcRoot == null) { MelonLogger.Msg("[StationShip] no gaming PC on this ship (a pack older than 1.6.2c)"); return; }

            foreach (var m in World.Deep(_pcRoot, "PcRgb").GetComponentsInChildren<MeshRenderer>(true))
            {
                // Reading material makes a per-renderer copy, so the sharedMaterial is saved first
                // for PcDispose; the colours set later touch only the copies.
                _pcRestore.Add((m, m.sharedMaterial));
                _pcRgb.Add(m.material);
            }
            foreach (var t in _pcRoot.GetComponentsInChildren<Transform>(true))
            {
                // Every transform named Blades counts as a fan, at any depth.
                if (t.name == "Blades") { _pcFans.Add(t); }
            }

            _pcStatus = new Canvas(World.Deep(_pcRoot, "ModOverlay_PcStatus"), 72, 240, true);
            _pcMon = new Canvas(World.Deep(_pcRoot, "ModOverlay_PcMonitor"), 320, 180, true);
            _pcMonT = World.Deep(_pcRoot, "PcMonitor");
            _pcVidR = World.Deep(_pcRoot, "PcMonitorVideo").GetComponent<MeshRenderer>();
            _pcVidR.enabled = false;

            _pcLiveR = World.Deep(_pcRoot, "PcMonitorLive").GetComponent<MeshRenderer>();
            _pcLiveR.enabled = false;
            // Only the live screen's material is copied and recorded; the movie renderer keeps its
            // own.
            _pcRestore.Add((_pcLiveR, _pcLiveR.sharedMaterial));
            _pcLiveMat = _pcLiveR.material;

            MelonLogger.Msg($"[StationShip] gaming PC ready: {_pcRgb.Count} RGB parts, {_pcFans.Count} fans, monitor and status screen");
        }
        catch (Exception e) { _pcRoot = null; MelonLogger.Warning("[StationShip] gaming PC not found or incomplete: " + e.Message); }
    }

    private void PcDispose()
    {
        // Canvases go first. Then each recorded renderer gets its original material back and the
        // copy in its place is destroyed, with errors ignored per renderer so one destroyed object
        // does not stop the rest.
        _pcStatus?.Dispose();
        _pcMon?.Dispose();
        _pcStatus = _pcMon = null;
        foreach (var (r, orig) in _pcRestore)
        {
            try { if (r != null) { var ours = r.sharedMaterial; r.sharedMaterial = orig; if (ours != null && ours != orig) { UnityEngine.Object.Destroy(ours); } } } catch { }
        }
        // Clearing the lists lets PcSetup run again without duplicates.
        _pcRestore.Clear();
        _pcRgb.Clear();
        _pcFans.Clear();
        try
        {
            if (_pcVidR != null) { _pcVidR.enabled = false; }
            if (_pcLiveR != null) { _pcLiveR.enabled = false; }
        }
        catch { }
        _pcRoot = null;
    }

    /// <summary>
    /// A missing PcMonitor preference counts as 0, so no movie is wanted.
    /// </summary>
    private bool PcWantsMovie => _pcVidR != null && PcScreen.Mode == PcScreen.Kind.Off && (StationMod.PrefPcMonitor?.Value ?? 0) == 1;

    private float PcMovieDist(Transform head)
    {
        // Returns a squared distance, or float.MaxValue when there is no head or no movie is
        // wanted.
        if (head == null || !PcWantsMovie) { return float.MaxValue; }
        return (head.position - _pcMonT.position).sqrMagnitude;
    }

    private Vector3 PcMonitorPos => _pcMonT != null ? _pcMonT.position : Hull.position;

    private void PcVideo(bool on) => _pcMovieOn = on;

    private void PcStep()
    {
        if (_pcRoot == null) { return; }
        var head = BoneLib.Player.Head;
        // Beyond 30 m (900 squared), both screens are hidden and nothing else is animated or
        // drawn.
        var near = head != null && (head.position - _pcRoot.position).sqrMagnitude <= 30f * 30f;
        if (!near)
        {
            if (_pcLiveR.enabled) { _pcLiveR.enabled = false; }
            if (_pcVidR.enabled) { _pcVidR.enabled = false; }
            return;
        }

        var busy = _flying || Sim.Moving || _run != Run.None;
        // Fan speed eases toward 1400 deg/s while flying, moving or in a tower run, and toward 700
        // otherwise, at 400 per second, so going from 700 to 1400 takes 1.75 s.
        _pcFanSpin = Mathf.MoveTowards(_pcFanSpin, busy ? 1400f : 700f, 400f * Time.deltaTime);
        foreach (var f in _pcFans) { if (f != null) { f.localRotation *= Quaternion.Euler(0f, 0f, _pcFanSpin * Time.deltaTime); } }

        if (Time.time >= _pcNextRgb)
        {
            _pcNextRgb = Time.time + 0.05f;
            // Part i takes light slot i % 8 and a clock offset of 0.05 s per index, so parts 0 and
            // 8 share a slot but not a phase.
            for (var i = 0; i < _pcRgb.Count; i++) { _pcRgb[i].SetColor("_BaseColor", SpeakerLight.At(_lightMode, i % 8, _lightClock + (i * 0.05f), _lightLevel, _lightFlash, _lightColor)); }
        }

        var why = "";
        // A live frame wins over the movie. why explains an empty monitor: either a PcScreen
        // problem, or a movie wanted but not started with PcVideo.
        var live = PcScreen.Mode != PcScreen.Kind.Off ? PcScreen.Frame() : null;
        var haveLive = live != null;
        var movieOn = !haveLive && PcWantsMovie && _pcMovieOn;
        if (PcScreen.Mode != PcScreen.Kind.Off && !haveLive && PcScreen.Problem.Length > 0) { why = "PC SCREEN UNAVAILABLE"; }
        else if (!haveLive && PcWantsMovie && !_pcMovieOn) { why = "NO MOVIE - BONEMENU > MOVIES"; }

        // The texture is set under both _BaseMap and _MainTex, and only when the frame object has
        // changed.
        if (haveLive && _pcLiveMat.mainTexture != live) { _pcLiveMat.SetTexture("_BaseMap", live); _pcLiveMat.SetTexture("_MainTex", live); _pcLiveMat.SetColor("_BaseColor", Color.white); }
        if (_pcLiveR.enabled != haveLive) { _pcLiveR.enabled = haveLive; }
        if (_pcVidR.enabled != movieOn) { _pcVidR.enabled = movieOn; }
        // The drawn desktop quad is shown exactly when neither a live frame nor the movie shows.
        if (_pcMon.Quad.activeSelf == (haveLive || movieOn)) { _pcMon.Quad.SetActive(!(haveLive || movieOn)); }
        var shows = haveLive ? "PC SCREEN" : (movieOn ? "MOVIE" : "DESKTOP" + (why.Length > 0 ? " (" + why + ")" : ""));
        if (shows != _pcShownWas) { _pcShownWas = shows; MelonLogger.Msg("[StationShip] gaming PC monitor: " + shows); }

        if (Time.time < _pcNextDraw) { return; }
        _pcNextDraw = Time.time + 0.25f;
        var d = System.DateTime.Now;
        var st = StateWordShort();
        var t = Time.time;
        // The cpu and gpu figures are made up from a slow sine plus fixed offsets; busy with a
        // live frame, cpu ranges from 62 to 74.
        var cpu = (41f + (6f * Mathf.Sin(t * 0.23f))) + (busy ? 18f : 0f) + (haveLive ? 9f : 0f);
        var gpu = (47f + (7f * Mathf.Sin((t * 0.17f) + 1f))) + (busy ? 16f : 0f) + ((movieOn || haveLive) ? 12f : 0f);
        // The fan figure is _pcFanSpin times 2.1, which gives 1470 at the idle 700. The light mode
        // is clamped to 0..3 before it indexes Modes.
        PcPanels.DrawStatus(_pcStatus.Page, d.ToString("HH:mm"), d.ToString("MMM d yyyy").ToUpperInvariant(), cpu, gpu, Mathf.RoundToInt(_pcFanSpin * 2.1f), st, _lastAlt, SpeakerLight.Modes[Mathf.Clamp(_lightMode, 0, 3)].Replace(" TO MUSIC", ""), t);
        _pcStatus.Show();
        if (_pcMon.Quad.activeSelf)
        {
            // The label is "PC " plus PcScreen.Word while a PC screen mode is on; otherwise it is
            // MOVIE or STATUS, chosen by the preference.
            PcPanels.DrawDesktop(_pcMon.Page, d.ToString("HH:mm"), st, _lastAlt, _flying ? _flyVel.magnitude : Sim.Vel.magnitude, why, PcScreen.Mode != PcScreen.Kind.Off ? "PC " + PcScreen.Word : ((StationMod.PrefPcMonitor?.Value ?? 0) == 1 ? "MOVIE" : "STATUS"), t);
            _pcMon.Show();
        }
    }

    /// <summary>
    /// Unlike StateWord, this has no closing or countdown states, says PARKED for a parked ship,
    /// and says LANDING for any other phase.
    /// </summary>
    private string StateWordShort() => _run != Run.None ? "TOWER" : (_flying ? "MANUAL" : (Parked ? "PARKED" : (Sim.Phase == ShipPhase.Hold ? "HOLDING" : (Sim.Phase == ShipPhase.Climb ? "CLIMBING" : "LANDING"))));
}
