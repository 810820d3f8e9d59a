// Stand-in for UnityEngine.SceneManagement (Unity's own engine is not available here): one loaded scene that
// holds every root object; default(Scene), the scene of a prefab asset, is not valid.
using System;
using System.Linq;

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal int handle;
        public string name => IsValid() ? "SampleSceneRelay" : null;
        public bool isLoaded => IsValid();
        public bool IsValid() => handle != 0;
        public int rootCount => GetRootGameObjects().Length;
        public GameObject[] GetRootGameObjects() => IsValid()
            ? Engine.AllObjects().Where(g => g.transform.parent == null && !g.isAsset).ToArray()
            : new GameObject[0];
    }

    public enum LoadSceneMode { Single = 0, Additive = 1 }

    public static class SceneManager
    {
        public static Scene GetActiveScene() => new Scene { handle = 1 };
        public static int sceneCount => 1;
        public static Scene GetSceneAt(int index) => GetActiveScene();
        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;
        internal static void RaiseLoaded() { sceneLoaded?.Invoke(GetActiveScene(), LoadSceneMode.Single); sceneUnloaded?.Invoke(GetActiveScene()); }
    }
}
