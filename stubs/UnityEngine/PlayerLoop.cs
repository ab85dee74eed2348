// Stand-in for the Unity engine (UnityEngine.LowLevel, UnityEngine.PlayerLoop, UnityEngine.Rendering): player loop and render callbacks.
using System;
using UnityEngine.PlayerLoop;

namespace UnityEngine.PlayerLoop
{
    public struct Initialization { }
    public struct EarlyUpdate { }
    public struct FixedUpdate { }
    public struct PreUpdate { }
    public struct Update { }
    public struct PreLateUpdate { }
    public struct PostLateUpdate { }
}

namespace UnityEngine.LowLevel
{
    public struct PlayerLoopSystem
    {
        public Type type;
        public PlayerLoopSystem[] subSystemList;
        public UpdateFunction updateDelegate;
        public delegate void UpdateFunction();
        public override string ToString() => type?.Name;
    }

    // EngineLoop.Frame runs the delegates under each top-level node at that phase's place
    // (PreLateUpdate's right after LateUpdate).
    public static class PlayerLoop
    {
        static PlayerLoopSystem current = GetDefaultPlayerLoop();

        public static PlayerLoopSystem GetDefaultPlayerLoop() => new PlayerLoopSystem
        {
            subSystemList = Array.ConvertAll(new[] { typeof(Initialization), typeof(EarlyUpdate), typeof(FixedUpdate), typeof(PreUpdate),
                typeof(Update), typeof(PreLateUpdate), typeof(PostLateUpdate) }, t => new PlayerLoopSystem { type = t, subSystemList = new PlayerLoopSystem[0] })
        };
        public static PlayerLoopSystem GetCurrentPlayerLoop() => Copy(current);
        public static void SetPlayerLoop(PlayerLoopSystem loop) => current = Copy(loop);

        static PlayerLoopSystem Copy(PlayerLoopSystem s)
        {
            if (s.subSystemList != null) s.subSystemList = Array.ConvertAll(s.subSystemList, Copy);
            return s;
        }

        internal static void Reset() => current = GetDefaultPlayerLoop();

        internal static void Run(Type phase)
        {
            if (current.subSystemList != null)
                foreach (var s in current.subSystemList) if (s.type == phase) Invoke(s);
        }

        static void Invoke(PlayerLoopSystem s)
        {
            try { s.updateDelegate?.Invoke(); }
            catch (Exception e) { Debug.LogException(e); }
            if (s.subSystemList != null) foreach (var c in s.subSystemList) Invoke(c);
        }
    }
}

namespace UnityEngine.Rendering
{
    public struct ScriptableRenderContext { }

    // Raised by EngineLoop.Frame after the PlayerLoop's PreLateUpdate steps, for the active enabled cameras in depth order.
    public static class RenderPipelineManager
    {
        public static event Action<ScriptableRenderContext, Camera[]> beginFrameRendering;
        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering, endCameraRendering;

        internal static void Render(Camera[] cameras)
        {
            var context = new ScriptableRenderContext();
            Raise(() => beginFrameRendering?.Invoke(context, cameras));
            foreach (var c in cameras)
            {
                Raise(() => beginCameraRendering?.Invoke(context, c));
                Raise(() => endCameraRendering?.Invoke(context, c));
            }
        }

        static void Raise(Action a)
        {
            try { a(); }
            catch (Exception e) { Debug.LogException(e); }
        }
    }
}
