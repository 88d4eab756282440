using UnityEngine;

namespace StationShip;

// The shuttle's trip back to its dock: a short wait where it is, a curved flight that climbs and
// swings out past the dock to a point StandOff metres off it, then an eased approach into the dock.
public sealed class ReturnPath
{
    public const float Close = 1.6f; // waiting before the flight
    public const float Approach = 3.5f; // the last metres, ease into the dock
    public const float StandOff = 4f; // where the flight ends, off the dock

    public readonly Vector3 Start;
    public readonly float Yaw;
    public readonly float Fly;

    public float Total => Close + Fly + Approach;

    public ReturnPath(Vector3 start, float yaw, float fly)
    {
        Start = start;
        Yaw = yaw;
        Fly = fly;
    }

    /// <summary>
    /// The flight time is measured to the stand-off point, not to the dock itself.
    /// </summary>
    public ReturnPath(Vector3 start, float yaw, Vector3 dock, Vector3 outward)
        : this(start, yaw, FlyTime(start, dock + Flat(outward) * StandOff))
    {
    }

    public static float FlyTime(Vector3 from, Vector3 to) =>
        Mathf.Clamp((to - from).magnitude / 16f + 4f, 7f, 45f);

    static Vector3 Flat(Vector3 v)
    {
        v.y = 0f;
        return v.sqrMagnitude > 0.0001f ? v.normalized : Vector3.left;
    }

    public Vector3 At(float t, Vector3 dock, float dockYaw, Vector3 outward, out float yaw, out bool burning)
    {
        // The dock is passed in on every call, so the path follows it if it moves.
        Vector3 away = Flat(outward);
        Vector3 end = dock + away * StandOff;

        if (t < Close)
        {
            yaw = Yaw;
            burning = false;
            return Start;
        }
        if (t < Close + Fly)
        {
            float k = Mathf.Clamp01((t - Close) / Fly);
            // Smootherstep: the flight starts and ends with zero speed and zero acceleration.
            k = k * k * k * (k * (k * 6f - 15f) + 10f);
            float d = (end - Start).magnitude;
            // Bezier control points: lift rises at least 8 m above the start, and mid sits up to
            // 30 m out and 20 m up past the end. At d = 100 that is 35 m of lift, with mid 30 m
            // out and 10 m up.
            Vector3 lift = Start + Vector3.up * Mathf.Max(8f, 0.35f * d);
            Vector3 mid = end + away * Mathf.Min(30f, 0.3f * d) + Vector3.up * Mathf.Min(20f, 0.1f * d);
            float h = 1f - k;
            yaw = Mathf.LerpAngle(Yaw, dockYaw, k);
            burning = true;
            return h * h * h * Start + 3f * h * h * k * lift + 3f * h * k * k * mid + k * k * k * end;
        }
        float j = Mathf.Clamp01((t - Close - Fly) / Approach);
        // Smoothstep eases both into and out of the dock.
        j = j * j * (3f - 2f * j);
        yaw = dockYaw;
        // The engines cut for the last part of the approach, once j reaches 0.85.
        burning = j < 0.85f;
        return Vector3.Lerp(end, dock, j);
    }
}
