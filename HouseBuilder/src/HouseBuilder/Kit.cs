/*
 * Kit holds the kit's shared settings: the logger, the prefix, the two store names and a
 * price-multiplier delegate that HouseCore replaces at start-up. The other classes are dev helpers
 * that each return a report string. One places sample walls next to another mod's walls, found by
 * reflection. Others move the player and aim the camera, save a screenshot, spawn a test point
 * light with render-pipeline details, and list grow or lamp lights and floor renderers.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace HouseBuilder;

internal static class Kit
{
    public static MelonLoader.MelonLogger.Instance Log => HouseCore.Log;
    public static string Prefix = "HB_";
    /// <summary>
    /// Returns 1 until HouseCore.OnInitializeMelon assigns its own delegate.
    /// </summary>
    public static Func<float> PriceMultiplier = () => 1f;

    /// <summary>Shops that catch the kit: the two hardware stands.</summary>
    public static string[] Stores = { "Dan's Hardware", "Handy Hank's Hardware" };
}

internal static class KitJoinDev
{
    public static string DevJoinTest(float x, float z)
    {
        float gy = 0f;
        // Casts down from 60 m over 120 m on all layers and ignores triggers; if nothing is hit,
        // the ground height stays 0.
        if (Physics.Raycast(new Vector3(x, 60f, z), Vector3.down, out var h, 120f, ~0, QueryTriggerInteraction.Ignore)) gy = h.point.y;
        var at = new Vector3(x, gy, z);
        // our own kit: two walls side by side
        Placement.DevPlace("hb_wall", at, Quaternion.identity);
        Placement.DevPlace("hb_wall", at + new Vector3(-2f, 0f, 0f), Quaternion.identity);
        string res = "hb placed at " + at.ToString("F1");
        try
        {
            Type ft = null;
            // Finds the other mod's Placement type by name across the loaded assemblies, so no
            // compile-time reference is needed. Errors from single assemblies are ignored, and the
            // search stops at the first match.
            foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
            {
                try { ft = a.GetType("HoldTheFort.Placement", false); } catch { }
                if (ft != null) break;
            }
            var dp = ft?.GetMethod("DevPlace", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            // If the type or the method is missing, only the local walls are placed and the report
            // says so.
            if (dp == null) return res + "; no Fortify DevPlace";
            // Two walls continue the row at +2 and +4, and a third, turned 90°, sits at (-3, -1)
            // next to the local walls.
            dp.Invoke(null, new object[] { "htf_house_wall", at + new Vector3(2f, 0f, 0f), Quaternion.identity });
            dp.Invoke(null, new object[] { "htf_house_wall", at + new Vector3(4f, 0f, 0f), Quaternion.identity });
            dp.Invoke(null, new object[] { "htf_house_wall", at + new Vector3(-3f, 0f, -1f), Quaternion.Euler(0, 90, 0) });
            res += "; fortify placed";
        }
        catch (Exception ex) { res += "; fortify: " + ex.Message; }
        return res;
    }

    public static string DevLook(float x, float y, float z, float tx, float ty, float tz)
    {
        var p = Il2CppScheduleOne.PlayerScripts.Player.Local;
        if (p == null) return "no player";
        var pm = Il2CppScheduleOne.DevUtilities.PlayerSingleton<Il2CppScheduleOne.PlayerScripts.PlayerMovement>.Instance;
        // The body's yaw uses only the horizontal direction to the target. The camera then looks
        // at the full 3D target from an eye 1.6 m above the feet.
        Quaternion yaw = Quaternion.LookRotation(new Vector3(tx - x, 0f, tz - z));
        pm.Teleport(new Vector3(x, y, z), yaw, true);
        try
        {
            var cam = Il2CppScheduleOne.DevUtilities.PlayerSingleton<Il2CppScheduleOne.PlayerScripts.PlayerCamera>.Instance;
            Vector3 eye = new Vector3(x, y + 1.6f, z);
            cam.OverrideTransform(eye, Quaternion.LookRotation(new Vector3(tx, ty, tz) - eye), 0f, false);
        }
        catch (Exception ex) { return "moved; camera " + ex.Message; }
        return "looking";
    }

    public static string DevShot(string name)
    {
        // Screenshots go to a Screens folder under the game root; CreateDirectory does nothing if
        // it already exists.
        string p = System.IO.Path.Combine(MelonLoader.Utils.MelonEnvironment.GameRootDirectory, "Screens", name + ".png");
        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(p));
        // Unity writes the capture at the end of the frame, so the returned path may not exist yet
        // when this returns.
        UnityEngine.ScreenCapture.CaptureScreenshot(p);
        return p;
    }
}

internal static class LampDev
{
    internal static string Put(Vector3 at, float range, float intensity)
    {
        var go = new GameObject("HB_DevLamp");
        go.transform.position = at;
        var l = go.AddComponent<Light>();
        l.type = LightType.Point; l.range = range; l.intensity = intensity;
        l.color = new Color(1f, 0.6f, 0.9f);
        string mode = "?";
        try
        {
            var pipe = UnityEngine.Rendering.GraphicsSettings.currentRenderPipeline;
            // TryCast yields null when the active pipeline is not URP, and the mode stays "?".
            var urp = pipe != null ? pipe.TryCast<UnityEngine.Rendering.Universal.UniversalRenderPipelineAsset>() : null;
            if (urp != null) mode = "addl " + urp.additionalLightsRenderingMode + " perObj " + urp.maxAdditionalLightsCount;
        }
        catch (Exception ex) { mode = "err " + ex.Message; }
        var popped = at;
        return "lamp at " + popped.ToString() + " | " + mode;
    }
}

internal static class LightProbe
{
    internal static string Run()
    {
        var sb = new System.Text.StringBuilder();
        int n = 0;
        foreach (var l in UnityEngine.Object.FindObjectsOfType<Light>())
        {
            if (l == null) continue;
            // Builds a light/parent/grandparent path, with empty segments where a parent is
            // missing.
            string nm = l.name + "/" + (l.transform.parent != null ? l.transform.parent.name : "") + "/" + (l.transform.parent != null && l.transform.parent.parent != null ? l.transform.parent.parent.name : "");
            if (!nm.ToLowerInvariant().Contains("grow") && !nm.ToLowerInvariant().Contains("lamp")) continue;
            // The check runs before the increment, so the loop records at most six matching
            // lights, and the floor loop below records at most four renderers.
            if (n++ >= 6) break;
            sb.Append(nm + " type " + l.type + " cull " + l.cullingMask + " rlayer " + l.renderingLayerMask + " range " + l.range.ToString("0.0") + " int " + l.intensity.ToString("0.0") + "; ");
        }
        int m = 0;
        foreach (var r in UnityEngine.Object.FindObjectsOfType<MeshRenderer>())
        {
            if (r == null) continue;
            string rn = r.name.ToLowerInvariant();
            if (!rn.Contains("floor")) continue;
            if (m++ >= 4) break;
            sb.Append(" R " + r.name + " lay " + r.gameObject.layer + " rmask " + r.renderingLayerMask + ";");
        }
        // Floor renderers go into the same builder, so "no grow lights" appears only when neither
        // loop found a match.
        return sb.Length > 0 ? sb.ToString() : "no grow lights";
    }
}
