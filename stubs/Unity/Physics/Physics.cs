// Stand-in for UnityEngine.Physics, RaycastHit, QueryTriggerInteraction and Collision: rays, sphere casts and
// overlaps against collider bounds, and a plain step for bodies, triggers and NavMesh agents.
using System.Collections.Generic;
using UnityEngine.AI;

namespace UnityEngine
{
    public enum QueryTriggerInteraction
    {
        UseGlobal = 0,
        Ignore = 1,
        Collide = 2
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }

        public Vector3 normal { get; set; }

        public float distance { get; set; }

        public Collider collider { get; internal set; }

        // The body's transform when the collider belongs to a Rigidbody, else the collider's own, as in Unity.
        public Transform transform
        {
            get
            {
                if (collider == null)
                {
                    return null;
                }
                Rigidbody body = collider.Body;
                return body != null ? body.transform : collider.transform;
            }
        }
    }

    public class Collision
    {
        internal Collision(Collider other, Vector3 relativeVelocity)
        {
            collider = other;
            this.relativeVelocity = relativeVelocity;
        }

        public Vector3 relativeVelocity { get; }

        public Collider collider { get; }

        public GameObject gameObject => collider.gameObject;

        public Transform transform => collider.transform;
    }

    public static class Physics
    {
        private const int AllLayers = -1;
        private const int DefaultRaycastLayers = ~(1 << 2); // every layer but "Ignore Raycast"
        private const float Gravity = -9.81f;
        private const float Skin = 1e-3f; // touching faces within this do not count as overlap
        private static readonly int[] FallAxes = { 1, 0, 2 };

        // Pairs in contact / inside a trigger at the last step, for the Enter messages.
        private static HashSet<(Rigidbody, Collider)> _contacts = new HashSet<(Rigidbody, Collider)>();
        private static HashSet<(Collider, Collider)> _inside = new HashSet<(Collider, Collider)>();

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo,
            float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Cast(origin, 0f, direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        }

        public static bool Raycast(Ray ray, out RaycastHit hitInfo,
            float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Cast(ray.origin, 0f, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        }

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo,
            float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Cast(origin, radius, direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        }

        // Every collider whose bounds come within radius of the position.
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var found = new List<Collider>();
            foreach (Collider c in EngineHost.Live<Collider>())
            {
                if (Counts(c, layerMask, queryTriggerInteraction)
                    && (c.WorldBounds.Clamp(position) - position).sqrMagnitude <= radius * radius)
                {
                    found.Add(c);
                }
            }
            return found.ToArray();
        }

        // Bounds are read live from the transforms, so there is nothing to sync.
        public static void SyncTransforms()
        {
        }

        private static bool Counts(Collider c, int layerMask, QueryTriggerInteraction query) =>
            c.enabled
            && (layerMask & (1 << c.gameObject.layer)) != 0
            && !(c.isTrigger && query == QueryTriggerInteraction.Ignore);

        // Nearest hit of a ray (radius 0) or a swept sphere against every collider's bounds; a collider
        // that already holds the start is skipped, as Unity does.
        private static bool Cast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo,
            float maxDistance, int layerMask, QueryTriggerInteraction query)
        {
            hitInfo = default;
            float length = direction.magnitude;
            if (length < 1e-9f || maxDistance < 0f)
            {
                return false;
            }
            Vector3 dir = direction / length;
            bool found = false;
            foreach (Collider c in EngineHost.Live<Collider>())
            {
                if (!Counts(c, layerMask, query))
                {
                    continue;
                }
                Aabb box = c.WorldBounds;
                if (box.Grow(radius).Ray(origin, dir, maxDistance, out float t, out Vector3 n) && (!found || t < hitInfo.distance))
                {
                    found = true;
                    hitInfo = new RaycastHit { point = box.Clamp(origin + dir * t), normal = n, distance = t, collider = c };
                }
            }
            return found;
        }

        // Enabled non-trigger colliders whose bounds meet the region, leaving out those on self or below it.
        internal static List<(Collider, Aabb)> SolidsNear(Transform self, Aabb region, List<Collider> all = null)
        {
            var found = new List<(Collider, Aabb)>();
            foreach (Collider c in all ?? EngineHost.Live<Collider>())
            {
                if (!c.enabled || c.isTrigger)
                {
                    continue;
                }
                Aabb b = c.WorldBounds;
                if (b.Overlaps(region, 0f) && !c.IsUnder(self))
                {
                    found.Add((c, b));
                }
            }
            return found;
        }

        // How far a box may move by d along one axis before it meets a solid. A solid blocks only while
        // the box's centre is still on the near side of its face (so one the box starts in is no wall,
        // and a shallow overlap is pushed back out). Solids whose top is within stepUp of the box's
        // bottom are passed over.
        internal static float Sweep(Aabb box, int axis, float d, List<(Collider, Aabb)> solids, float stepUp, out Collider hit)
        {
            float done = d;
            float centre = Aabb.Get(box.Center, axis);
            hit = null;
            foreach ((Collider c, Aabb s) in solids)
            {
                if (!box.Overlaps(s, Skin, axis) || (stepUp > 0f && s.Max.y <= box.Min.y + stepUp))
                {
                    continue;
                }
                if (d > 0f)
                {
                    float face = Aabb.Get(s.Min, axis);
                    float room = face - Aabb.Get(box.Max, axis);
                    if (centre <= face && room < done)
                    {
                        done = room;
                        hit = c;
                    }
                }
                else
                {
                    float face = Aabb.Get(s.Max, axis);
                    float room = face - Aabb.Get(box.Min, axis);
                    if (centre >= face && room > done)
                    {
                        done = room;
                        hit = c;
                    }
                }
            }
            return done;
        }

        // One physics step, run by the engine loop after FixedUpdate: agents walk, free bodies fall and
        // land, and triggers that were entered report it.
        internal static void Simulate(float dt)
        {
            if (dt <= 0f)
            {
                return;
            }
            foreach (NavMeshAgent agent in EngineHost.Live<NavMeshAgent>())
            {
                agent.Walk(dt);
            }
            List<Collider> all = EngineHost.Live<Collider>();
            var contacts = new HashSet<(Rigidbody, Collider)>();
            foreach (Rigidbody body in EngineHost.Live<Rigidbody>())
            {
                if (!body.isKinematic)
                {
                    Fall(body, dt, all, contacts);
                }
            }
            _contacts = contacts;
            CheckTriggers(all);
        }

        // Moves a body by its velocity (gravity added) axis by axis; meeting a solid stops it there, at
        // rest, with OnCollisionEnter to both sides when the pair was not in contact the step before.
        private static void Fall(Rigidbody body, float dt, List<Collider> all, HashSet<(Rigidbody, Collider)> contacts)
        {
            Vector3 v = body.linearVelocity;
            if (body.useGravity)
            {
                v.y += Gravity * dt;
            }
            Vector3 moved = v * dt;
            Collider own = null;
            Collider hit = null;
            Aabb box = default;
            foreach (Collider c in body.GetComponentsInChildren<Collider>())
            {
                if (c.enabled && !c.isTrigger)
                {
                    box = own == null ? c.WorldBounds : box.Union(c.WorldBounds);
                    own = own == null ? c : own;
                }
            }
            if (own != null)
            {
                Vector3 wanted = moved;
                var solids = SolidsNear(body.transform, box.Grow(wanted.magnitude + Skin), all);
                moved = Vector3.zero;
                foreach (int axis in FallAxes)
                {
                    float want = Aabb.Get(wanted, axis);
                    if (want != 0f)
                    {
                        float done = Sweep(box.Offset(moved), axis, want, solids, 0f, out Collider blocker);
                        hit = hit == null ? blocker : hit;
                        moved = Aabb.With(moved, axis, done);
                    }
                }
            }
            body.transform.position += moved;
            if (hit == null)
            {
                body.linearVelocity = v;
                body.Spin(dt);
                return;
            }
            body.linearVelocity = Vector3.zero;
            body.angularVelocity = Vector3.zero;
            contacts.Add((body, hit));
            if (!_contacts.Contains((body, hit)))
            {
                EngineHost.Send(body.gameObject, "OnCollisionEnter", new Collision(hit, v));
                EngineHost.Send(hit.gameObject, "OnCollisionEnter", new Collision(own, v));
            }
        }

        // OnTriggerEnter, to both sides, for each body or controller collider that has come into a
        // trigger's bounds since the last step.
        private static void CheckTriggers(List<Collider> all)
        {
            var triggers = new List<(Collider, Aabb)>();
            foreach (Collider c in all)
            {
                if (c.enabled && c.isTrigger)
                {
                    triggers.Add((c, c.WorldBounds));
                }
            }
            var inside = new HashSet<(Collider, Collider)>();
            foreach (Collider mover in triggers.Count > 0 ? all : new List<Collider>())
            {
                if (!mover.enabled || mover.isTrigger)
                {
                    continue;
                }
                Rigidbody body = mover is CharacterController ? null : mover.Body;
                if (!(mover is CharacterController) && body == null)
                {
                    continue;
                }
                Transform root = body != null ? body.transform : mover.transform;
                Aabb mb = mover.WorldBounds;
                foreach ((Collider t, Aabb tb) in triggers)
                {
                    if (!mb.Overlaps(tb, 0f) || t.IsUnder(root))
                    {
                        continue;
                    }
                    inside.Add((mover, t));
                    if (!_inside.Contains((mover, t)))
                    {
                        EngineHost.Send(t.gameObject, "OnTriggerEnter", mover);
                        EngineHost.Send(mover.gameObject, "OnTriggerEnter", t);
                    }
                }
            }
            _inside = inside;
        }
    }
}
