/*
 * Sits on the connecting road's root. Once the level has settled it samples map 1's road under
 * SampleAt the way ConnectingRoad.Build does (the highest LevelTileObject hit, the road's own
 * pieces left out) and puts the road's visible pieces on that road's layer, so they are drawn and
 * lit like the road they continue. The hidden RoadCombined colliders keep their layer. Then it is
 * done and removes itself.
 */
using World;
using UnityEngine;

namespace SlipSkidGauntlet.Stitching
{
    /// <summary>
    /// Puts the connecting road's visible pieces on map 1's road layer once the level settles.
    /// </summary>
    public sealed class RoadLayerFix : MonoBehaviour
    {
        /// <summary>A point on map 1's road, just before its finish.</summary>
        public Vector3 SampleAt;

        /// <summary>Seconds after the road is built before the sample is taken.</summary>
        private const float SettleSeconds = 1f;
        private float _at = -1f;

        private void Update()
        {
            if (_at < 0f) _at = Time.time + SettleSeconds;
            if (Time.time < _at) return;

            int layer = -1;
            float best = float.NegativeInfinity;
            foreach (var h in Physics.RaycastAll(SampleAt + Vector3.up * 15f, Vector3.down, 40f, -1,
                         QueryTriggerInteraction.Ignore))
            {
                if (h.collider == null || h.collider.transform.IsChildOf(transform) || h.point.y <= best) continue;
                if (h.collider.GetComponentInParent<LevelTileObject>() == null) continue;
                best = h.point.y;
                layer = h.collider.gameObject.layer;
            }

            int roadCombined = LayerMask.NameToLayer("RoadCombined");
            int moved = 0;
            if (layer >= 0)
            {
                foreach (var r in GetComponentsInChildren<Renderer>(true))
                {
                    if (!r.enabled || r.gameObject.layer == roadCombined) continue;
                    r.gameObject.layer = layer;
                    moved++;
                }
            }
            Plugin.Log.LogInfo($"[{PluginInfo.PLUGIN_NAME}] Connecting road: {moved} visible piece(s) put on layer {(layer >= 0 ? LayerMask.LayerToName(layer) : "none (no road found)")}.");
            Destroy(this);
        }
    }
}
