/*
 * Keeps extra floor grids above each owned property's ground grid, so flat pieces built at a
 * height become a placeable surface. Once a second, Tick reads the flat pieces, groups them by
 * rounded height, finds the fully covered half-unit cells at each height, and lets Rebuild and
 * Sync bring a per-height Layer grid's tiles in line with those cells. Get and Templates create
 * those grids and tiles by copying a stripped grid and one tile taken from the property's own
 * grid. Tile cells are written to a JSON file per save folder after a short delay.
 * BeforeProperties reloads them when the game starts loading properties, and RestoreFor handles
 * properties that are only found or owned later.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using HarmonyLib;
using Il2CppScheduleOne;
using Il2CppScheduleOne.Building;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.Persistence.Loaders;
using Il2CppScheduleOne.Property;
using Il2CppScheduleOne.Tiles;
using MelonLoader.Utils;
using UnityEngine;
using Grid = Il2CppScheduleOne.Tiles.Grid;
using Il2Cpp = Il2CppScheduleOne;
using Object = UnityEngine.Object;
using Time = UnityEngine.Time;

namespace HouseBuilder
{
    // Floors above the ground one. The game's own grid is one sheet at one height, so each upper
    // floor is a copy of that grid: instantiate a grid template, give it a fixed id, add it to the
    // property's grids and fill it with tile copies under the flat pieces placed at that height.
    // Each upper floor is kept under its height. A Harmony prefix on PropertiesLoader.Load brings
    // the saved layers back before the game's own property load.
    internal static class FloorGrids
    {
        /// <summary>
        /// Size of one tile cell in grid-local units: cell (x, z) sits at local (x * 0.5, z * 0.5),
        /// and box sizes are halved with it to get extents.
        /// </summary>
        private const float Half = 0.5f;
        /// <summary>
        /// Name of the file inside the save folder itself, which OldSaveFile still checks when the
        /// per-folder file under UserData is absent.
        /// </summary>
        private const string FileName = "HB_FloorGrids.json";

        // property code -> layer key -> "x,z" per tile
        private static Dictionary<string, Dictionary<string, List<string>>> _saved;
        /// <summary>
        /// Inactive, scene-surviving parent of every template copy; destroying it in Reset takes
        /// all templates with it.
        /// </summary>
        private static GameObject _holder;
        /// <summary>
        /// Template grid and tile of the base grid most recently passed to Templates; Get and Sync
        /// instantiate from these, so Templates must run first.
        /// </summary>
        private static GameObject _emptyGrid;
        private static GameObject _tile;
        /// <summary>
        /// Unscaled time at which Tick next does its once-per-second pass.
        /// </summary>
        private static float _next;
        /// <summary>
        /// Time after which a pending write runs; each saving Sync pushes it two seconds later, so
        /// a burst of changes is written once.
        /// </summary>
        private static float _writeAt;
        /// <summary>
        /// Next time a rebuild is forced even if the version sum is unchanged.
        /// </summary>
        private static float _forceAt;
        /// <summary>
        /// Time of the last Reset; forced rebuilds only begin 20 seconds after it.
        /// </summary>
        private static float _resetAt;
        private static bool _dirty;
        private static bool _forcedOnce;
        private static bool _patched;
        /// <summary>
        /// Local height and rotation of the tile that the current template was copied from, reused
        /// for every new tile.
        /// </summary>
        private static float _tileY;
        private static Quaternion _tileRot = Quaternion.identity;

        /// <summary>
        /// Live layers: property code, then height key, then the layer with its grid and tiles.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<int, Layer>> Layers = new Dictionary<string, Dictionary<int, Layer>>();
        /// <summary>
        /// Last combined change counter Tick acted on; int.MinValue means nothing has been seen
        /// yet, which forces the next rebuild.
        /// </summary>
        private static int _seenVersion = int.MinValue;
        /// <summary>
        /// Property codes whose saved layers have already been applied or tried, so each is
        /// restored at most once per load.
        /// </summary>
        private static readonly HashSet<string> Restored = new HashSet<string>();
        /// <summary>
        /// Cached lookup for the other mod's type: -1 not yet looked, 0 not found, 1 found.
        /// </summary>
        private static int _pklLooked = -1;
        /// <summary>
        /// Templates per base grid, keyed by that grid's instance id, so properties with different
        /// stock grids each get matching copies.
        /// </summary>
        private static readonly Dictionary<int, Tpl> Tpls = new Dictionary<int, Tpl>();

        /// <summary>One upper floor: its grid, its height key (height * 20) and its tiles by cell.</summary>
        private sealed class Layer
        {
            /// <summary>
            /// Null when the grid object is destroyed; Get then treats the layer as missing and
            /// builds a new one.
            /// </summary>
            public Grid G;
            /// <summary>
            /// Rounded height times 20; for example a piece at y 3.0 gives key 60, and the grid is
            /// first placed at 60 / 20 + 0.01 = 3.01.
            /// </summary>
            public int Key;
            /// <summary>
            /// Tiles this code created, keyed by K(x, z); only these are added, removed or saved.
            /// </summary>
            public readonly Dictionary<long, Tile> Tiles = new Dictionary<long, Tile>();
        }

        /// <summary>The empty grid and tile copies made from one stock grid.</summary>
        private sealed class Tpl
        {
            public GameObject Tile;
            public GameObject Grid;
            public float TileY;
            public Quaternion TileRot;
        }

        /// <summary>
        /// Packs a cell into one long with x in the high 32 bits and z's raw bits in the low ones.
        /// For example (3, -2) gives 0x00000003FFFFFFFE, and (int)(k &gt;&gt; 32) and (int)k read
        /// back 3 and -2.
        /// </summary>
        private static long K(int x, int z) => (long)x << 32 | (uint)z;

        /// <summary>
        /// Hashes the string with MD5 and uses the 16 bytes as a Guid, so the same property code
        /// and key give the same grid id in every session.
        /// </summary>
        private static Guid GuidFor(string s)
        {
            using (var md5 = MD5.Create())
            {
                return new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(s)));
            }
        }

        // one file per save folder, named after the folder plus a hash of its full path
        private static string SaveFile()
        {
            // LoadManager may be missing or throw before a game is loaded; then there is no file
            // path and nothing is read or written.
            string folder = null;
            try { folder = Singleton<LoadManager>.Instance.LoadedGameFolderPath; } catch { }
            if (string.IsNullOrEmpty(folder)) return null;
            // Trailing separators are trimmed so that Path.GetFileName returns the folder's own
            // name rather than an empty string.
            string trimmed = folder.TrimEnd('/', '\\');
            var name = new StringBuilder();
            foreach (char ch in Path.GetFileName(trimmed))
            {
                // The folder name is kept readable, with every character that is not a letter,
                // digit, underscore or hyphen turned into an underscore.
                name.Append(char.IsLetterOrDigit(ch) || ch == '_' || ch == '-' ? ch : '_');
            }
            // FNV-1a hash of the lowercased path with forward slashes. It tells apart save folders
            // that share a name, and spellings of one path that differ only in case or slash
            // direction map to the same file.
            uint hash = 2166136261u;
            foreach (char ch in trimmed.ToLowerInvariant().Replace('\\', '/'))
            {
                hash ^= ch;
                hash *= 16777619u;
            }
            // CreateDirectory does nothing if the folder already exists, so calling this on every
            // write is harmless.
            string dir = Path.Combine(MelonEnvironment.UserDataDirectory, "HouseBuilder", "FloorLayers");
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, name + "_" + hash.ToString("x8") + ".json");
        }

        // where an earlier version kept the file, inside the save folder
        private static string OldSaveFile()
        {
            string folder = null;
            try { folder = Singleton<LoadManager>.Instance.LoadedGameFolderPath; } catch { }
            // Only read as a fallback; Write always targets SaveFile.
            return !string.IsNullOrEmpty(folder) ? Path.Combine(folder, FileName) : null;
        }

        /// <summary>
        /// Applies the saved layers of one property that was not present or owned when
        /// BeforeProperties ran; Tick calls it for owned properties not yet in Restored.
        /// </summary>
        internal static void RestoreFor(Property p)
        {
            try
            {
                if (p == null || _saved == null) return;
                string code = p.PropertyCode;
                if (code == null || Restored.Contains(code)) return;
                // The code is marked before any work, so a property whose restore throws is not
                // retried on every tick.
                Restored.Add(code);
                if (!_saved.TryGetValue(code, out var layers)) return;
                int count = 0;
                foreach (var kv in layers)
                {
                    // Layer keys are stored as strings in JSON; an entry that does not parse is
                    // skipped.
                    if (!int.TryParse(kv.Key, out var key)) continue;
                    var want = new HashSet<long>();
                    foreach (var s in kv.Value)
                    {
                        var xz = s.Split(',');
                        // Each cell is stored as "x,z"; malformed entries are dropped, not treated
                        // as an error.
                        if (xz.Length == 2 && int.TryParse(xz[0], out var x) && int.TryParse(xz[1], out var z)) want.Add(K(x, z));
                    }
                    var l = Get(p, key, true);
                    if (l == null) continue;
                    // save is false because these cells came from the file, so restoring them does
                    // not schedule a write.
                    Sync(p, l, want, false);
                    count++;
                }
                // Extends the property's bound boxes so the restored upper floors are inside them.
                Bounds(p);
                if (count > 0) HouseCore.Log.Msg("Upstairs placement: " + p.PropertyName + ": " + count + " floor layer(s) back from the save.");
            }
            catch (Exception e)
            {
                HouseCore.Log.Warning("Upstairs placement: restore " + p?.PropertyName + ": " + e.Message);
            }
        }

        internal static void Patch(Harmony h)
        {
            if (_patched) return;
            _patched = true;
            try
            {
                // BeforeProperties runs as a prefix, so the layer grids already exist and are in
                // p.Grids when the game's property loader runs.
                h.Patch(AccessTools.Method(typeof(PropertiesLoader), "Load"), new HarmonyMethod(typeof(FloorGrids), "BeforeProperties"));
            }
            catch (Exception e)
            {
                HouseCore.Log.Warning("Upstairs placement: load hook: " + e.Message);
            }
        }

        /// <summary>
        /// Clears all per-load state and destroys the template holder. BeforeProperties calls it
        /// first, so a newly loaded game starts empty.
        /// </summary>
        internal static void Reset()
        {
            _resetAt = Time.unscaledTime;
            _forceAt = 0f;
            _forcedOnce = false;
            Layers.Clear();
            Restored.Clear();
            _saved = null;
            _seenVersion = int.MinValue;
            _dirty = false;
            // Destroying the holder removes every template, so _tile, _emptyGrid and Tpls are
            // cleared with it.
            if (_holder != null) Object.Destroy(_holder);
            _tile = null;
            _emptyGrid = null;
            _holder = null;
            Tpls.Clear();
        }

        /// <summary>
        /// Linear search of all properties, owned or not, by code; returns null when none matches
        /// or the list cannot be read.
        /// </summary>
        private static Property Find(string code)
        {
            try
            {
                var list = Property.Properties;
                for (var i = 0; list != null && i < list.Count; i++)
                {
                    var p = list[i];
                    if (p != null && p.PropertyCode == code) return p;
                }
            }
            catch { }
            return null;
        }

        private static void BeforeProperties()
        {
            try
            {
                Reset();
                // Starts as an empty map, so a missing or unreadable file still counts as loaded
                // and later ticks can restore against it.
                _saved = new Dictionary<string, Dictionary<string, List<string>>>();
                string path = SaveFile();
                if (path == null || !File.Exists(path)) path = OldSaveFile();
                if (path != null && File.Exists(path))
                {
                    // A file holding JSON null keeps the empty map.
                    _saved = JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, List<string>>>>(File.ReadAllText(path)) ?? _saved;
                }
                int count = 0;
                foreach (var kv in _saved)
                {
                    // Properties not found here keep their entry in _saved and are restored later
                    // through RestoreFor.
                    var p = Find(kv.Key);
                    if (p == null) continue;
                    foreach (var layer in kv.Value)
                    {
                        if (!int.TryParse(layer.Key, out var key)) continue;
                        var want = new HashSet<long>();
                        foreach (var s in layer.Value)
                        {
                            var xz = s.Split(',');
                            if (xz.Length == 2 && int.TryParse(xz[0], out var x) && int.TryParse(xz[1], out var z)) want.Add(K(x, z));
                        }
                        var l = Get(p, key, true);
                        if (l == null) continue;
                        Sync(p, l, want, false);
                        count++;
                    }
                    // Marked only after all of this property's layers are applied, unlike
                    // RestoreFor, which marks first.
                    Restored.Add(kv.Key);
                    Bounds(p);
                }
                if (count > 0) HouseCore.Log.Msg("Upstairs placement: " + count + " floor layer(s) back from the save.");
            }
            catch (Exception e)
            {
                HouseCore.Log.Warning("Upstairs placement: restore: " + e.Message);
            }
        }

        /// <summary>
        /// Called every frame. It writes a pending save when due, and at most once a second it
        /// restores newly owned properties and rebuilds layers when something changed.
        /// </summary>
        internal static void Tick()
        {
            if (_dirty && Time.unscaledTime >= _writeAt) Write();
            if (Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + 1f;
            bool forced = false;
            // A forced pass every 15 seconds catches changes the version sum misses, but not
            // during the first 20 seconds after a reset, while the game is still loading.
            if (Time.unscaledTime >= _forceAt && Time.unscaledTime - _resetAt > 20f)
            {
                forced = true;
                _forcedOnce = true;
                _forceAt = Time.unscaledTime + 15f;
            }
            bool restored = false;
            try
            {
                var owned = Property.OwnedProperties;
                for (var i = 0; owned != null && i < owned.Count; i++)
                {
                    var p = owned[i];
                    // A null property code is looked up as an empty string, so such a property is
                    // not skipped by a null key.
                    if (p != null && _saved != null && !Restored.Contains(p.PropertyCode ?? ""))
                    {
                        RestoreFor(p);
                        restored = true;
                    }
                }
            }
            catch { }
            // Sums three change counters with large multipliers, so a change in the placement
            // version, the mirror count or the foreign kit version usually changes the total.
            int version = Placement.Version + CoopMirror.All.Count * 7919 + Building.KitJoin.ForeignVersion() * 104729;
            // A restore changes layers without changing these counters, so the last-seen value is
            // cleared to force the rebuild below.
            if (restored) _seenVersion = int.MinValue;
            if (version == _seenVersion && !forced) return;
            _seenVersion = version;
            List<Transform> flats;
            // Without the list of flat pieces nothing can be rebuilt this pass.
            try { flats = Building.FlatPieces(); }
            catch { return; }
            var foreign = new List<Transform>();
            try { Building.KitJoin.AddForeignFlats(foreign); } catch { }
            try
            {
                var owned = Property.OwnedProperties;
                for (var i = 0; owned != null && i < owned.Count; i++)
                {
                    var p = owned[i];
                    if (p == null) continue;
                    // Lots handled by the other mod get only this game's own flat pieces; all
                    // other lots also get the foreign pieces. A failure on one property is logged
                    // and the others still run.
                    try { Rebuild(p, OthersHandle(p) ? flats : Join(flats, foreign)); }
                    catch (Exception e) { HouseCore.Log.Warning("Upstairs placement: " + p.PropertyName + ": " + e.Message); }
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns the first list itself when there is nothing to add, so callers must not change
        /// the result.
        /// </summary>
        private static List<Transform> Join(List<Transform> a, List<Transform> b)
        {
            if (b == null || b.Count == 0) return a;
            var all = new List<Transform>(a.Count + b.Count);
            all.AddRange(a);
            all.AddRange(b);
            return all;
        }

        // "s2_" lots get their own layers from another mod when that mod is loaded
        private static bool OthersHandle(Property p)
        {
            string code = null;
            try { code = p.PropertyCode; } catch { }
            // Only codes starting with "s2_" are candidates; every other property is always
            // handled here.
            if (code == null || !code.StartsWith("s2_", StringComparison.Ordinal)) return false;
            if (_pklLooked < 0)
            {
                _pklLooked = 0;
                // Scans loaded assemblies once per session for the named type; the cached answer
                // is never looked at again, even after Reset.
                foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    try
                    {
                        if (asm.GetType("Schedule2.Game.PropKitLayers", false) != null)
                        {
                            _pklLooked = 1;
                            break;
                        }
                    }
                    catch { }
                }
            }
            return _pklLooked == 1;
        }

        // the property's own ground grid, never one of ours
        private static Grid Base(Property p)
        {
            try
            {
                for (var i = 0; p.Grids != null && i < p.Grids.Count; i++)
                {
                    var g = p.Grids[i];
                    // Layer grids are named with the HB_FloorLayer prefix, so the first grid
                    // without it is taken as the property's ground grid.
                    if (g != null && g.gameObject.name != null && !g.gameObject.name.StartsWith("HB_FloorLayer", StringComparison.Ordinal)) return g;
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Works out, for one property, which cells each height should have and syncs every layer
        /// to them, including emptying layers with no pieces left.
        /// </summary>
        private static void Rebuild(Property p, List<Transform> flats)
        {
            var g0 = Base(p);
            if (g0 == null) return;
            int width = g0.Width, height = g0.Height;
            var gt = g0.transform;
            // Slightly below the ground grid, so a piece must be at least 0.03 above the grid
            // itself to count as an upper floor.
            float floorY = gt.position.y - 0.01f;
            var cells = new Dictionary<int, HashSet<long>>();
            var pieces = new Dictionary<int, List<Transform>>();
            var tops = new Dictionary<int, float>();
            foreach (var f in flats)
            {
                if (f == null) continue;
                var pos = f.position;
                var local = gt.InverseTransformPoint(pos);
                // over the ground grid: skip pieces lying on the ground; elsewhere: skip what is off the lot
                bool onGrid = local.x >= -2f && local.z >= -2f && local.x <= width * Half + 2f && local.z <= height * Half + 2f;
                if (onGrid ? pos.y - floorY < 0.04f : !InProperty(p, pos)) continue;
                // Heights are bucketed to 0.05; for example pieces at y 3.01 and 2.99 both round
                // to key 60 and share a layer.
                int key = Mathf.RoundToInt(pos.y * 20f);
                // The highest piece in each bucket sets where that layer's grid sits.
                if (!tops.TryGetValue(key, out var top) || pos.y > top) tops[key] = pos.y;
                if (!cells.TryGetValue(key, out var set)) set = cells[key] = new HashSet<long>();
                if (!pieces.TryGetValue(key, out var list)) list = pieces[key] = new List<Transform>();
                list.Add(f);
                // Candidate cells span 1.5 units either side of the piece's centre; for example
                // local x 2.0 gives x0 = floor(0.5 / 0.5) = 1 and x1 = ceil(3.5 / 0.5) = 7.
                int x0 = Mathf.FloorToInt((local.x - 1.5f) / Half), x1 = Mathf.CeilToInt((local.x + 1.5f) / Half);
                int z0 = Mathf.FloorToInt((local.z - 1.5f) / Half), z1 = Mathf.CeilToInt((local.z + 1.5f) / Half);
                for (int x = x0; x <= x1; x++)
                {
                    for (int z = z0; z <= z1; z++)
                    {
                        var w = gt.TransformPoint(new Vector3(x * Half, 0f, z * Half));
                        // The cell centre is taken to the piece's height and into the piece's own
                        // frame, so rotated pieces are tested in their own axes.
                        var rel = f.InverseTransformPoint(new Vector3(w.x, pos.y, w.z));
                        // A cell is a candidate if its centre lies within 1.01 of the piece's
                        // origin along both of the piece's local axes.
                        if (Mathf.Abs(rel.x) <= 1.01f && Mathf.Abs(rel.z) <= 1.01f) set.Add(K(x, z));
                    }
                }
            }
            // keep only cells whose four corners are all covered by a piece at that height
            foreach (var kv in cells)
            {
                var under = pieces[kv.Key];
                var keep = new HashSet<long>();
                foreach (var c in kv.Value)
                {
                    int x = (int)(c >> 32), z = (int)c;
                    bool full = true;
                    for (int sx = -1; sx <= 1 && full; sx += 2)
                    {
                        for (int sz = -1; sz <= 1 && full; sz += 2)
                        {
                            // Points 0.24 from the cell centre, inside the 0.25 half-cell, stand
                            // in for its corners.
                            var w = gt.TransformPoint(new Vector3(x * Half + sx * 0.24f, 0f, z * Half + sz * 0.24f));
                            bool hit = false;
                            foreach (var f in under)
                            {
                                var rel = f.InverseTransformPoint(new Vector3(w.x, f.position.y, w.z));
                                // Any piece at the same height may cover a corner, so a cell on
                                // the seam between two pieces can still be kept.
                                if (Mathf.Abs(rel.x) <= 1.02f && Mathf.Abs(rel.z) <= 1.02f)
                                {
                                    hit = true;
                                    break;
                                }
                            }
                            full = hit;
                        }
                    }
                    // A cell whose centre is near a piece but with an uncovered corner, such as at
                    // a ragged edge, is dropped.
                    if (full) keep.Add(c);
                }
                kv.Value.Clear();
                kv.Value.UnionWith(keep);
            }
            // had is the same map Get adds to below; its keys are checked after the loop to find
            // heights that lost all their pieces.
            Layers.TryGetValue(p.PropertyCode, out var had);
            foreach (var kv in cells)
            {
                var l = Get(p, kv.Key, true);
                if (l == null) continue;
                if (tops.TryGetValue(kv.Key, out var top))
                {
                    var gp = l.G.transform.position;
                    // The grid sits 0.012 above the highest piece at that height; the 0.001 check
                    // avoids moving it on every pass.
                    float y = top + 0.012f;
                    if (Mathf.Abs(gp.y - y) > 0.001f)
                    {
                        gp.y = y;
                        l.G.transform.position = gp;
                    }
                }
                Sync(p, l, kv.Value, true);
            }
            if (had != null)
            {
                foreach (var kv in had)
                {
                    // Heights with no pieces left get an empty wanted set, which removes their
                    // unoccupied tiles.
                    if (!cells.ContainsKey(kv.Key)) Sync(p, kv.Value, new HashSet<long>(), true);
                }
            }
            Bounds(p);
        }

        /// <summary>
        /// Tests a world point against the property's bound boxes in each box's local frame, with a
        /// one-world-unit margin in x and z; height is ignored.
        /// </summary>
        private static bool InProperty(Property p, Vector3 w)
        {
            try
            {
                var boxes = p.propertyBoundsColliders;
                if (boxes == null) return false;
                foreach (var box in boxes)
                {
                    if (box == null) continue;
                    var rel = box.transform.InverseTransformPoint(w) - box.center;
                    var scale = box.transform.lossyScale;
                    var ext = box.size * Half;
                    float sx = Mathf.Max(0.0001f, Mathf.Abs(scale.x));
                    float sz = Mathf.Max(0.0001f, Mathf.Abs(scale.z));
                    // 1 / scale turns one world unit into local units; for example a box scaled by
                    // 2 gets 0.5 local units of margin. The 0.0001 floor avoids dividing by zero.
                    if (Mathf.Abs(rel.x) <= ext.x + 1f / sx && Mathf.Abs(rel.z) <= ext.z + 1f / sz) return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Returns the layer for a property and height key, creating the grid if make is true.
        /// Returns null when the property has no base grid or no template can be made.
        /// </summary>
        private static Layer Get(Property p, int key, bool make)
        {
            string code = p.PropertyCode;
            if (!Layers.TryGetValue(code, out var map)) map = Layers[code] = new Dictionary<int, Layer>();
            if (map.TryGetValue(key, out var l) && l.G != null) return l;
            if (!make) return null;
            var g0 = Base(p);
            if (g0 == null || !Templates(g0)) return null;
            string guid = GuidFor("hb_floorlayer:" + code + ":" + key).ToString();
            // The template is given this layer's id before copying, so the new copy already
            // carries it.
            try { _emptyGrid.GetComponent<Grid>()._guid = guid; } catch { }
            var go = Object.Instantiate(_emptyGrid, g0.transform.parent);
            go.name = "HB_FloorLayer_" + key;
            var pos = g0.transform.position;
            // Start height from the key only; Rebuild later moves the grid to just above the
            // highest piece.
            pos.y = key / 20f + 0.01f;
            go.transform.SetPositionAndRotation(pos, g0.transform.rotation);
            go.SetActive(true);
            var g = go.GetComponent<Grid>();
            try
            {
                var id = new Il2CppSystem.Guid(guid);
                // Sets the id through the game only when the GUID manager does not already map it
                // to this grid; a failure is logged and the layer is still used.
                if (Il2Cpp.GUIDManager.GetObject<Grid>(id) != g) g.SetGUID(id);
            }
            catch (Exception e)
            {
                HouseCore.Log.Warning("Upstairs placement: layer id: " + e.Message);
            }
            try
            {
                // Adding the grid to the property's grid list makes it one of the property's grids
                // from then on.
                if (!p.Grids.Contains(g)) p.Grids.Add(g);
            }
            catch { }
            l = new Layer { G = g, Key = key };
            return map[key] = l;
        }

        // an empty copy of the stock grid and a copy of one of its tiles, kept inactive
        private static bool Templates(Grid g0)
        {
            if (g0 == null) return false;
            int id = g0.GetInstanceID();
            // A cached entry whose objects were destroyed fails this check and is built again.
            if (Tpls.TryGetValue(id, out var tpl) && tpl.Tile != null && tpl.Grid != null)
            {
                _tile = tpl.Tile;
                _emptyGrid = tpl.Grid;
                _tileY = tpl.TileY;
                _tileRot = tpl.TileRot;
                return true;
            }
            if (_holder == null)
            {
                _holder = new GameObject("HB_FloorLayer_Holder");
                _holder.SetActive(false);
                // The holder is inactive, so copies under it stay inactive, and it survives scene
                // loads until Reset destroys it.
                Object.DontDestroyOnLoad(_holder);
            }
            Tile first = null;
            try
            {
                foreach (var t in g0.Tiles)
                {
                    if (t != null)
                    {
                        first = t;
                        break;
                    }
                }
            }
            catch { }
            if (first == null) return false;
            // The tile copy is taken before the grid copy is stripped, from the first non-null
            // tile in the grid's list.
            var tile = Object.Instantiate(first.gameObject, _holder.transform);
            var grid = Object.Instantiate(g0.gameObject, _holder.transform);
            var copies = new List<GameObject>();
            foreach (var t in grid.GetComponentsInChildren<Tile>(true)) copies.Add(t.gameObject);
            // Tiles are collected first and destroyed immediately, so none remain under the grid
            // copy before its lists are cleared.
            foreach (var c in copies) Object.DestroyImmediate(c);
            var g = grid.GetComponent<Grid>();
            // The template gets its own stable id, separate from the base grid it was copied from.
            try { g._guid = GuidFor("hb_floorlayer_template:" + id).ToString(); } catch { }
            try { g.Tiles.Clear(); } catch { }
            try { g.CoordinateTilePairs.Clear(); } catch { }
            try { g._coordinateToTile?.Clear(); } catch { }
            // The copied tile's local height and rotation are reused for every layer tile, so
            // layer tiles sit like the ground grid's.
            tpl = new Tpl { Tile = tile, Grid = grid, TileY = first.transform.localPosition.y, TileRot = first.transform.localRotation };
            Tpls[id] = tpl;
            _tile = tile;
            _emptyGrid = grid;
            _tileY = tpl.TileY;
            _tileRot = tpl.TileRot;
            return true;
        }

        // brings a layer's tiles to the wanted cells; tiles with something built on them stay
        private static void Sync(Property p, Layer l, HashSet<long> want, bool save)
        {
            bool changed = false;
            var drop = new List<long>();
            foreach (var kv in l.Tiles)
            {
                if (want.Contains(kv.Key)) continue;
                int occupants = 0;
                // A tile whose occupants cannot be read counts as empty and is dropped.
                try { occupants = kv.Value != null ? kv.Value.BuildableOccupants.Count : 0; } catch { }
                if (occupants == 0) drop.Add(kv.Key);
            }
            foreach (var k in drop)
            {
                var t = l.Tiles[k];
                l.Tiles.Remove(k);
                try
                {
                    if (t != null)
                    {
                        l.G.DeregisterTile(t);
                        Object.Destroy(t.gameObject);
                    }
                }
                catch { }
                changed = true;
            }
            // Loads the template for this property's base grid into the shared fields before
            // creating tiles; without one, new cells are skipped this pass.
            bool ready = Templates(Base(p));
            foreach (var k in want)
            {
                if (!ready) break;
                if (l.Tiles.ContainsKey(k)) continue;
                int x = (int)(k >> 32), z = (int)k;
                var go = Object.Instantiate(_tile, l.G.transform);
                go.name = "Tile (" + x + "," + z + ")";
                // Uses the same cell-to-position rule as Rebuild, so cell (4, 6) sits at local
                // (2.0, _tileY, 3.0).
                go.transform.localPosition = new Vector3(x * Half, _tileY, z * Half);
                go.transform.localRotation = _tileRot;
                go.SetActive(true);
                var tile = go.GetComponent<Tile>();
                // The tile is set up with its cell coordinates and this layer's grid.
                tile.InitializePropertyTile(x, z, 0f, l.G);
                if (!l.G.Tiles.Contains(tile)) l.G.RegisterTile(tile);
                l.Tiles[k] = tile;
                changed = true;
            }
            if (!changed) return;
            var g0 = Base(p);
            try
            {
                if (g0 != null)
                {
                    // The layer takes the base grid's width and height.
                    l.G._Width_k__BackingField = g0.Width;
                    l.G._Height_k__BackingField = g0.Height;
                }
            }
            catch { }
            try
            {
                // The pair list is rebuilt from Tiles so it holds only the current cells.
                l.G.CoordinateTilePairs.Clear();
                foreach (var kv in l.Tiles)
                {
                    if (kv.Value == null) continue;
                    var pair = new CoordinateTilePair();
                    pair.coord = new Coordinate((int)(kv.Key >> 32), (int)kv.Key);
                    pair.tile = kv.Value;
                    l.G.CoordinateTilePairs.Add(pair);
                }
            }
            catch (Exception e)
            {
                HouseCore.Log.Warning("Upstairs placement: tiles: " + e.Message);
            }
            try { l.G._coordinateToTile?.Clear(); } catch { }
            // The lookup is cleared and refilled from the new pairs; tiles added since the last
            // pass are not found through it before this runs.
            try { l.G.ProcessCoordinateDataPairs(); }
            catch (Exception e) { HouseCore.Log.Warning("Upstairs placement: lookup: " + e.Message); }
            if (save)
            {
                _dirty = true;
                // Every saving change moves the write two seconds later, so Tick writes once the
                // changes stop.
                _writeAt = Time.unscaledTime + 2f;
            }
        }

        // raises the property's bound boxes to 3.5 above its highest layer
        private static void Bounds(Property p)
        {
            if (!Layers.TryGetValue(p.PropertyCode, out var map) || map.Count == 0) return;
            float top = float.MinValue;
            foreach (var l in map.Values)
            {
                // Only layers with tiles count; the height comes from the key, not from where the
                // grid now sits.
                if (l.Tiles.Count > 0) top = Mathf.Max(top, l.Key / 20f);
            }
            if (top == float.MinValue) return;
            float ceiling = top + 3.5f;
            try
            {
                foreach (var box in p.propertyBoundsColliders)
                {
                    if (box == null) continue;
                    var center = box.center;
                    var size = box.size;
                    float bottom = center.y - size.y * Half;
                    float boxTop = center.y + size.y * Half;
                    var bt = box.transform;
                    // The target height is turned into the box's local y at its own x and z, so
                    // scaled or offset boxes get the right local value.
                    float want = bt.InverseTransformPoint(new Vector3(bt.position.x, ceiling, bt.position.z)).y;
                    if (want <= boxTop) continue;
                    // For example a box with centre y 1 and size 4 spans -1 to 3; a wanted top of
                    // 6.5 gives size 7.5 and centre 2.75.
                    size.y = want - bottom;
                    center.y = bottom + size.y * Half;
                    box.size = size;
                    box.center = center;
                }
            }
            catch { }
        }

        /// <summary>
        /// Writes the loaded file's entries with the live layers laid over them, so properties not
        /// yet restored keep their saved data.
        /// </summary>
        private static void Write()
        {
            _dirty = false;
            string path = SaveFile();
            if (path == null) return;
            try
            {
                var all = new Dictionary<string, Dictionary<string, List<string>>>();
                if (_saved != null)
                {
                    // Entries copied here are replaced below by any property in Layers.
                    foreach (var kv in _saved) all[kv.Key] = kv.Value;
                }
                foreach (var kv in Layers)
                {
                    var layers = new Dictionary<string, List<string>>();
                    foreach (var l in kv.Value.Values)
                    {
                        // Empty layers are left out, and a property whose layers are all empty is
                        // written as an empty map.
                        if (l.Tiles.Count == 0) continue;
                        var tiles = new List<string>(l.Tiles.Count);
                        foreach (var k in l.Tiles.Keys) tiles.Add((int)(k >> 32) + "," + (int)k);
                        layers[l.Key.ToString()] = tiles;
                    }
                    all[kv.Key] = layers;
                }
                File.WriteAllText(path, JsonSerializer.Serialize(all));
            }
            catch (Exception e)
            {
                HouseCore.Log.Warning("Upstairs placement: write: " + e.Message);
            }
        }

        /// <summary>
        /// Places one item on the highest layer that has tiles, at the tile nearest that layer's
        /// centre, and returns a short text result.
        /// </summary>
        public static string DevPlace(string code, string id)
        {
            if (!Layers.TryGetValue(code, out var map) || map.Count == 0) return "no layers on " + code + " (have: " + Info() + ")";
            Layer up = null;
            foreach (var l in map.Values)
            {
                if (l.Tiles.Count == 0)
                {
                    continue;
                }

                if (up == null || l.Key > up.Key)
                {
                    up = l;
                }
            }

            if (up == null) return "empty layers";
            long sx = 0, sz = 0;
            foreach (var k in up.Tiles.Keys) { sx += (int)(k >> 32); sz += (int)k; }
            // The centre is the mean cell, with integer division; for example tiles at x 0, 1 and
            // 4 give 5 / 3 = 1.
            int cx = (int)(sx / up.Tiles.Count), cz = (int)(sz / up.Tiles.Count);
            long best = 0; int bd = int.MaxValue;
            // Picks the tile with the smallest grid-step distance to that centre; on a tie the
            // first one found is kept.
            foreach (var k in up.Tiles.Keys) { int d = Math.Abs((int)(k >> 32) - cx) + Math.Abs((int)k - cz); if (d < bd) { bd = d; best = k; } }
            var item = Registry.GetItem(id);
            if (item == null) return "no item " + id;
            // Uses a new random id, rotation 0 and the chosen cell on the layer's grid.
            var gi = NetworkSingleton<BuildManager>.Instance.CreateGridItem(item.GetDefaultInstance(1), up.G, new Vector2((int)(best >> 32), (int)best), 0, Guid.NewGuid().ToString(), null);
            return "placed " + id + " on layer y " + (up.Key / 20f).ToString("F2") + " -> " + (gi != null ? gi.transform.position.ToString("F2") : "null");
        }

        /// <summary>
        /// Places the item on every layer with tiles, using the same centre rule as DevPlace, and
        /// reports each layer's result. A failure on one layer is recorded and the rest continue.
        /// </summary>
        public static string DevPlaceAll(string code, string id)
        {
            if (!Layers.TryGetValue(code, out var map) || map.Count == 0) return "no layers on " + code;
            var sb = new StringBuilder();
            var item = Registry.GetItem(id);
            if (item == null) return "no item " + id;
            foreach (var up in map.Values)
            {
                if (up.Tiles.Count == 0)
                {
                    continue;
                }

                long sx = 0, sz = 0;
                foreach (var k in up.Tiles.Keys) { sx += (int)(k >> 32); sz += (int)k; }
                int cx = (int)(sx / up.Tiles.Count), cz = (int)(sz / up.Tiles.Count);
                long best = 0; int bd = int.MaxValue;
                foreach (var k in up.Tiles.Keys) { int d = Math.Abs((int)(k >> 32) - cx) + Math.Abs((int)k - cz); if (d < bd) { bd = d; best = k; } }
                try
                {
                    var gi = NetworkSingleton<BuildManager>.Instance.CreateGridItem(item.GetDefaultInstance(1), up.G, new Vector2((int)(best >> 32), (int)best), 0, Guid.NewGuid().ToString(), null);
                    sb.Append("y ").Append((up.Key / 20f).ToString("F1")).Append(" tiles ").Append(up.Tiles.Count).Append(gi != null ? " placed" : " FAILED").Append(" | ");
                }
                catch (Exception e) { sb.Append("y ").Append((up.Key / 20f).ToString("F1")).Append(" err ").Append(e.Message).Append(" | "); }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Lists each layer of a property with its key, current grid height and tile count.
        /// </summary>
        public static string DevLayers(string code)
        {
            if (!Layers.TryGetValue(code, out var map)) return "none";
            var sb = new StringBuilder();
            foreach (var up in map.Values)
            {
                sb.Append("key ").Append(up.Key).Append(" y ").Append(up.G != null ? up.G.transform.position.y.ToString("F3") : "-").Append(" tiles ").Append(up.Tiles.Count).Append(" | ");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Reports the transform and collider details of the base grid and each layer, using the
        /// first tile of each.
        /// </summary>
        public static string DevTile(string code)
        {
            var p = Find(code);
            if (p == null) return "no property";
            var sb = new StringBuilder();
            // Appends one grid's report to sb; a grid without tiles reports only its own
            // transform.
            void One(string tag, Grid g)
            {
                if (g == null) return;
                Tile one = null;
                try { foreach (var t in g.Tiles) { if (t != null) { one = t; break; } } } catch { }
                sb.Append(tag).Append(" grid y ").Append(g.transform.position.y.ToString("F3"))
                  .Append(" rot ").Append(g.transform.eulerAngles.ToString("F0"))
                  .Append(" scl ").Append(g.transform.lossyScale.ToString("F2"));
                if (one == null) { sb.Append(" no tile | "); return; }
                sb.Append(" tile lp ").Append(one.transform.localPosition.ToString("F3"))
                  .Append(" lr ").Append(one.transform.localEulerAngles.ToString("F0"))
                  .Append(" y ").Append(one.transform.position.y.ToString("F3"));
                foreach (var c in one.GetComponentsInChildren<Collider>(true))
                {
                    sb.Append(" col ").Append(c.GetType().Name).Append(" on ").Append(c.gameObject.name).Append(" b ").Append(c.bounds.min.y.ToString("F3")).Append("..").Append(c.bounds.max.y.ToString("F3"));
                    // TryCast reads the Il2Cpp collider as a BoxCollider; it is null for other
                    // collider types.
                    var bc = c.TryCast<BoxCollider>();
                    if (bc != null) sb.Append(" c ").Append(bc.center.ToString("F3")).Append(" s ").Append(bc.size.ToString("F3"));
                    sb.Append(" child lp ").Append(c.transform.localPosition.ToString("F3"));
                }
                sb.Append(" | ");
            }
            One("base", Base(p));
            if (Layers.TryGetValue(code, out var map)) foreach (var l in map.Values) One("L" + l.Key, l.G);
            return sb.ToString();
        }

        /// <summary>
        /// Lists every property, with a star for owned ones, and its base grid position and size
        /// when it has one.
        /// </summary>
        public static string DevProps()
        {
            var sb = new StringBuilder();
            var list = Property.Properties;
            for (var i = 0; list != null && i < list.Count; i++)
            {
                var p = list[i];
                if (p == null) continue;
                var g = Base(p);
                sb.Append(p.PropertyCode).Append(p.IsOwned ? "*" : "").Append(' ');
                if (g != null) sb.Append(g.transform.position.ToString("F0")).Append(' ').Append(g.Width).Append('x').Append(g.Height);
                sb.Append(" | ");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Marks a property as owned through the game, then reports its ownership and base grid.
        /// </summary>
        public static string DevOwn(string code)
        {
            var p = Find(code);
            if (p == null) return "no property " + code;
            try { p.SetOwned(); }
            catch (Exception e) { return "SetOwned: " + e.Message; }
            var g = Base(p);
            return code + " owned " + p.IsOwned + (g != null ? " grid " + g.transform.position.ToString("F1") + " yaw " + g.transform.eulerAngles.y.ToString("F0") + " " + g.Width + "x" + g.Height : "");
        }

        /// <summary>
        /// Lists owned properties with their base grid position, yaw and size.
        /// </summary>
        public static string DevOwned()
        {
            var sb = new StringBuilder();
            var list = Property.OwnedProperties;
            for (var i = 0; list != null && i < list.Count; i++)
            {
                var p = list[i];
                if (p == null) continue;
                var g = Base(p);
                sb.Append(p.PropertyCode).Append(' ');
                if (g != null) sb.Append("grid ").Append(g.transform.position.ToString("F1")).Append(" yaw ").Append(g.transform.eulerAngles.y.ToString("F0")).Append(' ').Append(g.Width).Append('x').Append(g.Height);
                sb.Append(" | ");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Summarises every layer of every property as its height and tile count.
        /// </summary>
        public static string Info()
        {
            var sb = new StringBuilder();
            foreach (var kv in Layers) foreach (var l in kv.Value.Values) sb.Append(kv.Key).Append(" y ").Append((l.Key / 20f).ToString("F2")).Append(" tiles ").Append(l.Tiles.Count).Append("; ");
            return sb.Length > 0 ? sb.ToString() : "no layers";
        }
    }
}
