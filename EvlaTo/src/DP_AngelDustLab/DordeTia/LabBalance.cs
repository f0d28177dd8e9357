using S1API.Products;
using UnityEngine;

namespace DP_AngelDustLab.DordeTia
{
    /// <summary>
    /// Raises recipe times, in steps of five minutes, so that no recipe makes more than about <see cref="ValuePerHour"/>
    /// of value over its inputs per in-game hour. Runs once.
    /// </summary>
    internal static class LabBalance
    {
        public const float ValuePerHour = 160f;

        /// <summary>
        /// Only the first Apply call ever does anything, even when a later call passes another def.
        /// </summary>
        private static bool _done;

        /// <summary>A rough value for a base drug of each kind, for inputs that take any product of one kind.</summary>
        private static float BaseValue(DrugType t) => t switch { DrugType.Marijuana => 38f, DrugType.Methamphetamine => 70f, DrugType.Cocaine => 150f, _ => 50f };

        public static void Apply(LabDef def)
        {
            if (_done || def == null) return;
            _done = true; int raised = 0;
            foreach (var st in def.Stations) if (st?.Recipes != null) foreach (var r in st.Recipes) if (r != null)
            {
                float value = 0;
                if (r.OutProduct != null) value = (def.Product(r.OutProduct)?.Price ?? 0) * r.OutQty;
                else if (r.OutItem != null) value = (def.Item(r.OutItem)?.Price ?? 0) * r.OutQty;
                // An output with no known price leaves the recipe's time untouched.
                if (value <= 0) continue;
                float cost = 0;
                foreach (var it in r.Inputs)
                {
                    if (it == null) continue; int qty = System.Math.Max(1, it.Qty);
                    if (it.Item != null) cost += (def.Item(it.Item)?.Price ?? 0) * qty;
                    else if (it.Product != null) cost += (def.Product(it.Product)?.Price ?? 0) * qty;
                    else if (it.AnyOfType) cost += BaseValue(it.Type ?? def.InputType) * qty;
                }
                // Margin is value minus inputs, but at least a quarter of value. It is then turned
                // into minutes at $160 an hour and rounded up to 5. Example: 400 out, 100 in: 300
                // → 112.5 → 115 min. With 380 in: 100 → 37.5 → 40 min.
                float need = Mathf.Ceil(Mathf.Max(value * 0.25f, value - cost) / ValuePerHour * 60f / 5f) * 5f;
                // Times are only raised, never lowered.
                if (need > r.Minutes) { r.Minutes = need; raised++; }
            }
            if (raised > 0) DP_AngelDustLab.ZenroLix.Kit.Log?.Msg(def.Title + ": " + raised + " recipe time(s) set to the Drug Pack pace (about $" + ValuePerHour + " of value an in-game hour).");
        }
    }
}
