// Stand-in for the Unity engine (UnityEngine): Object identity and lifetime, Instantiate, Destroy, Find.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public partial class Object
    {
        static int lastId;
        // Every live object by instance id (Instantiate, Find and Reset walk it).
        internal static readonly Dictionary<int, Object> live = new();
        int id;
        string nm = "";
        internal bool m_dead;
        public HideFlags hideFlags;

        public Object() => Register();
        /// <summary>
        /// Ids here count up from 1, instantiated objects included, while Unity gives objects
        /// created at runtime negative ids.
        /// </summary>
        void Register() { id = ++lastId; m_dead = false; live[id] = this; }
        internal void Die() { m_dead = true; live.Remove(id); }

        public string name { get => GetName(); set => SetName(value); }
        internal virtual string GetName() => nm;
        internal virtual void SetName(string value) => nm = value;
        public int GetInstanceID() => id;
        public override string ToString() => name + " (" + GetType().FullName + ")";
        public override int GetHashCode() => id;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && m_dead;

        static bool Gone(Object o) => ReferenceEquals(o, null) || o.m_dead;
        public static implicit operator bool(Object exists) => !Gone(exists);
        public static bool operator ==(Object x, Object y) => Gone(x) || Gone(y) ? Gone(x) && Gone(y) : ReferenceEquals(x, y);
        public static bool operator !=(Object x, Object y) => !(x == y);

        // Clone hook of Instantiate: the copy of this object (its identity is renewed by the caller).
        // Components copied with a GameObject have references into the copied hierarchy remapped afterwards.
        protected internal virtual Object Duplicate() => (Object)MemberwiseClone();

        public static T Instantiate<T>(T original) where T : Object => (T)Copy(original);

        static Object Copy(Object o)
        {
            if (!o) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject g = o as GameObject ?? (o as Component)?.gameObject;
            if (g is null)
            {
                var c = o.Duplicate();
                c.Register();
                c.name = o.name + "(Clone)";
                return c;
            }
            var map = new Dictionary<Object, Object>();
            var copy = CloneTree(g, null, map);
            copy.name = g.name + "(Clone)";
            foreach (var v in map.Values) if (v is Component k && !(k is Transform)) Remap(k, map);
            copy.home = SceneManager.Active;
            copy.home.roots.Add(copy);
            if (copy.activeInHierarchy) GameObject.Propagate(copy, true);
            return map[o];
        }

        static GameObject CloneTree(GameObject s, Transform parent, Dictionary<Object, Object> map)
        {
            var g = (GameObject)s.MemberwiseClone();
            g.Register();
            map[s] = g;
            g.comps = new List<Component>();
            foreach (var c in s.comps)
            {
                // Copies every field, private and non-serialized ones too, while Unity's
                // Instantiate copies only serialized fields and leaves the rest at their initial
                // values.
                var k = c is Transform ? (Component)c.MemberwiseClone() : (Component)c.Duplicate();
                k.Register();
                k.m_go = g;
                if (k is MonoBehaviour m) { m.m_awoken = m.m_started = false; EngineLoop.Add(m); }
                g.comps.Add(k);
                map[c] = k;
            }
            var t = g.tr = (Transform)map[s.tr];
            t.kids = new List<Transform>();
            t.par = parent;
            parent?.kids.Add(t);
            foreach (var ch in s.tr.kids) CloneTree(ch.m_go, t, map);
            return g;
        }

        static void Remap(Component k, Dictionary<Object, Object> map)
        {
            // Only object references, one-dimensional arrays and List fields are remapped; other
            // reference fields stay shared with the original unless Duplicate copies them, while
            // Unity gives the clone its own copies of serialized [Serializable] class instances.
            for (var t = k.GetType(); t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object v = f.GetValue(k), n = v;
                    if (v is Object) n = Map(v, map);
                    else if (v is Array a && a.Rank == 1)
                    {
                        var b = (Array)a.Clone();
                        if (!a.GetType().GetElementType().IsValueType)
                            for (int i = 0; i < b.Length; i++) b.SetValue(Map(b.GetValue(i), map), i);
                        n = b;
                    }
                    else if (v != null && v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>))
                    {
                        var l = (IList)Activator.CreateInstance(v.GetType());
                        foreach (var e in (IList)v) l.Add(Map(e, map));
                        n = l;
                    }
                    if (!ReferenceEquals(n, v)) f.SetValue(k, n);
                }
        }

        static object Map(object v, Dictionary<Object, Object> map) => v is Object o && map.TryGetValue(o, out var r) ? r : v;

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        // Deferred: the object stays usable until the end of the frame (or until delay seconds of game time passed).
        public static void Destroy(Object obj, float t) { if (obj) EngineLoop.Defer(obj, t); }

        internal static void Kill(Object o)
        {
            if (!o) return;
            switch (o)
            {
                case GameObject g:
                    if (g.activeInHierarchy) GameObject.Propagate(g, false);
                    g.tr.Detach();
                    KillTree(g);
                    break;
                case Transform t:
                    Debug.LogError("Can't destroy Transform component of '" + t.name + "'. If you want to destroy the game object, please call 'Destroy' on the game object instead.");
                    break;
                case Component c:
                    if (c is MonoBehaviour m)
                    {
                        if (m.m_awoken && m.enabled && c.m_go.activeInHierarchy) m.Call(Msg.OnDisable);
                        EngineLoop.StopAll(m);
                        if (m.m_awoken) m.Call(Msg.OnDestroy);
                    }
                    c.m_go?.comps.Remove(c);
                    c.Die();
                    break;
                default: o.Die(); break;
            }
        }

        static void KillTree(GameObject g)
        {
            foreach (var ch in g.tr.kids.ToArray()) KillTree(ch.m_go);
            foreach (var c in g.comps.ToArray())
            {
                if (c is MonoBehaviour m) { EngineLoop.StopAll(m); if (m.m_awoken) m.Call(Msg.OnDestroy); }
                c.Die();
            }
            g.Die();
        }

        public static void DontDestroyOnLoad(Object target)
        {
            var g = target as GameObject ?? (target as Component)?.gameObject;
            // For a child object this moves its whole root hierarchy into the kept scene, while
            // Unity warns that DontDestroyOnLoad works only for root GameObjects.
            if (g) SceneManager.Move(g.transform.root.m_go, SceneManager.Kept);
        }

        // Live objects of type T; GameObjects and components only when active in the hierarchy.
        public static T[] FindObjectsOfType<T>() where T : Object =>
            live.Values.OfType<T>().Where(o => o is GameObject g ? g.activeInHierarchy : !(o is Component c) || c.m_go != null && c.m_go.activeInHierarchy)
                .OrderBy(o => o.id).ToArray();
        /// <summary>
        /// Like FindObjectsOfType here, this does not check hideFlags, while Unity's find skips
        /// objects flagged DontSave, HideAndDontSave ones included.
        /// </summary>
        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
    }
}
