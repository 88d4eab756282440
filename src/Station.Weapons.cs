/*
 * Runs a ship's per-frame behaviour and its lobby sharing. An ordered list of named steps runs
 * every frame, and a failure in one step does not stop the rest. The steps cover beacon targeting,
 * keeping the safety switch in step with the mod setting, the too-close guard, dropping the strike
 * point onto the ground, the TALK voice link, and detecting shots from animator states. Requests
 * from any player go through Ask to the boss, which runs them in AskIn. The boss sends flags,
 * state, poses and a bit-packed snapshot, and a joining player applies that snapshot once in
 * TakeSnapshot, reading it in the same order it was written.
 */
using System.Collections.Generic;
using BoneLib;
using HarmonyLib;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.Warehouse;
using Il2CppUltEvents;
using MelonLoader;
using UnityEngine;
using Object = UnityEngine.Object;
using Physics = UnityEngine.Physics;
using Time = UnityEngine.Time;

namespace StationShip;

internal sealed partial class Station : INetThing {
    // Marks a beacon as the current target: a beep and its locked light.
    private static void Lock(Transform beacon) {
        // The Beep object is switched off and on again so that whatever it does on enable starts
        // over, even if it was left active from an earlier lock.
        GameObject beep = World.Deep(beacon, "Beep").gameObject;
        beep.SetActive(false);
        beep.SetActive(true);
        World.Deep(beacon, "LockedLight").gameObject.SetActive(true);
    }

    private static void Unlock(Transform beacon) {
        // With no target locked, _target is null, so callers can pass it without checking first.
        if (beacon == null) return;
        World.Deep(beacon, "LockedLight").gameObject.SetActive(false);
    }

    // A beacon that was struck goes away: back to its pool if it has one.
    private static void Remove(Transform beacon) {
        if (beacon == null) return;
        // The beacon is dropped from World.Beacons before it is despawned or destroyed.
        World.Beacons.Remove(beacon);
        Poolee poolee = beacon.GetComponentInParent<Poolee>();
        try {
            if (poolee != null) { poolee.Despawn(); return; }
        } catch { }
        // If Despawn throws, the catch falls through to here and the poolee's object is destroyed
        // instead. A beacon with no Poolee has its whole root object destroyed.
        Object.Destroy(poolee != null ? poolee.gameObject : beacon.root.gameObject);
    }

    private void Beacon() {
        // BeaconMode 1 turns on beacon targeting. BeaconNext is read, then reset at once, so next
        // is true on only one frame per press.
        bool beaconMode = _a.GetInteger("BeaconMode") == 1;
        bool next = _a.GetBool("BeaconNext");
        if (next) _a.ResetTrigger("BeaconNext");
        // Leaving beacon mode only unlocks and clears the target. The fire, warning and mark
        // objects keep whatever state they had.
        if (!beaconMode) {
            if (_target != null) { Unlock(_target); _target = null; }
            return;
        }
        Transform pick = Pick(next);
        // Locking only on a change means the beep plays once per new target, not every frame.
        if (pick != _target) {
            Unlock(_target);
            _target = pick;
            if (_target != null) Lock(_target);
        }
        bool has = _target != null;
        _fireT.gameObject.SetActive(has);
        _noBeacon.SetActive(!has);
        _noBeaconMain.SetActive(!has);
        _wallNone.SetActive(!has);
        _mark.gameObject.SetActive(has);
        if (has) {
            // The probe is made kinematic before it is placed, so physics does not pull it away
            // from the spot 0.2 above the beacon.
            if (!_probe.isKinematic) _probe.isKinematic = true;
            _probeT.position = _target.position + Vector3.up * 0.2f;
        }
    }

