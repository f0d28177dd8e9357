/*
 * Defines a brewing mod for MelonLoader: Build assembles one LabDef holding twelve drink products,
 * fifteen ingredient items, seven crafting stations with their recipes, a pack container and a
 * supplier character, and passes it to LabHost.Init with the mod and its Harmony instance. The
 * small factory helpers only fill spec objects, so every product key and item id that a recipe
 * names must match an entry declared in the same definition. Recipes chain across stations: Sugar
 * Wash and Grain Mash items from the bucket feed the two stills, and New-Make Spirit from the pot
 * still feeds the barrel. The Hard Cider, Vodka and Moonshine products are themselves inputs to
 * later recipes. MelonLoader's callbacks drive the rest: initialisation builds and registers once,
 * each frame runs LabHost.Update and then BrewEnv.ApplyRankLocks, and each GUI call is forwarded
 * to LabHost.
 */
using System;
using UnityEngine;
using MelonLoader;
using HarmonyLib;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Clothing;
using DordeTia;
using p = S1API.Properties.Property;
using S1API.Products;

[assembly: MelonInfo(typeof(HomeBrewMod.BrewCore), "Home Brew", "1.0.0", "EldeLio")]

namespace HomeBrewMod
{
    // Home Brew: twelve drinks and a full brewery on DordeTia.
    //  - Fermenting trio: Jug Fermenter (Kilju, Kvass, Hard Cider, Mead, rough Berry Wine),
    //    Fermenting Bucket (bigger batches, Sugar Wash, Grain Mash) and Glass Carboy (slow clean
    //    Red Wine, Berry Wine, Mead, Hard Cider).
    //  - Chest Freezer: Applejack by freeze-jacking.
    //  - Copper Pot Still: Moonshine from Sugar Wash, whiskey from Grain Mash.
    //  - Reflux Column Still: Vodka, Gin and double-run Everclear.
    //  - Oak Barrel: new-make spirit ages into Barrel-Aged Whiskey.
    public sealed class BrewCore : MelonMod
    {
        /// <summary>
        /// Expression-bodied property, so each read builds a fresh Color value; Build uses it as
        /// the definition's Accent.
        /// </summary>
        static Color Amber => new Color(0.85f, 0.55f, 0.15f);

        /// <summary>
        /// Fills a ProductSpec from positional arguments and gives every product the same IconEuler
        /// of (12, 30, 0). Because props is params, a call may list any number of properties,
        /// including none; Everclear passes four. The key argument is what recipes later name as
        /// OutProduct or through InP, so changing a key means changing those references too.
        /// </summary>
        static ProductSpec P(string key, string name, float price, float addict, string model,
            Color tint, string desc, params S1API.Properties.Interfaces.PropertyBase[] props)
            => new ProductSpec
            {
                Key = key, Name = name, Price = price, Addictiveness = addict, Model = model, Tint = tint,
                Description = desc, Properties = props, IconEuler = new Vector3(12f, 30f, 0f)
            };

        /// <summary>
        /// Builds an ItemDef; the id is what In() and RI() refer to. Tint stays null unless a
        /// seventh argument is given, so items such as Sugar or Honey have a Color but no Tint.
        /// Stack falls back to 20, and no call in Build overrides it, so every item here stacks to
        /// 20.
        /// </summary>
        static ItemDef I(string id, string name, float price, string model, Color color, string desc,
            Color? tint = null, int stack = 20)
            => new ItemDef { Id = id, Name = name, Price = price, Model = model, Color = color, Tint = tint, Stack = stack, Description = desc };

        /// <summary>
        /// Recipe input that names an ingredient item by id, for example In("br_sugar", 2) consumes
        /// two Sugar; the quantity defaults to one.
        /// </summary>
        static InputSpec In(string item, int qty = 1) => new InputSpec { Item = item, Qty = qty };
        /// <summary>
        /// Recipe input that names a product by key rather than an item, which is how finished
        /// drinks feed later steps: InP("hard-cider", 4) takes four bottles of the Hard Cider
        /// product.
        /// </summary>
        static InputSpec InP(string product, int qty = 1) => new InputSpec { Product = product, Qty = qty };

