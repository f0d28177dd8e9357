using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using MelonLoader;
using UnityEngine;
using UnityEngine.UI;
using DP_VapeLab.ZenroLix;

using PhoneShopInterface = Il2CppScheduleOne.UI.Phone.PhoneShopInterface;

namespace DP_VapeLab.DordeTia;

// The order screen (PhoneShopInterface) holds its rows in a VerticalLayoutGroup that nothing
// clips or scrolls. So when an order has more rows than fit, which only a bulk order gets,
// the extra ones run outside the panel.
//
// This wraps the rows in a column and puts a ScrollRect on the row container itself, with a
// bar on the right, so the container keeps its place in the screen.
internal static class LabOrderList
{
    private const string RowsName = "WS_OrderRows";

    /// <summary>
    /// Static, so the layout dump happens at most once per run.
    /// </summary>
    private static bool _dumped;

    public static void Patch(Harmony h)
    {
        try
        {
            h.Patch(AccessTools.Method(typeof(PhoneShopInterface), nameof(PhoneShopInterface.Open)),
                postfix: new HarmonyMethod(typeof(LabOrderList), nameof(OpenPostfix)));
        }
        catch (Exception e)
        {
            Kit.Log?.Warning($"Order list: couldn't hook the order screen ({e.Message}).");
        }
    }

    private static void OpenPostfix(PhoneShopInterface __instance)
    {
        try
        {
            if (__instance != null) Schedule2.Co.Start(Later(__instance));
        }
        catch { /* a patch must never break the game */ }
    }

    // Two cases, told apart by EntryContainer's name:
    //  - already wrapped: put the column back at the top.
    //  - the rows themselves: measure them and, when they overrun, put them in a scrollable
    //    column.
    private static void Fit(PhoneShopInterface shop)
    {
        RectTransform item = shop.EntryContainer;

        // Wrap sets EntryContainer to the column named RowsName, so this name test is the only
        // sign that an earlier open already wrapped the rows.
        if (item.name == RowsName)
        {
            // Already wrapped: EntryContainer is the column made on an earlier open.
            LayoutRebuilder.ForceRebuildLayoutImmediate(item);

            Transform outer = item.parent;
            var sr = outer != null ? outer.GetComponent<ScrollRect>() : null;
            if (sr != null)
            {
                // This drops leftover inertia from the last time the screen was shown before
                // jumping to the top (1 is the top).
                sr.StopMovement();
                sr.verticalNormalizedPosition = 1f;
            }

            if (ElleFen.FortifyApi.DevKeys)
            {
                Kit.Log?.Msg($"Order list: {item.childCount} rows, " +
                             $"{item.rect.height:0} tall in {(outer is RectTransform rt ? rt.rect.height : 0):0}, " +
                             $"scroll sensitivity {(sr?.scrollSensitivity ?? 0f):0.#}.");
            }
            return;
        }

        var list = item.GetComponent<VerticalLayoutGroup>();
        // A container that already has a ScrollRect is left alone, so the rows are never wrapped
        // twice.
        if (list == null || item.GetComponent<ScrollRect>() != null) return;

        // Only active rows with a RectTransform count, and a gap sits between each pair. Padding
        // 10+10, three 40px rows and spacing 5 give 20 + 120 + 2×5 = 150. With no rows, Max keeps
        // the gap count at 0.
        float height = list.padding.top + list.padding.bottom;
        int   count  = 0;
        for (int i = 0; i < item.childCount; i++)
        {
            var child = item.GetChild(i);
            if (!child.gameObject.activeSelf) continue;
            var rt = child.GetComponent<RectTransform>();
            if (rt == null) continue;
            height += rt.rect.height;
            count++;
        }
        height += list.spacing * Math.Max(0, count - 1);

        // The 1px slack keeps rounding from turning a list that just fits into a scrolling one.
        if (height <= item.rect.height + 1f) return;

        Wrap(shop, item, list);
        Kit.Log?.Msg($"Order list: {count} rows, so the list scrolls.");
    }

