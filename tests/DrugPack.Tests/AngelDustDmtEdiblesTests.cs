/*
 * Runs the Angel Dust Lab, DMT Lab and Edibles Kitchen recipes, and the Angel Dust visions,
 * against the Drug Pack's shared World fixture. xUnit builds a new instance for every test, so the
 * constructor uses a static flag to place the three labs' dev stations only on first use. Ad1, Dl1
 * and Ek1 each empty a placed station, load one batch of a named recipe, let enough one-minute
 * frames pass and take the tray. The tests then count products through World.Have, which reads the
 * same hotbar the labs fill. The visions tests consume products from that hotbar and watch the
 * Visions collections until the effect wears off.
 */
using System;
using System.Linq;
using AngelDustLabMod;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Product;
using Xunit;
using Ad = DP_AngelDustLab.DordeTia;
using Dl = DP_DmtLab.DordeTia;
using Ek = DP_EdiblesKitchen.DordeTia;

namespace DrugPack.Tests
{
    /// <summary>The Angel Dust Lab, the DMT Lab and the Edibles Kitchen in the started Drug Pack, their
    /// stations put down in front of the player once.</summary>
    [Collection("DrugPack")]
    public sealed class AngelDustDmtEdiblesTests
    {
        /// <summary>
        /// Static, so it outlives each test instance and later constructors skip the placing.
        /// </summary>
        static bool _placed;
        readonly World w;

        public AngelDustDmtEdiblesTests(World world)
        {
            w = world;
            if (_placed) return;
            _placed = true;
            Ad.LabHost.DevPlace(); Dl.LabHost.DevPlace(); Ek.LabHost.DevPlace();
            // Five frames let the new stations appear before any test looks for them.
            w.Host.Frames(5);
        }

        /// <summary>
        /// First throws when no station matches.
        /// </summary>
        static T Station<T>(System.Collections.Generic.List<T> all, Func<T, bool> which) => all.First(which);

        /// <summary>Loads one batch of a recipe, runs it through to the tray and takes it; gives how many came off.</summary>
        int Ad1(string id, string recipe)
        {
            var st = Station(Ad.LabStations.All, s => s.Spec.Id == id && s.P?.Go != null);
            // Clearing queue and tray and resetting Start lets the run begin from nothing,
            // whatever an earlier test left on the station.
            st.Queue.Clear(); st.Tray.Clear(); st.Start = -1d;
            // Exactly one batch must load; the recipe is looked up by name, and FindIndex gives -1
            // when no recipe has that name.
            Assert.Equal(1, Ad.LabStations.Load(st, Array.FindIndex(st.Spec.Recipes, r => r.Name == recipe), 1));
            // Waits the station's time for that recipe plus two spare minutes, a minute a frame.
            w.Minutes((int)Ad.LabStations.StMinutes(st, st.Current) + 2);
            // The count Take returns is what came off the tray.
            return Ad.LabStations.Take(st);
        }

        /// <summary>
        /// The same steps as Ad1, for a DMT Lab station.
        /// </summary>
        int Dl1(string id, string recipe)
        {
            var st = Station(Dl.LabStations.All, s => s.Spec.Id == id && s.P?.Go != null);
            st.Queue.Clear(); st.Tray.Clear(); st.Start = -1d;
            Assert.Equal(1, Dl.LabStations.Load(st, Array.FindIndex(st.Spec.Recipes, r => r.Name == recipe), 1));
            w.Minutes((int)Dl.LabStations.StMinutes(st, st.Current) + 2);
            return Dl.LabStations.Take(st);
        }

        /// <summary>
        /// The same steps as Ad1, for an Edibles Kitchen station.
        /// </summary>
        int Ek1(string id, string recipe)
        {
            var st = Station(Ek.LabStations.All, s => s.Spec.Id == id && s.P?.Go != null);
            st.Queue.Clear(); st.Tray.Clear(); st.Start = -1d;
            Assert.Equal(1, Ek.LabStations.Load(st, Array.FindIndex(st.Spec.Recipes, r => r.Name == recipe), 1));
            w.Minutes((int)Ek.LabStations.StMinutes(st, st.Current) + 2);
            return Ek.LabStations.Take(st);
        }

        [Fact]
        public void LiliesAreMilledIntoAngelDustAndBakedIntoHaloRocks()
        {
            // Starts from an empty hotbar so the counts below come only from this run.
            World.Empty();
            Ad.LabInv.Give("ad_lily", -1, 1);
            Assert.Equal(6, Ad1("ad_mill", "Angel Dust"));
            Ad.LabInv.Give("ad_salt", -1, 1);
            Assert.Equal(6, Ad1("ad_kiln", "Halo Rocks"));
            Assert.Equal(6, World.Have("eldelio.angeldustlab:products/halo-rocks"));
            // Six dust came off the mill and four remain, so the Halo Rocks batch used two.
            Assert.Equal(4, World.Have("eldelio.angeldustlab:products/angel-dust"));
        }

