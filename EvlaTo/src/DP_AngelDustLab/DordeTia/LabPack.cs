using HarmonyLib;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Equipping;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Packaging;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Product.Packaging;
using Il2CppScheduleOne.Storage;
using UnityEngine;
using DP_AngelDustLab.ZenroLix;

namespace DP_AngelDustLab.DordeTia;

/// <summary>
/// A packaging made by cloning an existing one from the registry: its models are swapped for this lab's own, its
/// functional part is tinted, and it gets an icon of its own. Products shown in it get a picture of the package with
/// the product's own icon laid in a corner.
/// </summary>
internal static class LabPack
{
    /// <summary>
    /// Null until the clone is registered; while it is null, GetIconPrefix always lets the game's
    /// own lookup run.
    /// </summary>
    public static PackagingDefinition Def;

    public static bool Ready => Def != null;

    public static string Id => LabHost.Def.Pack?.Id;

    public static Sprite Icon => _icon;

    private static bool _done;
    private static float _next;
    private static GameObject _holder;
    private static Sprite _icon;
    /// <summary>
    /// Update tries the icon at most 7 times, 3 seconds apart; a later try runs only while _icon is
    /// still null.
    /// </summary>
    private static int _iconTries;
    private static float _nextIcon;
    private static Color32[] _iconPx;
    private static int _iconW, _iconH;

    // One picture per product, kept for as long as the product's icon stays the same.
    private static readonly System.Collections.Generic.Dictionary<string, Pic> Pics =
        new System.Collections.Generic.Dictionary<string, Pic>(System.StringComparer.OrdinalIgnoreCase);

    private sealed class Pic
    {
        public Sprite Sp;
        /// <summary>
        /// The native pointer of the product icon this picture was drawn from; a different pointer
        /// means the icon was replaced, so the picture is drawn again.
        /// </summary>
        public System.IntPtr From;
    }

    /// <summary>
    /// Called repeatedly: checks at most once a second until the template can be read, then makes
    /// the packaging at most once.
    /// </summary>
    public static void TryMake()
    {
        if (_done || LabHost.Def.Pack == null) return;
        if (Time.unscaledTime < _next) return;
        _next = Time.unscaledTime + 1f;

        var spec = LabHost.Def.Pack;

        PackagingDefinition src;
        try
        {
            // Before the registry exists, this returns without setting _done, so a later call
            // tries again.
            if (!Singleton<Registry>.InstanceExists || !Registry.ItemExists(spec.Template)) return;
            src = Registry.GetItem<PackagingDefinition>(spec.Template);
        }
        catch { return; }

        _done = true;   // made or failed: either way, only tried once

        if (src == null)
        {
            Kit.Log?.Warning($"{LabHost.Def.Title}: no '{spec.Template}' to make the {spec.Name} from.");
            return;
        }

        try
        {
            Make(spec, src);
        }
        catch (System.Exception e)
        {
            Kit.Log?.Warning($"{LabHost.Def.Title}: the {spec.Name} couldn't be made ({e.Message}).");
        }
    }

    // A clone of a prefab under the inactive holder, kept from being unloaded.
    private static GameObject Clone(GameObject src, string name)
    {
        // Under the inactive holder the clone's components stay dormant and it isn't shown.
        var g = Object.Instantiate(src, _holder.transform);
        g.name = name;
        g.hideFlags = HideFlags.DontUnloadUnusedAsset;
        return g;
    }

