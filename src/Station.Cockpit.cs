using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.AI;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.PuppetMasta;
using Il2CppSLZ.Marrow.Utilities;
using Il2CppUltEvents;
using BoneLib;
using MelonLoader;
using UnityEngine;
using Object = UnityEngine.Object;

namespace StationShip;

internal sealed partial class Station
{
    void RefreshCargo()
    {
        RigManager own = Player.RigManager;
        _cargo.Clear();
        _cargoSeen.Clear();

        // Only as many hits as the Overlaps buffer holds are returned, and triggers are ignored.
        // The ~0 mask takes every layer.
        int n = Physics.OverlapBoxNonAlloc(HullT.TransformPoint(CabinCentre), CabinHalf, Overlaps, HullT.rotation, ~0, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < n; i++)
        {
            Rigidbody rb = Overlaps[i] != null ? Overlaps[i].attachedRigidbody : null;                   // a collider usually isn't the body itself
            // Kinematic bodies are skipped because setting their position is not how they move.
            if (rb == null || rb.isKinematic || rb == Hull) { continue ; }                                // not the hull itself
            if (own != null && rb.transform.IsChildOf(own.transform)) { continue ; }                      // and not the player's own rig
            // Keyed on the native pointer rather than the managed wrapper, so a body hit through
            // several colliders is listed once.
            if (_cargoSeen.Add(rb.Pointer)) { _cargo.Add(rb) ; }                                          // the set keeps a body once, wherever it was hit
        }

        // and, while he's aboard, what's in his hands, which may be held clear of the cabin
        if (!Aboard()) { return ; }
        foreach (Hand h in new Hand[] { Player.LeftHand, Player.RightHand })
        {
            GameObject held = h != null ? Player.GetObjectInHand(h) : null;
            if (held == null) { continue ; }
            Rigidbody rb = held.GetComponentInParent<Rigidbody>();
            if (rb == null) { continue ; }
            if (own != null && rb.transform.IsChildOf(own.transform)) { continue ; }

            // and then every rigidbody in that entity, the held item is more than its grip
            MarrowEntity entity = rb.GetComponentInParent<MarrowEntity>();
            if (entity != null)
            {
                // Inactive parts are not returned, so they are never carried.
                foreach (Rigidbody part in entity.GetComponentsInChildren<Rigidbody>(false))
                {
                    if (!part.isKinematic && _cargoSeen.Add(part.Pointer)) { _cargo.Add(part) ; }
                }
            }
            else if (_cargoSeen.Add(rb.Pointer)) { _cargo.Add(rb) ; }
        }
    }

    void ShiftEverything(Vector3 d)
    {
        RigManager own = Player.RigManager;
        if (own != null && Aboard())
        {
            // Translation only. The rider is carried along with the ship's move but is not turned
            // with the hull.
            SimpleTransform st = SimpleTransform.Create(d, Quaternion.identity);
            own.physicsRig.Teleport(st, false);
            foreach (Rig r in own.remapRigs)
            {
                if (r != null) { r.Teleport(st, false); }
            }
        }
        // The cargo is shifted even when the rider is not aboard, using the list from the last
        // refresh.
        foreach (Rigidbody rb in _cargo)                  // then the loose cargo, by the same step
        {
            if (rb != null) { rb.position += d ; }
        }
    }

