// Stand-in for Unity's physics: no simulation. Rigidbody and the colliders hold what is set on them
// (a MovePosition/MoveRotation is made at the next step, Physics.Simulate);
// the queries (Raycast, overlaps) test the enabled colliders on active objects of the active scene by
// their world bounds (an axis-aligned box around each collider), honouring layer masks and triggers.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    // Enums keep only the values the mod names, with the engine's numbers.
    public enum QueryTriggerInteraction { Ignore = 1 }
    public enum ForceMode { VelocityChange = 2 }
    public enum RigidbodyInterpolation { None, Interpolate }
    public enum CollisionDetectionMode { Discrete }
    [Flags]
    public enum RigidbodyConstraints { None = 0, FreezeRotation = 112, FreezeAll = 126 }

    public class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public float mass { get; set; } = 1f;
        public float drag { get; set; }
        public float angularDrag { get; set; } = 0.05f;
        public float sleepThreshold { get; set; } = 0.005f;
        public RigidbodyInterpolation interpolation { get; set; }
        public RigidbodyConstraints constraints { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        public Vector3 centerOfMass { get; set; }
        public Vector3 inertiaTensor { get; set; } = Vector3.one;
        public Quaternion inertiaTensorRotation { get; set; } = Quaternion.identity;

        // The body's pose is its transform's world pose.
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        public Vector3 worldCenterOfMass => transform.TransformPoint(centerOfMass);
        // As in the engine, MovePosition/MoveRotation take effect at the next physics step
        // (Physics.Simulate); until then the body reads where it was.
        internal static readonly List<Rigidbody> Moves = new List<Rigidbody>();
        Vector3? _moveTo;
        Quaternion? _turnTo;
        public void MovePosition(Vector3 p) { _moveTo = p; if (!Moves.Contains(this)) Moves.Add(this); }
        public void MoveRotation(Quaternion r) { _turnTo = r; if (!Moves.Contains(this)) Moves.Add(this); }

        internal void Moved()
        {
            if (!destroyed && _moveTo.HasValue) position = _moveTo.Value;
            if (!destroyed && _turnTo.HasValue) rotation = _turnTo.Value;
            _moveTo = null; _turnTo = null;
        }
        public void WakeUp() { }

        // Velocity of the body's material at a world point: v + w x r.
        public Vector3 GetPointVelocity(Vector3 worldPoint) =>
            velocity + Vector3.Cross(angularVelocity, worldPoint - worldCenterOfMass);

        // A velocity change (the one mode the mod uses) is added to the held velocity at once.
        public void AddForce(Vector3 f, ForceMode mode) => velocity += f;
        public void AddTorque(Vector3 t, ForceMode mode) => angularVelocity += t;
    }

    public class Collider : Component
    {
        static readonly List<Collider> _all = new List<Collider>();
        internal static List<Collider> All => _all;

        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>(true);

        internal override void Attached() => _all.Add(this);
        internal override void Detached() => _all.Remove(this);

        // The collider's shape in its own space, as a box (centre and size).
        internal virtual void LocalBox(out Vector3 centre, out Vector3 size) { centre = Vector3.zero; size = Vector3.zero; }

        // World bounds: the local box's eight corners through the transform.
        public Bounds bounds
        {
            get
            {
                LocalBox(out Vector3 c, out Vector3 s);
                Vector3 h = s * 0.5f, lo = default, hi = default;
                for (int i = 0; i < 8; i++)
                {
                    Vector3 p = transform.TransformPoint(c + new Vector3((i & 1) != 0 ? h.x : -h.x, (i & 2) != 0 ? h.y : -h.y, (i & 4) != 0 ? h.z : -h.z));
                    lo = i == 0 ? p : Vector3.Min(lo, p);
                    hi = i == 0 ? p : Vector3.Max(hi, p);
                }
                return new Bounds((lo + hi) * 0.5f, hi - lo);
            }
        }

        public Vector3 ClosestPoint(Vector3 p) => bounds.ClosestPoint(p);
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override void LocalBox(out Vector3 c, out Vector3 s) { c = center; s = size; }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        internal override void LocalBox(out Vector3 c, out Vector3 s) { c = center; s = Vector3.one * (radius * 2f); }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;    // 0 x, 1 y, 2 z

        internal override void LocalBox(out Vector3 c, out Vector3 s)
        {
            c = center;
            float d = radius * 2f, len = MathF.Max(d, height);
            s = new Vector3(direction == 0 ? len : d, direction == 1 ? len : d, direction == 2 ? len : d);
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        internal override void LocalBox(out Vector3 c, out Vector3 s)
        {
            Bounds b = sharedMesh != null ? sharedMesh.bounds : default;
            c = b.center; s = b.size;
        }
    }

    public struct Ray
    {
        public Vector3 origin, direction;
        public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction.normalized; }
    }

    public struct RaycastHit
    {
        public Vector3 point { get; internal set; }
        public float distance { get; internal set; }
        public Collider collider { get; internal set; }
        public Rigidbody rigidbody => collider != null ? collider.attachedRigidbody : null;
    }

    public static class Physics
    {
        static readonly HashSet<(int, int)> _ignored = new HashSet<(int, int)>();

        static (int, int) Pair(Collider a, Collider b)
        {
            int x = a.GetInstanceID(), y = b.GetInstanceID();
            return x < y ? (x, y) : (y, x);
        }

        // Kept as a list of pairs; nothing collides here, so it only answers GetIgnoreCollision.
        public static void IgnoreCollision(Collider a, Collider b, bool ignore)
        {
            if (ignore) _ignored.Add(Pair(a, b)); else _ignored.Remove(Pair(a, b));
        }
        public static bool GetIgnoreCollision(Collider a, Collider b) => _ignored.Contains(Pair(a, b));

        // One physics step (the host runs it after the fixed update): the bodies' asked-for moves
        // are made; nothing else is simulated.
        public static void Simulate(float step)
        {
            Rigidbody[] moves = Rigidbody.Moves.ToArray();
            Rigidbody.Moves.Clear();
            foreach (Rigidbody rb in moves) rb.Moved();
        }

        // The colliders a query may see.
        static IEnumerable<Collider> Candidates(int layerMask, QueryTriggerInteraction q)
        {
            foreach (Collider c in Collider.All.ToArray())
            {
                if (c.destroyed || !c.enabled || c.go == null || !c.go.activeInHierarchy) continue;
                if (c.go.scene != SceneManagement.SceneManager.Active) continue;
                if ((layerMask & (1 << c.go.layer)) == 0) continue;
                if (c.isTrigger && q == QueryTriggerInteraction.Ignore) continue;
                yield return c;
            }
        }

        static List<RaycastHit> Cast(Vector3 origin, Vector3 dir, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            var hits = new List<RaycastHit>();
            dir = dir.normalized;
            if (dir.sqrMagnitude == 0f) return hits;
            foreach (Collider c in Candidates(layerMask, q))
                if (c.bounds.IntersectRay(origin, dir, out float d) && d <= maxDistance)
                    hits.Add(new RaycastHit { point = origin + (dir * d), distance = d, collider = c });
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }

        public static bool Raycast(Ray ray, out RaycastHit hit, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            List<RaycastHit> hits = Cast(ray.origin, ray.direction, maxDistance, layerMask, q);
            hit = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }

        // Hits nearest first, as many as fit.
        public static int RaycastNonAlloc(Vector3 origin, Vector3 dir, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction q) =>
            Fill(Cast(origin, dir, maxDistance, layerMask, q), results);

        static List<Collider> Overlap(Func<Bounds, bool> touches, int layerMask, QueryTriggerInteraction q)
        {
            var found = new List<Collider>();
            foreach (Collider c in Candidates(layerMask, q)) if (touches(c.bounds)) found.Add(c);
            return found;
        }

        static bool SphereTouches(Bounds b, Vector3 centre, float r) => (b.ClosestPoint(centre) - centre).sqrMagnitude <= r * r;

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction q) =>
            Overlap(b => SphereTouches(b, position, radius), layerMask, q).ToArray();

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask, QueryTriggerInteraction q) =>
            Fill(Overlap(b => SphereTouches(b, position, radius), layerMask, q), results);

        // A turned box against each collider's world box, by separating axes (the two boxes' face normals).
        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation, int layerMask, QueryTriggerInteraction q) =>
            Fill(Overlap(b => BoxTouches(b, center, halfExtents, orientation), layerMask, q), results);

        static bool BoxTouches(Bounds b, Vector3 c, Vector3 h, Quaternion r)
        {
            Vector3[] ax = { r * Vector3.right, r * Vector3.up, r * Vector3.forward };
            Vector3[] axes = { Vector3.right, Vector3.up, Vector3.forward, ax[0], ax[1], ax[2] };
            Vector3 e = b.extents, d = b.center - c;
            foreach (Vector3 a in axes)
            {
                float rb = (e.x * MathF.Abs(a.x)) + (e.y * MathF.Abs(a.y)) + (e.z * MathF.Abs(a.z));
                float ro = (h.x * MathF.Abs(Vector3.Dot(ax[0], a))) + (h.y * MathF.Abs(Vector3.Dot(ax[1], a))) + (h.z * MathF.Abs(Vector3.Dot(ax[2], a)));
                if (MathF.Abs(Vector3.Dot(d, a)) > rb + ro) return false;
            }
            return true;
        }

        // As many as fit, in order; how many.
        static int Fill<T>(List<T> found, T[] results)
        {
            int n = Math.Min(found.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = found[i];
            return n;
        }
    }
}
