/*
 * Runs the ship's audio diagnostics, the jukebox screen and speaker lights, ship voice lines on
 * the speakers, and the escape pod. The pod is a phase machine: Docked, Sealing, Away, Landed,
 * Return and Redock. Button presses reach PodPress, which checks the phase, the tower run and the
 * airlock. PodPress then calls PodGo, which switches phase through PodEnter, announces the change
 * with Say and publishes it with PodShare. On the Boss side, PodRun advances phases by PodT, the
 * time since _podAt. PodSetup fills _pod from the ship's hierarchy and leaves it null if anything
 * is missing, so most pod code first checks _pod for null.
 */
using System;
using System.Collections.Generic;
using BoneLib;
using HarmonyLib;
using UnityEngine;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using MelonLoader;

namespace StationShip;

internal sealed partial class Station : INetThing
{
    /// <summary>
    /// Runs at most once every four seconds, and only while a head exists. The inside parameter is
    /// only reported as the volume.
    /// </summary>
    private void MusicCheck(float inside)
    {
        if (Time.time < _nextMusicCheck || Player.Head == null)
        {
            return;
        }

        _nextMusicCheck = Time.time + 4f;
        // Height of the hull above the root, less Lift. For example, hull y 110, Lift 5 and root y
        // 100 give 5 m, so the check goes on; below 3 m it is skipped unless a tower run is
        // active.
        float up = Hull.position.y - Lift - Root.position.y;
        if (up < 3f && _run == 0)
        {
            return;
        }

        try
        {
            Vector3 head = Player.Head.position;
            Vector3 listen = head;
            string who = "?";
            try
            {
                // Finds the active AudioListener closest to the head. If none is found, listen
                // stays at the head, so nearEar then equals near.
                Il2CppReferenceArray<UnityEngine.Object> all = UnityEngine.Object.FindObjectsOfType(Il2CppType.Of<AudioListener>());
                float best = float.MaxValue;

                foreach (UnityEngine.Object o in all)
                {
                    AudioListener l = o.TryCast<AudioListener>();
                    if (l != null && l.isActiveAndEnabled)
                    {
                        float d = (l.transform.position - head).sqrMagnitude;
                        if (d < best)
                        {
                            best = d;
                            listen = l.transform.position;
                        }
                    }
                }

                // best holds a squared distance, so it is rooted for display: best 0.25 prints
                // "0.50 m from your head".
                who = best < float.MaxValue ? $"{Mathf.Sqrt(best):F2} m from your head" : "none found";
            }
            catch (Exception e)
            {
                who = "unknown (" + e.Message + ")";
            }

            int play = 0;
            int mute = 0;
            float near = float.MaxValue;
            float nearEar = float.MaxValue;
            foreach (AudioSource s in _spkMusic)
            {
                if (s == null)
                {
                    continue;
                }

                if (s.isPlaying)
                {
                    play++;
                }

                // isVirtual is read in its own try, so a failure there still lets this speaker's
                // distances be measured.
                try
                {
                    if (s.isVirtual)
                    {
                        mute++;
                    }
                }
                catch
                {
                }

                // Null speakers are skipped. With no speakers, near and nearEar stay at
                // float.MaxValue and are printed that way.
                near = Mathf.Min(near, (s.transform.position - head).magnitude);
                nearEar = Mathf.Min(nearEar, (s.transform.position - listen).magnitude);
            }

            int other = 0;
            // GetComponentsInChildren(false) leaves out inactive children, so only sounds on
            // active objects are counted.
            foreach (AudioSource o in Root.GetComponentsInChildren<AudioSource>(false))
            {
                if (o != null && o.isPlaying)
                {
                    other++;
                }
            }

            // Any exception while measuring, including from _big, falls to the outer catch and
            // becomes a warning instead of breaking the caller.
            MelonLogger.Msg($"[StationShip] MUSIC CHECK: ship {up:F0} m up, aboard {_inside:F2}, speakers playing {play} of {_spkMusic.Count}, silenced by the engine {mute}, volume {inside:F2}, nearest speaker {near:F1} m from your head and {nearEar:F1} m from your ears (the listener is {who}), big source {_big.volume:F2} at {(_big.transform.position - head).magnitude:F0} m, {other} ship sounds playing");
        }
        catch (Exception e)
        {
            MelonLogger.Warning("[StationShip] music check: " + e.Message);
        }
    }

