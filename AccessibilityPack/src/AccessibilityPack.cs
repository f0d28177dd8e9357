/*
 * Adds accessibility options to the game from one mod class whose per-frame update drives several
 * static helpers, each wrapped so a failure only warns once and never stops the others. Settings
 * live in one preferences category created at start-up, and the helpers read the entries' values
 * on every pass rather than caching them, so changes take effect on their next tick. When a save
 * finishes loading, the mod stamps the time, drops remembered text sizes and forces the colour
 * filter to be re-applied. Sound cues come from patched game methods plus a throttled scan for
 * nearby police, and that scan also feeds the arrow drawn on a private overlay canvas.
 */
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Messaging;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Police;
using Il2CppScheduleOne.UI.Phone;
using Il2CppTMPro;
using MelonLoader;
using S1API.Lifecycle;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;

[assembly: MelonInfo(typeof(AccessibilityPack.AccessMod), "Accessibility Pack", "1.0.0", "EldeLio")]

namespace AccessibilityPack;

/// <summary>
/// Accessibility pack for Schedule I: a bigger text-size slider, on-screen
/// colour filters, sound cues for deals, waiting customers, police close by and
/// new texts, plus a tap-to-sprint toggle. Switch it on in the Accessibility app
/// on your phone.
/// </summary>
public sealed class AccessMod : MelonMod
{
    internal static MelonLogger.Instance Log;
    /// <summary>
    /// Labels already warned about. Safe and Cue.Play both add to it, so each failing feature logs
    /// one warning per session and later failures stay silent.
    /// </summary>
    internal static readonly HashSet<string> Warned = new();

    /// <summary>
    /// Read through Value on every pass. TextSize clamps it to 1..1.5, so an edited file can't
    /// shrink text or grow it past that.
    /// </summary>
    internal static MelonPreferences_Entry<float> TextScale;
    internal static MelonPreferences_Entry<int> Filter;            // 0 off, 1 protan, 2 deutan, 3 tritan, 4 high contrast
    internal static MelonPreferences_Entry<bool> Cues;
    internal static MelonPreferences_Entry<bool> PoliceArrow;
    internal static MelonPreferences_Entry<bool> TapSprint;

    /// <summary>Time the save finished loading; cues stay quiet shortly after.</summary>
    internal static float LoadedAt = -999f;

    public override void OnInitializeMelon()
    {
        Log = LoggerInstance;
        try
        {
            // Entries are created before anything reads them. If this block throws, the helpers'
            // later reads fail inside Safe and warn once each.
            var cat = MelonPreferences.CreateCategory("AccessibilityPack", "Accessibility Pack");
            TextScale = cat.CreateEntry("TextScale", 1f,
                "Text size (1 = normal, up to 1.5)");
            Filter = cat.CreateEntry("ColorFilter", 0,
                "Color filter: 0 off, 1 red-green (protan), 2 red-green (deutan), 3 blue-yellow (tritan), 4 high contrast");
            Cues = cat.CreateEntry("SoundCues", false,
                "Sound cues for deals, waiting customers, police and texts");
            PoliceArrow = cat.CreateEntry("PoliceArrow", false,
                "Arrow pointing toward police close by");
            TapSprint = cat.CreateEntry("TapToSprint", false,
                "Tap sprint once to run until you stop moving");

            // Hooks are attached once here. A failure to find or patch one method is logged
            // separately and does not stop the others.
            Cue.Patch(HarmonyInstance);
            // Runs on every completed load, not only the first, so the quiet period and the
            // re-application cover each save loaded.
            GameLifecycle.OnLoadComplete += () =>
            {
                LoadedAt = Time.unscaledTime;
                // Remembered sizes are keyed by native object pointers that belong to the previous
                // scene's widgets, so they are dropped rather than reused.
                TextSize.Forget();
                Colors.Apply();
            };

            Log.Msg("Accessibility Pack loaded. Open the Accessibility app on your phone to switch things on.");
        }
        catch (Exception e)
        {
            Log.Error("Accessibility Pack couldn't start: " + e.Message
                + ". It needs MelonLoader 0.7 and S1API (Bars fork) 3.2.3 or newer.");
        }
    }

    /// <summary>
    /// The order is fixed: Cue.Tick refreshes the police target before UpdateArrow positions the
    /// arrow in the same frame.
    /// </summary>
    public override void OnUpdate()
    {
        Safe(TextSize.Tick, "text size");
        Safe(Colors.Tick, "color filter");
        Safe(Cue.Tick, "sound cues");
        Safe(Cue.UpdateArrow, "police arrow");
        Safe(Sprint.Tick, "tap to sprint");
    }

