/*
 * Checks two helpers purely by their outputs: SpeakerLight.At, the colour a speaker light shows
 * for a mode and its inputs, and TouchRule, which decides whether a knob or button answers a hand.
 * Colours are compared channel by channel within a tolerance, and alpha is ignored.
 */
using UnityEngine;
using Xunit;

namespace StationShip.Tests
{
    public class BoothTests
    {
        private static void Same(Color want, Color got, float tol = 1e-3f)
        {
            Assert.True(Mathf.Abs(want.r - got.r) <= tol && Mathf.Abs(want.g - got.g) <= tol && Mathf.Abs(want.b - got.b) <= tol,
                $"expected {want}, got {got}");
        }

        /// <summary>
        /// The largest channel, so a scaled colour compares as one number.
        /// </summary>
        private static float Bright(Color c) => Mathf.Max(c.r, Mathf.Max(c.g, c.b));

        [Fact]
        public void Lights_ShowTheChosenMode()
        {
            Same(Color.black, SpeakerLight.At(3, 0, 5f, 1f, 1f, 0));
            Same(new Color(1.1f, 0.935f, 0.055f), SpeakerLight.At(2, 0, 5f, 1f, 0f, 2));      // YELLOW, a little over
            Same(Color.white * 1.1f, SpeakerLight.At(2, 0, 5f, 1f, 0f, 99));                  // past the table: its last
            Same(new Color(1.1f, 0f, 0f), SpeakerLight.At(1, 4, 0f, 0f, 0f, 0));               // halfway round the rim: red
            // Step Steps gives the same colour as step 0: the rim index wraps round.
            Same(SpeakerLight.At(1, 0, 0f, 0f, 0f, 0), SpeakerLight.At(1, SpeakerLight.Steps, 0f, 0f, 0f, 0));
            Same(SpeakerLight.At(1, 0, 0f, 0f, 0f, 0), SpeakerLight.At(1, 0, -0.01f, 0f, 0f, 0), 0.05f);   // no jump at the wrap
        }

        [Fact]
        public void Pulse_GetsBrighterWithTheMusic_AndFlashesWhite()
        {
            Assert.Equal(0.3f, Bright(SpeakerLight.At(0, 2, 1f, 0f, 0f, 0)), 3);
            Assert.Equal(0.55f, Bright(SpeakerLight.At(0, 2, 1f, 0.5f, 0f, 0)), 3);
            Same(Color.white * 2.5f, SpeakerLight.At(0, 2, 1f, 0.3f, 1f, 0));
            Same(SpeakerLight.At(1, 3, 7f, 0f, 0f, 0) * (0.3f / 1.1f), SpeakerLight.At(0, 3, 7f, -1f, 0f, 0));   // not analysed: a dim rainbow
            Same(SpeakerLight.At(0, 3, 7f, 0.8f, 0.2f, 0), SpeakerLight.At(9, 3, 7f, 0.8f, 0.2f, 0));           // unknown modes pulse
        }

        [Fact]
        public void Controls_AnswerANearHandOnlyWhileStill_KnobsAlsoInHand()
        {
            Assert.True(TouchRule.Knob(true, true, 5f));
            Assert.True(TouchRule.Knob(false, false, 0.29f));
            // A distance of exactly KnobReach is already out of reach, and the same holds for
            // HandReach below.
            Assert.False(TouchRule.Knob(false, false, TouchRule.KnobReach));
            Assert.False(TouchRule.Knob(false, true, 0.1f));
            Assert.True(TouchRule.Button(0.2f, false, true, false));
            Assert.True(TouchRule.Button(0.2f, true, false, false));
            Assert.False(TouchRule.Button(0.2f, false, false, false));
            // Even close by with the first two flags set, a true last argument refuses the press.
            Assert.False(TouchRule.Button(0.2f, true, true, true));
            Assert.False(TouchRule.Button(TouchRule.HandReach, true, true, false));
        }
    }
}
