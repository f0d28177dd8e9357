using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using HarmonyLib;
using MelonLoader;
using MelonLoader.Utils;
using UnityEngine;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.UI.Phone;

namespace DrugPack
{
    /// <summary>
    /// Lab deliveries up to four times bigger. When a lab supplier's dead drop delivery is
    /// requested, the game's global dead drop item limit is raised to 4x its own value; other
    /// suppliers keep the usual limit, and it is put back when the shop screen closes. While a
    /// lab's screen is open, an order needing more stacks than the smallest dead drop holds can't
    /// be confirmed.
    /// </summary>
    internal static class BulkOrders
    {
        /// <summary>
        /// Lab suppliers get Multiplier times the game's own limit; a base limit of 10 becomes 40.
        /// </summary>
        public const int Multiplier = 4;

        /// <summary>
        /// IDs are matched ignoring case. A supplier whose ID isn't listed keeps the base limit.
        /// </summary>
        private static readonly HashSet<string> LabSuppliers = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "ad_celeste", "dl_sage", "ek_ginger", "ls_juniper", "pp_felix",
            "pl_silas", "pr_rolo", "tb_vern", "vl_skye"
        };

        /// <summary>
        /// -1 means "not read yet". Remember fills it only before the first write, so a raised lab
        /// limit can never become the baseline.
        /// </summary>
        private static int _vanilla = -1;     // the game's own DeaddropItemLimit, read once
        private static int _minSlots = -1;    // smallest dead drop storage slot count
        private static bool _labOpen;         // a lab's delivery screen is open right now
        private static Action<string> _log;
        public static string Last = "";

        /// <summary>Hooks the dead drop request, the shop screen's close, its confirm check and its
        /// order total update.</summary>
        public static void Apply(Harmony h, Action<string> log)
        {
            _log = log;
            try
            {
                // The limit is set at the moment a delivery is requested, not once at startup.
                h.Patch(original: AccessTools.Method(typeof(Supplier), "DeaddropRequested"),
                        prefix: new HarmonyMethod(typeof(BulkOrders), nameof(RequestedPrefix)));

                var close = AccessTools.Method(typeof(PhoneShopInterface), "Close");
                if (close != null) h.Patch(close, postfix: new HarmonyMethod(typeof(BulkOrders), nameof(ClosePostfix)));

                // Keep the cart under the drop's slot count: gates the buy button and explains why.
                var canConfirm = AccessTools.Method(typeof(PhoneShopInterface), "CanConfirmOrder");
                if (canConfirm != null) h.Patch(canConfirm, postfix: new HarmonyMethod(typeof(BulkOrders), nameof(CanConfirmPostfix)));

                var update = AccessTools.Method(typeof(PhoneShopInterface), "UpdateOrderTotal");
                if (update != null) h.Patch(update, postfix: new HarmonyMethod(typeof(BulkOrders), nameof(UpdatePostfix)));

                if (log != null) log($"Bulk orders: lab suppliers take {Multiplier}x the usual dead drop item limit.");
            }
            catch (Exception ex) { log?.Invoke("Bulk orders couldn't start: " + ex.Message); }
        }

        public static bool IsLab(Supplier s)
        {
            try { return s != null && s.ID != null && LabSuppliers.Contains(s.ID); } catch { return false; }
        }

        private static void Remember()
        {
            // Math.Max keeps the baseline at least 1. A game limit of 0 gives a baseline of 1, so
            // labs get 4.
            if (_vanilla < 0) _vanilla = Math.Max(1, Supplier.DeaddropItemLimit);
        }

        // Swap the global cap before the request reads it.
        private static void RequestedPrefix(Supplier __instance)
        {
            try
            {
                Remember();
                // This assignment also decides _labOpen, which gates TooBig. Non-lab requests
                // write the baseline back, so a raised cap from an earlier lab never carries over.
                Supplier.DeaddropItemLimit = (_labOpen = IsLab(__instance)) ? _vanilla * Multiplier : _vanilla;
                Last = ((__instance != null ? __instance.ID : null) ?? "?") + " -> " + Supplier.DeaddropItemLimit;
            }
            catch (Exception ex) { _log?.Invoke("Bulk orders: " + ex.Message); }
        }

