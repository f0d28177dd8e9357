/*
 * Boots the whole Drug Pack in the scripted host and checks its labs, the game behaviour the pack
 * changes, and its supplier, shop and save handling. World is the "DrugPack" collection fixture,
 * shared with the Angel Dust, DMT and Edibles tests: it starts the host once, loads the save and
 * places the Tobacco Barn and Vape Lab dev stations. Its helpers empty a station, finish a batch
 * on the game clock, count items in the player's hotbar and clear it. All tests share that one
 * world and run one at a time, so several put back what they change in finally blocks or using
 * scopes.
 */
using System;
using System.IO;
using System.Linq;
using DrugPack;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.NPCs.Behaviour;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Product.Packaging;
using Il2CppScheduleOne.Quests;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Phone.ProductManagerApp;
using Il2CppScheduleOne.UI.Shop;
using MelonHost;
using ModTests;
using UnityEngine;
using Xunit;
using Tb = EvlaTo.DordeTia;
using Vl = DP_VapeLab.DordeTia;

namespace DrugPack.Tests
{
    /// <summary>The Drug Pack started once by the host, as MelonLoader starts it, with the Tobacco
    /// Barn's and the Vape Lab's stations put down in front of the player.</summary>
    public sealed class World
    {
        public readonly Host Host;

        public World()
        {
            Host = Play.Start(Play.Root("drugpack"), typeof(DrugPackMod).Assembly);
            Host.LoadSave();
            Host.Frames(5);
            // Placed after the save is loaded, with frames on both sides so the scene settles
            // first and then the stations.
            Tb.LabHost.DevPlace();
            Vl.LabHost.DevPlace();
            Host.Frames(5);
        }

        /// <summary>Game minutes pass, a minute a frame.</summary>
        public void Minutes(int n) => Host.Frames(n, 1f);

        /// <summary>
        /// Counts through the Tobacco Barn's inventory handle; the other labs' tests count their
        /// own products through it too.
        /// </summary>
        public static int Have(string id) => (int)Tb.LabInv.Inv.GetAmountOfItem(id);

        public static void Empty()
        {
            foreach (var s in Tb.LabInv.Inv.hotbarSlots) s.SetStoredItem(null);
        }

