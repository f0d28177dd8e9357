// Stand-in for the game's vehicles (Il2CppScheduleOne.Vehicles): a car is an object of its own; none
// is parked in the loaded world.
using UnityEngine;

namespace Il2CppScheduleOne.Vehicles
{
    public class LandVehicle : MonoBehaviour
    {
    }
}
