using System.Collections.Generic;
using HarmonyLib;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Product;
using UnityEngine;
using DP_AngelDustLab.DordeTia;
using DP_AngelDustLab.ElleFen;

namespace AngelDustLabMod
{
    /// <summary>
    /// What the player sees after taking Angel Dust: a glowing halo over everyone's head and white
    /// feathers drifting down around them, for a minute or so. The Visions setting turns it off.
    /// </summary>
    internal static class Visions
    {
        /// <summary>How long one dose lasts, in seconds.</summary>
        internal const float Length = 75f;
        const int FeatherCount = 24;

        /// <summary>Time.time when the visions end; 0 while none run.</summary>
        internal static float Until;
        /// <summary>One halo per NPC, keyed by the NPC's pointer, so each NPC gets one.</summary>
        internal static readonly Dictionary<nint, GameObject> Halos = new Dictionary<nint, GameObject>();
        internal static readonly List<Transform> Feathers = new List<Transform>();

        public static void Init(HarmonyLib.Harmony h)
        {
            h.Patch(AccessTools.Method(typeof(Player), nameof(Player.ConsumeProduct)),
                postfix: new HarmonyMethod(typeof(Visions), nameof(Taken)));
        }

        /// <summary>Only the local player taking one of the lab's products starts them; another dose starts the minute over.</summary>
        static void Taken(Player __instance, ProductItemInstance product)
        {
            if (__instance != Player.Local || product == null || AngelCore.VisionsPref?.Value != true) return;
            if (LabHost.Def != null && LabHost.Def.IsOurs(product.ID)) Until = Time.time + Length;
        }

        public static void Update()
        {
            if (Until <= 0f) return;
            // The dose wears off, or the setting was turned off while it ran.
            if (Time.time >= Until || AngelCore.VisionsPref?.Value != true) { End(); return; }
            var me = Player.Local;
            if (me == null) return;

            // NPCs that came into the world since the last frame get theirs too.
            foreach (var n in Schedule2.Npcs.All)
                if (n.Npc != null && !Halos.ContainsKey(n.Key))
                    Halos[n.Key] = FortifyApi.Part(n.Npc.transform, PrimitiveType.Cylinder, new Vector3(0f, 2.05f, 0f),
                        new Vector3(0.34f, 0.01f, 0.34f), FortifyApi.Glow("ad_halo", LabHost.Def.Accent), null, false, "ad_Halo");

            var at = me.transform.position;
            while (Feathers.Count < FeatherCount)
            {
                var f = FortifyApi.Part(null, PrimitiveType.Capsule, Vector3.zero, new Vector3(0.04f, 0.09f, 0.005f),
                    FortifyApi.Mat("ad_feather", new Color(0.97f, 0.96f, 0.94f)), null, false, "ad_Feather").transform;
                Drop(f, at, Random.Range(0f, 4.5f));
                Feathers.Add(f);
            }
            // Each feather sinks slowly, swaying from side to side, and starts again above the player
            // once it reaches the feet or the player walks away from it.
            float t = Time.time, dt = Time.deltaTime;
            for (int i = 0; i < Feathers.Count; i++)
            {
                var f = Feathers[i];
                if (f == null) continue;
                var p = f.position;
                p += new Vector3(Mathf.Sin(t * 1.7f + i) * 0.3f, -0.35f, Mathf.Cos(t * 1.3f + i) * 0.2f) * dt;
                var flat = p - at; flat.y = 0f;
                if (p.y < at.y || flat.magnitude > 6f) Drop(f, at, Random.Range(3f, 4.5f));
                else { f.position = p; f.rotation = Quaternion.Euler(Mathf.Sin(t * 1.7f + i) * 35f, i * 15f, 0f); }
            }
        }

        /// <summary>Puts a feather somewhere within four metres of the player, the given height above them.</summary>
        static void Drop(Transform f, Vector3 at, float up)
        {
            var c = Random.insideUnitCircle * 4f;
            f.position = at + new Vector3(c.x, up, c.y);
        }

        /// <summary>Takes every halo and feather away.</summary>
        public static void End()
        {
            Until = 0f;
            foreach (var h in Halos.Values) if (h != null) Object.Destroy(h);
            foreach (var f in Feathers) if (f != null) Object.Destroy(f.gameObject);
            Halos.Clear();
            Feathers.Clear();
        }
    }
}
