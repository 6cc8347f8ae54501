// Stand-in for Unity's UnityEngine.Resources (the engine can't be had here): ScriptableObject assets from Resources/<path>.json, prefabs from factories the host registers.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public static class Resources
    {
        private static readonly Dictionary<(string, Type), Object> assets = new Dictionary<(string, Type), Object>();

        public static T Load<T>(string path) where T : Object
        {
            return Load(path, typeof(T)) as T;
        }

        public static Object Load(string path, Type systemTypeInstance)
        {
            if (path == null || systemTypeInstance == null)
            {
                return null;
            }
            if (typeof(Component).IsAssignableFrom(systemTypeInstance) || systemTypeInstance == typeof(GameObject))
            {
                var prefab = EngineHost.LoadPrefab(path);
                if (prefab == null)
                {
                    return null;
                }
                return systemTypeInstance == typeof(GameObject) ? prefab : prefab.GetComponent(systemTypeInstance);
            }
            if (typeof(ScriptableObject).IsAssignableFrom(systemTypeInstance) && !systemTypeInstance.IsAbstract)
            {
                // An asset is loaded once and shared, as Unity does.
                if (assets.TryGetValue((path, systemTypeInstance), out var cached) && cached)
                {
                    return cached;
                }
                string file = Path.Combine(EngineHost.ResourcesPath, path + ".json");
                if (!File.Exists(file))
                {
                    return null;
                }
                var asset = ScriptableObject.CreateInstance(systemTypeInstance);
                JsonUtility.FromJsonOverwrite(File.ReadAllText(file), asset);
                asset.name = Path.GetFileName(path);
                assets[(path, systemTypeInstance)] = asset;
                return asset;
            }
            return null;
        }

        internal static void ResetCache()
        {
            assets.Clear();
        }
    }
}
