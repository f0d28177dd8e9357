/*
 * Gives the phone's order screen a scrolling list when its rows overflow. A Harmony postfix on the
 * screen's Open starts a coroutine that waits one frame, logs the screen's layout tree once in a
 * dev session, and then measures the rows. If they are too tall for the container, Wrap moves them
 * into a new content object and turns the old container into a masked, scrollable viewport with a
 * thin scrollbar. It also points the screen's EntryContainer at that content. Later openings then
 * find the content by its name and only rebuild the layout and scroll back to the top.
 */
using System.Collections;
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using Il2CppScheduleOne.UI.Phone;
using DP_DmtLab.ZenroLix;
using UnityEngine;
using UnityEngine.UI;

namespace DP_DmtLab.DordeTia
{
    // Makes the phone's order list scroll once its rows no longer fit the space the
    // screen gives them.
    internal static class LabOrderList
    {
        /// <summary>
        /// Name given to the content object; Fit checks for it to tell a list it has already
        /// wrapped from the game's own container.
        /// </summary>
        private const string RowsName = "WS_OrderRows";
        /// <summary>
        /// Static, so the layout dump happens at most once per session, not on every opening.
        /// </summary>
        private static bool _dumped;

        /// <summary>
        /// Hooks the screen's Open method. Any failure, including Open not being found, is logged
        /// as a warning instead of being thrown.
        /// </summary>
        public static void Patch(Harmony h)
        {
            try
            {
                h.Patch(AccessTools.Method(typeof(PhoneShopInterface), "Open"),
                    postfix: new HarmonyMethod(typeof(LabOrderList), nameof(OpenPostfix)));
            }
            catch (System.Exception e)
            {
                ZenroLix.Kit.Log?.Warning("Order list: couldn't hook the order screen (" + e.Message + ").");
            }
        }

        /// <summary>
        /// Runs after each Open. Errors are swallowed so the game's own open path is never
        /// interrupted.
        /// </summary>
        private static void OpenPostfix(PhoneShopInterface __instance)
        {
            // Open fills the rows as it opens, so wait a frame for the build to finish.
            try { if (__instance != null) Schedule2.Co.Start(Later(__instance)); }
            catch { }
        }

        private static void Fit(PhoneShopInterface shop)
        {
            RectTransform list = shop.EntryContainer;
            // After Wrap, EntryContainer is the content object, so matching this name means the
            // scroll view already exists.
            if (list.name == RowsName)
            {
                // Built by us already: rebuild the layout and go back to the top.
                LayoutRebuilder.ForceRebuildLayoutImmediate(list);
                // The content's parent is the old container, which now carries the ScrollRect.
                Transform view = list.parent;
                ScrollRect sr = view != null ? view.GetComponent<ScrollRect>() : null;
                // StopMovement drops any inertia left from the last opening. Position 1 is the top
                // of the list.
                if (sr != null) { sr.StopMovement(); sr.verticalNormalizedPosition = 1f; }
                if (ElleFen.FortifyApi.DevKeys)
                    ZenroLix.Kit.Log?.Msg("Order list: " + list.childCount + " rows, " + list.rect.height.ToString("0")
                        + " tall in " + ((view as RectTransform)?.rect.height ?? 0).ToString("0") + ", scroll sensitivity " + (sr?.scrollSensitivity ?? 0).ToString("0.#") + ".");
                return;
            }
            VerticalLayoutGroup style = list.GetComponent<VerticalLayoutGroup>();
            // Skips containers without a vertical layout group to copy, and containers that
            // already scroll.
            if (style == null || list.GetComponent<ScrollRect>() != null) return;

            // Adds up the height the rows need, counting only active rows with a RectTransform.
            // For example, padding 5+5 and three rows of 40 with spacing 2 gives 10+120+4 = 134.
            float wanted = style.padding.top + style.padding.bottom;
            int rows = 0;
            for (int i = 0; i < list.childCount; i++)
            {
                Transform child = list.GetChild(i);
                if (!child.gameObject.activeSelf) continue;
                RectTransform row = child.GetComponent<RectTransform>();
                if (row == null) continue;
                wanted += row.rect.height;
                rows++;
            }
            // Spacing only falls between rows, hence rows-1. Max keeps zero rows from subtracting
            // one gap.
            wanted += style.spacing * System.Math.Max(0, rows - 1);
            // The 1-unit slack absorbs rounding. In the example, a 130-tall list gives 134 > 131,
            // so the list is wrapped.
            if (wanted <= list.rect.height + 1f) return;
            Wrap(shop, list, style);
            ZenroLix.Kit.Log?.Msg("Order list: " + rows + " rows, so the list scrolls.");
        }

