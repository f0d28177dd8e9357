/*
 * Defines the Angel Dust Lab as one data object and hands it to the shared lab host when
 * MelonLoader starts. Build fills a LabDef with five products, five supply items, two stations and
 * their recipes, a pack and a supplier with her texts. OnInitializeMelon passes that definition
 * and the Harmony instance to LabHost.Init, then registers a Visions preference and initialises
 * Visions. The frame, scene and GUI callbacks forward to LabHost and Visions. Recipes link the
 * parts by string: their inputs and outputs name product Keys and item Ids declared in the same
 * LabDef.
 */
using System;
using System.Collections;
using HarmonyLib;
using S1API.Properties;
using S1API.Properties.Interfaces;
using S1API.Products;
using MelonLoader;
using UnityEngine;
using ItemAPI = S1API.Items.Item;
using DrugPack;
using DP_AngelDustLab.DordeTia;

// Angel Dust Lab. One Drug Lab line for Angel Dust and the things worked out
// of it (Halo Rocks, Cloud Nines, Seraph Sticks, Heaven Sent), worked out of
// the Cloud Mill and the Halo Kiln.
namespace AngelDustLabMod
{
    /// <summary>
    /// Plugs into the lab framework as a LabModule. Its MelonLoader callbacks are the only entry
    /// points here, and each one forwards to LabHost or Visions.
    /// </summary>
    public sealed class AngelCore : LabModule
    {
        /// <summary>
        /// Pale gold used as the lab's Accent. The three-argument Unity Color constructor leaves
        /// alpha at 1, and because Color is a struct, each read gives a separate value.
        /// </summary>
        static Color Gold { get { return new Color(0.96f, 0.80f, 0.42f); } }

        /// <summary>
        /// Holds the user's Visions on/off setting. It stays null until OnInitializeMelon reaches
        /// the CreateEntry call, so it also stays null if LabHost.Init throws first.
        /// </summary>
        internal static MelonLoader.MelonPreferences_Entry<bool> VisionsPref;

