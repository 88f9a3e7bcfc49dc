// Stand-in for UnityEngine (player loop, lifecycle, scenes): see the README.md at the repository root.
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
    /// <summary>Hooks for the host program (stubs/Player) that plays Unity's part.</summary>
    public static class EngineHost
    {
        public static Action<string> Output = Console.WriteLine;
        public static void Print(string line) => Output?.Invoke(line);
        public static bool QuitRequested { get; internal set; }
        public static int ActiveSceneIndex => Engine.active.buildIndex;

        public static void Configure(string persistentDataPath, string version, int screenWidth, int screenHeight)
        {
            Application.persistentDataPath = persistentDataPath;
            Application.version = version;
            Screen.width = screenWidth; Screen.height = screenHeight;
        }
        public static void RegisterScene(int buildIndex, string name, Action build) => Engine.scenes[buildIndex] = (name, build);
        public static GameObject CreateAsset(string name) { var g = new GameObject(name); g.scene = Engine.assets; return g; }
        public static bool IsAsset(GameObject go) => go.scene == Engine.assets;
        public static IReadOnlyList<GameObject> Roots() => Engine.objects.Where(g => !g.destroyed && g.transform.parent == null && g.scene == Engine.active)
            .Concat(Engine.objects.Where(g => !g.destroyed && g.transform.parent == null && g.scene == Engine.ddol)).ToList();

        public static void Boot()
        {
            Engine.InstallContext();
            Engine.active = Engine.NewSceneData(0);
            Engine.RunInitializers(true);
            Engine.BuildActive();
            Engine.RunInitializers(false);
            Engine.lastFrame = Engine.clock.Elapsed.TotalSeconds;
        }

        public static void RunFrame() => Engine.RunFrame();
    }

    internal sealed class SceneData
    {
        public readonly int buildIndex, handle = ++count; public readonly string name, path;
        static int count;
        public SceneData(int buildIndex, string name, string path = null) { this.buildIndex = buildIndex; this.name = name; this.path = path ?? name; }
        public Scene ToScene() => new Scene(this);
    }

    internal static class Engine
    {
        internal static readonly Dictionary<int, (string name, Action build)> scenes = new Dictionary<int, (string, Action)>();
        internal static readonly SceneData assets = new SceneData(-1, "Assets"), ddol = new SceneData(-1, "DontDestroyOnLoad");
        internal static SceneData active = new SceneData(-1, "");
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<Component> comps = new List<Component>();
        static readonly List<Component> deferred = new List<Component>();
        static int deferDepth;
        internal static readonly Stopwatch clock = Stopwatch.StartNew();
        static MainContext context;

        // ---- object registry -------------------------------------------------------------
        internal static void Register(GameObject g) { objects.Add(g); comps.Add(g.transform); }
        internal static void Added(Component c)
        {
            comps.Add(c);
            if (deferDepth > 0) { c.pendingAwake = true; deferred.Add(c); }
            else Refresh(c);
        }
        internal static void AdoptScene(Transform t, SceneData s) { foreach (var d in t.DepthFirst(true)) d.gameObject.scene = s; }
        internal static void DontDestroyOnLoad(Object target)
        {
            var g = target as GameObject ?? (target as Component)?.gameObject;
            // The whole root hierarchy moves to the persistent scene even when the target is a
            // child, whereas Unity warns that DontDestroyOnLoad only works for root GameObjects or
            // components on them and leaves the object where it is.
            if (g != null && g.scene != assets) AdoptScene(g.transform.root, ddol);
        }
        internal static IEnumerable<Object> FindObjects(Type t)
        {
            bool Live(GameObject g) => !g.destroyed && g.scene != assets && g.activeInHierarchy;
            if (t == typeof(GameObject)) return objects.Where(Live).ToList();
            return comps.Where(c => !c.destroyed && t.IsInstanceOfType(c) && Live(c.gameObject)).ToList();
        }

        internal static bool NeedsRect(Type t)
        {
            if (t == typeof(Canvas) || t == typeof(CanvasGroup)) return true;
            for (var b = t; b != null; b = b.BaseType) if (b.FullName == "UnityEngine.EventSystems.UIBehaviour") return true;
            return false;
        }
        internal static RectTransform MakeRect(GameObject g)
        {
            if (g.transform is RectTransform r) return r;
            var old = g.transform;
            var rt = new RectTransform { gameObject = g, parentT = old.parentT, children = old.children };
            rt.localRotation = old.localRotation; rt.localScale = old.localScale;
            if (old.parentT != null) old.parentT.children[old.parentT.children.FindIndex(x => ReferenceEquals(x, old))] = rt;
            foreach (var c in rt.children) c.parentT = rt;
            comps[comps.FindIndex(x => ReferenceEquals(x, old))] = rt;
            old.children = new List<Transform>(); old.parentT = null; old.destroyed = true;
            g.components[0] = rt;
            rt.localPosition = old.localPos;
            return rt;
        }

        // ---- lifecycle ---------------------------------------------------------------------
        internal static void Refresh(Component c)
        {
            if (c is Transform) return;
            while (!c.destroyed && !c.dying && !c.pendingAwake && c.go.scene != assets && !c.go.dying)
            {
                bool act = c.go.activeInHierarchy;
                if (act && !c.awoken) { c.awoken = true; Send(c, "Awake"); continue; }
                bool want = act && c.awoken && (!(c is Behaviour b) || b.enabled);
                if (want == c.running) break;
                c.running = want;
                if (!act && c is MonoBehaviour m) Coroutines.Stop(m, null, null);
                Send(c, want ? "OnEnable" : "OnDisable");
            }
            if (c is MonoBehaviour mb && !c.destroyed && !c.go.activeInHierarchy) Coroutines.Stop(mb, null, null);
        }
        internal static void RefreshHierarchy(Transform t)
        {
            foreach (var d in t.DepthFirst(true).ToList()) foreach (var c in d.gameObject.components.ToList()) Refresh(c);
        }

        /// <summary>Builds objects with Awake/OnEnable deferred until everything is built (scene load, Instantiate).</summary>
        internal static void Deferred(Action build)
        {
            deferDepth++;
            try { build(); }
            catch (Exception e) { LogException(e); }
            finally { deferDepth--; }
            if (deferDepth > 0) return;
            var list = deferred.ToList(); deferred.Clear();
            foreach (var c in list) Serialization.FillNulls(c);
            foreach (var c in list) c.pendingAwake = false;
            foreach (var c in list) Refresh(c);
        }

        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();
        internal static MethodInfo FindMethod(Type type, string name)
        {
            if (methods.TryGetValue((type, name), out var m)) return m;
            for (var t = type; t != null && m == null && t != typeof(Component); t = t.BaseType)
                m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return methods[(type, name)] = m;
        }
        internal static object Send(Component c, string message)
        {
            var m = FindMethod(c.GetType(), message);
            if (m == null) return null;
            try { return m.Invoke(c, null); }
            catch (Exception e) { LogException(e); return null; }
        }
        internal static void LogException(Exception e)
        {
            while ((e is TargetInvocationException || e is AggregateException) && e.InnerException != null) e = e.InnerException;
            Type t = e.TargetSite?.DeclaringType; string m = e.TargetSite?.Name;
            if (t != null && t.Name.StartsWith("<") && t.DeclaringType != null) { m = t.Name.Substring(1, t.Name.IndexOf('>') - 1); t = t.DeclaringType; }
            var site = t != null ? $" (in {t.Name}.{m})" : "";
            EngineHost.Print($"Exception: {e.GetType().Name}: {e.Message}{site}");
        }

        // ---- destruction ---------------------------------------------------------------------
        static readonly List<(float time, Object obj)> destroyQueue = new List<(float, Object)>();
        internal static void QueueDestroy(Object obj, float t) => destroyQueue.Add((Time.time + t, obj));
        internal static void DestroyNow(Object obj)
        {
            if (obj.destroyed || obj.dying) return;
            if (obj is GameObject g)
            {
                var all = g.transform.DepthFirst(true).ToList();
                foreach (var t in all) t.gameObject.dying = true;
                var cs = all.SelectMany(t => t.gameObject.components).ToList();
                foreach (var c in cs) { c.dying = true; if (c is MonoBehaviour m) Coroutines.Stop(m, null, null); if (c.running) { c.running = false; Send(c, "OnDisable"); } }
                foreach (var c in cs) if (c.awoken) Send(c, "OnDestroy");
                g.transform.parentT?.children.RemoveAll(x => ReferenceEquals(x, g.transform));
                foreach (var c in cs) c.destroyed = true;
                foreach (var t in all) t.gameObject.destroyed = true;
            }
            else if (obj is Component c && !(c is Transform))
            {
                c.dying = true;
                if (c is MonoBehaviour m) Coroutines.Stop(m, null, null);
                if (c.running) { c.running = false; Send(c, "OnDisable"); }
                if (c.awoken) Send(c, "OnDestroy");
                c.destroyed = true; c.go.components.RemoveAll(x => ReferenceEquals(x, c));
            }
            else if (!(obj is Component)) obj.destroyed = true;
        }

        // ---- scenes ----------------------------------------------------------------------------
        static readonly List<(AsyncOperation op, int index, string path)> loads = new List<(AsyncOperation, int, string)>();
        internal static void QueueLoad(AsyncOperation op, int index, string path) => loads.Add((op, index, path));
        internal static void LoadScene(int index, string path)
        {
            if (path != null)
            {
                // A scene given by path is built as one empty GameObject named after the file and
                // announced as loaded additively, unlike Unity, which loads the scene's own
                // contents.
                var s = new SceneData(-1, System.IO.Path.GetFileNameWithoutExtension(path), path);
                Deferred(() => new GameObject(s.name));
                SceneManager.RaiseLoaded(s.ToScene(), LoadSceneMode.Additive);
                return;
            }
            foreach (var g in objects.Where(g => g.transform.parent == null && g.scene != ddol && g.scene != assets && !g.destroyed).ToList()) DestroyNow(g);
            Compact();
            active = NewSceneData(index);
            BuildActive();
        }
        internal static SceneData NewSceneData(int index) =>
            scenes.TryGetValue(index, out var e) ? new SceneData(index, e.name) : throw new ArgumentException($"Scene with build index {index} is not in the build settings");
        internal static void BuildActive()
        {
            Deferred(scenes[active.buildIndex].build);
            SceneManager.RaiseLoaded(active.ToScene(), LoadSceneMode.Single);
        }

        internal static void RunInitializers(bool before)
        {
            try { Assembly.Load("Assembly-CSharp"); } catch { }
            var me = typeof(Engine).Assembly;
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (asm != me && !asm.GetReferencedAssemblies().Any(a => a.Name == me.GetName().Name)) continue;
                Type[] types;
                try { types = asm.GetTypes(); } catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                foreach (var m in types.SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)))
                {
                    var a = m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                    // Every load type other than AfterSceneLoad runs in the pass before the first
                    // scene is built, whereas Unity runs SubsystemRegistration,
                    // AfterAssembliesLoaded and BeforeSplashScreen at their own earlier points,
                    // though all of them still come ahead of the first scene load.
                    if (a == null || (a.loadType == RuntimeInitializeLoadType.AfterSceneLoad) == before) continue;
                    try { m.Invoke(null, null); } catch (Exception e) { LogException(e); }
                }
            }
        }

        // ---- the frame ---------------------------------------------------------------------------
        internal static void InstallContext()
        {
            context ??= new MainContext();
            context.mainThread = Thread.CurrentThread.ManagedThreadId;
            SynchronizationContext.SetSynchronizationContext(context);
        }

        internal static double lastFrame;
        internal static void RunFrame()
        {
            InstallContext();
            double now = clock.Elapsed.TotalSeconds;
            float real = Math.Min((float)(now - lastFrame), 1f / 3f); // Unity caps a frame at Time.maximumDeltaTime
            lastFrame = now;
            Time.frameCount++;
            Time.unscaledDeltaTime = real;
            Time.deltaTime = real * Time.timeScale; Time.time += Time.deltaTime;

            UnityEngine.InputSystem.InputHost.OnFrameStart();
            var snapshot = comps.Where(c => !(c is Transform)).ToList();
            foreach (var c in snapshot)
                if (c.running && !c.started && !c.destroyed)
                {
                    c.started = true;
                    if (Send(c, "Start") is System.Collections.IEnumerator e && c is MonoBehaviour m && m.gameObject.activeInHierarchy) m.StartCoroutine(e);
                }
            // No FixedUpdate is sent anywhere in this frame, whereas Unity calls FixedUpdate on a
            // fixed timestep before Update.
            foreach (var c in snapshot) if (c.running && c.started && !c.destroyed) Send(c, "Update");
            foreach (var c in snapshot) if (c.running && c.started && !c.destroyed) Send(c, "LateUpdate");
            // Coroutines waiting on yield null, WaitForSeconds or another coroutine resume here
            // after LateUpdate, whereas Unity resumes them after Update and before LateUpdate.
            Coroutines.Tick();
            context.RunPending();
            if (loads.Count > 0)
            {
                var pending = loads.ToList(); loads.Clear();
                foreach (var (op, index, path) in pending)
                {
                    try { LoadScene(index, path); } catch (Exception e) { LogException(e); }
                    op.Complete();
                }
            }
            try { UnityEngine.UI.LayoutHost.Run(); } catch (Exception e) { LogException(e); }
            Coroutines.EndOfFrame();
            var due = destroyQueue.Where(d => d.time <= Time.time).ToList();
            destroyQueue.RemoveAll(d => d.time <= Time.time);
            foreach (var (_, obj) in due) DestroyNow(obj);
            Compact();
            UnityEngine.InputSystem.InputHost.OnFrameEnd();
        }
        static void Compact() { comps.RemoveAll(c => c.destroyed); objects.RemoveAll(g => g.destroyed); }

        sealed class MainContext : SynchronizationContext
        {
            readonly ConcurrentQueue<(SendOrPostCallback d, object s)> queue = new ConcurrentQueue<(SendOrPostCallback, object)>();
            internal int mainThread;
            public override void Post(SendOrPostCallback d, object state) => queue.Enqueue((d, state));
            public override void Send(SendOrPostCallback d, object state)
            {
                if (Thread.CurrentThread.ManagedThreadId == mainThread) { d(state); return; }
                using var done = new ManualResetEventSlim();
                Post(s => { try { d(s); } finally { done.Set(); } }, state);
                done.Wait();
            }
            public override SynchronizationContext CreateCopy() => this;
            internal void RunPending()
            {
                for (int n = queue.Count; n > 0 && queue.TryDequeue(out var w); n--)
                    try { w.d(w.s); } catch (Exception e) { LogException(e); }
            }
        }
    }
}
