/*
 * Runs the Home Brew mod against a hosted game and checks its stations, products, supplier and
 * saves. One World is built for the "HomeBrew" collection and handed to every test, so stations,
 * inventory, ranks and owned properties carry over from test to test. Because of that, tests fetch
 * stations through World.Station, which empties them, and clear the hotbar with World.Empty before
 * handing items over. Game time moves only when frames run, so each wait is a frame or minute
 * count, usually a station's own brew time plus a small margin.
 */
using System;
using System.Linq;
using DordeTia;
using HomeBrewMod;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Levelling;
using Il2CppScheduleOne.Product;
using MelonHost;
using ModTests;
using UnityEngine;
using Xunit;

namespace HomeBrew.Tests
{
    /// <summary>Home Brew started once by the host, as MelonLoader starts it, and its seven
    /// stations put down in front of the player.</summary>
    public sealed class World
    {
        public readonly Host Host;

        /// <summary>
        /// The order matters: the mod is started before the save loads, frames run after the load,
        /// the stations are placed, and more frames run so the placed stations exist before any
        /// test looks them up.
        /// </summary>
        public World()
        {
            Host = Play.Start(Play.Root("homebrew"), typeof(BrewCore).Assembly);
            Host.LoadSave();
            Host.Frames(5);
            LabHost.DevPlace();
            Host.Frames(5);
        }

        /// <summary>A placed station, emptied.</summary>
        internal LabStations.Station Station(string id)
        {
            // First throws if no station with this id has a placed object, and the P?.Go check
            // skips entries that have none. The queue, tray and start time are reset because the
            // same stations serve every test, so a batch left by one test would change the counts
            // another asserts.
            var st = LabStations.All.First(s => s.Spec.Id == id && s.P?.Go != null);
            st.Queue.Clear(); st.Tray.Clear(); st.Start = -1d;
            return st;
        }

        /// <summary>Game minutes pass, a minute a frame.</summary>
        public void Minutes(int n) => Host.Frames(n, 1f);

        /// <summary>
        /// The inventory's count is cast to int so it compares with the int literals in the
        /// assertions; items handed over with LabInv.Give show up here, as the Kilju test checks.
        /// </summary>
        public static int Have(string id) => (int)LabInv.Inv.GetAmountOfItem(id);

        public static void Empty()
        {
            // Only the hotbar slots are cleared, so items left by earlier tests cannot meet a
            // recipe's inputs.
            foreach (var s in LabInv.Inv.hotbarSlots) s.SetStoredItem(null);
        }

        /// <summary>
        /// Slots holding anything other than a product cast to null and are skipped; when no slot
        /// holds a product with this ID the result is null.
        /// </summary>
        public static ProductItemInstance Held(string productId) => LabInv.Inv.hotbarSlots
            .Select(s => s.ItemInstance as ProductItemInstance).FirstOrDefault(p => p != null && p.ID == productId);

        /// <summary>
        /// Product ids carry the mod's namespace prefix, so Product("kilju") gives
        /// "eldelio.homebrew:products/kilju", the id the Kilju test finds in the inventory after
        /// Take.
        /// </summary>
        public static string Product(string key) => "eldelio.homebrew:products/" + key;

        /// <summary>Loads batches of a recipe from items handed to the player.</summary>
        internal static int Brew(LabStations.Station st, string recipe, int batches)
        {
            // An unknown recipe name gives -1, and indexing Recipes with it throws
            // IndexOutOfRangeException, so a misspelt recipe fails the test at once.
            int i = Array.FindIndex(st.Spec.Recipes, r => r.Name == recipe);
            // Each input is handed over scaled by the batch count, so an input of Qty 2 for 3
            // batches gives 6: plain items by their item id, product inputs by their namespaced
            // product id.
            foreach (var input in st.Spec.Recipes[i].Inputs)
                if (input.Item != null) LabInv.Give(input.Item, -1, input.Qty * batches);
                else LabInv.Give(Product(input.Product), 2, input.Qty * batches);
            // Returns what Load reports, which the tests compare with the number of batches asked
            // for.
            return LabStations.Load(st, i, batches);
        }
    }

    /// <summary>
    /// xUnit creates one World for everything in this collection and passes it to each test class's
    /// constructor; tests in one collection run one at a time, which matters here because they
    /// share stations and inventory.
    /// </summary>
    [CollectionDefinition("HomeBrew")]
    public sealed class HomeBrewCollection : ICollectionFixture<World> { }

    [Collection("HomeBrew")]
    public sealed class HomeBrewTests
    {
        readonly World w;
        public HomeBrewTests(World world) { w = world; }

