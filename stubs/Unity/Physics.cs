/*
 * Stand-in for the Unity engine's physics queries: colliders with world bounding boxes, a plain
 * Rigidbody (position and velocities, no simulation), and Physics.Raycast/RaycastAll, which test a
 * ray against the world AABB of every enabled collider on an active object, honouring the layer
 * mask and the trigger option.
 */
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>Base of colliders.</summary>
    public class Collider : Component
    {
        /// <summary>Takes part in queries when enabled.</summary>
        public bool enabled { get; set; } = true;
        /// <summary>A trigger volume rather than a solid.</summary>
        public bool isTrigger { get; set; }
        /// <summary>World axis-aligned bounding box.</summary>
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
    }

    /// <summary>A box collider.</summary>
    public class BoxCollider : Collider
    {
        /// <summary>Local centre.</summary>
        public Vector3 center { get; set; }
        /// <summary>Local size.</summary>
        public Vector3 size { get; set; } = Vector3.one;

        /// <inheritdoc/>
        public override Bounds bounds => Renderer.WorldBox(transform, center, size);
    }

    /// <summary>A physics body; position and rotation are its transform's.</summary>
    public class Rigidbody : Component
    {
        /// <summary>World position.</summary>
        public Vector3 position
        {
            get => transform.position;
            set => transform.position = value;
        }

        /// <summary>World rotation.</summary>
        public Quaternion rotation
        {
            get => transform.rotation;
            set => transform.rotation = value;
        }

        /// <summary>Linear velocity.</summary>
        public Vector3 velocity { get; set; }
        /// <summary>Angular velocity in radians per second.</summary>
        public Vector3 angularVelocity { get; set; }
    }

    /// <summary>Whether queries hit triggers.</summary>
    public enum QueryTriggerInteraction
    {
        /// <summary>The global setting (hit triggers).</summary>
        UseGlobal,
        /// <summary>Skip triggers.</summary>
        Ignore,
        /// <summary>Hit triggers.</summary>
        Collide,
    }

    /// <summary>One ray hit.</summary>
    public struct RaycastHit
    {
        /// <summary>World hit point.</summary>
        public Vector3 point { get; internal set; }
        /// <summary>Surface normal at the hit.</summary>
        public Vector3 normal { get; internal set; }
        /// <summary>Distance from the ray origin.</summary>
        public float distance { get; internal set; }
        /// <summary>The collider hit.</summary>
        public Collider collider { get; internal set; }
        /// <summary>The transform of the collider hit.</summary>
        public Transform transform => collider != null ? collider.transform : null;
    }

    /// <summary>Scene queries.</summary>
    public static class Physics
    {
        /// <summary>Every layer except "Ignore Raycast".</summary>
        public const int DefaultRaycastLayers = ~4;

        /// <summary>The nearest hit along the ray within maxDistance.</summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var hits = RaycastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = hits.OrderBy(h => h.distance).FirstOrDefault();
            return hits.Length > 0;
        }

        /// <summary>Every hit along the ray within maxDistance (origins inside a box do not hit it).</summary>
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var dir = direction.normalized;
            var hits = new List<RaycastHit>();
            foreach (Collider c in Engine.FindAll(typeof(Collider)))
            {
                if (!c.enabled || (layerMask & (1 << c.gameObject.layer)) == 0 ||
                    (c.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore))
                {
                    continue;
                }

                var b = c.bounds;
                float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
                int axis = -1;
                for (int i = 0; i < 3; i++)
                {
                    if (System.Math.Abs(dir[i]) < 1e-9f)
                    {
                        if (origin[i] < b.min[i] || origin[i] > b.max[i])
                        {
                            exit = float.NegativeInfinity;
                        }

                        continue;
                    }

                    float t1 = (b.min[i] - origin[i]) / dir[i], t2 = (b.max[i] - origin[i]) / dir[i];
                    if (System.Math.Min(t1, t2) > enter)
                    {
                        enter = System.Math.Min(t1, t2);
                        axis = i;
                    }

                    exit = System.Math.Min(exit, System.Math.Max(t1, t2));
                }

                if (axis >= 0 && enter >= 0f && enter <= exit && enter <= maxDistance)
                {
                    var n = Vector3.zero;
                    n[axis] = dir[axis] > 0f ? -1f : 1f;
                    hits.Add(new RaycastHit { point = origin + dir * enter, normal = n, distance = enter, collider = c });
                }
            }

            return hits.ToArray();
        }
    }
}
