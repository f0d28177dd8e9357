/*
 * Defines the Pre-Roll Shop module in the same shape as the other lab modules: Build assembles one
 * LabDef with five products, five items, a Rolling Machine and a Humidor with their recipes, a
 * Pre-Roll Box, a supplier and stash texts. OnInitializeMelon passes that definition, the module
 * and its Harmony instance to LabHost.Init. Goods move in two stages: the roller turns weed of any
 * strain plus a pack of papers, cones, wraps or gold papers into one of four products, and the
 * humidor cures Fat Blunts from the roller with cigar leaf into Kush Cigars. OnUpdate and OnGUI
 * only forward to LabHost.
 */
using System;
using MelonLoader;
using UnityEngine;
using S1API.Map;
using S1API.Products;
using S1API.Properties;
using S1API.Properties.Interfaces;

using DP_PreRollShop.DordeTia;

namespace PreRollShopMod
{
    public sealed class PreRollCore : DrugPack.LabModule
    {
        /// <summary>
        /// Leaf is a getter, so each read creates a new Color value; Build reads it once, for
        /// Accent.
        /// </summary>
        static Color Leaf { get { return new Color(0.45f, 0.80f, 0.32f); } }

        /// <summary>
        /// Recipe OutProduct and Product inputs must match a ProductSpec Key, and Item inputs must
        /// match an ItemDef Id. Here fat-blunt is both a roller output and a humidor input, so
        /// renaming it touches three places.
        /// </summary>
        internal static LabDef Build()
        {
            var L = new LabDef();
            L.Title = "Pre-Roll Shop"; L.Folder = "PreRollShop"; L.Prefix = "pr_";
            L.Ns = "eldelio.prerollshop";
            L.Short = "prerolls"; L.KindName = "Pre-Rolls"; L.Accent = Leaf;
            L.Compat = DrugType.Marijuana; L.InputType = DrugType.Marijuana; L.InputName = "weed";
            L.Template = "ogkush"; L.Region = Region.Northtown;
            L.DevKey = KeyCode.V; L.DevRow = 4;
            // Fat Blunt is the only Base product, and all five products share one icon angle.
            // Curing raises the value: three blunts sell for 180 at 60 each, while the two cigars
            // they cure into sell for 380 at 190 each.
            L.Products = new[] {
                new ProductSpec { Key = "classic-preroll", Name = "Classic Pre-Roll", Price = 30f, Addictiveness = 0.15f,
                    Model = "PR_Preroll.glb",
                    Description = "A tight white joint with a crutch, rolled from your own weed. Easy to sell, easy to smoke.",
                    Properties = new PropertyBase[] { Property.Euphoric, Property.Calming },
                    IconEuler = new Vector3(15f, 35f, 25f) },
                new ProductSpec { Key = "king-cone", Name = "King Cone", Price = 45f, Addictiveness = 0.15f,
                    Model = "PR_Cone.glb",
                    Description = "A big hemp cone packed full and twisted shut. Lasts the whole party.",
                    Properties = new PropertyBase[] { Property.Euphoric, Property.Focused, Property.Munchies },
                    IconEuler = new Vector3(15f, 35f, 25f) },
                new ProductSpec { Key = "fat-blunt", Name = "Fat Blunt", Base = true, Price = 60f, Addictiveness = 0.20f,
                    Model = "PR_Blunt.glb",
                    Description = "Your weed rolled in a tobacco-leaf wrap. Sell it as it is, or cure it into Kush Cigars in a Humidor.",
                    Properties = new PropertyBase[] { Property.Sedating, Property.Munchies, Property.Calming },
                    IconEuler = new Vector3(15f, 35f, 25f) },
                new ProductSpec { Key = "gold-leaf-joint", Name = "Gold Leaf Joint", Price = 150f, Addictiveness = 0.15f,
                    Model = "PR_Gold.glb",
                    Description = "A joint rolled in 24K gold paper with a black tip. For people who want everyone to see what they're smoking.",
                    Properties = new PropertyBase[] { Property.Euphoric, Property.Glowie, Property.Energizing },
                    IconEuler = new Vector3(15f, 35f, 25f) },
                new ProductSpec { Key = "kush-cigar", Name = "Kush Cigar", Price = 190f, Addictiveness = 0.20f,
                    Model = "PR_Cigar.glb",
                    Description = "Fat Blunts cured in a cedar Humidor and wrapped in a whole leaf, with a red and gold band. A slow, heavy smoke.",
                    Properties = new PropertyBase[] { Property.ThoughtProvoking, Property.Calming, Property.Sedating },
                    IconEuler = new Vector3(15f, 35f, 25f) }
            };
            // Each description repeats its recipe's counts, for example one pouch of wraps and
            // four weed making four Fat Blunts, so the text must change whenever a recipe changes.
            // Only the wraps and the leaf set IconTilt.
            L.Items = new[] {
                new ItemDef { Id = "pr_papers", Name = "Rolling Papers", Price = 6, Stack = 20,
                    Model = "PR_Papers.glb", Color = new Color(0.12f, 0.42f, 0.16f),
                    Description = "A booklet of thin white rolling papers. One booklet and three of your weed roll six Classic Pre-Rolls on a Rolling Machine." },
                new ItemDef { Id = "pr_cones", Name = "King Cones", Price = 10, Stack = 20,
                    Model = "PR_ConePack.glb", Color = new Color(0.85f, 0.80f, 0.65f),
                    Description = "A box of pre-made hemp cones. One box and three of your weed fill five King Cones on a Rolling Machine." },
                new ItemDef { Id = "pr_wraps", Name = "Blunt Wraps", Price = 8, Stack = 20,
                    Model = "PR_Wraps.glb", Color = new Color(0.40f, 0.12f, 0.55f),
                    IconTilt = new Vector3(-62f, 0f, 0f),
                    Description = "A foil pouch of tobacco-leaf wraps. One pouch and four of your weed roll four Fat Blunts on a Rolling Machine." },
                new ItemDef { Id = "pr_goldpapers", Name = "Gold Papers", Price = 45, Stack = 10,
                    Model = "PR_GoldPapers.glb", Color = new Color(0.95f, 0.72f, 0.25f),
                    Description = "A booklet of 24K gold rolling papers. One booklet and two of your weed roll two Gold Leaf Joints on a Rolling Machine." },
                new ItemDef { Id = "pr_leaf", Name = "Cigar Leaf", Price = 20, Stack = 10,
                    Model = "PR_Leaf.glb", Color = new Color(0.30f, 0.16f, 0.07f),
                    IconTilt = new Vector3(-62f, 0f, 12f),
                    Description = "Whole cured tobacco leaves, tied in a bundle. One bundle and three Fat Blunts cure into two Kush Cigars in a Humidor." }
            };
            // Each roller weed input names no product or item, only AnyOfType, a Qty and the label
            // Weed (any strain), and its pack-item input gives no Qty. Weed in to goods out:
            // Classic 3 to 6 in 40 minutes, King Cones 3 to 5 in 45, Blunts 4 to 4 in 50, Gold 2
            // to 2 in 60. The humidor takes 3 blunts and a leaf bundle for 2 cigars over 360
            // minutes. For example, three blunt runs use 12 weed and make 12 blunts, which feed
            // four humidor runs for 8 cigars.
            L.Stations = new[] {
                new StationSpec { Id = "pr_roller", Name = "Rolling Machine", Price = 1800, Model = "PR_Roller.glb",
                    Verb = "Rolling", Box = new Vector3(0.96f, 1.00f, 0.58f),
                    Description = "A cone-filling machine on a butcher-block bench. Its plate buzzes your weed into papers, cones and wraps, a whole batch at a time.",
                    Slide = new[] { "Shaker:0.003:0.06" }, Lamp = "Lamp", Tray = "Tray",
                    Recipes = new[] {
                        new RecipeSpec { Name = "Classic Pre-Rolls", Note = "Three of your weed and a booklet of papers roll six pre-rolls.",
                            Minutes = 40f, OutProduct = "classic-preroll", OutQty = 6,
                            Inputs = new[] { new InputSpec { AnyOfType = true, Qty = 3, Label = "Weed (any strain)" }, new InputSpec { Item = "pr_papers" } } },
                        new RecipeSpec { Name = "King Cones", Note = "Three of your weed and a box of cones fill five King Cones.",
                            Minutes = 45f, OutProduct = "king-cone", OutQty = 5,
                            Inputs = new[] { new InputSpec { AnyOfType = true, Qty = 3, Label = "Weed (any strain)" }, new InputSpec { Item = "pr_cones" } } },
                        new RecipeSpec { Name = "Fat Blunts", Note = "Four of your weed and a pouch of wraps roll four Fat Blunts.",
                            Minutes = 50f, OutProduct = "fat-blunt", OutQty = 4,
                            Inputs = new[] { new InputSpec { AnyOfType = true, Qty = 4, Label = "Weed (any strain)" }, new InputSpec { Item = "pr_wraps" } } },
                        new RecipeSpec { Name = "Gold Leaf Joints", Note = "Two of your weed and a booklet of gold papers roll two Gold Leaf Joints.",
                            Minutes = 60f, OutProduct = "gold-leaf-joint", OutQty = 2,
                            Inputs = new[] { new InputSpec { AnyOfType = true, Qty = 2, Label = "Weed (any strain)" }, new InputSpec { Item = "pr_goldpapers" } } }
                    } },
                new StationSpec { Id = "pr_humidor", Name = "Humidor", Price = 2400, Model = "PR_Humidor.glb",
                    Verb = "Curing", Box = new Vector3(0.76f, 1.50f, 0.48f),
                    Description = "A walnut and cedar humidor with a glass door and a brass hygrometer. It cures Fat Blunts in whole leaves into Kush Cigars, slowly.",
                    Lamp = "Lamp", Busy = "Mist", Tray = "Tray",
                    Recipes = new[] {
                        new RecipeSpec { Name = "Kush Cigars", Note = "Three Fat Blunts and a bundle of cigar leaf cure into two Kush Cigars.",
                            Minutes = 360f, OutProduct = "kush-cigar", OutQty = 2,
                            Inputs = new[] { new InputSpec { Product = "fat-blunt", Qty = 3 }, new InputSpec { Item = "pr_leaf" } } }
                    } }
            };
            // By its description the box holds five of any of the five products, and like the
            // Poppy Lab tin it uses the jar template.
            L.Pack = new PackSpec { Id = "pr_box", Name = "Pre-Roll Box", Model = "PR_Box.glb", Template = "jar",
                Price = 3f, Tint = new Color(0.15f, 0.45f, 0.18f),
                Description = "A flip-top cardboard box that holds five pre-rolls, cones, blunts or cigars. Pack them into it at a packaging station, the same as a jar." };
            // This spec sets Neck and NeckCol, while the Poppy Lab supplier spec sets Chest and
            // ChestCol instead.
            L.Supplier = new PersonSpec { Id = "pr_rolo", First = "Rolo", Last = "Mendes",
                Gender = 0f, Height = 1.02f, Weight = 0.4f,
                Skin = new Color32(176, 124, 92, 255),
                Hair = "Avatar/Hair/closebuzzcut/CloseBuzzCut", HairCol = new Color(0.06f, 0.05f, 0.04f),
                Face = "Avatar/Layers/Face/Face_SmugPout",
                Top = "Avatar/Layers/Top/T-Shirt", TopCol = new Color(0.18f, 0.55f, 0.24f),
                Bottom = "Avatar/Layers/Bottom/CargoPants", BottomCol = new Color(0.20f, 0.20f, 0.22f),
                Shoes = "Avatar/Accessories/Feet/Sneakers/Sneakers", ShoeCol = new Color(0.95f, 0.95f, 0.95f),
                Head = "Avatar/Accessories/Head/Cap/Cap", HeadCol = new Color(0.08f, 0.08f, 0.10f),
                Neck = "Avatar/Accessories/Neck/GoldChain/GoldChain", NeckCol = new Color(0.90f, 0.72f, 0.30f) };
            // Two stash ids are set here, StashDrop and OldStashDrop; the Poppy Lab sets only
            // StashDrop.
            L.StashDrop = "555e565d-2f65-4882-9edb-7167168b2e00"; L.OldStashDrop = "d66b3fd6-7b7f-4e98-b000-6d5a197f7437";
            // The string is not interpolated, so {where} stays in it as a literal token.
            L.StashText = "One more thing, fam: everything you order goes on your tab. Leave what you owe in my stash {where}. It's marked on your map.";
            L.SupplierIntro = "Yo, it's Rolo. Word is you grow. You should be rolling it too: people pay double for a pre-roll. I can set you up with a Rolling Machine, a Humidor, papers, cones, blunt wraps, gold papers, cigar leaf and Pre-Roll Boxes. Text me an order and I'll leave it at a drop. Roll it, cure the blunts into cigars, and my people in Northtown will smoke everything you make.";
            // This is an empty array, not null, so this lab defines no customers of its own.
            L.Customers = new PersonSpec[0];
            return L;
        }

        /// <summary>
        /// Build runs inside the try, so an exception from building the definition or from
        /// LabHost.Init is caught. Only its message is logged as an error, and nothing is rethrown.
        /// </summary>
        public override void OnInitializeMelon()
        {
            try
            {
                LabHost.Init(this, Build(), HarmonyInstance);
                LoggerInstance.Msg("Pre-Roll Shop loaded. Rolo Mendes texts you once you're in your save; order the Rolling Machine from him.");
            }
            catch (Exception e) { LoggerInstance.Error("Pre-Roll Shop couldn't start: " + e.Message + ". It needs MelonLoader 0.7 and S1API (Bars fork) 3.2.3 or newer."); }
        }
        /// <summary>
        /// MelonLoader calls these every frame and on every GUI event, and both calls simply
        /// forward to LabHost.
        /// </summary>
        public override void OnUpdate() { LabHost.Update(); }
        public override void OnGUI() { LabHost.OnGUI(); }
    }
}
