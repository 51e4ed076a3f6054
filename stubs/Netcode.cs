// Stand-in for Netcode for GameObjects and Unity.Collections: a host and its clients exchanging named messages over TCP on the loopback address.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using Unity.Collections;
using UnityEngine;

namespace Unity.Collections
{
    public enum Allocator
    {
        Temp
    }
}

namespace Unity.Netcode
{
    public enum NetworkDelivery
    {
        ReliableSequenced
    }

    public class NetworkClient
    {
    }

    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;
        public int Port = int.Parse(Environment.GetEnvironmentVariable("TELEPORTRAY_PORT") ?? "7777");
        public readonly Dictionary<ulong, NetworkClient> ConnectedClients = new Dictionary<ulong, NetworkClient>();
        private readonly ConcurrentQueue<Action> inbox = new ConcurrentQueue<Action>();
        private readonly Dictionary<ulong, BinaryWriter> peers = new Dictionary<ulong, BinaryWriter>();
        private TcpListener listener;
        private ulong lastClientId;

        public static NetworkManager Singleton { get; private set; }

        public bool IsListening { get; private set; }

        public bool IsServer { get; private set; }

        public ulong LocalClientId { get; private set; }

        public List<ulong> ConnectedClientsIds => new List<ulong>(ConnectedClients.Keys);

        public CustomMessagingManager CustomMessagingManager { get; private set; }

        public event Action<ulong> OnClientConnectedCallback;

        private void Awake()
        {
            if (Singleton == null) Singleton = this;
            CustomMessagingManager = new CustomMessagingManager(this);
        }

        private void Update()
        {
            while (inbox.TryDequeue(out Action action)) action();
        }

        private void OnDestroy() => Shutdown();

        public void StartHost()
        {
            listener = new TcpListener(IPAddress.Loopback, Port);
            listener.Start();
            IsListening = IsServer = true;
            ConnectedClients[ServerClientId] = new NetworkClient();
            TcpListener accepting = listener;
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        TcpClient client = accepting.AcceptTcpClient();
                        inbox.Enqueue(() => Connect(++lastClientId, client));
                    }
                }
                catch (Exception)
                {
                }
            }) { IsBackground = true }.Start();
        }

        public void StartClient()
        {
            TcpClient client = new TcpClient();
            client.Connect(IPAddress.Loopback, Port);
            Join(ServerClientId, client);
            IsListening = true;
        }

        public void Shutdown()
        {
            listener?.Stop();
            foreach (BinaryWriter peer in peers.Values) peer.Dispose();
            peers.Clear();
            ConnectedClients.Clear();
            IsListening = IsServer = false;
        }

        private void Connect(ulong id, TcpClient client)
        {
            Join(id, client);
            ConnectedClients[id] = new NetworkClient();
            Send(id, "", BitConverter.GetBytes(id));
            OnClientConnectedCallback?.Invoke(id);
        }

        private void Join(ulong id, TcpClient client)
        {
            peers[id] = new BinaryWriter(client.GetStream());
            BinaryReader reader = new BinaryReader(client.GetStream());
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        string name = reader.ReadString();
                        byte[] payload = reader.ReadBytes(reader.ReadInt32());
                        inbox.Enqueue(() => Receive(id, name, payload));
                    }
                }
                catch (Exception)
                {
                    inbox.Enqueue(() => Leave(id));
                }
            }) { IsBackground = true }.Start();
        }

        private void Leave(ulong id)
        {
            peers.Remove(id);
            ConnectedClients.Remove(id);
        }

        private void Receive(ulong sender, string name, byte[] payload)
        {
            if (name == "") LocalClientId = BitConverter.ToUInt64(payload, 0);
            else if (CustomMessagingManager.handlers.TryGetValue(name, out CustomMessagingManager.HandleNamedMessageDelegate handler)) handler(sender, new FastBufferReader(payload));
        }

        internal void Send(ulong clientId, string name, byte[] payload)
        {
            if (!peers.TryGetValue(clientId, out BinaryWriter peer)) return;
            try
            {
                peer.Write(name);
                peer.Write(payload.Length);
                peer.Write(payload);
                peer.Flush();
            }
            catch (IOException)
            {
            }
        }
    }

    public class CustomMessagingManager
    {
        internal readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new Dictionary<string, HandleNamedMessageDelegate>();
        private readonly NetworkManager manager;

        internal CustomMessagingManager(NetworkManager manager) => this.manager = manager;

        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => handlers[name] = callback;

        public void UnregisterNamedMessageHandler(string name) => handlers.Remove(name);

        /// <summary>
        /// networkDelivery is ignored in this stub; every message goes over one TCP stream, which
        /// is ordered and reliable like ReliableSequenced.
        /// </summary>
        public void SendNamedMessage(string name, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery) =>
            manager.Send(clientId, name, messageStream.bytes.ToArray());
    }

    public class FastBufferWriter : IDisposable
    {
        internal readonly List<byte> bytes;

        /// <summary>
        /// Here size only presets the list's capacity and Allocator is ignored, so the list grows
        /// past it, while the library's writer throws OverflowException when writing past its size.
        /// </summary>
        public FastBufferWriter(int size, Allocator allocator) => bytes = new List<byte>(size);

        public void WriteValueSafe<T>(ref T value) where T : unmanaged => bytes.AddRange(MemoryMarshal.AsBytes(MemoryMarshal.CreateSpan(ref value, 1)).ToArray());

        public void Dispose()
        {
        }
    }

    public class FastBufferReader
    {
        private readonly byte[] data;
        private int position;

        internal FastBufferReader(byte[] data) => this.data = data;

        public void ReadValueSafe<T>(out T value) where T : unmanaged
        {
            value = default;
            Span<byte> target = MemoryMarshal.AsBytes(MemoryMarshal.CreateSpan(ref value, 1));
            // Reading past the end throws ArgumentOutOfRangeException from AsSpan in this stub,
            // where the library throws OverflowException.
            data.AsSpan(position, target.Length).CopyTo(target);
            position += target.Length;
        }
    }
}
