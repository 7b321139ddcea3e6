// Stand-in for the Unity engine (UnityEngine): transforms and the hierarchy.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    // Local position/rotation/scale are the stored data; world values come from the parent chain (TRS).
    public class Transform : Component, IEnumerable
    {
        internal Vector3 _lp, _ls = Vector3.one;
        internal Quaternion _lr = Quaternion.identity;
        internal Transform _parent;
        internal readonly List<Transform> _children = new List<Transform>();

        internal Transform() { }

        public Vector3 localPosition { get => _lp; set => _lp = value; }
        public Quaternion localRotation { get => _lr; set => _lr = value; }
        public Vector3 localScale { get => _ls; set => _ls = value; }
        public Vector3 position
        {
            get => _parent is null ? _lp : _parent.TransformPoint(_lp);
            set => _lp = _parent is null ? value : _parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => _parent is null ? _lr : _parent.rotation * _lr;
            set => _lr = _parent is null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }
        /// <summary>
        /// Componentwise product of local scales; Unity also folds in rotations, so the two differ
        /// under rotated parents with non-uniform scale.
        /// </summary>
        public Vector3 lossyScale => _parent is null ? _ls : Vector3.Scale(_parent.lossyScale, _ls);
        public Vector3 forward => rotation * Vector3.forward;

        public Transform parent { get => _parent; set => SetParent(value, true); }
        public int childCount => _children.Count;
        public Transform GetChild(int index) => _children[index];

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (ReferenceEquals(p, _parent)) return;
            if (p is not null && p.IsChildOf(this)) { Debug.LogError("Can't parent '" + name + "' to its own child."); return; }
            Vector3 wp = position, ws = lossyScale;
            Quaternion wr = rotation;
            Attach(p);
            if (worldPositionStays) SetWorld(wp, wr, ws);
            GameObject.Wake(gameObject); // may have become active in the hierarchy
        }

        internal void Attach(Transform p)
        {
            _parent?._children.Remove(this);
            _parent = p;
            p?._children.Add(this);
        }

        internal void SetWorld(Vector3 p, Quaternion r, Vector3 s)
        {
            position = p;
            rotation = r;
            _ls = _parent is null ? s : Div(s, _parent.lossyScale);
        }

        static Vector3 Div(Vector3 a, Vector3 b) =>
            new Vector3(b.x == 0f ? 0f : a.x / b.x, b.y == 0f ? 0f : a.y / b.y, b.z == 0f ? 0f : a.z / b.z);

        // Direct children by name; "a/b" walks down.
        public Transform Find(string n)
        {
            Transform t = this;
            foreach (string part in n.Split('/'))
            {
                t = t._children.FirstOrDefault(c => c.name == part);
                if (t is null) return null;
            }
            return t;
        }

        public bool IsChildOf(Transform p)
        {
            for (Transform t = this; t is not null; t = t._parent) if (ReferenceEquals(t, p)) return true;
            return false;
        }

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 v = _lp + _lr * Vector3.Scale(_ls, p);
            return _parent is null ? v : _parent.TransformPoint(v);
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 v = _parent is null ? p : _parent.InverseTransformPoint(p);
            return Div(Quaternion.Inverse(_lr) * (v - _lp), _ls);
        }
        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }

        public IEnumerator GetEnumerator() => _children.ToArray().GetEnumerator();
    }
}
