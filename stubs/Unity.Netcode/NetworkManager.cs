// Stand-in for Unity Netcode for GameObjects (Unity.Netcode): NetworkManager and a small TCP transport on 127.0.0.1.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;

namespace Unity.Netcode
{
    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;
        public static NetworkManager Singleton { get; private set; }
        public bool IsServer { get; private set; }
        public bool IsListening { get; private set; }
        public ulong LocalClientId { get; private set; }
        /// <summary>
        /// Unlike Unity, which estimates server time from round-trip timing and a tick rate, a
        /// client here takes the host time stamped on the last frame it received (the host sends a
        /// Tick frame to every link each 0.05 s of host time) and adds the local unscaled time
        /// since, with no latency correction.
        /// </summary>
        public NetworkTime ServerTime => new NetworkTime(30, !IsListening ? 0 : IsServer ? Time.unscaledTime - started : syncHost + (Time.unscaledTime - syncLocal));
        /// <summary>
        /// Unlike Unity, where reading ConnectedClients on a client throws, a client here fills it
        /// with ServerClientId and its own id.
        /// </summary>
        public readonly Dictionary<ulong, NetworkClient> ConnectedClients = new Dictionary<ulong, NetworkClient>();
        readonly List<ulong> ids = new List<ulong>();
        public IReadOnlyList<ulong> ConnectedClientsIds => ids;
        public CustomMessagingManager CustomMessagingManager { get; }
        public NetworkSpawnManager SpawnManager { get; } = new NetworkSpawnManager();
        public event Action<ulong> OnClientConnectedCallback, OnClientDisconnectCallback;
        // Stand-in only: messages the host sent to simulated clients (see ConnectFakeClient).
        public readonly List<(ulong To, string Name, byte[] Payload)> FakeOutbox = new List<(ulong, string, byte[])>();

        sealed class Link { public ulong Id; public TcpClient Tcp; public BinaryWriter Out; }
        const byte Welcome = 0, Message = 1, Tick = 2;
        readonly Dictionary<ulong, Link> links = new Dictionary<ulong, Link>();
        ConcurrentQueue<Action> inbox = new ConcurrentQueue<Action>();
        TcpListener listener;
        Link server;
        float started, syncLocal, lastTick;
        double syncHost;
        volatile float hostNow;
        long nextClient;

        static NetworkManager() => EngineLoop.Resetting += () => { if (Singleton is not null) Singleton.Shutdown(); Singleton = null; };
        public NetworkManager() { CustomMessagingManager = new CustomMessagingManager(this); }
        void Awake() { if (!Singleton) Singleton = this; }
        void OnDestroy() { Shutdown(); if (Singleton == this) Singleton = null; }

        // Stand-in only: host on 127.0.0.1:port (port 0: offline, no socket). Client ids 1, 2, ... are given to clients.
        public bool StartHost(int port)
        {
            if (IsListening) return false;
            Begin(true, 0);
            started = Time.unscaledTime; hostNow = 0;
            if (port != 0)
            {
                listener = new TcpListener(IPAddress.Loopback, port);
                try { listener.Start(); } catch (SocketException) { Shutdown(); return false; }
                var l = listener; var q = inbox;
                new Thread(() => Accept(l, q)) { IsBackground = true }.Start();
            }
            Add(0);
            OnClientConnectedCallback?.Invoke(0);
            return true;
        }

        // Stand-in only: connects to a host on 127.0.0.1:port and waits (up to 5 s) for the client id it assigns.
        // Port 0: client 1 of a simulated host in this process (ReceiveFromFake(ServerClientId, ...); what it sends lands in FakeOutbox).
        public bool StartClient(int port)
        {
            if (IsListening) return false;
            if (port == 0)
            {
                Begin(false, 1); syncHost = 0; syncLocal = Time.unscaledTime;
                server = new Link { Id = ServerClientId }; Add(ServerClientId); Add(1);
                var fq = inbox; fq.Enqueue(() => OnClientConnectedCallback?.Invoke(1));
                return true;
            }
            var tcp = new TcpClient { NoDelay = true, ReceiveTimeout = 5000 };
            try
            {
                tcp.Connect(IPAddress.Loopback, port);
                var reader = new BinaryReader(tcp.GetStream());
                if (reader.ReadByte() != Welcome) throw new IOException("bad handshake");
                syncHost = reader.ReadDouble(); ulong id = reader.ReadUInt64(); reader.ReadString(); reader.ReadBytes(reader.ReadInt32());
                tcp.ReceiveTimeout = 0;
                Begin(false, id);
                syncLocal = Time.unscaledTime;
                server = new Link { Id = ServerClientId, Tcp = tcp, Out = new BinaryWriter(tcp.GetStream()) };
                Add(ServerClientId); Add(id);
                var q = inbox; var link = server;
                new Thread(() => Read(link, reader, q)) { IsBackground = true }.Start();
                q.Enqueue(() => OnClientConnectedCallback?.Invoke(id));
                return true;
            }
            catch (Exception e) when (e is IOException || e is SocketException) { tcp.Close(); Shutdown(); return false; }
        }

        /// <summary>
        /// discardMessageQueue is ignored. Queued messages and callbacks are always dropped,
        /// because the inbox is replaced and Pump stops draining a queue that is no longer current.
        /// </summary>
        public void Shutdown(bool discardMessageQueue = false)
        {
            EngineLoop.FrameStarting -= Pump;
            listener?.Stop(); listener = null;
            foreach (var l in links.Values) l.Tcp?.Close();
            server?.Tcp?.Close(); server = null;
            links.Clear(); ConnectedClients.Clear(); ids.Clear();
            foreach (var o in SpawnManager.SpawnedObjects.Values) if (o) o.Unspawned();
            SpawnManager.SpawnedObjects.Clear();
            inbox = new ConcurrentQueue<Action>();
            IsServer = IsListening = false; LocalClientId = 0;
        }

