using System;
using System.Collections.Generic;
using UnityEngine;

namespace StationShip;

/// <summary>
/// The logic of the lobby, with no game and no network inside it.
///
/// One machine runs the ships, and everyone else's buttons go to it. Two
/// machines watching the same ship would each run it and keep their own copy
/// of it, so pressing a button has to be an ask that the machine running the
/// ships answers, and not a claim that everyone takes.
/// </summary>
public sealed class ArkCore
{
    /// <summary>
    /// The last time each warning line reached the player, so the same line repeated within fifteen
    /// seconds goes only to the log.
    /// </summary>
    readonly Dictionary<string, float> _warnedAt = new();
    // The versions of the players in the lobby, because a machine running a
    // different version of this game is running different code.
    readonly HashSet<byte> _mod    = new();
    /// <summary>
    /// Everyone in the lobby, with or without the mod, and always including this machine once
    /// Players has run.
    /// </summary>
    readonly HashSet<byte> _players = new();
    readonly Dictionary<byte, string> _versions = new();
    // The requests already applied, per machine, so one that arrives twice is
    // applied once.
    readonly Dictionary<byte, HashSet<ushort>> _seen = new();
    /// <summary>
    /// The same ids as in _seen, in arrival order, so the oldest can be dropped once there are more
    /// than 256.
    /// </summary>
    readonly Dictionary<byte, Queue<ushort>> _seenOrder = new();

    /// <summary>
    /// Ids of ships held here now. An id is in at most one of _live and _retired.
    /// </summary>
    readonly HashSet<ushort> _live    = new();
    /// <summary>
    /// Ids that must never be given out or bound again, so a late message about an old ship is not
    /// taken as one about a new ship.
    /// </summary>
    readonly HashSet<ushort> _retired = new();
    /// <summary>
    /// Ships whose state has been asked for, so a repeated Bind does not ask again.
    /// </summary>
    readonly HashSet<ushort> _asked   = new();

    // When each button on each ship may run again.
    //
    // A button is a toggle, so a second press reverses the first. The person
    // running the ships decides for all of them, so there is one answer, and
    // a second press right after the first falls away here.
    readonly Dictionary<long, float> _next = new();

    // When each machine refused this machine's mod, so a burst of buttons is
    // one answer and not one each.
    readonly Dictionary<byte, float> _refused = new();

    /// <summary>
    /// -1 means nobody runs the ships. Otherwise it is the lowest player id among the machines with
    /// the mod.
    /// </summary>
    public int OwnerId { get; private set; } = -1;
    // Ships the host has named that have not spawned here yet, with when to
    // stop waiting for them.
    readonly List<(ArkWire, float)> _waits = new();

    /// <summary>
    /// Seeded, so two cores built with the same seed give out the same ids in the same order.
    /// </summary>
    readonly System.Random _rand;
    /// <summary>
    /// The sequence number on this machine's own requests. It starts at a random value, so a
    /// restarted machine is unlikely to reuse numbers that the owner still holds in _seen.
    /// </summary>
    ushort _seq;
    /// <summary>
    /// The Seq of the last Apply taken from the owner. It means nothing until _ownerSeqKnown is
    /// set.
    /// </summary>
    ushort _ownerSeq;
    float  _joined, _nextPing;
    int    _pings;
    float  _nextHello;
    bool   _ownerSeqKnown;

    // Counted where they happen.
    public int Asked, Applied, Ignored;

    public bool Lobby { get; private set; }
    public byte Me    { get; private set; }
    public bool IsOwner => Lobby && OwnerId == Me;

    /// <summary>
    /// True when this machine already holds the ship under this id.
    /// </summary>
    public bool Live(ushort uid) => _live.Contains(uid);

    /// <summary>
    /// The tick count differs from machine to machine, so two machines do not give out the same ids
    /// in the same order.
    /// </summary>
    public ArkCore() : this(Environment.TickCount) { }

    /// <summary>What this build is, compared with every other machine's.</summary>
    public string Version = "?";

    public Action<ArkWire, bool>      Out = (_, __) => { };   // to all, and whether reliably
    public Action<string>             Log = _ => { };
    public Action<string>             Warn = _ => { };
    public Action<ushort, int, string, byte> Run = (_, __, ___, ____) => { };
    public Action<ushort>             Despawn = _ => { };
    public Action<ushort, ArkWire>    AskIn = (_, __) => { };
    public Action<ushort, ArkWire>    Show = (_, __) => { };
    /// <summary>
    /// Whether a press on a button may run, asked at the one place every
    /// press passes through, the owner's, with the id of the player.
    /// </summary>
    public Func<ushort, int, string, byte, bool> Gate = (_, __, ___, ____) => true;

