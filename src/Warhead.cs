/*
 * Runs expanding explosion shockwaves and the network damage they cause. Blast.Start adds a wave
 * to a static list, and UpdateAll steps every wave; its radius grows at a fixed speed up to nine
 * times the nominal radius. Each step hurts and rumbles the local player once, asks BlastNet to
 * damage other lobby players, and pushes or damages bodies inside the sphere, each rigidbody once
 * per wave. In a lobby, bodies owned elsewhere are first claimed and held for up to OwnershipWait
 * seconds. BlastNet wraps every LabFusion call in try/catch so a failure there never breaks the
 * wave.
 */
using UnityEngine;
using BoneLib;
using LabFusion.Entities;

namespace StationShip;

internal sealed class Blast
{
    /// <summary>
    /// Seconds a claimed body waits for ownership to arrive before it is affected anyway.
    /// </summary>
    private const float OwnershipWait = 0.6f;

    private readonly Vector3 _pos;
    private readonly float _r, _speed, _max, _killR, _hurtR, _playerDist;
    private readonly bool _mine;
    private float _t, _radius;
    private bool _playerHit, _rumbled, _reported;
    private int _bodies, _thrown, _killed, _hurt;
    private int _otherHit, _otherBlocked;
    private readonly System.Collections.Generic.HashSet<int> _pushed = new();
    private readonly System.Collections.Generic.HashSet<int> _damaged = new();
    private readonly System.Collections.Generic.HashSet<byte> _players = new();
    private readonly System.Collections.Generic.List<(Rigidbody rb, float at)> _waiting = new();

    private Blast(Vector3 pos, float r, bool mine)
    {
        _pos = pos;
        _r = r;
        // Example with r = 10: speed max(25, 22) = 25 m/s, final radius 90 m reached after 3.6 s,
        // full-damage radius 16 m, damage falloff ends at 35 m.
        _speed = Mathf.Max(25f, r * 2.2f);
        _max = r * 9f;
        _killR = r * 1.6f;
        _hurtR = r * 3.5f;
        // The distance is taken once at creation and used only for rumble timing. 9999 keeps a
        // headless player out of range.
        _playerDist = Player.Head != null ? Vector3.Distance(Player.Head.position, pos) : 9999f;
        _mine = mine;
    }

    public static void Start(Vector3 pos, float r, bool mine)
    {
        foreach (var b in Live)
            if (b._t < 3f && (b._pos - pos).sqrMagnitude < 400f) return;
        Live.Add(new Blast(pos, r, mine));
        MelonLoader.MelonLogger.Msg(
            $"[StationShip] warhead at {pos} (R {r} m), {(mine ? "fired by me: props, NPCs and other players here" : "fired by another player")}");
    }

    public static void Clear() => Live.Clear();

    public static void UpdateAll(float dt)
    {
        // Iterating backward lets RemoveAt drop finished waves without skipping the next one. A
        // wave that throws is removed alone.
        for (int i = Live.Count - 1; i >= 0; i--)
        {
            bool live;
            try { live = Live[i].Step(dt); }
            catch (System.Exception e)
            {
                MelonLoader.MelonLogger.Warning("[StationShip] stopped a shockwave: " + e.Message);
                live = false;
            }
            if (!live) Live.RemoveAt(i);
        }
    }

