// Stand-in for Unity's UnityEngine.GameObject, Component and Transform (the engine can't be had here): hierarchy, activation and component lookup.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new();
        internal readonly bool isLive;
        internal SceneData sceneData;
        internal string prefabPath;
        private bool active = true;

        public GameObject(string name)
        {
            this.name = name;
            var scope = EngineHost.CurrentScope;
            isLive = scope == null || !scope.Prefab;
            transform = new Transform { gameObject = this };
            components.Add(transform);
            if (isLive)
            {
                sceneData = scope?.Scene ?? SceneManager.SceneForNewObjects();
                EngineHost.AddLiveObject(this);
            }
        }

        public Transform transform { get; }

        public bool activeSelf => active;

        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (active != value)
            {
                bool wasActive = activeInHierarchy;
                active = value;
                ActivationChanged(wasActive);
            }
        }

        internal void ActivationChanged(bool wasActive)
        {
            if (!isLive || isDestroyed || wasActive == activeInHierarchy)
            {
                return;
            }
            if (wasActive)
            {
                EngineHost.OnBecameInactive(this);
            }
            else
            {
                EngineHost.OnBecameActive(this);
            }
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            foreach (RequireComponent require in componentType.GetCustomAttributes(typeof(RequireComponent), true))
            {
                // Only the first type named by each RequireComponent attribute is added here,
                // while Unity also adds the second and third types that the attribute can name.
                if (GetComponent(require.m_Type0) == null)
                {
                    AddComponent(require.m_Type0);
                }
            }
            var component = (Component)Activator.CreateInstance(componentType, nonPublic: true);
            component.gameObject = this;
            components.Add(component);
            if (component is MonoBehaviour behaviour && isLive)
            {
                EngineHost.OnBehaviourAdded(behaviour);
            }
            return component;
        }

        public T GetComponent<T>() => components.Where(c => !c.isDestroyed).OfType<T>().FirstOrDefault();

        public Component GetComponent(Type type) => components.FirstOrDefault(c => !c.isDestroyed && type.IsInstanceOfType(c));

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy)
            {
                return default;
            }
            var found = GetComponent<T>();
            for (int i = 0; found == null && i < transform.children.Count; i++)
            {
                found = transform.children[i].gameObject.GetComponentInChildren<T>(includeInactive);
            }
            return found;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public override string name
        {
            get => gameObject.name;
            set => gameObject.name = value;
        }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new();

        internal Transform()
        {
        }

        public Transform parent { get; private set; }

        public Transform root => parent is null ? this : parent.root;

        public void SetParent(Transform parent)
        {
            if (parent == this.parent)
            {
                return;
            }
            bool wasActive = gameObject.activeInHierarchy;
            this.parent?.children.Remove(this);
            this.parent = parent;
            parent?.children.Add(this);
            if (parent != null && gameObject.isLive && parent.gameObject.isLive)
            {
                EngineHost.MoveToScene(gameObject, parent.gameObject.sceneData);
            }
            gameObject.ActivationChanged(wasActive);
        }

        internal void DetachFromParent()
        {
            parent?.children.Remove(this);
            parent = null;
        }
    }
}