    // Borrows the scroll sensitivity of another ScrollRect on the same canvas, scaled up.
    private static float Sensitivity(Transform view)
    {
        float s = 1f;

        try
        {
            var canvas = view.GetComponentInParent<Canvas>();
            if (canvas != null)
            {
                foreach (var other in canvas.GetComponentsInChildren<ScrollRect>(true))
                {
                    // The container itself is skipped, along with near-zero sensitivities.
                    if (other == null || other.transform == view || other.scrollSensitivity <= 0.1f) continue;
                    s = other.scrollSensitivity;
                    break;
                }
            }
        }
        catch { }

        // A borrowed 10 gives 60, and with nothing found the result is 6.
        return s * 6f;
    }

    // Wraps EntryContainer's rows in a column sized by its rows, scrolled vertically, with a
    // bar on the right.
    private static void Wrap(PhoneShopInterface shop, RectTransform view,
                             VerticalLayoutGroup old)
    {
        var holder = new GameObject(RowsName) { layer = view.gameObject.layer };
        var rows   = holder.AddComponent<RectTransform>();
        rows.SetParent(view, false);
        rows.anchorMin = new Vector2(0f, 1f);
        rows.anchorMax = new Vector2(1f, 1f);
        rows.pivot     = new Vector2(0.5f, 1f);
        rows.anchoredPosition = Vector2.zero;
        // The anchors stretch the width across the top, and the ContentSizeFitter replaces this
        // starting height with the rows' preferred height.
        rows.sizeDelta = new Vector2(0f, view.rect.height);

        var vlg = holder.AddComponent<VerticalLayoutGroup>();
        // This is a fresh RectOffset, so the column and the old group never share one padding
        // object.
        vlg.padding                = new RectOffset(old.padding.left, old.padding.right, old.padding.top, old.padding.bottom);
        vlg.spacing                = old.spacing;
        vlg.childAlignment         = old.childAlignment;
        vlg.childControlWidth      = old.childControlWidth;
        vlg.childControlHeight     = old.childControlHeight;
        vlg.childForceExpandWidth  = old.childForceExpandWidth;
        vlg.childForceExpandHeight = old.childForceExpandHeight;
        vlg.childScaleWidth        = old.childScaleWidth;
        vlg.childScaleHeight       = old.childScaleHeight;
        vlg.reverseArrangement     = old.reverseArrangement;

        var fitter = holder.AddComponent<ContentSizeFitter>();
        fitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
        fitter.verticalFit   = ContentSizeFitter.FitMode.PreferredSize;

        // The container's own group must stop, or it would lay out the column as its only child
        // and fight the top anchors and the fitter.
        old.enabled = false;

        // Snapshot first, then re-parent: iterating GetChild on a parent while its children leave
        // it breaks the enumeration.
        var moved = new List<Transform>();
        for (int i = 0; i < view.childCount; i++)
        {
            var c = view.GetChild(i);
            // The column is already a child of the container and must not be parented into itself.
            if (c != rows.transform) moved.Add(c);
        }
        foreach (var c in moved) c.SetParent(rows, false);

        // The ScrollRect goes onto the container itself, which stays where it is in the screen.
        var sr = view.gameObject.AddComponent<ScrollRect>();
        if (view.GetComponent<RectMask2D>() == null) view.gameObject.AddComponent<RectMask2D>();
        sr.content               = rows;
        sr.viewport              = view;
        sr.horizontal            = false;
        sr.vertical              = true;
        sr.movementType          = ScrollRect.MovementType.Clamped;
        sr.inertia               = true;
        sr.decelerationRate      = 0.135f;
        sr.scrollSensitivity     = Sensitivity(view);

        // The bar is made after the rows have moved, so it stays on the container, outside the
        // scrolling column.
        Bar(view, sr);

        // Code reading EntryContainer now reaches the column, and the next Fit takes the
        // already-wrapped branch.
        shop.EntryContainer = rows;

        // The column's height must be current before the position is set, or the top position is
        // worked out from a stale size.
        LayoutRebuilder.ForceRebuildLayoutImmediate(rows);
        sr.verticalNormalizedPosition = 1f;
    }