    // Keeps the ship's safety switch and the BoneMenu setting in step.
    private void Safety() {
        bool on = _safeOn.gameObject.activeSelf;
        // On the first call, the switch's state and the setting's version are recorded. An apply
        // is then scheduled for 1.5 s later, but only outside a lobby.
        if (!_safeSeen) {
            _safeSeen = true;
            _lastSafe = on;
            _safetyVersion = StationMod.SafetyVersion;
            _applyAt = Time.time + 1.5f;
            _wantApply = !ArkNet.InLobby;
        }
        if (on != _lastSafe) {
            _lastSafe = on;
            // A flip is not written to the setting in a lobby, or while an apply is pending. That
            // way a flip caused by our own Send does not overwrite the setting.
            if (!ArkNet.InLobby && !_wantApply) {
                StationMod.SetSafety(on);
                // Taking the version after SetSafety means that if the write changes the version,
                // this ship does not treat it as a new setting to apply.
                _safetyVersion = StationMod.SafetyVersion;
            }
        }
        if (_safetyVersion != StationMod.SafetyVersion) {
            _safetyVersion = StationMod.SafetyVersion;
            _wantApply = true;
        }
        if (!_wantApply || Time.time < _applyAt) return;
        // Example: the setting is on and the switch is off. A send goes at the scheduled time,
        // then every 0.6 s, until the switch reads on and _wantApply clears.
        if (on == StationMod.PrefSafety.Value) { _wantApply = false; return; }
        // The send repeats every 0.6 s until the switch matches the setting.
        _applyAt = Time.time + 0.6f;
        Send("Send_SwSAFETY");
    }

    private void DoorVoice() {
        if (Rising(Door("Opening"), ref _wasOpening)) SpeakHere("ship_hull_opening", false);
        if (Rising(Door("Closing"), ref _wasClosing)) SpeakHere("ship_hull_closing", false);
    }

    // With safety on, a strike too close to the ship is blocked or aborted.
    private void Guard(bool striking) {
        // With safety off, fire is always allowed, the abort latch is cleared and the too-close
        // wall is hidden.
        if (!_safeOn.gameObject.activeSelf) {
            _fireD.gameObject.SetActive(true);
            _abortSent = false;
            _wallClose.SetActive(false);
            return;
        }
        bool tooClose = DistanceToOwn(_strike.position) < SafeDistance;
        if (Rising(tooClose && _armedLamp.activeInHierarchy, ref _wasCloseArmed)) SpeakHere("ship_target_too_close", false);
        _fireD.gameObject.SetActive(!tooClose);
        // The too-close warnings are updated only while the fire control is shown. Otherwise they
        // keep their last state.
        if (_fireT.gameObject.activeSelf) {
            _tooClose.SetActive(tooClose);
            _tooCloseMain.SetActive(tooClose);
            _wallClose.SetActive(tooClose);
        }
        // An abort is raised at most once per strike, and the latch holds until striking ends.
        // Every player sets the latch, but only the boss fires and sends the Abort trigger.
        if (tooClose && striking && !_abortSent) {
            if (Boss) TriggerAll("Abort");
            _abortSent = true;
        }
        if (!striking) _abortSent = false;
    }

    // Lowers the aimed strike point onto the ground below it.
    private void Ground() {
        // Example: an aim offset of x 0.4 and z -0.5 gives 0.9, below 1. The strike point then
        // sits at the fixed local height -0.15 and the cached ground is cleared.
        float offset = Mathf.Abs(_aimF.localPosition.x) + Mathf.Abs(_aimR.localPosition.z);
        Vector3 local = _strike.localPosition;
        if (offset < 1f) {
            if (local.y != -0.15f) {
                local.y = -0.15f;
                _strike.localPosition = local;
            }
            _groundY = float.NaN;
            return;
        }
        // The raycast runs at most every 0.1 s. It is cast downward from GroundFromAbove above the
        // root's height, up to 1800 units, on all layers and ignoring triggers. The GroundHits
        // buffer sets how many hits can be counted.
        if (Time.time >= _nextGround) {
            _nextGround = Time.time + 0.1f;
            Vector3 from = _strike.position;
            from.y = Root.position.y + GroundFromAbove;
            int count = Physics.RaycastNonAlloc(from, Vector3.down, GroundHits, 1800f, -1, QueryTriggerInteraction.Ignore);
            float highest = float.MinValue;
            for (int i = 0; i < count; i++) {
                RaycastHit hit = GroundHits[i];
                Collider col = hit.collider;
                // The ship's own colliders are never taken as ground.
                if (col == null || col.transform.IsChildOf(Root)) continue;
                Rigidbody body = col.attachedRigidbody;
                // Light loose props are not ground.
                if (body == null || body.isKinematic || body.mass >= 1000f) {
                    // The highest counting hit wins, so a roof or a ledge above the floor is used
                    // as the ground.
                    if (hit.point.y > highest) highest = hit.point.y;
                }
            }
            // If no hit counts, the previous _groundY is kept. NaN means no ground has been found
            // since the last reset.
            if (highest > float.MinValue) _groundY = highest;
        }
        if (float.IsNaN(_groundY)) return;
        // The smoothing factor 1 - e^(-6·dt) does not depend on frame rate. At 60 fps it closes
        // about 9.5% of the gap each frame. The target height is the ground measured from _aimR's
        // world height.
        local.y = Mathf.Lerp(local.y, _groundY - _aimR.position.y, 1f - Mathf.Exp(-Time.deltaTime * 6f));
        _strike.localPosition = local;
    }

