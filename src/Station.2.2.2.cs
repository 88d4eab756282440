/*
 * Carries loose props along with the moving ship and drives the keypad shock trap. RideStep runs
 * the ride. While the ship moves, is frozen or has a run under way, it rescans the rooms every
 * tenth of a second through RideScan. RideScan makes each qualifying prop kinematic and records
 * its parts' poses in hull space. RideStep then moves every part to the ship pose that Aim stored,
 * with Settle first dropping the prop onto a surface. Let hands a prop back to physics, and
 * RideEnd does this for all of them once the ship is idle; _loads and _loadTops are kept in step
 * so a prop already riding is never taken again. ShockSetup finds a keypad's bolt pieces,
 * ShockStart fires them and shocks the local player through ShockMe, and ShockStep animates the
 * bolt and then hides it.
 */
using System;
using System.Collections.Generic;
using BoneLib;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Interaction;
using MelonLoader;
using UnityEngine;
using Physics = UnityEngine.Physics;

namespace StationShip;

// The ride: while the ship moves, every non-kinematic prop that has come to rest in the rooms rides with it,
// as long as nobody is holding it. When the ship stops each one is let go where it is.
internal sealed partial class Station : INetThing
{
    // The ship's pose as computed, for the riders to follow.
    void Aim(Vector3 pos, Quaternion rot)
    {
        // Once _shipSet is true, RideStep carries riders to this stored pose rather than to the
        // hull rigidbody's current pose.
        _shipP = pos;
        _shipR = rot;
        _shipSet = true;
    }

    bool InRooms(Vector3 world)
    {
        // The point is tested in hull-local space: between RoomAft and RoomFore along z, above
        // -2.4 on y, and inside a circle about the local z axis, compared as a squared distance. A
        // point at local (0, -2.5, z) fails on y although it lies inside the circle.
        var local = HullT.InverseTransformPoint(world);
        return local.z > RoomAft && local.z < RoomFore && local.y > -2.4f &&
               local.x * local.x + local.y * local.y < 18.922499f;
    }

    void RideStep()
    {
        // The ship is idle when it is not frozen, has no run and is not moving. Any props still
        // riding are released once, and then nothing more runs until the ship moves again.
        if (!_frozen && _run == RunState.None && !Moving)
        {
            if (_loads.Count > 0)
                RideEnd();
            return;
        }

        // Until Aim has been called, the hull rigidbody's current pose stands in for the ship
        // pose.
        var center = _shipSet ? _shipP : Hull.position;
        var rot = _shipSet ? _shipR : Hull.rotation;

        // Scanning for new riders is throttled to once per 0.1 s of game time, while carrying the
        // existing riders below happens on every call.
        if (Time.time >= _nextRide)
        {
            _nextRide = Time.time + 0.10f;
            RideScan();
        }

        // The loop runs backward so that RemoveAt does not shift the entries still to be visited.
        for (int i = _loads.Count - 1; i >= 0; i--)
        {
            var l = _loads[i];
            if (Spent(l) || Handled(l))                              // gone, or somebody took it
            {
                Let(l);
                _loads.RemoveAt(i);
                continue;
            }
            // Only the first part's position, placed by the ship pose, is tested. After release,
            // each part is given the hull's velocity at its own position, because Let has just
            // zeroed it and the prop would otherwise stop dead while the ship moves on.
            if (AirTakes(center + rot * l.Parts[0].Pos))             // tunnelling through the airlock
            {
                Let(l);
                _loads.RemoveAt(i);
                foreach (var p in l.Parts)
                    if (p.Rb != null) p.Rb.velocity = Hull.GetPointVelocity(p.Rb.position);
                MelonLogger.Msg($"[StationShip] RIDE: {l.Top.name} let go for the airlock");
                continue;
            }

            // Settle lowers the stored hull-space positions, and the moves below then carry the
            // prop to its new height.
            if (!l.Settled) Settle(l);                               // come down under gravity, onto the floor or a pad

            foreach (var p in l.Parts)
            {
                if (p.Rb == null) continue;
                // The kinematic bodies are placed at their stored hull-space offsets, turned into
                // world space by the ship pose, so each prop keeps its spot and orientation in the
                // rooms.
                p.Rb.MovePosition(center + rot * p.Pos);
                p.Rb.MoveRotation(rot * p.Rot);
            }
        }
    }