        [Fact]
        public void EarlsShopSellsTheStationsAndSupplies()
        {
            // The supplier NPC's shop is checked by item id for a station, a supply and the
            // reflux, which StationsUnlockAtTheirRanks shows needs Bagman I.
            var shop = LabNpcs.SupplierNpc.Supplier.Shop;
            Assert.True(shop.HasItem("br_jugrack"));
            Assert.True(shop.HasItem("br_sugar"));
            Assert.True(shop.HasItem("br_reflux"));
        }

        [Fact]
        public void AFermenterBrewsKiljuFromTheInventoryIntoTheTray()
        {
            World.Empty();
            var jug = w.Station("br_jugrack");
            // Give returns how many it handed over; 2 sugar and 1 yeast make exactly one Kilju
            // batch, so CanMake reports 1 and loading it uses up both sugar.
            Assert.Equal(2, LabInv.Give("br_sugar", -1, 2));
            Assert.Equal(1, LabInv.Give("br_yeast", -1, 1));
            Assert.Equal(2, World.Have("br_sugar"));
            int kilju = Array.FindIndex(jug.Spec.Recipes, r => r.Name == "Kilju");
            Assert.Equal(1, LabStations.CanMake(jug.Spec.Recipes[kilju]));
            Assert.Equal(1, LabStations.Load(jug, kilju, 1));
            Assert.Equal(0, World.Have("br_sugar"));
            Assert.True(jug.Working);
            // StMinutes gives the station's time for its current recipe, and the two extra minutes
            // let the batch finish and reach the tray.
            w.Minutes((int)LabStations.StMinutes(jug, jug.Current) + 2);
            Assert.Single(jug.Tray);
            // Take empties the tray into the inventory; one Kilju batch comes out as 4 of the
            // product.
            Assert.Equal(4, LabStations.Take(jug));
            Assert.Equal(4, World.Have(World.Product("kilju")));
        }

        [Fact]
        public void HandsOnStepsOnTheScreenSetTheBatchQuality()
        {
            World.Empty();
            var jug = w.Station("br_jugrack");
            LabInv.Give("br_juice", -1, 2);
            LabInv.Give("br_yeast", -1, 1);
            // DevDemo opens the jug fermenter's screen on Hard Cider's recipe index, and
            // DevComplete then finishes the hands-on steps with a score of 0.95.
            LabScreen.DevDemo("Jug Fermenter", Array.FindIndex(jug.Spec.Recipes, r => r.Name == "Hard Cider"), 0, 0f);
            Assert.True(LabScreen.Open);
            LabScreen.DevComplete(0.95f);
            Assert.Equal(new[] { 2 }, jug.Queue);          // quality 1, one up for clean work
            LabScreen.Close();
        }
    
        [Fact]
        public void TheStationScreensButtonsAreClickedWhereTheyAreDrawn()
        {
            World.Empty();
            var jug = w.Station("br_jugrack");
            LabInv.Give("br_honey", -1, 1);
            LabInv.Give("br_yeast", -1, 1);
            // The player looks at the station, and two frames pass before E opens its screen.
            Play.Look(jug.P.Go.transform.position);
            w.Host.Frames(2);
            w.Host.Tap(KeyCode.E);
            Assert.True(LabScreen.Open);
            // The panel is drawn 1.1 times its 1240x900 layout, from (278, 45) on the 1920x1080 screen:
            // the fourth recipe's row (Mead) and, for a recipe of two inputs, "Load 1 batch".
            w.Host.Point(new Vector2(490f, 1080f - 470f));
            // Unity counts screen y up from the bottom, so a point 470 px from the top is 1080 −
            // 470. In the layout this first click is (490 − 278) / 1.1 ≈ 193 across and (470 − 45)
            // / 1.1 ≈ 386 down.
            w.Host.Tap(KeyCode.Mouse0);
            // The second click is at (838 − 278) / 1.1 ≈ 509 across and (504 − 45) / 1.1 ≈ 417
            // down in the layout, and after it the hands-on steps must be active.
            w.Host.Point(new Vector2(838f, 1080f - 504f));
            w.Host.Tap(KeyCode.Mouse0);
            Assert.True(LabScreen.StepsActive);
            LabScreen.DevComplete(0.95f);
            // Recipe index 3 is the fourth row clicked, and the completed steps queue a single
            // batch.
            Assert.Equal(3, jug.Recipe);
            Assert.Single(jug.Queue);
            LabScreen.Close();
        }

