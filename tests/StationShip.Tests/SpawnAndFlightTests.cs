using System;
using System.Collections.Generic;
using System.IO;
using BoneLib;
using Il2CppSLZ.Marrow.Pool;
using StationShipHost;
using UnityEngine;
using Xunit;
using static StationShip.Tests.HostSession;

namespace StationShip.Tests
{
    // Spawning, the ship list, flight from the menu, riding, the button pad and the flight
    // screens, driven through the host's commands as a person types them.
    [Collection("Host")]
    public class SpawnAndFlightTests : IDisposable
    {
        const string Menu = "press Station Ship/";
        readonly string _userData;

        public SpawnAndFlightTests()
        {
            _userData = Open("Spawn and flight");
            Printed(() => Host.Frames(2));
        }

        public void Dispose()
        {
            // The settings are the process's: back to their defaults for the tests after.
            Do("set Station Ship/Height (m) 480", "set Station Ship/Max ships 2", "set Station Ship/Max flight speed 60",
               "set Station Ship/Hold me in place in flight true");
            StationMod.PrefPadSpeed.Value = 2;
            StationMod.PrefAimStep.Value = 1;
            Time.fixedDeltaTime = 0.02f;
            Close(_userData);
        }

        static List<Station> Ships()
        {
            var all = new List<Station>();
            World.Each(all.Add);
            return all;
        }

        // Flights are tens of seconds of game time: the host steps the game 0.25 s a frame for them.
        static void Coarse() => Time.fixedDeltaTime = 0.25f;

        static float Yaw(Station s) => s.Hull.rotation.eulerAngles.y;

        [Fact]
        public void Spawning_ShipIsReady_OneOverMaxShipsIsDespawned_CloseOnesMoveApart_ResetStartsClean()
        {
            Assert.Contains("SYSTEMS READY", Do("spawn ship"));
            Station a = Assert.Single(Ships());

            // Spawned 5 m from the first: moved to the nearest spot where their footprints clear.
            string second = Do("spawn ship 5 0 0");
            Assert.Contains("spawned inside another ship: moved 21 m to a clear spot", second);
            Station b = Ships().Find(s => s != a);
            Assert.False(ShipSpace.Blocked(b.Print, new[] { a.Print }, ShipSpace.Gap - 0.01f));

            // A third with Max ships at 2: refused and taken back by the pool.
            string third = Do("spawn ship 100 0 100");
            Assert.Contains("Ship limit reached (2)", third);
            Assert.Contains("ship refused and despawned", third);
            Assert.Equal(2, Ships().Count);
            Assert.Contains("Max ships: 3", Do("set Station Ship/Max ships 3"));
            Assert.Contains("SYSTEMS READY", Do("spawn ship 100 0 100"));
            Assert.Equal(3, Ships().Count);

            // Reset acts on the nearest ship (the moved one, between the first and me): a new Station
            // on the same root, landed and powered off.
            Assert.Contains("LAUNCH IN 5 S", Do(Menu + "LAUNCH DIRECT", "frames 5"));
            string reset = Do(Menu + "Reset ship (everyone)", "frames 2");
            Assert.Contains("ship reset: it is ship", reset);
            Assert.Contains("ship spawned clean: landed, power off, nothing queued", reset);
            Station fresh = Ships().Find(s => s.Root == b.Root);
            Assert.NotSame(b, fresh);
            Assert.True(b.Disposed);
            float ground = fresh.Hull.position.y;
            Coarse();
            Do("frames 40");       // the countdown it had is gone with the old one
            Assert.Equal(ShipPhase.Parked, fresh.Sim.Phase);
            Assert.Equal(ground, fresh.Hull.position.y);
        }

        [Fact]
        public void ShipList_MyRigGoneEndsTheLevel_AShipOffTheListIsFoundAgain()
        {
            Do("spawn ship", "frames 5");
            Station s = Assert.Single(Ships());
            Transform root = s.Root;

            // The pool takes it back: off the list. The game switches it on again without a spawn
            // event: the once-a-second check finds it and starts it clean.
            string gone = Printed(() => { root.GetComponent<Poolee>().Despawn(); Host.Frames(2); });
            Assert.Contains("ship " + s.Uid + " gone", gone);
            Assert.Empty(Ships());
            string back = Printed(() => { root.gameObject.SetActive(true); Host.Frames(60); });
            Assert.Contains("SELF-HEAL: ship " + root.name + " was missing from the list (found by the once-a-second check): found again, starting clean", back);
            Assert.Equal(root, Assert.Single(Ships()).Root);

            // Loading another level destroys my rig: the level's lists end, the ship leaves its list.
            string level = Do("level Next", "frames 2");
            Assert.Contains("my own rig was destroyed: the level is ending", level);
            Assert.Contains(" gone", level);
            Assert.Empty(Ships());
        }

