// Stand-in for LabFusion's shared entities and remote players: NetworkEntity (id and owner),
// IMarrowEntityExtender.Cache from a game entity to its NetworkEntity (empty: nothing is shared in
// this stand-in), and NetworkPlayer for each lobby player: another player's rig is a head that stands
// where that player's head is (the lobby carries it), with a health; the local player has none here.
using System.Collections.Generic;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Interaction;
using LabFusion.Player;
using UnityEngine;

namespace LabFusion.Entities
{
    public sealed class NetworkEntity
    {
        public ushort ID { get; }
        public PlayerID OwnerID { get; internal set; }
        public bool HasOwner => OwnerID != null;
        public bool IsOwner => OwnerID != null && OwnerID.IsMe;
    }

    public sealed class MarrowEntityCache
    {
        private readonly Dictionary<MarrowEntity, NetworkEntity> _map = new Dictionary<MarrowEntity, NetworkEntity>();

        public bool TryGet(MarrowEntity entity, out NetworkEntity networkEntity)
        {
            networkEntity = null;
            return entity != null && _map.TryGetValue(entity, out networkEntity);
        }
    }

    public interface IMarrowEntityExtender
    {
        public static readonly MarrowEntityCache Cache = new MarrowEntityCache();
    }

    public static class NetworkEntityManager
    {
        // Taken locally only; no other machine hears of it.
        public static void TakeOwnership(NetworkEntity entity)
        {
            if (entity != null && PlayerIDManager.LocalID != null) entity.OwnerID = PlayerIDManager.LocalID;
        }
    }

    public sealed class PlayerRigRefs
    {
        public Transform Head;
        public Hand LeftHand;
        public Hand RightHand;
        public Player_Health Health;
    }

    public sealed class NetworkPlayer
    {
        public static readonly List<NetworkPlayer> Players = new List<NetworkPlayer>();

        public PlayerID PlayerID { get; private set; }
        public bool HasRig => RigRefs != null;
        public PlayerRigRefs RigRefs { get; private set; }

        private static readonly Dictionary<byte, PlayerRigRefs> Rigs = new Dictionary<byte, PlayerRigRefs>();

        internal static void Rebuild(List<PlayerID> ids)
        {
            Players.Clear();
            var kept = new Dictionary<byte, PlayerRigRefs>();
            foreach (PlayerID id in ids)
            {
                Rigs.TryGetValue(id.SmallID, out PlayerRigRefs rig);
                if (rig != null) kept[id.SmallID] = rig;
                Players.Add(new NetworkPlayer { PlayerID = id, RigRefs = rig });
            }
            foreach (KeyValuePair<byte, PlayerRigRefs> kv in Rigs)
                if (!kept.ContainsKey(kv.Key) && kv.Value.Head != null) Object.Destroy(kv.Value.Head.parent.gameObject);
            Rigs.Clear();
            foreach (KeyValuePair<byte, PlayerRigRefs> kv in kept) Rigs[kv.Key] = kv.Value;
        }

        // Another player's head is at this place: their rig here is made (at the first, or after a
        // new level) and its head put there.
        internal static void Pose(byte id, Vector3 head)
        {
            NetworkPlayer p = Players.Find(x => x.PlayerID.SmallID == id);
            if (p == null || p.PlayerID.IsMe) return;
            if (p.RigRefs == null || p.RigRefs.Head == null)
            {
                var root = new GameObject("[Fusion rig] " + p.PlayerID.Metadata.Nickname.GetValue());
                var h = new GameObject("Head").transform;
                h.SetParent(root.transform, false);
                Rigs[id] = p.RigRefs = new PlayerRigRefs { Head = h, Health = root.AddComponent<Player_Health>() };
            }
            p.RigRefs.Head.position = head;
        }
    }
}
