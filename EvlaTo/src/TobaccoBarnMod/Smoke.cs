/*
 * Checks the equipped item on each Update call and counts one smoke when one of this mod's tobacco
 * products loses quantity soon after a left-click hold with the cursor hidden. A smoke is logged,
 * spawns a short puff effect in front of the camera and shows a flavour hint. Animate runs at the
 * start of Update and moves, grows and fades the puffs that Puff created, destroying them after
 * three seconds, so the effect only advances while Update keeps being called.
 */
using System.Collections.Generic;
using EvlaTo.ElleFen;
using EvlaTo.ZenroLix;
using HarmonyLib;
using Il2CppScheduleOne.Core.Items.Framework;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Effects;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Product.Packaging;
using Il2CppScheduleOne.PlayerScripts;
using S1API.Effects;
using S1API.Entities;
using Il2CppInterop.Runtime;
using S1API.Internal.Utils;
using UnityEngine;

namespace TobaccoBarnMod
{
    internal static class Smoke
    {
        // Tobacco namespaces only, and never the Rolling Tobacco buds (hold that to roll one).
        const string Ns = "eldelio.tobaccobarn:products/";
        const float HoldTime = 1.3f;
        const float Cooldown = 6f;
        static float _hold, _cool;
        static string _lastId;
        static float _held;
        /// <summary>
        /// Leaves both outputs null when there is no inventory, no equipped slot or the lookup
        /// throws.
        /// </summary>
        static void ItemInstanceRef(out Il2CppScheduleOne.ItemFramework.ItemInstance inst, out string id)
        {
            inst = null; id = null;
            try
            {
                var pi = Il2CppScheduleOne.DevUtilities.PlayerSingleton<Il2CppScheduleOne.PlayerScripts.PlayerInventory>.Instance;
                inst = (pi != null && pi.equippedSlot != null) ? pi.equippedSlot.ItemInstance : null;
                id = inst != null ? inst.ID : null;
            } catch { inst = null; id = null; }
        }
        static int _startQty = -1;

        public static void Update()
        {
            Animate();
            ItemInstanceRef(out var inst, out var id);
            // The Rolling Tobacco exclusion is a suffix match, so any ID in the namespace ending
            // that way is skipped.
            bool ours = inst != null && id != null && id.StartsWith(Ns, System.StringComparison.OrdinalIgnoreCase)
                && !id.EndsWith("rolling-tobacco", System.StringComparison.OrdinalIgnoreCase);
            // Clearing the tracking means switching away and back cannot count a quantity
            // difference as a smoke, since a baseline must come from a prior frame with the same
            // ID.
            if (!ours) { _lastId = null; _lastQty = -1; _held = 0f; return; }
            bool holding = UnityEngine.Input.GetMouseButton(0) && !UnityEngine.Cursor.visible;
            _held = holding ? _held + UnityEngine.Time.deltaTime : 0f;
            int q = inst.Quantity;
            // Records the unscaled time of the last held frame; a drop is accepted up to eight
            // seconds after release. Example: quantity 5 last frame and 4 now, same ID, released 2
            // s ago, fires once.
            if (holding) _upAt = UnityEngine.Time.unscaledTime;
            // Fired if the click was held within the last 8s. The quantity drop is the proof a smoke happened.
            if (id == _lastId && _lastQty >= 0 && q < _lastQty && !UnityEngine.Cursor.visible
                && UnityEngine.Time.unscaledTime - _upAt < 8f)
            {
                Kit_Info("Tobacco Barn: smoked one (" + _lastQty + " -> " + q + ").");
                Puff();
                // "cigar" is tested before "pods", so an ID containing both counts as a cigar; one
                // with neither is treated as a cigarette.
                string what = id.Contains("cigar") ? "cigar" : id.Contains("pods") ? "pod" : "cigarette";
                FortifyApi.Hint(what == "cigar" ? "A slow, rich smoke." : what == "pod" ? "Sweet vapour. Nice buzz." : "That hits the spot.");
            }
            // Stored on every frame the item qualifies, so each drop is compared with the
            // immediately preceding quantity and fires once per decrease.
            _lastId = id; _lastQty = q;
        }

        /// <summary>
        /// -1 means no baseline yet, so the first frame holding a tobacco item never fires.
        /// </summary>
        static int _lastQty = -1;
        /// <summary>
        /// Starts ten seconds in the past, which puts it outside the eight-second window before any
        /// hold has happened.
        /// </summary>
        static float _upAt = -10f;

