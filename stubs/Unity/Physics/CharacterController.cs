// Stand-in for UnityEngine.CharacterController and CollisionFlags: an upright capsule, kept as its bounds,
// that Move slides axis by axis, stopping on the non-trigger colliders around it.
namespace UnityEngine
{
    public enum CollisionFlags
    {
        None = 0,
        Sides = 1,
        Above = 2,
        Below = 4
    }

    public class CharacterController : Collider
    {
        private const float StepOffset = 0.3f;   // Unity's default stepOffset
        private const float GroundProbe = 0.02f; // how close below a floor counts as grounded
        private static readonly int[] Axes = { 0, 2, 1 }; // horizontal first, then vertical

        [field: SerializeField] public Vector3 center { get; set; }
        [field: SerializeField] public float radius { get; set; } = 0.5f;
        [field: SerializeField] public float height { get; set; } = 2f;

        public bool isGrounded { get; private set; }

        // Actual displacement of the last Move over the frame time.
        public Vector3 velocity { get; private set; }

        // The capsule stays upright whatever the transform's rotation, as in Unity.
        internal override Aabb WorldBounds =>
            new Aabb(transform.TransformPoint(center), CapsuleCollider.UprightHalf(transform, radius, height));

        public CollisionFlags Move(Vector3 motion)
        {
            if (!enabled || !gameObject.activeInHierarchy)
            {
                return CollisionFlags.None;
            }
            Aabb box = WorldBounds;
            float step = StepOffset * AbsScale(transform).y;
            var solids = Physics.SolidsNear(transform, box.Grow(motion.magnitude + step + GroundProbe));
            CollisionFlags flags = CollisionFlags.None;
            Vector3 moved = Vector3.zero;
            foreach (int axis in Axes)
            {
                float d = Aabb.Get(motion, axis);
                if (d == 0f)
                {
                    continue;
                }
                // Low lips (up to the step offset) do not stop a horizontal move; the vertical pass lifts onto them.
                float done = Physics.Sweep(box.Offset(moved), axis, d, solids, axis == 1 ? 0f : step, out _);
                if (done != d)
                {
                    flags |= axis != 1 ? CollisionFlags.Sides : d < 0f ? CollisionFlags.Below : CollisionFlags.Above;
                }
                moved = Aabb.With(moved, axis, done);
            }
            transform.position += moved;

            // Grounded: not moving up, and a solid right below the capsule now.
            isGrounded = motion.y <= 0f
                && Physics.Sweep(box.Offset(moved), 1, -GroundProbe, solids, 0f, out _) != -GroundProbe;
            velocity = Time.deltaTime > 0f ? moved / Time.deltaTime : Vector3.zero;
            return flags;
        }
    }
}
