/*
 * Handles the cabin side of the ship: it pushes bodies out of the airlock while it vents, draws
 * the airlock screens and tracks how far the player drifts in the ship's own frame while being
 * carried. It also dims the cabin lights, draws the jukebox EQ bars, moves the camera between
 * views, filters console touches and starts and stops manual flight. The methods share state held
 * in the Station fields, such as _airPhase, the _c… carry fields, _dimNow/_dimWant and _flying.
 * DimSetup has to capture the materials before DimApply or DimStep has anything to scale.
 * CarryBegin sets the start points that CarryMeasure, CarryOff and CarryEnd compare against.
 * FlyBegin and FlyEnd each do nothing if the flight is already in the state they would set.
 */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Interaction;
using BoneLib;
using UnityEngine;

namespace StationShip
{
    internal sealed partial class Station : INetThing
    {
        // ---- air ----
        // While the pod is venting, loose bodies in the airlock and, while you
        // are in it, every part of your own body are eased towards the ship's
        // speed plus the wind blowing out.

        void AirPush(float dt)
        {
            // Nothing is pushed unless the airlock exists, the phase is Vent and AirT has reached
            // AirPushFrom.
            if (_air == null || _airPhase != AirPhase.Vent || AirT < AirPushFrom) return;
            // The centre moves 0.45 m along hull -x and the half-extent grows 0.45 m in x, so the
            // box keeps the room's +x face and reaches 0.9 m past its -x face.
            Vector3 c = HullT.TransformPoint((AirRoomMin + AirRoomMax) / 2f + new Vector3(-0.45f, 0, 0));
            Vector3 e = (AirRoomMax - AirRoomMin) / 2f + new Vector3(0.45f, 0, 0);
            // Hits are written into AirHits and capped at its length, so any colliders beyond that
            // are dropped for this call; all layers are searched and triggers are ignored.
            int n = Physics.OverlapBoxNonAlloc(c, e, AirHits, HullT.rotation, ~0, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                Rigidbody b = AirHits[i] != null ? AirHits[i].attachedRigidbody : null;
                if (b == null || b.isKinematic) continue;
                // The ship's own parts and anything inside any ship are left alone.
                if (b.transform.IsChildOf(Root) || World.InAShip(b.transform)) continue;
                // Any player rig is skipped here; the local player is handled after the loop with
                // one shared target for the whole body.
                if (b.GetComponentInParent<RigManager>() != null) continue;
                // The box is wider than the airlock, so a body is pushed only while its centre of
                // mass is still inside by InAirlock.
                if (!InAirlock(b.worldCenterOfMass)) continue;
                // The target is the hull's own velocity at that point plus the outward wind, so
                // the body keeps pace with a moving ship while drifting out.
                Vector3 target = Hull.GetPointVelocity(b.worldCenterOfMass) + AirWind(b.worldCenterOfMass) * AirSpeed;
                // Waking the body makes a sleeping one take the new velocity.
                b.WakeUp();
                // The velocity changes by at most AirAccel·dt per call; with AirAccel 10 and dt
                // 0.02 that is 0.2 m/s per step.
                b.velocity = Vector3.MoveTowards(b.velocity, target, AirAccel * dt);
                // HashSet.Add returns false for a pointer already present, so each body is logged
                // only on its first push.
                if (_airPushed.Add(b.Pointer))
                    MelonLoader.MelonLogger.Msg($"[StationShip] AIRLOCK: blowing out {b.name}, {b.mass:F0} kg");
            }
            RigManager rm = BoneLib.Player.RigManager;
            if (rm == null || rm.physicsRig == null) return;
            if (!AirMeInside()) return;
            // The rig's rigidbodies are gathered once and cached while _airRig is non-null; the
            // strap is released on that same first pass.
            if (_airRig == null)
            {
                _airRig = new List<Rigidbody>(rm.physicsRig.GetComponentsInChildren<Rigidbody>()).ToArray();
                if (_strapped != null) Unstrap();
                MelonLoader.MelonLogger.Msg($"[StationShip] AIRLOCK: you are being blown out of the ship at {Sim.Height:F0} m");
            }
            // Records the time of the latest push on the player.
            _airThrown = Time.time;
            // One target taken at the feet is used for every part, so the body moves as a whole
            // instead of its parts being pulled apart.
            Vector3 feet = rm.physicsRig.rbFeet.position;
            Vector3 targetVel = Hull.GetPointVelocity(feet) + AirWind(feet) * AirSpeed;
            foreach (Rigidbody b in _airRig)
                if (b != null && !b.isKinematic)
                    b.velocity = Vector3.MoveTowards(b.velocity, targetVel, AirAccel * dt);
        }

