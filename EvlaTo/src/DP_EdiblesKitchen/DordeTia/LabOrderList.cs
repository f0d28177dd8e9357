using System;
using System.Text;
using System.Collections;
using System.Collections.Generic;
using MelonLoader;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.UI.Phone;
using DP_EdiblesKitchen.ZenroLix;
using DP_EdiblesKitchen.ElleFen;

namespace DP_EdiblesKitchen.DordeTia
{
    /// <summary>
    /// The phone's order screen. Once the screen has laid out its rows, they are measured:
    /// when they are taller than the list, they move into a group that scrolls inside the
    /// list, with a slim scroll bar along its right hand edge.
    ///
    /// With dev keys on, the screen's pieces and their corners are written to the log once.
    /// </summary>
    internal static class LabOrderList
    {
        /// <summary>The group the rows go into when there are more of them than fit.</summary>
        private const string RowsName = "WS_OrderRows";

        /// <summary>
        /// Static, so the dump happens once per run of the game, not once per screen.
        /// </summary>
        private static bool _dumped;

        public static void Patch(Harmony h)
        {
            try
            {
                var open = AccessTools.Method(typeof(PhoneShopInterface), nameof(PhoneShopInterface.Open));
                h.Patch(open, postfix: new HarmonyMethod(typeof(LabOrderList), nameof(OpenPostfix)));
            }
            catch (Exception e)
            {
                Kit.Log?.Warning($"Order list: couldn't hook the order screen ({e.Message}).");
            }
        }

        /// <summary>Run after the screen has built and laid out its rows.</summary>
        private static void OpenPostfix(PhoneShopInterface __instance)
        {
            // Errors are swallowed so the hook can never break the screen's own Open.
            try { if (__instance != null) Schedule2.Co.Start(Later(__instance)); } catch { }
        }

        /// <summary>Makes the list scroll when its rows don't fit in it.</summary>
        private static void Fit(PhoneShopInterface shop)
        {
            var list = shop.EntryContainer;

            // Rows already wrapped: rebuild them and go back to the top.
            if (list.name == RowsName)
            {
                LayoutRebuilder.ForceRebuildLayoutImmediate(list);
                var vp = list.parent;
                var sr = vp != null ? vp.GetComponent<ScrollRect>() : null;
                if (sr != null) { sr.StopMovement(); sr.verticalNormalizedPosition = 1f; }
                if (FortifyApi.DevKeys)
                    Kit.Log?.Msg(
                        $"Order list: {list.childCount} rows, {list.rect.height:0} tall in " +
                        $"{((vp is RectTransform vr) ? vr.rect.height : 0):0}, scroll sensitivity {sr?.scrollSensitivity ?? 0:0.#}.");
                return;
            }

            var layout = list.GetComponent<VerticalLayoutGroup>();
            // A list that already has a ScrollRect is left as it is.
            if (layout == null || list.GetComponent<ScrollRect>() != null) return;

            float need = layout.padding.top + layout.padding.bottom;
            int count = 0;
            for (int i = 0; i < list.childCount; i++)
            {
                var ch = list.GetChild(i);
                // Inactive rows take no space in a layout group, so they are not counted.
                if (!ch.gameObject.activeSelf) continue;
                var rct = ch.GetComponent<RectTransform>();
                if (rct == null) continue;
                need += rct.rect.height;
                count++;
            }
            // There are count - 1 gaps. For example, padding 10 + 10, three rows of 40 and spacing
            // 5 give 20 + 120 + 10 = 150. With no rows there are no gaps.
            need += layout.spacing * Math.Max(0, count - 1);

            // The rows fit → leave the list as it is.
            if (need <= list.rect.height + 1f) return;

            Wrap(shop, list, layout);
            Kit.Log?.Msg($"Order list: {count} rows, so the list scrolls.");
        }

        /// <summary>
        /// Moves the rows into a group that is taller than the list, and puts a scroll on
        /// the list. The rows keep the layout they had, which is what they were sized for.
        /// </summary>
        private static void Wrap(PhoneShopInterface shop, RectTransform view, VerticalLayoutGroup old)
        {
            var go = new GameObject(RowsName) { layer = view.gameObject.layer };
            var content = go.AddComponent<RectTransform>();
            content.SetParent(view, false);
            content.anchorMin = new Vector2(0f, 1f);
            content.anchorMax = new Vector2(1f, 1f);
            content.pivot = new Vector2(0.5f, 1f);
            content.anchoredPosition = Vector2.zero;
            // This is only the starting height; the ContentSizeFitter then sets it to the rows'
            // preferred height.
            content.sizeDelta = new Vector2(0f, view.rect.height);

            var layout = go.AddComponent<VerticalLayoutGroup>();
            // A new RectOffset, so the group does not share the disabled layout's padding object.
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

            var csf = go.AddComponent<ContentSizeFitter>();
            csf.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
            csf.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            // The old layout would otherwise keep placing and sizing the list's children, which
            // now include the group, and fight the scroll over the group's rect.
            old.enabled = false;

            // Every child of the list, except the new group itself, moves into the group.
            var moved = new List<Transform>();
            for (int i = 0; i < view.childCount; i++)
            {
                var ch = view.GetChild(i);
                if (ch != content.transform) moved.Add(ch);
            }
            foreach (var ch in moved) ch.SetParent(content, false);

            var sr = view.gameObject.AddComponent<ScrollRect>();
            // The viewport clips the rows, so those scrolled outside it aren't drawn over the screen.
            view.gameObject.AddComponent<RectMask2D>();
            sr.content = content;
            sr.viewport = view;
            sr.horizontal = false;
            sr.vertical = true;
            sr.movementType = ScrollRect.MovementType.Clamped;
            sr.inertia = true;
            sr.decelerationRate = 0.135f;
            sr.scrollSensitivity = Sensitivity(view);

            Bar(view, sr);

            // Rows added later go into the group, and the next Fit recognises it by its name.
            shop.EntryContainer = content;
            LayoutRebuilder.ForceRebuildLayoutImmediate(content);
            // Set after the rebuild so that 1 (the top) is measured against the group's final
            // height.
            sr.verticalNormalizedPosition = 1f;
        }