    /// <summary>
    /// Sends a message to one machine, for what only they should hear.
    /// </summary>
    public Action<byte, ArkWire> OutTo = (_, __) => { };

    /// <summary>
    /// A key is set and tried on the owner, and the answer goes back to the
    /// machine that asked and nobody else.
    /// </summary>
    public Action<ushort, byte, ArkWire> KeyIn = (_, __, ___) => { };

    public Action<ushort, byte>       WantState = (_, __) => { };   // a machine asked for this ship's state, so it can be given to them
    public Action<ushort, ushort>     Renamed = (_, __) => { };     // the host reset a ship, so it goes on under a new id
    public Action                     SayShips = () => { };
    public Action                     Demoted = () => { };
    /// <summary>This machine's own clock, in the units HostNow is in.</summary>
    public Func<float>                Real = () => 0f;
    /// <summary>
    /// What this machine runs by, which is the same as the owner's once a ping
    /// has been answered.
    /// </summary>
    public readonly NetClock Clock = new();

    /// <summary>The time of the lobby as a machine that does not run the ships sees it.</summary>
    public float HostNow()
    {
        // The owner, and a machine outside a lobby, are their own clock.
        return Lobby && !IsOwner ? Clock.Host(Real()) : Real();
    }

    // 0 means no id, so it is never given out. And an id that has been used is
    // never used again, so a message about an old ship cannot reach a new one.
    ushort Mint()
    {
        ushort id;
        // The loop ends as long as some id from 1 to 65535 is free. If every id were live or
        // retired, it would never end.
        do { id = (ushort)_rand.Next(1, 65536); } while (_live.Contains(id) || _retired.Contains(id));
        _live.Add(id);
        return id;
    }

    public ArkCore(int seed)
    {
        _rand = new System.Random(seed);
        // The range stops below 65535, so the first ++ never wraps to 0.
        _seq = (ushort)_rand.Next(1, ushort.MaxValue);
    }

    // ------------------------------------------------------------- lobby

    public void Join(byte me, float now)
    {
        Lobby   = true;
        Me      = me;
        _joined = now;
        // A Hello goes out again every five seconds in Tick, so machines that were not there for
        // this one still hear it.
        _nextHello = now + 5f;

        // The owner is chosen again from scratch, so Pick below sees a change from -1 and logs and
        // announces it.
        OwnerId = -1;
        _mod.Clear();
        _mod.Add(me);
        _versions.Clear();
        _versions[me] = Version;
        _seen.Clear();
        _seenOrder.Clear();
        _next.Clear();
        _waits.Clear();
        _ownerSeq = 0;
        _ownerSeqKnown = false;

        // Every id this machine had is retired, because the ids of one lobby
        // mean nothing in the next.
        foreach (ushort uid in _live) _retired.Add(uid);
        _live.Clear();

        Log($"joined a lobby as player {me}{(me == 0 ? " (host)" : "")}, version {Version}");
        Out(new ArkWire { Kind = ArkKind.Hello, Text = Version }, true);
        // Player 0 takes the ships at once. Anyone else waits out the six-second grace in Pick.
        Pick(now);
    }

    public void Leave()
    {
        Lobby   = false;
        OwnerId = -1;
        _mod.Clear(); _players.Clear(); _waits.Clear(); _versions.Clear();
        // Back to a machine's own rules, and the ids of the lobby are never
        // used again
        foreach (ushort uid in _live) _retired.Add(uid);
        _live.Clear();
        Log("left the lobby: this machine runs its ships by itself again");
    }

    /// <summary>
    /// The game is loaded now, so this machine says hello again, flagged, and
    /// the owner answers with its ships.
    /// </summary>
    public void Loaded(float now)
    {
        _joined = now;
        _nextHello = now + 5f;
        // Flags 1 tells an owner that already knows this machine to send its ships again (see the
        // Hello case in In).
        Out(new ArkWire { Kind = ArkKind.Hello, Text = Version, Flags = 1 }, true);
        if (IsOwner) SayShips();
    }

