// Stand-in for the game's boot and save loading (Il2CppScheduleOne.Persistence). LoadManager.Boot
// plays what the game has from its boot, before any save: the item registry (kept across scenes)
// with the game's items the mods look for: the base packagings, the first strain, the painkiller
// with its stored model, the grandfather clock, the watering can. LoadManager knows the save's
// folder and its metadata, and Load plays the game's part of loading a save into the "Main" scene:
// the save folder with its metadata, the managers with the plain state of a loaded world (clock,
// sleep, weather, the product manager with the first strain; the products mixed in the last session
// gone), the hardware stores (Dan's selling the watering can) and Oscar's, the land (flat), the
// world's places (the RV, and any the caller adds) each with its exterior door, the network host,
// the world's dead drops that the mods' suppliers name, each with its storage, the game's text
// input screen (its text in the game's font), the local player with its movement, phone (with the
// Delivery app's store rows, the suppliers' order screen with its item-limit label and confirm
// button, the Products app's sections and the known products), hotbar, camera and character (a
// humanoid skeleton), in first person with the cursor locked and hidden, then the save's property
// data (through the game's PropertiesLoader) and workers. SaveManager.Save plays the game's part of
// saving. The host (stubs/MelonHost) calls all three; parts that need more of the world add it
// here.
using System;
using System.IO;
using System.Runtime.CompilerServices;
using Il2CppFishNet;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.Levelling;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Police;
using Il2CppScheduleOne.Property;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Phone;
using Il2CppScheduleOne.UI.Shop;
using UnityEngine;
using UnityEngine.Rendering.Universal;

[assembly: InternalsVisibleTo("MelonHost")]
[assembly: InternalsVisibleTo("S1API")]

namespace Il2CppScheduleOne.Persistence
{
    /// <summary>A save slot: its folder and when its game began.</summary>
    public sealed class SaveInfo
    {
        public string SavePath;
        public Il2CppSystem.DateTime DateCreated;
    }

    public sealed class LoadManager : Singleton<LoadManager>
    {
        public string LoadedGameFolderPath { get; private set; }
        public SaveInfo ActiveSaveInfo { get; private set; }
        public bool IsGameLoaded { get; private set; }

        /// <summary>The game's boot, once before any save: the item registry with the game's own items.</summary>
        internal static void Boot()
        {
            if (Singleton<Registry>.InstanceExists) return;
            var registry = new GameObject("Registry");
            UnityEngine.Object.DontDestroyOnLoad(registry);
            registry.AddComponent<Registry>();
            Base<StorableItemDefinition>("grandfatherclock", null);
            Base<StorableItemDefinition>("wateringcan", "Watering Can", c => c.BasePurchasePrice = 20f);
            // The game's own packagings and first strain, which every world has.
            Base<Product.Packaging.PackagingDefinition>("baggie", "Baggie", p =>
            {
                p.Quantity = 1;
                // Its model on a storage rack, covering one tile.
                p.StoredItem = new GameObject("Baggie_Stored").AddComponent<Storage.StoredItem>();
                p.StoredItem._coordinateFootprintTilePairs.Add(new Il2CppSystem.Object());
                UnityEngine.Object.DontDestroyOnLoad(p.StoredItem.gameObject);
            });
            Base<Product.Packaging.PackagingDefinition>("jar", "Jar", p => p.Quantity = 5);
            Base<Product.Packaging.PackagingDefinition>("brick", "Brick", p => p.Quantity = 20);
            // The painkiller, whose stored model (one tile on a rack, kept like a prefab) stands on shelves.
            Base<StorableItemDefinition>("paracetamol", "Paracetamol", p =>
            {
                var model = new GameObject("Paracetamol_Stored");
                model.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(model);
                (p.StoredItem = model.AddComponent<Storage.StoredItem>())._coordinateFootprintTilePairs.Add(new Il2CppSystem.Object());
            });
            Base<Product.ProductDefinition>("ogkush", "OG Kush", p => p.DrugTypes.Add(new Product.DrugTypeContainer { DrugType = Product.EDrugType.Marijuana }));
        }

