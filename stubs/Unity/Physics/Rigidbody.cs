// Stand-in for UnityEngine.Rigidbody and RigidbodyConstraints: a body holder that Physics.Simulate moves
// with its velocity and gravity until it rests on a collider.
using System;

namespace UnityEngine
{
    [Flags]
    public enum RigidbodyConstraints
    {
        None = 0,
        FreezeRotationX = 16,
        FreezeRotationZ = 64,
        FreezeRotation = 112
    }

    public class Rigidbody : Component
    {
        // World velocity in units per second (not serialized: copies start at rest).
        public Vector3 linearVelocity { get; set; }

        // World angular velocity in radians per second.
        public Vector3 angularVelocity { get; set; }

        [field: SerializeField] public bool useGravity { get; set; } = true;


        // A kinematic body is left where its scripts put it.
        [field: SerializeField] public bool isKinematic { get; set; }

        [field: SerializeField] public RigidbodyConstraints constraints { get; set; }

        // Turns the transform by the angular velocity, less the frozen axes.
        internal void Spin(float dt)
        {
            Vector3 w = angularVelocity;
            if ((constraints & RigidbodyConstraints.FreezeRotationX) != 0) w.x = 0f;
            if (((int)constraints & 32) != 0) w.y = 0f; // FreezeRotationY
            if ((constraints & RigidbodyConstraints.FreezeRotationZ) != 0) w.z = 0f;
            float speed = w.magnitude;
            if (speed > 1e-6f)
            {
                transform.rotation = Quaternion.AngleAxis(speed * dt * Mathf.Rad2Deg, w / speed) * transform.rotation;
            }
        }
    }
}
