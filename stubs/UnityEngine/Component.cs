// Stand-in for UnityEngine.Component, Behaviour and MonoBehaviour: the engine can't be had here.
// A behaviour's messages (Awake, Update, LateUpdate, OnDestroy) are found by name and called
// through reflection, so patches on them run.
using System;
using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace UnityEngine
{
    public class Component : Object
    {
        internal GameObject _go;
        internal bool _awoken;

        public GameObject gameObject => _go;
        public Transform transform => _go.transform;
        public override string name { get => _go.name; set => _go.name = value; }

        // Called by AddComponent right after the component is attached, before Awake; not on copies.
        protected internal virtual void OnAdded() { }

        internal override void Destroying()
        {
            if (_awoken && this is MonoBehaviour behaviour) behaviour.Send("OnDestroy");
            _go.Components.Remove(this);
        }

        public Component GetComponent(Type type) => _go.GetComponent(type);
        public T GetComponent<T>() => _go.GetComponent<T>();
        public T[] GetComponents<T>() => _go.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => _go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => _go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => _go.GetComponentInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        static readonly ConcurrentDictionary<(Type, string), MethodInfo> Messages = new ConcurrentDictionary<(Type, string), MethodInfo>();

        internal void Wake()
        {
            if (_awoken) return;
            _awoken = true;
            Send("Awake");
        }

        internal void Send(string message)
        {
            var method = Messages.GetOrAdd((GetType(), message), key => Find(key.Item1, key.Item2));
            if (method == null) return;
            // An exception thrown in a message reaches the caller here with its original stack
            // trace, where Unity logs it and carries on.
            try { method.Invoke(this, null); }
            catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
        }

        static MethodInfo Find(Type type, string name)
        {
            for (; type != typeof(MonoBehaviour); type = type.BaseType)
            {
                var method = type.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
                if (method != null) return method;
            }
            return null;
        }
    }
}
