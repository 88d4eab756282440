using System;
using System.Collections.Generic;
using UnityEngine;
using Xunit;

namespace StationShip.Tests
{
    public class NetRulesHoldGateAndTowerPathTests
    {
        [Fact]
        public void NetRules_GapWrapWindowAndOwnRig()
        {
            float next = 0f;
            Assert.True(NetRules.Debounce(ref next, 1f, 0.25f));
            Assert.False(NetRules.Debounce(ref next, 1.2f, 0.25f));      // inside the gap: refused, the chance stays put
            Assert.Equal(1.25f, next);
            Assert.True(NetRules.Debounce(ref next, 1.25f, 0.25f));
            Assert.Equal(1.5f, next);

            Assert.True(NetRules.Newer(1, 65535));                       // wrapped: still later
            Assert.False(NetRules.Newer(65535, 1));
            Assert.False(NetRules.Newer(5, 5));
            Assert.True(NetRules.Newer(5 + 32767, 5));
            Assert.False(NetRules.Newer(5 + 32768, 5));                 // half the circle ahead is no longer newer

            Assert.True(NetRules.PressedRecently(10f, 10f + NetRules.PressWindow));
            Assert.False(NetRules.PressedRecently(10f, 11.1f));

            Assert.True(NetRules.LevelEnded((IntPtr)7, (IntPtr)7));
            Assert.False(NetRules.LevelEnded((IntPtr)7, (IntPtr)8));       // another player's rig
            Assert.False(NetRules.LevelEnded(IntPtr.Zero, IntPtr.Zero));   // no rig of mine: nothing ends
        }

        [Fact]
        public void HoldGate_HeldNearLetGoAfterGrace_AndReleased()
        {
            var g = new HoldGate();
            g.Step(0f, 0f);
            Assert.False(g.On);                                          // nothing held before a press
            g.Press(1f);
            g.Step(0.01f, 1.1f);
            g.Step(0.05f, 1.2f);                                         // off the cap...
            g.Step(0.08f, 1.35f);
            g.Step(0.01f, 1.4f);                                         // ...and back in time
            g.Step(0.04f, 2f);
            g.Step(0.04f, 2f + HoldGate.Grace);                          // exactly the grace: still held
            Assert.True(g.On);
            Assert.Equal(0.08f, g.Worst, 4);
            Assert.Equal(HoldGate.Grace, g.LongestOff, 4);
            g.Step(0.04f, 2.3f);
            Assert.False(g.On);
            Assert.Equal(HoldGate.Grace, g.LongestOff, 4);               // the gap that let go is not a gap it held through

            g.Press(3f);                                                 // a new press starts its readings afresh
            Assert.Equal(0f, g.Worst);
            Assert.Equal(0f, g.LongestOff);
            g.Step(float.PositiveInfinity, 3.1f);                        // no fingertips: off, but no distance to report
            Assert.True(g.On);
            g.Step(float.PositiveInfinity, 3.4f);
            Assert.False(g.On);
            Assert.Equal(0f, g.Worst);

            g.Press(4f);
            g.Release();
            g.Step(0f, 4.1f);                                            // a tip on the cap does not bring it back
            Assert.False(g.On);
        }

