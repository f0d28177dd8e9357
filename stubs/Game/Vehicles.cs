// Stand-in for the game's vehicles (Il2CppScheduleOne.Vehicles): a car keeps whether someone sits
// in it and is moved where it is set; nothing drives by itself. The world made by the host's save
// load has none.
using UnityEngine;

namespace Il2CppScheduleOne.Vehicles
{
    public class LandVehicle : MonoBehaviour
    {
        public bool IsOccupied { get; set; }
        public void SetTransform(Vector3 position, Quaternion rotation) => transform.SetPositionAndRotation(position, rotation);
    }
}
