using System;
using System.Collections.Generic;
using Il2CppSLZ.Marrow.Pool;
using Il2CppUltEvents;
using MelonLoader;
using UnityEngine;

namespace StationShip
{
    /// <summary>
    /// The glue between the ships and ArkCore: names every ship and tower, hands presses and asks
    /// to the host, and turns the host's words back into presses, screens and snapshots here.
    /// Without a lobby it only names things, and everything runs on this machine.
    /// </summary>
    internal static class ArkBus
    {
        public static readonly ArkCore Core = new ArkCore();

        /// <summary>Above zero while a press the bus let through is being replayed into the game: the gates wave it on.</summary>
        public static int Applying;

        private static readonly List<INetThing> Things = new List<INetThing>();
        // Every Send_ holder of every thing, by its pointer: a send fired here becomes a press of the bus
        private static readonly Dictionary<IntPtr, (INetThing Thing, string Name)> Sends = new Dictionary<IntPtr, (INetThing, string)>();
        private static float _nextPlayers;

        static ArkBus()
        {
            Core.Version = StationMod.Version;
            Core.Out = (w, reliable) => ArkNet.SendWire(w, reliable);
            Core.OutTo = (to, w) => ArkNet.SendTo(to, w);
            Core.Log = Log;
            Core.Warn = s => World.Notify(s);                         // the chat: a popup, and the console line that goes with it
            Core.Real = () => NetNow;
            Core.Run = RunIn;
            Core.Gate = (u, i, n, who) =>
            {
                INetThing t = Find(u);
                // A ship that is not here has nothing to refuse: Run says so instead
                return t == null || t.HostMay(i, n, who);
            };
            Core.Show = (u, w) => On(u, "a " + w.Kind + " word", t => t.NetIn(w));
            Core.AskIn = (u, w) => On(u, "an ask for " + w.Text, t =>
            {
                if (t is Station s) s.AskIn(w.Text, w.Nums, w.Who, w.Text2);
                else Log($"ignored an ask for {w.Text} on {u}: only ships take asks");
            });
            Core.KeyIn = (u, from, w) => On(u, "a keypad word", t => t.KeyNet(from, w));
            Core.WantState = (u, who) => On(u, "a state ask", t => t.SendSnapshot(who));
            Core.Despawn = Despawned;
            Core.Renamed = Renamed;
            Core.SayShips = SayShips;
            Core.Demoted = Demoted;
        }

        // ----------------------------------------------------------- who's who

        public static byte Me => Core.Me;

        /// <summary>This machine runs the ships: alone always, in a lobby only when it is the host.</summary>
        public static bool Boss => !Core.Lobby || Core.IsOwner;

        /// <summary>This machine's real time: the shared clock on the host, and what the clock is measured against everywhere else.</summary>
        public static float NetNow => Time.realtimeSinceStartup;

        public static LaunchTower Tower(ushort uid) => Find(uid) as LaunchTower;

        private static INetThing Find(ushort uid)
        {
            if (uid == 0) return null;
            foreach (INetThing t in Things)
                if (t.Uid == uid && !t.Disposed) return t;
            return null;
        }

        // ----------------------------------------------------------- the log

        /// <summary>A line for the console and the netlog.</summary>
        public static void Line(string s)
        {
            MelonLogger.Msg("[StationShip] " + s);
            Note(s);
        }

        /// <summary>The wire log: the netlog only.</summary>
        public static void Log(string s) => Note(s);

        private static void Note(string s)
        {
            // The netlog starts with the first lobby event; solo lines before it are dropped
            if (NetLog.Path.Length > 0 || Core.Lobby || ArkNet.InLobby) NetLog.Write(s);
        }

        // ----------------------------------------------------------- things

        /// <summary>A ship or tower joins the bus; it is named on the next Update, where it stands by then.</summary>
        public static void Add(INetThing t)
        {
            if (t == null || Things.Contains(t)) return;
            Things.Add(t);
            // Its Send_ holders: the game fires them, and in a lobby the host decides
            try
            {
                foreach (UltEventHolder h in t.RootT.GetComponentsInChildren<UltEventHolder>(true))
                    if (h.name.StartsWith("Send_")) Sends[h.Pointer] = (t, h.name.Substring(5));
            }
            catch (Exception e) { MelonLogger.Warning("[StationShip] NET: couldn't list the sends: " + e.Message); }
        }

        /// <summary>A thing leaves the bus. forget: its id is retired for good; otherwise it is only let go.</summary>
        public static void Remove(INetThing t, bool forget = true)
        {
            if (t == null) return;
            Things.Remove(t);
            var dead = new List<IntPtr>();
            foreach (var kv in Sends) if (kv.Value.Thing == t) dead.Add(kv.Key);
            foreach (IntPtr p in dead) Sends.Remove(p);
            if (t.Uid == 0) return;
            if (forget) Core.Forget(t.Uid); else Core.Drop(t.Uid);
        }

        // ----------------------------------------------------------- this machine's words

        /// <summary>A button pressed here, in a lobby: to the host, which answers with an Apply for everyone.</summary>
        public static void Press(INetThing t, int index, string name) => Core.Press(t.Uid, index, name, Time.time);

        public static void Ask(ushort uid, string what, float[] nums) => Core.Ask(uid, what, nums, "");

