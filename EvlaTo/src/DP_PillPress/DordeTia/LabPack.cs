/*
 * Builds a custom packaging item at runtime by copying a packaging definition the registry already
 * has, swapping the pack's model and tint onto clones of its prefabs, and registering the copy.
 * TryMake is polled until the template exists and then runs Make once. After Def is set, Update
 * renders the pack's icon and keeps its pixels, which Packed uses to lay each product's icon over
 * the pack picture. Patch installs GetIconPrefix ahead of ProductIconManager.GetIcon, so icon
 * requests for this pack, or for a brick of this Lab's products, are answered from those pictures.
 * The cloned prefabs all sit under one inactive holder that survives scene loads.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using DP_PillPress.ZenroLix;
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
using UnityEngine;

namespace DP_PillPress.DordeTia
{
    // A Lab's pack is a packaging definition copied from one the game already
    // has, given its own id, name, description, price, model, tint and
    // picture, and registered once.
    internal static class LabPack
    {
        /// <summary>
        /// Set only at the very end of Make, after registration, so a null Def means the pack does
        /// not exist yet; Ready, GetIconPrefix and Update all depend on this.
        /// </summary>
        public static PackagingDefinition Def;
        /// <summary>
        /// Once set, TryMake never runs Make again, even if the template was missing or Make threw.
        /// </summary>
        private static bool _done;
        private static float _next;
        /// <summary>
        /// Created by Make before any Clone call; Clone parents every copy under it and would fail
        /// if it were still null.
        /// </summary>
        private static GameObject _holder;

        public static bool Ready => Def != null;
        public static string Id => LabHost.Def.Pack?.Id;

        // Polled; makes the pack once the registry holds its template.
        public static void TryMake()
        {
            if (_done || LabHost.Def.Pack == null || Time.unscaledTime < _next) return;
            // The throttle is moved forward before the registry checks, so a registry that is not
            // ready is asked at most once a second.
            _next = Time.unscaledTime + 1f;
            var spec = LabHost.Def.Pack;
            PackagingDefinition template;
            try
            {
                // Returning here, or from the catch below, leaves _done false, so the lookup is
                // tried again on a later poll.
                if (!Singleton<Registry>.InstanceExists || !Registry.ItemExists(spec.Template)) return;
                template = Registry.GetItem<PackagingDefinition>(spec.Template);
            }
            catch { return; }
            // Set before the null check and before Make, so a missing template or a failed build
            // is logged once and not retried.
            _done = true;
            if (template == null)
            {
                Kit.Log?.Warning($"{LabHost.Def.Title}: no '{spec.Template}' to make the {spec.Name} from.");
                return;
            }
            try { Make(spec, template); }
            catch (Exception ex) { Kit.Log?.Warning($"{LabHost.Def.Title}: the {spec.Name} couldn't be made ({ex.Message})."); }
        }

        private static GameObject Clone(GameObject src, string name)
        {
            // Because the holder is inactive, each clone is inactive in the hierarchy and stays
            // out of the world while still serving as a prefab.
            var g = GameObject.Instantiate(src, _holder.transform);
            g.name = name;
            // Stops the clone from being freed when unused assets are unloaded, since no scene
            // object refers to it.
            g.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return g;
        }

        private static void Make(PackSpec spec, PackagingDefinition template)
        {
            _holder = new GameObject(Kit.Prefix + "PackPrefabs");
            _holder.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(_holder);
            _holder.hideFlags = HideFlags.DontUnloadUnusedAsset;

            // Instantiating the template gives a separate definition, so the edits below leave the
            // game's own packaging unchanged.
            var d = GameObject.Instantiate(template);
            d.name = spec.Id;
            d.ID = spec.Id;
            d.Name = spec.Name;
            d.Description = spec.Description;
            d.BasePurchasePrice = spec.Price;
            d.RequiresLevelToPurchase = false;
            d.hideFlags = HideFlags.DontUnloadUnusedAsset;

            // Each prefab slot copied from the template is replaced only when the template has
            // one; otherwise the slot stays as the template had it.
            if (template.Equippable != null)
            {
                var g = Clone(template.Equippable.gameObject, "Equippable_" + spec.Id);
                Reskin(g, spec);
                // The slot takes the component on the clone's root; if the root lacks one, the
                // slot ends up null.
                d.Equippable = g.GetComponent<Equippable>();
            }
            if (template.StoredItem != null)
            {
                var g = Clone(template.StoredItem.gameObject, "Stored_" + spec.Id);
                Reskin(g, spec);
                d.StoredItem = g.GetComponent<StoredItem>();
            }
            if (template.Equippable_Filled != null)
            {
                var g = Clone(template.Equippable_Filled.gameObject, "EquippableFilled_" + spec.Id);
                Reskin(g, spec);
                d.Equippable_Filled = g.GetComponent<Equippable>();
            }
            if (template.StoredItem_Filled != null)
            {
                var g = Clone(template.StoredItem_Filled.gameObject, "StoredFilled_" + spec.Id);
                Reskin(g, spec);
                d.StoredItem_Filled = g.GetComponent<StoredItem>();
            }
            // The functional prefab is tinted rather than reskinned, and its Definition is pointed
            // at the new copy so it refers to this pack and not the template.
            if (template.FunctionalPackaging != null)
            {
                var g = Clone(template.FunctionalPackaging.gameObject, "Functional_" + spec.Id);
                Tint(g, spec.Tint);
                var f = g.GetComponent<FunctionalPackaging>();
                if (f != null) f.Definition = d;
                d.FunctionalPackaging = f;
            }

            Singleton<Registry>.Instance.AddToRegistry(d);
            try
            {
                // Calls S1API's non-public Retain(id, definition) by reflection; if the type or
                // method is not found, the null-conditional chain does nothing and no warning
                // appears.
                typeof(S1API.Items.Storable.ItemCreator).Assembly
                    .GetType("S1API.Internal.Items.RuntimeItemDefinitionRegistry")
                    ?.GetMethod("Retain", BindingFlags.Static | BindingFlags.NonPublic)
                    ?.Invoke(null, new object[] { d.ID, d });
            }
            catch (Exception ex) { Kit.Log?.Warning($"{LabHost.Def.Title}: couldn't pin the {spec.Name} ({ex.Message})."); }
            // Reached only if AddToRegistry did not throw; otherwise Def stays null and TryMake
            // logs the exception.
            Def = d;
            Kit.Log?.Msg($"{LabHost.Def.Title}: the {spec.Name} is ready (holds {d.Quantity}).");
        }

        // Hides the template's own renderers and puts the pack's model in
        // their place, scaled to the same height (and not much wider), set on
        // the same floor and centred.
        private static void Reskin(GameObject clone, PackSpec spec)
        {
            // The template's bounds are measured before its renderers are disabled, and the new
            // model is fitted to them.
            var have = LabModels.LocalBounds(clone.transform, true);
            foreach (var r in clone.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
            var src = LabModels.PackSource(spec);
            var want = LabModels.LocalBounds(src.transform, true);
            var v = GameObject.Instantiate(src, clone.transform);
            v.name = Kit.Prefix + "PackVisual";
            // If either height is near zero, no scale can be derived, so the model is placed at
            // the origin with its own scale.
            if (have.size.y < 0.001f || want.size.y < 0.001f)
            {
                v.transform.localPosition = Vector3.zero;
                return;
            }
            // The scale matches heights and then limits width to 1.35 times the template's; e.g.
            // heights 0.2 and 0.5 give 0.4, template x/z 0.1/0.15 give maxWide 0.2025, model width
            // 0.6 scales to 0.24, so scale becomes 0.4×0.84375=0.3375.
            float scale = have.size.y / want.size.y;
            float maxWide = Mathf.Max(have.size.x, have.size.z) * 1.35f;
            float wide = Mathf.Max(want.size.x, want.size.z) * scale;
            if (wide > maxWide && wide > 0.0001f) scale *= maxWide / wide;
            v.transform.localRotation = Quaternion.identity;
            v.transform.localScale = Vector3.one * scale;
            // Aligns the scaled model's x and z centres with the template's and rests its lowest
            // point on the template's floor.
            v.transform.localPosition = new Vector3(
                have.center.x - want.center.x * scale,
                have.min.y - want.min.y * scale,
                have.center.z - want.center.z * scale);
        }

        // Gives every renderer its own copies of its materials, moved most of
        // the way toward the pack's tint.
        private static void Tint(GameObject root, Color c)
        {
            foreach (var r in root.GetComponentsInChildren<Renderer>(true))
            {
                var mats = r.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                {
                    if (mats[i] == null) continue;
                    // Each material is copied so that the template's shared materials, used by the
                    // game's own items, keep their colour.
                    var m = new Material(mats[i]) { name = mats[i].name + "_lab" };
                    var was = m.color;
                    // Moves the colour 75% of the way to the tint and keeps the original alpha;
                    // e.g. red (1,0,0) toward blue gives (0.25,0,0.75).
                    m.color = Color.Lerp(was, new Color(c.r, c.g, c.b, was.a), 0.75f);
                    // Shaders that read _BaseColor instead of the main colour are tinted as well,
                    // with the same blend.
                    if (m.HasProperty("_BaseColor"))
                    {
                        var b = m.GetColor("_BaseColor");
                        m.SetColor("_BaseColor", Color.Lerp(b, new Color(c.r, c.g, c.b, b.a), 0.75f));
                    }
                    m.hideFlags = HideFlags.DontUnloadUnusedAsset;
                    mats[i] = m;
                }
                // The edited array must be assigned back for the renderer to use the new
                // materials.
                r.sharedMaterials = mats;
            }
        }

        // For our pack's id, or for one of this Lab's products asked for as a
        // brick, the game gets the packed picture, else the pack's icon, else
        // the product's own icon.
        private static bool GetIconPrefix(string productID, string packagingID, ref Sprite __result)
        {
            // A brick request counts only when the product id starts with this Lab's namespace
            // followed by a colon.
            bool packed = Def != null
                && string.Equals(packagingID, "brick", StringComparison.OrdinalIgnoreCase)
                && productID != null && LabHost.Def != null
                && productID.StartsWith(LabHost.Def.Ns + ":", StringComparison.OrdinalIgnoreCase);
            // Returning true lets the game's own GetIcon run; that happens for every request that
            // is neither this pack nor one of this Lab's bricks.
            if (Def == null || (!packed && !string.Equals(packagingID, Def.ID, StringComparison.OrdinalIgnoreCase))) return true;
            try
            {
                var prod = Registry.GetItem<ProductDefinition>(productID);
                __result = Packed(prod) ?? _icon ?? prod?.Icon;
                // The original is skipped only when a sprite was found; otherwise the game's
                // GetIcon still supplies one.
                return __result == null;
            }
            catch { return true; }
        }

        // Renders the pack's model into its icon once the pack exists; tried
        // every 3 seconds, at most seven times.
        private static Sprite _icon;
        private static int _iconTries;
        private static float _nextIcon;
        private static Color32[] _iconPx;
        private static int _iconW;
        private static int _iconH;
        public static Sprite Icon => _icon;
        public static void Update()
        {
            if (Def == null || _icon != null || _iconTries > 6 || Time.unscaledTime < _nextIcon) return;
            _nextIcon = Time.unscaledTime + 3f;
            _iconTries++;
            // The temporary object is destroyed in the finally block, including when the sprite
            // comes back null and the method returns early.
            GameObject tmp = null;
            try
            {
                tmp = new GameObject(Kit.Prefix + "PackIconTemp");
                tmp.transform.position = new Vector3(0f, -520f, 0f);
                var m = GameObject.Instantiate(LabModels.PackSource(LabHost.Def.Pack), tmp.transform);
                m.transform.localPosition = Vector3.zero;
                m.transform.localRotation = Quaternion.Euler(-10f, 30f, 0f);
                var sp = S1API.Rendering.IconFactory.GenerateIconSprite(tmp.transform, 256, false, true, 0.8f);
                if (sp == null) return;   // keep retrying on the later ticks.
                sp.name = Kit.Prefix + "PackIcon";
                sp.hideFlags = HideFlags.DontUnloadUnusedAsset;
                if (sp.texture != null) sp.texture.hideFlags = HideFlags.DontUnloadUnusedAsset;
                _icon = sp;
                Def.Icon = sp;
                // Pixels to build the packed pictures from.
                _iconPx = Read(sp, out _iconW, out _iconH);
                // Drops cached composites so any later ones are built from these pixels.
                Pics.Clear();
            }
            catch (Exception ex) { Kit.Log?.Warning($"{LabHost.Def.Title}: the {LabHost.Def.Pack.Name} picture ({ex.Message})."); }
            finally { if (tmp != null) GameObject.Destroy(tmp); }
        }

        // The pack's icon with the product's own icon laid over its lower
        // right corner. Kept per product, and made again when the product's
        // icon changes.
        private static readonly Dictionary<string, Pic> Pics = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// From holds the native pointer of the product icon a composite was made from, so a
        /// replaced icon no longer matches and the composite is rebuilt.
        /// </summary>
        private sealed class Pic { public Sprite Sp; public IntPtr From; }
        private static Sprite Packed(ProductDefinition prod)
        {
            if (prod == null || _iconPx == null) return null;
            var pic = prod.Icon;
            if (pic == null) return null;
            if (Pics.TryGetValue(prod.ID, out var p)
                && p.Sp != null && p.From == pic.Pointer) return p.Sp;
            var pp = Read(pic, out var pw, out var ph);
            if (pp == null) return null;
            // size is the pack icon's width and size2 its height; o is indexed row by row with
            // width size.
            int size = _iconW, size2 = _iconH;
            var o = (Color32[])_iconPx.Clone();
            // The product's picture in the lower right, laid over with its own
            // alpha.
            var qs = Mathf.Min(size, size2) * 0.56f;
            var qx = size - qs - size * 0.01f;
            var qy = size2 * 0.01f;
            for (var y = Mathf.Max(0, (int)qy); y < Mathf.Min(size2, (int)(qy + qs) + 1); y++)
                for (var x = Mathf.Max(0, (int)qx); x < Mathf.Min(size, (int)(qx + qs) + 1); x++)
                {
                    // Each covered pixel is mapped to the nearest source pixel, and the index is
                    // clamped so rounding at the edge stays inside the product icon.
                    var tx = Mathf.Clamp((int)((x - qx) / qs * pw), 0, pw - 1);
                    var ty = Mathf.Clamp((int)((y - qy) / qs * ph), 0, ph - 1);
                    var s = pp[ty * pw + tx];
                    var d = o[y * size + x];
                    float a = s.a / 255f;
                    // Fully transparent source pixels leave the pack picture unchanged.
                    if (a <= 0.001f) continue;
                    // Source-over blend; e.g. alpha 128 (a≈0.502), source red 200 over 100 gives
                    // 150.
                    o[y * size + x] = new Color32(
                        (byte)(s.r * a + d.r * (1f - a)), (byte)(s.g * a + d.g * (1f - a)),
                        (byte)(s.b * a + d.b * (1f - a)), (byte)Mathf.Clamp(s.a + d.a * (1f - a), 0f, 255f));
                }
            var t = new Texture2D(size, size2, TextureFormat.RGBA32, false);
            t.name = Kit.Prefix + "Packed_" + prod.ID;
            t.wrapMode = TextureWrapMode.Clamp;
            t.SetPixels32(new Il2CppStructArray<Color32>(o));
            t.Apply(false);
            t.hideFlags = HideFlags.DontUnloadUnusedAsset;
            // _icon is non-null here because _iconPx is only set together with it.
            var sp = Sprite.Create(t, new Rect(0, 0, size, size2), new Vector2(0.5f, 0.5f), _icon.pixelsPerUnit);
            sp.name = t.name;
            sp.hideFlags = HideFlags.DontUnloadUnusedAsset;
            Pics[prod.ID] = new Pic { Sp = sp, From = pic.Pointer };
            return sp;
        }

        // A sprite's pixels at its own size, read through a temporary render
        // texture so unreadable textures work too.
        internal static Color32[] Read(Sprite sp, out int w, out int h)
        {
            // With no texture, the method returns null and w and h are 0, which callers treat as
            // no picture.
            w = h = 0;
            var tex = sp?.texture;
            if (tex == null) return null;
            var r = sp.textureRect;
            w = Mathf.Max(1, Mathf.RoundToInt(r.width));
            h = Mathf.Max(1, Mathf.RoundToInt(r.height));
            // The whole texture is copied to a temporary render texture, and only the sprite's
            // rectangle is read back, so atlas sprites and unreadable textures both work.
            var rt = RenderTexture.GetTemporary(tex.width, tex.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            var prev = RenderTexture.active;
            try
            {
                Graphics.Blit(tex, rt);
                RenderTexture.active = rt;
                var rd = new Texture2D(w, h, TextureFormat.RGBA32, false);
                rd.ReadPixels(new Rect(r.x, r.y, w, h), 0, 0);
                rd.Apply(false);
                var px = rd.GetPixels32();
                var o = new Color32[px.Length];
                // Copies the pixels into a managed array that callers can index and clone.
                for (int i = 0; i < px.Length; i++) o[i] = px[i];
                UnityEngine.Object.Destroy(rd);
                return o;
            }
            finally { RenderTexture.active = prev; RenderTexture.ReleaseTemporary(rt); }
        }

        public static void Patch(Harmony h)
        {
            // If the patch fails, only a warning is logged; the pack still exists, but icons come
            // from the game's unpatched GetIcon.
            try { h.Patch(AccessTools.Method(typeof(ProductIconManager), "GetIcon"),
                prefix: new HarmonyMethod(typeof(LabPack), nameof(GetIconPrefix))); }
            catch (Exception ex) { Kit.Log?.Warning($"{LabHost.Def.Title}: packaging pictures ({ex.Message})."); }
        }
    }
}
