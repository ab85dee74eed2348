// Stand-in for the Unity engine (UnityEngine): GameObject (components, active state, layer, tag, messages).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum SendMessageOptions { RequireReceiver = 0, DontRequireReceiver = 1 }

    public partial class GameObject : Object
    {
        internal List<Component> comps = new();
        internal Transform tr;
        internal SceneData home; // the scene, kept on root objects
        bool act = true;
        int lay;
        /// <summary>
        /// Any string is accepted as a tag here, while Unity throws when a tag that is not defined
        /// in the project is assigned.
        /// </summary>
        public string tag { get; set; } = "Untagged";

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            tr = components != null && components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            tr.m_go = this;
            comps.Add(tr);
            home = SceneManager.Active;
            home.roots.Add(this);
            if (components != null)
                foreach (var t in components) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        public Transform transform => tr;
        public int layer
        {
            get => lay;
            set => lay = value >= 0 && value <= 31 ? value : throw new ArgumentException("A game object can only be in one layer. The layer needs to be in the range [0...31]");
        }
        public bool CompareTag(string tag) => this.tag == tag;
        public bool activeSelf => act;
        public bool activeInHierarchy => act && (tr.par is null || tr.par.m_go.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (act == value) return;
            bool was = activeInHierarchy;
            act = value;
            if (was != activeInHierarchy) Propagate(this, value);
        }

        // Runs Awake/OnEnable (on) or OnDisable (off) through a subtree whose activeInHierarchy just changed.
        internal static void Propagate(GameObject g, bool on)
        {
            foreach (var c in g.comps.ToArray())
                if (c is MonoBehaviour m && !m.m_dead)
                {
                    if (on) m.Wake();
                    else { if (m.m_awoken && m.enabled) m.Call(Msg.OnDisable); EngineLoop.StopAll(m); }
                }
            foreach (var t in g.tr.kids.ToArray()) if (t.m_go.act) Propagate(t.m_go, on);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            var saved = Component.m_pending;
            Component.m_pending = this;
            Component c;
            try { c = (Component)Activator.CreateInstance(componentType, true); }
            finally { Component.m_pending = saved; }
            c.m_go = this;
            comps.Add(c);
            if (c is MonoBehaviour m) { EngineLoop.Add(m); if (activeInHierarchy) m.Wake(); }
            return c;
        }

        public Component GetComponent(Type type) => comps.FirstOrDefault(type.IsInstanceOfType);
        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) != null;
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            Collect(this, includeInactive, list);
            return list.ToArray();
        }
        static void Collect<T>(GameObject g, bool all, List<T> list)
        {
            if (!all && !g.activeInHierarchy) return;
            list.AddRange(g.comps.OfType<T>());
            foreach (var k in g.tr.kids) Collect(k.m_go, all, list);
        }
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (var t = tr; t is not null; t = t.par)
                if ((includeInactive || t.m_go.activeInHierarchy) && t.m_go.GetComponent<T>() is T c) return c;
            return default;
        }

        // Calls the named parameterless method on every MonoBehaviour of this object.
        public void SendMessage(string methodName, SendMessageOptions options = SendMessageOptions.RequireReceiver)
        {
            bool any = false;
            foreach (var m in comps.OfType<MonoBehaviour>().ToArray()) any |= m.Call(methodName);
            if (!any && options == SendMessageOptions.RequireReceiver) Debug.LogError("SendMessage " + methodName + " has no receiver!");
        }

        // An active object by name, or by path ("a/b/c", a leading '/' meaning from a root).
        public static GameObject Find(string name) =>
            live.Values.OfType<GameObject>().Where(g => g.activeInHierarchy && (name.Contains('/')
                ? name.StartsWith("/") ? g.tr.Path() == name.Substring(1) : ("/" + g.tr.Path()).EndsWith("/" + name)
                : g.name == name)).OrderBy(g => g.GetInstanceID()).FirstOrDefault();
    }
}