        // Moves the rows into a new content object and turns the old container into the
        // scroll view's viewport.
        private static void Wrap(PhoneShopInterface shop, RectTransform view, VerticalLayoutGroup old)
        {
            // The new object takes the container's layer so the same UI camera and raycasts still
            // see it.
            GameObject content = new GameObject(RowsName) { layer = view.gameObject.layer };
            RectTransform contentRt = content.AddComponent<RectTransform>();
            contentRt.SetParent(view, false);
            // Anchored to the top edge and stretched across the width, with a top pivot, so growth
            // from the fitter extends downward from the top.
            contentRt.anchorMin = new Vector2(0f, 1f);
            contentRt.anchorMax = new Vector2(1f, 1f);
            contentRt.pivot = new Vector2(0.5f, 1f);
            contentRt.anchoredPosition = Vector2.zero;
            // Width follows the view; the height starts at the view's and is then set by the fitter.
            contentRt.sizeDelta = new Vector2(0f, view.rect.height);

            VerticalLayoutGroup vlg = content.AddComponent<VerticalLayoutGroup>();
            // A new RectOffset copies the padding values instead of sharing the old group's
            // object.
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

            // the content grows to the rows' preferred height
            ContentSizeFitter csf = content.AddComponent<ContentSizeFitter>();
            csf.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
            csf.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            // The old group is disabled so it stops laying out the container's children, which are
            // now the content object and, later, the scrollbar.
            old.enabled = false;

            // Children are collected first because reparenting them while indexing would shift the
            // indices mid-loop. The content object itself, parented above, is left out.
            List<Transform> kept = new List<Transform>();
            for (int i = 0; i < view.childCount; i++)
            {
                Transform child = view.GetChild(i);
                if (child != contentRt.transform) kept.Add(child);
            }
            foreach (Transform child in kept) child.SetParent(contentRt, false);

            // The viewport clips the rows so those outside it are not drawn over the rest of the screen.
            view.gameObject.AddComponent<RectMask2D>();
            // The ScrollRect is added before Sensitivity runs, which is why Sensitivity has to
            // skip this view's own ScrollRect.
            ScrollRect sr = view.gameObject.AddComponent<ScrollRect>();
            sr.content = contentRt;
            sr.viewport = view;
            sr.horizontal = false;
            sr.vertical = true;
            sr.movementType = ScrollRect.MovementType.Clamped;
            sr.inertia = true;
            sr.decelerationRate = 0.135f;
            sr.scrollSensitivity = Sensitivity(view);
            Bar(view, sr);

            // Rows added through EntryContainer from here on land inside the scrolled content.
            shop.EntryContainer = contentRt;
            // Forces the layout and fitter to size the content now, so the scroll position set
            // next applies to its real height.
            LayoutRebuilder.ForceRebuildLayoutImmediate(contentRt);
            sr.verticalNormalizedPosition = 1f;
        }

        /// <summary>
        /// Returns the sensitivity of the first other ScrollRect on the canvas that is above 0.1,
        /// times 6. For example, a found value of 10 gives 60, and with none found (or on an error)
        /// the result is 1 × 6 = 6.
        /// </summary>
        private static float Sensitivity(Transform view)
        {
            // Borrows the sensitivity of another scroll list on the same canvas, scaled up.
            float s = 1f;
            try
            {
                Canvas canvas = view.GetComponentInParent<Canvas>();
                if (canvas != null)
                    foreach (ScrollRect found in canvas.GetComponentsInChildren<ScrollRect>(true))
                    {
                        // Skips this view's new ScrollRect and any sensitivity that is not above
                        // 0.1. The negated test also skips a NaN value.
                        if (found == null || found.transform == view || !(found.scrollSensitivity > 0.1f)) continue;
                        s = found.scrollSensitivity;
                        break;
                    }
            }
            catch { }
            return s * 6f;
        }

