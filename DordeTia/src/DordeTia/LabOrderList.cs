/*
 * Makes the phone shop's order list scroll when its rows outgrow the view. A Harmony postfix on
 * `PhoneShopInterface.Open` starts a coroutine that waits one frame and then calls `Fit`. In dev
 * mode it first logs the layout once through `Dump`. `Fit` adds up the height the active rows
 * need; if that exceeds the view, `Wrap` moves the rows into a new content rect inside a
 * `ScrollRect` with a mask and a scrollbar. It then points `EntryContainer` at that content rect,
 * so on later opens `Fit` recognises the list by its name and only rebuilds it and scrolls back to
 * the top.
 */
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.Core;
using Il2CppScheduleOne.UI.Phone;
using MelonLoader;
using UnityEngine;
using UnityEngine.UI;
using ElleFen;
using ZenroLix;

namespace DordeTia
{
    // Once the phone shop's order list holds more rows than the view can show,
    // the rows are moved into a scrolling area so every row stays reachable.
    internal static class LabOrderList
    {
        /// <summary>
        /// The content rect created by `Wrap` gets this name, and `Fit` tests `EntryContainer`'s
        /// name against it to tell whether the list has already been wrapped.
        /// </summary>
        private const string RowsName = "WS_OrderRows";
        /// <summary>
        /// Static, so `Dump` runs at most once per process; it is set before `Dump` runs, so a
        /// `Dump` that throws is not retried.
        /// </summary>
        private static bool _dumped;

        public static void Patch(Harmony h)
        {
            // Any exception from looking up or patching `Open` is logged as a warning, and the
            // game carries on without the scrolling list.
            try
            {
                h.Patch(
                    AccessTools.Method(typeof(PhoneShopInterface), "Open"),
                    postfix: new HarmonyMethod(typeof(LabOrderList), nameof(OpenPostfix)));
            }
            catch (System.Exception e)
            {
                Kit.Log?.Warning($"Order list: couldn't hook the order screen ({e.Message}).");
            }
        }

        // The rows are measured a frame after the screen opens.
        private static void OpenPostfix(PhoneShopInterface __instance)
        {
            try
            {
                // The empty catch below swallows anything thrown here, so a failure to start the
                // coroutine doesn't escape into the game's `Open` call.
                if (__instance != null)
                    Schedule2.Co.Start(Later(__instance));
            }
            catch { }
        }

        private static void Fit(PhoneShopInterface shop)
        {
            // After a wrap this is the content rect, not the original view, because `Wrap`
            // reassigns `EntryContainer`.
            RectTransform view = shop.EntryContainer;
            if (view.name == RowsName)
            {
                // Wrapped before: rebuild and scroll back to the top.
                LayoutRebuilder.ForceRebuildLayoutImmediate(view);
                // The content rect's parent is the original view, which carries the `ScrollRect`.
                Transform wrapped = view.parent;
                ScrollRect wsr = wrapped != null ? wrapped.GetComponent<ScrollRect>() : null;
                if (wsr != null)
                {
                    // Clears leftover velocity so inertia doesn't carry the list away from the
                    // position set next.
                    wsr.StopMovement();
                    // A vertical normalized position of 1 is the top of the content.
                    wsr.verticalNormalizedPosition = 1f;
                }
                if (FortifyApi.DevKeys)
                    Kit.Log?.Msg($"Order list: {view.childCount} rows, {view.rect.height:0} tall in {(wrapped is RectTransform wr ? wr.rect.height : 0):0}, scroll sensitivity {wsr?.scrollSensitivity ?? 0:0.#}.");
                return;
            }

            VerticalLayoutGroup vlg = view.GetComponent<VerticalLayoutGroup>();
            // Only a list laid out by a `VerticalLayoutGroup` is handled, and a view that already
            // carries a `ScrollRect` is left alone.
            if (vlg == null || view.GetComponent<ScrollRect>() != null) return;

            // Height the active rows need, with the group's padding and spacing.
            float need = vlg.padding.top + vlg.padding.bottom;
            // Example: padding 10+10, five active rows 60 tall, spacing 4 gives need = 20 + 300 +
            // 4×4 = 336; in a 300-tall view that is over 301, so the list is wrapped.
            int rows = 0;
            for (int i = 0; i < view.childCount; i++)
            {
                Transform row = view.GetChild(i);
                // Inactive rows take no space in the layout, so they are neither measured nor
                // counted.
                if (!row.gameObject.activeSelf) continue;
                RectTransform r = row.GetComponent<RectTransform>();
                if (r == null) continue;
                need += r.rect.height; rows++;
            }
            // Spacing sits only between counted rows; `Max` keeps it at zero when no row is
            // active.
            need += vlg.spacing * System.Math.Max(0, rows - 1);
            // The one-unit margin keeps rounding from wrapping a list that just fits.
            if (need <= view.rect.height + 1f) return;

            Wrap(shop, view, vlg);
            Kit.Log?.Msg($"Order list: {rows} rows, so the list scrolls.");
        }