    private void Talk() {
        bool lobby = ArkNet.InLobby;
        bool allowed = lobby && StationMod.PrefTalk.Value;
        bool on = _talkLamp.activeSelf;
        // Only the first frame on air logs the mic setup and tells the player why TALK cannot
        // work, if it cannot.
        if (on && !_talking) {
            _talkSince = Time.time;
            MelonLogger.Msg($"[StationShip] TALK: on air. Lobby {lobby}, BoneMenu TALK option {StationMod.PrefTalk.Value}, chosen mic \"{StationMod.PrefTalkMic.Value}\", mics found: {VoiceTx.Devices()}");
            if (!lobby) World.Notify("TALK needs a Fusion lobby");
            else if (!allowed) World.Notify("Turn on TALK button (live voice) in BoneMenu");
        }
        if (!on && _talking) MelonLogger.Msg("[StationShip] TALK: off air");
        _talking = on;
        // The release is invoked every frame while the player is on air and either not allowed or
        // past 90 s. Example: going on air at t=10 is released from t=100 onward, until the lamp
        // goes off.
        if (on && (!allowed || Time.time - _talkSince > 90f)) _talkRelease.Invoke();
        if (on) {
            _talkLast = Time.time;
            TalkMic.Begin();
        } else if (TalkMic.Active && Time.time - _talkLast > 2f) {
            TalkMic.End();
        }
        // Lobby is passed on its own so the hear-self setting is still applied while off air.
        Transmit(on && lobby, lobby);
        if (_gTalk.activeSelf != allowed) _gTalk.SetActive(allowed);
        if (_gSolo.activeSelf != !lobby) _gSolo.SetActive(!lobby);
        bool needPref = lobby && !allowed;
        if (_gPref.activeSelf != needPref) _gPref.SetActive(needPref);
    }

    private void Transmit(bool on, bool lobby) {
        bool hear = lobby && StationMod.PrefHearSelf.Value;
        // HearSelf is called only when the wanted value changes. Its result is kept in _hearOk for
        // the log line.
        if (hear != _hearApplied) {
            _hearApplied = hear;
            _hearOk = VoiceTx.HearSelf(Root, _voiceOut, hear);
        }
        if (_txPanel.activeSelf != on) _txPanel.SetActive(on);
        if (!on) {
            // Going off air empties the meter and clears the log timer, so the next time on air
            // logs at once.
            _txLevel = 0f;
            _nextTxLog = 0f;
            if (_wallTx.activeSelf) _wallTx.SetActive(false);
            return;
        }
        VoiceTx.State state = VoiceTx.Read();
        // The meter jumps up to a new level at once and falls back at 2.5 per second.
        _txLevel = Mathf.Max(state.Level, Mathf.MoveTowards(_txLevel, 0f, 2.5f * Time.deltaTime));
        // The bar is 0.19 wide at level 1. Example: level 0.5 gives 0.095.
        _txBar.localScale = new Vector3(0.19f * _txLevel, 1f, 1f);
        if (_wallTx.activeSelf != state.Sending) _wallTx.SetActive(state.Sending);
        if (_txLight.activeSelf != state.Sending) _txLight.SetActive(state.Sending);
        if (_txMuted.activeSelf != state.Muted) _txMuted.SetActive(state.Muted);
        if (Time.time < _nextTxLog) return;
        _nextTxLog = Time.time + 1f;
        VoiceTx.MicState mic = VoiceTx.Mic();
        Vector3 at = _voiceOut.transform.position;
        MelonLogger.Msg($"[StationShip] Voice TX: {(state.Sending ? "SENDING" : "nothing to send")}, level {state.Level:0.00}, sound at ({at.x:0}, {at.y:0}, {at.z:0}), {Vector3.Distance(at, _strike.position):0} m from the target, {(Player.Head != null ? Vector3.Distance(Player.Head.position, at) : 0f):0} m from you, TALK mic {TalkMic.Current}, Fusion reads \"{mic.Name}\", recording {mic.Recording}, samples moving {!(mic.Position == _txPos)}, muted {state.Muted}, can talk {state.CanTalk}, {(hear && _hearOk ? "hearing myself" : "not hearing myself")}");
        // This is stored after the log, so "samples moving" compares against the position from the
        // previous log, one second earlier.
        _txPos = mic.Position;
        // A chosen mic that is still silent 2.5 s into this TALK is dropped for
        // Fusion's mic.
        if (TalkMic.Active && !state.Sending && state.Level <= 0f && Time.time - _talkSince > 2.5f) {
            MelonLogger.Warning("[StationShip] " + TalkMic.Current + " gives only silence: going back to Fusion's mic for this TALK");
            World.Notify(TalkMic.Current + " is silent. Using Fusion's mic");
            TalkMic.GiveUp();
        }
    }

