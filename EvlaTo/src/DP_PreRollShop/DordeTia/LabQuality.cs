using System.Collections.Generic;
using System.Linq;

namespace DP_PreRollShop.DordeTia
{
    // The quality extension, run on the lab data before the build: products whose fixed-input recipes
    // don't reach Heavenly (quality 4) get slower step recipes up to it, and recipes that take a street
    // product get a Refined twin.
    internal static class LabQuality
    {
        // The value the game's own Quality.Heavenly definition has (ItemFramework values).
        public const int Heavenly = 4;

        // For every product made by fixed-input recipes with no Heavenly recipe yet: a Premium step first
        // when the best recipe stops below Premium, then a Heavenly step. Then the Refined twins.
        public static void AddHeavenly(LabDef def)
        {
            // With no data or no stations, nothing changes.
            if (def?.Stations == null) return;
            foreach (StationSpec station in def.Stations)
            {
                if (station?.Recipes == null || station.Recipes.Length == 0) continue;
                // A working copy: the loops below read only the original array, so recipes added
                // in this call are never stepped or twinned themselves.
                List<RecipeSpec> recipes = new List<RecipeSpec>(station.Recipes);
                // Only recipes without product inputs count.
                var steps = new HashSet<string>();
                // A set, so a product with several fixed recipes gets its steps only once.
                foreach (RecipeSpec r in station.Recipes)
                    if (r != null && r.OutProduct != null && Fixed(r)) steps.Add(r.OutProduct);
                foreach (string stepItem in steps)
                {
                    RecipeSpec best = null;
                    bool hasPremium = false, hasHeavenly = false;
                    foreach (RecipeSpec r in station.Recipes)
                    {
                        if (r?.OutProduct != stepItem || !Fixed(r)) continue;
                        if (r.Quality >= LabQuality.Heavenly) hasHeavenly = true;
                        if (r.Quality == 3) hasPremium = true;
                        if (best == null || r.Quality > best.Quality) best = r;
                    }
                    if (best == null || hasHeavenly) continue;
                    string brand = def.Product(stepItem)?.Name ?? best.Name;
                    // For example, a best recipe at quality 2 gets a Premium step (inputs ×1.5,
                    // time ×1.25) and a Heavenly step (inputs ×2, time ×1.5). At 3 it gets only
                    // the Heavenly step.
                    if (!hasPremium && best.Quality < 3)
                        recipes.Add(Step(best, 3, "Premium " + brand, 1.5f, 1.25f));
                    recipes.Add(Step(best, Heavenly, "Heavenly " + brand, 2f, 1.5f));
                }
                // Refined twins: every recipe that takes a street product gets a twin that spends twice
                // the item inputs and comes out a quality better than what goes in.
                foreach (RecipeSpec r in station.Recipes)
                {
                    // Boosted recipes are skipped, so twins are never twinned.
                    if (r?.OutProduct == null || r.Boost != 0 || !TakesStreetProduct(r)) continue;
                    // The name check stops a second twin when the data already holds one.
                    if (recipes.Exists(x => x.Boost > 0 && x.Name == "Refined " + r.Name)) continue;
                    recipes.Add(Refined(r));
                }
                // The array is replaced only when something was added.
                if (recipes.Count != station.Recipes.Length)
                    station.Recipes = recipes.ToArray();
            }
        }

        // True when the recipe takes a street product input: an any-of-type input or a specific drug type.
        static bool TakesStreetProduct(RecipeSpec r)
        {
            if (r.Inputs == null) return false;
            foreach (InputSpec i in r.Inputs)
                if (i != null && (i.AnyOfType || i.Type.HasValue)) return true;
            return false;
        }

        // The "Refined" twin of a recipe: item inputs doubled, the same quality with Boost 1 (one quality
        // better than what goes in), half again the time.
        static RecipeSpec Refined(RecipeSpec from)
        {
            // Inputs is non-null here because TakesStreetProduct returned true.
            var inputs = new InputSpec[from.Inputs.Length];
            var doubled = new List<string>();
            for (int i = 0; i < inputs.Length; i++)
            {
                InputSpec s = from.Inputs[i];
                bool item = s.Item != null;
                // Item Qty 0 becomes 2 and Qty 3 becomes 6; product inputs keep their Qty
                // unchanged.
                int qty = item ? System.Math.Max(1, s.Qty) * 2 : s.Qty;  // item inputs can be Qty 0
                inputs[i] = new InputSpec {
                    Item = s.Item, Product = s.Product, AnyOfType = s.AnyOfType, Type = s.Type,
                    Qty = qty, Label = s.Label
                };
                if (item) doubled.Add(LabHost.Def?.Item(s.Item)?.Name ?? s.Item);
            }
            return new RecipeSpec {
                Name    = "Refined " + from.Name,
                Note    = "Like " + from.Name + " but with twice the " +
                          (doubled.Count > 0 ? string.Join(" and ", doubled) : "care") +
                          ": it comes out one quality better than what goes in (Premium in, Heavenly out).",
                Quality = from.Quality,
                Boost   = 1,
                Minutes = from.Minutes * 1.5f,
                OutProduct = from.OutProduct,
                OutItem    = from.OutItem,
                OutQty     = from.OutQty,
                Inputs     = inputs,
            };
        }

        // Recipe whose inputs never reference a player product: safe to re-tie at a higher quality.
        static bool Fixed(RecipeSpec r)
        {
            if (r.Inputs == null) return true;
            foreach (InputSpec i in r.Inputs) if (i != null && (i.Product != null || i.AnyOfType || i.Type.HasValue)) return false;
            return true;
        }

        // The slower version of a recipe at a higher quality: inputs scaled by the given factor, time by
        // the given factor, the same output.
        static RecipeSpec Step(RecipeSpec from, int quality, string name, float inputs, float time)
        {
            InputSpec[] fi = from.Inputs;
            // A recipe with no inputs gives a step with none, and its note lists no parts.
            var ins = new InputSpec[fi != null ? fi.Length : 0];
            var parts = new List<string>();
            for (int i = 0; i < ins.Length; i++)
            {
                InputSpec src = from.Inputs[i];
                // Rounds up and never goes below 1. For example, Qty 3 × 1.5 = 4.5 becomes 5, and
                // Qty 0 counts as 1, so × 1.5 gives 2.
                int qty = System.Math.Max(1, (int)System.Math.Ceiling(System.Math.Max(1, src.Qty) * inputs));
                ins[i] = new InputSpec {
                    Item = src.Item, Product = src.Product, AnyOfType = src.AnyOfType, Type = src.Type,
                    Qty = qty, Label = src.Label
                };
                // Prefers the input's Label, then the item's name, then the raw id.
                string inputName = src.Label ?? LabHost.Def?.Item(src.Item)?.Name ?? src.Item;
                parts.Add(qty + "x " + inputName);
            }
            return new RecipeSpec {
                Name = name,
                Note = "The slow, careful batch: " + string.Join(" and ", parts) +
                       " make " + from.OutQty + " at " + LabInv.QualityName(quality) + " quality.",
                Quality = quality, Minutes = from.Minutes * time,
                OutProduct = from.OutProduct, OutItem = from.OutItem, OutQty = from.OutQty,
                Inputs = ins,
            };
        }
    }
}
