/*
 * Maintains trigger boxes, each carrying a basic enclosure, under one weather enclosure that is
 * registered once with the scene's environment manager. Tick is polled. At most every two seconds
 * it hashes the piece positions, and it rebuilds every cell only when that hash changes or the
 * root is gone. Reset must run on a scene change, since it drops references to objects the old
 * scene owned. Rain, Cover, Vanilla and Probe return diagnostic text; only Rain changes anything,
 * and only the weather.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime;
using UnityEngine;
using Il2CppScheduleOne.Core.Weather;
using Il2CppScheduleOne.Weather;
using System.Text;

namespace HouseBuilder
{
    /// <summary>
    /// One invisible weather enclosure cell per base piece that has a roof piece above it,
    /// so the weather stays out of built rooms.
    /// </summary>
    internal static class Shelter
    {
        /// <summary>
        /// Every object made by the last rebuild, cells and lids alike. Each rebuild destroys and
        /// refills it.
        /// </summary>
        static readonly List<GameObject> Cells = new List<GameObject>();
        const int CellLayer = 19;
        static GameObject _root;
        static WeatherEnclosure _we;
        /// <summary>
        /// Signature of the last layout that was built; the root check in Tick also forces the
        /// first build.
        /// </summary>
        static long _sig = -1;
        static float _next;
        /// <summary>
        /// Whether _we has been handed to the environment manager.
        /// </summary>
        static bool _registered;

        /// <summary>
        /// Lets callers skip gathering pieces until Tick would actually run.
        /// </summary>
        internal static bool Due => Time.unscaledTime >= _next;
        internal static int Count => Cells.Count;

        /// <summary>
        /// Clears references only; nothing is destroyed here. The next Tick then builds a fresh
        /// root and registers it again.
        /// </summary>
        internal static void Reset()
        {
            _root = null;
            _we = null;
            Cells.Clear();
            _sig = -1;
            _next = 0f;
            _registered = false;
        }

        internal static void Tick(List<(Vector3 pos, Quaternion rot, int kind)> pieces, Func<Transform, bool> isPiece)
        {
            if (Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + 2f;

            // Positions are rounded to quarter units. For example, one piece at (1, 0, 0.26) gives
            // 4, 0 and 1, so the signature is 1*31 + 28 + 0 + 1 = 60. Long arithmetic wraps
            // silently on long lists, and rotation and kind are not hashed.
            long sig = pieces.Count;
            foreach (var p in pieces)
                sig = sig * 31 + Mathf.RoundToInt(p.pos.x * 4f) * 7
                               + Mathf.RoundToInt(p.pos.y * 4f) * 13
                               + Mathf.RoundToInt(p.pos.z * 4f);

            // Also rebuilds when the root was destroyed, since a destroyed Unity object compares
            // equal to null.
            if (sig != _sig || _root == null)
            {
                _sig = sig;
                Rebuild(pieces, isPiece);
            }
        }

        static void Rebuild(List<(Vector3 pos, Quaternion rot, int kind)> pieces, Func<Transform, bool> isPiece)
        {
            if (_root == null)
            {
                // Created inactive and activated only after the list and tuning fields are set,
                // because Unity defers the component's Awake and OnEnable on an inactive object
                // until then.
                _root = new GameObject("HB_WeatherEnclosure");
                _root.SetActive(false);
                _we = _root.AddComponent(Il2CppType.Of<WeatherEnclosure>()).Cast<WeatherEnclosure>();
                _we._enclosures = new Il2CppSystem.Collections.Generic.List<BasicEnclosure>();
                _we._stereoPanLimit = 0.5f;
                _we._blendChangeSpeed = 3f;
                _root.SetActive(true);
                // A fresh root must be registered again.
                _registered = false;
            }

            if (!_registered)
            {
                try
                {
                    var em = UnityEngine.Object.FindObjectOfType<EnvironmentManager>();
                    // With no manager found, registration is tried again on the next rebuild.
                    if (em != null) { em.RegisterWeatherEnclosure(_we); _registered = true; }
                }
                catch (Exception ex) { _registered = true; HouseCore.Log.Warning("Shelter register: " + ex.Message); }
            }

            // Old cells and lids are destroyed and the enclosure list is emptied, so each rebuild
            // starts from nothing.
            foreach (var c in Cells)
                if (c != null) UnityEngine.Object.Destroy(c);
            Cells.Clear();
            _we._enclosures.Clear();

            foreach (var p in pieces)
            {
                // Only kind 1 pieces get cells.
                if (p.kind != 1) continue;

                float baseTop = p.pos.y;
                // A ray from 0.6 above, 1.2 long, finds a piece surface within 0.6 of the piece's
                // position. Triggers are ignored, so cells don't block it, and a hit on a
                // non-piece keeps pos.y.
                var dn = UnityEngine.Physics.Raycast(p.pos + Vector3.up * 0.6f, Vector3.down, out var rayDown, 1.2f, ~0, QueryTriggerInteraction.Ignore);
                if (dn && isPiece(rayDown.collider.transform))
                    baseTop = rayDown.point.y;

                float roof = float.PositiveInfinity;
                bool lid = false;
                // Starts 0.5 above the floor and reaches 7. A piece collider hit here becomes the
                // roof, and the cell counts as already capped.
                var up = UnityEngine.Physics.Raycast(new Vector3(p.pos.x, baseTop + 0.5f, p.pos.z), Vector3.up,
                    out var rayUp, 7f, ~0, QueryTriggerInteraction.Ignore);
                if (up && isPiece(rayUp.collider.transform))
                {
                    roof = rayUp.point.y;
                    lid = true;
                }

                // Any piece of non-zero kind between 1.6 and 7 above the floor, within 1.3
                // horizontally and more than 0.05 below the current roof, lowers it. If the ray
                // hits at 3.0 and a roof piece sits at 2.8, the roof becomes 2.8 and a lid is
                // needed.
                foreach (var q in pieces)
                {
                    if (q.kind == 0) continue;
                    float rise = q.pos.y - baseTop;
                    if (rise < 1.6f || rise > 7f) continue;
                    if (new Vector2(q.pos.x - p.pos.x, q.pos.z - p.pos.z).sqrMagnitude > 1.3f * 1.3f) continue;
                    if (q.pos.y >= roof - 0.05f) continue;
                    roof = q.pos.y;
                    lid = false;                             // the lowest piece above caps the cell
                }

                // No roof means no cell. Height is checked again because a ray hit may lie under
                // 1.6.
                if (float.IsPositiveInfinity(roof)) continue;
                float h = roof - baseTop;
                if (h < 1.6f || h > 7f) continue;

                var cell = new GameObject("HB_Shelter");
                cell.layer = CellLayer;
                cell.transform.SetParent(_root.transform, false);
                // Centered halfway up the gap and turned by the piece's yaw only.
                cell.transform.SetPositionAndRotation(
                    new Vector3(p.pos.x, baseTop + h * 0.5f, p.pos.z),
                    Quaternion.Euler(0f, p.rot.eulerAngles.y, 0f));
                var bc = cell.AddComponent(Il2CppType.Of<BoxCollider>()).Cast<BoxCollider>();
                bc.isTrigger = true;
                // The box is 2.1 wide and 0.1 past the gap at each end; the enclosure's size
                // copies it.
                bc.size = new Vector3(2.1f, h + 0.2f, 2.1f);
                var basic = cell.AddComponent(Il2CppType.Of<BasicEnclosure>()).Cast<BasicEnclosure>();
                basic._frontRadius = 1f;
                basic._backRadius = 1f;
                basic._center = Vector3.zero;
                basic._size = bc.size;
                _we._enclosures.Add(basic);
                Cells.Add(cell);

                // When the roof came from the piece list, a thin solid box 0.05 below it is added.
                // It stays on the cell layer and goes into Cells so the next rebuild removes it
                // too.
                if (!lid)
                {
                    var top = new GameObject("HB_ShelterLid");
                    top.layer = CellLayer;
                    top.transform.SetParent(_root.transform, false);
                    top.transform.SetPositionAndRotation(new Vector3(p.pos.x, roof - 0.05f, p.pos.z), cell.transform.rotation);
                    var tc = top.AddComponent(Il2CppType.Of<BoxCollider>()).Cast<BoxCollider>();
                    tc.size = new Vector3(2.05f, 0.04f, 2.05f);
                    Cells.Add(top);
                }
            }
        }

        // Lists the weather profile and sequence names, then sets the given weather unless
        // the id is empty or "-".
        internal static string Rain(string id)
        {
            var em = UnityEngine.Object.FindObjectOfType<EnvironmentManager>();
            if (em == null) return "no environment manager";
            var sb = new StringBuilder("profiles:");
            // Each listing is guarded separately, so one failing still leaves the other in the
            // report.
            try { foreach (var p in em._weatherProfiles) sb.Append(" " + p.name); } catch { }
            sb.Append(" | sequences:");
            try { foreach (var s in em._weatherSequences) sb.Append(" " + s.name); } catch { }
            if (!string.IsNullOrEmpty(id) && id != "-")
            {
                try { em.SetWeather(id); sb.Append(" | set " + id); }
                catch (Exception ex) { sb.Append(" | set failed " + ex.Message); }
            }
            return sb.ToString();
        }

        internal static string Cover(Vector3 at)
        {
            var em = UnityEngine.Object.FindObjectOfType<EnvironmentManager>();
            if (em == null) return "no environment manager";
            // Reports the manager's own cover test and its height reading at the point, to two
            // decimals.
            return "under cover " + em.IsPositionUnderCover(at) + ", height " + em.GetHeightFromPosition(at).ToString("0.00");
        }

        // Read-only probe: dumps the settings of up to three of the scene's own enclosures.
        internal static string Vanilla()
        {
            var sb = new StringBuilder();
            int n = 0;
            foreach (var e in UnityEngine.Object.FindObjectsOfType<WeatherEnclosure>())
            {
                // Skips our enclosure and empty ones. Only the first basic enclosure of each is
                // examined, at its world center.
                if (e == null || e == _we) continue;
                if (e._enclosures == null || e._enclosures.Count == 0) continue;
                var b = e._enclosures[0];
                if (b == null) continue;
                var c = b.transform.TransformPoint(b._center);
                var inside = e.WithinEnclosure(c, Vector3.right, out float blend, out _);
                sb.Append(e.name).Append('/').Append(b.name)
                  .Append(" lay").Append(b.gameObject.layer)
                  .Append(" ctr").Append(b._center.ToString("F1"))
                  .Append(" size").Append(b._size.ToString("F1"))
                  .Append(" blendZone").Append(b._isBlendZone)
                  .Append(" mask").Append(b._collisionLayers.value)
                  .Append(" fr").Append(b._frontRadius).Append(" br").Append(b._backRadius)
                  .Append(" opening").Append(b._openingObj != null)
                  .Append(" col").Append(b.GetComponent<Collider>() != null)
                  .Append(" within(ctr)=").Append(inside).Append(" bl").Append(blend.ToString("0.00"))
                  .Append(" basic=").Append(b.WithinEnclosure(c))
                  .Append(" exp=").Append(b.GetExposure(c).ToString("0.00"))
                  .Append(" lossy").Append(b.transform.lossyScale.ToString("F1"))
                  .Append(" | ");
                // Stops after three enclosures.
                if (++n >= 3) break;
            }
            // our own first cell, for comparison
            if (_we != null && Cells.Count > 0 && Cells[0] != null)
            {
                // Cells[0] is always a cell, never a lid, because each cell is added before its
                // lid.
                var ours = Cells[0].GetComponent<BasicEnclosure>();
                var oc = Cells[0].transform.position;
                var ins = _we.WithinEnclosure(oc, Vector3.right, out var bl, out _);
                sb.Append(" OURS within=").Append(ins).Append(" bl").Append(bl.ToString("0.00"))
                  .Append(" basic=").Append(ours.WithinEnclosure(oc))
                  .Append(" exp=").Append(ours.GetExposure(oc).ToString("0.00"))
                  .Append(" list").Append(_we._enclosures.Count)
                  .Append(" active").Append(_we.isActiveAndEnabled);
            }
            return sb.ToString();
        }

        // Where a world point stands relative to our cells.
        internal static string Probe(Vector3 at)
        {
            // Tests the point against the whole enclosure, then counts the cells whose own test
            // contains it.
            if (_we == null) return "no enclosure";
            var inside = _we.WithinEnclosure(at, Vector3.right, out var blend, out _);
            int hits = 0;
            foreach (var c in Cells)
            {
                if (c == null) continue;
                var b = c.GetComponent<BasicEnclosure>();
                if (b != null && b.WithinEnclosure(at)) hits++;
            }
            string first = Cells.Count > 0 && Cells[0] != null ? " first " + Cells[0].transform.position.ToString("F1") : "";
            return $"cells {Cells.Count}, inside={inside} blend={blend:0.00} cellHits={hits}{first}";
        }
    }
}