    private static void Make(PackSpec spec, PackagingDefinition p)
    {
        // The holder is inactive and kept across scene loads, so every clone under it outlives the
        // scene it was made in.
        _holder = new GameObject(Kit.Prefix + "PackPrefabs");
        _holder.SetActive(false);
        Object.DontDestroyOnLoad(_holder);
        _holder.hideFlags = HideFlags.DontUnloadUnusedAsset;

        // A copy, so the template definition itself keeps its own ID, name and models.
        var def = Object.Instantiate(p);
        def.name = spec.Id;
        def.ID = spec.Id;
        def.Name = spec.Name;
        def.Description = spec.Description;
        def.BasePurchasePrice = spec.Price;
        def.RequiresLevelToPurchase = false;
        def.hideFlags = HideFlags.DontUnloadUnusedAsset;

        if (p.Equippable != null)
        {
            var g = Clone(p.Equippable.gameObject, "Equippable_" + spec.Id);
            Reskin(g, spec);
            def.Equippable = g.GetComponent<Equippable>();
        }
        if (p.StoredItem != null)
        {
            var g = Clone(p.StoredItem.gameObject, "Stored_" + spec.Id);
            Reskin(g, spec);
            def.StoredItem = g.GetComponent<StoredItem>();
        }
        if (p.Equippable_Filled != null)
        {
            var g = Clone(p.Equippable_Filled.gameObject, "EquippableFilled_" + spec.Id);
            Reskin(g, spec);
            def.Equippable_Filled = g.GetComponent<Equippable>();
        }
        if (p.StoredItem_Filled != null)
        {
            var g = Clone(p.StoredItem_Filled.gameObject, "StoredFilled_" + spec.Id);
            Reskin(g, spec);
            def.StoredItem_Filled = g.GetComponent<StoredItem>();
        }

        // The functional packaging is a tinted copy of the template's, pointed at the new definition.
        if (p.FunctionalPackaging != null)
        {
            var g = Clone(p.FunctionalPackaging.gameObject, "Functional_" + spec.Id);
            Tint(g, spec.Tint);       // so it doesn't look like the packaging it was cloned from
            var f = g.GetComponent<FunctionalPackaging>();
            if (f != null) f.Definition = def;
            def.FunctionalPackaging = f;
        }

        // If this throws, Def stays null and, with _done already set, nothing tries again.
        Singleton<Registry>.Instance.AddToRegistry(def);

        // Also retained in S1API's runtime item registry, when that is there.
        try
        {
            var rr = typeof(S1API.Items.Storable.ItemCreator).Assembly
                .GetType("S1API.Internal.Items.RuntimeItemDefinitionRegistry");
            // If the type or method isn't found, the null-conditional chain does nothing and no
            // warning is logged.
            rr?.GetMethod("Retain", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)
              ?.Invoke(null, new object[] { def.ID, def });
        }
        catch (System.Exception e)
        {
            Kit.Log?.Warning($"{LabHost.Def.Title}: couldn't pin the {spec.Name} ({e.Message}).");
        }

        Def = def;
        Kit.Log?.Msg($"{LabHost.Def.Title}: the {spec.Name} is ready (holds {def.Quantity}).");
    }

    /// <summary>
    /// Hides the clone's own renderers and puts this package's model in their place: scaled to the clone's height
    /// (and no more than 1.35 times as wide as the clone), standing on the clone's bottom and centred over it.
    /// </summary>
    private static void Reskin(GameObject clone, PackSpec spec)
    {
        var b = LabModels.LocalBounds(clone.transform, nonEmpty: true);     // the clone's visual, before hiding it

        foreach (var r in clone.GetComponentsInChildren<Renderer>(true)) r.enabled = false;

        var src = LabModels.PackSource(spec);
        var sb = LabModels.LocalBounds(src.transform, nonEmpty: true);      // the model that replaces it

        var inst = Object.Instantiate(src, clone.transform);
        inst.name = Kit.Prefix + "PackVisual";

        // With no usable height the scale can't be found, so the model is left at the clone's
        // origin at its own scale.
        if (b.size.y < 0.001f || sb.size.y < 0.001f)
        {
            inst.transform.localPosition = Vector3.zero;
            return;
        }

        // A clone 0.2 high and a model 0.5 high give f = 0.4.
        float f = b.size.y / sb.size.y;

        // Not much wider than what it replaces.
        float have = Mathf.Max(b.size.x, b.size.z) * 1.35f;
        float want = Mathf.Max(sb.size.x, sb.size.z) * f;
        if (want > have && want > 0.0001f) f *= have / want;

        inst.transform.localRotation = Quaternion.identity;
        inst.transform.localScale = Vector3.one * f;
        // The model's own centre and bottom are scaled by f and taken away, so its scaled bottom
        // lands on the clone's bottom.
        inst.transform.localPosition = new Vector3(
            b.center.x - sb.center.x * f,
            b.min.y - sb.min.y * f,
            b.center.z - sb.center.z * f);
    }

    /// <summary>
    /// Replaces a prefab's materials with tinted copies: their colour (and base colour, where they have one) is moved
    /// three quarters of the way to the given colour, keeping its own alpha.
    /// </summary>
    private static void Tint(GameObject root, UnityEngine.Color c)
    {
        foreach (var r in root.GetComponentsInChildren<MeshRenderer>(true))
        {
            var mats = r.sharedMaterials;
            for (int i = 0; i < mats.Length; i++)
            {
                if (mats[i] == null) continue;
                // Each material is copied, so the template's shared materials keep their colour.
                var m = new UnityEngine.Material(mats[i]) { name = mats[i].name + "_lab" };
                var col = m.color;
                m.color = UnityEngine.Color.Lerp(col, new UnityEngine.Color(c.r, c.g, c.b, col.a), 0.75f);
                if (m.HasProperty("_BaseColor"))
                {
                    var bc = m.GetColor("_BaseColor");
                    m.SetColor("_BaseColor", UnityEngine.Color.Lerp(bc, new UnityEngine.Color(c.r, c.g, c.b, bc.a), 0.75f));
                }
                m.hideFlags = UnityEngine.HideFlags.HideAndDontSave;
                mats[i] = m;
            }
            r.sharedMaterials = mats;
        }
    }

