/*
 * Drives the quiz game end to end through the scene by typing commands, advancing frames in 0.1
 * second steps and calling non-public RPC methods by reflection. Each test checks the result in
 * three places: rows and visibility in the scene, lines written to the console, and the JSON
 * services file named by SERVICES_FILE. That file is parsed fresh on every check, so deleting it
 * partway through a test simulates the lobby and relay backend vanishing. Most tests start from
 * Host, which signs in as Ann and creates and hosts the lobby "Quiz".
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using TMPro;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class JobTests
{
    /// <summary>
    /// The last screen line the tests expect while buzzers are shut; activate changes it to "Top y
    /// 0, saturation 0".
    /// </summary>
    private const string Closed = "Top y -30, saturation -90";
    /// <summary>
    /// A fresh random path for each test instance, since xUnit builds a new instance per test, so
    /// lobbies and join codes never carry over between tests.
    /// </summary>
    private readonly string services = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json");
    private readonly StringWriter output = new StringWriter();

    /// <summary>
    /// Console.SetOut is process-wide, so from here on console text lands in output, where tests
    /// look for "shakes", "sound" and "lobby not found".
    /// </summary>
    public JobTests()
    {
        Environment.SetEnvironmentVariable("SERVICES_FILE", services);
        Console.SetOut(output);
    }

    [Fact]
    public void StartSignsInListsLobbiesAndEnablesHostAndRefresh()
    {
        Host();
        Scene.Build();
        Scene.Frame(0.1f);
        Assert.False(Scene.Find("Host").GetComponent<Button>().interactable);
        Run(0.5f);
        Assert.True(Scene.Find("Host").GetComponent<Button>().interactable && Scene.Find("Refresh").GetComponent<Button>().interactable);
        Assert.Equal(new[] { "Quiz" }, Rows("Lobbies"));
    }

    [Fact]
    public void HostingCreatesTheLobbyAndStartsTheGame()
    {
        Host();
        Assert.False(Shown("Menu") || Shown("Lobbies"));
        Assert.Equal(new[] { "Ann" }, Rows("Tab"));
        JsonElement lobby = Lobbies().Single();
        Assert.Equal("Quiz", lobby.GetProperty("Name").GetString());
        string joinCode = lobby.GetProperty("Data").GetProperty("JoinCode").GetProperty("Value").GetString();
        Assert.True(Services().GetProperty("JoinCodes").TryGetProperty(joinCode, out _));
    }

    [Fact]
    public void LobbyListIsReplacedByRefreshAndByItselfOutsideALobby()
    {
        Host();
        Open();
        GameObject row = Row();
        Scene.Command("refresh");
        Run(0.5f);
        Assert.NotSame(row, row = Row());
        Run(10);
        Assert.NotSame(row, row = Row());
        Scene.Command("join 1");
        Run(11);
        Assert.Same(row, Row());
        Scene.Command("leave");
        Run(11);
        Assert.NotSame(row, Row());
        Assert.Equal(new[] { "Quiz" }, Rows("Lobbies"));
    }

    [Fact]
    public void JoiningAListedLobbyStartsTheClient()
    {
        Host();
        Open("name Bob", "join 1");
        Assert.Equal(new[] { "Bob" }, Rows("Tab"));
        Assert.Equal(2, Lobbies().Single().GetProperty("Players").GetArrayLength());

        Scene.Command("leave");
        Run(0.5f);
        Scene.Command("join 1");
        Run(0.5f);
        Scene.Command("buzz");
        Assert.Single(output.ToString().Split('\n'), line => line.Contains("shakes"));
    }

    [Fact]
    public void HeldLobbyGetsHeartbeatsAndIsPolled()
    {
        Host();
        DateTime created = LastUpdated();
        Run(19);
        Assert.Equal(created, LastUpdated());
        Run(1.5f);
        Assert.True(LastUpdated() > created);
        File.Delete(services);
        Run(2.5f);
        Assert.Contains("lobby not found", output.ToString());
    }

    [Fact]
    public void HostKeysOpenAndCloseTheBuzzers()
    {
        Host();
        Assert.Equal(Closed, Buzzer());
        Scene.Command("activate");
        Assert.Equal("Top y 0, saturation 0", Buzzer());
        Scene.Command("deactivate");
        Assert.Equal(Closed, Buzzer());
    }

    [Fact]
    public void EarlyBuzzIsPunishedWithACountdown()
    {
        Host();
        Open("name Bob", "join 1");
        Scene.Command("buzz");
        Assert.Contains("shakes", output.ToString());
        Assert.Contains("sound", output.ToString());
        Assert.Equal("2", Scene.Find("Timer").GetComponent<TMP_Text>().text);
        Run(1);
        Scene.Command("buzz");
        Assert.Equal("1", Scene.Find("Timer").GetComponent<TMP_Text>().text);
        Rpc("BuzzerClientRPC", true);
        Run(1.5f);
        Assert.False(Shown("Timer"));
        Scene.Command("buzz");
        Run(0.2f);
        Assert.True(Shown("Geschafft"));
    }

    [Fact]
    public void FirstBuzzWinsEveryRound()
    {
        Host();
        Scene.Command("activate");
        Rpc("AskBuzzerRPC", 2ul, From(2));
        Assert.Equal(Closed, Buzzer());
        Scene.Command("activate");
        Rpc("AskBuzzerRPC", 3ul, From(3));
        Assert.Equal(Closed, Buzzer());

        Open("name Bob", "join 1");
        Rpc("BuzzerClientRPC", true);
        Scene.Command("buzz");
        Run(0.2f);
        Assert.True(Shown("Geschafft"));
        Assert.Equal(Closed, Buzzer());
        Rpc("BuzzerClientRPC", true);
        Rpc("BuzzerClientRPC", false);
        Assert.False(Shown("Geschafft"));

        Open("name Bob", "join 1");
        // Requests from clients 2 and then 1 in the same round leave Geschafft hidden on this
        // side.
        Rpc("BuzzerClientRPC", true);
        Rpc("AskBuzzerRPC", 2ul, From(2));
        Rpc("AskBuzzerRPC", 1ul, From(1));
        Run(0.2f);
        Assert.False(Shown("Geschafft"));
    }

    [Fact]
    public void NewcomerGetsEveryNameAndOthersOneRow()
    {
        Host();
        Rpc("LoginServerRPC", (FixedString32Bytes)"Bob", 1ul, From(1));
        Assert.Equal(new[] { "Ann", "Bob" }, Rows("Tab"));

        Open("name Cid", "join 1");
        Run(1);
        Assert.Equal(new[] { "Cid" }, Rows("Tab"));
        // The private activePlayers list is changed by reflection to mimic a name arriving from
        // the server; within 0.2 seconds the tab adds the matching row after Cid.
        Player player = Scene.Find("Player").GetComponent<Player>();
        ((List<Player.PlayerData>)typeof(Player).GetField("activePlayers", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(player)).Add(new Player.PlayerData { pName = "Ann" });
        Run(0.2f);
        Assert.Equal(new[] { "Cid", "Ann" }, Rows("Tab"));
    }

    [Fact]
    public void LeavingPlayerIsDroppedFromTheTab()
    {
        // Disconnecting client 1 drops only its row, and after rehosting it drops Cid but keeps
        // Bob, who logged in as client 2.
        Host();
        Rpc("LoginServerRPC", (FixedString32Bytes)"Bob", 1ul, From(1));
        NetworkManager.Singleton.DisconnectClient(1, "left");
        Run(0.1f);
        Assert.Equal(new[] { "Ann" }, Rows("Tab"));

        Rpc("LoginServerRPC", (FixedString32Bytes)"Bob", 1ul, From(1));
        Scene.Command("leave");
        Run(0.5f);
        Scene.Command("host");
        Run(0.5f);
        Rpc("LoginServerRPC", (FixedString32Bytes)"Cid", 1ul, From(1));
        Rpc("LoginServerRPC", (FixedString32Bytes)"Bob", 2ul, From(2));
        NetworkManager.Singleton.DisconnectClient(1, "left");
        Run(0.1f);
        Assert.Equal(new[] { "Ann", "Bob" }, Rows("Tab"));
    }

    [Fact]
    public void DisconnectBringsTheMenuBack()
    {
        Host();
        // Disconnecting client 2 leaves Bob's row in place; only the disconnect of client 1 clears
        // the tab.
        Open("name Bob", "join 1");
        NetworkManager.Singleton.DisconnectClient(2, "left");
        Run(0.1f);
        Assert.Equal(new[] { "Bob" }, Rows("Tab"));
        NetworkManager.Singleton.DisconnectClient(1, "dropped by the host");
        Run(0.1f);
        Assert.Empty(Rows("Tab"));

        Open("name Ann", "lobby Quiz", "host", "leave");
        Assert.True(Shown("Menu") && Shown("Lobbies"));
        Assert.Empty(Rows("Tab"));
        Assert.Single(Lobbies());
    }

    [Fact]
    public void FailedLobbyOrRelayStartsNoClient()
    {
        // The lobby command without a name creates no lobby, yet hosting still shows Ann's row.
        Open("name Ann", "lobby", "host");
        Assert.Equal(new[] { "Ann" }, Rows("Tab"));
        Assert.Empty(Lobbies());

        Open("name Ann", "lobby Solo");
        // Setting the private maxPlayers to 1 makes the lobby full, so Bob's join must start no
        // client.
        typeof(lobby).GetField("maxPlayers", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(Scene.Find("Lobby").GetComponent<lobby>(), 1);
        Scene.Command("host");
        Run(0.5f);
        Open("name Bob", "join 1");
        Assert.Empty(Rows("Tab"));
        File.Delete(services);
        Scene.Command("join 1");
        Run(0.5f);
        Assert.Empty(Rows("Tab"));
        Scene.Find("Lobby").GetComponent<lobby>().JoinRelay("NOCODE");
        Run(0.5f);
        Assert.Empty(Rows("Tab"));
    }

    private static void Run(float seconds)
    {
        // Each frame advances 0.1 seconds, so Run(1) gives about ten frames; the float sum means
        // the frame count at the boundary is approximate.
        for (float time = 0; time < seconds; time += 0.1f)
            Scene.Frame(0.1f);
    }

    private static void Host()
    {
        Open("name Ann", "lobby Quiz", "host");
    }

    /// <summary>
    /// The scene is rebuilt and given half a second to settle, and each command also gets half a
    /// second, so sign-in and lobby calls finish before the next step.
    /// </summary>
    private static void Open(params string[] commands)
    {
        Scene.Build();
        Run(0.5f);
        foreach (string command in commands)
        {
            Scene.Command(command);
            Run(0.5f);
        }
    }

    private static string[] Rows(string parent)
    {
        // Each row is a child of the parent, and its text sits on the row's first child; an empty
        // parent gives an empty array.
        Transform rows = Scene.Find(parent).transform;
        return Enumerable.Range(0, rows.childCount).Select(i => rows.GetChild(i).GetChild(0).GetComponent<TMP_Text>().text).ToArray();
    }

    private static bool Shown(string name)
    {
        return Scene.Find(name).activeInHierarchy;
    }

    private static GameObject Row()
    {
        return Scene.Find("Lobbies").transform.GetChild(0).gameObject;
    }

    private static string Buzzer()
    {
        // Only the last screen line is returned, which is where the buzzer state is shown.
        return Scene.Screen().Split('\n').Last();
    }

    private static void Rpc(string method, params object[] arguments)
    {
        // Arguments must match the parameter types exactly, so tests pass 2ul rather than 2, or
        // reflection rejects the call.
        typeof(Player).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(Scene.Find("Player").GetComponent<Player>(), arguments);
    }

    private static RpcParams From(ulong sender)
    {
        // Only SenderClientId is filled, which is what tells the handlers which client sent the
        // request.
        return new RpcParams { Receive = new RpcReceiveParams { SenderClientId = sender } };
    }

    private JsonElement Services()
    {
        return JsonDocument.Parse(File.ReadAllText(services)).RootElement;
    }

    private JsonElement[] Lobbies()
    {
        return Services().GetProperty("Lobbies").EnumerateArray().ToArray();
    }

    private DateTime LastUpdated()
    {
        // Single throws unless the file holds exactly one lobby, so this also checks that no extra
        // lobby was created.
        return Lobbies().Single().GetProperty("LastUpdated").GetDateTime();
    }
}
