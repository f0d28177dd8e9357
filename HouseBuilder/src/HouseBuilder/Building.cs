/*
 * Snaps house pieces (foundations, floors, walls, stairs, steps, railings, roofs and pillars) to a
 * 2 m grid anchored on the nearest foundation, and checks whether each aimed spot is supported
 * before it is placed. Aim and AreaCellOk refresh the shared Pieces list through Collect whenever
 * Placement.Version has moved, then query it with At, Deck and WallOn to choose a position, a
 * rotation and any problem text. Update also rebuilds Pieces on a version change, and runs Tidy
 * when a signature of the house differs: Tidy hides doubled pieces, picks corner posts, paints
 * siding and shapes roof eaves, ridges and gables. Each Update call then animates doors, garage
 * doors and shutters, and lets KitJoin match wall posts with the other building mod's walls, which
 * it finds by reflection. Model builds or clones the meshes and colliders for each piece, and the
 * Dev methods drive the same code from console commands.
 */
namespace HouseBuilder
{
    using System.Collections.Generic;
    using System.Reflection;
    using Il2CppScheduleOne.Vehicles;
    using UnityEngine.SceneManagement;
    using Il2CppScheduleOne.PlayerScripts;
    using UnityEngine;

    /// <summary>
    /// Small-house building. What you place snaps to the grid of the nearest foundation:
    ///   foundation - sits on the ground, snaps to the house next to it
    ///   wall       - snaps along foundation and floor edges
    ///   stairs     - on a deck, up to the storey above
    ///   steps      - on a deck edge that faces open ground
    ///   railing    - any deck edge
    ///   roof       - any storey up, gable ends where spans don't continue
    /// </summary>
    internal static class Building
    {
        /// <summary>
        /// Item ids of the base pieces. PartOf also maps further variant ids onto the same kinds,
        /// and ForeignPieces maps the other mod's object names onto these. Code that compares
        /// against DoorId or a literal such as "hb_wall_garage" therefore matches only that exact
        /// variant, not every wall of its kind.
        /// </summary>
        public const string FoundationId = "hb_foundation";
        public const string FloorId = "hb_floor";
        public const string WallId = "hb_wall";
        public const string DoorId = "hb_wall_door";
        public const string WindowId = "hb_wall_window";
        public const string StairsId = "hb_stairs";
        public const string StepsId = "hb_steps";
        public const string RailingId = "hb_railing";
        public const string RoofId = "hb_roof";

        /// <summary>
        /// Edge length of a grid cell in metres. Cell centres sit on whole multiples of Cell in the
        /// frame, cell edges on the odd metres between them, and pillars on cell corners.
        /// </summary>
        private const float Cell = 2f;
        /// <summary>
        /// Height of one storey. Levels are counted in whole Storey steps above the anchoring
        /// foundation, and every "what is under this" test looks exactly one Storey down.
        /// </summary>
        private const float Storey = 3f;
        /// <summary>
        /// Height a roof piece climbs over one cell. A roof aimed behind a same-facing roof sits
        /// Rise above it, and Tidy follows that chain down in Rise steps to choose the gable size.
        /// </summary>
        private const float Rise = 1f;
        /// <summary>
        /// Furthest distance along the view ray at which OnPlane still accepts a point on the
        /// building plane.
        /// </summary>
        private const float Reach = 14f;
        internal const float AreaCell = 2f;

        /// <summary>
        /// The house kit loaded from the embedded glb on the first Model call. It is kept inactive
        /// and only cloned from, never shown itself.
        /// </summary>
        private static GameObject _src;
        /// <summary>
        /// Created on first use by Paint and shared by every wall that has a deck on both sides.
        /// </summary>
        private static Material _drywall;
        /// <summary>
        /// Time.time after which RollGarages rescans the vehicles, which keeps the scan to about
        /// once every 0.4 s.
        /// </summary>
        private static float _carScan;
        /// <summary>
        /// A fake car position set by DevFakeCar and added to every car scan while it is set.
        /// </summary>
        private static Vector3? _devCar;
        /// <summary>
        /// Whether it was night at the previous RollShutters call. It is null until the first call,
        /// so the first call never counts as day turning to night.
        /// </summary>
        private static bool? _wasNight;

        /// <summary>
        /// While true, DevSample turns every wall it places to face the opposite way; DevRunFlip
        /// sets it for one build only.
        /// </summary>
        internal static bool DevFlip;

        /// <summary>
        /// Per-root cache built by Parts. All lists every descendant with its name at first lookup,
        /// Found remembers prefix hits for Find, Siding holds the renderers Paint recolours, and
        /// Painted is the material applied last, so Paint can skip walls whose colour has not
        /// changed.
        /// </summary>
        private sealed class PartsOf
        {
            public List<(string, Transform)> All;
            public MeshRenderer[] Siding;
            public Material Painted;
            public Dictionary<string, Transform> Found = new();
        }

        /// <summary>
        /// Makes HideDoubles log its notice only once per session.
        /// </summary>
        private static bool _doublesTold;

        /// <summary>Hold Left Alt while building and the limits step back
        /// (a piece already standing in the spot still blocks).</summary>
        public static bool FreeBuild => ElleFen.Keys.Held(KeyCode.LeftAlt);
        /// <summary>
        /// PartsOf entries keyed by a root's instance id. Past 4000 entries the whole cache is
        /// dropped at once, so Siding and Painted are rebuilt on the next Paint of each wall.
        /// </summary>
        private static readonly Dictionary<int, PartsOf> PartsCache = new();

        /// <summary>
        /// Kind of building piece; every spec id falls into exactly one of these through PartOf.
        /// </summary>
        private enum Part
        { None, Foundation, Floor, Wall, Stairs, Steps, Railing, Roof, Pillar }

        /// <summary>
        /// Maps a spec id to its kind. Door, window, garage, glass and interior variants are all
        /// Wall, and glass floors and skylights are Floor. Any id not listed gives None, which
        /// makes Is false, leaves the piece out of Pieces and makes TryUse decline it.
        /// </summary>
        private static Part PartOf(string id)
        {
            switch (id)
            {
                case FoundationId: return Part.Foundation;
                case FloorId: case "hb_floor_glass": case "hb_skylight": return Part.Floor;
                case "hb_iwall_half": case "hb_wall_glass": case "hb_iwall_arch":
                case "hb_iwall_door": case "hb_iwall": case "hb_wall_garage":
                case WindowId: case "hb_wall_slider": case "hb_wall_french":
                case "hb_wall_double": case WallId: case DoorId:
                case "hb_wall_barn": case "hb_wall_arch": case "hb_wall_door_glass":
                case "hb_wall_glass_bars": case "hb_wall_glass_shutters":
                    return Part.Wall;
                case StairsId: return Part.Stairs;
                case StepsId: return Part.Steps;
                case RailingId: return Part.Railing;
                case "hb_roof_glass": case RoofId: return Part.Roof;
                case "hb_pillar": case "hb_pillar_stone": return Part.Pillar;
                default: return Part.None;
            }
        }

        /// <summary>
        /// True for any id that PartOf knows.
        /// </summary>
        public static bool Is(string id) => PartOf(id) != Part.None;

        /// <summary>
        /// Returns a new, visible instance of the named part under Models.Root. Glass pieces come
        /// from GlassPieces, the glass, garage and pillar walls are built from cubes, and every
        /// other node is cloned from the kit child of that name and then given the colliders its
        /// shape needs. Throws when the kit has no such child.
        /// </summary>
        public static GameObject Model(string node)
        {
            if (GlassPieces.IsModel(node)) return GlassPieces.Model(node);
            if (_src == null)
            {
                _src = GltfLoader.LoadEmbedded("HTF_House.glb", Models.Root);
                _src.name = "HB_HouseKit";
                _src.SetActive(false);
            }
            if (node == "WallGlass") return GlassWall();
            if (node == "WallGlassBars") return GlassWall(bars: true);
            if (node == "WallGlassShutters") return GlassWall(shutters: true);
            if (node == "WallGarage") return GarageWall();
            if (node == "Pillar") return PillarModel(false);
            if (node == "PillarStone") return PillarModel(true);
            Transform found = null;
            for (int i = 0; i < _src.transform.childCount; i++)
            {
                var t = _src.transform.GetChild(i);
                // An exact name or the name plus a dot suffix counts, so "Wall" matches "Wall.001"
                // but not "WallDoor".
                if (t.name == node || t.name.StartsWith(node + ".")) { found = t; break; }
            }
            if (found == null) throw new System.Exception("house kit has no " + node);

            // The kit is inactive, so the clone starts inactive as well. Its transform is reset
            // onto the parent and it is switched on below.
            var go = Object.Instantiate(found.gameObject, Models.Root);
            go.name = "HB_House_" + node;
            go.transform.localPosition = Vector3.zero;
            go.transform.localRotation = Quaternion.identity;
            go.SetActive(true);

            // The colliders follow the mesh shapes, because the cloned mesh carries none of its
            // own. The foundation's box runs from its top down 3 m so that it fills the gap over
            // sloping ground, which is why placement accepts ground up to 2.9 m below. The door
            // wall gets two 0.5 m jambs and a lintel, leaving an opening 1 m wide and 2.2 m high.
            switch (node)
            {
                case "Foundation":
                    Box(go, new Vector3(0, -1.5f, 0), new Vector3(2f, 3f, 2f));
                    Models.NavBlock(go, new Vector3(0, -0.5f, 0), new Vector3(2f, 2f, 2f));
                    break;
                case "Floor":
                    Box(go, new Vector3(0, -0.1f, 0), new Vector3(2f, 0.2f, 2f));
                    break;
                case "Wall":
                    Box(go, new Vector3(0, 1.5f, 0), new Vector3(2f, 3f, 0.2f));
                    Models.NavBlock(go, new Vector3(0, 1.5f, 0), new Vector3(2f, 3f, 0.2f));
                    break;
                case "WallDoor":
                    Box(go, new Vector3(-0.75f, 1.5f, 0), new Vector3(0.5f, 3f, 0.2f));
                    Box(go, new Vector3(0.75f, 1.5f, 0), new Vector3(0.5f, 3f, 0.2f));
                    Box(go, new Vector3(0, 2.6f, 0), new Vector3(1f, 0.8f, 0.2f));
                    // The leaf gets a collider of its own so that it turns with the leaf when
                    // SwingDoors rotates the pivot.
                    var dleaf = Find(go.transform, "DoorLeaf");
                    if (dleaf != null)
                        Box(dleaf.gameObject, new Vector3(0.48f, 1.095f, 0), new Vector3(0.96f, 2.15f, 0.06f));
                    break;
                case "WallWindow":
                    // Jambs 0.45 m wide at ±0.775 leave a 1.1 m opening. The sill fills 0 to 0.9
                    // m, the head 2.2 to 3 m, and a thin box between them stands for the glass.
                    Box(go, new Vector3(-0.775f, 1.5f, 0), new Vector3(0.45f, 3f, 0.2f));
                    Box(go, new Vector3(0.775f, 1.5f, 0), new Vector3(0.45f, 3f, 0.2f));
                    Box(go, new Vector3(0, 0.45f, 0), new Vector3(1.1f, 0.9f, 0.2f));
                    Box(go, new Vector3(0, 2.6f, 0), new Vector3(1.1f, 0.8f, 0.2f));
                    Box(go, new Vector3(0, 1.55f, 0), new Vector3(1.1f, 1.3f, 0.06f));
                    Models.NavBlock(go, new Vector3(0, 1.5f, 0), new Vector3(2f, 3f, 0.2f));
                    break;
                case "Stairs":
                    // Stairs and steps get only a tilted walkable slab from Ramp, with no box for
                    // their body.
                    Ramp(go, new Vector3(0, 1.5f, 1f), -36.87f, new Vector3(1.8f, 0.1f, 5f));
                    break;
                case "Steps":
                    Ramp(go, new Vector3(0, -0.4f, 0.6f), 33.69f, new Vector3(1.8f, 0.1f, 1.45f));
                    break;
                case "Railing":
                    Box(go, new Vector3(0, 0.5f, 0), new Vector3(2f, 1f, 0.1f));
                    break;
                case "Roof":
                    Ramp(go, new Vector3(0, 0.57f, 0), -26.57f, new Vector3(2f, 0.15f, 2.24f));
                    // The clone starts with both larger gable sizes and the ridge hidden; Tidy
                    // switches on the ones that fit the roof's neighbours.
                    foreach (var t in go.GetComponentsInChildren<Transform>(true))
                        if (t.name.StartsWith("GableL1") || t.name.StartsWith("GableL2")
                            || t.name.StartsWith("GableR1") || t.name.StartsWith("GableR2")
                            || t.name.StartsWith("Ridge"))
                            t.gameObject.SetActive(false);
                    break;
            }
            return go;
        }

        /// <summary>A free-standing pillar built from cubes: shaft, base, cap and a footing.</summary>
        private static GameObject PillarModel(bool stone)
        {
            // Builds the pillar from cubes: a 3 m shaft, a wider base and cap, and a 3 m footing
            // block hung under the base in its own Footing object, so that Tidy can switch it on
            // or off. The stone variant is thicker and darker. Only the shaft gets a collider and
            // a nav block.
            var go = new GameObject(stone ? "HB_House_PillarStone" : "HB_House_Pillar");
            go.transform.SetParent(Models.Root, false);
            var shaft = stone ? Models.Mat("hb_pillar_stone", new Color(0.60f, 0.58f, 0.55f), 0f, 0.15f)
                              : Models.Mat("hb_pillar_white", new Color(0.86f, 0.84f, 0.80f), 0f, 0.35f);
            var trim = stone ? Models.Mat("hb_pillar_stone_cap", new Color(0.50f, 0.48f, 0.45f), 0f, 0.15f)
                              : Models.Mat("hb_pillar_trim", new Color(0.92f, 0.91f, 0.87f), 0f, 0.4f);
            float s = stone ? 0.50f : 0.30f;
            float cap = stone ? 0.62f : 0.42f;
            AddCube(go.transform, "Shaft", new Vector3(0, 1.5f, 0), new Vector3(s, 3f, s), shaft);
            AddCube(go.transform, "Base", new Vector3(0, 0.08f, 0), new Vector3(cap, 0.16f, cap), trim);
            AddCube(go.transform, "Cap", new Vector3(0, 2.9f, 0), new Vector3(cap, 0.2f, cap), trim);
            // A footing below the base, shown only where the pillar stands on open ground.
            var foot = new GameObject("Footing");
            foot.transform.SetParent(go.transform, false);
            AddCube(foot.transform, "FootingBlock", new Vector3(0, -1.5f, 0), new Vector3(cap, 3f, cap),
                Models.Mat("hb_pillar_footing", new Color(0.55f, 0.55f, 0.53f), 0f, 0.1f));
            Box(go, new Vector3(0, 1.5f, 0), new Vector3(s, 3f, s));
            Models.NavBlock(go, new Vector3(0, 1.5f, 0), new Vector3(s, 3f, s));
            go.SetActive(true);
            return go;
        }

        /// <summary>A garage wall: a header over a sectional door that rolls up
        /// inside its pivot.</summary>
        private static GameObject GarageWall()
        {
            // Adds a collider-less cube under parent. It takes the same steps as AddCube but
            // returns the object.
            GameObject Cube(Transform parent, string name, Vector3 c, Vector3 sz, Material m)
            {
                var g = GameObject.CreatePrimitive(PrimitiveType.Cube);
                Object.Destroy(g.GetComponent<Collider>());
                g.name = name;
                g.transform.SetParent(parent, false);
                g.transform.localPosition = c;
                g.transform.localScale = sz;
                g.GetComponent<MeshRenderer>().sharedMaterial = m;
                return g;
            }
            // Builds the garage wall from cubes: a 0.4 m header with a collider across the top,
            // and under GaragePivot a 2.6 m door with section grooves on both faces. RollGarages
            // finds GarageDoor by name and scales it vertically, so the door's own collider
            // shrinks with it.
            var go = new GameObject("HB_House_WallGarage");
            go.transform.SetParent(Models.Root, false);
            var trim = Models.Mat("hb_garage_trim", new Color(0.93f, 0.93f, 0.91f), 0f, 0.35f);
            var panel = Models.Mat("hb_garage_panel", new Color(0.80f, 0.80f, 0.78f), 0.1f, 0.45f);
            var groove = Models.Mat("hb_garage_groove", new Color(0.62f, 0.62f, 0.60f), 0f, 0.3f);

            Cube(go.transform, "Header", new Vector3(0, 2.8f, 0), new Vector3(2f, 0.4f, 0.2f), trim);
            Box(go, new Vector3(0, 2.8f, 0), new Vector3(2f, 0.4f, 0.2f));

            var pivot = new GameObject("GaragePivot");
            pivot.transform.SetParent(go.transform, false);
            var door = new GameObject("GarageDoor");
            door.transform.SetParent(pivot.transform, false);
            Cube(door.transform, "Panel", new Vector3(0f, 1.3f, 0.02f), new Vector3(2f, 2.6f, 0.06f), panel);
            // Grooves between the sections, on both faces.
            for (int i = 1; i < 5; i++)
            {
                Cube(door.transform, "GrooveOut" + i, new Vector3(0f, i * 0.52f, 0.055f),
                    new Vector3(1.98f, 0.03f, 0.01f), groove);
                Cube(door.transform, "GrooveIn" + i, new Vector3(0f, i * 0.52f, -0.015f),
                    new Vector3(1.98f, 0.03f, 0.01f), groove);
            }
            Cube(door.transform, "Handle", new Vector3(0f, 0.30f, 0.07f),
                new Vector3(0.30f, 0.04f, 0.04f), groove);
            Box(door, new Vector3(0f, 1.3f, 0.02f), new Vector3(2f, 2.6f, 0.08f));

            go.SetActive(true);
            return go;
        }

