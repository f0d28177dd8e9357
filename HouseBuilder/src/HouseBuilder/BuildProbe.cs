/*
 * Debug helpers that report game state as plain strings and do not throw. DevHold equips the
 * hotbar item with a given ID and turns the player camera toward a world point. DevUnlook ends
 * that camera override. DevState finds the grid build-mode object and reports several things: its
 * hovered grid, its closest intersection, whether the position is valid, the ghost position, its
 * detection settings, and every collider within 8 units of the main camera along its forward axis.
 * Game calls are wrapped in try/catch, so a failure shows up as text in the returned report.
 */
using System;
using Il2CppScheduleOne.Building;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Tiles;
using UnityEngine;

namespace HouseBuilder
{
    internal static class BuildProbe
    {
        /// <summary>
        /// Equips the item first and then aims the camera, returning one status string. The target
        /// is in world coordinates, and the direction is the target minus the main camera position.
        /// A camera failure is appended to the hotbar message rather than replacing it, e.g. "not
        /// in hotbar; camera &lt;message&gt;".
        /// </summary>
        public static string DevHold(string id, float tx, float ty, float tz)
        {
            var inv = Il2CppScheduleOne.DevUtilities.PlayerSingleton<PlayerInventory>.Instance;
            if (inv == null) return "no inventory";
            string pick = "not in hotbar";
            for (int i = 0; i < inv.hotbarSlots.Count; i++)
            {
                var s = inv.hotbarSlots[i];
                // The ID match is exact and case-sensitive, and break stops at the first matching
                // slot, so a duplicate in a later slot is never equipped. Empty slots and slots
                // without an item are skipped.
                if (s?.ItemInstance != null && s.ItemInstance.ID == id) { inv.Equip(s); pick = "holding " + id + " (slot " + i + ")"; break; }
            }
            try
            {
                var cam = Il2CppScheduleOne.DevUtilities.PlayerSingleton<PlayerCamera>.Instance;
                Vector3 p = UnityEngine.Camera.main.transform.position;
                var dir = new Vector3(tx, ty, tz) - p;
                // The camera stays at its current position p and is only rotated to face the
                // target. The override stays in place until DevUnlook stops it.
                cam.OverrideTransform(p, Quaternion.LookRotation(dir), 0f, false);
            }
            catch (Exception e) { pick += "; camera " + e.Message; }
            return pick;
        }
        public static string DevState()
        {
            // Without a BuildUpdate_Grid in the scene there is nothing to inspect, so the method
            // returns that message and performs no raycast.
            var bm = UnityEngine.Object.FindObjectOfType<BuildUpdate_Grid>();
            if (bm == null) return "no grid build mode";
            string hov = "-";
            try
            {
                var g = bm.GetHoveredGrid();
                hov = g != null ? g.gameObject.name + " @" + g.transform.position.ToString("F2") : "none";
            }
            catch (Exception e) { hov = e.Message; }
            string ray = "";
            try
            {
                var cam = UnityEngine.Camera.main.transform;
                // A layer mask of -1 covers all layers, and QueryTriggerInteraction.Collide
                // includes trigger colliders. Every hit is listed, not just the nearest one, each
                // as name(Llayer)@distance.
                var hits = Physics.RaycastAll(cam.position, cam.forward, 8f, -1, QueryTriggerInteraction.Collide);
                foreach (var h in hits)
                {
                    ray += h.collider.name + "(L" + h.collider.gameObject.layer + ")@" + h.distance.ToString("F2");
                    try
                    {
                        // Adds bracketed details only when the collider sits under a Tile: the
                        // owner grid name, the tile height, the hit height, the collider type and
                        // whether it is enabled.
                        var t = h.collider.GetComponentInParent<Tile>();
                        if (t != null) ray += "[" + (t.OwnerGrid != null ? t.OwnerGrid.gameObject.name : "noowner")
                            + " y" + t.transform.position.y.ToString("F2") + " col y" + h.point.y.ToString("F2")
                            + " " + h.collider.GetType().Name + " en" + h.collider.enabled + "]";
                    }
                    catch { }
                    // The empty catch above drops only this hit's bracket, so the remaining hits
                    // are still listed.
                    ray += " ";
                }
            }
            catch { }
            try {
                // The closest-intersection text is appended to the hovered-grid text, so both
                // appear after "grid" in the report.
                var ci = bm.closestIntersection;
                hov = ci != null ? hov + " ci " + (ci.tile != null && ci.tile.OwnerGrid != null ? ci.tile.OwnerGrid.gameObject.name : "?") + " " + ci.tile.transform.position.ToString("F2") : hov + " ci none";
            } catch(Exception e) { hov += " ci err " + e.Message; }
            // Produces e.g. "valid True grid <name> @(x, y, z) ci ... ghost (x, y, z) mask <int>
            // range <float> | ray: <hits>".
            return "valid " + bm._validPosition + " grid " + hov + " ghost " + (bm.GhostModel != null ? bm.GhostModel.transform.position.ToString("F2") : "-")
                + " mask " + bm.detectionMask.value + " range " + bm.detectionRange + " | ray: " + ray;
        }
        public static string DevUnlook()
        {
            // Any exception is swallowed and "ok" is returned either way, so the result does not
            // show whether an override was active.
            try { Il2CppScheduleOne.DevUtilities.PlayerSingleton<PlayerCamera>.Instance.StopTransformOverride(0f, false, true); } catch { }
            return "ok";
        }
    }

}
