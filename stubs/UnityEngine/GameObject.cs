// Stand-in for UnityEngine.GameObject: the engine can't be had here. Holds its components (the
// Transform first) and wakes its behaviours when it becomes active in the hierarchy.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        // The scene: live objects are kept until destroyed, as in Unity.
        static readonly HashSet<GameObject> Scene = new HashSet<GameObject>();

        internal readonly List<Component> Components = new List<Component>();
        bool _active = true;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            transform = (Transform)Attach(new Transform());
            lock (Scene) Scene.Add(this);
        }

        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (var type in components) AddComponent(type);
        }

        public Transform transform { get; }
        public GameObject gameObject => this;
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Switching the object off reaches no behaviour in this stub, because Wake returns at once
        /// on an inactive object; Unity instead calls OnDisable on the active behaviours of the
        /// object and its children.
        /// </summary>
        public void SetActive(bool value)
        {
            if (_active == value) return;
            _active = value;
            Wake(this);
        }

        internal void SetActiveRaw(bool value) => _active = value;

        internal Component Attach(Component component)
        {
            component._go = this;
            Components.Add(component);
            return component;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = Attach((Component)Activator.CreateInstance(type, true));
            component.OnAdded();
            if (component is MonoBehaviour behaviour && activeInHierarchy) behaviour.Wake();
            return component;
        }

        // Awake, once, on every behaviour of this object and its children while they are active in the hierarchy.
        internal static void Wake(GameObject g)
        {
            foreach (var c in g.Components.ToArray())
            {
                if (!g.activeInHierarchy) return;
                if (c is MonoBehaviour behaviour && !c._destroyed) behaviour.Wake();
            }
            foreach (Transform child in g.transform)
                if (g.activeInHierarchy) Wake(child.gameObject);
        }

        internal override void Destroying()
        {
            foreach (Transform child in transform) DestroyImmediate(child.gameObject);
            for (int i = Components.Count - 1; i >= 0; i--) DestroyImmediate(Components[i]);
            transform.Reparent(null);
            lock (Scene) Scene.Remove(this);
        }

        public Component GetComponent(Type type) => Components.FirstOrDefault(type.IsInstanceOfType);
        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public T[] GetComponents<T>() => Components.OfType<T>().ToArray();

        public T GetComponentInChildren<T>(bool includeInactive = false) =>
            GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        static void Collect<T>(GameObject g, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !g.activeInHierarchy) return;
            found.AddRange(g.Components.OfType<T>());
            foreach (Transform child in g.transform) Collect(child.gameObject, includeInactive, found);
        }

        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (var t = transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy)
                    foreach (var c in t.gameObject.Components)
                        if (c is T found) return found;
            return default;
        }
    }
}