        /// <summary>A car standing in or in front of this garage opening.</summary>
        private static bool CarNear(Transform t)
        {
            // Checks the car positions gathered by RollGarages against a box around the opening,
            // centred 1.3 m up: within 2.5 m in height, within 7 m in front of or behind the wall
            // plane, and within 3.5 m sideways. Example: a car 5 m out and 1 m to one side counts;
            // one 8 m out does not.
            var centre = t.position + Vector3.up * 1.3f;
            foreach (var cp in _cars)
            {
                Vector3 v = cp - centre;
                if (Mathf.Abs(v.y) > 2.5f) continue;
                float along = Vector3.Dot(v, t.forward);    // into/out of the doorway
                float across = Vector3.Dot(v, t.right);     // along the opening
                if (Mathf.Abs(along) < 7f && Mathf.Abs(across) < 3.5f) return true;
            }
            return false;
        }

        /// <summary>
        /// Called from RollGarages on every Update. It notes day and night changes, applies
        /// lockdown changes, and eases each shutter panel toward its state.
        /// </summary>
        private static void RollShutters()
        {
            bool night = false;
            // If the game time cannot be read, it is taken as day.
            try { night = S1API.GameTime.TimeManager.IsNight; } catch { }
            // A flip is seen only when a previous value exists and differs from this one.
            bool flipped = _wasNight.HasValue && _wasNight.Value != night;
            _wasNight = night;

            bool any = false;
            foreach (var q in Pieces)
                if (q.P.Spec.Id == "hb_wall_glass_shutters") { any = true; break; }
            // Lockdown is ticked only while at least one shutter window is in Pieces.
            if (any) Lockdown.Tick();
            foreach (var p in Pieces)
            {
                if (p.P.Spec.Id != "hb_wall_glass_shutters") continue;
                // Pieces of the other mod are left alone.
                if (p.P.Go == null || p.P.Foreign) continue;

                // Day turning to night closes every shutter, night turning to day opens them.
                if (flipped) { p.P.Closed = night; Placement.UpdateRecord(p.P); }

                // The closed state is forced only when a lockdown nearby starts or ends, so the
                // player can still open or close shutters by hand in between. When a lockdown ends
                // at night, the shutters stay closed.
                bool locked = Lockdown.Near(p.P.Go.transform.position);
                int key = p.P.Go.GetInstanceID();
                // A shutter with no entry reads as not locked.
                _locked.TryGetValue(key, out var was);
                if (locked != was)
                {
                    _locked[key] = locked;
                    bool want = locked || night;
                    if (p.P.Closed != want) { p.P.Closed = want; Placement.UpdateRecord(p.P); }
                }

                var panel = Find(p.P.Go.transform, "RollShutter");
                if (panel == null) continue;
                // The panel's Y scale is the fraction rolled down: 1 covers the window, and 0.05
                // leaves only a strip under the housing.
                float k = panel.localScale.y;         // rolled out fraction (1 = closed)
                float target = p.P.Closed ? 1f : 0.05f;
                if (Mathf.Abs(k - target) < 0.001f) continue;

                // The panel travels 0.9 of its full height per second, so a full roll from 0.05 to
                // 1 takes about a second. It spans 0 to 2.72 m inside the roll, so lifting it by
                // 2.72·(1−k) keeps its top under the housing. Example: at k 0.5 it covers 1.36 to
                // 2.72 m.
                k = Mathf.MoveTowards(k, target, 0.9f * Time.deltaTime);
                panel.localScale = new Vector3(1f, k, 1f);
                panel.localPosition = new Vector3(0f, 2.72f * (1f - k), 0f);
            }
        }

        /// <summary>
        /// Runs each Update after RollShutters. It returns early when no garage wall exists, so
        /// houses without a garage pay for no vehicle scan.
        /// </summary>
        private static void RollGarages()
        {
            RollShutters();
            bool any = false;
            foreach (var q in Pieces)
                if (q.P.Spec.Id == "hb_wall_garage" && q.P.Go != null) { any = true; break; }
            if (!any) return;

            if (Time.time > _carScan)
            {
                // Vehicles are rescanned at most every 0.4 s; between scans the previous _cars
                // list is reused.
                _carScan = Time.time + 0.4f;
                _cars.Clear();
                try
                {
                    // A car counts while someone is in it or for a while after it last moved.
                    foreach (var v in Object.FindObjectsOfType<LandVehicle>())
                    {
                        if (v == null) continue;
                        int vk = v.GetInstanceID();
                        var vp = v.transform.position;
                        if (_carLast.TryGetValue(vk, out var vlast))
                            if ((vp - vlast).sqrMagnitude > 0.04f) _carMoved[vk] = Time.time;
                        _carLast[vk] = vp;
                        bool held = false;
                        try { held = v.IsOccupied; } catch { }
                        // A car counts while it is occupied, or for 8 s after it last moved, so
                        // parked cars do not keep a door up.
                        if (held || (_carMoved.TryGetValue(vk, out var last)
                            && Time.time - last < 8f))
                            _cars.Add(vp);
                    }
                }
                catch { }
                // The dev car is added even if the scan threw.
                if (_devCar.HasValue) _cars.Add(_devCar.Value);
            }

            foreach (var p in Pieces)
            {
                if (p.P.Spec.Id != "hb_wall_garage" || p.P.Go == null) continue;
                var door = Find(p.P.Go.transform, "GarageDoor");
                if (door == null) continue;

                // When Closed is set or a car is near, the door rolls up to 6% of its height and
                // clears the opening. Otherwise it unrolls to the full 2.6 m.
                bool shut = p.P.Closed || CarNear(p.P.Go.transform);
                float k = door.localScale.y;
                float target = shut ? 0.06f : 1f;
                if (Mathf.Abs(k - target) < 0.001f) continue;

                // The door moves 0.8 of its full height per second. It spans 0 to 2.6 m in the
                // pivot, so lifting it by 2.6·(1−k) keeps its top edge fixed under the header
                // while the bottom edge rises.
                k = Mathf.MoveTowards(k, target, 0.8f * Time.deltaTime);
                door.localScale = new Vector3(1f, k, 1f);
                door.localPosition = new Vector3(0f, 2.6f * (1f - k), 0f);
            }
        }

        /// <summary>
        /// Builds a glass wall from cubes: a white frame with a centre mullion and one pane that
        /// uses the shared glass material. The bars variant adds eleven steel bars and three rails
        /// in front. The shutters variant adds a housing, two guides and a RollPivot/RollShutter
        /// panel laid out like the garage door, so RollShutters can scale it. Every variant gets
        /// one full 2 × 3 m collider.
        /// </summary>
        private static GameObject GlassWall(bool bars = false, bool shutters = false)
        {
            var go = new GameObject(shutters ? "HB_House_WallGlassShutters" : bars ? "HB_House_WallGlassBars" : "HB_House_WallGlass");
            // Adds a collider-less cube under the wall root. The pane below is made by hand
            // because it also needs Glass.Setup.
            void Cube(string name, Vector3 c, Vector3 sz, Material m)
            {
                var g = GameObject.CreatePrimitive(PrimitiveType.Cube);
                Object.Destroy(g.GetComponent<Collider>());
                g.name = name;
                g.transform.SetParent(go.transform, false);
                g.transform.localPosition = c;
                g.transform.localScale = sz;
                g.GetComponent<MeshRenderer>().sharedMaterial = m;
            }
            go.transform.SetParent(Models.Root, false);
            var frame = Models.Mat("hb_glass_frame", new Color(0.93f, 0.93f, 0.91f), 0f, 0.35f);
            Cube("FrameL", new Vector3(-0.95f, 1.5f, 0), new Vector3(0.10f, 3f, 0.2f), frame);
            Cube("FrameR", new Vector3(0.95f, 1.5f, 0), new Vector3(0.10f, 3f, 0.2f), frame);
            Cube("FrameBottom", new Vector3(0, 0.05f, 0), new Vector3(2f, 0.10f, 0.2f), frame);
            Cube("FrameTop", new Vector3(0, 2.94f, 0), new Vector3(2f, 0.12f, 0.2f), frame);
            Cube("FrameMid", new Vector3(0, 1.5f, 0), new Vector3(0.05f, 2.8f, 0.08f), frame);
            var pane = GameObject.CreatePrimitive(PrimitiveType.Cube);
            Object.Destroy(pane.GetComponent<Collider>());
            pane.name = "Glass";
            pane.transform.SetParent(go.transform, false);
            pane.transform.localPosition = new Vector3(0, 1.5f, 0f);
            pane.transform.localScale = new Vector3(1.8f, 2.78f, 0.03f);
            var pane_mr = pane.GetComponent<MeshRenderer>();
            pane_mr.sharedMaterial = Glass.Pane;
            Glass.Setup(pane_mr);
            if (shutters)
            {
                // A roll-up steel shutter: housing and guides stay, the shutter rolls
                // down from the housing inside its own pivot.
                var housing = Models.Mat("hb_shutter_box", new Color(0.32f, 0.33f, 0.35f), 0.5f, 0.4f);
                var slat = Models.Mat("hb_shutter_slat", new Color(0.55f, 0.56f, 0.58f), 0.6f, 0.45f);
                var slatLine = Models.Mat("hb_shutter_line", new Color(0.36f, 0.37f, 0.39f), 0.4f, 0.4f);
                Cube("Housing", new Vector3(0, 2.86f, 0.20f), new Vector3(2f, 0.28f, 0.22f), housing);
                Cube("GuideL", new Vector3(-0.97f, 1.36f, 0.16f), new Vector3(0.06f, 2.72f, 0.10f), housing);
                Cube("GuideR", new Vector3(0.97f, 1.36f, 0.16f), new Vector3(0.06f, 2.72f, 0.10f), housing);

                var pivot = new GameObject("RollPivot");
                pivot.transform.SetParent(go.transform, false);
                var roll = new GameObject("RollShutter");
                roll.transform.SetParent(pivot.transform, false);
                AddCube(roll.transform, "Panel", new Vector3(0f, 1.36f, 0.16f), new Vector3(1.9f, 2.72f, 0.04f), slat);
                for (int i = 1; i < 16; i++)
                    AddCube(roll.transform, "Slat" + i, new Vector3(0f, i * 0.17f, 0.185f),
                        new Vector3(1.9f, 0.02f, 0.01f), slatLine);
                // The shutter's collider sits on the rolling object, so it shrinks with the panel
                // as it rolls up.
                Box(roll, new Vector3(0f, 1.36f, 0.16f), new Vector3(1.9f, 2.72f, 0.05f));
            }
            if (bars)
            {
                var steel = Models.Mat("hb_bars_steel", new Color(0.16f, 0.16f, 0.17f), 0.7f, 0.45f);
                // Bars at 0.17 m steps from −0.85 m to 0.85 m across the opening.
                for (int i = 0; i < 11; i++)
                    Cube("Bar" + i, new Vector3(-0.85f + i * 0.17f, 1.5f, 0.13f),
                        new Vector3(0.035f, 2.8f, 0.035f), steel);
                foreach (float hy in new[] { 0.25f, 1.5f, 2.75f })
                    Cube("Rail" + hy, new Vector3(0, hy, 0.13f), new Vector3(1.86f, 0.05f, 0.03f), steel);
                Cube("BarFrameL", new Vector3(-0.92f, 1.5f, 0.12f), new Vector3(0.05f, 2.86f, 0.05f), steel);
                Cube("BarFrameR", new Vector3(0.92f, 1.5f, 0.12f), new Vector3(0.05f, 2.86f, 0.05f), steel);
            }
            Box(go, new Vector3(0, 1.5f, 0), new Vector3(2f, 3f, 0.2f));
            Models.NavBlock(go, new Vector3(0, 1.5f, 0), new Vector3(2f, 3f, 0.2f));
            go.SetActive(true);
            return go;
        }

        /// <summary>
        /// Adds one more BoxCollider to go. Several calls leave several colliders on the same
        /// object.
        /// </summary>
        private static void Box(GameObject go, Vector3 center, Vector3 size)
        {
            var c = go.AddComponent<BoxCollider>();
            c.center = center;
            c.size = size;
        }

        /// <summary>
        /// Puts a BoxCollider on a child named HB_Ramp, tilted about its local X by pitch.
        /// IsHousePiece treats HB_Ramp names as house parts.
        /// </summary>
        private static void Ramp(GameObject go, Vector3 center, float pitch, Vector3 size)
        {
            var holder = new GameObject("HB_Ramp");
            holder.transform.SetParent(go.transform, false);
            holder.transform.localPosition = center;
            holder.transform.localRotation = Quaternion.Euler(pitch, 0f, 0f);
            var c = holder.AddComponent<BoxCollider>();
            c.size = size;
        }

        /// <summary>
        /// Returns the cached PartsOf for root, building it on first use from every descendant,
        /// including inactive ones. The list is a snapshot: children added to root later are not in
        /// it.
        /// </summary>
        private static PartsOf Parts(Transform root)
        {
            int key = root.GetInstanceID();
            if (PartsCache.TryGetValue(key, out var hit)) return hit;
            if (PartsCache.Count > 4000) PartsCache.Clear();
            hit = new PartsOf();
            hit.All = new List<(string, Transform)>();
            foreach (var t in root.GetComponentsInChildren<Transform>(true))
                if (t != root) hit.All.Add((t.name, t));
            PartsCache[key] = hit;
            return hit;
        }

        /// <summary>
        /// Returns the first descendant, in the cached order, whose name starts with prefix, or
        /// null. A remembered hit that has since been destroyed compares equal to null under
        /// Unity's rules, so it is searched for again.
        /// </summary>
        private static Transform Find(Transform root, string prefix)
        {
            var p = Parts(root);
            if (p.Found.TryGetValue(prefix, out var hit) && hit != null) return hit;
            foreach (var (n, t) in p.All)
                if (n.StartsWith(prefix) && t != null) { p.Found[prefix] = t; return t; }
            return null;
        }

        private static void Collect()
        {
            // Rebuilds Pieces from this mod's placements, then co-op mirror copies, then the other
            // mod's pieces. That order decides which of two doubled pieces HideDoubles hides, and
            // which wall end Tidy treats as first at a post.
            Pieces.Clear();
            var all = new List<Placement.Placed>(Placement.All);
            all.AddRange(CoopMirror.All);
            all.AddRange(ForeignPieces());
            foreach (var placed in all)
            {
                if (placed == null || placed.Go == null || placed.Spec == null) continue;
                var kind = PartOf(placed.Spec.Id);
                if (kind == Part.None) continue;
                var t = placed.Go.transform;
                // The position and flattened axes are copied now, so lookups in Pieces see where
                // pieces stood at this Collect even if they move later.
                Pieces.Add(new Piece { P = placed, Kind = kind, Pos = t.position, Fwd = Flat(t.forward), Right = Flat(t.right) });
            }
        }

        internal static void ForceCollect()
        {
            // Zeroing the timer makes ForeignPieces rescan the scenes during this Collect instead
            // of returning its cached list.
            _foreignAt = 0f;
            Collect();
            _seenVersion = Placement.Version;
        }