    /// <summary>
    /// Hooks the game's product icon lookup so that products in this package, and this lab's own products in a
    /// brick, are shown with this package's picture.
    /// </summary>
    public static void Patch(HarmonyLib.Harmony h)
    {
        try
        {
            var m = AccessTools.Method(typeof(ProductIconManager), "GetIcon");
            h.Patch(m, prefix: new HarmonyMethod(typeof(LabPack), nameof(GetIconPrefix)));
        }
        catch (System.Exception e)
        {
            Kit.Log?.Warning($"{LabHost.Def.Title}: packaging pictures ({e.Message}).");
        }
    }

    /// <summary>The product in this package: its own picture in the package, else the package's, else the product's.
    /// The game's own lookup runs only when none of them is there.</summary>
    private static bool GetIconPrefix(string productID, string packagingID, ref UnityEngine.Sprite __result)
    {
        // This lab's products, whose IDs start with its namespace and a colon, get the package
        // picture in a brick too.
        bool ownInBrick = Def != null
            && string.Equals(packagingID, "brick", System.StringComparison.OrdinalIgnoreCase)
            && productID != null && LabHost.Def != null
            && productID.StartsWith(LabHost.Def.Ns + ":", System.StringComparison.OrdinalIgnoreCase);

        // Returning true lets the game's own lookup run.
        if (Def == null
            || (!ownInBrick && !string.Equals(packagingID, Def.ID, System.StringComparison.OrdinalIgnoreCase))) return true;

        try
        {
            var prod = Registry.GetItem<ProductDefinition>(productID);
            __result = Packed(prod) ?? _icon ?? prod?.Icon;
            // The game's lookup is skipped only when a sprite was found.
            return __result == null;
        }
        catch { return true; }
    }

    public static void Update()
    {
        if (Def == null || _icon != null || _iconTries > 6 || Time.unscaledTime < _nextIcon) return;
        _nextIcon = Time.unscaledTime + 3f;
        _iconTries++;

        GameObject rigHolder = null;
        try
        {
            rigHolder = new GameObject(Kit.Prefix + "PackIconTemp");
            // The rig is destroyed in the finally block whether the icon is made, fails or the
            // factory returns null.
            rigHolder.transform.position = new Vector3(0f, -520f, 0f);

            var we = Object.Instantiate(LabModels.PackSource(LabHost.Def.Pack), rigHolder.transform);
            we.transform.localPosition = Vector3.zero;
            we.transform.localRotation = Quaternion.Euler(-10f, 30f, 0f);

            var s = S1API.Rendering.IconFactory.GenerateIconSprite(rigHolder.transform, 256, false, true, 0.8f);
            // A null sprite counts as one failed try; the next comes 3 seconds later.
            if (s == null) return;

            s.name = Kit.Prefix + "PackIcon";
            s.hideFlags = HideFlags.DontUnloadUnusedAsset;
            if (s.texture != null) s.texture.hideFlags = HideFlags.DontUnloadUnusedAsset;
            _icon = s;
            Def.Icon = s;
            _iconPx = Read(s, out _iconW, out _iconH);
            Pics.Clear();   // pictures made before were drawn without this icon
        }
        catch (System.Exception e)
        {
            Kit.Log?.Warning($"{LabHost.Def.Title}: the {LabHost.Def.Pack.Name} picture ({e.Message}).");
        }
        finally
        {
            if (rigHolder != null) Object.Destroy(rigHolder);
        }
    }

