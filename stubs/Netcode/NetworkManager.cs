/*
 * Stand-in for Unity's networking package (Unity.Netcode): the NetworkManager with a loopback TCP
 * transport, NetworkClient and NetworkTime. The host listens on 127.0.0.1:Port and is client 0;
 * each client that says hello gets the next id (1, 2, ...). Background threads only accept and read
 * frames into a queue; the manager's Update handles them on the main thread, so every event and
 * message handler runs there.
 *
 * Wire protocol (all integers little-endian): frame = int32 length of what follows, byte kind,
 * body. A string is an int32 char count then UTF-16 chars (the FastBufferWriter string format).
 *   1 Hello     client -> host, empty body: asks to join.
 *   2 Assigned  host -> client, ulong: the client's id.
 *   3 Named     either way, string name then the payload bytes to the end; a client can only send
 *               to the host, and the sender's id is implied by the connection (host = 0).
 *   4 Disconnect host -> client, string reason; the host then closes the connection.
 *   5 PeerJoined host -> client, ulong: another client (or the host) is connected; a newcomer is
 *               told of each one already there, and the others of the newcomer.
 *   6 PeerLeft  host -> client, ulong: another client has left.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using UnityEngine;

namespace Unity.Netcode
{
    /// <summary>Runs a network session as host, server or client and raises its events.</summary>
    public class NetworkManager : MonoBehaviour
    {
        /// <summary>Id of the server (the host's own client).</summary>
        public const ulong ServerClientId = 0;

        private const byte Closed = 0, Hello = 1, Assigned = 2, Named = 3, Disconnect = 4, PeerJoined = 5, PeerLeft = 6;
        private static readonly DateTime Epoch = new DateTime(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>Address StartClient connects to.</summary>
        public string ConnectAddress = "127.0.0.1";

        /// <summary>Port StartHost/StartServer listen on (0 picks a free one and stores it here) and StartClient connects to.</summary>
        public ushort Port = 7777;

        private readonly Dictionary<ulong, NetworkClient> _clients = new Dictionary<ulong, NetworkClient>();
        private readonly List<ulong> _clientIds = new List<ulong>();
        private readonly List<NetworkClient> _links = new List<NetworkClient>();
        private readonly ConcurrentQueue<(int Session, NetworkClient From, byte Kind, byte[] Body)> _inbox =
            new ConcurrentQueue<(int, NetworkClient, byte, byte[])>();
        private TcpListener _listener;
        private NetworkClient _server;
        private int _session;
        private ulong _nextId;

        /// <summary>The live manager, set in Awake and cleared when it is destroyed.</summary>
        public static NetworkManager Singleton { get; private set; }

        /// <summary>True while running as server or host.</summary>
        public bool IsServer { get; private set; }

        /// <summary>True while running as client or host.</summary>
        public bool IsClient { get; private set; }

        /// <summary>True while running as host (server and client 0).</summary>
        public bool IsHost { get; private set; }

        /// <summary>True from a successful Start* until shutdown.</summary>
        public bool IsListening { get; private set; }

        /// <summary>True on a host, and on a client once the host has assigned its id.</summary>
        public bool IsConnectedClient { get; private set; }

        /// <summary>This process's client id (0 on the host, and on a client until assigned).</summary>
        public ulong LocalClientId { get; private set; }

        /// <summary>Reason the host gave when it disconnected this client; empty if none.</summary>
        public string DisconnectReason { get; private set; } = string.Empty;

        /// <summary>Connected clients by id: all of them on the server, only itself on a client.</summary>
        public IReadOnlyDictionary<ulong, NetworkClient> ConnectedClients => _clients;

        /// <summary>Ids of ConnectedClients in join order.</summary>
        public IReadOnlyList<ulong> ConnectedClientsIds => _clientIds;

        /// <summary>Named-message hub; a new one per session, null while stopped.</summary>
        public CustomMessagingManager CustomMessagingManager { get; private set; }

        /// <summary>Shared clock: seconds since 2024-01-01 UTC, the same in every process on the machine.</summary>
        public NetworkTime ServerTime => new NetworkTime((DateTime.UtcNow - Epoch).TotalSeconds);

        /// <summary>Raised when StartHost/StartServer has started listening.</summary>
        public event Action OnServerStarted;

        /// <summary>Raised when StartHost/StartClient has started the client side.</summary>
        public event Action OnClientStarted;

        /// <summary>Raised with a client's id when it joins (on a client: its own id once assigned).</summary>
        public event Action<ulong> OnClientConnectedCallback;

        /// <summary>Raised with a client's id when it leaves (on a client: its own id when the host is lost).</summary>
        public event Action<ulong> OnClientDisconnectCallback;

        /// <summary>Raised on a client when another client (or the host) joins or leaves the session.</summary>
        public event Action<NetworkManager, ConnectionEventData> OnConnectionEvent;

        /// <summary>Raised on shutdown of the server side; the argument tells whether it was a host.</summary>
        public event Action<bool> OnServerStopped;

        /// <summary>Raised on shutdown of the client side; the argument tells whether it was a host.</summary>
        public event Action<bool> OnClientStopped;

        /// <summary>Listens on 127.0.0.1:Port and joins as client 0; false if already running or the port is taken.</summary>
        public bool StartHost() => StartServing(true);

        /// <summary>Listens on 127.0.0.1:Port without a local client; false if already running or the port is taken.</summary>
        public bool StartServer() => StartServing(false);

        /// <summary>Connects to ConnectAddress:Port and asks for an id; false if already running or the connection is refused.</summary>
        public bool StartClient()
        {
            if (IsListening)
            {
                return false;
            }
            var tcp = new TcpClient();
            try
            {
                tcp.Connect(ConnectAddress, Port);
            }
            catch (SocketException)
            {
                tcp.Dispose();
                return false;
            }
            Begin();
            IsClient = true;
            DisconnectReason = string.Empty;
            _server = Open(tcp, _session);
            Send(_server, Hello, Array.Empty<byte>());
            OnClientStarted?.Invoke();
            return true;
        }

        /// <summary>Server only: drops a client without a reason.</summary>
        public void DisconnectClient(ulong clientId) => DisconnectClient(clientId, null);

        /// <summary>Server only: sends the reason (if any) to the client, closes its connection and raises OnClientDisconnectCallback.</summary>
        public void DisconnectClient(ulong clientId, string reason)
        {
            if (!IsServer || clientId == LocalClientId || !_clients.TryGetValue(clientId, out var client))
            {
                return;
            }
            if (reason != null)
            {
                Send(client, Disconnect, Text(reason));
            }
            try
            {
                // Half-close: the client reads everything sent, then sees the end; the reader thread closes.
                client.Tcp.Client.Shutdown(SocketShutdown.Send);
            }
            catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
            {
            }
            Drop(clientId);
        }

        /// <summary>Stops the session: closes every socket, clears the state and raises the stopped events.</summary>
        public void Shutdown()
        {
            if (!IsListening)
            {
                return;
            }
            bool wasHost = IsHost, wasServer = IsServer, wasClient = IsClient;
            lock (_links)
            {
                _session++;
                _links.ForEach(l => l.Tcp.Close());
                _links.Clear();
            }
            _listener?.Stop();
            _listener = null;
            _server = null;
            _clients.Clear();
            _clientIds.Clear();
            CustomMessagingManager = null;
            IsServer = IsClient = IsHost = IsListening = IsConnectedClient = false;
            LocalClientId = 0;
            if (wasClient)
            {
                OnClientStopped?.Invoke(wasHost);
            }
            if (wasServer)
            {
                OnServerStopped?.Invoke(wasHost);
            }
        }

        /// <summary>Sends a named message (used by CustomMessagingManager); unreachable targets are skipped.</summary>
        internal void SendNamed(string name, ulong clientId, byte[] payload)
        {
            var body = Concat(Text(name), payload);
            if (IsHost && clientId == LocalClientId)
            {
                _inbox.Enqueue((_session, null, Named, body));
            }
            else if (IsServer && clientId != LocalClientId && _clients.TryGetValue(clientId, out var client))
            {
                Send(client, Named, body);
            }
            else if (!IsServer && _server != null && clientId == ServerClientId)
            {
                Send(_server, Named, body);
            }
        }

        private void Awake()
        {
            Singleton = this;
        }

        private void OnDestroy()
        {
            Shutdown();
            if (Singleton == this)
            {
                Singleton = null;
            }
        }

        private void Update()
        {
            while (IsListening && _inbox.TryDequeue(out var m))
            {
                if (m.Session == _session)
                {
                    Handle(m.From, m.Kind, m.Body);
                }
            }
        }

        private void Handle(NetworkClient from, byte kind, byte[] body)
        {
            if (kind == Named && (from == null || from.Joined || !IsServer))
            {
                int length = BitConverter.ToInt32(body, 0);
                int start = 4 + length * 2;
                var payload = new byte[body.Length - start];
                Array.Copy(body, start, payload, 0, payload.Length);
                ulong sender = from == null || !IsServer ? ServerClientId : from.ClientId;
                CustomMessagingManager.Deliver(Encoding.Unicode.GetString(body, 4, length * 2), sender, payload);
            }
            else if (IsServer && kind == Hello && from.ClientId == 0)
            {
                from.Joined = true;
                from.ClientId = _nextId++;
                Add(from);
                Send(from, Assigned, BitConverter.GetBytes(from.ClientId));
                foreach (var other in _clientIds.Where(id => id != from.ClientId))
                {
                    Send(from, PeerJoined, BitConverter.GetBytes(other));
                }
                Tell(PeerJoined, from.ClientId);
                OnClientConnectedCallback?.Invoke(from.ClientId);
            }
            else if (IsServer && kind == Closed)
            {
                lock (_links)
                {
                    _links.Remove(from);
                }
                from.Tcp.Close();
                if (from.Joined)
                {
                    Drop(from.ClientId);
                }
            }
            else if (!IsServer && kind == Assigned)
            {
                LocalClientId = BitConverter.ToUInt64(body, 0);
                IsConnectedClient = true;
                Add(new NetworkClient { ClientId = LocalClientId });
                OnClientConnectedCallback?.Invoke(LocalClientId);
            }
            else if (!IsServer && (kind == PeerJoined || kind == PeerLeft))
            {
                OnConnectionEvent?.Invoke(this, new ConnectionEventData
                {
                    EventType = kind == PeerJoined ? ConnectionEvent.PeerConnected : ConnectionEvent.PeerDisconnected,
                    ClientId = BitConverter.ToUInt64(body, 0),
                });
            }
            else if (!IsServer && kind == Disconnect)
            {
                DisconnectReason = Encoding.Unicode.GetString(body, 4, body.Length - 4);
            }
            else if (!IsServer && kind == Closed)
            {
                OnClientDisconnectCallback?.Invoke(LocalClientId);
                Shutdown();
            }
        }

        private bool StartServing(bool host)
        {
            if (IsListening)
            {
                return false;
            }
            var listener = new TcpListener(IPAddress.Loopback, Port);
            try
            {
                listener.Start();
            }
            catch (SocketException)
            {
                return false;
            }
            Port = (ushort)((IPEndPoint)listener.LocalEndpoint).Port;
            Begin();
            _listener = listener;
            _nextId = 1;
            IsServer = true;
            IsClient = IsHost = IsConnectedClient = host;
            int session = _session;
            Run(() =>
            {
                try
                {
                    while (true)
                    {
                        Open(listener.AcceptTcpClient(), session);
                    }
                }
                catch (Exception)
                {
                    // Stopping the listener ends the accept loop.
                }
            });
            OnServerStarted?.Invoke();
            if (host)
            {
                Add(new NetworkClient { ClientId = ServerClientId });
                OnClientStarted?.Invoke();
                OnClientConnectedCallback?.Invoke(ServerClientId);
            }
            return true;
        }

        private void Begin()
        {
            lock (_links)
            {
                _session++;
            }
            LocalClientId = 0;
            IsListening = true;
            CustomMessagingManager = new CustomMessagingManager(this);
        }

        private void Add(NetworkClient client)
        {
            _clients[client.ClientId] = client;
            _clientIds.Add(client.ClientId);
        }

        private void Drop(ulong clientId)
        {
            _clients[clientId].Joined = false;
            OnClientDisconnectCallback?.Invoke(clientId);
            _clients.Remove(clientId);
            _clientIds.Remove(clientId);
            Tell(PeerLeft, clientId);
        }

        /// <summary>Tells every remote client but the one named that it joined or left.</summary>
        private void Tell(byte kind, ulong clientId)
        {
            foreach (var client in _clients.Values.Where(c => c.Tcp != null && c.ClientId != clientId))
            {
                Send(client, kind, BitConverter.GetBytes(clientId));
            }
        }

        /// <summary>Registers a connection of the given session and starts its reader thread.</summary>
        private NetworkClient Open(TcpClient tcp, int session)
        {
            tcp.NoDelay = true;
            var link = new NetworkClient { Tcp = tcp };
            lock (_links)
            {
                if (session != _session)
                {
                    tcp.Close();
                    return link;
                }
                _links.Add(link);
            }
            var stream = tcp.GetStream();
            Run(() =>
            {
                try
                {
                    while (true)
                    {
                        var frame = Fill(stream, new byte[BitConverter.ToInt32(Fill(stream, new byte[4]), 0)]);
                        _inbox.Enqueue((session, link, frame[0], frame.AsSpan(1).ToArray()));
                    }
                }
                catch (Exception)
                {
                    // A closed socket or a malformed frame ends the connection.
                }
                _inbox.Enqueue((session, link, Closed, null));
            });
            return link;
        }

        private static byte[] Fill(Stream stream, byte[] bytes)
        {
            for (int read = 0, n; read < bytes.Length; read += n)
            {
                n = stream.Read(bytes, read, bytes.Length - read);
                if (n == 0)
                {
                    throw new EndOfStreamException();
                }
            }
            return bytes;
        }

        private static void Send(NetworkClient to, byte kind, byte[] body)
        {
            try
            {
                to.Tcp.GetStream().Write(Concat(BitConverter.GetBytes(body.Length + 1), new[] { kind }, body));
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is InvalidOperationException)
            {
                // The reader thread reports the lost connection.
            }
        }

        private static void Run(ThreadStart work) => new Thread(work) { IsBackground = true }.Start();

        private static byte[] Text(string s) => Concat(BitConverter.GetBytes(s.Length), Encoding.Unicode.GetBytes(s));

        private static byte[] Concat(params byte[][] parts)
        {
            var all = new List<byte>();
            foreach (var part in parts)
            {
                all.AddRange(part);
            }
            return all.ToArray();
        }
    }

    /// <summary>A connected client as the manager sees it.</summary>
    public class NetworkClient
    {
        /// <summary>The client's id.</summary>
        public ulong ClientId { get; internal set; }

        /// <summary>Connection to that peer (null for the local client).</summary>
        internal TcpClient Tcp;

        /// <summary>Server side: true from the peer's hello until it is dropped.</summary>
        internal bool Joined;
    }

    /// <summary>What a connection event reports.</summary>
    public enum ConnectionEvent
    {
        /// <summary>Another client joined.</summary>
        PeerConnected,
        /// <summary>Another client left.</summary>
        PeerDisconnected,
    }

    /// <summary>A connection event and the client it is about.</summary>
    public struct ConnectionEventData
    {
        /// <summary>What happened.</summary>
        public ConnectionEvent EventType;
        /// <summary>The client that joined or left.</summary>
        public ulong ClientId;
    }

    /// <summary>A point on the network clock.</summary>
    public readonly struct NetworkTime
    {
        internal NetworkTime(double time)
        {
            Time = time;
        }

        /// <summary>Seconds on the network clock.</summary>
        public double Time { get; }
    }
}
