/*
 * State the host shares with the other players of its Steam lobby, and requests they send back.
 * Written from its callers: FortifyApi (Set, Get, Request, Listen, Take, Update, Reset) and GalreNex's
 * CoopShare, which patches InLobby, HostMemberData and Update in every suite mod's copy. The host
 * publishes each changed value as its own lobby member data; a guest reads it there. A guest's
 * request is its own member data under "req <key>", numbered so a repeat still counts; the host
 * collects the keys it listens to. Outside a lobby the host's values and requests stay local.
 */
using System.Collections.Generic;
using Il2CppScheduleOne.DevUtilities;
using Il2CppSteamworks;

namespace ElleFen;

internal static class Shared
{
    private static readonly Dictionary<string, string> Values = new();
    private static readonly Dictionary<string, string> Published = new();
    private static readonly HashSet<string> Listening = new();
    private static readonly Dictionary<string, List<string>> Inbox = new();
    private static readonly Dictionary<string, string> Seen = new();
    private static int _sent;

    public static void Set(string key, string value) { if (key != null) Values[key] = value ?? ""; }

    /// <summary>The host's value: its own on the host, the published one on a guest.</summary>
    public static string Get(string key)
    {
        if (key == null) return null;
        if (FortifyApi.IsGuest && InLobby(out var lobby)) return HostMemberData(lobby, key);
        return Values.TryGetValue(key, out var v) ? v : null;
    }

    public static void Request(string key, string value)
    {
        if (key == null) return;
        if (FortifyApi.IsGuest && InLobby(out var lobby))
        {
            try { SteamMatchmaking.SetLobbyMemberData(lobby, "req " + key, ++_sent + "|" + value); } catch { }
            return;
        }
        Queue(key, value);
    }

    public static void Listen(string key) { if (key != null) Listening.Add(key); }

    /// <summary>The requests that arrived for the key since the last Take.</summary>
    public static List<string> Take(string key)
    {
        if (key == null || !Inbox.Remove(key, out var got)) return new List<string>();
        return got;
    }

    /// <summary>Once a frame on the host: publishes changed values and collects requests.</summary>
    public static void Update()
    {
        if (FortifyApi.IsGuest || !InLobby(out var lobby)) return;
        try
        {
            foreach (var kv in Values)
            {
                if (Published.TryGetValue(kv.Key, out var was) && was == kv.Value) continue;
                SteamMatchmaking.SetLobbyMemberData(lobby, kv.Key, kv.Value);
                Published[kv.Key] = kv.Value;
            }
            if (Listening.Count == 0) return;
            int n = SteamMatchmaking.GetNumLobbyMembers(lobby);
            for (int i = 0; i < n; i++)
            {
                var member = SteamMatchmaking.GetLobbyMemberByIndex(lobby, i);
                foreach (var key in Listening)
                {
                    string raw = SteamMatchmaking.GetLobbyMemberData(lobby, member, "req " + key);
                    string seenKey = member.m_SteamID + " " + key;
                    if (string.IsNullOrEmpty(raw) || (Seen.TryGetValue(seenKey, out var old) && old == raw)) continue;
                    Seen[seenKey] = raw;
                    Queue(key, raw.Substring(raw.IndexOf('|') + 1));
                }
            }
        }
        catch { }
    }

    /// <summary>In the game's Steam lobby, and which one.</summary>
    public static bool InLobby(out CSteamID lobby)
    {
        lobby = default;
        try
        {
            var l = Singleton<Il2CppScheduleOne.Networking.Lobby>.Instance;
            if (l == null || !l.IsInLobby || l.LobbyID == 0) return false;
            lobby = new CSteamID { m_SteamID = l.LobbyID };
            return true;
        }
        catch { return false; }
    }

    /// <summary>What the lobby's owner published under the key, or null.</summary>
    public static string HostMemberData(CSteamID lobby, string key)
    {
        try
        {
            string v = SteamMatchmaking.GetLobbyMemberData(lobby, SteamMatchmaking.GetLobbyOwner(lobby), key);
            return string.IsNullOrEmpty(v) ? null : v;
        }
        catch { return null; }
    }

    /// <summary>Leaving the save. Seen stays, so a guest's old request is not taken twice.</summary>
    public static void Reset()
    {
        Values.Clear(); Published.Clear(); Listening.Clear(); Inbox.Clear();
    }

    private static void Queue(string key, string value)
    {
        if (!Inbox.TryGetValue(key, out var l)) Inbox[key] = l = new List<string>();
        l.Add(value ?? "");
    }
}
