/*
 * Runs the station ship's airlock venting, cabin light dimmer, jukebox EQ bars and manual flight
 * controls. While the airlock vents, AirPush eases loose bodies and the local player's rig toward
 * the hull's point velocity plus the outward wind, and AirScreens redraws three door canvases only
 * when their text changes. The dimmer records each cabin material's base color once in DimSetup.
 * DimSet then sets targets, DimStep eases toward them and DimApply multiplies them into the
 * materials. In manual flight, FlyStep turns stick and thumb input into hull motion, calls
 * FlyBegin once anything moves and FlyEnd after a second of stillness, and feeds each pose back to
 * Sim.
 */
using System;
using System.Collections.Generic;
using MelonLoader;
using UnityEngine;
using BoneLib;
using Il2CppSLZ.Marrow;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace StationShip;

internal sealed partial class Station : INetThing
{
    private void AirPush(float dt)
    {
        // Nothing is pushed until the vent phase has run and AirT has reached 0.3.
        if (_air == null || _airPhase != AirPhase.Vent || AirT < 0.3f) return;
        // The box is shifted 0.45 toward local -x while its half-size grows 0.45 on x. It
        // therefore spans from AirRoomMin.x - 0.9 to AirRoomMax.x, so it reaches past the room on
        // one side only.
        Vector3 center = HullT.TransformPoint((AirRoomMin + AirRoomMax) / 2f + new Vector3(-0.45f, 0, 0));
        Vector3 half = (AirRoomMax - AirRoomMin) / 2f + new Vector3(0.45f, 0, 0);
        // Hits go into the AirHits buffer, so any bodies beyond its length are dropped this step.
        // The query covers all layers and skips triggers.
        int n = Physics.OverlapBoxNonAlloc(center, half, AirHits, HullT.rotation, ~0, QueryTriggerInteraction.Ignore);
        RigManager rm = Player.RigManager;
        for (int i = 0; i < n; i++)
        {
            Rigidbody rb = AirHits[i] ? AirHits[i].attachedRigidbody : null;
            if (rb == null || rb.isKinematic) continue;
            if (rb.transform.IsChildOf(Root) || World.InAShip(rb.transform)) continue;   // this ship, or any other
            if (rb.GetComponentInParent<RigManager>() != null) continue;                 // any player rig
            // The overlap box is coarse, and InAirlock is the final test on each body's centre of
            // mass.
            if (!InAirlock(rb.worldCenterOfMass)) continue;                              // only inside the airlock
            // The hull's own motion plus the wind out of the door.
            Vector3 s = Hull.GetPointVelocity(rb.worldCenterOfMass) + AirWind(rb.worldCenterOfMass) * AirSpeed;
            rb.WakeUp();
            // MoveTowards limits the velocity change to AirAccel * dt per step, so bodies pick up
            // speed over several steps.
            rb.velocity = Vector3.MoveTowards(rb.velocity, s, AirAccel * dt);
            // _airPushed holds native pointers, so each body is logged only the first time it is
            // pushed.
            if (_airPushed.Add(rb.Pointer)) MelonLogger.Msg($"[StationShip] AIRLOCK: blowing out {rb.name}, {rb.mass:F0} kg");
        }

        if (rm == null || rm.physicsRig == null || !AirMeInside()) return;
        // The rig's active bodies are gathered on the first push and reused while _airRig stays
        // set. The strap release and the log line happen only at that moment.
        if (_airRig == null)
        {
            _airRig = new System.Collections.Generic.List<Rigidbody>(rm.physicsRig.GetComponentsInChildren<Rigidbody>(false)).ToArray();
            if (_strapped != null) Unstrap();
            MelonLogger.Msg($"[StationShip] AIRLOCK: you are being blown out of the ship at {Sim.Height:F0} m");
        }
        // _airThrown records the time of the latest push on the player.
        _airThrown = Time.time;
        Vector3 ft = rm.physicsRig.rbFeet.position;
        // One target velocity, taken at the feet, is applied to every body of the rig, so the
        // whole rig moves together.
        Vector3 st = Hull.GetPointVelocity(ft) + AirWind(ft) * AirSpeed;            // you, too
        foreach (Rigidbody rb in _airRig)
            if (rb != null && !rb.isKinematic) rb.velocity = Vector3.MoveTowards(rb.velocity, st, AirAccel * dt);
    }

