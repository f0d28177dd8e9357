// Stand-in for the game's map, contracts and special customer groups (Il2CppScheduleOne.Map,
// .Quests, .SpecialCustomers).
using Il2CppScheduleOne.DevUtilities;
using UnityEngine;

namespace Il2CppScheduleOne.Map
{
    public enum EMapRegion { Northtown, Westville, Downtown, Docks, Suburbia, Uptown }

    public class DeliveryLocation : MonoBehaviour
    {
        public Transform CustomerStandPoint;
    }

    public class MapRegionData : Il2CppSystem.Object
    {
        public EMapRegion Region;
        public DeliveryLocation[] RegionDeliveryLocations = new DeliveryLocation[0];
    }

    public class Map : MonoBehaviour
    {
        public MapRegionData[] Regions = new MapRegionData[0];
        public MapRegionData GetRegionData(EMapRegion region) => System.Array.Find(Regions, r => r.Region == region);
    }
}

namespace Il2CppScheduleOne.Quests
{
    public class ProductList : Il2CppSystem.Object
    {
        public string GetCommaSeperatedString() => "";
    }

    public class ContractInfo : Il2CppSystem.Object
    {
        public ProductList Products = new();
    }
}

namespace Il2CppScheduleOne.SpecialCustomers
{
    public class SpecialCustomerData : Il2CppSystem.Object
    {
        public string GroupName;
        public Il2CppSystem.Collections.Generic.List<Product.EDrugType> DrugPreference;
    }

    public sealed class SpecialCustomerManager : NetworkSingleton<SpecialCustomerManager>
    {
        public Il2CppSystem.Collections.Generic.List<SpecialCustomerData> _specialCustomerGroups = new();
    }
}
