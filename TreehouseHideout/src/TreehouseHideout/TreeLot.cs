/*
 * Offers a treehouse for sale near the RV property, built once per load and kept in the same place
 * afterwards. Load and Save store ownership and a "host was told" flag in one saved string;
 * QueueBuild arms a delayed build that Tick fires and retries, and Build either restores a saved
 * spot or searches with Find before placing the model and a for-sale sign. Update runs every frame
 * once data is ready: it calls Apply to bring the build area, shelter and sign in line with
 * ownership, then sets a hint and starts Climb or Buy on the use key. Gui draws that hint, and
 * Reset clears the shared static state so the next load starts fresh.
 */
using System;
using System.Collections;
using System.Globalization;
using MelonLoader;
using UnityEngine;
using ElleFen;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Property;
using Il2CppScheduleOne.DevUtilities;
using Il2CppTMPro;

namespace TreehouseHideout
{
    // A treehouse you can buy, placed on level open ground behind the RV, with a for-sale sign
    // out front and a ladder up to the deck once it is yours.
    internal static class TreeLot
    {
        /// <summary>
        /// Compared with bank plus cash, and shown on the sign and in hints with thousands
        /// separators, e.g. "$30,000".
        /// </summary>
        internal const float Price = 30000f;
        // Height of the deck above the root, where the ladder arrives.
        internal const float DeckTop = 15f;
        /// <summary>
        /// The saved value is "1" or "0" for ownership followed by "t" once the host has been told,
        /// e.g. "1t" loads as owned and told.
        /// </summary>
        private const string OwnedKey = "TreehouseHideoutOwned";
        // The spot found on the first build, so every later load puts it in the same place.
        private const string SpotKey = "TreehouseHideoutSpot";
        /// <summary>
        /// One key shared by the tree clearing, build area, shelter and prop registration, so Reset
        /// can remove each of them by the same code.
        /// </summary>
        internal const string Code = "th_hideout";

        /// <summary>
        /// Root is the parent of the model and the sign; it is null before Build and after Reset,
        /// Ground ignores its colliders, and OnDeck and InCabin measure in its local space.
        /// </summary>
        public static GameObject Root;
        public static bool Owned, Built;
        /// <summary>
        /// _area and _shelter record what Apply has already registered, so it only adds or removes
        /// on a change; _told limits the host notice to once per save.
        /// </summary>
        private static bool _told, _area, _shelter;
        /// <summary>
        /// World point near the sign, set once by MakeSign; it is the centre of the 3 m buy radius
        /// and the target of the sign teleport.
        /// </summary>
        private static Vector3 _sign;
        private static GameObject _signGo;
        private static TextMeshPro _signText;
        /// <summary>
        /// Rebuilt by every Update and drawn by Gui; null means no hint.
        /// </summary>
        private static string _hint;
        /// <summary>
        /// Read by the dev helpers; Build and Tick's exception handler overwrite it.
        /// </summary>
        internal static string Why = "not built yet";

        /// <summary>
        /// Any exception while reading a balance counts as zero, so a failing money call makes the
        /// house look unaffordable instead of throwing. A negative bank counts as zero too, as the
        /// payment takes nothing from it.
        /// </summary>
        private static float Bank { get { try { return Mathf.Max(S1API.Money.Money.GetOnlineBalance(), 0f); } catch { return 0f; } } }
        private static float Cash { get { try { return S1API.Money.Money.GetCashBalance(); } catch { return 0f; } } }

        public static void Load()
        {
            // Cleared first so a save with no value, or one that fails to read, starts unowned and
            // untold.
            Owned = false; _told = false;
            try
            {
                string s = FortifyApi.GetData(OwnedKey);
                // Only the first character decides ownership, and a "t" anywhere sets told,
                // matching what Save writes.
                if (!string.IsNullOrEmpty(s)) { Owned = s.StartsWith("1"); _told = s.Contains("t"); }
            }
            catch { }
        }

        public static void Save()
        {
            // Writes, for example, "0t" for an unowned house whose notice has been shown.
            try { FortifyApi.SetData(OwnedKey, (Owned ? "1" : "0") + (_told ? "t" : "")); } catch { }
        }

        private static float _buildAt = -1f;
        /// <summary>
        /// The build waits 12 s of unscaled time, and the attempt count restarts so Tick allows a
        /// fresh six tries.
        /// </summary>
        public static void QueueBuild() { _buildAt = Time.unscaledTime + 12f; _tries = 0; }

