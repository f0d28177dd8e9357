/*
 * Builds a custom packaging item by cloning a template PackagingDefinition, swapping its meshes
 * for another model and registering the clone, then supplies icons for products shown in it.
 * TryMake is polled, at most once a second, until the registry can supply the template; Make then
 * clones each prefab slot under a hidden holder and sets Def last. Update renders the packaging's
 * own icon once Def exists and keeps its pixels. The Harmony prefix on ProductIconManager.GetIcon
 * uses those pixels in Packed, which pastes the product's icon into a corner and caches the result
 * per product.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Equipping;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Product.Packaging;
using Il2CppScheduleOne.Storage;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using Object = UnityEngine.Object;

namespace DP_PreRollShop.DordeTia
{
    internal static class LabPack
    {
        /// <summary>
        /// Null until Make has finished registering the clone, so Ready, Update and GetIconPrefix
        /// all treat null as "not built yet".
        /// </summary>
        public static PackagingDefinition Def;
        private static bool _done;
        private static float _next;
        private static GameObject _holder;
        private static Sprite _icon;
        private static int _iconTries;
        private static float _nextIcon;
        /// <summary>
        /// Pixels of the rendered packaging icon, read once in Update; Packed clones this array for
        /// each product so the base is never drawn on.
        /// </summary>
        private static Color32[] _iconPx;
        private static int _iconW, _iconH;
        public static bool Ready { get => Def != null; }
        public static string Id { get => LabHost.Def.Pack?.Id; }
        public static Sprite Icon { get => _icon; }
        public static void TryMake()
        {
            // While the registry or template is missing this returns without setting _done, so the
            // next call a second later tries again.
            if (_done || LabHost.Def.Pack == null || Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + 1f;
            var spec = LabHost.Def.Pack;
            PackagingDefinition donor;
            try
            {
                if (!Singleton<Registry>.InstanceExists || !Registry.ItemExists(spec.Template)) return;
                donor = Registry.GetItem<PackagingDefinition>(spec.Template);
            }
            catch { return; }
            // From here on nothing is retried: a missing donor or a throwing Make leaves Def null
            // for the rest of the session.
            _done = true;
            if (donor == null)
            {
                ZenroLix.Kit.Log?.Warning($"{LabHost.Def.Title}: no '{spec.Template}' to make the {spec.Name} from.");
                return;
            }
            try { Make(spec, donor); }
            catch (Exception e) { ZenroLix.Kit.Log?.Warning($"{LabHost.Def.Title}: the {spec.Name} couldn't be made ({e.Message})."); }
        }

        // Clones go under the inactive holder, so they stay switched off.
        private static GameObject Clone(GameObject src, string name)
        {
            var go = Object.Instantiate(src, _holder.transform);
            go.name = name;
            // Keeps the clone from being freed when Unity unloads unreferenced assets, since only
            // the definition refers to it.
            go.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return go;
        }

        private static void Make(PackSpec spec, PackagingDefinition p)
        {
            _holder = new GameObject(ZenroLix.Kit.Prefix + "PackPrefabs");
            // Inactive and kept across scene loads, so every clone parented to it stays switched
            // off and outlives the scene it was made in.
            _holder.SetActive(false);
            Object.DontDestroyOnLoad(_holder);
            _holder.hideFlags = HideFlags.DontUnloadUnusedAsset;

            // The template is cloned, then given its own names and its own place in the registry.
            var def = Object.Instantiate(p);
            def.name = spec.Id;
            def.ID = spec.Id;
            def.Name = spec.Name;
            def.Description = spec.Description;
            def.BasePurchasePrice = spec.Price;
            def.RequiresLevelToPurchase = false;
            def.hideFlags = HideFlags.DontUnloadUnusedAsset;

            // Each of the four prefab slots is cloned and reassigned only if the template has it;
            // otherwise the new definition keeps the template's reference for that slot.
            if (p.Equippable != null)
            {
                var e = Clone(p.Equippable.gameObject, "Equippable_" + spec.Id);
                Reskin(e, spec);
                def.Equippable = e.GetComponent<Equippable>();
            }
            if (p.StoredItem != null)
            {
                var s = Clone(p.StoredItem.gameObject, "Stored_" + spec.Id);
                Reskin(s, spec);
                def.StoredItem = s.GetComponent<StoredItem>();
            }
            if (p.Equippable_Filled != null)
            {
                var e = Clone(p.Equippable_Filled.gameObject, "EquippableFilled_" + spec.Id);
                Reskin(e, spec);
                def.Equippable_Filled = e.GetComponent<Equippable>();
            }
            if (p.StoredItem_Filled != null)
            {
                var s = Clone(p.StoredItem_Filled.gameObject, "StoredFilled_" + spec.Id);
                Reskin(s, spec);
                def.StoredItem_Filled = s.GetComponent<StoredItem>();
            }
            // The functional packaging keeps its template mesh and is only recoloured, unlike the
            // four slots above, which get the new model.
            if (p.FunctionalPackaging != null)
            {
                var f = Clone(p.FunctionalPackaging.gameObject, "Functional_" + spec.Id);
                Tint(f, spec.Tint);
                var fp = f.GetComponent<Il2CppScheduleOne.Packaging.FunctionalPackaging>();
                if (fp != null) fp.Definition = def;   // it points back at the new definition
                def.FunctionalPackaging = fp;
            }

            // The definition goes into the game's registry before the reflective call below, so a
            // failure there only skips that step and Def is still set.
            Singleton<Registry>.Instance.AddToRegistry(def);
            try
            {
                // Looks up a non-public static Retain method by name in the S1API assembly and
                // passes it the id and definition; if the type or method is absent, the null
                // checks make this a silent no-op.
                var proxy = typeof(S1API.Items.Storable.ItemCreator).Assembly.GetType("S1API.Internal.Items.RuntimeItemDefinitionRegistry");
                proxy?.GetMethod("Retain", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)?.Invoke(null, new object[] { def.ID, def });
            }
            catch (Exception e) { ZenroLix.Kit.Log?.Warning($"{LabHost.Def.Title}: couldn't pin the {spec.Name} ({e.Message})."); }
            // Set last, so Ready becomes true only once the definition is fully built and
            // registered.
            Def = def;
            ZenroLix.Kit.Log?.Msg($"{LabHost.Def.Title}: the {spec.Name} is ready (holds {def.Quantity}).");
        }

        /// <summary>Hide the clone's own mesh and sit the new model in the volume the old one
        /// occupied: scaled to its height, capped in width, standing on its base.</summary>
        private static void Reskin(GameObject clone, PackSpec spec)
        {
            // The clone's bounds are measured before its renderers are disabled, and with inactive
            // children included, so the target volume is the template's full size.
            var box = LabModels.LocalBounds(clone.transform, true);
            foreach (var r in clone.GetComponentsInChildren<Renderer>(true)) r.enabled = false;

            var model = LabModels.PackSource(spec);
            var mb = LabModels.LocalBounds(model.transform, true);
            var vis = Object.Instantiate(model, clone.transform);
            vis.name = ZenroLix.Kit.Prefix + "PackVisual";

            // A flat template or model would make the scale divide by about zero, so the model is
            // placed unscaled at the origin instead.
            if (box.size.y < 0.001f || mb.size.y < 0.001f) { vis.transform.localPosition = Vector3.zero; return; }

            // E.g. box 0.2 high and model 0.1 high give scale 2; with box widths at most 0.1,
            // across is 0.135, the model's 0.08 width becomes 0.16, and scale is cut to 2 × 0.135
            // / 0.16 = 1.6875.
            var scale = box.size.y / mb.size.y;                       // to the height: exact, and level
            var across = Mathf.Max(box.size.x, box.size.z) * 1.35f;   // at most 35% wider than the old one
            var width = Mathf.Max(mb.size.x, mb.size.z) * scale;
            if (width > across && width > 0.0001f) scale *= across / width;

            vis.transform.localRotation = Quaternion.identity;
            vis.transform.localScale = Vector3.one * scale;
            // Offsets by the scaled model centre in x and z so the two centres line up, and by the
            // scaled model minimum in y so the model's base sits on the box's base.
            vis.transform.localPosition = new Vector3(
                box.center.x - mb.center.x * scale,
                box.min.y - mb.min.y * scale,                        // stands on the base it was given
                box.center.z - mb.center.z * scale);
        }

        /// <summary>Tints every material towards the given colour. Copies, because the materials
        /// are shared with the template.</summary>
        private static void Tint(GameObject root, Color c)
        {
            foreach (var r in root.GetComponentsInChildren<Renderer>(true))
            {
                // Materials are copied into this array and written back as a whole, since changing
                // one entry of the returned array does not change the renderer.
                var mats = r.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                {
                    if (mats[i] == null) continue;
                    var m = new Material(mats[i]) { name = mats[i].name + "_lab" };
                    var src = m.color;
                    // Moves 75% of the way to the tint but keeps the source alpha; e.g. white
                    // towards red gives green and blue 1 + (0 − 1) × 0.75 = 0.25.
                    m.color = Color.Lerp(src, new Color(c.r, c.g, c.b, src.a), 0.75f);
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

        // Where the game asks for a product's icon in this packaging, answer with the packed picture.
        public static void Patch(Harmony h)
        {
            try
            {
                // A Harmony prefix that returns false skips the original GetIcon and uses
                // __result; returning true lets the original run.
                h.Patch(AccessTools.Method(typeof(ProductIconManager), nameof(ProductIconManager.GetIcon)),
                    prefix: new HarmonyMethod(typeof(LabPack), nameof(GetIconPrefix)));
            }
            catch (Exception e) { ZenroLix.Kit.Log?.Warning(LabHost.Def.Title + ": packaging pictures (" + e.Message + ")."); }
        }

        private static bool GetIconPrefix(string productID, string packagingID, ref Sprite __result)
        {
            // Our own products asked for under "brick" are answered too.
            var mineFilled = Def != null && string.Equals(packagingID, "brick", StringComparison.OrdinalIgnoreCase)
                && productID != null && LabHost.Def != null
                && productID.StartsWith(LabHost.Def.Ns + ":", StringComparison.OrdinalIgnoreCase);
            // Anything not in this packaging, and not one of this namespace's products under
            // "brick", falls through to the game's own lookup.
            if (Def == null || (!mineFilled && !string.Equals(packagingID, Def.ID, StringComparison.OrdinalIgnoreCase)))
                return true;
            try
            {
                var prod = Registry.GetItem<ProductDefinition>(productID);
                // Falls back from the composited picture to the plain packaging icon to the
                // product's icon; if all are null, returning true lets the original run.
                __result = Packed(prod) ?? _icon ?? prod?.Icon;
                return __result == null;
            }
            catch { return true; }
        }

        // Renders the packaging's own icon once the definition exists, a few tries at most.
        public static void Update()
        {
            // Checked every 3 seconds with _iconTries from 0 to 6, so at most seven render
            // attempts before it gives up.
            if (Def == null || _icon != null || _iconTries > 6 || Time.unscaledTime < _nextIcon) return;
            _nextIcon = Time.unscaledTime + 3f;
            _iconTries++;
            GameObject src = null;
            try
            {
                src = new GameObject(ZenroLix.Kit.Prefix + "PackIconTemp");
                // The temporary root is placed at y −520 before the model is instantiated under it
                // and rendered.
                src.transform.position = new Vector3(0f, -520f, 0f);
                var vis = Object.Instantiate(LabModels.PackSource(LabHost.Def.Pack), src.transform);
                vis.transform.localPosition = Vector3.zero;
                vis.transform.localRotation = Quaternion.Euler(-10f, 30f, 0f);
                var sp = S1API.Rendering.IconFactory.GenerateIconSprite(src.transform, 256, false, true, 0.8f);
                // Returning here still runs the finally block, so the temporary object is
                // destroyed and the next attempt comes 3 seconds later.
                if (sp == null) return;
                sp.name = ZenroLix.Kit.Prefix + "PackIcon";
                sp.hideFlags = HideFlags.DontUnloadUnusedAsset;
                if (sp.texture != null) sp.texture.hideFlags = HideFlags.DontUnloadUnusedAsset;
                _icon = sp;
                Def.Icon = sp;                                       // what the price list shows
                _iconPx = Read(sp, out _iconW, out _iconH);
                // Drops any cached composites so later ones are built on the pixels just read.
                Pics.Clear();
            }
            catch (Exception e) { ZenroLix.Kit.Log?.Warning($"{LabHost.Def.Title}: the {LabHost.Def.Pack.Name} picture ({e.Message})."); }
            finally { if (src != null) Object.Destroy(src); }
        }

        /// <summary>
        /// Remembers which native icon a composite was built from, so a product whose icon is
        /// replaced gets a new composite instead of the stale one.
        /// </summary>
        private sealed class Pic { public Sprite Sp; public IntPtr From; }
        private static readonly Dictionary<string, Pic> Pics = new Dictionary<string, Pic>(StringComparer.OrdinalIgnoreCase);

        private static Sprite Packed(ProductDefinition prod)
        {
            if (prod == null || _iconPx == null) return null;
            var what = prod.Icon;
            if (what == null) return null;               // no picture of it to lay on the bag
            // Cached only while the product's current icon is the same native object recorded at
            // build time.
            if (Pics.TryGetValue(prod.ID, out var got) && got.Sp != null && got.From == what.Pointer) return got.Sp;

            var ps = Read(what, out var w, out var h);
            if (ps == null) return null;
            var ow = _iconW; var oh = _iconH;
            var px = (Color32[])_iconPx.Clone();

            // Its corner; square; all of it on it.
            var side = Mathf.Min(ow, oh) * 0.56f;
            // Texture row 0 is the bottom, so a small y0 puts the square low. For a 256×256 icon:
            // side 143.36, x0 110.08, y0 2.56, covering rows 2 to 145 and columns 110 to 253.
            var x0 = ow - side - ow * 0.01f;             // right, just off the edge
            var y0 = oh * 0.01f;                         // low
            for (int y = Mathf.Max(0, (int)y0); y < Mathf.Min(oh, (int)(y0 + side) + 1); y++)
                for (int x = Mathf.Max(0, (int)x0); x < Mathf.Min(ow, (int)(x0 + side) + 1); x++)
                {
                    // Nearest-neighbour sampling: the offset within the square is scaled to the
                    // product icon's size and clamped so edge pixels never index past it.
                    var sx = Mathf.Clamp((int)((x - x0) / side * w), 0, w - 1);
                    var sy = Mathf.Clamp((int)((y - y0) / side * h), 0, h - 1);
                    var src2 = ps[sy * w + sx]; var bg = px[y * ow + x];
                    // Standard over-blend: fully transparent product pixels are skipped and partly
                    // transparent ones mix with the packaging pixel underneath.
                    var a = src2.a / 255f;
                    if (a <= 0.001f) continue;
                    px[y * ow + x] = new Color32(
                        (byte)(src2.r * a + bg.r * (1 - a)), (byte)(src2.g * a + bg.g * (1 - a)),
                        (byte)(src2.b * a + bg.b * (1 - a)), (byte)Mathf.Clamp(src2.a + bg.a * (1 - a), 0f, 255f));
                }

            var tex = new Texture2D(ow, oh, TextureFormat.RGBA32, false)
            {
                name = ZenroLix.Kit.Prefix + "Packed_" + prod.ID,
                wrapMode = TextureWrapMode.Clamp,
            };
            tex.SetPixels32(new Il2CppStructArray<Color32>(px));
            tex.Apply(false);
            tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
            // Uses the packaging icon's pixels-per-unit so the composite has the same size as the
            // plain icon it replaces.
            var sp2 = Sprite.Create(tex, new Rect(0, 0, ow, oh), new Vector2(0.5f, 0.5f), _icon.pixelsPerUnit);
            sp2.name = tex.name;
            sp2.hideFlags = HideFlags.DontUnloadUnusedAsset;
            Pics[prod.ID] = new Pic { Sp = sp2, From = what.Pointer };
            return sp2;
        }

        /// <summary>Read a sprite's pixels from its texture rect, via a GPU blit so unreadable
        /// textures work too.</summary>
        internal static Color32[] Read(Sprite sp, out int w, out int h)
        {
            w = h = 0;
            var src = sp?.texture;
            if (src == null) return null;
            var rect = sp.textureRect;
            // Rounded and at least 1, so a sprite with a tiny or fractional rect still yields a
            // valid texture size.
            w = Mathf.Max(1, Mathf.RoundToInt(rect.width)); h = Mathf.Max(1, Mathf.RoundToInt(rect.height));
            // The whole texture is blitted at full size so the sprite's rect can be read out of it
            // at its original coordinates.
            var rt = RenderTexture.GetTemporary(src.width, src.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            var prev = RenderTexture.active;
            try
            {
                Graphics.Blit(src, rt);
                RenderTexture.active = rt;
                var r = new Texture2D(w, h, TextureFormat.RGBA32, false);
                // ReadPixels reads from RenderTexture.active, which is why it is switched to rt
                // first and restored in the finally block.
                r.ReadPixels(new Rect(rect.x, rect.y, w, h), 0, 0);
                r.Apply(false);
                var raw = r.GetPixels32();
                var o = new Color32[raw.Length];
                // Copies the interop array into a managed array the caller can index and clone
                // freely.
                for (int i = 0; i < raw.Length; i++) o[i] = raw[i];
                Object.Destroy(r);
                return o;
            }
            finally { RenderTexture.active = prev; RenderTexture.ReleaseTemporary(rt); }
        }
    }
}
