/*
 * Stand-in for the Unity engine's object model: UnityEngine.Object (with Unity's "destroyed equals
 * null" comparison), Component, Behaviour, MonoBehaviour (coroutines, Invoke), ScriptableObject and
 * GameObject (components, activation, lookup). Lifecycle callbacks (Awake, OnEnable, OnDisable,
 * OnDestroy) are run through Engine, as Unity's player loop would.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>Base of every engine object; a destroyed object compares equal to null.</summary>
    public class Object
    {
        private static int _nextId;
        private readonly int _id = ++_nextId;
        private string _name = "";

        /// <summary>True once the object has been destroyed.</summary>
        internal bool destroyed;

        /// <summary>The object's name (a component shares its GameObject's name).</summary>
        public virtual string name
        {
            get => _name;
            set => _name = value;
        }

        private static bool Dead(Object o) => ReferenceEquals(o, null) || o.destroyed;

        public static bool operator ==(Object a, Object b) => Dead(a) || Dead(b) ? Dead(a) && Dead(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        /// <summary>True for a live object.</summary>
        public static implicit operator bool(Object o) => !Dead(o);

        /// <inheritdoc/>
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;
        /// <inheritdoc/>
        public override int GetHashCode() => _id;
        /// <summary>"name (Type)".</summary>
        public override string ToString() => $"{name} ({GetType().FullName})";

        /// <summary>Copies an object: a GameObject or component with its whole hierarchy, or an asset.</summary>
        public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Clone(original, null, true);
        /// <summary>Copies an object under a parent, keeping the original's local placement.</summary>
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Cloner.Clone(original, parent, false);
        /// <summary>Copies an object under a parent, optionally keeping its world placement.</summary>
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object =>
            (T)Cloner.Clone(original, parent, worldPositionStays);

        /// <summary>Destroys the object at the end of the current frame (or after t seconds).</summary>
        public static void Destroy(Object obj, float t = 0f) => Engine.Destroy(obj, t);
        /// <summary>Destroys the object now.</summary>
        public static void DestroyImmediate(Object obj) => Engine.DestroyNow(obj);
        /// <summary>Keeps the object's root GameObject alive across Single scene loads.</summary>
        public static void DontDestroyOnLoad(Object target) => Engine.DontDestroyOnLoad(target);

        /// <summary>Live objects of type T on active GameObjects (and live ScriptableObjects).</summary>
        public static T[] FindObjectsOfType<T>() where T : Object => Engine.FindAll(typeof(T)).Cast<T>().ToArray();
        /// <summary>Live objects of a type on active GameObjects.</summary>
        public static Object[] FindObjectsOfType(Type type) => Engine.FindAll(type).ToArray();
        /// <summary>The first live object of type T on an active GameObject, or null.</summary>
        public static T FindObjectOfType<T>() where T : Object => (T)Engine.FindAll(typeof(T)).FirstOrDefault();
    }

    /// <summary>Marks a private field as serialized, so Instantiate copies it.</summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }

    /// <summary>Base of everything attached to a GameObject.</summary>
    public class Component : Object
    {
        /// <summary>True once Awake has run.</summary>
        internal bool awoken;

        /// <summary>The GameObject this component is attached to.</summary>
        public GameObject gameObject { get; internal set; }

        /// <summary>The GameObject's transform.</summary>
        public Transform transform => gameObject.transform;

        /// <summary>The GameObject's tag.</summary>
        public string tag
        {
            get => gameObject.tag;
            set => gameObject.tag = value;
        }

        /// <inheritdoc/>
        public override string name
        {
            get => gameObject != null ? gameObject.name : base.name;
            set
            {
                if (gameObject != null)
                {
                    gameObject.name = value;
                }
            }
        }

        /// <summary>True when the GameObject's tag equals the given one.</summary>
        public bool CompareTag(string t) => gameObject.CompareTag(t);
        /// <summary>The first component of type T, or null.</summary>
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        /// <summary>The first component of the type, or null.</summary>
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        /// <summary>Gets the first component of type T; false when there is none.</summary>
        public bool TryGetComponent<T>(out T c) => gameObject.TryGetComponent(out c);
        /// <summary>All components of type T.</summary>
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        /// <summary>The first component of type T here or below (active objects unless asked).</summary>
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        /// <summary>Components of type T here and below (active objects unless asked).</summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        /// <summary>The first component of type T here or in a parent.</summary>
        public T GetComponentInParent<T>(bool includeInactive = false) => gameObject.GetComponentInParent<T>(includeInactive);
    }

    /// <summary>A component that can be enabled and disabled.</summary>
    public class Behaviour : Component
    {
        private bool _enabled = true;

        /// <summary>Enabled behaviours get callbacks; changing it runs OnEnable/OnDisable when the object is active.</summary>
        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value)
                {
                    return;
                }

                _enabled = value;
                if (gameObject != null && gameObject.activeInHierarchy && awoken)
                {
                    Engine.Call(this, value ? "OnEnable" : "OnDisable");
                }
            }
        }

        /// <summary>Enabled and on an active GameObject.</summary>
        public bool isActiveAndEnabled => _enabled && !destroyed && gameObject != null && gameObject.activeInHierarchy;
    }

    /// <summary>Base of script components; callbacks are found by name.</summary>
    public class MonoBehaviour : Behaviour
    {
        /// <summary>True once Start has run.</summary>
        internal bool started;

        /// <summary>Starts a coroutine; it runs to its first yield at once.</summary>
        public Coroutine StartCoroutine(IEnumerator routine) => Engine.StartCoroutine(this, routine);
        /// <summary>Calls the named method after time seconds.</summary>
        public void Invoke(string methodName, float time) =>
            StartCoroutine(Delayed(methodName, time));

        private IEnumerator Delayed(string methodName, float time)
        {
            yield return new WaitForSeconds(time);
            Engine.Call(this, methodName);
        }
    }

    /// <summary>A data object not attached to a GameObject.</summary>
    public class ScriptableObject : Object
    {
        /// <summary>Creates an instance and runs its Awake and OnEnable.</summary>
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            var o = (T)Activator.CreateInstance(typeof(T), true);
            o.name = "";
            Engine.scriptables.Add(o);
            Engine.Call(o, "Awake");
            Engine.Call(o, "OnEnable");
            return o;
        }
    }

    /// <summary>An object in a scene: a transform, components, a layer, a tag and an active flag.</summary>
    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal SceneData sceneData;
        private bool _active = true;

        /// <summary>Makes an empty active object at the root of the active scene.</summary>
        public GameObject() : this("New Game Object")
        {
        }

        /// <summary>Makes an empty active object with the given name.</summary>
        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this, awoken = true };
            components.Add(transform);
            sceneData = SceneData.Target;
            sceneData.roots.Add(transform);
        }

        /// <summary>Makes an object with the given components added.</summary>
        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (var t in components)
            {
                AddComponent(t);
            }
        }

        /// <summary>The object's transform.</summary>
        public Transform transform { get; }
        /// <summary>Layer index 0..31.</summary>
        public int layer { get; set; }
        /// <summary>Marked static (batched) in the editor.</summary>
        public bool isStatic { get; set; }
        /// <summary>Tag, "Untagged" by default.</summary>
        public string tag { get; set; } = "Untagged";
        /// <summary>The object's own active flag.</summary>
        public bool activeSelf => _active;
        /// <summary>Active itself and all its parents.</summary>
        public bool activeInHierarchy =>
            _active && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>The scene the object belongs to.</summary>
        public Scene scene => new Scene(sceneData);

        /// <summary>Activates or deactivates the object, running OnEnable/OnDisable (and a first Awake) below it.</summary>
        public void SetActive(bool value)
        {
            if (_active != value)
            {
                Engine.ChangeActive(this, () => _active = value);
            }
        }

        /// <summary>True when the tag equals the given one.</summary>
        public bool CompareTag(string t) => tag == t;

        /// <summary>Adds a component; Awake (and OnEnable) run at once when the object is active.</summary>
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>Adds a component of the given type.</summary>
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            if (c is MonoBehaviour mb)
            {
                Engine.behaviours.Add(mb);
            }

            if (activeInHierarchy)
            {
                Engine.Wake(c);
            }

            return c;
        }

        /// <summary>The first component of type T, or null.</summary>
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        /// <summary>The first component of the type, or null.</summary>
        public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);

        /// <summary>Gets the first component of type T; false when there is none.</summary>
        public bool TryGetComponent<T>(out T c)
        {
            c = GetComponent<T>();
            return c != null;
        }

        /// <summary>All components of type T.</summary>
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        /// <summary>The first component of type T here or below (active objects unless asked).</summary>
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        /// <summary>Components of type T on this object and below, depth first, skipping inactive objects unless asked.</summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            foreach (var go in Engine.Subtree(this))
            {
                if (includeInactive || go.activeInHierarchy)
                {
                    list.AddRange(go.components.OfType<T>());
                }
            }

            return list.ToArray();
        }

        /// <summary>The first component of type T on this object or a parent.</summary>
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (var t = transform; t != null; t = t.parent)
            {
                if ((includeInactive || t.gameObject.activeInHierarchy) && t.gameObject.GetComponent<T>() is T c && c != null)
                {
                    return c;
                }
            }

            return default;
        }

        /// <summary>An active object with the given name (or "a/b" path from a root), or null.</summary>
        public static GameObject Find(string name)
        {
            int slash = name.IndexOf('/');
            foreach (var go in SceneData.All.SelectMany(s => s.roots.ToArray()).SelectMany(r => Engine.Subtree(r.gameObject)))
            {
                var hit = slash < 0 ? (go.name == name ? go : null)
                    : go.transform.parent == null && go.name == name.Substring(0, slash)
                        ? go.transform.Find(name.Substring(slash + 1))?.gameObject : null;
                if (hit != null && hit.activeInHierarchy)
                {
                    return hit;
                }
            }

            return null;
        }

        /// <summary>An object with a unit mesh, a MeshFilter, a MeshRenderer and a matching collider.</summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = Mesh.Cube();
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Universal Render Pipeline/Lit"));
            go.AddComponent<BoxCollider>();
            return go;
        }
    }

    /// <summary>Kinds of primitive GameObject.CreatePrimitive can make.</summary>
    public enum PrimitiveType
    {
        /// <summary>A unit cube.</summary>
        Cube = 3,
    }
}
