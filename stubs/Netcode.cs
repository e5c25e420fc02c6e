// Stand-in for Unity Netcode for GameObjects and Unity.Collections, plain: a NetworkManager whose
// messages really travel between processes over a TCP socket on this machine (address and port are
// settings), polled each frame; connection approval; named messages; spawning, with a host's
// spawn/despawn of a NetworkBehaviour mirrored on clients by type name; RPC execution stages.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using UnityEngine;

namespace Unity.Collections
{
    /// <summary>
    /// Imitates the netcode library's API over a plain TCP link. Each message is a four-byte
    /// length, then a frame-type byte and its body. Update reads whole frames, and Handle passes
    /// each one to the approval, named-message or spawn-mirroring code.
    /// </summary>
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }
}

namespace Unity.Netcode
{
    using Unity.Collections;

    public enum NetworkDelivery { Unreliable, UnreliableSequenced, Reliable, ReliableSequenced, ReliableFragmentedSequenced }

    public sealed class FastBufferWriter : IDisposable
    {
        private readonly MemoryStream data = new();
        private readonly int maxSize;
        /// <summary>
        /// The allocator argument is ignored and Dispose does nothing, whereas the real writer
        /// takes native memory that Dispose must free.
        /// </summary>
        public FastBufferWriter(int size, Allocator allocator) => maxSize = size;

        public void WriteValueSafe(string s)
        {
            var bytes = Encoding.UTF8.GetBytes(s);
            if (data.Length + 4 + bytes.Length > maxSize) throw new OverflowException("Writing past the end of the buffer");
            data.Write(BitConverter.GetBytes(bytes.Length));
            data.Write(bytes);
        }

        public byte[] ToArray() => data.ToArray();
        public void Dispose() { }
    }

    public sealed class FastBufferReader
    {
        private readonly byte[] data;
        private int position;
        public FastBufferReader(byte[] data) => this.data = data;

        public void ReadValueSafe(out string s)
        {
            if (position + 4 > data.Length) throw new OverflowException("Reading past the end of the buffer");
            int n = BitConverter.ToInt32(data, position);
            if (n < 0 || position + 4 + n > data.Length) throw new OverflowException("Reading past the end of the buffer");
            s = Encoding.UTF8.GetString(data, position + 4, n);
            position += 4 + n;
        }
    }

    public class NetworkVariable<T>
    {
        public NetworkVariable(T value = default) => Value = value;
        /// <summary>
        /// A plain property here: setting Value is never sent to other peers and raises no change
        /// event, unlike the real NetworkVariable.
        /// </summary>
        public T Value { get; set; }
    }

    public class NetworkConfig
    {
        public byte[] ConnectionData = Array.Empty<byte>();
    }

    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        private readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new();
        private readonly NetworkManager manager;
        internal CustomMessagingManager(NetworkManager manager) => this.manager = manager;

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => handlers[name] = callback;

