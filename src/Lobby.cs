/*
 * Connects players through Unity Relay and Unity Lobby. After anonymous sign-in it lists public
 * lobbies as buttons. A host allocates a relay, publishes the join code as public lobby data and
 * starts a Netcode host. Clicking a listed lobby joins it by id and then joins the relay with the
 * stored code as a client. hostLobby marks membership: while it is set, Update sends heartbeats
 * and re-fetches the lobby, and while it is null the list refreshes itself.
 */
using System;
using System.Collections.Generic;
using TMPro;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using Unity.Services.Authentication;
using Unity.Services.Core;
using Unity.Services.Lobbies;
using Unity.Services.Lobbies.Models;
using Unity.Services.Relay;
using Unity.Services.Relay.Models;
using UnityEngine;
using UnityEngine.UI;

public class lobby : MonoBehaviour
{
    [SerializeField]
    private TMP_InputField inputField;
    [SerializeField]
    private int maxPlayers = 10;
    [SerializeField]
    private GameObject lobbyPref;
    [SerializeField]
    private RectTransform lobbyParent;
    [SerializeField]
    private NetCodeUI net;
    public string lobbyName = "NoLobbyName";
    private float heartBeatTimer = 20f;
    private float heartBeatTimerMax = 20f;
    private float pollTimer = 2f;
    private float pollTimerMax = 2f;
    private float refreshTimer = 10f;
    private float refreshTimerMax = 10f;

    private Lobby hostLobby;

    private async void Start()
    {
        heartBeatTimer = heartBeatTimerMax;
        await UnityServices.InitializeAsync();
        AuthenticationService.Instance.SignedIn += () =>
        {
            Debug.Log("Signed in " + AuthenticationService.Instance.PlayerId);
        };
        await AuthenticationService.Instance.SignInAnonymouslyAsync();
        ListLobbies();
        // The host and refresh buttons are enabled only once sign-in has finished, since the relay
        // and lobby calls run as the signed-in player.
        net.HostEnabler(true);
        net.RefreshEnabler(true);
    }

    public async void CreateRelay()
    {
        try
        {
            // Reserves 9 connections besides the host; with the host this gives ten, the default
            // maxPlayers.
            Allocation allocation = await RelayService.Instance.CreateAllocationAsync(9);
            string joinCode = await RelayService.Instance.GetJoinCodeAsync(allocation.AllocationId);

            print(joinCode);

            var relayServerData = AllocationUtils.ToRelayServerData(allocation, "udp");
            NetworkManager.Singleton.GetComponent<UnityTransport>().SetRelayServerData(relayServerData);
            // CreateLobby is not awaited, so StartHost runs while the lobby request is still
            // pending, and a lobby error is only logged inside CreateLobby.
            CreateLobby(joinCode);
            NetworkManager.Singleton.StartHost();
        }
        catch (RelayServiceException e)
        {
            Debug.Log(e);
        }
    }

    public async void JoinRelay(string joinCode)
    {
        try
        {
            JoinAllocation joinAllocation = await RelayService.Instance.JoinAllocationAsync(joinCode);

            var relayServerData = AllocationUtils.ToRelayServerData(joinAllocation, "udp");
            NetworkManager.Singleton.GetComponent<UnityTransport>().SetRelayServerData(relayServerData);
            NetworkManager.Singleton.StartClient();
        }
        catch (RelayServiceException e)
        {
            Debug.Log(e);
        }
    }
    public void NameEntered()
    {
        lobbyName = inputField.text;
    }

    public async void CreateLobby(string joinCode)
    {
        try
        {
            // The join code is stored under the key JoinCode with public visibility, and
            // ListLobbies reads it back from each lobby it finds.
            CreateLobbyOptions options = new CreateLobbyOptions
            {
                IsPrivate = false,
                Data = new Dictionary<string, DataObject>
                {
                    {"JoinCode", new DataObject(DataObject.VisibilityOptions.Public, joinCode) }
                }
            };

            Lobby lobby = await LobbyService.Instance.CreateLobbyAsync(lobbyName, maxPlayers, options);
            // Setting hostLobby switches Update from auto-refresh to heartbeat and polling.
            hostLobby = lobby;
            Debug.Log("Created lobby " + lobby.Name + " " + lobby.MaxPlayers);
        }
        catch (LobbyServiceException e)
        {
            Debug.Log(e);
        }
    }

