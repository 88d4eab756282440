using System;
using System.Collections.Generic;
using System.Linq;

namespace StationShip
{
    /// <summary>
    /// The ownership rules of lobby sync, with the Unity parts stripped out so
    /// they can be tested on their own.
    /// </summary>
    public sealed class ArkCore
    {
        /// <summary>
        /// -1 means no owner has been picked. It also makes IsOwner false while out of a lobby, and
        /// whenever Pick is still holding back.
        /// </summary>
        public int OwnerId { get; private set; } = -1;
        public bool Lobby { get; private set; }
        public byte Me { get; private set; }
        public bool IsOwner => Lobby && OwnerId == Me;
        public bool Live(ushort uid) => _live.Contains(uid);   // the host said so, or we asked and it answered

        public string Version = "?";      // what this game is called; set before Join
        private float _nextPing;          // owner machines keep their own time and never ask
        private int _pings;               // this round: a first burst, then slowly
        private readonly Random _rand;
        private ushort _seq;                      // never a repeat of the last request
        private ushort _ownerSeq;                 // the host's own sequence: Apply and State carry it
        private bool _ownerSeqKnown;              // has this round's host said a sequence yet
        public int Asked, Applied, Ignored;       // counts for the log: nothing happened silently
        private float _joined;                    // when the lobby was joined: nobody speaks first for a few seconds
        private float _nextHello;                 // when to say hello again
        private readonly Dictionary<string, float> _warnedAt = new();  // one full warning per distinct line, every 15s

        // Everything below is a hookup; the defaults do nothing.
        public Action<ArkWire, bool> Out = (w, reliable) => { };     // to everyone
        public Action<string> Log = s => { }, Warn = s => { };        // the wire log; the chat, which goes once per line
        public Action<ushort, int, string, byte> Run = (u, i, t, w) => { };  // a press: uid, button, name, whose
        public Action<ushort> Despawn = u => { };                     // the host says this ship is gone
        public Action<ushort, ArkWire> AskIn = (u, w) => { };         // somebody asked for this ship's screen
        public Action<ushort, ArkWire> Show = (u, w) => { };          // the host's screen, on this ship
        public Func<ushort, int, string, byte, bool> Gate = (u, i, n, w) => true;  // the host's rule: this button, this ship, this person
        public Action<byte, ArkWire> OutTo = (to, w) => { };          // to one player
        public Action<ushort, byte, ArkWire> KeyIn = (u, f, w) => { }; // a case-key word, either way: from, sequence, value
        public Action<ushort, byte> WantState = (u, w) => { };        // somebody (re)connected and wants this ship's state
        public Action<ushort, ushort> Renamed = (a, b) => { };        // the host renamed a ship: ours too
        public Action SayShips = () => { };                           // the host tells the lobby its ships (how a late joiner learns about a bird)
        public Action Demoted = () => { };                            // this machine was the host and is not any more
        public Func<float> Real = () => 0;                     // real time, for ping
        public readonly NetClock Clock = new();

        public ArkCore() : this(Environment.TickCount) { }

        public ArkCore(int seed)
        {
            _rand = new Random(seed);
            // The request counter starts at a random point in 1..65534. The host's per-player
            // table of seen requests outlives a restart here, so starting low every time would
            // risk fresh requests being dropped as already applied.
            _seq = (ushort)_rand.Next(1, ushort.MaxValue);
        }

        private ushort Mint()                                         // a fresh id: never one in use, never one retired
        {
            ushort uid;
            // Next's upper bound is exclusive, so ids run 1..65535. 0 is never minted, because 0
            // means a spawn the host has not named yet.
            do uid = (ushort)_rand.Next(1, 65536); while (_live.Contains(uid) || _retired.Contains(uid));
            _live.Add(uid);
            return uid;
        }

        // ------------------------------------------------------- lobby

