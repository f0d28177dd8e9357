/*
 * Raises recipe times once per run so each batch takes about as long as its added value is worth
 * at ValuePerHour. Apply walks every station recipe, prices its output and inputs from the lab
 * definition, and rounds the time up to five minutes.
 */
using System;
using S1API.Products;
using DP_DmtLab.ZenroLix;
using UnityEngine;

namespace DP_DmtLab.DordeTia;

// Recipe times follow the value a batch adds, at a set value per in-game hour.
internal static class LabBalance
{
    public const float ValuePerHour = 160f;

    /// <summary>
    /// Set by the first Apply with a non-null definition; later calls do nothing, even for another
    /// definition.
    /// </summary>
    private static bool _done;

    private static float BaseValue(DrugType t)
    {
        switch (t)
        {
            case DrugType.Marijuana:
                return 38f;
            case DrugType.Methamphetamine:
                return 70f;
            case DrugType.Cocaine:
                return 150f;
            default:
                return 50f;
        }
    }

    public static void Apply(LabDef def)
    {
        if (_done || def == null)
            return;
        _done = true;
        int changed = 0;
        foreach (var station in def.Stations)
        {
            if (station?.Recipes == null)
                continue;
            foreach (var recipe in station.Recipes)
            {
                if (recipe == null)
                    continue;
                float value = 0f;
                if (recipe.OutProduct != null)
                    value = (def.Product(recipe.OutProduct)?.Price ?? 0f) * recipe.OutQty;
                else if (recipe.OutItem != null)
                    value = (def.Item(recipe.OutItem)?.Price ?? 0f) * recipe.OutQty;
                // Recipes whose output has no known price keep their time.
                if (value <= 0f)
                    continue;
                float cost = 0f;
                foreach (var input in recipe.Inputs)
                {
                    if (input == null)
                        continue;
                    // Quantities below 1 count as 1.
                    int qty = Math.Max(1, input.Qty);
                    if (input.Item != null)
                        cost += (def.Item(input.Item)?.Price ?? 0f) * qty;
                    else if (input.Product != null)
                        cost += (def.Product(input.Product)?.Price ?? 0f) * qty;
                    else if (input.AnyOfType)
                        cost += BaseValue(input.Type ?? def.InputType) * qty;
                }

                // At least a quarter of the output value is always charged. Value 400 and cost 100
                // give 300 / 160 × 60 = 112.5 minutes, which rounds up to 115.
                float minutes = Mathf.Ceil(Mathf.Max(value * 0.25f, value - cost) / ValuePerHour * 60f / 5f) * 5f;
                // Times are only ever raised, never shortened.
                if (minutes > recipe.Minutes)
                {
                    recipe.Minutes = minutes;
                    changed++;
                }
            }
        }

        if (changed > 0)
            Kit.Log?.Msg(def.Title + ": " + changed + " recipe time(s) set to the Drug Pack pace (about $"
                         + ValuePerHour + " of value an in-game hour).");
    }
}
