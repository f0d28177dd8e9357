/*
 * Passes dev commands to a lab's LabHost or LabScreen class by looking up types by name in this
 * assembly and invoking their static methods through reflection. Call does that lookup and returns
 * every failure as a message rather than throwing. Place, Give and Close throw that message away
 * and return a fixed string, while Demo and Complete return it.
 */
using System;
using System.Reflection;

namespace DrugPack;

public static class DevSteps
{
    // finds a lab's class whether it is still standalone or already merged.
    static object Call(string lab, string cls, string m, params object[] a)
    {
        // The DP_<lab> prefix is tried first. The bare DordeTia fallback ignores the lab name, so
        // every lab resolves to that same type there.
        var t = typeof(DevSteps).Assembly.GetType("DP_" + lab + ".DordeTia." + cls)
            ?? typeof(DevSteps).Assembly.GetType("DordeTia." + cls);
        if (t == null) return "no type DP_" + lab + ".DordeTia." + cls;
        var mi = t.GetMethod(m, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);
        if (mi == null) return "no method " + m;
        // A method that returns null reports "ok". Invoke wraps exceptions thrown inside the
        // method, so the inner message is shown when there is one.
        try { return mi.Invoke(null, a) ?? "ok"; }
        catch (Exception e) { return (e.InnerException ?? e).Message; }
    }

    public static string Place(string lab) { Call(lab, "LabHost", "DevPlace"); return "placed " + lab; }

    // places the bench at the player's feet, instead of where it was last shown.
    public static string PlaceHere(string lab)
    {
        try
        {
            var t = typeof(DevSteps).Assembly.GetType("DP_" + lab + ".DordeTia.LabHost")
                ?? typeof(DevSteps).Assembly.GetType("DordeTia.LabHost");
            // Def is read as a static field first and then as a property. Its DevRow is set to 0
            // before DevPlace runs. Any failure here is swallowed, so placement still happens.
            var d = t?.GetField("Def", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(null)
                 ?? t?.GetProperty("Def", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(null);
            var fi = d?.GetType().GetField("DevRow");
            fi?.SetValue(d, 0);
        }
        catch { }
        Call(lab, "LabHost", "DevPlace");
        return "placed here " + lab;
    }

    public static string Give(string lab) { Call(lab, "LabHost", "DevGive"); return "gave " + lab; }
    public static string Demo(string lab, string station, int recipe, int step, float prog)
        => Call(lab, "LabScreen", "DevDemo", station, recipe, step, prog).ToString();
    public static string Complete(string lab, float score)
        => Call(lab, "LabScreen", "DevComplete", score).ToString();
    public static string Close(string lab)
    {
        // DevUnfreeze runs before Close.
        Call(lab, "LabScreen", "DevUnfreeze"); Call(lab, "LabScreen", "Close"); return "closed";
    }

    public static string Pref(string lab)
    {
        var t = typeof(DevSteps).Assembly.GetType("DP_" + lab + ".DordeTia.LabScreen")
            ?? typeof(DevSteps).Assembly.GetType("DordeTia.LabScreen");
        var p = t?.GetProperty("HandsOn", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
        // Reports the static HandsOn value as text, or "none" when the property is not found.
        return p != null ? p.GetValue(null).ToString() : "none";
    }
}
