/*
 * Builds jagged point paths for a lightning bolt. Jag divides a straight segment into n steps and
 * pushes each point sideways by a random amount whose envelope vanishes at both ends. Both makes a
 * short bolt from keypad to chest and one that drops onto the head from above. ForkAt picks a
 * branch start and end off an existing path. All randomness comes from the caller's rnd function.
 */
using System;
using UnityEngine;

namespace StationShip;

public static class BoltPath
{
    public const int KeypadSegs = 8;

    public const int SkySegs = 8;

    public const int Forks = 6;

    public const float SkyHeight = 5f;

    public const float Core = 45e-3f;

    public const float Sky = 55e-3f;

    public const float Fork = 20e-3f;

    public static Vector3[] Jag(Vector3 a, Vector3 b, int n, Func<float> rnd,
                                 float ampK, float ampMax)
    {
        var d = b - a;
        float len = d.magnitude;
        var p = new Vector3[n + 1];

        var axis = len > 1e-4f ? d / len : Vector3.up;
        // The helper vector switches from up to right when the axis is near vertical, so the cross
        // product never collapses. u and s then span the plane perpendicular to the segment.
        var u = Vector3.Cross(axis, Mathf.Abs(axis.y) < 0.9f ? Vector3.up : Vector3.right).normalized;
        var s = Vector3.Cross(axis, u);

        // Sideways reach scales with length but is capped. For example, a 2 m keypad bolt gets
        // min(0.35, 0.16·2) = 0.32.
        float amp = Mathf.Min(ampMax, ampK * len);

        for (int i = 0; i <= n; i++)
        {
            float m = (float)i / n;
            // The sine envelope is zero at both ends, so the path starts and ends on a and b and
            // bulges most in the middle.
            float env = Mathf.Sin(m * Mathf.PI) * amp;
            p[i] = a + d * m + (u * (rnd() - 0.5f) + s * (rnd() - 0.5f)) * 2f * env;
        }

        return p;
    }

    public static void Both(Vector3 keypad, Vector3 chest, Vector3 head, Func<float> rnd,
                             out Vector3[] near, out Vector3[] sky)
    {
        near = Jag(keypad, chest, KeypadSegs, rnd, 0.16f, 0.35f);
        sky = Jag(
            head + Vector3.up * SkyHeight + new Vector3(rnd() - 0.5f, 0f, rnd() - 0.5f) * 1.5f,
            head, SkySegs, rnd, 0.12f, 0.7f);
    }

    public static void ForkAt(Vector3[] pts, Func<float> rnd, out Vector3 from, out Vector3 to)
    {
        // With rnd below 1 and 9 points (8 segments), i falls in 1..6, so pts[i + 1] always exists
        // and the branch never starts at an endpoint.
        int i = 1 + (int)(rnd() * (pts.Length - 3));
        from = pts[i];

        var outDir = (pts[i + 1] - pts[i]).normalized;
        var jig = new Vector3(rnd() - 0.5f, rnd() - 0.5f, rnd() - 0.5f) * 2.4f;
        // Branch length is 0.3 to 1.0, bent away from the local direction by the random jig.
        to = from + (outDir + jig).normalized * (0.3f + rnd() * 0.7f);
    }
}