        [Fact]
        public void AFinishedBatchChimesAndTextsThePhone()
        {
            World.Empty();
            var bucket = w.Station("br_bucket");
            // World.Brew hands over the Sugar Wash inputs and loads one batch. Once the brew time
            // plus margin has passed, the note with its count of 2 must be in Play.Notes.
            Assert.Equal(1, World.Brew(bucket, "Sugar Wash", 1));
            w.Minutes((int)LabStations.StMinutes(bucket, bucket.Current) + 2);
            Assert.Contains("Home Brew: The Fermenting Bucket is done: 2 ready to take.", Play.Notes);
        }

        [Fact]
        public void BrewsAreGameProductsInTheirPackagingAndCustomersOrderThem()
        {
            var kilju = Registry.GetItem<ProductDefinition>(World.Product("kilju"));
            Assert.Equal("Kilju", kilju.Name);
            // Brews are registered as game products of the Marijuana drug type, and the case
            // packaging holds 5.
            Assert.Equal(EDrugType.Marijuana, kilju.DrugType);
            Assert.Equal(5, Registry.GetItem<Il2CppScheduleOne.Product.Packaging.PackagingDefinition>("br_case").Quantity);
            World.Empty();
            var jug = w.Station("br_jugrack");
            World.Brew(jug, "Kilju", 1);
            w.Minutes((int)LabStations.StMinutes(jug, jug.Current) + 2);
            LabStations.Take(jug);
            Assert.Contains(kilju, ProductManager.DiscoveredProducts);   // made, so the game knows it
            // The product is listed before the customer is made, so the contract the customer
            // draws up can name it.
            NetworkSingleton<ProductManager>.Instance.SetProductListed(kilju.ID, true);
            var customer = new GameObject("Customer").AddComponent<Il2CppScheduleOne.Economy.Customer>();
            // TryGenerateContract runs on a bare customer component, and Kilju must be among the
            // contract's product entries.
            var contract = customer.TryGenerateContract(null);
            Assert.Contains(contract.Products.entries, e => e.ProductID == kilju.ID);
        }

        [Fact]
        public void TheFirstSessionsBrewsAlreadyGoInTheSixPackCarrier()
        {
            // The game has its jar from its boot, so the carrier is made in the menu, before the
            // first save load builds the products with their packagings.
            Assert.NotNull(LabPack.Def);
            // Every product the mod defines is looked up through the game's registry and must
            // accept the carrier.
            foreach (var brew in LabHost.Def.Products)
                Assert.Contains(LabPack.Def, Registry.GetItem<ProductDefinition>(brew.Id).ValidPackaging);
        }

        [Fact]
        public void EarlUnlocksTextsHisIntroAndStashAndDelivers()
        {
            // 1200 frames pass before the supplier is checked: unlocked, texts sent, and
            // deliveries enabled on his Supplier component.
            w.Host.Frames(1200);
            var earl = LabNpcs.SupplierNpc;
            Assert.True(earl.Relationship.IsUnlocked);
            Assert.StartsWith("Earl Haskins. My granddaddy ran shine", earl.Texts[0]);
            Assert.Contains("Settle up at my stash behind the fire station when you've got the cash. It's on your map.", earl.Texts);
            Assert.True(earl.gameObject.GetComponent<Il2CppScheduleOne.Economy.Supplier>().DeliveriesEnabled);
        }

        [Fact]
        public void EarlTakesOrdersUpToHisOwnLimitOfWhatYourRankReaches()
        {
            w.Host.Frames(2);
            var gear = Play.Shop(LabNpcs.SupplierNpc.Supplier.Shop.Name).Listings;
            var earl = LabNpcs.SupplierNpc.gameObject.GetComponent<Il2CppScheduleOne.Economy.Supplier>();
            // Requesting a dead drop sets up the order screen used below, and the finally closes
            // it so no open screen carries into later tests.
            earl.DeaddropRequested();
            var screen = earl.OrderScreen;
            var reflux = gear.Single(l => l.Item.ID == "br_reflux");
            try
            {
                screen.ChangeListingQuantity(reflux, 1);
                screen.ChangeListingQuantity(gear.Single(l => l.Item.ID == "br_potstill"), 1);
                // Each AtRank scope sets the player's rank only until it is disposed, so every
                // CanConfirmOrder check sees exactly one rank.
                using (Play.AtRank(ERank.Bagman, 1)) Assert.True(screen.CanConfirmOrder());   // $13,000 of his $25,000
                using (Play.AtRank(ERank.Hustler, 5)) Assert.False(screen.CanConfirmOrder()); // the column still needs Bagman I
                // Raising the reflux listing pushes the order past the supplier's limit, so even a
                // rank that reaches both items cannot confirm it.
                screen.ChangeListingQuantity(reflux, 2);
                using (Play.AtRank(ERank.Bagman, 1)) Assert.False(screen.CanConfirmOrder());  // $30,000
            }
            finally { screen.Close(); }
        }

