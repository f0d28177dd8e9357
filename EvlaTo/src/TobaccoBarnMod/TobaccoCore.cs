/*
 * Builds the data for a tobacco production pack and hands it to the shared lab machinery. Build
 * assembles one LabDef: five sold products, seven loose items, three stations whose recipes chain
 * growing, curing and bench work, a tin for packaging and one supplier's look and texts. At
 * MelonLoader start-up the definition goes to LabHost.Init along with the mod's Harmony instance,
 * and LegalTobacco.Patch then uses that same instance. After that, each frame's update and GUI
 * callbacks are passed on to LabHost, and Smoke.Update also runs on update. VernDooley adds
 * nothing to LabSupplierNpc.
 */
using UnityEngine;
using MelonLoader;
using HarmonyLib;
using DrugPack;
using EvlaTo.DordeTia;

namespace TobaccoBarnMod
{
    // TOBACCO BARN. Standard and Premium Rolling Tobacco sold as pouches, then
    // rolled into four more legal smokables at a Smoke Shop Bench: Classic Reds,
    // Arctic Menthols, Buzz Pods and Golden Leaf Cigars. Three structures.
    // One contact, Vern Dooley, who sells the structures and supplies.
    //
    // THIS FILE HOLDS ONLY THE PACK DATA. The shared machinery lives in DordeTia.
    public sealed class TobaccoCore : LabModule
    {
        /// <summary>
        /// A getter, so each read builds a new Color value from the same three components; Build
        /// reads it once, for Accent.
        /// </summary>
        private static Color Leaf { get { return new Color(0.85f, 0.60f, 0.22f); } }

