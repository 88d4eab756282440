namespace StationShip;

using System;
using System.Collections.Generic;
using BoneLib;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.Utilities;
using Il2CppSLZ.Marrow.Zones;
using MelonLoader;
using UnityEngine;
using UnityEngine.Audio;
using Object = UnityEngine.Object;

internal sealed partial class Station : INetThing
{
    /// <summary>
    /// Host-only broadcast of the pod's phase and path. Sends every 2 s while sealing, away,
    /// redocking or returning and every 6 s otherwise; "now" skips the wait and is passed on to
    /// SendWire.
    /// </summary>
    private void PodShare(bool now = false)
    {
        // Nothing is sent without a pod, outside a lobby, from a non-boss, or before this station
        // has a nonzero Uid.
        if (_pod == null || !ArkNet.InLobby || !Boss || Uid == 0)
            return;
        if (!now && Time.time < _podNextShare)
            return;
        // Phases where the pod or its tunnel is moving get the faster 2 s keepalive so late
        // joiners catch up sooner.
        var flying = _podPhase is PodPhase.Sealing or PodPhase.Away or PodPhase.Redock or PodPhase.Return;
        _podNextShare = Time.time + (flying ? 2f : 6f);
        // Nums[0] is the time already spent in the phase, in network time; the receiver subtracts
        // it from its own host clock to rebuild the phase start.
        var t = ArkBus.NetNow - PodT;
        var nums = new List<float> { t };
        // Layout by phase: Away sends 11 numbers (t, start xyz, yaw, velocity xyz, out x and z,
        // ground), Landed sends 5, Return sends 6. Any other phase sends only t.
        if (_podPhase == PodPhase.Away && _podPath != null)
        {
            var s = _podPath.Start;
            var v = _podPath.Velocity;
            var o = _podPath.Out;
            nums.AddRange(new[] { s.x, s.y, s.z, _podPath.Yaw, v.x, v.y, v.z, o.x, o.z, _podPath.Ground });
        }
        else if (_podPhase == PodPhase.Landed)
        {
            nums.AddRange(new[] { _podLandPos.x, _podLandPos.y, _podLandPos.z, _podLandYaw });
        }
        else if (_podPhase == PodPhase.Return && _podReturn != null)
        {
            var s = _podReturn.Start;
            nums.AddRange(new[] { s.x, s.y, s.z, _podReturn.Yaw, _podReturn.Fly });
        }
        // Flags packs the phase in the low four bits and the hatch-open state in bit 16; PodIn
        // unpacks it the same way, so phase values must stay below 16.
        ArkNet.SendWire(new ArkWire
        {
            Kind = ArkKind.Event, Uid = Uid, Index = 8,
            Flags = (uint)_podPhase | (_podHatchOpen ? 16u : 0u),
            Nums = nums.ToArray(),
        }, now);
    }

