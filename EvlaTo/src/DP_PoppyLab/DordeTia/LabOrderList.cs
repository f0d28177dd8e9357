using System;
using System.Collections;
using System.Text;
using DP_PoppyLab.ZenroLix;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.UI;
using FybApi = DP_PoppyLab.ElleFen.FortifyApi;

namespace DP_PoppyLab.DordeTia
{
    /// <summary>
    /// Puts a scrollbar on the lab order list, so the orders you've placed are in
    /// reach however many there get.
    /// </summary>
    /// <remarks>
    /// The list has no scrolling of its own, so once the rows are taller than the
    /// panel they spill below it.
    /// 
    /// So:
    ///  - when the rows need more room than the panel has, they're moved into a
    ///    wrapper that fills it from the top and grows with its rows, holding the
    ///    same padding, spacing and alignment, and a plain ScrollRect scrolls it;
    ///    the game's own layout group is switched off, not destroyed;
    ///  - a scrollbar goes down the right edge and the wheel scrolls; when
    ///    everything fits, nothing changes;
    ///  - opening the screen again finds the wrapper, lays it out again and goes
    ///    back to the top.
    /// </remarks>
    internal static class LabOrderList
    {
        // The wrapper is identified by name.
        private const string RowsName = "WS_OrderRows";

        // Everything about the layout goes to the log once per game session while
        // ElleFen's dev keys are on.
        private static bool _dumped;

        /// <summary>Hooks the screen's open.</summary>
        public static void Patch(Harmony h)
        {
            try
            {
                h.Patch(
                    AccessTools.Method(typeof(Il2CppScheduleOne.UI.Phone.PhoneShopInterface), "Open"),
                    postfix: new HarmonyMethod(typeof(LabOrderList), nameof(OpenPostfix)));
            }
            catch (Exception e) { Kit.Log?.Warning("Order list: couldn't hook the order screen (" + e.Message + ")."); }
        }

        /// <summary>Waits a frame after the screen opens, so the panel has its final
        /// size before it's measured.</summary>
        private static void OpenPostfix(Il2CppScheduleOne.UI.Phone.PhoneShopInterface __instance)
        {
            try { if (__instance != null) Schedule2.Co.Start(Later(__instance)); }
            catch { /* the order screen still opens and takes orders */ }
        }

        private static IEnumerator Later(Il2CppScheduleOne.UI.Phone.PhoneShopInterface shop)
        {
            // Waiting one frame lets the screen finish laying itself out.
            yield return null;
            try
            {
                if (shop != null && shop.EntryContainer != null)
                {
                    // The flag is set before the dump, so a dump that throws isn't tried again on
                    // every open.
                    if (FybApi.DevKeys && !_dumped)
                    {
                        _dumped = true;
                        Dump(shop);
                    }
                    // Fitting runs after the dump, so the first dump shows the layout before
                    // wrapping.
                    Fit(shop);
                }
            }
            catch (Exception e) { Kit.Log?.Warning("Order list: " + e.Message); }
        }

        private static void Fit(Il2CppScheduleOne.UI.Phone.PhoneShopInterface shop)
        {
            RectTransform view = shop.EntryContainer; // the panel ordered rows go into
            // Already wrapped on an earlier open: lay it out again and go back to the top.
            if (view.name == RowsName)
            {
                // Rows may have been added or removed since the last open, so the wrapper's height
                // is recomputed before scrolling to the top.
                LayoutRebuilder.ForceRebuildLayoutImmediate(view);
                var area = view.parent;
                var sr = area != null ? area.GetComponent<ScrollRect>() : null;
                // Stopping leftover inertia keeps the list from drifting away from the top.
                if (sr != null) { sr.StopMovement(); sr.verticalNormalizedPosition = 1f; }
                if (FybApi.DevKeys) Kit.Log?.Msg($"Order list: {view.childCount} rows, {view.rect.height:0} tall in {(area is RectTransform art ? art.rect.height : 0):0}, scroll sensitivity {sr?.scrollSensitivity ?? 0:0.#}.");
                return;
            }
            var old = view.GetComponent<VerticalLayoutGroup>();
            // A container with no layout group, or one that already scrolls, is left as it is.
            if (old == null || view.GetComponent<ScrollRect>() != null) return;

            // The height the game's group would need: padding, the active rows, and spacing
            // between them. For example, padding 10+10, five rows of 40 and spacing 4 give
            // 20+200+16 = 236.
            float content = old.padding.top + old.padding.bottom;
            int shown = 0;
            for (int i = 0; i < view.childCount; i++)
            {
                var row = view.GetChild(i);
                // Inactive rows take no space in a layout group, so they're not counted.
                if (!row.gameObject.activeSelf) continue;
                var rt = row.GetComponent<RectTransform>();
                if (rt == null) continue;
                content += rt.rect.height;
                shown++;
            }
            // No spacing is counted for zero or one row, and the value never goes negative.
            content += old.spacing * Math.Max(0, shown - 1);
            // The extra pixel keeps float rounding from wrapping a list that exactly fits.
            if (content <= view.rect.height + 1f) return;

            Wrap(shop, view, old);
            Kit.Log?.Msg($"Order list: {shown} rows, so the list scrolls.");
        }

