/*
 * Rewrites each station's recipe array in place by appending generated recipes. Fixed finds
 * products made only from items, and for each one the highest-quality such recipe is copied by
 * Step with scaled inputs and time. A second pass over the station's starting recipes uses
 * TakesStreetProduct to pick recipes that get a boosted copy from Refined.
 */
using System;
using System.Collections.Generic;

namespace DP_PillPress.DordeTia
{
    // For each product a station makes from fixed ingredients, adds Premium and Heavenly variants that need more of the
    // inputs and take longer. Recipes without a boost that take a street product get a Refined variant.
    internal static class LabQuality
    {
        /// <summary>
        /// Quality 4 is Heavenly. Premium is the literal 3 used below.
        /// </summary>
        public const int Heavenly = 4;
        public static void AddHeavenly(LabDef def)
        {
            if (def?.Stations == null) return;
            foreach (var st in def.Stations)
            {
                if (st?.Recipes == null || st.Recipes.Length == 0) continue;
                var all = new List<RecipeSpec>(st.Recipes);
                var done = new HashSet<string>();
                // The set keeps one entry per output product that has at least one fixed recipe.
                foreach (var r in st.Recipes) if (r != null && r.OutProduct != null && Fixed(r)) done.Add(r.OutProduct);
                foreach (var id in done)
                {
                    RecipeSpec best = null; bool existing = false, heavenly = false;
                    foreach (var r in st.Recipes)
                    {
                        if (r?.OutProduct != id || !Fixed(r)) continue;
                        if (r.Quality >= Heavenly) heavenly = true;
                        if (r.Quality == 3) existing = true;  // there already is a Premium recipe
                        // On equal quality the first recipe found is kept.
                        if (best == null || r.Quality > best.Quality) best = r;  // keep strictly better
                    }
                    // A product that already has a Heavenly recipe gets nothing new.
                    if (best == null || heavenly) continue;
                    string name = def.Product(id)?.Name ?? best.Name;
                    // With best at quality 2 and an input of 3, Premium needs ceil(3 × 1.5) = 5
                    // and Heavenly needs 6. They take 1.25 and 1.5 times the minutes. If a Premium
                    // recipe already exists, Heavenly is scaled from that recipe.
                    if (!existing && best.Quality < 3) all.Add(Step(best, 3, "Premium " + name, 1.5f, 1.25f));
                    all.Add(Step(best, Heavenly, "Heavenly " + name, 2f, 1.5f));
                }
                // Only the station's starting recipes are checked, so generated ones never get a
                // Refined copy. The name check stops a duplicate when a boosted "Refined X"
                // already exists.
                foreach (var r in st.Recipes)
                    if (r?.OutProduct != null && r.Boost == 0 && TakesStreetProduct(r) && !all.Exists(x => x.Boost > 0 && x.Name == "Refined " + r.Name))
                        all.Add(Refined(r));
                // The array is replaced only when something was added.
                if (all.Count != st.Recipes.Length) st.Recipes = all.ToArray();
            }
        }
        private static bool TakesStreetProduct(RecipeSpec r)
        {
            if (r.Inputs == null) return false;
            foreach (var i in r.Inputs) if (i != null && (i.AnyOfType || i.Type != null)) return true;
            return false;
        }
        // Our own items at twice the amount, one and a half times the time; their names go into the note.
        private static RecipeSpec Refined(RecipeSpec from)
        {
            // Inputs are non-null here, because this is only called for recipes where
            // TakesStreetProduct is true.
            var inputs = new InputSpec[from.Inputs.Length];
            List<string> special = new List<string>();
            for (int i = 0; i < inputs.Length; i++)
            {
                var t = from.Inputs[i];
                bool ours = t.Item != null;
                // Item inputs double with a minimum of 1, so 0 becomes 2 and 3 becomes 6. Product
                // and drug-type inputs keep their quantity.
                int qty = ours ? Math.Max(1, t.Qty) * 2 : t.Qty;
                inputs[i] = new InputSpec { Item = t.Item, Product = t.Product, AnyOfType = t.AnyOfType, Type = t.Type, Qty = qty, Label = t.Label };
                if (ours) special.Add(LabHost.Def?.Item(t.Item)?.Name ?? t.Item);
            }
            return new RecipeSpec
            {
                Name = "Refined " + from.Name,
                Note = "Like " + from.Name + " but with twice the " + (special.Count > 0 ? string.Join(" and ", special) : "care") + ": it comes out one quality better than what goes in (Premium in, Heavenly out).",
                Quality = from.Quality, Boost = 1, Minutes = from.Minutes * 1.5f,
                OutProduct = from.OutProduct, OutItem = from.OutItem, OutQty = from.OutQty, Inputs = inputs,
            };
        }
        // True when no input is a product or a drug type.
        private static bool Fixed(RecipeSpec r)
        {
            // A recipe with no inputs counts as fixed.
            if (r.Inputs == null) return true;
            foreach (var i in r.Inputs)
                if (i != null && (i.Product != null || i.AnyOfType || i.Type != null)) return false;
            return true;
        }
        // inputs times the factor (rounded up), base result, the given name and note.
        private static RecipeSpec Step(RecipeSpec from, int quality, string name, float inputs, float time)
        {
            var src = from.Inputs ?? Array.Empty<InputSpec>();
            var ins = new InputSpec[src.Length];
            var parts = new List<string>();
            for (int i = 0; i < src.Length; i++)
            {
                var t = src[i];
                // A quantity of 0 counts as 1, so at a factor of 1.5 it becomes ceil(1.5) = 2.
                int q = Math.Max(1, (int)Math.Ceiling(Math.Max(1, t.Qty) * inputs));
                ins[i] = new InputSpec { Item = t.Item, Product = t.Product, AnyOfType = t.AnyOfType, Type = t.Type, Qty = q, Label = t.Label };
                // The note uses the input's label first, then the lab item's name, then the raw
                // item id.
                string n = t.Label ?? (LabHost.Def?.Item(t.Item)?.Name) ?? t.Item;
                parts.Add(q + "x " + n);
            }
            return new RecipeSpec
            {
                Name = name, Note = "The slow, careful batch: " + string.Join(" and ", parts) + " make " + from.OutQty + " at " + LabInv.QualityName(quality) + " quality.",
                Quality = quality, Minutes = from.Minutes * time,
                OutProduct = from.OutProduct, OutItem = from.OutItem, OutQty = from.OutQty, Inputs = ins,
            };
        }
    }
}
