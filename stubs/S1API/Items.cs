// Stand-in for S1API's items (S1API.Items, .Items.Storable): a definition wraps the game's item
// definition (a product or packaging as its own wrapper), ItemManager finds one by id, and
// ItemCreator's builders make a new storable item in the game's item registry and hand back its
// wrapper. An equippable made by its builder keeps its name and what the player may do with it.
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

    public sealed class Equippable
    {
        public string Name { get; internal set; }
        public bool CanInteract { get; internal set; }
        public bool CanPickUp { get; internal set; }
    }

    public sealed class EquippableBuilder
    {
        readonly Equippable _made = new();
        public EquippableBuilder CreateBasicEquippable(string name) { _made.Name = name; return this; }
        public EquippableBuilder WithInteraction(bool canInteract, bool canPickUp) { _made.CanInteract = canInteract; _made.CanPickUp = canPickUp; return this; }
        public Equippable Build() => _made;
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
        ItemCategory _category;
        Equippable _equippable;

        public StorableItemDefinitionBuilder WithBasicInfo(string id, string name, string description, ItemCategory category)
        {
            _def.ID = id; _def.Name = name; _def.Description = description; _category = category;
            return this;
        }
        public StorableItemDefinitionBuilder WithPricing(float basePurchasePrice, float resellMultiplier)
        {
            _def.BasePurchasePrice = basePurchasePrice; _def.ResellMultiplier = resellMultiplier;
            return this;
        }
        public StorableItemDefinitionBuilder WithStackLimit(int limit) { _def.StackLimit = limit; return this; }
        public StorableItemDefinitionBuilder WithIcon(Sprite icon) { _def.Icon = icon; return this; }
        public StorableItemDefinitionBuilder WithEquippable(Equippable equippable) { _equippable = equippable; return this; }

        /// <summary>The item, in the game's registry since the builder made it, as its wrapper.</summary>
        public StorableItemDefinition Build() => new(_def);
    }

    public static class ItemCreator
    {
        public static StorableItemDefinitionBuilder CreateBuilder() => new();
        public static EquippableBuilder CreateEquippableBuilder() => new();
    }
}