    private bool Step(float dt)
    {
        _t += dt;
        _radius = Mathf.Min(_radius + _speed * dt, _max);

        if (!_playerHit && Player.Head != null)
        {
            float d = Vector3.Distance(Player.Head.position, _pos);
            if (d <= _radius)
            {
                _playerHit = true;
                HitPlayer(d);

                // Volume grows as the player is closer. For example, d = 45 with _max = 90 gives q
                // = 0.65 and volume 0.35 + 0.65·0.65 ≈ 0.77.
                float q = Mathf.Clamp01(1.15f - d / _max);
                if (q > 0.05f) BlastSound.Play(_pos, 0.35f + 0.65f * q);
            }
        }
        // Rumble fires when the front comes within 1 m of the distance stored at creation, even if
        // the player has moved since.
        if (!_rumbled && _playerDist <= _radius + 1f)
        {
            _rumbled = true;
            float rumble = Mathf.Clamp01(1.2f - _playerDist / _max);
            Rumble(Player.LeftController, rumble);
            Rumble(Player.RightController, rumble);
        }

        // Only the client that fired sends damage to other players. The _players set keeps each
        // player from being hit twice, and the radius passed in stops growing at _hurtR.
        if (_mine && StationMod.PrefBlastHurtOthers.Value && BlastNet.InLobby)
            BlastNet.HurtPlayers(_pos, Mathf.Min(_radius, _hurtR), _killR, _hurtR,
                StationMod.PrefDamage.Value / 100f, _players, ref _otherHit, ref _otherBlocked);

        bool push = StationMod.PrefBlastPushObjects.Value;
        bool kill = StationMod.PrefBlastKillNpcs.Value;
        bool me = StationMod.PrefBlastPushMe.Value;

        // A deferred body is affected once ownership is confirmed or OwnershipWait has elapsed,
        // whichever comes first.
        for (int k = _waiting.Count - 1; k >= 0; k--)
        {
            var (rb, at) = _waiting[k];
            if (rb == null) { _waiting.RemoveAt(k); continue; }
            if (!BlastNet.ShouldAffect(rb) && _t - at <= OwnershipWait) continue;

            _waiting.RemoveAt(k);
            Affect(rb, kill, push);
        }

        if (push || kill || me)
        {
            var hits = Physics.OverlapSphere(_pos, _radius, ~0, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < hits.Length; i++)
            {
                var col = hits[i];
                if (col == null) continue;
                var rb = col.attachedRigidbody;
                // _pushed keys on instance ID, so a body with many colliders counts once. _bodies
                // also includes bodies skipped below.
                if (rb == null || !_pushed.Add(rb.GetInstanceID())) continue;
                _bodies++;
                if (World.IsOurs(rb.transform)) continue;

                Il2CppSLZ.Marrow.RigManager rm = null;
                try { rm = rb.GetComponentInParent<Il2CppSLZ.Marrow.RigManager>(); } catch { }

                // Rig bodies are pushed only if they belong to the local player, blast-pushing of
                // self is enabled and World.Riding is false. Other rigs are never pushed here.
                if (rm != null)
                {
                    if (rm == Player.RigManager && me && !World.Riding)
                        Affect(rb, false, true);
                }
                else if (_mine && (push || kill))
                {
                    // If TakeOwnership returns true, the body waits in _waiting instead of being
                    // affected now.
                    if (BlastNet.InLobby && BlastNet.TakeOwnership(rb))
                        _waiting.Add((rb, _t));
                    else
                        Affect(rb, kill, push);
                }
            }
        }

        // The wave stays alive until it reaches full size and no deferred body remains. The
        // summary log is written once.
        if (_radius < _max || _waiting.Count > 0) return true;

        if (!_reported)
        {
            _reported = true;
            MelonLoader.MelonLogger.Msg(
                $"[StationShip] shockwave done, R {_r} m: {_bodies} bodies, {_thrown} thrown, {_killed} NPCs killed, {_hurt} hurt" +
                $", {_otherHit} other players hurt, {_otherBlocked} protected by the lobby");
        }
        return false;
    }

    private static void Rumble(Il2CppSLZ.Marrow.BaseController c, float amplitude)
    {
        if (c == null) return;
        try { c.HapticAction(0f, 1.2f, 80f, Mathf.Clamp01(amplitude)); } catch { }
    }

    private void Affect(Rigidbody rb, bool kill, bool push)
    {
        if (rb == null) return;
        var to = rb.worldCenterOfMass - _pos;
        float d = to.magnitude;

        if (kill)
        {
            var br = FindBrain(rb);
            // _damaged stops a brain reached through several limbs from being hit more than once.
            // Only brains within _hurtR take damage.
            if (br != null && _damaged.Add(br.GetInstanceID()) && d < _hurtR)
            {
                float share = ShareAt(d);
                if (NpcKill.Hit(br, share, "Warhead")) _killed++;
                else _hurt++;
            }
        }

        if (!push || rb.isKinematic) return;

        // Push falls off with the square of distance: d = 45 and _max = 90 gives 0.25, a 11.25 m/s
        // kick tilted upward by the 0.35 up bias.
        float f = Mathf.Clamp01(1f - d / _max);
        f *= f;
        Vector3 dir = (to.sqrMagnitude > 0.01f ? to.normalized : Vector3.up) + Vector3.up * 0.35f;
        rb.AddForce(dir.normalized * (45f * f), ForceMode.VelocityChange);
        rb.AddTorque(Random.insideUnitSphere * (6f * f), ForceMode.VelocityChange);
        _thrown++;
    }