        /// <summary>
        /// Recipe whose output is a product with an explicit Quality. In this file that value runs
        /// from 1 (jug) up to 4 (best reflux and barrel runs). Minutes is the duration: the barrel
        /// recipes pass 1440, which is 24 × 60 and matches their "in a day" notes.
        /// </summary>
        static RecipeSpec R(string name, string note, float minutes, string outProduct, int qty, int quality, params InputSpec[] inputs)
            => new RecipeSpec { Name = name, Note = note, Minutes = minutes, OutProduct = outProduct, OutQty = qty, Quality = quality, Inputs = inputs };

        /// <summary>
        /// Same as R but the output is an item id (OutItem) instead of a product. No Quality is
        /// set, so it keeps RecipeSpec's default. Used for the intermediates Sugar Wash, Grain Mash
        /// and New-Make Spirit, which other stations then consume through In().
        /// </summary>
        static RecipeSpec RI(string name, string note, float minutes, string outItem, int qty, params InputSpec[] inputs)
            => new RecipeSpec { Name = name, Note = note, Minutes = minutes, OutItem = outItem, OutQty = qty, Inputs = inputs };

        /// <summary>
        /// Builds a new, complete LabDef on each call; OnInitializeMelon calls it once and passes
        /// the result straight to LabHost.Init.
        /// </summary>
        internal static LabDef Build()
        {
            // All mod-owned ids in this definition (items, stations, the pack and the supplier)
            // start with the Prefix value "br_", while product keys such as "kilju" do not.
            // FinishQuality receives BrewEnv.Adjust as a method group; it is not invoked here.
            // Customers is an empty array rather than null. StashText keeps the literal {where}
            // token, which Build does not replace. StashDrop is an identifier string passed
            // through unchanged.
            var d = new LabDef
            {
                Title = "Home Brew",
                Folder = "HomeBrew",
                Prefix = "br_",
                Ns = "eldelio.homebrew",
                Short = "brew",
                KindName = "Home Brew",
                Accent = Amber,
                Compat = DrugType.Marijuana,
                InputType = DrugType.Marijuana,
                InputName = "brew",
                Template = "ogkush",
                Region = S1API.Map.Region.Northtown,
                DevKey = KeyCode.Return,
                DevRow = 9,
                Products = new[]
                {
                    P("kilju", "Kilju", 14f, 0.15f, "BR_Jug.glb", new Color(0.9f, 0.82f, 0.45f),
                        "Finnish sugar wine: sugar, water and yeast, nothing else. Cloudy, strong and cheap. Made in a jug fermenter.",
                        p.Disorienting, p.Euphoric),
                    P("kvass", "Kvass", 12f, 0.10f, "BR_SwingTop.glb", new Color(0.45f, 0.25f, 0.1f),
                        "A dark, lightly fizzy brew made from soaked rye bread, sugar and yeast. Tastes like bread you can drink.",
                        p.Refreshing, p.Calming),
                    P("hard-cider", "Hard Cider", 18f, 0.15f, "BR_SwingTop.glb", new Color(0.9f, 0.68f, 0.25f),
                        "Apple juice fermented dry and bottled with a swing top. Crisp, golden and easy to sell.",
                        p.Refreshing, p.Euphoric),
                    P("mead", "Mead", 32f, 0.2f, "BR_SwingTop.glb", new Color(0.86f, 0.55f, 0.12f),
                        "Honey wine, the oldest drink there is. Sweet, smooth and stronger than it tastes.",
                        p.Euphoric, p.Calming),
                    P("berry-wine", "Berry Wine", 30f, 0.2f, "BR_WineBottle.glb", new Color(0.55f, 0.08f, 0.25f),
                        "Deep red wine from mixed berries, corked and foiled.",
                        p.Calming, p.Euphoric),
                    P("red-wine", "Red Wine", 45f, 0.2f, "BR_WineBottle.glb", new Color(0.38f, 0.04f, 0.12f),
                        "A proper grape red, fermented slow in a glass carboy. The good stuff.",
                        p.Calming, p.ThoughtProvoking),
                    P("applejack", "Applejack", 58f, 0.3f, "BR_Mason.glb", new Color(0.78f, 0.42f, 0.1f),
                        "Hard cider frozen until the water turns to ice and the strong stuff is left behind. Old American freeze-jacked apple brandy.",
                        p.Euphoric, p.Sedating, p.Energizing),
                    P("moonshine", "Moonshine", 55f, 0.35f, "BR_Mason.glb", new Color(0.92f, 0.92f, 0.86f),
                        "Clear corn liquor from a copper pot still, in a mason jar. Burns all the way down.",
                        p.Disorienting, p.Euphoric, p.Sedating),
                    P("vodka", "Vodka", 62f, 0.3f, "BR_Liquor.glb", new Color(0.9f, 0.92f, 0.88f),
                        "Clean, neutral vodka run through the reflux column and cut to bottle strength.",
                        p.Euphoric, p.Focused),
                    P("gin", "Gin", 72f, 0.3f, "BR_Liquor.glb", new Color(0.82f, 0.9f, 0.86f),
                        "Vodka vapour run through a basket of juniper and botanicals. Piney, bright and dangerous.",
                        p.Refreshing, p.Euphoric, p.ThoughtProvoking),
                    P("whiskey", "Barrel-Aged Whiskey", 100f, 0.35f, "BR_Whiskey.glb", new Color(0.62f, 0.3f, 0.07f),
                        "New-make spirit aged in an oak barrel until it turns amber. Smooth, smoky and worth the wait.",
                        p.Calming, p.Euphoric, p.Sedating),
                    P("everclear", "Everclear", 120f, 0.45f, "BR_Liquor.glb", new Color(0.95f, 0.95f, 0.97f),
                        "Grain spirit run twice through the column until it is near pure alcohol. Do not drink it straight.",
                        p.Disorienting, p.Energizing, p.Euphoric, p.Toxic),
                },
                Items = new[]
                {
                    I("br_sugar", "Sugar", 5f, "BR_Sugar.glb", new Color(0.9f, 0.9f, 0.95f), "A paper sack of white sugar. The yeast eats it and makes alcohol."),
                    I("br_yeast", "Bread Yeast", 3f, "BR_Yeast.glb", new Color(0.85f, 0.65f, 0.15f), "A packet of baker's yeast. It works, but gives a rougher brew. Fine for Kilju, Kvass and jug ferments.", new Color(0.85f, 0.65f, 0.15f)),
                    I("br_wineyeast", "Wine Yeast", 7f, "BR_Yeast.glb", new Color(0.6f, 0.1f, 0.2f), "A packet of proper wine yeast. Cleaner, stronger ferments: needed for wine and mead in the bucket and carboy.", new Color(0.6f, 0.1f, 0.2f)),
                    I("br_turbo", "Turbo Yeast", 10f, "BR_Yeast.glb", new Color(0.12f, 0.12f, 0.14f), "Distiller's turbo yeast with nutrients. Ferments a sugar wash or grain mash fast and strong, ready for the still.", new Color(0.12f, 0.12f, 0.14f)),
                    I("br_honey", "Honey", 14f, "BR_Honey.glb", new Color(0.86f, 0.55f, 0.12f), "A jar of wildflower honey, for mead."),
                    I("br_rye", "Rye Bread", 5f, "BR_RyeBread.glb", new Color(0.32f, 0.18f, 0.08f), "A dark rye loaf. Soak it in hot water for Kvass."),
                    I("br_juice", "Apple Juice", 6f, "BR_Juice.glb", new Color(0.85f, 0.6f, 0.15f), "A bottle of pressed apple juice, for Hard Cider.", new Color(0.85f, 0.6f, 0.15f)),
                    I("br_berries", "Mixed Berries", 8f, "BR_Berries.glb", new Color(0.35f, 0.06f, 0.35f), "A punnet of blackberries, raspberries and blueberries, for Berry Wine.", new Color(0.3f, 0.05f, 0.35f)),
                    I("br_grapes", "Wine Grapes", 12f, "BR_Grapes.glb", new Color(0.3f, 0.07f, 0.25f), "A bunch of dark wine grapes, for Red Wine."),
                    I("br_corn", "Cracked Corn", 6f, "BR_Sack.glb", new Color(0.9f, 0.75f, 0.2f), "A sack of cracked corn for a grain mash. Moonshine and whiskey start here.", new Color(0.9f, 0.72f, 0.2f)),
                    I("br_barley", "Malted Barley", 9f, "BR_Sack.glb", new Color(0.65f, 0.45f, 0.2f), "A sack of malted barley. Its enzymes turn the corn's starch into sugar in a grain mash.", new Color(0.62f, 0.4f, 0.18f)),
                    I("br_botanicals", "Juniper Botanicals", 16f, "BR_Botanicals.glb", new Color(0.15f, 0.18f, 0.35f), "Juniper berries, coriander and citrus peel for the gin basket."),
                    I("br_wash", "Sugar Wash", 8f, "BR_Wash.glb", new Color(0.85f, 0.78f, 0.5f), "A jug of fermented sugar wash, ready for a still. Made in a Fermenting Bucket.", new Color(0.85f, 0.78f, 0.5f)),
                    I("br_mash", "Grain Mash", 10f, "BR_Wash.glb", new Color(0.7f, 0.55f, 0.25f), "A jug of fermented corn and barley mash. Run it through the Copper Pot Still.", new Color(0.66f, 0.5f, 0.22f)),
                    I("br_newmake", "New-Make Spirit", 30f, "BR_Mason.glb", new Color(0.92f, 0.92f, 0.86f), "Clear unaged whiskey straight off the pot still. Age it in an Oak Barrel.", new Color(0.92f, 0.92f, 0.86f)),
                },
                Stations = new[]
                {
                    new StationSpec
                    {
                        // Station ids such as this one are the same strings listed in Locks with a
                        // rank tier; br_jugrack is not listed there, so that table puts no rank on
                        // it. All jug recipes output quality 1 and use bread yeast. Worked example
                        // for Kilju: two Sugar at 5 plus one Bread Yeast at 3 cost 13 and, after
                        // 300 minutes, give four Kilju at a product price of 14 each, 56 in total.
                        Id = "br_jugrack", Name = "Jug Fermenter", Price = 150f, Model = "BR_JugRack.glb",
                        Verb = "Fermenting", Box = new Vector3(0.75f, 0.5f, 0.42f),
                        Description = "Three 2 L bottles in a crate, each under a balloon held on with a rubber band: the balloon blows up while it ferments and goes limp when it's done. Rough but cheap. Keep it somewhere dark and warm (70-80 F) for better quality.",
                        Busy = "Balloons", Tray = "Ready",
                        Recipes = new[]
                        {
                            R("Kilju", "Two sacks of sugar and a packet of bread yeast make four jugs of Kilju.", 300, "kilju", 4, 1, In("br_sugar", 2), In("br_yeast")),
                            R("Kvass", "Two rye loaves, a sack of sugar and bread yeast make four bottles of Kvass.", 240, "kvass", 4, 1, In("br_rye", 2), In("br_sugar"), In("br_yeast")),
                            R("Hard Cider", "Two bottles of apple juice and bread yeast make three bottles of Hard Cider.", 360, "hard-cider", 3, 1, In("br_juice", 2), In("br_yeast")),
                            R("Mead", "A jar of honey and bread yeast make two bottles of Mead.", 480, "mead", 2, 1, In("br_honey"), In("br_yeast")),
                            R("Rough Berry Wine", "Two punnets of berries, a sack of sugar and bread yeast make two bottles of rough Berry Wine.", 480, "berry-wine", 2, 1, In("br_berries", 2), In("br_sugar"), In("br_yeast")),
                        },
                    },
                    new StationSpec
                    {
                        Id = "br_bucket", Name = "Fermenting Bucket", Price = 900f, Model = "BR_Bucket.glb",
                        Verb = "Fermenting", Box = new Vector3(0.6f, 0.7f, 0.6f), Bob = new[] { "Cap:0.006:2.5" },
                        Description = "A food-grade 6 gallon bucket with a lid, an airlock and a tap. Bigger batches and cleaner ferments than the jugs, and it makes sugar wash and grain mash for a still. Unlocks at Hoodlum. Dark and 70-80 F is best.",
                        Busy = "Bubbles", Tray = "Ready",
                        Recipes = new[]
                        {
                            R("Hard Cider", "Four bottles of apple juice and wine yeast make seven bottles of Hard Cider.", 360, "hard-cider", 7, 2, In("br_juice", 4), In("br_wineyeast")),
                            R("Mead", "Two jars of honey and wine yeast make five bottles of Mead.", 600, "mead", 5, 2, In("br_honey", 2), In("br_wineyeast")),
                            R("Berry Wine", "Three punnets of berries, a sack of sugar and wine yeast make four bottles of Berry Wine.", 600, "berry-wine", 4, 2, In("br_berries", 3), In("br_sugar"), In("br_wineyeast")),
                            R("Big Batch Kilju", "Four sacks of sugar and turbo yeast make eight jugs of stronger Kilju.", 300, "kilju", 8, 2, In("br_sugar", 4), In("br_turbo")),
                            R("Big Batch Kvass", "Four rye loaves, a sack of sugar and bread yeast make eight bottles of Kvass.", 240, "kvass", 8, 2, In("br_rye", 4), In("br_sugar"), In("br_yeast")),
                            R("Bucket Red Wine", "Five bunches of grapes and wine yeast make five bottles of Red Wine, quicker but rougher than the carboy.", 480, "red-wine", 5, 2, In("br_grapes", 5), In("br_wineyeast")),
                            RI("Sugar Wash", "Three sacks of sugar and turbo yeast ferment two jugs of Sugar Wash for the still.", 240, "br_wash", 2, In("br_sugar", 3), In("br_turbo")),
                            RI("Grain Mash", "Two sacks of corn, a sack of malted barley and turbo yeast make two jugs of Grain Mash.", 300, "br_mash", 2, In("br_corn", 2), In("br_barley"), In("br_turbo")),
                        },
                    },
                    new StationSpec
                    {
                        Id = "br_carboy", Name = "Glass Carboy", Price = 1800f, Model = "BR_Carboy.glb",
                        Verb = "Fermenting", Box = new Vector3(0.45f, 0.9f, 0.45f),
                        Description = "A 6 gallon glass carboy on a dolly with an S-bubbler. Slow, clean ferments: the best wine and mead come out of here. Unlocks at Peddler. Keep it in the dark at 70-80 F.",
                        Busy = "Bubbles", Tray = "Ready",
                        Recipes = new[]
                        {
                            R("Red Wine", "Four bunches of grapes and wine yeast make five bottles of Red Wine.", 720, "red-wine", 5, 3, In("br_grapes", 4), In("br_wineyeast")),
                            R("Berry Wine", "Four punnets of berries, sugar and wine yeast make six bottles of Berry Wine.", 600, "berry-wine", 6, 3, In("br_berries", 4), In("br_sugar"), In("br_wineyeast")),
                            R("Mead", "Three jars of honey and wine yeast make eight bottles of fine Mead.", 840, "mead", 8, 3, In("br_honey", 3), In("br_wineyeast")),
                            R("Hard Cider", "Five bottles of apple juice and wine yeast make nine bottles of Hard Cider.", 420, "hard-cider", 9, 3, In("br_juice", 5), In("br_wineyeast")),
                        },
                    },
                    new StationSpec
                    {
                        Id = "br_freezer", Name = "Chest Freezer", Price = 1400f, Model = "BR_Freezer.glb",
                        Verb = "Freezing", Box = new Vector3(1.1f, 0.85f, 0.62f),
                        Description = "A chest freezer for freeze-jacking: freeze hard cider, the water turns to ice and you pour off the strong stuff. Turns cider into Applejack. Unlocks at Peddler.",
                        Lamp = "Lamp", Busy = "Frost", Tray = "Ready",
                        Recipes = new[]
                        {
                            R("Applejack", "Four bottles of Hard Cider freeze down to two jars of Applejack.", 240, "applejack", 2, 2, InP("hard-cider", 4)),
                        },
                    },
                    new StationSpec
                    {
                        Id = "br_potstill", Name = "Copper Pot Still", Price = 4500f, Model = "BR_PotStill.glb",
                        Verb = "Distilling", Box = new Vector3(1.3f, 1.1f, 0.6f),
                        Description = "A copper onion-pot still on a propane burner, with a swan neck down to a worm in a barrel of cold water. Makes moonshine from sugar wash and new-make whiskey from grain mash. Unlocks at Hustler.",
                        Lamp = "Flame", Busy = "Drip", Tray = "Ready",
                        Recipes = new[]
                        {
                            R("Sugar Shine", "Two jugs of Sugar Wash run down to two jars of Moonshine.", 180, "moonshine", 2, 2, In("br_wash", 2)),
                            R("Corn Moonshine", "Two jugs of Grain Mash make three jars of smoother corn Moonshine.", 240, "moonshine", 3, 3, In("br_mash", 2)),
                            RI("New-Make Whiskey", "Two jugs of Grain Mash make two jars of New-Make Spirit for the barrel.", 240, "br_newmake", 2, In("br_mash", 2)),
                            R("Apple Brandy", "Four bottles of Hard Cider run through the pot still make three jars of Applejack (stronger and cleaner than freezing).", 240, "applejack", 3, 3, InP("hard-cider", 4)),
                            R("Pot-Still Gin", "Two bottles of Vodka redistilled with a jar of botanicals make two bottles of Gin.", 180, "gin", 2, 3, InP("vodka", 2), In("br_botanicals")),
                        },
                    },
                    new StationSpec
                    {
                        Id = "br_reflux", Name = "Reflux Column Still", Price = 8500f, Model = "BR_Reflux.glb",
                        Verb = "Distilling", Box = new Vector3(0.6f, 1.9f, 0.6f),
                        Description = "A stainless keg boiler under a tall copper-packed column with a cooling coil. Strips everything but alcohol: vodka, gin through the botanical basket, and Everclear on a second run. Unlocks at Bagman.",
                        Lamp = "Lamp", Busy = "Drip", Tray = "Ready",
                        Recipes = new[]
                        {
                            R("Vodka", "Three jugs of Sugar Wash make three bottles of Vodka.", 240, "vodka", 3, 3, In("br_wash", 3)),
                            R("Gin", "Two jugs of Sugar Wash and a jar of botanicals make two bottles of Gin.", 240, "gin", 2, 3, In("br_wash", 2), In("br_botanicals")),
                            R("Everclear", "Three bottles of Vodka run again make two bottles of Everclear.", 300, "everclear", 2, 4, InP("vodka", 3)),
                            R("Grain Vodka", "Three jugs of Grain Mash make three bottles of smoother grain Vodka.", 300, "vodka", 3, 4, In("br_mash", 3)),
                            R("Straight Everclear", "Five jugs of Sugar Wash stripped twice in one long run make two bottles of Everclear.", 420, "everclear", 2, 3, In("br_wash", 5)),
                        },
                    },
                    new StationSpec
                    {
                        Id = "br_barrel", Name = "Oak Barrel", Price = 2500f, Model = "BR_Barrel.glb",
                        Verb = "Aging", Box = new Vector3(0.9f, 0.8f, 0.6f),
                        Description = "A charred white-oak barrel on a cradle. Pour in new-make spirit and leave it a day: it comes out amber Barrel-Aged Whiskey. Unlocks at Hustler.",
                        Busy = "Chalk", Tray = "Ready",
                        Recipes = new[]
                        {
                            R("Barrel-Aged Whiskey", "Three jars of New-Make Spirit age into three bottles of whiskey in a day.", 1440, "whiskey", 3, 4, In("br_newmake", 3)),
                            R("Aged Corn Whiskey", "Four jars of Moonshine aged in the barrel make three bottles of whiskey.", 1440, "whiskey", 3, 3, InP("moonshine", 4)),
                        },
                    },
                },
                Pack = new PackSpec { Id = "br_case", Name = "Six-Pack Carrier", Model = "BR_Case.glb", Template = "jar", Price = 3f, Tint = new Color(0.55f, 0.3f, 0.1f), Description = "A cardboard carrier that holds five bottles, jugs or jars. Pack them into it at a packaging station, the same as a jar." },
                Supplier = new PersonSpec
                {
                    Id = "br_earl", First = "Earl", Last = "Haskins", Gender = 0f, Height = 1f, Weight = 0.7f,
                    Skin = new Color32(222, 178, 146, 255), Hair = "Avatar/Hair/balding/Balding", HairCol = new Color(0.82f, 0.8f, 0.76f),
                    Face = "Avatar/Layers/Face/Face_SlightSmile",
                    Top = "Avatar/Layers/Top/FlannelButtonUp", TopCol = new Color(0.20f, 0.32f, 0.20f),
                    Bottom = "Avatar/Layers/Bottom/Jeans", BottomCol = new Color(0.18f, 0.20f, 0.28f),
                    Shoes = "Avatar/Accessories/Feet/CombatBoots/CombatBoots", ShoeCol = new Color(0.30f, 0.20f, 0.10f),
                    Head = "Avatar/Accessories/Head/PorkpieHat/PorkpieHat", HeadCol = new Color(0.25f, 0.20f, 0.14f),
                    Chest = "Avatar/Accessories/Chest/OpenVest/OpenVest", ChestCol = new Color(0.35f, 0.25f, 0.12f),
                },
                StashDrop = "86835825-f5f8-454d-9c74-c31e257f9cc2",
                StashText = "Settle up at my stash {where} when you've got the cash. It's on your map.",
                SupplierIntro = "Earl Haskins. My granddaddy ran shine and so did I. Start small: get a Jug Fermenter, sugar and yeast and make yourself some Kilju. As you come up I'll sell you a bucket, a glass carboy, a chest freezer for applejack, a copper pot still, a reflux column and an oak barrel. Brew in the dark and keep it warm, 70 to 80, and it comes out better.",
                Customers = Array.Empty<PersonSpec>(),
                FinishQuality = BrewEnv.Adjust,
            };
            // Base is set after the initializer because it is a field on one array element, which
            // P() does not set. Index 0 is Kilju, so reordering Products moves this flag to
            // whichever product comes first.
            d.Products[0].Base = true;
            // Returns the fully built definition; nothing else is cached here, so a later call to
            // Build would return a separate copy.
            return d;
        }

