/*
 * Stand-in for the Unity engine's Transform: a parent/child hierarchy with local position, rotation
 * and scale, from which world placement and the point/direction/vector conversions are derived
 * (world = parent's world applied to the local TRS, as Unity's matrices compose).
 */
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Position, rotation, scale and place in the hierarchy of a GameObject.</summary>
    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new List<Transform>();
        private Transform _parent;

        /// <summary>Position relative to the parent.</summary>
        public Vector3 localPosition { get; set; }
        /// <summary>Rotation relative to the parent.</summary>
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        /// <summary>Scale relative to the parent.</summary>
        public Vector3 localScale { get; set; } = Vector3.one;

        /// <summary>Parent transform, or null at a scene root; setting it keeps the world placement.</summary>
        public Transform parent
        {
            get => _parent;
            set => SetParent(value, true);
        }

        /// <summary>Topmost ancestor (itself at a root).</summary>
        public Transform root => _parent == null ? this : _parent.root;
        /// <summary>Number of direct children.</summary>
        public int childCount => children.Count;
        /// <summary>The i-th direct child.</summary>
        public Transform GetChild(int index) => children[index];

        /// <summary>World position.</summary>
        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.TransformPoint(localPosition);
            set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }

        /// <summary>World rotation.</summary>
        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        /// <summary>World rotation as Euler angles.</summary>
        public Vector3 eulerAngles
        {
            get => rotation.eulerAngles;
            set => rotation = Quaternion.Euler(value);
        }

        /// <summary>Local rotation as Euler angles.</summary>
        public Vector3 localEulerAngles
        {
            get => localRotation.eulerAngles;
            set => localRotation = Quaternion.Euler(value);
        }

        /// <summary>Approximate world scale: the product of the local scales up the hierarchy.</summary>
        public Vector3 lossyScale => _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);

        /// <summary>World +Z.</summary>
        public Vector3 forward
        {
            get => rotation * Vector3.forward;
            set => rotation = Quaternion.LookRotation(value);
        }

        /// <summary>World +X.</summary>
        public Vector3 right => rotation * Vector3.right;
        /// <summary>World +Y.</summary>
        public Vector3 up => rotation * Vector3.up;

        /// <summary>Local point to world point.</summary>
        public Vector3 TransformPoint(Vector3 p)
        {
            var v = localPosition + localRotation * Vector3.Scale(localScale, p);
            return _parent == null ? v : _parent.TransformPoint(v);
        }

        /// <summary>World point to local point.</summary>
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var v = _parent == null ? p : _parent.InverseTransformPoint(p);
            return Div(Quaternion.Inverse(localRotation) * (v - localPosition), localScale);
        }

        /// <summary>Local direction to world direction (rotation only).</summary>
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        /// <summary>World direction to local direction (rotation only).</summary>
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;

        /// <summary>Local vector to world vector (rotation and scale).</summary>
        public Vector3 TransformVector(Vector3 v)
        {
            var w = localRotation * Vector3.Scale(localScale, v);
            return _parent == null ? w : _parent.TransformVector(w);
        }

        /// <summary>World vector to local vector (rotation and scale).</summary>
        public Vector3 InverseTransformVector(Vector3 v)
        {
            var w = _parent == null ? v : _parent.InverseTransformVector(v);
            return Div(Quaternion.Inverse(localRotation) * w, localScale);
        }

        private static Vector3 Div(Vector3 a, Vector3 s) =>
            new Vector3(s.x != 0f ? a.x / s.x : 0f, s.y != 0f ? a.y / s.y : 0f, s.z != 0f ? a.z / s.z : 0f);

        /// <summary>Sets world position and rotation.</summary>
        public void SetPositionAndRotation(Vector3 p, Quaternion r)
        {
            position = p;
            rotation = r;
        }

        /// <summary>Rotates about a world axis through a world point.</summary>
        public void RotateAround(Vector3 point, Vector3 axis, float angle)
        {
            var q = Quaternion.AngleAxis(angle, axis);
            position = point + q * (position - point);
            rotation = q * rotation;
        }

        /// <summary>Turns +Z towards a world point, with +Y towards world up.</summary>
        public void LookAt(Vector3 worldPosition) => LookAt(worldPosition, Vector3.up);

        /// <summary>Turns +Z towards a world point, with +Y towards the given up.</summary>
        public void LookAt(Vector3 worldPosition, Vector3 worldUp)
        {
            var d = worldPosition - position;
            if (d != Vector3.zero)
            {
                rotation = Quaternion.LookRotation(d, worldUp);
            }
        }

        /// <summary>Turns +Z towards a transform.</summary>
        public void LookAt(Transform target) => LookAt(target.position);

        /// <summary>Re-parents, keeping the world placement when worldPositionStays, else the local one.</summary>
        public void SetParent(Transform p, bool worldPositionStays = true)
        {
            if (p == _parent || p == this)
            {
                return;
            }

            Vector3 pos = position, scale = lossyScale;
            var rot = rotation;
            Engine.ChangeActive(gameObject, () =>
            {
                if (_parent != null)
                {
                    _parent.children.Remove(this);
                }
                else
                {
                    gameObject.sceneData.roots.Remove(this);
                }

                _parent = p;
                if (p != null)
                {
                    p.children.Add(this);
                    Engine.MoveToScene(gameObject, p.gameObject.sceneData);
                }
                else
                {
                    gameObject.sceneData.roots.Add(this);
                }
            });
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                var ps = p != null ? p.lossyScale : Vector3.one;
                localScale = new Vector3(ps.x != 0f ? scale.x / ps.x : 0f, ps.y != 0f ? scale.y / ps.y : 0f, ps.z != 0f ? scale.z / ps.z : 0f);
            }
        }

        private List<Transform> Siblings => _parent != null ? _parent.children : gameObject.sceneData.roots;

        /// <summary>Moves to the given index among its siblings.</summary>
        public void SetSiblingIndex(int index)
        {
            var s = Siblings;
            s.Remove(this);
            s.Insert(Mathf.Clamp(index, 0, s.Count), this);
        }

        /// <summary>True when this is p or below p.</summary>
        public bool IsChildOf(Transform p)
        {
            for (var t = this; t != null; t = t._parent)
            {
                if (t == p)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>A descendant by name or "a/b/c" path, or null.</summary>
        public Transform Find(string n)
        {
            var t = this;
            foreach (var part in n.Split('/'))
            {
                t = t.children.Find(c => c.name == part);
                if (t == null)
                {
                    return null;
                }
            }

            return t;
        }

        /// <summary>Enumerates the direct children.</summary>
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();
    }
}
