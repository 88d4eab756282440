/*
 * Unit tests for three path helpers. PodPath is a pod's push, burn, chute and landing; ReturnPath
 * is a shuttle's wait, flight to a stand-off point and ease into its dock; BoltPath is a jagged
 * bolt and its fork. The paths are sampled by time, and the tests check end points, phase
 * boundaries and caps.
 */
using System;
using UnityEngine;
using Xunit;

namespace StationShip.Tests
{
    public class PodPathTests
    {
        [Fact]
        public void Pod_BurnsOut_FallsUnderItsChute_AndLands()
        {
            var start = new Vector3(0f, 300f, 0f);
            var p = new PodPath(start, 0f, Vector3.zero, new Vector3(2f, 7f, 0f), 0f);
            // The out vector's vertical part is dropped before it is normalized.
            Near.Is(Vector3.right, p.Out);                          // only the level direction counts
            Assert.Equal(0f, p.LandPos.y);
            Assert.True(p.LandPos.x > 10f && Mathf.Abs(p.LandPos.z) < 1e-3f, $"landed at {p.LandPos}");
            // Landing comes at least 5 s after the push and thrust, and before the path's longest
            // time.
            Assert.InRange(p.LandAt, PodPath.Push + PodPath.Thrust + 5f, PodPath.Longest - 1f);

            // The chute opens after the burn, once the pod has fallen to just under ChuteBelow,
            // and it is fully open ChuteOpen seconds later.
            Assert.True(p.ChuteAt > PodPath.Push + PodPath.Thrust);
            Assert.InRange(p.At(p.ChuteAt, out float chute).y, PodPath.ChuteBelow - 1f, PodPath.ChuteBelow);
            Assert.Equal(0f, chute);
            p.At(p.ChuteAt + PodPath.ChuteOpen + 0.1f, out chute);
            Assert.Equal(1f, chute, 3);
            var low = new PodPath(new Vector3(0f, 100f, 0f), 0f, Vector3.zero, Vector3.right, 0f);
            Assert.True(low.ChuteAt > PodPath.Push + PodPath.Thrust + 0.5f);   // under 150 m it still waits for the fall
            // Speed is taken from two positions 0.02 s apart, just before touchdown.
            float fall = (p.At(p.LandAt - 0.04f, out _).y - p.At(p.LandAt - 0.02f, out _).y) / 0.02f;
            Assert.Equal(PodPath.ChuteFall, fall, 1);              // it comes down at the chute's speed

            // Times before 0 give the start, and times after landing give the landing point.
            Near.Is(start, p.At(-1f, out _));
            Near.Is(p.LandPos, p.At(p.LandAt + 50f, out _));
            // Burning holds at half the push, but not at 0.59 s or 4.21 s.
            Assert.True(PodPath.Burning(PodPath.Push / 2f) && !PodPath.Burning(0.59f) && !PodPath.Burning(4.21f));
        }

        [Fact]
        public void PodStartingOnTheGround_DoesNotLandDuringThePush()
        {
            // With a zero out vector, Out comes back as Vector3.left for these arguments. Starting
            // 2 m up, the pod must not touch down before the burn ends.
            var p = new PodPath(new Vector3(5f, 2f, 5f), 0f, Vector3.zero, Vector3.zero, 2f);
            Near.Is(Vector3.left, p.Out);
            Assert.True(p.LandAt > PodPath.Push + PodPath.Thrust, $"landed at {p.LandAt}");
            Assert.True(p.ChuteAt > 0f);                            // it never got 150 m up, so the chute opens on the way down
        }
    }

    public class ReturnPathTests
    {
        private static readonly Vector3 Start = new Vector3(0f, 10f, 0f);   // 164 m from the stand-off point
        private static readonly Vector3 Dock = new Vector3(160f, 0f, 0f);
        private static readonly Vector3 Outward = new Vector3(1f, 0f, 0f);

