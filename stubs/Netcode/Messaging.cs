/*
 * Stand-in for Unity.Netcode's CustomMessagingManager: named messages between the host and its
 * clients. Sending hands the writer's bytes to the NetworkManager's TCP transport; a message that
 * arrives is delivered from NetworkManager.Update to the handler registered under its name.
 */
using System.Collections.Generic;
using Unity.Collections;

namespace Unity.Netcode
{
    /// <summary>Handler of a named message, given the sender's client id and the payload.</summary>
    public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

    /// <summary>Registers named-message handlers and sends named messages.</summary>
    public class CustomMessagingManager
    {
        private readonly NetworkManager _manager;
        private readonly Dictionary<string, HandleNamedMessageDelegate> _handlers =
            new Dictionary<string, HandleNamedMessageDelegate>();

        internal CustomMessagingManager(NetworkManager manager)
        {
            _manager = manager;
        }

        /// <summary>Sets the handler for a name, replacing any earlier one.</summary>
        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => _handlers[name] = callback;

        /// <summary>Sends the writer's bytes to one client (a client can reach only the server, id 0; a host can send to itself).</summary>
        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream,
            NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            _manager.SendNamed(messageName, clientId, messageStream.ToArray());
        }

        /// <summary>Sends the writer's bytes to each of the clients.</summary>
        public void SendNamedMessage(string messageName, IReadOnlyList<ulong> clientIds, FastBufferWriter messageStream,
            NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            foreach (ulong clientId in clientIds)
            {
                SendNamedMessage(messageName, clientId, messageStream, networkDelivery);
            }
        }

        /// <summary>Calls the handler registered under name, if any.</summary>
        internal void Deliver(string name, ulong senderClientId, byte[] payload)
        {
            if (_handlers.TryGetValue(name, out var handler))
            {
                handler(senderClientId, new FastBufferReader(payload, Allocator.Temp));
            }
        }
    }
}