        /// <summary>
        /// How far a scroll wheel detent moves: six times the sensitivity of the first other
        /// scroll view on the same canvas that has one, or six when there is none.
        /// </summary>
        private static float Sensitivity(Transform view)
        {
            float best = 1f;
            try
            {
                var canvas = view.GetComponentInParent<Canvas>();
                if (canvas != null)
                    foreach (var other in canvas.GetComponentsInChildren<ScrollRect>(true))
                    {
                        if (other == null || other.transform == view) continue;
                        // Views with a sensitivity of 0.1 or less are passed over. For example, a
                        // first other view at 1 gives 6, and no usable view or an exception also
                        // gives 1 × 6 = 6.
                        if (other.scrollSensitivity <= 0.1f) continue;
                        best = other.scrollSensitivity;
                        break;
                    }
            }
            catch { }
            return best * 6f;
        }

        /// <summary>
        /// The slim scroll bar, stretched along the right hand edge of the list.
        /// Its handle shows how the list is scrolled.
        /// </summary>
        private static void Bar(RectTransform view, ScrollRect sr)
        {
            var bar = new GameObject("WS_OrderBar");
            bar.layer = view.gameObject.layer;
            var barRT = bar.AddComponent<RectTransform>();
            barRT.SetParent(view, false);
            barRT.anchorMin = new Vector2(1f, 0f);
            barRT.anchorMax = new Vector2(1f, 1f);
            barRT.pivot = new Vector2(1f, 0.5f);
            // With the height stretched, -8 makes the bar 4 short at the top and at the bottom,
            // and 8 wide.
            barRT.sizeDelta = new Vector2(8f, -8f);
            // Moves the bar 3 in from the list's right edge.
            barRT.anchoredPosition = new Vector2(-3f, 0f);
            var barImg = bar.AddComponent<Image>();
            barImg.color = new Color(0f, 0f, 0f, 0.08f);

            // The handle sits in an area that fills the whole bar.
            var slide = new GameObject("Area") { layer = bar.layer };
            var slideRT = slide.AddComponent<RectTransform>();
            slideRT.SetParent(barRT, false);
            slideRT.anchorMin = Vector2.zero; slideRT.anchorMax = Vector2.one; slideRT.sizeDelta = Vector2.zero;

            var handle = new GameObject("Handle") { layer = bar.layer };
            var handleRT = handle.AddComponent<RectTransform>();
            handleRT.SetParent(slideRT, false);
            // The Scrollbar sets the handle's anchors from its value and size.
            handleRT.sizeDelta = Vector2.zero;
            var handleImg = handle.AddComponent<Image>();
            handleImg.color = new Color(0f, 0f, 0f, 0.35f);

            var scrollbar = bar.AddComponent<Scrollbar>();
            scrollbar.handleRect = handleRT;
            scrollbar.targetGraphic = handleImg;
            // BottomToTop makes value 1 the top, matching verticalNormalizedPosition 1.
            scrollbar.direction = Scrollbar.Direction.BottomToTop;

            sr.verticalScrollbar = scrollbar;
            // The bar hides while the rows fit.
            sr.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;
        }

        /// <summary>The screen and everything in it, each piece's corners.</summary>
        private static void Dump(PhoneShopInterface shop)
        {
            var sb = new StringBuilder();
            sb.Append($"Order screen: {Screen.width}x{Screen.height}, rows {shop.EntryContainer.childCount}\n");

            var canvas = shop.EntryContainer.GetComponentInParent<Canvas>();
            if (canvas != null)
                sb.Append($"Canvas '{canvas.name}' mode {canvas.renderMode} scale {canvas.scaleFactor:0.###}\n");

            Corners(sb, "list", shop.EntryContainer);
            if (shop.Container != null) Corners(sb, "container", shop.Container.GetComponent<RectTransform>());
            if (shop.ConfirmButton != null) Corners(sb, "confirm", shop.ConfirmButton.GetComponent<RectTransform>());
            if (shop.OrderTotalLabel != null) Corners(sb, "total", shop.OrderTotalLabel.rectTransform);

            // the way up from the list's contents
            var root = shop.Container != null ? shop.Container.transform : shop.transform;
            sb.Append("Up from the list:");
            // Stops at root's parent so root itself is listed. If root has no parent, it runs to
            // the top of the scene.
            for (var t = shop.EntryContainer.transform; t != null && t != root.parent; t = t.parent)
                sb.Append(" < ").Append(t.name);
            sb.Append('\n');

            Node(sb, root, 0, 7, shop.EntryContainer.transform);
            Kit.Log?.Msg(sb.ToString());
        }

