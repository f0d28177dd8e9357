// Stand-in for the game's vehicles (Il2CppScheduleOne.Vehicles): a car is an object of its own; it
// keeps whether someone sits in it and is moved where it is set; nothing drives by itself. None is
// parked in the loaded world.
using UnityEngine;

namespace Il2CppScheduleOne.Vehicles
{
    public class LandVehicle : MonoBehaviour
    {
        public bool IsOccupied { get; set; }
        public void SetTransform(Vector3 position, Quaternion rotation) => transform.SetPositionAndRotation(position, rotation);
    }
}