    /// <summary>
    /// Forgets an id without retiring it.
    /// </summary>
    public void Drop(ushort uid) { if (uid != 0) _live.Remove(uid); }

    // ------------------------------------------------------------- election

    public void Players(IEnumerable<byte> ids, float now)
    {
        // Players with the mod who have left are dropped, with what was known
        // about them
        _players.Clear();
        foreach (var id in ids) _players.Add(id);
        // This machine is always counted, even if the list passed in leaves it out.
        _players.Add(Me);
        int gone = _mod.RemoveWhere(m => !_players.Contains(m));
        if (gone > 0)
        {
            Log($"{gone} player(s) with the mod left");
            foreach (byte id in new List<byte>(_versions.Keys))
                if (!_players.Contains(id)) { _versions.Remove(id); _seen.Remove(id); _seenOrder.Remove(id); }
        }
        Pick(now);
    }

    public void Tick(float now)
    {
        if (!Lobby) return;

        if (now >= _nextHello)   // for ones that came up after the first hello
        {
            _nextHello = now + 5f;
            Out(new ArkWire { Kind = ArkKind.Hello, Text = Version }, true);
        }

        float t = Real();
        if (!IsOwner && OwnerId >= 0 && t >= _nextPing)
        {
            // Often at first, so the clocks agree quickly, then every ten
            // seconds
            _nextPing = t + (_pings < 6 ? 1f : 10f);
            _pings++;
            Out(new ArkWire { Kind = ArkKind.TimeAsk, Nums = new[] { t } }, true);
        }

        // A wait this long has nothing left to wait for
        _waits.RemoveAll(x =>
        {
            if (now < x.Item2) return false;
            Log($"gave up waiting for ship {x.Item1.Uid}: it never spawned here");
            return true;
        });

        Pick(now);
    }

    void Pick(float now)
    {
        int lowest = -1;
        foreach (byte p in _mod) if (lowest < 0 || p < lowest) lowest = p;
        // A machine that has only just arrived gets the benefit of the doubt:
        // a short wait for the others' Hello, so the ships are not taken and
        // then given to somebody else a second later.
        if (lowest == Me && Me != 0 && OwnerId != Me && now - _joined < 6f) lowest = -1;
        if (lowest == OwnerId) return;

        bool wasMe = OwnerId == Me;
        OwnerId = lowest;
        // The next owner numbers its Applies from its own counter, so the old owner's last Seq is
        // not compared with them.
        _ownerSeqKnown = false;
        _pings = 0; _nextPing = 0;
        // A clock offset measured against the old owner is wrong against the new one.
        Clock.Reset();

        if (wasMe && lowest != Me)
        {
            Log("I don't run the ships after all");
            Demoted();
        }

        Log(lowest < 0 ? "nobody runs the ships yet"
            : lowest == Me ? $"I run the ships (player {Me})"
            : $"player {lowest} runs the ships");

        if (lowest == Me) SayShips();
    }

    /// <summary>
    /// A player with no Hello yet has no version and counts as a mismatch.
    /// </summary>
    bool SameVersion(int id) => _versions.TryGetValue((byte)id, out string v) && v == Version;

    /// <summary>
    /// True when the player running the ships is running this version.
    /// </summary>
    public bool OwnerOk =>
        OwnerId >= 0 && SameVersion(OwnerId);

    /// <summary>
    /// One line per player in the lobby, for the lobby panel, and whether the
    /// line is a problem.
    /// </summary>
    public List<(string, bool)> Lines(float now)
    {
        var r = new List<(string, bool)>();
        if (!Lobby) return r;

        var ids = new List<byte>(_players);
        if (!ids.Contains(Me)) ids.Add(Me);
        ids.Sort();
        foreach (byte p in ids)
        {
            string note =(p == OwnerId ? " RUNS SHIPS" : "")+(p == Me ? " YOU" : "");
            if (!_versions.TryGetValue(p, out string v))
            {
                // In the first six seconds a missing Hello may still be on its way, so it shows as
                // pending and not as a problem.
                bool early = now - _joined < 6f;
                r.Add(($"P{p} {(early ? "..." : "NO CODE MOD")}{note}", !early));
            }
            else if (v.Length == 0) r.Add(($"P{p} 1.0.1 OR OLDER{note}", true));
            else r.Add(($"P{p} {v}{(v == Version ? "" : " MISMATCH")}{note}",
                        v != Version));
        }
        return r;
    }