    private void Weapons() {
        // FireMine is cleared as soon as it is read, and only the press time is kept.
        if (_a.GetBool("FireMine")) {
            _a.SetBool("FireMine", false);
            _pressAt = Time.time;
        }
        bool fired = State("Countdown") || State("Charge") || State("Deploy");
        // Example: a local press at t=20 and Countdown at t=20.3 gives Mine. A press from another
        // player clears FireMine in RunEntry or RunSend, so it does not.
        if (fired && !_wasFired) {
            // Only the player who pressed fire applies the damage.
            Mine = !BlastNet.InLobby || Time.time - _pressAt < 1.5f;
            MelonLogger.Msg("[StationShip] shot fired by " + (Mine ? "me: I apply its damage" : "another player"));
        }
        _wasFired = fired;
        bool beam = State("Beam");
        if (beam && !_wasBeam) {
            _laser.Begin();
            SpeakHere("ship_laser_firing", false);
        }
        // The laser begins and ends on every player, but only the player whose shot it is moves it
        // to the strike point. Update runs every frame so the laser can finish after End.
        if (beam && Mine) _laser.Step(_strike.position);
        if (!beam && _wasBeam) _laser.End();
        _wasBeam = beam;
        _laser.Update();
        bool impact = State("Impact");
        // The blast starts on the frame the animator leaves Impact and is in Cool.
        if (_wasImpact && !impact && State("Cool")) {
            int yield = 1;
            for (int i = 0; i < _yields.Length; i++) {
                // The last active yield wins. With none active, yield stays 1.
                if (_yields[i].gameObject.activeSelf) yield = i;
            }
            // Radius by yield: 0 gives 8, 1 gives 18, 2 gives 35, 3 gives 70, and any other index
            // gives 18. Example: _yields[2] active gives 35.
            Blast.Start(_strike.position, yield == 3 ? 70f : yield == 2 ? 35f : yield == 0 ? 8f : 18f, Mine);
            SpeakHere("ship_impact", false);
        }
        _wasImpact = impact;
    }

    // Everything the ship does each frame, in order, each with a name for the log.
    private (string, System.Action)[] BuildSteps() {
        // Update runs these in this order every frame. Beacon picks the target before Weapons and
        // Guard use it, and StrikeEnd comes last so those steps still see the beacon on the frame
        // a strike ends. The standing step runs only while parked with nothing pending, no run and
        // no glide.
        return new (string, System.Action)[] {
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
            ("pad", PadStep),
            ("pc", PcStep),
            ("pilot", PilotShare),
            ("music", MusicStep),
            ("lights", LightStep),
            ("fish", () => _fishTank?.Step(_run != 0 || Sim.Moving)),
            ("dimmer", DimStep),
            ("doors", DoorVoice),
            ("sounds", SoundWatch),
            ("fly", FlyWatch),
            ("aim", AimSpeed),
            ("camera", CameraBeat),
            ("spawners", () => {
                foreach (CrateSpawner spawner in _spawners) {
                    // Each spawner is turned back to world alignment every frame, whatever the
                    // ship's rotation. Destroyed spawners compare equal to null and are skipped.
                    if (spawner != null) spawner.transform.rotation = Quaternion.identity;
                }
            }),
            ("beacon", Beacon),
            ("safety", Safety),
            ("shake", ShakeStep),
            ("talk", Talk),
            ("voicelines", () => {
                // The voice-line setting is mirrored into two objects, touched only when it
                // changes.
                bool voiceLines = StationMod.PrefVoiceLines.Value;
                if (_sayOn.activeSelf != voiceLines) {
                    _sayOn.SetActive(voiceLines);
                    _bcAllowed.SetActive(voiceLines);
                }
            }),
            ("weapons", Weapons),
            ("guard", () => Guard(Striking)),
            ("ground", Ground),
            ("beams", Beams),
            ("screens", Screens),
            ("wall", WallPanels),
            ("strike", StrikeEnd),
        };
    }

