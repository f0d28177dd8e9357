/*
 * Raises the work times of every lab recipe once, from the value each recipe makes. That value is
 * output price times quantity, less what the inputs are worth, turned into game minutes at
 * ValuePerHour and rounded up to a multiple of five. Apply walks every station and recipe, then
 * passes the same definition to Realism, which stretches or floors the times of a named set of
 * stations. Both passes only ever raise RecipeSpec.Minutes, so the second works on times the first
 * may already have raised.
 */
using System;
using System.Collections.Generic;
using S1API.Products;
using UnityEngine;
using ZenroLix;

namespace DordeTia
{
    /// <summary>
    /// The speed dials on the recipes, not the prices.
    ///
    /// A game hour of work is counted as about 160 dollars of made value. A recipe's time
    /// is what it makes, less what goes into it, at that rate:
    ///         made value = what the product or the item is worth, times the recipe's out quantity
    ///         material   = what the inputs are worth
    ///         minutes    = the larger of a quarter of the made value and made value less
    ///                      material, / 160 an hour, in game minutes, up to the next whole five
    /// A time is only ever raised, never lowered. Prices stay exactly as set.
    /// </summary>
    internal static class LabBalance
    {
        /// <summary>A game hour of work, in dollars of made value (Drug Pack's rate).</summary>
        public const float ValuePerHour = 160f;

        /// <summary>
        /// Set by the first Apply that gets a non-null definition; every later call returns at
        /// once, whatever definition it is given, so no time is raised twice.
        /// </summary>
        static bool _done;

        /// <summary>What an input that takes any product of a drug type is counted as worth.</summary>
        static float BaseValue(DrugType t)
        {
            switch (t)
            {
                case DrugType.Marijuana: return 38f;
                case DrugType.Methamphetamine: return 10f * 7f;
                case DrugType.Cocaine: return 12.5f * 12f;
            }
            return 10f * 5f;
        }

        public static void Apply(LabDef def)
        {
            if (_done || def == null) return;
            _done = true;
            int changed = 0;
            foreach (StationSpec s in def.Stations)
            {
                if (s?.Recipes == null) continue;
                foreach (RecipeSpec r in s.Recipes)
                {
                    if (r == null) continue;
                    // What the recipe makes, at its own price.
                    float outVal = 0f;
                    if (r.OutProduct != null)
                    {
                        // A product or item the definition can't resolve counts as worth zero, and
                        // the recipe is then skipped just below.
                        outVal = (def.Product(r.OutProduct)?.Price ?? 0f) * r.OutQty;
                    }
                    else if (r.OutItem != null)
                    {
                        outVal = (def.Item(r.OutItem)?.Price ?? 0f) * r.OutQty;
                    }
                    if (outVal <= 0f) continue;

                    // What goes into it: an item or a product at its price, any product of a type at that type's base value.
                    float cost = 0f;
                    foreach (InputSpec i in r.Inputs)
                    {
                        if (i == null) continue;
                        // A zero or negative input quantity is counted as one.
                        int qty = Math.Max(1, i.Qty);
                        // Only the first of item, product or any-of-type that is set is counted;
                        // an any-of-type input without its own type falls back to the definition's
                        // input type.
                        if (i.Item != null) cost += (def.Item(i.Item)?.Price ?? 0f) * qty;
                        else if (i.Product != null) cost += (def.Product(i.Product)?.Price ?? 0f) * qty;
                        else if (i.AnyOfType) cost += BaseValue(i.Type != null ? i.Type.GetValueOrDefault() : def.InputType) * qty;
                    }

                    // Example: made value 400 and material 100 give the larger of 100 and 300, so
                    // 300 / 160 × 60 = 112.5 minutes, rounded up to 115. With material 380 the
                    // quarter, 100, wins: 37.5 minutes, rounded up to 40.
                    float minutes = Mathf.Ceil(Mathf.Max(outVal * 0.25f, outVal - cost) / ValuePerHour * 60f / 5f) * 5f;

                    if (minutes > r.Minutes)
                    {
                        r.Minutes = minutes;
                        changed++;
                    }
                }
            }

            // Runs only when this Apply got past the guard, and after the value pass, so its
            // factor multiplies times that may already have been raised.
            Realism(def);

            if (changed > 0)
                Kit.Log?.Msg($"{def.Title}: {changed} recipe time(s) set to the Drug Pack pace (about ${ValuePerHour} of value an in-game hour).");
        }

        /// <summary>
        /// Stretches the times of the stations that have a counterpart in the game by a factor, or holds them to a floor, so they are never quicker than the game's own.
        /// </summary>
        static void Realism(LabDef def)
        {
            int changed = 0;
            foreach (StationSpec s in def.Stations)
            {
                if (s?.Recipes == null) continue;
                float factor = 1f;
                float floor = 0f;
                // Stations whose name is not listed are skipped; the Pill Press keeps a factor of
                // one and only gets the floor.
                switch (s.Name)
                {
                    case "Dew Still": factor = 1.6f; break;
                    case "Spirit Extractor": factor = 1.9f; break;
                    case "Cloud Mill": factor = 1.6f; break;
                    case "Resin Kettle": factor = 2.5f; break;
                    case "Butter Infuser": factor = 2f; break;
                    case "Pill Press": floor = 120f; break;
                    default: continue;
                }
                foreach (RecipeSpec r in s.Recipes)
                {
                    if (r == null) continue;
                    // Example: a 40-minute Resin Kettle recipe becomes 40 × 2.5 = 100 minutes; a
                    // 40-minute Pill Press recipe is held to 120.
                    float floored = Mathf.Max(floor, Mathf.Ceil(r.Minutes * factor / 5f) * 5f);
                    if (floored > r.Minutes) { r.Minutes = floored; changed++; }
                }
            }
            if (changed > 0)
                Kit.Log?.Msg($"{def.Title}: {changed} recipe time(s) set to the game's own pace.");
        }
    }
}