        /// <summary>
        /// Builds a vertical scrollbar as a child of the viewport, so it stays out of the scrolling
        /// content.
        /// </summary>
        private static void Bar(RectTransform view, ScrollRect sr)
        {
            GameObject bar = new GameObject("WS_OrderBar");
            bar.layer = view.gameObject.layer;
            RectTransform barRt = bar.AddComponent<RectTransform>();
            barRt.SetParent(view, false);
            // Stretched along the right edge, 8 wide and 8 shorter than the view (4 off each end
            // because of the middle pivot), and inset 3 from the right.
            barRt.anchorMin = new Vector2(1f, 0f);
            barRt.anchorMax = new Vector2(1f, 1f);
            barRt.pivot = new Vector2(1f, 0.5f);
            barRt.sizeDelta = new Vector2(8f, -8f);
            barRt.anchoredPosition = new Vector2(-3f, 0f);
            bar.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.08f);

            // Area fills the bar and serves as the track. The handle's size and anchors are left
            // for the Scrollbar to drive.
            GameObject area = new GameObject("Area") { layer = bar.layer };
            RectTransform areaRt = area.AddComponent<RectTransform>();
            areaRt.SetParent(barRt, false);
            areaRt.anchorMin = Vector2.zero;
            areaRt.anchorMax = Vector2.one;
            areaRt.sizeDelta = Vector2.zero;

            GameObject handle = new GameObject("Handle") { layer = bar.layer };
            RectTransform handleRt = handle.AddComponent<RectTransform>();
            handleRt.SetParent(areaRt, false);
            handleRt.sizeDelta = Vector2.zero;
            Image handleImg = handle.AddComponent<Image>();
            handleImg.color = new Color(0f, 0f, 0f, 0.35f);

            Scrollbar sb = bar.AddComponent<Scrollbar>();
            sb.handleRect = handleRt;
            sb.targetGraphic = handleImg;
            // BottomToTop matches the ScrollRect, where value 1 is the top. AutoHide hides the bar
            // while the content fits.
            sb.direction = Scrollbar.Direction.BottomToTop;
            sr.verticalScrollbar = sb;
            sr.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;
        }

        // Writes the order screen's geometry and layout tree to the log, only in a dev session.
        private static void Dump(PhoneShopInterface shop)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append($"Order screen: {Screen.width}x{Screen.height}, rows {shop.EntryContainer.childCount}\n");

            UnityEngine.Canvas canvas = shop.EntryContainer.GetComponentInParent<UnityEngine.Canvas>();
            if (canvas != null) sb.Append($"Canvas '{canvas.name}' mode {canvas.renderMode} scale {canvas.scaleFactor:0.###}\n");

            Corners(sb, "list", shop.EntryContainer);
            if (shop.Container != null) Corners(sb, "container", shop.Container.GetComponent<RectTransform>());
            if (shop.ConfirmButton != null) Corners(sb, "confirm", shop.ConfirmButton.GetComponent<RectTransform>());
            if (shop.OrderTotalLabel != null) Corners(sb, "total", shop.OrderTotalLabel.rectTransform);

