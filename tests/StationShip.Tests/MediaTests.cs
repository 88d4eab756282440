/*
 * Unit tests for the pure helpers behind the ship's media: MusicTiming's lift timing, volume
 * steps, mixing and envelope levels, and MovieState's play, pause, scrub, jump, screen and label
 * logic. No host is needed. Each test passes explicit clock times in seconds, so every expected
 * number can be traced by hand from the arguments.
 */
using System.Collections.Generic;
using Xunit;

namespace StationShip.Tests
{
    public class MusicTimingTests
    {
        [Fact]
        public void Track_LandsItsDropOnTheLift_OrRunsOnWithoutOne()
        {
            // The crane is at 200 of 240 going 2 a second, then a 10 s countdown: the lift is 30 s off.
            float toLift = MusicTiming.ToLift(200f, 2f, 10f);
            Assert.Equal(30f, toLift, 4);
            // With the lift 30 s away, 80 becomes 50, which is 80 minus 30. A negative
            // time-to-lift instead gives 85, which is 80 plus the 5.
            Assert.Equal(50f, MusicTiming.Pos(80f, toLift, 5f), 4);
            Assert.Equal(85f, MusicTiming.Pos(80f, -1f, 5f), 4);
        }

        [Fact]
        public void Volume_StepsOnWholeTens_AndMixesEverything()
        {
            // Steps move by VolStep and stop at the ends: 3 going down floors at 0, and 100 going
            // up stays at 100.
            Assert.Equal(60f, MusicTiming.Step(50f, 1));
            Assert.Equal(0f, MusicTiming.Step(3f, -1));
            Assert.Equal(100f, MusicTiming.Step(100f, 1));
            // From an off-grid value, a step up must land on a multiple of VolStep above the start
            // rather than just adding one step.
            float off = MusicTiming.Step(47.3f, 1);
            Assert.True(off > 47.3f && off % MusicTiming.VolStep == 0f, $"{off}");
            // The expected 0.12 fixes what everyone-volume 50, own volume 80, a 0.5 factor and
            // Duck give together.
            Assert.Equal(0.12f, MusicTiming.Mix(50f, 80f, 0.5f, MusicTiming.Duck), 4);
        }

        [Fact]
        public void Level_ReadsTwentyCharactersASecond_ClampedToTheEnvelope()
        {
            // Each character reads as its offset from '0' over 63, so this envelope is 0, then a
            // full 1, then 5/63.
            string env = "0" + (char)('0' + 63) + "5";
            // At 20 characters a second, 0.04 s still reads index 0 and 0.05 s reads index 1.
            Assert.Equal(0f, MusicTiming.Level(env, 0.04f));
            Assert.Equal(1f, MusicTiming.Level(env, 0.05f), 4);
            Assert.Equal(5f / 63f, MusicTiming.Level(env, 99f), 4);   // past the end: the last one
            Assert.Equal(0f, MusicTiming.Level(env, -3f));            // before the start: the first one
            Assert.Equal(0f, MusicTiming.Level("", 1f));
        }
    }

    public class MovieStateTests
    {
        [Fact]
        public void Movie_Plays_Pauses_Resumes_AndEnds()
        {
            var m = new MovieState();
            m.Select(10f, "film");
            Assert.True(m.Playing);
            Assert.Equal(5f, m.Now(15f, 100f), 4);
            m.Toggle(20f, 100f);
            Assert.False(m.Playing);
            // Pausing at 20 s freezes the position at 10. Resuming at 60 runs on from 10, so 65 s
            // reads 15.
            Assert.Equal(10f, m.Now(60f, 100f), 4);
            m.Toggle(60f, 100f);
            Assert.Equal(15f, m.Now(65f, 100f), 4);

            // Running from 15 at 65 s, 140 s gives 90, short of the 100 s length, and 160 s gives
            // 110, past it. Now clamps to the length.
            Assert.False(m.AtEnd(140f, 100f));
            Assert.True(m.AtEnd(160f, 100f));
            Assert.Equal(100f, m.Now(500f, 100f));
            m.Ended(100f);
            Assert.False(m.Playing);
            m.Toggle(200f, 100f);                                  // at the end, play starts over
            Assert.True(m.Playing);
            Assert.Equal(0f, m.Now(200f, 100f));
        }

