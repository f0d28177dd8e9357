/*
 * Describes a whole production chain as one LabDef data object and hands it to LabHost. The mod
 * itself holds no game logic beyond that. Build fills in products, buyable items, two crafting
 * stations, a pack, a supplier and dead-drop text. The helpers Vape, Terp and Fill stamp out the
 * repeated shapes, so each flavour differs only in key, name, colour, price and properties.
 * OnInitializeMelon passes the built definition and the Harmony instance to LabHost.Init. The
 * per-frame and GUI callbacks forward to LabHost unconditionally, even when Init threw.
 */
using System;
using MelonLoader;
using UnityEngine;
using S1API.Products;
using S1API.Properties;
using S1API.Properties.Interfaces;
using S1API.Map;
using DordeTia;

namespace VapeLabMod
{
    public sealed class VapeCore : MelonMod
    {
        /// <summary>
        /// A getter rather than a field, so each read builds a new Color value; Build reads it once
        /// for the accent.
        /// </summary>
        static Color Teal { get { return new Color(0.16f, 0.78f, 0.78f); } }

        /// <summary>
        /// Builds a fresh LabDef on every call. The parts are linked only by matching strings:
        /// product keys such as "live-rosin" reappear in recipe OutProduct and InputSpec.Product,
        /// and item ids reappear in InputSpec.Item. Renaming one side without the other breaks the
        /// link.
        /// </summary>
        internal static LabDef Build()
        {
            var m = new LabDef();
            m.Title = "Vape Lab"; m.Folder = "VapeLab"; m.Prefix = "vl_"; m.Ns = "eldelio.vapelab";
            m.Short = "vapes"; m.KindName = "Vapes"; m.Accent = Teal;
            m.Compat = DrugType.Marijuana; m.InputType = DrugType.Marijuana; m.InputName = "weed"; m.Template = "ogkush";
            m.Region = Region.Westville; m.DevKey = KeyCode.Comma; m.DevRow = 0;

            // Live Rosin is the only entry marked Base; the four vapes come from Vape, which never
            // sets it.
            m.Products = new ProductSpec[]
            {
                new ProductSpec { Key = "live-rosin", Name = "Live Rosin", Base = true, Price = 95f, Addictiveness = 0.25f,
                    Model = "VL_Rosin.glb", IconEuler = new Vector3(35f, 20f, 0f), BagScale = 0.9f,
                    Properties = new PropertyBase[] { Property.Euphoric, Property.Focused, Property.Calming },
                    Description = "Golden, sticky rosin pressed from your own weed. Sell it as it is, or fill vape carts with it." },
                Vape("mango-haze", "Mango Haze Vape", 80f, new Color(1.00f, 0.58f, 0.08f), "Ripe mango over a smooth, sunny high.",
                    Property.TropicThunder, Property.Euphoric, Property.Energizing),
                Vape("blue-razz", "Blue Razz Ice Vape", 85f, new Color(0.15f, 0.42f, 1.00f), "Sour blue raspberry with an icy finish that wakes you right up.",
                    Property.Electrifying, Property.Refreshing, Property.Focused),
                Vape("mint-frost", "Mint Frost Vape", 75f, new Color(0.40f, 0.95f, 0.68f), "Cool mint and a clear head.",
                    Property.Refreshing, Property.Calming, Property.BrightEyed),
                Vape("strawberry-cloud", "Strawberry Cloud Vape", 90f, new Color(1.00f, 0.28f, 0.45f), "Sweet strawberry clouds and a mellow, easy float.",
                    Property.Euphoric, Property.Calming, Property.Sneaky),
            };

            // Every item id starts with the same "vl_" text as Prefix. Each terpene id must equal
            // the terp argument given to Fill further down.
            m.Items = new ItemDef[]
            {
                new ItemDef { Id = "vl_filterbags", Name = "Rosin Filter Bags", Price = 15f, Stack = 20,
                    Model = "VL_Bags.glb", Color = new Color(0.90f, 0.88f, 0.80f),
                    Description = "A pack of fine mesh filter bags for the Rosin Press. One pack presses one batch." },
                new ItemDef { Id = "vl_cart", Name = "Empty Vape Cart", Price = 4f, Stack = 50,
                    Model = "VL_Cart.glb", Color = new Color(0.80f, 0.85f, 0.88f), IconTilt = new Vector3(0f, 0f, 30f), IconCopies = 3,
                    Description = "An empty glass vape cartridge on a slim battery. The Cart Filling Station fills ten a batch." },
                Terp("vl_terp_mango", "Mango Terpenes", new Color(1.00f, 0.58f, 0.08f)),
                Terp("vl_terp_razz", "Blue Razz Terpenes", new Color(0.15f, 0.42f, 1.00f)),
                Terp("vl_terp_mint", "Mint Terpenes", new Color(0.40f, 0.95f, 0.68f)),
                Terp("vl_terp_straw", "Strawberry Terpenes", new Color(1.00f, 0.28f, 0.45f)),
            };

            // One press batch turns 5 weed and 1 filter bag into 3 Live Rosin in 60 minutes. That
            // is exactly the rosin one filling batch consumes, so 5 weed ends up as 10 vapes.
            m.Stations = new StationSpec[]
            {
                new StationSpec
                {
                    // Bob and Slide pack a part name and two numbers into one colon-separated
                    // string, so their format must be kept when editing.
                    Id = "vl_press", Name = "Rosin Press", Price = 1800f, Model = "VL_Press.glb", Verb = "Pressing", Busy = "Heat",
                    Box = new Vector3(0.8f, 1.32f, 0.62f),
                    Bob = new[] { "Platen:0.035:2.6" }, Lamp = "Lamp", Tray = "Tray",
                    Description = "A heated rosin press on a steel cart. Load five of your weed and a pack of filter bags and it presses three Live Rosin, as good as the weed that went in.",
                    Recipes = new[] { new RecipeSpec { Name = "Live Rosin", Note = "Presses your weed (any strain, loose or packed) into golden Live Rosin.",
                        Inputs = new[] { new InputSpec { AnyOfType = true, Qty = 5, Label = "Weed (any strain)" }, new InputSpec { Item = "vl_filterbags", Qty = 1 } },
                        OutProduct = "live-rosin", OutQty = 3, Minutes = 60f }
                    }
                },
                new StationSpec
                {
                    Id = "vl_filler", Name = "Cart Filling Station", Price = 2600f, Model = "VL_Filler.glb", Verb = "Filling", Busy = "Glow",
                    Box = new Vector3(1.5f, 1.05f, 0.7f),
                    Slide = new[] { "Head:0.32:2.2" }, Lamp = "Lamp", Tray = "Rack",
                    Description = "A bench with a heated dispenser that fills vape carts ten at a time. Load Live Rosin, empty carts and a bottle of terpenes for the flavour.",
                    Recipes = new[]
                    {
                        Fill("Mango Haze", "mango-haze", "vl_terp_mango"), Fill("Blue Razz Ice", "blue-razz", "vl_terp_razz"),
                        Fill("Mint Frost", "mint-frost", "vl_terp_mint"), Fill("Strawberry Cloud", "strawberry-cloud", "vl_terp_straw")
                    }
                },
            };

            // The pack points at the "jar" template by name instead of defining its own.
            m.Pack = new PackSpec { Id = "vl_box", Name = "Vape Box", Model = "VL_Box.glb", Template = "jar", Price = 5f, Tint = new Color(0.08f, 0.32f, 0.34f),
                Description = "A slim retail box that holds five vapes. Pack vapes into it at a packaging station, the same as a jar." };

            // Appearance fields are resource path strings paired with colours. Skin uses Color32
            // bytes, while the other colours are float Color values.
            m.Supplier = new PersonSpec
            {
                Id = "vl_skye", First = "Skye", Last = "Vance", Gender = 1f, Height = 1.00f, Weight = 0.35f,
                Skin = new Color32(232, 196, 170, 255),
                Hair = "Avatar/Hair/messybob/MessyBob", HairCol = new Color(0.12f, 0.62f, 0.62f),
                Face = "Avatar/Layers/Face/Face_SmugPout",
                Top = "Avatar/Layers/Top/V-Neck", TopCol = new Color(0.06f, 0.06f, 0.07f),
                Bottom = "Avatar/Layers/Bottom/CargoPants", BottomCol = new Color(0.30f, 0.31f, 0.30f),
                Shoes = "Avatar/Accessories/Feet/CombatBoots/CombatBoots", ShoeCol = new Color(0.08f, 0.08f, 0.08f),
                Chest = "Avatar/Accessories/Chest/CollarJacket/CollarJacket", ChestCol = new Color(0.10f, 0.35f, 0.36f),
            };
            m.StashDrop = "3ed706ba-458d-44b5-95cd-d65e4a699043";
            // The {where} token is literal text, not C# interpolation, since the string has no $
            // prefix.
            m.StashText = "Forgot to say: whatever you order goes on your tab. Leave what you owe in my stash {where}. It's marked on your map.";
            m.SupplierIntro = "Hey, it's Skye. Word is you grow good weed. I kit out vape labs: a Rosin Press, a Cart Filling Station, filter bags, empty carts, terpenes and Vape Boxes. Text me an order and I'll leave it at a dead drop. Press your weed into Live Rosin, fill carts with it and my crowd in Westville will buy every vape you make.";
            // An empty array rather than null, so there are no extra customers to define.
            m.Customers = new PersonSpec[0];
            return m;
        }