    // "Hold me in place in flight": each step of a manual flight, after the hull is aimed, every
    // part of you and of what you hold gets the change in the ship's speed at its place. Standing,
    // you also turn with the ship, and the part of the turn that the speeds don't carry is made up
    // by small shifts of the rig.
    void CarryStep()
    {
        RigManager rig = Player.RigManager;
        bool seated;
        if (!_flying || !CarryMe(rig, out seated)) { CarryEnd(); _carry.Forget(); return ; }
        try
        {
            Vector3 p0 = Hull.position;
            Quaternion r0 = Hull.rotation;
            float dt = Time.fixedDeltaTime;
            if (!_carry.Step(p0, r0, _shipSet ? _shipP : p0, _shipSet ? _shipR : r0, dt)) { _cWhyNot = "the ship is still, or jumped"; CarryEnd(); return ; }
            if (!_cOn) { CarryBegin(rig, p0, r0, seated); }
            else if (Time.time >= _cNextList || rig.Pointer != _cRigPtr) { CarryList(rig); }
            _cSeated = seated;
            void Carry(Rigidbody b, float drag)
            {
                if (b == null || b.isKinematic) { return ; }
                b.velocity += _carry.SpeedChange(b.worldCenterOfMass, b.velocity, drag);
                if (!_cSeated) { b.angularVelocity += _carry.TurnChange; }   // a seat turns you itself
            }
            for (int i = 0; i < _cBodies.Length; i++) { Carry(_cBodies[i], _cDrag[i]); }
            foreach (Rigidbody b in _cHeld) { Carry(b, b != null ? b.drag : 0f); }
            if (!_cSeated)
            {
                _cTurned += Mathf.Abs(_carry.YawDeg);
                _cPend += _carry.Slip(rig.physicsRig.rbFeet.position);
                if (_cPend.sqrMagnitude > CarrySlipStep * CarrySlipStep)
                {
                    SimpleTransform st = SimpleTransform.Create(_cPend, Quaternion.identity);
                    rig.physicsRig.Teleport(st, false);
                    foreach (Rig r in rig.remapRigs)
                    {
                        if (r != null) { r.Teleport(st, false); }
                    }
                    _cShifts++;
                    _cShifted += _cPend.magnitude;
                    _cPend = Vector3.zero;
                }
            }
            CarryMeasure(rig, p0, r0, dt);
        }
        catch (Exception e)
        {
            // After the third error CarryMe says no, and the next step ends the carry.
            MelonLogger.Warning($"[StationShip] CARRY: {e}");
            if (++_cErrors >= 3) { _cSaidError = true; }
        }
    }

    public void PhysicsStep()
    {
        // Cleared at the start of every step, before anything moves.
        _shipSet = false;
        PhysicsMove();

        // These run after the hull has moved, so they see this step's position.
        CarryStep();
        RideStep();
        // An airlock failure is caught here so the pod and the tank below still run. Only the
        // first three failures are logged.
        try
        {
            AirDoors(Time.fixedDeltaTime);
            AirPush(Time.fixedDeltaTime);
        }
        catch (Exception e)
        {
            if (_airErrors++ < 3) { MelonLogger.Warning($"[StationShip] ship {Uid}, airlock physics: {e}"); }
        }

        try { PodPose(Time.fixedDeltaTime, false); } catch (Exception e) { if (_podErrors++ < 3) { MelonLogger.Warning($"[StationShip] ship {Uid}, escape pod physics: {e}"); } }
        _fishTank?.Soak(Time.fixedDeltaTime);
    }

    void PhysicsMove()
    {
        // Runs before the role checks, so followers and runs get it too.
        SafetyNet();
        if (!Boss) { Follow(Time.fixedDeltaTime); return ; }
        if (_run != Run.None) { RunStep(Time.fixedDeltaTime); return ; }

        TakeOver();

        if (Sim.Phase == ShipPhase.Hold && _pending == Go.None) { FlyStep(Time.fixedDeltaTime); return ; }   // holding, and flown

        if (!Sim.Moving) { return ; }

        float dt = Time.fixedDeltaTime;
        // Cargo boarding between refreshes is not shifted until the next refresh, up to a tenth of
        // a second later.
        if (Time.time >= _nextCargo)                      // once a tenth of a second
        {
            _nextCargo = Time.time + 0.1f;
            RefreshCargo();
        }

        // Captured before Sim.Step, so next minus prev is this step's whole move. For example,
        // from a height of 100.0 to 100.4 the rider and cargo are shifted 0.4 m up.
        Vector3 prev = Sim.Pos;
        Vector3 next = Sim.Step(dt);

        ShipBody.Move(Hull, _method, next, Sim.Height, dt);
        Aim(next, Hull.rotation);

        if (_method == RideMethod.B_SameStepShift) { ShiftEverything(next - prev); }   // the same step's whole move
        Sample();

        // Called after Sample, so the final step is counted in the report.
        if (Sim.Arrived) { Arrived(next); }               // and landing finishes in here, same as every other move
    }

    void Sample()
    {
        RigManager rig = Player.RigManager;
        if (rig == null) { return ; }
        PhysicsRig physics = rig.physicsRig;             // the actual feet under him, not the head
        _steps++;

        Vector3 feet = physics.rbFeet.position;
        if (!Inside(feet, 1f))
        {
            // Warned once per flight, and only if the rider started the flight aboard.
            if (_aboardAtStart && !_lostSaid)
            {
                _lostSaid = true;
                MelonLogger.Warning($"[StationShip] RIDER LOST at {Sim.Height:F1} m: feet {HullT.InverseTransformPoint(feet).ToString("F1")} from the ship's middle");
                World.Notify("You left the ship. 'Back to the ship' is in BoneMenu");
            }
            return ;
        }
        _aboardSteps++;

        // Feet height above the deck at local y -2, less the foot ball. For example, feet at
        // 101.3, radius 0.3 and deck at 101.0 give 0.
        float under = feet.y - physics.footballRadius - HullT.TransformPoint(new Vector3(0f, DeckY, 0f)).y;
        if (under > _worstAbove) { _worstAbove = under ; }
        if (under < _worstBelow) { _worstBelow = under ; }
    }

