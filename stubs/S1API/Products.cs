// Stand-in for S1API's products (S1API.Products, S1API.Properties): product kinds, custom products
// built into game product definitions (with their valid packagings) and registered by id, their
// presentation, packaging-content and mixing profiles kept in registries, and the effect properties.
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
        public string Name;
        internal PropertyBase(string id) { ID = id; Name = id; }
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
        public readonly ProductKind Kind;
        internal CustomProductDefinition(G.ProductDefinition d, ProductKind kind) : base(d) { Kind = kind; }
    }

    public sealed class ProductKind
    {
        public readonly string Id;
        public readonly DrugType Compatibility;
        internal ProductKind(string id, DrugType compat) { Id = id; Compatibility = compat; }
    }

    public sealed class ProductKindBuilder
    {
        readonly string _id; DrugType _compat;
        public ProductKindBuilder(string id) { _id = id; }
        public ProductKindBuilder WithCompatibilityDrugType(DrugType t) { _compat = t; return this; }
        public ProductKind Build() => new ProductKind(_id, _compat);
    }

    public sealed class ProductKindMetadata
    {
        public string DisplayName; public Color Color; public Sprite Icon; public int SortOrder; public bool Visible;
    }

    public sealed class ProductKindMetadataBuilder
    {
        readonly ProductKind _kind; readonly ProductKindMetadata _m = new();
        public static readonly Dictionary<ProductKind, ProductKindMetadata> Registered = new();
        public ProductKindMetadataBuilder(ProductKind kind) { _kind = kind; }
        public ProductKindMetadataBuilder WithDisplayName(string n) { _m.DisplayName = n; return this; }
        public ProductKindMetadataBuilder WithColor(Color c) { _m.Color = c; return this; }
        public ProductKindMetadataBuilder WithIcon(Sprite s) { _m.Icon = s; return this; }
        public ProductKindMetadataBuilder WithSortOrder(int o) { _m.SortOrder = o; return this; }
        public ProductKindMetadataBuilder WithProductManagerVisibility(bool v) { _m.Visible = v; return this; }
        public ProductKindMetadata Build() { Registered[_kind] = _m; return _m; }
    }

    /// <summary>Builds a custom product as a game product definition and registers it by id.</summary>
    public sealed class CustomProductItemCreator
    {
        readonly G.ProductDefinition _d;
        readonly ProductKind _kind;
        CustomProductItemCreator(string id, ProductKind kind)
        {
            _kind = kind;
            _d = ScriptableObject.CreateInstance<G.ProductDefinition>();
            _d.ID = id;
            _d.DrugTypes.Add(new G.DrugTypeContainer { DrugType = (G.EDrugType)(int)kind.Compatibility });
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
            return new CustomProductDefinition(_d, _kind);
        }

        static readonly Dictionary<string, Il2CppScheduleOne.Effects.Effect> Effects = new();
        internal static Il2CppScheduleOne.Effects.Effect Effect(PropertyBase p)
        {
            if (!Effects.TryGetValue(p.ID, out var e))
            {
                e = ScriptableObject.CreateInstance<Il2CppScheduleOne.Effects.Effect>();
                e.ID = p.ID; e.Name = p.Name;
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

    public sealed class ProductPresentationProfile
    {
        public Func<GameObject> Loose, Functional;
        public Func<Sprite> Icon;
        public ProductPresentationTransform LoosePose, IconPose;
    }

    public sealed class ProductPresentationProfileBuilder
    {
        readonly ProductPresentationProfile _p = new();
        public ProductPresentationProfileBuilder WithLooseVisual(Func<GameObject> build, ProductPresentationTransform pose) { _p.Loose = build; _p.LoosePose = pose; return this; }
        public ProductPresentationProfileBuilder WithFunctionalProductVisual(Func<GameObject> build, ProductPresentationTransform pose) { _p.Functional = build; return this; }
        public ProductPresentationProfileBuilder WithFunctionalProductConvexMeshColliders() => this;
        public ProductPresentationProfileBuilder WithIcon(Func<Sprite> icon) { _p.Icon = icon; return this; }
        public ProductPresentationProfileBuilder WithGeneratedIconFromLooseVisual(int size, bool transparent, float padding) => this;
        public ProductPresentationProfileBuilder WithGeneratedIconTransform(ProductPresentationTransform pose) { _p.IconPose = pose; return this; }
        public ProductPresentationProfile Build() => _p;
    }

    public static class ProductPresentationProfileRegistry
    {
        public static readonly Dictionary<string, ProductPresentationProfile> Profiles = new();
        public static void RegisterForProduct(string ns, string productId, ProductPresentationProfile profile) => Profiles[productId] = profile;
    }

    public sealed class ProductPackagingContentProfile
    {
        public Func<GameObject> Content;
        public readonly List<ProductPresentationTransform> Slots = new();
    }

    public sealed class ProductPackagingContentProfileBuilder
    {
        readonly ProductPackagingContentProfile _p = new();
        public ProductPackagingContentProfileBuilder WithContent(Func<GameObject> content) { _p.Content = content; return this; }
        public ProductPackagingContentProfileBuilder AddPlacement(ProductPresentationTransform t) { _p.Slots.Add(t); return this; }
        public ProductPackagingContentProfile Build() => _p;
    }

    public static class ProductPackagingContentProfileRegistry
    {
        public static readonly Dictionary<string, ProductPackagingContentProfile> Profiles = new();
        public static void Register(string ns, string productId, string packagingId, ProductPackagingContentProfile profile) => Profiles[productId + "|" + packagingId] = profile;
    }

    public sealed class ProductMixingOutputDefinition
    {
        public readonly string Name; public readonly ProductKind Kind; public readonly float Price;
        public ProductMixingOutputDefinition(string name, ProductKind kind, float price) { Name = name; Kind = kind; Price = price; }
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
        public ProductMixingProfile Build() { ProductMixingProfiles.All[_p.Kind] = _p; return _p; }
    }

    public static class ProductMixingProfiles
    {
        internal static readonly Dictionary<ProductKind, ProductMixingProfile> All = new();
        public static ProductMixingProfile Get(ProductKind kind) => kind != null && All.TryGetValue(kind, out var p) ? p : null;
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
