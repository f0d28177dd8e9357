// Stand-in for S1API's shops (S1API.Shops): a shop wraps one of the game's shops, found by its name
// among the shops the loaded world has; adding an item lists it there at the item's own price
// unless a price is given. Shop icons are drawn by the game's UI, which draws nothing here.
using System.Linq;
using Il2CppScheduleOne.UI.Shop;

namespace S1API.Shops
{
    public sealed class Shop
    {
        internal readonly ShopInterface S1Shop;
        internal Shop(ShopInterface shop) { S1Shop = shop; }
        public string Name => S1Shop.ShopName;

        public bool HasItem(string itemId) =>
            S1Shop.Listings.Any(l => l.Item != null && string.Equals(l.Item.ID, itemId, System.StringComparison.OrdinalIgnoreCase));

        public string[] GetItemIds() => S1Shop.Listings.Where(l => l.Item != null).Select(l => l.Item.ID).ToArray();

        public bool AddItem(Items.ItemDefinition item, float? price = null)
        {
            if (item?.S1ItemDefinition is not Il2CppScheduleOne.ItemFramework.StorableItemDefinition def || HasItem(def.ID)) return false;
            S1Shop.Listings.Add(new ShopListing { Item = def, OverridePrice = price.HasValue, OverriddenPrice = price ?? 0f });
            return true;
        }
    }

    public static class ShopManager
    {
        public static Shop GetShopByName(string name)
        {
            var s = ShopInterface.AllShops.FirstOrDefault(x => x != null && x.ShopName == name);
            return s == null ? null : new Shop(s);
        }

        public static Shop[] GetAllShops() => ShopInterface.AllShops.Where(x => x != null).Select(x => new Shop(x)).ToArray();

        public static void RefreshItemIcon(string itemId) { }
    }
}