        // The airlock's three screens, redrawn at most every tenth of a
        // second, only when their text changes and only when you are within
        // 45 m of the ship.

        void AirScreens(float t)
        {
            // Limits the work to one pass every 0.1 s.
            if (Time.time < _airNextDraw) return;
            _airNextDraw = Time.time + 0.1f;
            Transform head = BoneLib.Player.Head;
            // A missing head does not block drawing; only a known head more than 45 m from the
            // hull does.
            if (head != null && (head.position - Hull.position).sqrMagnitude > 45f * 45f) return;
            string top;
            string sub;
            string tiny;
            string big;
            // Seconds left are rounded up and never drop below 1: with AirCount 5 and t 3.2,
            // ceil(1.8) gives 2, and once t is past AirCount it still shows 1.
            int sec = Mathf.Max(1, Mathf.CeilToInt(AirCount - t));
            Color32 lamp;
            switch (_airPhase)
            {
                case AirPhase.InnerOpen:
                    top = "DOOR OPEN"; sub = "CLOSE TO EJECT"; tiny = "DOOR OPEN"; big = "DOOR OPEN";
                    lamp = AirAmber;
                    break;
                case AirPhase.Count:
                    top = "EJECT IN " + sec; sub = "OPEN STOPS IT"; tiny = "EJECT IN " + sec; big = "PRESS TO STOP";
                    lamp = AirRed;
                    break;
                case AirPhase.Vent:
                    top = "VENTING"; sub = "STAND CLEAR"; tiny = "VENTING"; big = "VENTING";
                    lamp = AirRed;
                    break;
                case AirPhase.Closing:
                    top = "CYCLING"; sub = "PLEASE WAIT"; tiny = "CYCLING"; big = "CYCLING";
                    lamp = AirAmber;
                    break;
                // The default branch covers the idle phase; with a pod on the door it reports that
                // no eject is possible.
                default:
                    top = PodOnDoor ? "POD DOCKED" : "READY";
                    sub = _airIn > 0f ? "DOOR CLOSING" : (PodOnDoor ? "NO EJECT" : "LIFT COVER");
                    tiny = PodOnDoor ? "POD DOCKED" : "AIRLOCK";
                    big = "DOOR SHUT";
                    lamp = AirGreen;
                    break;
            }
            // The screens are redrawn only when the joined text differs from the text drawn last.
            string key = top + sub + tiny + big;
            if (key == _airDrawn) return;
            _airDrawn = key;
            // The tunnel screen shows the top line at scale 2. The room screen shows the countdown
            // during Count, "OPEN DOOR" when idle and a blank line otherwise. The big screen shows
            // a single scale-3 line.
            Draw(_air.Tunnel, top, 2, lamp, sub, AirWhite);
            Draw(_air.Room, big, 1, lamp,
                _airPhase == AirPhase.Count ? "EJECT IN " + sec : _airPhase == default(AirPhase) ? "OPEN DOOR" : "",
                AirWhite);
            Draw(_air.Big, tiny, 3, lamp, "", lamp);
        }

        /// <summary>
        /// Glyphs are taken as 6 px wide and 7 px tall per scale unit. Both lines are centred
        /// horizontally, with the left edge held at 1 or more. The block is centred vertically; the
        /// second line sits 7·scale+4 below the first.
        /// </summary>
        private static void Draw(Canvas c, string a, int scale, Color32 ca, string b, Color32 cb)
        {
            c.Clear();
            int wa = a.Length * 6 * scale;
            int gap = b.Length > 0 ? 9 : 0;
            // Example: H 40, scale 2, with a second line gives gap 9 and by = 20 + 23/2 = 31; the
            // second line sits at 31 − 14 − 4 = 13.
            int by = c.H / 2 + (7 * scale + gap) / 2;
            c.Text(a, Mathf.Max(1, (c.W - wa) / 2), by, ca, scale);
            if (b.Length > 0) c.Text(b, Mathf.Max(1, (c.W - b.Length * 6) / 2), by - 7 * scale - 4, cb, 1);
            c.Show();
        }

