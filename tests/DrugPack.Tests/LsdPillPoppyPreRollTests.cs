/*
 * Runs the labs aliased Ls, Pp, Pl and Pr, with Tb for the grow bed, in the shared DrugPack world.
 * A static flag makes the first constructed instance place all four labs once, because xUnit
 * builds a new class instance for every fact. Each recipe fact finds a station with a non-null
 * P?.Go and clears its queue, tray and Start, because earlier facts share it. It then gives stock,
 * loads one batch, waits out the recipe's minutes and takes the output, checking both the count
 * taken and what is left. The art facts read the texture names drawn onto test models, swapping a
 * private mask list and the art setting and putting both back afterward.
 */
using System;
using System.Linq;
using System.Reflection;
using ModTests;
using UnityEngine;
using Xunit;
using Ls = DP_LsdLab.DordeTia;
using Pl = DP_PoppyLab.DordeTia;
using Pp = DP_PillPress.DordeTia;
using Pr = DP_PreRollShop.DordeTia;
using Tb = EvlaTo.DordeTia;

namespace BrandItMod
{
    /// <summary>The Brand It mod's brand, as the LSD Lab and the Pill Press read it by reflection:
    /// no brand until a test sets one.</summary>
    public sealed class Brand
    {
        /// <summary>
        /// Static, so one assignment is seen by every reader until a finally block puts null back.
        /// </summary>
        public static Brand Current;
        public int Stamp;
    }
}

namespace DrugPack.Tests
{
    /// <summary>The LSD Lab, the Pill Press, the Poppy Lab and the Pre-Roll Shop in the started Drug
    /// Pack: each lab's recipes from a batch loaded out of the inventory to its product, and the tab
    /// art and pill stamps drawn from the stamp set.</summary>
    [Collection("DrugPack")]
    public sealed class LsdPillPoppyPreRollTests
    {
        readonly World w;
        /// <summary>
        /// Static because xUnit constructs a new instance for each fact, so only the first
        /// constructor places the labs.
        /// </summary>
        static bool _placed;

        public LsdPillPoppyPreRollTests(World world)
        {
            w = world;
            if (_placed) return;
            _placed = true;
            // Places each lab's stations; five frames then pass before any fact looks them up.
            Ls.LabHost.DevPlace(); Pp.LabHost.DevPlace(); Pl.LabHost.DevPlace(); Pr.LabHost.DevPlace();
            w.Host.Frames(5);
        }

        /// <summary>A pack model with one renderer whose material has the given name.</summary>
        static GameObject Pack(string material)
        {
            var go = new GameObject("Pack");
            // Only the material's name matters to the facts that use this model.
            go.AddComponent<MeshRenderer>().sharedMaterials = new[] { new Material(Shader.Find("Standard")) { name = material } };
            return go;
        }

        /// <summary>
        /// Null when the first material has no texture, so a failed draw shows up as null in the
        /// assertion.
        /// </summary>
        static string Drawn(GameObject pack) => pack.GetComponentInChildren<MeshRenderer>().sharedMaterials[0].mainTexture?.name;

        [Fact]
        public void TabsAndPillsArePrintedOnTheShippedModelsFromTheShippedStampSet()
        {
            var tab = Ls.LabModels.ProductSource(Ls.LabHost.Def.Product("blotter-tabs"));
            var cosmic = Ls.LabModels.ProductSource(Ls.LabHost.Def.Product("cosmic-tabs"));
            var pill = Pp.LabModels.ProductSource(Pp.LabHost.Def.Product("blue-diamonds"));
            // The set holds one blank mask: the sun, the Art setting's default, is past it.
            Assert.Equal(("ls_Art_b0", "ls_Art_c0", "pp_Stamp_FFFFFF|0"), (Drawn(tab), Drawn(cosmic), Drawn(pill)));
        }

