// Stand-in for S1API's NPCs (S1API.Entities, .Map, .Economy): custom NPCs are the NPC
// subclasses of the loaded mods, created (ConfigurePrefab, then OnCreated) when a save loads;
// the prefab builder keeps what the NPC is made from (identity, spawn, supplier and customer parts)
// and the avatar settings the mods set, and takes the rest without keeping it, as nothing reads it.
// A supplier gets its shop, with an unmatched row in the Delivery app, and, where the world has its
// dead drop, its stash there. NPCs gone with a scene are made again at the next load.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace S1API.Map
{
    public enum Region { Northtown, Westville, Downtown, Docks, Suburbia, Uptown }
}

namespace S1API.Economy
{
    public enum CustomerStandard { VeryLow, Low, Moderate, High, VeryHigh }
}

namespace S1API.Entities
{
    using S1API.Entities.Customer;
    using S1API.Entities.Relation;
    using S1API.Entities.Schedule;
    using S1API.Entities.Supplier;

    /// <summary>A custom NPC. The host's save load creates one of each NPC subclass in the loaded
    /// mods: its ConfigurePrefab fills a builder, its object is made from it, then OnCreated runs.</summary>
    public abstract class NPC
    {
        static readonly List<NPC> Made = new();
        /// <summary>The NPC wrappers S1API keeps, each made for a game character or added by a mod.</summary>
        public static IReadOnlyList<NPC> All => Made;
        protected NPC() { Made.Add(this); }

        public virtual bool IsPhysical => false;
        public virtual bool IsSupplier => false;
        public virtual bool IsCustomer => false;
        public NPCPrefabBuilder Prefab { get; private set; }
        public string ID => Prefab?.Id;
        public string FirstName => Prefab?.First;
        public string LastName => Prefab?.Last;
        public string FullName => (FirstName + " " + LastName).Trim();
        public GameObject gameObject { get; protected set; }
        public NPCAppearance Appearance { get; } = new();
        public NPCSchedule Schedule { get; } = new();
        public Il2CppScheduleOne.NPCs.NPC S1NPC { get; private set; }
        public NPCRelationship Relationship { get; private set; }
        /// <summary>The supplier side of a supplier NPC (null for others).</summary>
        public SupplierInfo Supplier { get; private set; }
        /// <summary>The customer side of a customer NPC (null for others).</summary>
        public CustomerInfo Customer { get; private set; }
        /// <summary>Texts the NPC has sent the player, in order.</summary>
        public readonly List<string> Texts = new();

        public void SendTextMessage(string text, object responses = null, float delay = 1f, bool network = true)
        {
            Texts.Add(text);
            MelonLoader.MelonLogger.Msg("[text from " + FullName + "] " + text);
        }

        protected abstract void ConfigurePrefab(NPCPrefabBuilder builder);
        protected virtual void OnCreated() { }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void RefreshMessagingIcons() { }

        /// <summary>Makes the NPC: its prefab, its game object at the spawn position, then OnCreated.</summary>
        internal static NPC Create(Type t)
        {
            var npc = (NPC)Activator.CreateInstance(t, true);
            npc.Prefab = new NPCPrefabBuilder();
            npc.ConfigurePrefab(npc.Prefab);
            npc.gameObject = new GameObject(npc.FullName);
            npc.gameObject.transform.position = npc.Prefab.Spawn;
            npc.S1NPC = npc.Prefab.Supplier != null ? npc.gameObject.AddComponent<Il2CppScheduleOne.Economy.Supplier>() : npc.gameObject.AddComponent<Il2CppScheduleOne.NPCs.NPC>();
            npc.S1NPC.ID = npc.ID; npc.S1NPC.FirstName = npc.FirstName; npc.S1NPC.LastName = npc.LastName;
            npc.S1NPC.RelationData = new Il2CppScheduleOne.NPCs.Relation.NPCRelationData();
            npc.Relationship = new NPCRelationship(npc.S1NPC);
            if (npc.S1NPC is Il2CppScheduleOne.Economy.Supplier sup)
            {
                npc.Supplier = new SupplierInfo(sup, npc.Prefab.Supplier);
                var drop = S1API.DeadDrops.DeadDropManager.All.Find(d => d.GUID == npc.Prefab.Supplier.StashDeadDrop);
                if (drop != null) (sup.Stash = npc.gameObject.AddComponent<Il2CppScheduleOne.Economy.SupplierStash>()).locationDescription = drop.Description;
            }
            if (npc.Prefab.Customer) npc.Customer = new CustomerInfo(npc.gameObject.AddComponent<Il2CppScheduleOne.Economy.Customer>());
            npc.OnCreated();
            return npc;
        }

