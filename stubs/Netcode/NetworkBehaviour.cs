/*
 * Stand-in for Unity.Netcode's NetworkBehaviour, NetworkVariable and RPC attributes. Ownership is
 * plain settable state: OwnerClientId names the owning client, and IsOwner is true when that id
 * is NetworkManager.Singleton's LocalClientId while a session runs, unless a test or the game sets
 * IsOwner directly. NetworkVariable is local storage; nothing is synchronised.
 */
using System;
using UnityEngine;

namespace Unity.Netcode
{
    /// <summary>MonoBehaviour with the session and ownership queries of a networked object.</summary>
    public abstract class NetworkBehaviour : MonoBehaviour
    {
        private bool? _isOwner;

        /// <summary>The current NetworkManager.Singleton.</summary>
        public NetworkManager NetworkManager => NetworkManager.Singleton;

        /// <summary>Id of the owning client (0, the server, unless set).</summary>
        public ulong OwnerClientId { get; set; }

        /// <summary>Whether this process owns the object: the value set, else OwnerClientId == LocalClientId in a running session.</summary>
        public bool IsOwner
        {
            get
            {
                var nm = NetworkManager;
                return _isOwner ?? (nm != null && nm.IsListening && nm.LocalClientId == OwnerClientId);
            }
            set => _isOwner = value;
        }

        /// <summary>NetworkManager.Singleton.IsServer (false without a manager).</summary>
        public bool IsServer => NetworkManager != null && NetworkManager.IsServer;

        /// <summary>NetworkManager.Singleton.IsClient (false without a manager).</summary>
        public bool IsClient => NetworkManager != null && NetworkManager.IsClient;

        /// <summary>NetworkManager.Singleton.IsHost (false without a manager).</summary>
        public bool IsHost => NetworkManager != null && NetworkManager.IsHost;
    }

    /// <summary>A value a NetworkBehaviour would replicate; here stored locally.</summary>
    public class NetworkVariable<T>
    {
        private T _value;

        /// <summary>Starts with the given value.</summary>
        public NetworkVariable(T value = default)
        {
            _value = value;
        }

        /// <summary>The stored value.</summary>
        public T Value
        {
            get => _value;
            set => _value = value;
        }
    }

    /// <summary>Marks a method the server calls on clients.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ClientRpcAttribute : Attribute
    {
    }

    /// <summary>Marks a method a client calls on the server.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ServerRpcAttribute : Attribute
    {
    }
}
