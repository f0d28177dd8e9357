/*
 * Watches the item in the player's hand each frame. When one of the mod's made tobacco products
 * loses a unit soon after a left-click hold with the cursor hidden, it spawns a short smoke puff,
 * logs the change and shows a hint that depends on the product. Update is the single entry point,
 * driven from TobaccoCore.OnUpdate: it always runs Animate first, then reads the equipped item
 * through ItemInstanceRef and compares its quantity with the value kept from the previous frame.
 * Puff creates four spheres and queues them in a shared list that Animate moves, grows, fades and
 * destroys over three seconds. The file also holds a console helper for testing and the full
 * LabDef describing the mod's products, items, stations, recipes, packaging and supplier.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TobaccoBarnMod
{
    // Smoking one of the mod's made tobacco products (packs, pods, cigars; not
    // the Rolling Tobacco pouch) makes a faint white puff near the player's
    // view and a hint. Polled off the HELD item: item still in hand + product
    // name + count drops shortly after the mouse was held without a cursor
    // (no inventory/pause menu open).
    // The puff is a short burst: four small white spheres that rise, grow and
    // fade in front of the camera, then clean themselves up.
    internal static class Smoke
    {
        /// <summary>
        /// Every product ID the mod registers has this form: the namespace set in Build, then
        /// ':products/', then the product key. SmokeDev.Give uses the same full form. Changing the
        /// namespace or the product keys in Build without changing this prefix stops the puff from
        /// firing.
        /// </summary>
        const string Ns = "eldelio.tobaccobarn:products/";
        const float HoldTime = 1.3f, Cooldown = 6f;
        static float _hold;
        /// <summary>
        /// _upAt is the unscaled time of the most recent frame on which the button was held with
        /// the cursor hidden. It starts at -10, so even at time zero the gap is already 10 seconds,
        /// more than the 8-second window, and no drop counts before the first press.
        /// </summary>
        static float _cool, _upAt = -10f, _held;
        static UnityEngine.Material _puffMat; static string _lastId;
        /// <summary>
        /// _lastQty is the held quantity seen on the previous frame, or -1 when there is no
        /// baseline yet. A drop only counts against a real earlier reading.
        /// </summary>
        static int _lastQty = -1, _startQty = -1;
        /// <summary>
        /// Live puffs. Each entry holds the sphere's transform, its start time in scaled game
        /// seconds, and its constant velocity in world units per second. Puff appends entries and
        /// Animate removes them.
        /// </summary>
        static readonly System.Collections.Generic.List<(Transform, float, Vector3)> _puffs
            = new System.Collections.Generic.List<(Transform, float, Vector3)>();

        /// <summary>
        /// Called once per frame. Each frame either resets the baseline or stores the current ID
        /// and quantity. So a single loss of one unit triggers exactly one puff, because on the
        /// next frame the stored quantity already equals the new one.
        /// </summary>
        public static void Update()
        {
            // Runs before the held-item checks, so puffs already in the air keep moving and still
            // get destroyed after the player switches to another item.
            Animate();
            Il2CppScheduleOne.ItemFramework.ItemInstance inst; string id;
            ItemInstanceRef(out inst, out id);
            // Rolling Tobacco shares the prefix but is excluded by its key suffix, so only packs,
            // menthols, pods and cigars count.
            bool ours = inst != null && id != null && id.StartsWith(Ns, System.StringComparison.OrdinalIgnoreCase)
                && !id.EndsWith("rolling-tobacco", System.StringComparison.OrdinalIgnoreCase);
            // Clearing the baseline means the first frame after equipping a product only records
            // its quantity. Equipping a smaller stack of the same product is therefore never read
            // as a smoke.
            if (!ours) { _lastId = null; _lastQty = -1; _held = 0f; return; }
            // A visible cursor means a menu or the inventory is open, so clicks made there are
            // ignored.
            bool down = UnityEngine.Input.GetMouseButton(0) && !UnityEngine.Cursor.visible;
            _held = down ? _held + UnityEngine.Time.deltaTime : 0f;
            int qty = inst.Quantity;
            // Unscaled time keeps the 8-second window in real seconds whatever the game's time
            // scale is.
            if (down) _upAt = UnityEngine.Time.unscaledTime; // remember the last smoke action
            // All five conditions must hold: same item as last frame, a baseline exists, the count
            // fell, no menu is open, and the last held press was under 8 seconds ago. Example: the
            // button is held at 100.0 s and the count goes from 5 to 4 at 101.5 s; 101.5 minus
            // 100.0 is 1.5, under 8, so it counts. Dropping or moving the item through a menu
            // fails the cursor check.
            if (id == _lastId && _lastQty >= 0 && qty < _lastQty && !UnityEngine.Cursor.visible
                && UnityEngine.Time.unscaledTime - _upAt < 8f)
            {
                Kit_Info($"Tobacco Barn: smoked one ({_lastQty} -> {qty}).");
                Puff();
                // The kind comes from the ID text. 'golden-leaf-cigar' contains 'cigar',
                // 'buzz-pods' contains 'pods', and anything else, such as classic-reds or
                // arctic-menthols, is a cigarette.
                string kind = id.Contains("cigar") ? "cigar"
                            : id.Contains("pods") ? "pod" : "cigarette";
                ElleFen.FortifyApi.Hint(kind == "cigar" ? "A slow, rich smoke."
                                        : kind == "pod" ? "Sweet vapour. Nice buzz." : "That hits the spot.");
            }
            _lastId = id; _lastQty = qty;
        }

        /// <summary>
        /// Reads the equipped slot of the local player's inventory. Both values come back null when
        /// there is no inventory, no equipped slot or nothing in it, and also when the lookup
        /// throws. Update treats every such case as not holding a product.
        /// </summary>
        static void ItemInstanceRef(out Il2CppScheduleOne.ItemFramework.ItemInstance inst, out string id)
        {
            inst = null; id = null;
            try
            {
                var inv = Il2CppScheduleOne.DevUtilities.PlayerSingleton<
                    Il2CppScheduleOne.PlayerScripts.PlayerInventory>.Instance;
                inst = inv != null && inv.equippedSlot != null ? inv.equippedSlot.ItemInstance : null;
                id = inst != null ? inst.ID : null;
            }
            catch { inst = null; id = null; }
        }

        /// <summary>
        /// Spawns four puff spheres in front of the main camera and hands them to Animate through
        /// the list. Nothing is spawned when there is no main camera.
        /// </summary>
        static void Puff()
        {
            var cam = Camera.main;
            if (cam == null) return;
            // The base material is built once and cached; each sphere later gets its own copy of
            // it.
            if (_puffMat == null)
            {
                _puffMat = new UnityEngine.Material(UnityEngine.Shader.Find("Universal Render Pipeline/Unlit")
                                                 ?? UnityEngine.Shader.Find("Unlit/Color"));
                // The transparency setup is attempted as one block and any failure is ignored, so
                // the puff still spawns with whatever blending the material ended up with.
                try
                {
                    _puffMat.SetFloat("_Surface", 1f);       // transparent
                    _puffMat.SetInt("_SrcBlend", 5);         // SrcAlpha
                    _puffMat.SetInt("_DstBlend", 10);        // OneMinusSrcAlpha
                    _puffMat.SetInt("_ZWrite", 0);
                    // 3000 is Unity's Transparent render queue, so the spheres draw after opaque
                    // geometry.
                    _puffMat.renderQueue = 3000;
                    _puffMat.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
                }
                catch { }
            }
            for (int i = 0; i < 4; i++)
            {
                var g = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                // The collider is removed so the spheres cannot bump the player or catch raycasts
                // while they drift.
                UnityEngine.Object.Destroy(g.GetComponent<Collider>());
                g.name = "tb_SmokePuff";
                // Each sphere needs a material of its own because Animate fades alpha through
                // sharedMaterial. With one shared instance, every puff would take the fade of
                // whichever puff was updated last.
                var mat = new UnityEngine.Material(_puffMat);
                mat.color = new Color(0.86f, 0.86f, 0.88f, 0.3f);
                // URP's Unlit shader reads _BaseColor rather than the main color, so the color is
                // written to both. The call is guarded in case the shader lacks that property.
                try { mat.SetColor("_BaseColor", mat.color); } catch { }
                g.GetComponent<MeshRenderer>().sharedMaterial = mat;
                // Spheres line up along the view for i = 0 to 3: 0.55, 0.65, 0.75 and 0.85 units
                // ahead, 0.18 below eye height, and up to 0.08 to either side.
                g.transform.position = cam.transform.position
                    + cam.transform.forward * (0.55f + i * 0.1f)
                    + Vector3.down * 0.18f
                    + cam.transform.right * UnityEngine.Random.Range(-0.08f, 0.08f);
                g.transform.localScale = Vector3.one * 0.05f;
                // Velocity per second mixes a forward push of 0.35 to 0.6, a rise of 0.3 to 0.5
                // and a random jitter of up to 0.15 in any direction.
                var vel = cam.transform.forward * UnityEngine.Random.Range(0.35f, 0.6f)
                        + Vector3.up * UnityEngine.Random.Range(0.3f, 0.5f)
                        + UnityEngine.Random.insideUnitSphere * 0.15f;
                // Start times are staggered by 0.25 s, so the last sphere begins moving 0.75 s
                // after the first. Until its start time, Animate leaves a sphere still at its
                // small starting size.
                _puffs.Add((g.transform, Time.time + i * 0.25f, vel));
            }
        }

        /// <summary>
        /// Advances every live puff using scaled time, so puffs freeze when the game's time scale
        /// is zero. Each puff lives three seconds from its start time.
        /// </summary>
        static void Animate()
        {
            // Walks the list backwards so RemoveAt does not shift an entry that has not been
            // visited yet.
            for (int i = _puffs.Count - 1; i >= 0; i--)
            {
                var (t, born, vel) = _puffs[i];
                // A destroyed Unity object compares equal to null. Puffs removed elsewhere, for
                // example by a scene change, are therefore just dropped from the list.
                if (t == null) { _puffs.RemoveAt(i); continue; }
                float age = Time.time - born;
                if (age < 0) continue;
                // After three seconds the sphere is destroyed and its entry removed.
                if (age > 3f)
                {
                    UnityEngine.Object.Destroy(t.gameObject); _puffs.RemoveAt(i); continue;
                }
                // Motion is a straight line at the fixed velocity set in Puff, with no gravity or
                // drag.
                t.position += vel * Time.deltaTime;
                // Size and alpha follow the same fraction of the three-second life. At age 1.5 s
                // the fraction is 0.5, which gives a scale of 0.185 and an alpha of 0.15.
                t.localScale = Vector3.one * Mathf.Lerp(0.05f, 0.32f, age / 3f);
                try
                {
                    // This is the per-sphere copy made in Puff, so changing it affects only this
                    // puff.
                    var m = t.GetComponent<MeshRenderer>().sharedMaterial;
                    var c = m.color; c.a = Mathf.Lerp(0.3f, 0f, age / 3f); m.color = c;
                    m.SetColor("_BaseColor", c);
                }
                catch { }
            }
        }

        /// <summary>
        /// Writes an info line to the shared kit log when one is set. Any logging failure is
        /// swallowed so it cannot interrupt Update.
        /// </summary>
        static void Kit_Info(string s)
        {
            try { ZenroLix.Kit.Log?.Msg(s); } catch { }
        }

        static void Kit_Warn(string s)
        {
            try { ZenroLix.Kit.Log?.Warning(s); } catch { }
        }
    }

    // Dev console helper: put some Classic Reds in the inventory and smoke the
    // held one so the puff can be tested without playing out a real crafting chain.
    public static class SmokeDev
    {
        /// <summary>
        /// Looks up Classic Reds by its full product ID and adds a stack of three to the local
        /// player's inventory. Returns a short status string for the console instead of throwing.
        /// </summary>
        public static string Give()
        {
            try
            {
                var def = Il2CppScheduleOne.Registry.GetItem(
                    "eldelio.tobaccobarn:products/classic-reds");
                if (def == null) return "no item";
                Il2CppScheduleOne.DevUtilities.PlayerSingleton<
                    Il2CppScheduleOne.PlayerScripts.PlayerInventory>.Instance
                    .AddItemToInventory(def.GetDefaultInstance(3));
                return "gave 3 Classic Reds";
            }
            catch (System.Exception e) { return "give failed: " + e.Message; }
        }

        /// <summary>
        /// Uses up one unit of the held item and reports the quantity before and after. The report
        /// reads like 'eldelio.tobaccobarn:products/classic-reds 3 -&gt; 2'.
        /// </summary>
        public static string Now()
        {
            try
            {
                var inv = Il2CppScheduleOne.DevUtilities.PlayerSingleton<
                    Il2CppScheduleOne.PlayerScripts.PlayerInventory>.Instance;
                var inst = inv?.equippedSlot?.ItemInstance;
                if (inst == null) return "nothing in hand";
                int before = inst.Quantity;
                // TryCast gives null for items that are not products. Those skip the consume call
                // and get ' not a product' added to the report.
                var prod = inst.TryCast<Il2CppScheduleOne.Product.ProductItemInstance>();
                string cons = "";
                // A failure inside ConsumeProduct is kept as text and reported rather than ending
                // the method, so the quantity step below still runs.
                try { if (prod != null) Il2CppScheduleOne.PlayerScripts.Player.Local.ConsumeProduct(prod); }
                catch (System.Exception e) { cons = " (consume: " + e.Message + ")"; }
                // If consuming did not lower the count, one unit is removed by hand. The count
                // therefore always falls by at least one, which is the change Smoke.Update looks
                // for.
                if (inst.Quantity >= before) inst.ChangeQuantity(-1);
                return $"{inst.ID} {before} -> {inst.Quantity}{(prod == null ? " not a product" : "")}{cons}";
            }
            catch (System.Exception e) { return "smoke failed: " + e.Message; }
        }
    }

    // Tobacco Barn
    //
    // Growing tobacco leaves in a Grow Bed, curing them on a Curing Rack into
    // Rolling Tobacco, then making it into classic cigs, menthols, nicotine
    // pods and cigars at a Smoke Shop Bench, all sold as legal products.
    public sealed class TobaccoCore : MelonLoader.MelonMod
    {
        /// <summary>
        /// Accent color for the lab, a warm tobacco brown-gold.
        /// </summary>
        static UnityEngine.Color Leaf => new UnityEngine.Color(0.85f, 0.60f, 0.22f);

        /// <summary>
        /// Builds the whole data description of the mod in one object: its product namespace, five
        /// products, seven items, three stations with their recipes, the tin used for packaging,
        /// and the supplier. Recipe inputs name items by Id and products by Key, so those strings
        /// must match the entries defined above them.
        /// </summary>
        internal static DordeTia.LabDef Build()
        {
            return new DordeTia.LabDef
            {
                Title = "Tobacco Barn", Folder = "TobaccoBarn", Prefix = "tb_",
                Ns = "eldelio.tobaccobarn", Short = "tobacco",
                KindName = "Tobacco", Accent = Leaf,
                Compat = S1API.Products.DrugType.Marijuana,
                InputType = S1API.Products.DrugType.Marijuana,
                InputName = "tobacco", Template = "ogkush",
                Region = S1API.Map.Region.Downtown, DevKey = KeyCode.Return, DevRow = 8,
                Products = new DordeTia.ProductSpec[]
                {
                    new DordeTia.ProductSpec
                    {
                        // Rolling Tobacco is the only product marked Base; the rack makes it and
                        // the bench uses it up. Smoke.Update leaves it out of puffs by this key.
                        Key = "rolling-tobacco", Name = "Rolling Tobacco", Base = true,
                        Price = 18f, Addictiveness = 0.30f, Model = "TB_Pouch.glb",
                        Description = "Your own cured, shredded leaf in a zip pouch. Sell it "
                            + "as it is, or make it into cigarettes, cigars and pods at a "
                            + "Smoke Shop Bench.",
                        Properties = new S1API.Properties.Interfaces.PropertyBase[]{
                            S1API.Properties.Property.Calming },
                        IconEuler = new UnityEngine.Vector3(20f, 30f, 0f),
                    },
                    new DordeTia.ProductSpec
                    {
                        Key = "classic-reds", Name = "Classic Reds", Price = 28f,
                        Addictiveness = 0.45f, Model = "TB_PackRed.glb",
                        Description = "A flip-top pack of twenty, red and white, made from your own "
                            + "leaf. The everyday smoke. Legal to carry.",
                        Properties = new S1API.Properties.Interfaces.PropertyBase[]{
                            S1API.Properties.Property.Calming,
                            S1API.Properties.Property.Focused },
                        IconEuler = new UnityEngine.Vector3(15f, 30f, 0f),
                    },
                    new DordeTia.ProductSpec
                    {
                        Key = "arctic-menthols", Name = "Arctic Menthols", Price = 32f,
                        Addictiveness = 0.45f, Model = "TB_PackMint.glb",
                        Description = "A green and white pack of twenty with cool menthol filters. "
                            + "Legal to carry.",
                        Properties = new S1API.Properties.Interfaces.PropertyBase[]{
                            S1API.Properties.Property.Refreshing,
                            S1API.Properties.Property.Calming,
                            S1API.Properties.Property.Focused },
                        IconEuler = new UnityEngine.Vector3(15f, 30f, 0f),
                    },
                    new DordeTia.ProductSpec
                    {
                        Key = "buzz-pods", Name = "Buzz Pods", Price = 38f,
                        Addictiveness = 0.50f, Model = "TB_Pods.glb",
                        Description = "A blister of nicotine vape pods filled from your own tobacco. "
                            + "Sweet, quick and hard to put down. Legal to carry.",
                        Properties = new S1API.Properties.Interfaces.PropertyBase[]{
                            S1API.Properties.Property.Energizing,
                            S1API.Properties.Property.Focused,
                            S1API.Properties.Property.BrightEyed },
                        IconEuler = new UnityEngine.Vector3(20f, 30f, 0f),
                    },
                    new DordeTia.ProductSpec
                    {
                        Key = "golden-leaf-cigar", Name = "Golden Leaf Cigar", Price = 60f,
                        Addictiveness = 0.35f, Model = "TB_Cigar.glb",
                        Description = "A thick hand-rolled cigar of your own leaf with a gold band. "
                            + "A slow Sunday smoke. Legal to carry.",
                        Properties = new S1API.Properties.Interfaces.PropertyBase[]{
                            S1API.Properties.Property.ThoughtProvoking,
                            S1API.Properties.Property.Calming,
                            S1API.Properties.Property.Sedating },
                        IconEuler = new UnityEngine.Vector3(15f, 35f, 25f),
                    },
                },
                Items = new[]
                {
                    new DordeTia.ItemDef { Id = "tb_seeds", Name = "Tobacco Seeds", Price = 15f, Stack = 20,
                        Model = "TB_Seeds.glb", Color = new UnityEngine.Color(0.25f, 0.5f, 0.2f),
                        Description = "A packet of tiny tobacco seeds. Sow a packet in a Grow Bed with a "
                            + "jug of Plant Food." },
                    new DordeTia.ItemDef { Id = "tb_food", Name = "Plant Food", Price = 10f, Stack = 10,
                        Model = "TB_Food.glb", Color = new UnityEngine.Color(0.2f, 0.55f, 0.85f),
                        Description = "A jug of plant food for the Grow Bed. One jug and a packet of seeds "
                            + "grow ten green tobacco leaves." },
                    new DordeTia.ItemDef { Id = "tb_greenleaf", Name = "Green Tobacco Leaves", Price = 3f,
                        Stack = 40, Model = "TB_GreenLeaf.glb", Color = new UnityEngine.Color(0.30f, 0.55f, 0.15f),
                        IconTilt = new UnityEngine.Vector3(-62f, 0f, 12f),
                        Description = "Fresh tobacco leaves from your Grow Bed. Hang ten on a Curing Rack "
                            + "to cure them into Rolling Tobacco." },
                    new DordeTia.ItemDef { Id = "tb_tubes", Name = "Filter Tubes", Price = 8f, Stack = 20,
                        Model = "TB_Tubes.glb", Color = new UnityEngine.Color(0.80f, 0.20f, 0.15f),
                        Description = "A box of empty cigarette tubes with filters. One box and two Rolling "
                            + "Tobacco make five packs of Classic Reds at a Smoke Shop Bench." },
                    new DordeTia.ItemDef { Id = "tb_menthol", Name = "Menthol Filters", Price = 12f, Stack = 20,
                        Model = "TB_Tubes.glb", Color = new UnityEngine.Color(0.20f, 0.65f, 0.45f),
                        Tint = new UnityEngine.Color(0.12f, 0.55f, 0.35f),
                        Description = "A box of cigarette tubes with cool menthol filters. One box and two "
                            + "Rolling Tobacco make five packs of Arctic Menthols at a Smoke Shop Bench." },
                    new DordeTia.ItemDef { Id = "tb_pods", Name = "Empty Pods", Price = 14f, Stack = 20,
                        Model = "TB_EmptyPods.glb", Color = new UnityEngine.Color(0.30f, 0.30f, 0.75f),
                        Description = "A tray of empty vape pods. One tray and two Rolling Tobacco fill "
                            + "four Buzz Pods at a Smoke Shop Bench." },
                    new DordeTia.ItemDef { Id = "tb_bands", Name = "Cigar Bands", Price = 12f, Stack = 20,
                        Model = "TB_Bands.glb", Color = new UnityEngine.Color(0.90f, 0.70f, 0.20f),
                        IconTilt = new UnityEngine.Vector3(-50f, 0f, 0f),
                        Description = "A roll of gold paper cigar bands. One roll and three Rolling Tobacco "
                            + "make three Golden Leaf Cigars at a Smoke Shop Bench." },
                },
                // ---------------------------------------- three stations
                Stations = new[]
                {
                    // The grower. Seeds + food under a light become ten green
                    // tobacco leaves in 8 hours.
                    new DordeTia.StationSpec
                    {
                        // Each station's recipes turn inputs into outputs over a time given in
                        // game minutes.
                        Id = "tb_growbed", Name = "Tobacco Grow Bed", Price = 1200f,
                        Model = "TB_GrowBed.glb", Verb = "Growing",
                        Box = new UnityEngine.Vector3(1.6f, 0.62f, 0.7f),
                        Lamp = "GrowLight", Busy = "Plants", Tray = "Ready",
                        Description = "A long raised bed with a grow light. Sow tobacco seeds with plant "
                            + "food and it grows ten big green leaves in eight hours, day or night.",
                        Recipes = new[]
                        {
                            new DordeTia.RecipeSpec
                            {
                                // One grow of 480 minutes, eight hours, yields ten leaves, exactly
                                // the ten that one cure on the rack needs.
                                Name = "Tobacco Leaves",
                                Note = "A packet of seeds and a jug of plant food grow ten green leaves.",
                                Inputs = new[] { new DordeTia.InputSpec { Item = "tb_seeds" },
                                                 new DordeTia.InputSpec { Item = "tb_food" } },
                                Minutes = 480f,
                                OutItem = "tb_greenleaf", OutQty = 10,
                            },
                        },
                    },
                    // The dryer. Ten green leaves hang next to a heat lamp and a
                    // spinning fan; the air cure takes six hours to turn them
                    // into six pouches of Rolling Tobacco, the slow cure takes
                    // twelve and gives premium quality.
                    new DordeTia.StationSpec
                    {
                        Id = "tb_rack", Name = "Curing Rack", Price = 1600f,
                        Model = "TB_Rack.glb", Verb = "Curing",
                        Spin = new[] { "Fan:z:240" }, Box = new UnityEngine.Vector3(1.3f, 1.8f, 0.6f),
                        Lamp = "HeatLamp", Busy = "Hanging", Tray = "Ready",
                        Description = "A barn-wood rack with a heat lamp and a fan. Hang green leaves on it "
                            + "and they cure golden brown, then get shredded into Rolling Tobacco.",
                        Recipes = new[]
                        {
                            new DordeTia.RecipeSpec
                            {
                                // Both cures take the same ten leaves and give six pouches. They
                                // differ only in time, 360 minutes against 720, and in Quality, 2
                                // against 3. Six pouches make three batches of Classic Reds, so
                                // one seed packet can end up as fifteen packs.
                                Name = "Air Cure",
                                Note = "Ten green leaves cure into six pouches of Standard Rolling Tobacco in six hours.",
                                Inputs = new[] { new DordeTia.InputSpec { Item = "tb_greenleaf", Qty = 10 } },
                                Quality = 2, Minutes = 360f,
                                OutProduct = "rolling-tobacco", OutQty = 6,
                            },
                            new DordeTia.RecipeSpec
                            {
                                Name = "Slow Cure",
                                Note = "Twelve hours of slow curing make Premium Rolling Tobacco (and "
                                    + "everything made from it).",
                                Inputs = new[] { new DordeTia.InputSpec { Item = "tb_greenleaf", Qty = 10 } },
                                Quality = 3, Minutes = 720f,
                                OutProduct = "rolling-tobacco", OutQty = 6,
                            },
                        },
                    },
                    // The packer. A cigarette filling machine (sliding
                    // plunger), a cigar mould and a pod filler. Rolling Tobacco
                    // comes from the rack above; the other materials are items.
                    new DordeTia.StationSpec
                    {
                        Id = "tb_bench", Name = "Smoke Shop Bench", Price = 2200f,
                        Model = "TB_Bench.glb", Verb = "Making",
                        Slide = new[] { "Plunger:0.025:0.5" },
                        Box = new UnityEngine.Vector3(1.4f, 1.05f, 0.65f),
                        Lamp = "Lamp", Tray = "Tray",
                        Description = "A workbench with a cigarette filling machine, a cigar mould and a "
                            + "pod filler. Makes packs of cigarettes, menthols, cigars and nicotine pods "
                            + "from your Rolling Tobacco.",
                        Recipes = new[]
                        {
                            new DordeTia.RecipeSpec
                            {
                                // Bench recipes take Rolling Tobacco by product key and their
                                // second material by item Id, and none of them sets a Quality of
                                // its own.
                                Name = "Classic Reds",
                                Note = "Two Rolling Tobacco and a box of filter tubes make five packs.",
                                Inputs = new[] { new DordeTia.InputSpec { Product = "rolling-tobacco", Qty = 2 },
                                                 new DordeTia.InputSpec { Item = "tb_tubes" } },
                                Minutes = 40f, OutProduct = "classic-reds", OutQty = 5,
                            },
                            new DordeTia.RecipeSpec
                            {
                                Name = "Arctic Menthols",
                                Note = "Two Rolling Tobacco and a box of menthol filters make five packs.",
                                Inputs = new[] { new DordeTia.InputSpec { Product = "rolling-tobacco", Qty = 2 },
                                                 new DordeTia.InputSpec { Item = "tb_menthol" } },
                                Minutes = 40f, OutProduct = "arctic-menthols", OutQty = 5,
                            },
                            new DordeTia.RecipeSpec
                            {
                                Name = "Buzz Pods",
                                Note = "Two Rolling Tobacco and a tray of empty pods fill four Buzz Pods.",
                                Inputs = new[] { new DordeTia.InputSpec { Product = "rolling-tobacco", Qty = 2 },
                                                 new DordeTia.InputSpec { Item = "tb_pods" } },
                                Minutes = 60f, OutProduct = "buzz-pods", OutQty = 4,
                            },
                            new DordeTia.RecipeSpec
                            {
                                Name = "Golden Leaf Cigars",
                                Note = "Three Rolling Tobacco and a roll of bands make three cigars.",
                                Inputs = new[] { new DordeTia.InputSpec { Product = "rolling-tobacco", Qty = 3 },
                                                 new DordeTia.InputSpec { Item = "tb_bands" } },
                                Minutes = 90f, OutProduct = "golden-leaf-cigar", OutQty = 3,
                            },
                        },
                    },
                },
                Pack = new DordeTia.PackSpec
                {
                    Id = "tb_tin", Name = "Tobacco Tin", Model = "TB_Tin.glb",
                    Template = "jar", Price = 3f,
                    Tint = new UnityEngine.Color(0.55f, 0.32f, 0.12f),
                    Description = "A flat tin with a leaf on the lid that holds five pouches, packs, pods "
                        + "or cigars. Pack them into it at a packaging station, the same as a jar.",
                },
                Supplier = new DordeTia.PersonSpec
                {
                    Id = "tb_vern", First = "Vern", Last = "Dooley", Gender = 0.0f,
                    Height = 0.98f, Weight = 0.60f,
                    Skin = new UnityEngine.Color32(226, 184, 152, 255),
                    Hair = "Avatar/Hair/balding/Balding",
                    HairCol = new UnityEngine.Color(0.70f, 0.68f, 0.64f),
                    Face = "Avatar/Layers/Face/Face_SlightSmile",
                    Top = "Avatar/Layers/Top/FlannelButtonUp",
                    TopCol = new UnityEngine.Color(0.55f, 0.16f, 0.12f),
                    Bottom = "Avatar/Layers/Bottom/Jeans",
                    BottomCol = new UnityEngine.Color(0.16f, 0.20f, 0.30f),
                    Shoes = "Avatar/Accessories/Feet/CombatBoots/CombatBoots",
                    ShoeCol = new UnityEngine.Color(0.35f, 0.22f, 0.12f),
                    Head = "Avatar/Accessories/Head/PorkpieHat/PorkpieHat",
                    HeadCol = new UnityEngine.Color(0.30f, 0.24f, 0.16f),
                    Chest = "Avatar/Accessories/Chest/OpenVest/OpenVest",
                    ChestCol = new UnityEngine.Color(0.22f, 0.15f, 0.08f),
                },
                StashDrop = "86835825-f5f8-454d-9c74-c31e257f9cc2",
                OldStashDrop = "64d10032-64a9-4cd9-8750-8048d71c5029",
                StashText = "Almost forgot: what you order goes on your tab, and you settle "
                    + "up at my stash {where}. It's marked on your map.",
                SupplierIntro = "Vern Dooley here, I run the smoke shop. Heard you've got a "
                    + "green thumb. Tobacco's legal, steady money and the cops couldn't care "
                    + "less. I can sell you a Grow Bed, a Curing Rack, a Smoke Shop Bench, "
                    + "seeds, plant food, filter tubes, menthol filters, empty pods, cigar "
                    + "bands and tins. Text me an order and I'll leave it at a drop. Grow "
                    + "it, cure it, roll it, and my regulars Downtown will smoke all you "
                    + "make.",
                Customers = System.Array.Empty<DordeTia.PersonSpec>(),
            };
        }

        /// <summary>
        /// Registers the lab from Build first, then applies the LegalTobacco patches with the same
        /// Harmony instance. An exception in either step is caught and logged with its message
        /// instead of escaping this init call.
        /// </summary>
        public override void OnInitializeMelon()
        {
            try
            {
                DordeTia.LabHost.Init(this, Build(), HarmonyInstance);
                LegalTobacco.Patch(HarmonyInstance);
                LoggerInstance.Msg("Tobacco Barn loaded. Vern Dooley texts you once you're in your save; "
                    + "order the Grow Bed from him.");
            }
            catch (System.Exception e)
            {
                LoggerInstance.Error("Tobacco Barn couldn't start: " + e.Message
                    + ". It needs MelonLoader 0.7 and S1API (Bars fork) 3.2.3 or newer.");
            }
        }

        /// <summary>
        /// The lab host updates first, then Smoke.Update runs. Any exception from the smoke code is
        /// swallowed so it cannot break the per-frame update.
        /// </summary>
        public override void OnUpdate() { DordeTia.LabHost.Update(); try { Smoke.Update(); } catch { } }
        /// <summary>
        /// GUI drawing is handed entirely to the lab host.
        /// </summary>
        public override void OnGUI() => DordeTia.LabHost.OnGUI();
    }

    // The supplier NPC, Vern Dooley.
    public sealed class VernDooley : DordeTia.LabSupplierNpc { }

}
