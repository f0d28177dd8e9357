/*
 * Assembles one lab definition describing products, items, two crafting stations with their
 * recipes, a retail pack, a supplier and that supplier's messages, then passes it to LabHost when
 * MelonLoader initialises the mod. The Vape, Terp and Fill helpers fill in the fields that every
 * flavour shares, so each flavour is written as one short call inside Build. After init, the
 * per-frame Update and GUI callbacks are forwarded straight to LabHost, and this class keeps no
 * state of its own. Products, items and recipes refer to each other only through matching key and
 * id strings.
 */
using DrugPack;
using DP_VapeLab.DordeTia;
using MelonLoader;
using UnityEngine;

namespace VapeLabMod
{
    /// <summary>
    /// Builds the Vape Lab definition and hands it to LabHost; the shared lab code does the rest.
    /// </summary>
    public sealed class VapeCore : LabModule
    {
        /// <summary>
        /// Because this is an expression-bodied property, every read creates a new Color value; it
        /// is read once in Build as the lab's Accent.
        /// </summary>
        private static Color Teal => new Color(0.16f, 0.78f, 0.78f);

        /// <summary>
        /// Returns a newly built LabDef on each call, with nothing cached. The two stations form
        /// one chain: a press batch of 5 weed and 1 bag gives 3 Live Rosin in 60 minutes, and one
        /// fill batch uses exactly those 3 rosin for 10 vapes in 90 minutes. Run back to back, that
        /// is 150 minutes per 10 vapes. The 85 in inputs works out to 8.5 per vape against sale
        /// prices of 75 to 90. Customers is an empty array rather than null.
        /// </summary>
        internal static LabDef Build()
        {
            // Recipe outputs and inputs name products by Key and items by Id, so renaming one
            // means changing every recipe that uses it.
            return new LabDef
            {
                Title = "Vape Lab", Folder = "VapeLab", Prefix = "vl_", Ns = "eldelio.vapelab",
                Short = "vapes", KindName = "Vapes", Accent = Teal,
                Compat = S1API.Products.DrugType.Marijuana, InputType = S1API.Products.DrugType.Marijuana,
                InputName = "weed", Template = "ogkush", Region = S1API.Map.Region.Westville,
                DevKey = KeyCode.Comma, DevRow = 7,

                Products = new[]
                {
                    new ProductSpec { Key="live-rosin", Name="Live Rosin", Base=true, Price=95f, Addictiveness=0.25f,
                        Model="VL_Rosin.glb",
                        Description="Golden, sticky rosin pressed from your own weed. Sell it as it is, or fill vape carts with it.",
                        Properties=new S1API.Properties.Interfaces.PropertyBase[]{S1API.Properties.Property.Euphoric,S1API.Properties.Property.Focused,S1API.Properties.Property.Calming},
                        IconEuler=new Vector3(35f,20f,0f), BagScale=0.9f },
                    Vape("mango-haze","Mango Haze Vape",80,new Color(1f,0.58f,0.08f),"Ripe mango over a smooth, sunny high.",
                         S1API.Properties.Property.TropicThunder,S1API.Properties.Property.Euphoric,S1API.Properties.Property.Energizing),
                    Vape("blue-razz","Blue Razz Ice Vape",85,new Color(0.15f,0.42f,1f),"Sour blue raspberry with an icy finish that wakes you right up.",
                         S1API.Properties.Property.Electrifying,S1API.Properties.Property.Refreshing,S1API.Properties.Property.Focused),
                    Vape("mint-frost","Mint Frost Vape",75,new Color(0.4f,0.95f,0.68f),"Cool mint and a clear head.",
                         S1API.Properties.Property.Refreshing,S1API.Properties.Property.Calming,S1API.Properties.Property.BrightEyed),
                    Vape("strawberry-cloud","Strawberry Cloud Vape",90,new Color(1f,0.28f,0.45f),"Sweet strawberry clouds and a mellow, easy float.",
                         S1API.Properties.Property.Euphoric,S1API.Properties.Property.Calming,S1API.Properties.Property.Sneaky),
                },

                Items = new[]
                {
                    new ItemDef { Id="vl_filterbags", Name="Rosin Filter Bags", Price=15f, Stack=20, Model="VL_Bags.glb", Color=new Color(0.9f,0.88f,0.8f),
                        Description="A pack of fine mesh filter bags for the Rosin Press. One pack presses one batch." },
                    new ItemDef { Id="vl_cart", Name="Empty Vape Cart", Price=4f, Stack=50, Model="VL_Cart.glb", Color=new Color(0.8f,0.85f,0.88f),
                        IconTilt=new Vector3(0,0,30), IconCopies=3,
                        Description="An empty glass vape cartridge on a slim battery. The Cart Filling Station fills ten a batch." },
                    Terp("vl_terp_mango","Mango Terpenes", new Color(1f,0.58f,0.08f)),
                    Terp("vl_terp_razz","Blue Razz Terpenes", new Color(0.15f,0.42f,1f)),
                    Terp("vl_terp_mint","Mint Terpenes", new Color(0.4f,0.95f,0.68f)),
                    Terp("vl_terp_straw","Strawberry Terpenes", new Color(1f,0.28f,0.45f)),
                },

                Stations = new[]
                {
                    new StationSpec
                    {
                        // Per batch: 5 weed and 1 filter bag make 3 Live Rosin in 60 minutes.
                        Id="vl_press", Name="Rosin Press", Price=1800f, Model="VL_Press.glb", Verb="Pressing",
                        Box=new Vector3(0.8f,1.32f,0.62f), Bob=new[]{"Platen:0.035:2.6"}, Lamp="Lamp", Tray="Tray", Busy="Heat",
                        Description="A heated rosin press on a steel cart. Load five of your weed and a pack of filter bags and it presses three Live Rosin, as good as the weed that went in.",
                        Recipes=new[]{ new RecipeSpec {
                            // Those 3 rosin are exactly one filler batch, so 5 weed make 10 vapes.
                            // The bag, 10 carts and 1 terp bottle cost 15 + 40 + 30 = 85 per
                            // batch.
                            Name="Live Rosin",
                            Note="Presses your weed (any strain, loose or packed) into golden Live Rosin.",
                            Inputs=new[]{ new InputSpec{AnyOfType=true, Qty=5, Label="Weed (any strain)"}, new InputSpec{Item="vl_filterbags", Qty=1} },
                            OutProduct="live-rosin", OutQty=3, Minutes=60 } }
                    },
                    new StationSpec
                    {
                        Id="vl_filler", Name="Cart Filling Station", Price=2600f, Model="VL_Filler.glb", Verb="Filling",
                        Box=new Vector3(1.5f,1.05f,0.7f), Slide=new[]{"Head:0.32:2.2"}, Lamp="Lamp", Tray="Rack", Busy="Glow",
                        Description="A bench with a heated dispenser that fills vape carts ten at a time. Load Live Rosin, empty carts and a bottle of terpenes for the flavour.",
                        Recipes=new[]{ Fill("Mango Haze","mango-haze","vl_terp_mango"),
                                       Fill("Blue Razz Ice","blue-razz","vl_terp_razz"),
                                       Fill("Mint Frost","mint-frost","vl_terp_mint"),
                                       Fill("Strawberry Cloud","strawberry-cloud","vl_terp_straw") }
                    },
                },

                Pack = new PackSpec { Id="vl_box", Name="Vape Box", Model="VL_Box.glb", Template="jar", Price=5f,
                    Tint=new Color(0.08f,0.32f,0.34f), Description="A slim retail box that holds five vapes. Pack vapes into it at a packaging station, the same as a jar." },

                Supplier = new PersonSpec
                {
                    Id="vl_skye", First="Skye", Last="Vance", Gender=1f, Height=1f, Weight=0.35f,
                    Skin=new Color32(232,196,170,255), Hair="Avatar/Hair/messybob/MessyBob",
                    HairCol=new Color(0.12f,0.62f,0.62f),
                    Face="Avatar/Layers/Face/Face_SmugPout",
                    Top="Avatar/Layers/Top/V-Neck", TopCol=new Color(0.06f,0.06f,0.07f),
                    Bottom="Avatar/Layers/Bottom/CargoPants", BottomCol=new Color(0.3f,0.31f,0.3f),
                    Shoes="Avatar/Accessories/Feet/CombatBoots/CombatBoots", ShoeCol=new Color(0.08f,0.08f,0.08f),
                    Chest="Avatar/Accessories/Chest/CollarJacket/CollarJacket", ChestCol=new Color(0.1f,0.35f,0.36f),
                },
                StashDrop="3ed706ba-458d-44b5-95cd-d65e4a699043",
                StashText="Forgot to say: whatever you order goes on your tab. Leave what you owe in my stash {where}. It's marked on your map.",
                SupplierIntro="Hey, it's Skye. Word is you grow good weed. I kit out vape labs: a Rosin Press, a Cart Filling Station, filter bags, empty carts, terpenes and Vape Boxes. Text me an order and I'll leave it at a dead drop. Press your weed into Live Rosin, fill carts with it and my crowd in Westville will buy every vape you make.",
                Customers = System.Array.Empty<PersonSpec>(),
            };
        }

