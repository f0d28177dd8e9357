/*
 * Declares the whole edibles kitchen as one LabDef value and hands it to LabHost, which does the
 * runtime work. Build() fills the definition in layers: sale products keyed by strings, shop items
 * keyed by "ek_" ids, stations whose recipes consume those keys and ids, a packaging item, and a
 * supplier with stash text. Recipes refer to products through OutProduct and Product and to shop
 * items through Item, so a renamed Key or Id must change everywhere it is used. At load,
 * OnInitializeMelon passes the built definition and the mod's Harmony instance to LabHost.Init.
 * After that, the per-frame OnUpdate and OnGUI callbacks go straight to LabHost.
 */
using MelonLoader;
using S1API.Map;
using S1API.Products;
using S1API.Properties;
using S1API.Properties.Interfaces;
using UnityEngine;
using HarmonyLib;
using DP_EdiblesKitchen.DordeTia;

// ============================================================================
// EDIBLES KITCHEN — core.
// The whole kitchen (three stations, a supplier, nine recipes, the Bakery Box
// and six ingredient lines) is declared as data in Build() below, and
// LabHost carries it out.
//
// What this pack adds to the world:
//   * a new supplier, Ginger Holloway, who texts you once you're in your save
//     about her kitchen gear and ingredients, with a stash for what you owe;
//   * a Butter Infuser, a Bakery Oven and a Candy Kettle;
//   * nine edibles made from your own weed, packed in Bakery Boxes.
// ============================================================================

namespace EdiblesKitchenMod
{
    /// <summary>
    /// Mod entry point. It holds no state of its own: every call creates a fresh definition through
    /// Build() or forwards to LabHost's static methods.
    /// </summary>
    public sealed class EdiblesCore : DrugPack.LabModule
    {
        // Candy tints.
        private static Color Caramel   { get { return new Color(0.92f, 0.56f, 0.22f); } }
        /// <summary>
        /// Each tint is a getter, so every read builds a new Color. The gummy products further down
        /// all use EK_Gummies.glb, and only their Tint sets them apart.
        /// </summary>
        private static Color BlueRazz  { get { return new Color(0.08f, 0.38f, 1.00f); } }
        private static Color Cherry    { get { return new Color(0.86f, 0.04f, 0.09f); } }
        private static Color SourApple { get { return new Color(0.38f, 0.86f, 0.10f); } }
        private static Color Lemon     { get { return new Color(1.00f, 0.82f, 0.06f); } }