        public static void Reset()
        {
            // Destroying Root also takes the model and sign with it, so only the references are
            // cleared below.
            try { if (Root != null) UnityEngine.Object.Destroy(Root); } catch { }
            Root = null; Built = false; _area = false; _shelter = false;
            // Setting _buildAt to -1 cancels a queued build; clearing _climbing keeps Update from
            // staying blocked if a climb was under way.
            _signGo = null; _signText = null; _buildAt = -1f; _climbing = false;
            // Each registration is removed by the shared code; a failing removal is ignored.
            try { FortifyApi.RemoveBuildArea(Code); } catch { }
            try { FortifyApi.RemoveShelter(Code); } catch { }
            try { FortifyApi.RemoveTreeClearing(Code); } catch { }
        }

        /// <summary>
        /// Linear scan of all properties for the code "rv"; returns null when there is none or the
        /// scan throws.
        /// </summary>
        private static Property Rv()
        {
            try
            {
                var list = Property.Properties;
                for (int i = 0; list != null && i < list.Count; i++)
                    if (list[i] != null && list[i].PropertyCode == "rv") return list[i];
            }
            catch { }
            return null;
        }

        // Road / street by the collider's or its parent's name - the spot has to not be IN one.
        private static bool IsRoad(Collider c)
        {
            if (c == null) return false;
            // Name and parent name are joined lower-case, e.g. a collider "Mesh" under "Road_04"
            // gives "mesh/road_04", which matches.
            string nm = (c.name ?? "").ToLowerInvariant();
            Transform pp = c.transform.parent;
            string pn = pp != null ? (pp.name ?? "").ToLowerInvariant() : "";
            string ch = nm + "/" + pn;
            // Plain substring tests, so any name containing one of these words counts, e.g.
            // "driveway" through "drive".
            return ch.Contains("road") || ch.Contains("street") || ch.Contains("asphalt")
                || ch.Contains("sidewalk") || ch.Contains("curb") || ch.Contains("path")
                || ch.Contains("drive") || ch.Contains("intersection")
                || ch.Contains("pavement") || ch.Contains("parking");
        }

        // Scenery is not ground: a ray that lands on a tree trunk or a rock must not count as a
        // level spot, so the name of what was hit (and its parent and root) is checked.
        private static bool IsTreeish(Collider c)
        {
            // A null collider counts as scenery, so Ground and Find skip it.
            if (c == null) return true;
            // A road is never scenery, though "street" holds "tree".
            if (IsRoad(c)) return false;
            Transform p = c.transform.parent, r = c.transform.root;
            // The root name is included too, so a collider nested deep inside a tree prefab still
            // matches.
            string nm = (c.name + "/" + (p != null ? p.name : "") + "/" + (r != null ? r.name : "")).ToLowerInvariant();
            nm = nm.Replace("street", "");
            return nm.Contains("tree") || nm.Contains("pine") || nm.Contains("oak") || nm.Contains("bush")
                || nm.Contains("shrub") || nm.Contains("leaf") || nm.Contains("foliage") || nm.Contains("grass")
                || nm.Contains("rock") || nm.Contains("fern") || nm.Contains("plant");
        }

        /// <summary>
        /// True only when the Il2Cpp cast to TerrainCollider succeeds; any failure counts as not
        /// terrain.
        /// </summary>
        private static bool Terr(Collider c) { try { return c != null && c.TryCast<TerrainCollider>() != null; } catch { return false; } }

        /// <summary>
        /// Casts from 60 m above the point down 140 m, so it reaches 80 m below, and returns the
        /// nearest surface that is neither scenery nor part of Root.
        /// </summary>
        private static bool Ground(Vector3 at, out Vector3 hit, out Collider col)
        {
            hit = at; col = null;
            // RaycastAll does not sort its hits, hence the search for the smallest distance below.
            var rs = Physics.RaycastAll(new Vector3(at.x, at.y + 60f, at.z), Vector3.down, 140f, ~0, QueryTriggerInteraction.Ignore);
            float best = float.MaxValue;
            foreach (var r in rs)
            {
                if (r.collider == null) continue;
                // Something sitting on the map without being map (a tree trunk) is skipped.
                if (IsTreeish(r.collider) && !Terr(r.collider)) continue;
                // Our own build is not ground either - take what is underneath it.
                if (Root != null && r.collider.transform.IsChildOf(Root.transform)) continue;
                // Distance is measured from the ray origin above, so the highest accepted surface
                // wins.
                if (r.distance < best) { best = r.distance; hit = r.point; col = r.collider; }
            }
            // False when nothing was hit or every hit was skipped; hit then stays at the probe
            // point.
            return col != null;
        }

