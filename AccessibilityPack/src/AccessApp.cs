/*
 * Builds the phone screen and runs the dev console hooks. OnCreated keeps the instance in a static
 * so the static console commands can reach it. OnCreatedUI makes the title, subtitle and scrolling
 * list through PhoneUi, then calls Fill. Fill sizes the header from the text scale, clears the
 * list and adds one row per setting. Each row's button runs its change, saves, and calls Fill
 * again so labels, colours and sizes follow the new value. The console commands catch their own
 * errors and return them as status text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Police;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Phone;
using S1API.PhoneApp;
using S1API.UI;
using S1API.Utils;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace AccessibilityPack
{
    // Options inside the in-game phone. Bigger text for the phone and the menus,
    // the colour filters, the sound cues, the police arrow and tap sprint. It is
    // a scrollable list, because the phone screen is too small for text large
    // enough to read.
    public sealed class AccessApp : PhoneApp
    {
        // Layout sizes scale with the saved text size so a bigger setting has
        // room for its help text, instead of drawing over it.
        private static Sprite _icon;

        /// <summary>
        /// The text-size steps, within PhoneUi.K's 1 to 1.5 clamp; the row button steps through
        /// them in order and wraps from 1.5 back to 1.
        /// </summary>
        private static readonly float[] Scales = { 1f, 1.15f, 1.30f, 1.50f };
        /// <summary>
        /// On and Off colour on/off toggles; Pick marks a non-default choice on a setting with
        /// several values.
        /// </summary>
        private static readonly Color On  = new Color(0.20f, 0.62f, 0.34f);
        private static readonly Color Off = new Color(0.36f, 0.38f, 0.43f);
        private static readonly Color Pick = new Color(0.22f, 0.48f, 0.88f);

        /// <summary>
        /// Set in OnCreatedUI and used by Fill, so Fill before the UI is built meets nulls.
        /// </summary>
        private RectTransform _list, _vp;
        private Text _title, _sub;
        /// <summary>
        /// Null until OnCreated runs; the console commands check it.
        /// </summary>
        private static AccessApp _me;

        protected override void OnCreated()
        {
            base.OnCreated();
            _me = this;
        }

        // ----- commands from the dev console -------------------------------

        public static string DevOpen()
        {
            try
            {
                // The menu opens first, so with no instance yet it is left open while the command
                // reports "no app".
                Singleton<GameplayMenu>.Instance.Open();
                _me?.OpenApp();
                return _me == null ? "no app" : "opened";
            }
            catch (Exception e) { return "open: " + e.Message; }
        }

        public static string DevClose()
        {
            try
            {
                Singleton<GameplayMenu>.Instance.Close();
                return "closed";
            }
            catch (Exception e) { return "close: " + e.Message; }
        }

        /// <summary>
        /// Unknown keys change nothing. The text value is parsed with the invariant culture, so
        /// "1.3" reads the same in every locale. Values set here are not saved, unlike the row
        /// buttons, which call SaveSettings.
        /// </summary>
        public static string DevSet(string what, string val)
        {
            switch (what)
            {
                case "text": AccessMod.TextScale.Value = float.Parse(val, CultureInfo.InvariantCulture); break;
                case "filter": AccessMod.Filter.Value = int.Parse(val); Colors.Apply(); break;
                case "cues": AccessMod.Cues.Value = val == "1"; break;
                case "arrow": AccessMod.PoliceArrow.Value = val == "1"; break;
                case "sprint": AccessMod.TapSprint.Value = val == "1"; break;
            }
            // Errors from Fill are ignored so the command still returns Cue.DevInfo, for example
            // when the screen was never built and _title is null.
            try { _me?.Fill(); } catch { }
            return Cue.DevInfo();
        }

        public static string DevDeal()
        {
            try
            {
                // Takes the first non-null customer found, in no set order, forces one offer and
                // returns at once.
                foreach (Customer c in Object.FindObjectsByType<Customer>(FindObjectsSortMode.None))
                    if (c != null)
                    {
                        c.ForceDealOffer();
                        return "deal forced by " + c.name + "; " + Cue.DevInfo();
                    }
                return "no customer";
            }
            catch (Exception e) { return "deal: " + e.Message; }
        }

        /// <summary>
        /// Scans all officers for the one nearest the player by straight-line distance, then moves
        /// the player beside it; the reply gives that distance in whole metres.
        /// </summary>
        public static string DevCop()
        {
            try
            {
                Player p = Player.Local;
                Il2CppSystem.Collections.Generic.List<PoliceOfficer> all = PoliceOfficer.Officers;
                if (p == null || all == null)
                    return "no cops";
                PoliceOfficer near = null;
                float best = float.MaxValue;
                for (int i = 0; i < all.Count; i++)
                {
                    PoliceOfficer c = all[i];
                    if (c == null) continue;
                    float d = Vector3.Distance(c.transform.position, p.transform.position);
                    if (d < best) { best = d; near = c; }
                }
                if (near == null)
                    return "no cops (" + all.Count + ")";
                // Six metres behind the officer's facing and half a metre up: an officer at
                // (10,0,0) facing +z gives (10,0.5,-6).
                Vector3 dest = near.transform.position - near.transform.forward * 6f + Vector3.up * 0.5f;
                PlayerSingleton<PlayerMovement>.Instance.Teleport(dest, false);
                return "near cop " + near.name + " at " + best.ToString("0") + "m -> moved; officers " + all.Count;
            }
            catch (Exception e) { return "cop: " + e.Message; }
        }

        protected override string AppName => "EldeLio_Accessibility";
        protected override string AppTitle => "Accessibility";
        protected override string IconLabel => "Access";
        /// <summary>
        /// The icon file name is built from AppName, giving "EldeLio_Accessibility.png".
        /// </summary>
        protected override string IconFileName => AppName + ".png";

        /// <summary>
        /// Drawn once and kept in a static, so every instance shares one texture.
        /// </summary>
        protected override Sprite IconSprite =>
            _icon != null ? _icon : (_icon = MakeIcon());

        protected override void OnCreatedUI(GameObject container)
        {
            try
            {
                GameObject root = PhoneUi.Stretch("AccessRoot", container.transform, PhoneUi.Bg);
                // Named AccessRoot, not App_AccessRoot, so S1API does not treat
                // it as the real main container.

                _title = PhoneUi.Label(root.transform, "ACCESSIBILITY", 34, FontStyle.Bold, Color.white, TextAnchor.UpperLeft);
                _sub = PhoneUi.Label(root.transform, "Tap a button to change a setting. Your choices are kept for all your saves.", 20, FontStyle.Normal, PhoneUi.Sub, TextAnchor.UpperLeft);
                // 106 is a first guess at the header height; Fill places the viewport again from
                // the scaled sizes.
                _list = PhoneUi.List(root.transform, 106f);
                // Read straight after List, because the next List call replaces LastViewport.
                _vp = PhoneUi.LastViewport;
                Fill();
            }
            catch (Exception e)
            {
                AccessMod.Log?.Warning("Accessibility Pack: app screen (" + e.Message + ").");
            }
        }

        // Rebuilt after each change, so the screen picks up the new setting
        // at once.
        private void Fill()
        {
            // The header bands depend on k (1 to 1.5). At k = 1.5 the title spans -12 to -81, the
            // subtitle -14-69 to -143, and the list begins at -149, leaving room for bigger text.
            float k = PhoneUi.K;
            // Label turned on best fit, which caps the drawn size at resizeTextMaxSize, so
            // changing fontSize alone would not make the text any larger.
            _title.resizeTextMaxSize = _title.fontSize = PhoneUi.Sz(34);
            _sub.resizeTextMaxSize = _sub.fontSize = PhoneUi.Sz(20);
            PhoneUi.Place(_title.rectTransform, 0f, 1f, 1f, 1f, 22f, -12f - 46f * k, -22f, -12f);
            PhoneUi.Place(_sub.rectTransform, 0f, 1f, 1f, 1f, 22f, -14f - 86f * k, -22f, -14f - 46f * k);
            PhoneUi.Place(_vp, 0f, 0f, 1f, 1f, 16f, 14f, -16f, -20f - 86f * k);
            // Old rows go first so each Fill leaves one set of rows.
            PhoneUi.Clear(_list);

            // The saved scale is matched to a step within 0.01. A value that matches none, such as
            // 1.2 set from the console, falls back to step 0, so the row shows 100% and the next
            // tap goes to 115%.
            int si = 0;
            for (int i = 0; i < Scales.Length; i++)
                if (Mathf.Abs(AccessMod.TextScale.Value - Scales[i]) < 0.01f)
                    si = i;

            // The clamp keeps the Short and Names lookups in range; the tap handler still steps
            // from the stored value, not from f.
            int f = Mathf.Clamp(AccessMod.Filter.Value, 0, Colors.Names.Length - 1);

            // The handler captures si from this Fill; that is enough, as Fill runs again after
            // every tap.
            Row("Text size", Mathf.RoundToInt(Scales[si] * 100f) + "%",
                si == 0 ? Off : Pick, "Bigger text on menus, the HUD and the phone.",
                () => AccessMod.TextScale.Value = Scales[(si + 1) % Scales.Length]);

            Row("Color filter", f == 0 ? "Off" : Colors.Short[f],
                f == 0 ? Off : Pick,
                f == 0 ? "Helps tell colors apart, or adds contrast." : Colors.Names[f] + ". Tap to switch.",
                () =>
                {
                    // After the last filter it wraps to 0, which is Off; Colors.Apply puts the
                    // choice into effect at once.
                    AccessMod.Filter.Value = (AccessMod.Filter.Value + 1) % Colors.Names.Length;
                    Colors.Apply();
                });

            Row("Sound cues", AccessMod.Cues.Value ? "On" : "Off", AccessMod.Cues.Value ? On : Off,
                "Quiet sounds for a deal offer, a waiting customer, police nearby and new texts.",
                () =>
                {
                    AccessMod.Cues.Value = !AccessMod.Cues.Value;
                    // A sample plays only when cues are turned on, so the user hears what to
                    // listen for.
                    if (AccessMod.Cues.Value)
                        Cue.DevPlay("Deal");
                });

            Row("Police arrow", AccessMod.PoliceArrow.Value ? "On" : "Off", AccessMod.PoliceArrow.Value ? On : Off,
                "An arrow on screen points to police within 30 m.",
                () => AccessMod.PoliceArrow.Value = !AccessMod.PoliceArrow.Value);

            Row("Tap to sprint", AccessMod.TapSprint.Value ? "On" : "Off", AccessMod.TapSprint.Value ? On : Off,
                "Tap sprint once to run until you stop moving.",
                () => AccessMod.TapSprint.Value = !AccessMod.TapSprint.Value);
        }

        // One setting: its name and a note under it, and a button that is always
        // on the right. The name and note get the full width; the button keeps a
        // known size no matter the text size.
        private void Row(string name, string value, Color col, string help, Action change)
        {
            GameObject row = PhoneUi.Row(_list, 100f, col);
            // Space kept clear on the right for the button: its 176 width scaled by K capped at
            // 1.25, as in PhoneUi.Button, plus 34 for its 16 inset and a gap. At K = 1.5 that is
            // 176 × 1.25 + 34 = 254.
            float reserve = 176f * Mathf.Min(PhoneUi.K, 1.25f) + 34f;

            // The name fills the upper half of the row and the help the lower half, both stopping
            // short of the button.
            PhoneUi.Place(PhoneUi.Label(row.transform, name, 28, FontStyle.Bold, Color.white, TextAnchor.LowerLeft).rectTransform,
                0f, 0.5f, 1f, 1f, 26f, 0f, -reserve, -8f);
            PhoneUi.Place(PhoneUi.Label(row.transform, help, 20, FontStyle.Normal, PhoneUi.Sub, TextAnchor.UpperLeft).rectTransform,
                0f, 0f, 1f, 0.5f, 26f, 6f, -reserve, -2f);

            // Any error from the change or the save is logged, and Fill runs either way, so the
            // screen shows whatever value ended up stored.
            ButtonUtils.AddListener(PhoneUi.Button(row.transform, value, col, 176f, 60f, 24), () =>
            {
                try
                {
                    change();
                    AccessMod.SaveSettings();
                }
                catch (Exception e) { AccessMod.Log?.Warning("Accessibility Pack: setting (" + e.Message + ")."); }
                Fill();
            });
        }

        private static Sprite MakeIcon()
        {
            // Paints a 128 × 128 figure pixel by pixel; Texture2D row 0 is the bottom, so the head
            // at y = 98 sits near the top.
            const int S = 128;
            Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Color32> px = new(S * S);
            Color32 bg = new Color32(28, 92, 196, 255), fg = new Color32(250, 250, 250, 255);
            for (int y = 0; y < S; y++)
                for (int x = 0; x < S; x++)
                {
                    Color32 c = bg;
                    float dx = x - 64f, dy = y - 98f;
                    // A circle of radius √120, about 11 pixels.
                    if (dx * dx + dy * dy < 120f) c = fg;      // head
                    if (y >= 72 && y <= 80 && x >= 26 && x <= 102) c = fg; // arms
                    if (x >= 56 && x <= 72 && y >= 48 && y <= 80) c = fg;  // body
                    // Legs: two strips six pixels either side of a line that leaves x = 64 at y =
                    // 50 and moves 0.55 pixels outward per row down to y = 18; this one goes
                    // right, the next mirrors it left.
                    if (y < 50 && y > 18 && Mathf.Abs(x - 64f - (50 - y) * 0.55f) < 6f && x >= 64) c = fg;
                    if (y < 50 && y > 18 && Mathf.Abs(64f - x - (50 - y) * 0.55f) < 6f && x <= 64) c = fg;
                    px[y * S + x] = c;
                }
            Texture2D tex = new(S, S, TextureFormat.RGBA32, false);
            tex.SetPixels32(px);
            tex.Apply(false);
            // Only the static cache refers to these, so both are flagged to survive unloading of
            // unused assets.
            tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
            // Pivot at the centre, 100 pixels per unit.
            Sprite sprite = Sprite.Create(tex, new UnityEngine.Rect(0, 0, S, S), new Vector2(0.5f, 0.5f), 100f);
            sprite.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return sprite;
        }
    }

    // Building blocks for the options screen, sized and fitted to a small canvas
    // while still filling the phone's own panel.
    internal static class PhoneUi
    {
        public static readonly Color Bg = new Color(0.075f, 0.08f, 0.095f, 1f);
        public static readonly Color Card = new Color(0.14f, 0.15f, 0.18f, 1f);
        public static readonly Color Sub = new Color(0.80f, 0.84f, 0.90f, 1f);

        /// <summary>
        /// Overwritten by each List call, so a caller must read it right after.
        /// </summary>
        public static RectTransform LastViewport;

        /// <summary>
        /// Fills the parent exactly. An Image is added only when a colour is given, and it takes
        /// clicks only when its alpha is above zero, so a fully clear colour never blocks input.
        /// </summary>
        public static GameObject Stretch(string name, Transform parent, Color? color = null)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            RectTransform rt = go.AddComponent<RectTransform>();
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            if (color.HasValue)
            {
                Image img = go.AddComponent<Image>();
                img.color = color.Value;
                img.raycastTarget = color.Value.a > 0f;
            }
            return go;
        }

        /// <summary>
        /// Anchors are fractions of the parent's rect; l and b offset the lower-left corner from
        /// its anchor in pixels, r and t the upper-right one.
        /// </summary>
        public static void Place(RectTransform rt, float x0, float y0, float x1, float y1,
            float l, float b, float r, float t)
        {
            rt.anchorMin = new Vector2(x0, y0);
            rt.anchorMax = new Vector2(x1, y1);
            rt.offsetMin = new Vector2(l, b);
            rt.offsetMax = new Vector2(r, t);
        }

        // The chosen text size. Row sizes scale with this, so a larger setting
        // gets the room it needs instead of drawing over itself.
        public static float K
        {
            get
            {
                // Reads the preference by section and key; a missing entry or any error gives 1,
                // and the clamp to 1–1.5 holds even for a larger value set from the console.
                try
                {
                    MelonLoader.MelonPreferences_Entry<float> e =
                        MelonLoader.MelonPreferences.GetEntry<float>("AccessibilityPack", "TextScale");
                    return e == null ? 1f : Mathf.Clamp(e.Value, 1f, 1.5f);
                }
                catch { return 1f; }
            }
        }

        /// <summary>
        /// At 1.15, a base of 34 gives 39.1, rounded to 39.
        /// </summary>
        public static int Sz(int size) => Mathf.RoundToInt(size * K);

        public static Text Label(Transform parent, string text, int size, FontStyle style,
            Color color, TextAnchor anchor)
        {
            size = Sz(size);
            Text t = UIFactory.Text("WSA_Label", text, parent, size, anchor, style);
            t.color = color;
            t.supportRichText = true;
            t.horizontalOverflow = HorizontalWrapMode.Wrap;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            t.raycastTarget = false;
            // The phone panel sits inside a fixed case, and this screen keeps
            // gaining controls, so text must be able to shrink to keep them out
            // of each other's way instead of drawing over them.
            t.resizeTextForBestFit = true;
            t.resizeTextMaxSize = size;
            // Best fit may shrink text eight sizes, never below 12: a 20 shrinks to 12, a 39 to
            // 31.
            t.resizeTextMinSize = Mathf.Max(12, size - 8);
            return t;
        }

        // The scrolling list the whole settings screen lives in.
        public static RectTransform List(Transform parent, float top)
        {
            // The near-clear colour gives the viewport an Image that takes clicks, so drags over
            // empty space still scroll.
            GameObject vp = Stretch("Viewport", parent, new Color(0f, 0f, 0f, 0.001f));
            LastViewport = vp.GetComponent<RectTransform>();
            // clipping cuts the scrolling rows off at the panel in every phone layout.
            Place(vp.GetComponent<RectTransform>(), 0f, 0f, 1f, 1f, 16f, 14f, -16f, -top);
            // Rows scrolled past the viewport are clipped to its rect.
            vp.AddComponent<RectMask2D>();

            GameObject content = new GameObject("Content");
            content.transform.SetParent(vp.transform, false);
            RectTransform rt = content.AddComponent<RectTransform>();
            // Anchored and pivoted at the top, so the content grows downward as the size fitter
            // sets its height from the rows.
            rt.anchorMin = new Vector2(0f, 1f);
            rt.anchorMax = new Vector2(1f, 1f);
            rt.pivot = new Vector2(0.5f, 1f);
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;

            VerticalLayoutGroup vlg = content.AddComponent<VerticalLayoutGroup>();
            vlg.spacing = 10f;
            vlg.childControlWidth = true;
            vlg.childControlHeight = true;
            vlg.childForceExpandWidth = true;
            vlg.childForceExpandHeight = false;
            vlg.padding = new RectOffset(0, 0, 0, 8);

            ContentSizeFitter fit = content.AddComponent<ContentSizeFitter>();
            fit.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            fit.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;

            ScrollRect sr = vp.AddComponent<ScrollRect>();
            sr.content = rt;
            sr.horizontal = false;
            sr.vertical = true;
            // Clamped scrolling stops at both ends with no bounce past them.
            sr.movementType = ScrollRect.MovementType.Clamped;
            sr.scrollSensitivity = 45f;
            sr.viewport = vp.GetComponent<RectTransform>();
            return rt;
        }

        public static GameObject Row(Transform list, float height, Color accent)
        {
            // Row height scales fully with K: 100 becomes 150 at 1.5.
            height *= K;
            GameObject row = new GameObject("Row");
            row.transform.SetParent(list, false);
            row.AddComponent<RectTransform>();
            Image bg = row.AddComponent<Image>();
            bg.color = Card;
            LayoutElement le = row.AddComponent<LayoutElement>();
            le.minHeight = height;
            le.preferredHeight = height;
            le.flexibleWidth = 1f;

            GameObject bar = Stretch("Accent", row.transform, accent);
            // An accent bar 8 pixels wide down the left edge, in the setting's state colour.
            Place(bar.GetComponent<RectTransform>(), 0f, 0f, 0f, 1f, 0f, 0f, 8f, 0f);
            return row;
        }

        public static Button Button(Transform parent, string label, Color color,
            float width, float height, int size = 22)
        {
            // Width scales at most 1.25 times to leave room for the labels, while height and font
            // follow K fully.
            width *= Mathf.Min(K, 1.25f);
            height *= K;
            size = Sz(size);
            var (go, btn, txt) = UIFactory.ButtonWithLabel("Btn", label, parent, color, width, height);

            RectTransform rt = go.GetComponent<RectTransform>();
            rt.anchorMin = new Vector2(1f, 0.5f);
            rt.anchorMax = new Vector2(1f, 0.5f);
            rt.pivot = new Vector2(1f, 0.5f);
            rt.sizeDelta = new Vector2(width, height);
            // Pinned to the row's right middle with a right pivot, 16 pixels in from the edge, so
            // it keeps its place at any row width.
            rt.anchoredPosition = new Vector2(-16f, 0f);

            // The label may be missing; then the button keeps the factory's text settings.
            if (txt != null)
            {
                txt.name = "WSA_Label";
                txt.fontSize = size;
                txt.fontStyle = FontStyle.Bold;
                txt.color = Color.white;
                txt.alignment = TextAnchor.MiddleCenter;
                txt.resizeTextForBestFit = true;
                txt.resizeTextMaxSize = size;
                txt.resizeTextMinSize = 12;
            }
            return btn;
        }

        // Removes the old rows before Fill() adds new ones.
        public static void Clear(Transform t)
        {
            // Walks from the last child to the first, handing every row to Destroy.
            for (int i = t.childCount - 1; i >= 0; i--)
                Object.Destroy(t.GetChild(i).gameObject);
        }
    }
}
