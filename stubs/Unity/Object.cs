// Stand-in for Unity's UnityEngine.Object and ScriptableObject (the engine can't be had here): Unity's "destroyed or null" equality, Instantiate of registered prefabs, deferred Destroy.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace UnityEngine
{
    public class Object
    {
        private static int nextInstanceId;

        private readonly int instanceId = Interlocked.Increment(ref nextInstanceId);
        private string objectName;

        internal bool isDestroyed;
        internal bool destroyQueued;

        /// <summary>Raised once when the object is destroyed (a GameObject's destruction destroys its components).</summary>
        internal event Action Destroyed;

        public virtual string name
        {
            get => objectName ?? "";
            set => objectName = value;
        }

        public int GetInstanceID()
        {
            return instanceId;
        }

        internal void RaiseDestroyed()
        {
            var handlers = Destroyed;
            Destroyed = null;
            if (handlers == null)
            {
                return;
            }
            foreach (Action handler in handlers.GetInvocationList())
            {
                try
                {
                    handler();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }

        private static bool IsNull(Object o)
        {
            return o is null || o.isDestroyed;
        }

        public static implicit operator bool(Object exists)
        {
            return !IsNull(exists);
        }

        public static bool operator ==(Object x, Object y)
        {
            bool xNull = IsNull(x);
            bool yNull = IsNull(y);
            if (xNull || yNull)
            {
                return xNull && yNull;
            }
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y)
        {
            return !(x == y);
        }

        public override bool Equals(object other)
        {
            if (other is Object o)
            {
                return this == o;
            }
            return other == null && isDestroyed;
        }

        public override int GetHashCode()
        {
            return instanceId;
        }

        public override string ToString()
        {
            return name + " (" + GetType().FullName + ")";
        }

        public static T Instantiate<T>(T original) where T : Object
        {
            return (T)Instantiate((Object)original);
        }

        public static Object Instantiate(Object original)
        {
            if (IsNull(original))
            {
                throw new ArgumentException("The Object you want to instantiate is null.");
            }
            switch (original)
            {
                case GameObject go:
                    return EngineHost.InstantiatePrefabCopy(go, null);
                case Component component:
                    return EngineHost.InstantiatePrefabCopy(component.gameObject, component);
                case ScriptableObject asset:
                    var copy = (ScriptableObject)asset.MemberwiseClone();
                    copy.ResetCloneState();
                    copy.name = asset.name + "(Clone)";
                    return copy;
                default:
                    throw new NotSupportedException("The stand-in cannot clone " + original.GetType().Name);
            }
        }

        private void ResetCloneState()
        {
            isDestroyed = false;
            destroyQueued = false;
            Destroyed = null;
        }

        public static void Destroy(Object obj)
        {
            if (obj is null || obj.isDestroyed || obj.destroyQueued)
            {
                return;
            }
            if (obj is Transform)
            {
                Debug.LogError("Destroying the transform component is not allowed.");
                return;
            }
            obj.destroyQueued = true;
            EngineHost.QueueDestroy(obj);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (IsNull(go) || !go.isLive)
            {
                return;
            }
            EngineHost.MoveToDontDestroyOnLoad(go.transform.root.gameObject);
        }

        public static T FindObjectOfType<T>() where T : Object
        {
            return EngineHost.FindLiveObjects<T>().FirstOrDefault();
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            return EngineHost.FindLiveObjects<T>().ToArray();
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            return (T)CreateInstance(typeof(T));
        }

        public static ScriptableObject CreateInstance(Type type)
        {
            if (type == null || !typeof(ScriptableObject).IsAssignableFrom(type) || type.IsAbstract)
            {
                Debug.LogError("Instance of " + type + " couldn't be created because it is not a ScriptableObject type.");
                return null;
            }
            var instance = (ScriptableObject)Activator.CreateInstance(type, nonPublic: true);
            instance.name = "";
            return instance;
        }
    }
}
