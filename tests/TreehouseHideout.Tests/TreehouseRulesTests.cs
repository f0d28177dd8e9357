/*
 * These rule tests share the same Hideout fixture and check how the found spot is written and read
 * in another culture, how the search reacts to roads and occupied ground, and how buying splits
 * the price between bank and cash. They also check how the mod names its per-save file, compared
 * against a local FNV-1a helper and the private FileFor reached by reflection. Further tests cover
 * when older mod data in a slot is set aside, exact property-code file lookup, and workers without
 * a property loading at once.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using ElleFen;
using Il2CppScheduleOne.Employees;
using Schedule2.Game;
using UnityEngine;
using Xunit;

namespace TreehouseHideout.Tests
{
    [Collection("Treehouse")]
    public sealed class TreehouseRulesTests
    {
        readonly Hideout g;
        public TreehouseRulesTests(Hideout hideout) { g = hideout; }

        /// <summary>The mod's file name for a save folder: the folder's name and an FNV-1a hash of its lower-case path.</summary>
        static string Hashed(string savePath)
        {
            // The path is lower-cased and backslashes turn into slashes before hashing, so
            // "\GAMES\saves\my slot 1" and "/Games/Saves/My Slot 1" hash the same.
            uint hash = 2166136261;
            foreach (char c in savePath.ToLowerInvariant().Replace('\\', '/')) hash = (hash ^ c) * 16777619u;
            // "x8" gives eight lower-case hex digits, zero-padded.
            return hash.ToString("x8");
        }

        /// <summary>
        /// Calls the mod's private static FileFor by reflection with the save path.
        /// </summary>
        static string FileFor(string savePath) =>
            (string)typeof(FortifyApi).GetMethod("FileFor", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { savePath });

        [Fact]
        public void TheFoundSpotIsSavedAndReadBackTheSameInAnyCultureAndABadOneIsSearchedAgain()
        {
            var was = CultureInfo.CurrentCulture;
            try
            {
                // German formatting writes decimals with a comma, which would clash with the
                // comma-separated spot, so the spot is saved and reloaded under it.
                CultureInfo.CurrentCulture = new CultureInfo("de-DE");
                g.NewGame();
                g.Load(spot: null);
                g.Host.Save();
                g.Load(spot: null);
                Assert.True(Hideout.SpotIs(0f, 0f, -16f, 180f));
                Assert.True(Vector3.Distance(new Vector3(0f, -0.06f, -16f), TreeLot.Root.transform.position) < 0.001f);
            }
            finally { CultureInfo.CurrentCulture = was; }
            g.NewGame();
            // "12.5;3.25" has no commas and only two values, so the mod searches again and finds
            // the same spot as on a new game.
            g.Load("12.5;3.25");
            Assert.True(Hideout.SpotIs(0f, 0f, -16f, 180f));
        }

        [Theory]
        [InlineData("Road_South")]
        [InlineData("Street_South")]
        public void TheSearchKeepsOffRoadsAndLeansAwayFromThemAndSkipsGroundWithSomethingStanding(string roadName)
        {
            g.NewGame();
            g.Host.LeaveScene();
            g.Host.LoadSave();
            // The 200 × 10 road spans z -30 to -20, and the 2 m shed stands at z 16, so the search
            // ends at (0, 0, 26) facing yaw 0 instead of (0, 0, -16).
            var road = new GameObject(roadName).AddComponent<BoxCollider>();
            road.size = new Vector3(200f, 0.1f, 10f);
            road.transform.position = new Vector3(0f, 0f, -25f);
            var shed = new GameObject("Shed").AddComponent<BoxCollider>();
            shed.size = new Vector3(2f, 2f, 2f);
            shed.transform.position = new Vector3(0f, 1f, 16f);
            g.Host.Frames(1, 13f);
            Assert.True(Hideout.SpotIs(0f, 0f, 26f, 0f));
        }

        [Theory]
        [InlineData(20000f, 8000f, "The Treehouse Hideout costs $30,000. You have $28,000.", 20000f, 8000f)]
        [InlineData(40000f, 5000f, "Bought.", 10000f, 5000f)]
        [InlineData(-5000f, 40000f, "Bought.", -5000f, 10000f)]
        [InlineData(-2000f, 31000f, "Bought.", -2000f, 1000f)]
        public void BuyingNeedsThePriceAcrossBankAndCashAndTakesTheBankFirst(float bank, float cash, string reply, float bankAfter, float cashAfter)
        {
            g.NewGame();
            g.Load();
            Hideout.Money(bank, cash);
            Assert.Equal(reply, TreeLot.Buy());
            Assert.Equal((bankAfter, cashAfter, reply == "Bought."), (S1API.Money.Money.GetOnlineBalance(), S1API.Money.Money.GetCashBalance(), TreeLot.Owned));
            // A second Buy says the lot is already owned after a purchase, or repeats the same
            // refusal otherwise.
            Assert.Equal(reply == "Bought." ? "You already own it." : reply, TreeLot.Buy());
        }

        [Fact]
        public void EachSaveHasItsOwnDataFileNamedAfterItsFolderAndPath()
        {
            g.NewGame();
            g.Load();
            g.Host.Save();
            Assert.Equal("SaveGame_1_" + Hashed(g.SaveFolder) + ".json", Path.GetFileName(g.ModFile()));
            // A path that is only spaces gives no file name.
            Assert.Null(FileFor("  "));
            // Spaces become underscores, and the trailing slash is dropped before hashing.
            var name = Path.GetFileName(FileFor("/Games/Saves/My Slot 1/"));
            Assert.Equal("My_Slot_1_" + Hashed("/Games/Saves/My Slot 1") + ".json", name);
            // The last 14 characters are "_", eight hex digits and ".json", so the path in a
            // different case with backslashes ends in the same hash.
            Assert.EndsWith(name[^14..], FileFor("\\GAMES\\saves\\my slot 1"));
        }

        [Theory]
        [InlineData("\"42\"", 0, false)]
        [InlineData("STAMP", 0, true)]
        [InlineData("null", -3, false)]
        [InlineData("null", -1, true)]
        public void DataFromAnotherGameInTheSlotIsSetAsideAndTheModStartsFresh(string created, int minutesBeforeCreation, bool kept)
        {
            g.NewGame();
            var born = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc);
            Directory.CreateDirectory(g.SaveFolder);
            File.WriteAllText(Path.Combine(g.SaveFolder, "Metadata.json"), "{ \"CreationDate\": \"" + born.ToString("o") + "\" }");
            Directory.CreateDirectory(g.ModSaves);
            var file = Path.Combine(g.ModSaves, "SaveGame_1_" + Hashed(g.SaveFolder) + ".json");
            File.WriteAllText(file, "{\"Created\": " + created.Replace("STAMP", "\"" + born.Ticks + "\"") + ", \"Version\": 1, \"Data\": {\"TreehouseHideoutOwned\": \"1\"}}");
            File.SetLastWriteTimeUtc(file, born.AddMinutes(minutesBeforeCreation == 0 ? 5 : minutesBeforeCreation));
            g.Load();
            Assert.Equal(kept, TreeLot.Owned);
            // Data that is set aside stays on disk with ".previous-game" added to its name, and
            // the lot starts unowned.
            Assert.Equal(!kept, File.Exists(file + ".previous-game"));
        }

        [Fact]
        public void ALotsSaveFileIsFoundByItsExactCode()
        {
            g.NewGame();
            g.Load();
            var dir = Directory.CreateDirectory(Path.Combine(g.SaveFolder, "Properties")).FullName;
            File.WriteAllText(Path.Combine(dir, "a.json"), "{\"PropertyCode\":\"s2_lot2\"}");
            File.WriteAllText(Path.Combine(dir, "b.json"), "{\n  \"PropertyCode\" :  \"s2_lot\",\n  \"IsOwned\": false\n}");
            // Codes match exactly: "s2_lot" does not take "s2_lot2", spacing and line breaks
            // around the colon are allowed, and "s2.lot" matches nothing.
            Assert.Equal("b.json", PropKitSave.FindFile("s2_lot"));
            Assert.Equal("a.json", PropKitSave.FindFile("s2_lot2"));
            Assert.Null(PropKitSave.FindFile("s2.lot"));
            Assert.Null(PropKitSave.FindFile("th_hideout"));
        }

        [Fact]
        public void AWorkerWithNoPlaceLoadsAtOnce()
        {
            g.NewGame();
            Directory.CreateDirectory(Path.Combine(g.SaveFolder, "Employees"));
            File.WriteAllText(Path.Combine(g.SaveFolder, "Employees", "Al.json"), "{\"DataType\": \"CleanerData\", \"AssignedProperty\": null, \"Name\": \"Al\"}");
            g.Host.LeaveScene();
            g.Host.LoadSave();
            // A worker with a null AssignedProperty spawns during LoadSave without waiting for any
            // frames.
            Assert.Single(UnityEngine.Object.FindObjectsOfType<Employee>());
        }
    }
}
