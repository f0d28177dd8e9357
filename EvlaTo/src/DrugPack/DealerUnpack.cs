using System;
using System.Reflection;
using Il2CppScheduleOne;
using Il2CppScheduleOne.Core.Items.Framework;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Product.Packaging;
using MelonLoader;
using UnityEngine;
using HarmonyLib;

namespace DrugPack
{
    /// <summary>
    /// Before a dealer takes product out of his inventory or counts what he can sell, any product
    /// in his slots wearing packaging other than the vanilla baggie, jar or brick (and not a
    /// "wsb_" packaging) is switched to the vanilla packaging of the same quantity - 20 a brick,
    /// 5 a jar, 1 a baggie. Other quantities are left alone.
    /// </summary>
    internal static class DealerUnpack
    {
        private const string Flag = "EldeLio.DealerUnpack";

        public static void Patch()
        {
            try
            {
                // The flag is process-wide, so calling Patch again never adds a second prefix.
                if (AppDomain.CurrentDomain.GetData(Flag) != null) return;
                // The flag is set before patching, so a start that throws isn't retried.
                AppDomain.CurrentDomain.SetData(Flag, "on");
                var h = new HarmonyLib.Harmony(Flag);
                // Before is private, so it needs the NonPublic lookup. The string must match the
                // method name.
                var pre = new HarmonyMethod(typeof(DealerUnpack).GetMethod("Before", BindingFlags.Static | BindingFlags.NonPublic));
                foreach (var name in new[] { "RemoveAndReturnProductFromInventory", "GetOrderableProductQuantity" })
                {
                    var m = AccessTools.DeclaredMethod(typeof(Dealer), name);
                    if (m != null) h.Patch(m, prefix: pre);
                }
            }
            catch (Exception ex)
            {
                MelonLogger.Warning("[Drug Pack] Dealer box fix couldn't start: " + ex.Message);
            }
        }

        private static string Vanilla(int qty)
        {
            switch (qty)
            {
                // Only these exact quantities map to a vanilla packaging. For example, a 10-unit
                // custom box gets null and is left alone.
                case 20: return "brick";
                case 5: return "jar";
                case 1: return "baggie";
                default: return null;
            }
        }

        private static void Before(Dealer __instance)
        {
            try
            {
                var slots = __instance != null ? __instance.ItemSlots : null;
                if (slots == null) return;
                for (int i = 0; i < slots.Count; i++)
                {
                    var slot = slots[i];
                    var pi = slot?.ItemInstance?.TryCast<ProductItemInstance>();
                    var pkg = pi?.AppliedPackaging;
                    if (pkg == null) continue;
                    var id = pkg.ID;
                    // The three vanilla IDs are compared exactly. The "wsb_" prefix is compared
                    // ignoring case.
                    if (id == "baggie" || id == "jar" || id == "brick" || id.StartsWith("wsb_", StringComparison.OrdinalIgnoreCase)) continue;
                    var target = Vanilla(pkg.Quantity);
                    if (target == null) continue;
                    var asset = Registry.GetItem<PackagingDefinition>(target);
                    // This skips re-applying packaging that is already in place, so the slot isn't
                    // replicated for no change.
                    if (asset == null || asset == pkg) continue;
                    pi.SetPackaging(asset);
                    // Replication follows each swap, so only changed slots are replicated.
                    slot.ReplicateStoredInstance();
                }
            }
            catch { }
        }
    }
}
