/*
 * Runs the ship's per-frame behaviour and its network sharing. Update walks the named steps in
 * _frame in list order and isolates each one's exceptions. The steps read and write the animator
 * _a's bools, integers and triggers, and compare many _was* fields with the current state to act
 * on rising or falling edges. Those steps cover piloting input, beacon locking, safety sync, the
 * close-range guard, strike-marker grounding, TALK voice transmit and weapon state. Requests go
 * through Ask to the boss, who applies them, while state leaves as events, a compact flag word and
 * a full snapshot for late joiners.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using BoneLib;
using MelonLoader;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.Warehouse;
using Il2CppUltEvents;

namespace StationShip
{
    internal sealed partial class Station : INetThing
    {
        /// <summary>
        /// Returns false unless this hand holds the stick or squeezes harder than 0.3 within 0.3 m
        /// of the handle. Otherwise it records the grip, marks the ship as piloted, and handles
        /// zoom on the thumbstick plus B and A, which act once per press.
        /// </summary>
        private bool Hand_(Hand hand, BaseController c, bool left, bool fly)
        {
            if (hand == null || c == null) return false;
            float grip = c.GetGripForce();
            bool onStick = InHand(hand, _stick);
            // Comparing squared distance against 0.3 * 0.3 gives the 0.3 m radius without a square
            // root.
            bool onHandle = grip > 0.3f && (hand.transform.position - _stickHandle.position).sqrMagnitude < 0.3f * 0.3f;
            if (!onStick && !onHandle) return false;
            _holdWord = onStick ? "GRAB" : "SQUEEZE";
            // _grip only rises here, keeping the larger of its current value and this hand's grip.
            _grip = Mathf.Max(_grip, grip);
            Vector2 th = ThumbGate.Read(c, left);
            float zoomIn = th.y;
            _piloting = true;
            // The flying hand's stick is stored for steering, and clearing zoomIn keeps that same
            // push from also changing zoom.
            if (fly) { _thumb = th; zoomIn = 0f; }   // the other thumb flies, never zooms
            // Zoom needs a push past 0.6 and repeats at most every 0.3 s of unscaled time, so
            // holding the stick steps zoom rather than racing through it.
            if (Mathf.Abs(zoomIn) > 0.6f && Time.unscaledTime >= _nextZoom)
            {
                _nextZoom = Time.unscaledTime + 0.3f;
                int z = _a.GetInteger("Zoom");
                // Zoom stays within 0 to 4: at 2 a downward push gives 1, while at 4 an upward
                // push clamps back to 4 and nothing is sent.
                int nz = Mathf.Clamp(z + (zoomIn > 0 ? 1 : -1), 0, 4);
                if (nz != z) Send("Send_ZOOM" + nz);
            }
            bool b = c.GetBButton();
            // _bDown holds last frame's button, so a held B sends one toggle rather than one per
            // frame.
            if (b && !_bDown) Send("Send_SwFLY");
            _bDown = b;
            bool a = c.GetAButton();
            if (a && !_aDown) Send("Send_SwLIGHT");
            _aDown = a;
            return true;
        }
        // How far a point is from the hull, measured against the hull's length rather than its middle.
        private float DistanceToOwn(Vector3 p)
        {
            Vector3 l = HullT.InverseTransformPoint(p);   // in the hull's own axes, hull centre at zero
            // dz is zero anywhere along the hull from -22 to ShipHalf and grows only past either
            // end; height in hull axes is ignored. With ShipHalf 30, a local point (3, y, 40)
            // gives dz 10 and distance about 10.44.
            float dz = l.z - Mathf.Clamp(l.z, -22f, ShipHalf);
            return new Vector2(l.x, dz).magnitude;
        }
        /// <summary>
        /// With next set, this cycles to the following beacon; otherwise it keeps a lock that is
        /// still listed, or falls back to the beacon nearest the hull. It returns null when no
        /// beacons exist.
        /// </summary>
        private Transform Pick(bool next)
        {
            var all = World.Beacons;
            if (all.Count == 0) return null;
            // If _target is no longer listed, IndexOf gives -1 and (−1 + 1) % Count picks the
            // first beacon.
            if (next && _target != null && all.Count > 1) { int i = all.IndexOf(_target); return all[(i + 1) % all.Count]; }
            if (_target != null && all.Contains(_target)) return _target;   // a lock sticks once chosen
            Transform best = null; float bd = float.MaxValue;
            foreach (var t in all)
            {
                float d = (t.position - Hull.position).sqrMagnitude;
                if (d < bd) { bd = d; best = t; }
            }
            return best;
        }
        private static void Lock(Transform b)
        {
            // Turning Beep off and then on again reactivates it even when it was already active,
            // so its activation behaviour replays on every lock.
            var beep = World.Deep(b, "Beep").gameObject;
            beep.SetActive(false); beep.SetActive(true);
            World.Deep(b, "LockedLight").gameObject.SetActive(true);
        }
        private static void Unlock(Transform b)
        {
            if (b == null) return;
            World.Deep(b, "LockedLight").gameObject.SetActive(false);
        }
        private static void Remove(Transform b)
        {
            if (b == null) return;
            // The beacon leaves World.Beacons first, so Pick can no longer choose it whatever
            // happens below.
            World.Beacons.Remove(b);
            Poolee p = b.GetComponentInParent<Poolee>();
            // The early return skips Destroy only when Despawn succeeds; if it throws, the pooled
            // object is destroyed instead.
            try { if (p != null) { p.Despawn(); return; } } catch { }    // pooling can be absent
            UnityEngine.Object.Destroy(p != null ? p.gameObject : b.root.gameObject);
        }
        private void Beacon()
        {
            // Beacon mode is on only while the integer is exactly 1.
            bool on = _a.GetInteger("BeaconMode") == 1;
            bool next = _a.GetBool("BeaconNext");
            // BeaconNext is a trigger, so it is reset here to act on exactly one request.
            if (next) _a.ResetTrigger("BeaconNext");
            if (!on)
            {
                if (_target != null) { Unlock(_target); _target = null; }
                return;
            }
            Transform t = Pick(next);
            if (t != _target)
            {
                // Unlock ignores null, so this is fine when there was no previous lock.
                Unlock(_target);
                _target = t;
                if (_target != null) Lock(_target);
            }
            bool have = _target != null;
            // The fire control and target mark show only with a lock; the three "no beacon" panels
            // show the opposite.
            _fireT.gameObject.SetActive(have);
            _noBeacon.SetActive(!have); _noBeaconMain.SetActive(!have); _wallNone.SetActive(!have);
            _mark.gameObject.SetActive(have);
            if (have)
            {
                // The probe is made kinematic so physics does not pull it off the spot it is moved
                // to, 0.2 above the target.
                if (!_probe.isKinematic) { _probe.isKinematic = true; }
                _probeT.position = _target.position + Vector3.up * 0.2f;
            }
        }
        /// <summary>
        /// Keeps the ship's safety lamp and the mod's safety preference in agreement. A local
        /// toggle outside a lobby writes the preference. A changed SafetyVersion or the first
        /// sighting schedules an apply, which presses the switch every 0.6 s until the lamp matches
        /// PrefSafety.Value.
        /// </summary>
        private void Safety()
        {
            bool on = _safeOn.gameObject.activeSelf;
            if (!_safeSeen)
            {
                // On first sight no switch is pressed for 1.5 s, and in a lobby no apply is
                // scheduled at all.
                _safeSeen = true; _lastSafe = on; _safetyVersion = StationMod.SafetyVersion;
                _applyAt = Time.time + 1.5f; _wantApply = !ArkNet.InLobby;
            }
            if (on != _lastSafe)
            {
                _lastSafe = on;
                // Taking the new version straight after SetSafety stops the check below from
                // treating this ship's own write as an outside change.
                if (!ArkNet.InLobby && !_wantApply) { StationMod.SetSafety(on); _safetyVersion = StationMod.SafetyVersion; }
            }
            if (_safetyVersion != StationMod.SafetyVersion) { _safetyVersion = StationMod.SafetyVersion; _wantApply = true; }
            if (!_wantApply || Time.time < _applyAt) return;
            // Once lamp and preference agree, the pending apply is dropped without sending
            // anything.
            if (on == StationMod.PrefSafety.Value) { _wantApply = false; return; }
            _applyAt = Time.time + 0.6f;
            Send("Send_SwSAFETY");
        }
        // The hull announces its own doors while they move.
        private void DoorVoice()
        {
            // Rising speaks only on the frame a door state turns on, not for every frame it stays
            // on.
            if (Rising(Door("Opening"), ref _wasOpening)) SpeakHere("ship_hull_opening");
            if (Rising(Door("Closing"), ref _wasClosing)) SpeakHere("ship_hull_closing");
        }
        private void Guard(bool striking)
        {
            // With safety off the fire control is always shown and no close-range warning or abort
            // applies.
            if (!_safeOn.gameObject.activeSelf)
            {
                _fireD.gameObject.SetActive(true); _abortSent = false;
                _wallClose.SetActive(false);
                return;
            }
            bool close = DistanceToOwn(_strike.position) < SafeDistance;
            // The warning line plays once as the strike point comes within SafeDistance of the
            // hull while the armed lamp is visible.
            if (Rising(close && _armedLamp.activeInHierarchy, ref _wasCloseArmed))
                SpeakHere("ship_target_too_close");
            _fireD.gameObject.SetActive(!close);
            // The too-close panels are updated only while Beacon has a lock showing the fire
            // control.
            if (_fireT.gameObject.activeSelf)
            {
                _tooClose.SetActive(close); _tooCloseMain.SetActive(close); _wallClose.SetActive(close);
            }
            // The attack cancels itself the moment the gap shuts.
            if (close && striking && !_abortSent)
            {
                // Only the boss broadcasts Abort, but every machine sets _abortSent so the request
                // is not repeated while the strike continues.
                if (Boss) TriggerAll("Abort");
                _abortSent = true;
            }
            // The flag rearms only after striking stops, allowing one abort per strike.
            if (!striking) _abortSent = false;
        }
        private void Ground()
        {
            // Below a combined aim offset of 1 the strike marker sits at the fixed local height
            // -0.15 and the cached ground is cleared.
            float lean = Mathf.Abs(_aimF.localPosition.x) + Mathf.Abs(_aimR.localPosition.z);
            Vector3 lt = _strike.localPosition;
            if (lean < 1f)
            {
                if (lt.y != -0.15f) { lt.y = -0.15f; _strike.localPosition = lt; }
                _groundY = float.NaN;
                return;
            }
            if (Time.time >= _nextGround)
            {
                _nextGround = Time.time + 0.1f;
                // The ray starts GroundFromAbove over the ship root's height, straight above the
                // strike point, so it comes down onto the terrain below the ship.
                Vector3 o = _strike.position; o.y = Root.position.y + GroundFromAbove;
                // Ground is sampled at most every 0.1 s; hits from RaycastNonAlloc are not sorted,
                // so the loop keeps the highest usable one.
                int n = Physics.RaycastNonAlloc(o, Vector3.down, GroundHits, 1800f, -1, QueryTriggerInteraction.Ignore);
                float peak = float.MinValue;
                for (int i = 0; i < n; i++)
                {
                    RaycastHit hit = GroundHits[i]; Collider hc = hit.collider;
                    if (hc == null || hc.transform.IsChildOf(Root)) continue;
                    Rigidbody r = hc.attachedRigidbody;
                    // Light dynamic bodies under 1000 mass are skipped, as are the ship's own
                    // colliders, so loose props do not lift the marker.
                    if (r != null && !r.isKinematic && r.mass < 1000f) continue;
                    if (hit.point.y > peak) peak = hit.point.y;
                }
                // With no usable hit the last known ground height stays in place.
                if (peak > float.MinValue) _groundY = peak;
            }
            if (float.IsNaN(_groundY)) return;
            // Frame-rate independent smoothing: at 60 fps, 1 − e^(−6 × 0.0167) ≈ 0.095, so the
            // marker closes about a tenth of the gap each frame.
            lt.y = Mathf.Lerp(lt.y, _groundY - _aimR.position.y,
                              1f - Mathf.Exp(-Time.deltaTime * 6f));
            _strike.localPosition = lt;
        }
        private void Talk()
        {
            bool live = ArkNet.InLobby;
            bool talktick = live && StationMod.PrefTalk.Value;
            bool lampOn = _talkLamp.activeSelf;
            // When the TALK lamp comes on, this logs the settings and mics and tells the player
            // why voice cannot go out if there is no lobby or the preference is off.
            if (lampOn && !_talking)
            {
                _talkSince = Time.time;
                MelonLogger.Msg($"[StationShip] TALK: on air. Lobby {live}, BoneMenu TALK option {StationMod.PrefTalk.Value}, chosen mic \"{StationMod.PrefTalkMic.Value}\", mics found: {VoiceTx.Devices()}");
                if (!live) World.Notify("TALK needs a Fusion lobby");
                else if (!talktick) World.Notify("Turn on TALK button (live voice) in BoneMenu");
            }
            if (!lampOn && _talking) MelonLogger.Msg("[StationShip] TALK: off air");
            _talking = lampOn;
            // The TALK button is released when live voice is not allowed or after 90 s on air.
            if (lampOn && (!talktick || Time.time - _talkSince > 90f)) _talkRelease.Invoke();
            // The talk mic is kept open while the lamp is on and closed only after 2 s off, so
            // quick re-presses reuse it.
            if (lampOn) { _talkLast = Time.time; TalkMic.Begin(); }
            else if (TalkMic.Active && Time.time - _talkLast > 2f) TalkMic.End();
            Transmit(lampOn && live, live);
            if (_gTalk.activeSelf != talktick) _gTalk.SetActive(talktick);
            // These three indicators change only when their wanted state differs, showing voice
            // on, no lobby, or the preference being off.
            if (_gSolo.activeSelf != !live) _gSolo.SetActive(!live);
            bool gpref = live && !talktick;
            if (_gPref.activeSelf != gpref) _gPref.SetActive(gpref);
        }
        private void Transmit(bool on, bool lobby)
        {
            bool hear = lobby && StationMod.PrefHearSelf.Value;
            // Hearing oneself is reapplied only when the wanted value changes, and _hearOk keeps
            // whether that last call succeeded.
            if (hear != _hearApplied) { _hearApplied = hear; _hearOk = VoiceTx.HearSelf(Root, _voiceOut, hear); }
            if (_txPanel.activeSelf != on) _txPanel.SetActive(on);
            // Off air resets the meter and makes the next on-air frame log at once.
            if (!on) { _txLevel = 0f; _nextTxLog = 0f; if (_wallTx.activeSelf) _wallTx.SetActive(false); return; }
            VoiceTx.State v = VoiceTx.Read();
            // The meter jumps up to a louder level but falls by at most MostSlope per second, so
            // peaks fade rather than flicker.
            _txLevel = Mathf.Max(v.Level, Mathf.MoveTowards(_txLevel, 0f, MostSlope * Time.deltaTime));
            _txBar.localScale = new Vector3(0.19f * _txLevel, 1f, 1f);
            if (_wallTx.activeSelf != v.Sending) _wallTx.SetActive(v.Sending);
            if (_txLight.activeSelf != v.Sending) _txLight.SetActive(v.Sending);
            if (_txMuted.activeSelf != v.Muted) _txMuted.SetActive(v.Muted);
            // The detailed voice log is limited to once a second.
            if (Time.time < _nextTxLog) return;
            _nextTxLog = Time.time + 1f;
            VoiceTx.MicState ms = VoiceTx.Mic();
            Vector3 sp = _voiceOut.transform.position;
            MelonLogger.Msg($"[StationShip] Voice TX: {(v.Sending ? "SENDING" : "nothing to send")}, level {v.Level:0.00}, sound at ({sp.x:0}, {sp.y:0}, {sp.z:0}), {Vector3.Distance(sp, _strike.position):0} m from the target, {(Player.Head != null ? Vector3.Distance(Player.Head.position, sp) : 0f):0} m from you, TALK mic {TalkMic.Current}, Fusion reads \"{ms.Name}\", recording {ms.Recording}, samples moving {ms.Position != _txPos}, muted {v.Muted}, can talk {v.CanTalk}, {(hear && _hearOk ? "hearing myself" : "not hearing myself")}");
            _txPos = ms.Position;
            // If the chosen mic sent nothing at level 0 after MostSlope seconds on air, TALK falls
            // back to Fusion's mic for the rest of this press.
            if (TalkMic.Active && !v.Sending && v.Level <= 0f && Time.time - _talkSince > MostSlope)
            {
                MelonLogger.Warning($"[StationShip] {TalkMic.Current} gives only silence: going back to Fusion's mic for this TALK");
                World.Notify($"{TalkMic.Current} is silent. Using Fusion's mic");
                TalkMic.GiveUp();
            }
        }
        private void Weapons()
        {
            // FireMine is consumed here and its time kept, so a press can be matched to the shot
            // that follows.
            if (_a.GetBool("FireMine"))
            {
                _a.SetBool("FireMine", false);
                _pressAt = Time.time;
            }
            bool fired = State("Countdown") || State("Charge") || State("Deploy");
            // Ownership is decided once, on the frame the weapon enters countdown, charge or
            // deploy.
            if (fired && !_wasFired)
            {
                // Offline every shot is this player's; in a lobby only one pressed here just before.
                Mine = !BlastNet.InLobby || Time.time - _pressAt < 1.5f;
                MelonLogger.Msg("[StationShip] shot fired by " + (Mine ? "me: I apply its damage" : "another player"));
            }
            _wasFired = fired;
            bool beam = State("Beam");
            if (beam && !_wasBeam)
            {
                _laser.Begin();
                SpeakHere("ship_laser_firing");
            }
            // Only the owner steps the laser along the strike point; other machines just begin,
            // end and update it.
            if (beam && Mine) _laser.Step(_strike.position);
            if (!beam && _wasBeam) _laser.End();
            _wasBeam = beam;
            _laser.Update();
            bool done = State("Impact");
            // The blast starts when Impact has just ended and the state machine is in Cool.
            if (_wasImpact && !done && State("Cool"))
            {
                int y = 1;
                // The last active yield wins; with none active y stays 1.
                for (int i = 0; i < _yields.Length; i++) if (_yields[i].gameObject.activeSelf) y = i;
                // Yield index sets the blast radius: 0 gives 8, 2 gives 35, 3 gives 70, and 1 or
                // any other index gives 18.
                Blast.Start(_strike.position, y == 3 ? 70f : y == 2 ? 35f : y == 0 ? 8f : 18f, Mine);
                SpeakHere("ship_impact");
            }
            _wasImpact = done;
        }
        /// <summary>
        /// The array order is the order the steps run, and each name labels that step's errors in
        /// Update.
        /// </summary>
        private (string, Action)[] BuildSteps()
        {
            return new (string, Action)[]
            {
                ("boss", BossWatch),
                ("standing", () => { if (Parked && _pending == 0 && _run == 0 && !_gliding) KeepStanding(); }),
                ("glide", GlideStep),
                ("tower", TowerUpdate),
                ("buttons", ShipButtons),
                ("airlock", AirStep),
                ("pod", PodStep),
                ("keypads", KeyStep),
                ("movies", MovieStep),
                ("sit", SitStep),
                ("pending", () => { if (Boss) Pending(); }),
                ("blast", BlastSound.Warm),
                ("stick", () =>
                {
                    // Stick input is read only while _run is 0; at any other run value, piloting
                    // and thumb input are cleared.
                    if (_run == 0) { StickInput(); return; }
                    _piloting = false;
                    _thumb = Vector2.zero;
                }),
                ("pilot", PilotShare),
                ("keepstick", KeepStick),
                ("music", MusicStep),
                ("lights", LightStep),
                ("fish", () => { _fishTank?.Step(_run != 0 || Sim.Moving); }),
                ("dimmer", DimStep),
                ("doors", DoorVoice),
                ("sounds", SoundWatch),
                ("fly", FlyWatch),
                ("aim", AimSpeed),
                ("camera", CameraBeat),
                ("spawners", () =>
                {
                    // Every step resets each spawner's world rotation to upright, whatever the
                    // ship is doing.
                    foreach (CrateSpawner sp in _spawners)
                        if (sp != null) sp.transform.rotation = Quaternion.identity;
                }),
                ("beacon", Beacon),
                ("safety", Safety),
                ("shake", ShakeStep),
                ("talk", Talk),
                ("voicelines", () =>
                {
                    bool say = StationMod.PrefVoiceLines.Value;
                    // Both objects follow the voice-lines preference and are only touched when
                    // _sayOn disagrees with it.
                    if (_sayOn.activeSelf != say) { _sayOn.SetActive(say); _bcAllowed.SetActive(say); }
                }),
                ("weapons", Weapons),
                ("guard", () => { Guard(Striking); }),
                ("ground", Ground),
                ("beams", Beams),
                ("screens", Screens),
                ("wall", WallPanels),
                ("strike", StrikeEnd),
            };
        }
        public void Update()
        {
            // One failing step does not stop the steps after it.
            foreach (var s in _frame)
            {
                string name = s.Item1;
                Action step = s.Item2;
                try { step(); }
                catch (Exception e)
                {
                    // TryGetValue leaves n at 0 for a new name, so each step logs its first three
                    // failures and then stays silent.
                    int n; _stepErrors.TryGetValue(name, out n); _stepErrors[name] = n + 1;
                    if (n < 3) MelonLogger.Warning($"[StationShip] ship {Uid}, {name}: {e}");
                }
            }
        }
        private void ShakeStep()
        {
            bool hitOn = _shockHit.activeInHierarchy, endOn = _shockEnd.activeInHierarchy;
            if ((hitOn && !_hitWasOn) || (endOn && !_endWasOn))
                ImpactShake.Big(_shockHit.transform.position);
            _hitWasOn = hitOn; _endWasOn = endOn;
            if (State("Beam") && Time.time >= _nextPulse)
            {
                _nextPulse = Time.time + 1.1f;
                ImpactShake.Pulse(_shockHit.transform.position);
            }
        }
        private void StrikeEnd()
        {
            bool striking = State("Beam") || State("Impact");
            if (_wasStriking && !striking && _a.GetInteger("BeaconMode") == 1 && _target != null)
            { Remove(_target); _target = null; }
            _wasStriking = striking;
        }
        // LateUpdate is after every Update, so a spike seen here was a frame a player stalled in.
        public void LateUpdate()
        {
            // Frame times are recorded only while the simulation is moving.
            if (!Sim.Moving) return;
            float ms = Time.unscaledDeltaTime * 1000f;
            if (ms > _worstFrame) _worstFrame = ms;
        }
        public ushort Uid { get; set; }
        public Transform RootT { get { return Root; } }
        public int Type { get { return 0; } }
        public float Born { get { return _born; } }
        public bool Disposed { get; private set; }
        public bool Boss { get { return ArkBus.Boss; } }
        public void NoteInput() { _lastInput = Time.time; }
        /// <summary>
        /// Input counts as recent by NetRules' test of the last NoteInput time against now.
        /// </summary>
        private bool Pressed { get { return NetRules.PressedRecently(_lastInput, Time.time); } }

        /// <summary>
        /// The returned index is the entry's position in _entries, which RunEntry later uses to
        /// find it again.
        /// </summary>
        public int EntryIndex(TriggerEvents3D te) { _entries.Add(te); return _entries.Count - 1; }
        public void RunEntry(int index, byte who)
        {
            // An out-of-range index is logged and ignored, not thrown.
            if (index < 0 || index >= _entries.Count)
            { ArkBus.Log($"ignored button {index}: this ship has {_entries.Count}"); return; }
            NoteInput();
            // Applying is raised around the replayed trigger and always lowered in finally, even
            // when the trigger throws.
            ArkBus.Applying++;
            // The button is replayed by calling its enter handler with the entry's own collider.
            try { _entries[index].OnTriggerEnter(_entries[index].GetComponent<Collider>()); }
            catch (Exception e) { MelonLogger.Warning("[StationShip] NET: button failed: " + e.Message); }
            finally { ArkBus.Applying--; }
            // Clearing FireMine after another player's action stops Weapons from counting their
            // shot as this player's.
            if (who != ArkBus.Me) _a.SetBool("FireMine", false);
        }
        public void RunSend(string name, byte who)
        {
            UltEventHolder h;
            // Each RPC holder is found once under the root by "RPC_" + name and then cached.
            if (!_rpcs.TryGetValue(name, out h)) { h = World.Deep(Root, "RPC_" + name).GetComponent<UltEventHolder>(); _rpcs[name] = h; }
            NoteInput();
            ArkBus.Applying++;
            try { h.Invoke(); }
            catch (Exception e) { MelonLogger.Warning("[StationShip] NET: " + name + " failed: " + e.Message); }
            finally { ArkBus.Applying--; }
            if (who != ArkBus.Me) _a.SetBool("FireMine", false);
        }
        private void DropTriggers()
        {
            // Only triggers still set are reset, so stale boss triggers cannot fire later.
            foreach (string trig in BossTriggers)
                if (_a.GetBool(trig)) _a.ResetTrigger(trig);
        }
        public void Ask(string what, float a = 0f, float b = 0f, float c = 0f,
                        float d = 0f, float e = 0f)
        {
            NoteInput();
            // The boss applies its own requests directly as itself; others forward the request
            // with this ship's Uid.
            if (Boss) { AskIn(what, new[] { a, b, c, d, e }, ArkBus.Me); return; }
            ArkBus.Ask(Uid, what, new[] { a, b, c, d, e });
        }
        public void AskIn(string what, float[] n, byte who, string text = "")
        {
            // Missing or short argument arrays read as 0.
            float N(int i) { return n == null || i >= n.Length ? 0f : n[i]; }
            NoteInput();
            // Locked requests from a player without a key are refused and that player is told.
            if (KeyLock.LockedAsk(what) && !_lock.Has(who)) { KeyDenyTo(who, what); return; }
            switch (what)
            {
                case "Land": PressLand(); break;
                case "Stop": PressStop(); break;
                case "MusicState": MusicMessage(-2f, new Vector3(N(0), N(1), N(2)), N(3), N(4)); MusicShare(); break;
                case "Dim": DimSet(N(0), N(1) > 0.5f, true); break;
                case "ResetShip": World.Restart(this, 0); break;
                case "AirRoom": case "AirEject":
                    if (_air != null) { AirPress(what); break; }
                    Say("NO AIRLOCK: THIS SHIP'S PACK IS OLDER THAN 1.1.0"); break;
                case "PodLaunch": case "PodReturn": case "PodHatch":
                    if (_pod != null)
                    { PodPress(what == "PodReturn" && _podPhase == PodPhase.Return ? "ReturnNow" : what.Substring(3)); break; }
                    Say("NO ESCAPE POD: THIS SHIP'S PACK IS OLDER THAN 1.2.0"); break;
                case "KeyUnlock": case "KeyRemove": case "KeyLock":
                    KeyAsk(what, n, who); break;
                case "Movie": MovieAsk(n, text, who); break;
                case "Seat": SeatAsk(n, text, who); break;
                // Any name not listed here is passed to Command.
                default: Command(what); break;
            }
        }
        private void Show(ArkEvent e, string a, string b = "", uint flag = 0)
        {
            // Events go out only from the boss in a lobby for a ship with a nonzero Uid, and
            // always reliably.
            if (!ArkNet.InLobby || !Boss || Uid == 0) return;
            ArkNet.SendWire(new ArkWire { Kind = ArkKind.Event, Uid = Uid, Index = (int)e, Text = a, Text2 = b, Flags = flag }, true);
        }
        /// <summary>
        /// Each of these acts locally first, then mirrors the same action to other players through
        /// Show.
        /// </summary>
        private void TriggerAll(string name) { _a.SetTrigger(name); Show(ArkEvent.Trigger, name); }
        private void SoundAll(GameObject s, string word) { Sound(s); Show(ArkEvent.Sound, word); }
        private void TowerShow(string big, string small) { _tw?.Show(big, small); Show(ArkEvent.TowerShow, big, small); }
        private void NotifyAll(string line) { World.Notify(line); Show(ArkEvent.Notify, line); }
        private ShipState StateNow()
        {
            // Seq counts up on every call and wraps within a ushort.
            var s = new ShipState { Seq = (ushort)++_shareSeq };
            s.Tower = _tw != null && !_tw.Gone ? _tw.Uid : (ushort)0;
            s.Run = (byte)_run;
            s.Phase = (int)Sim.Phase;
            s.Pending = (int)_pending;
            s.Flying = _flying;
            s.Frozen = _frozen;
            s.DoorFree = _doorFree.activeSelf;
            s.Flames = _flames.activeSelf;
            s.Belts = _belts;
            s.Auto = _auto;
            s.FlatDone = _flatDone;
            s.HostTime = ArkBus.NetNow;
            // The shared clock is the load timer, the countdown or the climb timer, chosen by the
            // current run.
            s.Clock = _run == Run.Load ? _tt : _run == Run.Count ? _cnt : _climbT;
            s.Rate = _rate;
            s.Yaw = _flatYaw;
            s.Height = _height2;
            s.LegU = _legU;
            s.Crane = StationMod.CraneSpeed;
            s.RootYaw = Root.eulerAngles.y;
            s.SimClock = Sim.Clock;
            s.HullPos = Hull.position;
            s.HullEuler = Hull.rotation.eulerAngles;
            s.RootPos = Root.position;
            s.Pivot = _flatPivot;
            s.Home = Sim.Home;
            s.LastPos = _lastPos;
            s.Seg = Sim.Seg;
            return s;
        }
        /// <summary>
        /// Packs the state into bits: run in 0–2, phase in 3–5, pending in 6–7, seven booleans in
        /// 8–14, segment kind in 15–16. Wider values are cut to their masks. For example, run 2,
        /// phase 1 and flying give 2 + 8 + 256 = 266.
        /// </summary>
        private uint Flags()
        {
            uint n = (uint)_run & 7;
            n |= ((uint)Sim.Phase & 7u) << 3;
            n |= ((uint)_pending & 3u) << 6;
            if (_flying) n |= 1u << 8;
            if (_frozen) n |= 1u << 9;
            if (_doorFree.activeSelf) n |= 1u << 10;
            if (_flames.activeSelf) n |= 1u << 11;
            if (_belts) n |= 1u << 12;
            if (_auto) n |= 1u << 13;
            if (_flatDone) n |= 1u << 14;
            n |= ((uint)Sim.Seg.Kind & 3u) << 15;
            return n;
        }
        // Two rates: the pose while flying every 0.05 s, the full state once a second or at once on a change.
        private void NetShare()
        {
            if (!ArkNet.InLobby || !Boss || Uid == 0) return;
            // Only a flying ship sends its pose, carrying host time, position, rotation and
            // velocity.
            if (_flying && Time.time >= _nextPose)
            {
                _nextPose = Time.time + 0.05f;
                Vector3 p = Hull.position, e = Hull.rotation.eulerAngles, v = _flyVel;
                ArkNet.SendWire(new ArkWire
                {
                    Kind = ArkKind.Pose,
                    Uid = Uid,
                    Seq = ++_poseSeq,
                    Nums = new float[] { ArkBus.NetNow, p.x, p.y, p.z, e.x, e.y, e.z, v.x, v.y, v.z }
                }, false);                             // unreliable: 20 a second
            }
            uint flags = Flags();
            float seg = Sim.Seg.Start;
            ushort tower = _tw != null && !_tw.Gone ? _tw.Uid : (ushort)0;
            // A change in flags, segment start, rate or tower counts as a change and is sent at
            // once.
            bool changed = flags != _sentFlags || seg != _sentSegStart || _rate != _sentRate || tower != _sentTower;
            // Without a change the full state repeats only once a second.
            if (!changed && Time.time < _nextShare) return;
            _nextShare = Time.time + 1f;
            if (changed)
            {
                ArkBus.Log($"ship {Uid} now: run {_run}, phase {Sim.Phase}, pending {_pending}, flying {_flying}");
                _sentFlags = flags; _sentSegStart = seg; _sentRate = _rate; _sentTower = tower;
            }
            // Changed state goes reliably, while the routine once-a-second repeat goes unreliably.
            ArkNet.SendWire(StateNow().ToWire(Uid), changed);   // unreliable when nothing changed
        }
        // Everything a late joiner needs.
        public void SendSnapshot(byte who)
        {
            // Packs each part's active flag into bytes, eight per byte starting at the low bit;
            // ten parts give two bytes, the second holding parts 8 and 9 in bits 0 and 1.
            var objs = new List<byte>();
            var list = SnapObjects();
            byte acc = 0;
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i].activeSelf) acc |= (byte)(1 << (i % 8));
                // The last byte is flushed even when partly filled; Index carries the part count
                // so unused bits can be told apart.
                if (i % 8 == 7 || i == list.Count - 1) { objs.Add(acc); acc = 0; }
            }
            var nums = new List<float>();
            foreach (string bo in BoolParams) nums.Add(_a.GetBool(bo) ? 1f : 0f);
            foreach (string it in IntParams) nums.Add(_a.GetInteger(it));
            // Door code: 0 closed, 1 open, 2 otherwise.
            nums.Add(Door("Closed") ? 0f : Door("Open") ? 1f : 2f);
            nums.Add(_sharedVol);
            nums.Add(_dimWant);
            nums.Add(_nightWant);
            ArkBus.Log($"sending ship {Uid}'s state to player {who}: {list.Count} parts");
            ArkNet.SendWire(new ArkWire { Kind = ArkKind.Snapshot, Uid = Uid, Who = who, Index = list.Count, Nums = nums.ToArray(), Blob = objs.ToArray() }, true);
            // The snapshot is followed by the full ship state and then each subsystem's own share,
            // all reliable.
            ArkNet.SendWire(StateNow().ToWire(Uid), true);
            AirShare(true);
            PodShare(true);
            KeyShare(true);
            MovieShare(true);
            SeatShare(true);
        }
    }
}
