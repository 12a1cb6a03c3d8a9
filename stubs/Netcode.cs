// Stand-in for the network library (Unity.Netcode, with Unity.Collections' Allocator), which cannot
// be had here. Named messages travel over TCP, in order: the host listens and numbers its clients
// 1, 2, ... as they connect, a client connects to the host. As in the library, what is sent in a
// frame goes out together at the next NetworkManager Update; what arrives is queued by a reader
// thread and handed to the named handlers there, one frame's messages per Update.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;

namespace Unity.Collections
{
    public enum Allocator
    {
        Temp,
    }
}

namespace Unity.Netcode
{
    public enum NetworkDelivery
    {
        ReliableSequenced,
    }

    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;

        /// <summary>
        /// The one this process started, as host or client.
        /// </summary>
        public static NetworkManager Singleton { get; private set; }

        readonly Dictionary<ulong, BinaryWriter> peers = new Dictionary<ulong, BinaryWriter>();
        readonly Dictionary<ulong, List<(string name, byte[] payload)>> outbox = new Dictionary<ulong, List<(string, byte[])>>();
        // A null batch marks the peer as gone, once everything it sent before has been handled.
        readonly ConcurrentQueue<(ulong sender, List<(string name, byte[] payload)> batch)> inbox = new ConcurrentQueue<(ulong, List<(string, byte[])>)>();
        TcpListener listener;
        ulong nextClientId = 1;

        public bool IsServer { get; private set; }
        public ulong LocalClientId { get; private set; }
        public int Port { get; private set; }
        public CustomMessagingManager CustomMessagingManager { get; private set; }

        public bool IsConnectedClient
        {
            get
            {
                lock (peers)
                {
                    return !IsServer && peers.ContainsKey(ServerClientId);
                }
            }
        }

        public IReadOnlyList<ulong> ConnectedClientsIds
        {
            get
            {
                // On a client this lists the client's own id and the server's 0. The library gives
                // this list only on the server.
                lock (peers)
                {
                    List<ulong> ids = new List<ulong> { LocalClientId };
                    ids.AddRange(peers.Keys);
                    ids.Sort();
                    return ids;
                }
            }
        }

