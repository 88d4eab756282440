using System;
using System.Reflection;
using BoneLib;
using StationShipHost;
using UnityEngine;
using Xunit;
using static StationShip.Tests.HostSession;

namespace StationShip.Tests
{
    // The launch tower, driven through the host's commands as a person types them. The
    // tower stands where the host puts it (its pad at the origin), the ship on the pad.
    [Collection("Host")]
    public class LaunchTowerTests : IDisposable
    {
        const string Menu = "press Station Ship/";
        readonly string _userData;

        public LaunchTowerTests()
        {
            _userData = Open("Launch tower");
            Printed(() => Host.Frames(2));
        }

        public void Dispose()
        {
            // The settings are the process's: back to their defaults for the tests after.
            Do("set Station Ship/Crane speed 1", "set Station Ship/Machine sounds (%) 40", "set Station Ship/Height (m) 480");
            Time.fixedDeltaTime = 0.02f;
            Close(_userData);
        }

        // A crane run is minutes of game time: the host steps the game 0.1 s a frame for it.
        static void Coarse() => Time.fixedDeltaTime = 0.1f;

        static string RunOf(Station s) =>
            typeof(Station).GetField("_run", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(s).ToString();

        // The tower spawned last.
        static Transform TowerRoot => Array.FindLast(UnityEngine.SceneManagement.SceneManager.GetActiveScene().GetRootGameObjects(),
            g => g.activeInHierarchy && g.name.StartsWith("StationShip_LaunchTower")).transform;

        static void Near(Vector3 want, Vector3 got, float tol = 0.01f) =>
            Assert.True((want - got).magnitude < tol, "want " + want.ToString("F3") + ", got " + got.ToString("F3"));

        [Fact]
        public void Load_TheCraneHooksTheShip_LiftsItIntoTheStand_AndHoldsItThere()
        {
            Coarse();
            Do("spawn tower", "spawn ship", "frames 10", "set Station Ship/Crane speed 4");
            Station s = Ship();
            string go = Do(Menu + "LOAD (crane only)");
            Assert.Contains("LOAD: ship at (0.0, 5.9, 56.0) from the stand, yaw 0, auto launch False, crane speed 4.0", go);
            Assert.Equal("Load", RunOf(s));
            Assert.Contains("sign \"SEATBELTS - TAKE YOUR SEATS / \", held by ship " + s.Uid, Do("ship"));

            string run = Until("SHIP IN THE STAND", 700);
            Assert.Matches("(?s)CLAMPS LOCKED.*SHIP IN THE STAND", run);
            Do("frames 50");                                           // no auto launch: it stays
            Assert.Equal("InStand", RunOf(s));
            Near(new Vector3(0f, 25.1f, -30f), s.Hull.position);       // nose up, its hook point in the stand
            string now = Do("ship");
            Assert.Contains("| SHIP IN THE STAND", now);
            Assert.Contains("sign \"SHIP IN THE STAND / PRESS LAUNCH\", held by ship " + s.Uid, now);
        }

        [Fact]
        public void LaunchTower_ASecondPressArmsTheAutoLaunch_ItCountsDownAndClimbsToTheHeight()
        {
            Coarse();
            Do("spawn tower", "spawn ship", "frames 10", "set Station Ship/Crane speed 4", "set Station Ship/Height (m) 100");
            Station s = Ship();
            Do(Menu + "LOAD (crane only)", "frames 20");
            Assert.DoesNotContain("LOAD:", Do(Menu + "LAUNCH TOWER"));   // no second run: the one coming launches itself

            string arrive = Until("COUNTDOWN", 700);
            Assert.Contains("SHIP IN THE STAND", arrive);
            Assert.Equal("Count", RunOf(s));
            Do("frames 55");                                           // 14 s from the stand: 8.5 s left
            Assert.Contains("sign \"9 / COUNTDOWN\"", Do("ship"));

            Assert.Contains("LIFT OFF: height 100 m", Until("LIFT OFF", 130));
            string climb = Until("HOLDING AT", 200);
            Assert.Contains("SEATBELTS OFF", climb);
            Assert.Equal("None", RunOf(s));
            Near(new Vector3(0f, 125.1f, -30f), s.Hull.position, 0.1f);  // 100 m over the stand
            Assert.Contains(", free", Do("ship"));
        }

        [Fact]
        public void CraneSpeed_MovesTheCraneFaster_AndMachineSounds_SetsItsMotorsVolume()
        {
            Coarse();
            Do("spawn tower", "spawn ship", "frames 10", "set Station Ship/Crane speed 1", "set Station Ship/Machine sounds (%) 50");
            Transform hook = World.Deep(TowerRoot, "HookBlock");
            AudioSource motor = World.Deep(TowerRoot, "SndCrane").GetComponent<AudioSource>();
            // The run as the ship starts it: the hook point 1.9 m ahead of the hull's middle, in the tower's frame.
            var path = new TowerPath(new Vector3(0f, 5.9f, 57.9f), 0f);

            Do(Menu + "LOAD (crane only)", "frames 99");              // 100 steps of 0.1 s at speed 1: 10 s
            Near(TowerRoot.TransformPoint(path.At(10f).Hook), hook.position);
            Assert.True(motor.isPlaying);
            Assert.Equal(0.6f * 0.5f, motor.volume, 3);

            Do("set Station Ship/Crane speed 4", "set Station Ship/Machine sounds (%) 100", "frames 48");
            Near(TowerRoot.TransformPoint(path.At(30f).Hook), hook.position);   // 50 steps more at speed 4: 20 s
            Assert.Equal(0.6f, motor.volume, 3);
        }

        [Fact]
        public void Refusals_NotAtTower_HullOpen_TowerBusy_NotLanded_LeaveTheShipWhereItIs()
        {
            Do("spawn ship", "frames 10");
            Station s = Ship();
            Assert.Contains("NOT AT TOWER", Do(Menu + "LOAD (crane only)"));          // no tower in the level
            Do("spawn tower -40 0 -56");
            Assert.Contains("sign \"NOT AT TOWER / CANNOT START\", free", Do(Menu + "LOAD (crane only)", "ship"));   // 40 m off its pad

            Do("spawn tower", "touch ship Btn_OPEN/CLOSE", "frames 120");
            string open = Do(Menu + "LAUNCH TOWER", "ship");
            Assert.Contains("HULL OPEN", open);
            Assert.Contains("sign \"HULL OPEN / CANNOT START\", free", open);
            Do("touch ship Btn_OPEN/CLOSE", "frames 120");
            Assert.Equal("None", RunOf(s));

            // The tower taken by this ship (the player stepped out of it): another one, nearer to
            // the player, asks for it.
            Host.Rig.Teleport(Program.PlayerAt, true);
            Do(Menu + "LOAD (crane only)", "spawn ship 28 0 0", "frames 10");
            Host.Rig.Teleport(new Vector3(36f, 0f, 0f), true);
            Station other = Ship();
            Assert.Contains("TOWER BUSY", Do(Menu + "LOAD (crane only)"));
            Assert.Equal("Load", RunOf(s));
            Do(Menu + "LAUNCH DIRECT");
            Assert.Contains("NOT LANDED", Do(Menu + "LAUNCH TOWER"));
            Assert.Equal("None", RunOf(other));
            Assert.Contains("held by ship " + s.Uid, Do("ship"));
        }

        [Fact]
        public void TowerButtons_GoToTheShipOnItsPad_OrSayThereIsNone()
        {
            Do("spawn tower");
            string none = Do("touch tower Btn_LOAD", "ship");
            Assert.Contains("TowerLoad pressed by player 0", none);
            Assert.Contains("sign \"NO SHIP HERE / SPAWN MERIDIAN ARK ON THE PAD\"", none);

            Do("spawn ship", "frames 10", "set Station Ship/Crane speed 4");
            Station s = Ship();
            string go = Do("touch tower Btn_LAUNCHTOWER");
            Assert.Contains("TowerGo pressed by player 0", go);
            Assert.Contains("auto launch True", go);
            Do("frames 50");
            string abort = Do("touch tower Btn_ABORT");
            Assert.Contains("FlightAbort pressed by player 0", abort);
            Assert.Contains("ABORT - BACK TO THE PAD", abort);
            Until("BACK ON THE PAD", 100);
            Assert.Equal("None", RunOf(s));
        }

        [Fact]
        public void TowerButton_FoundByTheFingertipWatch_NotItsTrigger_StillReachesTheShip()
        {
            Do("spawn tower", "spawn ship", "frames 10");
            Station s = Ship();
            // The finger comes onto the cap without the physics trigger hearing it: ButtonGate's own
            // fingertip watch finds the press and replays it into the trigger.
            Transform cap = World.Deep(TowerRoot, "Btn_LOAD").Find("Cap");
            Transform hand = Player.RightHand.transform;
            string press = Printed(() =>
            {
                Host.Rig.Teleport(cap.position + new Vector3(0f, -1.15f, -0.45f), true);
                Host.Frame();
                hand.position += cap.position + new Vector3(0f, 0f, -0.05f) - Host.RightTip.position;
                Host.Frame();
                hand.position += cap.position - Host.RightTip.position;
                Host.Frame();
            });
            Assert.Contains("Btn_LOAD pressed by RightHand index fingertip", press);
            Assert.Contains("TowerLoad pressed by player 0", press);
            Assert.Contains("LOAD: ship at (0.0, 5.9, 56.0)", press);
            Assert.Equal("Load", RunOf(s));
        }

        [Fact]
        public void TowerDespawned_MidRun_IsReleased_AndOneLostFromTheList_IsFoundAgain()
        {
            Do("spawn tower", "spawn ship", "frames 10", "set Station Ship/Crane speed 4", Menu + "LOAD (crane only)", "frames 100");
            Station s = Ship();
            Transform root = TowerRoot;
            LaunchTower was = World.NearestTower(root.position);
            Assert.Same(s, was.Holder);

            string gone = Do("despawn tower", "frames 5");
            Assert.Contains("tower gone", gone);
            Assert.Contains("tower " + was.Uid + " ended", gone);
            Assert.Contains("the tower went away during a launch: back on the ground", gone);
            Assert.True(was.Disposed);
            Assert.Null(was.Holder);
            Assert.Equal("None", RunOf(s));
            Assert.Null(World.NearestTower(root.position));

            // The same tower back in the level without the pool's spawn event: off the mod's list.
            root.gameObject.SetActive(true);
            Until("SELF-HEAL: tower " + root.name + " was missing from the list (found by the once-a-second check): found again", 60);
            LaunchTower found = World.NearestTower(root.position);
            Assert.NotSame(was, found);
            Assert.Same(root, found.Root);
            string again = Do("frames 2", "touch tower Btn_LOAD");
            Assert.Contains("LOAD: ship at (0.0, 5.9, 56.0)", again);
            Assert.Same(s, found.Holder);
        }
    }
}
