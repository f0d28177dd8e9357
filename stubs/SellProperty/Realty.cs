// Stand-in for the outside Sell Property mod: its Sell, which sells an owned place. The place is no
// longer owned (out of the owned list, IsOwned cleared, as the game's save writes it) and its price
// goes to the player's bank balance; the message the mod shows is returned.
using System.Runtime.CompilerServices;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.Property;

namespace SellProperty
{
    public static class Realty
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string Sell(Property p)
        {
            if (!Property.OwnedProperties.Remove(p)) return p.PropertyName + " isn't yours to sell.";
            p.IsOwned = false;
            NetworkSingleton<MoneyManager>.Instance.CreateOnlineTransaction("Sold " + p.PropertyName, p.Price, 1f, "Property sale");
            return "Sold " + p.PropertyName + " for $" + p.Price + ".";
        }
    }
}
