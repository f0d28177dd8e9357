using System.Collections.Generic;
using System.Reflection;
using MelonLoader;
using ModTests;
using Xunit;

[assembly: MelonInfo(typeof(Look.Tests.Schedule2Melon), "Schedule 2", "2.0.0", "another author")]

namespace Look.Tests
{
    /// <summary>One host for the whole assembly: Look, the Treehouse Hideout and the Batting Cage loaded as the host loads them, started, and a save loaded.</summary>
    public sealed class LookHost
    {
        public readonly MelonHost.Host Host;

        public LookHost()
        {
            Host = Play.Start(Play.Root("look"), typeof(GalreNex.Core).Assembly, typeof(TreehouseHideout.TreeCore).Assembly, typeof(BattingCage.CageCore).Assembly);
            Host.LoadSave();
            Host.Frames(1);
        }
    }

    [CollectionDefinition("Look")]
    public sealed class LookCollection : ICollectionFixture<LookHost> { }

    /// <summary>Another loader's melon that brings this look itself.</summary>
    public sealed class Schedule2Melon : MelonMod { }

    [Collection("Look")]
    public sealed class StaysOffTests
    {
        readonly LookHost _h;
        public StaysOffTests(LookHost h) { _h = h; }

        // Job 1: with a melon named "Schedule 2..." registered, Look stays off and hooks nothing.
        [Fact]
        public void StaysOffBesideSchedule2()
        {
            Assert.Empty(_h.Host.Failed);
            Assert.True(Play.Logged("[Look] GalreNex on:"));
            var off = typeof(GalreNex.Core).GetField("_off", BindingFlags.NonPublic | BindingFlags.Static);
            int before;
            lock (Play.Log) before = Play.Log.Count;
            try
            {
                Play.Start(Play.Root("look"), typeof(Schedule2Melon).Assembly, typeof(GalreNex.Core).Assembly);
                List<string> said;
                lock (Play.Log) said = Play.Log.GetRange(before, Play.Log.Count - before);
                Assert.Contains(said, l => l.Contains("Schedule 2 is installed") && l.Contains("GalreNex stays off"));
                Assert.DoesNotContain(said, l => l.Contains("GalreNex on:"));
                Assert.True((bool)off.GetValue(null));
            }
            finally { off.SetValue(null, false); }
        }
    }
}