        [Fact]
        public void TheArtIsBrandItsStampElseTheSettingElseTheSun()
        {
            // _masks is private and static, so it is read and written through reflection with a
            // null target.
            var masks = typeof(LsdLabMod.Art).GetField("_masks", BindingFlags.NonPublic | BindingFlags.Static);
            // Kept so the finally block can restore it.
            var shipped = masks.GetValue(null);
            masks.SetValue(null, Enumerable.Range(0, 31).Select(_ => new byte[1]).ToList());   // a full set of 31
            var tab = Pack("ls_art_choice");
            // Decorate is called with null as its first argument and draws onto the model whose
            // material is named ls_art_choice.
            LsdLabMod.Art.Decorate(null, tab);
            try
            {
                // A padded, capitalized name is still expected to select an art.
                LsdLabMod.LsdCore.ArtPref.Value = " Moon ";
                // Three frames run before each check so the changed setting reaches the drawn tab.
                w.Host.Frames(3, 1f);
                Assert.Equal("ls_Art_b7", Drawn(tab));
                LsdLabMod.LsdCore.ArtPref.Value = "unicorn";
                w.Host.Frames(3, 1f);
                Assert.Equal("ls_Art_b18", Drawn(tab));
                // A brand stamp takes precedence over the setting; the expected b2 equals 33 mod
                // 31, the size of the mask set.
                BrandItMod.Brand.Current = new BrandItMod.Brand { Stamp = 33 };
                w.Host.Frames(3, 1f);
                Assert.Equal("ls_Art_b2", Drawn(tab));
                Assert.True(Play.Logged("LSD Lab: tabs are printed with the leaf."));
            }
            finally
            {
                // Restores the brand, the setting and the masks, then redraws, so later facts see
                // the shipped art.
                BrandItMod.Brand.Current = null;
                LsdLabMod.LsdCore.ArtPref.Value = "sun";
                masks.SetValue(null, shipped);
                w.Host.Frames(3, 1f);
            }
        }

        [Fact]
        public void PrismleafSteepsIntoDropsThatThePressPutsOnBlotter()
        {
            World.Empty();
            var still = Ls.LabStations.All.First(s => s.Spec.Id == "ls_still" && s.P?.Go != null);
            still.Queue.Clear(); still.Tray.Clear(); still.Start = -1d;
            Ls.LabInv.Give("ls_leaf", -1, 1);
            Assert.Equal(1, Ls.LabStations.Load(still, 0, 1));
            // The int cast drops any fraction, so +2 still lands past the recipe time: 30.7
            // minutes becomes 30 + 2 = 32.
            w.Minutes((int)Ls.LabStations.StMinutes(still, still.Current) + 2);
            // One leaf steeps into 6 drops.
            Assert.Equal(6, Ls.LabStations.Take(still));
            var press = Ls.LabStations.All.First(s => s.Spec.Id == "ls_press" && s.P?.Go != null);
            press.Queue.Clear(); press.Tray.Clear(); press.Start = -1d;
            Ls.LabInv.Give("ls_sheets", -1, 1);
            // The recipe index is found by name, so the order of the press's recipes doesn't
            // matter.
            Assert.Equal(1, Ls.LabStations.Load(press, Array.FindIndex(press.Spec.Recipes, r => r.Name == "Blotter Tabs"), 1));
            w.Minutes((int)Ls.LabStations.StMinutes(press, press.Current) + 2);
            Assert.Equal(10, Ls.LabStations.Take(press));
            // The press took 1 of the 6 drops with the sheets, so 5 remain beside the 10 tabs.
            Assert.Equal(5, World.Have("eldelio.lsdlab:products/prism-drops"));
            Assert.Equal(10, World.Have("eldelio.lsdlab:products/blotter-tabs"));
        }

        [Fact]
        public void ThePillPressFillsGelCapsWithWeed()
        {
            World.Empty();
            var press = Pp.LabStations.All.First(s => s.Spec.Id == "pp_press" && s.P?.Go != null);
            press.Queue.Clear(); press.Tray.Clear(); press.Start = -1d;
            // Four ogkush at quality 2 plus one gel caps item make one batch.
            Pp.LabInv.Give("ogkush", 2, 4);
            Pp.LabInv.Give("pp_gelcaps", -1, 1);
            Assert.Equal(1, Pp.LabStations.Load(press, Array.FindIndex(press.Spec.Recipes, r => r.Name == "Green Gels"), 1));
            w.Minutes((int)Pp.LabStations.StMinutes(press, press.Current) + 2);
            // Six gels come out, and all 4 ogkush are used.
            Assert.Equal(6, Pp.LabStations.Take(press));
            Assert.Equal(6, World.Have("eldelio.pillpress:products/green-gels"));
            Assert.Equal(0, World.Have("ogkush"));
        }

