// Stand-in for UnityEngine.AI (NavMesh, NavMeshHit, NavMeshAgent): the road is walkable everywhere, and an
// agent walks straight to its destination (moved by Physics.Simulate once a frame).
namespace UnityEngine.AI
{
    public struct NavMeshHit
    {
        public Vector3 position { get; set; }

        public bool hit { get; set; }
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;

        // Every point is on the mesh, so the nearest mesh point is the point itself.
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = new NavMeshHit();
            if (maxDistance <= 0f)
            {
                return false;
            }
            hit.position = sourcePosition;
            hit.hit = true;
            return true;
        }
    }

    public class NavMeshAgent : Behaviour
    {
        private Vector3 _destination;
        private bool _hasPath;

        [field: SerializeField] public float speed { get; set; } = 3.5f;
        [field: SerializeField] public bool updateRotation { get; set; } = true;

        // A stopped agent keeps its path but does not move.
        public bool isStopped { get; set; }

        public bool isOnNavMesh => enabled && gameObject.activeInHierarchy;

        public bool hasPath => _hasPath && isOnNavMesh;

        // Paths are straight lines, found at once.
        public bool pathPending => false;

        public float remainingDistance => hasPath ? Vector3.Distance(transform.position, _destination) : 0f;

        public bool SetDestination(Vector3 target)
        {
            if (!isOnNavMesh)
            {
                return false;
            }
            _destination = target;
            _hasPath = true;
            return true;
        }

        // As in Unity, a disabled agent drops its path.
        private void OnDisable()
        {
            _hasPath = false;
        }

        // One step toward the destination at the agent's speed; arriving ends the path.
        internal void Walk(float dt)
        {
            if (!hasPath || isStopped)
            {
                return;
            }
            Vector3 position = transform.position;
            Vector3 toGo = _destination - position;
            float distance = toGo.magnitude;
            float step = speed * dt;
            if (distance <= step)
            {
                transform.position = _destination;
                _hasPath = false;
            }
            else
            {
                transform.position = position + toGo * (step / distance);
            }
            Vector3 flat = new Vector3(toGo.x, 0f, toGo.z);
            if (updateRotation && flat.sqrMagnitude > 1e-8f)
            {
                transform.rotation = Quaternion.LookRotation(flat);
            }
        }
    }
}
