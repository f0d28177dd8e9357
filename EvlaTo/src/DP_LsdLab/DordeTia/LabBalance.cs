using System.Linq;
using S1Api = S1API;
using Kit = DP_LsdLab.ZenroLix.Kit;

namespace DP_LsdLab.DordeTia;

internal static class LabBalance
{
    private static bool _done;

    /// <summary>The value of output a recipe is credited with per in-game hour of cooking.</summary>
    public const float ValuePerHour = 160f;

    /// <summary>The base value by drug type, for an input that is any product of a type.</summary>
    private static float BaseValue(S1Api.Products.DrugType t) => t switch
    {
        S1Api.Products.DrugType.Marijuana => 38f,
        S1Api.Products.DrugType.Methamphetamine => 70f,
        S1Api.Products.DrugType.Cocaine => 150f,
        _ => 50f,
    };

    /// <summary>Runs once: each recipe's time is raised (never lowered) to the greater of a quarter of its output value and its value added, at <see cref="ValuePerHour"/>, rounded up to 5 minutes. Logs how many changed.</summary>
    public static void Apply(LabDef def)
    {
        if (_done || def == null) return;
        // This is set before the loop, so any later call does nothing, even with another def.
        _done = true;
        int changed = 0;
        foreach (var s in def.Stations)
        {
            if (s?.Recipes == null) continue;
            foreach (var r in s.Recipes)
            {
                if (r == null) continue;
                float outU = 0f;
                if (r.OutProduct != null) outU = (def.Product(r.OutProduct)?.Price ?? 0f) * r.OutQty;
                else if (r.OutItem != null) outU = (def.Item(r.OutItem)?.Price ?? 0f) * r.OutQty;
                // Recipes whose output has no price or isn't found keep their time.
                if (outU <= 0f) continue;
                float inU = 0f;
                foreach (var n in r.Inputs)
                {
                    if (n == null) continue;
                    // A quantity below 1 counts as 1.
                    int q = System.Math.Max(1, n.Qty);
                    if (n.Item != null) inU += (def.Item(n.Item)?.Price ?? 0f) * q;
                    else if (n.Product != null) inU += (def.Product(n.Product)?.Price ?? 0f) * q;
                    else if (n.AnyOfType) inU += BaseValue(n.Type ?? def.InputType) * q;
                }
                // For example, output 400 and input 100 give max(100, 300) = 300. That is 300 /
                // 160 × 60 = 112.5 min, which rounds up to 115.
                float minutes = UnityEngine.Mathf.Ceil(UnityEngine.Mathf.Max(outU * 0.25f, outU - inU) / ValuePerHour * 60f / 5f) * 5f;
                if (minutes > r.Minutes) { r.Minutes = minutes; changed++; }
            }
        }
        if (changed > 0) Kit.Log?.Msg($"{def.Title}: {changed} recipe time(s) set to the Drug Pack pace (about ${ValuePerHour} of value an in-game hour).");
    }
}
