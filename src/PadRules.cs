using UnityEngine;

namespace StationShip
{
    /// <summary>
    /// The flying pad's rules, on their own so they can be tested.
    /// The labels are the game's own press words.
    /// </summary>
    public static class PadRules
    {
        public static readonly string[] Keys = { "N", "S", "W", "E", "UP", "DN", "TL", "TR", "SPM", "SPP", "BIG" };   // same order as the indexes below
        public const string FlyIcons = "udlrUDab-+s";   // one icon per key, in flight
        public const string AimIcons = "udlr+-* -+o";
        public const int N = 0, S = 1, W = 2, E = 3, Up = 4, Dn = 5, TL = 6, TR = 7, SpM = 8, SpP = 9, Big = 10;   // indexes into Keys and FlyWords
        public static readonly string[][] FlyWords = {   // the dpad's words in flight
            new[] { "FORWARD" }, new[] { "BACK" }, new[] { "LEFT" }, new[] { "RIGHT" }, new[] { "UP" }, new[] { "DOWN" },
            new[] { "TURN", "LEFT" }, new[] { "TURN", "RIGHT" }, new[] { "SPEED -" }, new[] { "SPEED +" }, new[] { "STOP / HOVER" } };
        public static readonly string[][] AimWords = {   // transmit mode: the same dpad, pointed at the plane instead of the ship
            new[] { "AIM UP" }, new[] { "AIM DOWN" }, new[] { "AIM LEFT" }, new[] { "AIM RIGHT" }, new[] { "ZOOM +" }, new[] { "ZOOM -" },
            new[] { "LIGHT" }, new[] { "" }, new[] { "AIM", "SPEED -" }, new[] { "AIM", "SPEED +" }, new[] { "LOCK TARGET" } };
        public static readonly string[] AimNames = { "SLOW", "MEDIUM", "FAST" };
        public static readonly float[] AimK = { 0.18f, 0.45f, 1f };
        public const int AimDefault = 1;                 // medium
        public const float AimFine = 0.4f;               // held shorter than this and the rate is half
        /// <summary>
        /// Example: MEDIUM held 0.2 s gives 0.45 × 0.5 = 0.225. Once held 0.4 s or longer, it gives
        /// the full 0.45. Steps outside 0..2 clamp.
        /// </summary>
        public static float AimRate(int step, float heldFor) => AimK[Mathf.Clamp(step, 0, 2)] * (heldFor < AimFine ? 0.5f : 1f);
        public static readonly string[] SpeedNames = { "VERY SLOW", "SLOW", "MEDIUM", "FAST", "VERY FAST" };
        public static readonly string[] SpeedShort = { "V SLOW", "SLOW", "MEDIUM", "FAST", "V FAST" };   // what fits in the corner
        /// <summary>
        /// Example: with a max speed of 48, the steps give 2, 4, 16, 32 and 48.
        /// </summary>
        public static readonly float[] SpeedK = { 1f / 24f, 1f / 12f, 1f / 3f, 2f / 3f, 1f };  // VERY SLOW is max speed / 24 - slow enough that there is no rush
        public const int SpeedDefault = 2;              // medium
        public const float BrakeAccel = 8f;              // what STOP pushes along, against whatever the vessel still has
        public const float BrakeTurn = 20f;

        /// <summary>
        /// Out-of-range steps clamp to VERY SLOW or VERY FAST instead of throwing.
        /// </summary>
        public static float Top(float maxSpeed, int step) => maxSpeed * SpeedK[Mathf.Clamp(step, 0, 4)];

        // What the gear says about how hard the craft pushes to reach its top speed.
        public static readonly float[] Accel = { 1.5f, 2.5f, 4f, 4.5f, 5f };

        public static Vector3 Want(Vector3 forward, Vector3 move, float top, float alt, int step)
        {
            // When the craft points straight up or down, the projection is zero. Unity's
            // normalized then returns zero, so the stick gives no horizontal motion.
            Vector3 f = Vector3.ProjectOnPlane(forward, Vector3.up).normalized;   // level
            Vector3 s = Vector3.Cross(Vector3.up, f);                             // to the right
            // Without the clamp, two keys held together would read length 1.41 and exceed the top
            // speed.
            Vector2 stick = Vector2.ClampMagnitude(new Vector2(move.x, move.z), 1f);   // the stick can read past 1 off axis
            Vector3 horiz = (f * stick.y + s * stick.x) * top;                    // the stick gives direction; the speed knob gives how fast
            // Climb and descent are capped at 0.6 of the speed step. Example: top 16 gives at most
            // 9.6.
            float down = move.y * top * 0.6f;                                     // and vertical, against the same cap
            // The cap follows v² = 2ad, with 80% of the gear's push and the height above 30 m.
            // Example: step 2, altitude 80 gives √(2·4·0.8·50) ≈ 17.9. At 30 m or lower, the craft
            // cannot descend at all.
            if (down < 0f) down = Mathf.Max(down, -Mathf.Sqrt(2f * Accel[Mathf.Clamp(step, 0, 4)] * 0.8f * Mathf.Max(0f, alt - 30f)));   // never faster down than the craft can stop before 30m
            return horiz + Vector3.up * down;
        }

        public static void Step(ref Vector3 vel, ref float yawV, Vector3 want, float wantYaw, int step, float dt)
        {
            // Each frame closes part of the gap to the wanted velocity, about 2.8% at 0.02 s. The
            // change is capped at the gear's push times dt, so large gaps close at a steady rate.
            vel += Vector3.ClampMagnitude((want - vel) * (1f - Mathf.Exp(-dt * 1.4f)), Accel[Mathf.Clamp(step, 0, 4)] * dt);
            // The turn rate eases toward its target in the same way, but changes by at most 7 per
            // second each second.
            yawV += Mathf.Clamp((wantYaw - yawV) * (1f - Mathf.Exp(-dt * 2f)), -7f * dt, 7f * dt);
        }

        public static void Brake(ref Vector3 vel, ref float yawV, float dt)
        {
            // Stopping ignores the gear and always sheds 8 per second. A vessel going 40 takes
            // five seconds to stop.
            vel = Vector3.MoveTowards(vel, Vector3.zero, BrakeAccel * dt);
            yawV = Mathf.MoveTowards(yawV, 0f, BrakeTurn * dt);
        }

        /// <summary>
        /// Turning is half speed at rest and full speed at the top step. Example: VERY SLOW gives
        /// 14 × 0.521 ≈ 7.3, and VERY FAST gives 14.
        /// </summary>
        public static float WantYaw(float turn, int step) => turn * 14f * (0.5f + 0.5f * SpeedK[Mathf.Clamp(step, 0, 4)]);

        /// <summary>
        /// The bits follow the key indexes. E minus W gives x, UP minus DN gives y, and N minus S
        /// gives z. Opposite keys held together cancel to 0.
        /// </summary>
        public static Vector3 Move(int bits) => new Vector3(B(bits, E) - B(bits, W), B(bits, Up) - B(bits, Dn), B(bits, N) - B(bits, S));
        public static float Turn(int bits) => B(bits, TR) - B(bits, TL);
        /// <summary>
        /// Only bits 0..7 count as movement, so the speed and STOP keys (bits 8..10) do not.
        /// </summary>
        public static bool Any(int bits) => (bits & 0xFF) != 0;

        private static float B(int bits, int k) => (bits & (1 << k)) != 0 ? 1f : 0f;
    }
}
