// Stand-in for Unity's navigation (UnityEngine.AI): agents and obstacles keep what is set on them;
// no path is ever computed.
namespace UnityEngine.AI
{
    public enum NavMeshObstacleShape { Capsule, Box }

    public class NavMeshObstacle : Behaviour
    {
        public NavMeshObstacleShape shape { get; set; }
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        public bool carving { get; set; }
    }

    public class NavMeshAgent : Behaviour
    {
        public Vector3 velocity { get; set; }
    }
}
