/*
 * Defines the LSD Lab as one plan that a shared lab host runs. Build lays out that plan: five
 * products, five supply items, two stations with their recipes, a pack, and a supplier.
 * OnInitializeMelon hands the plan and the Harmony instance to LabHost.Init, then creates the Art
 * preference that Art reads when it picks a stamp. Each frame, OnUpdate lets LabHost run and then
 * lets Art swap the tab pictures, and OnGUI hands drawing to LabHost.
 */
using DrugPack;
using DP_LsdLab.ZenroLix;
using DP_LsdLab.DordeTia;
using MelonLoader;
using S1API.Map;
using S1API.Products;
using S1API.Properties;
using S1API.Properties.Interfaces;
using UnityEngine;

namespace LsdLabMod
{
    /// <summary>
    /// The LSD Lab: a standalone drug line of prism drops, blotter tabs, sugar cubes, windowpanes and
    /// cosmic tabs made on a Dew Still and a Blotter Press.
    /// Its materials come from the lab's own dealer, Juniper Vale (she texts you once you're in your save).
    /// </summary>
    public sealed class LsdCore : LabModule
    {
        /// <summary>
        /// Art.Wanted reads this through a null check, so until OnInitializeMelon creates it, or if
        /// startup fails before it is created, the tabs use "sun". Its value is trimmed and matched
        /// against Art.Names ignoring case, and Brand It's stamp wins over it when that mod
        /// answers.
        /// </summary>
        internal static MelonPreferences_Entry<string> ArtPref;

        /// <summary>
        /// A fresh Color is built on each read. Its only use here is as the plan's Accent.
        /// </summary>
        private static Color Magenta
        {
            get { return new Color(0.92f, 0.32f, 0.85f); }
        }

