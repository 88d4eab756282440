// Stand-in for LabFusion's module messages: a handler class is registered by type; relaying data
// serializes it to bytes and hands them to the lobby (LocalLobby), which delivers them to the same
// handler type on the other players' machines as a ReceivedMessage (an RPC event's relay goes the
// same way, to RPCEventMessage). With no lobby they go nowhere.
using System;
using System.Collections.Generic;
using LabFusion.Network.Serialization;
using LabFusion.SDK.Modules;
using MelonLoader;

namespace LabFusion.Network
{
    public enum NetworkChannel : byte
    {
        Reliable,
        Unreliable
    }

    public readonly struct MessageRoute
    {
        internal readonly bool ToOne;
        internal readonly byte Target;
        internal readonly NetworkChannel Channel;

        public MessageRoute(byte target, NetworkChannel channel)
        {
            ToOne = true;
            Target = target;
            Channel = channel;
        }

        private MessageRoute(NetworkChannel channel)
        {
            ToOne = false;
            Target = 0;
            Channel = channel;
        }

        internal static MessageRoute ToOthers(NetworkChannel channel) => new MessageRoute(channel);
    }

    public static class CommonMessageRoutes
    {
        public static readonly MessageRoute ReliableToOtherClients = MessageRoute.ToOthers(NetworkChannel.Reliable);
        public static readonly MessageRoute UnreliableToOtherClients = MessageRoute.ToOthers(NetworkChannel.Unreliable);
    }

    public sealed class ReceivedMessage
    {
        private readonly byte[] _bytes;

        internal ReceivedMessage(byte? sender, byte[] bytes)
        {
            Sender = sender;
            _bytes = bytes;
        }

        public byte? Sender { get; }

        public T ReadData<T>() where T : INetSerializable, new()
        {
            T data = new T();
            data.Serialize(new NetReader(_bytes));
            return data;
        }
    }

    public static class MessageRelay
    {
        public static void RelayModule<TMessage, TData>(TData data, MessageRoute route)
            where TMessage : ModuleMessageHandler
            where TData : INetSerializable
        {
            NetWriter w = new NetWriter(data.GetSize() ?? 64);
            data.Serialize(w);
            if (!NetworkInfo.HasServer) return;  // no lobby: nobody to send to
            LocalLobby.Send(route, ModuleMessageManager.Tag(typeof(TMessage)), w.ToArray());
        }
    }
}

namespace LabFusion.SDK.Modules
{
    public abstract class ModuleMessageHandler
    {
        protected abstract void OnHandleMessage(LabFusion.Network.ReceivedMessage received);

        internal void Handle(LabFusion.Network.ReceivedMessage received) => OnHandleMessage(received);
    }

    public static class ModuleMessageManager
    {
        private static readonly Dictionary<string, ModuleMessageHandler> Handlers = new Dictionary<string, ModuleMessageHandler>();

        public static void RegisterHandler<T>() where T : ModuleMessageHandler, new()
        {
            lock (Handlers) Handlers[Tag(typeof(T))] = new T();
        }

        internal static string Tag(Type handler) => handler.FullName;

        // Runs on the main thread (LocalLobby.Pump) with the bytes another player relayed.
        internal static void Deliver(string tag, byte sender, byte[] payload)
        {
            if (tag == LabFusion.Network.RPCEventSender.Tag) { LabFusion.Network.RPCEventMessage.Found(sender, payload); return; }
            ModuleMessageHandler h;
            lock (Handlers) Handlers.TryGetValue(tag, out h);
            if (h == null)
            {
                MelonLogger.Warning($"[LabFusion] message for {tag} from player {sender}: no handler registered");
                return;
            }
            h.Handle(new LabFusion.Network.ReceivedMessage(sender, payload));
        }
    }
}