    public override void OnGUI() { Safe(Cue.DrawArrow, "police arrow"); }

    // ----- Helpers -----
    internal static void Safe(Action a, string what)
    {
        try { a(); }
        catch (Exception e)
        {
            if (Warned.Add(what)) Log?.Warning("Accessibility Pack: " + what + " (" + e.Message + ").");
        }
    }

    /// <summary>
    /// Failures while writing preferences are ignored, and the in-memory values stay in effect.
    /// </summary>
    internal static void SaveSettings() { try { MelonPreferences.Save(); } catch { } }
}

// ===== Bigger text =====

/// <summary>
/// Scales on-screen text. Nothing is baked: original sizes are remembered per
/// widget and re-applied; sizes changed elsewhere are picked up as new originals.
/// </summary>
internal static class TextSize
{
    /// <summary>
    /// Size, Min, Max and Wrap are the widget's own values before scaling. Set is the size last
    /// written here, compared on the next pass to detect outside changes. Touched marks that word
    /// wrapping was switched off here.
    /// </summary>
    private struct Orig { public float Size, Min, Max, Set; public bool Wrap, Touched; }
    /// <summary>
    /// Keyed by native pointer, with one map per text system. Entries outlive their widgets until
    /// Forget, the size cap or a return to scale 1 clears them.
    /// </summary>
    private static readonly Dictionary<IntPtr, Orig> Tmp = new();
    private static readonly Dictionary<IntPtr, Orig> Ugui = new();
    /// <summary>
    /// Time of the next allowed pass. Zero makes the next Tick run at once.
    /// </summary>
    private static float _next;
    /// <summary>
    /// Scale written on the last full pass. While the wanted scale differs from it, passes are
    /// scheduled 0.1 s apart instead of 1.5 s.
    /// </summary>
    private static float _applied = 1f;

    public static void Forget()
    {
        Tmp.Clear(); Ugui.Clear(); _applied = 1f; _next = 0f;
    }

    /// <summary>
    /// Only text on screen-space canvases is scaled. Text whose root canvas is world-space, or that
    /// has no canvas, is left alone.
    /// </summary>
    private static bool OnScreen(Canvas c)
    {
        if (c == null) return false;
        var root = c.rootCanvas;
        return root != null && root.renderMode != RenderMode.WorldSpace;
    }

    // Text counts from the last pass.
    public static int LastTmp, LastUgui, Seen;

    public static string Sample = "";

