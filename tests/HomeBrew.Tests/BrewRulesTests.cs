/*
 * Checks the rules the HomeBrew jobs rely on by calling the lab classes directly, in the World
 * shared by the HomeBrew collection. Stations come from w.Station and product ids from
 * World.Product. Facts that load batches start with World.Empty so the counts given are the only
 * stock.
 */
using System;
using System.Linq;
using DordeTia;
using HomeBrewMod;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Levelling;
using Il2CppScheduleOne.Product;
using ModTests;
using Xunit;

namespace HomeBrew.Tests
{
    /// <summary>The rules the jobs rest on: the station's save text, batch quality and catch-up,
    /// recipe times, rank locks, mix families and dead-drop names.</summary>
    [Collection("HomeBrew")]
    public sealed class BrewRulesTests
    {
        readonly World w;
        public BrewRulesTests(World world) { w = world; }

        [Fact]
        public void AStationsSaveTextReadsBackAsItWas()
        {
            var st = w.Station("br_potstill");
            // Sets every saved field, including an item at quality -1 and a product, so each one
            // must survive the round trip.
            st.Recipe = 2; st.Start = 1234.5d;
            st.Queue.AddRange(new[] { 3, 1 });
            st.Tray.Add(new LabStations.Ready { Id = "br_newmake", Q = -1, N = 2 });
            st.Tray.Add(new LabStations.Ready { Id = World.Product("moonshine"), Q = 3, N = 4 });
            st.Job = new LabWorkers.Job { Worker = "w1", Supply = "s1", Output = "o1", Restock = false, Recipe = 2 };
            // Store writes the station into P.Text; Reparse reads that text back into the same
            // station.
            LabStations.Store(st);
            var text = st.P.Text;
            LabStations.Reparse(st.P);
            Assert.Equal(2, st.Recipe);
            Assert.Equal(1234.5d, st.Start);
            Assert.Equal(new[] { 3, 1 }, st.Queue);
            Assert.Equal(new[] { ("br_newmake", -1, 2), (World.Product("moonshine"), 3, 4) }, st.Tray.Select(r => (r.Id, r.Q, r.N)));
            Assert.Equal(("w1", "s1", "o1", false, 2), (st.Job.Worker, st.Job.Supply, st.Job.Output, st.Job.Restock, st.Job.Recipe));
            LabStations.Store(st);
            // Storing again yields the same text, so writing and reading agree.
            Assert.Equal(text, st.P.Text);
            // Drops the job so the shared still carries no worker job afterward.
            st.Job = null;
        }

        [Fact]
        public void ABatchIsTheRoundedMeanOfItsProductsOrTheRecipesOwnQuality()
        {
            World.Empty();
            var freezer = w.Station("br_freezer");
            LabInv.Give(World.Product("hard-cider"), 4, 2);
            LabInv.Give(World.Product("hard-cider"), 2, 1);
            LabInv.Give(World.Product("hard-cider"), 1, 1);     // 4, 4, 2, 1: 2.75 rounds to 3
            // Load returns 1 for the single Applejack batch made from the four ciders.
            Assert.Equal(1, LabStations.Load(freezer, Array.FindIndex(freezer.Spec.Recipes, r => r.Name == "Applejack"), 1));
            Assert.Equal(new[] { 3 }, freezer.Queue);
            World.Empty();
            LabInv.Give(World.Product("hard-cider"), 3, 2);
            LabInv.Give(World.Product("hard-cider"), 2, 2);     // 2.5 rounds to even: 2
            LabStations.Load(freezer, Array.FindIndex(freezer.Spec.Recipes, r => r.Name == "Applejack"), 1);
            // A second Load appends its quality behind the first.
            Assert.Equal(new[] { 3, 2 }, freezer.Queue);
            World.Empty();
            var carboy = w.Station("br_carboy");
            World.Brew(carboy, "Red Wine", 1);                     // items only: the recipe's own 3
            Assert.Equal(new[] { 3 }, carboy.Queue);
        }

