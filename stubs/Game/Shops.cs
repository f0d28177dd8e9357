// Stand-in for the game's phone screens (Il2CppScheduleOne.UI.Phone, .UI.Phone.Delivery,
// .UI.Phone.Messages, .UI.Phone.ProductManagerApp, .UI.Relations): a supplier's order screen with a
// row per listing and its cart, the Delivery app with a row per shop and each shop's page of
// listings, the Products app's sections and entries, and the relation circles (the shops themselves
// and the phone are in UI.cs). Nothing is drawn.
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

namespace Il2CppScheduleOne.UI.Phone
{
    /// <summary>A supplier's order screen on the phone: its shop's listings and a cart of them,
    /// confirmed when it holds something, no more items than the dead drop limit, costs no more
    /// than the order limit and holds nothing above the player's rank.</summary>
    public class PhoneShopInterface : MonoBehaviour
    {
        public RectTransform EntryContainer;
        public GameObject Container;
        public Button ConfirmButton;
        public Text OrderTotalLabel;
        public Il2CppTMPro.TMP_Text ItemLimitLabel;
        public Color ValidAmountColor = Color.white, InvalidAmountColor = Color.red;
        public float orderLimit;

        public sealed class CartEntry : Il2CppSystem.Object
        {
            public Shop.ShopListing Listing;
            public int Quantity;
        }
        public Il2CppSystem.Collections.Generic.List<CartEntry> _cart = new();

