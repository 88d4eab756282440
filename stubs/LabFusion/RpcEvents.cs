// Stand-in for LabFusion's RPC events: a component on a level or prop that fires when pressed, and
// the two places that send and receive it. They are real, non-inlined methods so that Harmony
// patches (FusionArk's NoSend, NoReceive, NoFound) can run before them. A relay sent in a lobby
// names the event's object by its path in the scene; each other player's lobby finds the object
// there and hands it to OnFoundRPCEvent.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using LabFusion.Network.Serialization;
using MelonLoader;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace LabFusion.Marrow.Integration
{
    public class RPCEvent : MonoBehaviour
    {
        private int _received;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Receive()
        {
            _received++;
            MelonLogger.Msg($"[LabFusion] relay for {name} received: its event runs ({_received} so far)");
        }
    }
}

namespace LabFusion.Network
{
    using LabFusion.Marrow.Integration;

    public static class RPCEventSender
    {
        internal const string Tag = "LabFusion.RPCEvent";

        // True when the event went out to the lobby; with no lobby there is nobody to send it to.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool Invoke(RPCEvent rpcEvent)
        {
            if (rpcEvent == null || !NetworkInfo.HasServer) return false;
            var names = new List<string>();
            for (Transform t = rpcEvent.transform; t != null; t = t.parent) names.Insert(0, t.name);
            NetWriter w = new NetWriter();
            int n = names.Count;
            w.SerializeValue(ref n);
            foreach (string s in names) { string v = s; w.SerializeValue(ref v); }
            LocalLobby.Send(CommonMessageRoutes.ReliableToOtherClients, Tag, w.ToArray());
            return true;
        }
    }

    public static class RPCEventMessage
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void OnFoundRPCEvent(RPCEvent rpcEvent)
        {
            if (rpcEvent != null) rpcEvent.Receive();
        }

        // A relay from another player: the event at that path in this scene, if it is here.
        internal static void Found(byte sender, byte[] payload)
        {
            NetReader r = new NetReader(payload);
            int n = 0;
            r.SerializeValue(ref n);
            var names = new string[n];
            for (int i = 0; i < n; i++) r.SerializeValue(ref names[i]);
            Transform at = null;
            foreach (GameObject g in SceneManager.GetActiveScene().GetRootGameObjects())
                if (n > 0 && g.name == names[0]) { at = g.transform; break; }
            for (int i = 1; i < n && at != null; i++) at = at.Find(names[i]);
            RPCEvent e = at != null ? at.GetComponent<RPCEvent>() : null;
            if (e == null) { MelonLogger.Warning($"[LabFusion] relay from player {sender} for {string.Join("/", names)}: no such event here"); return; }
            OnFoundRPCEvent(e);
        }
    }
}
