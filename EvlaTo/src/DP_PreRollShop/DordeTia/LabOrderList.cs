/*
 * Makes the phone order screen scroll when its rows overflow. Patch hooks PhoneShopInterface.Open,
 * and the postfix defers the work by one frame to Later, which calls Fit. Fit measures the active
 * rows of shop.EntryContainer against its height and, if they overflow, calls Wrap. Wrap moves the
 * rows into a new content object, turns the old list into a masked ScrollRect viewport with a bar,
 * and points EntryContainer at the new content. Later opens recognize that content by its name and
 * only reset it to the top. With dev keys on, a one-time layout dump and a per-open size line go
 * to the log.
 */
using System.Collections.Generic;
using HarmonyLib;
using Schedule2;
using Il2CppScheduleOne.UI.Phone;
using UnityEngine;
using UnityEngine.UI;

namespace DP_PreRollShop.DordeTia
{
    // The phone's order screen lays its rows out in a plain column. When an order has more rows than fit, the rows go into a scrolling area with a thin bar on the right-hand edge.
    internal static class LabOrderList
    {
        /// <summary>
        /// The name given to the content made by Wrap, and the marker Fit checks to see that the
        /// list is already wrapped.
        /// </summary>
        private const string RowsName = "WS_OrderRows";
        /// <summary>
        /// Set by the first Dump, so the layout tree is logged at most once while this static class
        /// lives.
        /// </summary>
        private static bool _dumped;

        /// <summary>
        /// Failure to find or patch Open is logged as a warning and leaves the screen as it was.
        /// </summary>
        public static void Patch(Harmony h)
        {
            try
            {
                h.Patch(AccessTools.Method(typeof(PhoneShopInterface), "Open", null, null),
                    postfix: new HarmonyMethod(typeof(LabOrderList), nameof(OpenPostfix)));
            }
            catch (System.Exception ex) { DP_PreRollShop.ZenroLix.Kit.Log?.Warning("Order list: couldn't hook the order screen (" + ex.Message + ")."); }
        }

        /// <summary>
        /// Measuring is handed to Later, because the rows are not in place yet when Open returns;
        /// the empty catch keeps any exception here from reaching Open.
        /// </summary>
        private static void OpenPostfix(PhoneShopInterface __instance)
        {
            try
            {
                if (__instance != null)
                    Co.Start(Later(__instance));
            }
            catch { }
        }

        private static void Fit(PhoneShopInterface shop)
        {
            RectTransform list = shop.EntryContainer;
            // A list with this name was wrapped on an earlier open and already scrolls, so it is
            // rebuilt and sent back to the top instead of being wrapped again.
            if (list.name == RowsName)
            {
                // Rebuilds now so the content height matches the current rows before the scroll
                // position is set.
                LayoutRebuilder.ForceRebuildLayoutImmediate(list);
                Transform view = list.parent;
                ScrollRect scroller = view != null ? view.GetComponent<ScrollRect>() : null;
                if (scroller != null)
                {
                    // StopMovement drops leftover inertia from the last visit; a vertical
                    // normalized position of 1 is the top.
                    scroller.StopMovement();
                    scroller.verticalNormalizedPosition = 1f;
                }
                if (DP_PreRollShop.ElleFen.FortifyApi.DevKeys)
                    DP_PreRollShop.ZenroLix.Kit.Log?.Msg("Order list: " + list.childCount + " rows, " + list.rect.height.ToString("0") + " tall in " + ((view as RectTransform)?.rect.height ?? 0f).ToString("0") + ", scroll sensitivity " + (scroller?.scrollSensitivity ?? 0f).ToString("0.#") + ".");
                return;
            }
            VerticalLayoutGroup layout = list.GetComponent<VerticalLayoutGroup>();
            // Without a VerticalLayoutGroup the column height can't be summed this way, and a
            // ScrollRect already on the list means something else scrolls it.
            if (layout == null || list.GetComponent<ScrollRect>() != null) return;

            // Needed height is padding plus the height of each active row plus the gaps between
            // them: padding 10 and 10, three rows of 50 and spacing 5 give 20 + 150 + 10 = 180.
            float wanted = layout.padding.top + layout.padding.bottom;
            int rows = 0;
            for (int i = 0; i < list.childCount; i++)
            {
                Transform child = list.GetChild(i);
                // Inactive rows take no space in the layout group, so they are left out of the sum
                // and the row count.
                if (!child.gameObject.activeSelf) continue;
                RectTransform rt = child.GetComponent<RectTransform>();
                if (rt == null) continue;
                wanted += rt.rect.height;
                rows++;
            }
            // Max keeps the gap count at zero when there are no rows, instead of subtracting one
            // gap.
            wanted += layout.spacing * System.Math.Max(0, rows - 1);

            // One unit of slack absorbs rounding, so a 180 column in a 179.5 tall list still
            // counts as fitting.
            if (wanted <= list.rect.height + 1f) return;    // fits, nothing to do
            Wrap(shop, list, layout);
            DP_PreRollShop.ZenroLix.Kit.Log?.Msg("Order list: " + rows + " rows, so the list scrolls.");
        }