    void Report(string where)
    {
        MelonLogger.Msg($"[StationShip] {where} after {Time.time - _flightStart:F1} s: aboard {_aboardSteps} of {_steps} steps, feet off the deck from {_worstBelow:F2} to {_worstAbove:F2} m, slowest frame {_worstFrame:F0} ms, method {_method}");
    }

    void Arrived(Vector3 at)
    {
        ShipBody.Park(Hull, at);

        Freeze(false);
        _doorFree.SetActive(true);
        BeltsOff();

        if (Sim.Phase == ShipPhase.Parked)
        {
            // Yaw only, so the parked ship stands level whatever pitch it flew with. It sits Lift
            // below the hull point.
            Root.SetPositionAndRotation(at - (Vector3.up * Lift), Quaternion.Euler(0f, Hull.rotation.eulerAngles.y, 0f));
            _legU = 0f;
            TowerRig.FoldLegs(_legs, _legRest, 0f);
            Stand("after landing", false);

            // With the LZ cleared, the next flight goes back to the launch spot, and the screen
            // shows it that way.
            _hasLz = false;  _lzSaid = "";
            Say("LANDED");
            Speak("ship_touchdown", false);
            Report("LANDED");
            NotifyAll("Landed");
        }
        else
        {
            Hull.interpolation = RigidbodyInterpolation.None;
            Say($"HOLDING AT {Sim.Height:F0} M");
            if (Sim.ArrivedFrom == ShipPhase.Climb) { Speak("ship_orbit_reached", false); }
            Report("HOLD");
            NotifyAll($"Holding at {Sim.Height:F0} m");
        }
    }

    void SetLz()
    {
        // The LZ, at the strike dot on the ground, measured now
        Vector3 p = _strike.position; p.y = Hull.position.y + GroundFromAbove;
        // scanned over the whole footprint, because on uneven ground the centre alone can be lucky
        float lo = float.MaxValue, hi = float.MinValue;
        int seen = 0;
        foreach (Vector3 back in Feet)
        {
            if (GroundUnder(p + (Root.rotation * back), 2250f, out float g)) { lo = Mathf.Min(lo, g) ; hi = Mathf.Max(hi, g) ; ++seen ; }
        }
        // At least four feet must hit ground. The spread between the lowest and the highest hit is
        // the roughness: hits at 10.0 and 10.6 give 0.6.
        if (seen < 4 || hi - lo > MostSlope)                            // not on ground at all, or not on flat ground
        {
            Say(seen < 4 ? "LZ: NO GROUND THERE" : "LZ TOO ROUGH");
            return ;
        }
        // Standing on the highest foot keeps every leg above the ground.
        Vector3 want = new Vector3(_strike.position.x, hi + Lift, _strike.position.z);   // the standing height over the highest foot
        // The footprint is moved by the same offset the hull would move.
        Footprint landing = Print; landing = landing.MovedTo(landing.Centre + (want - Hull.position));
        // Only other ships' prints are tested, never our own.
        if (ShipSpace.Blocked(landing, World.PrintsBut(this), 1f))        // somebody else's: nobody lands there
        {
            Say("LZ TAKEN BY ANOTHER SHIP");
            return ;
        }
        _lz = want;
        _hasLz = true;
        // When parked, the LZ is only stored for the next flight.
        if (Sim.Moving) { Sim.SetHome(_lz); }            // retargeted while flying: straight there

        Say("LZ SET");
    }

