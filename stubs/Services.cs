// Stand-in for Unity Gaming Services (Core, Authentication, Lobby, Relay): plain and in-process, with the
// lobbies and join codes kept in one JSON file (SERVICES_FILE, else one in the temp folder), so that two runs
// on this machine see each other's lobbies. Each call completes on a later frame, as a network call would.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Unity.Networking.Transport;
using Unity.Services.Authentication;
using Unity.Services.Lobbies.Models;
using Unity.Services.Relay.Models;

namespace Unity.Services.Core
{
    public static class UnityServices
    {
        public static async Task InitializeAsync()
        {
            await Task.Yield();
        }
    }

    public class ServiceState
    {
        public List<Lobby> Lobbies { get; set; } = new List<Lobby>();
        public Dictionary<string, Guid> JoinCodes { get; set; } = new Dictionary<string, Guid>();

        public static async Task<T> Call<T>(Func<ServiceState, T> work)
        {
            await Task.Yield();
            string path = Environment.GetEnvironmentVariable("SERVICES_FILE") ?? Path.Combine(Path.GetTempPath(), "buzzer-services.json");
            ServiceState state = File.Exists(path) ? JsonSerializer.Deserialize<ServiceState>(File.ReadAllText(path)) : new ServiceState();
            T result = work(state);
            File.WriteAllText(path, JsonSerializer.Serialize(state));
            return result;
        }
    }
}

namespace Unity.Services.Authentication
{
    public class AuthenticationService
    {
        public static AuthenticationService Instance { get; } = new AuthenticationService();

        public event Action SignedIn;

        public string PlayerId { get; private set; }

        public async Task SignInAnonymouslyAsync()
        {
            await Task.Yield();
            // Each sign-in makes a new player id, whereas the real service keeps the same
            // anonymous player on a device through its cached session.
            PlayerId = Guid.NewGuid().ToString("N");
            SignedIn?.Invoke();
        }
    }
}

namespace Unity.Services.Lobbies
{
    using Unity.Services.Core;

    public class LobbyServiceException : Exception
    {
        public LobbyServiceException(string message) : base(message)
        {
        }
    }

    public class CreateLobbyOptions
    {
        public bool IsPrivate;
        public Dictionary<string, DataObject> Data;
    }

    public class LobbyService
    {
        public static LobbyService Instance { get; } = new LobbyService();

        public Task<Lobby> CreateLobbyAsync(string lobbyName, int maxPlayers, CreateLobbyOptions options)
        {
            return ServiceState.Call(state =>
            {
                // Only a lower bound is checked here, while the real service also caps maxPlayers
                // at 100; options must not be null here, although the real call accepts none.
                if (string.IsNullOrEmpty(lobbyName) || maxPlayers < 1)
                    throw new LobbyServiceException("a lobby needs a name and room for a player");
                Lobby lobby = new Lobby
                {
                    Id = Guid.NewGuid().ToString("N"),
                    Name = lobbyName,
                    MaxPlayers = maxPlayers,
                    IsPrivate = options.IsPrivate,
                    Data = options.Data,
                    Players = new List<string> { AuthenticationService.Instance.PlayerId },
                    LastUpdated = DateTime.UtcNow
                };
                state.Lobbies.Add(lobby);
                return lobby;
            });
        }

        public Task<QueryResponse> QueryLobbiesAsync()
        {
            return ServiceState.Call(state => new QueryResponse
            {
                Results = state.Lobbies.Where(l => !l.IsPrivate && DateTime.UtcNow - l.LastUpdated < TimeSpan.FromSeconds(30)).ToList()
            });
        }

        public Task<Lobby> GetLobbyAsync(string lobbyId)
        {
            return ServiceState.Call(state => Find(state, lobbyId));
        }

        public Task<Lobby> SendHeartbeatPingAsync(string lobbyId)
        {
            return ServiceState.Call(state =>
            {
                Lobby lobby = Find(state, lobbyId);
                lobby.LastUpdated = DateTime.UtcNow;
                return lobby;
            });
        }

        public Task<Lobby> JoinLobbyByIdAsync(string lobbyId)
        {
            return ServiceState.Call(state =>
            {
                Lobby lobby = Find(state, lobbyId);
                if (lobby.Players.Count >= lobby.MaxPlayers)
                    throw new LobbyServiceException("lobby is full");
                lobby.Players.Add(AuthenticationService.Instance.PlayerId);
                return lobby;
            });
        }

        /// <summary>
        /// Any caller may remove any player here; the real service allows only the player itself or
        /// the lobby's host.
        /// </summary>
        public Task<Lobby> RemovePlayerAsync(string lobbyId, string playerId)
        {
            return ServiceState.Call(state =>
            {
                Lobby lobby = Find(state, lobbyId);
                lobby.Players.Remove(playerId);
                if (lobby.Players.Count == 0)
                    state.Lobbies.Remove(lobby);
                return lobby;
            });
        }

        private static Lobby Find(ServiceState state, string lobbyId)
        {
            return state.Lobbies.FirstOrDefault(l => l.Id == lobbyId) ?? throw new LobbyServiceException("lobby not found");
        }
    }
}

namespace Unity.Services.Lobbies.Models
{
    public class Lobby
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public int MaxPlayers { get; set; }
        public bool IsPrivate { get; set; }
        public Dictionary<string, DataObject> Data { get; set; }
        public List<string> Players { get; set; }
        public DateTime LastUpdated { get; set; }
    }

    public class DataObject
    {
        public DataObject(VisibilityOptions visibility, string value)
        {
            Visibility = visibility;
            Value = value;
        }

        public VisibilityOptions Visibility { get; }
        public string Value { get; }

        public enum VisibilityOptions
        {
            Public
        }
    }

    public class QueryResponse
    {
        public List<Lobby> Results;
    }
}

namespace Unity.Services.Relay
{
    using Unity.Services.Core;

    public class RelayServiceException : Exception
    {
        public RelayServiceException(string message) : base(message)
        {
        }
    }

    public class RelayService
    {
        public static RelayService Instance { get; } = new RelayService();

        public Task<Allocation> CreateAllocationAsync(int maxConnections)
        {
            // maxConnections is ignored, whereas the real service limits the allocation to that
            // many peers.
            return ServiceState.Call(state => new Allocation { AllocationId = Guid.NewGuid() });
        }

        public Task<string> GetJoinCodeAsync(Guid allocationId)
        {
            return ServiceState.Call(state =>
            {
                string joinCode = Guid.NewGuid().ToString("N").Substring(0, 6).ToUpperInvariant();
                state.JoinCodes[joinCode] = allocationId;
                return joinCode;
            });
        }

        public Task<JoinAllocation> JoinAllocationAsync(string joinCode)
        {
            return ServiceState.Call(state => state.JoinCodes.TryGetValue(joinCode, out Guid allocationId)
                ? new JoinAllocation { AllocationId = allocationId }
                : throw new RelayServiceException("unknown join code " + joinCode));
        }
    }

    public static class AllocationUtils
    {
        public static RelayServerData ToRelayServerData(Allocation allocation, string connectionType)
        {
            return new RelayServerData(allocation.AllocationId, connectionType);
        }
    }
}

namespace Unity.Services.Relay.Models
{
    public class Allocation
    {
        public Guid AllocationId;
    }

    public class JoinAllocation : Allocation
    {
    }
}
