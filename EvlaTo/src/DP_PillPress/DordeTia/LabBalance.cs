using System;
using S1API.Products;
using UnityEngine;

namespace DP_PillPress.DordeTia
{
    // Stretches recipe times so that a station's time is worth about
    // ValuePerHour of value per in-game hour. Runs once.
    internal static class LabBalance
    {
        // Value per in-game hour a recipe's time is set against.
        public const float ValuePerHour = 160f;
        /// <summary>
        /// Static, so only the first non-null LabDef passed in is ever balanced.
        /// </summary>
        static bool _done;

        // What a base of each drug kind is worth, for pricing an any-of-type
        // input.
        static float BaseValue(DrugType t)
        {
            switch (t)
            {
                case DrugType.Marijuana: return 38f;
                case DrugType.Methamphetamine: return 70f;
                case DrugType.Cocaine: return 150f;
                default: return 50f;   // anything else
            }
        }

        // Raises each recipe's minutes, in steps of 5, to what its margin
        // needs at ValuePerHour. Only the first call does anything.
        public static void Apply(LabDef def)
        {
            // A null def doesn't use up the one run.
            if (_done || def == null) return;
            _done = true;
            int n = 0;
            foreach (var st in def.Stations)
                if (st?.Recipes != null)
                    foreach (var r in st.Recipes)
                        if (r != null)
                        {
                            float outValue = 0f;
                            // OutProduct wins when both are set.
                            if (r.OutProduct != null) outValue = (def.Product(r.OutProduct)?.Price ?? 0f) * r.OutQty;
                            else if (r.OutItem != null) outValue = (def.Item(r.OutItem)?.Price ?? 0f) * r.OutQty;
                            // An output worth nothing keeps its time.
                            if (outValue <= 0f) continue;

                            float inValue = 0f;
                            foreach (var input in r.Inputs)
                            {
                                if (input == null) continue;
                                int q = Math.Max(1, input.Qty);
                                if (input.Item != null) inValue += (def.Item(input.Item)?.Price ?? 0f) * q;
                                else if (input.Product != null) inValue += (def.Product(input.Product)?.Price ?? 0f) * q;
                                else if (input.AnyOfType) inValue += BaseValue(input.Type ?? def.InputType) * q;
                            }

                            // What's left is what the machine's time has to be
                            // worth, floored at a quarter of the output's value.
                            float margin = Mathf.Max(outValue * 0.25f, outValue - inValue);
                            // Minutes at ValuePerHour, rounded up to a multiple of 5. A margin of
                            // 100 gives 37.5, set to 40. For out 200 and in 180, the floor makes
                            // the margin 50, giving 18.75 and then 20.
                            float need = Mathf.Ceil(margin / ValuePerHour * 60f / 5f) * 5f;
                            // Only ever raises a time, never lowers it.
                            if (need > r.Minutes) { r.Minutes = need; n++; }
                        }
            if (n > 0)
            {
                Kit.Log?.Msg(def.Title + ": " + n +
                    " recipe time(s) set to the Drug Pack pace (about $" + ValuePerHour.ToString() + " of value an in-game hour).");
            }
        }
    }
}
