// Stand-in for Unity's UnityEngine.Object, ScriptableObject and Resources (the engine can't be had here): Unity's "destroyed or null" equality, Instantiate of registered prefabs, deferred Destroy, assets from Resources/<path>.json.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Object
    {
        private string objectName;

        internal bool isDestroyed;
        internal bool destroyQueued;

        /// <summary>Raised once when the object is destroyed.</summary>
        internal event Action Destroyed;

        public virtual string name
        {
            get => objectName ?? "";
            set => objectName = value;
        }

        internal void RaiseDestroyed()
        {
            var handlers = Destroyed;
            Destroyed = null;
            EngineHost.RaiseEach(handlers, handler => handler());
        }

        private static bool IsNull(Object o) => o is null || o.isDestroyed;

        public static implicit operator bool(Object exists) => !IsNull(exists);

        public static bool operator ==(Object x, Object y) => IsNull(x) || IsNull(y) ? IsNull(x) && IsNull(y) : ReferenceEquals(x, y);

        public static bool operator !=(Object x, Object y) => !(x == y);

        public override bool Equals(object other) => other is Object o ? this == o : other == null && isDestroyed;

        public override int GetHashCode() => base.GetHashCode();

        public override string ToString() => name + " (" + GetType().FullName + ")";

        public static T Instantiate<T>(T original) where T : Object
        {
            if (IsNull(original))
            {
                throw new ArgumentException("The Object you want to instantiate is null.");
            }
            return (T)EngineHost.InstantiatePrefabCopy(original);
        }

        public static void Destroy(Object obj)
        {
            if (obj is null || obj.isDestroyed || obj.destroyQueued)
            {
                return;
            }
            obj.destroyQueued = true;
            EngineHost.QueueDestroy(obj);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            if (!IsNull(go) && go.isLive)
            {
                EngineHost.MoveToScene(go.transform.root.gameObject, SceneManager.DontDestroyOnLoadScene);
            }
        }

        public static T FindObjectOfType<T>() where T : Object => EngineHost.FindLiveObjects<T>().FirstOrDefault();

        public static T[] FindObjectsOfType<T>() where T : Object => EngineHost.FindLiveObjects<T>().ToArray();
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        public static ScriptableObject CreateInstance(Type type)
        {
            if (type.IsAbstract)
            {
                Debug.LogError("Instance of " + type + " couldn't be created because it is not a ScriptableObject type.");
                return null;
            }
            // A type that is not a ScriptableObject ends in an InvalidCastException here, while
            // Unity logs an error and returns null.
            return (ScriptableObject)Activator.CreateInstance(type, nonPublic: true);
        }
    }

    public static class Resources
    {
        private static readonly Dictionary<(string, Type), Object> assets = new();

        public static T Load<T>(string path) where T : Object
        {
            var type = typeof(T);
            if (typeof(Component).IsAssignableFrom(type) || type == typeof(GameObject))
            {
                var prefab = EngineHost.LoadPrefab(path);
                return prefab == null || type == typeof(GameObject) ? prefab as T : prefab.GetComponent(type) as T;
            }
            if (!typeof(ScriptableObject).IsAssignableFrom(type) || type.IsAbstract)
            {
                return null;
            }
            // An asset is loaded once and shared, as Unity does.
            if (assets.TryGetValue((path, type), out var cached) && cached)
            {
                return (T)cached;
            }
            string file = Path.Combine(EngineHost.ResourcesPath, path + ".json");
            if (!File.Exists(file))
            {
                return null;
            }
            var asset = ScriptableObject.CreateInstance(type);
            JsonUtility.FromJsonOverwrite(File.ReadAllText(file), asset);
            asset.name = Path.GetFileName(path);
            assets[(path, type)] = asset;
            return (T)(Object)asset;
        }

        internal static void ResetCache() => assets.Clear();
    }
}
