using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using DP_PillPress.ZenroLix;
using DP_PillPress.DordeTia;
using Schedule2;
using UnityEngine;

namespace PillPressMod;

// Every pill the press makes is stamped: in your brand's stamp when BrandIt is installed,
// otherwise in the pick from the preferences. The stamp masks ship inside the mod; each pill's
// stamp material gets its own copy with a texture drawn from the pill's own colour, darkened
// where the stamp is pressed in, with a soft shadow and lip around it and a dimmed rim.
internal static class Stamp
{
	// The pill stamps, chosen by the preference. The first is the default.
	public static readonly string[] Names = { "crown", "skull", "leaf", "star", "flame", "diamond", "bolt", "moon", "eye", "heart", "rocket",
		"spade", "dice", "mushroom", "cherry", "dollar", "anchor", "ghost", "sun", "alien", "snowflake", "butterfly", "mountain", "target", "cat",
		"palm", "pill", "lips", "spiral", "rose", "wolf" };

	/// <summary>
	/// Base keeps the material's original tint, because Apply whitens the material colour and every
	/// redraw must start from the pill's real colour.
	/// </summary>
	private sealed class Face { public Material M = null!; public Color Base; }
	private static readonly List<Face> Faces = new();
	/// <summary>
	/// Drawn textures are keyed by colour and stamp and are never removed, so switching stamps back
	/// reuses the earlier texture.
	/// </summary>
	private static readonly Dictionary<string, Texture2D> Made = new();
	// The mask per stamp, and their square size.
	private static List<byte[]>? _masks;
	private static int _size;
	/// <summary>
	/// Starts at -1 so the first Update pass always applies a stamp.
	/// </summary>
	private static int _applied = -1;
	private static float _next;
	private const int Tex = 128;

	private static Type? _brand;
	private static bool _looked;

	// Loads the stamp masks once. A missing or mangled set leaves every pill plain.
	private static bool LoadSet()
	{
		// _masks is set even when loading fails, so the file is read at most once and a failure
		// keeps every later call returning false.
		if (_masks != null) return _masks.Count > 0;
		_masks = new List<byte[]>();
		try
		{
			using Stream? s = Res.Open("PillPressMod.res.stamps.bin");
			if (s == null) { Kit.Log?.Warning("Pill Press: the stamps are missing, so pills come out plain."); return false; }
			BinaryReader r = new(new ZLibStream(s, CompressionMode.Decompress));
			// A wrong header returns with an empty set, which leaves pills plain.
			if (System.Text.Encoding.ASCII.GetString(r.ReadBytes(4)) != "BIS1") return false;
			int n = r.ReadInt32();
			_size = r.ReadInt32();
			for (int i = 0; i < n; i++)
			{
				// A length-prefixed block before each mask is skipped unread.
				r.ReadBytes(r.ReadInt32());
				// Each mask is _size * _size bytes, row by row, matching the py * _size + px
				// lookup in Sample.
				_masks.Add(r.ReadBytes(_size * _size));
			}
		}
		catch (Exception ex) { Kit.Log?.Warning("Pill Press: the stamps couldn't be read (" + ex.Message + ")."); }
		return _masks.Count > 0;
	}

	// One stamp's mask, bilinearly sampled at a 0..1 texture coordinate.
	private static float Sample(int i, float u, float v)
	{
		byte[] b = _masks![i];
		// Points outside the mask read as nothing.
		float At(int px, int py) => px < 0 || py < 0 || px >= _size || py >= _size ? 0f : b[py * _size + px] / 255f;
		// The half-pixel shift puts texel centres on whole numbers. With a size of 64, u = 0.5
		// gives x = 31.5, an even blend of columns 31 and 32.
		float x = u * _size - 0.5f, y = v * _size - 0.5f;
		int x0 = (int)Math.Floor(x), y0 = (int)Math.Floor(y);
		float tx = x - x0, ty = y - y0;
		float a = At(x0, y0), c = At(x0 + 1, y0), d = At(x0, y0 + 1), e = At(x0 + 1, y0 + 1);
		return (a + (c - a) * tx) * (1 - ty) + (d + (e - d) * tx) * ty;
	}