    public static void Tick()
    {
        var scale = Mathf.Clamp(AccessMod.TextScale.Value, 1f, 1.5f);
        if (Time.unscaledTime < _next) return;
        // A pass that finds the scale changed schedules the next pass only 0.1 s away, catching
        // widgets that appear just after. Once a pass runs with the scale already applied, the gap
        // returns to 1.5 s.
        _next = Time.unscaledTime + (Mathf.Approximately(scale, _applied) ? 1.5f : 0.1f);
        // At scale 1 with nothing remembered there is nothing to restore, so the scene scan is
        // skipped entirely.
        if (Mathf.Approximately(scale, 1f) && Tmp.Count == 0 && Ugui.Count == 0) { _applied = 1f; return; }
        var live = new HashSet<IntPtr>();

        // These counters and Sample describe this pass only. Seen counts every text object found,
        // whether on screen or not.
        LastTmp = 0; LastUgui = 0; Seen = 0;
        foreach (var t in UnityEngine.Object.FindObjectsByType<TMP_Text>(FindObjectsSortMode.None))
        {
            Seen++;
            if (t == null || !OnScreen(t.canvas)) continue;
            LastTmp++;
            var key = t.Pointer;
            live.Add(key);
            // An original is kept while the widget's current size still equals what was last
            // written. Any other size means the game changed it, so that size becomes the new
            // original. Example at 1.2: 20 is written as 24 and stays original 20; if the game
            // then sets 30, 30 becomes the original and 36 is written.
            if (!Tmp.TryGetValue(key, out var o) || Mathf.Abs((t.enableAutoSizing ? t.fontSizeMax : t.fontSize) - o.Set) > 0.01f)
                o = new Orig { Size = t.fontSize, Min = t.fontSizeMin, Max = t.fontSizeMax, Wrap = t.enableWordWrapping || o.Touched, Touched = o.Touched };
            // One-word labels wrap badly once they grow (NOTIFICATIO / N). Only
            // while scaling, and only when there is nothing to wrap.
            if (o.Wrap && scale > 1.01f)
            {
                var txt = t.text;
                // A label counts as one word when it has no space after trimming and no line
                // break. Text with spaces keeps its wrapping.
                if (!string.IsNullOrEmpty(txt) && txt.Trim().IndexOf(' ') < 0 && txt.IndexOf('\n') < 0)
                {
                    t.enableWordWrapping = false;
                    o.Touched = true;
                }
            }
            else if (o.Touched && scale <= 1.01f)
            {
                // Wrapping comes back only once the scale drops to about 1, and only on widgets
                // this class changed.
                t.enableWordWrapping = o.Wrap;
                o.Touched = false;
            }
            // Auto-sized text scales its min and max bounds instead of its size, and Set tracks
            // the max because that is what the drift check above compares.
            if (t.enableAutoSizing) { t.fontSizeMax = o.Max * scale; t.fontSizeMin = o.Min * scale; o.Set = t.fontSizeMax; }
            else { t.fontSize = o.Size * scale; o.Set = t.fontSize; }
            Tmp[key] = o;
            // Sample records the first on-screen text of the pass, with its original and current
            // size.
            if (LastTmp == 1)
                Sample = t.name + " " + o.Size.ToString("0.#") + "->" + t.fontSize.ToString("0.#") + (t.enableAutoSizing ? " auto" : "");
        }
        foreach (var t in UnityEngine.Object.FindObjectsByType<UnityEngine.UI.Text>(FindObjectsSortMode.None))
        {
            if (t == null || !OnScreen(t.canvas)) continue;
            if (t.name == "WSA_Label") continue;
            LastUgui++;
            var key = t.Pointer;
            live.Add(key);
            var cur = t.resizeTextForBestFit ? t.resizeTextMaxSize : (float)t.fontSize;
            // Legacy sizes are integers, so the drift check allows 0.5 rather than 0.01 and
            // rounding isn't mistaken for an outside change. Example: 14 at 1.2 is written as 17,
            // and 17 is then recognised as this class's own value.
            if (!Ugui.TryGetValue(key, out var o) || Mathf.Abs(cur - o.Set) > 0.5f)
                o = new Orig { Size = t.fontSize, Min = t.resizeTextMinSize, Max = t.resizeTextMaxSize };
            if (t.resizeTextForBestFit)
            {
                t.resizeTextMaxSize = Mathf.RoundToInt(o.Max * scale);
                t.resizeTextMinSize = Mathf.RoundToInt(o.Min * scale);
                o.Set = t.resizeTextMaxSize;
            }
            else
            {
                t.fontSize = Mathf.RoundToInt(o.Size * scale);
                o.Set = t.fontSize;
            }
            Ugui[key] = o;
        }
        // Past the cap only the entries of widgets no longer on screen go, so a live widget keeps its original.
        if (Tmp.Count + Ugui.Count > 6000) { foreach (var k in new List<IntPtr>(Tmp.Keys)) if (!live.Contains(k)) Tmp.Remove(k); foreach (var k in new List<IntPtr>(Ugui.Keys)) if (!live.Contains(k)) Ugui.Remove(k); }
        _applied = scale;
        // Returning to scale 1 works through this last pass: it writes every original back and
        // restores wrapping, then empties the maps. After that the early exit above keeps the
        // scene scan off.
        if (Mathf.Approximately(scale, 1f)) { Tmp.Clear(); Ugui.Clear(); }
    }
}

// ===== Colour filters =====

/// <summary>
/// Whole-screen colour filter via a post-processing volume on the main camera,
/// using the built-in channel mixer. High contrast adds a contrast and
/// saturation boost.
/// </summary>
internal static class Colors
{
    /// <summary>
    /// Indexed by the Filter setting, and its length sets the clamp range in Tick.
    /// </summary>
    public static readonly string[] Names = { "Off", "Red-green (protan)", "Red-green (deutan)", "Blue-yellow (tritan)", "High contrast" };
    public static readonly string[] Short = { "Off", "Protan", "Deutan", "Tritan", "Contrast" };

    // Channel mixer rows: output red from (R,G,B), output green, output blue.
    private static readonly float[][] Mix =
    {
        null,
        new[] { 100f,  0f,    0f, -25.5f, 125.5f,  0f,   30.3f, -54.5f, 124.2f }, // protan
        new[] { 100f,  0f,    0f, -43.8f, 143.8f,  0f,   26.2f, -56.2f, 130f },   // deutan
        new[] { 100f,  0f,    0f,   3.5f, 153.2f, -56.7f, 3.5f, -51f,   147.5f }, // tritan
        null,
    };

