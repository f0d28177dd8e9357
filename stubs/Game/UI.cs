// Stand-in for the game's menus, loading screen, notifications, deal popup, phone and shops
// (Il2CppScheduleOne.UI, .UI.Phone, .UI.Shop). Nothing is shown: a notification goes nowhere, the
// phone, the sleep menu and the loading screen keep whether they are open, and a shop keeps its
// name and the items it lists, which it sells to the player at its counter for cash. AllShops lists
// every shop made, until the next save load.
using System.Runtime.CompilerServices;
using Il2CppScheduleOne.DevUtilities;
using UnityEngine;
using UnityEngine.UI;

namespace Il2CppScheduleOne.UI
{
    /// <summary>The game's text entry screen, with its own texts and buttons as children.</summary>
    public class TextInputScreen : MonoBehaviour
    {
    }

    public sealed class NotificationsManager : Singleton<NotificationsManager>
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SendNotification(string title, string subtitle, Sprite icon, float duration = 5f, bool playSound = true) { }
    }

    /// <summary>The menu where the player picks how long to sleep; it keeps whether it is open.</summary>
    public sealed class SleepMenu : Singleton<SleepMenu>
    {
        public bool IsMenuOpen { get; private set; }
        public void OpenMenu() => IsMenuOpen = true;
        public void CloseMenu() => IsMenuOpen = false;
    }

    /// <summary>The game's loading screen: it keeps its pictures, labels and whether it is open.</summary>
    public sealed class LoadingScreen : Singleton<LoadingScreen>
    {
        public CanvasGroup Group;
        public Image BackgroundImage1, BackgroundImage2;
        public Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Sprite> BackgroundImages;
        public Il2CppTMPro.TMP_Text LoadingMessageLabel, LoadStatusLabel;
        public bool IsOpen { get; private set; }
        public void Open(bool loadingScreen = false) => IsOpen = true;
        public void Close() => IsOpen = false;
    }

    public sealed class GameplayMenu : Singleton<GameplayMenu>
    {
        public void Open() { }
        public void Close() { }
    }

    /// <summary>The popup after a deal: it keeps the customer it last showed.</summary>
    public sealed class DealCompletionPopup : Singleton<DealCompletionPopup>
    {
        public Economy.Customer Shown;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PlayPopup(Economy.Customer customer) => Shown = customer;
    }
}

namespace Il2CppScheduleOne.UI.Phone
{
    public sealed class Phone : PlayerSingleton<Phone>
    {
        public bool IsOpen;
    }
}

namespace Il2CppScheduleOne.UI.Shop
{
    public sealed class ShopInterface : MonoBehaviour
    {
        public static Il2CppSystem.Collections.Generic.List<ShopInterface> AllShops = new();
        public ShopInterface() { AllShops.Add(this); }
        public string ShopName;
        public string ShopCode;
        public Il2CppSystem.Collections.Generic.List<ShopListing> Listings = new();

        /// <summary>The player buys a quantity of a listing at the counter: paid in cash, into the
        /// pockets; false, and nothing changes hands, when the cash or the pockets fall short.</summary>
        public bool Buy(ShopListing listing, int quantity = 1)
        {
            var money = NetworkSingleton<Money.MoneyManager>.Instance;
            var pockets = PlayerSingleton<PlayerScripts.PlayerInventory>.Instance;
            var item = listing.Item.GetDefaultInstance(quantity);
            if (money.cashBalance < listing.Price * quantity || !pockets.CanItemFitInInventory(item, quantity)) return false;
            money.ChangeCashBalance(-listing.Price * quantity);
            pockets.AddItemToInventory(item);
            return true;
        }
    }

    /// <summary>One item a shop sells, at the item's price unless the listing overrides it.</summary>
    public sealed class ShopListing : Il2CppSystem.Object
    {
        public ItemFramework.StorableItemDefinition Item;
        public bool OverridePrice;
        public float OverriddenPrice;
        public bool CanBeDelivered;
        public float Price => OverridePrice ? OverriddenPrice : Item.BasePurchasePrice;

        /// <summary>A shop tab the item is listed under.</summary>
        public sealed class CategoryInstance : Il2CppSystem.Object
        {
        }
    }
}
