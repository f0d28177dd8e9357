// Stand-in for FishNet's InstanceFinder (Il2CppFishNet): whether this game runs the server and a
// client. A single-player game is both once a save has loaded (the game stand-in sets it).
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("Assembly-CSharp")]
[assembly: InternalsVisibleTo("MelonHost")]

namespace Il2CppFishNet
{
    public static class InstanceFinder
    {
        public static bool IsServer { get; internal set; }
        public static bool IsClient { get; internal set; }
    }
}