    private static GameObject _go;
    private static Volume _vol;
    private static ChannelMixer _cm;
    private static ColorAdjustments _ca;
    /// <summary>
    /// Filter index whose parameters are currently in the profile. The value -1 forces them to be
    /// written on the next pass.
    /// </summary>
    private static int _shown = -1;
    private static float _next;

    /// <summary>
    /// Called after each load so the next Tick rewrites the parameters and re-checks the camera
    /// straight away.
    /// </summary>
    public static void Apply() { _shown = -1; _next = 0f; }

    public static void Tick()
    {
        if (Time.unscaledTime < _next) return;
        _next = Time.unscaledTime + 1f;
        // Out-of-range settings are clamped, so 7 acts as high contrast and -1 as off.
        var f = Mathf.Clamp(AccessMod.Filter.Value, 0, Names.Length - 1);
        if (f == 0)
        {
            // Off only disables the volume and keeps the object and profile for reuse. Setting
            // _shown to 0 means choosing a filter later rewrites its parameters.
            if (_vol != null && _vol.enabled) _vol.enabled = false;
            _shown = 0;
            return;
        }
        // Make is retried on each pass while the volume is missing, including after it has been
        // destroyed.
        if (_vol == null) Make();
        if (_vol == null) return;
        if (f != _shown)
        {
            // High contrast has no mixer row, so it switches the channel mixer off and relies on
            // colour adjustments alone. The colour-blind filters do the reverse.
            var m = Mix[f];
            _cm.active = m != null;
            if (m != null)
            {
                Set(_cm.redOutRedIn, m[0]); Set(_cm.redOutGreenIn, m[1]); Set(_cm.redOutBlueIn, m[2]);
                Set(_cm.greenOutRedIn, m[3]); Set(_cm.greenOutGreenIn, m[4]); Set(_cm.greenOutBlueIn, m[5]);
                Set(_cm.blueOutRedIn, m[6]); Set(_cm.blueOutGreenIn, m[7]); Set(_cm.blueOutBlueIn, m[8]);
            }
            _ca.active = f == 4;
            if (f == 4) { Set(_ca.contrast, 35f); Set(_ca.saturation, 25f); }
            _shown = f;
        }
        _vol.enabled = true;
        // Repeated on every pass because the main camera can change between scenes, and each
        // camera needs post-processing on and the filter layer in its volume mask.
        EnsureCameraPost();
    }

    /// <summary>
    /// A URP volume parameter only takes effect when its override flag is set, so the flag is set
    /// together with the value.
    /// </summary>
    private static void Set(ClampedFloatParameter p, float v) { p.overrideState = true; p.value = v; }

    /// <summary>
    /// Creates a persistent global volume with its own profile, holding a channel mixer and a
    /// colour adjustments component. Both stay inactive until Tick chooses a filter.
    /// </summary>
    private static void Make()
    {
        _go = new GameObject("EldeLio_AccessFilter");
        UnityEngine.Object.DontDestroyOnLoad(_go);
        try
        {
            // Borrows the layer of an existing global volume, so the camera's volume mask most
            // likely already includes it. If none is found, the object stays on the default layer.
            foreach (var v in UnityEngine.Object.FindObjectsByType<Volume>(FindObjectsSortMode.None))
                if (v != null && v.isGlobal) { _go.layer = v.gameObject.layer; break; }
        }
        catch { }
        _vol = _go.AddComponent<Volume>();
        _vol.isGlobal = true;
        // Priority 1000 ranks this volume above the scene's own volumes so its overridden values
        // win, and weight 1 applies them fully.
        _vol.priority = 1000f;
        _vol.weight = 1f;
        var profile = ScriptableObject.CreateInstance<VolumeProfile>();
        // Keeps the profile from being unloaded as an unused asset when scenes change.
        profile.hideFlags = HideFlags.DontUnloadUnusedAsset;
        _cm = profile.Add<ChannelMixer>(false);
        _ca = profile.Add<ColorAdjustments>(false);
        _vol.sharedProfile = profile;
    }

    /// <summary>Switches post-processing on for the main camera and lets it see the filter's layer.</summary>
    private static void EnsureCameraPost()
    {
        try
        {
            var cam = Camera.main;
            if (cam == null) return;
            var data = cam.GetComponent<UniversalAdditionalCameraData>();
            if (data != null && !data.renderPostProcessing) data.renderPostProcessing = true;
            // Adds the filter's layer bit to the mask and keeps any bits already set. Example:
            // layer 8 adds 256.
            if (data != null && _go != null) data.volumeLayerMask |= (LayerMask)(1 << _go.layer);
        }
        catch { }
    }
}

