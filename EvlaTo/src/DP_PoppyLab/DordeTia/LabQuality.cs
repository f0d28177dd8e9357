/*
 * Expands each station's recipe list in place. For each output made only from fixed items,
 * AddHeavenly takes the highest-quality fixed recipe. Unless a quality-4 recipe already exists, it
 * adds a quality-3 step when none exists and the best is below 3, plus a quality-4 step, both
 * built by Step. Recipes that take a street product and have no boost also get a Refined copy with
 * doubled lab items, 1.5× the time and Boost 1. A station's array is replaced only when something
 * was added.
 */
using System.Collections.Generic;
using DP_PoppyLab.ZenroLix;

namespace DP_PoppyLab.DordeTia
{
    /// <summary>
    /// Extra recipe stages for every station: the same fixed ingredients,
    /// more of them and cooked longer, come out at a higher grade (a
    /// Premium step where none exists, and a Heavenly one). Recipes that
    /// take a street product also get a refined variant.
    /// </summary>
    internal static class LabQuality
    {
        /// <summary>
        /// Quality 4 is Heavenly here; 3 is the Premium level checked against below.
        /// </summary>
        public const int Heavenly = 4;

        public static void AddHeavenly(LabDef def)
        {
            if (def?.Stations == null) return;
            foreach (var st in def.Stations)
            {
                if (st?.Recipes == null || st.Recipes.Length == 0) continue;
                // Starts as a copy of the existing recipes, so new stages are appended after the
                // originals.
                var made = new List<RecipeSpec>(st.Recipes);
                var outs = new HashSet<string>();
                foreach (var r in st.Recipes) if (r != null && r.OutProduct != null && Fixed(r)) outs.Add(r.OutProduct);
                foreach (var outProduct in outs)
                {
                    RecipeSpec best = null; bool hasPrem = false; bool hasHeaven = false;
                    foreach (var r in st.Recipes)
                    {
                        if (r?.OutProduct != outProduct || !Fixed(r)) continue;
                        if (r.Quality >= Heavenly) hasHeaven = true;
                        if (r.Quality == 3) hasPrem = true;
                        // On ties, the first recipe found at the highest quality is kept.
                        if (best == null || r.Quality > best.Quality) best = r;
                    }
                    if (best == null || hasHeaven) continue;
                    // The product's display name is preferred; the best recipe's own name is used
                    // when the product is not found.
                    var name = def.Product(outProduct)?.Name ?? best.Name;
                    // A best recipe at quality 2 with no quality-3 recipe gets a Premium step with
                    // 1.5× inputs and 1.25× time; a best already at 3 only gets the Heavenly step.
                    if (!hasPrem && best.Quality < 3)
                        made.Add(Step(best, 3, "Premium " + name, inputs: 1.5f, time: 1.25f));
                    made.Add(Step(best, Heavenly, "Heavenly " + name, inputs: 2f, time: 1.5f));
                }
                // Recipes that take a street product get a slower refined
                // variant with twice the lab items, named "Refined ...".
                foreach (var r in st.Recipes)
                {
                    // Recipes with a nonzero Boost are skipped, so Refined recipes are never
                    // refined again.
                    if (r?.OutProduct == null || r.Boost != 0 || !TakesStreetProduct(r)) continue;
                    // An existing boosted recipe with the same "Refined" name prevents a
                    // duplicate.
                    if (made.Exists(x => x.Boost > 0 && x.Name == "Refined " + r.Name)) continue;
                    made.Add(Refined(r));
                }
                if (made.Count != st.Recipes.Length) st.Recipes = made.ToArray();
            }
        }

        // Whether any input is a product of a given type.
        private static bool TakesStreetProduct(RecipeSpec r)
        {
            if (r.Inputs == null) return false;
            foreach (var i in r.Inputs)
                if (i != null && (i.AnyOfType || i.Type != null)) return true;
            return false;
        }

        /// <summary>
        /// Copies the recipe with the same output and quality, Boost 1 and 1.5× the minutes (20
        /// becomes 30). The note names the lab items joined by "and", or says "care" when there are
        /// none.
        /// </summary>
        private static RecipeSpec Refined(RecipeSpec from)
        {
            var ins = new InputSpec[from.Inputs.Length];
            var labs = new List<string>();
            for (int i = 0; i < ins.Length; i++)
            {
                var o = from.Inputs[i];
                // Only inputs with Item set count as lab items and are doubled, with a minimum of
                // 2 (Qty 0 or 1 gives 2, Qty 3 gives 6); product inputs keep their quantity.
                bool lab = o.Item != null;
                int qty = lab ? System.Math.Max(1, o.Qty) * 2 : o.Qty;
                ins[i] = new InputSpec { Item = o.Item, Product = o.Product, AnyOfType = o.AnyOfType, Type = o.Type, Qty = qty, Label = o.Label };
                if (lab) labs.Add(LabHost.Def?.Item(o.Item)?.Name ?? o.Item);
            }
            return new RecipeSpec
            {
                Name = "Refined " + from.Name,
                Note = "Like " + from.Name + " but with twice the " + (labs.Count > 0 ? string.Join(" and ", labs) : "care") +
                    ": it comes out one quality better than what goes in (Premium in, Heavenly out).",
                Quality = from.Quality, Boost = 1, Minutes = from.Minutes * 1.5f,
                OutProduct = from.OutProduct, OutItem = from.OutItem, OutQty = from.OutQty,
                Inputs = ins
            };
        }

        // Only recipes made of fixed items (no product inputs).
        private static bool Fixed(RecipeSpec r)
        {
            // A recipe with no inputs counts as fixed.
            if (r.Inputs == null) return true;
            foreach (var i in r.Inputs)
                if (i != null && (i.Product != null || i.AnyOfType || i.Type != null)) return false;
            return true;
        }

        // The same fixed items, each quantity scaled up and rounded up, a
        // little longer, at the better quality.
        private static RecipeSpec Step(RecipeSpec from, int quality, string name, float inputs, float time)
        {
            var inp = from.Inputs ?? new InputSpec[0];
            var ins = new InputSpec[inp.Length];
            var labs = new List<string>();
            for (int i = 0; i < ins.Length; i++)
            {
                var o = inp[i];
                // Each quantity is treated as at least 1, then scaled and rounded up: Qty 3 at 1.5
                // gives ceil(4.5) = 5 and at 2 gives 6, while Qty 0 at 1.5 gives ceil(1.5) = 2.
                int qty = System.Math.Max(1, (int)System.Math.Ceiling(System.Math.Max(1, o.Qty) * inputs));
                ins[i] = new InputSpec { Item = o.Item, Product = o.Product, AnyOfType = o.AnyOfType, Type = o.Type, Qty = qty, Label = o.Label };
                // The note's label prefers the input's Label, then the lab item's name, then the
                // raw Item id.
                string lab = o.Label ?? LabHost.Def?.Item(o.Item)?.Name ?? o.Item;
                labs.Add(qty + "x " + lab);
            }
            return new RecipeSpec
            {
                Name = name,
                Note = "The slow, careful batch: " + string.Join(" and ", labs) + " make " + from.OutQty + " at " + LabInv.QualityName(quality) + " quality.",
                Quality = quality, Minutes = from.Minutes * time,
                OutProduct = from.OutProduct, OutItem = from.OutItem, OutQty = from.OutQty,
                Inputs = ins
            };
        }
    }
}