        /// <summary>
        /// True while a Climb coroutine runs; Update returns early then, so no hint shows and no
        /// second climb starts.
        /// </summary>
        static bool _climbing;
        /// <summary>
        /// Counts Tick's build attempts since the last QueueBuild.
        /// </summary>
        static int _tries;

        // Find a spot that is level all round, clear above it, not on a road and not inside or
        // right against the RV - preferring close spots that lie away from the nearby roads.
        private static bool Find(Vector3 c, out Vector3 spot, out float yaw)
        {
            spot = Vector3.zero; yaw = 0f;

            // Which way the roads are: every direction that meets a road within 34 m pulls this
            // mean towards it, weighted by how close the road is.
            float inX = 0, inZ = 0;
            // 36 directions 10° apart; along each, probes at 8, 12 … 32 m stop at the first road
            // and add dir/d, e.g. a road 8 m north adds 0.125 to inZ and one at 32 m about 0.031.
            for (int i = 0; i < 36; i++)
            {
                for (float d = 8f; d <= 34f; d += 4f)
                {
                    Vector3 dir = Quaternion.Euler(0f, i * 10f, 0f) * Vector3.forward;
                    Vector3 hit; Collider col;
                    if (Ground(c + dir * d, out hit, out col) && IsRoad(col))
                    { inX += dir.x / d; inZ += dir.z / d; break; }
                }
            }

            // land points away from the weighted road direction; when the sum is near zero (no
            // roads found) it falls back to world -Z.
            Vector3 land = inX * inX + inZ * inZ > 0.0001f ? -(new Vector3(inX, 0f, inZ)).normalized : Vector3.back;
            float best = float.MaxValue;
            // The RV's own extent, so a spot inside it or right against it is thrown out.
            Bounds rvb = new Bounds(c, Vector3.zero);
            try
            {
                var rv = Rv();
                if (rv != null) foreach (var rr in rv.GetComponentsInChildren<Renderer>()) rvb.Encapsulate(rr.bounds);
            }
            catch { }

            // Rings stepping out from the RV, each testing 48 directions.
            for (float d = 16f; d <= 48f; d += 2f)
            {
                for (int i = 0; i < 48; i++)
                {
                    Vector3 dir = Quaternion.Euler(0, i * 7.5f, 0) * Vector3.forward;
                    Vector3 at = c + dir * d;
                    Vector3 hit; Collider col;
                    if (!Ground(at, out hit, out col)) continue;
                    // Reject ON the road itself, not just near it.
                    if (IsRoad(col)) continue;
                    // Roughly the same height as the RV.
                    if (hit.y < c.y - 4f || hit.y < -1f || Mathf.Abs(hit.y - c.y) > 6f) continue;
                    // The whole footprint: a spot whose sides hang over the edge of a hill is not
                    // level, it is just flat in the middle.
                    float top = hit.y, bot = hit.y; bool flat = true;
                    // A 3×3 grid from -2.5 to 2.5 in x and -3 to 2.5 in z, in world axes, not
                    // turned by the final yaw.
                    float[][] fx = { new[]{-2.5f, -3f}, new[]{-2.5f, 0f}, new[]{-2.5f, 2.5f},
                        new[]{0f, -3f}, new[]{0f, 0f}, new[]{0f, 2.5f}, new[]{2.5f, -3f}, new[]{2.5f, 0f}, new[]{2.5f, 2.5f} };
                    foreach (var p in fx)
                    {
                        Vector3 fh; Collider fc;
                        // A probe that finds no ground, or lands on a road, rejects the whole
                        // candidate.
                        if (!Ground(at + new Vector3(p[0], 0f, p[1]), out fh, out fc) || IsRoad(fc)) { flat = false; break; }
                        top = Mathf.Max(top, fh.y); bot = Mathf.Min(bot, fh.y);
                    }
                    // The height spread over the centre and nine probes must stay within 1.1 m;
                    // heights from 10.0 to 11.2 fail.
                    if (!flat || top - bot > 1.1f) continue;
                    // Nothing standing in the volume the house will take.
                    foreach (var k in Physics.OverlapBox(new Vector3(at.x, hit.y + 9f, at.z), new Vector3(8.5f, 8.5f, 8.5f), Quaternion.identity, ~0, QueryTriggerInteraction.Ignore))
                    {
                        if (k == null || Terr(k) || IsTreeish(k)) continue;
                        // A collider blocks when its top reaches 0.7 m above the ground, unless it
                        // is the ground collider or one of its children; terrain and scenery were
                        // skipped above.
                        if (k.bounds.max.y >= hit.y + 0.7f && !k.transform.IsChildOf(col.transform) && k != col) { flat = false; break; }
                    }
                    if (!flat) continue;
                    Bounds near = rvb;
                    // Expand grows the size, so each side moves out by half: 8 m horizontally and
                    // 20 m vertically.
                    near.Expand(new Vector3(16f, 40f, 16f));
                    // Tested at the RV's height, so only the horizontal extent decides; rings
                    // start at 16 m, so a large RV box rejects the nearest rings in some
                    // directions.
                    if (near.Contains(new Vector3(at.x, c.y, at.z))) continue;
                    // Closer is better, away from the roads is better, flatter is better.
                    float ang = Vector3.Angle(dir, land);
                    // Lower wins: d = 20, 30° off land and 0.5 m spread gives 12 + 7.5 + 4 = 23.5,
                    // while d = 16 pointing straight at the roads gives 9.6 + 45 = 54.6.
                    float sc = d * 0.6f + ang * 0.25f + (top - bot) * 8f;
                    if (sc < best)
                    {
                        // The stored spot is the centre ground hit, not an average over the
                        // footprint.
                        best = sc; spot = hit;
                        // Face away from the RV.
                        yaw = Quaternion.LookRotation(new Vector3(at.x - c.x, 0, at.z - c.z)).eulerAngles.y;
                    }
                }
            }
            // best keeps its start value only when no candidate passed every test.
            if (best == float.MaxValue) return false;
            return true;
        }