    // Gone: a Top that is no longer active, or a part whose rigidbody is gone.
    static bool Spent(Load l)
    {
        // A destroyed or deactivated Top, or a single part whose rigidbody compares null, counts
        // as gone, and the whole load is released.
        if (l.Top == null || !l.Top.gameObject.activeInHierarchy) return true;
        foreach (var p in l.Parts)
            if (p.Rb == null) return true;
        return false;
    }

    // In a hand: the player's own, or any hand on one of the prop's hosts.
    static bool Handled(Load l)
    {
        // Both of the player's hands are checked for a held object under Top. Then the prop's
        // hosts are checked, so a hand counted on any host also counts.
        var hands = new Hand[] { Player.LeftHand, Player.RightHand };
        foreach (var h in hands)
        {
            if (h == null) continue;
            var held = Player.GetObjectInHand(h);
            if (held != null && held.transform.IsChildOf(l.Top)) return true;
        }
        if (l.Hosts != null)
            foreach (var host in l.Hosts)
                if (host != null && host.HandCount() > 0) return true;
        return false;
    }

    /// <summary>
    /// Finds new riders and makes them kinematic. Each hit collider leads to its rigidbody, which
    /// is skipped if it is kinematic, is the hull, is heavier than 400, lies under Root or under
    /// the player rig, or has its centre of mass outside the rooms or in the airlock space.
    /// </summary>
    void RideScan()
    {
        var rig = Player.RigManager;

        // One box over the ship; the checks below decide what may ride.
        int n = Physics.OverlapBoxNonAlloc(HullT.TransformPoint(0f, 0f, 0.95f),
                                           new Vector3(PodRedock, PodRedock, CountFrom),
                                           RideHits, HullT.rotation, -1,
                                           QueryTriggerInteraction.Ignore);

        for (int i = 0; i < n; i++)
        {
            var hit = RideHits[i];
            var rb = hit != null ? hit.attachedRigidbody : null;
            if (rb == null || rb.isKinematic || rb == Hull) continue;
            if (rb.mass > 400f) continue;
            if (rb.transform.IsChildOf(Root)) continue;
            if (rig != null && rb.transform.IsChildOf(rig.transform)) continue;
            if (!InRooms(rb.worldCenterOfMass)) continue;
            if (AirTakes(rb.worldCenterOfMass)) continue;            // the tunnel's own space is not a load

            // Loads are keyed by the MarrowEntity's transform when one exists, so a multi-body
            // prop hit by several colliders is added once and all its non-kinematic bodies ride as
            // a unit.
            var entity = rb.GetComponentInParent<MarrowEntity>();
            var top = entity != null ? entity.transform : rb.transform;
            if (_loadTops.Contains(top.Pointer)) continue;
            // A RigManager anywhere above the body keeps it out, including rigs that are not the
            // local player's.
            if (rb.GetComponentInParent<RigManager>() != null) continue;

            var l = new Load { Top = top };
            var bodies = entity != null ? entity.GetComponentsInChildren<Rigidbody>(false)
                                        : rb.GetComponents<Rigidbody>();
            foreach (var p in bodies)
            {
                if (p.isKinematic) continue;
                // The pose is stored relative to the hull's current transform, and Was keeps the
                // interpolation so that Let can restore it.
                l.Parts.Add(new Part
                {
                    Rb = p,
                    Pos = Quaternion.Inverse(Hull.rotation) * (p.position - Hull.position),
                    Rot = Quaternion.Inverse(Hull.rotation) * p.rotation,
                    Was = p.interpolation,
                });
            }
            // An entity whose bodies are all kinematic has nothing to carry.
            if (l.Parts.Count == 0) continue;

            l.Hosts = top.GetComponentsInChildren<InteractableHost>(false);
            // This check comes before anything is changed, so a held prop is left untouched and is
            // tried again on the next scan.
            if (Handled(l)) continue;                                // in somebody's hand right now

            // Half the height of the prop along the ship's up, so the settle lands its bottom on the surface.
            var col = rb.GetComponentInChildren<Collider>();
            // Only the first collider found under the hit body is used. Its world bounds are
            // projected onto the ship's up: with extents (0.5, 0.2, 0.3) and up along world y,
            // Half is 0.2. Without a collider, Half keeps whatever value the Load started with.
            if (col != null)
            {
                var BE = col.bounds.extents;
                var up = HullT.up;
                l.Half = Mathf.Abs(up.x) * BE.x + Mathf.Abs(up.y) * BE.y + Mathf.Abs(up.z) * BE.z;
            }

            foreach (var p in l.Parts)
            {
                // From here the ride owns these bodies until Let. Being kinematic, they ignore
                // gravity and contact pushes, so only the Move calls in RideStep shift them.
                p.Rb.isKinematic = true;
                p.Rb.interpolation = Hull.interpolation;             // the riders move at the ship's own rate
            }

            _loads.Add(l);
            _loadTops.Add(top.Pointer);
            MelonLogger.Msg($"[StationShip] RIDE: {top.name} now rides with the ship, {l.Parts.Count} part(s), {_loads.Count} held");
        }
    }

