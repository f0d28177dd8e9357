/*
 * Adds an LSD lab to the game on MelonLoader and prints art onto the tab models. LsdCore builds
 * one static lab definition, passes it to DordeTia.LabHost at start-up, and forwards the per-frame
 * update and GUI calls to it. Art is that definition's Decorate hook. It swaps each model material
 * whose name holds "ls_art" for a shared clone and paints the clone with a 128-pixel texture drawn
 * from a greyscale mask. Art.Update checks every two seconds which mask is wanted: one from a
 * BrandItMod.Brand type if one is loaded, else the "Art" preference. If the choice changes, it
 * repaints every clone.
 */
using HarmonyLib;
using MelonLoader;
using S1API.Products;
using S1API.Properties;
using S1API.Properties.Interfaces;
using UnityEngine;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using System.Text;
using System.IO.Compression;
using System.IO;
using System.Reflection;
using System.Collections.Generic;
using ZenroLix;
namespace LsdLabMod;
/// <summary>
/// Holds all art state in static fields, so every tab model in the session shares one set of clone
/// materials and one texture cache.
/// </summary>
internal static class Art
{
  /// <summary>
  /// _masks stays null until the first load and is never reset afterwards. _size is the side of
  /// each square mask in pixels. _next is the unscaled time of the next check in Update.
  /// </summary>
  static List<byte[]> _masks = null; static int _size = 0; static float _next = 0f; const int Tex = 128;
  /// <summary>
  /// Reads the masks at most once, because a non-null _masks ends every later call at once. A
  /// missing resource or bad header leaves the list empty, so the method returns false for the rest
  /// of the session. If reading fails partway, the masks read before the error are kept.
  /// </summary>
  static bool LoadSet()
  {
    if (_masks != null) return _masks.Count > 0; _masks = new List<byte[]>();
    try
    {
      using var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("LsdLabMod.res.stamps.bin");
      if (s == null) { Kit.Log?.Warning("LSD Lab: the art is missing, so tabs come out plain."); return false; }
      // The resource is zlib data that starts with the four ASCII bytes "BIS1", then a mask count
      // and a mask side length.
      var br = new BinaryReader(new ZLibStream(s, CompressionMode.Decompress)); if (Encoding.ASCII.GetString(br.ReadBytes(4)) != "BIS1") return false;
      int n = br.ReadInt32(); _size = br.ReadInt32();
      // Each entry is a length-prefixed name, which is read and thrown away, followed by
      // _size*_size bytes of coverage, one byte per pixel.
      for (int i = 0; i < n; i++) { int nl = br.ReadInt32(); br.ReadBytes(nl); _masks.Add(br.ReadBytes(_size * _size)); }
    }
    catch (System.Exception x) { Kit.Log?.Warning("LSD Lab: the art couldn't be read (" + x.Message + ")."); }
    return _masks.Count > 0;
  }
  /// <summary>
  /// Returns mask i's coverage at (u,v) in 0..1, blended bilinearly between pixel centres. Pixels
  /// outside the mask count as 0, so the art fades out at its border. For example, with _size 64
  /// and u 0.5, fx is 31.5, so pixels 31 and 32 are mixed half and half.
  /// </summary>
  static float Sample(int i, float u, float v)
  {
    byte[] m = _masks[i];
    float P(int px, int py) { return (px >= 0 && py >= 0 && px < _size && py < _size) ? (m[py * _size + px] * (1f / 255f)) : 0f; }
    float fx = u * _size - 0.5f, fy = v * _size - 0.5f;
    int ix = (int)System.Math.Floor(fx), iy = (int)System.Math.Floor(fy);
    float tx = fx - ix, ty = fy - iy;
    float a = P(ix, iy), b = P(ix + 1, iy), c = P(ix, iy + 1), d = P(ix + 1, iy + 1);
    return (a + (b - a) * tx) * (1f - ty) + (c + (d - c) * tx) * ty;
  }
  /// <summary>
  /// The search for the brand type runs only once; _looked stops it from scanning the loaded
  /// assemblies again on every two-second check.
  /// </summary>
  static System.Type _brand = null; static bool _looked = false;
  /// <summary>
  /// Reaches the other mod only through reflection. It reads the static field Current, then that
  /// object's Stamp field, and returns the value only if it is an int. Any missing piece or
  /// exception gives null.
  /// </summary>
  static int? BrandItStamp()
  {
    if (!_looked) { _looked = true; foreach (System.Reflection.Assembly a in System.AppDomain.CurrentDomain.GetAssemblies()) { try { System.Type t = a.GetType("BrandItMod.Brand", false); if (t != null) { _brand = t; break; } } catch { } } if (_brand != null) Kit.Log?.Msg("LSD Lab: Brand It is installed, so your tabs carry your brand's stamp."); }
    if (_brand == null) return null;
    try
    {
      var cur = _brand.GetField("Current", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)?.GetValue(null); if (cur == null) return null;
      object st = cur.GetType().GetField("Stamp", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)?.GetValue(cur);
      if (st is int v) return v;
    }
    catch { } return null;
  }
  /// <summary>
  /// Returns -1 when no masks are loaded. Otherwise a brand stamp wins and is wrapped into 0..n-1
  /// even when negative: with n 31 and stamp -3, ((-3 % 31) + 31) % 31 gives 28.
  /// </summary>
  static int Wanted()
  {
    int n = _masks != null ? _masks.Count : 0; if (n == 0) return -1;
    int? bi = BrandItStamp(); if (bi.HasValue) return ((bi.Value % n) + n) % n;
    // Without the preference entry, or with a null value, the default name "sun" is used.
    string pref = LsdCore.ArtPref != null && LsdCore.ArtPref.Value != null ? LsdCore.ArtPref.Value.Trim() : "sun";
    int k = System.Array.FindIndex(Names, x => string.Equals(x, pref, System.StringComparison.OrdinalIgnoreCase));
    // The fallback 18 is the position of "sun" in Names.
    return (k >= 0 && k < n) ? k : 18;
  }
  /// <summary>
  /// A name's position is used directly as the mask index. This order therefore has to follow the
  /// order of the masks in the resource, and the preference description lists these names.
  /// </summary>
  public static readonly string[] Names = new string[] { "crown", "skull", "leaf", "star", "flame", "diamond", "bolt", "moon", "eye", "heart", "rocket", "spade", "dice", "mushroom", "cherry", "dollar", "anchor", "ghost", "sun", "alien", "snowflake", "butterfly", "mountain", "target", "cat", "palm", "pill", "lips", "spiral", "rose", "wolf" };
  /// <summary>
  /// Cosmic picks the starry background with gold ink instead of the rainbow paper with dark ink.
  /// </summary>
  class Face { public Material M; public bool Cosmic; }
  static List<Face> Faces = new List<Face>();
  /// <summary>
  /// Keyed by "c" or "b" plus the stamp index, so each style and stamp pair is drawn only once.
  /// </summary>
  static Dictionary<string, Texture2D> Made = new Dictionary<string, Texture2D>();
  /// <summary>
  /// The stamp last painted on the clones. Update compares against it so it repaints only when the
  /// wanted stamp changes.
  /// </summary>
  static int _applied = -1;
  /// <summary>
  /// Looks at every renderer, inactive children included, and replaces each "ls_art" material with
  /// one clone per source material name. Every model then shares that clone, and one repaint in
  /// Update changes them all. Each clone is painted when it is created, so new models show the
  /// current art straight away.
  /// </summary>
  public static void Decorate(DordeTia.ProductSpec p, GameObject go)
  {
    foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
    {
      // Unity's sharedMaterials getter hands back a copy of the array, so the edited array has to
      // be assigned back afterwards, and only when a slot changed.
      var mats = r.sharedMaterials; bool changed = false;
      for (int i = 0; i < mats.Length; i++)
      {
        Material m = mats[i]; if (m == null || !m.name.Contains("ls_art")) continue;
        Face f = Faces.Find(x => x.M != null && x.M.name == m.name + "_ls");
        // DontUnloadUnusedAsset keeps the clone alive while no renderer is using it. A source
        // material whose name contains "cosmic" gets the foil style.
        if (f == null) { Material nm = new Material(m) { name = m.name + "_ls", hideFlags = HideFlags.DontUnloadUnusedAsset }; f = new Face { M = nm, Cosmic = m.name.Contains("cosmic") }; Faces.Add(f); if (LoadSet()) Apply(f, Wanted()); }
        mats[i] = f.M; changed = true;
      }
      if (changed) r.sharedMaterials = mats;
    }
  }
  public static void Update()
  {
    // Nothing happens until at least one clone exists. After that, the check runs at most once
    // every two seconds of unscaled time, so a paused game does not halt it.
    if (Faces.Count == 0 || Time.unscaledTime < _next) return; _next = Time.unscaledTime + 2f;
    if (!LoadSet()) return;
    int s = Wanted();
    if (s < 0 || s == _applied) return;
    foreach (Face f in Faces) Apply(f, s);
    _applied = s;
    // Shows the mask name when the index is inside Names, and "#" plus the index otherwise.
    Kit.Log?.Msg("LSD Lab: tabs are printed with the " + (s < Names.Length ? Names[s] : ("#" + s)) + ".");
  }
  /// <summary>
  /// Assigns the texture under both _BaseMap and _MainTex so that shaders reading either property
  /// show it. It sets both tints to white so that the texture's colours come through unchanged.
  /// </summary>
  static void Apply(Face f, int stamp)
  {
    if (f?.M == null || stamp < 0) return;
    Texture2D tex = Draw(f.Cosmic, stamp);
    if (tex == null) return;
    f.M.mainTexture = tex;
    if (f.M.HasProperty("_BaseMap")) f.M.SetTexture("_BaseMap", tex);
    if (f.M.HasProperty("_MainTex")) f.M.SetTexture("_MainTex", tex);
    f.M.color = Color.white;
    if (f.M.HasProperty("_BaseColor")) f.M.SetColor("_BaseColor", Color.white);
    _applied = stamp;
  }
  /// <summary>
  /// Paints a 128×128 texture, or returns the cached one. The random generator is seeded from the
  /// stamp and style, so a cosmic texture gets the same star field every time it is drawn.
  /// </summary>
  static Texture2D Draw(bool cosmic, int stamp)
  {
    string key = (cosmic ? "c" : "b") + stamp;
    if (Made.TryGetValue(key, out Texture2D cached) && cached != null) return cached;
    Color32[] px = new Color32[Tex * Tex];
    System.Random rnd = new System.Random(stamp * 31 + (cosmic ? 7 : 3));
    List<Vector3> stars = new List<Vector3>();
    // Places 26 stars, each with a radius between 0.006 and 0.016 of the texture width.
    if (cosmic) for (int i = 0; i < 26; i++) stars.Add(new Vector3((float)rnd.NextDouble(), (float)rnd.NextDouble(), 0.006f + (float)rnd.NextDouble() * 0.010f));
    for (int y = 0; y < Tex; y++)
      for (int x = 0; x < Tex; x++)
      {
        float u = (x + 0.5f) / Tex, v = (y + 0.5f) / Tex;
        // Shrinks the mask into the middle 74% of the texture and flips it vertically so that mask
        // row 0 lands at the top. For example, u 0.13 maps to ux 0 and u 0.87 to ux 1, so the
        // margins outside that range sample as empty.
        float ux = 0.5f + (u - 0.5f) / 0.74f, uy = 0.5f + (1f - v - 0.5f) / 0.74f;
        float a = Sample(stamp, ux, uy);
        float cx = u - 0.5f, cy = v - 0.5f, d = Mathf.Sqrt(cx * cx + cy * cy), ang = Mathf.Atan2(cy, cx);
        Color bg;
        if (!cosmic)
        {
          // The hue comes from the distance from the centre plus the angle in turns, with a small
          // sine wobble, which makes a swirl. The 1.15 gain gives full dark ink at a coverage of
          // about 0.87.
          float hue = Mathf.Repeat(d * 1.6f + (ang / 6.2831855f) * 0.35f + Mathf.Sin(ang * 3f + d * 9f) * 0.040f, 1f);
          bg = Color.HSVToRGB(hue, 0.62f, 0.98f);
          Color fc = Color.Lerp(bg, new Color(0.12f, 0.04f, 0.16f), Mathf.Clamp01(a * 1.15f));
          float edge = Mathf.Min(Mathf.Min(u, 1f - u), Mathf.Min(v, 1f - v));
          // Within 0.035 of any edge, about 4.5 pixels, the colour fades to off-white paper, and
          // is fully off-white at the very edge.
          if (edge < 0.035f) fc = Color.Lerp(new Color(0.95f, 0.93f, 0.88f), fc, edge / 0.035f);
          px[y * Tex + x] = fc;
        }
        else
        {
          // Dark blue at the centre shades to purple, reaching full purple at a distance of 2/3 or
          // more, which is only near the corners.
          bg = Color.Lerp(new Color(0.05f, 0.04f, 0.20f), new Color(0.35f, 0.10f, 0.45f), Mathf.Clamp01(d * 1.5f));
          // A star is pure white at its centre and fades linearly into the background at its
          // radius.
          foreach (Vector3 s in stars) { float sd = Mathf.Sqrt((u - s.x) * (u - s.x) + (v - s.y) * (v - s.y)); if (sd < s.z) bg = Color.Lerp(Color.white, bg, sd / s.z); }
          // A sine of u+v gives diagonal bands that scale the gold between 50% and 100%
          // brightness, like a foil shimmer.
          float sh = 0.75f + 0.25f * Mathf.Sin((u + v) * 9f); Color stamp2 = new Color(0.98f * sh, 0.78f * sh, 0.30f * sh);
          px[y * Tex + x] = Color.Lerp(bg, stamp2, Mathf.Clamp01(a * 1.2f));
        }
      }
    Texture2D t = new Texture2D(Tex, Tex, TextureFormat.RGBA32, true) { name = "ls_Art_" + key };
    t.wrapMode = TextureWrapMode.Clamp; t.filterMode = FilterMode.Trilinear; t.anisoLevel = 2;
    // The pixel array is wrapped for the IL2CPP side. Apply(true) builds the mipmaps that the
    // trilinear filter needs, and the hide flag keeps the cached texture from being unloaded.
    t.SetPixels32(new Il2CppStructArray<Color32>(px)); t.Apply(true); t.hideFlags = HideFlags.DontUnloadUnusedAsset;
    Made[key] = t; return t;
  }
}

