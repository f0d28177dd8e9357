// Stand-in for the game's products (Il2CppScheduleOne.Product, .Product.Packaging,
// Il2CppScheduleOne.Effects): product definitions with their drug type, effects and valid
// packagings, packaging, the product manager's lists (discovered, listed, all), mixer maps and known
// mix recipes.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;
using UnityEngine;

namespace Il2CppScheduleOne.Packaging
{
    /// <summary>A packaging item as placed on a packaging station.</summary>
    public class FunctionalPackaging : MonoBehaviour
    {
        public Product.Packaging.PackagingDefinition Definition;
    }
}

namespace Il2CppScheduleOne.Effects
{
    public class Effect : ScriptableObject
    {
        public string ID;
    }
}

namespace Il2CppScheduleOne.Product
{
    public enum EDrugType { Marijuana, Methamphetamine, Cocaine, MDMA, Shrooms, Heroin }

    public class DrugTypeContainer : Il2CppSystem.Object
    {
        public EDrugType DrugType;
    }

    public class PropertyItemDefinition : StorableItemDefinition
    {
        public Il2CppSystem.Collections.Generic.List<Effects.Effect> Properties = new();
    }

    public class ProductDefinition : PropertyItemDefinition
    {
        public Il2CppSystem.Collections.Generic.List<DrugTypeContainer> DrugTypes = new();
        public float MarketValue;
        public float Price;
        /// <summary>The packagings the product may be packed in.</summary>
        public Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Packaging.PackagingDefinition> ValidPackaging = new(0);
        public EDrugType DrugType => DrugTypes.Count > 0 ? DrugTypes[0].DrugType : EDrugType.Marijuana;
        public override ItemInstance GetDefaultInstance(int quantity = 1) => new ProductItemInstance(this, quantity, EQuality.Standard, null);
    }

    public class ProductItemInstance : QualityItemInstance
    {
        public Packaging.PackagingDefinition AppliedPackaging;
        public ProductItemInstance(ItemDefinition definition, int quantity, EQuality quality, Packaging.PackagingDefinition packaging = null)
            : base(definition, quantity, quality) { AppliedPackaging = packaging; }
        public void SetPackaging(Packaging.PackagingDefinition packaging) => AppliedPackaging = packaging;
        public override ItemInstance GetCopy(int overrideQuantity = -1) => new ProductItemInstance(Definition, overrideQuantity < 0 ? Quantity : overrideQuantity, Quality, AppliedPackaging);
        public override bool CanStackWith(ItemInstance other, bool checkQuantities = true) =>
            base.CanStackWith(other, checkQuantities) && other is ProductItemInstance p && p.AppliedPackaging == AppliedPackaging;
    }

    /// <summary>Which mixer turns which effect into which.</summary>
    public class MixerMap : ScriptableObject
    {
    }

    /// <summary>A mix the game has seen: a product and a mixer making an output.</summary>
    public class MixRecipe : Il2CppSystem.Object
    {
        public string ProductID;
        public string MixerID;
        public ProductDefinition Output;
    }

    public sealed class ProductManager : NetworkSingleton<ProductManager>
    {
        public static Il2CppSystem.Collections.Generic.List<ProductDefinition> DiscoveredProducts = new();
        public static Il2CppSystem.Collections.Generic.List<ProductDefinition> ListedProducts = new();
        public static bool IsAcceptingOrders = true;

        public Il2CppSystem.Collections.Generic.List<ProductDefinition> AllProducts = new();
        public readonly Dictionary<EDrugType, MixerMap> MixerMaps = new();
        public readonly List<MixRecipe> Recipes = new();
        public float TimeSinceProductListingChanged;

        public void DiscoverProduct(string productID)
        {
            var p = Registry.GetItem<ProductDefinition>(productID);
            if (p == null || DiscoveredProducts.Contains(p)) return;
            DiscoveredProducts.Add(p);
            PlayerSingleton<UI.Phone.ProductManagerApp.ProductManagerApp>.Instance?.CreateEntry(p);
        }