    void ShipButtons()              // a ship's own console buttons, whichever of us this is
    {
        if (_a.GetBool("CamNext")) { _a.ResetTrigger("CamNext"); NextView(); }

        // Parked gives 0, or 1 with a launch pending. Climb and runs give 1. Hold gives 2, or 3
        // with a landing pending. Any other phase gives 3.
        int want = _run != Run.None ? 1 : (Sim.Phase == ShipPhase.Parked ? (_pending == Go.Launch ? 1 : 0) : (Sim.Phase == ShipPhase.Climb ? 1 : (Sim.Phase == ShipPhase.Hold ? (_pending == Go.Land ? 3 : 2) : 3)));   // which buttons may be pushed
        // Written only when it changes.
        if (_a.GetInteger("ShipState") != want) { _a.SetInteger("ShipState", want); }

        // A non-boss still sets ShipState above, so its buttons match the boss's.
        if (!Boss)                                         // what's pressed belongs to the boss
        {
            DropTriggers();
            return;
        }

        if (_a.GetBool("Launch"))
        {
            _a.ResetTrigger("Launch");
            if (Pressed) { PressLaunch(); } else { ArkBus.Line("LAUNCH ignored: nobody pressed anything"); }
        }
        if (_a.GetBool("LandCmd")) { _a.ResetTrigger("LandCmd"); PressLand(); }
        if (_a.GetBool("SetLz")) { _a.ResetTrigger("SetLz"); SetLz(); }
        if (_a.GetBool("Launch") && Sim.Phase == ShipPhase.Hold) { _a.ResetTrigger("Launch"); }

        DimButtons();

        if (_a.GetBool("MusicNext")) { _a.ResetTrigger("MusicNext"); MusicNext(); }
        if (_a.GetBool("MusicUp"))   { _a.ResetTrigger("MusicUp");   MusicVolume(1); }
        if (_a.GetBool("MusicDown")) { _a.ResetTrigger("MusicDown"); MusicVolume(-1); }
        if (_a.GetBool("MusicLaunch")) { _a.ResetTrigger("MusicLaunch"); MusicLaunchToggle(); }
        if (_a.GetBool("JukePlay"))   { _a.ResetTrigger("JukePlay");   JukePlay(); }
        if (_a.GetBool("JukeLights")) { _a.ResetTrigger("JukeLights"); JukeLights(); }

        if (_a.GetBool("TowerGo")) { _a.ResetTrigger("TowerGo"); if (Pressed) { PressTower(true); } else { ArkBus.Line("LAUNCH TOWER ignored: nobody pressed anything"); } }
        if (_a.GetBool("TowerLoad"))
        {
            _a.ResetTrigger("TowerLoad");
            if (Pressed) { PressTower(false); } else { ArkBus.Line("LOAD ignored: nobody pressed anything"); }
        }

        if (_a.GetBool("FlightAbort")) { _a.ResetTrigger("FlightAbort"); PressAbort(); }
    }

    void Beams() // from the hull to the strike
    {
        Vector3 from = Hull.position + (Vector3.down * Belly);        // the firing point, below the hull
        _charge.position = from;

        Vector3 v = from - _strike.position;                          // from the strike up to the hull
        float len = v.magnitude;
        // Under 1 m there is no usable direction, so the beams keep their last pose.
        if (len < 1f) { return ; }                                    // already there: no direction to face
        Quaternion face = Quaternion.FromToRotation(Vector3.up, v / len);

        Vector3 scale = new Vector3(1f, 1f, 1f);                      // stretched along the local Y only
        foreach (Transform rig in new Transform[] { _beamRig, _pilotRig, _coneRig })
        {
            // A rig switched on later keeps its stale pose until the next call.
            if (!rig.gameObject.activeInHierarchy) { continue ; }
            rig.rotation = face;
            // Y is the beam length over BeamLen. For example, 300 m with a BeamLen of 100 gives 3.
            rig.localScale = new Vector3(scale.x, len / BeamLen, scale.z);
        }
    }

    void Say(string line)
    {
        // Shown here, then passed on through Show as a Say event. SayHere alone stays local.
        SayHere(line);

        Show(ArkEvent.Say, line, "", 0u);
    }

    void SayHere(string line)
    {
        _lines.Add(line);
        // Only the last seven lines are kept.
        if (_lines.Count > 7) { _lines.RemoveAt(0); }
        MelonLogger.Msg("[StationShip] " + line);
        _nextDraw = 0f;                                               // show it now
        SayOutside(line);
    }