        /// <summary>On screen corners of a piece, through its canvas's camera.</summary>
        private static void Corners(StringBuilder sb, string what, RectTransform rt)
        {
            if (rt == null) return;
            var c = new Il2CppStructArray<Vector3>(4);
            rt.GetWorldCorners(c);
            // With no camera (an overlay canvas), WorldToScreenPoint takes world points as screen
            // points.
            var cam = rt.GetComponentInParent<Canvas>()?.worldCamera;
            // Corners come bottom-left, top-left, top-right, bottom-right, so 0 and 2 are
            // opposite.
            var bl = RectTransformUtility.WorldToScreenPoint(cam, c[0]);
            var tr = RectTransformUtility.WorldToScreenPoint(cam, c[2]);
            sb.Append($"  {what}: screen ({bl.x:0},{bl.y:0})-({tr.x:0},{tr.y:0}) rect {rt.rect.width:0}x{rt.rect.height:0}\n");
        }

        /// <summary>One piece and everything built into it, for as deep as it is kept.</summary>
        private static void Node(StringBuilder sb, Transform t, int depth, int max, Transform list)
        {
            sb.Append(new string(' ', depth * 2)).Append(t.name);
            if (!t.gameObject.activeSelf) sb.Append(" (off)");

            var rt = t.GetComponent<RectTransform>();
            if (rt != null)
                sb.Append($" {rt.rect.width:0}x{rt.rect.height:0} a({rt.anchorMin.x:0.##},{rt.anchorMin.y:0.##})-({rt.anchorMax.x:0.##},{rt.anchorMax.y:0.##}) p({rt.pivot.x:0.##},{rt.pivot.y:0.##}) at({rt.anchoredPosition.x:0},{rt.anchoredPosition.y:0}) sd({rt.sizeDelta.x:0},{rt.sizeDelta.y:0})");

            var tags = new List<string>();
            foreach (var comp in t.GetComponents<Component>())
            {
                if (comp == null) continue;
                // The Il2Cpp type gives the component's real name and not that of its wrapper.
                string type = comp.GetIl2CppType().Name;
                if (type == "RectTransform" || type == "Transform" || type == "CanvasRenderer") continue;

                // TryCast returns null when the component is not of that type.
                var hov = comp.TryCast<HorizontalOrVerticalLayoutGroup>();
                if (hov != null) type += $"(sp {hov.spacing:0} pad {hov.padding.top}/{hov.padding.bottom} ctrlH {hov.childControlHeight} expH {hov.childForceExpandHeight})";
                var csf = comp.TryCast<ContentSizeFitter>();
                if (csf != null) type += $"(v {csf.verticalFit})";
                var le = comp.TryCast<LayoutElement>();
                if (le != null) type += $"(min {le.minHeight:0} pref {le.preferredHeight:0} flex {le.flexibleHeight:0} ignore {le.ignoreLayout})";
                var sr = comp.TryCast<ScrollRect>();
                if (sr != null) type += $"(v {sr.vertical} content {(sr.content != null ? sr.content.name : "-")} viewport {(sr.viewport != null ? sr.viewport.name : "-")} sens {sr.scrollSensitivity:0})";

                tags.Add(type);
            }
            if (tags.Count > 0) sb.Append(" [").Append(string.Join(", ", tags)).Append(']');
            sb.Append('\n');

            // Pieces deeper than max are named but their children are not written.
            if (depth >= max) return;
            int n = t.childCount;
            for (int i = 0; i < n; i++)
            {
                // Of the list's rows only the first is written out; the rest are counted.
                if (t == list && i >= 1)
                {
                    sb.Append(new string(' ', (depth + 1) * 2)).Append($"... {n - 1} more rows\n");
                    break;
                }
                Node(sb, t.GetChild(i), depth + 1, max, list);
            }
        }

        private static IEnumerator Later(PhoneShopInterface shop)
        {
            // Wait one frame so the screen has laid out its rows before they are measured.
            yield return null;
            try
            {
                // The screen may have been destroyed during the wait; this uses Unity's null
                // check.
                if (shop == null || shop.EntryContainer == null) yield break;
                // Set before Dump so a dump that throws is not tried again.
                if (FortifyApi.DevKeys && !_dumped) { _dumped = true; Dump(shop); }
                Fit(shop);
            }
            catch (Exception e) { Kit.Log?.Warning($"Order list: {e.Message}"); }
        }
    }
}
