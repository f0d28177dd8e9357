/*
 * Draws and drives a full-screen crafting panel for one lab station. The panel holds a scrolling
 * recipe list, the selected recipe's inputs and outputs with load buttons, a worker row for
 * shelves and restocking, and the station's progress and finished tray. All state is static: Show
 * sets the station and takes input, Draw and Update then run each frame, and Close or a vanished
 * station tears it down. A load can run as a series of hands-on mini-game steps. LoadByHand picks
 * the steps, StepsTick advances and grades them, and BuildRig and UpdateRig build and animate
 * primitive 3D equipment on the station while the player camera is moved in. FinishSteps turns the
 * average grade into StepShift around LabStations.Load.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using MelonLoader;
using ZenroLix;
using ElleFen;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.DevUtilities;

namespace DordeTia
{
    // Full-screen crafting UI for one station. Pause-menu style: clicks eaten before the
    // game's own handling, and Fortify told we are typing so it lets our keys through.
    internal static class LabScreen
    {
        /// <summary>
        /// Passed to both FortifyApi.OpenMenu and CloseMenu, so the close names the same menu as
        /// the open.
        /// </summary>
        private const string MenuName = "DordeTiacreen";
        /// <summary>
        /// Draw and Update check this flag first; Show refuses while it is set, so a Show for
        /// another station is ignored until Close.
        /// </summary>
        public static bool Open;
        /// <summary>
        /// The station the screen shows; Update closes the screen once its placed object is gone.
        /// </summary>
        private static LabStations.Station _st;
        /// <summary>
        /// Index into the station's Recipes; Draw clamps it before use, and it can differ from the
        /// recipe the station is running.
        /// </summary>
        private static int _sel;
        /// <summary>
        /// Index of the first of the five visible recipe rows, clamped each draw to
        /// 0..Recipes.Length-5.
        /// </summary>
        private static int _recScroll;
        /// <summary>
        /// Remembers which station the scroll was set for, so the list is re-positioned only when a
        /// different station is shown.
        /// </summary>
        private static LabStations.Station _recFor;
        /// <summary>
        /// These two keep Update from treating the press that opened the screen as a close: two
        /// frames for Escape, 0.3 s for the use key.
        /// </summary>
        private static int _openedFrame;
        private static float _openedAt;
        /// <summary>
        /// _s is the scale from the 1240 by 900 design panel to screen pixels, and _ox and _oy are
        /// the panel's top-left on screen; Draw sets them on each call, and R, F and MouseV read
        /// them.
        /// </summary>
        private static float _s = 1f, _ox, _oy;
        /// <summary>
        /// -1 means no close is pending; Escape sets it three frames ahead, and Show and Close
        /// clear it.
        /// </summary>
        private static int _closeAt = -1; // frame to close at; a keypress must die on this screen
        /// <summary>
        /// The toast shows until this time, five seconds after Toast sets it; the steps overlay
        /// does not draw it.
        /// </summary>
        private static float _toastUntil;
        private static string _toast;
        /// <summary>
        /// Unscaled time of the next worker-label refresh; 0 forces one on the next draw.
        /// </summary>
        private static float _labelsAt;
        private static string _wLabel = "", _sLabel = "", _oLabel = "";

        // The lab's look: flat, dark, one blue accent, like the rest of Fortify's own windows,
        // so it reads as part of the game instead of ours.
        private static readonly Color Bg = new Color(0.055f, 0.060f, 0.065f, 0.97f);
        private static readonly Color Row = new Color(0.12f, 0.13f, 0.14f, 1f);
        private static readonly Color Sub = new Color(0.70f, 0.72f, 0.75f);
        private static readonly Color Dim = new Color(0.20f, 0.21f, 0.22f);
        private static readonly Color Steel = new Color(0.27f, 0.29f, 0.32f);
        private static readonly Color Good = new Color(0.45f, 0.85f, 0.50f);
        private static readonly Color Bad = new Color(0.95f, 0.45f, 0.40f);
        private static readonly Color Gold = new Color(0.95f, 0.75f, 0.30f);
        /// <summary>
        /// Every accent use (selected row, load button, progress bar) reads GameBlue through this
        /// property.
        /// </summary>
        private static Color Accent { get { return GameBlue; } }
        private static readonly Color GameBlue = new Color(0.22f, 0.47f, 0.86f);
        private static readonly Color Head = new Color(0.64f, 0.68f, 0.74f);

        public static void Show(LabStations.Station st)
        {
            // A null station is ignored, as is any call while the screen is already open.
            if (Open || st == null) return;
            Open = true; _st = st; _closeAt = -1; _toast = null; _labelsAt = 0;
            // With batches queued the selection starts on the running recipe, since Draw offers
            // loading only for that one while busy. Otherwise the stored recipe is clamped into
            // range, and Math.Max keeps the upper bound at 0 when a station has no recipes.
            _sel = st.Queue.Count > 0 ? st.Recipe : Mathf.Clamp(st.Recipe, 0, Math.Max(0, st.Spec.Recipes.Length - 1));
            // The use press that opened this menu is this same frame's edge: skip two of ours
            // so it cannot close it straight away.
            _openedFrame = Time.frameCount; _openedAt = Time.unscaledTime;
            FortifyApi.OpenMenu(MenuName);
            // Input stays marked as taken by this screen for as long as it is open; Close clears
            // it.
            InputUtil.Suppressed = true;
            // A failure in Typing is swallowed, and the screen stays open either way.
            try { FortifyApi.Typing(true); } catch { }
        }

        public static void Close()
        {
            if (!Open) return;
            // Steps are torn down first, so a running mini-game loses its rig and gives the camera
            // back before the menu goes; closing mid-step loads nothing.
            StepsCleanup();
            Open = false; _closeAt = -1; _st = null;
            InputUtil.Suppressed = false;
            try { FortifyApi.Typing(false); } catch { }
            FortifyApi.CloseMenu(MenuName);
        }

        // ---- Hands-on steps: the recipe's actions, done in 3D at the station ----
        // A recipe plays out as steps (a mini-game per action): pouring to a line, stirring
        // in circles, holding the heat in a band, clicking spots, timing a marker, shaking.
        // When the last step is done the batch loads, with its quality shifted by how the
        // steps were done. With hands-on off, as a guest, or with no steps, it loads at once.
        internal static bool HandsOn { get { try { return HandsOnPref == null || HandsOnPref.Value; } catch { return true; } } }
        /// <summary>
        /// Read through HandsOn: a missing entry or a failed read counts as on.
        /// </summary>
        internal static MelonLoader.MelonPreferences_Entry<bool> HandsOnPref;
        /// <summary>
        /// The quality shift for the load in progress. FinishSteps sets it only around its
        /// LabStations.Load call and resets it to 0 in a finally, so any other load sees 0.
        /// </summary>
        internal static int StepShift;

        /// <summary>
        /// The switch for the whole mini-game. Draw and Update hand over to the steps whenever a
        /// step list is set, and StepsCleanup ends it by nulling the list.
        /// </summary>
        internal static bool StepsActive { get { return _steps != null; } }
        private static List<Step> _steps;
        /// <summary>
        /// Index of the current step; StepsTick moves it on 0.9 s after a step is graded.
        /// </summary>
        private static int _si;
        /// <summary>
        /// One 0..1 grade per step, filled by StepDone and averaged by FinishSteps.
        /// </summary>
        private static float[] _score;
        /// <summary>
        /// _gSt, _gRecipe, _gN and _gR hold the station, recipe index, batch count and recipe
        /// captured when loading started, so the final load uses those even if the selection
        /// changes meanwhile.
        /// </summary>
        private static LabStations.Station _gSt;
        private static int _gRecipe, _gN;
        private static RecipeSpec _gR;
        /// <summary>
        /// Set when a heat step is left too hot; it forces the two-step drop whatever the average.
        /// </summary>
        private static bool _burnt;
        private static string _soil; // set by the demo for grow recipes
        private static string _stepMsg;

        /// <summary>
        /// Per-step working values, all cleared by ResetStep. _v is the pour or heat level (0..1),
        /// _t the seconds into the step, _ang the radians stirred, _inBand the seconds in the heat
        /// band, and _hot the seconds spent over-hot. _marker and _zone are positions on the timing
        /// track, _pressSum the summed press grades, and _shake the horizontal mouse travel.
        /// _stirIn and _stirAll are the seconds stirred at a good pace and at any pace.
        /// </summary>
        private static float _v, _t, _ang, _inBand, _hot, _marker, _zone, _pressSum, _shake, _stirIn, _stirAll;
        private static int _hits, _misses, _presses;
        private static Vector2 _target2;
        /// <summary>
        /// Stays false until the mouse is first held, so a pour step is not graded before anything
        /// was poured.
        /// </summary>
        private static bool _poured;
        /// <summary>
        /// _dir is the marker's direction (+1 or -1). _doneAt is the time the step was graded, -1
        /// while it runs. _released is the time the pour was let go, -1 while held.
        /// </summary>
        private static float _dir = 1f, _doneAt = -1f, _released = -1f;
        /// <summary>
        /// NaN marks no previous sample, so the first stir or shake frame only records a position
        /// and adds nothing.
        /// </summary>
        private static float _lastAng = float.NaN, _lastX = float.NaN;
        /// <summary>
        /// The frame StepsTick last ran on, so its work is done once per frame.
        /// </summary>
        private static int _tickFrame = -1;
        private static System.Random _rng = new System.Random();
        /// <summary>
        /// Stops StepsTick right after UpdateRig, so a demo step is drawn but neither advances nor
        /// takes input.
        /// </summary>
        private static bool _devFreeze;

        /// <summary>
        /// The six kinds of step; StepsTick grades each kind its own way, and BuildRig and
        /// UpdateRig draw each one.
        /// </summary>
        private enum SK { Pour, Stir, Heat, Click, Time, Shake }
        private sealed class Step
        {
            /// <summary>
            /// A's meaning depends on K: the fill line (0..1) for Pour, the rounds for Stir, the
            /// band's low end for Heat, and the spot or press count for Click and Time. B is the
            /// band's high end for Heat; T is the title and H the hint.
            /// </summary>
            public SK K;
            public string T, H;
            public float A, B;
            public Step(SK k, string t, string h, float a = 0f, float b = 0f) { K = k; T = t; H = h; A = a; B = b; }
        }

        // step names carry the item name (it is what the player is doing the step with), the
        // rest stays authored so the work reads as work and not as a checklist
        private static Step P(string t, float line, string h = "Hold the mouse to pour, let go at the line.")
        { return new Step(SK.Pour, t, h, line); }
        /// <summary>
        /// P, S, H, C, T and K each build a step of their own kind, with that kind's default hint
        /// when none is given.
        /// </summary>
        private static Step S(string t, float rounds, string h = "Move the mouse round in circles, not too fast, not too slow.")
        { return new Step(SK.Stir, t, h, rounds); }
        /// <summary>
        /// For Heat the duration rides in the hint after a '|', written in the invariant culture: 8
        /// seconds gives "...in the green.|8". StepsTick and DrawSteps read the number after the
        /// last '|', and DrawSteps cuts it from the shown hint.
        /// </summary>
        private static Step H(string t, float lo, float hi, float secs, string h = "Hold the mouse to turn the heat up, let go to let it cool. Keep it in the green.")
        { return new Step(SK.Heat, t, h + "|" + secs.ToString(System.Globalization.CultureInfo.InvariantCulture), lo, hi); }
        private static Step C(string t, int n, string h = "Click each spot as it shows up.")
        { return new Step(SK.Click, t, h, n); }
        private static Step T(string t, int n, string h = "Click when the marker is in the green.")
        { return new Step(SK.Time, t, h, n); }
        /// <summary>
        /// The shake goal is the fixed 5200 units of mouse travel in StepsTick; A is set to 1.
        /// </summary>
        private static Step K(string t, string h = "Move the mouse quickly left and right.")
        { return new Step(SK.Shake, t, h, 1f); }

        /// <summary>
        /// A station counts as a grow station only when its Verb is exactly "Growing". Grow
        /// stations need a watering can, get the flat bed pour and can be fed.
        /// </summary>
        private static bool IsGrow(StationSpec s) { return s != null && s.Verb == "Growing"; }

        // ---- The recipes, one by one. Each leans on its own station and names its
        //      actual ingredients. ----
        private static List<Step> StepsFor(StationSpec spec, RecipeSpec r)
        {
            // Station names are matched exactly and recipe names loosely: Has is a
            // case-insensitive substring test. A null spec or recipe becomes the empty string,
            // which falls to the default two steps. Where one station has several lists the first
            // match wins, so a Smoke Shop Bench recipe with both "Cigar" and "Pod" in its name
            // gets the cigar steps.
            string sn = spec == null ? "" : spec.Name;
            string rn = r == null ? "" : r.Name;
            bool Has(string w) { return rn.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0; }

            switch (sn)
            {
                case "Poppy Planter":
                    return new List<Step> {
                        P("Fill the planter with soil", 0.82f),
                        C("Press the seeds into the soil", 5, "Click each spot as it shows up."),
                        P("Water it up to the line", 0.68f),
                    };
                case "Tobacco Grow Bed":
                    return new List<Step> {
                        P("Fill the bed with soil", 0.82f),
                        C("Sow the seeds", 6, "Click each spot as it shows up."),
                        P("Water it up to the line", 0.66f),
                    };
                case "Resin Kettle":
                    return new List<Step> {
                        P("Scrape the pods into the kettle", 0.74f),
                        H("Simmer it down", 0.45f, 0.64f, 8, "Hold the mouse to turn the heat up, let go to let it cool. Keep it in the green."),
                        S("Stir until it thickens", 4),
                        P("Pour it into the tin to set", 0.60f),
                    };
                // One list, but a recipe with "Slow" in its name gets a different heat title and 9
                // seconds in place of 6.
                case "Curing Rack":
                    return new List<Step> {
                        C("Hang the leaves on the hooks", 8, "Click each spot as it shows up."),
                        H(Has("Slow") ? "Keep the barn warm and steady" : "Set the vents for a slow, even dry",
                            0.4f, 0.6f, Has("Slow") ? 9f : 6f, "Hold the mouse to turn the heat up, let go to let it cool. Keep it in the green."),
                    };
                // Checked in order: cigars, then pods, then the tubes list for anything else.
                case "Smoke Shop Bench":
                    if (Has("Cigar")) return new List<Step> {
                        S("Shred the binder leaf", 3),
                        C("Lay the filler leaves", 5, "Click each spot as it shows up."),
                        T("Roll it tight - click on the green", 3, "Click when the marker is in the green."),
                        C("Band the cigars", 4, "Click each spot as it shows up."),
                    };
                    if (Has("Pod")) return new List<Step> {
                        S("Shred the cured leaf fine", 3),
                        P("Fill the pods to the line", 0.70f),
                        C("Snap the caps on", 5, "Click each spot as it shows up."),
                    };
                    return new List<Step> {
                        S("Shred the cured leaf", 3),
                        P("Fill the tubes to the line", 0.70f),
                        T("Roll each one - click on the green", 4, "Click when the marker is in the green."),
                        C("Pack them", 5, "Click each spot as it shows up."),
                    };
                case "Dew Still":
                    return new List<Step> {
                        P("Pour the base into the flask", 0.70f),
                        H("Hold the still in the green", 0.5f, 0.68f, 10),
                        T("Stop the drip at the mark", 3, "Click when the marker is in the green."),
                    };
                case "Blotter Press":
                    if (Has("Sugar")) return new List<Step> {
                        C("Drop onto each sugar cube", 8, "Click each spot as it shows up."),
                        T("Let them set - click on the green", 2, "Click when the marker is in the green."),
                    };
                    return new List<Step> {
                        C("Drop onto each square of the sheet", 10, "Click each spot as it shows up."),
                        T("Press the lid down - click on the green", 2, "Click when the marker is in the green."),
                        C("Cut the sheet into tabs", 6, "Click each spot as it shows up."),
                    };
                case "Spirit Extractor":
                    return new List<Step> {
                        S("Grind the bark", 4),
                        P("Pour in the solvent", 0.70f),
                        K("Shake the jar"),
                        P("Draw off the top layer - stop at the line", 0.50f,
                            "Hold the mouse to draw it up, let go at the line. Go past it and you pull the bottom layer too."),
                        C("Scrape the crystals off the dish", 6, "Click each spot as it shows up."),
                    };
                // "Pen" is tested before "Gumm"; a recipe matching neither gets the plain blend.
                case "Blending Table":
                    if (Has("Pen")) return new List<Step> {
                        S("Mix it down", 3),
                        P("Fill each pen to the line", 0.65f),
                        C("Cap the pens", 5, "Click each spot as it shows up."),
                    };
                    if (Has("Gumm")) return new List<Step> {
                        H("Melt the gummy base", 0.45f, 0.6f, 6, "Hold the mouse to turn the heat up, let go to let it cool. Keep it in the green."),
                        S("Stir it in", 3),
                        P("Fill the molds", 0.7f),
                    };
                    return new List<Step> {
                        S("Mix the blend", 4),
                        P("Pack it to the line", 0.72f),
                    };
                case "Cloud Mill":
                    return new List<Step> { P("Load the hopper", 0.76f), S("Crank the mill", 5), K("Sift it fine") };
                case "Fine Mill":
                    return new List<Step> { P("Load the hopper", 0.76f), S("Crank the mill slow", 6), K("Sift it fine") };
                case "Halo Kiln":
                    // Either "Stick" or "Seraph" in the name picks the dipping steps; everything
                    // else is baked and broken.
                    if (Has("Stick") || Has("Seraph")) return new List<Step> {
                        T("Dip each stick - click on the green", 4, "Click when the marker is in the green."),
                        H("Dry them in the kiln", 0.4f, 0.6f, 6, "Hold the mouse to turn the heat up, let go to let it cool. Keep it in the green."),
                    };
                    return new List<Step> {
                        P("Spread it on the tray", 0.60f),
                        H("Bake it - hold the kiln in the green", 0.55f, 0.72f, 10, "Hold the mouse to turn the heat up, let go to let it cool. Keep it in the green."),
                        C("Break it into rocks", 7, "Click each spot as it shows up."),
                    };
                case "Pill Press":
                    return new List<Step> {
                        P("Fill the hopper", 0.75f),
                        S("Mix in the binder", 3),
                        T("Pull the lever on the green", 5, "Click when the marker is in the green."),
                        C("Pick out the good pills", 6, "Click each spot as it shows up."),
                    };
                // "Blunt" picks its own list. Otherwise the last step depends on "Gold": gold leaf
                // is a click step, anything else a timing step.
                case "Rolling Machine":
                    if (Has("Blunt")) return new List<Step> {
                        S("Grind the weed", 3),
                        C("Lay the wrap out flat", 3, "Click each spot as it shows up."),
                        P("Fill the wrap to the line", 0.7f),
                        T("Roll it up - click on the green", 3, "Click when the marker is in the green."),
                    };
                    return new List<Step> {
                        S("Grind the weed", 3),
                        P("Fill the cones to the line", 0.7f),
                        C("Tamp them down", 5, "Click each spot as it shows up."),
                        Has("Gold")
                            ? C("Brush on the gold leaf", 5, "Click each spot as it shows up.")
                            : T("Twist the tops - click on the green", 3, "Click when the marker is in the green."),
                    };
                case "Humidor":
                    return new List<Step> {
                        C("Shelve the cigars", 6, "Click each spot as it shows up."),
                        H("Keep the humidity in the green", 0.55f, 0.70f, 8, "Hold the mouse to add moisture, let go to let it dry. Keep it in the green."),
                    };
                case "Rosin Press":
                    return new List<Step> {
                        C("Bag the flower", 4, "Click each spot as it shows up."),
                        H("Bring the plates up to heat", 0.5f, 0.65f, 6, "Hold the mouse to turn the heat up, let go to let it cool. Keep it in the green."),
                        P("Pull the handle to the line", 0.72f, "Hold the mouse to press, let go at the line. Too much pressure scorches it."),
                        C("Scrape the rosin off the paper", 6, "Click each spot as it shows up."),
                    };
                case "Cart Filling Station":
                    return new List<Step> {
                        C("Line up the empty carts", 5, "Click each spot as it shows up."),
                        P("Fill the carts to the line", 0.66f),
                        C("Cap them", 5, "Click each spot as it shows up."),
                    };
                case "Butter Infuser":
                    return new List<Step> {
                        H("Melt the butter on low", 0.35f, 0.50f, 5, "Hold the mouse to turn the heat up, let go to let it cool. Keep it in the green."),
                        S("Stir in the weed", 4),
                        H("Keep it low and slow", 0.35f, 0.50f, 8, "Hold the mouse to turn the heat up, let go to let it cool. Keep it in the green."),
                        P("Strain it into the jar", 0.7f),
                    };
                case "Bakery Oven":
                    return new List<Step> {
                        S("Mix the batter", 4),
                        P("Pour it into the tray", 0.7f),
                        T("Take it out on time - click on the green", 1, "Click when the marker is in the green."),
                        C("Cut it up", 6, "Click each spot as it shows up."),
                    };
                case "Candy Kettle":
                    return new List<Step> {
                        H("Bring the sugar up to the green", 0.6f, 0.75f, 8, "Hold the mouse to turn the heat up, let go to let it cool. Keep it in the green."),
                        S("Stir in the butter", 3),
                        P("Fill the molds", 0.7f),
                    };
                // The three fermenters share one list, as do the two stills below.
                case "Jug Fermenter":
                case "Glass Carboy":
                case "Fermenting Bucket":
                    return new List<Step> {
                        P("Pour in the juice", 0.76f),
                        P("Add sugar up to the line", 0.50f),
                        C("Pitch the yeast", 3, "Click each spot as it shows up."),
                        C("Fit the airlock", 1, "Click each spot as it shows up."),
                    };
                case "Copper Pot Still":
                case "Reflux Column Still":
                    return new List<Step> {
                        P("Fill the still", 0.7f),
                        H("Bring it up slow", 0.5f, 0.65f, 10, "Hold the mouse to turn the heat up, let go to let it cool. Keep it in the green."),
                        T("Throw out the first run - click on the green", 1, "Click when the marker is in the green."),
                        T("Stop before the tails - click on the green", 1, "Click when the marker is in the green."),
                    };
                case "Oak Barrel":
                    return new List<Step> {
                        P("Fill the barrel", 0.8f),
                        C("Hammer the bung in", 4, "Click each spot as it shows up."),
                    };
                case "Chest Freezer":
                    return new List<Step> {
                        P("Fill the tub", 0.7f),
                        C("Skim off the ice", 6, "Click each spot as it shows up."),
                    };
                // Any station not named above gets a fill to 0.72 and three rounds of stirring.
                default:
                    return new List<Step> { P("Load it up to the line", 0.72f), S("Mix it", 3) };
            }
        }

        // How much of an item the player has in their pockets.
        private static int HaveItem(string id)
        {
            // Any failure reading the inventory counts as 0, so a missing inventory makes every
            // check read as empty.
            try
            {
                PlayerInventory inv = LabInv.Inv;
                return inv == null ? 0 : (int)inv.GetAmountOfItem(id);
            }
            catch { return 0; }
        }

        /// <summary>
        /// Returns the first id, in the order given, of which the pockets hold at least one, or
        /// null if none; FinishSteps uses it to prefer "pgr" over "fertilizer".
        /// </summary>
        private static string FirstHave(params string[] ids)
        {
            foreach (string id in ids) if (HaveItem(id) > 0) return id;
            return null;
        }

        // Hands-on when it is switched on, the player is not a guest, and the recipe has
        // steps; otherwise the batches load straight away.
        private static void LoadByHand(LabStations.Station st, int recipe, int n, RecipeSpec r)
        {
            // A count of 0 or less goes straight to Loaded, which reports it as not enough in the
            // pockets.
            if (n <= 0) { Loaded(0, r); return; }
            List<Step> steps = null;
            // If the guest check or StepsFor throws, steps stays null and the batch loads straight
            // away.
            try { if (HandsOn && !FortifyApi.IsGuest) steps = StepsFor(st.Spec, r); } catch { }
            if (steps == null || steps.Count == 0)
            {
                Loaded(LabStations.Load(st, recipe, n), r);
                return;
            }
            // Cleared here; only DevDemo sets it.
            _soil = null;
            // A grow station with steps needs at least one watering can in the pockets; without
            // one nothing loads and the player is told why.
            if (IsGrow(st.Spec) && HaveItem("wateringcan") < 1)
            {
                Toast("You need a watering can to water it (Dan's Hardware sells them).");
                return;
            }
            // Setting _steps makes StepsActive true. From the next Update or Draw the screen runs
            // the first step, and UpdateRig builds its rig and lowers the camera.
            _steps = steps; _si = 0; _score = new float[steps.Count];
            _gSt = st; _gRecipe = recipe; _gN = n; _gR = r; _burnt = false; _stepMsg = null;
            ResetStep();
        }

        private static void ResetStep()
        {
            // Each step starts from zero, so the pour or heat level _v, for example, does not
            // carry over from the step before.
            _v = 0; _t = 0; _ang = 0; _inBand = 0; _hot = 0; _marker = 0; _dir = 1;
            _pressSum = 0; _shake = 0; _doneAt = -1; _released = -1; _lastAng = float.NaN; _lastX = float.NaN;
            _stirIn = 0; _stirAll = 0; _hits = 0; _misses = 0; _presses = 0; _poured = false;
            // The first timing zone lands anywhere in 0.2..0.8 of the track; zones after each
            // press use 0.15..0.85.
            _zone = 0.2f + (float)_rng.NextDouble() * 0.6f;
            NewTarget();
        }

        private static void NewTarget()
        {
            // A random point in panel units, x 470..1150 and y 250..680.
            _target2 = new Vector2(470 + (float)_rng.NextDouble() * 680f, 250 + (float)_rng.NextDouble() * 430f);
        }

        private static void StepDone(float score, string msg = null)
        {
            // A step is graded once. Later calls in the same step, such as a brim-overflow after a
            // grade, are ignored until ResetStep clears _doneAt.
            if (_doneAt >= 0) return;
            _score[_si] = Mathf.Clamp01(score); _doneAt = Time.unscaledTime;
            // The message follows the raw score: 0.85 and up is Perfect, 0.60 Good, 0.40 Okay, and
            // anything below is Sloppy. A given message such as "It overflowed." takes its place.
            _stepMsg = msg ?? (score >= 0.85f ? "Perfect." : score >= 0.60f ? "Good." : score >= 0.40f ? "Okay." : "Sloppy.");
        }

        private static void CancelSteps()
        {
            // Cancelling only tears down; no LabStations.Load runs, so nothing is taken from the
            // pockets.
            StepsCleanup(); Toast("Stopped. Nothing was used.");
        }

        // The steps' average grade shifts the batch: a good average up a step, a poor one
        // down a step, a burnt step down two. The grow recipes take their feed here too, one
        // unit, for one more step up. "Loaded" still comes last in the toast.
        private static void FinishSteps()
        {
            // The state is copied out first because StepsCleanup clears the step list and the
            // captured station.
            LabStations.Station st = _gSt; RecipeSpec r = _gR; int recipe = _gRecipe, n = _gN;
            float[] score = _score; bool burnt = _burnt;
            StepsCleanup();
            // If the station was cleared before this point, nothing loads.
            if (st == null) return;
            float avg = 0f;
            foreach (float f in score) avg += f;
            // Max(1, ...) keeps an empty score list from dividing by zero. Example: grades 0.9,
            // 0.8 and 0.7 average 0.8, which is between 0.45 and 0.85, so shift is 0.
            avg /= Mathf.Max(1, score.Length);
            int shift = burnt ? -2 : avg >= 0.85f ? 1 : avg < 0.45f ? -1 : 0;
            string fed = "";
            // A bag of plant growth regulator or fertiliser in the pockets lifts a grow batch.
            string feed = IsGrow(st.Spec) ? FirstHave("pgr", "fertilizer") : null;
            // Feed adds one step on top. A burnt grow batch ends at -1 and a clean fed one at +2,
            // the only way to reach the "up two" message.
            if (feed != null) shift++;
            StepShift = shift;
            int made;
            // The finally puts StepShift back to 0 even if Load throws.
            try { made = LabStations.Load(st, recipe, n); } finally { StepShift = 0; }
            // When nothing loads the feed is kept, since it is removed only after a batch was
            // made.
            if (made <= 0) { Toast("Not enough in your pockets for a batch."); return; }
            if (feed != null)
            {
                // A failure removing the feed is ignored, and the fed note is left off.
                try { LabInv.Inv.RemoveAmountOfItem(feed, 1u); fed = ", fed with " + LabInv.ItemName(feed); } catch { }
            }
            // Burnt wins the message even when feed raised the shift.
            string how = burnt ? "Burnt it: quality down two steps." : shift >= 2 ? "Great work: quality up two steps." :
                         shift == 1 ? "Clean work: quality up a step." : shift < 0 ? "Sloppy: quality down a step." : "Decent work: normal quality.";
            Toast(how + " Loaded " + made + " batch" + (made == 1 ? "" : "es") + " of " + r.Name + fed + ".");
        }

        // The mouse in the panel's own coordinates.
        private static Vector2 MouseV()
        {
            Vector2 m = Ui.MousePos;
            // Undoes Draw's offset and scale to give design units, with the 0.01 floor keeping a
            // zero scale from dividing by zero. Example at scale 1.1 with _ox 278: a mouse x of
            // 828 becomes (828 - 278) / 1.1 = 500.
            return new Vector2((m.x - _ox) / Mathf.Max(0.01f, _s), (m.y - _oy) / Mathf.Max(0.01f, _s));
        }

        private static readonly Rect Area = new Rect(404, 150, 808, 600);
        private static readonly Color Glass = new Color(0.78f, 0.84f, 0.90f, 0.55f);
        private static readonly Color Well = new Color(0.17f, 0.18f, 0.20f);

        // What goes into the bowl as it is filled, from what it is made of.
        private static Color Liquid(Step st)
        {
            // The step's own title decides first (soil, then water, then sugar). Otherwise the
            // lab's title picks the colour, with plain blue when nothing matches; a null lab
            // definition reads as an empty title.
            string l = st.T.ToLowerInvariant();
            if (l.Contains("soil")) return new Color(0.33f, 0.22f, 0.14f);
            if (l.Contains("water")) return new Color(0.30f, 0.55f, 0.90f);
            if (l.Contains("sugar")) return new Color(0.93f, 0.92f, 0.88f);
            string lab = (LabHost.Def?.Title ?? "").ToLowerInvariant();
            if (lab.Contains("lsd")) return new Color(0.62f, 0.45f, 0.92f);
            if (lab.Contains("dmt")) return new Color(0.95f, 0.76f, 0.36f);
            if (lab.Contains("angel")) return new Color(0.86f, 0.87f, 0.95f);
            if (lab.Contains("poppy")) return new Color(0.36f, 0.20f, 0.10f);
            if (lab.Contains("tobacco")) return new Color(0.58f, 0.40f, 0.20f);
            if (lab.Contains("pill")) return new Color(0.55f, 0.75f, 0.95f);
            if (lab.Contains("roll")) return new Color(0.42f, 0.6f, 0.26f);
            if (lab.Contains("vape")) return new Color(0.95f, 0.70f, 0.22f);
            if (lab.Contains("edible")) return new Color(0.48f, 0.30f, 0.16f);
            if (lab.Contains("brew")) return new Color(0.86f, 0.56f, 0.16f);
            return new Color(0.40f, 0.60f, 0.90f);
        }

        // Runs once a frame, whether it is reached from Update or from Draw.
        internal static void StepsTick()
        {
            // Both Update and DrawSteps call this; the frame check keeps a frame that reaches it
            // from both from advancing the mini-game twice.
            if (_tickFrame == Time.frameCount) return;
            _tickFrame = Time.frameCount;
            // The rig is updated before the freeze check, so a frozen demo still shows its
            // equipment.
            UpdateRig();
            if (_devFreeze) return;
            // Escape cancels the steps rather than closing the screen; Update does not look at
            // Escape while steps run.
            if (InputUtil.RawDown(KeyCode.Escape)) { CancelSteps(); return; }
            // If the station's placed object is gone, the steps end silently, without loading.
            if (_gSt?.P?.Go == null) { StepsCleanup(); return; }
            // The frame time is capped at 0.1 s, so a hitch cannot, for example, pour a large part
            // of a bowl in one frame.
            float dt = Mathf.Min(0.1f, Time.unscaledDeltaTime);
            // After a grade the step waits 0.9 s so its message can be read. Then the next step
            // resets, or the last one finishes the batch.
            if (_doneAt >= 0)
            {
                if (Time.unscaledTime - _doneAt > 0.9f)
                {
                    _si++;
                    if (_si >= _steps.Count) { FinishSteps(); return; }
                    ResetStep(); _stepMsg = null;
                }
                return;
            }
            Step st = _steps[_si];
            bool held = InputUtil.MouseHeld(0), down = InputUtil.MouseDown(0);
            Vector2 mv = MouseV();
            _t += dt;
            switch (st.K)
            {
                case SK.Pour:
                    // The pour speeds up as it fills: 0.22 a second at empty, and 0.22 + 0.12 x
                    // 0.7 = 0.304 a second at 0.7. Holding again clears the release time, so the
                    // 0.6 s wait restarts.
                    if (held) { _v += dt * (0.22f + _v * 0.12f); _poured = true; _released = -1; }
                    else if (_poured)
                    {
                        if (_released < 0) _released = Time.unscaledTime;
                        // A moment to watch it settle on the line before the score is locked.
                        else if (Time.unscaledTime - _released > 0.6f) Grade(st);
                    }
                    // Reaching the brim ends the step at once with 0.1, wherever the line is.
                    if (_v >= 1f) { _v = 1f; StepDone(0.1f, "It overflowed."); }
                    break;
                // A stir ends after A full turns (A x 2π radians) and is graded 0.35 + 0.65 x the
                // share of stirring time at a good pace, or 1 with no timed stirring. Example: 4
                // rounds over 6 s, 4.5 s of it at a good pace, gives 0.35 + 0.65 x 0.75 = 0.84,
                // "Good."
                case SK.Stir:
                    // Stirring counts only while the pot exists; UpdateRig builds it at the top of
                    // StepsTick.
                    if (_pot != null)
                    {
                        // The spoon follows the cursor round the bowl. Direction does not
                        // matter, so only the size of each turn is added up.
                        Ray ray = MouseRay();
                        // The cursor ray is cut with a flat plane at the bowl's surface height,
                        // 0.16 above the work spot.
                        Plane pl = new Plane(Vector3.up, _work + Vector3.up * 0.16f);
                        if (pl.Raycast(ray, out float d))
                        {
                            Vector3 hit = ray.GetPoint(d);
                            Vector3 c = _work + Vector3.up * 0.16f;
                            Vector3 to = hit - c; to.y = 0;
                            // The spoon is kept within 0.09 of the centre, so it stays in the pot
                            // however far off the cursor is.
                            if (to.magnitude > 0.09f) to = to.normalized * 0.09f;
                            _spoonAt = c + to;
                            // Near the centre the angle jumps about, so within 0.025 nothing is
                            // counted and the last angle is forgotten.
                            if (to.magnitude > 0.025f)
                            {
                                float a = Mathf.Atan2(to.z, to.x);
                                if (!float.IsNaN(_lastAng))
                                {
                                    // DeltaAngle gives the shortest signed turn, so crossing from
                                    // +180 to -180 degrees is a small step, not a full circle.
                                    float d2 = Mathf.DeltaAngle(_lastAng * Mathf.Rad2Deg, a * Mathf.Rad2Deg) * Mathf.Deg2Rad;
                                    float spd = Mathf.Abs(d2) / Mathf.Max(0.001f, dt);
                                    // A jump of 1.5 radians (about 86 degrees) or more in one
                                    // frame is ignored, along with its speed.
                                    if (Mathf.Abs(d2) < 1.5f)
                                    {
                                        _ang += Mathf.Abs(d2);
                                        // Time moving faster than 0.5 rad/s counts as stirring at
                                        // all; 2..11 rad/s counts as a good pace.
                                        if (spd > 0.5f) _stirAll += dt;
                                        if (spd >= 2f && spd <= 11f) _stirIn += dt;
                                    }
                                }
                                _lastAng = a;
                            }
                            else _lastAng = float.NaN;
                        }
                    }
                    // judged on: went round at a steady pace
                    if (_ang >= (st.A * 2f * Mathf.PI)) StepDone(_stirAll > 0 ? 0.35f + 0.65f * (_stirIn / _stirAll) : 1f);
                    break;
                case SK.Heat:
                    float secs = 8f;
                    // The duration comes back out of the hint; if parsing fails it stays at 8 s.
                    try { secs = float.Parse(st.H.Substring(st.H.LastIndexOf('|') + 1), System.Globalization.CultureInfo.InvariantCulture); } catch { }
                    // PerlinNoise gives 0..1, so drift is -0.5..0.5 and moves the level by at most
                    // 0.09 a second either way, enough that a still mouse does not hold it steady.
                    float drift = Mathf.PerlinNoise(Time.unscaledTime * 0.7f, 3.3f) - 0.5f;
                    // Held, the level climbs 0.38 a second; released, it falls 0.26 a second.
                    _v += dt * (held ? 0.38f : -0.26f) + drift * dt * 0.18f;
                    _v = Mathf.Clamp01(_v);
                    // The first 1.5 s are not counted, leaving time to bring the level up.
                    if (_t > 1.5f && _v >= st.A && _v <= st.B) _inBand += dt;
                    // Above 0.94, heat builds up in _hot, and 1.2 s of it burns the step to 0.
                    // Below that, _hot drains one second per second, so brief touches do not add
                    // up.
                    if (_v > 0.94f) { _hot += dt; if (_hot > 1.2f) { _burnt = true; StepDone(0f, "Burnt it!"); } }
                    else _hot = Mathf.Max(0f, _hot - dt);
                    // The step runs secs + 1.5 s and grades the in-band share of secs: 6 s out of
                    // 8 in the green gives 0.75, "Good."
                    if (_t >= secs + 1.5f) StepDone(_inBand / secs);
                    break;
                case SK.Click:
                    if (down)
                    {
                        bool direct = false;
                        // What the cursor points at in the world, not where it sits on the
                        // screen: only a direct hit on the spot counts.
                        try
                        {
                            Ray ray = MouseRay();
                            // The ray reaches 4 units over every layer and includes triggers. Only
                            // the current target's own transform counts, which is why the target
                            // keeps its collider.
                            foreach (RaycastHit h in Physics.RaycastAll(ray, 4f, ~0, QueryTriggerInteraction.Collide))
                                if (_target != null && h.transform == _target) { direct = true; break; }
                        }
                        catch { }
                        // Every hit but the last makes a fresh target, and the last one removes
                        // it; a click off the target is a miss.
                        if (direct) { _hits++; if (_hits < st.A) NewTarget3D(st); else if (_target != null) { UnityEngine.Object.Destroy(_target.gameObject); _target = null; } }
                        else _misses++;
                    }
                    // Accuracy hits / (hits + 0.6 x misses) times a speed factor 1.25 - t / (1.6A
                    // + 2), each clamped to 0..1, plus 0.15. Example: 5 spots, 1 miss, 6 s: 5 /
                    // 5.6 = 0.89 and 1.25 - 6 / 10 = 0.65, so 0.89 x 0.65 + 0.15 = 0.73, "Good."
                    if (_hits >= st.A) StepDone(Mathf.Clamp01(_hits / (_hits + _misses * 0.6f)) * Mathf.Clamp01(1.25f - _t / (st.A * 1.6f + 2)) + 0.15f);
                    break;
                case SK.Time:
                    // The marker sweeps the track at 0.95 a second and bounces at both ends.
                    _marker += _dir * dt * 0.95f;
                    if (_marker > 1f) { _marker = 1f; _dir = -1; }
                    else if (_marker < 0f) { _marker = 0f; _dir = 1; }
                    if (down)
                    {
                        float err = Mathf.Abs(_marker - _zone);
                        // A press within 0.06 of the zone scores 1, and the score falls to 0 at
                        // 0.36 away. Example: 0.12 off gives 1 - 0.06 / 0.30 = 0.8.
                        _pressSum += Mathf.Clamp01(1f - Mathf.Max(0f, err - 0.06f) / 0.30f);
                        // Each press counts, hit or not, and moves the zone; the step's grade is
                        // the average over A presses.
                        _presses++; _zone = 0.15f + (float)_rng.NextDouble() * 0.7f;
                        if (_presses >= st.A) StepDone(_pressSum / _presses);
                    }
                    break;
                case SK.Shake:
                    // Horizontal travel in panel units adds up; _shakeRecent is a smoothed speed
                    // used only to animate the jar.
                    if (!float.IsNaN(_lastX)) { float dx = Mathf.Abs(mv.x - _lastX); _shake += dx; _shakeRecent = Mathf.Lerp(_shakeRecent, dx / Mathf.Max(0.001f, dt) * 0.02f, 0.3f); }
                    _lastX = mv.x;
                    // At 5200 units the step is graded on time: 1.3 - t / 9 clamped, plus 0.2, so
                    // 4.5 s gives 1.0 and 9 s gives 0.5.
                    if (_shake >= 5200f) StepDone(Mathf.Clamp01(1.3f - _t / 9f) + 0.2f);
                    break;
            }
        }

        /// <summary>
        /// Grades a pour by its distance from the line: full marks within 0.025, none from 0.245
        /// on. Example: a 0.70 line stopped at 0.78 is 0.08 off, and 1 - 0.055 / 0.22 = 0.75,
        /// "Good."
        /// </summary>
        private static void Grade(Step step)
        {
            float d = Mathf.Abs(_v - step.A);
            StepDone(Mathf.Clamp01(1f - Mathf.Max(0f, d - 0.025f) / 0.22f));
        }

        // ------------------------------------ the bench -----------------------------------
        // Each step is worked on 3D equipment built from Fortify's cached materials on the
        // station, and the camera comes down into the work: a fixed view over the station,
        // mouse still free.

        private static readonly List<Transform> _flames = new List<Transform>();
        /// <summary>
        /// The heat step's animated parts, kept here so UpdateRig can move them; KillRig empties
        /// both lists.
        /// </summary>
        private static readonly List<Transform> _bubbles = new List<Transform>();
        /// <summary>
        /// The step index the rig was built for; -1 means none, which makes UpdateRig build one.
        /// </summary>
        private static int _rigFor = -1;

        /// <summary>
        /// The cache key carries the colour as hex, so each colour gets its own material from
        /// FortifyApi.Mat. A failure gives null, and Prim then keeps the primitive's default
        /// material.
        /// </summary>
        private static Material Mt(string k, Color c, float met = 0.1f, float sm = 0.5f)
        {
            string key = "ws_steps_" + k + "_" + ColorUtility.ToHtmlStringRGBA(c);
            try { return FortifyApi.Mat(key, c, met, sm); } catch { return null; }
        }

        /// <summary>
        /// Builds the see-through glass once and keeps it in _glassM; KillRig does not clear it, so
        /// later rigs reuse it.
        /// </summary>
        private static Material GlassM()
        {
            if (_glassM != null) return _glassM;
            Material src = Mt("glass_t", new Color(0.80f, 0.88f, 0.95f), 0.1f, 0.95f);
            // With no base material, null goes back and BuildRig falls back to an opaque glass
            // colour.
            if (src == null) return null;
            // The copy keeps the transparency changes below off the shared cached material.
            Material m = new Material(src);
            try
            {
                // The usual switches for a transparent surface: alpha blending, no depth writes
                // and the transparent render queue (3000). Properties the shader lacks are
                // skipped.
                if (m.HasProperty("_Surface")) m.SetFloat("_Surface", 1f);
                m.SetOverrideTag("RenderType", "Transparent");
                m.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
                m.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                m.SetInt("_ZWrite", 0);
                m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
                m.renderQueue = 3000;
                Color c = new Color(0.80f, 0.88f, 0.95f, 0.22f);
                if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", c);
                if (m.HasProperty("_Color")) m.SetColor("_Color", c);
            }
            catch { }
            _glassM = m;
            return m;
        }

        private static Material Gl(string k, Color c)
        {
            // A glowing material keyed by name and colour; if the glow call throws, a plain
            // material of the same colour is used.
            try { return FortifyApi.Glow("ws_steps_glow_" + k + "_" + ColorUtility.ToHtmlStringRGBA(c), c); }
            catch { return Mt(k, c, 0.1f, 0.5f); }
        }

        private static Transform Prim(PrimitiveType t, Vector3 pos, Vector3 scale, Material m, bool keepCol = false,
            Quaternion? rot = null)
        {
            // Every part is named "WS_Step" so Place can leave it out when measuring the station.
            GameObject g = GameObject.CreatePrimitive(t);
            g.name = "WS_Step";
            // Colliders are removed unless asked for, so parts do not block the camera check or
            // the click raycast; the click target is the part that keeps one.
            if (!keepCol) { Collider c = g.GetComponent<Collider>(); if (c != null) UnityEngine.Object.Destroy(c); }
            // Parenting to _rig means destroying _rig removes every part, and _rig must exist
            // before any call.
            g.transform.SetParent(_rig.transform, true);
            g.transform.position = pos;
            // Without a given rotation a part faces _fwd, the direction toward the viewer.
            g.transform.rotation = rot.HasValue ? rot.Value : Quaternion.LookRotation(_fwd, Vector3.up);
            g.transform.localScale = scale;
            Renderer r = g.GetComponent<Renderer>();
            if (r != null)
            {
                if (m != null) r.sharedMaterial = m;
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
            return g.transform;
        }

        /// <summary>
        /// _work is the spot on the station's top where the rig stands, _fwd the flat direction
        /// toward the viewer and _right horizontal and square to it; Place sets all three.
        /// </summary>
        private static Vector3 _work, _fwd, _right;
        /// <summary>
        /// Height of the surface Place found; NaN while none is found.
        /// </summary>
        private static float _top;
        /// <summary>
        /// True only after the camera override succeeded, so CamOff gives back only what was taken.
        /// </summary>
        private static bool _camOn;

        // Where to set the work down and which way faces the player: the model's bounds, and
        // where the camera (or the player) really is.
        // The top is read from the model itself: straight down to the highest flat surface of
        // the station below its roof. Failing that, a spot just in front of the model.
        private static void Place(LabStations.Station st)
        {
            GameObject go = st.P.Go;
            // The bounds start as a point at the station and grow over its enabled renderers; with
            // none, they stay that point.
            Bounds b = new Bounds(go.transform.position, Vector3.zero);
            bool any = false;
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>())
            {
                if (r == null || !r.enabled) continue;
                if (r.name == "WS_Step") continue; // the bench is part of this
                if (!any) { b = r.bounds; any = true; } else b.Encapsulate(r.bounds);
            }
            // The viewer is the main camera, else the local player, else a point 2 units in front
            // of the station.
            Vector3 toP = go.transform.position + go.transform.forward * 2f;
            try
            {
                if (Camera.main != null) toP = Camera.main.transform.position;
                else if (Player.Local != null) toP = Player.Local.transform.position;
            }
            catch { }
            _fwd = toP - b.center; _fwd.y = 0;
            // If the viewer is right over the centre, the direction means nothing, so the
            // station's own forward is used.
            if (_fwd.sqrMagnitude < 0.01f) _fwd = go.transform.forward;
            _fwd.Normalize();
            _right = Vector3.Cross(Vector3.up, _fwd);

            // stand it against the model, not inside it, and look at the work: straight down
            float hx = Mathf.Abs(Vector3.Dot(b.extents, new Vector3(Mathf.Abs(_fwd.x), 0, Mathf.Abs(_fwd.z))));
            // hx is how far the bounds reach along _fwd; the spot is 0.2 inside that front edge,
            // but at least 0.05 from the centre.
            Vector3 spot = new Vector3(b.center.x, 0, b.center.z) + _fwd * Mathf.Max(0.05f, hx - 0.2f);
            _top = float.NaN;
            try
            {
                Vector3 from = new Vector3(spot.x, b.max.y + 0.5f, spot.z);
                // The ray starts 0.5 above the bounds and runs their full height plus 1, so it
                // reaches the bottom of the model.
                var hits = Physics.RaycastAll(from, Vector3.down, b.size.y + 1f, ~0, QueryTriggerInteraction.Ignore);
                foreach (RaycastHit h in hits)
                {
                    if (h.collider == null) continue;
                    // Only the station's own colliders count.
                    if (!h.collider.transform.IsChildOf(go.transform)) continue;
                    if (h.point.y > b.min.y + 1.3f) continue;        // the roof, not the bench
                    if (h.normal.y < 0.7f) continue;                 // a front or a wall, not a surface
                    // The highest surface that passes every test is kept.
                    if (float.IsNaN(_top) || h.point.y > _top) _top = h.point.y;
                }
            }
            catch { }
            // With no surface found, or one within 0.25 of the bottom, the work is set 0.9 above
            // the bottom and 0.25 out beyond the front face.
            if (float.IsNaN(_top) || _top < b.min.y + 0.25f)
            {
                _top = b.min.y + 0.9f;
                spot = new Vector3(b.center.x, 0, b.center.z) + _fwd * (hx + 0.25f);
            }
            _work = new Vector3(spot.x, _top, spot.z);
        }

        private static void CamOn()
        {
            // The camera sits 0.8 toward the viewer and 0.55 up from the work, and looks at a
            // point 0.1 above it.
            Vector3 look = _work + Vector3.up * 0.10f;
            Vector3 eye = _work + _fwd * 0.8f + Vector3.up * 0.55f;
            // A tall or wide bench sits where the wall is: pull the camera in until nothing
            // stands between it and the work. Anything that is not this station blocks the
            // camera, except the player.
            try
            {
                Vector3 dir = eye - look;
                float len = dir.magnitude;
                // The ray runs from the look point out toward the eye, starting 0.25 out so the
                // work itself does not stop it.
                var hits = Physics.RaycastAll(look + dir / len * 0.25f, dir / len, len - 0.25f,
                    ~0, QueryTriggerInteraction.Ignore);
                foreach (RaycastHit h in hits)
                {
                    if (h.collider == null) continue;
                    if (_gSt?.P?.Go != null && h.collider.transform.IsChildOf(_gSt.P.Go.transform)) continue;
                    string owner = h.collider.transform.root?.name ?? "";
                    if (owner.StartsWith("Player")) continue;
                    // The nearest blocker sets the distance, 0.08 short of it, but no closer than
                    // 0.45.
                    float d = Vector3.Distance(look, h.point) - 0.08f;
                    if (d < len) len = Mathf.Max(0.45f, d);
                }
                eye = look + dir / dir.magnitude * len;
            }
            catch { }
            Quaternion rot = Quaternion.LookRotation(look - eye, Vector3.up);
            try
            {
                PlayerCamera pc = PlayerSingleton<PlayerCamera>.Instance;
                // The view glides in over 0.4 s to a 58 degree field of view, and looking around
                // is turned off so the mouse is free for the steps.
                if (pc != null) { pc.OverrideTransform(eye, rot, 0.4f, false); pc.OverrideFOV(58f, 0.4f); pc.SetCanLook(false); _camOn = true; }
            }
            catch { }
        }

        private static void CamOff()
        {
            if (!_camOn) return;
            _camOn = false;
            try
            {
                PlayerCamera pc = PlayerSingleton<PlayerCamera>.Instance;
                // Both overrides are stopped with the same 0.4 s glide.
                if (pc != null) { pc.StopTransformOverride(0.4f, true, true); pc.StopFOVOverride(0.4f); }
            }
            catch { }
        }

        private static void KillRig()
        {
            // Destroying the rig removes all its parts; the fields are nulled so nothing points at
            // destroyed objects.
            if (_rig != null) { try { UnityEngine.Object.Destroy(_rig); } catch { } }
            _rig = null; _rigFor = -1; _flames.Clear(); _bubbles.Clear();
            _surface = _pot = _target = _jar = _zoneT = _slider = null;
            _bandT = _merc = _tube = _flame = _spoon = null; _line = _stream = _src = _fill = _vessel = null;
        }

        /// <summary>
        /// The one teardown for the steps: rig, camera, step list and freeze. Close, CancelSteps,
        /// FinishSteps, DevUnfreeze and StepsTick all go through it.
        /// </summary>
        internal static void StepsCleanup()
        {
            KillRig(); CamOff();
            _steps = null; _gSt = null; _devFreeze = false;
        }

        /// <summary>
        /// _rig is the parent of every built part; the transforms below are the parts UpdateRig
        /// moves.
        /// </summary>
        private static GameObject _rig;
        private static Transform _vessel, _fill, _src, _stream, _line, _spoon, _flame, _tube, _merc;
        private static Transform _bandT, _slider, _zoneT, _jar, _target, _pot, _surface;
        /// <summary>
        /// Where the spoon touches the surface; the stir input sets it and UpdateRig reads it.
        /// </summary>
        private static Vector3 _spoonAt;
        private static Material _glassM;

        // recent mouse speed over the jar, for the shake to look busy
        private static float _shakeRecent;

        /// <summary>
        /// Set by BuildRig for each pour; it tells UpdateRig which fill shape and height to use.
        /// </summary>
        private static bool _bedPour; // the two beds on a long trough: flat water

        private static void BuildRig(Step step)
        {
            // Each step gets a new rig, and the old one goes first.
            KillRig();
            if (_gSt?.P?.Go == null) return;
            // Place runs again for each step, so the work spot follows where the viewer is now.
            Place(_gSt);
            _rig = new GameObject("WS_LabStepsRig");
            Color liq = Liquid(step);
            // Glass falls back to an opaque material when the transparent one cannot be made.
            Material glass = GlassM() ?? Mt("glass", new Color(0.82f, 0.88f, 0.92f), 0.2f, 0.95f);
            Material steel = Mt("steel", new Color(0.55f, 0.57f, 0.60f), 0.85f, 0.6f);
            Material dark = Mt("dark", new Color(0.12f, 0.12f, 0.13f), 0.4f, 0.4f);
            Material liqM = Mt("liq", liq, 0.05f, 0.85f);
            Vector3 w = _work;
            switch (step.K)
            {
                case SK.Pour:
                case SK.Shake:
                    // A grow bed is a long trough: it fills flat, with a line all round it.
                    if (step.K == SK.Pour && IsGrow(_gSt.Spec))
                    {
                        _bedPour = true;
                        _fill = Prim(PrimitiveType.Cube, w + Vector3.up * 0.010f, new Vector3(0.50f, 0.002f, 0.30f), liqM);
                        // The bed fills to 0.12 at full. The line sits at 0.010 + 0.12 x A, the
                        // same height UpdateRig puts the fill's top at when _v equals A.
                        float line = 0.010f + 0.12f * step.A;
                        Material gm = Gl("line", new Color(0.3f, 1f, 0.45f));
                        // Four thin glowing bars (front, back and both ends) draw the line round
                        // the slab.
                        Prim(PrimitiveType.Cube, w + Vector3.up * line + _fwd * 0.15f, new Vector3(0.52f, 0.006f, 0.006f), gm);
                        Prim(PrimitiveType.Cube, w + Vector3.up * line - _fwd * 0.15f, new Vector3(0.52f, 0.006f, 0.006f), gm);
                        Prim(PrimitiveType.Cube, w + Vector3.up * line + _right * 0.26f, new Vector3(0.006f, 0.006f, 0.30f), gm);
                        Prim(PrimitiveType.Cube, w + Vector3.up * line - _right * 0.26f, new Vector3(0.006f, 0.006f, 0.30f), gm);
                        // A title with "water" shows a watering can; anything else shows a bag.
                        bool clear = step.T.ToLowerInvariant().Contains("water");
                        _src = Prim(clear ? PrimitiveType.Cylinder : PrimitiveType.Cube,
                            w + Vector3.up * 0.42f + _right * 0.13f,
                            clear ? new Vector3(0.1f, 0.08f, 0.1f) : new Vector3(0.14f, 0.20f, 0.07f),
                            clear ? Mt("can", new Color(0.25f, 0.55f, 0.3f), 0.4f, 0.6f) : Mt("bag", new Color(0.45f, 0.33f, 0.20f), 0.1f, 0.5f));
                        _stream = Prim(PrimitiveType.Cylinder, w + Vector3.up * 0.30f, new Vector3(0.018f, 0.1f, 0.018f), liqM);
                        // The stream shows only while pouring.
                        _stream.gameObject.SetActive(false);
                        break;
                    }
                    _bedPour = false;
                    // A works bench pours into a bowl: the source over it, the bowl filling,
                    // a line it stops at.
                    _vessel = Prim(PrimitiveType.Cylinder, w + Vector3.up * 0.140f, new Vector3(0.17f, 0.14f, 0.17f), glass);
                    Prim(PrimitiveType.Cylinder, w + Vector3.up * 0.004f, new Vector3(0.18f, 0.004f, 0.18f), steel);
                    _fill = Prim(PrimitiveType.Cylinder, w + Vector3.up * 0.010f, new Vector3(0.155f, 0.001f, 0.155f), liqM);
                    if (step.K == SK.Pour)
                    {
                        // The bowl fills to 0.27 at full, so a line at 0.010 + 0.27 x A meets the
                        // fill's top when _v equals A; a 0.68 line sits 0.19 up.
                        _line = Prim(PrimitiveType.Cylinder, w + Vector3.up * (0.010f + 0.27f * step.A), new Vector3(0.20f, 0.003f, 0.20f), Gl("line", new Color(0.3f, 1f, 0.45f)));
                        bool soil = step.T.ToLowerInvariant().Contains("soil");
                        // A soil title pours from a bag; anything else pours from a bottle tinted
                        // from the liquid toward white.
                        _src = Prim(soil ? PrimitiveType.Cube : PrimitiveType.Cylinder, w + Vector3.up * 0.42f + _right * 0.13f,
                            soil ? new Vector3(0.14f, 0.20f, 0.07f) : new Vector3(0.07f, 0.10f, 0.07f),
                            soil ? Mt("bag", new Color(0.45f, 0.33f, 0.20f), 0.1f, 0.5f)
                                 : Mt("bottle", Color.Lerp(liq, Color.white, 0.3f), 0.1f, 0.9f));
                        _stream = Prim(PrimitiveType.Cylinder, w + Vector3.up * 0.30f, new Vector3(0.018f, 0.1f, 0.018f), liqM);
                        _stream.gameObject.SetActive(false);
                    }
                    else
                    {
                        // a jar with a lid to clamp and then shake hard
                        _jar = _vessel;
                        // The lid and the fill are parented to the jar so they move with it as it
                        // shakes.
                        Prim(PrimitiveType.Cylinder, w + Vector3.up * 0.30f, new Vector3(0.12f, 0.02f, 0.12f), dark).SetParent(_jar, true);
                        _fill.SetParent(_jar, true);
                    }
                    break;
                case SK.Stir:
                case SK.Heat:
                    // The pot serves both stir and heat; its surface disc sits at 0.155.
                    _pot = Prim(PrimitiveType.Cylinder, w + Vector3.up * 0.080f, new Vector3(0.24f, 0.08f, 0.24f), steel);
                    _surface = Prim(PrimitiveType.Cylinder, w + Vector3.up * 0.155f, new Vector3(0.215f, 0.010f, 0.215f), liqM);
                    if (step.K == SK.Stir)
                    {
                        // the spoon, dipped in: the handle points the way it is going
                        _spoon = Prim(PrimitiveType.Cylinder, w + Vector3.up * 0.30f, new Vector3(0.018f, 0.16f, 0.018f), Mt("wood", new Color(0.60f, 0.45f, 0.28f), 0.1f, 0.5f));
                        // The spoon starts 0.06 off centre; the stir input moves it from there.
                        _spoonAt = w + Vector3.up * 0.16f + _right * 0.06f;
                    }
                    else
                    {
                        // a cooker under it, with a flame that rises with the heat
                        Prim(PrimitiveType.Cylinder, w - Vector3.up * 0.010f, new Vector3(0.27f, 0.015f, 0.27f), dark);
                        // Six flame capsules sit in a ring of radius 0.075 under the pot.
                        for (int i = 0; i < 6; i++)
                        {
                            float a = i / 6f * Mathf.PI * 2f;
                            _flames.Add(Prim(PrimitiveType.Capsule, w + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * 0.075f + Vector3.up * 0.010f,
                                new Vector3(0.03f, 0.03f, 0.03f), Gl("flame", new Color(1f, 0.55f, 0.15f))));
                        }
                        // a thermometer tube beside it, the green band says where the heat lives
                        Vector3 tube = w + _right * 0.30f + Vector3.up * 0.20f;
                        // The tube is 0.4 tall, from the work's height to 0.4 above it, so heat
                        // level v maps to 0.4 x v up the tube.
                        _tube = Prim(PrimitiveType.Cylinder, tube, new Vector3(0.035f, 0.2f, 0.035f), glass);
                        // The band spans 0.4 x A to 0.4 x B up the tube. Example: 0.45..0.64 is a
                        // band 0.076 tall, centred 0.218 up.
                        _bandT = Prim(PrimitiveType.Cylinder, tube + Vector3.up * (-0.2f + 0.4f * (step.A + step.B) * 0.5f),
                            new Vector3(0.05f, 0.2f * (step.B - step.A), 0.05f), Gl("band", new Color(0.3f, 1f, 0.45f, 1f)));
                        // A red cap marks the top of the tube.
                        Prim(PrimitiveType.Cylinder, tube + Vector3.up * 0.19f, new Vector3(0.05f, 0.012f, 0.05f), Gl("hot", new Color(1f, 0.2f, 0.15f)));
                        // The mercury starts empty at the tube's foot; UpdateRig grows it.
                        _merc = Prim(PrimitiveType.Cylinder, tube - Vector3.up * 0.2f, new Vector3(0.02f, 0.001f, 0.02f), Gl("merc", new Color(0.95f, 0.25f, 0.2f)));
                        // the surface boils up through bubbles once it is near the green
                        for (int i = 0; i < 5; i++)
                        {
                            // Five bubbles are made hidden; UpdateRig shows them once the heat
                            // nears the band.
                            Transform bub = Prim(PrimitiveType.Sphere, w, Vector3.one * 0.02f, Mt("bub", Color.Lerp(liq, Color.white, 0.5f), 0.1f, 0.5f));
                            bub.gameObject.SetActive(false);
                            _bubbles.Add(bub);
                        }
                    }
                    break;
                case SK.Click:
                    // the trough or plate, with the target to hit itself built fresh each time
                    _vessel = Prim(PrimitiveType.Cube, w + Vector3.up * 0.020f - _fwd * 0.12f, new Vector3(0.32f, 0.040f, 0.20f), steel);
                    _fill = Prim(PrimitiveType.Cube, w + Vector3.up * 0.042f - _fwd * 0.12f, new Vector3(0.001f, 0.004f, 0.18f), liqM);
                    NewTarget3D(step);
                    break;
                case SK.Time:
                    // a track with a green zone that wanders and the marker
                    Prim(PrimitiveType.Cube, w + Vector3.up * 0.030f, new Vector3(0.50f, 0.030f, 0.05f), dark);
                    _zoneT = Prim(PrimitiveType.Cube, w + Vector3.up * 0.050f, new Vector3(0.07f, 0.012f, 0.06f), Gl("zone", new Color(0.3f, 1f, 0.45f)));
                    _slider = Prim(PrimitiveType.Cube, w + Vector3.up * 0.090f, new Vector3(0.03f, 0.10f, 0.07f), steel);
                    Prim(PrimitiveType.Cylinder, w + Vector3.up * 0.160f, new Vector3(0.05f, 0.02f, 0.05f), Mt("knob", new Color(0.8f, 0.15f, 0.12f), 0.1f, 0.5f)).SetParent(_slider, true);
                    break;
            }
            // Recording the step stops UpdateRig from rebuilding every frame; the early return
            // above leaves it at -1.
            _rigFor = _si;
        }

        private static void NewTarget3D(Step step)
        {
            // Without a rig there is nowhere to put a target.
            if (_rig == null) return;
            if (_target != null) { try { UnityEngine.Object.Destroy(_target.gameObject); } catch { } }
            // a spot somewhere across the work
            Vector3 spot = _work + _right * ((float)_rng.NextDouble() * 0.44f - 0.22f)
                                + _fwd * ((float)_rng.NextDouble() * 0.14f + 0.02f) + Vector3.up * 0.03f;
            // The spot is up to 0.22 to either side, 0.02..0.16 toward the viewer and 0.03 up; the
            // target keeps its collider for the click raycast.
            _target = Prim(PrimitiveType.Sphere, spot, new Vector3(0.05f, 0.035f, 0.05f), Gl("target", Color.Lerp(Liquid(step), Color.white, 0.15f)), true);
        }

        // Where the cursor points in the world: through the screen, the way the player
        // themselves looks at it, so it works while the view is dropped down onto the bench.
        private static Ray MouseRay()
        {
            // Ui.MousePos counts y from the top of the screen and ScreenPointToRay counts from the
            // bottom, hence the flip below.
            Vector2 m = Ui.MousePos;
            Camera c = Camera.main;
            // With no main camera, a fixed ray from the origin is returned.
            if (c == null) return new Ray(Vector3.zero, Vector3.forward);
            return c.ScreenPointToRay(new Vector3(m.x, Screen.height - m.y, 0));
        }

        private static void UpdateRig()
        {
            if (!StepsActive) return;
            // The index is clamped so a call after the last step still finds a step.
            Step st = _steps[Mathf.Min(_si, _steps.Count - 1)];
            // A missing or stale rig is rebuilt; the camera is lowered only the first time.
            if (_rig == null || _rigFor != _si) { BuildRig(st); if (!_camOn) CamOn(); }
            if (_rig == null) return;
            Vector3 w = _work;
            float t = Time.unscaledTime;
            // True while pouring: the mouse is held and the step is not yet graded.
            bool go = InputUtil.MouseHeld(0) && _doneAt < 0;
            switch (st.K)
            {
                case SK.Pour:
                    // Fill height is 0.12 x level for a bed and 0.27 x level for a bowl; the
                    // bowl's cylinder is twice as tall as its Y scale, hence h x 0.5.
                    float h = (_bedPour ? 0.120f : 0.27f) * Mathf.Clamp01(_v);
                    if (_bedPour)
                    {
                        _fill.position = w + Vector3.up * (0.010f + h * 0.5f);
                        _fill.localScale = new Vector3(0.50f, Mathf.Max(0.002f, h), 0.30f);
                    }
                    else
                    {
                        _fill.position = w + Vector3.up * (0.010f + h * 0.5f);
                        _fill.localScale = new Vector3(0.155f, Mathf.Max(0.001f, h * 0.5f), 0.155f);
                    }
                    // The source tips to 115 degrees while pouring and rests at 15, easing toward
                    // either at a rate of 8 per second.
                    float tilt = go ? 115f : 15f;
                    _src.rotation = Quaternion.Slerp(_src.rotation,
                        Quaternion.AngleAxis(tilt, _fwd) * Quaternion.LookRotation(_fwd, Vector3.up), Time.unscaledDeltaTime * 8f);
                    Vector3 spout = _src.position + _src.up * 0.10f;
                    _stream.gameObject.SetActive(go);
                    if (go)
                    {
                        // The stream runs from the spout's height straight down over the work
                        // centre to the fill's top.
                        Vector3 top = w + Vector3.up * (0.010f + h); Vector3 tip = new Vector3(w.x, spout.y, w.z);
                        _stream.position = (tip + top) * 0.5f;
                        _stream.localScale = new Vector3(0.016f, Mathf.Max(0.010f, (tip.y - top.y) * 0.5f), 0.016f);
                    }
                    break;
                case SK.Shake:
                    // The sway grows with recent shaking speed, reaching full at a _shakeRecent of
                    // 50, and the jar rocks 400 degrees per unit of offset.
                    float sh = Mathf.Sin(t * 38f) * 0.020f * Mathf.Clamp01(_shakeRecent * 0.020f);
                    _jar.position = w + Vector3.up * 0.140f + _right * sh;
                    _jar.rotation = Quaternion.AngleAxis(sh * 400f, _fwd) * Quaternion.LookRotation(_fwd, Vector3.up);
                    // The fill sloshes less as the shake nears its goal.
                    float mix = Mathf.Clamp01(_shake / 5200f);
                    _fill.localScale = new Vector3(0.155f, 0.060f + 0.020f * Mathf.Sin(t * 20f) * (1 - mix), 0.155f);
                    break;
                case SK.Stir:
                    // The spoon stands 0.10 above its touch point and leans by its offset from the
                    // centre.
                    _spoon.position = _spoonAt + Vector3.up * 0.10f;
                    _spoon.rotation = Quaternion.LookRotation(_fwd, (Vector3.up + (_spoonAt - (w + Vector3.up * 0.16f)) * 2f).normalized);
                    // The mixture goes from the material toward the mixed colour as it is stirred in.
                    float mixAmt = Mathf.Clamp01(_ang / (st.A * 2f * Mathf.PI));
                    Renderer sr = _surface.GetComponent<Renderer>();
                    if (sr != null)
                    {
                        // Each distinct colour goes through Mt, which keys on colour, so the
                        // surface material changes as the mix goes from 0 to 1.
                        Material mm = Mt("liq", Color.Lerp(Liquid(st), Liquid(st) * 0.6f + new Color(0.1f, 0.08f, 0.05f), mixAmt), 0.05f, 0.85f);
                        sr.sharedMaterial = mm;
                    }
                    // The surface turns at half the angle stirred.
                    _surface.rotation = Quaternion.AngleAxis(_ang * Mathf.Rad2Deg * 0.5f, Vector3.up) * Quaternion.LookRotation(_fwd, Vector3.up);
                    break;
                case SK.Heat:
                    // Flames rise from 0.02 at no heat to 0.13 at full, each flickering between
                    // 80% and 100%.
                    float fire = 0.02f + 0.11f * _v;
                    for (int i = 0; i < _flames.Count; i++)
                    {
                        float j = (0.8f + 0.2f * Mathf.Sin(t * 13f + i * 1.7f));
                        _flames[i].localScale = new Vector3(0.03f, fire * j, 0.03f);
                        Vector3 fp = _flames[i].position; _flames[i].position = new Vector3(fp.x, w.y + 0.005f + fire * j * 0.5f, fp.z);
                    }
                    // Mercury height is 0.4 x level, matching the tube's 0.4 height.
                    float mh = 0.4f * Mathf.Clamp01(_v);
                    _merc.position = w + _right * 0.30f + Vector3.up * (mh * 0.5f);
                    _merc.localScale = new Vector3(0.02f, Mathf.Max(0.001f, mh * 0.5f), 0.02f);
                    for (int i = 0; i < _bubbles.Count; i++)
                    {
                        // Bubbles show once the level passes 90% of the band's low end, and grow
                        // 1.8 times past the burn mark at 0.94.
                        bool on = _v > st.A * 0.9f;
                        _bubbles[i].gameObject.SetActive(on);
                        if (on)
                        {
                            float u = (t * (0.8f + _v * 2f) + i * 0.37f) % 1f;
                            float ang = i * 2.1f + t * 0.3f;
                            _bubbles[i].position = w + Vector3.up * 0.160f + new Vector3(Mathf.Cos(ang), 0, Mathf.Sin(ang)) * 0.05f * (1 + i % 3) * 0.6f + Vector3.up * u * 0.020f;
                            _bubbles[i].localScale = Vector3.one * (0.012f + 0.010f * u) * (_v > 0.94f ? 1.8f : 1f);
                        }
                    }
                    break;
                case SK.Click:
                    // the trough fills up as the spots get struck out
                    float tr = Mathf.Clamp01(_hits / Mathf.Max(1f, st.A));
                    _fill.localScale = new Vector3(Mathf.Max(0.001f, 0.30f * tr), 0.004f + 0.020f * tr, 0.18f);
                    _fill.position = _vessel.position + Vector3.up * (0.022f + 0.010f * tr) - _right * (0.15f - 0.15f * tr);
                    if (_target != null) _target.localScale = new Vector3(0.05f, 0.035f, 0.05f) * (1f + 0.12f * Mathf.Sin(t * 6f));
                    break;
                case SK.Time:
                    // Zone and marker map 0..1 onto -0.22..+0.22 along the track.
                    _zoneT.position = w + Vector3.up * 0.050f + _right * (-0.22f + 0.44f * _zone);
                    _slider.position = w + Vector3.up * 0.090f + _right * (-0.22f + 0.44f * _marker);
                    break;
            }
        }

        // ------------------------------------ layout -------------------------------------

        private static void DrawSteps(StationSpec spec)
        {
            // Ticking here keeps the overlay current even if Update has not run yet this frame;
            // the tick can end the steps, hence the check after it.
            StepsTick();
            if (!StepsActive) return;
            Step st = _steps[Mathf.Min(_si, _steps.Count - 1)];
            // The camera is on 3D now, so the overlay is just the mini-game's own panel.
            Ui.Fill(R(220, 0, 800, 92), new Color(0.05f, 0.055f, 0.06f, 0.72f));
            // The header shows the station and "STEP n OF m", with n counting from 1.
            Label(236, 6, 600, 30, spec.Name.ToUpperInvariant() + "  -  STEP " + (_si + 1) + " OF " + _steps.Count,
                15, Head);
            Label(236, 32, 760, 30, st.T, 22, UnityEngine.Color.white);
            string tip = st.H;
            int sep = tip.LastIndexOf('|');
            // The heat duration after the '|' is cut off before the hint is shown.
            if (sep >= 0) tip = tip.Substring(0, sep);
            Label(236, 62, 760, 24, tip, 14, Sub, TextAnchor.MiddleLeft, false);
            // Stop does what Escape does: it cancels, with nothing used.
            if (Button(1030, 8, 120, 34, "Stop (Esc)", Steel, true, 14)) { CancelSteps(); return; }

            // A live readout so the bench is never a mystery of maths.
            string info = null;
            switch (st.K)
            {
                case SK.Click: info = _hits + " / " + (int)st.A; break;
                case SK.Time: info = _presses + " / " + (int)st.A; break;
                // Stir and shake show progress as a percentage of their goals.
                case SK.Stir: info = Mathf.RoundToInt(Mathf.Clamp01(_ang / (st.A * 2f * Mathf.PI)) * 100) + "%"; break;
                case SK.Shake: info = Mathf.RoundToInt(Mathf.Clamp01(_shake / 5200f) * 100) + "%"; break;
                case SK.Heat:
                    float secs = 8f;
                    try { secs = float.Parse(st.H.Substring(st.H.LastIndexOf('|') + 1), System.Globalization.CultureInfo.InvariantCulture); } catch { }
                    bool band = _v >= st.A && _v <= st.B;
                    // The heat readout counts down the full secs + 1.5 s and names the level; over
                    // 0.94 is TOO HOT, the same mark the burn uses.
                    info = Mathf.Max(0f, secs + 1.5f - _t).ToString("0.0") + " s  " + (_v > 0.94f ? "TOO HOT!" : band ? "in the green" : _v < st.A ? "too cool" : "too hot");
                    break;
            }
            if (info != null) Label(1030, 50, 190, 34, info, 16, UnityEngine.Color.white);
            // Messages that start with Burnt, It over or Sloppy show red, and all others green.
            if (_stepMsg != null) Label(220, 790, 800, 50, _stepMsg, 26, _stepMsg.StartsWith("Burnt") || _stepMsg.StartsWith("It over") || _stepMsg.StartsWith("Sloppy") ? Bad : Good, TextAnchor.MiddleCenter);
        }

        // DEV: opens the first placed station whose name matches and starts the recipe's
        // given hands-on step at the given progress, frozen, to watch.
        internal static string DevDemo(string station, int recipe, int step, float prog)
        {
            // Finds the first placed station whose name contains the text, ignoring case. It sets
            // up the step state by hand for one batch, without the hands-on, guest or watering-can
            // checks of LoadByHand.
            LabStations.Station b = LabStations.All.Find(x => x.P?.Go != null && x.Spec != null && x.Spec.Name.IndexOf(station, StringComparison.OrdinalIgnoreCase) >= 0);
            if (b == null) return "no placed station " + station;
            if (!Open) Show(b);
            _st = b;
            recipe = Mathf.Clamp(recipe, 0, b.Spec.Recipes.Length - 1);
            _sel = recipe;
            RecipeSpec rec = b.Spec.Recipes[recipe];
            _steps = StepsFor(b.Spec, rec);
            _score = new float[_steps.Count];
            _gSt = b; _gRecipe = recipe; _gN = 1; _gR = rec; _burnt = false;
            _soil = IsGrow(b.Spec) ? "soil" : null;
            _stepMsg = null;
            // The step index is clamped into the list, and earlier steps get 0.9 so finishing
            // grades as if they went well.
            _si = Mathf.Clamp(step, 0, _steps.Count - 1);
            // earlier steps report as already done, this one is set to any point in its own work
            for (int i = 0; i < _si; i++) _score[i] = 0.9f;
            ResetStep();
            Step st = _steps[_si];
            // prog places the step partway: the level for pour and heat, or the share of turns,
            // spots, presses or shake travel. Example: a 4-round stir at 0.5 starts with 2 rounds
            // done.
            switch (st.K)
            {
                case SK.Pour: _v = prog; _poured = true; break;
                case SK.Stir: _ang = prog * st.A * 2f * Mathf.PI; _stirAll = 1; _stirIn = 0.9f; break;
                // A _t of 3 is past the 1.5 s start, so in-band time counts from the first frame.
                case SK.Heat: _v = prog; _t = 3f; break;
                case SK.Click: _hits = (int)(prog * st.A); break;
                case SK.Time: _marker = prog; _presses = (int)(prog * st.A); break;
                case SK.Shake: _shake = prog * 5200f; break;
            }
            // Clearing _rigFor forces a fresh rig for the chosen step.
            _devFreeze = true; _rigFor = -1;                // demo until told otherwise
            return b.Spec.Name + " / " + rec.Name + ": step " + (_si + 1) + " of " + _steps.Count + ": " + st.T;
        }

        internal static string DevComplete(float score)     // finish as if judged this well
        {
            if (!StepsActive) return "no steps open";
            _devFreeze = false;
            // Every step gets the given score, and a score of 0 or less also counts as burnt, for
            // the two-step drop.
            for (int i = 0; i < _score.Length; i++) _score[i] = score;
            _burnt = score <= 0;
            LabStations.Station s = _gSt; int q0 = s.Queue.Count;
            FinishSteps();
            // The report shows the queue length before and after, and the toast FinishSteps left.
            return "queue " + q0 + " -> " + s.Queue.Count + (s.Queue.Count > 0 ? " last q " + s.Queue[s.Queue.Count - 1] : "") + " | " + _toast;
        }

        internal static string DevUnfreeze() { StepsCleanup(); return "ok"; }

        /// <summary>
        /// Maps design-panel units to screen pixels. At scale 1.1 with the panel's corner at (278,
        /// 45), a rect at x 28 starts at 278 + 30.8 = 308.8.
        /// </summary>
        private static Rect R(float x, float y, float w, float h) { return new Rect(_ox + x * _s, _oy + y * _s, w * _s, h * _s); }
        /// <summary>
        /// Font sizes scale with the panel but never drop below 9.
        /// </summary>
        private static int F(int size) { return Mathf.Max(9, Mathf.RoundToInt(size * _s)); }

        private static void Label(float x, float y, float w, float h, string text, int size, Color c, TextAnchor a = TextAnchor.MiddleLeft, bool bold = true)
        {
            Ui.Text(R(x, y, w, h), text, F(size), c, a, bold);
        }

        /// <summary>
        /// A disabled button draws in Dim and never reports a click; hovering lightens it 18%
        /// toward white.
        /// </summary>
        private static bool Button(float x, float y, float w, float h, string label, Color col, bool enabled = true, int size = 16, bool selected = false)
        {
            Rect r = R(x, y, w, h);
            bool over = enabled && Ui.Hover(r);
            Color c = !enabled ? Dim : over ? Color.Lerp(col, Color.white, 0.18f) : col;
            Ui.Fill(r, c);
            if (label != null) Ui.Text(r, label, F(size), enabled ? Color.white : new Color(0.5f, 0.5f, 0.52f), TextAnchor.MiddleCenter);
            return enabled && Ui.Click(r);
        }

        /// <summary>
        /// Draws the sprite inset by 2 units. With no sprite, or if reading it throws, a square of
        /// the fallback colour half the size is centred instead.
        /// </summary>
        private static void Icon(float x, float y, float size, Sprite sp, Color fallback)
        {
            Ui.Fill(R(x, y, size, size), new Color(0.08f, 0.085f, 0.09f));
            try
            {
                if (sp != null && sp.texture != null)
                {
                    Ui.Image(R(x + 2, y + 2, size - 4, size - 4), sp.texture);
                    return;
                }
            }
            catch { }
            Ui.Fill(R(x + size * 0.25f, y + size * 0.25f, size * 0.5f, size * 0.5f), fallback);
        }

        /// <summary>
        /// Rounds to whole minutes and takes negatives to 0: 135 gives "2 h 15 min", 120 gives "2
        /// h" and 45 gives "45 min".
        /// </summary>
        public static string Dur(float minutes)
        {
            int m = Mathf.Max(0, Mathf.RoundToInt(minutes));
            if (m >= 60) { int h = m / 60; m %= 60; return m == 0 ? h + " h" : h + " h " + m + " min"; }
            return m + " min";
        }

        /// <summary>
        /// A new toast replaces the old one and shows for five seconds.
        /// </summary>
        private static void Toast(string s) { _toast = s; _toastUntil = Time.unscaledTime + 5f; }

        public static void Draw()
        {
            if (!Open || _st == null) return;
            // The scale fits a 1920 by 1080 reference, 10% larger, clamped to 0.5..2. At 1920 by
            // 1080 it is 1.1, so the panel is 1364 by 990 and is centred at (278, 45).
            _s = Mathf.Clamp(Mathf.Min(Screen.height / 1080f, Screen.width / 1920f) * 1.1f, 0.5f, 2f);
            _ox = (Screen.width - 1240f * _s) * 0.5f;
            _oy = (Screen.height - 900f * _s) * 0.5f;
            LabStations.Station st = _st;
            StationSpec spec = st.Spec;

            // While steps run, the mini-game overlay replaces the whole screen.
            if (StepsActive) { DrawSteps(spec); return; }

            Ui.Fill(R(0, 0, 1240, 900), Bg);
            Label(28, 16, 800, 44, spec.Name.ToUpperInvariant(), 30, UnityEngine.Color.white);
            Label(28, 56, 1000, 22, LabHost.Def.Title + ". Load batches from your pockets or give it to a worker. It runs in game time and keeps what it makes until you take it.",
                14, Sub, TextAnchor.MiddleLeft, false);
            if (Button(1080, 18, 132, 40, "Close (Esc)", Steel, true, 15)) { Close(); return; }

            // --- a recipe name is long (some run to two lines), so five fit and a scroll takes
            //     the rest; the scroll is always reachable and shows where you are in the list
            Label(28, 96, 330, 24, "RECIPES", 14, Head);
            // Five rows fit, so maxScroll is the count beyond five: 8 recipes give 3. When a
            // different station is shown, the list scrolls so the selected recipe is the last
            // visible row: _sel 7 gives a scroll of 3, showing rows 3..7.
            int maxScroll = Math.Max(0, spec.Recipes.Length - 5);
            // follow the recipe you last chose, without clamping the wheel out of reach
            if (!ReferenceEquals(_recFor, st)) { _recFor = st; _recScroll = Mathf.Clamp(_sel - 5 + 1, 0, maxScroll); }
            try
            {
                Event ev = Event.current;
                if (ev != null && ev.type == EventType.ScrollWheel)
                {
                    Rect listR = R(28, 124, 330, 380);
                    // A wheel notch over the list moves it one row, and the event is used up so
                    // nothing else scrolls with it.
                    if (listR.Contains(ev.mousePosition)) { _recScroll += ev.delta.y > 0 ? 1 : -1; ev.Use(); }
                }
            }
            catch { }
            // Clamped after the wheel, so scrolling past either end does nothing.
            _recScroll = Mathf.Clamp(_recScroll, 0, maxScroll);
            // scroll buttons, since the wheel is easy to miss in the middle of reading
            if (maxScroll > 0)
            {
                // Previous and More page five rows at a time and are disabled at either end.
                if (Button(28, 508, 160, 40, "Previous", Steel, _recScroll > 0, 15))
                    _recScroll = Mathf.Max(0, _recScroll - 5);
                if (Button(198, 508, 160, 40, "More", Steel, _recScroll < maxScroll, 15))
                    _recScroll = Mathf.Min(maxScroll, _recScroll + 5);
                Label(28, 550, 330, 22, (_recScroll + 1) + "-" + Math.Min(spec.Recipes.Length, _recScroll + 5) + " of " + spec.Recipes.Length + " recipes (scroll for more)", 12, Sub, TextAnchor.MiddleLeft, false);
            }
            for (int i = _recScroll; i < spec.Recipes.Length && i < _recScroll + 5; i++)
            {
                RecipeSpec r = spec.Recipes[i];
                // Rows sit 76 units apart from y 124, so five of them fill the 380-unit list area
                // the wheel checks.
                float y = 124 + (i - _recScroll) * 76;
                bool picked = i == _sel;
                Rect row = R(28, y, 330, 68);
                bool over = Ui.Hover(row);
                Ui.Fill(row, picked ? new Color(Accent.r * 0.6f, Accent.g * 0.6f, Accent.b * 0.6f, 1f) : over ? new Color(0.17f, 0.18f, 0.20f) : Row);
                Icon(36, y + 8, 52, LabInv.IconOfOutput(r), Accent);
                Label(98, y + 6, 254, 30, r.Name, 17, UnityEngine.Color.white);
                Label(98, y + 34, 254, 26, "Makes " + r.OutQty + ", " + Dur(LabStations.Minutes(r)) + " a batch", 13, Sub, TextAnchor.MiddleLeft, false);
                // A green edge marks the recipe the station is running.
                if (st.Queue.Count > 0 && st.Recipe == i) Ui.Fill(R(28, y, 5, 68), Good);
                if (Ui.Click(row))
                {
                    // Choosing a recipe switches an assigned worker's job to it and stores the
                    // station; with no worker, only the selection changes.
                    _sel = i;
                    // a worker on the job switches to anything made here, to any job here
                    if (st.Job != null && !string.IsNullOrEmpty(st.Job.Worker) && st.Job.Recipe != i)
                    {
                        st.Job.Recipe = i;
                        LabStations.Store(st);
                        Toast("Your worker makes " + r.Name + " from now on.");
                    }
                }
            }

            // --- the selected recipe ---
            RecipeSpec c = spec.Recipes.Length == 0 ? null : spec.Recipes[Mathf.Clamp(_sel, 0, spec.Recipes.Length - 1)];
            Ui.Fill(R(384, 96, 828, 470), Row);
            // c is null only when the station has no recipes, and then the panel stays empty.
            if (c != null)
            {
                Label(404, 104, 788, 34, c.Name, 24, UnityEngine.Color.white);
                if (!string.IsNullOrEmpty(c.Note)) Label(404, 136, 788, 22, c.Note, 14, Sub, TextAnchor.MiddleLeft, false);

                Label(404, 166, 300, 22, "TAKES, EACH BATCH", 13, Head);
                float ry = 192;
                // How many batches the pockets allow; it enables the load buttons below.
                int made = LabStations.CanMake(c);
                foreach (InputSpec i in c.Inputs)
                {
                    int have = LabInv.Have(i);
                    // Each input shows green when the pockets hold at least its quantity, red
                    // otherwise.
                    bool ok = have >= i.Qty;
                    Icon(404, ry, 46, LabInv.IconOf(i), Steel);
                    Label(462, ry, 420, 46, i.Qty + " x " + LabInv.NameOf(i), 18, UnityEngine.Color.white);
                    Label(952, ry, 240, 46, "you have " + have, 16, ok ? Good : Bad, TextAnchor.MiddleRight);
                    ry += 54;
                }
                ry += 6;
                Label(404, ry, 300, 22, "MAKES", 13, Head);
                ry += 26;
                Icon(404, ry, 46, LabInv.IconOfOutput(c), Accent);
                // A recipe makes either a product, named through the lab definition, or a plain
                // item.
                string outName = c.OutProduct == null ? LabInv.ItemName(c.OutItem) : LabHost.Def.Product(c.OutProduct)?.Name;
                Label(462, ry, 460, 46, c.OutQty + " x " + outName, 18, UnityEngine.Color.white);
                // Quality of what goes in is carried through; with no product inputs the
                // recipe's own quality is shown.
                bool hasProducts = false;
                // Any product input, or one that takes any of a type, makes the output quality
                // follow the inputs.
                foreach (InputSpec i in c.Inputs) if (i.Product != null || i.AnyOfType) hasProducts = true;
                // No note for item outputs. For products, the note is a fixed quality when no
                // product goes in, otherwise the inputs' quality, one step better when Boost is
                // above 0.
                string qNote = c.OutProduct == null ? "" : !hasProducts ? "quality: " + LabInv.QualityName(c.Quality) :
                    c.Boost > 0 ? "quality: one step better than what goes in" : "quality: as good as what goes in";
                Label(882, ry, 310, 46, qNote, 14, Sub, TextAnchor.MiddleRight, false);
                ry += 62;

                // A finished batch waits until the tray is cleared, so only one recipe per bench
                // at a time: pick a different one and it is stopped here instead of on the load.
                if (st.Queue.Count > 0 && st.Recipe != _sel)
                    Label(404, ry, 788, 40, "Busy with " + st.Current?.Name + ". Wait for it to finish to start another recipe (you can still load more of that one).", 15, Gold, TextAnchor.MiddleLeft, false);
                else
                {
                    // Each load goes through LoadByHand, so with hands-on on it starts the steps
                    // rather than loading straight away.
                    if (Button(404, ry, 210, 46, "Load 1 batch", Accent, made >= 1, 17))
                        LoadByHand(st, _sel, 1, c);
                    if (Button(628, ry, 210, 46, "Load 5 batches", Steel, made >= 5, 17))
                        LoadByHand(st, _sel, 5, c);
                    // "Load all" is capped at 50 batches.
                    int all = Math.Min(made, 50);
                    if (Button(852, ry, 230, 46, all <= 0 ? "Load all I can" : "Load all I can (" + all + ")", Steel, all >= 1, 17))
                        LoadByHand(st, _sel, all, c);
                    if (made < 1) Label(1096, ry, 96, 46, "Not enough in your pockets.", 14, Bad, TextAnchor.MiddleLeft, false);
                }
            }

            // --- the worker row: who does the work, and where the materials and the goods are ---
            Ui.Fill(R(28, 584, 1184, 106), Row);
            Label(48, 592, 120, 22, "WORKER", 13, Head);
            LabWorkers.Job job = st.Job;
            // Assigned means a job with a worker name; the shelf and restock buttons are enabled
            // only then.
            bool assigned = job != null && !string.IsNullOrEmpty(job.Worker);
            // The three labels are refreshed twice a second, not every frame.
            if (Time.unscaledTime >= _labelsAt)
            {
                // Refreshed every 0.5 s; a click below sets _labelsAt to 0 so the new choice shows
                // on the next draw.
                _labelsAt = Time.unscaledTime + 0.5f;
                _wLabel = LabWorkers.WorkerLabel(st);
                _sLabel = LabWorkers.ShelfLabel(st, false);
                _oLabel = LabWorkers.ShelfLabel(st, true);
            }
            Label(150, 592, 1040, 22,
                assigned ? "Keeps up to 3 batches of " + (LabWorkers.RecipeOf(st)?.Name) + " loaded from a shelf and puts what's made on a shelf. Click a recipe to change it."
                         : "Give the station to one of your workers: they keep it loaded from a shelf and put what's made on a shelf.", 13, Sub, TextAnchor.MiddleLeft, false);
            if (Button(48, 620, 330, 40, _wLabel, assigned ? Accent : Steel, true, 15))
            {
                // The text NextWorker returns becomes the toast; it is given the selected recipe.
                Toast(LabWorkers.NextWorker(st, _sel));
                _labelsAt = 0;
            }
            if (Button(392, 620, 330, 40, _sLabel, Steel, assigned, 15))
            {
                Toast(LabWorkers.NextShelf(st, false));
                _labelsAt = 0;
            }
            if (Button(736, 620, 290, 40, _oLabel, Steel, assigned, 15))
            {
                Toast(LabWorkers.NextShelf(st, true));
                _labelsAt = 0;
            }
            // With no job, restock reads as on. The button is disabled then, so the toggle below
            // runs only with a job present.
            bool restock = job == null || job.Restock;
            if (Button(1040, 620, 152, 40, restock ? "Restock: on" : "Restock: off",
                restock ? (Good * 0.55f + Color.black * 0.45f) : Steel, assigned, 15))
            {
                job.Restock = !restock; LabStations.Store(st);
                Toast(job.Restock ? "The lab's own supplies on the supply shelf are bought from the bank when they run low. What goes in from you never is." : "Restock off: keep the supply shelf stocked yourself.");
            }
            if (assigned && !string.IsNullOrEmpty(job.Status))
                Label(48, 664, 1144, 22, job.Status, 14, job.Problem ? Gold : Good, TextAnchor.MiddleLeft, false);

            // --- station state and the finished tray ---
            Ui.Fill(R(28, 704, 1184, 168), Row);
            Label(48, 712, 400, 22, "AT THE STATION", 13, Head);
            RecipeSpec cur = st.Current;
            if (st.Working && cur != null)
            {
                float p = LabStations.Progress(st);
                // Time left is the rest of this batch plus each queued batch after it. Example:
                // 20-minute batches, 3 queued, 25% done: 0.75 x 20 + 2 x 20 = 55 minutes.
                float timeLeft = (1f - p) * LabStations.StMinutes(st, cur) + (st.Queue.Count - 1) * LabStations.StMinutes(st, cur);
                Label(48, 736, 700, 30, spec.Verb + ": " + cur.Name + ", " + st.Queue.Count + " batch" + (st.Queue.Count == 1 ? "" : "es") + " to go (" + LabInv.QualityName(st.Queue[0]) + ")", 18, UnityEngine.Color.white);
                Ui.Fill(R(48, 772, 620, 18), new Color(0.06f, 0.06f, 0.07f));
                Ui.Fill(R(48, 772, 620 * p, 18), Accent);
                // This batch's time is timeLeft x (1 - p) / (queue - p), which is 55 x 0.75 / 2.75
                // = 15 in the example; the 0.001 guard shows 0 when nothing remains.
                Label(680, 766, 420, 30, (p * 100f).ToString("0") + "%   this batch done in " + Dur(st.Queue.Count - p > 0.001f ? timeLeft * (1f - p) / (st.Queue.Count - p) : 0) + "   all done in " + Dur(timeLeft), 14, Sub, TextAnchor.MiddleLeft, false);
            }
            else Label(48, 736, 900, 30, "Idle. Pick a recipe and load a batch.", 18, Sub, TextAnchor.MiddleLeft, false);

            if (st.Tray.Count > 0)
            {
                System.Text.StringBuilder sb = new System.Text.StringBuilder("Ready: ");
                for (int i = 0; i < st.Tray.Count; i++)
                {
                    LabStations.Ready rd = st.Tray[i]; if (i > 0) sb.Append(", ");
                    sb.Append(rd.N).Append(" x ").Append(LabInv.ItemName(rd.Id));
                    // A quality below 0 is not shown.
                    if (rd.Q >= 0) sb.Append(" (").Append(LabInv.QualityName(rd.Q)).Append(')');
                }
                Label(48, 804, 880, 40, sb.ToString(), 16, Good, TextAnchor.MiddleLeft);
                if (Button(940, 802, 252, 46, "Take everything", Accent, true, 17))
                {
                    // Take returns the count taken; anything still on the tray afterwards means
                    // the pockets filled up.
                    int took = LabStations.Take(st);
                    Toast(took > 0 ? "Took " + took + "." + (st.Tray.Count > 0 ? " Your pockets are full; the rest stays here." : "") : "No room in your pockets.");
                }
            }
            else Label(48, 804, 700, 40, "Nothing ready yet.", 15, Sub, TextAnchor.MiddleLeft, false);

            if (_toast != null && Time.unscaledTime < _toastUntil)
                Label(28, 874, 1184, 22, _toast, 15, Gold, TextAnchor.MiddleCenter);

            // --- dev only ---
            if (FortifyApi.DevKeys)
            {
                // Dev buttons show only when FortifyApi.DevKeys is set.
                if (Button(462, 60, 140, 28, LabWorkers.DevOnShift ? "Dev: shift ON" : "Dev: shift off", Dim, true, 12))
                    LabWorkers.DevOnShift = !LabWorkers.DevOnShift;
                if (Button(612, 60, 140, 28, "Dev: stock shelf", Dim, true, 12)) LabWorkers.DevStock(st);
                if (Button(762, 60, 140, 28, "Dev: finish", Dim, true, 12)) LabStations.DevFinish(st);
                if (Button(912, 60, 140, 28, "Dev: give all", Dim, true, 12)) LabHost.DevGiveAll();
                // The customer button closes the screen first.
                if (Button(1062, 60, 140, 28, "Dev: customer", Dim, true, 12)) { Close(); LabNpcs.DevCustomer(); }
            }
        }

        // Reports a load from the pockets.
        internal static void Loaded(int n, RecipeSpec r)
        {
            if (n <= 0) { Toast("Not enough in your pockets for a batch."); return; }
            Toast("Loaded " + n + " batch" + (n == 1 ? "" : "es") + " of " + r.Name + ".");
        }

        // ---- input ----
        public static void Update()
        {
            if (!Open) return;
            // The screen closes if its station's placed object is gone.
            if (_st?.P?.Go == null) { Close(); return; }
            // While steps run, only StepsTick handles input, Escape included.
            if (StepsActive) { StepsTick(); return; }
            // Once a close is pending nothing else is read, and the screen closes when that frame
            // comes.
            if (_closeAt >= 0)
            {
                if (Time.frameCount >= _closeAt) Close();
                return;
            }
            if (Time.frameCount - _openedFrame < 2) return; // ignore the opening use press
            // Escape closes three frames later rather than at once, so the screen stays open, with
            // input suppressed, while the press passes.
            if (InputUtil.RawDown(KeyCode.Escape)) { _closeAt = Time.frameCount + 3; return; }
            // The use key closes at once, but only 0.3 s after opening, so the press that opened
            // the screen does not close it.
            if (Time.unscaledTime - _openedAt > 0.3f && InputUtil.RawDown(FortifyApi.UseKey)) Close();
        }
    }
}