    // One failing step does not stop the others; each is logged at most three times.
    public void Update() {
        foreach (var (name, step) in _frame) {
            // A name with no entry reads as count 0. So counts 0, 1 and 2 are logged, which is
            // three warnings, while the count keeps rising silently after that.
            try { step(); }
            catch (System.Exception ex) {
                _stepErrors.TryGetValue(name, out int count);
                _stepErrors[name] = count + 1;
                if (count < 3) MelonLogger.Warning($"[StationShip] ship {Uid}, {name}: {ex}");
            }
        }
    }

    private void ShakeStep() {
        // A big shake comes when either shock object turns on. During Beam, a smaller pulse comes
        // every 1.1 s.
        bool hit = _shockHit.activeInHierarchy;
        bool end = _shockEnd.activeInHierarchy;
        if (hit && !_hitWasOn || end && !_endWasOn) ImpactShake.Big(_shockHit.transform.position);
        _hitWasOn = hit;
        _endWasOn = end;
        if (State("Beam") && Time.time >= _nextPulse) {
            _nextPulse = Time.time + 1.1f;
            ImpactShake.Pulse(_shockHit.transform.position);
        }
    }

    // When a strike on a beacon ends, the beacon is used up.
    private void StrikeEnd() {
        bool striking = State("Beam") || State("Impact");
        // Only a strike that ends in beacon mode with a target uses that beacon up.
        if (_wasStriking && !striking && _a.GetInteger("BeaconMode") == 1 && _target != null) {
            Remove(_target);
            _target = null;
        }
        _wasStriking = striking;
    }

    // The slowest frame while the ship moves, in milliseconds.
    public void LateUpdate() {
        if (!Sim.Moving) return;
        // Unscaled time keeps slow motion or a pause from changing the measured frame length.
        float ms = Time.unscaledDeltaTime * 1000f;
        if (ms > _worstFrame) _worstFrame = ms;
    }

    /// <summary>
    /// While Uid is 0, Show and NetShare send nothing.
    /// </summary>
    public ushort Uid { get; set; }
    public Transform RootT => Root;
    public int Type => 0;
    public float Born => _born;
    public bool Disposed { get; private set; }
    /// <summary>
    /// Boss reads a single ArkBus value, so it does not vary from ship to ship.
    /// </summary>
    public bool Boss => ArkBus.Boss;

    // When the player last pressed a button here; Pressed tells whether that
    // was recent enough to count as a press.
    public void NoteInput() => _lastInput = Time.time;

    private bool Pressed => NetRules.PressedRecently(_lastInput, Time.time);

    // Shared so everyone in the lobby runs the same event for the same button.
    public int EntryIndex(TriggerEvents3D te) { _entries.Add(te); return _entries.Count - 1; }

    // Pretends the collider entered, as the physics would.
    public void RunEntry(int index, byte who) {
        // Buttons are matched by index, so an out-of-range index is logged and dropped.
        if (index < 0 || index >= _entries.Count) { ArkBus.Log($"ignored button {index}: this ship has {_entries.Count}"); return; }
        NoteInput();
        // Applying is raised during the replay and lowered in finally, so it stays balanced even
        // when the event throws.
        ArkBus.Applying++;
        try { _entries[index].OnTriggerEnter(_entries[index].GetComponent<Collider>()); }
        catch (System.Exception ex) { MelonLogger.Warning("[StationShip] NET: button failed: " + ex.Message); }
        finally { ArkBus.Applying--; }
        // A press from another player is not our shot.
        if (who != ArkBus.Me) _a.SetBool("FireMine", false);
    }

