using System;
using System.Reflection;
using HarmonyLib;
using ZenroLix;
using MelonLoader;
using S1API.Items.Storable;
using S1API.Rendering;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Equipping;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Packaging;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Product.Packaging;
using Il2CppScheduleOne.Storage;
using UnityEngine;

namespace DordeTia
{
    /// <summary>
    /// Owns the packaging definition this lab sells. Its id comes from the <c>Pack</c> block of the lab's
    /// definition; the packaging is built by copying a base game one and changing what is seen of it
    /// (see <see cref="PackSpec"/>).
    /// </summary>
    internal static class LabPack
    {
        /// <summary>
        /// Set only at the end of Make, once the copy has been registered, so Ready never sees a
        /// half-built packaging.
        /// </summary>
        public static PackagingDefinition Def;
        public static bool Ready => Def != null;
        public static string Id => LabHost.Def.Pack?.Id;

        private static bool _done;
        private static float _next;
        private static GameObject _holder;

        public static void TryMake()
        {
            // Tried at most once a second. The attempt counts only once the registry exists and
            // knows the template; until then it is retried.
            if (_done || LabHost.Def.Pack == null || Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + 1f;
            var spec = LabHost.Def.Pack;
            PackagingDefinition p;
            try
            {
                if (!Singleton<Registry>.InstanceExists || !Registry.ItemExists(spec.Template)) return;
                p = Registry.GetItem<PackagingDefinition>(spec.Template);
            }
            catch { return; }
            // Set before the null check and before Make, so a missing template or a Make that
            // throws is not tried again.
            _done = true;
            if (p == null)
            {
                Kit.Log?.Warning($"{LabHost.Def.Title}: no '{spec.Template}' to make the {spec.Name} from.");
                return;
            }
            try { Make(spec, p); }
            catch (Exception e) { Kit.Log?.Warning($"{LabHost.Def.Title}: the {spec.Name} couldn't be made ({e.Message})."); }
        }

        // Clones are kept hidden under an inactive holder, so they stay available as the packaging's prefabs.
        private static GameObject Clone(GameObject src, string name)
        {
            var g = UnityEngine.Object.Instantiate(src, _holder.transform);
            g.name = name;
            g.hideFlags = HideFlags.HideAndDontSave;
            return g;
        }

        private static void Make(PackSpec spec, PackagingDefinition p)
        {
            _holder = new GameObject(Kit.Prefix + "PackPrefabs");
            _holder.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(_holder);
            _holder.hideFlags = HideFlags.HideAndDontSave;
            // The definition is instantiated as a copy, so the template keeps its own id, name,
            // price and prefabs.
            var def = UnityEngine.Object.Instantiate(p);
            def.name = spec.Id;
            def.ID = spec.Id;
            def.Name = spec.Name;
            def.Description = spec.Description;
            def.BasePurchasePrice = spec.Price;
            def.RequiresLevelToPurchase = false;
            def.hideFlags = HideFlags.HideAndDontSave;
            if (p.Equippable != null)
            {
                var c = Clone(p.Equippable.gameObject, "Equippable_" + spec.Id);
                Reskin(c, spec);
                def.Equippable = c.GetComponent<Equippable>();
            }
            if (p.StoredItem != null)
            {
                var c = Clone(p.StoredItem.gameObject, "Stored_" + spec.Id);
                Reskin(c, spec);
                def.StoredItem = c.GetComponent<StoredItem>();
            }
            if (p.Equippable_Filled != null)
            {
                var c = Clone(p.Equippable_Filled.gameObject, "EquippableFilled_" + spec.Id);
                Reskin(c, spec);
                def.Equippable_Filled = c.GetComponent<Equippable>();
            }
            if (p.StoredItem_Filled != null)
            {
                var c = Clone(p.StoredItem_Filled.gameObject, "StoredFilled_" + spec.Id);
                Reskin(c, spec);
                def.StoredItem_Filled = c.GetComponent<StoredItem>();
            }
            if (p.FunctionalPackaging != null)
            {
                var go = Clone(p.FunctionalPackaging.gameObject, "Functional_" + spec.Id);
                Tint(go, spec.Tint);
                var fp = go.GetComponent<FunctionalPackaging>();
                // The functional clone must point back at the new definition, not at the template
                // it was copied from.
                if (fp != null) fp.Definition = def;
                def.FunctionalPackaging = fp;
            }
            Registry.Instance.AddToRegistry(def);
            try
            {
                // Reached through reflection; if S1API has no such type or method, the lookup
                // yields null and this step is skipped without a warning.
                var t = typeof(ItemCreator).Assembly.GetType("S1API.Internal.Items.RuntimeItemDefinitionRegistry");
                t?.GetMethod("Retain", BindingFlags.Static | BindingFlags.NonPublic)
                    ?.Invoke(null, new object[] { def.ID, def });
            }
            catch (Exception e) { Kit.Log?.Warning($"{LabHost.Def.Title}: couldn't pin the {spec.Name} ({e.Message})."); }
            Def = def;
            Kit.Log?.Msg($"{LabHost.Def.Title}: the {spec.Name} is ready (holds {def.Quantity}).");
        }

        // Hides the clone's own renderers and puts the lab's model in their place, scaled to the height the
        // original had, kept within its footprint, and set so it rests where the original's bottom was.
        private static void Reskin(GameObject clone, PackSpec spec)
        {
            var defB = LabModels.LocalBounds(clone.transform, true);
            // Disabled, not destroyed, so the clone's other components still find the renderers
            // they refer to.
            foreach (var r in clone.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
            var model = LabModels.PackSource(spec);
            var mb = LabModels.LocalBounds(model.transform, true);
            var g = UnityEngine.Object.Instantiate(model, clone.transform);
            g.name = Kit.Prefix + "PackVisual";
            // with no size to go on, the model is left at its own size
            if (defB.size.y < 0.001f || mb.size.y < 0.001f)
            {
                g.transform.localPosition = Vector3.zero;
                return;
            }
            // Example: original 0.2 tall and model 0.1 tall give scale 2. A 0.1-wide original
            // allows 0.135, so the 0.2-wide result is cut by 0.675 to scale 1.35.
            var scale = defB.size.y / mb.size.y;
            var maxXZ = Mathf.Max(defB.size.x, defB.size.z) * 1.35f;
            var modelXZ = Mathf.Max(mb.size.x, mb.size.z) * scale;
            if (modelXZ > maxXZ && modelXZ > 0.0001f) scale *= maxXZ / modelXZ;
            g.transform.localRotation = Quaternion.identity;
            g.transform.localScale = Vector3.one * scale;
            // The x and z centres are lined up, and the model's scaled bottom is put at the
            // original's bottom.
            g.transform.localPosition = new Vector3(
                (defB.center.x - mb.center.x * scale),
                (defB.min.y - mb.min.y * scale),
                (defB.center.z - mb.center.z * scale));
        }

        // Renderers share materials, so every material is copied before it is recoloured; otherwise the
        // tint would also reach everything else using the same material.
        private static void Tint(GameObject root, Color c)
        {
            foreach (var r in root.GetComponentsInChildren<Renderer>(true))
            {
                var mats = r.sharedMaterials;
                for (var i = 0; i < mats.Length; i++)
                {
                    if (mats[i] == null) continue;
                    var m = new Material(mats[i]) { name = mats[i].name + "_lab" };
                    var col = m.color;
                    // Keeps a quarter of the original colour and the original alpha.
                    m.color = Color.Lerp(col, new Color(c.r, c.g, c.b, col.a), 0.75f);
                    if (m.HasProperty("_BaseColor"))
                    {
                        var bc = m.GetColor("_BaseColor");
                        m.SetColor("_BaseColor", Color.Lerp(bc, new Color(c.r, c.g, c.b, bc.a), 0.75f));
                    }
                    m.hideFlags = HideFlags.HideAndDontSave;
                    mats[i] = m;
                }
                // sharedMaterials hands back a copy of the array, so the edited array has to be
                // assigned back.
                r.sharedMaterials = mats;
            }
        }

        // ---- the picture of a product packed in the lab's packaging ---------------------
        // Drawn once per product from the packaging's picture with the product's own picture in the lower
        // right corner, and cached until the product's picture changes.
        private sealed class Pic { public Sprite Sp; public IntPtr From; }
        private static readonly System.Collections.Generic.Dictionary<string, Pic> Pics
            = new System.Collections.Generic.Dictionary<string, Pic>(System.StringComparer.OrdinalIgnoreCase);

        public static Sprite Icon => _icon;

        // The packaging's rendered picture, which replaces the template's icon on the definition.
        private static Sprite _icon;
        private static int _iconTries;
        private static float _nextIcon;

        // The packaging picture's pixels, read back once so each packed picture can be composited from them.
        private static Color32[] _iconPx;
        private static int _iconW, _iconH;

        /// <summary>Renders the packaging's picture from its model, retried every few seconds (at most a few
        /// times) until one has been made.</summary>
        public static void Update()
        {
            // Tries run while _iconTries is 0 to 6, so there are at most 7 attempts, 3 seconds
            // apart.
            if (Def == null || _icon != null || _iconTries > 6 || Time.unscaledTime < _nextIcon) return;
            _nextIcon = Time.unscaledTime + 3f;
            _iconTries++;
            GameObject holder = null;
            try
            {
                holder = new GameObject(Kit.Prefix + "PackIconTemp");
                holder.transform.position = new Vector3(0f, -520f, 0f);
                var copy = UnityEngine.Object.Instantiate(LabModels.PackSource(LabHost.Def.Pack), holder.transform);
                copy.transform.localPosition = Vector3.zero;
                copy.transform.localRotation = Quaternion.Euler(-10f, 30f, 0f);
                var s = IconFactory.GenerateIconSprite(holder.transform, 256, false, true, 0.8f);
                // Nothing is marked done here, so a later Update tries again; the holder is still
                // destroyed by finally.
                if (s == null) return;
                s.name = Kit.Prefix + "PackIcon";
                s.hideFlags = HideFlags.HideAndDontSave;
                if (s.texture != null) s.texture.hideFlags = HideFlags.HideAndDontSave;
                _icon = s;
                Def.Icon = s;
                _iconPx = Read(s, out _iconW, out _iconH);
                Pics.Clear(); // any picture made before this lacks the packaging
            }
            catch (Exception e) { Kit.Log?.Warning($"{LabHost.Def.Title}: the {LabHost.Def.Pack.Name} picture ({e.Message})."); }
            finally { if (holder != null) UnityEngine.Object.Destroy(holder); }
        }

        // The packaging's picture with the product's picture alpha-blended over its lower right corner.
        // Textures are read through a temporary RenderTexture, so they don't have to be CPU-readable.
        private static Sprite Packed(ProductDefinition prod)
        {
            if (prod == null || _iconPx == null) return null;
            var pic = prod.Icon;
            if (pic == null) return null;
            // A cached picture holds only while the product's icon is the same native sprite; a
            // new icon object redraws it.
            if (Pics.TryGetValue(prod.ID, out var p) && p.Sp != null && p.From == pic.Pointer) return p.Sp;
            var px = Read(pic, out var w, out var h);
            if (px == null) return null;
            var W = _iconW; var H = _iconH;
            var comp = (Color32[])_iconPx.Clone();
            // the product's picture, lower right, over a bit more than half the packaging's picture
            float side = Mathf.Min(W, H) * 0.56f;
            float left = W - side - W * 0.01f; float bottom = H * 0.01f;
            for (int y = Mathf.Max(0, (int)bottom); y < Mathf.Min(H, (int)(bottom + side) + 1); y++)
            for (int x = Mathf.Max(0, (int)left); x < Mathf.Min(W, (int)(left + side) + 1); x++)
            {
                // Nearest-pixel sampling, clamped so the rounding at the far edge cannot index
                // past the source.
                int sx = Mathf.Clamp((int)((x - left) / side * w), 0, w - 1);
                int sy = Mathf.Clamp((int)((y - bottom) / side * h), 0, h - 1);
                var g = px[sy * w + sx]; var d = comp[y * W + x];
                float a = g.a / 255f;
                // Transparent product pixels leave the packaging as it was.
                if (a <= 0.001f) continue;
                // Straight-alpha "over" blend: the result's alpha is the product's alpha plus what
                // it lets through of the packaging's.
                comp[y * W + x] = new Color32(
                    (byte)(g.r * a + d.r * (1 - a)), (byte)(g.g * a + d.g * (1 - a)), (byte)(g.b * a + d.b * (1 - a)),
                    (byte)Mathf.Clamp(g.a + d.a * (1 - a), 0f, 255f));
            }
            var tex = new Texture2D(W, H, TextureFormat.RGBA32, false);
            tex.name = Kit.Prefix + "Packed_" + prod.ID; tex.wrapMode = TextureWrapMode.Clamp;
            // The managed array has to be wrapped as an Il2Cpp array before Unity can take it.
            tex.SetPixels32(new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Color32>(comp)); tex.Apply(false);
            tex.hideFlags = HideFlags.HideAndDontSave;
            // Uses the packaging picture's pixels per unit, so both sprites show at the same size.
            var sp = Sprite.Create(tex, new Rect(0, 0, W, H), new Vector2(0.5f, 0.5f), _icon.pixelsPerUnit);
            sp.name = tex.name; sp.hideFlags = HideFlags.HideAndDontSave;
            Pics[prod.ID] = new Pic { Sp = sp, From = pic.Pointer };
            return sp;
        }

        internal static Color32[] Read(Sprite sp, out int w, out int h)
        {
            w = h = 0;
            var src = sp?.texture; if (src == null) return null;
            var r = sp.textureRect;
            w = Mathf.Max(1, Mathf.RoundToInt(r.width)); h = Mathf.Max(1, Mathf.RoundToInt(r.height));
            // The whole texture is blitted and only the sprite's rect is read, so a sprite cut
            // from a larger sheet comes out right.
            var rt = RenderTexture.GetTemporary(src.width, src.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            var prevRT = RenderTexture.active;
            try
            {
                Graphics.Blit(src, rt); RenderTexture.active = rt;
                var tmp = new Texture2D(w, h, TextureFormat.RGBA32, false);
                tmp.ReadPixels(new Rect(r.x, r.y, w, h), 0, 0); tmp.Apply(false);
                var two = tmp.GetPixels32(); var px = new Color32[two.Length];
                // Copied into a plain managed array, which Packed clones and indexes.
                for (int i = 0; i < two.Length; i++) px[i] = two[i];
                UnityEngine.Object.Destroy(tmp);
                return px;
            }
            finally { RenderTexture.active = prevRT; RenderTexture.ReleaseTemporary(rt); }
        }

        // ---- the packed product's picture wherever the game asks the icon manager for it -----------------------
        public static void Patch(Harmony h)
        {
            try
            {
                h.Patch(AccessTools.Method(typeof(ProductIconManager), nameof(ProductIconManager.GetIcon)),
                    prefix: new HarmonyMethod(typeof(LabPack), nameof(GetIconPrefix)));
            }
            catch (Exception e) { Kit.Log?.Warning(LabHost.Def.Title + ": packaging pictures (" + e.Message + ")."); }
        }

        /// <summary>
        /// Returning false makes Harmony skip the game's GetIcon and use __result.
        /// </summary>
        private static bool GetIconPrefix(string productID, string packagingID, ref Sprite __result)
        {
            // Two cases are taken over: the lab's own packaging, and a product of this lab's namespace
            // packed in the base game's brick.
            var tint = Def != null && string.Equals(packagingID, "brick", StringComparison.OrdinalIgnoreCase)
                && productID != null && LabHost.Def != null
                && productID.StartsWith(LabHost.Def.Ns + ":", StringComparison.OrdinalIgnoreCase);
            // Everything else, and everything before the definition exists, goes to the game's own
            // lookup.
            if (Def == null || (!tint && !string.Equals(packagingID, Def.ID, StringComparison.OrdinalIgnoreCase))) return true;
            try
            {
                var prod = Registry.GetItem<ProductDefinition>(productID);
                // The packed picture is tried first, then the bare packaging picture, then the
                // product's own icon.
                __result = Packed(prod) ?? _icon ?? prod?.Icon;
                // the game's own lookup only runs when nothing better was found
                return __result == null;
            }
            catch { return true; }
        }
    }
}
