/*
 * Describes one complete lab as data and hands it to a shared host. Build fills a LabDef with
 * products, supply items, two stations with their recipes, a pack, a supplier and the supplier's
 * texts, and these pieces refer to each other only by string ids and product keys.
 * OnInitializeMelon passes that definition and the mod's Harmony instance to LabHost.Init, and the
 * per-frame and GUI hooks then forward to LabHost. The second type in the file is an empty
 * supplier NPC subclass.
 */
using System;
using System.Linq;
using S1API.Entities;
using UnityEngine;
using DP_DmtLab.DordeTia;

namespace DmtLabMod {

    // DMT Lab: one supernatural entheogen. Dreamroot bark through a Spirit Extractor gives
    // Spirit Crystals; crystals through the Blending Table gives Changa, Breakthrough Pens
    // and Astral Gummies. Sage Rainwater texts you and leaves the order at a drop.
    public sealed class DmtCore : DrugPack.LabModule {

        /// <summary>
        /// Builds a new Color each time it is read. The same violet is used as the lab's Accent,
        /// the pen's Tint and the solvent's Color.
        /// </summary>
        private static UnityEngine.Color Violet => new UnityEngine.Color(0.62f, 0.38f, 1f);

        /// <summary>
        /// Builds a fresh definition on every call with nothing cached, so each call returns new
        /// arrays and objects. Ids for items, stations, the pack and the supplier all carry the dl_
        /// prefix set below, while product keys are plain hyphenated names.
        /// </summary>
        internal static LabDef Build() {
            // Compat and InputType both name the game's Shrooms type. Template is left null here,
            // unlike the pack below, which names one.
            var a = new LabDef {
                Title = "DMT Lab",
                Folder = "DmtLab",
                Prefix = "dl_",
                Ns = "eldelio.dmtlab",
                Short = "spirit",
                KindName = "Spirit",
                Accent = Violet,
                Compat = S1API.Products.DrugType.Shrooms,
                InputType = S1API.Products.DrugType.Shrooms,
                InputName = "bark",
                Template = null,
                Region = S1API.Map.Region.Suburbia,
                DevKey = KeyCode.Slash,
                DevRow = 2
            };

            // Recipes name these keys in Product and OutProduct, so renaming a key means changing
            // every recipe that uses it. Spirit Crystals is the only entry marked Base, and the
            // other three are made from it on the Blending Table.
            a.Products = new[] {
                new ProductSpec {
                    Key = "spirit-crystals", Name = "Spirit Crystals", Base = true, Price = 130f, Addictiveness = 0.15f,
                    Model = "DL_Crystals.glb",
                    Description = "Yellow-orange crystals drawn out of dreamroot bark, the way real DMT looks. Sell them as they are, or blend them into something gentler.",
                    Properties = new S1API.Properties.Interfaces.PropertyBase[] {
                        S1API.Properties.Property.ThoughtProvoking, S1API.Properties.Property.Glowie, S1API.Properties.Property.Euphoric },
                    IconEuler = new UnityEngine.Vector3(30f, 25f, 0f)
                },
                new ProductSpec {
                    Key = "changa-blend", Name = "Changa Blend", Price = 75f, Addictiveness = 0.10f,
                    Model = "DL_Changa.glb",
                    Description = "Spirit Crystals blended into a mix of smoking herbs. A softer, longer trip.",
                    Properties = new S1API.Properties.Interfaces.PropertyBase[] {
                        S1API.Properties.Property.ThoughtProvoking, S1API.Properties.Property.Calming, S1API.Properties.Property.Smelly },
                    IconEuler = new UnityEngine.Vector3(35f, 20f, 0f)
                },
                new ProductSpec {
                    Key = "breakthrough-pen", Name = "Breakthrough Pen", Price = 180f, Addictiveness = 0.15f,
                    Model = "DL_Pen.glb", Tint = Violet,
                    Description = "A pen loaded with Spirit Crystals. Three pulls and you're somewhere else.",
                    Properties = new S1API.Properties.Interfaces.PropertyBase[] {
                        S1API.Properties.Property.Cyclopean, S1API.Properties.Property.ThoughtProvoking,
                        S1API.Properties.Property.Electrifying, S1API.Properties.Property.Glowie },
                    IconEuler = new UnityEngine.Vector3(-40f, 70f, 0f),
                    BagScale = 0.55f, JarEuler = new UnityEngine.Vector3(-90f, 0f, 0f),
                    Jar = new UnityEngine.Vector3[] {
                        new UnityEngine.Vector3(-0.018f, 0.045f, 0f), new UnityEngine.Vector3(0.016f, 0.045f, 0.012f),
                        new UnityEngine.Vector3(0.006f, 0.045f, -0.02f) }
                },
                new ProductSpec {
                    Key = "astral-gummies", Name = "Astral Gummies", Price = 95f, Addictiveness = 0.10f,
                    Model = "DL_Gummies.glb",
                    Description = "Soft violet gummies with a little Spirit in each. Slow to start, easy to ride.",
                    Properties = new S1API.Properties.Interfaces.PropertyBase[] {
                        S1API.Properties.Property.Euphoric, S1API.Properties.Property.Glowie, S1API.Properties.Property.Sneaky },
                    IconEuler = new UnityEngine.Vector3(30f, 30f, 0f)
                }
            };

            // Recipe inputs name these by Id through InputSpec.Item, so an Id and the recipes that
            // use it must change together. Aged Dreamroot reuses the bark model and differs only
            // by its darker Color and its Tint.
            a.Items = new[] {
                new ItemDef { Id = "dl_bark", Name = "Dreamroot Bark", Price = 30f, Stack = 20, Model = "DL_Bark.glb",
                    Color = new UnityEngine.Color(0.45f, 0.22f, 0.15f), Description = "A bundle of shredded dreamroot bark. Four bundles and a can of Lumen Solvent make a batch of Spirit Crystals." },
                new ItemDef { Id = "dl_agedbark", Name = "Aged Dreamroot", Price = 70f, Stack = 20, Model = "DL_Bark.glb",
                    Color = new UnityEngine.Color(0.3f, 0.12f, 0.1f), Tint = new UnityEngine.Color(0.25f, 0.08f, 0.07f), Description = "Dreamroot left to age for years. Makes Premium Spirit Crystals." },
                new ItemDef { Id = "dl_solvent", Name = "Lumen Solvent", Price = 25f, Stack = 10, Model = "DL_Can.glb",
                    Color = Violet, Description = "A can of Lumen Solvent for the Spirit Extractor. One can runs one batch." },
                new ItemDef { Id = "dl_herbs", Name = "Changa Herbs", Price = 20f, Stack = 20, Model = "DL_Herbs.glb",
                    Color = new UnityEngine.Color(0.4f, 0.5f, 0.25f), Description = "A jar of dried smoking herbs for blending Changa." },
                new ItemDef { Id = "dl_penshell", Name = "Empty Pen Shell", Price = 5f, Stack = 50, Model = "DL_Shell.glb",
                    Color = new UnityEngine.Color(0.25f, 0.2f, 0.35f), IconTilt = new UnityEngine.Vector3(0f, 0f, 30f), IconCopies = 3,
                    Description = "An empty pen ready for Spirit Crystals. The Blending Table loads five a batch." },
                new ItemDef { Id = "dl_gummymix", Name = "Gummy Mix", Price = 25f, Stack = 10, Model = "DL_Mix.glb",
                    Color = new UnityEngine.Color(0.75f, 0.45f, 0.95f), Description = "A bag of gummy mix and moulds. One bag makes a batch of eight Astral Gummies." }
            };

            a.Stations = new[] {
                new StationSpec {
                    // The two extractor recipes take the same solvent, run the same 120 minutes
                    // and give the same five crystals. They differ only in the bark item and in
                    // Quality, 2 against 3, which is what separates premium crystals from standard
                    // ones.
                    Id = "dl_extractor", Name = "Spirit Extractor", Price = 2400f, Model = "DL_Extractor.glb",
                    Verb = "Extracting",
                    Box = new UnityEngine.Vector3(1.3f, 1.45f, 0.65f),
                    Description = "A glass column, a heated flask and a drying dish on a lab bench. Load dreamroot bark and a can of Lumen Solvent and it draws out Spirit Crystals.",
                    Spin = new[] { "Stirrer:y:260" }, Busy = "Glow", Lamp = "Lamp", Tray = "Dish",
                    Recipes = new[] {
                        new RecipeSpec {
                            // At the listed prices, four bark at 30 plus one solvent at 25 costs
                            // 145, against five crystals listed at 130 each, or 650 in all. The
                            // solvent input sets no Qty, so it takes InputSpec's own default.
                            Name = "Spirit Crystals", Note = "Plain dreamroot bark makes Standard crystals.",
                            Quality = 2, Minutes = 120f,
                            Inputs = new[] { new InputSpec { Item = "dl_bark", Qty = 4 }, new InputSpec { Item = "dl_solvent" } },
                            OutProduct = "spirit-crystals", OutQty = 5
                        },
                        new RecipeSpec {
                            Name = "Premium Crystals", Note = "Aged dreamroot makes Premium crystals.",
                            Quality = 3, Minutes = 120f,
                            Inputs = new[] { new InputSpec { Item = "dl_agedbark", Qty = 4 }, new InputSpec { Item = "dl_solvent" } },
                            OutProduct = "spirit-crystals", OutQty = 5
                        }
                    }
                },
                new StationSpec {
                    Id = "dl_table", Name = "Blending Table", Price = 1600f, Model = "DL_Table.glb",
                    Verb = "Blending",
                    Box = new UnityEngine.Vector3(1.4f, 0.95f, 0.7f),
                    Description = "A wooden worktable with a mortar, a pen loader and gummy moulds. Blend Spirit Crystals into Changa, pens or gummies.",
                    Spin = new[] { "Pestle:y:120" }, Lamp = "Lamp", Busy = "Glow", Tray = "Ready",
                    Recipes = new[] {
                        new RecipeSpec {
                            // Blending recipes consume the crystal product rather than an item,
                            // and they set no Quality. Per batch, Changa turns 2 crystals and 2
                            // herbs into 8, pens turn 3 crystals and 5 shells into 5, and gummies
                            // turn 2 crystals and one mix into 8. These counts are repeated in
                            // each Note and in the item descriptions, so a change here should be
                            // made there as well.
                            Name = "Changa Blend", Note = "Two crystals and two jars of herbs make eight Changa.",
                            Minutes = 60f,
                            Inputs = new[] { new InputSpec { Product = "spirit-crystals", Qty = 2 }, new InputSpec { Item = "dl_herbs", Qty = 2 } },
                            OutProduct = "changa-blend", OutQty = 8
                        },
                        new RecipeSpec {
                            Name = "Breakthrough Pens", Note = "Three crystals fill five pens.",
                            Minutes = 90f,
                            Inputs = new[] { new InputSpec { Product = "spirit-crystals", Qty = 3 }, new InputSpec { Item = "dl_penshell", Qty = 5 } },
                            OutProduct = "breakthrough-pen", OutQty = 5
                        },
                        new RecipeSpec {
                            Name = "Astral Gummies", Note = "Two crystals and a bag of gummy mix make eight gummies.",
                            Minutes = 75f,
                            Inputs = new[] { new InputSpec { Product = "spirit-crystals", Qty = 2 }, new InputSpec { Item = "dl_gummymix" } },
                            OutProduct = "astral-gummies", OutQty = 8
                        }
                    }
                }
            };

            // The pack reuses the game's jar template, as its description says, and its id follows
            // the same dl_ prefix as the items.
            a.Pack = new PackSpec { Id = "dl_vial", Name = "Spirit Vial", Model = "DL_Vial.glb", Template = "jar",
                Price = 4f, Tint = new UnityEngine.Color(0.30f, 0.15f, 0.45f),
                Description = "A violet glass vial with a cork that holds five. Pack into it at a packaging station, the same as a jar." };

            // Sets the supplier's identity and look. Each avatar entry is a resource path string,
            // and every layer except Face is paired with a colour.
            a.Supplier = new PersonSpec {
                Id = "dl_sage", First = "Sage", Last = "Rainwater", Gender = 1f, Height = 1.02f, Weight = 0.32f,
                Skin = new UnityEngine.Color32(226, 192, 162, 255), Hair = "Avatar/Hair/longcurly/LongCurly", HairCol = new UnityEngine.Color(0.55f, 0.35f, 0.18f),
                Face = "Avatar/Layers/Face/Face_Smile",
                Top = "Avatar/Layers/Top/FlannelButtonUp", TopCol = new UnityEngine.Color(0.45f, 0.25f, 0.55f),
                Bottom = "Avatar/Layers/Bottom/Jeans", BottomCol = new UnityEngine.Color(0.3f, 0.35f, 0.5f),
                Shoes = "Avatar/Accessories/Feet/Sandals/Sandals", ShoeCol = new UnityEngine.Color(0.4f, 0.28f, 0.16f),
                Head = "Avatar/Accessories/Head/BucketHat/BucketHat", HeadCol = new UnityEngine.Color(0.55f, 0.6f, 0.35f)
            };
            // The drop point is given as a fixed identifier string, not as a position.
            a.StashDrop = "94eef741-d688-4380-ac64-cf190e812b10";
            // The {where} token stays in the text as written and is not filled in here.
            a.StashText = "Oh, and whatever you order goes on your tab. Leave the money in my stash {where}. I've marked it on your map.";
            a.SupplierIntro = "Hi, it's Sage. The universe, and a mutual friend, told me you'd be open to new experiences. " +
                "I supply spirit labs: a Spirit Extractor, a Blending Table, dreamroot bark, Lumen Solvent, herbs, pen shells, gummy mix and vials. " +
                "Text me an order and I'll leave it at a drop. The seekers out in Suburbia will love what you make.";
            // Uses an empty array rather than null, so this lab brings no customers of its own.
            a.Customers = System.Array.Empty<PersonSpec>();
            return a;
        }

        /// <summary>
        /// Build runs inside the try, so a fault while building the definition is caught and logged
        /// the same way as one thrown by LabHost.Init.
        /// </summary>
        public override void OnInitializeMelon() {
            try {
                // The definition and the mod's HarmonyInstance are handed over together, and the
                // success message is logged only if Init returns without throwing.
                LabHost.Init(this, Build(), HarmonyInstance);
                LoggerInstance.Msg("DMT Lab loaded. Sage Rainwater texts you once you're in your save; order the gear from her.");
            } catch (Exception e) {
                // On failure only the exception message is logged, and the update and GUI hooks
                // below keep running afterwards.
                LoggerInstance.Error("DMT Lab couldn't start: " + e.Message + ". It needs MelonLoader 0.7 and S1API (Bars fork) 3.2.3 or newer.");
            }
        }

        /// <summary>
        /// Both hooks forward straight to LabHost, and this class has no fields of its own to
        /// update between frames.
        /// </summary>
        public override void OnUpdate() { LabHost.Update(); }
        public override void OnGUI() { LabHost.OnGUI(); }
    }

    /// <summary>
    /// Adds no members, so everything it does comes from LabSupplierNpc.
    /// </summary>
    public sealed class SageRainwater : LabSupplierNpc { }
}