        public void Join(byte me, float now)
        {
            Lobby = true;
            Me = me;
            _joined = now;
            _nextHello = now + 5f;
            OwnerId = -1;
            // This machine counts as running the mod, so Pick can choose it.
            _mod.Clear(); _mod.Add(me);
            _versions.Clear(); _versions[me] = Version;
            // Duplicate tables, cooldowns and pending waits belonged to the previous lobby's host
            // and ids, so none of them carry over.
            _seen.Clear(); _seenOrder.Clear(); _next.Clear(); _waits.Clear();
            _ownerSeq = 0; _ownerSeqKnown = false;
            foreach (ushort uid in _live) _retired.Add(uid);          // ships from before the lobby keep their ids out of circulation
            _live.Clear();
            Log($"joined a lobby as player {me}{(me == 0 ? " (host)" : "")}, version {Version}");
            Out(new ArkWire { Kind = ArkKind.Hello, Text = Version }, true);
            // Runs Pick's hold-back: a non-zero player does not claim the ships during its first
            // six seconds here.
            Pick(now);
        }

        public void Leave()
        {
            Lobby = false;
            OwnerId = -1;
            _mod.Clear(); _players.Clear(); _waits.Clear(); _versions.Clear();
            foreach (ushort uid in _live) _retired.Add(uid);
            _live.Clear();
            Log("left the lobby: this machine runs its ships by itself again");
        }

        public void Loaded(float now)                                 // the level is here: say hello again and ask for an answer
        {
            _joined = now;
            _nextHello = now + 5f;
            Out(new ArkWire { Kind = ArkKind.Hello, Text = Version, Flags = 1u }, true);
            if (IsOwner) SayShips();
        }

        public void Drop(ushort uid)                                  // this machine lets go of an id without retiring it
        {
            // Unlike Forget, the id is not retired and no Gone goes out, so a later Bind or Mint
            // may reuse it.
            if (uid != 0) _live.Remove(uid);
        }

        public void Players(IEnumerable<byte> ids, float now)         // the lobby's list
        {
            _players.Clear();
            foreach (byte p in ids) _players.Add(p);
            // This machine never appears in the lobby's own list. Without this line, the pruning
            // below would drop it from _mod.
            _players.Add(Me);
            // Versions and duplicate tables are cleared only for players who actually left.
            // Someone who never sent a Hello keeps nothing here anyway.
            int left = _mod.RemoveWhere(m => !_players.Contains(m));
            if (left > 0)
            {
                Log($"{left} player(s) with the mod left");
                foreach (byte p in new List<byte>(_versions.Keys))
                    if (!_players.Contains(p)) { _versions.Remove(p); _seen.Remove(p); _seenOrder.Remove(p); }
            }
            Pick(now);
        }

        public void Tick(float now)                                   // cheap: is anyone over there yet, and should we ping
        {
            if (!Lobby) return;
            if (now >= _nextHello)   // every five seconds
            {
                _nextHello = now + 5f;
                Out(new ArkWire { Kind = ArkKind.Hello, Text = Version }, true);
            }
            float t = Real();
            if (!IsOwner && OwnerId >= 0 && t >= _nextPing)       // a first burst, then slowly
            {
                // The first six asks go out one second apart to settle the clock quickly. After
                // that they go every ten seconds. Pick resets the count for each new host.
                _nextPing = t + (_pings < 6 ? 1f : 10f);
                _pings++;
                Out(new ArkWire { Kind = ArkKind.TimeAsk, Nums = new[] { t } }, true);
            }
            // A wait lives thirty seconds from its Bind (see the Bind case).
            _waits.RemoveAll(x =>                 // a ship the host said existed and that never came: say so instead of going quiet
            {
                if (now < x.w) return false;
                Log($"gave up waiting for ship {x.a.Uid}: it never spawned here");
                return true;
            });
            Pick(now);
        }