        [Fact]
        public void Scrub_MovesEvenWhenPaused_AtMostEightTimes_AndNeverBeforeZero()
        {
            var m = new MovieState();
            m.Select(0f, "film");
            m.Toggle(10f, 100f);
            // Paused at 10, a requested rate of 20 is held to 8, so a second later the position is
            // 18. Scrubbing back at 8 a second gives 2 at 13 s and stops at 0 by 20 s.
            m.SetScrub(10f, 20f, 100f);
            Assert.Equal(18f, m.Now(11f, 100f), 4);
            m.SetScrub(11f, -8f, 100f);
            Assert.Equal(2f, m.Now(13f, 100f), 4);
            Assert.Equal(0f, m.Now(20f, 100f));
            Assert.False(m.AtEnd(20f, 100f));                    // rewinding never counts as the end
            m.SetScrub(20f, 0f, 100f);
            Assert.Equal(0f, m.Now(30f, 100f));                  // back to paused, at the floor

            // ScrubRate turns hold time into a rate: nothing at 0.44 s, 2 at a tap's length, and
            // the cap of 8 at 3 s.
            Assert.Equal(0f, MovieState.ScrubRate(0.44f));
            Assert.Equal(2f, MovieState.ScrubRate(MovieState.TapSecs));
            Assert.Equal(8f, MovieState.ScrubRate(3f));
        }

        [Fact]
        public void JumpAndSeek_StopAtTheEnds_AndOnlyAtZeroWhenTheLengthIsUnknown()
        {
            var m = new MovieState();
            m.Select(0f, "film");
            // At 10 s the film is 10 s in, so one jump lands on 40, and three jumps back clamp at
            // 0. A seek past a 100 s length clamps to 100, but with length 0 the seek is kept and
            // the clock runs on.
            m.Jump(10f, MovieState.JumpSecs, 100f);
            Assert.Equal(40f, m.Pos, 4);
            m.Jump(10f, -MovieState.JumpSecs * 3f, 100f);
            Assert.Equal(0f, m.Pos);
            m.Seek(10f, 250f, 100f);
            Assert.Equal(100f, m.Pos);
            m.Seek(10f, 250f, 0f);
            Assert.Equal(250f, m.Pos);
            Assert.Equal(255f, m.Now(15f), 4);
        }

        [Fact]
        public void Screen_OffStopsTheClock_AndANewPickTurnsItOn()
        {
            var m = new MovieState();
            m.Select(0f, "film");
            m.ScreenToggle(10f, 100f);
            Assert.False(m.ScreenOn);
            Assert.False(m.Playing);
            Assert.Equal(10f, m.Now(50f, 100f), 4);
            m.Select(50f, "other");
            Assert.True(m.ScreenOn);
            Assert.True(m.Playing);
            Assert.Equal(0f, m.Now(50f, 100f));
            m.Select(60f, null);                                // nothing picked: nothing plays, even on a toggle
            m.Toggle(61f, 100f);
            Assert.False(m.Playing);
        }

        [Fact]
        public void Labels_ShowMinutesOrHours_AndStepWrapsBothWays()
        {
            // 2483.9 s is 41 min 23 s with the fraction dropped. Past an hour the minutes take two
            // digits, and negative times show as 0:00.
            Assert.Equal("41:23", MovieState.Clock(2483.9f));
            Assert.Equal("1:02:07", MovieState.Clock(3727f));
            Assert.Equal("0:00", MovieState.Clock(-5f));
            var list = new List<string> { "Alpha", "Beta", "Gamma" };
            // Names match without regard to case. An unknown name goes to the first item stepping
            // forward and to the last stepping back, and an empty list gives an empty string.
            Assert.Equal("Beta", MovieState.Step(list, "alpha", 1));
            Assert.Equal("Gamma", MovieState.Step(list, "Alpha", -1));
            Assert.Equal("Alpha", MovieState.Step(list, "none", 1));
            Assert.Equal("Gamma", MovieState.Step(list, "none", -1));
            Assert.Equal("", MovieState.Step(new List<string>(), "Alpha", 1));
        }
    }
}
