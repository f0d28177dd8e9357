/*
 * Runs the build-mode placement loop for the kit's items and keeps the list of items already
 * placed. Each frame, Update takes one of three paths: a registered custom placer, UpdatePlacing
 * for an equipped catalogued item, or UpdateLooking when nothing placeable is equipped.
 * UpdatePlacing casts a ray, snaps the point to the nearest lot's quarter-metre grid, checks the
 * ghost's box for room and places on click. UpdateLooking shows a use or pick-up line for a placed
 * item in reach. Items holds every placed item, and Version rises on each change to it, while
 * Load, Save and Reset move items between the world and the save data as flat float arrays.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using Il2CppFishNet;
using Il2CppScheduleOne;
using Il2CppScheduleOne.Building;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Property;
using Il2CppScheduleOne.Vehicles;
using MelonLoader;
using UnityEngine;

namespace ZenroLix
{
    // The build-mode tool for the kit's items: aim at the ground, a floor or a wall, see the
    // item's ghost outline, and click to put it down. Placed items are saved, put back on load,
    // and can be picked up again by looking at them.
    internal static class Placement
    {
        /// <summary>
        /// Ray length in metres for aiming a placement; looking at placed items uses the shorter
        /// UseReach instead.
        /// </summary>
        private const float PlaceReach = 8f;
        private const float UseReach = 3.5f;
        /// <summary>
        /// Grid step in metres for snapping floor items; UpdateLooking also reuses the same value
        /// as its near-check interval in seconds.
        /// </summary>
        private const float Tile = 0.25f;
        /// <summary>
        /// Increased whenever Items gains, loses or is reloaded and never decreased, so a reader
        /// can compare it with a value it kept earlier to spot a change.
        /// </summary>
        internal static int Version;

        /// <summary>
        /// The single preview copy of the equipped item's template, stripped of colliders and put
        /// on layer 2; _ghostId names the spec it came from, so equipping a different item forces a
        /// rebuild.
        /// </summary>
        private static GameObject _ghost;
        private static string _ghostId;
        /// <summary>
        /// Mesh bounds of the ghost in its own space, measured once in CreateGhost and used by both
        /// fit checks.
        /// </summary>
        private static Bounds _ghostLocalBounds;
        private static float _ghostLift;
        /// <summary>
        /// The spec's own fit box when it gives one; Fits prefers it over the mesh bounds, while
        /// FitsWall ignores it.
        /// </summary>
        private static Bounds? _ghostFit;

        // Why the last fit check failed, shown in the hint when dev keys are on.
        internal static string LastBlocker;
        /// <summary>
        /// Which material the ghost wears now, so ApplyGhostMaterial runs only when validity flips.
        /// </summary>
        private static bool _ghostShowingValid;
        /// <summary>
        /// Counts rotate presses for wall items; _turn below is the extra yaw in degrees for floor
        /// items, kept within 0 to 360.
        /// </summary>
        private static int _rotIndex;
        private static float _turn;

        // Holding the free-placement key rotates in these steps instead.
        private const float FineTurn = 15f;

        /// <summary>
        /// Text for the on-screen hint, cleared at the start of every Update and set by whichever
        /// path runs.
        /// </summary>
        private static string _hint;
        /// <summary>
        /// Times from Time.unscaledTime that throttle the ignored-collider refresh, the near check
        /// and the dev blocker log; the log one starts at -100 so the first message is never held
        /// back.
        /// </summary>
        private static float _ignoredRefreshAt;
        private static float _nearCheckAt;
        /// <summary>
        /// Cached result of the last near check; while it is false, UpdateLooking skips its ray
        /// entirely.
        /// </summary>
        private static bool _anyNear;
        private static float _blockedLogAt = -100f;

        /// <summary>
        /// Every placed item in load or placement order; entries whose GameObject was destroyed
        /// stay here until Remove or Reset, and Count and Save skip them.
        /// </summary>
        internal static readonly List<Placed> Items = new List<Placed>();
        /// <summary>
        /// Instance IDs of every lot's boundary box colliders, rebuilt by RefreshIgnored; Aim,
        /// GroundY and Clear look straight through them.
        /// </summary>
        private static readonly HashSet<int> Ignored = new HashSet<int>();

        /// <summary>
        /// One placed item: its live GameObject, the catalogue spec it came from, and the save
        /// record that UpdateRecord rewrites from it.
        /// </summary>
        internal sealed class Placed
        {
            public GameObject Go;
            public ItemSpec Spec;
            public PlacedRecord Rec;   // the save entry this came from, kept so it can be written back

            // Per-item state, written by a spec's own update/use hooks and saved with the item.
            public int Channel;
            public string Text;

            // Things a spec needs alongside the transform. Of these, only Extra is saved.
            public string Label;
            public Camera Feed;
            public bool OnShip;
            public Vector3[] Extra;

            // Whatever a spec parks here is left alone by this class.
            public object State;

            // Whether the item was on when it was saved. Items without a record of it
            // count as on.
            public bool Active = true;
        }

        /// <summary>
        /// The same list as Items, not a copy, so changes made through either are seen by both.
        /// </summary>
        internal static List<Placed> All => Items;
        public static string Hint => _hint;

        // How many of one item are in the world right now, destroyed ones not counted.
        internal static int Count(string id)
        {
            // Ids compare ignoring case, the same way PlaceNow matches the equipped item; for
            // example, two placed copies and one destroyed copy give 2.
            int n = 0;
            foreach (Placed p in Items)
                if (p.Go != null && string.Equals(p.Spec.Id, id, StringComparison.OrdinalIgnoreCase)) n++;
            return n;
        }

        /// <summary>
        /// Clears everything currently placed through Reset, then rebuilds from the saved JSON
        /// list; unreadable JSON is logged and leaves the world empty rather than throwing.
        /// </summary>
        public static void Load()
        {
            Reset();
            _loadFailed = false;
            List<PlacedRecord> records = null;
            try
            {
                string json = ElleFen.FortifyApi.GetData(Kit.SaveKey);
                if (!string.IsNullOrEmpty(json))
                    records = JsonSerializer.Deserialize<List<PlacedRecord>>(json);
            }
            catch (Exception ex) { Kit.Log?.Warning("Couldn't read the saved items (" + ex.Message + ")."); _loadFailed = true; }

            // No save data, an empty string or a failed read all end here with Items empty, and
            // Version has already been bumped by Reset.
            if (records == null) return;

            int restored = 0;
            foreach (var r in records)
            {
                ItemSpec spec = Catalog.Get(r?.Id);
                // Records whose id is no longer in the catalogue, whose spec has no template, or
                // that lack a position or rotation are dropped without a message; since they never
                // enter Items, the next Save does not write them.
                if (spec == null || spec.Template == null || r.Pos == null || r.Rot == null) continue;

                // Passing the record lets Create copy its saved state and keep it as p.Rec, so the
                // same record object is updated and written back on save.
                var p = Create(spec, V(r.Pos), Q(r.Rot), r);
                Items.Add(p);
                restored++;
                Kit.RaiseCreated(p);
            }
            // Bumped once for the whole batch rather than once per item.
            Version++;

            if (restored > 0)
                Kit.Log?.Msg($"Put back {restored} placed item(s).");
        }

        // Set when the saved items couldn't be read, so Save leaves them as they are until an item
        // is placed.
        private static bool _loadFailed;

        /// <summary>
        /// Writes every live item as one JSON list under Kit.SaveKey, refreshing each record from
        /// its current transform and state first; any failure is logged and nothing else happens.
        /// </summary>
        public static void Save()
        {
            if (_loadFailed && Items.Count == 0) { Kit.Log?.Warning("The saved items couldn't be read, so they are left as they are."); return; }
            try
            {
                var list = new List<PlacedRecord>();
                foreach (Placed p in Items)
                {
                    if (p.Go == null) continue; // destroyed things don't get saved
                    UpdateRecord(p);
                    list.Add(p.Rec);
                }
                ElleFen.FortifyApi.SetData(Kit.SaveKey, JsonSerializer.Serialize(list));
            }
            catch (Exception ex) { Kit.Log?.Warning("Couldn't save the placed items: " + ex.Message); }
        }

        /// <summary>
        /// Tells listeners about each removal before its GameObject is destroyed, then empties the
        /// list and drops the ghost.
        /// </summary>
        public static void Reset()
        {
            foreach (Placed p in Items)
            {
                Kit.RaiseRemoved(p);
                if (p.Go != null) UnityEngine.Object.Destroy(p.Go);
            }
            Items.Clear();
            Version++;
            DestroyGhost();
            _hint = null;
            // Zero makes the next UpdateLooking run its near check at once.
            _nearCheckAt = 0f;
        }

        /// <summary>
        /// Copies the item's current transform and state into its record, creating a record with
        /// just the id when there is none; p.Go must still exist when this is called.
        /// </summary>
        internal static void UpdateRecord(Placed p)
        {
            Transform t = p.Go.transform;
            if (p.Rec == null) p.Rec = new PlacedRecord { Id = p.Spec.Id };
            p.Rec.Pos = F(t.position);
            p.Rec.Rot = F(t.rotation);
            p.Rec.Active = p.Active;
            p.Rec.Channel = p.Channel;
            p.Rec.Text = p.Text;
            // Extra is flattened as x, y, z triples, so two points become six floats, which Create
            // splits back into two Vector3s; when Extra is null the record keeps whatever Extra it
            // already had.
            if (p.Extra != null)
            {
                float[] flat = new float[p.Extra.Length * 3];
                for (int i = 0; i < p.Extra.Length; i++)
                {
                    flat[i * 3] = p.Extra[i].x;
                    flat[i * 3 + 1] = p.Extra[i].y;
                    flat[i * 3 + 2] = p.Extra[i].z;
                }
                p.Rec.Extra = flat;
            }
        }

        /// <summary>
        /// Runs once per frame. The hint is reset first, so a path that returns early leaves no
        /// stale text; a busy UI or a missing player or camera hides the ghost and does nothing
        /// else.
        /// </summary>
        public static void Update()
        {
            _hint = null;
            Player player = Player.Local;
            Camera cam = GetCamera();
            if (player == null || cam == null || UiBusy(player)) { HideGhost(); return; }

            ItemSpec equipped = Catalog.Get(EquippedId());
            if (equipped != null)
            {
                // An item with its own way of setting down handles it itself.
                if (Kit.CustomPlace.TryGetValue(equipped.Id, out Kit.Placer custom))
                {
                    HideGhost();
                    custom.Invoke(equipped, cam, player, out _hint);
                    return;
                }
                UpdatePlacing(equipped, cam, player);
                return;
            }
            // Nothing placeable is equipped, so the ghost is hidden rather than destroyed and the
            // player can look at placed items instead.
            HideGhost();
            UpdateLooking(cam, player);
        }

        // ---------- placing ----------

        private static void UpdatePlacing(ItemSpec spec, Camera cam, Player player)
        {
            // Switching to a different item rebuilds the ghost and clears both rotation counters,
            // so a turn set for one item never carries over to the next.
            if (_ghostId != spec.Id) { DestroyGhost(); _rotIndex = 0; _turn = 0f; CreateGhost(spec); }

            // A spec with no RotateStep turns floor items by 90° per press and gives wall items no
            // rotation at all.
            bool steps = spec.RotateStep > 0f;
            bool free = ElleFen.FortifyApi.KeyHeld(KeyCode.LeftAlt);
            if (ElleFen.FortifyApi.KeyDown(Kit.RotateKey))
            {
                if (spec.Kind == PlaceKind.Wall)
                {
                    if (steps) _rotIndex++;
                }
                else
                {
                    // Example: with RotateStep 45 and _turn at 330, Repeat(375, 360) gives 15;
                    // holding Left Alt uses the 15° FineTurn instead of the step.
                    _turn = Mathf.Repeat(_turn + (free ? FineTurn : (steps ? spec.RotateStep : 90f)), 360f);
                }
            }
            // The rotate hint is blank for wall items that cannot turn.
            string rotateNote = spec.Kind == PlaceKind.Wall
                ? (steps ? $"    [{Kit.RotateKey}] Rotate" : "")
                : (free ? $"    [{Kit.RotateKey}] Turn {FineTurn:0}°" : $"    [{Kit.RotateKey}] Rotate");

            // Aim already skips the player, the ghost, triggers and lot boundaries, so the hit is
            // the first real surface within 8 m.
            if (!Aim(cam, PlaceReach, player, out RaycastHit hit))
            {
                HideGhost();
                _hint = spec.Kind == PlaceKind.Wall ? "Aim at a wall" : "Aim at the ground or a floor";
                return;
            }

            string blocked = null;
            Vector3 pos;
            Quaternion rot;

            if (spec.Kind == PlaceKind.Wall)
            {
                Vector3 normal = hit.normal;
                // A normal with a vertical part above 0.35 counts as floor or ceiling; an upright
                // wall has a y near zero.
                if (Mathf.Abs(normal.y) > 0.35f)
                {
                    HideGhost();
                    _hint = "Aim at a wall, not the floor or ceiling";
                    return;
                }

                // The normal is flattened so that a slightly tilted wall still gives an upright
                // item facing straight out.
                Vector3 flat = new Vector3(normal.x, 0f, normal.z);
                Vector3 f = flat.normalized;
                // Pushed 4 mm off the surface so the ghost does not sit exactly in the wall's
                // plane.
                pos = hit.point + f * 0.004f;
                rot = Quaternion.LookRotation(f, Vector3.up);
                // Rolls the item about its facing axis. With RotateStep 90 the press count wraps
                // every 4, so seven presses give 7 % 4 = 3, a 270° roll.
                if (steps) rot = rot * Quaternion.Euler(0f, 0f, spec.RotateStep * (_rotIndex % Mathf.Max(1, Mathf.RoundToInt(360f / spec.RotateStep))));

                if (!FitsWall(pos, rot, hit.collider, player, free)) blocked = free ? "Doesn't fit here" : "Doesn't fit here (hold Left Alt to fit it in closer)";
            }
            else
            {
                // Only fairly flat surfaces, with a normal y of at least 0.75, take floor items.
                if (hit.normal.y < 0.75f)
                {
                    HideGhost();
                    _hint = "Aim at flat ground or a floor";
                    return;
                }

                GridFrame(hit.point, out Vector3 origin, out float yaw);

                pos = hit.point;
                if (!free)
                {
                    // The hit point is moved into the lot's grid space, rounded to the nearest
                    // 0.25 m on x and z, and moved back, so items line up with the lot's own axes
                    // even when the lot is rotated. Example: a local x of 1.13 is 4.52 tiles,
                    // rounds to 5, and becomes 1.25.
                    Vector3 local = Quaternion.Inverse(Quaternion.Euler(0f, yaw, 0f)) * (pos - origin);
                    local.x = Mathf.Round(local.x / Tile) * Tile;
                    local.z = Mathf.Round(local.z / Tile) * Tile;
                    pos = origin + Quaternion.Euler(0f, yaw, 0f) * local;
                    pos.y = GroundY(pos, hit.point.y, player); // off a slope or ramp, the ground below wins
                }

                // Faces the way the player looks, in 90° steps off the grid, plus the player's own turn.
                int face = Mathf.RoundToInt(Mathf.DeltaAngle(yaw, cam.transform.eulerAngles.y) / 90f);
                // Example: a grid yaw of 30 and a camera yaw of 125 give a DeltaAngle of 95, which
                // rounds to one step, so the item faces 120 plus _turn.
                rot = Quaternion.Euler(0f, yaw + 90f * face + _turn, 0f);

                // With dev keys on, the hint names the collider that blocked the fit.
                if (!Fits(pos, rot, hit.collider, player, free)) blocked = ElleFen.FortifyApi.DevKeys ? "Doesn't fit here (" + LastBlocker + ")" : (free ? "Doesn't fit here" : "Doesn't fit here (hold Left Alt to fit it in closer)");
            }

            // The ghost is shown even when the fit is blocked, only in the red material.
            ShowGhost(pos, rot, blocked == null);

            if (blocked != null)
            {
                _hint = blocked;
                return;
            }

            string snapNote = free ? "    Free placement" : (spec.Kind == PlaceKind.Ground ? "    [Hold Left Alt] Place freely" : "");
            _hint = "[Click] Place " + spec.Name + rotateNote + snapNote;
            // A click places only after the fit check passed, and PlaceNow then checks the
            // equipped slot again.
            if (GameInput.GetButtonDown(GameInput.ButtonCode.PrimaryClick)) PlaceNow(spec, pos, rot);
        }

        // Height of the nearest flat surface under a snapped point, found by casting down from
        // above it. Steep surfaces, lot boundaries, the player and the ghost are skipped.
        private static float GroundY(Vector3 snapped, float fallback, Player player)
        {
            // Casts 3 m down from 1.2 m above the point, so it finds surfaces from 1.2 m above to
            // 1.8 m below; with no usable hit, the fallback height is returned unchanged.
            var hits = Physics.RaycastAll(new Ray(snapped + Vector3.up * 1.2f, Vector3.down), 3f, ~4, QueryTriggerInteraction.Ignore);
            float best = float.MaxValue, y = fallback;
            for (int i = 0; i < hits.Length; i++)
            {
                RaycastHit h = hits[i];
                if (h.collider == null ||
                    Ignored.Contains(h.collider.GetInstanceID()) ||
                    h.collider.transform.IsChildOf(player.transform) ||
                    (_ghost != null && h.collider.transform.IsChildOf(_ghost.transform)) ||
                    h.normal.y < 0.75f) continue;
                // RaycastAll returns hits in no set order, so the shortest distance is kept, which
                // is the highest surface.
                if (h.distance < best) { best = h.distance; y = h.point.y; }
            }
            return y;
        }

        // Puts one down without taking it from the inventory, for dev testing.
        internal static Placed DevPlace(ItemSpec spec, Vector3 pos, Quaternion rot)
        {
            // Unlike PlaceNow, it takes nothing from the inventory and plays no sound, but it
            // still builds a record and tells listeners.
            Placed p = Create(spec, pos, rot, null);
            UpdateRecord(p);
            Items.Add(p);
            Version++;
            Kit.RaiseCreated(p);
            return p;
        }

        /// <summary>
        /// Places only while the equipped slot holds this same item, compared ignoring case, and
        /// returns null otherwise; one unit is taken from that slot after the item is added to
        /// Items.
        /// </summary>
        internal static Placed PlaceNow(ItemSpec spec, Vector3 pos, Quaternion rot, Vector3[] extra = null)
        {
            var inv = PlayerSingleton<PlayerInventory>.Instance;
            HotbarSlot slot = inv?.equippedSlot;
            if (slot == null || slot.ItemInstance == null ||
                !string.Equals(slot.ItemInstance.ID, spec.Id, StringComparison.OrdinalIgnoreCase)) return null;

            // A new item has no saved record yet, so UpdateRecord builds one from its transform
            // straight away.
            Placed p = Create(spec, pos, rot, null, extra);
            UpdateRecord(p);
            Items.Add(p);
            Version++;
            _nearCheckAt = 0f; // so the next look check sees it
            slot.ChangeQuantity(-1, false);

            // Plays the game's own build sound where it was put down.
            try
            {
                // Any failure in getting or playing the sound is swallowed, so the placement
                // stands regardless.
                BuildManager bm = NetworkSingleton<BuildManager>.Instance;
                if (bm != null) bm.PlayBuildSound(BuildableItemDefinition.EBuildSoundType.Wood, pos);
            }
            catch { }

            Kit.RaiseCreated(p);
            return p;
        }

        internal static Placed PlaceFree(ItemSpec spec, Vector3 pos, Quaternion rot)
        {
            // Like DevPlace, but returns null for a missing spec or template instead of reaching
            // Instantiate.
            if (spec?.Template == null) return null;
            Placed p = Create(spec, pos, rot, null);
            UpdateRecord(p);
            Items.Add(p);
            Version++;
            Kit.RaiseCreated(p);
            return p;
        }

        /// <summary>
        /// Copies the spec's template into the scene at the given pose, names it with the placed
        /// prefix that FindPlaced looks for, and restores saved state from rec when one is given.
        /// </summary>
        private static Placed Create(ItemSpec spec, Vector3 pos, Quaternion rot, PlacedRecord rec,
                                     Vector3[] extra = null)
        {
            GameObject go = UnityEngine.Object.Instantiate(spec.Template);
            go.name = Kit.Prefix + "Placed_" + spec.Id;
            // Unparented, so the copy sits at the root of the scene and the pose below is in world
            // space.
            go.transform.SetParent(null, false);
            go.transform.SetPositionAndRotation(pos, rot);
            // Switched on explicitly, since Instantiate keeps the template's own active state.
            go.SetActive(true);

            Placed p = new Placed { Go = go, Spec = spec, Rec = rec, Extra = extra };
            if (rec != null)
            {
                p.Active = rec.Active;
                p.Channel = rec.Channel;
                p.Text = rec.Text;
                // A saved record replaces the Extra argument when it holds at least one full
                // point; leftover floats past the last triple are dropped by the integer division,
                // so 7 floats give 2 points.
                if (rec.Extra != null && rec.Extra.Length >= 3)
                {
                    p.Extra = new Vector3[rec.Extra.Length / 3];
                    for (int i = 0; i < p.Extra.Length; i++)
                        p.Extra[i] = new Vector3(rec.Extra[i * 3], rec.Extra[i * 3 + 1], rec.Extra[i * 3 + 2]);
                }
            }
            return p;
        }

        // Gives the player two of every catalogued item that fits, for dev testing.
        internal static void DevGive()
        {
            PlayerInventory inv = PlayerSingleton<PlayerInventory>.Instance;
            if (inv == null) return;
            // Each item is tried on its own and failures are swallowed, so one bad id does not
            // stop the rest; an item that does not fit is skipped.
            foreach (ItemSpec spec in Catalog.Items)
            {
                try
                {
                    ItemDefinition def = Registry.GetItem<ItemDefinition>(spec.Id);
                    ItemInstance item = def != null ? def.GetDefaultInstance(2) : null;
                    if (item != null && inv.CanItemFitInInventory(item, 1)) inv.AddItemToInventory(item);
                }
                catch { }
            }
            Kit.Log?.Msg("Dev: items given.");
        }

        private static void UpdateLooking(Camera cam, Player player)
        {
            // The near check runs at most every 0.25 s and looks for any live item whose position,
            // or whose first Extra point, is within 9 m of the camera, since 81 is 9 squared.
            if (Time.unscaledTime >= _nearCheckAt)
            {
                _nearCheckAt = Time.unscaledTime + Tile;
                _anyNear = false;
                Vector3 here = cam.transform.position;
                foreach (Placed o in Items)
                {
                    if (o.Go == null) continue;
                    Vector3 at = o.Go.transform.position - here;
                    bool held = o.Extra != null && o.Extra.Length > 0 && (o.Extra[0] - here).sqrMagnitude < 81f;
                    if (at.sqrMagnitude < 81f || held) { _anyNear = true; break; }
                }
            }
            if (!_anyNear) return;

            // Only the 3.5 m use reach counts for actually pointing at an item.
            if (!Aim(cam, UseReach, player, out RaycastHit hit)) return;
            Placed placed = FindPlaced(hit.collider);
            if (placed == null) return;

            string line = null;
            // A spec's own use action can supply the line; if it has none or the action returns
            // false, the default pick-up line is shown.
            if (!Kit.Use.TryGetValue(placed.Spec.Id, out var action) || !action.Invoke(placed, hit, out line))
                line = "[Hold Right Click] Pick up " + placed.Spec.Name;
            _hint = line;

            // Anything that cannot be taken away shows the line above and is otherwise left where it is.
            if (Kit.CanPickUp != null && !Kit.CanPickUp(placed)) return;
            // Picks the item up once PickupHold.Held reports true for its GameObject.
            if (PickupHold.Held(placed.Go)) PickUp(placed);
        }

        /// <summary>
        /// Gives one unit back first and removes the item only if it fitted; a full inventory
        /// leaves it in place with a hint.
        /// </summary>
        internal static void PickUp(Placed p)
        {
            PlayerInventory inv = PlayerSingleton<PlayerInventory>.Instance;
            ItemDefinition def = Registry.GetItem<ItemDefinition>(p.Spec.Id);
            if (inv == null || def == null) return;
            ItemInstance item = def.GetDefaultInstance(1);
            if (!inv.CanItemFitInInventory(item, 1)) { _hint = "Your inventory is full"; return; }
            inv.AddItemToInventory(item);
            Remove(p);
        }

        // Takes a placed item out of the world without giving it back to the player.
        internal static void Remove(Placed p)
        {
            // Listeners are told first, while the entry is still in Items.
            Kit.RaiseRemoved(p);
            if (p.Go != null) UnityEngine.Object.Destroy(p.Go);
            Items.Remove(p);
            Version++;
        }

        /// <summary>
        /// Walks up from the hit collider to the first ancestor named with the placed prefix, then
        /// matches that ancestor against Items by transform, so a collider on a child part still
        /// finds its placed item.
        /// </summary>
        internal static Placed FindPlaced(Collider col)
        {
            if (col == null) return null;
            string tag = Kit.Prefix + "Placed_";
            Transform t = col.transform;
            while (t != null)
            {
                if (t.name.StartsWith(tag, StringComparison.Ordinal))
                {
                    foreach (Placed o in Items)
                        if (o.Go != null && o.Go.transform == t) return o;
                    break; // hit one of ours but it isn't tracked — no match
                }
                t = t.parent;
            }
            return null;
        }

        // ---------- ghost ----------

        private static void CreateGhost(ItemSpec spec)
        {
            // With no template there is no ghost, and ShowGhost and HideGhost then do nothing.
            if (spec.Template == null) return;
            _ghost = UnityEngine.Object.Instantiate(spec.Template);
            _ghost.name = Kit.Prefix + "Ghost";
            _ghost.transform.SetParent(null, false);
            _ghostLocalBounds = LocalBounds(_ghost);
            _ghostLift = spec.FitLift;
            _ghostFit = spec.FitBounds;
            // Colliders are removed at once with DestroyImmediate so the ghost's own parts never
            // appear in the fit overlaps, and nav obstacles go too so the preview does not act as
            // an obstacle.
            foreach (Collider c in _ghost.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.DestroyImmediate(c);
            foreach (UnityEngine.AI.NavMeshObstacle o in _ghost.GetComponentsInChildren<UnityEngine.AI.NavMeshObstacle>(true)) UnityEngine.Object.DestroyImmediate(o);
            // Lights, sounds and cameras copied from the template are switched off, so the preview
            // neither lights, plays nor renders anything.
            foreach (Light li in _ghost.GetComponentsInChildren<Light>(true)) li.enabled = false;
            foreach (AudioSource a in _ghost.GetComponentsInChildren<AudioSource>(true)) a.enabled = false;
            foreach (Camera cam in _ghost.GetComponentsInChildren<Camera>(true)) cam.enabled = false;
            Placement.SetLayer(_ghost.transform, 2); // ignore raycast
            _ghostId = spec.Id;
            _ghostShowingValid = false;
            // _ghostShowingValid was just set false, so this call always applies the valid
            // material fresh; the copy then starts hidden until ShowGhost places it.
            ApplyGhostMaterial(true);
            _ghost.SetActive(false);
        }

        private static void ShowGhost(Vector3 pos, Quaternion rot, bool valid)
        {
            if (_ghost == null) return;
            _ghost.transform.SetPositionAndRotation(pos, rot);
            if (!_ghost.activeSelf) _ghost.SetActive(true);
            if (valid != _ghostShowingValid) ApplyGhostMaterial(valid); // only swap material when it changes
        }

        // The game's own blueprint material when BuildManager is up, with a tinted flat colour as a
        // fallback. Applied once when validity changes rather than every frame.
        private static void ApplyGhostMaterial(bool valid)
        {
            _ghostShowingValid = valid;
            Material shared = null;
            try
            {
                BuildManager bm = NetworkSingleton<BuildManager>.Instance;
                // Failures while reaching BuildManager are swallowed and fall through to the flat
                // colours.
                if (bm != null) shared = valid ? bm.ghostMaterial_White : bm.ghostMaterial_Red;
            }
            catch { }
            if (shared == null)
                shared = valid ? Models.Mat("ghost_ok", new Color(0.8f, 0.9f, 1f), 0f, 0.3f, null)
                               : Models.Mat("ghost_bad", new Color(1f, 0.3f, 0.3f), 0f, 0.3f, null);

            foreach (Renderer r in _ghost.GetComponentsInChildren<Renderer>(true))
            {
                // Each renderer keeps its slot count, with at least one, and every slot is set to
                // the same shared material.
                int n = Mathf.Max(1, r.sharedMaterials.Length);
                var mats = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Material>(n);
                for (int i = 0; i < n; i++) mats[i] = shared;
                r.sharedMaterials = mats;
            }
        }

        internal static void HideGhost() { if (_ghost != null && _ghost.activeSelf) _ghost.SetActive(false); }

        /// <summary>
        /// Clearing _ghostId as well makes the next UpdatePlacing build a new ghost.
        /// </summary>
        private static void DestroyGhost()
        {
            if (_ghost != null) UnityEngine.Object.Destroy(_ghost);
            _ghost = null;
            _ghostId = null;
        }

        // ---------- helpers ----------

        internal static bool Aim(Camera cam, float reach, Player player, out RaycastHit best)
        {
            best = default;
            // Collects every hit along the camera's forward ray and keeps the nearest one that is
            // not a trigger, a lot boundary, part of the player or part of the ghost; ~4 leaves
            // out layer 2, where the ghost is put.
            var hits = Physics.RaycastAll(new Ray(cam.transform.position, cam.transform.forward), reach, ~4, QueryTriggerInteraction.Ignore);
            float bestDist = float.MaxValue;
            bool found = false;
            // Refreshed here so the boundary set is current for GroundY and Clear, which run after
            // Aim in the same frame.
            RefreshIgnored();
            for (int i = 0; i < hits.Length; i++)
            {
                RaycastHit h = hits[i];
                if (h.collider == null || h.collider.isTrigger) continue;
                if (Ignored.Contains(h.collider.GetInstanceID())) continue;
                Transform t = h.collider.transform;
                if (t.IsChildOf(player.transform)) continue;
                if (_ghost != null && t.IsChildOf(_ghost.transform)) continue;
                if (h.distance < bestDist) { bestDist = h.distance; best = h; found = true; }
            }
            return found;
        }

        // Grid origin and yaw for the point: an owned lot nearby if there is one,
        // otherwise the nearest lot close by (so things set down away from home still line up a bit).
        // Lot-snapping is a polish step — if no lot is found it just falls back to world grid.
        internal static void GridFrame(Vector3 point, out Vector3 origin, out float yaw)
        {
            // Defaults to the world grid: origin at zero and no yaw.
            origin = Vector3.zero; yaw = 0f;
            try
            {
                // Owned lots are searched within 25 m of their boundary first, then any lot within
                // 6 m; an error keeps whatever was found so far.
                if (!Nearest(Property.OwnedProperties, point, 25f, ref origin, ref yaw))
                    Nearest(Property.Properties, point, 6f, ref origin, ref yaw);
            }
            catch { }
        }

        // The owned lot nearest the point, within the given distance of its boundary; null if none.
        internal static Property PropertyAt(Vector3 point, float within = 12f)
        {
            try
            {
                var list = Property.OwnedProperties;
                // Starts at the limit, so a lot is taken only when it is strictly closer than
                // within.
                Property best = null; float bestDist = within;
                for (int i = 0; list != null && i < list.Count; i++)
                {
                    Property p = list[i]; if (p == null) continue;
                    float dist = DistanceToProperty(p, point);
                    if (dist < bestDist) { bestDist = dist; best = p; }
                }
                return best;
            }
            catch { return null; }
        }

        // Takes the grid origin and yaw of the nearest lot in the list within range; false if none is.
        private static bool Nearest(Il2CppSystem.Collections.Generic.List<Property> list, Vector3 point, float within, ref Vector3 origin, ref float yaw)
        {
            if (list == null) return false;
            float bestDist = within; bool found = false;
            for (int i = 0; i < list.Count; i++)
            {
                Property p = list[i]; if (p == null) continue;
                float dist = DistanceToProperty(p, point);
                if (dist >= bestDist) continue;
                bestDist = dist;
                Transform t = p.transform;
                // The lot's first grid, when it has one, gives the origin and yaw; otherwise the
                // lot's own transform does.
                try { var grids = p.Grids; if (grids != null && grids.Count > 0 && grids[0] != null) t = grids[0].transform; }
                catch { }
                // Every closer lot overwrites the result, so the last one written is the nearest.
                origin = t.position; yaw = t.eulerAngles.y; found = true;
            }
            return found;
        }

        // Shortest distance from a point to a lot's outer boundary (the union of its propertyBoundsColliders;
        // inside any of them counts as 0). Falls back to centre distance less 15 m if a lot has no bounds.
        private static float DistanceToProperty(Property prop, Vector3 p)
        {
            float best = float.MaxValue;
            try
            {
                var bounds = prop.propertyBoundsColliders;
                // Each box is measured separately and the smallest distance kept, so a point
                // inside any box gives 0.
                if (bounds != null) for (int i = 0; i < bounds.Length; i++) if (bounds[i] != null) best = Mathf.Min(best, DistanceToBox(bounds[i], p));
            }
            catch { }
            // Example: with no boxes and a centre 20 m away, the result is 5; anywhere within 15 m
            // of the centre it is 0.
            if (best == float.MaxValue) best = Mathf.Max(0f, Vector3.Distance(prop.transform.position, p) - 15f);
            return best;
        }

        // Distance to an oriented box collider from outside (0 inside) — clamp the point into its local box.
        private static float DistanceToBox(BoxCollider box, Vector3 p)
        {
            Transform t = box.transform;
            // Working in the box's local space lets the clamp handle rotation and scale; the
            // clamped point is turned back into world space before measuring, so the distance is
            // in world metres.
            Vector3 local = t.InverseTransformPoint(p) - box.center;
            Vector3 e = box.size * 0.5f;
            Vector3 clamped = new Vector3(Mathf.Clamp(local.x, -e.x, e.x), Mathf.Clamp(local.y, -e.y, e.y), Mathf.Clamp(local.z, -e.z, e.z));
            return Vector3.Distance(p, t.TransformPoint(clamped + box.center));
        }

        // Does the ghost's outline fit at this place and angle? The box is raised off the ground
        // by the item's lift (more over uneven ground) and shrunk when placing closely.
        private static bool Fits(Vector3 pos, Quaternion rot, Collider ground, Player player, bool close = false)
        {
            // The spec's own fit bounds if it gives them (see ItemSpec.FitBounds), otherwise the model's.
            Bounds local = _ghostFit ?? _ghostLocalBounds;
            float lift = _ghostLift;

            // The ground is sampled across the footprint and the highest point decides how far
            // the box has to rise.
            if (lift > 0f)
            {
                // Nine samples on a 3 by 3 grid over the footprint, inset 0.15 m from each edge,
                // each cast from 0.8 m above the item's height.
                float floor = pos.y;
                for (int i = 0; i < 9; i++)
                {
                    // i % 3 and i / 3 each run from 0 to 2, so subtracting one gives -1, 0 and 1
                    // on each axis.
                    float dx = (i % 3 - 1) * Mathf.Max(0f, local.extents.x - 0.15f);
                    float dz = (i / 3 - 1) * Mathf.Max(0f, local.extents.z - 0.15f);
                    Vector3 p = pos + rot * new Vector3(local.center.x + dx, 0f, local.center.z + dz);
                    floor = Mathf.Max(floor, GroundY(p + Vector3.up * 0.8f, pos.y, player));
                }
                float need = floor - pos.y; // how far up the footprint has to rise
                if (need > 1.2f) return false; // too uneven underneath
                // Example: ground 0.5 m higher under one corner with a lift of 0.2 raises the box
                // by 0.8.
                lift = Mathf.Max(lift, need + 0.3f);
            }
            // Example: an item 1 m tall keeps its lift at no more than 0.7 m.
            lift = Mathf.Clamp(lift, 0f, Mathf.Max(0f, local.size.y - 0.3f)); // always leave some of it checked
            float shrink = close ? 0.6f : 1f;
            // The box's bottom rises by the lift plus a 0.06 m margin while its top stays put, so
            // the height half shrinks by half the lift; close placement takes 40% off the width
            // and depth, and every half size stays at least 0.02 m.
            Vector3 half = new Vector3(
                Mathf.Max(0.02f, local.extents.x * shrink - 0.06f),
                Mathf.Max(0.02f, local.extents.y - 0.06f - lift * 0.5f),
                Mathf.Max(0.02f, local.extents.z * shrink - 0.06f));
            Vector3 centre = pos + rot * (local.center + Vector3.up * (0.06f + lift * 0.5f));
            return Clear(centre, half, rot, ground, player);
        }

        // The same for a wall item: the box is pushed slightly off the wall and shrunk along it
        // when placing closely.
        private static bool FitsWall(Vector3 pos, Quaternion rot, Collider wall, Player player, bool close = false)
        {
            // FitBounds and the lift are not used for wall items.
            Bounds local = _ghostLocalBounds;
            float shrink = close ? 0.6f : 1f;
            // Close placement shrinks the box along the wall, on x and y, but never its depth out
            // from the wall.
            Vector3 half = new Vector3(
                Mathf.Max(0.02f, local.extents.x * shrink - 0.04f),
                Mathf.Max(0.02f, local.extents.y * shrink - 0.04f),
                Mathf.Max(0.02f, local.extents.z - 0.04f));
            // The centre is moved 3 cm along the item's forward, away from the wall it faces out
            // of.
            return Clear(pos + rot * (local.center + Vector3.forward * 0.03f), half, rot, wall, player);
        }

        // Whether nothing solid overlaps the box, apart from the surface it goes on, lot
        // boundaries, terrain, players and NPCs.
        private static bool Clear(Vector3 center, Vector3 half, Quaternion rot, Collider surface, Player player)
        {
            // Every non-trigger collider touching the box is checked, and the first one not
            // excused fails the fit.
            var hits = Physics.OverlapBox(center, half, rot, ~4, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < hits.Length; i++)
            {
                Collider h = hits[i];
                if (h == null || h == surface || h.isTrigger) continue;
                if (Ignored.Contains(h.GetInstanceID())) continue;
                if (h.transform.IsChildOf(player.transform)) continue;
                // Terrain never blocks; floor items rise above uneven ground through the lift in
                // Fits instead.
                if (h.GetIl2CppType().Name == "TerrainCollider") continue;
                // Anything under a Player or an NPC is passed over, so people standing in the way
                // never block; a lookup error falls through and counts as blocking.
                try { if (h.GetComponentInParent<Player>() != null || h.GetComponentInParent<NPC>() != null) continue; }
                catch { }
                LastBlocker = h.name;
                // Logged at most every two seconds when dev keys are on.
                if (ElleFen.FortifyApi.DevKeys && Time.unscaledTime - _blockedLogAt > 2f)
                {
                    _blockedLogAt = Time.unscaledTime;
                    Kit.Log?.Msg("Dev: no room, " + h.name + " is in the way.");
                }
                return false;
            }
            return true;
        }

        // Whether a collider is one of the lots' outer boundary boxes, which placement looks
        // through. Refreshed on a slow timer rather than per frame.
        internal static bool IsPropertyBounds(Collider c)
        {
            // Reads the same set that Aim refreshes, so it is only as current as the last refresh.
            return c != null && Ignored.Contains(c.GetInstanceID());
        }

        private static void RefreshIgnored()
        {
            // At most every 5 s the set is rebuilt from every lot, owned or not; if reading the
            // lots fails part way, the IDs gathered so far are kept.
            if (Time.unscaledTime < _ignoredRefreshAt) return;
            _ignoredRefreshAt = Time.unscaledTime + 5f;
            Ignored.Clear();
            try
            {
                var props = Property.Properties;
                for (int p = 0; props != null && p < props.Count; p++)
                {
                    var arr = props[p]?.propertyBoundsColliders;
                    for (int i = 0; arr != null && i < arr.Length; i++)
                        if (arr[i] != null) Ignored.Add(arr[i].GetInstanceID());
                }
            }
            catch { }
        }

        internal static bool UiBusy(Player player)
        {
            try
            {
                // Any error in these checks reads as not busy.
                if (Kit.Busy != null && Kit.Busy()) return true;
                if (GameInput.IsTyping) return true;
                if (player.IsInVehicle || player.IsSleeping || player.IsArrested) return true;
                var cam = PlayerSingleton<PlayerCamera>.Instance;
                if (cam != null && cam.ActiveUIElementCount > 0) return true; // phone, esc menu, etc. are open
            }
            catch { }
            return false;
        }

        // The player's own camera, or the scene's main camera if that isn't up.
        internal static Camera GetCamera()
        {
            try
            {
                var local = PlayerSingleton<PlayerCamera>.Instance;
                if (local != null && local.Camera != null) return local.Camera;
            }
            catch { }
            return Camera.main;
        }

        internal static string EquippedId()
        {
            try { return PlayerSingleton<PlayerInventory>.Instance?.equippedSlot?.ItemInstance?.ID; }
            catch { return null; }
        }

        private static Bounds LocalBounds(GameObject go)
        {
            // Each mesh's eight bounding-box corners are carried into the root object's space, so
            // the result is in the ghost's own frame, apart from its world pose. The first corner
            // seeds the box, and a template without meshes gives an empty box at the origin.
            Matrix4x4 worldToLocal = go.transform.worldToLocalMatrix;
            bool first = false; Bounds b = new Bounds(Vector3.zero, Vector3.zero);
            foreach (MeshRenderer r in go.GetComponentsInChildren<MeshRenderer>(true))
            {
                MeshFilter mf = r.GetComponent<MeshFilter>();
                if (mf == null || mf.sharedMesh == null) continue;
                Bounds lb = mf.sharedMesh.bounds;
                Matrix4x4 m = worldToLocal * r.transform.localToWorldMatrix;
                for (int i = 0; i < 8; i++)
                {
                    // Bits 0, 1 and 2 of i choose minus or plus on x, y and z, so i from 0 to 7
                    // visits every corner once.
                    Vector3 corner = lb.center + Vector3.Scale(lb.extents, new Vector3((i & 1) != 0 ? 1 : -1, (i & 2) != 0 ? 1 : -1, (i & 4) != 0 ? 1 : -1));
                    Vector3 p = m.MultiplyPoint3x4(corner);
                    if (!first) { b = new Bounds(p, Vector3.zero); first = true; } else b.Encapsulate(p);
                }
            }
            return b;
        }

        internal static void SetLayer(Transform t, int layer)
        {
            // Sets the layer on the object and, recursively, on every descendant.
            t.gameObject.layer = layer;
            for (int i = 0; i < t.childCount; i++) SetLayer(t.GetChild(i), layer);
        }

        /// <summary>
        /// Positions are saved as three floats and rotations as four, in x, y, z, w order; V and Q
        /// read them back, giving zero or identity for short or missing arrays.
        /// </summary>
        private static float[] F(Vector3 v) => new[] { v.x, v.y, v.z };
        private static float[] F(Quaternion q) => new[] { q.x, q.y, q.z, q.w };
        private static Vector3 V(float[] a) => a == null || a.Length < 3 ? Vector3.zero : new Vector3(a[0], a[1], a[2]);
        private static Quaternion Q(float[] a) => a == null || a.Length < 4 ? Quaternion.identity : new Quaternion(a[0], a[1], a[2], a[3]);

        // ----- co-op: a guest's use of a host's item, routed by the item's uid -------------------
        /// <summary>The host's handlers for guests' requests, by op: (session, uid, args).</summary>
        internal static readonly Dictionary<string, Action<string, string, string[]>> NetOps = new Dictionary<string, Action<string, string, string[]>>();
        /// <summary>Gives this player items (id, quality, count) and says how many went in.</summary>
        internal static Func<string, int, int, int> NetGive;
        internal const string LocalSession = "local";

        /// <summary>The same id on every machine: the item's id and where it stands, to the centimetre.</summary>
        internal static string UidOf(Placed p)
        {
            if (p?.Go == null || p.Spec == null) return null;
            var v = p.Go.transform.position;
            return p.Spec.Id + "@" + Mathf.RoundToInt(v.x * 100f) + "," + Mathf.RoundToInt(v.y * 100f) + "," + Mathf.RoundToInt(v.z * 100f);
        }

        internal static Placed FindByUid(string uid) => uid == null ? null : Items.Find(p => UidOf(p) == uid);

        /// <summary>Asks the host to run an op on an item. On the host it runs here; no other machine is connected.</summary>
        internal static void NetSend(string op, string uid, params string[] args)
        {
            if (InstanceFinder.IsServer && NetOps.TryGetValue(op, out var run)) run(LocalSession, uid, args);
        }

        /// <summary>Gives the player of a session items; this machine's own player through NetGive.</summary>
        internal static void NetGrant(string session, string id, int q, int n)
        {
            if (session == LocalSession) NetGive?.Invoke(id, q, n);
        }
    }
}