    private void AirScreens(float t)
    {
        if (Time.time < _airNextDraw) return;
        // Redraws at most ten times a second.
        _airNextDraw = Time.time + 0.1f;
        float d2 = Player.Head != null ? (Player.Head.position - Hull.position).sqrMagnitude : 0f;
        // Skipped when the head is more than 45 m from the hull. With no head, the distance counts
        // as zero and drawing goes ahead.
        if (d2 > 45f * 45f) return;
        // Counts down whole seconds from 3. For example, t = 0.2 gives 3, t = 2.5 gives 1, and
        // anything past 3 stays at 1.
        int sec = Mathf.Max(1, Mathf.CeilToInt(3f - t));
        string a1, b1, a2, a3;
        Color32 c1;
        switch (_airPhase)
        {
            case AirPhase.InnerOpen:
                a1 = "DOOR OPEN"; b1 = "CLOSE TO EJECT"; a2 = "DOOR OPEN"; a3 = "DOOR OPEN"; c1 = AirAmber;
                break;
            case AirPhase.Count:
                a1 = "EJECT IN " + sec; b1 = "OPEN STOPS IT"; a2 = "EJECT IN " + sec; a3 = "PRESS TO STOP"; c1 = AirRed;
                break;
            case AirPhase.Vent:
                a1 = "VENTING"; b1 = "STAND CLEAR"; a2 = "VENTING"; a3 = "VENTING"; c1 = AirRed;
                break;
            case AirPhase.Closing:
                a1 = "CYCLING"; b1 = "PLEASE WAIT"; a2 = "CYCLING"; a3 = "CYCLING"; c1 = AirAmber;
                break;
            default: // Closed, Hold
                a1 = PodOnDoor ? "POD DOCKED" : "READY"; b1 = _airIn > 0f ? "DOOR CLOSING" : (PodOnDoor ? "NO EJECT" : "LIFT COVER");
                a2 = PodOnDoor ? "POD DOCKED" : "AIRLOCK"; a3 = "DOOR SHUT"; c1 = AirGreen;
                break;
        }
        // The four strings are joined into a key, so canvases are cleared and redrawn only when
        // some text changes, such as the countdown number.
        string key = a1 + b1 + a2 + a3;
        if (key == _airDrawn) return;
        _airDrawn = key;
        Draw(_air.Tunnel, a1, 2, c1, b1, AirWhite);
        Draw(_air.Room, a3, 1, c1, _airPhase == AirPhase.Count ? "EJECT IN " + sec : _airPhase == AirPhase.Closed ? "OPEN DOOR" : "", AirWhite);
        Draw(_air.Big, a2, 3, c1, "", c1);
    }

    /// <summary>
    /// Glyphs are 6 px wide and 7 px tall per scale unit. With scale 2 and a second line, block =
    /// 23, so on a 40 px canvas a is drawn at y = 31 and b at 31 - 14 - 4 = 13. Text wider than the
    /// canvas starts at x = 1.
    /// </summary>
    static void Draw(Canvas cv, string a, int scale, Color32 ca, string b, Color32 cb)
    {
        cv.Clear();                                   // each line centered
        int wa = a.Length * 6 * scale, wb = b.Length * 6;
        int block = 7 * scale + (b.Length > 0 ? 9 : 0);
        int y = cv.H / 2 + block / 2;
        cv.Text(a, Math.Max(1, (cv.W - wa) / 2), y, ca, scale);
        if (b.Length > 0) cv.Text(b, Math.Max(1, (cv.W - wb) / 2), y - 7 * scale - 4, cb, 1);
        cv.Show();
    }

