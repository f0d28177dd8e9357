// Stand-in for the game's world objects the mods look for: storage (Il2CppScheduleOne.Storage),
// rain and the weather's enclosures (.Weather), instanced scenery (.Instancing), rustling foliage,
// points of interest and the map's regions (.Map), contracts (.Quests) and special customer groups
// (.SpecialCustomers). They keep what is set on them (setting the weather or switching instancing
// changes nothing here, where nothing is drawn); the world made by the host's save load has none
// of them but the weather's manager, and the game's boot gives the baggie and the painkiller their
// stored models.
using Il2CppScheduleOne.DevUtilities;
using UnityEngine;

namespace Il2CppScheduleOne.Storage
{
    /// <summary>The model of an item stored on a rack, with the tiles its footprint covers.</summary>
    public class StoredItem : MonoBehaviour
    {
        public Il2CppSystem.Collections.Generic.List<Il2CppSystem.Object> _coordinateFootprintTilePairs = new();
    }

    public class StorageEntity : MonoBehaviour
    {
        public string StorageEntityName = "Storage";
        public Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.ItemFramework.ItemSlot> ItemSlots = new();
        public int SlotCount => ItemSlots.Count;

        /// <summary>How many of the item fit across the slots.</summary>
        public int HowManyCanFit(Il2CppScheduleOne.ItemFramework.ItemInstance item)
        {
            int n = 0;
            foreach (var s in ItemSlots) n += s.GetCapacityForItem(item);
            return n;
        }

        public bool CanItemFit(Il2CppScheduleOne.ItemFramework.ItemInstance item, int quantity = 1) => HowManyCanFit(item) >= quantity;

        /// <summary>Stacks the item into the slots, topping up stacks before filling empty slots.</summary>
        public void InsertItem(Il2CppScheduleOne.ItemFramework.ItemInstance item, bool network = true)
        {
            int left = item.Quantity;
            foreach (var empty in new[] { false, true })
                foreach (var s in ItemSlots)
                {
                    if (left <= 0 || (s.ItemInstance == null) != empty) continue;
                    int n = System.Math.Min(left, s.GetCapacityForItem(item));
                    if (n <= 0) continue;
                    if (s.ItemInstance == null) s.SetStoredItem(item.GetCopy(n)); else s.ChangeQuantity(n);
                    left -= n;
                }
        }
    }
}

namespace Il2CppScheduleOne.Weather
{
    public class RainController : MonoBehaviour
    {
    }

    /// <summary>One sheltered box: its centre and size in its object's frame.</summary>
    public class BasicEnclosure : MonoBehaviour
    {
        public Vector3 _center, _size;
        public float _frontRadius, _backRadius;
        public bool _isBlendZone;
        public LayerMask _collisionLayers;
        public GameObject _openingObj;

        public bool WithinEnclosure(Vector3 position)
        {
            var l = transform.InverseTransformPoint(position) - _center;
            return Mathf.Abs(l.x) <= _size.x * 0.5f && Mathf.Abs(l.y) <= _size.y * 0.5f && Mathf.Abs(l.z) <= _size.z * 0.5f;
        }

        /// <summary>How open to the weather a point is: 0 inside, 1 outside.</summary>
        public float GetExposure(Vector3 position) => WithinEnclosure(position) ? 0f : 1f;
    }

    /// <summary>A set of sheltered boxes the weather stays out of.</summary>
    public class WeatherEnclosure : MonoBehaviour
    {
        public Il2CppSystem.Collections.Generic.List<BasicEnclosure> _enclosures = new();
        public float _stereoPanLimit, _blendChangeSpeed;

        public bool WithinEnclosure(Vector3 position, Vector3 direction, out float blend, out BasicEnclosure enclosure)
        {
            enclosure = null;
            foreach (var e in _enclosures)
                if (e != null && e.WithinEnclosure(position)) { enclosure = e; break; }
            blend = enclosure != null ? 1f : 0f;
            return enclosure != null;
        }
    }

    /// <summary>The scene's weather: the enclosures registered with it, and the weather set by name.</summary>
    public class EnvironmentManager : MonoBehaviour
    {
        readonly System.Collections.Generic.List<WeatherEnclosure> _registered = new();
        public Il2CppSystem.Collections.Generic.List<ScriptableObject> _weatherProfiles = new();
        public Il2CppSystem.Collections.Generic.List<ScriptableObject> _weatherSequences = new();

        public void RegisterWeatherEnclosure(WeatherEnclosure enclosure) { if (!_registered.Contains(enclosure)) _registered.Add(enclosure); }
        public void SetWeather(string id) { }
        public bool IsPositionUnderCover(Vector3 position) =>
            _registered.Exists(e => e != null && e.isActiveAndEnabled && e.WithinEnclosure(position, Vector3.up, out _, out _));
        public float GetHeightFromPosition(Vector3 position) => position.y;
    }
}

namespace Il2CppScheduleOne.Instancing
{
    /// <summary>One instanced set: its id, count, and the texture holding each instance's position.</summary>
    public class InstanceObjectData : Il2CppSystem.Object
    {
        public string Id;
        public int InstanceCount;
        public Texture2D PositionData;
        public Vector3 PositionOffset;
    }

    public class InstancingManager : Il2CppScheduleOne.DevUtilities.Singleton<InstancingManager>
    {
        public Il2CppSystem.Collections.Generic.List<InstanceObjectData> BackedInstanceObjects = new();
        public void DisableInstancing() { }
        public void EnableInstancing() { }
    }
}

namespace Il2CppScheduleOne.Map
{
    /// <summary>Foliage that rustles as the player passes; nothing is heard.</summary>
    public class FoliageRustleSound : MonoBehaviour
    {
    }

    /// <summary>A point of interest on the map.</summary>
    public class POI : MonoBehaviour
    {
    }

    /// <summary>The map's regions; a character keeps the one it lives in.</summary>
    public enum EMapRegion { Northtown, Westville, Downtown, Docks, Suburbia, Uptown }

    public class MapRegionData : Il2CppSystem.Object
    {
        public EMapRegion Region;
        public Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Economy.DeliveryLocation> RegionDeliveryLocations = new(0);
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
        public class Entry : Il2CppSystem.Object
        {
            public string ProductID;
            public int Quantity;
        }

        public Il2CppSystem.Collections.Generic.List<Entry> entries = new();

        public string GetCommaSeperatedString()
        {
            var parts = new System.Collections.Generic.List<string>();
            foreach (var e in entries) parts.Add(e.Quantity + "x " + (Registry.GetItem(e.ProductID)?.Name ?? e.ProductID));
            return string.Join(", ", parts);
        }
    }

    public class ContractInfo : Il2CppSystem.Object
    {
        public ProductList Products = new();
    }

    /// <summary>A deal the player has taken on: what the customer is paid for on handover.</summary>
    public class Contract : Il2CppSystem.Object
    {
        public float Payment;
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
