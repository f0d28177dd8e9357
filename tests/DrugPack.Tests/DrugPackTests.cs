using System;
using System.IO;
using System.Linq;
using DrugPack;
using MelonHost;
using MelonLoader;
using UnityEngine;
using Xunit;
using Tb = EvlaTo.DordeTia;
using Vl = DP_VapeLab.DordeTia;

namespace DrugPack.Tests
{
    /// <summary>The Drug Pack started once by the host, as MelonLoader starts it, with the Poppy Lab's
    /// own file also in Mods, a dead drop for the suppliers' stashes, and the Tobacco Barn's and the
    /// Vape Lab's stations put down in front of the player.</summary>
    public sealed class World
    {
        public readonly Host Host;
        public readonly System.Collections.Generic.List<string> Log = new();

        public World()
        {
            MelonLogger.Logged += l => { lock (Log) Log.Add(l); };
            S1API.DeadDrops.DeadDropManager.All.Add(new S1API.DeadDrops.DeadDropInstance
                { GUID = "86835825-f5f8-454d-9c74-c31e257f9cc2", Name = "BehindFireStation", Description = "behind the fire station." });
            var root = Path.Combine(Path.GetTempPath(), "drugpack-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(root, "Mods"));
            File.WriteAllBytes(Path.Combine(root, "Mods", "EldeLio.PoppyLab.dll"), Array.Empty<byte>());
            Host = new Host(root);
            Host.Load(typeof(DrugPackMod).Assembly);
            Host.Start();
            Host.LoadSave();
            Host.Frames(5);
            Tb.LabHost.DevPlace();
            Vl.LabHost.DevPlace();
            Host.Frames(5);
        }

        /// <summary>Game minutes pass, a minute a frame.</summary>
        public void Minutes(int n) => Host.Frames(n, 1f);

        public bool Logged(string part) { lock (Log) return Log.Any(l => l.Contains(part)); }

        public static int Have(string id) => (int)Tb.LabInv.Inv.GetAmountOfItem(id);

        public static void Empty()
        {
            foreach (var s in Tb.LabInv.Inv.hotbarSlots) s.SetStoredItem(null);
        }

        /// <summary>A placed Tobacco Barn station, emptied.</summary>
        internal static Tb.LabStations.Station Tobacco(string id)
        {
            var st = Tb.LabStations.All.First(s => s.Spec.Id == id && s.P?.Go != null);
            st.Queue.Clear(); st.Tray.Clear(); st.Start = -1d;
            return st;
        }

        /// <summary>A placed Vape Lab station, emptied.</summary>
        internal static Vl.LabStations.Station Vape(string id)
        {
            var st = Vl.LabStations.All.First(s => s.Spec.Id == id && s.P?.Go != null);
            st.Queue.Clear(); st.Tray.Clear(); st.Start = -1d;
            return st;
        }

        /// <summary>Runs a Tobacco Barn batch through to its tray.</summary>
        internal void Finish(Tb.LabStations.Station st) => Minutes((int)Tb.LabStations.StMinutes(st, st.Current) + 2);
        internal void Finish(Vl.LabStations.Station st) => Minutes((int)Vl.LabStations.StMinutes(st, st.Current) + 2);
    }

    [CollectionDefinition("DrugPack")]
    public sealed class DrugPackCollection : ICollectionFixture<World> { }

    [Collection("DrugPack")]
    public sealed class DrugPackTests
    {
        readonly World w;
        public DrugPackTests(World world) { w = world; }

        [Fact]
        public void TheLabsStartAsOneModAndStandDownForALabFileInMods()
        {
            Assert.True(DrugPackMod.HasLab("EldeLio.TobaccoBarn"));
            Assert.True(DrugPackMod.HasLab("EldeLio.VapeLab"));
            Assert.False(DrugPackMod.HasLab("EldeLio.PoppyLab"));
            Assert.True(w.Logged("Poppy Lab is also in Mods as its own file (EldeLio.PoppyLab.dll)"));
            Assert.True(w.Logged("Tobacco Barn loaded. Vern Dooley texts you"));
        }

        [Fact]
        public void EachLabKeepsItsOwnLibraryStatics()
        {
            Assert.Equal("Tobacco Barn", Tb.LabHost.Def.Title);
            Assert.Equal("Vape Lab", Vl.LabHost.Def.Title);
            Assert.Equal("tb_", EvlaTo.ZenroLix.Kit.Prefix);
            Assert.Equal("vl_", DP_VapeLab.ZenroLix.Kit.Prefix);
            Assert.Equal("TobaccoBarnMod.models.", EvlaTo.ZenroLix.Kit.ModelResourcePrefix);
            Assert.Equal("VapeLabMod.models.", DP_VapeLab.ZenroLix.Kit.ModelResourcePrefix);
            Assert.Equal(new[] { "tb_bench", "tb_growbed", "tb_rack" }, Tb.LabStations.All.Select(s => s.Spec.Id).OrderBy(i => i));
            Assert.Equal(new[] { "vl_filler", "vl_press" }, Vl.LabStations.All.Select(s => s.Spec.Id).OrderBy(i => i));
        }

        [Fact]
        public void TobaccoIsGrownCuredAndMadeIntoPacksOnTheGameClock()
        {
            World.Empty();
            var bed = World.Tobacco("tb_growbed");
            Tb.LabInv.Give("tb_seeds", -1, 1);
            Tb.LabInv.Give("tb_food", -1, 1);
            Assert.Equal(1, Tb.LabStations.Load(bed, 0, 1));
            w.Finish(bed);
            Assert.Equal(10, Tb.LabStations.Take(bed));
            var rack = World.Tobacco("tb_rack");
            Assert.Equal(1, Tb.LabStations.Load(rack, 0, 1));
            w.Finish(rack);
            Assert.Equal(6, Tb.LabStations.Take(rack));
            var bench = World.Tobacco("tb_bench");
            Tb.LabInv.Give("tb_tubes", -1, 1);
            Assert.Equal(1, Tb.LabStations.Load(bench, 0, 1));
            w.Finish(bench);
            Assert.Equal(5, Tb.LabStations.Take(bench));
            Assert.Equal(5, World.Have("eldelio.tobaccobarn:products/classic-reds"));
            Assert.Equal(4, World.Have("eldelio.tobaccobarn:products/rolling-tobacco"));
        }

        [Fact]
        public void WeedIsPressedIntoRosinAndFilledIntoVapes()
        {
            World.Empty();
            var press = World.Vape("vl_press");
            Vl.LabInv.Give("ogkush", 3, 5);
            Vl.LabInv.Give("vl_filterbags", -1, 1);
            Assert.Equal(1, Vl.LabStations.Load(press, 0, 1));
            w.Finish(press);
            Assert.Equal(3, Vl.LabStations.Take(press));
            var filler = World.Vape("vl_filler");
            Vl.LabInv.Give("vl_cart", -1, 10);
            Vl.LabInv.Give("vl_terp_mint", -1, 1);
            Assert.Equal(1, Vl.LabStations.Load(filler, Array.FindIndex(filler.Spec.Recipes, r => r.Name == "Mint Frost"), 1));
            w.Finish(filler);
            Assert.Equal(10, Vl.LabStations.Take(filler));
            Assert.Equal(10, World.Have("eldelio.vapelab:products/mint-frost"));
        }
    }
}
