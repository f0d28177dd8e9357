// Stand-in for Steamworks.NET (Il2CppSteamworks): Steam ids, the signed-in user and the lobby data
// and chat calls. No Steam client runs here: the user is id 0 and there is no lobby (no members, no
// owner) until the host puts this machine in one; lobby and member data keep what is set on them,
// and a lobby's chat keeps the messages posted to it.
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
        public static string GetLobbyMemberData(CSteamID lobby, CSteamID member, string key) =>
            Data.TryGetValue((lobby.m_SteamID, member.m_SteamID, key), out var v) ? v : "";
        /// <summary>Sets the signed-in user's own data in the lobby.</summary>
        public static void SetLobbyMemberData(CSteamID lobby, string key, string value) =>
            Data[(lobby.m_SteamID, SteamUser.GetSteamID().m_SteamID, key)] = value;
        /// <summary>Each lobby's chat, in order: who sent each message and its bytes.</summary>
        internal static readonly Dictionary<ulong, List<(ulong From, byte[] Body)>> Chat = new();

        /// <summary>Posts a message to the lobby's chat, as the signed-in user; only in a lobby this machine is in.</summary>
        public static bool SendLobbyChatMsg(CSteamID lobby, Il2CppStructArray<byte> body, int size)
        {
            if (!Lobbies.ContainsKey(lobby.m_SteamID)) return false;
            byte[] all = body;
            Post(lobby.m_SteamID, SteamUser.Me, all[..System.Math.Min(size, all.Length)]);
            return true;
        }

        internal static void Post(ulong lobby, ulong from, byte[] body)
        {
            if (!Chat.TryGetValue(lobby, out var c)) Chat[lobby] = c = new();
            c.Add((from, body));
        }

        /// <summary>The chat message at that index: its sender, and its bytes copied into data (their count, or 0 past the end).</summary>
        public static int GetLobbyChatEntry(CSteamID lobby, int chatId, out CSteamID user, Il2CppStructArray<byte> data, int size, out EChatEntryType type)
        {
            user = default; type = EChatEntryType.Invalid;
            if (!Chat.TryGetValue(lobby.m_SteamID, out var c) || chatId < 0 || chatId >= c.Count) return 0;
            var (from, body) = c[chatId];
            int n = System.Math.Min(System.Math.Min(size, body.Length), data.Length);
            for (int i = 0; i < n; i++) data[i] = body[i];
            user = new CSteamID(from); type = EChatEntryType.ChatMsg;
            return n;
        }
    }
}
