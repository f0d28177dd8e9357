/*
 * Builds the data for a pill-press lab and paints a stamp mask into pill materials. The mod entry
 * point hands Build's definition to LabHost at startup, registers the stamp preference, and
 * forwards each frame's update and GUI calls. Stamp.Decorate goes into that definition as the
 * model hook: it swaps every material whose name contains pp_stamp for one shared copy and paints
 * it. Stamp.Update checks the wanted stamp every two seconds and repaints all the copies when it
 * changes. Masks load once from an embedded zlib resource, and the textures are cached by base
 * colour and stamp.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Collections.Generic;
using System.Reflection;
using DordeTia;
using ZenroLix;
using S1API.Products;
using S1API.Properties;
using S1API.Properties.Interfaces;
using S1API.Map;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelonLoader;
using KeyCode = UnityEngine.KeyCode;
using UnityEngine;
using MapRegionType = S1API.Map.Region;

namespace PillPressMod
{
    public sealed class PillCore : MelonMod
    {
        /// <summary>
        /// Returns a new definition on each call, holding the items, products, one station, the
        /// pack and the supplier. Recipe OutProduct values must match a product Key, and recipe
        /// Item values must match an ItemDef Id.
        /// </summary>
        internal static DordeTia.LabDef Build()
        {
            // Appended to every recipe input label, so each one reads like "Meth (any, loose or
            // packed)".
            const string Any = "(any, loose or packed)";
            return new DordeTia.LabDef
            {
                Title = "Pill Press", Folder = "PillPress", Prefix = "pp_", Ns = "eldelio.pillpress",
                Short = "pills", KindName = "Pills",
                Accent = Pink, Compat = DrugType.MDMA, InputType = DrugType.Methamphetamine, InputName = "product", Template = "cocaine",
                Region = MapRegionType.Uptown, DevKey = KeyCode.Backspace, DevRow = 5,
                Items = new[]
                {
                    new ItemDef { Id = "pp_binder", Name = "Pill Binder", Price = 15, Stack = 20, Model = "PP_Binder.glb", Color = new Color(0.85f, 0.85f, 0.88f), Description = "A tub of pressing powder that holds a pill together. One tub and four of your product press six pills on a Pill Press." },
                    new ItemDef { Id = "pp_gelcaps", Name = "Gel Caps", Price = 10, Stack = 20, Model = "PP_GelCaps.glb", Color = new Color(0.2f, 0.6f, 0.2f), Description = "A box of empty softgel shells. One box and four of your weed fill six Green Gels on a Pill Press." },
                },
                Products = new[]
                {
                    new ProductSpec { Key = "blue-diamonds", Name = "Blue Diamonds", Price = 115, Addictiveness = 0.45f, Model="PP_Diamonds.glb", Description="Diamond-shaped blue pills pressed from your own meth, each one stamped with your mark.",
                        Properties = new PropertyBase[] { Property.Energizing, Property.Euphoric, Property.Electrifying }, IconEuler = new Vector3(55,20,0) },
                    new ProductSpec { Key = "snow-caps", Name = "Snow Caps", Price = 190, Addictiveness = 0.5f, Model="PP_SnowCaps.glb", Description="Round white pills pressed from your own cocaine, stamped with your mark. Clean, bright and expensive.",
                        Properties = new PropertyBase[] { Property.Energizing, Property.BrightEyed, Property.Focused }, IconEuler = new Vector3(55,20,0) },
                    new ProductSpec { Key = "dream-tabs", Name = "Dream Tabs", Price = 95, Addictiveness = 0.15f, Model="PP_DreamTabs.glb", Description="Violet pills pressed from your own shrooms, stamped with your mark. Easier to dose than a handful of caps.",
                        Properties = new PropertyBase[] { Property.ThoughtProvoking, Property.Euphoric, Property.Calming }, IconEuler = new Vector3(55,20,0) },
                    new ProductSpec { Key = "green-gels", Name = "Green Gels", Price = 60, Addictiveness = 0.1f, Model="PP_GreenGels.glb",  Description="Soft green capsules filled with oil from your own weed. No smoke, no smell, just a slow calm.",
                        Properties = new PropertyBase[] { Property.Calming, Property.Sedating, Property.Munchies }, IconEuler = new Vector3(45,20,0) },
                },
                Stations = new[]
                {
                    new StationSpec
                    {
                        // Every recipe outputs six units. Each takes four, or five for Dream Tabs,
                        // of any product of one drug type, plus one listed item.
                        Id = "pp_press", Name = "Pill Press", Price = 4500, Model="PP_Press.glb",
                        Verb = "Pressing", Box = new Vector3(0.84f,1.32f,0.6f),
                        Description = "A rotary tablet press with twelve punches on a spinning turret. Feed it your product and binder and it presses stamped pills into the tray, a batch at a time.",
                        Spin = new [] {"Turret:y:220"}, Lamp = "Lamp", Tray = "Tray",
                        // Any of your own product counts, packed or loose.
                        Recipes = new[]
                        {
                            new RecipeSpec { Name="Blue Diamonds", Note="Four of your meth and a tub of binder press six Blue Diamonds.", Minutes=60, OutProduct="blue-diamonds", OutQty=6, Inputs=new[]{ new InputSpec{AnyOfType=true, Type=DrugType.Methamphetamine, Qty=4, Label="Meth "+Any}, new InputSpec{Item="pp_binder"} } },
                            new RecipeSpec { Name="Snow Caps", Note="Four of your cocaine and a tub of binder press six Snow Caps.", Minutes=60, OutProduct="snow-caps", OutQty=6, Inputs=new[]{ new InputSpec{AnyOfType=true, Type=DrugType.Cocaine, Qty=4, Label="Cocaine "+Any}, new InputSpec{Item="pp_binder"} } },
                            new RecipeSpec { Name="Dream Tabs", Note="Five of your shrooms and a tub of binder press six Dream Tabs.", Minutes=50, OutProduct="dream-tabs", OutQty=6, Inputs=new[]{ new InputSpec{AnyOfType=true, Type=DrugType.Shrooms, Qty=5, Label="Shrooms "+Any}, new InputSpec{Item="pp_binder"} } },
                            new RecipeSpec { Name="Green Gels", Note="Four of your weed and a box of gel caps fill six Green Gels.", Minutes=45, OutProduct="green-gels", OutQty=6, Inputs=new[]{ new InputSpec{AnyOfType=true, Type=DrugType.Marijuana, Qty=4, Label="Weed "+Any}, new InputSpec{Item="pp_gelcaps"} } },
                        },
                    },
                },
                Pack = new PackSpec { Id="pp_bottle", Name="Pill Bottle", Model="PP_Bottle.glb", Template="jar", Price=4, Tint=new Color(0.45f,0.18f,0.03f),
                    Description = "An amber pill bottle with a child-proof cap that holds five. Pack pills into it at a packaging station, the same as a jar." },
                Supplier = new PersonSpec
                {
                    Id = "pp_felix", First = "Felix", Last = "Hale", Gender = 0, Height = 0.98f, Weight = 0.30f
                    ,Skin = new Color32(232,200,175,255), Hair="Avatar/Hair/receding/Receding", HairCol=new Color(0.35f,0.30f,0.25f), Face="Avatar/Layers/Face/Face_SlightFrown"
                    ,Top="Avatar/Layers/Top/Buttonup", TopCol=new Color(0.92f,0.93f,0.95f), Bottom="Avatar/Layers/Bottom/Jeans", BottomCol=new Color(0.10f,0.10f,0.12f)
                    ,Shoes="Avatar/Accessories/Feet/CombatBoots/CombatBoots", ShoeCol=new Color(0.08f,0.06f,0.05f), Head="Avatar/Accessories/Head/SmallRoundGlasses/SmallRoundGlasses", HeadCol=new Color(0.75f,0.60f,0.30f),
                },
                StashDrop = "51e8f8ec-adcb-4800-8020-55cc24f9ba40",
                StashText = "One more thing. Everything you order goes on your tab. Leave what you owe in my stash {where}. It's marked on your map. Don't make me ask twice.",
                SupplierIntro = "This is Dr. Hale. Former pharmacist, current consultant. I hear you make product. Pressed into pills, it sells for more and nobody asks what's in the baggie. I can supply a rotary Pill Press, binder, gel caps and Pill Bottles. Text me an order and I'll leave it at a drop. Your pills carry your stamp, and my clients Uptown pay well for a stamp they trust.",
                Customers = Array.Empty<PersonSpec>(),
                Decorate = Stamp.Decorate,
            };
        }

        /// <summary>
        /// Builds a new Color on every read.
        /// </summary>
        private static Color Pink { get { return new Color(0.98f, 0.36f, 0.68f); } }

        /// <summary>
        /// Stays null if LabHost.Init throws, because it is only assigned after that call. Wanted
        /// then falls back to "crown".
        /// </summary>
        internal static MelonLoader.MelonPreferences_Entry<string> StampPref;

        public override void OnInitializeMelon()
        {
            try
            {
                // Runs before the preference is created. A failure here skips the preference and
                // lands in the catch below.
                LabHost.Init(this, Build(), HarmonyInstance);
                // Your stamp, used when Brand It isn't installed.
                var cat = MelonLoader.MelonPreferences.GetCategory("PillPress") ?? MelonLoader.MelonPreferences.CreateCategory("PillPress", "Pill Press");
                // Lists the valid names from Stamp.Names in the help text. An unknown value
                // resolves to index 0 in Stamp.Wanted.
                StampPref = cat.CreateEntry<string>("Stamp", "crown", "Pill stamp", "The stamp pressed into your pills when Brand It isn't installed (with Brand It, your brand's stamp is used). One of: " + string.Join(", ", Stamp.Names) + ".");
                LoggerInstance.Msg("Pill Press loaded. Dr. Felix Hale texts you once you're in your save; order the press from him.");
            }
            catch (Exception error) { LoggerInstance.Error("Pill Press couldn't start: " + error.Message + ". It needs MelonLoader 0.7 and S1API (Bars fork) 3.2.3 or newer."); }
        }
        /// <summary>
        /// Swallows stamp errors so they cannot throw out of the per-frame call. LabHost.Update
        /// sits outside the try.
        /// </summary>
        public override void OnUpdate() { LabHost.Update(); try { Stamp.Update(); } catch {} }
        public override void OnGUI() { LabHost.OnGUI(); }
    }

    /// <summary>
    /// Presses a stamp into every pill's material. The greyscale stamp masks ship as a compressed resource. With Brand It
    /// installed the pill uses your brand's stamp, otherwise the one chosen in the preferences.
    /// </summary>
    internal static class Stamp
    {
        /// <summary>
        /// Indexes match the mask order in the resource. Wanted accepts a name only if its index is
        /// below the number of loaded masks.
        /// </summary>
        public static readonly string[] Names = { "crown","skull","leaf","star","flame","diamond","bolt","moon","eye","heart","rocket","spade","dice","mushroom","cherry","dollar","anchor","ghost","sun","alien","snowflake","butterfly","mountain","target","cat","palm","pill","lips","spiral","rose","wolf" };

        /// <summary>
        /// M is the shared per-source copy. Base is the source tint, captured before Apply whitens
        /// the copy, and it becomes the texture colour.
        /// </summary>
        sealed class Face { public Material M; public Color Base; }
        /// <summary>
        /// Holds one entry per distinct source material name. Update repaints every entry.
        /// </summary>
        static readonly List<Face> Faces = new List<Face>();
        /// <summary>
        /// Cache keyed by "RRGGBB|stamp". Textures are never freed, so reuse across faces saves
        /// allocations.
        /// </summary>
        static readonly Dictionary<string, Texture2D> Made = new Dictionary<string, Texture2D>();
        /// <summary>
        /// Null means not yet tried. After the first LoadSet it is never null, even when loading
        /// failed, so loading is attempted only once.
        /// </summary>
        static List<byte[]> _masks;
        /// <summary>
        /// _applied is the last stamp index painted, or -1 for none. Update compares against it to
        /// skip repainting.
        /// </summary>
        static int _size, _applied = -1;
        /// <summary>
        /// Unscaled time before which Update does nothing.
        /// </summary>
        static float _next;
        /// <summary>
        /// Side length of each generated texture in pixels.
        /// </summary>
        const int Tex = 128;

        static bool LoadSet()
        {
            // Reports the cached result, so a missing or corrupt resource is not reread each
            // frame.
            if (_masks != null) return _masks.Count > 0;
            _masks = new List<byte[]>();
            try
            {
                using (var src = Assembly.GetExecutingAssembly().GetManifestResourceStream("PillPressMod.res.stamps.bin"))
                {
                    if (src == null) { Kit.Log?.Warning("Pill Press: the stamps are missing, so pills come out plain."); return false; }
                    // Reads the whole stream through zlib, and every value below comes from the
                    // decompressed bytes.
                    var r = new BinaryReader(new ZLibStream(src, CompressionMode.Decompress));
                    // A wrong four-byte tag leaves the list empty, so stamping is disabled.
                    if (System.Text.Encoding.ASCII.GetString(r.ReadBytes(4)) != "BIS1") return false;
                    // The header gives the mask count, then the side length shared by every mask.
                    int count = r.ReadInt32(); _size = r.ReadInt32();
                    // Each entry is a length-prefixed block, read and discarded, followed by
                    // size×size bytes of mask. A mid-file error keeps the masks already read.
                    for (int i = 0; i < count; i++) { r.ReadBytes(r.ReadInt32()); _masks.Add(r.ReadBytes(_size * _size)); }
                }
            }
            catch (Exception e) { Kit.Log?.Warning("Pill Press: the stamps couldn't be read (" + e.Message + ")."); }
            return _masks.Count > 0;
        }

        /// <summary>
        /// Bilinear sample of mask i at normalized (u, v), with 0 to 1 spanning the mask. For
        /// example, with size 64 and u=0.5, x becomes 31.5, so the result averages columns 31 and
        /// 32 equally.
        /// </summary>
        static float Sample(int i, float u, float v)
        {
            byte[] a = _masks[i];
            // Outside the mask counts as 0, so samples beyond the edges fade to unstamped.
            float At(int px, int py) { return (px >= 0 && py >= 0 && px < _size && py < _size) ? a[py * _size + px] / 255f : 0f; }
            // The half-pixel shift puts pixel centres at integer coordinates.
            float x = u * _size - 0.5f, y = v * _size - 0.5f;
            int x0 = (int)Math.Floor(x), y0 = (int)Math.Floor(y);
            float fx = x - x0, fy = y - y0;
            float p00 = At(x0, y0), p10 = At(x0 + 1, y0), p01 = At(x0, y0 + 1), p11 = At(x0 + 1, y0 + 1);
            return (p00 + (p10 - p00) * fx) * (1 - fy) + (p01 + (p11 - p01) * fx) * fy;
        }

        // Which mask is wanted: Brand It's if it's loaded, otherwise your own choice in the preferences, otherwise the crown.
        static Type _brand; static bool _looked;
        /// <summary>
        /// Resolves the type once per session. It then reads a static Current field and its
        /// instance Stamp field on every call, returning null unless that value is a boxed int.
        /// </summary>
        static int? BrandItStamp()
        {
            if (!_looked)
            {
                _looked = true;
                // Assemblies that throw on GetType are skipped. The first assembly that exposes
                // the type wins.
                foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
                    try { var t = a.GetType("BrandItMod.Brand", false); if (t != null) { _brand = t; break; } } catch {}
                if (_brand != null) Kit.Log?.Msg("Pill Press: Brand It is installed, so your pills carry your brand's stamp.");
            }
            if (_brand == null) return null;
            try
            {
                object cur = _brand.GetField("Current", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(null);
                object v = cur?.GetType().GetField("Stamp", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(cur);
                // Any other type, or a missing field, falls through to null.
                if (v is int) return (int)v;
            }
            catch {}
            return null;
        }

        /// <summary>
        /// Returns a mask index in range, or -1 when no masks are loaded. The brand value takes
        /// priority over the preference.
        /// </summary>
        static int Wanted()
        {
            int n = _masks?.Count ?? 0; if (n == 0) return -1;
            int? brand = BrandItStamp();
            // Wraps into range even for negative values. For example, with 31 masks a brand of -1
            // gives ((-1 % 31) + 31) % 31 = 30, and 33 gives 2.
            if (brand != null) return ((brand.Value % n) + n) % n;
            // A null preference, for instance when startup failed, reads as "crown". Surrounding
            // spaces are ignored.
            string name = (PillCore.StampPref?.Value ?? "crown").Trim();
            // The match ignores case.
            int k = Array.FindIndex(Names, x => string.Equals(x, name, StringComparison.OrdinalIgnoreCase));
            // Index 0 is the fallback when the name is unknown or beyond the loaded masks.
            return (k >= 0 && k < n) ? k : 0;
        }

        /// <summary>Give a pill's model its own stamped material.</summary>
        public static void Decorate(ProductSpec p, GameObject go)
        {
            // Includes inactive children, so hidden parts are stamped too.
            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
            {
                var mats = r.sharedMaterials; bool changed = false;
                for (int i = 0; i < mats.Length; i++)
                {
                    var m = mats[i];
                    // Only materials whose name contains pp_stamp are replaced. All other slots
                    // keep their original material.
                    if (m == null || !m.name.Contains("pp_stamp")) continue;
                    // Matches on the copy's name, so every model using the same source material
                    // shares one copy and one repaint.
                    Face f = Faces.Find(x => x.M != null && x.M.name == m.name + "_pp");
                    if (f == null)
                    {
                        // Copies the source so its shared asset is not modified. The flag keeps
                        // the copy alive through unused-asset unloads.
                        var own = new Material(m) { name = m.name + "_pp", hideFlags = HideFlags.DontUnloadUnusedAsset };
                        // Reads the tint before Apply overwrites it. It prefers _BaseColor and
                        // falls back to the material's main colour.
                        f = new Face { M = own, Base = m.HasProperty("_BaseColor") ? m.GetColor("_BaseColor") : m.color };
                        Faces.Add(f);
                        // Only new copies are painted here. Existing copies are already painted,
                        // and Update repaints them.
                        if (LoadSet()) Apply(f, Wanted());
                    }
                    // Assigns back through a copied array, because editing the sharedMaterials
                    // array alone does not change the renderer.
                    mats[i] = f.M; changed = true;
                }
                if (changed) r.sharedMaterials = mats;
            }
        }

        /// <summary>Retexture anything already made when the stamp changes.</summary>
        public static void Update()
        {
            // Skips work until a pill has been decorated, and runs at most once every two seconds
            // of real time.
            if (Faces.Count == 0 || Time.unscaledTime < _next) return; _next = Time.unscaledTime + 2f;
            if (!LoadSet()) return;
            // Repaints only when the wanted index differs from the last one painted.
            int n = Wanted(); if (n < 0 || n == _applied) return;
            foreach (var f in Faces) Apply(f, n);
            // Names the stamp when the index is in the list, otherwise shows it as "#n".
            _applied = n; Kit.Log?.Msg("Pill Press: pills are stamped with the " + (n < Names.Length ? Names[n] : "#" + n) + ".");
        }

        /// <summary>
        /// Silently does nothing for a missing material or a negative stamp.
        /// </summary>
        static void Apply(Face f, int stamp)
        {
            if (f?.M == null || stamp < 0) return;
            // Draw bakes Base into the pixels, so the colour properties below are set to white to
            // avoid tinting twice.
            Texture2D tex = Draw(f.Base, stamp); if (tex == null) return;
            f.M.mainTexture = tex;
            if (f.M.HasProperty("_BaseMap")) f.M.SetTexture("_BaseMap", tex);
            if (f.M.HasProperty("_MainTex")) f.M.SetTexture("_MainTex", tex);
            f.M.color = Color.white;
            if (f.M.HasProperty("_BaseColor")) f.M.SetColor("_BaseColor", Color.white);
            // Records the painted index even when called from Decorate, so Update won't
            // immediately repaint all faces.
            _applied = stamp;
        }

        /// <summary>
        /// Draws one Tex×Tex texture of the base colour, darkened under the mask with an embossed
        /// edge and a slight rim falloff.
        /// </summary>
        static Texture2D Draw(Color c, int stamp)
        {
            // The key ignores alpha, so colours that differ only in alpha share a texture.
            string key = UnityEngine.ColorUtility.ToHtmlStringRGB(c) + "|" + stamp;
            if (Made.TryGetValue(key, out Texture2D t) && t != null) return t;
            var px = new Il2CppStructArray<Color32>(Tex * Tex);
            for (int i = 0; i < Tex; i++)
            for (int j = 0; j < Tex; j++)
            {
                // i is the row and j the column. fu and fv are texel centres in 0 to 1.
                float fu = (j + 0.5f) / Tex, fv = (i + 0.5f) / Tex;
                // Swaps and flips the axes and scales by 1/0.68, so the mask covers the middle 68%
                // of the texture. For example, fv=0.16 gives mu=1 and fv=0.84 gives mu=0, and
                // outside that band the mask reads 0.
                float mu = 0.5f + (1f - fv - 0.5f) / 0.68f, mv = 0.5f + (1f - fu - 0.5f) / 0.68f;
                float m = Sample(stamp, mu, mv);
                // A second sample at a small diagonal offset compares against m to find edges.
                float s = Sample(stamp, mu - 0.01171875f, mv - 0.01171875f);
                // Full coverage with no edge gives a shade of 0.58. Where the offset sample is
                // higher the edge lightens by up to 0.30, and where it is lower it darkens by up
                // to 0.12.
                float shade = 1f - 0.42f * m + 0.30f * Mathf.Max(0, s - m) - 0.12f * Mathf.Max(0, m - s), du = fu - 0.5f, dv = fv - 0.5f;
                // No darkening within 0.40 of the centre, rising to 12% at 0.80. For example, a
                // distance of 0.6 gives a factor of 1 - 0.5·0.12 = 0.94.
                shade *= 1f - Mathf.Clamp01((Mathf.Sqrt(du * du + dv * dv) - 0.40f) * 2.5f) * 0.12f;
                Color o = new Color(c.r * shade, c.g * shade, c.b * shade, 1f);
                px[i * Tex + j] = o;
            }
            // Mipmaps are requested, so Apply(true) below can build them for the trilinear filter.
            var fresh = new Texture2D(Tex, Tex, TextureFormat.RGBA32, true)
            {
                name = "pp_Stamp_" + key, wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Trilinear, anisoLevel = 2
            };
            // Uploads the pixels with mipmaps. The flag keeps the cached texture from being
            // unloaded while it is still in the cache.
            fresh.SetPixels32(px); fresh.Apply(true); fresh.hideFlags = HideFlags.DontUnloadUnusedAsset;
            Made[key] = fresh; return fresh;
        }
    }
}