    void Screens()
    {
        if (Time.time < _nextDraw) { return ; }
        // While _sharedShown differs from _sharedVol, the screen is redrawn every tenth of a
        // second.
        _nextDraw = Time.time + (_sharedShown != _sharedVol ? 0.1f : 0.25f);   // a drag tracks the finger; at rest, a quarter of a second is plenty
        bool ground = GroundUnder(new Vector3(Hull.position.x, Hull.position.y - Belly, Hull.position.z), 3000f, out float ground0);
        // With no ground hit, altitude is measured from Root instead.
        float alt = ground ? Hull.position.y - Lift - ground0 : Hull.position.y - Lift - Root.position.y;
        int pct = Mathf.RoundToInt(_sharedShown);
        List<ValueTuple<string, string, Color32>> rows = new List<ValueTuple<string, string, Color32>>
        {
            ValueTuple.Create("ALT", $"{Mathf.Max(0f, alt):F0} M", Green),
            ValueTuple.Create("SPEED", $"{Sim.Vel.magnitude:F1} M/S", Sim.Moving ? Amber : Green),
            ValueTuple.Create("HULL", Door("Closed") ? "CLOSED" : (Door("Open") ? "OPEN" : "MOVING"), Door("Closed") ? Green : Amber),
            ValueTuple.Create("TARGET", $"{Vector3.Distance(Hull.position, _strike.position):F0} M", White),
            ValueTuple.Create("WEAPONS", (Sim.Phase == ShipPhase.Hold && _pending == Go.None) ? "FREE" : "LOCKED", (Sim.Phase == ShipPhase.Hold && _pending == Go.None) ? Green : Amber),
            ValueTuple.Create("LZ", _hasLz ? $"SET {Vector3.Distance(new Vector3(_lz.x, 0f, _lz.z), new Vector3(Hull.position.x, 0f, Hull.position.z)):F0} M" : "LAUNCH SPOT", _hasLz ? Green : White),     // distance to it on the ground, not in 3-D
            ValueTuple.Create("MUSIC", $"{Panels.Fit(MusicWord.ToUpperInvariant(), 8)} {pct}%", _launchOn ? Green : White),
        };
        Panels.DrawData(_data.Page, rows, pct, _padLine, _speedLine);
        World.NearestTower(Hull.position)?.Music(MusicWord, pct);
        _data.Show();

        _logScreen.Clear();
        // Lines are drawn top down from y 92, 12 apart. The newest line is green.
        int at = 92;
        List<string> netLines = StationMod.PrefNetDebug.Value ? NetLines() : null;
        if (netLines != null)
        {
            for (int i = 0; i < netLines.Count; i++)
            {
                _logScreen.Text(netLines[i], 8, at, Amber, 1); at -= 12;
            }
        }
        else
        {
            for (int i = 0; i < _lines.Count; i++)
            {
                _logScreen.Text(_lines[i], 8, at, i == _lines.Count - 1 ? Green : White, 1); at -= 12;
            }
        }
        _logScreen.Show();
        _lastAlt = Mathf.Max(0f, alt);
    }

    /// <summary>
    /// The mission log: one timestamped line per event, the last 16 kept.
    /// </summary>
    void Mission(string line)
    {
        // Local wall-clock time, hours and minutes.
        _mission.Add(DateTime.Now.ToString("HH:mm") + " " + line);
        // The oldest line is dropped past 16.
        if (_mission.Count > 16) { _mission.RemoveAt(0); }
    }

    /// <summary>true on the rising edge of a condition, the first frame it is seen true.</summary>
    bool Rising(bool now, ref bool was)
    {
        // The flag is updated on every call, so each condition needs its own flag, and two calls
        // with the same flag in one frame would swallow the edge.
        bool edge = now && !was;
        was = now;
        return edge;
    }

    /// <summary>
    /// The edges behind the mission log: each lamp or state turning on is logged once.
    /// </summary>
    void MissionEvents()
    {
        if (Rising(_lockInd.activeInHierarchy, ref _wasLock))
        {
            Mission("TARGET LOCKED");
            SpeakHere("ship_target_locked", false);
        }
        bool armed = _armedLamp.activeInHierarchy;
        // This falling-edge test must come before the Rising call below, because that call
        // overwrites _wasArmed with the current lamp state.
        if (_wasArmed && !armed && !Striking && !State("Impact") && !State("Cool"))
        {
            SpeakHere("ship_weapons_safe", false);
        }
        if (Rising(armed, ref _wasArmed)) { Mission("ARMED"); SpeakHere("ship_weapons_armed", false); }
        if (Rising(State("Beam"), ref _wasBeamLog)) { Mission("LASER FIRED"); }
        if (Rising(State("Fall"), ref _wasFall)) { Mission("WARHEAD RELEASED"); SpeakHere("ship_warhead_away", false); }
        if (Rising(_bcWarning.activeInHierarchy, ref _wasBcW)) { Mission("BROADCAST: WARNING"); }
        if (Rising(_bcWatched.activeInHierarchy, ref _wasBcS)) { Mission("BROADCAST: WATCHED"); }
        if (Rising(_bcCount.activeInHierarchy, ref _wasBcC)) { Mission("BROADCAST: COUNTDOWN"); }
        if (Rising(_say0.activeInHierarchy, ref _wasSay0)) { Mission("HAVE A NICE DAY."); }
        if (Rising(_say1.activeInHierarchy, ref _wasSay1)) { Mission("THANK YOU."); }
        if (Rising(_talkLamp.activeSelf, ref _wasTalkLog)) { Mission("TALK: TRANSMITTING"); }

        // kills, batched into one line at most every 1.5 s
        if (NpcKill.Kills > _killsSeen && Time.time >= _nextKillLog)
        {
            // Kills arriving within 1.5 s of a line wait and are counted together. For example,
            // going from 9 seen to 12 gives "3 HOSTILES".
            int n = NpcKill.Kills - _killsSeen;
            _killsSeen = NpcKill.Kills;
            _nextKillLog = Time.time + 1.5f;
            Mission($"{n} {(n == 1 ? "HOSTILE" : "HOSTILES")} ELIMINATED");
        }
    }