        [Fact]
        public void BarkIsExtractedIntoSpiritCrystalsAndFilledIntoPens()
        {
            World.Empty();
            Dl.LabInv.Give("dl_bark", -1, 4);
            Dl.LabInv.Give("dl_solvent", -1, 1);
            Assert.Equal(5, Dl1("dl_extractor", "Spirit Crystals"));
            Dl.LabInv.Give("dl_penshell", -1, 5);
            Assert.Equal(5, Dl1("dl_table", "Breakthrough Pens"));
            Assert.Equal(5, World.Have("eldelio.dmtlab:products/breakthrough-pen"));
            // Two of the five crystals remain after the pens were filled.
            Assert.Equal(2, World.Have("eldelio.dmtlab:products/spirit-crystals"));
        }

        [Fact]
        public void WeedIsCookedIntoCannaButterThenBakedAndSetIntoGummies()
        {
            World.Empty();
            Ek.LabInv.Give("ogkush", 3, 5);
            Ek.LabInv.Give("ek_butterblock", -1, 2);
            Assert.Equal(4, Ek1("ek_infuser", "Canna Butter"));
            Ek.LabInv.Give("ek_browniemix", -1, 1);
            Assert.Equal(8, Ek1("ek_oven", "Space Brownies"));
            Ek.LabInv.Give("ek_gummymix", -1, 1);
            Assert.Equal(10, Ek1("ek_kettle", "Blue Razz Gummies"));
            Assert.Equal(8, World.Have("eldelio.edibleskitchen:products/space-brownies"));
            Assert.Equal(10, World.Have("eldelio.edibleskitchen:products/blue-razz-gummies"));
            // Four butter were made and one is left, so the brownies and the gummies used three
            // between them.
            Assert.Equal(1, World.Have("eldelio.edibleskitchen:products/canna-butter"));
        }

        /// <summary>
        /// The first hotbar slot holding that ID, cast to a product; First throws if there is none.
        /// </summary>
        static ProductItemInstance Held(string id) =>
            (ProductItemInstance)Ad.LabInv.Inv.hotbarSlots.First(s => s.ItemInstance?.ID == id).ItemInstance;

        [Fact]
        public void TakingAngelDustShowsHalosOverEveryoneAndFeathersUntilItWearsOff()
        {
            World.Empty();
            Ad.LabInv.Give("eldelio.angeldustlab:products/angel-dust", 2, 1);
            Ad.LabInv.Give("eldelio.dmtlab:products/spirit-crystals", 2, 1);
            // Spirit Crystals are taken first to show that another product brings no feathers.
            Player.Local.ConsumeProduct(Held("eldelio.dmtlab:products/spirit-crystals"));
            w.Host.Frames(2);
            Assert.Empty(Visions.Feathers);

            Player.Local.ConsumeProduct(Held("eldelio.angeldustlab:products/angel-dust"));
            w.Host.Frames(2);
            Assert.NotEmpty(Visions.Halos);
            // One halo for every NPC in the registry.
            Assert.Equal(Il2CppScheduleOne.NPCs.NPCManager.NPCRegistry.Count, Visions.Halos.Count);
            // Each halo hangs 2.05 m above its parent's position, checked to three decimals.
            Assert.All(Visions.Halos, h => Assert.Equal(h.Value.transform.parent.position.y + 2.05f, h.Value.transform.position.y, 3));
            var me = Player.Local.transform.position;
            // Feathers stay between the player's feet and 4.6 m above them.
            Assert.All(Visions.Feathers, f => Assert.InRange(f.position.y, me.y, me.y + 4.6f));

            // Visions.Length frames of one second each run the effect out.
            w.Host.Frames((int)Visions.Length, 1f);
            Assert.Empty(Visions.Halos);
            Assert.Empty(Visions.Feathers);
            // No halo or feather objects remain anywhere in the scene, not only in the lists.
            Assert.DoesNotContain(UnityEngine.Object.FindObjectsOfType<UnityEngine.Transform>(), t => t.name == "ad_Halo" || t.name == "ad_Feather");
        }

        [Fact]
        public void WithTheVisionsSettingOffAngelDustShowsNothing()
        {
            World.Empty();
            Ad.LabInv.Give("eldelio.angeldustlab:products/angel-dust", 2, 1);
            // Switched back in finally so later tests see the visions again.
            AngelCore.VisionsPref.Value = false;
            try
            {
                Player.Local.ConsumeProduct(Held("eldelio.angeldustlab:products/angel-dust"));
                w.Host.Frames(2);
                Assert.Empty(Visions.Halos);
                Assert.Empty(Visions.Feathers);
            }
            finally { AngelCore.VisionsPref.Value = true; }
        }
    }
}