    // Scrollbar built by hand: 8px wide on the right edge, always shown.
    private static void Bar(RectTransform view, ScrollRect sr)
    {
        var barGo = new GameObject("WS_OrderBar") { layer = view.gameObject.layer };
        var bar = barGo.AddComponent<RectTransform>();
        bar.SetParent(view, false);
        bar.anchorMin = new Vector2(1f, 0f);
        bar.anchorMax = new Vector2(1f, 1f);
        bar.pivot     = new Vector2(1f, 0.5f);
        // With the bar stretched vertically, -8 makes it 4px short at top and bottom and 8px wide.
        // The pivot sits at the right, so -3 insets it 3px from the edge.
        bar.sizeDelta = new Vector2(8f, -8f);
        bar.anchoredPosition = new Vector2(-3f, 0f);

        var track = barGo.AddComponent<Image>();
        track.color = new Color(0f, 0f, 0f, 0.08f);

        var areaGo = new GameObject("Area") { layer = barGo.layer };
        var area = areaGo.AddComponent<RectTransform>();
        area.SetParent(bar, false);
        area.anchorMin = Vector2.zero;
        area.anchorMax = Vector2.one;
        area.sizeDelta = Vector2.zero;

        var handleGo = new GameObject("Handle") { layer = barGo.layer };
        var handle = handleGo.AddComponent<RectTransform>();
        handle.SetParent(area, false);
        // Zero size lets the Scrollbar drive the handle through its anchors.
        handle.sizeDelta = Vector2.zero;

        var handleImg = handleGo.AddComponent<Image>();
        handleImg.color = new Color(0f, 0f, 0f, 0.35f);

        var sb = barGo.AddComponent<Scrollbar>();
        sb.handleRect      = handle;
        sb.targetGraphic   = handleImg;
        // This matches verticalNormalizedPosition, where 1 is the top.
        sb.direction       = Scrollbar.Direction.BottomToTop;

        sr.verticalScrollbar           = sb;
        sr.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.Permanent;
    }

    // Diagnostic dump of the order screen's layout.
    private static void Dump(PhoneShopInterface shop)
    {
        var sb = new StringBuilder();
        sb.Append($"Order screen: {Screen.width}x{Screen.height}, rows {shop.EntryContainer.childCount}\n");

        var canvas = shop.EntryContainer.GetComponentInParent<Canvas>();
        if (canvas != null)
            sb.Append($"Canvas '{canvas.name}' mode {canvas.renderMode} scale {canvas.scaleFactor:0.###}\n");

        // Where each link of the chain actually sits on screen.
        Corners(sb, "list", shop.EntryContainer);
        if (shop.Container   != null) Corners(sb, "container", shop.Container.GetComponent<RectTransform>());
        if (shop.ConfirmButton != null) Corners(sb, "confirm", shop.ConfirmButton.GetComponent<RectTransform>());
        if (shop.OrderTotalLabel != null)
            Corners(sb, "total", ((Graphic)shop.OrderTotalLabel).rectTransform);

        var root = shop.Container != null ? shop.Container.transform : shop.transform;

        sb.Append("Up from the list:");
        // The walk stops past root, so root is the last name printed.
        for (var p = shop.EntryContainer.transform; p != null && p != root.parent; p = p.parent)
            sb.Append(" < ").Append(p.name);
        sb.Append('\n');

        // Depth is capped at 7 levels below root.
        Node(sb, root, 0, 7, shop.EntryContainer);
        Kit.Log?.Msg(sb.ToString());
    }

