using System.Collections.Generic;
using UnityEngine;

namespace StationShip
{
    /// <summary>The capsule's flight after launch: a sideways push, a powered climb, a fall with
    /// drag, then a chute that slows it to a steady descent. Precomputed at fixed steps so it can
    /// be sampled at any time.</summary>
    public sealed class PodPath
    {
        /// <summary>Fifty steps a second.</summary>
        public const float Dt = 0.02f;

        /// <summary>Seconds of sideways push at the start.</summary>
        public const float Push = 1.2f;

        /// <summary>Seconds of thrust after the push.</summary>
        public const float Thrust = 3f;

        /// <summary>Chute opens below this height above the ground and takes this long to open.</summary>
        public const float ChuteBelow = 150f;
        public const float ChuteOpen = 1.2f;

        /// <summary>The speed the chute has the capsule falling at once it is open.</summary>
        public const float ChuteFall = 6f;

        /// <summary>Longest flight simulated.</summary>
        public const float Longest = 240f;

        const float G = 9.81f;
        const float PushAccel = 2f;
        const float OutAccel = 4f;
        const float UpAccel = 13f;
        const float FreeFall = 45f;

        public readonly Vector3 Start;
        public readonly Vector3 Velocity;
        public readonly Vector3 Out;
        public readonly float Yaw;
        public readonly float Ground;

        /// <summary>Moment the capsule is down on the ground, and where.</summary>
        public float LandAt { get; private set; }
        /// <summary>
        /// The last sample is the landing point, or the position after Longest seconds if the
        /// capsule never lands.
        /// </summary>
        public Vector3 LandPos => _pos[_pos.Count - 1];

        readonly List<Vector3> _pos = new List<Vector3>();
        readonly List<float> _chute = new List<float>();

        public float ChuteAt { get; private set; } = -1f;

        public PodPath(Vector3 start, float yaw, Vector3 velocity, Vector3 outward, float ground)
        {
            Start = start;
            Yaw = yaw;
            Velocity = velocity;
            Ground = ground;
            outward.y = 0;
            // Outward is flattened onto the ground plane; a near-zero result falls back to
            // Vector3.left so the push always has a direction.
            Out = outward.sqrMagnitude > 1e-4f ? outward.normalized : Vector3.left;

            var p = start;
            var v = velocity;
            float t = 0f;
            float chute = 0f;
            float apex = -1f;

            _pos.Add(p);
            _chute.Add(0f);

            while (t < Longest)
            {
                Vector3 thrust;
                if (t < Push)
                {
                    thrust = Out * PushAccel;
                }
                else if (t < Push + Thrust)
                {
                    thrust = Out * OutAccel + Vector3.up * (UpAccel - G);
                }
                else
                {
                    thrust = Vector3.down * G;
                    if (v.y < 0)
                    {
                        // drag while falling
                        thrust.y -= 0.218f * v.y;
                    }
                    // Apex is the first step after the burn with no upward speed.
                    if (apex < 0 && v.y <= 0)
                    {
                        apex = t;
                    }
                }

                // The chute deploys only after the burn, while falling, once the capsule is below
                // ChuteBelow above the ground; the second clause of the test adds nothing to the
                // first.
                if (ChuteAt < 0 && t > Push + Thrust && v.y < 0)
                {
                    if (p.y - ground < ChuteBelow || apex >= 0 && t - apex > 0.8f && p.y - ground < ChuteBelow)
                    {
                        ChuteAt = t;
                    }
                }

                // Once the chute is out, forces are replaced by easing: vertical speed blends
                // toward -ChuteFall and horizontal speed decays, by a factor that grows with the
                // opening fraction.
                if (ChuteAt >= 0)
                {
                    chute = Mathf.Clamp01((t - ChuteAt) / ChuteOpen);
                    float k = 1f - Mathf.Exp(-0.032f * chute);
                    v.y = Mathf.Lerp(v.y, -ChuteFall, k);
                    float damp = Mathf.Exp(-0.016f * chute);
                    v.x *= damp;
                    v.z *= damp;
                    thrust = Vector3.zero;
                }

                v += thrust * Dt;
                p += v * Dt;
                t += Dt;
                // Ground contact is ignored during the push, so a launch at or below ground level
                // still lifts off. The landing sample is clamped to the ground height.
                if (p.y <= ground && t > Push)
                {
                    p.y = ground;
                    _pos.Add(p);
                    _chute.Add(chute);
                    break;
                }
                _pos.Add(p);
                _chute.Add(chute);
            }

            // A sample is taken every Dt, so the landing time is the index of the last sample
            // times Dt.
            LandAt = (_pos.Count - 1) * Dt;
        }

        /// <summary>Where the capsule is <paramref name="t"/> seconds after launch, and the
        /// chute's deployment fraction there.</summary>
        public Vector3 At(float t, out float chute)
        {
            if (t <= 0f)
            {
                chute = 0f;
                return _pos[0];
            }
            // Samples are Dt apart; the index is clamped so times past the end hold the landing
            // point.
            float f = t / Dt;
            int i = Mathf.Min((int)f, _pos.Count - 1);
            int j = Mathf.Min(i + 1, _pos.Count - 1);
            float k = Mathf.Clamp01(f - i);
            chute = Mathf.Lerp(_chute[i], _chute[j], k);
            return Vector3.Lerp(_pos[i], _pos[j], k);
        }

        public static bool Burning(float t)
        {
            // The engine glow starts 0.6 s into the push and ends with the thrust phase at 4.2 s.
            return t >= 0.6f && t < Push + Thrust;
        }
    }
}
