// Stand-in for the game's items (Il2CppScheduleOne.ItemFramework, Il2CppScheduleOne.Registry):
// definitions registered by id, instances with a quantity, slots holding an instance.
using System.Collections.Generic;
using Il2CppScheduleOne.DevUtilities;
using UnityEngine;

namespace Il2CppScheduleOne
{
    public sealed class Registry : Singleton<Registry>
    {
        static readonly Dictionary<string, ItemFramework.ItemDefinition> Items = new(System.StringComparer.OrdinalIgnoreCase);

        /// <summary>Registers a definition under its id (the game fills the registry at start).</summary>
        public static void AddToRegistry(ItemFramework.ItemDefinition def) { if (def?.ID != null) Items[def.ID] = def; }
        public static ItemFramework.ItemDefinition GetItem(string id) => id != null && Items.TryGetValue(id, out var d) ? d : null;
        public static T GetItem<T>(string id) where T : ItemFramework.ItemDefinition => GetItem(id) as T;
        public static bool ItemExists(string id) => GetItem(id) != null;
        public Il2CppSystem.Collections.Generic.List<ItemFramework.ItemDefinition> GetAllItems() => new(Items.Values);
    }
}

namespace Il2CppScheduleOne.ItemFramework
{
    public enum EQuality { Trash, Poor, Standard, Premium, Heavenly }

    public class ItemDefinition : ScriptableObject
    {
        public string ID;
        public string Name;
        public string Description;
        public Sprite Icon;
        public int StackLimit = 10;
        public virtual ItemInstance GetDefaultInstance(int quantity = 1) => new ItemInstance(this, quantity);
    }

    public class StorableItemDefinition : ItemDefinition
    {
        public float BasePurchasePrice;
        public bool RequiresLevelToPurchase;
        public Levelling.FullRank RequiredRank;
    }

    public class ItemInstance : Il2CppSystem.Object
    {
        public ItemDefinition Definition;
        public int Quantity;
        public ItemInstance(ItemDefinition definition, int quantity) { Definition = definition; Quantity = quantity; }
        public string ID => Definition?.ID;
        public string Name => Definition?.Name;
        public virtual ItemInstance GetCopy(int overrideQuantity = -1) => new ItemInstance(Definition, overrideQuantity < 0 ? Quantity : overrideQuantity);
    }

    public class QualityItemInstance : ItemInstance
    {
        public EQuality Quality;
        public QualityItemInstance(ItemDefinition definition, int quantity, EQuality quality) : base(definition, quantity) { Quality = quality; }
    }

    public class ItemSlot : Il2CppSystem.Object
    {
        public ItemInstance ItemInstance { get; private set; }
        public int Quantity => ItemInstance?.Quantity ?? 0;
        public void SetStoredItem(ItemInstance item, bool _internal = false) { ItemInstance = item; }
        public void ClearStoredInstance(bool _internal = false) { ItemInstance = null; }
        public void ChangeQuantity(int change, bool _internal = false)
        {
            if (ItemInstance == null) return;
            ItemInstance.Quantity += change;
            if (ItemInstance.Quantity <= 0) ItemInstance = null;
        }
    }
}
