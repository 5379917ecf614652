// Stand-in for the Unity engine (UnityEngine): physics on boxes. A collider is its world bounds; bodies move by their velocity.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }

    public struct LayerMask
    {
        private static readonly string[] s_names = new string[32];

        static LayerMask()
        {
            string[] names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "effect", "character",
                "piece", "terrain", "item", "ghost", "character_trigger", "static_solid", "piece_nonsolid", "character_ghost",
                "hitbox", "character_noenv", "Default_small", "vehicle" };
            names.CopyTo(s_names, 0);
        }

        public static int NameToLayer(string name) => Array.IndexOf(s_names, name);
        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? s_names[layer] ?? "" : "";

        public static int GetMask(params string[] names) =>
            names.Select(NameToLayer).Where(l => l >= 0).Aggregate(0, (mask, l) => mask | (1 << l));
    }

    public struct RaycastHit
    {
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
        public float distance { get; internal set; }
        public Collider collider { get; internal set; }
    }

    public class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
        public Vector3 center;

        protected virtual Bounds LocalBounds => new Bounds(center, Vector3.zero);
        public Bounds bounds => LocalBounds.Transformed(transform.localToWorldMatrix);
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
    }

    public class BoxCollider : Collider
    {
        public Vector3 size { get; set; } = Vector3.one;
        protected override Bounds LocalBounds => new Bounds(center, size);
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh;
        protected override Bounds LocalBounds => sharedMesh != null ? sharedMesh.bounds : base.LocalBounds;
    }

    public class Rigidbody : Component
    {
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public float mass { get; set; } = 1f;
        public RigidbodyInterpolation interpolation { get; set; }
        public Vector3 linearVelocity { get; set; }
        public Vector3 angularVelocity { get; set; }

        /// <summary>
        /// Moves the transform at once; in Unity the body moves there during the next physics step,
        /// with interpolation if set.
        /// </summary>
        public void MovePosition(Vector3 p) => transform.position = p;
        public void MoveRotation(Quaternion q) => transform.rotation = q;
        public Vector3 GetPointVelocity(Vector3 p) => linearVelocity + Vector3.Cross(angularVelocity, p - transform.position);

        internal void Integrate(float dt)
        {
            if (useGravity) linearVelocity += new Vector3(0f, -9.81f, 0f) * dt;
            transform.position += linearVelocity * dt;
        }
    }

    public static class Physics
    {
        private static readonly HashSet<(Collider, Collider)> s_ignored = new HashSet<(Collider, Collider)>();

        public static void IgnoreCollision(Collider a, Collider b) => s_ignored.Add((a, b));

        private static IEnumerable<Collider> Query(int mask, QueryTriggerInteraction q) =>
            Engine.All<Collider>().Where(c => c.enabled && (mask & (1 << c.gameObject.layer)) != 0
                && !(c.isTrigger && q == QueryTriggerInteraction.Ignore));

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask) =>
            OverlapSphere(position, radius, layerMask, QueryTriggerInteraction.UseGlobal);

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction q) =>
            Query(layerMask, q).Where(c => (c.bounds.ClosestPoint(position) - position).sqrMagnitude <= radius * radius).ToArray();

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask) =>
            Raycast(origin, direction, out _, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal);

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q) =>
            Raycast(origin, direction, out _, maxDistance, layerMask, q);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask) =>
            Raycast(origin, direction, out hitInfo, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            RaycastHit[] hits = RaycastAll(origin, direction, maxDistance, layerMask, q);
            hitInfo = hits.FirstOrDefault();
            return hits.Length > 0;
        }

        /// <summary>The boxes the ray enters within the distance, nearest first; a box the ray starts in is not hit.</summary>
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            Vector3 d = direction.normalized;
            var hits = new List<RaycastHit>();
            foreach (Collider c in Query(layerMask, q))
            {
                Bounds b = c.bounds;
                if (!b.Contains(origin) && Enter(origin, d, b, out float t, out Vector3 normal) && t <= maxDistance)
                    hits.Add(new RaycastHit { point = origin + d * t, normal = normal, distance = t, collider = c });
            }
            // Sorted nearest first here; Unity makes no promise about the order of RaycastAll's
            // hits.
            return hits.OrderBy(h => h.distance).ToArray();
        }

        private static bool Enter(Vector3 o, Vector3 d, Bounds b, out float tEnter, out Vector3 normal)
        {
            tEnter = 0f;
            float tExit = float.PositiveInfinity;
            normal = Vector3.up;
            float[] oo = { o.x, o.y, o.z }, dd = { d.x, d.y, d.z }, lo = { b.min.x, b.min.y, b.min.z }, hi = { b.max.x, b.max.y, b.max.z };
            for (int axis = 0; axis < 3; axis++)
            {
                if (Math.Abs(dd[axis]) < 1e-8f)
                {
                    if (oo[axis] < lo[axis] || oo[axis] > hi[axis]) return false;
                    continue;
                }
                float t1 = (lo[axis] - oo[axis]) / dd[axis], t2 = (hi[axis] - oo[axis]) / dd[axis];
                float near = Math.Min(t1, t2), far = Math.Max(t1, t2);
                if (near > tEnter)
                {
                    tEnter = near;
                    var n = new float[3];
                    n[axis] = dd[axis] > 0 ? -1f : 1f;
                    normal = new Vector3(n[0], n[1], n[2]);
                }
                tExit = Math.Min(tExit, far);
                if (tEnter > tExit) return false;
            }
            return true;
        }
    }
}
