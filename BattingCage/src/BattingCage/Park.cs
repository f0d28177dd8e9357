/*
 * Builds and runs a second ballfield from a model file, either far off the map at a fixed origin
 * that a load-screen ferry reaches, or placed into the world and reached on foot. Build puts
 * together the model, colliders, floodlights, scoreboards, trees, bobbers, far cage and sea in one
 * pass, and keeps static handles (home frame, cage, departure sign, spot list) that Update reads
 * every frame for prompts, bobbing, sparks and the ball camera. Travel, GoHome and Taxi run
 * coroutines that cover the screen, build or teleport under the cover, then uncover. Reset must
 * run before a fresh Build, because Build does nothing while Root is set. Draw shows whatever hint
 * the frame's Update left, so it must run after Update.
 */
using ElleFen;
using HarmonyLib;
using Il2CppScheduleOne.AvatarFramework;
using Il2CppScheduleOne.AvatarFramework.Equipping;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.PlayerScripts;
using MelonLoader;
using S1API.Map;
using Schedule2;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using ZenroLix;

namespace BattingCage
{
    /// <summary>
    /// Floodlight Park: a second field (the model BC_Park.glb), reached by ferry
    /// or, on the map, on foot. Home plate, the far cage and the departure sign
    /// are the interaction spots; the ferry crossing is a load-screen teleport.
    /// </summary>
    internal static class Park
    {
        /// <summary>
        /// World position of the park root; AtPark, SeaY, ReturnSpot, NearTick and the ball
        /// camera's floor all measure from it.
        /// </summary>
        public static Vector3 Origin = new Vector3(-3000, 0, -3000);
        public static bool OnMap;                                     // built into the world
        /// <summary>
        /// Applied once to the root in Build, so every child, home frame and fence collider turns
        /// with it.
        /// </summary>
        public static float Yaw;                                     // model yaw on the map
        /// <summary>
        /// Baked into each bobber's rest height and added to SeaY, but only while OnMap.
        /// </summary>
        public static float BobLift;                                 // marsh bobbers above sea
        /// <summary>
        /// Unscaled time at which NearTick may run again; it throttles NearTick to once a second.
        /// </summary>
        private static float _nextNear;
        /// <summary>
        /// Feet to metres, used by FenceR.
        /// </summary>
        private const float Ft = 0.3048f;
        public static GameObject Root;
        /// <summary>
        /// Set by Build and cleared by Reset; _home is created on every Build, so code that runs
        /// only while Root is set reads it without a null check.
        /// </summary>
        private static Transform _home, _cageT, _depart;
        /// <summary>
        /// Water surface height: 3 m below the origin, matching the Ocean planes, raised by BobLift
        /// on the map; Splash starts its spray here.
        /// </summary>
        public static float SeaY => Origin.y - 3f + (OnMap ? BobLift : 0f);
        internal static Transform HomeFrame => _home;
        /// <summary>
        /// Arrival point, taken from the PK_Arrive marker or a fallback; ArrivePos treats a zero
        /// vector as never built.
        /// </summary>
        private static Vector3 _arrive;
        private static Quaternion _arriveRot = Quaternion.identity;
        public static readonly Vector3 ReleaseLocal = new Vector3(0f, 1.25f, 17.84f);
        /// <summary>
        /// True from the start of a ferry or taxi coroutine until its load screen closes; it blocks
        /// new trips and every interaction prompt.
        /// </summary>
        private static bool _traveling;
        private static bool _camOn;
        /// <summary>
        /// _camDir is fixed when a ball-camera run starts; _camPos is the last in-flight camera
        /// spot, held after the ball lands.
        /// </summary>
        private static Vector3 _camDir, _camPos;
        /// <summary>
        /// Cleared at the top of every Update and refilled by the prompt checks; Draw shows it only
        /// when non-empty.
        /// </summary>
        private static string _hint = "";
        /// <summary>
        /// Cached after the first successful load; stays null on failure so the next call tries
        /// again.
        /// </summary>
        private static Sprite _loadSprite;
        /// <summary>
        /// Spots and Base are parallel lists: Base[i] is the unscaled intensity of Spots[i], and
        /// Build clears and fills both together.
        /// </summary>
        private static readonly List<Light> Spots = new List<Light>();
        private static readonly List<float> Base = new List<float>();
        /// <summary>
        /// Global multiplier on every floodlight; it outlives a rebuild, so a new Build lights its
        /// spots at the current gain.
        /// </summary>
        public static float Gain = 1f;
        private static float _lightsAt;
        /// <summary>
        /// Arrival menu state: open flag, the time it opened and the point the player must stay
        /// near.
        /// </summary>
        private static bool _choice;
        private static float _choiceAt;
        private static Vector3 _choicePos;
        /// <summary>
        /// Ferry stop placement and facing; MoveStop changes them, and the trip home faces StopYaw
        /// + 180 so the player looks away from the stop.
        /// </summary>
        public static Vector3 StopPos = new Vector3(-78.9f, -2.2f, -84.9f);
        public static float StopYaw = -28f;
        /// <summary>
        /// The stop's root object and its FS_Use marker; with no marker UpdateStop never offers the
        /// ferry.
        /// </summary>
        private static GameObject _stop;
        private static Transform _stopUse;
        /// <summary>
        /// Created on the first Fireworks call and kept across rebuilds.
        /// </summary>
        private static Material[] _sparkMats;
        public static bool Built => Root != null;

        /// <summary>Is the player standing in the park (so Reset must not unload it)?</summary>
        public static bool AtPark
        {
            // Full 3D distance from Origin, compared squared to skip a square root: within 150 m
            // on the map, within 700 m off it.
            get
            {
                // Any exception while reading the player counts as not at the park.
                try
                {
                    var p = Player.Local;
                    if (p == null) return false;
                    float near = OnMap ? 150f : 700f;
                    return (p.transform.position - Origin).sqrMagnitude < near * near;
                }
                catch { return false; }
            }
        }

        /// <summary>
        /// Each entry is the bobber, its rest local position (BobLift included when on the map) and
        /// a random phase in [0, 6.28) so they do not move in step.
        /// </summary>
        static readonly List<(Transform t, Vector3 rest, float ph)> Bobbers = new List<(Transform t, Vector3 rest, float ph)>();
        /// <summary>
        /// Holds both splash drops and firework sparks; UpdateSparks moves them and destroys each
        /// one when its life ends.
        /// </summary>
        static readonly List<Spark> Sparks = new List<Spark>();
        /// <summary>
        /// Unseeded, shared by bobber phases, splash spray and firework colours; tree planting and
        /// textures use their own fixed seeds.
        /// </summary>
        static readonly System.Random Rng = new System.Random();
        /// <summary>
        /// V is velocity in metres per second; Born may lie in the future to stagger a burst; Life
        /// is in seconds.
        /// </summary>
        private sealed class Spark { public GameObject Go; public Vector3 V; public float Born, Life; }
        public static bool CamOn => _camOn;

        /// <summary>Set the stadium glow; lamps share one gain so any looks even.</summary>
        public static string SetGain(float g)
        {
            // Stored even when no spots exist, so the next Build picks it up; the loop stops at
            // the shorter list and skips destroyed lights.
            Gain = g;
            for (int i = 0; i < Spots.Count && i < Base.Count; i++)
                if (Spots[i] != null) Spots[i].intensity = Base[i] * CageCore.ParkLights.Value * Gain;
            return Spots.Count + " spots, gain " + g;
        }

        /// <summary>Retune the park floodlights' beam angle and reach.</summary>
        public static string SetSpot(float angle, float range)
        {
            // Changes only the current lights; a rebuild sets 90 degrees and 300 m again.
            foreach (var l in Spots)
                if (l != null) { l.spotAngle = angle; l.range = range; }
            return "ok";
        }

        // ---- Build ----------------------------------------------------------
        /// <summary>Outfield fence at angle (+/- 45 degrees off dead centre), as a
        /// radius in metres: 365 ft in centre, easing to 350 ft halfway out and
        /// 320 ft at the foul lines.</summary>
        public static float FenceR(float thetaDeg)
        {
            // u runs from 0 at centre to 1 at a foul line; angles past 45 degrees clamp to the
            // foul-line radius.
            float u = Mathf.Abs(thetaDeg) / 45f;     // 0 centre, 1 foul line
            float u0, rHigh, rLow;
            // Two halves, each a cosine ease from rHigh to rLow. For 11.25 degrees, u = 0.25, u0 =
            // 0.5, h = 0.5, giving 357.5 ft or about 108.97 m.
            if (u <= 0.5f)
            {
                u0 = u / 0.5f; rHigh = 365f; rLow = 350f;
            }
            else
            {
                u0 = Mathf.Clamp01((u - 0.5f) / 0.5f);
                rHigh = 350f; rLow = 320f;
            }
            // h runs from 0 to 1 with a flat slope at both ends, so the two halves join at 350 ft
            // without a kink.
            float h = (1f - Mathf.Cos(Mathf.PI * u0)) / 2f;
            return (rHigh + (rLow - rHigh) * h) * Ft;
        }