        // The rows move into a new wrapper under the old container, which becomes the
        // ScrollRect's viewport; the wrapper takes over as the screen's EntryContainer.
        private static void Wrap(Il2CppScheduleOne.UI.Phone.PhoneShopInterface shop, RectTransform view,
                                 VerticalLayoutGroup old)
        {
            // The same layer as the panel, so the new objects are drawn and hit like the rest of
            // the screen.
            var rows = new GameObject(RowsName) { layer = view.gameObject.layer };
            var content = rows.AddComponent<RectTransform>();
            content.SetParent(view, false);
            // Anchored across the top with a top pivot, the wrapper grows downward as the fitter
            // raises its height.
            content.anchorMin = new Vector2(0f, 1f);
            content.anchorMax = new Vector2(1f, 1f);
            content.pivot = new Vector2(0.5f, 1f);
            content.anchoredPosition = Vector2.zero;
            // Width 0 means the view's width. The starting height is replaced by the fitter's.
            content.sizeDelta = new Vector2(0f, view.rect.height); // width follows the view

            // The same layout as the game's group.
            var vlg = rows.AddComponent<VerticalLayoutGroup>();
            vlg.padding = new RectOffset(old.padding.left, old.padding.right, old.padding.top, old.padding.bottom);
            vlg.spacing = old.spacing;
            vlg.childAlignment = old.childAlignment;
            vlg.childControlWidth = old.childControlWidth;
            vlg.childControlHeight = old.childControlHeight;
            vlg.childForceExpandWidth = old.childForceExpandWidth;
            vlg.childForceExpandHeight = old.childForceExpandHeight;
            vlg.childScaleWidth = old.childScaleWidth;
            vlg.childScaleHeight = old.childScaleHeight;
            vlg.reverseArrangement = old.reverseArrangement;
            // The wrapper's height follows its rows; its width stays the viewport's.
            var fitter = rows.AddComponent<ContentSizeFitter>();
            fitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
            // The height is set to the group's preferred height, which is the sum the group lays
            // out.
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            // Switched off so it no longer places anything under the old container.
            old.enabled = false;

            // Gathered first and moved after, because each move out of the view shifts the indexes
            // under the loop. The wrapper is already a child here and is left out.
            var kids = new System.Collections.Generic.List<Transform>();
            for (int i = 0; i < view.childCount; i++)
            {
                var child = view.GetChild(i);
                if (child != content.transform) kids.Add(child);
            }
            // Local values are kept, and the rows keep their sibling order.
            foreach (var r in kids) r.SetParent(content, false);

            var sr = view.gameObject.AddComponent<ScrollRect>();
            sr.content = content;
            sr.viewport = view;
            // The viewport clips the rows to the panel, so rows past its edge aren't drawn.
            if (view.GetComponent<RectMask2D>() == null) view.gameObject.AddComponent<RectMask2D>();
            sr.horizontal = false;
            sr.vertical = true;
            // Clamped keeps the content from being pulled past either end.
            sr.movementType = ScrollRect.MovementType.Clamped;
            // 0.135 is ScrollRect's default deceleration rate.
            sr.inertia = true;
            sr.decelerationRate = 0.135f;
            sr.scrollSensitivity = Sensitivity(view);
            Bar(view, sr);

            // New rows now go under the wrapper, and the next open takes the early branch because
            // the wrapper's name matches.
            shop.EntryContainer = content;
            // Lay the rows out now, so the list starts at the top.
            LayoutRebuilder.ForceRebuildLayoutImmediate(content);
            // 1 is the top for a vertical ScrollRect.
            sr.verticalNormalizedPosition = 1f;
        }

