using MelonLoader;
using Il2CppScheduleOne.PlayerScripts;
using UnityEngine;

namespace HouseBuilder;

// Wall line snapping: finds the pose for the kit's wall piece through Building's placement
// rules, and only while the player stands near the house.
public static class WallSlots
{
    /// <summary>
    /// Returns false with problem null when the player, camera or wall item is missing, or no flat
    /// piece lies within 16 units.
    /// </summary>
    public static bool Snap(UnityEngine.Camera cam, out Vector3 pos, out Quaternion rot, out string problem)
    {
        pos = Vector3.zero; rot = Quaternion.identity; problem = null;
        try
        {
            var player = Player.Local;
            var item = Catalog.Get("hb_wall");
            if (player == null || cam == null || item == null) return false;
            if (!NearHouse(player.transform.position, 16f)) return false;
            // ForceCollect is throttled to once every half second.
            if (Time.unscaledTime >= _collectAt) { _collectAt = Time.unscaledTime + 0.5f; Building.ForceCollect(); }
            // Building's own Aim decides the pose and the problem text.
            bool hit = Placement.Aim(cam, 9f, player, out var ray);
            return Building.Aim(item, cam, player, hit, ray, 0, out pos, out rot, out problem);
        }
        catch (System.Exception e) { problem = null; HouseCore.Log?.Warning("Wall line lookup failed: " + e.Message); return false; }
    }

    // True when any flat house piece lies within the given distance.
    public static bool NearHouse(Vector3 at, float within)
    {
        // Squared distances are compared, so 16 units tests against 256. With no flat pieces the
        // result is false.
        foreach (Transform p in Building.FlatPieces())
            if (p != null && (p.position - at).sqrMagnitude < within * within) return true;
        return false;
    }

    /// <summary>
    /// This starts at zero, so the first Snap collects at once.
    /// </summary>
    static float _collectAt;
}
