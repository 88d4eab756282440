// Stands in for the mod loader and the game: the command loop. A person types on standard input
// what they would do in the game (open BoneMenu, press a button with a finger, spawn something,
// let time run) and reads what the mod prints.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BoneLib.BoneMenu;
using Il2CppUltEvents;
using StationShip;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace StationShipHost
{
    public static class Program
    {
        // Where things stand by default: the tower's pad is the origin, the player a little aside.
        public static readonly Vector3 PlayerAt = new Vector3(16f, 0f, 0f);
        static readonly Vector3 TowerAt = new Vector3(0f, 0f, -TowerPath.Pad.z);

        const string Help =
            "commands: menu [PATH] | press PATH | set PATH VALUE | touch [ship|tower] PART | spawn NAME [x y z] |\n" +
            "          hand [x y z [NAME]] |\n" +
            "          lift [ship|tower] COVER | look [ship|tower] PART | hold B N |\n" +
            "          despawn NAME | level NAME | frames N | ship | screen [ship|tower] PART | relay [in] [ship|tower] PART |\n" +
            "          lobby [open PORT NAME | join PORT NAME | leave] | help | quit\n" +
            "          (PATH: labels split by /, e.g. Station Ship/LAUNCH DIRECT)";

        public static void Main(string[] args)
        {
            // The microphones plugged in, if the environment names them: STATIONSHIP_MICS=Headset,USB Mic
            string mics = Environment.GetEnvironmentVariable("STATIONSHIP_MICS");
            if (!string.IsNullOrEmpty(mics)) Microphone.devices = mics.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            Host.Load();
            Host.Paced = true;
            Host.LoadLevel("Blank Hangar", PlayerAt);
            Host.Frames(2);
            Console.WriteLine(Help);
            bool echo = Console.IsInputRedirected;
            while (true)
            {
                if (!echo) Console.Write("> ");
                string line = Console.ReadLine();
                if (line == null) break;
                line = line.Trim();
                if (line.Length == 0) continue;
                if (echo) Console.WriteLine("> " + line);
                if (line == "quit") break;
                try
                {
                    string answer = Run(line);
                    if (answer.Length > 0) Console.WriteLine(answer);
                }
                catch (Exception e) { Console.WriteLine("! " + e.Message); }
            }
            Host.Quit();
        }

        // One command; its answer (empty for none).
        public static string Run(string line)
        {
            int sp = line.IndexOf(' ');
            string cmd = sp < 0 ? line : line.Substring(0, sp), rest = sp < 0 ? "" : line.Substring(sp + 1).Trim();
            switch (cmd)
            {
                case "menu":
                    {
                        if (rest.Length == 0) return Menu(Page.Root);
                        Element e = Element(rest);
                        return e is PageLinkElement l ? Menu(l.LinkedPage) : e.ElementName + (Value(e) != null ? ": " + Value(e) : "");
                    }
                case "press": Element(rest).Press(); Host.Frame(); return "";
                case "set":
                    {
                        int v = rest.LastIndexOf(' ');
                        Element e = Element(rest.Substring(0, v));
                        if (!e.Set(rest.Substring(v + 1))) return "! " + e.ElementName + " doesn't take " + rest.Substring(v + 1);
                        Host.Frame();
                        return e.ElementName + ": " + Value(e);
                    }
                case "touch": return Touch(rest);
                case "lift": return Host.Flip(Part(rest)) ? "lifted" : "put down";
                case "look": Host.Look(Part(rest)); return "";
                case "hold":
                    if (!rest.StartsWith("B ", StringComparison.OrdinalIgnoreCase)) return "! hold B N";
                    Host.HoldB(int.Parse(rest.Substring(2).Trim())); return "";
                case "spawn": return Spawn(rest);
                case "despawn": return Despawn(rest);
                case "hand": return Hand(rest);
                case "frames": Host.Frames(int.Parse(rest)); return "";
                case "level": Host.LoadLevel(rest.Length > 0 ? rest : "Blank Hangar", PlayerAt); Host.Frame(); return "level " + SceneManager.GetActiveScene().name;
                case "ship": return Ships();
                case "lobby": return Lobby(rest);
                case "screen": return ScreenText.Read(Part(rest));
                case "relay": return Relay(rest);
                case "help": return Help;
                default: return "! no command " + cmd + "\n" + Help;
            }
        }

        // ------------------------------------------------------------ BoneMenu

        public static string Value(Element e)
        {
            switch (e)
            {
                case BoolElement b: return b.Value ? "on" : "off";
                case IntElement i: return i.Value.ToString(CultureInfo.InvariantCulture);
                case FloatElement f: return f.Value.ToString("0.##", CultureInfo.InvariantCulture);
                default: return null;
            }
        }

        // The page's tree, one element a line with its value, sub-pages indented under their link.
        public static string Menu(Page page)
        {
            var sb = new System.Text.StringBuilder();
            Menu(page, "", sb);
            return sb.ToString().TrimEnd('\n');
        }

        static void Menu(Page page, string indent, System.Text.StringBuilder sb)
        {
            foreach (Element e in page.Elements)
            {
                string v = Value(e);
                sb.Append(indent).Append(e.ElementName).Append(e is PageLinkElement ? " >" : v != null ? ": " + v : "").Append('\n');
                if (e is PageLinkElement l) Menu(l.LinkedPage, indent + "  ", sb);
            }
        }

        // An element by its labels from the root page; a label may hold "/" itself.
        public static Element Element(string path)
        {
            Element found = Find(Page.Root, path);
            if (found == null) throw new ArgumentException("no menu element " + path);
            return found;
        }

        static Element Find(Page page, string path)
        {
            foreach (Element e in page.Elements)
                if (e.ElementName == path) return e;
            foreach (Element e in page.Elements)
                if (e is PageLinkElement l && path.StartsWith(e.ElementName + "/", StringComparison.Ordinal))
                {
                    Element inner = Find(l.LinkedPage, path.Substring(e.ElementName.Length + 1));
                    if (inner != null) return inner;
                }
            return null;
        }

        // ------------------------------------------------------------ the world

        static List<Transform> Spawned(string which)
        {
            var all = new List<Transform>();
            foreach (GameObject g in SceneManager.GetActiveScene().GetRootGameObjects())
                if (g.activeInHierarchy && g.name.StartsWith("StationShip_", StringComparison.Ordinal)
                    && (which == null || g.name.StartsWith(which, StringComparison.OrdinalIgnoreCase))) all.Add(g.transform);
            // By name backwards: a ship (MeridianArk) before a tower (LaunchTower), so a button both
            // have is the ship's.
            all.Sort((a, b) => string.CompareOrdinal(b.name, a.name));
            return all;
        }

        // "[ship|tower] NAME": the root name to look under (null for any), and the part's name.
        static string Which(string rest, out string part)
        {
            string[] w = rest.Split(' ', 2);
            part = w.Length == 2 ? w[1] : rest;
            if (w.Length < 2) return null;
            return w[0] == "ship" ? "StationShip_MeridianArk" : w[0] == "tower" ? "StationShip_LaunchTower" : w[0];
        }

        static string Touch(string rest)
        {
            Transform button = Part(rest, t => (t.Find("Contact") ?? t).GetComponent<TriggerEvents3D>() != null || t.Find("Cap") != null, "button");
            Host.Touch(button);
            return "";
        }

        // Any part of a spawned placeholder by its name ("[ship|tower] NAME"), the first that is
        // such a part if a test is given.
        static Transform Part(string rest, Func<Transform, bool> such = null, string kind = "part")
        {
            string which = Which(rest, out string part);
            foreach (Transform root in Spawned(which))
                foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
                    if (t.name == part && (such == null || such(t))) return t;
            throw new ArgumentException("no " + kind + " " + part + (which != null ? " on " + which : ""));
        }

        static string Spawn(string rest)
        {
            string[] w = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0)
            {
                var names = new List<string>();
                foreach (string[] n in Placeholder.Names()) names.Add(string.Join(" or ", n));
                return "spawn one of: " + string.Join(", ", names);
            }
            string root = Placeholder.RootName(w[0]);
            Vector3 at = w.Length >= 4 ? new Vector3(F(w[1]), F(w[2]), F(w[3]))
                : root == "StationShip_LaunchTower" ? TowerAt
                : root == "StationShip_MeridianArk" ? Vector3.zero
                : Host.Rig.transform.position + new Vector3(-2f, 0.5f, 2f);
            GameObject go = Host.Spawn(w[0], at);
            Host.Frame();
            return "spawned " + go.name + " at " + at.ToString("F1");
        }

        static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

        // Your right hand held at x y z, holding the nearest spawned NAME if one is given (it keeps
        // holding it until the hand is put back); "hand" alone lets go, puts it back at rest and steps back.
        static string Hand(string rest)
        {
            string[] w = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0) { Host.HandAt(null); Host.Frame(); return ""; }
            var at = new Vector3(F(w[0]), F(w[1]), F(w[2]));
            GameObject item = null;
            if (w.Length >= 4)
            {
                string name = Placeholder.RootName(w[3]);
                foreach (GameObject g in SceneManager.GetActiveScene().GetRootGameObjects())
                    if (g.activeInHierarchy && g.name.StartsWith(name, StringComparison.Ordinal)
                        && (item == null || (g.transform.position - at).sqrMagnitude < (item.transform.position - at).sqrMagnitude)) item = g;
                if (item == null) return "! no " + name + " spawned";
            }
            Host.HandAt(at, item);
            Host.Frame();
            return Host.Held != null ? "holding " + Host.Held.name : "";
        }

        // LabFusion's lobby on a loopback port: open it (player 0), join it, leave it; alone, who is in
        // it and who runs the ships.
        static string Lobby(string rest)
        {
            string[] w = rest.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
            string name = w.Length >= 3 ? w[2] : "Player";
            if (w.Length == 0)
            {
                if (!LabFusion.Network.NetworkInfo.HasServer) return "no lobby";
                var ps = new List<string>();
                foreach (LabFusion.Player.PlayerID p in LabFusion.Player.PlayerIDManager.PlayerIDs)
                    ps.Add(p.SmallID + " " + p.Metadata.Nickname.GetValue() + (p.IsMe ? " (you)" : ""));
                return "lobby: " + string.Join(", ", ps) + "; " + (ArkBus.Core.OwnerId >= 0 ? "player " + ArkBus.Core.OwnerId + " runs the ships" : "nobody runs the ships yet");
            }
            if (w[0] == "open" && w.Length >= 2) LabFusion.Network.LocalLobby.Open(int.Parse(w[1]), name);
            else if (w[0] == "join" && w.Length >= 2) LabFusion.Network.LocalLobby.Join(int.Parse(w[1]), name);
            else if (w[0] == "leave") LabFusion.Network.LocalLobby.Leave();
            else return "! lobby open PORT NAME | lobby join PORT NAME | lobby leave | lobby";
            Host.Frame();
            return "";
        }

        // Fusion's relay of an RPCEvent (the pallet's RPC_ holders, the level's RPC_LevelDoor): fired
        // here as the SDK's wiring does, the lobby carrying it to the others; "in": one coming in from
        // the lobby, as from a player whose pallet has no code mod.
        static string Relay(string rest)
        {
            bool incoming = rest.StartsWith("in ", StringComparison.Ordinal);
            if (incoming) rest = rest.Substring(3).Trim();
            Transform t = null;
            foreach (GameObject g in SceneManager.GetActiveScene().GetRootGameObjects())
                if (g.name == rest) t = g.transform;
            if (t == null) t = Part(rest);
            var e = t.GetComponent<LabFusion.Marrow.Integration.RPCEvent>();
            if (e == null) return "! " + t.name + " has no RPCEvent";
            if (incoming) { LabFusion.Network.RPCEventMessage.OnFoundRPCEvent(e); Host.Frame(); return ""; }
            bool sent = LabFusion.Network.RPCEventSender.Invoke(e);
            Host.Frame();
            return t.name + (sent ? ": relayed to the lobby" : ": not relayed");
        }

        // Each ship: where it is, its state words and the last lines of its log.
        static string Ships()
        {
            var sb = new System.Text.StringBuilder();
            MethodInfo word = typeof(Station).GetMethod("StateWord", BindingFlags.NonPublic | BindingFlags.Instance);
            MethodInfo shortWord = typeof(Station).GetMethod("StateWordShort", BindingFlags.NonPublic | BindingFlags.Instance);
            FieldInfo lines = typeof(Station).GetField("_lines", BindingFlags.NonPublic | BindingFlags.Instance);
            FieldInfo mission = typeof(Station).GetField("_mission", BindingFlags.NonPublic | BindingFlags.Instance);
            World.Each(s =>
            {
                sb.Append(s.Root.name).Append(" (ship ").Append(s.Uid).Append(") at ").Append(s.Hull.position.ToString("F1"))
                  .Append(": ").Append(shortWord.Invoke(s, null)).Append(", ").Append(word.Invoke(s, null)).Append('\n');
                foreach (string l in (List<string>)lines.GetValue(s)) sb.Append("  | ").Append(l).Append('\n');
                // The wall's mission log (kept while the console's power is on).
                foreach (string l in (List<string>)mission.GetValue(s)) sb.Append("  mission: ").Append(l).Append('\n');
            });
            if (sb.Length == 0) sb.Append("no ship\n");
            Towers(sb);
            return sb.ToString().TrimEnd('\n');
        }

        // Each tower: its sign, the ship that holds it, and the machine sounds running (their volume).
        static void Towers(System.Text.StringBuilder sb)
        {
            FieldInfo big = typeof(LaunchTower).GetField("_big", BindingFlags.NonPublic | BindingFlags.Instance);
            FieldInfo small = typeof(LaunchTower).GetField("_small", BindingFlags.NonPublic | BindingFlags.Instance);
            foreach (Transform root in Spawned("StationShip_LaunchTower"))
            {
                LaunchTower tw = World.NearestTower(root.position);
                sb.Append(root.name);
                if (tw == null || tw.Root != root) { sb.Append(": not on the mod's list\n"); continue; }
                sb.Append(" (tower ").Append(tw.Uid).Append(") at ").Append(root.position.ToString("F1"))
                  .Append(": sign \"").Append(big.GetValue(tw)).Append(" / ").Append(small.GetValue(tw)).Append('"')
                  .Append(tw.Holder != null ? ", held by ship " + tw.Holder.Uid : ", free");
                foreach (AudioSource a in root.GetComponentsInChildren<AudioSource>())
                    if (a.isPlaying) sb.Append(", ").Append(a.name).Append(" at ").Append(a.volume.ToString("0.00", CultureInfo.InvariantCulture));
                sb.Append('\n');
            }
        }

        // The pool takes back the last spawned one of that kind, as the spawn gun's despawn does.
        static string Despawn(string rest)
        {
            string name = Placeholder.RootName(rest);
            GameObject last = Array.FindLast(SceneManager.GetActiveScene().GetRootGameObjects(),
                g => g.activeInHierarchy && g.name.StartsWith(name, StringComparison.Ordinal));
            if (last == null) return "! no " + name + " spawned";
            last.GetComponent<Il2CppSLZ.Marrow.Pool.Poolee>().Despawn();
            Host.Frame();
            return "despawned " + last.name;
        }
    }
}