        /// <summary>House pieces (and shelf walls) placed by the other building mod,
        /// found by their root object names and rescanned every second and a half.</summary>
        private static IEnumerable<Placement.Placed> ForeignPieces()
        {
            // Scans the active root objects of every loaded scene at most every 1.5 s of unscaled
            // time. Between scans it returns the cached entries whose object still exists.
            const string prefix = "HTF_Placed_htf_house_";
            if (Time.unscaledTime >= _foreignAt)
            {
                _foreignAt = Time.unscaledTime + 1.5f;
                var alive = new HashSet<int>();
                try
                {
                    for (int s = 0; s < SceneManager.sceneCount; s++)
                    {
                        var scene = SceneManager.GetSceneAt(s);
                        if (!scene.isLoaded) continue;
                        foreach (var root in scene.GetRootGameObjects())
                        {
                            if (root == null || !root.activeInHierarchy) continue;
                            string name = root.name;
                            // Secret shelves and book walls stand in a wall line, so they are
                            // treated as plain walls for posts and support.
                            string shelf = name.EndsWith("Placed_pr_secretshelf", System.StringComparison.Ordinal)
                                || name.EndsWith("Placed_pr_bookwall", System.StringComparison.Ordinal) ? WallId : null;
                            if (shelf == null && !name.StartsWith(prefix, System.StringComparison.Ordinal)) continue;
                            // The switch binds tighter than ??, so a shelf keeps WallId, and the
                            // name is cut after the prefix only when it is not a shelf. Foreign
                            // doors map to the plain WallId.
                            string id = shelf ?? name.Substring(prefix.Length) switch
                            {
                                "foundation" => FoundationId,
                                "floor" => FloorId,
                                "wall" => WallId,
                                "door" => WallId,
                                "window" => WindowId,
                                "stairs" => StairsId,
                                "steps" => StepsId,
                                "railing" => RailingId,
                                "roof" => RoofId,
                                _ => null
                            };
                            var spec = id == null ? null : Catalog.Get(id);
                            if (spec == null) continue;
                            int key = root.GetInstanceID();
                            alive.Add(key);
                            // Each root keeps the same Placed object across scans, so Pieces built
                            // at different times refer to one instance per foreign piece.
                            if (!_foreign.ContainsKey(key))
                                _foreign[key] = new Placement.Placed { Go = root, Spec = spec, Foreign = true };
                        }
                    }
                }
                catch { }
                // Roots not seen in this scan are removed from the cache.
                var gone = new List<int>();
                foreach (int key in _foreign.Keys)
                    if (!alive.Contains(key)) gone.Add(key);
                foreach (int key in gone) _foreign.Remove(key);
            }
            var result = new List<Placement.Placed>();
            foreach (var placed in _foreign.Values)
                if (placed.Go != null) result.Add(placed);
            return result;
        }

        /// <summary>
        /// Drops the vertical part and normalises. A vertical or zero vector gives forward, and
        /// because the test is written as !(x &gt; ε) it also catches NaN.
        /// </summary>
        private static Vector3 Flat(Vector3 v)
        {
            v.y = 0f;
            if (!(v.sqrMagnitude > 1e-6f)) return Vector3.forward;
            return v.normalized;
        }

        /// <summary>
        /// True when b lies within up metres in height and strictly within flat metres horizontally
        /// of a. The defaults of 0.3 m and 0.15 m match pieces on the same grid point and storey.
        /// </summary>
        private static bool Near(Vector3 a, Vector3 b, float flat = 0.3f, float up = 0.15f)
        {
            if (Mathf.Abs(a.y - b.y) < up)
                return new Vector2(a.x - b.x, a.z - b.z).sqrMagnitude < flat * flat;
            return false;
        }

        /// <summary>
        /// The first piece of kind near p, in Pieces order, or null.
        /// </summary>
        private static Piece At(Part kind, Vector3 p, float flat = 0.3f, float up = 0.15f)
        {
            foreach (var q in Pieces)
                if (q.Kind == kind && Near(q.Pos, p, flat, up)) return q;
            return null;
        }

        /// <summary>
        /// Floors and foundations placed by this mod and its co-op mirror, without the other mod's
        /// pieces. It reads Placement directly, so it does not depend on the state of Pieces.
        /// </summary>
        internal static List<Transform> FlatPieces()
        {
            var result = new List<Transform>();
            var all = new List<Placement.Placed>(Placement.All);
            all.AddRange(CoopMirror.All);
            foreach (var placed in all)
            {
                if (placed?.Go == null || placed.Spec == null) continue;
                var kind = PartOf(placed.Spec.Id);
                if (kind == Part.Floor || kind == Part.Foundation) result.Add(placed.Go.transform);
            }
            return result;
        }

        /// <summary>
        /// The piece whose root is the collider's object or one of its ancestors; the first match
        /// in Pieces order.
        /// </summary>
        private static Piece PieceOf(Collider c)
        {
            if (c == null) return null;
            var t = c.transform;
            foreach (var p in Pieces)
            {
                if (p.P?.Go == null) continue;
                if (t == p.P.Go.transform || t.IsChildOf(p.P.Go.transform)) return p;
            }
            return null;
        }

        /// <summary>
        /// The four corners of the cell centred on c, half a cell out along each frame axis.
        /// </summary>
        private static IEnumerable<Vector3> Corners(Frame f, Vector3 c)
        {
            yield return c + f.X * 1f + f.Z * 1f;
            yield return c + f.X * 1f - f.Z * 1f;
            yield return c - f.X * 1f + f.Z * 1f;
            yield return c - f.X * 1f - f.Z * 1f;
        }

        /// <summary>
        /// True if a pillar stands within 0.3 m of any corner of the cell, one storey below y, give
        /// or take 0.2 m in height.
        /// </summary>
        private static bool PillarUnder(Frame f, Vector3 c, float y)
        {
            foreach (var corner in Corners(f, c))
                if (At(Part.Pillar, new Vector3(corner.x, y - Storey, corner.z), 0.3f, 0.2f) != null) return true;
            return false;
        }

        /// <summary>
        /// True if a foundation or a floor sits on this grid point at this height.
        /// </summary>
        private static bool Deck(Vector3 p) => At(Part.Foundation, p) != null || At(Part.Floor, p) != null;

        /// <summary>
        /// True if cell lies within 3.1 m horizontally and 0.3 m in height of some stair's top
        /// landing, taken as 4 m along the stair's facing and one storey up. Example: stairs at (0,
        /// 0, 0) facing +z have their top at (0, 3, 4), so a floor cell at (2, 3, 6) is 2.83 m away
        /// and qualifies.
        /// </summary>
        private static bool NextToStairTop(Vector3 cell)
        {
            foreach (var p in Pieces)
            {
                if (p.Kind != Part.Stairs) continue;
                var top = p.Pos + p.Fwd * 4f + Vector3.up * Storey;
                if (Mathf.Abs(top.y - cell.y) > 0.3f) continue;
                var d = top - cell;
                d.y = 0f;
                if (d.magnitude < 3.1f) return true;
            }
            return false;
        }

        /// <summary>
        /// True if a wall, or with railingCounts also a railing, is centred on this edge. Interior
        /// walls are of kind Wall too, so they count.
        /// </summary>
        private static bool WallOn(Vector3 edgeCentre, bool railingCounts = false)
        {
            foreach (var p in Pieces)
                if ((p.Kind == Part.Wall || railingCounts && p.Kind == Part.Railing) && Near(p.Pos, edgeCentre))
                    return true;
            return false;
        }

        /// <summary>
        /// Picks the foundation nearest to p on the horizontal and takes its grid; only foundations
        /// within 60 m count, since 3600 is the squared distance. With none, foundation is null and
        /// the grid comes from Placement.GridFrame, with FromHouse false.
        /// </summary>
        private static Frame FrameNear(Vector3 p, out Piece foundation)
        {
            foundation = null;
            float best = 3600f;
            foreach (var q in Pieces)
            {
                if (q.Kind != Part.Foundation) continue;
                float d = new Vector2(q.Pos.x - p.x, q.Pos.z - p.z).sqrMagnitude;
                if (d < best) { best = d; foundation = q; }
            }
            if (foundation != null)
            {
                // Yaw is rounded to a thousandth of a degree, so float noise in the euler angles
                // does not turn pieces of one house by tiny amounts.
                float yaw = Mathf.Round(foundation.P.Go.transform.eulerAngles.y * 1000f) / 1000f;
                return new Frame { Origin = foundation.Pos, Rot = Quaternion.Euler(0f, yaw, 0f), Yaw = yaw, FromHouse = true };
            }
            Placement.GridFrame(p, out var origin, out var gridYaw);
            return new Frame { Origin = origin, Rot = Quaternion.Euler(0f, gridYaw, 0f), Yaw = gridYaw, FromHouse = false };
        }

        /// <summary>
        /// Snaps w to the nearest cell centre of the frame, at height y. Example: local (2.9, 0.8)
        /// becomes (2, 0), and a local 3.1 would round to 4.
        /// </summary>
        private static Vector3 CellCentre(Frame f, Vector3 w, float y)
        {
            var l = f.Local(w);
            return f.World(Mathf.Round(l.x / Cell) * Cell, Mathf.Round(l.z / Cell) * Cell, y);
        }

        /// <summary>The cell edge nearest to a point, with the two cells on either side of it.</summary>
        private static void Edge(Frame f, Vector3 w, float y, out Vector3 centre, out Vector3 along, out Vector3 cellA, out Vector3 cellB)
        {
            // Works in cell units. It compares how near the point is to the midline between two
            // column lines with how near it is to the midline between two row lines, and the
            // nearer midline picks the edge. Example: local (1.1, 3.8) gives gx 0.55 and gz 1.9;
            // since 0.05 is less than 0.4, the edge is at x 1, z 4, running along Z between the
            // cells at x 0 and x 2.
            var l = f.Local(w);
            float gx = l.x / Cell, gz = l.z / Cell;
            float midX = Mathf.Floor(gx) + 0.5f, midZ = Mathf.Floor(gz) + 0.5f;
            if (Mathf.Abs(gx - midX) < Mathf.Abs(gz - midZ))
            {
                float row = Mathf.Round(gz);
                centre = f.World(midX * Cell, row * Cell, y);
                along = f.Z;
                cellA = f.World((midX - 0.5f) * Cell, row * Cell, y);
                cellB = f.World((midX + 0.5f) * Cell, row * Cell, y);
                return;
            }
            float col = Mathf.Round(gx);
            centre = f.World(col * Cell, midZ * Cell, y);
            along = f.X;
            cellA = f.World(col * Cell, (midZ - 0.5f) * Cell, y);
            cellB = f.World(col * Cell, (midZ + 0.5f) * Cell, y);
        }

        /// <summary>Where the view ray meets the horizontal plane at height y, within reach.</summary>
        private static bool OnPlane(Camera cam, float y, out Vector3 at)
        {
            // Rejects a view within about a degree of horizontal, a crossing behind the eye or
            // closer than 0.3 m, and a crossing beyond Reach. Example: an eye at y 1.7 looking
            // down with dir.y −0.5 meets the plane at y 0 at t 3.4.
            at = Vector3.zero;
            var from = cam.transform.position;
            var dir = cam.transform.forward;
            if (Mathf.Abs(dir.y) < 0.02f) return false;
            float t = (y - from.y) / dir.y;
            if (t <= 0.3f || t > Reach) return false;
            at = from + dir * t;
            return true;
        }

        /// <summary>
        /// Snaps the look direction to the frame axis it points along most, numbered 0 forward, 1
        /// right, 2 back and 3 left, then adds turns. The double modulo keeps negative sums in the
        /// range 0–3: side 0 with turns −1 gives 3.
        /// </summary>
        private static Vector3 GridDir(Frame f, Vector3 look, int turns)
        {
            var l = Quaternion.Inverse(f.Rot) * Flat(look);
            int side = Mathf.Abs(l.x) > Mathf.Abs(l.z) ? (l.x > 0f ? 1 : 3) : (l.z > 0f ? 0 : 2);
            side = ((side + turns) % 4 + 4) % 4;
            Vector3 d = side switch
            {
                0 => Vector3.forward,
                1 => Vector3.right,
                2 => Vector3.back,
                _ => Vector3.left
            };
            return f.Rot * d;
        }

        /// <summary>
        /// The kinds that can be laid out over an area of cells.
        /// </summary>
        internal static bool AreaKind(string id)
        {
            var kind = PartOf(id);
            return kind == Part.Foundation || kind == Part.Floor;
        }

        /// <summary>
        /// Checks one cell of an area layout, refreshing Pieces first when Placement.Version has
        /// moved. A foundation needs ground under its centre or corners no higher than the slab top
        /// plus 5 cm and no deeper than 2.9 m below it, and a clear box from 0.15 to 2.55 m above
        /// it. A floor needs a free cell and, unless FreeBuild is on, a foundation within 60 m.
        /// FreeBuild never skips the "already" checks.
        /// </summary>
        internal static bool AreaCellOk(string id, Vector3 pos, Quaternion rot, Player player, out string problem)
        {
            problem = null;
            if (_seenVersion != Placement.Version)
            {
                Collect();
                _seenVersion = Placement.Version;
            }
            switch (PartOf(id))
            {
                case Part.Foundation:
                {
                    if (At(Part.Foundation, pos) != null) { problem = "There's a foundation here already"; return false; }
                    var x = rot * Vector3.right;
                    var z = rot * Vector3.forward;
                    float lo = float.MaxValue, hi = float.MinValue;
                    int caught = 0;
                    foreach (var t in new[] { Vector2.zero, new Vector2(-0.85f, -0.85f),
                        new Vector2(0.85f, -0.85f), new Vector2(-0.85f, 0.85f), new Vector2(0.85f, 0.85f) })
                    {
                        // Ground is sought from 4 m above the slab top, at the centre and at
                        // points 0.85 m out along both axes.
                        if (GroundAt(pos + x * t.x + z * t.y, pos.y + 4f, player, out float gy))
                        {
                            lo = Mathf.Min(lo, gy);
                            hi = Mathf.Max(hi, gy);
                            caught++;
                        }
                    }
                    if (caught == 0) { problem = "No ground here"; return false; }
                    if (hi > pos.y + 0.05f) { problem = "The ground is too high here"; return false; }
                    if (lo < pos.y - 2.9f) { problem = "Too steep here"; return false; }
                    if (Blocked(pos + Vector3.up * 1.35f, new Vector3(0.9f, 1.2f, 0.9f), rot, player))
                    {
                        problem = "Something's in the way";
                        return false;
                    }
                    return true;
                }
                case Part.Floor:
                {
                    if (At(Part.Floor, pos) != null) { problem = "There's a floor here already"; return false; }
                    if (FreeBuild) return true;
                    FrameNear(pos, out var anchor);
                    if (anchor == null) { problem = "Start with a foundation"; return false; }
                    return true;
                }
                default:
                    problem = "Only foundations and floors lay out as an area";
                    return false;
            }
        }

        /// <summary>
        /// Wraps AimCore. It returns false when no spot could be worked out, and true with pos and
        /// rot set, plus a problem text, when the spot breaks a rule. Under FreeBuild every problem
        /// is cleared except one containing "already".
        /// </summary>
        public static bool Aim(ItemSpec spec, Camera cam, Player player, bool hasHit, RaycastHit hit, int turns,
            out Vector3 pos, out Quaternion rot, out string problem)
        {
            bool ok = AimCore(spec, cam, player, hasHit, hit, turns, out pos, out rot, out problem);
            // Free build waives every limit except a piece already standing there.
            if (ok && problem != null && FreeBuild && problem.IndexOf("already", System.StringComparison.OrdinalIgnoreCase) < 0)
                problem = null;
            return ok;
        }