        /// <summary>
        /// Every UltEventHolder.Invoke asks here whether it may run. Only our Send_ holders are held:
        /// the lock has its say, and then the send runs as its RPC_ holder, at once alone, or for
        /// everyone once the host applied it in a lobby.
        /// </summary>
        public static bool SendOut(IntPtr holder)
        {
            if (!Sends.TryGetValue(holder, out var s)) return true;
            INetThing t = s.Thing;
            // A replay runs a ship's Send_ holder as the game wires it, on to its RPC_ holder. A tower's
            // holders are empty and its buttons local: its send is the bus's however the press was found
            if ((Applying > 0 && !(t is LaunchTower)) || t.Disposed) return true;
            if (!t.MaySend(s.Name)) return false;
            if (!ArkNet.InLobby) { t.RunSend(s.Name, Me); return false; }
            Core.Press(t.Uid, -1, s.Name, Time.time);                  // index -1: a send, not a button
            return false;
        }

        /// <summary>A level is here: the lobby hears hello again, and the host repeats its ships.</summary>
        public static void Loaded()
        {
            if (Core.Lobby) Core.Loaded(Time.time);
        }

        /// <summary>Every frame: the lobby comes and goes, the host is picked, unnamed things get a name.</summary>
        public static void Update()
        {
            float now = Time.time;
            bool lobby = ArkNet.InLobby;
            if (lobby && !Core.Lobby)
            {
                // Ids from before the lobby mean nothing there: the host names every ship again
                foreach (INetThing t in Things) t.Uid = 0;
                _nextPlayers = 0f;
                Core.Join(ArkNet.MyId, now);
            }
            else if (!lobby && Core.Lobby)
            {
                Core.Leave();
                foreach (INetThing t in Things) t.Uid = 0;             // named again below, by this machine alone
            }
            if (Core.Lobby)
            {
                if (now >= _nextPlayers)
                {
                    _nextPlayers = now + 1f;
                    Core.Players(ArkNet.PlayerIds(), now);
                }
                Core.Tick(now);
            }
            // A thing torn down without leaving is taken off here
            for (int i = Things.Count - 1; i >= 0; i--)
                if (Things[i].Disposed) Remove(Things[i]);
            foreach (INetThing t in Things.ToArray())
            {
                if (t.Uid != 0) continue;
                Transform r = t.RootT;
                if (r == null || !r.gameObject.activeInHierarchy) continue;
                // Fresh: built a moment ago, so it still shows what it spawned with and nobody needs to ask
                bool fresh = now - t.Born < 5f;
                ushort uid = Core.NewShip(t.Type, r.position.x, r.position.z, ArkNet.EntityId(r), fresh, now);
                if (uid != 0) t.Uid = uid;
            }
            VoiceTx.Step();
        }

        // ----------------------------------------------------------- the host's words, here

        private static void On(ushort uid, string what, Action<INetThing> a)
        {
            INetThing t = Find(uid);
            if (t == null) { Log($"ignored {what} for ship {uid}: it is not here"); return; }
            try { a(t); }
            catch (Exception e) { MelonLogger.Warning($"[StationShip] NET: {what} for ship {uid} failed: {e.Message}"); }
        }

        private static void RunIn(ushort uid, int index, string name, byte who)
        {
            // index -1 is a send (SendOut); anything else a button of the thing's list
            On(uid, name, t => { if (index >= 0) t.RunEntry(index, who); else t.RunSend(name, who); });
        }

        private static void Despawned(ushort uid)
        {
            INetThing t = Find(uid);
            if (t == null) return;
            Line($"{(t.Type == 0 ? "ship" : "tower")} {uid} is gone at the host: taken away here too");
            t.Uid = 0;                                                // its id is retired: nothing more is said about it
            Transform r = t.RootT;
            if (r == null) return;
            // A client's despawn may throw (only the server despawns while connected): then it is hidden
            try
            {
                Poolee p = r.GetComponent<Poolee>();
                if (p != null) p.Despawn(); else r.gameObject.SetActive(false);
            }
            catch { r.gameObject.SetActive(false); }
        }

        private static void Renamed(ushort was, ushort now)
        {
            INetThing t = Find(was);
            if (t == null) return;
            // A ship starts clean under its new number, as the host's did; anything else only takes it
            if (t is Station s) World.Restart(s, now);
            else t.Uid = now;
        }

        private static void SayShips()
        {
            foreach (INetThing t in Things)
            {
                Transform r = t.RootT;
                if (t.Uid == 0 || t.Disposed || r == null) continue;
                // Not fresh: a late joiner asks for the state, since this one may have changed since its spawn
                Core.Bind(t.Uid, t.Type, r.position.x, r.position.z, ArkNet.EntityId(r), false);
            }
        }

        private static void Demoted()
        {
            Line(Core.OwnerId >= 0 ? $"player {Core.OwnerId} runs the ships now: this machine follows" : "this machine stops running the ships until a host is picked");
            // What the ships did here while this machine ran them may differ from the new host's:
            // ask once for each one's state (nobody answers while no host is picked)
            foreach (INetThing t in Things)
                if (t.Uid != 0 && !t.Disposed) Core.Out(new ArkWire { Kind = ArkKind.AskState, Uid = t.Uid }, true);
        }
    }
}