        private void Pick(float now)
        {
            int owner = -1;
            // Every machine picks from the same set of Hello senders by the same rule, so they
            // agree on one host without any vote.
            foreach (byte m in _mod) if (owner < 0 || m < owner) owner = m;  // the lowest player id that runs the mod
            // Example: players 2 and 5 run the mod, and 0 has not answered yet. Player 2 claims
            // nothing for six seconds after joining, which gives player 0's Hello time to arrive.
            // Player 0 never waits.
            if (owner == Me && Me != 0 && OwnerId != Me && now - _joined < 6f) owner = -1;    // nobody speaks first for the first few seconds: the host announces when it is really there
            // Nothing below runs unless the owner actually changed, so SayShips and Demoted fire
            // once per change.
            if (owner == OwnerId) return;
            bool wasOwner = OwnerId == Me;
            OwnerId = owner;
            _ownerSeqKnown = false;            // the new host counts on its own
            _pings = 0; _nextPing = 0f;        // a new round earns a fresh burst
            Clock.Reset();                     // ...and a new offset: the old one belonged to another machine
            if (wasOwner && owner != Me) { Log("I don't run the ships after all"); Demoted(); }
            Log(owner < 0 ? "nobody runs the ships yet" : owner == Me ? $"I run the ships (player {Me})" : $"player {owner} runs the ships");
            if (owner == Me) SayShips();      // a host that takes over says so: every ship it has named comes back
        }

        // -------------------------------------------------- the mod is here

        private readonly HashSet<byte> _mod = new();                  // everyone who has answered our announcement
        private readonly HashSet<byte> _players = new();              // everyone in the lobby right now
        private readonly Dictionary<byte, string> _versions = new();  // each player's version: "" if they never said
        private bool SameVersion(int id)
        {
            // A player who never sent a Hello has no entry and never matches, even when this
            // game's Version matches theirs.
            return _versions.TryGetValue((byte)id, out string v) && v == Version;
        }
        /// <summary>
        /// Used by the senders below. When the host's version differs, they neither send nor count
        /// the request as Asked.
        /// </summary>
        public bool OwnerOk => OwnerId >= 0 && SameVersion(OwnerId);   // an owner that is not on this version should never be talked about in one of these words

        public List<(string, bool)> Lines(float now)   // the host first, the rest by id; text, and is it a mismatch
        {
            var r = new List<(string, bool)>();
            if (!Lobby) return r;
            var ids = new List<byte>(_players);
            if (!ids.Contains(Me)) ids.Add(Me);
            // Player ids sort ascending, and Pick chooses the lowest, so the host lands first
            // whenever it is known.
            ids.Sort();
            foreach (byte id in ids)
            {
                string tag = (id == OwnerId ? " RUNS SHIPS" : "") + (id == Me ? " YOU" : "");
                if (!_versions.TryGetValue(id, out string v))             // no answer yet: give it a moment
                {
                    bool fresh = now - _joined < 6f;
                    r.Add(($"P{id} {(fresh ? "..." : "NO CODE MOD")}{tag}", !fresh));
                    continue;
                }
                // An empty version is how Hellos from releases that sent none are shown.
                if (v.Length == 0) { r.Add(($"P{id} 1.0.1 OR OLDER{tag}", true)); continue; }
                r.Add(($"P{id} {v}{(v == Version ? "" : " MISMATCH")}{tag}", v != Version));
            }
            return r;
        }

        private void WarnOnce(string line, float now)     // the chat repeats: one full warning per distinct line, then only in the log
        {
            Log(line);
            // The timer is per exact text. A line that changes, such as one naming another player,
            // warns again straight away.
            if (_warnedAt.TryGetValue(line, out float t) && now - t < 15f) return;
            _warnedAt[line] = now;
            Warn(line);
        }

        // ------------------------------------------ shared ships

        public float HostNow()   // this game's time, shared: real time on the host, host time here (never without the host's word)
        {
            // Before the first clock answer, Clock.Host works from whatever Reset left it with.
            return Lobby && !IsOwner ? Clock.Host(Real()) : Real();
        }

