/*
 * Keeps a fixed table of the game's dead drops with lookups by name or GUID, and defines the plain
 * data classes that describe a lab: its recipe inputs, its items, and the LabDef that holds its
 * products, items, stations and customers. Names are matched loosely through Key, which strips
 * case, spaces and punctuation. GUIDs are compared ignoring case. FirstFree walks the table in its
 * listed order. Each LabDef lookup returns the first case-insensitive match, or null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using S1API.Map;
using S1API.Products;
using UnityEngine;

namespace DP_PreRollShop.DordeTia
{
    // The game's dead drops: a name for each, and its GUID.
    internal static class DeadDrops
    {
        /// <summary>
        /// Order matters: FirstFree walks this array, so "the next drop" is the next entry here,
        /// and the last entry wraps round to the first.
        /// </summary>
        private static readonly (string Name, string Id)[] All = new[]
        {
            ("BehindSupermarket", "fe1782b0-64e5-4ae6-a3f9-56af509af104"),
            ("BehindMotelOffice", "d66b3fd6-7b7f-4e98-b000-6d5a197f7437"),
            ("SkatePark", "eda8c6a4-07be-4d8f-97f4-ddd6dfca19df"),
            ("BehindGasMart", "64d10032-64a9-4cd9-8750-8048d71c5029"),
            ("UnderWestBridge", "0fd91cf3-ac6a-41ce-968f-1f356f996a83"),
            ("BehindCasino", "f5614c42-2c74-42d5-bee2-025e84718792"),
            ("TacoTicklersExteriorWall", "79200bb6-7d39-44d9-ab22-c63f136d8cdf"),
            ("TownHallFountain", "d28c727e-5175-4989-8c33-2a36c159c817"),
            ("PawnShopWestWall", "fde97bca-d21a-476c-bf03-b00768a45030"),
            ("BehindSlopShop", "58ec86b5-647e-456d-9266-4cd77413e9c3"),
            ("Gazebo", "94eef741-d688-4380-ac64-cf190e812b10"),
            ("BehindRandysBaitAndTackle", "baf08ceb-a0e7-4e4a-baa8-6b4cc992cb15"),
            ("BehindBank", "e5399b56-22a5-4a2c-a254-cc81e3ab2f75"),
            ("BehindCrimsonCanary", "51e8f8ec-adcb-4800-8020-55cc24f9ba40"),
            ("BehindThompsonConstruction", "766389cd-b2e3-44ec-84fe-9c59eccfcdd7"),
            ("CentralCanal", "4ac50ff1-ad3c-415b-aa77-c80249dfa473"),
            ("NorthArcadeWall", "dd3d22f1-da56-4673-9203-640eeaf915fc"),
            ("BrownApartmentBlock", "b77ed1a0-c729-41d5-b8a2-81b480ca971f"),
            ("BehindMedicalPractice", "683fa5b9-c55d-4b3f-8026-6f29857d09d1"),
            ("BehindLaundromat", "555e565d-2f65-4882-9edb-7167168b2e00"),
            ("BehindAutoShop", "aaea12a7-ee38-47ba-aeb8-fb0d45a03957"),
            ("GreyDocksBuilding", "eff8fff2-0f89-4936-aef5-c4d383ea4f50"),
            ("BehindGroceryStore", "5aeef10c-955d-4fdb-9061-38f4ad7a6289"),
            ("BehindFireStation", "86835825-f5f8-454d-9c74-c31e257f9cc2"),
            ("BehindTopTattoo", "3ed706ba-458d-44b5-95cd-d65e4a699043"),
        };

        /// <summary>
        /// All drop names joined with ", " in table order.
        /// </summary>
        public static string Names => string.Join(", ", All.Select(d => d.Name));

        /// <summary>
        /// Keeps only letters and digits, lower-cased. For example, "Behind Gas-Mart" and
        /// "behindgasmart" both give "behindgasmart". Null is treated as an empty string.
        /// </summary>
        private static string Key(string s) =>
            new string((s ?? "").Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();

        // The next drop after the given one (by GUID) that isn't taken, wrapping round; null if none is free.
        public static string FirstFree(IEnumerable<string> taken, string after)
        {
            // A null taken counts as nothing taken. The set ignores case, so a GUID given in upper
            // case still counts as taken.
            var used = new HashSet<string>(taken ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            // start is -1 when after is null or isn't in the table. Math.Max then treats it as 0,
            // so the search begins at the second entry and checks the first entry last.
            int start = Array.FindIndex(All, d => string.Equals(d.Id, after, StringComparison.OrdinalIgnoreCase));
            for (int i = 1; i <= All.Length; i++)
            {
                // Traced with the 25 entries: if after is the last GUID (index 24), i=1 gives
                // index 0, and i=25 comes back to index 24.
                var d = All[(Math.Max(start, 0) + i) % All.Length];
                // The after drop itself is skipped even when it isn't in taken. The loop therefore
                // visits every other drop once and never hands back the one it started from.
                if (!used.Contains(d.Id) && !string.Equals(d.Id, after, StringComparison.OrdinalIgnoreCase))
                    return d.Id;
            }
            // Every drop other than after is taken.
            return null;
        }

        // The GUID for a drop given by name (ignoring case, spaces and punctuation) or by its GUID.
        public static string Guid(string name)
        {
            // Both the input and each table name go through Key, so "behind supermarket" finds
            // "BehindSupermarket".
            var key = Key(name);
            foreach (var d in All)
            {
                // The first entry that matches wins, either by normalised name or by GUID. For the
                // GUID check the input is trimmed, not normalised.
                if (Key(d.Name) == key || string.Equals(d.Id, (name ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
                    return d.Id;
            }
            // Neither a name nor a GUID matched.
            return null;
        }

        /// <summary>
        /// Gives the given GUID back when it isn't in the table, and "" for null, so the result is
        /// always printable.
        /// </summary>
        public static string NameOf(string guid)
        {
            foreach (var d in All)
                if (string.Equals(d.Id, guid, StringComparison.OrdinalIgnoreCase)) return d.Name;
            return guid ?? "";
        }
    }

    /// <summary>
    /// One recipe input. LabBalance.Apply prices it from Item first, then Product, then AnyOfType,
    /// with a null Type falling back to the lab's InputType. A Qty below 1 is priced as 1.
    /// </summary>
    internal sealed class InputSpec
    {
        public string Item;
        public string Product;
        public bool AnyOfType;
        public DrugType? Type;
        public string Label;
        public int Qty = 1;
    }

    /// <summary>
    /// A lab item. Its Price is what LabBalance.Apply uses for item outputs and item inputs.
    /// </summary>
    internal sealed class ItemDef
    {
        public string Id;
        public string Name;
        public string Description;
        public string Model;
        public float Price;
        public Color? Tint;
        public Vector3? IconTilt;
        public int Stack = 20;
        public Color Color = Color.gray;
        public float Scale = 1f;
        public int IconCopies = 1;
    }

    /// <summary>
    /// A lab's full definition. LabBalance.Apply reads its stations and prices. LabCustomerNpc
    /// builds its customers from Customers, indexed by each NPC's Index, and places them in Region.
    /// </summary>
    internal sealed class LabDef
    {
        public string Title;
        public string Folder;
        public string Prefix;
        public string Ns;
        public string Short;
        public string KindName;
        public DrugType Compat;
        public DrugType InputType;
        public string Template;
        public PackSpec Pack;
        public PersonSpec Supplier;
        public string SupplierIntro;
        public string SupplierHint;
        public string StashDrop;
        public string OldStashDrop;
        public string StashText;
        public int DevRow;
        public Action<ProductSpec, GameObject> Decorate;

        /// <summary>
        /// The array fields start empty rather than null, so the lookups and LabBalance can loop
        /// over them without a null check.
        /// </summary>
        public Color Accent = new Color(0.2f, 0.75f, 0.8f);
        public string InputName = "weed";
        public Region Region = Region.Westville;
        public ProductSpec[] Products = Array.Empty<ProductSpec>();
        public ItemDef[] Items = Array.Empty<ItemDef>();
        public StationSpec[] Stations = Array.Empty<StationSpec>();
        public PersonSpec[] Customers = Array.Empty<PersonSpec>();
        public float PriceMultiplier = 1f;
        public KeyCode DevKey = KeyCode.Comma;

        /// <summary>
        /// Matches on Key, ignoring case. Returns null when nothing matches, which LabBalance
        /// prices as 0.
        /// </summary>
        public ProductSpec Product(string key)
        {
            foreach (var p in Products)
                if (string.Equals(p.Key, key, StringComparison.OrdinalIgnoreCase)) return p;
            return null;
        }

        public ItemDef Item(string id)
        {
            foreach (var i in Items)
                if (string.Equals(i.Id, id, StringComparison.OrdinalIgnoreCase)) return i;
            return null;
        }

        public StationSpec Station(string id)
        {
            foreach (var s in Stations)
                if (string.Equals(s.Id, id, StringComparison.OrdinalIgnoreCase)) return s;
            return null;
        }

        /// <summary>
        /// Matches on the product's Id, not its Key as Product() does. Null or empty never matches.
        /// </summary>
        public bool IsOurs(string productId)
        {
            if (string.IsNullOrEmpty(productId)) return false;
            foreach (var p in Products)
                if (string.Equals(p.Id, productId, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }
    }
}
