/*
 * Defines the Poppy Lab module: Build fills one LabDef with products, buyable items, two stations
 * and their recipes, a pack, a supplier and stash texts, and OnInitializeMelon passes that
 * definition, the module and its Harmony instance to LabHost.Init. Tar and Cook are helpers that
 * Build uses to produce the three tar products and the three kettle recipes, which differ in only
 * a few values. Goods move in two stages: the planter turns seeds and soil into 12 pods, and the
 * kettle turns 10 pods plus fuel, and an optional essence, into 4 tar. After start-up, OnUpdate
 * and OnGUI only forward to LabHost.
 */
using System;
using System.Collections.Generic;
using MelonLoader;
using UnityEngine;
using S1API.Map;
using S1API.Products;
using S1API.Properties;
using S1API.Properties.Interfaces;

using DP_PoppyLab.DordeTia;

namespace PoppyLabMod
{
    // Poppy Lab: a poppy planter and a resin kettle out by the docks, supplied
    // by Silas Rourke.
    public sealed class PoppyCore : DrugPack.LabModule
    {
        /// <summary>
        /// Builds a new LabDef on each call. String keys hold the definition together: every recipe
        /// OutProduct and Product input must match a ProductSpec Key, and every Item input must
        /// match an ItemDef Id. Renaming a key therefore means renaming every use of it, here and
        /// in Tar and Cook.
        /// </summary>
        internal static LabDef Build()
        {
            var L = new LabDef();
            // Every item, station, pack and supplier Id below starts with this Prefix, as in
            // pl_seeds, pl_kettle, pl_tin and pl_silas. Product keys such as poppy-pods do not.
            L.Title = "Poppy Lab"; L.Folder = "PoppyLab"; L.Prefix = "pl_";
            L.Ns = "eldelio.poppylab";
            L.Short = "poppy"; L.KindName = "Poppy"; L.Accent = new Color(0.86f, 0.22f, 0.16f);
            // Compat and InputType are set by casting the integer 5 to DrugType, not by a named
            // member.
            L.Compat = (DrugType)5; L.InputType = (DrugType)5; L.InputName = "pods";
            L.Template = "meth"; L.Region = Region.Docks;
            L.DevKey = KeyCode.Period; L.DevRow = 1;
            // Poppy Pods is the only Base product and the only one marked UnlistOnce. The three
            // tars come from Tar, which fixes their model, addictiveness, icon angle and bag
            // scale, so they differ only in key, name, price, tint, blurb and properties.
            L.Products = new[] {
                new ProductSpec { Key = "poppy-pods", Name = "Poppy Pods", Base = true, UnlistOnce = true,
                    Price = 20f, Addictiveness = 0.20f, Model = "PL_Pods.glb",
                    Description = "Dried poppy pods from your own planter. Cook them down in a Resin Kettle, or sell them as they are.",
                    Properties = new PropertyBase[] { Property.Sedating, Property.Calming },
                    IconEuler = new Vector3(25f, 30f, 0f) },
                Tar("black-tar", "Black Tar", 120f, new Color(0.07f, 0.035f, 0.02f), "Thick, dark and heavy. The classic.",
                    Property.Sedating, Property.Euphoric, Property.Foggy),
                Tar("golden-lotus", "Golden Lotus", 165f, new Color(0.85f, 0.55f, 0.08f), "Cooked down with lotus essence: smooth, golden and floaty.",
                    Property.Euphoric, Property.Calming, Property.AntiGravity),
                Tar("red-dragon", "Red Dragon", 145f, new Color(0.45f, 0.04f, 0.03f), "Cooked down with dragon pepper oil. It bites, then it hits.",
                    Property.Spicy, Property.Euphoric, Property.Energizing)
            };
            // The descriptions state the counts the player relies on, such as one canister or one
            // vial per batch, so they must be edited together with the recipes. Both soils share
            // PL_Soil.glb and both vials share PL_Vial.glb; each is told apart by its Color and,
            // for the rich mix and the vials, by its Tint.
            L.Items = new[] {
                new ItemDef { Id = "pl_seeds", Name = "Poppy Seeds", Price = 25, Stack = 20,
                    Model = "PL_Seeds.glb", Color = new Color(0.86f, 0.22f, 0.16f),
                    Description = "A packet of poppy seeds. Sow a packet in a Poppy Planter with a bag of soil." },
                new ItemDef { Id = "pl_soil", Name = "Planter Soil", Price = 12, Stack = 10,
                    Model = "PL_Soil.glb", Color = new Color(0.35f, 0.25f, 0.15f),
                    Description = "A bag of plain potting soil for the Poppy Planter. Grows Standard pods." },
                new ItemDef { Id = "pl_richsoil", Name = "Rich Planter Mix", Price = 40, Stack = 10,
                    Model = "PL_Soil.glb", Color = new Color(0.20f, 0.45f, 0.20f),
                    Tint = new Color(0.16f, 0.42f, 0.18f),
                    Description = "A bag of rich, fed potting mix for the Poppy Planter. Grows Premium pods." },
                new ItemDef { Id = "pl_fuel", Name = "Kettle Fuel", Price = 18, Stack = 10,
                    Model = "PL_Fuel.glb", Color = new Color(0.2f, 0.4f, 0.8f),
                    Description = "A canister of burner fuel for the Resin Kettle. One canister runs one batch." },
                new ItemDef { Id = "pl_lotus", Name = "Lotus Essence", Price = 45, Stack = 10,
                    Model = "PL_Vial.glb", Color = new Color(0.9f, 0.65f, 0.15f),
                    Tint = new Color(0.9f, 0.62f, 0.12f),
                    Description = "A vial of golden lotus essence. One vial turns a batch at the Resin Kettle into Golden Lotus." },
                new ItemDef { Id = "pl_pepper", Name = "Dragon Pepper Oil", Price = 40, Stack = 10,
                    Model = "PL_Vial.glb", Color = new Color(0.75f, 0.1f, 0.06f),
                    Tint = new Color(0.7f, 0.06f, 0.04f),
                    Description = "A vial of fiery pepper oil. One vial turns a batch at the Resin Kettle into Red Dragon." }
            };
            // The two planter recipes differ only in soil and Quality: 2 for plain soil and 3 for
            // rich mix. Both take 480 minutes and yield 12 pods. Each kettle recipe takes 10 pods,
            // so one planter batch covers one kettle batch with 2 pods left over.
            L.Stations = new[] {
                new StationSpec { Id = "pl_planter", Name = "Poppy Planter", Price = 1500, Model = "PL_Planter.glb",
                    Verb = "Growing", Box = new Vector3(1.50f, 0.62f, 0.65f),
                    Description = "A raised wooden planter with a grow light. Sow poppy seeds in soil and it grows a tray of poppy pods in eight hours, day or night.",
                    Lamp = "GrowLight", Busy = "Plants", Tray = "Ready",
                    Recipes = new[] {
                        new RecipeSpec { Name = "Poppy Pods", Note = "Plain soil grows Standard pods.", Quality = 2,
                            Minutes = 480f, OutProduct = "poppy-pods", OutQty = 12,
                            Inputs = new[] { new InputSpec { Item = "pl_seeds" }, new InputSpec { Item = "pl_soil" } } },
                        new RecipeSpec { Name = "Premium Pods", Note = "Rich planter mix grows Premium pods.", Quality = 3,
                            Minutes = 480f, OutProduct = "poppy-pods", OutQty = 12,
                            Inputs = new[] { new InputSpec { Item = "pl_seeds" }, new InputSpec { Item = "pl_richsoil" } } }
                    } },
                new StationSpec { Id = "pl_kettle", Name = "Resin Kettle", Price = 2200, Model = "PL_Kettle.glb",
                    Verb = "Cooking", Box = new Vector3(1.10f, 1.15f, 0.62f),
                    Description = "A copper kettle over a gas burner, with a cooling tray. Cook poppy pods down with a canister of fuel; add an essence for the fancier blends.",
                    Spin = new[] { "Stirrer:y:70" }, Busy = "Flame", Lamp = "Dial", Tray = "Cooling",
                    Recipes = new[] {
                        Cook("Black Tar", "black-tar", null, "Pods and fuel. Dark, heavy, the classic."),
                        Cook("Golden Lotus", "golden-lotus", "pl_lotus", "Add a vial of Lotus Essence for a smooth, golden batch."),
                        Cook("Red Dragon", "red-dragon", "pl_pepper", "Add a vial of Dragon Pepper Oil for a batch with a bite.")
                    } }
            };
            L.Pack = new PackSpec { Id = "pl_tin", Name = "Tar Tin", Model = "PL_Tin.glb", Template = "jar",
                Price = 4f, Tint = new Color(0.32f, 0.07f, 0.05f),
                Description = "A small round tin that holds five. Pack your tar into it at a packaging station, the same as a jar." };
            L.Supplier = new PersonSpec { Id = "pl_silas", First = "Silas", Last = "Rourke",
                Gender = 0f, Height = 0.98f, Weight = 0.55f,
                Skin = new Color32(214, 170, 140, 255),
                Hair = "Avatar/Hair/receding/Receding", HairCol = new Color(0.62f, 0.60f, 0.58f),
                Face = "Avatar/Layers/Face/Face_SlightFrown",
                Top = "Avatar/Layers/Top/RolledButtonUp", TopCol = new Color(0.30f, 0.32f, 0.36f),
                Bottom = "Avatar/Layers/Bottom/Jeans", BottomCol = new Color(0.15f, 0.17f, 0.22f),
                Shoes = "Avatar/Accessories/Feet/CombatBoots/CombatBoots", ShoeCol = new Color(0.22f, 0.15f, 0.10f),
                Head = "Avatar/Accessories/Head/FlatCap/FlatCap", HeadCol = new Color(0.25f, 0.22f, 0.20f),
                Chest = "Avatar/Accessories/Chest/OpenVest/OpenVest", ChestCol = new Color(0.12f, 0.12f, 0.14f) };
            L.StashDrop = "eff8fff2-0f89-4936-aef5-c4d383ea4f50";
            // The string is not interpolated, so {where} stays in StashText as a literal token.
            L.StashText = "One more thing. Orders go on your tab, and what you owe goes in my stash, {where}. It's marked on your map.";
            L.SupplierIntro = "Silas Rourke here. A friend says you can keep your mouth shut. I deal in old-world goods: poppy seeds, planters, the Resin Kettle and everything that goes in it, and tins to sell it in. Text me what you need and I'll leave it at a drop. The dock crowd pays well for good tar.";
            // This is an empty array, not null, so this lab defines no customers of its own.
            L.Customers = new PersonSpec[0];
            return L;
        }

