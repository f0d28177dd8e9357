/*
 * Hooks the phone shop's Open method and, one frame later, checks whether the order list's visible
 * rows fit in their container. If they overflow, Wrap moves the rows into a new content object
 * that copies the game's vertical layout. It then adds a ScrollRect, a RectMask2D and a built
 * scrollbar to the old container, and points the shop's EntryContainer at the new content. Later
 * opens see the content's marker name and only rebuild its layout and scroll back to the top. With
 * DevKeys on, the first open also logs a one-time dump of the screen's hierarchy and rectangles.
 */
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelonLoader;
using DP_AngelDustLab.ElleFen;
using DP_AngelDustLab.ZenroLix;
using Schedule2;
using Il2CppScheduleOne.UI.Phone;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace DP_AngelDustLab.DordeTia
{
    // The order screen's rows can be cut off at the bottom; the list has no scrolling.
    // When the rows do not fit, the list is turned into a mouse scrolling list with a
    // plain scrollbar on the right. When they fit, nothing changes.
    internal static class LabOrderList
    {
        /// <summary>
        /// Name given to the created content object; Fit compares EntryContainer's name against it
        /// to tell an already wrapped list from the game's own container.
        /// </summary>
        private const string RowsName = "WS_OrderRows";
        /// <summary>
        /// Static, so the dump happens at most once per run no matter how many shop instances open.
        /// </summary>
        private static bool _dumped;

        public static void Patch(Harmony h)
        {
            try
            {
                // If Open cannot be found or patched, only a warning is logged and the order
                // screen keeps the game's own layout.
                h.Patch(
                    AccessTools.Method(typeof(PhoneShopInterface), "Open"),
                    postfix: new HarmonyMethod(typeof(LabOrderList), nameof(OpenPostfix)));
            }
            catch (System.Exception ex) { Kit.Log?.Warning($"Order list: couldn't hook the order screen ({ex.Message})."); }
        }

        private static void OpenPostfix(PhoneShopInterface __instance)
        {
            // The real work runs in a coroutine, and any exception here is swallowed so it never
            // reaches the game's Open.
            try { if (__instance != null) Schedule2.Co.Start(Later(__instance)); }
            catch { }
        }

        private static void Fit(PhoneShopInterface shop)
        {
            // Before a wrap this is the game's container; after one it is the created content,
            // which is why the name check below comes first.
            var view = shop.EntryContainer;

            // A later pass: the list has already been wrapped.
            if (view.name == RowsName)
            {
                // Rows may have changed since the last open, so the content's preferred height is
                // recomputed; StopMovement drops leftover inertia and a normalized position of 1
                // shows the top.
                LayoutRebuilder.ForceRebuildLayoutImmediate(view);
                var t = view.parent;
                var sr = t != null ? t.GetComponent<ScrollRect>() : null;
                if (sr != null) { sr.StopMovement(); sr.verticalNormalizedPosition = 1f; }
                if (FortifyApi.DevKeys) Kit.Log?.Msg($"Order list: {view.childCount} rows, {view.rect.height:0} tall in {(t is RectTransform tr ? tr.rect.height : 0):0}, scroll sensitivity {sr?.scrollSensitivity ?? 0f:0.#}.");
                return;
            }

            // Find the existing layout the game put the rows in.
            var lay = view.GetComponent<VerticalLayoutGroup>();
            // Without a layout group there are no settings to copy, and an existing ScrollRect
            // means the list already scrolls.
            if (lay == null || view.GetComponent<ScrollRect>() != null) return;

            // Example: padding 10 and 10, three active rows 50 tall, spacing 5 gives 20 + 150 + 10
            // = 180; in a 170-tall view, 180 > 171, so the list is wrapped.
            float need = lay.padding.top + lay.padding.bottom;
            int rows = 0;
            for (int i = 0; i < view.childCount; i++)
            {
                var r = view.GetChild(i);
                // Inactive rows take no space in the layout, so they are neither measured nor
                // counted.
                if (!r.gameObject.activeSelf) continue;
                var rt = r.GetComponent<RectTransform>();
                if (rt == null) continue;
                need += rt.rect.height;
                rows++;
            }
            // With n rows there are n - 1 gaps; Max keeps zero rows from counting a negative gap.
            need += lay.spacing * System.Math.Max(0, rows - 1);

            // Nothing is cut off, so leave the screen alone.
            if (need <= view.rect.height + 1f) return;

            Wrap(shop, view, lay);
            Kit.Log?.Msg($"Order list: {rows} rows, so the list scrolls.");
        }

        // The game always fits its rows into the box with a layout group. That is fine until
        // there are too many rows, which is when the last ones run off the bottom. The fix is
        // a scroll content under a scroll viewport: the content copies the original layout,
        // so the list shows the same and the rows just sit at their natural size, top aligned.
        private static void Wrap(PhoneShopInterface shop, RectTransform view, VerticalLayoutGroup old)
        {
            // Content is stretched across the view's width and pinned to its top with a top pivot,
            // so as its height grows it extends downward.
            var content = new GameObject(RowsName) { layer = view.gameObject.layer };
            var cr = content.AddComponent<RectTransform>();
            cr.SetParent(view, false);
            cr.anchorMin = new Vector2(0f, 1f);
            cr.anchorMax = new Vector2(1f, 1f);
            cr.pivot = new Vector2(0.5f, 1f);
            cr.anchoredPosition = Vector2.zero;
            // The starting height equals the view's; the ContentSizeFitter replaces it with the
            // rows' preferred height on rebuild.
            cr.sizeDelta = new Vector2(0f, view.rect.height);

            var lay = content.AddComponent<VerticalLayoutGroup>();
            // Padding values are copied into a new RectOffset rather than reusing the old group's
            // object.
            lay.padding = new RectOffset(old.padding.left, old.padding.right, old.padding.top, old.padding.bottom);
            lay.spacing = old.spacing;
            lay.childAlignment = old.childAlignment;
            lay.childControlWidth = old.childControlWidth;
            lay.childControlHeight = old.childControlHeight;
            lay.childForceExpandWidth = old.childForceExpandWidth;
            lay.childForceExpandHeight = old.childForceExpandHeight;
            lay.childScaleWidth = old.childScaleWidth;
            lay.childScaleHeight = old.childScaleHeight;
            lay.reverseArrangement = old.reverseArrangement;

            var fit = content.AddComponent<ContentSizeFitter>();
            fit.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
            fit.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            // Disabled so the old group stops arranging the view's children, which are now the
            // content and the scrollbar rather than rows.
            old.enabled = false;

            // Rows are gathered before any move, because reparenting inside the index loop would
            // shift indices and skip rows; the content is excluded since it is now a child too.
            var rows = new List<Transform>();
            for (int i = 0; i < view.childCount; i++)
            {
                var r = view.GetChild(i);
                if (r != content.transform) rows.Add(r);
            }
            foreach (var r in rows) r.SetParent(cr, false);

            // The ScrollRect sits on the old container, which becomes the viewport; the RectMask2D
            // clips rows scrolled outside it.
            var sr = view.gameObject.AddComponent<ScrollRect>();
            if (view.GetComponent<RectMask2D>() == null) view.gameObject.AddComponent<RectMask2D>();
            sr.content = cr;
            sr.viewport = view;
            sr.horizontal = false;
            sr.vertical = true;
            sr.movementType = ScrollRect.MovementType.Clamped;
            sr.inertia = true;
            sr.decelerationRate = 0.135f;
            sr.scrollSensitivity = Sensitivity(view);
            Bar(view, sr);
            // From here EntryContainer refers to the content, which is how the next Fit recognizes
            // a wrapped list by name.
            shop.EntryContainer = cr;
            // The content must have its full height before the position is set, or the top
            // position would be computed against the stale starting height.
            LayoutRebuilder.ForceRebuildLayoutImmediate(cr);
            sr.verticalNormalizedPosition = 1f;
        }

        // Borrow the rate the game's own scrolling lists use, six times over.
        private static float Sensitivity(Transform view)
        {
            // Fallback when no other list is found or the lookup throws, giving 1 × 6 = 6; a
            // borrowed sensitivity of 10 would give 60.
            float rate = 1f;
            try
            {
                var canvas = view.GetComponentInParent<Canvas>();
                if (canvas != null)
                {
                    // include inactive pieces: the wrap is hooked to Open, so other screens
                    // on the canvas may not be showing yet
                    foreach (var s in canvas.GetComponentsInChildren<ScrollRect>(true))
                    {
                        // Skips the list being wrapped and any list with sensitivity at or below
                        // 0.1, which would scroll barely or not at all.
                        if (s != null && s.transform != view && s.scrollSensitivity > 0.1f)
                        {
                            rate = s.scrollSensitivity;
                            break;
                        }
                    }
                }
            }
            catch { }
            return rate * 6f;
        }

        // A plain bar on the right: a faint track with a darker handle.
        // It is hidden while the whole list is showing.
        private static void Bar(RectTransform view, ScrollRect sr)
        {
            var bar = new GameObject("WS_OrderBar");
            bar.layer = view.gameObject.layer;
            var br = bar.AddComponent<RectTransform>();
            br.SetParent(view, false);
            // 8 pixels wide along the right edge, a little in from it
            br.anchorMin = new Vector2(1f, 0f);
            br.anchorMax = new Vector2(1f, 1f);
            br.pivot = new Vector2(1f, 0.5f);
            // With stretched vertical anchors, a -8 height makes the bar 8 shorter than the view,
            // leaving 4 at the top and 4 at the bottom.
            br.sizeDelta = new Vector2(8f, -8f);
            br.anchoredPosition = new Vector2(-3f, 0f);
            var track = bar.AddComponent<Image>();
            track.color = new Color(0f, 0f, 0f, 0.08f);

            // The area fills the bar and holds the handle; the Scrollbar sets the handle's anchors
            // itself, so a zero sizeDelta lets those anchors alone decide its size.
            var area = new GameObject("Area") { layer = bar.layer };
            var ar = area.AddComponent<RectTransform>();
            ar.SetParent(br, false);
            ar.anchorMin = Vector2.zero;
            ar.anchorMax = Vector2.one;
            ar.sizeDelta = Vector2.zero;
            var handle = new GameObject("Handle") { layer = bar.layer };
            var hr = handle.AddComponent<RectTransform>();
            hr.SetParent(ar, false);
            hr.sizeDelta = Vector2.zero;
            var hi = handle.AddComponent<Image>();
            hi.color = new Color(0f, 0f, 0f, 0.35f);

            var b = bar.AddComponent<Scrollbar>();
            b.handleRect = hr;
            b.targetGraphic = hi;
            // Bottom-to-top matches the ScrollRect's vertical normalized position, where 1 is the
            // top of the list.
            b.direction = Scrollbar.Direction.BottomToTop;
            sr.verticalScrollbar = b;
            sr.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;
        }

        // DevKeys only, and done once.
        private static void Dump(PhoneShopInterface shop)
        {
            var sb = new StringBuilder();
            // Records the screen size and row count first, then the canvas mode and scale, then
            // screen rectangles of the key pieces.
            sb.Append($"Order screen: {Screen.width}x{Screen.height}, rows {shop.EntryContainer.childCount}\n");
            var canvas = shop.EntryContainer.GetComponentInParent<Canvas>();
            if (canvas != null) sb.Append($"Canvas '{canvas.name}' mode {canvas.renderMode} scale {canvas.scaleFactor:0.###}\n");
            Corners(sb, "list", shop.EntryContainer);
            if (shop.Container != null) Corners(sb, "container", shop.Container.GetComponent<RectTransform>());
            if (shop.ConfirmButton != null) Corners(sb, "confirm", shop.ConfirmButton.GetComponent<RectTransform>());
            if (shop.OrderTotalLabel != null) Corners(sb, "total", shop.OrderTotalLabel.rectTransform);
            var top = shop.Container != null ? shop.Container.transform : shop.transform;
            sb.Append("Up from the list:");
            // Walks from the list up through its parents, stopping once the top piece has been
            // written, or at the scene root if the top piece is not an ancestor.
            for (Transform t = shop.EntryContainer.transform; t != null && t != top.parent; t = t.parent)
                sb.Append(" < ").Append(t.name);
            sb.Append('\n');
            // The tree is printed from the top piece down at most seven levels below it.
            Node(sb, top, 0, 7, shop.EntryContainer.transform);
            Kit.Log?.Msg(sb.ToString());
        }

        private static void Corners(StringBuilder sb, string what, RectTransform rt)
        {
            if (rt == null) return;
            // GetWorldCorners fills bottom-left, top-left, top-right and bottom-right, so entries
            // 0 and 2 are opposite corners.
            var c = new Il2CppStructArray<Vector3>(4);
            rt.GetWorldCorners(c);
            // The camera is null when no canvas is found or it has none; WorldToScreenPoint then
            // treats world positions as screen positions.
            var cam = rt.GetComponentInParent<Canvas>()?.worldCamera;
            var a = RectTransformUtility.WorldToScreenPoint(cam, c[0]);
            var d = RectTransformUtility.WorldToScreenPoint(cam, c[2]);
            sb.Append($"  {what}: screen ({a.x:0},{a.y:0})-({d.x:0},{d.y:0}) rect {rt.rect.width:0}x{rt.rect.height:0}\n");
        }

        private static void Node(StringBuilder sb, Transform t, int depth, int max, Transform list)
        {
            sb.Append(new string(' ', depth * 2)).Append(t.name);
            // so the tree shows which pieces are switched off
            if (!t.gameObject.activeSelf) sb.Append(" (off)");
            var rt = t.GetComponent<RectTransform>();
            if (rt != null) sb.Append($" {rt.rect.width:0}x{rt.rect.height:0} a({rt.anchorMin.x:0.##},{rt.anchorMin.y:0.##})-({rt.anchorMax.x:0.##},{rt.anchorMax.y:0.##}) p({rt.pivot.x:0.##},{rt.pivot.y:0.##}) at({rt.anchoredPosition.x:0},{rt.anchoredPosition.y:0}) sd({rt.sizeDelta.x:0},{rt.sizeDelta.y:0})");
            var extra = new List<string>();
            foreach (var c in t.GetComponents<Component>())
            {
                if (c == null) continue;
                string nm = c.GetIl2CppType().Name;
                // These are skipped because almost every UI object carries them, and they would
                // only clutter each line.
                if (nm == "RectTransform" || nm == "Transform" || nm == "CanvasRenderer") continue;
                // Each TryCast returns null unless the component is of that type, so at most the
                // matching details are appended.
                var lg = c.TryCast<HorizontalOrVerticalLayoutGroup>();
                if (lg != null) nm += $"(sp {lg.spacing:0} pad {lg.padding.top}/{lg.padding.bottom} ctrlH {lg.childControlHeight} expH {lg.childForceExpandHeight})";
                var fit = c.TryCast<ContentSizeFitter>();
                if (fit != null) nm += $"(v {fit.verticalFit})";
                var le = c.TryCast<LayoutElement>();
                if (le != null) nm += $"(min {le.minHeight:0} pref {le.preferredHeight:0} flex {le.flexibleHeight:0} ignore {le.ignoreLayout})";
                var sr = c.TryCast<ScrollRect>();
                if (sr != null) nm += $"(v {sr.vertical} content {(sr.content != null ? sr.content.name : "-")} viewport {(sr.viewport != null ? sr.viewport.name : "-")} sens {sr.scrollSensitivity:0})";
                extra.Add(nm);
            }
            if (extra.Count > 0) sb.Append(" [").Append(string.Join(", ", extra)).Append(']');
            sb.Append('\n');
            // Depth at the limit prints the node but not its children.
            if (depth >= max) return;
            int n = t.childCount;
            for (int i = 0; i < n; i++)
            {
                // Inside the list only the first row is expanded; the rest are summarized as a
                // count so a long order list doesn't flood the log.
                if (t == list && i >= 1) { sb.Append(new string(' ', (depth + 1) * 2)).Append("... ").Append(n - 1).Append(" more rows\n"); return; }
                Node(sb, t.GetChild(i), depth + 1, max, list);
            }
        }

        /// <summary>
        /// Waits one frame after Open returns before measuring; any failure in the dump or the fit
        /// is logged as a warning and the screen is left as it is.
        /// </summary>
        private static System.Collections.IEnumerator Later(PhoneShopInterface shop)
        { yield return null; try { if (shop != null && shop.EntryContainer != null) { if (FortifyApi.DevKeys && !_dumped) { _dumped = true; Dump(shop); } Fit(shop); } } catch (System.Exception ex) { Kit.Log?.Warning($"Order list: {ex.Message}"); } }
    }
}