    void WarnOnce(string line, float now)
    {
        Log(line);
        // The log gets every call. Warn gets a line at most once in fifteen seconds.
        if (_warnedAt.TryGetValue(line, out float at) && now - at < 15f) return;
        _warnedAt[line] = now;
        Warn(line);
    }


    // ------------------------------------------------------------- sending

    public ushort NewShip(int type, float x, float z, int entity, bool fresh, float now)
    {
        // Outside a lobby this machine names its own ships and tells nobody.
        if (!Lobby) return Mint();
        if (IsOwner)
        {
            ushort uid = Mint();
            Log($"named {(type == 0 ? "ship" : "tower")} {uid}");
            Bind(uid, type, x, z, entity, fresh);
            return uid;
        }
        // The host has named it already, so its id is among the Binds waiting
        // here: the same entity if there is one, otherwise the closest to
        // where it spawned, within 8 m.
        int    bestI = -1;
        // This is 8 m squared, because d below is a squared distance.
        float  bestD = 64f;
        for (int i = 0; i < _waits.Count; i++)
        {
            ArkWire w = _waits[i].Item1;
            if (w.Index != type) continue;
            // A matching entity wins at once over any distance. Entity 0 means none and is matched
            // by position only.
            if (entity != 0 && (int)w.Nums[2] == entity) { bestI = i; break; }
            float dx = w.Nums[0] - x, dz = w.Nums[1] - z, d = dx * dx + dz * dz;
            if (d >= bestD) continue;
            bestD = d; bestI = i;
        }
        // 0 means no id yet. Press and Ask ignore the ship until a Bind matches it.
        if (bestI < 0) return 0;

        ArkWire bind = _waits[bestI].Item1;
        _waits.RemoveAt(bestI);
        _live.Add(bind.Uid);
        Log($"this {(type == 0 ? "ship" : "tower")} is {bind.Uid}, as the host named it");

        // A ship that was not fresh has a state on the host, asked for once.
        if ((bind.Flags & 1) == 0 && _asked.Add(bind.Uid))
        {
            Log($"asking for ship {bind.Uid}'s state, once");
            Out(new ArkWire { Kind = ArkKind.AskState, Uid = bind.Uid }, true);
        }
        return bind.Uid;
    }

    // ------------------------------------------------------------- naming

    /// <summary>Tells the lobby where the ship under this id was spawned.</summary>
    public void Bind(ushort uid, int type, float x, float z, int entity, bool fresh)
    {
        if (IsOwner) Out(new ArkWire { Kind = ArkKind.Bind, Uid = uid, Index = type,
                                 Flags = fresh ? 1u : 0, Nums = new[] { x, z, (float)entity } }, true);
    }

    /// <summary>
    /// A ship with this id has been removed, so its id is never used again.
    /// </summary>
    public void Forget(ushort uid)
    {
        // An id that is not live is neither retired nor announced a second time.
        if (uid == 0 || !_live.Remove(uid)) return;
        _retired.Add(uid); _asked.Remove(uid);
        Log($"ship {uid} is gone: everything about it is cleared and its id is never used again");
        if (IsOwner) Out(new ArkWire { Kind = ArkKind.Gone, Uid = uid }, true);
    }

    /// <summary>
    /// A ship takes its reset, and a new id with it. The owner takes it
    /// himself and tells the rest, and a machine that does not run the ships
    /// cannot reset one at all.
    /// </summary>
    public ushort Reset(ushort uid)
    {
        // 0 means no reset took place. The caller keeps the old id.
        if (Lobby && !IsOwner) return 0;
        _live.Remove(uid); _retired.Add(uid);
        ushort fresh = Mint();
        Log($"ship {uid} reset: it is ship {fresh} now");
        // The new id rides in Index, which the ShipReset case in In reads back as a ushort.
        if (Lobby) Out(new ArkWire { Kind = ArkKind.ShipReset, Uid = uid, Index = fresh }, true);
        return fresh;
    }

    // ------------------------------------------------------------- pressing