        [Fact]
        public void StationsUnlockAtTheirRanks()
        {
            w.Host.Frames(2);
            var bucket = Registry.GetItem<StorableItemDefinition>("br_bucket");
            Assert.True(bucket.RequiresLevelToPurchase);
            Assert.Equal(new FullRank(ERank.Hoodlum, 1), bucket.RequiredRank);
            Assert.Equal(new FullRank(ERank.Bagman, 1), Registry.GetItem<StorableItemDefinition>("br_reflux").RequiredRank);
            Assert.False(Registry.GetItem<StorableItemDefinition>("br_jugrack").RequiresLevelToPurchase);
        }

        [Fact]
        public void AFermentKeptWarmAndDarkComesOutAStepBetter()
        {
            World.Empty();
            var jug = w.Station("br_jugrack");
            // A heater at 24 is set at the station to warm its air. The finally destroys it and
            // runs four more minutes, so the next search for air conditioners sees it gone before
            // the last check.
            var ac = Play.Heater(jug.P.Go.transform.position, 24f);
            try
            {
                w.Minutes(4);                                   // the air conditioners are looked for every 3 s
                World.Brew(jug, "Kilju", 1);
                w.Minutes((int)LabStations.StMinutes(jug, jug.Current) + 2);
                Assert.Equal(2, jug.Tray[0].Q);                 // Kilju is made at 1
                // The lamp, a metre above the station, is destroyed right after its check so it
                // cannot affect later adjustments.
                var lamp = new GameObject("Lamp").AddComponent<Light>();
                lamp.transform.position = jug.P.Go.transform.position + Vector3.up;
                Assert.Equal(1, BrewEnv.Adjust(jug, 1));       // a lit lamp: not dark
                UnityEngine.Object.DestroyImmediate(lamp.gameObject);
            }
            finally { UnityEngine.Object.DestroyImmediate(ac.gameObject); w.Minutes(4); }
            Assert.Equal(1, BrewEnv.Adjust(jug, 1));           // 20 C: too cool
        }

        [Fact]
        public void BrewsMixAsWeedAndTheGuardKeepsMixesInTheFamily()
        {
            var profile = S1API.Products.ProductMixingProfiles.Get(LabProducts.Kind);
            // Brews use the game's Marijuana mixing map, which matches their drug type.
            Assert.Equal(S1API.Products.ProductMixingMap.Marijuana, profile.Map);
            // A mixer whose effect turns Kilju's effects into OG Kush's: the game would answer OG
            // Kush, and the guard says it is a new mix instead.
            var kilju = Registry.GetItem<ProductDefinition>(World.Product("kilju"));
            // The mixer carries one new effect, and OG Kush's properties are overwritten with
            // Kilju's plus that effect, so the two mixes below would give the same set of
            // properties.
            var mixer = ScriptableObject.CreateInstance<PropertyItemDefinition>();
            mixer.ID = "testmixer";
            mixer.Properties.Add(ScriptableObject.CreateInstance<Il2CppScheduleOne.Effects.Effect>());
            var kush = Registry.GetItem<ProductDefinition>("ogkush");
            kush.Properties.Clear();
            foreach (var e in kilju.Properties) kush.Properties.Add(e);
            kush.Properties.Add(mixer.Properties[0]);
            var op = new Il2CppScheduleOne.ObjectScripts.MixOperation(kilju.ID, EQuality.Standard, "testmixer", 1);
            // The Kilju mix reports false and a null product, even though OG Kush now matches it.
            Assert.False(op.IsOutputKnown(out var known));
            Assert.Null(known);
            var weed = new Il2CppScheduleOne.ObjectScripts.MixOperation("ogkush", EQuality.Standard, "testmixer", 1);
            Assert.True(weed.IsOutputKnown(out var same));     // a game product's own family answers
            Assert.Same(kush, same);
            // A Kilju mix looks like Kilju.
            MixLooks.Bind("eldelio.homebrew:mix/products/kilju/7f3a");
            Assert.Same(S1API.Products.ProductPresentationProfileRegistry.Profiles[kilju.ID],
                S1API.Products.ProductPresentationProfileRegistry.Profiles["eldelio.homebrew:mix/products/kilju/7f3a"]);
        }

