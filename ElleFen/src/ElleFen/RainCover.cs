/*
 * Hides rain visuals while the camera is inside any shelter registered through Add, and brings
 * them back when it leaves. Update polls at most every 0.2 s and calls Hide or Restore only when
 * the inside/outside answer changes, so each runs once per transition. Hide records exactly what
 * it turned off, and Restore turns back on only that. Reset runs on a scene change so renderers
 * cached from the old scene are dropped.
 */
using System.Collections.Generic;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Weather;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace ElleFen;

/// <summary>
/// While any registered shelter contains the camera, hide the RainController renderers and the
/// rain renderer features, and restore them when the camera leaves. Only rendering is touched.
/// </summary>
internal static class RainCover
{
    /// <summary>Shelter predicates keyed by provider.</summary>
    private static readonly Dictionary<string, System.Func<UnityEngine.Vector3, bool>> Shelters
        = new Dictionary<string, System.Func<UnityEngine.Vector3, bool>>();
    /// <summary>
    /// Renderers under RainController objects, collected on the first Hide and kept until Reset.
    /// </summary>
    private static readonly List<Renderer> Rain = new List<Renderer>();
    /// <summary>
    /// Only the renderers Hide actually switched off, so Restore leaves alone any that were already
    /// disabled.
    /// </summary>
    private static readonly List<Renderer> Hidden = new List<Renderer>();
    /// <summary>Renderer features deactivated by Hide(), held by reference so Restore() can re-activate them.</summary>
    private static readonly List<ScriptableRendererFeature> HiddenFeatures
        = new List<ScriptableRendererFeature>();
    /// <summary>
    /// _scanned guards the one-time collection of Rain. _inside is the last containment result and
    /// decides whether Hide or Restore is due.
    /// </summary>
    private static bool _scanned, _inside;
    /// <summary>
    /// Uses unscaled time, so pausing or slowing game time does not stop the polling.
    /// </summary>
    private static float _next;

    /// <summary>Register a shelter predicate.</summary>
    public static void Add(string key, System.Func<UnityEngine.Vector3, bool> inside)
    {
        // Adding again with the same key replaces the earlier predicate.
        if (key != null && inside != null) Shelters[key] = inside;
    }

    /// <summary>Deregister a shelter predicate; rain is restored on the next poll if the camera is no longer sheltered.</summary>
    public static void Remove(string key) { if (key != null) Shelters.Remove(key); }

    /// <summary>
    /// Called once per frame: checks camera containment every 0.2 s while a predicate is registered
    /// or the rain is hidden.
    /// </summary>
    public static void Update()
    {
        // Keeps polling after the last shelter is removed while rain is still hidden, so the next
        // poll finds inside false and restores it.
        if (Shelters.Count == 0 && !_inside) return;
        if (Time.unscaledTime < _next) return; _next = Time.unscaledTime + 0.2f;
        Vector3 c;
        try
        {
            var pc = PlayerSingleton<PlayerCamera>.Instance;
            // Prefers the player camera and falls back to Camera.main. With neither, this poll is
            // skipped and the current state is kept.
            Transform cam = pc != null && pc.Camera != null ? pc.Camera.transform
                : Camera.main != null ? Camera.main.transform : null;
            if (cam == null) return; c = cam.position;
        }
        catch { return; }
        bool inside = false;
        foreach (var f in Shelters.Values)
        {
            // One predicate returning true is enough. One that throws counts as false instead of
            // ending the loop.
            try { if (f(c)) { inside = true; break; } } catch { }
        }
        if (inside != _inside)
        {
            // _inside takes the new value, and that value picks Hide or Restore.
            if (_inside = inside) Hide(); else Restore();
        }
    }

    /// <summary>
    /// Disables every enabled renderer under the RainController objects (collected once), then
    /// deactivates every active URP renderer feature whose name or type name contains "rain".
    /// </summary>
    private static void Hide()
    {
        try
        {
            if (!_scanned)
            {
                _scanned = true;
                // Uses instance IDs to keep one entry per renderer, even if nested RainController
                // objects find the same child twice; inactive children are included.
                var done = new HashSet<int>();
                foreach (var rc in Object.FindObjectsOfType<RainController>())
                    foreach (var r in rc.GetComponentsInChildren<Renderer>(true))
                        if (r != null && done.Add(r.GetInstanceID())) Rain.Add(r);
            }
            // Skips destroyed and already-disabled renderers, so Hidden lists only what was
            // visible.
            foreach (var r in Rain) if (r != null && r.enabled) { r.enabled = false; Hidden.Add(r); }
            var rp = GraphicsSettings.currentRenderPipeline;
            var urp = rp != null ? rp.TryCast<UniversalRenderPipelineAsset>() : null;
            var data = urp != null ? urp.m_RendererDataList : null;
            for (int i = 0; data != null && i < data.Length; i++)
            {
                var d = data[i]; if (d == null || d.rendererFeatures == null) continue;
                foreach (var f in d.rendererFeatures)
                {
                    if (f == null || !f.isActive) continue;
                    // Checks the feature's asset name and Il2Cpp type name together, ignoring
                    // case, so a name such as "HeavyRainPass" matches.
                    if ((f.name + " " + f.GetIl2CppType().Name).IndexOf("rain", System.StringComparison.OrdinalIgnoreCase) < 0) continue;
                    f.SetActive(false); HiddenFeatures.Add(f);
                }
            }
        }
        catch { }
    }

    private static void Restore()
    {
        foreach (var r in Hidden) if (r != null) r.enabled = true;
        Hidden.Clear();
        foreach (var f in HiddenFeatures)
        {
            try { if (f != null) f.SetActive(true); } catch { }
        }
        HiddenFeatures.Clear();
    }

    /// <summary>Session reset (scene change): restore first, then drop every shelter and every held renderer.</summary>
    public static void Reset()
    {
        // Restore runs before the lists are cleared so nothing stays hidden. Clearing _scanned
        // makes the next Hide search the new scene.
        Restore();
        _inside = false; _scanned = false;
        Rain.Clear();
        Shelters.Clear();
    }
}
