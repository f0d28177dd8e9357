// Stand-in for the game's Steam lobby (Il2CppScheduleOne.Networking): whether the game is in a
// lobby and which; a game loaded by the host is in none until the host puts it in one.
using Il2CppScheduleOne.DevUtilities;

namespace Il2CppScheduleOne.Networking
{
    public sealed class Lobby : Singleton<Lobby>
    {
        public bool IsInLobby { get; internal set; }
        public ulong LobbyID { get; internal set; }
        /// <summary>The lobby service in use (Steam's, when there is one); none here.</summary>
        public Il2CppSystem.Object _lobbyService;
    }

    public sealed class SteamLobbyService : Il2CppSystem.Object
    {
        public ulong _lobbyID;
    }
}
