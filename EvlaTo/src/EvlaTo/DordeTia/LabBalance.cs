using System;
using EvlaTo.ZenroLix;
using UnityEngine;

namespace EvlaTo.DordeTia
{
    // Recipe times paced to value: a recipe takes at least as long as its net value
    // (output less inputs, never under a quarter of the output) takes to earn at
    // ValuePerHour an in-game hour, in whole five-minute steps. Times are only raised.
    static class LabBalance
    {
        public const float ValuePerHour = 160f;

        static bool _done;

        /// <summary>
        /// Used for AnyOfType inputs; types not named here count as 50.
        /// </summary>
        static float BaseValue(S1API.Products.DrugType t) =>
            t == S1API.Products.DrugType.Marijuana ? 38f : t == S1API.Products.DrugType.Methamphetamine ? 70f
            : t == S1API.Products.DrugType.Cocaine ? 150f : 50f;

        // Runs once, for the first lab definition it is given.
        public static void Apply(LabDef def)
        {
            // Only the first non-null definition is applied; later calls change nothing.
            if (_done || def == null) return;
            _done = true;
            int changed = 0;
            foreach (var st in def.Stations)
            {
                if (st?.Recipes == null) continue;
                foreach (var r in st.Recipes)
                {
                    if (r == null) continue;
                    // Output value: the product's or item's price times the quantity.
                    float value = 0f;
                    if (r.OutProduct != null) value = (def.Product(r.OutProduct)?.Price ?? 0f) * r.OutQty;
                    else if (r.OutItem != null) value = (def.Item(r.OutItem)?.Price ?? 0f) * r.OutQty;
                    // A recipe whose output has no value keeps its time.
                    if (value <= 0f) continue;
                    float cost = 0f;
                    foreach (var i in r.Inputs)
                    {
                        if (i == null) continue;
                        // A Qty below 1 counts as 1.
                        int n = Math.Max(1, i.Qty);
                        if (i.Item != null)
                            cost += (def.Item(i.Item)?.Price ?? 0f) * n; // item price
                        else if (i.Product != null)
                            cost += (def.Product(i.Product)?.Price ?? 0f) * n; // product price
                        else if (i.AnyOfType)
                            cost += BaseValue(i.Type ?? def.InputType) * n; // base value of the drug type
                    }
                    // Net value, at least a quarter of the output; rounded up to whole
                    // 5-minute steps.
                    float net = Math.Max(value * 0.25f, value - cost);
                    // 100 / 160 * 60 = 37.5 minutes, 7.5 steps rounded up to 8, so 40 minutes.
                    float want = Mathf.Ceil(net / ValuePerHour * 60f / 5f) * 5f;
                    // Only raised, never lowered.
                    if (want > r.Minutes) { r.Minutes = want; ++changed; }
                }
            }
            if (changed > 0)
                Kit.Log?.Msg(def.Title + ": " + changed + " recipe time(s) set to the Drug Pack pace (about $" + ValuePerHour + " of value an in-game hour).");
        }
    }
}