        [Fact]
        public void PoppiesAreGrownAndCookedDownIntoTar()
        {
            World.Empty();
            var planter = Pl.LabStations.All.First(s => s.Spec.Id == "pl_planter" && s.P?.Go != null);
            planter.Queue.Clear(); planter.Tray.Clear(); planter.Start = -1d;
            Pl.LabInv.Give("pl_seeds", -1, 1);
            Pl.LabInv.Give("pl_soil", -1, 1);
            Assert.Equal(1, Pl.LabStations.Load(planter, 0, 1));
            w.Minutes((int)Pl.LabStations.StMinutes(planter, planter.Current) + 2);
            // One batch of seeds and soil gives 12 pods.
            Assert.Equal(12, Pl.LabStations.Take(planter));
            var kettle = Pl.LabStations.All.First(s => s.Spec.Id == "pl_kettle" && s.P?.Go != null);
            kettle.Queue.Clear(); kettle.Tray.Clear(); kettle.Start = -1d;
            Pl.LabInv.Give("pl_fuel", -1, 1);
            Assert.Equal(1, Pl.LabStations.Load(kettle, Array.FindIndex(kettle.Spec.Recipes, r => r.Name == "Black Tar"), 1));
            w.Minutes((int)Pl.LabStations.StMinutes(kettle, kettle.Current) + 2);
            Assert.Equal(4, Pl.LabStations.Take(kettle));
            // Black Tar took 10 of the 12 pods, leaving 2, and gave 4 tar.
            Assert.Equal(2, World.Have("eldelio.poppylab:products/poppy-pods"));
            Assert.Equal(4, World.Have("eldelio.poppylab:products/black-tar"));
        }

        [Fact]
        public void TheGrowStationsAreLoadedByHandWithAWateringCanBoughtAtDansHardware()
        {
            World.Empty();
            var dans = Play.Shop("Dan's Hardware");
            var can = dans.Listings.Single(l => l.Item.ID == "wateringcan");
            var money = Il2CppScheduleOne.DevUtilities.NetworkSingleton<Il2CppScheduleOne.Money.MoneyManager>.Instance;
            // Sets cash to exactly the can's price, so the zero balance after Buy shows that the
            // price was charged in full.
            money.ChangeCashBalance(can.Price - money.cashBalance);
            Assert.True(dans.Buy(can));
            Assert.Equal(0f, money.cashBalance);
            // Equips the hotbar slot that holds the can.
            w.Host.Equip(Play.Inventory.hotbarSlots.FindIndex(s => s.ItemInstance?.ID == "wateringcan"));
            // At each station: open its screen and press "Load 1 batch" (the first recipe, of two inputs).
            void LoadOne(GameObject station)
            {
                // Looks at the station, waits 20 frames, presses E to open its screen, then clicks
                // at the given point.
                Play.Look(station.transform.position);
                w.Host.Frames(20);
                w.Host.Tap(KeyCode.E);
                w.Host.Point(new Vector2(838f, 1080f - 504f));
                w.Host.Tap(KeyCode.Mouse0);
            }
            var bed = World.Tobacco("tb_growbed");
            Tb.LabInv.Give("tb_seeds", -1, 1);
            Tb.LabInv.Give("tb_food", -1, 1);
            LoadOne(bed.P.Go);
            // Loading by hand starts the screen's hands-on steps, which DevComplete then finishes
            // at 0.95.
            Assert.True(Tb.LabScreen.StepsActive);
            Tb.LabScreen.DevComplete(0.95f);
            Tb.LabScreen.Close();
            Assert.Single(bed.Queue);
            var planter = Pl.LabStations.All.First(s => s.Spec.Id == "pl_planter" && s.P?.Go != null);
            planter.Queue.Clear(); planter.Tray.Clear(); planter.Start = -1d;
            Pl.LabInv.Give("pl_seeds", -1, 1);
            Pl.LabInv.Give("pl_soil", -1, 1);
            LoadOne(planter.P.Go);
            Assert.True(Pl.LabScreen.StepsActive);
            Pl.LabScreen.DevComplete(0.95f);
            Pl.LabScreen.Close();
            Assert.Single(planter.Queue);
            // The can is still held, once, after both loads.
            Assert.Equal(1, World.Have("wateringcan"));
            // Emptied so the shared bed and planter hold no batches afterward.
            bed.Queue.Clear(); planter.Queue.Clear();
        }

