// Stand-in for the game's player (Il2CppScheduleOne.PlayerScripts): the local player and its
// movement, which keeps the forced-sprint flag and moves the player on a teleport.
using Il2CppScheduleOne.DevUtilities;
using UnityEngine;

namespace Il2CppScheduleOne.PlayerScripts
{
    public sealed class Player : MonoBehaviour
    {
        public static Player Local { get; internal set; }
    }

    /// <summary>The local player's camera rig.</summary>
    public sealed class PlayerCamera : PlayerSingleton<PlayerCamera>
    {
    }

    public sealed class PlayerMovement : PlayerSingleton<PlayerMovement>
    {
        public bool ForceSprint;
        public void Teleport(Vector3 position, bool keepVelocity) { transform.position = position; }
    }
}
