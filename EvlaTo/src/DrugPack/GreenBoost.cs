using System;
using System.Collections;
using System.Reflection;
using UnityEngine;

namespace DrugPack;

// the quality a product is grown with, raised where the player's greenhouse
// covers it. reads Greenhouses by its published handle when one is running and
// falls back to locating that class in the loaded code itself, so it still
// works when the handle did not carry. when there is neither, the product
// comes out as it would anywhere, so this never denies a player a product.
public static class GreenBoost
{
    // the key the published handle is stored under.
    const string Key = "EldeLio.GreenhouseBoost";

    /// <summary>
    /// This starts far in the past, so the first call searches at once: 0 minus -100 is more than
    /// 30.
    /// </summary>
    static float _lookedAt = -100f;

    public static float At(Vector3 pos)
    {
        try
        {
            // A published handle is used on every call. The result is kept at least 1, so a boost
            // never lowers quality.
            if (AppDomain.CurrentDomain.GetData(Key) is Func<Vector3, float> f) return Mathf.Max(1f, f(pos));
            // While nothing is found, the search through loaded assemblies runs at most once per
            // 30 unscaled seconds.
            if (Time.unscaledTime - _lookedAt > 30f)
            {
                _lookedAt = Time.unscaledTime;
                Func<Vector3, float> g = FromStandalone();
                // Once found, the function is stored under the key, so later calls take the fast
                // path above.
                if (g != null) { AppDomain.CurrentDomain.SetData(Key, g); return Mathf.Max(1f, g(pos)); }
            }
        }
        catch { }
        // Any failure, or no greenhouse code, gives the normal quality of 1.
        return 1f;
    }

    // reads Greenhouses by name off whichever assembly carries it, so the right
    // greenhouses are counted whether the class is loaded locally or published by the other mod.
    static Func<Vector3, float> FromStandalone()
    {
        Type gt = null;
        foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
        {
            // The first assembly that has the type wins.
            try { gt = asm.GetType("GreenhouseMod.Greenhouses", false); } catch { }
            if (gt != null) break;
        }
        if (gt == null) return null;
        var all = gt.GetField("All", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
        var inside = gt.GetMethod("Inside", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
        var boost = gt.GetMethod("Boost", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
        if (all == null || inside == null || boost == null) return null;
        // The first greenhouse containing pos decides. Boost is read as a percent, so 25 gives
        // 1.25.
        return pos =>
        {
            try
            {
                if (all.GetValue(null) is IEnumerable e)
                    foreach (var g0 in e)
                    {
                        var P = g0?.GetType().GetField("P")?.GetValue(g0);
                        var go = P?.GetType().GetField("Go")?.GetValue(P) as GameObject;
                        if (go == null) continue;
                        // Inside may take a third argument; take either shape.
                        var n = inside.GetParameters().Length;
                        var args = n >= 3 ? new object[] { go, pos, 0f } : new object[] { go, pos };
                        if (inside.Invoke(null, args) is bool ok && ok)
                            return 1f + Convert.ToSingle(boost.Invoke(null, new[] { g0 })) / 100f;
                    }
            }
            catch { }
            return 1f;
        };
    }
}