        public static void Build()
        {
            // A second call while built does nothing; Reset must clear Root before the park can be
            // rebuilt.
            if (Root != null) return;
            float t0 = Time.realtimeSinceStartup;
            Root = new GameObject("bc_FloodlightPark");
            Root.transform.position = Origin;
            // The root takes Origin and Yaw; the model is parented with local pose kept, so it
            // inherits both.
            Root.transform.rotation = Quaternion.Euler(0, Yaw, 0);

            var model = CageModels.Load("bc_ParkModel", "BC_Park.glb");
            model.transform.SetParent(Root.transform, false);
            ZenroLix.Models.MeshColliders(model, "COL_");
            // On the map the model's ferry is not used.
            if (OnMap)
                foreach (var tr in model.GetComponentsInChildren<Transform>(true))
                    if (tr != null && tr.name.StartsWith("PK_Ferry"))
                        tr.gameObject.SetActive(false);

            // Invisible collider shells; shadows only from pieces that stand up.
            foreach (var r in model.GetComponentsInChildren<Renderer>(true))
            {
                // Ground, seabed and edge-wall shells keep their colliders but are not drawn,
                // except that the seabed also loses its colliders on the map.
                var nm = r.name;
                if (nm.StartsWith("COL_Ground") || nm.StartsWith("COL_Seabed") || nm.StartsWith("COL_EdgeWall"))
                {
                    r.enabled = false; // invisible collider shell
                    // On the map the game's own sea and shore take the place of the seabed.
                    if (OnMap && nm.StartsWith("COL_Seabed"))
                        foreach (var cl in r.GetComponentsInChildren<Collider>(true)) cl.enabled = false;
                }
                else
                {
                    // Flat ground pieces, lines and bulbs cast no shadows.
                    bool standee = nm.Contains("Bulb") || nm.Contains("Lens") ||
                        nm.Contains("Rock") || nm.Contains("Grass") || nm.Contains("Track") ||
                        nm.Contains("Dirt") || nm.Contains("Chalk") || nm.Contains("Line") ||
                        nm.Contains("Isle") || nm.Contains("Seawall");
                    // Despite its name, standee marks the flat pieces, which get no shadows; every
                    // other visible piece casts them.
                    r.shadowCastingMode = standee ?
                        UnityEngine.Rendering.ShadowCastingMode.Off :
                        UnityEngine.Rendering.ShadowCastingMode.On;
                }
            }

            // Markers and the permanent home-plate frame.
            _home = new GameObject("bc_ParkHome").transform;
            // Created at the root's origin with no local rotation, so the home frame equals the
            // root frame; Update, WallColliders and Fireworks all work in it.
            _home.SetParent(Root.transform, false);
            foreach (var n in new[] { "Score_HR", "Score_MPH", "Score_DIST", "Score_SPLASH" })
            {
                var s = CageModels.Find(model.transform, n);
                if (s == null) continue;
                // Each score board is moved under the home frame keeping its world pose, then
                // turned so its forward axis points horizontally away from home plate.
                var fwd = s.position - _home.position; fwd.y = 0;
                s.SetParent(_home, true);
                s.rotation = Quaternion.LookRotation(fwd.normalized, Vector3.up);
                s.localScale = Vector3.one * 7.5f;
            }
            // The boards start at HR 0, MPH and DIST -1, and SPLASH at the saved count, so
            // splashes carry across builds.
            Scoreboard.Build(_home.gameObject);
            Scoreboard.Show(_home.gameObject, "HR", 0);
            Scoreboard.Show(_home.gameObject, "MPH", -1);
            Scoreboard.Show(_home.gameObject, "DIST", -1);
            Scoreboard.Show(_home.gameObject, "SPLASH", CageCore.Splashes.Value);

            // Floodlights: one spot lamp per marker, aimed at its matching target.
            Spots.Clear(); Base.Clear();
            foreach (var f in model.GetComponentsInChildren<Transform>(true))
            {
                if (!f.name.StartsWith("FL_Spot")) continue;
                // Substring(7) strips the FL_Spot prefix: a marker named FL_SpotA2 gives suffix
                // A2, side 2, and is aimed at FL_TargetA2.
                string n = f.name.Substring(7);
                int side = n.Length > 0 ? n[n.Length - 1] - '0' : 0;
                // Only suffixes ending in 1 or 2 get a lamp; any other last character, or an empty
                // suffix, is skipped.
                if (side != 1 && side != 2) continue;
                var tgt = CageModels.Find(model.transform, "FL_Target" + n);
                // A spot marker with no matching target gets no lamp.
                if (tgt == null) continue;
                var g = new GameObject("bc_ParkSpot" + n);
                g.transform.SetParent(Root.transform, false);
                g.transform.position = f.position;
                g.transform.rotation = Quaternion.LookRotation((tgt.position - f.position).normalized, Vector3.up);
                var l = g.AddComponent<Light>();
                l.type = LightType.Spot;
                l.spotAngle = 90f; l.innerSpotAngle = 55f; l.range = 300f;   // reach the outfield wall
                // Side 1 lamps burn dimmer than side 2.
                float baseAim = side == 1 ? 1.5f : 2.4f;
                Base.Add(baseAim);
                // Effective intensity is base times the ParkLights preference times Gain, the same
                // formula SetGain uses.
                l.intensity = baseAim * CageCore.ParkLights.Value * Gain;
                l.color = new Color(1f, 0.96f, 0.88f);
                l.shadows = LightShadows.None;
                Spots.Add(l);
            }

            // Spots aimed at the eye target.
            var eye = CageModels.Find(model.transform, "FL_EyeTarget");
            foreach (var f in model.GetComponentsInChildren<Transform>(true))
            {
                if (eye == null || !f.name.StartsWith("FL_EyeSpot")) continue;
                var g = new GameObject("bc_EyeSpot");
                g.transform.SetParent(Root.transform, false);
                g.transform.position = f.position;
                // Eye spots are short-range, fixed-intensity lights not in Spots, so SetGain,
                // SetSpot and the night switch in NearTick leave them alone.
                g.transform.LookAt(eye.position);
                var l = g.AddComponent<Light>();
                l.type = LightType.Spot; l.spotAngle = 60f; l.innerSpotAngle = 30f; l.range = 40f;
                l.intensity = 3.5f; l.color = new Color(1f, 0.93f, 0.8f); l.shadows = LightShadows.None;
            }
            foreach (var f in model.GetComponentsInChildren<Transform>(true))
            {
                // Only lamp markers whose names end in _-60 get a point light.
                if (!f.name.StartsWith("FL_Lamp") || !f.name.EndsWith("_-60")) continue;
                var g = new GameObject("bc_ParkLamp");
                g.transform.SetParent(Root.transform, false);
                g.transform.position = f.position;
                var l = g.AddComponent<Light>();
                l.type = LightType.Point; l.range = 16f; l.intensity = 6f;
                l.color = new Color(1f, 0.85f, 0.6f); l.shadows = LightShadows.None;
            }

            // The far batting cage down the right-field line.
            var cs = CageModels.Find(model.transform, "PK_CageSpot");
            // With no PK_CageSpot marker _cageT stays null, and Update and UpdateChoice then offer
            // no far cage.
            if (cs != null)
            {
                var c = CageModels.Cage();
                c.name = "bc_ParkCage";
                c.transform.SetParent(Root.transform, false);
                c.transform.position = cs.position;
                c.transform.rotation = cs.rotation;
                _cageT = c.transform;
                Scoreboard.Lights(c, true);
            }

            var ar = CageModels.Find(model.transform, "PK_Arrive");
            // The fallback is 0.2 m up and 70 m along world -z from Origin; this offset is not
            // turned by Yaw.
            _arrive = ar != null ? ar.position : (Origin + new Vector3(0, 0.2f, -70f));
            // Arrival always faces world +z, whatever the park's yaw.
            _arriveRot = Quaternion.LookRotation(Vector3.forward, Vector3.up);
            _depart = CageModels.Find(model.transform, "PK_DepartSign");
            PlantTrees(model);

            // The marsh bobbers bob and bank a little, each on its own phase.
            Bobbers.Clear();
            foreach (var t in model.GetComponentsInChildren<Transform>(true))
            {
                if (t.name.StartsWith("BOB_"))
                    Bobbers.Add((t, t.localPosition + Vector3.up * (OnMap ? BobLift : 0f),
                        (float)Rng.NextDouble() * 6.28f));
                else if (t.name.StartsWith("FL_Point_"))
                {
                    // Each FL_Point_ marker gets a point light parented to it, so it moves with
                    // the marker.
                    var pl = new GameObject("bc_ParkPoint").AddComponent<Light>();
                    pl.transform.SetParent(t, false);
                    pl.type = LightType.Point; pl.range = 30f; pl.intensity = 5f;
                    pl.color = new Color(1f, 0.85f, 0.55f); pl.shadows = LightShadows.None;
                }
            }
            // Must follow the creation of the home frame, which WallColliders finds by name.
            WallColliders();
            // Field and stand failures are logged and the build carries on, so the park still
            // works without them.
            try { FieldLook(model); } catch (Exception e) { MelonLogger.Warning("Floodlight Park field: " + e.Message); }
            try { ParkStands.Build(Root, model, _cageT); } catch (Exception e) { MelonLogger.Warning("Floodlight Park stands: " + e); }
            // Off the map the sea planes are laid; on the map the departure sign is dropped so no
            // ferry prompt appears.
            if (!OnMap) Ocean(); else _depart = null; // on the map the park is reached on foot
            MelonLogger.Msg($"Floodlight Park built in {Time.realtimeSinceStartup - t0:0.00} s ({Spots.Count} floodlights).");
            // Does something only on the map.
            AddPin();
        }
        /// <summary>
        /// A flat fan mesh for the infield dirt at height y: an arc of radius
        /// 28.96 m around a centre 18.44 m out from home plate, fanned from the plate.
        /// </summary>
        static Mesh InfieldSkin(float y)
        {
            // The arc's centre lies 18.44 m out from the plate (negative z here, mirrored below).
            var pv = new Vector2(0, -18.44f);
            float aa = 36.88f / Mathf.Sqrt(2f);
            // rr is where the arc meets the 45-degree foul lines: the positive root of rr² − aa·rr
            // − (28.96² − 18.44²) = 0, where 1994.5916 is four times that difference; it works out
            // to about 38.9 m from the plate.
            float rr = (aa + Mathf.Sqrt(aa * aa + 1994.5916f)) * 0.5f;
            var p1x = new Vector2(rr / Mathf.Sqrt(2f), -rr / Mathf.Sqrt(2f));
            // Angles from the arc centre to the two foul-line points; about −0.32 and −2.82 rad,
            // so the lerp sweeps through −π/2, the far side of the arc from the plate.
            float a1 = Mathf.Atan2(p1x.y - pv.y, p1x.x - pv.x), a2 = Mathf.Atan2(p1x.y - pv.y, -p1x.x - pv.x);
            if (a2 > a1) a2 -= 2 * Mathf.PI;
            // Vertex 0 is the plate itself; the 73 arc vertices that follow make a fan of 72
            // triangles from it.
            var v = new List<Vector3> { new Vector3(0, y, 0) };
            for (int i = 0; i <= 72; i++)
            {
                float th = Mathf.Lerp(a1, a2, i / 72f);
                v.Add(new Vector3(pv.x + Mathf.Cos(th) * 28.96f, y, pv.y + Mathf.Sin(th) * 28.96f));
            }
            // Negating z puts the arc in front of the plate (+z) but reverses the winding, which
            // the triangle loop corrects.
            for (int i = 0; i < v.Count; i++) v[i] = new Vector3(v[i].x, v[i].y, -v[i].z); // mirror along z
            var t = new List<int>();
            for (int i = 1; i <= 72; i++)
            {
                // The sign of the cross product's y picks the index order so every triangle faces
                // up.
                bool up = Vector3.Cross(v[i] - v[0], v[i + 1] - v[0]).y > 0f;
                t.Add(0); t.Add(up ? i : i + 1); t.Add(up ? i + 1 : i);
            }
            var uv = new Vector2[v.Count]; var nrm = new Vector3[v.Count];
            // UVs tile every 4 m in world x and z; all normals point straight up.
            for (int i = 0; i < v.Count; i++) { uv[i] = new Vector2(v[i].x / 4f, v[i].z / 4f); nrm[i] = Vector3.up; }
            var m2 = new Mesh();
            m2.name = "PK_InfieldSkin";
            m2.vertices = v.ToArray(); m2.normals = nrm; m2.uv = uv; m2.triangles = t.ToArray();
            m2.RecalculateBounds();
            return m2;
        }