        // Host only: drops a client (socket or simulated); raises OnClientDisconnectCallback.
        public void DisconnectClient(ulong clientId) { if (IsServer && links.TryGetValue(clientId, out var l)) Lost(l); }

        // Stand-in only: a simulated remote client in this process (host only). What the host sends it lands in FakeOutbox.
        public ulong ConnectFakeClient()
        {
            var id = (ulong)Interlocked.Increment(ref nextClient);
            links[id] = new Link { Id = id }; Add(id);
            OnClientConnectedCallback?.Invoke(id);
            return id;
        }
        // Stand-in only: a message from a simulated client (or, on a client of port 0, from its simulated host), delivered on the next frame.
        public void ReceiveFromFake(ulong sender, string name, byte[] payload) =>
            inbox.Enqueue(() => { if (IsServer ? links.ContainsKey(sender) : server != null && server.Tcp == null && sender == ServerClientId) Deliver(name, sender, payload); });

        void Begin(bool host, ulong id)
        {
            Shutdown();
            Singleton = this;
            IsServer = host; IsListening = true; LocalClientId = id;
            FakeOutbox.Clear(); nextClient = 0; lastTick = 0;
            EngineLoop.FrameStarting += Pump;
        }

        void Add(ulong id) { ConnectedClients[id] = new NetworkClient(); ids.Add(id); }

        void Pump()
        {
            if (IsServer)
            {
                hostNow = (float)ServerTime.Time;
                if (hostNow - lastTick >= 0.05f) { lastTick = hostNow; foreach (var l in links.Values) Write(l, Tick, 0, "", Array.Empty<byte>()); }
            }
            for (var q = inbox; inbox == q && q.TryDequeue(out var a);) a();
        }

        internal void Send(string name, ulong to, byte[] payload)
        {
            if (!IsListening) return;
            if (to == LocalClientId) { var q = inbox; q.Enqueue(() => Deliver(name, to, payload)); }
            else if (IsServer && links.TryGetValue(to, out var l)) Write(l, Message, LocalClientId, name, payload);
            else if (!IsServer && to == ServerClientId) Write(server, Message, LocalClientId, name, payload);
        }

        void Deliver(string name, ulong sender, byte[] payload)
        {
            if (!CustomMessagingManager.Handlers.TryGetValue(name, out var handler)) return;
            try { handler(sender, new FastBufferReader(payload, Unity.Collections.Allocator.Temp)); }
            catch (Exception e) { Debug.LogException(e); }
        }

        void Write(Link l, byte kind, ulong id, string name, byte[] payload)
        {
            if (l.Tcp == null) { if (kind == Message) FakeOutbox.Add((l.Id, name, payload)); return; }
            try
            {
                lock (l)
                {
                    l.Out.Write(kind); l.Out.Write(IsServer ? (double)hostNow : 0); l.Out.Write(id); l.Out.Write(name);
                    l.Out.Write(payload.Length); l.Out.Write(payload); l.Out.Flush();
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is InvalidOperationException) { } // the reader sees the loss
        }

        void Accept(TcpListener listener, ConcurrentQueue<Action> q)
        {
            try
            {
                for (;;)
                {
                    var tcp = listener.AcceptTcpClient(); tcp.NoDelay = true;
                    var l = new Link { Id = (ulong)Interlocked.Increment(ref nextClient), Tcp = tcp, Out = new BinaryWriter(tcp.GetStream()) };
                    Write(l, Welcome, l.Id, "", Array.Empty<byte>());
                    q.Enqueue(() => { links[l.Id] = l; Add(l.Id); OnClientConnectedCallback?.Invoke(l.Id); });
                    new Thread(() => Read(l, new BinaryReader(tcp.GetStream()), q)) { IsBackground = true }.Start();
                }
            }
            catch (Exception) { } // listener stopped
        }

        // Frames: kind, host time, sender/assigned id, name, payload. Queued here, handled on the main thread in Pump.
        void Read(Link l, BinaryReader r, ConcurrentQueue<Action> q)
        {
            try
            {
                for (;;)
                {
                    byte kind = r.ReadByte(); double time = r.ReadDouble(); r.ReadUInt64(); string name = r.ReadString();
                    int n = r.ReadInt32(); byte[] payload = r.ReadBytes(n);
                    if (payload.Length != n) break;
                    q.Enqueue(() =>
                    {
                        if (IsServer ? !links.TryGetValue(l.Id, out var known) || known != l : l != server) return; // dropped link
                        if (!IsServer) { syncHost = time; syncLocal = Time.unscaledTime; }
                        if (kind == Message) Deliver(name, l.Id, payload);
                    });
                }
            }
            catch (Exception) { }
            q.Enqueue(() => Lost(l));
        }

        void Lost(Link l)
        {
            if (IsServer && links.TryGetValue(l.Id, out var known) && known == l)
            {
                links.Remove(l.Id); l.Tcp?.Close(); ConnectedClients.Remove(l.Id); ids.Remove(l.Id);
                OnClientDisconnectCallback?.Invoke(l.Id);
            }
            else if (!IsServer && l == server) { OnClientDisconnectCallback?.Invoke(LocalClientId); Shutdown(); }
        }
    }
}