        [Fact]
        public void FlightFromTheMenu_LaunchClimbsToHeightAndHolds_LandComesDown_StopHovers_AbortEndsALaunch()
        {
            Do("spawn ship", "frames 5", "set Station Ship/Height (m) 20");
            Station s = Assert.Single(Ships());
            float ground = s.Hull.position.y;
            Coarse();
            Assert.Contains("ALREADY LANDED", Do(Menu + "LAND"));
            Assert.Contains("LAUNCH IN 5 S", Do(Menu + "LAUNCH DIRECT"));
            Assert.Contains("LAUNCH CANCELLED", Do(Menu + "ABORT"));

            Do(Menu + "LAUNCH DIRECT");
            Assert.Contains("LAUNCH: method C_Seats, height 20 m", Until("LAUNCH: ", 100));
            Until("HOLDING AT 20 M", 200);
            Assert.Equal(ground + 20f, s.Hull.position.y, 2);
            Assert.Contains("ALREADY UP", Do(Menu + "LAUNCH DIRECT"));
            Do("set Station Ship/Height (m) 40", "frames 10");
            Assert.Equal(ground + 20f, s.Hull.position.y, 2);     // a new height waits for the next flight

            // LAND comes down; STOP on the way holds it where it is; LAND again sets it on the ground.
            Assert.Contains("LANDING AT LAUNCH SPOT", Do(Menu + "LAND"));
            for (int i = 0; i < 200 && s.Hull.position.y > ground + 12f; i++) Do("frames 1");
            Assert.Contains("STOPPING", Do(Menu + "STOP (hover here)"));
            Until("HOLDING AT", 40);
            float hover = s.Hull.position.y;
            Do("frames 10");
            Assert.Equal(hover, s.Hull.position.y, 3);
            Assert.InRange(hover - ground, 2f, 12f);
            Do(Menu + "LAND");
            Until("LANDED", 200);
            Assert.Equal(ground, s.Hull.position.y, 2);

            // The next flight takes the new height; ABORT in its climb turns it back to land.
            Do(Menu + "LAUNCH DIRECT");
            Assert.Contains("height 40 m", Until("LAUNCH: ", 100));
            Assert.Contains("ABORT - LANDING", Do("frames 10", Menu + "ABORT"));
            Assert.Contains(s.Sim.Phase, new[] { ShipPhase.Brake, ShipPhase.Descend });
        }

        // Launched from the menu and stopped just off the pad: holding, ready for the button pad.
        static Station Hovering()
        {
            if (Ships().Count == 0) Do("spawn ship", "frames 5");
            Do("set Station Ship/Height (m) 20", Menu + "LAUNCH DIRECT");
            Coarse();
            Until("LAUNCH: ", 100);
            Time.fixedDeltaTime = 0.02f;
            return Assert.Single(Ships());
        }

        static Vector3 FeetInShip(Station s) => s.HullT.InverseTransformPoint(Host.Rig.physicsRig.rbFeet.position);

        [Fact]
        public void Riding_BackToTheShipBeltsMeIn_ReleaseSeatbeltLetsGo_HoldMeInPlaceKeepsMeWhereIStandAsItTurns()
        {
            Station s = Hovering();
            Do(Menu + "Back to the ship");
            Assert.True((FeetInShip(s) - new Vector3(0f, -1.9f, 3f)).magnitude < 0.01f);
            Assert.Contains("belted in: ", Until("belted in: ", 30));
            Assert.NotNull(Host.Rig.activeSeat);
            Assert.Contains("Seatbelt released", Do(Menu + "Release seatbelt", "frames 30"));
            Assert.Null(Host.Rig.activeSeat);      // and not strapped back in while the belts are on

            Assert.Contains("HOLDING AT", Do(Menu + "STOP (hover here)", "frames 100"));
            Do("touch Btn_FLY/AIM");
            string turn = Do("touch Btn_FP_TL");
            Assert.Contains("CARRY: on", turn);
            Assert.Contains("standing: you turn with the ship", turn);
            Vector3 stood = FeetInShip(s);
            float shipYaw = Yaw(s), myYaw = Host.Rig.transform.eulerAngles.y;
            Do("frames 150");
            Assert.True(Mathf.DeltaAngle(shipYaw, Yaw(s)) < -0.5f);
            Assert.Equal(Mathf.DeltaAngle(shipYaw, Yaw(s)), Mathf.DeltaAngle(myYaw, Host.Rig.transform.eulerAngles.y), 2);
            Assert.True((FeetInShip(s) - stood).magnitude < 0.01f);

            // Switched off: the ship goes on without me (nothing else carries me here).
            Do("set Station Ship/Hold me in place in flight false");
            string off = Do("touch Btn_FP_N");
            stood = FeetInShip(s);
            off += Do("frames 100");
            Assert.Contains("not carried: switched off in BoneMenu", off);
            Assert.True(stood.z - FeetInShip(s).z > 0.2f);
        }

