/*
 * Food props plus the LabFusion network layer. Foods tracks shaker and feeder objects passed to
 * Seen. Each Update it wiggles feeders and, when a held shaker is jerked hard, emits flakes and
 * tells every World station's fish. FusionArk sends ArkRunData and ArkBusData through Fusion's
 * module relay once a server has been ready for two seconds. It also stops Fusion RPC events under
 * StationShip_ objects and maps entities and player ids to owners and names. The two handlers drop
 * the local player's own echoes and pass data on to World.OnRun and ArkBus.Core.In. FusionPlayers
 * reads player rig positions only when a LabFusion assembly is loaded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Audio;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.Warehouse;
using MelonLoader;
using UnityEngine;
using UnityEngine.Rendering;


namespace StationShip
{
    // Food props: a shaker sprinkles flakes when it is shaken hard in a hand, and every station's fish comes for them; a
    // feeder's mouth wiggles, harder while it is held.
    internal static class Foods
    {
        /// <summary>
        /// Tracked props. Update drops any entry whose object is destroyed or inactive.
        /// </summary>
        private static readonly List<Item> Items = new List<Item>();
        private sealed class Item
        {
            public GameObject Go;
            public Transform Body;
            public ParticleSystem Flakes;
            public Transform Wiggle;
            public Vector3 Last;
            public Vector3 Speed;
            public float Next;
        }

        public static void Seen(GameObject go)
        {
            // A linear scan, so an object seen more than once is tracked only once.
            foreach (Item i in Items)
                if (i.Go == go) return;
            Item it = new Item
            {
                Go = go,
                Body = World.Deep(go.transform, "Body")
            };
            // Only names starting with StationFood_Shaker or StationFood_Feeder are kept; any
            // other object returns here without being added.
            if (go.name.StartsWith("StationFood_Shaker"))
                it.Flakes = World.Deep(go.transform, "Flakes").GetComponent<ParticleSystem>();
            else if (go.name.StartsWith("StationFood_Feeder")) it.Wiggle = World.Deep(go.transform, "Wiggle");
            else return;
            // Seeding Last with the current position keeps the first Update from reading a jump
            // from the origin as speed.
            it.Last = it.Body.position;
            Items.Add(it);
        }

        internal static bool Held(Transform body)
        {
            // True when either hand holds Body or something below it. A null hand is skipped.
            foreach (Hand h in new[] { BoneLib.Player.LeftHand, BoneLib.Player.RightHand })
            {
                if (h == null) continue;
                GameObject g = BoneLib.Player.GetObjectInHand(h);
                if (g != null && g.transform.IsChildOf(body)) return true;
            }
            return false;
        }

        public static void Update()
        {
            // The clamp stops a zero frame time from dividing by zero below.
            float dt = Mathf.Max(Time.deltaTime, 0.001f);
            // The loop walks backwards so that RemoveAt does not skip the following item.
            for (int i = Foods.Items.Count - 1; i >= 0; i--)
            {
                Item it = Foods.Items[i];
                if (it.Go == null || !it.Go.activeInHierarchy) { Foods.Items.RemoveAt(i); continue; }
                if (it.Wiggle != null)
                {
                    // the feeder's mouth: it wiggles while one of us holds it, gently the rest of the time
                    float a = Held(it.Body) ? 1f : 0.25f;
                    // The mouth swings up to ±34 degrees about local Y while held and ±8.5 degrees
                    // otherwise.
                    it.Wiggle.localRotation = Quaternion.Euler(0f, Mathf.Sin(Time.time * 19f) * 34f * a, 0f);
                    continue;
                }
                // v is the velocity in m/s, and j below is how fast that velocity changed, so a
                // hard stop or reversal gives a large j. For example, going from 2 m/s to 0 in a
                // 0.02 s frame gives 100, which is over the 55 threshold.
                Vector3 v = (it.Body.position - it.Last) / dt;
                // did the body just break off a fast move while it was in a hand
                float j = (v - it.Speed).magnitude / dt;
                it.Last = it.Body.position;
                it.Speed = v;
                // Last and Speed are updated before this test, so they stay current on frames that
                // do not sprinkle. The 0.16 s cooldown limits a shaker to about six bursts a
                // second.
                if (j < 55f || Time.time < it.Next || !Held(it.Body)) continue;
                it.Next = Time.time + 0.16f;
                it.Flakes.Emit(14);
                Vector3 mouth = it.Flakes.transform.position;
                // The flakes' position and 3 are passed to each station's fish, and stations
                // without fish are skipped.
                World.Each(s => s.Fish?.Flakes(mouth, 3));
            }
        }
    }

    internal static class FusionArk
    {
        /// <summary>
        /// Holds -1 while there is no server or no local id; otherwise it holds the real time at
        /// which readiness was first seen.
        /// </summary>
        private static float _readySince = -1f;
        public static bool HasServer
        {
            get
            {
                if (!LabFusion.Network.NetworkInfo.HasServer || LabFusion.Player.PlayerIDManager.LocalID == null)
                {
                    _readySince = -1f;
                    return false;
                }
                if (_readySince < 0f) _readySince = UnityEngine.Time.realtimeSinceStartup;
                // True only after two seconds of unbroken readiness, so sends are held back right
                // after joining. Any not-ready read resets the wait.
                return UnityEngine.Time.realtimeSinceStartup - _readySince >= 2f;
            }
        }
        public static byte MyId => LabFusion.Player.PlayerIDManager.LocalSmallID;
        public static List<byte> Ids()
        {
            List<byte> o = new List<byte>();
            foreach (LabFusion.Player.PlayerID p in LabFusion.Player.PlayerIDManager.PlayerIDs) o.Add(p.SmallID);
            return o;
        }
        public static void Register(HarmonyLib.Harmony harmony)
        {
            // Registers both module handlers, then patches three Fusion RPC paths with prefixes
            // that stop relays for this mod's own RPC objects.
            LabFusion.SDK.Modules.ModuleMessageManager.RegisterHandler<ArkRunMessage>();
            LabFusion.SDK.Modules.ModuleMessageManager.RegisterHandler<ArkBusMessage>();
            harmony.Patch(AccessTools.Method(typeof(LabFusion.Network.RPCEventSender), "Invoke"),
                prefix: new HarmonyMethod(typeof(FusionArk), nameof(NoSend)));
            harmony.Patch(AccessTools.Method(typeof(LabFusion.Marrow.Integration.RPCEvent), "Receive"),
                prefix: new HarmonyMethod(typeof(FusionArk), nameof(NoReceive)));
            harmony.Patch(AccessTools.Method(typeof(LabFusion.Network.RPCEventMessage), "OnFoundRPCEvent"),
                prefix: new HarmonyMethod(typeof(FusionArk), nameof(NoFound)));
            MelonLogger.Msg("[StationShip] NET: lobby sync ready, the pallet's button relays are shut");
        }
        private static bool Ours(LabFusion.Marrow.Integration.RPCEvent r)
        {
            try
            {
                // Matches an object named RPC_... that sits under a transform named
                // StationShip_.... Any exception while reading names counts as not ours.
                if (r == null || !r.name.StartsWith("RPC_")) return false;
                for (Transform t = r.transform; t != null; t = t.parent)
                    if (t.name.StartsWith("StationShip_")) return true;
            }
            catch { }
            return false;
        }
        public static bool NoSend(LabFusion.Marrow.Integration.RPCEvent rpcEvent, ref bool __result)
        {
            if (!Ours(rpcEvent)) return true;
            // Returning false skips Fusion's Invoke, and __result reports that nothing was sent.
            __result = false;
            return false;
        }
        public static bool NoReceive(LabFusion.Marrow.Integration.RPCEvent __instance)
        {
            if (!Ours(__instance)) return true;
            // Counts stopped relays and logs at most once every 5 seconds, giving the count since
            // the last log.
            _shut++;
            if (Time.time >= _nextSay)
            {
                _nextSay = Time.time + 5f;
                MelonLogger.Warning($"[StationShip] NET: ignored {_shut} button relay(s), last {__instance.name}: someone in this lobby is on an older version or has the pallet without the code mod");
                _shut = 0;
            }
            return false;
        }
        public static bool NoFound(LabFusion.Marrow.Integration.RPCEvent rpcEvent)
            => NoReceive(rpcEvent);
        private static float _nextSay;
        private static int _shut;
        public static int EntityNumber(Transform root)
        {
            MarrowEntity me = root.GetComponent<MarrowEntity>();
            LabFusion.Entities.NetworkEntity ne;
            // Returns 0 when the root has no MarrowEntity or Fusion has no network entity for it.
            return me != null && LabFusion.Entities.IMarrowEntityExtender.Cache.TryGet(me, out ne) ? ne.ID : 0;
        }
        public static string EntityWord(Transform root)
        {
            MarrowEntity me = root.GetComponent<MarrowEntity>();
            if (me == null) return "no entity on it";
            LabFusion.Entities.NetworkEntity ne;
            if (!LabFusion.Entities.IMarrowEntityExtender.Cache.TryGet(me, out ne)) return "not shared by Fusion";
            return $"Fusion entity {ne.ID}, its owner {(ne.HasOwner ? ne.OwnerID.SmallID.ToString() : "nobody")}";
        }

        /// <summary>
        /// Quick uses the unreliable route and Run the reliable one. Both go to the other clients
        /// only, and neither sends anything until HasServer is true.
        /// </summary>
        public static void Quick(ushort id, byte stage, float clock, Vector3 pivot, float yaw, float height)
        {
            if (!HasServer) return;
            LabFusion.Network.MessageRelay.RelayModule<ArkRunMessage, ArkRunData>(new ArkRunData
            {
                Id = id, Stage = stage, Clock = clock, Pivot = pivot, Yaw = yaw, Height = height
            }, LabFusion.Network.CommonMessageRoutes.UnreliableToOtherClients);
        }
        public static void Run(ushort id, byte stage, float clock, Vector3 pivot, float yaw, float height)
        {
            if (!HasServer) return;
            LabFusion.Network.MessageRelay.RelayModule<ArkRunMessage, ArkRunData>(new ArkRunData
            {
                Id = id, Stage = stage, Clock = clock, Pivot = pivot, Yaw = yaw, Height = height
            }, LabFusion.Network.CommonMessageRoutes.ReliableToOtherClients);
        }
        public static void Wire(ArkWire w, bool reliable)
        {
            if (!HasServer) return;
            LabFusion.Network.MessageRelay.RelayModule<ArkBusMessage, ArkBusData>(new ArkBusData { W = w },
                reliable ? LabFusion.Network.CommonMessageRoutes.ReliableToOtherClients : LabFusion.Network.CommonMessageRoutes.UnreliableToOtherClients);
        }
        public static void WireTo(byte target, ArkWire w)
        {
            if (!HasServer) return;
            // Sends reliably to one player's small id instead of to all other clients.
            LabFusion.Network.MessageRelay.RelayModule<ArkBusMessage, ArkBusData>(new ArkBusData { W = w }, new LabFusion.Network.MessageRoute(target, LabFusion.Network.NetworkChannel.Reliable));
        }
        public static int EntityOwner(Transform root)
        {
            MarrowEntity me = root.GetComponent<MarrowEntity>();
            if (me == null) return -1;
            LabFusion.Entities.NetworkEntity ne;
            // Returns -1 when there is no entity, the entity is not networked or it has no owner;
            // otherwise returns the owner's small id.
            return LabFusion.Entities.IMarrowEntityExtender.Cache.TryGet(me, out ne) && ne.HasOwner ? ne.OwnerID.SmallID : -1;
        }
        public static string Name(byte id)
        {
            foreach (LabFusion.Player.PlayerID p in LabFusion.Player.PlayerIDManager.PlayerIDs)
                if (p != null && p.SmallID == id)
                {
                    try
                    {
                        // Prefers the nickname, then the username. If both are blank or reading
                        // throws, the name falls back to P plus the id, for example P7.
                        string nick = p.Metadata?.Nickname.GetValue();
                        if (string.IsNullOrWhiteSpace(nick))
                            nick = p.Metadata?.Username.GetValue();
                        if (!string.IsNullOrWhiteSpace(nick)) return nick;
                    }
                    catch { }
                }
            return "P" + id;
        }
    }

    internal class ArkRunData : LabFusion.Network.Serialization.INetSerializable
    {
        public ushort Id;
        public byte Stage;
        public float Clock;
        public float Yaw;
        public float Height;
        public Vector3 Pivot;
        /// <summary>
        /// 2 bytes for Id, 1 for Stage, 4 for Clock, 8 for Yaw and Height, and 12 for Pivot's three
        /// floats make 27 bytes.
        /// </summary>
        public int? GetSize() => 2 + 1 + 4 + 8 + 12;
        public void Serialize(LabFusion.Network.Serialization.INetSerializer s)
        {
            // The same method both writes and reads, so this field order is the wire format on
            // both ends.
            s.SerializeValue(ref Id);
            s.SerializeValue(ref Stage);
            s.SerializeValue(ref Clock);
            s.SerializeValue(ref Yaw);
            s.SerializeValue(ref Height);
            LabFusion.Network.Serialization.NetSerializerUnityExtensions.SerializeValue(s, ref Pivot);
        }
    }
    internal class ArkRunMessage : LabFusion.SDK.Modules.ModuleMessageHandler
    {
        protected override void OnHandleMessage(LabFusion.Network.ReceivedMessage received)
        {
            try
            {
                // A message with no sender is treated as id 255.
                byte sender = received.Sender ?? 255;
                if (sender == LabFusion.Player.PlayerIDManager.LocalSmallID) return;  // Fusion hands back our own builds too
                ArkRunData d = received.ReadData<ArkRunData>();
                if (d != null) World.OnRun(d.Id, d.Stage, d.Clock, d.Pivot, d.Yaw, d.Height, sender);
            }
            catch (Exception e) { MelonLogger.Warning("[StationShip] NET: bad message: " + e.Message); }
        }
    }

    internal class ArkBusData : LabFusion.Network.Serialization.INetSerializable
    {
        public ArkWire W;
        public int? GetSize()
        {
            // An estimate: 17 for the fixed fields, 8 plus 4 per char for each string, 4 per
            // float, and 8 plus the blob's length. For example, Text "abc", no Text2, two nums and
            // no blob gives 17 + 28 + 16 = 61.
            int size = 17;
            if (W == null) return size + 256;
            size += 8 + (W.Text?.Length ?? 0) * 4 + 8 + (W.Text2?.Length ?? 0) * 4;
            size += (W.Nums?.Length ?? 0) * 4 + 8 + (W.Blob?.Length ?? 0);
            return size;
        }
        public void Serialize(LabFusion.Network.Serialization.INetSerializer s)
        {
            // A null W is replaced, so writing sends an empty wire and reading has an object to
            // fill.
            if (W == null) W = new ArkWire();
            byte kind = (byte)W.Kind;
            byte who = W.Who;
            ushort uid = W.Uid;
            ushort seq = W.Seq;
            int index = W.Index;
            uint flags = W.Flags;
            string text = W.Text ?? "";
            string text2 = W.Text2 ?? "";
            bool hasBlob = W.Blob != null;
            byte count = (byte)(W.Nums?.Length ?? 0);
            // Fields pass through locals because the serializer takes refs. On read, the locals
            // receive the values and are copied into W below.
            s.SerializeValue(ref kind);
            s.SerializeValue(ref uid);
            s.SerializeValue(ref seq);
            s.SerializeValue(ref who);
            s.SerializeValue(ref index);
            s.SerializeValue(ref flags);
            s.SerializeValue(ref text);
            s.SerializeValue(ref text2);
            s.SerializeValue(ref count);
            s.SerializeValue(ref hasBlob);
            if (s.IsReader)
            {
                W.Kind = (ArkKind)kind;
                W.Who = who;
                W.Uid = uid;
                W.Seq = seq;
                W.Index = index;
                W.Flags = flags;
                W.Text = text;
                W.Text2 = text2;
                // Nums is sized from count before the loop so the reader has slots to fill. A
                // count of 0 leaves Nums null.
                W.Nums = count > 0 ? new float[count] : null;
            }
            for (int i = 0; i < count; i++) s.SerializeValue(ref W.Nums[i]);
            // The blob is written or read only when hasBlob was set, which keeps both ends in
            // step.
            if (hasBlob) s.SerializeValue(ref W.Blob);
        }
    }
    internal class ArkBusMessage : LabFusion.SDK.Modules.ModuleMessageHandler
    {
        protected override void OnHandleMessage(LabFusion.Network.ReceivedMessage received)
        {
            try
            {
                byte sender = received.Sender ?? 255;
                if (sender == LabFusion.Player.PlayerIDManager.LocalSmallID) return;  // Fusion hands back our own messages too
                ArkBusData d = received.ReadData<ArkBusData>();
                // Messages without a wire are dropped; otherwise the sender id and local time go
                // to ArkBus.Core.In.
                if (d?.W != null) ArkBus.Core.In(sender, d.W, Time.time);
            }
            catch (Exception e) { MelonLogger.Warning("[StationShip] NET: bad message: " + e.Message); }
        }
    }

    internal static class FusionPlayers
    {
        private static readonly List<Vector3> Empty = new List<Vector3>();
        /// <summary>
        /// null until first checked, then whether LabFusion is loaded. A failed read in Heads sets
        /// it to false, so later calls return empty results.
        /// </summary>
        private static bool? _loaded;
        private static void Look()
        {
            if (_loaded != null) return;
            _loaded = Present();
        }

        /// <summary>LabFusion is loaded: an assembly of that name is here.</summary>
        public static bool Present()
        {
            foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
                if (a.GetName().Name == "LabFusion") return true;
            return false;
        }

        /// <summary>Every player's head position.</summary>
        public static List<Vector3> Heads()
        {
            Look();
            if (_loaded != true) return Empty;
            try { return Read(); }
            catch { _loaded = false; return Empty; }
        }

        /// <summary>The other players' hand positions.</summary>
        public static List<Vector3> Hands()
        {
            Look();
            if (_loaded != true) return Empty;
            try { return ReadHands(); }
            catch { return Empty; }
        }

        /// <summary>
        /// NoInlining keeps the LabFusion types inside this method, so they are resolved only when
        /// it is called after the Present check. A failure to load them surfaces at the call,
        /// inside the caller's try.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static List<Vector3> ReadHands()
        {
            List<Vector3> o = new List<Vector3>();
            foreach (LabFusion.Entities.NetworkPlayer np in LabFusion.Entities.NetworkPlayer.Players)
                if (np != null && np.HasRig && np.PlayerID != null && !np.PlayerID.IsMe)
                {
                    if (np.RigRefs.LeftHand != null) o.Add(np.RigRefs.LeftHand.transform.position);
                    if (np.RigRefs.RightHand != null) o.Add(np.RigRefs.RightHand.transform.position);
                }
            return o;
        }

        /// <summary>A player's chest: a little below their head.</summary>
        public static Vector3? ChestOf(byte id)
        {
            Look();
            if (_loaded != true) return null;
            try { return ReadChest(id); } catch { return null; }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static Vector3? ReadChest(byte id)
        {
            foreach (LabFusion.Entities.NetworkPlayer np in LabFusion.Entities.NetworkPlayer.Players)
                if (np != null && np.HasRig && np.PlayerID != null && np.PlayerID.SmallID == id)
                    return np.RigRefs.Head.position + Vector3.down * 0.35f;
            return null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static List<Vector3> Read()
        {
            List<Vector3> o = new List<Vector3>();
            foreach (LabFusion.Entities.NetworkPlayer np in LabFusion.Entities.NetworkPlayer.Players)
                if (np != null && np.HasRig) o.Add(np.RigRefs.Head.position);
            return o;
        }
    }
}