        // Called from the client tick - re-seeded every load.
        public static void Tick()
        {
            // Waits until unscaled time passes _buildAt and a local player exists; a negative
            // _buildAt means nothing is queued.
            if (_buildAt > 0f && Time.unscaledTime > _buildAt && Il2CppScheduleOne.PlayerScripts.Player.Local != null)
            {
                // Cleared before Build so a throwing build does not fire every tick; the line
                // below re-arms it.
                _buildAt = -1f;
                _tries++;
                try { Build(); }
                catch (System.Exception ex) { Why = ex.Message; TreeCore.Log.Warning("Treehouse Hideout: " + ex.Message); }
                // Up to six attempts, 15 s apart after the first at 12 s; a Build that returned
                // without building is retried too.
                if (!Built && _tries < 6) _buildAt = Time.unscaledTime + 15f;
            }
        }

        public static void Build()
        {
            // Stops a second call from creating a second Root.
            if (Built) return;
            var rv = Rv();
            if (rv == null) { Why = "no RV in this world"; TreeCore.Log.Msg("Treehouse Hideout: no RV in this world, so no treehouse."); return; }

            Vector3 rvPos = rv.transform.position;
            bool restored = false; Vector3 spot = Vector3.zero; float yaw = 0f;
            // A spot this world already found and saved, so every load does not redo the search.
            try
            {
                string sv = FortifyApi.GetData(SpotKey);
                if (!string.IsNullOrEmpty(sv))
                {
                    // Expects "x,y,z,yaw" as written below; a malformed value throws into the
                    // catch, restored stays false and the search runs.
                    string[] p = sv.Split(',');
                    spot = new Vector3(float.Parse(p[0], CultureInfo.InvariantCulture), float.Parse(p[1], CultureInfo.InvariantCulture), float.Parse(p[2], CultureInfo.InvariantCulture));
                    yaw = float.Parse(p[3], CultureInfo.InvariantCulture);
                    restored = true;
                }
            }
            catch { }
            if (!restored && !Find(rvPos, out spot, out yaw))
            {
                Why = "no open ground behind the RV";
                TreeCore.Log.Msg("Treehouse Hideout: no open, level ground behind the RV.");
                return;
            }
            if (!restored)
            {
                // Two decimals for position and one for yaw, in invariant culture so the parse
                // above reads it back in any locale.
                try { FortifyApi.SetData(SpotKey, string.Format(CultureInfo.InvariantCulture, "{0:F2},{1:F2},{2:F2},{3:F1}", spot.x, spot.y, spot.z, yaw)); } catch { }
            }

            // Removes trees around the spot and keeps them from growing back in it.
            try { FortifyApi.AddTreeClearing(Code, spot, 11f); } catch { }

            Root = new GameObject("TreehouseHideout");
            // Root sits 6 cm below the found ground point.
            Root.transform.position = spot - Vector3.up * 0.06f;
            // Only yaw is applied, so the model stays upright whatever the slope.
            Root.transform.rotation = Quaternion.Euler(0, yaw, 0);

            // The whole thing comes from one model (Model3d); this function only finds ground
            // and instantiates.
            {
                // The instance is reset to Root's origin and rotation, so the model's own layout
                // is measured from the found spot.
                var inst = Model3d.Build();
                inst.transform.SetParent(Root.transform, false);
                inst.transform.localPosition = Vector3.zero;
                inst.transform.localRotation = Quaternion.identity;
                inst.SetActive(true);
            }

            MakeSign(Root.transform);
            Built = true;
            Why = "built";

            // Runs only when TreeCore.PropsOn; Root and ownership are passed as callbacks, so a
            // destroyed Root reads as null and later purchases are seen.
            if (TreeCore.PropsOn) try { Schedule2.Game.PropKit.Register(Code, "Treehouse Hideout", () => Root ? Root.transform : null, new Vector3(0f, 15.03f, -0.5f), 10.8f, 11.8f, () => Owned, 3f, false); } catch (System.Exception ex) { TreeCore.Log.Warning("Treehouse Hideout property: " + ex.Message); }

            TreeCore.Log.Msg("Treehouse Hideout: built behind the RV at " + spot.ToString("F0") + (Owned ? " (yours)." : " (for sale, $" + Price.ToString("N0") + ")."));
        }