        // --------------------------------------------------------------------
        // THE KITCHEN
        // --------------------------------------------------------------------
        internal static LabDef Build()
        {
            // A new LabDef is built on each call, so two callers never share or change the same
            // definition.
            LabDef lab = new LabDef();
            lab.Title = "Edibles Kitchen";
            lab.Folder = "EdiblesKitchen";
            // The "ek_" prefix matches the item, station and pack ids below, which are all written
            // out in full rather than built from this field.
            lab.Prefix = "ek_";
            lab.Ns = "eldelio.edibleskitchen";
            lab.Short = "edibles";
            lab.KindName = "Edibles";
            // Caramel is also the first tint listed, but it is used only as the accent here; no
            // product takes it as a Tint.
            lab.Accent = Caramel;

            // Compat and InputType both name marijuana. This agrees with the infuser recipe, whose
            // AnyOfType input stands for weed of any strain.
            lab.Compat = DrugType.Marijuana;
            lab.InputType = DrugType.Marijuana;
            lab.InputName = "weed";
            // The template key is kept exactly as written. No other line in this file reads it.
            lab.Template = "ogkush";

            lab.Region = Region.Downtown;
            lab.DevKey = KeyCode.Equals;
            // DevKey and DevRow are only stored here, and nothing else in this file reads them.
            lab.DevRow = 3;

            // The nine products fall into one base product and eight made from it. Every recipe
            // except the infuser's lists "canna-butter" as an input.
            lab.Products = new[]
            {
                new ProductSpec
                {
                    // Canna Butter is the only product marked Base. It is both a product you can
                    // sell and the input for every oven and kettle recipe.
                    Key = "canna-butter", Name = "Canna Butter", Base = true, Price = 70, Addictiveness = 0.2f, Model = "EK_Butter.glb",
                    Description = "Golden-green butter slow-cooked with your own weed. Sell it to home bakers, or bake it into treats.",
                    Properties = new PropertyBase[] { Property.Calming, Property.CalorieDense, Property.Munchies },
                    IconEuler = new Vector3(30f, 25f, 0f),
                },

                new ProductSpec
                {
                    Key = "space-brownies", Name = "Space Brownies", Price = 90, Addictiveness = 0.2f, Model = "EK_Brownie.glb",
                    Description = "Fudgy chocolate brownies with Canna Butter baked in. They take a while, then they take over.",
                    Properties = new PropertyBase[] { Property.Euphoric, Property.Munchies, Property.CalorieDense },
                    IconEuler = new Vector3(30f, 30f, 0f),
                },

                new ProductSpec
                {
                    Key = "cosmic-cookies", Name = "Cosmic Cookies", Price = 75, Addictiveness = 0.2f, Model = "EK_Cookie.glb",
                    Description = "Chewy chocolate chip cookies made with Canna Butter. One is plenty.",
                    Properties = new PropertyBase[] { Property.Euphoric, Property.Energizing, Property.Munchies },
                    IconEuler = new Vector3(40f, 20f, 0f),
                },

                new ProductSpec
                {
                    Key = "midnight-chocolate", Name = "Midnight Chocolate", Price = 120, Addictiveness = 0.2f, Model = "EK_Chocolate.glb",
                    Description = "A dark chocolate bar in eight squares. One square at bedtime and you're out until morning.",
                    Properties = new PropertyBase[] { Property.Sedating, Property.Calming, Property.Sneaky },
                    IconEuler = new Vector3(35f, 25f, 0f),
                },

                new ProductSpec
                {
                    Key = "crispy-clouds", Name = "Crispy Clouds", Price = 65, Addictiveness = 0.15f, Model = "EK_Treat.glb",
                    Description = "Marshmallow crispy rice treats with sprinkles. Light, sweet and easy to hand around.",
                    Properties = new PropertyBase[] { Property.Refreshing, Property.Euphoric, Property.BrightEyed },
                    IconEuler = new Vector3(30f, 30f, 0f),
                },

                new ProductSpec
                {
                    Key = "blue-razz-gummies", Name = "Blue Razz Gummies", Price = 85, Addictiveness = 0.2f, Model = "EK_Gummies.glb",
                    Tint = BlueRazz,
                    Description = "Bright blue raspberry gummy bears with Canna Butter set into every one. Tart, sweet and electric.",
                    Properties = new PropertyBase[] { Property.Euphoric, Property.Refreshing, Property.Electrifying },
                    IconEuler = new Vector3(40f, 25f, 0f),
                },

                new ProductSpec
                {
                    Key = "cherry-bomb-gummies", Name = "Cherry Bomb Gummies", Price = 85, Addictiveness = 0.2f, Model = "EK_Gummies.glb",
                    Tint = Cherry,
                    Description = "Deep red cherry gummy bears with a little heat. They hit fast and keep you moving.",
                    Properties = new PropertyBase[] { Property.Energizing, Property.Spicy, Property.Euphoric },
                    IconEuler = new Vector3(40f, 25f, 0f),
                },

                new ProductSpec
                {
                    Key = "sour-apple-gummies", Name = "Sour Apple Gummies", Price = 80, Addictiveness = 0.2f, Model = "EK_Gummies.glb",
                    Tint = SourApple,
                    Description = "Green sour apple gummy bears. A pucker, then a clear, bright-eyed high.",
                    Properties = new PropertyBase[] { Property.Refreshing, Property.BrightEyed, Property.Focused },
                    IconEuler = new Vector3(40f, 25f, 0f),
                },

                new ProductSpec
                {
                    Key = "lemon-drop-gummies", Name = "Lemon Drop Gummies", Price = 80, Addictiveness = 0.2f, Model = "EK_Gummies.glb",
                    Tint = Lemon,
                    Description = "Sunny yellow lemon gummy bears. Mellow, happy and very snackable.",
                    Properties = new PropertyBase[] { Property.Calming, Property.Euphoric, Property.Munchies },
                    IconEuler = new Vector3(40f, 25f, 0f),
                },
            };

            // The six shop items are the non-product ingredients. Each Id here must exactly match
            // an InputSpec.Item value in a station recipe, or that recipe cannot name it.
            lab.Items = new[]
            {
                new ItemDef
                {
                    // The description states the infuser recipe's amounts in words (two blocks,
                    // five weed). If the Qty values in the recipe change, this text must be
                    // changed by hand to match.
                    Id = "ek_butterblock", Name = "Butter Block", Price = 10, Stack = 20, Model = "EK_ButterBlock.glb",
                    Color = new Color(0.95f, 0.85f, 0.40f),
                    Description = "A pound of unsalted butter. Two blocks and five of your weed make a batch of Canna Butter in the Butter Infuser.",
                },

                new ItemDef
                {
                    Id = "ek_browniemix", Name = "Brownie Mix", Price = 15, Stack = 10, Model = "EK_MixBox.glb",
                    Color = new Color(0.45f, 0.25f, 0.12f), Tint = new Color(0.40f, 0.20f, 0.09f),
                    Description = "A box of brownie mix. One box and two Canna Butter bake eight Space Brownies.",
                },

                new ItemDef
                {
                    Id = "ek_cookiedough", Name = "Cookie Dough", Price = 15, Stack = 10, Model = "EK_Dough.glb",
                    Color = new Color(0.85f, 0.70f, 0.45f),
                    Description = "A log of chocolate chip cookie dough. One log and two Canna Butter bake ten Cosmic Cookies.",
                },

                new ItemDef
                {
                    Id = "ek_chocolate", Name = "Baking Chocolate", Price = 20, Stack = 10, Model = "EK_ChocBlock.glb",
                    Color = new Color(0.25f, 0.12f, 0.06f),
                    Description = "A stack of dark baking chocolate. Two packs and one Canna Butter set six bars of Midnight Chocolate.",
                },

                new ItemDef
                {
                    Id = "ek_treatmix", Name = "Treat Mix", Price = 12, Stack = 10, Model = "EK_MixBox.glb",
                    Color = new Color(0.45f, 0.70f, 0.95f), Tint = new Color(0.35f, 0.62f, 0.92f),
                    Description = "Crispy rice, marshmallows and sprinkles in one box. One box and one Canna Butter make eight Crispy Clouds.",
                },

                new ItemDef
                {
                    Id = "ek_gummymix", Name = "Gummy Mix", Price = 14, Stack = 10, Model = "EK_MixBox.glb",
                    Color = new Color(0.95f, 0.40f, 0.62f), Tint = new Color(0.92f, 0.30f, 0.55f),
                    Description = "Gelatin, sugar and a set of bear moulds. One box and one Canna Butter make ten gummies in the Candy Kettle, in whichever flavour you pick.",
                },
            };

            // The first two stations are declared inline here. The third, the kettle, is added
            // afterwards with Append, so lab.Stations ends up with three entries in this order:
            // infuser, oven, kettle.
            lab.Stations = new[]
            {
                new StationSpec
                {
                    // Box gives three float sizes for the station. Spin, Lamp, Busy and Tray are
                    // strings such as "Paddle:y:70"; they are kept as written and read by LabHost,
                    // not here.
                    Id = "ek_infuser", Name = "Butter Infuser", Price = 1500, Model = "EK_Infuser.glb",
                    Verb = "Infusing", Box = new Vector3(0.84f, 1.55f, 0.62f),
                    Description = "A big stockpot on an induction stand with a slow stirrer. Load five of your weed and two Butter Blocks and it cooks them into four Canna Butter, as good as the weed that went in.",
                    Spin = new[] { "Paddle:y:70" }, Lamp = "Lamp", Busy = "Steam", Tray = "Tray",
                    Recipes = new[]
                    {
                        new RecipeSpec
                        {
                            // Trace of the numbers: 5 weed plus 2 Butter Blocks become 4 Canna
                            // Butter in 90 minutes. With Canna Butter priced at 70, one batch is
                            // worth 280 if sold as it is.
                            Name = "Canna Butter",
                            Note = "Cooks your weed (any strain, loose or packed) into Canna Butter.",
                            Inputs = new[]
                            {
                                new InputSpec { AnyOfType = true, Qty = 5, Label = "Weed (any strain)" },
                                new InputSpec { Item = "ek_butterblock", Qty = 2 },
                            },
                            OutProduct = "canna-butter", OutQty = 4, Minutes = 90,
                        },
                    },
                },

                new StationSpec
                {
                    Id = "ek_oven", Name = "Bakery Oven", Price = 2800, Model = "EK_Oven.glb",
                    Verb = "Baking", Box = new Vector3(1.46f, 1.12f, 0.68f),
                    Description = "A cream enamel range with a counter and a cooling rack beside it. Bake Canna Butter into brownies, cookies, chocolate and crispy treats.",
                    Lamp = "Lamp", Busy = "Heat", Tray = "Rack",
                    Recipes = new[]
                    {
                        new RecipeSpec
                        {
                            // Output for each Canna Butter used: brownies give 8 for 2 (4 each),
                            // cookies 10 for 2 (5 each), chocolate 6 for 1, and crispy treats 8
                            // for 1. So 2 butter worth 140 bake 8 brownies priced at 90, for 720
                            // in total. An InputSpec that leaves Qty unset relies on the InputSpec
                            // default.
                            Name = "Space Brownies", Note = "Two Canna Butter and a box of brownie mix bake eight brownies.",
                            Minutes = 75, OutProduct = "space-brownies", OutQty = 8,
                            Inputs = new[] { new InputSpec { Product = "canna-butter", Qty = 2 }, new InputSpec { Item = "ek_browniemix" } },
                        },
                        new RecipeSpec
                        {
                            Name = "Cosmic Cookies", Note = "Two Canna Butter and a log of cookie dough bake ten cookies.",
                            Minutes = 60, OutProduct = "cosmic-cookies", OutQty = 10,
                            Inputs = new[] { new InputSpec { Product = "canna-butter", Qty = 2 }, new InputSpec { Item = "ek_cookiedough" } },
                        },
                        new RecipeSpec
                        {
                            Name = "Midnight Chocolate", Note = "One Canna Butter and two packs of baking chocolate set six bars.",
                            Minutes = 90, OutProduct = "midnight-chocolate", OutQty = 6,
                            Inputs = new[] { new InputSpec { Product = "canna-butter", Qty = 1 }, new InputSpec { Item = "ek_chocolate", Qty = 2 } },
                        },
                        new RecipeSpec
                        {
                            Name = "Crispy Clouds", Note = "One Canna Butter and a box of treat mix make eight treats.",
                            Minutes = 45, OutProduct = "crispy-clouds", OutQty = 8,
                            Inputs = new[] { new InputSpec { Product = "canna-butter", Qty = 1 }, new InputSpec { Item = "ek_treatmix" } },
                        },
                    },
                },
            };

            // Append returns a new array with a length of 3. It copies the two oven and infuser
            // entries and puts the kettle last, so the earlier entries keep their order.
            lab.Stations = Append(lab.Stations, new StationSpec
            {
                Id = "ek_kettle", Name = "Candy Kettle", Price = 1800, Model = "EK_Kettle.glb",
                Verb = "Setting", Box = new Vector3(0.84f, 1.30f, 0.62f),
                Description = "A copper candy kettle on a gas ring, with a stirring spoon, a candy thermometer and silicone bear moulds. Melt Canna Butter into gummy mix and set it into gummy bears in four flavours.",
                Spin = new[] { "Paddle:y:55" }, Lamp = "Lamp", Busy = "Steam", Tray = "Molds",
                Recipes = new[]
                {
                    Gummies("Blue Razz Gummies", "blue-razz-gummies", "Bright blue raspberry bears."),
                    Gummies("Cherry Bomb Gummies", "cherry-bomb-gummies", "Deep red cherry bears with a little heat."),
                    Gummies("Sour Apple Gummies", "sour-apple-gummies", "Green sour apple bears."),
                    Gummies("Lemon Drop Gummies", "lemon-drop-gummies", "Sunny yellow lemon bears."),
                },
            });

            // The Bakery Box uses the "jar" template. Its description says it is filled at a
            // packaging station the same way a jar is, and that it holds five.
            lab.Pack = new PackSpec
            {
                Id = "ek_box", Name = "Bakery Box", Model = "EK_BakeryBox.glb", Template = "jar",
                Price = 4,
                Tint = new Color(0.90f, 0.50f, 0.60f),
                Description = "A white bakery box with a window in the lid that holds five. Pack edibles into it at a packaging station, the same as a jar.",
            };

            // ---- SUPPLIER: a baker who texts about ingredients ----
            lab.Supplier = new PersonSpec
            {
                Id = "ek_ginger",
                First = "Ginger", Last = "Holloway", Gender = 1, Height = 0.98f, Weight = 0.50f,
                Skin = new Color32(236, 200, 172, 255),
                Hair = "Avatar/Hair/highbun/HighBun", HairCol = new Color(0.72f, 0.30f, 0.10f),
                Face = "Avatar/Layers/Face/Face_Smile",
                Top = "Avatar/Layers/Top/RolledButtonUp", TopCol = new Color(0.95f, 0.90f, 0.82f),
                Bottom = "Avatar/Layers/Bottom/Jeans", BottomCol = new Color(0.25f, 0.30f, 0.45f),
                Shoes = "Avatar/Accessories/Feet/Flats/Flats", ShoeCol = new Color(0.55f, 0.20f, 0.25f),
                Chest = "Avatar/Accessories/Waist/Apron/Apron", ChestCol = new Color(0.92f, 0.50f, 0.60f),
            };
            // The stash drop is an identifier string kept exactly as written. Nothing in this file
            // parses it or checks it.
            lab.StashDrop = "aaea12a7-ee38-47ba-aeb8-fb0d45a03957";
            // The {where} token stays in this text as it is; nothing in this file fills it in.
            lab.StashText = "Almost forgot, sugar: whatever you order goes on your tab. Leave what you owe in my stash {where}. It's marked on your map.";
            // The intro names every item, station and the box from the lists above. Adding or
            // removing one of them means editing this sentence by hand.
            lab.SupplierIntro = "Hi sugar, it's Ginger. I hear you grow the good stuff. I set up kitchens for people like you: a Butter Infuser, a Bakery Oven, a Candy Kettle, butter, brownie mix, cookie dough, baking chocolate, treat mix, gummy mix and Bakery Boxes. Text me an order and I'll leave it at a drop. Cook your weed into Canna Butter, bake it into treats or set it into gummies, and your regular customers will buy everything you make.";

            // An empty array rather than null: this kitchen adds no customers of its own, and the
            // intro relies on the player's existing regular customers.
            lab.Customers = System.Array.Empty<PersonSpec>();

            // This returns the fully filled definition. OnInitializeMelon is the only caller shown
            // in this file.
            return lab;
        }