        private readonly HashSet<ushort> _live = new();               // every uid some ship on this machine carries
        private readonly HashSet<ushort> _retired = new();            // uids folded away: they are never handed to another ship
        private readonly HashSet<ushort> _asked = new();              // uids whose snapshot somebody already asked for: one ask apiece
        private readonly Dictionary<byte, HashSet<ushort>> _seen = new();   // per player: request ids already applied (a resend must not run twice)
        private readonly Dictionary<byte, Queue<ushort>> _seenOrder = new();
        private readonly Dictionary<long, float> _next = new();             // per ship and button: when it may fire again
        private readonly List<(ArkWire a, float w)> _waits = new();         // spawns that found no uid and are waiting for the host's Bind

        public ushort NewShip(int type, float x, float z, int entity, bool fresh, float now)
        {
            if (!Lobby) return Mint();                                // no lobby: nothing to name anything, ids stay machine-local
            if (IsOwner)
            {
                ushort uid = Mint();
                Log($"named {(type == 0 ? "ship" : "tower")} {uid}");
                Bind(uid, type, x, z, entity, fresh); // said before the spawn below claims it, so ships learn the new name first
                return uid;
            }
            // We run no ships. The host's Bind may have beaten this spawn or may
            // lose the race; match the wait by type and nearest point, never by
            // arrival order, so no wait can take a ship meant for another one.
            int idx = -1; float best = 64f;
            for (int i = 0; i < _waits.Count; i++)
            {
                ArkWire w = _waits[i].Item1;
                if (w.Index != type) continue;
                // Asked ships carry the entity they will spawn as: match by that first, so the host telling us our
                // own ship's uid never names a different ship standing in another one's wreck
                if (entity != 0 && (int)w.Nums[2] == entity) { idx = i; break; }
                float dx = w.Nums[0] - x, dz = w.Nums[1] - z, d = dx * dx + dz * dz;
                if (d < best) { best = d; idx = i; }
            }
            // A 0 uid makes Press ignore this ship until the host names it.
            if (idx < 0) return 0;                                     // no uid has been said: the spawn keeps 0 until the host names it
            ArkWire mine = _waits[idx].Item1; _waits.RemoveAt(idx);
            _live.Add(mine.Uid);
            Log($"this {(type == 0 ? "ship" : "tower")} is {mine.Uid}, as the host named it");
            // A late joiner builds ships the host heard minutes ago and tells nobody about: ask once for the current
            // state. A ship that never changed owns its own state anyway, so the answer changes nothing then.
            if ((mine.Flags & 1) == 0 && _asked.Add(mine.Uid))
            {
                Log($"asking for ship {mine.Uid}'s state, once");
                Out(new ArkWire { Kind = ArkKind.AskState, Uid = mine.Uid }, true);
            }
            return mine.Uid;
        }

        public void Bind(ushort uid, int type, float x, float z, int entity, bool fresh)     // the host names a spawn (a resend is just Bind again)
        {
            // Only the host sends Bind, so a client calling this is a no-op. Nums carries x, z,
            // then the entity, which NewShip matches against.
            if (IsOwner) Out(new ArkWire { Kind = ArkKind.Bind, Uid = uid, Index = type, Flags = fresh ? 1u : 0u, Nums = new[] { x, z, (float)entity } }, true);   // state flag: ask for it or declare the shipped one
        }

        public void Forget(ushort uid)                                // this ship is gone: its id goes too, never to be handed out again
        {
            // Remove returns false for a uid not held here, so a second Forget neither logs nor
            // sends Gone again.
            if (uid == 0 || !_live.Remove(uid)) return;               // already gone, or never ours: say it only once
            _retired.Add(uid);
            _asked.Remove(uid);
            Log($"ship {uid} is gone: everything about it is cleared and its id is never used again");
            if (IsOwner) Out(new ArkWire { Kind = ArkKind.Gone, Uid = uid }, true);   // late joiners must be able to fold it away too
        }