    // The same for the untriggered parameters.
    public void RunSend(string name, byte who) {
        // The holder, found under Root as "RPC_" plus the name, is cached per name on first use.
        if (!_rpcs.TryGetValue(name, out var ue)) { ue = World.Deep(Root, "RPC_" + name).GetComponent<UltEventHolder>(); _rpcs[name] = ue; }
        NoteInput();
        ArkBus.Applying++;
        try { ue.Invoke(); } catch (System.Exception ex) { MelonLogger.Warning("[StationShip] NET: " + name + " failed: " + ex.Message); }
        finally { ArkBus.Applying--; }
        if (who != ArkBus.Me) _a.SetBool("FireMine", false);
    }

    // A stopper trigger that was still armed when a ship changed hands would fire
    // on whoever landed there.
    private void DropTriggers() {
        // Only the triggers that are currently set are reset.
        foreach (string t in BossTriggers) if (_a.GetBool(t)) _a.ResetTrigger(t);
    }

    // Whoever runs this ship asks, and the boss does it.
    public void Ask(string what, float a = 0, float b = 0, float c = 0, float d = 0, float e = 0) {
        NoteInput();
        // The boss runs the request itself under its own id. Others forward it by Uid. Five
        // numbers are always sent, with unused ones left at zero.
        if (Boss) AskIn(what, new[] { a, b, c, d, e }, ArkBus.Me);
        else ArkBus.Ask(Uid, what, new[] { a, b, c, d, e });
    }

    // Runs a request on the boss, checking the door lock first.
    public void AskIn(string what, float[] n, byte who, string text = "") {
        // A short or null array reads as zeros past its end.
        float N(int i) => n != null && i < n.Length ? n[i] : 0;
        NoteInput();
        // A locked request from a player without the key is refused before any case runs.
        if (KeyLock.LockedAsk(what) && !_lock.Has(who)) { KeyDenyTo(who, what); return; }
        switch (what) {
            case "Land": PressLand(); break;
            case "Stop": PressStop(); break;
            case "MusicState": MusicMessage(StateOnly, new Vector3(N(0), N(1), N(2)), N(3), N(4)); MusicShare(); break;
            case "Dim": DimSet(N(0), N(1) > 0.5f, true); break;
            case "ResetShip": World.Restart(this, 0); break;
            case "AirRoom": case "AirEject":
                if (_air != null) AirPress(what); else Say("NO AIRLOCK: THIS SHIP'S PACK IS OLDER THAN 1.1.0"); break;
            case "PodLaunch": case "PodReturn": case "PodHatch":
                // what[3..] drops "Pod": "PodLaunch" becomes "Launch" and "PodHatch" becomes
                // "Hatch". "PodReturn" during the Return phase becomes "ReturnNow".
                if (_pod != null) PodPress(what == "PodReturn" && _podPhase == PodPhase.Return ? "ReturnNow" : what[3..]);
                else Say("NO ESCAPE POD: THIS SHIP'S PACK IS OLDER THAN 1.2.0");
                break;
            case "KeyUnlock": case "KeyRemove": case "KeyLock": KeyAsk(what, n, who); break;
            case "Movie": MovieAsk(n, text, who); break;
            case "Seat": SeatAsk(n, text, who); break;
            // Any name not listed here goes to Command.
            default: Command(what); break;
        }
    }

    // The boss tells the lobby about something that happened on its ship.
    private void Show(ArkEvent e, string a, string b = "", uint flag = 0) {
        // Only the boss, in a lobby, with a nonzero Uid, sends events.
        if (!ArkNet.InLobby || !Boss || Uid == 0) return;
        ArkNet.SendWire(new ArkWire { Kind = ArkKind.Event, Uid = Uid, Index = (int)e, Text = a, Text2 = b, Flags = flag }, true);
    }

    // Local and sent on.
    private void TriggerAll(string name) { _a.SetTrigger(name); Show(ArkEvent.Trigger, name); }
    private void SoundAll(GameObject s, string word) { Sound(s); Show(ArkEvent.Sound, word); }
    /// <summary>
    /// With no tower, the local show is skipped but the message is still sent.
    /// </summary>
    private void TowerShow(string big, string small) { _tw?.Show(big, small); Show(ArkEvent.TowerShow, big, small); }
    private void NotifyAll(string line) { World.Notify(line); Show(ArkEvent.Notify, line); }

