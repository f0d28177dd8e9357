/*
 * Keeps items whose ID begins with "htf_house_" out of shops by putting a Harmony prefix on
 * Shop.AddItem. All other items go on to the original method.
 */
using HarmonyLib;
using System;
using S1API.Shops;

namespace HouseBuilder
{
    internal static class FybKit
    {
        internal static void Patch(Harmony h)
        {
            try
            {
                var target = AccessTools.Method(typeof(Shop), nameof(Shop.AddItem), null, null);
                // If AddItem can't be found, no patch is made. Any exception while patching is
                // only logged, so shops keep the kit.
                if (target != null)
                    h.Patch(
                        target,
                        prefix: new HarmonyMethod(typeof(FybKit), nameof(AddItemPre)));
            }
            catch (Exception e)
            {
                HouseCore.Log?.Warning("Couldn't keep Fortify's house kit out of the shops: " + e.Message);
            }
        }

        private static bool AddItemPre(S1API.Items.ItemDefinition item, ref bool __result)
        {
            try
            {
                string id = item?.ID;
                if (id != null && id.StartsWith("htf_house_", StringComparison.Ordinal))
                {
                    // leave the house kit off the shop's list
                    __result = false;
                    // Returning false skips the original AddItem, and __result tells the caller
                    // that the add failed.
                    return false;
                }
            }
            catch { }
            return true;
        }
    }
}
