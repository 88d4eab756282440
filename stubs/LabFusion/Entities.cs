// Stand-in for LabFusion's shared entities and remote players: NetworkEntity (id and owner),
// IMarrowEntityExtender.Cache from a game entity to its NetworkEntity (empty: nothing is shared in
// this stand-in), and NetworkPlayer for each lobby player (their rigs are not synced, so HasRig is false).
using System.Collections.Generic;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Interaction;
using LabFusion.Player;
using UnityEngine;

namespace LabFusion.Entities
{
    public sealed class NetworkEntity
    {
        public ushort ID { get; internal set; }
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

        internal static void Rebuild(List<PlayerID> ids)
        {
            Players.Clear();
            foreach (PlayerID id in ids) Players.Add(new NetworkPlayer { PlayerID = id });
        }
    }
}