        [Fact]
        public void ButtonPad_FliesWhereItsKeysPoint_SpeedKeysStepThePrefs_RefusedWhileParked()
        {
            Do("spawn ship", "frames 5", "touch Btn_FLY/AIM");
            Assert.Contains("PAD: FORWARD refused: LAUNCH FIRST", Do("touch Btn_FP_N"));
            Assert.Contains("AIM MODE", Do("frames 20", "touch Btn_FLY/AIM"));

            Station s = Hovering();
            Assert.Contains("FLY MODE", Do(Menu + "STOP (hover here)", "frames 100", "touch Btn_FLY/AIM"));
            Vector3 at = s.Hull.position;
            Assert.Contains("PAD: FORWARD held", Do("touch Btn_FP_N", "frames 50"));
            Vector3 d = s.Hull.position - at;
            Assert.True(d.z > 0.2f && Mathf.Abs(d.x) < 0.001f && Mathf.Abs(d.y) < 0.001f, d.ToString("F3"));
            at = s.Hull.position;
            Do("touch Btn_FP_E", "frames 50");
            Assert.True(s.Hull.position.x - at.x > 0.2f);
            at = s.Hull.position;
            Do("touch Btn_FP_UP", "frames 50");
            Assert.True(s.Hull.position.y - at.y > 0.1f);

            // SPEED - and + step the saved PadSpeed; the top speed is that step's share of Max flight speed.
            Assert.Contains("PAD: speed SLOW 5.0 m/s", Do("touch Btn_FP_SPM"));
            Assert.Equal(1, StationMod.PrefPadSpeed.Value);
            Do("set Station Ship/Max flight speed 120");
            Assert.Contains("PAD: speed MEDIUM 40.0 m/s", Do("touch Btn_FP_SPP"));
            // In aim mode the same keys step PadAimSpeed.
            Do("touch Btn_FLY/AIM", "frames 40", "touch Btn_FP_SPP");    // a second press of a key within 0.7 s is one press
            Assert.Equal(2, StationMod.PrefAimStep.Value);
            string saved = File.ReadAllText(Path.Combine(_userData, "MelonPreferences.cfg"));
            Assert.Contains("PadSpeed = 2", saved);
            Assert.Contains("PadAimSpeed = 2", saved);
        }

        static Color32[] Pixels(Station s, string screen)
        {
            MeshRenderer r = World.Deep(s.Root, screen).GetComponent<MeshRenderer>();
            return ((Texture2D)r.material.mainTexture).GetPixels32();
        }

        static bool Blank(Color32[] px) => Array.TrueForAll(px, c => c.a == 0);

        [Fact]
        public void FlightScreens_DataLogAndWallCanvasesAreRedrawnAsTheFlightChanges()
        {
            Do("spawn ship", "frames 20");
            Station s = Assert.Single(Ships());
            Color32[] data = Pixels(s, "ModOverlay_Data"), log = Pixels(s, "ModOverlay_Log");
            Assert.False(Blank(data));
            Assert.False(Blank(log));
            Assert.True(Blank(Pixels(s, "ModOverlay_Wall")));    // the wall boards wait for the console's power
            Do("touch Sw_POWER", "frames 20");
            Color32[] wall = Pixels(s, "ModOverlay_Wall");
            Assert.False(Blank(wall));

            Do(Menu + "LAUNCH DIRECT");
            Until("LAUNCH: ", 400);
            Do("frames 150");
            Assert.NotEqual(data, Pixels(s, "ModOverlay_Data"));
            Assert.NotEqual(log, Pixels(s, "ModOverlay_Log"));
            Assert.NotEqual(wall, Pixels(s, "ModOverlay_Wall"));
        }
    }
}
