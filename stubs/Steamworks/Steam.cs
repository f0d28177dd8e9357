// Stand-in for Steamworks.NET's lobby and user calls (namespace Il2CppSteamworks). No Steam
// client runs here: nobody is in a lobby, no chat arrives, and the local id is zero.
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace Il2CppSteamworks
{
    public struct CSteamID
    {
        public ulong m_SteamID;
        public CSteamID(ulong id) { m_SteamID = id; }
    }

    public enum EChatEntryType { Invalid = 0, ChatMsg = 1 }

    public static class SteamMatchmaking
    {
        public static int GetNumLobbyMembers(CSteamID lobby) => 0;
        public static bool SendLobbyChatMsg(CSteamID lobby, Il2CppStructArray<byte> body, int size) => false;
        public static int GetLobbyChatEntry(CSteamID lobby, int chatId, out CSteamID user, Il2CppStructArray<byte> data, int size, out EChatEntryType type)
        {
            user = default; type = EChatEntryType.Invalid;
            return 0;
        }
    }

    public static class SteamUser
    {
        public static CSteamID GetSteamID() => default;
    }
}