        // One frame after the screen opens, so the rows are in place before they are measured.
        private static System.Collections.IEnumerator Later(PhoneShopInterface shop)
        {
            yield return null;
            try
            {
                // The screen may have been destroyed during the frame of waiting.
                if (shop == null || shop.EntryContainer == null) yield break;
                if (DP_PreRollShop.ElleFen.FortifyApi.DevKeys && !_dumped) { _dumped = true; Dump(shop); }
                Fit(shop);
            }
            catch (System.Exception ex) { DP_PreRollShop.ZenroLix.Kit.Log?.Warning("Order list: " + ex.Message); }
        }

        // Moves the rows into a new content object that takes over the old column's layout, sizes itself to its rows, and scrolls inside the old list.
        private static void Wrap(PhoneShopInterface shop, RectTransform view, VerticalLayoutGroup old)
        {
            GameObject go = new GameObject(RowsName) { layer = view.gameObject.layer };
            RectTransform rows = go.AddComponent<RectTransform>();
            rows.SetParent(view, false);
            // Anchored across the top edge with its pivot at the top, the content grows downward.
            // Its starting height is the view's, until the fitter replaces it with the preferred
            // height.
            rows.anchorMin = new Vector2(0f, 1f);
            rows.anchorMax = new Vector2(1f, 1f);
            rows.pivot = new Vector2(0.5f, 1f);
            rows.anchoredPosition = Vector2.zero;
            rows.sizeDelta = new Vector2(0f, view.rect.height);

            VerticalLayoutGroup layout = go.AddComponent<VerticalLayoutGroup>();
            // A new RectOffset is built, so the two groups don't share one padding object.
            layout.padding = new RectOffset(old.padding.left, old.padding.right, old.padding.top, old.padding.bottom);
            layout.spacing = old.spacing;
            layout.childAlignment = old.childAlignment;
            layout.childControlWidth = old.childControlWidth;
            layout.childControlHeight = old.childControlHeight;
            layout.childForceExpandWidth = old.childForceExpandWidth;
            layout.childForceExpandHeight = old.childForceExpandHeight;
            layout.childScaleWidth = old.childScaleWidth;
            layout.childScaleHeight = old.childScaleHeight;
            layout.reverseArrangement = old.reverseArrangement;
            var fitter = go.AddComponent<ContentSizeFitter>();
            fitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
            // The preferred height of the column is what makes the content taller than the view
            // and so scrollable; width comes from the stretched anchors.
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            // Disabled so the old group stops laying out its one remaining child, the new content,
            // inside the viewport.
            old.enabled = false;

            // Children are collected first and moved afterwards, because reparenting inside the
            // index loop would shift indices and skip rows.
            List<Transform> moved = new List<Transform>();
            for (int i = 0; i < view.childCount; i++)
            {
                Transform child = view.GetChild(i);
                if (child == rows.transform) continue;
                moved.Add(child);
            }
            foreach (Transform t in moved)
                t.SetParent(rows, false);

            // The old list becomes the viewport, and RectMask2D clips rows scrolled outside it.
            ScrollRect scroller = view.gameObject.AddComponent<ScrollRect>();
            view.gameObject.AddComponent<RectMask2D>();
            scroller.content = rows;
            scroller.viewport = view;
            scroller.horizontal = false;
            scroller.vertical = true;
            // Clamped stops the content at either end with no elastic overshoot.
            scroller.movementType = ScrollRect.MovementType.Clamped;
            scroller.inertia = true;
            scroller.decelerationRate = 0.135f;             // ease off instead of stopping dead at the end
            scroller.scrollSensitivity = Sensitivity(view);
            Bar(view, scroller);

            // From here on, rows the shop adds go into the scrolling content, and Fit finds it by
            // name on the next open.
            shop.EntryContainer = rows;
            // The content must have its real size before the position is set to the top, or the
            // top is computed from the old height.
            LayoutRebuilder.ForceRebuildLayoutImmediate(rows);
            scroller.verticalNormalizedPosition = 1f;
        }