        /// <summary>
        /// All four vapes share one pen model and differ only by tint, properties and price.
        /// </summary>
        static ProductSpec Vape(string key, string name, float price, Color tint, string blurb, params S1API.Properties.Interfaces.PropertyBase[] props)
        {
            // Every vape gets the same addictiveness, icon angle and jar layout; only the
            // arguments vary per flavour.
            return new ProductSpec { Key=key, Name=name, Price=price, Tint=tint, Model="VL_Pen.glb", Properties=props,
                Addictiveness=0.3f,
                Description=blurb+" A vape cart filled with Live Rosin pressed from your own weed.",
                IconEuler=new Vector3(-40f,70f,0f), BagScale=0.55f,
                JarEuler=new Vector3(-90f,0f,0f),
                Jar=new[]{ new Vector3(-0.018f,0.045f,0f), new Vector3(0.016f,0.045f,0.012f), new Vector3(0.006f,0.045f,-0.02f) } };
        }
        /// <summary>
        /// Every terpene bottle uses one model and price; the colour passed in is used for both
        /// Color and Tint.
        /// </summary>
        static ItemDef Terp(string id, string name, Color c)
        {
            // Price 30 is the terpene cost counted in the per-batch sum noted in Build, so
            // changing it changes that figure. Each call differs only in id, name and colour, and
            // the same Color value is written to both Color and Tint.
            return new ItemDef { Id=id, Name=name, Price=30f, Stack=20, Model="VL_Terp.glb", Color=c, Tint=c,
                Description="A dropper bottle of food-grade terpenes. One bottle flavours a batch of ten carts at the Cart Filling Station." };
        }
        /// <summary>
        /// Each flavour takes 3 Live Rosin, 10 empty carts and 1 matching terpene bottle and gives
        /// 10 vapes in 90 minutes.
        /// </summary>
        static RecipeSpec Fill(string name, string product, string terp)
        {
            // The input strings must match existing definitions: "live-rosin" must match the Live
            // Rosin ProductSpec Key, "vl_cart" must match the cart ItemDef Id, and terp must match
            // one of the Terp ids. As an example, Fill("Mango Haze","mango-haze","vl_terp_mango")
            // consumes live-rosin, vl_cart and vl_terp_mango and outputs the mango-haze product.
            // OutQty equals the cart quantity, so each vape uses one cart.
            return new RecipeSpec { Name=name, Note="Fills ten carts with Live Rosin and terpenes. The vapes are as good as the rosin.",
                Inputs=new[]{ new InputSpec{Product="live-rosin", Qty=3}, new InputSpec{Item="vl_cart", Qty=10}, new InputSpec{Item=terp, Qty=1} },
                OutProduct=product, OutQty=10, Minutes=90 };
        }

