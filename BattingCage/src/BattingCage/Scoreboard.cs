using Il2CppTMPro;
using UnityEngine;

namespace BattingCage;

/// <summary>
/// The number boards of a cage and of the park's home plate (HR, MPH, DIST, SPLASH), on the
/// model's "Score_" boards, and the cage's two floodlights on the posts behind the plate.
/// </summary>
internal static class Scoreboard
{
    static readonly string[] Boards = { "HR", "MPH", "DIST", "SPLASH" };

    /// <summary>Puts a number on each "Score_" board under root, blank until shown.</summary>
    public static void Build(GameObject root)
    {
        foreach (var label in Boards)
        {
            var board = CageModels.Find(root.transform, "Score_" + label);
            if (board == null || CageModels.Find(board, "bc_Score_" + label) != null) continue;
            var go = new GameObject("bc_Score_" + label);
            go.transform.SetParent(board, false);
            go.transform.localPosition = new Vector3(0f, 0f, -0.02f);
            var text = go.AddComponent<TextMeshPro>();
            text.alignment = TextAlignmentOptions.Center;
            text.fontSize = 4f;
            text.color = new Color(1f, 0.75f, 0.2f);
            text.text = "--";
        }
    }

    /// <summary>Shows a value on root's board of that label; below zero shows it blank ("--").</summary>
    public static void Show(GameObject root, string label, int value)
    {
        if (root == null) return;
        var at = CageModels.Find(root.transform, "bc_Score_" + label);
        var text = at != null ? at.GetComponent<TextMeshPro>() : null;
        if (text != null) text.text = value < 0 ? "--" : value.ToString();
    }

    /// <summary>
    /// Switches a cage's floodlights, made on first use: one spot lamp atop each post behind the
    /// plate (6.2 m, at x ±2.75, z -2.2), aimed down the cage.
    /// </summary>
    public static void Lights(GameObject cage, bool on)
    {
        if (cage == null) return;
        var lamps = CageModels.Find(cage.transform, "bc_Lamps");
        if (lamps == null)
        {
            lamps = new GameObject("bc_Lamps").transform;
            lamps.SetParent(cage.transform, false);
            foreach (var x in new[] { -2.75f, 2.75f })
            {
                var l = new GameObject("bc_Lamp").AddComponent<Light>();
                l.transform.SetParent(lamps, false);
                l.transform.localPosition = new Vector3(x, 6.1f, -2.2f);
                l.transform.localRotation = Quaternion.LookRotation(new Vector3(-x, -6.1f, 8.7f));
                l.type = LightType.Spot; l.spotAngle = 70f; l.range = 30f; l.intensity = 3f;
                l.color = new Color(1f, 0.95f, 0.85f); l.shadows = LightShadows.None;
            }
        }
        lamps.gameObject.SetActive(on);
    }
}