        // ---- the carry ----
        bool CarryMe(RigManager rig, out bool seated)
        {
            // The checks run in order and the first one that fails sets _cWhyNot; seated stays
            // false whenever the carry is refused.
            seated = false;
            if (rig == null || rig.physicsRig == null || rig.physicsRig.rbFeet == null)
            {
                _cWhyNot = "no player";
                return false;
            }
            if (!StationMod.PrefCarry.Value)
            {
                _cWhyNot = "switched off in BoneMenu";
                return false;
            }
            if (_cSaidError)
            {
                _cWhyNot = "stopped after errors (see CARRY in the log)";
                return false;
            }
            if (_pinOn)
            {
                _cWhyNot = "locked in the escape pod";
                return false;
            }
            // The feet may be 1 unit outside the hull by Inside's margin, or the player may be in
            // the pod.
            if (!Inside(rig.physicsRig.rbFeet.position, 1f) && !MeInPod())
            {
                _cWhyNot = "not in the ship";
                return false;
            }
            // Counts as seated if the game's own seat, a ship strap or a pod strap holds the
            // player.
            seated = rig.activeSeat != null || _strapped != null || _podStrapped != null;
            return true;
        }

        void CarryBegin(RigManager rig, Vector3 p0, Quaternion r0, bool seated)
        {
            // Resets every counter, so each carry reports only its own run.
            _cOn = true;
            _cSeated = seated;
            _cShifts = _cSteps = 0;
            _cTurned = _cShifted = 0f;
            _cWorst = _cWorstHead = 0f;
            _cFrom = Time.time;
            _cNextLine = Time.time + 0.5f;
            _cPend = Vector3.zero;
            CarryList(rig);
            // The inverse of the ship's rotation turns world offsets from p0 into the ship's
            // frame, so the ship's own motion does not show up as drift.
            Quaternion toShip = Quaternion.Inverse(r0);
            _cFeet0 = _cFeetNow = toShip * (rig.physicsRig.rbFeet.position - p0);
            // Without a head the start point is zero, and CarryMeasure falls back to it.
            _cHead0 = BoneLib.Player.Head != null ? toShip * (BoneLib.Player.Head.position - p0) : Vector3.zero;
            float drag = 0f;
            // The largest stored drag is used only in the log line.
            foreach (float d in _cDrag) drag = Mathf.Max(drag, d);
            MelonLoader.MelonLogger.Msg($"[StationShip] CARRY: on, {_cBodies.Length} parts of your body move with the ship ({(drag > 0 ? $"air drag up to {drag:F2}, given back" : "no air drag on them")}), {_cHeld.Count} held; {(seated ? "in a seat: the seat holds and turns you" : "standing: you turn with the ship")}; feet {_cFeet0.ToString("F2")} in the ship");
        }

        // The parts of you and of what you are holding, by rigidbody, with
        // the air drag each of your own parts had. Refreshed on a timer.
        void CarryList(RigManager rig)
        {
            // The lists are rebuilt 0.5 s later by whatever caller watches _cNextList.
            _cNextList = Time.time + 0.5f;
            _cRigPtr = rig.Pointer;
            _cBodies = rig.physicsRig.GetComponentsInChildren<Rigidbody>();
            _cDrag = new float[_cBodies.Length];
            // The drag each part had is kept alongside it; a null part counts as 0.
            for (int i = 0; i < _cBodies.Length; i++) _cDrag[i] = _cBodies[i] != null ? _cBodies[i].drag : 0f;
            _cHeld.Clear();
            foreach (Hand h in new[] { BoneLib.Player.LeftHand, BoneLib.Player.RightHand })
            {
                GameObject held = h != null ? BoneLib.Player.GetObjectInHand(h) : null;
                if (held == null) continue;
                Rigidbody b = held.GetComponentInParent<Rigidbody>();
                // A held object that is part of the player's own body or part of the ship is not
                // added.
                if (b == null || b.transform.IsChildOf(rig.transform) || b.transform.IsChildOf(Root)) continue;
                // A held entity is carried with all of its moving rigidbodies,
                // not only the one under the hand.
                MarrowEntity me = b.GetComponentInParent<MarrowEntity>();
                if (me != null)
                {
                    // Contains is a linear search, so it keeps a rigidbody reached through both
                    // hands from being listed twice.
                    foreach (Rigidbody rb in me.GetComponentsInChildren<Rigidbody>())
                        if (rb != null && !rb.isKinematic && !_cHeld.Contains(rb)) _cHeld.Add(rb);
                }
                else if (!b.isKinematic && !_cHeld.Contains(b))
                    _cHeld.Add(b);
            }
        }