    private float ShareAt(float d)
    {
        // Damage is full inside _killR, then falls linearly to 5% at _hurtR. With r = 10, d = 25.5
        // gives 0.525, then scaled by PrefDamage/100.
        float s = d < _killR ? 1f : Mathf.Lerp(1f, 0.05f, (d - _killR) / (_hurtR - _killR));
        return s * StationMod.PrefDamage.Value / 100f;
    }

    /// <summary>
    /// Looks for the AI brain among the body's parents first, then among the children of its
    /// MarrowBody's entity. Null is returned on failure.
    /// </summary>
    internal static Il2CppSLZ.Marrow.AI.AIBrain FindBrain(Rigidbody rb)
    {
        try
        {
            var br = rb.GetComponentInParent<Il2CppSLZ.Marrow.AI.AIBrain>();
            if (br != null) return br;

            var mb = rb.GetComponent<Il2CppSLZ.Marrow.Interaction.MarrowBody>();
            var ent = mb != null ? mb.Entity : null;
            return ent != null ? ent.GetComponentInChildren<Il2CppSLZ.Marrow.AI.AIBrain>() : null;
        }
        catch { return null; }
    }

    private void HitPlayer(float d)
    {
        // Self-damage comes only from the player's own warheads and only within _hurtR.
        if (!_mine || !StationMod.PrefBlastHurtMe.Value || d > _hurtR) return;
        try
        {
            var rm = Player.RigManager;
            if (rm == null || rm.health == null) return;

            var h = rm.health.TryCast<Il2CppSLZ.Marrow.Player_Health>();
            if (h == null) return;

            float share = ShareAt(d);
            // A full share deals a flat 1000. Otherwise the share is taken as a fraction of
            // maximum health.
            float dmg = share >= 1f ? 1000f : h.max_Health * share;
            h.TAKEDAMAGE(dmg);
            MelonLoader.MelonLogger.Msg($"[StationShip] Warhead hit: me at {d:0} m, {dmg:0} damage");
        }
        catch { }
    }

    /// <summary>
    /// Shared by every wave. Clear drops them all at once.
    /// </summary>
    private static readonly System.Collections.Generic.List<Blast> Live = new();
}

internal static class BlastNet
{
    public static bool InLobby => ArkNet.InLobby;

    public static bool IsHost
    {
        get
        {
            if (!InLobby) return false;
            try { return Host(); } catch { return false; }
        }
    }

    /// <summary>
    /// Returns true outside a lobby or on any error. Unowned entities are affected only by the
    /// host, owned ones only by their owner.
    /// </summary>
    public static bool ShouldAffect(Rigidbody rb)
    {
        if (!InLobby) return true;
        try { return Should(rb); } catch { return true; }
    }

    public static bool TakeOwnership(Rigidbody rb)
    {
        if (!InLobby) return false;
        try { return Take(rb); } catch { return false; }
    }

    public static void HurtPlayers(Vector3 pos, float waveR, float killR, float hurtR, float scale,
        System.Collections.Generic.HashSet<byte> done, ref int hit, ref int blocked)
    {
        try { Hurt(pos, waveR, killR, hurtR, scale, done, ref hit, ref blocked); }
        catch (System.Exception e)
        {
            MelonLoader.MelonLogger.Warning("[StationShip] could not damage other players: " + e.Message);
        }
    }

