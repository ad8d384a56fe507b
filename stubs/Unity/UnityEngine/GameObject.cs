// Stands in for Unity's engine API: GameObject, Component, Behaviour (hierarchy, active flags, component lookup).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> _components = new List<Component>();
        bool _activeSelf = true;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            // In this stub every object gets a RectTransform, whereas a new GameObject in Unity
            // gets a plain Transform unless RectTransform is asked for.
            Attach(new RectTransform());
            foreach (var t in components) AddComponent(t);
        }

        public Transform transform => (Transform)_components[0];
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => _activeSelf && (transform._parent == null || transform._parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            bool was = activeInHierarchy;
            _activeSelf = value;
            if (was != activeInHierarchy) transform.PropagateActive(!was);
        }

        void Attach(Component c) { c._gameObject = this; _components.Add(c); }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            if (typeof(Transform).IsAssignableFrom(componentType)) return transform;
            var c = (Component)Activator.CreateInstance(componentType, true);
            Attach(c);
            // Awake is sent here even when the object is inactive, whereas Unity holds Awake back
            // until the object first becomes active in the hierarchy.
            Messages.Send(c, "Awake");
            if (c is Behaviour b && b.enabled && activeInHierarchy) Messages.Send(c, "OnEnable");
            return c;
        }

        // Pre-order walk of this object and its descendants; inactive subtrees only when asked.
        internal IEnumerable<GameObject> Tree(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            yield return this;
            foreach (var child in transform._children.ToArray())
                foreach (var g in child.gameObject.Tree(includeInactive)) yield return g;
        }
        IEnumerable<GameObject> Ancestry(bool includeInactive)
        {
            for (var t = transform; t != null; t = t._parent)
                if (includeInactive || t.gameObject.activeInHierarchy) yield return t.gameObject;
        }
        static IEnumerable<T> Of<T>(IEnumerable<GameObject> objects) => objects.SelectMany(g => g._components.ToArray()).OfType<T>();

        public T GetComponent<T>() => _components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => _components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => Of<T>(Tree(includeInactive)).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => Of<T>(Tree(includeInactive)).ToArray();
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => Of<T>(Ancestry(includeInactive)).FirstOrDefault();


        internal void DestroyTree()
        {
            if (activeInHierarchy) transform.PropagateActive(false);
            transform._parent?._children.Remove(transform);
            transform._parent = null;
            DestroyAll();
        }
        void DestroyAll()
        {
            foreach (var child in transform._children.ToArray()) child.gameObject.DestroyAll();
            foreach (var c in _components.ToArray()) c.Teardown(false);
            MarkDestroyed();
        }
    }

    public class Component : Object
    {
        internal GameObject _gameObject;
        public GameObject gameObject => _gameObject;
        public Transform transform => _gameObject?.transform;

        public T GetComponent<T>() => _gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => _gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => _gameObject.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => _gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => _gameObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => _gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => _gameObject.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool includeInactive) => _gameObject.GetComponentInParent<T>(includeInactive);

        internal void DestroyComponent()
        {
            if (this is Transform) { Debug.LogError("Can't destroy Transform component."); return; }
            if (this is Behaviour b && b.enabled && _gameObject != null && _gameObject.activeInHierarchy) Messages.Send(this, "OnDisable");
            Teardown(true);
        }
        internal void Teardown(bool detach)
        {
            (this as MonoBehaviour)?.StopAllCoroutines();
            Messages.Send(this, "OnDestroy");
            if (detach) _gameObject?._components.Remove(this);
            MarkDestroyed();
        }
    }

    public class Behaviour : Component
    {
        bool _enabled = true;
        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (_gameObject != null && _gameObject.activeInHierarchy) Messages.Send(this, value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled => _enabled && _gameObject != null && _gameObject.activeInHierarchy;
    }
}
