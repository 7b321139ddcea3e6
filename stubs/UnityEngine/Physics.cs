// Stand-in for the Unity engine (UnityEngine): colliders, raycasts, rigidbodies and layers.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct Bounds
    {
        public Vector3 center, extents;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size * 0.5f; }
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;

        // Slab test; a ray starting inside the box does not hit it (as with Unity colliders).
        internal bool Ray(Vector3 o, Vector3 d, out float dist, out Vector3 normal)
        {
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity;
            int axis = -1;
            Vector3 lo = min, hi = max;
            dist = 0f;
            normal = Vector3.zero;
            for (int i = 0; i < 3; i++)
            {
                if (MathF.Abs(d[i]) < 1e-9f) { if (o[i] < lo[i] || o[i] > hi[i]) return false; continue; }
                float a = (lo[i] - o[i]) / d[i], b = (hi[i] - o[i]) / d[i];
                if (a > b) (a, b) = (b, a);
                if (a > tmin) { tmin = a; axis = i; }
                tmax = MathF.Min(tmax, b);
            }
            if (axis < 0 || tmin > tmax || tmin < 0f) return false;
            dist = tmin;
            normal[axis] = d[axis] > 0f ? -1f : 1f;
            return true;
        }
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; internal set; }
    }

    // Colliders are tested as world axis-aligned boxes (rotation ignored).
    public abstract class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
        public abstract Bounds bounds { get; }
        internal bool Ray(Vector3 o, Vector3 d, out float dist, out Vector3 normal) => bounds.Ray(o, d, out dist, out normal);
        internal static Vector3 Abs(Vector3 v) => new Vector3(MathF.Abs(v.x), MathF.Abs(v.y), MathF.Abs(v.z));
        internal Bounds Box(Vector3 center, Vector3 size) => new Bounds(transform.TransformPoint(center), Vector3.Scale(size, Abs(transform.lossyScale)));
    }

    public class BoxCollider : Collider
    {
        public Vector3 center, size = Vector3.one;
        public override Bounds bounds => Box(center, size);
    }

    public static class Physics
    {
        public const int IgnoreRaycastLayer = 1 << 2, DefaultRaycastLayers = ~IgnoreRaycastLayer;
        public static bool queriesHitTriggers = true;

        static IEnumerable<Collider> Colliders(int layerMask, QueryTriggerInteraction q)
        {
            bool triggers = q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            foreach (GameObject g in GameObject.All.ToArray())
                if (g.activeInHierarchy && (layerMask & (1 << g.layer)) != 0)
                    foreach (Component c in g._comps.ToArray())
                        if (c is Collider col && col.enabled && (triggers || !col.isTrigger)) yield return col;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            Vector3 d = direction.normalized;
            if (d.sqrMagnitude == 0f) return false;
            bool any = false;
            foreach (Collider c in Colliders(layerMask, queryTriggerInteraction))
                if (c.Ray(origin, d, out float t, out Vector3 n) && t <= maxDistance && (!any || t < hitInfo.distance))
                {
                    any = true;
                    hitInfo = new RaycastHit { point = origin + d * t, normal = n, distance = t, collider = c };
                }
            return any;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);
    }

    public class Rigidbody : Component
    {
        /// <summary>
        /// Velocity is only stored here: nothing moves the body by it, unlike Unity's physics step.
        /// </summary>
        public Vector3 velocity;
        public Vector3 position { get => transform.position; set => transform.position = value; }
    }

    public struct LayerMask
    {
        /// <summary>
        /// A fixed table of layer names; Unity reads them from the project's tag and layer
        /// settings.
        /// </summary>
        static readonly string[] Names =
        {
            "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "effect", "character", "piece", "terrain",
            "item", "ghost", "character_trigger", "static_solid", "piece_nonsolid", "character_ghost", "hitbox", "skybox",
            "Default_small", "WaterVolume", "weapon", "blocker", "pathblocker", "viewblock", "character_net", "character_noenv",
            "vehicle", "smoke", "", "",
        };
        public static int NameToLayer(string layerName) => string.IsNullOrEmpty(layerName) ? -1 : Array.IndexOf(Names, layerName);
        public static int GetMask(params string[] layerNames)
        {
            int m = 0;
            foreach (string n in layerNames) { int l = NameToLayer(n); if (l >= 0) m |= 1 << l; }
            return m;
        }
    }
}
