// Stand-in for UnityEngine.SceneManagement (Unity's own engine is not available here): one loaded scene, the
// active one; default(Scene), the scene of a prefab asset, is not valid.
using System;
using System.Linq;

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal int handle;
        public bool IsValid() => handle != 0;
    }

    public static class SceneManager
    {
        public static Scene GetActiveScene() => new Scene { handle = 1 };
    }
}