        public ushort Reset(ushort uid)                               // the host cleans a ship up: everything it carried re-keys to a brand-new number
        {
            // Outside a lobby, the reset runs locally with no message. A client gets 0 and waits
            // for the host's ShipReset.
            if (Lobby && !IsOwner) return 0;                           // only the host renames ships: clients find out and follow
            // The old uid goes to _retired before Mint, so the fresh id can never equal it.
            _live.Remove(uid); _retired.Add(uid);                      // the cleaned-up number is never handed out again
            ushort fresh = Mint();
            Log($"ship {uid} reset: it is ship {fresh} now");
            if (Lobby) Out(new ArkWire { Kind = ArkKind.ShipReset, Uid = uid, Index = fresh }, true);
            return fresh;
        }

        public void Press(ushort uid, int index, string name, float now)   // this machine's button
        {
            if (!Lobby) return;                                       // no lobby: nothing else gets the news
            if (uid == 0 || !_live.Contains(uid))                     // a ship with no uid from the host: acting on it would hit the wrong ship remotely
            {
                Ignored++;
                Log("press of " + name + " ignored: this ship has no id from the host yet");
                return;
            }
            // The counter advances even when this machine is the host and the number is never
            // sent. It wraps from 65535 to 0.
            ushort seq = ++_seq;                                   // every press carries a number, for the host's table
            // The host applies its own press directly, under the same cooldown and Gate as a
            // remote one.
            if (IsOwner) { Apply(Me, uid, index, name, now); return; }
            if (OwnerId < 0) { Ignored++; Log("press of " + name + " ignored: nobody runs the ships yet"); return; }
            if (!OwnerOk) { Ignored++; WarnOnce($"Version mismatch: player {OwnerId} runs the ships on a different version. You have {Version}. Your buttons won't work", now); return; }
            Asked++;
            Log($"I pressed {name} on ship {uid}: asking player {OwnerId}, request {seq}");
            Out(new ArkWire { Kind = ArkKind.Press, Uid = uid, Index = index, Text = name, Seq = seq, Who = Me }, true);
        }

        private void Apply(byte who, ushort uid, int index, string name, float now)   // index -1: a signal that is not a button
        {
            if (index >= 0)
            {
                // One press per moment per ship per button, no matter who asks: two big
                // red buttons would otherwise go off twice.
                long k = (long)uid << 32 | index;
                _next.TryGetValue(k, out float next);
                bool fire = NetRules.Debounce(ref next, now, 0.15f);
                _next[k] = next;
                // The cooldown is stored before the Gate check. A press refused by Gate still
                // blocks the same button for the window.
                if (!fire) { Ignored++; Log($"{name} from player {who} ignored: pressed a moment ago"); return; }
            }
            if (!Gate(uid, index, name, who))                         // the host's rule: who may press what
            {
                Ignored++;
                Log($"player {who} pressed {name} on ship {uid}: no access, ignored");
                return;
            }
            Applied++;
            Log($"player {who} pressed {name} on ship {uid}: applied");
            Run(uid, index, name, who);
            // Each broadcast Apply takes the next host sequence. Clients drop any Apply that is
            // not newer than the last one they ran.
            Out(new ArkWire { Kind = ArkKind.Apply, Uid = uid, Index = index, Text = name, Who = who, Seq = ++_ownerSeq }, true);
        }

        public void ToOwner(ArkWire w)                                // requests go to the host alone
        {
            if (!Lobby || OwnerId < 0 || IsOwner) return;             // nobody there: nothing to send (and what happened says so, if it happened)
            if (!OwnerOk) { WarnOnce($"Version mismatch: player {OwnerId} runs the ships on a different version. You have {Version}", 0); return; }
            // The number is stamped here, so a caller that resends the same object after this
            // point keeps it. A fresh call gets a new one.
            w.Seq = ++_seq;                                        // the requester's automatic retry carries the same request again; the host applies it only once
            w.Who = Me;
            OutTo((byte)OwnerId, w);
        }