    /// <summary>
    /// From the boss. Mid-flight joiners land where the math says the pod is right now.
    /// Each state re-anchors only when the new numbers differ, so the keepalive
    /// doesn't restart the countdown or snap a pod someone pushed back.
    /// </summary>
    private void PodIn(ArkWire w)
    {
        if (_pod == null || w.Nums == null || w.Nums.Length < 1)
            return;
        // Only the low four bits carry the phase; out-of-range values are clamped into the 0..5
        // range instead of rejected.
        var phase = (PodPhase)Mathf.Clamp((int)(w.Flags & 0xF), 0, 5);
        _podHatchOpen = (w.Flags & 16) != 0;
        // The length checks mirror PodShare's layouts: a short message still applies the phase and
        // hatch bit but keeps the old path.
        if (phase == PodPhase.Away && w.Nums.Length >= 11)
        {
            var s = new Vector3(w.Nums[1], w.Nums[2], w.Nums[3]);
            // Rebuilt only when the start moves more than 10 cm (0.01 squared) or the ground
            // height changes by more than 0.01, so repeated keepalives keep the same path object.
            if (_podPath == null || (_podPath.Start - s).sqrMagnitude > 0.01f ||
                Mathf.Abs(_podPath.Ground - w.Nums[10]) > 0.01f)
                _podPath = new PodPath(s, w.Nums[4],
                    new Vector3(w.Nums[5], w.Nums[6], w.Nums[7]),
                    new Vector3(w.Nums[8], 0f, w.Nums[9]), w.Nums[10]);
            // Yaw is always taken, even when the path is kept.
            _podYaw = w.Nums[4];
        }
        if (phase == PodPhase.Landed && w.Nums.Length >= 5)
        {
            _podLandPos = new Vector3(w.Nums[1], w.Nums[2], w.Nums[3]);
            _podLandYaw = w.Nums[4];
        }
        if (phase == PodPhase.Return && w.Nums.Length >= 6)
        {
            var s = new Vector3(w.Nums[1], w.Nums[2], w.Nums[3]);
            if (_podReturn == null || (_podReturn.Start - s).sqrMagnitude > 0.01f ||
                Mathf.Abs(_podReturn.Fly - w.Nums[5]) > 0.01f)
                _podReturn = new ReturnPath(s, w.Nums[4], w.Nums[5]);
        }
        // sentAt is how long ago the phase started on the host. Example: host clock 100.0, Nums[0]
        // 3.5 gives 96.5, then PodEnter gets Time.time minus 96.5. Negative values from clock skew
        // are clamped to 0.
        var sentAt = ArkBus.Core.HostNow() - w.Nums[0];
        PodEnter(phase, Time.time - Mathf.Max(0f, sentAt));
    }

