/*
 * Stand-in for the racing game's level pieces and audio (namespaces World, Obstacles, Sounds and
 * Sounds.SplitScreenAudio): road tiles, kill zones, gravity planes, obstacles, the music manager
 * and the split-screen audio helpers. Bodies do the least: nothing is drawn or played.
 */
using System;
using Sounds;
using UnityEngine;
using UnityEngine.Audio;

namespace World
{
    /// <summary>A road tile.</summary>
    public class LevelTileObject : MonoBehaviour
    {
        /// <summary>The tile's unique id.</summary>
        public Guid id = Guid.NewGuid();
        /// <summary>The tile's own mesh, for when static batching is undone.</summary>
        public Mesh nonBatchedMesh;
    }

    /// <summary>A zone that kills cars entering it.</summary>
    public class KillZone : MonoBehaviour
    {
        /// <summary>The object the zone belongs to; null for a floor zone.</summary>
        public GameObject parent;

        /// <summary>Switches the zone off.</summary>
        public void Deactivate() => enabled = false;
    }

    /// <summary>An endless ground plane that pulls cars down.</summary>
    public class GravityShapeInfinitePlane : MonoBehaviour
    {
    }

    /// <summary>Tracks gravity shapes; the stand-in keeps none.</summary>
    public static class GravityShapesManager
    {
        /// <summary>Removes a shape.</summary>
        public static void Unregister(GravityShapeInfinitePlane shape)
        {
        }
    }
}

namespace Obstacles
{
    /// <summary>An obstacle.</summary>
    public class Obstacle : MonoBehaviour
    {
    }

    /// <summary>Sets up a level's obstacles.</summary>
    public static class ObstacleManager
    {
        /// <summary>Prepares the loaded level's obstacles.</summary>
        public static void InitLevel()
        {
        }
    }

    /// <summary>Lets players place obstacles in a level.</summary>
    public class ObstacleLevelDefinition : MonoBehaviour
    {
        /// <summary>True while players may place obstacles.</summary>
        public bool placementMode = true;

        /// <summary>Ends placement.</summary>
        public void DisableObstaclePlacementMode() => placementMode = false;
    }
}

namespace Sounds
{
    /// <summary>A set of sound effects.</summary>
    public class SfxCollection : ScriptableObject
    {
    }

    /// <summary>Plays the music tracks.</summary>
    public static class MusicManager
    {
        /// <summary>Stops the current track.</summary>
        public static void StopTrack(float fadeOutTime, bool immediate, float delay)
        {
        }
    }
}

namespace Sounds.SplitScreenAudio
{
    /// <summary>Plays sounds for every split-screen player.</summary>
    public static class SplitScreenAudioManager
    {
        /// <summary>Number of PlayStaticClip calls.</summary>
        public static int StaticClipsPlayed;

        /// <summary>Plays one clip of the collection; the stand-in counts the call.</summary>
        public static void PlayStaticClip(SfxCollection collection, float delay) => StaticClipsPlayed++;
    }

    /// <summary>Plays ambiance and music.</summary>
    public class SplitScreenAudioAmbiancePlayer : MonoBehaviour
    {
        /// <summary>The mixer group the music volume setting controls.</summary>
        public AudioMixerGroup musicPlayerControlledMixerGroup;
    }
}