    private static void Corners(StringBuilder sb, string what, RectTransform rt)
    {
        if (rt == null) return;
        // GetWorldCorners fills four corners. [0] is bottom-left and [2] is top-right.
        var corners = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<UnityEngine.Vector3>(4L);
        rt.GetWorldCorners(corners);
        // A null camera, as with an overlay canvas, makes WorldToScreenPoint map straight to
        // screen space.
        var cam = rt.GetComponentInParent<Canvas>()?.worldCamera;
        var bl = RectTransformUtility.WorldToScreenPoint(cam, corners[0]);
        var tr = RectTransformUtility.WorldToScreenPoint(cam, corners[2]);
        sb.Append($"  {what}: screen ({bl.x:0},{bl.y:0})-({tr.x:0},{tr.y:0}) " +
                  $"rect {rt.rect.width:0}x{rt.rect.height:0}\n");
    }

    private static void Node(StringBuilder sb, Transform t, int depth, int max, Transform list)
    {
        sb.Append(new string(' ', depth * 2)).Append(t.name);
        if (!t.gameObject.activeSelf) sb.Append(" (off)");

        var rt = t.GetComponent<RectTransform>();
        if (rt != null)
            sb.Append($" {rt.rect.width:0}x{rt.rect.height:0} " +
                      $"a({rt.anchorMin.x:0.##},{rt.anchorMin.y:0.##})-({rt.anchorMax.x:0.##},{rt.anchorMax.y:0.##}) " +
                      $"p({rt.pivot.x:0.##},{rt.pivot.y:0.##}) at({rt.anchoredPosition.x:0},{rt.anchoredPosition.y:0}) " +
                      $"sd({rt.sizeDelta.x:0},{rt.sizeDelta.y:0})");

        var extra = new List<string>();
        // Components are told apart by their il2cpp type name.
        foreach (var comp in t.GetComponents<Component>())
        {
            if (comp == null) continue;
            var name = comp.GetIl2CppType().Name;
            if (name == "RectTransform" || name == "Transform" || name == "CanvasRenderer") continue;

            var h = comp.TryCast<HorizontalOrVerticalLayoutGroup>();
            if (h != null)
                name += $"(sp {h.spacing:0} pad {h.padding.top}/{h.padding.bottom} " +
                        $"ctrlH {h.childControlHeight} expH {h.childForceExpandHeight})";
            var csf = comp.TryCast<ContentSizeFitter>();
            if (csf != null) name += $"(v {csf.verticalFit})";
            var le = comp.TryCast<LayoutElement>();
            if (le != null) name += $"(min {le.minHeight:0} pref {le.preferredHeight:0} " +
                                    $"flex {le.flexibleHeight:0} ignore {le.ignoreLayout})";
            var sr = comp.TryCast<ScrollRect>();
            if (sr != null) name += $"(v {sr.vertical} content {(sr.content != null ? sr.content.name : "-")} " +
                                    $"viewport {(sr.viewport != null ? sr.viewport.name : "-")} sens {sr.scrollSensitivity:0})";
            extra.Add(name);
        }
        if (extra.Count > 0) sb.Append(" [").Append(string.Join(", ", extra)).Append(']');
        sb.Append('\n');

        if (depth >= max) return;

        int n = t.childCount;
        for (int i = 0; i < n; i++)
        {
            // Under the row container only the first row is listed; the rest are counted.
            if (t == list && i >= 1)
            {
                sb.Append(new string(' ', (depth + 1) * 2)).Append($"... {n - 1} more rows\n");
                return;
            }
            Node(sb, t.GetChild(i), depth + 1, max, list);
        }
    }

    private static IEnumerator Later(PhoneShopInterface shop)
    {
        // Waits a frame after Open, so EntryContainer holds this screen's rows.
        yield return null;

        try
        {
            // The screen may be gone after the frame's wait. Unity's null test also catches
            // destroyed objects.
            if (shop == null || shop.EntryContainer == null) yield break;

            // Dumps the screen once, with dev keys on.
            if (ElleFen.FortifyApi.DevKeys && !_dumped)
            {
                // Set before the dump, so a dump that throws is not retried on every open.
                _dumped = true;
                Dump(shop);
            }

            Fit(shop);
        }
        catch (Exception e)
        {
            Kit.Log?.Warning($"Order list: {e.Message}");
        }
    }
}
