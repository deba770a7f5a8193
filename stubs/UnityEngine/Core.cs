// Stand-in for UnityEngine (object model and frame loop), not the real library.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("assembly_valheim")]
[assembly: InternalsVisibleTo("Jotunn")]

namespace UnityEngine
{
    public class Object
    {
        static int s_nextId;
        static readonly List<WeakReference<Object>> s_tracked = new List<WeakReference<Object>>();
        static int s_pruneAt = 1024;
        int m_instanceId;
        string m_name = "";
        internal bool m_destroyed;

        public Object()
        {
            m_instanceId = ++s_nextId;
            Track(this);
        }

        static void Track(Object o)
        {
            if (s_tracked.Count >= s_pruneAt)
            {
                s_tracked.RemoveAll(w => !w.TryGetTarget(out Object t) || t.m_destroyed);
                s_pruneAt = Math.Max(1024, s_tracked.Count * 2);
            }
            s_tracked.Add(new WeakReference<Object>(o));
        }

        internal static List<T> LiveObjects<T>() where T : Object
        {
            var list = new List<T>();
            foreach (var w in s_tracked)
                if (w.TryGetTarget(out Object o) && !o.m_destroyed && o is T t)
                    list.Add(t);
            return list;
        }

        public string name { get => GetName(); set => SetName(value); }
        internal virtual string GetName() => m_name;
        internal virtual void SetName(string value) => m_name = value ?? "";
        public int GetInstanceID() => m_instanceId;
        public override string ToString() => m_destroyed ? "null" : name + " (" + GetType().FullName + ")";

        // Copy of a non-GameObject object (Mesh, Material...): asset types override this to copy their arrays.
        protected internal virtual Object CloneAsset()
        {
            var o = (Object)MemberwiseClone();
            o.m_instanceId = ++s_nextId;
            o.m_destroyed = false;
            Track(o);
            return o;
        }

        internal static bool Alive(Object o) => o is not null && !o.m_destroyed;
        public static implicit operator bool(Object o) => Alive(o);
        public static bool operator ==(Object a, Object b)
        {
            bool la = Alive(a), lb = Alive(b);
            return la && lb ? ReferenceEquals(a, b) : la == lb;
        }
        public static bool operator !=(Object a, Object b) => !(a == b);

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (Alive(obj))
                Engine.ScheduleDestroy(obj, Time.time + Math.Max(0f, t));
        }
        public static void DestroyImmediate(Object obj)
        {
            if (Alive(obj))
                obj.DestroyNow();
        }
        internal virtual void DestroyNow() => m_destroyed = true;

