// Stand-in for Netcode for GameObjects (Unity.Netcode, with its UnityTransport) and the RelayServerData of
// Unity Transport (Unity.Networking.Transport). One peer per run and no wire: StartHost and StartClient spawn
// the host's player object here, an RPC runs where it is called, and DisconnectClient stands for a
// connection ending.
using System;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;
using Unity.Networking.Transport;

namespace Unity.Netcode
{
    public class NetworkManager : Component
    {
        public static NetworkManager Singleton;
        public const ulong ServerClientId = 0;

        public GameObject PlayerPrefab;
        public string DisconnectReason;
        private GameObject spawned;

        public NetworkManager()
        {
            Singleton = this;
        }

        public event Action<ulong> OnClientDisconnectCallback;

        public ulong LocalClientId { get; private set; }

        public bool StartHost()
        {
            return Spawn(0);
        }

        public bool StartClient()
        {
            return Spawn(1);
        }

        /// <summary>
        /// Unlike Netcode, where a client's player object is spawned by the server once it has
        /// connected, this stub spawns it at once and locally, leaves OwnerClientId at its default
        /// and returns true.
        /// </summary>
        private bool Spawn(ulong localClientId)
        {
            LocalClientId = localClientId;
            spawned = Instantiate(PlayerPrefab, null);
            NetworkBehaviour player = spawned.GetComponent<NetworkBehaviour>();
            player.IsHost = localClientId == 0;
            player.OnNetworkSpawn();
            return true;
        }

        public void Shutdown()
        {
            if (spawned != null)
            {
                spawned.GetComponent<NetworkBehaviour>().OnNetworkDespawn();
                Destroy(spawned);
            }
            spawned = null;
        }

        /// <summary>
        /// Netcode sends the disconnect over the transport; this stub only stores the reason and
        /// raises OnClientDisconnectCallback in this process.
        /// </summary>
        public void DisconnectClient(ulong clientId, string reason)
        {
            DisconnectReason = reason;
            OnClientDisconnectCallback?.Invoke(clientId);
        }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public ulong OwnerClientId { get; set; }

        public bool IsHost { get; set; }

        public virtual void OnNetworkSpawn()
        {
        }

        public virtual void OnNetworkDespawn()
        {
        }
    }

    public enum SendTo
    {
        Server,
        Everyone
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class RpcAttribute : Attribute
    {
        /// <summary>
        /// The target is ignored, so a marked method runs where it is called, whereas Netcode sends
        /// the call to that target.
        /// </summary>
        public RpcAttribute(SendTo target)
        {
        }
    }

    public struct RpcParams
    {
        public RpcReceiveParams Receive;
    }

    public struct RpcReceiveParams
    {
        private ulong? sender;

        // The local client, unless the caller stands for another sender.
        public ulong SenderClientId
        {
            get => sender ?? NetworkManager.Singleton.LocalClientId;
            set => sender = value;
        }
    }

    // Reports a change in the next frame, as replication would.
    public class NetworkVariable<T>
    {
        public Action<T, T> OnValueChanged;
        private T value;

        public T Value
        {
            get => value;
            set
            {
                T previous = this.value;
                this.value = value;
                if (!EqualityComparer<T>.Default.Equals(previous, value))
                    SynchronizationContext.Current.Post(_ => OnValueChanged?.Invoke(previous, value), null);
            }
        }
    }

    public class NetworkList<T> : List<T> where T : IEquatable<T>
    {
    }

    public interface IReaderWriter
    {
    }

    public interface INetworkSerializable
    {
        void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter;
    }

    public struct BufferSerializer<T> where T : IReaderWriter
    {
        /// <summary>
        /// Empty body: the value is neither read nor written, unlike Netcode's serializer.
        /// </summary>
        public void SerializeValue<V>(ref V value)
        {
        }
    }
}

namespace Unity.Netcode.Transports.UTP
{
    public class UnityTransport : Component
    {
        public RelayServerData RelayServerData { get; private set; }

        public void SetRelayServerData(RelayServerData relayServerData)
        {
            RelayServerData = relayServerData;
        }
    }
}

namespace Unity.Networking.Transport
{
    public record RelayServerData(Guid AllocationId, string ConnectionType);
}
