// Stand-in for Unity's UnityEngine.SceneManagement (the engine can't be had here): scenes whose content comes from builders the host registers.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Single = 0,
        Additive = 1,
    }

    internal sealed class SceneData(string name)
    {
        public readonly string name = name;
        public bool loaded = true;
        public bool unloadPending;
    }

    public struct Scene
    {
        internal readonly SceneData data;

        internal Scene(SceneData data)
        {
            this.data = data;
        }

        public string name => data?.name;
    }

    public static class SceneManager
    {
        /// <summary>A load (Name, Mode) or an unload (Unload), done in the next Tick.</summary>
        private sealed record PendingOperation(string Name, LoadSceneMode Mode, SceneData Unload)
        {
            public AsyncOperation Operation { get; } = new();
        }

        private static readonly List<SceneData> loadedScenes = new();
        private static readonly List<PendingOperation> pending = new();
        private static SceneData activeScene;

        internal static SceneData DontDestroyOnLoadScene { get; private set; }

        /// <summary>Loads on the next Tick; Single mode first unloads the loaded scenes.</summary>
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode = LoadSceneMode.Single)
        {
            if (!EngineHost.IsSceneRegistered(sceneName))
            {
                Debug.LogError("Scene '" + sceneName + "' couldn't be loaded because it has not been added to the build settings or the AssetBundle has not been loaded.");
            }
            // The load is queued and its operation returned even for an unregistered scene. Unity
            // returns null after logging this error.
            var operation = new PendingOperation(sceneName, mode, null);
            pending.Add(operation);
            return operation.Operation;
        }

        public static AsyncOperation UnloadSceneAsync(string sceneName)
        {
            var named = loadedScenes.Where(s => s.name == sceneName).ToList();
            if (named.Count > 0 && named.All(s => s.unloadPending))
            {
                // Already being unloaded.
                return null;
            }
            if (named.Count == 0)
            {
                throw new ArgumentException("Scene to unload is invalid");
            }
            if (loadedScenes.Count(s => !s.unloadPending) <= 1)
            {
                Debug.LogError("Unloading the last loaded scene " + sceneName + ", is not supported. Please use SceneManager.LoadScene()/EditorSceneManager.OpenScene() to switch to another scene.");
                return null;
            }
            var operation = new PendingOperation(null, default, named.First(s => !s.unloadPending));
            operation.Unload.unloadPending = true;
            pending.Add(operation);
            return operation.Operation;
        }

        [Obsolete("Use SceneManager.sceneCount and SceneManager.GetSceneAt(int index) to loop the all scenes instead.")]
        public static Scene[] GetAllScenes() => loadedScenes.Select(s => new Scene(s)).ToArray();

        internal static SceneData SceneForNewObjects()
        {
            if (activeScene == null)
            {
                // Unity always has a scene open; objects made before any load land in an untitled one.
                activeScene = new SceneData("");
                loadedScenes.Add(activeScene);
            }
            return activeScene;
        }

        internal static void ResetState()
        {
            loadedScenes.Clear();
            pending.Clear();
            activeScene = null;
            DontDestroyOnLoadScene = new SceneData("DontDestroyOnLoad");
        }

        internal static void ProcessPending()
        {
            var batch = pending.ToArray();
            pending.Clear();
            foreach (var operation in batch)
            {
                if (operation.Unload != null)
                {
                    UnloadNow(operation.Unload);
                }
                else
                {
                    LoadNow(operation.Name, operation.Mode);
                }
                operation.Operation.Complete();
            }
        }

        private static void LoadNow(string name, LoadSceneMode mode)
        {
            if (mode == LoadSceneMode.Single)
            {
                foreach (var scene in loadedScenes.ToArray())
                {
                    DestroySceneObjects(scene);
                }
                loadedScenes.Clear();
                activeScene = null;
            }
            var loading = new SceneData(name);
            loadedScenes.Add(loading);
            activeScene ??= loading;
            EngineHost.BuildScene(loading);
        }

        private static void UnloadNow(SceneData scene)
        {
            if (!scene.loaded)
            {
                return;
            }
            DestroySceneObjects(scene);
            loadedScenes.Remove(scene);
            if (activeScene == scene)
            {
                activeScene = loadedScenes.FirstOrDefault();
            }
        }

        private static void DestroySceneObjects(SceneData scene)
        {
            foreach (var root in EngineHost.RootsInScene(scene))
            {
                EngineHost.DestroyNow(root);
            }
            scene.loaded = false;
        }
    }
}
