/*
 * Unit tests for PadRules, the helpers that turn a bitmask of pad keys into a wanted velocity and
 * a yaw rate. The tests cover acceleration toward those targets, braking, caps on climb and
 * descent, clamping of the speed knob, and aim rates.
 */
using UnityEngine;
using Xunit;

namespace StationShip.Tests
{
    public class PadRulesTests
    {
        /// <summary>
        /// Sets bit i for each key index. Repeated keys change nothing.
        /// </summary>
        private static int Keys(params int[] k)
        {
            int bits = 0;
            foreach (int i in k) bits |= 1 << i;
            return bits;
        }

        [Fact]
        public void PadKeys_FlyTheCraftAtTheKnobsSpeed_AndStopBrakesIt()
        {
            int bits = Keys(PadRules.N, PadRules.E);
            int step = PadRules.SpeedDefault;
            float top = PadRules.Top(48f, step);
            Assert.Equal(16f, top);
            Vector3 want = PadRules.Want(Vector3.forward, PadRules.Move(bits), top, 100f, step);
            Near.Is(new Vector3(1f, 0f, 1f).normalized * 16f, want);   // two keys together never pass the top speed

            Vector3 vel = Vector3.zero;
            float yawV = 0f;
            // From rest, one 0.02 s step adds Accel[step] × dt to the speed and 7 × dt to the yaw
            // rate. After 3000 steps (60 s) the velocity has settled on want.
            PadRules.Step(ref vel, ref yawV, want, PadRules.WantYaw(PadRules.Turn(Keys(PadRules.TR)), step), step, 0.02f);
            Assert.Equal(PadRules.Accel[step] * 0.02f, vel.magnitude, 4);
            Assert.Equal(7f * 0.02f, yawV, 4);
            for (int i = 0; i < 3000; i++) PadRules.Step(ref vel, ref yawV, want, 0f, step, 0.02f);
            Near.Is(want, vel, 0.01f);

            vel = new Vector3(40f, 0f, 0f);
            yawV = 25f;
            // Braking takes 8 off the speed and 20 off the yaw rate per second, so 4 s stops both
            // at zero without reversing.
            PadRules.Brake(ref vel, ref yawV, 1f);
            Near.Is(new Vector3(32f, 0f, 0f), vel);
            Assert.Equal(5f, yawV, 4);
            PadRules.Brake(ref vel, ref yawV, 4f);
            Near.Is(Vector3.zero, vel);
            Assert.Equal(0f, yawV);
        }

        [Fact]
        public void Want_CapsClimbAndDescent_AndAStraightUpNoseGivesNoSideways()
        {
            // At step 2, climb is held to 9.6 of the 16 top speed.
            Assert.Equal(9.6f, PadRules.Want(Vector3.forward, PadRules.Move(Keys(PadRules.Up)), 16f, 100f, 2).y, 4);
            Vector3 down = PadRules.Move(Keys(PadRules.Dn));
            // At 35 m, step 2: sqrt(2 * 4 * 0.8 * 5) = 5.66. At 30 m or lower, no descent.
            Assert.Equal(-Mathf.Sqrt(32f), PadRules.Want(Vector3.forward, down, 16f, 35f, 2).y, 4);
            Assert.Equal(0f, PadRules.Want(Vector3.forward, down, 16f, 20f, 2).y, 4);
            Near.Is(Vector3.zero, PadRules.Want(Vector3.up, PadRules.Move(Keys(PadRules.N)), 16f, 100f, 2));
        }

        [Fact]
        public void Keys_OppositesCancel_AndOnlyMovementKeysCount()
        {
            Near.Is(Vector3.zero, PadRules.Move(Keys(PadRules.N, PadRules.S, PadRules.W, PadRules.E, PadRules.Up, PadRules.Dn)));
            // Move does not normalize, so three keys give a length of sqrt(3). Want then caps it
            // at the top speed.
            Near.Is(new Vector3(-1f, -1f, -1f), PadRules.Move(Keys(PadRules.S, PadRules.W, PadRules.Dn)));
            Assert.Equal(-1f, PadRules.Turn(Keys(PadRules.TL)));
            Assert.Equal(0f, PadRules.Turn(Keys(PadRules.TL, PadRules.TR)));
            // The speed and Big keys are not movement, so Any ignores them.
            Assert.False(PadRules.Any(Keys(PadRules.SpM, PadRules.SpP, PadRules.Big)));
            Assert.True(PadRules.Any(Keys(PadRules.TR)));
        }

        [Fact]
        public void Knobs_ClampOutOfRangeSteps_AndShortAimTapsGoHalfSpeed()
        {
            // Steps outside the range clamp to the lowest and highest speeds.
            Assert.Equal(2f, PadRules.Top(48f, -3), 4);
            Assert.Equal(48f, PadRules.Top(48f, 9), 4);
            // A 0.2 s tap, shorter than AimFine, aims at half the 0.45 rate.
            Assert.Equal(0.225f, PadRules.AimRate(1, 0.2f), 4);
            Assert.Equal(0.45f, PadRules.AimRate(1, PadRules.AimFine), 4);
        }
    }
}
