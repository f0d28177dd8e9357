// Stand-in for the game's properties (Il2CppScheduleOne.Property): a place with its code, name and
// price, the items built and the workers in it. OwnedProperties lists the places the player owns.
using UnityEngine;

namespace Il2CppScheduleOne.Property
{
    public class Property : MonoBehaviour
    {
        public static Il2CppSystem.Collections.Generic.List<Property> OwnedProperties = new();

        public string PropertyName;
        public string PropertyCode;
        public float Price;
        public bool OwnedByDefault;
        public Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.EntityFramework.BuildableItem> BuildableItems = new();
        public Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.Employees.Employee> Employees = new();
    }

    public class Business : Property
    {
    }

    public sealed class SewerOffice : Property
    {
    }
}