        public void Ask(ushort uid, string what, float[] nums, string text2)   // whatever this machine wants the host to do for it
        {
            if (!Lobby || uid == 0) return;
            if (OwnerId < 0) { Ignored++; Log(what + " ignored: nobody runs the ships yet"); return; }
            if (!OwnerOk) { Ignored++; WarnOnce($"Version mismatch: player {OwnerId} runs the ships on a different version. You have {Version}", 0); return; }
            Asked++;
            Log($"asking the host for {what} on ship {uid}");
            // Ask goes to everyone, not only the host. Receivers that are not the host skip it in
            // the Ask case.
            Out(new ArkWire { Kind = ArkKind.Ask, Uid = uid, Text = what, Text2 = text2 ?? "", Nums = nums, Seq = ++_seq, Who = Me }, true);
        }

        private bool FirstTime(byte from, ushort seq)
        {
            if (!_seen.TryGetValue(from, out HashSet<ushort> set)) { set = new HashSet<ushort>(); _seen[from] = set; _seenOrder[from] = new Queue<ushort>(); }
            if (!set.Add(seq)) return false;
            Queue<ushort> order = _seenOrder[from];
            order.Enqueue(seq);
            while (order.Count > 256) set.Remove(order.Dequeue());   // keep only the last 256: far more than one press could be retried
            return true;
        }

        // In a version-split lobby nothing must react to another version's words: matching numbers would be
        // a coincidence that does something to the wrong buttons, and garbage from trolls does the same.
        // The refusal goes back once per five seconds per player: a broken mod can not turn into spam.
        private readonly Dictionary<byte, float> _refused = new();   // per player: when the next refusal may go back

        private bool Allowed(byte from, ArkWire w, float now)
        {
            if (SameVersion(from)) return true;
            Ignored++;
            Log($"ignored {w.Kind} {w.Text} from player {from}: version {(_versions.TryGetValue(from, out string v) && v.Length > 0 ? v : "unknown")}, this game has {Version}");
            // With no entry, the limit is 0, so the first refusal goes out at once. Refused is
            // broadcast, and only the player named in Who reacts to it.
            if (now >= (_refused.TryGetValue(from, out float t) ? t : 0f))
            {
                _refused[from] = now + 5f;
                Out(new ArkWire { Kind = ArkKind.Refused, Who = from, Text = Version }, true);
            }
            return false;
        }

        private bool FromOwner(ArkWire w, byte from)
        {
            if (from == OwnerId) return true;
            Ignored++;
            Log($"ignored {w.Kind} for ship {w.Uid} from player {from}: player {OwnerId} runs the ships");
            return false;
        }

        // A ship must exist before anything is said about it. State, poses and pilot claims for a ship that is
        // not here are dropped quietly; the rest is logged. Ships that were retired stay unknown for good.

        private bool Known(ArkWire w)
        {
            if (_live.Contains(w.Uid)) return true;
            // These kinds arrive often, so counting them for unknown ships would flood the log.
            if (w.Kind == ArkKind.State || w.Kind == ArkKind.Pose || w.Kind == ArkKind.Pilot) return false;
            Ignored++;
            Log($"ignored {w.Kind} for ship {w.Uid}: {(_retired.Contains(w.Uid) ? "that ship is gone" : "no such ship here")}");
            return false;
        }

        // ----- receiving

