/*
 * Adds higher-quality recipe variants to every station in a lab definition. For each output
 * product with a fixed-item recipe, it derives Premium (quality 3) and Heavenly batches from the
 * best such recipe unless they already exist. Each recipe that takes street product and has no
 * boost gets a Refined twin with Boost 1. A station's array is replaced only when something was
 * added.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DP_DmtLab.DordeTia;

internal static class LabQuality
{
    /// <summary>
    /// Quality 3 is treated as Premium by the checks and names below.
    /// </summary>
    public const int Heavenly = 4;
    public static void AddHeavenly(LabDef def)
    {
        if (def?.Stations == null) return;
        foreach (var s in def.Stations)
        {
            if (s?.Recipes == null || s.Recipes.Length == 0) continue;
            var all = new List<RecipeSpec>(s.Recipes);
            var have = new HashSet<string>();
            // Products that have at least one fixed-item recipe; the set makes each product get
            // variants once.
            foreach (var r in s.Recipes) if (r != null && r.OutProduct != null && Fixed(r)) have.Add(r.OutProduct);
            foreach (var pid in have)
            {
                RecipeSpec best = null;
                bool heavenly = false, premium = false;
                foreach (var r in s.Recipes)
                {
                    if (r?.OutProduct != pid || !Fixed(r)) continue;
                    if (r.Quality >= Heavenly) heavenly = true;
                    if (r.Quality == 3) premium = true;
                    if (best == null || r.Quality > best.Quality) best = r;
                }
                // A product that already has a Heavenly recipe gets nothing new.
                if (best == null || heavenly) continue;
                var pname = def.Product(pid)?.Name ?? best.Name;
                // Premium is added only when no quality-3 recipe exists and the best is below 3;
                // both variants come from the best recipe (Premium at 1.5× inputs and 1.25× time,
                // Heavenly at 2× and 1.5×).
                if (!premium && best.Quality < 3) all.Add(Step(best, 3, "Premium " + pname, 1.5f, 1.25f));
                all.Add(Step(best, Heavenly, "Heavenly " + pname, 2f, 1.50f));
            }
            foreach (var r in s.Recipes)
            {
                if (r?.OutProduct == null || r.Boost != 0 || !TakesStreetProduct(r)) continue;
                // The search covers recipes added in this pass too, so an existing Refined twin
                // with a boost prevents a duplicate.
                bool slow = all.Exists(x => x.Boost > 0 && x.Name == "Refined " + r.Name);
                if (!slow) all.Add(Refined(r));
            }
            if (all.Count != s.Recipes.Length) s.Recipes = all.ToArray();
        }
    }
    /// <summary>
    /// Only AnyOfType or a Type counts as street product; a Product field alone doesn't.
    /// </summary>
    private static bool TakesStreetProduct(RecipeSpec r)
    {
        if (r.Inputs == null) return false;
        foreach (var i in r.Inputs)
            if (i != null && (i.AnyOfType || i.Type != null)) return true;
        return false;
    }

    /// <summary>
    /// Item inputs are doubled with a minimum of one, so 0 becomes 2 and 3 becomes 6; other inputs
    /// keep their quantity. The time is 1.5×.
    /// </summary>
    private static RecipeSpec Refined(RecipeSpec from)
    {
        var ins = new InputSpec[from.Inputs.Length];
        var doubled = new List<string>();
        for (int i = 0; i < ins.Length; i++)
        {
            var o = from.Inputs[i];
            bool made = o.Item != null;
            int q = made ? Math.Max(1, o.Qty) * 2 : o.Qty;
            ins[i] = new InputSpec { Item = o.Item, Product = o.Product, AnyOfType = o.AnyOfType, Type = o.Type, Qty = q, Label = o.Label };
            if (made) doubled.Add(LabHost.Def?.Item(o.Item)?.Name ?? o.Item);
        }
        return new RecipeSpec
        {
            Name = "Refined " + from.Name,
            Note = "Like " + from.Name + " but with twice the " + (doubled.Count > 0 ? string.Join(" and ", doubled) : "care") +
                   ": it comes out one quality better than what goes in (Premium in, Heavenly out).",
            Quality = from.Quality,
            Boost = 1,
            Minutes = from.Minutes * 1.5f,
            OutProduct = from.OutProduct, OutItem = from.OutItem, OutQty = from.OutQty,
            Inputs = ins
        };
    }

    /// <summary>
    /// A recipe is fixed when no input names a product, a type or any-of-type; a null input list
    /// counts as fixed.
    /// </summary>
    private static bool Fixed(RecipeSpec r)
    {
        if (r.Inputs == null) return true;
        foreach (var i in r.Inputs)
            if (i != null && (i.Product != null || i.AnyOfType || i.Type != null)) return false;
        return true;
    }

    /// <summary>
    /// Each quantity becomes ceil(max(1, qty) × inputs), so 3 at 1.5 gives 5 and 0 at 2 gives 2;
    /// the note lists these quantities.
    /// </summary>
    private static RecipeSpec Step(RecipeSpec from, int quality, string name, float inputs, float time)
    {
        var ins = new InputSpec[from.Inputs?.Length ?? 0];
        var desc = new List<string>();
        for (int i = 0; i < ins.Length; i++)
        {
            var o = from.Inputs[i];
            int q = Math.Max(1, (int)Math.Ceiling(Math.Max(1, o.Qty) * inputs));
            ins[i] = new InputSpec { Item = o.Item, Product = o.Product, AnyOfType = o.AnyOfType, Type = o.Type, Qty = q, Label = o.Label };
            var label = o.Label ?? LabHost.Def?.Item(o.Item)?.Name ?? o.Item;
            desc.Add(q + "x " + label);
        }
        return new RecipeSpec
        {
            Name = name,
            Note = "The slow, careful batch: " + string.Join(" and ", desc) + " make " + from.OutQty + " at " + LabInv.QualityName(quality) + " quality.",
            Quality = quality, Minutes = from.Minutes * time,
            OutProduct = from.OutProduct, OutItem = from.OutItem, OutQty = from.OutQty,
            Inputs = ins
        };
    }

}