        /// <summary>
        /// Appends a fixed sentence to the blurb, so the blurb should end with its own full stop,
        /// as all three calls do.
        /// </summary>
        static ProductSpec Tar(string key, string name, float price, Color tint, string blurb, params PropertyBase[] props)
        {
            return new ProductSpec { Key = key, Name = name, Price = price, Tint = tint,
                Model = "PL_Tar.glb", Properties = props, Addictiveness = 0.55f,
                Description = blurb + " Cooked down from poppy pods you grew yourself.",
                IconEuler = new Vector3(35f, 25f, 0f), BagScale = 0.9f };
        }

        /// <summary>
        /// Builds one kettle recipe. Every recipe takes 10 poppy-pods and 1 pl_fuel and yields 4 of
        /// the product. A non-null extra adds one unit of that item and raises the time from 120 to
        /// 150 minutes. For example, Red Dragon passes pl_pepper and gets three inputs and 150
        /// minutes, while Black Tar passes null and gets two inputs and 120 minutes. Quality is not
        /// set here, unlike in the planter recipes.
        /// </summary>
        static RecipeSpec Cook(string name, string product, string extra, string note)
        {
            var inputs = new List<InputSpec> {
                new InputSpec { Product = "poppy-pods", Qty = 10 },
                new InputSpec { Item = "pl_fuel", Qty = 1 }
            };
            if (extra != null) inputs.Add(new InputSpec { Item = extra, Qty = 1 });
            return new RecipeSpec { Name = name, Note = note + " As good as the pods that go in.",
                Inputs = inputs.ToArray(), OutProduct = product, OutQty = 4,
                Minutes = extra != null ? 150f : 120f };
        }

        /// <summary>
        /// Build is called inside the try, so an exception from building the definition or from
        /// LabHost.Init is caught. Only its message is logged as an error, and nothing is rethrown.
        /// </summary>
        public override void OnInitializeMelon()
        {
            try
            {
                LabHost.Init(this, Build(), HarmonyInstance);
                LoggerInstance.Msg("Poppy Lab loaded. Silas Rourke texts you once you're in your save; order the gear from him.");
            }
            catch (Exception e) { LoggerInstance.Error("Poppy Lab couldn't start: " + e.Message + ". It needs MelonLoader 0.7 and S1API (Bars fork) 3.2.3 or newer."); }
        }
        /// <summary>
        /// MelonLoader calls these every frame and on every GUI event, and both calls simply
        /// forward to LabHost.
        /// </summary>
        public override void OnUpdate() { LabHost.Update(); }
        public override void OnGUI() { LabHost.OnGUI(); }
    }
}