    /// <summary>
    /// Pressing a button.
    ///
    /// The owner applies it himself and tells everyone else it happened, and
    /// anyone else sends the press to him.
    /// </summary>
    public void Press(ushort uid, int index, string name, float now)
    {
        if (!Lobby) return;
        // A ship nobody has an id for yet cannot be run.
        if (uid == 0 || !_live.Contains(uid)) { Ignored++; Log(string.Concat("press of ", name, " ignored: this ship has no id from the host yet")); return; }
        // The number is taken even when the press is then dropped, so gaps in a machine's sequence
        // are normal.
        ushort seq = ++_seq;
        if (IsOwner) { Apply(Me, uid, index, name, now); return; }
        if (OwnerId < 0) { Ignored++; Log(string.Concat("press of ", name, " ignored: nobody runs the ships yet")); return; }

        // A machine running a different version would not run this press, so
        // say so instead.
        if (!OwnerOk) { Ignored++; WarnOnce(string.Concat("Version mismatch: player ", OwnerId.ToString(), " runs the ships on a different version. You have ", Version, ". Your buttons won't work"), now); return; }

        Asked++;
        Log($"I pressed {name} on ship {uid}: asking player {OwnerId}, request {seq}");
        Out(new ArkWire { Kind = ArkKind.Press, Uid = uid, Index = index, Text = name, Seq = seq, Who = Me }, true);
    }

    void Apply(byte who, ushort uid, int index, string name, float now)
    {
        // A press with an index below 0 is not a button, so it is not
        // debounced.
        if (index >= 0)
        {
            // The uid fills the upper 32 bits and the index the lower, so the key is unique per
            // ship and button. For example, uid 3 and index 2 give 0x0000000300000002.
            long key = ((long)uid << 32) | (uint)index;
            _next.TryGetValue(key, out float next);
            // A second press within 0.15 s of the first on the same button is dropped here.
            bool first = NetRules.Debounce(ref next, now, 0.15f);
            _next[key] = next;
            if (!first) { Ignored++; Log($"{name} from player {who} ignored: pressed a moment ago"); return; }
        }
        // The debounce runs before the gate, so a refused press still takes up the 0.15 s window.
        if (!Gate(uid, index, name, who)) { Ignored++; Log($"player {who} pressed {name} on ship {uid}: no access, ignored"); return; }
        Applied++;
        Log($"player {who} pressed {name} on ship {uid}: applied");
        Run(uid, index, name, who);
        // Seq counts only this owner's Applies, so the others can drop one that arrives out of
        // order.
        Out(new ArkWire { Kind = ArkKind.Apply, Uid = uid, Index = index, Text = name, Who = who,
                          Seq = ++_ownerSeq }, true);
    }

    public void ToOwner(ArkWire w)
    {
        if (!Lobby || OwnerId < 0 || IsOwner) return;
        if (!OwnerOk) { WarnOnce(string.Concat("Version mismatch: player ", OwnerId.ToString(), " runs the ships on a different version. You have ", Version), 0f); return; }
        w.Seq = ++_seq; w.Who = Me;
        OutTo((byte)OwnerId, w);
    }

    // ------------------------------------------------------------- asking

    /// <summary>
    /// Asks the machine running the ships to do something to one of them.
    /// </summary>
    public void Ask(ushort uid, string what, float[] nums, string text2)
    {
        if (!Lobby || uid == 0) return;
        if (OwnerId < 0) { Ignored++; Log(string.Concat(what, " ignored: nobody runs the ships yet")); return; }

        // A different version would not answer it the same way, so nothing
        // goes out.
        if (!OwnerOk)
        { Ignored++; WarnOnce(string.Concat("Version mismatch: player ", OwnerId.ToString(), " runs the ships on a different version. You have ", Version), 0f); return; }

        Asked++;
        Log($"asking the host for {what} on ship {uid}");
        Out(new ArkWire { Kind = ArkKind.Ask, Uid = uid, Text = what, Text2 = text2 ?? "", Nums = nums,
                          Seq = ++_seq, Who = Me }, true);
    }

    // ------------------------------------------------------------- routing

    /// <summary>
    /// True the first time a machine's request arrives, and false after
    /// that. Per machine, because two machines pressing the same button at
    /// the same moment is not a repeat and both should count.
    /// </summary>
    bool FirstTime(byte from, ushort seq)
    {
        if (!_seen.TryGetValue(from, out var got))
        {
            got = new HashSet<ushort>();
            _seen[from] = got;
            _seenOrder[from] = new Queue<ushort>();
        }
        if (!got.Add(seq)) return false;
        var order = _seenOrder[from];
        order.Enqueue(seq);
        // Bounded, because old requests are not coming back
        if (order.Count > 256) got.Remove(order.Dequeue());
        return true;
    }

