using System;
using System.Collections.Generic;
using MelonLoader;
using UnityEngine;

namespace StationShip;

/// <summary>A pooled spawn comes back as it was built. The first time a root is seen, every part's
/// local pose and on/off state under it is noted; every later time they are put back. The root
/// itself is left where the game put it.</summary>
internal static class Fresh
{
    private struct Part
    {
        public Transform T;
        public Vector3 Pos, Scale;
        public Quaternion Rot;
        public bool On;
    }

    private static readonly Dictionary<IntPtr, Part[]> Built = new Dictionary<IntPtr, Part[]>();

    public static void Apply(Transform root, string when)
    {
        try
        {
            // Entry 0 is the root itself: once it is destroyed, the pointer may be a new object's.
            if (!Built.TryGetValue(root.Pointer, out var parts) || parts[0].T == null)
            {
                var all = root.GetComponentsInChildren<Transform>(true);
                parts = new Part[all.Length];
                for (var i = 0; i < all.Length; i++)
                    parts[i] = new Part { T = all[i], Pos = all[i].localPosition, Rot = all[i].localRotation, Scale = all[i].localScale, On = all[i].gameObject.activeSelf };
                Built[root.Pointer] = parts;
                return;
            }
            var n = 0;
            foreach (var p in parts)
            {
                if (p.T == null || p.T == root) continue;
                p.T.localPosition = p.Pos;
                p.T.localRotation = p.Rot;
                p.T.localScale = p.Scale;
                if (p.T.gameObject.activeSelf != p.On) p.T.gameObject.SetActive(p.On);
                n++;
            }
            MelonLogger.Msg($"[StationShip] {root.name} {when}: {n} parts put back as built");
        }
        catch (Exception e) { MelonLogger.Warning($"[StationShip] {root.name} {when}: couldn't put it back as built: {e.Message}"); }
    }
}
