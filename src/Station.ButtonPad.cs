/*
 * Runs the ship's button pad and its escape pod. PadPress handles a key touch: one-shot keys act
 * at once, and held keys start a hold gate. PadStep runs each frame to step and release those
 * gates, move the caps, recolour the lights, drive the aim floats and redraw the pad screen. The
 * animator's "Fly" bool decides whether each key is a fly control or an aim control. For the pod,
 * PodSetup finds its parts and starts it docked. PodPress handles requests, only the boss's PodRun
 * advances phases by time since _podAt, and PodGo is the one place a phase is entered and shared.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BoneLib;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Interaction;
using MelonLoader;
using UnityEngine;
using Il2CppInterop.Runtime;
using BN = BoneLib.BoneMenu;

namespace StationShip;

internal sealed partial class Station : INetThing
{
    /// <summary>
    /// Every path returns false. A key already held in the same mode is ignored, so a repeated
    /// touch does not restart its gate. Fly keys 8/9 and all aim keys except 0-5 act once and
    /// return here. Only the keys that reach pk.G.Press stay held.
    /// </summary>
    public bool PadPress(ButtonGate.Entry e)
    {
        PadKey pk = PadOf(e);
        if (pk == null) return false;
        bool fly = _a.GetBool("Fly");
        if (pk.Held && pk.HeldFly == fly) return false;
        // The click plays whenever PadHoldKey returns false, and it always plays for key 10 in fly
        // mode.
        if (!PadHoldKey(pk.K, fly) || (fly && pk.K == 10)) Sound(_padSnd);
        if (fly)
        {
            // Without access, no fly key works, not even the speed keys.
            if (!MyAccess) { KeyDeniedHere("the button pad"); PadSay("LOCKED", "ENTER CODE ON A KEYPAD"); return false; }
            if (pk.K == 8 || pk.K == 9)
            {
                // Speed keys only change the step. Nothing is held, so they never set a bit in
                // PadFlyBits.
                PadSpeedStep += pk.K == 9 ? 1 : -1;
                PadSay("SPEED " + PadRules.SpeedNames[PadSpeedStep], $"{PadRules.Top(StationMod.PrefFlySpeed.Value, PadSpeedStep):F1} M/S");
                MelonLogger.Msg($"[StationShip] PAD: speed {PadRules.SpeedNames[PadSpeedStep]} {PadRules.Top(StationMod.PrefFlySpeed.Value, PadSpeedStep):F1} m/s");
                return false;
            }
            // Key 10 passes stop = true, so a parked ship reads "LANDED" instead of "LAUNCH
            // FIRST".
            string refuse = PadWhyNot(pk.K == 10);
            if (refuse != null)
            {
                PadSay(refuse, pk.K == 10 ? "" : "ARROWS FLY IN THE AIR");
                MelonLogger.Msg($"[StationShip] PAD: {PadRules.FlyWords[pk.K][0]} refused: {refuse}");
                return false;
            }
        }
        else
        {
            switch (pk.K)
            {
                case 4: case 5:
                    // Zoom moves one level on the press. PadStep then repeats it every ZoomRepeat
                    // seconds while the key stays down.
                    PadZoom(pk.K == 4);
                    pk.NextRepeat = Time.time + ZoomRepeat;
                    break;
                case 6:
                    Send("Send_SwLIGHT"); PadSay("LIGHT", "SEARCHLIGHT ON / OFF"); return false;
                case 7:
                    // Key 7 has no aim action and is not held.
                    return false;
                case 8: case 9:
                    PadAimStep += pk.K == 9 ? 1 : -1;
                    PadSay("AIM SPEED", PadRules.AimNames[PadAimStep]); return false;
                case 10:
                    Send("Send_SwLOCK"); PadSay("LOCK TARGET", ""); return false;
            }
        }
        // The mode and hand are stored at press time. PadStep releases the key if the mode later
        // differs, and it measures distance from the fingertip of this hand.
        pk.G.Press(Time.time);
        pk.HeldFly = fly;
        pk.HeldLeft = e.LeftHand;
        // Fly keys 6 and 7 log a second word from FlyWords; all other keys log one.
        MelonLogger.Msg($"[StationShip] PAD: {(fly ? PadRules.FlyWords[pk.K][0] + (pk.K == 6 || pk.K == 7 ? " " + PadRules.FlyWords[pk.K][1] : "") : PadRules.AimWords[pk.K][0])} held");
        return false;
    }

    // why this control will not run right now, or null when it will
    private string PadWhyNot(bool stop)
    {
        // The checks run in this order and the first match wins. A tower run outranks a countdown,
        // parking, climbing or landing.
        if (_run != Run.None) return "TOWER LAUNCH";
        if (_pending == Go.Launch) return "LAUNCH COUNTDOWN";
        if (Parked) return stop ? "LANDED" : "LAUNCH FIRST";
        if (Sim.Phase == ShipPhase.Climb) return "CLIMBING - WAIT";
        if (_landAfterFly) return "LANDING";
        return null;
    }

    /// <summary>
    /// PadScreen shows this message instead of its normal lines until _padMsgUntil passes.
    /// </summary>
    private void PadSay(string line1, string line2, float secs = 2.2f) { _padMsg = line1; _padMsg2 = line2; _padMsgUntil = Time.time + secs; }
    private void PadZoom(bool inward)
    {
        // The level is clamped to the ZoomWords range. At an end the level stays put, nothing is
        // sent, and the second line names the limit. With 4 words and z = 3, an inward press gives
        // n = 3 and shows "ALL THE WAY IN".
        int z = _a.GetInteger("Zoom");
        int n = Mathf.Clamp(z + (inward ? 1 : -1), 0, ZoomWords.Length - 1);
        if (n != z) Send(inward ? "Send_ZOOM" + n : "Send_ZOOM" + n);
        PadSay("ZOOM " + ZoomWords[n], n == z ? (n == 0 ? "ALL THE WAY OUT" : "ALL THE WAY IN") : "");
    }

    private int PadFlyBits(out int step)
    {
        // Local bits count only fly-mode holds made in fly mode. Remote bits count only while a
        // far pilot is flying.
        int hand = 0;
        if (_padKeys != null && _a.GetBool("Fly"))
            foreach (PadKey k in _padKeys) if (k.Held && k.HeldFly) hand |= 1 << k.K;
        int far = FarPilot && _farFly ? _farBits : 0;
        // The local speed step wins whenever a local key is down or the remote has nothing
        // pressed. For example, hand = 0 and far = 0b1000 uses _farStep.
        step = hand != 0 || far == 0 ? PadSpeedStep : _farStep;
        return hand | far;
    }

    private int PadStepNow { get { PadFlyBits(out int s); return s; } }

    /// <summary>
    /// Joins the names of the set bits in key order, for example bits 0b101 gives
    /// Keys[0]+"+"+Keys[2]. Bits past Keys.Length are dropped.
    /// </summary>
    private static string PadWords(int bits)
    {
        if (bits == 0) return "none";
        var w = new System.Collections.Generic.List<string>();
        for (int k = 0; k < PadRules.Keys.Length; k++) if ((bits & (1 << k)) != 0) w.Add(PadRules.Keys[k]);
        return string.Join("+", w);
    }

    private void PadStep()
    {
        if (_padKeys == null) return;
        bool fly = _a.GetBool("Fly");
        // The faces are only swapped when the mode changes, not every frame.
        if (fly != _padFlyShown)
        {
            _padFlyShown = fly;
            foreach (PadKey k in _padKeys) { k.Fly.SetActive(fly); k.Aim.SetActive(!fly); }
        }

        bool tips = Fingertip.Tips(out Vector3 lt, out Vector3 rt);
        int bits = 0;
        foreach (PadKey pk in _padKeys)
        {
            if (pk.Held)
            {
                // With no fingertips found, the distance is infinite. The gate then gets a
                // distance it cannot be within.
                float cap = tips ? Fingertip.ToCap(pk.E, pk.HeldLeft ? lt : rt) : float.PositiveInfinity;
                // A mode change since the press, or disposal, releases at once without stepping
                // the gate.
                if (pk.HeldFly != fly || Disposed) pk.G.Release();
                else pk.G.Step(cap, Time.time);
                // Held can turn false during this step, so the release is logged on the frame it
                // happens.
                if (!pk.Held)
                    MelonLogger.Msg($"[StationShip] PAD: {PadRules.Keys[pk.K]} let go after {Time.time - pk.Since:F1} s (tip went up to {pk.G.Worst * 100f:F1} cm away; the longest it was off without letting go: {pk.G.LongestOff * 1000f:F0} ms)");
                else if (!fly && (pk.K == 4 || pk.K == 5) && Time.time >= pk.NextRepeat)
                { pk.NextRepeat = Time.time + ZoomRepeat; PadZoom(pk.K == 4); }
            }
            // Bits are taken after stepping, so a key let go this frame is already out of
            // _padBits.
            if (pk.Held) bits |= 1 << pk.K;
            // A held cap sits 0.006 local units forward of its home position.
            Vector3 want = pk.Held ? pk.CapHome + Vector3.forward * 0.006f : pk.CapHome;
            if (pk.Cap.localPosition != want) pk.Cap.localPosition = want;
            // Key 10 uses its own pair of colours. Materials are written only when the colour
            // differs.
            Color lit = pk.Held ? (pk.K == 10 ? PadBigOn : PadOn) : (pk.K == 10 ? PadBigLit : PadLit);
            foreach (Material m in pk.Lit)
                if (m.GetColor("_BaseColor") != lit) m.SetColor("_BaseColor", lit);
        }
        _padBits = bits;
        bool heldL = false, heldR = false;
        // Each held key marks the hand that pressed it, and PadIgnore gets one flag per hand.
        foreach (PadKey k in _padKeys) if (k.Held) { if (k.HeldLeft) heldL = true; else heldR = true; }
        PadIgnore(heldL, heldR);
        PadAim(fly, bits);

        // In fly mode the hub lights while flying or while any fly bit is set. In aim mode it
        // lights only for keys 0-3 (mask 15).
        Color hub = (fly ? _flying || PadRules.Any(bits) : (bits & 15) != 0)
                        ? new Color(0.5f, 2.2f, 1.2f) : new Color(0.3f, 0.85f, 1.4f) * 0.6f;
        if (_padHub.GetColor("_BaseColor") != hub) _padHub.SetColor("_BaseColor", hub);
        PadRgbStep(fly);
        PadScreen(fly);
    }

    private void PadAim(bool fly, int bits)
    {
        float rate = 0f, fwd = 0f;
        if (!fly)
        {
            float worst = float.MaxValue;
            // This takes the shortest hold time among the held direction keys, so AimRate sees the
            // most recently pressed one.
            foreach (PadKey k in _padKeys) if (k.Held && k.K <= 3) worst = Mathf.Min(worst, Time.time - k.Since);
            // worst is only used here, where at least one key 0-3 is held, so it is never left at
            // MaxValue when used.
            if ((bits & 15) != 0)
            {
                float sp = PadRules.AimRate(PadAimStep, worst);
                Vector3 m = PadRules.Move(bits);
                rate = m.x * sp; fwd = m.z * sp;
            }
            else if (Boss && FarPilot && !_farFly && (_farBits & 15) != 0)
            {
                float sp = PadRules.AimK[_farAimStep];
                Vector3 m = PadRules.Move(_farBits);
                rate = m.x * sp; fwd = m.z * sp;
            }
        }
        // Both floats fall to zero when no key drives them, including in fly mode. They are
        // written only when they change.
        if (_a.GetFloat("AimRV") != rate) _a.SetFloat("AimRV", rate);
        if (_a.GetFloat("AimFV") != fwd) _a.SetFloat("AimFV", fwd);
    }

    private void PadRgbStep(bool fly)
    {
        if (_padRgb.Count == 0) return;
        // t advances a quarter cycle per second, so each sine wave takes 4 s. Each light lags the
        // one before by 0.07 of a cycle.
        float t = Time.time * 0.25f;
        for (int i = 0; i < _padRgb.Count; i++)
        {
            float phase = i * 0.07f;
            // Fly hue swings between 0.24 and 0.52, aim hue between 0.01 and 0.11. Repeat keeps
            // negative values inside 0..1.
            float hue = fly
                ? 0.38f + 0.14f * Mathf.Sin((t + phase) * 6.283f)
                : 0.06f + 0.05f * Mathf.Sin((t + phase) * 6.283f);
            Color c = Color.HSVToRGB(Mathf.Repeat(hue, 1f), 0.85f, 1f) * 1.5f;
            _padRgb[i].SetColor("_BaseColor", c);
        }
    }

    private void PadScreen(bool fly)
    {
        // The screen is rebuilt at most about every 0.15 s.
        if (Time.time < _padNextDraw) return;
        _padNextDraw = Time.time + 0.15f;
        // Drawing is skipped when the head is more than 12 m from the screen (144 is 12 squared),
        // or when there is no head.
        if (Player.Head == null || (Player.Head.position - _padScreen.Quad.transform.position).sqrMagnitude > 144f) return;
        string line1, line2, line3; Color32 col;
        // A pending PadSay message outranks both modes. It is red only for "LOCKED".
        if (Time.time < _padMsgUntil) { line1 = _padMsg; line2 = _padMsg2; line3 = ""; col = _padMsg == "LOCKED" ? PadRed : PadAmber; }
        else if (fly)
        {
            col = PadGreen; line1 = "FLY MODE";
            line2 = $"SPEED {PadRules.SpeedNames[PadSpeedStep]} {PadRules.Top(StationMod.PrefFlySpeed.Value, PadSpeedStep):F1} M/S";
            // A refusal reason, checked as a fly key rather than stop, replaces the live speed and
            // altitude line.
            line3 = PadWhyNot(false) ?? $"NOW {_flyVel.magnitude:F1} M/S  ALT {_lastAlt:F0} M" + (_padBrake ? "  STOP" : "");
        }
        else
        {
            col = PadAmber; line1 = "AIM MODE";
            line2 = "AIM SPEED " + PadRules.AimNames[PadAimStep];
            line3 = "ZOOM " + ZoomWords[Mathf.Clamp(_a.GetInteger("Zoom"), 0, ZoomWords.Length - 1)] + "   FLY / AIM: CONSOLE";
        }
        string key = line1 + "|" + line2 + "|" + line3;
        // The three lines are joined as a key, and the page is only cleared and redrawn when that
        // key changes.
        if (key == _padDrawn) return;
        _padDrawn = key;
        PixelPage pg = _padScreen.Page;
        _padScreen.Clear();
        pg.TextMid(line1, _padScreen.W / 2, 34, col, 2);
        if (line2.Length > 0) pg.TextMid(line2, _padScreen.W / 2, 18, PadWhite, 1);
        if (line3.Length > 0) pg.TextMid(line3, _padScreen.W / 2, 9, PadCyan, 1);
        _padScreen.Show();
    }
    // -------- escape pod --------

    // seconds since launch, or since the pod came back
    private float PodT => Time.time - _podAt;

    // the pod holds the door while docked, or once it is 2.8 s into docking again
    private bool PodHoldsDoor => _pod != null && (_podPhase == PodPhase.Docked || (_podPhase == PodPhase.Redock && PodT > 2.8f));
    /// <summary>
    /// The pod counts as on the door in every phase except Away and Landed.
    /// </summary>
    private bool PodOnDoor => _pod != null && _podPhase != PodPhase.Away && _podPhase != PodPhase.Landed;

    // the boss is with the pod: strapped, in the seat, or in the tunnel while it is out
    private bool PodHolds => _pod != null && (_podStrapped != null || MeInPod() || (_podTunnel > 0.9f && MeInTunnel()));
    private bool PodFlying => _podPhase == PodPhase.Sealing || _podPhase == PodPhase.Away || _podPhase == PodPhase.Return;

    // the boss's feet inside the tunnel's box
    private bool MeInTunnel()
    {
        RigManager r = Player.RigManager;
        if (r == null || r.physicsRig == null) return false;
        // The feet are checked in hull space against a box: x from -6.5 to AirOutBackX, y from
        // -2.6 to 0.7, z from -0.65 to 1.35.
        Vector3 lp = HullT.InverseTransformPoint(r.physicsRig.rbFeet.position);
        return lp.x > -6.5f && lp.x < AirOutBackX && lp.y > -2.6f && lp.y < 0.7f && lp.z > -0.65f && lp.z < 1.35f;
    }

    private bool PodCapsHeld => _podCapsHeld;

    private void PodSetup()
    {
        // Returns null instead of throwing when a part is absent, so optional parts simply stay
        // empty.
        GameObject Obj(Transform parent, string name)
        {
            Transform found = World.Deep(parent, name);
            return found != null ? found.gameObject : null;
        }

        try
        {
            Transform pod = World.Deep(Root, "EscapePod");
            // With no pod at all, setup returns early and _pod keeps its value.
            if (pod == null) { MelonLogger.Msg("[StationShip] no escape pod on this ship (a pack older than 1.2.0)"); return; }
            Transform tunnel = World.Deep(Root, "Airlock");
            PodParts p = new PodParts
            {
                Pod = pod,
                Body = pod.GetComponent<Rigidbody>(),
                Dock = World.Deep(HullT, "PodDock"),
                Hatch = World.Deep(pod, "PodHatchPivot"),
                Chute = World.Deep(pod, "PodChutePivot"),
                Tunnel = World.Deep(HullT, "AirTunnelPivot"),
                Flames = Obj(pod, "PodFlames"),
                Hiss = Obj(pod, "PodHiss"),
                Thrust = Obj(pod, "PodThrust"),
                Pop = Obj(pod, "PodPop"),
                Thud = Obj(pod, "PodThud"),
                HatchMove = Obj(pod, "PodHatchMove"),
                TunnelMove = Obj(tunnel, "PodTunnelMove"),
                Clamps = Obj(tunnel, "PodClamps"),
                Seats = pod.GetComponentsInChildren<Seat>(true),
            };
            // Missing required parts throw into the catch below, which leaves _pod null. Chute is
            // read on the next line, so it must exist too.
            if (p.Body == null || p.Dock == null || p.Hatch == null || p.Tunnel == null) throw new Exception("pod parts missing");
            p.ChuteScale = p.Chute.localScale;
            p.Collar = World.Deep(HullT, "AirCollarPivot");

            // every loose part but the covers
            var loose = new System.Collections.Generic.List<Rigidbody>();
            // Loose parts are every pod rigidbody except the body and anything whose name starts
            // with "Cover_".
            foreach (Rigidbody r in pod.GetComponentsInChildren<Rigidbody>(true))
                if (r != p.Body && !r.name.StartsWith("Cover_")) loose.Add(r);
            p.Cover = World.Deep(pod, "Cover_PODLAUNCH");
            if (p.Cover != null) p.CoverHome = p.Cover.localRotation;
            p.Loose = loose.ToArray();

            // every part but the body, covers flagged
            var held = new System.Collections.Generic.List<HeldPart>();
            // Each part's home local pose and its original interpolation are recorded at setup
            // time.
            foreach (Rigidbody r in pod.GetComponentsInChildren<Rigidbody>(true))
                if (r != p.Body) held.Add(new HeldPart { B = r, T = r.transform, Lp = r.transform.localPosition,
                    Lr = r.transform.localRotation, Cover = r.name.StartsWith("Cover_"), Was = r.interpolation });
            p.Held = held.ToArray();

            // the button contact triggers
            var contacts = new System.Collections.Generic.List<Collider>();
            foreach (Collider c in pod.GetComponentsInChildren<Collider>(true))
                if (c.isTrigger && c.name == "Contact") contacts.Add(c);
            p.Contacts = contacts.ToArray();
            // Cleared here so a fresh pod starts with its caps free.
            _podCapsHeld = false;

            // every non-trigger collider in the pod, loose parts included
            var solid = new System.Collections.Generic.List<Collider>();
            foreach (Collider c in pod.GetComponentsInChildren<Collider>(true))
                if (!c.isTrigger) solid.Add(c);
            p.Solid = solid.ToArray();

            // each seat is moved so its anchor sits on its parent pivot
            foreach (Seat s in p.Seats)
            {
                // Each seat moves by the offset from its butt target to its parent's position. The
                // first failure warns and stops lining up the remaining seats.
                try
                {
                    Transform pv = s.transform.parent;
                    s.transform.position += pv.position - s.buttTargetInWorld;
                }
                catch (Exception ex) { MelonLogger.Warning("[StationShip] pod seat line-up: " + ex.Message); break; }
            }

            Transform panel = World.Deep(pod, "ModOverlay_PodPanel");
            if (panel != null) p.Panel = new Canvas(panel, 160, 36, true);
            Transform sign = World.Deep(Root, "ModOverlay_PodSign");
            if (sign != null) p.Sign = new Canvas(sign, 188, 40, true);

            // the camera, its three views, its name overlay, the panel lights
            foreach (Camera c in pod.GetComponentsInChildren<Camera>(true)) if (c.name == "PodCam") p.Cam = c;
            // Mount index 0 is Down, 1 is Front, 2 is Rear.
            for (int i = 0; i < 3; i++)
                p.Mounts[i] = World.Deep(pod, "PodCam" + (i == 0 ? "Down" : i == 1 ? "Front" : "Rear"));
            Transform camNm = World.Deep(pod, "ModOverlay_PodCam");
            if (camNm != null) p.CamName = new Canvas(camNm, 48, 22, true);
            if (p.Cam != null) p.Cam.enabled = false;
            Transform rgb = World.Deep(pod, "PodRgb");
            if (rgb != null)
                foreach (MeshRenderer mr in rgb.GetComponentsInChildren<MeshRenderer>(true))
                {
                    // Reading mr.material gives a per-renderer copy. The shared original is kept
                    // in Restore so PodDispose can put it back and destroy the copy.
                    p.Restore.Add((mr, mr.sharedMaterial));
                    p.Rgb.Add(mr.material);
                }

            // As a kinematic body, the pod is not moved by physics forces.
            p.Body.isKinematic = true;
            p.Body.interpolation = RigidbodyInterpolation.Interpolate;

            // the dashboard buttons and what each sends
            foreach ((string name, string host) in new (string, string)[] {
                ("Btn_PODLAUNCH", "Send_PodLaunch"), ("Btn_PODHATCH", "Send_PodHatch"),
                ("Btn_PODRETURN", "Send_PodReturn"), ("Btn_PODRETURNOUT", "Send_PodReturnOut") })
            {
                Transform t = World.Deep(pod, name);
                // Buttons not found on this pod are skipped, not added as empty entries.
                if (t != null) _podHandButtons.Add((t, host));
            }

            // _pod is set only after every part is gathered. A later throw still reaches the catch
            // and clears it.
            _pod = p;
            // starts docked, settled at the airlock frame with the outer door held open
            _podPhase = PodPhase.Docked;
            _podAt = Time.time;
            _podHatchOpen = true;
            _podHatch = 1f;
            _podTunnel = 1f;
            _podView = 1;
            _pinOn = false;
            _airOut = 1f;
            PodPose(Time.fixedDeltaTime, true);
            PodCamPlace();
            MelonLogger.Msg($"[StationShip] escape pod docked: {p.Seats.Length} seats, tunnel out, hatch open, outer door held open, camera {(p.Cam != null ? "ready" : "MISSING (pack older than 1.3.0)")}, {p.Rgb.Count} panel lights, {p.Held.Length} caps/keys/covers, {p.Contacts.Length} button contacts");
        }
        catch (Exception ex)
        {
            _pod = null;
            MelonLogger.Warning("[StationShip] escape pod not found or incomplete, it stays docked and does nothing: " + ex.Message);
        }
    }

    private void PodDispose()
    {
        if (_pod == null) return;
        PodUnstrap();
        // let go of every part still held
        foreach (HeldPart h in _pod.Held) if (h.On && h.B != null) PodHold(h, false);
        foreach (Collider c in _pod.Contacts) if (c != null) c.enabled = true;
        _podCapsHeld = false;
        if (_pod.Cam != null) _pod.Cam.enabled = false;
        _podCamLive = false;
        _pod.Panel?.Dispose();
        _pod.Sign?.Dispose();
        _pod.CamName?.Dispose();
        foreach ((Renderer r, Material orig) in _pod.Restore)
        {
            try
            {
                if (r != null)
                {
                    Material mine = r.sharedMaterial;
                    r.sharedMaterial = orig;
                    // The copy is destroyed only when it is a different material from the
                    // original. The empty catch keeps one bad renderer from stopping the rest.
                    if (mine != null && mine != orig) UnityEngine.Object.Destroy(mine);
                }
            }
            catch { }
        }
        _pod.Restore.Clear();
        _pod.Rgb.Clear();
    }

    private bool MeInPod()
    {
        RigManager r = Player.RigManager;
        if (_pod == null || r == null || r.physicsRig == null) return false;
        Vector3 lp = _pod.Pod.InverseTransformPoint(r.physicsRig.rbFeet.position);
        // Inside means the feet are within 1.45 m of the pod's vertical axis (2.1025 is 1.45
        // squared) and between 0.4 m below and 2.6 m above its origin.
        return new Vector2(lp.x, lp.z).sqrMagnitude < 2.1025f && lp.y > -0.4f && lp.y < 2.6f;
    }

    private void PodButtons()
    {
        // Each flag is cleared as soon as it is seen, even when there is no pod or the caller is
        // not the boss, so a press is never replayed.
        if (_a.GetBool("PodLaunch")) { _a.ResetTrigger("PodLaunch"); if (_pod != null && Boss) PodPress("Launch"); }
        if (_a.GetBool("PodHatch")) { _a.ResetTrigger("PodHatch"); if (_pod != null && Boss) PodPress("Hatch"); }
        if (_a.GetBool("PodReturn")) { _a.ResetTrigger("PodReturn"); if (_pod != null && Boss) PodPress("Return"); }
    }

    private void PodPress(string what)
    {
        MelonLogger.Msg($"[StationShip] ESCAPE POD {what} pressed, phase {_podPhase}");
        if (what == "Launch")
        {
            if (_podPhase != PodPhase.Docked) { Say("ESCAPE POD: NOT DOCKED"); return; }
            // A tower refusal also keeps the refusal state up for 3 s and shares it.
            if (_run != Run.None) { Say("ESCAPE POD: NOT AVAILABLE ON THE TOWER"); _podRefusedUntil = Time.time + 3f; PodShare(true); return; }
            if (_airPhase == AirPhase.Vent || _airPhase == AirPhase.Count) { Say("ESCAPE POD: AIRLOCK CYCLING - WAIT"); return; }
            _podHatchOpen = false;
            PodGo(PodPhase.Sealing, "ESCAPE POD LAUNCHING - SEALING");
        }
        else if (what == "Hatch")
        {
            // The hatch toggles only while the pod is docked or landed.
            if (_podPhase != PodPhase.Docked && _podPhase != PodPhase.Landed) { Say("ESCAPE POD: HATCH LOCKED IN FLIGHT"); return; }
            _podHatchOpen = !_podHatchOpen;
            PodShare(true);
        }
        else if (what == "Return")
        {
            if (_podPhase == PodPhase.Return) { Say("ESCAPE POD: ALREADY RETURNING"); return; }
            if (_podPhase != PodPhase.Away && _podPhase != PodPhase.Landed) { Say("ESCAPE POD: ALREADY DOCKED"); return; }
            if (_run != Run.None) { Say("ESCAPE POD: RETURN AFTER THE TOWER RUN"); return; }
            if (_air != null && (_airPhase == AirPhase.Vent || _airPhase == AirPhase.Count)) { Say("ESCAPE POD: AIRLOCK CYCLING - WAIT"); return; }
            Vector3 pos = _pod.Body.position;
            Vector3 dock = _pod.Dock.position;
            // The return path starts from the body's current position and heading and ends at the
            // dock, using the hull's local left as the outward direction.
            _podReturn = new ReturnPath(pos, _pod.Body.rotation.eulerAngles.y, dock, HullT.TransformDirection(Vector3.left));
            _podHatchOpen = false;
            MelonLogger.Msg($"[StationShip] ESCAPE POD returning from {pos.ToString("F1")} to the dock at {dock.ToString("F1")} ({(dock - pos).magnitude:F0} m): {_podReturn.Fly:F1} s of flight, docked in {_podReturn.Total + PodRedock:F1} s");
            PodGo(PodPhase.Return, "ESCAPE POD RETURNING TO SHIP");
        }
        else if (what == "ReturnNow")
        {
            // Also allowed mid-return. It skips the rest of the flight and starts redocking at
            // once.
            if (_podPhase != PodPhase.Away && _podPhase != PodPhase.Landed && _podPhase != PodPhase.Return) { Say("ESCAPE POD: ALREADY DOCKED"); return; }
            _podHatchOpen = false;
            PodGo(PodPhase.Redock, "ESCAPE POD RETURNED - DOCKING");
        }
    }

    // phase changes come from one place so the screen and everyone else agree
    private void PodGo(PodPhase ph, string line)
    {
        // Entering at the current time restarts PodT for the new phase.
        PodEnter(ph, Time.time);
        if (line != null) Say(line);
        PodShare(true);
    }

    private void PodRun()
    {
        if (!Boss || _pod == null) return;
        // Only one branch of the chain below runs per call, so each call makes at most one phase
        // change.
        float t = PodT;
        // the release waits while the boss is strapped in or inside the pod,
        // for up to 7 s and not once pinned
        bool locked = (_podStrapped != null || MeInPod()) && !_pinOn && t < 7f;
        if (_podPhase == PodPhase.Sealing && t >= PodSep && locked)
        {
            if (!_podWaitSaid) { _podWaitSaid = true; MelonLogger.Msg("[StationShip] escape pod: release waits for the rider lock"); }
        }
        else if (_podPhase == PodPhase.Sealing && t >= PodSep)
        {
            _podWaitSaid = false;
            Vector3 dock = _pod.Dock.position;
            Vector3 v = Hull.GetPointVelocity(dock);
            Vector3 outward = HullT.TransformDirection(Vector3.left);
            float yaw = _pod.Dock.eulerAngles.y;
            // The first probe starts 2 m above the dock and reaches 1200 m down; on a miss the
            // ground is taken as 30 m below the dock.
            float gfy; float gg = GroundUnder(dock + Vector3.up * 2f, 1200f, out gfy) ? gfy : dock.y - 30f;
            // The first path only predicts where the pod would land. The ground is probed again
            // from 600 m above that point, and the path is rebuilt with the better height.
            PodPath p = new PodPath(dock, yaw, v, outward, gg);
            // look again under where it would land
            float gy2;
            if (GroundUnder(p.LandPos + Vector3.up * 600f, 1300f, out gy2)) gg = gy2;
            _podPath = new PodPath(dock, yaw, v, outward, gg);
            _podYaw = yaw;
            MelonLogger.Msg($"[StationShip] ESCAPE POD away from {dock.ToString("F1")} at {v.magnitude:F1} m/s, ground {gg:F1}: lands in {_podPath.LandAt:F1} s at {_podPath.LandPos.ToString("F1")}, chute at {_podPath.ChuteAt:F1} s");
            PodGo(PodPhase.Away, "ESCAPE POD AWAY");
        }
        else if (_podPhase == PodPhase.Away && _podPath != null && t >= _podPath.LandAt)
        {
            _podLandPos = _podPath.LandPos;
            _podLandYaw = _podYaw;
            PodGo(PodPhase.Landed, "ESCAPE POD LANDED");
        }
        else if (_podPhase == PodPhase.Landed && t >= 1.5f && !_podHatchOpen && !_podLate)
        {
            // The hatch opens by itself 1.5 s after landing. _podLate keeps this from happening
            // more than once.
            _podHatchOpen = true; _podLate = true; PodShare(true);
        }
        else if (_podPhase == PodPhase.Return && _podReturn != null && t >= _podReturn.Total)
            PodGo(PodPhase.Redock, "ESCAPE POD DOCKING");
        else if (_podPhase == PodPhase.Redock && t >= 3f && !_podHatchOpen && t < PodRedock)
        { _podHatchOpen = true; PodShare(true); }
        else if (_podPhase == PodPhase.Redock && t >= PodRedock)
            PodGo(PodPhase.Docked, "ESCAPE POD DOCKED");
    }
}