        // Put the game's default back once a screen closes.
        private static void ClosePostfix()
        {
            try
            {
                _labOpen = false;
                // _vanilla stays -1 until the first request, so a close before any request leaves
                // the game's limit untouched.
                if (_vanilla > 0) Supplier.DeaddropItemLimit = _vanilla;
            }
            catch { }
        }

        // Smallest slot count over all dead drops, cached once found.
        private static int MinSlots()
        {
            // Only a positive result is cached. When no drop with slots is loaded yet, the result
            // is -1 and the search runs again on the next call.
            if (_minSlots > 0) return _minSlots;
            int best = int.MaxValue;
            try
            {
                var drops = DeadDrop.DeadDrops;
                if (drops != null)
                {
                    for (int i = 0; i < drops.Count; i++)
                    {
                        var d = drops[i];
                        if (d == null || d.Storage == null) continue;
                        int n = d.Storage.SlotCount;
                        // Drops reporting zero or fewer slots are skipped, so they can't become
                        // the minimum.
                        if (n > 0 && n < best) best = n;
                    }
                }
            }
            catch { }
            if (best == int.MaxValue) return -1;
            _minSlots = best;
            return best;
        }

        // Stacks the cart takes once each product is split at most StackLimit per stack.
        private static int StacksNeeded(PhoneShopInterface shop)
        {
            int stacks = 0;
            var cart = shop != null ? shop._cart : null;
            if (cart == null) return 0;
            for (int i = 0; i < cart.Count; i++)
            {
                var entry = cart[i];
                if (entry == null || entry.Quantity <= 0) continue;
                int per = 1;
                try { per = Math.Max(1, entry.Listing.Item.StackLimit); } catch { }
                // This rounds up: 45 units with StackLimit 20 need 3 stacks. If the listing can't
                // be read, per stays 1 and each unit counts as a stack.
                stacks += (entry.Quantity + per - 1) / per;
            }
            return stacks;
        }

        private static bool TooBig(PhoneShopInterface shop, out int need, out int slots)
        {
            need = 0;
            slots = -1;
            // Blocking applies only while a lab screen is open. An unknown slot count (-1) never
            // blocks an order.
            if (!_labOpen) return false;
            slots = MinSlots();
            if (slots <= 0) return false;
            need = StacksNeeded(shop);
            return need > slots;
        }

        private static void CanConfirmPostfix(PhoneShopInterface __instance, ref bool __result)
        {
            // This only turns true into false, so it never enables an order the game itself
            // refused.
            try { if (__result && TooBig(__instance, out _, out _)) __result = false; } catch { }
        }

        private static void UpdatePostfix(PhoneShopInterface __instance)
        {
            try
            {
                // This runs after the game's own update, so it overwrites the label and button
                // state only when the cart is too big.
                if (!TooBig(__instance, out int need, out int slots)) return;
                var label = __instance.ItemLimitLabel;
                if (label != null)
                {
                    label.text = $"Too many stacks for one dead drop ({need}/{slots})";
                    label.color = __instance.InvalidAmountColor;
                }
                // The button is disabled here as well, so it agrees with CanConfirmPostfix.
                if (__instance.ConfirmButton != null) __instance.ConfirmButton.interactable = false;
            }
            catch { }
        }

        public static string Info()
        {
            var sb = new StringBuilder();
            try
            {
                sb.Append("DeaddropItemLimit=").Append(Supplier.DeaddropItemLimit)
                  .Append(" vanilla=").Append(_vanilla)
                  .Append(" waitPerItem=").Append(Supplier.DeaddropWaitPerItem)
                  .Append(" maxWait=").Append(Supplier.DeaddropMaxWait)
                  .Append(" last=").Append(Last);
                foreach (var s in UnityEngine.Object.FindObjectsByType<Supplier>(FindObjectsSortMode.None))
                    if (IsLab(s)) sb.Append(" | ").Append(s.ID).Append(" $limit=").Append(s.GetDeadDropLimit().ToString("0"));
                sb.Append(" | min drop slots=").Append(MinSlots());
            }
            catch (Exception ex) { sb.Append(" err ").Append(ex.Message); }
            // The dump is written to Schedule2Dev/bulk.txt in user data. If the write fails, for
            // example because the folder is missing, the text is still returned.
            try { File.WriteAllText(Path.Combine(MelonEnvironment.UserDataDirectory, "Schedule2Dev", "bulk.txt"), sb.ToString()); }
            catch { }
            return sb.ToString();
        }
    }
}