// ===== Sound cues =====

/// <summary>
/// Gentle tones for game events that are otherwise only seen on the phone:
/// a deal being offered, a customer waiting for product, police closing in,
/// and a new text message. Tones are made in code (no audio asset).
/// </summary>
internal static class Cue
{
    /// <summary>
    /// Values double as indexes into ByKind, LastAt and Gap, so their order must match those
    /// arrays.
    /// </summary>
    private enum Kind { Deal, Waiting, Police, Text }

    public const float Volume = 0.55f;
    private static AudioSource _src;
    private static readonly Dictionary<Kind, AudioClip> Clips = new();
    /// <summary>
    /// Time of the last offered deal. TextPost uses it to stay quiet for the texts that follow.
    /// </summary>
    private static float _lastDeal = -99f;
    /// <summary>
    /// Officers within 25 m at the last scan. Only an officer not in this set counts as newly
    /// close.
    /// </summary>
    private static readonly HashSet<IntPtr> Near = new();
    private static readonly int[] ByKind = new int[4];
    private static readonly float[] LastAt = { -99f, -99f, -99f, -99f };     // last play time per kind
    private static readonly float[] Gap = { 3f, 20f, 10f, 1.5f };       // minimum seconds between plays per kind
    /// <summary>
    /// _nextPolice paces the scan to every 0.4 s. _policeCooldown keeps police tones at least 10 s
    /// apart, on top of the per-kind gap.
    /// </summary>
    private static float _nextPolice, _policeCooldown;
    /// <summary>
    /// Position of the nearest officer within 30 m. It is null when there is none or the arrow is
    /// off, and UpdateArrow reads it every frame.
    /// </summary>
    private static Vector3? _arrowTo;
    private static float _arrowDist;
    /// <summary>
    /// Customers currently known to be waiting, so a repeated call with the same state does not cue
    /// again.
    /// </summary>
    private static readonly HashSet<IntPtr> Awaiting = new();

    /// <summary>Patches the game methods the cues listen to.</summary>
    public static void Patch(Harmony h)
    {
        // Harmony fills postfix arguments by matching parameter names. So __instance, awaiting,
        // message and notify must match the patched methods' signatures.
        Try(h, typeof(Customer), "NotifyPlayerOfContract", nameof(DealPost));
        Try(h, typeof(Customer), "SetOfferedContract", nameof(DealPost));
        Try(h, typeof(Customer), "SetIsAwaitingDelivery", nameof(WaitPost));
        Try(h, typeof(MSGConversation), "SendMessage", nameof(TextPost));
    }

    private static void Try(Harmony h, Type t, string m, string post)
    {
        try
        {
            // If the method is not found, the patch call throws and the warning names the hook.
            // The mod keeps running without that cue.
            h.Patch(AccessTools.Method(t, m),
                postfix: new HarmonyMethod(typeof(Cue), post));
        }
        catch (Exception e)
        {
            AccessMod.Log?.Warning("Accessibility Pack: couldn't hook " + t.Name + "." + m + " (" + e.Message + ").");
        }
    }

    /// <summary>
    /// Cues need the setting on and more than 8 s since the last load. Before any load, LoadedAt is
    /// -999, so this gate is open then.
    /// </summary>
    private static bool Ready => AccessMod.Cues.Value && Time.unscaledTime - AccessMod.LoadedAt > 8f;

    /// <summary>A deal was just offered to the player.</summary>
    private static void DealPost()
    {
        if (!Ready) return;
        // Stamped before Play, so the text suppression applies even when the deal tone itself is
        // held back by its 3 s gap.
        _lastDeal = Time.unscaledTime;
        Play(Kind.Deal);
    }

    /// <summary>Customer transition into or out of the waiting-for-delivery state.</summary>
    private static void WaitPost(Customer __instance, bool awaiting)
    {
        if (__instance == null) return;
        var key = __instance.Pointer;
        // Leaving the waiting state forgets the customer, so their next wait counts as new.
        if (!awaiting) { Awaiting.Remove(key); return; }
        if (!Awaiting.Add(key)) return;   // only the first moment of waiting
        // The customer is recorded even while cues are off or quiet, so a wait that began during
        // the quiet period never cues later.
        if (Ready) Play(Kind.Waiting);
    }

    /// <summary>An NPC sent us a text message.</summary>
    private static void TextPost(Message message, bool notify)
    {
        if (!Ready || !notify || message == null)
            return;
        // Player's own messages echo.
        if (message.sender == Message.ESenderType.Player) return;
        // Right after a deal the texts are just the night's thread.
        if (Time.unscaledTime - _lastDeal < 2.5f) return;
        // Still subject to the 1.5 s gap in Play, so a burst of texts gives a single tone.
        Play(Kind.Text);
    }

