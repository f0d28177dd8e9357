/*
 * Defines a mod whose whole content is a single LabDef value, built here and handed to LabHost,
 * which does all the registering and running. Build lays out the production chain. Seeds plus a
 * soil bag in the planter give pods. Pods plus a fuel canister, and optionally one additive vial,
 * in the kettle give one of three tars. Products are linked to recipes only by matching key and id
 * strings. The Tar and Cook helpers stamp out the three tar products and three kettle recipes from
 * shared defaults. The MelonLoader entry points pass initialization, per-frame updates and GUI
 * drawing on to LabHost.
 */
using System;
using System.Collections.Generic;
using MelonLoader;
using S1API.Map;
using S1API.Products;
using S1API.Properties;
using S1API.Properties.Interfaces;
using UnityEngine;
using DordeTia;

namespace PoppyLabMod
{
    // Poppy Lab: grow your own pods in the Poppy Planter (plain soil grows Standard, rich soil
    // grows Premium), then cook them down in the Resin Kettle into Black Tar (with dragon pepper
    // oil you get Red Dragon, with lotus essence Golden Lotus). Packaged in a tin.
    // Needs S1API 3.2.3+.
    public sealed class PoppyCore : MelonMod
    {
        // The whole lab: products, items, machines, the supplier and the packaging.
        internal static LabDef Build() => new LabDef
        {
            Title = "Poppy Lab",
            Folder = "PoppyLab",
            Prefix = "pl_",
            Ns = "eldelio.poppylab",
            Short = "poppy",
            KindName = "Poppy",
            Accent = new Color(0.86f, 0.22f, 0.16f),              // the poppy red
            Compat = DrugType.Heroin,
            InputType = DrugType.Heroin,
            InputName = "pods",
            Template = "meth",
            Region = Region.Docks,
            DevKey = KeyCode.Period,
            DevRow = 1,
            Products = new[]
            {
                new ProductSpec
                {
                    // Base product "poppy-pods" is referenced by this exact key as the output of
                    // both planter recipes and as the 10-pod input in every kettle recipe from
                    // Cook. Renaming it means changing all three places. Its addictiveness of 0.2
                    // sits well below the 0.55 that Tar gives every tar.
                    Key = "poppy-pods", Name = "Poppy Pods", Base = true, UnlistOnce = true,
                    Price = 20f, Addictiveness = 0.2f, Model = "PL_Pods.glb",
                    Description = "Dried poppy pods from your own planter. Cook them down in a Resin Kettle, or sell them as they are.",
                    Properties = new PropertyBase[] { Property.Sedating, Property.Calming },
                    IconEuler = new Vector3(25f, 30f, 0f),
                },
                Tar("black-tar", "Black Tar", 120f, new Color(0.07f, 0.035f, 0.02f),
                    "Thick, dark and heavy. The classic.",
                    Property.Sedating, Property.Euphoric, Property.Foggy),
                Tar("golden-lotus", "Golden Lotus", 165f, new Color(0.85f, 0.55f, 0.08f),
                    "Cooked down with lotus essence: smooth, golden and floaty.",
                    Property.Euphoric, Property.Calming, Property.AntiGravity),
                Tar("red-dragon", "Red Dragon", 145f, new Color(0.45f, 0.04f, 0.03f),
                    "Cooked down with dragon pepper oil. It bites, then it hits.",
                    Property.Spicy, Property.Euphoric, Property.Energizing),
            },
            Items = new[]
            {
                new ItemDef
                {
                    // Item ids here are the strings that recipe InputSpec.Item values point to.
                    // "pl_seeds" feeds both planter recipes, "pl_soil" and "pl_richsoil" pick the
                    // planter recipe, and "pl_fuel", "pl_lotus" and "pl_pepper" feed Cook. Seeds
                    // stack to 20, while every other item stacks to 10.
                    Id = "pl_seeds", Name = "Poppy Seeds", Price = 25f, Stack = 20,
                    Model = "PL_Seeds.glb", Color = new Color(0.86f, 0.22f, 0.16f),
                    Description = "A packet of poppy seeds. Sow a packet in a Poppy Planter with a bag of soil.",
                },
                new ItemDef
                {
                    Id = "pl_soil", Name = "Planter Soil", Price = 12f, Stack = 10,
                    Model = "PL_Soil.glb", Color = new Color(0.35f, 0.25f, 0.15f),
                    Description = "A bag of plain potting soil for the Poppy Planter. Grows Standard pods.",
                },
                new ItemDef
                {
                    Id = "pl_richsoil", Name = "Rich Planter Mix", Price = 40f, Stack = 10,
                    Model = "PL_Soil.glb", Color = new Color(0.2f, 0.45f, 0.2f), Tint = new Color(0.16f, 0.42f, 0.18f),
                    Description = "A bag of rich, fed potting mix for the Poppy Planter. Grows Premium pods.",
                },
                new ItemDef
                {
                    Id = "pl_fuel", Name = "Kettle Fuel", Price = 18f, Stack = 10,
                    Model = "PL_Fuel.glb", Color = new Color(0.2f, 0.4f, 0.8f),
                    Description = "A canister of burner fuel for the Resin Kettle. One canister runs one batch.",
                },
                new ItemDef
                {
                    Id = "pl_lotus", Name = "Lotus Essence", Price = 45f, Stack = 10,
                    Model = "PL_Vial.glb", Color = new Color(0.9f, 0.65f, 0.15f), Tint = new Color(0.9f, 0.62f, 0.12f),
                    Description = "A vial of golden lotus essence. One vial turns a batch at the Resin Kettle into Golden Lotus.",
                },
                new ItemDef
                {
                    Id = "pl_pepper", Name = "Dragon Pepper Oil", Price = 40f, Stack = 10,
                    Model = "PL_Vial.glb", Color = new Color(0.75f, 0.1f, 0.06f), Tint = new Color(0.7f, 0.06f, 0.04f),
                    Description = "A vial of fiery pepper oil. One vial turns a batch at the Resin Kettle into Red Dragon.",
                },
            },
            Stations = new[]
            {
                // Sow a packet of seeds plus a bag of soil; the soil decides the quality.
                new StationSpec
                {
                    // Both planter recipes take 480 minutes, which matches the eight hours in the
                    // description text. Any change to Minutes should be matched in that text.
                    Id = "pl_planter", Name = "Poppy Planter", Price = 1500f, Model = "PL_Planter.glb",
                    Verb = "Growing", Box = new Vector3(1.5f, 0.62f, 0.65f),
                    Description = "A raised wooden planter with a grow light. Sow poppy seeds in soil and it grows a tray of poppy pods in eight hours, day or night.",
                    Lamp = "GrowLight", Busy = "Plants", Tray = "Ready",
                    Recipes = new[]
                    {
                        new RecipeSpec
                        {
                            // The two planter recipes differ only in the soil item and in Quality,
                            // 2 for plain soil and 3 for rich mix. Each gives 12 pods. Their
                            // inputs set no Qty, so they use whatever default InputSpec carries.
                            // This differs from Cook, which sets Qty explicitly.
                            Name = "Poppy Pods", Note = "Plain soil grows Standard pods.", Quality = 2, Minutes = 480f,
                            OutProduct = "poppy-pods", OutQty = 12,
                            Inputs = new[] { new InputSpec { Item = "pl_seeds" }, new InputSpec { Item = "pl_soil" } },
                        },
                        new RecipeSpec
                        {
                            Name = "Premium Pods", Note = "Rich planter mix grows Premium pods.", Quality = 3, Minutes = 480f,
                            OutProduct = "poppy-pods", OutQty = 12,
                            Inputs = new[] { new InputSpec { Item = "pl_seeds" }, new InputSpec { Item = "pl_richsoil" } },
                        },
                    },
                },
                new StationSpec
                {
                    Id = "pl_kettle", Name = "Resin Kettle", Price = 2200f, Model = "PL_Kettle.glb",
                    Verb = "Cooking", Box = new Vector3(1.1f, 1.15f, 0.62f), Spin = new[] { "Stirrer:y:70" },
                    Description = "A copper kettle over a gas burner, with a cooling tray. Cook poppy pods down with a canister of fuel; add an essence for the fancier blends.",
                    Busy = "Flame", Lamp = "Dial", Tray = "Cooling",
                    Recipes = new[] { Cook("Black Tar", "black-tar", null, "Pods and fuel. Dark, heavy, the classic."),
                        Cook("Golden Lotus", "golden-lotus", "pl_lotus", "Add a vial of Lotus Essence for a smooth, golden batch."),
                        Cook("Red Dragon", "red-dragon", "pl_pepper", "Add a vial of Dragon Pepper Oil for a batch with a bite.") },
                },
            },
            Pack = new PackSpec
            {
                Id = "pl_tin", Name = "Tar Tin", Model = "PL_Tin.glb", Template = "jar",
                Price = 4f, Tint = new Color(0.32f, 0.07f, 0.05f),
                Description = "A small round tin that holds five. Pack your tar into it at a packaging station, the same as a jar.",
            },
            Supplier = new PersonSpec
            {
                Id = "pl_silas", First = "Silas", Last = "Rourke",
                Gender = 0f, Height = 0.98f, Weight = 0.55f, Skin = new Color32(214, 170, 140, 255),
                Hair = "Avatar/Hair/receding/Receding", HairCol = new Color(0.62f, 0.6f, 0.58f),
                Face = "Avatar/Layers/Face/Face_SlightFrown",
                Top = "Avatar/Layers/Top/RolledButtonUp", TopCol = new Color(0.3f, 0.32f, 0.36f),
                Bottom = "Avatar/Layers/Bottom/Jeans", BottomCol = new Color(0.15f, 0.17f, 0.22f),
                Shoes = "Avatar/Accessories/Feet/CombatBoots/CombatBoots", ShoeCol = new Color(0.22f, 0.15f, 0.1f),
                Head = "Avatar/Accessories/Head/FlatCap/FlatCap", HeadCol = new Color(0.25f, 0.22f, 0.2f),
                Chest = "Avatar/Accessories/Chest/OpenVest/OpenVest", ChestCol = new Color(0.12f, 0.12f, 0.14f),
            },
            StashDrop = "eff8fff2-0f89-4936-aef5-c4d383ea4f50",
            StashText = "One more thing. Orders go on your tab, and what you owe goes in my stash, {where}. It's marked on your map.",
            SupplierIntro = "Silas Rourke here. A friend says you can keep your mouth shut. I deal in old-world goods: poppy seeds, planters, the Resin Kettle and everything that goes in it, and tins to sell it in. Text me what you need and I'll leave it at a drop. The dock crowd pays well for good tar.",
            Customers = Array.Empty<PersonSpec>(),
        };

