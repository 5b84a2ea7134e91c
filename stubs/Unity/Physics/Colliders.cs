// Stand-in for Unity's colliders (Collider, BoxCollider, CapsuleCollider): each shape is
// kept as its world axis-aligned bounds, which is all the Physics stand-in tests against.
using System;

namespace UnityEngine
{
    public class Collider : Component
    {
        // A plain switch: Collider is a Component, not a Behaviour, so no OnEnable/OnDisable.
        [field: SerializeField] public bool enabled { get; set; } = true;
        [field: SerializeField] public bool isTrigger { get; set; }

        // World bounds of the shape; the base collider is a point at its transform.
        internal virtual Aabb WorldBounds => new Aabb(transform.position, Vector3.zero);

        // The Rigidbody this collider belongs to: on its object or a parent, as in Unity.
        internal Rigidbody Body => GetComponentInParent<Rigidbody>();

        // True when this collider sits on root or below it.
        internal bool IsUnder(Transform root)
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                if (ReferenceEquals(t, root))
                {
                    return true;
                }
            }
            return false;
        }

        internal static Vector3 AbsScale(Transform t)
        {
            Vector3 s = t.lossyScale;
            return new Vector3(MathF.Abs(s.x), MathF.Abs(s.y), MathF.Abs(s.z));
        }

        // Half-size of the axis-aligned box around a box of half-size e turned by q.
        internal static Vector3 Turned(Quaternion q, Vector3 e)
        {
            if (q == Quaternion.identity)
            {
                return e;
            }
            Vector3 a = q * Vector3.right;
            Vector3 b = q * Vector3.up;
            Vector3 c = q * Vector3.forward;
            return new Vector3(
                MathF.Abs(a.x) * e.x + MathF.Abs(b.x) * e.y + MathF.Abs(c.x) * e.z,
                MathF.Abs(a.y) * e.x + MathF.Abs(b.y) * e.y + MathF.Abs(c.y) * e.z,
                MathF.Abs(a.z) * e.x + MathF.Abs(b.z) * e.y + MathF.Abs(c.z) * e.z);
        }
    }

    public class BoxCollider : Collider
    {
        [field: SerializeField] public Vector3 center { get; set; }
        [field: SerializeField] public Vector3 size { get; set; } = Vector3.one;

        internal override Aabb WorldBounds
        {
            get
            {
                Vector3 half = Vector3.Scale(size, AbsScale(transform)) * 0.5f;
                half = new Vector3(MathF.Abs(half.x), MathF.Abs(half.y), MathF.Abs(half.z));
                return new Aabb(transform.TransformPoint(center), Turned(transform.rotation, half));
            }
        }
    }

    // Upright (Y axis) capsule, as the game's colliders all are.
    public class CapsuleCollider : Collider
    {
        [field: SerializeField] public Vector3 center { get; set; }
        [field: SerializeField] public float radius { get; set; } = 0.5f;
        [field: SerializeField] public float height { get; set; } = 2f;

        internal override Aabb WorldBounds =>
            new Aabb(transform.TransformPoint(center), Turned(transform.rotation, UprightHalf(transform, radius, height)));

        // Half-size of an upright capsule: the radius scales with the larger horizontal scale.
        internal static Vector3 UprightHalf(Transform t, float radius, float height)
        {
            Vector3 s = AbsScale(t);
            float r = MathF.Abs(radius) * MathF.Max(s.x, s.z);
            float h = MathF.Max(MathF.Abs(height) * s.y * 0.5f, r);
            return new Vector3(r, h, r);
        }
    }

    // World axis-aligned box: the one shape the physics stand-in works with.
    internal struct Aabb
    {
        public Vector3 Min;
        public Vector3 Max;

        public Aabb(Vector3 center, Vector3 half)
        {
            Min = center - half;
            Max = center + half;
        }

        public Vector3 Center => (Min + Max) * 0.5f;

        public Aabb Offset(Vector3 d) => new Aabb { Min = Min + d, Max = Max + d };

        public Aabb Grow(float r) => new Aabb { Min = Min - new Vector3(r, r, r), Max = Max + new Vector3(r, r, r) };

        public Aabb Union(Aabb o) => new Aabb
        {
            Min = new Vector3(MathF.Min(Min.x, o.Min.x), MathF.Min(Min.y, o.Min.y), MathF.Min(Min.z, o.Min.z)),
            Max = new Vector3(MathF.Max(Max.x, o.Max.x), MathF.Max(Max.y, o.Max.y), MathF.Max(Max.z, o.Max.z))
        };

        public static float Get(Vector3 v, int axis) => axis == 0 ? v.x : axis == 1 ? v.y : v.z;

        public static Vector3 With(Vector3 v, int axis, float value)
        {
            if (axis == 0) v.x = value;
            else if (axis == 1) v.y = value;
            else v.z = value;
            return v;
        }

        // Overlap deeper than eps on every axis but skip (-1 for none).
        public bool Overlaps(Aabb o, float eps, int skip = -1)
        {
            for (int i = 0; i < 3; i++)
            {
                if (i != skip && (Get(Min, i) >= Get(o.Max, i) - eps || Get(Max, i) <= Get(o.Min, i) + eps))
                {
                    return false;
                }
            }
            return true;
        }

        public Vector3 Clamp(Vector3 p) => new Vector3(
            Math.Clamp(p.x, Min.x, Max.x), Math.Clamp(p.y, Min.y, Max.y), Math.Clamp(p.z, Min.z, Max.z));

        // Entry distance and face normal of a ray (unit dir); false when missed, behind or started inside.
        public bool Ray(Vector3 origin, Vector3 dir, float maxDistance, out float enter, out Vector3 normal)
        {
            enter = float.NegativeInfinity;
            normal = Vector3.zero;
            float exit = float.PositiveInfinity;
            for (int i = 0; i < 3; i++)
            {
                float o = Get(origin, i);
                float d = Get(dir, i);
                float lo = Get(Min, i);
                float hi = Get(Max, i);
                if (MathF.Abs(d) < 1e-9f)
                {
                    if (o < lo || o > hi)
                    {
                        return false;
                    }
                    continue;
                }
                float t1 = ((d > 0f ? lo : hi) - o) / d;
                float t2 = ((d > 0f ? hi : lo) - o) / d;
                if (t1 > enter)
                {
                    enter = t1;
                    normal = With(Vector3.zero, i, d > 0f ? -1f : 1f);
                }
                exit = MathF.Min(exit, t2);
            }
            return enter <= exit && enter >= 0f && enter <= maxDistance;
        }
    }
}
