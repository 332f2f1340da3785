// Stand-in for the Unity engine (Transform, RectTransform): plain, for running the mod outside the game.
using System.Collections.Generic;

namespace UnityEngine
{
    // An affine map: columns c0..c2 (rotation and scale) and the translation t.
    internal struct Aff
    {
        public Vector3 c0, c1, c2, t;
        public Vector3 Vec(Vector3 v) => c0 * v.x + c1 * v.y + c2 * v.z;
        public Vector3 Point(Vector3 p) => Vec(p) + t;
    }

    public class Transform : Component
    {
        // Bumped on every change of pose, parent, active state or collider shape; caches compare against it.
        internal static int Ver;
        internal Vector3 _lp, _ls = Vector3.one;
        internal Quaternion _lr = Quaternion.identity;
        internal Transform _parent;
        internal readonly List<Transform> _kids = new();
        private int _wv = -1;
        private Aff _w;

        internal Aff World()
        {
            if (_wv == Ver) return _w;
            Vector3 r = _lr * Vector3.right, u = _lr * Vector3.up, f = _lr * Vector3.forward;
            Aff l = new() { c0 = r * _ls.x, c1 = u * _ls.y, c2 = f * _ls.z, t = _lp };
            if (_parent != null) { Aff p = _parent.World(); l = new Aff { c0 = p.Vec(l.c0), c1 = p.Vec(l.c1), c2 = p.Vec(l.c2), t = p.Point(l.t) }; }
            _w = l; _wv = Ver;
            return l;
        }

        public Transform parent => _parent;
        public Transform root { get { Transform t = this; while (t._parent != null) t = t._parent; return t; } }
        public int childCount => _kids.Count;
        public Transform GetChild(int index) => index >= 0 && index < _kids.Count ? _kids[index] : throw new UnityException("Transform child out of bounds");
        public bool IsChildOf(Transform p) { for (Transform t = this; t != null; t = t._parent) if (t == p) return true; return false; }
        public Transform Find(string n)
        {
            Transform t = this;
            foreach (string part in n.Split('/'))
            {
                Transform hit = null;
                foreach (Transform k in t._kids) if (k._go._name == part) { hit = k; break; }
                if (hit == null) return null;
                t = hit;
            }
            return t;
        }

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p is not null && p._dead) p = null;
            if (p == _parent) return;
            for (Transform t = p; t != null; t = t._parent) if (t == this) return;
            Vector3 wp = position, ws = lossyScale;
            Quaternion wr = rotation;
            _parent?._kids.Remove(this);
            _parent = p;
            if (p != null) { p._kids.Add(this); _go.SetScene(p._go._scene); }
            Ver++;
            if (!worldPositionStays) return;
            position = wp; rotation = wr;
            Vector3 ps = p == null ? Vector3.one : p.lossyScale;
            _ls = new Vector3(D(ws.x, ps.x), D(ws.y, ps.y), D(ws.z, ps.z));
            Ver++;
        }
        private static float D(float a, float b) => b == 0f ? 0f : a / b;

        public Vector3 localPosition { get => _lp; set { _lp = value; Ver++; } }
        public Quaternion localRotation { get => _lr; set { _lr = value.normalized; Ver++; } }
        public Vector3 localScale { get => _ls; set { _ls = value; Ver++; } }
        public Vector3 localEulerAngles => _lr.eulerAngles;

        public Vector3 position
        {
            get => _parent == null ? _lp : _parent.World().Point(_lp);
            set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get { Quaternion q = _lr; for (Transform t = _parent; t != null; t = t._parent) q = t._lr * q; return q; }
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }
        public Vector3 eulerAngles => rotation.eulerAngles;
        /// <summary>
        /// Multiplies scales level by level and ignores rotations in between, whereas Unity derives
        /// lossyScale from the world matrix, so rotated non-uniform parents give other values
        /// there.
        /// </summary>
        public Vector3 lossyScale => _parent == null ? _ls : Vector3.Scale(_parent.lossyScale, _ls);

        public void SetPositionAndRotation(Vector3 p, Quaternion r) { rotation = r; position = p; }

        public Vector3 TransformPoint(Vector3 p) => World().Point(p);
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            if (_parent != null) p = _parent.InverseTransformPoint(p);
            Vector3 v = Quaternion.Inverse(_lr) * (p - _lp);
            return new Vector3(D(v.x, _ls.x), D(v.y, _ls.y), D(v.z, _ls.z));
        }
    }

    public class RectTransform : Transform
    {
        /// <summary>
        /// The setter drops the value and there is no getter, whereas Unity stores sizeDelta and
        /// resizes the rect.
        /// </summary>
        public Vector2 sizeDelta { set { } }
    }

    public class UnityException : System.Exception
    {
        public UnityException(string message) : base(message) { }
    }
}
