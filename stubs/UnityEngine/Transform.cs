// Stand-in for Unity's Transform and RectTransform: a real hierarchy with local and world placement.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal Transform _parent;
        internal readonly List<Transform> _children = new List<Transform>();
        private Vector3 _p, _s = Vector3.one;
        private Quaternion _r = Quaternion.identity;
        // Every change takes a new stamp from one clock, so cached world shapes can tell they are stale.
        internal static long Clock;
        internal long _stamp;
        internal Vector3 _lp { get => _p; set { _p = value; _stamp = ++Clock; } }
        internal Quaternion _lr { get => _r; set { _r = value; _stamp = ++Clock; } }
        internal Vector3 _ls { get => _s; set { _s = value; _stamp = ++Clock; } }

        internal Transform() { }

        public Transform parent { get => _parent; set => SetParent(value, true); }
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (ReferenceEquals(p, _parent)) return;
            if (p is not null && (p._dead || p.IsChildOf(this)))
            {
                Debug.LogError($"Can't parent '{name}' under '{p.name}'");
                return;
            }
            Vector3 wp = position, ws = lossyScale; Quaternion wr = rotation;
            Link(p);
            if (worldPositionStays)
            {
                _lp = p is null ? wp : p.InverseTransformPoint(wp);
                _lr = p is null ? wr : Quaternion.Inverse(p.rotation) * wr;
                _ls = p is null ? ws : Div(ws, p.lossyScale);
            }
            Engine.Refresh(_go);
        }
        // Moves this transform under p without touching its local values or waking anything.
        internal void Link(Transform p)
        {
            _parent?._children.Remove(this);
            _parent = p;
            p?._children.Add(this);
            _stamp = ++Clock;
        }
        public IEnumerator GetEnumerator() => _children.ToArray().GetEnumerator();
        public bool IsChildOf(Transform parent)
        {
            for (var t = this; t is not null; t = t._parent) if (ReferenceEquals(t, parent)) return true;
            return false;
        }
        public Transform Find(string n)
        {
            var t = this;
            foreach (var part in n.Split('/'))
            {
                if (part.Length == 0) continue;
                Transform next = null;
                foreach (var c in t._children) if (c.name == part) { next = c; break; }
                if (next is null) return null;
                t = next;
            }
            return t;
        }

        public Vector3 localPosition { get => _lp; set => _lp = value; }
        public Quaternion localRotation { get => _lr; set => _lr = value.normalized; }
        public Vector3 localScale { get => _ls; set => _ls = value; }
        public Vector3 position
        {
            get => _parent is null ? _lp : _parent.TransformPoint(_lp);
            set => _lp = _parent is null ? value : _parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => _parent is null ? _lr : _parent.rotation * _lr;
            set => _lr = (_parent is null ? value : Quaternion.Inverse(_parent.rotation) * value).normalized;
        }
        public Vector3 lossyScale => _parent is null ? _ls : Vector3.Scale(_parent.lossyScale, _ls);
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }
        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }

        private static float D(float a, float b) => b == 0f ? 0f : a / b;
        private static Vector3 Div(Vector3 a, Vector3 b) => new Vector3(D(a.x, b.x), D(a.y, b.y), D(a.z, b.z));
        public Vector3 TransformPoint(Vector3 p)
        {
            var v = _lr * Vector3.Scale(p, _ls) + _lp;
            return _parent is null ? v : _parent.TransformPoint(v);
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var v = _parent is null ? p : _parent.InverseTransformPoint(p);
            return Div(Quaternion.Inverse(_lr) * (v - _lp), _ls);
        }
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public Vector3 InverseTransformVector(Vector3 v)
        {
            var r = _parent is null ? v : _parent.InverseTransformVector(v);
            return Div(Quaternion.Inverse(_lr) * r, _ls);
        }
        public Matrix4x4 localToWorldMatrix
        {
            get { var m = Matrix4x4.TRS(_lp, _lr, _ls); return _parent is null ? m : _parent.localToWorldMatrix * m; }
        }
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
    }

    public sealed class RectTransform : Transform
    {
        internal RectTransform() { }
        /// <summary>
        /// These are plain fields here, and setting anchors, anchoredPosition or sizeDelta moves
        /// and resizes nothing. In Unity, anchoredPosition changes the local position.
        /// </summary>
        public Vector2 anchorMin = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax = new Vector2(0.5f, 0.5f);
        public Vector2 pivot = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition;
        public Vector2 sizeDelta = new Vector2(100f, 100f);
    }
}