        /// <summary>
        /// Uses the same ship-frame conversion as CarryBegin, so df and dh are drift measured
        /// inside the ship.
        /// </summary>
        void CarryMeasure(RigManager rig, Vector3 p0, Quaternion r0, float dt)
        {
            Quaternion toShip = Quaternion.Inverse(r0);
            Vector3 feet = toShip * (rig.physicsRig.rbFeet.position - p0);
            Vector3 head = BoneLib.Player.Head != null ? toShip * (BoneLib.Player.Head.position - p0) : _cHead0;
            _cSteps++;
            _cFeetNow = feet;
            Vector3 df = feet - _cFeet0;
            Vector3 dh = head - _cHead0;
            // The furthest drift is tracked on every call; the log line below is written only
            // every 0.5 s.
            _cWorst = Mathf.Max(_cWorst, df.magnitude);
            _cWorstHead = Mathf.Max(_cWorstHead, dh.magnitude);
            if (Time.time < _cNextLine) return;
            _cNextLine = Time.time + 0.5f;
            // _carry.YawDeg is divided by dt to give the turn as degrees per second.
            MelonLoader.MelonLogger.Msg("[StationShip] CARRY: " + $"{Time.time - _cFrom:F1} s, ship {_carry.SpeedHere(p0).magnitude:F1} m/s turning {_carry.YawDeg / dt:F1} deg/s; in the ship's own space your feet are {Cm(df.z)} forward {Cm(df.x)} right {Cm(df.y)} up cm from where they stood, your head {Cm(dh.z)} {Cm(dh.x)} {Cm(dh.y)}");
        }

        /// <summary>
        /// Metres become centimetres with a forced sign and one decimal: 0.0234 gives "+2.3", −0.1
        /// gives "−10.0".
        /// </summary>
        static string Cm(float m) { return (m * 100f).ToString("+0.0;-0.0"); }

        /// <summary>
        /// Returns −1 when no carry runs, otherwise the feet's drift in cm; a drift of (0.03, 0,
        /// 0.04) m gives 5.
        /// </summary>
        float CarryOff
        {
            get
            {
                if (!_cOn) return -1f;
                return (_cFeetNow - _cFeet0).magnitude * 100f;
            }
        }

        void CarryEnd()
        {
            // Does nothing when no carry is running.
            if (!_cOn) return;
            _cOn = false;
            Vector3 df = _cFeetNow - _cFeet0;
            // The reason in _cWhyNot is added only while the flight goes on, that is, when the
            // carry stopped under a moving ship.
            MelonLoader.MelonLogger.Msg("[StationShip] CARRY: " + $"off after {Time.time - _cFrom:F1} s ({_cSteps} moving steps{(_flying ? ", " + _cWhyNot : "")}): your feet ended {df.magnitude * 100:F1} cm from where they stood ({Cm(df.z)} forward {Cm(df.x)} right {Cm(df.y)} up), furthest {_cWorst * 100:F1} cm; head furthest {_cWorstHead * 100:F1} cm; turned with the ship {_cTurned:F1} deg, {_cShifts} small moves for the turns ({_cShifted * 100:F1} cm in all)");
        }

        // ---- cabin lights (BoneMenu) ----

        // Captured once, after the build, so the colour each material was
        // built with is what the dimmer scales.
        void DimSetup()
        {
            // Materials are keyed by native pointer, so one shared by several renderers is
            // captured only once.
            HashSet<IntPtr> seen = new HashSet<IntPtr>();
            void Take(Renderer r)
            {
                foreach (Material m in r.sharedMaterials)
                {
                    // Only "st_" materials that have the base colour property are taken.
                    if (m == null || !m.name.StartsWith("st_")) continue;
                    if (!m.HasProperty(BaseColor)) continue;
                    if (!seen.Add(m.Pointer)) continue;
                    _dimMats.Add((m, m.GetColor(BaseColor)));
                }
            }
            // Passing true includes inactive renderers under Rooms.
            foreach (MeshRenderer r in HullT.Find("Rooms").GetComponentsInChildren<MeshRenderer>(true)) Take(r);
            // Across the whole hull, only renderers named Lining or Door are searched, and from
            // them only "st_liner" materials; ones already found under Rooms are skipped by the
            // pointer set.
            foreach (MeshRenderer r in HullT.GetComponentsInChildren<MeshRenderer>(true))
                if (r.name.Contains("Lining") || r.name.Contains("Door"))
                    foreach (Material m in r.sharedMaterials)
                    {
                        if (m == null || !m.name.StartsWith("st_liner")) continue;
                        if (!m.HasProperty(BaseColor)) continue;
                        if (!seen.Add(m.Pointer)) continue;
                        _dimMats.Add((m, m.GetColor(BaseColor)));
                    }
            MeshRenderer lamp = World.Deep(Root, "GalleryLight").GetComponent<MeshRenderer>();
            if (lamp != null) Take(lamp);
            // The preference is a percentage, clamped into 0–1; Now is set equal to Want so the
            // first apply does not glide.
            _dimWant = _dimNow = Mathf.Clamp01(StationMod.PrefCabinLight.Value / 100f);
            _nightWant = _nightNow = StationMod.PrefCabinNight.Value ? 1f : 0f;
            DimApply();
            MelonLoader.MelonLogger.Msg($"[StationShip] cabin lights: {_dimMats.Count} materials under the dimmer, {_dimWant * 100f:F0}%{(_nightWant > 0 ? " night" : "")}");
        }

