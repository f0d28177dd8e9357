// Stand-in for the game's customers and dealers (Il2CppScheduleOne.Economy): the deal and delivery
// methods the mods patch; forcing a deal offer goes through the offer and the player's notice. A
// customer orders from the listed products; a contract asks for the first one orderable, and an
// offered contract is kept. A dealer sells from the products in his slots.
using System.Runtime.CompilerServices;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Quests;
using UnityEngine;

namespace Il2CppScheduleOne.Economy
{
    /// <summary>Where a customer waits for a delivery.</summary>
    public class DeliveryLocation : MonoBehaviour
    {
        public Transform CustomerStandPoint;
    }

    public class Customer : MonoBehaviour
    {
        public static Il2CppSystem.Collections.Generic.List<Customer> UnlockedCustomers = new();
        public NPCs.NPC NPC => GetComponent<NPCs.NPC>();
        public ContractInfo OfferedContractInfo;
        public bool DEBUG;
        public Map.POI _potentialCustomerPoI_k__BackingField;
        public void SetupPoI() { _potentialCustomerPoI_k__BackingField = gameObject.AddComponent<Map.POI>(); }
        public void UpdatePotentialCustomerPoI() { }

        /// <summary>How much the customer likes a product: 0 here, where no tastes are loaded.</summary>
        public float GetProductEnjoyment(ProductDefinition product) => 0f;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Il2CppSystem.Collections.Generic.List<ProductDefinition> GetOrderableProducts() => new(ProductManager.ListedProducts);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Il2CppSystem.Collections.Generic.List<Il2CppSystem.Tuple<ProductDefinition, int>> GetOrderableProductsWithQuantities()
        {
            var list = new Il2CppSystem.Collections.Generic.List<Il2CppSystem.Tuple<ProductDefinition, int>>();
            foreach (var p in GetOrderableProducts()) list.Add(new Il2CppSystem.Tuple<ProductDefinition, int>(p, 1));
            return list;
        }

        public ProductDefinition GetWeightedRandomProduct(object dealer, out float appeal, out int quantity)
        {
            var list = GetOrderableProductsWithQuantities();
            appeal = 0f; quantity = list.Count > 0 ? list[0].Item2 : 0;
            return list.Count > 0 ? list[0].Item1 : null;
        }

        /// <summary>A contract for the first orderable product, or null when nothing is orderable.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public ContractInfo TryGenerateContract(object dealer)
        {
            var list = GetOrderableProductsWithQuantities();
            if (list.Count == 0) return null;
            var info = new ContractInfo();
            info.Products.entries.Add(new ProductList.Entry { ProductID = list[0].Item1.ID, Quantity = list[0].Item2 });
            return info;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OfferContract(ContractInfo info) { OfferedContractInfo = info; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetOfferedContract() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void NotifyPlayerOfContract() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetIsAwaitingDelivery(bool awaiting) { }

        /// <summary>Whether the player may offer this customer a sample now; nothing rules it out here.</summary>
        public bool SampleOptionValid(ref string invalidReason) => true;

        public void ForceDealOffer()
        {
            SetOfferedContract();
            NotifyPlayerOfContract();
        }

        /// <summary>How much the customer likes each drug type, from -1 to 1.</summary>
        public CustomerAffinityData currentAffinityData = new();

        /// <summary>Moves the customer's liking of a drug type, through the server's call (this
        /// game is the server); a type without an entry stays unliked.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AdjustAffinity(EDrugType drugType, float change) => RpcWriter___Server_AdjustAffinity_3036964899(drugType, change);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RpcWriter___Server_AdjustAffinity_3036964899(EDrugType drugType, float change) => RpcLogic___AdjustAffinity_3036964899(drugType, change);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RpcLogic___AdjustAffinity_3036964899(EDrugType drugType, float change)
        {
            foreach (var a in currentAffinityData.ProductAffinities)
                if (a.DrugType == drugType) a.Affinity = Mathf.Clamp(a.Affinity + change, -1f, 1f);
        }

        /// <summary>The player hands over a contract's products: the customer pays it in cash.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ProcessHandover(Contract contract)
        {
            DevUtilities.NetworkSingleton<Money.MoneyManager>.Instance?.ChangeCashBalance(contract.Payment);
            OfferedContractInfo = null;
        }

        /// <summary>A co-op client's hand-over, which the host (this game) processes.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ProcessHandoverClient(Contract contract) => ProcessHandover(contract);
    }

    public class CustomerAffinityData : Il2CppSystem.Object
    {
        public Il2CppSystem.Collections.Generic.List<ProductTypeAffinity> ProductAffinities = new();
    }

    public class ProductTypeAffinity : Il2CppSystem.Object
    {
        public EDrugType DrugType;
        public float Affinity;
    }

    /// <summary>A dealer working for the player: he sells from the product in his slots.</summary>
    public class Dealer : NPCs.NPC
    {
        public Il2CppSystem.Collections.Generic.List<ItemFramework.ItemSlot> ItemSlots = new();

        /// <summary>Units of the product he can sell: each stack's count times its packaging's.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int GetOrderableProductQuantity(ProductDefinition product)
        {
            int n = 0;
            foreach (var s in ItemSlots)
                if (s.ItemInstance is ProductItemInstance p && p.ID == product?.ID)
                    n += p.Quantity * (p.AppliedPackaging != null ? p.AppliedPackaging.Quantity : 1);
            return n;
        }

        /// <summary>Takes one packed stack of the product out of his slots and returns it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public ProductItemInstance RemoveAndReturnProductFromInventory(string productId)
        {
            foreach (var s in ItemSlots)
                if (s.ItemInstance is ProductItemInstance p && p.ID == productId)
                {
                    var one = (ProductItemInstance)p.GetCopy(1);
                    s.ChangeQuantity(-1);
                    return one;
                }
            return null;
        }
    }
}
