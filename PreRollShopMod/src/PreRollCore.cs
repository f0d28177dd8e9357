/*
 * Defines a pre-roll business for the game as one large configuration object and registers it with
 * the shared LabHost runtime when MelonLoader starts the mod. Build lists the products, the supply
 * items, two crafting stations with their recipes, a packaging box and a supplier character.
 * OnInitializeMelon hands that object and the mod's Harmony instance to LabHost.Init once. The
 * per-frame and GUI callbacks then forward to LabHost. Recipes refer to products and items by
 * their string keys, so those strings tie the whole definition together.
 */
using System;
using MelonLoader;
using S1API.Map;
using S1API.Products;
using S1API.Properties;
using S1API.Properties.Interfaces;
using UnityEngine;
using DordeTia;

namespace PreRollShopMod
{
    /// <summary>
    /// MelonLoader entry point; its only state is what LabHost keeps after Init, and every callback
    /// here forwards to LabHost.
    /// </summary>
    public sealed class PreRollCore : MelonMod
    {
        /// <summary>
        /// Expression-bodied, so each read builds a new Color; Build reads it once for Accent.
        /// </summary>
        static Color Leaf => new(0.45f, 0.8f, 0.32f);

        /// <summary>
        /// Each call returns a fresh LabDef, and OnInitializeMelon calls it only once. Both Compat
        /// and InputType are Marijuana, matching the weed inputs of the Rolling Machine recipes.
        /// Customers is an empty array rather than null, so there are no custom buyers in this
        /// definition. Product Keys are matched by recipe OutProduct and InputSpec.Product, and
        /// item Ids by InputSpec.Item, so renaming one means changing every string that refers to
        /// it.
        /// </summary>
        internal static LabDef Build() => new()
        {
            Title = "Pre-Roll Shop", Folder = "PreRollShop", Prefix = "pr_",
            Ns = "eldelio.prerollshop", Short = "prerolls",
            KindName = "Pre-Rolls", Accent = Leaf, Compat = DrugType.Marijuana,
            InputType = DrugType.Marijuana, InputName = "weed", Template = "ogkush",
            Region = Region.Northtown,
            DevKey = KeyCode.V, DevRow = 4,

            Products = new[]
            {
                new ProductSpec
                {
                    // Fat Blunt is the only product flagged Base, and the only one any recipe
                    // takes as an input. Every product uses the same IconEuler. At the listed
                    // prices, one Classic batch (3 weed and a 6-unit booklet) yields 6 × 30 = 180.
                    Key = "classic-preroll", Name = "Classic Pre-Roll", Price = 30f, Addictiveness = 0.15f, Model = "PR_Preroll.glb",
                    Description = "A tight white joint with a crutch, rolled from your own weed. Easy to sell, easy to smoke.",
                    Properties = new PropertyBase[] { Property.Euphoric, Property.Calming },
                    IconEuler = new Vector3(15f, 35f, 25f)
                },
                new ProductSpec
                {
                    Key = "king-cone", Name = "King Cone", Price = 45f, Addictiveness = 0.15f, Model = "PR_Cone.glb",
                    Description = "A big hemp cone packed full and twisted shut. Lasts the whole party.",
                    Properties = new PropertyBase[] { Property.Euphoric, Property.Focused, Property.Munchies },
                    IconEuler = new Vector3(15f, 35f, 25f)
                },
                new ProductSpec
                {
                    Key = "fat-blunt", Name = "Fat Blunt", Base = true, Price = 60f, Addictiveness = 0.20f, Model = "PR_Blunt.glb",
                    Description = "Your weed rolled in a tobacco-leaf wrap. Sell it as it is, or cure it into Kush Cigars in a Humidor.",
                    Properties = new PropertyBase[] { Property.Sedating, Property.Munchies, Property.Calming },
                    IconEuler = new Vector3(15f, 35f, 25f)
                },
                new ProductSpec
                {
                    Key = "gold-leaf-joint", Name = "Gold Leaf Joint", Price = 150f, Addictiveness = 0.15f, Model = "PR_Gold.glb",
                    Description = "A joint rolled in 24K gold paper with a black tip. For people who want everyone to see what they're smoking.",
                    Properties = new PropertyBase[] { Property.Euphoric, Property.Glowie, Property.Energizing },
                    IconEuler = new Vector3(15f, 35f, 25f)
                },
                new ProductSpec
                {
                    Key = "kush-cigar", Name = "Kush Cigar", Price = 190f, Addictiveness = 0.20f, Model = "PR_Cigar.glb",
                    Description = "Fat Blunts cured in a cedar Humidor and wrapped in a whole leaf, with a red and gold band. A slow, heavy smoke.",
                    Properties = new PropertyBase[] { Property.ThoughtProvoking, Property.Calming, Property.Sedating },
                    IconEuler = new Vector3(15f, 35f, 25f)
                }
            },

            Items = new[]
            {
                new ItemDef { Id = "pr_papers", Name = "Rolling Papers", Price = 6f, Stack = 20, Model = "PR_Papers.glb",
                    Color = new Color(0.12f, 0.42f, 0.16f), Description = "A booklet of thin white rolling papers. One booklet and three of your weed roll six Classic Pre-Rolls on a Rolling Machine." },
                new ItemDef { Id = "pr_cones", Name = "King Cones", Price = 10f, Stack = 20, Model = "PR_ConePack.glb",
                    Color = new Color(0.85f, 0.8f, 0.65f), Description = "A box of pre-made hemp cones. One box and three of your weed fill five King Cones on a Rolling Machine." },
                new ItemDef { Id = "pr_wraps", Name = "Blunt Wraps", Price = 8f, Stack = 20, Model = "PR_Wraps.glb",
                    Color = new Color(0.4f, 0.12f, 0.55f), IconTilt = new Vector3(-62f, 0f, 0f), Description = "A foil pouch of tobacco-leaf wraps. One pouch and four of your weed roll four Fat Blunts on a Rolling Machine." },
                new ItemDef { Id = "pr_goldpapers", Name = "Gold Papers", Price = 45f, Stack = 10, Model = "PR_GoldPapers.glb",
                    Color = new Color(0.95f, 0.72f, 0.25f), Description = "A booklet of 24K gold rolling papers. One booklet and two of your weed roll two Gold Leaf Joints on a Rolling Machine." },
                new ItemDef { Id = "pr_leaf", Name = "Cigar Leaf", Price = 20f, Stack = 10, Model = "PR_Leaf.glb",
                    Color = new Color(0.30f, 0.16f, 0.07f), IconTilt = new Vector3(-62f, 0f, 12f), Description = "Whole cured tobacco leaves, tied in a bundle. One bundle and three Fat Blunts cure into two Kush Cigars in a Humidor." }
            },

            Stations = new[]
            {
                new StationSpec
                {
                    // Every Rolling Machine recipe takes weed with AnyOfType, so any strain fills
                    // the slot, plus one supply item from Items. The yields per unit of weed
                    // differ: Classic 6/3 = 2, King Cone 5/3 ≈ 1.67, Fat Blunt 4/4 = 1, Gold Leaf
                    // 2/2 = 1. The Fat Blunt recipe feeds the Humidor below, whose single recipe
                    // asks for Product "fat-blunt" rather than any weed. Three blunts worth 3 × 60
                    // = 180, plus a 20 leaf bundle, cure for 360 minutes into two cigars worth 2 ×
                    // 190 = 380.
                    Id = "pr_roller", Name = "Rolling Machine", Price = 1800f, Model = "PR_Roller.glb", Verb = "Rolling", Box = new Vector3(0.96f, 1.00f, 0.58f),
                    Description = "A cone-filling machine on a butcher-block bench. Its plate buzzes your weed into papers, cones and wraps, a whole batch at a time.",
                    Slide = new[] { "Shaker:0.003:0.06" }, Lamp = "Lamp", Tray = "Tray",
                    Recipes = new[]
                    {
                        new RecipeSpec { Name = "Classic Pre-Rolls", Note = "Three of your weed and a booklet of papers roll six pre-rolls.", Minutes = 40f, OutProduct = "classic-preroll", OutQty = 6,
                            Inputs = new[] { new InputSpec { AnyOfType = true, Qty = 3, Label = "Weed (any strain)" }, new InputSpec { Item = "pr_papers" } } },
                        new RecipeSpec { Name = "King Cones", Note = "Three of your weed and a box of cones fill five King Cones.", Minutes = 45f, OutProduct = "king-cone", OutQty = 5,
                            Inputs = new[] { new InputSpec { AnyOfType = true, Qty = 3, Label = "Weed (any strain)" }, new InputSpec { Item = "pr_cones" } } },
                        new RecipeSpec { Name = "Fat Blunts", Note = "Four of your weed and a pouch of wraps roll four Fat Blunts.", Minutes = 50f, OutProduct = "fat-blunt", OutQty = 4,
                            Inputs = new[] { new InputSpec { AnyOfType = true, Qty = 4, Label = "Weed (any strain)" }, new InputSpec { Item = "pr_wraps" } } },
                        new RecipeSpec { Name = "Gold Leaf Joints", Note = "Two of your weed and a booklet of gold papers roll two Gold Leaf Joints.", Minutes = 60f, OutProduct = "gold-leaf-joint", OutQty = 2,
                            Inputs = new[] { new InputSpec { AnyOfType = true, Qty = 2, Label = "Weed (any strain)" }, new InputSpec { Item = "pr_goldpapers" } } }
                    }
                },
                new StationSpec
                {
                    Id = "pr_humidor", Name = "Humidor", Price = 2400f, Model = "PR_Humidor.glb", Verb = "Curing", Box = new Vector3(0.76f, 1.50f, 0.48f),
                    Description = "A walnut and cedar humidor with a glass door and a brass hygrometer. It cures Fat Blunts in whole leaves into Kush Cigars, slowly.",
                    Lamp = "Lamp", Busy = "Mist", Tray = "Tray",
                    Recipes = new[] { new RecipeSpec { Name = "Kush Cigars", Note = "Three Fat Blunts and a bundle of cigar leaf cure into two Kush Cigars.", Minutes = 360f, OutProduct = "kush-cigar", OutQty = 2,
                        Inputs = new[] { new InputSpec { Product = "fat-blunt", Qty = 3 }, new InputSpec { Item = "pr_leaf" } } } }
                }
            },
            Pack = new PackSpec { Id = "pr_box", Name = "Pre-Roll Box", Model = "PR_Box.glb", Template = "jar", Price = 3f,
                Tint = new Color(0.15f, 0.45f, 0.18f),
                Description = "A flip-top cardboard box that holds five pre-rolls, cones, blunts or cigars. Pack them into it at a packaging station, the same as a jar." },

            Supplier = new PersonSpec
            {
                Id = "pr_rolo", First = "Rolo", Last = "Mendes", Gender = 0f, Height = 1.02f, Weight = 0.40f,
                Skin = new Color32(176, 124, 92, 255),
                Hair = "Avatar/Hair/closebuzzcut/CloseBuzzCut", HairCol = new Color(0.06f, 0.05f, 0.04f),
                Face = "Avatar/Layers/Face/Face_SmugPout",
                Top = "Avatar/Layers/Top/T-Shirt", TopCol = new Color(0.18f, 0.55f, 0.24f),
                Bottom = "Avatar/Layers/Bottom/CargoPants", BottomCol = new Color(0.20f, 0.20f, 0.22f),
                Shoes = "Avatar/Accessories/Feet/Sneakers/Sneakers", ShoeCol = new Color(0.95f, 0.95f, 0.95f),
                Head = "Avatar/Accessories/Head/Cap/Cap", HeadCol = new Color(0.08f, 0.08f, 0.10f),
                Neck = "Avatar/Accessories/Neck/GoldChain/GoldChain", NeckCol = new Color(0.90f, 0.72f, 0.30f)
            },
            StashDrop = "555e565d-2f65-4882-9edb-7167168b2e00",
            OldStashDrop = "d66b3fd6-7b7f-4e98-b000-6d5a197f7437",
            StashText = "One more thing, fam: everything you order goes on your tab. Leave what you owe in my stash {where}. It's marked on your map.",
            SupplierIntro = "Yo, it's Rolo. Word is you grow. You should be rolling it too: people pay double for a pre-roll. I can set you up with a Rolling Machine, a Humidor, papers, cones, blunt wraps, gold papers, cigar leaf and Pre-Roll Boxes. Text me an order and I'll leave it at a drop. Roll it, cure the blunts into cigars, and my people in Northtown will smoke everything you make.",
            Customers = Array.Empty<PersonSpec>()
        };

