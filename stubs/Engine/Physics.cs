// Stand-in for the engine's physics (UnityEngine.Physics and colliders): box, capsule and mesh
// colliders become world-space convex pieces, and rays, overlaps, capsule sweeps and penetration
// are worked out against those pieces with plain geometry.
using System;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Vector3 point;
        public Vector3 normal;
        public float distance;
        public Collider collider;
        public Transform transform => collider ? collider.transform : null;
    }

    public class Collider : Component
    {
        // A new collider changes the set the queries look at.
        protected Collider() { Physics.edits++; }

        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }

        public Bounds bounds
        {
            get
            {
                Transform t = transform;
                var b = new Bounds(t.position, Vector3.zero);
                if (Piece.Span(Piece.Of(this, t.position, t.rotation, t.lossyScale), out Vector3 min, out Vector3 max))
                    b.SetMinMax(min, max);
                return b;
            }
        }
    }

    // Shape edits go through setters, so that the physics knows its world shapes are stale.
    public sealed class BoxCollider : Collider
    {
        private Vector3 boxCenter, boxSize = Vector3.one;
        public Vector3 center { get => boxCenter; set { boxCenter = value; Physics.edits++; } }
        public Vector3 size { get => boxSize; set { boxSize = value; Physics.edits++; } }
    }

    public sealed class CapsuleCollider : Collider
    {
        private Vector3 capsuleCenter;
        private float capsuleRadius = .5f, capsuleHeight = 2f;
        private int axis = 1;
        public Vector3 center { get => capsuleCenter; set { capsuleCenter = value; Physics.edits++; } }
        public float radius { get => capsuleRadius; set { capsuleRadius = value; Physics.edits++; } }
        public float height { get => capsuleHeight; set { capsuleHeight = value; Physics.edits++; } }
        public int direction { get => axis; set { axis = value; Physics.edits++; } }
    }

    // Always a set of triangles; convex is only kept.
    public sealed class MeshCollider : Collider
    {
        private Mesh mesh;
        public Mesh sharedMesh { get => mesh; set { mesh = value; Physics.edits++; } }
        public bool convex { get; set; }
    }

    public sealed class Mesh : Object
    {
        private Vector3[] points = new Vector3[0];
        private int[] indices = new int[0];

        // As in the engine the arrays are copies, so an edit has to be assigned back, which tells the
        // physics that its shapes are stale.
        public Vector3[] vertices
        {
            get => (Vector3[])points.Clone();
            set { points = (Vector3[])(value ?? new Vector3[0]).Clone(); Physics.edits++; }
        }

        public int[] triangles
        {
            get => (int[])indices.Clone();
            set { indices = (int[])(value ?? new int[0]).Clone(); Physics.edits++; }
        }

        public Vector3[] normals { get; set; } = new Vector3[0];
        public Bounds bounds { get; set; }

        // Each vertex takes the area-weighted sum of the normals of its triangles.
        public void RecalculateNormals()
        {
            var sum = new Vector3[points.Length];
            foreach (int[] t in Triangles())
            {
                Vector3 n = Vector3.Cross(points[t[1]] - points[t[0]], points[t[2]] - points[t[0]]);
                foreach (int i in t) sum[i] += n;
            }
            for (int i = 0; i < sum.Length; i++) sum[i] = sum[i].normalized;
            normals = sum;
        }

        public void RecalculateBounds()
        {
            var b = new Bounds(points.Length > 0 ? points[0] : Vector3.zero, Vector3.zero);
            foreach (Vector3 p in points) b.Encapsulate(p);
            bounds = b;
        }

        internal Vector3[] Points => points;

        // The corner indices of each triangle, skipping any that point outside the vertices.
        internal IEnumerable<int[]> Triangles()
        {
            for (int i = 0; i + 2 < indices.Length; i += 3)
            {
                int[] t = { indices[i], indices[i + 1], indices[i + 2] };
                if (Array.TrueForAll(t, k => k >= 0 && k < points.Length)) yield return t;
            }
        }
    }

    // A convex part of a collider in world space: a box, a capsule or one triangle of a mesh. A
    // capsule is a segment (its core) grown by a radius; the others have radius zero.
    internal abstract class Piece
    {
        internal Vector3 min, max;
        internal float radius;
        // Directions for the separating-axis tests.
        internal Vector3[] faces, edges;

        // Distance from the segment p0-p1 to the core, with the closest point on each.
        internal abstract float CoreDistance(Vector3 p0, Vector3 p1, out Vector3 onSegment, out Vector3 onCore);

        // Where a ray with a unit direction enters the piece within maxDistance, taken as where a
        // point moving along it first touches (boxes and triangles work it out exactly). A ray from
        // inside reports nothing, like the engine's.
        internal virtual bool Ray(Vector3 origin, Vector3 direction, float maxDistance, out float distance, out Vector3 normal)
        {
            normal = Vector3.zero;
            distance = 0f;
            if (CoreDistance(origin, origin, out _, out _) < radius ||
                !Physics.Sweep(this, origin, origin, 0f, direction, maxDistance, out distance)) return false;
            Vector3 p = origin + direction * distance;
            CoreDistance(p, p, out _, out Vector3 core);
            normal = (p - core).normalized;
            return true;
        }

        // The interval the piece covers along a unit axis.
        internal abstract void Project(Vector3 axis, out float low, out float high);

        // World pieces of a collider posed at position, rotation and scale (its transform's, or
        // another pose for ComputePenetration).
        internal static Piece[] Of(Collider c, Vector3 position, Quaternion rotation, Vector3 scale)
        {
            Vector3 Point(Vector3 local) => position + rotation * Vector3.Scale(scale, local);
            Vector3 size = Abs(scale);
            switch (c)
            {
                case BoxCollider box:
                    return new Piece[] { new Box(Point(box.center), rotation, Abs(Vector3.Scale(box.size, size)) * .5f) };
                case CapsuleCollider capsule:
                    int d = Math.Max(0, Math.Min(2, capsule.direction));
                    var unit = new Vector3();
                    unit[d] = 1f;
                    Vector3 axis = (rotation * unit).normalized, middle = Point(capsule.center);
                    float radius = capsule.radius * Math.Max(size[(d + 1) % 3], size[(d + 2) % 3]);
                    float half = Math.Max(0f, capsule.height * size[d] / 2f - radius);
                    return new Piece[] { new Capsule(middle - axis * half, middle + axis * half, radius) };
                case MeshCollider meshCollider when meshCollider.sharedMesh:
                    Vector3[] world = Array.ConvertAll(meshCollider.sharedMesh.Points, Point);
                    var triangles = new List<Piece>();
                    foreach (int[] t in meshCollider.sharedMesh.Triangles())
                        triangles.Add(new Triangle(world[t[0]], world[t[1]], world[t[2]]));
                    return triangles.ToArray();
                default:
                    return new Piece[0];
            }
        }

        internal static bool Span(Piece[] pieces, out Vector3 min, out Vector3 max)
        {
            min = pieces.Length > 0 ? pieces[0].min : Vector3.zero;
            max = pieces.Length > 0 ? pieces[0].max : Vector3.zero;
            foreach (Piece p in pieces)
            {
                min = Vector3.Min(min, p.min);
                max = Vector3.Max(max, p.max);
            }
            return pieces.Length > 0;
        }

        internal static Vector3 Abs(Vector3 v) => new Vector3(Math.Abs(v.x), Math.Abs(v.y), Math.Abs(v.z));

        internal static Vector3 OnSegment(Vector3 p, Vector3 a, Vector3 b)
        {
            Vector3 ab = b - a;
            float length2 = ab.sqrMagnitude;
            return length2 < 1e-12f ? a : a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / length2);
        }

        // Closest points of segments p0-p1 and q0-q1: minimises |p0 + s u - q0 - t v| for s, t in
        // [0, 1] by taking the best s for the lines, then t for that s, and s again if t was clamped.
        internal static float SegmentSegment(Vector3 p0, Vector3 p1, Vector3 q0, Vector3 q1, out Vector3 onP, out Vector3 onQ)
        {
            Vector3 u = p1 - p0, v = q1 - q0, w = p0 - q0;
            float uu = Vector3.Dot(u, u), vv = Vector3.Dot(v, v), uv = Vector3.Dot(u, v);
            float uw = Vector3.Dot(u, w), vw = Vector3.Dot(v, w), s, t;
            if (uu < 1e-12f && vv < 1e-12f) s = t = 0f;
            else if (uu < 1e-12f) { s = 0f; t = Mathf.Clamp01(vw / vv); }
            else if (vv < 1e-12f) { t = 0f; s = Mathf.Clamp01(-uw / uu); }
            else
            {
                float den = uu * vv - uv * uv;
                s = den > 1e-9f * uu * vv ? Mathf.Clamp01((uv * vw - vv * uw) / den) : 0f;
                t = (uv * s + vw) / vv;
                if (t < 0f) { t = 0f; s = Mathf.Clamp01(-uw / uu); }
                else if (t > 1f) { t = 1f; s = Mathf.Clamp01((uv - uw) / uu); }
            }
            onP = p0 + u * s;
            onQ = q0 + v * t;
            return (onP - onQ).magnitude;
        }
    }

    internal sealed class Box : Piece
    {
        private readonly Vector3 center, half;

        internal Box(Vector3 center, Quaternion rotation, Vector3 half)
        {
            this.center = center;
            this.half = half;
            Vector3 x = (rotation * Vector3.right).normalized, y = (rotation * Vector3.up).normalized;
            faces = edges = new[] { x, y, (rotation * Vector3.forward).normalized };
            Vector3 reach = Abs(faces[0]) * half.x + Abs(faces[1]) * half.y + Abs(faces[2]) * half.z;
            min = center - reach;
            max = center + reach;
        }

        private Vector3 Local(Vector3 p) => Along(p - center);
        private Vector3 Along(Vector3 v) => new Vector3(Vector3.Dot(v, faces[0]), Vector3.Dot(v, faces[1]), Vector3.Dot(v, faces[2]));
        private Vector3 World(Vector3 l) => center + faces[0] * l.x + faces[1] * l.y + faces[2] * l.z;
        private Vector3 Clamp(Vector3 l) => new Vector3(Mathf.Clamp(l.x, -half.x, half.x), Mathf.Clamp(l.y, -half.y, half.y),
            Mathf.Clamp(l.z, -half.z, half.z));

        internal override float CoreDistance(Vector3 p0, Vector3 p1, out Vector3 onSegment, out Vector3 onCore)
        {
            // In box space the squared distance along the segment is convex, and quadratic between
            // the parameters where a coordinate crosses a face plane, so its least value is at one of
            // those parameters or at the low point of one of the quadratics.
            Vector3 l0 = Local(p0), e = Local(p1) - l0;
            Span<float> cuts = stackalloc float[8];
            int n = 0;
            cuts[n++] = 0f;
            cuts[n++] = 1f;
            for (int i = 0; i < 3; i++)
                for (int side = -1; side <= 1 && e[i] != 0f; side += 2)
                {
                    float s = (side * half[i] - l0[i]) / e[i];
                    if (s > 0f && s < 1f) cuts[n++] = s;
                }
            for (int i = 1; i < n; i++)
                for (int j = i; j > 0 && cuts[j] < cuts[j - 1]; j--) (cuts[j], cuts[j - 1]) = (cuts[j - 1], cuts[j]);
            float best = float.PositiveInfinity, bestS = 0f;
            for (int k = 0; k < n; k++)
            {
                Try(cuts[k]);
                if (k + 1 == n) break;
                float mid = (cuts[k] + cuts[k + 1]) / 2f, num = 0f, den = 0f;
                for (int i = 0; i < 3; i++)
                {
                    float v = l0[i] + e[i] * mid;
                    if (Math.Abs(v) <= half[i]) continue;
                    num += e[i] * (l0[i] - Math.Sign(v) * half[i]);
                    den += e[i] * e[i];
                }
                if (den > 0f) Try(Mathf.Clamp(-num / den, cuts[k], cuts[k + 1]));
            }
            onSegment = p0 + (p1 - p0) * bestS;
            onCore = World(Clamp(l0 + e * bestS));
            return (float)Math.Sqrt(best);

            void Try(float s)
            {
                Vector3 p = l0 + e * s;
                float d2 = (p - Clamp(p)).sqrMagnitude;
                if (d2 < best) { best = d2; bestS = s; }
            }
        }

        internal override bool Ray(Vector3 origin, Vector3 direction, float maxDistance, out float distance, out Vector3 normal)
        {
            Vector3 o = Local(origin), d = Along(direction);
            distance = 0f;
            normal = Vector3.zero;
            // A ray from inside reports nothing, like the engine's.
            if (Math.Abs(o.x) < half.x && Math.Abs(o.y) < half.y && Math.Abs(o.z) < half.z) return false;
            float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
            int face = 0;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-12f)
                {
                    if (Math.Abs(o[i]) > half[i]) return false;
                    continue;
                }
                float a = (-half[i] - o[i]) / d[i], b = (half[i] - o[i]) / d[i];
                if (a > b) (a, b) = (b, a);
                if (a > enter) { enter = a; face = i; }
                exit = Math.Min(exit, b);
            }
            if (enter > exit || enter < 0f || enter > maxDistance) return false;
            distance = enter;
            normal = d[face] > 0f ? -faces[face] : faces[face];
            return true;
        }

        internal override void Project(Vector3 axis, out float low, out float high)
        {
            float c = Vector3.Dot(center, axis), r = 0f;
            for (int i = 0; i < 3; i++) r += half[i] * Math.Abs(Vector3.Dot(faces[i], axis));
            low = c - r;
            high = c + r;
        }
    }

    internal sealed class Capsule : Piece
    {
        internal readonly Vector3 a, b;

        internal Capsule(Vector3 a, Vector3 b, float radius)
        {
            this.a = a;
            this.b = b;
            this.radius = radius;
            faces = new Vector3[0];
            edges = (b - a).sqrMagnitude > 1e-12f ? new[] { (b - a).normalized } : new Vector3[0];
            min = Vector3.Min(a, b) - Vector3.one * radius;
            max = Vector3.Max(a, b) + Vector3.one * radius;
        }

        internal override float CoreDistance(Vector3 p0, Vector3 p1, out Vector3 onSegment, out Vector3 onCore) =>
            SegmentSegment(p0, p1, a, b, out onSegment, out onCore);

        internal override void Project(Vector3 axis, out float low, out float high)
        {
            float da = Vector3.Dot(a, axis), db = Vector3.Dot(b, axis);
            low = Math.Min(da, db) - radius;
            high = Math.Max(da, db) + radius;
        }
    }

    internal sealed class Triangle : Piece
    {
        private readonly Vector3[] v;
        private readonly Vector3 normal;
        private readonly float twiceArea;

        internal Triangle(Vector3 v0, Vector3 v1, Vector3 v2)
        {
            v = new[] { v0, v1, v2 };
            Vector3 n = Vector3.Cross(v1 - v0, v2 - v0);
            twiceArea = n.magnitude;
            normal = twiceArea > 1e-12f ? n / twiceArea : Vector3.zero;
            faces = twiceArea > 1e-12f ? new[] { normal } : new Vector3[0];
            edges = new[] { (v1 - v0).normalized, (v2 - v1).normalized, (v0 - v2).normalized };
            min = Vector3.Min(v0, Vector3.Min(v1, v2));
            max = Vector3.Max(v0, Vector3.Max(v1, v2));
        }

        // Whether a point of the triangle's plane lies in it, with a little slack so that a ray down
        // a shared edge still finds one of the two triangles.
        private bool Inside(Vector3 q)
        {
            for (int i = 0; i < 3; i++)
                if (!(Vector3.Dot(Vector3.Cross(v[(i + 1) % 3] - v[i], q - v[i]), normal) >= -1e-6f * twiceArea))
                    return false;
            return twiceArea > 1e-12f;
        }

        private Vector3 Closest(Vector3 p)
        {
            Vector3 q = p - normal * Vector3.Dot(p - v[0], normal);
            if (Inside(q)) return q;
            Vector3 best = OnSegment(p, v[0], v[1]);
            for (int i = 1; i < 3; i++)
            {
                Vector3 c = OnSegment(p, v[i], v[(i + 1) % 3]);
                if ((c - p).sqrMagnitude < (best - p).sqrMagnitude) best = c;
            }
            return best;
        }

        internal override float CoreDistance(Vector3 p0, Vector3 p1, out Vector3 onSegment, out Vector3 onCore)
        {
            // Touching if the segment crosses the plane inside the triangle; otherwise the closest
            // pair involves an end of the segment or an edge of the triangle.
            float d0 = Vector3.Dot(p0 - v[0], normal), d1 = Vector3.Dot(p1 - v[0], normal);
            if (d0 != d1 && (d0 <= 0f) == (d1 >= 0f))
            {
                Vector3 x = p0 + (p1 - p0) * (d0 / (d0 - d1));
                if (Inside(x)) { onSegment = onCore = x; return 0f; }
            }
            onSegment = p0;
            onCore = Closest(p0);
            float best = (p0 - onCore).magnitude;
            for (int i = 0; i < 4; i++)
            {
                Vector3 s = p1, c;
                float d = i == 3 ? (p1 - (c = Closest(p1))).magnitude
                    : SegmentSegment(p0, p1, v[i], v[(i + 1) % 3], out s, out c);
                if (d < best) { best = d; onSegment = s; onCore = c; }
            }
            return best;
        }

        // Only the front face, the side the normal points to, is hit, like the engine's mesh rays.
        internal override bool Ray(Vector3 origin, Vector3 direction, float maxDistance, out float distance, out Vector3 hitNormal)
        {
            float facing = Vector3.Dot(direction, normal);
            distance = facing < -1e-9f ? Vector3.Dot(v[0] - origin, normal) / facing : -1f;
            hitNormal = normal;
            return distance >= 0f && distance <= maxDistance && Inside(origin + direction * distance);
        }

        internal override void Project(Vector3 axis, out float low, out float high)
        {
            float a = Vector3.Dot(v[0], axis), b = Vector3.Dot(v[1], axis), c = Vector3.Dot(v[2], axis);
            low = Math.Min(a, Math.Min(b, c));
            high = Math.Max(a, Math.Max(b, c));
        }
    }

    public static class Physics
    {
        public static Vector3 gravity { get; set; } = new Vector3(0, -30, 0);
        public static bool queriesHitTriggers { get; set; } = true;

        // Raised by every new collider and shape edit. With the transform counter and the scene
        // roots it tells when the cached world pieces are stale; enabled, trigger, layer and
        // activity are read afresh by every query.
        internal static int edits;
        // Contact closer than Skin counts as apart, and sweeps are accurate to it (on long sweeps,
        // where a float's step is coarser, to a few steps).
        private const float Skin = 1e-5f, Pad = 1e-4f, Far = 1e6f;
        private static readonly List<(Collider collider, Piece[] pieces, Vector3 min, Vector3 max)> colliders =
            new List<(Collider, Piece[], Vector3, Vector3)>();
        private static readonly List<Vector3> axes = new List<Vector3>();
        private static (int, int, object, int) built;
        private static bool stale = true;

        public static void SyncTransforms() => stale = true;

        private static void Refresh()
        {
            var key = (Transform.changes, edits, (object)SceneManager.active,
                SceneManager.active.roots.Count + SceneManager.dontDestroyOnLoad.roots.Count);
            if (!stale && key.Equals(built)) return;
            stale = false;
            built = key;
            colliders.Clear();
            foreach (GameObject go in SceneManager.AllLiveObjects())
                foreach (Component c in go.components)
                {
                    if (!(c is Collider collider) || !collider) continue;
                    Transform t = go.transform;
                    Piece[] pieces = Piece.Of(collider, t.position, t.rotation, t.lossyScale);
                    if (Piece.Span(pieces, out Vector3 min, out Vector3 max)) colliders.Add((collider, pieces, min, max));
                }
        }

        private static bool Touches(Vector3 aMin, Vector3 aMax, Vector3 bMin, Vector3 bMax) =>
            aMin.x <= bMax.x && aMax.x >= bMin.x && aMin.y <= bMax.y && aMax.y >= bMin.y && aMin.z <= bMax.z && aMax.z >= bMin.z;

        // The colliders near the query's box that take part as the engine documents it.
        private static IEnumerable<(Collider collider, Piece[] pieces)> Near(Vector3 min, Vector3 max, int layerMask,
            QueryTriggerInteraction q)
        {
            Refresh();
            foreach (var (c, pieces, cMin, cMax) in colliders)
                if (Touches(cMin, cMax, min, max) && c && c.enabled && c.gameObject.activeInHierarchy &&
                    (layerMask & (1 << c.gameObject.layer)) != 0 &&
                    (!c.isTrigger || q == QueryTriggerInteraction.Collide ||
                     q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers))
                    yield return (c, pieces);
        }

        // The box around a segment a-b swept to c-d and grown by radius.
        private static void Extent(Vector3 a, Vector3 b, Vector3 c, Vector3 d, float radius, out Vector3 min, out Vector3 max)
        {
            Vector3 pad = Vector3.one * (radius + Pad);
            min = Vector3.Min(Vector3.Min(a, b), Vector3.Min(c, d)) - pad;
            max = Vector3.Max(Vector3.Max(a, b), Vector3.Max(c, d)) + pad;
        }

        // Rays and sweeps take a unit direction, and a finite length so that they have a box.
        private static bool Setup(Vector3 direction, ref float maxDistance, out Vector3 unit)
        {
            float length = direction.magnitude;
            unit = length > 1e-12f ? direction / length : Vector3.zero;
            maxDistance = Math.Min(maxDistance, Far);
            return length > 1e-12f && maxDistance >= 0f;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q) =>
            Raycast(origin, direction, out _, maxDistance, layerMask, q);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance,
            int layerMask, QueryTriggerInteraction q)
        {
            hitInfo = default;
            foreach (RaycastHit hit in Rays(origin, direction, maxDistance, layerMask, q))
                if (hitInfo.collider == null || hit.distance < hitInfo.distance) hitInfo = hit;
            return hitInfo.collider != null;
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask,
            QueryTriggerInteraction q) => new List<RaycastHit>(Rays(origin, direction, maxDistance, layerMask, q)).ToArray();

        // The first hit of a ray on each collider.
        private static IEnumerable<RaycastHit> Rays(Vector3 origin, Vector3 direction, float maxDistance, int layerMask,
            QueryTriggerInteraction q)
        {
            if (!Setup(direction, ref maxDistance, out Vector3 d)) yield break;
            Vector3 end = origin + d * maxDistance;
            Extent(origin, origin, end, end, 0f, out Vector3 min, out Vector3 max);
            foreach (var (c, pieces) in Near(min, max, layerMask, q))
            {
                var first = new RaycastHit { distance = float.PositiveInfinity };
                foreach (Piece p in pieces)
                    if (Touches(p.min, p.max, min, max) && p.Ray(origin, d, maxDistance, out float t, out Vector3 normal) &&
                        t < first.distance)
                        first = new RaycastHit { point = origin + d * t, normal = normal, distance = t, collider = c };
                if (first.collider != null) yield return first;
            }
        }

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask) =>
            Linecast(start, end, layerMask, QueryTriggerInteraction.UseGlobal);

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction q) =>
            Raycast(start, end - start, out _, (end - start).magnitude, layerMask, q);

        public static bool CheckSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction q) =>
            Overlap(position, position, radius, layerMask, q, 1).Count > 0;

        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask, QueryTriggerInteraction q) =>
            Overlap(start, end, radius, layerMask, q, 1).Count > 0;

        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask,
            QueryTriggerInteraction q) => Overlap(point0, point1, radius, layerMask, q, int.MaxValue).ToArray();

        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results,
            int layerMask, QueryTriggerInteraction q)
        {
            List<Collider> found = Overlap(point0, point1, radius, layerMask, q, results.Length);
            found.CopyTo(results);
            return found.Count;
        }

        // Colliders closer than radius to the segment p0-p1 (a sphere when they are equal), at most limit.
        private static List<Collider> Overlap(Vector3 p0, Vector3 p1, float radius, int layerMask, QueryTriggerInteraction q, int limit)
        {
            var found = new List<Collider>();
            Extent(p0, p1, p0, p1, radius, out Vector3 min, out Vector3 max);
            foreach (var (c, pieces) in Near(min, max, layerMask, q))
                if (found.Count < limit && Overlaps(pieces, p0, p1, radius, min, max)) found.Add(c);
            return found;
        }

        private static bool Overlaps(Piece[] pieces, Vector3 p0, Vector3 p1, float radius, Vector3 min, Vector3 max)
        {
            foreach (Piece p in pieces)
                if (Touches(p.min, p.max, min, max) && p.CoreDistance(p0, p1, out _, out _) - p.radius < radius - Skin)
                    return true;
            return false;
        }

        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask,
            QueryTriggerInteraction q)
        {
            var found = new List<Collider>();
            var box = new Box(center, orientation, Piece.Abs(halfExtents));
            foreach (var (c, pieces) in Near(box.min, box.max, layerMask, q))
                if (Array.Exists(pieces, p => Touches(p.min, p.max, box.min, box.max) && Separate(box, p, out _, out _)))
                    found.Add(c);
            return found.ToArray();
        }

        // The least push that moves a out of b, by separating axes: the face normals of both, the
        // cross products of their edges, and for a capsule the line from its core to the other's
        // nearest point (which makes the test exact for capsules too). False when an axis
        // separates them, touching within Skin included.
        private static bool Separate(Piece a, Piece b, out Vector3 push, out float depth)
        {
            push = Vector3.up;
            depth = float.PositiveInfinity;
            axes.Clear();
            axes.AddRange(a.faces);
            axes.AddRange(b.faces);
            foreach (Vector3 u in a.edges)
                foreach (Vector3 v in b.edges) axes.Add(Vector3.Cross(u, v));
            if (a is Capsule ca) axes.Add(CoreGap(ca, b));
            if (b is Capsule cb) axes.Add(CoreGap(cb, a));
            foreach (Vector3 axis in axes)
            {
                float length = axis.magnitude;
                if (length < 1e-6f) continue;
                Vector3 n = axis / length;
                a.Project(n, out float aLow, out float aHigh);
                b.Project(n, out float bLow, out float bHigh);
                float up = bHigh - aLow, down = aHigh - bLow, overlap = Math.Min(up, down);
                if (overlap <= Skin) return false;
                if (overlap < depth) { depth = overlap; push = up < down ? n : -n; }
            }
            // Only two spheres at one point have no axis at all; any direction does.
            if (float.IsPositiveInfinity(depth)) depth = a.radius + b.radius;
            return true;
        }

        private static Vector3 CoreGap(Capsule c, Piece other)
        {
            other.CoreDistance(c.a, c.b, out Vector3 onCapsule, out Vector3 onOther);
            return onCapsule - onOther;
        }

        // The colliders are posed as given; for a mesh the deepest triangle decides.
        public static bool ComputePenetration(Collider colliderA, Vector3 positionA, Quaternion rotationA,
            Collider colliderB, Vector3 positionB, Quaternion rotationB, out Vector3 direction, out float distance)
        {
            direction = Vector3.zero;
            distance = 0f;
            if (!colliderA || !colliderB) return false;
            Piece[] a = Piece.Of(colliderA, positionA, rotationA, colliderA.transform.lossyScale);
            Piece[] b = Piece.Of(colliderB, positionB, rotationB, colliderB.transform.lossyScale);
            foreach (Piece pa in a)
                foreach (Piece pb in b)
                    if (Touches(pa.min, pa.max, pb.min, pb.max) && Separate(pa, pb, out Vector3 push, out float depth) && depth > distance)
                    {
                        direction = push;
                        distance = depth;
                    }
            return distance > 0f;
        }

        public static bool CapsuleCast(Vector3 point1, Vector3 point2, float radius, Vector3 direction, float maxDistance,
            int layerMask, QueryTriggerInteraction q) =>
            CapsuleCast(point1, point2, radius, direction, out _, maxDistance, layerMask, q);

        public static bool CapsuleCast(Vector3 point1, Vector3 point2, float radius, Vector3 direction,
            out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            hitInfo = default;
            if (!Setup(direction, ref maxDistance, out Vector3 d)) return false;
            Vector3 end1 = point1 + d * maxDistance, end2 = point2 + d * maxDistance;
            Extent(point1, point2, end1, end2, radius, out Vector3 min, out Vector3 max);
            Extent(point1, point2, point1, point2, radius, out Vector3 startMin, out Vector3 startMax);
            foreach (var (c, pieces) in Near(min, max, layerMask, q))
            {
                // As documented, colliders that the capsule overlaps at the start are not reported.
                if (Overlaps(pieces, point1, point2, radius, startMin, startMax)) continue;
                foreach (Piece p in pieces)
                {
                    if (!Touches(p.min, p.max, min, max) || !Sweep(p, point1, point2, radius, d, maxDistance, out float t))
                        continue;
                    p.CoreDistance(point1 + d * t, point2 + d * t, out Vector3 onSegment, out Vector3 onCore);
                    Vector3 normal = onSegment - onCore;
                    normal = normal.sqrMagnitude > 1e-12f ? normal / normal.magnitude : -d;
                    hitInfo = new RaycastHit
                        { point = onCore + normal * p.radius, normal = normal, distance = t, collider = c };
                    maxDistance = t;
                }
            }
            return hitInfo.collider != null;
        }

        // Travel until the capsule p0-p1 moving along unit d first touches the piece. The gap
        // between them is convex in the travel and changes no faster than it, so a golden-section
        // search finds whether it ever closes (stopping once that bound shows it cannot), and a
        // bisection then finds where it first does.
        internal static bool Sweep(Piece piece, Vector3 p0, Vector3 p1, float radius, Vector3 d, float maxDistance, out float travel)
        {
            float Gap(float t) => piece.CoreDistance(p0 + d * t, p1 + d * t, out _, out _) - radius - piece.radius;
            float Accuracy(float t) => Math.Max(Skin, 4e-7f * t);
            travel = 0f;
            float a = 0f, b = maxDistance, start = Gap(0f), ga = start, gb = Gap(b), inside;
            if (gb < -Skin) inside = b;
            else
            {
                const float golden = .381966f;
                float x1 = a + golden * (b - a), x2 = b - golden * (b - a), g1 = Gap(x1), g2 = Gap(x2);
                while (true)
                {
                    if (g1 < -Skin) { inside = x1; break; }
                    if (g2 < -Skin) { inside = x2; break; }
                    float bound = Math.Min(Math.Min(ga + g1 - (x1 - a), g1 + g2 - (x2 - x1)), g2 + gb - (b - x2)) / 2f;
                    if (bound >= -Skin || b - a < Accuracy(b)) return false;
                    if (g1 < g2)
                    {
                        (b, gb, x2, g2) = (x2, g2, x1, g1);
                        x1 = a + golden * (b - a);
                        g1 = Gap(x1);
                    }
                    else
                    {
                        (a, ga, x1, g1) = (x1, g1, x2, g2);
                        x2 = b - golden * (b - a);
                        g2 = Gap(x2);
                    }
                }
            }
            if (start <= 0f) return true;
            // Nothing before lo touches; after a miss at m, nothing before m + gap does either.
            float lo = start, hi = inside;
            while (hi - lo > Accuracy(hi))
            {
                float m = (lo + hi) / 2f, gm = Gap(m);
                if (gm <= 0f) hi = m;
                else lo = Math.Min(m + gm, hi);
            }
            travel = hi;
            return true;
        }
    }
}