        /// <summary>
        /// Picks a position, a rotation and any problem for the piece. Decor goes to its own
        /// handler and foundations to AimFoundation. Every other kind needs a foundation within 60
        /// m, whose grid and height set the frame and the storey levels.
        /// </summary>
        private static bool AimCore(ItemSpec spec, Camera cam, Player player, bool hasHit, RaycastHit hit, int turns,
            out Vector3 pos, out Quaternion rot, out string problem)
        {
            pos = Vector3.zero;
            rot = Quaternion.identity;
            problem = null;
            if (Decor.Is(spec.Id)) return Decor.Aim(spec, cam, hasHit, hit, turns, out pos, out rot, out problem);
            if (_seenVersion != Placement.Version)
            {
                Collect();
                _seenVersion = Placement.Version;
            }

            var kind = PartOf(spec.Id);
            var feet = player.transform.position;
            var look = cam.transform.forward;
            bool lookingUp = look.y > 0.22f;
            if (kind == Part.Foundation)
                return AimFoundation(cam, player, hasHit, hit, out pos, out rot, out problem);

            var f = FrameNear(feet, out var anchor);
            if (anchor == null) { problem = "Start with a foundation (Foundation, at the hardware store)"; return false; }
            float baseY = anchor.Pos.y;
            // The storey the player stands on, rounded, and never below the ground floor. Example:
            // an anchor at y 0 and feet at 3.1 give storey 1; looking up moves the target to level
            // 2, the plane at y 6.
            int storey = Mathf.Max(0, Mathf.RoundToInt((feet.y - baseY) / Storey));
            // Floors and roofs switch to the upper level at a shallower upward look (0.05) than
            // other kinds (0.22).
            if (kind == Part.Floor || kind == Part.Roof) lookingUp = look.y > 0.05f;
            int level = lookingUp ? storey + 1 : storey;

            // Aiming at a piece picks the storey from that piece.
            bool fromHit = false;
            Vector3 away = Vector3.zero;
            // A hit on a house piece overrides the level. For floors and roofs, a wall, pillar or
            // railing means the level above it. For walls, railings and pillars, hitting an
            // upright above 2.3 m means the storey above, and hitting the top of a deck means its
            // own level. For floors, hitting the underside of a deck, or any deck upstairs, means
            // at least level 1.
            if (hasHit)
            {
                var hp = PieceOf(hit.collider);
                if (hp != null)
                {
                    int hitLevel = Mathf.Max(0, Mathf.RoundToInt((hp.Pos.y - baseY) / Storey));
                    bool upright = hp.Kind == Part.Wall || hp.Kind == Part.Pillar || hp.Kind == Part.Railing;
                    bool flat = hp.Kind == Part.Floor || hp.Kind == Part.Foundation;
                    int want = -1;
                    switch (kind)
                    {
                        case Part.Floor:
                            if (upright) want = hitLevel + 1;
                            else if (flat) want = hit.normal.y < -0.5f || hitLevel >= 1 ? Mathf.Max(1, hitLevel) : -1;
                            break;
                        case Part.Roof:
                            if (upright) want = hitLevel + 1;
                            else if (flat && hitLevel >= 1) want = hitLevel;
                            break;
                        case Part.Wall:
                        case Part.Railing:
                        case Part.Pillar:
                            if (upright) want = hit.point.y > hp.Pos.y + 2.3f ? hitLevel + 1 : hitLevel;
                            else if (flat && hit.normal.y > 0.5f) want = hitLevel;
                            break;
                    }
                    if (want >= 0)
                    {
                        level = want;
                        fromHit = true;
                        // When the player aims at a wall to put a floor or roof on top, the aim
                        // steps 1 m back toward the player, so the chosen cell is on the player's
                        // side of that wall.
                        if (upright && (kind == Part.Floor || kind == Part.Roof)) away = Flat(feet - hit.point);
                    }
                }
            }

            float planeY = baseY + level * Storey;
            Vector3 at;
            // When an upright or a deck was hit directly, the hit point is used. Otherwise the
            // view ray is cut against the plane, and the hit point raised or lowered to the plane
            // is the last fallback.
            if (fromHit && away != Vector3.zero)
                at = new Vector3(hit.point.x, planeY, hit.point.z) + away * 1f;
            else if (fromHit && (kind == Part.Wall || kind == Part.Railing || kind == Part.Pillar))
                at = new Vector3(hit.point.x, planeY, hit.point.z);
            else if (!OnPlane(cam, planeY, out at))
            {
                if (!hasHit) { problem = lookingUp ? "Look up at where it goes" : "Look at where it goes"; return false; }
                at = hit.point;
                at.y = planeY;
            }

            switch (kind)
            {
                case Part.Floor:
                {
                    // Floors never go on the ground level; foundations serve there.
                    if (level < 1)
                    {
                        problem = "Look up to put in a ceiling (floors go a storey up; use foundations on the ground)";
                        return false;
                    }
                    var cell = CellCentre(f, at, planeY);
                    pos = cell;
                    // An odd turn count rotates the floor a quarter turn.
                    rot = Quaternion.Euler(0f, f.Yaw + 90f * (turns % 2), 0f);
                    // When the cell is taken or has no support, the eight surrounding cells are
                    // tried. A neighbour must be free of floors and foundations, supported, and
                    // within 2.6 m of the aim point, and the nearest one wins. If none fits, the
                    // original cell is kept and the checks below report on it.
                    if (At(Part.Floor, cell) != null || !FloorSupported(f, cell, planeY) && !NextToStairTop(cell))
                    {
                        // The nearest free, supported neighbouring cell close to the aim.
                        var bestCell = cell;
                        float best = float.MaxValue;
                        for (int dx = -1; dx <= 1; dx++)
                            for (int dz = -1; dz <= 1; dz++)
                            {
                                if (dx == 0 && dz == 0) continue;
                                var n = cell + f.X * (Cell * dx) + f.Z * (Cell * dz);
                                if (At(Part.Floor, n) != null || At(Part.Foundation, n) != null) continue;
                                if (!FloorSupported(f, n, planeY) && !NextToStairTop(n)) continue;
                                float d = new Vector2(n.x - at.x, n.z - at.z).sqrMagnitude;
                                if (d < best && d < 2.6f * 2.6f) { best = d; bestCell = n; }
                            }
                        if (best < float.MaxValue) { cell = bestCell; pos = bestCell; }
                    }
                    if (At(Part.Floor, cell) != null) { problem = "There's a floor here already"; return true; }
                    // Keeps the stairwell open: a stair one storey down whose foot cell, or the
                    // next cell along its facing, is this cell blocks the floor. The 3.2 m height
                    // tolerance covers the 3 m between the stair and this plane.
                    foreach (var p in Pieces)
                        if (p.Kind == Part.Stairs && Mathf.Abs(p.Pos.y - (planeY - Storey)) < 0.15f
                            && (Near(p.Pos, cell, 0.3f, 3.2f) || Near(p.Pos + p.Fwd * Cell, cell, 0.3f, 3.2f)))
                        {
                            problem = "Leave this open over the stairs";
                            return true;
                        }
                    // Otherwise the floor is placed, with a problem only when it has no support.
                    if (!FloorSupported(f, cell, planeY) && !NextToStairTop(cell))
                        problem = "Needs a wall or pillar under it, or a floor next to it";
                    return true;
                }
                case Part.Wall:
                case Part.Railing:
                {
                    // Interior walls snap to lines given by Interior.Edge and need a deck on at
                    // least one side, checked 0.3 m off the line each way. They face the player
                    // unless turned, and any wall or railing already on the line blocks them.
                    if (Interior.Is(spec.Id))
                    {
                        Interior.Edge(f.Local(at), out float ex, out float ez, out bool alongZ);
                        var line = f.World(ex, ez, planeY);
                        var normal = Flat(alongZ ? f.Z : f.X);
                        bool onDeck = Deck(CellCentre(f, line + normal * 0.3f, planeY))
                            || Deck(CellCentre(f, line - normal * 0.3f, planeY));
                        var face = Vector3.Dot(feet - line, normal) > 0f ? normal : -normal;
                        if (turns % 2 == 1) face = -face;
                        pos = line;
                        rot = Quaternion.LookRotation(face, Vector3.up);
                        if (WallOn(line, true)) { problem = "Something's already on this line"; return true; }
                        if (!onDeck) problem = "Interior walls stand on a foundation or a floor";
                        return true;
                    }
                    Edge(f, at, planeY, out var edge, out var along, out var cellA, out var cellB);
                    // An outer wall faces away from the deck when only one side has one, and
                    // toward the player otherwise; an odd turn count reverses it.
                    bool deckA = Deck(cellA), deckB = Deck(cellB);
                    var across = Flat(cellB - cellA);
                    var facing = deckA && !deckB ? across
                        : deckB && !deckA ? -across
                        : Vector3.Dot(feet - edge, across) > 0f ? across : -across;
                    if (turns % 2 == 1) facing = -facing;
                    pos = edge;
                    rot = Quaternion.LookRotation(facing, Vector3.up);
                    if (WallOn(edge, true)) { problem = "Something's already on this edge"; return true; }
                    // The edge has support when a deck lies on either side, a wall stands on the
                    // edge below, a pillar stands one storey down at each end of the edge, or, on
                    // the ground level, a pillar stands at each end at the same height. Only when
                    // all of these fail is the problem set; the spot is still returned.
                    if (!deckA && !deckB && !WallOn(edge - Vector3.up * Storey)
                        && (At(Part.Pillar, edge + along * 1f - Vector3.up * Storey, 0.3f, 0.2f) == null
                            || At(Part.Pillar, edge - along * 1f - Vector3.up * Storey, 0.3f, 0.2f) == null)
                        && (level != 0 || At(Part.Pillar, edge + along * 1f, 0.3f, 0.2f) == null
                            || At(Part.Pillar, edge - along * 1f, 0.3f, 0.2f) == null))
                        problem = kind == Part.Railing ? "Railings go along the edge of a floor"
                            : "Walls stand on a foundation, a floor, the wall below or between pillars";
                    return true;
                }
                case Part.Steps:
                {
                    // Steps face from the deck toward the open side, so they need a deck on
                    // exactly one side of the edge. A wall on the edge blocks them unless it is
                    // the plain door wall.
                    Edge(f, at, planeY, out var edge, out _, out var cellA, out var cellB);
                    bool deckA = Deck(cellA), deckB = Deck(cellB);
                    var dir = cellB - cellA;
                    dir.y = 0f;
                    dir.Normalize();
                    if (deckB && !deckA) dir = -dir;
                    pos = edge;
                    rot = Quaternion.LookRotation(dir, Vector3.up);
                    if (At(Part.Steps, edge) != null) { problem = "There are steps here already"; return true; }
                    if (deckA == deckB)
                        problem = deckA ? "Porch steps go on an outside edge" : "Porch steps go against the edge of a foundation";
                    else if (WallOn(edge) && !DoorOn(edge))
                        problem = "There's a wall in the way (use a wall with a door)";
                    return true;
                }
                case Part.Stairs:
                {
                    // Stairs take two cells: the foot at the aim and the top one cell along the
                    // snapped direction. The wall check looks at the edge between those two cells,
                    // and a floor above either cell would close the way up.
                    var cell = CellCentre(f, at, planeY);
                    var dir = GridDir(f, look, turns);
                    var top = cell + dir * Cell;
                    pos = cell;
                    rot = Quaternion.LookRotation(dir, Vector3.up);
                    if (At(Part.Stairs, cell) != null || At(Part.Stairs, top) != null)
                    {
                        problem = "There are stairs here already";
                        return true;
                    }
                    if (!Deck(cell)) { problem = "Stairs stand on a foundation or a floor"; return true; }
                    if (WallOn(cell + dir * 1f)) { problem = "A wall is in the way of the stairs"; return true; }
                    if (At(Part.Floor, cell + Vector3.up * Storey) != null || At(Part.Floor, top + Vector3.up * Storey) != null)
                        problem = "Take up the floor above first, so the stairs have a way up";
                    return true;
                }
                case Part.Pillar:
                {
                    // Pillars snap to cell corners, which sit on odd metres in the frame. Example:
                    // local x 2.6 gives round(0.8)·2 + 1 = 3.
                    var l = f.Local(at);
                    float px = Mathf.Round((l.x - 1f) / Cell) * Cell + 1f;
                    float pz = Mathf.Round((l.z - 1f) / Cell) * Cell + 1f;
                    var spot = f.World(px, pz, planeY);
                    pos = spot;
                    rot = f.Rot;
                    if (At(Part.Pillar, spot, 0.3f, 0.2f) != null) { problem = "There's a pillar here already"; return true; }
                    // A deck in any of the four cells sharing this corner, or a pillar one storey
                    // below, holds an upstairs pillar; ground-level pillars need neither.
                    bool onDeck = false;
                    foreach (var corner in Corners(f, spot))
                        if (Deck(corner)) { onDeck = true; break; }
                    bool onPillar = At(Part.Pillar, spot - Vector3.up * Storey, 0.3f, 0.2f) != null;
                    if (level > 0 && !onDeck && !onPillar)
                        problem = "Upstairs, pillars stand on a floor or on the pillar below";
                    return true;
                }
                case Part.Roof:
                {
                    if (level < 1) { problem = "Look up: roofs go on top of the walls"; return false; }
                    var cell = CellCentre(f, at, planeY);
                    var dir = GridDir(f, look, turns);
                    // A same-facing roof one cell behind this one, at or above the plane, makes
                    // this a continuation up the slope, so it sits Rise higher. Example: a roof at
                    // y 3 in the cell behind puts this one at y 4.
                    float h = planeY;
                    var below = RoofAt(cell - dir * Cell, planeY, dir);
                    if (below != null) h = below.Pos.y + Rise;
                    pos = new Vector3(cell.x, h, cell.z);
                    rot = Quaternion.LookRotation(dir, Vector3.up);
                    // A roof counts as already here when one stands in this cell anywhere from the
                    // plane up to 3 m above it, whatever its facing.
                    foreach (var p in Pieces)
                        if (p.Kind == Part.Roof && Near(p.Pos, cell, 0.3f, 3f) && p.Pos.y >= planeY - 0.1f)
                        {
                            problem = "There's a roof here already";
                            return true;
                        }
                    if (!RoofSupported(f, cell, planeY, h, dir, below != null))
                        problem = "Needs walls or a ceiling under it";
                    return true;
                }
                default:
                    return false;
            }
        }

        /// <summary>
        /// True only for the plain DoorId wall on the edge; other door variants are not counted
        /// here.
        /// </summary>
        private static bool DoorOn(Vector3 e)
        {
            foreach (var p in Pieces)
                if (p.Kind == Part.Wall && p.P.Spec.Id == DoorId && Near(p.Pos, e)) return true;
            return false;
        }

        /// <summary>
        /// A roof in this cell at any height from the plane up, facing within about 25° of dir; the
        /// first match in Pieces order.
        /// </summary>
        private static Piece RoofAt(Vector3 c, float plane, Vector3 dir)
        {
            foreach (var p in Pieces)
                if (p.Kind == Part.Roof && Near(p.Pos, c, 0.3f, 100f) && p.Pos.y >= plane - 0.1f
                    && Vector3.Dot(p.Fwd, dir) > 0.9f)
                    return p;
            return null;
        }

        /// <summary>
        /// Midpoints of the cell's four edges, half a cell from the centre.
        /// </summary>
        private static IEnumerable<Vector3> Edges(Frame f, Vector3 c)
        {
            yield return c + f.X * 1f;
            yield return c - f.X * 1f;
            yield return c + f.Z * 1f;
            yield return c - f.Z * 1f;
        }

        /// <summary>
        /// Centres of the four cells that share an edge with this one.
        /// </summary>
        private static IEnumerable<Vector3> Neighbours(Frame f, Vector3 c)
        {
            yield return c + f.X * Cell;
            yield return c - f.X * Cell;
            yield return c + f.Z * Cell;
            yield return c - f.Z * Cell;
        }

        /// <summary>
        /// Snapshot of every house piece, rebuilt by Collect. Every lookup scans it in full, so its
        /// order matters wherever the first match is taken.
        /// </summary>
        private static readonly List<Piece> Pieces = new();
        /// <summary>
        /// Placement.Version at the last Collect done for aiming; −1 makes the next aim recollect.
        /// </summary>
        private static int _seenVersion = -1;
        /// <summary>
        /// Placement.Version that Update last processed. It is set before Tidy runs, so a Tidy that
        /// throws is not repeated on every call.
        /// </summary>
        private static int _tidiedVersion = -1;
        /// <summary>
        /// Signature of the house at the last Tidy; Tidy runs only when a fresh signature differs
        /// from it.
        /// </summary>
        private static int _houseSig = int.MinValue;

        /// <summary>
        /// Siding colours, picked by a wall's Channel wrapped into range. PaintNames holds their
        /// names in the same order, eighteen of each.
        /// </summary>
        private static readonly Color[] Paints =
        {
            new Color(0.8f, 0.8f, 0.76f), new Color(0.58f, 0.66f, 0.72f), new Color(0.56f, 0.62f, 0.5f),
            new Color(0.74f, 0.64f, 0.48f), new Color(0.52f, 0.2f, 0.16f), new Color(0.24f, 0.25f, 0.27f),
            new Color(0.46f, 0.3f, 0.6f), new Color(0.66f, 0.56f, 0.78f), new Color(0.88f, 0.55f, 0.7f),
            new Color(0.93f, 0.74f, 0.78f), new Color(0.18f, 0.24f, 0.4f), new Color(0.25f, 0.5f, 0.52f),
            new Color(0.62f, 0.8f, 0.7f), new Color(0.92f, 0.8f, 0.4f), new Color(0.9f, 0.5f, 0.38f),
            new Color(0.9f, 0.86f, 0.75f), new Color(0.2f, 0.36f, 0.24f), new Color(0.08f, 0.08f, 0.09f)
        };

        private static readonly string[] PaintNames =
        {
            "white", "blue-grey", "sage", "tan", "barn red", "charcoal", "purple", "lavender", "pink",
            "blush", "navy", "teal", "mint", "butter yellow", "coral", "cream", "forest green", "black"
        };

        /// <summary>
        /// Instance ids of renderers that HideDoubles switched off. Only these are switched back
        /// on, so renderers hidden by other code stay as they are.
        /// </summary>
        private static readonly HashSet<int> HiddenByUs = new();

        /// <summary>
        /// One house piece as seen at the last Collect: its placement, its kind, its world
        /// position, and its horizontal forward and right.
        /// </summary>
        private sealed class Piece
        {
            public Placement.Placed P;
            public Part Kind;
            public Vector3 Pos;
            public Vector3 Fwd;
            public Vector3 Right;
        }

