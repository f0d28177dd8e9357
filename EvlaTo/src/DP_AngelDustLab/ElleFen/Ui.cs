using MelonLoader;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DP_AngelDustLab.ElleFen
{
	/// <summary>
	/// Immediate-mode drawing helpers.
	/// </summary>
	/// <remarks>
	/// Clicks are read by polling the shared mouse state rather than through an EventSystem.
	/// </remarks>
	internal static class Ui
	{
		private static Vector2 _mouse;
		private static bool _click;
		private static int _clickFrame;

		/// <summary>
		/// Where the mouse is, and whether a button went down this frame.
		/// </summary>
		public static void Capture()
		{
			Schedule2.FrameShare.Mouse(out _mouse, out bool down);
			if (down)
			{
				_click = true;
				_clickFrame = Time.frameCount;
			}
			else if (_click && Time.frameCount - _clickFrame > 1)
			{
				_click = false;
			}
		}

		public static bool Hover(Rect r) => r.Contains(_mouse);

		public static bool Click(Rect r)
		{
			// A click is consumed by the first rect that contains the mouse, so overlapping
			// buttons never both fire.
			if (_click && r.Contains(_mouse)) { _click = false; return true; }
			return false;
		}

		/// <summary>
		/// A GUIStyle whose only drawn part is a 2x2 texture of one colour.
		/// </summary>
		private static readonly Dictionary<int, GUIStyle> Solid = new Dictionary<int, GUIStyle>();

		private static GUIStyle SolidStyle(Color c)
		{
			// Each channel is rounded to a byte, so 0.5 becomes 128; the key packs the four bytes.
			int ri = (int)(Mathf.Clamp01(c.r) * 255f + 0.5f), gi = (int)(Mathf.Clamp01(c.g) * 255f + 0.5f),
				bi = (int)(Mathf.Clamp01(c.b) * 255f + 0.5f), ai = (int)(Mathf.Clamp01(c.a) * 255f + 0.5f);
			var k = (ri << 24) | (gi << 16) | (bi << 8) | ai;
			// A style whose texture has been destroyed is rebuilt.
			if (Solid.TryGetValue(k, out var s) && s != null && s.normal.background != null) return s;
			if (Solid.Count > 600)
			{
				// Free the old textures before dropping the cache.
				foreach (var gone in Solid.Values)
					if (gone != null && gone.normal.background != null)
						UnityEngine.Object.Destroy(gone.normal.background);
				Solid.Clear();
			}
			var t = new Texture2D(2, 2, TextureFormat.RGBA32, false);
			var c32 = new Color32((byte)ri, (byte)gi, (byte)bi, (byte)ai);
			t.SetPixels32(new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Color32>(new[] { c32, c32, c32, c32 }));
			t.Apply();
			// Keeps Unity's unused-asset sweep from freeing textures the cache still holds.
			t.hideFlags = HideFlags.DontUnloadUnusedAsset;
			s = new GUIStyle();
			s.normal.background = t;
			s.border = new RectOffset(0, 0, 0, 0);
			s.padding = new RectOffset(0, 0, 0, 0);
			s.margin = new RectOffset(0, 0, 0, 0);
			Solid[k] = s;
			return s;
		}

		public static void Fill(Rect r, Color c)
		{
			c = Schedule2.UiTheme.Panel(c, r);
			if (c.a <= 0.003f) return;
			// When the theme draws a rounded fill itself, nothing more is drawn.
			if (Schedule2.UiTheme.Rounded(r, c)) return;
			GUI.Label(r, "", SolidStyle(c));
		}

		public static void Frame(Rect r, Color c, float t = 2f)
		{
			Fill(new Rect(r.x, r.y, r.width, t), c);
			Fill(new Rect(r.x, r.yMax - t, r.width, t), c);
			Fill(new Rect(r.x, r.y, t, r.height), c);
			Fill(new Rect(r.xMax - t, r.y, t, r.height), c);
		}

		/// <summary>
		/// The font size to use so a caption fits the rectangle it is drawn in.
		/// </summary>
		/// <remarks>
		/// Shrinks down to no less than 9 or 55% of the asked size, and caches the answer per
		/// text, size, box and style.
		/// </remarks>
		private static readonly Dictionary<string, int> FitCache = new Dictionary<string, int>();

		private static int FitSize(Rect r, string text, GUIStyle style, int size)
		{
			// Empty text, boxes of 4 pixels or less, and sizes of 9 or less come back unchanged.
			if (string.IsNullOrEmpty(text) || r.width <= 4f || r.height <= 4f || size <= 9) return size;
			var k = text + "\u0001" + size + "\u0001" + (int)r.width + "\u0001" + (int)r.height + "\u0001"
				+ (style.wordWrap ? 1 : 0) + ((int)style.fontStyle);
			if (FitCache.TryGetValue(k, out var cached)) return cached;
			int f = size;
			try
			{
				var c = new GUIContent(text);
				// The floor is the larger of 9 and 55% of the size, so size 20 stops at 11 at
				// worst.
				for (int i = Math.Max(9, (int)(size * 0.55f)); f > i; f--)
				{
					style.fontSize = f;
					// With wrapping, text without a space must also fit the width, since a single
					// word cannot wrap.
					if (style.wordWrap
						? (style.CalcHeight(c, r.width) <= r.height + 2f && (text.IndexOf(' ') >= 0 || style.CalcSize(c).x <= r.width + 2f))
						: style.CalcSize(c).x <= r.width + 2f) break;
				}
			}
			catch { f = size; }
			// The style is shared, so its size is put back.
			style.fontSize = size;
			if (FitCache.Count > 3000) FitCache.Clear();
			FitCache[k] = f;
			return f;
		}

		public static void Text(Rect r, string s, int size, Color c, TextAnchor a = TextAnchor.MiddleCenter, bool bold = true, bool wrap = true)
		{
			// Anchors run 0 to 8, so anchor times 4 plus the flags stays below 64 and keys never
			// collide: size 17, MiddleCenter, bold and wrap give 1107.
			var k = (size * 64) + (int)a * 4 + (bold ? 2 : 0) + (wrap ? 1 : 0);
			if (!Styles.TryGetValue(k, out var st) || st == null)
			{
				st = new GUIStyle(GUI.skin.label) { fontSize = size, alignment = a, fontStyle = bold ? FontStyle.Bold : FontStyle.Normal, wordWrap = wrap };
				Styles[k] = st;
			}
			// Colour is set on every call because styles are shared between callers.
			st.normal.textColor = c;
			var text = s ?? "";
			st.fontSize = FitSize(r, text, st, size);
			GUI.Label(r, text, st);
			st.fontSize = size;
		}

		/// <summary>
		/// Draws a themed button and reports whether it was clicked.
		/// </summary>
		public static bool Button(Rect r, string label, bool enabled = true, bool selected = false, int size = 17)
		{
			bool hot = enabled && Hover(r);
			var bg = Schedule2.UiTheme.Button(enabled, selected, hot);
			Fill(r, bg);
			Frame(r, Schedule2.UiTheme.Edge(enabled, hot), 1f);
			Text(r, label, size, Schedule2.UiTheme.Label(enabled, selected));
			// A disabled button never consumes a click.
			return enabled && Click(r);
		}

		private static readonly Dictionary<int, GUIStyle> Styles = new Dictionary<int, GUIStyle>();
	}
}