    private void Update()
    {
        HandleLobbyHeartbeat();
        HandleLobbyPolling();
        AutoRefresh();
    }

    /// <summary>
    /// Counts down from 20 seconds and sends one ping each time the timer drops below zero, then
    /// resets it. It also runs for a lobby joined as a client.
    /// </summary>
    private async void HandleLobbyHeartbeat()
    {
        if (hostLobby == null) return;
        heartBeatTimer -= Time.deltaTime;
        if (heartBeatTimer < 0f)
        {
            heartBeatTimer = heartBeatTimerMax;
            await LobbyService.Instance.SendHeartbeatPingAsync(hostLobby.Id);
        }
    }

    /// <summary>
    /// Re-lists lobbies every 10 seconds, but only while no lobby is held.
    /// </summary>
    private void AutoRefresh()
    {
        if (hostLobby != null) return;
        refreshTimer -= Time.deltaTime;
        if (refreshTimer < 0f)
        {
            refreshTimer = refreshTimerMax;
            ListLobbies();
        }
    }

    private async void HandleLobbyPolling()
    {
        if (hostLobby == null) return;
        pollTimer -= Time.deltaTime;
        if (pollTimer < 0f)
        {
            pollTimer = pollTimerMax;
            // Replaces hostLobby with a freshly fetched copy every 2 seconds.
            hostLobby = await LobbyService.Instance.GetLobbyAsync(hostLobby.Id);
        }
    }

    public async void ListLobbies()
    {
        try
        {
            QueryResponse queryResponse = await LobbyService.Instance.QueryLobbiesAsync();

            // Destroy takes effect at the end of the frame, so childCount stays fixed during this
            // loop and every old entry is removed.
            for (int i = 0; i < lobbyParent.childCount; i++)
            {
                Destroy(lobbyParent.GetChild(i).gameObject);
            }

            foreach (Lobby foundLobby in queryResponse.Results)
            {
                Debug.Log(foundLobby.Name + " " + foundLobby.MaxPlayers);
                GameObject lobby = Instantiate(lobbyPref, lobbyParent);
                // The prefab must carry its label text on child 0 and a Button on its root.
                lobby.transform.GetChild(0).GetComponent<TMP_Text>().text = foundLobby.Name;
                lobby.GetComponent<Button>().onClick.AddListener(() =>
                {
                    // The loop variable is captured per iteration, so each button joins its own
                    // lobby; a lobby without a JoinCode entry makes this indexer throw.
                    print(foundLobby.Data["JoinCode"].Value);
                    JoinLobby(foundLobby.Id, foundLobby.Data["JoinCode"].Value);
                });
            }
        }
        catch (LobbyServiceException e)
        {
            Debug.Log(e);
        }
    }

    private async void JoinLobby(string id, string joinCode)
    {
        try
        {
            await LobbyService.Instance.QueryLobbiesAsync();
            // hostLobby is set before the relay join, so a joining client also starts heartbeat
            // and polling.
            hostLobby = await LobbyService.Instance.JoinLobbyByIdAsync(id);

            JoinRelay(joinCode);
        }
        catch (LobbyServiceException e)
        {
            Debug.Log(e);
        }
    }

    public async void LeaveLobby()
    {
        if (hostLobby == null) return;
        try
        {
            await LobbyService.Instance.RemovePlayerAsync(hostLobby.Id, AuthenticationService.Instance.PlayerId);
            // hostLobby is cleared only after the removal succeeds; that clearing resumes
            // AutoRefresh.
            hostLobby = null;
        }
        catch (LobbyServiceException e)
        {
            Debug.Log(e);
        }
    }
}