        /// <summary>The grid a piece is placed on. Fixed by the nearest foundation,
        /// so a whole house lines up.</summary>
        private struct Frame
        {
            /// <summary>
            /// Origin is a point of the grid, Rot its yaw-only rotation and Yaw the same angle in
            /// degrees; FromHouse tells a foundation's grid apart from the fallback one.
            /// </summary>
            public Vector3 Origin;
            public Quaternion Rot;
            public float Yaw;
            public bool FromHouse;

            public Vector3 X => Rot * Vector3.right;
            public Vector3 Z => Rot * Vector3.forward;

            /// <summary>
            /// Local removes the origin and the yaw. World does the reverse in the plane but takes
            /// y as given, ignoring the origin's height.
            /// </summary>
            public Vector3 Local(Vector3 w) => Quaternion.Inverse(Rot) * (w - Origin);
            public Vector3 World(float lx, float lz, float y)
            {
                var p = Origin + Rot * new Vector3(lx, 0f, lz);
                p.y = y;
                return p;
            }
        }

        /// <summary>A floor needs a pillar under a corner, a wall under an edge, or a deck next to it.</summary>
        private static bool FloorSupported(Frame f, Vector3 c, float y)
        {
            // Any one of these is enough: a pillar one storey down at a corner, a wall one storey
            // down on an edge, or a floor or foundation at this height in an edge-adjacent cell.
            if (PillarUnder(f, c, y)) return true;
            foreach (var e in Edges(f, c))
                if (WallOn(e - Vector3.up * Storey)) return true;
            foreach (var n in Neighbours(f, c))
                if (Deck(n)) return true;
            return false;
        }

        /// <summary>
        /// A roof stacked on the one below it always has support. Otherwise it needs a deck in its
        /// own cell, a pillar under a corner, a wall under an edge, or a roof beside it along the
        /// ridge at the same height h.
        /// </summary>
        private static bool RoofSupported(Frame f, Vector3 c, float y, float h, Vector3 dir, bool stacked)
        {
            if (stacked) return true;
            if (Deck(c) || PillarUnder(f, c, y)) return true;
            foreach (var e in Edges(f, c))
                if (WallOn(e - Vector3.up * Storey)) return true;
            var side = Vector3.Cross(Vector3.up, dir).normalized;   // along the ridge
            foreach (var n in new[] { c + side * Cell, c - side * Cell })
                foreach (var p in Pieces)
                    if (p.Kind == Part.Roof && Near(p.Pos, n) && Mathf.Abs(p.Pos.y - h) < 0.15f)
                        return true;
            return false;
        }

        /// <summary>
        /// Works out a foundation spot. Near a house it snaps to that house's grid at the house's
        /// height. When the aimed cell is more than 24 m from that foundation, or there is none, a
        /// new house starts at the aimed ground point on half-metre steps. Then it probes the
        /// ground under the slab and sets the height.
        /// </summary>
        private static bool AimFoundation(Camera cam, Player player, bool hasHit, RaycastHit hit,
            out Vector3 pos, out Quaternion rot, out string problem)
        {
            pos = Vector3.zero;
            rot = Quaternion.identity;
            problem = null;

            Piece anchor;
            // The frame comes from the aimed point when there is a hit, and from the player
            // otherwise.
            var f = FrameNear(hasHit ? hit.point : player.transform.position, out anchor);

            Vector3 cell;
            if (anchor != null)
            {
                // Snap to the grid of the nearest foundation, on its plane.
                Vector3 at;
                // The aim ray is cut at the house's height, with the hit point as the fallback.
                if (!OnPlane(cam, anchor.Pos.y, out at))
                {
                    if (!hasHit) { problem = "Aim at the ground next to your house"; return false; }
                    at = hit.point;
                }
                cell = CellCentre(f, at, anchor.Pos.y);
                Vector2 d = new Vector2(cell.x - anchor.Pos.x, cell.z - anchor.Pos.z);
                // Too far from the house, the spot is treated as a new house below, but still in
                // the nearest foundation's frame, so its rotation matches.
                if (d.magnitude > 24f) anchor = null;
            }
            else
            {
                cell = Vector3.zero;
            }

            if (anchor == null)
            {
                // No house nearby: a new one starts where you aim, on half-metre steps.
                if (!hasHit || hit.normal.y < 0.6f) { problem = "Aim at the ground"; return false; }
                var lp = f.Local(hit.point);
                cell = f.World(Mathf.Round(lp.x / 0.5f) * 0.5f, Mathf.Round(lp.z / 0.5f) * 0.5f, hit.point.y);
            }

            // Ground under the centre and four corners of the slab.
            float lo = float.MaxValue, hi = float.MinValue;
            int caught = 0;
            foreach (var t in new[] { new Vector2(0f, 0f), new Vector2(-0.85f, -0.85f),
                new Vector2(0.85f, -0.85f), new Vector2(-0.85f, 0.85f), new Vector2(0.85f, 0.85f) })
            {
                float gy;
                if (GroundAt(cell + f.X * t.x + f.Z * t.y, cell.y + 4f, player, out gy))
                {
                    lo = Mathf.Min(lo, gy);
                    hi = Mathf.Max(hi, gy);
                    caught++;
                }
            }
            if (caught == 0) { problem = "Aim at the ground"; return false; }

            // Level with the house when the ground allows, else just above the highest ground.
            float padY = anchor != null && hi < anchor.Pos.y + 2.5f && hi > anchor.Pos.y - 3f
                ? anchor.Pos.y : Mathf.Round((hi + 0.15f) * 20f) / 20f;
            pos = new Vector3(cell.x, padY, cell.z);
            rot = f.Rot;

            if (At(Part.Foundation, pos) != null) { problem = "There's a foundation here already"; return true; }
            // Ground above the slab top, as when a house-level slab meets a rise, or ground more
            // than 2.9 m below, where the 3 m collider would not reach, still returns the spot but
            // with a problem.
            if (hi > pos.y + 0.05f) { problem = "The ground is too high here"; return true; }
            if (lo < pos.y - 2.9f) { problem = "Too steep here"; return true; }

            // Half extents of 0.9 × 1.2 × 0.9 centred 1.35 m up test the space from 0.15 to 2.55 m
            // above the slab.
            if (Blocked(pos + Vector3.up * 1.35f, new Vector3(0.9f, 1.2f, 0.9f), rot, player))
                problem = "Something's in the way";
            return true;
        }

        private static bool GroundAt(Vector3 p, float fromY, Player player, out float y)
        {
            y = 0f;
            // Casts 12 m down from fromY, ignoring triggers and Unity's layer 2 (Ignore Raycast),
            // and keeps the nearest hit that is real ground. Example: from cell.y + 4 the search
            // covers 4 m above to 8 m below the slab.
            var hits = Physics.RaycastAll(new Vector3(p.x, fromY, p.z), Vector3.down, 12f, ~(1 << 2), QueryTriggerInteraction.Ignore);
            bool found = false;
            float best = float.MaxValue;
            for (int i = 0; i < hits.Length; i++)
            {
                var c = hits[i].collider;
                // Ignore our own pieces, property bounds, trees, the player and NPCs.
                if (c == null || Ours(c) || Placement.IsPropertyBounds(c) || IsTree(c) || c.transform.IsChildOf(player.transform)
                    || c.GetComponentInParent<Il2CppScheduleOne.NPCs.NPC>() != null) continue;
                if (hits[i].distance >= best) continue;
                best = hits[i].distance;
                y = hits[i].point.y;
                found = true;
            }
            return found;
        }

        /// <summary>A collider belonging to one of the map's trees.</summary>
        private static bool IsTree(Collider c)
        {
            // True if the collider or any ancestor is named as a tree or as one of the instanced
            // map object groups.
            for (var t = c.transform; t != null; t = t.parent)
            {
                string n = t.name;
                if (n.StartsWith("Tree", System.StringComparison.OrdinalIgnoreCase)
                    || n.Contains("InstanceWorldObject") || n.Contains("InstancedMapTrees"))
                    return true;
            }
            return false;
        }

        private static bool Ours(Collider c)
        {
            // True for anything under this mod's placed pieces, its co-op mirrors or the placement
            // ghost. Pieces of the other mod are not matched here, so they count as ground and as
            // blockers.
            for (var t = c.transform; t != null; t = t.parent)
            {
                string n = t.name;
                if (n.StartsWith("HB_Placed_") || n.StartsWith("HB_Mirror_") || n == "HB_Ghost") return true;
            }
            return false;
        }

        private static bool Blocked(Vector3 centre, Vector3 half, Quaternion rot, Player player)
        {
            // Overlaps a rotated box and returns true for the first collider that is not a
            // trigger, one of ours, property bounds, a tree, the player, an NPC or terrain.
            // Terrain is left to the ground checks.
            var hits = Physics.OverlapBox(centre, half, rot, ~(1 << 2), QueryTriggerInteraction.Ignore);
            for (int i = 0; i < hits.Length; i++)
            {
                var c = hits[i];
                if (c == null || c.isTrigger || Ours(c) || Placement.IsPropertyBounds(c) || IsTree(c)
                    || c.transform.IsChildOf(player.transform)
                    || c.GetIl2CppType().Name == "TerrainCollider"
                    || c.GetComponentInParent<Il2CppScheduleOne.NPCs.NPC>() != null) continue;
                return true;
            }
            return false;
        }

        public static string DevGarage(int open)
        {
            // Sets Closed on every garage wall and reports how many there are. With Closed set,
            // RollGarages rolls the door up.
            Collect();
            int n = 0;
            foreach (var p in Pieces)
                if (p.P.Spec.Id == "hb_wall_garage") { p.P.Closed = open == 1; n++; }
            return "garages " + n + (open == 1 ? " open" : " shut");
        }

        /// <summary>
        /// Car positions from the last scan in RollGarages, read by CarNear.
        /// </summary>
        private static readonly List<Vector3> _cars = new();
        /// <summary>
        /// Last seen position of each vehicle by instance id, used to spot movement between scans.
        /// </summary>
        private static readonly Dictionary<int, Vector3> _carLast = new();
        /// <summary>
        /// Time.time at which each vehicle was last seen moving.
        /// </summary>
        private static readonly Dictionary<int, float> _carMoved = new();
        /// <summary>
        /// Last lockdown state applied to each shutter, by instance id.
        /// </summary>
        private static readonly Dictionary<int, bool> _locked = new();
        // Pieces of the other building mod, keyed by their root object.
        private static readonly Dictionary<int, Placement.Placed> _foreign = new();
        /// <summary>
        /// Unscaled time of the next foreign scan; −1 makes the first call scan.
        /// </summary>
        private static float _foreignAt = -1f;

        public static string DevGarageRow(string sx, string sz)
        {
            // Lays two foundations side by side at x and x + 2 and puts a garage wall on the −z
            // edge of each, facing −z. The ground is probed once, 1 m to the side of x, and −3.8
            // is used when that ray hits nothing.
            float x = float.Parse(sx), z = float.Parse(sz);
            float y = -3.8f;
            if (Physics.Raycast(new Vector3(x + 1f, 10f, z), Vector3.down, out var hit, 40f))
                y = hit.point.y + 0.15f;
            Placement.DevPlace(FoundationId, new Vector3(x, y, z), Quaternion.identity);
            Placement.DevPlace(FoundationId, new Vector3(x + 2f, y, z), Quaternion.identity);
            Collect();
            Placement.DevPlace("hb_wall_garage", new Vector3(x, y, z - 1f), Quaternion.LookRotation(Vector3.back));
            Placement.DevPlace("hb_wall_garage", new Vector3(x + 2f, y, z - 1f), Quaternion.LookRotation(Vector3.back));
            Collect();
            return "row at y " + y + ", pieces " + Pieces.Count;
        }

        public static string DevFakeCar(string sx, string sz)
        {
            // "off" clears the fake car; otherwise it sits at the given x and z at a fixed height.
            if (sx == "off") { _devCar = null; return "fake car off"; }
            _devCar = new Vector3(float.Parse(sx), -3.2f, float.Parse(sz));
            return "fake car at " + _devCar.Value;
        }

        /// <summary>
        /// Passes straight to Placement.DevAimTest.
        /// </summary>
        public static string DevAim(string sx, string sz) => Placement.DevAimTest(sx, sz);

        // Lays one foundation on the ground at the given point.
        public static string DevFoundation(string sx, string sz)
        {
            // The height is the ray hit plus 0.15 m, or −3.8 when the ray from y 10 finds nothing
            // within 40 m.
            float x = float.Parse(sx), z = float.Parse(sz);
            float y = -3.8f;
            if (Physics.Raycast(new Vector3(x, 10f, z), Vector3.down, out var hit, 40f))
                y = hit.point.y + 0.15f;
            Placement.DevPlace(FoundationId, new Vector3(x, y, z), Quaternion.identity);
            Collect();
            return "foundation at y " + y + ", pieces " + Pieces.Count;
        }

        // Moves you next to the flat spot DevWhere found and builds the test house there.
        public static string DevHouseHere()
        {
            // Needs _flat from DevWhere. The player is put 1 m along x, 1 m up and 4 m toward −z
            // from the spot before the test house is built there.
            if (_flat == Vector3.zero) return "run DevWhere first";
            Player.Local.transform.position = _flat + new Vector3(1f, 1f, -4f);
            return DevHouseTest(_flat.x.ToString(), _flat.z.ToString());
        }

        // Finds open flat terrain near you, searching outward in rings.
        static Vector3 _flat;

        public static string DevWhere()
        {
            var player = Player.Local;
            if (player == null) return "no player";
            Vector3 from = player.transform.position;
            // Tries 16 directions on rings from 10 m to 400 m in 15 m steps. At each point it
            // samples a 7 × 11 grid at 1 m spacing, from 2 m back to 4 m ahead in x and from 2 m
            // back to 8 m ahead in z. The point is flat when every sample hits terrain and the
            // heights stay within 1 m.
            for (int ring = 10; ring <= 400; ring += 15)
                for (int step = 0; step < 16; step++)
                {
                    float a = step * 360f / 16f * Mathf.Deg2Rad;
                    float x = from.x + Mathf.Cos(a) * ring, z = from.z + Mathf.Sin(a) * ring;
                    float lo = 999f, hi = -999f;
                    bool flat = true;
                    // The inner break leaves the z loop, and the flat condition on the x loop then
                    // ends the search at this point too.
                    for (int dx = -2; dx <= 4 && flat; dx++)
                        for (int dz = -2; dz <= 8; dz++)
                        {
                            if (!Physics.Raycast(new Vector3(x + dx, from.y + 80f, z + dz),
                                Vector3.down, out var h, 160f, ~(1 << 2), QueryTriggerInteraction.Ignore))
                            { flat = false; break; }
                            lo = Mathf.Min(lo, h.point.y);
                            hi = Mathf.Max(hi, h.point.y);
                            if (hi - lo > 1f || h.collider.GetIl2CppType().Name != "TerrainCollider")
                            { flat = false; break; }
                        }
                    if (flat)
                    {
                        _flat = new Vector3(x, hi, z);
                        return $"player {from:F1} | flat spot {x:F1} {hi:F2} {z:F1}";
                    }
                }
            return $"player {from:F1} | no flat spot found";
        }

