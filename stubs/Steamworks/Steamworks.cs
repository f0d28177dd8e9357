// Stand-in for Steamworks.NET (Il2CppSteamworks): Steam ids, the signed-in user and the lobby data
// and chat calls. No Steam client runs here: the user is id 0 and there is no lobby (no members, no
// owner) until the host puts this machine in one; there is no chat, and lobby and member data keep
// what is set on them.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

[assembly: InternalsVisibleTo("MelonHost")]

namespace Il2CppSteamworks
{
    public struct CSteamID
    {
        public ulong m_SteamID;
        public CSteamID(ulong id) { m_SteamID = id; }
    }

    public enum EChatEntryType { Invalid = 0, ChatMsg = 1 }

    public static class SteamUser
    {
        internal static ulong Me;
        public static CSteamID GetSteamID() => new CSteamID(Me);
    }

    public static class SteamMatchmaking
    {
        /// <summary>The lobbies this machine is in: owner and members.</summary>
        internal static readonly Dictionary<ulong, (ulong Owner, List<ulong> Members)> Lobbies = new();
        internal static readonly Dictionary<(ulong lobby, ulong member, string key), string> Data = new();

        public static int GetNumLobbyMembers(CSteamID lobby) => Lobbies.TryGetValue(lobby.m_SteamID, out var l) ? l.Members.Count : 0;
        public static CSteamID GetLobbyMemberByIndex(CSteamID lobby, int index) =>
            Lobbies.TryGetValue(lobby.m_SteamID, out var l) && index >= 0 && index < l.Members.Count ? new CSteamID(l.Members[index]) : default;
        public static CSteamID GetLobbyOwner(CSteamID lobby) => Lobbies.TryGetValue(lobby.m_SteamID, out var l) ? new CSteamID(l.Owner) : default;
        public static string GetLobbyData(CSteamID lobby, string key) => Data.TryGetValue((lobby.m_SteamID, 0, key), out var v) ? v : "";
        public static bool SetLobbyData(CSteamID lobby, string key, string value) { Data[(lobby.m_SteamID, 0, key)] = value; return true; }
        public static string GetLobbyMemberData(CSteamID lobby, CSteamID member, string key) =>
            Data.TryGetValue((lobby.m_SteamID, member.m_SteamID, key), out var v) ? v : "";
        /// <summary>Sets the signed-in user's own data in the lobby.</summary>
        public static void SetLobbyMemberData(CSteamID lobby, string key, string value) =>
            Data[(lobby.m_SteamID, SteamUser.GetSteamID().m_SteamID, key)] = value;
        /// <summary>Lobby chat: nothing is sent and no message arrives.</summary>
        public static bool SendLobbyChatMsg(CSteamID lobby, Il2CppStructArray<byte> body, int size) => false;
        public static int GetLobbyChatEntry(CSteamID lobby, int chatId, out CSteamID user, Il2CppStructArray<byte> data, int size, out EChatEntryType type)
        {
            user = default; type = EChatEntryType.Invalid;
            return 0;
        }
    }
}