    // Settle: the prop comes down under gravity until there is a surface under it.
    void Settle(Load l)
    {
        // Fall gains 9.81 times the step on each call, and sink is the distance covered this step,
        // so the drop speeds up. With a 0.02 step, the first call gives Fall 0.1962 and sink about
        // 0.0039. The ray reaches sink plus Half plus a 0.03 margin below the first part, and the
        // prop's own colliders are skipped.
        float dt = Time.fixedDeltaTime;
        l.Fall += 9.81f * dt;
        float sink = l.Fall * dt;

        var anchor = Hull.position + Hull.rotation * l.Parts[0].Pos;
        var down = Hull.rotation * Vector3.down;
        int n = Physics.RaycastNonAlloc(anchor, down, Hits,
                                        sink + l.Half + 0.03f, -1,
                                        QueryTriggerInteraction.Ignore);
        float hit = float.MaxValue;
        for (int i = 0; i < n; i++)
        {
            var h = Hits[i];
            if (h.collider == null || h.collider.transform.IsChildOf(l.Top)) continue;
            if (h.distance < hit) hit = h.distance;
        }

        float use = sink;
        if (hit < float.MaxValue)
        {
            l.Settled = true;
            // The prop stops at the hit distance minus Half, clamped at zero so that it never
            // rises; after this, RideStep no longer calls Settle for it.
            use = Mathf.Max(0f, hit - l.Half);
        }

        // Every part moves by the same amount, and because Pos is in hull space, the move follows
        // the hull's down.
        foreach (var p in l.Parts) p.Pos += Vector3.down * use;
    }

    // Every exit from the ride: each rigidbody that still exists goes back to physics.
    void Let(Load l)
    {
        // Removing the key lets a later scan pick the prop up again. Each body goes back to
        // non-kinematic, at rest, with its saved interpolation, and is woken so it falls straight
        // away.
        if (l.Top != null) _loadTops.Remove(l.Top.Pointer);
        foreach (var p in l.Parts)
        {
            if (p.Rb == null) continue;
            p.Rb.isKinematic = false;
            p.Rb.velocity = Vector3.zero;
            p.Rb.angularVelocity = Vector3.zero;
            p.Rb.interpolation = p.Was;
            p.Rb.WakeUp();
        }
    }

    void RideEnd()
    {
        // Let has already removed each key it could; clearing _loadTops afterwards also drops the
        // keys of loads whose Top was destroyed.
        MelonLogger.Msg($"[StationShip] RIDE: the ship has stopped, letting go of {_loads.Count} prop(s)");
        foreach (var l in _loads) Let(l);
        _loads.Clear();
        _loadTops.Clear();
    }

    // The keypad shock trap.

    // The pad's bolt parts, sparks and sounds.
    void ShockSetup(Pad p)
    {
        try
        {
            // Without a KpBolt object, BoltGroup is not set here, and ShockStart returns at once
            // when it is null.
            var boss = World.Deep(p.Root, "KpBolt");
            if (boss == null) return;
            p.BoltGroup = boss;
            p.Segs = new Transform[16];                              // two runs: the first eight, then the second
            // Find returns null for a missing child, and Lay skips null transforms, so absent
            // segments just leave gaps.
            for (int i = 0; i < p.Segs.Length; i++)
                p.Segs[i] = boss.Find("BoltSeg" + i);
            p.Forks = new Transform[6];
            for (int i = 0; i < p.Forks.Length; i++)
                p.Forks[i] = boss.Find("BoltFork" + i);
            p.Flash = boss.Find("KpFlash");
            var sp = World.Deep(p.Root, "KpSparks");
            p.Sparks = sp != null ? sp.GetComponent<ParticleSystem>() : null;
            var zap = World.Deep(p.Root, "SndKpZap");
            p.Zap = zap != null ? zap.gameObject : null;
            var thun = World.Deep(p.Root, "SndKpThunder");
            p.Thunder = thun != null ? thun.gameObject : null;
        }
        catch (Exception e)
        {
            MelonLogger.Warning($"[StationShip] keypad {p.N}: no shock trap parts: {e.Message}");
        }
    }

