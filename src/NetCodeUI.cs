/*
 * Controls the connection menu. Its first two children hide when hosting starts. They come back,
 * and every entry under the Tab-tagged object is destroyed, after a local disconnect or a
 * Disconnect call. The host and refresh buttons start non-interactable until the lobby component
 * enables them after sign-in.
 */
using TMPro;
using Unity.Networking.Transport;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;

public class NetCodeUI : MonoBehaviour
{
    public string playerName = "NoName";

    [SerializeField]
    private Button host;
    [SerializeField]
    private Button refresh;
    [SerializeField]
    private TMP_InputField inputField;

    [SerializeField]
    private lobby lob;

    private Transform tabParent;

    private void Awake()
    {
        NetworkManager.Singleton.OnClientDisconnectCallback += (clientId) =>
        {
            // The callback can also fire for other clients, so it does nothing unless the local
            // client is the one that left.
            if (NetworkManager.Singleton.LocalClientId != clientId)
                return;
            print("Disconnected");
            string reason = NetworkManager.Singleton.DisconnectReason;

            transform.GetChild(0).gameObject.SetActive(true);
            transform.GetChild(1).gameObject.SetActive(true);

            // Destroys every entry under tabParent, which Start looked up.
            for (int i = tabParent.childCount - 1; i >= 0; i--)
                Destroy(tabParent.GetChild(i).gameObject);
        };

        host.onClick.AddListener(() =>
        {
            lob.CreateRelay();
            Hide();
        });
    }

    private void Start()
    {
        tabParent = GameObject.FindGameObjectWithTag("Tab").transform;
        host.interactable = false;
        refresh.interactable = false;
    }

    public void Disconnect()
    {
        // LeaveLobby is not awaited, so shutdown and the menu reset run before the lobby removal
        // completes.
        lob.LeaveLobby();
        NetworkManager.Singleton.Shutdown();
        transform.GetChild(0).gameObject.SetActive(true);
        transform.GetChild(1).gameObject.SetActive(true);

        for (int i = tabParent.childCount - 1; i >= 0; i--)
            Destroy(tabParent.GetChild(i).gameObject);
    }

    private void Hide()
    {
        transform.GetChild(0).gameObject.SetActive(false);
        transform.GetChild(1).gameObject.SetActive(false);
    }

    public void NameEntered()
    {
        playerName = inputField.text;
    }

    public void RefreshEnabler(bool isEnabled) {
        refresh.interactable = isEnabled;
    }

    public void HostEnabler(bool isEnabled)
    {
        host.interactable = isEnabled;
    }
}