        /// <summary>Loads the save in folder (made when new) into a fresh "Main" scene; places adds the
        /// world's places beyond the RV before the save's data loads into them.</summary>
        internal static void Load(string folder, Action places = null)
        {
            Directory.CreateDirectory(folder);
            var meta = Path.Combine(folder, "Metadata.json");
            if (!File.Exists(meta)) File.WriteAllText(meta, "{ \"CreationDate\": \"" + DateTime.UtcNow.ToString("o") + "\" }");

            var created = DateTime.Parse(System.Text.Json.JsonDocument.Parse(File.ReadAllText(meta)).RootElement.GetProperty("CreationDate").GetString(),
                null, System.Globalization.DateTimeStyles.RoundtripKind);

            Property.Property.OwnedProperties.Clear();
            Property.Property.Properties.Clear();
            PoliceOfficer.Officers.Clear();
            NPCManager.NPCRegistry.Clear();
            Player.PlayerList.Clear();
            InstanceFinder.IsServer = InstanceFinder.IsClient = true;

            var managers = new GameObject("Managers");
            var lm = managers.AddComponent<LoadManager>();
            lm.LoadedGameFolderPath = folder;
            lm.ActiveSaveInfo = new SaveInfo { SavePath = folder, DateCreated = new Il2CppSystem.DateTime(created.Ticks, (Il2CppSystem.DateTimeKind)created.Kind) };
            var time = managers.AddComponent<TimeManager>();
            // The clock as the save left it (Time.json), else the first day at midnight.
            var clock = Path.Combine(folder, "Time.json");
            if (File.Exists(clock))
            {
                var t = System.Text.Json.JsonSerializer.Deserialize<Datas.TimeData>(File.ReadAllText(clock));
                time.ElapsedDays = t.ElapsedDays; time.SetTime(t.TimeOfDay);
            }
            managers.AddComponent<MoneyManager>();
            managers.AddComponent<NotificationsManager>();
            managers.AddComponent<LevelManager>();
            managers.AddComponent<SaveManager>();
            var properties = managers.AddComponent<PropertyManager>();
            managers.AddComponent<SleepController>();
            managers.AddComponent<SleepMenu>();
            managers.AddComponent<Weather.EnvironmentManager>();

            // The products mixed in the last session are gone; the first strain is on sale.
            foreach (var mix in Product.ProductManager.Mixed) { Registry.Items.Remove(mix); Product.ProductManager.DiscoveredProducts.Remove(mix); }
            Product.ProductManager.Mixed.Clear();
            managers.AddComponent<Product.ProductManager>().AllProducts.Add(Registry.GetItem<Product.ProductDefinition>("ogkush"));

            // The shops the mods stock: the two hardware stores and Oscar's. Dan's sells the watering can.
            ShopInterface.AllShops.Clear();
            foreach (var name in new[] { "Dan's Hardware", "Handy Hank's Hardware", "Oscar's" })
                new GameObject(name).AddComponent<ShopInterface>().ShopName = name;
            ShopInterface.AllShops[0].Listings.Add(new ShopListing { Item = Registry.GetItem<StorableItemDefinition>("wateringcan") });

            // The land: flat ground a kilometre across, the RV in its middle.
            var land = new GameObject("Terrain");
            land.transform.position = new Vector3(-500f, 0f, -500f);
            land.AddComponent<TerrainCollider>().terrainData = new TerrainData { size = new Vector3(1000f, 0f, 1000f) };

            // The player's first home, which every world has.
            var rv = new GameObject("RV").AddComponent<Property.Property>();
            rv.PropertyName = "RV"; rv.PropertyCode = "rv"; rv.OwnedByDefault = true;
            rv.SetOwned();
            places?.Invoke();
            // Each place's exterior door.
            foreach (var place in Property.Property.Properties)
                new GameObject("Door").AddComponent<Building.Doors.PropertyDoorController>().transform.SetParent(place.transform, false);
            // The dead drops the mods' suppliers name as their stashes, each with its place in words.
            Economy.DeadDrop.DeadDrops.Clear();
            foreach (var (guid, name, where) in new[] {
                ("86835825-f5f8-454d-9c74-c31e257f9cc2", "BehindFireStation", "behind the fire station."),
                ("b77ed1a0-c729-41d5-b8a2-81b480ca971f", "BrownApartmentBlock", "by the brown apartment block."),
                ("eff8fff2-0f89-4936-aef5-c4d383ea4f50", "GreyDocksBuilding", "by the grey docks building."),
                ("555e565d-2f65-4882-9edb-7167168b2e00", "BehindLaundromat", "behind the laundromat."),
                ("3ed706ba-458d-44b5-95cd-d65e4a699043", "BehindTopTattoo", "behind Top Tattoo."),
                ("51e8f8ec-adcb-4800-8020-55cc24f9ba40", "BehindCrimsonCanary", "behind the Crimson Canary."),
                ("683fa5b9-c55d-4b3f-8026-6f29857d09d1", "BehindMedicalPractice", "behind the medical practice."),
                ("94eef741-d688-4380-ac64-cf190e812b10", "Gazebo", "at the gazebo."),
                ("aaea12a7-ee38-47ba-aeb8-fb0d45a03957", "BehindAutoShop", "behind the auto shop.") })
            {
                var drop = new GameObject(name).AddComponent<Economy.DeadDrop>();
                drop.GUID = guid; drop.DeadDropName = name; drop.DeadDropDescription = where;
                // Its storage: three slots.
                drop.Storage = drop.gameObject.AddComponent<Storage.StorageEntity>();
                for (int i = 0; i < 3; i++) drop.Storage.ItemSlots.Add(new ItemSlot());
            }
            // The game's text input screen, its text in the game's font.
            var input = new GameObject("TextInputScreen").AddComponent<TextInputScreen>();
            var text = new GameObject("Title").AddComponent<Il2CppTMPro.TMP_Text>();
            text.transform.SetParent(input.transform, false);
            text.font = GameFont;

            var player = new GameObject("Player");
            Player.Local = player.AddComponent<Player>();
            player.AddComponent<PlayerMovement>();
            player.AddComponent<PlayerInventory>();
            player.AddComponent<Phone>();
            // The phone's Delivery app: a row for each store there is, matched to it.
            var delivery = player.AddComponent<UI.Phone.Delivery.DeliveryApp>();
            foreach (var store in ShopInterface.AllShops)
            {
                var row = new GameObject(store.ShopName + " Deliveries").AddComponent<UI.Phone.Delivery.DeliveryShop>();
                row.MatchingShopInterfaceName = store.ShopName;
                row._MatchingShop_k__BackingField = store;
                delivery.AddShop(row);
            }
            // The suppliers' order screen, with its list of rows (a view 500 tall), item-limit label and confirm button.
            var order = new GameObject("OrderScreen").AddComponent<UI.Phone.PhoneShopInterface>();
            order.transform.SetParent(player.transform, false);
            (order.EntryContainer = new GameObject("Entries").AddComponent<RectTransform>()).SetParent(order.transform, false);
            order.EntryContainer.sizeDelta = new Vector2(600f, 500f);
            order.EntryContainer.gameObject.AddComponent<UnityEngine.UI.VerticalLayoutGroup>();
            (order.ItemLimitLabel = new GameObject("ItemLimit").AddComponent<Il2CppTMPro.TMP_Text>()).transform.SetParent(order.transform, false);
            (order.ConfirmButton = new GameObject("Confirm").AddComponent<UnityEngine.UI.Button>()).transform.SetParent(order.transform, false);
            // The phone's Products app: a section for each drug type the game sells, and the favourites.
            var products = player.AddComponent<UI.Phone.ProductManagerApp.ProductManagerApp>();
            foreach (var type in new[] { "Favourites", "Marijuana", "Methamphetamine", "Cocaine", "Shrooms" })
            {
                var section = new GameObject(type + "_Container");
                section.transform.SetParent(player.transform, false);
                var c = section.AddComponent<UI.Phone.ProductManagerApp.ProductTypeContainer>();
                if (type == "Favourites") products.FavouritesContainer = c;
                else c._drugType = Enum.Parse<Product.EDrugType>(type);
                var title = new GameObject("Title");
                title.transform.SetParent(section.transform, false);
                title.AddComponent<Il2CppTMPro.TextMeshPro>().text = type;
                c.Enteries = new GameObject("Entries").AddComponent<RectTransform>();
                c.Enteries.SetParent(section.transform, false);
                products.ProductTypeContainers.Add(c);
            }
            // An entry for each product the game already knows.
            foreach (var p in Product.ProductManager.DiscoveredProducts) products.CreateEntry(p);
            var cam = new GameObject("Camera") { tag = "MainCamera" };
            cam.transform.SetParent(player.transform, false);
            player.AddComponent<PlayerCamera>().Camera = cam.AddComponent<Camera>();
            cam.AddComponent<UniversalAdditionalCameraData>();
            Player.Local.Avatar = Avatar(player.transform);
            // In first person the cursor is locked and hidden.
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;

            new Loaders.PropertiesLoader().Load(Path.Combine(folder, "Properties"));
            // The save's workers (Employees/*.json), each through the loader of its kind.
            var staff = Path.Combine(folder, "Employees");
            if (Directory.Exists(staff))
                foreach (var f in Directory.GetFiles(staff, "*.json"))
                {
                    var json = File.ReadAllText(f);
                    var kind = System.Text.Json.JsonSerializer.Deserialize<Datas.DynamicSaveData>(json)?.DataType;
                    Loaders.EmployeeLoader.For(kind)?.Load(new Datas.DynamicSaveData { DataType = kind, BaseData = json });
                }
            lm.IsGameLoaded = true;
        }

