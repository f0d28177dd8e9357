/*
 * Small uGUI builders for the phone screen: full-size panels, anchored placement, scaled labels, a
 * vertical scrolling list, coloured rows and right-aligned buttons. Every size passes through K,
 * the text scale read from the modpack's preference and clamped to 1–1.5. Labels and buttons use
 * best-fit text capped at that scaled size. List records its viewport in a static so the caller
 * can reposition it later.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Levelling;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.Property;
using Il2CppScheduleOne.UI;
using MelonLoader;
using S1API.Entities;
using S1API.PhoneApp;
using S1API.Time;
using S1API.Utils;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Landlord
{
    static class PhoneUi
    {
        public static readonly Color Bg = new Color(0.075f, 0.08f, 0.095f, 1f);
        public static readonly Color Card = new Color(0.14f, 0.15f, 0.18f, 1f);
        public static readonly Color Sub = new Color(0.8f, 0.84f, 0.9f, 1f);

        /// <summary>
        /// Fills the parent completely. An Image is added only when a colour is given, and it
        /// catches raycasts only when that colour's alpha is above 0.
        /// </summary>
        public static GameObject Stretch(string name, Transform parent, Color? color = null)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var rt = go.AddComponent<RectTransform>();
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one; rt.offsetMin = Vector2.zero; rt.offsetMax = Vector2.zero;
            if (color.HasValue) { var img = go.AddComponent<Image>(); img.color = color.Value; img.raycastTarget = color.Value.a > 0f; }
            return go;
        }

        // Sets a rect to an anchored box, with pixel padding.
        public static void Place(RectTransform rt, float x0, float y0, float x1, float y1, float l, float b, float r, float t)
        { rt.anchorMin = new Vector2(x0, y0); rt.anchorMax = new Vector2(x1, y1); rt.offsetMin = new Vector2(l, b); rt.offsetMax = new Vector2(r, t); }

        // Rows and buttons share the modpack's text-size setting, so size and boxes are multiplied
        // by the same factor everywhere, and auto-fit keeps the text inside its box.

        public static float K
        {
            get
            {
                try
                {
                    // A missing entry or any exception gives 1. Other values are clamped, so 2.0
                    // becomes 1.5 and 0.8 becomes 1.
                    var e = MelonPreferences.GetEntry<float>("AccessibilityPack", "TextScale");
                    return e == null ? 1f : Mathf.Clamp(e.Value, 1f, 1.5f);
                }
                catch { return 1f; }
            }
        }

        /// <summary>
        /// Rounds the scaled size to whole font points, so 20 at K = 1.25 gives 25.
        /// </summary>
        public static int Sz(int size) { return Mathf.RoundToInt(size * K); }

        public static Text Label(Transform parent, string text, int size, FontStyle style, Color color, TextAnchor anchor)
        {
            size = Sz(size);
            Text t = S1API.UI.UIFactory.Text("WSA_Label", text, parent, size, anchor, style);
            t.color = color; t.supportRichText = true;
            t.horizontalOverflow = HorizontalWrapMode.Wrap; t.verticalOverflow = VerticalWrapMode.Overflow;
            t.raycastTarget = false;
            // Best fit can shrink text up to 8 points below the scaled size, but never below 12:
            // size 21 gives a 13–21 range, and size 20 gives 12–20.
            t.resizeTextForBestFit = true; t.resizeTextMaxSize = size; t.resizeTextMinSize = Mathf.Max(12, size - 8);
            return t;
        }

        /// <summary>
        /// Overwritten by every List call, so it must be read straight after the call it belongs
        /// to.
        /// </summary>
        public static RectTransform LastViewport;

        public static RectTransform List(Transform parent, float top)
        {
            // The near-transparent but nonzero alpha makes Stretch mark the viewport as a raycast
            // target, so the ScrollRect can receive drag and scroll input over empty space.
            GameObject vp = Stretch("Viewport", parent, new Color(0f, 0f, 0f, 0.001f));
            LastViewport = vp.GetComponent<RectTransform>();
            // The viewport is inset 16 px at the sides and 14 px at the bottom, and starts `top`
            // px below the parent's top edge.
            Place(vp.GetComponent<RectTransform>(), 0f, 0f, 1f, 1f, 16f, 14f, -16f, -top);
            vp.AddComponent<RectMask2D>();

            GameObject content = new GameObject("Content");
            content.transform.SetParent(vp.transform, false);
            var rt = content.AddComponent<RectTransform>();
            // Content is pinned to the top with its pivot at the top, so added rows push it
            // downward. The ContentSizeFitter below sets its height to the rows' preferred total,
            // which gives the ScrollRect its scroll range.
            rt.anchorMin = new Vector2(0f, 1f); rt.anchorMax = new Vector2(1f, 1f); rt.pivot = new Vector2(0.5f, 1f);
            rt.offsetMin = Vector2.zero; rt.offsetMax = Vector2.zero;
            var layout = content.AddComponent<VerticalLayoutGroup>();
            layout.spacing = 10f; layout.childControlWidth = true; layout.childControlHeight = true; layout.childForceExpandWidth = true; layout.childForceExpandHeight = false;
            layout.padding = new RectOffset(0, 0, 0, 8);
            var fit = content.AddComponent<ContentSizeFitter>(); fit.verticalFit = ContentSizeFitter.FitMode.PreferredSize; fit.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;

            var sr = vp.AddComponent<ScrollRect>(); sr.content = rt; sr.horizontal = false; sr.vertical = true;
            sr.movementType = ScrollRect.MovementType.Clamped; sr.scrollSensitivity = 45f; sr.viewport = vp.GetComponent<RectTransform>();
            return rt;
        }

        // one row, with the edge colour standing in for an icon
        public static GameObject Row(Transform list, float height, Color accent)
        {
            // The layout group controls child heights, so the scaled height goes into
            // LayoutElement minimum and preferred rather than into the rect.
            height *= K;
            GameObject go = new GameObject("Row");
            go.transform.SetParent(list, false);
            go.AddComponent<RectTransform>();
            var img = go.AddComponent<Image>(); img.color = Card;
            var le = go.AddComponent<LayoutElement>(); le.minHeight = height; le.preferredHeight = height; le.flexibleWidth = 1f;
            var a = Stretch("Accent", go.transform, accent);
            // An 8 px strip along the row's left edge, spanning its full height.
            Place(a.GetComponent<RectTransform>(), 0f, 0f, 0f, 1f, 0f, 0f, 8f, 0f);
            return go;
        }

        public static Button Button(Transform parent, string label, Color color, float width, float height, int size = 22)
        {
            // Width scales with K but stops at 1.25×, while height and font keep the full K.
            // LandlordApp's text margin relies on the same cap.
            width *= Mathf.Min(K, 1.25f); height *= K; size = Sz(size);
            var made = S1API.UI.UIFactory.ButtonWithLabel("Btn", label, parent, color, width, height);
            GameObject go = made.Item1; Button b = made.Item2; Text txt = made.Item3;
            var rt = go.GetComponent<RectTransform>();
            // Anchored and pivoted at the parent's right-middle, then shifted 16 px left, so the
            // button hugs the row's right edge.
            rt.anchorMin = new Vector2(1f, 0.5f); rt.anchorMax = new Vector2(1f, 0.5f); rt.pivot = new Vector2(1f, 0.5f);
            rt.sizeDelta = new Vector2(width, height); rt.anchoredPosition = new Vector2(-16f, 0f);
            if (txt != null) { txt.name = "WSA_Label"; txt.fontSize = size; txt.fontStyle = FontStyle.Bold; txt.color = Color.white; txt.alignment = TextAnchor.MiddleCenter; txt.resizeTextForBestFit = true; txt.resizeTextMaxSize = size; txt.resizeTextMinSize = 12; }
            return b;
        }

        /// <summary>
        /// Children are destroyed from the last index down. Unity's Destroy takes effect at the end
        /// of the frame, so the old rows still exist while new ones are added in the same frame.
        /// </summary>
        public static void Clear(Transform t) { for (int i = t.childCount - 1; i >= 0; i--) Object.Destroy(t.GetChild(i).gameObject); }
    }
}