        /// <summary>A placed Tobacco Barn station, emptied.</summary>
        internal static Tb.LabStations.Station Tobacco(string id)
        {
            var st = Tb.LabStations.All.First(s => s.Spec.Id == id && s.P?.Go != null);
            // Clearing the queue and tray and setting Start to -1 means the batch loaded next
            // starts free of anything earlier tests left.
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
        /// <summary>
        /// Both overloads wait the recipe's station time plus two spare minutes, so the batch is
        /// done before the tray is taken.
        /// </summary>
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
            // In the test host all nine labs run, the Poppy Lab among them.
            Assert.True(DrugPackMod.HasLab("EldeLio.PoppyLab"));
            Assert.True(Play.Logged("Drug Pack ready: 9 lab(s) running as one mod."));
            // The built host, run on its own with the Poppy Lab's own file beside the Drug Pack in Mods.
            var root = Path.Combine(Path.GetTempPath(), "drugpack-standdown-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(root, "Mods"));
            var pack = typeof(DrugPackMod).Assembly.Location;
            File.Copy(pack, Path.Combine(root, "Mods", Path.GetFileName(pack)));
            // An empty file is enough here; only its name in Mods is checked by this scenario.
            File.WriteAllBytes(Path.Combine(root, "Mods", "EldeLio.PoppyLab.dll"), Array.Empty<byte>());
            var start = new System.Diagnostics.ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
            // The host is run on the copied Mods folder for a single frame.
            foreach (var a in new[] { typeof(Host).Assembly.Location, "--root", root, "--frames", "1", "DrugPack" }) start.ArgumentList.Add(a);
            using var run = System.Diagnostics.Process.Start(start);
            // Standard error is read asynchronously while standard output is read to the end, so
            // neither pipe can fill up and stall the child process.
            var errors = run.StandardError.ReadToEndAsync();
            string output = run.StandardOutput.ReadToEnd();
            run.WaitForExit();
            // On failure the message shows what the host wrote to standard error.
            Assert.True(run.ExitCode == 0, errors.Result);
            Assert.Contains("Poppy Lab is also in Mods as its own file (EldeLio.PoppyLab.dll)", output);
            // No line is tagged with the Poppy Lab, so that lab logged nothing.
            Assert.DoesNotContain("[Poppy Lab]", output);
            foreach (var lab in new[] { "Angel Dust Lab", "DMT Lab", "Edibles Kitchen", "LSD Lab", "Pill Press", "Pre-Roll Shop", "Tobacco Barn", "Vape Lab" })
                Assert.Contains("[" + lab + "] " + lab + " loaded.", output);
            // Nine labs less the one standing down leaves eight.
            Assert.Contains("Drug Pack ready: 8 lab(s) running as one mod.", output);
        }

        [Fact]
        public void EachLabKeepsItsOwnLibraryStatics()
        {
            // Each lab carries its own copy of the shared library types, so statics such as
            // Kit.Prefix differ from lab to lab.
            Assert.Equal("Tobacco Barn", Tb.LabHost.Def.Title);
            Assert.Equal("Vape Lab", Vl.LabHost.Def.Title);
            Assert.Equal("tb_", EvlaTo.ZenroLix.Kit.Prefix);
            Assert.Equal("vl_", DP_VapeLab.ZenroLix.Kit.Prefix);
            Assert.Equal("TobaccoBarnMod.models.", EvlaTo.ZenroLix.Kit.ModelResourcePrefix);
            Assert.Equal("VapeLabMod.models.", DP_VapeLab.ZenroLix.Kit.ModelResourcePrefix);
            // The IDs are sorted so the check doesn't depend on the order of stations.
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
            // Recipe 0, one batch, on each station in turn.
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
            // The filler's recipe is chosen by name; the mint terpene given above goes with it.
            Assert.Equal(1, Vl.LabStations.Load(filler, Array.FindIndex(filler.Spec.Recipes, r => r.Name == "Mint Frost"), 1));
            w.Finish(filler);
            Assert.Equal(10, Vl.LabStations.Take(filler));
            Assert.Equal(10, World.Have("eldelio.vapelab:products/mint-frost"));
        }

        [Fact]
        public void ACustomerMissingADrugTypeGetsANeutralEntryBeforeTheAffinityMoves()
        {
            // A bare customer with only a Marijuana entry, so Heroin has none yet.
            var c = new GameObject("Customer").AddComponent<Customer>();
            c.currentAffinityData.ProductAffinities.Add(new ProductTypeAffinity { DrugType = EDrugType.Marijuana, Affinity = 0.5f });
            c.AdjustAffinity(EDrugType.Heroin, 0.25f);
            // The added Heroin entry starts at 0 and the 0.25 change is applied to it, giving
            // exactly 0.25.
            Assert.Equal(0.25f, c.currentAffinityData.ProductAffinities.Single(a => a.DrugType == EDrugType.Heroin).Affinity);
        }

        [Fact]
        public void TheSweepGivesRegistryCustomersEveryDrugType()
        {
            var go = new GameObject("Regular");
            go.AddComponent<Il2CppScheduleOne.NPCs.NPC>();
            var c = go.AddComponent<Customer>();
            // Twenty-one one-second frames give the sweep time to reach the new customer.
            w.Host.Frames(21, 1f);
            Assert.Equal(Enum.GetValues<EDrugType>().Length, c.currentAffinityData.ProductAffinities.Count);
            // Every added entry is neutral, 0.
            Assert.All(c.currentAffinityData.ProductAffinities, a => Assert.Equal(0f, a.Affinity));
        }

        [Fact]
        public void APillProductGetsAPillsSectionInTheProductsApp()
        {
            var app = PlayerSingleton<ProductManagerApp>.Instance;
            // Discovering the pill product is all it takes to list it in the app.
            NetworkSingleton<ProductManager>.Instance.DiscoverProduct("eldelio.pillpress:products/blue-diamonds");
            // Pills show in the MDMA drug type's container, relabelled.
            var pills = app.ProductTypeContainers.Single(c => c.DrugType == EDrugType.MDMA);
            Assert.Equal("Pills", pills.GetComponentsInChildren<Il2CppTMPro.TMP_Text>(true)[0].text);
            // The last child in the container is the newly discovered pill.
            Assert.Equal("eldelio.pillpress:products/blue-diamonds", pills.Enteries.GetChild(pills.Enteries.childCount - 1).GetComponent<ProductEntry>().Definition.ID);
            // Besides the favourites there is still one Marijuana container, so adding the pills
            // section didn't duplicate it.
            Assert.Single(app.ProductTypeContainers, c => c.DrugType == EDrugType.Marijuana && c != app.FavouritesContainer);
        }

        [Fact]
        public void ADealerUnpacksCustomPackagingIntoTheGamesOfTheSameSize()
        {
            var dealer = new GameObject("Dealer").AddComponent<Dealer>();
            var reds = Registry.GetItem<ProductDefinition>("eldelio.tobaccobarn:products/classic-reds");
            var tin = Registry.GetItem<PackagingDefinition>("tb_tin");
            var ten = ScriptableObject.CreateInstance<PackagingDefinition>();
            ten.ID = "test_box10"; ten.Quantity = 10;
            var twenty = ScriptableObject.CreateInstance<PackagingDefinition>();
            twenty.ID = "test_box20"; twenty.Quantity = 20;
            foreach (var pack in new[] { tin, ten, twenty })
            {
                var slot = new ItemSlot();
                // One unit of Classic Reds per slot, each in a different packaging.
                slot.SetStoredItem(new ProductItemInstance(reds, 1, EQuality.Standard, pack));
                dealer.ItemSlots.Add(slot);
            }
            // The 10 and 20 boxes make 30, so the tin counts for 5 of the 35.
            Assert.Equal(35, dealer.GetOrderableProductQuantity(reds));
            var packs = dealer.ItemSlots.Select(s => ((ProductItemInstance)s.ItemInstance).AppliedPackaging.ID).ToArray();
            // The tin becomes the game's jar and the 20 box its brick, while the 10 box keeps its
            // ID.
            Assert.Equal(new[] { "jar", "test_box10", "brick" }, packs);
        }

        [Fact]
        public void RepeatedHandoversWithinTheirWindowsAreDropped()
        {
            var money = NetworkSingleton<MoneyManager>.Instance;
            var c = new GameObject("Buyer").AddComponent<Customer>();
            var deal = new Contract { Payment = 100f };
            // Cash is read first so only the change is checked.
            float cash = money.cashBalance;
            c.ProcessHandover(deal);
            w.Host.Frames(5, 1f);
            c.ProcessHandover(deal);                 // 5 s later: the same contract again
            // Only one payment so far: the repeat 5 s later was dropped.
            Assert.Equal(cash + 100f, money.cashBalance);
            w.Host.Frames(4, 1f);
            c.ProcessHandover(deal);                 // 9 s after the first
            // Nine seconds after the first, the same contract pays again.
            Assert.Equal(cash + 200f, money.cashBalance);
            var other = new GameObject("Other").AddComponent<Customer>();
            // The client-side handover path is checked on a second customer.
            other.ProcessHandoverClient(new Contract { Payment = 10f });
            w.Host.Frames(2, 1f);
            other.ProcessHandoverClient(new Contract { Payment = 10f });   // the same customer 2 s later
            // Only one of the two 10 payments landed.
            Assert.Equal(cash + 210f, money.cashBalance);
            var popup = new GameObject("Popup").AddComponent<DealCompletionPopup>();
            popup.PlayPopup(c);
            popup.PlayPopup(other);                  // within 1.5 s
            // The second popup, within 1.5 s, is dropped, so the first customer is still shown.
            Assert.Same(c, popup.Shown);
            w.Host.Frames(2, 1f);
            popup.PlayPopup(other);
            // Two seconds later the other customer's popup shows.
            Assert.Same(other, popup.Shown);
        }

        [Fact]
        public void ABodySearchThatFindsOnlyTobaccoLetsThePlayerGo()
        {
            World.Empty();
            var search = new GameObject("Officer").AddComponent<BodySearchBehaviour>();
            Tb.LabInv.Give("eldelio.tobaccobarn:products/classic-reds", 2, 3);
            // Cigarette packs alone don't count as items of interest.
            Assert.False(search.DoesPlayerContainItemsOfInterest());
            Vl.LabInv.Give("eldelio.vapelab:products/mint-frost", 2, 1);
            Assert.True(search.DoesPlayerContainItemsOfInterest());
            // Emptied again so later tests don't carry the vape.
            World.Empty();
        }

        [Fact]
        public void UsingHeldTobaccoPuffsSmoke()
        {
            World.Empty();
            Tb.LabInv.Give("eldelio.tobaccobarn:products/classic-reds", 2, 5);
            w.Host.Equip(0);
            Cursor.visible = false;                                    // playing, no menu open
            // The use button stays held across the frames below and is released in finally.
            w.Host.Hold(KeyCode.Mouse0);
            try
            {
                w.Host.Frames(2);
                Tb.LabInv.Inv.hotbarSlots[0].ChangeQuantity(-1);      // the game uses one up
                w.Host.Frames(1);
            }
            finally { w.Host.Hold(KeyCode.Mouse0, false); w.Host.Equip(-1); Cursor.visible = true; }
            // The log shows the count going from 5 to 4.
            Assert.True(Play.Logged("Tobacco Barn: smoked one (5 -> 4)."));
            Assert.NotNull(GameObject.Find("tb_SmokePuff"));
            World.Empty();
        }

        [Fact]
        public void CuringRacksNearARunningAirConditionerCureFaster()
        {
            var rack = World.Tobacco("tb_rack");
            var cure = rack.Spec.Recipes[0];
            // The base cure time, with no air conditioner nearby.
            float plain = Tb.LabStations.StMinutes(rack, cure);
            var ac = Play.Heater(rack.P.Go.transform.position, 30f);
            try
            {
                w.Host.Frames(4, 1f);                  // the air conditioners are looked for every 3 s
                // Only "shorter" is checked, not by how much.
                Assert.True(Tb.LabStations.StMinutes(rack, cure) < plain);
            }
            finally { UnityEngine.Object.DestroyImmediate(ac.gameObject); w.Host.Frames(4, 1f); }
        }

        [Fact]
        public void GrowBedsGrowFasterInsideAGreenhouseOnly()
        {
            var bed = World.Tobacco("tb_growbed");
            var grow = bed.Spec.Recipes[0];
            // The base grow time, with no greenhouse.
            float plain = Tb.LabStations.StMinutes(bed, grow);
            var at = bed.P.Go.transform.position;
            // This greenhouse stands 8 m away along z and doesn't hold the bed.
            GreenhouseMod.Greenhouses.Place(at + new Vector3(0f, 0f, 8f), new Vector3(4f, 3f, 4f), 50f);
            try
            {
                Assert.Equal(plain, Tb.LabStations.StMinutes(bed, grow));
                GreenhouseMod.Greenhouses.Place(at, new Vector3(4f, 3f, 4f), 50f);
                // Inside a greenhouse the time is divided by 1.5, checked to three decimals: a
                // 60-minute grow would take 40.
                Assert.Equal(plain / 1.5f, Tb.LabStations.StMinutes(bed, grow), 3);
            }
            finally
            {
                // Every greenhouse is destroyed and the list emptied, so later beds grow at the
                // base rate.
                foreach (var g in GreenhouseMod.Greenhouses.All) UnityEngine.Object.DestroyImmediate(g.P.Go);
                GreenhouseMod.Greenhouses.All.Clear();
            }
        }

        [Fact]
        public void EveryRunningLabPutsItsDevStationsInARowOfItsOwn()
        {
            // Each lab's LabHost.Def.DevRow is read by reflection, since each lab's types live in
            // its own namespace.
            var rows = new[] { "DP_DmtLab", "DP_EdiblesKitchen", "DP_LsdLab", "DP_PillPress", "DP_PreRollShop", "DP_VapeLab", "EvlaTo" }
                .Select(p => typeof(DrugPackMod).Assembly.GetType(p + ".DordeTia.LabHost").GetField("Def").GetValue(null))
                .Select(d => (int)d.GetType().GetField("DevRow").GetValue(d)).ToList();
            // Equal counts mean no two of these labs share a row.
            Assert.Equal(rows.Count, rows.Distinct().Count());
        }

        [Fact]
        public void LabItemsLentThePainkillersShelfModelGetOneOfTheirOwn()
        {
            // Nine one-second frames pass before the shelf models are read.
            w.Host.Frames(9, 1f);
            var seeds = Registry.GetItem<StorableItemDefinition>("tb_seeds");
            // The seeds have a shelf model of their own, named after the item.
            Assert.Equal("Shelf_tb_seeds", seeds.StoredItem.name);
            Assert.NotNull(seeds.StoredItem.transform.Find("Picture"));
            var prefixes = new[] { "tb_", "vl_", "ek_", "pr_", "ad_", "dl_", "ls_", "pp_", "pl_" };
            // Counts storable registry items whose IDs carry a lab prefix; the log must report
            // that same number.
            int labItems = Registry.Instance.GetAllItems().Count(d => d is StorableItemDefinition && prefixes.Any(d.ID.StartsWith));
            Assert.True(Play.Logged("[Drug Pack] Shelf models: " + labItems + " modded item(s)"));
        }

        [Fact]
        public void LabSuppliersTakeFourTimesTheItemsWhileTheStacksFitTheSmallestDrop()
        {
            var vern = Tb.LabNpcs.SupplierNpc.gameObject.GetComponent<Supplier>();
            // Requesting a drop from a lab supplier raises the game's item limit to 40.
            vern.DeaddropRequested();
            Assert.Equal(40, Supplier.DeaddropItemLimit);
            var screen = vern.OrderScreen;
            var seeds = new ShopListing { Item = Registry.GetItem<StorableItemDefinition>("tb_seeds") };   // 20 a stack
            var food = new ShopListing { Item = Registry.GetItem<StorableItemDefinition>("tb_food") };     // 10 a stack
            // The using scope puts the rank back when the test ends.
            using var rank = Play.AtRank(Il2CppScheduleOne.Levelling.ERank.Hoodlum, 1);   // the Tobacco Barn's gear
            screen.ChangeListingQuantity(seeds, 40);
            Assert.True(screen.CanConfirmOrder());
            screen.ChangeListingQuantity(food, 1);                // 41 items
            Assert.False(screen.CanConfirmOrder());
            screen.ChangeListingQuantity(seeds, -40);
            // Thirty-one food at 10 a stack needs 4 stacks, one more than the 3 slots a drop has.
            screen.ChangeListingQuantity(food, 30);               // 31 food: 4 stacks for 3 slots
            Assert.False(screen.CanConfirmOrder());
            Assert.Equal("Too many stacks for one dead drop (4/3)", screen.ItemLimitLabel.text);
            screen.ChangeListingQuantity(food, -31);
            screen.ChangeListingQuantity(seeds, 30);
            Supplier.DeaddropItemLimit = 20;                      // the game's own limit refuses 30
            Assert.False(screen.CanConfirmOrder());
            Supplier.DeaddropItemLimit = 40;
            screen.Close();
            // Closing the screen sets the limit back to 10.
            Assert.Equal(10, Supplier.DeaddropItemLimit);
            var other = new GameObject("Supplier").AddComponent<Supplier>();
            other.ID = "someone";
            other.DeaddropRequested();
            // A supplier that isn't a lab's leaves the limit at 10.
            Assert.Equal(10, Supplier.DeaddropItemLimit);
            other.OrderScreen.Close();
        }

        [Fact]
        public void AnOrderListLongerThanItsViewScrollsWithEveryRowInIt()
        {
            using (Play.AtRank(Il2CppScheduleOne.Levelling.ERank.Hoodlum, 1)) w.Host.Frames(1200);   // Juniper becomes a contact
            var juniper = DP_LsdLab.DordeTia.LabNpcs.SupplierNpc;
            // all is the LSD Lab supplier's item count, few the Vape Lab supplier's.
            int all = juniper.Supplier.Shop.GetItemIds().Length, few = Vl.LabNpcs.SupplierNpc.Supplier.Shop.GetItemIds().Length;
            var skye = Vl.LabNpcs.SupplierNpc.gameObject.GetComponent<Supplier>();
            skye.DeaddropRequested();                              // 9 rows of 50 fit the view of 500
            w.Host.Frames(2);
            var view = skye.OrderScreen.EntryContainer;
            Assert.Equal(few, view.childCount);
            // A list that fits its view gets no scroll view.
            Assert.Null(view.GetComponent<UnityEngine.UI.ScrollRect>());
            skye.OrderScreen.Close();
            var supplier = juniper.gameObject.GetComponent<Supplier>();
            supplier.DeaddropRequested();                          // every lab's gear
            w.Host.Frames(2);
            var rows = supplier.OrderScreen.EntryContainer;
            var scroll = view.GetComponent<UnityEngine.UI.ScrollRect>();
            Assert.Equal("WS_OrderRows", rows.name);
            // The scroll view is added to the container that held the Vape Lab supplier's rows,
            // and the longer list's rows become its content under the name WS_OrderRows.
            Assert.Same(rows, scroll.content);
            Assert.True(scroll.vertical);
            Assert.NotNull(view.GetComponent<UnityEngine.UI.RectMask2D>());   // rows scrolled out of the view are clipped
            // Every item in the LSD Lab supplier's shop has a row, whether scrolled into view or
            // not.
            Assert.Equal(all, rows.childCount);
            supplier.OrderScreen.Close();
        }

        [Fact]
        public void TheDeliveryAppFindsTheLabSuppliersShops()
        {
            var app = PlayerSingleton<Il2CppScheduleOne.UI.Phone.Delivery.DeliveryApp>.Instance;
            // Single throws unless exactly one shop row has that interface name.
            var row = app._shopElements.Single(e => e.Shop.MatchingShopInterfaceName == "s1api_supplier_vl_skye");
            app.SetOpen(true);
            try
            {
                Assert.Equal("Skye Vance", row.Shop.MatchingShop?.ShopName);
                // Clicking the row's button opens the matching shop.
                row.Button.onClick.Invoke();
                Assert.True(row.Shop.IsOpen);
            }
            finally { app.SetOpen(false); }
        }

        [Fact]
        public void TheVansReadyCheckIsTakenAsTrueForFiveSeconds()
        {
            Assert.True(S1API.Internal.Deliveries.SupplierDeliveryVehicleRuntime.PrefabsReadyForLocalProcess);
            w.Host.Save();
            w.Host.LeaveScene();
            try
            {
                // Still true straight after leaving the scene.
                Assert.True(S1API.Internal.Deliveries.SupplierDeliveryVehicleRuntime.PrefabsReadyForLocalProcess);
                w.Host.Frames(3, 1f);
                Assert.True(S1API.Internal.Deliveries.SupplierDeliveryVehicleRuntime.PrefabsReadyForLocalProcess);   // the cached answer extends nothing
                w.Host.Frames(3, 1f);
                // Six seconds after leaving, the cached true has lapsed; the five-second span
                // falls between this check and the one at 3 s.
                Assert.False(S1API.Internal.Deliveries.SupplierDeliveryVehicleRuntime.PrefabsReadyForLocalProcess);
            }
            finally { w.Host.LoadSave(); w.Host.Frames(3); }
        }

        [Fact]
        public void ModdedMixesComeBackAfterAReload()
        {
            var mixer = ScriptableObject.CreateInstance<PropertyItemDefinition>();
            mixer.ID = "testmint";
            // Calls the game's mix-naming logic directly, mixing Classic Reds with the test mixer.
            NetworkSingleton<ProductManager>.Instance.RpcLogic___FinishAndNameMix_4237212381(
                "eldelio.tobaccobarn:products/classic-reds", "testmint", "Minty Reds", "eldelio.tobaccobarn:mix/minty-reds");
            // 28 with 15% added is 32.2, and the stored price is exactly 32.
            Assert.Equal(32f, Registry.GetItem<ProductDefinition>("eldelio.tobaccobarn:mix/minty-reds").Price);   // Classic Reds' $28 and 15%
            w.Host.Save();
            w.Host.LeaveScene();
            w.Host.LoadSave();
            w.Host.Frames(3);
            Assert.Equal("Minty Reds", Registry.GetItem<ProductDefinition>("eldelio.tobaccobarn:mix/minty-reds")?.Name);
            Assert.Equal(32f, Registry.GetItem<ProductDefinition>("eldelio.tobaccobarn:mix/minty-reds").Price);
            // The log confirms the mix came back from the save.
            Assert.True(Play.Logged("Restored 1 mixed product(s) from the save."));
            Assert.False(Play.Logged("asset-free fallback"));
        }
    }
}
