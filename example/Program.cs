/*
 * The game's part around the plug-in, as the game and its mod loader would play it: sets the
 * loader's paths from a game folder (first non-option argument, default ./game; BepInEx/config and
 * the plug-in's folder in BepInEx/plugins are made when missing), loads SlipSkidGauntlet.Plugin on
 * a persistent manager object, makes the game's managers (networking, game with a 180 s racing
 * timer, scenes, four stock levels filled as their scenes load (Levels.cs), level select, a
 * keyboard and a mouse, one local player with a car and a lobby row, a main camera and a playing
 * music source), joins --join ADDRESS:PORT (printing the reason when the host drops it) or waits
 * for the dev command `host` (on --port N, default 7777), gives every other connected player a
 * remote car and a lobby row, then runs about 60 engine frames a second until Ctrl+C or --frames N,
 * applying the lines typed into the console at the start of each frame (Input.cs). The tests load
 * the plug-in and the game through the same methods.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx;
using Game;
using Game.Levels;
using Menus;
using Menus.UI;
using Player;
using SlipSkidGauntlet;
using UI.UnlockableContentGrid;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using Object = UnityEngine.Object;

/// <summary>
/// The game and the mod loader, as far as the plug-in needs them.
/// </summary>
public static partial class ExampleGame
{
    /// <summary>The stock levels the example's LevelManager holds.</summary>
    public static readonly string[] StockLevels = { "Mini", "Gold Circuit", "Canyon Run", "Harbour Loop" };

    /// <summary>The shader of the game's car paint.</summary>
    private const string CarShader = "Game/Car";

    public static void Main(string[] args)
    {
        string folder = "./game", join = null;
        ushort port = 7777;
        long frames = -1;
        for (int i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--port": port = ushort.Parse(args[++i]); break;
                case "--join": join = args[++i]; break;
                case "--frames": frames = long.Parse(args[++i]); break;
                default: folder = args[i]; break;
            }
        }

        LoadPlugin(folder);
        var net = CreateGame();
        net.Port = port;
        if (join != null)
        {
            net.ConnectAddress = join.Substring(0, join.LastIndexOf(':'));
            net.Port = ushort.Parse(join.Substring(join.LastIndexOf(':') + 1));
            Console.WriteLine(net.StartClient() ? $"Joining {join}" : $"Could not reach {join}");
            net.OnClientDisconnectCallback += _ => Console.WriteLine($"Disconnected by the host: {net.DisconnectReason}");
        }

        bool stop = false;
        Console.CancelKeyPress += (_, e) =>
        {
            e.Cancel = true;
            stop = true;
        };
        var typed = new ConcurrentQueue<string>();
        new Thread(() =>
        {
            for (string line; (line = Console.ReadLine()) != null;) typed.Enqueue(line);
        }) { IsBackground = true }.Start();
        var clock = Stopwatch.StartNew();
        for (long n = 0; !stop && n != frames; n++)
        {
            while (typed.TryDequeue(out var line)) Press(line);
            EngineLoop.Frame();
            long wait = (n + 1) * 1000 / 60 - clock.ElapsedMilliseconds;
            if (wait > 0) Thread.Sleep((int)wait);
        }
        net.Shutdown();
    }

    /// <summary>
    /// Sets the loader's paths from the game folder and loads the plug-in on the loader's persistent
    /// manager object.
    /// </summary>
    public static Plugin LoadPlugin(string folder)
    {
        Paths.PluginPath = Directory.CreateDirectory(Path.Combine(folder, "BepInEx", "plugins")).FullName;
        Paths.ConfigPath = Directory.CreateDirectory(Path.Combine(folder, "BepInEx", "config")).FullName;
        Directory.CreateDirectory(Path.Combine(Paths.PluginPath, PluginInfo.PLUGIN_NAME));
        return Persistent("BepInEx_Manager").AddComponent<Plugin>();
    }

    /// <summary>
    /// Makes the game's managers, the stock levels, the level select screen, the keyboard and the
    /// mouse, the local player, the main camera and the music, and gives every other connected
    /// player a remote car. Returns the NetworkManager.
    /// </summary>
    public static NetworkManager CreateGame()
    {
        var game = Persistent("GameManagers");
        var net = game.AddComponent<NetworkManager>();
        game.AddComponent<GameManager>().networkVariables.SetRules(new GameRules { racingTimerSec = 180 });
        game.AddComponent<Game.SceneManager>();
        UnityEngine.SceneManagement.SceneManager.sceneLoaded -= FillLevel;
        UnityEngine.SceneManagement.SceneManager.sceneLoaded += FillLevel;
        var levels = game.AddComponent<LevelManager>();
        levels.levels = StockLevels.Select(MakeLevel).ToArray();
        levels.randomLevel = MakeLevel("Random");
        var players = game.AddComponent<PlayerManager>();

        // The level select screen: Game.SceneManager.GoToLevelSelect builds it.
        var levelSelect = Persistent("LevelSelect").AddComponent<LevelSelect>();
        levelSelect.levelSelectElementPrefab = new GameObject("LevelCard").AddComponent<LevelSelectElement>();
        levelSelect.levelSelectElementPrefab.transform.SetParent(levelSelect.transform);
        levelSelect.levelElementContainer = new GameObject("LevelCards").transform;
        levelSelect.levelElementContainer.SetParent(levelSelect.transform);
        levelSelect.mainLevelTitleLabel = levelSelect.gameObject.AddComponent<Menus.UI.TextLabel>();
        levelSelect.isLockedLevelLabel = levelSelect.gameObject.AddComponent<Menus.UI.TextLabel>();
        levelSelect.meshLevelPreviewImage = levelSelect.gameObject.AddComponent<Menus.UI.ImageGraphic>();
        levelSelect.levelSelectUpdateSfxCollection = ScriptableObject.CreateInstance<Sounds.SfxCollection>();

        Keyboard.current = new Keyboard();
        Mouse.current = new Mouse();
        AddPlayer("Player", PlayerData.PlayerType.LOCAL_PLAYER, 0).device = Keyboard.current;
        var camera = Persistent("Main Camera").AddComponent<Camera>();
        camera.tag = "MainCamera";
        camera.transform.position = new Vector3(0f, 3f, -8f);
        var music = Persistent("Music").AddComponent<AudioSource>();
        music.clip = AudioClip.Create("Theme", 48000 * 30, 2, 48000, false);
        music.loop = true;
        music.Play();

        // A remote car per other player, owned by its client id: the host hears of each client, a
        // client of the host and the other clients. A client that loses the host loses them all.
        void Join(ulong id) => AddPlayer("Remote", PlayerData.PlayerType.NETWORK_PLAYER, id);
        void Leave(ulong id)
        {
            foreach (var p in players.players.Where(p => p.type == PlayerData.PlayerType.NETWORK_PLAYER && (p.OwnerClientId == id || id == net.LocalClientId)).ToList())
            {
                players.players.Remove(p);
                Object.Destroy(p.gameObject);
            }
        }
        net.OnClientConnectedCallback += id =>
        {
            if (net.IsServer && id != net.LocalClientId) Join(id);
        };
        net.OnConnectionEvent += (_, e) =>
        {
            if (e.EventType == ConnectionEvent.PeerConnected) Join(e.ClientId);
            else Leave(e.ClientId);
        };
        net.OnClientDisconnectCallback += Leave;
        return net;
    }

    /// <summary>A stock level asset whose scene is named after it.</summary>
    public static Level MakeLevel(string name)
    {
        var level = ScriptableObject.CreateInstance<Level>();
        level.name = name;
        level.sceneName = SceneName(name);
        return level;
    }

    /// <summary>The scene of the stock level of that name.</summary>
    private static string SceneName(string level) => "Level_" + level.Replace(" ", "");

    /// <summary>
    /// Adds a player whose car has a physics sphere, a body and four named wheels painted with the
    /// game's car material, owned here when local, and its lobby row: a preview car body under a
    /// parent, with the same paint, and a customisation selector.
    /// </summary>
    public static PlayerData AddPlayer(string name, PlayerData.PlayerType type, ulong owner)
    {
        var players = PlayerManager.instance;
        var root = new GameObject($"{name} {owner}");
        root.transform.SetParent(players.transform);
        var data = root.AddComponent<PlayerData>();
        data.type = type;
        data.DisplayNameRaw = root.name;
        data.OwnerClientId = owner;
        data.playerNetworking = root.AddComponent<PlayerNetworking>();
        data.playerNetworking.OwnerClientId = owner;
        data.IsOwner = data.playerNetworking.IsOwner = type == PlayerData.PlayerType.LOCAL_PLAYER;
        var car = data.playerNetworking.carController = root.AddComponent<SphereCarController>();
        car.sphereRigidbody = new GameObject("Sphere").AddComponent<Rigidbody>();
        car.sphereRigidbody.transform.SetParent(root.transform);
        car.car = new GameObject("Car").transform;
        car.car.SetParent(root.transform);
        var paint = new Material(Shader.Find(CarShader)) { name = "CarPaint" };
        Part("Body", new Vector3(0f, 0.6f, 0f), new Vector3(1.8f, 0.8f, 4f), car.car);
        foreach (var (wheel, x, z) in new[] { ("WheelFL", -0.8f, 1.3f), ("WheelFR", 0.8f, 1.3f), ("WheelBL", -0.8f, -1.3f), ("WheelBR", 0.8f, -1.3f) })
        {
            Part(wheel, new Vector3(x, 0.35f, z), new Vector3(0.3f, 0.7f, 0.7f), car.car);
        }
        root.transform.position = new Vector3(players.players.Count * 4f, 0f, 0f);

        var row = new GameObject("Lobby " + root.name).AddComponent<PlayerInLobby>();
        row.transform.SetParent(root.transform, false);
        row.SetPlayer(data);
        var preview = new GameObject("Preview").transform;
        preview.SetParent(row.transform, false);
        row.carBody = Part("CarBody", new Vector3(0f, 0.6f, 0f), new Vector3(1.8f, 0.8f, 4f), preview);
        row.carRenderer = row.carBody.GetComponent<Renderer>();
        row.customizationSelector = row.gameObject.AddComponent<UnlockablePlayerCustomizationSelector>();
        row.customizationSelector.rootContainer = new GameObject("Customization");
        row.customizationSelector.rootContainer.transform.SetParent(row.transform, false);
        players.players.Add(data);
        return data;

        GameObject Part(string part, Vector3 at, Vector3 size, Transform parent)
        {
            var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
            go.name = part;
            go.transform.SetParent(parent);
            go.transform.localPosition = at;
            go.transform.localScale = size;
            go.GetComponent<Renderer>().sharedMaterial = paint;
            return go;
        }
    }

    private static GameObject Persistent(string name)
    {
        var go = new GameObject(name);
        Object.DontDestroyOnLoad(go);
        return go;
    }
}