    // === cabin lights ===
    // The dimmer keeps each cabin material's base color and scales it.
    void DimSetup()
    {
        // Materials are deduplicated by native pointer, so a material shared by several renderers
        // is listed and tinted once.
        HashSet<nint> seen = new();
        void Take(Renderer r)
        {
            foreach (Material m in r.sharedMaterials)
                if (m != null && m.name.StartsWith("st_") && m.HasProperty(BaseColor) && seen.Add(m.Pointer))
                    _dimMats.Add((m, m.GetColor(BaseColor)));
        }
        // Includes inactive renderers, so rooms that are hidden now still get dimmed.
        foreach (MeshRenderer r in HullT.Find("Rooms").GetComponentsInChildren<MeshRenderer>(true)) Take(r);
        // wall linings and doors across the hull
        foreach (MeshRenderer r in HullT.GetComponentsInChildren<MeshRenderer>(true))
            if (r.name.Contains("Lining") || r.name.Contains("Door"))
                foreach (Material m in r.sharedMaterials)
                    if (m != null && m.name.StartsWith("st_liner") && m.HasProperty(BaseColor) && seen.Add(m.Pointer))
                        _dimMats.Add((m, m.GetColor(BaseColor)));
        // the gallery light
        MeshRenderer p = World.Deep(Root, "GalleryLight").GetComponent<MeshRenderer>();
        // The gallery light is dimmed only if it has a MeshRenderer.
        if (p != null) Take(p);
        // The saved preference is a percentage, so 60 becomes 0.6. Setting both now and want means
        // there is no fade at startup.
        _dimWant = _dimNow = Mathf.Clamp01(StationMod.PrefCabinLight.Value / 100f);
        _nightWant = _nightNow = StationMod.PrefCabinNight.Value ? 1f : 0f;
        DimApply();
        MelonLogger.Msg($"[StationShip] cabin lights: {_dimMats.Count} materials under the dimmer, {_dimWant * 100f:F0}%{(_nightWant > 0 ? " night" : "")}");
    }

    void DimApply()
    {
        // At dim 0.5 with night 0, a base of (0.8, 0.6, 0.4) becomes (0.4, 0.3, 0.2). At night 1
        // the tint is NightTint whatever the dim level. Alpha always keeps the base value.
        Color tint = Color.Lerp(Color.white * _dimNow, NightTint, _nightNow);   // night blends toward the night tint
        foreach (var (m, b) in _dimMats)
            if (m != null) m.SetColor(BaseColor, new Color(b.r * tint.r, b.g * tint.g, b.b * tint.b, b.a));
    }

    /// <summary>
    /// Writes back the recorded base colors, undoing the tint on the shared materials.
    /// </summary>
    void DimReset()
    {
        foreach (var (m, b) in _dimMats)
            if (m != null) m.SetColor(BaseColor, b);
    }

    void DimStep()
    {
        // Once settled, this returns early, so materials are not rewritten every frame.
        if (_dimNow == _dimWant && _nightNow == _nightWant) return;
        // Both values move at DimRate per second, so a fall from 1 to 0.3 takes 0.7 / DimRate
        // seconds.
        _dimNow = Mathf.MoveTowards(_dimNow, _dimWant, DimRate * Time.deltaTime);
        _nightNow = Mathf.MoveTowards(_nightNow, _nightWant, DimRate * Time.deltaTime);
        DimApply();
    }

    // Sets the cabin lights, saves them, and shares them in a lobby.
    public void DimSet(float level, bool night, bool share)
    {
        _dimWant = Mathf.Clamp01(level);
        _nightWant = night ? 1f : 0f;
        // Saved as a percentage along with the night flag.
        StationMod.SetCabin(_dimWant * 100f, night);
        Say(night ? "LIGHTS: NIGHT" : $"LIGHTS: {_dimWant * 100f:F0}%");
        // The host sends run 95 with the level and night flag to the lobby. Other players Ask the
        // host instead.
        if (!share || !ArkNet.InLobby) return;
        if (Boss) ArkNet.SendRun(Root, 95, _dimWant, Vector3.zero, night ? 1f : 0f, 0f);
        else Ask("Dim", _dimWant, night ? 1f : 0f, 0f, 0f, 0f);
    }

    // Cabin light buttons, read off the animator triggers.
    void DimButtons()
    {
        // Triggers are read with GetBool and reset at once, so each press acts one time.
        void On(string t, Action a) { if (_a.GetBool(t)) { _a.ResetTrigger(t); a(); } }
        // The current level is rounded to a tenth first, so 0.37 steps down to 0.3 or up to 0.5.
        // The button floor is 0.1 and the ceiling 1.
        On("DimDown", () => DimSet(Mathf.Max(0.1f, Mathf.Round(_dimWant * 10f) / 10f - 0.1f), false, true));
        On("DimUp", () => DimSet(Mathf.Min(1f, Mathf.Round(_dimWant * 10f) / 10f + 0.1f), false, true));
        On("Dim100", () => DimSet(1f, false, true));
        On("Dim60", () => DimSet(0.6f, false, true));
        On("Dim30", () => DimSet(0.3f, false, true));
        On("DimNight", () => DimSet(0.25f, true, true));
    }

