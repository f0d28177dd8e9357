using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using MelonLoader;
using Xunit;

[assembly: MelonInfo(typeof(Look.Tests.Schedule2Melon), "Schedule 2", "2.0.0", "another author")]

namespace Look.Tests
{
    /// <summary>One host for the whole assembly: Look, the Treehouse Hideout and the Batting Cage loaded as the host loads them, started, and a save loaded.</summary>
    public sealed class LookHost
    {
        public readonly MelonHost.Host Host;
        public readonly List<string> Log = new List<string>();

        public LookHost()
        {
            MelonLogger.Logged += l => { lock (Log) Log.Add(l); };
            Host = new MelonHost.Host(Path.Combine(Path.GetTempPath(), "look-tests-" + Guid.NewGuid().ToString("N")));
            Host.Load(typeof(GalreNex.Core).Assembly);
            Host.Load(typeof(TreehouseHideout.TreeCore).Assembly);
            Host.Load(typeof(BattingCage.CageCore).Assembly);
            Host.Start();
            Host.LoadSave();
            Host.Frames(1);
        }

        public bool Logged(string part) { lock (Log) return Log.Exists(l => l.Contains(part)); }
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
            Assert.True(_h.Logged("[Look] GalreNex on:"));
            var off = typeof(GalreNex.Core).GetField("_off", BindingFlags.NonPublic | BindingFlags.Static);
            int before;
            lock (_h.Log) before = _h.Log.Count;
            var second = new MelonHost.Host(Path.Combine(Path.GetTempPath(), "look-tests-" + Guid.NewGuid().ToString("N")));
            second.Load(typeof(Schedule2Melon).Assembly);
            second.Load(typeof(GalreNex.Core).Assembly);
            try
            {
                second.Start();
                List<string> said;
                lock (_h.Log) said = _h.Log.GetRange(before, _h.Log.Count - before);
                Assert.Contains(said, l => l.Contains("Schedule 2 is installed") && l.Contains("GalreNex stays off"));
                Assert.DoesNotContain(said, l => l.Contains("GalreNex on:"));
                Assert.True((bool)off.GetValue(null));
            }
            finally { off.SetValue(null, false); }
        }
    }
}