        public void SetProductListed(string productID, bool listed)
        {
            var p = Registry.GetItem<ProductDefinition>(productID);
            if (p == null) return;
            if (listed && !ListedProducts.Contains(p)) ListedProducts.Add(p);
            if (!listed) ListedProducts.Remove(p);
            TimeSinceProductListingChanged = 0f;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public MixerMap GetMixerMap(EDrugType type) => MixerMaps.TryGetValue(type, out var m) ? m : null;

        /// <summary>The product of this drug type with exactly these effects, if one exists.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public ProductDefinition GetKnownProduct(EDrugType type, Il2CppSystem.Collections.Generic.List<Effects.Effect> properties)
        {
            foreach (var p in AllProducts)
            {
                if (p.DrugType != type || p.Properties.Count != properties.Count) continue;
                bool all = true;
                foreach (var e in properties) if (!p.Properties.Contains(e)) all = false;
                if (all) return p;
            }
            return null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public MixRecipe GetRecipe(string product, string mixer) => Recipes.Find(r => r.ProductID == product && r.MixerID == mixer);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public MixRecipe GetRecipe(Il2CppSystem.Collections.Generic.List<Effects.Effect> productProperties, Effects.Effect mixerProperty) => null;

        /// <summary>The products mixed in this session; a new session starts without them.</summary>
        internal static readonly List<ProductDefinition> Mixed = new();

        /// <summary>Names and prices a new mix (given its source, and the mix with the player's name and
        /// the source's price) where the source has a mixing profile: S1API's custom products.</summary>
        internal static System.Action<ProductDefinition, ProductDefinition> FromMixingProfile;

        /// <summary>A new mix gets its name and price, the source's unless its mixing profile gives
        /// them: a product with the source's effects and the mixer's, recorded as a recipe and known.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RpcLogic___FinishAndNameMix_4237212381(string productID, string ingredientID, string mixName, string mixID)
        {
            var source = Registry.GetItem<ProductDefinition>(productID);
            if (source == null || Registry.ItemExists(mixID)) return;
            var mix = ScriptableObject.CreateInstance<ProductDefinition>();
            mix.ID = mixID; mix.Name = mixName; mix.Price = source.Price; mix.MarketValue = source.MarketValue;
            FromMixingProfile?.Invoke(source, mix);
            foreach (var t in source.DrugTypes) mix.DrugTypes.Add(t);
            new ObjectScripts.MixOperation(productID, EQuality.Standard, ingredientID, 1).GetOutput(out var effects);
            foreach (var e in effects) mix.Properties.Add(e);
            AllProducts.Add(mix);
            Mixed.Add(mix);
            Recipes.Add(new MixRecipe { ProductID = productID, MixerID = ingredientID, Output = mix });
            DiscoverProduct(mixID);
        }
    }

    /// <summary>The picture of a product in a packaging: none made here, the caller's own stands.</summary>
    public class ProductIconManager : DevUtilities.Singleton<ProductIconManager>
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Sprite GetIcon(string productID, string packagingID, bool ignoreError = false) => null;
    }

    /// <summary>A product as shown on a station or a table.</summary>
    public class FunctionalProduct : MonoBehaviour
    {
        public Rigidbody Rb;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void Initialize(ObjectScripts.PackagingStation station, ItemInstance item, Transform parent, bool isVisible) { }
    }
}

namespace Il2CppScheduleOne.Product.Packaging
{
    public class PackagingDefinition : StorableItemDefinition
    {
        public int Quantity = 1;
        /// <summary>How well it hides what is in it from a search; 0 hides nothing.</summary>
        public int StealthLevel;
        public Equipping.Equippable Equippable, Equippable_Filled;
        public Storage.StoredItem StoredItem_Filled;
        public Il2CppScheduleOne.Packaging.FunctionalPackaging FunctionalPackaging;
    }
}
