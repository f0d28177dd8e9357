// Stand-in for S1API's products (S1API.Products, S1API.Properties): product kinds, custom products
// built into game product definitions (with their valid packagings) and registered by id, their
// presentation profiles and mixing profiles kept in registries (a product's looks and its kind's
// list entry are taken without being kept: nothing is shown), a mix of a custom product named and
// priced by its kind's mixing profile, and the effect properties.
using System;
using System.Collections.Generic;
using Il2CppScheduleOne;
using UnityEngine;
using G = Il2CppScheduleOne.Product;

namespace S1API.Properties.Interfaces
{
    public class PropertyBase
    {
        public string ID;
        internal PropertyBase(string id) { ID = id; }
    }
}

namespace S1API.Properties
{
    using S1API.Properties.Interfaces;

    public static class Property
    {
        public static readonly PropertyBase Disorienting = new("disorienting"), Euphoric = new("euphoric"), Refreshing = new("refreshing"),
            Calming = new("calming"), ThoughtProvoking = new("thoughtprovoking"), Sedating = new("sedating"), Energizing = new("energizing"),
            Focused = new("focused"), Toxic = new("toxic"), AntiGravity = new("antigravity"), BrightEyed = new("brighteyed"),
            CalorieDense = new("caloriedense"), Cyclopean = new("cyclopean"), Electrifying = new("electrifying"), Foggy = new("foggy"),
            Glowie = new("glowie"), Munchies = new("munchies"), Schizophrenic = new("schizophrenic"), Smelly = new("smelly"),
            Sneaky = new("sneaky"), Spicy = new("spicy"), TropicThunder = new("tropicthunder");
    }
}

namespace S1API.Products
{
    using S1API.Properties.Interfaces;

    /// <summary>The drug types; some mods name them in other words (Weed, Meth, Pill).</summary>
    public enum DrugType { Marijuana, Methamphetamine, Cocaine, MDMA, Shrooms, Heroin, Weed = Marijuana, Meth = Methamphetamine, Pill = MDMA }
    public enum LegalStatus { Legal, ControlledSubstance, LowSeverityDrug, ModerateSeverityDrug, HighSeverityDrug }
    public enum Quality { Trash, Poor, Standard, Premium, Heavenly }
    public enum ProductMixingMap { Marijuana, Methamphetamine, Cocaine, Shrooms }

    public class ProductDefinition : S1API.Items.ItemDefinition
    {
        internal readonly G.ProductDefinition S1;
        internal ProductDefinition(G.ProductDefinition d) : base(d) { S1 = d; }
    }

    public sealed class CustomProductDefinition : ProductDefinition
    {
        internal CustomProductDefinition(G.ProductDefinition d) : base(d) { }
    }

    public sealed class ProductKind
    {
        public readonly DrugType Compatibility;
        internal ProductKind(DrugType compat) { Compatibility = compat; }
    }

    public sealed class ProductKindBuilder
    {
        DrugType _compat;
        public ProductKindBuilder(string id) { }
        public ProductKindBuilder WithCompatibilityDrugType(DrugType t) { _compat = t; return this; }
        public ProductKind Build() => new ProductKind(_compat);
    }

    /// <summary>How a product kind shows in the game's lists; nothing is shown, so none of it is kept.</summary>
    public sealed class ProductKindMetadata
    {
    }

    public sealed class ProductKindMetadataBuilder
    {
        public ProductKindMetadataBuilder(ProductKind kind) { }
        public ProductKindMetadataBuilder WithDisplayName(string n) => this;
        public ProductKindMetadataBuilder WithColor(Color c) => this;
        public ProductKindMetadataBuilder WithIcon(Sprite s) => this;
        public ProductKindMetadataBuilder WithSortOrder(int o) => this;
        public ProductKindMetadataBuilder WithProductManagerVisibility(bool v) => this;
        public ProductKindMetadata Build() => new();
    }