        public void SendNamedMessageToAll(string messageName, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            foreach (var id in manager.RemoteClients) SendNamedMessage(messageName, id, messageStream, networkDelivery);
        }

        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            var payload = messageStream.ToArray();
            // The delivery mode is ignored; every message goes over the one TCP stream, so all
            // arrive reliably and in order whatever was asked.
            manager.Send(clientId, NetworkManager.Frame.Named, w => { w.Write(messageName); w.Write(payload.Length); w.Write(payload); });
        }

        // A message nobody listens for is dropped, as the real manager does.
        internal void Receive(string name, ulong sender, byte[] payload)
        {
            if (handlers.TryGetValue(name, out var handler)) handler(sender, new FastBufferReader(payload));
        }
    }

    public class NetworkManager : MonoBehaviour
    {
        internal enum Frame : byte { Connect = 1, Approved, Refused, Named, Spawn, Despawn }

        public class ConnectionApprovalRequest
        {
            public byte[] Payload;
            public ulong ClientNetworkId;
        }

        public class ConnectionApprovalResponse
        {
            public bool Approved;
            public string Reason;
        }

        private sealed class Peer
        {
            public TcpClient Tcp;
            public readonly List<byte> Buffer = new();
        }

        public static NetworkManager Singleton { get; private set; }

        /// <summary>Where the transport listens or connects: settings, this machine by default.</summary>
        public string Address = "localhost";
        public ushort Port = 7777;

        public NetworkConfig NetworkConfig = new();
        public Action<ConnectionApprovalRequest, ConnectionApprovalResponse> ConnectionApprovalCallback;
        public event Action<ulong> OnClientConnectedCallback;
        public event Action<ulong> OnClientDisconnectCallback;

        public bool IsListening { get; private set; }
        public bool IsServer { get; private set; }
        public bool IsConnectedClient { get; private set; }
        public ulong LocalClientId { get; private set; }
        public string DisconnectReason { get; private set; } = "";
        public CustomMessagingManager CustomMessagingManager { get; private set; }
        public NetworkSpawnManager SpawnManager { get; private set; }
        public IReadOnlyList<ulong> ConnectedClientsIds => IsServer ? new[] { 0UL }.Concat(RemoteClients).ToList() : Array.Empty<ulong>();
        internal IEnumerable<ulong> RemoteClients => clients.Where(kv => kv.Value.approved).Select(kv => kv.Key);

        private TcpListener listener;
        private Peer server;
        private readonly Dictionary<ulong, (Peer peer, bool approved)> clients = new();
        private ulong nextClientId = 1;

        private void Awake() => Singleton = this;

        public bool StartHost()
        {
            if (IsListening) return false;
            listener = new TcpListener(Dns.GetHostAddresses(Address).First(a => a.AddressFamily == AddressFamily.InterNetwork), Port);
            listener.Start();
            Port = (ushort)((IPEndPoint)listener.LocalEndpoint).Port;
            Begin(server: true);
            OnClientConnectedCallback?.Invoke(0);
            return true;
        }

        public bool StartClient()
        {
            if (IsListening) return false;
            var tcp = new TcpClient();
            try { tcp.Connect(Address, Port); }
            catch (SocketException e)
            {
                DisconnectReason = e.Message;
                Debug.Log($"[netcode] Could not reach {Address}:{Port}: {e.Message}");
                return false;
            }
            tcp.NoDelay = true;
            server = new Peer { Tcp = tcp };
            Begin(server: false);
            Send(0, Frame.Connect, w => { w.Write(NetworkConfig.ConnectionData.Length); w.Write(NetworkConfig.ConnectionData); });
            return true;
        }

        private void Begin(bool server)
        {
            IsListening = true;
            IsServer = server;
            IsConnectedClient = server;
            LocalClientId = 0;
            DisconnectReason = "";
            CustomMessagingManager = new CustomMessagingManager(this);
            SpawnManager = new NetworkSpawnManager(this);
        }

        public void Shutdown()
        {
            if (!IsListening) return;
            bool wasClient = !IsServer;
            foreach (var obj in SpawnManager.SpawnedObjects.Values.ToArray())
                if (obj != null) obj.Despawn(true);
            foreach (var c in clients.Values) c.peer.Tcp.Close();
            clients.Clear();
            listener?.Stop();
            listener = null;
            server?.Tcp.Close();
            server = null;
            IsListening = IsServer = IsConnectedClient = false;
            CustomMessagingManager = null;
            if (wasClient) OnClientDisconnectCallback?.Invoke(LocalClientId);
        }

        internal void Send(ulong to, Frame frame, Action<BinaryWriter> body)
        {
            var peer = IsServer ? (clients.TryGetValue(to, out var c) ? c.peer : null) : server;
            if (peer == null) return;
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            w.Write(0);
            w.Write((byte)frame);
            body(w);
            var bytes = ms.ToArray();
            BitConverter.GetBytes(bytes.Length - 4).CopyTo(bytes, 0);
            try { peer.Tcp.GetStream().Write(bytes); } catch (IOException) { }
        }

        internal void SendToClients(Frame frame, Action<BinaryWriter> body)
        {
            foreach (var id in RemoteClients.ToArray()) Send(id, frame, body);
        }

        // Polled once a frame: accept, read what has arrived, handle each whole frame.
        private void Update()
        {
            if (!IsListening) return;
            if (IsServer)
            {
                while (listener.Pending())
                {
                    var tcp = listener.AcceptTcpClient();
                    tcp.NoDelay = true;
                    clients[nextClientId++] = (new Peer { Tcp = tcp }, false);
                }
                foreach (var id in clients.Keys.ToArray())
                    if (!Poll(clients[id].peer, id))
                    {
                        bool approved = clients[id].approved;
                        clients.Remove(id);
                        if (approved) OnClientDisconnectCallback?.Invoke(id);
                    }
            }
            else if (!Poll(server, 0))
            {
                if (DisconnectReason == "") DisconnectReason = "The host closed the connection.";
                Shutdown();
            }
        }

        private bool Poll(Peer peer, ulong from)
        {
            var socket = peer.Tcp.Client;
            try
            {
                if (socket.Poll(0, SelectMode.SelectRead) && socket.Available == 0) return false;
                while (socket.Available > 0)
                {
                    var chunk = new byte[socket.Available];
                    int n = socket.Receive(chunk);
                    peer.Buffer.AddRange(chunk.Take(n));
                }
            }
            catch (SocketException) { return false; }
            catch (ObjectDisposedException) { return false; }
            while (peer.Buffer.Count >= 4)
            {
                int length = BitConverter.ToInt32(peer.Buffer.GetRange(0, 4).ToArray());
                if (peer.Buffer.Count < 4 + length) break;
                var frame = peer.Buffer.GetRange(4, length).ToArray();
                peer.Buffer.RemoveRange(0, 4 + length);
                Handle(from, new BinaryReader(new MemoryStream(frame)));
                if (!IsListening) return true;
            }
            return true;
        }

        private void Handle(ulong from, BinaryReader r)
        {
            switch ((Frame)r.ReadByte())
            {
                case Frame.Connect when IsServer:
                    var request = new ConnectionApprovalRequest { ClientNetworkId = from, Payload = r.ReadBytes(r.ReadInt32()) };
                    var response = new ConnectionApprovalResponse { Approved = ConnectionApprovalCallback == null };
                    ConnectionApprovalCallback?.Invoke(request, response);
                    if (!response.Approved)
                    {
                        Send(from, Frame.Refused, w => w.Write(response.Reason ?? ""));
                        return;
                    }
                    clients[from] = (clients[from].peer, true);
                    Send(from, Frame.Approved, w => w.Write(from));
                    foreach (var obj in SpawnManager.SpawnedObjects.Values) SpawnManager.Announce(obj, from);
                    OnClientConnectedCallback?.Invoke(from);
                    break;
                case Frame.Approved:
                    LocalClientId = r.ReadUInt64();
                    IsConnectedClient = true;
                    OnClientConnectedCallback?.Invoke(LocalClientId);
                    break;
                case Frame.Refused:
                    DisconnectReason = r.ReadString();
                    Shutdown();
                    break;
                case Frame.Named:
                    var name = r.ReadString();
                    CustomMessagingManager.Receive(name, from, r.ReadBytes(r.ReadInt32()));
                    break;
                case Frame.Spawn:
                    SpawnManager.Mirror(r.ReadUInt64(), r.ReadString().Split(','));
                    break;
                case Frame.Despawn:
                    if (SpawnManager.SpawnedObjects.TryGetValue(r.ReadUInt64(), out var gone)) gone.Despawn(true);
                    break;
            }
        }
    }

    public class NetworkSpawnManager
    {
        private readonly NetworkManager manager;
        private ulong nextId = 1;
        public readonly Dictionary<ulong, NetworkObject> SpawnedObjects = new();
        internal NetworkSpawnManager(NetworkManager manager) => this.manager = manager;

        public NetworkObject InstantiateAndSpawn(NetworkObject networkPrefab, ulong ownerClientId = 0, bool destroyWithScene = false,
            bool isPlayerObject = false, bool forceOverride = false, Vector3 position = default, Quaternion rotation = default)
        {
            var obj = UnityEngine.Object.Instantiate(networkPrefab, position, rotation);
            // ownerClientId, isPlayerObject and forceOverride are ignored, and the stub keeps no
            // ownership, whereas the real method gives the object to ownerClientId.
            obj.Spawn(destroyWithScene);
            return obj;
        }

        internal void Spawn(NetworkObject obj)
        {
            obj.NetworkObjectId = nextId++;
            Add(obj);
            Announce(obj, null);
        }

        private void Add(NetworkObject obj)
        {
            obj.IsSpawned = true;
            SpawnedObjects[obj.NetworkObjectId] = obj;
            foreach (var b in obj.GetComponentsInChildren<NetworkBehaviour>()) b.OnNetworkSpawn();
        }

        // Clients learn of a spawn by the type names of the object's own NetworkBehaviours.
        internal void Announce(NetworkObject obj, ulong? to)
        {
            var types = string.Join(",", obj.gameObject.Components.OfType<NetworkBehaviour>().Select(b => b.GetType().FullName));
            if (types == "") return;
            void Body(BinaryWriter w) { w.Write(obj.NetworkObjectId); w.Write(types); }
            if (to == null) manager.SendToClients(NetworkManager.Frame.Spawn, Body);
            else manager.Send(to.Value, NetworkManager.Frame.Spawn, Body);
        }

        internal void Mirror(ulong id, string[] types)
        {
            var go = new GameObject(types[0]);
            var obj = go.AddComponent<NetworkObject>();
            foreach (var t in types) go.AddComponent(typeof(NetworkManager).Assembly.GetType(t));
            obj.NetworkObjectId = id;
            Add(obj);
        }

        internal void Despawn(NetworkObject obj)
        {
            obj.IsSpawned = false;
            SpawnedObjects.Remove(obj.NetworkObjectId);
            if (manager.IsServer) manager.SendToClients(NetworkManager.Frame.Despawn, w => w.Write(obj.NetworkObjectId));
            foreach (var b in obj.GetComponentsInChildren<NetworkBehaviour>()) b.OnNetworkDespawn();
        }
    }

    public class NetworkObject : MonoBehaviour
    {
        public bool IsSpawned { get; internal set; }
        public ulong NetworkObjectId { get; internal set; }

        public void Spawn(bool destroyWithScene = false)
        {
            var nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsServer) throw new InvalidOperationException("Only the server can spawn objects.");
            nm.SpawnManager.Spawn(this);
        }

        public void Despawn(bool destroy = true)
        {
            if (IsSpawned) NetworkManager.Singleton.SpawnManager.Despawn(this);
            if (destroy) Destroy(gameObject);
        }

        private void OnDestroy()
        {
            if (IsSpawned) NetworkManager.Singleton.SpawnManager.Despawn(this);
        }
    }

    public struct NetworkObjectReference
    {
        private readonly NetworkObject obj;
        public NetworkObjectReference(NetworkObject networkObject) => obj = networkObject;
        public bool TryGet(out NetworkObject networkObject, NetworkManager networkManager = null)
        {
            // The networkManager argument is ignored. The struct holds the object itself, not its
            // network id as the real reference does, so it only resolves in the process that built
            // it.
            networkObject = obj;
            return obj != null;
        }
    }

    public abstract class NetworkBehaviour : MonoBehaviour
    {
        public enum __RpcExecStage { None, Server, Client }
        public __RpcExecStage __rpc_exec_stage;

        public NetworkManager NetworkManager => NetworkManager.Singleton;
        public NetworkObject NetworkObject => GetComponentInParent<NetworkObject>();
        public bool IsServer => NetworkManager != null && NetworkManager.IsServer;
        public bool IsSpawned => NetworkObject != null && NetworkObject.IsSpawned;

        public virtual void OnNetworkSpawn() { }
        public virtual void OnNetworkDespawn() { }

        /// <summary>
        /// What the generated code of a server RPC does: a call outside the Server stage is sent to
        /// the server, where (on the host, at once) the method runs again in the Server stage.
        /// Returns true when this call only sent it.
        /// </summary>
        protected bool SendServerRpc(Action rpc)
        {
            if (__rpc_exec_stage == __RpcExecStage.Server) return false;
            // On a client nothing is sent, so the RPC body never runs anywhere; in Netcode the
            // call reaches the server and runs there.
            if (IsServer)
            {
                __rpc_exec_stage = __RpcExecStage.Server;
                try { rpc(); }
                finally { __rpc_exec_stage = __RpcExecStage.None; }
            }
            return true;
        }
    }
}
