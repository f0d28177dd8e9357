/*
 * Builds a custom packaging item at runtime by copying a packaging definition from the game's
 * registry, giving the copy its own prefabs and tinted materials, and registering it. TryMake is
 * polled until the template exists, then Make clones each prefab under a hidden persistent holder,
 * reskins or tints it, and stores the result in Def. Once Def exists, Update renders the pack
 * model to a sprite in a limited number of attempts, sets it as the definition's icon and caches
 * its pixels. A Harmony prefix on the product icon lookup then answers for this packaging, and for
 * this namespace's products in bricks, with the pack picture overlaid with the product's picture,
 * cached per product in Pics.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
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
using UnityEngine;
using DP_EdiblesKitchen.ZenroLix;
using Object = UnityEngine.Object;

namespace DP_EdiblesKitchen.DordeTia
{
    /// <summary>A packaging copied from one of the game's packages, with its own name, model, tint and picture.
    /// Consumers read <see cref="Il2CppScheduleOne.ItemFramework.ItemDefinition.Icon"/> live, so they all show it.</summary>
    internal static class LabPack
    {
        /// <summary>
        /// Assigned only as the last step of Make, after registration, so Ready and every icon path
        /// stay inactive until the copy is fully built.
        /// </summary>
        public static PackagingDefinition Def;
        /// <summary>
        /// Set as soon as the template lookup succeeds and before Make runs, so a null template or
        /// a Make that throws is never retried.
        /// </summary>
        private static bool _done;
        /// <summary>
        /// Unscaled time of the next allowed TryMake attempt; limits polling to once per second.
        /// </summary>
        private static float _next;
        private static GameObject _holder;
        private static Sprite _icon;
        /// <summary>
        /// Counts icon render attempts; Update stops after the seventh (tries &gt; 6), and attempts
        /// are spaced three seconds apart by _nextIcon.
        /// </summary>
        private static int _iconTries;
        private static float _nextIcon;
        /// <summary>
        /// Pixels of _icon as read by Read, row by row from the bottom; Packed copies this array as
        /// the background of every composite, with _iconW and _iconH as its size.
        /// </summary>
        private static Color32[] _iconPx;
        private static int _iconW, _iconH;
        /// <summary>Last composited icon per product ID.</summary>
        private static readonly Dictionary<string, Pic> Pics = new Dictionary<string, Pic>(StringComparer.OrdinalIgnoreCase);

        private sealed class Pic
        {
            public Sprite Sp;
            /// <summary>The product icon it was made from (to tell whether that icon changed).</summary>
            public nint From;
        }

        public static bool Ready => Def != null;
        /// <summary>The packaging's ID.</summary>
        public static string Id => LabHost.Def.Pack?.Id;
        public static Sprite Icon => _icon;

        public static void TryMake()
        {
            if (_done || LabHost.Def.Pack == null || Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + 1f;
            var spec = LabHost.Def.Pack;
            PackagingDefinition tpl;
            try
            {
                // If the registry or the template item is not there yet, or the lookup throws,
                // this returns without setting _done, so a later call tries again.
                if (!Singleton<Registry>.InstanceExists || !Registry.ItemExists(spec.Template)) return;
                tpl = Registry.GetItem<PackagingDefinition>(spec.Template);
            }
            catch { return; }
            _done = true;
            if (tpl == null) { Kit.Log?.Warning($"{LabHost.Def.Title}: no '{spec.Template}' to make the {spec.Name} from."); return; }
            try { Make(spec, tpl); }
            catch (Exception ex) { Kit.Log?.Warning($"{LabHost.Def.Title}: the {spec.Name} couldn't be made ({ex.Message})."); }
        }

        /// <summary>A scene-independent copy of a game object (under a persistent inactive holder).</summary>
        private static GameObject Clone(GameObject src, string name)
        {
            // Parenting under the inactive _holder keeps the clone inactive in the hierarchy, and
            // the holder survives scene loads.
            var g = Object.Instantiate(src, _holder.transform);
            g.name = name;
            g.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return g;
        }

        private static void Make(PackSpec spec, PackagingDefinition p)
        {
            // The holder must exist before any Clone call, because Clone parents every copy under
            // it.
            _holder = new GameObject(Kit.Prefix + "PackPrefabs");
            _holder.SetActive(false);
            Object.DontDestroyOnLoad(_holder);
            _holder.hideFlags = HideFlags.DontUnloadUnusedAsset;
            // Object.Instantiate makes a separate definition, so the field changes below leave the
            // game's template unchanged.
            var def = Object.Instantiate(p);
            def.name = spec.Id;
            def.ID = spec.Id;
            def.Name = spec.Name;
            def.Description = spec.Description;
            def.BasePurchasePrice = spec.Price;
            def.RequiresLevelToPurchase = false;
            def.hideFlags = HideFlags.DontUnloadUnusedAsset;
            // Each of the four prefab slots is cloned only when the template has one; otherwise
            // def keeps whatever the instantiated copy carried over.
            if (p.Equippable != null)
            {
                var eg = Clone(p.Equippable.gameObject, "Equippable_" + spec.Id);
                Reskin(eg, spec);
                // GetComponent looks only on the clone's root, so the slot becomes null if the
                // component sits lower in the hierarchy.
                def.Equippable = eg.GetComponent<Equippable>();
            }
            if (p.StoredItem != null)
            {
                var sg = Clone(p.StoredItem.gameObject, "Stored_" + spec.Id);
                Reskin(sg, spec);
                def.StoredItem = sg.GetComponent<StoredItem>();
            }
            if (p.Equippable_Filled != null)
            {
                var eg = Clone(p.Equippable_Filled.gameObject, "EquippableFilled_" + spec.Id);
                Reskin(eg, spec);
                def.Equippable_Filled = eg.GetComponent<Equippable>();
            }
            if (p.StoredItem_Filled != null)
            {
                var sg = Clone(p.StoredItem_Filled.gameObject, "StoredFilled_" + spec.Id);
                Reskin(sg, spec);
                def.StoredItem_Filled = sg.GetComponent<StoredItem>();
            }
            if (p.FunctionalPackaging != null)
            {
                // The functional packaging is tinted instead of reskinned, and its Definition is
                // pointed at the new def so it refers to the copy rather than the template.
                var fg = Clone(p.FunctionalPackaging.gameObject, "Functional_" + spec.Id);
                Tint(fg, spec.Tint);
                var f = fg.GetComponent<FunctionalPackaging>();
                if (f != null) f.Definition = def;
                def.FunctionalPackaging = f;
            }
            Singleton<Registry>.Instance.AddToRegistry(def);
            try
            {
                // Looked up by reflection; if the type or the method is not found, the
                // null-conditional chain does nothing, and only exceptions from the lookup or the
                // call are logged.
                typeof(ItemCreator).Assembly.GetType("S1API.Internal.Items.RuntimeItemDefinitionRegistry")
                    ?.GetMethod("Retain", BindingFlags.Static | BindingFlags.NonPublic)
                    ?.Invoke(null, new object[] { def.ID, def });
            }
            catch (Exception rex) { Kit.Log?.Warning($"{LabHost.Def.Title}: couldn't pin the {spec.Name} ({rex.Message})."); }
            Def = def;
            Kit.Log?.Msg($"{LabHost.Def.Title}: the {spec.Name} is ready (holds {def.Quantity}).");
        }

        /// <summary>Hide the template's renderers and put the pack model in their place: scaled to their height,
        /// its footprint capped to theirs, set on their base.</summary>
        private static void Reskin(GameObject clone, PackSpec spec)
        {
            // Measured before the template renderers are hidden and before the pack visual is
            // added, so the target reflects the template model alone.
            var target = LabModels.LocalBounds(clone.transform, true);
            foreach (var r in clone.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
            var src = LabModels.PackSource(spec);
            var sb = LabModels.LocalBounds(src.transform, true);
            var v = Object.Instantiate(src, clone.transform);
            v.name = Kit.Prefix + "PackVisual";
            // With a near-zero height on either side no scale can be derived, so the visual stays
            // at the origin with its own scale.
            if (target.size.y < 0.001f || sb.size.y < 0.001f) { v.transform.localPosition = Vector3.zero; return; }
            // Worked example: target height 0.2 and source height 0.4 give s = 0.5; a target
            // footprint of 0.1 gives cap 0.135, the scaled source footprint of 0.2 exceeds it, so
            // s becomes 0.5 × 0.675 = 0.3375.
            float s = target.size.y / sb.size.y;
            float cap = Mathf.Max(target.size.x, target.size.z) * 1.35f;
            float fp = Mathf.Max(sb.size.x, sb.size.z) * s;
            if (fp > cap && fp > 0.0001f) s *= cap / fp;
            v.transform.localRotation = Quaternion.identity;
            v.transform.localScale = Vector3.one * s;
            // Centres the scaled source on the target in x and z and sets its lowest point on the
            // target's base; this relies on the identity rotation set just above.
            v.transform.localPosition = new Vector3(target.center.x - sb.center.x * s,
                target.min.y - sb.min.y * s, target.center.z - sb.center.z * s);
        }

        /// <summary>
        /// Each material slot gets a new Material, so the template's shared materials are left
        /// untouched. Colours move 75% toward the tint and keep their own alpha: white with a blue
        /// tint becomes (0.25, 0.25, 1).
        /// </summary>
        private static void Tint(GameObject root, Color c)
        {
            foreach (var r in root.GetComponentsInChildren<Renderer>(true))
            {
                var mats = r.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                {
                    if (mats[i] == null) continue;
                    var m = new Material(mats[i]) { name = mats[i].name + "_lab" };
                    var o = m.color;
                    m.color = Color.Lerp(o, new Color(c.r, c.g, c.b, o.a), 0.75f);
                    if (m.HasProperty("_BaseColor")) { var ob = m.GetColor("_BaseColor"); m.SetColor("_BaseColor", Color.Lerp(ob, new Color(c.r, c.g, c.b, ob.a), 0.75f)); }
                    m.hideFlags = HideFlags.DontUnloadUnusedAsset;
                    mats[i] = m;
                }
                r.sharedMaterials = mats;
            }
        }

        // ---------------- the packaging's picture ------------------

        /// <summary>Have the game's product icon lookup show our picture for our packaging, and for our products
        /// in bricks.</summary>
        public static void Patch(Harmony h)
        {
            // Any failure to find or patch the method is logged, and icon lookups then keep the
            // game's behaviour.
            try { h.Patch(AccessTools.Method(typeof(ProductIconManager), "GetIcon"),
                prefix: new HarmonyMethod(typeof(LabPack), nameof(GetIconPrefix))); }
            catch (Exception ex) { Kit.Log?.Warning(LabHost.Def.Title + ": packaging pictures (" + ex.Message + ")."); }
        }

        /// <summary>
        /// Returning true lets the game's own GetIcon run; returning false skips it and keeps
        /// __result.
        /// </summary>
        private static bool GetIconPrefix(string productID, string packagingID, ref Sprite __result)
        {
            // Matches bricks of this namespace's products, for example a product ID starting with
            // the namespace followed by a colon.
            var mine = Def != null && string.Equals(packagingID, "brick", StringComparison.OrdinalIgnoreCase)
                && productID != null && LabHost.Def != null
                && productID.StartsWith(LabHost.Def.Ns + ":", StringComparison.OrdinalIgnoreCase);
            // Passes through when the packaging is not built yet, or when the request is neither
            // for this packaging nor for a matching brick.
            if (Def == null || (!mine && !string.Equals(packagingID, Def.ID, StringComparison.OrdinalIgnoreCase))) return true;
            try
            {
                var prod = Registry.GetItem<ProductDefinition>(productID);
                // Tries the composite, then the plain pack picture, then the product's own icon;
                // the original runs only if all three are null.
                __result = Packed(prod) ?? _icon ?? prod?.Icon;
                return __result == null;
            }
            catch { return true; }
        }

        public static void Update()
        {
            // Runs only after the packaging exists and until an icon is made or the attempts run
            // out.
            if (Def == null || _icon != null || _iconTries > 6 || Time.unscaledTime < _nextIcon) return;
            _nextIcon = Time.unscaledTime + 3f; _iconTries++;
            GameObject holder = null;
            try
            {
                holder = new GameObject(Kit.Prefix + "PackIconTemp");
                // The temporary model is placed at y = -520, away from the scene origin, while it
                // is rendered; finally destroys it on every path.
                holder.transform.position = new Vector3(0f, -520f, 0f);
                var v = Object.Instantiate(LabModels.PackSource(LabHost.Def.Pack), holder.transform);
                v.transform.localPosition = Vector3.zero;
                v.transform.localRotation = Quaternion.Euler(-10f, 30f, 0f);
                var sp = S1API.Rendering.IconFactory.GenerateIconSprite(holder.transform, 256, false, true, 0.8f);
                // A null sprite ends this attempt; the counter has already advanced, so it still
                // counts toward the limit.
                if (sp == null) return;
                sp.name = Kit.Prefix + "PackIcon"; sp.hideFlags = HideFlags.DontUnloadUnusedAsset;
                if (sp.texture != null) sp.texture.hideFlags = HideFlags.DontUnloadUnusedAsset;
                _icon = sp;
                // Setting the definition's icon is what makes every consumer that reads it show
                // the picture.
                Def.Icon = sp;
                _iconPx = Read(sp, out _iconW, out _iconH);
                // Drops any composites built before this background existed.
                Pics.Clear();
            }
            catch (Exception ex) { Kit.Log?.Warning($"{LabHost.Def.Title}: the {LabHost.Def.Pack.Name} picture ({ex.Message})."); }
            finally { if (holder != null) Object.Destroy(holder); }
        }

        /// <summary>The pack's picture with the product's picture set at its bottom right, kept per product until
        /// that product's icon changes. Null with nothing to composite.</summary>
        private static Sprite Packed(ProductDefinition prod)
        {
            if (prod == null || _iconPx == null) return null;
            var src = prod.Icon;
            if (src == null) return null;
            // Reuses the cached composite only while the product's icon is the same native object;
            // a new icon object leads to a new composite.
            if (Pics.TryGetValue(prod.ID, out var got) && got.Sp != null
                && got.From == ((Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase)src).Pointer) return got.Sp;
            int sw, sh;
            var spx = Read(src, out sw, out sh);
            if (spx == null) return null;
            int w = _iconW, h = _iconH;
            var px = (Color32[])_iconPx.Clone();
            // The product picture fills a square 56% of the smaller side, inset 1% from the right
            // and bottom. For 256×256: seal = 143.36, x0 = 110.08, y0 = 2.56, so x runs 110..253
            // and y runs 2..145.
            float seal = Mathf.Min(w, h) * 0.56f;
            float x0 = w - seal - w * 0.01f, y0 = h * 0.01f;
            for (int y = Mathf.Max(0, (int)y0); y < Mathf.Min(h, (int)(y0 + seal) + 1); y++)
                for (int x = Mathf.Max(0, (int)x0); x < Mathf.Min(w, (int)(x0 + seal) + 1); x++)
                {
                    // Nearest-neighbour sampling maps the square onto the whole product picture;
                    // the clamps keep indices inside it at the edges.
                    int sx = Mathf.Clamp((int)((x - x0) / seal * sw), 0, sw - 1);
                    int sy = Mathf.Clamp((int)((y - y0) / seal * sh), 0, sh - 1);
                    // Standard "over" blending: colour = src·a + dst·(1−a), alpha = src.a +
                    // dst.a·(1−a). With src.a = 128 (a ≈ 0.5), each channel is about half and
                    // half.
                    var s = spx[sy * sw + sx]; var d = px[y * w + x]; float a = s.a / 255f;
                    if (a <= 0.001f) continue;
                    px[y * w + x] = new Color32((byte)(s.r * a + d.r * (1 - a)), (byte)(s.g * a + d.g * (1 - a)),
                        (byte)(s.b * a + d.b * (1 - a)), (byte)Mathf.Clamp(s.a + d.a * (1 - a), 0, 255));
                }
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false) { name = Kit.Prefix + "Packed_" + prod.ID };
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.SetPixels32(new Il2CppStructArray<Color32>(px)); tex.Apply(false); tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
            // Uses the pack icon's pixelsPerUnit; _icon is non-null here because _iconPx is set
            // only together with it.
            var s2 = Sprite.Create(tex, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f), _icon.pixelsPerUnit);
            s2.name = tex.name; s2.hideFlags = HideFlags.DontUnloadUnusedAsset;
            Pics[prod.ID] = new Pic { Sp = s2, From = ((Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase)src).Pointer };
            return s2;
        }

        /// <summary>Read a sprite's pixels (the whole texture is blitted, then the sprite's rect read back).</summary>
        internal static Color32[] Read(Sprite sp, out int w, out int h)
        {
            // Both sizes are zero whenever null is returned.
            w = h = 0;
            var tex = sp?.texture;
            if (tex == null) return null;
            var r = sp.textureRect;
            w = Mathf.Max(1, Mathf.RoundToInt(r.width));
            h = Mathf.Max(1, Mathf.RoundToInt(r.height));
            // Blitting into a temporary render texture lets the pixels be read back even when the
            // source texture is not readable on the CPU.
            var rt = RenderTexture.GetTemporary(tex.width, tex.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            var prev = RenderTexture.active;
            try
            {
                Graphics.Blit(tex, rt);
                // ReadPixels reads from the active render texture; the previous active one is
                // restored and the temporary released in finally.
                RenderTexture.active = rt;
                var read = new Texture2D(w, h, TextureFormat.RGBA32, false);
                // Reads only the sprite's rect, so a sprite cut from a larger texture yields just
                // its own pixels.
                read.ReadPixels(new Rect(r.x, r.y, w, h), 0, 0);
                read.Apply(false);
                var src = read.GetPixels32();
                var res = new Color32[src.Length];
                // Copies into a managed array before the temporary texture is destroyed.
                for (int i = 0; i < src.Length; i++) res[i] = src[i];
                Object.Destroy(read);
                return res;
            }
            finally { RenderTexture.active = prev; RenderTexture.ReleaseTemporary(rt); }
        }
    }
}
