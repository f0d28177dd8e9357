/*
 * After the phone's order screen opens, the code waits one frame and checks whether the order rows
 * still fit in the entry list. If they overflow, it moves them into a new content object inside a
 * scroll view with a slim scroll bar, and points the screen's EntryContainer at that content.
 * Patch must run first to hook Open. The hook starts Later, which runs Dump once when dev keys are
 * on and then Fit. On later opens Fit finds the content by its name, so it only refreshes the
 * layout and scrolls back to the top.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using Il2CppScheduleOne.UI.Phone;
using MelonLoader;
using System.Text;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.UI;
using DP_LsdLab.ZenroLix;

namespace DP_LsdLab.DordeTia;

internal static class LabOrderList
{
    /// <summary>
    /// Name given to the content object that Wrap creates; Fit compares against it to tell an
    /// already wrapped list from the screen's own.
    /// </summary>
    private const string RowsName = "WS_OrderRows";
    /// <summary>
    /// Static, so the layout dump is logged at most once per process, on the first open with dev
    /// keys on.
    /// </summary>
    private static bool _dumped;

    /// <summary>
    /// If the method lookup or the patch throws, only a warning is logged and the screen stays
    /// unhooked.
    /// </summary>
    public static void Patch(HarmonyLib.Harmony h)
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

    /// <summary>
    /// Harmony fills __instance by parameter name. The work is deferred to a coroutine, and any
    /// exception is swallowed so the game's own Open always completes.
    /// </summary>
    private static void OpenPostfix(PhoneShopInterface __instance)
    {
        try
        {
            if (__instance != null) Schedule2.Co.Start(Later(__instance));
        }
        catch { }
    }

    private static void Fit(PhoneShopInterface shop)
    {
        var list = shop.EntryContainer;
        // Already wrapped on an earlier open: EntryContainer is the content object, so only a
        // refresh is needed.
        if (list.name == RowsName)
        {
            // Rebuilding lets the ContentSizeFitter size the content to the current rows; a
            // normalized position of 1 is the top of the list.
            LayoutRebuilder.ForceRebuildLayoutImmediate(list);

            var view = list.parent;
            var sr = view != null ? view.GetComponent<ScrollRect>() : null;
            if (sr != null)
            {
                sr.StopMovement();
                sr.verticalNormalizedPosition = 1f;
            }

            if (ElleFen.FortifyApi.DevKeys)
                Kit.Log?.Msg($"Order list: {list.childCount} rows, {list.rect.height:0} tall in {(view as RectTransform)?.rect.height ?? 0:0}, scroll sensitivity {(sr?.scrollSensitivity ?? 0):0.#}.");
            return;
        }

        var vlg = list.GetComponent<VerticalLayoutGroup>();
        // Nothing is measured without a vertical layout group, and a list that already carries a
        // ScrollRect is left as it is.
        if (vlg == null || list.GetComponent<ScrollRect>() != null) return;

        // Needed height is padding plus active row heights plus the spacing between rows. For
        // example, padding 10+10, three 50-high rows and spacing 5 give 20+150+10=180.
        float need = vlg.padding.top + vlg.padding.bottom;
        int rows = 0;
        for (int i = 0; i < list.childCount; i++)
        {
            var ch = list.GetChild(i);
            // Inactive rows take no space in the layout group, so they are not counted.
            if (!ch.gameObject.activeSelf) continue;
            var rt = ch.GetComponent<RectTransform>();
            if (rt == null) continue;
            need += rt.rect.height;
            rows++;
        }

        need += vlg.spacing * Math.Max(0, rows - 1);
        // The 1-unit margin absorbs rounding: a need of 180 in a 179.5 list passes, but 182 wraps.
        if (need <= list.rect.height + 1f) return;

        Wrap(shop, list, vlg);
        Kit.Log?.Msg($"Order list: {rows} rows, so the list scrolls.");
    }

    /// <summary>
    /// Moves the rows into a new content object that copies the list's layout,
    /// and turns the list into a scroll view around it.
    /// </summary>
    private static void Wrap(PhoneShopInterface shop, RectTransform view, VerticalLayoutGroup old)
    {
        // The content is anchored across the top edge with its pivot at the top, so it grows
        // downward. The ContentSizeFitter replaces its starting height with the preferred height.
        var go = new GameObject(RowsName) { layer = view.gameObject.layer };
        var content = go.AddComponent<RectTransform>();
        content.SetParent(view, false);
        content.anchorMin = new Vector2(0f, 1f);
        content.anchorMax = new Vector2(1f, 1f);
        content.pivot = new Vector2(0.5f, 1f);
        content.anchoredPosition = Vector2.zero;
        content.sizeDelta = new Vector2(0f, view.rect.height);

        var vlg = go.AddComponent<VerticalLayoutGroup>();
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

        var fitter = go.AddComponent<ContentSizeFitter>();
        fitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
        fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

        // The list's own group is disabled so it no longer positions the content object, which
        // becomes its only laid-out child.
        old.enabled = false;

        // Children are collected first because reparenting while walking by index would shift the
        // indexes and skip rows.
        var rows = new List<Transform>();
        for (int i = 0; i < view.childCount; i++)
        {
            var ch = view.GetChild(i);
            if (ch != content.transform) rows.Add(ch);
        }

        foreach (var r in rows) r.SetParent(content, false);

        var sr = view.gameObject.AddComponent<ScrollRect>();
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

        // From here EntryContainer refers to the content, which is how Fit recognizes the wrapped
        // state on the next open.
        shop.EntryContainer = content;

        // Rebuilding now gives the content its real height before the position is set to the top.
        LayoutRebuilder.ForceRebuildLayoutImmediate(content);
        sr.verticalNormalizedPosition = 1f;
    }

    /// <summary>
    /// Six times the wheel sensitivity of the first other scroll view on the canvas.
    /// </summary>
    private static float Sensitivity(Transform view)
    {
        // Falls back to 1, giving 6. Inactive views are searched too, the view itself is skipped,
        // and views at 0.1 or below are ignored; a found sensitivity of 10 yields 60. Any
        // exception keeps the fallback.
        float s = 1f;
        try
        {
            var canvas = view.GetComponentInParent<Canvas>();
            if (canvas != null)
            {
                foreach (var other in canvas.GetComponentsInChildren<ScrollRect>(true))
                {
                    if (other != null && other.transform != view && other.scrollSensitivity > 0.1f)
                    {
                        s = other.scrollSensitivity;
                        break;
                    }
                }
            }
        }
        catch { }
        return s * 6f;
    }

    /// <summary>
    /// A slim scroll bar on the right of the view, shown when the basket overflows.
    /// </summary>
    private static void Bar(RectTransform view, ScrollRect sr)
    {
        // The bar is 8 units wide and stretched down the right edge, 8 units shorter than the view
        // (4 at each end) and inset 3 from the edge.
        var go = new GameObject("WS_OrderBar");
        go.layer = view.gameObject.layer;
        var rt = go.AddComponent<RectTransform>();
        rt.SetParent(view, false);
        rt.anchorMin = new Vector2(1f, 0f);
        rt.anchorMax = new Vector2(1f, 1f);
        rt.pivot = new Vector2(1f, 0.5f);
        rt.sizeDelta = new Vector2(8f, -8f);
        rt.anchoredPosition = new Vector2(-3f, 0f);

        // Faint track behind the handle.
        go.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.08f);

        var area = new GameObject("Area") { layer = go.layer };
        var ar = area.AddComponent<RectTransform>();
        ar.SetParent(rt, false);
        ar.anchorMin = Vector2.zero;
        ar.anchorMax = Vector2.one;
        ar.sizeDelta = Vector2.zero;

        var handle = new GameObject("Handle") { layer = go.layer };
        var hr = handle.AddComponent<RectTransform>();
        hr.SetParent(ar, false);
        // A zero sizeDelta lets the handle's size follow the anchors that the Scrollbar sets from
        // the scroll position.
        hr.sizeDelta = Vector2.zero;
        var hImg = handle.AddComponent<Image>();
        hImg.color = new Color(0f, 0f, 0f, 0.35f);

        var bar = go.AddComponent<Scrollbar>();
        bar.handleRect = hr;
        bar.targetGraphic = hImg;
        // BottomToTop matches the ScrollRect's vertical position, where 1 is the top.
        bar.direction = Scrollbar.Direction.BottomToTop;
        sr.verticalScrollbar = bar;
        // AutoHide hides the bar while the content fits in the view.
        sr.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;
    }

    /// <summary>
    /// Logs the layout of the order screen around the list.
    /// </summary>
    private static void Dump(PhoneShopInterface shop)
    {
        var sb = new StringBuilder();
        sb.Append($"Order screen: {Screen.width}x{Screen.height}, rows {shop.EntryContainer.childCount}\n");

        var canvas = shop.EntryContainer.GetComponentInParent<Canvas>();
        if (canvas != null) sb.Append($"Canvas '{canvas.name}' mode {canvas.renderMode} scale {canvas.scaleFactor:0.###}\n");

        Corners(sb, "list", shop.EntryContainer);
        if (shop.Container != null) Corners(sb, "container", shop.Container.GetComponent<RectTransform>());
        if (shop.ConfirmButton != null) Corners(sb, "confirm", shop.ConfirmButton.GetComponent<RectTransform>());
        if (shop.OrderTotalLabel != null) Corners(sb, "total", shop.OrderTotalLabel.rectTransform);

        // The walk up from the list stops at root's parent, so root's own name is the last one
        // printed.
        var root = shop.Container != null ? shop.Container.transform : shop.transform;
        sb.Append("Up from the list:");
        for (var p = shop.EntryContainer.transform; p != null && p != root.parent; p = p.parent) sb.Append(" < ").Append(p.name);
        sb.Append('\n');

        // Tree dump, at most 7 levels below root.
        Node(sb, root, 0, 7, shop.EntryContainer.transform);
        Kit.Log?.Msg(sb.ToString());
    }

    private static void Corners(StringBuilder sb, string what, RectTransform rt)
    {
        if (rt == null) return;
        // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, so c[0] and c[2]
        // are opposite corners.
        var c = new Il2CppStructArray<Vector3>(4);
        rt.GetWorldCorners(c);
        // worldCamera is null for an overlay canvas, and WorldToScreenPoint then uses the world
        // position as the screen point.
        var cam = rt.GetComponentInParent<Canvas>()?.worldCamera;
        var a = RectTransformUtility.WorldToScreenPoint(cam, c[0]);
        var b = RectTransformUtility.WorldToScreenPoint(cam, c[2]);
        sb.Append($"  {what}: screen ({a.x:0},{a.y:0})-({b.x:0},{b.y:0}) rect {rt.rect.width:0}x{rt.rect.height:0}\n");
    }

    /// <summary>
    /// Writes one indented line per transform with its rect and its components, leaving out
    /// transforms and CanvasRenderer, then recurses into the children.
    /// </summary>
    private static void Node(StringBuilder sb, Transform t, int depth, int max, Transform list)
    {
        sb.Append(new string(' ', depth * 2)).Append(t.name);
        if (!t.gameObject.activeSelf) sb.Append(" (off)");

        var rt = t.GetComponent<RectTransform>();
        if (rt != null) sb.Append($" {rt.rect.width:0}x{rt.rect.height:0} a({rt.anchorMin.x:0.##},{rt.anchorMin.y:0.##})-({rt.anchorMax.x:0.##},{rt.anchorMax.y:0.##}) p({rt.pivot.x:0.##},{rt.pivot.y:0.##}) at({rt.anchoredPosition.x:0},{rt.anchoredPosition.y:0}) sd({rt.sizeDelta.x:0},{rt.sizeDelta.y:0})");

        var comps = new List<string>();
        foreach (var c in t.GetComponents<Component>())
        {
            if (c == null) continue;
            string n = c.GetIl2CppType().Name;
            if (n == "RectTransform" || n == "Transform" || n == "CanvasRenderer") continue;

            // TryCast yields null when the component is not of that type, so only matching details
            // are appended.
            var v = c.TryCast<HorizontalOrVerticalLayoutGroup>();
            if (v != null) n += $"(sp {v.spacing:0} pad {v.padding.top}/{v.padding.bottom} ctrlH {v.childControlHeight} expH {v.childForceExpandHeight})";
            var f = c.TryCast<ContentSizeFitter>();
            if (f != null) n += $"(v {f.verticalFit})";
            var le = c.TryCast<LayoutElement>();
            if (le != null) n += $"(min {le.minHeight:0} pref {le.preferredHeight:0} flex {le.flexibleHeight:0} ignore {le.ignoreLayout})";
            var sr = c.TryCast<ScrollRect>();
            if (sr != null) n += $"(v {sr.vertical} content {(sr.content != null ? sr.content.name : "-")} viewport {(sr.viewport != null ? sr.viewport.name : "-")} sens {sr.scrollSensitivity:0})";
            comps.Add(n);
        }

        if (comps.Count > 0) sb.Append(" [").Append(string.Join(", ", comps)).Append(']');
        sb.Append('\n');

        if (depth >= max) return;
        int kids = t.childCount;
        for (int i = 0; i < kids; i++)
        {
            // Under the list only the first row is printed. With 12 rows, one row is shown
            // followed by "... 11 more rows".
            if (t == list && i >= 1)
            {
                sb.Append(new string(' ', (depth + 1) * 2)).Append($"... {kids - 1} more rows\n");
                return;
            }

            Node(sb, t.GetChild(i), depth + 1, max, list);
        }
    }

    private static IEnumerator Later(PhoneShopInterface shop)
    {
        // Waiting one frame lets Open finish building the rows before they are measured.
        yield return null;

        try
        {
            // The shop may have been destroyed during that frame, which Unity's null check
            // catches.
            if (shop != null && shop.EntryContainer != null)
            {
                if (ElleFen.FortifyApi.DevKeys && !_dumped)
                {
                    _dumped = true;
                    Dump(shop);
                }

                Fit(shop);
            }
        }
        catch (Exception e) { Kit.Log?.Warning($"Order list: {e.Message}"); }
    }
}
