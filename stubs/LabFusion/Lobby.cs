// Stand-in for LabFusion's lobby and network layer: a small working lobby between host programs on
// this machine. One host opens it on a loopback TCP port, others join; each is a player with a small
// id (the opener is 0) and a name. Relayed module messages travel as length-prefixed frames
// [route kind][target][sender][handler tag][payload]; joiners send to the opener, who passes them on.
// Each player's head position goes to the others every Pump (their rig there), and damage sent to a
// player goes to that player, whose health takes it.
// Received messages wait in a queue until the host calls LocalLobby.Pump on its main thread.
// Unreliable messages are carried like reliable ones (TCP).
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Il2CppSLZ.Marrow;
using LabFusion.Entities;
using LabFusion.Network.Serialization;
using LabFusion.Player;
using LabFusion.RPC;
using LabFusion.SDK.Modules;
using MelonLoader;
using UnityEngine;

namespace LabFusion.Network
{
    public static class NetworkInfo
    {
        public static bool HasServer => LocalLobby.Active;
        public static bool IsHost => LocalLobby.Active && LocalLobby.Hosting;
    }

    // Used by the host: Open or Join a lobby, Pump it every frame, Leave it.
    public static class LocalLobby
    {
        private static readonly object Gate = new object();
        private static readonly ConcurrentQueue<Action> Inbox = new ConcurrentQueue<Action>();
        private static readonly List<LobbyWire> Peers = new List<LobbyWire>();  // opener: every joiner; joiner: the opener
        private static readonly SortedDictionary<byte, string> Names = new SortedDictionary<byte, string>();
        private static object _session;  // a new one each open/join, so news from an old connection is dropped
        private static TcpListener _listener;
        private static byte _me;
        private static Transform _head;        // the local player's head, shown to the others
        private static Health _health;          // what damage sent to us takes from

        // Used by the host: the local player's rig, its head and its health.
        public static void SetRig(Transform head, Health health)
        {
            _head = head;
            _health = health;
        }

        internal static bool Active { get; private set; }
        internal static bool Hosting { get; private set; }

        // Used by the host: opens a lobby on 127.0.0.1:port as player 0 (throws if the port is taken).
        public static void Open(int port, string name)
        {
            Leave();
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            object session = new object();
            lock (Gate)
            {
                _session = session;
                _listener = listener;
                _me = 0;
                Names[0] = name ?? "";
                Active = true;
                Hosting = true;
            }
            PlayerIDManager.Set(0, Names);
            Start(() =>
            {
                try
                {
                    while (true)
                    {
                        LobbyWire w = new LobbyWire(listener.AcceptTcpClient());
                        Start(() => HostRead(session, w));
                    }
                }
                catch (Exception) { }  // the listener was stopped
            });
            MelonLogger.Msg($"[LabFusion] lobby open on 127.0.0.1:{port}, you are player 0");
        }

        // Used by the host: joins the lobby on 127.0.0.1:port (throws if nobody answers within 5 s).
        public static void Join(int port, string name)
        {
            Leave();
            TcpClient tcp = new TcpClient();
            tcp.Connect(IPAddress.Loopback, port);
            LobbyWire host = new LobbyWire(tcp);
            host.Send(new Frame { Kind = FrameKind.Hello, Tag = name ?? "" });
            tcp.ReceiveTimeout = 5000;
            object session = new object();
            byte? me = null;
            List<KeyValuePair<byte, string>> players = null;
            try
            {
                while (me == null || players == null)
                {
                    Frame f = host.Read() ?? throw new IOException("the lobby closed the connection");
                    if (f.Kind == FrameKind.Welcome) me = f.Target;
                    else if (f.Kind == FrameKind.Players) players = Frame.ReadPlayers(f.Payload);
                    else Take(session, f);
                }
            }
            catch (Exception)
            {
                host.Close();
                throw;
            }
            tcp.ReceiveTimeout = 0;
            lock (Gate)
            {
                _session = session;
                _me = me.Value;
                Peers.Add(host);
                Active = true;
                Hosting = false;
            }
            PlayerIDManager.Set(_me, players);
            Start(() => JoinerRead(session, host));
            MelonLogger.Msg($"[LabFusion] joined the lobby on 127.0.0.1:{port} as player {_me}");
        }

        // Used by the host: closes the lobby (opener) or leaves it (joiner); nothing if not in one.
        public static void Leave()
        {
            bool was;
            lock (Gate)
            {
                was = Active;
                _session = null;
                _listener?.Stop();
                _listener = null;
                foreach (LobbyWire w in Peers) w.Close();
                Peers.Clear();
                Names.Clear();
                Active = false;
                Hosting = false;
            }
            if (!was) return;
            PlayerIDManager.Set(null, Names);
            MelonLogger.Msg("[LabFusion] left the lobby");
        }

