// Stand-in for Unity's UnityEngine.GameObject, Component and Transform (the engine can't be had here): hierarchy, activation and component lookup.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal readonly bool isLive;
        internal SceneData sceneData;
        internal string prefabPath;
        private bool active = true;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name)
        {
            this.name = name;
            var scope = EngineHost.CurrentScope;
            isLive = scope == null || !scope.Prefab;
            transform = new Transform();
            transform.gameObject = this;
            components.Add(transform);
            if (isLive)
            {
                sceneData = scope?.Scene ?? EngineHost.SceneForNewObjects();
                EngineHost.AddLiveObject(this);
            }
        }

        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (var type in components)
            {
                AddComponent(type);
            }
        }

        public Transform transform { get; }

        public GameObject gameObject => this;

        public Scene scene => new Scene(isLive ? sceneData : null);

        public bool activeSelf => active;

        public bool activeInHierarchy
        {
            get
            {
                for (var t = transform; t != null; t = t.parent)
                {
                    if (!t.gameObject.active)
                    {
                        return false;
                    }
                }
                return true;
            }
        }

        public void SetActive(bool value)
        {
            if (active == value)
            {
                return;
            }
            bool wasActive = activeInHierarchy;
            active = value;
            bool nowActive = activeInHierarchy;
            if (isLive && !isDestroyed)
            {
                if (!wasActive && nowActive)
                {
                    EngineHost.OnBecameActive(this);
                }
                else if (wasActive && !nowActive)
                {
                    EngineHost.OnBecameInactive(this);
                }
            }
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public Component AddComponent(Type componentType)
        {
            if (componentType == null || !typeof(Component).IsAssignableFrom(componentType) || componentType.IsAbstract
                || componentType == typeof(Transform))
            {
                Debug.LogError("AddComponent asking for invalid type " + componentType);
                return null;
            }
            foreach (RequireComponent require in componentType.GetCustomAttributes(typeof(RequireComponent), true))
            {
                foreach (var required in new[] { require.m_Type0, require.m_Type1, require.m_Type2 })
                {
                    if (required != null && GetComponent(required) == null)
                    {
                        AddComponent(required);
                    }
                }
            }
            Component component;
            try
            {
                component = (Component)Activator.CreateInstance(componentType, nonPublic: true);
            }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                throw e.InnerException;
            }
            component.gameObject = this;
            components.Add(component);
            if (component is MonoBehaviour behaviour && isLive)
            {
                EngineHost.OnBehaviourAdded(behaviour);
            }
            return component;
        }

        public T GetComponent<T>()
        {
            foreach (var component in components)
            {
                if (component is T match && !component.isDestroyed)
                {
                    return match;
                }
            }
            return default;
        }

        public Component GetComponent(Type type)
        {
            foreach (var component in components)
            {
                if (type.IsInstanceOfType(component) && !component.isDestroyed)
                {
                    return component;
                }
            }
            return null;
        }

        public T[] GetComponents<T>()
        {
            var result = new List<T>();
            foreach (var component in components)
            {
                if (component is T match && !component.isDestroyed)
                {
                    result.Add(match);
                }
            }
            return result.ToArray();
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            var all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var result = new List<T>();
            Collect(this, includeInactive, result);
            return result.ToArray();
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> result)
        {
            if (!includeInactive && !go.activeInHierarchy)
            {
                return;
            }
            foreach (var component in go.components)
            {
                if (component is T match && !component.isDestroyed)
                {
                    result.Add(match);
                }
            }
            foreach (var child in go.transform.children)
            {
                Collect(child.gameObject, includeInactive, result);
            }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject?.transform;

        public override string name
        {
            get => gameObject?.name ?? base.name;
            set
            {
                if (gameObject != null)
                {
                    gameObject.name = value;
                }
                else
                {
                    base.name = value;
                }
            }
        }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public Component GetComponent(Type type) => gameObject.GetComponent(type);

        public T[] GetComponents<T>() => gameObject.GetComponents<T>();

        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new List<Transform>();
        private Transform parentTransform;

        internal Transform()
        {
        }

        public Transform parent
        {
            get => parentTransform;
            set => SetParent(value);
        }

        public Transform root
        {
            get
            {
                var t = this;
                while (t.parentTransform != null)
                {
                    t = t.parentTransform;
                }
                return t;
            }
        }

        public int childCount => children.Count;

        public Transform GetChild(int index)
        {
            return children[index];
        }

        public void SetParent(Transform parent)
        {
            SetParent(parent, true);
        }

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (parent == parentTransform)
            {
                return;
            }
            for (var t = parent; t != null; t = t.parentTransform)
            {
                if (t == this)
                {
                    Debug.LogError("Cannot make a transform a child of itself or its children.");
                    return;
                }
            }
            bool wasActive = gameObject.activeInHierarchy;
            parentTransform?.children.Remove(this);
            parentTransform = parent;
            parent?.children.Add(this);
            if (parent != null && gameObject.isLive && parent.gameObject.isLive)
            {
                EngineHost.MoveToScene(gameObject, parent.gameObject.sceneData);
            }
            bool nowActive = gameObject.activeInHierarchy;
            if (gameObject.isLive && !gameObject.isDestroyed)
            {
                if (!wasActive && nowActive)
                {
                    EngineHost.OnBecameActive(gameObject);
                }
                else if (wasActive && !nowActive)
                {
                    EngineHost.OnBecameInactive(gameObject);
                }
            }
        }

        internal void DetachFromParent()
        {
            parentTransform?.children.Remove(this);
            parentTransform = null;
        }

        public IEnumerator GetEnumerator()
        {
            return children.ToArray().GetEnumerator();
        }
    }
}
