// Stand-in for UnityEngine.SceneManagement: the one game scene, whose unloading (on logout) is
// announced through sceneUnloaded.
using System;

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name;
    }

    public static class SceneManager
    {
        public static event Action<Scene>? sceneUnloaded;

        internal static void Unload(string sceneName) => sceneUnloaded?.Invoke(new Scene { name = sceneName });
    }
}
