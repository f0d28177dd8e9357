/*
 * Extends each station's recipe list in place. For every output product made only from fixed
 * items, it appends a Premium step (quality 3) and a Heavenly step (quality 4), both copied from
 * the best such recipe with more input and time. A recipe that takes street product gets a boosted
 * Refined copy. Step and Refined build new input arrays, and the station's array is replaced only
 * when something was added.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using S1API.Products;

namespace DP_AngelDustLab.DordeTia
{
    /// <summary>
    /// Adds Premium and Heavenly steps for every product a station makes from fixed
    /// items only, and a Refined copy of each recipe that takes street product:
    /// twice the items, a longer time, and a boost flag.
    /// </summary>
    internal static class LabQuality
    {
        /// <summary>
        /// Quality 4 is the top step, and 3 is the Premium step used below.
        /// </summary>
        public const int Heavenly = 4;

        public static void AddHeavenly(LabDef def)
        {
            if (def?.Stations == null) return;
            foreach (var st in def.Stations)
            {
                if (st?.Recipes == null || st.Recipes.Length == 0) continue;
                // The list starts as the original recipes, with new ones appended after them.
                var list = new List<RecipeSpec>(st.Recipes);
                // one climb per output product: each step copies the best
                // recipe for it at a better quality, with more input and time.
                var outs = new System.Collections.Generic.HashSet<string>();
                // Only outputs of fixed-item recipes get a climb; one with any product or type
                // input never qualifies.
                foreach (var r in st.Recipes)
                    if (r != null && r.OutProduct != null && Fixed(r)) outs.Add(r.OutProduct);
                foreach (var prod in outs)
                {
                    RecipeSpec best = null;
                    bool go3 = false, f4 = false;
                    foreach (var r in st.Recipes)
                    {
                        if (r == null || r.OutProduct != prod || !Fixed(r)) continue;
                        // A fixed recipe already at quality 4 or above means the product is
                        // skipped; one at 3 means no Premium step is added.
                        if (r.Quality >= Heavenly) f4 = true;
                        if (r.Quality == 3) go3 = true;
                        if (best == null || r.Quality > best.Quality) best = r;
                    }
                    if (best == null || f4) continue;
                    string pname = def.Product(prod)?.Name ?? best.Name;
                    // Both steps copy best, not each other. From a quality-2 best: Premium takes
                    // 1.5x inputs and 1.25x time, and Heavenly takes 2x inputs and 1.5x time.
                    if (!go3 && best.Quality < 3)
                        list.Add(Step(best, 3, "Premium " + pname, 1.5f, 1.25f));
                    list.Add(Step(best, Heavenly, "Heavenly " + pname, 2f, 1.5f));
                }
                // a recipe that takes street product gets a Refined copy, once
                foreach (var rr in st.Recipes)
                {
                    // Only the original recipes are looped, so the steps added above, which are
                    // fixed anyway, never get a Refined copy.
                    if (rr?.OutProduct == null || rr.Boost != 0) continue;
                    if (!TakesStreetProduct(rr)) continue;
                    // A boosted recipe already named "Refined ..." stops a second copy.
                    if (list.Exists(x => x.Boost > 0 && x.Name == "Refined " + rr.Name)) continue;
                    list.Add(Refined(rr));
                }
                if (list.Count != st.Recipes.Length) st.Recipes = list.ToArray();
            }
        }

        static bool TakesStreetProduct(RecipeSpec r)
        {
            // An input naming a specific Product doesn't count; only AnyOfType or a Type does.
            if (r.Inputs == null) return false;
            foreach (var i in r.Inputs)
                if (i != null && (i.AnyOfType || i.Type != null)) return true;
            return false;
        }

        /// <summary>The recipe again with twice each named item, half as long again,
        /// at the same quality setting and flagged as boosted.</summary>
        static RecipeSpec Refined(RecipeSpec from)
        {
            // Inputs is not null here, because TakesStreetProduct returned false for null.
            var ins = new InputSpec[from.Inputs.Length];
            var names = new List<string>();
            for (int i = 0; i < ins.Length; i++)
            {
                var s = from.Inputs[i];
                bool item = s.Item != null;
                // Item quantities double with a floor of 1, so 0 gives 2 and 3 gives 6. Product
                // and type inputs keep their quantity.
                int q = item ? Math.Max(1, s.Qty) * 2 : s.Qty;
                ins[i] = new InputSpec { Item = s.Item, Product = s.Product,
                    AnyOfType = s.AnyOfType, Type = s.Type, Qty = q, Label = s.Label };
                if (item)
                    names.Add(LabHost.Def?.Item(s.Item)?.Name ?? s.Item);
            }
            var rr = new RecipeSpec();
            rr.Name = "Refined " + from.Name;
            rr.Note = "Like " + from.Name + " but with twice the "
                + (names.Count > 0 ? string.Join(" and ", names) : "care")
                + ": it comes out one quality better than what goes in "
                + "(Premium in, Heavenly out).";
            rr.Quality = from.Quality;
            rr.Boost = 1;
            rr.Minutes = from.Minutes * 1.5f;
            rr.OutProduct = from.OutProduct;
            rr.OutItem = from.OutItem;
            rr.OutQty = from.OutQty;
            rr.Inputs = ins;
            return rr;
        }

        static bool Fixed(RecipeSpec r)
        {
            // A recipe with no inputs counts as fixed.
            if (r.Inputs == null) return true;
            foreach (var i in r.Inputs)
                if (i != null && (i.Product != null || i.AnyOfType || i.Type != null)) return false;
            return true;
        }

        static RecipeSpec Step(RecipeSpec from, int quality, string name, float inputs, float time)
        {
            var ins = new InputSpec[from.Inputs?.Length ?? 0];
            var names = new List<string>();
            for (int i = 0; i < ins.Length; i++)
            {
                var s = from.Inputs[i];
                // Quantity 3 at 1.5x gives 4.5, rounded up to 5, and quantity 0 is treated as 1.
                // The note's names fall back from Label to the item's name, then to the raw id.
                int q = Math.Max(1, (int)Math.Ceiling(Math.Max(1, s.Qty) * inputs));
                ins[i] = new InputSpec { Item = s.Item, Product = s.Product,
                    AnyOfType = s.AnyOfType, Type = s.Type, Qty = q, Label = s.Label };
                string nm = s.Label ?? LabHost.Def?.Item(s.Item)?.Name ?? s.Item;
                names.Add(q + "x " + nm);
            }
            var rr = new RecipeSpec();
            rr.Name = name;
            rr.Note = "The slow, careful batch: " + string.Join(" and ", names) + " make "
                + from.OutQty + " at " + LabInv.QualityName(quality) + " quality.";
            rr.Quality = quality;
            rr.Minutes = from.Minutes * time;
            rr.OutProduct = from.OutProduct;
            rr.OutItem = from.OutItem;
            rr.OutQty = from.OutQty;
            rr.Inputs = ins;
            return rr;
        }
    }
}
