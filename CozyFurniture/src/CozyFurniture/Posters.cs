using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Il2CppBytes = Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<byte>;
using MelonLoader;
using MelonLoader.Utils;
using ZenroLix;
using static ZenroLix.Placement;
using UnityEngine;

namespace CozyFurniture;

/// <summary>
/// Posters you can hang on any wall, plus a car poster for the garage, with
/// pictures you can swap. Put your own PNG/JPG files in the game's UserData\
/// "Cozy Posters" folder and the Look prompt flips through them; the framed
/// edges size themselves to portrait, landscape or square shapes. The wall
/// ones start with a rock and roll print; the car one starts with three car
/// prints.
/// </summary>
internal static class Posters
{
    public const string PosterId = "cf_poster";
    public const string CarPosterId = "cf_carposter";

    private static readonly string[][] Builtins = new[]
    {
        new[] { "@rock", "CozyFurniture.posters.rock.jpg", "Rock and Roll" },
        new[] { "@car1", "CozyFurniture.posters.car1.jpg", "American Muscle" },
        new[] { "@car2", "CozyFurniture.posters.car2.jpg", "Neon Nights" },
        new[] { "@car3", "CozyFurniture.posters.car3.jpg", "Grand Prix" },
    };

    private const float MaxSide = 0.9f;
    private const string DefaultRes = "CozyFurniture.posters.rock.jpg";

    private static bool IsPoster(Placed p)
        => p?.Spec != null && (p.Spec.Id == PosterId || p.Spec.Id == CarPosterId);

    private static string DefaultKey(Placed p)
        => p?.Spec != null && p.Spec.Id == CarPosterId ? "@car1" : "@rock";

    private static readonly Dictionary<string, Texture2D> Tex
        = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<int, string> Shown = new();
    private static readonly HashSet<int> Owned = new();
    private static Texture2D _default;
    private static Material _base;
    private static float _nextScan;
    private static int _version = -1;

    internal static string Folder
        => Path.Combine(MelonEnvironment.UserDataDirectory, "Cozy Posters");

    public static ItemSpec Spec() => new()
    {
        Id = PosterId,
        Name = "Poster",
        Price = 40f,
        Kind = PlaceKind.Wall,
        RotateStep = 0f,
        IconColor = new Color(0.75f, 0.12f, 0.08f),
        BuildModel = () => Model("@rock"),
        Description =
            "A framed poster for any wall. It comes with a rock and roll print and three car prints. " +
            "Put your own pictures (PNG or JPG) in the UserData\\Cozy Posters folder in your " +
            "game folder, then look at the poster and press E to flip through them."
    };

    public static ItemSpec CarSpec() => new()
    {
        Id = CarPosterId,
        Name = "Car Poster",
        Price = 40f,
        Kind = PlaceKind.Wall,
        RotateStep = 0f,
        IconColor = new Color(0.95f, 0.45f, 0.1f),
        BuildModel = () => Model("@car1"),
        Description =
            "A framed car poster for the garage. Look at it and press E to flip between three prints: " +
            "American Muscle, Neon Nights and Grand Prix (plus the rock print and your own pictures from UserData\\Cozy Posters)."
    };

    private static GameObject Model(string key)
    {
        var root = new GameObject("CF_POSTER");
        root.transform.SetParent(Models.Root, false);

        var frame = GameObject.CreatePrimitive(PrimitiveType.Cube);
        frame.name = "Frame";
        // Child colliders are removed; only the root BoxCollider sized in Fit is hit.
        UnityEngine.Object.Destroy(frame.GetComponent<Collider>());
        frame.transform.SetParent(root.transform, false);
        frame.GetComponent<Renderer>().sharedMaterial
            = Models.Mat("poster_frame", new Color(0.04f, 0.04f, 0.045f), metallic: 0.1f, smooth: 0.45f);

        var pic = GameObject.CreatePrimitive(PrimitiveType.Quad);
        pic.name = "Picture";
        UnityEngine.Object.Destroy(pic.GetComponent<Collider>());
        pic.transform.SetParent(root.transform, false);
        // Face outward.
        pic.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);

