/*
 * Builds a new packaging item at runtime and supplies its icons. It clones the packaging
 * definition named by the Lab's pack spec, replaces each cloned model's look with the Lab's sleeve
 * or tints its materials, and adds the result to the game registry. TryMake is polled until the
 * registry holds the template, runs Make at most once, and sets Def, which Update and the icon
 * prefix both wait on. Update renders the sleeve's icon and keeps its pixels; Packed blends a
 * product's picture into a copy of those pixels on demand and caches each result per product.
 * Patch must run for the prefix to answer any icon request.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using EvlaTo.ZenroLix;
using HarmonyLib;
using Il2CppScheduleOne;
using Il2CppScheduleOne.Core.Items.Framework;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Equipping;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Packaging;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Product.Packaging;
using Il2CppScheduleOne.Storage;
using UnityEngine;
using Object = UnityEngine.Object;

namespace EvlaTo.DordeTia;
// <summary>
// The Lab's own packaging: a clone of an existing packaging definition whose models are
// replaced by the Lab's sleeve, registered as a new item. It also makes the sleeve's icon,
// and the icons of products packed in it: the product's picture set into the sleeve's.
// </summary>
internal static class LabPack
{
    /// <summary>
    /// Set only at the end of Make, after the item is registered; Ready, Update and GetIconPrefix
    /// all treat null as not made yet.
    /// </summary>
    public static PackagingDefinition Def;

    /// <summary>
    /// Set once the template lookup succeeds, even if it returns null or Make throws, so TryMake
    /// attempts the build a single time.
    /// </summary>
    private static bool _done;
    private static float _next;
    /// <summary>
    /// Inactive parent of every cloned model, kept across scene loads.
    /// </summary>
    private static GameObject _holder;
    private static Sprite _icon;
    /// <summary>
    /// Update gives up after seven attempts: the counter is checked before it is raised, so values
    /// 0 through 6 each get a try.
    /// </summary>
    private static int _iconTries;
    private static float _nextIcon;
    /// <summary>
    /// The sleeve icon's pixels, read once; Packed returns null while this is null.
    /// </summary>
    private static Color32[] _iconPx;
    private static int _iconW, _iconH;

    public static bool Ready => Def != null;
    public static string Id  => LabHost.Def.Pack?.Id;
    public static Sprite Icon => _icon;

    public static void TryMake()
    {
        // Polls at most once a second; leaving before _done is set while the registry or template
        // is absent means later calls try again.
        if (_done || LabHost.Def.Pack is null || Time.unscaledTime < _next) return;
        _next = Time.unscaledTime + 1f;
        var spec = LabHost.Def.Pack;
        PackagingDefinition src;
        try
        {
            if (!Singleton<Registry>.InstanceExists || !Registry.ItemExists(spec.Template)) return;
            src = Registry.GetItem<PackagingDefinition>(spec.Template);
        }
        catch { return; }
        // Claimed before the null check and before Make, so a missing template or a failing Make
        // is reported once rather than every second.
        _done = true;
        if (src == null)
        {
            Kit.Log?.Warning($"{LabHost.Def.Title}: no '{spec.Template}' to make the {spec.Name} from.");
            return;
        }
        try { Make(spec, src); }
        catch (Exception e) { Kit.Log?.Warning($"{LabHost.Def.Title}: the {spec.Name} couldn't be made ({e.Message})."); }
    }

    private static GameObject Clone(GameObject src, string name)
    {
        // Parenting to the inactive holder keeps the clone inactive and lets it outlive scene
        // changes.
        var g = Object.Instantiate(src, _holder.transform);
        g.name = name;
        g.hideFlags = HideFlags.DontUnloadUnusedAsset;
        return g;
    }

    private static void Make(PackSpec spec, PackagingDefinition p)
    {
        // Clone depends on this holder, so it can only run once Make has reached this point.
        _holder = new GameObject(Kit.Prefix + "PackPrefabs");
        _holder.SetActive(false);
        Object.DontDestroyOnLoad(_holder);
        _holder.hideFlags = HideFlags.DontUnloadUnusedAsset;

        // Instantiate copies the template definition; any model slot skipped below keeps pointing
        // at the template's own model.
        var item = Object.Instantiate(p);
        item.name = spec.Id;
        item.ID   = spec.Id;
        item.Name = spec.Name;
        item.Description = spec.Description;
        item.BasePurchasePrice = spec.Price;
        item.RequiresLevelToPurchase = false;
        item.hideFlags = HideFlags.DontUnloadUnusedAsset;

        // Each of the four model prefabs is cloned and given the sleeve only where the template
        // has one.
        if (p.Equippable != null)
        {
            var eq = Clone(p.Equippable.gameObject, "Equippable_" + spec.Id);
            Reskin(eq, spec);
            item.Equippable = eq.GetComponent<Equippable>();
        }
        if (p.StoredItem != null)
        {
            var si = Clone(p.StoredItem.gameObject, "Stored_" + spec.Id);
            Reskin(si, spec);
            item.StoredItem = si.GetComponent<StoredItem>();
        }
        if (p.Equippable_Filled != null)
        {
            var ef = Clone(p.Equippable_Filled.gameObject, "EquippableFilled_" + spec.Id);
            Reskin(ef, spec);
            item.Equippable_Filled = ef.GetComponent<Equippable>();
        }
        if (p.StoredItem_Filled != null)
        {
            var sf = Clone(p.StoredItem_Filled.gameObject, "StoredFilled_" + spec.Id);
            Reskin(sf, spec);
            item.StoredItem_Filled = sf.GetComponent<StoredItem>();
        }
        // The functional model is tinted rather than reskinned, and its Definition is pointed at
        // the new item so it refers to this item instead of the template.
        if (p.FunctionalPackaging != null)
        {
            var fp = Clone(p.FunctionalPackaging.gameObject, "Functional_" + spec.Id);
            Tint(fp, spec.Tint);
            var f = fp.GetComponent<FunctionalPackaging>();
            if (f != null) f.Definition = item;
            item.FunctionalPackaging = f;
        }

        // If registration throws, Def stays null and TryMake logs the failure; the retention call
        // that follows can fail without stopping Def being set.
        Singleton<Registry>.Instance.AddToRegistry(item);
        try
        {
            // S1API's retention. Optional module: no method, no retention, nothing else changes.
            typeof(S1API.Items.Storable.ItemCreator).Assembly
                .GetType("S1API.Internal.Items.RuntimeItemDefinitionRegistry")?.GetMethod("Retain",
                    BindingFlags.Static | BindingFlags.NonPublic)?.Invoke(null, new object[] { item.ID, item });
        }
        catch (Exception e) { Kit.Log?.Warning($"{LabHost.Def.Title}: couldn't pin the {spec.Name} ({e.Message})."); }

        Def = item;
        Kit.Log?.Msg($"{LabHost.Def.Title}: the {spec.Name} is ready (holds {item.Quantity}).");
    }

    // ---------------------------------------------------------------- the sleeve's model
    private static void Reskin(GameObject clone, PackSpec spec)
    {
        // The template model's size is measured before its renderers are turned off; they are
        // disabled, not destroyed, so the clone's other components stay as they were.
        var bag    = LabModels.LocalBounds(clone.transform, withInactive: true);
        foreach (var r in clone.GetComponentsInChildren<Renderer>(true)) r.enabled = false;

        var src    = LabModels.PackSource(spec);
        var fitted = LabModels.LocalBounds(src.transform, withInactive: true);
        var o = Object.Instantiate(src, clone.transform);
        o.name = Kit.Prefix + "PackVisual";

        // Fitted into the item's own model: scaled to its height, no wider than 1.35 times its
        // width, centred on it and resting on its floor.
        if (bag.size.y < 0.001f || fitted.size.y < 0.001f)
        {
            // A flat model on either side would mean dividing by zero, so the sleeve is placed at
            // the origin unscaled.
            o.transform.localPosition = Vector3.zero;
            return;
        }
        // Example: template 0.2 tall and 0.1 wide, sleeve 1.0 tall and 0.8 wide: scale 0.2, limit
        // 0.135, scaled width 0.16 is over it, so scale becomes 0.2 × 0.135 / 0.16 = 0.16875.
        float scale = bag.size.y / fitted.size.y;
        float fits  = Mathf.Max(bag.size.x, bag.size.z) * 1.35f;
        float wide  = Mathf.Max(fitted.size.x, fitted.size.z) * scale;
        if (wide > fits && wide > 0.0001f) scale *= fits / wide;

        o.transform.localRotation = Quaternion.identity;
        o.transform.localScale    = Vector3.one * scale;
        // The sleeve's bounds are in its own units, so its offsets are scaled: its centre lands on
        // the template's in x and z, and its bottom on the template's floor in y.
        o.transform.localPosition = new Vector3(
            bag.center.x - fitted.center.x * scale,
            bag.min.y    - fitted.min.y    * scale,
            bag.center.z - fitted.center.z * scale);
    }

    // The clone shares the original's materials. Copy them, and tint the copy; leave the
    // original's materials alone.
    private static void Tint(GameObject root, Color c)
    {
        foreach (var r in root.GetComponentsInChildren<Renderer>(true))
        {
            // The array is edited and assigned back whole; changing an element alone would not
            // reach the renderer.
            var mats = r.sharedMaterials;
            for (int i = 0; i < mats.Length; i++)
            {
                if (mats[i] == null) continue;
                var m = new Material(mats[i]) { name = mats[i].name + "_lab" };
                var o = m.color;
                // Moves three quarters of the way to the tint, keeping the material's alpha: white
                // toward red (1,0,0) gives (1,0.25,0.25).
                m.color = Color.Lerp(o, new Color(c.r, c.g, c.b, o.a), 0.75f);
                // Shaders exposing _BaseColor get the same blend on that property too.
                if (m.HasProperty("_BaseColor"))
                {
                    var bc = m.GetColor("_BaseColor");
                    m.SetColor("_BaseColor", Color.Lerp(bc, new Color(c.r, c.g, c.b, bc.a), 0.75f));
                }
                m.hideFlags = HideFlags.DontUnloadUnusedAsset;
                mats[i] = m;
            }
            r.sharedMaterials = mats;
        }
    }

    // ---------------------------------------------------------------- its picture, and the
    //  pictures of the products packed in it
    private sealed class Pic { public Sprite Sp; public IntPtr From; }
    /// <summary>
    /// Keyed by product ID, case-insensitive; From holds the pointer of the product picture each
    /// composite was made from.
    /// </summary>
    private static readonly Dictionary<string, Pic> Pics = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// On failure only a warning is logged and every icon comes from the game's own method.
    /// </summary>
    public static void Patch(Harmony h)
    {
        try
        {
            h.Patch(AccessTools.Method(typeof(ProductIconManager), nameof(ProductIconManager.GetIcon)),
                prefix: new HarmonyMethod(typeof(LabPack), nameof(GetIconPrefix)));
        }
        catch (Exception e) { Kit.Log?.Warning(LabHost.Def.Title + ": packaging pictures (" + e.Message + ")."); }
    }

    // <summary>
    // Answers the icon for the sleeve's own packaging, and for this Lab's products in a brick:
    // the product's picture set into the sleeve's, else the sleeve's, else the product's. Where
    // none is there, the game's own method runs.
    // </summary>
    private static bool GetIconPrefix(string productID, string packagingID, ref Sprite __result)
    {
        // True for this Lab's products, those whose ID starts with its namespace and a colon, when
        // packed in a brick.
        bool asAProduct = Def != null && string.Equals(packagingID, "brick", StringComparison.OrdinalIgnoreCase)
                                      && productID != null && LabHost.Def != null
                                      && productID.StartsWith(LabHost.Def.Ns + ":", StringComparison.OrdinalIgnoreCase);
        // Anything other than those products or the Lab's own packaging is left to the game's
        // method.
        if (Def == null || !asAProduct && !string.Equals(packagingID, Def.ID, StringComparison.OrdinalIgnoreCase)) return true;
        try
        {
            var prod = Registry.GetItem<ProductDefinition>(productID);
            // Each fallback covers a missing step: no sleeve pixels or product picture yet, then
            // no sleeve icon yet.
            __result = Packed(prod) ?? _icon ?? prod?.Icon;
            // Returning false makes Harmony skip the original and use __result.
            return __result == null; // no picture: the game's own
        }
        catch { return true; }
    }

    // renders the sleeve's icon once the item exists; a few tries, a few seconds apart
    public static void Update()
    {
        // Stops once the icon exists or after the seventh attempt; a null sprite or an exception
        // waits three seconds for the next.
        if (Def == null || _icon != null || _iconTries > 6 || Time.unscaledTime < _nextIcon) return;
        _nextIcon = Time.unscaledTime + 3f;
        _iconTries++;
        GameObject rig = null;
        try
        {
            rig = new GameObject(Kit.Prefix + "PackIconTemp");
            // The temporary model sits far below the play area while it is rendered, and the
            // finally block removes it either way.
            rig.transform.position = new Vector3(0f, -520f, 0f);
            var o = Object.Instantiate(LabModels.PackSource(LabHost.Def.Pack), rig.transform);
            o.transform.localPosition = Vector3.zero;
            o.transform.localRotation = Quaternion.Euler(-10f, 30f, 0f);
            var sp = S1API.Rendering.IconFactory.GenerateIconSprite(rig.transform, 256, false, true, 0.8f);
            if (sp == null) return;
            sp.name = Kit.Prefix + "PackIcon";
            sp.hideFlags = HideFlags.DontUnloadUnusedAsset;
            if (sp.texture != null) sp.texture.hideFlags = HideFlags.DontUnloadUnusedAsset;
            _icon = sp;
            Def.Icon = sp;
            _iconPx = Read(sp, out _iconW, out _iconH);
            // Composites built from older sleeve pixels are dropped so they are rebuilt from
            // these.
            Pics.Clear();
        }
        catch (Exception e) { Kit.Log?.Warning($"{LabHost.Def.Title}: the {LabHost.Def.Pack.Name} picture ({e.Message})."); }
        finally { if (rig != null) Object.Destroy(rig); }
    }

    private static Sprite Packed(ProductDefinition prod)
    {
        if (prod == null || _iconPx == null) return null;
        var basePic = prod.Icon;
        if (basePic == null) return null;
        // A cached composite is reused only while it still exists and the product's picture is the
        // same object it was made from.
        if (Pics.TryGetValue(prod.ID, out var have) && have.Sp != null && have.From == basePic.Pointer) return have.Sp;

        var mine = Read(basePic, out int pw, out int ph);
        if (mine == null) return null;
        int w = _iconW, h = _iconH;
        var px = (Color32[])_iconPx.Clone();
        // the product's picture, badged into the sleeve's bottom-right corner at a little over
        // half its size: alpha over the sleeve
        float size = Mathf.Min(w, h) * 0.56f;
        // Example for a 256×256 icon: size 143.36, px0 = 256 − 143.36 − 2.56 = 110.08, py0 = 2.56;
        // texture rows count up from the bottom, so the badge sits bottom-right.
        float px0 = w - size - w * 0.01f;
        float py0 = h * 0.01f;
        for (int y = Mathf.Max(0, (int)py0); y < Mathf.Min(h, (int)(py0 + size) + 1); y++)
        {
            for (int x = Mathf.Max(0, (int)px0); x < Mathf.Min(w, (int)(px0 + size) + 1); x++)
            {
                // Nearest-pixel sampling: the badge square is mapped onto the product picture's
                // full width and height, clamped to stay inside it.
                int sx = Mathf.Clamp((int)((x - px0) / size * pw), 0, pw - 1);
                int sy = Mathf.Clamp((int)((y - py0) / size * ph), 0, ph - 1);
                var s = mine[sy * pw + sx];
                var d = px[y * w + x];
                // Fully transparent product pixels leave the sleeve untouched. Example: a = 0.5,
                // product red 200 over sleeve red 100 gives 150.
                float a = s.a / 255f;
                if (a <= 0.001f) continue;
                px[y * w + x] = new Color32(
                    (byte)(s.r * a + d.r * (1 - a)),
                    (byte)(s.g * a + d.g * (1 - a)),
                    (byte)(s.b * a + d.b * (1 - a)),
                    (byte)Mathf.Clamp(s.a + d.a * (1 - a), 0, 255));
            }
        }
        var comp = new Texture2D(w, h, TextureFormat.RGBA32, false) { name = Kit.Prefix + "Packed_" + prod.ID, wrapMode = TextureWrapMode.Clamp };
        comp.SetPixels32(new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Color32>(px));
        comp.Apply(false);
        comp.hideFlags = HideFlags.DontUnloadUnusedAsset;
        // Uses the sleeve icon's pixels-per-unit and a centred pivot, so the composite matches the
        // sleeve icon's size and pivot.
        var sp = Sprite.Create(comp, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f), _icon.pixelsPerUnit) as Sprite;
        sp.name = comp.name;
        sp.hideFlags = HideFlags.DontUnloadUnusedAsset;
        Pics[prod.ID] = new Pic { Sp = sp, From = basePic.Pointer };
        return sp;
    }

    // a sprite's pixels, read through a render texture so its texture needn't be readable
    internal static Color32[] Read(Sprite sp, out int w, out int h)
    {
        // Both outputs are zero on any early return.
        w = h = 0;
        var t = sp?.texture;
        if (t == null) return null;
        Rect rr = sp.textureRect;
        // Size comes from the sprite's rectangle, at least 1, so a sprite packed into a larger
        // texture reads only its own region.
        w = Mathf.Max(1, Mathf.RoundToInt(rr.width));
        h = Mathf.Max(1, Mathf.RoundToInt(rr.height));
        var rt = RenderTexture.GetTemporary(t.width, t.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
        // The active render texture is saved; the finally block restores it and releases the
        // temporary one even if reading throws.
        var prev = RenderTexture.active;
        try
        {
            Graphics.Blit(t, rt);
            RenderTexture.active = rt;
            var one = new Texture2D(w, h, TextureFormat.RGBA32, false);
            // ReadPixels reads from the active render texture at the sprite's offset in the full
            // texture.
            one.ReadPixels(new Rect(rr.x, rr.y, w, h), 0, 0);
            one.Apply(false);
            var arr = one.GetPixels32();
            var px  = new Color32[arr.Length];
            // Copied into a plain managed array that callers index and clone.
            for (int i = 0; i < arr.Length; i++) px[i] = arr[i];
            UnityEngine.Object.Destroy(one);
            return px;
        }
        finally { RenderTexture.active = prev; RenderTexture.ReleaseTemporary(rt); }
    }
}