        void DimApply()
        {
            // The factor is white scaled by the dim level, blended toward NightTint by the night
            // amount. At dim 0.6 with night 0, a base red of 0.5 becomes 0.3; at night 1 the
            // factor is NightTint whatever the dim level.
            Color k = Color.Lerp(Color.white * _dimNow, NightTint, _nightNow);
            foreach (var p in _dimMats)
            {
                Material m = p.Item1;
                Color w = p.Item2;
                // Each colour is computed from the captured one, so repeated applies never
                // compound, and alpha keeps its own value.
                if (m != null) m.SetColor(BaseColor, new Color(w.r * k.r, w.g * k.g, w.b * k.b, w.a));
            }
        }

        // Puts back each material's own colour.
        void DimReset()
        {
            foreach (var p in _dimMats)
            {
                Material m = p.Item1;
                if (m != null) m.SetColor(BaseColor, p.Item2);
            }
        }

        // A light glides to where it was asked to go rather than jumping.
        void DimStep()
        {
            // Once both levels have arrived, nothing is rewritten.
            if (_dimNow == _dimWant && _nightNow == _nightWant) return;
            // Both levels move at DimRate per second, so a change of 0.5 at a rate of 1 takes half
            // a second.
            _dimNow = Mathf.MoveTowards(_dimNow, _dimWant, DimRate * Time.deltaTime);
            _nightNow = Mathf.MoveTowards(_nightNow, _nightWant, DimRate * Time.deltaTime);
            DimApply();
        }

        // One place for it: the buttons and a request arriving from another
        // player end up here. The setting is saved in the preferences.
        public void DimSet(float level, bool night, bool share)
        {
            _dimWant = Mathf.Clamp01(level);
            _nightWant = night ? 1f : 0f;
            // Saved as a percentage together with the night flag.
            StationMod.SetCabin(_dimWant * 100f, night);
            Say(night ? "LIGHTS: NIGHT" : $"LIGHTS: {_dimWant * 100f:F0}%");
            // Sharing happens only in a lobby: the boss broadcasts the new state, and any other
            // player sends a request instead.
            if (!share || !ArkNet.InLobby) return;
            if (Boss) ArkNet.SendRun(Root, DimStage, _dimWant, Vector3.zero, night ? 1f : 0f, 0f);
            else Ask("Dim", _dimWant, night ? 1f : 0f, 0f, 0f, 0f);
        }

        // Each button sets its own animator trigger; it is taken once and
        // cleared.
        void DimButtons()
        {
            // The trigger is read with GetBool and reset straight away, so one press acts once.
            void On(string t, Action a)
            {
                if (!_a.GetBool(t)) return;
                _a.ResetTrigger(t);
                a();
            }
            // The level is rounded to a tenth before the step: 0.64 goes to 0.6 and then 0.5. It
            // never goes below 0.1, and "Up" never goes above 1.
            On("DimDown", () => DimSet(Mathf.Max(0.1f, Mathf.Round(_dimWant * 10f) / 10f - 0.1f), false, true));
            On("DimUp", () => DimSet(Mathf.Min(1f, Mathf.Round(_dimWant * 10f) / 10f + 0.1f), false, true));
            On("Dim100", () => DimSet(1f, false, true));
            On("Dim60", () => DimSet(0.6f, false, true));
            On("Dim30", () => DimSet(0.3f, false, true));
            // Night mode also sets the level to 0.25.
            On("DimNight", () => DimSet(0.25f, true, true));
        }