    /// <summary>
    /// Places the pod body for this physics step (on the dock, on its flight path, landed
    /// or on the way back), then keeps the rider with it and animates hatch, tunnel and chute.
    /// </summary>
    private void PodPose(float dt, bool snap = false)
    {
        if (_pod == null)
            return;
        var t = PodT;
        var chute = 0f;
        var dockPos = _pod.Dock.position;
        var dockRot = _pod.Dock.rotation;
        // While the hull moves, aim at where the dock is after this step.
        if (Moving || _run != Run.No)
        {
            dockPos += Hull.GetPointVelocity(dockPos) * dt;
            // Angular velocity is in radians per second, so multiplying by Rad2Deg and dt gives
            // Euler degrees for this one step; tiny spins are skipped.
            var spin = Hull.angularVelocity * (Mathf.Rad2Deg * dt);
            if (spin.sqrMagnitude > 0.000001f)
                dockRot = Quaternion.Euler(spin) * dockRot;
        }
        Vector3 pos;
        Quaternion rot;
        switch (_podPhase)
        {
            case PodPhase.Away when _podPath != null:
                pos = _podPath.At(t, out chute);
                rot = Quaternion.Euler(0f, _podYaw, 0f);
                break;
            case PodPhase.Landed:
                pos = _podLandPos;
                rot = Quaternion.Euler(0f, _podLandYaw, 0f);
                chute = Mathf.Clamp01(1f - t / 2.5f);
                break;
            case PodPhase.Return when _podReturn != null:
                pos = _podReturn.At(t, dockPos, dockRot.eulerAngles.y, HullT.TransformDirection(Vector3.left), out var yaw, out _);
                // Once the hatch time plus the flight time has passed, the pod takes the dock's
                // rotation so it seats flush.
                rot = t >= PodHatchSecs + _podReturn.Fly ? dockRot : Quaternion.Euler(0f, yaw, 0f);
                break;
            default:
                pos = dockPos;
                rot = dockRot;
                break;
        }

        var body = _pod.Body;
        var was = body.position;
        // More than 30 m away: jump there instead of sweeping through everything.
        var jump = snap || (was - pos).sqrMagnitude > 30f * 30f;
        if (jump)
        {
            body.position = pos;
            body.rotation = rot;
            _pod.Pod.SetPositionAndRotation(pos, rot);
        }
        else
        {
            body.MovePosition(pos);
            body.MoveRotation(rot);
        }
        // Held caps are written before the rider pin, so the rider is placed against this step's
        // poses.
        PodPinParts();
        try
        {
            // After a jump the rider gets zero velocity and the new position; otherwise the old
            // position and the velocity this step implies. dt is floored at 0.0001 s to avoid
            // dividing by zero.
            PodPin(jump ? pos : was, jump ? Vector3.zero : (pos - was) / Mathf.Max(dt, 0.0001f), body.rotation);
        }
        catch (Exception e)
        {
            // Any failure turns the rider lock off so it re-latches next step; only the first
            // three errors are logged.
            _pinOn = false;
            if (_podErrors++ < 3)
                MelonLogger.Warning($"[StationShip] pod rider lock: {e.Message}");
        }

        var hatchWas = _podHatch;
        // The hatch takes PodHatchSecs to go fully open or closed; the sound plays once when
        // movement starts.
        _podHatch = Mathf.MoveTowards(_podHatch, _podHatchOpen ? 1f : 0f, dt / PodHatchSecs);
        var hatchMoving = _podHatch != hatchWas;
        if (hatchMoving && !_podHatchMoving)
            Sound(_pod.HatchMove);
        _podHatchMoving = hatchMoving;
        // The hatch slides out over the first fifth, then swings open to 52 degrees.
        var open = Mathf.SmoothStep(0f, 1f, _podHatch);
        // Example: open 0.1 gives slide 0.5 and no swing; open 0.6 gives full slide and 52 × 0.5 =
        // 26 degrees.
        var slide = Mathf.Clamp01(open / 0.2f);
        var swing = 52f * Mathf.Clamp01((open - 0.2f) / 0.8f) * Mathf.Deg2Rad;
        _pod.Hatch.localPosition = new Vector3(-0.1f * slide * Mathf.Cos(swing), 0f, 0.1f * slide * Mathf.Sin(swing));
        _pod.Hatch.localRotation = Quaternion.Euler(0f, swing * Mathf.Rad2Deg, 0f);

        // Tunnel extension: full while idle, retracting from 2.6 s to 5.0 s of sealing, extending
        // over the first 2.4 s of redock, and retracted in every other phase.
        var tunnel = _podPhase == PodPhase.Idle ? 1f
            : _podPhase == PodPhase.Sealing ? 1f - Mathf.Clamp01((t - 2.6f) / 2.4f)
            : _podPhase == PodPhase.Redock ? Mathf.Clamp01(t / 2.4f)
            : 0f;
        _podTunnel = tunnel;
        // The tunnel is never scaled below 8 percent so it stays visible; the collar hides at
        // about that size.
        _pod.Tunnel.localScale = new Vector3(Mathf.Lerp(0.08f, 1f, Mathf.SmoothStep(0f, 1f, tunnel)), 1f, 1f);
        var collar = tunnel > 0.06f;
        if (_pod.Collar != null && _pod.Collar.gameObject.activeSelf != collar)
            _pod.Collar.gameObject.SetActive(collar);

        var chuteOn = chute > 0.001f;
        if (_pod.Chute.gameObject.activeSelf != chuteOn)
            _pod.Chute.gameObject.SetActive(chuteOn);
        if (chuteOn)
        {
            if (_podPhase == PodPhase.Landed)
            {
                // Landed: the chute sinks flat and spreads out.
                var spread = 1f + (1f - chute) * 0.3f;
                _pod.Chute.localScale = new Vector3(_pod.ChuteScale.x * spread,
                    _pod.ChuteScale.y * Mathf.Max(0.05f, chute), _pod.ChuteScale.z * spread);
            }
            else
            {
                // In flight the chute overshoots to 1.08 of its stored scale and reaches it when
                // chute is about 0.94.
                var grow = Mathf.Min(1.08f, Mathf.SmoothStep(0f, 1.08f, chute * 1.15f));
                _pod.Chute.localScale = _pod.ChuteScale * Mathf.Max(0.02f, grow);
            }
        }
    }

    private bool PodOnDock => _podPhase is PodPhase.Idle or PodPhase.Sealing or PodPhase.Redock;

