// Stand-in for Netcode for GameObjects: peers in this process, network prefabs, named messages.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using UnityEngine;

namespace Unity.Collections
{
    public enum Allocator { Temp, Persistent }
}

namespace Unity.Netcode
{
    using Unity.Collections;

    public enum NetworkDelivery { Reliable, ReliableSequenced }

    public class NetworkObject : MonoBehaviour
    {
        internal uint GlobalObjectIdHash;
    }

    public class NetworkBehaviour : MonoBehaviour { }

    public class NetworkPrefab
    {
        public GameObject Prefab;
    }

    public class NetworkPrefabs
    {
        public readonly List<NetworkPrefab> Prefabs = new List<NetworkPrefab>();
    }

    public class NetworkConfig
    {
        public NetworkPrefabs Prefabs = new NetworkPrefabs();
    }

    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;
        internal static readonly List<NetworkManager> peers = new List<NetworkManager>();
        private static ulong lastClientId;

        public static NetworkManager Singleton { get; private set; }
        public NetworkConfig NetworkConfig = new NetworkConfig();
        public CustomMessagingManager CustomMessagingManager { get; private set; }
        public bool IsHost { get; private set; }
        public ulong LocalClientId { get; private set; }

        private void Awake()
        {
            Singleton = this;
            CustomMessagingManager = new CustomMessagingManager(this);
        }
        private void OnDestroy() => peers.Remove(this);

        /// <summary>
        /// Only marks this peer as host with client id 0; unlike Netcode's StartHost, no server,
        /// client or transport is started.
        /// </summary>
        public bool StartHost()
        {
            IsHost = true;
            LocalClientId = ServerClientId;
            peers.Add(this);
            return true;
        }
        public bool StartClient()
        {
            LocalClientId = ++lastClientId;
            peers.Add(this);
            return true;
        }

        public void AddNetworkPrefab(GameObject prefab)
        {
            var networkObject = prefab.GetComponent<NetworkObject>();
            if (networkObject == null)
                throw new Exception("A network prefab needs a NetworkObject: " + prefab.name);
            if (NetworkConfig.Prefabs.Prefabs.Any(p => p.Prefab.GetComponent<NetworkObject>().GlobalObjectIdHash == networkObject.GlobalObjectIdHash))
            {
                Console.WriteLine("[Error  :   Netcode] " + prefab.name + " has a GlobalObjectIdHash that is already registered: " + networkObject.GlobalObjectIdHash);
                return;
            }
            NetworkConfig.Prefabs.Prefabs.Add(new NetworkPrefab { Prefab = prefab });
        }
    }

    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        private readonly NetworkManager owner;
        private readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new Dictionary<string, HandleNamedMessageDelegate>();

        internal CustomMessagingManager(NetworkManager owner) => this.owner = owner;

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => handlers[name] = callback;

        /// <summary>
        /// Delivery is immediate and in this process: the handler of the peer with that client id
        /// runs inside this call, and networkDelivery is ignored; in Netcode it runs when the
        /// message arrives over the transport.
        /// </summary>
        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            HandleNamedMessageDelegate handler = null;
            if (NetworkManager.peers.FirstOrDefault(p => p.LocalClientId == clientId)?.CustomMessagingManager.handlers.TryGetValue(messageName, out handler) == true)
                handler(owner.LocalClientId, new FastBufferReader(messageStream, Allocator.Temp));
        }
    }

    public struct FastBufferWriter : IDisposable
    {
        private readonly MemoryStream stream;

        /// <summary>
        /// The MemoryStream grows as needed, so writing past size does not throw here as it does in
        /// Netcode's writer.
        /// </summary>
        public FastBufferWriter(int size, Allocator allocator) => stream = new MemoryStream(size);

        public void WriteValueSafe<T>(in T value) where T : unmanaged
        {
            T copy = value;
            stream.Write(MemoryMarshal.AsBytes(MemoryMarshal.CreateSpan(ref copy, 1)));
        }
        public byte[] ToArray() => stream.ToArray();
        public void Dispose() { }
    }

    public struct FastBufferReader : IDisposable
    {
        private readonly byte[] data;
        private int position;

        public FastBufferReader(FastBufferWriter writer, Allocator allocator)
        {
            data = writer.ToArray();
            position = 0;
        }

        public void ReadValueSafe<T>(out T value) where T : unmanaged
        {
            value = MemoryMarshal.Read<T>(data.AsSpan(position));
            position += MemoryMarshal.AsBytes(MemoryMarshal.CreateSpan(ref value, 1)).Length;
        }
        public void Dispose() { }
    }
}