    /// <summary>
    /// Redraws the jukebox on its own timer. 196 is 14 squared, so close means the head is within
    /// 14 m of the screen.
    /// </summary>
    private void JukeDraw()
    {
        if (_jukeScreen == null || Time.time < _nextJuke)
        {
            return;
        }

        bool close = Player.Head != null && (Player.Head.position - _jukeScreen.Quad.transform.position).sqrMagnitude < 196f;
        // Refreshes every 0.0667 s (15 per second) when close and a song is playing, otherwise
        // every 0.5 s.
        _nextJuke = Time.time + (close && _playing != null ? 0.06666667f : 0.5f);
        // 2025 is 45 squared: nothing is drawn while the head is more than 45 m from the hull,
        // though the timer has already moved on.
        if (Player.Head == null || (Player.Head.position - Hull.position).sqrMagnitude > 2025f)
        {
            return;
        }

        Track song = Current;
        string name = _missing ? "NOT ON THIS PC" : SongWord.ToUpperInvariant();
        // The track counts as loading while its file still has a pending Job.
        bool loading = song != null && song.File != null && song.File.Job != null;

        _jukeScreen.Clear();
        _jukeScreen.Page.TextMid(loading ? "LOADING" : _playing != null ? "NOW PLAYING" : "STOPPED", LaunchOffFlag, 64, Amber, 1);
        // Names of up to 16 characters use size 2. Longer ones drop to size 1 and are cut to 32
        // characters, so a 40-character name shows its first 32.
        if (name.Length <= 16)
        {
            _jukeScreen.Page.TextMid(name, LaunchOffFlag, 54, Green, 2);
        }
        else
        {
            _jukeScreen.Page.TextMid(name.Length > 32 ? name.Substring(0, 32) : name, LaunchOffFlag, 50, Green, 1);
        }

        _jukeScreen.Page.TextMid($"VOL {Mathf.RoundToInt(_sharedShown)}%  LAUNCH {(_launchOn ? "ON" : "OFF")}  EQ {ShipEq.PresetWord}", LaunchOffFlag, 36, White, 1);
        EqBars(close);
        // Clear comes first and Show last, so the text and the EQ bars of one refresh appear
        // together.
        _jukeScreen.Show();
    }

    /// <summary>
    /// step wraps modulo 8, so step 9 gets the colour of position 1. It uses the level and flash
    /// stored by the last LightStep.
    /// </summary>
    private Color SpeakerColor(int step) => SpeakerLight.At(_lightMode, step % 8, _lightClock, _lightLevel, _lightFlash, _lightColor);

    /// <summary>
    /// Advances the light clock every frame and calls JukeDraw every frame, which throttles itself.
    /// The rings themselves update every 0.05 s.
    /// </summary>
    private void LightStep()
    {
        _lightClock += Time.deltaTime;
        JukeDraw();
        if (Time.time < _nextLight || _rings[0] == null)
        {
            return;
        }

        _nextLight = Time.time + 0.05f;
        // 8100 is 90 squared: the rings are left unchanged while the head is more than 90 m from
        // the hull.
        if (Player.Head == null || (Player.Head.position - Hull.position).sqrMagnitude > 8100f)
        {
            return;
        }

        // A level of -1 is passed when no music is playing or it has faded out (fade 0.01 or
        // below).
        float level = -1f;
        float flash = 0f;
        if (_playing != null && _musicFade > 0.01f)
        {
            level = MusicTiming.Level(_playing.Env, _musicPos);
            float d = _musicPos - _playing.Drop;
            // During a launch track, the flash decays linearly over the 1.5 s after the drop: d =
            // 0.75 gives flash 0.5.
            if (_isLaunch && d >= 0f && d < 1.5f)
            {
                flash = 1f - d / 1.5f;
            }
        }

        // Stored so that SpeakerColor can reuse the same level and flash between light steps.
        _lightLevel = level;
        _lightFlash = flash;
        for (int i = 0; i < _rings.Length; i++)
        {
            _rings[i].SetColor(ColorId, SpeakerLight.At(_lightMode, i, _lightClock, level, flash, _lightColor));
        }

        // With the pref on, the fish tank LEDs follow ring 0's colour.
        if (StationMod.PrefTankLedLink.Value)
        {
            _fishTank?.SetLeds(SpeakerLight.At(_lightMode, 0, _lightClock, level, flash, _lightColor));
        }
    }

