using S1API.Products;
using UnityEngine;
using DP_PoppyLab.ZenroLix;

namespace DP_PoppyLab.DordeTia;

// What a lab is worth per hour of its own time. Each recipe's time is set so
// the value it adds over its inputs comes to about ValuePerHour an in-game
// hour; a recipe that already takes longer keeps its time.
internal static class LabBalance
{
    public const float ValuePerHour = 160f;
    /// <summary>
    /// Per-unit value of an any-of-type input. Types not listed are worth 50.
    /// </summary>
    static float BaseValue(DrugType t) => t switch
    {
        DrugType.Marijuana => 38f,
        DrugType.Methamphetamine => 70f,
        DrugType.Cocaine => 150f,
        _ => 50f,
    };
    /// <summary>
    /// Static, so only the first lab applied in a session is balanced; later calls return at once.
    /// </summary>
    static bool _done;

    public static void Apply(LabDef def)
    {
        if (_done || def == null) return;
        _done = true;
        int n = 0;
        foreach (var st in def.Stations)
        {
            if (st?.Recipes == null) continue;
            foreach (var r in st.Recipes)
            {
                if (r == null) continue;
                float prize = 0f;
                if (r.OutProduct != null) prize = (def.Product(r.OutProduct)?.Price ?? 0f) * r.OutQty;
                else if (r.OutItem != null) prize = (def.Item(r.OutItem)?.Price ?? 0f) * r.OutQty;
                // Outputs with no price, or with an unknown key, keep their time.
                if (prize <= 0f) continue;          // nothing to pay a margin on
                float input = 0f;
                foreach (var i in r.Inputs)
                {
                    if (i == null) continue;
                    // A quantity below 1 still costs one unit.
                    int q = Mathf.Max(1, i.Qty);
                    if (i.Item != null) input += (def.Item(i.Item)?.Price ?? 0f) * q;
                    else if (i.Product != null) input += (def.Product(i.Product)?.Price ?? 0f) * q;
                    else if (i.AnyOfType) input += BaseValue(i.Type ?? def.InputType) * q;
                }
                // The value added is the prize over its inputs, but never
                // less than a quarter of the prize; its time is rounded up to
                // five minutes.
                float need = Mathf.Ceil(Mathf.Max(prize * 0.25f, prize - input) / ValuePerHour * 60f / 5f) * 5f;
                // Times are only ever lengthened.
                if (need > r.Minutes) { r.Minutes = need; n++; }
            }
        }
        if (n > 0) Kit.Log?.Msg($"{def.Title}: {n} recipe time(s) set to the Drug Pack pace (about ${ValuePerHour} of value an in-game hour).");
    }
}