        /// <summary>
        /// Builds a new LabDef on each call, and OnInitializeMelon calls it once. Products, items
        /// and recipes refer to each other by string keys and ids, so renaming a key or id means
        /// changing every OutProduct, InputSpec.Product or InputSpec.Item that names it. Decorate
        /// is set to Art.Decorate, which is how pack models get their stamped art materials.
        /// </summary>
        internal static LabDef Build()
        {
            // The lab's plan: products, supplies, stations, the pack and the supplier.
            LabDef d = new LabDef
            {
                Title = "LSD Lab", Folder = "LsdLab", Prefix = "ls_", Ns = "eldelio.lsdlab", Short = "acid",
                KindName = "Acid",
                Accent = Magenta,
                Compat = DrugType.Shrooms, InputType = DrugType.Shrooms, InputName = "drops",
                Template = null,
                Region = Region.Westville,
                DevKey = KeyCode.G, DevRow = 0,
                Products = new[]
                {
                    new ProductSpec
                    {
                        // Only this product is marked Base, and all four Blotter Press recipes
                        // take it as their Product input. Worked numbers: one bottle lists at 120
                        // when sold as it is, but pressed with a 10 sheet pack it gives ten
                        // Blotter Tabs listed at 45, which is 450 in all.
                        Key = "prism-drops", Name = "Prism Drops", Base = true, Price = 120f, Addictiveness = 0.05f,
                        Model = "LS_Drops.glb",
                        Description = "A cobalt dropper bottle of glowing dew steeped out of prismleaf. Sell it as it is, or put it on paper, sugar or gel at a Blotter Press.",
                        Properties = new PropertyBase[] { Property.ThoughtProvoking, Property.Glowie, Property.Euphoric },
                        IconEuler = new Vector3(15, 30, 0)
                    },
                    new ProductSpec
                    {
                        Key = "blotter-tabs", Name = "Blotter Tabs", Price = 45f, Addictiveness = 0.05f,
                        Model = "LS_Blotter.glb", Scale = 1.4f,
                        Description = "Little squares of perforated art paper with a drop of Prism Drops on each, printed with your art.",
                        Properties = new PropertyBase[] { Property.Euphoric, Property.ThoughtProvoking, Property.Energizing },
                        IconEuler = new Vector3(60, 20, 0), BagScale = 0.8f, StationThick = 0.007f
                    },
                    new ProductSpec
                    {
                        Key = "sugar-cubes", Name = "Sugar Cubes", Price = 60f, Addictiveness = 0.05f,
                        Model = "LS_Cubes.glb",
                        Description = "Plain sugar cubes, each with a violet drop soaked into the top. Sweet, easy and old-fashioned.",
                        Properties = new PropertyBase[] { Property.Euphoric, Property.Refreshing, Property.Calming },
                        IconEuler = new Vector3(35, 25, 0), BagScale = 0.8f, StationThick = 0.014f
                    },
                    new ProductSpec
                    {
                        Key = "windowpanes", Name = "Windowpanes", Price = 90f, Addictiveness = 0.05f,
                        Model = "LS_Panes.glb", Scale = 1.2f,
                        Description = "Clear little squares of tinted gel holding a double drop. They catch the light like stained glass.",
                        Properties = new PropertyBase[] { Property.BrightEyed, Property.Glowie, Property.ThoughtProvoking, Property.Focused },
                        IconEuler = new Vector3(45, 25, 0), BagScale = 0.8f, StationThick = 0.007f
                    },
                    new ProductSpec
                    {
                        Key = "cosmic-tabs", Name = "Cosmic Tabs", Price = 160f, Addictiveness = 0.05f,
                        Model = "LS_Cosmic.glb", Scale = 1.4f,
                        Description = "Tabs on holographic foil paper with a double drop, your art printed in gold. The top shelf.",
                        Properties = new PropertyBase[] { Property.AntiGravity, Property.Glowie, Property.Euphoric, Property.ThoughtProvoking },
                        IconEuler = new Vector3(60, 20, 0), BagScale = 0.8f, StationThick = 0.007f
                    },
                },
                Items = new[]
                {
                    new ItemDef { Id = "ls_leaf", Name = "Prismleaf", Price = 30f, Stack = 10, Model = "LS_Leaf.glb", Color = new Color(0.45f, 0.35f, 0.95f), Description = "A bundle of prismleaf fronds, a rare blue-violet fern that glitters in low light. One bundle steeps into six Prism Drops in a Dew Still." },
                    new ItemDef { Id = "ls_sheets", Name = "Blotter Sheets", Price = 10f, Stack = 20, Model = "LS_Sheets.glb", Color = new Color(0.98f, 0.65f, 0.20f), IconTilt = new Vector3(-50, 0, 0), Description = "A pack of perforated art paper. One pack and a bottle of Prism Drops make ten Blotter Tabs on a Blotter Press." },
                    new ItemDef { Id = "ls_sugar", Name = "Sugar Box", Price = 6f, Stack = 20, Model = "LS_CubeBox.glb", Color = new Color(0.20f, 0.60f, 0.60f), Description = "A little box of plain sugar cubes. One box and a bottle of Prism Drops make six Sugar Cubes on a Blotter Press." },
                    new ItemDef { Id = "ls_gel", Name = "Gel Sheets", Price = 18f, Stack = 10, Model = "LS_Gel.glb", Color = new Color(0.50f, 0.85f, 0.90f), IconTilt = new Vector3(-50, 0, 0), Description = "Thin sheets of tinted gel in a paper sleeve. One sleeve and two bottles of Prism Drops make eight Windowpanes on a Blotter Press." },
                    new ItemDef { Id = "ls_foil", Name = "Foil Art Sheets", Price = 40f, Stack = 10, Model = "LS_Foil.glb", Color = new Color(0.85f, 0.72f, 0.30f), IconTilt = new Vector3(-50, 0, 0), Description = "Holographic foil paper for the good stuff. One pack and two bottles of Prism Drops make six Cosmic Tabs on a Blotter Press." },
                },
                Stations = new[]
                {
                    new StationSpec
                    {
                        // Its recipes both turn the ls_leaf item into prism-drops. That makes this
                        // station the only source of the base product in this plan, so every
                        // product chain starts here.
                        Id = "ls_still", Name = "Dew Still", Price = 2000f, Model = "LS_Still.glb", Verb = "Steeping",
                        Box = new Vector3(1f, 1.25f, 0.56f),
                        Description = "A copper pot still on a workbench, with a burner, a glass coil and a flask. Steep prismleaf in it and it slowly gives up Prism Drops.",
                        Lamp = "Lamp", Busy = "Steam", Tray = "Tray",
                        Recipes = new[]
                        {
                            new RecipeSpec
                            {
                                // The two steeps give the same yield at different costs and
                                // quality. One leaf (30) gives six bottles at Quality 2 in 300
                                // minutes. Two leaves (60) give six bottles at Quality 3 in 420
                                // minutes, so the higher quality costs twice the leaf and 120 more
                                // minutes for the same count.
                                Name = "Prism Drops", Note = "A bundle of prismleaf steeps into six bottles of Prism Drops.",
                                Quality = 2, Minutes = 300f, OutProduct = "prism-drops", OutQty = 6,
                                Inputs = new[] { new InputSpec { Item = "ls_leaf" } }
                            },
                            new RecipeSpec
                            {
                                Name = "Double Steep", Note = "Two bundles steeped slowly make six bottles of Premium Prism Drops.",
                                Quality = 3, Minutes = 420f, OutProduct = "prism-drops", OutQty = 6,
                                Inputs = new[] { new InputSpec { Item = "ls_leaf", Qty = 2 } }
                            },
                        }
                    },
                    new StationSpec
                    {
                        Id = "ls_press", Name = "Blotter Press", Price = 2600f, Model = "LS_Press.glb", Verb = "Printing",
                        Box = new Vector3(1f, 1.25f, 0.6f),
                        Description = "A print bed with a dropper head that runs over the sheet and a UV lamp. It puts Prism Drops on blotter paper, sugar, gel and foil, a batch at a time.",
                        Slide = new[] { "Head:0.12:1.6" },
                        Lamp = "Lamp", Tray = "Tray",
                        Recipes = new[]
                        {
                            new RecipeSpec
                            {
                                // Recipes whose inputs give no Qty are described in their notes as
                                // taking one of each. Windowpanes and Cosmic Tabs set Qty = 2 on
                                // prism-drops. Worked example: two bottles (2 × 120) plus foil
                                // (40) make six Cosmic Tabs listed at 6 × 160 = 960.
                                Name = "Blotter Tabs", Note = "A bottle of Prism Drops and a pack of blotter sheets make ten Blotter Tabs.",
                                Minutes = 40f, OutProduct = "blotter-tabs", OutQty = 10,
                                Inputs = new[] { new InputSpec { Product = "prism-drops" }, new InputSpec { Item = "ls_sheets" } }
                            },
                            new RecipeSpec
                            {
                                Name = "Sugar Cubes", Note = "A bottle of Prism Drops and a sugar box make six Sugar Cubes.",
                                Minutes = 30f, OutProduct = "sugar-cubes", OutQty = 6,
                                Inputs = new[] { new InputSpec { Product = "prism-drops" }, new InputSpec { Item = "ls_sugar" } }
                            },
                            new RecipeSpec
                            {
                                Name = "Windowpanes", Note = "Two bottles of Prism Drops and a sleeve of gel sheets make eight Windowpanes.",
                                Minutes = 60f, OutProduct = "windowpanes", OutQty = 8,
                                Inputs = new[] { new InputSpec { Product = "prism-drops", Qty = 2 }, new InputSpec { Item = "ls_gel" } }
                            },
                            new RecipeSpec
                            {
                                Name = "Cosmic Tabs", Note = "Two bottles of Prism Drops and a pack of foil art sheets make six Cosmic Tabs.",
                                Minutes = 75f, OutProduct = "cosmic-tabs", OutQty = 6,
                                Inputs = new[] { new InputSpec { Product = "prism-drops", Qty = 2 }, new InputSpec { Item = "ls_foil" } }
                            },
                        }
                    },
                },
                // Blotter stamps: the art sheets on the packs are printed with the chosen stamp (Brand It's when that mod is in the game).
                Decorate = Art.Decorate,
                Pack = new PackSpec
                {
                    Id = "ls_book", Name = "Tab Book", Model = "LS_Book.glb", Template = "jar", Price = 3f,
                    Tint = new Color(0.35f, 0.08f, 0.5f),
                    Description = "A folded card book with a gold star on the cover that holds five tabs, cubes or panes. Pack them into it at a packaging station, the same as a jar."
                },
                Supplier = new PersonSpec
                {
                    Id = "ls_juniper", First = "Juniper", Last = "Vale", Gender = 1f, Height = 0.98f, Weight = 0.35f,
                    Skin = new Color32(234, 196, 168, 255),
                    Hair = "Avatar/Hair/longcurly/LongCurly", HairCol = new Color(0.55f, 0.22f, 0.10f),
                    Face = "Avatar/Layers/Face/Face_SlightSmile",
                    Top = "Avatar/Layers/Top/T-Shirt", TopCol = new Color(0.95f, 0.50f, 0.15f),
                    Bottom = "Avatar/Layers/Bottom/Jeans", BottomCol = new Color(0.45f, 0.55f, 0.75f),
                    Shoes = "Avatar/Accessories/Feet/Sandals/Sandals", ShoeCol = new Color(0.45f, 0.30f, 0.18f),
                    Head = "Avatar/Accessories/Head/SmallRoundGlasses/SmallRoundGlasses", HeadCol = new Color(0.85f, 0.60f, 0.20f),
                    Chest = "Avatar/Accessories/Chest/OpenVest/OpenVest", ChestCol = new Color(0.35f, 0.15f, 0.45f),
                },
                StashDrop = "b77ed1a0-c729-41d5-b8a2-81b480ca971f",
                StashText = "One more thing: everything you order goes on your tab. Leave what you owe in my stash {where}. It's marked on your map. Peace.",
                SupplierIntro = "Hey, it's Juniper. A little bird says you're open to new things. I grow prismleaf, and I can set you up with a Dew Still, a Blotter Press, blotter paper, sugar, gel and foil sheets, and Tab Books. Text me an order and I'll leave it at a drop. Your tabs carry your art, and your regular customers will take every one you print.",
                Customers = System.Array.Empty<PersonSpec>(),
            };
            return d;
        }