        /// <summary>
        /// Shared shape for every vape: same model, addictiveness 0.30, icon angle, bag scale and
        /// three jar offsets. The fixed sentence about Live Rosin is appended to the blurb. For
        /// example, Vape("mint-frost", …, 75f, …) gives Price 75 and Description "Cool mint and a
        /// clear head. A vape cart filled with Live Rosin pressed from your own weed." props is
        /// params, so callers list properties inline.
        /// </summary>
        static ProductSpec Vape(string key, string name, float price, Color tint, string blurb, params PropertyBase[] props)
        {
            return new ProductSpec { Key = key, Name = name, Price = price, Tint = tint, Model = "VL_Pen.glb", Properties = props, Addictiveness = 0.30f,
                Description = blurb + " A vape cart filled with Live Rosin pressed from your own weed.",
                IconEuler = new Vector3(-40f, 70f, 0f), BagScale = 0.55f, JarEuler = new Vector3(-90f, 0f, 0f),
                Jar = new[] { new Vector3(-0.018f, 0.045f, 0f), new Vector3(0.016f, 0.045f, 0.012f), new Vector3(0.006f, 0.045f, -0.02f) } };
        }

        /// <summary>
        /// Sets both Color and Tint to the same flavour colour. Every terpene costs 30 and stacks
        /// to 20.
        /// </summary>
        static ItemDef Terp(string id, string name, Color c)
        {
            return new ItemDef { Id = id, Name = name, Price = 30f, Stack = 20, Model = "VL_Terp.glb", Color = c, Tint = c,
                Description = "A dropper bottle of food-grade terpenes. One bottle flavours a batch of ten carts at the Cart Filling Station." };
        }