        public static T Instantiate<T>(T original) where T : Object
        {
            if (!Alive(original))
                throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is GameObject || original is Component)
            {
                var map = Cloner.CloneTree(Cloner.SourceRoot(original), out GameObject root);
                Transform src = Cloner.SourceRoot(original).transform;
                root.transform.m_localPosition = src.position;
                root.transform.m_localRotation = src.rotation;
                return Cloner.Finish<T>(original, map, root);
            }
            Object copy = original.CloneAsset();
            copy.name = original.name + "(Clone)";
            return (T)copy;
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            if (!Alive(original) || !(original is GameObject || original is Component))
                return Instantiate(original);
            var map = Cloner.CloneTree(Cloner.SourceRoot(original), out GameObject root);
            Cloner.Attach(root.transform, parent);
            return Cloner.Finish<T>(original, map, root);
        }

        /// <summary>
        /// Writes the message straight to standard error with a fixed prefix; Unity's
        /// Debug.LogError goes through its log handler instead, so a log handler or a
        /// Application.logMessageReceived subscriber never sees these messages in this stub.
        /// </summary>
        internal static void LogError(string message) => System.Console.Error.WriteLine("[Error  : Unity Log] " + message);
    }

    public class Component : Object
    {
        [ThreadStatic] internal static GameObject s_owner;
        internal GameObject m_gameObject;

        public Component()
        {
            m_gameObject = s_owner;     // set while GameObject creates the component, so ctors may see it
        }

        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject?.m_transform;
        internal override string GetName() => m_gameObject is not null ? m_gameObject.name : base.GetName();
        internal override void SetName(string value)
        {
            if (m_gameObject is not null)
                m_gameObject.name = value;
            else
                base.SetName(value);
        }

        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentsInChildren<T>(includeInactive);

        internal override void DestroyNow()
        {
            if (m_destroyed)
                return;
            if (this is Transform)
            {
                LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
                return;
            }
            m_gameObject?.m_components.Remove(this);
            m_destroyed = true;
        }
    }

    public class Behaviour : Component
    {
        internal bool m_enabled = true;

        public bool enabled
        {
            get => m_enabled;
            set
            {
                if (m_enabled == value)
                    return;
                m_enabled = value;
                (this as MonoBehaviour)?.Sync();
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        sealed class Timer
        {
            public string Method;
            public float Next;
            public float Rate;      // < 0: fire once
        }

        static readonly Dictionary<(Type, string), MethodInfo> s_methods = new Dictionary<(Type, string), MethodInfo>();
        internal bool m_awoken, m_onEnabled, m_started;
        List<Timer> m_timers;

        internal bool Running => m_onEnabled && !m_destroyed;

        // Brings Awake/OnEnable/OnDisable in line with the current enabled and active state.
        internal void Sync()
        {
            if (m_destroyed || m_gameObject is null)
                return;
            if (!m_awoken && m_gameObject.activeInHierarchy)
            {
                m_awoken = true;
                Send("Awake");
            }
            bool want = m_awoken && m_enabled && !m_destroyed && m_gameObject.activeInHierarchy;
            if (want && !m_onEnabled)
            {
                m_onEnabled = true;
                Send("OnEnable");
            }
            else if (!want && m_onEnabled)
            {
                m_onEnabled = false;
                Send("OnDisable");
            }
        }

        // Finds a parameterless instance method on the runtime type (most-derived declaration, any access).
        internal static MethodInfo FindMethod(Type type, string name)
        {
            if (s_methods.TryGetValue((type, name), out MethodInfo found))
                return found;
            const BindingFlags flags = BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                found = t.GetMethod(name, flags, null, Type.EmptyTypes, null);
                if (found != null)
                    break;
            }
            s_methods[(type, name)] = found;
            return found;
        }

        // Invokes a message with MethodInfo.Invoke (Harmony patches apply); exceptions are logged, as Unity does.
        internal bool Send(string message)
        {
            MethodInfo m = FindMethod(GetType(), message);
            if (m == null)
                return false;
            try
            {
                m.Invoke(this, null);
            }
            catch (TargetInvocationException e)
            {
                LogError((e.InnerException ?? e).ToString());
            }
            return true;
        }

        public void InvokeRepeating(string methodName, float time, float repeatRate)
        {
            if (repeatRate <= 0.00001f)
                throw new ArgumentException("Invoke repeat rate has to be larger than 0.00001F");
            AddTimer(methodName, time, repeatRate);
        }

        void AddTimer(string methodName, float time, float rate)
        {
            (m_timers ??= new List<Timer>()).Add(new Timer { Method = methodName, Next = Time.time + Math.Max(0f, time), Rate = rate });
        }

        public void CancelInvoke() => m_timers?.Clear();

        // Fires the due Invoke/InvokeRepeating timers (while the GameObject is active).
        internal void RunTimers()
        {
            if (m_timers == null || m_timers.Count == 0)
                return;
            foreach (Timer t in m_timers.ToArray())
            {
                for (int n = 0; n < 100 && t.Next <= Time.time && m_timers.Contains(t); n++)
                {
                    if (m_destroyed || !m_awoken || !m_gameObject.activeInHierarchy)
                        return;
                    if (t.Rate < 0f)
                        m_timers.Remove(t);
                    else
                        t.Next += t.Rate;
                    if (!Send(t.Method))
                        LogError("Trying to Invoke method: " + GetType().Name + "." + t.Method + " couldn't be called.");
                }
            }
        }

        internal override void DestroyNow()
        {
            if (m_destroyed)
                return;
            if (m_onEnabled)
            {
                m_onEnabled = false;
                Send("OnDisable");
            }
            if (m_awoken)
                Send("OnDestroy");
            m_timers?.Clear();
            base.DestroyNow();
        }
    }

    public sealed class GameObject : Object
    {
        static readonly HashSet<GameObject> s_live = new HashSet<GameObject>();    // the scene keeps its objects alive
        internal readonly List<Component> m_components = new List<Component>();   // [0] is the Transform
        internal Transform m_transform;
        internal bool m_activeSelf = true;
        internal bool m_asset;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name) : this(name, null)
        {
        }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            bool rect = components != null && Array.Exists(components, t => typeof(RectTransform).IsAssignableFrom(t));
            m_transform = (Transform)CreateComponent(rect ? typeof(RectTransform) : typeof(Transform));
            s_live.Add(this);
            if (components != null)
                foreach (Type t in components)
                    if (!typeof(Transform).IsAssignableFrom(t))
                        AddComponent(t);
        }

        public Transform transform => m_transform;
        public bool activeSelf => m_activeSelf;
        public bool activeInHierarchy => !m_destroyed && m_activeSelf && !m_asset
            && (m_transform.m_parent is null || m_transform.m_parent.m_gameObject.activeInHierarchy);

        // activeSelf up the chain, ignoring the prefab flag (what GetComponent(s)InChildren filters on).
        internal bool ActiveChain => m_activeSelf && (m_transform.m_parent is null || m_transform.m_parent.m_gameObject.ActiveChain);

        internal void MarkAsset()
        {
            foreach (GameObject go in Tree())
                go.m_asset = true;
            RefreshTree();
        }

        public void SetActive(bool value)
        {
            if (m_activeSelf == value)
                return;
            m_activeSelf = value;
            RefreshTree();
        }

        // Pre-order list of this object and its descendants.
        internal List<GameObject> Tree()
        {
            var list = new List<GameObject>();
            void Walk(Transform t)
            {
                list.Add(t.m_gameObject);
                foreach (Transform c in t.m_children)
                    Walk(c);
            }
            Walk(m_transform);
            return list;
        }

        // Sends the Awake/OnEnable/OnDisable that active-state changes call for, in hierarchy order.
        internal void RefreshTree()
        {
            foreach (GameObject go in Tree())
                foreach (Component c in go.m_components.ToArray())
                    if (c is MonoBehaviour mb && ReferenceEquals(mb.m_gameObject, go))
                        mb.Sync();
        }

        internal Component CreateComponent(Type type)
        {
            GameObject saved = Component.s_owner;
            Component.s_owner = this;
            Component c;
            try
            {
                c = (Component)Activator.CreateInstance(type, nonPublic: true);
            }
            finally
            {
                Component.s_owner = saved;
            }
            c.m_gameObject = this;
            m_components.Add(c);
            if (c is MonoBehaviour mb)
                Engine.Register(mb);
            return c;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (componentType == null || !typeof(Component).IsAssignableFrom(componentType) || componentType.IsAbstract)
                throw new ArgumentException("AddComponent: '" + componentType + "' is not a concrete Component type.");
            if (m_destroyed)
                return null;
            if (typeof(Transform).IsAssignableFrom(componentType))
                return componentType == typeof(RectTransform) && !(m_transform is RectTransform) ? ReplaceWithRectTransform() : null;
            Component c = CreateComponent(componentType);
            (c as MonoBehaviour)?.Sync();
            return c;
        }

        RectTransform ReplaceWithRectTransform()
        {
            Transform old = m_transform;
            var rt = (RectTransform)CreateComponent(typeof(RectTransform));
            m_components.RemoveAt(m_components.Count - 1);
            m_components[0] = rt;
            rt.m_localPosition = old.m_localPosition;
            rt.m_localRotation = old.m_localRotation;
            rt.m_localScale = old.m_localScale;
            rt.m_parent = old.m_parent;
            if (old.m_parent is not null)
                old.m_parent.m_children[old.m_parent.m_children.IndexOf(old)] = rt;
            rt.m_children.AddRange(old.m_children);
            foreach (Transform c in rt.m_children)
                c.m_parent = rt;
            old.m_children.Clear();
            old.m_destroyed = true;
            m_transform = rt;
            return rt;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in m_components)
                if (c is T t)
                    return t;
            return default;
        }

        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            foreach (Component c in m_components)
                if (c is T t)
                    list.Add(t);
            return list.ToArray();
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            T[] all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            void Walk(GameObject go)
            {
                if (!includeInactive && !go.m_activeSelf)
                    return;
                foreach (Component c in go.m_components)
                    if (c is T t)
                        list.Add(t);
                foreach (Transform child in go.m_transform.m_children)
                    Walk(child.m_gameObject);
            }
            if (includeInactive || ActiveChain)
                Walk(this);
            return list.ToArray();
        }

        // Destroys the whole hierarchy: OnDisable, then OnDestroy, each in hierarchy order.
        internal override void DestroyNow()
        {
            if (m_destroyed)
                return;
            List<GameObject> tree = Tree();
            foreach (GameObject go in tree)
                foreach (Component c in go.m_components.ToArray())
                    if (c is MonoBehaviour mb && mb.m_onEnabled)
                    {
                        mb.m_onEnabled = false;
                        mb.Send("OnDisable");
                    }
            foreach (GameObject go in tree)
                foreach (Component c in go.m_components.ToArray())
                    if (c is MonoBehaviour mb && mb.m_awoken && !mb.m_destroyed)
                        mb.Send("OnDestroy");
            m_transform.m_parent?.m_children.Remove(m_transform);
            m_transform.m_parent = null;
            foreach (GameObject go in tree)
            {
                foreach (Component c in go.m_components)
                {
                    (c as MonoBehaviour)?.CancelInvoke();
                    c.m_destroyed = true;
                }
                go.m_destroyed = true;
                s_live.Remove(go);
            }
        }
    }

    public static class Time
    {
        static readonly Stopwatch s_clock = Stopwatch.StartNew();
        public static float deltaTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;     // Engine.Frame sets it to the frame step
        public static float time { get; internal set; }
        public static int frameCount { get; internal set; }
        /// <summary>
        /// The stopwatch starts when this class is initialized, not when the process starts as in
        /// Unity, so early reads can be smaller than Unity's would be.
        /// </summary>
        public static float realtimeSinceStartup => (float)s_clock.Elapsed.TotalSeconds;
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.LiveObjects<T>().ToArray();
    }

    // The frame loop the host drives.
    public static class Engine
    {
        static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
        static readonly List<(Object obj, float due)> s_pendingDestroy = new List<(Object, float)>();

        internal static void Register(MonoBehaviour mb) => s_behaviours.Add(mb);
        internal static void ScheduleDestroy(Object obj, float due) => s_pendingDestroy.Add((obj, due));

        // One frame: Start (first frame of a behaviour), FixedUpdate, Update, Invoke timers, LateUpdate,
        // Camera.onPreRender, then the Destroys that are due. Each phase runs over a snapshot.
        public static void Frame(float dt)
        {
            Time.frameCount++;
            Time.deltaTime = dt;
            Time.unscaledDeltaTime = dt;
            // Each frame runs FixedUpdate exactly once, with the frame step as fixedDeltaTime;
            // Unity instead runs FixedUpdate zero or more times per frame on its own fixed step,
            // which defaults to 0.02 seconds.
            Time.fixedDeltaTime = dt;
            Time.time += dt;
            s_behaviours.RemoveAll(b => b.m_destroyed);
            MonoBehaviour[] all = s_behaviours.ToArray();
            foreach (MonoBehaviour b in all)
                if (b.Running && !b.m_started)
                {
                    b.m_started = true;
                    b.Send("Start");
                }
            Phase(all, "FixedUpdate");
            Phase(all, "Update");
            foreach (MonoBehaviour b in all)
                b.RunTimers();
            Phase(all, "LateUpdate");
            Camera.FireOnPreRender();
            ProcessDestroys();
        }

        static void Phase(MonoBehaviour[] all, string message)
        {
            foreach (MonoBehaviour b in all)
                if (b.Running && b.m_started)
                    b.Send(message);
        }

        static void ProcessDestroys()
        {
            for (int round = 0; round < 16 && s_pendingDestroy.Count > 0; round++)
            {
                var due = s_pendingDestroy.FindAll(p => p.due <= Time.time);
                if (due.Count == 0)
                    return;
                s_pendingDestroy.RemoveAll(p => p.due <= Time.time);
                foreach (var (obj, _) in due)
                    if (Object.Alive(obj))
                        obj.DestroyNow();
            }
        }
    }
}

namespace UnityEngine.SceneManagement
{
    // The mod imports UnityEngine.SceneManagement but uses none of its types; this keeps the namespace present.
    public static class SceneManager
    {
    }
}
