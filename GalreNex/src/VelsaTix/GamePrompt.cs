using System;
using HarmonyLib;
using Il2CppScheduleOne.Interaction;
using Il2CppScheduleOne.PlayerScripts;
using UnityEngine;

namespace VelsaTix;

/// Shows the mods' hints through the game's own interaction prompt.
/// Hint(string) is each mod's own API; API types that bring their own GamePrompt are left alone.
internal static partial class GamePrompt
{
	private static InteractableObject _io;
	private static Transform          _at;
	private static bool               _input;
	private static bool               _broken;

	public static int Hook(Harmony h, Action<string> warn)
	{
		int n = 0;
		var pre = new HarmonyMethod(typeof(GamePrompt), nameof(HintPrefix));
		foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
		{
			var an = asm.GetName().Name ?? "";
			// This uses the same assembly filter as CoopShare.Hook.
			if (!an.StartsWith("EldeLio.") && !an.StartsWith("HoldTheFort") && !an.StartsWith("FortifyYourBase")) continue;
			if (an == "EldeLio.Look" || an == "EldeLio.Schedule2") continue;        // Look is this mod; Schedule2 never calls it.
			// If some types fail to load, the loadable ones are still searched.
			Type[] types; try { types = asm.GetTypes(); } catch (System.Reflection.ReflectionTypeLoadException e) { types = Array.FindAll(e.Types, t => t != null); }
			var done = false;
			foreach (var t in types)
			{
				// A FortifyApi type that defines its own GamePrompt method keeps its Hint
				// unpatched.
				if (t == null || t.Name != "FortifyApi" || t.GetMethod("GamePrompt", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic) != null) continue;
				var hint = t.GetMethod("Hint", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, new[] { typeof(string) }, null);
				if (hint == null) continue;
				try { h.Patch(hint, prefix: pre); done = true; } catch (Exception e) { warn(t.FullName + ".Hint: " + e.Message); }
			}
			// This counts assemblies with at least one patched Hint, not methods.
			if (done) n++;
		}

		return n;
	}

	// Skips the mod's own hint when the game's prompt took the text.
	private static bool HintPrefix(string text) { if (string.IsNullOrEmpty(text)) return true; return !Show(text); }

	private static int _frame = -1, _type = -1;
}