        /// <summary>
        /// Every fill recipe takes 3 Live Rosin, 10 empty carts and 1 bottle of the given terpene.
        /// It yields 10 of the named vape in 90 minutes. Only the terpene and the output product
        /// change between flavours.
        /// </summary>
        static RecipeSpec Fill(string name, string product, string terp)
        {
            return new RecipeSpec { Name = name, Note = "Fills ten carts with Live Rosin and terpenes. The vapes are as good as the rosin.",
                Inputs = new[] { new InputSpec { Product = "live-rosin", Qty = 3 }, new InputSpec { Item = "vl_cart", Qty = 10 }, new InputSpec { Item = terp, Qty = 1 } },
                OutProduct = product, OutQty = 10, Minutes = 90f };
        }

        public override void OnInitializeMelon()
        {
            // Any exception from Build or LabHost.Init is caught and logged with its message. The
            // mod stays loaded instead of failing MelonLoader's init.
            try
            {
                LabHost.Init(this, Build(), HarmonyInstance);
                LoggerInstance.Msg("Vape Lab loaded. Skye Vance texts you once you're in your save; order the gear from her.");
            }
            catch (Exception e) { LoggerInstance.Error("Vape Lab couldn't start: " + e.Message + ". It needs MelonLoader 0.7 and S1API (Bars fork) 3.2.3 or newer."); }
        }
        /// <summary>
        /// These forward every frame whether or not Init succeeded.
        /// </summary>
        public override void OnUpdate() { LabHost.Update(); }
        public override void OnGUI() { LabHost.OnGUI(); }
    }
}