        /// <summary>Turn face-down field surface meshes (warning track, baselines)
        /// face up; the infield dirt gets a fresh skin instead. Returns how many
        /// meshes were replaced.</summary>
        static int FaceUp(GameObject model)
        {
            int n = 0;
            foreach (var mf in model.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mf == null || mf.sharedMesh == null) continue;
                // A null name counts as empty, so such filters are skipped.
                var nm = mf.name ?? ""; bool isDirt = nm.StartsWith("PK_InfieldDirt");
                if (!isDirt && !nm.StartsWith("PK_WarningTrack") && !nm.StartsWith("PK_Baseline")) continue;
                var src = mf.sharedMesh;
                if (isDirt)
                {
                    // A fresh, even skin just above the top of the model's dirt.
                    float ry = src.bounds.max.y;
                    // The new skin sits 2 mm above the highest point of the old dirt so the two
                    // surfaces do not flicker against each other.
                    mf.sharedMesh = InfieldSkin(ry + 0.002f);
                    n++;
                }
                else
                {
                    int[] tris = src.triangles;
                    var vrt = src.vertices;
                    int up = 0, down = 0;
                    // Counts triangles facing up and down; vertical ones, with a zero y, count as
                    // neither.
                    for (int i = 0; i + 2 < tris.Length; i += 3)
                    {
                        float y = Vector3.Cross(vrt[tris[i + 1]] - vrt[tris[i]], vrt[tris[i + 2]] - vrt[tris[i]]).y;
                        if (y > 0) up++; else if (y < 0) down++;
                    }
                    // A mesh is flipped only when more triangles face down than up; a tie is left
                    // as it is.
                    if (down <= up) continue;
                    // The flipped mesh is a new instance, so other users of the source mesh are
                    // not changed.
                    var m = UnityEngine.Object.Instantiate(src);
                    // Swapping the second and third index of each triangle reverses its winding,
                    // so the normals are rebuilt afterwards.
                    for (int i = 0; i + 2 < tris.Length; i += 3) { int s = tris[i + 1]; tris[i + 1] = tris[i + 2]; tris[i + 2] = s; }
                    m.triangles = tris; m.RecalculateNormals(); m.RecalculateBounds();
                    mf.sharedMesh = m;
                    n++;
                }
            }
            return n;
        }

        /// <summary>
        /// The park's field look: generated mow-striped grass and clay textures
        /// replace the model's grass and dirt materials, and the stand materials
        /// get back-face culling turned off so they read from both sides.
        /// </summary>
        static void FieldLook(GameObject model)
        {
            if (model == null) return;
            int turned = FaceUp(model);
            if (turned > 0) MelonLogger.Msg("Floodlight Park: turned " + turned + " field surface(s) face up (infield dirt, warning track).");
            // Mow-stripe the grass texture: two shades in halves, a faint line at each seam.
            var tex = new Texture2D(256, 256, TextureFormat.RGBA32, true);
            // Fixed seed, so the grass and the clay, which draws from the same generator next,
            // come out the same on every build.
            var rng = new System.Random(808);
            var px = new Color32[256 * 256];
            for (int j = 0; j < 256; j++)
                for (int i = 0; i < 256; i++)
                {
                    // Left half of each tile is lighter (0.62) than the right (0.5), giving two
                    // mow stripes per tile repeat.
                    bool wt = i < 128;
                    float noise = (float)rng.NextDouble() * 0.06f - 0.03f;
                    // Columns within 2 px of the centre seam or of either edge get 0.015 darker,
                    // e.g. i = 127 or i = 1, so the wrap seam is lined too.
                    float band = Mathf.Min(Mathf.Abs(i - 128), Mathf.Min(i, 255 - i)) < 2 ? -0.015f : 0f;
                    float gL = (wt ? 0.62f : 0.5f) + noise + band;
                    // Green-led tint: gL of 0.62 gives about (0.26, 0.62, 0.20).
                    px[j * 256 + i] = new Color(gL * 0.42f, gL, gL * 0.32f);
                }
            // Mipmaps are built on Apply so trilinear and anisotropic filtering have levels to
            // blend.
            tex.SetPixels32(px); tex.wrapMode = TextureWrapMode.Repeat; tex.filterMode = FilterMode.Trilinear; tex.anisoLevel = 8; tex.Apply(true);
            // Clay with a little random grain.
            var cr = new Texture2D(128, 128, TextureFormat.RGBA32, true);
            var cpx = new Color32[128 * 128];
            for (int k = 0; k < cpx.Length; k++)
            { float n = (float)rng.NextDouble() * 0.08f; cpx[k] = new Color(0.62f + n, 0.42f + n * 0.8f, 0.28f + n * 0.6f); }
            cr.SetPixels32(cpx); cr.wrapMode = TextureWrapMode.Repeat; cr.filterMode = FilterMode.Trilinear; cr.Apply(true);
            Material kGrass = null, kDirt = null; int gn = 0, dn = 0, tn = 0;
            foreach (var r in model.GetComponentsInChildren<Renderer>(true))
            {
                var mats = r.sharedMaterials; bool ch = false;
                for (int i = 0; i < mats.Length; i++)
                {
                    var m = mats[i]; if (m == null) continue;
                    var n = m.name ?? "";
                    if (n.Contains("PK_Grass") && !n.Contains("PK_GrassOut"))
                    {
                        // A single mowed material is copied from the first matching source and
                        // shared by all grass slots; the _BaseMap and _BaseColor calls are in try
                        // for shaders that lack them.
                        if (kGrass == null) { kGrass = new Material(m); kGrass.name = "PK_Grass_Mowed"; kGrass.mainTexture = tex; kGrass.color = Color.white; try { kGrass.SetTexture("_BaseMap", tex); kGrass.SetColor("_BaseColor", Color.white);} catch {} }
                        mats[i] = kGrass; ch = true; gn++;
                    }
                    else if (n.Contains("PK_Dirt"))
                    {
                        // Same pattern for the clay: one copy from the first dirt material, shared
                        // by every dirt slot.
                        if (kDirt == null) { kDirt = new Material(m); kDirt.name = "PK_Dirt_Clay"; kDirt.mainTexture = cr; kDirt.color = Color.white; try { kDirt.SetTexture("_BaseMap", cr); kDirt.SetColor("_BaseColor", Color.white);} catch {} }
                        mats[i] = kDirt; ch = true; dn++;
                    }
                    else if (n.Contains("PK_Seat") || n.Contains("PK_Concrete") ||
                             n.Contains("PK_Navy"))
                    {
                        // A _Cull value of 0 turns culling off, so stand faces show from both
                        // sides; this edits the shared material in place.
                        try { m.SetFloat("_Cull", 0f); m.doubleSidedGI = true; tn++; } catch {}
                    }
                }
                // The array read from sharedMaterials is a copy, so swaps take effect only when it
                // is assigned back.
                if (ch) r.sharedMaterials = mats;
                // Never occlusion-culled.
                try { r.allowOcclusionWhenDynamic = false; } catch {}
            }
            // LOD groups off: the full detail is always drawn.
            foreach (var lod in model.GetComponentsInChildren<LODGroup>(true))
            {
                // Disabling each LOD group keeps the full-detail meshes drawn at any distance.
                try { lod.enabled = false; } catch {}
            }
            MelonLogger.Msg($"Floodlight Park: mowed grass on {gn}, clay on {dn}, {tn} stand material(s) drawn both sides.");
        }

