/*
 * Two console helpers that report a status string instead of throwing. One adds three of a tobacco
 * product to the inventory. The other uses up one of the equipped item directly, consuming it as a
 * product where possible.
 */
using System;
using Il2CppScheduleOne.Core.Items.Framework;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Effects;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Product.Packaging;
using S1API.Effects;
using S1API.Entities;
using Il2CppInterop.Runtime;
using S1API.Internal.Utils;
using S1API.Products;
namespace TobaccoBarnMod
{
    // Dev console accessors for smoke testing.
    public static class SmokeDev
    {
        // Give 3 Classic Reds so there is tobacco to smoke.
        public static string Give()
        {
            try
            {
                var def = Il2CppScheduleOne.Registry.GetItem("eldelio.tobaccobarn:products/classic-reds");
                // An unregistered ID reports "no item"; a missing inventory throws and is reported
                // through the catch.
                if (def == null) return "no item";
                var pi = Il2CppScheduleOne.DevUtilities.PlayerSingleton<Il2CppScheduleOne.PlayerScripts.PlayerInventory>.Instance;
                pi.AddItemToInventory(def.GetDefaultInstance(3));
                return "gave 3 Classic Reds";
            }
            catch (System.Exception e) { return "give failed: " + e.Message; }
        }

        // Smoke the equipped tobacco once: consume the product so the effects apply,
        // then take one away if consuming didn't.
        public static string Now()
        {
            try
            {
                var pi = Il2CppScheduleOne.DevUtilities.PlayerSingleton<Il2CppScheduleOne.PlayerScripts.PlayerInventory>.Instance;
                var inst = pi?.equippedSlot?.ItemInstance;
                if (inst == null) return "nothing in hand";
                int q0 = inst.Quantity;
                var pii = inst.TryCast<Il2CppScheduleOne.Product.ProductItemInstance>();
                // Stays empty unless consuming throws; the error text is then appended to the
                // result rather than aborting.
                string consumed = "";
                try { if (pii != null) Il2CppScheduleOne.PlayerScripts.Player.Local.ConsumeProduct(pii); }
                catch (System.Exception e) { consumed = " (consume: " + e.Message + ")"; }
                // Ensures the quantity drops by at least one without taking extra. Example: 3
                // before and 3 after consuming gives 2, while 3 before and 2 after stays 2.
                if (inst.Quantity >= q0) inst.ChangeQuantity(-1);
                // A non-product still loses one and is labelled "not a product".
                return inst.ID + " " + q0 + " -> " + inst.Quantity + (pii == null ? " not a product" : "") + consumed;
            }
            catch (System.Exception e) { return "smoke failed: " + e.Message; }
        }
    }
}