	// The brand's stamp, read from BrandIt by reflection, so this mod doesn't depend on it;
	// anything unexpected just means no brand stamp.
	private static int? BrandItStamp()
	{
		if (!_looked)
		{
			// The scan happens once, so BrandIt is only seen if it is loaded before the first
			// stamp lookup.
			_looked = true;
			foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
				try { if (asm.GetType("BrandItMod.Brand", false) is { } t) { _brand = t; break; } }
				catch { }
			if (_brand != null) Kit.Log?.Msg("Pill Press: Brand It is installed, so your pills carry your brand's stamp.");
		}
		if (_brand == null) return null;
		try
		{
			object? bits = _brand.GetField("Current", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(null);
			object? st = bits?.GetType().GetField("Stamp", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(bits);
			// A missing field or a non-int value gives null, which falls back to the preference.
			return st is int i ? i : null;
		}
		catch { return null; }
	}

	// The stamp in use: BrandIt's when it's there, else the preference. Clamped to the loaded set.
	private static int Wanted()
	{
		int n = (_masks ?? null)?.Count ?? 0;
		if (n == 0) return -1;
		int? b = BrandItStamp();
		// Wraps any brand index into the loaded set, negatives included. With 31 masks, -1 becomes
		// 30 and 33 becomes 2.
		if (b is { } bi) return ((bi % n) + n) % n;
		string name = (PillCore.StampPref?.Value ?? Names[0]).Trim();
		int idx = Array.FindIndex(Names, x => string.Equals(x, name, StringComparison.OrdinalIgnoreCase));
		// An unknown name, or a name whose index lies past the loaded masks, falls back to the
		// first stamp.
		return idx < 0 || idx >= n ? 0 : idx;
	}

	// Called for each product model as it's built: replace a pill's stamp materials with their
	// stamped copies.
	public static void Decorate(ProductSpec p, GameObject go)
	{
		foreach (Renderer rend in go.GetComponentsInChildren<Renderer>(true))
		{
			Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Material> mats = rend.sharedMaterials;
			bool any = false;
			for (int i = 0; i < mats.Length; i++)
			{
				Material? m = mats[i];
				// Only materials whose name contains "pp_stamp" are replaced; all other materials
				// on the model are left alone.
				if (m == null || !m.name.Contains("pp_stamp")) continue;
				// The lookup is by name, so every model that uses the same stamp material shares
				// one stamped copy.
				Face? f = Faces.Find(x => x.M != null && x.M.name == m.name + "_pp");
				if (f == null)
				{
					// A copy of the model's stamp material; the stamp is drawn here if the set
					// is ready, otherwise on the next update pass.
					Material c = new(m) { name = m.name + "_pp", hideFlags = HideFlags.HideAndDontSave };
					f = new Face { M = c, Base = m.HasProperty("_BaseColor") ? m.GetColor("_BaseColor") : m.color };
					Faces.Add(f);
					if (LoadSet()) Apply(f, Wanted());
				}
				mats[i] = f.M;
				any = true;
			}
			// The array is written back because editing the array read from sharedMaterials does
			// not change the renderer.
			if (any) rend.sharedMaterials = mats;
		}
	}

	public static void Update()
	{
		// Unscaled time keeps the two-second check running while the game is paused or slowed.
		if (Faces.Count == 0 || Time.unscaledTime < _next) return;
		_next = Time.unscaledTime + 2f; // Not worth checking every frame.
		if (!LoadSet()) return;
		int stamp = Wanted();
		// Redraws only when the wanted stamp changes, for example after a preference edit or a
		// brand change.
		if (stamp < 0 || stamp == _applied) return;
		foreach (Face f in Faces) Apply(f, stamp);
		_applied = stamp;
		// The mask file can hold more stamps than Names, so an index past the list is logged by
		// number.
		Kit.Log?.Msg("Pill Press: pills are stamped with the " + (stamp < Names.Length ? Names[stamp] : "#" + stamp) + ".");
	}

	private static void Apply(Face f, int stamp)
	{
		if (f?.M == null || stamp < 0) return;
		Texture2D? t = Draw(f.Base, stamp);
		if (t == null) return;
		f.M.mainTexture = t;
		if (f.M.HasProperty("_BaseMap")) f.M.SetTexture("_BaseMap", t);
		if (f.M.HasProperty("_MainTex")) f.M.SetTexture("_MainTex", t);
		// The colour is already baked into the texture, so the tint is set to white to avoid
		// applying it a second time.
		f.M.color = Color.white;
		if (f.M.HasProperty("_BaseColor")) f.M.SetColor("_BaseColor", Color.white);
		// Recording the stamp here also covers faces stamped from Decorate, so Update does not
		// redraw them needlessly.
		_applied = stamp;
	}

	// The pill's own colour under this stamp: darkened where the stamp is pressed in, lifted by
	// a shadow and dimmed by a lip around it, and dimmed towards the rim. Cached per colour and stamp.
	private static Texture2D? Draw(Color c, int stamp)
	{
		// The key uses only 8-bit RGB, so colours that round the same way share one texture and
		// alpha is ignored.
		string key = ColorUtility.ToHtmlStringRGB(c) + "|" + stamp;
		// A destroyed texture compares equal to null and gets redrawn.
		if (Made.TryGetValue(key, out Texture2D old) && old != null) return old;
		Color32[] px = new Color32[Tex * Tex];
		for (int iy = 0; iy < Tex; iy++)
		{
			for (int ix = 0; ix < Tex; ix++)
			{
				float u = (ix + 0.5f) / Tex, v = (iy + 0.5f) / Tex;
				// The mask, turned and enlarged so it fits inside the rim.
				float fu = 0.5f + (1f - v - 0.5f) / 0.68f, fv = 0.5f + (1f - u - 0.5f) / 0.68f;
				float m = Sample(stamp, fu, fv);
				float o = Sample(stamp, fu - 1.5f / Tex, fv - 1.5f / Tex); // offset up-left
				float shadow = Mathf.Max(0f, o - m), lip = Mathf.Max(0f, m - o);
				// A darker edge towards the rim of the texture.
				float r = Mathf.Sqrt((u - 0.5f) * (u - 0.5f) + (v - 0.5f) * (v - 0.5f));
				// Darkening starts at radius 0.4 and reaches its full 12% at radius 0.8. A corner
				// at about 0.707 is darkened by about 9%.
				float edge = Mathf.Clamp01((r - 0.4f) * 2.5f) * 0.12f;
				// A fully stamped texel with no shadow or lip ends up at 58% of the base colour.
				Color p = new(c.r * (1f - 0.42f * m + 0.3f * shadow - 0.12f * lip) * (1f - edge),
					c.g * (1f - 0.42f * m + 0.3f * shadow - 0.12f * lip) * (1f - edge),
					c.b * (1f - 0.42f * m + 0.3f * shadow - 0.12f * lip) * (1f - edge), 1);
				px[iy * Tex + ix] = p;
			}
		}
		Texture2D di = new(Tex, Tex, UnityEngine.TextureFormat.RGBA32, true) { name = "pp_Stamp_" + key, wrapMode = UnityEngine.TextureWrapMode.Clamp, filterMode = FilterMode.Trilinear, anisoLevel = 2 };
		Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Color32> ic = px;
		Texture2D t = di;
		t.SetPixels32(ic);
		// The texture is created with mipmaps, and Apply(true) rebuilds them from the new pixels
		// for the trilinear filter.
		t.Apply(true);
		// HideAndDontSave keeps the cached texture from being unloaded or saved along with a
		// scene.
		t.hideFlags = HideFlags.HideAndDontSave;
		Made[key] = t;
		return t;
	}
}
