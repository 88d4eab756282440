// Stand-in for LabFusion's RPC events: a component on a level or prop that fires when pressed, and
// the two places that send and receive it. They are real, non-inlined methods so that Harmony
// patches (FusionArk's NoSend, NoReceive, NoFound) can run before them.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace LabFusion.Marrow.Integration
{
    public class RPCEvent : MonoBehaviour
    {
        private int _received;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Receive()
        {
            _received++;
        }
    }
}

namespace LabFusion.Network
{
    using LabFusion.Marrow.Integration;

    public static class RPCEventSender
    {
        // True when the event went out to the lobby; with no lobby there is nobody to send it to.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool Invoke(RPCEvent rpcEvent)
        {
            return rpcEvent != null && NetworkInfo.HasServer;
        }
    }

    public static class RPCEventMessage
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void OnFoundRPCEvent(RPCEvent rpcEvent)
        {
            if (rpcEvent != null) rpcEvent.Receive();
        }
    }
}