        // The wheel, based on the speed of another scroll list on the same canvas.
        private static float Sensitivity(Transform view)
        {
            // Fallback when no other usable list is found.
            float wanted = 1f;
            try
            {
                Canvas canvas = view.GetComponentInParent<Canvas>();
                if (canvas != null)
                    foreach (ScrollRect sr in canvas.GetComponentsInChildren<ScrollRect>(true))
                        if (sr != null && sr.transform != view && sr.scrollSensitivity > 0.1f) { wanted = sr.scrollSensitivity; break; }
            }
            catch { }
            // Another list at 5 gives 30; with none found the result is 6.
            return wanted * 6f;
        }

        // A thin, dark translucent bar down the right-hand edge of the list, hidden when there is nothing to scroll.
        private static void Bar(RectTransform view, ScrollRect sr)
        {
            GameObject go = new GameObject("WS_OrderBar");
            go.layer = view.gameObject.layer;
            RectTransform bar = go.AddComponent<RectTransform>();
            bar.SetParent(view, false);
            // Stretched down the right edge. A height delta of -8 with a centred pivot leaves 4
            // units free at top and bottom, and the bar is 8 wide, set 3 units in from the edge.
            bar.anchorMin = new Vector2(1f, 0f);
            bar.anchorMax = new Vector2(1f, 1f);
            bar.pivot = new Vector2(1f, 0.5f);
            bar.sizeDelta = new Vector2(8f, -8f);
            bar.anchoredPosition = new Vector2(-3f, 0f);

            Image back = go.AddComponent<Image>();
            back.color = new Color(0f, 0f, 0f, 0.08f);

            GameObject areaGo = new GameObject("Area") { layer = go.layer };
            RectTransform area = areaGo.AddComponent<RectTransform>();
            area.SetParent(bar, false);
            area.anchorMin = Vector2.zero;
            area.anchorMax = Vector2.one;
            area.sizeDelta = Vector2.zero;

            GameObject handleGo = new GameObject("Handle") { layer = go.layer };
            RectTransform handle = handleGo.AddComponent<RectTransform>();
            handle.SetParent(area, false);
            // Scrollbar sets the handle's anchors itself, so a zero size delta makes the handle
            // exactly fill its anchored span.
            handle.sizeDelta = Vector2.zero;
            Image mark = handleGo.AddComponent<Image>();
            mark.color = new Color(0f, 0f, 0f, 0.35f);

            Scrollbar scrollbar = go.AddComponent<Scrollbar>();
            scrollbar.handleRect = handle;
            scrollbar.targetGraphic = mark;
            // BottomToTop matches the ScrollRect's vertical value, where 1 is the top.
            scrollbar.direction = Scrollbar.Direction.BottomToTop;
            sr.verticalScrollbar = scrollbar;
            sr.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;
        }

        // Dev keys only, once: logs the screen, the main rects and the layout tree around the list.
        private static void Dump(PhoneShopInterface shop)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.Append("Order screen: " + Screen.width + "x" + Screen.height + ", rows " + shop.EntryContainer.childCount + "\n");
            Canvas cv = shop.EntryContainer.GetComponentInParent<Canvas>();
            if (cv != null) sb.Append("Canvas '" + cv.name + "' mode " + cv.renderMode + " scale " + cv.scaleFactor.ToString("0.###") + "\n");
            Corners(sb, "list", shop.EntryContainer);
            if (shop.Container != null) Corners(sb, "container", shop.Container.GetComponent<RectTransform>());
            if (shop.ConfirmButton != null) Corners(sb, "confirm", shop.ConfirmButton.GetComponent<RectTransform>());
            if (shop.OrderTotalLabel != null) Corners(sb, "total", shop.OrderTotalLabel.rectTransform);
            // The dump starts from the shop's own transform when it has no Container.
            Transform container = shop.Container != null ? shop.Container.transform : shop.transform;
            // Up from the list to the container, before the tree.
            sb.Append("Up from the list:");
            // Stopping at the container's parent keeps the container itself in the chain.
            for (Transform t = shop.EntryContainer.transform; t != null && t != container.parent; t = t.parent)
                sb.Append(" < " + t.name);
            sb.Append("\n");
            // The tree goes at most seven levels below the container.
            Node(sb, container, 0, 7, shop.EntryContainer.transform);
            DP_PreRollShop.ZenroLix.Kit.Log?.Msg(sb.ToString());
        }

