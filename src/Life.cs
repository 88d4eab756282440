using System;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.Pool;
using UnityEngine;

namespace StationShip;

/// <summary>Whether a prop is there, and the three ways it can be gone. Everything the ship does to an object needs to tell these apart.</summary>
internal enum ShipLife
{
    /// <summary>On, and at hand.</summary>
    Alive,

    /// <summary>Off, but still spawned (not back in its spawner's pool).</summary>
    Asleep,

    /// <summary>Off and back in its spawner's pool, or off with no pool at all.</summary>
    Despawned,

    /// <summary>The object itself is gone.</summary>
    Destroyed
}

internal static class Life
{
    /// <summary>
    /// Alive when the object is active anywhere up its tree; an inactive object with no Poolee
    /// counts as despawned, not asleep.
    /// </summary>
    public static ShipLife Of(UnityEngine.Transform root)
    {
        if (root == null) return ShipLife.Destroyed;
        if (root.gameObject.activeInHierarchy) return ShipLife.Alive;
        var p = root.GetComponent<Poolee>();
        if (p == null) return ShipLife.Despawned;
        // Inactive but not in its pool means the object is still spawned and only switched off, so
        // it can come back.
        return p.IsInPool ? ShipLife.Despawned : ShipLife.Asleep;
    }

    /// <summary>Stop the game disabling this prop when it's culled (PreventDisableOnCull on its MarrowEntity).</summary>
    public static void StayAwake(UnityEngine.Transform root)
    {
        // Only objects with a MarrowEntity are kept awake; others are left alone, and any error is
        // logged, not thrown.
        try
        {
            var me = root.GetComponent<MarrowEntity>();
            if (me != null) me.PreventDisableOnCull(true);
        }
        catch (Exception e) { MelonLoader.MelonLogger.Warning("[StationShip] can't keep this awake: " + e.Message); }
    }

}