        // The four gummy flavours share a recipe; only the name, product and note change.
        private static RecipeSpec Gummies(string name, string product, string note)
        {
            // Every gummy recipe takes 1 Canna Butter and 1 Gummy Mix, runs for 60 minutes, and
            // makes 10. Only the name, the product key and the end of the note change, and the
            // shared sentence always comes first in the note.
            return new RecipeSpec
            {
                Name = name,
                Note = "One Canna Butter and a box of Gummy Mix make ten. " + note,
                Minutes = 60,
                OutProduct = product,
                OutQty = 10,
                Inputs = new[] { new InputSpec { Product = "canna-butter", Qty = 1 }, new InputSpec { Item = "ek_gummymix" } },
            };
        }

        /// <summary>
        /// This is a generic helper that adds one item to an array. It never changes the array
        /// passed in; it always returns a new one.
        /// </summary>
        private static T[] Append<T>(T[] a, T item)
        {
            // A null source array counts as length 0. So Append(null, x) gives a one-entry array,
            // and an array of 2 gives one of length 3.
            T[] n = new T[(a == null ? 0 : a.Length) + 1];
            // The copy is skipped when the source array is null, and in that case the new array
            // holds only the appended item.
            if (a != null) System.Array.Copy(a, n, a.Length);
            // The item always goes in the last slot. For a source of length 2, that is index 2.
            n[n.Length - 1] = item;
            return n;
        }

