using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.AI;
using Il2CppSLZ.Marrow.PuppetMasta;
using UnityEngine;

namespace StationShip;

/// <summary>THE LASER: what the beam does to the objects it sweeps across.
/// NPCs take a share of their health by distance (NpcKill.Hit), loose objects are shoved and lit on fire,
/// and players in reach are hurt when the settings allow it.</summary>
internal sealed class Laser
{
    private const float Tick = 0.2f;
    private const float LimpSeconds = 2.5f;
    /// <summary>How long a thing stays on fire.</summary>
    private const float BurnSeconds = 6f;
    /// <summary>Where "limp" bottoms out: NOT toward zero. Muscles weaker than roughly 0.09 start solving Il2Cpp's own bone maths to NaN, and the whole rig explodes into clones.</summary>
    private const float LimpMuscle = 0.12f;
    /// <summary>Inside this share of the radius a hit is a full kill, so an NPC the beam passes close to is gone, not standing there waiting.</summary>
    private const float CoreShare = 0.4f;
    private const float MinCore = 1.5f;
    /// <summary>What a hit does just outside the core and at the rim.</summary>
    private const float NearEdge = 0.5f, FarEdge = 0.06f;
    private const int MaxBurning = 8;

    /// <summary>Share of an NPC's health at this distance: inside the core it kills, then it falls off to the rim.</summary>
    public static float ShareAt(float distance, float radius)
    {
        // The core is at least MinCore but never wider than the radius. Example: radius 10 gives a
        // core of 4; radius 2 gives 1.5; radius 1 gives 1.
        var core = Mathf.Min(radius, Mathf.Max(MinCore, radius * CoreShare));
        var f = distance <= core
            ? 1f
            : Mathf.Lerp(NearEdge, FarEdge, Mathf.Clamp01((distance - core) / Mathf.Max(0.01f, radius - core)));
        // Example at radius 10, damage 100: distance 7 is halfway from core to rim, so the share
        // is 0.28.
        return f * StationMod.PrefDamage.Value / 100f;   // at 100 percent, one sweep over an NPC kills it
    }

    /// <summary>
    /// Distance in the horizontal plane only, so height doesn't weaken the beam.
    /// </summary>
    private static float Flat(Vector3 a, Vector3 b) { a.y = b.y = 0f; return (a - b).magnitude; }

    /// <summary>Flat, soft prefab (the game's burning halo): the NPC's own particle fire was so bright it blew the whole screen out in VR.</summary>
    public GameObject Burn;

    /// <summary>
    /// Instance IDs already set on fire in this sweep; NPCs are keyed by brain ID and props by body
    /// ID. Only Begin clears it.
    /// </summary>
    private readonly HashSet<int> _lit = new();
    private readonly HashSet<int> _seenBody = new();
    private readonly Dictionary<int, (AIBrain brain, Rigidbody body, float dist)> _npcs = new();
    private readonly List<(PuppetMaster pm, float oldMuscle, float until)> _limp = new();

    private readonly List<(GameObject fire, float until)> _burning = new();

    private float _next;
    private int _hits, _props, _ticks, _killed;

    public void Begin()
    {
        _next = 0f;
        _lit.Clear();
        _hits = _props = _ticks = _killed = 0;
    }

    public void End()
    {
        if (_ticks > 0)
            MelonLoader.MelonLogger.Msg($"[StationShip] laser finished: {_ticks} ticks, {_hits} NPC hits, {_killed} NPCs killed, {_props} prop pushes");
    }

    /// <summary>Every frame: gives muscles back and puts out the fires that have burnt out.</summary>
    public void Update()
    {
        // Backwards so entries can be removed while walking. A muscle is given back only to a rig
        // still alive, because a dead rig must stay slack.
        for (var i = _limp.Count - 1; i >= 0; i--)
        {
            var (pm, old, until) = _limp[i];
            if (Time.time < until) continue;
            _limp.RemoveAt(i);
            try { if (pm != null && pm.isAlive) pm.muscleWeight = old; } catch { }
        }

        // A fire destroyed elsewhere, or one past its time, is dropped from the list; only a live
        // one is destroyed here.
        for (var i = _burning.Count - 1; i >= 0; i--)
            if (_burning[i].fire != null && Time.time < _burning[i].until) { }
            else
            {
                if (_burning[i].fire != null)
                    UnityEngine.Object.Destroy(_burning[i].fire);
                _burning.RemoveAt(i);
            }
    }

