/*
 * Runs the ship's per-step physics and its cockpit displays. PhysicsStep handles movement, then
 * the ride, then the airlock and escape-pod physics; repeated exceptions in each of those two
 * parts log at most three warnings. While the autopilot moves the hull, loose bodies in the cabin
 * and whatever the rider holds are collected every 0.1 s. With the same-step shift method they are
 * moved, along with the rider, by the hull's delta. ShipButtons reads and clears named triggers on
 * _a, and only the Boss acts on most of them. Screens, Fill and WallPanels draw status at
 * throttled rates, sharing _lastAlt, _p and the mission log that MissionEvents builds from rising
 * edges.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BoneLib;
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Rendering;
using UnityEngine.UI;
using UnityEngine.Video;
using HarmonyLib;
using MelonLoader;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.AI;
using Il2CppSLZ.Marrow.Audio;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.Input;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.Warehouse;
using Il2CppSLZ.Marrow.Visuals;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.Props;
using Il2CppSLZ.Marrow.Utilities;
using Il2CppSLZ.Props;
using Il2CppUltEvents;
using LabFusion.Entities;
using LabFusion.SDK.Points;
using Il2CppSLZ.Marrow.Level;
using Il2CppSLZ.Bonelab;
using Il2CppSLZ.Vehicle;
using Il2CppSLZ.Marrow.PuppetMasta;
using StationShip.Visual;


namespace StationShip
{
    internal sealed partial class Station : INetThing
    {
        /// <summary>
        /// Rebuilds _cargo from scratch: first the non-kinematic bodies overlapping the cabin box,
        /// other than the hull and the player rig, then the bodies of whatever each hand holds.
        /// _cargoSeen holds native pointers, so a body reached through several colliders, or
        /// through both the box and a hand, is added only once.
        /// </summary>
        private void RefreshCargo()
        {
            RigManager rig = BoneLib.Player.RigManager;
            _cargo.Clear();
            _cargoSeen.Clear();
            // The box is given in hull-local terms and turned into world space with the hull's
            // position and rotation. Mask -1 tests every layer, and triggers are ignored. Results
            // go into the shared Overlaps buffer, so hits beyond its length are not seen.
            int count = Physics.OverlapBoxNonAlloc(HullT.TransformPoint(CabinCentre), CabinHalf, Overlaps, HullT.rotation, -1, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
            {
                Collider hit = Overlaps[i];
                Rigidbody body = hit != null ? hit.attachedRigidbody : null;
                // Kinematic bodies are skipped because ShiftEverything moves cargo by setting
                // position. The hull is moved separately by ShipBody.Move.
                if (body == null || body.isKinematic || body == Hull)
                {
                    continue;
                }
                // The rider's own bodies are moved by teleport in ShiftEverything, so adding them
                // here would shift them twice.
                if (rig != null && body.transform.IsChildOf(rig.transform))
                {
                    continue;
                }
                if (_cargoSeen.Add(body.Pointer))
                {
                    _cargo.Add(body);
                }
            }
            // While the rider is aboard, held objects count as cargo even when they hang outside
            // the cabin box, so they travel with the hand that holds them.
            foreach (Il2CppSLZ.Marrow.Hand hand in new Il2CppSLZ.Marrow.Hand[] { BoneLib.Player.LeftHand, BoneLib.Player.RightHand })
            {
                // Aboard() is tested for each hand, so when the rider is off the ship both hands
                // yield null and are skipped.
                GameObject held = hand != null && Aboard() ? BoneLib.Player.GetObjectInHand(hand) : null;
                if (held == null)
                {
                    continue;
                }
                Rigidbody body = held.GetComponentInParent<Rigidbody>();
                if (body == null)
                {
                    continue;
                }
                if (rig != null && body.transform.IsChildOf(rig.transform))
                {
                    continue;
                }
                // When the held body belongs to a MarrowEntity, every active non-kinematic
                // rigidbody under that entity is taken. A multi-part object then moves as a whole,
                // not just the grabbed part.
                MarrowEntity entity = body.GetComponentInParent<MarrowEntity>();
                if (entity != null)
                {
                    foreach (Rigidbody part in entity.GetComponentsInChildren<Rigidbody>(false))
                    {
                        if (!part.isKinematic && _cargoSeen.Add(part.Pointer))
                        {
                            _cargo.Add(part);
                        }
                    }
                }
                else if (_cargoSeen.Add(body.Pointer))
                {
                    _cargo.Add(body);
                }
            }
        }

        /// <summary>
        /// Moves the rider and the cargo by the same world delta the hull moved this step. _cargo
        /// must already be filled by RefreshCargo. Because that list refreshes only every 0.1 s, a
        /// body that enters the cabin in between is not shifted until the next scan.
        /// </summary>
        private void ShiftEverything(Vector3 delta)
        {
            RigManager rig = BoneLib.Player.RigManager;
            if (rig != null && Aboard())
            {
                // The rotation is identity, so only translation is applied and the hull's turning
                // is not passed on to the rider.
                SimpleTransform move = SimpleTransform.Create(delta, Quaternion.identity);
                rig.physicsRig.Teleport(move, false);
                // Each remap rig gets the same move so it stays aligned with the physics rig. Null
                // entries are skipped.
                foreach (Rig remap in rig.remapRigs)
                {
                    if (remap != null)
                    {
                        remap.Teleport(move, false);
                    }
                }
            }
            foreach (Rigidbody body in _cargo)
            {
                if (body != null)
                {
                    // Setting position instead of velocity moves the body without changing its
                    // speed.
                    body.position += delta;
                }
            }
        }

        /// <summary>
        /// Runs once per fixed step; _shipSet is cleared before any movement runs. The airlock and
        /// pod calls are wrapped separately, so a throw in one skips neither the other nor the fish
        /// tank. Each error counter passes its test at values 0, 1 and 2, giving three warnings;
        /// after that, failures are silent.
        /// </summary>
        public void PhysicsStep()
        {
            _shipSet = false;
            PhysicsMove();
            RideStep();
            try
            {
                AirDoors(Time.fixedDeltaTime);
                AirPush(Time.fixedDeltaTime);
            }
            catch (Exception e)
            {
                if (_airErrors++ < 3)
                {
                    MelonLogger.Warning($"[StationShip] ship {Uid}, airlock physics: {e}");
                }
            }
            try
            {
                PodPose(Time.fixedDeltaTime, false);
            }
            catch (Exception e)
            {
                if (_podErrors++ < 3)
                {
                    MelonLogger.Warning($"[StationShip] ship {Uid}, escape pod physics: {e}");
                }
            }
            _fishTank?.Soak(Time.fixedDeltaTime);
        }

        /// <summary>
        /// Picks one mover per step, in priority order. A non-Boss follows. A Boss with an active
        /// _run steps that run. Otherwise it takes over, and in Hold with nothing pending it flies
        /// manually. Only when Sim is moving does the autopilot step run; that step shifts cargo,
        /// samples the rider and handles arrival.
        /// </summary>
        private void PhysicsMove()
        {
            // SafetyNet runs before every branch, including the follower and run paths.
            SafetyNet();
            if (!Boss)
            {
                Follow(Time.fixedDeltaTime);
                return;
            }
            if (_run != default)
            {
                RunStep(Time.fixedDeltaTime);
                return;
            }
            TakeOver();
            if (Sim.Phase == ShipPhase.Hold && _pending == Go.None)
            {
                FlyStep(Time.fixedDeltaTime);
                return;
            }
            if (!Sim.Moving)
            {
                return;
            }
            float dt = Time.fixedDeltaTime;
            // Cargo is rescanned at most once every 0.1 s of game time; between scans the previous
            // list is reused.
            if (Time.time >= _nextCargo)
            {
                _nextCargo = Time.time + 0.1f;
                RefreshCargo();
            }
            // before is read before Sim.Step advances, so after - before is exactly this step's
            // movement. For example, a step from y 100 to y 100.4 shifts the rider and cargo 0.4 m
            // up.
            Vector3 before = Sim.Pos;
            Vector3 after = Sim.Step(dt);
            ShipBody.Move(Hull, _method, after, Sim.Height, dt);
            Aim(after, Hull.rotation);
            // With any other ride method, nothing here moves the rider or the cargo.
            if (_method == RideMethod.B_SameStepShift)
            {
                ShiftEverything(after - before);
            }
            Sample();
            if (Sim.Arrived)
            {
                Arrived(after);
            }
        }

        /// <summary>
        /// Gathers flight statistics for Report. It counts steps, counts the steps whose feet are
        /// inside the ship with a 1 m margin, and keeps the lowest and highest foot height above
        /// the deck. Losing the rider is logged and announced once, and only if the rider was
        /// aboard at the start.
        /// </summary>
        private void Sample()
        {
            RigManager rig = BoneLib.Player.RigManager;
            if (rig == null)
            {
                return;
            }
            PhysicsRig body = rig.physicsRig;
            _steps++;
            Vector3 feet = body.rbFeet.position;
            if (!Inside(feet, 1f))
            {
                if (_aboardAtStart && !_lostSaid)
                {
                    _lostSaid = true;
                    MelonLogger.Warning($"[StationShip] RIDER LOST at {Sim.Height:F1} m: feet {HullT.InverseTransformPoint(feet).ToString("F1")} from the ship's middle");
                    World.Notify("You left the ship. 'Back to the ship' is in BoneMenu");
                }
                return;
            }
            _aboardSteps++;
            // The deck is taken as the hull-local point 2 m below the hull's origin. The foot
            // sphere's radius is subtracted, so a resting foot reads about zero: a centre at y
            // 10.3 with radius 0.3 over a deck at y 10 gives 0.0.
            float above = feet.y - body.footballRadius - HullT.TransformPoint(new Vector3(0f, -2f, 0f)).y;
            if (above > _worstAbove)
            {
                _worstAbove = above;
            }
            if (above < _worstBelow)
            {
                _worstBelow = above;
            }
        }

        /// <summary>
        /// Logs the statistics from Sample along with _worstFrame and the ride method; where names
        /// the phase, such as LANDED or HOLD.
        /// </summary>
        private void Report(string where)
        {
            MelonLogger.Msg($"[StationShip] {where} after {Time.time - _flightStart:F1} s: aboard {_aboardSteps} of {_steps} steps, feet off the deck from {_worstBelow:F2} to {_worstAbove:F2} m, slowest frame {_worstFrame:F0} ms, method {_method}");
        }

        /// <summary>
        /// Ends a flight leg at the given position. For both outcomes it parks and unfreezes the
        /// hull, enables the free door and releases the belts. It then splits on Sim.Phase into a
        /// landing or an orbital hold.
        /// </summary>
        private void Arrived(Vector3 at)
        {
            ShipBody.Park(Hull, at);
            Freeze(false);
            _doorFree.SetActive(true);
            BeltsOff();
            if (Sim.Phase == ShipPhase.Parked)
            {
                // Root sits Lift below the hull and keeps only the hull's yaw, so the base stands
                // level even if the hull arrived tilted.
                Root.SetPositionAndRotation(at - Vector3.up * Lift, Quaternion.Euler(0f, Hull.rotation.eulerAngles.y, 0f));
                _legU = 0f;
                TowerRig.FoldLegs(_legs, _legRest, 0f);
                Stand("after landing", false);
                // Touchdown uses up the landing zone: the screens show LAUNCH SPOT again, and the
                // next trip starts with no zone chosen.
                _hasLz = false;
                _lzSaid = "";
                Say("LANDED");
                Speak("ship_touchdown", false);
                Report("LANDED");
                NotifyAll("Landed");
                return;
            }
            // Only the hold turns hull interpolation off; the landing branch returns above and
            // leaves it unchanged.
            Hull.interpolation = RigidbodyInterpolation.None;
            Say($"HOLDING AT {Sim.Height:F0} M");
            // The orbit callout plays only when the hold was reached from a climb.
            if (Sim.ArrivedFrom == ShipPhase.Climb)
            {
                Speak("ship_orbit_reached", false);
            }
            Report("HOLD");
            NotifyAll($"Holding at {Sim.Height:F0} m");
        }

        /// <summary>
        /// Picks a landing zone under the strike marker. Each Feet offset, turned by Root's
        /// rotation, is cast down from GroundFromAbove above the hull's height, reaching up to 2250
        /// m. The spot is rejected if fewer than four casts hit or if the hit heights spread more
        /// than MostSlope.
        /// </summary>
        private void SetLz()
        {
            Vector3 centre = _strike.position;
            centre.y = Hull.position.y + GroundFromAbove;
            float lowest = float.MaxValue;
            float highest = float.MinValue;
            int found = 0;
            foreach (Vector3 foot in Feet)
            {
                Vector3 from = centre + Root.rotation * foot;
                if (GroundUnder(from, 2250f, out float ground))
                {
                    lowest = Mathf.Min(lowest, ground);
                    highest = Mathf.Max(highest, ground);
                    found++;
                }
            }
            if (found < 4 || highest - lowest > MostSlope)
            {
                Say(found < 4 ? "LZ: NO GROUND THERE" : "LZ TOO ROUGH");
                return;
            }
            // The hull is placed Lift above the highest hit. For example, hits at 10.0, 10.2, 10.4
            // and 10.1, with a slope limit that allows 0.4 m, put it at 10.4 + Lift.
            Vector3 spot = new Vector3(_strike.position.x, highest + Lift, _strike.position.z);
            Footprint print = Print;
            // The ship's footprint is moved by the same offset the hull would move. It is then
            // tested against every other ship's footprint with a 1 m margin.
            if (ShipSpace.Blocked(print.MovedTo(print.Centre + (spot - Hull.position)), World.PrintsBut(this), 1f))
            {
                Say("LZ TAKEN BY ANOTHER SHIP");
                return;
            }
            _lz = spot;
            _hasLz = true;
            // When Sim is moving, the new zone replaces its home at once; otherwise it is only
            // stored in _lz.
            if (Sim.Moving)
            {
                Sim.SetHome(_lz);
            }
            Say("LZ SET");
        }

        /// <summary>
        /// Polls named bools on _a and clears each with ResetTrigger once handled, so each press
        /// acts once. The camera button and the ShipState integer are handled on every instance.
        /// All other buttons are handled only by the Boss, and other instances drop their pending
        /// triggers.
        /// </summary>
        private void ShipButtons()
        {
            if (_a.GetBool("CamNext"))
            {
                _a.ResetTrigger("CamNext");
                NextView();
            }
            // The values are: 1 while a run is active, while climbing, or while parked with a
            // launch pending; 0 when parked idle; 2 when holding idle; 3 when holding with a
            // landing pending, or in any other phase. For example, Hold with Go.Land gives 3.
            int state = _run != default ? 1
                : Sim.Phase == ShipPhase.Parked ? (_pending == Go.Launch ? 1 : 0)
                : Sim.Phase == ShipPhase.Climb ? 1
                : Sim.Phase == ShipPhase.Hold ? (_pending == Go.Land ? 3 : 2)
                : 3;
            // The integer is written only when it changes.
            if (_a.GetInteger("ShipState") != state)
            {
                _a.SetInteger("ShipState", state);
            }
            if (!Boss)
            {
                DropTriggers();
                return;
            }
            if (_a.GetBool("Launch"))
            {
                _a.ResetTrigger("Launch");
                // Launch and both tower buttons also require Pressed. Without it the trigger is
                // still cleared, and a line goes to ArkBus.
                if (Pressed)
                {
                    PressLaunch();
                }
                else
                {
                    ArkBus.Line("LAUNCH ignored: nobody pressed anything");
                }
            }
            if (_a.GetBool("LandCmd"))
            {
                _a.ResetTrigger("LandCmd");
                PressLand();
            }
            if (_a.GetBool("SetLz"))
            {
                _a.ResetTrigger("SetLz");
                SetLz();
            }
            if (_a.GetBool("Launch") && Sim.Phase == ShipPhase.Hold)
            {
                _a.ResetTrigger("Launch");
            }
            DimButtons();
            if (_a.GetBool("MusicNext"))
            {
                _a.ResetTrigger("MusicNext");
                MusicNext();
            }
            if (_a.GetBool("MusicUp"))
            {
                _a.ResetTrigger("MusicUp");
                MusicVolume(1);
            }
            if (_a.GetBool("MusicDown"))
            {
                _a.ResetTrigger("MusicDown");
                MusicVolume(-1);
            }
            if (_a.GetBool("MusicLaunch"))
            {
                _a.ResetTrigger("MusicLaunch");
                MusicLaunchToggle();
            }
            if (_a.GetBool("JukePlay"))
            {
                _a.ResetTrigger("JukePlay");
                JukePlay();
            }
            if (_a.GetBool("JukeLights"))
            {
                _a.ResetTrigger("JukeLights");
                JukeLights();
            }
            if (_a.GetBool("TowerGo"))
            {
                _a.ResetTrigger("TowerGo");
                if (Pressed)
                {
                    PressTower(true);
                }
                else
                {
                    ArkBus.Line("LAUNCH TOWER ignored: nobody pressed anything");
                }
            }
            if (_a.GetBool("TowerLoad"))
            {
                _a.ResetTrigger("TowerLoad");
                if (Pressed)
                {
                    PressTower(false);
                }
                else
                {
                    ArkBus.Line("LOAD ignored: nobody pressed anything");
                }
            }
            if (_a.GetBool("FlightAbort"))
            {
                _a.ResetTrigger("FlightAbort");
                PressAbort();
            }
        }

        /// <summary>
        /// Stretches the active beam, pilot and cone transforms from the hull's belly down to the
        /// strike point. Each one's up axis points along the span, and its y scale is length /
        /// BeamLen, so a span of twice BeamLen doubles the model's height. Spans under 1 m are
        /// skipped, which also avoids dividing by a near-zero length.
        /// </summary>
        private void Beams()
        {
            Vector3 belly = Hull.position + Vector3.down * Belly;
            // _charge follows the belly even when the span is too short for beams.
            _charge.position = belly;
            Vector3 span = belly - _strike.position;
            float length = span.magnitude;
            if (length < 1f)
            {
                return;
            }
            Quaternion turn = Quaternion.FromToRotation(Vector3.up, span / length);
            foreach (Transform beam in new Transform[] { _beamRig, _pilotRig, _coneRig })
            {
                if (beam.gameObject.activeInHierarchy)
                {
                    beam.rotation = turn;
                    beam.localScale = new Vector3(1f, length / BeamLen, 1f);
                }
            }
        }

        /// <summary>
        /// Shows the line locally through SayHere and also passes it to Show as ArkEvent.Say;
        /// SayHere alone is the local-only path.
        /// </summary>
        private void Say(string line)
        {
            SayHere(line);
            Show(ArkEvent.Say, line, "", 0u);
        }

        private void SayHere(string line)
        {
            // Keeps only the newest seven lines; adding an eighth drops the oldest.
            _lines.Add(line);
            if (_lines.Count > 7)
            {
                _lines.RemoveAt(0);
            }
            MelonLogger.Msg("[StationShip] " + line);
            // Zeroing _nextDraw makes the next Screens call redraw at once instead of waiting out
            // its throttle.
            _nextDraw = 0f;
            SayOutside(line);
        }

        /// <summary>
        /// Redraws the data and log screens, every 0.1 s while _sharedShown differs from _sharedVol
        /// and every 0.25 s otherwise. It also stores the clamped altitude in _lastAlt for
        /// WallPanels and sends the music word and volume to the nearest tower.
        /// </summary>
        private void Screens()
        {
            if (Time.time < _nextDraw)
            {
                return;
            }
            _nextDraw = Time.time + (_sharedShown != _sharedVol ? 0.1f : 0.25f);
            // Altitude is the hull's height above the ground under the belly, minus Lift, so a
            // parked ship reads about zero. If no ground is found within 3000 m, height above Root
            // is used instead.
            float alt = GroundUnder(new Vector3(Hull.position.x, Hull.position.y - Belly, Hull.position.z), 3000f, out float ground)
                ? Hull.position.y - Lift - ground
                : Hull.position.y - Lift - Root.position.y;
            _data.Clear();
            // Row draws its label at x 8 and its value at x 66, then moves y down by SeatNetEv, so
            // rows run downward from 96.
            int y = 96;
            void Row(string label, string value, Color32 colour)
            {
                _data.Text(label, 8, y, White, 1);
                _data.Text(value, 66, y, colour, 1);
                y -= SeatNetEv;
            }
            Row("ALT", $"{Mathf.Max(0f, alt):F0} M", Green);
            Row("SPEED", $"{Sim.Vel.magnitude:F1} M/S", Sim.Moving ? Amber : Green);
            Row("HULL", Door("Closed") ? "CLOSED" : Door("Open") ? "OPEN" : "MOVING", Door("Closed") ? Green : Amber);
            Row("TARGET", $"{Vector3.Distance(Hull.position, _strike.position):F0} M", White);
            bool weaponsFree = Sim.Phase == ShipPhase.Hold && _pending == Go.None;
            Row("WEAPONS", weaponsFree ? "FREE" : "LOCKED", weaponsFree ? Green : Amber);
            Row("LZ", _hasLz ? $"SET {Vector3.Distance(new Vector3(_lz.x, 0f, _lz.z), new Vector3(Hull.position.x, 0f, Hull.position.z)):F0} M" : "LAUNCH SPOT", _hasLz ? Green : White);
            int volume = Mathf.RoundToInt(_sharedShown);
            string music = MusicWord.ToUpperInvariant();
            // The music name is cut to MovieNetEv characters before the volume.
            Row("MUSIC", $"{(music.Length > MovieNetEv ? music.Substring(0, MovieNetEv) : music)} {volume}%", _launchOn ? Green : White);
            // y has already moved past the MUSIC row, so y + SeatNetEv is that row's height; the
            // bar frame sits beside it.
            _data.Page.Frame(150, y + SeatNetEv, 56, 7, White);
            // The fill width is 54 × volume / LaunchOffFlag in integer arithmetic, so it is
            // truncated to whole pixels.
            _data.Page.Fill(151, y + 13, 54 * volume / LaunchOffFlag, 6, Green);
            World.NearestTower(Hull.position)?.Music(MusicWord, volume);
            if (_dbg1.Length > 0)
            {
                _data.Text(_dbg1, 8, 13, Amber, 1);
                _data.Text(_dbg2, 8, 3, Amber, 1);
            }
            _data.Show();
            _logScreen.Clear();
            y = 92;
            // With the network debug preference on, the log screen lists network lines. Otherwise
            // it lists the said lines, with the newest in green.
            List<string> netLines = StationMod.PrefNetDebug.Value ? NetLines() : null;
            if (netLines != null)
            {
                for (int i = 0; i < netLines.Count; i++)
                {
                    _logScreen.Text(netLines[i], 8, y, Amber, 1);
                    y -= SeatNetEv;
                }
            }
            else
            {
                for (int i = 0; i < _lines.Count; i++)
                {
                    _logScreen.Text(_lines[i], 8, y, i == _lines.Count - 1 ? Green : White, 1);
                    y -= SeatNetEv;
                }
            }
            _logScreen.Show();
            _lastAlt = Mathf.Max(0f, alt);
        }

        /// <summary>
        /// Adds a line stamped with local hours and minutes, keeping the newest 16.
        /// </summary>
        private void Mission(string line)
        {
            _mission.Add(DateTime.Now.ToString("HH:mm") + " " + line);
            if (_mission.Count > 16)
            {
                _mission.RemoveAt(0);
            }
        }

        /// <summary>
        /// Detects a rising edge: it returns true only on the call where now becomes true after
        /// being false, and it always stores now into was. Each flag therefore needs exactly one
        /// Rising call per update, or edges are missed.
        /// </summary>
        private bool Rising(bool now, ref bool was)
        {
            bool rose = now && !was;
            was = now;
            return rose;
        }

        /// <summary>
        /// Compares lamps and states with their previous values, so each change is logged and
        /// announced once.
        /// </summary>
        private void MissionEvents()
        {
            if (Rising(_lockInd.activeInHierarchy, ref _wasLock))
            {
                Mission("TARGET LOCKED");
                SpeakHere("ship_target_locked", false);
            }
            bool armed = _armedLamp.activeInHierarchy;
            // The safe callout needs the armed lamp to go off while no strike, Impact or Cool
            // state is active. The test runs before Rising updates _wasArmed, so _wasArmed still
            // holds the previous value here.
            if (_wasArmed && !armed && !Striking && !State("Impact") && !State("Cool"))
            {
                SpeakHere("ship_weapons_safe", false);
            }
            if (Rising(armed, ref _wasArmed))
            {
                Mission("ARMED");
                SpeakHere("ship_weapons_armed", false);
            }
            if (Rising(State("Beam"), ref _wasBeamLog))
            {
                Mission("LASER FIRED");
            }
            if (Rising(State("Fall"), ref _wasFall))
            {
                Mission("WARHEAD RELEASED");
                SpeakHere("ship_warhead_away", false);
            }
            if (Rising(_bcWarning.activeInHierarchy, ref _wasBcW))
            {
                Mission("BROADCAST: WARNING");
            }
            if (Rising(_bcWatched.activeInHierarchy, ref _wasBcS))
            {
                Mission("BROADCAST: WATCHED");
            }
            if (Rising(_bcCount.activeInHierarchy, ref _wasBcC))
            {
                Mission("BROADCAST: COUNTDOWN");
            }
            if (Rising(_say0.activeInHierarchy, ref _wasSay0))
            {
                Mission("HAVE A NICE DAY.");
            }
            if (Rising(_say1.activeInHierarchy, ref _wasSay1))
            {
                Mission("THANK YOU.");
            }
            if (Rising(_talkLamp.activeSelf, ref _wasTalkLog))
            {
                Mission("TALK: TRANSMITTING");
            }
            // Kills are batched into at most one line per 1.5 s, counting every kill since the
            // last line. For example, three kills in one window give "3 HOSTILES ELIMINATED".
            if (NpcKill.Kills > _killsSeen && Time.time >= _nextKillLog)
            {
                int fresh = NpcKill.Kills - _killsSeen;
                _killsSeen = NpcKill.Kills;
                _nextKillLog = Time.time + 1.5f;
                Mission($"{fresh} {(fresh == 1 ? "HOSTILE" : "HOSTILES")} ELIMINATED");
            }
        }

        /// <summary>
        /// Once a second, collects the positions of live, active NPCs and the head positions of
        /// players. A puppet's first muscle is preferred over the brain's transform; any exception
        /// while reading it is swallowed and the brain position kept.
        /// </summary>
        private void ScanRadar()
        {
            if (Time.time < _nextScan)
            {
                return;
            }
            _nextScan = Time.time + 1f;
            _npcAt.Clear();
            _playerAt.Clear();
            foreach (AIBrain brain in UnityEngine.Object.FindObjectsOfType<AIBrain>())
            {
                if (brain == null || !brain.gameObject.activeInHierarchy || brain.isDead)
                {
                    continue;
                }
                Vector3 at = brain.transform.position;
                try
                {
                    PuppetMaster puppet = brain.puppetMaster;
                    if (puppet != null && puppet.muscles != null && puppet.muscles.Length > 0)
                    {
                        at = puppet.muscles[0].transform.position;
                    }
                }
                catch
                {
                }
                _npcAt.Add(at);
            }
            _playerAt.AddRange(FusionPlayers.Heads());
        }

        /// <summary>
        /// Rotates the XZ offset from the hull by the hull's yaw, so the hull's forward becomes +y
        /// on the radar; height is dropped. For example, at yaw 90° a point 10 m along world +x
        /// maps to (0, 10).
        /// </summary>
        private Vector2 Flat(Vector3 world)
        {
            Vector3 offset = world - Hull.position;
            float angle = -HullT.eulerAngles.y * Mathf.Deg2Rad;
            float sin = Mathf.Sin(angle);
            float cos = Mathf.Cos(angle);
            return new Vector2(offset.x * cos + offset.z * sin, -offset.x * sin + offset.z * cos);
        }

        /// <summary>
        /// Counts points within r on the XZ plane, ignoring height, using squared distances. Points
        /// exactly at r are not counted.
        /// </summary>
        private int Near(List<Vector3> list, Vector3 at, float r)
        {
            int count = 0;
            float rSquared = r * r;
            foreach (Vector3 p in list)
            {
                float dx = p.x - at.x;
                float dz = p.z - at.z;
                if (dx * dx + dz * dz < rSquared)
                {
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Copies the ship's state into _p for the wall panels. Flight and Speed are overridden in
        /// order: an active run replaces the phase word, and manual flight replaces both.
        /// </summary>
        private void Fill(float alt)
        {
            // yield ends as the index of the last active entry in _yields; if none is active it
            // stays 1.
            int yield = 1;
            for (int i = 0; i < _yields.Length; i++)
            {
                if (_yields[i].gameObject.activeSelf)
                {
                    yield = i;
                }
            }
            _p.Alt = alt;
            _p.Speed = Sim.Vel.magnitude;
            _p.OrbitAlt = StationMod.Height;
            _p.Flight = _pending == Go.Launch ? "COUNTDOWN"
                : _pending == Go.Land ? "CLOSING"
                : Sim.Phase == ShipPhase.Parked ? "PARKED"
                : Sim.Phase == ShipPhase.Climb ? "CLIMBING"
                : Sim.Phase == ShipPhase.Hold ? "HOLDING"
                : "LANDING";
            _p.Door = Door("Closed") ? "CLOSED" : Door("Open") ? "OPEN" : "MOVING";
            _p.HullOpen = !Door("Closed");
            _p.Engines = _flames.activeSelf || Sim.Moving;
            _p.LegsOut = _legU < 0.5f;
            if (_run != default)
            {
                _p.Flight = RunWord();
                _p.Speed = _runSpeed;
            }
            if (_flying)
            {
                _p.Flight = "MANUAL";
                _p.Speed = _flyVel.magnitude;
            }
            _p.Mode = _a.GetBool("Fly") ? "FLY" : "AIM";
            _p.Rate = $"{ManualFlight.RateNames[RateNow]} {TopSpeed:F0}";
            _p.Target = Flat(_strike.position);
            _p.HasTarget = true;
            _p.HasBeacon = _target != null;
            if (_target != null)
            {
                _p.Beacon = Flat(_target.position);
            }
            // Range is 1.3 × the target distance, rounded up to the next 100 and clamped to
            // 200..1000. For example, 420 m gives 546, which rounds up to 600.
            _p.RadarRange = Mathf.Clamp(Mathf.Ceil(_p.Target.magnitude * 1.3f / 100f) * 100f, 200f, 1000f);
            // Cross size grows with altitude, at least 100, and halves per Zoom step, with Zoom
            // clamped to 0..4. For example, altitude 250 at zoom 2 gives 250 × 0.36 / 4 = 22.5.
            _p.CrossSize = Mathf.Max(alt, 100f) * 0.36f / (1 << Mathf.Clamp(_a.GetInteger("Zoom"), 0, 4));
            _p.Npcs.Clear();
            foreach (Vector3 npc in _npcAt)
            {
                _p.Npcs.Add(Flat(npc));
            }
            _p.Players.Clear();
            foreach (Vector3 player in _playerAt)
            {
                _p.Players.Add(Flat(player));
            }
            _p.Weapon = _a.GetInteger("Weapon");
            _p.Yield = yield;
            float progress = Mathf.Repeat(_a.GetCurrentAnimatorStateInfo(0).normalizedTime, 1f);
            float stateLength = _a.GetCurrentAnimatorStateInfo(0).length;
            bool cooling = State("Cool");
            // Charge rises from 0 to 1 during Charge, falls from 1 to 0 during Beam, rises again
            // during Cool, and is full otherwise. progress is the fractional part of the
            // normalized time, so looping states wrap.
            _p.LaserCharge = State("Charge") ? progress : State("Beam") ? 1f - progress : cooling ? progress : 1f;
            // While cooling, this is the seconds left in the state: its length × (1 − progress).
            _p.Cooldown = cooling ? stateLength * (1f - progress) : 0f;
            _p.WarheadReady = Sim.Phase == ShipPhase.Hold && _pending == Go.None && !cooling && !Striking;
            _p.Armed = _armedLamp.activeInHierarchy;
            _p.Locked = _lockInd.activeInHierarchy;
            _p.BlinkOn = Mathf.Repeat(Time.time, 1.2f) < ScreenBlend;
            _p.Distance = Vector3.Distance(Hull.position, _strike.position);
            _p.GroundH = _strike.position.y;
            // Weapon 0 uses the laser radius preference. Otherwise yields 3, 2 and 0 give 70, 35
            // and 8 m, and any other yield gives 18 m.
            _p.BlastR = _p.Weapon == 0 ? StationMod.PrefLaserRadius.Value : yield == 3 ? 70f : yield == 2 ? 35f : yield == 0 ? 8f : 18f;
            _p.NpcsIn = Near(_npcAt, _strike.position, _p.BlastR);
            _p.PlayersIn = Near(_playerAt, _strike.position, _p.BlastR);
            _p.Log.Clear();
            _p.Log.AddRange(_mission);
            // A negative _missionStart means the console is off, which shows as 0 s.
            _p.MissionSeconds = _missionStart < 0f ? 0f : Time.time - _missionStart;
            _p.Hits = NpcKill.Kills;
        }

        /// <summary>
        /// Drives the wall displays while _lit is active; when it is off, the mission clock resets
        /// and the fire and flash overlays are turned off. Live panels redraw every 0.1 s and the
        /// slower panels every 0.25 s, both only after the head-distance check passes.
        /// </summary>
        private void WallPanels()
        {
            if (!_lit.activeInHierarchy)
            {
                _missionStart = -1f;
                if (_wallFire.activeSelf)
                {
                    _wallFire.SetActive(false);
                }
                if (_wallFlash.activeSelf)
                {
                    _wallFlash.SetActive(false);
                }
                return;
            }
            if (_missionStart < 0f)
            {
                _missionStart = Time.time;
                Mission("CONSOLE ON");
                SpeakHere("ship_console_on", false);
            }
            MissionEvents();
            // The scan bar sweeps local y from 0.913 down to -0.913, then wraps, taking about 4.5
            // s per pass.
            _scan.localPosition = new Vector3(0f, 0.913f - Mathf.Repeat(Time.time * 0.22f, 1f) * 1.826f, _scan.localPosition.z);
            // The fire overlay is on for 0.3 s of every 0.5 s while striking.
            bool fire = Striking && Mathf.Repeat(Time.time, 0.5f) < 0.3f;
            if (_wallFire.activeSelf != fire)
            {
                _wallFire.SetActive(fire);
            }
            bool hitNow = _shockHit.activeInHierarchy || State("Impact");
            // An impact opens a 1.1 s window in which the flash is on for 0.05 s of every 0.13 s.
            if (Rising(hitNow, ref _wasHitNow))
            {
                _flashUntil = Time.time + 1.1f;
            }
            bool flash = Time.time < _flashUntil && Mathf.Repeat(Time.time, 0.13f) < 0.05f;
            if (_wallFlash.activeSelf != flash)
            {
                _wallFlash.SetActive(flash);
            }
            // This squared distance is compared with GroundFromAbove. With no head the value is 0,
            // so the check passes.
            float headDistance = BoneLib.Player.Head != null ? (BoneLib.Player.Head.position - _lit.transform.position).sqrMagnitude : 0f;
            if (headDistance > GroundFromAbove)
            {
                return;
            }
            if (Time.time >= _nextLive)
            {
                _nextLive = Time.time + 0.1f;
                _p.Sweep = Mathf.Repeat(Time.time * PodHatchSecs, 6.2831855f);
                _p.Spin = Mathf.Repeat(Time.time * 0.4f, 6.2831855f);
                Panels.DrawLive(_wallTop.Page, _p);
                _wallTop.Show();
            }
            if (Time.time >= _nextWords)
            {
                _nextWords = Time.time + 0.25f;
                // _p is refreshed at this slower rate. The live panels above reuse its last
                // values, updating only the sweep and spin.
                ScanRadar();
                Fill(_lastAlt);
                Panels.DrawOrbit(_wallOrbit.Page, _p);
                _wallOrbit.Show();
                Panels.DrawRight(_wallRight.Page, _p);
                _wallRight.Show();
                bool armed = _p.Armed;
                // The safe overlay shows only while unarmed and is written only when it differs.
                if (_wallSafe.activeSelf == armed)
                {
                    _wallSafe.SetActive(!armed);
                }
                string altLine = $"ALT {_lastAlt:F0} M";
                string rangeLine = $"RANGE {_p.Distance:F0} M   SPEED {_p.Speed:F0} M/S";
                List<(string, bool)> players = ArkNet.InLobby ? PlayerLines() : null;
                string playerKey = players == null ? "" : string.Join("|", players.ConvertAll(x => x.Item1));
                // The wall is cleared and redrawn only when this combined string changes.
                string said = altLine + rangeLine + _dbg1 + _dbg2 + RateNow.ToString() + playerKey;
                if (said != _wallSaid)
                {
                    _wallSaid = said;
                    _wall.Clear();
                    if (players != null)
                    {
                        int y = 190;
                        foreach ((string text, bool alert) in players)
                        {
                            _wall.Text(text, 8, y, alert ? Red : Green, 1);
                            y -= 10;
                            // Player lines step down 10 px from 190 and stop before dropping under
                            // 75.
                            if (y < 75)
                            {
                                break;
                            }
                        }
                    }
                    _wall.Text(altLine, 8, 23, Green, 2);
                    _wall.Text(rangeLine, 8, 8, White, 1);
                    if (_dbg1.Length > 0)
                    {
                        _wall.Page.TextRight(ManualFlight.RateNames[RateNow], _wall.W - 8, 23, Amber, 2);
                        _wall.Page.TextRight($"MAX {TopSpeed:F0}", _wall.W - 8, 8, Amber, 1);
                        _wall.Text(_dbg1, 8, 52, Amber, 1);
                        _wall.Text(_dbg2, 8, 42, Amber, 1);
                    }
                    _wall.Show();
                }
            }
        }

        /// <summary>
        /// True during any of the five strike-sequence states. It blocks the safe callout and
        /// warhead readiness, and it drives the fire overlay.
        /// </summary>
        private bool Striking
        {
            get
            {
                return State("Countdown") || State("Beam") || State("Charge") || State("Deploy") || State("Fall");
            }
        }

        /// <summary>
        /// Invokes the UltEventHolder on the object found by World.Deep under Root for this name.
        /// The lookup result is cached per name, so each name is searched once.
        /// </summary>
        private void Send(string name)
        {
            if (!_sends.TryGetValue(name, out UltEventHolder holder))
            {
                holder = World.Deep(Root, name).GetComponent<UltEventHolder>();
                _sends[name] = holder;
            }
            holder.Invoke();
        }

        /// <summary>
        /// Clears the piloting outputs each call, then runs Hand_ for both hands. In fly mode, a
        /// hold without access is refused: the outputs stay cleared and ThumbGate is told no hand
        /// holds the stick. Outside fly mode ThumbGate is left untouched.
        /// </summary>
        private void StickInput()
        {
            _piloting = false;
            _thumb = Vector2.zero;
            _grip = 0f;
            _holdWord = "NOT HELD";
            bool flyMode = _a.GetBool("Fly");
            bool left = Hand_(BoneLib.Player.LeftHand, BoneLib.Player.LeftController, true, flyMode);
            bool right = Hand_(BoneLib.Player.RightHand, BoneLib.Player.RightController, false, flyMode);
            if (flyMode && (left | right) && !MyAccess)
            {
                KeyDeniedHere("the stick");
                _piloting = false;
                _thumb = Vector2.zero;
                ThumbGate.Hold(false, false);
                return;
            }
            if (flyMode)
            {
                ThumbGate.Hold(left, right);
            }
        }

        /// <summary>
        /// True when the object the hand holds is t itself or lies under t.
        /// </summary>
        private static bool InHand(Il2CppSLZ.Marrow.Hand hand, Transform t)
        {
            if (hand == null)
            {
                return false;
            }
            GameObject held = BoneLib.Player.GetObjectInHand(hand);
            return held != null && held.transform.IsChildOf(t);
        }
    }
}