        private static void MakeSign(Transform root)
        {
            // Materials are looked up by name, with RGB colours in the 0–1 range.
            var woodK = FortifyApi.Mat("th_signpost", new Color(0.33f, 0.22f, 0.13f), 0.00f, 0.20f);
            var boardK = FortifyApi.Mat("th_signboard", new Color(0.95f, 0.93f, 0.86f), 0.00f, 0.25f);
            var bandK = FortifyApi.Mat("th_signband", new Color(0.18f, 0.36f, 0.20f), 0.00f, 0.30f);
            var sign = new GameObject("ForSale");
            sign.transform.SetParent(root, false);
            // In Root's local space, 2.6 m to the side and 3.6 m along -Z, turned half round.
            sign.transform.localPosition = new Vector3(2.6f, 0, -3.6f);
            sign.transform.localRotation = Quaternion.Euler(0, 180, 0);
            _signGo = sign;

            // Two posts, the board and a coloured band along its top.
            FortifyApi.Part(sign.transform, PrimitiveType.Cube, new Vector3(-0.9f, 0.9f, 0f), new Vector3(0.12f, 1.8f, 0.12f), woodK);
            FortifyApi.Part(sign.transform, PrimitiveType.Cube, new Vector3(0.9f, 0.9f, 0f), new Vector3(0.12f, 1.8f, 0.12f), woodK);
            FortifyApi.Part(sign.transform, PrimitiveType.Cube, new Vector3(0f, 1.55f, 0f), new Vector3(2.1f, 1.05f, 0.06f), boardK, null, true, "Board");
            FortifyApi.Part(sign.transform, PrimitiveType.Cube, new Vector3(0f, 1.98f, 0.035f), new Vector3(2.1f, 0.2f, 0.01f), bandK);

            // The board is thin on Z, so the text is a child facing -Z.
            _signText = Text(sign.transform, "FOR SALE\nTREEHOUSE HIDEOUT\n<size=70%>$" + Price.ToString("N0") + "</size>", new Vector3(0f, 1.5f, 0.04f), new Vector2(1.9f, 0.85f), new Color(0.12f, 0.12f, 0.14f));
            // Computed once here, 1 m up and 0.7 m along the sign's local Z; it follows Root only
            // while Root does not move.
            _sign = sign.transform.TransformPoint(new Vector3(0, 1f, 0.7f));
            // A save that already owns the house hides the sign from the start.
            try { sign.SetActive(!Owned); } catch { }
        }