        /// <summary>
        /// Trees for the park, planted from the game's own terrain tree prototypes
        /// (tall ones only, no bushes, rocks or palms) at the model's TREE_ markers.
        /// If none exist the marked spots simply sit bare.
        /// </summary>
        static void PlantTrees(GameObject model)
        {
            var pool = new List<GameObject>();
            var seen = new HashSet<string>();
            try
            {
                foreach (var t in Terrain.activeTerrains)
                {
                    if (t == null || t.terrainData == null) continue;
                    foreach (var tp in t.terrainData.treePrototypes)
                    {
                        var pf = tp?.prefab;
                        // Prefabs are kept once per name across all active terrains.
                        if (pf == null || !seen.Add(pf.name)) continue;
                        string nm = pf.name.ToLowerInvariant();
                        if (nm.Contains("bush") || nm.Contains("shrub") || nm.Contains("grass") ||
                            nm.Contains("rock") || nm.Contains("dead") || nm.Contains("stump") ||
                            nm.Contains("log") || nm.Contains("palm")) continue;
                        // Tall trees only: between 3 and 40 m high.
                        Bounds b = default; bool have = false;
                        // Height comes from the union of all the prefab's renderer bounds; prefabs
                        // with no renderer are skipped.
                        foreach (var rd in pf.GetComponentsInChildren<Renderer>(true))
                        { if (rd == null) continue; if (!have) { b = rd.bounds; have = true; } else b.Encapsulate(rd.bounds); }
                        if (have && b.size.y > 3f && b.size.y < 40f) pool.Add(pf);
                    }
                }
            }
            catch (Exception e) { MelonLogger.Warning("Floodlight Park trees: " + e.Message); }
            // With no suitable prototype nothing is planted and the model's placeholder trees stay
            // visible.
            if (pool.Count == 0) return;
            // Fixed seed, so each marker gets the same kind, yaw and size on every build as long
            // as the pool comes out in the same order.
            var rng = new System.Random(1951);
            int n = 0;
            foreach (var tr in model.GetComponentsInChildren<Transform>(true))
            {
                if (!tr.name.StartsWith("TREE_")) continue;
                try
                {
                    var src = pool[rng.Next(pool.Count)];
                    var t = UnityEngine.Object.Instantiate(src, Root.transform);
                    t.name = "bc_ParkTree";
                    t.transform.position = tr.position;
                    t.transform.rotation = Quaternion.Euler(0, (float)rng.NextDouble() * 360f, 0);
                    // Each tree is 1 to 1.5 times the prefab's own scale.
                    t.transform.localScale = src.transform.localScale * (1f + (float)rng.NextDouble() * 0.5f);
                    t.SetActive(true);
                    n++;
                }
                catch { }
            }
            // With enough real trees planted, hide the model's own placeholder trees.
            if (n >= 10)
                foreach (var rd in model.GetComponentsInChildren<Renderer>(true))
                    if (rd.name.StartsWith("PK_TreeTrunk") || rd.name.StartsWith("PK_TreeTop")) rd.enabled = false;
            MelonLogger.Msg($"Floodlight Park: planted {n} of the game's trees ({pool.Count} kinds).");
        }
        /// <summary>Invisible box colliders along the wall chords.</summary>
        static void WallColliders()
        {
            // Builds 48 boxes, from −48 to +46 degrees in 2-degree steps, so they cover ±48
            // degrees; past ±45 FenceR holds the foul-line radius.
            var home = Root.transform.Find("bc_ParkHome"); if (home == null) return;
            var cols = new GameObject("bc_WallCols").transform;
            cols.SetParent(home, false);
            for (float th = -48f; th < 48f; th += 2f)
            {
                float r1 = FenceR(th), r2 = FenceR(th + 2f);
                // In home-frame space 0 degrees is +z, straight out to centre field; each box
                // spans the chord between two fence points.
                var p1 = new Vector3(Mathf.Sin(th * Mathf.Deg2Rad), 0, Mathf.Cos(th * Mathf.Deg2Rad)) * r1;
                var p2 = new Vector3(Mathf.Sin((th + 2f) * Mathf.Deg2Rad), 0, Mathf.Cos((th + 2f) * Mathf.Deg2Rad)) * r2;
                var mid = (p1 + p2) / 2f; var seg = p2 - p1;
                var outw = new Vector3(mid.x, 0, mid.z).normalized;
                var g = new GameObject("bc_WallCol");
                g.transform.SetParent(cols, false);
                // Pushed 0.35 m outward so the inner face sits near the fence line, and raised 1.5
                // m so the 3 m box stands on the ground.
                g.transform.localPosition = mid + outw * 0.35f + Vector3.up * 1.5f;
                g.transform.localRotation = Quaternion.LookRotation(seg.normalized, Vector3.up);
                var bc = g.AddComponent<BoxCollider>();
                // 0.7 m thick and 0.3 m longer than the chord so neighbouring boxes overlap at the
                // joints.
                bc.size = new Vector3(0.7f, 3f, seg.magnitude + 0.3f);
            }
        }

        /// <summary>The sea around the park off the map: a large water material
        /// from the scene if there is one, else a plain dark blue, on a 5 x 5 grid
        /// of planes.</summary>
        static void Ocean()
        {
            Material water = null;
            try
            {
                // Takes the first scene renderer whose shader name contains water and which is
                // over 100 m wide; errors fall through to the plain material.
                foreach (var mr in UnityEngine.Object.FindObjectsOfType<MeshRenderer>())
                {
                    var m = mr != null ? mr.sharedMaterial : null;
                    if (m == null || m.shader == null || !m.shader.name.ToLowerInvariant().Contains("water")) continue;
                    if (mr.bounds.size.x > 100f) { water = m; break; }
                }
            }
            catch { }
            if (water == null)
                water = ZenroLix.Models.Mat("bc_ParkWater", new Color(0.02f, 0.06f, 0.11f), 0f, 0.92f);
            // A Unity plane is 10 m square, so scale 40 makes 400 m tiles that butt together into
            // a 2 km square, shifted 40 m along +z and 3 m below the origin to match SeaY.
            for (int x = -2; x <= 2; x++)
                for (int z = -2; z <= 2; z++)
                {
                    var p = GameObject.CreatePrimitive(PrimitiveType.Plane);
                    // Colliders are removed, so the sea planes are visual only.
                    UnityEngine.Object.Destroy(p.GetComponent<Collider>());
                    p.name = "bc_ParkSea";
                    p.transform.SetParent(Root.transform, false);
                    p.transform.localPosition = new Vector3(x * 400f, -3f, z * 400f + 40f);
                    p.transform.localScale = new Vector3(40f, 1f, 40f);
                    var mr = p.GetComponent<MeshRenderer>();
                    mr.sharedMaterial = water;
                    mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                }
        }

