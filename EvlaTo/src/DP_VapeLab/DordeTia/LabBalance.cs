/*
 * Raises recipe times once per process from prices in the lab definition, pricing each input from
 * the lab's items or products or from a base value per drug type.
 */
using System;
using System.Linq;
using DP_VapeLab.ZenroLix;
using S1API.Products;
using UnityEngine;

namespace DP_VapeLab.DordeTia;

/// <summary>
/// Lengthens the lab's recipe times so that each station earns about <see cref="ValuePerHour"/> of value
/// an in-game hour: the value a recipe adds (its output's price less its inputs', and never less than a
/// quarter of its output's price) sets its time, rounded up to whole five minutes. A recipe already slower
/// than that keeps its own time.
/// </summary>
internal static class LabBalance
{
    public const float ValuePerHour = 160f;

    /// <summary>
    /// Set by the first call with a non-null definition; later calls do nothing, even for another
    /// LabDef.
    /// </summary>
    static bool _done;

    /// <summary>
    /// Value used for an input of any product of a type; types not listed count as 50.
    /// </summary>
    static float BaseValue(DrugType t) => t switch
    {
        DrugType.Marijuana => 38f,
        DrugType.Methamphetamine => 70f,
        DrugType.Cocaine => 150f,
        _ => 50f,
    };

    public static void Apply(LabDef def)
    {
        if (_done || def == null)
            return;
        _done = true;

        int set = 0;
        foreach (StationSpec s in def.Stations)
        foreach (RecipeSpec r in s?.Recipes ?? Array.Empty<RecipeSpec>())
        {
            if (r == null)
                continue;
            float output = 0f;
            if (r.OutProduct != null)
                output = (def.Product(r.OutProduct)?.Price ?? 0f) * r.OutQty;
            else if (r.OutItem != null)
                output = (def.Item(r.OutItem)?.Price ?? 0f) * r.OutQty;
            // A recipe whose output has no known price, or whose quantity is zero or less, keeps
            // its time.
            if (output <= 0f)
                continue;

            float costed = 0f;
            foreach (InputSpec i in r.Inputs)
            {
                if (i == null)
                    continue;
                // Quantities below 1 count as 1.
                int q = Math.Max(1, i.Qty);
                // Item wins over Product, and Product over AnyOfType; an input with none of these
                // adds nothing.
                if (i.Item != null)
                    costed += (def.Item(i.Item)?.Price ?? 0f) * q;
                else if (i.Product != null)
                    costed += (def.Product(i.Product)?.Price ?? 0f) * q;
                else if (i.AnyOfType)
                    costed += BaseValue(i.Type ?? def.InputType) * q;
            }

            // The value added, never below a quarter of the output; minutes rounded up to fives.
            float margin = Mathf.Max(output * 0.25f, output - costed);
            // Example: output $100 and inputs $90 give a margin of max(25, 10) = 25; 25 / 160 × 60
            // = 9.375 minutes, rounded up to 10.
            float minutes = Mathf.Ceil(margin / ValuePerHour * 60f / 5f) * 5f;
            // Times only ever rise.
            if (minutes > r.Minutes)
            {
                r.Minutes = minutes;
                set++;
            }
        }

        if (set > 0)
            Kit.Log?.Msg(def.Title + ": " + set + " recipe time(s) set to the Drug Pack pace (about $" + ValuePerHour + " of value an in-game hour).");
    }
}
