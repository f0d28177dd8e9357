// Stand-in for S1API's items (S1API.Items, .Items.Storable): a definition wraps the game's item
// definition (a product or packaging as its own wrapper), ItemManager finds one by id, and
// ItemCreator's builders make a new storable item in the game's item registry and hand back its
// wrapper; the item's category and equippable are taken without being kept, as nothing reads them.
using Il2CppScheduleOne.ItemFramework;
using UnityEngine;

namespace S1API.Items
{
    public enum ItemCategory { Furniture }

    /// <summary>An item; the Angel Dust Lab only names it in a using alias.</summary>
    public class Item { }

    public class ItemDefinition
    {
        internal readonly Il2CppScheduleOne.ItemFramework.ItemDefinition S1ItemDefinition;
        internal ItemDefinition(Il2CppScheduleOne.ItemFramework.ItemDefinition definition) { S1ItemDefinition = definition; }
        public string ID => S1ItemDefinition.ID;
    }

    public static class ItemManager
    {
        /// <summary>The registered item, wrapped as a product or packaging where it is one.</summary>
        public static ItemDefinition GetItemDefinition(string id)
        {
            var d = Il2CppScheduleOne.Registry.GetItem(id);
            return d switch
            {
                null => null,
                Il2CppScheduleOne.Product.ProductDefinition p => new S1API.Products.ProductDefinition(p),
                Il2CppScheduleOne.Product.Packaging.PackagingDefinition k => new S1API.Products.PackagingDefinition(k),
                _ => new ItemDefinition(d),
            };
        }

        public static ItemDefinition GetDefinition(string id) => GetItemDefinition(id);
    }

    /// <summary>What an item does in the player's hand; nothing reads its settings here.</summary>
    public sealed class Equippable
    {
    }

    public sealed class EquippableBuilder
    {
        public EquippableBuilder CreateBasicEquippable(string name) => this;
        public EquippableBuilder WithInteraction(bool canInteract, bool canPickUp) => this;
        public Equippable Build() => new();
    }
}

namespace S1API.Items.Storable
{
    public sealed class StorableItemDefinition : ItemDefinition
    {
        internal StorableItemDefinition(Il2CppScheduleOne.ItemFramework.StorableItemDefinition definition) : base(definition) { }
    }

    public sealed class StorableItemDefinitionBuilder
    {
        readonly Il2CppScheduleOne.ItemFramework.StorableItemDefinition _def = ScriptableObject.CreateInstance<Il2CppScheduleOne.ItemFramework.StorableItemDefinition>();

        public StorableItemDefinitionBuilder WithBasicInfo(string id, string name, string description, ItemCategory category)
        {
            _def.ID = id; _def.Name = name; _def.Description = description;
            return this;
        }
        public StorableItemDefinitionBuilder WithPricing(float basePurchasePrice, float resellMultiplier)
        {
            _def.BasePurchasePrice = basePurchasePrice;
            return this;
        }
        public StorableItemDefinitionBuilder WithStackLimit(int limit) { _def.StackLimit = limit; return this; }
        public StorableItemDefinitionBuilder WithIcon(Sprite icon) { _def.Icon = icon; return this; }
        public StorableItemDefinitionBuilder WithEquippable(Equippable equippable) => this;

        /// <summary>The item, in the game's registry since the builder made it, as its wrapper.</summary>
        public StorableItemDefinition Build() => new(_def);
    }

    public static class ItemCreator
    {
        public static StorableItemDefinitionBuilder CreateBuilder() => new();
        public static EquippableBuilder CreateEquippableBuilder() => new();
    }
}