        // ---- Travel ---------------------------------------------------------
        public static void Travel()
        {
            if (_traveling || Cage.Batting) return;
            // On the map there is no ferry; the player is told to walk instead.
            if (OnMap)
            {
                FortifyApi.Notify("Floodlight Park", "Floodlight Park is on the map now, out in the water off the Westville beach. " +
                    "Walk out the pier to it.");
                return;
            }
            try
            {
                var p = Player.Local;
                // The return spot is saved only when leaving from elsewhere, as x,y,z,yaw in
                // invariant culture, the format ReturnSpot parses.
                if (p != null && !AtPark)
                {
                    var t = p.transform.position; var rr = p.transform.eulerAngles;
                    CageCore.ReturnTo.Value = string.Format(CultureInfo.InvariantCulture,
                        "{0:0.00},{1:0.00},{2:0.00},{3:0}", t.x, t.y, t.z, rr.y);
                    CageCore.SavePrefs(); // survive a quit to the menu mid-swing
                }
            }
            catch { }
            MelonCoroutines.Start(Ferry(true));
        }
        /// <summary>
        /// Batting is left before the ferry home starts, since Travel and the prompts refuse to run
        /// while batting.
        /// </summary>
        public static void GoHome()
        { if (_traveling) return; if (Cage.Batting) Cage.Leave(); MelonCoroutines.Start(Ferry(false)); }
        /// <summary>True when the saved return spot is far enough from the park
        /// (over 900 m) to take the ferry back to it.</summary>
        static bool ReturnSpot(out Vector3 p, out Quaternion r)
        {
            p = Vector3.zero; r = Quaternion.identity;
            // Needs at least x, y and z; a missing or unreadable yaw becomes 0.
            var s = (CageCore.ReturnTo?.Value ?? "").Split(',');
            if (s.Length < 3) return false;
            var inv = CultureInfo.InvariantCulture;
            if (!float.TryParse(s[0], NumberStyles.Float, inv, out float x) ||
                !float.TryParse(s[1], NumberStyles.Float, inv, out float y) ||
                !float.TryParse(s[2], NumberStyles.Float, inv, out float z)) return false;
            float yaw = s.Length > 3 && float.TryParse(s[3], NumberStyles.Float, inv, out float yw) ? yw : 0f;
            // Lifted 0.3 m so the player lands above the ground rather than in it.
            p = new Vector3(x, y + 0.3f, z); r = Quaternion.Euler(0, yaw, 0);
            // A spot within 900 m of the park is refused and the ferry falls back to the stop;
            // e.g. (−60, 1, −70) is about 4150 m from Origin, so it is used.
            return (p - Origin).sqrMagnitude > 900f * 900f;
        }

        /// <summary>Where the player arrives at the park, or false while it is
        /// not built.</summary>
        public static bool ArrivePos(out Vector3 p)
        {
            p = _arrive;
            // Zero after Reset until the next Build sets it.
            return Root != null && _arrive != Vector3.zero;
        }

        /// <summary>
        /// A water-taxi ride to any spot behind the load screen; atPark adds the
        /// park's welcome note on arrival.
        /// </summary>
        public static void Taxi(Vector3 dest, Quaternion rot, string msg, bool atPark)
        {
            if (_traveling) return;
            MelonCoroutines.Start(TaxiRun(dest, rot, msg, atPark));
        }

        static IEnumerator TaxiRun(Vector3 dest, Quaternion rot, string msg, bool atPark)
        {
            // Waits until the load screen covers or 2.5 s of unscaled time pass, then one more
            // frame, before teleporting.
            _traveling = true;
            LoadScreen.Open(msg, Sprite());
            float t = 0; while (!LoadScreen.Covered && t < 2.5f) { t += Time.unscaledDeltaTime; yield return null; }
            yield return null;
            // A failed teleport is only logged; the cover still closes and the travel flag still
            // clears.
            try { Teleport(dest, rot); }
            catch (Exception e) { MelonLogger.Warning("Water taxi: " + e.Message); }
            // Holds the cover 1.2 s so the new area has time to settle before it is shown.
            t = 0; while (t < 1.2f) { t += Time.unscaledDeltaTime; yield return null; }
            LoadScreen.Close();
            _traveling = false;
            if (atPark) Cage.Announce("FLOODLIGHT PARK", "Walk up to home plate for the Home Run Derby. The water taxi back to Bayside waits at the end of the pier.");
        }

        static IEnumerator Ferry(bool toPark)
        {
            _traveling = true;
            // Same shape as TaxiRun but builds the park under the cover, so the stall of Build is
            // hidden.
            LoadScreen.Open(toPark ? "Taking the ferry to Floodlight Park..." : "Taking the ferry back to Hyland Point...", Sprite());
            float t = 0; while (!LoadScreen.Covered && t < 2.5f) { t += Time.unscaledDeltaTime; yield return null; }
            yield return null; // one more frame under the cover before building/teleporting
            try
            {
                if (toPark)
                {
                    Build();
                    Teleport(_arrive, _arriveRot);
                    // The arrival menu opens only on the trip out.
                    OpenChoice();
                }
                else
                {
                    // Home again: back to the saved spot, else to the ferry stop,
                    // facing away from it.
                    if (ReturnSpot(out var rp, out var rr)) Teleport(rp, rr);
                    else Teleport(_stopUse != null ? _stopUse.position + Vector3.up * 0.3f
                        : new Vector3(-58f, 0.3f, -66f), Quaternion.Euler(0, StopYaw + 180f, 0));
                }
            }
            catch (Exception e) { MelonLogger.Warning("Floodlight Park ferry: " + e.Message); }
            // Held 1.6 s, a little longer than the taxi's cover.
            t = 0; while (t < 1.6f) { t += Time.unscaledDeltaTime; yield return null; }
            LoadScreen.Close();
            _traveling = false;
            if (toPark) Cage.Announce("FLOODLIGHT PARK", "Walk up to home plate for the Home Run Derby, or try the cage down the right-field line.");
        }

        static void Teleport(Vector3 p, Quaternion r)
        {
            // The movement singleton's teleport takes the rotation too; the fallback only moves
            // the transform and ignores the rotation.
            var mv = PlayerSingleton<PlayerMovement>.Instance;
            if (mv != null) mv.Teleport(p, r, true);
            else if (Player.Local != null) Player.Local.transform.position = p;
        }

