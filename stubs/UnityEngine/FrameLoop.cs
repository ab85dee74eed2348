// Stand-in for the Unity engine (UnityEngine): the frame loop (EngineLoop, stand-in only), Time, Debug, Screen.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using Loop = UnityEngine.LowLevel.PlayerLoop;

namespace UnityEngine
{
    // Stand-in only: the host drives the engine one frame at a time.
    public static class EngineLoop
    {
        static readonly List<MonoBehaviour> behaviours = new();
        static bool unsorted;
        static readonly Dictionary<Type, int> order = new();
        static readonly List<Coroutine> routines = new();
        static readonly List<(Object obj, double due)> doomed = new();

        static readonly Action<string> Out = s => Console.Out.WriteLine(s);
        // Where Debug.Log and friends print; by default Console.Out (warnings and errors: Console.Error).
        public static Action<string> Log = Out;
        public static event Action FrameStarting, FrameEnded, Resetting;

        internal static void Write(string s, bool error)
        {
            if (error && Log == Out) Console.Error.WriteLine(s);
            else Log?.Invoke(s);
        }

        internal static void Add(MonoBehaviour m) { behaviours.Add(m); unsorted = true; }
        internal static void Defer(Object o, float delay) => doomed.Add((o, Time.now + delay));

        static int Order(Type t)
        {
            if (!order.TryGetValue(t, out int o))
                order[t] = o = (Attribute.GetCustomAttribute(t, typeof(DefaultExecutionOrder)) as DefaultExecutionOrder)?.order ?? 0;
            return o;
        }

        public static void Frame(float deltaTime)
        {
            Time.frameCount++;
            Time.unscaledDeltaTime = deltaTime;
            // Unity caps deltaTime at Time.maximumDeltaTime. Here every step is taken whole, so a
            // long frame advances time by all of it and the fixed loop below runs every due step.
            Time.deltaTime = deltaTime * Time.timeScale;
            Time.now += Time.deltaTime;
            Time.unscaledNow += deltaTime;
            FrameStarting?.Invoke();
            behaviours.RemoveAll(b => b.m_dead);
            if (unsorted)
            {
                behaviours.Sort((a, b) => Order(a.GetType()) != Order(b.GetType()) ? Order(a.GetType()).CompareTo(Order(b.GetType()))
                    : a.GetInstanceID().CompareTo(b.GetInstanceID()));
                unsorted = false;
            }
            // Behaviours added during this frame start next frame.
            var all = behaviours.ToArray();
            Loop.Run(typeof(PlayerLoop.Initialization));
            Loop.Run(typeof(PlayerLoop.EarlyUpdate));
            foreach (var b in all)
                if (!b.m_started && b.isActiveAndEnabled) { b.m_started = true; b.Call(Msg.Start); }
            while (Time.fixedNow + Time.fixedDeltaTime <= Time.now + 1e-6)
            {
                Time.fixedNow += Time.fixedDeltaTime;
                Time.inFixed = true;
                try
                {
                    Send(all, Msg.FixedUpdate);
                    Loop.Run(typeof(PlayerLoop.FixedUpdate));
                }
                finally { Time.inFixed = false; }
            }
            Loop.Run(typeof(PlayerLoop.PreUpdate));
            Send(all, Msg.Update);
            Resume();
            Loop.Run(typeof(PlayerLoop.Update));
            Send(all, Msg.LateUpdate);
            Loop.Run(typeof(PlayerLoop.PreLateUpdate));
            RenderPipelineManager.Render(Camera.Active());
            Send(all, Msg.OnGUI);
            Loop.Run(typeof(PlayerLoop.PostLateUpdate));
            // Deferred kills run here, after rendering and OnGUI. Unity finishes delayed
            // destruction before rendering, so only in this stub do objects destroyed this frame
            // still reach the renderer.
            for (var now = Take(); now.Length > 0; now = Take())
                foreach (var d in now) Object.Kill(d.obj);
            FrameEnded?.Invoke();
        }

        static (Object obj, double due)[] Take()
        {
            var now = doomed.Where(d => d.due <= Time.now).ToArray();
            doomed.RemoveAll(d => d.due <= Time.now);
            return now;
        }

        static void Send(MonoBehaviour[] all, Msg msg)
        {
            foreach (var b in all) if (b.m_started && b.isActiveAndEnabled) b.Call(msg);
        }

        // Stand-in only: back to a fresh engine. Objects are destroyed first (their OnDisable/OnDestroy still see the
        // other stand-ins' state), then scenes, Time and the player loop are reset, then Resetting is raised.
        public static void Reset()
        {
            foreach (var o in Object.live.Values.OrderBy(o => o.GetInstanceID()).ToArray())
                if (o is GameObject g && g.transform.parent is null) Object.Kill(g);
            foreach (var o in Object.live.Values.ToArray()) o.Die();
            behaviours.Clear();
            routines.Clear();
            doomed.Clear();
            SceneManager.Reset();
            Loop.Reset();
            Time.Reset();
            Resetting?.Invoke();
        }

        internal static Coroutine Start(MonoBehaviour m, IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (!m.gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + m.name + "' is inactive!");
                return null;
            }
            var c = new Coroutine { owner = m };
            c.stack.Push(routine);
            routines.Add(c);
            Step(c);
            return c;
        }

        // Runs a coroutine to its next yield; nested enumerators run inside it.
        static void Step(Coroutine c)
        {
            while (c.stack.Count > 0 && !c.done)
            {
                var top = c.stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); break; }
                if (!more) { c.stack.Pop(); continue; }
                if (top.Current is IEnumerator inner) { c.stack.Push(inner); continue; }
                c.frame = Time.frameCount;
                return;
            }
            Stop(c);
        }

        // After Update: a coroutine that yielded in an earlier frame goes on.
        static void Resume()
        {
            foreach (var c in routines.ToArray())
            {
                if (c.done) continue;
                if (!c.owner) { Stop(c); continue; }
                if (c.frame < Time.frameCount) Step(c);
            }
        }

        internal static void Stop(Coroutine c)
        {
            if (c == null) return;
            c.done = true;
            routines.Remove(c);
        }
        internal static void StopAll(MonoBehaviour m) { foreach (var c in routines.ToArray()) if (c.owner == m) Stop(c); }
    }

    public static class Time
    {
        internal static double now, unscaledNow, fixedNow;
        internal static bool inFixed;
        static float delta;
        // Inside FixedUpdate, time and deltaTime are the fixed step's, as in the engine.
        public static float time => (float)(inFixed ? fixedNow : now);
        public static float deltaTime { get => inFixed ? fixedDeltaTime : delta; internal set => delta = value; }
        public static float unscaledTime => (float)unscaledNow;
        public static float unscaledDeltaTime { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static int frameCount { get; internal set; }
        public static float timeScale { get; set; } = 1;

        internal static void Reset()
        {
            now = unscaledNow = fixedNow = 0;
            delta = unscaledDeltaTime = 0;
            frameCount = 0;
            fixedDeltaTime = 0.02f;
            timeScale = 1;
        }
    }

    public static class Debug
    {
        public static void LogError(object message) => EngineLoop.Write(message?.ToString() ?? "Null", true);
        public static void LogException(Exception exception) => EngineLoop.Write(exception?.ToString(), true);
    }

    public static class Screen
    {
        /// <summary>
        /// These are fixed defaults that can be set, unlike Unity, where Screen.width and height
        /// are read-only and follow the actual window.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }
}