        /// <summary>The wheel speed: the scrollSensitivity of the first other ScrollRect
        /// on the same canvas (1 if there's none), times 6.</summary>
        private static float Sensitivity(Transform view)
        {
            float sens = 1f;
            try
            {
                // Inactive ones are included.
                var canvas = view.GetComponentInParent<Canvas>();
                if (canvas != null)
                    foreach (var other in canvas.GetComponentsInChildren<ScrollRect>(true))
                    {
                        // Skips the ScrollRect added to this view just before this is called, and
                        // any sensitivity of 0.1 or less. The negated comparison also rejects NaN.
                        if (other == null || other.transform == view || !(other.scrollSensitivity > 0.1f)) continue;
                        sens = other.scrollSensitivity; break;
                    }
            }
            catch { }
            // With no other ScrollRect this gives 6; one at 10 gives 60.
            return sens * 6f;
        }

        // A dark strip down the right edge of the panel, 3 inside the edge, with a
        // handle the fraction of the panel the list fills; hidden when everything fits.
        private static void Bar(RectTransform view, ScrollRect sr)
        {
            var go = new GameObject("WS_OrderBar") { layer = view.gameObject.layer };
            var rt = go.AddComponent<RectTransform>();
            rt.SetParent(view, false);
            rt.anchorMin = new Vector2(1f, 0f);
            rt.anchorMax = new Vector2(1f, 1f);
            rt.pivot = new Vector2(1f, 0.5f);
            // The strip is 8 wide and spans the panel's height less 8, which leaves 4 at top and
            // bottom. A 400-tall panel gives a 392 bar.
            rt.sizeDelta = new Vector2(8f, -8f);
            rt.anchoredPosition = new Vector2(-3f, 0f);
            go.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.08f);

            var area = new GameObject("Area") { layer = go.layer }.AddComponent<RectTransform>();
            area.SetParent(rt, false);
            area.anchorMin = Vector2.zero;
            area.anchorMax = Vector2.one;
            area.sizeDelta = Vector2.zero;

            var handle = new GameObject("Handle") { layer = go.layer };
            var hrt = handle.AddComponent<RectTransform>();
            hrt.SetParent(area, false);
            // The Scrollbar sets the handle's anchors itself. A zero size makes the handle exactly
            // that span.
            hrt.sizeDelta = Vector2.zero;
            var himage = handle.AddComponent<Image>();
            himage.color = new Color(0f, 0f, 0f, 0.35f);

            var bar = go.AddComponent<Scrollbar>();
            bar.handleRect = hrt;
            bar.targetGraphic = himage;
            // This matches the ScrollRect, where 1 is the top.
            bar.direction = Scrollbar.Direction.BottomToTop;
            sr.verticalScrollbar = bar;
            // AutoHide shows the bar only while the content is taller than the view.
            sr.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;
        }

        /// <summary>One dump of the order screen and the parts around the list (dev keys
        /// only): panel and list sizes in screen pixels, and the object chain from the
        /// screen's root down to the rows.</summary>
        private static void Dump(Il2CppScheduleOne.UI.Phone.PhoneShopInterface shop)
        {
            var sb = new StringBuilder();
            sb.Append($"Order screen: {Screen.width}x{Screen.height}, rows {shop.EntryContainer.childCount}\n");
            var canvas = shop.EntryContainer.GetComponentInParent<Canvas>();
            if (canvas != null)
                sb.Append($"Canvas '{canvas.name}' mode {canvas.renderMode} scale {canvas.scaleFactor:0.###}\n");
            Corners(sb, "list", shop.EntryContainer);
            if (shop.Container != null) Corners(sb, "container", shop.Container.GetComponent<RectTransform>());
            if (shop.ConfirmButton != null)
                Corners(sb, "confirm", shop.ConfirmButton.GetComponent<RectTransform>());
            if (shop.OrderTotalLabel != null)
                Corners(sb, "total", shop.OrderTotalLabel.rectTransform);
            var root = shop.Container != null ? shop.Container.transform : shop.transform;
            sb.Append("Up from the list:");
            // This walks up to and including the root. If the root has no parent, it runs to the
            // top of the hierarchy.
            for (var t = shop.EntryContainer.transform; t != null && t != root.parent; t = t.parent)
                sb.Append(" < ").Append(t.name);
            sb.Append('\n');
            // Seven levels deep at most, to keep the dump readable.
            Node(sb, root, 0, 7, shop.EntryContainer.transform);
            Kit.Log?.Msg(sb.ToString());
        }

