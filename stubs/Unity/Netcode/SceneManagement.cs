// Stand-in for UnityEngine.SceneManagement: one scene; LoadScene destroys, at the end of the frame,
// every object not kept by DontDestroyOnLoad and has the host build the scene again.
using System;

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal Scene(int buildIndex)
        {
            this.buildIndex = buildIndex;
        }

        public int buildIndex { get; }
    }

    public static class SceneManager
    {
        private static int _activeIndex;

        // Host: builds the scene with the given build index again (registered by the start).
        public static Action<int> SceneBuilder;

        public static Scene GetActiveScene()
        {
            return new Scene(_activeIndex);
        }

        public static void LoadScene(int sceneBuildIndex)
        {
            EngineHost.AtEndOfFrame(() =>
            {
                EngineHost.UnloadScene();
                _activeIndex = sceneBuildIndex;
                SceneBuilder?.Invoke(sceneBuildIndex);
            });
        }
    }
}
