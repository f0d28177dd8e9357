/*
 * Hides the rain while the player's camera is inside any registered shelter and brings it back
 * when the camera leaves. Callers register per-key inside tests with Add and Remove. Update,
 * called repeatedly, polls at most every 0.2 s of unscaled time and calls Hide or Restore only
 * when the inside state changes. Hide disables rain renderers and rain-named URP renderer features
 * and records just the ones it turned off, so Restore re-enables those and nothing else. Reset
 * restores and forgets everything, including the renderer scan.
 */
using System;
using System.Collections.Generic;
using MelonLoader;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace ElleFen;

internal static class RainCover
{
    /// <summary>Inside tests keyed by mod, so two mods' shelters never stomp each other's.</summary>
    private static readonly Dictionary<string, Func<Vector3, bool>> Shelters
        = new Dictionary<string, Func<Vector3, bool>>();
    /// <summary>
    /// Renderers found under RainController objects on the first Hide and reused until Reset.
    /// </summary>
    private static readonly List<Renderer> Rain = new List<Renderer>();
    /// <summary>
    /// Only renderers that were enabled when Hide ran, so Restore never turns on one that was
    /// already off.
    /// </summary>
    private static readonly List<Renderer> Hidden = new List<Renderer>();
    private static readonly List<ScriptableRendererFeature> HiddenFeatures = new List<ScriptableRendererFeature>();
    private static bool _scanned;
    private static bool _inside;
    /// <summary>
    /// Unscaled time of the next allowed check, so the throttle keeps working while the game's time
    /// scale is zero.
    /// </summary>
    private static float _next;

    public static void Add(string key, Func<Vector3, bool> inside)
    {
        // Adding under an existing key replaces its test; a null key or test is ignored.
        if (key != null && inside != null) Shelters[key] = inside;
    }

    public static void Remove(string key)
    {
        if (key != null) Shelters.Remove(key);
    }

    /// <summary>Hides the rain while the camera is inside any shelter and restores it
    /// when the camera leaves; checked every 0.2 s.</summary>
    public static void Update()
    {
        // Keeps polling while still inside after the last shelter is removed, so the next check
        // finds no shelter and restores the rain.
        if (Shelters.Count == 0 && !_inside) return;
        if (Time.unscaledTime < _next) return;
        // A check at 10.0 s sets the next one to 10.2 s.
        _next = Time.unscaledTime + 0.2f;
        Vector3 eye;
        bool inside = false;
        try
        {
            Il2CppScheduleOne.PlayerScripts.PlayerCamera pc =
                Il2CppScheduleOne.DevUtilities.PlayerSingleton<Il2CppScheduleOne.PlayerScripts.PlayerCamera>.Instance;
            // Prefers the player camera and falls back to Camera.main.
            Transform t = pc != null && pc.Camera != null ? pc.Camera.transform
                : Camera.main != null ? Camera.main.transform : null;
            if (t == null) return;
            eye = t.position;
        }
        catch { return; }
        foreach (Func<Vector3, bool> f in Shelters.Values)
        {
            // A test that throws counts as outside; the first test returning true ends the search.
            try { if (f(eye)) { inside = true; break; } }
            catch { }
        }
        // Acting only on a change keeps Hide from running again every 0.2 s.
        if (inside == _inside) return;
        _inside = inside;
        if (inside) Hide();
        else Restore();
    }

    private static void Hide()
    {
        try
        {
            if (!_scanned)
            {
                // Set before scanning so a failure mid-scan does not trigger a rescan; rain
                // created later is missed until Reset.
                _scanned = true;
                HashSet<int> seen = new HashSet<int>();
                foreach (Il2CppScheduleOne.Weather.RainController rc in
                         UnityEngine.Object.FindObjectsOfType<Il2CppScheduleOne.Weather.RainController>())
                {
                    foreach (Renderer r in rc.GetComponentsInChildren<Renderer>(true))
                    {
                        // The instance ID set drops a renderer reached through more than one
                        // controller.
                        if (r != null && seen.Add(r.GetInstanceID())) Rain.Add(r);
                    }
                }
            }
            foreach (Renderer r in Rain)
            {
                if (r != null && r.enabled) { r.enabled = false; Hidden.Add(r); }
            }
            var pipe = UnityEngine.Rendering.GraphicsSettings.currentRenderPipeline;
            var urp = pipe != null
                ? pipe.TryCast<UnityEngine.Rendering.Universal.UniversalRenderPipelineAsset>() : null;
            var renderers = urp != null ? urp.m_RendererDataList : null;
            for (int i = 0; renderers != null && i < renderers.Length; i++)
            {
                var data = renderers[i];
                if (data == null || data.rendererFeatures == null) continue;
                var en = data.rendererFeatures.GetEnumerator();
                while (en.MoveNext())
                {
                    var rf = en.Current;
                    if (rf == null || !rf.isActive) continue;
                    string name = rf.name + " " + rf.GetIl2CppType().Name;
                    // Matches "rain" anywhere in the feature's object name or type name, ignoring
                    // case.
                    if (name.IndexOf("rain", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    rf.SetActive(false);
                    HiddenFeatures.Add(rf);
                }
            }
        }
        catch { }
    }

    private static void Restore()
    {
        foreach (Renderer r in Hidden)
            if (r != null) r.enabled = true;
        // Cleared so the next Hide records a fresh set.
        Hidden.Clear();
        foreach (ScriptableRendererFeature rf in HiddenFeatures)
        {
            try { if (rf != null) rf.SetActive(true); } catch { }
        }
        HiddenFeatures.Clear();
    }

    public static void Reset()
    {
        Restore();
        _inside = false;
        // Forces the next Hide to look for RainController objects again.
        _scanned = false;
        Rain.Clear();
        // Shelters are dropped too, so every caller must Add again.
        Shelters.Clear();
    }
}