    // Where the bolt leaves the keypad.
    static Vector3 BoltFrom(Pad p)
    {
        // The bolt's mouth is a fixed point in the pad's local frame, set lower for pad 0 than for
        // the other pads.
        return p.Root.TransformPoint(new Vector3(0f, p.N == 0 ? -0.1f : 0.12f, -0.06f));
    }

    // Where it lands: the victim, or short of the pad with nobody there.
    Vector3 BoltTo(Pad p)
    {
        // A remote victim is aimed at through the chest point from FusionPlayers, and the local
        // player at a point AirOutDoorZ below the head. With no target, the bolt ends 1.2 along
        // the pad's negative forward. A target 15 away is cut to the point 10 along the same line.
        var a = BoltFrom(p);
        var near = a - p.Root.forward * 1.2f;
        Vector3? end;
        if (!p.Mine) end = FusionPlayers.ChestOf(p.Victim);
        else if (Player.Head == null) end = null;
        else end = Player.Head.position + Vector3.down * AirOutDoorZ;
        if (end == null) return near;                                // nobody there to put it on
        var d = end.Value - a;
        if (d.magnitude > 10f) return a + d.normalized * 10f;
        return end.Value;
    }

    void ShockStart(Pad p, byte who, ShockMode mode)
    {
        if (p.BoltGroup == null) return;
        p.Victim = who;
        p.Mine = who == Me;
        // These are the timers ShockStep reads. NextJag at 0 makes the bolt shape draw on the
        // first step, and the thunder follows ScreenBlend seconds after the zap.
        p.BoltUntil = Time.time + AirOutOpen;
        p.NextJag = 0f;
        p.ThunderAt = Time.time + ScreenBlend;
        p.BoltGroup.gameObject.SetActive(true);
        if (p.Sparks != null)
        {
            // Turning the sparks object off and on again reactivates the particle system for this
            // shock.
            p.Sparks.gameObject.SetActive(false);
            p.Sparks.gameObject.SetActive(true);
        }
        if (p.Zap != null) Sound(p.Zap);
        if (p.Mine) ShockMe(p, mode);
    }

    // The player's own shock: a knockback unless belted, then the stun, the hurt or the kill.
    void ShockMe(Pad p, ShockMode mode)
    {
        var rig = Player.RigManager;
        if (rig == null || rig.physicsRig == null) return;
        var center = Player.Head != null ? Player.Head.position
                                         : rig.physicsRig.rbFeet.position;
        try { ImpactShake.Big(center); }
        catch { }
        string label = mode == ShockMode.Lethal ? "Shocked! 3 wrong codes - lethal trap"
                     : mode == ShockMode.Stun  ? "Shocked! 3 wrong codes"
                     : "Shocked! 3 wrong codes - 30 s lockout";
        World.Notify(label);
        // Either belt, lock or pod, cancels the knockback and the Stun ragdoll, but not Hurt or
        // Lethal damage.
        bool belted = _strapped != null || _podStrapped != null;
        if (!belted)
        {
            var dir = center - BoltFrom(p);
            dir.y = 0f;
            // The push points away from the bolt's mouth, flattened to horizontal and lifted by
            // AirOutDoorZ. Within 0.1 horizontally of the mouth, the pad's -forward is used
            // instead. The same velocity goes to every free rig body, so the rig moves as one.
            dir = (dir.sqrMagnitude > 0.01f ? dir.normalized : -p.Root.forward) + Vector3.up * AirOutDoorZ;
            float force = mode == ShockMode.Lethal ? 6f : 3.5f;
            foreach (var rb in rig.physicsRig.GetComponentsInChildren<Rigidbody>(false))
                if (rb != null && !rb.isKinematic) rb.velocity += dir * force;
        }
        try
        {
            var health = rig.health != null ? rig.health.TryCast<Player_Health>() : null;
            switch (mode)
            {
                case ShockMode.Stun:
                    if (!belted)
                    {
                        rig.physicsRig.RagdollRig();                 // slumps over until the stun wears off
                        _stunned = true;
                        _stunUntil = Time.time + 1.8f;
                    }
                    break;
                case ShockMode.Hurt:
                    if (health != null)
                    {
                        // Hurt takes up to half of max health but stops at 8 percent of max: with
                        // max 100 and current 30, the hit is min(50, 22) = 22, leaving 8. At or
                        // below 8, nothing is taken.
                        float hit = Mathf.Min(health.max_Health * 0.5f,
                                              health.curr_Health - health.max_Health * 0.08f);
                        if (hit > 0f) health.TAKEDAMAGE(hit);
                    }
                    break;
                case ShockMode.Lethal:
                    // Ten times max health is taken, so the kill does not depend on current
                    // health.
                    if (health != null) health.TAKEDAMAGE(health.max_Health * 10f);
                    break;
            }
            MelonLogger.Msg($"[StationShip] SHOCK TRAP: you were shocked at keypad {p.N} ({mode})" +
                            (belted ? ", seated: no knockback" : ""));
        }
        catch (Exception e) { MelonLogger.Warning("[StationShip] shock trap: " + e.Message); }
    }

