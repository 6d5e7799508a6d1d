/*
 * Sits on the finish line of every map of a Gauntlet but the last. Each frame it checks the local
 * players' cars against the finish line's colliders; a car that enters is recorded as having
 * passed this portal and, unless a connecting road already carries it, is moved to the next map's
 * start facing along it at the speed it had. The records are static so the fall monitor can
 * respawn a car at the last portal it passed, and they are cleared before each load.
 */
using System.Collections.Generic;
using Game;
using Player;
using UnityEngine;

namespace SlipSkidGauntlet.Stitching
{
    /// <summary>
    /// Turns an old finish line into a link to the next map's start.
    /// </summary>
    public sealed class GauntletLinkPortal : MonoBehaviour
    {
        /// <summary>Where a car that enters is put: the next map's spawn.</summary>
        public Vector3 TargetPosition;
        public Quaternion TargetRotation = Quaternion.identity;
        public string NextMapName;
        /// <summary>
        /// Set when a connecting road joins the maps: the car is only recorded, never moved.
        /// </summary>
        public bool RecordOnly;

        /// <summary>The last portal each car passed.</summary>
        private static readonly Dictionary<SphereCarController, GauntletLinkPortal> LastPassed =
            new Dictionary<SphereCarController, GauntletLinkPortal>();

        /// <summary>Forgets every car's passage; called before each Gauntlet load.</summary>
        public static void ClearWarps() => LastPassed.Clear();

        /// <summary>
        /// The portal a car passed last, or null when it passed none since the load.
        /// </summary>
        internal static GauntletLinkPortal LastPassedBy(SphereCarController car) =>
            LastPassed.TryGetValue(car, out var portal) && portal != null ? portal : null;

        /// <summary>The cars of the players of type LOCAL_PLAYER.</summary>
        internal static IEnumerable<SphereCarController> LocalCars()
        {
            var players = PlayerManager.instance != null ? PlayerManager.instance.players : null;
            if (players == null) yield break;
            foreach (var p in players)
            {
                var car = p != null && p.type == PlayerData.PlayerType.LOCAL_PLAYER && p.playerNetworking != null
                    ? p.playerNetworking.carController : null;
                if (car != null && car.sphereRigidbody != null) yield return car;
            }
        }

        private void Update()
        {
            // A car already recorded for this portal is not taken again.
            var volumes = GetComponentsInChildren<Collider>();
            foreach (var car in LocalCars())
            {
                if (LastPassedBy(car) == this) continue;
                var pos = car.sphereRigidbody.position;
                bool inside = false;
                foreach (var col in volumes)
                {
                    inside |= col.bounds.Contains(pos);
                }
                if (!inside) continue;

                LastPassed[car] = this;
                if (RecordOnly)
                {
                    Plugin.Log.LogInfo($"[{PluginInfo.PLUGIN_NAME}] Link portal: car passed into the road to '{NextMapName}'.");
                    continue;
                }

                // The speed is kept, turned along the new heading.
                Vector3 heading = TargetRotation * Vector3.forward;
                float speed = car.sphereRigidbody.velocity.magnitude;
                car.Teleport(TargetPosition, TargetRotation, heading, heading * speed, Vector3.zero);
                Plugin.Log.LogInfo($"[{PluginInfo.PLUGIN_NAME}] Link portal: warped car to '{NextMapName}' at {TargetPosition}, {speed:F1} m/s.");
            }
        }
    }
}