    /// <summary>
    /// Where the living NPCs and the other players are, once a second.
    /// </summary>
    void ScanRadar()
    {
        if (Time.time < _nextScan) { return ; }
        _nextScan = Time.time + 1f;
        _npcAt.Clear();
        _playerAt.Clear();

        // Searching the whole scene is costly, which is why this runs once a second.
        foreach (AIBrain brain in Object.FindObjectsOfType<AIBrain>())
        {
            if (brain == null || !brain.gameObject.activeInHierarchy || brain.isDead) { continue ; }
            Vector3 p = brain.transform.position;
            // If reading the muscles throws, the brain's own transform is used.
            try                                            // the first muscle is where the body really is
            {
                PuppetMaster pm = brain.puppetMaster;
                if (pm != null && pm.muscles != null && pm.muscles.Length > 0) { p = pm.muscles[0].transform.position ; }
            }
            catch { }
            _npcAt.Add(p);
        }

        _playerAt.AddRange(FusionPlayers.Heads());
    }

    Vector2 Flat(Vector3 world)                                                   // a world point relative to us, turned to our heading
    {
        Vector3 off = world - Hull.position;
        // Turns by minus the yaw. For example, at yaw 90 a point 10 m east becomes (0, 10),
        // straight ahead.
        float a = -HullT.eulerAngles.y * Mathf.Deg2Rad;
        float s = Mathf.Sin(a), c = Mathf.Cos(a);
        return new Vector2((off.x * c) + (off.z * s), (-off.x * s) + (off.z * c));
    }

    int Near(List<Vector3> list, Vector3 at, float r)          // horizontal, in metres of world
    {
        int n = 0;
        // Squared distances, strictly inside, and height is ignored.
        float limit = r * r;
        foreach (Vector3 q in list)
        {
            float dx = q.x - at.x, dz = q.z - at.z;
            if ((dx * dx) + (dz * dz) < limit) { ++n ; }
        }
        return n;
    }

