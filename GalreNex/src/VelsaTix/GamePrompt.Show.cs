using System;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Interaction;
using Il2CppScheduleOne.PlayerScripts;
using UnityEngine;

namespace VelsaTix;

internal static partial class GamePrompt
{
	/// Puts the text on the game's interaction prompt, through an interactable of this mod's own kept at the player's camera.
	/// False, so the mod draws its own hint, while there is no player camera, and for good once the game's prompt has failed.
	private static bool Show(string text)
	{
		if (_broken) return false;
		try
		{
			var cam = PlayerSingleton<PlayerCamera>.Instance;
			if (cam == null) return false;
			if (_io == null)
			{
				var go = new GameObject("GalreNex.GamePrompt");
				_at = go.transform;
				_io = go.AddComponent<InteractableObject>();
				_type = -1;
			}
			if (_at.parent != cam.transform) { _at.SetParent(cam.transform, false); _at.localPosition = Vector3.forward * 0.5f; }

			// A line that starts with its key ("[E] Sit") asks for input and shows as a prompt to act; any other line is a label.
			_input = text.StartsWith("[");
			var state = _input ? InteractableObject.EInteractableState.Default : InteractableObject.EInteractableState.Label;
			if ((int)state != _type) { _io.SetInteractableState(state); _type = (int)state; }
			_io.SetMessage(text);
			// OnGUI runs more than once a frame; the prompt is shown once.
			if (_frame != Time.frameCount) { _frame = Time.frameCount; _io.ShowMessage(); }
			return true;
		}
		catch (Exception e)
		{
			_broken = true;
			GalreNex.Core.Log?.Warning("The game's prompt failed (" + e.Message + "); the mods draw their own hints again.");
			return false;
		}
	}
}
