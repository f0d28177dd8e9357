// Stand-in for the local player's parts (Il2CppScheduleOne.PlayerScripts).
using Il2CppScheduleOne.DevUtilities;

namespace Il2CppScheduleOne.PlayerScripts
{
    /// <summary>The local player's camera rig.</summary>
    public class PlayerCamera : PlayerSingleton<PlayerCamera>
    {
    }
}