    /// <summary>Builds a custom product as a game product definition and registers it by id.</summary>
    public sealed class CustomProductItemCreator
    {
        readonly G.ProductDefinition _d;
        CustomProductItemCreator(string id, ProductKind kind)
        {
            _d = ScriptableObject.CreateInstance<G.ProductDefinition>();
            _d.ID = id;
            _d.DrugTypes.Add(new G.DrugTypeContainer { DrugType = (G.EDrugType)(int)kind.Compatibility });
            ProductMixingProfiles.Kinds[_d] = kind;
        }
        public static CustomProductItemCreator CreateBuilder(string id, ProductKind kind) => new(id, kind);
        public CustomProductItemCreator WithName(string n) { _d.Name = n; return this; }
        public CustomProductItemCreator WithDescription(string d) { _d.Description = d; return this; }
        public CustomProductItemCreator WithProductPrice(float p) { _d.Price = p; _d.MarketValue = p; return this; }
        public CustomProductItemCreator WithProperties(PropertyBase[] props)
        {
            foreach (var p in props) _d.Properties.Add(Effect(p));
            return this;
        }
        public CustomProductItemCreator WithLegalStatus(LegalStatus s) => this;
        public CustomProductItemCreator WithBaseAddictiveness(float a) => this;
        public CustomProductItemCreator WithDefaultQuality(Quality q) => this;
        /// <summary>The game's packagings the product may go in, handed to its definition.</summary>
        public CustomProductItemCreator WithValidPackaging(params PackagingDefinition[] packs)
        {
            _d.ValidPackaging = Array.ConvertAll(packs, p => (G.Packaging.PackagingDefinition)p.S1ItemDefinition);
            return this;
        }
        public CustomProductItemCreator WithRepresentationsFrom(ProductDefinition template)
        {
            if (template?.S1 != null) _d.Icon = template.S1.Icon;
            return this;
        }
        public CustomProductDefinition Build()
        {
            var pm = Il2CppScheduleOne.DevUtilities.NetworkSingleton<G.ProductManager>.Instance;
            if (pm != null && !pm.AllProducts.Contains(_d)) pm.AllProducts.Add(_d);
            return new CustomProductDefinition(_d);
        }

        static readonly Dictionary<string, Il2CppScheduleOne.Effects.Effect> Effects = new();
        internal static Il2CppScheduleOne.Effects.Effect Effect(PropertyBase p)
        {
            if (!Effects.TryGetValue(p.ID, out var e))
            {
                e = ScriptableObject.CreateInstance<Il2CppScheduleOne.Effects.Effect>();
                e.ID = p.ID;
                Effects[p.ID] = e;
            }
            return e;
        }
    }

    public struct ProductPresentationTransform
    {
        public Vector3 Position, Euler, Scale;
        public ProductPresentationTransform(Vector3 position, Vector3 euler, Vector3 scale) { Position = position; Euler = euler; Scale = scale; }
    }

    /// <summary>How a product is shown (its models and icon); nothing is shown, so none of it is kept.</summary>
    public sealed class ProductPresentationProfile
    {
    }

    public sealed class ProductPresentationProfileBuilder
    {
        public ProductPresentationProfileBuilder WithLooseVisual(Func<GameObject> build, ProductPresentationTransform pose) => this;
        public ProductPresentationProfileBuilder WithFunctionalProductVisual(Func<GameObject> build, ProductPresentationTransform pose) => this;
        public ProductPresentationProfileBuilder WithFunctionalProductConvexMeshColliders() => this;
        public ProductPresentationProfileBuilder WithIcon(Func<Sprite> icon) => this;
        public ProductPresentationProfileBuilder WithGeneratedIconFromLooseVisual(int size, bool transparent, float padding) => this;
        public ProductPresentationProfileBuilder WithGeneratedIconTransform(ProductPresentationTransform pose) => this;
        public ProductPresentationProfile Build() => new();
    }

