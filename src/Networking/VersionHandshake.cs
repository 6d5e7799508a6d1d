/*
 * Runs a mod-version handshake over two named Netcode messages and shows short on-screen banners.
 * A single persistent component subscribes to NetworkManager lifecycle events. On connect, the
 * client sends its version on the hello channel and keeps resending until the host answers on the
 * ack channel. The host records matching clients in a verified set. When the Enabled setting is
 * on, it disconnects clients with a different version and, after a configurable wait, clients that
 * never sent a matching hello. Update re-attaches to whichever NetworkManager singleton is
 * current, and all handshake state is cleared whenever a session stops.
 */
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using SlipSkidGauntlet.BouncyHatch;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace SlipSkidGauntlet.Networking
{
    /// <summary>
    /// Version handshake between host and clients, plus disconnect banners.
    /// </summary>
    public sealed class VersionHandshake : MonoBehaviour
    {
        /// <summary>
        /// Both sides must use these exact names, since a named message reaches only the handler
        /// registered under that name.
        /// </summary>
        private const string HelloChannel = "SlipSkidGauntlet.VersionHello";
        private const string AckChannel = "SlipSkidGauntlet.VersionAck";
        /// <summary>
        /// Host-side set of client ids whose hello version matched. Ids are removed on connect and
        /// disconnect, and the set is emptied when a session stops, so an id reused later starts
        /// unverified.
        /// </summary>
        private readonly HashSet<ulong> _verifiedClients = new HashSet<ulong>();
        private bool _registered;
        /// <summary>
        /// Manager whose events are subscribed; Update compares it with the current singleton to
        /// spot a replaced manager.
        /// </summary>
        private NetworkManager _attachedTo;
        private bool _handlersRegistered;
        /// <summary>
        /// Client-side flag set by the host's ack; it stops both the retry coroutine and the
        /// per-second resend in Update.
        /// </summary>
        private bool _clientAckReceived;
        private string _bannerText = string.Empty;
        private float _bannerUntilTime;
        /// <summary>
        /// Messaging object the handlers were registered on. A new CustomMessagingManager triggers
        /// registration again even when _handlersRegistered is true.
        /// </summary>
        private CustomMessagingManager _handlersOn;
        /// <summary>
        /// Unscaled time before which Update will not resend the hello.
        /// </summary>
        private float _nextHello;

        public static VersionHandshake Instance { get; private set; }

        /// <summary>
        /// Idempotent: creates the single handshake component only if it does not exist yet.
        /// </summary>
        public static void EnsureCreated()
        {
            if (Instance != null)
                return;

            // DontDestroyOnLoad keeps the holder across scene loads; attaching to a NetworkManager
            // happens later in Update.
            var holder = new GameObject("SlipSkidGauntlet_VersionHandshake");
            DontDestroyOnLoad(holder);
            Instance = holder.AddComponent<VersionHandshake>();
        }

        /// <summary>
        /// Creates and registers the component only when no instance exists; an existing instance
        /// is left for Update to attach.
        /// </summary>
        public static void AttachTo(NetworkManager networkManager)
        {
            if (Instance != null)
                return;

            var holder = new GameObject("SlipSkidGauntlet_VersionHandshake");
            DontDestroyOnLoad(holder);
            Instance = holder.AddComponent<VersionHandshake>();
            Instance.Register(networkManager);
        }

        /// <summary>
        /// Unscaled time keeps the banner up for the given seconds even while the game's time scale
        /// is paused or slowed. Without an instance the message is dropped.
        /// </summary>
        public static void ShowBanner(string message, float seconds = 6f)
        {
            if (Instance == null)
                return;

            Instance._bannerText = message;
            Instance._bannerUntilTime = Time.unscaledTime + seconds;
        }

        public static bool AreAllClientsVerified()
        {
            // Only a server can hold unverified clients, so a missing manager or a pure client
            // reports true.
            var nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsServer)
                return true;

            if (Instance == null)
                AttachTo(nm);

            foreach (var clientId in nm.ConnectedClientsIds)
            {
                // The host's own client id never sends a hello, so it is skipped.
                if (clientId == nm.LocalClientId)
                    continue;
                if (Instance != null && Instance._verifiedClients.Contains(clientId))
                    continue;
                // A client outside the verified set still counts when BouncyHatchManager.HeardFrom
                // reports it. Any other remote client makes the result false.
                if (BouncyHatchManager.HeardFrom(clientId))
                    continue;

                return false;
            }

            return true;
        }

        /// <summary>One-line diagnostic summary of who is verified.</summary>
        public static string Describe()
        {
            var nm = NetworkManager.Singleton;
            if (nm == null) return "no NetworkManager";
            string connected = string.Join(",", nm.ConnectedClientsIds);
            string verified = Instance == null
                ? "(no handshake component)"
                : string.Join(",", Instance._verifiedClients);
            return $"connected=[{connected}] verified=[{verified}] local={nm.LocalClientId} hostHandlers={Instance != null && Instance._handlersRegistered}";
        }

        /// <summary>
        /// Client-only: leave the network session so the lobby does not hang.
        /// </summary>
        public static void DisconnectLocalClient(string reason)
        {
            Plugin.Log.LogError($"[{PluginInfo.PLUGIN_NAME}] Disconnecting local client to prevent lobby hang: {reason}");
            ShowBanner($"[SlipSkidGauntlet] Disconnected: {reason}", 8f);

            NetworkManager nm = NetworkManager.Singleton;
            // Shutdown runs only on a pure client; on a host the log and banner appear but the
            // session stays up.
            if (nm != null && nm.IsClient && !nm.IsServer)
                nm.Shutdown();
        }

        private void Register(NetworkManager nm)
        {
            if (_registered || nm == null)
                return;

            _attachedTo = nm;
            // Removing before adding keeps each handler subscribed once even if Register runs
            // again on the same manager.
            nm.OnClientConnectedCallback -= OnClientConnected;
            nm.OnClientDisconnectCallback -= OnClientDisconnected;
            nm.OnServerStarted -= OnServerStarted;
            nm.OnServerStopped -= OnServerStopped;
            nm.OnClientStarted -= OnClientStarted;
            nm.OnClientStopped -= OnClientStopped;
            nm.OnClientConnectedCallback += OnClientConnected;
            nm.OnClientDisconnectCallback += OnClientDisconnected;
            nm.OnServerStarted += OnServerStarted;
            nm.OnServerStopped += OnServerStopped;
            nm.OnClientStarted += OnClientStarted;
            nm.OnClientStopped += OnClientStopped;

            // A manager that is already running has passed its start events, so handlers are
            // registered now.
            if (nm.IsListening)
                RegisterMessageHandlers();

            _registered = true;
            Plugin.Log.LogInfo($"[{PluginInfo.PLUGIN_NAME}] VersionHandshake attached to NetworkManager.");
        }

        private void OnServerStarted()
        {
            // A new server session starts with no verified clients and forces registration on the
            // current messaging object.
            _verifiedClients.Clear();
            _handlersRegistered = false;
            RegisterMessageHandlers();
        }

        private void OnServerStopped(bool wasHost)
        {
            _handlersRegistered = false;
            _verifiedClients.Clear();
        }

        private void OnClientStarted()
        {
            _clientAckReceived = false;
            _handlersRegistered = false;
            RegisterMessageHandlers();
        }

        private void OnClientStopped(bool wasHost)
        {
            _handlersRegistered = false;
            _clientAckReceived = false;
            _verifiedClients.Clear();
        }

        private void RegisterMessageHandlers()
        {
            NetworkManager nm = NetworkManager.Singleton;
            if (nm == null || nm.CustomMessagingManager == null)
                return;

            // Update calls this every frame; it skips work only when handlers already sit on this
            // exact messaging object.
            if (_handlersRegistered && ReferenceEquals(_handlersOn, nm.CustomMessagingManager))
                return;

            _handlersOn = nm.CustomMessagingManager;
            nm.CustomMessagingManager.RegisterNamedMessageHandler(HelloChannel, OnReceiveClientHello);
            nm.CustomMessagingManager.RegisterNamedMessageHandler(AckChannel, OnReceiveHostAck);
            _handlersRegistered = true;
        }

        private void OnClientConnected(ulong clientId)
        {
            NetworkManager nm = NetworkManager.Singleton;
            if (nm == null)
                return;

            RegisterMessageHandlers();
            // A pure client's own connection starts the hello burst, and the reset stops an ack
            // from an earlier session from suppressing it.
            if (nm.IsClient && !nm.IsServer && clientId == nm.LocalClientId)
            {
                _clientAckReceived = false;
                _nextHello = Time.unscaledTime + 2.5f;
                StartCoroutine(SendClientHelloWithRetry());
                return;
            }

            if (nm.IsServer && clientId != nm.LocalClientId)
            {
                // A reconnecting id must handshake again. The timeout is armed only if Enabled is
                // on at connect time.
                _verifiedClients.Remove(clientId);
                if (Plugin.EnabledConfig.Value)
                    StartCoroutine(WaitForClientHandshake(clientId));
            }
        }

        private void OnClientDisconnected(ulong clientId)
        {
            _verifiedClients.Remove(clientId);

            NetworkManager nm = NetworkManager.Singleton;
            // When a client loses its own connection, the reason the host gave, such as the
            // mismatch text, is shown as a banner.
            if (nm != null && !nm.IsServer && clientId == nm.LocalClientId &&
                !string.IsNullOrEmpty(nm.DisconnectReason))
                ShowBanner($"[SlipSkidGauntlet] {nm.DisconnectReason}", 8f);

            // Losing the local connection, or having no manager, ends the session for this side,
            // so all handshake state is reset.
            if (nm == null || clientId == nm.LocalClientId)
            {
                _handlersRegistered = false;
                _clientAckReceived = false;
                _verifiedClients.Clear();
            }
        }

        private IEnumerator SendClientHelloWithRetry()
        {
            // Sends five hellos half a second apart, about 2.5 seconds in total. It stops early on
            // an ack or when this side is no longer a listening client, and Update keeps resending
            // afterwards.
            for (int attempt = 0; attempt < 5; attempt++)
            {
                NetworkManager nm = NetworkManager.Singleton;
                if (nm == null || !nm.IsClient || !nm.IsListening || _clientAckReceived)
                    yield break;

                // The server client id is the host's, so the hello goes to the host.
                SendVersionMessage(nm, HelloChannel, NetworkManager.ServerClientId, PluginInfo.PLUGIN_VERSION);
                yield return new WaitForSeconds(0.5f);
            }
        }

        private void OnReceiveClientHello(ulong senderClientId, FastBufferReader reader)
        {
            NetworkManager nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsServer)
                return;

            reader.ReadValueSafe(out string clientVersion);
            Plugin.Log.LogInfo($"[{PluginInfo.PLUGIN_NAME}] Hello from client {senderClientId}: v{clientVersion}");

            // The comparison is an exact string match, so any difference in text is a mismatch. A
            // match is recorded and acknowledged to that sender only.
            if (clientVersion == PluginInfo.PLUGIN_VERSION)
            {
                _verifiedClients.Add(senderClientId);
                SendVersionMessage(nm, AckChannel, senderClientId, PluginInfo.PLUGIN_VERSION);
                Plugin.Log.LogInfo($"[{PluginInfo.PLUGIN_NAME}] Client {senderClientId} verified (v{clientVersion}).");
                return;
            }

            // With Enabled off, a mismatched client stays connected but unverified, so
            // AreAllClientsVerified reports false unless BouncyHatchManager.HeardFrom covers it.
            if (Plugin.EnabledConfig.Value)
            {
                string reason = $"SlipSkidGauntlet version mismatch: host has v{PluginInfo.PLUGIN_VERSION}, you have v{clientVersion}.";
                Plugin.Log.LogWarning($"[{PluginInfo.PLUGIN_NAME}] Rejecting client {senderClientId}: {reason}");
                nm.DisconnectClient(senderClientId, reason);
            }
            else
            {
                Plugin.Log.LogInfo(
                    $"[{PluginInfo.PLUGIN_NAME}] Client {senderClientId} has v{clientVersion} (host Enabled=false, allowing join).");
            }
        }

        private void OnReceiveHostAck(ulong senderClientId, FastBufferReader reader)
        {
            reader.ReadValueSafe(out string hostVersion);
            // Any ack sets the flag whatever version it carries; the host sends one only after a
            // match.
            _clientAckReceived = true;
            Plugin.Log.LogInfo($"[{PluginInfo.PLUGIN_NAME}] Host acknowledged handshake (v{hostVersion}).");
        }

        private IEnumerator WaitForClientHandshake(ulong clientId)
        {
            // The wait is at least one second: a setting of 0.2 waits 1 second, and a setting of
            // 10 waits 10.
            float timeout = Mathf.Max(1f, Plugin.HandshakeTimeoutSecondsConfig.Value);
            yield return new WaitForSeconds(timeout);

            // Settings and session are rechecked because either may have changed during the wait.
            if (!Plugin.EnabledConfig.Value)
                yield break;

            NetworkManager nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsServer || !nm.IsListening)
                yield break;

            // Verified clients and clients that already left are spared, so only a still-connected
            // client without a matching hello is removed.
            if (_verifiedClients.Contains(clientId) || !nm.ConnectedClients.ContainsKey(clientId))
                yield break;

            string reason =
                $"{PluginInfo.PLUGIN_NAME} v{PluginInfo.PLUGIN_VERSION} is required to join this lobby (no handshake received).";
            Plugin.Log.LogWarning($"[{PluginInfo.PLUGIN_NAME}] Disconnecting unverified/stock client {clientId}: {reason}");
            nm.DisconnectClient(clientId, reason);
        }

        private static void SendVersionMessage(NetworkManager nm, string channel, ulong targetClientId, string version)
        {
            // The 128-byte temporary buffer holds the serialized string and is disposed right
            // after sending. ReliableSequenced delivers the message once and in order.
            using (var writer = new FastBufferWriter(128, Allocator.Temp))
            {
                writer.WriteValueSafe(version);
                nm.CustomMessagingManager.SendNamedMessage(
                    channel,
                    targetClientId,
                    writer,
                    NetworkDelivery.ReliableSequenced);
            }
        }

        private void Update()
        {
            NetworkManager nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsListening || nm.CustomMessagingManager == null)
                return;

            // Re-attaches when the singleton has been replaced; clearing _registered lets Register
            // pass its guard.
            if (!_registered || !ReferenceEquals(_attachedTo, nm))
            {
                _registered = false;
                Register(nm);
            }

            RegisterMessageHandlers();

            // Only a connected pure client still waiting for an ack resends its hello.
            if (nm.IsServer || !nm.IsConnectedClient || _clientAckReceived)
                return;

            if (Time.unscaledTime < _nextHello)
                return;

            // For example, a hello sent at 12.3 seconds allows the next one at 13.3.
            _nextHello = Time.unscaledTime + 1f;
            SendVersionMessage(nm, HelloChannel, NetworkManager.ServerClientId, PluginInfo.PLUGIN_VERSION);
        }

        private void OnGUI()
        {
            if (string.IsNullOrEmpty(_bannerText) || Time.unscaledTime > _bannerUntilTime)
                return;

            // The banner is at most 760 pixels wide, centred and 20 pixels from the top. On a
            // 1920-wide screen it spans x=580 to 1340; on a 600-wide screen it is 560 wide
            // starting at x=20.
            float width = Mathf.Min(760f, Screen.width - 40f);
            GUI.Box(new Rect((Screen.width - width) * 0.5f, 20f, width, 44f), _bannerText);
        }

        private void OnDestroy()
        {
            NetworkManager nm = NetworkManager.Singleton;
            if (nm != null)
            {
                nm.OnClientConnectedCallback -= OnClientConnected;
                nm.OnClientDisconnectCallback -= OnClientDisconnected;
                nm.OnServerStarted -= OnServerStarted;
                nm.OnServerStopped -= OnServerStopped;
                nm.OnClientStarted -= OnClientStarted;
                nm.OnClientStopped -= OnClientStopped;
            }

            // Instance is cleared only if it still points here, so a newer instance is kept.
            if (ReferenceEquals(Instance, this))
                Instance = null;
        }
    }
}
