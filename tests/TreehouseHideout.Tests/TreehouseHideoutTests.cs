/*
 * These tests drive the Treehouse Hideout mod inside a host that starts it as MelonLoader would,
 * and every test in the "Treehouse" collection shares one Hideout fixture. Most tests call NewGame
 * to wipe the game save folder and the mod's data, then Load to enter a save and step past the
 * lot's build time. Each test then moves the player, sets money, writes save files or adds scene
 * objects, advances frames, and reads results through TreeLot, PropKit, FortifyApi and the private
 * hint text. A Harmony postfix counts calls to InstancingManager.EnableInstancing so a test can
 * see instancing being started again.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using ElleFen;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.Instancing;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.Property;
using MelonHost;
using ModTests;
using Schedule2.Game;
using UnityEngine;
using Xunit;

namespace TreehouseHideout.Tests
{
    /// <summary>The Treehouse Hideout started once by the host, as MelonLoader starts it.</summary>
    public sealed class Hideout
    {
        /// <summary>
        /// The host's root folder; SaveFolder and ModSaves are both built under it, so NewGame only
        /// deletes inside this folder.
        /// </summary>
        public readonly string Root = Play.Root("treehouse");
        public readonly Host Host;
        /// <summary>A spot as the mod saves it: "x,y,z,yaw".</summary>
        public const string Spot = "12.50,3.25,-30.75,90.0";

        /// <summary>How often the game's instancing was started again, as it is after its position maps change.</summary>
        public static int Restarts;

        /// <summary>
        /// As an xUnit collection fixture, this runs once for all tests in the "Treehouse"
        /// collection, so the host and the Harmony patch are set up a single time.
        /// </summary>
        public Hideout()
        {
            Host = Play.Start(Root, typeof(TreeCore).Assembly);
            // The postfix runs after every EnableInstancing call and adds one to the static
            // Restarts counter.
            new HarmonyLib.Harmony("TreehouseHideout.Tests.Instancing").Patch(
                HarmonyLib.AccessTools.Method(typeof(InstancingManager), nameof(InstancingManager.EnableInstancing)),
                postfix: new HarmonyLib.HarmonyMethod(typeof(Hideout), nameof(Restarted)));
        }

        /// <summary>
        /// Restarts is never reset, so tests compare it before and after a step instead of checking
        /// a fixed count.
        /// </summary>
        static void Restarted() => Restarts++;

        public string SaveFolder => Path.Combine(Root, "UserData", "Saves", "SaveGame_1");
        public string ModSaves => Path.Combine(Root, "UserData", "TreehouseHideout", "Saves");

        /// <summary>Leaves the loaded save and starts a new one: no game save, no data of the mod.</summary>
        public void NewGame()
        {
            // The scene is left before the folders are deleted, so the next LoadSave finds neither
            // a game save nor a mod file and starts fresh.
            Host.LeaveScene();
            if (Directory.Exists(SaveFolder)) Directory.Delete(SaveFolder, true);
            if (Directory.Exists(ModSaves)) Directory.Delete(ModSaves, true);
        }

        /// <summary>Loads the save; a spot given stands for one this world found before. The lot is built 12 s in.</summary>
        public void Load(string spot = Spot)
        {
            // Leaving first lets Load be called twice in a row to reload the same save.
            Host.LeaveScene();
            Host.LoadSave();
            // The spot is written after LoadSave and before time passes, so the lot is built there
            // instead of searching; passing null keeps whatever the save holds, or none on a new
            // game.
            if (spot != null) FortifyApi.SetData("TreehouseHideoutSpot", spot);
            // One frame with a 13 s step takes the game past the 12 s point at which the lot is
            // built.
            Host.Frames(1, 13f);
        }

        /// <summary>
        /// Converts lot-local coordinates to world space through TreeLot.Root, so it works only
        /// while the lot is built.
        /// </summary>
        public static Vector3 At(float x, float y, float z) => TreeLot.Root.transform.TransformPoint(new Vector3(x, y, z));
        /// <summary>
        /// Reads the private static _hint field by reflection, which is the prompt text the player
        /// would see.
        /// </summary>
        public static string Hint => (string)typeof(TreeLot).GetField("_hint", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

        /// <summary>Whether the spot this save keeps is at x, y, z facing yaw, to a hundredth.</summary>
        public static bool SpotIs(float x, float y, float z, float yaw)
        {
            // Invariant culture parsing matches the saved "12.50,3.25,-30.75,90.0" form, giving p
            // = [12.5, 3.25, -30.75, 90]; fewer than four fields makes p[3] throw.
            var p = Array.ConvertAll(FortifyApi.GetData("TreehouseHideoutSpot").Split(','), v => float.Parse(v, System.Globalization.CultureInfo.InvariantCulture));
            // DeltaAngle makes yaw 359.95 and 0 count as equal; position must be within 0.01 and
            // yaw within 0.1 degrees.
            return Vector3.Distance(new Vector3(x, y, z), new Vector3(p[0], p[1], p[2])) < 0.01f && Mathf.Abs(Mathf.DeltaAngle(yaw, p[3])) < 0.1f;
        }

        public static void Money(float bank, float cash)
        {
            // Balances are set by adding the difference: with 5,000 in the bank and a target of
            // 20,000, a 15,000 transaction is made; a lower target gives a negative amount.
            S1API.Money.Money.CreateOnlineTransaction("test", bank - S1API.Money.Money.GetOnlineBalance(), 1f, "");
            S1API.Money.Money.ChangeCashBalance(cash - S1API.Money.Money.GetCashBalance());
        }

        /// <summary>
        /// Single throws unless exactly one mod file exists, so callers rely on NewGame having
        /// cleared older ones.
        /// </summary>
        public string ModFile() => Directory.GetFiles(ModSaves, "*.json").Single();
    }

    /// <summary>
    /// Binds the Hideout fixture to the collection, so both test classes share one host and do not
    /// run in parallel with each other.
    /// </summary>
    [CollectionDefinition("Treehouse")]
    public sealed class TreehouseCollection : ICollectionFixture<Hideout> { }

    [Collection("Treehouse")]
    public sealed class TreehouseHideoutTests
    {
        readonly Hideout g;
        public TreehouseHideoutTests(Hideout hideout) { g = hideout; }

        [Fact]
        public void ANewSaveFindsOpenGroundBehindTheRvAndBuildsTheLotWithItsSignTreesClearedAndProperty()
        {
            g.NewGame();
            g.Load(spot: null);
            Assert.True(TreeLot.Built);
            // With no saved spot, the search on a new game settles at (0, 0, -16) facing 180.
            Assert.True(Hideout.SpotIs(0f, 0f, -16f, 180f));
            // The lot's root sits 0.06 below the height of the saved spot.
            Assert.True(Vector3.Distance(new Vector3(0f, -0.06f, -16f), TreeLot.Root.transform.position) < 0.001f);
            Assert.True(TreeLot.Root.transform.Find("ForSale").gameObject.activeSelf);
            Assert.Contains(GameObject.Find("WS_TreeClearings").transform.Cast<Transform>(), c => c.name.EndsWith("|th_hideout"));
            var home = PropKit.Find("th_hideout").Prop;
            Assert.Equal("Treehouse Hideout", home.PropertyName);
            Assert.True(home.transform.IsChildOf(TreeLot.Root.transform));
        }

        [Fact]
        public void BuyingAtTheSignTakesTheBankFirstThenCashAndIsSaved()
        {
            g.NewGame();
            g.Load();
            // 20,000 bank plus 15,000 cash covers the 30,000 price; the bank is emptied first and
            // the remaining 10,000 comes from cash, leaving 5,000.
            Hideout.Money(20000f, 15000f);
            Play.Me.position = TreeLot.Root.transform.Find("ForSale").position;
            // One frame lets the mod notice the player at the sign and set its hint.
            g.Host.Frames(1);
            Assert.Equal("[E] Buy the Treehouse Hideout ($30,000)", Hideout.Hint);
            g.Host.Tap(FortifyApi.UseKey);
            Assert.True(TreeLot.Owned);
            Assert.Equal((0f, 5000f), (S1API.Money.Money.GetOnlineBalance(), S1API.Money.Money.GetCashBalance()));
            Assert.False(TreeLot.Root.transform.Find("ForSale").gameObject.activeSelf);
            g.Host.Save();
            // Only the start of the saved value is checked, so text after the "1" is allowed.
            Assert.Contains("\"TreehouseHideoutOwned\": \"1", File.ReadAllText(g.ModFile()));
        }

        [Fact]
        public void TheOwnerClimbsTheLadderUpAndDown()
        {
            g.NewGame();
            g.Load();
            // Ownership is set directly, skipping the purchase.
            TreeLot.Owned = true;
            Play.Me.position = Hideout.At(0f, 0f, -1.5f);
            g.Host.Frames(1);
            Assert.Equal("[E] Climb the ladder up to the treehouse", Hideout.Hint);
            g.Host.Tap(FortifyApi.UseKey);
            // 150 frames give the climb time to finish, ending at local (0, 15.1, -1.6) at the top
            // and (0, 0.08, -1.5) at the bottom.
            g.Host.Frames(150);
            Assert.True(Vector3.Distance(Hideout.At(0f, 15.1f, -1.6f), Play.Me.position) < 0.001f);
            Assert.Equal("[E] Climb down the ladder", Hideout.Hint);
            g.Host.Tap(FortifyApi.UseKey);
            g.Host.Frames(150);
            Assert.True(Vector3.Distance(Hideout.At(0f, 0.08f, -1.5f), Play.Me.position) < 0.001f);
        }

        [Fact]
        public void TheCabinKeepsRainOutAndTheHostIsToldOnceAboutTheSale()
        {
            g.NewGame();
            g.Load();
            var drops = Play.Rain();
            Play.Me.position = Hideout.At(0f, 15.5f, 1f);
            // Standing inside the cabin at local height 15.5 turns the rain drops off; 20 m away
            // they come back on.
            g.Host.Frames(1, 0.3f);
            Assert.False(drops.enabled);
            Play.Me.position = Hideout.At(0f, 0f, 20f);
            g.Host.Frames(1, 0.3f);
            Assert.True(drops.enabled);
            g.Host.Save();
            // For an unbought lot after this visit, the saved value is exactly "0t".
            Assert.Contains("\"TreehouseHideoutOwned\": \"0t\"", File.ReadAllText(g.ModFile()));
        }

        [Fact]
        public void OwnershipAndSpotComeBackWithTheSaveAndLeavingClearsTheLot()
        {
            g.NewGame();
            g.Load();
            Hideout.Money(30000f, 0f);
            // Money equals the 30,000 price exactly, so the purchase succeeds with nothing left
            // over.
            Assert.Equal("Bought.", TreeLot.Buy());
            g.Host.Save();
            g.Host.LeaveScene();
            // Leaving the scene drops the lot's root and every PropKit spec.
            Assert.Null(TreeLot.Root);
            Assert.Empty(PropKit.Specs);
            g.Load(spot: null);
            Assert.True(TreeLot.Owned);
            // The lot comes back at the spot Load saved, (12.5, 3.25, -30.75), again 0.06 lower at
            // 3.19.
            Assert.True(Vector3.Distance(new Vector3(12.5f, 3.19f, -30.75f), TreeLot.Root.transform.position) < 0.001f);
            Assert.False(TreeLot.Root.transform.Find("ForSale").gameObject.activeSelf);
        }

        [Fact]
        public void StaysOffWhenScheduleTwoIsLoaded()
        {
            // A collectible dynamic assembly carrying the other mod's name is enough for a second
            // Start to see that mod as loaded.
            var other = AssemblyBuilder.DefineDynamicAssembly(new AssemblyName("EldeLio.Schedule2"), AssemblyBuilderAccess.RunAndCollect);
            Play.Start(g.Root, typeof(TreeCore).Assembly);
            bool off = TreeCore.Off;
            // Off is read and then cleared at once so the other tests sharing this fixture still
            // run with the mod on.
            TreeCore.Off = false;
            // Keeps the dynamic assembly alive until after Start has looked for it.
            GC.KeepAlive(other);
            Assert.True(off);
        }

        [Fact]
        public void APropertySavedForTheLotWaitsForItsHomeThenLoadsOwnedAndAnswersByCode()
        {
            g.NewGame();
            Directory.CreateDirectory(Path.Combine(g.SaveFolder, "Properties"));
            // A property file for the lot's code exists before the lot does, so PropKit holds it
            // as pending and PropertyManager has no such property yet.
            File.WriteAllText(Path.Combine(g.SaveFolder, "Properties", "Treehouse Hideout.json"), "{\"PropertyCode\": \"th_hideout\", \"IsOwned\": true}");
            g.Host.LoadSave();
            var pm = Singleton<PropertyManager>.Instance;
            Assert.NotNull(PropKit.Find("th_hideout").Pending);
            Assert.Null(pm.GetProperty("th_hideout"));
            FortifyApi.SetData("TreehouseHideoutSpot", Hideout.Spot);
            g.Host.Frames(1, 13f);
            var home = PropKit.Find("th_hideout").Prop;
            // The mod's own ownership flag and the property's IsOwned are kept apart: the property
            // loads owned while the lot stays unbought.
            Assert.False(TreeLot.Owned);
            Assert.True(home.IsOwned);
            Assert.Same(home, pm.GetProperty("th_hideout"));
        }

        [Fact]
        public void SavingBeforeTheHomeIsBuiltKeepsTheLotsFile()
        {
            g.NewGame();
            var file = Path.Combine(g.SaveFolder, "Properties", "Treehouse Hideout.json");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, "{\"PropertyCode\": \"th_hideout\", \"IsOwned\": true}");
            g.Host.LoadSave();
            g.Host.Save();
            // Saving before the home exists must leave the lot's property file exactly as written,
            // while other properties such as the RV are still saved.
            Assert.Equal("{\"PropertyCode\": \"th_hideout\", \"IsOwned\": true}", File.ReadAllText(file));
            Assert.True(File.Exists(Path.Combine(g.SaveFolder, "Properties", "RV.json")));
        }

        [Fact]
        public void TheLotsWorkersWaitForTheHome()
        {
            g.NewGame();
            Directory.CreateDirectory(Path.Combine(g.SaveFolder, "Employees"));
            File.WriteAllText(Path.Combine(g.SaveFolder, "Employees", "Bea.json"), "{\"DataType\": \"BotanistData\", \"AssignedProperty\": \"th_hideout\"}");
            g.Host.LoadSave();
            // An employee assigned to the lot is not spawned at load; exactly one appears once the
            // home is built.
            Assert.Empty(UnityEngine.Object.FindObjectsOfType<Employee>());
            FortifyApi.SetData("TreehouseHideoutSpot", Hideout.Spot);
            g.Host.Frames(1, 13f);
            Assert.Single(PropKit.Find("th_hideout").Prop.Employees);
        }

        [Fact]
        public void TheLotsClearingSinksTheInstancedTreesOnItAndHidesTheirTrunks()
        {
            g.NewGame();
            g.Host.LeaveScene();
            g.Host.LoadSave();
            var spot = new Vector3(12.5f, 3.25f, -30.75f);
            // Each pixel holds one tree's position in r, g, b: tree 0 is 3 m east of the spot and
            // tree 1 is 40 m east.
            var forest = new Texture2D(2, 1, TextureFormat.RGBAFloat, false);
            forest.SetPixels(new[] { new Color(spot.x + 3f, spot.y, spot.z, 1f), new Color(spot.x + 40f, spot.y, spot.z, 1f) });
            var trees = new InstanceObjectData { Id = "PineTrees", InstanceCount = 2, PositionData = forest };
            new GameObject("Instancing").AddComponent<InstancingManager>().BackedInstanceObjects.Add(trees);
            var trunk = new GameObject("Tree_Pine").AddComponent<FoliageRustleSound>();
            trunk.transform.position = spot + Vector3.forward * 2f;
            // Of two clearings, the one over a tree goes: the tree comes back, and instancing starts
            // again to show it although the other clearing sinks none.
            FortifyApi.AddTreeClearing("th_far", spot + Vector3.right * 40f, 1f);
            FortifyApi.AddTreeClearing("th_bare", spot + Vector3.back * 100f, 1f);
            g.Host.Frames(2, 0.5f);
            // The clearing over tree 1 sinks it by setting its height to -5000.
            Assert.Equal(-5000f, forest.GetPixels()[1].g);
            int restarts = Hideout.Restarts;
            FortifyApi.RemoveTreeClearing("th_far");
            g.Host.Frames(2, 0.5f);
            // Removing that clearing puts tree 1 back at the spot's height and starts instancing
            // again exactly once.
            Assert.Equal((spot.y, restarts + 1), (forest.GetPixels()[1].g, Hideout.Restarts));
            FortifyApi.SetData("TreehouseHideoutSpot", Hideout.Spot);
            g.Host.Frames(1, 13f);
            g.Host.Frames(2, 0.5f);
            var px = forest.GetPixels();
            // Once the lot is built at the spot, its clearing reaches tree 0, 3 m away, but not
            // tree 1, 40 m away.
            Assert.Equal((-5000f, spot.y), (px[0].g, px[1].g));
            // A trunk 2 m in front of the spot is hidden along with the sunk instance.
            Assert.False(trunk.gameObject.activeSelf);
            g.Host.LeaveScene();
            g.Host.Frames(1, 0.5f);
            // Leaving the scene puts tree 0 back at its original height.
            Assert.Equal(spot.y, forest.GetPixels()[0].g);
        }

        [Fact]
        public void APinnedNpcStaysWhereItIs()
        {
            g.NewGame();
            g.Load();
            var npc = new GameObject("Guard").AddComponent<NPC>();
            npc.Movement = npc.gameObject.AddComponent<NPCMovement>();
            FortifyApi.Pin(npc.gameObject, true);
            npc.Movement.Warp(new Vector3(5f, 0f, 5f));
            // While pinned, Warp leaves the NPC at the origin; after unpinning, the same Warp
            // moves it.
            Assert.Equal(Vector3.zero, npc.transform.position);
            FortifyApi.Pin(npc.gameObject, false);
            npc.Movement.Warp(new Vector3(5f, 0f, 5f));
            Assert.Equal(new Vector3(5f, 0f, 5f), npc.transform.position);
        }

        [Fact]
        public void OutsideALobbyTheHostReadsItsOwnSharedStateAndTakesItsOwnRequests()
        {
            g.NewGame();
            g.Load();
            FortifyApi.ShareState("th door", "open");
            FortifyApi.SendRequest("th buy", "1");
            FortifyApi.SendRequest("th buy", "2");
            Assert.Equal("open", FortifyApi.SharedState("th door"));
            // Outside a lobby, requests come back to the host in the order sent, and TakeRequests
            // drains them, so a second call returns none.
            Assert.Equal(new[] { "1", "2" }, FortifyApi.TakeRequests("th buy"));
            Assert.Empty(FortifyApi.TakeRequests("th buy"));
            g.Host.LeaveScene();
            // Leaving the scene clears shared state, so the key then reads as null.
            Assert.Null(FortifyApi.SharedState("th door"));
        }
    }
}
