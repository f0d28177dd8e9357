/*
 * Runs a station's operator panel and, optionally, a short hands-on routine before a batch is
 * loaded. Show opens the panel and Close reverses each thing Show turned on. While it is open,
 * Update handles the close keys and Draw paints the recipe list, loading buttons, worker settings,
 * progress and ready tray. Loading by hand either calls LabStations.Load at once or starts a step
 * sequence from StepsFor. Per frame, StepsTick advances the sequence, UpdateRig builds and
 * animates a small 3D rig in front of the machine under an overridden camera, and DrawSteps paints
 * the step panel. FinishSteps turns the scores into StepShift, which is set only for the duration
 * of the Load call; all of this state is static and shared, and StepsCleanup tears the rig and
 * camera down.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using DP_AngelDustLab.ElleFen;
using DP_AngelDustLab.ZenroLix;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Product;
using UnityEngine;

namespace DP_AngelDustLab.DordeTia
{
    // The machine's operator panel: pick a recipe, load batches from your pockets, and see
    // what the worker is making.
    internal static class LabScreen
    {
        // Loading by hand plays a short line of steps, chosen by the station and the recipe
        // (StepsFor). Each step builds a small rig in the game world in front of the machine
        // and is played with the mouse; how well it goes shifts the batch's quality.
        internal enum SK { Pour, Stir, Heat, Click, Time, Shake }
        /// <summary>
        /// One step of the hands-on sequence: K picks how it plays, T is its title, H its hint, and
        /// A and B are numbers whose meaning depends on K (the fill line for Pour, full turns for
        /// Stir, the low and high band edges for Heat, and the number of targets or presses for
        /// Click and Time).
        /// </summary>
        internal sealed class Step
        {
            public SK K; public string T; public string H; public float A, B;
            public Step(SK k, string t, string h, float a = 0, float b = 0) { K = k; T = t; H = h; A = a; B = b; }
        }

        /// <summary>
        /// The menu name passed to FortifyApi.OpenMenu in Show and to CloseMenu in Close; both
        /// calls must use the same string.
        /// </summary>
        const string MenuName = "DordeTiacreen";
        public static bool Open;
        /// <summary>
        /// The frame number at which Update closes the panel after Escape; -1 means no close is
        /// pending.
        /// </summary>
        static int _closeAt = -1;
        static LabStations.Station _st;
        /// <summary>
        /// _sel is the index of the highlighted recipe; _recScroll is the index of the first of the
        /// five visible recipe rows.
        /// </summary>
        static int _sel, _recScroll;
        /// <summary>
        /// The station the scroll position was last worked out for; when Draw finds a different
        /// station it re-centres the list on the selected recipe.
        /// </summary>
        static LabStations.Station _recFor;
        /// <summary>
        /// The frame and unscaled time of opening, which Update uses to ignore the press that
        /// opened the panel.
        /// </summary>
        static int _openedFrame;
        static float _openedAt;
        /// <summary>
        /// The layout scale, recomputed at the start of every Draw from the window size; R, F and
        /// MouseV all divide or multiply by it.
        /// </summary>
        static float _s = 1;

        /// <summary>
        /// A missing preference counts as hands-on being on (see HandsOn).
        /// </summary>
        internal static MelonLoader.MelonPreferences_Entry<bool> HandsOnPref;

        // Extra quality, in steps, the player earns by how they do a piece of work (-2 to +2).
        // Set while a worked batch is loaded and read where a batch is made.
        internal static int StepShift;

        // The step you are on and how you did each one (0 to 1 each).
        static List<Step> _steps;
        /// <summary>
        /// Index of the step being played; UpdateRig and DrawSteps clamp it to the last step
        /// because StepsTick increments it before checking for the end.
        /// </summary>
        static int _si;
        /// <summary>
        /// One score per step in the range 0 to 1, written only by StepDone and averaged by
        /// FinishSteps.
        /// </summary>
        static float[] _score;

        // The batch on the table, for finishing the step line.
        static LabStations.Station _gSt;
        /// <summary>
        /// The recipe index and batch count that FinishSteps hands to LabStations.Load once every
        /// step is played.
        /// </summary>
        static int _gRecipe, _gN;
        static RecipeSpec _gR;
        /// <summary>
        /// Set by the Heat step when it overheats; FinishSteps then forces a shift of -2 regardless
        /// of the average.
        /// </summary>
        static bool _burnt;
        static string _soil;
        static string _stepMsg;   // how the last step went, shown until the next one

        // One counter and a few named slots, reset when a new step starts:
        static float _v, _t, _ang, _inBand, _hot, _marker, _dir = 1f;
        static float _pressSum; static float _shake; // the timed presses' total; how far the mouse has shaken
        static float _doneAt = -1, _released = -1;    // when the last one ended / let go (-1, not yet)
        static float _lastAng = float.NaN, _lastX = float.NaN;  // the mouse last frame (Stir / Shake), NaN not yet
        static int _tickFrame = -1;       // the frame the steps last ticked (so they tick once however many times they are asked)
        static float _stirIn, _stirAll;               // the stir's own record: how much of it was in the right band
        /// <summary>
        /// Centre of the green zone on the timing bar, as a fraction 0 to 1 of its length;
        /// ResetStep draws it between .2 and .8 and every press redraws it between .15 and .85.
        /// </summary>
        static float _zone;
        /// <summary>
        /// Click counts hits and misses on the 3D target; Time counts presses.
        /// </summary>
        static int _hits, _misses, _presses;
        static Vector2 _target2;
        static bool _poured;
        /// <summary>
        /// One shared generator for zones, targets and spots, so successive draws differ within a
        /// session.
        /// </summary>
        static System.Random _rng = new System.Random();

        // The rig: a small scene made near the machine for the current step, rebuilt as the step
        // changes and following the mouse every frame. One container so closing can destroy it;
        // the parts are just named here.
        static readonly Rect Area = new Rect(404, 150, 808, 600); // the zone work happens in, screen points
        static readonly Color Glass = new Color(.78f, .84f, .9f, .55f), Well = new Color(.17f, .18f, .2f);
        static GameObject _rig; static Transform _vessel, _fill, _src, _stream, _line; // the part being poured
        static Transform _spoon; static Transform _flame;          // stirring; the heat (the flames are in _flames)
        static Transform _tube, _merc;                            // heat
        static Transform _bandT;                                  // the target band on the heat gauge
        static Transform _slider;                                 // the timed press's
        static Transform _zoneT, _jar, _target;                   // the timing zone, the shaken jar, the spot to click
        static Transform _pot, _surface;                          // the pot and the top of what is in it
        static readonly List<Transform> _flames = new List<Transform>(), _bubbles = new List<Transform>(); // six flames under the pot; bubbles once it is near the band
        static UnityEngine.Material _glassM;                      // a clear glass material (made once, shared)
        static float _shakeRecent;                                // recent shaking, smoothed, so the jar's sloshing lasts while you shake and settles after
        static Vector3 _spoonAt;                                  // where the spoon is in the pot
        static bool _bedPour;                                     // the pour is into a flat bed rather than a vessel
        static bool _devFreeze;
        static int _rigFor = -1;                                  // the step the rig was built for
        /// <summary>
        /// Builds the material key from the name and the colour's RGBA hex; any exception returns
        /// null, and Prim then leaves the primitive's own default material on it.
        /// </summary>
        static UnityEngine.Material Mt(string k, Color c, float met = .1f, float sm = .5f)
        { try { return FortifyApi.Mat("ws_steps_" + k + "_" + ColorUtility.ToHtmlStringRGBA(c), c, met, sm); } catch { return null; } }
        // A clear glass for the vessels: a copy of the lit material switched to a transparent surface.
        static UnityEngine.Material GlassM()
        {
            // Made once and kept in _glassM, so every vessel and gauge tube shares this one
            // material.
            if (_glassM != null) return _glassM;
            var baseM = Mt("glass_t", new Color(.8f, .88f, .95f), .1f, .95f);
            if (baseM == null) return null;
            // A new material copied from the looked-up one, so the changes below do not alter the
            // source material.
            var m = new UnityEngine.Material(baseM);
            try
            {
                // These are the lit shader's transparency settings: surface type transparent,
                // alpha blending of source over destination, and depth writes off so what lies
                // behind the glass still draws.
                if (m.HasProperty("_Surface")) m.SetFloat("_Surface", 1f);
                m.SetOverrideTag("RenderType", "Transparent");
                m.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
                m.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                m.SetInt("_ZWrite", 0);
                m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
                // The transparent render queue makes the glass draw after opaque objects, which
                // alpha blending needs.
                m.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
                var c = new Color(.8f, .88f, .95f, .22f);
                if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", c);
                if (m.HasProperty("_Color")) m.SetColor("_Color", c);
            }
            catch { }
            _glassM = m;
            return m;
        }
        /// <summary>
        /// A glowing material for lines, bands, flames and targets; if the glow lookup throws it
        /// falls back to a plain material of the same colour.
        /// </summary>
        static UnityEngine.Material Gl(string k, Color c)
        { try { return FortifyApi.Glow("ws_steps_glow_" + k + "_" + ColorUtility.ToHtmlStringRGBA(c), c); } catch { return Mt(k, c, .1f, .5f); } }

        /// <summary>
        /// Creates one rig part: named WS_Step so Place skips it when measuring the machine,
        /// collider removed unless keepCol is set, parented to _rig (which must already exist),
        /// facing _fwd unless a rotation is given, and with shadow casting turned off.
        /// </summary>
        static Transform Prim(PrimitiveType t, Vector3 pos, Vector3 scale, UnityEngine.Material m, bool keepCol = false, Quaternion? rot = null)
        {
            var go = GameObject.CreatePrimitive(t); go.name = "WS_Step";
            if (!keepCol) { var c = go.GetComponent<Collider>(); if (c != null) UnityEngine.Object.Destroy(c); }
            go.transform.SetParent(_rig.transform, true);
            go.transform.position = pos;
            go.transform.rotation = rot ?? Quaternion.LookRotation(_fwd, Vector3.up);
            go.transform.localScale = scale;
            var r = go.GetComponent<Renderer>(); if (r != null) { if (m != null) r.sharedMaterial = m; r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; }
            return go.transform;
        }
        // Where the work happens and which way is 'the camera side' is worked out from the machine
        // itself once, when the rig is built: the work spot is on the machine's side facing the
        // camera (or the player).
        static Vector3 _work, _fwd, _right; static float _top;
        /// <summary>
        /// Works out _work, _fwd, _right and _top from the machine's renderers and colliders;
        /// BuildRig calls it on every rebuild, so the spot follows the machine and the current
        /// camera.
        /// </summary>
        static void Place(LabStations.Station st)
        {
            var go = st.P.Go;
            // The machine's size is the union of the bounds of its enabled renderers; if none
            // qualify, the box stays a zero-size point at the machine's position.
            var bb = new Bounds(go.transform.position, Vector3.zero); bool any = false;
            foreach (var rn in go.GetComponentsInChildren<Renderer>())
            {
                if (rn == null || !rn.enabled || rn.name == "WS_Step") continue; // only what the game drew, not our rig
                if (!any) { bb = rn.bounds; any = true; } else bb.Encapsulate(rn.bounds);
            }
            // Fallback viewpoint two units ahead of the machine, replaced by the main camera's
            // position, or the local player's if there is no camera.
            var center = go.transform.position + go.transform.forward * 2f;
            try { var cam = Camera.main; if (cam != null) center = cam.transform.position;
                 else { var p = Il2CppScheduleOne.PlayerScripts.Player.Local; if (p != null) center = p.transform.position; } }
            catch { }
            // _fwd is the flat direction from the machine's centre toward the viewer; when the
            // viewer is almost straight above (less than 0.1 horizontally) the machine's own
            // forward is used instead.
            _fwd = center - bb.center; _fwd.y = 0; if (_fwd.sqrMagnitude < .01f) _fwd = go.transform.forward;
            _fwd.Normalize();
            // The horizontal axis across the work: with _fwd along +z this gives +x.
            _right = Vector3.Cross(Vector3.up, _fwd);
            // The machine's own footprint, along this way, so the work spot sits near its edge whatever size it is.
            var half = Mathf.Abs(Vector3.Dot(bb.extents, new Vector3(Mathf.Abs(_fwd.x), 0, Mathf.Abs(_fwd.z))));
            // A point 0.2 inside the machine's edge on the viewer's side, but never closer than
            // 0.05 to its centre; half .5 puts it .3 out.
            var guess = new Vector3(bb.center.x, 0, bb.center.z) + _fwd * Mathf.Max(0.05f, half - 0.2f);
            // The top of the machine under that spot, from a ray down onto it: the highest upward-facing
            // hit on the machine itself that is not more than 1.3 above its bottom.
            _top = float.NaN;
            try
            {
                // The ray starts half a unit above the machine's top and is long enough to pass
                // below its bottom.
                var ray = new Vector3(guess.x, bb.max.y + .5f, guess.z);
                foreach (var h in Physics.RaycastAll(ray, Vector3.down, bb.size.y + 1f, ~0, QueryTriggerInteraction.Ignore))
                {
                    if (h.collider == null || !h.collider.transform.IsChildOf(go.transform)) continue;
                    // A normal whose y part is under .7 is steeper than about 45 degrees, so only
                    // fairly flat surfaces count as a work top.
                    if (h.point.y > bb.min.y + 1.3f || h.normal.y < .7f) continue; // too high, or steep
                    if (float.IsNaN(_top) || h.point.y > _top) _top = h.point.y;
                }
            }
            catch { }
            // Nothing usable underneath it: a spot just in front of the machine instead.
            if (float.IsNaN(_top) || _top < bb.min.y + .25f) { _top = bb.min.y + .9f; guess = new Vector3(bb.center.x, 0, bb.center.z) + _fwd * (half + .25f); }
            _work = new Vector3(guess.x, _top, guess.z);
        }

        // The camera is moved to the work the game's own way (PlayerCamera's transform and FOV
        // override) and given back when the steps end.
        static bool _camOn;
        static void CamOn()
        {
            // The point the camera looks at, just above the work top.
            var eye = _work + Vector3.up * .1f;
            // Where the camera would like to sit: .8 out toward the viewer and .55 up.
            var desk = _work + _fwd * .8f + Vector3.up * .55f;
            // Pulled in when something stands between the work and where the camera wants to be
            // (a wall), so the view isn't blocked; the machine itself and the player don't count.
            try
            {
                var to = desk - eye; float dist = to.magnitude;
                // The first .25 from the work is skipped so the rig and table top do not count as
                // blockers.
                foreach (var h in Physics.RaycastAll(eye + to / dist * 0.25f, to / dist, dist - 0.25f, ~0, QueryTriggerInteraction.Ignore))
                {
                    if (h.collider == null || (_gSt?.P?.Go != null && h.collider.transform.IsChildOf(_gSt.P.Go.transform))) continue;
                    if ((h.collider.transform.root.name ?? "").StartsWith("Player")) continue;
                    // The camera stops .08 short of a blocking hit, but never comes closer than
                    // .45 to the work.
                    var d = Vector3.Distance(eye, h.point) - 0.08f;
                    if (d < dist) dist = Mathf.Max(0.45f, d);
                }
                // The camera spot is moved along the same line to the shortened distance.
                desk = eye + to / to.magnitude * dist;
            }
            catch { }
            // Looking at the work.
            var rot = Quaternion.LookRotation(eye - desk, Vector3.up);
            try
            {
                var cam = PlayerSingleton<PlayerCamera>.Instance;
                if (cam != null)
                {
                    cam.OverrideTransform(desk, rot, 0.4f, false);
                    // Mouse look is turned off so the mouse only drives the steps; _camOn is set
                    // only once both overrides were issued, so CamOff knows there is something to
                    // undo.
                    cam.OverrideFOV(58, 0.4f); cam.SetCanLook(false); _camOn = true;
                }
            } catch { }
        }
        static void CamOff()
        {
            // Returns when nothing was overridden; the flag is cleared before the calls so a throw
            // below is not retried on the next cleanup.
            if (!_camOn) return; _camOn = false;
            try
            {
                var cam = PlayerSingleton<PlayerCamera>.Instance;
                if (cam != null) { cam.StopTransformOverride(0.4f, true, true); cam.StopFOVOverride(0.4f); }
            } catch { }
        }

        #region kit + the inventory screen

        // --- kit ---
        static readonly Color Bg = new Color(0.055f, 0.06f, 0.065f, .97f), Row = new Color(.12f, .13f, .14f);
        static readonly Color Sub = new Color(.7f, .72f, .75f), Dim = new Color(.2f, .21f, .22f);
        static readonly Color Steel = new Color(.27f, .29f, .32f);
        static readonly Color Good = new Color(.45f, .85f, .5f), Bad = new Color(.95f, .45f, .4f), Gold = new Color(.95f, .75f, .3f);
        static readonly Color GameBlue = new Color(0.22f, 0.47f, 0.86f), Head = new Color(.64f, .68f, .74f);
        static Color Accent => GameBlue;

        /// <summary>
        /// Hands-on is on when there is no preference or when reading it throws.
        /// </summary>
        internal static bool HandsOn { get { try { return HandsOnPref == null || HandsOnPref.Value; } catch { return true; } } }

        // --- the screen ---
        static float _ox, _oy;
        /// <summary>
        /// A toast shows for five seconds of unscaled time, then Draw stops painting it.
        /// </summary>
        static void Toast(string s) { _toast = s; _toastUntil = Time.unscaledTime + 5f; }
        static string _toast; static float _toastUntil;
        /// <summary>
        /// The time at which the cached worker button labels are read again; 0 forces a read on the
        /// next Draw.
        /// </summary>
        static float _labelsAt;
        static string _wLabel = "", _sLabel = "", _oLabel = "";

        public static void Show(LabStations.Station st)
        {
            // A second Show while the panel is open, or a null station, is ignored.
            if (Open || st == null) return;
            Open = true; _st = st; _closeAt = -1; _toast = null; _labelsAt = 0;
            // Open on the recipe already running, else the one used last; clamped in
            // case the list is shorter than it was (an older save).
            _sel = st.Queue.Count > 0 ? st.Recipe : Mathf.Clamp(st.Recipe, 0, Math.Max(0, st.Spec.Recipes.Length - 1));
            _openedFrame = Time.frameCount; _openedAt = Time.unscaledTime;
            // OpenMenu, input suppression and typing mode are each undone in Close in the same
            // block.
            FortifyApi.OpenMenu(MenuName);
            InputUtil.Suppressed = true;
            try { FortifyApi.Typing(true); } catch { }
        }
        public static void Close()
        {
            // The hands-on rig and camera are released before the panel's state is cleared.
            if (Open) { StepsCleanup(); Open = false; _closeAt = -1; _st = null;
                InputUtil.Suppressed = false;
                try { FortifyApi.Typing(false); } catch { }
                FortifyApi.CloseMenu(MenuName); }
        }
        public static void Update()
        {
            if (!Open) return;
            // If the station's object is gone, the panel closes rather than drawing for a missing
            // machine.
            if (_st?.P?.Go == null) { Close(); return; }
            // A piece of work on screen: it is the only thing going on now.
            if (StepsActive) { StepsTick(); return; }
            // A pending Escape close waits for its frame and blocks the other key checks
            // meanwhile.
            if (_closeAt >= 0) { if (Time.frameCount >= _closeAt) Close(); return; }
            // The first two frames after opening ignore keys entirely.
            if (Time.frameCount - _openedFrame < 2) return;
            // Escape closes a few frames later; the use key only after a short moment, so the
            // press that opened the screen doesn't close it again.
            if (InputUtil.RawDown(KeyCode.Escape)) _closeAt = Time.frameCount + 3;
            else if (Time.unscaledTime - _openedAt > .3f && InputUtil.RawDown(FortifyApi.UseKey)) Close();
        }
        // Screen points at size 1 keep their meaning everywhere below; R and F scale them to
        // the window.
        internal static Rect R(float x, float y, float w, float h) => new Rect(_ox + x * _s, _oy + y * _s, w * _s, h * _s);
        /// <summary>
        /// Font sizes scale too, but never below 9: size 14 at scale .5 would be 7 and becomes 9.
        /// </summary>
        internal static int F(int size) => Mathf.Max(9, Mathf.RoundToInt(size * _s));
        internal static void Label(float x, float y, float w, float h, string text, int size, Color c, TextAnchor a = TextAnchor.MiddleLeft, bool bold = true) => Ui.Text(R(x, y, w, h), text, F(size), c, a, bold);
        /// <summary>
        /// Returns true only for a click on an enabled button; hover lightens the colour by 18
        /// percent toward white, and a disabled button is drawn in Dim with grey text.
        /// </summary>
        internal static bool Button(float x, float y, float w, float h, string label, Color col, bool enabled = true, int size = 16, bool selected = false)
        {
            var r = R(x, y, w, h);
            bool hov = enabled && Ui.Hover(r);
            Color c = !enabled ? Dim : hov ? Color.Lerp(col, Color.white, .18f) : col;
            Ui.Fill(r, c); if (label != null) Ui.Text(r, label, F(size), enabled ? Color.white : new Color(.5f, .5f, .52f), TextAnchor.MiddleCenter); // plain flat button (no frame outline)
            return enabled && Ui.Click(r);
        }
        /// <summary>
        /// A dark square with the sprite inset by two points; with no usable sprite, a flat chip
        /// half the square's size sits in its centre.
        /// </summary>
        internal static void Icon(float x, float y, float size, Sprite sp, Color fallback)
        {
            Ui.Fill(R(x, y, size, size), new Color(.08f, .085f, .09f));
            try { if (sp != null && sp.texture != null) { Ui.Image(R(x + 2, y + 2, size - 4, size - 4), sp.texture); return; } } catch { }
            Ui.Fill(R(x + size * .25f, y + size * .25f, size * .5f, size * .5f), fallback); // no sprite: a flat chip
        }
        /// <summary>
        /// Rounds to whole minutes and clamps negatives to 0: 135.4 becomes "2 h 15 min", 120
        /// becomes "2 h" and 45 stays "45 min".
        /// </summary>
        public static string Dur(float minutes) { int m = Mathf.Max(0, Mathf.RoundToInt(minutes)); return m >= 60 ? (m / 60) + " h" + (m % 60 == 0 ? "" : " " + (m % 60) + " min") : m + " min"; }

        public static void Draw()
        {
            if (!Open || _st == null) return;
            // The layout is built on fixed figures for a 1240 x 900 panel, scaled to the window
            // and centred.
            _s = Mathf.Clamp(Mathf.Min(Screen.height / 1080f, Screen.width / 1920f) * 1.1f, 0.5f, 2f);
            // Offsets that centre the scaled 1240 x 900 panel; they go negative when the panel is
            // larger than the window.
            _ox = (Screen.width - 1240f * _s) * 0.5f; _oy = (Screen.height - 900f * _s) * 0.5f;
            var st = _st; var spec = st.Spec;
            // A piece of work on screen: the work is the whole screen while it lasts.
            if (StepsActive) { DrawSteps(spec); return; }
            Ui.Fill(R(0, 0, 1240, 900), Bg);
            Label(28, 16, 800, 44, spec.Name.ToUpperInvariant(), 30, Color.white);
            Label(28, 56, 1000, 22, LabHost.Def.Title + ". Load batches from your pockets or give it to a worker. It runs in game time and keeps what it makes until you take it.", 14, Sub, TextAnchor.MiddleLeft, false);
            if (Button(1080, 18, 132, 40, "Close (Esc)", Steel, true, 15)) { Close(); return; }

            // ===== left: the recipe list =====
            Label(28, 96, 330, 24, "RECIPES", 14, Head);
            // Five rows fit, so twelve recipes give a largest scroll of 7.
            int maxScroll = Math.Max(0, spec.Recipes.Length - 5);
            // On a new station the list scrolls so the selected recipe is the last visible row:
            // _sel 8 gives a scroll of 4.
            if (_recFor != st) { _recFor = st; _recScroll = Mathf.Clamp(_sel - 5 + 1, 0, maxScroll); }
            // The wheel moves the list, one recipe a notch.
            try { var sev = Event.current; if (sev != null && sev.type == EventType.ScrollWheel && R(28, 124, 330, 380).Contains(sev.mousePosition)) { _recScroll += sev.delta.y > 0 ? 1 : -1; sev.Use(); } } catch { }
            _recScroll = Mathf.Clamp(_recScroll, 0, maxScroll);
            if (maxScroll > 0)
            {
                // Previous and More page the list five rows at a time, within 0 and the largest
                // scroll.
                if (Button(28, 508, 160, 40, "Previous", Steel, _recScroll > 0, 15)) _recScroll = Mathf.Max(0, _recScroll - 5);
                if (Button(198, 508, 160, 40, "More", Steel, _recScroll < maxScroll, 15)) _recScroll = Mathf.Min(maxScroll, _recScroll + 5);
                // With a scroll of 5 and twelve recipes this reads "6-10 of 12 recipes".
                Label(28, 550, 330, 22, $"{_recScroll + 1}-{Math.Min(spec.Recipes.Length, _recScroll + 5)} of {spec.Recipes.Length} recipes (scroll for more)", 12, Sub, TextAnchor.MiddleLeft, false);
            }
            for (int i = _recScroll; i < spec.Recipes.Length && i < _recScroll + 5; i++)
            {
                // Rows are 76 points apart starting at 124, counted from the first visible row.
                var r = spec.Recipes[i]; float y = 124 + (i - _recScroll) * 76;
                bool sel = i == _sel;
                var rr = R(28, y, 330, 68);
                bool hov = Ui.Hover(rr);
                Ui.Fill(rr, sel ? new Color(Accent.r * .6f, Accent.g * .6f, Accent.b * .6f, 1) : (hov ? new Color(.17f, .18f, .2f) : Row)); // plain flat (not the frame outline)

                Icon(36, y + 8, 52, LabInv.IconOfOutput(r), Accent);
                Label(98, y + 6, 254, 30, r.Name, 17, Color.white);
                Label(98, y + 34, 254, 26, $"Makes {r.OutQty}, {Dur(LabStations.Minutes(r))} a batch", 13, Sub, TextAnchor.MiddleLeft, false);
                // A green strip on the left edge marks the recipe the station is currently working
                // through.
                if (st.Queue.Count > 0 && st.Recipe == i) Ui.Fill(R(28, y, 5, 68), Good); // the one under way
                if (Ui.Click(rr))
                {
                    _sel = i;
                    // A worker already making something keeps it, but picking a different recipe
                    // redirects them.
                    if (st.Job != null && !string.IsNullOrEmpty(st.Job.Worker) && st.Job.Recipe != i)
                    {
                        st.Job.Recipe = i; LabStations.Store(st); Toast("Your worker makes " + r.Name + " from now on.");
                    }
                }
            }

            // ===== right: the selected recipe and loading =====
            var r2 = spec.Recipes.Length > 0 ? spec.Recipes[Mathf.Clamp(_sel, 0, spec.Recipes.Length - 1)] : null;
            Ui.Fill(R(384, 96, 828, 470), Row); // a plain flat panel
            if (r2 != null)
            {
                Label(404, 104, 788, 34, r2.Name, 24, Color.white);
                if (!string.IsNullOrEmpty(r2.Note)) Label(404, 136, 788, 22, r2.Note, 14, Sub, TextAnchor.MiddleLeft, false);

                Label(404, 166, 300, 22, "TAKES, EACH BATCH", 13, Head);
                float y = 192;
                // How many batches your pockets can supply, which enables or disables each load
                // button.
                int can = LabStations.CanMake(r2);
                foreach (var inp in r2.Inputs)
                {
                    int have = LabInv.Have(inp);
                    bool enough = have >= inp.Qty;
                    Icon(404, y, 46, LabInv.IconOf(inp), new Color(.27f, .29f, .32f));
                    Label(462, y, 420, 46, $"{inp.Qty} x {LabInv.NameOf(inp)}", 18, Color.white);
                    Label(952, y, 240, 46, $"you have {have}", 16, enough ? Good : Bad, TextAnchor.MiddleRight);
                    y += 54;
                }

                // ===== output =====
                y += 6;
                Label(404, y, 300, 22, "MAKES", 13, Head);
                y += 26;
                Icon(404, y, 46, LabInv.IconOfOutput(r2), Accent);
                string outName = r2.OutProduct != null ? LabHost.Def.Product(r2.OutProduct)?.Name : LabInv.ItemName(r2.OutItem);
                Label(462, y, 460, 46, $"{r2.OutQty} x {outName}", 18, Color.white);
                // Quality: with no product going in, the recipe's own number. Otherwise as good as
                // what goes in, a Boost putting it a rank up.
                bool refined = false; foreach (var i2 in r2.Inputs) if (i2.Product != null || i2.AnyOfType) { refined = true; break; }
                string qline = r2.OutProduct != null
                    ? (!refined ? "quality: " + LabInv.QualityName(r2.Quality) : r2.Boost > 0 ? "quality: one step better than what goes in" : "quality: as good as what goes in")
                    : "";
                Label(882, y, 310, 46, qline, 14, Sub, TextAnchor.MiddleRight, false);
                y += 62;

                // While another recipe is queued, the load buttons are replaced by a notice, so a
                // station only ever queues one recipe at a time from this screen.
                if (st.Queue.Count > 0 && st.Recipe != _sel)
                    Label(404, y, 788, 40, "Busy with " + st.Current?.Name + ". Wait for it to finish to start another recipe (you can still load more of that one).", 15, Gold, TextAnchor.MiddleLeft, false);
                else
                {
                    if (Button(404, y, 210, 46, "Load 1 batch", Accent, can >= 1, 17))
                        LoadByHand(st, _sel, 1, r2);
                    if (Button(628, y, 210, 46, "Load 5 batches", Steel, can >= 5, 17))
                        LoadByHand(st, _sel, 5, r2);
                    // Loading all is capped at 50 batches per click.
                    int max = Math.Min(can, 50);
                    if (Button(852, y, 230, 46, max > 0 ? $"Load all I can ({max})" : "Load all I can", Steel, max >= 1, 17))
                        LoadByHand(st, _sel, max, r2);
                    if (can < 1) Label(1096, y, 96, 46, "Not enough in your pockets.", 14, Bad, TextAnchor.MiddleLeft, false);
                }
            }

            // ===== workers =====
            // A worker can keep this machine running: stocks it from a shelf, waits while it works
            // and stores what's made on another shelf. The recipe it's given follows what's selected.
            Ui.Fill(R(28, 584, 1184, 106), Row);
            Label(48, 592, 120, 22, "WORKER", 13, Head);
            var job = st.Job;
            // A job with an empty worker name counts as having no worker.
            bool hasWorker = job != null && !string.IsNullOrEmpty(job.Worker);
            // The buttons' wording is cached and refreshed twice a second, not asked for on
            // every frame; a click clears it so the next frame reads it fresh.
            if (Time.unscaledTime >= _labelsAt)
            {
                _labelsAt = Time.unscaledTime + .5f;
                _wLabel = LabWorkers.WorkerLabel(st);
                _sLabel = LabWorkers.ShelfLabel(st, false);
                _oLabel = LabWorkers.ShelfLabel(st, true);
            }
            Label(150, 592, 1040, 22, hasWorker
                ? $"Keeps up to {3} batches of {LabWorkers.RecipeOf(st)?.Name} loaded from a shelf and puts what's made on a shelf. Click a recipe to change it."
                : "Give the station to one of your workers: they keep it loaded from a shelf and put what's made on a shelf.", 13, Sub, TextAnchor.MiddleLeft, false);
            // The worker button stays enabled without a worker so one can be assigned; it passes
            // the selected recipe along.
            if (Button(48, 620, 330, 40, _wLabel, hasWorker ? Accent : Steel, true, 15)) { Toast(LabWorkers.NextWorker(st, _sel)); _labelsAt = 0; }
            if (Button(392, 620, 330, 40, _sLabel, Steel, hasWorker, 15)) { Toast(LabWorkers.NextShelf(st, false)); _labelsAt = 0; }
            if (Button(736, 620, 290, 40, _oLabel, Steel, hasWorker, 15)) { Toast(LabWorkers.NextShelf(st, true)); _labelsAt = 0; }
            // Restock from the bank: on by default.
            bool restock = job != null ? job.Restock : true;
            // The "on" colour is Good darkened: 55 percent Good plus 45 percent black, with alpha
            // still adding up to 1.
            if (Button(1040, 620, 152, 40, restock ? "Restock: on" : "Restock: off", restock ? Good * .55f + Color.black * .45f : Steel, hasWorker, 15))
            { job.Restock = !restock; LabStations.Store(st); Toast(job.Restock
                ? "The lab's own supplies on the supply shelf are bought from the bank when they run low. What goes in from you never is."
                : "Restock off: keep the supply shelf stocked yourself."); }
            if (hasWorker && !string.IsNullOrEmpty(job.Status))
                Label(48, 664, 1144, 22, job.Status, 14, job.Problem ? Gold : Good, TextAnchor.MiddleLeft, false);

            // ===== progress and ready =====
            Ui.Fill(R(28, 704, 1184, 168), Row);
            Label(48, 712, 400, 22, "AT THE STATION", 13, Head);
            var cur = st.Current;
            if (st.Working && cur != null)
            {
                float p = LabStations.Progress(st);
                // Remaining time is the unfinished part of the current batch plus every later
                // batch: at 25 percent with three 20-minute batches, .75 x 20 + 2 x 20 = 55
                // minutes.
                float eta = (1 - p) * LabStations.Minutes(cur) + (st.Queue.Count - 1) * LabStations.Minutes(cur);
                Label(48, 736, 700, 30, $"{spec.Verb}: {cur.Name}, {st.Queue.Count} batch{(st.Queue.Count == 1 ? "" : "es")} to go ({LabInv.QualityName(st.Queue[0])})", 18, Color.white);
                Ui.Fill(R(48, 772, 620, 18), new Color(.06f, .06f, .07f));
                Ui.Fill(R(48, 772, 620 * p, 18), Accent);
                // The current batch's share of that total is eta x (1 - p) / (count - p): 55 x .75
                // / 2.75 = 15 minutes; the guard avoids dividing by nearly zero.
                Label(680, 766, 420, 30, $"{p * 100f:0}%   this batch done in {Dur((st.Queue.Count - p) > 0.001f ? eta * (1 - p) / (st.Queue.Count - p) : 0)}   all done in {Dur(eta)}", 14, Sub, TextAnchor.MiddleLeft, false);
            }
            else Label(48, 736, 900, 30, "Idle. Pick a recipe and load a batch.", 18, Sub, TextAnchor.MiddleLeft, false);

            if (st.Tray.Count > 0)
            {
                // Ready items are joined into one line; a negative quality leaves the quality out.
                var line = new System.Text.StringBuilder("Ready: ");
                for (int i = 0; i < st.Tray.Count; i++)
                {
                    var rd = st.Tray[i];
                    if (i > 0) line.Append(", ");
                    line.Append(rd.N).Append(" x ").Append(LabInv.ItemName(rd.Id));
                    if (rd.Q >= 0) line.Append(" (").Append(LabInv.QualityName(rd.Q)).Append(')');
                }
                Label(48, 804, 880, 40, line.ToString(), 16, Good, TextAnchor.MiddleLeft, true);
                if (Button(940, 802, 252, 46, "Take everything", Accent, true, 17))
                {
                    // Take returns how many items moved; anything left in the tray afterwards
                    // means your pockets filled up.
                    int took = LabStations.Take(st);
                    Toast(took > 0 ? $"Took {took}." + (st.Tray.Count > 0 ? " Your pockets are full; the rest stays here." : "") : "No room in your pockets.");
                }
            }
            else Label(48, 804, 700, 40, "Nothing ready yet.", 15, Sub, TextAnchor.MiddleLeft, false);

            if (_toast != null && Time.unscaledTime < _toastUntil) Label(28, 874, 1184, 22, _toast, 15, Gold, TextAnchor.MiddleCenter, true);

            // Dev only.
            if (FortifyApi.DevKeys)
            {
                if (Button(462, 60, 140, 28, LabWorkers.DevOnShift ? "Dev: shift ON" : "Dev: shift off", Dim, true, 12)) LabWorkers.DevOnShift = !LabWorkers.DevOnShift;
                if (Button(612, 60, 140, 28, "Dev: stock shelf", Dim, true, 12)) LabWorkers.DevStock(st);
                if (Button(762, 60, 140, 28, "Dev: finish", Dim, true, 12)) LabStations.DevFinish(st);
                if (Button(912, 60, 140, 28, "Dev: give all", Dim, true, 12)) LabHost.DevGiveAll();
                // The panel closes before the test customer is spawned.
                if (Button(1062, 60, 140, 28, "Dev: customer", Dim, true, 12)) { Close(); LabNpcs.DevCustomer(); }
            }
        }

        internal static void Loaded(int n, RecipeSpec r)
        {
            // A count of zero or less means nothing was loaded.
            if (n <= 0) Toast("Not enough in your pockets for a batch.");
            else Toast($"Loaded {n} batch{(n == 1 ? "" : "es")} of {r.Name}.");
        }
        #endregion

        /// <summary>
        /// Test entry: finds a placed station whose name contains the given text, opens it, and
        /// seeds the chosen step as if it were partly done, so the rig can be inspected at any
        /// point.
        /// </summary>
        internal static string DevDemo(string station, int recipe, int step, float prog)
        {
            var st = LabStations.All.Find(x => x.P?.Go != null && x.Spec != null && x.Spec.Name.IndexOf(station, StringComparison.OrdinalIgnoreCase) >= 0);
            if (st == null) return "no placed station " + station;
            if (!Open) Show(st);
            // The recipe index is clamped into the station's list before use.
            _st = st; recipe = Mathf.Clamp(recipe, 0, st.Spec.Recipes.Length - 1); _sel = recipe;
            var r = st.Spec.Recipes[recipe];
            _steps = StepsFor(st.Spec, r);
            _score = new float[_steps.Count]; _gSt = st; _gRecipe = recipe; _gN = 1; _gR = r; _burnt = false; _soil = IsGrow(st.Spec) ? "soil" : null; _stepMsg = null;
            _si = Mathf.Clamp(step, 0, _steps.Count - 1);
            // Earlier steps are marked .9 so a later finish averages as if they went well.
            for (int i = 0; i < _si; i++) _score[i] = .9f; // the ones behind count as done
            ResetStep();
            var ds = _steps[_si];
            switch (ds.K)
            {
                // prog sets each kind's progress: for a Stir of 4 turns, prog .5 gives 4 pi
                // radians, two turns; for Shake, .5 gives 2600 of the 5200 points.
                case SK.Pour: _v = prog; _poured = true; break;
                case SK.Stir: _ang = prog * ds.A * Mathf.PI * 2; _stirAll = 1f; _stirIn = .9f; break;
                case SK.Heat: _v = prog; _t = 3f; break;
                case SK.Click: _hits = (int)(prog * ds.A); break;
                case SK.Time: _marker = prog; _presses = (int)(prog * ds.A); break;
                case SK.Shake: _shake = prog * 5200f; break;
            }
            // Freezing stops StepsTick after UpdateRig, so the rig keeps drawing but nothing
            // advances; _rigFor -1 forces a rebuild for the seeded step.
            _devFreeze = true; _rigFor = -1;
            return st.Spec.Name + " / " + r.Name + ": step " + (_si + 1) + " of " + _steps.Count + ": " + ds.T;
        }

        // Finishes the current piece of work with a score, so a worked batch can be reached without working it.
        internal static string DevComplete(float score)
        {
            // Test entry that gives every step the same score and finishes; a score of 0 or less
            // also counts as burnt, which forces -2.
            if (!StepsActive) return "no steps open";
            _devFreeze = false;
            for (int i = 0; i < _score.Length; i++) _score[i] = score; _burnt = score <= 0;
            // The queue length is recorded first so the report shows how it changed.
            var st = _gSt; int q = st.Queue.Count;
            FinishSteps();
            return "queue " + q + " -> " + st.Queue.Count + (st.Queue.Count > 0 ? " last q " + st.Queue[st.Queue.Count - 1] : "") + " | " + _toast;
        }

        internal static string DevUnfreeze() { StepsCleanup(); return "ok"; }

        /// <summary>
        /// The one flag the rest of the class checks: the hands-on mode is active exactly while a
        /// step list is held.
        /// </summary>
        internal static bool StepsActive => _steps != null;

        /// <summary>
        /// Destroys the rig, gives the camera back, and drops the list and station, which ends
        /// StepsActive.
        /// </summary>
        internal static void StepsCleanup() { KillRig(); CamOff(); _steps = null; _gSt = null; _devFreeze = false; }

        // ---------------------- the steps: choosing, playing and scoring them ----------------------

        static Step P(string t, float line, string h = "Hold the mouse to pour, let go at the line.") => new Step(SK.Pour, t, h, line);
        /// <summary>
        /// Stir step: A is the number of full turns needed.
        /// </summary>
        static Step S(string t, float rounds, string h = "Move the mouse round in circles, not too fast, not too slow.") => new Step(SK.Stir, t, h, rounds);
        // The heat step carries its length in seconds after a '|' at the end of its hint.
        static Step H(string t, float lo, float hi, float secs, string h = "Hold the mouse to turn the heat up, let go to let it cool. Keep it in the green.")
            => new Step(SK.Heat, t, h + "|" + secs.ToString(CultureInfo.InvariantCulture), lo, hi);
        /// <summary>
        /// Click step: A is the number of targets; Time step: A is the number of presses.
        /// </summary>
        static Step C(string t, int n, string h = "Click each spot as it shows up.") => new Step(SK.Click, t, h, n);
        static Step T(string t, int n, string h = "Click when the marker is in the green.") => new Step(SK.Time, t, h, n);
        static Step K(string t, string h = "Move the mouse quickly left and right.") => new Step(SK.Shake, t, h, 1f);

        /// <summary>
        /// A station counts as a grow station when its verb is exactly "Growing"; that decides the
        /// flat bed pour, the watering can check and the feed bonus.
        /// </summary>
        static bool IsGrow(StationSpec s) => s != null && s.Verb == "Growing";

        /// <summary>
        /// Matches the station name exactly, then looks for words in the recipe name without regard
        /// to case; an unknown station gets a fill and a mix.
        /// </summary>
        static List<Step> StepsFor(StationSpec spec, RecipeSpec r)
        {
            string name = spec?.Name ?? "";
            string rn = r?.Name ?? "";
            // The checks run in order, so a Smoke Shop Bench recipe whose name contains both
            // "Cigar" and "Pod" gets the cigar steps.
            bool Has(string w) => rn.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0;
            switch (name)
            {
                case "Poppy Planter":
                    return new List<Step> { P("Fill the planter with soil", .82f), C("Press the seeds into the soil", 5), P("Water it up to the line", .68f) };
                case "Tobacco Grow Bed":
                    return new List<Step> { P("Fill the bed with soil", .82f), C("Sow the seeds", 6), P("Water it up to the line", .66f) };
                case "Resin Kettle":
                    return new List<Step> { P("Scrape the pods into the kettle", .74f), H("Simmer it down", .45f, .64f, 8f), S("Stir until it thickens", 4f), P("Pour it into the tin to set", .6f) };
                case "Curing Rack":
                    return new List<Step> { C("Hang the leaves on the hooks", 8), H(Has("Slow") ? "Keep the barn warm and steady" : "Set the vents for a slow, even dry", .4f, .6f, Has("Slow") ? 9f : 6f) };
                case "Smoke Shop Bench":
                    if (Has("Cigar"))
                        return new List<Step> { S("Shred the binder leaf", 3f), C("Lay the filler leaves", 5), T("Roll it tight - click on the green", 3), C("Band the cigars", 4) };
                    if (Has("Pod"))
                        return new List<Step> { S("Shred the cured leaf fine", 3f), P("Fill the pods to the line", .7f), C("Snap the caps on", 5) };
                    return new List<Step> { S("Shred the cured leaf", 3f), P("Fill the tubes to the line", .7f), T("Roll each one - click on the green", 4), C("Pack them", 5) };
                case "Dew Still":
                    return new List<Step> { P("Pour the base into the flask", .7f), H("Hold the still in the green", .5f, .68f, 10f), T("Stop the drip at the mark", 3) };
                case "Blotter Press":
                    if (Has("Sugar"))
                        return new List<Step> { C("Drop onto each sugar cube", 8), T("Let them set - click on the green", 2) };
                    return new List<Step> { C("Drop onto each square of the sheet", 10), T("Press the lid down - click on the green", 2), C("Cut the sheet into tabs", 6) };
                case "Spirit Extractor":
                    return new List<Step> { S("Grind the bark", 4f), P("Pour in the solvent", .7f), K("Shake the jar"),
                        P("Draw off the top layer - stop at the line", .5f, "Hold the mouse to draw it up, let go at the line. Go past it and you pull the bottom layer too."),
                        C("Scrape the crystals off the dish", 6) };
                case "Blending Table":
                    if (Has("Pen"))
                        return new List<Step> { S("Mix it down", 3f), P("Fill each pen to the line", .65f), C("Cap the pens", 5) };
                    if (Has("Gumm"))
                        return new List<Step> { H("Melt the gummy base", .45f, .6f, 6f), S("Stir it in", 3f), P("Fill the molds", .7f) };
                    return new List<Step> { S("Mix the blend", 4f), P("Pack it to the line", .72f) };
                case "Cloud Mill":
                    return new List<Step> { P("Load the hopper", .76f), S("Crank the mill", 5f), K("Sift it fine") };
                case "Fine Mill":
                    return new List<Step> { P("Load the hopper", .76f), S("Crank the mill slow", 6f), K("Sift it fine") };
                case "Halo Kiln":
                    if (Has("Stick") || Has("Seraph"))
                        return new List<Step> { T("Dip each stick - click on the green", 4), H("Dry them in the kiln", .4f, .6f, 6f) };
                    return new List<Step> { P("Spread it on the tray", .6f), H("Bake it - hold the kiln in the green", .55f, .72f, 10f), C("Break it into rocks", 7) };
                case "Pill Press":
                    return new List<Step> { P("Fill the hopper", .75f), S("Mix in the binder", 3f), T("Pull the lever on the green", 5), C("Pick out the good pills", 6) };
                case "Rolling Machine":
                    if (Has("Blunt"))
                        return new List<Step> { S("Grind the weed", 3f), C("Lay the wrap out flat", 3), P("Fill the wrap to the line", .7f), T("Roll it up - click on the green", 3) };
                    if (Has("Gold"))
                        return new List<Step> { S("Grind the weed", 3f), P("Fill the cones to the line", .7f), C("Tamp them down", 5), C("Brush on the gold leaf", 5) };
                    return new List<Step> { S("Grind the weed", 3f), P("Fill the cones to the line", .7f), C("Tamp them down", 5), T("Twist the tops - click on the green", 3) };
                case "Humidor":
                    return new List<Step> { C("Shelve the cigars", 6), H("Keep the humidity in the green", .55f, .7f, 8f, "Hold the mouse to add moisture, let go to let it dry. Keep it in the green.") };
                case "Rosin Press":
                    return new List<Step> { C("Bag the flower", 4), H("Bring the plates up to heat", .5f, .65f, 6f),
                        P("Pull the handle to the line", .72f, "Hold the mouse to press, let go at the line. Too much pressure scorches it."),
                        C("Scrape the rosin off the paper", 6) };
                case "Cart Filling Station":
                    return new List<Step> { C("Line up the empty carts", 5), P("Fill the carts to the line", .66f), C("Cap them", 5) };
                case "Butter Infuser":
                    return new List<Step> { H("Melt the butter on low", .35f, .5f, 5f), S("Stir in the weed", 4f), H("Keep it low and slow", .35f, .5f, 8f), P("Strain it into the jar", .7f) };
                case "Bakery Oven":
                    return new List<Step> { S("Mix the batter", 4f), P("Pour it into the tray", .7f), T("Take it out on time - click on the green", 1), C("Cut it up", 6) };
                case "Candy Kettle":
                    return new List<Step> { H("Bring the sugar up to the green", .6f, .75f, 8f), S("Stir in the butter", 3f), P("Fill the molds", .7f) };
                case "Jug Fermenter":
                case "Glass Carboy":
                case "Fermenting Bucket":
                    return new List<Step> { P("Pour in the juice", .76f), P("Add sugar up to the line", .5f), C("Pitch the yeast", 3), C("Fit the airlock", 1) };
                case "Copper Pot Still":
                case "Reflux Column Still":
                    return new List<Step> { P("Fill the still", .7f), H("Bring it up slow", .5f, .65f, 10f), T("Throw out the first run - click on the green", 1), T("Stop before the tails - click on the green", 1) };
                case "Oak Barrel":
                    return new List<Step> { P("Fill the barrel", .8f), C("Hammer the bung in", 4) };
                case "Chest Freezer":
                    return new List<Step> { P("Fill the tub", .7f), C("Skim off the ice", 6) };
                default:
                    return new List<Step> { P("Load it up to the line", .72f), S("Mix it", 3f) };
            }
        }

        /// <summary>
        /// Counts an item in your pockets, giving 0 when there is no inventory or the lookup
        /// throws.
        /// </summary>
        static int HaveItem(string id)
        {
            try { var inv = LabInv.Inv; return inv == null ? 0 : (int)inv.GetAmountOfItem(id); }
            catch { return 0; }
        }
        /// <summary>
        /// Returns the first id with at least one in your pockets, in the order given, or null;
        /// FinishSteps asks for "pgr" before "fertilizer".
        /// </summary>
        static string FirstHave(params string[] ids)
        {
            foreach (var id in ids) if (HaveItem(id) > 0) return id;
            return null;
        }

        // Loading by hand: with hands-on on (and not as a guest) the steps are played first and
        // the batch is loaded at the end; otherwise it loads straight away.
        static void LoadByHand(LabStations.Station st, int recipe, int n, RecipeSpec r)
        {
            // A zero count only shows the not-enough message.
            if (n <= 0) { Loaded(0, r); return; }
            List<Step> steps = null;
            // Steps are used only with hands-on on and not as a guest; if choosing them throws,
            // the batch loads directly.
            try { if (HandsOn && !FortifyApi.IsGuest) steps = StepsFor(st.Spec, r); } catch { steps = null; }
            if (steps == null || steps.Count == 0) { Loaded(LabStations.Load(st, recipe, n), r); return; }
            _soil = null;
            // A grow station needs a watering can before its steps start; without one nothing is
            // loaded and the panel stays open.
            if (IsGrow(st.Spec) && HaveItem("wateringcan") < 1) { Toast("You need a watering can to water it (Dan's Hardware sells them)."); return; }
            // From here StepsActive is true; nothing is used from your pockets until FinishSteps
            // calls Load.
            _steps = steps; _si = 0; _score = new float[steps.Count];
            _gSt = st; _gRecipe = recipe; _gN = n; _gR = r; _burnt = false; _stepMsg = null;
            // The rig is not built here; UpdateRig builds it on the next tick because _rigFor
            // differs from _si.
            ResetStep();
        }

        /// <summary>
        /// Clears every per-step value so no reading carries from one step into the next, and draws
        /// a new timing zone.
        /// </summary>
        static void ResetStep()
        {
            _v = 0; _t = 0; _ang = 0; _inBand = 0; _hot = 0; _marker = 0; _dir = 1f;
            _pressSum = 0; _shake = 0; _doneAt = -1; _released = -1;
            _lastAng = float.NaN; _lastX = float.NaN; _stirIn = 0; _stirAll = 0;
            _hits = 0; _misses = 0; _presses = 0; _poured = false;
            _zone = .2f + (float)_rng.NextDouble() * .6f;
            NewTarget();
        }
        /// <summary>
        /// A random point within about 470 to 1150 across and 250 to 680 down, in panel points.
        /// </summary>
        static void NewTarget() { _target2 = new Vector2(470f + (float)_rng.NextDouble() * 680f, 250f + (float)_rng.NextDouble() * 430f); }

        /// <summary>
        /// Only the first call per step counts, so an overflow or a second grade after the step is
        /// over cannot overwrite the score.
        /// </summary>
        static void StepDone(float score, string msg = null)
        {
            if (_doneAt >= 0) return;
            _score[_si] = Mathf.Clamp01(score);
            _doneAt = Time.unscaledTime;
            // The message uses the unclamped score: a Click score of 1.1 still reads "Perfect.",
            // .5 reads "Okay.".
            _stepMsg = msg ?? (score >= .85f ? "Perfect." : score >= .6f ? "Good." : score >= .4f ? "Okay." : "Sloppy.");
        }
        /// <summary>
        /// Nothing has been taken from your pockets at this point, because loading only happens in
        /// FinishSteps.
        /// </summary>
        static void CancelSteps() { StepsCleanup(); Toast("Stopped. Nothing was used."); }

        // All steps played: the average score (and a burn) sets the quality shift, a grow station
        // gets one more step from a feed in your pockets, and the batch is loaded.
        static void FinishSteps()
        {
            // The batch details are copied out first because StepsCleanup clears _gSt.
            var st = _gSt; var r = _gR; int recipe = _gRecipe, n = _gN; var scores = _score; bool burnt = _burnt;
            StepsCleanup();
            if (st == null) return;
            float avg = 0; foreach (var s in scores) avg += s;
            // Dividing by at least one keeps an empty score list from dividing by zero.
            avg /= Mathf.Max(1, scores.Length);
            // Example: scores .9, .8 and .95 average about .88, giving +1; an average of .4 gives
            // -1, and a burn gives -2 whatever the average.
            int shift = burnt ? -2 : avg >= .85f ? 1 : avg < .45f ? -1 : 0;
            string fed = "";
            // A grow station with a growth feed in your pockets adds one more step: an average of
            // .9 with fertilizer gives +2.
            string feed = IsGrow(st.Spec) ? FirstHave("pgr", "fertilizer") : null;
            if (feed != null) shift++;
            StepShift = shift;
            int loaded;
            // StepShift is set only around this call and cleared in finally, so a throw inside
            // Load cannot leave the shift in place for a later batch.
            try { loaded = LabStations.Load(st, recipe, n); } finally { StepShift = 0; }
            // If nothing could be loaded, the feed is kept and only the failure is shown.
            if (loaded <= 0) { Toast("Not enough in your pockets for a batch."); return; }
            if (feed != null)
                try { LabInv.Inv.RemoveAmountOfItem(feed, 1u); fed = ", fed with " + LabInv.ItemName(feed); } catch { }
            // The message checks the burn first, so a burn raised to -1 by feed still reads as
            // burnt.
            string how = burnt ? "Burnt it: quality down two steps." : shift >= 2 ? "Great work: quality up two steps." : shift == 1 ? "Clean work: quality up a step." : shift < 0 ? "Sloppy: quality down a step." : "Decent work: normal quality.";
            Toast(how + $" Loaded {loaded} batch{(loaded == 1 ? "" : "es")} of {r.Name}{fed}.");
        }

        // The mouse in screen points at size 1.
        static Vector2 MouseV()
        {
            var m = Ui.MousePos;
            // The reverse of R: with _ox 100 and _s 1.5, a mouse x of 250 becomes 100; the scale
            // is floored at .01 to avoid dividing by zero.
            return new Vector2((m.x - _ox) / Mathf.Max(.01f, _s), (m.y - _oy) / Mathf.Max(.01f, _s));
        }

        // The colour of what is being worked: by the step's words first, then by the lab.
        static Color Liquid(Step st)
        {
            // Words in the step title decide first; otherwise a word in the lab's title picks the
            // colour, and the final colour covers everything else.
            string t = st.T.ToLowerInvariant();
            if (t.Contains("soil")) return new Color(.33f, .22f, .14f);
            if (t.Contains("water")) return new Color(.3f, .55f, .9f);
            if (t.Contains("sugar")) return new Color(.93f, .92f, .88f);
            string lab = (LabHost.Def?.Title ?? "").ToLowerInvariant();
            if (lab.Contains("lsd")) return new Color(.62f, .45f, .92f);
            if (lab.Contains("dmt")) return new Color(.95f, .76f, .36f);
            if (lab.Contains("angel")) return new Color(.86f, .87f, .95f);
            if (lab.Contains("poppy")) return new Color(.36f, .2f, .1f);
            if (lab.Contains("tobacco")) return new Color(.58f, .4f, .2f);
            if (lab.Contains("pill")) return new Color(.55f, .75f, .95f);
            if (lab.Contains("roll")) return new Color(.42f, .6f, .26f);
            if (lab.Contains("vape")) return new Color(.95f, .7f, .22f);
            if (lab.Contains("edible")) return new Color(.48f, .3f, .16f);
            if (lab.Contains("brew")) return new Color(.86f, .56f, .16f);
            return new Color(.4f, .6f, .9f);
        }

        static void StepsTick()
        {
            // Update and DrawSteps both call this each frame; the frame check makes the second
            // call return at once.
            if (_tickFrame == Time.frameCount) return;
            _tickFrame = Time.frameCount;
            // The rig updates before the freeze check, so a frozen test scene still draws and
            // animates.
            UpdateRig();
            if (_devFreeze) return;
            if (InputUtil.RawDown(KeyCode.Escape)) { CancelSteps(); return; }
            // If the station's object disappears mid-sequence, the steps end without loading
            // anything.
            if (_gSt?.P?.Go == null) { StepsCleanup(); return; }
            // The time step is capped at .1 s so a frame hitch cannot jump a pour past its line.
            float dt = Mathf.Min(.1f, Time.unscaledDeltaTime);
            // A finished step shows how it went for a moment, then the next one starts.
            if (_doneAt >= 0)
            {
                // A finished step keeps its message on screen for .9 s before the next one starts
                // or the whole sequence finishes.
                if (Time.unscaledTime - _doneAt > .9f)
                {
                    _si++;
                    if (_si >= _steps.Count) { FinishSteps(); return; }
                    ResetStep(); _stepMsg = null;
                }
                return;
            }
            var st = _steps[_si];
            bool held = InputUtil.MouseHeld(0);
            bool down = InputUtil.MouseDown(0);
            var mouse = MouseV();
            _t += dt;
            switch (st.K)
            {
                case SK.Pour:
                    // The fill speeds up as it rises: .22 per second plus .12 x the level, so from
                    // empty it reaches .7 after about 2.7 seconds of holding.
                    if (held) { _v += dt * (.22f + _v * .12f); _poured = true; _released = -1; }
                    else if (_poured)
                    {
                        if (_released < 0) _released = Time.unscaledTime;
                        else if (Time.unscaledTime - _released > .6f) Grade(st);
                    }
                    // Reaching the top overflows even while the mouse is still held, scoring .1.
                    if (_v >= 1f) { _v = 1f; StepDone(.1f, "It overflowed."); return; }
                    break;
                case SK.Stir:
                    if (_pot != null)
                    {
                        // The mouse ray is cut with a flat plane at the pot's top (.16 up) and the
                        // offset from the centre is capped at .09, the pot's inner radius.
                        var ray = MouseRay();
                        var plane = new Plane(Vector3.up, _work + Vector3.up * .16f);
                        if (plane.Raycast(ray, out var dist))
                        {
                            var center = _work + Vector3.up * .16f;
                            var off = ray.GetPoint(dist) - center; off.y = 0;
                            if (off.magnitude > .09f) off = off.normalized * .09f;
                            _spoonAt = center + off;
                            // Near the centre the angle is unreliable, so it is ignored and the
                            // previous angle forgotten; crossing the middle therefore adds no
                            // turn.
                            if (off.magnitude > .025f)
                            {
                                float a = Mathf.Atan2(off.z, off.x);
                                if (!float.IsNaN(_lastAng))
                                {
                                    // DeltaAngle gives the shortest signed difference, so either
                                    // direction counts and wrapping past pi does not jump.
                                    float da = Mathf.DeltaAngle(_lastAng * Mathf.Rad2Deg, a * Mathf.Rad2Deg) * Mathf.Deg2Rad;
                                    float speed = Mathf.Abs(da) / Mathf.Max(.001f, dt);
                                    // A change of 1.5 radians or more in one frame is dropped as a
                                    // jump rather than a stir.
                                    if (Mathf.Abs(da) < 1.5f)
                                    {
                                        _ang += Mathf.Abs(da);
                                        // Time spent moving faster than .5 rad/s counts toward the
                                        // total; of that, time between 2 and 11 rad/s counts as
                                        // the right pace.
                                        if (speed > .5f) { _stirAll += dt; if (speed >= 2f && speed <= 11f) _stirIn += dt; }
                                    }
                                }
                                _lastAng = a;
                            }
                            else _lastAng = float.NaN;
                        }
                    }
                    // Example: with 80 percent of the time at the right pace, the score is .35 +
                    // .65 x .8 = .87; if no time counted at all, it is 1.
                    if (_ang >= st.A * Mathf.PI * 2) { StepDone(_stirAll > 0 ? .35f + .65f * (_stirIn / _stirAll) : 1f); return; }
                    break;
                case SK.Heat:
                {
                    // Falls back to 8 seconds if the number after the bar cannot be read.
                    float secs = 8f;
                    try { secs = float.Parse(st.H.Substring(st.H.LastIndexOf('|') + 1), CultureInfo.InvariantCulture); } catch { }
                    // A slow Perlin wobble centred near zero, so the level drifts a little even
                    // without input.
                    float drift = Mathf.PerlinNoise(Time.unscaledTime * .7f, 3.3f) - .5f;
                    // Holding raises the level .38 per second and letting go drops it .26 per
                    // second, plus a drift of about ±.09 per second.
                    _v += dt * (held ? .38f : -.26f) + drift * dt * .18f;
                    _v = Mathf.Clamp01(_v);
                    // The first 1.5 s are a warm-up that does not count; with 8 seconds the step
                    // lasts 9.5 s and the score is the in-band time divided by 8.
                    if (_t > 1.5f && _v >= st.A && _v <= st.B) _inBand += dt;
                    // Above .94 the heat builds up and cools back down below it; more than 1.2 s
                    // of built-up heat burns the batch and scores the step 0.
                    if (_v > .94f)
                    {
                        _hot += dt;
                        if (_hot > 1.2f) { _burnt = true; StepDone(0, "Burnt it!"); }
                    }
                    else _hot = Mathf.Max(0, _hot - dt);
                    if (_t >= secs + 1.5f) { StepDone(_inBand / secs); return; }
                    break;
                }
                case SK.Click:
                    // On a click, every collider along the mouse ray within 4 units is checked,
                    // triggers included; only the current target counts as a hit.
                    if (down)
                    {
                        bool hit = false;
                        try
                        {
                            foreach (var h in Physics.RaycastAll(MouseRay(), 4f, ~0, QueryTriggerInteraction.Collide))
                                if (_target != null && h.transform == _target) { hit = true; break; }
                        }
                        catch { }
                        if (hit)
                        {
                            _hits++;
                            // Each hit spawns the next target until the last one, which is
                            // removed.
                            if (_hits < (int)st.A) NewTarget3D(st);
                            else if (_target != null) { UnityEngine.Object.Destroy(_target.gameObject); _target = null; }
                        }
                        else _misses++;
                    }
                    // Accuracy times speed plus .15: five targets with one miss in 6 s give 5 /
                    // 5.6 = .89, times 1.25 - 6 / 10 = .65, about .58, plus .15 = .73, "Good.".
                    if (_hits >= (int)st.A) { StepDone(Mathf.Clamp01(_hits / (_hits + _misses * .6f)) * Mathf.Clamp01(1.25f - _t / (st.A * 1.6f + 2f)) + .15f); return; }
                    break;
                case SK.Time:
                    // The marker sweeps at .95 of the bar per second and bounces at each end.
                    _marker += _dir * dt * .95f;
                    if (_marker > 1f) { _marker = 1f; _dir = -1f; }
                    else if (_marker < 0) { _marker = 0; _dir = 1f; }
                    if (down)
                    {
                        float off = Mathf.Abs(_marker - _zone);
                        // A press within .06 of the zone centre scores 1, falling linearly to 0 at
                        // .36 off; .21 off scores 1 - .15 / .3 = .5.
                        _pressSum += Mathf.Clamp01(1f - Mathf.Max(0, off - .06f) / .3f);
                        _presses++;
                        _zone = .15f + (float)_rng.NextDouble() * .7f;
                        // The step's score is the average of all its presses.
                        if (_presses >= (int)st.A) { StepDone(_pressSum / _presses); return; }
                    }
                    break;
                case SK.Shake:
                    if (!float.IsNaN(_lastX))
                    {
                        // Shaking adds up horizontal mouse travel in panel points until it reaches
                        // 5200; _shakeRecent is a smoothed speed that drives the jar's sway.
                        float dx = Mathf.Abs(mouse.x - _lastX);
                        _shake += dx;
                        _shakeRecent = Mathf.Lerp(_shakeRecent, dx / Mathf.Max(.001f, dt) * .02f, .3f);
                    }
                    _lastX = mouse.x;
                    // Faster is better: finishing in 4.5 s scores 1, and in 9 s scores .3 + .2 =
                    // .5.
                    if (_shake >= 5200f) StepDone(Mathf.Clamp01(1.3f - _t / 9f) + .2f);
                    break;
            }
        }

        // A pour is graded by how close it stopped to the line.
        static void Grade(Step step)
        {
            // Within .025 of the line scores 1, falling to 0 at .245 off; stopping at .8 for a
            // line of .7 scores about .66.
            float off = Mathf.Abs(_v - step.A);
            StepDone(Mathf.Clamp01(1f - Mathf.Max(0, off - .025f) / .22f));
        }

        static void KillRig()
        {
            // Destroying the container takes every part with it; clearing each reference stops
            // UpdateRig touching destroyed objects, and _rigFor -1 marks that no rig exists.
            if (_rig != null) try { UnityEngine.Object.Destroy(_rig); } catch { }
            _rig = null; _rigFor = -1;
            _flames.Clear(); _bubbles.Clear();
            _surface = null; _pot = null; _target = null; _jar = null; _zoneT = null; _slider = null; _bandT = null;
            _merc = null; _tube = null; _flame = null; _spoon = null; _line = null; _stream = null; _src = null; _fill = null; _vessel = null;
        }

        static void BuildRig(Step step)
        {
            // Any earlier rig is removed first, so only one rig exists at a time.
            KillRig();
            if (_gSt?.P?.Go == null) return;
            // The work spot is measured again for each step, so it follows the current camera and
            // machine.
            Place(_gSt);
            _rig = new GameObject("WS_LabStepsRig");
            var liqC = Liquid(step);
            // If the glass copy cannot be made, a plain glass-coloured material is used.
            var glass = GlassM() ?? Mt("glass", new Color(.82f, .88f, .92f), .2f, .95f);
            var steel = Mt("steel", new Color(.55f, .57f, .6f), .85f, .6f);
            var dark = Mt("dark", new Color(.12f, .12f, .13f), .4f, .4f);
            var liq = Mt("liq", liqC, .05f, .85f);
            var w = _work;
            switch (step.K)
            {
                case SK.Pour:
                case SK.Shake:
                    // A grow station's Pour fills a flat bed; every other Pour, and every Shake,
                    // uses a glass cylinder.
                    if (step.K == SK.Pour && IsGrow(_gSt.Spec))
                    {
                        // A grow bed: the fill spreads flat and the line is a green frame around it.
                        _bedPour = true;
                        _fill = Prim(PrimitiveType.Cube, w + Vector3.up * .01f, new Vector3(.5f, .002f, .3f), liq);
                        // The green frame sits at .01 + .12 x the line, the same height the bed's
                        // fill reaches when the level equals the line.
                        float lineY = .01f + .12f * step.A;
                        var lm = Gl("line", new Color(.3f, 1f, .45f));
                        Prim(PrimitiveType.Cube, w + Vector3.up * lineY + _fwd * .15f, new Vector3(.52f, .006f, .006f), lm);
                        Prim(PrimitiveType.Cube, w + Vector3.up * lineY - _fwd * .15f, new Vector3(.52f, .006f, .006f), lm);
                        Prim(PrimitiveType.Cube, w + Vector3.up * lineY + _right * .26f, new Vector3(.006f, .006f, .3f), lm);
                        Prim(PrimitiveType.Cube, w + Vector3.up * lineY - _right * .26f, new Vector3(.006f, .006f, .3f), lm);
                        // Water pours from a can-like cylinder, anything else from a box-shaped
                        // bag.
                        bool water = step.T.ToLowerInvariant().Contains("water");
                        _src = Prim(water ? PrimitiveType.Cylinder : PrimitiveType.Cube, w + Vector3.up * .42f + _right * .13f,
                            water ? new Vector3(.1f, .08f, .1f) : new Vector3(.14f, .2f, .07f),
                            water ? Mt("can", new Color(.25f, .55f, .3f), .4f, .6f) : Mt("bag", new Color(.45f, .33f, .2f), .1f, .5f));
                        _stream = Prim(PrimitiveType.Cylinder, w + Vector3.up * .3f, new Vector3(.018f, .1f, .018f), liq);
                        // The stream stays hidden until the mouse is held.
                        _stream.gameObject.SetActive(false);
                    }
                    else
                    {
                        _bedPour = false;
                        _vessel = Prim(PrimitiveType.Cylinder, w + Vector3.up * .14f, new Vector3(.17f, .14f, .17f), glass);
                        Prim(PrimitiveType.Cylinder, w + Vector3.up * .004f, new Vector3(.18f, .004f, .18f), steel);
                        _fill = Prim(PrimitiveType.Cylinder, w + Vector3.up * .01f, new Vector3(.155f, .001f, .155f), liq);
                        if (step.K == SK.Pour)
                        {
                            // The line sits at .01 + .27 x A, and UpdateRig's fill top is .01 +
                            // .27 x the level, so the fill meets the line exactly when the level
                            // equals A.
                            _line = Prim(PrimitiveType.Cylinder, w + Vector3.up * (.01f + .27f * step.A), new Vector3(.2f, .003f, .2f), Gl("line", new Color(.3f, 1f, .45f)));
                            bool soil = step.T.ToLowerInvariant().Contains("soil");
                            _src = Prim(soil ? PrimitiveType.Cube : PrimitiveType.Cylinder, w + Vector3.up * .42f + _right * .13f,
                                soil ? new Vector3(.14f, .2f, .07f) : new Vector3(.07f, .1f, .07f),
                                soil ? Mt("bag", new Color(.45f, .33f, .2f), .1f, .5f) : Mt("bottle", Color.Lerp(liqC, Color.white, .3f), .1f, .9f));
                            _stream = Prim(PrimitiveType.Cylinder, w + Vector3.up * .3f, new Vector3(.018f, .1f, .018f), liq);
                            _stream.gameObject.SetActive(false);
                        }
                        else
                        {
                            // The shaken jar: a lid on top, the fill riding with it.
                            _jar = _vessel;
                            // The lid and the fill are parented to the jar so they move and tilt
                            // with it while shaking.
                            Prim(PrimitiveType.Cylinder, w + Vector3.up * .3f, new Vector3(.12f, .02f, .12f), dark).SetParent(_jar, true);
                            _fill.SetParent(_jar, true);
                        }
                    }
                    break;
                case SK.Stir:
                case SK.Heat:
                    // A cylinder's height is twice its y scale, so the pot is .16 tall and its top
                    // is at .16, the same height as the stir plane in StepsTick.
                    _pot = Prim(PrimitiveType.Cylinder, w + Vector3.up * .08f, new Vector3(.24f, .08f, .24f), steel);
                    _surface = Prim(PrimitiveType.Cylinder, w + Vector3.up * .155f, new Vector3(.215f, .01f, .215f), liq);
                    if (step.K == SK.Stir)
                    {
                        _spoon = Prim(PrimitiveType.Cylinder, w + Vector3.up * .3f, new Vector3(.018f, .16f, .018f), Mt("wood", new Color(.6f, .45f, .28f), .1f, .5f));
                        _spoonAt = w + Vector3.up * .16f + _right * .06f;
                    }
                    else
                    {
                        // A burner with six flames under the pot, and a gauge beside it with the green band.
                        Prim(PrimitiveType.Cylinder, w - Vector3.up * .01f, new Vector3(.27f, .015f, .27f), dark);
                        for (int i = 0; i < 6; i++)
                        {
                            // Six flames spread evenly at 60 degrees on a circle of radius .075
                            // under the pot.
                            float a = i / 6f * Mathf.PI * 2;
                            _flames.Add(Prim(PrimitiveType.Capsule, w + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * .075f + Vector3.up * .01f, new Vector3(.03f, .03f, .03f), Gl("flame", new Color(1f, .55f, .15f))));
                        }
                        // The gauge sits .3 to the right; its tube is .4 tall, spanning from the
                        // work top to .4 above it.
                        var g = w + _right * .3f + Vector3.up * .2f;
                        _tube = Prim(PrimitiveType.Cylinder, g, new Vector3(.035f, .2f, .035f), glass);
                        // The band maps the low and high edges onto the tube: .45 to .64 gives a
                        // band .076 tall centred .218 above the work top.
                        _bandT = Prim(PrimitiveType.Cylinder, g + Vector3.up * (-.2f + .4f * (step.A + step.B) * .5f), new Vector3(.05f, .2f * (step.B - step.A), .05f), Gl("band", new Color(.3f, 1f, .45f, 1f)));
                        // A red cap near the top of the gauge marks the burning zone.
                        Prim(PrimitiveType.Cylinder, g + Vector3.up * .19f, new Vector3(.05f, .012f, .05f), Gl("hot", new Color(1f, .2f, .15f)));
                        _merc = Prim(PrimitiveType.Cylinder, g - Vector3.up * .2f, new Vector3(.02f, .001f, .02f), Gl("merc", new Color(.95f, .25f, .2f)));
                        // Five bubbles are made up front and kept hidden until the heat nears the
                        // band.
                        for (int i = 0; i < 5; i++)
                        {
                            var b = Prim(PrimitiveType.Sphere, w, Vector3.one * .02f, Mt("bub", Color.Lerp(liqC, Color.white, .5f), .1f, .5f));
                            b.gameObject.SetActive(false);
                            _bubbles.Add(b);
                        }
                    }
                    break;
                case SK.Click:
                    // The tray for clicks sits .12 back toward the machine, with a fill strip that
                    // grows as targets are hit.
                    _vessel = Prim(PrimitiveType.Cube, w + Vector3.up * .02f - _fwd * .12f, new Vector3(.32f, .04f, .2f), steel);
                    _fill = Prim(PrimitiveType.Cube, w + Vector3.up * .042f - _fwd * .12f, new Vector3(.001f, .004f, .18f), liq);
                    NewTarget3D(step);
                    break;
                case SK.Time:
                    // The timing bar is .5 wide; zone and slider positions 0 to 1 map onto -.22 to
                    // +.22 along _right.
                    Prim(PrimitiveType.Cube, w + Vector3.up * .03f, new Vector3(.5f, .03f, .05f), dark);
                    _zoneT = Prim(PrimitiveType.Cube, w + Vector3.up * .05f, new Vector3(.07f, .012f, .06f), Gl("zone", new Color(.3f, 1f, .45f)));
                    _slider = Prim(PrimitiveType.Cube, w + Vector3.up * .09f, new Vector3(.03f, .1f, .07f), steel);
                    Prim(PrimitiveType.Cylinder, w + Vector3.up * .16f, new Vector3(.05f, .02f, .05f), Mt("knob", new Color(.8f, .15f, .12f), .1f, .5f)).SetParent(_slider, true);
                    break;
            }
            // Recording the step lets UpdateRig rebuild only when the step changes.
            _rigFor = _si;
        }

        // A new spot to click, somewhere on the tray in front of the machine (it keeps its collider).
        static void NewTarget3D(Step step)
        {
            // Without a rig there is nothing to parent the target to, since Prim attaches parts to
            // _rig.
            if (_rig == null) return;
            if (_target != null) try { UnityEngine.Object.Destroy(_target.gameObject); } catch { }
            // A random spot up to .22 either side and .02 to .16 toward the viewer, just above the
            // tray.
            var at = _work + _right * ((float)_rng.NextDouble() * .44f - .22f) + _fwd * ((float)_rng.NextDouble() * .14f + .02f) + Vector3.up * .03f;
            // The collider is kept so the click raycast in StepsTick can hit it.
            _target = Prim(PrimitiveType.Sphere, at, new Vector3(.05f, .035f, .05f), Gl("target", Color.Lerp(Liquid(step), Color.white, .15f)), true);
        }

        static Ray MouseRay()
        {
            var m = Ui.MousePos;
            var cam = Camera.main;
            // With no main camera a fixed ray is returned, which will not pass through the target.
            if (cam == null) return new Ray(Vector3.zero, Vector3.forward);
            // The mouse y is flipped against the screen height because ScreenPointToRay counts y
            // from the bottom of the screen.
            return cam.ScreenPointToRay(new Vector3(m.x, Screen.height - m.y, 0));
        }

        // Builds the rig for the current step when needed and moves it with the play every frame.
        static void UpdateRig()
        {
            if (!StepsActive) return;
            var st = _steps[Mathf.Min(_si, _steps.Count - 1)];
            // The rig is rebuilt whenever the step changes; the camera is moved in on the first
            // build and stays there until cleanup.
            if (_rig == null || _rigFor != _si) { BuildRig(st); if (!_camOn) CamOn(); }
            if (_rig == null) return;
            var w = _work;
            float now = Time.unscaledTime;
            // Once a step is done, holding the mouse no longer tilts the source or shows the
            // stream.
            bool held = InputUtil.MouseHeld(0) && _doneAt < 0;
            switch (st.K)
            {
                case SK.Pour:
                {
                    // The fill height mirrors the line heights used in BuildRig: .12 of the level
                    // for a bed, .27 for a vessel.
                    float h = (_bedPour ? .12f : .27f) * Mathf.Clamp01(_v);
                    if (_bedPour)
                    {
                        _fill.position = w + Vector3.up * (.01f + h * .5f);
                        _fill.localScale = new Vector3(.5f, Mathf.Max(.002f, h), .3f);
                    }
                    else
                    {
                        _fill.position = w + Vector3.up * (.01f + h * .5f);
                        _fill.localScale = new Vector3(.155f, Mathf.Max(.001f, h * .5f), .155f);
                    }
                    // The source tips to 115 degrees while pouring and rests at 15, easing toward
                    // that angle at a rate of 8 per second.
                    float tilt = held ? 115f : 15f;
                    _src.rotation = Quaternion.Slerp(_src.rotation, Quaternion.AngleAxis(tilt, _fwd) * Quaternion.LookRotation(_fwd, Vector3.up), Time.unscaledDeltaTime * 8f);
                    var lip = _src.position + _src.up * .1f;
                    _stream.gameObject.SetActive(held);
                    if (held)
                    {
                        // The stream runs from the source's lip height down to the current fill
                        // top.
                        var bottom = w + Vector3.up * (.01f + h);
                        var top = new Vector3(w.x, lip.y, w.z);
                        _stream.position = (top + bottom) * .5f;
                        _stream.localScale = new Vector3(.016f, Mathf.Max(.01f, (top.y - bottom.y) * .5f), .016f);
                    }
                    break;
                }
                case SK.Shake:
                {
                    // The sway reaches its full .02 once _shakeRecent reaches 50, and settles as
                    // it falls back.
                    float sway = Mathf.Sin(now * 38f) * .02f * Mathf.Clamp01(_shakeRecent * .02f);
                    _jar.position = w + Vector3.up * .14f + _right * sway;
                    _jar.rotation = Quaternion.AngleAxis(sway * 400f, _fwd) * Quaternion.LookRotation(_fwd, Vector3.up);
                    float done = Mathf.Clamp01(_shake / 5200f);
                    // The slosh fades as the shake total nears its goal.
                    _fill.localScale = new Vector3(.155f, .06f + .02f * Mathf.Sin(now * 20f) * (1f - done), .155f);
                    break;
                }
                case SK.Stir:
                {
                    _spoon.position = _spoonAt + Vector3.up * .1f;
                    // The spoon leans toward its offset from the pot's centre.
                    _spoon.rotation = Quaternion.LookRotation(_fwd, (Vector3.up + (_spoonAt - (w + Vector3.up * .16f)) * 2f).normalized);
                    float done = Mathf.Clamp01(_ang / (st.A * Mathf.PI * 2));
                    var rn = _surface.GetComponent<Renderer>();
                    // The surface darkens as the stirring progresses; each new colour gets its own
                    // material key in Mt.
                    if (rn != null) rn.sharedMaterial = Mt("liq", Color.Lerp(Liquid(st), Liquid(st) * .6f + new Color(.1f, .08f, .05f), done), .05f, .85f);
                    _surface.rotation = Quaternion.AngleAxis(_ang * Mathf.Rad2Deg * .5f, Vector3.up) * Quaternion.LookRotation(_fwd, Vector3.up);
                    break;
                }
                case SK.Heat:
                {
                    for (int i = 0; i < _flames.Count; i++)
                    {
                        // Flame height grows from .02 to .13 with the heat and flickers by ±20
                        // percent, each flame out of phase with the others.
                        float fh = (.02f + .11f * _v) * (.8f + .2f * Mathf.Sin(now * 13f + i * 1.7f));
                        _flames[i].localScale = new Vector3(.03f, fh, .03f);
                        var p = _flames[i].position;
                        _flames[i].position = new Vector3(p.x, w.y + .005f + fh * .5f, p.z);
                    }
                    // The red column rises up to .4 at full heat, matching the tube and the band
                    // above.
                    float mh = .4f * Mathf.Clamp01(_v);
                    _merc.position = w + _right * .3f + Vector3.up * (0f + mh * .5f);
                    _merc.localScale = new Vector3(.02f, Mathf.Max(.001f, mh * .5f), .02f);
                    for (int i = 0; i < _bubbles.Count; i++)
                    {
                        // Bubbles show once the heat passes 90 percent of the band's low edge, and
                        // grow 1.8 times larger above .94.
                        bool on = _v > st.A * .9f;
                        _bubbles[i].gameObject.SetActive(on);
                        if (on)
                        {
                            // Each bubble's rise repeats from 0 to 1, faster at higher heat.
                            float rise = (now * (.8f + _v * 2f) + i * .37f) % 1f;
                            float a = i * 2.1f + now * .3f;
                            _bubbles[i].position = w + Vector3.up * .16f + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * .05f * (i % 3 + 1) * .6f + Vector3.up * rise * .02f;
                            _bubbles[i].localScale = Vector3.one * (.012f + .01f * rise) * (_v > .94f ? 1.8f : 1f);
                        }
                    }
                    break;
                }
                case SK.Click:
                {
                    // The fill strip grows from left to right across the tray as targets are hit.
                    float done = Mathf.Clamp01(_hits / Mathf.Max(1f, st.A));
                    _fill.localScale = new Vector3(Mathf.Max(.001f, .3f * done), .004f + .02f * done, .18f);
                    _fill.position = _vessel.position + Vector3.up * (.022f + .01f * done) - _right * (.15f - .15f * done);
                    if (_target != null) _target.localScale = new Vector3(.05f, .035f, .05f) * (1f + .12f * Mathf.Sin(now * 6f));
                    break;
                }
                case SK.Time:
                    // A zone of .5 sits in the bar's centre; 0 and 1 sit at its ends.
                    _zoneT.position = w + Vector3.up * .05f + _right * (-.22f + .44f * _zone);
                    _slider.position = w + Vector3.up * .09f + _right * (-.22f + .44f * _marker);
                    break;
            }
        }

        // The step panel: what to do, how to do it, how far along, and how the last step went.
        static void DrawSteps(StationSpec spec)
        {
            // Ticking here keeps the step state current for drawing; the frame check stops it from
            // running twice in one frame.
            StepsTick();
            // The tick may have finished or cancelled the sequence, in which case there is nothing
            // left to draw.
            if (!StepsActive) return;
            var st = _steps[Mathf.Min(_si, _steps.Count - 1)];
            Ui.Fill(R(220, 0, 800, 92), new Color(.05f, .055f, .06f, .72f));
            Label(236, 6, 600, 30, $"{spec.Name.ToUpperInvariant()}  -  STEP {_si + 1} OF {_steps.Count}", 15, Head);
            Label(236, 32, 760, 30, st.T, 22, Color.white);
            string hint = st.H;
            // The heat step's seconds, after the last bar, are cut off before the hint is shown.
            int bar = hint.LastIndexOf('|');
            if (bar >= 0) hint = hint.Substring(0, bar);
            Label(236, 62, 760, 24, hint, 14, Sub, TextAnchor.MiddleLeft, false);
            if (Button(1030, 8, 120, 34, "Stop (Esc)", Steel, true, 14)) { CancelSteps(); return; }
            string prog = null;
            switch (st.K)
            {
                case SK.Click: prog = $"{_hits} / {(int)st.A}"; break;
                case SK.Time: prog = $"{_presses} / {(int)st.A}"; break;
                case SK.Stir: prog = Mathf.RoundToInt(Mathf.Clamp01(_ang / (st.A * Mathf.PI * 2)) * 100f) + "%"; break;
                case SK.Shake: prog = Mathf.RoundToInt(Mathf.Clamp01(_shake / 5200f) * 100f) + "%"; break;
                case SK.Heat:
                {
                    float secs = 8f;
                    try { secs = float.Parse(st.H.Substring(st.H.LastIndexOf('|') + 1), CultureInfo.InvariantCulture); } catch { }
                    bool inBand = _v >= st.A && _v <= st.B;
                    // Shows the seconds left, counted from 1.5 + secs, and where the heat stands,
                    // with the burn warning taking precedence over the band.
                    prog = Mathf.Max(0, secs + 1.5f - _t).ToString("0.0") + " s  " + (_v > .94f ? "TOO HOT!" : inBand ? "in the green" : _v < st.A ? "too cool" : "too hot");
                    break;
                }
            }
            if (prog != null) Label(1030, 50, 190, 34, prog, 16, Color.white);
            // Burns, overflows and sloppy results show in red, every other message in green.
            if (_stepMsg != null)
                Label(220, 790, 800, 50, _stepMsg, 26, _stepMsg.StartsWith("Burnt") || _stepMsg.StartsWith("It over") || _stepMsg.StartsWith("Sloppy") ? Bad : Good, TextAnchor.MiddleCenter, true);
        }
    }
}