        [Fact]
        public void StationsComeBackWithTheSave()
        {
            World.Empty();
            var barrel = w.Station("br_barrel");
            Assert.Equal(1, World.Brew(barrel, "Barrel-Aged Whiskey", 1));
            // Its worker, hired at the RV where it stands, comes back too.
            var rv = Il2CppScheduleOne.Property.Property.OwnedProperties[0];
            barrel.P.Go.transform.position = rv.transform.position;
            var pat = new GameObject("Pat").AddComponent<Il2CppScheduleOne.Employees.Employee>();
            pat.FirstName = "Pat"; pat.LastName = "Reyes"; pat.EmployeeType = Il2CppScheduleOne.Employees.EEmployeeType.Chemist;
            rv.Employees.Add(pat);
            LabWorkers.NextWorker(barrel, barrel.Recipe);
            w.Host.Save();
            // Leaving the scene must remove every placed station; otherwise the Single below could
            // find the old barrel instead of the restored one.
            w.Host.LeaveScene();
            Assert.Empty(LabStations.All.Where(s => s.P?.Go != null));
            w.Host.LoadSave();
            w.Host.Frames(3);
            var back = LabStations.All.Single(s => s.Spec.Id == "br_barrel" && s.P?.Go != null);
            // The restored barrel keeps its one queued batch, its recipe index and a worker label
            // built from the employee's name and type.
            Assert.Equal(1, back.Queue.Count);
            Assert.Equal(Array.FindIndex(back.Spec.Recipes, r => r.Name == "Barrel-Aged Whiskey"), back.Recipe);
            Assert.Equal("Worker: Pat Reyes (Chemist)", LabWorkers.WorkerLabel(back));
            // The job and the property's employees are cleared because the fixture outlives this
            // test.
            back.Job = null; Il2CppScheduleOne.Property.Property.OwnedProperties[0].Employees.Clear();
        }
    
        [Fact]
        public void OscarStocksTheGearOnceYouReachTheRank()
        {
            var oscar = Play.Shop("Oscar's");
            using (Play.AtRank(ERank.Hoodlum, 5))
            {
                // Inside the rank scope, 240 frames pass so the shop can stock the rank-gated gear
                // before its listings are read.
                w.Host.Frames(240);
                Assert.Contains(oscar.Listings, l => l.Item.ID == "br_jugrack");
                Assert.Contains(oscar.Listings, l => l.Item.ID == "br_sugar");
            }
            // This check runs after the rank scope has ended: the Delivery app row for the same
            // shop, found by its matching shop, must list the jug rack too.
            var row = PlayerSingleton<Il2CppScheduleOne.UI.Phone.Delivery.DeliveryApp>.Instance._shopElements.Single(e => e.Shop.MatchingShop == oscar).Shop;
            Assert.Contains(row.listingEntries, e => e.MatchingListing.Item.ID == "br_jugrack");   // and in the Delivery app
        }

        [Fact]
        public void AWorkerKeepsTheStationLoadedFromTheShelfAndUnloadsIt()
        {
            var bucket = w.Station("br_bucket");
            // Crew sets up a worker with a shelf holding 6 sugar and 2 turbo and is disposed when
            // the test ends. The bucket is then moved to the crew's property.
            using var crew = new Play.Crew("packer", "Pat", ("br_sugar", 6), ("br_turbo", 2));
            bucket.P.Go.transform.position = crew.Rv.transform.position;
            try
            {
                int wash = Array.FindIndex(bucket.Spec.Recipes, r => r.Name == "Sugar Wash");
                Assert.StartsWith("Pat (Botanist) runs the Fermenting Bucket", LabWorkers.NextWorker(bucket, wash));
                // Restock is turned off so the worker loads only what the shelf already holds.
                bucket.Job.Restock = false;
                w.Host.Frames(200);
                Assert.Equal(2, bucket.Queue.Count);                 // two batches' worth on the shelf
                // Two brew times plus 10 minutes cover both batches run one after the other. The
                // worker then empties the tray, and 2 batches of 2 wash each leave 4 on the shelf.
                w.Minutes((int)LabStations.StMinutes(bucket, bucket.Current) * 2 + 10);
                Assert.Empty(bucket.Tray);
                Assert.Equal(4, Count(crew.Shelf, "br_wash"));
            }
            finally { bucket.Job = null; }
        }

        /// <summary>
        /// Adds up the quantity of every shelf slot holding the id; empty slots have a null
        /// ItemInstance and are skipped by the ?. check.
        /// </summary>
        static int Count(Il2CppScheduleOne.Storage.StorageEntity s, string id) =>
            s.ItemSlots.Where(x => x.ItemInstance?.ID == id).Sum(x => x.Quantity);
    }
}
