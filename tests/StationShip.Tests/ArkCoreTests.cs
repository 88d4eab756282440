/*
 * Tests ArkCore, which settles which player owns the ships, matches ships across machines by uid
 * and runs button presses on every machine, by wiring several cores into an in-memory lobby with
 * no latency. Lobby.Add hooks each core's outputs into one queue. Join announces a player and
 * tells every core who else is present. Pump delivers queued wires until none are left, so replies
 * made while delivering go out in the same Pump. Time only moves when tests set Now or pass their
 * own times, and between calls nothing runs except what Pump or Tick sets off.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace StationShip.Tests
{
    // ArkCores wired to each other through Out and OutTo; words wait in a queue until Pump.
    internal sealed class Lobby
    {
        /// <summary>
        /// Lobby time handed to Join, Players and In; only the tests change it.
        /// </summary>
        public float Now;
        /// <summary>
        /// Keyed by player id, the same id used as sender and target in the queue.
        /// </summary>
        public readonly Dictionary<byte, ArkCore> Cores = new Dictionary<byte, ArkCore>();
        /// <summary>
        /// One entry per run, in the order the cores report them.
        /// </summary>
        public readonly List<string> Runs = new List<string>();          // "machine:name:whose"
        /// <summary>
        /// Every wire as it is dequeued, whether or not a core acts on it; tests pull earlier wires
        /// out of here to resend.
        /// </summary>
        public readonly List<ArkWire> Said = new List<ArkWire>();
        /// <summary>
        /// To is -1 for a broadcast from Out, otherwise the one receiver named through OutTo.
        /// </summary>
        private readonly Queue<(byte From, int To, ArkWire W)> _q = new Queue<(byte, int, ArkWire)>();

        public ArkCore Add(byte id, string version = "1.2")
        {
            var c = new ArkCore(100 + id) { Version = version };
            // The reliable flag is ignored: every wire is queued and delivered.
            c.Out = (w, reliable) => _q.Enqueue((id, -1, w));
            c.OutTo = (to, w) => _q.Enqueue((id, to, w));
            c.Run = (uid, index, name, who) => Runs.Add($"{id}:{name}:{who}");
            Cores[id] = c;
            return c;
        }

        public void Join(byte id)
        {
            // The joining core learns its own id first; then every core is told all present ids
            // except its own.
            Cores[id].Join(id, Now);
            foreach (var kv in Cores) kv.Value.Players(Cores.Keys.Where(k => k != kv.Key), Now);
            Pump();
        }

        /// <summary>
        /// Delivery keeps queue order and never returns a wire to its sender; a broadcast reaches
        /// every other core, a directed wire only its target.
        /// </summary>
        public void Pump()
        {
            while (_q.Count > 0)
            {
                var (from, to, w) = _q.Dequeue();
                Said.Add(w);
                foreach (var kv in Cores)
                    if (kv.Key != from && (to < 0 || to == kv.Key)) kv.Value.In(from, w, Now);
            }
        }

        // Host 0 and client 1, with one ship both know by the host's uid.
        public static Lobby Two(out ushort uid, string clientVersion = "1.2")
        {
            var l = new Lobby();
            l.Add(0); l.Add(1, clientVersion);
            l.Join(0); l.Join(1);
            // The host's NewShip makes the uid; after Pump the client's NewShip, 0.5 off in x,
            // must hand back the same uid.
            uid = l.Cores[0].NewShip(0, 5f, 5f, 0, true, l.Now);
            l.Pump();
            Assert.Equal(uid, l.Cores[1].NewShip(0, 5.5f, 5f, 0, true, l.Now));
            return l;
        }
    }

    public class ArkCoreTests
    {
        [Fact]
        public void TwoCores_AgreeOnOneOwner_AndNameTheShipAlike()
        {
            Lobby l = Lobby.Two(out ushort uid);
            Assert.True(l.Cores[0].IsOwner);
            Assert.False(l.Cores[1].IsOwner);
            Assert.Equal(0, l.Cores[1].OwnerId);
            Assert.NotEqual(0, uid);
            Assert.True(l.Cores[1].Live(uid));
        }

        [Fact]
        public void ClientPress_RunsOnceOnEachMachine_AndARepeatIsIgnored()
        {
            Lobby l = Lobby.Two(out ushort uid);
            l.Cores[1].Press(uid, 3, "Btn_FIRE", l.Now);
            l.Pump();
            Assert.Equal(new[] { "0:Btn_FIRE:1", "1:Btn_FIRE:1" }, l.Runs);

            // The same request resent after the cooldown, and the same Apply again: nothing runs twice.
            ArkWire press = l.Said.Last(w => w.Kind == ArkKind.Press), apply = l.Said.Last(w => w.Kind == ArkKind.Apply);
            l.Cores[0].In(1, press, 5f);
            l.Cores[1].In(0, apply, 5f);
            l.Pump();
            Assert.Equal(2, l.Runs.Count);

            l.Cores[0].Press(uid, 4, "Btn_LAND", 5f);             // the owner's own press: run there, applied here
            l.Pump();
            Assert.Equal(new[] { "0:Btn_LAND:0", "1:Btn_LAND:0" }, l.Runs.Skip(2));
        }

        [Fact]
        public void OwnersGate_RefusingAPress_StopsIt()
        {
            Lobby l = Lobby.Two(out ushort uid);
            var asked = new List<(ushort, int, string, byte)>();
            // Records every question and refuses them all.
            l.Cores[0].Gate = (u, i, n, who) => { asked.Add((u, i, n, who)); return false; };
            l.Cores[1].Press(uid, 3, "Btn_FIRE", l.Now);
            l.Pump();
            // The gate is asked once, with the uid, the button index, the name and the pressing
            // player's id.
            Assert.Equal(new[] { (uid, 3, "Btn_FIRE", (byte)1) }, asked);
            Assert.Empty(l.Runs);
            Assert.DoesNotContain(l.Said, w => w.Kind == ArkKind.Apply);
        }

        [Fact]
        public void OneButton_FiresOncePerMoment_WhoeverPresses()
        {
            Lobby l = Lobby.Two(out ushort uid);
            l.Cores[0].Press(uid, 3, "Btn_FIRE", 1f);
            l.Cores[1].Press(uid, 3, "Btn_FIRE", 1.1f);
            l.Cores[1].Press(uid, 4, "Btn_LAND", 1.1f);
            l.Now = 1.1f;
            l.Pump();
            l.Cores[1].Press(uid, 3, "Btn_FIRE", 1.2f);
            l.Now = 1.2f;
            l.Pump();
            // Only machine 0's runs: FIRE by 0 at 1.0, LAND by 1 at 1.1, then FIRE by 1 at 1.2.
            // The client's FIRE at 1.1 is missing, while a different button pressed at that same
            // moment still runs.
            Assert.Equal(new[] { "0:Btn_FIRE:0", "0:Btn_LAND:1", "0:Btn_FIRE:1" }, l.Runs.Where(r => r[0] == '0'));
        }

        [Fact]
        public void Owner_IsTheLowestId_AfterTheHoldBack_AndHandsOver()
        {
            var l = new Lobby();
            ArkCore two = l.Add(2), zero = l.Add(0);
            int said = 0, demoted = 0;
            two.SayShips = () => said++;
            two.Demoted = () => demoted++;
            l.Join(2);
            Assert.Equal(-1, two.OwnerId);                    // a non-zero player waits six seconds
            l.Now = 6f;
            // At six seconds the hold-back is over, so Tick makes 2 the owner and calls SayShips
            // once.
            two.Tick(l.Now);
            Assert.True(two.IsOwner);
            Assert.Equal(1, said);

            l.Join(0);                                        // player 0 never waits, and takes over
            Assert.True(zero.IsOwner);
            Assert.Equal(0, two.OwnerId);
            Assert.Equal(1, demoted);

            two.Players(new byte[0], 20f);                    // the host left: the next one runs the ships
            Assert.True(two.IsOwner);
            Assert.Equal(2, said);

            two.Loaded(21f);                                  // a new level: the host keeps the ships
            two.Tick(21f);
            Assert.True(two.IsOwner);
            // Demoted still counts only the one takeover by player 0.
            Assert.Equal(1, demoted);
        }

        [Fact]
        public void OtherVersion_NeitherSendsNorRuns_AndIsRefusedOncePerFiveSeconds()
        {
            var warned = new List<string>();
            Lobby l = Lobby.Two(out ushort uid, "1.1");
            l.Cores[1].Warn = s => warned.Add(s);
            l.Cores[1].Press(uid, 3, "Btn_FIRE", l.Now);
            // The press on the 1.1 client only warns; the later check finds no Press wire in Said.
            Assert.Contains(warned, s => s.Contains("Your buttons won't work"));

            // Presses from that version sent anyway: refused, once per five seconds.
            l.Cores[0].In(1, new ArkWire { Kind = ArkKind.Press, Uid = uid, Index = 3, Text = "Btn_FIRE", Seq = 7 }, 10f);
            // Times 10 and 12 fall inside one five-second window, so only one Refused goes back to
            // player 1.
            l.Cores[0].In(1, new ArkWire { Kind = ArkKind.Press, Uid = uid, Index = 4, Text = "Btn_LAND", Seq = 8 }, 12f);
            l.Pump();
            Assert.DoesNotContain(l.Said, w => w.Kind == ArkKind.Press);
            Assert.Empty(l.Runs);
            Assert.Single(l.Said, w => w.Kind == ArkKind.Refused && w.Who == 1);
        }

        [Fact]
        public void HostsResetAndGone_AreFollowedByTheClient()
        {
            Lobby l = Lobby.Two(out ushort uid);
            ArkCore host = l.Cores[0], client = l.Cores[1];
            var renamed = new List<(ushort, ushort)>();
            var gone = new List<ushort>();
            client.Renamed = (a, b) => renamed.Add((a, b));
            client.Despawn = u => gone.Add(u);
            // The host's Reset hands out a fresh uid; the client reports the old and new uid and
            // drops the old one.
            ushort fresh = host.Reset(uid);
            l.Pump();
            Assert.Equal(new[] { (uid, fresh) }, renamed);
            Assert.False(client.Live(uid));
            // On the client Reset returns 0 and renames nothing.
            Assert.Equal(0, client.Reset(fresh));             // only the host renames

            host.Forget(fresh);
            host.Forget(fresh);                               // said only once
            l.Pump();
            Assert.Equal(new[] { fresh }, gone);
            Assert.Single(l.Said, w => w.Kind == ArkKind.Gone);

            // A Bind for a retired uid never names a ship again.
            client.In(0, new ArkWire { Kind = ArkKind.Bind, Uid = fresh, Nums = new[] { 5f, 5f, 0f } }, l.Now);
            // 0 means no ship was matched.
            Assert.Equal(0, client.NewShip(0, 5f, 5f, 0, true, l.Now));
        }

        [Fact]
        public void LateSpawns_TakeTheirOwnBind_AndAskForStateOnce()
        {
            var l = new Lobby();
            ArkCore host = l.Add(0), client = l.Add(1);
            var wants = new List<ushort>();
            host.WantState = (u, who) => wants.Add(u);
            l.Join(0); l.Join(1);
            // Three host ships: at x 0 and x 100 with entity 0, and at x 50 tied to entity 42.
            ushort near = host.NewShip(0, 0f, 0f, 0, false, l.Now);
            ushort far = host.NewShip(0, 100f, 0f, 0, false, l.Now);
            ushort byEntity = host.NewShip(0, 50f, 0f, 42, false, l.Now);
            l.Pump();
            Assert.Equal(byEntity, client.NewShip(0, 1f, 0f, 42, false, l.Now));   // the entity wins over the nearer spot
            Assert.Equal(far, client.NewShip(0, 98f, 0f, 0, false, l.Now));
            Assert.Equal(near, client.NewShip(0, 1f, 0f, 0, false, l.Now));
            client.Drop(near);                                // the same ship named again: no second ask
            // The host binds near again after the client dropped it, so the client can match it a
            // second time.
            host.Bind(near, 0, 1f, 0f, 0, false);
            l.Pump();
            Assert.Equal(near, client.NewShip(0, 1f, 0f, 0, false, l.Now));
            l.Pump();
            // WantState fires once per uid in the order the client matched them, with no second
            // call for near after it was bound again.
            Assert.Equal(new[] { byEntity, far, near }, wants);
        }

        [Fact]
        public void ClientClock_ReadsTheHostsTime_AfterAPing()
        {
            Lobby l = Lobby.Two(out _);
            l.Cores[0].Real = () => l.Now + 500f;
            l.Cores[1].Real = () => l.Now + 100f;
            l.Now = 3f;
            l.Cores[1].Tick(l.Now);
            l.Pump();
            // The Real clocks differ by 400 and delivery has no delay, so after the ping the
            // client's HostNow reads the host's clock: 3 + 500 = 503.
            Assert.Equal(503f, l.Cores[1].HostNow(), 3);
        }

        [Fact]
        public void Ask_ReachesTheOwnerThroughTheScreensGate()
        {
            Lobby l = Lobby.Two(out ushort uid);
            var asks = new List<(byte, string)>();
            l.Cores[0].AskIn = (u, w) => asks.Add((w.Who, w.Text2));
            // Passes only index -2 with a name other than Secret, so the Screen ask gets through
            // and the Secret one doesn't; AskIn receives who asked and the ask's second text.
            l.Cores[0].Gate = (u, i, n, who) => i == -2 && n != "Secret";
            l.Cores[1].Ask(uid, "Screen", null, "page 2");
            l.Cores[1].Ask(uid, "Secret", null, null);
            l.Pump();
            Assert.Equal(new[] { ((byte)1, "page 2") }, asks);
        }
    }
}
