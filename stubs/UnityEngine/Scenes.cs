// Stand-in for the Unity engine (UnityEngine.SceneManagement): scenes as named lists of root objects.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class AsyncOperation { }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single = 0, Additive = 1 }

    internal sealed class SceneData
    {
        internal int handle;
        internal string name;
        internal bool loaded = true;
        internal readonly List<GameObject> roots = new();
    }

    public struct Scene : IEquatable<Scene>
    {
        internal readonly SceneData d;
        internal Scene(SceneData d) => this.d = d;
        public int handle => d?.handle ?? 0;
        public string name => d?.name;
        public bool isLoaded => d != null && d.loaded;
        public bool IsValid() => isLoaded;
        public GameObject[] GetRootGameObjects() => d == null ? new GameObject[0] : d.roots.Where(g => g).ToArray();
        public bool Equals(Scene other) => handle == other.handle;
        public override bool Equals(object other) => other is Scene s && Equals(s);
        public override int GetHashCode() => handle;
        public static bool operator ==(Scene a, Scene b) => a.handle == b.handle;
        public static bool operator !=(Scene a, Scene b) => a.handle != b.handle;
    }

    // Stand-in: LoadScene makes an empty loaded scene of that name at once; the host fills it.
    public static class SceneManager
    {
        static readonly List<SceneData> scenes = new();
        static int lastHandle;
        static SceneData active, kept;
        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;

        static SceneManager() => Reset();

        // Where new objects go; "DontDestroyOnLoad" holds the objects that outlive scene loads.
        internal static SceneData Active => active;
        internal static SceneData Kept => kept ??= new SceneData { handle = ++lastHandle, name = "DontDestroyOnLoad" };

        static SceneData Make(string name)
        {
            var s = new SceneData { handle = ++lastHandle, name = name };
            scenes.Add(s);
            return s;
        }

        internal static void Reset()
        {
            scenes.Clear();
            kept = null;
            active = Make("SampleScene");
        }

        internal static void Move(GameObject g, SceneData to)
        {
            g.transform.Detach();
            g.home = to;
            to.roots.Add(g);
        }

        public static Scene GetActiveScene() => new Scene(active);
        public static bool SetActiveScene(Scene scene)
        {
            if (!scene.isLoaded || scene.d == kept) return false;
            active = scene.d;
            return true;
        }
        public static Scene GetSceneByName(string name) => new Scene(scenes.FirstOrDefault(s => s.name == name));

        public static void MoveGameObjectToScene(GameObject go, Scene scene)
        {
            if (!go || !scene.isLoaded) throw new ArgumentException("The scene or the object is invalid.");
            if (go.transform.parent) throw new ArgumentException("Gameobject is not a root in a scene");
            Move(go, scene.d);
        }

        public static void LoadScene(string sceneName, LoadSceneMode mode = LoadSceneMode.Single)
        {
            var old = mode == LoadSceneMode.Single ? scenes.ToArray() : new SceneData[0];
            var s = Make(sceneName);
            if (mode == LoadSceneMode.Single) active = s;
            foreach (var o in old) Unload(o);
            sceneLoaded?.Invoke(new Scene(s), mode);
        }

        public static AsyncOperation UnloadSceneAsync(Scene scene)
        {
            if (!scene.isLoaded || scene.d == kept || scenes.Count < 2) return null;
            Unload(scene.d);
            return new AsyncOperation();
        }

        // Destroys the scene's objects at once, then raises sceneUnloaded.
        static void Unload(SceneData s)
        {
            foreach (var g in s.roots.ToArray()) Object.Kill(g);
            s.loaded = false;
            scenes.Remove(s);
            if (active == s) active = scenes[0];
            sceneUnloaded?.Invoke(new Scene(s));
        }
    }
}
