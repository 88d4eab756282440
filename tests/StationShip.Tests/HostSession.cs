using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using BoneLib.BoneMenu;
using StationShipHost;
using UnityEngine;

namespace StationShip.Tests
{
    // Tests that drive the mod through the host share its static state (the loaded mod, the level,
    // the clock): they run alone, one at a time.
    [Xunit.CollectionDefinition("Host", DisableParallelization = true)]
    public class HostCollection { }

    // What the host tests share (used with "using static"): a user-data folder, the mod and a level,
    // the host's commands and what they print, and a second host program as another player's game.
    internal static class HostSession
    {
        // What the mod prints while the action runs.
        public static string Printed(Action a)
        {
            TextWriter was = Console.Out;
            var log = new StringWriter();
            Console.SetOut(log);
            try { a(); }
            finally { Console.SetOut(was); }
            return log.ToString();
        }

        // The host's commands, one a line, and all they printed (with their answers).
        public static string Do(params string[] lines) => Printed(() =>
        {
            foreach (string l in lines)
            {
                string answer = Program.Run(l);
                if (answer.Length > 0) Console.WriteLine(answer);
            }
        });

        // Frames until the mod prints the line (at most max frames); what it printed.
        public static string Until(string line, int max)
        {
            TextWriter was = Console.Out;
            var log = new StringWriter();
            var all = log.GetStringBuilder();
            Console.SetOut(log);
            try
            {
                for (int i = 0; i < max; i++)
                {
                    int from = all.Length;
                    Host.Frame();
                    if (all.ToString(from, all.Length - from).Contains(line)) return all.ToString();
                }
            }
            finally { Console.SetOut(was); }
            throw new Xunit.Sdk.XunitException("no \"" + line + "\" in " + max + " frames:\n" + all.ToString(Math.Max(0, all.Length - 3000), Math.Min(all.Length, 3000)));
        }

        // A new folder's path in the temp folder (not made yet).
        public static string TempFolder() => Path.Combine(Path.GetTempPath(), "stationship-" + Guid.NewGuid().ToString("N"));

        // A user-data folder of the test's own, for the mod in this process.
        public static string NewUserData()
        {
            string userData = TempFolder();
            Environment.SetEnvironmentVariable("STATIONSHIP_USERDATA", userData);
            return userData;
        }

        // A user-data folder, the mod loaded (once a process) and the level; the folder.
        public static string Open(string level)
        {
            string userData = NewUserData();
            Printed(() => { Host.Load(); Host.LoadLevel(level, Program.PlayerAt); });
            return userData;
        }

        // An empty level after (the ships leave the mod's lists and the bus), the user-data folder gone.
        public static void Close(string userData, int frames = 2)
        {
            Printed(() => { Host.LoadLevel("Empty", Program.PlayerAt); Host.Frames(frames); });
            Environment.SetEnvironmentVariable("STATIONSHIP_USERDATA", null);
            Delete(userData);
        }

        public static void Delete(string folder)
        {
            try { Directory.Delete(folder, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }

        // A ship spawned at the origin and settled.
        public static GameObject SpawnShip()
        {
            GameObject ship = Host.Spawn("StationShip_MeridianArk", Vector3.zero);
            Host.Frames(10);
            return ship;
        }

        // The ship spawned last (the host numbers each kind's copies in the process: "[2]", "[3]", ...).
        public static Station Ship()
        {
            Station found = null;
            World.Each(s => found = s);
            return found;
        }

        public static Transform Part(Transform root, string name) => Placeholder.Deep(root, name);

        // A menu page's item by the start of its label (labels that show a value change).
        public static Element Item(string page, string prefix) =>
            ((PageLinkElement)Program.Element(page.TrimEnd('/'))).LinkedPage.Elements.First(e => e.ElementName.StartsWith(prefix, StringComparison.Ordinal));

        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        // Another player's game on this machine: the built host next to the tests, typed to through its
        // standard input, in its own user-data folder; each line it prints goes to heard.
        public static Process OtherHost(string userData, Action<string> heard)
        {
            string dotnet = Path.GetFileNameWithoutExtension(Environment.ProcessPath) == "dotnet" ? Environment.ProcessPath : "dotnet";
            var si = new ProcessStartInfo(dotnet, "\"" + Path.Combine(AppContext.BaseDirectory, "StationShip.Host.dll") + "\"")
            {
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
            };
            si.Environment["STATIONSHIP_USERDATA"] = userData;
            Process p = Process.Start(si);
            p.OutputDataReceived += (s, e) => { if (e.Data != null) heard(e.Data); };
            p.ErrorDataReceived += (s, e) => { if (e.Data != null) heard(e.Data); };
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            return p;
        }
    }
}