    /// <summary>
    /// Plays only clips whose name starts with "ship_", and only while aboard with voice speakers
    /// present. It returns false without playing anything otherwise.
    /// </summary>
    private bool VoiceOnSpeakers(string name, AudioClip clip)
    {
        if (clip == null || _spkVoice.Count == 0 || !name.StartsWith("ship_") || !Aboard())
        {
            return false;
        }

        foreach (AudioSource s in _spkVoice)
        {
            // Each voice speaker gets its own PlayOneShot, so the clip sounds from all of them at
            // once.
            s.PlayOneShot(clip);
        }

        MelonLogger.Msg($"[StationShip] VOICE Say_{name}: on {_spkVoice.Count} speakers");
        return true;
    }

    /// <summary>
    /// Seconds since the current phase began. PodEnter resets _podAt on every phase change.
    /// </summary>
    private float PodT => Time.time - _podAt;

    /// <summary>
    /// The outer door is held while Docked, or during Redock once 2.8 s have passed.
    /// </summary>
    private bool PodHoldsDoor => _pod != null && (_podPhase == PodPhase.Docked || (_podPhase == PodPhase.Redock && PodT > 2.8f));

    /// <summary>
    /// The pod sits on the door in every phase except Away and Landed.
    /// </summary>
    private bool PodOnDoor => _pod != null && _podPhase != PodPhase.Away && _podPhase != PodPhase.Landed;

    /// <summary>
    /// The pod holds the player if they are strapped in, standing in it, or in the tunnel while it
    /// is more than 90% extended.
    /// </summary>
    private bool PodHolds => _pod != null && (_podStrapped != null || MeInPod() || (_podTunnel > 0.9f && MeInTunnel()));

    private bool PodFlying => _podPhase == PodPhase.Sealing || _podPhase == PodPhase.Away || _podPhase == PodPhase.Return;

    /// <summary>
    /// Tests the feet in hull-local space against a box 2.6 m by 3.3 m by 2.0 m (x -6.5 to -3.9, y
    /// -2.6 to 0.7, z -0.65 to 1.35).
    /// </summary>
    private bool MeInTunnel()
    {
        RigManager rig = Player.RigManager;
        if (rig == null || rig.physicsRig == null)
        {
            return false;
        }

        Vector3 l = HullT.InverseTransformPoint(rig.physicsRig.rbFeet.position);
        return l.x > -6.5f && l.x < -3.9f && l.y > -2.6f && l.y < 0.7f && l.z > -0.65f && l.z < 1.35f;
    }

    private bool PodCapsHeld => _podCapsHeld;

