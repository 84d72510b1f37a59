// Stand-in for the game's scene and Unity's player loop, and the start (`dotnet run`): builds the scene's
// objects, sets their serialized fields as loading the scene would, and runs frames with typed commands.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using MilkShake;
using TMPro;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;

public static class Scene
{
    private static LoopContext context;
    private static InputActionReference activate;
    private static InputActionReference deactivate;

    public static void Build()
    {
        GameObject.all.Clear();
        UnityEngine.Object.destroyed.Clear();
        context = new LoopContext();
        SynchronizationContext.SetSynchronizationContext(context);
        activate = new InputActionReference();
        deactivate = new InputActionReference();

        GameObject prefabs = Make("Prefabs", null);
        prefabs.SetActive(false);
        GameObject lobbyRow = Make("LobbyRow", prefabs);
        lobbyRow.AddComponent<Button>();
        Make("Text", lobbyRow).AddComponent<TMP_Text>();
        GameObject playerRow = Make("PlayerRow", prefabs);
        Make("Text", playerRow).AddComponent<TMP_Text>();
        GameObject playerPrefab = Make("Player", prefabs);
        Set(playerPrefab.AddComponent<Player>(), "playerUI", playerRow, "activate", activate, "deactivate", deactivate);

        GameObject networkManager = Make("NetworkManager", null);
        networkManager.AddComponent<NetworkManager>().PlayerPrefab = playerPrefab;
        networkManager.AddComponent<UnityTransport>();

        GameObject canvas = Make("Canvas", null);
        canvas.tag = "Net";
        NetCodeUI net = canvas.AddComponent<NetCodeUI>();
        GameObject menu = Make("Menu", canvas);
        TMP_InputField nameInput = Make("NameInput", menu).AddComponent<TMP_InputField>();
        TMP_InputField lobbyInput = Make("LobbyInput", menu).AddComponent<TMP_InputField>();
        Button host = Make("Host", menu).AddComponent<Button>();
        Button refresh = Make("Refresh", menu).AddComponent<Button>();
        GameObject lobbies = Make("Lobbies", canvas);
        Button disconnect = Make("Disconnect", canvas).AddComponent<Button>();
        Make("Tab", canvas).tag = "Tab";

        lobby lob = Make("Lobby", null).AddComponent<lobby>();
        Set(lob, "inputField", lobbyInput, "maxPlayers", 10, "lobbyPref", lobbyRow, "lobbyParent", lobbies.transform, "net", net);
        Set(net, "host", host, "refresh", refresh, "inputField", nameInput, "lob", lob);
        refresh.onClick.AddListener(lob.ListLobbies);
        disconnect.onClick.AddListener(net.Disconnect);
        nameInput.onEndEdit.AddListener(net.NameEntered);
        lobbyInput.onEndEdit.AddListener(lob.NameEntered);

        GameObject buzzer = Make("Buzzer", null);
        buzzer.tag = "Buzzer";
        BuzzerManager manager = buzzer.AddComponent<BuzzerManager>();
        GameObject top = Make("Top", buzzer);
        Button button = Make("BuzzerButton", top).AddComponent<Button>();
        GameObject geschafft = Make("Geschafft", top);
        geschafft.AddComponent<TMP_Text>().text = "Geschafft!";
        geschafft.SetActive(false);
        GameObject timerText = Make("Timer", buzzer);
        timerText.SetActive(false);
        PunishTimer timer = buzzer.AddComponent<PunishTimer>();
        Set(timer, "buzzerManager", manager, "addOns", new[] { timerText }, "textMeshProUGUI", timerText.AddComponent<TextMeshProUGUI>());
        Set(manager, "shaker", buzzer.AddComponent<Shaker>(), "shakeData", new ShakeParameters(), "timer", timer, "yOffset", 30f,
            "top", top.transform, "punishTime", 2f, "activity", true, "geschafft", geschafft, "buzzerButton", button,
            "volume", buzzer.AddComponent<Volume>(), "ehhh", buzzer.AddComponent<AudioSource>());
    }

    public static GameObject Find(string name)
    {
        return GameObject.all.LastOrDefault(g => g.name == name);
    }

    public static void Frame(float deltaTime)
    {
        List<Action> posted = context.posted;
        context.posted = new List<Action>();
        Time.deltaTime = deltaTime;
        List<MonoBehaviour> behaviours = GameObject.all.Where(g => g.activeInHierarchy).SelectMany(g => g.components.OfType<MonoBehaviour>()).ToList();
        // Awake and Start both run on the first frame an object is active, one after the other,
        // and OnEnable is never called; in Unity, Awake runs as soon as an active object is loaded
        // or instantiated.
        foreach (MonoBehaviour behaviour in behaviours.Where(b => !b.awoken))
        {
            behaviour.awoken = true;
            Call(behaviour, "Awake");
        }
        foreach (MonoBehaviour behaviour in behaviours.Where(b => !b.started))
        {
            behaviour.started = true;
            Call(behaviour, "Start");
        }
        foreach (MonoBehaviour behaviour in behaviours)
            Call(behaviour, "Update");
        // Each coroutine resumes once per frame after every Update, whatever it yielded, so
        // WaitForEndOfFrame acts like null. A coroutine whose object goes inactive only pauses,
        // because the object drops out of the list, whereas Unity stops it.
        foreach (MonoBehaviour behaviour in behaviours)
        {
            foreach (IEnumerator coroutine in behaviour.coroutines.ToList())
                Safely(() =>
                {
                    if (!coroutine.MoveNext())
                        behaviour.coroutines.Remove(coroutine);
                });
        }
        foreach (Action work in posted)
            Safely(work);
        // Destroyed objects are only detached and dropped from the scene list; unlike Unity,
        // OnDestroy is not called on their scripts.
        foreach (GameObject destroyed in UnityEngine.Object.destroyed.ToList())
        {
            destroyed.transform.SetParent(null);
            Remove(destroyed);
        }
        UnityEngine.Object.destroyed.Clear();
    }