        root.AddComponent<BoxCollider>();
        var built = Builtin(key);
        Fit(root, built);
        SetPicture(root, built);
        return root;
    }

    /// <summary>
    /// Size the frame and picture quad to the picture's shape: wider pictures
    /// get a wider frame, taller ones a taller frame, squares stay square, and
    /// the collider follows so the bigger posters are easy to pick up.
    /// </summary>
    private static void Fit(GameObject root, Texture2D t)
    {
        // Without a texture the shape falls back to 2:3 portrait. Example: 1920x1080 gives ar
        // 1.778, so w = 0.9 and h = 0.506. A 2:3 picture gives w = 0.6 and h = 0.9.
        float ar = t != null && t.height > 0 ? (float)t.width / t.height : 0.6666667f;
        // Stops very thin pictures from making a sliver frame. At 0.3 the width is 0.27.
        ar = Mathf.Clamp(ar, 0.3f, 3.5f);
        float w = ar >= 1f ? MaxSide : MaxSide * ar;
        float h = ar >= 1f ? MaxSide / ar : MaxSide;
        var frame = root.transform.Find("Frame");
        var pic = root.transform.Find("Picture");
        if (frame != null)
        {
            // The frame is 0.025 deep and centred at 0.0125, so it runs from the wall at z 0 out
            // to 0.025, with a 0.025 border on each side.
            frame.localScale = new Vector3(w + 0.05f, h + 0.05f, 0.025f);
            frame.localPosition = new Vector3(0f, 0f, 0.0125f);
        }
        if (pic != null)
        {
            pic.localScale = new Vector3(w, h, 1f);
            // Sits just in front of the frame's face at 0.025 so the two surfaces do not flicker
            // against each other.
            pic.localPosition = new Vector3(0f, 0f, 0.0262f);
        }
        var col = root.GetComponent<BoxCollider>();
        if (col != null)
        {
            col.center = new Vector3(0f, 0f, 0.015f);
            // Spans z 0 to 0.03, covering both the frame and the picture.
            col.size = new Vector3(w + 0.05f, h + 0.05f, 0.03f);
        }
    }

    /// <summary>Show a picture on the poster's picture quad.</summary>
    private static void SetPicture(GameObject root, Texture2D t)
    {
        var pic = root.transform.Find("Picture");
        if (pic == null)
        {
            return;
        }
        var r = pic.GetComponent<Renderer>();

        // One cached template; each picture quad gets its own white copy so
        // nothing else is tinted.
        if (_base == null)
        {
            _base = new Material(Models.Mat("poster_pic_src", Color.white, smooth: 0.25f));
            // The template is kept through unused-asset cleanup because every picture material is
            // copied from it.
            _base.hideFlags = HideFlags.DontUnloadUnusedAsset;
        }
        var m = r.sharedMaterial;
        int id = r.GetInstanceID();
        // A renderer only edits a material it received here. A material carrying the same name but
        // belonging to another renderer is replaced, so changing one poster never retextures
        // another.
        if (m == null || !m.name.StartsWith("cf_poster_pic", StringComparison.Ordinal) || !Owned.Contains(id))
        {
            m = new Material(_base);
            m.name = "cf_poster_pic";
            r.sharedMaterial = m;
            Owned.Add(id);
        }
        m.color = Color.white;
        if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", Color.white);
        m.mainTexture = t;
        if (m.HasProperty("_BaseMap")) m.SetTexture("_BaseMap", t);
    }

    /// <summary>
    /// The pictures a poster can show: its default first (the one built into
    /// its model, by name), then the other built-ins (rock and the three car
    /// prints) and every PNG/JPG the player drops into the UserData folder, so
    /// the prompt cycles through all of them.
    /// </summary>
    private static List<string> Choices(Placed p)
    {
        string def = DefaultKey(p);
        // The empty entry stands for the poster's own default print, which the loop below skips so
        // it is not listed twice. A poster with no saved choice therefore sits at index 0.
        var list = new List<string> { "" };
        foreach (var b in Builtins)
        {
            if (b[0] != def)
            {
                list.Add(b[0]);
            }
        }
        try
        {
            string dir = Folder;
            if (!Directory.Exists(dir))
            {
                // On first run this creates the folder with a README. The extension filter below
                // keeps the README out of the list.
                Directory.CreateDirectory(dir);
                File.WriteAllText(Path.Combine(dir, "README.txt"),
                    "Put your own pictures (PNG or JPG) in this folder, then look at a hung Cozy Furniture " +
                    "poster and press E to flip through them.\r\nPortrait pictures (taller than wide) fill " +
                    "the frame best.\r\n");
            }
            var files = new List<string>();
            foreach (var f in Directory.GetFiles(dir))
            {
                string e = Path.GetExtension(f).ToLowerInvariant();
                if (e == ".png" || e == ".jpg" || e == ".jpeg")
                {
                    files.Add(Path.GetFileName(f));
                }
            }
            // Sorting keeps the order, and each poster's position in it, the same from one scan to
            // the next.
            files.Sort(StringComparer.OrdinalIgnoreCase);
            list.AddRange(files);
        }
        catch
        {
            // keep the defaults only
        }
        return list;
    }

    private static Texture2D Default()
    {
        return Builtin("@rock");
    }

    private static Texture2D Builtin(string key)
    {
        // A destroyed Unity texture compares equal to null, so a stale cache entry is reloaded.
        if (Tex.TryGetValue(key, out var t) && t != null)
        {
            return t;
        }
        // An unknown key loads the rock resource, and that result is cached under the unknown key.
        string res = DefaultRes;
        foreach (var b in Builtins)
        {
            if (b[0] == key)
            {
                res = b[1];
            }
        }
        t = null;
        try
        {
            using var st = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(res);
            if (st != null)
            {
                using var ms = new MemoryStream();
                st.CopyTo(ms);
                t = FromBytes(ms.ToArray());
            }
        }
        catch
        {
            // use the placeholder
        }
        if (t != null)
        {
            Tex[key] = t;
        }
        return t ?? _default;
    }

    /// <summary>The name to show for a picture file (or the default key).</summary>
    private static string NameOf(string file, Placed p)
    {
        // An empty choice takes its display name from the poster's default built-in.
        string k = string.IsNullOrEmpty(file) ? DefaultKey(p) : file;
        foreach (var b in Builtins)
        {
            if (b[0] == k)
            {
                return b[2];
            }
        }
        return Path.GetFileNameWithoutExtension(file);
    }

    /// <summary>
    /// The texture for one picture file: a built-in for an empty name
    /// (or a "@key" built-in), the player's file in UserData\Cozy Posters,
    /// or the rock print if it is missing or unreadable. Decoded files
    /// are cached, so flipping between them stays fast.
    /// </summary>
    private static Texture2D Picture(string file, Placed p)
    {
        if (string.IsNullOrEmpty(file))
        {
            return Builtin(DefaultKey(p));
        }
        if (file.StartsWith("@", StringComparison.Ordinal))
        {
            return Builtin(file);
        }
        if (Tex.TryGetValue(file, out var t) && t != null)
        {
            return t;
        }
        string path = Path.Combine(Folder, file);
        try
        {
            t = File.Exists(path) ? FromBytes(File.ReadAllBytes(path)) : null;
        }
        catch
        {
            t = null;
        }
        if (t != null)
        {
            Tex[file] = t;
            return t;
        }
        // A missing or unreadable file is not cached, so it is tried again the next time it is
        // shown.
        return Default();
    }

    /// <summary>Decode PNG/JPG bytes to a clean, filterable texture.</summary>
    private static Texture2D FromBytes(byte[] bytes)
    {
        var cs = new Il2CppBytes(bytes.Length);
        // Writes past the Il2Cpp array header (four pointer-sized fields) straight into its
        // element storage, so the whole image is copied in one block instead of setting each byte
        // through the wrapper.
        Marshal.Copy(bytes, 0, IntPtr.Add(cs.Pointer, 4 * IntPtr.Size), bytes.Length);
        // The 2x2 size is only a placeholder; LoadImage replaces the size and format with the
        // decoded image's.
        var t = new Texture2D(2, 2, TextureFormat.RGBA32, true);
        if (!ImageConversion.LoadImage(t, cs))
        {
            return null;
        }
        t.wrapMode = TextureWrapMode.Clamp;
        t.anisoLevel = 4;
        // Keeps decoded pictures alive through unused-asset cleanup, since they are held only in
        // this class's cache.
        t.hideFlags = HideFlags.DontUnloadUnusedAsset;
        return t;
    }

    /// <summary>Apply the picked file's picture and frame shape to a poster.</summary>
    private static void Show(Placed p)
    {
        if (p?.Go == null)
        {
            return;
        }
        // A null choice is treated as empty, meaning the default print.
        var file = p.Text ?? "";
        int id = p.Go.GetInstanceID();
        // Skips work when this GameObject already shows the file, so the periodic scan does not
        // refit and retexture every poster each time. Reset clears this so the next scan reapplies
        // everything.
        if (Shown.TryGetValue(id, out var cur) && cur == file)
        {
            return;
        }
        var t = Picture(file, p);
        Fit(p.Go, t);
        SetPicture(p.Go, t);
        Shown[id] = file;
    }

    /// <summary>
    /// The Look prompt for posters; true when it owns this look. The view key
    /// flips to the next picture and saves the choice on the item. Returns
    /// false for other items so the generic prompts can run.
    /// </summary>
    public static bool TryUse(Placed p, RaycastHit hit, out string hint)
    {
        hint = null;
        if (!IsPoster(p))
        {
            return false;
        }
        var key = $"[{Core.ViewKey}]";
        var choices = Choices(p);
        // FindIndex returns -1 when the saved file is no longer in the folder. Clamping to 0 shows
        // the default's slot, and the next press moves to index 1.
        int cur = Math.Max(0, choices.FindIndex(c =>
            string.Equals(c, p.Text ?? "", StringComparison.OrdinalIgnoreCase)));
        string curName = NameOf(choices[cur], p);
        hint = choices.Count <= 1
            ? $"Poster: {curName}    Put your own pictures in UserData\\Cozy Posters, then {key} flips through them    [Hold Right Click] Pick up"
            : $"Poster: {curName} ({cur + 1} of {choices.Count})    {key} Next picture    [Hold Right Click] Pick up";

        if (InputUtil.Down(Core.ViewKey) && choices.Count > 1)
        {
            // Wraps from the last picture back to the default.
            p.Text = choices[(cur + 1) % choices.Count];
            Show(p);
            // A failed save must not stop the prompt; the picture still changes for this session.
            try { Placement.Save(); } catch { }
        }
        return true;
    }

    /// <summary>
    /// Dev trick: swap every poster in the room to its next picture, to check
    /// the picture and frame shape without clicking the wall.
    /// </summary>
    internal static string DevNext()
    {
        int n = 0;
        int count = 0;
        string shown = "";
        foreach (var p in Placement.All)
        {
            if (!IsPoster(p))
            {
                continue;
            }
            var choices = Choices(p);
            // Only the last poster's count is reported.
            count = choices.Count;
            int cur = Math.Max(0, choices.FindIndex(c => string.Equals(c, p.Text ?? "", StringComparison.OrdinalIgnoreCase)));
            p.Text = choices[(cur + 1) % choices.Count];
            Show(p);
            n++;
            shown = p.Text;
        }
        return $"{n} poster(s), {count} picture(s), now showing '{shown}'";
    }

    /// <summary>Forgets which picture each poster shows.</summary>
    public static void Reset() => Shown.Clear();

    /// <summary>Refreshes the posters every 1.5 seconds or when placements change.</summary>
    public static void Update()
    {
        // Rescans when 1.5 seconds have passed or when the placement list changes, whichever comes
        // first.
        if (Time.unscaledTime < _nextScan && _version == Placement.Version)
        {
            return;
        }
        _nextScan = Time.unscaledTime + 1.5f;
        _version = Placement.Version;

        foreach (var p in Placement.All)
        {
            if (IsPoster(p))
            {
                Show(p);
            }
        }
    }
}
