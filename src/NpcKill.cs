using System.Collections.Generic;
using BoneLib;
using Il2CppSLZ.Marrow.AI;
using Il2CppSLZ.Marrow.PuppetMasta;
using UnityEngine;

namespace StationShip;

/// <summary>A hit out of the laser or a blast on an NPC (hostile or not).</summary>
internal static class NpcKill
{
    /// <summary>Shortly after a kill we look again: if the NPC still stands, the kill did not take and we push harder.</summary>
    private const float CheckAfter = 0.6f;

    /// <summary>
    /// Counts kills handed out since the last Clear, including ones the later check finds were
    /// undone.
    /// </summary>
    public static int Kills;

    public static void Clear()
    {
        Checks.Clear();
        Kills = 0;
    }

    /// <summary>Hurt an NPC by <paramref name="share" /> of its life (1 = dies). True when it is dead.</summary>
    public static bool Hit(AIBrain brain, float share, string source)
    {
        if (brain == null)
            return false;

        if (brain.isDead)
            return true;

        var who = brain.transform.root.name;
        var nav = brain.behaviour;

        var hp = nav != null ? nav.health : null;
        // A missing or zero max is taken as 1, so the share still reads as a fraction and nothing
        // divides by zero.
        var max = hp != null && hp.maxHitPoints > 0 ? hp.maxHitPoints : 1f;
        var had = hp != null ? hp.cur_hp : max;
        // The damage call alone is not trusted to kill; any throw it makes is swallowed so the HP
        // bar below is still set.
        try { brain.DealDamage(max * share); } catch { }

        // What counts is the behaviour's own HP bar, because every death in the game comes out of it.
        var now = share >= 1f ? 0f : Mathf.Max(0f, had - max * share);
        if (hp != null)
            try { hp.cur_hp = now; } catch { }

        if (now > 0f)
        {
            MelonLoader.MelonLogger.Msg($"[StationShip] {source} hit: {who}, HP {had:0.##} -> {now:0.##} of {max:0.##}");
            return false;
        }

        Die(brain, nav, hp);
        Kills++;
        var dead = IsDead(brain);
        MelonLoader.MelonLogger.Msg($"[StationShip] {source} hit: {who}, HP {had:0.##} -> 0, {(dead ? "dead" : "kill sent")}");
        // Every kill is queued for a second look CheckAfter seconds on, whether or not it already
        // reads as dead.
        Checks.Add((brain, who, Time.time + CheckAfter));
        return true;
    }

    private static bool IsDead(AIBrain brain)
    {
        if (brain == null || brain.isDead)
            return true;
        try
        {
            var pm = brain.puppetMaster;
            // A missing puppet master, one no longer alive, or one mid-kill all count as dead; a
            // throw while asking counts as alive so the kill is retried.
            return pm == null || !pm.isAlive || pm.isKilling;
        }
        catch { return false; }
    }

    private static void Die(AIBrain brain, BehaviourBaseNav nav, SubBehaviourHealth health)
    {
        // Three ways of killing, tried in order and stopping at the first that takes, because any
        // one of them may throw or be undone.
        try { if (nav != null) nav.PuppetMasterKill(); } catch { }
        if (IsDead(brain)) return;

        try { if (brain.puppetMaster != null) brain.puppetMaster.Kill(); } catch { }
        if (IsDead(brain)) return;

        try { if (health != null) health.Kill(); } catch { }
    }

    private static readonly List<(AIBrain brain, string who, float at)> Checks = new();

    /// <summary>Some kills are silently undone: the behaviour that owns the death drags the body back up.
    /// A moment on, the ones that are still alive are killed again.</summary>
    public static void Update()
    {
        // Walks backwards so RemoveAt doesn't skip the entry after a removed one.
        for (var i = Checks.Count - 1; i >= 0; i--)
        {
            var (brain, who, at) = Checks[i];
            if (Time.time < at) continue;
            Checks.RemoveAt(i);
            if (IsDead(brain))
            {
                MelonLoader.MelonLogger.Msg("[StationShip] confirmed dead: " + who);
                continue;
            }

            // Only one retry: the entry is already removed, so an NPC that survives this is logged
            // and left.
            Die(brain, brain.behaviour, brain.behaviour != null ? brain.behaviour.health : null);
            MelonLoader.MelonLogger.Warning($"[StationShip] NOT DEAD after the kill: {who}. Tried again: {(IsDead(brain) ? "dead now" : "still alive")}");
        }
    }
}
