/*
 * The game's stock levels, made in code as each level's scene loads (the game's scene files can't
 * be had here). Each is a plain straight road of 20 m road tiles on the RoadCombined layer, starting
 * at the level's origin and running along its forward: a LevelDefinition with its start line, its
 * finish line (with a trigger box) at the road's end, the tiles, a player spawner with a spawn point
 * 5 m past the start, a checkpoint between each two tiles, a floor kill zone and a fog plane. The
 * levels differ in length, heading and height. As the game does, a level loaded as a race's level
 * (a single load, not an additive one) puts the local car at its spawner's time-trial spawn point,
 * facing along it, at rest.
 */
using System;
using System.Linq;
using Game;
using Game.Levels;
using Player;
using UnityEngine;
using UnityEngine.SceneManagement;
using World;

public static partial class ExampleGame
{
    /// <summary>Each stock level's road, in StockLevels order: tile count, heading and height.</summary>
    private static readonly (int Tiles, float Yaw, float Height)[] Roads = { (4, 0f, 0f), (6, 90f, 5f), (5, 180f, -8f), (3, 270f, 2f) };

    /// <summary>
    /// Fills a stock level's scene as it loads (sceneLoaded handler) and, on a single load, puts the
    /// local car at its spawn; other scenes stay as they are.
    /// </summary>
    private static void FillLevel(Scene scene, LoadSceneMode mode)
    {
        int i = Array.FindIndex(StockLevels, name => SceneName(name) == scene.name);
        if (i < 0) return;

        var root = new GameObject(StockLevels[i]);
        var def = root.AddComponent<LevelDefinition>();
        float end = 20f * Roads[i].Tiles - 10f;
        def.startLine = Add("Start", 0f, 0f, 0f).AddComponent<StartLine>();
        def.finishLine = Add("Finish", 0f, 0f, end).AddComponent<FinishLine>();
        var trigger = def.finishLine.gameObject.AddComponent<BoxCollider>();
        trigger.center = new Vector3(0f, 2f, 0f);
        trigger.size = new Vector3(14f, 6f, 2f);
        trigger.isTrigger = true;
        for (int t = 0; t < Roads[i].Tiles; t++)
        {
            var tile = Add("Tile", 0f, -0.5f, 20f * t, GameObject.CreatePrimitive(PrimitiveType.Cube));
            tile.transform.localScale = new Vector3(14f, 1f, 20f);
            tile.layer = LayerMask.NameToLayer("RoadCombined");
            def.tiles.Add(tile.AddComponent<LevelTileObject>());
            if (t > 0)
            {
                var checkpoint = Add("CheckPoint", 0f, 0f, 20f * t - 10f).AddComponent<CheckPoint>();
                checkpoint.index = t - 1;
                def.checkpoints.Add(checkpoint);
            }
        }
        var spawner = Add("Spawner", 0f, 0f, 0f).AddComponent<RandomPositionPlayerSpawner>();
        spawner.spawnPoints.Add(Add("Spawn", 0f, 0.5f, 5f).transform);
        Add("Floor", 0f, -30f, 0f).AddComponent<KillZone>();
        def.fogPlane = Add("Fog", 0f, -10f, 0f).transform;
        root.transform.SetPositionAndRotation(new Vector3(0f, Roads[i].Height, 0f), Quaternion.Euler(0f, Roads[i].Yaw, 0f));

        // Segments loaded additively for a run place nobody.
        if (mode != LoadSceneMode.Single) return;
        var spawn = spawner.GetSpawnPointTimeTrial();
        foreach (var player in PlayerManager.instance.players.Where(p => p.type == PlayerData.PlayerType.LOCAL_PLAYER))
        {
            player.playerNetworking.carController.Teleport(spawn.position, spawn.rotation, spawn.forward, Vector3.zero, Vector3.zero);
        }

        GameObject Add(string name, float x, float y, float z, GameObject go = null)
        {
            go ??= new GameObject();
            go.name = name;
            go.transform.SetParent(root.transform);
            go.transform.localPosition = new Vector3(x, y, z);
            return go;
        }
    }
}