    // === jukebox EQ bars ===
    // Five bars on the jukebox screen from the playing speaker's spectrum.
    void EqBars(bool live)
    {
        // Bars stay dark when nothing plays, because each target stays zero and the levels decay.
        PixelPage pg = _jukeScreen.Page;
        AudioSource src = null;
        if (live && _playing != null && !_specBroken)
        {
            foreach (AudioSource s in _spkMusic)
                if (s != null && s.isActiveAndEnabled && s.isPlaying) { src = s; break; }
        }

        float[] tgt = new float[5];
        if (src != null)
        {
            try
            {
                // The 512-bin buffer is made once and reused.
                _spec ??= new Il2CppStructArray<float>(512);
                if (_binHz < 0f)
                {
                    // The bin width is Nyquist / 512, so 48000 Hz gives 46.875 Hz per bin. The -1
                    // sentinel means this is computed once, and 48000 is kept if reading the rate
                    // throws.
                    int sr = 48000;
                    try { sr = AudioSettings.outputSampleRate; } catch { }
                    _binHz = sr / 2f / 512f;
                }
                src.GetSpectrumData(_spec, 0, FFTWindow.BlackmanHarris);
                for (int b = 0; b < 5; b++)
                {
                    // Band edges become bin indices. An edge pair of 100 and 300 Hz gives bins 2
                    // to 7. Bin 0 is skipped, and neighbouring bands share their edge bin.
                    int lo = Mathf.Max(1, Mathf.FloorToInt(EqEdges[b] / _binHz));
                    int hi = Mathf.Min(511, Mathf.CeilToInt(EqEdges[b + 1] / _binHz));
                    float v = 0f;
                    for (int k = lo; k <= hi; k++) v += _spec[k];
                    // The summed bin values become decibels plus the band's ShipEq offset. The
                    // 1e-6 keeps Log10 away from zero.
                    float db = 20f * Mathf.Log10(v + 1e-6f) + ShipEq.Db(b);
                    // Maps -54 dB..-4 dB onto 0..1, so -29 dB is half height.
                    tgt[b] = Mathf.Clamp01((db + 54f) / 50f);
                }
            }
            catch (Exception e)
            {
                // Any failure turns off spectrum reading for good, and the bars then just decay.
                _specBroken = true;
                MelonLogger.Warning("[StationShip] jukebox EQ bars: can't read the music's spectrum here (" + e.Message + "): the bars stay still");
            }
        }

        for (int b = 0; b < 5; b++)
        {
            // A bar rises by DimRate of the gap each call and falls by 18%: 0.5, then 0.41, then
            // 0.336.
            _eqLvl[b] = tgt[b] > _eqLvl[b] ? Mathf.Lerp(_eqLvl[b], tgt[b], DimRate) : _eqLvl[b] * 0.82f;
            // There are nine 2 px segments on a 3 px pitch, and a segment is lit when its start
            // row is below n. A level of 0.5 gives n = 13, so five segments light up.
            int n = Mathf.RoundToInt(_eqLvl[b] * 26f);
            Color c = SpeakerColor(b * 3);
            // A near-black speaker color is replaced with green. The division brings any channel
            // above 1 back into byte range.
            if (c.maxColorComponent < 0.15f) c = new Color(0.25f, 1f, 0.4f);
            c = c / Mathf.Max(1f, c.maxColorComponent);
            var lit = new Color32((byte)(c.r * 255), (byte)(c.g * 255), (byte)(c.b * 255), 255);
            var dim = new Color32((byte)(c.r * 60), (byte)(c.g * 60), (byte)(c.b * 60), 255);
            // Bars are 30 px wide on a 38 px pitch, so bar 4 covers x = 161 to 190.
            int x = 9 + b * 38;
            for (int t = 0; t < 26; t += 3)
                pg.Fill(x, 2 + t, 30, 2, t < n ? lit : dim);
        }
    }

