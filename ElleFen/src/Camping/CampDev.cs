/*
 * Console helpers that each run one action and return a short status string. Most of them wrap a
 * game call in try/catch and return the exception message instead. Place, Info, Toggle and Sleep
 * forward to CampCore and Gear, and the rest call game singletons or S1API directly. TpGround
 * finds the ground and then reuses Tp. Shot renders the scene from an offset camera into a JPEG
 * under the game root's Screens folder.
 */
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.PlayerScripts;
using MelonLoader.Utils;
using System;
using System.IO;
using UnityEngine;
namespace Camping;

public static class CampDev
{
    public static string Place(string id, float ahead, float side)
    {
        return CampCore.DevPlace(id, ahead, side);
    }

    public static string Info()
    {
        return CampCore.DevInfo() + " lamps " + Gear.LampInfo();
    }

    public static string Toggle()
    {
        return Gear.DevToggle();
    }

    public static string Sleep()
    {
        // A non-null value is a reason why sleep is refused; only when it is null does DevSleep
        // run.
        var blocked = Gear.SleepBlockedPublic();
        if (blocked != null) return "blocked: " + blocked;
        Gear.DevSleep();
        return "sleep menu " + Gear.MenuOpen();
    }
    public static string SetTime(int hhmm)
    {
        try { NetworkSingleton<TimeManager>.Instance.SetTime(hhmm); return "time " + hhmm; }
        catch (Exception e) { return e.Message; }
    }
    public static string Tp(float x, float y, float z)
    {
        // The reply echoes the requested coordinates, not the position the player actually
        // reached.
        try
        { PlayerSingleton<PlayerMovement>.Instance.Teleport(new Vector3(x, y, z), false); return "tp " + x + "," + y + "," + z; }
        catch (Exception e) { return e.Message; }
    }
    public static string Save()
    {
        try { Singleton<Il2CppScheduleOne.Persistence.SaveManager>.Instance.Save(); return "saved"; }
        catch (Exception e) { return "save failed: " + e.Message; }
    }
    public static string ModSave()
    {
        try { ElleFen.FortifyApi.DevSave(); return "mod data written"; } catch (Exception e) { return e.Message; }
    }
    public static string ForceSleep()
    {
        try { NetworkSingleton<SleepController>.Instance.StartSleep(); return "sleeping"; }
        catch (Exception e) { return e.Message; }
    }
    public static string Time()
    {
        try { return "time " + S1API.GameTime.TimeManager.CurrentTime + " day " + S1API.GameTime.TimeManager.ElapsedDays; }
        catch (Exception e) { return e.Message; }
    }
    /// <summary>
    /// The ray starts at y 300 and reaches 400 down, so ground between y 300 and -100 is found;
    /// mask -5 sets every layer bit except bit 2, so layer 2 is skipped.
    /// </summary>
    public static string TpGround(float x, float z)
    {
        // cast down from above and stand on what it hits (+1.2 so the feet are not buried)
        if (!Physics.Raycast(new Vector3(x, 300f, z), Vector3.down, out var hit, 400, -5,
                QueryTriggerInteraction.Ignore))
            return "no ground";
        // Example: a hit at y 12.5 teleports the player to y 13.7, keeping x and z.
        return Tp(hit.point.x, hit.point.y + 1.2f, hit.point.z) + " hit " + hit.collider.name;
    }
    public static string Face(float yaw)
    {
        // Assigns a pure yaw, so any pitch or roll on the player transform is cleared.
        try
        { Il2CppScheduleOne.PlayerScripts.Player.Local.transform.rotation = Quaternion.Euler(0, yaw, 0); return "yaw " + yaw; }
        catch (Exception e) { return e.Message; }
    }
    public static string Where()
    {
        var p = Il2CppScheduleOne.PlayerScripts.Player.Local;
        // Position is printed with one decimal and forward with two.
        return p != null ? p.transform.position.ToString("F1") + " fwd " + p.transform.forward.ToString("F2") : "none";
    }
    public static string Shot(float back, float up, float ahead, float fov, string name)
    {
        try
        {
            var p = Il2CppScheduleOne.PlayerScripts.Player.Local;
            // Forward is flattened and renormalised so back and ahead move the camera horizontally
            // even when the player faces up or down.
            var fw = p.transform.forward; fw.y = 0; fw.Normalize();
            var target = p.transform.position + fw * ahead + Vector3.up * 0.3f;
            // Example: back 3, up 2, ahead 1 puts the camera 3 behind and 2 above the player,
            // looking at a point 1 ahead and 0.3 up.
            var camPos = p.transform.position - fw * back + Vector3.up * up;
            var go = new GameObject("CG_ShotCam");
            var cam = go.AddComponent<Camera>();
            // CopyFrom also copies the transform, so it must run before the position, rotation and
            // fieldOfView are set.
            cam.CopyFrom(Camera.main);
            go.transform.SetPositionAndRotation(camPos, Quaternion.LookRotation(target - camPos, Vector3.up));
            cam.fieldOfView = fov;
            var rt = new RenderTexture(1600, 900, 24, RenderTextureFormat.ARGB32) { antiAliasing = 4 };
            cam.targetTexture = rt;
            cam.Render();
            // ReadPixels reads from RenderTexture.active, so rt is made active for the read and
            // the previous target is restored afterwards.
            var prev = RenderTexture.active;
            RenderTexture.active = rt;
            var tex = new Texture2D(1600, 900, TextureFormat.RGB24, false);
            tex.ReadPixels(new Rect(0, 0, 1600, 900), 0, 0, false);
            tex.Apply(false);
            RenderTexture.active = prev; cam.targetTexture = null;
            var dir = Path.Combine(MelonEnvironment.GameRootDirectory, "Screens");
            Directory.CreateDirectory(dir);
            // A file with the same name is overwritten.
            File.WriteAllBytes(Path.Combine(dir, name + ".jpg"),
                ImageConversion.EncodeToJPG(tex, 90));
            UnityEngine.Object.Destroy(tex); UnityEngine.Object.Destroy(rt); UnityEngine.Object.Destroy(go);
            return "shot " + name;
        }
        catch (Exception e) { return "shot fail " + e.Message; }
    }
}