        /// <summary>
        /// Any failure here is caught and logged, so it doesn't escape MelonLoader's init.
        /// </summary>
        public override void OnInitializeMelon()
        {
            // Build() is evaluated as an argument inside this block, so an exception thrown while
            // constructing the definition is caught as well as one thrown by LabHost.Init.
            try
            {
                // Hands over this module, the definition built at this point and the mod's Harmony
                // instance in a single call.
                LabHost.Init(this, Build(), HarmonyInstance);
                // This line is reached only if both Build and Init returned without throwing, so
                // the message confirms that startup succeeded.
                LoggerInstance.Msg("Vape Lab loaded. Skye Vance texts you once you're in your save; order the gear from her.");
            }
            catch (System.Exception e)
            {
                // Only e.Message is logged, so the exception type and stack trace do not appear in
                // the log. The remainder of the text is fixed and does not depend on the cause.
                LoggerInstance.Error("Vape Lab couldn't start: "+e.Message+". It needs MelonLoader 0.7 and S1API (Bars fork) 3.2.3 or newer.");
            }
        }
        /// <summary>
        /// Both calls run every frame.
        /// </summary>
        public override void OnUpdate() { LabHost.Update(); }
        /// <summary>
        /// Unity's immediate-mode GUI invokes OnGUI once per GUI event, which can happen several
        /// times in a single frame, and every invocation is passed on to LabHost unchanged.
        /// </summary>
        public override void OnGUI() { LabHost.OnGUI(); }
    }
}