        static Sprite Sprite()
        {
            // Reads the stream whole into bytes, decodes it into a texture and wraps it in a
            // sprite; both are marked DontUnloadUnusedAsset so they survive asset unloads.
            if (_loadSprite != null) return _loadSprite;
            try
            {
                using var s = Res.Open("BattingCage.img.bc_park_load.jpg");
                if (s == null) return null;
                using var ms = new MemoryStream(); s.CopyTo(ms);
                var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false); UnityEngine.ImageConversion.LoadImage(tex, new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<byte>(ms.ToArray()), false); tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
                _loadSprite = UnityEngine.Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f)); _loadSprite.hideFlags = HideFlags.DontUnloadUnusedAsset;
            }
            catch (Exception e) { MelonLogger.Warning("Floodlight Park loading picture: " + e.Message); }
            return _loadSprite;
        }

        // ---- Lifecycle ------------------------------------------------------
        public static void OnLoaded()
        {
            // Reset first so Build can run again, then the ferry stop; a player already within
            // park range is rebuilt around and set at the arrival point.
            Reset();
            BuildStop();
            // Never unload the park out from under a player who is standing in it.
            if (AtPark)
            {
                try { Build(); Teleport(_arrive, _arriveRot); }
                catch (Exception e) { MelonLogger.Warning("Floodlight Park: " + e.Message); }
            }
        }
        static MapPOI _pin;
        public static void Reset()
        {
            // Every handle is cleared so the next Build starts fresh; of the park's objects only
            // the ferry stop is destroyed here.
            try { _pin?.Remove(); } catch { }
            _pin = null;
            Root = null; _choice = false;
            if (_stop != null) UnityEngine.Object.Destroy(_stop);
            _stop = null; _stopUse = null;
            _depart = null; _cageT = null; _home = null;
            _traveling = false; _camOn = false;
            Spots.Clear(); Sparks.Clear();
            LoadScreen.Reset();
        }

        public static void Update()
        {
            // Order matters: the map tick, the load screen and clearing the hint run first, then
            // the stop and menu checks, which work even without a park.
            if (OnMap) NearTick();
            LoadScreen.Update();
            _hint = "";
            UpdateStop();
            UpdateChoice();
            // With no park, a running ball camera is ended and nothing else runs.
            if (Root == null) { if (_camOn) EndBallCam(); return; }
            UpdateSparks();
            BallCam();
            float now = Time.time;
            foreach (var b in Bobbers)
            {
                if (b.t == null) continue;
                // Each bobber rises and falls 0.12 m around its rest, with pitch and roll of up to
                // 3 degrees at different rates; its yaw is kept.
                b.t.localPosition = b.rest + Vector3.up * (Mathf.Sin(now * 0.9f + b.ph) * 0.12f);
                b.t.localRotation = Quaternion.Euler(Mathf.Sin(now * 0.7f + b.ph) * 3f,
                    b.t.localEulerAngles.y, Mathf.Cos(now * 0.8f + b.ph) * 3f);
            }
            // Prompts are skipped while batting, travelling or with the cursor showing.
            if (Cage.Batting || _traveling || Cursor.visible) return;
            var pl = Player.Local; if (pl == null || !AtPark) return;
            var pp = pl.transform.position;
            var key = FortifyApi.UseKey;
            // Home plate zone in home-frame space: within 3.2 m horizontally and 2 m vertically;
            // it is checked first and returns, so only one prompt shows.
            var h = _home.InverseTransformPoint(pp);
            if (new Vector2(h.x, h.z).magnitude < 3.2f && Mathf.Abs(h.y) < 2f)
            {
                _hint = $"[{key}] Step up to the plate  -  press Y at the plate for the Home Run Derby";
                if (FortifyApi.KeyDown(key)) Cage.EnterAt(_home, Cage.Venue.Field);
                return;
            }
            if (_cageT != null)
            {
                var lp = _cageT.InverseTransformPoint(pp);
                // Cage box in the cage's local space: x within ±2 m, z from −1.45 to 2.2 m, y
                // within ±2 m.
                if (Mathf.Abs(lp.x) < 2.0f && lp.z > -1.45f && lp.z < 2.2f && Mathf.Abs(lp.y) < 2f)
                {
                    _hint = $"[{key}] Step up to the plate in the batting cage";
                    if (FortifyApi.KeyDown(key)) Cage.EnterAt(_cageT, Cage.Venue.ParkCage);
                    return;
                }
            }
            // The departure sign is null on the map, so this prompt appears only off it.
            if (_depart != null && (pp - _depart.position).sqrMagnitude < 3.2f * 3.2f)
            {
                _hint = $"[{key}] Take the ferry back to Hyland Point";
                if (FortifyApi.KeyDown(key)) GoHome();
            }
        }

        public static void FixedUpdate() { }

        /// <summary>Once a second on the map: build the park on first approach
        /// (within 450 m), show it within 500 m or while batting, and light the
        /// floodlights only from 18:00 to 06:30 game time.</summary>
        static void NearTick()
        {
            // Throttled to once a second of unscaled time; distance is horizontal only.
            if (Time.unscaledTime < _nextNear) return;
            _nextNear = Time.unscaledTime + 1f;
            var pl = Player.Local; if (pl == null) return;
            var d = pl.transform.position - Origin; d.y = 0;
            float dist = d.magnitude;
            if (Root == null)
            {
                // The tick that builds returns at once; showing and lighting start on the next
                // tick.
                if (dist >= 450f) return;
                try { Build(); } catch (Exception e) { MelonLogger.Warning("Floodlight Park (map): " + e.Message); }
                return;
            }
            // Built within 450 m but hidden only past 500 m, so walking near the edge does not
            // toggle it; it stays shown while batting.
            bool want = dist < 500f || Cage.Batting;
            if (Root.activeSelf != want) Root.SetActive(want);
            bool lit = true;
            try
            {
                int t = Il2CppScheduleOne.DevUtilities.NetworkSingleton<Il2CppScheduleOne.GameTime.TimeManager>.Instance.CurrentTime;
                // CurrentTime is read as HHMM: 1830 gives 1110 minutes, lit; 629 gives 389, lit;
                // 630 gives 390, dark.
                int mins = (t / 100) * 60 + t % 100;
                // If the time cannot be read the lights stay on.
                lit = mins >= 1080 || mins < 390; // 18:00-06:30
            }
            catch { }
            // Only the floodlights in Spots switch; eye spots and lamps stay lit.
            foreach (var l in Spots) if (l != null && l.enabled != lit) l.enabled = lit;
        }

        // ---- Pick your cage (nothing shown until you take the turn) ---------
        static void OpenChoice()
        {
            _choice = true;
            _choiceAt = Time.time;
            // Anchored to the arrival point, so the menu closes once the player walks away.
            _choicePos = _arrive;
        }

        static void UpdateChoice()
        {
            if (!_choice) return;
            var pl = Player.Local;
            // Closes when the park is gone, batting starts, 45 s pass or the player is more than 8
            // m from the arrival point.
            if (Root == null || Cage.Batting || Time.time > _choiceAt + 45f ||
                (pl != null && (pl.transform.position - _choicePos).sqrMagnitude > 8f * 8f)) { _choice = false; return; }
            // No keys are read while the load screen still covers.
            if (pl == null || LoadScreen.Covered) return;
            // 1 takes the far cage if there is one, 2 the home plate with a Derby, 3 or Escape
            // just closes the menu.
            if (FortifyApi.KeyDown(KeyCode.Alpha1) || FortifyApi.KeyDown(KeyCode.Keypad1))
            {
                _choice = false;
                if (_cageT != null) Cage.EnterAt(_cageT, Cage.Venue.ParkCage);
            }
            else if (FortifyApi.KeyDown(KeyCode.Alpha2) || FortifyApi.KeyDown(KeyCode.Keypad2))
            {
                _choice = false;
                Cage.EnterAt(_home, Cage.Venue.Field);
                Cage.Derby();
            }
            else if (FortifyApi.KeyDown(KeyCode.Alpha3) || FortifyApi.KeyDown(KeyCode.Keypad3) || FortifyApi.KeyDown(KeyCode.Escape))
            {
                _choice = false; // wander the grounds first
            }
        }

        static void DrawChoice()
        {
            if (!_choice || Root == null || LoadScreen.Covered || Cursor.visible) return;
            // Sizes scale with screen height over 1080: at 1080p the box is 520 by 250 px,
            // centred, with its top at 324 px.
            float W = Screen.width, H = Screen.height, S = H / 1080f;
            float w = 520f * S, h = 250f * S;
            var box = new Rect((W - w) / 2, H * 0.30f, w, h);
            Ui.Fill(box, new Color(0.03f, 0.06f, 0.13f, 0.85f));
            Ui.Fill(new Rect(box.x, box.y, box.width, 4 * S), new Color(1f, 0.6f, 0.15f));
            Ui.Text(new Rect(box.x, box.y + 14 * S, w, 40 * S), "FLOODLIGHT PARK", Mathf.RoundToInt(30 * S),
                new Color(1f, 0.8f, 0.3f), TextAnchor.MiddleCenter, true);
            Ui.Text(new Rect(box.x, box.y + 52 * S, w, 26 * S), "What do you want to do?",
                Mathf.RoundToInt(17 * S), Color.white, TextAnchor.MiddleCenter);
            string[] keys = { "1", "2", "3" };
            string[] opts = { "Batting cage practice", "Home Run Derby on the field", "Look around the park" };
            for (int i = 0; i < 3; i++)
            {
                // Rows sit 46 units apart starting 92 units below the box top, each with a 36-unit
                // key square and its label to the right.
                float y = box.y + 92 * S + i * 46 * S;
                var b = new Rect(box.x + 70 * S, y, 36 * S, 36 * S);
                Ui.Fill(b, new Color(1f, 1f, 1f, 0.92f));
                Ui.Text(b, keys[i], Mathf.RoundToInt(18 * S), new Color(0.05f, 0.08f, 0.16f), TextAnchor.MiddleCenter, true);
                Ui.Text(new Rect(b.xMax + 16 * S, b.y, w - 140 * S, 36 * S), opts[i],
                    Mathf.RoundToInt(19 * S), Color.white, TextAnchor.MiddleLeft);
            }
        }

        // ---- Ferry stop -----------------------------------------------------
        public static void BuildStop()
        {
            // Built once per load and never on the map.
            if (OnMap || _stop != null) return; // on the map the park is reached on foot
            try
            {
                _stop = CageModels.Load("bc_FerryStop", "BC_FerryStop.glb");
                // Lowered or raised onto the ground under one corner when Ground finds a surface
                // nearby.
                _stop.transform.position = Ground(StopPos, StopYaw);
                _stop.transform.rotation = Quaternion.Euler(0, StopYaw, 0);
                ZenroLix.Models.MeshColliders(_stop, "COL_"); // solid ground for the player to stand on
                _stopUse = CageModels.Find(_stop.transform, "FS_Use");
                // A point lamp parented to the lamp marker.
                var lamp = CageModels.Find(_stop.transform, "FS_Lamp");
                if (lamp != null)
                {
                    var l = new GameObject("bc_StopLamp").AddComponent<Light>();
                    l.transform.SetParent(lamp, false); l.type = LightType.Point; l.range = 10f;
                    l.intensity = 4f; l.color = new Color(1f, 0.85f, 0.6f); l.shadows = LightShadows.None;
                }
            }
            catch (Exception e) { MelonLogger.Warning("Floodlight ferry stop: " + e.Message); }
        }

        /// <summary>Dev: slide the ferry stop so it does not fight the world.</summary>
        public static string MoveStop(float x, float y, float z, float yaw)
        {
            // The fields change even with no stop built, so the next BuildStop uses them.
            StopPos = new Vector3(x, y, z); StopYaw = yaw;
            if (_stop != null) { _stop.transform.position = Ground(StopPos, StopYaw); _stop.transform.rotation = Quaternion.Euler(0, yaw, 0); }
            return "stop at " + StopPos + " yaw " + yaw;
        }

        /// <summary>Settle the stop onto the ground by a ray under one of its
        /// corners, if a surface lies within 1.5 m of the set height; else keep
        /// the set height.</summary>
        static Vector3 Ground(Vector3 p, float yaw)
        {
            // Casts from 4 m above a corner offset turned by yaw, 8 m down, skipping layer 2 and
            // triggers; e.g. set y −2.2 and a hit at −1.0 differ by 1.2 m, so the stop sits at
            // −1.0.
            var q = Quaternion.Euler(0, yaw, 0);
            if (Physics.Raycast(p + q * new Vector3(2, 0, -2.6f) + Vector3.up * 4, Vector3.down, out var hit, 8f,
                    ~(1 << 2), QueryTriggerInteraction.Ignore) && Mathf.Abs(hit.point.y - p.y) < 1.5f)
                return new Vector3(p.x, hit.point.y, p.z);
            return p;
        }

        static void UpdateStop()
        {
            // No ferry prompt while at the park, batting, travelling or with the cursor showing.
            if (_stopUse == null || Cage.Batting || _traveling || Cursor.visible || AtPark) return;
            var pl = Player.Local; if (pl == null) return;
            // The prompt shows within 3.2 m of the FS_Use marker.
            if ((pl.transform.position - _stopUse.position).sqrMagnitude > 3.2f * 3.2f) return;
            _hint = $"[{FortifyApi.UseKey}] Take the ferry to Floodlight Park";
            if (FortifyApi.KeyDown(FortifyApi.UseKey)) Travel();
        }

        public static void Draw()
        {
            // The menu draws over the load screen, and the hint over both.
            LoadScreen.Draw();
            DrawChoice();
            if (_hint.Length > 0 && !Cursor.visible)
            {
                float W = Screen.width, H = Screen.height, S = H / 1080f;
                // The hint sits at 78% of screen height, drawn twice: a dark copy 2 px down and
                // right as a shadow, then the light text.
                var r = new Rect(0, H * 0.78f, W, 40 * S);
                Ui.Text(new Rect(r.x + 2, r.y + 2, r.width, r.height), _hint, Mathf.RoundToInt(22 * S), new Color(0, 0, 0, 0.6f), TextAnchor.MiddleCenter, true);
                Ui.Text(r, _hint, Mathf.RoundToInt(22 * S), new Color(1f, 0.95f, 0.85f), TextAnchor.MiddleCenter, true);
            }
        }

        static void BallCam()
        {
            PlayerCamera cam;
            // If the camera singleton cannot be read the ball camera does nothing this frame.
            try { cam = PlayerSingleton<PlayerCamera>.Instance; } catch { return; }
            if (cam == null) return;
            // Runs only while batting, with the ball camera wanted and allowed by preference and a
            // ball position available.
            if (Cage.Batting && Cage.BallCamWanted && Cage.BallPos(out var bp) && CageCore.BallCam.Value)
            {
                if (!_camOn)
                {
                    // The direction is chosen once per run: the ball's horizontal velocity if its
                    // squared speed tops 0.5, else home plate's forward, else world forward.
                    var hvel = Cage.BallVelocity; hvel.y = 0;
                    _camDir = hvel.sqrMagnitude > 0.5f ? hvel.normalized : (_home != null ? _home.forward : Vector3.forward);
                }
                // In flight the camera rides behind and above the ball; once it
                // lands the camera holds its last spot.
                Vector3 cp;
                // After landing the camera freezes at its last in-flight spot and keeps turning to
                // follow the ball.
                if (_camOn && Cage.BallLanded) cp = _camPos;
                else
                {
                    // 11 m behind and 4.5 m above the ball, never lower than 1.5 m above the park
                    // origin.
                    cp = bp - _camDir * 11f + Vector3.up * 4.5f;
                    if (cp.y < Origin.y + 1.5f) cp.y = Origin.y + 1.5f;
                    _camPos = cp;
                }
                var cpos = cp;
                cam.OverrideTransform(cpos, Quaternion.LookRotation((bp - cpos).normalized, Vector3.up), 0f, false);
                Cage.MarkCam();
                // The bat is hidden only on the first frame of a run.
                if (!_camOn) Cage.HideBat(true);
                _camOn = true;
            }
            else if (_camOn) EndBallCam();
        }

        public static void EndBallCam()
        {
            // While still batting the plate camera is asked for and the override is left in place;
            // otherwise the override stops with a 0.35 blend.
            if (!_camOn) return;
            _camOn = false;
            Cage.HideBat(false);
            if (Cage.Batting) { Cage.PlateCamSoon(); return; }
            try { var cam = PlayerSingleton<PlayerCamera>.Instance; if (cam != null) cam.StopTransformOverride(0.35f, true, true); } catch { }
        }

        /// <summary>The crowd cheer, played at the camera.</summary>
        public static void Crowd(float volume)
        {
            // Silent while no park is built; played at the main camera, or at the origin if there
            // is none.
            if (Root == null) return;
            var cam = Camera.main; var at = cam != null ? cam.transform.position : Origin;
            CageSound.Play(CageSound.Cheer, at, 0.55f * volume);
        }

        /// <summary>A ball landed in the water: count it on the park's scoreboard,
        /// play a thump and the cheer, and throw up a spray where it came down.</summary>
        public static void Splash(Vector3 at)
        {
            // The count is saved at once so a quit does not lose it; the board, thump and cheer
            // happen even with no park, the spray only with one.
            CageCore.Splashes.Value++;
            try { MelonPreferences.Save(); } catch { }
            if (_home != null) Scoreboard.Show(_home.gameObject, "SPLASH", CageCore.Splashes.Value);
            CageSound.Play(CageSound.Thump, at, 0.5f);
            Crowd(1f);
            if (Root == null) return;
            var mat = ZenroLix.Models.Mat("bc_splash", new Color(0.85f, 0.92f, 1f), 0f, 0.8f);
            // 40 drops start 0.1 m above the sea, 0.15 to 0.4 m wide, moving 0.8 to 3 m/s outward
            // and 4 to 9 m/s up, each living 1.6 s.
            for (int i = 0; i < 40; i++)
            {
                var go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                UnityEngine.Object.Destroy(go.GetComponent<Collider>());
                go.transform.SetParent(Root.transform, true);
                go.transform.position = new Vector3(at.x, SeaY + 0.1f, at.z);
                go.transform.localScale = Vector3.one * (0.15f + (float)Rng.NextDouble() * 0.25f);
                go.GetComponent<Renderer>().sharedMaterial = mat;
                float a = (float)Rng.NextDouble() * 6.28f, sp = 0.8f + (float)Rng.NextDouble() * 2.2f;
                Sparks.Add(new Spark { Go = go, V = new Vector3(Mathf.Cos(a) * sp, 4f + (float)Rng.NextDouble() * 5f, Mathf.Sin(a) * sp),
                                       Born = Time.time, Life = 1.6f });
            }
        }

        /// <summary>A home run: the big cheer, fireworks over the field and a ding.</summary>
        public static void Homer(Vector3 at)
        {
            Crowd(1f);
            Fireworks();
            CageSound.Play(CageSound.Ding, Camera.main != null ? Camera.main.transform.position : at, 0.3f);
        }

        /// <summary>Four staggered bursts high out beyond centre field,
        /// parented to the park so they leave with it.</summary>
        public static void Fireworks()
        {
            // The 400 cap is checked once, so a call that passes it adds all 144 sparks.
            if (Root == null || Sparks.Count > 400) return;
            if (_sparkMats == null)
                _sparkMats = new[]
                {
                    FortifyApi.Emissive("bc_fw_gold", new Color(1f, 0.8f, 0.3f), new Color(6f, 4f, 1.2f), 0.4f),
                    FortifyApi.Emissive("bc_fw_red", new Color(1f, 0.25f, 0.2f), new Color(6f, 1f, 0.8f), 0.4f),
                    FortifyApi.Emissive("bc_fw_white", new Color(1f, 1f, 1f), new Color(5f, 5f, 5f), 0.4f),
                    FortifyApi.Emissive("bc_fw_blue", new Color(0.4f, 0.6f, 1f), new Color(1.2f, 2.2f, 6f), 0.4f),
                };
            int bursts = 4;
            for (int b = 0; b < bursts; b++)
            {
                // Burst centres in home-frame space: x at −33, −11, 11 and 33 m, heights 42 and 50
                // m in turn, 135 to 147 m out past the plate.
                var sky = _home.TransformPoint(new Vector3((b - 1.5f) * 22f, 42f + (b % 2) * 8f, 135f + (b % 3) * 6f));
                // The burst index plus a random 0 to 3, taken mod 4, picks the colour.
                var mat = _sparkMats[(b + Rng.Next(4)) % _sparkMats.Length];
                // Bursts go off 0.35 s apart; sparks stay inactive until UpdateSparks reaches
                // their Born time.
                float delay = b * 0.35f;
                for (int i = 0; i < 36; i++)
                {
                    var go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                    UnityEngine.Object.Destroy(go.GetComponent<Collider>());
                    go.name = "bc_Spark";
                    go.transform.SetParent(Root.transform, true);
                    go.transform.position = sky;
                    go.transform.localScale = Vector3.one * 0.55f;
                    var mr = go.GetComponent<Renderer>();
                    mr.sharedMaterial = mat;
                    mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    go.SetActive(false);
                    // Each spark flies off in a random direction at 13 to 18 m/s and lives 1.8 to
                    // 2.4 s.
                    var v = UnityEngine.Random.onUnitSphere * (13f + (float)Rng.NextDouble() * 5f);
                    Sparks.Add(new Spark { Go = go, V = v, Born = Time.time + delay, Life = 1.8f + (float)Rng.NextDouble() * 0.6f });
                }
            }
        }
        static void UpdateSparks()
        {
            float dt = Time.deltaTime;
            // Walks backwards so RemoveAt does not skip the next entry; sparks whose object was
            // destroyed elsewhere are dropped.
            for (int i = Sparks.Count - 1; i >= 0; i--)
            {
                var s = Sparks[i];
                if (s.Go == null) { Sparks.RemoveAt(i); continue; }
                float age = Time.time - s.Born;
                if (age < 0) continue;                   // staggered start
                if (!s.Go.activeSelf) s.Go.SetActive(true);
                if (age > s.Life) { UnityEngine.Object.Destroy(s.Go); Sparks.RemoveAt(i); continue; }
                // Gravity of 6 m/s², then drag: at 60 fps velocity keeps about 98.5% per frame.
                s.V += Vector3.down * 6f * dt;           // gravity
                s.V *= (1f - 0.9f * dt);                 // drag
                s.Go.transform.position += s.V * dt;
                // Every spark and drop shrinks from 0.55 to 0.05 over its life.
                s.Go.transform.localScale = Vector3.one * Mathf.Lerp(0.55f, 0.05f, age / s.Life);
            }
        }

        // ---- Dev ------------------------------------------------------------
        public static string DevBat()
        {
            try
            {
                // No home frame means no park is built.
                if (HomeFrame == null) return "no park";
                // Step up to the park's home plate directly.
                Cage.EnterAt(HomeFrame, Cage.Venue.Field);
                return "batting " + Cage.Batting;
            }
            catch (Exception e) { return e.Message; }
        }
        /// <summary>Levers for a capture: "freeze[,x,y,z]" sets the batter's dev
        /// freeze and, given x,y,z, a fixed dev camera.</summary>
        public static string DevView(string s)
        {
            try
            {
                // "0.5" sets only the freeze and turns the dev camera off; "0.5,1,2,3" also places
                // it at (1, 2, 3); two or three parts leave it off. Bad numbers return the error
                // text.
                var p = s.Split(',');
                Batter.DevFreeze = float.Parse(p[0], CultureInfo.InvariantCulture);
                Batter.DevCamOn = p.Length >= 4;
                if (Batter.DevCamOn)
                    Batter.DevCam = new Vector3(float.Parse(p[1], CultureInfo.InvariantCulture),
                        float.Parse(p[2], CultureInfo.InvariantCulture), float.Parse(p[3], CultureInfo.InvariantCulture));
                return "view " + s;
            }
            catch (Exception e) { return e.Message; }
        }
        /// <summary>Dev: the player camera's override properties and the player state.</summary>
        public static string DevCam()
        {
            try
            {
                var mc = Camera.main; var pl = Player.Local;
                var cam = PlayerSingleton<PlayerCamera>.Instance;
                string ov = "";
                // Lists every public camera property whose name contains either fragment, ignoring
                // case; a property that throws is left out.
                foreach (var f in typeof(PlayerCamera).GetProperties())
                {
                    var n = f.Name;
                    if (n.IndexOf("verrid", StringComparison.OrdinalIgnoreCase) >= 0 || n.IndexOf("anLook", StringComparison.OrdinalIgnoreCase) >= 0)
                    { try { ov += " " + n + "=" + f.GetValue(cam); } catch { } }
                }
                var move = PlayerSingleton<PlayerMovement>.Instance;
                // A missing player or main camera throws here and comes back as the cam err text.
                return "player " + pl.transform.position.ToString("F1") + " cam " + mc.transform.position.ToString("F1") +
                       " canMove " + (move != null && move.CanMove) +
                       " batting " + Cage.Batting + " ballcam " + _camOn + ov;
            }
            catch (Exception e) { return "cam err " + e.Message; }
        }
        public static string DevAuto(string ms)
        {
            // Bad input throws out of this method, since there is no catch.
            Cage.AutoMs = float.Parse(ms, CultureInfo.InvariantCulture);
            return "auto " + Cage.AutoMs;
        }
        public static string DevLeave()
        {
            try { Cage.Leave(); return "left"; }
            catch (Exception e) { return e.Message; }
        }

        public static string DevState()
        {
            if (Root == null) return "no root";
            return "root " + Root.activeSelf + " at " + Root.transform.position + " arrive " + _arrive + " home " +
                   (HomeFrame == null ? "-" : HomeFrame.position.ToString());
        }

        static void AddPin()
        {
            try
            {
                // Adds the pin only on the map, once, and only after the park is built.
                if (!OnMap || _pin != null || Root == null) return;
                // The map pin sits at the park's dock, 95 m in front of its origin.
                var dockW = Root.transform.TransformPoint(new Vector3(0f, 0f, -95f));
                _pin = new MapPOIBuilder("eldelio.battingcage:park").WithLabel("Floodlight Park").WithPosition(dockW).Build();
            }
            catch (Exception e) { MelonLogger.Warning("Floodlight Park map pin: " + e.Message); }
        }

        // ---- Dev: the local avatar's bones, skinned meshes and behaviours ----
        public static string DevAvatar()
        {
            // Returns one line with fields separated by " | "; any error is appended rather than
            // thrown.
            var o = new StringBuilder();
            try
            {
                Il2CppScheduleOne.AvatarFramework.Avatar av = Player.Local.Avatar;
                o.Append("avatar ").Append(av != null ? av.gameObject.name : "null");
                if (av == null) return o.ToString();
                Animator anim = av.GetComponentInChildren<Animator>(true);
                o.Append(" | animator ").Append(anim != null ? anim.gameObject.name
                    + " human " + anim.isHuman + " enabled " + anim.enabled : "none");
                if (anim != null && anim.isHuman)
                {
                    // Lists a fixed set of humanoid bones with the name of the transform each maps
                    // to, or - if unmapped.
                    HumanBodyBones[] bones = { HumanBodyBones.Hips, HumanBodyBones.Spine, HumanBodyBones.Chest,
                        HumanBodyBones.UpperChest, HumanBodyBones.Neck, HumanBodyBones.Head,
                        HumanBodyBones.LeftUpperArm, HumanBodyBones.LeftLowerArm, HumanBodyBones.LeftHand,
                        HumanBodyBones.RightUpperArm, HumanBodyBones.RightHand,
                        HumanBodyBones.LeftUpperLeg, HumanBodyBones.LeftLowerLeg, HumanBodyBones.LeftFoot };
                    foreach (var b in bones)
                    {
                        Transform t = anim.GetBoneTransform(b);
                        o.Append(" | ").Append(b).Append("=").Append(t != null ? t.name : "-");
                    }
                }
                // Lists the first 30 skinned meshes but keeps counting, so the count shown is the
                // full total.
                int shown = 0;
                foreach (var smr in av.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    if (shown++ >= 30) continue;
                    o.Append(" | smr ").Append(smr.name)
                        .Append(smr.enabled ? "" : "(off)")
                        .Append(smr.gameObject.activeInHierarchy ? "" : "(inactive)");
                }
                o.Append(" | smr count ").Append(shown);
                foreach (var mb in av.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    // The behaviour list shares the same counter, so it stops once 70 items in all
                    // are reached; with 12 meshes up to 58 behaviours are listed.
                    if (shown++ >= 70) continue;
                    o.Append(" | mb ").Append(mb.GetIl2CppType().Name);
                }
            }
            catch (Exception e) { o.Append(" err ").Append(e.Message); }
            return o.ToString();
        }
    }
}
