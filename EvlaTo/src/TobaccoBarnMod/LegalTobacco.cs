/*
 * Adds a Harmony postfix to the body search's check for items of interest. When that check says
 * true, the postfix rescans the player's hotbar and turns the result to false if the hotbar holds
 * this mod's tobacco and nothing else that would be flagged. The original verdict stands whenever
 * the scan meets an item it cannot clear, or when the scan throws.
 */
using System;
using EvlaTo.ZenroLix;
using EvlaTo.DordeTia;
using HarmonyLib;
using Il2CppScheduleOne.Core.Items.Framework;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.NPCs.Behaviour;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Product;
using Il2CppInterop.Runtime;

namespace TobaccoBarnMod
{
    /// <summary>A body search (police pat-down) that finds nothing but tobacco finds nothing at all.</summary>
    internal static class LegalTobacco
    {
        /// <summary>
        /// Limits the legal-tobacco message to the first override for the life of the process.
        /// </summary>
        private static bool _logged;

        public static void Patch(HarmonyLib.Harmony h)
        {
            try
            {
                // If the target method cannot be found or patching throws, a warning is logged and
                // body searches behave as if unpatched.
                h.Patch(
                    AccessTools.Method(typeof(BodySearchBehaviour), "DoesPlayerContainItemsOfInterest"),
                    postfix: new HarmonyMethod(typeof(LegalTobacco), "Postfix"));
            }
            catch (Exception e)
            {
                Kit.Log?.Warning("Tobacco Barn: legal tobacco at body searches (" + e.Message + ").");
            }
        }

        static void Postfix(BodySearchBehaviour __instance, ref bool __result)
        {
            // A false result already means nothing was found, so there is nothing to clear.
            if (!__result) return;
            try
            {
                var hot = PlayerSingleton<PlayerInventory>.Instance?.hotbarSlots;
                if (hot == null) return;
                bool sawTobacco = false;
                for (int i = 0; i < hot.Count; i++)
                {
                    var inst = hot[i]?.ItemInstance;
                    if (inst == null) continue;
                    var pii = inst.TryCast<ProductItemInstance>();
                    if (pii != null)
                    {
                        if (LabHost.Def != null && LabHost.Def.IsOurs(pii.ID)) { sawTobacco = true; continue; }
                        var pkg = pii.AppliedPackaging;
                        // Packaging whose stealth exceeds the searcher's limit hides the product,
                        // so it neither counts as tobacco nor blocks the override; any other
                        // product keeps the original true.
                        if (pkg != null && pkg.StealthLevel > __instance.MaxStealthLevel) continue;
                        return;
                    }
                    var def = inst.Definition;
                    if (def != null && def.legalStatus != ELegalStatus.Legal) return;
                }
                // Example: one own product plus a legal non-product item gives false, while only
                // legal non-products and no tobacco leaves true.
                if (sawTobacco)
                {
                    __result = false;
                    if (!_logged)
                    {
                        _logged = true;
                        Kit.Log?.Msg("Tobacco Barn: a body search found only tobacco, which is legal.");
                    }
                }
            }
            catch { }
        }
    }
}