    /// <summary>One beam pass at the beam's centre (which sweeps left and right).</summary>
    public void Step(Vector3 at)
    {
        // Runs at most once per Tick however often it is called, so damage doesn't scale with
        // frame rate.
        if (Time.time < _next) return;
        _next = Time.time + Tick;
        _ticks++;

        var r = StationMod.PrefLaserRadius.Value;
        var hNpc = StationMod.PrefBlastKillNpcs.Value;
        var hProp = StationMod.PrefBlastPushObjects.Value;

        _seenBody.Clear();
        _npcs.Clear();
        // The sphere is lifted one unit above the beam's centre. Triggers are ignored so only
        // solid colliders count.
        foreach (var c in Physics.OverlapSphere(at + Vector3.up, r, ~0, QueryTriggerInteraction.Ignore))
        {
            if (c == null) continue;
            var body = c.attachedRigidbody;
            // One body carries many colliders; the set makes each body count once per tick.
            if (body == null || !_seenBody.Add(body.GetInstanceID())) continue;
            if (World.IsOurs(body.transform)) continue;

            RigManager rig = null;
            try { rig = body.GetComponentInParent<RigManager>(); } catch { }
            // Player rigs are skipped here; players are handled by the settings checks at the end.
            if (rig != null) continue;
            // In a lobby, a body whose ownership is being taken is skipped this tick.
            if (BlastNet.InLobby && BlastNet.TakeOwnership(body)) continue;

            var brain = Blast.FindBrain(body);
            if (brain != null)
            {
                var key = brain.GetInstanceID();
                var flat = Flat(body.worldCenterOfMass, at);
                // An NPC has many bodies; the one nearest the beam decides its distance, so it is
                // hit once per tick at its worst share.
                if (!_npcs.TryGetValue(key, out var have) || flat < have.dist)
                    _npcs[key] = (brain, body, flat);
            }
            else if (hProp && !body.isKinematic)
            {
                Shove(body, at, 1.1f);    // a light nudge only: the beam keeps going
                _props++;
                if (_lit.Add(body.GetInstanceID()))
                {
                    Fire(body.transform);
                    MelonLoader.MelonLogger.Msg($"[StationShip] Laser hit: prop {body.name}");
                }
            }
        }

        foreach (var kv in _npcs)
        {
            var (brain, body, dist) = kv.Value;
            if (brain.isDead) continue;

            // Fire, limp and shove happen only on the first touch in a sweep; damage lands every
            // tick.
            var fresh = _lit.Add(kv.Key);
            if (fresh) Fire(body.transform);

            if (hNpc)
            {
                _hits++;
                if (NpcKill.Hit(brain, ShareAt(dist, r), "Laser"))
                {
                    _killed++;
                    continue;    // dead: the game's own dead state handles it from here
                }
            }

            if (fresh)
            {
                Limp(brain.puppetMaster);
                Shove(body, at, 1.6f);
            }
        }

        if (StationMod.PrefBlastHurtOthers.Value)
            BlastNet.LaserPlayers(at, r);

        if (StationMod.PrefBlastHurtMe.Value)
            HurtMe(at, r);
    }

    private static void Shove(Rigidbody rb, Vector3 at, float speed)
    {
        if (rb.isKinematic) return;
        var away = rb.worldCenterOfMass - at;
        away.y = 0f;
        // A body right at the centre has no direction away, so it goes forward rather than
        // normalising a near-zero vector.
        if (away.sqrMagnitude <= 0.01f) away = Vector3.forward;
        rb.AddForce(away.normalized * speed + Vector3.up * speed * 0.6f, ForceMode.VelocityChange);
    }

    private void Limp(PuppetMaster pm)
    {
        if (pm == null) return;
        try
        {
            // The old muscle weight is stored before it is lowered, so Update can give it back.
            _limp.Add((pm, pm.muscleWeight, Time.time + LimpSeconds));
            pm.muscleWeight = LimpMuscle;
        }
        catch { }
    }

    private void Fire(Transform on)
    {
        // At most MaxBurning fires at once; further hits light nothing until one burns out.
        if (Burn == null || _burning.Count >= MaxBurning) return;
        var fire = UnityEngine.Object.Instantiate(Burn, on);
        fire.name = "ArkBurn";
        fire.transform.localPosition = Vector3.zero;
        fire.SetActive(true);
        _burning.Add((fire, Time.time + BurnSeconds));
    }

    private static void HurtMe(Vector3 at, float radius)
    {
        var head = BoneLib.Player.Head;
        if (head == null) return;
        var flat = Flat(head.position, at);
        // Only a head within the radius and between 2 below and 6 above the beam is hit.
        if (flat > radius || head.position.y - at.y < -2f || head.position.y - at.y > 6f) return;   // above or below the beam: untouched
        try
        {
            var rm = BoneLib.Player.RigManager;
            var health = rm != null && rm.health != null ? rm.health.TryCast<Player_Health>() : null;
            if (health == null) return;
            var share = ShareAt(flat, radius);
            // A full share deals a flat 1000 so it kills regardless of max health.
            var damage = share >= 1f ? 1000f : health.max_Health * share;
            health.TAKEDAMAGE(damage);
            MelonLoader.MelonLogger.Msg($"[StationShip] Laser hit: me, {damage:0.0} damage");
        }
        catch { }
    }
}