            // The tree is walked from the screen's Container when present, otherwise from the
            // screen itself.
            Transform root = shop.Container != null ? shop.Container.transform : shop.transform;
            sb.Append("Up from the list:");
            // Lists names from the list upward, including root itself, since the loop stops at
            // root's parent.
            for (Transform t = shop.EntryContainer.transform; t != null && t != root.parent; t = t.parent) sb.Append(" < ").Append(t.name);
            sb.Append('\n');
            // Recurses at most 7 levels below root, and shows only the first row under the list.
            Node(sb, root, 0, 7, shop.EntryContainer.transform);
            ZenroLix.Kit.Log?.Msg(sb.ToString());
        }

        private static void Corners(StringBuilder sb, string what, RectTransform rt)
        {
            if (rt == null) return;
            // GetWorldCorners fills four corners in the order bottom-left, top-left, top-right,
            // bottom-right, so indices 0 and 2 are opposite corners.
            Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Vector3> c = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Vector3>(4);
            rt.GetWorldCorners(c);
            // A null worldCamera, as on an overlay canvas, makes WorldToScreenPoint use the world
            // position directly.
            UnityEngine.Camera cam = rt.GetComponentInParent<UnityEngine.Canvas>()?.worldCamera;
            Vector2 a = UnityEngine.RectTransformUtility.WorldToScreenPoint(cam, c[0]);
            Vector2 b = UnityEngine.RectTransformUtility.WorldToScreenPoint(cam, c[2]);
            sb.Append($"  {what}: screen ({a.x:0},{a.y:0})-({b.x:0},{b.y:0}) rect {rt.rect.width:0}x{rt.rect.height:0}\n");
        }

        private static void Node(StringBuilder sb, Transform t, int depth, int max, Transform list)
        {
            sb.Append(new string(' ', depth * 2)).Append(t.name);
            if (!t.gameObject.activeSelf) sb.Append(" (off)");
            RectTransform rt = t.GetComponent<RectTransform>();
            if (rt != null)
                sb.Append($" {rt.rect.width:0}x{rt.rect.height:0} a({rt.anchorMin.x:0.##},{rt.anchorMin.y:0.##})-({rt.anchorMax.x:0.##},{rt.anchorMax.y:0.##}) p({rt.pivot.x:0.##},{rt.pivot.y:0.##}) at({rt.anchoredPosition.x:0},{rt.anchoredPosition.y:0}) sd({rt.sizeDelta.x:0},{rt.sizeDelta.y:0})");

            // The components on this level, with the layout values of those that shape it.
            List<string> role = new List<string>();
            // Type names come from GetIl2CppType, and TryCast checks each component against each
            // layout type. This works through the Il2Cpp interop layer, where plain C# type tests
            // do not see the game's types.
            foreach (Component c in t.GetComponents<Component>())
            {
                if (c == null) continue;
                string n = c.GetIl2CppType().Name;
                if (n == "RectTransform" || n == "Transform" || n == "CanvasRenderer") continue;
                HorizontalOrVerticalLayoutGroup layout = c.TryCast<HorizontalOrVerticalLayoutGroup>();
                if (layout != null) n += $"(sp {layout.spacing:0} pad {layout.padding.top}/{layout.padding.bottom} ctrlH {layout.childControlHeight} expH {layout.childForceExpandHeight})";
                ContentSizeFitter fitter = c.TryCast<ContentSizeFitter>();
                if (fitter != null) n += $"(v {fitter.verticalFit})";
                LayoutElement le = c.TryCast<LayoutElement>();
                if (le != null) n += $"(min {le.minHeight:0} pref {le.preferredHeight:0} flex {le.flexibleHeight:0} ignore {le.ignoreLayout})";
                ScrollRect sr2 = c.TryCast<ScrollRect>();
                if (sr2 != null) n += $"(v {sr2.vertical} content {(sr2.content != null ? sr2.content.name : "-")} viewport {(sr2.viewport != null ? sr2.viewport.name : "-")} sens {sr2.scrollSensitivity:0})";
                role.Add(n);
            }
            if (role.Count > 0) sb.Append(" [").Append(string.Join(", ", role)).Append(']');
            sb.Append('\n');
            // Children are not written once depth reaches max.
            if (depth >= max) return;
            int n2 = t.childCount;
            for (int i = 0; i < n2; i++)
            {
                // Under the list only the first row is expanded. The rest are summarised as a
                // count, so a two-row list prints one row and "... 1 more rows".
                if (t == list && i >= 1) { sb.Append(new string(' ', (depth + 1) * 2)).Append("... ").Append(n2 - 1).Append(" more rows\n"); break; }
                Node(sb, t.GetChild(i), depth + 1, max, list);
            }
        }

        private static IEnumerator Later(PhoneShopInterface shop)
        {
            // Waiting one frame lets Open finish building rows before they are measured.
            yield return null;
            try
            {
                // The screen may have been destroyed during the wait, which the Unity null check
                // catches.
                if (shop != null && shop.EntryContainer != null)
                {
                    if (ElleFen.FortifyApi.DevKeys && !_dumped) { _dumped = true; Dump(shop); }
                    Fit(shop);
                }
            }
            catch (System.Exception e) { ZenroLix.Kit.Log?.Warning("Order list: " + e.Message); }
        }
    }

}
