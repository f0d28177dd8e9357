/*
 * Tests a rental mod through one shared game host started by the World fixture, which xUnit builds
 * once for every test in the "Landlord" collection. Nearly every test first leaves the scene and
 * reloads the save, so it starts with only the leases that save holds. Places are made on the fly
 * and listed by tapping their row in the app or by calling Rentals directly. Days then advance
 * through DevDays, with a frame after each so the daily check runs. The last test saves after
 * midnight, and later reloads start from that save.
 */
using System.IO;
using System.Linq;
using Il2CppScheduleOne.Building.Doors;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Doors;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.Property;
using Landlord;
using MelonHost;
using ModTests;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Landlord.Tests
{
    /// <summary>Landlord started once by the host, as MelonLoader starts it.</summary>
    public sealed class World
    {
        public readonly Host Host;

        public World()
        {
            // The mod's assembly is passed so the host can start it; the save is loaded once here,
            // and tests call Reload to get a fresh scene.
            Host = Play.Start(Play.Root("landlord"), typeof(LandlordMod).Assembly);
            Host.LoadSave();
        }

        /// <summary>Leaves the scene and loads the save again: a fresh world with this save's leases.</summary>
        public void Reload(System.Action places = null) { Host.LeaveScene(); Host.LoadSave(places); }

        public Property Place(string name, float price) => Place<Property>(name, price);
        public T Place<T>(string name, float price) where T : Property
        {
            // Each call makes a new GameObject, so placing the same name twice gives two
            // properties with one code.
            var p = new GameObject(name).AddComponent<T>();
            // The code is the lowercased name; leases are stored in the save under it, so a later
            // place with the same name finds the saved lease.
            p.PropertyName = name; p.PropertyCode = name.ToLowerInvariant(); p.Price = price;
            // The place counts as owned only by being added to the game's static owned list here;
            // SetOwned is not called.
            Property.OwnedProperties.Add(p);
            return p;
        }

        /// <summary>Days pass, then a frame lets the daily check run.</summary>
        public void Days(int n) { Rentals.DevDays(n.ToString()); Host.Frames(1, 0.6f); }

        /// <summary>
        /// A float read straight from the money manager; tests compare it for exact equality
        /// against sums of whole rents.
        /// </summary>
        public static float Balance => NetworkSingleton<MoneyManager>.Instance.onlineBalance;

        static GameObject Screen => GameObject.Find("App_EldeLio_Landlord");
        /// <summary>
        /// A row is a LayoutElement whose first Text starts with the place name and a space, so
        /// "Barn" won't match "Barnyard". Single throws if zero or several rows match.
        /// </summary>
        static GameObject Row(string place) => Screen.GetComponentsInChildren<LayoutElement>()
            .Select(l => l.gameObject).Single(r => r.GetComponentsInChildren<Text>()[0].text.StartsWith(place + " "));
        /// <summary>
        /// The second Text in a row holds its status line.
        /// </summary>
        public static string Status(string place) => Row(place).GetComponentsInChildren<Text>()[1].text;
        public static string Texts => string.Join("\n", Screen.GetComponentsInChildren<Text>().Select(t => t.text));
        /// <summary>
        /// Calls the row button's click handler directly, without any input; one tap lists a free
        /// place, a second takes it off the market, and a tap on a rented place starts eviction.
        /// </summary>
        public static void Tap(string place) => Row(place).GetComponentInChildren<Button>().onClick.Invoke();
    }

    [CollectionDefinition("Landlord")]
    public sealed class LandlordCollection : ICollectionFixture<World> { }

    [Collection("Landlord")]
    public sealed class LandlordTests
    {
        readonly World w;
        public LandlordTests(World world) { w = world; }

        [Fact]
        public void AppListsOwnedPlacesAndRentsOneOut()
        {
            w.Reload();
            w.Place("Bungalow", 6000);
            w.Host.Frames(1);
            // Rent is expected at 5% of price across these tests: 6000 gives $300, 12345 gives
            // $617, 4000 gives $200 and 7000 gives $350.
            Assert.Contains("Bungalow  <color=#9FE3AE>$300/week</color>", World.Texts);
            Assert.Equal("Empty and ready to rent.", World.Status("Bungalow"));

            World.Tap("Bungalow");
            Assert.Contains("Bungalow is listed for $300 a week.", World.Texts);
            Assert.StartsWith("On the market. Tenant moves in ", World.Status("Bungalow"));

            // The tenant moves in; the app redraws within a second of the change.
            w.Days(3);
            w.Host.Frames(2, 0.6f);
            Assert.Equal("Rented. Next rent in 7 days.  Collected $300", World.Status("Bungalow"));
            Assert.Contains("$300 a week", World.Texts);

            // A day on, nothing changed but the day: the row counts it down.
            w.Days(1);
            w.Host.Frames(2, 0.6f);
            Assert.Equal("Rented. Next rent in 6 days.  Collected $300", World.Status("Bungalow"));
        }

        [Fact]
        public void TakeBackAndEvict()
        {
            w.Reload();
            var p = w.Place("Loft", 8000);
            w.Host.Frames(1);
            World.Tap("Loft");
            World.Tap("Loft");
            Assert.Equal(Stage.Free, Rentals.StageOf(p));
            Assert.Contains("Took Loft off the market.", World.Texts);

            World.Tap("Loft");
            w.Days(3);
            Assert.Equal(Stage.Rented, Rentals.StageOf(p));
            World.Tap("Loft");
            Assert.Equal(Stage.Leaving, Rentals.StageOf(p));
            Assert.Equal("Tenant moving out in 2 days.", World.Status("Loft"));
            w.Days(1);
            Assert.Equal(Stage.Leaving, Rentals.StageOf(p));
            w.Days(1);
            Assert.Equal(Stage.Free, Rentals.StageOf(p));
        }

        [Fact]
        public void DailyTenancyPaysWeeklyRentAndDropsPlacesNoLongerOwned()
        {
            w.Reload();
            var p = w.Place("Barn", 12345);
            var sold = w.Place("Shed", 4000);
            w.Host.Frames(1);
            Rentals.List(p); Rentals.List(sold);
            float before = World.Balance;

            // Both places move in on day 3 and pay their first week at once.
            w.Days(3);
            Assert.Equal(Stage.Rented, Rentals.StageOf(p));
            Assert.Equal(before + 617 + 200, World.Balance);
            // By day 9 the next rent, due seven days after move-in, is still a day away, so the
            // balance is unchanged.
            w.Days(6);
            Assert.Equal(before + 617 + 200, World.Balance);
            // Shed leaves the owned list before day 10: Barn pays its second $617, and Shed's
            // lease is dropped without payment.
            Property.OwnedProperties.Remove(sold);
            w.Days(1);
            Assert.Equal(before + 617 * 2 + 200, World.Balance);
            Assert.Equal(617 * 2, Rentals.LeaseOf(p).Paid);
            Assert.Null(Rentals.LeaseOf(sold));
        }

        [Fact]
        public void ExteriorDoorsOfALeasedPlaceRefuseThePlayer()
        {
            Property p = null;
            // Motel is placed inside the load callback, so it already exists while the save loads;
            // the test then expects a door controller under it.
            w.Reload(() => p = w.Place("Motel", 5000));
            var door = p.GetComponentInChildren<PropertyDoorController>();
            string reason = null;
            Assert.True(door.CanPlayerAccess(EDoorSide.Exterior, ref reason));

            Rentals.List(p);
            Assert.False(door.CanPlayerAccess(EDoorSide.Exterior, ref reason));
            Assert.Equal("Rented out", reason);
            string inside = null;
            Assert.True(door.CanPlayerAccess(EDoorSide.Interior, ref inside));
            // One door is counted as locked for the Motel: its exterior side refuses the player,
            // while the interior side stays open.
            Assert.Equal(1, Rentals.LockedDoors(p));
        }

        [Fact]
        public void SellPropertyRefusesALeasedPlaceAndSellsAFreeOne()
        {
            w.Reload();
            var leased = w.Place("Warehouse", 9000);
            var free = w.Place("Garage", 4000);
            Rentals.List(leased);
            float before = World.Balance;
            Assert.Equal("Warehouse has a tenant. Evict them in the Landlord app first.", SellProperty.Realty.Sell(leased));
            Assert.Contains(leased, Property.OwnedProperties);
            Assert.Equal("Sold Garage for $4000.", SellProperty.Realty.Sell(free));
            Assert.DoesNotContain(free, Property.OwnedProperties);
            Assert.Equal(before + 4000, World.Balance);
        }

        [Fact]
        public void LeasesAreSavedWithTheSaveAndReadBack()
        {
            w.Reload();
            var p = w.Place("Cabin", 7000);
            Rentals.List(p);
            int day = Rentals.LeaseOf(p).Day;
            w.Host.Save();
            var file = Path.Combine(Singleton<LoadManager>.Instance.LoadedGameFolderPath, "EldeLio_Landlord.json");
            Assert.Contains("\"cabin\"", File.ReadAllText(file));

            w.Host.LeaveScene();
            // Leaving the scene clears the leases held in memory; loading reads them back from the
            // save's file, keyed by property code.
            Assert.Null(Rentals.LeaseOf(p));
            w.Host.LoadSave();
            var again = w.Place("Cabin", 7000);
            Assert.Equal(Stage.Listed, Rentals.StageOf(again));
            Assert.Equal(day, Rentals.LeaseOf(again).Day);
        }

        [Fact]
        public void TheClockAndABoughtPlaceComeBackWithTheSave()
        {
            // A place of the world, bought and rented out, its next rent due at midnight when the game is saved.
            static void Chalet() { var c = new GameObject("Chalet").AddComponent<Property>(); c.PropertyName = "Chalet"; c.PropertyCode = "chalet"; c.Price = 7000; }
            w.Host.LeaveScene();
            w.Host.LoadSave(Chalet);
            Property.Properties.Single(p => p.PropertyCode == "chalet").SetOwned();
            w.Host.Frames(1);
            World.Tap("Chalet");
            // Moves in on day 3 and pays $350; the six days after leave the next rent due at the
            // coming midnight.
            w.Days(3);
            w.Days(6);
            Play.SetTime(2359);
            w.Host.Save();

            w.Host.LeaveScene();
            w.Host.LoadSave(Chalet);
            try
            {
                // The first week's $350 and this second week's $350 make the $700 collected.
                w.Host.Frames(3, 0.6f);                     // midnight passes: the second week is paid
                Assert.Equal("Rented. Next rent in 7 days.  Collected $700", World.Status("Chalet"));
            }
            finally { w.Host.Save(); }                      // the next loads start after midnight
        }
    }
}