        /// <summary>
        /// This is MelonLoader's load-time hook. It runs Build() and LabHost.Init in that order,
        /// inside a single try block.
        /// </summary>
        public override void OnInitializeMelon()
        {
            try
            {
                // Build() runs first, so an exception thrown while building the definition is
                // caught by the same handler as a failure inside Init.
                LabHost.Init(this, Build(), HarmonyInstance);
                // The success message is logged only if Init returns without throwing.
                LoggerInstance.Msg("Edibles Kitchen loaded. Ginger Holloway texts you once you're in your save; order the kitchen from her.");
            }
            catch (System.Exception ex)
            {
                // Any exception from Build or Init ends up here and is logged with its message.
                // Load then continues without rethrowing, so the game keeps running.
                LoggerInstance.Error("Edibles Kitchen couldn't start: " + ex.Message + ". It needs MelonLoader 0.7 and S1API (Bars fork) 3.2.3 or newer.");
            }
        }

        /// <summary>
        /// This passes the per-frame update straight to LabHost. It is called whether or not Init
        /// succeeded.
        /// </summary>
        public override void OnUpdate() { LabHost.Update(); }
        /// <summary>
        /// This passes the IMGUI callback straight to LabHost, which handles any drawing.
        /// EdiblesCore draws nothing itself.
        /// </summary>
        public override void OnGUI() { LabHost.OnGUI(); }
    }

    /// <summary>
    /// This class is empty: all its behaviour comes from LabSupplierNpc. It only gives the supplier
    /// a separate named type.
    /// </summary>
    public sealed class GingerHolloway : LabSupplierNpc { }
}