        [Fact]
        public void MissedGameTimeFinishesTheBatchesItCoversAndCarriesTheRest()
        {
            World.Empty();
            var reflux = w.Station("br_reflux");
            Assert.Equal(3, World.Brew(reflux, "Vodka", 3));
            float m = LabStations.StMinutes(reflux, reflux.Current);
            // Start is set 2.5 batch-times in the past, so two batches are due and a third is half
            // done.
            double start = LabStations.Now - 2.5 * m;
            reflux.Start = start;
            w.Minutes(2);                                   // the stations are looked at every second
            Assert.Single(reflux.Queue);
            // The two finished Vodka batches give 6 in one tray entry, 3 apiece.
            Assert.Equal(6, reflux.Tray.Single().N);
            // Start moves ahead by exactly 2m, which keeps the half batch already run; it is
            // compared to 3 decimal places.
            Assert.Equal(start + 2 * m, reflux.Start, 3);
        }

        [Fact]
        public void RecipeTimesAreOnlyEverRaisedToTheValuePace()
        {
            var fresh = BrewCore.Build();
            foreach (var s in fresh.Stations)
                foreach (var r in s.Recipes)
                {
                    // Built recipes are matched to the running ones by station Id and recipe name.
                    var now = LabHost.Def.Station(s.Id).Recipes.First(x => x.Name == r.Name);
                    Assert.True(now.Minutes >= r.Minutes);
                    // Worth at most a few hundred dollars a batch, every brew is slower than
                    // 160 dollars an hour already: none is raised.
                    Assert.Equal(r.Minutes, now.Minutes);
                }
        }

        [Fact]
        public void ALockedStationSaysWhereItUnlocks()
        {
            Assert.Equal("Unlocks at Hustler I", WsRank.LockText("br_barrel"));
            // A null lock text means the jug rack is never locked.
            Assert.Null(WsRank.LockText("br_jugrack"));
            // Inside the Hustler 1 block the barrel's lock text is gone.
            using (Play.AtRank(ERank.Hustler, 1)) Assert.Null(WsRank.LockText("br_barrel"));
        }

        [Fact]
        public void AMixsFamilyIsItsIdBeforeTheFirstColon()
        {
            // The family is the lowercased text before the first colon; everything after it,
            // further colons included, is dropped.
            Assert.Equal("eldelio.homebrew", MixGuard.Family("EldeLio.HomeBrew:mix/x:y"));
            Assert.Equal("game", MixGuard.Family("ogkush"));
            // No colon, or nothing before it, means the base game; null gives the empty string.
            Assert.Equal("game", MixGuard.Family(":x"));
            Assert.Equal("", MixGuard.Family(null));
        }

        [Fact]
        public void DeadDropsGoByNameOrGuid()
        {
            const string fire = "86835825-f5f8-454d-9c74-c31e257f9cc2";
            Assert.Equal(fire, DeadDrops.Guid("BehindFireStation"));
            // Names match regardless of case and spaces, and a GUID matches regardless of case and
            // padding.
            Assert.Equal(fire, DeadDrops.Guid("behind fire station"));
            Assert.Equal(fire, DeadDrops.Guid(" " + fire.ToUpperInvariant() + " "));
            Assert.Null(DeadDrops.Guid("nowhere"));
            Assert.Equal("BehindFireStation", DeadDrops.NameOf(fire));
            // NameOf returns a value it doesn't know unchanged.
            Assert.Equal("not-a-drop", DeadDrops.NameOf("not-a-drop"));
        }
    
        [Fact]
        public void AnItemSaysWhichStationsMakeIt()
        {
            foreach (var item in LabHost.Def.Items.Where(i => i.Description.Contains("Made in a ")))
            {
                // Takes the text after "Made in a ", drops a final period and splits on " or ":
                // "Made in a X or Y." gives X and Y.
                var named = item.Description.Split("Made in a ")[1].TrimEnd('.').Split(" or ");
                var makers = LabHost.Def.Stations.Where(s => s.Recipes.Any(r => r.OutItem == item.Id)).Select(s => s.Name);
                // Both lists are sorted, so the order of names in the description doesn't matter.
                Assert.Equal(makers.OrderBy(n => n), named.OrderBy(n => n));
            }
        }
    }
}