        // Where a rect is on the screen, at its bottom-left and top-right corners, and its size.
        private static void Corners(System.Text.StringBuilder sb, string what, RectTransform rt)
        {
            if (rt == null) return;
            // GetWorldCorners fills four corners clockwise from bottom-left, so index 0 is
            // bottom-left and 2 is top-right.
            Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Vector3> c = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Vector3>(4);
            rt.GetWorldCorners(c);
            // The camera is null for an overlay canvas or one with no camera, and
            // WorldToScreenPoint then takes the point as already in screen space.
            Camera cam = rt.GetComponentInParent<Canvas>()?.worldCamera;
            Vector2 bl = RectTransformUtility.WorldToScreenPoint(cam, c[0]);
            Vector2 tr = RectTransformUtility.WorldToScreenPoint(cam, c[2]);
            sb.Append("  " + what + ": screen (" + bl.x.ToString("0") + "," + bl.y.ToString("0") + ")-(" + tr.x.ToString("0") + "," + tr.y.ToString("0") + ") rect " + rt.rect.width.ToString("0") + "x" + rt.rect.height.ToString("0") + "\n");
        }

        /// <summary>
        /// Appends one line per transform, indented two spaces per level, with its size, anchors,
        /// pivot, position, size delta and components, then recurses into children until depth
        /// reaches max.
        /// </summary>
        private static void Node(System.Text.StringBuilder sb, Transform t, int depth, int max, Transform list)
        {
            sb.Append(new string(' ', depth * 2)).Append(t.name);
            if (!t.gameObject.activeSelf) sb.Append(" (off)");
            RectTransform rt = t.GetComponent<RectTransform>();
            if (rt != null)
                sb.Append(" " + rt.rect.width.ToString("0") + "x" + rt.rect.height.ToString("0")
                    + " a(" + rt.anchorMin.x.ToString("0.##") + "," + rt.anchorMin.y.ToString("0.##") + ")-(" + rt.anchorMax.x.ToString("0.##") + "," + rt.anchorMax.y.ToString("0.##") + ")"
                    + " p(" + rt.pivot.x.ToString("0.##") + "," + rt.pivot.y.ToString("0.##") + ")"
                    + " at(" + rt.anchoredPosition.x.ToString("0") + "," + rt.anchoredPosition.y.ToString("0") + ")"
                    + " sd(" + rt.sizeDelta.x.ToString("0") + "," + rt.sizeDelta.y.ToString("0") + ")");
            List<string> parts = new List<string>();
            foreach (Component c in t.GetComponents<Component>())
            {
                if (c == null) continue;
                string name = c.GetIl2CppType().Name;
                // Left out because nearly every UI object has them and they tell nothing about
                // layout.
                if (name == "RectTransform" || name == "Transform" || name == "CanvasRenderer") continue;
                // TryCast gives null when the component is not of that type, so only matching
                // kinds add their details.
                var h = c.TryCast<HorizontalOrVerticalLayoutGroup>();
                if (h != null) name += "(sp " + h.spacing.ToString("0") + " pad " + h.padding.top + "/" + h.padding.bottom + " ctrlH " + h.childControlHeight + " expH " + h.childForceExpandHeight + ")";
                var f = c.TryCast<ContentSizeFitter>();
                if (f != null) name += "(v " + f.verticalFit + ")";
                var le = c.TryCast<LayoutElement>();
                if (le != null) name += "(min " + le.minHeight.ToString("0") + " pref " + le.preferredHeight.ToString("0") + " flex " + le.flexibleHeight.ToString("0") + " ignore " + le.ignoreLayout + ")";
                var sr = c.TryCast<ScrollRect>();
                if (sr != null) name += "(v " + sr.vertical + " content " + (sr.content != null ? sr.content.name : "-") + " viewport " + (sr.viewport != null ? sr.viewport.name : "-") + " sens " + sr.scrollSensitivity.ToString("0") + ")";
                parts.Add(name);
            }
            if (parts.Count > 0) sb.Append(" [").Append(string.Join(", ", parts)).Append(']');
            sb.Append("\n");
            if (depth >= max) return;
            int n = t.childCount;
            for (int i = 0; i < n; i++)
            {
                // Under the list only the first row is printed, then a count of the rest: 12 rows
                // print one row and "... 11 more rows".
                if (t == list && i >= 1) { sb.Append(new string(' ', (depth + 1) * 2)).Append("... " + (n - 1) + " more rows\n"); return; }
                Node(sb, t.GetChild(i), depth + 1, max, list);
            }
        }
    }
}