        // A tar product: its own tint and effect stack on the shared tar model.
        private static ProductSpec Tar(string key, string name, float price, Color tint, string blurb, params PropertyBase[] props)
        {
            // Every tar shares the same model, addictiveness, icon angle and bag scale; only key,
            // name, price, tint and effects vary. The blurb gets a fixed sentence appended. For
            // example, "Thick, dark and heavy. The classic." becomes "Thick, dark and heavy. The
            // classic. Cooked down from poppy pods you grew yourself."
            return new ProductSpec
            {
                Key = key, Name = name, Price = price, Tint = tint,
                Model = "PL_Tar.glb", Properties = props, Addictiveness = 0.55f,
                Description = blurb + " Cooked down from poppy pods you grew yourself.",
                IconEuler = new Vector3(35f, 25f, 0f), BagScale = 0.9f,
            };
        }

        // A kettle cook: ten pods and a fuel canister, plus the optional extra; four tar out.
        private static RecipeSpec Cook(string name, string product, string extra, string note)
        {
            // Every kettle recipe starts from the same two inputs: 10 units of the "poppy-pods"
            // product, matched by product key, and one "pl_fuel" item, matched by item id. One
            // 12-pod planter tray therefore covers one cook with 2 pods left over.
            List<InputSpec> inputs = new List<InputSpec>
            {
                new InputSpec { Product = "poppy-pods", Qty = 10 },
                new InputSpec { Item = "pl_fuel", Qty = 1 },
            };
            // A null extra gives the plain two-input Black Tar recipe. Any other id adds a third
            // input of exactly one of that item.
            if (extra != null) inputs.Add(new InputSpec { Item = extra, Qty = 1 });
            // The cook time depends only on whether an extra is present: 150 minutes with one, 120
            // without. For example, Golden Lotus takes 10 pods, 1 fuel and 1 "pl_lotus" and gives
            // 4 "golden-lotus" after 150 minutes. Unlike the planter recipes, no Quality is set
            // here.
            return new RecipeSpec
            {
                Name = name, Note = note + " As good as the pods that go in.",
                Inputs = inputs.ToArray(), OutProduct = product, OutQty = 4,
                Minutes = extra != null ? 150f : 120f,
            };
        }

