// Stand-in for Unity's object model (not Unity): Object, GameObject, Component, Behaviour, MonoBehaviour,
// Transform, ScriptableObject, LayerMask, scenes and the attributes the game uses; only the members the game
// calls, behaving as Unity's documented API does. Lifecycle messages are sent by the loop in PlayerLoop.cs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's object model. Engine objects compare equal to null once they are marked
    /// destroyed. A GameObject is created with its Transform as the first entry of its component
    /// list. Transforms keep parent and child links and cache their world matrices, which are
    /// cleared down the hierarchy whenever a local value or the parent changes. Destruction,
    /// cloning, finding, activation, messages and coroutines are handed to EngineLoop. A scene is
    /// an integer handle stored on each root GameObject.
    /// </summary>
    [Flags]
    public enum HideFlags
    {
        None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8,
        DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61,
    }

    public enum FindObjectsSortMode { None = 0, InstanceID = 1 }
    public enum FindObjectsInactive { Exclude = 0, Include = 1 }
    public enum PrimitiveType { Sphere = 0, Capsule = 1, Cylinder = 2, Cube = 3, Plane = 4, Quad = 5 }

    /// <summary>Base of everything the engine owns. A destroyed object compares equal to null, as in Unity.</summary>
    public class Object
    {
        static int s_NextInstanceId;
        internal int m_InstanceID;
        internal bool m_Destroyed;
        internal string m_Name = "";
        HideFlags m_HideFlags;

        public Object() { m_InstanceID = System.Threading.Interlocked.Increment(ref s_NextInstanceId); }

        public string name
        {
            get { return this is Component c ? (c.m_GameObject != null ? c.m_GameObject.m_Name : "") : m_Name; }
            set { if (this is Component c) { if (c.m_GameObject != null) c.m_GameObject.m_Name = value ?? ""; } else m_Name = value ?? ""; }
        }

        public HideFlags hideFlags { get { return m_HideFlags; } set { m_HideFlags = value; } }

        public int GetInstanceID() { return m_InstanceID; }

        internal static bool IsNullOrDestroyed(Object o) { return (object)o == null || o.m_Destroyed; }

        public static bool operator ==(Object x, Object y)
        {
            bool xn = IsNullOrDestroyed(x), yn = IsNullOrDestroyed(y);
            if (xn || yn) return xn && yn;
            return ReferenceEquals(x, y);
        }
        public static bool operator !=(Object x, Object y) { return !(x == y); }
        public static implicit operator bool(Object exists) { return !IsNullOrDestroyed(exists); }

        public override bool Equals(object other)
        {
            if (other == null) return IsNullOrDestroyed(this);
            Object o = other as Object;
            if ((object)o == null) return false;
            return this == o;
        }
        public override int GetHashCode() { return m_InstanceID; }
        public override string ToString() { return name + " (" + GetType().FullName + ")"; }

        // ---- destruction ----
        public static void Destroy(Object obj, float t = 0f) { EngineLoop.QueueDestroy(obj, t); }
        /// <summary>
        /// allowDestroyingAssets is never passed on. Unity refuses to destroy an asset through
        /// DestroyImmediate unless that flag is true, while this stub hands every object straight
        /// to EngineLoop.DestroyNow.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets = false) { EngineLoop.DestroyNow(obj); }

        public static void DontDestroyOnLoad(Object target)
        {
            if (IsNullOrDestroyed(target)) return;
            GameObject go = target as GameObject ?? (target as Component)?.m_GameObject;
            if (go == null) return;
            if (go.m_Transform.m_Parent != null) { Debug.LogWarning("DontDestroyOnLoad only works for root GameObjects or components on root GameObjects."); return; }
            if (go.m_SceneHandle != Scene.AssetHandle) go.m_SceneHandle = Scene.DontDestroyHandle;
        }

        // ---- cloning ----
        public static T Instantiate<T>(T original) where T : Object { return (T)EngineLoop.Instantiate(original, null, false); }
        public static T Instantiate<T>(T original, Transform parent) where T : Object { return (T)EngineLoop.Instantiate(original, parent, false); }
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object { return (T)EngineLoop.Instantiate(original, parent, worldPositionStays); }

        internal Object CloneRaw() { return (Object)MemberwiseClone(); }

        // ---- finding ----
        public static T FindFirstObjectByType<T>() where T : Object { return EngineLoop.FindFirst<T>(FindObjectsInactive.Exclude); }
        public static T FindAnyObjectByType<T>() where T : Object { return EngineLoop.FindFirst<T>(FindObjectsInactive.Exclude); }
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object { return EngineLoop.FindAll<T>(FindObjectsInactive.Exclude, sortMode); }
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object { return EngineLoop.FindAll<T>(findObjectsInactive, sortMode); }
    }

    /// <summary>An object in a scene: a Transform plus components.</summary>
    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_Components = new List<Component>();
        internal Transform m_Transform;
        internal bool m_ActiveSelf = true;
        internal int m_Layer;
        internal string m_Tag = "Untagged";
        internal int m_SceneHandle;    // meaningful on roots; children take their root's
        internal long m_Serial;

        public GameObject(string name) : this(name, EngineLoop.CurrentNewObjectScene) { }

        internal GameObject(string name, int sceneHandle)
        {
            m_Name = name ?? "";
            m_SceneHandle = sceneHandle;
            m_Transform = new Transform();
            m_Transform.m_GameObject = this;
            m_Components.Add(m_Transform);
            EngineLoop.RegisterGameObject(this);
        }

        public Transform transform { get { return m_Transform; } }
        public bool activeSelf { get { return m_ActiveSelf; } }
        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = m_Transform; t != null; t = t.m_Parent)
                    if (!t.m_GameObject.m_ActiveSelf) return false;
                return true;
            }
        }
        public int layer { get { return m_Layer; } set { m_Layer = value; } }
        public Scene scene { get { return new Scene(Root.m_SceneHandle); } }

        internal GameObject Root { get { Transform t = m_Transform; while (t.m_Parent != null) t = t.m_Parent; return t.m_GameObject; } }
        internal bool InScene { get { return Root.m_SceneHandle != Scene.AssetHandle; } }

        public void SetActive(bool value) { EngineLoop.SetActive(this, value); }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            string n = type.ToString();
            GameObject go = new GameObject(n);
            Mesh mesh = GraphicsHost.PrimitiveMesh(type);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>();
            // Unity gives each primitive a collider; the stand-in's only concrete collider is MeshCollider.
            go.AddComponent<MeshCollider>().sharedMesh = mesh;
            return go;
        }

        public static GameObject Find(string name) { return EngineLoop.FindGameObject(name); }

        // ---- components ----
        public T AddComponent<T>() where T : Component { return (T)EngineLoop.AddComponent(this, typeof(T)); }
        public Component AddComponent(Type componentType) { return EngineLoop.AddComponent(this, componentType); }

        public T GetComponent<T>()
        {
            for (int i = 0; i < m_Components.Count; i++) { Component c = m_Components[i]; if (!c.m_Destroyed && c is T t) return t; }
            return default(T);
        }
        internal Component GetComponent(Type type)
        {
            for (int i = 0; i < m_Components.Count; i++) { Component c = m_Components[i]; if (!c.m_Destroyed && type.IsInstanceOfType(c)) return c; }
            return null;
        }
        internal Component GetComponentByName(string type)
        {
            for (int i = 0; i < m_Components.Count; i++)
            {
                Component c = m_Components[i];
                if (c.m_Destroyed) continue;
                for (Type t = c.GetType(); t != null; t = t.BaseType) if (t.Name == type || t.FullName == type) return c;
            }
            return null;
        }
        public T GetComponentInChildren<T>()
        {
            var list = new List<T>();
            Collect(m_Transform, false, list, true);
            return list.Count > 0 ? list[0] : default(T);
        }
        public T[] GetComponentsInChildren<T>() { return GetComponentsInChildren<T>(false); }
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            Collect(m_Transform, includeInactive, list, false);
            return list.ToArray();
        }
        public void GetComponentsInChildren<T>(List<T> results) { results.Clear(); Collect(m_Transform, false, results, false); }

        static void Collect<T>(Transform t, bool includeInactive, List<T> list, bool firstOnly)
        {
            GameObject go = t.m_GameObject;
            if (!includeInactive && !go.activeInHierarchy) return;
            for (int i = 0; i < go.m_Components.Count; i++)
            {
                Component c = go.m_Components[i];
                if (!c.m_Destroyed && c is T x) { list.Add(x); if (firstOnly) return; }
            }
            for (int i = 0; i < t.m_Children.Count; i++)
            {
                Collect(t.m_Children[i], includeInactive, list, firstOnly);
                if (firstOnly && list.Count > 0) return;
            }
        }
    }

    /// <summary>Base of everything attached to a GameObject.</summary>
    public class Component : Object
    {
        internal GameObject m_GameObject;

        public GameObject gameObject { get { return m_GameObject; } }
        public Transform transform { get { return m_GameObject != null ? m_GameObject.m_Transform : null; } }
        public string tag
        {
            get { return m_GameObject != null ? m_GameObject.m_Tag : "Untagged"; }
            // This stub stores any non-empty string as the tag. Unity throws instead when the tag
            // is not defined in the project.
            set { if (m_GameObject != null) m_GameObject.m_Tag = string.IsNullOrEmpty(value) ? "Untagged" : value; }
        }

        public T GetComponent<T>() { return m_GameObject.GetComponent<T>(); }
        public Component GetComponent(string type) { return m_GameObject.GetComponentByName(type); }
        public T[] GetComponentsInChildren<T>() { return m_GameObject.GetComponentsInChildren<T>(false); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return m_GameObject.GetComponentsInChildren<T>(includeInactive); }
        public void GetComponentsInChildren<T>(List<T> results) { m_GameObject.GetComponentsInChildren(results); }
    }

    /// <summary>A component that can be enabled and disabled.</summary>
    public class Behaviour : Component
    {
        internal bool m_Enabled = true;

        public bool enabled
        {
            get { return m_Enabled; }
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                if (this is MonoBehaviour mb) EngineLoop.EnabledChanged(mb);
            }
        }

        public bool isActiveAndEnabled
        {
            get
            {
                if (m_Destroyed || !m_Enabled || m_GameObject == null || !m_GameObject.activeInHierarchy || !m_GameObject.InScene) return false;
                return !(this is MonoBehaviour mb) || mb.m_EnableCalled;
            }
        }
    }

    /// <summary>The base of the game's scripts: messages, coroutines and Invoke.</summary>
    public class MonoBehaviour : Behaviour
    {
        internal bool m_Awoken, m_Started, m_EnableCalled, m_InStartQueue;
        internal long m_Serial;
        internal int m_ExecutionOrder;
        internal EngineLoop.Messages m_Messages;
        internal List<Coroutine> m_Coroutines;
        internal Action m_OnGUIAction;
        bool m_UseGUILayout = true;

        public bool useGUILayout { get { return m_UseGUILayout; } set { m_UseGUILayout = value; } }

        public Coroutine StartCoroutine(IEnumerator routine) { return EngineLoop.StartCoroutine(this, routine); }
        public void StopCoroutine(Coroutine routine) { EngineLoop.StopCoroutine(this, routine); }
        public void StopAllCoroutines() { EngineLoop.StopAllCoroutines(this); }
        public void Invoke(string methodName, float time) { EngineLoop.Invoke(this, methodName, time); }
    }

    /// <summary>A data object not attached to a GameObject.</summary>
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject { return (T)CreateInstance(typeof(T)); }
        internal static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            EngineLoop.SendScriptableMessage(so, "Awake");
            EngineLoop.SendScriptableMessage(so, "OnEnable");
            return so;
        }
    }

    /// <summary>Position, rotation and scale of a GameObject, and its place in the hierarchy.</summary>
    public class Transform : Component
    {
        internal Vector3 m_LocalPosition;
        internal Quaternion m_LocalRotation;
        internal Vector3 m_LocalScale;
        internal Transform m_Parent;
        internal List<Transform> m_Children = new List<Transform>();
        Matrix4x4 m_LocalToWorld, m_WorldToLocal;
        bool m_L2WValid, m_W2LValid;

        internal Transform()
        {
            m_LocalPosition = Vector3.zero;
            m_LocalRotation = Quaternion.identity;
            m_LocalScale = Vector3.one;
        }

        internal void MarkDirty()
        {
            if (!m_L2WValid && !m_W2LValid) return;
            m_L2WValid = false; m_W2LValid = false;
            for (int i = 0; i < m_Children.Count; i++) m_Children[i].MarkDirty();
        }
        internal void ForceDirty()
        {
            m_L2WValid = false; m_W2LValid = false;
            for (int i = 0; i < m_Children.Count; i++) m_Children[i].ForceDirty();
        }

        public Vector3 localPosition { get { return m_LocalPosition; } set { m_LocalPosition = value; MarkDirty(); } }
        public Quaternion localRotation { get { return m_LocalRotation; } set { m_LocalRotation = value; MarkDirty(); } }
        public Vector3 localScale { get { return m_LocalScale; } set { m_LocalScale = value; MarkDirty(); } }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                if (!m_L2WValid)
                {
                    Matrix4x4 local = Matrix4x4.TRS(m_LocalPosition, m_LocalRotation, m_LocalScale);
                    m_LocalToWorld = m_Parent != null ? m_Parent.localToWorldMatrix * local : local;
                    m_L2WValid = true;
                }
                return m_LocalToWorld;
            }
        }
        public Matrix4x4 worldToLocalMatrix
        {
            get
            {
                if (!m_W2LValid) { m_WorldToLocal = localToWorldMatrix.inverse; m_W2LValid = true; }
                return m_WorldToLocal;
            }
        }

        public Vector3 position
        {
            get { return m_Parent != null ? m_Parent.localToWorldMatrix.MultiplyPoint3x4(m_LocalPosition) : m_LocalPosition; }
            set { localPosition = m_Parent != null ? m_Parent.worldToLocalMatrix.MultiplyPoint3x4(value) : value; }
        }
        public Quaternion rotation
        {
            get { return m_Parent != null ? m_Parent.rotation * m_LocalRotation : m_LocalRotation; }
            set { localRotation = m_Parent != null ? Quaternion.Inverse(m_Parent.rotation) * value : value; }
        }
        public Vector3 lossyScale
        {
            get { return m_Parent != null ? Vector3.Scale(m_Parent.lossyScale, m_LocalScale) : m_LocalScale; }
        }

        public Vector3 forward { get { return rotation * Vector3.forward; } }
        public Vector3 up { get { return rotation * Vector3.up; } }
        public Vector3 right { get { return rotation * Vector3.right; } }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            if (m_Parent != null)
            {
                m_LocalPosition = m_Parent.worldToLocalMatrix.MultiplyPoint3x4(position);
                m_LocalRotation = Quaternion.Inverse(m_Parent.rotation) * rotation;
            }
            else { m_LocalPosition = position; m_LocalRotation = rotation; }
            MarkDirty();
        }

        public Vector3 TransformPoint(Vector3 position) { return localToWorldMatrix.MultiplyPoint3x4(position); }
        public Vector3 InverseTransformPoint(Vector3 position) { return worldToLocalMatrix.MultiplyPoint3x4(position); }
        public Vector3 InverseTransformDirection(Vector3 direction) { return Quaternion.Inverse(rotation) * direction; }
        public Vector3 InverseTransformVector(Vector3 vector) { return worldToLocalMatrix.MultiplyVector(vector); }

        public void LookAt(Vector3 worldPosition)
        {
            Vector3 d = worldPosition - position;
            if (d.sqrMagnitude < 1e-12f) return;
            rotation = Quaternion.LookRotation(d, Vector3.up);
        }

        public void Rotate(Vector3 eulers, Space relativeTo = (Space)1)
        {
            Quaternion q = Quaternion.Euler(eulers.x, eulers.y, eulers.z);
            if (relativeTo == Space.World) rotation = q * rotation;
            else localRotation = m_LocalRotation * q;
        }
        public void Rotate(float xAngle, float yAngle, float zAngle, Space relativeTo = (Space)1) { Rotate(new Vector3(xAngle, yAngle, zAngle), relativeTo); }

        // ---- hierarchy ----
        public Transform parent { get { return m_Parent; } set { SetParent(value, true); } }
        public int childCount { get { return m_Children.Count; } }
        public Transform GetChild(int index)
        {
            if (index < 0 || index >= m_Children.Count) throw new ArgumentOutOfRangeException(nameof(index), "Transform child out of bounds");
            return m_Children[index];
        }

        public Transform Find(string n)
        {
            if (n == null) return null;
            Transform cur = this;
            foreach (string part in n.Split('/'))
            {
                if (part.Length == 0) continue;
                Transform next = null;
                for (int i = 0; i < cur.m_Children.Count; i++) if (cur.m_Children[i].name == part) { next = cur.m_Children[i]; break; }
                if (next == null) return null;
                cur = next;
            }
            return cur;
        }

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if ((object)p != null && p.m_Destroyed) p = null;
            if (p == m_Parent) return;
            for (Transform t = p; t != null; t = t.m_Parent)
                if (t == this) { Debug.LogError("Cannot make a GameObject a child of itself or of one of its children."); return; }

            Vector3 wp = default(Vector3), ls = default(Vector3); Quaternion wr = default(Quaternion);
            if (worldPositionStays) { wp = position; wr = rotation; ls = lossyScale; }
            GameObject go = m_GameObject;
            bool wasActive = go.activeInHierarchy;
            int oldScene = go.Root.m_SceneHandle;

            if (m_Parent != null) m_Parent.m_Children.Remove(this);
            m_Parent = p;
            if (p != null) p.m_Children.Add(this);
            else go.m_SceneHandle = oldScene;
            ForceDirty();

            if (worldPositionStays)
            {
                Vector3 ps = p != null ? p.lossyScale : Vector3.one;
                m_LocalScale = new Vector3(Div(ls.x, ps.x), Div(ls.y, ps.y), Div(ls.z, ps.z));
                if (p != null)
                {
                    m_LocalRotation = Quaternion.Inverse(p.rotation) * wr;
                    ForceDirty();
                    m_LocalPosition = p.worldToLocalMatrix.MultiplyPoint3x4(wp);
                }
                else { m_LocalRotation = wr; m_LocalPosition = wp; }
                ForceDirty();
            }
            EngineLoop.HierarchyActivityChanged(go, wasActive);
        }

        static float Div(float a, float b) { return b == 0f ? a : a / b; }
    }

    /// <summary>A set of layers as a bit mask.</summary>
    public struct LayerMask
    {
        int m_Mask;
        public static implicit operator int(LayerMask mask) { return mask.m_Mask; }
        public static implicit operator LayerMask(int intVal) { LayerMask m; m.m_Mask = intVal; return m; }
        /// <summary>
        /// Names come from a fixed table of Unity's built-in layers, so every other layer gives an
        /// empty string here. Unity returns the name the project sets for that layer.
        /// </summary>
        public static string LayerToName(int layer)
        {
            switch (layer)
            {
                case 0: return "Default";
                case 1: return "TransparentFX";
                case 2: return "Ignore Raycast";
                case 4: return "Water";
                case 5: return "UI";
                default: return "";
            }
        }
    }

    // ---------------- attributes ----------------
    public enum RuntimeInitializeLoadType { AfterSceneLoad = 0, BeforeSceneLoad = 1, SubsystemRegistration = 4 }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
    public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public RuntimeInitializeOnLoadMethodAttribute() { loadType = RuntimeInitializeLoadType.AfterSceneLoad; }
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType) { this.loadType = loadType; }
        public RuntimeInitializeLoadType loadType { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrderAttribute : Attribute
    {
        public DefaultExecutionOrderAttribute(int order) { this.order = order; }
        public int order { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class DisallowMultipleComponentAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0, m_Type1, m_Type2;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
        public RequireComponent(Type requiredComponent, Type requiredComponent2) { m_Type0 = requiredComponent; m_Type1 = requiredComponent2; }
        public RequireComponent(Type requiredComponent, Type requiredComponent2, Type requiredComponent3) { m_Type0 = requiredComponent; m_Type1 = requiredComponent2; m_Type2 = requiredComponent3; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ExecuteAlways : Attribute { }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class RangeAttribute : Attribute
    {
        public readonly float min, max;
        public RangeAttribute(float min, float max) { this.min = min; this.max = max; }
    }
}

namespace UnityEngine.SceneManagement
{
    /// <summary>A loaded scene. The stand-in has one game scene plus Unity's DontDestroyOnLoad scene.</summary>
    public struct Scene
    {
        internal const int AssetHandle = 0, MainHandle = 1, DontDestroyHandle = 2;
        internal int m_Handle;
        internal Scene(int handle) { m_Handle = handle; }

        public bool IsValid() { return m_Handle != AssetHandle; }
        public int rootCount { get { return EngineLoop.SceneRoots(m_Handle).Count; } }
        public GameObject[] GetRootGameObjects() { return EngineLoop.SceneRoots(m_Handle).ToArray(); }

        public static bool operator ==(Scene lhs, Scene rhs) { return lhs.m_Handle == rhs.m_Handle; }
        public static bool operator !=(Scene lhs, Scene rhs) { return lhs.m_Handle != rhs.m_Handle; }
        public override bool Equals(object other) { return other is Scene s && s.m_Handle == m_Handle; }
        public override int GetHashCode() { return m_Handle; }
    }

    public class SceneManager
    {
        public static void MoveGameObjectToScene(GameObject go, Scene scene)
        {
            if (go == null) throw new ArgumentException("The GameObject is null.");
            if (!scene.IsValid()) throw new ArgumentException("The scene is not valid.");
            if (go.m_Transform.m_Parent != null) throw new ArgumentException("Only root GameObjects can be moved to a scene.");
            go.m_SceneHandle = scene.m_Handle;
        }
    }
}
