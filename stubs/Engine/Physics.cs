// Stand-in for UnityEngine's physics queries (rays and boxes against box colliders): written from the callers, not the engine.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; internal set; }
        public Transform transform => collider?.transform;
    }

    public struct LayerMask
    {
        /// <summary>
        /// Layers that a project names itself give "" in this stub, while Unity returns the name
        /// set for them.
        /// </summary>
        private static readonly string[] Names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI" };
        /// <summary>The built-in layer names; "" for a layer without one.</summary>
        public static string LayerToName(int layer) => layer >= 0 && layer < Names.Length ? Names[layer] : "";
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;

        /// <summary>This collider only, whatever its layer.</summary>
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            // Any collider that is not a BoxCollider never reports a hit here, while Unity tests
            // the ray against the shape of every collider type.
            return this is BoxCollider b && b.Hit(ray.origin, ray.direction, maxDistance, out hitInfo);
        }
    }

    /// <summary>A box: center and size in the object's local space, scaled with it.</summary>
    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        internal Vector3 WorldCenter => transform.TransformPoint(center);
        internal Vector3 Half { get { var s = Vector3.Scale(size, transform.lossyScale) * 0.5f; return new(MathF.Abs(s.x), MathF.Abs(s.y), MathF.Abs(s.z)); } }

        /// <summary>Slab test; a ray starting inside the box does not hit it.</summary>
        internal bool Hit(Vector3 origin, Vector3 dir, float max, out RaycastHit hit)
        {
            hit = default;
            dir = dir.normalized;
            Quaternion rot = transform.rotation, inv = Quaternion.Inverse(rot);
            Vector3 o = inv * (origin - WorldCenter), d = inv * dir, h = Half;
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity;
            int axis = 0;
            for (int i = 0; i < 3; i++)
            {
                float oi = i == 0 ? o.x : i == 1 ? o.y : o.z, di = i == 0 ? d.x : i == 1 ? d.y : d.z, hi = i == 0 ? h.x : i == 1 ? h.y : h.z;
                if (MathF.Abs(di) < 1e-9f) { if (oi < -hi || oi > hi) return false; continue; }
                float t1 = (-hi - oi) / di, t2 = (hi - oi) / di;
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > tmin) { tmin = t1; axis = i; }
                tmax = MathF.Min(tmax, t2);
            }
            if (tmin > tmax || tmin < 0 || tmin > max) return false;
            float sgn = (axis == 0 ? d.x : axis == 1 ? d.y : d.z) > 0 ? -1 : 1;
            var n = rot * new Vector3(axis == 0 ? sgn : 0, axis == 1 ? sgn : 0, axis == 2 ? sgn : 0);
            hit = new RaycastHit { point = origin + dir * tmin, normal = n, distance = tmin, collider = this };
            return true;
        }
    }

    /// <summary>Queries against enabled box colliders of active objects on the masked layers (none is a trigger).
    /// The callers give every argument.</summary>
    public static class Physics
    {
        private static IEnumerable<BoxCollider> Colliders(int mask)
            => GameObject.All.Where(g => g.activeInHierarchy && (mask & 1 << g.layer) != 0)
                .SelectMany(g => g.Components.OfType<BoxCollider>()).Where(c => c.enabled).ToList();

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
        {
            var hits = new List<RaycastHit>();
            foreach (var c in Colliders(layerMask))
                if (c.Hit(origin, direction, maxDistance, out var h)) hits.Add(h);
            return hits.ToArray();
        }

        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => RaycastAll(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction);

        /// <summary>The nearest hit.</summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
        {
            var all = RaycastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = all.OrderBy(h => h.distance).FirstOrDefault();
            return all.Length > 0;
        }

        /// <summary>Does a box (half extents, rotated) overlap any collider? Separating-axis test.</summary>
        public static bool CheckBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
        {
            foreach (var c in Colliders(layerMask))
                if (Overlap(center, halfExtents, orientation, c.WorldCenter, c.Half, c.transform.rotation)) return true;
            return false;
        }

        private static bool Overlap(Vector3 ca, Vector3 ha, Quaternion ra, Vector3 cb, Vector3 hb, Quaternion rb)
        {
            Vector3[] a = { ra * Vector3.right, ra * Vector3.up, ra * Vector3.forward };
            Vector3[] b = { rb * Vector3.right, rb * Vector3.up, rb * Vector3.forward };
            var axes = a.Concat(b).ToList();
            foreach (var x in a) foreach (var y in b) axes.Add(Vector3.Cross(x, y));
            Vector3 d = cb - ca;
            float R(Vector3[] u, Vector3 h, Vector3 l) => h.x * MathF.Abs(Vector3.Dot(u[0], l)) + h.y * MathF.Abs(Vector3.Dot(u[1], l)) + h.z * MathF.Abs(Vector3.Dot(u[2], l));
            foreach (var l in axes)
                if (l.sqrMagnitude > 1e-8f && MathF.Abs(Vector3.Dot(d, l)) > R(a, ha, l) + R(b, hb, l)) return false;
            return true;
        }
    }
}