    public static class ProductPresentationProfileRegistry
    {
        public static readonly Dictionary<string, ProductPresentationProfile> Profiles = new();
        public static void RegisterForProduct(string ns, string productId, ProductPresentationProfile profile) => Profiles[productId] = profile;
    }

    /// <summary>How a product shows inside a packaging; nothing is shown, so none of it is kept.</summary>
    public sealed class ProductPackagingContentProfile
    {
    }

    public sealed class ProductPackagingContentProfileBuilder
    {
        public ProductPackagingContentProfileBuilder WithContent(Func<GameObject> content) => this;
        public ProductPackagingContentProfileBuilder AddPlacement(ProductPresentationTransform t) => this;
        public ProductPackagingContentProfile Build() => new();
    }

    public static class ProductPackagingContentProfileRegistry
    {
        public static void Register(string ns, string productId, string packagingId, ProductPackagingContentProfile profile) { }
    }

    public sealed class ProductMixingOutputDefinition
    {
        public readonly string Name; public readonly float Price;
        public ProductMixingOutputDefinition(string name, ProductKind kind, float price) { Name = name; Price = price; }
    }

    /// <summary>What a mix's output is made from: the source product's price and the new mix's name.</summary>
    public sealed class ProductMixingOutputRequest
    {
        public string MixName;
        public float SourcePrice;
    }

    public sealed class ProductMixingProfile
    {
        public ProductKind Kind; public ProductMixingMap Map;
        public Func<ProductMixingOutputRequest, ProductMixingOutputDefinition> Output;
    }

    public sealed class ProductMixingProfileBuilder
    {
        readonly ProductMixingProfile _p = new();
        public ProductMixingProfileBuilder(ProductKind kind) { _p.Kind = kind; }
        public ProductMixingProfileBuilder WithMixerMap(ProductMixingMap map) { _p.Map = map; return this; }
        public ProductMixingProfileBuilder WithOutputFactory(Func<ProductMixingOutputRequest, ProductMixingOutputDefinition> f) { _p.Output = f; return this; }
        public ProductMixingProfileBuilder WithOutputFactoryCompatibility(string id, int version) => this;
        public ProductMixingProfile Build()
        {
            ProductMixingProfiles.All[_p.Kind] = _p;
            G.ProductManager.FromMixingProfile ??= ProductMixingProfiles.Mix;
            return _p;
        }
    }

    public static class ProductMixingProfiles
    {
        internal static readonly Dictionary<ProductKind, ProductMixingProfile> All = new();
        /// <summary>The kind of each custom product and of each mix of one.</summary>
        internal static readonly Dictionary<G.ProductDefinition, ProductKind> Kinds = new();
        public static ProductMixingProfile Get(ProductKind kind) => kind != null && All.TryGetValue(kind, out var p) ? p : null;

        /// <summary>A mix of a custom product: its kind's profile gives its name and price from the
        /// player's name and the source's price.</summary>
        internal static void Mix(G.ProductDefinition source, G.ProductDefinition mix)
        {
            if (!Kinds.TryGetValue(source, out var kind) || Get(kind)?.Output is not { } output) return;
            var o = output(new ProductMixingOutputRequest { MixName = mix.Name, SourcePrice = source.Price });
            mix.Name = o.Name; mix.Price = mix.MarketValue = o.Price;
            Kinds[mix] = kind;
        }
    }
}

namespace S1API.Products
{
    public sealed class PackagingDefinition : S1API.Items.ItemDefinition
    {
        internal PackagingDefinition(Il2CppScheduleOne.Product.Packaging.PackagingDefinition d) : base(d) { }
    }

    /// <summary>The game's own packagings by id (baggie, jar, brick).</summary>
    public static class ProductPopulator
    {
        public static PackagingDefinition GetPackaging(string id) => S1API.Items.ItemManager.GetItemDefinition(id) as PackagingDefinition;
    }
}
