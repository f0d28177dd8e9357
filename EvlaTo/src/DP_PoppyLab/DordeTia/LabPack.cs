/*
 * Builds one custom packaging item at runtime and supplies its pictures. TryMake polls once a
 * second until the item registry holds the template packaging. Make then copies that template,
 * swaps each model for the lab's pack model, tints the functional copy and registers the result,
 * which is stored in Def. Once Def is set, Update renders the pack model to a sprite and caches
 * its pixels. A Harmony prefix on ProductIconManager.GetIcon then returns, for products in this
 * pack, the pack picture with the product's icon painted into its lower-right corner by Packed.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Equipping;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Packaging;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Product.Packaging;
using Il2CppScheduleOne.Storage;
using S1API.Items.Storable;
using S1API.Rendering;
using UnityEngine;
using Kit = DP_PoppyLab.ZenroLix.Kit;

namespace DP_PoppyLab.DordeTia;

/// <summary>
/// The lab's own packaging. It is made once, as a copy of one of the game's
/// packaging items, with the lab's name, description, price, model and
/// colour. It holds, packs and seals the same way as the item it copies.
/// </summary>
internal static class LabPack
{
    /// <summary>The item that stands for the lab's pack, once it is made.</summary>
    public static PackagingDefinition Def;

    /// <summary>Whether the lab's pack has been made.</summary>
    public static bool Ready => Def != null;

    /// <summary>The id of the lab's pack (null when it has none).</summary>
    public static string Id => LabHost.Def.Pack?.Id;

    /// <summary>The picture made for the pack.</summary>
    public static Sprite Icon => _icon;

    /// <summary>
    /// Set once the template lookup has succeeded, so a null template or a failing Make is reported
    /// once and never retried.
    /// </summary>
    private static bool _done;
    /// <summary>
    /// Earliest unscaled time for the next template lookup, which keeps polling to one try per
    /// second.
    /// </summary>
    private static float _next;
    /// <summary>
    /// Inactive, scene-independent parent for every cloned model, so the clones stay inactive and
    /// are not destroyed on scene loads.
    /// </summary>
    private static GameObject _holder;
    private static Sprite _icon;
    /// <summary>
    /// Icon render attempts so far; Update stops after seven, made three seconds apart.
    /// </summary>
    private static int _iconTries;
    private static float _nextIcon;

    /// <summary>The lab is open: look for the game's template, and make the pack.</summary>
    public static void TryMake()
    {
        // Def.Pack being null means this lab declares no pack, so nothing is ever made.
        if (_done || LabHost.Def.Pack == null || Time.unscaledTime < _next) return;
        _next = Time.unscaledTime + 1f;
        var s = LabHost.Def.Pack;
        PackagingDefinition tmpl;
        try
        {
            // Returning here does not set _done, so the lookup is tried again a second later, once
            // the registry exists and holds the template.
            if (!Singleton<Registry>.InstanceExists || !Registry.ItemExists(s.Template)) return;
            tmpl = Registry.GetItem<PackagingDefinition>(s.Template);
        }
        catch { return; }
        _done = true;
        if (tmpl == null)
        {
            Kit.Log?.Warning($"{LabHost.Def.Title}: no '{s.Template}' to make the {s.Name} from.");
            return;
        }
        try { Make(s, tmpl); }
        catch (Exception ex) { Kit.Log?.Warning($"{LabHost.Def.Title}: the {s.Name} couldn't be made ({ex.Message})."); }
    }

    private static GameObject Clone(GameObject src, string name)
    {
        // The clone is parented under the inactive holder, so it is inactive in the hierarchy from
        // the start.
        var o = GameObject.Instantiate(src, _holder.transform);
        o.name = name;
        o.hideFlags = HideFlags.HideAndDontSave;
        return o;
    }

    private static void Make(PackSpec spec, PackagingDefinition p)
    {
        _holder = new GameObject(Kit.Prefix + "PackPrefabs");
        _holder.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(_holder);
        _holder.hideFlags = HideFlags.HideAndDontSave;

        // Instantiate copies the whole definition, so fields not overwritten below, such as
        // Quantity, keep the template's values.
        var d = UnityEngine.Object.Instantiate(p) as PackagingDefinition;
        d.name = spec.Id;
        d.ID = spec.Id;
        d.Name = spec.Name;
        d.Description = spec.Description;
        d.BasePurchasePrice = spec.Price;
        d.RequiresLevelToPurchase = false;
        d.hideFlags = HideFlags.HideAndDontSave;

        // Each model slot is replaced only if the template has one; a missing slot stays as the
        // template left it.
        if (p.Equippable != null)
        {
            var c = Clone(p.Equippable.gameObject, $"Equippable_{spec.Id}");
            Reskin(c, spec);
            d.Equippable = c.GetComponent<Equippable>();
        }
        if (p.StoredItem != null)
        {
            var c = Clone(p.StoredItem.gameObject, $"Stored_{spec.Id}");
            Reskin(c, spec);
            d.StoredItem = c.GetComponent<StoredItem>();
        }
        if (p.Equippable_Filled != null)
        {
            var c = Clone(p.Equippable_Filled.gameObject, $"EquippableFilled_{spec.Id}");
            Reskin(c, spec);
            d.Equippable_Filled = c.GetComponent<Equippable>();
        }
        if (p.StoredItem_Filled != null)
        {
            var c = Clone(p.StoredItem_Filled.gameObject, $"StoredFilled_{spec.Id}");
            Reskin(c, spec);
            d.StoredItem_Filled = c.GetComponent<StoredItem>();
        }

        // The functional packaging is tinted rather than reskinned, and its Definition is pointed
        // at the copy so packing with it yields the lab's item.
        if (p.FunctionalPackaging != null)
        {
            var c = Clone(p.FunctionalPackaging.gameObject, $"Functional_{spec.Id}");
            Tint(c, spec.Tint);
            var fp = c.GetComponent<FunctionalPackaging>();
            if (fp != null) fp.Definition = d;
            d.FunctionalPackaging = fp;
        }

        Singleton<Registry>.Instance.AddToRegistry(d);
        // If the type or method is not found, the null-conditional chain does nothing; only an
        // exception from the call is logged.
        try
        {
            // Keep the item registered across scene unloads, the way the
            // runtime item registry keeps other items created at runtime.
            typeof(ItemCreator).Assembly
                .GetType("S1API.Internal.Items.RuntimeItemDefinitionRegistry")
                ?.GetMethod("Retain", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)
                ?.Invoke(null, new object[] { d.ID, d });
        }
        catch (Exception ex) { Kit.Log?.Warning($"{LabHost.Def.Title}: couldn't pin the {spec.Name} ({ex.Message})."); }
        // Def is set last, so Ready and the icon hook see the item only after it is registered.
        Def = d;
        Kit.Log?.Msg($"{LabHost.Def.Title}: the {spec.Name} is ready (holds {d.Quantity}).");
    }

    /// <summary>Makes the clone look like the lab's own pack.</summary>
    private static void Reskin(GameObject clone, PackSpec spec)
    {
        // Every visual the clone brought with it is hidden, and the lab's
        // pack model goes in instead, scaled and placed to fit the space
        // the original visuals took up.
        var was = LabModels.LocalBounds(clone.transform, true);
        foreach (var r in clone.GetComponentsInChildren<Renderer>(true))
            r.enabled = false;
        // The bounds of the hidden visuals and of the lab model are both taken before the new
        // model is placed.
        var src = LabModels.PackSource(spec);
        var sz = LabModels.LocalBounds(src.transform, true);
        var vis = UnityEngine.Object.Instantiate(src, clone.transform);
        vis.name = Kit.Prefix + "PackVisual";
        // A flat original or a flat model has no usable height for scaling, so the model is placed
        // at the origin unscaled.
        if (was.size.y < 0.001f || sz.size.y < 0.001f)
        {
            vis.transform.localPosition = Vector3.zero;
            return;
        }
        // The model is scaled to the original's height, then shrunk if it is too wide. For
        // example, heights 0.2 and 0.4 give s = 0.5; an original 0.1 by 0.15 wide gives room
        // 0.2025; a source 0.6 wide becomes 0.3 > 0.2025, so s shrinks to 0.3375.
        float s = was.size.y / sz.size.y;
        float room = Mathf.Max(was.size.x, was.size.z) * 1.35f;
        float wide = Mathf.Max(sz.size.x, sz.size.z) * s;
        if (wide > room && wide > 0.0001f) s *= room / wide;
        vis.transform.localRotation = Quaternion.identity;
        vis.transform.localScale = Vector3.one * s;
        // Centres line up in x and z, and the model's bottom is set on the original's bottom in y.
        vis.transform.localPosition = new Vector3(
            was.center.x - sz.center.x * s,
            was.min.y - sz.min.y * s,
            was.center.z - sz.center.z * s);
    }

    private static void Tint(GameObject root, Color c)
    {
        foreach (var r in root.GetComponentsInChildren<Renderer>(true))
        {
            var mats = r.sharedMaterials;
            for (int i = 0; i < mats.Length; i++)
            {
                if (mats[i] == null) continue;
                // Each material is copied first, so the template's shared materials stay
                // untouched.
                var m = new Material(mats[i]) { name = mats[i].name + "_lab" };
                var cur = m.color;
                // The colour moves 75% toward the tint and keeps its own alpha; a red channel of
                // 0.2 with a tint of 1.0 becomes 0.8.
                m.color = Color.Lerp(cur, new Color(c.r, c.g, c.b, cur.a), 0.75f);
                // _BaseColor is tinted too when the shader has it, since some shaders read it
                // instead of the main colour.
                if (m.HasProperty("_BaseColor"))
                {
                    var cur2 = m.GetColor("_BaseColor");
                    m.SetColor("_BaseColor", Color.Lerp(cur2, new Color(c.r, c.g, c.b, cur2.a), 0.75f));
                }
                m.hideFlags = HideFlags.HideAndDontSave;
                mats[i] = m;
            }
            // The array is assigned back because sharedMaterials returns a copy, so changing its
            // elements alone does not reach the renderer.
            r.sharedMaterials = mats;
        }
    }

    /// <summary>Hooks the game's product icon lookup so products in the lab's
    /// packaging are drawn with the lab's pictures.</summary>
    public static void Patch(Harmony h)
    {
        try
        {
            h.Patch(AccessTools.Method(typeof(ProductIconManager), nameof(ProductIconManager.GetIcon)),
                prefix: new HarmonyMethod(typeof(LabPack), nameof(GetIconPrefix)));
        }
        catch (Exception ex) { Kit.Log?.Warning($"{LabHost.Def.Title}: packaging pictures ({ex.Message})."); }
    }

    /// <summary>
    /// Composite icons keyed by product ID, ignoring case; cleared when a new pack icon is made,
    /// since each entry contains the old pack picture.
    /// </summary>
    private static readonly Dictionary<string, Pic> Pics =
        new Dictionary<string, Pic>(StringComparer.OrdinalIgnoreCase);

    private sealed class Pic
    {
        public Sprite Sp;
        /// <summary>
        /// Pointer of the product icon the composite was made from; a different pointer means the
        /// icon changed and the composite is rebuilt.
        /// </summary>
        public IntPtr From; // the product icon this copy was made of
    }

    private static bool GetIconPrefix(string productID, string packagingID, ref Sprite __result)
    {
        // Besides products in its own pack, the lab's products (IDs beginning with its namespace
        // and a colon) get the lab's picture when packed in "brick".
        bool mine = Def != null
            && string.Equals(packagingID, "brick", StringComparison.OrdinalIgnoreCase)
            && productID != null && LabHost.Def != null
            && productID.StartsWith(LabHost.Def.Ns + ":", StringComparison.OrdinalIgnoreCase);
        // Returning true lets the game's own GetIcon run.
        if (Def == null || (!mine && !string.Equals(packagingID, Def.ID, StringComparison.OrdinalIgnoreCase)))
            return true;
        try
        {
            var prod = Registry.GetItem<ProductDefinition>(productID);
            // Falls back from the composite to the plain pack icon, then to the product's icon.
            __result = Packed(prod) ?? _icon ?? prod?.Icon;
            // The original runs only when every fallback was null; any exception also hands the
            // call back to it.
            return __result == null;
        }
        catch { return true; }
    }

    public static void Update()
    {
        if (Def == null || _icon != null || _iconTries > 6 || Time.unscaledTime < _nextIcon) return;
        _nextIcon = Time.unscaledTime + 3f;
        _iconTries++;
        GameObject shoot = null;
        try
        {
            shoot = new GameObject(Kit.Prefix + "PackIconTemp");
            // The model is rendered far below the scene, away from the rest of the level.
            shoot.transform.position = new Vector3(0f, -520f, 0f);
            var vis = UnityEngine.Object.Instantiate(LabModels.PackSource(LabHost.Def.Pack), shoot.transform);
            vis.transform.localPosition = Vector3.zero;
            vis.transform.localRotation = Quaternion.Euler(-10f, 30f, 0f);
            var s = IconFactory.GenerateIconSprite(shoot.transform, 256, false, true, 0.8f);
            // A null sprite still counts as one attempt; the finally block removes the temporary
            // object.
            if (s == null) return;
            s.name = Kit.Prefix + "PackIcon";
            s.hideFlags = HideFlags.HideAndDontSave;
            if (s.texture != null) s.texture.hideFlags = HideFlags.HideAndDontSave;
            _icon = s;
            Def.Icon = s;
            // The pack pixels are read once here, and every composite starts from a copy of them.
            _iconPx = Read(s, out _iconW, out _iconH);
            Pics.Clear();
        }
        catch (Exception ex) { Kit.Log?.Warning($"{LabHost.Def.Title}: the {LabHost.Def.Pack.Name} picture ({ex.Message})."); }
        finally { if (shoot != null) UnityEngine.Object.Destroy(shoot); }
    }

    /// <summary>Draws the product's own icon onto a corner of the pack's
    /// picture. The result is cached per product and made again when the
    /// product's icon changes.</summary>
    private static Sprite Packed(ProductDefinition prod)
    {
        // Until Update has made the pack icon there is nothing to draw on, so the caller falls
        // back.
        if (prod == null || _iconPx == null) return null;
        var under = prod.Icon;
        if (under == null) return null;
        if (Pics.TryGetValue(prod.ID, out var got) && got.Sp != null && got.From == under.Pointer) return got.Sp;
        int iw, ih;
        var inner = Read(under, out iw, out ih);
        if (inner == null) return null;
        int W = _iconW, H = _iconH, w = iw, h = ih;
        // A copy is drawn on, so the cached pack pixels stay unchanged.
        var px = (Color32[])_iconPx.Clone();
        // The inset is 56% of the shorter side, set in 1% from the right and bottom edges. For a
        // 256 by 256 icon, side = 143.36, ox = 110.08 and oy = 2.56, so x runs 110 to 253 and y
        // runs 2 to 145.
        float side = Mathf.Min(W, H) * 0.56f;
        float ox = W - side - W * 0.01f, oy = H * 0.01f;
        for (int y = Mathf.Max(0, (int)oy); y < Mathf.Min(H, (int)(oy + side) + 1); y++)
            for (int x = Mathf.Max(0, (int)ox); x < Mathf.Min(W, (int)(ox + side) + 1); x++)
            {
                // Nearest-pixel sampling maps each destination pixel back into the product icon,
                // clamped to its edges.
                int sx = Mathf.Clamp((int)((x - ox) / side * w), 0, w - 1);
                int sy = Mathf.Clamp((int)((y - oy) / side * h), 0, h - 1);
                var src = inner[sy * w + sx];
                var bg = px[y * W + x];
                // Fully transparent source pixels are skipped; others are blended over the
                // background by their alpha.
                float a = src.a / 255f;
                if (a <= 0.001f) continue;
                px[y * W + x] = new Color32(
                    (byte)(src.r * a + bg.r * (1 - a)), (byte)(src.g * a + bg.g * (1 - a)),
                    (byte)(src.b * a + bg.b * (1 - a)), (byte)Mathf.Clamp(src.a + bg.a * (1 - a), 0, 255));
            }
        var t = new Texture2D(W, H, TextureFormat.RGBA32, false) { name = Kit.Prefix + "Packed_" + prod.ID, wrapMode = TextureWrapMode.Clamp };
        t.SetPixels32(new Il2CppStructArray<Color32>(px));
        t.Apply(false);
        t.hideFlags = HideFlags.HideAndDontSave;
        // The pack icon's pixels-per-unit is reused so the composite matches it in size.
        var s = Sprite.Create(t, new Rect(0, 0, W, H), new Vector2(0.5f, 0.5f), _icon.pixelsPerUnit);
        s.name = t.name;
        s.hideFlags = HideFlags.HideAndDontSave;
        Pics[prod.ID] = new Pic { Sp = s, From = under.Pointer };
        return s;
    }

    private static Color32[] _iconPx;
    private static int _iconW, _iconH;

    /// <summary>
    /// Copies a sprite's pixels into a managed array and returns its width and height; returns null
    /// with 0 by 0 when there is no texture.
    /// </summary>
    internal static Color32[] Read(Sprite sp, out int w, out int h)
    {
        w = h = 0;
        var tex0 = sp?.texture;
        if (tex0 == null) return null;
        Rect r = sp.textureRect;
        w = Mathf.Max(1, Mathf.RoundToInt(r.width));
        h = Mathf.Max(1, Mathf.RoundToInt(r.height));
        // The whole texture is blitted to a temporary render texture, so pixels can be read even
        // if the texture itself is not readable.
        var rt = RenderTexture.GetTemporary(tex0.width, tex0.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
        var prev = RenderTexture.active;
        try
        {
            Graphics.Blit(tex0, rt);
            RenderTexture.active = rt;
            var t = new Texture2D(w, h, TextureFormat.RGBA32, false);
            // ReadPixels reads from the active render texture, cutting out only the sprite's
            // rectangle.
            t.ReadPixels(new Rect(r.x, r.y, w, h), 0, 0);
            t.Apply(false);
            var px = t.GetPixels32();
            var arr = new Color32[px.Length];
            // Elements are copied one by one into a managed array, so later code can index and
            // Clone it without the interop array.
            for (int i = 0; i < px.Length; i++) arr[i] = px[i];
            UnityEngine.Object.Destroy(t);
            return arr;
        }
        finally
        {
            // The previous render target is restored and the temporary texture released even when
            // reading fails.
            RenderTexture.active = prev;
            RenderTexture.ReleaseTemporary(rt);
        }
    }
}
