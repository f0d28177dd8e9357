using System;
using System.Collections.Generic;
using UnityEngine;

namespace DP_VapeLab.DordeTia;

internal static class LabQuality
{
    /// <summary>
    /// Qualities are compared as ints, and 3 is the Premium step below this one.
    /// </summary>
    public const int Heavenly = 4;

    /// <summary>For each station: every product made by a fixed recipe gains, off its best fixed recipe, a Premium step (when there is none and the best is below Premium) and a Heavenly step, unless a Heavenly one is already there; every recipe that takes street ware gains a Refined variant.</summary>
    public static void AddHeavenly(LabDef def)
    {
        if (def?.Stations == null) return;
        foreach (StationSpec s in def.Stations)
        {
            if (s?.Recipes == null || s.Recipes.Length == 0) continue;
            // This starts as a copy. Recipes is replaced only if something was added.
            List<RecipeSpec> added = new List<RecipeSpec>(s.Recipes);
            HashSet<string> hashProducts = new HashSet<string>();
            foreach (RecipeSpec r in s.Recipes)
                if (r != null && r.OutProduct != null && Fixed(r)) hashProducts.Add(r.OutProduct);
            foreach (string out0 in hashProducts)
            {
                RecipeSpec from = null;
                bool hasPremium = false;
                bool hasHigh = false;
                foreach (RecipeSpec r in s.Recipes)
                {
                    if (r?.OutProduct != out0 || !Fixed(r)) continue;
                    // An existing Heavenly recipe skips the product entirely. This also makes a
                    // second call add nothing.
                    if (r.Quality >= Heavenly) hasHigh = true;
                    if (r.Quality == 3) hasPremium = true;
                    // The highest quality wins, and the first recipe wins a tie.
                    if (from == null || r.Quality > from.Quality) from = r;
                }
                if (from == null || hasHigh) continue;
                string name = def.Product(out0)?.Name ?? from.Name;
                if (!hasPremium && from.Quality < 3)
                    added.Add(Step(from, 3, "Premium " + name, 1.5f, 1.25f));
                added.Add(Step(from, Heavenly, "Heavenly " + name, 2f, 1.5f));
            }
            RecipeSpec[] original = s.Recipes;
            // Only the original recipes are walked, so steps added above never get a Refined
            // variant. The Exists check stops duplicates when this runs again.
            foreach (RecipeSpec r in original)
                if (r?.OutProduct != null && r.Boost == 0 && TakesStreetProduct(r)
                    && !added.Exists(x => x.Boost > 0 && x.Name == "Refined " + r.Name)) added.Add(Refined(r));
            if (added.Count != s.Recipes.Length) s.Recipes = added.ToArray();
        }
    }

    /// <summary>Whether a recipe takes ware by kind: any of a type, or a given type.</summary>
    static bool TakesStreetProduct(RecipeSpec r)
    {
        if (r.Inputs == null) return false;
        foreach (InputSpec inp in r.Inputs)
            if (inp != null && (inp.AnyOfType || inp.Type != null)) return true;
        return false;
    }

    /// <summary>The same recipe with twice every item input (other inputs as they were),
    /// the same output and quality, with a one-step boost.</summary>
    static RecipeSpec Refined(RecipeSpec from)
    {
        // Inputs is non-null here because Refined is only reached after TakesStreetProduct
        // returned true.
        InputSpec[] ins = new InputSpec[from.Inputs.Length];
        List<string> grade = new List<string>();
        for (int i = 0; i < ins.Length; i++)
        {
            InputSpec s = from.Inputs[i];
            bool item = s.Item != null;
            // For example, an item qty of 3 becomes 6, and 0 becomes 2.
            int q = item ? Math.Max(1, s.Qty) * 2 : s.Qty;       // items doubled, everything else as it was
            ins[i] = new InputSpec { Item = s.Item, Product = s.Product, AnyOfType = s.AnyOfType, Type = s.Type,
                Qty = q, Label = s.Label };
            if (item) grade.Add(LabHost.Def?.Item(s.Item)?.Name ?? s.Item);
        }
        return new RecipeSpec
        {
            Name = "Refined " + from.Name,
            Note = "Like " + from.Name + " but with twice the " + (grade.Count > 0 ? string.Join(" and ", grade) : "care") + ": it comes out one quality better than what goes in (Premium in, Heavenly out).",
            Quality = from.Quality, Boost = 1, Minutes = from.Minutes * 1.5f,   // takes half as long again
            OutProduct = from.OutProduct, OutItem = from.OutItem, OutQty = from.OutQty, Inputs = ins
        };
    }

    /// <summary>Whether no input of a recipe says which ware it takes: only such recipes get
    /// higher-grade steps.</summary>
    static bool Fixed(RecipeSpec r)
    {
        // A recipe with no inputs counts as fixed.
        if (r.Inputs == null) return true;
        foreach (InputSpec s in r.Inputs)
            if (s != null && (s.Product != null || s.AnyOfType || s.Type != null)) return false;
        return true;
    }

    /// <summary>The same recipe at a higher quality: every input scaled by the given factor and
    /// rounded up, the time scaled by its own factor; the note lists the inputs it takes.</summary>
    static RecipeSpec Step(RecipeSpec from, int quality, string name, float inputs, float time)
    {
        // Null inputs give an empty input array.
        InputSpec[] ins = new InputSpec[from.Inputs?.Length ?? 0];
        List<string> grade = new List<string>();
        for (int i = 0; i < ins.Length; i++)
        {
            InputSpec s = from.Inputs[i];
            // Rounded up with a minimum of 1. For example, qty 3 at 1.5x gives 4.5, which becomes
            // 5, and qty 0 is treated as 1.
            int q = Math.Max(1, (int)Math.Ceiling(Math.Max(1, s.Qty) * inputs));
            ins[i] = new InputSpec { Item = s.Item, Product = s.Product, AnyOfType = s.AnyOfType, Type = s.Type, Qty = q, Label = s.Label };
            string what = s.Label ?? LabHost.Def?.Item(s.Item)?.Name ?? s.Item;
            grade.Add(q + "x " + what);
        }
        return new RecipeSpec
        {
            Name = name,
            Note = "The slow, careful batch: " + string.Join(" and ", grade) + " make " + from.OutQty + " at " + LabInv.QualityName(quality) + " quality.",
            Quality = quality, Minutes = from.Minutes * time,
            OutProduct = from.OutProduct, OutItem = from.OutItem, OutQty = from.OutQty, Inputs = ins
        };
    }
}