    /// <summary>Checked a few times a second: nearest active police officer.</summary>
    public static void Tick()
    {
        // Runs at most every 0.4 s, and between scans the arrow keeps the last target.
        if (Time.unscaledTime < _nextPolice) return;
        _nextPolice = Time.unscaledTime + 0.4f;
        _arrowTo = null;
        var wantTone = Ready;
        var wantArrow = AccessMod.PoliceArrow.Value;
        // With both features off the near set is emptied, so officers already close when one is
        // switched on count as newly arrived.
        if (!wantTone && !wantArrow) { Near.Clear(); return; }
        var p = Player.Local;
        if (p == null) return;
        var all = PoliceOfficer.Officers;
        if (all == null) return;
        var pos = p.transform.position;
        float best = float.MaxValue;
        bool entered = false;
        // Built fresh and then copied into Near, so officers that moved beyond 25 m or were
        // destroyed drop out.
        var next = new HashSet<IntPtr>();
        for (int i = 0; i < all.Count; i++)
        {
            var o = all[i];
            if (o == null || !o.gameObject.activeInHierarchy) continue;
            float d = Vector3.Distance(o.transform.position, pos);
            // The arrow tracks the nearest officer within 30 m. That ring is wider than the 25 m
            // one for the tone, so an approaching officer shows the arrow first.
            if (d < 30f && d < best)
            {
                best = d;
                _arrowTo = o.transform.position;
                _arrowDist = d;
            }
            if (d < 25f)
            {
                next.Add(o.Pointer);
                // Example: an officer moving from 26 m to 24 m sets entered, but staying at 24 m
                // on later scans does not.
                if (!Near.Contains(o.Pointer)) entered = true;
            }
        }
        Near.Clear();
        foreach (var n in next) Near.Add(n);
        if (!wantArrow) _arrowTo = null;
        // Both this 10 s cooldown and the 10 s per-kind gap in Play must have passed.
        if (entered && wantTone && Time.unscaledTime >= _policeCooldown)
        {
            _policeCooldown = Time.unscaledTime + 10f;
            Play(Kind.Police);
        }
    }

    // ----- Police direction arrow -----

    private static GameObject _canvasGo;
    private static RectTransform _arrowRt;
    private static Text _arrowLabel;

