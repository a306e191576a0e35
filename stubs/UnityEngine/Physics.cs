// Stand-in for Unity's UnityEngine (physics): geometric queries against the active colliders and rigidbody integration, no collision solving.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }
    public enum RigidbodyInterpolation { None, Interpolate }
    public enum CollisionDetectionMode { Discrete, ContinuousSpeculative = 3 }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider;
        public Rigidbody rigidbody => collider ? collider.attachedRigidbody : null;
        public Transform transform => rigidbody ? rigidbody.transform : collider ? collider.transform : null;
    }

    public class Collision
    {
        public GameObject gameObject;
        public Transform transform;
        public Rigidbody rigidbody;
        public Collider collider;
        public Vector3 relativeVelocity;
    }

    public static class Physics
    {
        /// <summary>
        /// Gravity is a fixed value here that no code can change, unlike Unity, where
        /// Physics.gravity is a public, settable property with this same default.
        /// </summary>
        static readonly Vector3 gravity = new Vector3(0f, -9.81f, 0f);

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = -5, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = new RaycastHit { distance = maxDistance };
            Vector3 d = ray.direction.normalized;
            foreach (Collider c in Candidates(layerMask, queryTriggerInteraction)) c.Ray(ray.origin, d, ref hitInfo);
            return Found(ref hitInfo);
        }

        public static bool BoxCast(Vector3 center, Vector3 halfExtents, Vector3 direction, out RaycastHit hitInfo, Quaternion orientation, float maxDistance = float.PositiveInfinity, int layerMask = -5, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = new RaycastHit { distance = maxDistance };
            Box box = new Box(center, orientation, halfExtents);
            Vector3 d = direction.normalized;
            box.Aabb(out Vector3 lo, out Vector3 hi);
            Vector3 reach = d * Math.Min(maxDistance, 1e5f);
            lo = Vector3.Min(lo, lo + reach);
            hi = Vector3.Max(hi, hi + reach);
            foreach (Collider c in Candidates(layerMask, queryTriggerInteraction)) if (c.Near(lo, hi)) c.Cast(box, d, ref hitInfo);
            return Found(ref hitInfo);
        }

        public static bool CheckBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask = -5, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Box box = new Box(center, orientation, halfExtents);
            box.Aabb(out Vector3 lo, out Vector3 hi);
            return Candidates(layerMask, queryTriggerInteraction).Exists(c => c.Near(lo, hi) && c.Overlaps(box));
        }

        public static bool CheckSphere(Vector3 position, float radius, int layerMask = -5, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Vector3 r = Vector3.one * radius;
            return Candidates(layerMask, queryTriggerInteraction).Exists(c => c.Near(position - r, position + r) && c.Overlaps(position, radius));
        }

        internal static void Step(float dt)
        {
            foreach (GameObject g in Host.gameObjects.ToArray()) foreach (Rigidbody b in g.GetComponents<Rigidbody>()) if (!g.destroyed && g.activeInHierarchy) b.Integrate(dt, gravity);
        }

        static List<Collider> Candidates(int mask, QueryTriggerInteraction q)
        {
            List<Collider> list = new List<Collider>();
            foreach (GameObject g in Host.gameObjects)
            {
                if (g.destroyed || (mask & (1 << g.layer)) == 0 || !g.activeInHierarchy) continue;
                foreach (Component c in g.components) if (c is Collider col && col.enabled && (!col.isTrigger || q != QueryTriggerInteraction.Ignore)) list.Add(col);
            }
            return list;
        }

        static bool Found(ref RaycastHit hit)
        {
            if (hit.collider is null) hit = default;
            return !(hit.collider is null);
        }

        internal static Rigidbody BodyOf(Transform t)
        {
            for (; t; t = t.parent)
            {
                Rigidbody r = t.GetComponent<Rigidbody>();
                if (r) return r;
            }
            return null;
        }

        internal static bool Overlap(Vector3 lo1, Vector3 hi1, Vector3 lo2, Vector3 hi2) =>
            lo1.x <= hi2.x && lo2.x <= hi1.x && lo1.y <= hi2.y && lo2.y <= hi1.y && lo1.z <= hi2.z && lo2.z <= hi1.z;

        // Separating axes of two convex polytopes (vertices, face normals, edge directions), the first moving along d:
        // the interval of times when they overlap, and the normal of the second's face met at entry.
        internal static bool Sweep(Vector3[] va, Vector3[] fa, Vector3[] ea, Vector3[] vb, Vector3[] fb, Vector3[] eb, Vector3 d, out float enter, out float exit, out Vector3 normal)
        {
            enter = float.NegativeInfinity;
            exit = float.PositiveInfinity;
            normal = -d;
            List<Vector3> axes = new List<Vector3>(fa);
            axes.AddRange(fb);
            foreach (Vector3 a in ea) foreach (Vector3 b in eb) axes.Add(Vector3.Cross(a, b));
            foreach (Vector3 raw in axes)
            {
                if (raw.sqrMagnitude < 1e-9f) continue;
                Vector3 axis = raw.normalized;
                Project(va, axis, out float a0, out float a1);
                Project(vb, axis, out float b0, out float b1);
                float v = Vector3.Dot(d, axis);
                if (Math.Abs(v) < 1e-7f)
                {
                    if (a1 < b0 || a0 > b1) return false;
                    continue;
                }
                float t0 = (b0 - a1) / v, t1 = (b1 - a0) / v;
                if (t0 > t1) (t0, t1) = (t1, t0);
                if (t0 > enter)
                {
                    enter = t0;
                    normal = v > 0 ? -axis : axis;
                }
                exit = Math.Min(exit, t1);
                if (enter > exit) return false;
            }
            return true;
        }

        static void Project(Vector3[] vs, Vector3 axis, out float min, out float max)
        {
            min = float.PositiveInfinity;
            max = float.NegativeInfinity;
            foreach (Vector3 v in vs)
            {
                float p = Vector3.Dot(v, axis);
                min = Math.Min(min, p);
                max = Math.Max(max, p);
            }
        }

        internal static Vector3 ClosestOnTriangle(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
        {
            Vector3 ab = b - a, ac = c - a, ap = p - a, bp = p - b, cp = p - c;
            float d1 = Vector3.Dot(ab, ap), d2 = Vector3.Dot(ac, ap), d3 = Vector3.Dot(ab, bp), d4 = Vector3.Dot(ac, bp), d5 = Vector3.Dot(ab, cp), d6 = Vector3.Dot(ac, cp);
            if (d1 <= 0 && d2 <= 0) return a;
            if (d3 >= 0 && d4 <= d3) return b;
            if (d6 >= 0 && d5 <= d6) return c;
            float vc = d1 * d4 - d3 * d2, vb = d5 * d2 - d1 * d6, va = d3 * d6 - d5 * d4;
            if (vc <= 0 && d1 >= 0 && d3 <= 0) return a + ab * (d1 / (d1 - d3));
            if (vb <= 0 && d2 >= 0 && d6 <= 0) return a + ac * (d2 / (d2 - d6));
            if (va <= 0 && d4 - d3 >= 0 && d5 - d6 >= 0) return b + (c - b) * ((d4 - d3) / (d4 - d3 + d5 - d6));
            float s = 1f / (va + vb + vc);
            return a + ab * (vb * s) + ac * (vc * s);
        }

        // Box moving along d against a sphere: the distance from the sphere's centre to the moved box is convex in time.
        internal static bool CastSphere(Box box, Vector3 d, float max, Vector3 c, float r, out float t, out Vector3 point)
        {
            Func<float, float> f = s => (box.Closest(c - d * s) - (c - d * s)).magnitude;
            t = 0;
            point = c;
            if (f(0) <= r) return false;
            float lo = 0, hi = Math.Min(max, 1e5f);
            for (int i = 0; i < 60; i++)
            {
                float m1 = lo + (hi - lo) / 3f, m2 = hi - (hi - lo) / 3f;
                if (f(m1) < f(m2)) hi = m2; else lo = m1;
            }
            hi = (lo + hi) * 0.5f;
            if (f(hi) > r) return false;
            for (lo = 0; hi - lo > 1e-6f * (1 + hi);)
            {
                float m = (lo + hi) * 0.5f;
                if (f(m) > r) lo = m; else hi = m;
            }
            t = hi;
            point = box.Closest(c - d * t) + d * t;
            return true;
        }
    }

    internal class Box
    {
        public Vector3 c;
        public Vector3[] ax;
        public float[] h;

        public Box(Vector3 center, Quaternion rotation, Vector3 halfExtents)
        {
            c = center;
            ax = new[] { rotation * Vector3.right, rotation * Vector3.up, rotation * Vector3.forward };
            h = new[] { Math.Abs(halfExtents.x), Math.Abs(halfExtents.y), Math.Abs(halfExtents.z) };
        }

        public Vector3[] Corners(Vector3 offset)
        {
            Vector3[] r = new Vector3[8];
            for (int i = 0; i < 8; i++) r[i] = c + offset + ax[0] * ((i & 1) == 0 ? -h[0] : h[0]) + ax[1] * ((i & 2) == 0 ? -h[1] : h[1]) + ax[2] * ((i & 4) == 0 ? -h[2] : h[2]);
            return r;
        }

        public void Aabb(out Vector3 lo, out Vector3 hi)
        {
            lo = hi = c;
            foreach (Vector3 p in Corners(Vector3.zero))
            {
                lo = Vector3.Min(lo, p);
                hi = Vector3.Max(hi, p);
            }
        }

        public Vector3 Closest(Vector3 p)
        {
            Vector3 r = c;
            for (int i = 0; i < 3; i++) r += ax[i] * Math.Clamp(Vector3.Dot(p - c, ax[i]), -h[i], h[i]);
            return r;
        }
    }

    public abstract class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;

        public Rigidbody attachedRigidbody => Physics.BodyOf(transform);

        public Bounds bounds
        {
            get
            {
                Aabb(out Vector3 lo, out Vector3 hi);
                return new Bounds((lo + hi) * 0.5f, hi - lo);
            }
        }

        internal abstract void Aabb(out Vector3 lo, out Vector3 hi);
        internal abstract void Ray(Vector3 o, Vector3 d, ref RaycastHit hit);
        internal abstract bool Overlaps(Box box);
        internal abstract bool Overlaps(Vector3 center, float radius);
        internal abstract void Cast(Box box, Vector3 d, ref RaycastHit hit);

        internal bool Near(Vector3 lo, Vector3 hi)
        {
            Aabb(out Vector3 a, out Vector3 b);
            return Physics.Overlap(lo, hi, a, b);
        }

        protected void Hit(ref RaycastHit hit, float t, Vector3 point, Vector3 normal)
        {
            if (t <= hit.distance) hit = new RaycastHit { point = point, normal = normal.normalized, distance = t, collider = this };
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;

        internal Box World() => new Box(transform.TransformPoint(center), transform.rotation, Vector3.Scale(transform.lossyScale, size) * 0.5f);

        internal override void Aabb(out Vector3 lo, out Vector3 hi) => World().Aabb(out lo, out hi);

        internal override void Ray(Vector3 o, Vector3 d, ref RaycastHit hit)
        {
            Box b = World();
            float tn = float.NegativeInfinity, tf = float.PositiveInfinity;
            Vector3 n = -d;
            for (int i = 0; i < 3; i++)
            {
                float p = Vector3.Dot(b.ax[i], b.c - o), e = Vector3.Dot(b.ax[i], d);
                if (Math.Abs(e) < 1e-9f)
                {
                    if (Math.Abs(p) > b.h[i]) return;
                    continue;
                }
                float t1 = (p - b.h[i]) / e, t2 = (p + b.h[i]) / e;
                Vector3 ni = -b.ax[i];
                if (t1 > t2)
                {
                    (t1, t2) = (t2, t1);
                    ni = b.ax[i];
                }
                if (t1 > tn)
                {
                    tn = t1;
                    n = ni;
                }
                tf = Math.Min(tf, t2);
            }
            if (tn <= tf && tn >= 0) Hit(ref hit, tn, o + d * tn, n);
        }

        internal override bool Overlaps(Box box)
        {
            Box b = World();
            return Physics.Sweep(box.Corners(Vector3.zero), box.ax, box.ax, b.Corners(Vector3.zero), b.ax, b.ax, Vector3.zero, out _, out _, out _);
        }

        internal override bool Overlaps(Vector3 center, float radius) => (World().Closest(center) - center).sqrMagnitude <= radius * radius;

        internal override void Cast(Box box, Vector3 d, ref RaycastHit hit)
        {
            Box b = World();
            if (Physics.Sweep(box.Corners(Vector3.zero), box.ax, box.ax, b.Corners(Vector3.zero), b.ax, b.ax, d, out float enter, out _, out Vector3 n) && enter >= 0) Hit(ref hit, enter, b.Closest(box.c + d * enter), n);
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;

        void World(out Vector3 c, out float r)
        {
            Vector3 s = transform.lossyScale;
            c = transform.TransformPoint(center);
            r = radius * Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z)));
        }

        internal override void Aabb(out Vector3 lo, out Vector3 hi)
        {
            World(out Vector3 c, out float r);
            lo = c - Vector3.one * r;
            hi = c + Vector3.one * r;
        }

        internal override void Ray(Vector3 o, Vector3 d, ref RaycastHit hit)
        {
            World(out Vector3 c, out float r);
            Vector3 m = o - c;
            float b = Vector3.Dot(m, d), q = m.sqrMagnitude - r * r, disc = b * b - q;
            if (q > 0 && b < 0 && disc >= 0)
            {
                float t = -b - (float)Math.Sqrt(disc);
                Hit(ref hit, t, o + d * t, o + d * t - c);
            }
        }

        internal override bool Overlaps(Box box)
        {
            World(out Vector3 c, out float r);
            return (box.Closest(c) - c).sqrMagnitude <= r * r;
        }

        internal override bool Overlaps(Vector3 center, float radius)
        {
            World(out Vector3 c, out float r);
            return (center - c).magnitude <= r + radius;
        }

        internal override void Cast(Box box, Vector3 d, ref RaycastHit hit)
        {
            World(out Vector3 c, out float r);
            if (Physics.CastSphere(box, d, hit.distance, c, r, out float t, out Vector3 p)) Hit(ref hit, t, p, p - c);
        }
    }

    public class MeshCollider : Collider
    {
        public bool convex;
        Mesh mesh;
        int[] tris;
        Vector3[] local, world;
        Vector3 pos, scale, mid, half;
        Quaternion rot;

        public Mesh sharedMesh
        {
            get => mesh;
            set
            {
                mesh = value;
                local = null;
            }
        }

        bool Bake()
        {
            if (!mesh && TryGetComponent(out MeshFilter filter)) sharedMesh = filter.mesh;
            if (!mesh) return false;
            if (local == null)
            {
                local = mesh.vertices;
                tris = mesh.triangles;
                world = null;
                Vector3 lo = local.Length > 0 ? local[0] : Vector3.zero, hi = lo;
                foreach (Vector3 v in local)
                {
                    lo = Vector3.Min(lo, v);
                    hi = Vector3.Max(hi, v);
                }
                mid = (lo + hi) * 0.5f;
                half = (hi - lo) * 0.5f;
            }
            return tris.Length > 0;
        }

        bool Refresh()
        {
            if (!Bake()) return false;
            Transform t = transform;
            if (world == null || !t.position.Equals(pos) || !t.rotation.Equals(rot) || !t.lossyScale.Equals(scale))
            {
                pos = t.position;
                rot = t.rotation;
                scale = t.lossyScale;
                world = Array.ConvertAll(local, t.TransformPoint);
            }
            return true;
        }

        IEnumerable<Vector3[]> Triangles(Vector3 qlo, Vector3 qhi)
        {
            for (int i = 0; i + 2 < tris.Length; i += 3)
            {
                Vector3 a = world[tris[i]], b = world[tris[i + 1]], c = world[tris[i + 2]];
                if (Physics.Overlap(qlo, qhi, Vector3.Min(a, Vector3.Min(b, c)), Vector3.Max(a, Vector3.Max(b, c)))) yield return new[] { a, b, c };
            }
        }

        static bool Sweep(Box box, Vector3[] t, Vector3 d, out float enter, out float exit, out Vector3 n) =>
            Physics.Sweep(box.Corners(Vector3.zero), box.ax, box.ax, t, new[] { Vector3.Cross(t[1] - t[0], t[2] - t[0]) }, new[] { t[1] - t[0], t[2] - t[1], t[0] - t[2] }, d, out enter, out exit, out n);

        /// <summary>
        /// When convex is set, Unity builds a convex hull from the mesh's vertices. This stub keeps
        /// the mesh's own triangles and counts a point as inside when it lies behind every face
        /// plane. That matches Unity only for a mesh that is already closed, convex and wound
        /// outward.
        /// </summary>
        bool Inside(Vector3 p)
        {
            if (!convex) return false;
            for (int i = 0; i + 2 < tris.Length; i += 3)
            {
                Vector3 a = world[tris[i]];
                if (Vector3.Dot(p - a, Vector3.Cross(world[tris[i + 1]] - a, world[tris[i + 2]] - a)) > 0) return false;
            }
            return true;
        }

        internal override void Aabb(out Vector3 lo, out Vector3 hi)
        {
            lo = hi = transform.position;
            if (Bake()) new Box(transform.TransformPoint(mid), transform.rotation, Vector3.Scale(transform.lossyScale, half)).Aabb(out lo, out hi);
        }

        internal override void Ray(Vector3 o, Vector3 d, ref RaycastHit hit)
        {
            if (!Refresh()) return;
            Vector3 end = o + d * Math.Min(hit.distance, 1e5f);
            foreach (Vector3[] t in Triangles(Vector3.Min(o, end), Vector3.Max(o, end)))
            {
                Vector3 e1 = t[1] - t[0], e2 = t[2] - t[0], p = Vector3.Cross(d, e2), s = o - t[0], q = Vector3.Cross(s, e1);
                float det = Vector3.Dot(e1, p);
                if (det <= 1e-12f) continue;
                float u = Vector3.Dot(s, p) / det, v = Vector3.Dot(d, q) / det, dist = Vector3.Dot(e2, q) / det;
                if (u >= 0 && v >= 0 && u + v <= 1 && dist >= 0) Hit(ref hit, dist, o + d * dist, Vector3.Cross(e1, e2));
            }
        }

        internal override bool Overlaps(Box box)
        {
            box.Aabb(out Vector3 qlo, out Vector3 qhi);
            if (!Refresh()) return false;
            foreach (Vector3[] t in Triangles(qlo, qhi)) if (Sweep(box, t, Vector3.zero, out _, out _, out _)) return true;
            return Inside(box.c);
        }

        internal override bool Overlaps(Vector3 center, float radius)
        {
            if (!Refresh()) return false;
            foreach (Vector3[] t in Triangles(center - Vector3.one * radius, center + Vector3.one * radius)) if ((Physics.ClosestOnTriangle(center, t[0], t[1], t[2]) - center).sqrMagnitude <= radius * radius) return true;
            return Inside(center);
        }

        internal override void Cast(Box box, Vector3 d, ref RaycastHit hit)
        {
            if (!Refresh() || Inside(box.c)) return;
            box.Aabb(out Vector3 qlo, out Vector3 qhi);
            Vector3 reach = d * Math.Min(hit.distance, 1e5f);
            float best = float.PositiveInfinity;
            Vector3 normal = -d, point = box.c;
            foreach (Vector3[] t in Triangles(Vector3.Min(qlo, qlo + reach), Vector3.Max(qhi, qhi + reach)))
            {
                if (Sweep(box, t, d, out float enter, out float exit, out Vector3 n) && exit >= 0)
                {
                    if (enter < 0) return;
                    if (enter < best)
                    {
                        best = enter;
                        normal = n;
                        point = Physics.ClosestOnTriangle(box.c + d * enter, t[0], t[1], t[2]);
                    }
                }
            }
            if (best < float.PositiveInfinity) Hit(ref hit, best, point, normal);
        }
    }

    public class Rigidbody : Component
    {
        public float mass = 1f;
        public float drag;
        public float angularDrag = 0.05f;
        public bool useGravity = true;
        public bool isKinematic;
        public bool detectCollisions = true;
        public Vector3 velocity;
        public Vector3 angularVelocity;
        public Vector3 centerOfMass;
        public Quaternion inertiaTensorRotation = Quaternion.identity;
        /// <summary>
        /// Unity uses interpolation to smooth the rendered motion of a body, and
        /// collisionDetectionMode to choose continuous collision detection; in this stub both
        /// fields, and detectCollisions, are only stored and nothing reads them.
        /// </summary>
        public RigidbodyInterpolation interpolation;
        public CollisionDetectionMode collisionDetectionMode;
        Vector3? tensor;
        Vector3 accel, impulse, angularAccel, angularImpulse;
        Quaternion? moveRotation;

        public Vector3 worldCenterOfMass => transform.TransformPoint(centerOfMass);

        public Vector3 inertiaTensor
        {
            get
            {
                if (tensor.HasValue) return tensor.Value;
                // Unity derives the tensor from the real shape of each collider. This stub treats
                // the union of the colliders' world-axis bounds as one solid box of the body's
                // mass: for example, a 1×2×3 box of mass 12 gives (13, 10, 5). With no collider it
                // falls back to the mass on every axis.
                Bounds? shape = null;
                foreach (Collider c in GetComponentsInChildren<Collider>())
                {
                    if (!c.enabled || c.isTrigger || c.attachedRigidbody != this) continue;
                    Bounds b = shape ?? c.bounds;
                    b.Encapsulate(c.bounds.min);
                    b.Encapsulate(c.bounds.max);
                    shape = b;
                }
                if (!shape.HasValue) return Vector3.one * mass;
                Vector3 s = shape.Value.size;
                return new Vector3(s.y * s.y + s.z * s.z, s.x * s.x + s.z * s.z, s.x * s.x + s.y * s.y) * (mass / 12f);
            }
            set => tensor = value;
        }

        public void MoveRotation(Quaternion rot)
        {
            moveRotation = rot;
        }

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic) return;
            if (mode == ForceMode.Force || mode == ForceMode.Impulse) force /= mass;
            if (mode == ForceMode.Force || mode == ForceMode.Acceleration) accel += force;
            else impulse += force;
        }

        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic) return;
            if (mode == ForceMode.Force || mode == ForceMode.Impulse)
            {
                Quaternion r = transform.rotation * inertiaTensorRotation;
                Vector3 l = Quaternion.Inverse(r) * torque, i = inertiaTensor;
                torque = r * new Vector3(i.x > 0 ? l.x / i.x : 0, i.y > 0 ? l.y / i.y : 0, i.z > 0 ? l.z / i.z : 0);
            }
            if (mode == ForceMode.Force || mode == ForceMode.Acceleration) angularAccel += torque;
            else angularImpulse += torque;
        }

        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode = ForceMode.Force)
        {
            AddForce(force, mode);
            AddTorque(Vector3.Cross(position - worldCenterOfMass, force), mode);
        }

        public void AddExplosionForce(float explosionForce, Vector3 explosionPosition, float explosionRadius)
        {
            Vector3 away = worldCenterOfMass - explosionPosition;
            if (explosionRadius <= 0 || away.magnitude <= explosionRadius) AddForce(away.normalized * explosionForce * (explosionRadius > 0 ? 1f - away.magnitude / explosionRadius : 1f));
        }

        internal void Integrate(float dt, Vector3 gravity)
        {
            Transform t = transform;
            if (moveRotation.HasValue)
            {
                t.rotation = moveRotation.Value;
                moveRotation = null;
            }
            if (!isKinematic)
            {
                velocity = (velocity + impulse + (accel + (useGravity ? gravity : Vector3.zero)) * dt) * (1f / (1f + drag * dt));
                angularVelocity = (angularVelocity + angularImpulse + angularAccel * dt) * (1f / (1f + angularDrag * dt));
                t.position += velocity * dt;
                float w = angularVelocity.magnitude;
                if (w > 1e-6f)
                {
                    Vector3 pivot = worldCenterOfMass;
                    Quaternion q = Quaternion.AngleAxis(w * dt * 57.29578f, angularVelocity / w);
                    t.rotation = q * t.rotation;
                    t.position = pivot + q * (t.position - pivot);
                }
            }
            else
                velocity = angularVelocity = Vector3.zero;
            accel = impulse = angularAccel = angularImpulse = Vector3.zero;
        }
    }
}
