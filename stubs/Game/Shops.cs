// Stand-in for the game's phone screens (Il2CppScheduleOne.UI.Phone,
// .UI.Phone.Delivery, .UI.Phone.Messages, .UI.Phone.ProductManagerApp, .UI.Relations): shops
// with their listings, the delivery app's shop pages, the phone's order list, the product
// manager's rows and the relation circles (the shops themselves are in UI.cs). Nothing is drawn.
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

namespace Il2CppScheduleOne.UI.Phone
{
    public class PhoneShopInterface : MonoBehaviour
    {
        public RectTransform EntryContainer;
        public GameObject Container;
        public Button ConfirmButton;
        public Text OrderTotalLabel;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Open() { }
    }
}

namespace Il2CppScheduleOne.UI.Phone.Delivery
{
    public class ListingEntry : MonoBehaviour
    {
        public Shop.ShopListing MatchingListing;
        public void Initialize(Shop.ShopListing listing) { MatchingListing = listing; }
    }

    public class DeliveryShop : MonoBehaviour
    {
        public string MatchingShopInterfaceName;
        public ListingEntry ListingEntryPrefab;
        public RectTransform ListingContainer;
        public Il2CppSystem.Collections.Generic.List<ListingEntry> listingEntries = new();
        public void RefreshEntryOrder() { }
        public void RefreshEntriesLocked() { }
    }
}

namespace Il2CppScheduleOne.UI.Phone.Messages
{
    public class MessageContactInfo : Il2CppSystem.Object
    {
    }
}

namespace Il2CppScheduleOne.UI.Phone.ProductManagerApp
{
    public class ProductManagerApp : DevUtilities.PlayerSingleton<ProductManagerApp>
    {
        public Il2CppSystem.Collections.Generic.List<ProductEntry> entries = new();
        public Il2CppSystem.Collections.Generic.List<ProductEntry> favouriteEntries = new();
    }

    public class ProductEntry : MonoBehaviour
    {
        public Image Icon;
        public Product.ProductDefinition Definition;
    }
}

namespace Il2CppScheduleOne.UI.Relations
{
    public class RelationCircle : MonoBehaviour
    {
        public NPCs.NPC AssignedNPC;
        public void UpdateBlackout() { }
    }
}
