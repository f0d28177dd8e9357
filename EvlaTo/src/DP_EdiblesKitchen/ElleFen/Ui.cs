using System;
using System.Collections.Generic;
using UnityEngine;

namespace DP_EdiblesKitchen.ElleFen
{
	/// <summary>
	/// Shared immediate-mode drawing helpers for OnGUI surfaces.
	/// Solid-colour styles and text styles are cached and reused, and mouse
	/// state is read through the shared frame capture.
	/// </summary>
	internal static class Ui
	{
		private static readonly Dictionary<int, GUIStyle> Styles = new Dictionary<int, GUIStyle>();
		private static readonly Dictionary<int, GUIStyle> Solid = new Dictionary<int, GUIStyle>();
		private static UnityEngine.Vector2 _mouse;
		private static bool _click;
		private static int _clickFrame;
		public static void Capture()
		{
			UnityEngine.Vector2 p;
			bool d;
			Schedule2.FrameShare.Mouse(out p, out d);
			// A press is latched until a Click uses it. If unused, it is dropped two frames later,
			// for example pressed on frame 100 and cleared on frame 102.
			if (d) { _click = true; _clickFrame = Time.frameCount; }
			else if (_click && Time.frameCount - _clickFrame > 1) _click = false;   // an unused click expires
			_mouse = p;
		}

		/// <summary>The captured pointer is over the rectangle.</summary>
		public static bool Hover(Rect r) { return r.Contains(_mouse); }

		public static bool Click(Rect r)
		{
			// The assignment always yields false, so this line consumes the click. Only the first
			// matching Click after a press returns true.
			return _click && r.Contains(_mouse) && (_click = false) == false;
		}

		private static GUIStyle SolidStyle(Color c)
		{
			// Channels are clamped and rounded to bytes, so near-equal colours share one style.
			var r = (int)(Math.Clamp(c.r, 0f, 1f) * 255f + 0.5f); var g = (int)(Math.Clamp(c.g, 0f, 1f) * 255f + 0.5f);
			var b = (int)(Math.Clamp(c.b, 0f, 1f) * 255f + 0.5f); var a = (int)(Math.Clamp(c.a, 0f, 1f) * 255f + 0.5f);
			// The key packs RGBA into one int. A high red value makes it negative, but it stays
			// unique.
			var key = (r << 24) | (g << 16) | (b << 8) | a;
			GUIStyle style;
			if (Solid.TryGetValue(key, out style) && style != null && style.normal.background != null) return style;
			// Past 600 entries, every cached texture is destroyed and the cache starts over.
			if (Solid.Count > 600) { foreach (var s in Solid.Values) if (s != null && s.normal.background != null) UnityEngine.Object.Destroy(s.normal.background); Solid.Clear(); }
			var t = new Texture2D(2, 2, TextureFormat.RGBA32, false);
			var px = new Color32((byte)r, (byte)g, (byte)b, (byte)a);
			t.SetPixels32(new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Color32>(new Color32[] { px, px, px, px }));
			// Unused-asset unloads are told to skip this texture. If it still disappears, the
			// check above builds a new one.
			t.Apply(); t.hideFlags = HideFlags.DontUnloadUnusedAsset;
			style = new GUIStyle(); style.normal.background = t; style.border = new RectOffset(0, 0, 0, 0);
			style.padding = new RectOffset(0, 0, 0, 0); style.margin = new RectOffset(0, 0, 0, 0);
			Solid[key] = style;
			return style;
		}

		/// <summary>Fills the rectangle with a colour, through the theme.</summary>
		public static void Fill(Rect r, Color c)
		{
			c = Schedule2.UiTheme.Panel(c, r);
			// Colours that are almost fully transparent are not drawn.
			if (c.a <= 0.003f) return;
			if (Schedule2.UiTheme.Rounded(r, c)) return;   // the theme drew it
			GUI.Label(r, "", SolidStyle(c));
		}