        // The view becomes the ScrollRect's viewport. The group's settings are
        // copied onto an inner content rect that grows with its rows.
        private static void Wrap(PhoneShopInterface shop, RectTransform view, VerticalLayoutGroup old)
        {
            GameObject go = new GameObject(RowsName) { layer = view.gameObject.layer };
            RectTransform rt = go.AddComponent<RectTransform>();
            rt.SetParent(view, false);
            // Anchored to the view's top edge and stretched across its width, with the pivot at
            // the top so growth extends downward. The starting height is the view's, until the
            // `ContentSizeFitter` resizes it.
            rt.anchorMin = new Vector2(0f, 1f);
            rt.anchorMax = new Vector2(1f, 1f);
            rt.pivot = new Vector2(0.5f, 1f);
            rt.anchoredPosition = Vector2.zero;
            rt.sizeDelta = new Vector2(0f, view.rect.height);

            VerticalLayoutGroup vg = go.AddComponent<VerticalLayoutGroup>();
            // A new `RectOffset` with the same values, so the two groups don't share one padding
            // object.
            vg.padding = new RectOffset(old.padding.left, old.padding.right, old.padding.top, old.padding.bottom);
            vg.spacing = old.spacing;
            vg.childAlignment = old.childAlignment;
            vg.childControlWidth = old.childControlWidth;
            vg.childControlHeight = old.childControlHeight;
            vg.childForceExpandWidth = old.childForceExpandWidth;
            vg.childForceExpandHeight = old.childForceExpandHeight;
            vg.childScaleWidth = old.childScaleWidth;
            vg.childScaleHeight = old.childScaleHeight;
            vg.reverseArrangement = old.reverseArrangement;

            ContentSizeFitter csf = go.AddComponent<ContentSizeFitter>();
            csf.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
            // Preferred-size height makes the content as tall as its rows need, which gives the
            // `ScrollRect` something taller than the viewport to scroll.
            csf.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            // Disabled so the view's old group no longer lays out its children, which are now the
            // content rect and the scrollbar.
            old.enabled = false;

            // The view's children move into the content rect. They are
            // collected before anything moves.
            var kids = new System.Collections.Generic.List<Transform>();
            // Reparenting while indexing would shift the indices and skip children, so the list is
            // filled first.
            for (int i = 0; i < view.childCount; i++)
            {
                Transform c = view.GetChild(i);
                // The content rect is already the view's child and must not be moved into itself.
                if (c != rt) kids.Add(c);
            }
            // `false` keeps local layout values rather than world positions, so the new group
            // places the rows afresh.
            foreach (Transform c in kids) c.SetParent(rt, false);

            ScrollRect sr = view.gameObject.AddComponent<ScrollRect>();
            // The viewport clips the rows, so those scrolled outside it aren't drawn over the screen.
            view.gameObject.AddComponent<RectMask2D>();
            sr.content = rt;
            sr.viewport = view;
            sr.horizontal = false;
            sr.vertical = true;
            // Clamped stops the content at its ends with no elastic overshoot.
            sr.movementType = ScrollRect.MovementType.Clamped;
            sr.inertia = true;
            sr.decelerationRate = 0.135f;
            // The view itself is passed, so `Sensitivity` skips the `ScrollRect` just added here.
            sr.scrollSensitivity = Sensitivity(view);
            Bar(view, sr);

            // Later rows the shop adds go into the scrolling content. The next `Fit` then sees
            // `RowsName` and takes the rebuild branch.
            shop.EntryContainer = rt;

            // Rebuilding now lets the fitter set the content height before the position is
            // applied; otherwise the position would be computed against the stale height.
            LayoutRebuilder.ForceRebuildLayoutImmediate(rt);
            // Start at the top of the list.
            sr.verticalNormalizedPosition = 1f;
        }

