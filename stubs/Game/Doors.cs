// Stand-in for the game's doors (Il2CppScheduleOne.Doors, Il2CppScheduleOne.Building.Doors): a
// property's door lets the player through from either side.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Il2CppScheduleOne.Doors
{
    public enum EDoorSide { Interior, Exterior }

    public class DoorController : MonoBehaviour
    {
    }
}

namespace Il2CppScheduleOne.Building.Doors
{
    public class PropertyDoorController : Il2CppScheduleOne.Doors.DoorController
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CanPlayerAccess(Il2CppScheduleOne.Doors.EDoorSide side, ref string reason)
        {
            return true;
        }
    }
}
