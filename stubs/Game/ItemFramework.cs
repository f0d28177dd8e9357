// Stand-in for the game's items (Il2CppScheduleOne.ItemFramework) and its item registry
// (Il2CppScheduleOne.Registry): definitions keep their settings, an instance its id and quantity,
// and a slot the instance stored in it. The registry finds the definitions that were created; its
// instance is made by the game's boot.
using System.Linq;
using UnityEngine;

namespace Il2CppScheduleOne.ItemFramework
{
    public enum EQuality { Trash, Poor, Standard, Premium, Heavenly }
    public enum ELegalStatus { Legal, Illegal }

    public class ItemDefinition : ScriptableObject
    {
        public string ID;
        public string Name;
        public string Description;
        public Sprite Icon;
        public int StackLimit = 10;
        public ELegalStatus legalStatus;
        public ItemDefinition() { Registry.Items.Add(this); }
        public virtual ItemInstance GetDefaultInstance(int quantity = 1) => new ItemInstance { Definition = this, ID = ID, Quantity = quantity };
    }

    public class StorableItemDefinition : ItemDefinition
    {
        public float BasePurchasePrice;
        public bool RequiresLevelToPurchase;
        public Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.UI.Shop.ShopListing.CategoryInstance> ShopCategories = new();
        public Il2CppScheduleOne.Storage.StoredItem StoredItem;
        public Il2CppScheduleOne.Levelling.FullRank RequiredRank;
    }

    public class ItemInstance : Il2CppSystem.Object
    {
        public ItemDefinition Definition;
        public string ID;
        public int Quantity = 1;
        public ItemInstance() { }
        public ItemInstance(ItemDefinition definition, int quantity) { Definition = definition; ID = definition?.ID; Quantity = quantity; }
        public string Name => Definition?.Name;
        public int StackLimit => Definition != null ? Definition.StackLimit : 10;
        public virtual ItemInstance GetCopy(int overrideQuantity = -1) =>
            new ItemInstance { Definition = Definition, ID = ID, Quantity = overrideQuantity >= 0 ? overrideQuantity : Quantity };
        public virtual bool CanStackWith(ItemInstance other, bool checkQuantities = true) =>
            other != null && other.ID == ID && (!checkQuantities || Quantity + other.Quantity <= StackLimit);
    }

    public class QualityItemInstance : ItemInstance
    {
        public EQuality Quality;
        public QualityItemInstance(ItemDefinition definition, int quantity, EQuality quality) : base(definition, quantity) { Quality = quality; }
        public override bool CanStackWith(ItemInstance other, bool checkQuantities = true) =>
            base.CanStackWith(other, checkQuantities) && other is QualityItemInstance q && q.Quality == Quality;
    }

    public class ItemSlot : Il2CppSystem.Object
    {
        public ItemInstance ItemInstance { get; private set; }
        public bool IsLocked { get; set; }
        public bool IsAddLocked { get; set; }
        public int Quantity => ItemInstance != null ? ItemInstance.Quantity : 0;

        /// <summary>How many of the item fit here: the stack's room, or a whole stack when empty.</summary>
        public int GetCapacityForItem(ItemInstance item, bool checkQuantities = false)
        {
            if (item == null) return 0;
            if (ItemInstance == null) return item.StackLimit;
            return ItemInstance.CanStackWith(item, false) ? System.Math.Max(0, ItemInstance.StackLimit - ItemInstance.Quantity) : 0;
        }

        public void SetStoredItem(ItemInstance instance, bool _internal = false) => ItemInstance = instance;
        public void ClearStoredInstance(bool _internal = false) => ItemInstance = null;
        /// <summary>Sends the slot's item to the other players; no one else plays here.</summary>
        public void ReplicateStoredInstance() { }
        public void ChangeQuantity(int change, bool _internal = false)
        {
            if (ItemInstance == null) return;
            ItemInstance.Quantity += change;
            if (ItemInstance.Quantity <= 0) ItemInstance = null;
        }
    }
}

namespace Il2CppScheduleOne
{
    public sealed class Registry : DevUtilities.Singleton<Registry>
    {
        internal static readonly System.Collections.Generic.List<ItemFramework.ItemDefinition> Items = new();
        public static bool ItemExists(string id) => GetItem(id) != null;
        public static ItemFramework.ItemDefinition GetItem(string id) => GetItem<ItemFramework.ItemDefinition>(id);
        public static T GetItem<T>(string id) where T : ItemFramework.ItemDefinition =>
            Items.OfType<T>().LastOrDefault(d => d != null && string.Equals(d.ID, id, System.StringComparison.OrdinalIgnoreCase));
        public void AddToRegistry(ItemFramework.ItemDefinition def) { if (!Items.Contains(def)) Items.Add(def); }
        public Il2CppSystem.Collections.Generic.List<ItemFramework.ItemDefinition> GetAllItems() => new(Items);
    }
}
