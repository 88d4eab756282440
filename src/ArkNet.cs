using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using MelonLoader;
using UnityEngine;

namespace StationShip
{
    /// <summary>
    /// The lobby as the ships see it: FusionArk when LabFusion is loaded, nothing at all when it is
    /// not. Every Fusion call goes through a method of its own that is never inlined, so without
    /// LabFusion no Fusion type is ever touched and the ships run on this machine alone.
    /// </summary>
    internal static class ArkNet
    {
        private static bool _fusion;       // LabFusion is here and FusionArk is registered
        private static float _nextWarn;    // one send warning per five seconds, however many fail

        /// <summary>In a Fusion lobby that has settled (FusionArk.HasServer). Always false without LabFusion.</summary>
        public static bool InLobby
        {
            get
            {
                if (!_fusion) return false;
                try { return HasServer(); }
                catch (Exception e)
                {
                    // A lobby that can not even be asked about is no lobby: the ships go on alone.
                    _fusion = false;
                    MelonLogger.Warning("[StationShip] NET: can't read the lobby, sync is off: " + e.Message);
                    return false;
                }
            }
        }

        /// <summary>This player's small id in the lobby; 0 alone.</summary>
        public static byte MyId
        {
            get
            {
                if (!_fusion) return 0;
                try { return LocalId(); } catch { return 0; }
            }
        }

        /// <summary>
        /// Looks for LabFusion the way FusionPlayers does (an assembly of that name already loaded)
        /// and registers FusionArk's messages and relay patches. Called once, at start.
        /// </summary>
        public static void Init(HarmonyLib.Harmony harmony)
        {
            _fusion = FusionPlayers.Present();
            if (!_fusion)
            {
                MelonLogger.Msg("[StationShip] NET: LabFusion is not loaded: no lobby sync, the ships run on this machine alone");
                return;
            }
            try { Register(harmony); }
            catch (Exception e)
            {
                _fusion = false;
                MelonLogger.Warning("[StationShip] NET: lobby sync is off, LabFusion didn't take it: " + e.Message);
            }
        }

        /// <summary>One word to everyone else in the lobby.</summary>
        public static void SendWire(ArkWire w, bool reliable)
        {
            if (!_fusion || w == null) return;
            try { Wire(w, reliable); } catch (Exception e) { SendFailed(w.Kind.ToString(), e); }
        }

        /// <summary>One word to one player.</summary>
        public static void SendTo(byte who, ArkWire w)
        {
            if (!_fusion || w == null) return;
            try { WireTo(who, w); } catch (Exception e) { SendFailed(w.Kind + " to player " + who, e); }
        }

        /// <summary>A run message for the ship on this root, reliably: music, lights, fish events.</summary>
        public static void SendRun(Transform root, byte stage, float clock, Vector3 pivot, float yaw, float height) =>
            SendStage(root, stage, clock, pivot, yaw, height, false);

        /// <summary>The same, unreliably: frequent updates where a lost one does not matter.</summary>
        public static void SendQuick(Transform root, byte stage, float clock, Vector3 pivot, float yaw, float height) =>
            SendStage(root, stage, clock, pivot, yaw, height, true);

        private static void SendStage(Transform root, byte stage, float clock, Vector3 pivot, float yaw, float height, bool quick)
        {
            ushort uid = UidOf(root);
            if (uid == 0) return;
            try { Run(uid, stage, clock, pivot, yaw, height, quick); } catch (Exception e) { SendFailed("stage " + stage, e); }
        }

        /// <summary>Everyone in the lobby, this player too; empty alone.</summary>
        public static List<byte> PlayerIds()
        {
            if (!InLobby) return new List<byte>();
            try
            {
                List<byte> ids = Ids();
                byte me = LocalId();
                if (!ids.Contains(me)) ids.Add(me);
                return ids;
            }
            catch { return new List<byte>(); }
        }

        /// <summary>A player's name, or "P" and the id when Fusion has none.</summary>
        public static string PlayerName(byte id)
        {
            if (!_fusion) return "P" + id;
            try { return Name(id); } catch { return "P" + id; }
        }

        /// <summary>The player Fusion says owns the entity on this root; -1 for none or not known.</summary>
        public static int EntityOwner(Transform root)
        {
            if (!_fusion || root == null) return -1;
            try { return Owner(root); } catch { return -1; }
        }

        /// <summary>What Fusion knows of this root's entity, as a sentence for the log.</summary>
        public static string Entity(Transform root)
        {
            if (!_fusion) return "No Fusion: nothing is shared";
            if (root == null) return "No root";
            try
            {
                string s = Word(root);
                return s.Length > 0 ? char.ToUpperInvariant(s[0]) + s.Substring(1) : s;
            }
            catch (Exception e) { return "Fusion entity unknown: " + e.Message; }
        }

        /// <summary>Fusion's number for the entity on this root, the same on every machine; 0 for none.</summary>
        public static int EntityId(Transform root)
        {
            if (!_fusion || root == null) return 0;
            try { return Number(root); } catch { return 0; }
        }

        private static ushort UidOf(Transform root)
        {
            if (!_fusion || root == null) return 0;
            return World.UidOf(root);
        }

        private static void SendFailed(string what, Exception e)
        {
            if (Time.time < _nextWarn) return;
            _nextWarn = Time.time + 5f;
            MelonLogger.Warning("[StationShip] NET: couldn't send " + what + ": " + e.Message);
        }

        // ----- the only places FusionArk is called

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Register(HarmonyLib.Harmony harmony) { FusionArk.Register(harmony); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool HasServer() { return FusionArk.HasServer; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static byte LocalId() { return FusionArk.MyId; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static List<byte> Ids() { return FusionArk.Ids(); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string Name(byte id) { return FusionArk.Name(id); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static int Owner(Transform root) { return FusionArk.EntityOwner(root); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string Word(Transform root) { return FusionArk.EntityWord(root); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static int Number(Transform root) { return FusionArk.EntityNumber(root); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Wire(ArkWire w, bool reliable) { FusionArk.Wire(w, reliable); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void WireTo(byte who, ArkWire w) { FusionArk.WireTo(who, w); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Run(ushort uid, byte stage, float clock, Vector3 pivot, float yaw, float height, bool quick)
        {
            if (quick) FusionArk.Quick(uid, stage, clock, pivot, yaw, height);
            else FusionArk.Run(uid, stage, clock, pivot, yaw, height);
        }
    }
}
