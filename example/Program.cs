/*
 * The game's part around the plug-in, as the game and its mod loader would play it: sets the
 * loader's paths from a game folder (first non-option argument, default ./game; BepInEx/config and
 * the plug-in's folder in BepInEx/plugins are made when missing), loads SlipSkidGauntlet.Plugin on
 * a persistent manager object, makes the game's managers (networking, game, scenes, four stock
 * levels, level select, one local player with a car, a main camera and a playing music source),
 * joins --join ADDRESS:PORT (printing the reason when the host drops it) or waits for the dev
 * command `host` (on --port N, default 7777), gives every connected peer a remote car, then runs
 * about 60 engine frames a second until Ctrl+C or --frames N. The tests load the plug-in and the
 * game through the same methods.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx;
using Game;
using Game.Levels;
using Menus;
using Player;
using SlipSkidGauntlet;
using Unity.Netcode;
using UnityEngine;
using Object = UnityEngine.Object;

/// <summary>
/// The game and the mod loader, as far as the plug-in needs them.
/// </summary>
public static class ExampleGame
{
    /// <summary>The stock levels the example's LevelManager holds.</summary>
    public static readonly string[] StockLevels = { "Mini", "Gold Circuit", "Canyon Run", "Harbour Loop" };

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
        var clock = Stopwatch.StartNew();
        for (long n = 0; !stop && n != frames; n++)
        {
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
    /// Makes the game's managers, the level select screen, the local player, the main camera and
    /// the music, and gives every other connected peer a remote car. Returns the NetworkManager.
    /// </summary>
    public static NetworkManager CreateGame()
    {
        var game = Persistent("GameManagers");
        var net = game.AddComponent<NetworkManager>();
        game.AddComponent<GameManager>();
        game.AddComponent<Game.SceneManager>();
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

        AddPlayer("Player", PlayerData.PlayerType.LOCAL_PLAYER, 0);
        var camera = Persistent("Main Camera").AddComponent<Camera>();
        camera.tag = "MainCamera";
        camera.transform.position = new Vector3(0f, 3f, -8f);
        var music = Persistent("Music").AddComponent<AudioSource>();
        music.clip = AudioClip.Create("Theme", 48000 * 30, 2, 48000, false);
        music.loop = true;
        music.Play();

        // A remote car per peer: on the host each client, on a client the host.
        ulong Peer(ulong id) => net.IsServer ? id : NetworkManager.ServerClientId;
        net.OnClientConnectedCallback += id =>
        {
            if (!net.IsServer || id != net.LocalClientId)
            {
                AddPlayer("Remote", PlayerData.PlayerType.NETWORK_PLAYER, Peer(id));
            }
        };
        net.OnClientDisconnectCallback += id =>
        {
            foreach (var p in players.players.Where(p => p.type == PlayerData.PlayerType.NETWORK_PLAYER && p.OwnerClientId == Peer(id)).ToList())
            {
                players.players.Remove(p);
                Object.Destroy(p.gameObject);
            }
        };
        return net;
    }

    /// <summary>A stock level asset whose scene is named after it.</summary>
    public static Level MakeLevel(string name)
    {
        var level = ScriptableObject.CreateInstance<Level>();
        level.name = name;
        level.sceneName = "Level_" + name.Replace(" ", "");
        return level;
    }

    /// <summary>
    /// Adds a player whose car has a physics sphere, a body and four named wheels, owned here when
    /// local.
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
        Part("Body", new Vector3(0f, 0.6f, 0f), new Vector3(1.8f, 0.8f, 4f));
        foreach (var (wheel, x, z) in new[] { ("WheelFL", -0.8f, 1.3f), ("WheelFR", 0.8f, 1.3f), ("WheelBL", -0.8f, -1.3f), ("WheelBR", 0.8f, -1.3f) })
        {
            Part(wheel, new Vector3(x, 0.35f, z), new Vector3(0.3f, 0.7f, 0.7f));
        }
        root.transform.position = new Vector3(players.players.Count * 4f, 0f, 0f);
        players.players.Add(data);
        return data;

        void Part(string part, Vector3 at, Vector3 size)
        {
            var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
            go.name = part;
            go.transform.SetParent(car.car);
            go.transform.localPosition = at;
            go.transform.localScale = size;
        }
    }

    private static GameObject Persistent(string name)
    {
        var go = new GameObject(name);
        Object.DontDestroyOnLoad(go);
        return go;
    }
}