    // The boss's whole view of the ship's state, for the other players.
    private ShipState StateNow() {
        // Seq rises on every build, snapshot builds included. Clock is _tt while loading, _cnt
        // while counting and _climbT otherwise. Tower is 0 when there is none or it is gone.
        return new() {
            Seq = ++_shareSeq,
            Tower = _tw != null && !_tw.Gone ? _tw.Uid : (ushort)0,
            Run = (byte)_run,
            Phase = (int)Sim.Phase, Pending = (int)_pending, Flying = _flying,
            Frozen = _frozen, DoorFree = _doorFree.activeSelf, Flames = _flames.activeSelf,
            Belts = _belts, Auto = _auto, FlatDone = _flatDone, HostTime = ArkBus.NetNow,
            Clock = _run == Run.Load ? _tt : _run == Run.Count ? _cnt : _climbT,
            Rate = _rate, Yaw = _flatYaw, Height = _towerHeight, LegU = _legU,
            Crane = StationMod.CraneSpeed, RootYaw = Root.eulerAngles.y,
            SimClock = Sim.Clock, HullPos = Hull.position, HullEuler = Hull.rotation.eulerAngles,
            RootPos = Root.position,
            Pivot = _flatPivot,
            Home = Sim.Home, LastPos = _lastPos, Seg = Sim.Seg,
        };
    }

    // Everything that needs sending the moment it changes, packed into bits.
    private uint Flags() {
        // Bit layout: bits 0-2 are run, 3-5 phase, 6-7 pending, 8-14 the seven flags, and 15-16
        // the segment kind. Values are masked: run 9 is sent as 1. Example: run 2, phase 1,
        // pending 1 and flying give 2+8+64+256 = 330.
        uint f = (byte)_run & 7u;
        f |= ((uint)Sim.Phase & 7u) << 3;
        f |= ((uint)_pending & 3u) << 6;
        if (_flying) f |= 1 << 8;
        if (_frozen) f |= 1 << 9;
        if (_doorFree.activeSelf) f |= 1 << 10;
        if (_flames.activeSelf) f |= 1 << 11;
        if (_belts) f |= 1 << 12;
        if (_auto) f |= 1 << 13;
        if (_flatDone) f |= 1 << 14;
        f |= (uint)((Sim.Seg.Kind & 3) << 15);
        return f;
    }

    // The boss sends the hull's pose while flying, and the state at once when
    // something changed, otherwise once a second.
    private void NetShare() {
        if (!ArkNet.InLobby || !Boss || Uid == 0) return;
        // Poses go every 0.05 s while flying. Each one carries net time, position, Euler angles
        // and velocity, ten numbers, with false where state sends pass urgent.
        if (_flying && Time.time >= _nextPose) {
            _nextPose = Time.time + 0.05f;
            var p = Hull.position; var e = Hull.rotation.eulerAngles; var v = _flyVel;
            ArkNet.SendWire(new ArkWire { Kind = ArkKind.Pose, Uid = Uid,
                Seq = ++_poseSeq,
                Nums = new[] { ArkBus.NetNow, p.x, p.y, p.z, e.x, e.y, e.z, v.x, v.y, v.z } }, false);
        }
        uint f = Flags();
        float gs = Sim.Seg.Start;
        ushort tw = _tw != null && !_tw.Gone ? _tw.Uid : (ushort)0;
        // A change of flags, segment start, rate or tower sends at once. Otherwise the state goes
        // at most once a second. The sent values are updated only on urgent sends.
        bool urgent = f != _sentFlags || gs != _sentSegStart || _rate != _sentRate || tw != _sentTower;
        if (!urgent && Time.time < _nextShare) return;
        _nextShare = Time.time + 1f;
        if (urgent) {
            ArkBus.Log($"ship {Uid} now: run {_run}, phase {Sim.Phase}, " +
                       $"pending {_pending}, flying {_flying}");
            _sentFlags = f; _sentSegStart = gs; _sentRate = _rate; _sentTower = tw;
        }
        ArkNet.SendWire(StateNow().ToWire(Uid), urgent);
    }