        /// <summary>
        /// Pure data: each call returns a new LabDef and touches no shared state, so it can run
        /// before LabHost.Init sees the result.
        /// </summary>
        internal static LabDef Build()
        {
            // Every item, station, tin and supplier Id below starts with this Prefix ("tb_seeds",
            // "tb_rack", "tb_tin", "tb_vern"), while product Keys such as "rolling-tobacco" do
            // not.
            var def = new LabDef
            {
                Title = "Tobacco Barn", Folder = "TobaccoBarn",
                Prefix = "tb_", Ns = "eldelio.tobaccobarn", Short = "tobacco",
                KindName = "Tobacco",
                Accent = Leaf, Compat = S1API.Products.DrugType.Marijuana, InputType = S1API.Products.DrugType.Marijuana,
                InputName = "tobacco", Template = "ogkush",
                Region = S1API.Map.Region.Downtown, DevKey = KeyCode.Return, DevRow = 8
            };

            // The sold products. The plain Rolling Tobacco is the base product;
            // the Bench turns it into the other four.
            def.Products = new[] {
                new ProductSpec { Key = "rolling-tobacco", Name = "Rolling Tobacco", Base = true, Price = 18f, Addictiveness = 0.30f,
                    Model = "TB_Pouch.glb",
                    Description = "Your own cured, shredded leaf in a zip pouch. Sell it as it is, or make it into cigarettes, cigars and pods at a Smoke Shop Bench.",
                    Properties = new S1API.Properties.Interfaces.PropertyBase[] { S1API.Properties.Property.Calming }, IconEuler = new Vector3(20f, 30f, 0) },
                new ProductSpec { Key = "classic-reds", Name = "Classic Reds", Price = 28f, Addictiveness = 0.45f,
                    Model = "TB_PackRed.glb",
                    Description = "A flip-top pack of twenty, red and white, made from your own leaf. The everyday smoke. Legal to carry.",
                    Properties = new S1API.Properties.Interfaces.PropertyBase[] { S1API.Properties.Property.Calming, S1API.Properties.Property.Focused }, IconEuler = new Vector3(15f, 30f, 0) },
                new ProductSpec { Key = "arctic-menthols", Name = "Arctic Menthols", Price = 32f, Addictiveness = 0.45f,
                    Model = "TB_PackMint.glb",
                    Description = "A green and white pack of twenty with cool menthol filters. Legal to carry.",
                    Properties = new S1API.Properties.Interfaces.PropertyBase[] { S1API.Properties.Property.Refreshing, S1API.Properties.Property.Calming, S1API.Properties.Property.Focused }, IconEuler = new Vector3(15f, 30f, 0) },
                new ProductSpec { Key = "buzz-pods", Name = "Buzz Pods", Price = 38f, Addictiveness = 0.50f,
                    Model = "TB_Pods.glb",
                    Description = "A blister of nicotine vape pods filled from your own tobacco. Sweet, quick and hard to put down. Legal to carry.",
                    Properties = new S1API.Properties.Interfaces.PropertyBase[] { S1API.Properties.Property.Energizing, S1API.Properties.Property.Focused, S1API.Properties.Property.BrightEyed }, IconEuler = new Vector3(20f, 30f, 0) },
                new ProductSpec { Key = "golden-leaf-cigar", Name = "Golden Leaf Cigar", Price = 60f, Addictiveness = 0.35f,
                    Model = "TB_Cigar.glb",
                    Description = "A thick hand-rolled cigar of your own leaf with a gold band. A slow Sunday smoke. Legal to carry.",
                    Properties = new S1API.Properties.Interfaces.PropertyBase[] { S1API.Properties.Property.ThoughtProvoking, S1API.Properties.Property.Calming, S1API.Properties.Property.Sedating }, IconEuler = new Vector3(15f, 35f, 25f) }
                };

            // The loose items: seeds, plant food, the green leaf, and the
            // filters, pods and bands that go into each smoke.
            def.Items = new[] {
                new ItemDef { Id = "tb_seeds", Name = "Tobacco Seeds", Price = 15f, Stack = 20, Model = "TB_Seeds.glb", Color = new Color(0.25f, 0.50f, 0.20f), Description = "A packet of tiny tobacco seeds. Sow a packet in a Grow Bed with a jug of Plant Food." },
                new ItemDef { Id = "tb_food", Name = "Plant Food", Price = 10f, Stack = 10, Model = "TB_Food.glb", Color = new Color(0.20f, 0.55f, 0.85f), Description = "A jug of plant food for the Grow Bed. One jug and a packet of seeds grow ten green tobacco leaves." },
                new ItemDef { Id = "tb_greenleaf", Name = "Green Tobacco Leaves", Price = 3f, Stack = 40, Model = "TB_GreenLeaf.glb", Color = new Color(0.30f, 0.55f, 0.15f), IconTilt = new Vector3(-62f, 0f, 12f), Description = "Fresh tobacco leaves from your Grow Bed. Hang ten on a Curing Rack to cure them into Rolling Tobacco." },
                new ItemDef { Id = "tb_tubes", Name = "Filter Tubes", Price = 8f, Stack = 20, Model = "TB_Tubes.glb", Color = new Color(0.80f, 0.20f, 0.15f), Description = "A box of empty cigarette tubes with filters. One box and two Rolling Tobacco make five packs of Classic Reds at a Smoke Shop Bench." },
                new ItemDef { Id = "tb_menthol", Name = "Menthol Filters", Price = 12f, Stack = 20, Model = "TB_Tubes.glb", Color = new Color(0.20f, 0.65f, 0.45f), Tint = new Color(0.12f, 0.55f, 0.35f), Description = "A box of cigarette tubes with cool menthol filters. One box and two Rolling Tobacco make five packs of Arctic Menthols at a Smoke Shop Bench." },
                new ItemDef { Id = "tb_pods", Name = "Empty Pods", Price = 14f, Stack = 20, Model = "TB_EmptyPods.glb", Color = new Color(0.30f, 0.30f, 0.75f), Description = "A tray of empty vape pods. One tray and two Rolling Tobacco fill four Buzz Pods at a Smoke Shop Bench." },
                new ItemDef { Id = "tb_bands", Name = "Cigar Bands", Price = 12f, Stack = 20, Model = "TB_Bands.glb", Color = new Color(0.90f, 0.70f, 0.20f), IconTilt = new Vector3(-50f, 0f, 0f), Description = "A roll of gold paper cigar bands. One roll and three Rolling Tobacco make three Golden Leaf Cigars at a Smoke Shop Bench." }
                };

            // Recipes name loose items by their ItemDef Id (Item, OutItem) and sold products by
            // their ProductSpec Key (Product, OutProduct), so these strings must match the entries
            // above exactly. Traced through the chain: one seed packet and one food jug give 10
            // green leaves, either cure turns those 10 into 6 Rolling Tobacco, and 6 pouches cover
            // three Classic Reds batches of 2 each, or 15 packs. At list prices that is 6 × 18 =
            // 108 sold as pouches, against 15 × 28 = 420 as packs, less 3 × 8 = 24 for the tube
            // boxes.
            def.Stations = new[] {
                new StationSpec {
                    // 480 minutes is the eight hours the description gives. The Air Cure and Slow
                    // Cure recipes on the next station take the same 10 leaves and give the same 6
                    // pouches; they differ only in Minutes (360 against 720) and in the Quality
                    // value they set (2 against 3).
                    Id = "tb_growbed", Name = "Tobacco Grow Bed", Price = 1200f, Model = "TB_GrowBed.glb", Verb = "Growing", Box = new Vector3(1.6f, 0.62f, 0.70f),
                    Description = "A long raised bed with a grow light. Sow tobacco seeds with plant food and it grows ten big green leaves in eight hours, day or night.",
                    Lamp = "GrowLight", Busy = "Plants", Tray = "Ready",
                    Recipes = new[] { new RecipeSpec { Name = "Tobacco Leaves", Note = "A packet of seeds and a jug of plant food grow ten green leaves.", Minutes = 480f, OutItem = "tb_greenleaf", OutQty = 10,
                        Inputs = new[] { new InputSpec { Item = "tb_seeds" }, new InputSpec { Item = "tb_food" } } } }
                },
                new StationSpec {
                    Id = "tb_rack", Name = "Curing Rack", Price = 1600f, Model = "TB_Rack.glb", Verb = "Curing", Box = new Vector3(1.3f, 1.8f, 0.6f),
                    Description = "A barn-wood rack with a heat lamp and a fan. Hang green leaves on it and they cure golden brown, then get shredded into Rolling Tobacco.",
                    Spin = new[] { "Fan:z:240" }, Lamp = "HeatLamp", Busy = "Hanging", Tray = "Ready",
                    Recipes = new[] {
                        new RecipeSpec { Name = "Air Cure", Note = "Ten green leaves cure into six pouches of Standard Rolling Tobacco in six hours.",
                            Quality = 2, Inputs = new[] { new InputSpec { Item = "tb_greenleaf", Qty = 10 } }, Minutes = 360f, OutProduct = "rolling-tobacco", OutQty = 6 },
                        new RecipeSpec { Name = "Slow Cure", Note = "Twelve hours of slow curing make Premium Rolling Tobacco (and everything made from it).",
                            Quality = 3, Inputs = new[] { new InputSpec { Item = "tb_greenleaf", Qty = 10 } }, Minutes = 720f, OutProduct = "rolling-tobacco", OutQty = 6 }
                    }
                },
                new StationSpec {
                    Id = "tb_bench", Name = "Smoke Shop Bench", Price = 2200f, Model = "TB_Bench.glb", Verb = "Making", Box = new Vector3(1.4f, 1.05f, 0.65f),
                    Description = "A workbench with a cigarette filling machine, a cigar mould and a pod filler. Makes packs of cigarettes, menthols, cigars and nicotine pods from your Rolling Tobacco.",
                    Slide = new[] { "Plunger:0.025:0.5" }, Lamp = "Lamp", Tray = "Tray",
                    Recipes = new[] {
                        new RecipeSpec { Name = "Classic Reds", Note = "Two Rolling Tobacco and a box of filter tubes make five packs.",
                            Inputs = new[] { new InputSpec { Product = "rolling-tobacco", Qty = 2 }, new InputSpec { Item = "tb_tubes" } }, Minutes = 40f, OutProduct = "classic-reds", OutQty = 5 },
                        new RecipeSpec { Name = "Arctic Menthols", Note = "Two Rolling Tobacco and a box of menthol filters make five packs.",
                            Inputs = new[] { new InputSpec { Product = "rolling-tobacco", Qty = 2 }, new InputSpec { Item = "tb_menthol" } }, Minutes = 40f, OutProduct = "arctic-menthols", OutQty = 5 },
                        new RecipeSpec { Name = "Buzz Pods", Note = "Two Rolling Tobacco and a tray of empty pods fill four Buzz Pods.",
                            Inputs = new[] { new InputSpec { Product = "rolling-tobacco", Qty = 2 }, new InputSpec { Item = "tb_pods" } }, Minutes = 60f, OutProduct = "buzz-pods", OutQty = 4 },
                        new RecipeSpec { Name = "Golden Leaf Cigars", Note = "Three Rolling Tobacco and a roll of bands make three cigars.",
                            Inputs = new[] { new InputSpec { Product = "rolling-tobacco", Qty = 3 }, new InputSpec { Item = "tb_bands" } }, Minutes = 90f, OutProduct = "golden-leaf-cigar", OutQty = 3 }
                    }
                }
            };

            // PACKAGING: a Tobacco Tin holding five, packed at the game's
            // packaging station like a jar.
            def.Pack = new PackSpec { Id = "tb_tin", Name = "Tobacco Tin", Model = "TB_Tin.glb", Template = "jar", Price = 3f,
                Tint = new Color(0.55f, 0.32f, 0.12f),
                Description = "A flat tin with a leaf on the lid that holds five pouches, packs, pods or cigars. Pack them into it at a packaging station, the same as a jar." };

            // VERN: the supplier.
            def.Supplier = new PersonSpec {
                Id = "tb_vern", First = "Vern", Last = "Dooley", Gender = 0f, Height = 0.98f, Weight = 0.6f,
                Skin = new Color32(226, 184, 152, 255), Hair = "Avatar/Hair/balding/Balding", HairCol = new Color(0.70f, 0.68f, 0.64f),
                Face = "Avatar/Layers/Face/Face_SlightSmile",
                Top = "Avatar/Layers/Top/FlannelButtonUp", TopCol = new Color(0.55f, 0.16f, 0.12f),
                Bottom = "Avatar/Layers/Bottom/Jeans", BottomCol = new Color(0.16f, 0.20f, 0.30f),
                Shoes = "Avatar/Accessories/Feet/CombatBoots/CombatBoots", ShoeCol = new Color(0.35f, 0.22f, 0.12f),
                Head = "Avatar/Accessories/Head/PorkpieHat/PorkpieHat", HeadCol = new Color(0.30f, 0.24f, 0.16f),
                Chest = "Avatar/Accessories/Chest/OpenVest/OpenVest", ChestCol = new Color(0.22f, 0.15f, 0.08f) };
            // Fixed identifier strings, stored as they are; nothing in this file reads them.
            def.StashDrop = "86835825-f5f8-454d-9c74-c31e257f9cc2";
            def.OldStashDrop = "64d10032-64a9-4cd9-8750-8048d71c5029";
            // The {where} token is left as literal text here; nothing in this file replaces it.
            def.StashText = "Almost forgot: what you order goes on your tab, and you settle up at my stash {where}. It's marked on your map.";
            // Written as the supplier's first text. The items it offers line up with the three
            // stations, the seven ItemDefs and the tin above, so it needs editing whenever that
            // list changes.
            def.SupplierIntro = "Vern Dooley here, I run the smoke shop. Heard you've got a green thumb. Tobacco's legal, steady money and the cops couldn't care less. I can sell you a Grow Bed, a Curing Rack, a Smoke Shop Bench, seeds, plant food, filter tubes, menthol filters, empty pods, cigar bands and tins. Text me an order and I'll leave it at a drop. Grow it, cure it, roll it, and my regulars Downtown will smoke all you make.";
            // An empty array, not null: the pack defines no customers of its own, and any loop
            // over it runs zero times.
            def.Customers = System.Array.Empty<PersonSpec>();

            return def;
        }

