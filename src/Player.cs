/*
 * Runs a networked buzzer round and keeps a shared list of player names. Setup runs only on the
 * server-owned Player object, so each peer sets up exactly one instance. On the host it adds its
 * own name to activePlayers, binds the activate and deactivate input actions, and watches for
 * disconnects. On other clients it sends buzz requests and login requests to the server. The
 * server holds activePlayers and buzzedId, so the first accepted buzz is decided in one place.
 * Login sends the newcomer every existing name and sends everyone else only the new name.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;
public class Player : NetworkBehaviour
{
    private BuzzerManager buzzerManager;
    [SerializeField]
    private InputActionReference activate;
    [SerializeField]
    private InputActionReference deactivate;
    [SerializeField]
    private GameObject playerUI;
    private NetCodeUI netCodeUI;
    private Transform tabParent;
    private UnityAction buzzListener;

    /// <summary>
    /// Written only by the server; it holds the host's entry first and then each joiner, and
    /// supplies the name array for logins and the lookup for disconnects.
    /// </summary>
    private NetworkList<PlayerData> activePlayers = new NetworkList<PlayerData>();

    /// <summary>
    /// Client id of whoever won the current round; Activate resets it to 0, and AskBuzzerRPC
    /// accepts a request only while it is 0.
    /// </summary>
    private NetworkVariable<ulong> buzzedId = new NetworkVariable<ulong>();
    public override void OnNetworkSpawn()
    {
        // Skips objects owned by other clients, and skips a second spawn of this instance because
        // netCodeUI is already set.
        if (OwnerClientId != NetworkManager.ServerClientId || netCodeUI != null)
        {
            return;
        }
        if (!IsHost)
        {
            netCodeUI = GameObject.FindGameObjectWithTag("Net").GetComponent<NetCodeUI>();
            buzzerManager = GameObject.FindGameObjectWithTag("Buzzer").GetComponent<BuzzerManager>();
            // The delegate is stored so OnNetworkDespawn can remove it; the request is sent only
            // when the local Buzz() call returns true.
            buzzerManager.GetButton().onClick.AddListener(buzzListener = delegate
            {
                if (buzzerManager.Buzz())
                {
                    AskBuzzerRPC(NetworkManager.Singleton.LocalClientId);
                }
            });
            // Fires on every client when the server writes a new winner; only the winning client
            // plays the actual buzz.
            buzzedId.OnValueChanged += delegate (ulong oldValue, ulong newValue)
            {
                if (newValue == NetworkManager.Singleton.LocalClientId)
                {
                    buzzerManager.actualBuzz();
                }
            };
            tabParent = GameObject.FindGameObjectWithTag("Tab").transform;
            GameObject row = Instantiate(playerUI, tabParent);
            row.transform.GetChild(0).GetComponent<TMP_Text>().text = netCodeUI.playerName;
            // The id passed here is discarded, because the server replaces it with the sender's
            // id.
            LoginServerRPC(netCodeUI.playerName, NetworkManager.Singleton.LocalClientId);
            
        }
        else
        {
            netCodeUI = GameObject.FindGameObjectWithTag("Net").GetComponent<NetCodeUI>();
            tabParent = GameObject.FindGameObjectWithTag("Tab").transform;
            GameObject row = Instantiate(playerUI, tabParent);
            row.transform.GetChild(0).GetComponent<TMP_Text>().text = netCodeUI.playerName;

            // LoginServerRPC and checkPlayerCount wait until this host entry exists before they
            // answer a joiner.
            activePlayers.Add(new PlayerData
            {
                pName = netCodeUI.playerName,
                pId = OwnerClientId
            });

            activate.action.started += Activate;
            deactivate.action.started += Deactivate;

            // Only the host subscribes, so OnDespawn runs on the server side with the id of the
            // disconnected client.
            NetworkManager.Singleton.OnClientDisconnectCallback += OnDespawn;
        }

        
    }
    public override void OnNetworkDespawn()
    {
        // Releases what OnNetworkSpawn registered, so a later session does not also run this
        // despawned player's handlers.
        if (buzzListener != null)
            buzzerManager.GetButton().onClick.RemoveListener(buzzListener);
        activate.action.started -= Activate;
        deactivate.action.started -= Deactivate;
        NetworkManager.Singleton.OnClientDisconnectCallback -= OnDespawn;
    }
    [Rpc(SendTo.Server)]
    private void AskBuzzerRPC(ulong id, RpcParams rpcParams = default)
    {
        id = rpcParams.Receive.SenderClientId;
        // The first request wins; a second client asking in the same round gets nothing until
        // Activate sets the value back to 0.
        if (buzzedId.Value != 0)
        {
            return;
        }
        buzzedId.Value = id;
        // Closes the buzzers on every peer once a winner is recorded.
        BuzzerClientRPC(false);

    }
    private void Activate(InputAction.CallbackContext obj)
    {
        // Reset comes before reopening so the next request is accepted.
        buzzedId.Value = 0;
        BuzzerClientRPC(true);
    }
    private void Deactivate(InputAction.CallbackContext obj)
    {
        BuzzerClientRPC(false);
    }
    [Rpc(SendTo.Everyone)]
    private void BuzzerClientRPC(bool isActive)
    {
        // The host branch of OnNetworkSpawn never sets buzzerManager, so it is looked up on first
        // use.
        if (buzzerManager == null)
        {
            buzzerManager = GameObject.FindGameObjectWithTag("Buzzer").GetComponent<BuzzerManager>();
        }
        if (isActive)
            buzzerManager.Activate();
        else
            buzzerManager.Deactivate();
    }


    /// <summary>
    /// Finds the entry by client id. For example, if id 3 is "Ana", every peer removes Ana's row
    /// and then the entry leaves the list. An id not in the list does nothing.
    /// </summary>
    public void OnDespawn(ulong id)
    {
        bool isContained = false;
        PlayerData itemData = new PlayerData();
        foreach (PlayerData item in activePlayers)
        {
            if (item.pId == id)
            {
                isContained = true;
                itemData = item;
                break;
            }
        }
        if (!isContained)
        {
            return;
        }
        print("actual dude: " + id + " : " + itemData.pName.ToString());
        RemoveAllClientRPC(itemData.pName);
        // Remove matches on both name and id, which is why the whole found item is passed.
        activePlayers.Remove(itemData);
    }
    [Rpc(SendTo.Everyone)]
    private void RemoveAllClientRPC(FixedString32Bytes playerName)
    {
        // Only the first row whose text matches is destroyed, so two players with the same name
        // lose one row between them.
        for (int i = 0; i < tabParent.childCount; i++)
        {
            if (tabParent.GetChild(i).GetChild(0).GetComponent<TMP_Text>().text == playerName.ToString())
            {
                Destroy(tabParent.GetChild(i).gameObject);
                return;
            }
        }
    }
    [Rpc(SendTo.Everyone)]
    private void UpdateAllNamesClientRPC(FixedString32Bytes playerName, FixedString32Bytes[] allNames, ulong id)
    {
        // Existing peers add only the newcomer's row. The newcomer already made its own row at
        // spawn, so it adds rows for everyone before it.
        if (NetworkManager.Singleton.LocalClientId != id)
        {
            GameObject row = Instantiate(playerUI, tabParent);
            row.transform.GetChild(0).GetComponent<TMP_Text>().text = playerName.ToString();
            return;
        }

        for (int i = 0; i < allNames.Count(); i++)
        {
            GameObject row = Instantiate(playerUI, tabParent);
            row.transform.GetChild(0).GetComponent<TMP_Text>().text = allNames[i].ToString();
        }
    }
    [Rpc(SendTo.Server)]
    private void LoginServerRPC(FixedString32Bytes playerName, ulong id, RpcParams rpcParams = default)
    {
        id = rpcParams.Receive.SenderClientId;

        // An empty list means the host entry is not added yet, so the reply is retried later.
        if (activePlayers.Count == 0)
        {
            StartCoroutine(checkPlayerCount(playerName, id));
            return;
        }

        FixedString32Bytes[] allNames = new FixedString32Bytes[activePlayers.Count];

        for (int i = 0; i < activePlayers.Count; i++)
        {
            allNames[i] = activePlayers[i].pName;
        }

        // Sent before the add, so the newcomer's array never includes its own name.
        UpdateAllNamesClientRPC(playerName, allNames, id);


        activePlayers.Add(new PlayerData
        {
            pName = playerName,
            pId = id
        });

    }
    /// <summary>
    /// Checks again at the end of each frame until the host entry exists, then replies exactly as
    /// LoginServerRPC does.
    /// </summary>
    private IEnumerator checkPlayerCount(FixedString32Bytes playerName, ulong id)
    {
        yield return new WaitForEndOfFrame();
        if (activePlayers.Count == 0)
        {
            StartCoroutine(checkPlayerCount(playerName, id));
        }
        else
        {
            FixedString32Bytes[] allNames = new FixedString32Bytes[activePlayers.Count];

            for (int i = 0; i < activePlayers.Count; i++)
            {
                allNames[i] = activePlayers[i].pName;
            }

            UpdateAllNamesClientRPC(playerName, allNames, id);


            activePlayers.Add(new PlayerData
            {
                pName = playerName,
                pId = id
            });
        }
    }
    /// <summary>
    /// Two entries are equal only when both name and id match; serialization writes the name and
    /// then the id in the same order on both sides.
    /// </summary>
    public struct PlayerData : INetworkSerializable, IEquatable<PlayerData>
    {



        public FixedString32Bytes pName;
        public ulong pId;
        public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
        {
            serializer.SerializeValue(ref pName);
            serializer.SerializeValue(ref pId);
        }

        public bool Equals(PlayerData other)
        {
            return pName.Equals(other.pName) && pId == other.pId;
        }

        public override bool Equals(object obj)
        {
            if (obj is PlayerData other)
            {
                return Equals(other);
            }
            return false;
        }
        public override int GetHashCode()
        {
            return pName.GetHashCode() ^ pId.GetHashCode();
        }
    }
}
