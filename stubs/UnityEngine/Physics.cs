// Stand-in for Unity's physics queries over the live colliders (boxes, spheres, capsules; meshes as their boxes) and a data-only Rigidbody.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    [Flags]
    public enum RigidbodyConstraints
    {
        FreezeRotation = 112, FreezeAll = 126
    }

    public struct RaycastHit
    {
        internal Collider _collider;
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        /// <summary>
        /// Unity's RaycastHit also exposes collider, transform and rigidbody for what was hit. Here
        /// the collider is kept only in the internal _collider field, so outside code gets point,
        /// normal and distance alone.
        /// </summary>
        public float distance { get; set; }
    }

    // A collider's world shape: a point, segment or box core, grown by a radius.
    internal struct Shape
    {
        public int Kind; // 0 sphere, 1 capsule, 2 box
        public Vector3 A, B, Half;
        public Quaternion Rot;
        public float R;

        public Vector3 Core(Vector3 p)
        {
            if (Kind == 0) return A;
            if (Kind == 1) { var ab = B - A; float s = ab.sqrMagnitude; return s < 1e-12f ? A : A + ab * Mathf.Clamp01(Vector3.Dot(p - A, ab) / s); }
            var inv = Quaternion.Inverse(Rot);
            var l = inv * (p - A);
            return A + Rot * new Vector3(Mathf.Clamp(l.x, -Half.x, Half.x), Mathf.Clamp(l.y, -Half.y, Half.y), Mathf.Clamp(l.z, -Half.z, Half.z));
        }
        public float Dist(Vector3 p) => (p - Core(p)).magnitude - R;
        public Vector3 Closest(Vector3 p)
        {
            var c = Core(p); var d = p - c; float m = d.magnitude;
            return m <= R ? p : c + d / m * R;
        }
        public Bounds Bounds
        {
            get
            {
                if (Kind == 2)
                {
                    Vector3 x = Rot * new Vector3(Half.x, 0, 0), y = Rot * new Vector3(0, Half.y, 0), z = Rot * new Vector3(0, 0, Half.z);
                    var e = new Vector3(Math.Abs(x.x) + Math.Abs(y.x) + Math.Abs(z.x), Math.Abs(x.y) + Math.Abs(y.y) + Math.Abs(z.y), Math.Abs(x.z) + Math.Abs(y.z) + Math.Abs(z.z));
                    return new Bounds(A, e * 2f);
                }
                var b = new Bounds(A, Vector3.zero);
                if (Kind == 1) b.Encapsulate(B);
                b.Expand(R * 2f);
                return b;
            }
        }

        // The ray's first entry into the solid; none when it starts inside.
        public bool Ray(Vector3 o, Vector3 d, out float t, out Vector3 n)
        {
            t = float.PositiveInfinity; n = Vector3.zero;
            if (Kind == 2)
            {
                var inv = Quaternion.Inverse(Rot);
                Vector3 lo = inv * (o - A), ld = inv * d;
                float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity; int axis = -1;
                for (int i = 0; i < 3; i++)
                {
                    if (Math.Abs(ld[i]) < 1e-12f) { if (Math.Abs(lo[i]) > Half[i]) return false; continue; }
                    float t1 = (-Half[i] - lo[i]) / ld[i], t2 = (Half[i] - lo[i]) / ld[i];
                    if (t1 > t2) (t1, t2) = (t2, t1);
                    if (t1 > tmin) { tmin = t1; axis = i; }
                    tmax = Math.Min(tmax, t2);
                    if (tmin > tmax) return false;
                }
                if (tmin < 0f || axis < 0) return false;
                var ln = Vector3.zero; ln[axis] = -Math.Sign(ld[axis]);
                t = tmin; n = Rot * ln;
                return true;
            }
            if (Dist(o) <= 0f) return false;
            if (Sphere(o, d, A, out t)) n = (o + d * t - A).normalized;
            if (Kind == 1)
            {
                if (Sphere(o, d, B, out float tb) && tb < t) { t = tb; n = (o + d * t - B).normalized; }
                var ab = B - A; float len = ab.magnitude;
                if (len > 1e-6f)
                {
                    var u = ab / len; var oc = o - A;
                    Vector3 dp = d - u * Vector3.Dot(d, u), op = oc - u * Vector3.Dot(oc, u);
                    float a = Vector3.Dot(dp, dp), b = Vector3.Dot(op, dp), c = Vector3.Dot(op, op) - R * R, h = b * b - a * c;
                    if (a > 1e-12f && h >= 0f)
                    {
                        float tc = (-b - (float)Math.Sqrt(h)) / a, y = Vector3.Dot(oc + d * tc, u);
                        if (tc >= 0f && tc < t && y >= 0f && y <= len) { t = tc; n = (o + d * tc - (A + u * y)).normalized; }
                    }
                }
            }
            return !float.IsPositiveInfinity(t);
        }
        private bool Sphere(Vector3 o, Vector3 d, Vector3 c, out float t)
        {
            t = float.PositiveInfinity;
            var oc = o - c; float b = Vector3.Dot(oc, d), cc = Vector3.Dot(oc, oc) - R * R, h = b * b - cc;
            if (h < 0f) return false;
            float tt = -b - (float)Math.Sqrt(h);
            if (tt < 0f) return false;
            t = tt;
            return true;
        }

        public static bool Overlap(Shape x, Shape y)
        {
            if (x.Kind == 2 && y.Kind == 2) return Boxes(x, y);
            if (x.Kind == 0) return y.Dist(x.A) <= x.R;
            if (y.Kind == 0) return x.Dist(y.A) <= y.R;
            if (x.Kind != 1) (x, y) = (y, x);
            return SegmentMin(x.A, x.B, y) <= x.R;
        }
        // The least distance from the segment to a convex shape (convex along the segment, so a ternary search finds it).
        public static float SegmentMin(Vector3 a, Vector3 b, Shape s)
        {
            float lo = 0f, hi = 1f;
            for (int i = 0; i < 40; i++)
            {
                float m1 = lo + (hi - lo) / 3f, m2 = hi - (hi - lo) / 3f;
                if (s.Dist(Vector3.LerpUnclamped(a, b, m1)) < s.Dist(Vector3.LerpUnclamped(a, b, m2))) hi = m2; else lo = m1;
            }
            return s.Dist(Vector3.LerpUnclamped(a, b, (lo + hi) * 0.5f));
        }
        // Separating axes of two oriented boxes.
        private static bool Boxes(Shape p, Shape q)
        {
            var ax = new List<Vector3>();
            Vector3[] pa = { p.Rot * Vector3.right, p.Rot * Vector3.up, p.Rot * Vector3.forward }, qa = { q.Rot * Vector3.right, q.Rot * Vector3.up, q.Rot * Vector3.forward };
            ax.AddRange(pa); ax.AddRange(qa);
            foreach (var u in pa) foreach (var v in qa) { var c = Vector3.Cross(u, v); if (c.sqrMagnitude > 1e-8f) ax.Add(c.normalized); }
            var d = q.A - p.A;
            foreach (var a in ax)
            {
                float rp = 0f, rq = 0f;
                for (int i = 0; i < 3; i++) { rp += Math.Abs(Vector3.Dot(pa[i], a)) * p.Half[i]; rq += Math.Abs(Vector3.Dot(qa[i], a)) * q.Half[i]; }
                if (Math.Abs(Vector3.Dot(d, a)) > rp + rq) return false;
            }
            return true;
        }
    }

    public class Collider : Component
    {
        private bool _enabled = true;
        private bool _isTrigger;
        public bool enabled { get => _enabled; set => _enabled = value; }
        public bool isTrigger { get => _isTrigger; set => _isTrigger = value; }
        public bool isActiveAndEnabled => _enabled && !_dead && _go is not null && _go.activeInHierarchy;
        public Collider() { Physics.All.Add(this); }
        public Rigidbody attachedRigidbody => _go?.GetComponentInParent<Rigidbody>(true);
        /// <summary>
        /// Unity reports empty bounds for a collider that is disabled or whose GameObject is
        /// inactive. Here the shape's box is computed whenever a GameObject is attached, whatever
        /// the enabled or active state.
        /// </summary>
        public Bounds bounds => _go is null ? default : Shape().Bounds;
        [NonSerialized] private Shape _shape;
        [NonSerialized] private long _key = -1;
        [NonSerialized] internal long _cfg;
        // The world shape, made again only when this collider or a transform above it has changed.
        internal Shape Shape()
        {
            long key = _cfg;
            for (var t = transform; t is not null; t = t._parent) if (t._stamp > key) key = t._stamp;
            if (key != _key || this is MeshCollider) { _shape = Make(); _key = key; }
            return _shape;
        }
        internal virtual Shape Make() => new Shape { A = transform.position };
        internal void Changed() => _cfg = ++Transform.Clock;
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            if (!Shape().Ray(ray.origin, ray.direction, out float t, out var n) || t > maxDistance) return false;
            hitInfo = new RaycastHit { _collider = this, point = ray.GetPoint(t), normal = n, distance = t };
            return true;
        }
        internal static Vector3 Abs(Vector3 v) => new Vector3(Math.Abs(v.x), Math.Abs(v.y), Math.Abs(v.z));
        internal Shape Box(Vector3 center, Vector3 size) =>
            new Shape { Kind = 2, A = transform.TransformPoint(center), Rot = transform.rotation, Half = Abs(Vector3.Scale(size, transform.lossyScale)) * 0.5f };
    }

    public class BoxCollider : Collider
    {
        private Vector3 _center;
        public Vector3 center { get => _center; set { _center = value; Changed(); } }
        private Vector3 _size = Vector3.one;
        public Vector3 size { get => _size; set { _size = value; Changed(); } }
        internal override Shape Make() => Box(center, size);
    }

    public class SphereCollider : Collider
    {
        private Vector3 _center;
        public Vector3 center { get => _center; set { _center = value; Changed(); } }
        private float _radius = 0.5f;
        public float radius { get => _radius; set { _radius = value; Changed(); } }
        internal override Shape Make()
        {
            var s = Abs(transform.lossyScale);
            return new Shape { A = transform.TransformPoint(center), R = radius * Math.Max(s.x, Math.Max(s.y, s.z)) };
        }
    }

    public class CapsuleCollider : Collider
    {
        private Vector3 _center;
        public Vector3 center { get => _center; set { _center = value; Changed(); } }
        private float _radius = 0.5f;
        public float radius { get => _radius; set { _radius = value; Changed(); } }
        private float _height = 2f;
        public float height { get => _height; set { _height = value; Changed(); } }
        private int _direction = 1;
        public int direction { get => _direction; set { _direction = value; Changed(); } }
        internal override Shape Make()
        {
            var s = Abs(transform.lossyScale);
            var axis = Vector3.zero; axis[direction] = 1f;
            float along = s[direction], across = Math.Max(s[(direction + 1) % 3], s[(direction + 2) % 3]);
            float r = radius * across, half = Math.Max(height * along * 0.5f - r, 0f);
            var c = transform.TransformPoint(center); var w = transform.rotation * axis;
            return new Shape { Kind = 1, A = c - w * half, B = c + w * half, R = r };
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        internal override Shape Make() => sharedMesh ? Box(sharedMesh.bounds.center, sharedMesh.bounds.size) : new Shape { Kind = 2, A = transform.position, Rot = transform.rotation };
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = -5, AllLayers = -1;
        public static bool queriesHitTriggers { get; set; } = true;
        internal static readonly List<Collider> All = new List<Collider>();

        private static IEnumerable<Collider> Live(int layerMask, QueryTriggerInteraction q)
        {
            bool triggers = q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            foreach (var c in All.ToArray())
                if (c.isActiveAndEnabled && (layerMask & (1 << c._go.layer)) != 0 && (triggers || !c.isTrigger)) yield return c;
        }

        private static RaycastHit[] Hits(Vector3 origin, Vector3 direction, float radius, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            var d = direction.normalized;
            var hits = new List<RaycastHit>();
            if (d == Vector3.zero) return hits.ToArray();
            foreach (var c in Live(layerMask, q))
            {
                var s = c.Shape();
                float t; Vector3 n, p;
                if (radius <= 0f)
                {
                    if (!s.Ray(origin, d, out t, out n) || t > maxDistance) continue;
                    p = origin + d * t;
                }
                else if (!Sweep(s, origin, d, radius, maxDistance, out t, out p, out n)) continue;
                hits.Add(new RaycastHit { _collider = c, point = p, normal = n, distance = t });
            }
            return hits.ToArray();
        }
        // A sphere moved along the ray by safe steps until it touches; none when it starts touching.
        private static bool Sweep(Shape s, Vector3 o, Vector3 d, float radius, float max, out float t, out Vector3 point, out Vector3 normal)
        {
            t = 0f; point = normal = Vector3.zero;
            if (s.Dist(o) <= radius) return false;
            for (int i = 0; i < 200 && t <= max; i++)
            {
                var c = o + d * t;
                float gap = s.Dist(c) - radius;
                if (gap < 1e-4f)
                {
                    point = s.Closest(c);
                    normal = (c - point).normalized;
                    return true;
                }
                t += gap;
            }
            return false;
        }
        private static bool Nearest(RaycastHit[] hits, out RaycastHit hit)
        {
            hit = default;
            if (hits.Length == 0) return false;
            hit = hits.OrderBy(h => h.distance).First();
            return true;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Hits(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction).Length > 0;
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Nearest(Hits(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction), out hitInfo);
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Nearest(Hits(origin, direction, radius, maxDistance, layerMask, queryTriggerInteraction), out hitInfo);

        private static Collider[] Overlap(Shape query, int layerMask, QueryTriggerInteraction q) => Live(layerMask, q).Where(c => Shape.Overlap(query, c.Shape())).ToArray();
        private static Shape SphereShape(Vector3 p, float r) => new Shape { A = p, R = r };
        private static Shape CapsuleShape(Vector3 a, Vector3 b, float r) => new Shape { Kind = 1, A = a, B = b, R = r };

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Overlap(SphereShape(position, radius), layerMask, queryTriggerInteraction);
        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Overlap(SphereShape(position, radius), layerMask, queryTriggerInteraction).Length > 0;
        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Overlap(CapsuleShape(start, end, radius), layerMask, queryTriggerInteraction).Length > 0;
    }

    public class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
        public bool useGravity { get; set; } = true;
        public RigidbodyConstraints constraints { get; set; }
        public bool freezeRotation
        {
            get => (constraints & RigidbodyConstraints.FreezeRotation) == RigidbodyConstraints.FreezeRotation;
            set => constraints = value ? constraints | RigidbodyConstraints.FreezeRotation : constraints & ~RigidbodyConstraints.FreezeRotation;
        }
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
    }
}