        // Five bars on the jukebox screen, one per band between the EqEdges,
        // read from the spectrum of a playing speaker with the jukebox's own
        // EQ added. A bar rises quickly and falls back slowly.
        void EqBars(bool live)
        {
            PixelPage page = _jukeScreen.Page;
            AudioSource src = null;
            if (live && _playing != null && !_specBroken)
            {
                // The first speaker that is active and playing supplies the spectrum.
                foreach (AudioSource s in _spkMusic)
                {
                    if (s != null && s.isActiveAndEnabled && s.isPlaying)
                    {
                        src = s;
                        break;
                    }
                }
            }
            // With no source, every target stays 0 and the bars only fall.
            float[] want = new float[5];
            if (src != null)
            {
                try
                {
                    if (_spec is null) _spec = new Il2CppStructArray<float>(512);
                    if (_binHz < 0f)
                    {
                        // 48000 is used if the output rate can't be read.
                        int rate = 48000;
                        try { rate = AudioSettings.outputSampleRate; } catch { }
                        // The 512 bins span up to half the sample rate; at 48000 that is 46.875 Hz
                        // per bin.
                        _binHz = rate / 2f / 512f;
                    }
                    src.GetSpectrumData(_spec, 0, FFTWindow.BlackmanHarris);
                    for (int i = 0; i < 5; i++)
                    {
                        // Bin 0 is skipped and the top bin is capped at 511; a band edge at 200 Hz
                        // maps to bin floor(4.27) = 4.
                        int lo = Mathf.Max(1, Mathf.FloorToInt(EqEdges[i] / _binHz));
                        int hi = Mathf.Min(511, Mathf.CeilToInt(EqEdges[i + 1] / _binHz));
                        float sum = 0f;
                        for (int k = lo; k <= hi; k++) sum += _spec[k];
                        float db = 20f * Mathf.Log10(sum + 1e-6f) + ShipEq.Db(i);
                        // The scale maps −54 dB to 0 and −4 dB to 1, so −29 dB gives 0.5.
                        want[i] = Mathf.Clamp01((db + 54f) / 50f);
                    }
                }
                catch (Exception ex)
                {
                    // After any failure the flag stops further spectrum reads for this ship, and
                    // the targets stay 0.
                    _specBroken = true;
                    MelonLoader.MelonLogger.Warning("[StationShip] jukebox EQ bars: can't read the music's spectrum here (" + ex.Message + "): the bars stay still");
                }
            }
            for (int i = 0; i < 5; i++)
            {
                // A bar rises by the fraction 0.7 of the gap each call and falls by a factor
                // of 0.82 each call, so an idle bar halves in about four calls.
                _eqLvl[i] = want[i] > _eqLvl[i] ? Mathf.Lerp(_eqLvl[i], want[i], 0.7f) : _eqLvl[i] * 0.82f;
                // The 26 px column is drawn as segments 2 px high every 3 px, nine in all; a level
                // of 0.5 lights 13 px, which covers segments at y 0, 3, 6, 9 and 12.
                int lit = Mathf.RoundToInt(_eqLvl[i] * 26f);
                Color col = SpeakerColor(i * 3);
                // A colour that is too dark to read is replaced by green.
                if (col.maxColorComponent < 0.15f) col = new Color(0.25f, 1f, 0.4f);
                // Dividing by at least 1 only scales down colours brighter than 1.
                col /= Mathf.Max(1f, col.maxColorComponent);
                // The lit colour is full strength; the unlit one is about a quarter of it.
                Color32 on = new Color32((byte)(col.r * 255f), (byte)(col.g * 255f), (byte)(col.b * 255f), 255);
                Color32 off = new Color32((byte)(col.r * 60f), (byte)(col.g * 60f), (byte)(col.b * 60f), 255);
                // Bars 30 px wide start 38 px apart, at x 9, 47, 85, 123 and 161.
                int x = 9 + i * 38;
                for (int y = 0; y < 26; y += 3)
                    page.Fill(x, 2 + y, 30, 2, y < lit ? on : off);
            }
        }

        private int RateNow
        {
            get
            {
                return PadStepNow;
            }
        }

        private float TopSpeed
        {
            get
            {
                // The top speed follows the fly-speed preference and the current pad step.
                return PadRules.Top(StationMod.PrefFlySpeed.Value, RateNow);
            }
        }

        // Steps to the next camera view; only its wall and strip screens are
        // shown, and the crosshair only in the first view.
        void NextView()
        {
            // The view index wraps back to 0 after the last name in ViewWords.
            _view = (_view + 1) % ViewWords.Length;
            for (int i = 0; i < ViewWords.Length; i++)
            {
                _viewWall[i].SetActive(i == _view);
                _viewStrip[i].SetActive(i == _view);
            }
            _crossWall.SetActive(_view == 0);
            _crossStrip.SetActive(_view == 0);
            SayHere("CAMERA: " + ViewWords[_view]);
        }