    void Fill(float alt)
    {
        PanelData p = _p;
        int yieldIx = 1;                                                            // the middle one by default
        // The last active yield wins. If none is active, it stays at 1.
        for (int i = 0; i < _yields.Length; ++i) { if (_yields[i].gameObject.activeSelf) { yieldIx = i ; } }

        p.Alt = alt;
        p.Speed = Sim.Vel.magnitude;
        p.OrbitAlt = StationMod.Height;
        p.Flight = _pending == Go.Launch ? "COUNTDOWN" : (_pending == Go.Land ? "CLOSING" : (Sim.Phase == ShipPhase.Parked ? "PARKED" : (Sim.Phase == ShipPhase.Climb ? "CLIMBING" : (Sim.Phase == ShipPhase.Hold ? "HOLDING" : "LANDING"))));
        p.Door = Door("Closed") ? "CLOSED" : (Door("Open") ? "OPEN" : "MOVING");
        p.HullOpen = !Door("Closed");
        p.Engines = (_flames.activeSelf || Sim.Moving);
        p.LegsOut = _legU < 0.5f;
        if (_run != Run.None)
        {
            p.Flight = RunWord();
            p.Speed = _runSpeed;
        }
        // Manual flight overrides the run's wording and speed.
        if (_flying) { p.Flight = "MANUAL"; p.Speed = _flyVel.magnitude; }
        p.Mode = _a.GetBool("Fly") ? "FLY" : "AIM";
        p.Rate = $"{PadRules.SpeedNames[RateNow]} {TopSpeed:F0} M/S";
        p.Target = Flat(_strike.position);
        p.HasTarget = true;
        p.HasBeacon = (_target != null);
        if (_target != null) { p.Beacon = Flat(_target.position); }
        // Range is 1.3 times the target distance, rounded up to 100 and held between 200 and 1000.
        // For example, 420 m gives 546, which gives 600.
        p.RadarRange = Mathf.Clamp(Mathf.Ceil((p.Target.magnitude * 1.3f) / 100f) * 100f, 200f, 1000f);
        // Halved for each zoom step, with zoom clamped to 0 to 4. For example, altitude 500 at
        // zoom 2 gives 180 / 4 = 45.
        p.CrossSize = Mathf.Max(alt, 100f) * 0.36f / (1 << Mathf.Clamp(_a.GetInteger("Zoom"), 0, 4));
        p.Npcs.Clear();
        foreach (Vector3 w in _npcAt) { p.Npcs.Add(Flat(w)); }
        p.Players.Clear();
        foreach (Vector3 w in _playerAt) { p.Players.Add(Flat(w)); }
        p.Weapon = _a.GetInteger("Weapon");
        p.Yield = yieldIx;
        float animT = Mathf.Repeat(_a.GetCurrentAnimatorStateInfo(0).normalizedTime, 1f);
        float animLen = _a.GetCurrentAnimatorStateInfo(0).length;     // the current state's length, in seconds
        bool cool = State("Cool");
        // The charge rises during Charge and Cool, falls during Beam, and is full otherwise.
        p.LaserCharge = State("Charge") ? animT : (State("Beam") ? 1f - animT : (cool ? animT : 1f));
        // Seconds left in Cool. For example, a 4 s state at t 0.25 leaves 3 s.
        p.Cooldown = cool ? animLen * (1f - animT) : 0f;
        p.WarheadReady = (Sim.Phase == ShipPhase.Hold && _pending == Go.None && !cool && !Striking);
        p.Armed = _armedLamp.activeInHierarchy;
        p.Locked = _lockInd.activeInHierarchy;
        p.BlinkOn = Mathf.Repeat(Time.time, 1.2f) < 0.8f;
        p.Distance = Vector3.Distance(Hull.position, _strike.position);
        p.GroundH = _strike.position.y;
        // The laser uses the preference. Yields 0, 2 and 3 give 8, 35 and 70, and any other yield
        // gives 18.
        p.BlastR = p.Weapon == 0 ? StationMod.PrefLaserRadius.Value : (yieldIx == 3 ? 70f : (yieldIx == 2 ? 35f : (yieldIx == 0 ? 8f : 18f)));
        p.NpcsIn = Near(_npcAt, _strike.position, p.BlastR);
        p.PlayersIn = Near(_playerAt, _strike.position, p.BlastR);
        p.Log.Clear();
        p.Log.AddRange(_mission);
        // 0 until the console has come on.
        p.MissionSeconds = _missionStart < 0f ? 0f : Time.time - _missionStart;
        p.Hits = NpcKill.Kills;
    }