		/// <summary>An outline of four bars along the rectangle's edges.</summary>
		public static void Frame(Rect r, Color c, float t = 2f)
		{
			Fill(new Rect(r.x, r.y, r.width, t), c);
			Fill(new Rect(r.x, r.yMax - t, r.width, t), c);
			Fill(new Rect(r.x, r.y, t, r.height), c);
			Fill(new Rect(r.xMax - t, r.y, t, r.height), c);
		}

		private static readonly Dictionary<string, int> FitCache = new Dictionary<string, int>();

		/// <summary>Draws a label, shrinking the font where needed so it fits the rectangle.</summary>
		public static void Text(Rect r, string s, int size, Color c, TextAnchor a = TextAnchor.MiddleCenter, bool bold = true, bool wrap = true)
		{
			// Bit 0 is wrap, bit 1 is bold, bits 2 to 5 are the anchor, and the size sits above
			// them. For example, size 17, MiddleCenter, bold and wrap give 1107.
			var key = size * 64 + (int)a * 4 + (bold ? 2 : 0) + (wrap ? 1 : 0);
			GUIStyle style;
			if (!Styles.TryGetValue(key, out style) || style == null)
			{
				style = new GUIStyle(UnityEngine.GUI.skin.label) { fontSize = size, alignment = a, fontStyle = bold ? FontStyle.Bold : FontStyle.Normal, wordWrap = wrap };
				Styles[key] = style;
			}
			// The style is shared, so the colour is set on every call.
			style.normal.textColor = c;
			var t = s ?? ""; style.fontSize = FitSize(r, t, style, size);
			GUI.Label(r, t, style);
			style.fontSize = size;   // never leak the fitted size onto every later caller of this cached style
		}

		/// <summary>A themed button.</summary>
		/// <returns>true on click.</returns>
		public static bool Button(Rect r, string label, bool enabled = true, bool selected = false, int size = 17)
		{
			var hover = enabled && Hover(r);
			var bg = Schedule2.UiTheme.Button(enabled, selected, hover);
			Fill(r, bg); Frame(r, Schedule2.UiTheme.Edge(enabled, hover), 1f);
			Text(r, label, size, Schedule2.UiTheme.Label(enabled, selected));
			return enabled && Click(r);
		}

		/// <summary>The largest font size, down to about half and never below 9,
		/// at which the text fits the rectangle; cached.</summary>
		private static int FitSize(Rect r, string text, GUIStyle style, int size)
		{
			// Empty text, a rectangle 4 pixels or less in either direction, or a size of 9 or less
			// is left unchanged.
			if (string.IsNullOrEmpty(text) || r.width <= 4f || r.height <= 4f || size <= 9) return size;
			// Alignment is not part of the key, and the rectangle's size is truncated to whole
			// pixels.
			var key = text + "\x01" + size + "\x01" + (int)r.width + "\x01" + (int)r.height + "\x01" + (style.wordWrap ? 1 : 0) + (int)style.fontStyle;
			int known;
			if (FitCache.TryGetValue(key, out known)) return known;
			var fit = size;
			try
			{
				var content = new GUIContent(text);
				// For example, size 17 goes down to 9 and size 30 down to 16. If nothing fits, the
				// lowest size is returned.
				var lowest = Math.Max(9, (int)(size * 0.55f));
				for (; fit > lowest; fit--)
				{
					style.fontSize = fit;
					bool ok;
					if (!style.wordWrap) ok = style.CalcSize(content).x <= r.width + 2f;
					else if (style.CalcHeight(content, r.width) > r.height + 2f) continue;
					else if (text.IndexOf(' ') >= 0) break;   // fits by wrapping
					else ok = style.CalcSize(content).x <= r.width + 2f;   // one unbreakable word
					if (ok) break;
				}
			}
			catch { fit = size; }
			style.fontSize = size;
			// Past 3000 entries, the whole cache is cleared.
			if (FitCache.Count > 3000) FitCache.Clear();
			FitCache[key] = fit;
			return fit;
		}
	}
}