        // Where the camera sits for the current view, relative to the hull.
        // View 0 is the camera's own resting place.
        void PoseCamera()
        {
            // The camera's local pose is recorded on the first call, so view 0 can put it back
            // exactly.
            Transform t = _camTop.transform;
            if (!_camSeen)
            {
                _camSeen = true;
                _camRestPos = t.localPosition;
                _camRestRot = t.localRotation;
            }
            if (_view == 0)
            {
                t.localPosition = _camRestPos;
                t.localRotation = _camRestRot;
                // The rest view uses a near plane of 4 and a far plane of 1000; the other views
                // use 0.6 and 1800.
                _camTop.nearClipPlane = 4f;
                _camTop.farClipPlane = 1000f;
                return;
            }
            _camTop.nearClipPlane = 0.6f;
            _camTop.farClipPlane = 1800f;
            Vector3 at;
            Quaternion rot;
            // Views 1–3 sit at hull-local points: 7 below looking down, 23 ahead looking forward,
            // or 24 behind looking back. Any later view follows from 20 up and 60 back, aimed at
            // the hull.
            if (_view == 1)
            {
                at = HullT.TransformPoint(0f, -7f, 2f);
                rot = Quaternion.LookRotation(Vector3.down, HullT.forward);
            }
            else if (_view == 2)
            {
                at = HullT.TransformPoint(0f, 1f, 23f);
                rot = Quaternion.LookRotation(HullT.forward, HullT.up);
            }
            else if (_view == 3)
            {
                at = HullT.TransformPoint(0f, 1f, -24f);
                rot = Quaternion.LookRotation(-HullT.forward, HullT.up);
            }
            else
            {
                at = HullT.TransformPoint(0f, 20f, -60f);
                rot = Quaternion.LookRotation(HullT.position - at, HullT.up);
            }
            // The pose is set in world space from the hull's current pose, so it has to be set
            // again whenever the hull moves.
            t.SetPositionAndRotation(at, rot);
        }

        // Logs each console sound as it starts (at most one line every tenth
        // of a second), with whether the ship was moving and the last touch.
        void SoundWatch()
        {
            for (int i = 0; i < _clicks.Count; i++)
            {
                // Each entry holds the playback time seen last, or −1 if the source was not
                // playing then.
                var (src, was) = _clicks[i];
                bool playing = src != null && src.isActiveAndEnabled && src.isPlaying;
                float now = playing ? src.time : -1f;
                // A start is either play after no play, or play time going backward, which marks a
                // restart; the 0.001 s margin absorbs jitter. The throttle is shared by all
                // sources, and a start it blocks is not logged later.
                if (playing && (was < 0 || now + 0.001f < was) && Time.time >= _nextClickLog)
                {
                    _nextClickLog = Time.time + 0.1f;
                    MelonLoader.MelonLogger.Msg($"[StationShip] console sound {src.name} ({(_frozen ? "ship moving" : "ship still")}), last touch: {_lastTouch}");
                }
                _clicks[i] = (src, now);
            }
        }

        internal static float Dist(Hand h, Vector3 at)
        {
            // A missing hand returns MaxValue, so it never counts as the nearer one.
            if (h == null) return float.MaxValue;
            return (h.transform.position - at).magnitude;
        }

        internal static bool OfHand(Hand h, Collider c)
        {
            return h != null && c.transform.IsChildOf(h.transform);
        }

        string WhoTouched(Collider c)
        {
            string name = c.attachedRigidbody != null ? c.attachedRigidbody.name : c.name;
            RigManager rm = BoneLib.Player.RigManager;
            // The hull check comes first, so ship parts are named as such even when the player
            // touches them.
            if (c.transform.IsChildOf(HullT))
                return c.transform == HullT ? "ShipHull" : "ship part " + name;
            if (rm != null && c.transform.IsChildOf(rm.transform))
                return "player body " + name;
            return name;
        }

