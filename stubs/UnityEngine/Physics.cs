// Stand-in for the game engine's physics queries (UnityEngine): sphere and box colliders on
// their transform's pose, raycasts that find the nearest collider, sphere overlaps, and the
// contacts that EngineHost turns into OnTriggerStay / OnCollisionStay. Not the engine itself.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public float distance;
        public Collider collider;
    }

    public struct ContactPoint
    {
        public Collider otherCollider;
    }

    public class Collision
    {
        public ContactPoint[] contacts;
    }

    public abstract class Collider : Component
    {
        public bool isTrigger;

        /// <summary>Distance along the unit ray to the surface, or -1 for a miss or an origin inside.</summary>
        internal abstract float RayDistance(Vector3 origin, Vector3 direction);
        internal abstract Vector3 ClosestPoint(Vector3 point);

        internal static IEnumerable<Collider> Live()
        {
            return GameObject.s_scene.Where(go => go.IsLive).SelectMany(go => go.m_components.OfType<Collider>()).ToList();
        }

        internal bool Overlaps(Collider other)
        {
            SphereCollider sphere = this as SphereCollider ?? other as SphereCollider;
            Collider rest = sphere == this ? other : this;
            if (sphere != null)
            {
                Vector3 c = sphere.WorldCenter;
                return Vector3.Distance(c, rest.ClosestPoint(c)) <= sphere.WorldRadius;
            }
            return BoxCollider.Intersect((BoxCollider)this, (BoxCollider)other);
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;

        internal Vector3 WorldCenter { get { return transform.TransformPoint(center); } }

        internal float WorldRadius
        {
            get
            {
                Vector3 s = transform.lossyScale;
                return radius * Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z)));
            }
        }

        internal override float RayDistance(Vector3 origin, Vector3 direction)
        {
            Vector3 toOrigin = origin - WorldCenter;
            float r = WorldRadius;
            float c = toOrigin.sqrMagnitude - r * r;
            if (c <= 0f) return -1f;
            float b = Vector3.Dot(toOrigin, direction);
            float discriminant = b * b - c;
            if (b > 0f || discriminant < 0f) return -1f;
            return -b - Mathf.Sqrt(discriminant);
        }

        internal override Vector3 ClosestPoint(Vector3 point)
        {
            Vector3 offset = point - WorldCenter;
            float r = WorldRadius;
            return offset.magnitude <= r ? point : WorldCenter + offset.normalized * r;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;

        private Vector3 HalfExtents { get { return Vector3.Scale(size, transform.lossyScale) * 0.5f; } }

        // A point in the box's frame: origin at its centre, axes along the transform's rotation.
        private Vector3 ToBox(Vector3 point)
        {
            return Quaternion.Inverse(transform.rotation) * (point - transform.TransformPoint(center));
        }

        internal override float RayDistance(Vector3 origin, Vector3 direction)
        {
            Vector3 o = ToBox(origin), d = Quaternion.Inverse(transform.rotation) * direction, h = HalfExtents;
            float[] os = { o.x, o.y, o.z }, ds = { d.x, d.y, d.z }, hs = { h.x, h.y, h.z };
            if (Math.Abs(o.x) <= h.x && Math.Abs(o.y) <= h.y && Math.Abs(o.z) <= h.z) return -1f;
            float near = 0f, far = float.MaxValue;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(ds[i]) < 1e-9f)
                {
                    if (Math.Abs(os[i]) > hs[i]) return -1f;
                    continue;
                }
                float t1 = (-hs[i] - os[i]) / ds[i], t2 = (hs[i] - os[i]) / ds[i];
                near = Math.Max(near, Math.Min(t1, t2));
                far = Math.Min(far, Math.Max(t1, t2));
            }
            return near <= far ? near : -1f;
        }

        internal override Vector3 ClosestPoint(Vector3 point)
        {
            Vector3 p = ToBox(point), h = HalfExtents;
            Vector3 clamped = new Vector3(Mathf.Clamp(p.x, -h.x, h.x), Mathf.Clamp(p.y, -h.y, h.y), Mathf.Clamp(p.z, -h.z, h.z));
            return transform.TransformPoint(center) + transform.rotation * clamped;
        }

        /// <summary>Separating-axis test of two oriented boxes.</summary>
        internal static bool Intersect(BoxCollider a, BoxCollider b)
        {
            Quaternion ra = a.transform.rotation, rb = b.transform.rotation;
            Vector3[] axesA = { ra * Vector3.right, ra * Vector3.up, ra * Vector3.forward };
            Vector3[] axesB = { rb * Vector3.right, rb * Vector3.up, rb * Vector3.forward };
            List<Vector3> axes = new List<Vector3>(axesA.Concat(axesB));
            foreach (Vector3 u in axesA) foreach (Vector3 v in axesB) axes.Add(Vector3.Cross(u, v));
            Vector3 between = b.transform.TransformPoint(b.center) - a.transform.TransformPoint(a.center);
            Vector3 ha = a.HalfExtents, hb = b.HalfExtents;
            foreach (Vector3 axis in axes)
            {
                if (axis.sqrMagnitude < 1e-8f) continue;
                float reachA = Math.Abs(Vector3.Dot(axesA[0], axis)) * ha.x + Math.Abs(Vector3.Dot(axesA[1], axis)) * ha.y + Math.Abs(Vector3.Dot(axesA[2], axis)) * ha.z;
                float reachB = Math.Abs(Vector3.Dot(axesB[0], axis)) * hb.x + Math.Abs(Vector3.Dot(axesB[1], axis)) * hb.y + Math.Abs(Vector3.Dot(axesB[2], axis)) * hb.z;
                if (Math.Abs(Vector3.Dot(between, axis)) > reachA + reachB) return false;
            }
            return true;
        }
    }

    public static class Physics
    {
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            return Raycast(origin, direction, out hitInfo, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal);
        }

        /// <summary>The nearest collider on a layer in the mask within maxDistance.</summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = new RaycastHit();
            Vector3 dir = direction.normalized;
            bool found = false;
            foreach (Collider c in Collider.Live())
            {
                if ((layerMask & (1 << c.gameObject.layer)) == 0) continue;
                if (c.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore) continue;
                float d = c.RayDistance(origin, dir);
                if (d < 0f || d > maxDistance || (found && d >= hitInfo.distance)) continue;
                hitInfo = new RaycastHit { distance = d, collider = c };
                found = true;
            }
            return found;
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius)
        {
            return Collider.Live().Where(c => Vector3.Distance(position, c.ClosestPoint(position)) <= radius).ToArray();
        }
    }
}