        // Used by the host once a frame on its main thread: applies player changes and runs the
        // registered handlers for the messages that came in.
        public static void Pump()
        {
            while (Inbox.TryDequeue(out Action a))
            {
                try { a(); }
                catch (Exception e) { MelonLogger.Warning("[LabFusion] message handler failed: " + e.Message); }
            }
            if (!Active || _head == null) return;
            Vector3 at = _head.position;
            NetWriter w = new NetWriter();
            w.SerializeValue(ref at);
            Frame f = new Frame { Kind = FrameKind.Pose, Sender = _me, Payload = w.ToArray() };
            SendWhere(f, x => true);
        }

        // Damage for one player: to the opener, who passes it on (or takes it, if it is theirs).
        internal static void SendDamage(byte target, float damage)
        {
            NetWriter w = new NetWriter();
            w.SerializeValue(ref damage);
            Frame f = new Frame { Kind = FrameKind.Damage, Target = target, Sender = _me, Payload = w.ToArray() };
            lock (Gate) if (!Active || target == _me) return;
            SendWhere(f, x => !Hosting || x.Id == target);
        }

        private static void Pose(byte from, byte[] payload)
        {
            Vector3 at = default;
            new NetReader(payload).SerializeValue(ref at);
            NetworkPlayer.Pose(from, at);
        }

        private static void Hurt(byte from, byte[] payload)
        {
            float d = 0f;
            new NetReader(payload).SerializeValue(ref d);
            if (_health == null) return;
            _health.TAKEDAMAGE(d);
            MelonLogger.Msg($"[LabFusion] player {from} hurt you: {d:0} damage, health {_health.curr_Health:0} of {_health.max_Health:0}");
        }

        internal static void Send(MessageRoute route, string tag, byte[] payload)
        {
            Frame f = new Frame
            {
                Kind = route.ToOne ? FrameKind.ToOne : FrameKind.ToOthers,
                Target = route.Target, Sender = _me, Tag = tag, Payload = payload
            };
            lock (Gate) if (!Active || (route.ToOne && route.Target == _me)) return;
            SendWhere(f, w => !Hosting || !route.ToOne || w.Id == route.Target);
        }

        // The peers that pass the test are picked under the lock, and sent to outside it.
        private static void SendWhere(Frame f, Func<LobbyWire, bool> which)
        {
            List<LobbyWire> to = new List<LobbyWire>();
            lock (Gate) foreach (LobbyWire w in Peers) if (which(w)) to.Add(w);
            foreach (LobbyWire w in to) w.Send(f);
        }

        private static void Start(ThreadStart run)
        {
            new Thread(run) { IsBackground = true, Name = "LabFusion lobby" }.Start();
        }

        private static void Post(object session, Action a)
        {
            Inbox.Enqueue(() => { if (_session == session) a(); });
        }

        // A frame for this player: handled on the main thread at the next Pump.
        private static void Take(object session, Frame m)
        {
            if (m.Kind == FrameKind.Pose) Post(session, () => Pose(m.Sender, m.Payload));
            else if (m.Kind == FrameKind.Damage) Post(session, () => Hurt(m.Sender, m.Payload));
            else if (m.Kind == FrameKind.ToOthers || m.Kind == FrameKind.ToOne)
                Post(session, () => ModuleMessageManager.Deliver(m.Tag, m.Sender, m.Payload));
        }

        private static void PostPlayers(object session)
        {
            List<KeyValuePair<byte, string>> snap = new List<KeyValuePair<byte, string>>(Names);
            Post(session, () => PlayerIDManager.Set(_me, snap));
        }

        // Under Gate: tells every joiner who is in the lobby now.
        private static void SendPlayers()
        {
            Frame f = new Frame { Kind = FrameKind.Players, Payload = Frame.WritePlayers(Names) };
            foreach (LobbyWire w in Peers) w.Send(f);
        }

        // The opener's side of one joiner's connection.
        private static void HostRead(object session, LobbyWire wire)
        {
            try
            {
                Frame f;
                while ((f = wire.Read()) != null)
                {
                    if (f.Kind == FrameKind.Hello)
                    {
                        lock (Gate)
                        {
                            if (_session != session || wire.Id != LobbyWire.NoId) break;
                            byte id = 1;
                            while (Names.ContainsKey(id) && id < LobbyWire.NoId) id++;
                            if (id == LobbyWire.NoId) break;  // full
                            wire.Id = id;
                            Names[id] = f.Tag ?? "";
                            Peers.Add(wire);
                            wire.Send(new Frame { Kind = FrameKind.Welcome, Target = id });
                            SendPlayers();
                            PostPlayers(session);
                        }
                        MelonLogger.Msg($"[LabFusion] player {wire.Id} ({f.Tag}) joined");
                        continue;
                    }
                    if (wire.Id == LobbyWire.NoId || f.Kind == FrameKind.Welcome || f.Kind == FrameKind.Players) continue;
                    // Passed on to everyone else, or to its one player; taken here if it is for everyone or for player 0.
                    f.Sender = wire.Id;
                    bool all = f.Kind == FrameKind.ToOthers || f.Kind == FrameKind.Pose;
                    SendWhere(f, w => w != wire && (all || w.Id == f.Target));
                    if (all || f.Target == 0) Take(session, f);
                }
            }
            catch (Exception) { }
            wire.Close();
            lock (Gate)
            {
                if (_session != session || !Peers.Remove(wire)) return;
                Names.Remove(wire.Id);
                SendPlayers();
                PostPlayers(session);
            }
            MelonLogger.Msg($"[LabFusion] player {wire.Id} left");
        }