    /// <summary>
    /// Builds the overlay once and keeps it across scenes: a top-sorted screen-space canvas holding
    /// the arrowhead image with a bold label beneath. Both ignore raycasts, so they never catch
    /// clicks.
    /// </summary>
    private static void EnsureArrowUi()
    {
        if (_canvasGo != null) return;
        _canvasGo = new GameObject("EldeLio_AccessArrow");
        UnityEngine.Object.DontDestroyOnLoad(_canvasGo);
        var c = _canvasGo.AddComponent<Canvas>();
        c.renderMode = RenderMode.ScreenSpaceOverlay;
        c.sortingOrder = 30000;
        var go = new GameObject("Arrow");
        go.transform.SetParent(_canvasGo.transform, false);
        var img = go.AddComponent<RawImage>();
        if (_tri == null) _tri = Triangle();
        img.texture = _tri;
        img.raycastTarget = false;
        _arrowRt = go.GetComponent<RectTransform>();
        var lg = new GameObject("Label");
        lg.transform.SetParent(_canvasGo.transform, false);
        _arrowLabel = lg.AddComponent<Text>();
        _arrowLabel.raycastTarget = false;
        // If the built-in font can't be loaded, the failure is ignored and the label is set up
        // without it.
        try { _arrowLabel.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf"); } catch { }
        _arrowLabel.alignment = TextAnchor.MiddleCenter;
        _arrowLabel.fontStyle = FontStyle.Bold;
        _arrowLabel.color = Color.white;
        var sh = lg.AddComponent<Shadow>();
        sh.effectDistance = new Vector2(2, -2);
    }

    /// <summary>Positions the floating arrow toward the nearest police. Called every frame.</summary>
    public static void UpdateArrow()
    {
        bool phoneOpen = false;
        // Any failure reading the phone state counts as closed.
        try { phoneOpen = PlayerSingleton<Phone>.Instance.IsOpen; } catch { }
        // Hides the canvas rather than destroying it when there is no target, the arrow is off,
        // there is no main camera or the phone is open.
        if (!_arrowTo.HasValue || !AccessMod.PoliceArrow.Value || Camera.main == null || phoneOpen)
        {
            if (_canvasGo != null && _canvasGo.activeSelf) _canvasGo.SetActive(false);
            return;
        }
        EnsureArrowUi();
        if (!_canvasGo.activeSelf) _canvasGo.SetActive(true);
        var cam = Camera.main;
        // Converts the direction into camera space, so Atan2(x, z) gives the bearing. Example: an
        // officer straight to the right gives x > 0 and z = 0, so 90°.
        var local = cam.transform.InverseTransformDirection(_arrowTo.Value - cam.transform.position);
        float ang = Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg;   // 0 = dead ahead, clockwise
        float rad = Mathf.Min(Screen.width, Screen.height) * 0.18f;
        float rr = ang * Mathf.Deg2Rad;
        // The arrow sits on a circle around screen centre whose radius is 18% of the shorter side.
        // At 1920x1080 that is 194.4 px, so 90° places it 194.4 px right of centre.
        var pos = new Vector2(Screen.width / 2f + Mathf.Sin(rr) * rad,
                              Screen.height / 2f + Mathf.Cos(rr) * rad);
        // Size grows with screen height but never below 34 px. For example, 1080 gives 48.6 px.
        float px = Mathf.Max(34f, Screen.height * 0.045f);
        _arrowRt.anchorMin = _arrowRt.anchorMax = new Vector2(0, 0);
        _arrowRt.sizeDelta = new Vector2(px, px);
        // Anchors sit at the bottom-left and the position is in pixels, which on a screen-space
        // overlay canvas matches screen coordinates.
        _arrowRt.position = pos;
        // The texture points up, and a negative Z rotation turns it clockwise. So at 90° it points
        // right, matching its place on the circle.
        _arrowRt.localEulerAngles = new Vector3(0, 0, -ang);
        var lrt = _arrowLabel.rectTransform;
        lrt.anchorMin = lrt.anchorMax = new Vector2(0, 0);
        lrt.sizeDelta = new Vector2(220f, px * 0.8f);
        // The label sits just below the arrow, with a font size of 42% of the arrow size: 48.6 px
        // gives 20.
        lrt.position = pos - new Vector2(0f, px * 0.9f);
        _arrowLabel.fontSize = Mathf.RoundToInt(px * 0.42f);
        _arrowLabel.text = "POLICE " + Mathf.RoundToInt(_arrowDist) + "m";
    }

    /// <summary>Floating marker drawn by UpdateArrow; kept for callers.</summary>
    public static void DrawArrow() { }

    /// <summary>Up-pointing arrowhead, 64x64 with transparency.</summary>
    private static Texture2D Triangle()
    {
        var t = new Texture2D(64, 64, TextureFormat.RGBA32, false);
        var px = new Il2CppStructArray<UnityEngine.Color32>(64 * 64);
        // Drawn row by row from the bottom, narrowing linearly to the apex. Rows below 4 are
        // empty, and a 5-pixel white border on the slanted sides plus rows 4 to 8 frames a blue
        // fill. Example: at row 32 the half width is 15.75 px, so columns 16 to 47 are inside.
        for (int y = 0; y < 64; y++)
            for (int x = 0; x < 64; x++)
            {
                float v = y / 63f;                        // 0 bottom .. 1 top
                float half = (0.5f - v * 0.5f) * 64f;     // half width 32..0 px; apex at v=1
                float dx = Mathf.Abs(x - 31.5f);
                bool inside = dx <= half && y >= 4;
                bool edge = inside && (dx > half - 5f || y < 9);
                px[y * 64 + x] = !inside ? new Color32(0, 0, 0, 0)
                    : edge ? new Color32(255, 255, 255, 255)
                    : new Color32(40, 110, 255, 240);
            }
        t.SetPixels32(px);
        t.Apply(false);
        // Kept loaded across scenes, and EnsureArrowUi caches it in _tri so it is built only once.
        t.hideFlags = HideFlags.DontUnloadUnusedAsset;
        t.filterMode = FilterMode.Bilinear;
        return t;
    }

    private static Texture2D _tri;

    /// <summary>Short tones, generated once per kind.</summary>
    private static AudioClip Make(Kind k)
    {
        (float Hz, float Sec)[] notes = k switch
        {
            Kind.Deal => new[] { (660f, 0.12f), (880f, 0.18f) },
            Kind.Waiting => new[] { (740f, 0.09f), (740f, 0.09f), (740f, 0.09f) },
            Kind.Police => new[] { (440f, 0.2f), (330f, 0.28f) },
            _ => new[] { (1046f, 0.16f) },
        };
        // Each note is followed by 50 ms of silence, and the buffer is sized for all notes plus
        // gaps. Example: the deal cue is (0.12 + 0.05) + (0.18 + 0.05) = 0.40 s, which is 17640
        // samples at 44100 Hz.
        const float gap = 0.05f;
        float total = 0f;
        foreach (var n in notes) total += n.Sec + gap;
        var rate = 44100;
        int len = Mathf.CeilToInt(total * rate);
        var data = new Il2CppStructArray<float>(len);
        int i0 = 0;
        foreach (var (Hz, Sec) in notes)
        {
            int n = Mathf.RoundToInt(Sec * rate);
            // The bound on len stops rounded note lengths from running past the buffer.
            for (int s = 0; s < n && i0 + s < len; s++)
            {
                float t = s / (float)rate;
                // Each note ramps up over 8 ms to avoid a click, then decays exponentially. The
                // police tone decays more slowly, at rate 6 instead of 9.
                float env = Mathf.Min(1f, t / 0.008f) * Mathf.Exp(-t * (k == Kind.Police ? 6f : 9f));
                // A fundamental plus a quieter octave, scaled so the peak stays under 0.57 (0.95 ×
                // 0.6), well inside the -1..1 range.
                data[i0 + s] = (Mathf.Sin(2f * Mathf.PI * Hz * t) * 0.8f
                    + Mathf.Sin(4f * Mathf.PI * Hz * t) * 0.15f) * env * 0.6f;
            }
            i0 += n + Mathf.RoundToInt(gap * rate);
        }
        // Mono and not streamed. Loudness comes from the shared source's volume set in Play.
        var clip = AudioClip.Create("ws_cue_" + k, len, 1, rate, false);
        clip.SetData(data, 0);
        clip.hideFlags = HideFlags.DontUnloadUnusedAsset;
        return clip;
    }

    /// <summary>Console verb: play one kind by name (for checking loudness).</summary>
    public static string DevPlay(string which)
    {
        // Parsing ignores case, and any name that isn't a kind returns the list of names.
        if (Enum.TryParse<Kind>(which, true, out var k))
        {
            LastAt[(int)k] = -99f;        // bypass cooldowns for the test
            Play(k);
            return "played " + k + " at " + Volume;
        }
        return "kinds: Deal Waiting Police Text";
    }

    public static string DevInfo()
    {
        // Filter is clamped to 0..4 so an out-of-range setting still indexes Names.
        return "cues " + AccessMod.Cues.Value + " played " + Played + " (deal " + ByKind[0] + " wait " + ByKind[1]
            + " police " + ByKind[2] + " text " + ByKind[3] + "); police near " + Near.Count
            + (_arrowTo.HasValue ? " arrow " + _arrowDist.ToString("0") + "m" : "")
            + "; filter " + Colors.Names[Mathf.Clamp(AccessMod.Filter.Value, 0, 4)]
            + "; text x" + AccessMod.TextScale.Value + "; sprint " + AccessMod.TapSprint.Value;
    }

    public static int Played;

    /// <summary>
    /// Creates the shared source on first use, applies the per-kind gap, then plays the cached
    /// clip. All errors are caught and reported once under the label cue.
    /// </summary>
    private static void Play(Kind k)
    {
        try
        {
            if (_src == null)
            {
                var go = new GameObject("EldeLio_AccessCues");
                UnityEngine.Object.DontDestroyOnLoad(go);
                _src = go.AddComponent<AudioSource>();
                // Fully 2D, so the tone plays at the same level wherever the player stands.
                _src.spatialBlend = 0f;
                _src.playOnAwake = false;
                _src.volume = Volume;
            }
            // Example: a text tone at 10.0 s blocks another text tone until 11.5 s, while other
            // kinds keep their own timers.
            if (Time.unscaledTime - LastAt[(int)k] < Gap[(int)k]) return;
            LastAt[(int)k] = Time.unscaledTime;
            // Counted once the gap allows it, before the clip is made. Played only rises after the
            // clip starts.
            ByKind[(int)k]++;
            // Unity's null check also catches a clip that has been destroyed, which is then
            // rebuilt.
            if (!Clips.TryGetValue(k, out var clip) || clip == null)
                Clips[k] = clip = Make(k);
            _src.volume = Volume;
            _src.PlayOneShot(clip, 1f);
            Played++;
        }
        catch (Exception e)
        {
            if (AccessMod.Warned.Add("cue"))
                AccessMod.Log?.Warning("Accessibility Pack: sound cue (" + e.Message + ").");
        }
    }
}