        private static TextMeshPro Text(Transform parent, string text, Vector3 local, Vector2 size, Color col)
        {
            try
            {
                var go = new GameObject("Text");
                go.transform.SetParent(parent, false);
                go.transform.localPosition = local;
                go.transform.localRotation = Quaternion.Euler(0, 180, 0);   // face -Z, same as the board
                var t = go.AddComponent<TextMeshPro>();
                t.text = text;
                // Auto-sizing between 0.3 and 4 lets the three lines fit the given rect, 1.9 ×
                // 0.85 for the sign.
                t.enableAutoSizing = true; t.fontSizeMin = 0.3f; t.fontSizeMax = 4f;
                t.alignment = TextAlignmentOptions.Center;
                t.color = col;
                t.fontStyle = FontStyles.Bold;
                t.textWrappingMode = TextWrappingModes.Normal;
                t.rectTransform.sizeDelta = size;
                // Builds the text mesh at once instead of waiting for TextMeshPro's own update.
                t.ForceMeshUpdate();
                return t;
            }
            catch (System.Exception ex) { TreeCore.Log.Msg("Treehouse Hideout: sign text skipped (" + ex.Message + ")."); return null; }
        }

        // Where an owner may build: on the deck, in the treehouse's local space.
        public static bool OnDeck(Vector3 p)
        {
            if (Root == null) return false;
            Vector3 l = Root.transform.InverseTransformPoint(p);
            // An 11 m wide, 12 m deep box from just under DeckTop to 19 m; local (3, 15.5, -6)
            // passes.
            return Mathf.Abs(l.x) < Model3d.DeckX && l.z > Model3d.DeckZ0 && l.z < Model3d.DeckZ1 && l.y > 14.6f && l.y < 19f;
        }
        public static bool InCabin(Vector3 p)
        {
            if (Root == null) return false;
            Vector3 l = Root.transform.InverseTransformPoint(p);
            // An 8 × 8 m square round the root up to 17.75 m, so every cabin point is also on the
            // deck.
            return Mathf.Abs(l.x) < 4f && Mathf.Abs(l.z) < 4f && l.y > 14.6f && l.y < 17.75f;
        }

        private static void Apply()
        {
            // Apply runs every Update, so comparing with _area registers or removes the build area
            // only on a change.
            bool want = Owned && Built;
            if (want != _area)
            {
                _area = want;
                try { if (want) FortifyApi.AddBuildArea(Code, OnDeck, Root.transform); else FortifyApi.RemoveBuildArea(Code); } catch { }
            }
            // The shelter is added once the house is built, owned or not, and only Reset removes
            // it.
            if (Built && !_shelter) { _shelter = true; try { FortifyApi.AddShelter(Code, InCabin); } catch { } }
            // The sale sign only shows while it is for sale.
            try { if (_signGo != null && _signGo.activeSelf == Owned) _signGo.SetActive(!Owned); } catch { }
        }

        // ---- purchase ----------------------------------------------------------------------
        public static string Buy()
        {
            // Built is false until a house has been placed in this world.
            if (!Built) return "Load a save first.";
            if (Owned) return "You already own it.";
            float bank = Bank, cash = Cash;
            // Bank 20,000 and cash 8,000 give 28,000, short of 30,000, and the reply quotes that
            // total.
            if (bank + cash < Price) return "The Treehouse Hideout costs $" + Price.ToString("N0") + ". You have $" + (bank + cash).ToString("N0") + ".";
            // With bank 20,000 and cash 15,000 the bank pays 20,000 and cash drops by 10,000; when
            // the bank covers the price, cash is untouched.
            try
            {
                // Take it from the bank first, then the pocket.
                if (bank >= Price) S1API.Money.Money.CreateOnlineTransaction("Treehouse Hideout", -Price, 1f, "Bought the Treehouse Hideout");
                else { if (bank > 0f) S1API.Money.Money.CreateOnlineTransaction("Treehouse Hideout", -bank, 1f, "Bought the Treehouse Hideout"); S1API.Money.Money.ChangeCashBalance(-(Price - bank), true, true); }
            }
            catch (System.Exception ex) { TreeCore.Log.Warning("Treehouse Hideout: payment failed: " + ex.Message); return "Payment failed."; }
            // Ownership is set only after the payment calls return, so a thrown payment leaves the
            // house unowned.
            Owned = true; Save(); Apply();
            FortifyApi.Notify("Treehouse Hideout is yours", "Climb the ladder. Beds, storage and your other items place on the deck and in the cabin like any property.");
            return "Bought.";
        }

