/*
 * Extends every station's recipe list with higher-quality and "Refined" variants derived from the
 * recipes it already has. For each output made only from plain items, the highest-quality such
 * recipe is the base: unless a Heavenly recipe exists, a Heavenly step is appended, and a Premium
 * step too when there is none and the base is below Premium. Each recipe with Boost 0 that takes a
 * grower's product gets one Refined copy with doubled item amounts, longer time and Boost 1. A
 * station's array is only replaced when something was added.
 */
using System;
using System.Collections.Generic;
using DP_LsdLab.ZenroLix;
using S1API.Products;
using UnityEngine;

namespace DP_LsdLab.DordeTia;

internal static class LabQuality
{
    /// <summary>The highest quality a recipe can make.</summary>
    public const int Heavenly = (int)Quality.Heavenly;

    /// <summary>
    /// Changes the definition in place; a null definition or station list does nothing, and
    /// stations with no recipes are skipped.
    /// </summary>
    public static void AddHeavenly(LabDef def)
    {
        if (def?.Stations == null)
        {
            return;
        }

        foreach (var st in def.Stations)
        {
            if (st?.Recipes == null || st.Recipes.Length == 0)
            {
                continue;
            }

            // New recipes are appended after the originals, so the original order is kept.
            var added = new List<RecipeSpec>(st.Recipes);
            var outs = new HashSet<string>();
            foreach (var r in st.Recipes)
            {
                // Only plain-item recipes count as a base, and the set keeps each output once even
                // when several recipes make it.
                if (r != null && r.OutProduct != null && Fixed(r))
                {
                    outs.Add(r.OutProduct);
                }
            }

            foreach (var k in outs)
            {
                RecipeSpec last = null;
                var hasPrem = false;
                var hasHeav = false;
                foreach (var r in st.Recipes)
                {
                    if (r?.OutProduct != k || !Fixed(r))
                    {
                        continue;
                    }

                    if (r.Quality >= Heavenly)
                    {
                        hasHeav = true;
                    }

                    if (r.Quality == (int)Quality.Premium)
                    {
                        hasPrem = true;
                    }

                    // The base is the highest-quality recipe; on a tie the first one listed stays.
                    if (last == null || r.Quality > last.Quality)
                    {
                        last = r;
                    }
                }

                if (last == null || hasHeav)
                {
                    continue;
                }

                var nm = def.Product(k)?.Name ?? last.Name;
                if (!hasPrem && last.Quality < (int)Quality.Premium)
                {
                    // Both steps scale the same base rather than each other: Premium with 1.5
                    // times the inputs and 1.25 times the time, Heavenly with 2 times and 1.5
                    // times.
                    added.Add(Step(last, (int)Quality.Premium, "Premium " + nm, 1.5f, 1.25f));
                }

                added.Add(Step(last, Heavenly, "Heavenly " + nm, 2f, 1.5f));
            }

            // Every recipe that takes a grower's product also gets one 'Refined' version.
            foreach (var r in st.Recipes)
            {
                // Skipping boosted recipes, and any existing Refined recipe of the same name,
                // means a second run adds no duplicates.
                if (r?.OutProduct == null || r.Boost != 0 || !TakesStreetProduct(r)
                    || added.Exists(x => x.Boost > 0 && x.Name == "Refined " + r.Name))
                {
                    continue;
                }

                added.Add(Refined(r));
            }

            if (added.Count != st.Recipes.Length)
            {
                st.Recipes = added.ToArray();
            }
        }
    }

    /// <summary>A recipe that accepts the material a grower produced (an any-of-type line), anywhere on the list.</summary>
    private static bool TakesStreetProduct(RecipeSpec r)
    {
        if (r.Inputs == null)
        {
            return false;
        }

        foreach (var il in r.Inputs)
        {
            if (il != null && (il.AnyOfType || il.Type.HasValue))
            {
                return true;
            }
        }

        return false;
    }

    private static RecipeSpec Refined(RecipeSpec from)
    {
        // Inputs are known to be non-null here, since only recipes passing TakesStreetProduct are
        // refined; item inputs double with a floor of 1 (0 gives 2, 3 gives 6), the rest keep
        // their amounts.
        var inputs = new InputSpec[from.Inputs.Length];
        var spent = new List<string>();
        for (var i = 0; i < inputs.Length; i++)
        {
            var o = from.Inputs[i];
            var hasItem = o.Item != null;
            var qty = hasItem ? Math.Max(1, o.Qty) * 2 : o.Qty;
            inputs[i] = new InputSpec { Item = o.Item, Product = o.Product, AnyOfType = o.AnyOfType, Type = o.Type, Qty = qty, Label = o.Label };
            if (hasItem)
            {
                spent.Add(LabHost.Def?.Item(o.Item)?.Name ?? o.Item);
            }
        }

        return new RecipeSpec
        {
            Name = "Refined " + from.Name,
            Note = "Like " + from.Name + " but with twice the " + (spent.Count > 0 ? string.Join(" and ", spent) : "care")
                   + ": it comes out one quality better than what goes in (Premium in, Heavenly out).",
            Quality = from.Quality,
            Boost = 1,
            Minutes = from.Minutes * 1.5f,
            OutProduct = from.OutProduct,
            OutItem = from.OutItem,
            OutQty = from.OutQty,
            Inputs = inputs,
        };
    }

    /// <summary>True when no ingredient is a product or a product type, only plain items.</summary>
    private static bool Fixed(RecipeSpec r)
    {
        // A recipe with no inputs counts as plain, and null entries are ignored.
        if (r.Inputs == null)
        {
            return true;
        }

        foreach (var il in r.Inputs)
        {
            if (il != null && (il.Product != null || il.AnyOfType || il.Type.HasValue))
            {
                return false;
            }
        }

        return true;
    }

    private static RecipeSpec Step(RecipeSpec from, int quality, string name, float inputs, float time)
    {
        var fromInputs = from.Inputs;
        var copies = new InputSpec[fromInputs != null ? fromInputs.Length : 0];
        var spent = new List<string>();
        for (var i = 0; i < copies.Length; i++)
        {
            var o = from.Inputs[i];
            // Every input is scaled and rounded up, with a floor of 1: amount 3 times 1.5 gives 5,
            // amount 0 gives 2, and for Heavenly 3 gives 6.
            var qty = Math.Max(1, (int)Math.Ceiling(Math.Max(1, o.Qty) * inputs));
            copies[i] = new InputSpec { Item = o.Item, Product = o.Product, AnyOfType = o.AnyOfType, Type = o.Type, Qty = qty, Label = o.Label };
            var what = o.Label ?? LabHost.Def?.Item(o.Item)?.Name ?? o.Item;
            spent.Add(qty + "x " + what);
        }

        return new RecipeSpec
        {
            Name = name,
            Note = "The slow, careful batch: " + string.Join(" and ", spent) + " make " + from.OutQty
                   + " at " + LabInv.QualityName(quality) + " quality.",
            Quality = quality,
            Minutes = from.Minutes * time,
            OutProduct = from.OutProduct,
            OutItem = from.OutItem,
            OutQty = from.OutQty,
            Inputs = copies,
        };
    }
}