    void WallPanels()                                                 // the cockpit's own wall boards, only while the console is on
    {
        if (!_lit.activeInHierarchy)
        {
            // Reset while off, so the next switch-on logs CONSOLE ON once.
            _missionStart = -1f;                                       // the next time it goes on starts a new session
            if (_wallFire.activeSelf) { _wallFire.SetActive(false); }
            if (_wallFlash.activeSelf) { _wallFlash.SetActive(false); }
            return;
        }
        if (_missionStart < 0f)
        {
            _missionStart = Time.time;                                 // the board's own clock, from the frame it comes on
            Mission("CONSOLE ON");
            SpeakHere("ship_console_on", false);
        }
        MissionEvents();
        // Sweeps from 0.913 down to -0.913 about every 4.5 s.
        _scan.localPosition = new Vector3(0f, 0.913f - (Mathf.Repeat(Time.time * 0.22f, 1f) * 1.826f), _scan.localPosition.z);   // top to bottom, resets at the top

        // On for 0.3 of every 0.5 s while striking.
        bool fire = Striking && Mathf.Repeat(Time.time, 0.5f) < 0.3f;
        if (_wallFire.activeSelf != fire) { _wallFire.SetActive(fire); }

        bool hitNow = _shockHit.activeInHierarchy || State("Impact");
        if (Rising(hitNow, ref _wasHitNow)) { _flashUntil = Time.time + 1.1f; }     // on the edge, not every lit frame
        // For 1.1 s after a hit, the flash is lit 0.05 of every 0.13 s.
        bool flash = Time.time < _flashUntil && Mathf.Repeat(Time.time, 0.13f) < 0.05f;
        if (_wallFlash.activeSelf != flash) { _wallFlash.SetActive(flash); }

        Vector3 head = Player.Head != null ? Player.Head.position : _lit.transform.position;
        if ((head - _lit.transform.position).sqrMagnitude > 30f * 30f) { return ; }   // and only when somebody can read the screens
        if (Time.time >= _nextLive)
        {
            _nextLive = Time.time + 0.1f;
            _p.Sweep = Mathf.Repeat(Time.time * 1.6f, 6.2831855f);
            _p.Spin = Mathf.Repeat(Time.time * 0.4f, 6.2831855f);          // the globe's ring goes around once every 2.5 s
            Panels.DrawLive(_wallTop.Page, _p);
            _wallTop.Show();
        }
        if (Time.time >= _nextWords)                                      // and the words every quarter second
        {
            _nextWords = Time.time + 0.25f;
            ScanRadar();
            Fill(_lastAlt);
            Panels.DrawOrbit(_wallOrbit.Page, _p);
            _wallOrbit.Show();
            Panels.DrawRight(_wallRight.Page, _p);
            _wallRight.Show();
            bool armed = _p.Armed;
            // Toggled only when the lamp changes.
            if (_wallSafe.activeSelf == armed) { _wallSafe.SetActive(!armed); }   // SAFE is the flip of ARMED's own lamp
            string li = $"ALT {_lastAlt:F0} M";
            string rs = $"RANGE {_p.Distance:F0} M   SPEED {_p.Speed:F0} M/S";
            List<ValueTuple<string, bool>> plc = ArkNet.InLobby ? PlayerLines() : null;
            string names = plc == null ? "" : string.Join("|", plc.ConvertAll(x => x.Item1));
            // The concatenated text stands in for every value the wall board shows.
            if (li + rs + _padLine + _speedLine + RateNow.ToString() + names != _wallSaid)   // redrawn only when something on it changed
            {
                _wallSaid = li + rs + _padLine + _speedLine + RateNow.ToString() + names;
                Panels.DrawWall(_wall.Page, _lastAlt, _p.Distance, _p.Speed, _padLine.Length > 0, $"{PadRules.SpeedShort[RateNow]} {TopSpeed:F0}", _padLine, StateWord(), plc);
                _wall.Show();
            }
        }
    }

    bool Striking => State("Countdown") || State("Beam") || State("Charge") || State("Deploy") || State("Fall");

    void Send(string name)
    {
        // Looked up under Root on first use, then cached by name.
        if (!_sends.TryGetValue(name, out UltEventHolder h))
        {
            h = World.Deep(Root, name).GetComponent<UltEventHolder>();
            _sends[name] = h;
        }
        h.Invoke();
    }

    static bool InHand(Hand hand, Transform t)                                              // is what this hand holds under t
    {
        if (hand == null) { return false ; }
        GameObject g = Player.GetObjectInHand(hand);
        return g != null && g.transform.IsChildOf(t);
    }

    float DistanceToOwn(Vector3 p)            // how far past our own hull a point is: zero is on it
    {
        Vector3 l = HullT.InverseTransformPoint(p);
        // The local z is clamped to the hull's span, so a point beside the hull measures sideways
        // only and one past an end measures from that end. For example, (3, y, -26) gives 5.
        // Height is ignored.
        return new Vector2(l.x, l.z - Mathf.Clamp(l.z, -ShipHalf, ShipHalf)).magnitude;
    }

    Transform Pick(bool next)
    {
        List<Transform> b = World.Beacons;
        if (b.Count == 0) { return null ; }
        if (next && _target != null && b.Count > 1)        // the next target: next in the list, wrapping
        {
            // A target no longer in the list gives an index of -1, so the first beacon is picked.
            int ix = b.IndexOf(_target);
            return b[(ix + 1) % b.Count];
        }
        // Otherwise the nearest beacon is picked, by squared distance.
        if (_target != null && b.Contains(_target)) { return _target ; }   // the current one is kept
        Transform best = null;
        float bestD = float.MaxValue;
        foreach (Transform t in b)
        {
            float d = (t.position - Hull.position).sqrMagnitude;
            if (d < bestD) { bestD = d ; best = t ; }
        }
        return best;
    }
}