        private static void Corners(StringBuilder sb, string what, RectTransform rt)
        {
            if (rt == null) return;
            // GetWorldCorners fills an Il2Cpp array of exactly four.
            var wc = new Il2CppStructArray<Vector3>(4); // bottom-left, top-left, top-right, bottom-right
            rt.GetWorldCorners(wc);
            var cam = rt.GetComponentInParent<Canvas>()?.worldCamera; // null in the screen overlay canvases
            var a = RectTransformUtility.WorldToScreenPoint(cam, wc[0]);
            // The bottom-left and top-right corners bound the rect on screen.
            var b = RectTransformUtility.WorldToScreenPoint(cam, wc[2]);
            sb.Append($"  {what}: screen ({a.x:0},{a.y:0})-({b.x:0},{b.y:0}) rect {rt.rect.width:0}x{rt.rect.height:0}\n");
        }

        // The shape of the tree on screen: each object with its rect and anchoring and
        // its layout and scroll components' settings, found by cast. Under the list
        // only the first row is shown.
        private static void Node(StringBuilder sb, Transform t, int depth, int max, Transform list)
        {
            sb.Append(new string(' ', depth * 2)).Append(t.name);
            if (!t.gameObject.activeSelf) sb.Append(" (off)");
            var rt = t.GetComponent<RectTransform>();
            if (rt != null)
                sb.Append($" {rt.rect.width:0}x{rt.rect.height:0} a({rt.anchorMin.x:0.##},{rt.anchorMin.y:0.##})-({rt.anchorMax.x:0.##},{rt.anchorMax.y:0.##}) p({rt.pivot.x:0.##},{rt.pivot.y:0.##}) at({rt.anchoredPosition.x:0},{rt.anchoredPosition.y:0}) sd({rt.sizeDelta.x:0},{rt.sizeDelta.y:0})");
            var extra = new System.Collections.Generic.List<string>();
            foreach (var c in t.GetComponents<Component>())
            {
                if (c == null) continue;
                string tn = c.GetIl2CppType().Name;
                if (tn == "RectTransform" || tn == "Transform" || tn == "CanvasRenderer") continue;
                // TryCast gives null when the component isn't of that type, so each check only
                // adds its own settings.
                var lg = c.TryCast<HorizontalOrVerticalLayoutGroup>();
                if (lg != null) tn += $"(sp {lg.spacing:0} pad {lg.padding.top}/{lg.padding.bottom} ctrlH {lg.childControlHeight} expH {lg.childForceExpandHeight})";
                var fitter = c.TryCast<ContentSizeFitter>();
                if (fitter != null) tn += $"(v {fitter.verticalFit})";
                var le = c.TryCast<LayoutElement>();
                if (le != null) tn += $"(min {le.minHeight:0} pref {le.preferredHeight:0} flex {le.flexibleHeight:0} ignore {le.ignoreLayout})";
                var sr = c.TryCast<ScrollRect>();
                if (sr != null) tn += $"(v {sr.vertical} content {(sr.content != null ? sr.content.name : "-")} viewport {(sr.viewport != null ? sr.viewport.name : "-")} sens {sr.scrollSensitivity:0})";
                extra.Add(tn);
            }
            if (extra.Count > 0) sb.Append(" [").Append(string.Join(", ", extra)).Append(']');
            sb.Append('\n');
            if (depth >= max) return;
            int n = t.childCount;
            for (int i = 0; i < n; i++)
            {
                // With 12 rows this prints the first and "... 11 more rows". Inactive rows are
                // counted too.
                if (t == list && i >= 1) { sb.Append(new string(' ', (depth + 1) * 2)).Append($"... {n - 1} more rows\n"); return; }
                Node(sb, t.GetChild(i), depth + 1, max, list);
            }
        }
    }
}