        /// <summary>Melon entry point.</summary>
        public override void OnInitializeMelon()
        {
            // Any exception from Init or from creating the preference is caught and logged, so the
            // melon's start does not throw. Because ArtPref is created after Init, a failed Init
            // leaves it null and the art falls back to the sun.
            try
            {
                // Registers the whole plan with the shared host together with this melon and its
                // Harmony instance. This must run before the preference lines below, since a throw
                // here skips them.
                LabHost.Init(this, Build(), HarmonyInstance);
                // Which blotter design to print when Brand It isn't installed; with Brand It, its stamp is used.
                ArtPref = (MelonPreferences.GetCategory("LsdLab")
                    ?? MelonPreferences.CreateCategory("LsdLab", "LSD Lab"))
                    .CreateEntry("Art", "sun", "Blotter art",
                    "The art printed on your Blotter Tabs and Cosmic Tabs when Brand It isn't installed (with Brand It, your brand's stamp is used). One of: " + string.Join(", ", Art.Names) + ".");
                // This loaded message is logged only if both Init and the preference setup
                // finished without throwing.
                LoggerInstance.Msg("LSD Lab loaded. Juniper Vale texts you once you're in your save; order the Dew Still from her.");
            }
            catch (System.Exception e)
            {
                // Only the exception's message is logged, not its stack. OnUpdate and OnGUI still
                // call LabHost after a failed start, because nothing here records the failure.
                LoggerInstance.Error("LSD Lab couldn't start: " + e.Message + ". It needs MelonLoader 0.7 and S1API (Bars fork) 3.2.3 or newer.");
            }
        }

        /// <summary>Per-frame update of the lab and the tab art.</summary>
        public override void OnUpdate()
        {
            // This call sits outside the try, so an exception from the lab host goes up out of
            // OnUpdate. Only the art step below is guarded.
            LabHost.Update();
            // Art.Update sets its two-second timer before it loads or applies anything. If a frame
            // throws here, it is swallowed and the next attempt comes about two seconds later
            // rather than on every frame.
            try
            {
                // Does nothing until Art.Decorate has registered at least one art face. Then,
                // about every two seconds of unscaled time, it redraws all faces when the wanted
                // stamp differs from the one last applied.
                Art.Update();
            }
            catch
            {
                // Picture swaps wait for a sane frame; nothing else should fail along with them.
            }
        }

        /// <summary>Draws the lab's GUI.</summary>
        public override void OnGUI()
        {
            // All GUI drawing is left to the lab host; this module adds none of its own.
            LabHost.OnGUI();
        }

    }
}