        // Takes the scroll sensitivity of the first other ScrollRect on the same
        // canvas (1 if there is none) and scales it by six.
        private static float Sensitivity(Transform view)
        {
            // Example: another `ScrollRect` with sensitivity 20 gives 120; with none, or on any
            // exception, the result is 6.
            float f = 1f;
            try
            {
                var canvas = view.GetComponentInParent<Canvas>();
                if (canvas != null)
                    foreach (var sr in canvas.GetComponentsInChildren<ScrollRect>(true))
                        if (sr != null && sr.transform != view && sr.scrollSensitivity > 0.1f)
                        { f = sr.scrollSensitivity; break; }
            }
            catch { }
            return f * 6f;
        }

        // A thin vertical scrollbar along the view's right edge.
        private static void Bar(RectTransform view, ScrollRect sr)
        {
            GameObject go = new GameObject("WS_OrderBar");
            go.layer = view.gameObject.layer;
            RectTransform rt = go.AddComponent<RectTransform>();
            rt.SetParent(view, false);
            // Anchored to the right edge over the full height. It is 8 units wide and 8 shorter
            // than the view (4 at each end), and is pulled 3 units in from the edge.
            rt.anchorMin = new Vector2(1f, 0f);
            rt.anchorMax = new Vector2(1f, 1f);
            rt.pivot = new Vector2(1f, 0.5f);
            rt.sizeDelta = new Vector2(8f, -8f);
            rt.anchoredPosition = new Vector2(-3f, 0f);
            // A faint track behind the handle.
            go.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.08f);

            // The area fills the bar, and the `Scrollbar` moves and sizes the handle inside it by
            // setting the handle's anchors.
            GameObject area = new GameObject("Area") { layer = go.layer };
            RectTransform at = area.AddComponent<RectTransform>();
            at.SetParent(rt, false);
            at.anchorMin = Vector2.zero; at.anchorMax = Vector2.one;
            at.sizeDelta = Vector2.zero;

            GameObject h = new GameObject("Handle") { layer = go.layer };
            RectTransform ht = h.AddComponent<RectTransform>();
            ht.SetParent(at, false);
            // A zero size delta makes the handle exactly match the anchors the `Scrollbar`
            // assigns.
            ht.sizeDelta = Vector2.zero;
            Image hi = h.AddComponent<Image>();
            hi.color = new Color(0f, 0f, 0f, 0.35f);

            Scrollbar sb = go.AddComponent<Scrollbar>();
            sb.handleRect = ht;
            sb.targetGraphic = hi;
            // Bottom-to-top makes a value of 1 put the handle at the top, in step with a
            // normalized position of 1 at the top of the list.
            sb.direction = Scrollbar.Direction.BottomToTop;
            sr.verticalScrollbar = sb;
            // Permanent keeps the bar shown whatever the content height.
            sr.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.Permanent;
        }

        // Logs the layout around the order list: screen, canvas, key rects,
        // the parent chain and the object tree with its layout components.
        private static void Dump(PhoneShopInterface shop)
        {
            var sb = new System.Text.StringBuilder();
            sb.Append($"Order screen: {Screen.width}x{Screen.height}, rows {shop.EntryContainer.childCount}\n");
            var canvas = shop.EntryContainer.GetComponentInParent<Canvas>();
            if (canvas != null)
                sb.Append($"Canvas '{canvas.name}' mode {canvas.renderMode} scale {canvas.scaleFactor:0.###}\n");

            Corners(sb, "list", shop.EntryContainer);
            if (shop.Container != null) Corners(sb, "container", shop.Container.GetComponent<RectTransform>());
            if (shop.ConfirmButton != null) Corners(sb, "confirm", shop.ConfirmButton.GetComponent<RectTransform>());
            if (shop.OrderTotalLabel != null) Corners(sb, "total", shop.OrderTotalLabel.rectTransform);

            // The parents from the list up to the shop's container.
            Transform phone = shop.Container != null ? shop.Container.transform : shop.transform;
            sb.Append("Up from the list:");
            // The walk stops at `phone`'s parent, so `phone` itself is printed; if `phone` is not
            // an ancestor, it runs to the root.
            for (Transform t = shop.EntryContainer.transform; t != null && t != phone.parent; t = t.parent)
                sb.Append(" < ").Append(t.name);
            sb.Append('\n');

            // Prints the object tree from `phone` down seven levels.
            Node(sb, phone, 0, 7, shop.EntryContainer.transform);
            Kit.Log?.Msg(sb.ToString());
        }

