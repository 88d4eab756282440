/*
 * Unit tests for ShipSim, the flight model, and ShipSpace, the spawn-room and overlap rules, run
 * without the host. The ShipSim tests step through Fly, which advances 0.02 s at a time while a
 * condition holds, tracks the largest acceleration and collects the phase each arrival came from.
 * Fly fails past 300 simulated seconds, so a phase that never ends cannot hang the run. The
 * ShipSpace tests build ship footprints with Ship and check Decide, Overlap, Jammed, Movers and
 * GlideStep on small layouts with worked distances.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Xunit;

namespace StationShip.Tests
{
    internal static class Near
    {
        /// <summary>
        /// Passes when the points are within tol metres, 1 mm by default, and prints both with four
        /// decimals.
        /// </summary>
        public static void Is(Vector3 want, Vector3 got, float tol = 1e-3f) =>
            Assert.True(Vector3.Distance(want, got) <= tol, $"expected {want.ToString("F4")}, got {got.ToString("F4")}");
    }

    public class ShipSimTests
    {
        /// <summary>
        /// The pad sits off the origin, so a sim that ignored its home would show up in the
        /// position checks.
        /// </summary>
        private static readonly Vector3 Home = new Vector3(10f, 2f, -5f);

        // Steps while `going` holds; gives the seconds, the largest acceleration and each arrival.
        private static float Fly(ShipSim s, Func<bool> going, out float peak, List<ShipPhase> arrivals = null)
        {
            float t = 0f;
            peak = 0f;
            while (going())
            {
                // Fixed 0.02 s steps make the returned time a multiple of 0.02.
                s.Step(0.02f);
                t += 0.02f;
                peak = Mathf.Max(peak, s.Accel.magnitude);
                // Arrived is read after every step, so each arrival is caught even when several
                // phases pass in one run.
                if (s.Arrived) arrivals?.Add(s.ArrivedFrom);
                // The 300 s cap turns a ship stuck in a phase into a failure that names that
                // phase.
                Assert.True(t < 300f, $"still {s.Phase}");
            }
            return t;
        }

        /// <summary>
        /// Runs until the named phase is reached and throws the acceleration peak away.
        /// </summary>
        private static float Until(ShipSim s, ShipPhase phase, List<ShipPhase> arrivals = null) => Fly(s, () => s.Phase != phase, out _, arrivals);

        [Fact]
        public void Launch_ClimbsToItsHeight_Holds_AndLandsBack()
        {
            var s = new ShipSim();
            s.Reset(Home);
            Assert.True(s.Launch(ShipSim.DefaultHeight));
            // A second Launch during the climb is refused.
            Assert.False(s.Launch(ShipSim.DefaultHeight));
            // The climb takes ClimbSeconds within 0.05 s, about two steps either way.
            Assert.InRange(Until(s, ShipPhase.Hold), ShipSim.ClimbSeconds - 0.05f, ShipSim.ClimbSeconds + 0.05f);
            Assert.True(s.Arrived);
            Assert.Equal(ShipPhase.Climb, s.ArrivedFrom);
            Assert.Equal(ShipSim.DefaultHeight, s.Height, 3);

            // One long step in Hold clears Arrived and leaves the ship at home plus the height.
            s.Step(5f);
            Assert.False(s.Arrived);
            Near.Is(Home + Vector3.up * ShipSim.DefaultHeight, s.Pos);

            Assert.True(s.Land());
            Assert.Equal(ShipPhase.Descend, s.Phase);
            // The descent is timed the same as the climb.
            Assert.InRange(Until(s, ShipPhase.Parked), ShipSim.ClimbSeconds - 0.05f, ShipSim.ClimbSeconds + 0.05f);
            Near.Is(Home, s.Pos);
            // Land while already parked is refused.
            Assert.False(s.Land());
        }

        [Fact]
        public void TallClimb_TakesLonger_ToStayUnderTheAccelerationLimit()
        {
            var s = new ShipSim();
            s.Reset(Home);
            // A 2000 m climb cannot fit in ClimbSeconds under AccelLimit, so it is stretched by
            // more than 5 s while the peak stays within the limit.
            s.Launch(2000f);
            float up = Fly(s, () => s.Phase != ShipPhase.Hold, out float peak);
            Assert.True(up > ShipSim.ClimbSeconds + 5f, $"took {up}");
            Assert.True(peak <= ShipSim.AccelLimit, $"peak {peak}");
        }

        [Fact]
        public void LandDuringClimb_BrakesFirst_ThenComesDown_UnlessStopped()
        {
            var s = new ShipSim();
            s.Reset(Home);
            s.Launch(100f);
            // Ten seconds into a 100 m climb the ship is still moving, so Land starts with a
            // brake.
            s.Step(10f);
            Assert.True(s.Land());
            Assert.Equal(ShipPhase.Brake, s.Phase);
            var arrivals = new List<ShipPhase>();
            Fly(s, () => s.Phase == ShipPhase.Brake, out float peak, arrivals);
            // Braking stays within 2 % of BrakeAccel.
            Assert.True(peak <= ShipSim.BrakeAccel * 1.02f, $"brake peak {peak}");
            Assert.Equal(ShipPhase.Descend, s.Phase);         // the landing goes on by itself
            Until(s, ShipPhase.Parked, arrivals);
            // The brake ends without an arrival of its own, so Descend is the only one recorded.
            Assert.Equal(new[] { ShipPhase.Descend }, arrivals);
            Near.Is(Home, s.Pos);

            // Second run: Stop half a second into the brake cancels the pending landing, and the
            // ship reaches Hold and stays there for 20 s.
            s.Launch(100f);
            s.Step(10f);
            s.Land();
            s.Step(0.5f);
            Assert.True(s.Stop());                            // stopping in the brake drops the landing
            Until(s, ShipPhase.Hold);
            s.Step(20f);
            Assert.Equal(ShipPhase.Hold, s.Phase);
            Assert.False(s.Stop());
        }

        [Fact]
        public void LandAwayFromThePad_CrossesOverIt_ThenComesDown()
        {
            var s = new ShipSim();
            // HoldAt sets the ship hovering 50 m east of and 80 m above home; Land crosses at that
            // height to above the pad, then descends.
            s.HoldAt(Home + new Vector3(50f, 80f, 0f), Home);
            Assert.True(s.Land());
            Assert.Equal(ShipPhase.Cross, s.Phase);
            var arrivals = new List<ShipPhase>();
            Until(s, ShipPhase.Descend, arrivals);
            Near.Is(Home + Vector3.up * 80f, s.Pos);
            Until(s, ShipPhase.Parked, arrivals);
            Assert.Equal(new[] { ShipPhase.Descend }, arrivals);
            Near.Is(Home, s.Pos);
        }

        [Fact]
        public void Side_GoesOutAndComesBackByItself()
        {
            var s = new ShipSim();
            Vector3 at = Home + Vector3.up * 50f;
            s.HoldAt(at, Home);
            // Only the direction counts: (0, 0, 3) sends the ship SideReach along +z, not 3 m.
            Assert.True(s.Side(new Vector3(0f, 0f, 3f)));
            // A second Side while one runs is refused.
            Assert.False(s.Side(Vector3.right));
            s.Step(ShipSim.SideSeconds);
            Assert.Equal(ShipPhase.Side, s.Phase);            // out there it turns back by itself
            Assert.False(s.Arrived);
            Near.Is(at + Vector3.forward * ShipSim.SideReach, s.Pos);
            // It arrives in Hold from Side, back at its start point.
            Until(s, ShipPhase.Hold);
            Assert.Equal(ShipPhase.Side, s.ArrivedFrom);
            Near.Is(at, s.Pos);
        }

        [Fact]
        public void Follower_PlayingTheRelayedSegment_IsWhereTheHostIs()
        {
            var host = new ShipSim();
            var follower = new ShipSim();
            host.Reset(Home);
            host.Launch(100f);
            host.Step(10f);
            // Play takes the host's phase, segment, clock and home, and from them alone the
            // follower has the same position and velocity.
            follower.Play(host.Phase, host.Seg, host.Clock, host.Home);
            Near.Is(host.Pos, follower.Pos);
            Near.Is(host.Vel, follower.Vel);
            Near.Is(host.Step(1f), follower.Step(1f));       // a follower that goes on by itself flies the same curve

            // Stopping mid-climb puts the host in Brake, and replaying that segment puts the
            // follower in Brake too.
            host.Stop();
            host.Step(1f);
            follower.Play(host.Phase, host.Seg, host.Clock, host.Home);
            Assert.Equal(ShipPhase.Brake, follower.Phase);
            Near.Is(host.Pos, follower.Pos);
            Near.Is(host.Vel, follower.Vel);
            Near.Is(host.Step(1f), follower.Step(1f));
        }
    }

    public class ShipSpaceTests
    {
        /// <summary>
        /// A default-size ship's footprint at (x, z), yaw in degrees, reaching from low up to low +
        /// DefaultHeight.
        /// </summary>
        private static Footprint Ship(float x, float z, float yaw = 0f, float low = 0f) =>
            Footprint.At(new Vector3(x, low, z), yaw, ShipSpace.DefaultHalfX, ShipSpace.DefaultHalfZ, low, low + ShipSpace.DefaultHeight);

        [Fact]
        public void Decide_Stays_Moves_HasNoRoom_OrRefusesOneTooMany()
        {
            Footprint me = Ship(0f, 0f);
            var clear = new List<Footprint> { Ship(100f, 0f) };
            var beside = new List<Footprint> { Ship(20f, 0f) };
            // Decide checks the far-away list with a null spot test; the other two arguments are
            // the ships already placed and the limit.
            SpawnVerdict Decide(int here, int max) => ShipSpace.Decide(here, max, me, clear, null, out _);
            Assert.Equal(SpawnVerdict.Stay, Decide(0, 2));
            // A ship 20 m away overlaps, so the verdict is Move, and the spot found is x -10.5.
            Assert.Equal(SpawnVerdict.Move, ShipSpace.Decide(0, 2, me, beside, null, out Vector3 at));
            Near.Is(new Vector3(-10.5f, 0f, 0f), at);        // the nearest clear spot of the first ring
            // A spot test that rejects every place gives NoRoom and leaves at on the ship's own
            // centre.
            Assert.Equal(SpawnVerdict.NoRoom, ShipSpace.Decide(0, 2, me, beside, p => false, out at));
            Near.Is(me.Centre, at);
            Assert.Equal(SpawnVerdict.TooMany, Decide(2, 2));
            Assert.Equal(SpawnVerdict.TooMany, Decide(1, 0));   // 0 counts as 1
            Assert.Equal(SpawnVerdict.Stay, Decide(7, 12));     // 12 counts as 8
            // A limit of 12 is held to 8, so 8 placed ships are already too many.
            Assert.Equal(SpawnVerdict.TooMany, Decide(8, 12));
        }

        [Fact]
        public void Overlap_KeepsTheGap_SidewaysAtAnAngleAndInHeight()
        {
            bool Hits(Footprint o) => ShipSpace.Overlap(Ship(0f, 0f), o, ShipSpace.Gap);
            // Centres exactly at the summed distance count as clear, while 1 m less overlaps.
            Assert.False(Hits(Ship(21f, 0f)));                // 9 + 9 + 3
            Assert.True(Hits(Ship(20f, 0f)));
            // Turned 90°, the other ship's 24 m half-length faces this one, so 30 m overlaps and
            // 36.5 m clears the 36 m needed.
            Assert.True(Hits(Ship(30f, 0f, 90f)));            // turned across: 9 + 24 + 3
            Assert.False(Hits(Ship(36.5f, 0f, 90f)));
            // Stacked, height 26 plus Gap 3 makes 29.5 m up clear and 28 m up overlapping.
            Assert.False(Hits(Ship(0f, 0f, 0f, 29.5f)));      // above: 26 + 3
            Assert.True(Hits(Ship(0f, 0f, 0f, 28f)));
        }

        [Fact]
        public void Jams_MoveOnlyTheYoungerStillShip_Level()
        {
            var all = new List<Footprint> { Ship(0f, 0f), Ship(10f, 0f), Ship(200f, 0f) };
            bool[] Movers(bool[] still, float[] born) => ShipSpace.Movers(all, still, born);
            Assert.Equal(new[] { true, true, false }, ShipSpace.Jammed(all));
            // Ships 17.9 m apart are not jammed even though Overlap with Gap would count them as
            // overlapping, so Jammed uses a looser test.
            Assert.Equal(new[] { false, false }, ShipSpace.Jammed(new List<Footprint> { Ship(0f, 0f), Ship(17.9f, 0f) }));
            // Of the jammed pair only the later-born ship moves, and only if it is still; if it is
            // not still, neither moves; with equal birth times the later one in the list moves.
            Assert.Equal(new[] { false, true, false }, Movers(new[] { true, true, true }, new[] { 1f, 2f, 1f }));
            Assert.Equal(new[] { false, false, false }, Movers(new[] { true, false, true }, new[] { 1f, 2f, 1f }));
            Assert.Equal(new[] { false, true, false }, Movers(new[] { true, true, true }, new[] { 5f, 5f, 5f }));

            var pos = new Vector3(0f, 5f, 0f);
            // GlideStep returns true on the step that arrives, so 21 steps of 0.5 s cover 21 m and
            // 20 of them are counted as false.
            int steps = 0;
            while (!ShipSpace.GlideStep(ref pos, new Vector3(21f, -3f, 0f), 0.5f)) steps++;
            Assert.Equal(20, steps);                          // 21 m at 2 m/s: 10.5 s
            Near.Is(new Vector3(21f, 5f, 0f), pos);           // never down into the ground
        }
    }
}
