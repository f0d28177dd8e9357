/*
 * Restyles the immediate-mode GUI windows of other loaded mods to match the game, and moves their
 * text to the game's fonts. At late init it scans assemblies with matching names for a type named
 * Ui and puts Harmony prefixes on its Fill and Button methods. The Fill prefix darkens and rounds
 * large panels. The Button prefix draws a rounded button and its label itself, through delegates
 * to that same type's Hover, Click and Text kept in Kits. Ready takes the game's fonts and button
 * colours from its text input screen, and OnGUI and the FontPass coroutine apply the fonts, with
 * _off stopping all of it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using MelonLoader;
using UnityEngine;
using VelsaTix;
using Il2CppTMPro;
using Il2CppScheduleOne.UI;

[assembly: MelonInfo(typeof(GalreNex.Core), "Look", "1.0.0", "EldeLio")]

namespace GalreNex
{
    public sealed class Core : MelonMod
    {
        /// <summary>
        /// Set in OnInitializeMelon; the static members below log through it, so they rely on that
        /// having run first.
        /// </summary>
        internal static MelonLogger.Instance Log;
        /// <summary>
        /// Must match the mod's Ui.Text parameter for parameter, or Delegate.CreateDelegate throws
        /// and that Button stays unpatched.
        /// </summary>
        delegate void TextFn(Rect r, string s, int size, Color c, TextAnchor a, bool bold, bool wrap);
        /// <summary>
        /// Holds one Ui type's Hover, Click and Text helpers, so ButtonPrefix calls the helpers of
        /// the mod whose Button was hit.
        /// </summary>
        sealed class Kit
        {
            public Func<Rect, bool> Hover, Click;
            public TextFn Text;
        }
        /// <summary>
        /// Keyed by the patched Button method, so the one shared ButtonPrefix finds the right mod's
        /// kit through __originalMethod.
        /// </summary>
        static readonly Dictionary<MethodBase, Kit> Kits = new Dictionary<MethodBase, Kit>();
        /// <summary>
        /// Set only in OnLateInitializeMelon and never cleared; once true, the prefixes, OnGUI and
        /// OnUpdate leave everything as it was.
        /// </summary>
        static bool _off;
        /// <summary>
        /// Counts patched methods, not types: a Ui type with both Fill and a full Button kit adds
        /// two.
        /// </summary>
        static int _patched;

        public override void OnInitializeMelon()
        {
            Log = LoggerInstance;
        }

        public override void OnLateInitializeMelon()
        {
            // Schedule 2 brings this look itself, so this mod stays off when it is installed.
            foreach (MelonMod m in RegisteredMelons)
            {
                if (m != null && m.Info != null && m.Info.Name != null && m.Info.Name.StartsWith("Schedule 2"))
                {
                    // Returning here also skips the prompt, HUD and co-op hooks further down.
                    _off = true;
                    Log.Msg("Schedule 2 is installed: it has this look built in, so GalreNex stays off.");
                    return;
                }
            }

            // Any EldeLio mod's panels, buttons and text become the game's own.
            foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                string an = asm.GetName().Name ?? "";
            // A nameless assembly becomes "" and fails all three prefix tests.
            if (!an.StartsWith("EldeLio.") && !an.StartsWith("HoldTheFort") && !an.StartsWith("FortifyYourBase"))
                continue;
                if (an == "EldeLio.Look" || an == "EldeLio.Schedule2")
                    continue;
                Type[] types;
                // GetTypes throws when some types fail to load; the exception's Types array still
                // holds the loadable ones, with nulls for the rest, so the scan goes on.
                try { types = asm.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = Array.FindAll(e.Types, t => t != null); }
                foreach (Type t in types)
                {
                    // Matching is by simple name only, so a type called Ui in any namespace of a
                    // matching assembly is hooked.
                    if (t == null || t.Name != "Ui") continue;
                    // Each lookup asks for an exact parameter list, public or not; a method with
                    // another signature comes back null and is skipped.
                    MethodInfo fill = t.GetMethod("Fill", BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic, null,
                        new[] { typeof(Rect), typeof(Color) }, null);
                    MethodInfo btn = t.GetMethod("Button", BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic, null,
                        new[] { typeof(Rect), typeof(string), typeof(bool), typeof(bool), typeof(int) }, null);
                    MethodInfo hover = t.GetMethod("Hover", BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic, null,
                        new[] { typeof(Rect) }, null);
                    MethodInfo click = t.GetMethod("Click", BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic, null,
                        new[] { typeof(Rect) }, null);
                    MethodInfo text = t.GetMethod("Text", BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic, null,
                        new[] { typeof(Rect), typeof(string), typeof(int), typeof(Color), typeof(TextAnchor), typeof(bool), typeof(bool) }, null);
                    try
                    {
                        // Fill needs no helpers, because its prefix only rewrites the colour
                        // argument and may skip the original.
                        if (fill != null) { HarmonyInstance.Patch(fill, prefix: new HarmonyMethod(typeof(Core), nameof(FillPrefix))); _patched++; }
                        // Button is hooked only when all four methods exist, since ButtonPrefix
                        // calls Hover, Click and Text itself in place of the original.
                        if (btn != null && hover != null && click != null && text != null)
                        {
                            Kits[btn] = new Kit
                            {
                                Hover = (Func<Rect, bool>)Delegate.CreateDelegate(typeof(Func<Rect, bool>), hover),
                                Click = (Func<Rect, bool>)Delegate.CreateDelegate(typeof(Func<Rect, bool>), click),
                                Text = (TextFn)Delegate.CreateDelegate(typeof(TextFn), text)
                            };
                            HarmonyInstance.Patch(btn, prefix: new HarmonyMethod(typeof(Core), nameof(ButtonPrefix)));
                            _patched++;
                        }
                    }
                    catch (Exception e) { Log.Warning(t.FullName + ": " + e.Message); }
                }
            }
            Log.Msg("GalreNex on: " + _patched + " window hook(s) across the EldeLio mods.");

            // Any mod's prompt rides the game's own prompt: its panel, buttons and input.
            int w = VelsaTix.GamePrompt.Hook(HarmonyInstance, m => Log.Warning(m));
            // Each hook returns how many places it changed and reports problems through the
            // warning callback; a count of zero logs nothing.
            if (w > 0) Log.Msg("GalreNex: " + w + " mod(s) now show their prompts with the game's own prompt.");

            // The corner messages of every mod line up in one column with no overlaps.
            int h = CysaRia.HudStack.Hook(HarmonyInstance, m => Log.Warning(m));
            if (h > 0) Log.Msg("GalreNex: " + h + " corner HUD piece(s) lined up so they don't overlap.");

            // Co-op sharing fix for the mods that need it.
            int c = CoopShare.Hook(HarmonyInstance, m => Log.Warning(m));
            if (c > 0) Log.Msg("GalreNex: co-op sharing fix on in " + c + " mod(s).");
        }

        // A large, dark, near-grey panel fill becomes the game's near-black panel.
        internal static Color Panel(Color c, Rect r)
        {
            // Small or translucent fills keep their colour; for example a 100×60 rect returns c
            // unchanged because it is under 120 wide.
            if (c.a < 0.7f || r.width < 120f || r.height < 44f) return c;
            float max = Mathf.Max(c.r, Mathf.Max(c.g, c.b));
            float min = Mathf.Min(c.r, Mathf.Min(c.g, c.b));
            // Only dark near-greys change: brightest channel at most 0.125 and all channels within
            // 0.05 of each other.
            if (max > 0.125f || max - min > 0.05f) return c;
            // Example: c=(0.1,0.1,0.1,0.8) gives l=(0.06/0.085)*0.05≈0.035, so the result is about
            // (0.135,0.140,0.145) with alpha raised to 0.92.
            float l = Mathf.Clamp01((max - 0.04f) / 0.085f) * 0.05f;
            return new Color(PanelBg.r - 0.03f + l, PanelBg.g - 0.03f + l, PanelBg.b - 0.03f + l, Mathf.Max(c.a, 0.92f));
        }

        static readonly Color PanelBg = new Color(0.13f, 0.135f, 0.14f, 0.96f);

        /// <summary>
        /// __0 and __1 are Fill's first two arguments. The colour is rewritten by ref even when the
        /// original runs, so a flat draw also gets the panel colour.
        /// </summary>
        static bool FillPrefix(Rect __0, ref Color __1)
        {
            if (_off) return true;
            __1 = Panel(__1, __0);
            // Skipping the original also happens on non-repaint events, where Rounded reports true
            // without drawing.
            return !Rounded(__0, __1);
        }

        static bool ButtonPrefix(MethodBase __originalMethod, Rect __0, string __1, bool __2, bool __3, int __4, ref bool __result)
        {
            Kit k;
            if (_off || !Kits.TryGetValue(__originalMethod, out k)) return true;
            bool hover = false;
            // Hover is only asked when __2 is true; if the helper throws, the button counts as not
            // hovered.
            try { hover = __2 && k.Hover(__0); } catch { }
            Color fill;
            // With __2 false the fill is grey dimmed to 60% at 0.85 alpha; otherwise __3 chooses
            // blue over grey, lightened toward white on hover by 12% for blue and 14% for grey.
            if (!__2) fill = new Color(_grey.r * 0.6f, _grey.g * 0.6f, _grey.b * 0.6f, 0.85f);
            else if (__3) fill = hover ? Color.Lerp(_blue, Color.white, 0.12f) : _blue;
            else fill = hover ? Color.Lerp(_grey, Color.white, 0.14f) : _grey;
            // Too small to round: the original Button draws it flat, in its own colours.
            if (!Rounded(__0, fill)) return true;
            // Label size comes from __4; it is white when __2 is true and mid-grey otherwise.
            try { k.Text(__0, __1, __4, __2 ? Color.white : new Color(0.6f, 0.6f, 0.6f), TextAnchor.MiddleCenter, true, true); } catch { }
            bool clicked = false;
            // Click runs only when __2 is true, so with __2 false the result is always false.
            if (__2) { try { clicked = k.Click(__0); } catch { } }
            __result = clicked;
            // The original Button is skipped. Its label comes from the mod's own Text helper
            // through the kit.
            return false;
        }

        /// <summary>
        /// Starting colours; Ready overwrites them with the game's button colours when it finds
        /// them.
        /// </summary>
        static Color _blue = new Color(0.18f, 0.5f, 0.78f, 1f);
        static Color _grey = new Color(0.30f, 0.30f, 0.30f, 1f);
        /// <summary>
        /// Built once by Rounded on its first draw and then reused; HideAndDontSave keeps it alive
        /// across scene loads.
        /// </summary>
        static Texture2D _roundTex;
        static GUIStyle _round;

        // Draws a rounded rectangle on repaint. Returns false when the rect is too small or too faint, so the caller draws it flat.
        static bool Rounded(Rect r, Color c)
        {
            if (r.width < 28f || r.height < 18f || c.a < 0.5f) return false;
            // Outside Repaint it reports true without drawing, so callers skip their originals on
            // layout and input events too, matching the repaint pass.
            if (Event.current == null || Event.current.type != EventType.Repaint) return true;
            if (_round == null || _roundTex == null)
            {
                var t = _roundTex = new Texture2D(32, 32, TextureFormat.RGBA32, false);
                t.filterMode = FilterMode.Bilinear;
                t.wrapMode = TextureWrapMode.Clamp;
                t.hideFlags = HideFlags.HideAndDontSave;
                Color32[] px = new Color32[32 * 32];
                // Decide each pixel from its own distance to the nearest corner: close to flat, no rings inside.
                for (int y = 0; y < 32; y++) for (int x = 0; x < 32; x++)
                {
                    // Per-axis distance outside the inner 9..23 square. Pixel (16,16) gives d=0
                    // and alpha 255, (0,16) gives d=8.5 and alpha 255, and (0,0) gives d≈12.02 and
                    // alpha 0.
                    float dx = Mathf.Max(0f, Mathf.Max(9f - (x + 0.5f), x + 0.5f - 23f));
                    float dy = Mathf.Max(0f, Mathf.Max(9f - (y + 0.5f), y + 0.5f - 23f));
                    float d = Mathf.Sqrt(dx * dx + dy * dy);
                    px[y * 32 + x] = new Color32(255, 255, 255, (byte)(Mathf.Clamp01(9.5f - d) * 255f));
                }
                t.SetPixels32(new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Color32>(px));
                t.Apply();
                _round = new GUIStyle();
                _round.normal.background = _roundTex;
                // The 11-pixel border draws the texture nine-sliced: corners keep their size and
                // only the middle stretches, so the corner radius stays the same on any rect.
                _round.border = new RectOffset(11, 11, 11, 11);
                _round.padding = new RectOffset(0, 0, 0, 0);
                _round.margin = new RectOffset(0, 0, 0, 0);
            }
            Color prev = GUI.color;
            // Multiplying by the current GUI.color keeps any tint the caller set; the white
            // texture then takes on the requested colour.
            GUI.color = new Color(c.r * prev.r, c.g * prev.g, c.b * prev.b, c.a * prev.a);
            _round.Draw(r, false, false, false, false);
            GUI.color = prev;
            return true;
        }

        static TMP_FontAsset _font;
        static UnityEngine.Font _legacy;
        static float _retry;

        // Gets the game's font and button colours once, from its text input screen. Returns false until it has the font.
        static bool Ready()
        {
            if (_font != null) return true;
            if (Time.unscaledTime < _retry) return false;
            // The next retry time is set before searching, so a failed or throwing search also
            // waits three seconds.
            _retry = Time.unscaledTime + 3f;
            try
            {
                TextInputScreen screen = UnityEngine.Object.FindObjectOfType<TextInputScreen>(true);
                if (screen == null) return false;
                // The first TMP_Text that has a font supplies it.
                foreach (TMP_Text t in screen.GetComponentsInChildren<TMP_Text>(true))
                    if (t != null && t.font != null) { _font = t.font; break; }
                // The game's own legacy (Unity) font, taken from its source asset.
                try { if (_font != null && _font.sourceFontFile != null) _legacy = _font.sourceFontFile; } catch { }
                bool fb = false, fg = false;
                foreach (UnityEngine.UI.Button b in screen.GetComponentsInChildren<UnityEngine.UI.Button>(true))
                {
                    UnityEngine.UI.Image im = b?.GetComponent<UnityEngine.UI.Image>();
                    if (im == null) continue;
                    Color c = im.color;
                    // The first button image whose blue exceeds its red by more than 0.15 sets
                    // _blue; the first other image with alpha above 0.5 sets _grey.
                    if (!fb && c.b > c.r + 0.15f) { _blue = c; fb = true; }
                    else if (!fg && c.a > 0.5f) { _grey = c; fg = true; }
                }
            }
            catch { }
            // The colours may already have changed even when this returns false.
            return _font != null;
        }

        public override void OnGUI()
        {
            if (_off) return;
            try
            {
                // Replaces the skin's font on every GUI call where it differs; nothing changes
                // until Ready succeeds and the TMP font has a source font.
                if (Ready() && _legacy != null && GUI.skin != null && GUI.skin.font != _legacy) GUI.skin.font = _legacy;
            }
            catch { }
        }

        static bool _busy;
        static bool _inGame;
        static int _passes;
        static float _next;

        public override void OnSceneWasLoaded(int buildIndex, string sceneName)
        {
            CoopShare.Reset();
            // Only the scene named Main counts as in game; any other scene stops Tick and the font
            // passes.
            _inGame = sceneName == "Main";
            Surfaces.Reset();
            Surfaces.LoadedAt = _inGame ? Time.unscaledTime : 0f;
            _passes = 0;
            // Clearing _busy here also drops the flag of a pass still running from the previous
            // scene.
            _next = Time.unscaledTime + 25f;
            _busy = false;
        }

        public override void OnUpdate()
        {
            if (!_off && _inGame) { try { Surfaces.Tick(); } catch { } }
            // At most three passes per scene: about 25 s after load, then 60 s later, then 240 s
            // after that; _busy stops a second coroutine from starting.
            if (_off || !_inGame || _busy || _passes >= 3 || Time.unscaledTime < _next) return;
            // Without the font the pass is not counted and is tried again in three seconds.
            if (!Ready()) { _next = Time.unscaledTime + 3f; return; }
            _passes++;
            _next = Time.unscaledTime + (_passes == 1 ? 60f : 240f);
            _busy = true;
            MelonCoroutines.Start(FontPass());
        }

        static IEnumerator FontPass()
        {
            UnityEngine.UI.Text[] texts = null;
            TMP_Text[] tmps = null;
            try
            {
                if (_legacy != null) texts = UnityEngine.Object.FindObjectsOfType<UnityEngine.UI.Text>(true);
                tmps = UnityEngine.Object.FindObjectsOfType<TMP_Text>(true);
            }
            catch { }
            int n = 0, swapped = 0;
            if (texts != null) for (int i = 0; i < texts.Length; i++)
            {
                try
                {
                    UnityEngine.UI.Text t = texts[i];
                    if (t != null && t.font != _legacy)
                    {
                        string nm = t.font != null ? t.font.name ?? "" : "";
                        // Only text with an unnamed or null font, or one named like Arial or
                        // LegacyRuntime, is switched; any other mod font is kept.
                        if (nm.Length == 0 || nm.IndexOf("Arial", StringComparison.OrdinalIgnoreCase) >= 0 || nm.IndexOf("LegacyRuntime", StringComparison.OrdinalIgnoreCase) >= 0)
                        { t.font = _legacy; swapped++; }
                    }
                }
                catch { }
                // n runs across both loops, so the pass yields one frame per 300 objects in total.
                if (++n % 300 == 0) yield return null;
            }
            if (tmps != null) for (int i = 0; i < tmps.Length; i++)
            {
                try
                {
                    TMP_Text t = tmps[i];
                    if (t != null && t.font != _font)
                    {
                        string nm = t.font != null ? t.font.name ?? "" : "";
                        if (nm.Length == 0 || nm.IndexOf("LiberationSans", StringComparison.OrdinalIgnoreCase) >= 0)
                        { t.font = _font; swapped++; }
                    }
                }
                catch { }
                if (++n % 300 == 0) yield return null;
            }
            if (swapped > 0) Log.Msg("GalreNex: " + swapped + " mod text(s) switched to the game's font.");
            // Lets OnUpdate start the next scheduled pass.
            _busy = false;
        }
    }
}
