// Stand-in for the game's money (Il2CppScheduleOne.Money): an online transaction moves the online
// (bank) balance by its amount times its quantity; a cash change moves the cash the player carries.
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

        public float cashBalance { get; private set; }

        public void ChangeCashBalance(float change, bool visualizeChange = true, bool playCashSound = false)
        {
            cashBalance += change;
        }
    }
}