        /// <summary>Every concrete NPC subclass in the loaded mods, once each.</summary>
        internal static void CreateAll(IEnumerable<System.Reflection.Assembly> mods)
        {
            Made.RemoveAll(n => n.gameObject == null);   // gone with the last scene
            foreach (var a in mods)
                foreach (var t in a.GetTypes())
                    if (typeof(NPC).IsAssignableFrom(t) && !t.IsAbstract && !Made.Exists(n => n.GetType() == t))
                    {
                        try { Create(t); }
                        catch (Exception e) { MelonLoader.MelonLogger.Error("NPC " + t.Name + " couldn't be created: " + e); }
                    }
        }
    }

    /// <summary>The player's standing with an NPC, kept in the game NPC's relation data.</summary>
    public sealed class NPCRelationship
    {
        public enum UnlockType { DirectApproach, Recommendation }
        readonly Il2CppScheduleOne.NPCs.NPC _npc;
        internal NPCRelationship(Il2CppScheduleOne.NPCs.NPC npc) { _npc = npc; }
        public bool IsUnlocked => _npc.RelationData.Unlocked;
        public void Unlock(UnlockType how, bool notify = true) { _npc.RelationData.Unlocked = true; }
    }

    public sealed class SupplierInfo
    {
        readonly Il2CppScheduleOne.Economy.Supplier _s;
        readonly Il2CppScheduleOne.UI.Shop.ShopInterface _shop;
        internal SupplierInfo(Il2CppScheduleOne.Economy.Supplier s, SupplierDataBuilder data)
        {
            _s = s;
            s.MinOrderLimit = data.MinOrderLimit;
            _shop = s.gameObject.AddComponent<Il2CppScheduleOne.UI.Shop.ShopInterface>();
            _shop.ShopName = s.fullName;
            _shop.ShopCode = "s1api_supplier_" + s.ID;
            // It sells the supplier's delivery items that the game has.
            var shop = Shop;
            foreach (var id in data.DeliveryItems) shop.AddItem(S1API.Items.ItemManager.GetItemDefinition(id));
            // A row in the phone's Delivery app; the app matched its rows when it was made, so this
            // one names its shop but is not matched to it.
            var app = Il2CppScheduleOne.DevUtilities.PlayerSingleton<Il2CppScheduleOne.UI.Phone.Delivery.DeliveryApp>.Instance;
            if (app != null)
            {
                var row = new GameObject(_shop.ShopName + " Deliveries").AddComponent<Il2CppScheduleOne.UI.Phone.Delivery.DeliveryShop>();
                row.MatchingShopInterfaceName = _shop.ShopCode;
                app.AddShop(row);
            }
        }
        public Il2CppScheduleOne.Economy.Supplier.ESupplierStatus Status => _s.Status;
        /// <summary>The supplier's shop, named after them.</summary>
        public S1API.Shops.Shop Shop => S1API.Shops.ShopManager.GetShopByName(_shop.ShopName);
        public void Unlock() => _s.Unlock();
    }

    public sealed class CustomerInfo
    {
        readonly Il2CppScheduleOne.Economy.Customer _c;
        internal CustomerInfo(Il2CppScheduleOne.Economy.Customer c) { _c = c; }
        /// <summary>Asks the customer for a deal now; false when nothing can be ordered.</summary>
        public bool ForceDealOffer()
        {
            var info = _c.TryGenerateContract(null);
            if (info == null) return false;
            _c.OfferContract(info);
            return true;
        }
    }

    /// <summary>The NPC's looks; nothing is drawn, so building them does nothing.</summary>
    public sealed class NPCAppearance
    {
        public void Build() { }
    }

    /// <summary>The NPC's day plan; nobody walks here, so enabling it does nothing.</summary>
    public sealed class NPCSchedule
    {
        public void Enable() { }
    }

    public sealed class NPCPrefabBuilder
    {
        public string Id, First, Last;
        public Vector3 Spawn;
        public bool Customer;
        public readonly AvatarDefaultsBuilder Avatar = new();
        public SupplierDataBuilder Supplier;