        public void In(byte from, ArkWire w, float now)
        {
            if (!Lobby) return;
            // The host's own Apply echo would otherwise be run twice here: once at press time and
            // once on receipt.
            if (from == Me) return;                                   // never act on our own echo: the host answers with Apply, pressing again would duplicate the effect
            switch (w.Kind)
            {
                case ArkKind.Hello:
                    bool announce = _mod.Add(from);
                    // The version is recorded even from a player already in _mod. A player who
                    // updates mid-lobby is re-checked and warned.
                    bool newver = !_versions.TryGetValue(from, out string had) || had != w.Text;  // versions reach late joiners by asking back, not by repeats
                    _versions[from] = w.Text;
                    if (newver)
                    {
                        Log($"player {from} has version {(w.Text.Length > 0 ? w.Text : "1.0.1 or older")}");
                        if (w.Text != Version) WarnOnce($"Player {from} has a different version of Meridian Ark ({(w.Text.Length > 0 ? w.Text : "1.0.1 or older")}). You have {Version}", now);
                    }
                    // Loaded sends Flags 1 to ask the host to repeat its ships. A reply Hello
                    // carries no flag, and it is sent only to newly seen players, so the exchange
                    // ends.
                    if (!announce) { if (w.Flags == 1 && IsOwner) SayShips(); break; }  // a plain answer (Flags 1) says nothing back, so two hosts asking in the same spot cannot feed each other forever
                    Out(new ArkWire { Kind = ArkKind.Hello, Text = Version }, true);
                    Pick(now);
                    if (IsOwner) SayShips();  // a host stands next to its ships and says so to everyone: matching spawns should not be a coincidence
                    break;
                case ArkKind.Bind:    // the host's uid for a spawn we are about to run
                    // A Bind for a uid already held here changes nothing. This covers the host's
                    // own spawn and a repeated Bind after the ship took it.
                    if (FromOwner(w, from) && !_live.Contains(w.Uid))
                    {
                        if (_retired.Contains(w.Uid)) { Ignored++; Log($"ignored Bind for ship {w.Uid}: that ship is gone"); break; }
                        // A repeated Bind does not extend the thirty-second wait. Only the first
                        // one starts it.
                        if (!_waits.Exists(x => x.a.Uid == w.Uid))
                        {
                            Log($"the host has {(w.Index == 0 ? "ship" : "tower")} {w.Uid}");
                            _waits.Add((w, now + 30f));
                        }
                    }
                    break;
                case ArkKind.Gone:    // the host's say: this ship is finished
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
                        // The index carries the new uid as an int and is cut to ushort. The host
                        // sent it from a ushort Mint.
                        _retired.Add(w.Uid); _live.Add((ushort)w.Index);   // the old number is retired, the new one carries the ship
                        Log($"the host reset ship {w.Uid}: it is ship {w.Index} now");
                        Renamed(w.Uid, (ushort)w.Index);
                    }
                    break;
                case ArkKind.TimeAsk:
                    // The asker's own send time is echoed with the host's real time. The asker can
                    // then judge the round trip on its own clock.
                    if (IsOwner && w.Nums != null && w.Nums.Length >= 1) Out(new ArkWire { Kind = ArkKind.TimeAnswer, Who = from, Nums = new[] { w.Nums[0], Real() } }, true);
                    break;
                case ArkKind.TimeAnswer:
                    // Answers meant for other players, and answers from a machine that is no
                    // longer the host, are both ignored.
                    if (w.Who == Me && from == OwnerId && w.Nums != null && w.Nums.Length >= 2) Clock.Ping(w.Nums[0], w.Nums[1], Real());   // our question, the host's machine's answer
                    break;
                case ArkKind.Refused:                                     // the host's word: this version's words do nothing there
                    if (w.Who == Me) { WarnOnce($"Version mismatch: the host has {w.Text}, you have {Version}. Your buttons won't work", now); }
                    break;
                case ArkKind.Press:                                       // a request, answered with an Apply
                    // Version is checked before the ship. A foreign-version request is refused
                    // even for a ship that does not exist here.
                    if (IsOwner && Allowed(from, w, now) && Known(w))
                    {
                        // The duplicate check comes after Known. A request for an unknown ship
                        // never uses up its sequence.
                        if (!FirstTime(from, w.Seq)) { Ignored++; Log($"ignored request {w.Seq} from player {from}: already applied"); break; }   // a resent request must never run twice
                        Apply(from, w.Uid, w.Index, w.Text, now);
                    }
                    break;
                case ArkKind.Apply:                                       // the authoritative outcome, run locally
                    if (FromOwner(w, from) && Known(w))                    // and only our own host: another player's Apply for our press is ignored
                    {
                        // The first Apply after Pick is taken whatever its number, because each
                        // host starts its own count.
                        if (_ownerSeqKnown && !NetRules.Newer(w.Seq, _ownerSeq)) { Ignored++; Log($"ignored Apply {w.Seq}: older than {_ownerSeq}"); break; }
                        _ownerSeq = w.Seq; _ownerSeqKnown = true;
                        Log($"player {w.Who} pressed {w.Text} on ship {w.Uid}: the host applied it");
                        Run(w.Uid, w.Index, w.Text, w.Who);
                    }
                    break;
                case ArkKind.Ask:                                         // someone asked the host for something
                    if (IsOwner && Allowed(from, w, now) && Known(w))
                    {
                        if (!FirstTime(from, w.Seq)) { Ignored++; Log($"ignored request {w.Seq} from player {from}: already applied"); break; }
                        // Asks are gated but not cooled down, so repeated asks for the screen are
                        // all passed on.
                        if (!Gate(w.Uid, -2, w.Text, from))           // -2: this asks for the screen, which is the Screen button's line
                        {
                            Ignored++;
                            Log($"player {from} asked for {w.Text} on ship {w.Uid}: no access, ignored");
                            break;
                        }
                        Applied++;
                        Log($"player {from} asked for {w.Text} on ship {w.Uid}");
                        w.Who = from;     // who asked
                        AskIn(w.Uid, w);
                    }
                    break;
                case ArkKind.AskState:                                    // somebody (re)connected and wants this ship's state
                    if (IsOwner && Known(w))
                    {
                        Log($"player {from} asked for ship {w.Uid}'s state");
                        WantState(w.Uid, from);
                    }
                    break;
                case ArkKind.Pilot:                                       // claiming the seat, answered with the screen: ours, or the holder's
                    // Pilot has no duplicate check and no Refused reply. A claim from another
                    // version is dropped without a word.
                    if (IsOwner && Known(w) && SameVersion(from) && Gate(w.Uid, -1, "Pilot", from)) Show(w.Uid, w);
                    break;
                case ArkKind.KeyTry:                                      // a word for the host: someone typed something (or its tag)
                case ArkKind.KeySet:
                    if (IsOwner && Allowed(from, w, now) && Known(w))
                    {
                        // A duplicate key word is counted but not logged.
                        if (!FirstTime(from, w.Seq)) { Ignored++; break; }
                        KeyIn(w.Uid, from, w);
                    }
                    break;
                case ArkKind.KeyAnswer:                                   // the host's answer: either a word for us, or just what another player's gate allows
                    // Only an answer addressed to this player and sent by the host is passed on.
                    if (from == OwnerId && w.Who == Me && Known(w)) KeyIn(w.Uid, from, w);
                    break;
                case ArkKind.State:
                case ArkKind.Event:                       // the host's word, shown as it comes
                case ArkKind.Snapshot:                                    // somebody (re)connected: here is the state
                case ArkKind.Pose:
                    // A stray Event or Snapshot gets the FromOwner log line. A stray State or Pose
                    // is only counted, because those arrive often.
                    if (from != OwnerId) { if (w.Kind != ArkKind.State && w.Kind != ArkKind.Pose) FromOwner(w, from); else Ignored++; break; }
                    if (Known(w)) Show(w.Uid, w);
                    break;
                default:
                    Ignored++;                                            // nothing we know about
                    break;
            }
        }
    }
}