    // === manual flight ===
    int RateNow => ManualFlight.Rate(_a.GetInteger("ShipSpeed"));
    /// <summary>
    /// The preferred top speed is scaled by the factor for the knob's current rate.
    /// </summary>
    float TopSpeed => StationMod.PrefFlySpeed.Value * ManualFlight.RateK[RateNow];

    void NextView()
    {
        _view = (_view + 1) % ViewWords.Length;
        // Only the current view's wall and strip markers show, and the crosshairs show only for
        // view 0.
        for (int i = 0; i < ViewWords.Length; i++) { _viewWall[i].SetActive(i == _view); _viewStrip[i].SetActive(i == _view); }
        _crossWall.SetActive(_view == 0); _crossStrip.SetActive(_view == 0);
        SayHere("CAMERA: " + ViewWords[_view]);
    }

    // View 0 is the top camera at rest; the others pose it around the hull.
    void PoseCamera()
    {
        Transform t = _camTop.transform;
        // The camera's rest pose is captured the first time this runs and restored for view 0.
        if (!_camSeen) { _camSeen = true; _camRestPos = t.localPosition; _camRestRot = t.localRotation; }
        if (_view == 0) { t.localPosition = _camRestPos; t.localRotation = _camRestRot; _camTop.nearClipPlane = 4f; _camTop.farClipPlane = 1000f; return; }
        _camTop.nearClipPlane = 0.6f; _camTop.farClipPlane = 1800f;
        Vector3 pos; Quaternion rot;
        // Seven metres below the hull, looking straight down in world space with the hull's
        // forward as up.
        if (_view == 1) { pos = HullT.TransformPoint(0, -7f, 2f); rot = Quaternion.LookRotation(Vector3.down, HullT.forward); }
        else if (_view == 2) { pos = HullT.TransformPoint(0, 1f, 23f); rot = Quaternion.LookRotation(HullT.forward, HullT.up); }   // ahead of the nose
        else if (_view == 3) { pos = HullT.TransformPoint(0, 1f, -24f); rot = Quaternion.LookRotation(-HullT.forward, HullT.up); } // behind the tail
        else { pos = HullT.TransformPoint(0, 20f, -60f); rot = Quaternion.LookRotation(HullT.position - pos, HullT.up); }          // behind and above, looking at the hull
        t.SetPositionAndRotation(pos, rot);
    }

    Vector2 StickTilt() => ManualFlight.Tilt(_stickRest, _stick.localRotation);

    // The stick moves freely while piloting and springs back to rest otherwise.
    void KeepStick()
    {
        // Flying means piloting with no tower run. The body is switched only on a mismatch, and
        // interpolation is cleared before the switch.
        bool fly = _piloting && _run == Run.None;
        if (fly == _stickRb.isKinematic)
        {
            _stickRb.interpolation = RigidbodyInterpolation.None;
            _stickRb.isKinematic = !fly;
            if (fly) _stickRb.WakeUp();
        }
        if (fly) { if (_stickRb.interpolation != Hull.interpolation) _stickRb.interpolation = Hull.interpolation; }
        else if (_stick.localRotation != _stickRest || _stick.localPosition != _stickHome)
        {
            // Springs back at 400 degrees per second, with position snapped home. Once at rest,
            // the animator's aim values are zeroed.
            _stick.localRotation = Quaternion.RotateTowards(_stick.localRotation, _stickRest, 400f * Time.deltaTime);
            _stick.localPosition = _stickHome;
            if (_stick.localRotation == _stickRest) { _a.SetFloat("AimRV", 0); _a.SetFloat("AimFV", 0); }
        }
        if (_knobRb.interpolation != Hull.interpolation) _knobRb.interpolation = Hull.interpolation;   // the knob follows the hull's interpolation
    }

    // Logs each console sound as it starts, with the last touch that could have caused it.
    void SoundWatch()
    {
        for (int i = 0; i < _clicks.Count; i++)
        {
            var (src, last) = _clicks[i];
            bool live = src != null && src.isActiveAndEnabled && src.isPlaying;
            float now = live ? src.time : -1f;
            // A sound counts as started when it was not playing last check, or when its playback
            // time went backward, which is a restart. Logs share one 0.1 s throttle, and the time
            // is stored even when the log is skipped.
            if (live && (last < 0f || now + 0.001f < last) && Time.time >= _nextClickLog)
            {
                _nextClickLog = Time.time + 0.1f;
                MelonLogger.Msg($"[StationShip] console sound {src.name} ({(_frozen ? "ship moving" : "ship still")}), last touch: {_lastTouch}");
            }
            _clicks[i] = (src, now);
        }
    }

