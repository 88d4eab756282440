/*
 * Runs two hosts on loopback as two lobby players: this test process, paced to the game's frame
 * rate, and a second host process driven through its standard input. Each has its own user-data
 * folder. The constructor sends console output into _log, loads the mod and a level, and Dispose
 * quits the peer, leaves the lobby and puts the console back; the peer starts only when Other is
 * first used. Tests open or join lobbies, wait with Until while this side runs frames, and compare
 * what each side printed, the ship's state and the peer's netlog. They check who runs the ships,
 * that the other player's presses run once on the owner, and how ownership moves when players
 * leave.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using LabFusion.Network;
using StationShipHost;
using UnityEngine;
using Xunit;
using static StationShip.Tests.HostSession;

namespace StationShip.Tests
{
    // Lobby sync between two host programs on loopback: this test process is one player, a second
    // host (the built host next to the tests, typed to through its standard input) the other.
    [Collection("Host")]
    public class LobbySyncTests : IDisposable
    {
        private const string Root = "Station Ship/";
        /// <summary>
        /// xUnit makes a new instance for each test, so every test gets its own folder and free
        /// port.
        /// </summary>
        private readonly string _userData = NewUserData();
        private readonly int _port = FreePort();
        /// <summary>
        /// The console writer in place before capture, put back in Dispose.
        /// </summary>
        private readonly TextWriter _was = Console.Out;
        private readonly StringWriter _log = new StringWriter();
        private Peer _peer;

        // The other player: a host program with its own user-data folder.
        private sealed class Peer : IDisposable
        {
            private readonly Process _p;
            private readonly List<string> _lines = new List<string>();
            public readonly string UserData = TempFolder();

            public Peer()
            {
                // Lines are added under a lock because Do reads the list while this callback fills
                // it.
                _p = OtherHost(UserData, l => { lock (_lines) _lines.Add(l); });
            }

            // One command; what the peer printed for it, up to its answer to a "help" sent after it.
            // This player's frames run (at the game's pace) meanwhile.
            public string Do(string line)
            {
                // Do notes where its output starts and sends the command, then help; the peer's
                // echo "> help" marks the end of the command's lines.
                int from;
                lock (_lines) from = _lines.Count;
                _p.StandardInput.WriteLine(line);
                _p.StandardInput.WriteLine("help");
                string said = null;
                Assert.True(Until(() =>
                {
                    lock (_lines)
                    {
                        int end = _lines.FindIndex(from, l => l == "> help");
                        // At least one line after the echo is also awaited, so help has been
                        // answered before the command's lines are taken.
                        if (end < 0 || end + 1 >= _lines.Count) return false;
                        said = string.Join("\n", _lines.GetRange(from, end - from));
                        return true;
                    }
                }, 20), "the other host didn't answer " + line);
                return said;
            }

            public void Dispose()
            {
                try
                {
                    // quit gives the peer 5 s to exit before it is killed; an
                    // InvalidOperationException from a process that has already ended is ignored.
                    _p.StandardInput.WriteLine("quit");
                    if (!_p.WaitForExit(5000)) _p.Kill();
                }
                catch (InvalidOperationException) { }
                _p.Dispose();
                Delete(UserData);
            }
        }

        public LobbySyncTests()
        {
            // This player's output goes to a synchronized writer, so Mine can be read while frames
            // are printing.
            Console.SetOut(TextWriter.Synchronized(_log));
            Host.Load();
            Host.LoadLevel("Lobby sync", Program.PlayerAt);
            // Paced makes frames run at the game's pace, like the peer's.
            Host.Paced = true;
        }

        public void Dispose()
        {
            _peer?.Dispose();
            LocalLobby.Leave();
            Host.Paced = false;
            Console.SetOut(_was);
            Close(_userData, 3);
        }

        /// <summary>
        /// The peer process starts on first use, so a test that never touches Other starts none.
        /// </summary>
        private Peer Other => _peer ??= new Peer();
        private string Mine => _log.ToString();

        // This player's frames until the condition holds; false once the time is up.
        private static bool Until(Func<bool> ok, double seconds = 15)
        {
            // The limit is wall-clock time; each check that is not yet true runs one frame.
            var sw = Stopwatch.StartNew();
            while (!ok())
            {
                if (sw.Elapsed.TotalSeconds > seconds) return false;
                Host.Frame();
            }
            return true;
        }

        /// <summary>
        /// Counts plain-text occurrences of line, escaped so it is not read as a pattern.
        /// </summary>
        private static int Count(string text, string line) => Regex.Matches(text, Regex.Escape(line)).Count;

        /// <summary>
        /// Takes the y from the first ") at (x, y," in a ship answer, parsed with the invariant
        /// culture, so "…) at (1.0, 12.5, 3.0)" gives 12.5.
        /// </summary>
        private static float Height(string shipAnswer) =>
            float.Parse(Regex.Match(shipAnswer, @"\) at \([-\d.]+, ([-\d.]+),").Groups[1].Value, CultureInfo.InvariantCulture);

        private static string Read(string file)
        {
            // FileShare.ReadWrite lets the netlog be read while the peer still has it open for
            // writing.
            using var f = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            return new StreamReader(f).ReadToEnd();
        }

        // Both players run frames until they agree on who runs the ships, and the ship here has its name.
        private void Agreed(int owner)
        {
            string said = "";
            Assert.True(Until(() =>
            {
                // Each round the peer runs 10 frames and reports its lobby; it must name the same
                // owner as this side, and the ship here must have a nonzero uid.
                said = Other.Do("frames 10") + "\n" + Other.Do("lobby");
                return said.Contains("player " + owner + " runs the ships") && ArkBus.Core.OwnerId == owner && Ship().Uid != 0;
            }, 20), "no agreement: " + said);
        }

        // This player opens a lobby with a ship; the other joins with the same ship.
        private void OpenWithPeer()
        {
            // The peer joins on the same port after this side opens the lobby and spawns the ship.
            Program.Run("lobby open " + _port + " Alice");
            Host.Spawn("StationShip_MeridianArk", Vector3.zero);
            Other.Do("lobby join " + _port + " Bob");
            Other.Do("spawn ship");
            // Player 0, who opened the lobby, must run the ships.
            Agreed(0);
        }

        [Fact]
        public void OnePlayerRunsTheShips_TheOthersPressAndAskRunThereOnce_AndTheStateAndFlightComeBack()
        {
            OpenWithPeer();
            Assert.True(ArkBus.Core.IsOwner);
            Assert.Contains("(ship " + Ship().Uid + ")", Other.Do("ship"));

            // The peer's press must run here exactly once and its airlock change must come back to
            // the peer, while the press line itself never prints there.
            string there = Other.Do("touch Btn_AIRROOM") + Other.Do("frames 10");      // a button, pressed over there
            Assert.Equal(1, Count(Mine, "AIRLOCK AirRoom pressed"));
            Assert.Contains("airlock Idle -> InnerOpen", there);
            Assert.DoesNotContain("AIRLOCK AirRoom pressed", there);                       // it ran here, not there

            there = Other.Do("press " + Root + "LAUNCH DIRECT") + Other.Do("frames 10");   // a menu ask
            // A menu ask from the peer runs once here, and its countdown text reaches the peer
            // too.
            Assert.Equal(1, Count(Mine, "LAUNCH IN 5 S"));
            Assert.Contains("LAUNCH IN 5 S", there);

            // Through the countdown and a second of the climb, on both at the game's pace.
            Other.Do("frames 400");
            Other.Do("frames 50");
            there = Other.Do("ship");
            Assert.Contains("CLIMBING", there);
            float mine = Ship().Hull.position.y;
            Assert.True(mine > 8f, "not climbing here: " + mine);
            // Both sides' heights must agree within 3 m, and the height here must be above 8 m.
            Assert.InRange(Height(there), mine - 3f, mine + 3f);
        }

        [Fact]
        public void APlayerLeaving_TheOwnerRunsOn_TheOwnerLeaving_TheOtherTakesOver()
        {
            OpenWithPeer();
            Assert.Contains("no lobby", Other.Do("lobby leave") + Other.Do("lobby"));
            // After the peer leaves, this side waits until Lines gives a single entry and stays
            // owner.
            Assert.True(Until(() => ArkBus.Core.Lines(Time.time).Count == 1));
            Assert.True(ArkBus.Core.IsOwner);
            // The one who left runs its ship by itself.
            Assert.Contains("AIRLOCK AirRoom pressed", Other.Do("press " + Root + "Airlock: inner door open/close"));
            // The peer's press then runs only on the peer, and nothing reaches this side.
            Assert.Equal(0, Count(Mine, "AIRLOCK AirRoom pressed"));

            // The other way round: the other player opens a lobby and runs the ships, this one joins; then it goes.
            LocalLobby.Leave();
            int port = FreePort();
            Other.Do("lobby open " + port + " Bob");
            Program.Run("lobby join " + port + " Alice");
            Agreed(0);
            // Joined rather than opened, this side is not Boss; once the peer leaves and the lobby
            // closes it becomes Boss and runs a launch itself.
            Assert.False(Ship().Boss);
            Other.Do("lobby leave");
            Assert.True(Until(() => !ArkBus.Core.Lobby));
            Assert.Contains("[LabFusion] the lobby was closed", Mine);
            Assert.True(Ship().Boss);
            // Only output from here on is searched for the launch line.
            int from = Mine.Length;
            Program.Run("press " + Root + "LAUNCH DIRECT");
            Assert.Contains("LAUNCH IN 5 S", Mine.Substring(from));
        }

        [Fact]
        public void ALateJoiner_LearnsTheShipAndItsState()
        {
            Program.Run("lobby open " + _port + " Alice");
            Host.Spawn("StationShip_MeridianArk", Vector3.zero);
            // This side must own its ship and have given it a uid before launching.
            Assert.True(Until(() => ArkBus.Core.IsOwner && Ship().Uid != 0));
            Program.Run("press " + Root + "LAUNCH DIRECT");
            Host.Frames(300);
            // Launched and locked before the other player joins, so the joiner has to learn both.
            Program.Run("press " + Root + "Ship lock (keypad)/Lock my ship");

            Other.Do("lobby join " + _port + " Carol");
            Other.Do("spawn ship");
            Agreed(0);
            string there = Other.Do("frames 10") + Other.Do("ship");
            Assert.Contains("StationShip_MeridianArk (ship " + Ship().Uid + ")", there);
            Assert.Contains("CLIMBING", there);
            Assert.True(Height(there) > 8f, there);
            Assert.Contains("] LOCKED", Other.Do("press " + Root + "Ship lock (keypad)/Lock state of the nearest ship"));
            // The peer's netlog sits in MeridianArk under its user-data folder and records the
            // host-given uid and a single state take-over.
            string netlog = Read(Path.Combine(Other.UserData, "MeridianArk", "netlog.txt"));
            Assert.Contains("this ship is " + Ship().Uid + ", as the host named it", netlog);
            Assert.Contains("took ship " + Ship().Uid + "'s state once", netlog);
        }

        [Fact]
        public void NetDebug_DrawsTheLobbyOnTheLogScreen_AndTheNetlogHoldsTheLines()
        {
            // Before any lobby the peer has no netlog yet.
            Assert.Contains("No netlog yet", Other.Do("press " + Root + "Where is my netlog?"));
            OpenWithPeer();
            Other.Do("set " + Root + "Net debug (console screen) on");
            // With net debug on, the peer's log screen shows the lobby version, the ship uid with
            // host P0, and a ping; turned off, it goes back to SYSTEMS READY.
            string screen = Other.Do("frames 30") + Other.Do("screen ModOverlay_Log");
            Assert.Contains("NET LOBBY V1.6.2", screen);
            Assert.Contains("SHIP " + Ship().Uid + "  HOST P0", screen);
            Assert.Matches(@"PING \d+ MS", screen);
            Other.Do("set " + Root + "Net debug (console screen) off");
            Assert.Contains("SYSTEMS READY", Other.Do("frames 30") + Other.Do("screen ModOverlay_Log"));

            string file = Path.Combine(Other.UserData, "MeridianArk", "netlog.txt");
            Assert.Contains("] " + file, Other.Do("press " + Root + "Where is my netlog?"));
            string netlog = Read(file);
            Assert.Contains("joined a lobby as player 1, version 1.6.2", netlog);
            Assert.Contains("player 0 runs the ships", netlog);
        }

        [Fact]
        public void FusionsButtonRelays_ForTheModsObjectsAreShut()
        {
            OpenWithPeer();
            // The peer does not relay button presses for the ship's objects, so nothing arrives
            // here.
            Assert.Contains("RPC_AirRoom: not relayed", Other.Do("relay ship RPC_AirRoom"));
            Assert.DoesNotContain("relay for RPC_AirRoom", Mine);

            // One for the ship coming in, as from a player whose pallet has no code mod.
            Program.Run("relay in ship RPC_AirRoom");
            Assert.Contains("[WARNING] [StationShip] NET: ignored 1 button relay(s), last RPC_AirRoom: someone in this lobby is on an older version or has the pallet without the code mod", Mine);
            Assert.DoesNotContain("relay for RPC_AirRoom", Mine);
        }

        [Fact]
        public void OutsideALobby_EverythingRunsHere()
        {
            Host.Spawn("StationShip_MeridianArk", Vector3.zero);
            Host.Frames(5);
            // Outside a lobby, presses and asks run here once each, and Asked does not rise.
            int asked = ArkBus.Core.Asked;
            Program.Run("touch Btn_AIRROOM");
            Program.Run("press " + Root + "LAUNCH DIRECT");
            Assert.Equal(1, Count(Mine, "AIRLOCK AirRoom pressed"));
            Assert.Equal(1, Count(Mine, "LAUNCH IN 5 S"));
            Assert.False(ArkBus.Core.Lobby);
            Assert.True(Ship().Boss);
            Assert.NotEqual(0, Ship().Uid);
            Assert.Equal(asked, ArkBus.Core.Asked);
        }
    }
}