        [Fact]
        public void TowerRun_HooksLiftsStandsClampsAndLetsGo_InOrderWithoutJumps()
        {
            var start = new Vector3(1.5f, 2f, 55f);
            var path = new TowerPath(start, 350f);
            Assert.Equal(360f, path.EndYaw, 3);                          // turned the short way, not back through 180

            TowerPose first = path.At(0f), end = path.At(TowerPath.End);
            Near.Is(start, first.Pivot);                                 // the run starts where the ship stood
            Assert.Equal(350f, first.Yaw, 3);
            Assert.Equal(0f, first.Pitch);
            Near.Is(TowerPath.HookHome, first.Hook);
            Assert.False(first.Hooked || first.CraneMoving || first.ClampsMoving);
            Near.Is(TowerPath.Stand, end.Pivot);                         // and ends with the ship standing, the crane home
            Near.Is(TowerPath.HookHome, end.Hook, 1e-2f);
            Assert.Equal(path.EndYaw, end.Yaw, 3);
            Assert.Equal(90f, end.Pitch, 3);
            Assert.Equal(TowerPath.ClimbPitch(0f), end.Pitch, 3);        // the climb takes over from the same pitch
            Assert.True(end.Legs == 1f && end.Clamps == 1f && end.Arm == 1f);
            Assert.False(end.Hooked || end.CraneMoving || end.ClampsMoving);

            TowerPose prev = first;
            var changes = new List<float>();
            bool topSeen = false;
            for (int i = 1; i <= 24000; i++)
            {
                float t = i * 0.01f;
                TowerPose p = path.At(t);
                Assert.True((p.Pivot - prev.Pivot).magnitude < 0.06f, $"the ship jumps at {t}");
                Assert.True((p.Hook - prev.Hook).magnitude < 0.06f, $"the hook jumps at {t}");
                Assert.True(p.Pitch >= prev.Pitch - 1e-3f && p.Yaw >= prev.Yaw - 1e-3f, $"turns back at {t}");
                Assert.True(p.Legs >= prev.Legs && p.Clamps >= prev.Clamps && p.Arm >= prev.Arm, $"goes back at {t}");
                Assert.False(p.CraneMoving && p.ClampsMoving, $"crane and stand both move at {t}");
                if (p.Hooked) Near.Is(p.Hook - Vector3.up * TowerPath.SlingRise, p.Pivot);
                if (p.Hooked != prev.Hooked)
                {
                    Assert.False(prev.CraneMoving, $"the hook {(p.Hooked ? "caught" : "let go")} a moving ship at {t}");
                    changes.Add(t);
                }
                if (p.Legs > 0f) Assert.True(p.Pivot.y > start.y + 1f, $"legs fold on the ground at {t}");
                if (p.Clamps > 0f) Near.Is(TowerPath.Stand, p.Pivot);    // the clamps close round a ship set in the stand
                if (!p.Hooked && changes.Count == 2) Assert.Equal(1f, p.Clamps);   // and the hook lets go only once they are shut
                if (!topSeen && p.Pivot.y >= TowerPath.LiftHeight - 1e-3f)
                {
                    topSeen = true;
                    Assert.Equal(90f, p.Pitch, 2);                       // by the top of the lift it hangs straight
                }
                prev = p;
            }
            Assert.Equal(2, changes.Count);
            Assert.True(topSeen);
        }

        [Fact]
        public void Climb_ReachesItsHeightOnTime_StraightUp_LevelBeforeTheTop()
        {
            var from = new Vector3(3f, 27f, 26f);
            ShipPath c = TowerPath.Climb(from, ShipSim.ReferenceHeight);
            Assert.Equal(ShipSim.ClimbSeconds, c.Time, 3);
            Near.Is(from, c.Pos(0f));
            Near.Is(from + Vector3.up * ShipSim.ReferenceHeight, c.Pos(c.Time), 1e-2f);
            Vector3 last = from;
            float pitch = 90f;
            for (float t = 0.05f; t <= c.Time; t += 0.05f)
            {
                Vector3 p = c.Pos(t);
                Assert.True(p.y >= last.y - 1e-4f && Mathf.Abs(p.x - from.x) < 1e-3f && Mathf.Abs(p.z - from.z) < 1e-3f, $"off the line at {t}");
                float now = TowerPath.ClimbPitch(t / c.Time);
                Assert.True(now <= pitch + 1e-4f, $"noses up again at {t}");
                last = p;
                pitch = now;
            }
            Assert.Equal(90f, TowerPath.ClimbPitch(0.1f), 3);            // nose up for the first tenth
            Assert.True(TowerPath.ClimbPitch(0.67f) < 0.05f);            // level (belts off) by two thirds

            ShipPath hop = TowerPath.Climb(from, 40f);
            Assert.Equal(ShipSim.MinTime, hop.Time, 3);                  // a short climb still takes its least time
            ShipPath down = TowerPath.Climb(from, -50f);
            Near.Is(from, down.Pos(down.Time));                          // never below the stand
        }
    }
}
