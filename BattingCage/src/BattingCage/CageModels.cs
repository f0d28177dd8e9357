using System.Collections.Generic;
using UnityEngine;
using ZenroLix;
using Models = ZenroLix.Models;

namespace BattingCage;

/// <summary>
/// Mesh loading and collision setup for the batting cage. Models arrive as glTF and
/// are loaded through ZenroLix, which converts them to Unity meshes at runtime.
/// </summary>
internal static class CageModels
{
    /// <summary>
    /// The width is 2 x 2.1 = 4.2, the floor collider's X size.
    /// </summary>
    public const float HalfWidth = 2.1f;
    /// <summary>
    /// Back and Front are Z extents relative to the plate. The floor box centered at 6.5 with depth
    /// 16 spans -1.5 to 14.5.
    /// </summary>
    public const float Back = -1.5f;
    public const float Front = 14.5f;
    public const float Height = 3.6f;
    public const float RoofEnd = 6f;

    /// <summary>
    /// Shared across every Load call, so a material reused by several models gets its gamma
    /// conversion only once. A second pass would shift the color again.
    /// </summary>
    static readonly HashSet<int> Fixed = new();

    public static GameObject Load(string name, string file)
    {
        var root = new GameObject(name);
        var mesh = GltfLoader.LoadEmbedded(file, root.transform);
        mesh.name = "Model";

        // Material colors are converted to gamma space once per material (materials are
        // shared, so each one is touched only once).
        foreach (var r in root.GetComponentsInChildren<Renderer>(true))
            foreach (var m in r.sharedMaterials)
            {
                // Null slots are skipped. A false Add means this material was already converted.
                if (m == null || !Fixed.Add(m.GetInstanceID())) continue;
                var c = m.color.gamma;
                m.color = c;
                if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", c);
            }
        return root;
    }

    /// <summary>
    /// The whole cage: open netted frame facing +Z, pitching machine, home plate, and
    /// colliders. Origin is at home plate, on the ground.
    /// </summary>
    public static GameObject Cage()
    {
        var root = Load("bc_Cage", "BC_Cage.glb");

        // Tone down strongly green materials. Materials are shared across the model, so
        // each one is touched once.
        {
            // This set is local to each Cage() call, unlike Fixed.
            var done = new HashSet<int>();
            foreach (var r in root.GetComponentsInChildren<Renderer>(true))
                foreach (var m in r.sharedMaterials)
                {
                    if (m == null || !done.Add(m.GetInstanceID())) continue;
                    var c = m.color;
                    // "Strongly green" means green is above 0.35 and at least 1.4x both red and
                    // blue. (0.2, 0.6, 0.2) becomes (0.1, 0.27, 0.1).
                    if (c.g > 0.35f && c.g > c.r * 1.4f && c.g > c.b * 1.4f)
                    {
                        // Alpha is kept as it was.
                        c = m.color = new Color(c.r * 0.5f, c.g * 0.45f, c.b * 0.5f, c.a);
                        if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", c);
                    }
                }
        }

        // The netting casts no shadows; everything else does.
        foreach (var r in root.GetComponentsInChildren<Renderer>(true))
            r.shadowCastingMode = r.name.Contains("Netting") || r.name.Contains("LNet")
                ? UnityEngine.Rendering.ShadowCastingMode.Off
                : UnityEngine.Rendering.ShadowCastingMode.On;

        // Colliders in the cage's local space (no scale on the root).
        AddBox(root, new Vector3(0, 0.02f, 6.5f), new Vector3(4.2f, 0.04f, 16f));   // floor
        // Each box is centered at half its height, so it sits on the ground. The machine is 1.5
        // tall at y 0.75.
        AddBox(root, new Vector3(0.0f, 0.75f, 13.55f), new Vector3(0.75f, 1.5f, 0.8f)); // machine body
        AddBox(root, new Vector3(-0.28f, 1.05f, 12.5f), new Vector3(1.5f, 2.1f, 0.08f)); // feeder wheels
        // 5.2 tall centered at 2.6, so it runs from the floor to 5.2 m, just past Front at z
        // 14.75.
        AddBox(root, new Vector3(0.0f, 2.6f, 14.75f), new Vector3(2.9f, 5.2f, 0.2f)); // bat rack
        // Two posts behind the plate.
        foreach (var x in new float[] { -2.75f, 2.75f })
        {
            // The posts are at z -2.2, outside the floor's back edge at -1.5, and rise from the
            // ground to 6.2 m.
            AddBox(root, new Vector3(x, 3.1f, -2.2f), new Vector3(0.25f, 6.2f, 0.25f));
        }
        // A wheel model goes on each wheel mount of the machine.
        foreach (var nm in new[] { "WheelTop", "WheelBot" })
        {
            var pivot = Find(root.transform, nm);
            // A model without this mount just gets no wheel.
            if (pivot == null) continue;
            var wheel = Load("bc_" + nm, "BC_Wheel.glb");
            // worldPositionStays is false, so the wheel takes the mount's position and rotation.
            wheel.transform.SetParent(pivot, false);
        }

        Scoreboard.Build(root);
        return root;
    }