        public NPCPrefabBuilder WithIdentity(string id, string first, string last) { Id = id; First = first; Last = last; return this; }
        public NPCPrefabBuilder WithAppearanceDefaults(Action<AvatarDefaultsBuilder> f) { f(Avatar); return this; }
        public NPCPrefabBuilder WithSpawnPosition(Vector3 p) { Spawn = p; return this; }
        public NPCPrefabBuilder WithRegion(S1API.Map.Region r) => this;
        public NPCPrefabBuilder WithSupplierDefaults(Action<SupplierDataBuilder> f) { f(Supplier = new SupplierDataBuilder()); return this; }
        public NPCPrefabBuilder EnsureCustomer() { Customer = true; return this; }
        public NPCPrefabBuilder WithCustomerDefaults(Action<CustomerDataBuilder> f) { f(new CustomerDataBuilder()); return this; }
        public NPCPrefabBuilder WithRelationshipDefaults(Action<RelationshipBuilder> f) { f(new RelationshipBuilder()); return this; }
        public NPCPrefabBuilder WithSchedule(Action<SchedulePlanBuilder> f) { f(new SchedulePlanBuilder()); return this; }

        public sealed class AvatarDefaultsBuilder
        {
            public float Gender, Height, Weight, PupilDilation, EyebrowScale, EyebrowThickness;
            public Color SkinColor, LeftEyeLidColor, RightEyeLidColor, EyeBallTint, HairColor;
            public string HairPath;
            public AvatarDefaultsBuilder WithFaceLayer(string path, Color c) => this;
            public AvatarDefaultsBuilder WithBodyLayer(string path, Color c) => this;
            public AvatarDefaultsBuilder WithAccessoryLayer(string path, Color c) => this;
        }
    }
}

namespace S1API.Entities.Supplier
{
    public sealed class SupplierDataBuilder
    {
        public readonly List<string> DeliveryItems = new();
        public string StashDeadDrop;
        /// <summary>The order limit the supplier starts at (the top one is not kept: nothing raises it here).</summary>
        public float MinOrderLimit;
        public SupplierDataBuilder WithOrderLimits(float min, float max) { MinOrderLimit = min; return this; }
        public SupplierDataBuilder WithDeliveryItem(string id) { DeliveryItems.Add(id); return this; }
        public SupplierDataBuilder WithStashDeadDrop(string guid) { StashDeadDrop = guid; return this; }
        public SupplierDataBuilder WithRecommendationMessage(string m) => this;
        public SupplierDataBuilder WithUnlockHint(string m) => this;
    }
}

namespace S1API.Entities.Customer
{
    public sealed class CustomerDataBuilder
    {
        public CustomerDataBuilder WithSpending(float min, float max) => this;
        public CustomerDataBuilder WithOrdersPerWeek(int min, int max) => this;
        public CustomerDataBuilder WithPreferredOrderDay(S1API.GameTime.Day d) => this;
        public CustomerDataBuilder WithOrderTime(int t) => this;
        public CustomerDataBuilder WithStandards(S1API.Economy.CustomerStandard s) => this;
        public CustomerDataBuilder AllowDirectApproach(bool b) => this;
        public CustomerDataBuilder GuaranteeFirstSample(bool b) => this;
        public CustomerDataBuilder WithMutualRelationRequirement(float min, float max) => this;
        public CustomerDataBuilder WithCallPoliceChance(float c) => this;
        public CustomerDataBuilder WithDependence(float b, float m) => this;
        public CustomerDataBuilder WithAffinities((S1API.Products.DrugType, float)[] a) => this;
        public CustomerDataBuilder WithPreferredProperties(params S1API.Properties.Interfaces.PropertyBase[] p) => this;
    }
}

namespace S1API.Entities.Relation
{
    public sealed class RelationshipBuilder
    {
        public RelationshipBuilder WithDelta(float d) => this;
        public RelationshipBuilder SetUnlocked(bool u) => this;
        public RelationshipBuilder SetUnlockType(S1API.Entities.NPCRelationship.UnlockType t) => this;
        public RelationshipBuilder WithConnectionsById(IEnumerable<string> ids) => this;
    }
}

namespace S1API.Entities.Schedule
{
    public sealed class SchedulePlanBuilder
    {
        public SchedulePlanBuilder EnsureDealSignal() => this;
        public SchedulePlanBuilder WalkTo(Vector3 at, int time) => this;
    }
}
