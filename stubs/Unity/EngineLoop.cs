/*
 * Stand-in for the Unity engine's player loop: EngineLoop.Frame advances Time and runs Start,
 * Update, coroutines, LateUpdate, the camera render callbacks, OnGUI and the audio pull; Engine
 * holds the bookkeeping behind it (callbacks found by name via reflection, activation changes,
 * end-of-frame destruction, object lookup). Also Time and the coroutine yield instructions.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>Drives the engine from a test or a host program.</summary>
    public static class EngineLoop
    {
        /// <summary>
        /// Runs one frame of deltaTime real seconds: pending scene loads, pending Start, Update,
        /// coroutines, LateUpdate, end-of-frame destruction, beginCameraRendering per camera, OnGUI,
        /// then the audio pull (OnAudioFilterRead with a stereo block of round(dt*48000) frames); finally
        /// clears wasPressedThisFrame on Keyboard.current and Mouse.current.
        /// </summary>
        public static void Frame(float deltaTime = 1f / 60f)
        {
            Time.frameCount++;
            Time.unscaledDeltaTime = deltaTime;
            Time.deltaTime = deltaTime * Time.timeScale;
            Time.timeAsDouble += Time.deltaTime;
            Time.realtimeSinceStartupAsDouble += deltaTime;
            Engine.FlushDestroys();
            SceneManager.RunPending();
            var live = Engine.behaviours.ToArray();
            foreach (var b in live)
            {
                if (!b.started && b.isActiveAndEnabled)
                {
                    b.started = true;
                    Engine.Call(b, "Start");
                }
            }

            Engine.Each(live, "Update");
            Engine.RunCoroutines();
            foreach (var (o, at) in Engine.delayed.ToArray())
            {
                if (Time.timeAsDouble + 1e-6 >= at)
                {
                    Engine.delayed.Remove((o, at));
                    Engine.Destroy(o, 0f);
                }
            }

            Engine.Each(Engine.behaviours.ToArray(), "LateUpdate");
            Engine.FlushDestroys();
            foreach (var cam in Engine.FindAll(typeof(Camera)).Cast<Camera>().ToArray())
            {
                if (cam.isActiveAndEnabled)
                {
                    RenderPipelineManager.RaiseBeginCameraRendering(cam);
                }
            }

            Engine.Each(Engine.behaviours.ToArray(), "OnGUI");
            AudioSource.Pull(deltaTime);
            InputDevice.EndFrame(Keyboard.current);
            InputDevice.EndFrame(Mouse.current);
        }

        /// <summary>Destroys every object (running OnDestroy), makes a fresh empty active scene, and resets Time and the input devices.</summary>
        public static void Reset()
        {
            Engine.FlushDestroys();
            foreach (var s in SceneData.All.ToArray())
            {
                foreach (var r in s.roots.ToArray())
                {
                    Engine.DestroyNow(r.gameObject);
                }
            }

            foreach (var o in Engine.scriptables.ToArray())
            {
                Engine.DestroyNow(o);
            }

            Engine.coroutines.Clear();
            Engine.delayed.Clear();
            Engine.pending.Clear();
            SceneManager.ResetScenes();
            Time.ResetClock();
            Keyboard.current = null;
            Mouse.current = null;
        }
    }

    /// <summary>Frame clock.</summary>
    public static class Time
    {
        /// <summary>Scaled seconds since start (kept as a double).</summary>
        internal static double timeAsDouble;

        /// <summary>Scaled seconds since start.</summary>
        public static float time => (float)timeAsDouble;
        /// <summary>Scaled length of the last frame.</summary>
        public static float deltaTime { get; internal set; }
        /// <summary>Real seconds since start.</summary>
        public static float unscaledTime => (float)realtimeSinceStartupAsDouble;
        /// <summary>Real length of the last frame.</summary>
        public static float unscaledDeltaTime { get; internal set; }
        /// <summary>Real seconds since start (follows the frames' real time).</summary>
        public static float realtimeSinceStartup => (float)realtimeSinceStartupAsDouble;
        /// <summary>Real seconds since start, as a double.</summary>
        public static double realtimeSinceStartupAsDouble { get; internal set; }
        /// <summary>Frames run so far.</summary>
        public static int frameCount { get; internal set; }
        /// <summary>Scale applied to deltaTime and time.</summary>
        public static float timeScale { get; set; } = 1f;

        internal static void ResetClock()
        {
            deltaTime = unscaledDeltaTime = 0f;
            realtimeSinceStartupAsDouble = timeAsDouble = 0;
            frameCount = 0;
            timeScale = 1f;
        }
    }

    /// <summary>Base of the objects a coroutine can yield to wait.</summary>
    public class YieldInstruction
    {
    }

    /// <summary>A running coroutine; yield it to wait for its end.</summary>
    public sealed class Coroutine : YieldInstruction
    {
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal MonoBehaviour owner;
        internal object wait;
        internal double resumeAt;
        internal int lastFrame = -1;
        internal bool done;

        internal void Stop()
        {
            done = true;
            Engine.coroutines.Remove(this);
        }
    }

    /// <summary>Waits the given scaled seconds.</summary>
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;

        /// <summary>Waits the given scaled seconds.</summary>
        public WaitForSeconds(float seconds) => this.seconds = seconds;
    }

    /// <summary>Waits for the next physics step (the next frame here).</summary>
    public sealed class WaitForFixedUpdate : YieldInstruction
    {
    }

    /// <summary>A background operation such as a scene load; done by the next frame.</summary>
    public class AsyncOperation : YieldInstruction
    {
        /// <summary>True once the operation has finished.</summary>
        public bool isDone { get; internal set; }
        /// <summary>0 until done, then 1.</summary>
        public float progress => isDone ? 1f : 0f;
        /// <summary>Raised when the operation finishes.</summary>
        public event Action<AsyncOperation> completed;

        internal void Finish()
        {
            isDone = true;
            completed?.Invoke(this);
        }
    }

    /// <summary>The engine's internal bookkeeping.</summary>
    internal static class Engine
    {
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static readonly List<ScriptableObject> scriptables = new List<ScriptableObject>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal static readonly List<Object> pending = new List<Object>();
        internal static readonly List<(Object, double)> delayed = new List<(Object, double)>();
        private static readonly Dictionary<(Type, string, int), MethodInfo> Methods = new Dictionary<(Type, string, int), MethodInfo>();

        /// <summary>Calls the named instance method of any visibility, declared on the type or a base, if there is one.</summary>
        internal static void Call(object target, string method, params object[] args)
        {
            var type = target.GetType();
            if (!Methods.TryGetValue((type, method, args.Length), out var m))
            {
                for (var t = type; m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .FirstOrDefault(x => x.Name == method && x.GetParameters().Length == args.Length);
                }

                Methods[(type, method, args.Length)] = m;
            }

            try
            {
                m?.Invoke(target, args);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException);
            }
        }

        /// <summary>Calls a callback on each started, active and enabled behaviour.</summary>
        internal static void Each(MonoBehaviour[] list, string method)
        {
            foreach (var b in list)
            {
                if (b.started && b.isActiveAndEnabled)
                {
                    Call(b, method);
                }
            }
        }

        /// <summary>The object and all its descendants, depth first.</summary>
        internal static List<GameObject> Subtree(GameObject go)
        {
            var list = new List<GameObject> { go };
            for (int i = 0; i < list.Count; i++)
            {
                list.InsertRange(i + 1, list[i].transform.children.Select(c => c.gameObject));
            }

            return list;
        }

        /// <summary>Runs Awake once, then OnEnable when enabled, for a component on an active object.</summary>
        internal static void Wake(Component c)
        {
            if (!(c is MonoBehaviour b))
            {
                c.awoken = true;
                return;
            }

            if (!b.awoken)
            {
                b.awoken = true;
                Call(b, "Awake");
            }

            if (b.enabled && !b.destroyed && b.gameObject.activeInHierarchy)
            {
                Call(b, "OnEnable");
            }
        }

        /// <summary>Applies a change to an object's activity and runs OnEnable/OnDisable where activeInHierarchy flipped.</summary>
        internal static void ChangeActive(GameObject root, Action change)
        {
            var list = Subtree(root);
            var before = list.Select(g => g.activeInHierarchy).ToArray();
            change();
            for (int i = 0; i < list.Count; i++)
            {
                var go = list[i];
                if (go.destroyed || go.activeInHierarchy == before[i])
                {
                    continue;
                }

                foreach (var c in go.components.ToArray())
                {
                    if (go.activeInHierarchy && !c.destroyed)
                    {
                        Wake(c);
                    }
                    else if (!go.activeInHierarchy)
                    {
                        Sleep(c);
                    }
                }
            }
        }

        private static void Sleep(Component c)
        {
            if (c is MonoBehaviour b && b.awoken)
            {
                if (b.enabled)
                {
                    Call(b, "OnDisable");
                }

                StopCoroutines(b);
            }
        }

        /// <summary>Queues an object for destruction at the end of the frame (or after t seconds).</summary>
        internal static void Destroy(Object o, float t)
        {
            if (o == null)
            {
                return;
            }

            if (t > 0f)
            {
                delayed.Add((o, Time.timeAsDouble + t));
            }
            else if (!pending.Contains(o))
            {
                pending.Add(o);
            }
        }

        /// <summary>Destroys everything queued.</summary>
        internal static void FlushDestroys()
        {
            while (pending.Count > 0)
            {
                var list = pending.ToArray();
                pending.Clear();
                foreach (var o in list)
                {
                    DestroyNow(o);
                }
            }
        }

        /// <summary>Destroys an object now: OnDisable and OnDestroy run, then it compares equal to null.</summary>
        internal static void DestroyNow(Object o)
        {
            if (o == null)
            {
                return;
            }

            if (o is GameObject go)
            {
                var list = Subtree(go);
                foreach (var g in list.Where(g => g.activeInHierarchy).ToArray())
                {
                    g.components.ForEach(Sleep);
                }

                foreach (var g in list)
                {
                    foreach (var c in g.components.ToArray())
                    {
                        Kill(c);
                    }
                }

                var t = go.transform;
                (t.parent != null ? t.parent.children : go.sceneData.roots).Remove(t);
                list.ForEach(g => g.destroyed = true);
            }
            else if (o is Transform)
            {
                Debug.LogError("Destroying the transform component is not permitted.");
            }
            else if (o is Component c)
            {
                if (c.gameObject.activeInHierarchy)
                {
                    Sleep(c);
                }

                Kill(c);
                c.gameObject.components.Remove(c);
            }
            else
            {
                if (o is ScriptableObject so && scriptables.Remove(so))
                {
                    Call(so, "OnDisable");
                    Call(so, "OnDestroy");
                }

                o.destroyed = true;
            }
        }

        private static void Kill(Component c)
        {
            if (c is MonoBehaviour b)
            {
                if (b.awoken)
                {
                    Call(b, "OnDestroy");
                }

                StopCoroutines(b);
                behaviours.Remove(b);
            }

            c.destroyed = true;
        }

        /// <summary>Moves a root object to the DontDestroyOnLoad scene.</summary>
        internal static void DontDestroyOnLoad(Object o)
        {
            var go = o as GameObject ?? (o as Component)?.gameObject;
            if (go != null && go.transform.parent != null)
            {
                Debug.LogWarning("DontDestroyOnLoad only works for root GameObjects or components on root GameObjects.");
            }
            else if (go != null)
            {
                go.sceneData.roots.Remove(go.transform);
                SceneData.DontDestroy.roots.Add(go.transform);
                MoveToScene(go, SceneData.DontDestroy);
            }
        }

        /// <summary>Sets the scene of an object and its descendants.</summary>
        internal static void MoveToScene(GameObject go, SceneData s) => Subtree(go).ForEach(g => g.sceneData = s);

        /// <summary>Live objects of a type: components on active objects in every scene, active GameObjects, ScriptableObjects.</summary>
        internal static IEnumerable<Object> FindAll(Type type)
        {
            foreach (var go in SceneData.All.SelectMany(s => s.roots.ToArray()).SelectMany(r => Subtree(r.gameObject)))
            {
                if (!go.activeInHierarchy)
                {
                    continue;
                }

                if (type.IsInstanceOfType(go))
                {
                    yield return go;
                }

                foreach (var c in go.components.Where(type.IsInstanceOfType).ToArray())
                {
                    yield return c;
                }
            }

            foreach (var so in scriptables.Where(type.IsInstanceOfType).ToArray())
            {
                yield return so;
            }
        }

        /// <summary>Starts a coroutine and runs it to its first yield (null, with an error, on an inactive object).</summary>
        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (!owner.gameObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the game object '{owner.name}' is inactive!");
                return null;
            }

            var co = new Coroutine { owner = owner };
            co.stack.Push(routine);
            coroutines.Add(co);
            Step(co);
            return co;
        }

        /// <summary>Stops every coroutine of a behaviour.</summary>
        internal static void StopCoroutines(MonoBehaviour b)
        {
            foreach (var co in coroutines.Where(c => c.owner == (object)b).ToArray())
            {
                co.Stop();
            }
        }

        /// <summary>Resumes each coroutine whose wait is over (once per frame).</summary>
        internal static void RunCoroutines()
        {
            foreach (var co in coroutines.ToArray())
            {
                if (co.done || co.lastFrame == Time.frameCount)
                {
                    continue;
                }

                bool ready = co.wait switch
                {
                    WaitForSeconds _ => Time.timeAsDouble + 1e-6 >= co.resumeAt,
                    AsyncOperation op => op.isDone,
                    Coroutine other => other.done,
                    _ => true,
                };
                if (ready)
                {
                    Step(co);
                }
            }
        }

        private static void Step(Coroutine co)
        {
            co.lastFrame = Time.frameCount;
            while (!co.done)
            {
                var top = co.stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    co.Stop();
                    return;
                }

                if (!more)
                {
                    co.stack.Pop();
                    if (co.stack.Count == 0)
                    {
                        co.Stop();
                    }

                    continue;
                }

                co.wait = top.Current;
                if (co.wait is IEnumerator nested)
                {
                    co.stack.Push(nested);
                    continue;
                }

                if (co.wait is WaitForSeconds w)
                {
                    co.resumeAt = Time.timeAsDouble + w.seconds;
                }

                return;
            }
        }
    }
}