    /// <summary>
    /// Pod camera: the PodCam trigger steps through the mounts (0 DOWN, 1 FRONT, 2).
    /// Down is hull while docked, so there it lands on FRONT. Renders at most
    /// 15 frames a second, and only while you're inside.
    /// </summary>
    private void PodCamera()
    {
        if (_a.GetBool("PodCam"))
        {
            _a.ResetTrigger("PodCam");
            // Steps to the next view, skipping DOWN (0) while docked. The loop ends because view 1
            // is always allowed.
            do { _podView = (_podView + 1) % 3; }
            while (_podView == 0 && PodOnDock);
            PodCamPlace();
            MelonLogger.Msg($"[StationShip] escape pod camera: {PodViews[_podView]}");
        }
        // Covers the pod docking while DOWN is selected, which the trigger path can't catch.
        if (_podView == 0 && PodOnDock)
        {
            _podView = 1;
            PodCamPlace();
            MelonLogger.Msg("[StationShip] escape pod camera: FRONT (DOWN is blocked while docked)");
        }
        var cam = _pod.Cam;
        if (cam == null)
            return;
        var live = MeInPod();
        if (live != _podCamLive)
        {
            _podCamLive = live;
            // Resetting the next-frame time makes the camera render at once when you enter.
            _podNextCam = 0f;
            PodCamPlace();
            MelonLogger.Msg($"[StationShip] escape pod camera {(live ? "on: you're inside" : "off")}");
        }
        // The LIVE dot is lit 0.6 s of every second while you're inside.
        var dot = live && Time.unscaledTime % 1f < 0.6f;
        if (dot != _podLiveDot)
        {
            _podLiveDot = dot;
            PodCamLabel();
        }
        var want = false;
        if (live)
        {
            var tNow = Time.unscaledTime;
            if (tNow >= _podNextCam)
            {
                // Frames are paced 1/15 s apart, but the schedule never falls behind now, so a
                // stall doesn't cause a burst of catch-up frames.
                _podNextCam = Mathf.Max(_podNextCam + 1f / 15f, tNow);
                want = true;
            }
        }
        if (cam.enabled != want) cam.enabled = want;
    }

    private void PodCamPlace()
    {
        if (_pod == null) return;
        var mount = _pod.Mounts[_podView];
        if (_pod.Cam != null && mount != null)
            _pod.Cam.transform.SetPositionAndRotation(mount.position, mount.rotation);
        PodCamLabel();
    }

    /// <summary>One-line camera panel. Nobody inside: steady white label.</summary>
    private void PodCamLabel()
    {
        var scr = _pod?.CamName;
        if (scr == null) return;
        if (!_podCamLive)
        {
            Draw(scr, PodViews[_podView], 1, AirWhite, "", AirWhite);
            return;
        }
        scr.Clear();
        var label = PodViews[_podView];
        // Centers the label assuming 6 pixels per character, but keeps it at least 1 pixel from
        // the left.
        scr.Text(label, Mathf.Max(1, (scr.W - label.Length * 6) / 2), scr.H - 3, AirWhite);
        // red dot with its LIVE note, blinking via _podLiveDot (the text stays steady)
        var x0 = (scr.W - 30) / 2;
        if (_podLiveDot)
            scr.Box(x0 + 2, 6, 2, LiveRed);
        scr.Text("LIVE", x0 + 7, 9, LiveRed);
        scr.Show();
    }

    /// <summary>
    /// RGB strips: blink red during the launch and the return's hatch time, otherwise
    /// follow the panel light setting (hue cycle, phase color, speaker colors or off).
    /// 30 updates a second, only within 60 m.
    /// </summary>
    private void PodLights()
    {
        if (_pod.Rgb.Count == 0 || Time.time < _podNextLight) return;
        _podNextLight = Time.time + 1f / 30f;
        // Throttled to 30 Hz before the distance check, so a far player costs one compare per
        // tick.
        if (Player.Head == null || (Player.Head.position - _pod.Pod.position).sqrMagnitude > 60f * 60f)
            return;
        var tNow = Time.time;
        var mode = Mathf.Clamp(StationMod.PrefPanelLights.Value, 0, 3);
        const float shieldRed = 2.5f;
        // The danger blink overrides every mode: 2.5 flashes a second, half bright and half dim.
        Color? danger = _podPhase is PodPhase.Sealing
            || (_podPhase == PodPhase.Return && PodT < PodHatchSecs)
            ? ((tNow * shieldRed) % 1f < 0.5f ? new Color(1.6f, 0.75f, 0.08f) : new Color(0.2f, 0.09f, 0.01f))
            : null;
        var n = _pod.Rgb.Count;
        for (var i = 0; i < n; i++)
        {
            var c = danger ?? mode switch
            {
                0 => Hue(tNow * 0.07f + i / (float)n, 1.45f),
                1 => _podPhase == PodPhase.Idle ? new Color(0.2f, 1.2f, AirOutDoorZ)
                    : _podPhase == PodPhase.Landed ? new Color(0.3f, 0.9f, AirInMove)
                    : new Color(AirInMove, ScreenBlend, 0.1f),
                2 => SpeakerColor(i) * 1.2f,
                _ => new Color(0.03f, 0.03f, 0.035f),
            };
            _pod.Rgb[i]?.SetColor(KpColor, c);
        }
    }

    /// <summary>
    /// Fixed caps stop racing the physics step. IK snaps a little late and shoots very
    /// light launch caps past their own colliders before the next one is set back.
    ///
    /// Held while fingertips are known, or while the pod moves, has just landed, is
    /// redocking or is busy on the dock. Otherwise the caps stay loose on their springs
    /// with their contacts on, and you can grab and throw them yourself. The cover is
    /// only held while the pod moves and no hand is at it.
    /// </summary>
    private bool PodHoldStep(bool flying)
    {
        var moves = flying
            || _podPhase == PodPhase.Redock
            || (_podPhase == PodPhase.Landed && PodT < 2f)
            || (_podPhase == PodPhase.Idle && (_podFromReturn || _frozen || _jammed
                || _run != Run.No || Moving));
        // Fingertips being known always holds the caps, so finger presses come only through
        // fingertip detection and never through physics contacts.
        var hold = Fingertip.Known || moves;
        if (hold != _podCapsHeld)
        {
            _podCapsHeld = hold;
            // Contacts are the inverse of hold, so a fixed cap never takes a physics press too.
            foreach (var c in _pod.Contacts)
                if (c != null) c.enabled = !hold;
            MelonLogger.Msg(!hold
                ? "[StationShip] escape pod: caps free on their springs, contacts on (this avatar has no finger bones and the pod is still)"
                : $"[StationShip] escape pod: {_pod.Held.Length} caps/keys fixed to the pod, {_pod.Contacts.Length} contacts off, fingertip presses only ({(moves ? "it moves" : "fingertips known")})");
        }
        foreach (var p in _pod.Held)
        {
            if (p.B == null) continue;
            // The cover ignores finger state: it is fixed only while the pod moves, and freed
            // while a hand is at it so it can still be flipped.
            var want = p.Cover ? (moves && !PodCoverTouched(p)) : hold;
            if (want != p.On) PodHold(p, want);
        }
        return hold;
    }

    /// <summary>Flip one cap or key to/from rider-fixed. Kinematic with the native pose
    /// written every frame, so a spring can't have it.</summary>
    private void PodHold(HeldPart p, bool on)
    {
        var b = p.B;
        try
        {
            if (on)
            {
                // Setting velocities on a body that is already kinematic is skipped.
                if (!b.isKinematic)
                {
                    b.velocity = Vector3.zero;
                    b.angularVelocity = Vector3.zero;
                }
                // The cover is held at the angle it rests at now, not its stored one.
                if (p.Cover)
                    p.Lr = p.T.localRotation;
                // Interpolation is switched off while kinematic and the original setting, p.Was,
                // is restored on release.
                b.interpolation = RigidbodyInterpolation.None;
                b.isKinematic = true;
                p.T.localPosition = p.Lp;
                p.T.localRotation = p.Lr;
            }
            else
            {
                // The position is reset before the spring takes over, so the part doesn't start
                // from a displaced pose.
                p.T.localPosition = p.Lp;
                b.isKinematic = false;
                b.interpolation = p.Was;
                b.velocity = Vector3.zero;
                b.angularVelocity = Vector3.zero;
                b.WakeUp();
            }
            p.On = on;
        }
        catch (Exception e)
        {
            // On.On still follows the request on failure, so the same flip isn't retried every
            // frame.
            p.On = on;
            if (_podErrors++ < 3)
                MelonLogger.Warning($"[StationShip] pod part hold: {e.Message}");
        }
    }

    /// <summary>True while a fingertip or hand is at the cover's lid. The lid transform
    /// is looked up once.</summary>
    private bool PodCoverTouched(HeldPart h)
    {
        if (h.Lid == null)
            h.Lid = h.T.Find("Lid") ?? h.T;
        var lid = h.Lid.position;
        // Fingertips within 8 cm.
        if (Fingertip.Tips(out var lt, out var rt)
            && ((lt - lid).sqrMagnitude < 0.0064f || (rt - lid).sqrMagnitude < 0.0064f))
            return true;
        // +0.1 m is generous against wrist vs native bone drift.
        foreach (var hand in new Hand[] { Player.LeftHand, Player.RightHand })
            if (hand != null && (hand.transform.position - lid).sqrMagnitude < 0.01f)
                return true;
        return false;
    }

    /// <summary>Writes the held pose of every fixed cap and key; a key that just fired
    /// dips in by a centimetre for a moment.</summary>
    private void PodPinParts()
    {
        foreach (var p in _pod.Held)
        {
            if (!p.On || p.T == null)
                continue;
            var lp = p.Lp;
            if (!p.Cover)
            {
                var ago = ButtonGate.FiredAgo(p.T);
                // A half-sine dip: 0 at firing, 1 cm at 0.09 s, back to 0 at 0.18 s.
                if (ago < 0.18f)
                    lp += Vector3.forward * (0.01f * Mathf.Sin(ago / 0.18f * Mathf.PI));
            }
            // Transforms are only written when they differ, to avoid needless transform updates
            // each frame.
            if (p.T.localPosition != lp)
                p.T.localPosition = lp;
            if (p.T.localRotation != p.Lr)
                p.T.localRotation = p.Lr;
        }
    }

    /// <summary>Keeps the rider on the seat spot while the pod moves: the rig is moved
    /// back by the pelvis's offset from its anchor and every body gets the pod's velocity.
    /// The first step latches whatever spot you're standing or seated in.</summary>
    private void PodPin(Vector3 podNow, Vector3 podVel, Quaternion podRot)
    {
        var rm = Player.RigManager;
        bool pinned = rm != null && rm.physicsRig != null && PodPinPhase()
            && (_podStrapped != null || MeInPod())
            && Time.time >= _pinFrom;
        if (!pinned)
        {
            if (_pinOn)
            {
                _pinOn = false;
                MelonLogger.Msg($"[StationShip] escape pod: rider lock off after {_pinSteps} steps, most it had to put back {_pinWorst * 100f:F1} cm");
            }
            return;
        }
        var torso = rm.physicsRig.torso;
        var pelvis = torso != null ? torso.rbPelvis : null;
        if (pelvis == null)
            return;
        if (!_pinOn)
        {
            _pinOn = true;
            _pinSteps = 0;
            _pinWorst = 0f;
            // Where you are now IS the seat spot, whether strapped or standing.
            _pinLocal = Quaternion.Inverse(podRot) * (pelvis.position - podNow);
            _pinHave = true;
            // The head's start spot, for the seat log.
            _pinHeadLocal = Player.Head != null
                ? Quaternion.Inverse(podRot) * (Player.Head.position - podNow) : Vector3.zero;
            _pinBodies = rm.physicsRig.GetComponentsInChildren<Rigidbody>(false);
            _pinLogUntil = 0;
            _pinSum = Vector3.zero;
            MelonLogger.Msg($"[StationShip] escape pod: rider lock on ({(_podStrapped != null ? "belted in " + _podStrapped.transform.parent.name : "standing")}), {_pinBodies.Length} bodies held with the pod, anchored where you sit now (no jump)");
            PodIgnoreRefresh("rider lock on");
        }
        _pinSteps++;
        _pinPhaseSteps++;
        // Correction is where the anchor is now minus where the pelvis is; it moves the whole rig,
        // including the remap rigs, by that offset.
        var lastCorr = podNow + podRot * _pinLocal - pelvis.position;
        PodSeatLog(lastCorr, podNow, podRot);
        // Corrections under 1 mm (1e-6 squared) are skipped to avoid teleport jitter.
        if (lastCorr.sqrMagnitude > 0.000001f)
        {
            // More than 5 cm off means something pushed you: say so, at most once a second.
            var dist = lastCorr.magnitude;
            _pinWorst = Mathf.Max(_pinWorst, dist);
            _pinPhaseWorst = Mathf.Max(_pinPhaseWorst, dist);
            if (dist > 0.05f && Time.time >= _pinNextWarn)
            {
                _pinNextWarn = Time.time + 1f;
                MelonLogger.Msg($"[StationShip] escape pod: something pushed you {dist * 100f:F0} cm off your seat spot ({_podPhase} at {PodT:F1} s): put back");
            }
            var c = SimpleTransform.Create(lastCorr, Quaternion.identity);
            rm.physicsRig.Teleport(c, false);
            foreach (var r in rm.remapRigs)
                if (r != null)
                    r.Teleport(c, false);
        }
        // Every non-kinematic body gets the same velocity delta, which keeps limbs moving relative
        // to each other and matches the pelvis to the pod.
        var dv = podVel - pelvis.velocity;
        foreach (var b in _pinBodies)
            if (b != null && !b.isKinematic)
                b.velocity += dv;
    }

    /// <summary>Per-step readout of the seat-lock correction during the launch, the first
    /// 4 s away and the first 3 s of the return: how many centimetres the pelvis is off its
    /// anchor and where your own head has drifted from where you sat down.</summary>
    private void PodSeatLog(Vector3 c, Vector3 podNow, Quaternion podRot)
    {
        // d is the pelvis's offset from its anchor, the opposite of the correction.
        var d = -c;
        _pinSum += d;
        var tPod = PodT;
        var logging = _podPhase == PodPhase.Sealing
            || (_podPhase == PodPhase.Away && tPod < 4f)
            || (_podPhase == PodPhase.Return && tPod < 3f);
        if (!logging)
            return;
        var body = _podStrapped != null ? _podStrapped.transform : _pod.Pod;
        var fwd = body.InverseTransformDirection(d) * 100f;
        var head = Player.Head != null
            ? body.InverseTransformDirection(
                podRot * (Quaternion.Inverse(podRot) * (Player.Head.position - podNow) - _pinHeadLocal)) * 100f
            : Vector3.zero;
        _pinLogged++;
        MelonLogger.Msg($"[StationShip] SEAT LOCK {_podPhase} {tPod:F3} s: pelvis {d.magnitude * 100f:F2} cm off the seat anchor (fwd {fwd.z:+0.00;-0.00} up {fwd.y:+0.00;-0.00} side {fwd.x:+0.00;-0.00}), head {head.magnitude:F1} cm from its start (fwd {head.z:+0.0;-0.0}, incl. your own head moves)");
    }

    /// <summary>
    /// True while the rider has to be held to the pod: the launch, the flight out and
    /// back, the landing until the hatch is fully open, and after a return until the
    /// hatch is open again.
    /// </summary>
    private bool PodPinPhase() => _podPhase switch
    {
        PodPhase.Sealing => true,
        PodPhase.Away or PodPhase.Return => true,
        PodPhase.Landed => _podHatch < 0.99f,
        PodPhase.Redock => _podFromReturn,
        PodPhase.Docked => _podFromReturn && _podHatch < 0.99f,
        _ => false,
    };

    /// <summary>
    /// Per-frame pod upkeep: buttons, phase sounds, belts, engine flames, held caps,
    /// hand presses without finger bones, camera, screens and lights.
    /// </summary>
    private void PodStep()
    {
        if (_pod == null)
            return;
        if (Boss)
            PodButtons();
        PodRun();
        PodShare();
        var t = PodT;
        var prev = _podPrevT;
        // A mark counts only on the frame t passes it, and not if it was passed more than 1 s ago,
        // so a late join or a re-anchored time doesn't replay old sounds.
        bool Cross(float mark) => prev < mark && t >= mark && t - mark < 1f;
        _podPrevT = t;
        switch (_podPhase)
        {
            case PodPhase.Sealing:
                if (Cross(2.4f)) Sound(_pod.Hiss);
                if (Cross(2.6f)) Sound(_pod.TunnelMove);
                if (Cross(5.2f)) Sound(_pod.Clamps);
                break;
            case PodPhase.Away:
                if (_podPath != null && _podPath.ChuteAt > 0f && Cross(_podPath.ChuteAt))
                    Sound(_pod.Pop);
                break;
            case PodPhase.Return:
                if (Cross(1.2f)) Sound(_pod.Hiss);
                break;
            case PodPhase.Redock:
                if (Cross(0.05f)) Sound(_pod.TunnelMove);
                if (Cross(2.6f)) Sound(_pod.Clamps);
                break;
        }
        // Landed with the hatch open: out of the seat.
        if (_podStrapped != null && _podPhase == PodPhase.Landed && _podHatch >= 0.99f)
            PodUnstrap();
        // After a return, the belt is kept until the hatch is fully open, and then only released
        // if belts are off or free and the player hasn't boarded.
        if (_podPhase == PodPhase.Idle && _podFromReturn && _podHatch >= 0.99f)
        {
            _podFromReturn = false;
            if (_podStrapped != null && (!_belts || _beltFree) && !_podBoarded)
                PodUnstrap();
        }
        var burning = (_podPhase == PodPhase.Away && PodPath.Burning(t))
            || (_podPhase == PodPhase.Return && _podReturn != null && t >= PodHatchSecs
                && t < PodHatchSecs + _podReturn.Fly + 2.975f);
        if (_pod.Flames != null && _pod.Flames.activeSelf != burning)
            _pod.Flames.SetActive(burning);
        if (_pod.Thrust != null && _pod.Thrust.activeSelf != burning)
            _pod.Thrust.SetActive(burning);
        if (burning && MeInPod() && Time.time >= _podNextBelt)
            ImpactShake.Pulse(_pod.Pod.position);
        var flying = PodFlying;
        // The 1 s belt timer also paces the shake pulses above, so they only fire while an
        // unbelted rider waits for a seat.
        if (flying && _podStrapped == null && Time.time >= _podNextBelt)
        {
            _podNextBelt = Time.time + 1f;
            if (MeInPod())
                PodStrap(null);
        }
        // The seat went to another rig: let go of it.
        if (_podStrapped != null && Player.RigManager != null && _podStrapped.rigManager != Player.RigManager
            && (flying || _belts))
        {
            _podStrapped = null;
            PodUnIgnore();
        }
        if (_podPhase == PodPhase.Idle && _belts && !_beltFree && _podStrapped == null && _strapped == null
            && Time.time >= _podNextBelt)
        {
            _podNextBelt = Time.time + 1f;
            var rm = Player.RigManager;
            if (rm != null && rm.physicsRig != null && (MeInPod() || (_podTunnel > 0.9f && MeInTunnel())))
            {
                MelonLogger.Msg("[StationShip] SEATBELTS: you're in the escape pod or its tunnel: belting you into a pod seat");
                // Falls back to the station's own strap when no pod seat can be taken.
                if (!PodStrap(null))
                    Strap(rm, null);
            }
        }
        PodHoldStep(flying);
        if (_podStrapped != null && Time.time >= _podNextIgnore)
        {
            _podNextIgnore = Time.time + 1f;
            PodIgnoreRefresh("every second while belted");
        }
        // Without finger bones a hand near a button presses it; launch only with its cover open.
        if (!Fingertip.Known)
        {
            foreach (var (button, ev) in _podHandButtons)
            {
                if (button == null || Time.time < _nextHandPress)
                    continue;
                // The launch key needs the cover turned at least 35 degrees from home; with no
                // cover the key is never pressed by hand.
                if (ev == "Send_PodLaunch"
                    && (_pod.Cover == null || Quaternion.Angle(_pod.Cover.localRotation, _pod.CoverHome) < 35f))
                    continue;
                if (Near(Player.LeftHand, button) || Near(Player.RightHand, button))
                {
                    // One press per 1.5 s across all buttons, and the first matching button wins.
                    _nextHandPress = Time.time + 1.5f;
                    Send(ev);
                    break;
                }
            }
        }
        PodCamera();
        PodScreens();
        PodLights();
    }
}
