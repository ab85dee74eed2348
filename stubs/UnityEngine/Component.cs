// Stand-in for the Unity engine (UnityEngine): Component, Behaviour, MonoBehaviour (messages, coroutines).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public partial class Component : Object
    {
        // The GameObject that AddComponent is building the component for (read by the constructor).
        [ThreadStatic] internal static GameObject m_pending;
        internal GameObject m_go;

        public Component() => m_go = m_pending;

        public GameObject gameObject => m_go ?? Adopt();
        public Transform transform => gameObject.tr;
        internal override string GetName() => gameObject.name;
        internal override void SetName(string value) => gameObject.name = value;
        public bool CompareTag(string tag) => gameObject.CompareTag(tag);

        // A component made with `new` gets a GameObject of its own on first use.
        GameObject Adopt()
        {
            // Unlike Unity, where a MonoBehaviour made with new gets a warning and has no
            // gameObject, here it gets a GameObject of its own, joins the frame loop and is sent
            // Awake and OnEnable.
            m_go = new GameObject(GetType().Name);
            m_go.comps.Add(this);
            if (this is MonoBehaviour m) { EngineLoop.Add(m); m.Wake(); }
            return m_go;
        }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => gameObject.GetComponentInParent<T>(includeInactive);
    }

    public partial class Behaviour : Component
    {
        bool on = true;
        public bool enabled
        {
            get => on;
            set
            {
                if (on == value) return;
                on = value;
                if (this is MonoBehaviour m && m.m_awoken && m_go != null && m_go.activeInHierarchy)
                {
                    m.Call(value ? Msg.OnEnable : Msg.OnDisable);
                }
            }
        }
        public bool isActiveAndEnabled => on && !m_dead && m_go != null && m_go.activeInHierarchy;
    }

    internal enum Msg { Awake, OnEnable, Start, FixedUpdate, Update, LateUpdate, OnGUI, OnDisable, OnDestroy }

    public partial class MonoBehaviour : Behaviour
    {
        internal bool m_awoken, m_started;
        static readonly Dictionary<Type, MethodInfo[]> messages = new();

        // A parameterless instance method of that name, public or not, declared in the class hierarchy.
        static MethodInfo Find(Type type, string name)
        {
            for (var t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                var m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null) return m;
            }
            return null;
        }

        internal bool Call(Msg msg)
        {
            var type = GetType();
            if (!messages.TryGetValue(type, out var table))
                messages[type] = table = Array.ConvertAll(Enum.GetNames(typeof(Msg)), n => Find(type, n));
            return Run(table[(int)msg]);
        }

        internal bool Call(string name) => Run(Find(GetType(), name));

        // An exception is printed and the caller goes on, as the engine does.
        bool Run(MethodInfo method)
        {
            if (method == null) return false;
            // Unlike Unity, which runs only a few messages such as Start as coroutines, any
            // message method here that returns an IEnumerator is started as a coroutine, Update
            // included.
            try { if (method.Invoke(this, null) is IEnumerator routine) StartCoroutine(routine); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            return true;
        }

        internal void Wake()
        {
            if (!m_awoken) { m_awoken = true; Call(Msg.Awake); }
            if (enabled && !m_dead && m_go.activeInHierarchy) Call(Msg.OnEnable);
        }

        public Coroutine StartCoroutine(IEnumerator routine) => EngineLoop.Start(this, routine);
    }

    public sealed class Coroutine
    {
        internal MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new();
        internal int frame;
        internal bool done;
    }

    // Orders the frame loop's calls: lower first, then by creation.
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) => this.order = order;
        public int order { get; }
    }
}
