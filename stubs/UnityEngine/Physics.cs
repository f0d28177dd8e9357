// Stand-in for Unity's physics: colliders keep their shape and report the world box it covers.
// Nothing moves or collides by itself; the scene queries look at the colliders that exist, enabled
// on active objects, each taken as its box (a sphere or capsule as the box around it): a ray hits a
// box it starts outside of, and a box overlaps the boxes it touches.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        /// <summary>The world box of the collider's local box.</summary>
        public Bounds bounds { get { var (c, size) = LocalBox(); return Bounds.Around(transform, c, size); } }
        internal virtual (Vector3 centre, Vector3 size) LocalBox() => (Vector3.zero, Vector3.zero);
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override (Vector3, Vector3) LocalBox() => (center, size);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        internal override (Vector3, Vector3) LocalBox() => (center, Vector3.one * radius * 2f);
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        internal override (Vector3, Vector3) LocalBox() => (center, new Vector3(radius * 2f, height, radius * 2f));
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        internal override (Vector3, Vector3) LocalBox() => sharedMesh == null ? (Vector3.zero, Vector3.zero) : (sharedMesh.bounds.center, sharedMesh.bounds.size);
    }

    /// <summary>A terrain's size; its heights are not kept, so the land it makes is flat.</summary>
    public sealed class TerrainData : Object
    {
        public Vector3 size { get; set; }
        /// <summary>The kinds of tree painted on the terrain.</summary>
        public TreePrototype[] treePrototypes { get; set; } = new TreePrototype[0];
    }

    public sealed class TreePrototype
    {
        public GameObject prefab { get; set; }
    }

    /// <summary>A terrain; activeTerrains lists those on active objects.</summary>
    public sealed class Terrain : Behaviour
    {
        public TerrainData terrainData { get; set; }
        public static Terrain[] activeTerrains => FindObjectsOfType<Terrain>();
    }

    /// <summary>The ground of a terrain: flat, from the object's position across the terrain's size.</summary>
    public class TerrainCollider : Collider
    {
        public TerrainData terrainData { get; set; }
        internal override (Vector3, Vector3) LocalBox() => terrainData == null ? (Vector3.zero, Vector3.zero)
            : (new Vector3(terrainData.size.x * 0.5f, 0f, terrainData.size.z * 0.5f), new Vector3(terrainData.size.x, 0f, terrainData.size.z));
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
        public Transform transform => collider?.transform;
    }

    public class Rigidbody : Component
    {
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        public float maxDepenetrationVelocity { get; set; } = 1e10f;
    }

    /// <summary>A plane through a point, facing its normal.</summary>
    public struct Plane
    {
        public Vector3 normal;
        public float distance;
        public Plane(Vector3 inNormal, Vector3 inPoint) { normal = inNormal.normalized; distance = -Vector3.Dot(normal, inPoint); }
        public bool Raycast(Ray ray, out float enter)
        {
            float d = Vector3.Dot(ray.direction, normal);
            enter = 0f;
            if (Mathf.Abs(d) < 1e-6f) return false;
            enter = -(Vector3.Dot(ray.origin, normal) + distance) / d;
            return enter > 0f;
        }
    }

    public struct Ray
    {
        public Vector3 origin, direction;
        public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction.normalized; }
        public Vector3 GetPoint(float distance) => origin + direction * distance;
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;
        public static bool queriesHitTriggers = true;
        /// <summary>The queries read the transforms as they are; nothing to bring up to date.</summary>
        public static void SyncTransforms() { }

        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance, int layerMask, QueryTriggerInteraction q) =>
            Boxes(layerMask, q).Select(b => (ok: Hit(b, ray, maxDistance, out var h), h)).Where(x => x.ok).Select(x => x.h).ToArray();
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q) =>
            RaycastAll(new Ray(origin, direction), maxDistance, layerMask, q);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            var all = RaycastAll(origin, direction, maxDistance, layerMask, q);
            hit = all.OrderBy(h => h.distance).FirstOrDefault();
            return all.Length > 0;
        }
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask) =>
            Raycast(origin, direction, out hit, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance) =>
            Raycast(origin, direction, out hit, maxDistance, DefaultRaycastLayers);
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask, QueryTriggerInteraction q) =>
            Boxes(layerMask, q).Where(b => Overlap(center, halfExtents, orientation, b)).ToArray();

        static List<Collider> Boxes(int mask, QueryTriggerInteraction q) =>
            Object.Live.OfType<Collider>().Where(c => c.enabled && c.gameObject != null && c.gameObject.activeInHierarchy
                && (mask & (1 << c.gameObject.layer)) != 0 && c.LocalBox().size != Vector3.zero
                && (!c.isTrigger || q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers))).ToList();

        /// <summary>The collider's box in the world: centre, half size and rotation.</summary>
        static (Vector3 centre, Vector3 half, Quaternion rot) Box(Collider c)
        {
            var (centre, size) = c.LocalBox();
            var s = Vector3.Scale(size * 0.5f, c.transform.lossyScale);
            return (c.transform.TransformPoint(centre), new Vector3(MathF.Abs(s.x), MathF.Abs(s.y), MathF.Abs(s.z)), c.transform.rotation);
        }

        /// <summary>Slab test in the box's own frame; a ray starting inside the box does not hit it.</summary>
        static bool Hit(Collider c, Ray ray, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            var (centre, h, r) = Box(c);
            Quaternion inv = Quaternion.Inverse(r);
            Vector3 o = inv * (ray.origin - centre), d = inv * ray.direction, n = Vector3.zero;
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            for (int i = 0; i < 3; i++)
            {
                if (MathF.Abs(d[i]) < 1e-9f) { if (MathF.Abs(o[i]) > h[i]) return false; continue; }
                float t1 = (-h[i] - o[i]) / d[i], t2 = (h[i] - o[i]) / d[i];
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > near) { near = t1; n = Vector3.zero; n[i] = d[i] > 0 ? -1f : 1f; }
                far = MathF.Min(far, t2);
                if (near > far) return false;
            }
            if (near < 0f || near > maxDistance) return false;
            hit = new RaycastHit { point = ray.GetPoint(near), normal = r * n, distance = near, collider = c };
            return true;
        }

        /// <summary>Separating-axis test of the query box against the collider's box.</summary>
        static bool Overlap(Vector3 ca, Vector3 ha, Quaternion ra, Collider c)
        {
            var (cb, hb, rb) = Box(c);
            Vector3[] a = { ra * Vector3.right, ra * Vector3.up, ra * Vector3.forward };
            Vector3[] b = { rb * Vector3.right, rb * Vector3.up, rb * Vector3.forward };
            var axes = new List<Vector3>(a.Concat(b));
            foreach (var x in a) foreach (var y in b) { var cr = Vector3.Cross(x, y); if (cr.sqrMagnitude > 1e-8f) axes.Add(cr.normalized); }
            Vector3 t = cb - ca;
            foreach (var l in axes)
            {
                float rA = 0f, rB = 0f;
                for (int i = 0; i < 3; i++) { rA += ha[i] * MathF.Abs(Vector3.Dot(a[i], l)); rB += hb[i] * MathF.Abs(Vector3.Dot(b[i], l)); }
                if (MathF.Abs(Vector3.Dot(t, l)) > rA + rB) return false;
            }
            return true;
        }
    }
}
