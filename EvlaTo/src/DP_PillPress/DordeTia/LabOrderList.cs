/*
 * Hooks the phone order screen's Open method so that, one frame later, the row list is fitted to
 * its area. If the active rows, plus padding and spacing, are taller than the list's area, the
 * rows move into a new content object under a scroll view with a slim bar, and the screen's
 * EntryContainer is pointed at that content. On later opens, the list's name shows it is already
 * wrapped, so it is only rebuilt and shown from the top. With developer keys on, the first handled
 * open also logs the screen's layout once. Failures are logged as warnings or swallowed, so the
 * screen still opens.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using DP_PillPress.ElleFen;
using DP_PillPress.ZenroLix;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.UI.Phone;
using MelonLoader;
using UnityEngine;
using UnityEngine.UI;

namespace DP_PillPress.DordeTia
{
    internal static class LabOrderList
    {
        /// <summary>
        /// Name given to the content object Wrap creates; Fit compares EntryContainer's name
        /// against it to tell that the list has already been wrapped.
        /// </summary>
        private const string RowsName = "WS_OrderRows";

        /// <summary>
        /// Static flag, so the layout dump runs at most once per session rather than on each open.
        /// </summary>
        private static bool _dumped;

        /// <summary>
        /// Adds a postfix to PhoneShopInterface.Open; if the method can't be found or patched, a
        /// warning is the only effect and the screen keeps its own layout.
        /// </summary>
        public static void Patch(Harmony h)
        {
            try
            {
                h.Patch(AccessTools.Method(typeof(PhoneShopInterface), "Open"), postfix: new HarmonyMethod(typeof(LabOrderList), nameof(OpenPostfix)));
            }
            catch (Exception ex)
            {
                Kit.Log?.Warning("Order list: couldn't hook the order screen (" + ex.Message + ").");
            }
        }

        /// <summary>
        /// Runs after Open and hands the work to Later as a coroutine; any exception here is
        /// swallowed so it can never break Open itself.
        /// </summary>
        private static void OpenPostfix(PhoneShopInterface __instance)
        {
            try
            {
                if (__instance != null)
                {
                    Schedule2.Co.Start(Later(__instance));
                }
            }
            catch
            {
            }
        }

        private static IEnumerator Later(PhoneShopInterface shop)
        {
            // Waiting one frame means the layout is measured after Open has returned rather than
            // in the middle of it.
            yield return null;
            try
            {
                if (shop != null && shop.EntryContainer != null)
                {
                    // The dump runs before Fit, so the logged layout is the screen as it was
                    // before any wrapping.
                    if (FortifyApi.DevKeys && !_dumped)
                    {
                        _dumped = true;
                        Dump(shop);
                    }

                    Fit(shop);
                }
            }
            catch (Exception ex)
            {
                Kit.Log?.Warning("Order list: " + ex.Message);
            }
        }

        // When the order screen's rows need more height than their area has, put the list in a scroll view
        // so the rows keep their full height and the wheel moves the rest.
        private static void Fit(PhoneShopInterface shop)
        {
            RectTransform list = shop.EntryContainer;
            // After Wrap, EntryContainer is the content object with this name, so each later open
            // takes this branch instead of wrapping again.
            if (list.name == RowsName)
            {
                // The list is already ours: show it from the top.
                LayoutRebuilder.ForceRebuildLayoutImmediate(list);
                // The content's parent is the old list, which Wrap turned into the viewport
                // carrying the ScrollRect.
                Transform view2 = list.parent;
                ScrollRect sr2 = view2 != null ? view2.GetComponent<ScrollRect>() : null;
                if (sr2 != null)
                {
                    // Stopping the movement drops leftover inertia, and a normalized position of 1
                    // is the top of the list.
                    sr2.StopMovement();
                    sr2.verticalNormalizedPosition = 1f;
                }

                if (FortifyApi.DevKeys)
                {
                    Kit.Log?.Msg("Order list: " + list.childCount + " rows, " + list.rect.height.ToString("0") + " tall in " + ((view2 as RectTransform)?.rect.height ?? 0f).ToString("0") + ", scroll sensitivity " + (sr2?.scrollSensitivity ?? 0f).ToString("0.#") + ".");
                }

                return;
            }

            VerticalLayoutGroup grid = list.GetComponent<VerticalLayoutGroup>();
            // Without a vertical layout group the rows can't be measured the way they are placed;
            // a ScrollRect already on the list means it scrolls already.
            if (grid == null || list.GetComponent<ScrollRect>() != null)
            {
                return;
            }

            // Example: padding 10 and 10, three active rows 60 tall and spacing 5 give 20 + 180 +
            // 10 = 210, which exceeds a 200-tall list plus the 1-unit tolerance, so the list is
            // wrapped.
            float needed = grid.padding.top + grid.padding.bottom;
            int rows = 0;
            for (int i = 0; i < list.childCount; i++)
            {
                Transform row = list.GetChild(i);
                // Inactive rows take no space in the layout, so they are neither measured nor
                // counted.
                if (!row.gameObject.activeSelf)
                {
                    continue;
                }

                RectTransform rt = row.GetComponent<RectTransform>();
                if (rt == null)
                {
                    continue;
                }

                needed += rt.rect.height;
                rows++;
            }

            // Spacing falls only between rows; the Max keeps zero rows from subtracting one gap.
            needed += grid.spacing * Math.Max(0, rows - 1);
            // The 1-unit tolerance keeps rounding from wrapping a list that just fits.
            if (needed <= list.rect.height + 1f)
            {
                return;
            }

            Wrap(shop, list, grid);
            Kit.Log?.Msg("Order list: " + rows + " rows, so the list scrolls.");
        }

        private static void Wrap(PhoneShopInterface shop, RectTransform view, VerticalLayoutGroup old)
        {
            // The new object becomes the scroll content inside the old list, and the old list
            // becomes the viewport.
            GameObject go = new(RowsName)
            {
                layer = view.gameObject.layer,
            };

            RectTransform content = go.AddComponent<RectTransform>();
            content.SetParent(view, false);
            // Anchored across the top with a top pivot, the content grows downward as the fitter
            // enlarges it; it starts at the view's height.
            content.anchorMin = new Vector2(0f, 1f);
            content.anchorMax = new Vector2(1f, 1f);
            content.pivot = new Vector2(0.5f, 1f);
            content.anchoredPosition = Vector2.zero;
            content.sizeDelta = new Vector2(0f, view.rect.height);

            VerticalLayoutGroup grid = go.AddComponent<VerticalLayoutGroup>();
            // Copies the old group's settings so the rows are arranged as before; a new RectOffset
            // keeps the two groups from sharing one padding object.
            grid.padding = new RectOffset(old.padding.left, old.padding.right, old.padding.top, old.padding.bottom);
            grid.spacing = old.spacing;
            grid.childAlignment = old.childAlignment;
            grid.childControlWidth = old.childControlWidth;
            grid.childControlHeight = old.childControlHeight;
            grid.childForceExpandWidth = old.childForceExpandWidth;
            grid.childForceExpandHeight = old.childForceExpandHeight;
            grid.childScaleWidth = old.childScaleWidth;
            grid.childScaleHeight = old.childScaleHeight;
            grid.reverseArrangement = old.reverseArrangement;

            // The fitter sets the content's height to the rows' preferred height, which is the
            // span the ScrollRect scrolls over.
            ContentSizeFitter fit = go.AddComponent<ContentSizeFitter>();
            fit.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
            fit.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            // The old group is disabled so it no longer lays out the view's children, which is now
            // only the content object.
            old.enabled = false;

            // Collect the rows first: moving a child changes the indices of the rest.
            List<Transform> kids = new();
            for (int i = 0; i < view.childCount; i++)
            {
                Transform child = view.GetChild(i);
                // The content is already a child of the view and must not be moved into itself.
                if (child != content.transform)
                {
                    kids.Add(child);
                }
            }

            foreach (Transform child in kids)
            {
                child.SetParent(content, false);
            }

            ScrollRect sr = view.gameObject.AddComponent<ScrollRect>();
            // The viewport clips the rows, so those scrolled outside it aren't drawn over the screen.
            view.gameObject.AddComponent<RectMask2D>();
            sr.content = content;
            sr.viewport = view;
            sr.horizontal = false;
            sr.vertical = true;
            // Clamped stops scrolling at either end with no elastic overshoot.
            sr.movementType = ScrollRect.MovementType.Clamped;
            sr.inertia = true;
            sr.decelerationRate = 0.135f;

            sr.scrollSensitivity = Sensitivity(view);

            Bar(view, sr);

            // Later opens find the content through EntryContainer and recognise it by its name.
            shop.EntryContainer = content;
            // The layout is rebuilt first so the content's size is current before the position is
            // set to the top.
            LayoutRebuilder.ForceRebuildLayoutImmediate(content);
            sr.verticalNormalizedPosition = 1f;
        }

        // Borrows the sensitivity of another scroll view on the same canvas and scales it up.
        private static float Sensitivity(Transform view)
        {
            // With no other usable scroll view, the result is 1 × 6 = 6; with another one at 10,
            // it is 60.
            float frac = 1f;
            try
            {
                Canvas canvas = view.GetComponentInParent<Canvas>();
                if (canvas != null)
                {
                    foreach (ScrollRect other in canvas.GetComponentsInChildren<ScrollRect>(true))
                    {
                        // Skips the view itself and views at 0.1 or less; inactive objects are
                        // searched too, and the first match wins.
                        if (other == null || other.transform == view || other.scrollSensitivity <= 0.1f)
                        {
                            continue;
                        }

                        frac = other.scrollSensitivity;
                        break;
                    }
                }
            }
            catch
            {
            }

            return frac * 6f;
        }

        // A slim grab-bar at the right edge, only while the list is actually longer than its area.
        private static void Bar(RectTransform view, ScrollRect sr)
        {
            GameObject bar = new("WS_OrderBar");
            bar.layer = view.gameObject.layer;
            RectTransform rt = bar.AddComponent<RectTransform>();
            rt.SetParent(view, false);
            // Anchored to the right edge over the full height, 8 wide, 8 shorter than the view (4
            // at top and bottom) and inset 3 from the edge.
            rt.anchorMin = new Vector2(1f, 0f);
            rt.anchorMax = new Vector2(1f, 1f);
            rt.pivot = new Vector2(1f, 0.5f);
            rt.sizeDelta = new Vector2(8f, -8f);
            rt.anchoredPosition = new Vector2(-3f, 0f);
            bar.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.08f);

            // The Area fills the bar and holds the handle, whose size and place the Scrollbar sets
            // from the scroll position.
            GameObject area = new("Area");
            area.layer = bar.layer;
            RectTransform areaRt = area.AddComponent<RectTransform>();
            areaRt.SetParent(rt, false);
            areaRt.anchorMin = Vector2.zero;
            areaRt.anchorMax = Vector2.one;
            areaRt.sizeDelta = Vector2.zero;

            GameObject handle = new("Handle");
            handle.layer = bar.layer;
            RectTransform hr = handle.AddComponent<RectTransform>();
            hr.SetParent(areaRt, false);
            hr.sizeDelta = Vector2.zero;
            Image grip = handle.AddComponent<Image>();
            grip.color = new Color(0f, 0f, 0f, 0.35f);

            Scrollbar sb = bar.AddComponent<Scrollbar>();
            sb.handleRect = hr;
            sb.targetGraphic = grip;
            // BottomToTop matches the ScrollRect's vertical position, where 1 is the top.
            sb.direction = Scrollbar.Direction.BottomToTop;
            sr.verticalScrollbar = sb;
            // AutoHide hides the bar while the content fits inside the viewport.
            sr.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;
        }

        // Logs the order screen's layout once: screen and canvas, where the main parts sit on screen,
        // the chain up from the list and the tree under the container.
        private static void Dump(PhoneShopInterface shop)
        {
            StringBuilder sb = new();
            sb.Append($"Order screen: {Screen.width}x{Screen.height}, rows {shop.EntryContainer.childCount}\n");
            Canvas canvas = shop.EntryContainer.GetComponentInParent<Canvas>();
            if (canvas != null)
            {
                sb.Append($"Canvas '{canvas.name}' mode {canvas.renderMode} scale {canvas.scaleFactor:0.###}\n");
            }

            Corners(sb, "list", shop.EntryContainer);
            if (shop.Container != null)
            {
                Corners(sb, "container", shop.Container.GetComponent<RectTransform>());
            }

            if (shop.ConfirmButton != null)
            {
                Corners(sb, "confirm", shop.ConfirmButton.GetComponent<RectTransform>());
            }

            if (shop.OrderTotalLabel != null)
            {
                Corners(sb, "total", shop.OrderTotalLabel.rectTransform);
            }

            // The tree is printed from the Container when it exists, otherwise from the shop
            // object itself.
            Transform root = shop.Container != null ? shop.Container.transform : shop.transform;
            sb.Append("Up from the list:");
            // Walks up from the list, stopping at the root's parent so the chain ends at the root;
            // if the root isn't an ancestor, it runs to the scene's top.
            for (Transform t = shop.EntryContainer.transform; t != null && t != root.parent; t = t.parent)
            {
                sb.Append(" < ").Append(t.name);
            }

            sb.Append('\n');

            // The tree is printed at most 7 levels below the root.
            Node(sb, root, 0, 7, shop.EntryContainer.transform);
            Kit.Log?.Msg(sb.ToString());
        }

        private static void Corners(StringBuilder sb, string what, RectTransform rt)
        {
            if (rt == null)
            {
                return;
            }

            // GetWorldCorners fills four corners: index 0 is bottom-left and index 2 is top-right.
            Il2CppStructArray<Vector3> corners = new(4);
            rt.GetWorldCorners(corners);
            // For an overlay canvas, the camera is null, and WorldToScreenPoint then takes world
            // positions as screen positions.
            Camera cam = rt.GetComponentInParent<Canvas>()?.worldCamera;
            Vector2 a = RectTransformUtility.WorldToScreenPoint(cam, corners[0]);
            Vector2 c = RectTransformUtility.WorldToScreenPoint(cam, corners[2]);
            sb.Append($"  {what}: screen ({a.x:0},{a.y:0})-({c.x:0},{c.y:0}) rect {rt.rect.width:0}x{rt.rect.height:0}\n");
        }

        private static void Node(StringBuilder sb, Transform t, int depth, int max, Transform list)
        {
            sb.Append(new string(' ', depth * 2)).Append(t.name);
            if (!t.gameObject.activeSelf)
            {
                sb.Append(" (off)");
            }

            RectTransform rt = t.GetComponent<RectTransform>();
            if (rt != null)
            {
                sb.Append($" {rt.rect.width:0}x{rt.rect.height:0} a({rt.anchorMin.x:0.##},{rt.anchorMin.y:0.##})-({rt.anchorMax.x:0.##},{rt.anchorMax.y:0.##}) p({rt.pivot.x:0.##},{rt.pivot.y:0.##}) at({rt.anchoredPosition.x:0},{rt.anchoredPosition.y:0}) sd({rt.sizeDelta.x:0},{rt.sizeDelta.y:0})");
            }

            List<string> extra = new();
            foreach (Component c in t.GetComponents<Component>())
            {
                if (c == null)
                {
                    continue;
                }

                string type = c.GetIl2CppType().Name;
                // Every UI object carries these components, so listing them adds nothing.
                if (type == "RectTransform" || type == "Transform" || type == "CanvasRenderer")
                {
                    continue;
                }

                // TryCast yields null for other types, so only the matching block below appends
                // its details to the name.
                HorizontalOrVerticalLayoutGroup g = c.TryCast<HorizontalOrVerticalLayoutGroup>();
                if (g != null)
                {
                    type += $"(sp {g.spacing:0} pad {g.padding.top}/{g.padding.bottom} ctrlH {g.childControlHeight} expH {g.childForceExpandHeight})";
                }

                ContentSizeFitter f = c.TryCast<ContentSizeFitter>();
                if (f != null)
                {
                    type += $"(v {f.verticalFit})";
                }

                LayoutElement e = c.TryCast<LayoutElement>();
                if (e != null)
                {
                    type += $"(min {e.minHeight:0} pref {e.preferredHeight:0} flex {e.flexibleHeight:0} ignore {e.ignoreLayout})";
                }

                ScrollRect s = c.TryCast<ScrollRect>();
                if (s != null)
                {
                    type += $"(v {s.vertical} content {(s.content != null ? s.content.name : "-")} viewport {(s.viewport != null ? s.viewport.name : "-")} sens {s.scrollSensitivity:0})";
                }

                extra.Add(type);
            }

            if (extra.Count > 0)
            {
                sb.Append(" [").Append(string.Join(", ", extra)).Append(']');
            }

            sb.Append('\n');
            // Past the depth limit, a node prints its own line but none of its children.
            if (depth >= max)
            {
                return;
            }

            int n = t.childCount;
            for (int i = 0; i < n; i++)
            {
                // Under the list only the first row is printed; a list of 12 rows shows one and
                // then "... 11 more rows".
                if (t == list && i >= 1)
                {
                    sb.Append(new string(' ', (depth + 1) * 2)).Append($"... {n - 1} more rows\n");
                    return;
                }

                Node(sb, t.GetChild(i), depth + 1, max, list);
            }
        }
    }
}
