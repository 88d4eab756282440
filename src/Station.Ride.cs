/*
 * Runs the escape pod's status screens and seat belts, carries loose props along with the moving
 * hull, and plays the keypad shock trap. PodStrap seats you and turns off collisions with the pod
 * through PodIgnore and PodIgnoreRefresh. PodUnstrap undoes both, and both sides share _podIgnored
 * and _podIgnoredSet. On each call RideStep lets RideScan capture props into _loads as kinematic
 * bodies held at hull-local poses, Settle drops them onto the floor, and Let or RideEnd hands them
 * back to physics. A pad needs ShockSetup before ShockStart lights it, and ShockStep then animates
 * it each frame until BoltUntil passes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BoneLib;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using MelonLoader;
using UnityEngine;
using UnityEngine.SceneManagement;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.AI;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.Warehouse;
using Il2CppSLZ.VFX;

namespace StationShip
{
    internal sealed partial class Station : INetThing
    {
        private void PodScreens()
        {
            // Redraws at most five times a second, and only when the text changed.
            if (Time.time < _podNextDraw) return;
            _podNextDraw = Time.time + 0.2f;
            // With no head there is no player rig yet, so nothing is drawn.
            if (Player.Head == null) return;
            var t = PodT;
            string l1, l2, er1;
            Color32 l1c, er1c;
            switch (_podPhase)
            {
                case PodPhase.Sealing:
                    // The top line follows the seconds since the phase began: SEALING until 2.4 s,
                    // TUNNEL AWAY until 5 s, then RELEASE.
                    l1 = t < 2.4f ? "SEALING" : t < 5f ? "TUNNEL AWAY" : "RELEASE";
                    // Counts whole seconds up to PodSep, rounded up and never below zero. For
                    // example, PodSep 8 and t 5.3 shows LAUNCH IN 3.
                    l2 = "LAUNCH IN " + Mathf.Max(0, Mathf.CeilToInt(PodSep - t));
                    l1c = Amber; er1 = "POD LAUNCHING"; er1c = Amber;
                    break;
                case PodPhase.Away:
                    // Altitude is the pod's height above the path's ground level. It is clamped at
                    // zero, and shows zero when there is no path.
                    var alt = _podPath != null ? Mathf.Max(0f, _pod.Pod.position.y - _podPath.Ground) : 0f;
                    // A ChuteAt below zero means this path has no chute, so the screen falls
                    // through to the thruster or AWAY text.
                    l1 = _podPath != null && _podPath.ChuteAt >= 0f && t >= _podPath.ChuteAt ? "CHUTE OUT"
                        : PodPath.Burning(t) ? "THRUSTERS" : "AWAY";
                    l2 = "ALT " + alt.ToString("F0") + " M";
                    l1c = Green; er1 = "NO POD"; er1c = Red;
                    break;
                case PodPhase.Landed:
                    l1 = "LANDED";
                    l2 = _podHatchOpen ? "HATCH OPEN" : "HATCH SHUT";
                    l1c = Green; er1 = "NO POD"; er1c = Red;
                    break;
                case PodPhase.Return:
                    // Seconds left are the return flight's Total plus the redock time, minus the
                    // elapsed time.
                    var left = _podReturn != null ? _podReturn.Total + PodRedock - t : 0f;
                    // The hatch seals first. Once PodHatchSecs plus the flight time has passed,
                    // the pod is on its approach.
                    l1 = t < PodHatchSecs ? "SEALING"
                        : _podReturn != null && t >= PodHatchSecs + _podReturn.Fly ? "APPROACH" : "RETURNING";
                    l2 = "DOCK IN " + Mathf.Max(0, Mathf.CeilToInt(left)) + " S";
                    l1c = Amber; er1 = "POD RETURNING"; er1c = Amber;
                    break;
                case PodPhase.Redock:
                    l1 = "DOCKING"; l2 = "STAND CLEAR";
                    l1c = Amber; er1 = "POD DOCKING"; er1c = Amber;
                    break;
                default:
                    // While a tower run is on, the pod can't launch. For a short time after a
                    // refused launch, the second line explains why.
                    if (_run != Run.None) { l1 = "NOT AVAILABLE"; l2 = Time.time < _podRefusedUntil ? "ON THE TOWER" : "TOWER LAUNCH"; l1c = Amber; }
                    else { l1 = "DOCKED"; l2 = _podHatchOpen ? "HATCH OPEN" : "HATCH SHUT"; l1c = Green; }
                    er1 = "POD DOCKED"; er1c = Green;
                    break;
            }
            // The three strings joined make a cheap fingerprint of what is on screen, compared
            // against what was drawn last.
            var key = l1 + l2 + er1;
            if (key == _podDrawn) return;
            _podDrawn = key;
            if (_pod.Panel != null) Draw(_pod.Panel, l1, 2, l1c, l2, AirWhite);
            if (_pod.Sign != null) Draw(_pod.Sign, er1, 2, er1c, "", er1c);
        }

        /// <summary>
        /// Belts you into the given seat, or into the free seat nearest your feet. Returns true
        /// once a seat holds your rig, and true at once if you are already belted in.
        /// </summary>
        private bool PodStrap(Seat pick = null)
        {
            var rig = Player.RigManager;
            if (_pod == null || rig == null || rig.physicsRig == null) return false;
            if (_podStrapped != null) return true;
            // Out of the cockpit belt first.
            if (_strapped != null) Unstrap();
            // Distances are measured from the physics rig's feet, as squared lengths, which is
            // enough to compare them.
            var feet = rig.physicsRig.rbFeet.position;
            var best = pick;
            var bestD = float.MaxValue;
            if (pick == null)
                foreach (var s in _pod.Seats)
                {
                    // Skips seats that already hold a rig or that another player has taken.
                    if (s == null || s.rigManager != null || SeatTakenByOther(s)) continue;
                    var d = (s.transform.position - feet).sqrMagnitude;
                    if (d < bestD) { bestD = d; best = s; }
                }
            if (best == null) { MelonLogger.Msg("[StationShip] escape pod: both seats taken, riding standing (held in place all the same)"); return false; }
            try
            {
                best.blockUnseatAction = true;            // the A button / trigger doesn't kick you out
                PodIgnore(rig);                           // you pass through the pod's parts while in it
                var moved = false;
                // A failed teleport is only logged. IngressRig is still tried, and the result is
                // judged by who the seat holds afterwards.
                try { moved = best.TeleportRigToSeat(rig); } catch (Exception e) { MelonLogger.Warning("[StationShip] pod TeleportRigToSeat: " + e.Message); }
                best.IngressRig(rig);
                ButtonGate.Settle("belted into a pod seat");
                // Success means the seat now reports your rig as its occupant.
                var ok = best.rigManager == rig;
                _podStrapped = ok ? best : null;
                // Resets the pin state. Pinning may not start again until 0.4 s have passed.
                _pinOn = false; _pinHave = false; _pinFrom = Time.time + 0.4f;
                MelonLogger.Msg($"[StationShip] escape pod: belted in {best.transform.parent.name}, teleport {moved}, ok {ok}");
                // On failure, undoes the collision changes and the unseat block so you are not
                // left passing through the pod.
                if (!ok) { PodUnIgnore(); best.blockUnseatAction = false; }
            }
            catch (Exception e) { MelonLogger.Warning("[StationShip] escape pod: couldn't belt in: " + e.Message); }
            return _podStrapped != null;
        }

        private void PodBeltsOff()
        {
            // Releases the belt only for someone sitting in the docked pod who did not board it on
            // purpose and did not arrive in it from a return trip.
            if (_pod != null && _podPhase == PodPhase.Docked && _podStrapped != null && !_podBoarded && !_podFromReturn) PodUnstrap();
        }

        private void PodUnstrap()
        {
            // Clears the shared state before the seat calls, so a throwing EgressRig can't leave
            // the belt marked as on.
            var s = _podStrapped;
            _podStrapped = null;
            _podBoarded = false;
            _pinOn = false; _pinHave = false;
            if (s == null) return;
            s.blockUnseatAction = false;
            var rig = Player.RigManager;
            // Only ejects the rig if the seat still holds you.
            try { if (rig != null && s.rigManager == rig) s.EgressRig(true); }
            catch (Exception e) { MelonLogger.Warning("[StationShip] pod EgressRig: " + e.Message); }
            ButtonGate.Settle("out of a pod seat");
            // Collisions back on when you're out, so you don't fall through the floor.
            PodUnIgnore();
            MelonLogger.Msg("[StationShip] escape pod: belt released");
        }
        private void PodIgnore(RigManager rig)
        {
            // Restores every earlier pair first, so the new set is built from a clean slate.
            PodUnIgnore();                       // clear out any half-done earlier pairs
            PodIgnoreRefresh("belted in", rig, true);
        }

        // Turns your collisions off against the pod's solid parts, for every pair that isn't
        // already off. Called when you're seated, and again every so often in case something
        // turned them back on.
        private void PodIgnoreRefresh(string why, RigManager rig = null, bool quiet = false)
        {
            // Defaults to the local player's rig when none is passed.
            rig = rig ?? Player.RigManager;
            if (_pod == null || rig == null || rig.physicsRig == null) return;
            var n = 0;
            var added = 0;
            string fixedUp = null;
            try
            {
                // Checks every enabled, non-trigger collider on the active physics rig against
                // every solid pod part.
                foreach (var col in rig.physicsRig.GetComponentsInChildren<Collider>(false))
                {
                    if (col == null || col.isTrigger || !col.enabled) continue;
                    foreach (var part in _pod.Solid)
                    {
                        if (part == null || part.transform.parent == null) continue;
                        // Parts whose parent is named with the Cover_ prefix keep colliding with
                        // you.
                        if (part.transform.parent.name.StartsWith("Cover_")) continue;
                        // Pairs are keyed by native pointers, so the set lookup does not depend on
                        // managed wrapper identity.
                        var pair = (col.Pointer, part.Pointer);
                        var known = _podIgnoredSet.Contains(pair);
                        // A recorded pair that is still ignored needs nothing done.
                        if (known && Physics.GetIgnoreCollision(col, part)) continue;    // state as wanted
                        if (!known) { _podIgnoredSet.Add(pair); _podIgnored.Add((col, part)); added++; }
                        else { n++; if (fixedUp == null) fixedUp = col.name + " / " + part.transform.parent.name + "/" + part.name; }
                        Physics.IgnoreCollision(col, part, true);
                    }
                }
            }
            catch (Exception e) { if (_podErrors++ < 3) MelonLogger.Warning("[StationShip] pod collisions: " + e.Message); }
            // Lost pairs are reported as a warning. Otherwise newly added pairs are reported, or
            // the total when called quietly at belting-in time.
            if (n > 0) MelonLogger.Warning($"[StationShip] escape pod: {n} collision pairs between you and the pod had come back on ({why}; e.g. {fixedUp}): turned off again");
            else if (!quiet && added > 0) MelonLogger.Msg($"[StationShip] escape pod: {added} more of your colliders set to pass through the pod ({why})");
            else if (quiet) MelonLogger.Msg($"[StationShip] escape pod: you pass through the pod's solid parts while belted ({_podIgnored.Count} pairs)");
        }

        private void PodUnIgnore()
        {
            // Turns collisions back on only for pairs whose two colliders still exist.
            foreach (var (a, b) in _podIgnored)
                if (a != null && b != null) Physics.IgnoreCollision(a, b, false);
            _podIgnored.Clear();
            _podIgnoredSet.Clear();
        }

        public void BoardPod()
        {
            // Pads older than 1.2.0 ship without a pod, so _pod stays null.
            if (_pod == null) { World.Notify("This ship has no escape pod (pack older than 1.2.0)"); return; }
            if (_podPhase != PodPhase.Docked) { World.Notify("The escape pod isn't docked"); return; }
            // Marks the boarding as deliberate, which keeps PodBeltsOff from releasing you.
            if (PodStrap()) { _podBoarded = true; return; }
            World.Notify("No free seat in the escape pod");
        }

        public void ReleasePodBelt()
        {
            if (_podStrapped != null) { PodUnstrap(); World.Notify("Pod belt released"); }
        }

        // ---------- the ride -------------------------------------------------

        private void Aim(Vector3 pos, Quaternion rot)
        {
            // Stores the pose props should follow. When set, RideStep uses it instead of the hull
            // body's current pose.
            _shipP = pos;
            _shipR = rot;
            _shipSet = true;
        }

        private bool InRooms(Vector3 world)
        {
            // Converts the point to hull-local space. Inside means a cylinder along the hull's z
            // axis, between RoomAft and RoomFore, with radius RoomR, and above -2.4 m.
            var l = HullT.InverseTransformPoint(world);
            return l.z > RoomAft && l.z < RoomFore && l.y > -2.4f
                && l.x * l.x + l.y * l.y < RoomR * RoomR;
        }

        private void RideStep()
        {
            // With the ship frozen, on a run or moving, props are carried. Otherwise any held
            // props are released once and the step ends.
            if (!_frozen && _run == Run.None && !Moving)
            {
                if (_loads.Count > 0) RideEnd();
                return;
            }
            var p = _shipSet ? _shipP : Hull.position;
            var r = _shipSet ? _shipR : Hull.rotation;

            // Scans for new props every 0.1 s rather than every call.
            if (Time.time >= _nextRide) { _nextRide = Time.time + 0.1f; RideScan(); }

            // Walks backwards so RemoveAt does not skip the next entry.
            for (var i = _loads.Count - 1; i >= 0; i--)
            {
                var l = _loads[i];
                // Props that were destroyed, deactivated or picked up go back to normal physics.
                if (Spent(l) || Handled(l)) { Let(l); _loads.RemoveAt(i); continue; }
                // Taken by the airlock: let it go with the hull's own motion.
                if (AirTakes(p + r * l.Parts[0].Pos))
                {
                    Let(l); _loads.RemoveAt(i);
                    foreach (var part in l.Parts)
                        if (part.Rb != null) part.Rb.velocity = Hull.GetPointVelocity(part.Rb.position);
                    MelonLogger.Msg("[StationShip] RIDE: " + l.Top.name + " let go for the airlock");
                    continue;
                }
                // An unsettled prop first falls a little further toward the floor.
                if (!l.Settled) Settle(l);
                foreach (var part in l.Parts)
                    if (part.Rb != null)
                    {
                        // Kinematic bodies are moved to the hull-local pose recorded at capture,
                        // carried to world space by the target pose.
                        part.Rb.MovePosition(p + r * part.Pos);
                        part.Rb.MoveRotation(r * part.Rot);
                    }
            }
        }

        private static bool Spent(Load l)
        {
            // A prop is spent once its top object is gone or inactive, or once any of its bodies
            // is destroyed.
            if (l.Top == null || !l.Top.gameObject.activeInHierarchy) return true;
            foreach (var part in l.Parts) if (part.Rb == null) return true;
            return false;
        }

        private static bool Handled(Load l)
        {
            // Counts a prop as held if either hand holds something under its top transform.
            foreach (var hand in new[] { Player.LeftHand, Player.RightHand })
            {
                if (hand == null) continue;
                var o = Player.GetObjectInHand(hand);
                if (o != null && o.transform.IsChildOf(l.Top)) return true;
            }
            // Also held if any of its interactable hosts reports a hand on it.
            if (l.Hosts != null)
                foreach (var h in l.Hosts)
                    if (h != null && h.HandCount() > 0) return true;
            return false;
        }

        private void RideScan()
        {
            var rig = Player.RigManager;
            // The box is centred 0.95 m forward of the hull origin, in hull-local space. Its
            // half-extents are 4.5 by 4.5 by 14 m, it is turned with the hull, and triggers are
            // ignored.
            var n = Physics.OverlapBoxNonAlloc(HullT.TransformPoint(0f, 0f, 0.95f), new Vector3(4.5f, 4.5f, 14f), RideHits, HullT.rotation, ~0, QueryTriggerInteraction.Ignore);
            for (var i = 0; i < n; i++)
            {
                var rb = RideHits[i] != null ? RideHits[i].attachedRigidbody : null;
                // Skips kinematic bodies, the hull itself, and anything heavier than 400 kg.
                if (rb == null || rb.isKinematic || rb == Hull || rb.mass > 400f) continue;
                if (rb.transform.IsChildOf(Root)) continue;          // our own parts
                if (rig != null && rb.transform.IsChildOf(rig.transform)) continue;   // that's you, not a prop
                if (!InRooms(rb.worldCenterOfMass)) continue;        // outside the rooms
                if (AirTakes(rb.worldCenterOfMass)) continue;        // taken by the airlock
                var me = rb.GetComponentInParent<MarrowEntity>();
                // A prop is taken whole: its MarrowEntity if it has one, otherwise just the hit
                // body's transform.
                var top = me != null ? me.transform : rb.transform;
                // A top already being carried is not captured twice.
                if (_loadTops.Contains(top.Pointer)) continue;
                if (rb.GetComponentInParent<RigManager>() != null) continue;
                var l = new Load { Top = top };
                foreach (var part in me != null ? me.GetComponentsInChildren<Rigidbody>(false) : rb.GetComponents<Rigidbody>())
                    if (!part.isKinematic) l.Parts.Add(new Part { Rb = part, Pos = Quaternion.Inverse(Hull.rotation) * (part.position - Hull.position), Rot = Quaternion.Inverse(Hull.rotation) * part.rotation, Was = part.interpolation });
                if (l.Parts.Count == 0) continue;
                l.Hosts = (InteractableHost[])top.GetComponentsInChildren<InteractableHost>(false);
                // A prop already in someone's hand is left alone.
                if (Handled(l)) continue;
                var col = rb.GetComponentInChildren<Collider>();
                if (col != null)
                {
                    var e = col.bounds.extents;
                    var u = HullT.up;
                    // Half is how far the collider's world bounding box reaches along the hull's
                    // up axis. For example, with up straight along y and extents (0.2, 0.3, 0.1),
                    // Half is 0.3.
                    l.Half = Mathf.Abs(u.x) * e.x + Mathf.Abs(u.y) * e.y + Mathf.Abs(u.z) * e.z;
                }
                // Made kinematic so the hull drives it. Interpolation is copied from the hull so
                // both move smoothly together.
                foreach (var part in l.Parts) { part.Rb.isKinematic = true; part.Rb.interpolation = Hull.interpolation; }
                _loads.Add(l);
                _loadTops.Add(top.Pointer);
                MelonLogger.Msg($"[StationShip] RIDE: {top.name} now rides with the ship, {l.Parts.Count} part(s), {_loads.Count} held");
            }
        }

        // Drops one held object down onto the floor under it.
        private void Settle(Load l)
        {
            // Falls under gravity one fixed step per call. Speed grows by 9.81 times the step, and
            // the drop is that speed times the step.
            var step = Time.fixedDeltaTime;
            l.Fall += 9.81f * step;
            var drop = l.Fall * step;
            var o = Hull.position + Hull.rotation * l.Parts[0].Pos;
            var down = Hull.rotation * Vector3.down;
            // The ray reaches the drop, plus the object's half height, plus 3 cm of slack below
            // the first part's position.
            var max = drop + l.Half + 0.03f;
            var n = Physics.RaycastNonAlloc(o, down, Hits, max, ~0, QueryTriggerInteraction.Ignore);
            var d = float.MaxValue;
            for (var i = 0; i < n; i++)
            {
                var h = Hits[i];
                // Hits on the prop's own colliders don't count as floor.
                if (h.collider == null || h.collider.transform.IsChildOf(l.Top)) continue;
                if (h.distance < d) d = h.distance;
            }
            var applied = drop;
            if (d < float.MaxValue)
            {
                l.Settled = true;
                // Moves down just enough to rest the half height on the hit. For example, Half 0.3
                // and a hit at 0.32 gives 0.02, and a hit closer than Half gives 0.
                applied = Mathf.Max(0f, d - l.Half);
            }
            // Pos is hull-local, so Vector3.down here is the hull's own down.
            foreach (var part in l.Parts) part.Pos += Vector3.down * applied;
        }

        private void Let(Load l)
        {
            // Removes the top's pointer so RideScan may capture it again later.
            if (l.Top != null) _loadTops.Remove(l.Top.Pointer);
            foreach (var part in l.Parts)
            {
                if (part.Rb == null) continue;           // it was destroyed: nothing to let go of
                part.Rb.isKinematic = false;
                // Starts it at rest. The airlock path in RideStep sets the velocity after this
                // call.
                part.Rb.velocity = Vector3.zero;
                part.Rb.angularVelocity = Vector3.zero;
                part.Rb.interpolation = part.Was;
                part.Rb.WakeUp();
            }
        }

        private void RideEnd()
        {
            // Hands every held prop back to physics and empties both the list and the pointer set.
            MelonLogger.Msg($"[StationShip] RIDE: the ship has stopped, letting go of {_loads.Count} prop(s)");
            foreach (var l in _loads) Let(l);
            _loads.Clear();
            _loadTops.Clear();
        }

// ---------- the keypad shock trap ------------------------------------------

        // Finds the bolt, its sparks and its sounds under the pad.
        private void ShockSetup(Pad p)
        {
            try
            {
                // With no KpBolt under the pad, BoltGroup stays null and ShockStart does nothing
                // for this pad.
                var bolt = World.Deep(p.Root, "KpBolt");
                if (bolt == null) return;
                p.BoltGroup = bolt;
                // Looks up 16 segments and 6 forks by name. Any that are missing stay null, and
                // Lay skips them.
                p.Segs = new Transform[16];
                for (var i = 0; i < p.Segs.Length; i++) p.Segs[i] = bolt.Find("BoltSeg" + i);
                p.Forks = new Transform[6];
                for (var i = 0; i < p.Forks.Length; i++) p.Forks[i] = bolt.Find("BoltFork" + i);
                p.Flash = bolt.Find("KpFlash");
                var s = World.Deep(p.Root, "KpSparks");
                p.Sparks = s != null ? s.GetComponent<ParticleSystem>() : null;
                var z = World.Deep(p.Root, "SndKpZap");
                p.Zap = z != null ? z.gameObject : null;
                var th = World.Deep(p.Root, "SndKpThunder");
                p.Thunder = th != null ? th.gameObject : null;
            }
            catch (Exception e) { MelonLogger.Warning($"[StationShip] keypad {p.N}: no shock trap parts: {e.Message}"); }
        }

        private static Vector3 BoltFrom(Pad p)
        {
            // The bolt leaves from a fixed point in the pad's local space. Pad 0 uses a lower
            // height than the others.
            return p.Root.TransformPoint(new Vector3(0f, p.N == 0 ? -0.1f : 0.12f, -0.06f));
        }

        // Where the bolt ends: your head when it hit you, the victim's chest otherwise.
        private Vector3 BoltTo(Pad p)
        {
            var from = BoltFrom(p);
            // Without a target, the bolt ends 1.2 m in front of the pad, along its negative
            // forward axis.
            var fallback = from - p.Root.forward * 1.2f;
            Vector3? to;
            if (!p.Mine) to = FusionPlayers.ChestOf(p.Victim);
            else to = Player.Head != null ? Player.Head.position + Vector3.down * 0.35f : null;
            if (to == null) return fallback;
            var v = to.Value - from;
            // Reach is capped at 10 m. A target 15 m away gets a bolt ending 10 m along the same
            // line.
            return v.magnitude > 10f ? from + v.normalized * 10f : to.Value;
        }

        private void ShockStart(Pad p, byte who, ShockMode mode)
        {
            if (p.BoltGroup == null) return;
            p.Victim = who;
            p.Mine = who == Me;
            // The bolt shows for 0.55 s. A NextJag of zero forces a new path on the first
            // ShockStep.
            p.BoltUntil = Time.time + 0.55f;
            p.NextJag = 0f;
            // The thunder lags the zap by 0.8 s.
            p.ThunderAt = Time.time + 0.8f;
            p.BoltGroup.gameObject.SetActive(true);
            // The sparks are switched off and on so their object is activated afresh.
            if (p.Sparks != null) { p.Sparks.gameObject.SetActive(false); p.Sparks.gameObject.SetActive(true); }
            if (p.Zap != null) Sound(p.Zap);
            // Only the shocked player's own client applies shake, knockback and damage.
            if (p.Mine) ShockMe(p, mode);
        }

        // The shock when it hit you: shake, knockback and the damage of the mode.
        private void ShockMe(Pad p, ShockMode mode)
        {
            var rig = Player.RigManager;
            if (rig == null || rig.physicsRig == null) return;
            var at = Player.Head != null ? Player.Head.position : rig.physicsRig.rbFeet.position;
            // A failing shake is ignored, so it can't stop the rest of the shock.
            try { ImpactShake.Big(at); } catch {}
            World.Notify(mode == ShockMode.Lethal ? "Shocked! 3 wrong codes - lethal trap"
                : mode == ShockMode.Stun ? "Shocked! 3 wrong codes" : "Shocked! 3 wrong codes - 30 s lockout");
            // Strapped into a seat you stay put: no knockback. Otherwise you're pushed away
            // from the pad with an upward nudge.
            var seated = _strapped != null || _podStrapped != null;
            if (!seated)
            {
                // The push direction is flattened to horizontal. If you stand almost at the bolt's
                // origin, it falls back to straight out of the pad's face.
                var from = at - BoltFrom(p);       // the blast runs away from the pad
                from.y = 0f;
                var kb = (from.sqrMagnitude > 0.01f ? from.normalized : -p.Root.forward) + Vector3.up * 0.35f;
                // Lethal mode adds 6 m/s to every non-kinematic rig body's velocity, and other
                // modes add 3.5 m/s.
                var m = mode == ShockMode.Lethal ? 6f : 3.5f;
                foreach (var part in rig.physicsRig.GetComponentsInChildren<Rigidbody>(false))
                    if (part != null && !part.isKinematic) part.velocity += kb * m;
            }
            try
            {
                var health = rig.health != null ? rig.health.TryCast<Player_Health>() : null;
                switch (mode)
                {
                    case ShockMode.Stun:   // no ragdoll in a seat
                        // Ragdolls you for 1.8 s. ShockStep lifts the ragdoll when that time is
                        // up.
                        if (!seated) { rig.physicsRig.RagdollRig(); _stunned = true; _stunUntil = Time.time + 1.8f; }
                        break;
                    case ShockMode.Hurt:
                        // Takes up to half the maximum health but always leaves 8 percent. With
                        // max 100 and 40 left, that is min(50, 32), so 32 damage. At 5 health the
                        // amount is negative and nothing is taken.
                        if (health != null) { var dmg = Mathf.Min(health.max_Health * 0.5f, health.curr_Health - health.max_Health * 0.08f); if (dmg > 0f) health.TAKEDAMAGE(dmg); }
                        break;
                    case ShockMode.Lethal:
                        // Ten times the maximum health, so the shock kills even from full health.
                        if (health != null) health.TAKEDAMAGE(health.max_Health * 10f);
                        break;
                }
                MelonLogger.Msg($"[StationShip] SHOCK TRAP: you were shocked at keypad {p.N} ({mode}){(seated ? ", seated: no knockback" : "")}");
            }
            catch (Exception e) { MelonLogger.Warning("[StationShip] shock trap: " + e.Message); }
        }

        // Once a frame while a shock is on: the thunder after the zap, getting up after a
        // stun, the bolt flickering and redrawn along a fresh jagged path, and the flash.
        private void ShockStep(Pad p, float now)
        {
            if (p.ThunderAt > 0f && now >= p.ThunderAt)
            {
                // Set to -1 so the thunder plays only once per shock.
                p.ThunderAt = -1f;
                if (p.Thunder != null) Sound(p.Thunder);
            }
            if (_stunned && now >= _stunUntil)
            {
                _stunned = false;
                try { Player.RigManager?.physicsRig?.UnRagdollRig(); }
                catch (Exception e) { MelonLogger.Warning("[StationShip] shock trap, getting up: " + e.Message); }
            }
            // A negative BoltUntil means no bolt is showing.
            if (p.BoltUntil < 0f) return;
            if (now > p.BoltUntil)
            {
                p.BoltUntil = -1f;
                p.BoltGroup.gameObject.SetActive(false);
                return;
            }
            // Time is cut into 1/30 s slots, and every fourth slot hides the bolt, so it is off a
            // quarter of the time.
            var on = ((int)(now * 30f) % 4) != 0;        // flickers on and off
            if (p.BoltGroup.gameObject.activeSelf != on) p.BoltGroup.gameObject.SetActive(on);
            // Time since ShockStart, since BoltUntil was set to start + 0.55 s.
            var age = 0.55f - (p.BoltUntil - now);
            if (p.Flash != null)
            {
                var flashing = age < 0.12f;                       // only at the start
                if (p.Flash.gameObject.activeSelf != flashing) p.Flash.gameObject.SetActive(flashing);
                // Grows 3 per second from 0.35, for at most 0.12 s.
                if (flashing) p.Flash.localScale = Vector3.one * (0.35f + age * 3f);
            }
            if (now < p.NextJag) return;
            // A new jagged path is drawn every 0.05 s, not every frame.
            p.NextJag = now + 0.05f;
            var from = BoltFrom(p);
            var to = BoltTo(p);
            // Mid sits 0.35 m above the end. For your own shock, that is the head itself.
            var mid = to + Vector3.up * 0.35f;
            Func<float> jag = () => (float)_jag.NextDouble();
            BoltPath.Both(from, to, mid, jag, out var toHead, out var toMid);
            // Segments 0 to 7 follow the path to the end and 8 to 15 the path to mid. Each reads
            // points i and i+1, so each path needs at least nine points.
            for (var i = 0; i < 8 && i < p.Segs.Length; i++) Lay(p.Segs[i], toHead[i], toHead[i + 1], 0.045f);
            for (var i = 0; i < 8 && 8 + i < p.Segs.Length; i++) Lay(p.Segs[8 + i], toMid[i], toMid[i + 1], 0.055f);
            for (var i = 0; i < p.Forks.Length; i++)
            {
                Vector3 a, b;
                // Even forks branch off the path to mid, and odd forks off the path to the end.
                BoltPath.ForkAt(i % 2 == 0 ? toMid : toHead, jag, out a, out b);
                Lay(p.Forks[i], a, b, 0.02f);
            }
        }

        private static void Lay(Transform t, Vector3 a, Vector3 b, float w)
        {
            if (t == null) return;
            var v = b - a;
            var len = v.magnitude;
            // Paths shorter than 1 mm are skipped, as they have no usable direction for
            // LookRotation.
            if (len < 0.001f) return;
            // Centres the piece between the two points, with its local z axis pointing from a to
            // b.
            t.SetPositionAndRotation((a + b) * 0.5f, Quaternion.LookRotation(v / len));
            t.localScale = new Vector3(w, w, len);           // width by width, stretched to the length
        }

        private static bool SitSeatName(string n)
        {
            // A name counts as a sitting seat when it starts with one of these five prefixes. The
            // match is case-sensitive.
            return n.StartsWith("SeatQ") || n.StartsWith("SeatL") || n.StartsWith("SeatM")
                || n.StartsWith("SeatP") || n.StartsWith("SeatG");
        }

    }
}