        /// <summary>Opens the screen on a shop: a row of 50 for each of its listings in the entry container.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Open(Shop.ShopInterface shop)
        {
            while (EntryContainer.childCount > 0) Destroy(EntryContainer.GetChild(0).gameObject);
            if (shop != null)
                foreach (var l in shop.Listings)
                {
                    var row = new GameObject(l.Item.Name).AddComponent<RectTransform>();
                    row.sizeDelta = new Vector2(EntryContainer.sizeDelta.x, 50f);
                    row.SetParent(EntryContainer, false);
                }
            UpdateOrderTotal();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Close() => _cart.Clear();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ChangeListingQuantity(Shop.ShopListing listing, int change)
        {
            var e = System.Linq.Enumerable.FirstOrDefault(_cart, c => c.Listing == listing);
            if (e == null) _cart.Add(e = new CartEntry { Listing = listing });
            e.Quantity = System.Math.Max(0, e.Quantity + change);
            CartChanged();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CartChanged() => UpdateOrderTotal();

        public float GetOrderTotal(ref int itemCount)
        {
            float total = 0f; itemCount = 0;
            foreach (var e in _cart) { total += e.Listing.Price * e.Quantity; itemCount += e.Quantity; }
            return total;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CanConfirmOrder()
        {
            int n = 0;
            float total = GetOrderTotal(ref n);
            var rank = DevUtilities.NetworkSingleton<Levelling.LevelManager>.Instance.GetFullRank();
            return n > 0 && n <= Economy.Supplier.DeaddropItemLimit && total <= orderLimit
                && System.Linq.Enumerable.All(_cart, e => e.Quantity == 0 || !e.Listing.Item.RequiresLevelToPurchase || e.Listing.Item.RequiredRank <= rank);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateOrderTotal()
        {
            int n = 0;
            float total = GetOrderTotal(ref n);
            if (OrderTotalLabel != null) OrderTotalLabel.text = "$" + total;
            if (ItemLimitLabel != null) { ItemLimitLabel.text = n + "/" + Economy.Supplier.DeaddropItemLimit; ItemLimitLabel.color = n <= Economy.Supplier.DeaddropItemLimit ? ValidAmountColor : InvalidAmountColor; }
            if (ConfirmButton != null) ConfirmButton.interactable = CanConfirmOrder();
        }
    }
}

namespace Il2CppScheduleOne.UI.Phone.Delivery
{
    public class ListingEntry : MonoBehaviour
    {
        public Shop.ShopListing MatchingListing;
        public void Initialize(Shop.ShopListing listing) { MatchingListing = listing; }
    }

    /// <summary>The delivery app: a row per shop that delivers; opening a row opens its shop page.</summary>
    public class DeliveryApp : DevUtilities.PlayerSingleton<DeliveryApp>
    {
        public sealed class ShopElement : Il2CppSystem.Object
        {
            public DeliveryShop Shop;
            public Button Button;
        }
        public Il2CppSystem.Collections.Generic.List<ShopElement> _shopElements = new();
        public bool isOpen;
        public MonoBehaviour _deliveryScreen;

        /// <summary>Adds a row for a delivery shop, its button opening the shop; the row gets its listing
        /// template and the container its listings go in.</summary>
        public ShopElement AddShop(DeliveryShop shop)
        {
            (shop.ListingEntryPrefab = new GameObject("ListingEntry").AddComponent<ListingEntry>()).transform.SetParent(shop.transform, false);
            (shop.ListingContainer = new GameObject("Listings").AddComponent<RectTransform>()).SetParent(shop.transform, false);
            var e = new ShopElement { Shop = shop, Button = new GameObject(shop.name + " row").AddComponent<Button>() };
            e.Button.onClick.AddListener(new System.Action(() => OpenShop(shop)));
            _shopElements.Add(e);
            return e;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetOpen(bool open) { isOpen = open; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnMinPass() { }

        /// <summary>Opens a shop's page; a shop not matched to its store has nothing to show.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OpenShop(DeliveryShop shop)
        {
            if (shop?.MatchingShop == null) return;
            foreach (var e in _shopElements) if (e.Shop != shop) e.Shop.IsOpen = false;
            shop.IsOpen = true;
        }

        public void CloseShop(DeliveryShop shop) { if (shop != null) shop.IsOpen = false; }
    }

    public class DeliveryShop : MonoBehaviour
    {
        public string MatchingShopInterfaceName;
        public Shop.ShopInterface _MatchingShop_k__BackingField;
        public Shop.ShopInterface MatchingShop => _MatchingShop_k__BackingField;
        public bool IsOpen;
        public Il2CppSystem.Action<DeliveryShop> OnSelect;
        public Il2CppSystem.Collections.Generic.List<RectTransform> Panels = new();

        /// <summary>Lists the matched shop's deliverable items.</summary>
        public void Initialize()
        {
            if (MatchingShop == null) return;
            foreach (var l in MatchingShop.Listings)
                if (l.CanBeDelivered && ListingEntryPrefab != null)
                {
                    var e = Instantiate(ListingEntryPrefab, ListingContainer);
                    e.Initialize(l);
                    listingEntries.Add(e);
                }
        }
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
    /// <summary>The phone's Products app: a section per drug type, an entry per product in its
    /// type's section; a product of a type with no section gets no entry.</summary>
    public class ProductManagerApp : DevUtilities.PlayerSingleton<ProductManagerApp>
    {
        public Il2CppSystem.Collections.Generic.List<ProductEntry> entries = new();
        public Il2CppSystem.Collections.Generic.List<ProductEntry> favouriteEntries = new();
        public Il2CppSystem.Collections.Generic.List<ProductTypeContainer> ProductTypeContainers = new();
        public ProductTypeContainer FavouritesContainer;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CreateEntry(Product.ProductDefinition definition)
        {
            foreach (var c in ProductTypeContainers)
            {
                if (c == FavouritesContainer || c.DrugType != definition.DrugType) continue;
                var e = new GameObject(definition.Name).AddComponent<ProductEntry>();
                e.Definition = definition;
                e.transform.SetParent(c.Enteries, false);
                entries.Add(e);
                return;
            }
        }
    }

    /// <summary>A section of the Products app: its drug type, title and entries.</summary>
    public class ProductTypeContainer : MonoBehaviour
    {
        public Product.EDrugType _drugType;
        public Product.EDrugType DrugType => _drugType;
        public RectTransform Enteries;
        public RectTransform _noneDisplay;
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
