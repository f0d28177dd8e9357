using System;
using System.Collections.Generic;
using DP_VapeLab.ZenroLix;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Equipping;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Packaging;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Product.Packaging;
using Il2CppScheduleOne.Storage;
using MelonLoader;
using S1API.Rendering;
using S1API.Items.Storable;
using UnityEngine;

namespace DP_VapeLab.DordeTia;

/// <summary>
/// This lab's own packaging, cloned from an existing one and reskinned with this lab's model.
/// </summary>
internal static class LabPack
{
    public static PackagingDefinition? Def;

    private static bool _done;
    private static float _next;

    public static bool Ready => Def != null;

    public static string? Id => LabHost.Def.Pack?.Id;

    public static Sprite? Icon => icon;

    /// <summary>
    /// Makes the packaging once the registry has its template, trying at most once a second.
    /// </summary>
    public static void TryMake()
    {
        // Checked every frame, but the registry is looked up at most once a second until the
        // packaging is made. _next is set before the lookup so a missing registry doesn't retry
        // every frame.
        if (_done || LabHost.Def.Pack == null || Time.unscaledTime < _next) return;
        _next = Time.unscaledTime + 1f;
        var spec = LabHost.Def.Pack;
        PackagingDefinition? template;
        try
        {
            if (!Singleton<Registry>.InstanceExists || !Registry.ItemExists(spec.Template)) return;
            template = Registry.GetItem<PackagingDefinition>(spec.Template);
        }
        catch { return; }
        // Set before the null check and before Make, so a missing template or a failed Make is
        // never tried again.
        _done = true;
        if (template == null)
        {
            Kit.Log?.Warning($"{LabHost.Def.Title}: no '{spec.Template}' to make the {spec.Name} from.");
            return;
        }
        try { Make(spec, template); }
        catch (Exception x) { Kit.Log?.Warning($"{LabHost.Def.Title}: the {spec.Name} couldn't be made ({x.Message})."); }
    }

    // ---- the packaging itself ----

    private static GameObject? _holder;
    private static GameObject Clone(GameObject src, string name)
    {
        // Parenting under the inactive holder keeps every clone inactive, and it survives scene
        // loads with the holder.
        var g = UnityEngine.Object.Instantiate(src, _holder!.transform); g.name = name; g.hideFlags = HideFlags.DontUnloadUnusedAsset; return g;
    }

    private static void Make(PackSpec spec, PackagingDefinition p)
    {
        // The holder stays inactive so the clones never run or show in the scene; they only serve
        // as templates for the new item.
        _holder = new GameObject(Kit.Prefix + "PackPrefabs"); _holder.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(_holder); _holder.hideFlags = HideFlags.DontUnloadUnusedAsset;

        // A copy, so the template item itself keeps its id, name and price.
        var item = UnityEngine.Object.Instantiate(p);
        item.name = spec.Id; item.ID = spec.Id; item.Name = spec.Name; item.Description = spec.Description;
        item.BasePurchasePrice = spec.Price; item.RequiresLevelToPurchase = false;
        item.hideFlags = HideFlags.DontUnloadUnusedAsset;

        if (p.Equippable != null)
        {
            var g = Clone(p.Equippable.gameObject, "Equippable_" + spec.Id);
            Reskin(g, spec);
            item.Equippable = g.GetComponent<Equippable>();
        }
        if (p.StoredItem != null)
        {
            var g = Clone(p.StoredItem.gameObject, "Stored_" + spec.Id);
            Reskin(g, spec);
            item.StoredItem = g.GetComponent<StoredItem>();
        }
        if (p.Equippable_Filled != null)
        {
            var g = Clone(p.Equippable_Filled.gameObject, "EquippableFilled_" + spec.Id);
            Reskin(g, spec);
            item.Equippable_Filled = g.GetComponent<Equippable>();
        }
        if (p.StoredItem_Filled != null)
        {
            var g = Clone(p.StoredItem_Filled.gameObject, "StoredFilled_" + spec.Id);
            Reskin(g, spec);
            item.StoredItem_Filled = g.GetComponent<StoredItem>();
        }
        if (p.FunctionalPackaging != null)
        {
            var g = Clone(p.FunctionalPackaging.gameObject, "Functional_" + spec.Id);
            Tint(g, spec.Tint);
            // FunctionalPackaging reads Definition, and would otherwise keep pointing at the
            // item it was copied from.
            var f = g.GetComponent<FunctionalPackaging>();
            if (f != null) f.Definition = item;
            item.FunctionalPackaging = f;
        }

        // Def is set only after registration. If AddToRegistry throws, Def stays null, Ready stays
        // false, and nothing retries because _done is already set.
        Registry.Instance.AddToRegistry(item);

        // Also retained in S1API's own runtime item registry.
        try
        {
            // If this type or its Retain method isn't found, the null checks skip the call without
            // a warning.
            var reg = typeof(ItemCreator).Assembly.GetType("S1API.Internal.Items.RuntimeItemDefinitionRegistry");
            reg?.GetMethod("Retain", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)
               ?.Invoke(null, new object[] { item.ID, item });
        }
        catch (Exception x) { Kit.Log?.Warning($"{LabHost.Def.Title}: couldn't pin the {spec.Name} ({x.Message})."); }

        Def = item;
        Kit.Log?.Msg($"{LabHost.Def.Title}: the {spec.Name} is ready (holds {item.Quantity}).");
    }