    public static bool Command(string line)
    {
        string[] words = line.Split(' ', 2);
        string text = words.Length > 1 ? words[1] : "";
        switch (words[0])
        {
            case "name":
            case "lobby":
                TMP_InputField input = Find(words[0] == "name" ? "NameInput" : "LobbyInput").GetComponent<TMP_InputField>();
                input.text = text;
                input.onEndEdit.Invoke();
                return true;
            case "host":
            case "refresh":
                Find(words[0] == "host" ? "Host" : "Refresh").GetComponent<Button>().Click();
                return true;
            case "join":
                Transform rows = Find("Lobbies").transform;
                if (!int.TryParse(text, out int row) || row < 1 || row > rows.childCount)
                    return false;
                rows.GetChild(row - 1).GetComponent<Button>().Click();
                return true;
            case "activate":
            case "deactivate":
                (words[0] == "activate" ? activate : deactivate).action.Press();
                return true;
            case "buzz":
                Find("BuzzerButton").GetComponent<Button>().Click();
                return true;
            case "leave":
                Find("Disconnect").GetComponent<Button>().Click();
                return true;
        }
        return false;
    }

    public static string Screen()
    {
        StringBuilder screen = new StringBuilder();
        foreach (GameObject root in GameObject.all.Where(g => g.transform.parent == null))
            Print(root, "", screen);
        VolumeProfile profile = Find("Buzzer").GetComponent<Volume>().profile;
        profile.TryGet(out ColorAdjustments colorAdjustments);
        screen.Append("Top y " + Find("Top").transform.position.y + ", saturation " + colorAdjustments?.saturation.value);
        return screen.ToString();
    }

    public static void Main()
    {
        Build();
        ConcurrentQueue<string> lines = new ConcurrentQueue<string>();
        bool ended = false;
        new Thread(() =>
        {
            string line;
            while ((line = Console.ReadLine()) != null)
                lines.Enqueue(line);
            ended = true;
        }) { IsBackground = true }.Start();
        Stopwatch clock = Stopwatch.StartNew();
        double last = 0;
        double printAt = double.MaxValue;
        while (true)
        {
            bool inputEnded = ended;
            if (lines.TryDequeue(out string line))
            {
                if (line == "quit")
                    break;
                if (line.Trim() == "")
                    printAt = 0;
                else if (Command(line.Trim()))
                    printAt = clock.Elapsed.TotalSeconds + 0.5;
                else
                    Console.WriteLine("commands: name TEXT, lobby TEXT, host, refresh, join N, activate, deactivate, buzz, leave, quit");
            }
            else if (inputEnded)
                break;
            Thread.Sleep(33);
            double now = clock.Elapsed.TotalSeconds;
            Frame((float)(now - last));
            last = now;
            if (now >= printAt)
            {
                Console.WriteLine(Screen());
                printAt = double.MaxValue;
            }
        }
        Console.WriteLine(Screen());
    }

    private static GameObject Make(string name, GameObject parent)
    {
        GameObject made = new GameObject(name);
        made.transform.SetParent(parent?.transform);
        return made;
    }

    private static void Set(object target, params object[] fields)
    {
        for (int i = 0; i < fields.Length; i += 2)
            target.GetType().GetField((string)fields[i], BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).SetValue(target, fields[i + 1]);
    }

    private static void Call(MonoBehaviour behaviour, string method)
    {
        MethodInfo found = behaviour.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        if (found != null)
            Safely(() => found.Invoke(behaviour, null));
    }

    // An exception out of a script is printed and the loop goes on, as in Unity.
    private static void Safely(Action action)
    {
        try
        {
            action();
        }
        catch (Exception e)
        {
            UnityEngine.Debug.Log(e is TargetInvocationException ? e.InnerException : e);
        }
    }

    private static void Remove(GameObject gone)
    {
        GameObject.all.Remove(gone);
        for (int i = 0; i < gone.transform.childCount; i++)
            Remove(gone.transform.GetChild(i).gameObject);
    }

    private static void Print(GameObject shown, string indent, StringBuilder screen)
    {
        if (!shown.activeSelf)
            return;
        screen.Append(indent + shown.name);
        string text = shown.GetComponent<TMP_Text>()?.text ?? shown.GetComponent<TMP_InputField>()?.text;
        if (text != null)
            screen.Append(" \"" + text + "\"");
        Button button = shown.GetComponent<Button>();
        if (button != null)
            screen.Append(button.interactable ? " [on]" : " [off]");
        screen.AppendLine();
        for (int i = 0; i < shown.transform.childCount; i++)
            Print(shown.transform.GetChild(i).gameObject, indent + "  ", screen);
    }

    private class LoopContext : SynchronizationContext
    {
        public List<Action> posted = new List<Action>();

        public override void Post(SendOrPostCallback callback, object state)
        {
            posted.Add(() => callback(state));
        }
    }
}