    /// <summary>
    /// A missing hand gives float.MaxValue, so it never counts as nearest.
    /// </summary>
    static float Dist(Hand h, Vector3 at) => h ? (h.transform.position - at).magnitude : float.MaxValue;

    static bool OfHand(Hand h, Collider c) => h != null && c.transform.IsChildOf(h.transform);

    string WhoTouched(Collider c)
    {
        string who = c.attachedRigidbody ? c.attachedRigidbody.name : c.name;
        RigManager rm = Player.RigManager;
        // Hull parts are checked before the player rig.
        if (c.transform.IsChildOf(HullT)) return c.transform == HullT ? "ShipHull" : $"ship part {who}";
        if (rm != null && c.transform.IsChildOf(rm.transform)) return $"player body {who}";
        return who;
    }

    /// <summary>Decides whether a touch on a button or knob counts as a press.</summary>
    public bool Touched(ButtonGate.Entry e, Collider who)
    {
        Vector3 p = e.Part.position;
        float dl = Dist(Player.LeftHand, p), dr = Dist(Player.RightHand, p);
        float d = Mathf.Min(dl, dr);
        string near = dl <= dr ? "LeftHand" : "RightHand";
        bool ignoredOther = false;
        // In a lobby, another player's hand closer to the part than the local nearest hand vetoes
        // the press.
        if (ArkNet.InLobby) foreach (Vector3 hp in FusionPlayers.Hands()) { if ((hp - p).magnitude < d) { _lastTouch = $"{e.Name} by another player, ignored here"; ignoredOther = true; break; } }   // another player's hand is closer
        if (ignoredOther) return false;
        bool ok;
        // Buttons with tracked fingertips pass only when the entry's TipIn is false and the ship
        // isn't frozen. The nearest tip must also be within 3 cm of the cap, the cap not covered,
        // and this entry the one nearest that tip.
        if (!e.Knob && Fingertip.Tips(out Vector3 fL, out Vector3 fR))
        {
            // With fingertips tracked, only the nearest fingertip entering the cap counts.
            float fd = Fingertip.ToCap(e, fL), dd = Fingertip.ToCap(e, fR);
            Vector3 tip = fd <= dd ? fL : fR;
            d = Mathf.Min(fd, dd);
            near = (fd <= dd ? "LeftHand" : "RightHand") + " index finger";
            ok = !e.TipIn && !_frozen && d < 0.03f && !Fingertip.Covered(e) && ButtonGate.NearestTo(e, tip);
        }
        else ok = e.Knob
            ? TouchRule.Knob((InHand(Player.LeftHand, e.Part) || InHand(Player.RightHand, e.Part)), _frozen, d)
            : TouchRule.Button(d, who != null && who.transform.IsChildOf(e.Part), who != null && (OfHand(Player.LeftHand, who) || OfHand(Player.RightHand, who)), _frozen);
        string who2 = who != null ? WhoTouched(who) : "nothing";
        _lastTouch = $"{e.Name} by {who2}, {(ok ? "let through" : "ignored")}";
        // Per entry, a pass allows the next log after 0.2 s and an ignore after 2 s. Ignores in
        // between are counted in Quiet and reported with the next log.
        if (Time.time >= e.NextLog)
        {
            e.NextLog = Time.time + (ok ? 0.2f : 2f);
            string more = e.Quiet > 0 ? $", and {e.Quiet} more like it" : "";
            MelonLogger.Msg(!ok
                ? $"[StationShip] ignored: {e.Name} touched by {who2} ({(_frozen ? "ship moving, " : "")}nearest hand {d:F2} m{more})"
                : $"[StationShip] {e.Name} pressed by {near} ({d * 100f:F0} cm)");
            e.Quiet = 0;
        }
        else if (!ok) e.Quiet++;
        return ok;
    }

