using System;
using System.Text;
using UnityEngine;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Property;

namespace DrugPack;

// move the player to a known place so a shelf can be checked by eye.
public static class DevShow
{
    // the building codes in the scene, owned ones starred.
    public static string Props()
    {
        var sb = new StringBuilder();
        // FindObjectsOfType only returns active objects, so inactive buildings are not listed.
        foreach (var p in UnityEngine.Object.FindObjectsOfType<Property>())
            sb.Append(p.PropertyCode).Append(p.IsOwned ? "* " : " ");
        return sb.ToString();
    }

    public static string Go(string code)
    {
        foreach (var p in UnityEngine.Object.FindObjectsOfType<Property>())
        {
            // The first building whose code matches, ignoring case, is used.
            if (!string.Equals(p.PropertyCode, code, StringComparison.OrdinalIgnoreCase)) continue;
            // The interior spawn point is preferred, and the outer one is the fallback.
            var t = p.InteriorSpawnPoint != null ? p.InteriorSpawnPoint : p.SpawnPoint;
            if (t == null) return "no spawn point";
            PlayerSingleton<PlayerMovement>.Instance.Teleport(t.position, t.rotation, true);
            return "at " + t.position + " facing " + t.rotation.eulerAngles.y;
        }
        return "no property " + code;
    }

    // stand at a point in the world and face a yaw, so the whole shelf can be drawn.
    public static string At(float x, float y, float z, float yaw)
    {
        PlayerSingleton<PlayerMovement>.Instance.Teleport(new Vector3(x, y, z), Quaternion.Euler(0, yaw, 0), true);
        return "ok";
    }

    // the bounds of a building, so a fit can be planned before moving anything.
    public static string Box(string code)
    {
        foreach (var p in UnityEngine.Object.FindObjectsOfType<Property>())
        {
            if (!string.Equals(p.PropertyCode, code, StringComparison.OrdinalIgnoreCase)) continue;
            if (p.BoundingBox == null) return "no boundingbox";
            // The box starts as a zero-size point at the BoundingBox transform, so it always
            // contains that point. With no colliders, min equals max.
            var b = new Bounds(p.BoundingBox.transform.position, Vector3.zero);
            foreach (var c in p.BoundingBox.GetComponentsInChildren<Collider>()) b.Encapsulate(c.bounds);
            return "min " + b.min + " max " + b.max;
        }
        return "none";
    }

    // where the camera is and where it is looking, for finding the right place by eye.
    public static string Where()
    {
        var cam = Camera.main;
        // Euler angles run from 0 to 360, so a pitch of 350 means looking 10 degrees up.
        if (cam != null) return cam.transform.position + " yaw " + cam.transform.eulerAngles.y + " pitch " + cam.transform.eulerAngles.x;
        return "no cam";
    }
}