    /// <summary>The cage model turned for the craftable's box icon.</summary>
    public static GameObject CageIcon()
    {
        var root = new GameObject("bc_CageIcon");
        // The turn goes on the child, so the returned root stays unrotated.
        var c = Load("bc_CageIconModel", "BC_Cage.glb");
        c.transform.SetParent(root.transform, false);
        c.transform.localRotation = Quaternion.Euler(0f, 35f, 0f);
        return root;
    }

    public static GameObject Bat(string skin)
    {
        // Any skin other than Neon or Gold loads the classic file, but the object name still uses
        // the given string.
        string file = skin == "Neon" ? "BC_BatNeon.glb"
                 : skin == "Gold" ? "BC_BatGold.glb"
                 : "BC_BatClassic.glb";
        var bat = Load("bc_Bat" + skin, file);
        // The classic bat gets one brown wood material on every part.
        if (file == "BC_BatClassic.glb")
        {
            var wood = Models.Mat("bc_bat_brown", new Color(0.42f, 0.25f, 0.12f), 0f, 0.4f);
            foreach (var r in bat.GetComponentsInChildren<Renderer>(true))
            {
                // sharedMaterials returns a copy of the array, so edits only apply once the array
                // is assigned back.
                var m = r.sharedMaterials;
                for (int i = 0; i < m.Length; i++) m[i] = wood;
                r.sharedMaterials = m;
            }
        }
        // The bat casts no shadow.
        foreach (var r in bat.GetComponentsInChildren<Renderer>(true))
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        return bat;
    }

    public static GameObject Ball()
    {
        var ball = Load("bc_Ball", "BC_Ball.glb");
        // Multiplies, so any scale the loader set is kept.
        ball.transform.localScale *= 1.6f;
        foreach (var r in ball.GetComponentsInChildren<Renderer>(true))
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
        return ball;
    }

    /// <summary>
    /// Depth-first and including t itself. Returns the first match, or null when no node has that
    /// name.
    /// </summary>
    public static Transform Find(Transform t, string name)
    {
        if (t.name == name) return t;
        for (int i = 0; i < t.childCount; i++)
        {
            var f = Find(t.GetChild(i), name);
            if (f != null) return f;
        }
        return null;
    }

    /// <summary>
    /// The child sits at the parent's origin, so center and size are in the parent's local space.
    /// </summary>
    static void AddBox(GameObject go, Vector3 center, Vector3 size)
    {
        var col = new GameObject("bc_Col");
        col.transform.SetParent(go.transform, false);
        var box = col.AddComponent<BoxCollider>();
        box.center = center;
        box.size = size;
    }

    /// <summary>Home plate in cage-local space: the origin, at floor level.</summary>
    public static readonly Vector3 Plate = new(0f, 0f, 0f);
    /// <summary>Pitch release point in cage-local space.</summary>
    public static readonly Vector3 Release = new(0f, 1.05f, 12.95f);

    /// <summary>Batter's feet: right-handed box (lefties stand on the other side).</summary>
    public static readonly Vector3 BatterSpot = new(-0.62f, 0.05f, -0.05f);
}
