// Stand-in for S1API's money calls (S1API.Money): they hand on to the game's MoneyManager; with no
// save loaded the balances read zero and changes go nowhere.
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Money;

namespace S1API.Money
{
    public static class Money
    {
        static MoneyManager M => NetworkSingleton<MoneyManager>.Instance;
        public static float GetOnlineBalance() => M != null ? M.onlineBalance : 0f;
        public static float GetCashBalance() => M != null ? M.cashBalance : 0f;
        public static void CreateOnlineTransaction(string transactionName, float unitAmount, float quantity, string transactionNote) =>
            M?.CreateOnlineTransaction(transactionName, unitAmount, quantity, transactionNote);
        public static void ChangeCashBalance(float amount, bool visualizeChange = true, bool playCashSound = false) =>
            M?.ChangeCashBalance(amount, visualizeChange, playCashSound);
    }
}
