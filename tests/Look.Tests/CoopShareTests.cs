/*
 * Drives the Treehouse Hideout's ElleFen.Shared by reflection against the lobby that LookHost
 * simulates. It checks when a lobby counts as joined, where a guest reads the host's data from,
 * and that the sharing update runs only on the machine that owns the lobby. EnterLobby takes the
 * local id, whether this machine is a server, the lobby id, the owner and the members. Each test
 * leaves the lobby in finally, so a failed assert doesn't leave later tests inside it.
 */
using System;
using System.Linq;
using System.Reflection;
using Il2CppSteamworks;
using ModTests;
using Xunit;

namespace Look.Tests
{
    /// <summary>CoopShare's prefix rules, through the Treehouse Hideout's own Shared.</summary>
    [Collection("Look")]
    public sealed class CoopShareTests
    {
        readonly LookHost _h;
        public CoopShareTests(LookHost h) { _h = h; }

        /// <summary>
        /// GetType with true throws if the type is missing instead of returning null, so a rename
        /// fails every test here at once.
        /// </summary>
        static readonly Type Shared = typeof(TreehouseHideout.TreeCore).Assembly.GetType("ElleFen.Shared", true);
        /// <summary>
        /// Lobby 77 is the id that every EnterLobby call in this class uses.
        /// </summary>
        static readonly CSteamID Lobby = new CSteamID(77);

        /// <summary>
        /// InLobby writes the lobby id back into its argument, as the suite test reads it; here
        /// only the bool result matters.
        /// </summary>
        static bool InLobby() => (bool)Shared.GetMethod("InLobby").Invoke(null, new object[] { default(CSteamID) });
        static string HostData(string key) => (string)Shared.GetMethod("HostMemberData").Invoke(null, new object[] { Lobby, key });
        /// <summary>
        /// Counts matching lines under the Log lock, because the logger callback appends to the
        /// same list.
        /// </summary>
        static int Said(string part) { lock (Play.Log) return Play.Log.Count(l => l.Contains(part)); }

        [Fact]
        public void LobbyCountsWithSomeoneElseInItOrAsAGuest()
        {
            try
            {
                Assert.False(InLobby());
                _h.Host.EnterLobby(1, true, 77, 1, 1);
                Assert.False(InLobby());                            // a host alone in its lobby
                _h.Host.EnterLobby(2, false, 77, 1, 2);
                Assert.True(InLobby());                             // a guest, before the count rises
            }
            finally { _h.Host.LeaveLobby(); }
        }

        [Fact]
        public void GuestReadsTheHostsMemberDataThenTheLobbysAndSaysOnceWhenItIsLate()
        {
            try
            {
                _h.Host.EnterLobby(2, false, 77, 1, 1, 2);
                Assert.Null(HostData("bc_board"));
                // 42 frames of 0.5 s make 21 s, just past the 20 s after which the guest logs once
                // that the host's state is still missing.
                _h.Host.Frames(42, 0.5f);
                Assert.Null(HostData("bc_board"));
                Assert.True(Play.Logged("Co-op: still waiting for the host's shared state (bc_board) after 20 s; lobby owner 1, 2 member(s)."));
                // Data under member 0 is the lobby's own copy, which the guest falls back on while
                // the host's member data is absent; once the host's own value arrives, it wins.
                _h.Host.LobbyData(77, 0, "bc_board", "lobby copy");
                Assert.Equal("lobby copy", HostData("bc_board"));
                _h.Host.LobbyData(77, 1, "bc_board", "host's");
                Assert.Equal("host's", HostData("bc_board"));
                Assert.True(Play.Logged("Co-op: got the host's shared state (bc_board)."));

                _h.Host.EnterLobby(1, true, 77, 1, 1, 2);           // on the owner's machine, only the lobby's data
                Assert.Equal("lobby copy", HostData("bc_board"));
            }
            finally { _h.Host.LeaveLobby(); }
        }

        [Fact]
        public void UpdateRunsOnlyWhereThisMachineOwnsTheLobbyAndSaysSoOncePerScene()
        {
            try
            {
                // Set queues a value for Shared's update to publish; since member 2 owns the
                // lobby, nothing reaches member 1's data.
                Shared.GetMethod("Set").Invoke(null, new object[] { "tree_lot", "built" });
                _h.Host.EnterLobby(1, true, 77, 2, 1, 2);           // a server, but someone else owns the lobby
                _h.Host.Frames(1);
                Assert.Equal("", SteamMatchmaking.GetLobbyMemberData(Lobby, new CSteamID(1), "tree_lot"));

                _h.Host.EnterLobby(1, true, 77, 1, 1, 2);
                _h.Host.Frames(2);
                // Takes the count of the sharing message so far, then reloads the save and expects
                // exactly one more in the new scene.
                int said = Said("Co-op: sharing mod state with 1 other player(s)");
                _h.Host.LoadSave();
                Shared.GetMethod("Set").Invoke(null, new object[] { "tree_lot", "built" });
                _h.Host.Frames(2);
                Assert.Equal(said + 1, Said("Co-op: sharing mod state with 1 other player(s)"));
            }
            finally { _h.Host.LeaveLobby(); }
        }
    }
}