    // A player who joined: every part of the ship as the boss sees it. Never
    // sound or animation cues.
    public void SendSnapshot(byte who) {
        var bits = new List<byte>();
        List<GameObject> objs = SnapObjects();
        byte b = 0;
        for (int i = 0; i < objs.Count; i++) {
            if (objs[i].activeSelf) b |= (byte)(1 << i % 8);
            // Eight parts go into each byte, lowest bit first, and the last partial byte is
            // flushed at the final index. Example: 10 parts give 2 bytes, with part 9 in bit 1 of
            // the second byte.
            if (i % 8 == 7 || i == objs.Count - 1) { bits.Add(b); b = 0; }
        }
        var num = new List<float>();
        // The order here is bools, ints, the door code (0 closed, 1 open, 2 otherwise), volume,
        // dim and night. TakeSnapshot reads them back in this same order.
        foreach (string n in BoolParams) num.Add(_a.GetBool(n) ? 1 : 0);
        foreach (string n in IntParams) num.Add(_a.GetInteger(n));
        num.Add(Door("Closed") ? 0 : Door("Open") ? 1 : 2);
        num.Add(_sharedVol); num.Add(_dimWant); num.Add(_nightWant);
        ArkBus.Log($"sending ship {Uid}'s state to player {who}: {objs.Count} parts");
        ArkNet.SendWire(new ArkWire { Kind = ArkKind.Snapshot, Uid = Uid, Who = who,
            Index = objs.Count, Nums = num.ToArray(), Blob = bits.ToArray() }, true);
        // The full state and each subsystem's share follow the snapshot.
        ArkNet.SendWire(StateNow().ToWire(Uid), true);
        AirShare(true);
        PodShare(true);
        KeyShare(true);
        MovieShare(true);
        SeatShare(true);
    }

    private List<GameObject> SnapObjects() {
        var list = new List<GameObject>();
        // Inactive parts are included. Parts are matched by their position in this walk, so both
        // sides need the same hierarchy. The part count is checked on receipt.
        foreach (Transform t in Root.GetComponentsInChildren<Transform>(true)) {
            string n = t.name;
            if (t == Root) continue;
            // Sounds, effects, event holders and cameras are not part of the state.
            if (n.StartsWith("L_") || n.StartsWith("Snd") || n.StartsWith("Say")
                || n.StartsWith("Bc_") || n.StartsWith("Det")
                || n.StartsWith("ModOverlay") || t.GetComponent<AudioSource>() != null || t.GetComponent<ParticleSystem>() != null
                || t.GetComponent<LifeCycleEvents>() != null || t.GetComponent<Camera>() != null) continue;
            list.Add(t.gameObject);
        }
        return list;
    }

    private bool _snapDone;
    private void TakeSnapshot(ArkWire w) {
        // The snapshot is applied only once, by the non-boss player it was addressed to.
        if (_snapDone || Boss || w.Who != ArkBus.Me) return;
        _snapDone = true;
        _silentUntil = Time.time + 2f;   // nothing this moment was pressed
        List<GameObject> objs = SnapObjects();
        // _snapDone is already set, so a snapshot with a different part count is ignored and not
        // retried.
        if (w.Index != objs.Count || w.Blob == null) { ArkBus.Log($"ignored a state of {w.Index} parts: this ship has {objs.Count}"); return; }
        int changed = 0;
        for (int i = 0; i < objs.Count; i++) {
            bool on = (w.Blob[i / 8] & (1 << i % 8)) != 0;
            if (objs[i].activeSelf != on) { objs[i].SetActive(on); changed++; }
        }
        int j = 0;
        foreach (string n in BoolParams) _a.SetBool(n, w.Nums[j++] > 0.5f);
        foreach (string n in IntParams) _a.SetInteger(n, (int)w.Nums[j++]);
        // Only the open code acts: Open is played at normalized time 1, its end, on _doorLayer.
        // Closed and other codes leave the door as it is.
        if (w.Nums[j++] == 1) _a.Play("Open", _doorLayer, 1f);
        _sharedVol = w.Nums[j++]; _dimWant = w.Nums[j++]; _nightWant = w.Nums[j++];
        ArkBus.Log($"took ship {Uid}'s state once: {changed} parts changed, nothing pressed, nothing said");
    }
}
