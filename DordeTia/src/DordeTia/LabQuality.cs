/*
 * Extends each station's recipe list in place with higher-quality variants made from the recipes
 * already there. For every output whose fixed recipes (no product, any-of-type or type inputs)
 * include no Heavenly one, the best-quality fixed recipe is passed to Step. Step makes a Premium
 * version (quality 3) when one is missing and always a Heavenly version, with inputs and time
 * scaled up. Recipes that take street product get a Refined copy with doubled fixed-supplier
 * inputs and a boost of 1. A station's array is replaced only when something was added.
 */
using System;
using System.Collections.Generic;
namespace DordeTia {
/// <summary>Adds higher-quality versions of the stations' recipes.</summary>
internal static class LabQuality
{
    public const int Heavenly = 4;
    /// <summary>For every fixed recipe: a Premium (if missing) and a Heavenly version beside it,
    /// with more inputs and more time; recipes that take street product also get a refined version.</summary>
    public static void AddHeavenly(LabDef def)
    {
        if (def?.Stations == null) return;
        foreach (var s in def.Stations)
        {
            if (s?.Recipes == null || s.Recipes.Length == 0) continue;
            var all = new List<RecipeSpec>(s.Recipes);
            var have = new HashSet<string>();
            // Collects the outputs that have at least one fixed recipe; the set holds one entry
            // per output even when several recipes make it.
            foreach (var r in s.Recipes) if (r != null && r.OutProduct != null && Fixed(r)) have.Add(r.OutProduct);
            foreach (var outKey in have)
            {
                RecipeSpec best = null; bool premExists = false; bool heavExists = false;
                foreach (var r in s.Recipes) if (r?.OutProduct == outKey && Fixed(r))
                {
                    if (r.Quality >= Heavenly) heavExists = true;
                    if (r.Quality == 3) premExists = true;
                    if (best == null || r.Quality > best.Quality) best = r;
                }
                // Outputs that already have a Heavenly fixed recipe are skipped, so calling this
                // again adds no second Heavenly step.
                if (best == null || heavExists) continue;
                var prodName = def.Product(outKey)?.Name ?? best.Name;
                // Both new steps are built from the best recipe, not from each other: best quality
                // 2 with 2 units in and 10 minutes gives Premium with 3 units in 15 minutes and
                // Heavenly with 4 units in 20 minutes.
                if (!premExists && best.Quality < 3)
                    all.Add(Step(best, 3, "Premium " + prodName, 1.5f, 1.25f));
                all.Add(Step(best, Heavenly, "Heavenly " + prodName, 2f, 1.5f));
            }
            // Each recipe that takes street product also gets a refined version, unless one is there already.
            foreach (var r in s.Recipes) if (r?.OutProduct != null && r.Boost == 0
                && TakesStreetProduct(r) && !all.Exists(x => x.Boost > 0 && x.Name == "Refined " + r.Name))
                all.Add(Refined(r));
            // Comparing lengths is enough because the list starts as a copy of the recipes and
            // only grows.
            if (all.Count != s.Recipes.Length) s.Recipes = all.ToArray();
        }
    }
    private static bool TakesStreetProduct(RecipeSpec r)
    {
        if (r.Inputs == null) return false;
        // Inputs that accept any product of a type, or a given type, count as street product; an
        // input naming only a Product does not.
        foreach (var i in r.Inputs) if (i != null && (i.AnyOfType || i.Type != null)) return true;
        return false;
    }
    /// <summary>The refined batch: same recipe, twice the fixed-supplier inputs,
    /// half again the time, marked with a boost.</summary>
    private static RecipeSpec Refined(RecipeSpec from)
    {
        // Inputs is not null here, because the only caller passes recipes that passed
        // TakesStreetProduct.
        var inputs = new InputSpec[from.Inputs.Length];
        var named = new List<string>();
        for (int i = 0; i < inputs.Length; i++)
        {
            var x = from.Inputs[i]; bool fixedSupplier = x.Item != null;
            // Inputs that name an Item are doubled with a floor of one, so Qty 0 becomes 2 and Qty
            // 3 becomes 6.
            int q = fixedSupplier ? Math.Max(1, x.Qty) * 2 : x.Qty; // street-to-street stays one unit for one unit
            inputs[i] = new InputSpec { Item = x.Item, Product = x.Product, AnyOfType = x.AnyOfType, Type = x.Type, Qty = q, Label = x.Label };
            if (fixedSupplier) named.Add(LabHost.Def?.Item(x.Item)?.Name ?? x.Item);
        }
        return new RecipeSpec
        {
            Name = "Refined " + from.Name,
            Note = "Like " + from.Name + " but with twice the " + (named.Count > 0 ? string.Join(" and ", named) : "care") + ": it comes out one quality better than what goes in (Premium in, Heavenly out).",
            Quality = from.Quality, Boost = 1,
            Minutes = from.Minutes * 1.5f,
            OutProduct = from.OutProduct, OutItem = from.OutItem, OutQty = from.OutQty,
            Inputs = inputs
        };
    }
    private static bool Fixed(RecipeSpec r)
    {
        if (r.Inputs == null) return true;
        // A recipe is fixed when no input names a product, any-of-type or type; a recipe with no
        // inputs also counts as fixed.
        foreach (var i in r.Inputs) if (i != null && (i.Product != null || i.AnyOfType || i.Type != null)) return false;
        return true;
    }
    private static RecipeSpec Step(RecipeSpec from, int quality, string name, float inputs, float time)
    {
        var xs = from.Inputs;
        var inputsOut = new InputSpec[xs == null ? 0 : xs.Length];
        var q = new List<string>();
        for (int i = 0; i < inputsOut.Length; i++)
        {
            var x = from.Inputs[i];
            // Quantities below one count as one, then are scaled and rounded up: Qty 3 at factor
            // 1.5 gives ceil(4.5) = 5.
            int inputUnits = Math.Max(1, (int)Math.Ceiling(Math.Max(1, x.Qty) * inputs));
            inputsOut[i] = new InputSpec { Item = x.Item, Product = x.Product, AnyOfType = x.AnyOfType, Type = x.Type, Qty = inputUnits, Label = x.Label };
            // The note names each input by its label, else the item's display name, else the raw
            // item key.
            string nm = x.Label ?? LabHost.Def?.Item(x.Item)?.Name ?? x.Item; q.Add(inputUnits + "x " + nm);
        }
        return new RecipeSpec
        {
            Name = name, Note = "The slow, careful batch: " + string.Join(" and ", q) + " make " + from.OutQty + " at " + LabInv.QualityName(quality) + " quality.",
            Quality = quality, Minutes = from.Minutes * time,
            OutProduct = from.OutProduct, OutItem = from.OutItem, OutQty = from.OutQty, Inputs = inputsOut
        };
    }
}
}