/// <summary>
/// Declares no members of its own; everything comes from DordeTia.LabSupplierNpc.
/// </summary>
public sealed class JuniperVale : DordeTia.LabSupplierNpc { }

public sealed class LsdCore : MelonMod
{
  /// <summary>
  /// Created in OnInitializeMelon after the lab host starts, so Art.Wanted treats a null entry as
  /// "sun".
  /// </summary>
  internal static MelonPreferences_Entry<string> ArtPref;
  static Color Magenta => new Color(0.92f, 0.32f, 0.85f);
  /// <summary>
  /// Builds the whole lab as data. Recipes refer to products through their Key strings (OutProduct
  /// and Product) and to items through their Id strings, so renaming a key or id means changing
  /// every reference to it here. Decorate routes model set-up to Art.Decorate.
  /// </summary>
  internal static DordeTia.LabDef Build() => new DordeTia.LabDef
  {
    Title = "LSD Lab", Folder = "LsdLab", Prefix = "ls_", Ns = "eldelio.lsdlab", Short = "acid", KindName = "Acid",
    Accent = Magenta,
    Compat = DrugType.Shrooms, InputType = DrugType.Shrooms, InputName = "drops", Template = null,
    Region = S1API.Map.Region.Westville,
    DevKey = KeyCode.G, DevRow = 0,
    Products = new[]
    {
      new DordeTia.ProductSpec { Key = "prism-drops", Name = "Prism Drops", Base = true, Price = 120f, Addictiveness = 0.05f, Model = "LS_Drops.glb", Description = "A cobalt dropper bottle of glowing dew steeped out of prismleaf. Sell it as it is, or put it on paper, sugar or gel at a Blotter Press.", Properties = new PropertyBase[] { Property.ThoughtProvoking, Property.Glowie, Property.Euphoric }, IconEuler = new Vector3(15f, 30f, 0f) },
      new DordeTia.ProductSpec { Key = "blotter-tabs", Name = "Blotter Tabs", Price = 45f, Addictiveness = 0.05f, Model = "LS_Blotter.glb", Scale = 1.4f, Description = "Little squares of perforated art paper with a drop of Prism Drops on each, printed with your art.", Properties = new PropertyBase[] { Property.Euphoric, Property.ThoughtProvoking, Property.Energizing }, IconEuler = new Vector3(60f, 20f, 0f), BagScale = 0.8f, StationThick = 0.007f },
      new DordeTia.ProductSpec { Key = "sugar-cubes", Name = "Sugar Cubes", Price = 60f, Addictiveness = 0.05f, Model = "LS_Cubes.glb", Description = "Plain sugar cubes, each with a violet drop soaked into the top. Sweet, easy and old-fashioned.", Properties = new PropertyBase[] { Property.Euphoric, Property.Refreshing, Property.Calming }, IconEuler = new Vector3(35f, 25f, 0f), BagScale = 0.8f, StationThick = 0.014f },
      new DordeTia.ProductSpec { Key = "windowpanes", Name = "Windowpanes", Price = 90f, Addictiveness = 0.05f, Model = "LS_Panes.glb", Scale = 1.2f, Description = "Clear little squares of tinted gel holding a double drop. They catch the light like stained glass.", Properties = new PropertyBase[] { Property.BrightEyed, Property.Glowie, Property.ThoughtProvoking, Property.Focused }, IconEuler = new Vector3(45f, 25f, 0f), BagScale = 0.8f, StationThick = 0.007f },
      new DordeTia.ProductSpec { Key = "cosmic-tabs", Name = "Cosmic Tabs", Price = 160f, Addictiveness = 0.05f, Model = "LS_Cosmic.glb", Scale = 1.4f, Description = "Tabs on holographic foil paper with a double drop, your art printed in gold. The top shelf.", Properties = new PropertyBase[] { Property.AntiGravity, Property.Glowie, Property.Euphoric, Property.ThoughtProvoking }, IconEuler = new Vector3(60f, 20f, 0f), BagScale = 0.8f, StationThick = 0.007f },
    },
    Items = new[]
    {
      new DordeTia.ItemDef { Id = "ls_leaf", Name = "Prismleaf", Price = 30, Stack = 10, Model = "LS_Leaf.glb", Color = new Color(0.45f, 0.35f, 0.95f), Description = "A bundle of prismleaf fronds, a rare blue-violet fern that glitters in low light. One bundle steeps into six Prism Drops in a Dew Still." },
      new DordeTia.ItemDef { Id = "ls_sheets", Name = "Blotter Sheets", Price = 10, Stack = 20, Model = "LS_Sheets.glb", Color = new Color(0.98f, 0.65f, 0.20f), IconTilt = new Vector3(-50f, 0f, 0f), Description = "A pack of perforated art paper. One pack and a bottle of Prism Drops make ten Blotter Tabs on a Blotter Press." },
      new DordeTia.ItemDef { Id = "ls_sugar", Name = "Sugar Box", Price = 6, Stack = 20, Model = "LS_CubeBox.glb", Color = new Color(0.20f, 0.60f, 0.60f), Description = "A little box of plain sugar cubes. One box and a bottle of Prism Drops make six Sugar Cubes on a Blotter Press." },
      new DordeTia.ItemDef { Id = "ls_gel", Name = "Gel Sheets", Price = 18, Stack = 10, Model = "LS_Gel.glb", Color = new Color(0.50f, 0.85f, 0.90f), IconTilt = new Vector3(-50f, 0f, 0f), Description = "Thin sheets of tinted gel in a paper sleeve. One sleeve and two bottles of Prism Drops make eight Windowpanes on a Blotter Press." },
      new DordeTia.ItemDef { Id = "ls_foil", Name = "Foil Art Sheets", Price = 40, Stack = 10, Model = "LS_Foil.glb", Color = new Color(0.85f, 0.72f, 0.30f), IconTilt = new Vector3(-50f, 0f, 0f), Description = "Holographic foil paper for the good stuff. One pack and two bottles of Prism Drops make six Cosmic Tabs on a Blotter Press." }
    },
    Stations = new[]
    {
      new DordeTia.StationSpec
      {
        // Box appears to give the station's footprint size; the recipes below take prismleaf and
        // give prism-drops, which the press recipes use as input.
        Id = "ls_still", Name = "Dew Still", Price = 2000f, Model = "LS_Still.glb", Verb = "Steeping", Box = new Vector3(1.00f, 1.25f, 0.56f),
        Description = "A copper pot still on a workbench, with a burner, a glass coil and a flask. Steep prismleaf in it and it slowly gives up Prism Drops.",
        Lamp = "Lamp", Busy = "Steam", Tray = "Tray",
        Recipes = new[]
        {
          new DordeTia.RecipeSpec { Name = "Prism Drops", Note = "A bundle of prismleaf steeps into six bottles of Prism Drops.", Quality = 2, Minutes = 300f, OutProduct = "prism-drops", OutQty = 6, Inputs = new[] { new DordeTia.InputSpec { Item = "ls_leaf" } } },
          new DordeTia.RecipeSpec { Name = "Double Steep", Note = "Two bundles steeped slowly make six bottles of Premium Prism Drops.", Quality = 3, Minutes = 420f, OutProduct = "prism-drops", OutQty = 6, Inputs = new[] { new DordeTia.InputSpec { Item = "ls_leaf", Qty = 2 } } }
        }
      },
      new DordeTia.StationSpec
      {
        Id = "ls_press", Name = "Blotter Press", Price = 2600f, Model = "LS_Press.glb", Verb = "Printing", Box = new Vector3(1.00f, 1.25f, 0.60f),
        Description = "A print bed with a dropper head that runs over the sheet and a UV lamp. It puts Prism Drops on blotter paper, sugar, gel and foil, a batch at a time.",
        Slide = new[] { "Head:0.12:1.6" }, Lamp = "Lamp", Tray = "Tray",
        Recipes = new[]
        {
          new DordeTia.RecipeSpec { Name = "Blotter Tabs", Note = "A bottle of Prism Drops and a pack of blotter sheets make ten Blotter Tabs.", Minutes = 40f, OutProduct = "blotter-tabs", OutQty = 10, Inputs = new[] { new DordeTia.InputSpec { Product = "prism-drops" }, new DordeTia.InputSpec { Item = "ls_sheets" } } },
          new DordeTia.RecipeSpec { Name = "Sugar Cubes", Note = "A bottle of Prism Drops and a sugar box make six Sugar Cubes.", Minutes = 30f, OutProduct = "sugar-cubes", OutQty = 6, Inputs = new[] { new DordeTia.InputSpec { Product = "prism-drops" }, new DordeTia.InputSpec { Item = "ls_sugar" } } },
          new DordeTia.RecipeSpec { Name = "Windowpanes", Note = "Two bottles of Prism Drops and a sleeve of gel sheets make eight Windowpanes.", Minutes = 60f, OutProduct = "windowpanes", OutQty = 8, Inputs = new[] { new DordeTia.InputSpec { Product = "prism-drops", Qty = 2 }, new DordeTia.InputSpec { Item = "ls_gel" } } },
          new DordeTia.RecipeSpec { Name = "Cosmic Tabs", Note = "Two bottles of Prism Drops and a pack of foil art sheets make six Cosmic Tabs.", Minutes = 75f, OutProduct = "cosmic-tabs", OutQty = 6, Inputs = new[] { new DordeTia.InputSpec { Product = "prism-drops", Qty = 2 }, new DordeTia.InputSpec { Item = "ls_foil" } } }
        }
      }
    },
    Pack = new DordeTia.PackSpec { Id = "ls_book", Name = "Tab Book", Model = "LS_Book.glb", Template = "jar", Price = 3, Tint = new Color(0.35f, 0.08f, 0.50f), Description = "A folded card book with a gold star on the cover that holds five tabs, cubes or panes. Pack them into it at a packaging station, the same as a jar." },
    Supplier = new DordeTia.PersonSpec
    {
      Id = "ls_juniper", First = "Juniper", Last = "Vale", Gender = 1f, Height = 0.98f, Weight = 0.35f,
      Skin = new Color32(0xEA, 0xC4, 0xA8, 0xFF),
      Hair = "Avatar/Hair/longcurly/LongCurly", HairCol = new Color(0.55f, 0.22f, 0.10f),
      Face = "Avatar/Layers/Face/Face_SlightSmile",
      Top = "Avatar/Layers/Top/T-Shirt", TopCol = new Color(0.95f, 0.50f, 0.15f),
      Bottom = "Avatar/Layers/Bottom/Jeans", BottomCol = new Color(0.45f, 0.55f, 0.75f),
      Shoes = "Avatar/Accessories/Feet/Sandals/Sandals", ShoeCol = new Color(0.45f, 0.30f, 0.18f),
      Head = "Avatar/Accessories/Head/SmallRoundGlasses/SmallRoundGlasses", HeadCol = new Color(0.85f, 0.60f, 0.20f),
      Chest = "Avatar/Accessories/Chest/OpenVest/OpenVest", ChestCol = new Color(0.35f, 0.15f, 0.45f)
    },
    StashDrop = "b77ed1a0-c729-41d5-b8a2-81b480ca971f",
    StashText = "One more thing: everything you order goes on your tab. Leave what you owe in my stash {where}. It's marked on your map. Peace.",
    SupplierIntro = "Hey, it's Juniper. A little bird says you're open to new things. I grow prismleaf, and I can set you up with a Dew Still, a Blotter Press, blotter paper, sugar, gel and foil sheets, and Tab Books. Text me an order and I'll leave it at a drop. Your tabs carry your art, and your regular customers will take every one you print.",
    Customers = System.Array.Empty<DordeTia.PersonSpec>(),
    Decorate = Art.Decorate
  };
  /// <summary>
  /// Any exception during start-up, from the host or from creating the preference, is caught and
  /// logged as a single error message.
  /// </summary>
  public override void OnInitializeMelon()
  {
    try
    {
      DordeTia.LabHost.Init(this, Build(), HarmonyInstance);
      // Reuses the "LsdLab" category if it already exists and adds the "Art" entry with "sun" as
      // its default.
      ArtPref = (MelonPreferences.GetCategory("LsdLab") ?? MelonPreferences.CreateCategory("LsdLab", "LSD Lab"))
        .CreateEntry("Art", "sun", "Blotter art", "The art printed on your Blotter Tabs and Cosmic Tabs when Brand It isn't installed (with Brand It, your brand's stamp is used). One of: " + string.Join(", ", Art.Names) + ".");
      LoggerInstance.Msg("LSD Lab loaded. Juniper Vale texts you once you're in your save; order the Dew Still from her.");
    } catch (System.Exception ex) { LoggerInstance.Error("LSD Lab couldn't start: " + ex.Message + ". It needs MelonLoader 0.7 and S1API (Bars fork) 3.2.3 or newer."); }
  }
  /// <summary>
  /// Runs the host update first. Art.Update is wrapped so that an art failure is silently swallowed
  /// and never reaches the frame loop.
  /// </summary>
  public override void OnUpdate()
  {
    DordeTia.LabHost.Update();
    try { Art.Update(); } catch { }
  }
  public override void OnGUI()
  {
    DordeTia.LabHost.OnGUI();
  }
}