        /// <summary>
        /// Builds a new LabDef on every call and caches nothing, so the host gets the one built in
        /// OnInitializeMelon. For a worked number from the listed Price values, the Halo Rocks
        /// recipe uses two Angel Dust (2×140) and one Moon Salt (20), 300 in all, and yields six
        /// Halo Rocks at 190 each, 1140 in all.
        /// </summary>
        internal static LabDef Build()
        {
            // String keys tie this object together. Every recipe OutProduct and Product input must
            // equal a ProductSpec Key such as angel-dust, and every Item input must equal an
            // ItemDef Id such as ad_salt. Item Ids carry the ad_ Prefix; product Keys do not. Only
            // Angel Dust is marked Base: the mill produces it and every kiln recipe consumes it.
            // Customers is an empty array rather than null. StashText keeps a literal {where}
            // token.
            var lab = new LabDef
            {
                Title = "Angel Dust Lab",
                Folder = "AngelDustLab",
                Prefix = "ad_",
                Ns = "eldelio.angeldustlab",
                Short = "dust",
                KindName = "Angel Dust",
                Accent = Gold,
                Compat = DrugType.Cocaine,          // mechanically Coke
                InputType = DrugType.Cocaine,
                InputName = "dust",
                Template = "cocaine",
                Region = S1API.Map.Region.Uptown,
                DevKey = KeyCode.LeftBracket,
                DevRow = 6,
                Products = new[]
                {
                    new ProductSpec { Key = "angel-dust",   Name = "Angel Dust",    Base = true, Price = 140, Addictiveness = 0.30f, Model = "AD_Dust.glb",  Description = "Off-white crystalline powder milled from seraph lilies, the classic street angel dust. Sell it as it is, or work it into something special at a Halo Kiln.", Properties = new PropertyBase[]{Property.Schizophrenic, Property.Glowie, Property.Euphoric}, IconEuler = new Vector3(15, 30, 0), BagScale = 0.85f },
                    new ProductSpec { Key = "halo-rocks",   Name = "Halo Rocks",            Price = 190, Addictiveness = 0.30f, Model = "AD_Rocks.glb",  Scale = 1.2f, Description = "Angel Dust baked with moon salt into chunky off-white rocks, the crystal form the street calls rock dust.", Properties = new PropertyBase[]{Property.Electrifying, Property.Glowie, Property.Disorienting, Property.Energizing}, IconEuler = new Vector3(35, 25, 0), BagScale = 0.8f },
                    new ProductSpec { Key = "cloud-nine",   Name = "Cloud Nines",           Price =  60, Addictiveness = 0.25f, Model = "AD_Cloud.glb",  Scale = 1.2f, Description = "Plain white pressed tablets with a score line down the middle. Easy to hand over, gentle on the way up.", Properties = new PropertyBase[]{Property.Calming, Property.Schizophrenic, Property.Euphoric}, IconEuler = new Vector3(50, 20, 0), BagScale = 0.8f },
                    new ProductSpec { Key = "seraph-sticks", Name = "Seraph Sticks",        Price =  70, Addictiveness = 0.30f, Model = "AD_Sticks.glb", Description = "Sherm sticks: brown cigarettes with the tips dipped dark in liquid Angel Dust.", Properties = new PropertyBase[]{Property.Disorienting, Property.Schizophrenic, Property.ThoughtProvoking}, IconEuler = new Vector3(40, 20, 0), BagScale = 0.75f },
                    new ProductSpec { Key = "heaven-sent",  Name = "Heaven Sent",           Price = 260, Addictiveness = 0.35f, Model = "AD_Heaven.glb", Scale = 1.15f, Description = "The top shelf: liquid Angel Dust in a small amber dropper bottle, the wet stuff. Customers say they float.", Properties = new PropertyBase[]{Property.AntiGravity, Property.Glowie, Property.Schizophrenic, Property.Euphoric}, IconEuler = new Vector3(10, 20, 0), BagScale = 0.75f },
                },
                Items = new[]
                {
                    new ItemDef { Id = "ad_lily",   Name = "Seraph Lily",   Price =  35, Stack = 10, Model = "AD_Lily.glb",   Color = new Color(0.95f, 0.92f, 0.80f), Description = "A bundle of seraph lilies, a pale made-up flower that glows faintly at night. One bundle mills into six vials of Angel Dust in a Cloud Mill." },
                    new ItemDef { Id = "ad_salt",   Name = "Moon Salt",     Price =  20, Stack = 10, Model = "AD_Salt.glb",   Color = new Color(0.75f, 0.65f, 0.95f), Description = "A jar of iridescent moon salt. One jar and two bags of Angel Dust bake into six Halo Rocks in a Halo Kiln." },
                    new ItemDef { Id = "ad_shells", Name = "Cloud Shells",  Price =  10, Stack = 20, Model = "AD_Shells.glb", Color = new Color(0.55f, 0.75f, 0.95f), Description = "A little box of blank tablet shells. One box and a bag of Angel Dust make eight Cloud Nines in a Halo Kiln." },
                    new ItemDef { Id = "ad_papers", Name = "Feather Papers",Price =   8, Stack = 20, Model = "AD_Papers.glb",Color = new Color(0.95f, 0.93f, 0.88f), IconTilt = new Vector3(-50, 0, 0), Description = "A pack of feather-white rolling papers. One pack and a vial of Angel Dust make ten Seraph Sticks in a Halo Kiln." },
                    new ItemDef { Id = "ad_gold",   Name = "Gold Flakes",   Price =  45, Stack = 10, Model = "AD_Gold.glb",   Color = new Color(0.92f, 0.72f, 0.28f), Description = "A little tin of gold leaf flakes. One tin and two vials of Angel Dust make six Heaven Sent in a Halo Kiln." },
                },
                Stations = new[]
                {
                    new StationSpec
                    {
                        // The two mill recipes differ in input count, time and Quality, not in
                        // output. Angel Dust takes an ad_lily input with no Qty set, which its
                        // Note describes as one bundle, and yields 6 in 300 minutes at Quality 2.
                        // Fine Mill takes Qty 2 for the same 6 in 420 minutes at Quality 3, so it
                        // doubles the lilies per vial. None of the kiln recipes below set a
                        // Quality.
                        Id = "ad_mill", Name = "Cloud Mill", Price = 2200, Model = "AD_Mill.glb", Verb = "Milling",
                        Box = new Vector3(1f, 1.25f, 0.56f),
                        Description = "A white enamel drum mill on a bench, with a glass hopper, a gold hand wheel and a halo that lights up round the drum. Feed it seraph lilies and it slowly sifts out Angel Dust.",
                        Spin = new[] { "Wheel:x:120" }, Lamp = "Lamp", Busy = "Sparkle", Tray = "Tray",
                        Recipes = new[]
                        {
                            new RecipeSpec { Name = "Angel Dust", Note = "A bundle of seraph lilies mills into six vials of Angel Dust.", Quality = 2, Minutes = 300f, Inputs = new[] { new InputSpec { Item = "ad_lily" } }, OutProduct = "angel-dust", OutQty = 6 },
                            new RecipeSpec { Name = "Fine Mill", Note = "Two bundles milled slowly make six vials of Premium Angel Dust.", Quality = 3, Minutes = 420f, Inputs = new[] { new InputSpec { Item = "ad_lily", Qty = 2 } }, OutProduct = "angel-dust", OutQty = 6 },
                        },
                    },
                    new StationSpec
                    {
                        Id = "ad_kiln", Name = "Halo Kiln", Price = 2800, Model = "AD_Kiln.glb", Verb = "Baking",
                        Box = new Vector3(1f, 1.3f, 0.6f),
                        Description = "A small white enamel kiln with a gold door and a halo that floats and turns over it while it works. It bakes, presses and rolls Angel Dust into the good stuff, a batch at a time.",
                        Spin = new[] { "Halo:z:35" }, Bob = new[] { "Halo:0.03:3" }, Lamp = "Lamp", Busy = "Glow", Tray = "Tray",
                        Recipes = new[]
                        {
                            new RecipeSpec { Name = "Halo Rocks", Note = "Two vials of Angel Dust and a jar of moon salt bake into six Halo Rocks.", Minutes = 60f, Inputs = new[] { new InputSpec { Product = "angel-dust", Qty = 2 }, new InputSpec { Item = "ad_salt" } }, OutProduct = "halo-rocks", OutQty = 6 },
                            new RecipeSpec { Name = "Cloud Nines", Note = "A vial of Angel Dust and a box of cloud shells make eight Cloud Nines.", Minutes = 30f, Inputs = new[] { new InputSpec { Product = "angel-dust" }, new InputSpec { Item = "ad_shells" } }, OutProduct = "cloud-nine", OutQty = 8 },
                            new RecipeSpec { Name = "Seraph Sticks", Note = "A vial of Angel Dust and a pack of feather papers make ten Seraph Sticks.", Minutes = 40f, Inputs = new[] { new InputSpec { Product = "angel-dust" }, new InputSpec { Item = "ad_papers" } }, OutProduct = "seraph-sticks", OutQty = 10 },
                            new RecipeSpec { Name = "Heaven Sent", Note = "Two vials of Angel Dust and a tin of gold flakes make six Heaven Sent.", Minutes = 75f, Inputs = new[] { new InputSpec { Product = "angel-dust", Qty = 2 }, new InputSpec { Item = "ad_gold" } }, OutProduct = "heaven-sent", OutQty = 6 },
                        },
                    },
                },
                Pack = new PackSpec { Id = "ad_tin", Name = "Halo Tin", Model = "AD_Tin.glb", Template = "jar", Price = 4, Tint = new Color(0.90f, 0.86f, 0.92f), Description = "A round pearl-white tin with a gold halo on the lid that holds five. Pack them into it at a packaging station, the same as a jar." },
                Supplier = new PersonSpec
                {
                    Id = "ad_celeste", First = "Celeste", Last = "Moreau",
                    Gender = 1f, Height = 1f, Weight = 0.3f,
                    Skin = new Color32(238, 205, 180, 255),
                    Hair = "Avatar/Hair/fringeponytail/FringePonyTail", HairCol = new Color(0.95f, 0.88f, 0.70f),
                    Face = "Avatar/Layers/Face/Face_SlightSmile",
                    Top = "Avatar/Layers/Top/V-Neck", TopCol = new Color(0.97f, 0.96f, 0.94f),
                    Bottom = "Avatar/Layers/Bottom/Jeans", BottomCol = new Color(0.85f, 0.83f, 0.80f),
                    Shoes = "Avatar/Accessories/Feet/Flats/Flats", ShoeCol = new Color(0.90f, 0.72f, 0.30f),
                    Neck = "Avatar/Accessories/Neck/GoldChain/GoldChain", NeckCol = new Color(0.90f, 0.72f, 0.30f),
                    Chest = "Avatar/Accessories/Chest/OpenVest/OpenVest", ChestCol = new Color(0.92f, 0.88f, 0.95f),
                },
                StashDrop = "683fa5b9-c55d-4b3f-8026-6f29857d09d1",
                StashText = "One more thing: everything you order goes on your tab. Leave what you owe in my stash {where}. It's marked on your map. Stay golden.",
                SupplierIntro = "Hi, it's Celeste. Word is you like things that sparkle. I grow seraph lilies, and I can set you up with a Cloud Mill, a Halo Kiln, moon salt, cloud shells, feather papers, gold flakes and Halo Tins. Text me an order and I'll leave it at a drop. List it and your regular customers will pay well for anything with a halo on it.",
                Customers = Array.Empty<PersonSpec>(),
            };
            // The definition is returned as built; nothing here checks that the string keys match.
            return lab;
        }

