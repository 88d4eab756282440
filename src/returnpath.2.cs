using UnityEngine;

namespace StationShip
{
    /// <summary>The flight back to the dock: a short hold at the start, a curved flight to a point
    /// off the dock, then a straight final approach.</summary>
    public sealed class ReturnPath
    {
        /// <summary>Seconds held at the start before the flight.</summary>
        public const float Close = 1.6f;

        /// <summary>Distance out from the dock where the flight ends and the approach begins.</summary>
        public const float StandOff = 4f;

        public readonly Vector3 Start;
        public readonly float Yaw;

        /// <summary>Length of the flight, sized by the distance to the stand-off point.</summary>
        public readonly float Fly;

        public float Total => Close + Fly + Approach;

        public static float FlyTime(Vector3 from, Vector3 stop)
        {
            // One second per 16 m plus 4 s, clamped to 7..45 s; 160 m gives 14 s.
            return Mathf.Clamp((stop - from).magnitude / 16f + 4f, 7f, 45f);
        }

        public ReturnPath(Vector3 start, float yaw, Vector3 dock, Vector3 outward)
            : this(start, yaw, FlyTime(start, dock + Flat(outward) * StandOff))
        { }

        public ReturnPath(Vector3 start, float yaw, float fly)
        {
            Start = start;
            Yaw = yaw;
            Fly = fly;
        }

        public const float Approach = 3.5f;

        /// <summary>Position <paramref name="t"/> seconds in, with the heading and whether the
        /// engines burn.</summary>
        public Vector3 At(float t, Vector3 dock, float dockYaw, Vector3 outward, out float yaw, out bool burning)
        {
            var o = Flat(outward);
            var stop = dock + o * StandOff;
            if (t < Close)
            {
                yaw = Yaw;
                burning = false;
                return Start;
            }
            if (t < Close + Fly)
            {
                float k = Mathf.Clamp01((t - Close) / Fly);
                // This smootherstep has zero speed and zero acceleration at both ends of the
                // flight.
                k = k * k * k * (k * (k * 6f - 15f) + 10f);
                float d = (stop - Start).magnitude;
                // Climbs above the start and comes in along the dock's outward direction.
                var a = Start + Vector3.up * Mathf.Max(8f, 0.35f * d);
                // Control point two lies out along the dock's outward line and a little up, capped
                // at 30 m out and 20 m up, so the curve arrives head-on to the stand-off point.
                var c = stop + o * Mathf.Min(30f, 0.3f * d) + Vector3.up * Mathf.Min(20f, 0.1f * d);
                float s = 1f - k;
                yaw = Mathf.LerpAngle(Yaw, dockYaw, k);
                burning = true;
                // This is a cubic Bezier from Start to the stand-off point.
                return s * s * s * Start + 3f * s * s * k * a + 3f * s * k * k * c + k * k * k * stop;
            }
            float u = Mathf.Clamp01((t - Close - Fly) / Approach);
            // Smoothstep for the final glide from the stand-off point into the dock; the engines
            // cut at 85%.
            u = u * u * (3f - 2f * u);
            yaw = dockYaw;
            burning = u < 0.85f;
            return Vector3.Lerp(stop, dock, u);
        }

        static Vector3 Flat(Vector3 v)
        {
            v.y = 0;
            // A near-zero direction falls back to Vector3.left, matching PodPath.
            return v.sqrMagnitude > 1e-4f ? v.normalized : Vector3.left;
        }
    }
}
