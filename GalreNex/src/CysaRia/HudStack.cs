using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using MelonLoader;
using UnityEngine;

namespace CysaRia;

/// Several of the suite's mods draw their own widgets at the top of the screen, and they overlapped. They now stack down the top-right instead: NetWorth's panel,
/// the open-for-business note, the minimap and the batting cage's scoreboard. Each widget claims its place for the frame; anything with a lower order that was
/// seen in the last few frames and ends lower pushes it down.
internal static class HudStack
{
	/// <summary>
	/// Lower order stacks higher. Top lets only claims with a smaller order push a widget down, so
	/// equal orders never push each other.
	/// </summary>
	public const int NetWorth  = 10;
	public const int CrewWar   = 20;
	public const int Minimap   = 30;
	public const int Note      = 40;
	public const int Board     = 50;
	public const int Laps      = 60;

	private const string Key = "EldeLio.HudStack.TopRight";

	private static Dictionary<string, float[]> Slots()
	{
		// The table lives in AppDomain data under a fixed key, not in a static, so every caller in
		// the process that uses this key shares one instance. A value of another type is replaced
		// by a fresh table.
		var d = AppDomain.CurrentDomain.GetData(Key) as Dictionary<string, float[]>;
		if (d == null)
		{
			d = new Dictionary<string, float[]>();
			AppDomain.CurrentDomain.SetData(Key, d);
		}

		return d;
	}

	/// Per id: [order, top (px), height (px), frame last claimed]
	public static void Here(string id, int order, float topPx, float heightPx)
	{
		var d = Slots();
		if (!d.TryGetValue(id, out var c))
			d[id] = c = new float[4];

		c[0] = order;
		c[1] = topPx;
		c[2] = heightPx;
		// The frame count is stored as a float, which stays exact up to 16,777,216 frames (about
		// 77 hours at 60 fps).
		c[3] = Time.frameCount;
	}

	public static float Top(string id, int order, float usualTopPx)
	{
		var top = usualTopPx;
		// This is 10 px at 1080 rows, scaled with screen height, so 1440 rows give 13.3 px.
		var gap = 10 * Screen.height / 1080f;
		var frame = Time.frameCount;
		foreach (var kv in Slots())
		{
			var s = kv.Value;
			// A widget's own claim is skipped. A claim not renewed within 3 frames stops pushing,
			// so a widget that stops drawing frees its space.
			if (kv.Key != id && s[0] < order && frame - (int)s[3] <= 3)
				top = Mathf.Max(top, s[1] + s[2] + gap);
		}

		return top;
	}