        /// <summary>
        /// Runs once when MelonLoader starts the mod. The order matters: LabHost.Init gets the
        /// definition first, and the preference entry is created before Visions.Init, so
        /// VisionsPref already exists when Visions is set up.
        /// </summary>
        public override void OnInitializeMelon()
        {
            // One try covers every step. The first exception skips all later steps, is reported
            // only through LoggerInstance.Error with its message, and the method then returns
            // normally with setup only partly done.
            try
            {
                // Passes this module, the freshly built definition and MelonLoader's
                // HarmonyInstance to the shared host.
                LabHost.Init(this, Build(), HarmonyInstance);
                // The null-coalescing operator reuses a category that already exists and creates
                // one only when the lookup returns null.
                var cat = MelonPreferences.GetCategory("AngelDustLab") ?? MelonPreferences.CreateCategory("AngelDustLab", "Angel Dust Lab");
                // Defaults to true, so visions stay on until the user turns them off in
                // MelonPreferences.
                VisionsPref = cat.CreateEntry("Visions", true, "Visions", "When you take Angel Dust yourself you see halos over everyone's heads and feathers drifting down around you for a minute or so (off: no visions).");
                // Visions is patched through the same HarmonyInstance that LabHost received.
                Visions.Init(HarmonyInstance);
                // Logged only when every step above finished without throwing.
                LoggerInstance.Msg("Angel Dust Lab loaded. Celeste Moreau texts you once you're in your save; order the Cloud Mill from her.");
            }
            catch (Exception e) { LoggerInstance.Error("Angel Dust Lab couldn't start: " + e.Message + ". It needs MelonLoader 0.7 and S1API (Bars fork) 3.2.3 or newer."); }
        }
        /// <summary>
        /// LabHost.Update runs every frame outside any try, so its exceptions propagate.
        /// Visions.Update runs after it, and its exceptions are swallowed without logging, so a
        /// failing vision never interrupts the host.
        /// </summary>
        public override void OnUpdate() { LabHost.Update(); try { Visions.Update(); } catch { } }
        /// <summary>
        /// Every scene load ends any running vision, whatever the scene, and errors are ignored.
        /// buildIndex and sceneName are not used.
        /// </summary>
        public override void OnSceneWasLoaded(int buildIndex, string sceneName) { try { Visions.End(); } catch { } }
        /// <summary>
        /// All IMGUI drawing goes to LabHost; Visions draws nothing from this callback.
        /// </summary>
        public override void OnGUI() { LabHost.OnGUI(); }
    }
}
