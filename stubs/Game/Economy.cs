// Stand-in for the game's customers (Il2CppScheduleOne.Economy): the deal and delivery methods the
// mods patch; forcing a deal offer offers one and tells the player. A customer orders from the
// listed products; a contract asks for the first one orderable, and an offered contract is kept.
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
    }
}
