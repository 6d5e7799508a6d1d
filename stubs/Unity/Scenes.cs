/*
 * Stand-in for the Unity engine's scene management (UnityEngine.SceneManagement): loaded scenes with
 * their root objects, the active scene, the DontDestroyOnLoad scene, and asynchronous loads and
 * unloads that complete at the start of the next frame, raising sceneLoaded so the host program can
 * fill the new scene.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.SceneManagement
{
    /// <summary>A scene's contents: its name and root transforms in order.</summary>
    internal sealed class SceneData
    {
        private static int _nextHandle;
        internal static readonly List<SceneData> Loaded = new List<SceneData> { new SceneData("") };
        internal static readonly SceneData DontDestroy = new SceneData("DontDestroyOnLoad");
        internal static SceneData Active = Loaded[0];
        /// <summary>While sceneLoaded handlers run, new objects go to the scene being loaded.</summary>
        internal static SceneData Filling;

        internal readonly int handle = ++_nextHandle;
        internal readonly string name;
        internal readonly List<Transform> roots = new List<Transform>();
        internal bool loaded = true;

        internal SceneData(string name) => this.name = name;

        /// <summary>The scene new GameObjects are created in.</summary>
        internal static SceneData Target => Filling ?? Active;

        /// <summary>Loaded scenes, then the DontDestroyOnLoad scene.</summary>
        internal static IEnumerable<SceneData> All => Loaded.Append(DontDestroy);
    }

    /// <summary>Handle to a scene.</summary>
    public struct Scene : IEquatable<Scene>
    {
        internal readonly SceneData data;

        internal Scene(SceneData data) => this.data = data;

        /// <summary>The scene's name.</summary>
        public string name => data?.name;
        /// <summary>Unique number of the scene.</summary>
        public int handle => data?.handle ?? 0;
        /// <summary>The root objects in order.</summary>
        public GameObject[] GetRootGameObjects() => data?.roots.Select(t => t.gameObject).ToArray() ?? new GameObject[0];

        public static bool operator ==(Scene a, Scene b) => a.data == b.data;
        public static bool operator !=(Scene a, Scene b) => a.data != b.data;
        /// <inheritdoc/>
        public bool Equals(Scene o) => data == o.data;
        /// <inheritdoc/>
        public override bool Equals(object o) => o is Scene s && Equals(s);
        /// <inheritdoc/>
        public override int GetHashCode() => handle;
    }

    /// <summary>How a scene is loaded.</summary>
    public enum LoadSceneMode
    {
        /// <summary>Replaces every loaded scene (DontDestroyOnLoad objects survive).</summary>
        Single,
        /// <summary>Adds a scene.</summary>
        Additive,
    }

    /// <summary>Loads, unloads and lists scenes.</summary>
    public static class SceneManager
    {
        private static readonly List<Action> Pending = new List<Action>();

        /// <summary>Raised when a load completes; new objects made by handlers go into the loaded scene.</summary>
        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        /// <summary>Number of loaded scenes (not counting DontDestroyOnLoad).</summary>
        public static int sceneCount => SceneData.Loaded.Count;
        /// <summary>The scene new objects go to.</summary>
        public static Scene GetActiveScene() => new Scene(SceneData.Active);
        /// <summary>The i-th loaded scene, in load order.</summary>
        public static Scene GetSceneAt(int index) => new Scene(SceneData.Loaded[index]);

        /// <summary>Starts loading a scene; it is made, activated (Single) and announced at the start of the next frame.</summary>
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode = LoadSceneMode.Single)
        {
            var op = new AsyncOperation();
            Pending.Add(() =>
            {
                if (mode == LoadSceneMode.Single)
                {
                    foreach (var s in SceneData.Loaded.ToArray())
                    {
                        Drop(s);
                    }
                }

                var scene = new SceneData(sceneName);
                SceneData.Loaded.Add(scene);
                if (mode == LoadSceneMode.Single)
                {
                    SceneData.Active = scene;
                }

                SceneData.Filling = scene;
                try
                {
                    sceneLoaded?.Invoke(new Scene(scene), mode);
                }
                finally
                {
                    SceneData.Filling = null;
                }

                op.Finish();
            });
            return op;
        }

        /// <summary>Starts unloading a scene; its objects are destroyed at the start of the next frame.</summary>
        public static AsyncOperation UnloadSceneAsync(Scene scene)
        {
            var op = new AsyncOperation();
            Pending.Add(() =>
            {
                if (scene.data != null && SceneData.Loaded.Contains(scene.data))
                {
                    Drop(scene.data);
                    if (SceneData.Active == scene.data)
                    {
                        SceneData.Active = SceneData.Loaded.FirstOrDefault() ?? new SceneData("");
                        if (SceneData.Loaded.Count == 0)
                        {
                            SceneData.Loaded.Add(SceneData.Active);
                        }
                    }
                }

                op.Finish();
            });
            return op;
        }

        /// <summary>Moves a root object (and its children) to another scene.</summary>
        public static void MoveGameObjectToScene(GameObject go, Scene scene)
        {
            if (go.transform.parent != null || scene.data == null)
            {
                throw new ArgumentException("Only root GameObjects can be moved to a valid scene.");
            }

            go.sceneData.roots.Remove(go.transform);
            scene.data.roots.Add(go.transform);
            Engine.MoveToScene(go, scene.data);
        }

        private static void Drop(SceneData s)
        {
            foreach (var r in s.roots.ToArray())
            {
                Engine.DestroyNow(r.gameObject);
            }

            s.loaded = false;
            SceneData.Loaded.Remove(s);
        }

        /// <summary>Completes the loads and unloads requested before this frame.</summary>
        internal static void RunPending()
        {
            var list = Pending.ToArray();
            Pending.Clear();
            foreach (var a in list)
            {
                a();
            }
        }

        /// <summary>Drops every scene and makes one fresh empty active scene.</summary>
        internal static void ResetScenes()
        {
            Pending.Clear();
            SceneData.Loaded.Clear();
            SceneData.Loaded.Add(SceneData.Active = new SceneData(""));
            SceneData.Filling = null;
        }
    }
}