        public static string DevHouseTest(string sx, string sz)
        {
            // Every piece goes through the same aim code a player uses.
            string T(string id, Vector3 from, Vector3 to)
            {
                // Setting _seenVersion to −1 makes the aim code recollect before each piece, and
                // the Collect afterwards lets the next piece see the one just placed.
                _seenVersion = -1;
                string r = Placement.DevTry(id, from, to, true);
                Collect();
                _seenVersion = Placement.Version;
                return r;
            }

            float x0 = float.Parse(sx), z0 = float.Parse(sz);
            // Lays a 2 × 3 block of foundations, then takes the one at the given point as the base
            // height.
            for (int dx = 0; dx < 2; dx++)
                for (int dz = 0; dz < 3; dz++)
                    DevFoundation((x0 + 2 * dx).ToString(), (z0 + 2 * dz).ToString());
            Collect();
            Piece anchor = null;
            foreach (var p in Pieces)
                if (p.Kind == Part.Foundation && Near(p.Pos, new Vector3(x0, p.Pos.y, z0), 0.5f, 50f))
                { anchor = p; break; }
            if (anchor == null) return "no foundation";
            float y = anchor.Pos.y;

            Vector3 W(float lx, float lz, float ly) => new Vector3(x0 + lx, y + ly, z0 + lz);
            var sb = new System.Text.StringBuilder();
            // The eye point sits 1.6 m above the middle of the first 2 × 2 cells, and each target
            // below aims at an edge or a cell of that block.
            Vector3 cell = W(1f, 1f, 1.6f);

            // Storey one: walls with a door, and a ceiling.
            sb.AppendLine(T(WallId, cell, W(-0.6f, 0f, 0f)));
            sb.AppendLine(T(WallId, cell, W(-0.6f, 2f, 0f)));
            sb.AppendLine(T(WallId, cell, W(2.6f, 0f, 0f)));
            sb.AppendLine(T(WallId, cell, W(2.6f, 2f, 0f)));
            sb.AppendLine(T(WallId, cell, W(0f, -0.6f, 0f)));
            sb.AppendLine(T(WallId, cell, W(2f, -0.6f, 0f)));
            sb.AppendLine(T(DoorId, cell, W(0f, 2.6f, 0f)));
            sb.AppendLine(T(WallId, cell, W(2f, 2.6f, 0f)));
            sb.AppendLine(T(FloorId, W(0.5f, 0.5f, 1.6f), W(-1f, 0f, 2.6f)));
            sb.AppendLine(T(FloorId, W(1.5f, 0.5f, 1.6f), W(3f, 0f, 2.6f)));
            sb.AppendLine(T(FloorId, W(0.5f, 1.5f, 1.6f), W(-1f, 2f, 2.6f)));
            sb.AppendLine(T(FloorId, W(1.5f, 1.5f, 1.6f), W(3f, 2f, 2.6f)));

            // Pillars and a floor on them.
            sb.AppendLine(T("hb_pillar", W(1f, 6f, 1.6f), W(-1f, 7f, 0f)));
            sb.AppendLine(T("hb_pillar_stone", W(1f, 6f, 1.6f), W(3f, 7f, 0f)));
            sb.AppendLine(T(FloorId, W(1f, 4f, 1.6f), W(0f, 6.4f, 3f)));
            sb.AppendLine(T(FloorId, W(1f, 4f, 1.6f), W(2f, 6.4f, 3f)));
            sb.AppendLine(T(WallId, W(1f, 1f, 4.6f), W(-0.6f, 0f, 3f)));

            sb.AppendLine(T(RoofId, W(1f, 1f, 4.6f), W(-0.9f, 0f, 5.7f)));

            Collect();
            int near = 0;
            // Counts every piece within 6 m horizontally and 10 m vertically of the block's
            // middle.
            foreach (var p in Pieces) if (Near(p.Pos, W(1f, 3f, 0f), 6f, 10f)) near++;
            sb.Append("pieces near the test house: " + near);
            return sb.ToString().Replace("\n", " | ");
        }

        // Builds a tower of storeys through the player's aim code and reports each
        // piece that fails, by name.
        public static string DevTower(string sx, string sz, string sLevels)
        {
            // Lays a 2 × 2 block of foundations, then places, through the aim code, eight outer
            // walls and four ceiling floors for each storey and a roof on top. Results containing
            // " OK" count as placed; every other result is listed under its name.
            var sb = new System.Text.StringBuilder();
            float x0 = float.Parse(sx), z0 = float.Parse(sz);
            int levels = int.Parse(sLevels);
            for (int dx = 0; dx < 2; dx++)
                for (int dz = 0; dz < 2; dz++)
                    DevFoundation((x0 + 2 * dx).ToString(), (z0 + 2 * dz).ToString());
            Collect();
            Piece anchor = null;
            foreach (var p in Pieces)
                if (p.Kind == Part.Foundation && Near(p.Pos, new Vector3(x0, p.Pos.y, z0), 0.5f, 50f))
                { anchor = p; break; }
            if (anchor == null) return "no foundation";
            float y = anchor.Pos.y;
            int ok = 0, bad = 0;

            Vector3 W(float lx, float lz, float ly) => new Vector3(x0 + lx, y + ly, z0 + lz);
            void T(string id, Vector3 from, Vector3 to, string what)
            {
                _seenVersion = -1;
                var r = Placement.DevTry(id, from, to, true);
                Collect();
                _seenVersion = Placement.Version;
                if (r.Contains(" OK")) { ok++; return; }
                bad++;
                sb.Append(what).Append(": ").Append(r).Append(" | ");
            }
            for (int level = 0; level < levels; level++)
            {
                float oy = level * Storey;
                Vector3 cell = W(1f, 1f, oy + 1.6f);
                string tag = "storey " + (level + 1);

                T(WallId, cell, W(-0.6f, 0f, oy), tag + " wall W1");
                T(WallId, cell, W(-0.6f, 2f, oy), tag + " wall W2");
                T(WallId, cell, W(2.6f, 0f, oy), tag + " wall E1");
                T(WallId, cell, W(2.6f, 2f, oy), tag + " wall E2");
                T(WallId, cell, W(0f, -0.6f, oy), tag + " wall S1");
                // a door on the ground floor, a window above it
                T(level == 0 ? DoorId : WindowId, cell, W(2f, -0.6f, oy), tag + " wall S2");
                T(WallId, cell, W(0f, 2.6f, oy), tag + " wall N1");
                T(WallId, cell, W(2f, 2.6f, oy), tag + " wall N2");

                T(FloorId, W(0.5f, 0.5f, oy + 1.6f), W(-1f, 0f, oy + 2.6f), tag + " ceiling 1");
                T(FloorId, W(1.5f, 0.5f, oy + 1.6f), W(3f, 0f, oy + 2.6f), tag + " ceiling 2");
                T(FloorId, W(0.5f, 1.5f, oy + 1.6f), W(-1f, 2f, oy + 2.6f), tag + " ceiling 3");
                T(FloorId, W(1.5f, 1.5f, oy + 1.6f), W(3f, 2f, oy + 2.6f), tag + " ceiling 4");
            }

            {
                Vector3 rc = W(1f, 1f, levels * Storey + 1.6f);
                T(RoofId, rc, W(-0.9f, 0f, levels * Storey + 0.3f), "roof");
            }

            Collect();
            return ("ok " + ok + ", failed " + bad + " | " + sb).Replace("\n", " ");
        }

        // The cars the garages see, and each garage door's state.
        public static string DevGarageState()
        {
            // Lists the scanned car positions and, for each garage, its door's Y scale (−1 when no
            // door part is found) and whether CarNear sees a car.
            var a = new System.Text.StringBuilder("cars:");
            foreach (var cp in _cars) a.Append(" " + cp);
            foreach (var p in Pieces)
                if (p.P.Spec.Id == "hb_wall_garage" && p.P.Go != null)
                {
                    var door = Find(p.P.Go.transform, "GarageDoor");
                    a.Append($" | door {p.P.Go.transform.position} k={(door != null ? door.localScale.y : -1f):0.00} near={CarNear(p.P.Go.transform)}");
                }
            return a.ToString();
        }

        // Moves the nearest car in front of the first garage.
        public static string DevCar(int step)
        {
            // Picks the garage with the smallest z and the nearest vehicle whose name lacks
            // "Hardware". It sets that vehicle 9 m (step 1) or 5 m in front of the garage, facing
            // it.
            Collect();
            Piece door = null;
            foreach (var p in Pieces)
                if (p.P.Spec.Id == "hb_wall_garage" && p.P.Go != null)
                    if (door == null || p.P.Go.transform.position.z < door.P.Go.transform.position.z) door = p;
            if (door == null) return "no garage";
            LandVehicle car = null;
            float best = 1e9f;
            foreach (var v in Object.FindObjectsOfType<LandVehicle>())
            {
                if (v.name.Contains("Hardware")) continue;
                float d = (v.transform.position - door.P.Go.transform.position).sqrMagnitude;
                if (d < best) { best = d; car = v; }
            }
            if (car == null) return "no car";
            var t = door.P.Go.transform;
            var spot = t.position + t.forward * (step == 1 ? 9f : 5f) + Vector3.up * 0.5f;
            car.SetTransform(spot, Quaternion.LookRotation(-t.forward));
            return "car " + car.name + " at " + spot + " door at " + t.position + " fwd " + t.forward;
        }

        // Places a floor on the first foundation and a copy of the first wall, to test hiding doubles.
        public static string DevDouble()
        {
            // Places a floor on the first foundation and a second copy of the first wall at the
            // same spot, then counts pieces whose first renderer is disabled. HideDoubles acts
            // only on the next Update.
            Collect();
            Piece f = null, w = null;
            foreach (var p in Pieces)
            {
                if (f == null && p.Kind == Part.Foundation) f = p;
                if (w == null && p.Kind == Part.Wall) w = p;
            }
            if (f != null) Placement.DevPlace(FloorId, f.P.Go.transform.position, f.P.Go.transform.rotation);
            if (w != null) Placement.DevPlace(w.P.Spec.Id, w.P.Go.transform.position, w.P.Go.transform.rotation);
            Collect();
            int n = 0;
            foreach (var p in Pieces)
            {
                var r = p.P.Go.GetComponentInChildren<Renderer>(true);
                if (r != null && !r.enabled) n++;
            }
            return $"doubled; pieces {Pieces.Count}, hidden now {n} (tidy runs next frame)";
        }

        /// <summary>
        /// Counts pieces whose first renderer is off, alongside the number of renderers that
        /// HideDoubles holds hidden.
        /// </summary>
        public static string DevHidden()
        {
            Collect();
            int n = 0;
            foreach (var p in Pieces)
            {
                var r = p.P.Go.GetComponentInChildren<Renderer>(true);
                if (r != null && !r.enabled) n++;
            }
            return $"pieces {Pieces.Count}, hidden {n}, hiddenRenderers {HiddenByUs.Count}";
        }

        public static string DevRunFlip(int glass)
        {
            // The finally block clears the flag even if the build throws.
            DevFlip = true;
            try { return DevRun(glass); }
            finally { DevFlip = false; }
        }

        // Builds the sample house with the chosen window type, laying a foundation
        // ahead of you first when no house is near.
        public static string DevRun(int glass)
        {
            // When no foundation is within 20 m, lays one on the ground 5 m ahead of the player,
            // turned to the nearest right angle. The number picks the window: 1 glass, 2 garage, 3
            // shutters, 4 barred glass, anything else the plain window. DevWin is set back to the
            // plain window afterwards.
            var player = Player.Local;
            if (player == null) return "no player";
            Collect();

            Piece anchor;
            FrameNear(player.transform.position, out anchor);
            float d_ = anchor == null ? 99f
                : new Vector2(anchor.Pos.x - player.transform.position.x, anchor.Pos.z - player.transform.position.z).magnitude;
            if (d_ > 20f)
            {
                var ahead = player.transform.position + Flat(player.transform.forward) * 5f;
                if (Physics.Raycast(ahead + Vector3.up * 5f, Vector3.down, out var g, 20f)) ahead.y = g.point.y + 0.15f;
                Placement.DevPlace(FoundationId, ahead, Quaternion.Euler(0f, Mathf.Round(player.transform.eulerAngles.y / 90f) * 90f, 0f));
                Collect();
            }

            string want = glass == 1 ? "hb_wall_glass"
                : glass == 2 ? "hb_wall_garage" : glass == 4 ? "hb_wall_glass_bars"
                : glass == 3 ? "hb_wall_glass_shutters" : WindowId;
            DevWin = want;
            DevSample(player);
            DevWin = WindowId;

            Collect();
            return "built sample, pieces " + Pieces.Count;
        }

        // The window piece the sample house uses.
        internal static string DevWin = WindowId;

        // A sample two-storey house of three by two cells next to the nearest foundation.
        public static void DevSample(Player player)
        {
            // Places a 3 × 2 cell house, two storeys high, on cells 2 to 4 along the X axis of the
            // nearest foundation's frame. Each piece goes directly through Placement.DevPlace,
            // with no aim checks: foundations, walls with windows and a door, stairs in the middle
            // column, floors over both storeys with the stairwell left open, railings beside it, a
            // roof of two facing slopes, and steps at the door.
            Quaternion Face(Vector3 toward) => Quaternion.LookRotation(toward, Vector3.up);

            Collect();
            Piece anchor;
            var f = FrameNear(player.transform.position, out anchor);
            if (anchor == null) { HouseCore.Log.Msg("Dev: lay a foundation first."); return; }
            float y0 = anchor.Pos.y;

            Vector3 W(int cx, int cz, int level) => f.World(cx * Cell, cz * Cell, y0 + level * Storey);

            int x0 = 2, x1 = 4;
            for (int x = x0; x <= x1; x++)
                for (int z = 0; z <= 1; z++)
                    Placement.DevPlace(FoundationId, W(x, z, 0), f.Rot);

            for (int edge = 0; edge <= 1; edge++)
            {
                for (int x = x0; x <= x1; x++)
                {
                    // On the front, the middle cell holds the door on the ground storey and a
                    // plain wall above it, and the other front cells get DevWin on both storeys.
                    // On the back, only the middle cell gets DevWin.
                    Placement.DevPlace(edge == 0 && x == x1 - 1 ? DoorId : (x == x1 - 1 ? WallId : DevWin),
                        W(x, 0, edge) - f.Z * 1f, Face((DevFlip ? -1f : 1f) * -f.Z));
                    Placement.DevPlace(x == x1 - 1 ? DevWin : WallId, W(x, 1, edge) + f.Z * 1f,
                        Face((DevFlip ? -1f : 1f) * f.Z));
                }
                for (int z = 0; z <= 1; z++)
                {
                    Placement.DevPlace(z == 0 ? DevWin : WallId, W(x0, z, edge) - f.X * 1f,
                        Face((DevFlip ? -1f : 1f) * -f.X));
                    Placement.DevPlace(z == 1 ? DevWin : WallId, W(x1, z, edge) + f.X * 1f,
                        Face((DevFlip ? -1f : 1f) * f.X));
                }
            }

            // The stairs stand in the middle front cell and climb toward +Z, so the level-1 floors
            // skip that whole column.
            Placement.DevPlace(StairsId, W(x1 - 1, 0, 0), Face(f.Z));

            // Floors for both upper levels, leaving the stairwell open on the first.
            for (int x = x0; x <= x1; x++)
                for (int z = 0; z <= 1; z++)
                {
                    if (x != x1 - 1) Placement.DevPlace(FloorId, W(x, z, 1), f.Rot);
                    Placement.DevPlace(FloorId, W(x, z, 2), f.Rot);
                }
            Placement.DevPlace(RailingId, W(x1 - 1, 0, 1) - f.X * 1f, Face(-f.X));
            Placement.DevPlace(RailingId, W(x1 - 1, 0, 1) + f.X * 1f, Face(f.X));

            for (int x = x0; x <= x1; x++)
            {
                // The front row slopes toward +Z and the back row toward −Z, so the two rows meet
                // and Tidy gives them a ridge.
                Placement.DevPlace(RoofId, W(x, 0, 2), Face(f.Z));
                Placement.DevPlace(RoofId, W(x, 1, 2), Face(-f.Z));
            }
            // Steps down from the door.
            Placement.DevPlace(StepsId, W(x1 - 1, 0, 0) - f.Z * 1f, Face(-f.Z));

            HouseCore.Log.Msg("Dev: sample house built.");
        }

        // --- engine ---

        public static void Update()
        {
            // On each call, a change in Placement.Version rebuilds Pieces. A signature over each
            // piece's kind, position in quarter metres, channel and facing is then compared with
            // the last one. Only a real change runs Tidy, so a version bump that moves nothing
            // costs no repaint. Doors, garages and shutters animate on every call.
            try
            {
                if (_tidiedVersion != Placement.Version)
                {
                    _tidiedVersion = Placement.Version;
                    Collect();
                    _seenVersion = Placement.Version;

                    int sig = 17;
                    // unchecked lets the signature wrap on overflow instead of throwing.
                    foreach (var p in Pieces)
                        sig = unchecked(sig * 31 + (int)p.Kind * 7 + Mathf.RoundToInt(p.Pos.x * 4f) * 73
                            + Mathf.RoundToInt(p.Pos.y * 4f) * 37 + Mathf.RoundToInt(p.Pos.z * 4f) * 19
                            + p.P.Channel * 3
                            + Mathf.RoundToInt(p.Fwd.x * 2f) + Mathf.RoundToInt(p.Fwd.z * 2f) * 5);
                    if (sig != _houseSig) { _houseSig = sig; Tidy(); }
                }
                SwingDoors();
                RollGarages();
                try { KitJoin.Tick(); }
                catch (System.Exception ex)
                {
                    // A join failure is logged once; later failures stay silent.
                    if (!KitJoin.Warned) { KitJoin.Warned = true;
                        HouseCore.Log?.Warning("House Builder: joining Fortify walls (" + ex.Message + ")."); }
                }
            }
            catch (System.Exception ex) { HouseCore.Log.Warning("House: " + ex.Message); _tidiedVersion = Placement.Version; }
        }

