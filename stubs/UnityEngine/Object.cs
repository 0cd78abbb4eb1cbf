// Stand-in for UnityEngine's object model (CoreModule): Object with fake null, GameObject, Component,
// Behaviour, MonoBehaviour, ScriptableObject and Resources, plus the message dispatch the host loop uses.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public class Object
    {
        private static int s_nextInstanceId;
        private static readonly Dictionary<int, Object> s_live = new Dictionary<int, Object>();
        private static readonly object s_lock = new object();

        private readonly int m_instanceId;
        private string m_name = string.Empty;
        internal bool m_destroyed;
        internal bool m_destroying;

        public Object()
        {
            m_instanceId = Interlocked.Increment(ref s_nextInstanceId);
            lock (s_lock)
            {
                s_live.Add(m_instanceId, this);
            }
        }

        public virtual string name
        {
            get => m_name;
            set => m_name = value ?? string.Empty;
        }

        public int GetInstanceID() => m_instanceId;

        /// <summary>
        /// Destroys at once, the same as DestroyImmediate. Unity's Destroy instead waits until
        /// after the current Update loop, so here the object already compares equal to null, and
        /// its OnDisable and OnDestroy have already run, when this call returns.
        /// </summary>
        public static void Destroy(Object obj)
        {
            DestroyNow(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            DestroyNow(obj);
        }

        internal static void DestroyNow(Object obj)
        {
            if ((object)obj == null || obj.m_destroyed || obj.m_destroying)
            {
                return;
            }
            if (obj is GameObject go)
            {
                go.DestroyGameObject();
            }
            else if (obj is Component c)
            {
                c.DestroyComponent();
            }
            else
            {
                obj.m_destroying = true;
                if (obj is ScriptableObject)
                {
                    Messages.Send(obj, "OnDisable");
                    Messages.Send(obj, "OnDestroy");
                }
                obj.MarkDestroyed();
            }
        }

        internal void MarkDestroyed()
        {
            m_destroyed = true;
            lock (s_lock)
            {
                s_live.Remove(m_instanceId);
            }
        }

        internal static List<Object> LiveSnapshot()
        {
            lock (s_lock)
            {
                return new List<Object>(s_live.Values);
            }
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            var result = new List<T>();
            foreach (Object o in LiveSnapshot())
            {
                if (o is T t && !o.m_destroyed)
                {
                    if (o is Component c && (c.gameObject == null || !c.gameObject.activeInHierarchy))
                    {
                        continue;
                    }
                    if (o is GameObject g && !g.activeInHierarchy)
                    {
                        continue;
                    }
                    result.Add(t);
                }
            }
            return result.ToArray();
        }

        public static T FindObjectOfType<T>() where T : Object
        {
            T[] all = FindObjectsOfType<T>();
            return all.Length > 0 ? all[0] : null;
        }

        private static bool IsNull(Object o) => (object)o == null || o.m_destroyed;

        public static bool operator ==(Object x, Object y)
        {
            bool xNull = IsNull(x);
            bool yNull = IsNull(y);
            if (xNull || yNull)
            {
                return xNull && yNull;
            }
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) => !(x == y);

        public static implicit operator bool(Object exists) => !IsNull(exists);

        public override bool Equals(object other)
        {
            if (other is Object o)
            {
                return this == o;
            }
            return other == null && m_destroyed;
        }

        public override int GetHashCode() => m_instanceId;

        public override string ToString() => m_destroyed ? "null" : name + " (" + GetType().FullName + ")";
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        private Transform m_transform;
        private bool m_activeSelf = true;
        private int m_layer;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name) : this(name, Type.EmptyTypes)
        {
        }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            bool rect = false;
            if (components != null)
            {
                foreach (Type t in components)
                {
                    if (t == typeof(RectTransform))
                    {
                        rect = true;
                    }
                }
            }
            m_transform = rect ? new RectTransform() : new Transform();
            m_transform.m_gameObject = this;
            m_components.Add(m_transform);
            if (components != null)
            {
                foreach (Type t in components)
                {
                    if (t != null && t != typeof(RectTransform) && t != typeof(Transform))
                    {
                        AddComponent(t);
                    }
                }
            }
        }

        public Transform transform => m_transform;

        public int layer
        {
            get => m_layer;
            set => m_layer = value;
        }

        public bool activeSelf => m_activeSelf;

        public bool activeInHierarchy
        {
            get
            {
                if (m_destroyed || !m_activeSelf)
                {
                    return false;
                }
                Transform p = m_transform.parent;
                return p == null || p.gameObject.activeInHierarchy;
            }
        }

        public void SetActive(bool value)
        {
            if (m_destroyed || m_activeSelf == value)
            {
                return;
            }
            Transform.ChangeHierarchy(m_transform, () => m_activeSelf = value);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (componentType == null || !typeof(Component).IsAssignableFrom(componentType) || componentType.IsAbstract)
            {
                Debug.LogError("AddComponent: invalid component type " + componentType);
                return null;
            }
            if (m_destroyed)
            {
                return null;
            }
            if (componentType == typeof(Transform))
            {
                return m_transform;
            }
            if (componentType == typeof(RectTransform))
            {
                if (!(m_transform is RectTransform))
                {
                    ReplaceTransform(new RectTransform());
                }
                return m_transform;
            }
            var c = (Component)Activator.CreateInstance(componentType, true);
            c.m_gameObject = this;
            m_components.Add(c);
            if (c is MonoBehaviour mb)
            {
                MonoBehaviour.Register(mb);
                if (activeInHierarchy)
                {
                    mb.RunAwake();
                    if (mb.enabled && !mb.m_destroyed)
                    {
                        mb.RunOnEnable();
                    }
                }
            }
            return c;
        }

        private void ReplaceTransform(Transform replacement)
        {
            Transform old = m_transform;
            replacement.m_gameObject = this;
            replacement.TakeOver(old);
            m_transform = replacement;
            m_components[m_components.IndexOf(old)] = replacement;
            old.MarkDestroyed();
        }

        public T GetComponent<T>()
        {
            foreach (Component c in m_components)
            {
                if (c is T t && !c.m_destroyed)
                {
                    return t;
                }
            }
            return default;
        }

        public Component GetComponent(Type type)
        {
            if (type == null)
            {
                return null;
            }
            foreach (Component c in m_components)
            {
                if (type.IsInstanceOfType(c) && !c.m_destroyed)
                {
                    return c;
                }
            }
            return null;
        }

        internal void CollectOwn<T>(List<T> into)
        {
            foreach (Component c in m_components)
            {
                if (c is T t && !c.m_destroyed)
                {
                    into.Add(t);
                }
            }
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            T[] all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default;
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var result = new List<T>();
            CollectInChildren(m_transform, includeInactive, result);
            return result.ToArray();
        }

        private static void CollectInChildren<T>(Transform t, bool includeInactive, List<T> into)
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy)
            {
                return;
            }
            t.gameObject.CollectOwn(into);
            for (int i = 0; i < t.childCount; i++)
            {
                CollectInChildren(t.GetChild(i), includeInactive, into);
            }
        }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);

        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = m_transform; t != null; t = t.parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy)
                {
                    continue;
                }
                T found = t.gameObject.GetComponent<T>();
                if (found != null)
                {
                    return found;
                }
            }
            return default;
        }

        internal void DestroyGameObject()
        {
            var subtree = new List<GameObject>();
            m_transform.CollectSubtree(subtree);
            foreach (GameObject g in subtree)
            {
                g.m_destroying = true;
                foreach (Component c in g.m_components)
                {
                    c.m_destroying = true;
                }
            }
            if (activeInHierarchy)
            {
                foreach (GameObject g in subtree)
                {
                    foreach (MonoBehaviour mb in g.Behaviours())
                    {
                        if (mb.enabled && mb.m_onEnabled)
                        {
                            mb.RunOnDisable();
                        }
                    }
                }
            }
            foreach (GameObject g in subtree)
            {
                foreach (MonoBehaviour mb in g.Behaviours())
                {
                    if (mb.m_awoken)
                    {
                        Messages.Send(mb, "OnDestroy");
                    }
                }
            }
            m_transform.DetachFromParent();
            foreach (GameObject g in subtree)
            {
                foreach (Component c in g.m_components)
                {
                    c.MarkDestroyed();
                }
                g.MarkDestroyed();
            }
        }

        internal List<MonoBehaviour> Behaviours()
        {
            var list = new List<MonoBehaviour>();
            foreach (Component c in m_components)
            {
                if (c is MonoBehaviour mb && !c.m_destroyed)
                {
                    list.Add(mb);
                }
            }
            return list;
        }

        internal void RemoveComponent(Component c)
        {
            m_components.Remove(c);
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;

        public GameObject gameObject => m_gameObject;

        public Transform transform => m_gameObject?.transform;

        public override string name
        {
            get => m_gameObject != null ? m_gameObject.name : base.name;
            set
            {
                if (m_gameObject != null)
                {
                    m_gameObject.name = value;
                }
                else
                {
                    base.name = value;
                }
            }
        }

        public T GetComponent<T>() => m_gameObject != null ? m_gameObject.GetComponent<T>() : default;

        public T GetComponentInParent<T>() => m_gameObject != null ? m_gameObject.GetComponentInParent<T>() : default;

        public T GetComponentInChildren<T>() => m_gameObject != null ? m_gameObject.GetComponentInChildren<T>() : default;

        public T[] GetComponentsInChildren<T>() => m_gameObject != null ? m_gameObject.GetComponentsInChildren<T>() : new T[0];

        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_gameObject != null ? m_gameObject.GetComponentsInChildren<T>(includeInactive) : new T[0];

        internal virtual void DestroyComponent()
        {
            if (this is Transform)
            {
                Debug.LogError("Can't destroy Transform component of '" + name + "'.");
                return;
            }
            m_destroying = true;
            if (this is MonoBehaviour mb)
            {
                if (mb.m_onEnabled)
                {
                    mb.RunOnDisable();
                }
                if (mb.m_awoken)
                {
                    Messages.Send(mb, "OnDestroy");
                }
            }
            m_gameObject?.RemoveComponent(this);
            MarkDestroyed();
        }
    }

    public class Behaviour : Component
    {
        private bool m_enabled = true;

        public bool enabled
        {
            get => m_enabled;
            set
            {
                if (m_enabled == value)
                {
                    return;
                }
                m_enabled = value;
                if (this is MonoBehaviour mb && !m_destroyed && m_gameObject != null && m_gameObject.activeInHierarchy)
                {
                    if (value)
                    {
                        mb.RunAwake();
                        if (m_enabled && !m_destroyed)
                        {
                            mb.RunOnEnable();
                        }
                    }
                    else if (mb.m_onEnabled)
                    {
                        mb.RunOnDisable();
                    }
                }
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        private static readonly List<MonoBehaviour> s_all = new List<MonoBehaviour>();

        internal bool m_awoken;
        internal bool m_onEnabled;
        internal bool m_started;

        internal static void Register(MonoBehaviour mb)
        {
            s_all.Add(mb);
        }

        internal static List<MonoBehaviour> Snapshot()
        {
            s_all.RemoveAll(m => m.m_destroyed);
            return new List<MonoBehaviour>(s_all);
        }

        internal void RunAwake()
        {
            if (m_awoken || m_destroyed)
            {
                return;
            }
            m_awoken = true;
            Messages.Send(this, "Awake");
        }

        internal void RunOnEnable()
        {
            if (m_onEnabled || m_destroyed)
            {
                return;
            }
            m_onEnabled = true;
            Messages.Send(this, "OnEnable");
        }

        internal void RunOnDisable()
        {
            if (!m_onEnabled)
            {
                return;
            }
            m_onEnabled = false;
            Messages.Send(this, "OnDisable");
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            Messages.Send(so, "Awake");
            Messages.Send(so, "OnEnable");
            return so;
        }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            var result = new List<T>();
            foreach (Object o in Object.LiveSnapshot())
            {
                if (o is T t && !o.m_destroyed)
                {
                    result.Add(t);
                }
            }
            return result.ToArray();
        }
    }

    // Finds and calls Unity's message methods (Awake, Update, OnDestroy, ...) by reflection,
    // private or public, declared on the type or any base type; MethodInfos are cached per type.
    internal static class Messages
    {
        private static readonly Dictionary<(Type, string), MethodInfo> s_cache = new Dictionary<(Type, string), MethodInfo>();

        internal static MethodInfo Find(Type type, string message)
        {
            lock (s_cache)
            {
                if (s_cache.TryGetValue((type, message), out MethodInfo cached))
                {
                    return cached;
                }
                MethodInfo found = null;
                for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject) && t != typeof(Object); t = t.BaseType)
                {
                    found = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        null, Type.EmptyTypes, null);
                    if (found != null)
                    {
                        break;
                    }
                }
                s_cache[(type, message)] = found;
                return found;
            }
        }

        internal static void Send(Object target, string message)
        {
            MethodInfo m = Find(target.GetType(), message);
            if (m == null)
            {
                return;
            }
            try
            {
                m.Invoke(target, null);
            }
            catch (TargetInvocationException e)
            {
                EngineLoop.ReportException(e.InnerException ?? e);
            }
        }
    }
}