        /// <summary>
        /// MelonLoader calls this once when the mod initialises, before the per-frame callbacks
        /// below.
        /// </summary>
        public override void OnInitializeMelon()
        {
            // The try keeps any exception from Build or LabHost.Init from escaping the MelonLoader
            // callback. On failure the mod stays loaded and only logs the error.
            try
            {
                // Build() runs first as the argument, so a failure while assembling the definition
                // and a failure inside Init both land in the same catch. HarmonyInstance is the
                // mod's own Harmony instance supplied by MelonMod.
                LabHost.Init(this, Build(), HarmonyInstance);
                // Reached only when Init returned without throwing, so this message signals a
                // successful start.
                LoggerInstance.Msg("Home Brew loaded. Earl Haskins texts you once you're in your save: start with a Jug Fermenter, sugar and yeast.");
            }
            catch (Exception e)
            {
                // Only e.Message is logged, not the stack trace or inner exception.
                LoggerInstance.Error("Home Brew couldn't start: " + e.Message + ". It needs MelonLoader 0.7 and S1API (Bars fork) 3.2.3 or newer.");
            }
        }

        /// <summary>
        /// Runs every frame. LabHost.Update is called first and is not wrapped, so an exception
        /// from it propagates out of this callback and skips the rank-lock pass for that frame.
        /// </summary>
        public override void OnUpdate()
        {
            // Per-frame work of the shared host, driven from this mod's update loop.
            LabHost.Update();
            // An exception from the rank-lock pass is discarded without logging; the pass simply
            // runs again next frame.
            try { BrewEnv.ApplyRankLocks(); } catch { }
        }

        /// <summary>
        /// Forwards the GUI callback to LabHost. Unity may invoke the GUI callback more than once
        /// per frame, once per GUI event, so anything drawn there follows that rhythm rather than
        /// OnUpdate's.
        /// </summary>
        public override void OnGUI() => LabHost.OnGUI();

        // Stations unlock with the matching main-progression rank. Applied live every frame.
        internal static readonly (string id, int tier, string rank)[] Locks =
        {
            ("br_bucket",  1, "Hoodlum"),
            ("br_carboy",  2, "Peddler"),
            ("br_freezer", 2, "Peddler"),
            ("br_potstill", 3, "Hustler"),
            ("br_barrel",  3, "Hustler"),
            ("br_reflux",  4, "Bagman"),
        };
    }

    // Earl Haskins, the supplier: S1API creates him from this subclass.
    public sealed class EarlHaskins : LabSupplierNpc { }
}
