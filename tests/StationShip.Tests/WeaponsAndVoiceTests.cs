/*
 * Tests for the ship's weapons and voice features, driven by sending text commands to the host
 * program and checking the log text it prints. WithShip loads a fresh level with the ship in a
 * user-data folder of its own. It flies the ship if asked, applies the given settings, runs the
 * test body, then restores the settings, leaves any lobby and unplugs the microphones. The small
 * helpers read NPC health, burn marks, the animator state and whether a beacon went back to its
 * pool. Lobby and OtherHost let the tests reach the Fusion network with a second game process.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using BoneLib;
using Il2CppSLZ.Marrow.AI;
using Il2CppSLZ.Marrow.Pool;
using LabFusion.Entities;
using LabFusion.Network;
using StationShipHost;
using UnityEngine;
using Xunit;
using static StationShip.Tests.HostSession;

namespace StationShip.Tests
{
    // Target beacons, the laser and the warhead fired from the console, their settings, the
    // broadcast voice lines, TALK, the ship microphone page and hear myself. The ship hovers a few
    // metres over the origin (or stands there); a beacon at (40, 0, 40) is past the 30 m limit.
    [Collection("Host")]
    public class WeaponsAndVoiceTests
    {
        /// <summary>
        /// Menu paths start with this prefix; a setting string is the path, then a space, then the
        /// value.
        /// </summary>
        const string Root = "Station Ship/";

        /// <summary>
        /// Each command runs in the order given, and the printed output of all of them comes back
        /// as one string, so a check can span many frames.
        /// </summary>
        static string Run(params string[] commands) => Printed(() => { foreach (string c in commands) Program.Run(c); });

        // A level with the ship (launched and stopped in the air if fly), in a user-data folder of its
        // own; the settings given are made first and put back after, and the microphones unplugged.
        static void WithShip(bool fly, Action<Transform> body, params string[] settings)
        {
            string userData = NewUserData();
            Printed(() => Host.Load());
            // For a setting such as "Damage (100 = lethal) 50", the part before the last space is
            // the path, and its current value is saved so the finally block can write it back. A
            // setting with no space makes Substring throw, and the same path given twice makes
            // ToDictionary throw.
            var was = settings.Select(s => s.Substring(0, s.LastIndexOf(' '))).ToDictionary(p => p, p => Program.Value(Program.Element(Root + p)));
            try
            {
                // Assigned inside the Printed lambda; it stays null until that lambda has run.
                Transform ship = null;
                string log = Printed(() =>
                {
                    Host.LoadLevel("Weapons", Program.PlayerAt);
                    ship = SpawnShip().transform;
                    if (fly)
                    {
                        // Launch, then 400 frames of flight, then STOP and 200 frames to settle
                        // into the hover; the log must then hold "HOLDING AT".
                        Program.Run("press " + Root + "LAUNCH DIRECT");
                        Host.Frames(400);
                        Program.Run("press " + Root + "STOP (hover here)");
                        Host.Frames(200);
                    }
                    // Settings are applied only once the ship exists and is in place, before the
                    // body runs.
                    foreach (string s in settings) Program.Run("set " + Root + s);
                });
                // Checked after Printed returns, because the log text only comes back then.
                if (fly) Assert.Contains("HOLDING AT", log);
                body(ship);
            }
            finally
            {
                Printed(() =>
                {
                    // Every saved value is written back, the lobby is left and the microphone list
                    // is emptied, so the next test starts from the same state.
                    foreach (var kv in was) Program.Run("set " + Root + kv.Key + " " + kv.Value);
                    LocalLobby.Leave();
                    Microphone.devices = new string[0];
                });
                Close(userData);
            }
        }

        /// <summary>
        /// Spawns on the ground plane, where y is always 0.
        /// </summary>
        static Transform Spawn(string name, float x, float z) => Host.Spawn(name, new Vector3(x, 0f, z)).transform;
        static float Hp(Transform npc) => npc.GetComponent<AIBrain>().behaviour.health.cur_hp;
        /// <summary>
        /// Also searches inactive children for the burn effect's object.
        /// </summary>
        static bool Burning(Transform t) => t.GetComponentsInChildren<Transform>(true).Any(c => c.name == "ArkBurn");
        /// <summary>
        /// Reads the current state of animator layer 0 only.
        /// </summary>
        static bool In(Transform ship, string state) => ship.GetComponent<Animator>().GetCurrentAnimatorStateInfo(0).IsName(state);
        /// <summary>
        /// A beacon counts as used up once its Poolee is back in the pool.
        /// </summary>
        static bool Used(Transform beacon) => beacon.GetComponent<Poolee>().IsInPool;

        // Frames while the view is watched: true if the controller rig was moved off its place in any.
        static bool Shaken(int frames, ref string log)
        {
            Transform vr = Player.ControllerRig.vrRoot;
            // The rig's resting local position before the watched frames; any frame whose position
            // differs from it by more than Unity's vector tolerance counts as a shake.
            Vector3 rest = vr.localPosition;
            bool shook = false;
            log += Printed(() => { for (int i = 0; i < frames; i++) { Host.Frame(); shook |= vr.localPosition != rest; } });
            return shook;
        }

        // The beacon, ARM, the weapon (and yield), FIRE; then the frames of the shot.
        static string Shoot(string weapon, int frames) =>
            Run(("touch Btn_BEACON,touch Sw_ARM," + weapon + ",touch Btn_FIRE,frames " + frames).Split(','));

        [Fact]
        public void Beacon_ChosenFromTheConsole_TheLaserBurnsAndKillsThere_AndTheBeaconIsUsedUp()
        {
            WithShip(true, ship =>
            {
                // The NPC stands about 1.4 m from the beacon, at (41, 41) against (40, 40).
                Transform beacon = Spawn("beacon", 40f, 40f), npc = Spawn("npc", 41f, 41f), strike = Part(ship, "Strike");
                Run("touch Btn_BEACON", "frames 5");
                // The haptic count is taken after the beacon is chosen, so only buzzes from the
                // shot can raise it.
                int buzz = Player.RightController.HapticCount;
                Assert.True(Part(beacon, "LockedLight").gameObject.activeSelf);
                // The strike marker has moved to within 1 cm of the beacon, measured across the
                // ground.
                Assert.True(new Vector2(strike.position.x - 40f, strike.position.z - 40f).magnitude < 0.01f);

                string log = Shoot("touch Btn_LASER", 420);
                Assert.True(In(ship, "Beam"));
                // The beam rigs point from the strike up to the hull's belly.
                Assert.True(Vector3.Angle(Part(ship, "BeamRig").up, Part(ship, "ChargeFx").position - strike.position) < 3f);
                // A further 100 frames so the beam can deal its hits before the log is checked.
                log += Run("frames 100");
                Assert.Contains("Laser hit: prop Body", log);
                Assert.Contains("Laser hit: " + npc.name + ", HP 100 -> 0, dead", log);
                Assert.True(Burning(beacon) && Burning(npc) && Used(beacon));
                Assert.True(Player.RightController.HapticCount > buzz);   // the laser shake
            });
        }

        [Fact]
        public void Warhead_BlastsTheBeacon_KillsInReach_SoundsAndShakes()
        {
            WithShip(true, ship =>
            {
                // The near NPC is about 7.07 m from the blast at (40, 40), inside the small
                // warhead's 8 m reach; the far one is 60 m off and keeps 100 HP.
                Transform beacon = Spawn("beacon", 40f, 40f), npc = Spawn("npc", 45f, 45f), far = Spawn("npc", 100f, 40f);
                string log = Shoot("touch Btn_WARHEAD,touch Btn_SMALL", 400);
                // The shake is watched over the 260 frames that follow the shot, and that output
                // is added to the same log.
                bool shook = Shaken(260, ref log);
                Assert.Contains("warhead at (40.00, 0.00, 40.00) (R 8 m), fired by me", log);
                Assert.Contains("Warhead hit: " + npc.name + ", HP 100 -> 0, dead", log);
                Assert.Contains("shockwave done, R 8 m", log);
                Assert.Equal(100f, Hp(far));
                // Single throws unless exactly one blast-wind source exists.
                AudioSource wind = UnityEngine.Object.FindObjectsOfType<AudioSource>().Single(a => a.name == "StationShip_BlastWind");
                Assert.True(wind.isPlaying && wind.clip.length == 5f);
                Assert.True(shook && Used(beacon));
            });
        }

        [Fact]
        public void Safety_RefusesAShotWithin30m_AndOffLetsItGo()
        {
            WithShip(true, ship =>
            {
                // (12, 20) is about 23.3 m across the ground from the origin, inside the 30 m
                // limit.
                Spawn("beacon", 12f, 20f);
                Assert.Contains("VOICE Say_ship_target_too_close", Shoot("touch Btn_LASER", 20));
                Assert.True(In(ship, "Idle") && Part(ship, "TooClose").gameObject.activeSelf, "refused");
                // Safety off, and the SafeOn light goes dark.
                Run("set " + Root + "Safety (30 m limit) off", "frames 100");
                Assert.False(Part(ship, "SafeOn").gameObject.activeSelf);
                // Only FIRE is pressed again: the beacon and ARM from the refused shot still hold.
                Run("touch Btn_FIRE", "frames 360");
                Assert.True(In(ship, "Beam"), "fires");
            }, "Safety (30 m limit) on");
        }

        [Fact]
        public void WarheadSettings_Damage_HurtMe_PushMe_NoObjects_NoShake()
        {
            WithShip(true, ship =>
            {
                // The NPC stands 5 m from the beacon; with no SMALL pressed, the warhead reaches
                // 18 m.
                Transform beacon = Spawn("beacon", 40f, 40f), npc = Spawn("npc", 45f, 40f);
                string log = Shoot("touch Btn_WARHEAD", 400);
                bool shook = Shaken(300, ref log);
                Assert.Contains("(R 18 m)", log);
                // With Damage set to 50, a 100 HP NPC drops to 50 and lives.
                Assert.Contains("Warhead hit: " + npc.name + ", HP 100 -> 50 of 100", log);
                Assert.Contains("Warhead hit: me at", log);
                Assert.True(Hp(npc) == 50f && Host.Rig.health.curr_Health < 100f);
                // Only my own bodies are thrown: the beacon's stays put.
                Assert.Matches(@"shockwave done, R 18 m: \d+ bodies, [1-9]\d* thrown, 0 NPCs killed, 1 hurt", log);
                // The beacon's body is not thrown, because "Shockwave pushes objects off" is set.
                Assert.Equal(Vector3.zero, Part(beacon, "Body").GetComponent<Rigidbody>().velocity);
                Assert.False(shook);
            }, "Damage (100 = lethal) 50", "Can hurt you on", "Shockwave pushes me on", "Shockwave pushes objects off", "Laser shake off");
        }

        // A lobby opened on a free port; settled, it is a lobby to the mod (after 2 s of real time).
        static int Lobby(bool settle)
        {
            int port = FreePort();
            // The lobby is opened as "Pilot" and given one frame; if settle is set, it also waits
            // 2.1 s of real time and two more frames.
            Printed(() => { LocalLobby.Open(port, "Pilot"); Host.Frame(); if (settle) { Thread.Sleep(2100); Host.Frames(2); } });
            return port;
        }

        [Fact]
        public void LaserSettings_Radius_NoNpcDamage_NoShake_OtherPlayersHurtOnlyWhileOn()
        {
            WithShip(true, ship =>
            {
                // Another game on this machine joins the lobby; its player stands at (16, 0, 0), beside the ship.
                string its = TempFolder();
                // Lines from the other process come in on another thread, so each write to heard
                // is made under a lock.
                var heard = new System.Text.StringBuilder();
                using Process other = OtherHost(its, l => { lock (heard) heard.AppendLine(l); });
                // The other game joins the unsettled lobby and runs 5000 frames of its own.
                other.StandardInput.WriteLine("lobby join " + Lobby(false) + " Gunner\nframes 5000");
                try
                {
                    var clock = Stopwatch.StartNew();
                    // Waits up to 30 s of real time for the lobby and a remote player with a rig,
                    // sleeping 10 ms between frames.
                    Printed(() => { while (clock.Elapsed.TotalSeconds < 30 && !(ArkNet.InLobby && NetworkPlayer.Players.Any(p => p.HasRig))) { Host.Frame(); Thread.Sleep(10); } });
                    // The remote head stands at 1.7 m, checked to two decimal places.
                    Assert.Equal(1.7f, NetworkPlayer.Players.Single(p => p.HasRig).RigRefs.Head.position.y, 2);

                    Spawn("beacon", 16f, 1f);
                    Transform npc = Spawn("npc", 22f, 1f), food = Spawn("food", 10f, 1f);     // both 6 m off, inside 8 m
                    int buzz = Player.RightController.HapticCount;
                    // First shot with "Hurt other players off": the prop is hit and no player is.
                    string log = Shoot("touch Btn_LASER", 380);
                    Assert.Contains("Laser hit: prop Body", log);
                    Assert.DoesNotContain("Laser hit: player", log);
                    // The setting is switched on while the beam still runs, so the next 150 frames
                    // hit the remote player.
                    log = Run("set " + Root + "Hurt other players on", "frames 150");
                    Assert.Contains("Laser hit: player 1, 2000.0 damage sent through Fusion, lethal", log);
                    // The NPC burns but takes no hits, because "Damage NPCs off" is set.
                    Assert.Contains("ticks, 0 NPC hits, 0 NPCs killed", log);
                    Assert.True(Hp(npc) == 100f && Burning(npc));
                    Assert.NotEqual(Vector3.zero, Part(food, "Body").GetComponent<Rigidbody>().velocity);
                    // No buzz at all, because "Laser shake off" is set.
                    Assert.Equal(buzz, Player.RightController.HapticCount);
                    while (clock.Elapsed.TotalSeconds < 40 && !heard.ToString().Contains("hurt you")) Thread.Sleep(20);
                    Assert.Contains("[LabFusion] player 0 hurt you: 2000 damage, health 0 of 100", heard.ToString());     // in its game
                }
                finally
                {
                    // The other process is killed and waited on before its folder is deleted.
                    other.Kill();
                    other.WaitForExit();
                    Delete(its);
                }
            }, "Safety (30 m limit) off", "Hurt other players off", "Laser radius (m) 8", "Damage NPCs off", "Laser shake off");
        }

        [Fact]
        public void BroadcastVoiceLines_OffSilencesTheBroadcastsAndTheShotsLines()
        {
            // Parked, so that the player may step out from under the ship before the beam.
            WithShip(false, ship =>
            {
                // Spawns a beacon, chooses it and fires, then teleports the player back to the
                // start point before 420 frames of the shot.
                string Fire()
                {
                    Spawn("beacon", 40f, 40f);
                    Run("touch Btn_BEACON", "touch Btn_FIRE");
                    Host.Rig.Teleport(Program.PlayerAt, true);
                    return Run("frames 420");
                }
                // Power on, WARNING sent, voice lines off, then WATCHED sent; only WARNING shows
                // in the ship's broadcasts.
                Run("touch Sw_POWER", "touch Btn_WARNING", "set " + Root + "Broadcast voice lines off", "touch Btn_WATCHED", "frames 20");
                Assert.False(Part(ship, "BcAllowed").gameObject.activeSelf || Part(ship, "SayOn").gameObject.activeSelf);
                string log = Fire();
                Assert.Contains("Laser hit: prop Body", log);
                Assert.DoesNotContain("Say_ship_laser_firing", log);
                // Prints the ship's status, which lists its broadcasts.
                string said = Program.Run("ship");
                Assert.Contains("BROADCAST: WARNING", said);
                Assert.DoesNotContain("BROADCAST: WATCHED", said);

                // Voice lines back on; the 250 frames also let the laser cool before the second
                // shot.
                Run("set " + Root + "Broadcast voice lines on", "frames 250");     // and the laser cools
                Assert.True(Part(ship, "Bc_WATCHED").gameObject.activeInHierarchy);
                Assert.Contains("VOICE Say_ship_laser_firing: playing", Fire());
            }, "Broadcast voice lines on");
        }

        /// <summary>
        /// The microphone that Fusion reads, held in its "Input Device" preference.
        /// </summary>
        static string FusionMic() => MelonLoader.MelonPreferences.GetCategory("BONELAB Fusion").GetEntry<string>("Input Device").Value;

        [Fact]
        public void Talk_NeedsALobby_ThenGoesOnAirOnTheChosenMic_AndHandsItBack()
        {
            WithShip(false, ship =>
            {
                // Without a lobby, TALK goes on air, says it needs a lobby, and goes straight back
                // off air.
                string log = Run("touch Btn_TALK", "frames 5");
                Assert.Contains("TALK: on air. Lobby False", log);
                Assert.Contains("TALK needs a Fusion lobby", log);
                Assert.Contains("TALK: off air", log);

                // Two mics plugged in, the page's list refreshed and one of them chosen.
                Microphone.devices = new[] { "Headset Mic", "USB Mic" };
                Run("press " + Root + "Ship microphone/Refresh list");
                // The chosen entry is shown with a "> " prefix; "Same as Fusion mic" is chosen
                // before any other.
                Assert.Equal("Refresh list\n> Same as Fusion mic\nHeadset Mic\nUSB Mic", Program.Run("menu " + Root + "Ship microphone"));
                Assert.Contains("Ship microphone: USB Mic", Run("press " + Root + "Ship microphone/USB Mic"));
                // Choosing a mic renames its menu element to carry the "> " prefix.
                Assert.NotNull(Program.Element(Root + "Ship microphone/> USB Mic"));
                // A settled lobby, so TALK is allowed this time.
                Lobby(true);
                log = Run("frames 20", "touch Btn_TALK", "frames 60");
                Assert.Contains("TALK: on air. Lobby True, BoneMenu TALK option True, chosen mic \"USB Mic\"", log);
                Assert.Equal("USB Mic", FusionMic());
                Assert.Contains("Fusion reads \"USB Mic\", recording True", log);
                Assert.Contains("muted True, can talk True", log);
                Assert.True(Part(ship, "TxPanel").gameObject.activeSelf && Part(ship, "TxMuted").gameObject.activeSelf);
                // Silent past 2.5 s: the chosen mic is given up for Fusion's own.
                Assert.Contains("USB Mic gives only silence: going back to Fusion's mic for this TALK", Run("frames 100"));
                Assert.Equal("", FusionMic());
                Assert.Contains("TALK: off air", Run("touch Btn_TALK", "frames 5"));
                // The choice is put back to Fusion's mic for the tests that follow.
                Run("press " + Root + "Ship microphone/Same as Fusion mic");
            }, "TALK button (live voice) on");
        }

        [Fact]
        public void HearMyself_InALobby_PlaysTheMicFromTheShip_AndSaysSoWithoutOne()
        {
            WithShip(false, ship =>
            {
                Lobby(true);
                // With no microphone listed, hear myself only reports that it has none.
                Assert.Contains("Voice TX: no microphone to hear myself from", Run("set " + Root + "Hear myself (test) on", "frames 2"));
                Run("set " + Root + "Hear myself (test) off", "frames 2");
                Microphone.devices = new[] { "Headset Mic" };
                Assert.Contains("Voice TX: hear myself on, \"Headset Mic\" from the loudspeaker", Run("set " + Root + "Hear myself (test) on", "frames 2"));
                // The loop plays from a child of the VoiceOut part.
                AudioSource loop = Part(ship, "VoiceOut").Find("StationShip_HearSelf").GetComponent<AudioSource>();
                Assert.True(loop.isPlaying && loop.loop);
                Assert.Contains("Voice TX: hear myself off", Run("set " + Root + "Hear myself (test) off", "frames 2"));
                // Turning it off removes that child object.
                Assert.Null(Part(ship, "VoiceOut").Find("StationShip_HearSelf"));
            }, "Hear myself (test) off");
        }
    }
}
