// Stand-in for Unity's UnityEngine.SceneManagement (the engine can't be had here): scenes whose content comes from builders the host registers.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Single = 0,
        Additive = 1,
    }

    internal sealed class SceneData
    {
        private static int nextHandle;

        public readonly string name;
        public readonly int handle = ++nextHandle;
        public bool loaded;
        public bool unloadPending;

        public SceneData(string name)
        {
            this.name = name;
        }
    }

    public struct Scene : IEquatable<Scene>
    {
        internal readonly SceneData data;

        internal Scene(SceneData data)
        {
            this.data = data;
        }

        public string name => data?.name;

        public bool isLoaded => data != null && data.loaded;

        public int handle => data?.handle ?? 0;

        public bool IsValid()
        {
            return data != null;
        }

        public GameObject[] GetRootGameObjects()
        {
            return data == null ? new GameObject[0] : EngineHost.RootsInScene(data).ToArray();
        }

        public bool Equals(Scene other)
        {
            return data == other.data;
        }

        public override bool Equals(object obj)
        {
            return obj is Scene other && Equals(other);
        }

        public override int GetHashCode()
        {
            return handle;
        }

        public static bool operator ==(Scene lhs, Scene rhs)
        {
            return lhs.data == rhs.data;
        }

        public static bool operator !=(Scene lhs, Scene rhs)
        {
            return lhs.data != rhs.data;
        }
    }

    public static class SceneManager
    {
        private sealed class PendingOperation
        {
            public bool Unload;
            public string Name;
            public SceneData Scene;
            public LoadSceneMode Mode;
            public AsyncOperation Operation;
        }

        private static readonly List<SceneData> loadedScenes = new List<SceneData>();
        private static readonly List<PendingOperation> pending = new List<PendingOperation>();
        private static SceneData activeScene;

        internal static SceneData DontDestroyOnLoadScene { get; private set; } = new SceneData("DontDestroyOnLoad") { loaded = true };

        /// <summary>Loads on the next Tick. Single mode destroys the loaded scenes' objects except DontDestroyOnLoad ones.</summary>
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode = LoadSceneMode.Single)
        {
            if (!EngineHost.IsSceneRegistered(sceneName))
            {
                Debug.LogError("Scene '" + sceneName + "' couldn't be loaded because it has not been added to the build settings or the AssetBundle has not been loaded.");
            }
            var operation = new AsyncOperation();
            pending.Add(new PendingOperation { Name = sceneName, Mode = mode, Operation = operation });
            return operation;
        }

        public static AsyncOperation UnloadSceneAsync(string sceneName)
        {
            if (loadedScenes.Any(s => s.name == sceneName) && loadedScenes.Where(s => s.name == sceneName).All(s => s.unloadPending))
            {
                // Already being unloaded.
                return null;
            }
            var scene = loadedScenes.FirstOrDefault(s => s.name == sceneName && !s.unloadPending);
            return Unload(scene);
        }

        public static AsyncOperation UnloadSceneAsync(Scene scene)
        {
            return Unload(scene.data != null && scene.data.loaded && !scene.data.unloadPending ? scene.data : null);
        }

        private static AsyncOperation Unload(SceneData scene)
        {
            if (scene == null || !loadedScenes.Contains(scene))
            {
                throw new ArgumentException("Scene to unload is invalid");
            }
            if (loadedScenes.Count(s => !s.unloadPending) <= 1)
            {
                Debug.LogError("Unloading the last loaded scene " + scene.name + ", is not supported. Please use SceneManager.LoadScene()/EditorSceneManager.OpenScene() to switch to another scene.");
                return null;
            }
            scene.unloadPending = true;
            var operation = new AsyncOperation();
            pending.Add(new PendingOperation { Unload = true, Scene = scene, Operation = operation });
            return operation;
        }

        public static Scene GetActiveScene()
        {
            return new Scene(activeScene);
        }

        [Obsolete("Use SceneManager.sceneCount and SceneManager.GetSceneAt(int index) to loop the all scenes instead.")]
        public static Scene[] GetAllScenes()
        {
            return loadedScenes.Select(s => new Scene(s)).ToArray();
        }

        internal static SceneData SceneForNewObjects()
        {
            if (activeScene == null)
            {
                // Unity always has a scene open; objects made before any load land in an untitled one.
                activeScene = new SceneData("") { loaded = true };
                loadedScenes.Add(activeScene);
            }
            return activeScene;
        }

        internal static void ResetState()
        {
            loadedScenes.Clear();
            pending.Clear();
            activeScene = null;
            DontDestroyOnLoadScene = new SceneData("DontDestroyOnLoad") { loaded = true };
        }

        internal static void ProcessPending()
        {
            var batch = pending.ToArray();
            pending.Clear();
            foreach (var operation in batch)
            {
                if (operation.Unload)
                {
                    UnloadNow(operation.Scene);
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
                    scene.loaded = false;
                }
                loadedScenes.Clear();
                activeScene = null;
            }
            var loading = new SceneData(name) { loaded = true };
            loadedScenes.Add(loading);
            if (activeScene == null)
            {
                activeScene = loading;
            }
            EngineHost.BuildScene(loading);
        }

        private static void UnloadNow(SceneData scene)
        {
            if (!scene.loaded)
            {
                return;
            }
            DestroySceneObjects(scene);
            scene.loaded = false;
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
        }
    }
}

namespace UnityEngine
{
    public class AsyncOperation : YieldInstruction
    {
        private Action<AsyncOperation> completedCallback;

        public bool isDone { get; private set; }

        public float progress { get; private set; }

        /// <summary>Raised on the main thread when done; a handler added after that is called at once, as in Unity.</summary>
        public event Action<AsyncOperation> completed
        {
            add
            {
                if (isDone)
                {
                    value(this);
                }
                else
                {
                    completedCallback += value;
                }
            }
            remove
            {
                completedCallback -= value;
            }
        }

        internal void Complete()
        {
            if (isDone)
            {
                return;
            }
            isDone = true;
            progress = 1f;
            var handlers = completedCallback;
            completedCallback = null;
            if (handlers == null)
            {
                return;
            }
            foreach (Action<AsyncOperation> handler in handlers.GetInvocationList())
            {
                try
                {
                    handler(this);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }
    }
}
