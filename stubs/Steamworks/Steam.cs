// Stand-in for Steamworks.NET (Il2CppSteamworks): the signed-in user and the lobbies this machine
// is in, with their members, owner and data. No Steam runs: the host sets who is where.
using System.Collections.Generic;
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("MelonHost")]

namespace Il2CppSteamworks
{
    public struct CSteamID
    {
        public ulong m_SteamID;
        public CSteamID(ulong id) { m_SteamID = id; }
    }

    public static class SteamUser
    {
        internal static ulong Me;
        public static CSteamID GetSteamID() => new(Me);
    }

    public static class SteamMatchmaking
    {
        internal sealed class LobbyState
        {
            public ulong Owner;
            public readonly List<ulong> Members = new();
            public readonly Dictionary<string, string> Data = new();
            public readonly Dictionary<(ulong, string), string> MemberData = new();
        }

        internal static readonly Dictionary<ulong, LobbyState> Lobbies = new();

        static LobbyState Of(CSteamID lobby) => Lobbies.TryGetValue(lobby.m_SteamID, out var l) ? l : null;

        public static int GetNumLobbyMembers(CSteamID lobby) => Of(lobby)?.Members.Count ?? 0;
        public static CSteamID GetLobbyOwner(CSteamID lobby) => new(Of(lobby)?.Owner ?? 0);
        public static string GetLobbyData(CSteamID lobby, string key) =>
            Of(lobby) is { } l && l.Data.TryGetValue(key, out var v) ? v : "";
        public static string GetLobbyMemberData(CSteamID lobby, CSteamID member, string key) =>
            Of(lobby) is { } l && l.MemberData.TryGetValue((member.m_SteamID, key), out var v) ? v : "";
    }
}
