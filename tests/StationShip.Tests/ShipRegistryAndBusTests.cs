/*
 * Tests ShipRegistry's sweep and the static ArkBus, with BusThing standing in for a ship and
 * recording what it is asked to run. The sweep test builds objects in each life state, sweeps
 * once, and checks what is kept, what is handed to the gone callback, and which exceptions are
 * reported. The bus tests run it alone and in a lobby. In the lobby test, the bus's own core and a
 * second ArkCore are joined through two queues that Pump drains until both are empty. Each test
 * puts back what it changed on the shared bus and its core in a finally.
 */
using System;
using System.Collections.Generic;
using Il2CppSLZ.Marrow.Pool;
using Il2CppUltEvents;
using UnityEngine;
using Xunit;

namespace StationShip.Tests
{
    /// <summary>
    /// No parallel runs for this collection, so the clock and the bus are never touched by two
    /// tests at once.
    /// </summary>
    [CollectionDefinition("ShipRegistryAndBus", DisableParallelization = true)]
    public class ShipRegistryAndBusCollection { }

    // The test double for a ship on the bus: what it was asked to run, and whether its lock allows a send.
    internal sealed class BusThing : INetThing
    {
        /// <summary>
        /// Every RunEntry and RunSend call, in order.
        /// </summary>
        public readonly List<string> Ran = new List<string>();
        /// <summary>
        /// When true, MaySend answers false, so the bus must refuse the send.
        /// </summary>
        public bool Locked;
        public Transform RootT { get; set; }
        public ushort Uid { get; set; }
        public int Type => 0;
        public float Born => Time.time;
        public bool Disposed => false;
        public bool Touched(ButtonGate.Entry e, Collider who) => true;
        public bool MayPress(ButtonGate.Entry e) => true;
        public void NoteInput() { }
        public void NetIn(ArkWire w) { }
        public void KeyNet(byte from, ArkWire w) { }
        public bool MaySend(string name) => !Locked;
        public bool HostMay(int index, string name, byte who) => true;
        public void SendSnapshot(byte who) { }
        public void RunEntry(int index, byte who) => Ran.Add($"entry {index} by {who}");
        public void RunSend(string name, byte who) => Ran.Add($"{name} by {who}");
    }

    // These move the shared clock and the static bus, so they run alone.
    [Collection("ShipRegistryAndBus")]
    public class ShipRegistryAndBusTests
    {
        private static Transform Node(string name, Transform parent)
        {
            var go = new GameObject(name);
            // SetParent with false keeps the child's local position, rotation and scale.
            if (parent != null) go.transform.SetParent(parent, false);
            return go.transform;
        }

        [Fact]
        public void Sweep_DropsDespawnedAndDestroyed_KeepsAsleep_ReportsThrows()
        {
            Transform alive = Node("alive", null), asleep = Node("asleep", null), pooled = Node("pooled", null),
                      unpooled = Node("unpooled", null), destroyed = Node("destroyed", null), bad = Node("bad", null),
                      badGone = Node("badGone", null);
            // Asleep means inactive but with a Poolee, and it is kept.
            asleep.gameObject.AddComponent<Poolee>();
            asleep.gameObject.SetActive(false);
            // Despawned through its Poolee.
            pooled.gameObject.AddComponent<Poolee>().Despawn();
            // Inactive with no Poolee, and it is dropped.
            unpooled.gameObject.SetActive(false);
            badGone.gameObject.SetActive(false);
            UnityEngine.Object.Destroy(destroyed.gameObject);
            // The clock moves on after the Destroy, before the sweep.
            Time.Advance(0.02f);

            var reg = new ShipRegistry<Transform>();
            // Added in this order, and both result lists keep it.
            foreach (Transform t in new[] { alive, bad, asleep, pooled, badGone, unpooled, destroyed }) reg.Add(t);
            var gone = new List<Transform>();
            var failed = new List<(Transform, string)>();
            // The life check throws for bad, which is reported and kept. The gone callback throws
            // for badGone after recording it, and badGone is still dropped.
            reg.Sweep(t => t == bad ? throw new InvalidOperationException("life") : Life.Of(t),
                      t => { gone.Add(t); if (t == badGone) throw new InvalidOperationException("gone"); },
                      (t, e) => failed.Add((t, e.Message)));
            Assert.Equal(new[] { alive, bad, asleep }, reg.Items);
            Assert.Equal(new[] { pooled, badGone, unpooled, destroyed }, gone);
            Assert.Equal(new[] { (bad, "life"), (badGone, "gone") }, failed);
            // destroyed is left out, since it was already destroyed above.
            foreach (Transform t in new[] { alive, bad, asleep, pooled, badGone, unpooled }) UnityEngine.Object.Destroy(t.gameObject);
            Time.Advance(0f);
        }

