/*
 * Runs the in-hand building of house pieces. Each frame Update checks the camera and the held
 * item. If a catalogued piece is in hand, it aims a ghost copy and places real clones on a click,
 * a sweep or a Shift-drag area. With nothing in hand, it finds a placed piece under the view to
 * use or pick up, singly or by area. Every piece lives in Items as a Placed entry, and Version is
 * bumped on each change so the tree clearings and the ramp collider switching redo their work only
 * then. Changes are grouped into Steps on a bounded undo list, and Load and Save move the pieces
 * to and from one JSON list of records.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using ElleFen;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.PlayerScripts;
using UnityEngine;
using UnityEngine.AI;

namespace HouseBuilder;

/// <summary>
/// Holding a house piece: a ghost where you are looking, in the colour of whether it snaps,
/// and a click to put it down. Everything put down is kept and put back on the next load.
/// </summary>
internal static class Placement
{
    /// <summary>
    /// The one key the whole list of piece records is stored under; Load reads it and Save
    /// overwrites it.
    /// </summary>
    private const string SaveKey = "Houses";
    /// <summary>
    /// How far, in metres, a placed piece may be from the camera to be looked at, used or picked up
    /// with nothing in the hand; placing aims out to 9 m instead.
    /// </summary>
    private const float UseReach = 3.5f;

    /// <summary>
    /// One built piece: its live clone, its catalogue entry and the record that is saved for it.
    /// </summary>
    internal sealed class Placed
    {
        /// <summary>
        /// The live clone; it is null-checked throughout because the object can be destroyed while
        /// the entry stays in Items.
        /// </summary>
        public GameObject Go;
        public ItemSpec Spec;
        /// <summary>
        /// The saved form of the piece; UpdateRecord fills it from the transform, and Save writes
        /// it as last filled when Go is gone.
        /// </summary>
        public PieceRecord Rec;
        public bool Closed;
        public int Channel;
        public bool Mirror;     // a copy of another player's piece: can't be picked up here
        public bool Foreign;    // not built by us: left alone
    }

    /// <summary>Every piece that has been put down.</summary>
    internal static List<Placed> All => Items;
    private static readonly List<Placed> Items = new();
    /// <summary>
    /// Bumped on every change to Items (load, place, pick up, sell back, undo, reset); SyncTrees
    /// and RampTick compare it with their own copy to skip work when nothing changed.
    /// </summary>
    internal static int Version;
    /// <summary>
    /// Starts at -1 so that the first SyncTrees always runs.
    /// </summary>
    private static int _treeVer = -1;
    /// <summary>
    /// The tree-clearing keys registered at the last sync, kept so clearings of foundations that
    /// have gone can be removed.
    /// </summary>
    private static readonly HashSet<string> TreeKeys = new();

    public static string Hint => _hint;
    private static GameObject _ghost;
    private static string _ghostId;
    /// <summary>
    /// Which material the ghost wears now, so ApplyGhostMaterial runs only when validity flips.
    /// </summary>
    private static bool _ghostShowingValid;
    /// <summary>
    /// Counts presses of the rotate key; Building.Aim turns it into a rotation, and it goes back to
    /// 0 when a different piece is taken in hand.
    /// </summary>
    private static int _rotIndex;
    /// <summary>
    /// Rebuilt every frame: Update clears it first, then the placing or looking code sets it.
    /// </summary>
    private static string _hint;

    /// <summary>The direction you are looking, each frame, so a new piece starts out facing where you look.</summary>
    private static float _viewYaw;

    /// <summary>
    /// Instance ids of every property's bounds colliders, refilled by RefreshIgnored; aiming looks
    /// through them.
    /// </summary>
    private static readonly HashSet<int> Ignored = new();
    private static float _ignoredRefreshAt;
    private static float _nearCheckAt;
    /// <summary>
    /// Whether any placed piece was within 9 m at the last check; cached for a quarter second so
    /// the look raycasts can be skipped when nothing is near.
    /// </summary>
    private static bool _anyNear;

    // While the game's own grid build tool is out, the box colliders of the ramps are switched off;
    // they come back on when it is put away.
    private static readonly List<Collider> _ramps = new();
    /// <summary>
    /// Pooled flat cubes marking the cells of an area being laid out or picked up; ShowMarks reuses
    /// and hides them instead of making new ones each frame.
    /// </summary>
    private static readonly List<GameObject> _areaMarks = new();
    private static bool _rampsOff;
    private static float _rampCheck;
    /// <summary>
    /// Version at the last ramp rescan; int.MinValue so it can't match on the first pass.
    /// </summary>
    private static int _rampVer = int.MinValue;

    // Holding the click and sweeping builds a row; Shift and a drag lays out an area.
    private static bool _painting;
    private static bool _area;
    private static Vector3 _areaFrom, _areaTo;
    private static Quaternion _areaRot;
    private static Material _areaOk, _areaBad;
    /// <summary>
    /// Cells per side of an area at most, so one drag covers at most 12 x 12 = 144 cells.
    /// </summary>
    private const int AreaMax = 12;

    private static Vector3 _paintFrom;
    /// <summary>
    /// Earliest unscaled time at which the next piece of a sweep may go down.
    /// </summary>
    private static float _paintNext;

    /// <summary>
    /// Runs at most every 0.2 s of unscaled time. It turns the ramps' box colliders off while the
    /// game's build handler carries a grid build update, and back on otherwise. Every collider
    /// switched off before is enabled first. Then, if still wanted, all enabled ones named HB_Ramp
    /// or HTF_Ramp are found afresh and switched off, which also catches ramps placed since the
    /// last pass.
    /// </summary>
    private static void RampTick()
    {
        if (Time.unscaledTime < _rampCheck) return;
        _rampCheck = Time.unscaledTime + 0.2f;

        bool want = false;
        try
        {
            var bm = NetworkSingleton<Il2CppScheduleOne.Building.BuildManager>.Instance;
            GameObject h = bm != null ? bm.currentBuildHandler : null;
            want = h != null && h.GetComponent<Il2CppScheduleOne.Building.BuildUpdate_Grid>() != null;
        }
        catch { /* nothing there */ }

        // Nothing to do when the state already matches, except while the ramps are off and pieces
        // have changed since the last scan, as new ramps may need switching off too.
        if (want == _rampsOff && (!want || Version == _rampVer)) return;
        _rampVer = Version;

        foreach (Collider col in _ramps) if (col != null) col.enabled = true;
        _ramps.Clear();

        if (want)
        {
            foreach (BoxCollider bc in UnityEngine.Object.FindObjectsOfType<BoxCollider>())
            {
                if (bc == null || !bc.enabled) continue;
                string n = bc.gameObject.name;
                if (n != "HB_Ramp" && n != "HTF_Ramp") continue;
                bc.enabled = false;
                _ramps.Add(bc);
            }
        }
        _rampsOff = want;
    }

    /// <summary>Keeps the trees cleared around each foundation, and lets them back where a foundation has gone.</summary>
    private static void SyncTrees()
    {
        // Only runs after Items has changed. Each foundation's position is rounded to half a metre
        // for its key: x 3.26 and z -1.7 give 6.52 and -3.4, rounded to 7 and -3, so the key
        // hb_7_-3. Foundations whose positions round to the same key share one clearing.
        if (_treeVer == Version) return;
        _treeVer = Version;
        var want = new HashSet<string>();
        foreach (Placed p in Items)
        {
            if (p.Go == null) continue;
            if (p.Spec?.Id != "hb_foundation") continue;
            Vector3 at = p.Go.transform.position;
            string k = $"hb_{Mathf.RoundToInt(at.x * 2f)}_{Mathf.RoundToInt(at.z * 2f)}";
            if (!want.Add(k)) continue;
            // Clears trees within 2.2 of the foundation's position.
            FortifyApi.AddTreeClearing(k, at, 2.2f);
        }
        // Clearings from the last sync that are no longer wanted are removed before the key set is
        // replaced with the new one.
        foreach (string k in TreeKeys) if (!want.Contains(k)) FortifyApi.RemoveTreeClearing(k);
        TreeKeys.Clear();
        TreeKeys.UnionWith(want);
    }

    /// <summary>
    /// Reset clears every placed piece, the undo list and Kept before reading. A record without a
    /// position or a rotation is dropped. One whose item is unknown or has no template goes to Kept
    /// so Save writes it back. A read or parse error sets _loadFailed and builds nothing.
    /// </summary>
    public static void Load()
    {
        Reset();
        _loadFailed = false;
        List<PieceRecord> recs = null;
        try
        {
            string raw = FortifyApi.GetData(SaveKey);
            if (!string.IsNullOrEmpty(raw)) recs = JsonSerializer.Deserialize<List<PieceRecord>>(raw);
        }
        catch (Exception e) { HouseCore.Log.Warning("Couldn't read the saved houses (" + e.Message + ")."); _loadFailed = true; return; }
        if (recs == null) return;
        int n = 0;
        foreach (PieceRecord r in recs)
        {
            ItemSpec spec = Catalog.Get(r?.Id);
            if (r == null || r.Pos == null || r.Rot == null) continue;
            if (spec == null || spec.Template == null) { Kept.Add(r); continue; }
            // Rebuilt pieces keep their loaded record object, which UpdateRecord later refreshes
            // in place.
            var p = Create(spec, V(r.Pos), Q(r.Rot)); p.Rec = r; p.Closed = r.Closed; p.Channel = r.Channel; Items.Add(p); n++;
        }
        // Bumped even when nothing was rebuilt, so trees and ramps resync against the emptied
        // list.
        Version++;
        if (n > 0) HouseCore.Log.Msg($"Rebuilt {n} house piece(s).");
        if (Kept.Count > 0) HouseCore.Log.Warning($"{Kept.Count} saved house piece(s) couldn't be rebuilt this time; they stay in the save.");
    }

    // Anything that doesn't come back this time is written back untouched, so a save isn't thinned
    // out by one session.
    private static readonly List<PieceRecord> Kept = new();
    // Set when the stored houses couldn't be read, so Save leaves them as they are until a piece is
    // built.
    private static bool _loadFailed;

    /// <summary>
    /// Builds the record list from Items, then appends Kept. A piece whose object is gone keeps its
    /// last record; the others are refreshed from their transform first. Any error is logged and
    /// nothing is written.
    /// </summary>
    public static void Save()
    {
        // After a failed read with nothing built this session, writing would replace the unread
        // data with an empty list, so the save is skipped.
        if (_loadFailed && Items.Count == 0) { HouseCore.Log.Warning("The saved houses couldn't be read, so they are left as they are."); return; }
        try
        {
            var recs = new List<PieceRecord>();
            foreach (Placed p in Items)
            {
                if (p.Go == null) { if (p.Rec != null) recs.Add(p.Rec); continue; }
                UpdateRecord(p);
                recs.Add(p.Rec);
            }
            recs.AddRange(Kept);
            FortifyApi.SetData(SaveKey, JsonSerializer.Serialize(recs));
        }
        catch (Exception e) { HouseCore.Log.Warning("Couldn't save the houses: " + e.Message); }
    }

    /// <summary>
    /// Besides destroying the clones it drops Kept, the undo list and any open step, resets
    /// CoopMirror and the ghost, and bumps Version so trees and ramps resync. Setting _nearCheckAt
    /// to 0 forces a fresh near check on the next frame.
    /// </summary>
    public static void Reset()
    {
        Kept.Clear();
        foreach (Placed p in Items) if (p.Go != null) UnityEngine.Object.Destroy(p.Go);
        Items.Clear();
        _undo.Clear();
        _step = null;
        CoopMirror.Reset();
        Version++;
        DestroyGhost();
        _hint = null;
        _nearCheckAt = 0;
    }

    /// <summary>
    /// Creates the record on first use with the spec id, then copies position, rotation (as x, y,
    /// z, w), Closed and Channel. p.Go must not be null.
    /// </summary>
    internal static void UpdateRecord(Placed p)
    {
        var t = p.Go.transform;
        if (p.Rec == null) p.Rec = new PieceRecord { Id = p.Spec.Id };
        p.Rec.Pos = F(t.position); p.Rec.Rot = F(t.rotation); p.Rec.Closed = p.Closed; p.Rec.Channel = p.Channel;
    }

    /// <summary>
    /// Ramps, the cleared hint, trees and Building.Update run every frame even while the player is
    /// busy. After that, nothing is aimed while typing, in a vehicle, asleep, arrested or with a UI
    /// element open, and the ghost is hidden.
    /// </summary>
    public static void Update()
    {
        try { RampTick(); } catch { /* nothing yet */ }
        _hint = null;
        SyncTrees();
        Building.Update();

        Player player = Player.Local;
        Camera cam = GetCamera();
        if (player == null || cam == null || UiBusy(player)) { HideGhost(); return; }
        // Undo is only read while the player is free.
        try { UndoTick(); } catch (Exception e) { HouseCore.Log.Warning("Undo: " + e.Message); }
        // Cached for GridFrame, which has no camera of its own.
        _viewYaw = cam.transform.eulerAngles.y;

        // A held item counts as a piece only when Catalog knows its id; anything else switches to
        // looking.
        ItemSpec held = Catalog.Get(EquippedId());
        if (held != null) UpdatePlacing(held, cam, player);
        else { HideGhost(); UpdateLooking(cam, player); }
    }

    /// <summary>
    /// A fresh ghost is made whenever the held id differs from the ghost's, which also resets the
    /// rotation count.
    /// </summary>
    private static void UpdatePlacing(ItemSpec spec, Camera cam, Player player)
    {
        if (_ghostId != spec.Id)
        {
            DestroyGhost();
            _rotIndex = 0;
            CreateGhost(spec);
        }

        bool canRotate = spec.RotateStep > 0f;
        // Pieces with a RotateStep of zero or less ignore the rotate key.
        if (canRotate && FortifyApi.KeyDown(HouseCore.RotateKey)) _rotIndex++;

        string rotHint = canRotate ? $"    [{HouseCore.RotateKey}] Rotate" : "";

        RaycastHit best;
        // The nearest usable hit within 9 m, fed to Building.Aim below.
        bool hit = Aim(cam, 9f, player, out best);

        // While an area drag is open, every frame goes to UpdateArea instead.
        if (_area) { UpdateArea(spec, cam, player, hit, best); return; }

        Vector3 pos; Quaternion rot; string problem;
        // When Building.Aim returns false the ghost hides and its reason is shown; when it returns
        // true with a problem, the ghost shows red and clicks place nothing.
        if (!Building.Aim(spec, cam, player, hit, best, _rotIndex, out pos, out rot, out problem))
        {
            HideGhost(); _hint = problem;
            return;
        }

        // Ownership is checked at the aimed spot; off owned property the ghost shows red and any
        // sweep under way stops.
        if (!Owned.At(pos))
        {
            ShowGhost(pos, rot, false);
            _hint = "You can only build on a property you own";
            _painting = false;
            return;
        }
        ShowGhost(pos, rot, problem == null);

        // Shift with a click on an area kind opens a drag from this spot and rotation, even when
        // the spot itself has a problem.
        if (Building.AreaKind(spec.Id) && Keys.Held(KeyCode.LeftShift) && GameInput.GetButtonDown(GameInput.ButtonCode.PrimaryClick))
        {
            _area = true; _areaFrom = pos; _areaRot = rot; _areaTo = pos; _painting = false;
            return;
        }

        if (problem != null)
        {
            _hint = problem + (Building.Is(spec.Id) ? "    (hold Left Alt to build here anyway)" : "") + (Building.AreaKind(spec.Id) ? "    [Shift + drag] Lay out an area" : "");
        }
        else
        {
            _hint = "[Click] Build " + spec.Name + rotHint
                + (!Building.Is(spec.Id) ? "" : (Building.FreeBuild ? "    Free build (let go of Left Alt to follow the rules)" : "    [Hold Left Alt] Skip the support rules"));
            if (Building.AreaKind(spec.Id)) _hint += "    [Shift + drag] Lay out an area";
            if (GameInput.GetButtonDown(GameInput.ButtonCode.PrimaryClick) && Building.AreaKind(spec.Id) && Keys.Held(KeyCode.LeftShift))
            {
                _area = true; _areaFrom = pos; _areaRot = rot; _areaTo = pos; _painting = false;
                return;
            }
            if (GameInput.GetButtonDown(GameInput.ButtonCode.PrimaryClick))
            {
                EndStep();                                    // a click starts a click's worth
                // For Building kinds the click and the sweep that follows form one step; other
                // pieces reach NoteBuilt with no open step and become a step each.
                if (Building.Is(spec.Id)) BeginStep();        // sweeping a row counts as one
                PlaceNow(spec, pos, rot);
                _paintFrom = pos;
                _painting = Building.Is(spec.Id);
            }
            else if (_painting && ClickHeld())
            {
                // A sweep adds a piece once the aimed spot is more than about 0.89 m (the root of
                // 0.8) from the last one and 0.06 s have passed: moving 1 m along a row gives 1.0
                // > 0.8, so one piece goes down.
                if ((pos - _paintFrom).sqrMagnitude > 0.8f && Time.unscaledTime >= _paintNext)
                {
                    PlaceNow(spec, pos, rot);
                    _paintFrom = pos;
                    _paintNext = Time.unscaledTime + 0.06f;
                }
            }
            else
            {
                // Button up: the sweep ends, and its step is closed once the click is surely
                // released.
                _painting = false;
                if (_step != null && !ClickHeld()) EndStep();
            }
            if (CanUndo) _hint += "    [Ctrl+Z] Undo";
            if (Building.Is(spec.Id)) _hint += "    (hold the click and sweep to build a row)";
        }
    }

    /// <summary>Shift held on a wall, a floor or a foundation: a square of them that follows the ground.</summary>
    private static void UpdateArea(ItemSpec spec, Camera cam, Player player, bool hasHit, RaycastHit best)
    {
        // The single ghost is hidden; the marks show every cell instead.
        HideGhost();

        // follow the aim on a plane the ground corner is held on, so the whole rectangle stays level
        Vector3 to = _areaTo;
        // The aim meets the level plane through the start corner. Eye 1.6 m above that plane with
        // ray y -0.2 gives t = 8, a point 8 m out. A ray that is nearly flat, points away or meets
        // the plane beyond 30 m uses the raycast hit, or keeps the last point when there is none.
        Ray ray = new Ray(cam.transform.position, cam.transform.forward);
        if (Mathf.Abs(ray.direction.y) > 0.02f)
        {
            float t = (_areaFrom.y - ray.origin.y) / ray.direction.y;
            if (t > 0f && t < 30f) to = ray.origin + ray.direction * t;
            else if (hasHit) to = best.point;
        }
        else if (hasHit) to = best.point;
        _areaTo = to;

        // Measured in the area's own rotated frame and rounded to 2 m cells: diff.x 5.1 gives
        // 2.55, rounded to 3, so four columns. Each side is clamped to ±11.
        Vector3 diff = Quaternion.Inverse(_areaRot) * (to - _areaFrom);
        int nx = Mathf.Clamp(Mathf.RoundToInt(diff.x / 2f), -(AreaMax - 1), AreaMax - 1);
        int nz = Mathf.Clamp(Mathf.RoundToInt(diff.z / 2f), -(AreaMax - 1), AreaMax - 1);

        var cells = new List<(Vector3 pos, bool ok)>();
        // A negative drag walks the minus way from the start; the start cell is always included.
        int sx = nx >= 0 ? 1 : -1, sz = nz >= 0 ? 1 : -1;
        for (int i = 0; i <= Mathf.Abs(nx); i++)
            for (int j = 0; j <= Mathf.Abs(nz); j++)
            {
                Vector3 p = _areaFrom + _areaRot * new Vector3(i * sx * 2f, 0f, j * sz * 2f);
                bool ok = Owned.At(p) && Building.AreaCellOk(spec.Id, p, _areaRot, player, out _);
                cells.Add((p, ok));
            }
        ShowMarks(cells);

        int fit = 0; foreach (var c in cells) if (c.ok) fit++;
        // How many the hand holds; stays 0 when the slot can't be read.
        int have = 0;
        try
        {
            var slot = PlayerSingleton<PlayerInventory>.Instance?.equippedSlot;
            if (slot?.ItemInstance != null) have = slot.Quantity;
        }
        catch { /* nothing */ }

        _hint = $"Let go to build {System.Math.Min(fit, have)} {spec.Name}(s): {Mathf.Abs(nx) + 1} x {Mathf.Abs(nz) + 1}"
            + (fit > have ? $" (you have {have})" : "") + "    [Right click] Cancel";

        bool cancel = false;
        try { var m = UnityEngine.InputSystem.Mouse.current; if (m != null) cancel = m.rightButton.wasPressedThisFrame; } catch { }
        if (cancel) { _area = false; ShowMarks(null); return; }
        // Building happens on the frame the click is let go.
        if (ClickHeld()) return;

        _area = false; ShowMarks(null);
        int made = 0;
        // The whole area is one undo step.
        BeginStep();
        foreach (var c in cells)
        {
            if (!c.ok) continue;
            int before = Items.Count;
            PlaceNow(spec, c.pos, _areaRot);
            // PlaceNow adds nothing once the hand is empty or holds something else, so the loop
            // stops there.
            if (Items.Count == before) break;
            made++;
        }
        EndStep();
        if (made > 0) FortifyApi.Notify("House Builder", $"Built {made} {spec.Name}(s). Ctrl+Z takes them back.");
    }

    /// <summary>
    /// A null or empty list hides every mark; the pool only grows.
    /// </summary>
    private static void ShowMarks(List<(Vector3 pos, bool ok)> cells)
    {
        int want = cells?.Count ?? 0;
        // Marks left over from a scene that has closed are gone; new ones take their place.
        _areaMarks.RemoveAll(m => m == null);
        // The two glow materials are made once, on first need.
        if (want > 0 && _areaOk == null) { _areaOk = FortifyApi.Glow("hb_area_ok", new Color(0.3f, 0.85f, 0.4f)); _areaBad = FortifyApi.Glow("hb_area_bad", new Color(0.9f, 0.25f, 0.2f)); }
        while (_areaMarks.Count < want)
        {
            var m = GameObject.CreatePrimitive(PrimitiveType.Cube);
            // The collider is removed so aiming rays pass through the marks.
            var col = m.GetComponent<Collider>(); if (col != null) UnityEngine.Object.Destroy(col);
            m.name = "HB_AreaMark";
            _areaMarks.Add(m);
        }
        for (int i = 0; i < _areaMarks.Count; i++)
        {
            var m = _areaMarks[i];
            if (m == null) continue;
            bool show = i < want;
            if (m.activeSelf != show) m.SetActive(show);
            if (!show) continue;
            // Lifted 6 cm and 1.8 m across on a 2 m grid, so neighbouring marks keep a gap; green
            // for buildable cells, red for the rest.
            m.transform.position = cells[i].pos + Vector3.up * 0.06f;
            m.transform.rotation = _areaRot;
            m.transform.localScale = new Vector3(1.8f, 0.04f, 1.8f);
            var r = m.GetComponent<Renderer>();
            if (r != null) r.sharedMaterial = cells[i].ok ? _areaOk : _areaBad;
        }
    }

    /// <summary>
    /// The input system mouse is read first; without one, or if it throws, the game's primary click
    /// binding decides; false if both fail.
    /// </summary>
    private static bool ClickHeld()
    {
        try { var m = UnityEngine.InputSystem.Mouse.current; if (m != null) return m.leftButton.isPressed; } catch { }
        try { return GameInput.GetButton(GameInput.ButtonCode.PrimaryClick); } catch { return false; }
    }

    /// <summary>
    /// Builds only when the equipped item still has the spec's id, compared without case. It
    /// clones, records and adds the piece, bumps Version, takes one item from the slot, notes it
    /// for undo and plays the wood build sound; a failing sound call changes nothing else.
    /// </summary>
    private static void PlaceNow(ItemSpec spec, Vector3 pos, Quaternion rot)
    {
        var inv = PlayerSingleton<PlayerInventory>.Instance;
        var slot = inv != null ? inv.equippedSlot : null;
        if (slot == null || slot.ItemInstance == null ||
            !string.Equals(slot.ItemInstance.ID, spec.Id, StringComparison.OrdinalIgnoreCase))
            return;                                // the thing in the hand isn't what we last looked at

        var p = Create(spec, pos, rot);
        UpdateRecord(p);
        Items.Add(p);
        Version++;
        slot.ChangeQuantity(-1, false);
        NoteBuilt(p);
        try { var bm = NetworkSingleton<Il2CppScheduleOne.Building.BuildManager>.Instance; if (bm != null) bm.PlayBuildSound(Il2CppScheduleOne.ItemFramework.BuildableItemDefinition.EBuildSoundType.Wood, pos); } catch { }
    }

    /// <summary>
    /// The HB_Placed_ name prefix is what FindPlaced looks for on a collider's parents; callers add
    /// the entry to Items themselves.
    /// </summary>
    private static Placed Create(ItemSpec spec, Vector3 pos, Quaternion rot)
    {
        GameObject go = UnityEngine.Object.Instantiate(spec.Template);
        go.name = "HB_Placed_" + spec.Id;
        go.transform.SetPositionAndRotation(pos, rot);
        go.SetActive(true);
        return new Placed { Go = go, Spec = spec };
    }

    /// <summary>Looks at the ground just past a point with each kind of wall and reports what aiming there gives.</summary>
    internal static string DevAimTest(string sx, string sz)
    {
        // Test helper: the point's height comes from a 40 m ray cast down from 10 m up.
        var sb = new System.Text.StringBuilder();
        Player player = Player.Local;
        if (player == null) return "no player";
        Vector3 at = new Vector3(float.Parse(sx), 0f, float.Parse(sz));
        if (!Physics.Raycast(new Vector3(at.x, 10f, at.z), Vector3.down, out RaycastHit ground, 40f)) return "no ground";
        at.y = ground.point.y;
        // A disabled camera serves only as an aim origin and never renders.
        var g = new GameObject("HB_DevCam");
        Camera cam = g.AddComponent<Camera>(); cam.enabled = false;
        try
        {
            // The eye stands 1.6 m up and 2.2 m back from a target 1 m short of the point, looking
            // just above it.
            Vector3 target = at + new Vector3(0f, 0f, -1f);
            g.transform.position = target + new Vector3(0f, 1.6f, -2.2f);
            g.transform.LookAt(target + Vector3.up * 0.05f);
            foreach (string id in new[] { "hb_wall", "hb_wall_window", "hb_wall_glass", "hb_wall_garage", "hb_wall_door" })
            {
                ItemSpec spec = Catalog.Get(id);
                if (spec == null) { sb.Append(id + ": no spec | "); continue; }
                bool hit = Aim(cam, 9f, player, out RaycastHit h);
                bool ok = Building.Aim(spec, cam, player, hit, h, 0, out Vector3 pos, out _, out string why);
                // A ghost is built and destroyed here only to report whether the template yields
                // one.
                DestroyGhost();
                CreateGhost(spec);
                bool ghost = _ghost != null;
                DestroyGhost();
                sb.Append($"{id}: hit {hit} {(hit ? h.collider.name : "")} ok {ok} problem '{why}' pos {pos} ghost {ghost} template {spec.Template != null} | ");
            }
        }
        catch (Exception e) { sb.Append("error " + e); }
        UnityEngine.Object.Destroy(g);
        return sb.ToString();
    }

    /// <summary>For running the real placement code from a given eye point towards a given target.</summary>
    internal static string DevTry(string id, Vector3 from, Vector3 to, bool place)
    {
        Player player = Player.Local;
        var spec = Catalog.Get(id);
        if (player == null || spec == null) return id + ": no player/spec";
        var g = new GameObject("HB_DevCam");
        Camera cam = g.AddComponent<Camera>(); cam.enabled = false;
        // The player is moved so the eye sits 1.6 m above the feet, since aiming skips the
        // player's own colliders; finally puts the player back and destroys the camera on every
        // path.
        Vector3 keep = player.transform.position;
        try
        {
            player.transform.position = from - Vector3.up * 1.6f;   // feet 1.6 m below the eyes
            g.transform.position = from;
            g.transform.LookAt(to);
            // Makes the raycasts see the moved player and camera in this same frame.
            Physics.SyncTransforms();
            var hit = Aim(cam, 9f, player, out RaycastHit h);
            bool ok = Building.Aim(spec, cam, player, hit, h, 0, out Vector3 pos, out Quaternion rot, out string why);
            string s = id + (!ok ? " NO '" + why + "'" : why == null ? " OK" : " PROBLEM '" + why + "'") + " at " + pos.ToString("F2") + " hit " + (hit ? h.collider.name : "-");
            // A clean aim with place set goes through DevPlace, without inventory.
            if (ok && why == null && place) DevPlace(id, pos, rot);
            return s;
        }
        catch (Exception e) { return id + ": " + e.Message; }
        finally { player.transform.position = keep; UnityEngine.Object.Destroy(g); }
    }

    public static string DevProbe(string id, string from, string to)
    {
        // Each argument is "x,y,z"; fewer than three parts throws.
        Vector3 P(string s) { var q = s.Split(','); return new Vector3(float.Parse(q[0]), float.Parse(q[1]), float.Parse(q[2])); }
        return DevTry(id, P(from), P(to), false);
    }

    /// <summary>Fill the square between two corners with the thing, the same way the area tool does.</summary>
    public static string DevArea(string id, string sx, string sy, string sz, int ni, int nj)
    {
        // Cells step 2 m along the world axes with no rotation. why ends as "not owned" if any
        // skipped cell lay off owned property, since an owned skip leaves it empty for a later
        // cell to set.
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        Vector3 from = new Vector3(float.Parse(sx, inv), float.Parse(sy, inv), float.Parse(sz, inv));
        Player player = Player.Local;
        int made = 0, skipped = 0; string why = "";
        for (int i = 0; i < ni; i++)
            for (int j = 0; j < nj; j++)
            {
                Vector3 at = from + new Vector3(i * 2f, 0f, j * 2f);
                if (Owned.At(at) && Building.AreaCellOk(id, at, Quaternion.identity, player, out _))
                { DevPlace(id, at, Quaternion.identity); made++; }
                else { skipped++; if (why.Length == 0) why = Owned.At(at) ? "" : "not owned"; }
            }
        return "area built " + made + " skipped " + skipped + " " + why;
    }

    /// <summary>
    /// Like PlaceNow but neither checks nor takes inventory, and notes nothing for undo.
    /// </summary>
    internal static void DevPlace(string id, Vector3 pos, Quaternion rot)
    {
        var spec = Catalog.Get(id);
        if (spec == null || spec.Template == null) return;
        var p = Create(spec, pos, rot);
        UpdateRecord(p);
        Items.Add(p);
        Version++;
    }

    /// <summary>
    /// Gives two each of stairs and steps and ten of every other catalogue item; ones that don't
    /// fit or aren't registered are skipped.
    /// </summary>
    internal static void DevGive()
    {
        var inv = PlayerSingleton<PlayerInventory>.Instance;
        if (inv == null) return;
        foreach (var s in Catalog.Items)
        {
            try
            {
                var def = Registry.GetItem<Il2CppScheduleOne.ItemFramework.ItemDefinition>(s.Id);
                var inst = def != null ? def.GetDefaultInstance(s.Id == "hb_stairs" || s.Id == "hb_steps" ? 2 : 10) : null;
                if (inst != null && inv.CanItemFitInInventory(inst, 1)) inv.AddItemToInventory(inst);
            }
            catch { /* not registered */ }
        }
        HouseCore.Log.Msg("Dev: house pieces given.");
    }

    /// <summary>Nothing in your hand: look at something you built to see what it is, and hold
    /// Right Click on it to put it away and get the item back.</summary>
    private static void UpdateLooking(Camera cam, Player player)
    {
        // At most every 0.25 s checks whether any placed piece is within 9 m of the camera; when
        // none is, nothing below runs.
        if (Time.unscaledTime >= _nearCheckAt)
        {
            _nearCheckAt = Time.unscaledTime + 0.25f;
            _anyNear = false;
            Vector3 at = cam.transform.position;
            foreach (Placed p in Items)
            {
                if (p.Go == null) continue;
                if ((p.Go.transform.position - at).sqrMagnitude < 9f * 9f) { _anyNear = true; break; }
            }
        }
        if (!_anyNear) return;
        // While an area removal drag is open, it takes over.
        if (_rem) { UpdateRemove(cam); return; }

        Placed p2 = LookPlaced(cam, UseReach, player);
        if (p2 != null)
        {
            // Shift with a right press on one of our own pieces starts area removal; the frame's
            // yaw snaps to 90°: 97° gives 1.08, rounded to 1, so 90°.
            if (Keys.Held(KeyCode.LeftShift) && !p2.Foreign && !p2.Mirror && Keys.MouseDown(1))
            {
                _hint = "[Shift + Right Click, drag] Pick up an area of pieces";
                _rem = true;
                float y = Mathf.Round(p2.Go.transform.eulerAngles.y / 90f) * 90f;
                _remRot = Quaternion.Euler(0f, y, 0f);
                _remFrom = p2.Go.transform.position; _remTo = _remFrom;
                return;
            }
            string how;
            // Building.TryUse is asked first; when it offers no use, the hint offers picking up.
            if (!Building.TryUse(p2, out how)) how = "[Hold Right Click] Pick up " + p2.Spec.Name;
            _hint = how + "    [Shift + Right drag] Pick up an area" + (CanUndo ? "    [Ctrl+Z] Undo" : "");
            if (PickupHold.Held(p2.Go)) PickUp(p2);
        }
    }

    // ────────────────────────── undo ──────────────────────────

    private sealed class Gone { public string Id; public Vector3 P; public Quaternion R; public bool Closed; public int Channel; }

    /// <summary>One undoable action: everything a click or a sweep or a removal did, grouped so it
    /// comes back as one go.</summary>
    private sealed class Step
    {
        /// <summary>
        /// Pieces built in this step, in the order made.
        /// </summary>
        public readonly List<Placed> Built = new();
        public readonly List<Gone> Gone = new();
    }

    /// <summary>
    /// Newest step last.
    /// </summary>
    private static readonly List<Step> _undo = new();
    /// <summary>
    /// Push drops the oldest steps beyond this many.
    /// </summary>
    private const int UndoMax = 40;
    /// <summary>
    /// The open step; while null, each noted change becomes its own step.
    /// </summary>
    private static Step _step;
    /// <summary>
    /// Set during Undo so the pickups it does aren't noted as new steps.
    /// </summary>
    private static bool _undoing;

    private static void BeginStep() { _step = new Step(); }
    private static void EndStep()
    {
        var s = _step; _step = null;
        // An empty step is never pushed.
        if (s != null && (s.Built.Count > 0 || s.Gone.Count > 0)) Push(s);
    }

    private static void Push(Step s)
    {
        _undo.Add(s); while (_undo.Count > UndoMax) _undo.RemoveAt(0);
    }

    private static void NoteBuilt(Placed p)
    {
        if (_undoing || p == null) return;
        if (_step != null) _step.Built.Add(p); else Push(new Step { Built = { p } });
    }

    private static void NoteGone(Placed p)
    {
        // A piece whose object is already gone can't be noted, as its position is read from the
        // transform; the Gone entry holds enough to recreate it.
        if (_undoing || p == null || p.Go == null) return;
        var g = new Gone { Id = p.Spec.Id, P = p.Go.transform.position, R = p.Go.transform.rotation, Closed = p.Closed, Channel = p.Channel };
        if (_step != null) _step.Gone.Add(g); else Push(new Step { Gone = { g } });
    }

    internal static bool CanUndo => _undo.Count > 0;

    /// <summary>
    /// As ClickHeld but for the right button, falling back to the legacy Input.
    /// </summary>
    private static bool RightHeld()
    {
        try { var m = UnityEngine.InputSystem.Mouse.current; if (m != null) return m.rightButton.isPressed; } catch { }
        try { return Input.GetMouseButton(1); } catch { return false; }
    }

    // ────────────────────────── removing a run ──────────────────────────

    private static bool _rem;
    private static Vector3 _remFrom, _remTo;
    private static Quaternion _remRot;
    private static readonly List<Placed> _remSel = new();

    /// <summary>
    /// The end point follows the aim on the level plane through the start, changing only when the
    /// ray meets it within 30 m. Ctrl widens the pick to every storey, a left click cancels, and
    /// letting go of the right button picks up.
    /// </summary>
    private static void UpdateRemove(Camera cam)
    {
        Ray r = new Ray(cam.transform.position, cam.transform.forward);
        if (Mathf.Abs(r.direction.y) > 0.02f)
        {
            float t = (_remFrom.y - r.origin.y) / r.direction.y;
            if (t > 0f && t < 30f) _remTo = r.origin + r.direction * t;
        }
        bool all = Keys.Held(KeyCode.LeftControl);
        SelectArea(_remFrom, _remTo, _remRot, all);

        // mark them, the same as placing marks the squares it will make
        var cells = new List<(Vector3 pos, bool ok)>();
        foreach (Placed p in _remSel) cells.Add((p.Go.transform.position, false));
        // ShowMarks takes its rotation from _areaRot, so it is set to the removal frame first;
        // every mark shows red.
        _areaRot = _remRot;
        ShowMarks(cells);
        _hint = $"Let go to pick up {_remSel.Count} piece(s)" + (all ? " on every storey" : " on this storey") + "    [Hold Ctrl] Every storey    [Left Click] Cancel";

        bool cancel = false;
        try { var m = UnityEngine.InputSystem.Mouse.current; if (m != null) cancel = m.leftButton.wasPressedThisFrame; } catch { }
        if (cancel) { _rem = false; ShowMarks(null); return; }
        if (RightHeld()) return;

        _rem = false; ShowMarks(null);
        RemoveSelected();
    }

    /// <summary>
    /// Works in the frame of the start piece, padding the box 1.05 m each side so whole pieces at
    /// the edges count: an end 4 m along local x spans -1.05 to 5.05. Without all, only pieces from
    /// 0.45 m below to 2.7 m above the start count. Foreign and mirror pieces are never picked.
    /// </summary>
    private static void SelectArea(Vector3 from, Vector3 to, Quaternion rot, bool all)
    {
        Quaternion inv = Quaternion.Inverse(rot);
        Vector3 a = Vector3.zero;                                 // the box's start, in its own frame
        Vector3 b = inv * (to - from);
        float minX = Mathf.Min(a.x, b.x) - 1.05f, maxX = Mathf.Max(a.x, b.x) + 1.05f;
        float minZ = Mathf.Min(a.z, b.z) - 1.05f, maxZ = Mathf.Max(a.z, b.z) + 1.05f;
        _remSel.Clear();
        foreach (Placed p in Items)
        {
            if (p.Go == null || p.Foreign || p.Mirror) continue;
            Vector3 at = inv * (p.Go.transform.position - from);
            if (at.x < minX || at.x > maxX || at.z < minZ || at.z > maxZ) continue;
            if (!all && (at.y < -0.45f || at.y > 2.7f)) continue;
            _remSel.Add(p);
        }
    }

    /// <summary>
    /// Asks whether one default instance fits; any failure counts as no room.
    /// </summary>
    private static bool Fits(Placed p)
    {
        try
        {
            var inv = PlayerSingleton<PlayerInventory>.Instance;
            var def = Registry.GetItem<Il2CppScheduleOne.ItemFramework.ItemDefinition>(p.Spec.Id);
            return inv != null && def != null && inv.CanItemFitInInventory(def.GetDefaultInstance(1), 1);
        }
        catch { return false; }
    }

    /// <summary>
    /// Credits the piece's Price through an online transaction; if that throws, the piece stays.
    /// Otherwise its object is destroyed and it leaves Items.
    /// </summary>
    private static bool SellBack(Placed p)
    {
        try { S1API.Money.Money.CreateOnlineTransaction("House Builder: " + p.Spec.Name, p.Spec.Price, 1f, "Sold back (no room in your pockets)"); }
        catch { return false; }
        if (p.Go != null) UnityEngine.Object.Destroy(p.Go);
        Items.Remove(p);
        Version++;
        return true;
    }

    /// <summary>
    /// Each selected piece is picked up when there is room and sold back otherwise; kept counts
    /// those PickUp left in place. All the pickups form one undo step. Returns pieces picked up
    /// plus sold.
    /// </summary>
    private static int RemoveSelected()
    {
        int took = 0, sold = 0, kept = 0;
        float cashed = 0f;
        BeginStep();
        foreach (Placed p in new List<Placed>(_remSel))
        {
            // Pieces gone since the selection are skipped.
            if (p.Go == null || !Items.Contains(p)) continue;
            if (Fits(p)) { int before = Items.Count; PickUp(p); if (Items.Count == before) kept++; else took++; }
            else if (SellBack(p)) { sold++; cashed += p.Spec.Price; }
        }
        EndStep();
        if (took + sold > 0)
            FortifyApi.Notify("House Builder", $"Picked up {took} piece(s)" +
                (sold > 0 ? $", sold back {sold} for ${cashed:N0} (no room in your pockets)" : "") +
                (kept > 0 ? $", {kept} left (take the things off them first)" : "") +
                (took > 0 ? ". Ctrl+Z puts them back." : "."));
        _remSel.Clear();
        return took + sold;
    }
    /// <summary>
    /// No rotation; both corners share y, and a non-zero all picks every storey.
    /// </summary>
    public static string DevPickArea(float x, float y, float z, float x2, float z2, int all)
    {
        SelectArea(new Vector3(x, y, z), new Vector3(x2, y, z2), Quaternion.identity, all != 0);
        int n = _remSel.Count;
        int r = RemoveSelected();
        return "selected " + n + ", removed " + r + ", undo steps " + _undo.Count;
    }

    public static string DevUndo() { Undo(); return "undo steps left " + _undo.Count + ", pieces " + Items.Count; }
    public static string DevEmpty() { try { PlayerSingleton<PlayerInventory>.Instance.ClearInventory(); return "pockets emptied"; } catch (Exception e) { return e.Message; } }

    public static string DevCount(string id)
    {
        int n = 0;
        foreach (Placed p in Items) if (p.Go != null && (id == "*" || p.Spec.Id == id)) n++;
        return id + " x" + n;
    }

    /// <summary>
    /// Unlike DevPlace alone, the new piece is noted as built so undo can take it back.
    /// </summary>
    public static string DevPlaceAt(string id, float x, float y, float z, float yaw)
    {
        int before = Items.Count;
        DevPlace(id, new Vector3(x, y, z), Quaternion.Euler(0, yaw, 0));
        if (Items.Count > before) NoteBuilt(Items[Items.Count - 1]);
        return DevCount(id);
    }

    /// <summary>
    /// Ctrl+Z. Closing the open step first makes an unfinished sweep undoable as one go.
    /// </summary>
    internal static void UndoTick()
    {
        if (!Keys.Held(KeyCode.LeftControl) || !Keys.Down(KeyCode.Z)) return;
        // A row swept onto a taken spot is still open; with the click let go it is done.
        if (!ClickHeld()) EndStep();
        Undo();
    }

    /// <summary>
    /// Pops the newest step. Built pieces are taken back newest first: picked up, or sold back when
    /// there is no room, both counted as taken back. Removed pieces are recreated only by taking
    /// one matching item from the inventory; otherwise they count as short. _undoing is cleared in
    /// finally even on error.
    /// </summary>
    private static void Undo()
    {
        if (_undo.Count == 0) { FortifyApi.Notify("House Builder", "Nothing to undo."); return; }
        Step s = _undo[_undo.Count - 1];
        _undo.RemoveAt(_undo.Count - 1);
        int tookBack = 0, putBack = 0, short_ = 0;
        _undoing = true;
        try
        {
            // the most recent first, the same way it was made in
            for (int i = s.Built.Count - 1; i >= 0; i--)
            {
                Placed p = s.Built[i];
                if (p.Go == null || !Items.Contains(p)) continue;       // already gone some other way
                if (!Fits(p)) { if (SellBack(p)) tookBack++; continue; }
                int before = Items.Count;
                PickUp(p);
                if (Items.Count != before) tookBack++;
            }
            var inv = PlayerSingleton<PlayerInventory>.Instance;
            foreach (Gone g in s.Gone)
            {
                var spec = Catalog.Get(g.Id);
                if (inv == null || spec == null || spec.Template == null) { short_++; continue; }
                try { if (inv.GetAmountOfItem(g.Id) < 1) { short_++; continue; } inv.RemoveAmountOfItem(g.Id, 1); }
                catch { short_++; continue; }
                // The recreated piece gets a new record and Placed entry and isn't noted, so it
                // can't be undone again.
                var p = Create(spec, g.P, g.R); p.Closed = g.Closed; p.Channel = g.Channel; UpdateRecord(p);
                Items.Add(p); Version++; putBack++;
            }
        }
        finally { _undoing = false; }
        string what = tookBack > 0 && putBack > 0 ? $"Undone: took back {tookBack}, put back {putBack}"
                     : tookBack > 0 ? $"Undone: took back {tookBack} piece(s)"
                     : $"Undone: put back {putBack} piece(s)";
        if (short_ > 0) what += $" ({short_} not in your pockets any more)";
        FortifyApi.Notify("House Builder", what + (_undo.Count > 0 ? $". {_undo.Count} more to undo." : "."));
    }

    /// <summary>
    /// Does nothing when the item definition or inventory is missing; with a full inventory it only
    /// sets the hint. Otherwise adds one item, destroys the clone, removes the entry and bumps
    /// Version. Callers tell whether it worked by whether Items shrank.
    /// </summary>
    private static void PickUp(Placed p)
    {
        var inv = PlayerSingleton<PlayerInventory>.Instance;
        var def = Registry.GetItem<Il2CppScheduleOne.ItemFramework.ItemDefinition>(p.Spec.Id);
        if (inv == null || def == null) return;
        var inst = def.GetDefaultInstance(1);
        if (!inv.CanItemFitInInventory(inst, 1)) { _hint = "Your inventory is full"; return; }

        // Noted while the object is still there, since NoteGone reads its position and rotation.
        NoteGone(p);
        inv.AddItemToInventory(inst);
        if (p.Go != null) UnityEngine.Object.Destroy(p.Go);
        Items.Remove(p);
        Version++;
    }

    // ────────────────────────── roofs ──────────────────────────

    /// <summary>True when one of our floors, roofs or skylights is overhead within 9 m.</summary>
    internal static bool UnderRoof(Vector3 p)
    {
        // Casts up 9 m from 0.2 m above the point, skipping layer 2 and triggers; hits come in no
        // set order, so each is checked.
        if (Items.Count == 0) return false;
        var hits = Physics.RaycastAll(p + Vector3.up * 0.2f, Vector3.up, 9f, ~(1 << 2), QueryTriggerInteraction.Ignore);
        for (int i = 0; i < hits.Length; i++)
        {
            Placed hit = hits[i].collider != null ? FindPlaced(hits[i].collider) : null;
            if (hit == null) continue;
            string id = hit.Spec.Id;
            if (id == "hb_floor" || id == "hb_roof" || id == "hb_roof_glass" || id == "hb_floor_glass" || id == "hb_skylight") return true;
        }
        return false;
    }

    /// <summary>
    /// Walks up from the collider; the nearest parent named HB_Placed_ decides: its entry when that
    /// object is in Items, otherwise null without looking higher.
    /// </summary>
    private static Placed FindPlaced(Collider col)
    {
        for (Transform t = col.transform; t != null; t = t.parent)
        {
            if (!t.name.StartsWith("HB_Placed_", StringComparison.Ordinal)) continue;
            foreach (Placed p in Items) if (p.Go != null && p.Go.transform == t) return p;
            return null;
        }
        return null;
    }

    // ────────────────────────── aiming a placement ──────────────────────────

    internal static void GridFrame(Vector3 point, out Vector3 origin, out float yaw)
    {
        // A view yaw of 37° gives 37 / 15 = 2.47, rounded to 2, so 30°.
        origin = point;                       // the yaw follows the view, in 15° steps
        yaw = Mathf.Round(_viewYaw / 15f) * 15f;
    }

    // ────────────────────────── ghost ──────────────────────────

    private static void CreateGhost(ItemSpec spec)
    {
        // No template, no ghost. Colliders and NavMesh obstacles are removed at once, lights off,
        // and the whole tree goes on layer 2, which every aim ray here masks out; it starts hidden
        // in the valid material.
        if (spec.Template == null) return;
        _ghost = UnityEngine.Object.Instantiate(spec.Template);
        _ghost.name = "HB_Ghost";
        foreach (var col in _ghost.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.DestroyImmediate(col);
        foreach (var obs in _ghost.GetComponentsInChildren<NavMeshObstacle>(true)) UnityEngine.Object.DestroyImmediate(obs);
        // the ghost gives no light
        foreach (var lt in _ghost.GetComponentsInChildren<Light>(true)) lt.enabled = false;
        SetLayer(_ghost.transform, 2);
        _ghostId = spec.Id;
        _ghostShowingValid = false;
        ApplyGhostMaterial(true);
        _ghost.SetActive(false);
    }

    private static void ShowGhost(Vector3 pos, Quaternion rot, bool valid)
    {
        if (_ghost == null) return;
        // The material is only swapped when validity changes.
        _ghost.transform.SetPositionAndRotation(pos, rot);
        if (!_ghost.activeSelf) _ghost.SetActive(true);
        if (valid != _ghostShowingValid) ApplyGhostMaterial(valid);
    }

    /// <summary>
    /// Uses the game's white or red ghost material when there is one, else a 30% opaque colour of
    /// our own. Every material slot of every renderer is replaced, with at least one slot each.
    /// </summary>
    private static void ApplyGhostMaterial(bool valid)
    {
        _ghostShowingValid = valid;
        Material m = null;
        try
        {
            var bm = NetworkSingleton<Il2CppScheduleOne.Building.BuildManager>.Instance;
            if (bm != null) m = valid ? bm.ghostMaterial_White : bm.ghostMaterial_Red;
        }
        catch { /* use our own below */ }
        if (m == null) m = valid ? Models.Mat("ghost_ok", new Color(0.8f, 0.9f, 1f), alpha: 0.3f) : Models.Mat("ghost_bad", new Color(1f, 0.3f, 0.3f), alpha: 0.3f);

        foreach (Renderer r in _ghost.GetComponentsInChildren<Renderer>(true))
        {
            int n = Mathf.Max(1, r.sharedMaterials.Length);
            var arr = new Il2CppReferenceArray<Material>(n);
            for (int i = 0; i < n; i++) arr[i] = m;
            r.sharedMaterials = arr;
        }
    }

    private static void HideGhost()
    {
        if (_ghost != null && _ghost.activeSelf) _ghost.SetActive(false);
    }

    private static void DestroyGhost()
    {
        // Clearing _ghostId makes the next held piece build a fresh ghost.
        if (_ghost != null) UnityEngine.Object.Destroy(_ghost);
        _ghost = null; _ghostId = null;
    }

    // ────────────────────────── aiming ──────────────────────────

    private static Placed LookPlaced(Camera cam, float reach, Player player)
    {
        // Filters hits like Aim but keeps them all, sorted nearest first.
        const int mask = ~(1 << 2);            // everything but Ignore Raycast, where the ghost is
        RaycastHit[] all = Physics.RaycastAll(new Ray(cam.transform.position, cam.transform.forward), reach, mask, QueryTriggerInteraction.Ignore);
        RefreshIgnored();
        var list = new List<RaycastHit>();
        for (int i = 0; i < all.Length; i++)
        {
            RaycastHit h = all[i];
            if (h.collider == null || h.collider.isTrigger || Ignored.Contains(h.collider.GetInstanceID())) continue;
            if (h.collider.gameObject.layer == 19) continue;
            Transform t = h.collider.transform;
            if (t.IsChildOf(player.transform)) continue;
            if (_ghost != null && t.IsChildOf(_ghost.transform)) continue;
            list.Add(h);
        }
        list.Sort((a, b) => a.distance.CompareTo(b.distance));

        // Anything solid in front of a piece hides it. Something you can see through (a floor layer,
        // a ramp, a collider with nothing drawn on it) doesn't, as long as the piece is within a metre behind it.
        float near = -1f;
        foreach (RaycastHit h in list)
        {
            Placed p = FindPlaced(h.collider);
            // A see-through hit at 1.2 m with a piece at 2.0 m: 0.8 < 1, so the piece is returned;
            // at 2.5 m it is not.
            if (p != null) return near < 0 || h.distance - near < 1f ? p : null;
            if (!SeeThrough(h.collider)) return null;
            if (near < 0) near = h.distance;
        }
        return null;
    }

    /// <summary>Looks like nothing is in the way when it's like this.</summary>
    private static bool SeeThrough(Collider c)
    {
        // Named floor layers, ramps and MB_ objects count as see-through. A collider with its own
        // enabled renderer blocks; one without blocks if an enabled renderer on its parent or
        // children overlaps its bounds. Errors count as blocking.
        try
        {
            string n = c.gameObject.name ?? "";
            if (n.StartsWith("HB_FloorLayer", StringComparison.Ordinal) || n == "HB_Ramp" || n == "HTF_Ramp" || n.StartsWith("MB_", StringComparison.Ordinal)) return true;
            var r = c.GetComponent<Renderer>();
            if (r != null && r.enabled) return false;                                  // the LOD shell and the like are what can be in the way
            Transform up = c.transform.parent;
            if (up != null) { var ru = up.GetComponent<Renderer>(); if (ru != null && ru.enabled && ru.bounds.Intersects(c.bounds)) return false; }
            foreach (var ri in c.GetComponentsInChildren<Renderer>()) if (ri != null && ri.enabled && ri.bounds.Intersects(c.bounds)) return false;
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// The nearest solid hit, skipping triggers, property bounds, layer 19, the player's own
    /// colliders and the ghost.
    /// </summary>
    internal static bool Aim(Camera cam, float reach, Player player, out RaycastHit best)
    {
        best = default;
        const int mask = ~(1 << 2);                                // everything but Ignore Raycast, where the ghost is
        RaycastHit[] all = Physics.RaycastAll(new Ray(cam.transform.position, cam.transform.forward), reach, mask, QueryTriggerInteraction.Ignore);
        float bestDist = float.MaxValue; bool found = false;
        RefreshIgnored();
        for (int i = 0; i < all.Length; i++)
        {
            RaycastHit h = all[i];
            if (h.collider == null || h.collider.isTrigger) continue;
            if (Ignored.Contains(h.collider.GetInstanceID())) continue;    // properties' own outlines: not part of the world
            if (h.collider.gameObject.layer == 19) continue;
            Transform t = h.collider.transform;
            if (t.IsChildOf(player.transform)) continue;
            if (_ghost != null && t.IsChildOf(_ghost.transform)) continue;
            if (h.distance < bestDist) { bestDist = h.distance; best = h; found = true; }
        }
        return found;
    }

    /// <summary>True for one of a property's own bounds colliders: aiming looks through them.</summary>
    internal static bool IsPropertyBounds(Collider c) => c != null && Ignored.Contains(c.GetInstanceID());

    /// <summary>
    /// Cleared before the try, so if the property list can't be read the set stays empty until the
    /// next refresh.
    /// </summary>
    private static void RefreshIgnored()
    {
        if (Time.unscaledTime < _ignoredRefreshAt) return;
        _ignoredRefreshAt = Time.unscaledTime + 5f;     // a property doesn't grow or move while the game's open enough
        Ignored.Clear();
        try
        {
            var list = Il2CppScheduleOne.Property.Property.Properties;
            for (int i = 0; list != null && i < list.Count; i++)
            {
                var arr = list[i] != null ? list[i].propertyBoundsColliders : null;
                for (int j = 0; arr != null && j < arr.Length; j++)
                {
                    if (arr[j] == null) continue;
                    Ignored.Add(arr[j].GetInstanceID());
                }
            }
        }
        catch { /* the property list isn't there on the main menu */ }
    }

    /// <summary>
    /// Any error in these checks counts as not busy.
    /// </summary>
    internal static bool UiBusy(Player player)
    {
        try
        {
            if (GameInput.IsTyping) return true;
            if (player.IsInVehicle || player.IsSleeping || player.IsArrested) return true;
            PlayerCamera pc = PlayerSingleton<PlayerCamera>.Instance;
            if (pc != null && pc.ActiveUIElementCount > 0) return true;
        }
        catch { /* be safe about an odd frame */ }
        return false;
    }

    private static Camera GetCamera()
    {
        // Falls back to Camera.main when the player camera can't be read.
        try { PlayerCamera pc = PlayerSingleton<PlayerCamera>.Instance; if (pc != null && pc.Camera != null) return pc.Camera; } catch { }
        return Camera.main;
    }

    /// <summary>The id of the item in the hand, or null.</summary>
    private static string EquippedId()
    {
        // Any error reading the slot gives null, which Update treats as an empty hand.
        try { PlayerInventory inv = PlayerSingleton<PlayerInventory>.Instance; var item = inv == null ? null : inv.equippedSlot?.ItemInstance; return item?.ID; }
        catch { return null; }
    }

    /// <summary>
    /// Sets the layer on the object and all its descendants, depth first.
    /// </summary>
    private static void SetLayer(Transform t, int layer)
    {
        t.gameObject.layer = layer;
        for (int i = 0; i < t.childCount; i++) SetLayer(t.GetChild(i), layer);
    }

    private static float[] F(Vector3 v) => new[] { v.x, v.y, v.z };
    /// <summary>
    /// Rotation is stored as x, y, z, w.
    /// </summary>
    private static float[] F(Quaternion q) => new[] { q.x, q.y, q.z, q.w };
    /// <summary>
    /// A missing or short array reads as the origin, and in Q as no rotation.
    /// </summary>
    private static Vector3 V(float[] a) => a == null || a.Length < 3 ? Vector3.zero : new Vector3(a[0], a[1], a[2]);
    private static Quaternion Q(float[] a) => a == null || a.Length < 4 ? Quaternion.identity : new Quaternion(a[0], a[1], a[2], a[3]);
}