        [Fact]
        public void Shuttle_Waits_FliesToTheStandOff_AndEasesIntoTheDock()
        {
            // The shuttle waits until Close, flies for Fly seconds to a point StandOff beyond the
            // dock along Outward, then eases in until Total.
            var r = new ReturnPath(Start, 20f, Dock, Outward);
            Vector3 standOff = Dock + Outward * ReturnPath.StandOff;
            Assert.Equal(ReturnPath.FlyTime(Start, standOff), r.Fly);

            // At is given the dock's position, yaw and outward on every call. Before Close the
            // shuttle stays put with its own yaw of 20.
            Near.Is(Start, r.At(ReturnPath.Close - 0.01f, Dock, 90f, Outward, out float yaw, out bool burning));
            Assert.Equal(20f, yaw);
            Assert.False(burning);

            Vector3 mid = r.At(ReturnPath.Close + r.Fly / 2f, Dock, 90f, Outward, out _, out burning);
            Assert.True(burning);
            Assert.True(mid.y > Start.y + 8f, $"mid {mid}");     // it climbs on the way

            // By the stand-off point it has turned to the dock's yaw of 90.
            Near.Is(standOff, r.At(ReturnPath.Close + r.Fly - 0.001f, Dock, 90f, Outward, out yaw, out _), 0.01f);
            Assert.Equal(90f, yaw, 1);

            Near.Is(Dock, r.At(r.Total, Dock, 90f, Outward, out yaw, out burning));
            Assert.Equal(90f, yaw);
            Assert.False(burning);                                  // the engines cut before the end
            // Fly time has a floor of 7 s for no distance and a cap of 45 s for a long one.
            Assert.Equal(7f, ReturnPath.FlyTime(Start, Start));
            Assert.Equal(45f, ReturnPath.FlyTime(Start, Dock * 10f));
        }
    }

    public class BoltPathTests
    {
        /// <summary>
        /// A random source that always returns v, so the jitter is fixed.
        /// </summary>
        private static Func<float> Always(float v) => () => v;

        [Fact]
        public void Jag_RunsEndToEnd_WithTheJitterCappedInTheMiddle()
        {
            var a = new Vector3(1f, 1f, 1f);
            var b = a + new Vector3(4f, 0f, 0f);
            // Eight segments give nine points, with both ends exact.
            Vector3[] p = BoltPath.Jag(a, b, 8, Always(0f), 0.16f, 0.35f);
            Assert.Equal(9, p.Length);
            Near.Is(a, p[0]);
            Near.Is(b, p[8], 1e-5f);
            // rnd 0 pushes both sideways axes by -1 x the envelope: sqrt(2) x 0.35 at the middle.
            Assert.Equal(Mathf.Sqrt(2f) * 0.35f, Vector3.Distance(p[4], (a + b) / 2f), 4);

            // A 1 m bolt jags by the smaller 0.16 in the middle, where the 4 m bolt jags by 0.35.
            Vector3[] shortOne = BoltPath.Jag(a, a + new Vector3(1f, 0f, 0f), 8, Always(0f), 0.16f, 0.35f);
            Assert.Equal(Mathf.Sqrt(2f) * 0.16f, Vector3.Distance(shortOne[4], a + new Vector3(0.5f, 0f, 0f)), 4);

            Vector3[] upright = BoltPath.Jag(a, a + Vector3.up * 3f, 8, Always(0f), 0.16f, 0.35f);
            Assert.Equal(Mathf.Sqrt(2f) * 0.35f, Vector3.Distance(upright[4], a + Vector3.up * 1.5f), 4);   // a vertical bolt jags too
            // A zero-length bolt keeps every point at its start, whatever the random value.
            foreach (Vector3 q in BoltPath.Jag(a, a, 4, Always(0.9f), 0.16f, 0.35f))
                Near.Is(a, q);
        }

        [Fact]
        public void ForkAt_BranchesFromAnInnerPoint_ShortAndBounded()
        {
            Vector3[] pts = BoltPath.Jag(Vector3.zero, new Vector3(8f, 0f, 0f), 8, Always(0.5f), 0.16f, 0.35f);
            // Random 0 forks from the first inner point with length 0.3. Random near 1 forks from
            // the third-last point with length near 1.
            BoltPath.ForkAt(pts, Always(0f), out Vector3 from, out Vector3 to);
            Near.Is(pts[1], from);
            Assert.Equal(0.3f, Vector3.Distance(from, to), 4);
            BoltPath.ForkAt(pts, Always(0.999f), out from, out to);
            Near.Is(pts[pts.Length - 3], from);
            Assert.InRange(Vector3.Distance(from, to), 0.99f, 1f);
        }
    }
}