        // A joiner's side of its connection to the opener.
        private static void JoinerRead(object session, LobbyWire host)
        {
            try
            {
                Frame f;
                while ((f = host.Read()) != null)
                {
                    if (f.Kind == FrameKind.Players)
                    {
                        List<KeyValuePair<byte, string>> players = Frame.ReadPlayers(f.Payload);
                        Post(session, () => PlayerIDManager.Set(_me, players));
                    }
                    else Take(session, f);
                }
            }
            catch (Exception) { }
            Post(session, () =>
            {
                MelonLogger.Warning("[LabFusion] the lobby was closed");
                Leave();
            });
        }
    }
}

namespace LabFusion.RPC
{
    internal enum FrameKind : byte
    {
        Hello,      // joiner -> opener, Tag = the joiner's name
        Welcome,    // opener -> joiner, Target = its small id
        Players,    // opener -> joiners, Payload = count, then (id, name) each
        ToOthers,   // a relayed message for everyone but its sender
        ToOne,      // a relayed message for Target only
        Pose,       // Sender's head position (a Vector3)
        Damage      // damage (a float) from Sender for Target
    }

    internal sealed class Frame : INetSerializable
    {
        public FrameKind Kind;
        public byte Target;
        public byte Sender;
        public string Tag = "";
        public byte[] Payload = Array.Empty<byte>();

        public int? GetSize() => 3 + 8 + (Tag?.Length ?? 0) * 3 + (Payload?.Length ?? 0);

        public void Serialize(INetSerializer s)
        {
            byte kind = (byte)Kind;
            s.SerializeValue(ref kind);
            Kind = (FrameKind)kind;
            s.SerializeValue(ref Target);
            s.SerializeValue(ref Sender);
            s.SerializeValue(ref Tag);
            s.SerializeValue(ref Payload);
        }

        public static byte[] WritePlayers(IEnumerable<KeyValuePair<byte, string>> players)
        {
            List<KeyValuePair<byte, string>> list = new List<KeyValuePair<byte, string>>(players);
            NetWriter w = new NetWriter();
            byte n = (byte)list.Count;
            w.SerializeValue(ref n);
            foreach (KeyValuePair<byte, string> kv in list)
            {
                byte id = kv.Key;
                string name = kv.Value;
                w.SerializeValue(ref id);
                w.SerializeValue(ref name);
            }
            return w.ToArray();
        }

        public static List<KeyValuePair<byte, string>> ReadPlayers(byte[] bytes)
        {
            NetReader r = new NetReader(bytes);
            List<KeyValuePair<byte, string>> o = new List<KeyValuePair<byte, string>>();
            byte n = 0;
            r.SerializeValue(ref n);
            for (int i = 0; i < n; i++)
            {
                byte id = 0;
                string name = null;
                r.SerializeValue(ref id);
                r.SerializeValue(ref name);
                o.Add(new KeyValuePair<byte, string>(id, name));
            }
            return o;
        }
    }

    // One TCP connection of the lobby; each frame goes as an int length and then its bytes.
    internal sealed class LobbyWire
    {
        public const byte NoId = 255;
        private const int MaxFrame = 16 << 20;
        private readonly TcpClient _tcp;
        private readonly NetworkStream _stream;
        private readonly object _write = new object();
        public byte Id = NoId;  // the opener's note of whose connection this is

        public LobbyWire(TcpClient tcp)
        {
            _tcp = tcp;
            _tcp.NoDelay = true;
            _stream = tcp.GetStream();
        }

        public void Send(Frame f)
        {
            NetWriter w = new NetWriter(f.GetSize() ?? 64);
            f.Serialize(w);
            byte[] body = w.ToArray();
            byte[] head = new byte[4];
            BinaryPrimitives.WriteInt32LittleEndian(head, body.Length);
            try
            {
                lock (_write)
                {
                    _stream.Write(head, 0, 4);
                    _stream.Write(body, 0, body.Length);
                }
            }
            catch (Exception) { Close(); }  // its reader sees the close and drops the player
        }

        // The next frame, or null once the connection has closed.
        public Frame Read()
        {
            byte[] head = ReadExact(4);
            if (head == null) return null;
            int n = BinaryPrimitives.ReadInt32LittleEndian(head);
            if (n < 0 || n > MaxFrame) throw new IOException($"bad frame length {n}");
            byte[] body = ReadExact(n);
            if (body == null) return null;
            Frame f = new Frame();
            f.Serialize(new NetReader(body));
            return f;
        }

        private byte[] ReadExact(int n)
        {
            byte[] b = new byte[n];
            for (int got = 0; got < n;)
            {
                int k = _stream.Read(b, got, n - got);
                if (k <= 0) return null;
                got += k;
            }
            return b;
        }

        public void Close()
        {
            try { _tcp.Close(); } catch (Exception) { }
        }
    }
}
