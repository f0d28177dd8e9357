/*
 * Runs xUnit facts against the live game in the World shared by the DrugPack collection, driving
 * the lab types aliased Tb and Vl, plus the LSD lab's supplier, through shops, inventory,
 * stations, the screen, workers and the save. Most facts change shared state, such as rank,
 * listings, queues and jobs, and put it back in a finally block or at the end, because the next
 * fact in the collection sees the same game. Facts that wait on shops, workers or a reload advance
 * the game with w.Host.Frames before asserting.
 */
using System;
using System.Linq;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Levelling;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Product.Packaging;
using ModTests;
using UnityEngine;
using Xunit;
using Tb = EvlaTo.DordeTia;
using Vl = DP_VapeLab.DordeTia;

namespace DrugPack.Tests
{
    /// <summary>The Tobacco Barn and the Vape Lab through the lab framework, each in its own copy.</summary>
    [Collection("DrugPack")]
    public sealed class LabTests
    {
        readonly World w;
        /// <summary>
        /// xUnit hands in the collection's single World, so every fact here acts on the same
        /// running game.
        /// </summary>
        public LabTests(World world) { w = world; }

        [Fact]
        public void WithTheLsdLabInThePackJuniperSuppliesBothLabsAndVernAndSkyeStepBack()
        {
            // The rank applies only inside the using; the 1200 frames give the game time to act on
            // it before Juniper is checked.
            using (Play.AtRank(ERank.Hoodlum, 1)) w.Host.Frames(1200);   // the first labs open at Hoodlum
            var juniper = DP_LsdLab.DordeTia.LabNpcs.SupplierNpc;
            Assert.True(juniper.Relationship.IsUnlocked);
            Assert.StartsWith("Hey, it's Juniper. I supply every lab in town now", juniper.Texts[0]);
            Assert.Contains("Leave what you owe in my stash by the brown apartment block. It's marked on your map. Peace.", juniper.Texts[1]);
            Assert.True(juniper.gameObject.GetComponent<Supplier>().DeliveriesEnabled);
            // Three items from each lab's kit must all be in Juniper's one shop; the id is passed
            // as the failure message.
            foreach (var id in new[] { "tb_growbed", "tb_seeds", "tb_tin", "vl_press", "vl_terp_mint", "vl_box" })
                Assert.True(juniper.Supplier.Shop.HasItem(id), id);
            // With Juniper serving both labs, each lab's own supplier stays locked.
            Assert.False(Tb.LabNpcs.SupplierNpc.Relationship.IsUnlocked);
            Assert.False(Vl.LabNpcs.SupplierNpc.Relationship.IsUnlocked);
        }

        [Fact]
        public void VapesAreGameProductsInTheirBoxAndCustomersOrderThem()
        {
            var vape = Registry.GetItem<ProductDefinition>("eldelio.vapelab:products/blue-razz");
            Assert.Equal("Blue Razz Ice Vape", vape.Name);
            Assert.Equal(EDrugType.Marijuana, vape.DrugType);
            Assert.Equal(5, Registry.GetItem<PackagingDefinition>("vl_box").Quantity);
            // Listing the vape makes it orderable; the finally unlists it so later facts in the
            // shared world see the game's own listings.
            NetworkSingleton<ProductManager>.Instance.SetProductListed(vape.ID, true);
            try
            {
                var customer = new GameObject("Customer").AddComponent<Customer>();
                // A bare Customer on a new GameObject, called with null, is enough to generate a
                // contract; the fact only needs the vape among its entries.
                Assert.Contains(customer.TryGenerateContract(null).Products.entries, e => e.ProductID == vape.ID);
            }
            finally { NetworkSingleton<ProductManager>.Instance.SetProductListed(vape.ID, false); }
        }

        [Fact]
        public void HandsOnStepsOnTheScreenSetTheBatchQuality()
        {
            // Starts from World.Empty so the 10 greenleaf given below are the only stock in play.
            World.Empty();
            var rack = World.Tobacco("tb_rack");
            Tb.LabInv.Give("tb_greenleaf", -1, 10);
            Tb.LabScreen.DevDemo("Curing Rack", 0, 0, 0f);
            Assert.True(Tb.LabScreen.Open);
            // DevComplete finishes the screen's hands-on steps with a 0.95 score, which decides
            // the batch quality queued on the rack.
            Tb.LabScreen.DevComplete(0.95f);
            Assert.Equal(new[] { 3 }, rack.Queue);                  // Air Cure makes 2, one up for clean work
            // Closing the screen and clearing the queue leave the shared rack empty for later
            // facts.
            Tb.LabScreen.Close();
            rack.Queue.Clear();
        }