        [Fact]
        public void PoppyProductsGetAHeroinSectionOfTheirOwnInTheProductsApp()
        {
            var app = Il2CppScheduleOne.DevUtilities.PlayerSingleton<Il2CppScheduleOne.UI.Phone.ProductManagerApp.ProductManagerApp>.Instance;
            // Discovering the tar is what gives it an entry in the app.
            Il2CppScheduleOne.DevUtilities.NetworkSingleton<Il2CppScheduleOne.Product.ProductManager>.Instance.DiscoverProduct("eldelio.poppylab:products/black-tar");
            // Exactly one container has the Heroin drug type; its first text, inactive children
            // included, is its heading.
            var heroin = app.ProductTypeContainers.Single(c => c.DrugType == Il2CppScheduleOne.Product.EDrugType.Heroin);
            Assert.Equal("Heroin", heroin.GetComponentsInChildren<Il2CppTMPro.TMP_Text>(true)[0].text);
            Assert.Contains(heroin.Enteries.GetComponentsInChildren<Il2CppScheduleOne.UI.Phone.ProductManagerApp.ProductEntry>(true), e => e.Definition.ID == "eldelio.poppylab:products/black-tar");
            // No other container holds an entry whose ID starts with the poppy lab's prefix.
            Assert.All(app.ProductTypeContainers.Where(c => c != heroin), c => Assert.DoesNotContain(c.Enteries.GetComponentsInChildren<Il2CppScheduleOne.UI.Phone.ProductManagerApp.ProductEntry>(true), e => e.Definition.ID.StartsWith("eldelio.poppylab:")));
        }

        [Fact]
        public void WeedIsRolledIntoBluntsThatCureIntoCigars()
        {
            World.Empty();
            var roller = Pr.LabStations.All.First(s => s.Spec.Id == "pr_roller" && s.P?.Go != null);
            roller.Queue.Clear(); roller.Tray.Clear(); roller.Start = -1d;
            Pr.LabInv.Give("ogkush", 2, 4);
            Pr.LabInv.Give("pr_wraps", -1, 1);
            Assert.Equal(1, Pr.LabStations.Load(roller, Array.FindIndex(roller.Spec.Recipes, r => r.Name == "Fat Blunts"), 1));
            w.Minutes((int)Pr.LabStations.StMinutes(roller, roller.Current) + 2);
            // One batch of ogkush and wraps gives 4 blunts.
            Assert.Equal(4, Pr.LabStations.Take(roller));
            var humidor = Pr.LabStations.All.First(s => s.Spec.Id == "pr_humidor" && s.P?.Go != null);
            humidor.Queue.Clear(); humidor.Tray.Clear(); humidor.Start = -1d;
            Pr.LabInv.Give("pr_leaf", -1, 1);
            Assert.Equal(1, Pr.LabStations.Load(humidor, 0, 1));
            w.Minutes((int)Pr.LabStations.StMinutes(humidor, humidor.Current) + 2);
            Assert.Equal(2, Pr.LabStations.Take(humidor));
            Assert.Equal(1, World.Have("eldelio.prerollshop:products/fat-blunt"));
            // The humidor used 3 of those blunts along with the leaf, leaving 1, and cured them
            // into 2 cigars.
            Assert.Equal(2, World.Have("eldelio.prerollshop:products/kush-cigar"));
        }
    }
}