        // Once-per-save notice for the host, the hints at the ladder and the sign, climbing and buying.
        public static void Update()
        {
            // Cleared first so every early return leaves no hint.
            _hint = null;
            // Nothing runs until FortifyApi.DataReady, so Apply and the notice's Save wait for the
            // saved data.
            if (!Built || !FortifyApi.DataReady || Root == null) return;
            Apply();

            var me = Player.Local;
            // No hint or new climb while a climb is in progress.
            if (me == null || _climbing) return;
            Vector3 pp = me.transform.position;
            Transform rt = Root.transform;

            // The host is told once, the first time they are anywhere near it.
            if (!_told && FortifyApi.IsHost && Vector3.Distance(pp, rt.position) < 45f && !Owned)
            {
                _told = true; Save();
                FortifyApi.Notify("Treehouse Hideout", "A treehouse out behind the RV is for sale, $" + Price.ToString("N0") + ". Buy it at the sign by the trunk.");
            }

            // On the ground at the ladder foot or on the deck at its top - nothing else.
            Vector3 climbFoot = rt.TransformPoint(new Vector3(0f, 0f, -1.5f)), climbTop = rt.TransformPoint(new Vector3(0f, DeckTop, -1.6f));
            // rel is in Root's local space, so the height tests follow the house, not world y.
            Vector3 rel = rt.InverseTransformPoint(pp);
            // Horizontal distance only: within 1.5 m of the ladder foot and below 3 m local
            // height.
            bool onFoot = new Vector2((pp.x - climbFoot.x), (pp.z - climbFoot.z)).magnitude < 1.5f && rel.y < 3f;
            // Within 1.6 m of the top in 3D and above 14.5 m local, so a player on the ground
            // under the deck never matches.
            bool onDeck = Vector3.Distance(pp, climbTop) < 1.6f && rel.y > 14.5f;
            // The foot is checked first, so the deck and sign branches run only away from it.
            if (onFoot)
            {
                if (!Owned) { _hint = FortifyApi.IsGuest ? "Treehouse Hideout: $" + Price.ToString("N0") + ". The host can buy it at the sign." : "Treehouse Hideout: $" + Price.ToString("N0") + ". Buy it at the sign first."; return; }
                _hint = "[" + FortifyApi.UseKey + "] Climb the ladder up to the treehouse";
                // The climb ends at 15.1 m, 0.1 m above DeckTop.
                if (FortifyApi.KeyDown(FortifyApi.UseKey)) MelonCoroutines.Start(Climb(climbFoot, rt.TransformPoint(new Vector3(0f, 15.1f, -1.6f)), true));
            }
            else if (onDeck)
            {
                _hint = "[" + FortifyApi.UseKey + "] Climb down the ladder";
                // Starts 0.1 m above the top and ends 8 cm above the foot.
                if (FortifyApi.KeyDown(FortifyApi.UseKey)) MelonCoroutines.Start(Climb(climbTop + Vector3.up * 0.1f, climbFoot + Vector3.up * 0.08f, false));
            }
            else
            {
                // Sign hints only for an unowned house, within 3 m of the sign point.
                if (Owned || Vector3.Distance(pp, _sign) > 3f) return;
                if (FortifyApi.IsGuest) _hint = "Treehouse Hideout: $" + Price.ToString("N0") + ". The host can buy it.";
                else
                {
                    // Buy repeats its own checks, so this total only chooses the hint text.
                    float tot = Bank + Cash;
                    if (tot < Price) _hint = "Treehouse Hideout: $" + Price.ToString("N0") + " (you have $" + tot.ToString("N0") + ")";
                    else { _hint = "[" + FortifyApi.UseKey + "] Buy the Treehouse Hideout ($" + Price.ToString("N0") + ")"; if (FortifyApi.KeyDown(FortifyApi.UseKey)) Buy(); }
                }
            }
        }