	public static int Hook(Harmony h, Action<string> warn)
	{
		var patched = 0;
		// Only assemblies already loaded when this runs get patched. A failure is reported for
		// that assembly and the loop goes on.
		foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
		{
			var aName = asm.GetName().Name ?? "";
			try
			{
				if (aName == "EldeLio.NetWorth")
				{
					var core = asm.GetType("NetWorth.NetWorthCore");
					var draw = core?.GetMethod("Draw", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
					_nwMode   = core?.GetField("_mode",   BindingFlags.Static | BindingFlags.NonPublic);
					_nwCorner = core?.GetField("_corner", BindingFlags.Static | BindingFlags.NonPublic);
					if (draw != null) { h.Patch(draw, postfix: new HarmonyMethod(typeof(HudStack), nameof(NetWorthPost))); patched++; }
				}
				else if (aName == "EldeLio.StreetMap")
				{
					var minimap = asm.GetType("StreetMapMod.Minimap");
					var draw    = minimap != null ? AccessTools.Method(minimap, "Draw") : null;
					_mapFrame = minimap?.GetField("_frame", BindingFlags.Static | BindingFlags.NonPublic);
					if (draw != null && _mapFrame != null) { h.Patch(draw, postfix: new HarmonyMethod(typeof(HudStack), nameof(MinimapPost))); patched++; }
				}
				else if (aName == "EldeLio.OpenForBusiness")
				{
					var counter = asm.GetType("OpenForBusinessMod.Counter");
					var draw    = counter?.GetMethod("Draw", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
					_ofbSay   = counter?.GetField("_say", BindingFlags.Static | BindingFlags.NonPublic);
					_ofbUntil = counter?.GetField("_sayUntil", BindingFlags.Static | BindingFlags.NonPublic);
					_ofbOpen  = counter?.GetProperty("Open", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
					if (draw != null && _ofbSay != null && _ofbUntil != null) { h.Patch(draw, prefix: new HarmonyMethod(typeof(HudStack), nameof(NotePre)), postfix: new HarmonyMethod(typeof(HudStack), nameof(NotePost))); patched++; }
				}
				else if (aName == "EldeLio.BattingCage")
				{
					var board = asm.GetType("BattingCage.Board")?.GetMethod("DrawBoard", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(Rect), typeof(float) }, null);
					if (board != null) { h.Patch(board, prefix: new HarmonyMethod(typeof(HudStack), nameof(BoardPre))); patched++; }
				}
			}
			catch (Exception ex) { warn?.Invoke("HUD corner hook for " + aName + ": " + ex.Message); }
		}

		return patched;
	}

	/// NetWorth's corner and mode are its own settings; they are read here, never written. Off the top-right corner it claims nothing.
	private static FieldInfo _nwCorner;
	private static FieldInfo _nwMode;

	private static void NetWorthPost()
	{
		try
		{
			// A missing field or entry counts as top-right. Any value naming left or bottom claims
			// no space.
			var corner = ((_nwCorner?.GetValue(null) as MelonPreferences_Entry<string>)?.Value ?? "TopRight").ToLowerInvariant();
			if (corner.Contains("left") || corner.Contains("bottom"))
				return;

			var mode = (_nwMode?.GetValue(null) as MelonPreferences_Entry<int>)?.Value ?? 0;
			var s    = Screen.height / 1080f;
			// Mode 1 claims 40 px and any other mode 132 px, both at 1080 rows.
			Here("networth", NetWorth, 70 * s, (mode == 1 ? 40 : 132) * s);
		}
		catch { }
	}

	private static FieldInfo _mapFrame;

	private static void MinimapPost()
	{
		try
		{
			if (!(_mapFrame.GetValue(null) is RectTransform frame) || frame.anchorMax.x < 0.5f || frame.anchorMax.y < 0.5f)
				return;                                                     // Not anchored to the top-right corner; left where it is.

			// Anchored to the top-right corner: push it down below whatever claimed the space above it.
			var sc = frame.lossyScale.y;
			// A near-zero scale falls back to screen height over 1080, which keeps the division
			// below finite.
			if (sc < 0.01f) sc = Screen.height / 1080f;
			var top = Top("minimap", Minimap, 78 * sc);
			// anchoredPosition is in the frame's own units, negative going down from a top anchor.
			// For example, 212 px at scale 2 gives -106.
			frame.anchoredPosition = new Vector2(frame.anchoredPosition.x, -top / sc);
			Here("minimap", Minimap, top, (frame.sizeDelta.y + 52) * sc);
		}
		catch { }
	}

	private static FieldInfo _ofbSay, _ofbUntil;
	private static PropertyInfo _ofbOpen;
	private static bool _shifted;
	private static Matrix4x4 _was;

	private static void NotePre()
	{
		// This is cleared first so NotePost never restores a matrix saved on an earlier call.
		_shifted = false;
		try
		{
			if (string.IsNullOrEmpty(_ofbSay.GetValue(null) as string) || Time.unscaledTime >= (float)_ofbUntil.GetValue(null))
				return;
			if (_ofbOpen != null && (bool)_ofbOpen.GetValue(null))
				return;

			// The scale is clamped, so at 720 rows 0.667 is raised to 0.85.
			var s   = Mathf.Clamp(Screen.height / 1080f, 0.85f, 2f);        // The note's own scale, clamped.
			var top = Top("ofb_note", Note, 72 * s);
			Here("ofb_note", Note, top, 90 * s);

			// Shifts under half a pixel leave the matrix untouched.
			var shift = top - 72 * s;
			if (shift > 0.5f)
			{
				_was = GUI.matrix;
				// Multiplying on the left puts the shift in screen pixels, applied after whatever
				// matrix was already set.
				GUI.matrix = Matrix4x4.Translate(new Vector3(0, shift, 0)) * _was;
				_shifted = true;
			}
		}
		catch { }
	}

	private static void NotePost()
	{
		if (!_shifted) return;
		// The matrix is restored so GUI drawn after the note is not shifted.
		GUI.matrix = _was;
		_shifted = false;
	}

	private static void BoardPre(ref Rect at, float s)
	{
		try
		{
			// Only a board in the right half with its top within 200 units of the screen top gets
			// moved. Changing the ref rect moves where the original draws it.
			if (at.x < Screen.width * 0.5f || at.y > 200 * s)
				return;

			at.y = Top("cage_board", Board, at.y);
			Here("cage_board", Board, at.y, 200 * s);
		}
		catch { }
	}
}