        /// <summary>The game's own font (made from its font file), which its screens' texts are set in.</summary>
        static readonly Il2CppTMPro.TMP_FontAsset GameFont = new() { name = "Game SDF", sourceFontFile = new Font { name = "Game" } };

        /// <summary>The player's character: a humanoid skeleton under an animator.</summary>
        static AvatarFramework.Avatar Avatar(Transform player)
        {
            var av = new GameObject("Avatar");
            av.transform.SetParent(player, false);
            var anim = av.AddComponent<Animator>();
            var made = new System.Collections.Generic.Dictionary<string, Transform> { [""] = av.transform };
            // Each bone, its parent and its place under the parent in metres (x to the right); the arms and legs once a side.
            foreach (var (bone, parent, x, y) in new[] {
                ("Hips", "", 0f, 1f), ("Spine", "Hips", 0f, 0.1f), ("Chest", "Spine", 0f, 0.15f), ("UpperChest", "Chest", 0f, 0.15f),
                ("Neck", "UpperChest", 0f, 0.15f), ("Head", "Neck", 0f, 0.1f),
                ("LeftUpperArm", "UpperChest", -0.18f, 0.1f), ("LeftLowerArm", "LeftUpperArm", -0.28f, 0f), ("LeftHand", "LeftLowerArm", -0.25f, 0f),
                ("RightUpperArm", "UpperChest", 0.18f, 0.1f), ("RightLowerArm", "RightUpperArm", 0.28f, 0f), ("RightHand", "RightLowerArm", 0.25f, 0f),
                ("LeftUpperLeg", "Hips", -0.1f, -0.05f), ("LeftLowerLeg", "LeftUpperLeg", 0f, -0.42f), ("LeftFoot", "LeftLowerLeg", 0f, -0.42f),
                ("RightUpperLeg", "Hips", 0.1f, -0.05f), ("RightLowerLeg", "RightUpperLeg", 0f, -0.42f), ("RightFoot", "RightLowerLeg", 0f, -0.42f) })
            {
                var t = made[bone] = new GameObject(bone).transform;
                t.SetParent(made[parent], false);
                t.localPosition = new Vector3(x, y, 0f);
                anim.Bones[Enum.Parse<HumanBodyBones>(bone)] = bone;
            }
            return av.AddComponent<AvatarFramework.Avatar>();
        }