        private static void Corners(System.Text.StringBuilder sb, string what, RectTransform rt)
        {
            if (rt == null) return;
            // `GetWorldCorners` fills a caller-supplied array of exactly four points.
            var c = new Il2CppStructArray<Vector3>(4);
            rt.GetWorldCorners(c);
            // WorldCorners come back bottom-left, top-left, top-right, bottom-right.
            var cam = rt.GetComponentInParent<Canvas>()?.worldCamera;
            // Corner 0 is bottom-left and corner 2 is top-right, so these two points span the rect
            // on screen.
            var a = RectTransformUtility.WorldToScreenPoint(cam, c[0]);
            var b = RectTransformUtility.WorldToScreenPoint(cam, c[2]);
            sb.Append($"  {what}: screen ({a.x:0},{a.y:0})-({b.x:0},{b.y:0}) rect {rt.rect.width:0}x{rt.rect.height:0}\n");
        }

        private static void Node(System.Text.StringBuilder sb, Transform t, int depth, int max, Transform list)
        {
            // Indents two spaces per level of depth.
            sb.Append(new string(' ', depth * 2)).Append(t.name);
            if (!t.gameObject.activeSelf) sb.Append(" (off)");
            var rt = t.GetComponent<RectTransform>();
            if (rt != null)
                sb.Append($" {rt.rect.width:0}x{rt.rect.height:0} a({rt.anchorMin.x:0.##},{rt.anchorMin.y:0.##})-({rt.anchorMax.x:0.##},{rt.anchorMax.y:0.##}) p({rt.pivot.x:0.##},{rt.pivot.y:0.##}) at({rt.anchoredPosition.x:0},{rt.anchoredPosition.y:0}) sd({rt.sizeDelta.x:0},{rt.sizeDelta.y:0})");
            var layout = new System.Collections.Generic.List<string>();
            foreach (var c in t.GetComponents<Component>())
            {
                if (c == null) continue;
                string n = c.GetIl2CppType().Name;
                // These components appear on nearly every UI object, so they are left out of the
                // list.
                if (n == "RectTransform" || n == "Transform" || n == "CanvasRenderer") continue;
                // Each `TryCast` yields null unless the component is of that type, so only
                // matching details are appended.
                var hv = c.TryCast<HorizontalOrVerticalLayoutGroup>();
                if (hv != null) n += $"(sp {hv.spacing:0} pad {hv.padding.top}/{hv.padding.bottom} ctrlH {hv.childControlHeight} expH {hv.childForceExpandHeight})";
                var fit = c.TryCast<ContentSizeFitter>();
                if (fit != null) n += $"(v {fit.verticalFit})";
                var le = c.TryCast<LayoutElement>();
                if (le != null) n += $"(min {le.minHeight:0} pref {le.preferredHeight:0} flex {le.flexibleHeight:0} ignore {le.ignoreLayout})";
                var scr = c.TryCast<ScrollRect>();
                if (scr != null) n += $"(v {scr.vertical} content {(scr.content != null ? scr.content.name : "-")} viewport {(scr.viewport != null ? scr.viewport.name : "-")} sens {scr.scrollSensitivity:0})";
                layout.Add(n);
            }
            if (layout.Count > 0) sb.Append(" [").Append(string.Join(", ", layout)).Append(']');
            sb.Append('\n');
            // Children of a node at the depth limit are not printed.
            if (depth >= max) return;
            int kids = t.childCount;
            for (int i = 0; i < kids; i++)
            {
                // Only the list's first row is written out; the rest are counted.
                if (t == list && i >= 1)
                {
                    sb.Append(new string(' ', (depth + 1) * 2));
                    sb.Append($"... {kids - 1} more rows\n");
                    break;
                }
                Node(sb, t.GetChild(i), depth + 1, max, list);
            }
        }

        private static System.Collections.IEnumerator Later(PhoneShopInterface shop)
        {
            // Waiting one frame lets the shop fill and lay out its rows before they are measured.
            yield return null;
            try
            {
                // The shop or its list may have been destroyed during the wait, so both are
                // checked again.
                if (shop != null && shop.EntryContainer != null)
                {
                    if (FortifyApi.DevKeys && !_dumped)
                    {
                        _dumped = true;
                        Dump(shop);
                    }
                    Fit(shop);
                }
            }
            catch (System.Exception e) { Kit.Log?.Warning($"Order list: {e.Message}"); }
        }
    }
}