    // === manual flight: start and stop ===
    void FlyBegin()
    {
        // Calling again while flying does nothing.
        if (_flying) return;
        _flying = true;
        _method = StationMod.Method;
        Freeze(true);
        // The knob's pose is recorded and the knob made physical, so PinKnob can hold it.
        _knobHome = _knob.localRotation; _knobRb.isKinematic = false;
        // The hull becomes kinematic and is moved by FlyStep through MovePosition and
        // MoveRotation.
        Hull.constraints = RigidbodyConstraints.None;
        Hull.isKinematic = true;
        Hull.interpolation = RigDrawn();
        _worstAbove = _worstBelow = 0f; _steps = _aboardSteps = 0; _lostSaid = false; _flightStart = Time.time; _worstFrame = 0f;
        _aboardAtStart = Aboard();
        Mission("MANUAL FLIGHT");
        MelonLogger.Msg($"[StationShip] manual flight starts, {(_aboardAtStart ? "aboard" : "not aboard")}");
    }

    void FlyEnd()
    {
        if (!_flying) return;
        // Velocity is cleared and the hull's current position handed to Sim, which continues from
        // where manual flight stopped.
        _flying = false; _flyVel = Vector3.zero; _flyYawV = 0;
        Hull.interpolation = RigidbodyInterpolation.None;
        Sim.ManualStep(Hull.position, Vector3.zero);
        Freeze(false);
        Report("MANUAL FLIGHT STOPPED");
    }

    // Stick or thumb input during a landing takes manual control.
    void TakeOver()
    {
        if (_landAfterFly || Parked || Time.time < _noTakeOver || !Piloted || !_a.GetBool("Fly")) return;
        ShipPhase prev = Sim.Phase;
        // Takeover applies only while a landing is pending or the ship is in a descend, cross,
        // brake or side phase.
        if (_pending != Go.Land && prev != ShipPhase.Descend && prev != ShipPhase.Cross && prev != ShipPhase.Brake && prev != ShipPhase.Side) return;
        // Input must pass a tilt magnitude of 0.1 or a thumb magnitude of 0.3.
        if (PilotTilt.sqrMagnitude < 0.01f && PilotThumb.sqrMagnitude < 0.09f) return;
        _pending = Go.None;
        // The landing's velocity carries into manual flight.
        _flyVel = Sim.Vel;   // keep the landing's speed
        if (Sim.Moving) Sim.HoldAt(Sim.Pos, Sim.Home);
        _sndLand.SetActive(false); Show(ArkEvent.Sound, "land-off", "", 0);
        _doorFree.SetActive(true); BeltsOff(); FlyBegin();
        Say("FLY: YOU HAVE CONTROL");
        World.Notify("Landing cancelled: you have control");
    }

    // Holds the knob where it was left unless a hand holds it.
    void PinKnob() { if (InHand(Player.LeftHand, _knob) || InHand(Player.RightHand, _knob)) _knobHome = _knob.localRotation; else _knob.localRotation = _knobHome; }

    void FlyStep(float dt)
    {
        Vector3 want = Vector3.zero; float wishYaw = 0f;
        int rate = RateNow;
        Vector2 tilt = PilotTilt;
        Vector2 thumb = PilotThumb;
        // Outside fly mode, want stays zero and ManualFlight.Step slows the ship from its current
        // velocity.
        if (_a.GetBool("Fly") && !_landAfterFly && Piloted)
        {
            want = ManualFlight.Want(HullT.forward, tilt, thumb, TopSpeed, _lastAlt, rate);
            wishYaw = ManualFlight.WantYaw(thumb, rate);
        }
        _flyWant = want;
        ManualFlight.Step(ref _flyVel, ref _flyYawV, want, wishYaw, rate, dt);
        // Counts as moving above 0.03 m/s, above 0.05 of yaw rate, or on any wish. One second of
        // stillness ends flight.
        bool moving = _flyVel.sqrMagnitude > 0.0009f || Mathf.Abs(_flyYawV) > 0.05f
            || want.sqrMagnitude > 0.01f || wishYaw != 0f;
        if (moving) { _quietFor = 0f; FlyBegin(); }
        else if (_flying) { _quietFor += dt; if (_quietFor > 1f) FlyEnd(); }
        // A landing asked for during flight waits until the ship is still.
        if (_landAfterFly && !moving) { _landAfterFly = false; FlyEnd(); PressLand(); return; }
        if (!_flying) return;
        PinKnob();
        Vector3 pos = Sim.Pos + _flyVel * dt;
        // Yaw turns about world up by _flyYawV, which the log reports in degrees per second, times
        // dt.
        Quaternion rot = Quaternion.AngleAxis(_flyYawV * dt, Vector3.up) * Hull.rotation;
        Hull.MovePosition(pos); Hull.MoveRotation(rot);
        Aim(pos, rot);
        // Sim gets the new pose, so the next step's Sim.Pos starts from it.
        Sim.ManualStep(pos, _flyVel);
        Sample();
    }