        [Fact]
        public void OscarStocksBothLabsGearOnceYouReachTheRank()
        {
            var oscar = Play.Shop("Oscar's");
            using (Play.AtRank(ERank.Hoodlum, 5))
            {
                // 240 frames at Hoodlum 5 pass before Oscar's listings are read.
                w.Host.Frames(240);
                Assert.Contains(oscar.Listings, l => l.Item.ID == "tb_growbed");
                Assert.Contains(oscar.Listings, l => l.Item.ID == "vl_cart");
            }
        }

        [Fact]
        public void AWorkerKeepsTheGrowBedLoadedFromTheShelf()
        {
            var bed = World.Tobacco("tb_growbed");
            // The crew is disposed when the method ends, after the finally block has run.
            using var crew = new Play.Crew("botanist", "Bo", ("tb_seeds", 2), ("tb_food", 2));
            // Puts the bed at the crew's Rv position before the worker is assigned.
            bed.P.Go.transform.position = crew.Rv.transform.position;
            try
            {
                // Index 0 picks the first station to staff; the returned text starts with the
                // worker's name and role.
                Assert.StartsWith("Bo (Botanist) runs the Tobacco Grow Bed", Tb.LabWorkers.NextWorker(bed, 0));
                bed.Job.Restock = false;
                w.Host.Frames(200);
                // Two seeds and two food give two batches, one of each per batch, as in the save
                // fact's single Load.
                Assert.Equal(2, bed.Queue.Count);
            }
            finally { bed.Job = null; bed.Queue.Clear(); }
        }

        [Fact]
        public void VapesMixAsWeedAtFifteenPercentMore()
        {
            var profile = S1API.Products.ProductMixingProfiles.Get(Vl.LabProducts.Kind);
            Assert.Equal(S1API.Products.ProductMixingMap.Marijuana, profile.Map);
            var output = profile.Output(new S1API.Products.ProductMixingOutputRequest { SourcePrice = 80f, MixName = "Haze Cloud" });
            // 80 raised by 15% is 80 × 1.15 = 92; the mix name passes through unchanged.
            Assert.Equal(92f, output.Price);
            Assert.Equal("Haze Cloud", output.Name);
        }

        [Fact]
        public void WeedOfAnyStrainIsTheGamesWeedNotALabsProduct()
        {
            World.Empty();
            var press = World.Vape("vl_press");
            Vl.LabInv.Give("eldelio.vapelab:products/blue-razz", 2, 5);
            Vl.LabInv.Give("eldelio.prerollshop:products/king-cone", 2, 5);
            Vl.LabInv.Give("vl_filterbags", -1, 1);
            // Two lab products and one filter bag load nothing, since neither product counts as
            // weed.
            Assert.Equal(0, Vl.LabStations.Load(press, 0, 1));
            Vl.LabInv.Give("ogkush", 3, 5);
            // Five ogkush at quality 3 make one batch.
            Assert.Equal(1, Vl.LabStations.Load(press, 0, 1));
            // All 5 ogkush are used while both lab products keep their 5.
            Assert.Equal((5, 5, 0), (World.Have("eldelio.vapelab:products/blue-razz"), World.Have("eldelio.prerollshop:products/king-cone"), World.Have("ogkush")));
            press.Queue.Clear();
        }

        [Fact]
        public void BothLabsStationsComeBackWithTheSave()
        {
            World.Empty();
            var bed = World.Tobacco("tb_growbed");
            Tb.LabInv.Give("tb_seeds", -1, 1);
            Tb.LabInv.Give("tb_food", -1, 1);
            Assert.Equal(1, Tb.LabStations.Load(bed, 0, 1));
            var press = World.Vape("vl_press");
            Vl.LabInv.Give("ogkush", 3, 5);
            Vl.LabInv.Give("vl_filterbags", -1, 1);
            Assert.Equal(1, Vl.LabStations.Load(press, 0, 1));
            w.Host.Save();
            w.Host.LeaveScene();
            // Once the scene is left, no Tb station keeps a non-null P?.Go.
            Assert.DoesNotContain(Tb.LabStations.All, s => s.P?.Go != null);
            w.Host.LoadSave();
            // Three frames let the reload finish before the stations are looked up.
            w.Host.Frames(3);
            Assert.Single(Tb.LabStations.All.Single(s => s.Spec.Id == "tb_growbed" && s.P?.Go != null).Queue);
            // The press batch made from quality-3 ogkush comes back queued at quality 3.
            Assert.Equal(new[] { 3 }, Vl.LabStations.All.Single(s => s.Spec.Id == "vl_press" && s.P?.Go != null).Queue);
        }
    }
}