    /// <summary>
    /// Hides what the clone draws and puts this lab's own model in its place, fitted from
    /// its own measured bounds against the bag's.
    /// </summary>
    private static void Reskin(GameObject clone, PackSpec spec)
    {
        // The clone's box is measured before the new visual is added, so only the clone's own
        // parts count.
        var box = LabModels.LocalBounds(clone.transform, true);
        foreach (var r in clone.GetComponentsInChildren<Renderer>(true)) r.enabled = false;

        var src = LabModels.PackSource(spec);
        var have = LabModels.LocalBounds(src.transform, true);
        var visual = UnityEngine.Object.Instantiate(src, clone.transform);
        visual.name = Kit.Prefix + "PackVisual";

        // nothing to measure against: put it where it was found
        if (box.size.y < 0.001f || have.size.y < 0.001f) { visual.transform.localPosition = Vector3.zero; return; }

        // Worked example: bag height 0.2 and model height 0.1 give scale 2. With a bag of 0.1 by
        // 0.05, cap is 0.135. A model 0.1 wide would reach 0.2, so scale becomes 2 × 0.135 / 0.2 =
        // 1.35.
        float scale = box.size.y / have.size.y;                 // the axis that sets how tall the packet stands
        float cap = Mathf.Max(box.size.x, box.size.z) * 1.35f;
        float flat = Mathf.Max(have.size.x, have.size.z) * scale;
        if (flat > cap && flat > 0.0001f) scale *= cap / flat;  // equal on all axes: keeps the model's proportions
        visual.transform.localRotation = Quaternion.identity;
        visual.transform.localScale = Vector3.one * scale;
        // bottom on the bag's floor, middle where the bag's middle is
        visual.transform.localPosition = new Vector3(
            box.center.x - have.center.x * scale,
            box.min.y - have.min.y * scale,
            box.center.z - have.center.z * scale);
    }

    private static void Tint(GameObject root, Color c)
    {
        foreach (var r in root.GetComponentsInChildren<Renderer>(true))
        {
            var mats = r.sharedMaterials;
            for (int i = 0; i < mats.Length; i++)
            {
                if (mats[i] == null) continue;
                // Each slot gets its own copy, so the shared materials the game's other items use
                // are left untouched.
                var m = new Material(mats[i]) { name = mats[i]!.name + "_lab" };
                // Moves 75% of the way to the tint colour and keeps the material's own alpha.
                var old = m.color; m.color = Color.Lerp(old, new Color(c.r, c.g, c.b, old.a), 0.75f);
                // Only shaders that have _BaseColor get it; the plain color is set either way.
                if (m.HasProperty("_BaseColor"))
                {
                    var old2 = m.GetColor("_BaseColor");
                    m.SetColor("_BaseColor", Color.Lerp(old2, new Color(c.r, c.g, c.b, old2.a), 0.75f));
                }
                m.hideFlags = HideFlags.DontUnloadUnusedAsset;
                mats[i] = m;
            }
            r.sharedMaterials = mats;
        }
    }

    /// <summary>
    /// Pictures of a product wrapped in this lab's pack, by product id, with the product
    /// picture each was made from.
    /// </summary>
    private static readonly Dictionary<string, Pic> Pics = new(StringComparer.OrdinalIgnoreCase);

