using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using BoneLib;
using Il2CppSLZ.Marrow.AI;
using Il2CppSLZ.Marrow.Pool;
using LabFusion.Network;
using StationShipHost;
using UnityEngine;
using Xunit;

namespace StationShip.Tests
{
    // Issue 10: target beacons, the laser and the warhead fired from the console, their settings,
    // the broadcast voice lines, TALK, the ship microphone page and hear myself.
    // The ship hovers a few metres up over the origin (or stands there); a beacon at (40, 0, 40) is past 30 m.
    [Collection("Host")]
    public class Issue10Tests
    {
        const string Root = "Station Ship/";

        static string Printed(Action a)
        {
            TextWriter was = Console.Out;
            var log = new StringWriter();
            Console.SetOut(log);
            try { a(); }
            finally { Console.SetOut(was); }
            return log.ToString();
        }

        static string Run(params string[] commands) => Printed(() => { foreach (string c in commands) Program.Run(c); });

        // A level with the ship (launched and stopped in the air if fly), in a user-data folder of its
        // own; the settings given are made first and put back after, and the microphones unplugged.
        static void WithShip(bool fly, Action<Transform> body, params string[] settings)
        {
            string userData = Path.Combine(Path.GetTempPath(), "stationship-i10-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("STATIONSHIP_USERDATA", userData);
            Printed(() => Host.Load());
            var was = settings.Select(s => s.Substring(0, s.LastIndexOf(' '))).ToDictionary(p => p, p => Program.Value(Program.Element(Root + p)));
            try
            {
                Transform ship = null;
                string log = Printed(() =>
                {
                    Host.LoadLevel("Issue 10", Program.PlayerAt);
                    ship = Host.Spawn("StationShip_MeridianArk", Vector3.zero).transform;
                    Host.Frames(10);
                    if (fly)
                    {
                        Program.Run("press " + Root + "LAUNCH DIRECT");
                        Host.Frames(400);
                        Program.Run("press " + Root + "STOP (hover here)");
                        Host.Frames(200);
                    }
                    foreach (string s in settings) Program.Run("set " + Root + s);
                });
                if (fly) Assert.Contains("HOLDING AT", log);
                body(ship);
            }
            finally
            {
                Printed(() =>
                {
                    foreach (var kv in was) Program.Run("set " + Root + kv.Key + " " + kv.Value);
                    LocalLobby.Leave();
                    Microphone.devices = new string[0];
                    Host.LoadLevel("Empty", Program.PlayerAt);
                    Host.Frames(2);
                });
                Environment.SetEnvironmentVariable("STATIONSHIP_USERDATA", null);
                try { Directory.Delete(userData, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }

        static Transform Spawn(string name, float x, float z) => Host.Spawn(name, new Vector3(x, 0f, z)).transform;
        static Transform Part(Transform root, string name) => Placeholder.Deep(root, name);
        static float Hp(Transform npc) => npc.GetComponent<AIBrain>().behaviour.health.cur_hp;
        static bool Burning(Transform t) => t.GetComponentsInChildren<Transform>(true).Any(c => c.name == "ArkBurn");
        static bool In(Transform ship, string state) => ship.GetComponent<Animator>().GetCurrentAnimatorStateInfo(0).IsName(state);

        // Frames while the view is watched: true if the controller rig was moved off its place in any.
        static bool Shaken(int frames, ref string log)
        {
            Transform vr = Player.ControllerRig.vrRoot;
            Vector3 rest = vr.localPosition;
            bool shook = false;
            log += Printed(() => { for (int i = 0; i < frames; i++) { Host.Frame(); shook |= vr.localPosition != rest; } });
            return shook;
        }

        // Sw_ARM, the weapon, a yield if given, FIRE; then the frames of the shot.
        static string Shoot(string weapon, string yield, int frames) =>
            Run(new[] { "touch Btn_BEACON", "touch Sw_ARM", "touch " + weapon }.Concat(yield != null ? new[] { "touch " + yield } : new string[0])
                .Concat(new[] { "touch Btn_FIRE", "frames " + frames }).ToArray());

        [Fact]
        public void Beacon_ChosenFromTheConsole_TheLaserBurnsAndKillsThere_AndTheBeaconIsUsedUp()
        {
            WithShip(true, ship =>
            {
                Transform beacon = Spawn("beacon", 40f, 40f), npc = Spawn("npc", 41f, 41f);
                Run("touch Btn_BEACON", "frames 5");
                int buzz = Player.RightController.HapticCount;
                Assert.True(Part(beacon, "LockedLight").gameObject.activeSelf);
                Vector3 strike = Part(ship, "Strike").position;
                Assert.True(Mathf.Abs(strike.x - 40f) < 0.01f && Mathf.Abs(strike.z - 40f) < 0.01f, "aim at " + strike);

                string log = Shoot("Btn_LASER", null, 420);
                Assert.True(In(ship, "Beam"));
                // The beam rigs point from the strike up to the hull's belly.
                Vector3 up = Part(ship, "ChargeFx").position - Part(ship, "Strike").position;
                Assert.True(Vector3.Angle(Part(ship, "BeamRig").up, up) < 3f);
                log += Run("frames 100");
                Assert.Contains("shot fired by me", log);
                Assert.Contains("Laser hit: prop Body", log);
                Assert.Contains("Laser hit: " + npc.name + ", HP 100 -> 0, dead", log);
                Assert.Contains("1 NPC hits, 1 NPCs killed", log);
                Assert.True(Burning(beacon) && Burning(npc));
                Assert.True(beacon.GetComponent<Poolee>().IsInPool);
                Assert.True(Player.RightController.HapticCount > buzz);   // the laser shake
            });
        }

        [Fact]
        public void Warhead_BlastsTheBeacon_KillsInReach_SoundsAndShakes()
        {
            WithShip(true, ship =>
            {
                Transform beacon = Spawn("beacon", 40f, 40f), npc = Spawn("npc", 45f, 45f), far = Spawn("npc", 100f, 40f);
                string log = Shoot("Btn_WARHEAD", "Btn_SMALL", 400);
                bool shook = Shaken(260, ref log);
                Assert.Contains("warhead at (40.00, 0.00, 40.00) (R 8 m), fired by me", log);
                Assert.Contains("Warhead hit: " + npc.name + ", HP 100 -> 0, dead", log);
                Assert.DoesNotContain(far.name + ",", log);
                Assert.Contains("shockwave done, R 8 m", log);
                Assert.Equal(100f, Hp(far));
                AudioSource wind = UnityEngine.Object.FindObjectsOfType<AudioSource>().Single(a => a.name == "StationShip_BlastWind");
                Assert.True(wind.isPlaying && wind.clip.length == 5f);
                Assert.True(shook, "the view shook");
                Assert.True(beacon.GetComponent<Poolee>().IsInPool);
            });
        }

        [Fact]
        public void Safety_RefusesAShotWithin30m_AndOffLetsItGo()
        {
            WithShip(true, ship =>
            {
                Spawn("beacon", 12f, 20f);
                string log = Shoot("Btn_LASER", null, 20);
                Assert.Contains("VOICE Say_ship_target_too_close", log);
                Assert.True(In(ship, "Idle"), "aborted");
                Assert.True(Part(ship, "TooClose").gameObject.activeSelf);

                log = Run("set " + Root + "Safety (30 m limit) off", "frames 100");
                Assert.False(Part(ship, "SafeOn").gameObject.activeSelf);
                Run("touch Btn_FIRE", "frames 360");
                Assert.True(In(ship, "Beam"), "fires");
            }, "Safety (30 m limit) on");
        }

        [Fact]
        public void WarheadSettings_Damage_HurtMe_PushMe_NoObjects_NoShake()
        {
            WithShip(true, ship =>
            {
                Transform beacon = Spawn("beacon", 40f, 40f), npc = Spawn("npc", 45f, 40f);
                string log = Shoot("Btn_WARHEAD", null, 400);
                bool shook = Shaken(300, ref log);
                Assert.Contains("(R 18 m)", log);
                Assert.Contains("Warhead hit: " + npc.name + ", HP 100 -> 50 of 100", log);
                Assert.Equal(50f, Hp(npc));
                Assert.Contains("Warhead hit: me at", log);
                Assert.True(Host.Rig.health.curr_Health < 100f);
                // Only my own bodies are thrown: the beacon's stays put.
                Assert.Matches(@"shockwave done, R 18 m: \d+ bodies, [1-9]\d* thrown, 0 NPCs killed, 1 hurt", log);
                Assert.Equal(Vector3.zero, Part(beacon, "Body").GetComponent<Rigidbody>().velocity);
                Assert.False(shook);
            }, "Damage (100 = lethal) 50", "Can hurt you on", "Shockwave pushes me on", "Shockwave pushes objects off", "Laser shake off");
        }

        [Fact]
        public void LaserSettings_Radius_NoNpcDamage_NoShake()
        {
            WithShip(true, ship =>
            {
                Spawn("beacon", 40f, 40f);
                Transform npc = Spawn("npc", 46f, 40f), food = Spawn("food", 34f, 40f);
                int buzz = Player.RightController.HapticCount;
                string log = Shoot("Btn_LASER", null, 520);
                Assert.Contains("ticks, 0 NPC hits, 0 NPCs killed", log);
                Assert.DoesNotContain("Laser hit: NPC_Ford", log);
                Assert.Equal(100f, Hp(npc));
                Assert.NotEqual(Vector3.zero, Part(food, "Body").GetComponent<Rigidbody>().velocity);   // 6 m off, inside 8 m
                Assert.True(Burning(npc));
                Assert.Equal(buzz, Player.RightController.HapticCount);
            }, "Laser radius (m) 8", "Damage NPCs off", "Laser shake off");
        }

        [Fact]
        public void BroadcastVoiceLines_OffSilencesTheBroadcastsAndTheShotsLines()
        {
            // Parked, so that the player may step out from under the ship before the beam.
            WithShip(false, ship =>
            {
                string Fire()
                {
                    Spawn("beacon", 40f, 40f);
                    Run("touch Btn_BEACON", "touch Btn_FIRE");
                    Host.Rig.Teleport(Program.PlayerAt, true);
                    return Run("frames 420");
                }
                Run("touch Sw_POWER", "touch Btn_WARNING", "set " + Root + "Broadcast voice lines off", "touch Btn_WATCHED", "frames 20");
                Assert.False(Part(ship, "BcAllowed").gameObject.activeSelf || Part(ship, "SayOn").gameObject.activeSelf);
                string log = Fire();
                Assert.Contains("Laser hit: prop Body", log);
                Assert.DoesNotContain("Say_ship_laser_firing", log);
                string said = Program.Run("ship");
                Assert.Contains("BROADCAST: WARNING", said);
                Assert.DoesNotContain("BROADCAST: WATCHED", said);

                Run("set " + Root + "Broadcast voice lines on", "frames 250");     // and the laser cools
                Assert.True(Part(ship, "Bc_WATCHED").gameObject.activeInHierarchy);
                Assert.Contains("VOICE Say_ship_laser_firing: DID NOT START", Fire());
            }, "Broadcast voice lines on");
        }

        static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        // A lobby of one, settled (the mod waits 2 s of real time for it).
        static void Lobby()
        {
            LocalLobby.Open(FreePort(), "Pilot");
            Host.Frame();
            Thread.Sleep(2100);
            Host.Frames(2);
        }

        static string FusionMic() => MelonLoader.MelonPreferences.GetCategory("BONELAB Fusion").GetEntry<string>("Input Device").Value;

        [Fact]
        public void Talk_NeedsALobby_ThenGoesOnAirOnTheChosenMic_AndHandsItBack()
        {
            WithShip(false, ship =>
            {
                string log = Run("touch Btn_TALK", "frames 5");
                Assert.Contains("TALK: on air. Lobby False", log);
                Assert.Contains("TALK needs a Fusion lobby", log);
                Assert.Contains("TALK: off air", log);

                // Two mics plugged in, the page's list refreshed and one of them chosen.
                Microphone.devices = new[] { "Headset Mic", "USB Mic" };
                Run("press " + Root + "Ship microphone/Refresh list");
                Assert.Equal(new[] { "Refresh list", "> Same as Fusion mic", "Headset Mic", "USB Mic" },
                    Program.Menu(((BoneLib.BoneMenu.PageLinkElement)Program.Element(Root + "Ship microphone")).LinkedPage).Split('\n'));
                Assert.Contains("Ship microphone: USB Mic", Run("press " + Root + "Ship microphone/USB Mic"));
                Assert.NotNull(Program.Element(Root + "Ship microphone/> USB Mic"));
                Printed(Lobby);
                log = Run("frames 20", "touch Btn_TALK", "frames 60");
                Assert.Contains("TALK: on air. Lobby True, BoneMenu TALK option True, chosen mic \"USB Mic\"", log);
                Assert.Contains("TALK mic: USB Mic", log);
                Assert.Equal("USB Mic", FusionMic());
                Assert.Contains("Fusion reads \"USB Mic\", recording True", log);
                Assert.Contains("muted True, can talk True", log);
                Assert.True(Part(ship, "TxPanel").gameObject.activeSelf && Part(ship, "TxMuted").gameObject.activeSelf);
                // Silent past 2.5 s: the chosen mic is given up for Fusion's own.
                log = Run("frames 100");
                Assert.Contains("USB Mic gives only silence: going back to Fusion's mic for this TALK", log);
                Assert.Equal("", FusionMic());
                Assert.Contains("TALK: off air", Run("touch Btn_TALK", "frames 5"));
                Run("press " + Root + "Ship microphone/Same as Fusion mic");
            }, "TALK button (live voice) on");
        }

        [Fact]
        public void HearMyself_InALobby_PlaysTheMicFromTheShip_AndSaysSoWithoutOne()
        {
            WithShip(false, ship =>
            {
                Printed(Lobby);
                string log = Run("set " + Root + "Hear myself (test) on", "frames 2");
                Assert.Contains("Voice TX: no microphone to hear myself from", log);
                Run("set " + Root + "Hear myself (test) off", "frames 2");

                Microphone.devices = new[] { "Headset Mic" };
                log = Run("set " + Root + "Hear myself (test) on", "frames 2");
                Assert.Contains("Voice TX: hear myself on, \"Headset Mic\" from the loudspeaker", log);
                AudioSource loop = Part(ship, "VoiceOut").Find("StationShip_HearSelf").GetComponent<AudioSource>();
                Assert.True(loop.isPlaying && loop.loop && loop.clip.frequency == 16000);
                Assert.Contains("Voice TX: hear myself off", Run("set " + Root + "Hear myself (test) off", "frames 2"));
                Assert.Null(Part(ship, "VoiceOut").Find("StationShip_HearSelf"));
            }, "Hear myself (test) off");
        }
    }
}