        /// <summary>
        /// Runs once when MelonLoader initialises the mod. It is the only place Build is called.
        /// </summary>
        public override void OnInitializeMelon()
        {
            try
            {
                // Init takes the module itself, the finished definition and the Harmony instance;
                // Patch runs only after Init returns. If Init throws, Patch is skipped and control
                // goes straight to the catch, so the pack is never half patched by this method.
                LabHost.Init(this, Build(), HarmonyInstance);
                LegalTobacco.Patch(HarmonyInstance);
                // Logged only when both Init and Patch have returned without throwing.
                LoggerInstance.Msg("Tobacco Barn loaded. Vern Dooley texts you once you're in your save; order the Grow Bed from him.");
            }
            catch (System.Exception ex)
            {
                // Logs only the exception's Message, not its stack trace, and the exception goes
                // no further, so MelonLoader keeps loading other mods.
                LoggerInstance.Error("Tobacco Barn couldn't start: " + ex.Message + ". It needs MelonLoader 0.7 and S1API (Bars fork) 3.2.3 or newer.");
            }
        }
        /// <summary>
        /// LabHost.Update is not guarded here, so an exception from it leaves this method and
        /// Smoke.Update does not run that frame. An exception from Smoke.Update itself is caught
        /// and dropped, and it runs again on the next frame.
        /// </summary>
        public override void OnUpdate() { LabHost.Update(); try { Smoke.Update(); } catch { } }
        /// <summary>
        /// The GUI callback is passed straight to LabHost with no guard, unlike Smoke.Update in the
        /// update callback.
        /// </summary>
        public override void OnGUI() { LabHost.OnGUI(); }
    }

    // The supplier's NPC.
    public sealed class VernDooley : LabSupplierNpc { }
}