        // Decides whether a touch on a console button or knob counts. A hand
        // holding a pad key and a touch nearer to another player's hand are
        // ignored; with fingertips tracked, a button takes only the nearer
        // index fingertip close to its cap.
        public bool Touched(ButtonGate.Entry e, Collider who)
        {
            Vector3 at = e.Part.position;
            float left = Dist(BoneLib.Player.LeftHand, at);
            float right = Dist(BoneLib.Player.RightHand, at);
            float near = Mathf.Min(left, right);
            // On a tie the left hand counts as the nearer one.
            string hand = left <= right ? "LeftHand" : "RightHand";
            if (!e.Knob && PadBusyHand(e, left <= right))
            {
                _lastTouch = e.Name + " by the " + hand + " holding a pad key, ignored";
                return false;
            }
            // If any other player's hand is closer than the local player's nearer hand, the touch
            // is theirs.
            if (ArkNet.InLobby)
            {
                foreach (Vector3 other in FusionPlayers.Hands())
                {
                    if ((other - at).magnitude < near)
                    {
                        _lastTouch = e.Name + " by another player, ignored here";
                        return false;
                    }
                }
            }
            bool ok;
            // With fingertips tracked, a button needs the nearer index tip within 3 cm of its cap,
            // the ship not frozen, no tip already inside, the cap not covered and this button the
            // nearest to that tip.
            if (!e.Knob && Fingertip.Tips(out Vector3 tipLeft, out Vector3 tipRight))
            {
                float dl = Fingertip.ToCap(e, tipLeft);
                float dr = Fingertip.ToCap(e, tipRight);
                Vector3 tip = dl <= dr ? tipLeft : tipRight;
                near = Mathf.Min(dl, dr);
                hand = (dl <= dr ? "LeftHand" : "RightHand") + " index finger";
                ok = !e.TipIn && !_frozen && near < 0.03f && !Fingertip.Covered(e) && ButtonGate.NearestTo(e, tip);
            }
            else
            {
                ok = e.Knob
                    ? TouchRule.Knob(InHand(BoneLib.Player.LeftHand, e.Part) || InHand(BoneLib.Player.RightHand, e.Part), _frozen, near)
                    : TouchRule.Button(near,
                        who != null && who.transform.IsChildOf(e.Part),
                        who != null && (OfHand(BoneLib.Player.LeftHand, who) || OfHand(BoneLib.Player.RightHand, who)),
                        _frozen);
            }
            string by = who != null ? WhoTouched(who) : "nothing";
            _lastTouch = $"{e.Name} by {by}, {(ok ? "let through" : "ignored")}";
            // After a pass the next log may come 0.2 s later, after an ignore 2 s later; ignores
            // in between are counted in Quiet and reported with the next line.
            if (Time.time >= e.NextLog)
            {
                e.NextLog = Time.time + (ok ? 0.2f : 2f);
                string more = e.Quiet > 0 ? $", and {e.Quiet} more like it" : "";
                string line = ok
                    ? $"[StationShip] {e.Name} pressed by {hand} ({near * 100f:F0} cm)"
                    : $"[StationShip] ignored: {e.Name} touched by {by} ({(_frozen ? "ship moving, " : "")}nearest hand {near:F2} m{more})";
                MelonLoader.MelonLogger.Msg(line);
                e.Quiet = 0;
            }
            else if (!ok)
                e.Quiet++;
            return ok;
        }

        void FlyBegin()
        {
            // Calling again while already flying changes nothing.
            if (_flying) return;
            _flying = true;
            _method = StationMod.Method;
            Freeze(true);
            // With constraints cleared and the hull kinematic, its motion comes from code rather
            // than physics.
            Hull.constraints = RigidbodyConstraints.None;
            Hull.isKinematic = true;
            Hull.interpolation = RigDrawn();
            _worstAbove = _worstBelow = 0f;
            _steps = _aboardSteps = 0;
            _lostSaid = false;
            _flightStart = Time.time;
            _worstFrame = 0f;
            // Whether the player was aboard at the start is kept for the flight's later reports.
            _aboardAtStart = Aboard();
            Mission("MANUAL FLIGHT");
            MelonLoader.MelonLogger.Msg("[StationShip] manual flight starts, " + (_aboardAtStart ? "aboard" : "not aboard"));
        }

        void FlyEnd()
        {
            // Does nothing unless a flight is running.
            if (!_flying) return;
            _flying = false;
            _flyVel = Vector3.zero;
            _flyYawV = 0f;
            _padBrake = false;
            Hull.interpolation = RigidbodyInterpolation.None;
            // The sim is handed the hull's final position with zero velocity before the freeze is
            // lifted.
            Sim.ManualStep(Hull.position, Vector3.zero);
            Freeze(false);
            Report("MANUAL FLIGHT STOPPED");
        }
    }
}