        /// <summary>
        /// MelonLoader calls this once when the mod loads, before the per-frame callbacks below.
        /// </summary>
        public override void OnInitializeMelon()
        {
            // Any exception from Build or LabHost.Init is caught here, so the failure is logged
            // and MelonLoader keeps running. Only the exception message is logged, not its stack
            // trace.
            try
            {
                // Build creates a fresh LabDef on each call. The mod's own HarmonyInstance,
                // supplied by MelonMod, is passed along with it.
                LabHost.Init(this, Build(), HarmonyInstance);
                // This message is reached only if Init returned without throwing.
                LoggerInstance.Msg("Poppy Lab loaded. Silas Rourke texts you once you're in your save; order the gear from him.");
            }
            catch (Exception e)
            {
                // The logged text always names the loader and API requirements, whatever the
                // actual exception was. Read e.Message for the real cause.
                LoggerInstance.Error("Poppy Lab couldn't start: " + e.Message + ". It needs MelonLoader 0.7 and S1API (Bars fork) 3.2.3 or newer.");
            }
        }

        /// <summary>
        /// Runs every frame and simply forwards to LabHost; this class keeps no state of its own
        /// between frames.
        /// </summary>
        public override void OnUpdate() { LabHost.Update(); }
        /// <summary>
        /// Unity's immediate-mode GUI can call OnGUI several times per frame, once per GUI event,
        /// so LabHost.OnGUI receives each of those calls.
        /// </summary>
        public override void OnGUI() { LabHost.OnGUI(); }
    }

    // A lab supplier is just a LabSupplierNpc subclass.
    public sealed class SilasRourke : LabSupplierNpc { }
}
