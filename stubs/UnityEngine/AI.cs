// Stand-in for Unity's navigation (UnityEngine.AI): agents keep what is set on them; no path is
// ever computed.
namespace UnityEngine.AI
{
    public class NavMeshAgent : Behaviour
    {
        public float speed { get; set; } = 3.5f;
        public bool isStopped { get; set; }
        public Vector3 destination { get; set; }
        public Vector3 velocity { get; set; }
    }
}