        // A puff of smoke rising from the mouth: a few grey sprites that drift up, spread and fade.
        static readonly List<(Transform t, float life, Vector3 vel)> _puffs = new List<(Transform, float, Vector3)>();
        /// <summary>
        /// Template material built on the first Puff; each sphere gets its own copy, so fading one
        /// puff leaves the others unchanged.
        /// </summary>
        static Material _puffMat;
        static void Puff()
        {
            var cam = UnityEngine.Camera.main; if (cam == null) return;
            if (_puffMat == null)
            {
                // Falls back to the built-in unlit colour shader when the render pipeline's unlit
                // shader is not found. The transparency settings sit in a try, so a shader lacking
                // those properties does not stop the puff.
                _puffMat = new UnityEngine.Material(UnityEngine.Shader.Find("Universal Render Pipeline/Unlit") ?? UnityEngine.Shader.Find("Unlit/Color"));
                try { _puffMat.SetFloat("_Surface", 1f); _puffMat.SetInt("_SrcBlend", 5); _puffMat.SetInt("_DstBlend", 10); _puffMat.SetInt("_ZWrite", 0); _puffMat.renderQueue = 3000; _puffMat.EnableKeyword("_SURFACE_TYPE_TRANSPARENT"); } catch { }
            }
            for (int i = 0; i < 4; i++)
            {
                var p = UnityEngine.GameObject.CreatePrimitive(UnityEngine.PrimitiveType.Sphere);
                // Without the collider, the spheres cannot collide with the player or the world.
                UnityEngine.Object.Destroy(p.GetComponent<UnityEngine.Collider>());
                p.name = "tb_SmokePuff";
                var m = new UnityEngine.Material(_puffMat); m.color = new UnityEngine.Color(0.86f, 0.86f, 0.88f, 0.30f);
                try { m.SetColor("_BaseColor", m.color); } catch { }
                p.GetComponent<UnityEngine.MeshRenderer>().sharedMaterial = m;
                // Spheres line up 0.55 to 0.85 m ahead of the camera and 0.18 m below it, with up
                // to 0.08 m of random sideways offset.
                p.transform.position = cam.transform.position + cam.transform.forward * (0.55f + i * 0.10f) + UnityEngine.Vector3.down * 0.18f + cam.transform.right * UnityEngine.Random.Range(-0.08f, 0.08f);
                p.transform.localScale = UnityEngine.Vector3.one * 0.05f;
                var vel = cam.transform.forward * UnityEngine.Random.Range(0.35f, 0.6f) + UnityEngine.Vector3.up * UnityEngine.Random.Range(0.3f, 0.5f) + UnityEngine.Random.insideUnitSphere * 0.15f;
                // The second tuple item holds a start time staggered 0.25 s apart, not a lifetime;
                // Animate leaves each sphere untouched until that time passes.
                _puffs.Add((p.transform, UnityEngine.Time.time + i * 0.25f, vel));
            }
        }
        static void Animate()
        {
            // Walks backwards so RemoveAt does not skip the following entry.
            for (int i = _puffs.Count - 1; i >= 0; i--)
            {
                var (t, start, vel) = _puffs[i];
                if (t == null) { _puffs.RemoveAt(i); continue; }
                float age = UnityEngine.Time.time - start; if (age < 0) continue;
                if (age > 3f) { UnityEngine.Object.Destroy(t.gameObject); _puffs.RemoveAt(i); continue; }
                t.position += vel * UnityEngine.Time.deltaTime;
                // Age runs from 0 to 3 s; at 1.5 s the scale is 0.185 and the alpha 0.15, halfway
                // between their start and end values.
                t.localScale = UnityEngine.Vector3.one * UnityEngine.Mathf.Lerp(0.05f, 0.32f, age / 3f);
                try
                {
                    var mat = t.GetComponent<UnityEngine.MeshRenderer>().sharedMaterial;
                    var c = mat.color; c.a = UnityEngine.Mathf.Lerp(0.30f, 0f, age / 3f); mat.color = c; mat.SetColor("_BaseColor", c);
                }
                catch { }
            }
        }

        /// <summary>
        /// Wrapped so a missing or failing logger never interrupts the frame's smoke detection.
        /// </summary>
        static void Kit_Info(string s)
        {
            try { Kit.Log?.Msg(s); } catch { }
        }
        static void Kit_Warn(string s)
        {
            try { Kit.Log?.Warning(s); } catch { }
        }
    }
}
