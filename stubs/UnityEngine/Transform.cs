// Stand-in for UnityEngine.Transform: the engine can't be had here. Local position, rotation and
// scale under a parent; world values and matrices are composed up the hierarchy.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        Transform _parent;
        readonly List<Transform> _children = new List<Transform>();
        Vector3 _position, _scale = Vector3.one;
        Quaternion _rotation = Quaternion.identity;

        internal Transform() { }

        public Vector3 localPosition { get => _position; set => _position = value; }
        public Quaternion localRotation { get => _rotation; set => _rotation = value; }
        public Vector3 localScale { get => _scale; set => _scale = value; }

        internal void SetLocal(Vector3 position, Quaternion rotation, Vector3 scale)
        {
            _position = position;
            _rotation = rotation;
            _scale = scale;
        }

        public Vector3 position
        {
            get => _parent == null ? _position : _parent.localToWorldMatrix.MultiplyPoint3x4(_position);
            set => _position = _parent == null ? value : _parent.worldToLocalMatrix.MultiplyPoint3x4(value);
        }

        public Quaternion rotation
        {
            get => _parent == null ? _rotation : _parent.rotation * _rotation;
            set => _rotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        /// <summary>
        /// Scales are multiplied axis by axis with the parent's rotation left out, so under a
        /// rotated, unevenly scaled parent this differs from Unity, which takes the rotation into
        /// account.
        /// </summary>
        public Vector3 lossyScale => _parent == null ? _scale : Vector3.Scale(_parent.lossyScale, _scale);

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                var local = Matrix4x4.TRS(_position, _rotation, _scale);
                return _parent == null ? local : _parent.localToWorldMatrix * local;
            }
        }
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 right => rotation * Vector3.right;

        // ---- Hierarchy ---------------------------------------------------------------------

        public Transform parent { get => _parent; set => SetParent(value); }
        public Transform root => _parent == null ? this : _parent.root;
        public int childCount => _children.Count;
        public IEnumerator GetEnumerator() => _children.ToArray().GetEnumerator();

        public void SetParent(Transform parent) => SetParent(parent, true);

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            bool wasActive = gameObject.activeInHierarchy;
            Vector3 position = this.position, scale = lossyScale;
            Quaternion rotation = this.rotation;
            Reparent(parent);
            if (worldPositionStays)
            {
                this.position = position;
                this.rotation = rotation;
                Vector3 by = parent == null ? Vector3.one : parent.lossyScale;
                _scale = new Vector3(scale.x / by.x, scale.y / by.y, scale.z / by.z);
            }
            if (!wasActive) GameObject.Wake(gameObject);
        }

        internal void Reparent(Transform parent)
        {
            _parent?._children.Remove(this);
            _parent = parent;
            parent?._children.Add(this);
        }

        // A path of child names separated by '/', inactive children included.
        public Transform Find(string path)
        {
            Transform at = this;
            foreach (var name in path.Split('/'))
            {
                at = at._children.Find(c => c.name == name);
                if (at == null) return null;
            }
            return at;
        }
    }
}
