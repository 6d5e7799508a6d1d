/*
 * Stands in for the floor kill zones that the stitcher switches off. Each frame it checks the
 * local players' cars against the road bounds of every segment of the run: a car over no segment,
 * or well below the road of the segment it is over, has fallen and is put back with no speed at
 * the target of the last link portal it passed, or else where the monitor first saw it.
 */
using System.Collections.Generic;
using Player;
using UnityEngine;

namespace SlipSkidGauntlet.Stitching
{
    /// <summary>
    /// Respawns local cars that fall off a stitched run.
    /// </summary>
    public sealed class GauntletFallDeathMonitor : MonoBehaviour
    {
        /// <summary>The road bounds of one part of the run.</summary>
        public sealed class SegmentBoundsInfo
        {
            public string Name;
            public Bounds RoadBounds;
        }

        /// <summary>How far past a segment's edge a car still counts as over it.</summary>
        private const float EdgeMargin = 5f;
        /// <summary>How far below a segment's road a car has fallen.</summary>
        private const float DropMargin = 10f;

        private readonly List<SegmentBoundsInfo> _segments = new List<SegmentBoundsInfo>();
        private readonly Dictionary<SphereCarController, (Vector3 pos, Quaternion rot)> _firstSeen =
            new Dictionary<SphereCarController, (Vector3, Quaternion)>();

        /// <summary>Sets the parts of the run, in order.</summary>
        public void SetSegments(List<SegmentBoundsInfo> segments)
        {
            _segments.Clear();
            _segments.AddRange(segments);
        }

        private void Update()
        {
            if (_segments.Count == 0) return;
            foreach (var car in GauntletLinkPortal.LocalCars())
            {
                var pos = car.sphereRigidbody.position;
                if (!_firstSeen.ContainsKey(car))
                {
                    _firstSeen[car] = (pos, car.car != null ? car.car.rotation : Quaternion.identity);
                }

                string over = null;
                bool onRoad = false;
                foreach (var seg in _segments)
                {
                    var b = seg.RoadBounds;
                    if (pos.x < b.min.x - EdgeMargin || pos.x > b.max.x + EdgeMargin ||
                        pos.z < b.min.z - EdgeMargin || pos.z > b.max.z + EdgeMargin) continue;
                    over = seg.Name;
                    onRoad |= pos.y >= b.min.y - DropMargin;
                }
                if (onRoad) continue;

                var portal = GauntletLinkPortal.LastPassedBy(car);
                var (spot, rot) = portal != null ? (portal.TargetPosition, portal.TargetRotation) : _firstSeen[car];
                car.Teleport(spot, rot, rot * Vector3.forward, Vector3.zero, Vector3.zero);
                Plugin.Log.LogInfo($"[{PluginInfo.PLUGIN_NAME}] Fall at {pos} ({(over != null ? "below " + over : "off every road")}); " +
                                   $"respawned at {spot}{(portal != null ? " after portal to " + portal.NextMapName : "")}.");
            }
        }
    }
}