        /// <summary>One of the game's own items, made once.</summary>
        static void Base<T>(string id, string name, Action<T> set = null) where T : ItemFramework.ItemDefinition
        {
            if (Registry.GetItem<T>(id) != null) return;
            var d = ScriptableObject.CreateInstance<T>();
            d.ID = id; d.Name = name;
            set?.Invoke(d);
        }
    }

    /// <summary>The game's saving: the places, the clock and the workers are written into the save folder, then onSaveComplete.</summary>
    public sealed class SaveManager : Singleton<SaveManager>
    {
        public UnityEngine.Events.UnityEvent onSaveComplete = new();

        public void Save()
        {
            var folder = Singleton<LoadManager>.Instance.LoadedGameFolderPath;
            Singleton<PropertyManager>.Instance.WriteData(folder);
            Singleton<PropertyManager>.Instance.DeleteUnapprovedFiles(folder);
            var time = NetworkSingleton<TimeManager>.Instance;
            File.WriteAllText(Path.Combine(folder, "Time.json"), System.Text.Json.JsonSerializer.Serialize(new Datas.TimeData { ElapsedDays = time.ElapsedDays, TimeOfDay = time.CurrentTime }));
            // Each place's workers as Employees/<id>.json; the files of workers no longer there go.
            var staff = Directory.CreateDirectory(Path.Combine(folder, "Employees")).FullName;
            foreach (var f in Directory.GetFiles(staff, "*.json")) File.Delete(f);
            foreach (var place in Property.Property.Properties)
                if (place != null)
                    foreach (var e in place.Employees)
                        File.WriteAllText(Path.Combine(staff, e.GUID + ".json"), System.Text.Json.JsonSerializer.Serialize(new Datas.EmployeeData
                            { DataType = e.EmployeeType + "Data", GUID = e.GUID.ToString(), FirstName = e.FirstName, LastName = e.LastName, AssignedProperty = place.PropertyCode }));
            onSaveComplete.Invoke();
        }
    }
}