    private sealed class Pic
    {
        public Sprite? Sp;
        /// <summary>
        /// The native pointer of the product picture this was made from. A product whose picture
        /// changes gets a new one made.
        /// </summary>
        public IntPtr From;
    }

    /// <summary>
    /// Patches ProductIconManager.GetIcon so that this lab's products in a brick, and any
    /// product in this lab's pack, show the pack's picture with the product's stamped on it.
    /// </summary>
    public static void Patch(HarmonyLib.Harmony h)
    {
        try
        {
            var m = HarmonyLib.AccessTools.Method(typeof(ProductIconManager), nameof(ProductIconManager.GetIcon),
                null, null);
            h.Patch(m, prefix: new HarmonyLib.HarmonyMethod(typeof(LabPack), nameof(GetIconPrefix)));
        }
        catch (Exception x) { Kit.Log?.Warning($"{LabHost.Def!.Title}: packaging pictures ({x.Message})."); }
    }

    /// <summary>
    /// Returning false skips the game's own GetIcon and uses __result. Returning true lets it run,
    /// which happens for other packs, when nothing could be found, and on any error.
    /// </summary>
    private static bool GetIconPrefix(string productID, string packagingID, ref Sprite? __result)
    {
        // this lab's own product in a brick, identified by ITS namespace rather than by it being named right.
        bool ours = Def != null
            && string.Equals(packagingID, "brick", StringComparison.OrdinalIgnoreCase)
            && productID != null
            && LabHost.Def != null
            && productID.StartsWith(LabHost.Def.Ns + ":", StringComparison.OrdinalIgnoreCase);
        if (Def == null || (!ours && !string.Equals(packagingID, Def.ID, StringComparison.OrdinalIgnoreCase)))
            return true;
        try
        {
            var prod = Registry.GetItem<ProductDefinition>(productID);
            // Falls back to the plain pack picture, then to the product's own.
            __result = Packed(prod) ?? icon ?? prod?.Icon;
            return __result == null;
        }
        catch { return true; }
    }

    private static Sprite? icon;
    private static int iconTries = 0;
    private static float nextIcon;

    // the pack, rendered ONCE and kept, as the base of a product's packed picture.
    private static Color32[]? iconPx;
    private static int iconW, iconH;

    public static void Update()
    {
        // At most seven attempts, three seconds apart.
        if (Def == null || icon != null || iconTries > 6 || Time.unscaledTime < nextIcon) return;
        nextIcon = Time.unscaledTime + 3f; iconTries++;
        GameObject? holder = null;
        try
        {
            // a temporary holder, far BELOW the level, well clear of the build
            holder = new GameObject(Kit.Prefix + "PackIconTemp");
            // The holder is destroyed in finally on every path, including a null result.
            holder.transform.position = new Vector3(0f, -520f, 0f);
            var box = UnityEngine.Object.Instantiate(LabModels.PackSource(LabHost.Def.Pack!), holder.transform);
            box.transform.localPosition = Vector3.zero;
            box.transform.localRotation = Quaternion.Euler(-10f, 30f, 0f);
            // 80%, not flush against the rim
            var made = IconFactory.GenerateIconSprite(holder.transform, 256, false, true, 0.8f);
            // A null picture leaves icon unset, so the next attempt comes three seconds later.
            if (made == null) return;
            made.name = Kit.Prefix + "PackIcon";
            made.hideFlags = HideFlags.DontUnloadUnusedAsset;
            if (made.texture != null) made.texture.hideFlags = HideFlags.DontUnloadUnusedAsset;
            icon = made;
            Def.Icon = made;                                    // let the shop list have it too
            // iconPx is set only after icon, so Packed never runs while icon is null.
            iconPx = Read(made, out iconW, out iconH);          // for the stamps below
            // drop any pictures made before this icon
            Pics.Clear();
            return;
        }
        catch (Exception x) { Kit.Log?.Warning($"{LabHost.Def!.Title}: the {LabHost.Def.Pack!.Name} picture ({x.Message})."); }
        finally { if (holder != null) UnityEngine.Object.Destroy(holder); }
    }

