// Stand-in for UnityEngine.SceneManagement (Unity's own engine is not available here): one scene that
// holds every root object.
using System;
using System.Linq;

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name => "SampleSceneRelay";
        public bool isLoaded => true;
        public bool IsValid() => true;
        public int rootCount => GetRootGameObjects().Length;
        public GameObject[] GetRootGameObjects() => Engine.AllObjects().Where(g => g.transform.parent == null).ToArray();
    }

    public enum LoadSceneMode { Single = 0, Additive = 1 }

    public static class SceneManager
    {
        public static Scene GetActiveScene() => default;
        public static int sceneCount => 1;
        public static Scene GetSceneAt(int index) => default;
        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;
        internal static void RaiseLoaded() { sceneLoaded?.Invoke(default, LoadSceneMode.Single); sceneUnloaded?.Invoke(default); }
    }
}