        /// <summary>Joins our walls with the house kit of the other building mod (found
        /// by reflection): where walls of both meet, only one corner post shows.</summary>
        internal static class KitJoin
        {
            internal static bool Warned;
            /// <summary>
            /// KitJoin reads the other mod's Building.Pieces and Placement.Version through
            /// reflection. Look runs only once, and _looked is set first, so a failed search is not
            /// repeated.
            /// </summary>
            private static bool _looked;
            private static System.Type _fBuilding;
            private static System.Type _fPiece;
            private static System.Type _fPlaced;
            private static FieldInfo _fPieces;
            private static FieldInfo _fKind;
            private static FieldInfo _fPos;
            private static FieldInfo _fRight;
            private static FieldInfo _fP;
            private static FieldInfo _fGo;
            private static FieldInfo _fForeign;
            private static FieldInfo _fVersion;
            /// <summary>
            /// Countdown of quiet ticks before Join runs; 0 means nothing is waiting.
            /// </summary>
            private static int _settle;
            private static float _next;
            /// <summary>
            /// The other mod's version and this mod's version at the previous tick.
            /// </summary>
            private static int _lastF = int.MinValue;
            private static int _lastH = int.MinValue;

            /// <summary>
            /// One end of a wall at a post point: the wall, the post that sits there, whether the
            /// wall runs along world X, and whether the wall belongs to this mod.
            /// </summary>
            private struct End
            {
                public GameObject Go;
                public string Post;
                public bool AlongX;
                public bool Mine;
            }

            /// <summary>
            /// Searches the loaded assemblies for the other mod's Building type, takes the first
            /// assembly that has it, and collects the field handles used below. Any missing handle
            /// stays null, which AddForeignFlats and Tick treat as nothing to do.
            /// </summary>
            private static void Look()
            {
                _looked = true;
                const BindingFlags statics = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
                const BindingFlags fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                foreach (var asm in System.AppDomain.CurrentDomain.GetAssemblies())
                {
                    System.Type building = null;
                    try { building = asm.GetType("HoldTheFort.Building", false); } catch { }
                    if (building == null) continue;

                    _fBuilding = building;
                    _fPiece = asm.GetType("HoldTheFort.Building+Piece", false);
                    _fPlaced = asm.GetType("HoldTheFort.Placement+Placed", false);
                    var placement = asm.GetType("HoldTheFort.Placement", false);
                    _fPieces = building.GetField("Pieces", statics);
                    _fVersion = placement?.GetField("Version", statics);
                    if (_fPiece != null)
                    {
                        _fKind = _fPiece.GetField("Kind", fields);
                        _fPos = _fPiece.GetField("Pos", fields);
                        _fRight = _fPiece.GetField("Right", fields);
                        _fP = _fPiece.GetField("P", fields);
                    }
                    if (_fPlaced != null)
                    {
                        _fGo = _fPlaced.GetField("Go", fields);
                        _fForeign = _fPlaced.GetField("Foreign", fields);
                    }
                    break;
                }
                if (_fBuilding != null)
                    HouseCore.Log?.Msg("House Builder: Fortify Your Base's house kit found; walls from both join up.");
            }

            /// <summary>
            /// Appends the other mod's floors and foundations to into. It stays silent when the
            /// fields are missing or reading them throws.
            /// </summary>
            internal static void AddForeignFlats(List<Transform> into)
            {
                if (!_looked) Look();
                if (_fPieces == null || _fKind == null || _fP == null || _fGo == null) return;
                try
                {
                    if (!(_fPieces.GetValue(null) is System.Collections.IEnumerable list)) return;
                    foreach (var piece in list)
                    {
                        if (piece == null) continue;
                        string kind = _fKind.GetValue(piece)?.ToString();
                        if (kind != "Floor" && kind != "Foundation") continue;
                        var placed = _fP.GetValue(piece);
                        if (placed == null) continue;
                        if (_fGo.GetValue(placed) is GameObject go && go != null) into.Add(go.transform);
                    }
                }
                catch { }
            }

            /// <summary>
            /// The other mod's placement version, or 0 when the mod is absent or the field cannot
            /// be read.
            /// </summary>
            internal static int ForeignVersion()
            {
                if (!_looked) Look();
                try { return _fVersion != null ? (int)_fVersion.GetValue(null) : 0; }
                catch { return 0; }
            }

            public static void Tick()
            {
                if (!_looked) Look();
                // Runs at most every 0.25 s of unscaled time.
                if (_fPieces == null || _fVersion == null || Time.unscaledTime < _next) return;
                _next = Time.unscaledTime + 0.25f;
                int theirs = (int)_fVersion.GetValue(null);
                int ours = Placement.Version;
                // Wait until both sides have stopped changing before joining.
                if (theirs != _lastF || ours != _lastH)
                {
                    _lastF = theirs;
                    _lastH = ours;
                    _settle = 3;
                    return;
                }
                // After a change the countdown starts at 3 and drops by one on each quiet tick, so
                // Join runs on the third tick in a row with no change, about 0.75 s later. It then
                // runs only once until the next change.
                if (_settle > 0 && --_settle <= 0) Join();
            }

            /// <summary>
            /// Hash of a position in 0.2 m steps, the same as Building.Key, so ends that round to
            /// the same point share a key.
            /// </summary>
            private static long K(Vector3 p)
                => Mathf.RoundToInt(p.x * 5f) * 73856093L ^ Mathf.RoundToInt(p.y * 5f) * 19349663L ^ Mathf.RoundToInt(p.z * 5f) * 83492791L;

            /// <summary>
            /// Registers both ends of a wall, 1 m to each side of its centre along right: the left
            /// end with PostL and the right end with PostR.
            /// </summary>
            private static void Add(Dictionary<long, List<End>> map, Vector3 pos, Vector3 right, GameObject go, bool mine)
            {
                for (int side = -1; side <= 1; side += 2)
                {
                    long key = K(pos + right * side);
                    if (!map.TryGetValue(key, out var ends)) map[key] = ends = new List<End>();
                    ends.Add(new End
                    {
                        Go = go,
                        Post = side < 0 ? "PostL" : "PostR",
                        AlongX = Mathf.Abs(right.x) > Mathf.Abs(right.z),
                        Mine = mine
                    });
                }
            }

            private static void Join()
            {
                // Only this mod's outer walls count; foreign copies and interior walls are left
                // out.
                var map = new Dictionary<long, List<End>>();
                foreach (var p in Pieces)
                    if (p.Kind == Part.Wall && p.P != null && !p.P.Foreign && !Interior.Is(p.P.Spec.Id))
                        Add(map, p.Pos, p.Right, p.P.Go, true);

                int theirs = 0;
                if (_fPieces.GetValue(null) is System.Collections.IEnumerable list)
                {
                    foreach (var piece in list)
                    {
                        if (piece == null || _fKind.GetValue(piece).ToString() != "Wall") continue;
                        var placed = _fP.GetValue(piece);
                        GameObject go = null;
                        bool foreign = false;
                        if (placed != null)
                        {
                            go = _fGo.GetValue(placed) as GameObject;
                            if (_fForeign != null) foreign = (bool)_fForeign.GetValue(placed);
                        }
                        // Entries marked Foreign on their side are copies of this mod's pieces, so
                        // they are skipped to avoid counting a wall twice.
                        if (foreign) continue;
                        Add(map, (Vector3)_fPos.GetValue(piece), (Vector3)_fRight.GetValue(piece), go, false);
                        theirs++;
                    }
                }
                // Without any of their walls there is nothing to join.
                if (theirs == 0) return;

                foreach (var ends in map.Values)
                {
                    bool mine = false, other = false, corner = false;
                    foreach (var e in ends)
                    {
                        if (e.Mine) mine = true; else other = true;
                        if (e.AlongX != ends[0].AlongX) corner = true;
                    }
                    // Only points where walls of both mods meet are changed; points with walls of
                    // one mod keep what Tidy chose.
                    if (!(mine && other)) continue;

                    // A straight join shows no post; a corner shows exactly one.
                    bool shown = false;
                    // Own ends were added first, so at a corner the first own wall with a post
                    // shows it and every other post there is hidden.
                    foreach (var e in ends)
                    {
                        if (e.Go == null) continue;
                        var post = Find(e.Go.transform, e.Post);
                        if (post == null) continue;
                        bool on = corner && !shown;
                        if (on) shown = true;
                        if (post.gameObject.activeSelf != on) post.gameObject.SetActive(on);
                    }
                }
            }
        }

        private static void HideDoubles()
        {
            // Compares every pair of own and mirror pieces, skipping foreign ones. Two pieces
            // within 5 cm of each other are doubles when they are of the same kind and flat, or of
            // the same kind and facing the same or the opposite way. A floor on a foundation hides
            // the floor; otherwise the earlier one in Pieces is hidden. Renderers are then
            // switched off, or switched back on if this code hid them.
            var quiet = new HashSet<Piece>();
            for (int i = 0; i < Pieces.Count; i++)
            {
                var a = Pieces[i];
                if (a.P?.Go == null || a.P.Foreign) continue;
                for (int j = i + 1; j < Pieces.Count; j++)
                {
                    var b = Pieces[j];
                    if (b.P?.Go == null || b.P.Foreign) continue;
                    if (Mathf.Abs((a.Pos - b.Pos).y) > 0.05f) continue;
                    if (new Vector2((a.Pos - b.Pos).x, (a.Pos - b.Pos).z).magnitude > 0.05f) continue;
                    bool same = a.Kind == b.Kind && (a.Kind == Part.Floor || a.Kind == Part.Foundation
                        || Mathf.Abs(Vector3.Dot(a.Fwd, b.Fwd)) > 0.9f);
                    // A floor laid over a foundation hides the floor.
                    if (a.Kind == Part.Floor && b.Kind == Part.Foundation
                        || a.Kind == Part.Foundation && b.Kind == Part.Floor)
                        quiet.Add(a.Kind == Part.Floor ? a : b);
                    else if (same) quiet.Add(a);
                }
            }
            foreach (var p in Pieces)
            {
                if (p.P?.Go == null || p.P.Foreign) continue;
                bool hide = quiet.Contains(p);
                foreach (var r in p.P.Go.GetComponentsInChildren<Renderer>(true))
                {
                    if (r == null) continue;
                    int rk = r.GetInstanceID();
                    if (hide && r.enabled) { r.enabled = false; HiddenByUs.Add(rk); }
                    else if (!hide && HiddenByUs.Remove(rk)) r.enabled = true;
                }
            }
            if (quiet.Count > 0 && !_doublesTold)
            {
                _doublesTold = true;
                HouseCore.Log.Msg($"House: {quiet.Count} piece(s) sit exactly where a newer piece is; only the newer one is shown.");
            }
        }

        /// <summary>
        /// Reapplies the looks that depend on neighbours: doubles, pillar footings, wall paint and
        /// posts, and roof eaves, ridges and gables. Update calls it only when the house signature
        /// changes.
        /// </summary>
        private static void Tidy()
        {
            try { HideDoubles(); } catch (System.Exception e) { HouseCore.Log.Warning("House doubles: " + e.Message); }
            if (Pieces.Count == 0) return;

            // Pillars show their footing only where they stand at or below the ground floor.
            try
            {
                foreach (var p in Pieces)
                {
                    if (p.Kind != Part.Pillar || p.P?.Go == null) continue;
                    var f = p.P.Go.transform.Find("Footing");
                    if (f == null) continue;
                    FrameNear(p.Pos, out var bed);
                    // The footing shows where no foundation is within 60 m, or where the pillar
                    // stands less than 0.3 m above the nearest foundation's height.
                    bool exposed = bed == null || p.Pos.y < bed.Pos.y + 0.3f;
                    if (f.gameObject.activeSelf != exposed) f.gameObject.SetActive(exposed);
                }
            }
            catch { }

            // Wall ends grouped by post point, each with the piece, the post name and whether the
            // wall runs along world X.
            var pillarsAt = new Dictionary<long, List<(Piece, string, bool)>>();

            foreach (var p in Pieces)
            {
                if (p.Kind != Part.Wall) continue;

                if (Interior.Is(p.P.Spec.Id))
                {
                    // Interior walls get their channel colour, with a brighter white for channel
                    // 0, and take no part in posts or siding.
                    if (!p.P.Foreign) { int fk = ((p.P.Channel % Paints.Length) + Paints.Length) % Paints.Length;
                        Interior.Paint(p.P, fk == 0 ? new Color(0.95f, 0.94f, 0.91f) : Paints[fk], fk); }
                    continue;
                }

                foreach (var post in new[] { ("PostL", -1f), ("PostR", 1f) })
                {
                    long k = Key(p.Pos + p.Right * (post.Item2 * Cell * 0.5f));
                    if (!pillarsAt.TryGetValue(k, out var refs)) pillarsAt[k] = refs = new();
                    refs.Add((p, post.Item1, Mathf.Abs(p.Right.x) > Mathf.Abs(p.Right.z)));
                }

                // A deck 1 m to each side of the wall decides the siding. Decks on both sides mean
                // drywall. A deck only in front means the wall faces into the house, and its outer
                // face is mirrored.
                bool deckFwd = Deck(p.Pos + p.Fwd * 1f);
                bool deckBack = Deck(p.Pos - p.Fwd * 1f);
                bool inside = deckFwd && deckBack;
                bool reversed = deckFwd && !deckBack;

                // Foreign walls still add their ends to pillarsAt above, but they are not painted.
                if (p.P.Foreign) continue;
                Paint(p.P, inside, reversed);
            }

            // One post shows where walls meet at a corner or a wall ends; none along a straight run.
            foreach (var kv in pillarsAt)
            {
                // A lone end, or ends at right angles, shows the post of the first end only; two
                // or more parallel ends form a straight run and show none. Foreign ends are never
                // switched.
                var refs = kv.Value;
                bool both = false;
                for (int i = 1; i < refs.Count; i++) if (refs[i].Item3 != refs[0].Item3) both = true;
                bool choose = refs.Count == 1 || both;

                for (int i = 0; i < refs.Count; i++)
                {
                    var part = refs[i].Item1.P.Foreign ? null : Find(refs[i].Item1.P.Go.transform, refs[i].Item2);
                    if (part == null) continue;
                    part.gameObject.SetActive(choose && i == 0);
                }
            }

            // Roofs: eave at the bottom of a slope, ridge where two slopes meet, and a
            // gable on each open side sized by how many pieces the slope has climbed.
            foreach (var p in Pieces)
            {
                if (p.Kind != Part.Roof || p.P.Foreign) continue;
                // older is the same-facing roof one cell down the slope and Rise lower. newer is
                // an opposite-facing roof one cell ahead at the same height, on the other side of
                // a ridge.
                Piece older = null, newer = null;
                foreach (var o in Pieces)
                {
                    if (o.Kind != Part.Roof || o == p) continue;
                    if (Vector3.Dot(o.Fwd, p.Fwd) > 0.9f
                        && Near(o.Pos, p.Pos - p.Fwd * Cell + Vector3.down * Rise))
                        older = o;
                    if (Vector3.Dot(o.Fwd, p.Fwd) < -0.9f && Near(o.Pos, p.Pos + p.Fwd * Cell))
                        newer = o;
                }

                // Counts how many roofs lie below this one down the slope, capped at 2, to pick
                // the gable size. Example: the third piece up from the eave has two below it and
                // shows GableL2 and GableR2.
                int steps = 0;
                for (var o = older; o != null && steps < 3; steps++)
                {
                    Piece next = null;
                    foreach (var q in Pieces)
                        if (q.Kind == Part.Roof && q != o && Vector3.Dot(q.Fwd, o.Fwd) > 0.9f
                            && Near(q.Pos, o.Pos - o.Fwd * Cell + Vector3.down * Rise))
                        { next = q; break; }
                    o = next;
                }
                steps = Mathf.Min(steps, 2);

                var t = p.P.Go.transform;
                // The eave shows only at the bottom of a slope. Of two roofs meeting at a ridge,
                // only the one with the smaller x, or the smaller z on a tie, shows the ridge, so
                // the ridge appears once.
                Show(t, "Eave", older == null);
                Show(t, "Ridge", newer != null
                    && (p.Pos.x < newer.Pos.x - 0.01f || (Mathf.Abs(p.Pos.x - newer.Pos.x) <= 0.01f && p.Pos.z < newer.Pos.z)));

                foreach (var side in new[] { ("L", -1f), ("R", 1f) })
                {
                    // A gable side shows only when no same-facing roof sits one cell to that side.
                    // Then exactly one size, picked by steps, is on and the others are off.
                    bool joined = false;
                    foreach (var o in Pieces)
                        if (o.Kind == Part.Roof && o != p && Vector3.Dot(o.Fwd, p.Fwd) > 0.9f
                            && Near(o.Pos, p.Pos + p.Right * (side.Item2 * Cell)))
                        { joined = true; break; }
                    for (int k = 0; k < 3; k++)
                        Show(t, "Gable" + side.Item1 + k, !joined && k == steps);
                }
            }
        }

