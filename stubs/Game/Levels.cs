/*
 * Stand-in for the racing game's level data (namespace Game.Levels): Level assets, the
 * LevelManager that lists them, and the LevelDefinition found in a loaded level scene with its
 * start line, finish line, checkpoints, score zones, speed cameras and player spawner.
 */
using System.Collections.Generic;
using Obstacles;
using UnityEngine;
using World;

namespace Game.Levels
{
    /// <summary>A stock level: its name (the asset name), scene and look.</summary>
    public class Level : ScriptableObject
    {
        /// <summary>Tile count for one road surface.</summary>
        public struct SurfaceCount
        {
        }

        /// <summary>Scene loaded for this level.</summary>
        public string sceneName;
        /// <summary>Difficulty rating.</summary>
        public int difficulty;
        /// <summary>Tile counts per surface.</summary>
        public List<SurfaceCount> surfaceTileCount = new List<SurfaceCount>();
        /// <summary>Large preview on the level select screen.</summary>
        public Texture2D previewImage;
        /// <summary>Small card image.</summary>
        public Texture2D thumbnailImage;
        /// <summary>The level's biome.</summary>
        public LevelEnvironmentBiome biomeSurface;
    }

    /// <summary>A level's environment look.</summary>
    public class LevelEnvironmentBiome : ScriptableObject
    {
    }

    /// <summary>Lists the stock levels and holds the loaded level's definition.</summary>
    public class LevelManager : MonoBehaviour
    {
        /// <summary>The live manager, set in Awake.</summary>
        public static LevelManager instance;
        /// <summary>Every stock level.</summary>
        public Level[] levels;
        /// <summary>The level behind the Random card.</summary>
        public Level randomLevel;
        /// <summary>The loaded level's definition, set by <see cref="InitLevel"/>.</summary>
        public LevelDefinition levelDefinition;

        private void Awake() => instance = this;

        /// <summary>Finds the loaded level's definition and stores it.</summary>
        public static void InitLevel() => instance.levelDefinition = FindObjectOfType<LevelDefinition>();
    }

    /// <summary>The contents of a loaded level scene.</summary>
    public class LevelDefinition : MonoBehaviour
    {
        /// <summary>Road tiles.</summary>
        public List<LevelTileObject> tiles = new List<LevelTileObject>();
        /// <summary>Checkpoints in race order.</summary>
        public List<CheckPoint> checkpoints = new List<CheckPoint>();
        /// <summary>Score zones.</summary>
        public List<ScorePointZone> scorePointZones = new List<ScorePointZone>();
        /// <summary>Speed cameras.</summary>
        public List<SpeedCamera> speedCameras = new List<SpeedCamera>();
        /// <summary>Obstacles placed in the scene.</summary>
        public List<Obstacle> inSceneObstacles = new List<Obstacle>();
        /// <summary>Where the race starts.</summary>
        public StartLine startLine;
        /// <summary>Where the race ends.</summary>
        public FinishLine finishLine;
        /// <summary>Platform shown after the race.</summary>
        public Transform endGamePlatform;
        /// <summary>Parent of the scenery.</summary>
        public GameObject environmentVisualsHolder;
        /// <summary>The level's lights.</summary>
        public Transform levelLighting;
        /// <summary>Fog plane under the level.</summary>
        public Transform fogPlane;

        /// <summary>Adds a score zone.</summary>
        public void RegisterScorePointZone(ScorePointZone zone) => scorePointZones.Add(zone);

        /// <summary>Adds a speed camera.</summary>
        public void RegisterSpeedCamera(SpeedCamera speedCamera) => speedCameras.Add(speedCamera);
    }

    /// <summary>The start line.</summary>
    public class StartLine : MonoBehaviour
    {
        /// <summary>The countdown display.</summary>
        public GameObject countDownObject;
    }

    /// <summary>The finish line.</summary>
    public class FinishLine : MonoBehaviour
    {
        /// <summary>Optional marker whose height is the road's at the line.</summary>
        public Transform startLineRootOffset;
    }

    /// <summary>A checkpoint.</summary>
    public class CheckPoint : MonoBehaviour
    {
        /// <summary>Position in race order.</summary>
        public int index;
    }

    /// <summary>A zone that gives points.</summary>
    public class ScorePointZone : MonoBehaviour
    {
    }

    /// <summary>A speed camera.</summary>
    public class SpeedCamera : MonoBehaviour
    {
    }

    /// <summary>Places players at spawn points.</summary>
    public class RandomPositionPlayerSpawner : MonoBehaviour
    {
        /// <summary>The spawn points.</summary>
        public List<Transform> spawnPoints = new List<Transform>();

        /// <summary>Number of spawn points.</summary>
        public int SpawnCount => spawnPoints.Count;

        /// <summary>The time-trial spawn point: the first one, or null.</summary>
        public Transform GetSpawnPointTimeTrial() => spawnPoints.Count > 0 ? spawnPoints[0] : null;
    }
}
