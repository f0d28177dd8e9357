// Stand-in for FishNet's InstanceFinder (Il2CppFishNet): this machine runs the game as server and
// client (a host) or as client only (a guest), as the host sets it.
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("MelonHost")]

namespace Il2CppFishNet
{
    public static class InstanceFinder
    {
        public static bool IsServer { get; internal set; }
        public static bool IsClient { get; internal set; }
    }
}
