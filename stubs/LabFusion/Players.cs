// Stand-in for LabFusion's player list: PlayerIDManager holds the lobby's players (none when no lobby
// is open), each a PlayerID with its small id and its name in Metadata. Damage sent to a player goes
// to that player's game through the lobby, which takes it off their health.
using System.Collections.Generic;
using LabFusion.Entities;

namespace LabFusion.Player
{
    public sealed class MetadataVariable
    {
        private readonly string _value;

        internal MetadataVariable(string value)
        {
            _value = value;
        }

        public string GetValue() => _value;
    }

    public sealed class PlayerMetadata
    {
        public MetadataVariable Nickname;
        public MetadataVariable Username;
    }

    public sealed class PlayerID
    {
        internal PlayerID(byte smallId, string name)
        {
            SmallID = smallId;
            Metadata = new PlayerMetadata { Nickname = new MetadataVariable(name), Username = new MetadataVariable(name) };
        }

        public byte SmallID { get; }
        public PlayerMetadata Metadata { get; }
        public bool IsValid { get; internal set; } = true;
        public bool IsMe => PlayerIDManager.LocalID != null && PlayerIDManager.LocalID.SmallID == SmallID;
    }

    public static class PlayerIDManager
    {
        public static readonly List<PlayerID> PlayerIDs = new List<PlayerID>();
        public static PlayerID LocalID { get; private set; }
        public static byte LocalSmallID => LocalID?.SmallID ?? 0;

        // Called on the main thread by LocalLobby with the lobby's players (empty and no local id
        // once it is left).
        internal static void Set(byte? local, IEnumerable<KeyValuePair<byte, string>> players)
        {
            foreach (PlayerID p in PlayerIDs) p.IsValid = false;
            PlayerIDs.Clear();
            LocalID = null;
            foreach (KeyValuePair<byte, string> kv in players)
            {
                PlayerID p = new PlayerID(kv.Key, kv.Value);
                PlayerIDs.Add(p);
                if (kv.Key == local) LocalID = p;
            }
            NetworkPlayer.Rebuild(PlayerIDs);
        }
    }

    public static class NetworkCombatManager
    {
        // This stand-in's lobby has no friendly-fire rule: everyone may be attacked.
        public static bool CanAttack(NetworkPlayer player) => player != null;
    }
}

namespace LabFusion.Senders
{
    public static class PlayerSender
    {
        public static void SendPlayerDamage(byte target, Il2CppSLZ.Marrow.Combat.Attack attack, Il2CppSLZ.Marrow.PlayerDamageReceiver.BodyPart part)
        {
            if (attack != null) LabFusion.Network.LocalLobby.SendDamage(target, attack.damage);
        }
    }
}
