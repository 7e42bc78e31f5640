// Engine stand-in: the player loop. It keeps the loaded scenes and their root objects, sends the
// lifecycle messages as the engine does (Awake and OnEnable when a component comes alive on an
// active object, OnDisable, Start before the first Update, Update, LateUpdate, OnDestroy,
// OnApplicationQuit), runs coroutines, Invoke, deferred Destroy and scene loads, and pumps the
// main thread's SynchronizationContext so awaited work resumes on the frame loop.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    internal static class Engine
    {
        private sealed class MainThreadContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state) => Posted.Enqueue(() => d(state));

            public override void Send(SendOrPostCallback d, object state)
            {
                if (Thread.CurrentThread == MainThread) d(state);
                else
                {
                    using var done = new ManualResetEventSlim();
                    Posted.Enqueue(() => { try { d(state); } finally { done.Set(); } });
                    done.Wait();
                }
            }

            public override SynchronizationContext CreateCopy() => this;
        }

        private sealed class PendingInvoke
        {
            public MonoBehaviour Target;
            public string Method;
            public float Time;
        }

        internal static readonly ConcurrentQueue<Action> Posted = new ConcurrentQueue<Action>();
        internal static Thread MainThread;
        private static readonly Stopwatch Clock = Stopwatch.StartNew();
        private static readonly Dictionary<int, List<GameObject>> Roots = new Dictionary<int, List<GameObject>>();
        private static readonly List<Scene> LoadedScenes = new List<Scene>();
        private static readonly List<Behaviour> Live = new List<Behaviour>();
        private static readonly List<(Object obj, float at)> DestroyQueue = new List<(Object, float)>();
        private static readonly List<PendingInvoke> Invokes = new List<PendingInvoke>();
        private static readonly List<Action> NextFrame = new List<Action>();
        private static readonly Dictionary<(Type, string), MethodInfo> MessageCache = new Dictionary<(Type, string), MethodInfo>();
        internal static readonly Dictionary<string, Action> SceneBuilders = new Dictionary<string, Action>();
        private static int s_NextSceneHandle = 2;
        private static (string name, AsyncOperation op) s_PendingLoad;
        private static int s_Suspended;
        internal static double s_LastFrame;
        internal static bool QuitRequested;
        internal static Scene DontDestroyScene = new Scene(1, "DontDestroyOnLoad");
        internal static Scene ActiveScene;
        internal static Scene CurrentBuildScene => ActiveScene.IsValid() ? ActiveScene : EnsureUntitled();

        internal static double Realtime => Clock.Elapsed.TotalSeconds;

        // The thread that drives the frames is the main thread, with the engine's context current on it.
        internal static void EnsureMainThread()
        {
            if (MainThread == Thread.CurrentThread && SynchronizationContext.Current is MainThreadContext) return;
            MainThread = Thread.CurrentThread;
            SynchronizationContext.SetSynchronizationContext(new MainThreadContext());
        }

        private static Scene EnsureUntitled()
        {
            ActiveScene = new Scene(s_NextSceneHandle++, "");
            LoadedScenes.Add(ActiveScene);
            return ActiveScene;
        }

        // ---- scene roots and lookups ----

        internal static void RegisterRoot(GameObject go)
        {
            if (!Roots.TryGetValue(go.m_Scene.handle, out List<GameObject> list))
                Roots[go.m_Scene.handle] = list = new List<GameObject>();
            if (!list.Contains(go)) list.Add(go);
        }

        internal static void UnregisterRoot(GameObject go)
        {
            if (Roots.TryGetValue(go.m_Scene.handle, out List<GameObject> list)) list.Remove(go);
        }

        internal static List<GameObject> RootsOf(Scene scene)
            => Roots.TryGetValue(scene.handle, out List<GameObject> list) ? list.Where(g => !g.m_Destroyed).ToList() : new List<GameObject>();

        internal static IEnumerable<Scene> Scenes => LoadedScenes.Concat(new[] { DontDestroyScene });

        internal static IEnumerable<GameObject> AllRoots() => Scenes.SelectMany(RootsOf).ToList();

        internal static IEnumerable<Object> FindInScenes(Type type, bool includeInactive)
        {
            foreach (GameObject root in AllRoots())
                foreach (GameObject go in root.Walk(includeInactive))
                {
                    if (type.IsInstanceOfType(go)) yield return go;
                    foreach (Component c in go.m_Components.ToArray())
                        if (!c.m_Destroyed && type.IsInstanceOfType(c)) yield return c;
                }
        }

        // ---- lifecycle ----

        internal static MethodInfo FindMessage(Type type, string message)
        {
            lock (MessageCache)
            {
                if (MessageCache.TryGetValue((type, message), out MethodInfo cached)) return cached;
                MethodInfo found = null;
                for (Type t = type; t != null && found == null && t != typeof(Object); t = t.BaseType)
                    found = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                return MessageCache[(type, message)] = found;
            }
        }

        internal static void SendMessage(Object target, string message)
        {
            MethodInfo m = FindMessage(target.GetType(), message);
            if (m == null) return;
            try
            {
                object result = m.Invoke(target, null);
                if (result is System.Collections.IEnumerator routine && target is MonoBehaviour mb && message == "Start")
                    mb.StartCoroutine(routine);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
            }
        }

        internal static void Suspend() => s_Suspended++;

        internal static void Resume(IEnumerable<GameObject> roots)
        {
            s_Suspended--;
            foreach (GameObject go in roots.ToList()) Refresh(go);
        }

        /// <summary>
        /// Brings the components of an object and its children in line with their active state:
        /// Awake once on an active object, OnEnable or OnDisable when the state changes.
        /// </summary>
        internal static void Refresh(GameObject go, Component only = null)
        {
            if (s_Suspended > 0 || go.m_Destroyed || !go.scene.IsValid()) return;
            bool active = go.activeInHierarchy;
            foreach (Component c in go.m_Components.ToArray())
            {
                if (only != null && c != only) continue;
                if (c.m_Destroyed || !(c is Behaviour b)) continue;
                if (active && !c.m_Awoken)
                {
                    c.m_Awoken = true;
                    SendMessage(c, "Awake");
                    if (!go.activeInHierarchy) { active = false; }
                }
                bool shouldRun = active && b.enabled && !c.m_Destroyed;
                if (shouldRun && !c.m_EnabledActive)
                {
                    c.m_EnabledActive = true;
                    Live.Add(b);
                    SendMessage(c, "OnEnable");
                }
                else if (!shouldRun && c.m_EnabledActive)
                {
                    c.m_EnabledActive = false;
                    Live.Remove(b);
                    if (!go.activeInHierarchy && c is MonoBehaviour mb) Coroutines.StopAll(mb);
                    SendMessage(c, "OnDisable");
                }
            }
            if (only != null) return;
            foreach (Transform child in go.transform.m_Children.ToArray())
                Refresh(child.gameObject);
        }

        internal static void ScheduleDestroy(Object obj, float delay)
        {
            DestroyQueue.Add((obj, (float)Time.time + Math.Max(0f, delay)));
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj.m_Destroyed) return;
            switch (obj)
            {
                case GameObject go:
                    foreach (Transform child in go.transform.m_Children.ToArray()) DestroyNow(child.gameObject);
                    foreach (Component c in go.m_Components.ToArray()) DestroyComponent(c);
                    if (go.transform.m_Parent != null) go.transform.m_Parent.m_Children.Remove(go.transform);
                    else UnregisterRoot(go);
                    go.OnDestroyedByEngine();
                    break;
                case Transform t:
                    DestroyNow(t.gameObject);
                    break;
                case Component c:
                    DestroyComponent(c);
                    c.m_GameObject.RemoveComponent(c);
                    break;
                default:
                    obj.OnDestroyedByEngine();
                    break;
            }
        }

        private static void DestroyComponent(Component c)
        {
            if (c.m_Destroyed) return;
            if (c.m_EnabledActive)
            {
                c.m_EnabledActive = false;
                Live.Remove(c as Behaviour);
                SendMessage(c, "OnDisable");
            }
            if (c is MonoBehaviour mb) Coroutines.StopAll(mb);
            if (c.m_Awoken) SendMessage(c, "OnDestroy");
            c.OnDestroyedByEngine();
        }

        internal static void ScheduleInvoke(MonoBehaviour target, string method, float delay)
            => Invokes.Add(new PendingInvoke { Target = target, Method = method, Time = (float)Time.time + delay });

        internal static void RunNextFrame(Action action)
        {
            lock (NextFrame) NextFrame.Add(action);
        }

        // ---- scenes ----

        internal static AsyncOperation RequestLoad(string sceneName)
        {
            if (!SceneBuilders.ContainsKey(sceneName))
            {
                Debug.LogError($"Scene '{sceneName}' couldn't be loaded because it has not been added to the build settings.");
                return null;
            }
            var op = new AsyncOperation();
            // Only one load is held here: a second request before the next frame replaces the
            // first, whose AsyncOperation then never completes, whereas Unity queues and runs both
            // loads.
            s_PendingLoad = (sceneName, op);
            return op;
        }

        internal static void LoadNow(string sceneName)
        {
            foreach (Scene old in LoadedScenes.ToList())
            {
                foreach (GameObject go in RootsOf(old)) DestroyNow(go);
                Roots.Remove(old.handle);
                LoadedScenes.Remove(old);
            }
            ActiveScene = new Scene(s_NextSceneHandle++, sceneName);
            LoadedScenes.Add(ActiveScene);
            Suspend();
            try
            {
                SceneBuilders[sceneName]();
                SceneReferences.FillScene(RootsOf(ActiveScene));
            }
            finally
            {
                Resume(RootsOf(ActiveScene));
            }
            SceneManager.RaiseLoaded(ActiveScene, LoadSceneMode.Single);
        }

        // ---- the frame ----

        internal static void Frame()
        {
            EnsureMainThread();
            double now = Realtime;
            Time.BeginFrame((float)(s_LastFrame == 0 ? 0.0 : now - s_LastFrame));
            s_LastFrame = now;

            RunPosted();
            List<Action> next;
            lock (NextFrame) { next = NextFrame.ToList(); NextFrame.Clear(); }
            foreach (Action a in next) Guard(a);

            foreach (Behaviour b in Live.ToArray())
            {
                if (!b.m_Started && b.m_EnabledActive && !b.m_Destroyed)
                {
                    b.m_Started = true;
                    SendMessage(b, "Start");
                }
            }
            foreach (Behaviour b in Live.ToArray())
                if (b.m_EnabledActive && b.m_Started && !b.m_Destroyed) SendMessage(b, "Update");

            foreach (PendingInvoke inv in Invokes.Where(i => i.Time <= Time.time).ToList())
            {
                Invokes.Remove(inv);
                // A name with no matching method does nothing in this stub, whereas Unity logs an
                // error that the method couldn't be called.
                if (inv.Target) Guard(() => inv.Target.GetType().GetMethod(inv.Method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(inv.Target, null));
            }
            Coroutines.Tick(false);
            foreach (Behaviour b in Live.ToArray())
                if (b.m_EnabledActive && b.m_Started && !b.m_Destroyed) SendMessage(b, "LateUpdate");
            Coroutines.Tick(true);
            AudioMix.SetSources(Live.OfType<AudioSource>().ToArray());

            foreach ((Object obj, float at) in DestroyQueue.Where(d => d.at <= Time.time).ToList())
            {
                DestroyQueue.Remove((obj, at));
                DestroyNow(obj);
            }
            if (s_PendingLoad.name != null)
            {
                (string name, AsyncOperation op) = s_PendingLoad;
                s_PendingLoad = default;
                LoadNow(name);
                op.Complete();
            }
            Input.EndFrame();
            if (QuitRequested) Quit();
        }

        // Runs what was posted before this frame; what those post runs next frame, as the engine does.
        internal static void RunPosted()
        {
            for (int n = Posted.Count; n > 0 && Posted.TryDequeue(out Action a); n--) Guard(a);
        }

        private static void Guard(Action a)
        {
            try { a(); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            catch (Exception e) { Debug.LogException(e); }
        }

        private static bool s_QuitDone;

        /// <summary>Destroys every object and forgets the scenes, as a new session of the player.</summary>
        internal static void Reset()
        {
            EnsureMainThread();
            foreach (GameObject root in AllRoots()) DestroyNow(root);
            Roots.Clear();
            LoadedScenes.Clear();
            Live.Clear();
            DestroyQueue.Clear();
            Invokes.Clear();
            lock (NextFrame) NextFrame.Clear();
            while (Posted.TryDequeue(out _)) { }
            Coroutines.Clear();
            SceneBuilders.Clear();
            Resources.Clear();
            SceneReferences.Clear();
            PlayerPrefs.Unload();
            s_PendingLoad = default;
            ActiveScene = default;
            QuitRequested = false;
            s_QuitDone = false;
        }

        internal static bool HasQuit => s_QuitDone;

        internal static void Quit()
        {
            if (s_QuitDone) return;
            s_QuitDone = true;
            foreach (GameObject root in AllRoots())
                foreach (GameObject go in root.Walk(true))
                    foreach (Component c in go.m_Components.ToArray())
                        if (c is MonoBehaviour && c.m_Awoken) SendMessage(c, "OnApplicationQuit");
            PlayerPrefs.Save();
            foreach (GameObject root in AllRoots()) DestroyNow(root);
        }
    }
}