        // The ladder is a scripted move: the player is teleported along the path frame by frame,
        // mostly vertical with a short step on or off at the top.
        private static IEnumerator Climb(Vector3 from, Vector3 to, bool up)
        {
            // Cleared again on every exit, including the early one below.
            _climbing = true;
            var mv = PlayerSingleton<PlayerMovement>.Instance;
            if (mv == null) { _climbing = false; yield break; }
            float dur = 2.2f, t0 = Time.time;
            // The point 1.6 m below the deck end, straight above the ground end; going up from y 0
            // to 15.1 it lies at y 13.5 over the foot.
            Vector3 ladderTop = up ? new Vector3(from.x, to.y - 1.6f, from.z) : new Vector3(to.x, from.y - 1.6f, to.z);
            while (true)
            {
                // Uses scaled Time.time, so the 2.2 s climb follows the game's time scale.
                float p = Mathf.Clamp01((Time.time - t0) / dur);
                Vector3 v;
                // Going up, the first 85% (about 1.87 s) rises straight to ladderTop and the last
                // 15% steps onto the deck; going down mirrors it.
                if (up) v = p < 0.85f ? Vector3.Lerp(from, ladderTop, p / 0.85f) : Vector3.Lerp(ladderTop, to, (p - 0.85f) / 0.15f);
                else    v = p < 0.15f ? Vector3.Lerp(from, ladderTop, p / 0.15f) : Vector3.Lerp(ladderTop, to, (p - 0.15f) / 0.85f);
                // A failing teleport is skipped and the loop still runs to the end.
                try { mv.Teleport(v, true); } catch { }
                // The last pass teleports at p = 1, so the player ends exactly at the target.
                if (p >= 1f) break;
                yield return null;
            }
            _climbing = false;
        }

        /// <summary>
        /// Shows the hint Update left; nothing when it is null.
        /// </summary>
        public static void Gui() { if (_hint != null) FortifyApi.Hint(_hint); }

        // ---- dev helpers (/dev th ...) ----
        public static string DevInfo()
        {
            // Why tells which step stopped the build.
            if (!Built) return "not built: " + Why;
            return "at " + Root.transform.position.ToString("F1") + " yaw " + Root.transform.eulerAngles.y.ToString("F0") + " owned " + Owned + " sign " + _sign.ToString("F1");
        }

        public static string DevGo(string where)
        {
            if (!Built) return "not built: " + Why;
            var p = PlayerSingleton<PlayerMovement>.Instance;
            if (p == null) return "no player";
            Transform r = Root.transform;
            // "deck" and "foot" go to fixed local points; any other word goes to the sign point,
            // moved 0.5 m further from the root.
            Vector3 v = where == "deck" ? r.TransformPoint(new Vector3(2.5f, 15.1f, -5.4f))
                     : where == "foot" ? r.TransformPoint(new Vector3(0, 0.1f, -1.5f))
                     : _sign + (_sign - r.position).normalized * 0.5f;   // a little in front of the board
            p.Teleport(v, true);
            return "at " + where + " " + v.ToString("F1");
        }

        // Drive the ladder climb with the same coroutine the prompt runs; "1" climbs up, anything else down.
        public static string DevClimb(string up)
        {
            if (!Built) return "not built";
            Transform r = Root.transform;
            Vector3 foot = r.TransformPoint(new Vector3(0f, 0f, -1.5f));
            Vector3 top = r.TransformPoint(new Vector3(0f, DeckTop, -1.6f));
            // Same endpoints as the climb Update starts.
            if (up == "1") MelonCoroutines.Start(Climb(foot, r.TransformPoint(new Vector3(0f, 15.1f, -1.6f)), true));
            else MelonCoroutines.Start(Climb(top + Vector3.up * 0.1f, foot + Vector3.up * 0.08f, false));
            return "climbing " + (up == "1" ? "up" : "down");
        }

        // A fixed camera view of the build; "end" turns it off.
        public static string DevView(string which)
        {
            if (!Built) return "not built";
            Transform r = Root.transform;
            if (which == "end") { FortifyApi.DevViewEnd(); return "view off"; }
            // "rv" looks from 30 m along local -Z; an unknown word gives a wide view from (-22,
            // 14, -22).
            Vector3 cam = which == "rv" ? r.TransformPoint(new Vector3(6f, 6f, -30f))
                        : which == "deck" ? r.TransformPoint(new Vector3(5.5f, 16.7f, -6f))
                        : which == "cabin" ? r.TransformPoint(new Vector3(-2.3f, 16.6f, 2.3f))
                        : r.TransformPoint(new Vector3(-22f, 14f, -22f));
            Vector3 look = which == "deck" ? r.TransformPoint(new Vector3(-2f, 16f, 2f))
                         : which == "cabin" ? r.TransformPoint(new Vector3(1.5f, 15.8f, -2f))
                         : r.TransformPoint(new Vector3(0, 10f, 0));
            FortifyApi.DevView(cam, look);
            return "view " + which;
        }
        /// <summary>
        /// Sets ownership without payment or Save, so it is lost on reload unless saved elsewhere;
        /// Apply syncs the build area and sign.
        /// </summary>
        public static string DevOwn(string on) { Owned = on == "1"; Apply(); return "owned " + Owned; }
    }
}