    bool Allowed(byte from, ArkWire w, float now)
    {
        if (SameVersion(from)) return true;
        Ignored++;
        Log($"ignored {w.Kind} {w.Text} from player {from}: version {(_versions.TryGetValue(from, out string v) && v.Length > 0 ? v : "unknown")}, this game has {Version}");

        // Told to the machine itself, once in five seconds, so it knows why
        // its buttons do nothing.
        if (!_refused.TryGetValue(from, out float last) || now >= last)
        {
            _refused[from] = now + 5f;
            // This goes to everyone, and Who names the refused machine, so only it shows the
            // warning.
            Out(new ArkWire { Kind = ArkKind.Refused, Who = (byte)from, Text = Version }, true);
        }

        return false;
    }

    bool FromOwner(ArkWire w, byte from)
    {
        if (from == OwnerId) return true;
        Ignored++;
        Log($"ignored {w.Kind} for ship {w.Uid} from player {from}: player {OwnerId} runs the ships");
        return false;
    }

    bool Known(ArkWire w)
    {
        if (_live.Contains(w.Uid)) return true;
        // These come often, so an unknown ship is dropped without a line
        if (w.Kind == ArkKind.State || w.Kind == ArkKind.Pose || w.Kind == ArkKind.Pilot) return false;
        Ignored++;
        Log($"ignored {w.Kind} for ship {w.Uid}: {(_retired.Contains(w.Uid) ? "that ship is gone" : "no such ship here")}");
        return false;
    }

