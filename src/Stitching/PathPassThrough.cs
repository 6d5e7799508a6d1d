/*
 * Sits on the connecting road's root with the obstacle colliders that the road scan found across
 * the road. While a local car is inside the road's corridor, those colliders are switched off so
 * they don't stop it; once no local car is inside, they are switched on again.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SlipSkidGauntlet.Stitching
{
    /// <summary>
    /// Lets local cars drive through obstacles standing across the connecting road.
    /// </summary>
    public sealed class PathPassThrough : MonoBehaviour
    {
        public List<Collider> Obstacles;
        /// <summary>The road's start and its flat direction.</summary>
        public Vector3 Start, Fwd;
        /// <summary>How far along Fwd the corridor reaches.</summary>
        public float EndK;
        public float HalfWidth;
        /// <summary>The deck's height at its start.</summary>
        public float BaseY;

        /// <summary>How far below BaseY a car still counts as inside.</summary>
        private const float BelowMargin = 10f;
        private bool _passing;

        private void Update()
        {
            bool inside = false;
            var right = Vector3.Cross(Vector3.up, Fwd).normalized;
            foreach (var car in GauntletLinkPortal.LocalCars())
            {
                var rel = car.sphereRigidbody.position - Start;
                float along = Vector3.Dot(rel, Fwd);
                inside |= along >= 0f && along <= EndK && Mathf.Abs(Vector3.Dot(rel, right)) <= HalfWidth &&
                          car.sphereRigidbody.position.y >= BaseY - BelowMargin;
            }
            if (inside == _passing || Obstacles == null) return;

            _passing = inside;
            foreach (var col in Obstacles)
            {
                if (col != null) col.enabled = !inside;
            }
            Plugin.Log.LogInfo($"[{PluginInfo.PLUGIN_NAME}] Connecting road: {Obstacles.Count} obstacle(s) {(inside ? "passable" : "solid again")}.");
        }
    }
}
