using System.Collections.Generic;
using UnityEngine;

namespace StationShip;

// The pod's flight, worked out in advance in steps of Dt: a gentle push out, a burn that climbs
// and carries it further out, a fall held back by drag, and the chute, which opens once the pod
// is falling below ChuteBelow and slows it towards ChuteFall over ChuteOpen seconds.
public sealed class PodPath
{
    /// <summary>
    /// One sample is stored per step, so LandAt is (samples - 1) * Dt.
    /// </summary>
    public const float Dt = 0.02f;
    public const float Push = 1.2f; // seconds of the push out
    public const float Thrust = 3f; // seconds of the burn after it
    public const float ChuteBelow = 150f; // metres above the ground
    public const float ChuteOpen = 1.2f;
    public const float ChuteFall = 6f;
    /// <summary>
    /// Caps the run at 12,000 steps. A pod that has not landed by then simply ends where it is.
    /// </summary>
    public const float Longest = 240f;

    const float G = 9.81f;
    const float PushAccel = 2f;
    const float OutAccel = 4f;
    const float UpAccel = 13f;
    const float FreeFall = 45f; // the falling speed the drag settles at

    public readonly Vector3 Start;
    public readonly Vector3 Velocity;
    public readonly Vector3 Out;
    public readonly float Yaw;
    public readonly float Ground;

    public float LandAt { get; private set; }
    public Vector3 LandPos => _pos[_pos.Count - 1];
    public float ChuteAt { get; private set; } = -1f;

    readonly List<Vector3> _pos = new();
    readonly List<float> _chute = new();

    public PodPath(Vector3 start, float yaw, Vector3 velocity, Vector3 outward, float ground)
    {
        Start = start;
        Yaw = yaw;
        Velocity = velocity;
        Ground = ground;
        outward.y = 0f;
        // Only the level direction counts. A nearly vertical or zero vector falls back to left.
        Out = outward.sqrMagnitude > 0.0001f ? outward.normalized : Vector3.left;

        Vector3 pos = start, vel = velocity;
        float t = 0f, open = 0f, apex = -1f;
        _pos.Add(pos);
        _chute.Add(0f);

        while (t < Longest)
        {
            Vector3 acc;
            if (t < Push) acc = Out * PushAccel;
            else if (t < Push + Thrust) acc = Out * OutAccel + Vector3.up * (UpAccel - G);
            else
            {
                acc = Vector3.down * G;
                // Drag grows with falling speed. At -45 m/s it adds (9.81/45)*45 = 9.81 and
                // cancels gravity.
                if (vel.y < 0f) acc.y -= G / FreeFall * vel.y;
                if (apex < 0f && vel.y <= 0f) apex = t;
            }

            // Opens only after the burn, while falling, and less than 150 m above the ground.
            if (ChuteAt < 0f && t > Push + Thrust && vel.y < 0f && pos.y - ground < ChuteBelow)
                ChuteAt = t;

            if (ChuteAt >= 0f)
            {
                // open is 0 on the step the chute opens and reaches 1 after 1.2 s.
                open = Mathf.Clamp01((t - ChuteAt) / ChuteOpen);
                // At full open each 0.02 s step closes about 3.1% of the gap to -6 m/s and keeps
                // about 98.4% of the sideways speed. Gravity and drag are then ignored.
                float toFall = 1f - Mathf.Exp(-0.032f * open);
                vel.y = Mathf.Lerp(vel.y, -ChuteFall, toFall);
                float keep = Mathf.Exp(-0.016f * open);
                vel.x *= keep;
                vel.z *= keep;
                acc = Vector3.zero;
            }

            vel += acc * Dt;
            pos += vel * Dt;
            t += Dt;

            // The push is excluded, so a start at or below ground level cannot count as a landing.
            bool landed = pos.y <= ground && t - Dt >= Push;
            if (landed) pos.y = ground;
            _pos.Add(pos);
            _chute.Add(open);
            if (landed) break;
        }
        LandAt = (_pos.Count - 1) * Dt;
    }

    // Where the pod is t seconds in, and how far its chute is open (0..1)
    public Vector3 At(float t, out float chute)
    {
        if (t <= 0f)
        {
            chute = 0f;
            return _pos[0];
        }
        // Linear blend between samples, clamped to the landing point past the end. For example, t
        // = 0.05 gives step 2.5, halfway between samples 2 and 3.
        float step = t / Dt;
        int i = Mathf.Min((int)step, _pos.Count - 1);
        int next = Mathf.Min(i + 1, _pos.Count - 1);
        float u = Mathf.Clamp01(step - i);
        chute = Mathf.Lerp(_chute[i], _chute[next], u);
        return Vector3.Lerp(_pos[i], _pos[next], u);
    }

    /// <summary>
    /// Starts halfway through the push, so it runs from 0.6 s to 4.2 s.
    /// </summary>
    public static bool Burning(float t) => t >= Push / 2f && t < Push + Thrust;
}
