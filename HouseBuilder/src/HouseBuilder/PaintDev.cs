/*
 * Text-returning test hooks for walls and aiming. DevWall places an "hb_wall" through
 * Placement.DevPlace, DevAim lists what a 3.5m ray from the main camera hits together with
 * Placement.Hint and the hint held by HoldTheFort's Placement type, DevPress sets Keys.FakeKey
 * from a key name, and DevWalls lists the material names on "hb_wall" pieces within 5m of a point.
 * Each hook reports through a short status string.
 */
using System;
using System.Text;
using UnityEngine;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using Il2CppScheduleOne.Building;
using Il2CppScheduleOne.Core.Items.Framework;
using ElleFen;

namespace HouseBuilder
{
    /// <summary>
    /// Dev hooks for walls: place one, report what the camera aims at, fake a key
    /// press, and list the materials on the walls near a point.
    /// </summary>
    internal static class PaintDev
    {
        public static string DevWall(float x, float y, float z, float yaw)
        {
            Placement.DevPlace("hb_wall", new Vector3(x, y, z), Quaternion.Euler(0, yaw, 0));
            return "wall placed";
        }

        public static string DevAim()
        {
            var cam = Camera.main;
            if (cam == null) return "no camera";
            var sb = new StringBuilder();
            // Layer 2 is masked out and triggers are ignored, reaching 3.5m from the camera.
            var hits = UnityEngine.Physics.RaycastAll(new Ray(cam.transform.position, cam.transform.forward), 3.5f, ~(1 << 2), QueryTriggerInteraction.Ignore);
            // RaycastAll returns hits in no set order, so the nearest is picked by hand; "none" is
            // reported if nothing qualifies.
            RaycastHit best = default;
            float bestD = float.MaxValue;
            foreach (var h in hits)
            {
                // Hits on layer 19 and trigger colliders are dropped without being listed.
                if (h.collider == null || h.collider.isTrigger || h.collider.gameObject.layer == 19) continue;
                // Each remaining hit is listed with its name, layer and distance, and tagged when
                // it is a property-bounds collider.
                sb.Append(h.collider.name).Append("(L").Append(h.collider.gameObject.layer).Append(")@").Append(h.distance.ToString("F2")).Append(Placement.IsPropertyBounds(h.collider) ? "[bounds]" : "").Append(' ');
                // Bounds colliders are listed but never chosen as best.
                if (Placement.IsPropertyBounds(h.collider)) continue;
                if (h.distance < bestD) { bestD = h.distance; best = h; }
            }
            string fybHint = "-";
            try
            {
                foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
                {
                    // The first assembly holding the type is used; the loop stops there.
                    var ht = a.GetType("HoldTheFort.Placement", false);
                    if (ht == null) continue;
                    var hn = ht.GetProperty("Hint", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
                    var hf = ht.GetField("_hint", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
                    // The Hint property is preferred, with a static _hint field as the fallback.
                    var hv = (hn != null ? hn.GetValue(null) : null) ?? (hf != null ? hf.GetValue(null) : null);
                    // Reads "null" when neither member exists or both hold null.
                    fybHint = hv != null ? hv.ToString() ?? "null" : "null";
                    break;
                }
            }
            catch (Exception e) { fybHint = "err " + e.Message; }
            // Reports the best hit, this side's hint, the HoldTheFort hint and every listed hit.
            return "best " + (best.collider != null ? best.collider.name : "none") + " | hint " + (Placement.Hint ?? "-") + " | fyb hint " + fybHint + " | hits " + sb;
        }

        /// <summary>Make the mod act as if the player had pressed this key.</summary>
        public static string DevPress(string key)
        {
            Keys.FakeKey = Keys.Parse(key, KeyCode.None);
            // The reply reads FakeKey back, so it shows the value actually stored.
            return "pressing " + Keys.FakeKey;
        }

        /// <summary>List the walls near a point with the materials each one is carrying.</summary>
        public static string DevWalls(float x, float y, float z)
        {
            var sb = new StringBuilder();
            foreach (var p in Placement.All)
            {
                // A prefix match, so every id beginning with "hb_wall" counts.
                if (p == null || p.Go == null || p.Spec == null || !p.Spec.Id.StartsWith("hb_wall")) continue;
                // 25 is 5 squared, so a wall more than 5m away in full 3D distance is skipped.
                if ((p.Go.transform.position - new Vector3(x, y, z)).sqrMagnitude > 25f) continue;
                sb.Append(p.Spec.Id).Append(" ch").Append(p.Channel).Append(" mats:");
                // Inactive children are included, and empty material slots are skipped.
                foreach (var r in p.Go.GetComponentsInChildren<Renderer>(true))
                    foreach (var m in r.sharedMaterials)
                        if (m != null) sb.Append(' ').Append(m.name);
                sb.Append(" | ");
            }
            // An empty builder means no wall passed both checks.
            return sb.Length == 0 ? "no walls near" : sb.ToString();
        }
    }
}