    public void In(byte from, ArkWire w, float now)
    {
        if (!Lobby || from == Me) return;

        switch (w.Kind)
        {
            case ArkKind.Hello:
                bool fresh = _mod.Add(from);
                // True when the version is new or has changed, so a repeated Hello warns only
                // once.
                bool known = !_versions.TryGetValue(from, out string had) || had != w.Text;
                _versions[from] = w.Text;
                if (known)
                {
                    Log($"player {from} has version {(w.Text.Length > 0 ? w.Text : "1.0.1 or older")}");
                    if (w.Text != Version)
                        WarnOnce(string.Concat("Player ", from.ToString(), " has a different version of Meridian Ark (",
                                               w.Text.Length > 0 ? w.Text : "1.0.1 or older",
                                               "). You have ", Version), now);
                }
                // A machine already known only repeats its Hello, except when Flags 1 says it has
                // just loaded the scene.
                if (!fresh)
                {
                    // Someone loaded the scene and is announcing it, so the
                    // owner tells them the ships.
                    if (w.Flags == 1 && IsOwner) SayShips();
                    return;
                }
                // A new machine has come, so it is answered and the ships may
                // change hands.
                Out(new ArkWire { Kind = ArkKind.Hello, Text = Version }, true);
                Pick(now);
                // And a fresh machine was not there when everything else was
                // announced, so it gets the ships now.
                if (IsOwner) SayShips();
                break;

            case ArkKind.Bind:
                // Only from the owner, and only once per id.
                if (FromOwner(w, from) && !_live.Contains(w.Uid))
                {
                    if (_retired.Contains(w.Uid))
                    {
                        Ignored++;
                        Log($"ignored Bind for ship {w.Uid}: that ship is gone");
                        return;
                    }
                    if (!_waits.Exists(x => x.Item1.Uid == w.Uid))
                    {
                        Log($"the host has {(w.Index == 0 ? "ship" : "tower")} {w.Uid}");
                        // The id waits thirty seconds for the matching spawn in NewShip, then Tick
                        // drops it.
                        _waits.Add((w, now + 30f));
                    }
                }
                break;

            case ArkKind.Gone:
                if (FromOwner(w, from) && _live.Remove(w.Uid))
                {
                    _retired.Add(w.Uid); _asked.Remove(w.Uid);
                    Log($"the host says ship {w.Uid} is gone");
                    Despawn(w.Uid);
                }
                break;

            case ArkKind.ShipReset:
                if (FromOwner(w, from) && _live.Remove(w.Uid))
                {
                    _retired.Add(w.Uid);
                    _live.Add((ushort)w.Index);
                    Log($"the host reset ship {w.Uid}: it is ship {w.Index} now");
                    Renamed(w.Uid, (ushort)w.Index);
                }
                break;

            case ArkKind.TimeAsk:
                if (IsOwner && w.Nums != null && w.Nums.Length >= 1)
                {
                    Out(new ArkWire { Kind = ArkKind.TimeAnswer, Who = from, Nums = new[] { w.Nums[0], Real() } }, true);
                }
                break;

            case ArkKind.TimeAnswer:
                // Who names the machine that asked, because the answer goes to everyone.
                if (w.Who == Me && from == OwnerId && w.Nums != null && w.Nums.Length >= 2)
                {
                    Clock.Ping(w.Nums[0], w.Nums[1], Real());
                }
                break;

            case ArkKind.Refused:
                if (w.Who == Me)
                    WarnOnce(string.Concat("Version mismatch: the host has ", w.Text, ", you have ", Version,
                                          ". Your buttons won't work"), now);
                break;

            case ArkKind.Press:
                // A press from a machine on a different version is refused.
                if (IsOwner && Allowed(from, w, now) && Known(w))
                {
                    // The same press may land twice, and an apply is meant to
                    // land once.
                    if (!FirstTime(from, w.Seq)) { Ignored++; Log($"ignored request {w.Seq} from player {from}: already applied"); break; }
                    Apply(from, w.Uid, w.Index, w.Text, now);
                }
                break;

            case ArkKind.Apply:
                // An Apply only comes from whoever the lobby agreed runs the
                // ships, and may only move forward.
                if (FromOwner(w, from) && Known(w))
                {
                    // NetRules.Newer decides order, so whether a wrapped ushort counts as newer
                    // depends on it.
                    if (_ownerSeqKnown && !NetRules.Newer(w.Seq, _ownerSeq))
                    {
                        Ignored++; Log($"ignored Apply {w.Seq}: older than {_ownerSeq}"); break;
                    }
                    _ownerSeq = w.Seq;
                    _ownerSeqKnown = true;
                    Log($"player {w.Who} pressed {w.Text} on ship {w.Uid}: the host applied it");
                    Run(w.Uid, w.Index, w.Text, w.Who);
                }
                break;

            case ArkKind.Ask:
                if (IsOwner && Allowed(from, w, now) && Known(w))
                {
                    if (!FirstTime(from, w.Seq)) { Ignored++; Log($"ignored request {w.Seq} from player {from}: already applied"); break; }
                    // An ask changes the ship too, so it passes the same gate.
                    if (!Gate(w.Uid, -2, w.Text, from)) { Ignored++; Log($"player {from} asked for {w.Text} on ship {w.Uid}: no access, ignored"); break; }
                    Applied++;
                    Log($"player {from} asked for {w.Text} on ship {w.Uid}");
                    w.Who = from;
                    AskIn(w.Uid, w);
                }
                break;

            case ArkKind.AskState:
                if (IsOwner && Known(w)) { Log($"player {from} asked for ship {w.Uid}'s state"); WantState(w.Uid, from); }
                break;

            case ArkKind.Pilot:
                // Pilot updates fail quietly, with no count and no log.
                if (IsOwner && Known(w) && SameVersion(from) && Gate(w.Uid, -1, "Pilot", from)) Show(w.Uid, w);
                break;

            case ArkKind.KeyTry:
            case ArkKind.KeySet:
                // A key from another version is refused.
                if (IsOwner && Allowed(from, w, now) && Known(w))
                {
                    // A repeat is dropped without a log line.
                    if (!FirstTime(from, w.Seq)) { Ignored++; break; }
                    KeyIn(w.Uid, from, w);
                }
                break;

            case ArkKind.KeyAnswer:
                if (from == OwnerId && w.Who == Me && Known(w)) KeyIn(w.Uid, from, w);
                break;

            case ArkKind.State:
            case ArkKind.Event:
            case ArkKind.Snapshot:
            case ArkKind.Pose:
                // Only the machine running the ships is allowed to say what a
                // ship is doing.
                if (from == OwnerId)
                {
                    if (Known(w)) Show(w.Uid, w);
                }
                else if (w.Kind != ArkKind.State && w.Kind != ArkKind.Pose)
                    FromOwner(w, from);
                else Ignored++;
                break;

            // Anything added later reads as nothing rather than erroring.
            default: Ignored++; break;
        }
    }
}