        /// <summary>
        /// Hash of a position in 0.2 m steps on each axis, so wall ends that round to the same
        /// point share a key.
        /// </summary>
        private static long Key(Vector3 p)
        {
            long x = Mathf.RoundToInt(p.x * 5f), y = Mathf.RoundToInt(p.y * 5f), z = Mathf.RoundToInt(p.z * 5f);
            return x * 73856093L ^ y * 19349663L ^ z * 83492791L;
        }

        /// <summary>
        /// Switches every cached descendant named exactly name, or name plus a dot suffix, on or
        /// off, touching only those whose state differs.
        /// </summary>
        private static void Show(Transform root, string name, bool on)
        {
            string dot = name + ".";
            foreach (var (n, t) in Parts(root).All)
                if ((n == name || n.StartsWith(dot)) && t != null && t.gameObject.activeSelf != on)
                    t.gameObject.SetActive(on);
        }

        // Mirrored copies of siding meshes, and each filter's original mesh.
        private static readonly Dictionary<int, Mesh> Mirrored = new();
        /// <summary>
        /// Original holds the unmirrored shared mesh of each MeshFilter, by instance id, so a wall
        /// can be turned back later.
        /// </summary>
        private static readonly Dictionary<int, Mesh> Original = new();

        /// <summary>
        /// Returns a copy of src mirrored across its local Z, made once per source mesh. Vertices,
        /// normals and tangents have Z negated, and the tangent's w is flipped so the bitangent
        /// still matches. The triangle winding is reversed so faces still point outward. The caller
        /// checks that the mesh is readable.
        /// </summary>
        private static Mesh MirrorZ(Mesh src)
        {
            if (Mirrored.TryGetValue(src.GetInstanceID(), out var hit) && hit != null) return hit;
            var m = Object.Instantiate(src);
            m.name = src.name + "_hbflip";
            var v = m.vertices;
            for (int i = 0; i < v.Length; i++) v[i] = new Vector3(v[i].x, v[i].y, -v[i].z);
            m.vertices = v;
            var n = m.normals;
            if (n != null && n.Length == v.Length)
            {
                for (int i = 0; i < n.Length; i++) n[i] = new Vector3(n[i].x, n[i].y, -n[i].z);
                m.normals = n;
            }
            var tg = m.tangents;
            if (tg != null && tg.Length == v.Length)
            {
                for (int i = 0; i < tg.Length; i++)
                    tg[i] = new Vector4(tg[i].x, tg[i].y, -tg[i].z, -tg[i].w);
                m.tangents = tg;
            }
            // Mirroring inverts the winding; swap two corners of each triangle back.
            for (int s = 0; s < m.subMeshCount; s++)
            {
                var tri = m.GetTriangles(s);
                for (int i = 0; i + 2 < tri.Length; i += 3)
                {
                    int tmp = tri[i + 1]; tri[i + 1] = tri[i + 2]; tri[i + 2] = tmp;
                }
                m.SetTriangles(tri, s);
            }
            m.RecalculateBounds();
            Mirrored[src.GetInstanceID()] = m;
            return m;
        }

        private static void Paint(Placement.Placed p, bool inside, bool reversed = false)
        {
            Material m;
            // Inside walls share the drywall material; every other wall gets a siding material
            // named by its channel index.
            if (inside)
            {
                if (_drywall == null)
                    _drywall = Models.Mat("house_siding_inside", new Color(0.88f, 0.86f, 0.81f), 0f, 0.10f);
                m = _drywall;
            }
            else
            {
                int i = ((p.Channel % Paints.Length) + Paints.Length) % Paints.Length;
                m = Models.Mat("house_siding_" + i, Paints[i], 0f, 0.25f);
            }

            var parts = Parts(p.Go.transform);
            // Siding renderers are gathered once per wall, skipping posts and the door leaf.
            if (parts.Siding == null)
            {
                var list = new List<MeshRenderer>();
                foreach (var r in p.Go.GetComponentsInChildren<MeshRenderer>(true))
                {
                    string rn = r.transform.name;
                    // Posts and the door leaf never take siding paint.
                    if (rn.StartsWith("Post")) continue;
                    if (rn.StartsWith("DoorLeaf")) continue;
                    list.Add(r);
                }
                parts.Siding = list.ToArray();
            }
            // Only an outside wall turned to face into the house is mirrored: on each renderer
            // carrying a material named with "drywall", the readable original mesh is swapped for
            // its mirror. Every other case restores the original, so repainting after a change of
            // facing undoes an earlier flip.
            bool turn = reversed && !inside;
            foreach (var r in parts.Siding)
            {
                if (r == null) continue;
                try
                {
                    var mf = r.GetComponent<MeshFilter>();
                    if (mf == null || mf.sharedMesh == null) continue;
                    int fk = mf.GetInstanceID();
                    if (!Original.TryGetValue(fk, out var raw) || raw == null)
                        Original[fk] = raw = mf.sharedMesh;
                    var want = raw;
                    bool hasCedar = false;
                    foreach (var mm in r.sharedMaterials)
                        if (mm != null && mm.name.Contains("drywall")) { hasCedar = true; break; }
                    if (turn && hasCedar && raw.isReadable) want = MirrorZ(raw);
                    if (mf.sharedMesh != want) mf.sharedMesh = want;
                }
                catch { }
            }
            // Materials are replaced only when the wall's paint has changed since the last call,
            // and only in slots whose material name contains "siding".
            if (parts.Painted == m) return;
            parts.Painted = m;
            foreach (var r in parts.Siding)
            {
                if (r == null) continue;
                var mats = r.sharedMaterials;
                bool changed = false;
                for (int i = 0; i < mats.Length; i++)
                    if (mats[i] != null && mats[i].name.Contains("siding") && mats[i] != m) { mats[i] = m; changed = true; }
                if (changed) r.sharedMaterials = mats;
            }
        }

        /// <summary>
        /// Turns the pivot of each plain door wall toward −100° about Y when Closed is set, and
        /// toward 0 otherwise, at 220° per second. It stops once the pivot is within half a degree.
        /// </summary>
        private static void SwingDoors()
        {
            foreach (var p in Pieces)
            {
                if (p.Kind != Part.Wall || p.P.Spec.Id != DoorId || p.P.Go == null) continue;
                var leaf = Find(p.P.Go.transform, "DoorPivot");
                if (leaf == null) continue;
                var want = Quaternion.Euler(0f, p.P.Closed ? -100f : 0f, 0f);
                if (Quaternion.Angle(leaf.localRotation, want) > 0.5f)
                    leaf.localRotation = Quaternion.RotateTowards(leaf.localRotation, want, 220f * Time.deltaTime);
            }
        }

        /// <summary>
        /// Called for the piece being looked at; it returns false only for pieces that are neither
        /// decor nor house pieces. Walls get a hint with the use action and painting. The use key
        /// toggles and saves Closed on shutters, garages and doors, and the paint key steps the
        /// channel. Other house pieces only show the pick-up hint.
        /// </summary>
        public static bool TryUse(Placement.Placed target, out string hint)
        {
            hint = null;
            if (Decor.Is(target.Spec.Id)) return Decor.TryUse(target, out hint);
            var part = PartOf(target.Spec.Id);

            if (part == Part.None) return false;
            string tail = "[Hold Right Click] Pick up";

            if (part == Part.Wall)
            {
                string paint = $"[{HouseCore.PaintKey}/Shift+{HouseCore.PaintKey}] Paint ({PaintNames[((target.Channel % Paints.Length) + Paints.Length) % Paints.Length]})    [Ctrl+{HouseCore.PaintKey}] Paint all connected walls";
                if (target.Spec.Id == "hb_wall_glass_shutters")
                {
                    hint = $"[{ElleFen.FortifyApi.UseKey}] {(target.Closed ? "Open" : "Close")} the shutters    {paint}    {tail}";
                    if (ElleFen.FortifyApi.KeyDown(ElleFen.FortifyApi.UseKey))
                    {
                        target.Closed = !target.Closed;
                        Placement.UpdateRecord(target);
                    }
                }
                else if (target.Spec.Id == "hb_wall_garage")
                {
                    hint = $"[{ElleFen.FortifyApi.UseKey}] {(target.Closed ? "Close" : "Open")} the garage door    {paint}    {tail}";
                    if (ElleFen.FortifyApi.KeyDown(ElleFen.FortifyApi.UseKey))
                    {
                        // A garage toggle also sets every other garage wall that sits within 0.3 m
                        // of the same height and wall plane, faces the same or the opposite way,
                        // and lies up to 4.2 m to either side. Example: garages 2 m and 4 m along
                        // follow it; one 6 m along does not.
                        bool want = target.Closed = !target.Closed;
                        Placement.UpdateRecord(target);

                        // Garage doors side by side in the same wall line move together.
                        var pivot = target.Go.transform;
                        foreach (var p in Pieces)
                        {
                            if (p.P == target || p.P.Spec.Id != "hb_wall_garage"
                                || p.P.Go == null) continue;
                            var f = p.P.Go.transform;
                            var d = f.position - pivot.position;
                            if (Mathf.Abs(d.y) < 0.3f
                                && Mathf.Abs(Vector3.Dot(d, pivot.forward)) < 0.3f
                                && Mathf.Abs(Vector3.Dot(d, pivot.right)) < 4.2f
                                && Mathf.Abs(Vector3.Dot(f.forward, pivot.forward)) > 0.9f
                                && p.P.Closed != want)
                            { p.P.Closed = want; Placement.UpdateRecord(p.P); }
                        }
                    }
                }
                else if (target.Spec.Id == DoorId || Doors.IsDoor(target.Spec.Id))
                {
                    hint = $"[{ElleFen.FortifyApi.UseKey}] {(target.Closed ? "Close" : "Open")} the door    {paint}    {tail}";
                    if (ElleFen.FortifyApi.KeyDown(ElleFen.FortifyApi.UseKey))
                    {
                        target.Closed = !target.Closed;
                        Placement.UpdateRecord(target);
                    }
                }
                else hint = paint + "    " + tail;

                if (ElleFen.FortifyApi.KeyDown(HouseCore.PaintKey))
                {
                    bool back = ElleFen.FortifyApi.KeyHeld(KeyCode.LeftShift) || ElleFen.FortifyApi.KeyHeld(KeyCode.RightShift);
                    // Shift steps back through the colours, and the double modulo wraps channel 0
                    // back to 17.
                    target.Channel = (((target.Channel + (back ? -1 : 1)) % Paints.Length) + Paints.Length) % Paints.Length;
                    Placement.UpdateRecord(target);

                    if (ElleFen.FortifyApi.KeyHeld(KeyCode.LeftControl) || ElleFen.FortifyApi.KeyHeld(KeyCode.RightControl))
                    {
                        int count = PaintConnected(target);
                        ElleFen.FortifyApi.Notify("House Builder", $"Painted {count + 1} connected wall(s) {PaintNames[target.Channel]}.");
                    }

                    // Bumping the version makes Update recollect and, since the channel is part of
                    // the signature, run Tidy, which repaints.
                    Placement.Version++;
                }
                return true;
            }

            hint = tail;
            return true;
        }

        // Walls whose rendered bounds touch, spreading out from the target, take its colour.
        private static int PaintConnected(Placement.Placed target)
        {
            // Spreads the target's channel breadth-first to every own wall whose rendered bounds
            // touch the spread so far, with each bounds box grown by 0.2 m. Walls of co-op mirrors
            // or the other mod, and walls with all renderers off, take no part. Returns how many
            // walls changed, not counting the target or walls already in its colour.
            Collect();
            var walls = new List<(Placement.Placed P, Bounds B)>();
            var mine = new HashSet<Placement.Placed>(Placement.All);
            foreach (var p in Pieces)
            {
                if (p.Kind != Part.Wall || p.P == null || p.P.Go == null || !mine.Contains(p.P)) continue;
                var b = new Bounds();
                bool any = false;
                foreach (var r in p.P.Go.GetComponentsInChildren<Renderer>())
                {
                    if (r == null || !r.enabled) continue;
                    if (!any) { b = r.bounds; any = true; }
                    else b.Encapsulate(r.bounds);
                }
                if (!any) continue;
                b.Expand(0.2f);
                walls.Add((p.P, b));
            }

            int first = walls.FindIndex(w => w.P == target);
            if (first < 0) return 0;

            var seen = new bool[walls.Count];
            var queue = new Queue<int>();
            queue.Enqueue(first);
            seen[first] = true;
            int changed = 0;

            while (queue.Count > 0)
            {
                int at = queue.Dequeue();
                for (int j = 0; j < walls.Count; j++)
                {
                    if (seen[j]) continue;
                    if (!walls[at].B.Intersects(walls[j].B)) continue;
                    seen[j] = true;
                    queue.Enqueue(j);

                    var w = walls[j].P;
                    if (w.Channel == target.Channel) continue;
                    w.Channel = target.Channel;
                    Placement.UpdateRecord(w);
                    changed++;
                }
            }
            return changed;
        }

        internal static void ShelterTick()
        {
            // Does nothing unless Shelter says a check is due. Each piece is passed to Shelter as
            // a position, a rotation and a code: 1 for floors and foundations, 2 for roofs and 0
            // for everything else.
            if (!Shelter.Due) return;
            Collect();
            var snap = new List<(Vector3, Quaternion, int)>(Pieces.Count);
            foreach (var p in Pieces)
            {
                if (p.P == null || p.P.Go == null) continue;
                snap.Add((p.Pos, p.P.Go.transform.rotation,
                    p.Kind == Part.Foundation || p.Kind == Part.Floor ? 1
                    : p.Kind == Part.Roof ? 2 : 0));
            }
            Shelter.Tick(snap, IsHousePiece);
        }

        private static bool IsHousePiece(Transform t)
        {
            // True if t or an ancestor is a piece of either mod, a co-op mirror, or a stair ramp
            // collider.
            for (var a = t; a != null; a = a.parent)
            {
                string n = a.name;
                if (n.StartsWith("HB_Placed") || n.StartsWith("HTF_Placed") || n.StartsWith("HB_Mirror") || n.StartsWith("HB_Ramp"))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// A dev console wrapper that passes straight to the shelter helper; the next lines do the
        /// same for lockdown, lighting and lamps.
        /// </summary>
        public static string DevEncl() => Shelter.Vanilla();

        public static string DevLockdown() => LockdownDev.Toggle();

        public static string DevLights() => LightProbe.Run();

        public static string DevLamp(string x, string y, string z)
            => LampDev.Put(new Vector3(float.Parse(x), float.Parse(y), float.Parse(z)), 3.5f, 4f);

        // Placed shutters' state, in build order.
        public static string DevShutters()
        {
            // One letter per shutter window in Pieces order, C when Closed and o when not,
            // followed by Lockdown's count of active panels.
            var a = new System.Text.StringBuilder();
            Collect();
            foreach (var p in Pieces)
                if (p.P.Spec.Id == "hb_wall_glass_shutters")
                    a.Append(p.P.Closed ? "C" : "o");
            return "shutters " + a + " active panels " + Lockdown.Active.Count;
        }

        // Teleports the player through the game's own movement, falling back to the transform.
        public static string DevPut(string sx, string sy, string sz)
        {
            // Uses the game's PlayerMovement teleport when its singleton exists, and otherwise
            // sets the player's transform directly.
            var mv = Il2CppScheduleOne.DevUtilities.PlayerSingleton<Il2CppScheduleOne.PlayerScripts.PlayerMovement>.Instance;
            var dest = new Vector3(float.Parse(sx), float.Parse(sy), float.Parse(sz));
            if (mv != null) mv.Teleport(dest, false);
            else if (Player.Local != null) Player.Local.transform.position = dest;
            return "put " + dest;
        }

        /// <summary>
        /// Dev wrappers for the shelter's rain, cover and probe tests, taking their coordinates as
        /// strings.
        /// </summary>
        public static string DevRain(string id) => Shelter.Rain(id);

        public static string DevCover(string sx, string sy, string sz)
            => Shelter.Cover(new Vector3(float.Parse(sx), float.Parse(sy), float.Parse(sz)));

        public static string DevShelter(string sx, string sy, string sz)
            => Shelter.Probe(new Vector3(float.Parse(sx), float.Parse(sy), float.Parse(sz)));

        /// <summary>
        /// Adds a cube with its collider removed, so only the colliders added by Box or Ramp act on
        /// the model.
        /// </summary>
        internal static void AddCube(Transform parent, string name, Vector3 c, Vector3 sz, Material m)
        {
            var g = GameObject.CreatePrimitive(PrimitiveType.Cube);
            Object.Destroy(g.GetComponent<Collider>());
            g.name = name;
            g.transform.SetParent(parent, false);
            g.transform.localPosition = c;
            g.transform.localScale = sz;
            g.GetComponent<MeshRenderer>().sharedMaterial = m;
        }
    }
}