    private void PodSetup()
    {
        // Returns null when the child is not found, so optional sound objects may stay null.
        static GameObject G(Transform cs, string cv)
        {
            Transform t = World.Deep(cs, cv);
            return t != null ? t.gameObject : null;
        }

        try
        {
            Transform root = World.Deep(Root, "EscapePod");
            // With no EscapePod the method returns without touching _pod.
            if (root == null)
            {
                MelonLogger.Msg("[StationShip] no escape pod on this ship (a pack older than 1.2.0)");
                return;
            }

            Transform tunnel = World.Deep(Root, "Airlock");
            PodParts p = new PodParts
            {
                Pod = root,
                Body = root.GetComponent<Rigidbody>(),
                Dock = World.Deep(HullT, "PodDock"),
                Hatch = World.Deep(root, "PodHatchPivot"),
                Chute = World.Deep(root, "PodChutePivot"),
                Tunnel = World.Deep(HullT, "AirTunnelPivot"),
                Flames = G(root, "PodFlames"),
                Hiss = G(root, "PodHiss"),
                Thrust = G(root, "PodThrust"),
                Pop = G(root, "PodPop"),
                Thud = G(root, "PodThud"),
                HatchMove = G(root, "PodHatchMove"),
                TunnelMove = G(tunnel, "PodTunnelMove"),
                Clamps = G(tunnel, "PodClamps"),
                Seats = root.GetComponentsInChildren<Seat>(true)
            };

            // These four parts are required. The exception goes to the catch below, which sets
            // _pod to null.
            if (p.Body == null || p.Dock == null || p.Hatch == null || p.Tunnel == null)
            {
                throw new Exception("pod parts missing");
            }

            p.ChuteScale = p.Chute.localScale;
            p.Collar = World.Deep(HullT, "AirCollarPivot");

            List<Rigidbody> loose = new List<Rigidbody>();
            // Loose bodies are every child rigidbody except the pod body and the Cover_ parts.
            foreach (Rigidbody rb in root.GetComponentsInChildren<Rigidbody>(true))
            {
                if (rb != p.Body && !rb.name.StartsWith("Cover_"))
                {
                    loose.Add(rb);
                }
            }

            Transform cover = World.Deep(root, "Cover_PODLAUNCH");
            p.Cover = cover;
            if (cover != null)
            {
                p.CoverHome = cover.localRotation;
            }

            p.Loose = loose.ToArray();

            List<HeldPart> held = new List<HeldPart>();
            // Unlike Loose, this list includes the covers, flagged as such. Each entry records its
            // local pose and interpolation mode as found at setup.
            foreach (Rigidbody rb in root.GetComponentsInChildren<Rigidbody>(true))
            {
                if (rb == p.Body)
                {
                    continue;
                }

                held.Add(new HeldPart
                {
                    B = rb,
                    T = rb.transform,
                    Lp = rb.transform.localPosition,
                    Lr = rb.transform.localRotation,
                    Cover = rb.name.StartsWith("Cover_"),
                    Was = rb.interpolation
                });
            }

            p.Held = held.ToArray();

            List<Collider> contacts = new List<Collider>();
            foreach (Collider c in root.GetComponentsInChildren<Collider>(true))
            {
                // Only trigger colliders named exactly "Contact" count as button contacts.
                // PodDispose re-enables them.
                if (c.isTrigger && c.name == "Contact")
                {
                    contacts.Add(c);
                }
            }

            p.Contacts = contacts.ToArray();

            _podCapsHeld = false;

            List<Collider> solid = new List<Collider>();
            foreach (Collider c in root.GetComponentsInChildren<Collider>(true))
            {
                if (!c.isTrigger)
                {
                    solid.Add(c);
                }
            }

            p.Solid = solid.ToArray();

            // Each pod seat's butt target, not the seat root, is placed on top of its own
            // anchor: that is where the butt sits on a real seat.
            foreach (Seat s in p.Seats)
            {
                try
                {
                    Transform attach = s.transform.parent;
                    // The first failing seat stops the loop, so any seats after it keep their
                    // original position.
                    s.transform.position += attach.position - s.buttTargetInWorld;
                }
                catch (Exception e)
                {
                    MelonLogger.Warning("[StationShip] pod seat line-up: " + e.Message);
                    break;
                }
            }

            Transform panel = World.Deep(root, "ModOverlay_PodPanel");
            if (panel != null)
            {
                // Each overlay is optional. A missing one stays null, and PodDispose uses ?. on
                // it.
                p.Panel = new Canvas(panel, 160, 36, true);
            }

            Transform sign = World.Deep(Root, "ModOverlay_PodSign");
            if (sign != null)
            {
                p.Sign = new Canvas(sign, 188, 40, true);
            }

            foreach (Camera c in root.GetComponentsInChildren<Camera>(true))
            {
                // If several cameras are named PodCam, the last one found wins.
                if (c.name == "PodCam")
                {
                    p.Cam = c;
                }
            }

            string[] cams = new string[] { "PodCamDown", "PodCamFront", "PodCamRear" };
            for (int i = 0; i < 3; i++)
            {
                // Fills the first three mount slots. Any mount not found stays null.
                p.Mounts[i] = World.Deep(root, cams[i]);
            }

            Transform view = World.Deep(root, "ModOverlay_PodCam");
            if (view != null)
            {
                p.CamName = new Canvas(view, 48, 22, true);
            }

            if (p.Cam != null)
            {
                // The pod camera starts disabled. PodDispose turns it off again.
                p.Cam.enabled = false;
            }

            Transform inside = World.Deep(root, "PodRgb");
            if (inside != null)
            {
                foreach (MeshRenderer mr in inside.GetComponentsInChildren<MeshRenderer>(true))
                {
                    // Saves each renderer's original shared material. Reading .material makes a
                    // per-renderer copy for the lights, which PodDispose puts back and destroys.
                    p.Restore.Add((mr, mr.sharedMaterial));
                    p.Rgb.Add(mr.material);
                }
            }

            // Kinematic, so the pod is moved by code through PodPose and not by physics.
            // Interpolation smooths its motion between physics steps.
            p.Body.isKinematic = true;
            p.Body.interpolation = RigidbodyInterpolation.Interpolate;
            foreach ((string o, string w) in new (string, string)[] { ("Btn_PODLAUNCH", "Send_PodLaunch"), ("Btn_PODHATCH", "Send_PodHatch"), ("Btn_PODRETURN", "Send_PodReturn"), ("Btn_PODRETURNOUT", "Send_PodReturnOut") })
            {
                // Only buttons found under the pod are registered with their message names.
                Transform b = World.Deep(root, o);
                if (b != null)
                {
                    _podHandButtons.Add((b, w));
                }
            }

            // _pod is assigned only after every part has been gathered, so a failed setup never
            // exposes a half-filled pod. The pod starts docked, with the hatch open and the tunnel
            // out.
            _pod = p;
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
        catch (Exception e)
        {
            // Any failure leaves no pod, and the pod code then stays idle.
            _pod = null;
            MelonLogger.Warning("[StationShip] escape pod not found or incomplete, it stays docked and does nothing: " + e.Message);
        }
    }

    /// <summary>
    /// Undoes setup-time changes: unstraps the rider, releases held parts, re-enables contacts,
    /// turns off the camera, disposes the canvases and restores the materials. _pod itself is not
    /// cleared.
    /// </summary>
    private void PodDispose()
    {
        if (_pod == null)
        {
            return;
        }

        PodUnstrap();
        foreach (HeldPart hp in _pod.Held)
        {
            if (hp.On && hp.B != null)
            {
                PodHold(hp, false);
            }
        }

        foreach (Collider c in _pod.Contacts)
        {
            if (c != null)
            {
                c.enabled = true;
            }
        }

        _podCapsHeld = false;

        if (_pod.Cam != null)
        {
            _pod.Cam.enabled = false;
        }

        _podCamLive = false;

        _pod.Panel?.Dispose();
        _pod.Sign?.Dispose();
        _pod.CamName?.Dispose();
        foreach ((Renderer r, Material m) in _pod.Restore)
        {
            try
            {
                if (r != null)
                {
                    Material cur = r.sharedMaterial;
                    r.sharedMaterial = m;
                    // Only a material that differs from the saved original is destroyed, so the
                    // shared one is never destroyed.
                    if (cur != null && cur != m)
                    {
                        UnityEngine.Object.Destroy(cur);
                    }
                }
            }
            catch
            {
            }
        }

        _pod.Restore.Clear();
        _pod.Rgb.Clear();
    }

    /// <summary>
    /// Checks the feet in pod-local space: within a horizontal radius of 1.45 m and between -0.4
    /// and 2.6 m high. Local (1, 0.5, 1) gives 2 against 2.1025, so it is inside.
    /// </summary>
    private bool MeInPod()
    {
        RigManager rig = Player.RigManager;
        if (_pod == null || rig == null || rig.physicsRig == null)
        {
            return false;
        }

        Vector3 l = _pod.Pod.InverseTransformPoint(rig.physicsRig.rbFeet.position);
        return new Vector2(l.x, l.z).sqrMagnitude < 1.45f * 1.45f && l.y > -0.4f && l.y < 2.6f;
    }

    /// <summary>
    /// Each animator flag is reset before it is acted on, so a press is used up even when there is
    /// no pod or this side is not Boss.
    /// </summary>
    private void PodButtons()
    {
        if (_a.GetBool("PodLaunch"))
        {
            _a.ResetTrigger("PodLaunch");
            if (_pod != null && Boss)
            {
                PodPress("Launch");
            }
        }

        if (_a.GetBool("PodHatch"))
        {
            _a.ResetTrigger("PodHatch");
            if (_pod != null && Boss)
            {
                PodPress("Hatch");
            }
        }

        if (_a.GetBool("PodReturn"))
        {
            _a.ResetTrigger("PodReturn");
            if (_pod != null && Boss)
            {
                PodPress("Return");
            }
        }
    }

    private void PodPress(string what)
    {
        MelonLogger.Msg($"[StationShip] ESCAPE POD {what} pressed, phase {_podPhase}");
        if (what == "Launch")
        {
            // Launch checks run in order: docked, then no tower run, then airlock not cycling. The
            // tower refusal is also shared, for 3 s.
            if (_podPhase != PodPhase.Docked)
            {
                Say("ESCAPE POD: NOT DOCKED");
                return;
            }

            if (_run != 0)
            {
                Say("ESCAPE POD: NOT AVAILABLE ON THE TOWER");
                _podRefusedUntil = Time.time + 3f;
                PodShare(true);
                return;
            }

            if (_airPhase == AirPhase.Vent || _airPhase == AirPhase.Count)
            {
                Say("ESCAPE POD: AIRLOCK CYCLING - WAIT");
                return;
            }

            // The hatch closes before the Sealing phase starts.
            _podHatchOpen = false;
            PodGo(PodPhase.Sealing, "ESCAPE POD LAUNCHING - SEALING");
        }
        else if (what == "Hatch")
        {
            // The hatch can only be toggled while Docked or Landed.
            if (_podPhase != PodPhase.Docked && _podPhase != PodPhase.Landed)
            {
                Say("ESCAPE POD: HATCH LOCKED IN FLIGHT");
                return;
            }

            _podHatchOpen = !_podHatchOpen;
            PodShare(true);
        }
        else if (what == "Return")
        {
            if (_podPhase == PodPhase.Return)
            {
                Say("ESCAPE POD: ALREADY RETURNING");
                return;
            }

            // Return is allowed only from Away or Landed, never during a tower run.
            if (_podPhase != PodPhase.Away && _podPhase != PodPhase.Landed)
            {
                Say("ESCAPE POD: ALREADY DOCKED");
                return;
            }

            if (_run != 0)
            {
                Say("ESCAPE POD: RETURN AFTER THE TOWER RUN");
                return;
            }

            if (_air != null && _airPhase is AirPhase.Vent or AirPhase.Count)
            {
                Say("ESCAPE POD: AIRLOCK CYCLING - WAIT");
                return;
            }

            Vector3 home = _pod.Body.position;
            Vector3 to = _pod.Dock.position;
            // Builds the flight from the body's current position and yaw to the dock, arriving
            // along the hull's -x axis.
            _podReturn = new ReturnPath(home, _pod.Body.rotation.eulerAngles.y, to, HullT.TransformDirection(Vector3.left));
            _podHatchOpen = false;
            MelonLogger.Msg($"[StationShip] ESCAPE POD returning from {home.ToString("F1")} to the dock at {to.ToString("F1")} ({(to - home).magnitude:F0} m): {_podReturn.Fly:F1} s of flight, docked in {_podReturn.Total + PodRedock:F1} s");
            PodGo(PodPhase.Return, "ESCAPE POD RETURNING TO SHIP");
        }
        else if (what == "ReturnNow")
        {
            // Skips the return flight and goes straight to Redock from Away, Landed or Return.
            if (_podPhase != PodPhase.Away && _podPhase != PodPhase.Landed && _podPhase != PodPhase.Return)
            {
                Say("ESCAPE POD: ALREADY DOCKED");
                return;
            }

            _podHatchOpen = false;
            PodGo(PodPhase.Redock, "ESCAPE POD RETURNED - DOCKING");
        }
    }

    /// <summary>
    /// Order matters: the phase and _podAt change first, so the PodShare that follows carries the
    /// new state. A null line skips the announcement.
    /// </summary>
    private void PodGo(PodPhase ph, string line)
    {
        PodEnter(ph, Time.time);
        if (line != null)
        {
            Say(line);
        }

        PodShare(true);
    }

    private void PodRun()
    {
        if (!Boss || _pod == null)
        {
            return;
        }

        float t = PodT;

        // A rider who is aboard but not pinned holds back release, but only for the first 7 s of
        // Sealing. At t = 7 the release goes ahead anyway.
        bool held = (_podStrapped != null || MeInPod()) && !_pinOn && t < 7f;
        if (_podPhase == PodPhase.Sealing && t >= PodSep && held && !_podWaitSaid)
        {
            _podWaitSaid = true;
            MelonLogger.Msg("[StationShip] escape pod: release waits for the rider lock");
        }

        if (_podPhase == PodPhase.Sealing && t >= PodSep && !held)
        {
            _podWaitSaid = false;
            Vector3 dock = _pod.Dock.position;
            // The pod inherits the hull's velocity at the dock point and leaves along the hull's
            // -x axis with the dock's yaw.
            Vector3 v = Hull.GetPointVelocity(dock);
            Vector3 away = HullT.TransformDirection(Vector3.left);
            float yaw = _pod.Dock.eulerAngles.y;
            float ground;
            // Searches up to 1200 m below the dock. If nothing is hit, ground is set SafeDistance
            // below the dock.
            if (GroundUnder(dock + Vector3.up * 2f, 1200f, out float hard))
            {
                ground = hard;
            }
            else
            {
                ground = dock.y - SafeDistance;
            }

            // A first path, used only to find where the pod will come down.
            PodPath guess = new PodPath(dock, yaw, v, away, ground);

            // The landing point is probed again from high above, where the pod comes down.
            if (GroundUnder(guess.LandPos + Vector3.up * 600f, 1300f, out float dead))
            {
                ground = dead;
            }

            // Rebuilt with the ground height found at the landing point.
            _podPath = new PodPath(dock, yaw, v, away, ground);
            _podYaw = yaw;
            MelonLogger.Msg($"[StationShip] ESCAPE POD away from {dock.ToString("F1")} at {v.magnitude:F1} m/s, ground {ground:F1}: lands in {_podPath.LandAt:F1} s at {_podPath.LandPos.ToString("F1")}, chute at {_podPath.ChuteAt:F1} s");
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
            _podHatchOpen = true;
            _podLate = true;
            PodShare(true);
        }
        else if (_podPhase == PodPhase.Return && _podReturn != null && t >= _podReturn.Total)
        {
            PodGo(PodPhase.Redock, "ESCAPE POD DOCKING");
        }
        else if (_podPhase == PodPhase.Redock && t >= 3f && !_podHatchOpen && t < PodRedock)
        {
            _podHatchOpen = true;
            PodShare(true);
        }
        else if (_podPhase == PodPhase.Redock && t >= PodRedock)
        {
            PodGo(PodPhase.Docked, "ESCAPE POD DOCKED");
        }
    }

    /// <summary>
    /// Re-entering the current phase only resyncs _podAt when the times differ by more than 0.25 s.
    /// With a local 10.0, an incoming 10.1 is ignored and 10.4 is taken.
    /// </summary>
    private void PodEnter(PodPhase ph, float at)
    {
        if (_podPhase == ph)
        {
            if (Mathf.Abs(_podAt - at) > 0.25f)
            {
                _podAt = at;
            }
            return;
        }

        PodPhase prev = _podPhase;
        // Logs rider-lock statistics for the phase being left. The average offset is shown in the
        // anchor's local axes, in cm.
        if (_pinOn && _pinPhaseSteps > 0)
        {
            Vector3 off = ((_podStrapped != null ? _podStrapped.transform : _pod.Pod).InverseTransformDirection(_pinSum / _pinPhaseSteps)) * 100f;
            MelonLogger.Msg($"[StationShip] escape pod: rider lock during {prev}: {_pinPhaseSteps} steps, most put back {_pinPhaseWorst * 100f:F1} cm, on average off the anchor fwd {off.z:+0.00;-0.00} up {off.y:+0.00;-0.00} side {off.x:+0.00;-0.00} cm");
        }

        _pinPhaseWorst = 0f;
        _pinPhaseSteps = 0;
        _pinSum = Vector3.zero;

        if (_podStrapped != null)
        {
            PodIgnoreRefresh("phase " + ph, null, false);
        }

        _podPhase = ph;
        _podAt = at;
        // Previous step time is set 0.0001 s below the phase time just entered.
        _podPrevT = Time.time - at - 0.0001f;
        _podLate = false;
        // The thud plays only on Away to Landed, and only when the landing began less than 2 s
        // ago. Entering with an older start time stays silent.
        if (ph == PodPhase.Landed && prev == PodPhase.Away && Time.time - at < 2f)
        {
            Sound(_pod.Thud);
        }

        if (ph == PodPhase.Redock)
        {
            // A Redock that follows a return flight keeps the rider. One entered any other way
            // unstraps them.
            if (prev == PodPhase.Return)
            {
                _podFromReturn = true;
            }
            else
            {
                PodUnstrap();
            }
        }

        if (ph == PodPhase.Sealing)
        {
            _podFromReturn = false;
        }

        // A player standing in the pod at Sealing or Return is freed from any other seat and then
        // strapped into the pod.
        if (ph == PodPhase.Sealing || ph == PodPhase.Return)
        {
            if (MeInPod())
            {
                if (_strapped != null)
                {
                    Unstrap();
                }

                PodStrap(null);
            }
        }

        ArkBus.Line($"escape pod {prev} -> {ph}");
    }
}
