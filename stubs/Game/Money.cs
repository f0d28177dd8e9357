// Stand-in for the game's money (Il2CppScheduleOne.Money): an online transaction moves the online
// (bank) balance by its amount times its quantity.
using Il2CppScheduleOne.DevUtilities;

namespace Il2CppScheduleOne.Money
{
    public sealed class MoneyManager : NetworkSingleton<MoneyManager>
    {
        public float onlineBalance { get; private set; }

        public void CreateOnlineTransaction(string transaction_Name, float unit_Amount, float quantity, string transaction_Note)
        {
            onlineBalance += unit_Amount * quantity;
        }
    }
}
