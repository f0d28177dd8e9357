// Stand-in for the game's Steam lobby manager (Il2CppScheduleOne.Networking): outside a lobby until
// the host puts this machine in one.
using Il2CppScheduleOne.DevUtilities;

namespace Il2CppScheduleOne.Networking
{
    public class Lobby : Singleton<Lobby>
    {
        public bool IsInLobby { get; internal set; }
        public ulong LobbyID { get; internal set; }
    }
}