        /// <summary>
        /// MelonLoader calls this once when the mod loads, before any OnUpdate or OnGUI calls.
        /// </summary>
        public override void OnInitializeMelon()
        {
            // A throw from Build or LabHost.Init is caught here and logged with its message only,
            // not the stack trace. The mod stays loaded, and OnUpdate and OnGUI still forward to
            // LabHost.
            try
            {
                // Build() runs inside the try, so an error while building the definition is
                // reported the same way as a failed Init.
                LabHost.Init(this, Build(), HarmonyInstance);
                // This message is logged only if Init returned without throwing.
                LoggerInstance.Msg("Pre-Roll Shop loaded. Rolo Mendes texts you once you're in your save; order the Rolling Machine from him.");
            }
            catch (Exception e) { LoggerInstance.Error("Pre-Roll Shop couldn't start: " + e.Message + ". It needs MelonLoader 0.7 and S1API (Bars fork) 3.2.3 or newer."); }
        }
        /// <summary>
        /// Unity calls this once per frame; all per-frame work lives in LabHost.Update.
        /// </summary>
        public override void OnUpdate() { LabHost.Update(); }
        /// <summary>
        /// Unity may call OnGUI several times per frame, once per IMGUI event, so LabHost.OnGUI
        /// runs at that rate rather than once per frame.
        /// </summary>
        public override void OnGUI() { LabHost.OnGUI(); }
    }

    /// <summary>
    /// Declares no members, so all of its behaviour comes from LabSupplierNpc. Nothing in this file
    /// refers to it by name; its name matches the Rolo Mendes supplier described in Build.
    /// </summary>
    public sealed class RoloMendes : LabSupplierNpc { }
}
