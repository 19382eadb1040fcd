// Stand-in for UnityEngine.Object: the engine can't be had here. Every object registers itself
// (held weakly; scene objects are kept until destroyed), a destroyed object compares == null, and
// Instantiate copies hierarchies and their components by reflection.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        static readonly List<WeakReference<Object>> Live = new List<WeakReference<Object>>();
        static int _nextId;
        string _name = "";
        int _id;
        internal bool _destroyed;

        public Object() => Register();

        void Register()
        {
            lock (Live) { _id = ++_nextId; Live.Add(new WeakReference<Object>(this)); }
        }

        internal static List<Object> AllLive(Type type)
        {
            var found = new List<Object>();
            lock (Live)
            {
                Live.RemoveAll(w => !w.TryGetTarget(out var o) || o._destroyed);
                foreach (var w in Live)
                    if (w.TryGetTarget(out var o) && type.IsInstanceOfType(o)) found.Add(o);
            }
            return found;
        }

        public virtual string name { get => _name; set => _name = value; }
        public int GetInstanceID() => _id;
        public override string ToString() => name + " (" + GetType().FullName + ")";

        static bool Alive(Object o) => (object)o != null && !o._destroyed;
        public static implicit operator bool(Object o) => Alive(o);
        public static bool operator ==(Object a, Object b) =>
            (object)a == null ? !Alive(b) : (object)b == null ? !Alive(a) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !Alive(this);
        public override int GetHashCode() => base.GetHashCode();

        // ---- Destroying --------------------------------------------------------------------

        public static void Destroy(Object obj, float t = 0f) => DestroyImmediate(obj);

        /// <summary>
        /// Destroy, just above, also comes here, so its delay is ignored and the object counts as
        /// destroyed at once, whereas Unity waits out the delay and at least the current frame;
        /// allowDestroyingAssets is ignored as well, so assets are destroyed without it, which
        /// Unity refuses.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets = false)
        {
            if (!Alive(obj)) return;
            obj.Destroying();
            obj._destroyed = true;
        }

        internal virtual void Destroying() { }

        // No scenes are loaded here, so every object already outlives them.
        public static void DontDestroyOnLoad(Object target) { }

        // ---- Instantiate -------------------------------------------------------------------

        public static Object Instantiate(Object original) => Copy(original, null, true, null);
        public static Object Instantiate(Object original, Transform parent) => Copy(original, parent, false, null);
        public static Object Instantiate(Object original, Transform parent, bool worldStays) => Copy(original, parent, worldStays, null);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent = null) =>
            Copy(original, parent, true, (position, rotation));
        public static T Instantiate<T>(T original) where T : Object => (T)Copy(original, null, true, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldStays = false) where T : Object =>
            (T)Copy(original, parent, worldStays, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent = null) where T : Object =>
            (T)Copy(original, parent, true, (position, rotation));

        // An asset's copy: its own arrays and lists, everything else shared.
        protected internal virtual Object CloneAsset()
        {
            var copy = (Object)MemberwiseClone();
            copy.Register();
            for (var t = GetType(); t != typeof(Object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object v = f.GetValue(copy);
                    if (v is Array a) f.SetValue(copy, a.Clone());
                    else if (IsList(v)) f.SetValue(copy, Activator.CreateInstance(v.GetType(), v));
                }
            return copy;
        }

        static Object Copy(Object original, Transform parent, bool worldStays, (Vector3 pos, Quaternion rot)? at)
        {
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null)
            {
                // A null original fails here with a NullReferenceException, whereas Unity's
                // Instantiate throws an ArgumentException saying the object to instantiate is
                // null.
                Object asset = original.CloneAsset();
                asset.name = original.name + "(Clone)";
                return asset;
            }

            var map = new Dictionary<Object, Object>();
            GameObject copy = CloneTree(source, map);
            foreach (var pair in map)
                if (pair.Key is Component c && !(c is Transform)) CopyFields(c, pair.Value, typeof(Component), map);
            copy.name = source.name + "(Clone)";

            Transform from = source.transform, to = copy.transform;
            if (at.HasValue) to.SetLocal(at.Value.pos, at.Value.rot, from.localScale);
            else if (worldStays) to.SetLocal(from.position, from.rotation, from.lossyScale);
            to.SetParent(parent, worldStays);
            GameObject.Wake(copy);
            return original is Component ? map[original] : copy;
        }

        static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.name);
            copy.SetActiveRaw(source.activeSelf);
            map[source] = copy;
            map[source.transform] = copy.transform;
            Transform s = source.transform;
            copy.transform.SetLocal(s.localPosition, s.localRotation, s.localScale);
            foreach (var c in source.Components)
                if (!(c is Transform)) map[c] = copy.Attach((Component)Activator.CreateInstance(c.GetType(), true));
            foreach (Transform child in s)
                CloneTree(child.gameObject, map).transform.Reparent(copy.transform);
            return copy;
        }

        /// <summary>
        /// Every instance field is copied, private and non-serialized ones included, whereas
        /// Unity's Instantiate carries over only serialized fields and leaves the rest as the new
        /// object's constructor and initializers set them.
        /// </summary>
        static void CopyFields(object from, object to, Type top, Dictionary<Object, Object> map)
        {
            for (var t = from.GetType(); t != top; t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    f.SetValue(to, CopyValue(f.GetValue(from), map));
        }

        static readonly MethodInfo Clone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        static bool IsList(object v) => v != null && v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>);

        static object CopyValue(object v, Dictionary<Object, Object> map)
        {
            if (v == null || v is string) return v;
            if (v is Object o) return map.TryGetValue(o, out var mapped) ? mapped : o;
            Type t = v.GetType();
            if (t.IsValueType) return v;
            if (v is Array a && a.Rank == 1)
            {
                var n = (Array)a.Clone();
                if (!t.GetElementType().IsValueType)
                    for (int i = 0; i < n.Length; i++) n.SetValue(CopyValue(a.GetValue(i), map), i);
                return n;
            }
            if (IsList(v))
            {
                var n = (IList)Activator.CreateInstance(t);
                foreach (var e in (IList)v) n.Add(CopyValue(e, map));
                return n;
            }
            // Objects of System types, such as a Dictionary, fall through to the final return and
            // are shared by original and copy.
            if ((t.Attributes & TypeAttributes.Serializable) != 0 && !(v is Delegate) && !t.FullName.StartsWith("System."))
            {
                object n = Clone.Invoke(v, null);
                CopyFields(v, n, typeof(object), map);
                return n;
            }
            return v;
        }
    }

    public class UnityException : Exception
    {
        public UnityException() { }
        public UnityException(string message) : base(message) { }
    }
}