    /// <summary>
    /// Each LabFusion call sits in its own non-inlined method, so its types are touched only inside
    /// the caller's try.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static bool Host() => LabFusion.Network.NetworkInfo.IsHost;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static bool Should(Rigidbody rb)
    {
        var mb = rb.GetComponent<Il2CppSLZ.Marrow.Interaction.MarrowBody>();
        var ent = mb != null ? mb.Entity : null;
        if (ent == null) return true;

        if (IMarrowEntityExtender.Cache.TryGet(ent, out var n) && n != null)
        {
            if (!n.HasOwner) return LabFusion.Network.NetworkInfo.IsHost;
            return n.IsOwner;
        }

        return true;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static bool Take(Rigidbody rb)
    {
        var mb = rb.GetComponent<Il2CppSLZ.Marrow.Interaction.MarrowBody>();
        var ent = mb != null ? mb.Entity : null;
        if (ent == null) return false;
        if (!IMarrowEntityExtender.Cache.TryGet(ent, out var n) || n == null) return false;
        // Returns false when this client already owns the body, so the caller affects it at once.
        if (n.IsOwner) return false;

        LabFusion.Entities.NetworkEntityManager.TakeOwnership(n);
        return true;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void Hurt(Vector3 pos, float waveR, float killR, float hurtR, float scale,
        System.Collections.Generic.HashSet<byte> done, ref int hit, ref int blocked)
    {
        // The player list is copied before iterating.
        var players = new System.Collections.Generic.List<NetworkPlayer>(NetworkPlayer.Players);
        foreach (var p in players)
        {
            if (p == null || p.PlayerID == null || !p.PlayerID.IsValid || p.PlayerID.IsMe || !p.HasRig) continue;

            byte id = p.PlayerID.SmallID;
            if (done.Contains(id)) continue;

            var head = p.RigRefs.Head;
            if (head == null) continue;

            float d = Vector3.Distance(head.position, pos);
            // Players outside the front are rechecked on later steps. Once reached, a player is
            // marked done even if beyond hurtR.
            if (d > waveR) continue;
            done.Add(id);
            if (d > hurtR) continue;

            if (!LabFusion.Player.NetworkCombatManager.CanAttack(p))
                blocked++;
            else
            {
                float max = 0f;
                try { if (p.RigRefs.Health != null) max = p.RigRefs.Health.max_Health; } catch { }
                // Falls back to 100 when maximum health can't be read.
                if (max <= 0f) max = 100f;

                float share = d < killR ? 1f : Mathf.Lerp(1f, 0.05f, (d - killR) / (hurtR - killR));
                share *= scale;
                // A full share sends ten times max health plus 1000 so the hit is lethal.
                float dmg = share >= 1f ? max * 10f + 1000f : max * share;

                Vector3 dir = d > 0.01f ? (head.position - pos) / d : Vector3.up;
                var att = new Il2CppSLZ.Marrow.Combat.Attack
                {
                    damage = dmg,
                    attackType = Il2CppSLZ.Marrow.Data.AttackType.Gunshot,
                    origin = pos,
                    direction = dir,
                    normal = -dir,
                    backFacing = false,
                    collider = null,
                    proxy = null
                };
                LabFusion.Senders.PlayerSender.SendPlayerDamage(id, att, Il2CppSLZ.Marrow.PlayerDamageReceiver.BodyPart.Torso);
                MelonLoader.MelonLogger.Msg(
                    $"[StationShip] Warhead hit: player {id} at {d:0} m, {dmg:0} damage sent through Fusion" +
                    (share >= 1f ? ", lethal" : ""));
                hit++;
            }
        }
    }

    public static void LaserPlayers(Vector3 at, float radius)
    {
        if (!InLobby) return;
        try { Burn(at, radius); }
        catch (System.Exception e)
        {
            MelonLoader.MelonLogger.Warning("[StationShip] could not damage other players: " + e.Message);
        }
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void Burn(Vector3 at, float radius)
    {
        var players = new System.Collections.Generic.List<NetworkPlayer>(NetworkPlayer.Players);
        foreach (var p in players)
        {
            if (p == null || p.PlayerID == null || !p.PlayerID.IsValid || p.PlayerID.IsMe || !p.HasRig) continue;
            var head = p.RigRefs.Head;
            if (head == null) continue;

            var off = head.position - at;
            float y = off.y;
            off.y = 0f;
            // The hit zone is a vertical cylinder: horizontal distance within radius, head between
            // 2 m below and 6 m above the point.
            if (off.magnitude > radius || y < -2f || y > 6f) continue;
            if (!LabFusion.Player.NetworkCombatManager.CanAttack(p)) continue;

            float max = 0f;
            try { if (p.RigRefs.Health != null) max = p.RigRefs.Health.max_Health; } catch { }
            if (max <= 0f) max = 100f;

            float share = Laser.ShareAt(off.magnitude, radius);
            float dmg = share >= 1f ? max * 10f + 1000f : max * share;
            var att = new Il2CppSLZ.Marrow.Combat.Attack
            {
                damage = dmg,
                attackType = Il2CppSLZ.Marrow.Data.AttackType.Impact_Blunt,
                origin = at + Vector3.up * 40f,
                direction = Vector3.down,
                normal = Vector3.up,
                backFacing = false,
                collider = null,
                proxy = null
            };
            LabFusion.Senders.PlayerSender.SendPlayerDamage(p.PlayerID.SmallID, att, Il2CppSLZ.Marrow.PlayerDamageReceiver.BodyPart.Torso);
            MelonLoader.MelonLogger.Msg(
                $"[StationShip] Laser hit: player {p.PlayerID.SmallID}, {dmg:0.0} damage sent through Fusion" +
                (share >= 1f ? ", lethal" : ""));
        }
    }
}