        [Fact]
        public void Bus_Alone_NamesTheShip_AndRunsItsSendAtOnce()
        {
            Transform root = Node("bus ship", null), sleeping = Node("bus ship asleep", null);
            // A holder named with the Send_ prefix counts as a send; the ship is expected to run
            // it as "Fire".
            UltEventHolder send = Node("Send_Fire", root).gameObject.AddComponent<UltEventHolder>();
            UltEventHolder door = Node("Door", root).gameObject.AddComponent<UltEventHolder>();
            var ship = new BusThing { RootT = root };
            var later = new BusThing { RootT = sleeping };
            sleeping.gameObject.SetActive(false);
            ArkBus.Add(ship);
            ArkBus.Add(later);
            try
            {
                ArkBus.Update();
                // Update gives an active ship a nonzero Uid.
                Assert.NotEqual(0, ship.Uid);
                Assert.Equal(0, later.Uid);                              // asleep: named once it is about
                sleeping.gameObject.SetActive(true);
                ArkBus.Update();
                Assert.NotEqual(0, later.Uid);
                Assert.NotEqual(ship.Uid, later.Uid);

                Assert.False(ArkBus.SendOut(send.Pointer));              // the game's copy is held back...
                Assert.Equal(new[] { "Fire by " + ArkBus.Me }, ship.Ran); // ...and the send runs here at once
                Assert.True(ArkBus.SendOut(door.Pointer));               // not a send: the game runs it itself
                // While Applying is above zero, SendOut lets the game run the send.
                ArkBus.Applying++;
                try { Assert.True(ArkBus.SendOut(send.Pointer)); }       // a replay passes through
                finally { ArkBus.Applying--; }
                ship.Locked = true;
                Assert.False(ArkBus.SendOut(send.Pointer));              // the lock says no: nothing runs
                Assert.Single(ship.Ran);
                ArkBus.Remove(ship);
                Assert.True(ArkBus.SendOut(send.Pointer));               // off the bus: no longer held
                Assert.Single(ship.Ran);
            }
            finally
            {
                // Removed again here, so the bus is left empty even if an assert fails before the
                // removal above.
                ArkBus.Remove(ship);
                ArkBus.Remove(later);
                UnityEngine.Object.Destroy(root.gameObject);
                UnityEngine.Object.Destroy(sleeping.gameObject);
                Time.Advance(0f);
            }
        }

        [Fact]
        public void Bus_InALobby_APressGoesToTheOwnerAndItsApplyRunsIt()
        {
            // The host core gets the same Version as the bus's core.
            ArkCore me = ArkBus.Core, host = new ArkCore(7) { Version = ArkBus.Core.Version };
            // The bus's core callbacks are saved here and put back in the finally.
            Action<ArkWire, bool> out0 = me.Out;
            Action<byte, ArkWire> outTo0 = me.OutTo;
            Action<string> log0 = me.Log;
            var toHost = new Queue<ArkWire>();
            var toMe = new Queue<ArkWire>();
            var hostRan = new List<string>();
            me.Out = (w, r) => toHost.Enqueue(w);                         // the lobby: two machines, words queued both ways
            // Only messages to player 0, the host, are queued; messages to anyone else are
            // dropped.
            me.OutTo = (to, w) => { if (to == 0) toHost.Enqueue(w); };
            me.Log = s => { };
            host.Out = (w, r) => toMe.Enqueue(w);
            host.OutTo = (to, w) => { if (to == 1) toMe.Enqueue(w); };
            // Records what the host runs as index:name:who.
            host.Run = (u, i, n, who) => hostRan.Add($"{i}:{n}:{who}");
            // One fixed time for every call, so nothing times out during the test.
            float now = Time.time;
            void Pump()
            {
                // Repeats until both queues are empty, since delivering on one side can queue
                // replies on the other.
                while (toHost.Count + toMe.Count > 0)
                {
                    while (toHost.Count > 0) host.In(1, toHost.Dequeue(), now);
                    while (toMe.Count > 0) me.In(0, toMe.Dequeue(), now);   // as ArkBusMessage hands a word to the bus
                }
            }

            var ship = new BusThing { RootT = Node("lobby ship", null) };
            ArkBus.Add(ship);
            try
            {
                // The host joins as player 0, and this core joins as player 1.
                host.Join(0, now);
                me.Join(1, now);                                         // what ArkBus.Update does on finding a lobby
                host.Players(new byte[] { 1 }, now);
                me.Players(new byte[] { 0 }, now);
                Pump();
                Assert.Equal(0, me.OwnerId);
                Assert.False(ArkBus.Boss);
                // The host makes the ship first. The same call on this core then gives the same
                // uid.
                ushort uid = host.NewShip(0, 5f, 5f, 0, true, now);
                Pump();
                ship.Uid = me.NewShip(0, 5f, 5f, 0, true, now);          // as ArkBus.Update names it
                Assert.Equal(uid, ship.Uid);

                // Entry 3 is pressed as player 1.
                ArkBus.Press(ship, 3, "Btn_FIRE");                       // as ButtonGate passes on a press in a lobby
                Assert.Empty(ship.Ran);                                  // nothing runs here until the owner says so
                Pump();
                // The host ran it for player 1, and its apply then ran the entry on the ship.
                Assert.Equal(new[] { "3:Btn_FIRE:1" }, hostRan);
                Assert.Equal(new[] { "entry 3 by 1" }, ship.Ran);

                // Index -1 marks a send by name.
                me.Press(uid, -1, "Fire", now + 1f);                     // a send, as SendOut passes it on
                Pump();
                Assert.Equal(new[] { "entry 3 by 1", "Fire by 1" }, ship.Ran);
            }
            finally
            {
                // Leaves, then rejoins as player 0 and leaves again, so the shared core ends as
                // player 0.
                me.Leave();
                me.Join(0, now);                                         // back to player 0, as a fresh bus is
                me.Leave();
                me.Out = out0;
                me.OutTo = outTo0;
                me.Log = log0;
                ArkBus.Remove(ship);
                UnityEngine.Object.Destroy(ship.RootT.gameObject);
                Time.Advance(0f);
            }
        }
    }
}
