using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Il2CppFishNet;
using Il2CppSteamworks;
using UnityEngine;

namespace GalreNex;

/// Co-op: each mod of the suite shares its state through its own copy of ElleFen.Shared. With this patch a lobby counts when someone else is
/// in it (or when joined as a guest), joining players read the host's member data first and the lobby's own data after that, and Shared's
/// update is skipped on any machine that doesn't own the Steam lobby. Outside a lobby nothing changes.
internal static class CoopShare
{
	/// <summary>
	/// The keys "got &lt;key&gt;", "wait &lt;key&gt;" and "sharing" make each message log once
	/// until Reset.
	/// </summary>
	private static readonly HashSet<string> Told = new();
	/// <summary>
	/// For each key, this holds the unscaled time of the first ask that found nothing.
	/// </summary>
	private static readonly Dictionary<string, float> FirstAsk = new();

	/// Patch every suite assembly's own copy of ElleFen.Shared (one per mod). Returns how many copies were patched.
	public static int Hook(Harmony h, Action<string> warn)
	{
		int n = 0;
		foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
		{
			var an = asm.GetName().Name ?? "";
			if (!an.StartsWith("EldeLio.") && !an.StartsWith("HoldTheFort") && !an.StartsWith("FortifyYourBase"))
				continue;                                                       // The suite, and its sister mods (same file, their own copy).
			if (an == "EldeLio.Look" || an == "EldeLio.Schedule2")
				continue;                                                       // Look IS this mod; Schedule2 never calls it.

			Type[] types;
			try { types = asm.GetTypes(); }
			catch (System.Reflection.ReflectionTypeLoadException e) { types = Array.FindAll(e.Types, t => t != null); }
			foreach (var t in types)
			{
				if (t == null || t.Name != "Shared" || t.Namespace == null || !t.Namespace.EndsWith("ElleFen"))
					continue;

				try
				{
					var inLobby = t.GetMethod("InLobby", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(CSteamID).MakeByRefType() }, null);
					var hostData = t.GetMethod("HostMemberData", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(CSteamID), typeof(string) }, null);
					var update = t.GetMethod("Update", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
					// All three methods must exist with these exact signatures, or the copy is
					// left unpatched and uncounted.
					if (inLobby == null || hostData == null || update == null) continue;
					h.Patch(inLobby, prefix: new HarmonyMethod(typeof(CoopShare), nameof(InLobbyPre)));
					h.Patch(hostData, prefix: new HarmonyMethod(typeof(CoopShare), nameof(HostDataPre)));
					h.Patch(update, prefix: new HarmonyMethod(typeof(CoopShare), nameof(UpdatePre)));
					n++;
				}
				catch (Exception e) { warn?.Invoke("Co-op sharing fix for " + an + ": " + e.Message); }
			}
		}

		return n;
	}

	/// True on a joined (not-host) player's machine.
	private static bool Guest()
	{
		// A host is both client and server, so only a joined player returns true. If FishNet
		// throws, the machine counts as not a guest.
		try { return InstanceFinder.IsClient && !InstanceFinder.IsServer; }
		catch { return false; }
	}

	/// <summary>
	/// Returns 0 when Steam can't report the user.
	/// </summary>
	private static ulong Me() { try { return SteamUser.GetSteamID().m_SteamID; } catch { return 0; } }

	// The game's current Steam lobby and how many members it has; false outside a lobby.
	private static bool Lobby(out CSteamID lobby, out int members)
	{
		lobby = default; members = 0;
		try
		{
			var l = Il2CppScheduleOne.DevUtilities.Singleton<Il2CppScheduleOne.Networking.Lobby>.Instance;
			// A lobby id of 0 counts as no lobby.
			if (l == null || !l.IsInLobby || l.LobbyID == 0) return false;
			lobby = new CSteamID { m_SteamID = l.LobbyID };
			members = SteamMatchmaking.GetNumLobbyMembers(lobby);
			return true;
		}
		catch { return false; }
	}

	// ---------------------------------------------------------------------
	// Shared.InLobby(out CSteamID): in a lobby with at least one other member, or joined as a guest.
	// ---------------------------------------------------------------------
	private static bool InLobbyPre(ref CSteamID lobby, ref bool __result)
	{
		var inLobby = Lobby(out lobby, out var members);
		// A host alone in its lobby (1 member) reads as outside one, while a guest counts even
		// before the member count rises. The original never runs.
		__result = inLobby && (members > 1 || Guest());
		return false;
	}

	// ---------------------------------------------------------------------
	// Shared.HostMemberData(CSteamID, string): the host's member data for the key, else the lobby's own data.
	// ---------------------------------------------------------------------
	private static bool HostDataPre(CSteamID lobby, string key, ref string __result)
	{
		// Empty strings count as missing, so the result is either a non-empty value or null.
		__result = null;
		try
		{
			var me = Me();
			var host = SteamMatchmaking.GetLobbyOwner(lobby);
			// On the owner's own machine, or when the owner is unknown, member data is skipped and
			// only lobby data is read.
			if (host.m_SteamID != 0 && host.m_SteamID != me)
			{
				var byHost = SteamMatchmaking.GetLobbyMemberData(lobby, host, key);
				if (!string.IsNullOrEmpty(byHost)) __result = byHost;
			}

			if (__result == null)
			{
				// Fall back to the lobby's own data.
				var lobbyCopy = SteamMatchmaking.GetLobbyData(lobby, key);
				if (!string.IsNullOrEmpty(lobbyCopy)) __result = lobbyCopy;
			}

			if (__result != null)
			{
				if (Told.Add("got " + key))
					Core.Log.Msg("Co-op: got the host's shared state (" + key + ").");
			}
			else
			{
				// Nothing yet: remember the first ask, and say once if it's still missing after 20 s.
				if (!FirstAsk.TryGetValue(key, out var since))
					FirstAsk[key] = since = Time.unscaledTime;
				else if (Time.unscaledTime - since > 20 && Told.Add("wait " + key))
					Core.Log.Msg("Co-op: still waiting for the host's shared state (" + key + ") after 20 s; lobby owner " + host.m_SteamID + ", " + SteamMatchmaking.GetNumLobbyMembers(lobby) + " member(s).");
			}
		}
		catch { }

		// The original is skipped even when a Steam call threw, which leaves the result null.
		return false;
	}

	// ---------------------------------------------------------------------
	// Shared.Update(): skipped where someone else owns the Steam lobby; the owner says once that it's sharing.
	// ---------------------------------------------------------------------
	private static bool UpdatePre()
	{
		// A joined player runs the original unchanged. Only a non-guest in a lobby owned by
		// someone else is stopped.
		if (Guest()) return true;
		try
		{
			if (!Lobby(out var lobby, out var members)) return true;
			var host = SteamMatchmaking.GetLobbyOwner(lobby);
			if (host.m_SteamID != 0 && host.m_SteamID != Me()) return false;    // Someone else owns the lobby.
			// This logs once, and only when another member is present. The count leaves out this
			// machine.
			if (members > 1 && Told.Add("sharing"))
				Core.Log.Msg("Co-op: sharing mod state with " + (members - 1) + " other player(s) in the lobby.");
		}
		catch { }

		return true;
	}

	/// Forgets what has been said and asked, so a new lobby starts fresh.
	public static void Reset() { Told.Clear(); FirstAsk.Clear(); }
}
