/*
 * Checks the rental rules through the shared World fixture. The rules covered are which places
 * count as rentable, how rent owed over many weeks is paid out, when listing is refused, when
 * cancelling has any effect, and what the app shows for a tenant who is due out today. Each test
 * begins with w.Reload(), then places properties, advances frames or days, and asserts on Rentals
 * and World.Balance.
 */
using System.Linq;
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.Property;
using UnityEngine;
using Xunit;

namespace Landlord.Tests
{
    [Collection("Landlord")]
    public sealed class RentalRulesTests
    {
        /// <summary>
        /// The World fixture for the Landlord collection, which xUnit hands to this class's
        /// constructor.
        /// </summary>
        readonly World w;
        public RentalRulesTests(World world) { w = world; }

        [Fact]
        public void OnlyBoughtPricedHomesCanBeRentedOut()
        {
            w.Reload();
            w.Place("Home", 5000).OwnedByDefault = true;
            w.Place("Gift", 0);
            w.Place<Business>("Laundromat", 4000);
            w.Place<SewerOffice>("Sewer", 4000);
            var flat = w.Place("Flat", 5000);
            // Of the five places, only Flat qualifies: Home is owned by default, Gift costs 0, and
            // the Laundromat and Sewer are placed as Business and SewerOffice.
            Assert.Equal(new[] { flat }, Rentals.Owned().ToArray());
        }

        [Fact]
        public void WeeklyCatchUpPaysAtMostAYearAtOnceAndTheRestNextDay()
        {
            w.Reload();
            var p = w.Place("Tower", 10000);
            w.Host.Frames(1);
            Rentals.List(p);
            w.Days(3);
            // A listed place's lease starts one to three days out (see the listing test), so after
            // three days the tenant is in and this balance is the baseline.
            float paid = World.Balance;

            // Sixty weeks pass at once, but the catch-up pays only 52 of them: 500 × 52 = 26000
            // over the baseline.
            w.Days(7 * 60);
            Assert.Equal(paid + 500 * 52, World.Balance);
            // The next day pays the 8 weeks held back, for 500 × 60 = 30000 in all.
            w.Days(1);
            Assert.Equal(paid + 500 * 60, World.Balance);
        }

        [Fact]
        public void ListingNeedsAnEmptyFreePlaceAndCancelOnlyMovesListedOrRented()
        {
            w.Reload();
            var p = w.Place("Depot", 6000);
            p.BuildableItems.Add(new GameObject("Rack").AddComponent<BuildableItem>());
            p.Employees.Add(new GameObject("Cook").AddComponent<Employee>());
            p.Employees.Add(new GameObject("Guard").AddComponent<Employee>());
            // One buildable item and two employees block listing; the message counts each, and the
            // place stays Free.
            Assert.Equal("Clear out Depot first: 1 item and 2 workers still there.", Rentals.List(p));
            Assert.Equal(Stage.Free, Rentals.StageOf(p));
            // Cancelling a Free place returns an empty string.
            Assert.Equal("", Rentals.Cancel(p));

            p.BuildableItems.Clear(); p.Employees.Clear();
            w.Host.Frames(1);
            // The current elapsed day, used to bound the move-in day that listing sets.
            int day = Il2CppScheduleOne.DevUtilities.NetworkSingleton<Il2CppScheduleOne.GameTime.TimeManager>.Instance.ElapsedDays;
            Rentals.List(p);
            Assert.InRange(Rentals.LeaseOf(p).Day, day + 1, day + 3);
            // A second listing of a place already on the market is refused with a message.
            Assert.Equal("Depot is already on the market.", Rentals.List(p));

            w.Days(3);
            // After three days the tenant is in, so this Cancel sets a move-out day; a second
            // Cancel returns empty and leaves both the Leaving stage and that day unchanged.
            Rentals.Cancel(p);
            int leaves = Rentals.LeaseOf(p).Day;
            Assert.Equal("", Rentals.Cancel(p));
            Assert.Equal(Stage.Leaving, Rentals.StageOf(p));
            Assert.Equal(leaves, Rentals.LeaseOf(p).Day);
        }

        [Fact]
        public void ALeavingTenantWhoseDayHasComeReadsToday()
        {
            w.Reload();
            w.Place("Flat", 6000);
            w.Place("Studio", 6000);
            w.Host.Frames(1);
            World.Tap("Flat");
            w.Days(3);
            World.Tap("Flat");
            // The day comes; the app is drawn again before the daily check frees the place.
            Rentals.DevDays("2");
            World.Tap("Studio");
            Assert.Equal("Tenant moving out today.", World.Status("Flat"));
        }
    }
}
