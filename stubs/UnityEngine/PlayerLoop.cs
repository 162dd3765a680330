// Stand-in for Unity's player loop (not Unity): the frame order, lifecycle messages, coroutines and yield
// instructions, Invoke, Destroy at the end of the frame, Time (virtual, 1/60 s a frame), Application, Debug,
// and EngineHost, the small API the start program and the tests drive the engine with.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>The host's API: start the engine with a scene, run frames, read the exit code.</summary>
    public static class EngineHost
    {
        static string s_ResourcesRoot;

        /// <summary>The Resources folder itself (Resources.Load paths are relative to it).</summary>
        public static string ResourcesRoot
        {
            get { return s_ResourcesRoot ?? (s_ResourcesRoot = FindResources()); }
            set { s_ResourcesRoot = value; }
        }

        /// <summary>Resets the engine, runs the game's [RuntimeInitializeOnLoadMethod] methods and loads the scene.</summary>
        public static void Start(Assembly game, Func<GameObject> loadScene) { EngineLoop.Start(game, loadScene); }

        /// <summary>One frame of the player loop (does nothing once the game has quit).</summary>
        public static void Frame() { EngineLoop.Frame(); }

        /// <summary>Runs frames until Application.Quit (or maxFrames); returns the quit code.</summary>
        public static int Run(int maxFrames = int.MaxValue)
        {
            for (int i = 0; i < maxFrames && !EngineLoop.s_Stopped; i++) EngineLoop.Frame();
            return EngineLoop.s_ExitCode;
        }

        public static bool QuitRequested { get { return EngineLoop.s_QuitRequested; } }
        public static int ExitCode { get { return EngineLoop.s_ExitCode; } }

        /// <summary>As when the OS opens the app through a link: sets Application.absoluteURL and raises deepLinkActivated.</summary>
        public static void OpenDeepLink(string url)
        {
            Application.s_AbsoluteURL = url ?? "";
            Application.RaiseDeepLink(url);
        }

        static string FindResources()
        {
            foreach (var start in new[] { Directory.GetCurrentDirectory(), AppContext.BaseDirectory })
                for (var dir = new DirectoryInfo(start); dir != null; dir = dir.Parent)
                    if (Directory.Exists(Path.Combine(dir.FullName, "Resources")) && File.Exists(Path.Combine(dir.FullName, "Moonmail2.csproj")))
                        return Path.Combine(dir.FullName, "Resources");
            return Path.Combine(Directory.GetCurrentDirectory(), "Resources");
        }
    }

    /// <summary>The loop and the object registry behind the object model.</summary>
    internal static class EngineLoop
    {
        // ---------------- state ----------------
        internal static bool s_QuitRequested, s_Stopped;
        internal static int s_ExitCode;
        internal static int s_MainThread = -1;
        internal static int CurrentNewObjectScene = Scene.MainHandle;
        static bool s_Unpaced;
        static readonly Stopwatch s_Wall = new Stopwatch();
        static bool s_InEndOfFrame;
        static long s_Serial;

        static readonly List<GameObject> s_GameObjects = new List<GameObject>();
        static int s_DeadGameObjects;
        static readonly List<MonoBehaviour> s_Behaviours = new List<MonoBehaviour>();   // sorted by (order, serial)
        static int s_DeadBehaviours;
        static readonly List<MonoBehaviour> s_StartQueue = new List<MonoBehaviour>();
        static readonly List<Coroutine> s_Coroutines = new List<Coroutine>();
        static readonly List<PendingInvoke> s_Invokes = new List<PendingInvoke>();
        static readonly List<Object> s_DestroyQueue = new List<Object>();
        static readonly List<KeyValuePair<double, Object>> s_DelayedDestroy = new List<KeyValuePair<double, Object>>();

        sealed class PendingInvoke { public MonoBehaviour target; public MethodInfo method; public double due; public long seq; }

        // ---------------- start / reset ----------------
        internal static void Start(Assembly game, Func<GameObject> loadScene)
        {
            Reset();
            s_MainThread = Thread.CurrentThread.ManagedThreadId;
            var methods = new List<KeyValuePair<MethodInfo, RuntimeInitializeLoadType>>();
            if (game != null)
            {
                Type[] types;
                try { types = game.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = Array.FindAll(e.Types, t => t != null); }
                foreach (Type t in types)
                    foreach (MethodInfo m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        var a = m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                        if (a != null && m.GetParameters().Length == 0 && !m.ContainsGenericParameters) methods.Add(new KeyValuePair<MethodInfo, RuntimeInitializeLoadType>(m, a.loadType));
                    }
            }
            RunInitializers(methods, RuntimeInitializeLoadType.SubsystemRegistration);
            RunInitializers(methods, RuntimeInitializeLoadType.BeforeSceneLoad);
            if (loadScene != null) loadScene();
            RunInitializers(methods, RuntimeInitializeLoadType.AfterSceneLoad);
            s_Wall.Restart();   // pacing counts from the first frame, as the start-up work is not frame time
        }

        static void RunInitializers(List<KeyValuePair<MethodInfo, RuntimeInitializeLoadType>> methods, RuntimeInitializeLoadType type)
        {
            foreach (var kv in methods)
            {
                if (kv.Value != type) continue;
                try { kv.Key.Invoke(null, null); }
                catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        static void Reset()
        {
            foreach (GameObject go in s_GameObjects)
            {
                go.m_Destroyed = true;
                foreach (Component c in go.m_Components) c.m_Destroyed = true;
            }
            s_GameObjects.Clear(); s_DeadGameObjects = 0;
            s_Behaviours.Clear(); s_DeadBehaviours = 0;
            s_StartQueue.Clear(); s_Coroutines.Clear(); s_Invokes.Clear();
            s_DestroyQueue.Clear(); s_DelayedDestroy.Clear();
            s_QuitRequested = false; s_Stopped = false; s_ExitCode = 0; s_InEndOfFrame = false;
            Time.Reset();
            Application.Reset();
            PlayerPrefs.Reset();
            s_Unpaced = Environment.GetEnvironmentVariable("MM2_UNPACED") == "1";
            InputHost.Reset();
            GraphicsHost.Reset();
            PlatformHost.Reset();
            s_Wall.Restart();
        }

        // ---------------- the frame ----------------
        internal static void Frame()
        {
            if (s_Stopped) return;
            if (s_MainThread < 0) s_MainThread = Thread.CurrentThread.ManagedThreadId;
            if (!s_Wall.IsRunning) s_Wall.Start();
            ProcessDestroys();   // what the host destroyed between frames goes first, as if at the end of the last frame
            Time.Advance();
            if (!s_Unpaced)
            {
                double ahead = Time.s_Realtime - s_Wall.Elapsed.TotalSeconds;
                if (ahead > 0.0005) Thread.Sleep(TimeSpan.FromSeconds(ahead));
            }
            InputHost.BeginFrame();
            RunStarts();
            MonoBehaviour[] snapshot = s_Behaviours.ToArray();
            foreach (MonoBehaviour mb in snapshot)
                if (!mb.m_Destroyed && mb.m_Started && mb.m_EnableCalled && mb.m_Messages.Update != null) Call(mb.m_Messages.Update, mb);
            RunCoroutines(false);
            RunInvokes();
            snapshot = s_Behaviours.ToArray();
            foreach (MonoBehaviour mb in snapshot)
                if (!mb.m_Destroyed && mb.m_Started && mb.m_EnableCalled && mb.m_Messages.LateUpdate != null) Call(mb.m_Messages.LateUpdate, mb);
            var gui = new List<Action>();
            snapshot = s_Behaviours.ToArray();
            foreach (MonoBehaviour mb in snapshot)
                if (!mb.m_Destroyed && mb.m_EnableCalled && mb.m_Messages.OnGUI != null)
                {
                    if (mb.m_OnGUIAction == null) { MonoBehaviour target = mb; mb.m_OnGUIAction = () => { if (target.m_EnableCalled && !target.m_Destroyed) target.m_Messages.OnGUI(target); }; }
                    gui.Add(mb.m_OnGUIAction);
                }
            InputHost.RunOnGUI(gui);
            s_InEndOfFrame = true;
            try { RunCoroutines(true); } finally { s_InEndOfFrame = false; }
            ProcessDestroys();
            if (s_QuitRequested)
            {
                snapshot = s_Behaviours.ToArray();
                foreach (MonoBehaviour mb in snapshot)
                    if (!mb.m_Destroyed && mb.m_Awoken && mb.m_Messages.OnApplicationQuit != null && mb.m_GameObject.activeInHierarchy) Call(mb.m_Messages.OnApplicationQuit, mb);
                PlayerPrefs.Flush();
                s_Stopped = true;
            }
            Compact();
        }

        static void RunStarts()
        {
            for (int pass = 0; pass < 64 && s_StartQueue.Count > 0; pass++)
            {
                var batch = new List<MonoBehaviour>();
                for (int i = s_StartQueue.Count - 1; i >= 0; i--)
                {
                    MonoBehaviour mb = s_StartQueue[i];
                    if (mb.m_Destroyed || mb.m_Started) { mb.m_InStartQueue = false; s_StartQueue.RemoveAt(i); continue; }
                    if (mb.m_EnableCalled) { mb.m_InStartQueue = false; s_StartQueue.RemoveAt(i); batch.Add(mb); }
                }
                if (batch.Count == 0) break;
                batch.Sort(CompareOrder);
                foreach (MonoBehaviour mb in batch)
                {
                    if (mb.m_Destroyed || mb.m_Started || !mb.m_EnableCalled) { if (!mb.m_Destroyed && !mb.m_Started) QueueStart(mb); continue; }
                    mb.m_Started = true;
                    var start = mb.m_Messages.Start;
                    if (start == null) continue;
                    object result = null;
                    try { result = start(mb); }
                    catch (Exception e) { Debug.LogException(e, mb); }
                    if (result is IEnumerator routine && !mb.m_Destroyed) StartCoroutine(mb, routine);
                }
            }
        }

        static int CompareOrder(MonoBehaviour a, MonoBehaviour b)
        {
            int c = a.m_ExecutionOrder.CompareTo(b.m_ExecutionOrder);
            return c != 0 ? c : a.m_Serial.CompareTo(b.m_Serial);
        }

        static void Compact()
        {
            if (s_DeadGameObjects > 64 && s_DeadGameObjects * 2 > s_GameObjects.Count) { s_GameObjects.RemoveAll(g => g.m_Destroyed); s_DeadGameObjects = 0; }
            if (s_DeadBehaviours > 32 && s_DeadBehaviours * 2 > s_Behaviours.Count) { s_Behaviours.RemoveAll(b => b.m_Destroyed); s_DeadBehaviours = 0; }
            if (s_Coroutines.Count > 0) s_Coroutines.RemoveAll(c => c.m_Done);
        }

        internal static void Call(Action<MonoBehaviour> message, MonoBehaviour mb)
        {
            try { message(mb); }
            catch (Exception e) { Debug.LogException(e, mb); }
        }

        // ---------------- messages ----------------
        internal sealed class Messages
        {
            /// <summary>
            /// Only these messages are looked up. Unlike Unity, this stub never sends FixedUpdate
            /// or any physics or collision message to a behaviour.
            /// </summary>
            public Action<MonoBehaviour> Awake, OnEnable, Update, LateUpdate, OnGUI, OnDisable, OnDestroy, OnApplicationQuit;
            public Func<MonoBehaviour, object> Start;
            public int Order;
        }

        static readonly Dictionary<Type, Messages> s_MessageCache = new Dictionary<Type, Messages>();

        internal static Messages MessagesFor(Type type)
        {
            lock (s_MessageCache)
            {
                if (s_MessageCache.TryGetValue(type, out Messages m)) return m;
                m = new Messages
                {
                    Awake = MessageAction(type, "Awake"), OnEnable = MessageAction(type, "OnEnable"), Update = MessageAction(type, "Update"),
                    LateUpdate = MessageAction(type, "LateUpdate"), OnGUI = MessageAction(type, "OnGUI"), OnDisable = MessageAction(type, "OnDisable"),
                    OnDestroy = MessageAction(type, "OnDestroy"), OnApplicationQuit = MessageAction(type, "OnApplicationQuit"),
                };
                MethodInfo start = FindMessage(type, "Start", typeof(MonoBehaviour));
                if (start != null)
                {
                    var p = Expression.Parameter(typeof(MonoBehaviour), "b");
                    Expression call = Expression.Call(Expression.Convert(p, start.DeclaringType), start);
                    Expression body = start.ReturnType == typeof(void)
                        ? (Expression)Expression.Block(call, Expression.Constant(null, typeof(object)))
                        : Expression.Convert(call, typeof(object));
                    m.Start = Expression.Lambda<Func<MonoBehaviour, object>>(body, p).Compile();
                }
                var order = type.GetCustomAttribute<DefaultExecutionOrderAttribute>(true);
                m.Order = order != null ? order.order : 0;
                s_MessageCache[type] = m;
                return m;
            }
        }

        static MethodInfo FindMessage(Type type, string name, Type stop)
        {
            for (Type k = type; k != null && k != stop && k != typeof(object); k = k.BaseType)
                foreach (MethodInfo mi in k.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (mi.Name == name && mi.GetParameters().Length == 0 && !mi.ContainsGenericParameters) return mi;
            return null;
        }

        static Action<MonoBehaviour> MessageAction(Type type, string name)
        {
            MethodInfo mi = FindMessage(type, name, typeof(MonoBehaviour));
            if (mi == null) return null;
            var p = Expression.Parameter(typeof(MonoBehaviour), "b");
            Expression call = Expression.Call(Expression.Convert(p, mi.DeclaringType), mi);
            if (mi.ReturnType != typeof(void)) call = Expression.Block(typeof(void), call);
            return Expression.Lambda<Action<MonoBehaviour>>(call, p).Compile();
        }

        internal static void SendScriptableMessage(ScriptableObject so, string name)
        {
            MethodInfo mi = FindMessage(so.GetType(), name, typeof(ScriptableObject));
            if (mi == null) return;
            try { mi.Invoke(so, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e, so); }
        }

        // ---------------- registry ----------------
        internal static void RegisterGameObject(GameObject go)
        {
            go.m_Serial = ++s_Serial;
            s_GameObjects.Add(go);
        }

        static void RegisterBehaviour(MonoBehaviour mb)
        {
            mb.m_Serial = ++s_Serial;
            mb.m_Messages = MessagesFor(mb.GetType());
            mb.m_ExecutionOrder = mb.m_Messages.Order;
            // Insert after every behaviour with an order <= this one (serials only grow).
            int lo = 0, hi = s_Behaviours.Count;
            while (lo < hi)
            {
                int mid = (lo + hi) >> 1;
                if (s_Behaviours[mid].m_ExecutionOrder <= mb.m_ExecutionOrder) lo = mid + 1; else hi = mid;
            }
            s_Behaviours.Insert(lo, mb);
        }

        internal static List<GameObject> SceneRoots(int handle)
        {
            var list = new List<GameObject>();
            if (handle == Scene.AssetHandle) return list;
            foreach (GameObject go in s_GameObjects)
                if (!go.m_Destroyed && go.m_Transform.m_Parent == null && go.m_SceneHandle == handle) list.Add(go);
            return list;
        }

        internal static GameObject FindGameObject(string name)
        {
            if (name == null) return null;
            if (name.IndexOf('/') >= 0)
            {
                bool rooted = name.StartsWith("/");
                string[] parts = name.Trim('/').Split('/');
                string rest = string.Join("/", parts, 1, parts.Length - 1);
                foreach (GameObject go in s_GameObjects)
                {
                    if (go.m_Destroyed || !go.InScene || go.m_Name != parts[0] || !go.activeInHierarchy) continue;
                    if (rooted && go.m_Transform.m_Parent != null) continue;
                    Transform t = rest.Length == 0 ? go.m_Transform : go.m_Transform.Find(rest);
                    if (t != null && t.m_GameObject.activeInHierarchy) return t.m_GameObject;
                }
                return null;
            }
            foreach (GameObject go in s_GameObjects)
                if (!go.m_Destroyed && go.m_Name == name && go.InScene && go.activeInHierarchy) return go;
            return null;
        }

        internal static T FindFirst<T>(FindObjectsInactive inactive) where T : Object
        {
            bool goType = typeof(T).IsAssignableFrom(typeof(GameObject));
            foreach (GameObject go in s_GameObjects)
            {
                if (go.m_Destroyed || !go.InScene) continue;
                if (inactive == FindObjectsInactive.Exclude && !go.activeInHierarchy) continue;
                if (goType && go is T g) return g;
                foreach (Component c in go.m_Components) if (!c.m_Destroyed && c is T t) return t;
            }
            return null;
        }

        internal static T[] FindAll<T>(FindObjectsInactive inactive, FindObjectsSortMode sort) where T : Object
        {
            var list = new List<T>();
            bool goType = typeof(T).IsAssignableFrom(typeof(GameObject));
            foreach (GameObject go in s_GameObjects)
            {
                if (go.m_Destroyed || !go.InScene) continue;
                if (inactive == FindObjectsInactive.Exclude && !go.activeInHierarchy) continue;
                if (goType && go is T g) list.Add(g);
                foreach (Component c in go.m_Components) if (!c.m_Destroyed && c is T t) list.Add(t);
            }
            if (sort == FindObjectsSortMode.InstanceID) list.Sort((a, b) => a.m_InstanceID.CompareTo(b.m_InstanceID));
            return list.ToArray();
        }

        // ---------------- components and activation ----------------
        internal static Component AddComponent(GameObject go, Type type)
        {
            if (Object.IsNullOrDestroyed(go)) throw new NullReferenceException("AddComponent on a destroyed GameObject.");
            if (type == null || !typeof(Component).IsAssignableFrom(type) || type.IsAbstract || type.ContainsGenericParameters)
            {
                Debug.LogError("AddComponent asking for invalid type " + (type == null ? "null" : type.FullName));
                return null;
            }
            if (type == typeof(Transform)) return null;
            for (Type t = type; t != null && t != typeof(Component); t = t.BaseType)
                if (t.IsDefined(typeof(DisallowMultipleComponentAttribute), false))
                    foreach (Component existing in go.m_Components)
                        if (!existing.m_Destroyed && t.IsInstanceOfType(existing))
                        {
                            Debug.LogWarning("Can't add component '" + type.Name + "' to " + go.m_Name + " because such a component is already added to the game object!");
                            return null;
                        }
            foreach (RequireComponent req in type.GetCustomAttributes<RequireComponent>(true))
                foreach (Type r in new[] { req.m_Type0, req.m_Type1, req.m_Type2 })
                    if (r != null && go.GetComponent(r) == null) AddComponent(go, r);

            Component c;
            try { c = (Component)Activator.CreateInstance(type, true); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); return null; }
            c.m_GameObject = go;
            go.m_Components.Add(c);
            if (c is MonoBehaviour mb)
            {
                RegisterBehaviour(mb);
                if (go.InScene && go.activeInHierarchy) Awaken(mb);
            }
            return c;
        }

        static void Awaken(MonoBehaviour mb)
        {
            if (mb.m_Destroyed) return;
            if (!mb.m_Awoken)
            {
                mb.m_Awoken = true;
                if (mb.m_Messages.Awake != null) Call(mb.m_Messages.Awake, mb);
                if (mb.m_Destroyed) return;
            }
            if (mb.m_Enabled && !mb.m_EnableCalled && mb.m_GameObject.activeInHierarchy)
            {
                mb.m_EnableCalled = true;
                if (mb.m_Messages.OnEnable != null) Call(mb.m_Messages.OnEnable, mb);
            }
            if (!mb.m_Started && !mb.m_Destroyed) QueueStart(mb);
        }

        static void QueueStart(MonoBehaviour mb)
        {
            if (mb.m_InStartQueue) return;
            mb.m_InStartQueue = true;
            s_StartQueue.Add(mb);
        }

        internal static void EnabledChanged(MonoBehaviour mb)
        {
            if (!mb.m_Awoken || mb.m_Destroyed || mb.m_GameObject == null || !mb.m_GameObject.InScene) return;
            if (mb.m_Enabled)
            {
                if (mb.m_EnableCalled || !mb.m_GameObject.activeInHierarchy) return;
                mb.m_EnableCalled = true;
                if (mb.m_Messages.OnEnable != null) Call(mb.m_Messages.OnEnable, mb);
                if (!mb.m_Started && !mb.m_Destroyed) QueueStart(mb);
            }
            else if (mb.m_EnableCalled)
            {
                mb.m_EnableCalled = false;
                if (mb.m_Messages.OnDisable != null) Call(mb.m_Messages.OnDisable, mb);
            }
        }

        internal static void SetActive(GameObject go, bool value)
        {
            if (Object.IsNullOrDestroyed(go) || go.m_ActiveSelf == value) return;
            bool was = go.activeInHierarchy;
            go.m_ActiveSelf = value;
            HierarchyActivityChanged(go, was);
        }

        internal static void HierarchyActivityChanged(GameObject go, bool was)
        {
            bool now = go.activeInHierarchy;
            if (was == now || !go.InScene) return;
            var list = new List<GameObject>();
            CollectActiveSubtree(go.m_Transform, list);
            if (now)
            {
                foreach (GameObject g in list)
                {
                    if (g.m_Destroyed || !g.activeInHierarchy) continue;
                    foreach (Component c in g.m_Components.ToArray())
                        if (c is MonoBehaviour mb && !mb.m_Destroyed && g.activeInHierarchy) Awaken(mb);
                }
            }
            else
            {
                DisableBehaviours(list);
            }
        }

        static void CollectActiveSubtree(Transform t, List<GameObject> list)
        {
            list.Add(t.m_GameObject);
            foreach (Transform child in t.m_Children) if (child.m_GameObject.m_ActiveSelf) CollectActiveSubtree(child, list);
        }

        static void CollectSubtree(Transform t, List<GameObject> list)
        {
            list.Add(t.m_GameObject);
            foreach (Transform child in t.m_Children) CollectSubtree(child, list);
        }

        // ---------------- destruction ----------------
        internal static void QueueDestroy(Object obj, float t)
        {
            if (Object.IsNullOrDestroyed(obj)) return;
            if (obj is Transform) { Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead."); return; }
            if (t > 0f) { s_DelayedDestroy.Add(new KeyValuePair<double, Object>(Time.s_Time + t, obj)); return; }
            s_DestroyQueue.Add(obj);
        }

        static void ProcessDestroys()
        {
            for (int i = s_DelayedDestroy.Count - 1; i >= 0; i--)
                if (s_DelayedDestroy[i].Key <= Time.s_Time) { s_DestroyQueue.Add(s_DelayedDestroy[i].Value); s_DelayedDestroy.RemoveAt(i); }
            for (int guard = 0; guard < 1000 && s_DestroyQueue.Count > 0; guard++)
            {
                Object[] batch = s_DestroyQueue.ToArray();
                s_DestroyQueue.Clear();
                foreach (Object o in batch) DestroyNow(o);
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if (Object.IsNullOrDestroyed(obj)) return;
            if (obj is GameObject go) DestroyGameObject(go);
            else if (obj is Transform) Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
            else if (obj is Component c) DestroyComponent(c);
            else obj.m_Destroyed = true;
        }

        // Stops the coroutines of every live behaviour on these objects and sends OnDisable to the enabled ones.
        static void DisableBehaviours(List<GameObject> list)
        {
            foreach (GameObject g in list)
                foreach (Component c in g.m_Components.ToArray())
                    if (c is MonoBehaviour mb && !mb.m_Destroyed)
                    {
                        StopAllCoroutines(mb);
                        if (mb.m_EnableCalled)
                        {
                            mb.m_EnableCalled = false;
                            if (mb.m_Messages.OnDisable != null) Call(mb.m_Messages.OnDisable, mb);
                        }
                    }
        }

        static void DestroyGameObject(GameObject go)
        {
            var list = new List<GameObject>();
            CollectSubtree(go.m_Transform, list);
            DisableBehaviours(list);
            foreach (GameObject g in list)
                foreach (Component c in g.m_Components.ToArray())
                    if (c is MonoBehaviour mb && !mb.m_Destroyed && mb.m_Awoken && mb.m_Messages.OnDestroy != null)
                        Call(mb.m_Messages.OnDestroy, mb);
            if (go.m_Destroyed) return;
            Transform parent = go.m_Transform.m_Parent;
            if (parent != null) parent.m_Children.Remove(go.m_Transform);
            foreach (GameObject g in list)
            {
                if (!g.m_Destroyed) s_DeadGameObjects++;
                g.m_Destroyed = true;
                foreach (Component c in g.m_Components)
                {
                    if (c is MonoBehaviour mb && !mb.m_Destroyed) { s_DeadBehaviours++; StopAllCoroutines(mb); }
                    c.m_Destroyed = true;
                }
            }
        }

        static void DestroyComponent(Component c)
        {
            if (c is MonoBehaviour mb)
            {
                StopAllCoroutines(mb);
                if (mb.m_EnableCalled)
                {
                    mb.m_EnableCalled = false;
                    if (mb.m_Messages.OnDisable != null) Call(mb.m_Messages.OnDisable, mb);
                }
                if (mb.m_Awoken && !mb.m_Destroyed && mb.m_Messages.OnDestroy != null) Call(mb.m_Messages.OnDestroy, mb);
                if (mb.m_Destroyed) return;
                s_DeadBehaviours++;
            }
            c.m_Destroyed = true;
            if (c.m_GameObject != null) c.m_GameObject.m_Components.Remove(c);
        }

        // ---------------- Instantiate ----------------
        internal static Object Instantiate(Object original, Transform parent, bool worldPositionStays)
        {
            if (Object.IsNullOrDestroyed(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is GameObject go) return CloneGameObject(go, parent, worldPositionStays);
            if (original is Component comp)
            {
                GameObject src = comp.m_GameObject;
                int index = src.m_Components.IndexOf(comp);
                GameObject clone = CloneGameObject(src, parent, worldPositionStays);
                return index >= 0 && index < clone.m_Components.Count ? clone.m_Components[index] : null;
            }
            Object copy = original.CloneRaw();
            copy.m_InstanceID = new Object().m_InstanceID;
            copy.m_Destroyed = false;
            copy.m_Name = original.m_Name + "(Clone)";
            CopyFields(copy, null);
            return copy;
        }

        static GameObject CloneGameObject(GameObject src, Transform parent, bool worldPositionStays)
        {
            var map = new Dictionary<object, Object>(ReferenceEqualityComparer.Instance);
            var behaviours = new List<MonoBehaviour>();
            var clones = new List<Component>();
            GameObject root = CloneNode(src, map, behaviours, clones);
            root.m_Name = src.m_Name + "(Clone)";
            foreach (Component c in clones) CopyFields(c, map);

            Transform st = src.m_Transform, rt = root.m_Transform;
            if (parent == null || worldPositionStays)
            {
                rt.m_LocalPosition = st.position;
                rt.m_LocalRotation = st.rotation;
                rt.m_LocalScale = parent == null ? st.m_LocalScale : st.lossyScale;
            }
            else
            {
                rt.m_LocalPosition = st.m_LocalPosition;
                rt.m_LocalRotation = st.m_LocalRotation;
                rt.m_LocalScale = st.m_LocalScale;
            }
            rt.ForceDirty();
            if (parent != null && !parent.m_Destroyed)
            {
                // Attach without messages: nothing of the clone has been awoken yet.
                if (worldPositionStays)
                {
                    Vector3 wp = rt.m_LocalPosition, ls = rt.m_LocalScale; Quaternion wr = rt.m_LocalRotation;
                    rt.m_Parent = parent; parent.m_Children.Add(rt); rt.ForceDirty();
                    Vector3 ps = parent.lossyScale;
                    rt.m_LocalScale = new Vector3(ps.x == 0f ? ls.x : ls.x / ps.x, ps.y == 0f ? ls.y : ls.y / ps.y, ps.z == 0f ? ls.z : ls.z / ps.z);
                    rt.m_LocalRotation = Quaternion.Inverse(parent.rotation) * wr;
                    rt.m_LocalPosition = parent.worldToLocalMatrix.MultiplyPoint3x4(wp);
                }
                else { rt.m_Parent = parent; parent.m_Children.Add(rt); }
                rt.ForceDirty();
            }
            foreach (MonoBehaviour mb in behaviours) RegisterBehaviour(mb);
            if (root.InScene && root.activeInHierarchy)
            {
                var list = new List<GameObject>();
                CollectActiveSubtree(rt, list);
                foreach (GameObject g in list)
                    foreach (Component c in g.m_Components.ToArray())
                        if (c is MonoBehaviour mb && !mb.m_Destroyed && g.activeInHierarchy) Awaken(mb);
            }
            return root;
        }

        static GameObject CloneNode(GameObject src, Dictionary<object, Object> map, List<MonoBehaviour> behaviours, List<Component> clones)
        {
            var go = new GameObject(src.m_Name, Scene.MainHandle);
            go.m_ActiveSelf = src.m_ActiveSelf;
            go.m_Layer = src.m_Layer;
            go.m_Tag = src.m_Tag;
            go.hideFlags = src.hideFlags;
            map[src] = go;
            map[src.m_Transform] = go.m_Transform;
            go.m_Transform.m_LocalPosition = src.m_Transform.m_LocalPosition;
            go.m_Transform.m_LocalRotation = src.m_Transform.m_LocalRotation;
            go.m_Transform.m_LocalScale = src.m_Transform.m_LocalScale;
            foreach (Component c in src.m_Components)
            {
                if (c is Transform || c.m_Destroyed) continue;
                var clone = (Component)c.CloneRaw();
                clone.m_InstanceID = new Object().m_InstanceID;
                clone.m_Destroyed = false;
                clone.m_GameObject = go;
                if (clone is MonoBehaviour mb)
                {
                    mb.m_Awoken = mb.m_Started = mb.m_EnableCalled = mb.m_InStartQueue = false;
                    mb.m_Coroutines = null;
                    mb.m_OnGUIAction = null;
                    behaviours.Add(mb);
                }
                go.m_Components.Add(clone);
                clones.Add(clone);
                map[c] = clone;
            }
            foreach (Transform child in src.m_Transform.m_Children)
            {
                GameObject cc = CloneNode(child.m_GameObject, map, behaviours, clones);
                cc.m_Transform.m_Parent = go.m_Transform;
                go.m_Transform.m_Children.Add(cc.m_Transform);
            }
            return go;
        }

        static readonly Dictionary<Type, FieldInfo[]> s_CloneFields = new Dictionary<Type, FieldInfo[]>();

        static FieldInfo[] CloneFields(Type type)
        {
            lock (s_CloneFields)
            {
                if (s_CloneFields.TryGetValue(type, out FieldInfo[] fields)) return fields;
                var list = new List<FieldInfo>();
                for (Type t = type; t != null && t != typeof(Object) && t != typeof(Component) && t != typeof(Behaviour) && t != typeof(MonoBehaviour); t = t.BaseType)
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        Type ft = f.FieldType;
                        if (typeof(Object).IsAssignableFrom(ft) || ft.IsArray || ft == typeof(object) || (ft.IsGenericType && IsCopiedCollection(ft.GetGenericTypeDefinition())))
                            list.Add(f);
                    }
                fields = list.ToArray();
                s_CloneFields[type] = fields;
                return fields;
            }
        }

        static bool IsCopiedCollection(Type def) { return def == typeof(List<>) || def == typeof(Dictionary<,>) || def == typeof(HashSet<>); }

        /// <summary>After a memberwise copy: remaps references into the copied hierarchy and gives the copy its own arrays and collections.</summary>
        static void CopyFields(Object copy, Dictionary<object, Object> map)
        {
            foreach (FieldInfo f in CloneFields(copy.GetType()))
            {
                object v = f.GetValue(copy);
                if (v == null) continue;
                if (v is Object o)
                {
                    if (map != null && map.TryGetValue(o, out Object mapped)) f.SetValue(copy, mapped);
                    continue;
                }
                if (v is Array arr)
                {
                    var a2 = (Array)arr.Clone();
                    if (a2.Rank == 1 && !a2.GetType().GetElementType().IsValueType)
                        for (int i = 0; i < a2.Length; i++)
                        {
                            object e = a2.GetValue(i);
                            if (e is Array inner) a2.SetValue(inner.Clone(), i);
                            else if (map != null && e is Object eo && map.TryGetValue(eo, out Object me)) a2.SetValue(me, i);
                        }
                    f.SetValue(copy, a2);
                    continue;
                }
                Type vt = v.GetType();
                if (vt.IsGenericType && IsCopiedCollection(vt.GetGenericTypeDefinition()))
                {
                    object c2 = Activator.CreateInstance(vt, v);
                    if (c2 is IList list)
                        for (int i = 0; i < list.Count; i++)
                        {
                            if (list[i] is Array inner) list[i] = inner.Clone();
                            else if (map != null && list[i] is Object e && map.TryGetValue(e, out Object me)) list[i] = me;
                        }
                    f.SetValue(copy, c2);
                }
            }
        }

        // ---------------- coroutines ----------------
        internal static Coroutine StartCoroutine(MonoBehaviour mb, IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (mb.m_Destroyed || mb.m_GameObject == null || !mb.m_GameObject.activeInHierarchy || !mb.m_GameObject.InScene)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + mb.name + "' is inactive!");
                return null;
            }
            var co = new Coroutine { m_Routine = routine, m_Owner = mb };
            (mb.m_Coroutines ?? (mb.m_Coroutines = new List<Coroutine>())).Add(co);
            s_Coroutines.Add(co);
            Step(co);
            return co;
        }

        internal static void StopCoroutine(MonoBehaviour mb, Coroutine co)
        {
            if (co == null || co.m_Owner != mb) return;
            Stop(co);
        }

        internal static void StopAllCoroutines(MonoBehaviour mb)
        {
            if (mb.m_Coroutines == null || mb.m_Coroutines.Count == 0) return;
            foreach (Coroutine co in mb.m_Coroutines.ToArray()) Stop(co);
        }

        static void Stop(Coroutine co)
        {
            if (co.m_Done) return;
            co.m_Done = true;
            co.m_Owner.m_Coroutines?.Remove(co);
            (co.m_Routine as IDisposable)?.Dispose();
        }

        static void Finish(Coroutine co)
        {
            if (co.m_Done) return;
            co.m_Done = true;
            co.m_Owner.m_Coroutines?.Remove(co);
            if (co.m_Waiters == null) return;
            foreach (Coroutine w in co.m_Waiters.ToArray())
            {
                if (w.m_Done || w.m_Wait != Coroutine.Wait.Child) continue;
                MonoBehaviour o = w.m_Owner;
                if (o.m_Destroyed || !o.m_GameObject.activeInHierarchy) { Stop(w); continue; }
                Step(w);
            }
        }

        static void Step(Coroutine co)
        {
            for (int guard = 0; ; guard++)
            {
                bool more;
                try { more = co.m_Routine.MoveNext(); }
                catch (Exception e) { Debug.LogException(e, co.m_Owner); Finish(co); return; }
                if (co.m_Done) return;          // stopped from inside its own step
                if (!more) { Finish(co); return; }
                if (SetWait(co, co.m_Routine.Current)) return;
                if (guard > 100000) { co.m_Wait = Coroutine.Wait.NextFrame; co.m_WaitFrame = Time.s_FrameCount + 1; return; }
            }
        }

        /// <summary>Records what the coroutine waits for; false when it may go on at once.</summary>
        static bool SetWait(Coroutine co, object y)
        {
            int frame = Time.s_FrameCount;
            co.m_WaitFrame = frame + 1;
            co.m_Pred = null;
            switch (y)
            {
                case null:
                    co.m_Wait = Coroutine.Wait.NextFrame; return true;
                case WaitForSeconds w:
                    co.m_Wait = Coroutine.Wait.Seconds; co.m_Target = Time.s_Time + w.m_Seconds; return true;
                case WaitForSecondsRealtime r:
                    co.m_Wait = Coroutine.Wait.Realtime; co.m_Target = Time.s_Realtime + r.m_Seconds; return true;
                case WaitForEndOfFrame _:
                    co.m_Wait = Coroutine.Wait.EndOfFrame; co.m_WaitFrame = s_InEndOfFrame ? frame + 1 : frame; return true;
                case WaitUntil u:
                    if (u.m_Predicate()) return false;
                    co.m_Wait = Coroutine.Wait.Until; co.m_Pred = u.m_Predicate; return true;
                case WaitWhile ww:
                    if (!ww.m_Predicate()) return false;
                    co.m_Wait = Coroutine.Wait.While; co.m_Pred = ww.m_Predicate; return true;
                case Coroutine child:
                    if (child.m_Done) return false;
                    co.m_Wait = Coroutine.Wait.Child;
                    (child.m_Waiters ?? (child.m_Waiters = new List<Coroutine>())).Add(co);
                    return true;
                case IEnumerator nested:
                    {
                        Coroutine c = StartCoroutine(co.m_Owner, nested);
                        if (c == null || c.m_Done) return false;
                        co.m_Wait = Coroutine.Wait.Child;
                        (c.m_Waiters ?? (c.m_Waiters = new List<Coroutine>())).Add(co);
                        return true;
                    }
                default:
                    co.m_Wait = Coroutine.Wait.NextFrame; return true;
            }
        }

        static void RunCoroutines(bool endOfFrame)
        {
            if (s_Coroutines.Count == 0) return;
            Coroutine[] snapshot = s_Coroutines.ToArray();
            int frame = Time.s_FrameCount;
            foreach (Coroutine co in snapshot)
            {
                if (co.m_Done) continue;
                MonoBehaviour o = co.m_Owner;
                if (o.m_Destroyed || !o.m_GameObject.activeInHierarchy) { Stop(co); continue; }
                bool ready;
                if (endOfFrame) ready = co.m_Wait == Coroutine.Wait.EndOfFrame && frame >= co.m_WaitFrame;
                else
                {
                    switch (co.m_Wait)
                    {
                        case Coroutine.Wait.NextFrame: ready = frame >= co.m_WaitFrame; break;
                        case Coroutine.Wait.Seconds: ready = frame >= co.m_WaitFrame && Time.s_Time >= co.m_Target; break;
                        case Coroutine.Wait.Realtime: ready = frame >= co.m_WaitFrame && Time.s_Realtime >= co.m_Target; break;
                        case Coroutine.Wait.Until:
                        case Coroutine.Wait.While:
                            if (frame < co.m_WaitFrame) { ready = false; break; }
                            try { bool p = co.m_Pred(); ready = co.m_Wait == Coroutine.Wait.Until ? p : !p; }
                            catch (Exception e) { Debug.LogException(e, o); Finish(co); continue; }
                            break;
                        default: ready = false; break;
                    }
                }
                if (ready) Step(co);
            }
        }

        // ---------------- Invoke ----------------
        static long s_InvokeSeq;

        internal static void Invoke(MonoBehaviour mb, string methodName, float time)
        {
            MethodInfo m = null;
            for (Type t = mb.GetType(); t != null && m == null && t != typeof(MonoBehaviour); t = t.BaseType)
                foreach (MethodInfo mi in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (mi.Name == methodName && mi.GetParameters().Length == 0) { m = mi; break; }
            if (m == null) { Debug.LogError("Trying to Invoke method: " + mb.GetType().Name + "." + methodName + " couldn't be called."); return; }
            s_Invokes.Add(new PendingInvoke { target = mb, method = m, due = Time.s_Time + Math.Max(0f, time), seq = ++s_InvokeSeq });
        }

        static void RunInvokes()
        {
            if (s_Invokes.Count == 0) return;
            var due = new List<PendingInvoke>();
            for (int i = s_Invokes.Count - 1; i >= 0; i--)
            {
                PendingInvoke p = s_Invokes[i];
                if (p.target.m_Destroyed) { s_Invokes.RemoveAt(i); continue; }
                if (p.due <= Time.s_Time) { due.Add(p); s_Invokes.RemoveAt(i); }
            }
            due.Sort((a, b) => a.due != b.due ? a.due.CompareTo(b.due) : a.seq.CompareTo(b.seq));
            foreach (PendingInvoke p in due)
            {
                if (p.target.m_Destroyed) continue;
                try { p.method.Invoke(p.target, null); }
                catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e, p.target); }
            }
        }
    }

    // ---------------- yield instructions ----------------
    public class YieldInstruction { }

    /// <summary>A running coroutine, as StartCoroutine returns it; yield it to wait for it to finish.</summary>
    public sealed class Coroutine : YieldInstruction
    {
        internal enum Wait { NextFrame, Seconds, Realtime, EndOfFrame, Until, While, Child }
        internal IEnumerator m_Routine;
        internal MonoBehaviour m_Owner;
        internal bool m_Done;
        internal Wait m_Wait;
        internal int m_WaitFrame;
        internal double m_Target;
        internal Func<bool> m_Pred;
        internal List<Coroutine> m_Waiters;
        internal Coroutine() { }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }

    public sealed class WaitForSecondsRealtime : YieldInstruction
    {
        internal readonly float m_Seconds;
        public WaitForSecondsRealtime(float time) { m_Seconds = time; }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction
    {
        public WaitForEndOfFrame() { }
    }

    public sealed class WaitUntil : YieldInstruction
    {
        internal readonly Func<bool> m_Predicate;
        public WaitUntil(Func<bool> predicate) { m_Predicate = predicate; }
    }

    public sealed class WaitWhile : YieldInstruction
    {
        internal readonly Func<bool> m_Predicate;
        public WaitWhile(Func<bool> predicate) { m_Predicate = predicate; }
    }

    // ---------------- Time ----------------
    /// <summary>Virtual time: each frame adds 1/60 s (or captureDeltaTime) to every clock.</summary>
    public class Time
    {
        internal static double s_Time, s_UnscaledTime, s_Realtime;
        internal static int s_FrameCount;
        static float s_DeltaTime, s_UnscaledDeltaTime, s_TimeScale = 1f, s_CaptureDeltaTime, s_MaximumDeltaTime = 1f / 3f, s_FixedDeltaTime = 0.02f;

        internal static void Reset()
        {
            s_Time = s_UnscaledTime = s_Realtime = 0;
            s_FrameCount = 0;
            s_DeltaTime = s_UnscaledDeltaTime = 0f;
            s_TimeScale = 1f; s_CaptureDeltaTime = 0f; s_MaximumDeltaTime = 1f / 3f; s_FixedDeltaTime = 0.02f;
        }

        internal static void Advance()
        {
            // Unlike Unity, where deltaTime is the measured length of the last frame, each frame
            // here adds exactly captureDeltaTime, or 1/60 s when that is 0. So 60 frames always
            // make one second of unscaled time, whatever the wall clock did.
            float dt = s_CaptureDeltaTime > 0f ? s_CaptureDeltaTime : 1f / 60f;
            s_FrameCount++;
            s_UnscaledDeltaTime = dt;
            s_DeltaTime = dt * s_TimeScale;
            s_Time += s_DeltaTime;
            s_UnscaledTime += dt;
            // realtimeSinceStartup moves by the same virtual step here instead of reading the wall
            // clock as in Unity. With timeScale 0, Time.time stops while this clock still gains
            // 1/60 s a frame, so a WaitForSecondsRealtime of 1 s ends after 60 frames however long
            // those frames took.
            s_Realtime += dt;
        }

        public static float time { get { return (float)s_Time; } }
        public static float unscaledTime { get { return (float)s_UnscaledTime; } }
        public static float deltaTime { get { return s_DeltaTime; } }
        public static float unscaledDeltaTime { get { return s_UnscaledDeltaTime; } }
        public static float realtimeSinceStartup { get { return (float)s_Realtime; } }
        public static double realtimeSinceStartupAsDouble { get { return s_Realtime; } }
        public static int frameCount { get { return s_FrameCount; } }
        public static float timeScale { get { return s_TimeScale; } set { s_TimeScale = Math.Max(0f, value); } }
        public static float captureDeltaTime { get { return s_CaptureDeltaTime; } set { s_CaptureDeltaTime = Math.Max(0f, value); } }
        public static int captureFramerate
        {
            get { return s_CaptureDeltaTime > 0f ? (int)Math.Round(1.0 / s_CaptureDeltaTime) : 0; }
            set { s_CaptureDeltaTime = value > 0 ? 1f / value : 0f; }
        }
        /// <summary>
        /// Stored only: Advance never reads it. Unity caps deltaTime at this value after a long
        /// frame.
        /// </summary>
        public static float maximumDeltaTime { get { return s_MaximumDeltaTime; } set { s_MaximumDeltaTime = value; } }
        /// <summary>
        /// Stored only: this stub runs no fixed-timestep loop, whereas Unity uses this value to
        /// schedule FixedUpdate.
        /// </summary>
        public static float fixedDeltaTime { get { return s_FixedDeltaTime; } set { s_FixedDeltaTime = value; } }
    }

    // ---------------- Application ----------------
    public class Application
    {
        internal static string s_AbsoluteURL = "";
        static bool s_RunInBackground;
        static int s_TargetFrameRate = -1;

        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        public static event Action<string> deepLinkActivated;

        internal static void Reset()
        {
            s_AbsoluteURL = "";
            s_RunInBackground = false;
            s_TargetFrameRate = -1;
            logMessageReceived = null;
            deepLinkActivated = null;
        }

        internal static void RaiseLog(string condition, string stackTrace, LogType type)
        {
            var h = logMessageReceived;
            if (h == null) return;
            try { h(condition, stackTrace, type); } catch (Exception) { }
        }

        internal static void RaiseDeepLink(string url)
        {
            var h = deepLinkActivated;
            if (h != null) h(url);
        }

        /// <summary>
        /// isPlaying, isEditor and isFocused return fixed values here, while Unity reports the real
        /// play mode, editor and window-focus state.
        /// </summary>
        public static bool isPlaying { get { return true; } }
        public static bool isEditor { get { return false; } }
        public static bool isFocused { get { return true; } }
        public static bool isBatchMode { get { return Array.IndexOf(Environment.GetCommandLineArgs(), "-batchmode") >= 0; } }
        /// <summary>
        /// Stored only, with no effect on the loop in this stub. In Unity it decides whether the
        /// player keeps updating while it is not focused.
        /// </summary>
        public static bool runInBackground { get { return s_RunInBackground; } set { s_RunInBackground = value; } }
        /// <summary>
        /// Stored only: Frame paces by the virtual clock, sleeping whenever Time runs ahead of the
        /// stopwatch, and never reads this value. Unity paces frames to it.
        /// </summary>
        public static int targetFrameRate { get { return s_TargetFrameRate; } set { s_TargetFrameRate = value; } }
        /// <summary>
        /// A fixed string, unlike Unity, which reports the version of the running engine.
        /// </summary>
        public static string unityVersion { get { return "6000.0.0f1"; } }
        public static string buildGUID { get { return "00000000000000000000000000000000"; } }
        public static string absoluteURL { get { return s_AbsoluteURL; } }
        /// <summary>
        /// Fixed whatever machine the stub runs on, unlike Unity, which reports the platform it is
        /// actually running on.
        /// </summary>
        public static RuntimePlatform platform { get { return (RuntimePlatform)13; } }   // LinuxPlayer

        /// <summary>Unity's data folder; the stand-in gives the folder that holds Resources/.</summary>
        public static string dataPath
        {
            get
            {
                string root = EngineHost.ResourcesRoot;
                string parent = root != null ? Path.GetDirectoryName(Path.GetFullPath(root).TrimEnd('/', '\\')) : null;
                return (parent ?? AppContext.BaseDirectory).Replace('\\', '/');
            }
        }

        /// <summary>MM2_PERSISTENT_DATA_PATH, or a folder under the user's data folder.</summary>
        public static string persistentDataPath
        {
            get
            {
                string p = Environment.GetEnvironmentVariable("MM2_PERSISTENT_DATA_PATH");
                if (string.IsNullOrEmpty(p))
                {
                    string baseDir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                    if (string.IsNullOrEmpty(baseDir)) baseDir = Path.GetTempPath();
                    p = Path.Combine(baseDir, "Moonmail2");
                }
                try { Directory.CreateDirectory(p); } catch (Exception) { }
                return p;
            }
        }

        public static void Quit() { Quit(0); }
        public static void Quit(int exitCode) { EngineLoop.s_QuitRequested = true; EngineLoop.s_ExitCode = exitCode; }

        /// <summary>The stand-in opens nothing.</summary>
        public static void OpenURL(string url) { }
    }

    // ---------------- Debug ----------------
    public enum LogType { Error = 0, Assert = 1, Warning = 2, Log = 3, Exception = 4 }
    public enum LogOption { None = 0, NoStacktrace = 1 }

    /// <summary>Logs to standard output ("Warning: "/"Error: " prefixes) and raises Application.logMessageReceived.</summary>
    public class Debug
    {
        static readonly object s_Lock = new object();
        [ThreadStatic] static int t_Depth;

        public static void Log(object message) { Write(LogType.Log, Text(message), null, LogOption.None); }
        /// <summary>
        /// This overload and the other Log, LogWarning, LogError and LogFormat calls that take a
        /// context drop it. Unity ties the console entry to that object so it can be selected from
        /// the log.
        /// </summary>
        public static void Log(object message, Object context) { Write(LogType.Log, Text(message), null, LogOption.None); }
        public static void LogWarning(object message) { Write(LogType.Warning, Text(message), null, LogOption.None); }
        public static void LogWarning(object message, Object context) { Write(LogType.Warning, Text(message), null, LogOption.None); }
        public static void LogError(object message) { Write(LogType.Error, Text(message), null, LogOption.None); }
        public static void LogError(object message, Object context) { Write(LogType.Error, Text(message), null, LogOption.None); }
        public static void LogException(Exception exception) { LogException(exception, null); }
        public static void LogException(Exception exception, Object context)
        {
            if (exception == null) { Write(LogType.Exception, "Null", null, LogOption.None); return; }
            Write(LogType.Exception, exception.GetType().Name + ": " + exception.Message, exception.ToString(), LogOption.None, exception.StackTrace ?? "");
        }
        public static void LogFormat(LogType logType, LogOption logOptions, Object context, string format, params object[] args)
        {
            Write(logType, args == null || args.Length == 0 ? format : string.Format(format, args), null, logOptions);
        }

        static string Text(object message) { return message == null ? "Null" : message.ToString(); }

        static void Write(LogType type, string condition, string printed, LogOption options, string stackTrace = null)
        {
            string prefix = type == LogType.Log ? "" : type == LogType.Warning ? "Warning: " : "Error: ";
            lock (s_Lock) Console.Out.WriteLine(prefix + (printed ?? condition));
            if (Thread.CurrentThread.ManagedThreadId != EngineLoop.s_MainThread && EngineLoop.s_MainThread >= 0) return;
            if (t_Depth > 4) return;
            if (stackTrace == null)
                stackTrace = (options & LogOption.NoStacktrace) != 0 || type == LogType.Log || type == LogType.Warning ? "" : new StackTrace(2, true).ToString();
            t_Depth++;
            try { Application.RaiseLog(condition, stackTrace, type); }
            finally { t_Depth--; }
        }
    }
}
