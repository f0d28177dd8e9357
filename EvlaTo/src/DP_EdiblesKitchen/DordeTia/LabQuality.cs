/*
 * Appends quality variants to each station's Recipes array in place, keeping the original recipes
 * in their order. Fixed and TakesStreetProduct sort recipes into the two cases. Step and Refined
 * build copies with scaled inputs and time. The array is replaced only when something was added.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using DP_EdiblesKitchen.ZenroLix;


namespace DP_EdiblesKitchen.DordeTia
{
    // Better-quality variants of each station's recipes: for a product made from fixed inputs,
    // a Premium step (more inputs and time) when the station has none yet, then a Heavenly one;
    // for a recipe that takes a street product, a Refined version one quality up.
    static class LabQuality
    {
        /// <summary>
        /// Recipes at or above this Quality count as already having the Heavenly step.
        /// </summary>
        public const int Heavenly = 4;

        public static void AddHeavenly(LabDef def)
        {
            // A null def or a null station list changes nothing.
            if (def?.Stations == null) return;
            foreach (var st in def.Stations)
            {
                if (st?.Recipes == null || st.Recipes.Length == 0) continue;
                var all = new System.Collections.Generic.List<RecipeSpec>(st.Recipes);
                var keys = new System.Collections.Generic.HashSet<string>();
                // One entry per output product that has at least one fixed-input recipe; the set
                // removes duplicates.
                foreach (var r in st.Recipes) if (r?.OutProduct != null && Fixed(r)) keys.Add(r.OutProduct);
                foreach (var key in keys)
                {
                    // best is the highest-quality fixed recipe for the product, and on a tie the
                    // first one stays. Both new steps are copies of best, not of each other.
                    RecipeSpec best = null; bool haveP = false, haveH = false;
                    foreach (var r in st.Recipes)
                        if (r?.OutProduct == key && Fixed(r))
                        {
                            if (r.Quality >= Heavenly) haveH = true;
                            if (r.Quality == (int)global::S1API.Products.Quality.Premium) haveP = true;
                            if (best == null || r.Quality > best.Quality) best = r;
                        }
                    // A product that already has a Heavenly recipe gets no new steps.
                    if (best == null || haveH) continue;
                    var pname = def.Product(key)?.Name ?? best.Name;
                    // Premium only if the station's recipes don't already have one
                    if (!haveP && best.Quality < 3) all.Add(Step(best, (int)global::S1API.Products.Quality.Premium, "Premium " + pname, inputs: 1.5f, time: 1.25f));
                    // The Heavenly step doubles the inputs and takes 1.5× the time.
                    all.Add(Step(best, Heavenly, "Heavenly " + pname, inputs: 2f, time: 1.5f));
                }
                // Each recipe that takes a street product also gets a Refined version: twice the
                // own-item inputs and 150% the time, one quality better than what goes in.
                foreach (var r in st.Recipes)
                    if (r?.OutProduct != null && r.Boost == 0 && TakesStreetProduct(r)
                        && !all.Exists(x => x.Boost > 0 && x.Name == "Refined " + r.Name)) all.Add(Refined(r));
                // Compared by count, so the array is swapped only if a variant was appended.
                if (all.Count != st.Recipes.Length) st.Recipes = all.ToArray();
            }
        }

        static bool TakesStreetProduct(RecipeSpec r)
        {
            if (r.Inputs == null) return false;
            foreach (var i in r.Inputs)
                if (i != null && (i.AnyOfType || i.Type.HasValue)) return true;
            return false;
        }

        /// <summary>
        /// Only inputs with Item set are doubled, with Qty 0 treated as 1; product inputs keep
        /// their Qty. Quality is copied unchanged, and Boost=1 marks the recipe. Inputs is non-null
        /// here because TakesStreetProduct returned true.
        /// </summary>
        static RecipeSpec Refined(RecipeSpec from)
        {
            var ins = new InputSpec[from.Inputs.Length];
            var bits = new List<string>();
            for (int k = 0; k < ins.Length; k++)
            {
                var f = from.Inputs[k];
                bool mine = f.Item != null;
                // Example: Qty 3 becomes 6, and Qty 0 becomes 2.
                int qty = mine ? Math.Max(1, f.Qty) * 2 : f.Qty;
                ins[k] = new InputSpec { Item = f.Item, Product = f.Product, AnyOfType = f.AnyOfType, Type = f.Type, Qty = qty, Label = f.Label };
                if (mine) bits.Add(LabHost.Def?.Item(f.Item)?.Name ?? f.Item);
            }
            return new RecipeSpec
            {
                Name = "Refined " + from.Name,
                Note = "Like " + from.Name + " but with twice the " + (bits.Count > 0 ? string.Join(" and ", bits) : "care")
                     + ": it comes out one quality better than what goes in (Premium in, Heavenly out).",
                Quality = from.Quality,
                Boost = 1,
                Minutes = from.Minutes * 1.5f,
                OutProduct = from.OutProduct, OutItem = from.OutItem, OutQty = from.OutQty,
                Inputs = ins,
            };
        }

        // Only recipes whose inputs are all named items (no product, no product family) count.
        static bool Fixed(RecipeSpec r)
        {
            // A recipe with no inputs counts as fixed.
            if (r.Inputs == null) return true;
            foreach (var i in r.Inputs)
                if (i != null && (i.Product != null || i.AnyOfType || i.Type.HasValue)) return false;
            return true;
        }

        static RecipeSpec Step(RecipeSpec from, int quality, string name, float inputs, float time)
        {
            var ins = new InputSpec[from.Inputs?.Length ?? 0];
            var parts = new List<string>();
            for (int k = 0; k < ins.Length; k++)
            {
                var f = from.Inputs[k];
                // Rounds up and never goes below 1. Example: Qty 3 × 1.5 = 4.5 becomes 5, and Qty
                // 0 is read as 1, so 1.5 becomes 2.
                int qty = Math.Max(1, (int)Math.Ceiling(Math.Max(1, f.Qty) * inputs));
                ins[k] = new InputSpec { Item = f.Item, Product = f.Product, AnyOfType = f.AnyOfType, Type = f.Type, Qty = qty, Label = f.Label };
                // The note names each input by its label first, then by its item's name, then by
                // the raw item ID.
                string what = f.Label ?? LabHost.Def?.Item(f.Item)?.Name ?? f.Item;
                parts.Add(qty + "x " + what);
            }
            return new RecipeSpec
            {
                Name = name,
                Note = "The slow, careful batch: " + string.Join(" and ", parts) + " make " + from.OutQty + " at " + LabInv.QualityName(quality) + " quality.",
                Quality = quality,
                Minutes = from.Minutes * time,
                OutProduct = from.OutProduct, OutItem = from.OutItem, OutQty = from.OutQty,
                Inputs = ins,
            };
        }
    }
}