namespace Il2CppScheduleOne.Persistence.Datas
{
    public class SaveData
    {
        public string DataType { get; set; }
    }

    public class PropertyData : SaveData
    {
        public string PropertyCode { get; set; }
        public bool IsOwned { get; set; }
    }

    /// <summary>The clock: the days elapsed and the time of day (HHMM).</summary>
    public class TimeData : SaveData
    {
        public int ElapsedDays { get; set; }
        public int TimeOfDay { get; set; }
    }

    /// <summary>A worker: its kind (DataType), id, names and the place it works at.</summary>
    public class EmployeeData : SaveData
    {
        public string GUID { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string AssignedProperty { get; set; }
    }

    /// <summary>A saved object's data: its base JSON.</summary>
    public class DynamicSaveData : SaveData
    {
        public string BaseData { get; set; }
    }
}

namespace Il2CppScheduleOne.Persistence.Loaders
{
    /// <summary>Loads the save's places: each file in the folder goes to the property manager.</summary>
    public class PropertiesLoader : Il2CppSystem.Object
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void Load(string mainPath) => Singleton<Property.PropertyManager>.Instance.LoadAll(mainPath);
    }

    /// <summary>Loads a saved worker into the world, at the place its data names; each kind of worker has its own loader.</summary>
    public class EmployeeLoader : Il2CppSystem.Object
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void Load(Datas.DynamicSaveData saveData)
        {
            var data = System.Text.Json.JsonSerializer.Deserialize<Datas.EmployeeData>(saveData.BaseData);
            var worker = new GameObject(saveData.DataType ?? "Employee").AddComponent<Employees.Employee>();
            // The worker as saved: its kind, id and names.
            Enum.TryParse(saveData.DataType?.Replace("Data", ""), out worker.EmployeeType);
            if (Guid.TryParse(data.GUID, out var id)) worker.GUID = id;
            worker.FirstName = data.FirstName; worker.LastName = data.LastName;
            var place = data.AssignedProperty == null ? null : Singleton<Property.PropertyManager>.Instance.GetProperty(data.AssignedProperty);
            if (place != null) place.Employees.Add(worker);
        }

        /// <summary>The loader for a worker's saved kind ("BotanistData" and so on), or null.</summary>
        internal static EmployeeLoader For(string dataType) => dataType switch
        {
            "BotanistData" => new BotanistLoader(),
            "ChemistData" => new ChemistLoader(),
            "CleanerData" => new CleanerLoader(),
            "PackagerData" => new PackagerLoader(),
            _ => null,
        };
    }

    public class BotanistLoader : EmployeeLoader
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Load(Datas.DynamicSaveData saveData) => base.Load(saveData);
    }

    public class ChemistLoader : EmployeeLoader
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Load(Datas.DynamicSaveData saveData) => base.Load(saveData);
    }

    public class CleanerLoader : EmployeeLoader
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Load(Datas.DynamicSaveData saveData) => base.Load(saveData);
    }

    public class PackagerLoader : EmployeeLoader
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Load(Datas.DynamicSaveData saveData) => base.Load(saveData);
    }
}
