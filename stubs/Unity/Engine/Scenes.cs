// Stand-in for UnityEngine.SceneManagement.SceneManager and UnityEngine.Resources: scenes and resources are built
// by the builders that the start registers for their names.
using System;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        private static readonly Dictionary<string, Action> builders = new Dictionary<string, Action>();

        /// <summary>The start's part: registers the builder that creates the objects of the named scene.</summary>
        public static void RegisterScene(string sceneName, Action builder) { builders[sceneName] = builder; }

        /// <summary>
        /// At the end of this frame, destroys every root object not kept by DontDestroyOnLoad and builds the scene; its
        /// objects have run Awake and OnEnable when the operation is done. As in Unity, they get Start (and no Update before
        /// it) only after the coroutines of the next frame, which see the operation done, have run.
        /// </summary>
        public static AsyncOperation LoadSceneAsync(string sceneName)
        {
            Action builder;
            if (!builders.TryGetValue(sceneName, out builder))
            {
                Debug.LogError("Scene '" + sceneName + "' couldn't be loaded because it has not been added to the build settings");
                return null;
            }
            var operation = new AsyncOperation();
            FrameLoop.EndOfFrame += () =>
            {
                FrameLoop.UnloadScene();
                FrameLoop.Build(builder, false, Time.frameCount + 2);
                operation.isDone = true;
            };
            return operation;
        }
    }
}

namespace UnityEngine
{
    public static class Resources
    {
        private static readonly Dictionary<string, Func<Object>> builders = new Dictionary<string, Func<Object>>();
        private static readonly Dictionary<string, Object> loaded = new Dictionary<string, Object>();

        /// <summary>The start's part: registers the builder of the asset at the path (a prefab or a text asset). It runs at the
        /// first load; the objects it creates are assets, outside the scene, that never wake.</summary>
        public static void Register(string path, Func<Object> builder)
        {
            builders[path] = builder;
            loaded.Remove(path);
        }

        public static Object Load(string path)
        {
            Object asset;
            if (loaded.TryGetValue(path, out asset) && asset) return asset;
            Func<Object> builder;
            if (!builders.TryGetValue(path, out builder)) return null;
            FrameLoop.Build(() => asset = builder(), true);
            return loaded[path] = asset;
        }

        public static T Load<T>(string path) where T : Object { return Load(path) as T; }

        public static AsyncOperation UnloadUnusedAssets() { return new AsyncOperation { isDone = true }; }
    }
}