    /// <summary>
    /// The package's picture with the product's own icon laid in its lower right corner - or null when there's no
    /// package picture or product icon to draw from. Made once per product and kept while the product's icon stays
    /// the same.
    /// </summary>
    private static Sprite Packed(ProductDefinition prod)
    {
        if (prod == null || _iconPx == null) return null;

        var icon = prod.Icon;
        if (icon == null) return null;

        // A cached picture is reused only while the product's icon is the same object it was drawn
        // from.
        if (Pics.TryGetValue(prod.ID, out var known)
            && known.Sp != null && known.From == icon.Pointer) return known.Sp;

        var src = Read(icon, out int sw, out int sh);
        if (src == null) return null;

        const float side = 0.56f;   // the product icon's share of the package picture
        int w = _iconW, h = _iconH;

        var px = (Color32[])_iconPx.Clone();
        // For a 256×256 package picture: s = 143.36, ox = 110.08, oy = 2.56. Texture rows start at
        // the bottom, so this is the lower right corner.
        float s = Mathf.Min(w, h) * side;
        float ox = w - s - w * 0.01f;
        float oy = h * 0.01f;

        // The +1 takes in the partly covered last row and column, and the bounds keep both inside
        // the picture.
        for (int y = Mathf.Max(0, (int)oy); y < Mathf.Min(h, (int)(oy + s) + 1); y++)
        for (int x = Mathf.Max(0, (int)ox); x < Mathf.Min(w, (int)(ox + s) + 1); x++)
        {
            // Nearest-pixel sampling: each covered pixel maps back to one pixel of the product
            // icon, clamped to its edges.
            int sx = Mathf.Clamp((int)((x - ox) / s * sw), 0, sw - 1);
            int sy = Mathf.Clamp((int)((y - oy) / s * sh), 0, sh - 1);

            var t = src[sy * sw + sx];
            var b = px[y * w + x];
            // Source-over blending: a transparent icon pixel leaves the package showing, and at
            // alpha 128 each contributes about half.
            float a = t.a / 255f;
            if (a <= 0.001f) continue;

            px[y * w + x] = new Color32(
                (byte)(t.r * a + b.r * (1f - a)),
                (byte)(t.g * a + b.g * (1f - a)),
                (byte)(t.b * a + b.b * (1f - a)),
                (byte)Mathf.Clamp(t.a + b.a * (1f - a), 0, 255));
        }

        var tex = new Texture2D(w, h, TextureFormat.RGBA32, false)
        {
            name = Kit.Prefix + "Packed_" + prod.ID,
            wrapMode = TextureWrapMode.Clamp
        };
        var t2 = tex;   // Il2Cpp wants its own array type, not a plain C# one
        t2.SetPixels32(new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Color32>(px));
        t2.Apply(false);
        tex.hideFlags = HideFlags.HideAndDontSave;

        // Same pixels-per-unit as the package picture, so both show at the same size.
        var sp = Sprite.Create(tex, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f), _icon.pixelsPerUnit);
        sp.name = tex.name;
        sp.hideFlags = HideFlags.HideAndDontSave;

        // Keyed case-insensitively by product ID, so one picture is kept per product.
        Pics[prod.ID] = new Pic { Sp = sp, From = icon.Pointer };
        return sp;
    }

    /// <summary>
    /// A sprite's pixels, copied through a render texture (so a texture that can't be read directly works too) and
    /// cut to the sprite's own rectangle.
    /// </summary>
    internal static Color32[] Read(Sprite sp, out int w, out int h)
    {
        w = h = 0;
        var tex = sp?.texture;
        if (tex == null) return null;

        var rect = sp.textureRect;
        // A rectangle that rounds to zero still gives a 1×1 read.
        w = Mathf.Max(1, Mathf.RoundToInt(rect.width));
        h = Mathf.Max(1, Mathf.RoundToInt(rect.height));

        // The whole texture is blitted to a render texture because ReadPixels reads from the
        // active render texture. It works even when the texture itself can't be read.
        var rt = RenderTexture.GetTemporary(tex.width, tex.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
        var prev = RenderTexture.active;
        try
        {
            Graphics.Blit(tex, rt);
            RenderTexture.active = rt;
            var tmp = new Texture2D(w, h, TextureFormat.RGBA32, false);
            // The sprite's rectangle is cut out at its texture position, so sprites packed on an
            // atlas read only their own pixels.
            tmp.ReadPixels(new Rect(rect.x, rect.y, w, h), 0, 0);
            tmp.Apply(false);

            var read = tmp.GetPixels32();
            var px = new Color32[read.Length];
            // Copied into a plain managed array before the temporary texture is destroyed.
            for (int i = 0; i < read.Length; i++) px[i] = read[i];
            Object.Destroy(tmp);
            return px;
        }
        finally
        {
            // The previous render target is put back and the temporary one released, even when
            // reading throws.
            RenderTexture.active = prev;
            RenderTexture.ReleaseTemporary(rt);
        }
    }
}
