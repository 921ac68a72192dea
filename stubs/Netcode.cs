// Stand-in for Netcode for GameObjects: a NetworkManager as host or client, spawned NetworkObjects
// with ids, buffers that really serialise, and named messages handed to a transport that keeps what
// was sent; bytes that arrive go to the handler registered under their name.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Unity.Collections;
using UnityEngine;

namespace Unity.Collections
{
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }
}

namespace Unity.Netcode
{
    public enum NetworkDelivery { Unreliable, UnreliableSequenced, Reliable, ReliableSequenced, ReliableFragmentedSequenced }

    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;
        public static NetworkManager Singleton { get; private set; }
        public bool IsServer { get; private set; }
        public ulong LocalClientId { get; private set; }
        readonly List<ulong> clients = new List<ulong>();
        public IReadOnlyList<ulong> ConnectedClientsIds => clients;
        public CustomMessagingManager CustomMessagingManager { get; } = new CustomMessagingManager();
        public NetworkSpawnManager SpawnManager { get; } = new NetworkSpawnManager();

        void Awake() => Singleton = this;

        public bool StartHost()
        {
            IsServer = true;
            LocalClientId = ServerClientId;
            clients.Clear();
            clients.Add(ServerClientId);
            return true;
        }

        /// <summary>The transport accepted a client (host side).</summary>
        public void ConnectClient(ulong clientId) => clients.Add(clientId);

        /// <summary>Joins as a client, with the id the host handed out; what was spawned stays.</summary>
        public bool StartClient(ulong localClientId)
        {
            IsServer = false;
            LocalClientId = localClientId;
            return true;
        }
    }

    public class NetworkSpawnManager
    {
        public readonly Dictionary<ulong, NetworkObject> SpawnedObjects = new Dictionary<ulong, NetworkObject>();
        internal ulong nextId = 1;
    }

    public class NetworkObject : MonoBehaviour
    {
        public ulong NetworkObjectId { get; private set; }
        public ulong OwnerClientId { get; private set; }

        public void Spawn()
        {
            var spawner = NetworkManager.Singleton.SpawnManager;
            NetworkObjectId = spawner.nextId++;
            OwnerClientId = NetworkManager.ServerClientId;
            spawner.SpawnedObjects[NetworkObjectId] = this;
        }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public NetworkObject NetworkObject => GetComponent<NetworkObject>();
        public ulong NetworkObjectId => NetworkObject.NetworkObjectId;
        public bool IsOwner => NetworkManager.Singleton != null && NetworkObject != null
                               && NetworkObject.OwnerClientId == NetworkManager.Singleton.LocalClientId;
    }

    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);
        readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new Dictionary<string, HandleNamedMessageDelegate>();
        /// <summary>What the transport was given: message name, destination client and bytes.</summary>
        public readonly List<(string name, ulong clientId, byte[] data)> Sent = new List<(string, ulong, byte[])>();

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => handlers[name] = callback;

        public void SendNamedMessage(string name, ulong clientId, FastBufferWriter messageStream,
                                     NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced) =>
            Sent.Add((name, clientId, messageStream.ToArray()));

        /// <summary>Bytes that arrived from the transport.</summary>
        public void Receive(string name, ulong senderClientId, byte[] data)
        {
            if (handlers.TryGetValue(name, out var handler)) handler(senderClientId, new FastBufferReader(data));
        }
    }

    /// <summary>A class here, not a struct, so that copies share one buffer as the real one's do.</summary>
    public sealed class FastBufferWriter : IDisposable
    {
        readonly byte[] buffer;
        int length;

        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1) { buffer = new byte[Math.Max(size, maxSize)]; }

        public void WriteValueSafe<T>(ref T value) where T : unmanaged
        {
            var bytes = MemoryMarshal.AsBytes(MemoryMarshal.CreateSpan(ref value, 1));
            if (length + bytes.Length > buffer.Length) throw new OverflowException("Writing past the end of the buffer");
            bytes.CopyTo(buffer.AsSpan(length));
            length += bytes.Length;
        }

        public byte[] ToArray() => buffer.AsSpan(0, length).ToArray();
        public void Dispose() { }
    }

    public sealed class FastBufferReader
    {
        readonly byte[] data;
        int position;

        public FastBufferReader(byte[] data) { this.data = data; }

        public void ReadValueSafe<T>(out T value) where T : unmanaged
        {
            Span<T> one = stackalloc T[1];
            var bytes = MemoryMarshal.AsBytes(one);
            if (position + bytes.Length > data.Length) throw new OverflowException("Reading past the end of the buffer");
            data.AsSpan(position, bytes.Length).CopyTo(bytes);
            position += bytes.Length;
            value = one[0];
        }
    }
}