    /// <summary>
    /// Rounds to two decimals with an explicit sign: 0.456 gives +0.46, and -0.004 gives +0.00
    /// rather than -0.00.
    /// </summary>
    static string Sg(float v) { float a = Mathf.Round(Mathf.Abs(v) * 100f) / 100f; return (v < 0 && a > 0 ? "-" : "+") + a.ToString("0.00"); }

    /// <summary>
    /// The first matching state wins, so a tower run shows over everything else.
    /// </summary>
    string StateWord() => _run != Run.None ? "TOWER" : _flying ? "MANUAL" : _pending == Go.Land ? "CLOSING" : _pending == Go.Launch ? "COUNTDOWN"
        : Parked ? "LAUNCH FIRST" : Sim.Phase == ShipPhase.Hold ? "HOLDING" : Sim.Phase == ShipPhase.Climb ? "CLIMBING" : "AUTO LAND";

    void FlyWatch()
    {
        bool fly = _a.GetBool("Fly");
        int rate = RateNow;
        // Mode and speed changes are announced only when they differ from the last announced
        // value.
        if (fly != _flySaid) { _flySaid = fly; SayHere(fly ? "FLY MODE" : "AIM MODE"); SpeakHere(fly ? "ship_fly_mode" : "ship_aim_mode", false); }
        if (rate != _rateSaid) { _rateSaid = rate; SayHere($"SPEED {ManualFlight.RateNames[rate]} {TopSpeed:F0} M/S"); }
        if (!fly) { _dbg1 = _dbg2 = ""; return; }
        Vector2 tilt = StickTilt();
        _dbg1 = $"IN X{Sg(tilt.x)} Y{Sg(tilt.y)} TH {Sg(_thumb.x)} {Sg(_thumb.y)}";
        _dbg2 = $"{_flyVel.magnitude:F1}/{TopSpeed:F0} M/S {_holdWord} {StateWord()}";
        bool live = _piloting || _flying || tilt != Vector2.zero;
        if (Time.time < _nextFlyLog) return;
        // Logs every second while active and every 5 s otherwise.
        _nextFlyLog = Time.time + (live ? 1f : 5f);
        MelonLogger.Msg($"[StationShip] FLY: {StateWord()}, held {_holdWord}, grip {_grip:0.00}, stick {Sg(tilt.x)} {Sg(tilt.y)}, thumb {Sg(_thumb.x)} {Sg(_thumb.y)}, wants {_flyWant.magnitude:F1} m/s, going {_flyVel.magnitude:F1} m/s, turning {_flyYawV:F1} deg/s, knob {ManualFlight.RateNames[rate]} {TopSpeed:F0} m/s, console power {_lit.activeInHierarchy}, height {_lastAlt:F0} m");
    }

    void AimSpeed()
    {
        // Fly mode sets the aim speed to zero. Otherwise it is the preference percentage over 100.
        float aim = _a.GetBool("Fly") ? 0 : StationMod.PrefAimSpeed.Value / 100f;
        _a.SetFloat("AimRS", _a.GetFloat("AimRV") * aim);
        _a.SetFloat("AimFS", _a.GetFloat("AimFV") * aim);
        // While parked, trying to fly brings a launch hint at most every 6 seconds.
        if (Parked && _piloting && _a.GetBool("Fly") && Time.time >= _nextParkedHint && (StickTilt().sqrMagnitude > 0.1f || _thumb.sqrMagnitude > 0.1f))
        { _nextParkedHint = Time.time + 6f; SayHere("FLY: LAUNCH FIRST"); World.Notify("FLY works in the air. Launch first"); }
    }
}