    /// <summary>
    /// This pack's picture with the product's own stamped in its bottom-right corner,
    /// made once per product picture and kept.
    /// </summary>
    private static Sprite? Packed(ProductDefinition? prod)
    {
        if (prod == null || iconPx == null) return null;
        var sp = prod.Icon;
        if (sp == null) return null;
        // A cache hit needs the same product sprite, compared by native pointer.
        if (Pics.TryGetValue(prod.ID, out var old) && old.Sp != null && old.From == sp.Pointer) return old.Sp;
        var px = Read(sp, out int pw, out int ph);
        if (px == null) return null;
        int w = iconW, h = iconH;
        // A copy, so the pack's base pixels stay clean for the next product.
        var outPx = (Color32[])iconPx.Clone();
        // what the product's picture takes of this frame, in the bottom-right corner
        float size = Mathf.Min(w, h) * 0.56f;
        float ox = w - size - w * 0.01f, oy = h * 0.01f;
        for (int y = Mathf.Max(0, (int)oy); y < Mathf.Min(h, (int)(oy + size) + 1); y++)
            for (int x = Mathf.Max(0, (int)ox); x < Mathf.Min(w, (int)(ox + size) + 1); x++)
            {
                // Nearest-pixel sampling of the product picture; the clamp keeps the index inside
                // its pixels.
                int tx = Mathf.Clamp((int)((x - ox) / size * pw), 0, pw - 1);
                int ty = Mathf.Clamp((int)((y - oy) / size * ph), 0, ph - 1);
                var s = px[ty * pw + tx];
                var b = outPx[y * w + x];
                float a = s.a / 255f;
                // Fully transparent product pixels leave the pack showing.
                if (a <= 0.001f) continue;
                // Product over pack. Colour is weighted by the product's alpha, and alpha is
                // source plus what shows through.
                outPx[y * w + x] = new Color32(
                    (byte)(s.r * a + b.r * (1 - a)),
                    (byte)(s.g * a + b.g * (1 - a)),
                    (byte)(s.b * a + b.b * (1 - a)),
                    (byte)Mathf.Clamp(s.a + b.a * (1 - a), 0, 255));
            }
        var t = new Texture2D(w, h, TextureFormat.RGBA32, false)
        {
            name = Kit.Prefix + "Packed_" + prod.ID,
            wrapMode = TextureWrapMode.Clamp,
        };
        t.SetPixels32(new Il2CppStructArray<Color32>(outPx));
        t.Apply(false);
        t.hideFlags = HideFlags.DontUnloadUnusedAsset;
        // at the pack icon's pixels-per-unit, so the frame is the same size as the others
        var outSp = Sprite.Create(t, new Rect(0, 0, w, h), new Vector2(.5f, .5f), icon!.pixelsPerUnit);
        outSp.name = t.name;
        outSp.hideFlags = HideFlags.DontUnloadUnusedAsset;
        Pics[prod.ID] = new Pic { Sp = outSp, From = sp.Pointer };
        return outSp;
    }

    /// <summary>A sprite's own pixels, read from its rect in its texture.</summary>
    internal static Color32[]? Read(Sprite sp, out int w, out int h)
    {
        w = h = 0;
        // The texture is copied through a RenderTexture, so it can be read even when it isn't
        // marked readable.
        var src = sp?.texture; if (src == null) return null;
        // The size is never below 1, even for a zero-sized rect.
        var r = sp!.textureRect; w = Mathf.Max(1, Mathf.RoundToInt(r.width)); h = Mathf.Max(1, Mathf.RoundToInt(r.height));
        var rt = RenderTexture.GetTemporary(src.width, src.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
        var prev = RenderTexture.active;
        try
        {
            Graphics.Blit(src, rt);
            RenderTexture.active = rt;
            var tmp = new Texture2D(w, h, TextureFormat.RGBA32, false);
            // The RenderTexture has the full texture's size, so the sprite's rect can be read from
            // it at its own position.
            tmp.ReadPixels(new Rect(r.x, r.y, w, h), 0, 0);
            tmp.Apply(false);
            var arr = tmp.GetPixels32();
            var px = new Color32[arr.Length];
            // Copied into a managed array, so the pixels outlive the temporary texture.
            for (int i = 0; i < arr.Length; i++) px[i] = arr[i];
            UnityEngine.Object.Destroy(tmp);
            return px;
        }
        finally { RenderTexture.active = prev; RenderTexture.ReleaseTemporary(rt); }
    }
}