    void ShockStep(Pad p, float now)
    {
        if (p.ThunderAt > 0f && now >= p.ThunderAt)
        {
            // Setting ThunderAt negative makes the thunder play once per shock.
            p.ThunderAt = -1f;
            if (p.Thunder != null) Sound(p.Thunder);
        }
        // _stunned is shared across pads, so whichever pad steps first after _stunUntil gets the
        // rig back up.
        if (_stunned && now >= _stunUntil)                           // the stun wears off
        {
            _stunned = false;
            try { Player.RigManager?.physicsRig?.UnRagdollRig(); }
            catch (Exception e) { MelonLogger.Warning("[StationShip] shock trap, getting up: " + e.Message); }
        }
        if (p.BoltUntil < 0f) return;
        if (now > p.BoltUntil)
        {
            p.BoltUntil = -1f;
            p.BoltGroup.gameObject.SetActive(false);
            return;
        }

        // The bolt flickers, and the flash swells over its first moments.
        bool on = (int)(now * SafeDistance) % 4 != 0;
        if (p.BoltGroup.gameObject.activeSelf != on) p.BoltGroup.gameObject.SetActive(on);
        // age counts the seconds since ShockStart, because BoltUntil was set AirOutOpen ahead. The
        // flash shows for the first 0.12 s, growing by 3 per second from AirOutDoorZ.
        float age = AirOutOpen - (p.BoltUntil - now);
        if (p.Flash != null)
        {
            bool flash = age < 0.12f;
            if (p.Flash.gameObject.activeSelf != flash) p.Flash.gameObject.SetActive(flash);
            if (flash) p.Flash.localScale = Vector3.one * (AirOutDoorZ + age * 3f);
        }
        if (now < p.NextJag) return;
        // The bolt's shape is redrawn every 0.05 s rather than on every step.
        p.NextJag = now + 0.05f;

        var here = BoltFrom(p);
        var aim = BoltTo(p);
        var cast = aim + Vector3.up * AirOutDoorZ;
        Func<float> jag = () => (float)_jag.NextDouble();
        // The code below reads nine points from each of first and second, giving eight segments
        // per run. Segs 0 to 7 follow first and Segs 8 to 15 follow second, while the forks
        // alternate between the two runs.
        BoltPath.Both(here, aim, cast, jag, out Vector3[] first, out Vector3[] second);
        for (int k = 0; k < 8 && k < p.Segs.Length; k++)
            Lay(p.Segs[k], first[k], first[k + 1], 0.045f);
        for (int k = 0; k < 8 && 8 + k < p.Segs.Length; k++)
            Lay(p.Segs[8 + k], second[k], second[k + 1], 0.055f);
        for (int k = 0; k < p.Forks.Length; k++)
        {
            BoltPath.ForkAt(k % 2 == 0 ? second : first, jag, out var fa, out var fb);
            Lay(p.Forks[k], fa, fb, 0.02f);
        }
    }

    // Stretches one bolt segment from a to b.
    static void Lay(Transform t, Vector3 a, Vector3 b, float w)
    {
        // The transform is centred between a and b, pointed from a to b and scaled w across and
        // len along z. Pieces shorter than 0.001 keep their last pose, which avoids LookRotation
        // on a near-zero direction.
        if (t == null) return;
        var d = b - a;
        float len = d.magnitude;
        if (len < 0.001f) return;
        t.SetPositionAndRotation((a + b) * 0.5f, Quaternion.LookRotation(d / len));
        t.localScale = new Vector3(w, w, len);
    }

    static bool SitSeatName(string n)
    {
        // A name counts only if it begins with one of these four prefixes exactly as written.
        return n.StartsWith("SeatQ") || n.StartsWith("SeatL") || n.StartsWith("SeatM") || n.StartsWith("SeatP");
    }
}
