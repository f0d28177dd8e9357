// Stand-in for S1API's items, shops and dead drops (S1API.Items, S1API.Shops, S1API.DeadDrops):
// wrappers over the game's registry and shop listings; dead drops are the ones the host's save
// load puts in the world.
using System;
using System.Collections.Generic;
using Il2CppScheduleOne;
using UnityEngine;
using G = Il2CppScheduleOne.ItemFramework;

namespace S1API.Items
{
    public class ItemDefinition
    {
        internal readonly G.ItemDefinition S1;
        internal ItemDefinition(G.ItemDefinition d) { S1 = d; }
        public string ID => S1.ID;
        public string Name => S1.Name;
    }

    public static class ItemManager
    {
        /// <summary>The registered item, wrapped as a product or packaging where it is one.</summary>
        public static ItemDefinition GetItemDefinition(string id)
        {
            var d = Registry.GetItem(id);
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
}

namespace S1API.Shops
{
    /// <summary>A game shop by name, selling what its listings hold.</summary>
    public sealed class Shop
    {
        internal readonly Il2CppScheduleOne.UI.Shop.ShopInterface S1;
        internal Shop(Il2CppScheduleOne.UI.Shop.ShopInterface si) { S1 = si; }
        public string Name => S1.ShopName;
        public bool HasItem(string id) { foreach (var l in S1.Listings) if (l.Item?.ID == id) return true; return false; }
        public string[] GetItemIds() { var ids = new List<string>(); foreach (var l in S1.Listings) if (l.Item != null) ids.Add(l.Item.ID); return ids.ToArray(); }
        public bool AddItem(S1API.Items.ItemDefinition def)
        {
            if (def?.S1 is not G.StorableItemDefinition s || HasItem(s.ID)) return false;
            S1.Listings.Add(new Il2CppScheduleOne.UI.Shop.ShopListing { Item = s });
            return true;
        }
    }

    public static class ShopManager
    {
        public static Shop[] GetAllShops()
        {
            var all = new List<Shop>();
            foreach (var si in UnityEngine.Object.FindObjectsOfType<Il2CppScheduleOne.UI.Shop.ShopInterface>()) all.Add(new Shop(si));
            return all.ToArray();
        }
    }
}

namespace S1API.DeadDrops
{
    public sealed class DeadDropInstance
    {
        public string GUID, Name, Description;
        public S1API.Map.Region Region;
        public Vector3 Position;
    }

    public static class DeadDropManager
    {
        public static readonly List<DeadDropInstance> All = new();
    }
}