        /// <summary>
        /// Listens on the loopback address; port 0 takes any free one.
        /// </summary>
        public void StartHost(int port)
        {
            IsServer = true;
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            Begin();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        TcpClient client = listener.AcceptTcpClient();
                        ulong id = nextClientId++;
                        BinaryWriter writer = new BinaryWriter(client.GetStream());
                        writer.Write(id);
                        Listen(id, client, writer);
                    }
                }
                catch (SocketException)
                {
                    // The listener was stopped.
                }
            }) { IsBackground = true }.Start();
        }

        public void StartClient(string address, int port)
        {
            TcpClient client = new TcpClient(address, port);
            LocalClientId = new BinaryReader(client.GetStream()).ReadUInt64();
            Begin();
            Listen(ServerClientId, client, new BinaryWriter(client.GetStream()));
        }

        public void Shutdown()
        {
            Flush();
            listener?.Stop();
            lock (peers)
            {
                foreach (BinaryWriter writer in peers.Values)
                {
                    writer.BaseStream.Close();
                }
                peers.Clear();
            }
            if (Singleton == this)
            {
                Singleton = null;
            }
        }

        void Begin()
        {
            CustomMessagingManager = new CustomMessagingManager(this);
            Singleton = this;
        }

        void Listen(ulong id, TcpClient client, BinaryWriter writer)
        {
            lock (peers)
            {
                peers[id] = writer;
            }
            new Thread(() =>
            {
                BinaryReader reader = new BinaryReader(client.GetStream());
                try
                {
                    while (true)
                    {
                        List<(string, byte[])> batch = new List<(string, byte[])>();
                        for (int count = reader.ReadInt32(); count > 0; count--)
                        {
                            batch.Add((reader.ReadString(), reader.ReadBytes(reader.ReadInt32())));
                        }
                        inbox.Enqueue((id, batch));
                    }
                }
                catch (Exception e) when (e is IOException || e is ObjectDisposedException)
                {
                    inbox.Enqueue((id, null));
                }
            }) { IsBackground = true }.Start();
        }

        internal void Send(ulong clientId, string name, byte[] payload)
        {
            if (!outbox.TryGetValue(clientId, out var batch))
            {
                outbox[clientId] = batch = new List<(string, byte[])>();
            }
            batch.Add((name, payload));
        }

        void Flush()
        {
            lock (peers)
            {
                foreach (var sending in outbox)
                {
                    // The host has no peer for its own id, so a message it addresses to itself is
                    // dropped here. In the library, SendNamedMessage on a host hands such a
                    // message straight to the host's own handler.
                    if (!peers.TryGetValue(sending.Key, out BinaryWriter writer))
                    {
                        continue;
                    }
                    try
                    {
                        writer.Write(sending.Value.Count);
                        foreach ((string name, byte[] payload) in sending.Value)
                        {
                            writer.Write(name);
                            writer.Write(payload.Length);
                            writer.Write(payload);
                        }
                        writer.Flush();
                    }
                    catch (IOException)
                    {
                        // The peer has gone; its reader notices.
                    }
                }
            }
            outbox.Clear();
        }

        void Update()
        {
            Flush();
            if (!inbox.TryDequeue(out var arrived))
            {
                return;
            }
            if (arrived.batch == null)
            {
                lock (peers)
                {
                    peers.Remove(arrived.sender);
                }
                return;
            }
            foreach ((string name, byte[] payload) in arrived.batch)
            {
                CustomMessagingManager.Receive(arrived.sender, name, payload);
            }
        }

        void OnDestroy() => Shutdown();
    }

    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        readonly NetworkManager manager;
        internal readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new Dictionary<string, HandleNamedMessageDelegate>();

        internal CustomMessagingManager(NetworkManager manager)
        {
            this.manager = manager;
        }

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => handlers[name] = callback;

        public void UnregisterNamedMessageHandler(string name) => handlers.Remove(name);

        public void SendNamedMessage(string name, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery)
        {
            manager.Send(clientId, name, messageStream.ToArray());
        }

        internal void Receive(ulong sender, string name, byte[] payload)
        {
            if (handlers.TryGetValue(name, out HandleNamedMessageDelegate handler))
            {
                handler(sender, new FastBufferReader(payload, Collections.Allocator.Temp));
            }
        }
    }

    public struct FastBufferWriter : IDisposable
    {
        readonly MemoryStream buffer;
        readonly int capacity;

        public FastBufferWriter(int size, Collections.Allocator allocator)
        {
            buffer = new MemoryStream();
            capacity = size;
        }

        public void WriteBytesSafe(byte[] value, int size = -1, int offset = 0)
        {
            size = size < 0 ? value.Length : size;
            if (buffer.Length + size > capacity)
            {
                throw new OverflowException("Writing past the end of the buffer.");
            }
            buffer.Write(value, offset, size);
        }

        public byte[] ToArray() => buffer.ToArray();

        public void Dispose() => buffer.Dispose();
    }

    public struct FastBufferReader : IDisposable
    {
        readonly byte[] data;

        public FastBufferReader(byte[] buffer, Collections.Allocator allocator)
        {
            data = (byte[])buffer.Clone();
            Position = 0;
        }

        public int Length => data.Length;
        public int Position { get; private set; }

        public void ReadBytesSafe(ref byte[] value, int size, int offset = 0)
        {
            if (Position + size > data.Length)
            {
                throw new OverflowException("Reading past the end of the buffer.");
            }
            Array.Copy(data, Position, value, offset, size);
            Position += size;
        }

        public void Dispose()
        {
        }
    }
}
