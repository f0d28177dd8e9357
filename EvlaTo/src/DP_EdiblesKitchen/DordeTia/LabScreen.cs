/*
 * Draws a scaled window for one lab station and runs an optional hands-on session that stands
 * between the player and loading a batch. Show opens it, Update reads keys each frame, Draw paints
 * the recipe list, recipe details, worker controls and station status, and Close tears it down. In
 * hands-on mode, loading a batch starts a list of scored mini-game steps and builds a rig of
 * primitives on the station. The camera is pointed at that rig, and FinishSteps turns the scores
 * into a quality shift for LabStations.Load. Static fields hold all state, so there is one window
 * and one session at a time.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using DP_EdiblesKitchen.ElleFen;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.PlayerScripts;
using DP_EdiblesKitchen.ZenroLix;

namespace DP_EdiblesKitchen.DordeTia
{
    /// <summary>
    /// Every member is static. Show, Close, Update and Draw form the window's lifecycle, and
    /// LoadByHand, StepsTick, UpdateRig and FinishSteps form the hands-on session nested inside it.
    /// </summary>
    internal static class LabScreen
    {
        /// <summary>
        /// Fixed palette for the window. Dim also paints disabled buttons, and Good and Bad colour
        /// the "you have" counts, toasts and step messages.
        /// </summary>
        private static readonly Color Bg = new Color(0.055f, 0.06f, 0.065f, 0.97f);
        private static readonly Color GameBlue = new Color(0.22f, 0.47f, 0.86f);
        private static readonly Color Row = new Color(0.12f, 0.13f, 0.14f, 1f);
        private static readonly Color Sub = new Color(0.7f, 0.72f, 0.75f);
        private static readonly Color Head = new Color(0.64f, 0.68f, 0.74f);
        private static readonly Color Dim = new Color(0.2f, 0.21f, 0.22f);
        private static readonly Color Steel = new Color(0.27f, 0.29f, 0.32f);
        private static readonly Color Good = new Color(0.45f, 0.85f, 0.5f);
        private static readonly Color Bad = new Color(0.95f, 0.45f, 0.4f);
        private static readonly Color Gold = new Color(0.95f, 0.75f, 0.3f);

        /// <summary>
        /// Every highlight reads Accent: the selected recipe row, primary buttons, output icons and
        /// the progress bar fill.
        /// </summary>
        private static Color Accent => GameBlue;
        /// <summary>
        /// The same name goes to FortifyApi.OpenMenu in Show and to FortifyApi.CloseMenu in Close,
        /// so those two calls stay paired.
        /// </summary>
        private const string MenuName = "DordeTiacreen";

        // Closing on Esc spends a couple of frames so the tap that closes it
        // cannot come straight back around and open the menu as well.
        private static int _closeAt = -1;

        /// <summary>
        /// Show refuses to run while this is set, and Update and Draw do nothing while it is clear.
        /// </summary>
        public static bool Open;
        private static LabStations.Station _st;
        /// <summary>
        /// Index of the recipe shown in the detail pane. Draw clamps it into the recipe range
        /// before use, so a stale value cannot index past the array.
        /// </summary>
        private static int _sel;
        /// <summary>
        /// Layout scale and top-left offset, recomputed at the start of each Draw. R maps the 1240
        /// by 900 design space through them, and MouseV undoes the mapping.
        /// </summary>
        private static float _s = 1f;
        private static float _ox, _oy;
        /// <summary>
        /// Unscaled time at which the current toast stops being drawn.
        /// </summary>
        private static float _toastUntil;
        private static string _toast;
        /// <summary>
        /// Time at which the worker and shelf button labels are next recomputed. Setting it to 0
        /// forces a refresh on the next Draw.
        /// </summary>
        private static float _labelsAt;
        private static string _wLabel = "", _sLabel = "", _oLabel = "";

        // Lets you play at your own station: pour, stir, heat, press, shake,
        // and mix it right. Off for anyone else in the game.
        internal static MelonLoader.MelonPreferences_Entry<bool> HandsOnPref;

        /// <summary>Adjusts the quality call after a hand session, -2 to 2.</summary>
        internal static int StepShift;

        /// <summary>
        /// Direction of the timing marker, +1 or -1. It flips at either end of the gauge and is
        /// reset to +1 for each step.
        /// </summary>
        private static float _dir = 1f;
        /// <summary>
        /// Set when a heat step stays too hot for too long. FinishSteps then forces the quality
        /// shift to -2, whatever the scores were.
        /// </summary>
        private static bool _burnt;
        private static string _soil;
        /// <summary>
        /// Unscaled time the current step finished, or -1 while it is still being played. StepDone
        /// ignores calls once this is set, and StepsTick waits 0.9 s after it before moving on.
        /// </summary>
        private static float _doneAt = -1f;
        /// <summary>
        /// When the mouse was let go during a pour, or -1 while it is held or before any release.
        /// The pour is graded 0.6 s after a release.
        /// </summary>
        private static float _released = -1f;

        // the part of the screen the work is shown in
        private static Rect Area => new Rect(404f, 150f, 808f, 600f);
        private static readonly Color Glass = new Color(0.78f, 0.84f, 0.9f, 0.55f);
        private static readonly Color Well = new Color(0.17f, 0.18f, 0.2f);
        /// <summary>
        /// Flames and bubbles built for a heat step, animated each frame by UpdateRig and emptied
        /// by KillRig.
        /// </summary>
        private static readonly List<Transform> _flames = new List<Transform>();
        private static readonly List<Transform> _bubbles = new List<Transform>();
        /// <summary>
        /// Index of the step the current rig was built for. Any other value, including -1, makes
        /// UpdateRig rebuild the rig.
        /// </summary>
        private static int _rigFor = -1;
        /// <summary>
        /// NaN means there is no previous sample, so the first frame of a stir or shake adds no
        /// movement.
        /// </summary>
        private static float _lastAng = float.NaN, _lastX = float.NaN;

        /// <summary>
        /// Resets the window for a station and selects a recipe. A running queue selects the recipe
        /// being made; otherwise the stored recipe is clamped into range. With 3 recipes and a
        /// stored 7 that gives 2, and with no recipes Math.Max keeps the top at 0.
        /// </summary>
        public static void Show(LabStations.Station st)
        {
            // A second call while open is ignored, so an open window is never reset underneath the
            // player.
            if (Open || st == null) return;
            Open = true;
            _st = st;
            _closeAt = -1;
            _toast = null;
            _labelsAt = 0f;
            _sel = st.Queue.Count > 0
                ? st.Recipe
                : Mathf.Clamp(st.Recipe, 0, Math.Max(0, st.Spec.Recipes.Length - 1));
            // Some UIs open on the same key that closes them, so the window
            // counts its own opening frame and refuses a drag in it.
            _openedFrame = Time.frameCount;
            // Update uses this to ignore the use key for 0.30 s after opening.
            _openedAt = Time.unscaledTime;
            FortifyApi.OpenMenu(MenuName);
            // Only Close clears this, so every way out of the window has to go through Close.
            InputUtil.Suppressed = true;
            // Exceptions from Typing are swallowed, so Show still finishes and the window is left
            // open.
            try { FortifyApi.Typing(true); } catch { }
        }

        /// <summary>
        /// Ends any hands-on session first, so its rig and camera override are released, then
        /// clears the window state.
        /// </summary>
        public static void Close()
        {
            if (!Open) return;

            // Closing while a batch is being made gives it up: there is
            // nothing to bank and nothing to pay back for it.
            StepsCleanup();

            // Clearing Open before CloseMenu makes Update and Draw stop acting on this window even
            // if the calls below fail.
            Open = false;
            _closeAt = -1;
            _st = null;
            InputUtil.Suppressed = false;
            try { FortifyApi.Typing(false); } catch { }
            FortifyApi.CloseMenu(MenuName);
        }

        /// <summary>
        /// Per-frame key handling. The order of checks decides which key wins: a live session
        /// first, then a pending close, then the opening grace frames, Esc, and the use key.
        /// </summary>
        public static void Update()
        {
            if (!Open) return;
            // The station's game object is gone, so the window has nothing to show and closes.
            if (_st?.P?.Go == null) { Close(); return; }

            // The hands-on session owns the menu while it runs; these keys
            // belong to it (Esc there stops the batch, not the whole screen).
            if (StepsActive) { StepsTick(); return; }

            // An Esc press has armed a delayed close. Nothing else is read until that frame
            // arrives.
            if (_closeAt >= 0)
            {
                if (Time.frameCount >= _closeAt) Close();
                return;
            }

            // Let the key that opened this lapse before it can close it again.
            if (Time.frameCount - _openedFrame < 2) return;

            // Esc does not close at once; it schedules the close three frames later.
            if (InputUtil.RawDown(KeyCode.Escape)) { _closeAt = Time.frameCount + 3; return; }

            // Give the opening active press time to lift before it can close.
            if (Time.unscaledTime - _openedAt > 0.30f && InputUtil.RawDown(FortifyApi.UseKey))
                Close();
        }

        /// <summary>
        /// Replaces any current toast. Each message shows for 5 seconds of unscaled time.
        /// </summary>
        private static void Toast(string s)
        {
            _toast = s;
            _toastUntil = Time.unscaledTime + 5f;
        }

        /// <summary>
        /// Maps a design-space rect to the screen. At 1920x1080, _s is 1.1, _ox is (1920 - 1364) /
        /// 2 = 278 and _oy is 45, so x = 28 lands at 278 + 30.8 = 308.8.
        /// </summary>
        private static Rect R(float x, float y, float w, float h)
            => new Rect(_ox + x * _s, _oy + y * _s, w * _s, h * _s);

        /// <summary>
        /// Scales a font size but never goes below 9. For example, size 14 at _s 0.5 gives 7, which
        /// is raised to 9.
        /// </summary>
        private static int F(int size) => Mathf.Max(9, Mathf.RoundToInt(size * _s));

        /// <summary>
        /// Text placed in design units, with a font size that follows the window scale.
        /// </summary>
        private static void Label(float x, float y, float w, float h, string text, int size,
            Color c, TextAnchor a = TextAnchor.MiddleLeft, bool bold = true)
            => Ui.Text(R(x, y, w, h), text, F(size), c, a, bold);

        /// <summary>
        /// Returns true only when the button is enabled and clicked. A disabled button is painted
        /// Dim with grey text, and hovering lightens the colour 18% toward white.
        /// </summary>
        private static bool Button(float x, float y, float w, float h, string label, Color col,
            bool enabled = true, int size = 16, bool selected = false)
        {
            var r = R(x, y, w, h);
            var hover = enabled && Ui.Hover(r);
            var c = !enabled ? Dim : hover ? Color.Lerp(col, Color.white, 0.18f) : col;
            Ui.Fill(r, c);
            if (label != null)
                Ui.Text(r, label, F(size), enabled ? Color.white : new Color(0.5f, 0.5f, 0.52f),
                    TextAnchor.MiddleCenter);
            return enabled && Ui.Click(r);
        }

        /// <summary>
        /// Dark square backing, then the sprite inset by 2 units. If the sprite or its texture is
        /// missing, or reading them throws, a half-size square in the fallback colour is drawn in
        /// the centre.
        /// </summary>
        private static void Icon(float x, float y, float size, Sprite sp, Color fallback)
        {
            Ui.Fill(R(x, y, size, size), new Color(0.08f, 0.085f, 0.09f));
            try
            {
                if (sp != null && sp.texture != null)
                { Ui.Image(R(x + 2f, y + 2f, size - 4f, size - 4f), sp.texture); return; }
            }
            catch { }
            Ui.Fill(R(x + size * 0.25f, y + size * 0.25f, size * 0.5f, size * 0.5f), fallback);
        }

        /// <summary>
        /// Rounds to whole minutes, with negatives becoming 0. For example, 59.6 gives "1 h", 135
        /// gives "2 h 15 min" and 0.4 gives "0 min".
        /// </summary>
        public static string Dur(float minutes)
        {
            int m = Mathf.Max(0, Mathf.RoundToInt(minutes));
            if (m >= 60) { int h = m / 60; m %= 60; return m == 0 ? h + " h" : h + " h " + m + " min"; }
            return m + " min";
        }

        /// <summary>
        /// Paints the window each GUI pass. While a hands-on session runs, only the step panel is
        /// drawn and the rig in the world carries the rest.
        /// </summary>
        public static void Draw()
        {
            if (!Open || _st == null) return;
            var st = _st;
            // Fits the 1240 by 900 layout to the smaller screen ratio times 1.1, clamped to 0.5–2.
            // At 1280x720 this gives 0.667 × 1.1 = 0.733.
            _s = Mathf.Clamp(Mathf.Min(Screen.height / 1080f, Screen.width / 1920f) * 1.1f, 0.5f, 2f);
            _ox = (Screen.width - 1240f * _s) * 0.5f;
            _oy = (Screen.height - 900f * _s) * 0.5f;
            var spec = st.Spec;

            // The step panel replaces the whole window while a session runs.
            if (StepsActive) { DrawSteps(spec); return; }

            Ui.Fill(R(0f, 0f, 1240f, 900f), Bg);

            Label(28f, 16f, 800f, 44f, spec.Name.ToUpperInvariant(), 30, Color.white);
            Label(28f, 56f, 1000f, 22f, LabHost.Def.Title +
                ". Load batches from your pockets or give it to a worker. It runs in game time and keeps what it makes until you take it.",
                14, Sub, TextAnchor.MiddleLeft, false);
            if (Button(1080f, 18f, 132f, 40f, "Close (Esc)", Steel, true, 15))
            { Close(); return; }

            // recipes
            Label(28f, 96f, 330f, 24f, "RECIPES", 14, Head);
            // Five rows of 76 units each are visible at a time.
            const int visible = 5;
            // Highest first row the list can scroll to. Eight recipes give 8 - 5 = 3, and five or
            // fewer give 0.
            int maxScroll = Math.Max(0, spec.Recipes.Length - visible);
            // When the window first draws a station, the list scrolls so the selected recipe is
            // the last visible row. For example, _sel 6 gives 6 - 5 + 1 = 2, clamped to maxScroll.
            if (_recFor != st) { _recFor = st; _recScroll = Mathf.Clamp(_sel - visible + 1, 0, maxScroll); }
            // The wheel moves one row per event by sign only, and only while the pointer is over
            // the list. The event is consumed so nothing else acts on it.
            try
            {
                var ev = Event.current;
                if (ev != null && ev.type == EventType.ScrollWheel)
                {
                    var area = R(28f, 124f, 330f, visible * 76f);
                    if (area.Contains(ev.mousePosition))
                    { _recScroll += ev.delta.y > 0f ? 1 : -1; ev.Use(); }
                }
            }
            catch { }
            // Clamped after the wheel so scrolling can never pass either end.
            _recScroll = Mathf.Clamp(_recScroll, 0, maxScroll);
            if (maxScroll > 0)
            {
                // Previous and More move a whole page of five rows, clamped to the ends.
                if (Button(28f, 508f, 160f, 40f, "Previous", Steel, _recScroll > 0, 15))
                    _recScroll = Mathf.Max(0, _recScroll - visible);
                if (Button(198f, 508f, 160f, 40f, "More", Steel, _recScroll < maxScroll, 15))
                    _recScroll = Mathf.Min(maxScroll, _recScroll + visible);
                // With a scroll of 3 and 8 recipes this reads "4-8 of 8 recipes".
                Label(28f, 550f, 330f, 22f,
                    _recScroll + 1 + "-" + Math.Min(spec.Recipes.Length, _recScroll + visible) +
                    " of " + spec.Recipes.Length + " recipes (scroll for more)", 12, Sub, TextAnchor.MiddleLeft, false);
            }
            // Draws only the visible slice, _recScroll up to _recScroll + 4, and stops early at
            // the end of the array.
            for (int i = _recScroll; i < spec.Recipes.Length && i < _recScroll + visible; i++)
            {
                var r = spec.Recipes[i];
                float y = 124f + (i - _recScroll) * 76f;
                bool selected = i == _sel;
                var row = R(28f, y, 330f, 68f);
                bool hover = Ui.Hover(row);
                Ui.Fill(row, selected ? new Color(Accent.r * 0.6f, Accent.g * 0.6f, Accent.b * 0.6f) :
                    hover ? new Color(0.17f, 0.18f, 0.2f) : Row);
                Icon(36f, y + 8f, 52f, LabInv.IconOfOutput(r), Accent);
                Label(98f, y + 6f, 254f, 30f, r.Name, 17, Color.white);
                Label(98f, y + 34f, 254f, 26f, "Makes " + r.OutQty + ", " + Dur(LabStations.Minutes(r)) + " a batch", 13, Sub,
                    TextAnchor.MiddleLeft, false);
                // A green stripe marks the recipe the queue is making.
                if (st.Queue.Count > 0 && st.Recipe == i)
                    Ui.Fill(R(28f, y, 5f, 68f), Good);
                // A click only selects the recipe for display. The station's own recipe changes
                // here only through a hired worker's job.
                if (Ui.Click(row))
                {
                    _sel = i;

                    // A filled station switches recipe the moment the worker
                    // is at it, rather than making the ordered batches first.
                    if (st.Job != null && !string.IsNullOrEmpty(st.Job.Worker) &&
                        st.Job.Recipe != i)
                    {
                        // Retargets the worker's job straight away and passes the station to
                        // LabStations.Store.
                        st.Job.Recipe = i;
                        LabStations.Store(st);
                        Toast("Your worker makes " + r.Name + " from now on.");
                    }
                }
            }

            // detail
            var chosen = spec.Recipes.Length > 0
                ? spec.Recipes[Mathf.Clamp(_sel, 0, spec.Recipes.Length - 1)] : null;
            // Detail pane. With no recipes, chosen is null and only the empty panel is painted.
            Ui.Fill(R(384f, 96f, 828f, 470f), Row);
            if (chosen != null)
            {
                Label(404f, 104f, 788f, 34f, chosen.Name, 24, Color.white);
                if (!string.IsNullOrEmpty(chosen.Note)) Label(404f, 136f, 788f, 22f, chosen.Note, 14, Sub, TextAnchor.MiddleLeft, false);
                Label(404f, 166f, 300f, 22f, "TAKES, EACH BATCH", 13, Head);
                float y = 192f;
                // Number of batches the pockets can cover right now, which gates the three load
                // buttons.
                int can = LabStations.CanMake(chosen);
                // One 54-unit row per input, with the held count in red when it falls short of the
                // batch quantity.
                foreach (var inp in chosen.Inputs)
                {
                    int have = LabInv.Have(inp);
                    bool ok = have >= inp.Qty;
                    Icon(404f, y, 46f, LabInv.IconOf(inp), Steel);
                    Label(462f, y, 420f, 46f, inp.Qty + " x " + LabInv.NameOf(inp), 18, Color.white);
                    Label(952f, y, 240f, 46f, "you have " + have, 16, ok ? Good : Bad, TextAnchor.MiddleRight);
                    y += 54f;
                }
                y += 6f;
                Label(404f, y, 300f, 22f, "MAKES", 13, Head);
                y += 26f;
                Icon(404f, y, 46f, LabInv.IconOfOutput(chosen), Accent);
                string outName = chosen.OutProduct == null
                    ? LabInv.ItemName(chosen.OutItem) : LabHost.Def.Product(chosen.OutProduct)?.Name;
                Label(462f, y, 460f, 46f, chosen.OutQty + " x " + outName, 18, Color.white);
                // If any input is a product or an any-of-type input, the output quality depends on
                // what goes in, so the text describes that instead of a fixed quality.
                bool vary = false;
                foreach (var inp in chosen.Inputs) if (inp.Product != null || inp.AnyOfType) vary = true;
                // Items that are not products show no quality at all.
                string quality = chosen.OutProduct == null ? "" :
                    !vary ? "quality: " + LabInv.QualityName(chosen.Quality) :
                    chosen.Boost > 0 ? "quality: one step better than what goes in" :
                    "quality: as good as what goes in";
                Label(882f, y, 310f, 46f, quality, 14, Sub, TextAnchor.MiddleRight, false);
                y += 62f;

                // While the queue is busy with another recipe, the load buttons are replaced by a
                // note, so batches of two recipes are never queued together.
                if (st.Queue.Count > 0 && st.Recipe != _sel)
                    Label(404f, y, 788f, 40f, "Busy with " + st.Current?.Name +
                        ". Wait for it to finish to start another recipe (you can still load more of that one).", 15, Gold,
                        TextAnchor.MiddleLeft, false);
                else
                {
                    if (Button(404f, y, 210f, 46f, "Load 1 batch", Accent, can >= 1, 17))
                        LoadByHand(st, _sel, 1, chosen);
                    if (Button(628f, y, 210f, 46f, "Load 5 batches", Steel, can >= 5, 17))
                        LoadByHand(st, _sel, 5, chosen);
                    // "Load all" is capped at 50 batches per click.
                    int all = Math.Min(can, 50);
                    if (Button(852f, y, 230f, 46f, all > 0 ? "Load all I can (" + all + ")" : "Load all I can",
                        Steel, all >= 1, 17))
                        LoadByHand(st, _sel, all, chosen);
                    if (can < 1)
                        Label(1096f, y, 96f, 46f, "Not enough in your pockets.", 14, Bad, TextAnchor.MiddleLeft, false);
                }
            }

            // worker
            Ui.Fill(R(28f, 584f, 1184f, 106f), Row);
            Label(48f, 592f, 120f, 22f, "WORKER", 13, Head);
            var job = st.Job;
            bool hired = job != null && !string.IsNullOrEmpty(job.Worker);
            // scanning the people and shelves for names and capacity is the
            // slow part, so the labels are worked out now a few times a second
            if (Time.unscaledTime >= _labelsAt)
            {
                // Recomputed at most twice a second; between refreshes the buttons show the cached
                // text.
                _labelsAt = Time.unscaledTime + 0.5f;
                _wLabel = LabWorkers.WorkerLabel(st);
                _sLabel = LabWorkers.ShelfLabel(st, false);
                _oLabel = LabWorkers.ShelfLabel(st, true);
            }
            // The worker line shows 3 as a fixed batch count in the text.
            Label(150f, 592f, 1040f, 22f, hired
                ? "Keeps up to " + 3 + " batches of " + LabWorkers.RecipeOf(st)?.Name +
                    " loaded from a shelf and puts what's made on a shelf. Click a recipe to change it."
                : "Give the station to one of your workers: they keep it loaded from a shelf and put what's made on a shelf.", 13, Sub,
                TextAnchor.MiddleLeft, false);
            // Each worker or shelf button toasts the string it gets back and zeroes _labelsAt, so
            // the button text reflects the change on the next pass.
            if (Button(48f, 620f, 330f, 40f, _wLabel, hired ? Accent : Steel, true, 15))
            { Toast(LabWorkers.NextWorker(st, _sel)); _labelsAt = 0f; }
            // Shelf choices are enabled only once a worker is hired.
            if (Button(392f, 620f, 330f, 40f, _sLabel, Steel, hired, 15))
            { Toast(LabWorkers.NextShelf(st, false)); _labelsAt = 0f; }
            if (Button(736f, 620f, 290f, 40f, _oLabel, Steel, hired, 15))
            { Toast(LabWorkers.NextShelf(st, true)); _labelsAt = 0f; }
            // With no job the toggle reads "on" and stays disabled, so job.Restock is only written
            // when a hired job exists.
            bool restock = job == null || job.Restock;
            if (Button(1040f, 620f, 152f, 40f, restock ? "Restock: on" : "Restock: off",
                restock ? Good * 0.55f + Color.black * 0.45f : Steel, hired, 15))
            {
                job.Restock = !restock;
                LabStations.Store(st);
                Toast(job.Restock
                    ? "The lab's own supplies on the supply shelf are bought from the bank when they run low. What goes in from you never is."
                    : "Restock off: keep the supply shelf stocked yourself.");
            }
            // Worker status shows in gold when the job reports a problem and in green otherwise.
            if (hired && !string.IsNullOrEmpty(job.Status))
                Label(48f, 664f, 1144f, 22f, job.Status, 14, job.Problem ? Gold : Good, TextAnchor.MiddleLeft, false);

            // station: load, make, take
            Ui.Fill(R(28f, 704f, 1184f, 168f), Row);
            Label(48f, 712f, 400f, 22f, "AT THE STATION", 13, Head);
            var cur = st.Current;
            // The progress block shows only while the station is working and has a current recipe.
            if (st.Working && cur != null)
            {
                float p = LabStations.Progress(st);
                // Remaining minutes for the whole queue. At 30 min per batch, p 0.4 and 3 batches
                // queued, that is 0.6 × 30 + 2 × 30 = 78.
                float remain = (1f - p) * LabStations.Minutes(cur) +
                    (st.Queue.Count - 1) * LabStations.Minutes(cur);
                Label(48f, 736f, 700f, 30f, spec.Verb + ": " + cur.Name + ", " +
                    st.Queue.Count + " batch" + (st.Queue.Count == 1 ? "" : "es") + " to go (" +
                    LabInv.QualityName(st.Queue[0]) + ")", 18, Color.white);
                Ui.Fill(R(48f, 772f, 620f, 18f), new Color(0.06f, 0.06f, 0.07f));
                Ui.Fill(R(48f, 772f, 620f * p, 18f), Accent);
                // The current batch's share: 78 × 0.6 / (3 - 0.4) = 18, which equals (1 - p) × 30.
                // It falls back to 0 when the queue minus progress is nearly zero, so the division
                // cannot blow up.
                Label(680f, 766f, 420f, 30f, (p * 100f).ToString("0") + "%   this batch done in " +
                    Dur(st.Queue.Count - p > 0.001f ? remain * (1f - p) / (st.Queue.Count - p) : 0f) +
                    "   all done in " + Dur(remain), 14, Sub, TextAnchor.MiddleLeft, false);
            }
            else Label(48f, 736f, 900f, 30f, "Idle. Pick a recipe and load a batch.", 18, Sub, TextAnchor.MiddleLeft, false);

            // Lists every finished stack. A stack with a negative quality shows no quality in
            // brackets.
            if (st.Tray.Count > 0)
            {
                var sb = new System.Text.StringBuilder("Ready: ");
                for (int i = 0; i < st.Tray.Count; i++)
                {
                    var it = st.Tray[i];
                    if (i > 0) sb.Append(", ");
                    sb.Append(it.N).Append(" x ").Append(LabInv.ItemName(it.Id));
                    if (it.Q >= 0) sb.Append(" (").Append(LabInv.QualityName(it.Q)).Append(')');
                }
                Label(48f, 804f, 880f, 40f, sb.ToString(), 16, Good);
                if (Button(940f, 802f, 252f, 46f, "Take everything", Accent, true, 17))
                {
                    // Take returns how many were moved. Anything still in the tray afterwards
                    // means the pockets filled up.
                    int took = LabStations.Take(st);
                    Toast(took <= 0 ? "No room in your pockets."
                        : st.Tray.Count > 0 ? "Took " + took + ". Your pockets are full; the rest stays here."
                        : "Took " + took + ".");
                }
            }
            else Label(48f, 804f, 700f, 40f, "Nothing ready yet.", 15, Sub, TextAnchor.MiddleLeft, false);

            // The toast line sits just below the panels until its time runs out.
            if (_toast != null && Time.unscaledTime < _toastUntil)
                Label(28f, 874f, 1184f, 22f, _toast, 15, Gold, TextAnchor.MiddleCenter);

            // Extra buttons shown only when FortifyApi.DevKeys is set. The customer button closes
            // the window before calling LabNpcs.DevCustomer.
            if (FortifyApi.DevKeys)
            {
                if (Button(462f, 60f, 140f, 28f, LabWorkers.DevOnShift ? "Dev: shift ON" : "Dev: shift off", Dim, true, 12))
                    LabWorkers.DevOnShift = !LabWorkers.DevOnShift;
                if (Button(612f, 60f, 140f, 28f, "Dev: stock shelf", Dim, true, 12))
                    LabWorkers.DevStock(st);
                if (Button(762f, 60f, 140f, 28f, "Dev: finish", Dim, true, 12))
                    LabStations.DevFinish(st);
                if (Button(912f, 60f, 140f, 28f, "Dev: give all", Dim, true, 12))
                    LabHost.DevGiveAll();
                // Closes this window first, then brings a customer.
                if (Button(1062f, 60f, 140f, 28f, "Dev: customer", Dim, true, 12))
                { Close(); LabNpcs.DevCustomer(); }
            }
        }

        /// <summary>
        /// Any count of 0 or less reports a shortfall; otherwise the message uses "batch" or
        /// "batches" to match the count.
        /// </summary>
        internal static void Loaded(int n, RecipeSpec r)
        {
            if (n <= 0) { Toast("Not enough in your pockets for a batch."); return; }
            Toast("Loaded " + n + " batch" + (n == 1 ? "" : "es") + " of " + r.Name + ".");
        }

        // --- hands-on stations: you do the making -------------------------

        internal static bool HandsOn
        {
            // Counts as on when the preference was never bound, or when reading it throws.
            get { try { return HandsOnPref == null || HandsOnPref.Value; } catch { return true; } }
        }

        /// <summary>
        /// A session exists exactly while _steps is non-null. LoadByHand and DevDemo set it, and
        /// StepsCleanup clears it.
        /// </summary>
        internal static bool StepsActive => _steps != null;

        /// <summary>
        /// The six kinds of step play. StepsTick scores them, BuildRig builds their props and
        /// UpdateRig animates them.
        /// </summary>
        private enum SK { Pour, Stir, Heat, Click, Time, Shake }

        /// <summary>
        /// One step of a session. For heat steps, H carries the hint followed by '|' and the hold
        /// time in seconds, and A and B hold the green band.
        /// </summary>
        private sealed class Step
        {
            public SK K;
            public string T, H;      // title, hint
            public float A, B;       // parameter (target height, rounds, band...)
            public Step(SK k, string t, string h, float a = 0f, float b = 0f)
            { K = k; T = t; H = h; A = a; B = b; }
        }

        /// <summary>
        /// Pour step, where A is the target fill level from 0 to 1 that Grade measures against.
        /// </summary>
        private static Step P(string t, float line, string h = "Hold the mouse to pour, let go at the line.")
            => new Step(SK.Pour, t, h, line);
        /// <summary>
        /// Stir step, where A is the number of full turns: StepsTick needs A × 2π radians of
        /// stirring.
        /// </summary>
        private static Step S(string t, float rounds, string h = "Move the mouse round in circles, not too fast, not too slow.")
            => new Step(SK.Stir, t, h, rounds);
        /// <summary>
        /// Heat step. The hold time is written with the invariant culture so that StepsTick and
        /// DrawSteps parse it back the same way in any locale. lo and hi become the band A..B.
        /// </summary>
        private static Step H(string t, float lo, float hi, float secs,
            string h = "Hold the mouse to turn the heat up, let go to let it cool. Keep it in the green.")
            => new Step(SK.Heat, t, h + "|" + secs.ToString(System.Globalization.CultureInfo.InvariantCulture), lo, hi);
        /// <summary>
        /// Click step, where A is the number of targets to hit.
        /// </summary>
        private static Step C(string t, int n, string h = "Click each spot as it shows up.")
            => new Step(SK.Click, t, h, n);
        /// <summary>
        /// Timing step, where A is the number of presses to make.
        /// </summary>
        private static Step T(string t, int n, string h = "Click when the marker is in the green.")
            => new Step(SK.Time, t, h, n);
        /// <summary>
        /// Shake step. Completion is fixed by the distance moved in StepsTick, not by A.
        /// </summary>
        private static Step K(string t, string h = "Move the mouse quickly left and right.")
            => new Step(SK.Shake, t, h, 1f);

        /// <summary>
        /// Only the exact verb "Growing" counts, which turns on the bed-style pour, the
        /// watering-can check and the feeding bonus.
        /// </summary>
        private static bool IsGrow(StationSpec s) => s != null && s.Verb == "Growing";

        // --- the steps, per station ---------------------------------------

        private static List<Step> StepsFor(StationSpec spec, RecipeSpec r)
        {
            // Chooses the step list by exact station name, and for some stations by a
            // case-insensitive word in the recipe name. An unknown station gets the two-step
            // default. Each call builds a new list, so sessions never share Step objects.
            string sn = spec?.Name ?? "", rn = r?.Name ?? "";
            // Substring test on the recipe name, ignoring case. A null recipe gives "" and matches
            // nothing, so the default branch of that station applies.
            bool Has(string w) => rn.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0;
            switch (sn)
            {
                case "Poppy Planter":
                    return new List<Step>
                    {
                        P("Fill the planter with soil", 0.82f),
                        C("Press the seeds into the soil", 5),
                        P("Water it up to the line", 0.68f),
                    };

                case "Tobacco Grow Bed":
                    return new List<Step>
                    {
                        P("Fill the bed with soil", 0.82f),
                        C("Sow the seeds", 6),
                        P("Water it up to the line", 0.66f),
                    };

                case "Resin Kettle":
                    return new List<Step>
                    {
                        P("Scrape the pods into the kettle", 0.74f),
                        H("Simmer it down", 0.45f, 0.64f, 8f),
                        S("Stir until it thickens", 4),
                        P("Pour it into the tin to set", 0.6f),
                    };

                // Recipes whose name contains "Slow" get the warmer title and a 9 s hold instead
                // of 6 s.
                case "Curing Rack":
                    return new List<Step>
                    {
                        C("Hang the leaves on the hooks", 8),
                        H(Has("Slow") ? "Keep the barn warm and steady" : "Set the vents for a slow, even dry",
                            0.40f, 0.60f, Has("Slow") ? 9f : 6f),
                    };

                case "Smoke Shop Bench":
                    // "Cigar" is tested before "Pod", so a name containing both gets the cigar
                    // steps.
                    if (Has("Cigar"))
                        return new List<Step>
                        {
                            S("Shred the binder leaf", 3),
                            C("Lay the filler leaves", 5),
                            T("Roll it tight - click on the green", 3),
                            C("Band the cigars", 4),
                        };
                    if (Has("Pod"))
                        return new List<Step>
                        {
                            S("Shred the cured leaf fine", 3),
                            P("Fill the pods to the line", 0.70f),
                            C("Snap the caps on", 5),
                        };
                    return new List<Step>
                    {
                        S("Shred the cured leaf", 3),
                        P("Fill the tubes to the line", 0.70f),
                        T("Roll each one - click on the green", 4),
                        C("Pack them", 5),
                    };

                case "Dew Still":
                    return new List<Step>
                    {
                        P("Pour the base into the flask", 0.70f),
                        H("Hold the still in the green", 0.50f, 0.68f, 10f),
                        T("Stop the drip at the mark", 3),
                    };

                case "Blotter Press":
                    if (Has("Sugar"))
                        return new List<Step>
                        {
                            C("Drop onto each sugar cube", 8),
                            T("Let them set - click on the green", 2),
                        };
                    return new List<Step>
                    {
                        C("Drop onto each square of the sheet", 10),
                        T("Press the lid down - click on the green", 2),
                        C("Cut the sheet into tabs", 6),
                    };

                case "Spirit Extractor":
                    return new List<Step>
                    {
                        S("Grind the bark", 4),
                        P("Pour in the solvent", 0.7f),
                        K("Shake the jar"),
                        P("Draw off the top layer - stop at the line", 0.5f,
                            "Hold the mouse to draw it up, let go at the line. Go past it and you pull the bottom layer too."),
                        C("Scrape the crystals off the dish", 6),
                    };

                case "Blending Table":
                    // "Pen" is tested before "Gumm", and any other recipe gets the plain mix and
                    // pack.
                    if (Has("Pen"))
                        return new List<Step>
                        {
                            S("Mix it down", 3),
                            P("Fill each pen to the line", 0.65f),
                            C("Cap the pens", 5),
                        };
                    if (Has("Gumm"))
                        return new List<Step>
                        {
                            H("Melt the gummy base", 0.45f, 0.60f, 6f),
                            S("Stir it in", 3),
                            P("Fill the molds", 0.7f),
                        };
                    return new List<Step>
                    {
                        S("Mix the blend", 4),
                        P("Pack it to the line", 0.72f),
                    };

                case "Cloud Mill":
                    return new List<Step>
                    {
                        P("Load the hopper", 0.76f),
                        S("Crank the mill", 5),
                        K("Sift it fine"),
                    };

                case "Fine Mill":
                    return new List<Step>
                    {
                        P("Load the hopper", 0.76f),
                        S("Crank the mill slow", 6),
                        K("Sift it fine"),
                    };

                case "Halo Kiln":
                    // Either word picks the dip-and-dry steps; any other recipe is baked and
                    // broken up.
                    if (Has("Stick") || Has("Seraph"))
                        return new List<Step>
                        {
                            T("Dip each stick - click on the green", 4),
                            H("Dry them in the kiln", 0.40f, 0.60f, 6f),
                        };
                    return new List<Step>
                    {
                        P("Spread it on the tray", 0.6f),
                        H("Bake it - hold the kiln in the green", 0.55f, 0.72f, 10f),
                        C("Break it into rocks", 7),
                    };

                case "Pill Press":
                    return new List<Step>
                    {
                        P("Fill the hopper", 0.75f),
                        S("Mix in the binder", 3),
                        T("Pull the lever on the green", 5),
                        C("Pick out the good pills", 6),
                    };

                case "Rolling Machine":
                    // "Blunt" wins over "Gold"; neither gives the standard cone steps.
                    if (Has("Blunt"))
                        return new List<Step>
                        {
                            S("Grind the weed", 3),
                            C("Lay the wrap out flat", 3),
                            P("Fill the wrap to the line", 0.7f),
                            T("Roll it up - click on the green", 3),
                        };
                    if (Has("Gold"))
                        return new List<Step>
                        {
                            S("Grind the weed", 3),
                            P("Fill the cones to the line", 0.7f),
                            C("Tamp them down", 5),
                            C("Brush on the gold leaf", 5),
                        };
                    return new List<Step>
                    {
                        S("Grind the weed", 3),
                        P("Fill the cones to the line", 0.7f),
                        C("Tamp them down", 5),
                        T("Twist the tops - click on the green", 3),
                    };

                case "Humidor":
                    return new List<Step>
                    {
                        C("Shelve the cigars", 6),
                        H("Keep the humidity in the green", 0.55f, 0.70f, 8f,
                            "Hold the mouse to add moisture, let go to let it dry. Keep it in the green."),
                    };

                case "Rosin Press":
                    return new List<Step>
                    {
                        C("Bag the flower", 4),
                        H("Bring the plates up to heat", 0.50f, 0.65f, 6f),
                        P("Pull the handle to the line", 0.72f, "Hold the mouse to press, let go at the line. Too much pressure scorches it."),
                        C("Scrape the rosin off the paper", 6),
                    };

                case "Cart Filling Station":
                    return new List<Step>
                    {
                        C("Line up the empty carts", 5),
                        P("Fill the carts to the line", 0.66f),
                        C("Cap them", 5),
                    };

                case "Butter Infuser":
                    return new List<Step>
                    {
                        H("Melt the butter on low", 0.35f, 0.50f, 5f),
                        S("Stir in the weed", 4),
                        H("Keep it low and slow", 0.35f, 0.50f, 8f),
                        P("Strain it into the jar", 0.7f),
                    };

                case "Bakery Oven":
                    return new List<Step>
                    {
                        S("Mix the batter", 4),
                        P("Pour it into the tray", 0.7f),
                        T("Take it out on time - click on the green", 1, "Click when the marker is in the green."),
                        C("Cut it up", 6),
                    };

                case "Candy Kettle":
                    return new List<Step>
                    {
                        H("Bring the sugar up to the green", 0.6f, 0.75f, 8f),
                        S("Stir in the butter", 3),
                        P("Fill the molds", 0.7f),
                    };

                // These three station names share one list.
                case "Jug Fermenter":
                case "Glass Carboy":
                case "Fermenting Bucket":
                    return new List<Step>
                    {
                        P("Pour in the juice", 0.76f),
                        P("Add sugar up to the line", 0.5f),
                        C("Pitch the yeast", 3),
                        C("Fit the airlock", 1),
                    };

                case "Copper Pot Still":
                case "Reflux Column Still":
                    return new List<Step>
                    {
                        P("Fill the still", 0.7f),
                        H("Bring it up slow", 0.50f, 0.65f, 10f),
                        T("Throw out the first run - click on the green", 1),
                        T("Stop before the tails - click on the green", 1),
                    };

                case "Oak Barrel":
                    return new List<Step>
                    {
                        P("Fill the barrel", 0.8f),
                        C("Hammer the bung in", 4),
                    };

                case "Chest Freezer":
                    return new List<Step>
                    {
                        P("Fill the tub", 0.7f),
                        C("Skim off the ice", 6),
                    };

                // Any station name not listed above.
                default:
                    // A small, plain step on a station with no work of its own yet.
                    return new List<Step>
                    {
                        P("Load it up to the line", 0.72f),
                        S("Mix it", 3),
                    };
            }
        }

        /// <summary>
        /// Count of an item in the pockets, or 0 when there is no inventory or the lookup throws.
        /// </summary>
        private static int HaveItem(string id)
        {
            try
            {
                var inv = LabInv.Inv;
                return inv == null ? 0 : (int)inv.GetAmountOfItem(id);
            }
            catch { return 0; }
        }

        /// <summary>First of the given items that is in reach in the pockets, or null.</summary>
        private static string FirstHave(params string[] ids)
        {
            // The order of the ids sets the priority: the first with a positive count is returned.
            foreach (var id in ids) if (HaveItem(id) > 0) return id;
            return null;
        }

        /// <summary>
        /// Entry point of the load buttons. It either loads at once or starts a hands-on session
        /// that loads only when it finishes; nothing is taken from the pockets when the session
        /// starts.
        /// </summary>
        private static void LoadByHand(LabStations.Station st, int recipe, int n, RecipeSpec r)
        {
            // A zero count only produces the shortfall toast.
            if (n <= 0) { Loaded(0, r); return; }

            // Someone else's station, no access, or the player switched the
            // hands-on work off: the load just happens.
            List<Step> steps = null;
            // Guests, players with hands-on turned off, and any failure while building the steps
            // all fall through to a direct load.
            try { if (HandsOn && !FortifyApi.IsGuest) steps = StepsFor(st.Spec, r); }
            catch { steps = null; }
            if (steps == null || steps.Count == 0)
            { Loaded(LabStations.Load(st, recipe, n), r); return; }

            _soil = null;
            // Growing stations need at least one watering can. Without one the batch is neither
            // loaded nor started.
            if (IsGrow(st.Spec) && HaveItem("wateringcan") < 1)
            { Toast("You need a watering can to water it (Dan's Hardware sells them)."); return; }

            // The request is held in the session fields so FinishSteps loads this recipe and
            // count, even if _sel changes in the meantime.
            _steps = steps;
            _si = 0;
            _score = new float[steps.Count];
            _gSt = st; _gRecipe = recipe; _gN = n; _gR = r;
            _burnt = false;
            _stepMsg = null;
            ResetStep();
        }

        // --- step state ----------------------------------------------------

        private static List<Step> _steps;
        /// <summary>
        /// Index of the step being played. StepsTick moves it forward and DrawSteps shows it as
        /// STEP _si + 1.
        /// </summary>
        private static int _si;
        /// <summary>
        /// One score from 0 to 1 per step, written by StepDone and averaged in FinishSteps.
        /// </summary>
        private static float[] _score;

        /// <summary>
        /// Station, recipe index, batch count and recipe captured by LoadByHand. StepsCleanup nulls
        /// the station, which also ends the rig's link to it.
        /// </summary>
        private static LabStations.Station _gSt;
        private static int _gRecipe, _gN;
        private static RecipeSpec _gR;

        /// <summary>
        /// Per-step state that ResetStep zeroes. _v is the fill level for pours and the heat for
        /// heat steps, _t is seconds into the step, _ang is radians stirred, _inBand is seconds in
        /// the green, _hot is seconds over 0.94 and _marker is the timing position from 0 to 1.
        /// </summary>
        private static float _v, _t, _ang, _inBand, _hot, _marker;
        /// <summary>
        /// ResetStep picks it between 0.2 and 0.8; after each timing press it is picked again
        /// between 0.15 and 0.85.
        /// </summary>
        private static float _zone;            // zone centre
        /// <summary>
        /// Sum of per-press timing scores, divided by _presses at the end.
        /// </summary>
        private static float _pressSum;
        /// <summary>
        /// Counters for click hits, click misses and timing presses.
        /// </summary>
        private static int _hits, _misses, _presses;
        /// <summary>
        /// _shake is horizontal mouse travel in design units. _stirAll is seconds spent stirring at
        /// all, and _stirIn is seconds spent at a good speed.
        /// </summary>
        private static float _shake, _stirIn, _stirAll;
        private static string _stepMsg;
        /// <summary>
        /// NewTarget picks a point 470–1150 across and 250–680 down in design space, which lies
        /// inside Area.
        /// </summary>
        private static Vector2 _target2;

        /// <summary>
        /// Called at the start of every step. _poured is cleared so a pour cannot grade before the
        /// mouse has been held.
        /// </summary>
        private static void ResetStep()
        {
            _v = 0f; _t = 0f; _ang = 0f; _inBand = 0f; _hot = 0f; _marker = 0f;
            _dir = 1f;
            _pressSum = 0f; _shake = 0f; _doneAt = -1f; _released = -1f;
            _lastAng = _lastX = float.NaN;
            _stirIn = _stirAll = 0f;
            _hits = _misses = _presses = 0;
            _poured = false;
            _zone = 0.2f + (float)_rng.NextDouble() * 0.6f;
            NewTarget();
        }

        /// <summary>
        /// Random point in design space, drawn from the shared _rng.
        /// </summary>
        private static void NewTarget()
            => _target2 = new Vector2(470f + (float)_rng.NextDouble() * 680f,
                                      250f + (float)_rng.NextDouble() * 430f);

        /// <summary>
        /// Only the first call per step counts, so a later finish on the same frame cannot
        /// overwrite the result. Scores are clamped to 0–1, and messages go by threshold: 0.7 gives
        /// "Good." and 0.3 gives "Sloppy.".
        /// </summary>
        private static void StepDone(float score, string msg = null)
        {
            if (_doneAt >= 0f) return;
            _score[_si] = Mathf.Clamp01(score);
            _doneAt = Time.unscaledTime;
            _stepMsg = msg ?? (score >= 0.85f ? "Perfect." : score >= 0.6f ? "Good." : score >= 0.4f ? "Okay." : "Sloppy.");
        }

        /// <summary>
        /// Ends the session without loading anything, since nothing was taken when it started.
        /// </summary>
        private static void CancelSteps()
        {
            StepsCleanup();
            Toast("Stopped. Nothing was used.");
        }

        /// <summary>
        /// Copies the session into locals, then calls StepsCleanup so the rig and camera are
        /// released before loading.
        /// </summary>
        private static void FinishSteps()
        {
            var st = _gSt;
            var r = _gR;
            int recipe = _gRecipe, n = _gN;
            float[] score = _score;
            bool burnt = _burnt;
            StepsCleanup();
            // A session ended before it finished has no station to load into.
            if (st == null) return;

            // Overall grade of the hands-on work, and what it does to quality.
            float avg = 0f;
            // Mean of all step scores. An empty array divides by 1 instead of 0.
            foreach (var s in score) avg += s;
            avg /= Mathf.Max(1, score.Length);
            // Burnt always gives -2. Otherwise, for example, scores 0.9, 0.8 and 0.95 average
            // 0.883 for +1, and 0.5 gives 0.
            int shift = burnt ? -2 : avg >= 0.85f ? 1 : avg < 0.45f ? -1 : 0;
            string fed = "";

            // Growing: PGR or fertilizer in the pockets feeds it, a step better.
            var pgr = IsGrow(st.Spec) ? FirstHave("pgr", "fertilizer") : null;
            // Growing stations get one more step when the pockets hold PGR or fertilizer, with PGR
            // tried first.
            if (pgr != null) shift++;

            // StepShift is set only for the duration of this Load and reset in finally, so it
            // never leaks into a later load, even if Load throws.
            StepShift = shift;
            int made;
            try { made = LabStations.Load(st, recipe, n); }
            finally { StepShift = 0; }
            // Load can still come back short if the pockets changed during the session; nothing is
            // fed then.
            if (made <= 0)
            {
                Toast("Not enough in your pockets for a batch.");
                return;
            }
            // One unit of the feed item is taken only after a successful load. A failed removal
            // keeps the load but drops the "fed with" note.
            if (pgr != null)
            {
                try
                {
                    LabInv.Inv.RemoveAmountOfItem(pgr, 1);
                    fed = ", fed with " + LabInv.ItemName(pgr);
                }
                catch { }
            }

            // Burnt takes the first message; the others go by the final shift, feed bonus
            // included.
            string how = burnt ? "Burnt it: quality down two steps." :
                     shift >= 2 ? "Great work: quality up two steps." :
                     shift == 1 ? "Clean work: quality up a step." :
                     (shift < 0 ? "Sloppy: quality down a step." : "Decent work: normal quality.");
            Toast(how + " Loaded " + made + " batch" + (made == 1 ? "" : "es") + " of " + r.Name + fed + ".");
        }

        /// <summary>
        /// Inverse of R: turns the screen mouse into design units. The scale is floored at 0.01 so
        /// the division stays finite.
        /// </summary>
        private static Vector2 MouseV()
        {
            var m = Ui.MousePos;
            return new Vector2((m.x - _ox) / Mathf.Max(0.01f, _s), (m.y - _oy) / Mathf.Max(0.01f, _s));
        }

        // --- the 3D rig the player is actually controlling -------------------

        private static GameObject _rig;
        /// <summary>
        /// Parts of the current rig. Which of them are set depends on the step kind, and KillRig
        /// nulls them all.
        /// </summary>
        private static Transform _vessel, _fill, _src, _stream, _line;
        private static Transform _spoon, _flame, _tube, _merc, _bandT, _slider, _zoneT;
        private static Transform _jar, _target, _pot, _surface;
        /// <summary>
        /// Becomes true once a pour has been held. Until then, letting go does not start the
        /// grading delay.
        /// </summary>
        private static bool _poured;

        // where work happens on the station, the way toward the viewer, and
        // sideways to that
        private static Vector3 _work, _fwd, _right;
        /// <summary>
        /// Height of the work surface that Place found, or its fallback height.
        /// </summary>
        private static float _top;
        /// <summary>
        /// True only after CamOn took over the camera, so CamOff restores it only in that case.
        /// </summary>
        private static bool _camOn;

        /// <summary>
        /// Colour for a step's contents. Words in the step title are checked first, then words in
        /// LabHost.Def.Title; the first match wins, and anything else is blue.
        /// </summary>
        private static Color Liquid(Step st)
        {
            string t = st.T.ToLowerInvariant();
            if (t.Contains("soil")) return new Color(0.33f, 0.22f, 0.14f);
            if (t.Contains("water")) return new Color(0.30f, 0.55f, 0.9f);
            if (t.Contains("sugar")) return new Color(0.93f, 0.92f, 0.88f);
            string rec = (LabHost.Def?.Title ?? "").ToLowerInvariant();
            if (rec.Contains("lsd")) return new Color(0.62f, 0.45f, 0.92f);
            if (rec.Contains("dmt")) return new Color(0.95f, 0.76f, 0.36f);
            if (rec.Contains("angel")) return new Color(0.86f, 0.87f, 0.95f);
            if (rec.Contains("poppy")) return new Color(0.36f, 0.20f, 0.10f);
            if (rec.Contains("tobacco")) return new Color(0.58f, 0.40f, 0.20f);
            if (rec.Contains("pill")) return new Color(0.55f, 0.75f, 0.95f);
            if (rec.Contains("roll")) return new Color(0.42f, 0.60f, 0.26f);
            if (rec.Contains("vape")) return new Color(0.95f, 0.70f, 0.22f);
            if (rec.Contains("edible")) return new Color(0.48f, 0.30f, 0.16f);
            if (rec.Contains("brew")) return new Color(0.86f, 0.56f, 0.16f);
            return new Color(0.40f, 0.60f, 0.90f);
        }

        // --- playing a step: one-time setup, then per-frame control -----------

        private static int _tickFrame = -1;
        /// <summary>
        /// One generator shared by target zones, 2D targets and 3D targets.
        /// </summary>
        private static System.Random _rng = new System.Random();

        /// <summary>
        /// Per-frame game logic of a session. Both Update and DrawSteps call it, and the frame
        /// guard keeps one frame from advancing it twice.
        /// </summary>
        private static void StepsTick()
        {
            if (_tickFrame == Time.frameCount) return;
            _tickFrame = Time.frameCount;
            // The rig is updated before the freeze check, so a frozen demo still shows its props.
            UpdateRig();
            if (_devFreeze) return;

            // Esc ends only the session. Update returns right after this tick, so the window
            // itself stays open.
            if (InputUtil.RawDown(KeyCode.Escape)) { CancelSteps(); return; }
            // The station object vanished mid-session; the session ends without loading.
            if (_gSt?.P?.Go == null) { StepsCleanup(); return; }

            // Delta capped at 0.1 s, so a 0.5 s hitch adds only 0.1 s to timers and fills.
            float dt = Mathf.Min(0.1f, Time.unscaledDeltaTime);

            // Between steps, let the result of the last one sink in.
            if (_doneAt >= 0f)
            {
                // The finished step's message stays for 0.9 s. Then the next step starts, or
                // FinishSteps runs after the last one.
                if (Time.unscaledTime - _doneAt > 0.9f)
                {
                    _si++;
                    if (_si >= _steps.Count) { FinishSteps(); return; }
                    ResetStep();
                    _stepMsg = null;
                }
                return;
            }

            var step = _steps[_si];
            bool held = InputUtil.MouseHeld(0);
            bool down = InputUtil.MouseDown(0);
            Vector2 m = MouseV();
            bool inArea = Area.Contains(m);
            _t += dt;

            switch (step.K)
            {
                case SK.Pour:
                    // Holding the mouse fills faster as the level rises: dv/dt = 0.22 + 0.12v, so
                    // reaching 0.7 from empty takes about 2.7 s. After a release the pour is
                    // graded 0.6 s later, and pressing again cancels that wait.
                    if (held) { _v += dt * (0.22f + _v * 0.12f); _poured = true; _released = -1f; }
                    else if (_poured) { if (_released < 0f) _released = Time.unscaledTime; else if (Time.unscaledTime - _released > 0.6f) Grade(step); }
                    // Reaching full ends the step at once with a score of 0.1.
                    if (_v >= 1f) { _v = 1f; StepDone(0.1f, "It overflowed."); return; }
                    break;

                case SK.Stir:
                {
                    // The mouse ray meets a level plane 0.16 above the work point. The offset from
                    // the pot's centre is clamped to 0.09, which is also where the spoon is drawn.
                    if (_pot != null)
                    {
                        Ray ray = MouseRay();
                        var plane = new Plane(Vector3.up, _work + Vector3.up * 0.16f);
                        float hitDist;
                        if (plane.Raycast(ray, out hitDist))
                        {
                            Vector3 got = ray.GetPoint(hitDist);
                            Vector3 pc = _work + Vector3.up * 0.16f;
                            Vector3 off = got - pc;
                            off.y = 0;
                            if (off.magnitude > 0.09f) off = off.normalized * 0.09f;
                            _spoonAt = pc + off;
                            // Within 0.025 of the centre no angle is read, and the previous angle
                            // is forgotten so the next sample starts fresh.
                            if (off.magnitude > 0.025f)
                            {
                                float ang = Mathf.Atan2(off.z, off.x);
                                if (!float.IsNaN(_lastAng))
                                {
                                    // DeltaAngle gives the shortest signed turn in degrees,
                                    // converted back to radians, so crossing ±π does not count as
                                    // a full circle.
                                    float d = Mathf.DeltaAngle(_lastAng * Mathf.Rad2Deg, ang * Mathf.Rad2Deg) * Mathf.Deg2Rad;
                                    float spd = Mathf.Abs(d) / Mathf.Max(0.001f, dt);
                                    // Turns of 1.5 rad or more in one frame are dropped instead of
                                    // counted.
                                    if (Mathf.Abs(d) < 1.5f)           // ignore a snap across the pot
                                    {
                                        _ang += Mathf.Abs(d);
                                        // Only movement faster than 0.5 rad/s counts as stirring;
                                        // 2–11 rad/s is the good speed.
                                        if (spd > 0.5f)
                                        {
                                            _stirAll += dt;
                                            if (spd >= 2f && spd <= 11f) _stirIn += dt;
                                        }
                                    }
                                }
                                _lastAng = ang;
                            }
                            else _lastAng = float.NaN;
                        }
                    }
                    // Done after A turns, for example 4 × 2π = 25.1 rad. The score is 0.35 plus
                    // 0.65 times the good-speed share, so 80% gives 0.87; with no timed stirring
                    // the score is 1.
                    if (_ang >= step.A * Mathf.PI * 2f)
                    { StepDone(_stirAll > 0f ? 0.35f + 0.65f * (_stirIn / _stirAll) : 1f); return; }
                    break;
                }

                case SK.Heat:
                {
                    // Hold time parsed from after the '|' in the hint. It stays 8 if parsing
                    // fails.
                    float holdFor = 8f;
                    try { holdFor = float.Parse(step.H.Substring(step.H.LastIndexOf('|') + 1),
                        System.Globalization.CultureInfo.InvariantCulture); } catch { }
                    // Perlin noise drifts the heat by up to ±0.09 per second, so it has to be
                    // corrected now and then.
                    float jitter = Mathf.PerlinNoise(Time.unscaledTime * 0.7f, 3.3f) - 0.5f;
                    // Heat rises 0.38 per second while the mouse is held and falls 0.26 per second
                    // otherwise, kept within 0 to 1.
                    _v += dt * (held ? 0.38f : -0.26f) + jitter * dt * 0.18f;
                    _v = Mathf.Clamp01(_v);
                    // The first 1.5 s are a warm-up and never count toward time in the green.
                    if (_t > 1.5f && _v >= step.A && _v <= step.B) _inBand += dt;
                    // More than 1.2 s above 0.94 burns the batch with a score of 0. Time spent
                    // below 0.94 drains _hot at the same rate, so short spikes are forgiven.
                    if (_v > 0.94f) { _hot += dt; if (_hot > 1.2f) { _burnt = true; StepDone(0f, "Burnt it!"); } }
                    else _hot = Mathf.Max(0f, _hot - dt);
                    // The step ends at hold time + 1.5 s. For example, 6 s in the green out of 8
                    // scores 0.75.
                    if (_t >= holdFor + 1.5f) { StepDone(_inBand / holdFor); return; }
                    break;
                }

                // A click counts as a hit when any collider along the mouse ray within 4 units,
                // triggers included, belongs to the current target. Targets keep their colliders
                // for this reason.
                case SK.Click:
                    if (down)
                    {
                        bool onIt = false;
                        try
                        {
                            foreach (var h in Physics.RaycastAll(MouseRay(), 4f, -1, QueryTriggerInteraction.Collide))
                                if (_target != null && h.transform == _target) { onIt = true; break; }
                        }
                        catch { }
                        if (onIt)
                        {
                            _hits++;
                            // A new target appears until the count is reached; the last one is
                            // removed instead.
                            if (_hits < (int)step.A) NewTarget3D(step);
                            else if (_target != null) { UnityEngine.Object.Destroy(_target.gameObject); _target = null; }
                        }
                        else _misses++;
                    }
                    if (_hits >= (int)step.A)
                    {
                        // Accuracy times speed plus 0.15. For example, with A = 5, five hits, two
                        // misses and 6 s: 5 / 6.2 = 0.806, speed 1.25 - 6 / 10 = 0.65, giving
                        // 0.524 + 0.15 = 0.674, which is "Good.".
                        StepDone(Mathf.Clamp01(_hits / Mathf.Max(1f, _hits + _misses * 0.6f)) *
                            Mathf.Clamp01(1.25f - _t / (step.A * 1.6f + 2f)) + 0.15f);
                        return;
                    }
                    break;

                case SK.Time:
                    // The marker travels 0.95 of the gauge per second and bounces at both ends.
                    _marker += _dir * dt * 0.95f;
                    if (_marker > 1f) { _marker = 1f; _dir = -1f; }
                    else if (_marker < 0f) { _marker = 0f; _dir = 1f; }
                    if (down)
                    {
                        float miss = Mathf.Abs(_marker - _zone);
                        // Full marks within 0.06 of the zone centre, falling to 0 at 0.36 away. A
                        // miss of 0.21 scores 1 - 0.15 / 0.30 = 0.5.
                        _pressSum += Mathf.Clamp01(1f - Mathf.Max(0f, miss - 0.06f) / 0.30f);
                        _presses++;
                        // The zone moves after every press, so the same timing cannot be repeated.
                        _zone = 0.15f + (float)_rng.NextDouble() * 0.7f;
                        if (_presses >= (int)step.A) { StepDone(_pressSum / _presses); return; }
                    }
                    break;

                case SK.Shake:
                {
                    // Horizontal mouse travel in design units adds up toward 5200. _shakeRecent is
                    // a smoothed speed that only drives the jar's rocking.
                    if (!float.IsNaN(_lastX))
                    {
                        float d = Mathf.Abs(m.x - _lastX);
                        _shake += d;
                        _shakeRecent = Mathf.Lerp(_shakeRecent, d / Mathf.Max(0.001f, dt) * 0.02f, 0.3f);
                    }
                    _lastX = m.x;
                    // Score is 1.3 - t / 9, clamped, plus 0.2. Done at 6 s, that is 0.633 + 0.2 =
                    // 0.833; StepDone caps it at 1.
                    if (_shake >= 5200f) StepDone(Mathf.Clamp01(1.3f - _t / 9f) + 0.20f);
                    break;
                }
            }
        }

        /// <summary>
        /// Full marks within 0.025 of the line, falling to 0 at 0.245 away. Stopping at 0.8 for a
        /// 0.7 line scores 1 - 0.075 / 0.22 = 0.659.
        /// </summary>
        private static void Grade(Step step)
        {
            float off = Mathf.Abs(_v - step.A);
            StepDone(Mathf.Clamp01(1f - Mathf.Max(0f, off - 0.025f) / 0.22f));
        }

        /// <summary>
        /// The key carries the RGBA hex, so each colour gets its own material. It returns null if
        /// FortifyApi.Mat throws, and Prim then leaves the primitive's default material.
        /// </summary>
        private static Material Mt(string k, Color c, float met = 0.1f, float sm = 0.5f)
        {
            string key = "ws_steps_" + k + "_" + ColorUtility.ToHtmlStringRGBA(c);
            try { return FortifyApi.Mat(key, c, met, sm); } catch { return null; }
        }

        /// <summary>
        /// Built once by GlassM and reused by every rig afterwards.
        /// </summary>
        private static Material _glassM;

        // Clear material for vessel and tube walls, with the liquid inside it.
        // A copy of the standard transparent material gets the colour and the
        // render order it needs; the original is never changed.
        private static Material GlassM()
        {
            // Returns the cached copy. When the source material is null nothing is cached, so
            // later calls try again.
            if (_glassM != null) return _glassM;
            var src = Mt("glass_t", new Color(0.80f, 0.88f, 0.95f), 0.1f, 0.95f);
            if (src == null) return null;
            var m = new Material(src);
            try
            {
                // Settings that a shader lacks are skipped or swallowed; the copy is cached either
                // way.
                if (m.HasProperty("_Surface")) m.SetFloat("_Surface", 1f);
                m.SetOverrideTag("RenderType", "Transparent");
                m.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
                m.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                m.SetInt("_ZWrite", 0);
                m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
                // 3000 is the usual transparent queue, so the glass is drawn after the opaque
                // props.
                m.renderQueue = 3000;
                Color c = new Color(0.80f, 0.88f, 0.95f, 0.22f);
                if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", c);
                if (m.HasProperty("_Color")) m.SetColor("_Color", c);
            }
            catch { }
            _glassM = m;
            return m;
        }
        /// <summary>
        /// Glow material keyed by name and colour, falling back to a plain Mt material if
        /// FortifyApi.Glow throws.
        /// </summary>
        private static Material Gl(string k, Color c)
        {
            try { return FortifyApi.Glow("ws_steps_glow_" + k + "_" + ColorUtility.ToHtmlStringRGBA(c), c); }
            catch { return Mt(k, c); }
        }

        /// <summary>
        /// Makes one rig part under _rig, so destroying _rig removes every part; _rig must already
        /// exist. Colliders are removed unless keepCol is set, shadows are turned off, and the
        /// default rotation faces _fwd.
        /// </summary>
        private static Transform Prim(PrimitiveType t, Vector3 pos, Vector3 scale, Material m,
            bool keepCol = false, Quaternion? rot = null)
        {
            var go = GameObject.CreatePrimitive(t);
            // Place skips renderers with this name, so rig parts never widen the station bounds.
            go.name = "WS_Step";
            if (!keepCol)
            {
                var col = go.GetComponent<Collider>();
                if (col != null) UnityEngine.Object.Destroy(col);
            }
            go.transform.SetParent(_rig.transform, true);
            go.transform.position = pos;
            go.transform.rotation = rot ?? Quaternion.LookRotation(_fwd, Vector3.up);
            go.transform.localScale = scale;
            var rend = go.GetComponent<Renderer>();
            if (rend != null) { if (m != null) rend.sharedMaterial = m; rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; }
            return go.transform;
        }

        /// <summary>Where on the station to do the work, and how high the top of it is.</summary>
        private static void Place(LabStations.Station st)
        {
            // Finds the work point and surface height for the rig from the station's renderers,
            // the viewer's position and a downward cast.
            var go = st.P.Go;
            // The model is drawn from its renderers; the placement collider
            // around it is thin and pokes through the floor, so it is not
            // where the work happens.
            var b = new Bounds(go.transform.position, Vector3.zero);
            // The bounds start as a point at the station's position and are replaced by the first
            // enabled renderer, so a station with no renderers works from that point.
            bool have = false;
            foreach (var rend in go.GetComponentsInChildren<Renderer>())
            {
                if (rend == null || !rend.enabled || ((UnityEngine.Object)rend).name == "WS_Step") continue;
                if (!have) { b = rend.bounds; have = true; }
                else b.Encapsulate(rend.bounds);
            }
            // where the viewer is: the camera, or the player when there is none
            Vector3 from = go.transform.position + go.transform.forward * 2f;
            // Main camera first, then the local player, then a point 2 units in front of the
            // station.
            try
            {
                var pc = Camera.main;
                if (pc != null) from = pc.transform.position;
                else { var lp = Player.Local; if (lp != null) from = lp.transform.position; }
            }
            catch { }
            // toward the viewer, kept flat
            _fwd = from - b.center;
            // Flattened, so the rig always stands upright whatever the camera's pitch.
            _fwd.y = 0;
            // If the viewer is within 0.1 horizontally of the centre, the station's own forward is
            // used instead.
            if (_fwd.sqrMagnitude < 0.01f) _fwd = go.transform.forward;
            _fwd.Normalize();
            // sideways relative to that, for lining things up
            _right = Vector3.Cross(Vector3.up, _fwd);

            // the half depth of the station along that way, and a spot a little
            // in from its near edge
            float half = Mathf.Abs(Vector3.Dot(b.extents, new Vector3(Mathf.Abs(_fwd.x), 0, Mathf.Abs(_fwd.z))));
            // Half depth along the view direction. With extents x 0.6 and z 0.3 seen along x, half
            // is 0.6, and the spot sits 0.4 toward the viewer from the centre, or at least 0.05.
            Vector3 spot = new Vector3(b.center.x, 0f, b.center.z) + _fwd * Mathf.Max(0.05f, half - 0.2f);

            // the height goes by what is actually there: the highest surface a
            // cast can see, not the top of the lumpy bounding box of a deco
            _top = float.NaN;
            // Casts down from 0.5 above the bounds through their full height. The highest
            // upward-facing hit on the station below base + 1.3 is taken as the surface.
            try
            {
                foreach (var h in Physics.RaycastAll(
                    new Vector3(spot.x, b.max.y + 0.5f, spot.z), Vector3.down, b.size.y + 1f, -1, QueryTriggerInteraction.Ignore))
                {
                    if (h.collider == null) continue;
                    if (!h.collider.transform.IsChildOf(go.transform)) continue;
                    if (h.point.y > b.min.y + 1.3f) continue;   // canopies, noticeboards
                    if (h.normal.y < 0.7f) continue;            // walls and legs
                    if (float.IsNaN(_top) || h.point.y > _top) _top = h.point.y;
                }
            }
            catch { }
            // With no usable surface, or one under 0.25 above the base, the rig goes 0.9 above the
            // base, just past the near edge.
            if (float.IsNaN(_top) || _top < b.min.y + 0.25f)
            {
                _top = b.min.y + 0.9f;
                spot = new Vector3(b.center.x, 0f, b.center.z) + _fwd * (half + 0.25f);
            }
            _work = new Vector3(spot.x, _top, spot.z);
        }

        /// <summary>
        /// Places the camera 0.8 toward the viewer and 0.55 above the work point, looking back at
        /// it. Anything solid in between pulls the camera closer, to no less than 0.45. Hits on the
        /// station itself and on roots named "Player" are ignored.
        /// </summary>
        private static void CamOn()
        {
            Vector3 eye = _work + Vector3.up * 0.10f, aim = _work + _fwd * 0.80f + Vector3.up * 0.55f;
            Quaternion rot;
            try
            {
                Vector3 d = aim - eye;
                float len = d.magnitude;
                foreach (var h in Physics.RaycastAll(eye + d / len * 0.25f, d / len, len - 0.25f, -1, QueryTriggerInteraction.Ignore))
                {
                    if (h.collider == null) continue;
                    if (_gSt?.P?.Go != null && h.collider.transform.IsChildOf(_gSt.P.Go.transform)) continue;
                    var root = h.collider.transform.root;
                    if ((((UnityEngine.Object)root)?.name ?? "").StartsWith("Player")) continue;
                    float dist = Vector3.Distance(eye, h.point) - 0.08f;
                    if (dist < len)
                    {
                        len = Mathf.Max(0.45f, dist);
                    }
                }
                // The camera point is moved along the same line to the shortened distance.
                aim = eye + d / d.magnitude * len;
            }
            catch { }
            // The rotation looks from the camera point toward the work point.
            rot = Quaternion.LookRotation(eye - aim, Vector3.up);
            try
            {
                var cam = PlayerSingleton<PlayerCamera>.Instance;
                // The camera is flagged as taken only when the instance exists. Free look is
                // turned off for the session.
                if (cam != null) { cam.OverrideTransform(aim, rot, 0.4f, false); cam.OverrideFOV(58f, 0.4f); cam.SetCanLook(false); _camOn = true; }
            }
            catch { }
        }

        /// <summary>
        /// Releases only a camera that CamOn took, over the same 0.4 s blend.
        /// </summary>
        private static void CamOff()
        {
            if (!_camOn) return; _camOn = false;
            try
            {
                var cam = PlayerSingleton<PlayerCamera>.Instance;
                if (cam != null)
                {
                    cam.StopTransformOverride(0.4f, true, true);
                    cam.StopFOVOverride(0.4f);
                }
            }
            catch { }
        }

        /// <summary>
        /// Destroys the rig and clears every part reference and list, so the next UpdateRig builds
        /// afresh.
        /// </summary>
        private static void KillRig()
        {
            if (_rig != null) { try { UnityEngine.Object.Destroy(_rig); } catch { } }
            _rig = null; _rigFor = -1;
            _flames.Clear(); _bubbles.Clear();
            _jar = _vessel = _fill = _src = _stream = _line = null;
            _spoon = _flame = _tube = _merc = _bandT = _slider = _zoneT = _surface = _pot = _target = null;
        }

        /// <summary>
        /// Ends a session however it stops: cancel, finish, closing the window or losing the
        /// station. It releases the rig and camera and clears _steps, which ends StepsActive.
        /// </summary>
        internal static void StepsCleanup()
        {
            KillRig();
            CamOff();
            _steps = null;
            _gSt = null;
            _devFreeze = false;
        }

        /// <summary>Builds the props and affordances for the current step.</summary>
        private static void BuildRig(Step step)
        {
            // Builds the props for one step from scratch. Place runs again each time, so every
            // step faces the current view.
            KillRig();
            if (_gSt?.P?.Go == null) return;
            Place(_gSt);

            _rig = new GameObject("WS_LabStepsRig");

            Color liq = Liquid(step);
            // Falls back to a plain glass-coloured material when the transparent copy cannot be
            // made.
            Material glass = GlassM() ?? Mt("glass", new Color(0.82f, 0.88f, 0.92f), 0.2f, 0.95f);
            Material steel = Mt("steel", new Color(0.55f, 0.57f, 0.6f), 0.85f, 0.6f);
            Material dark = Mt("dark", new Color(0.12f, 0.12f, 0.13f), 0.4f, 0.4f);
            Material liquid = Mt("liq", liq, 0.05f, 0.85f);
            Vector3 w = _work;

            switch (step.K)
            {
                case SK.Pour:
                case SK.Shake:
                    // Growing stations pour onto a flat bed. Soil comes from a bag and water from
                    // a can, with a green outline at the mark.
                    if (step.K == SK.Pour && IsGrow(_gSt.Spec))
                    {
                        // a growing bed: filled from above, with a line
                        // all round it at the mark
                        _bedPour = true;
                        // The bed fill is a thin slab that UpdateRig thickens with the level.
                        _fill = Prim(PrimitiveType.Cube, w + Vector3.up * 0.01f, new Vector3(0.5f, 0.002f, 0.3f), liquid);
                        // The mark sits where a fill of 0.12 × level reaches at level A, the same
                        // scale UpdateRig uses, so stopping at the line means _v ≈ A.
                        float aim = 0.01f + 0.12f * step.A;
                        var lineM = Gl("line", new Color(0.3f, 1f, 0.45f));
                        Prim(PrimitiveType.Cube, w + Vector3.up * aim + _fwd * 0.15f, new Vector3(0.52f, 0.006f, 0.006f), lineM);
                        Prim(PrimitiveType.Cube, w + Vector3.up * aim - _fwd * 0.15f, new Vector3(0.52f, 0.006f, 0.006f), lineM);
                        Prim(PrimitiveType.Cube, w + Vector3.up * aim + _right * 0.26f, new Vector3(0.006f, 0.006f, 0.3f), lineM);
                        Prim(PrimitiveType.Cube, w + Vector3.up * aim - _right * 0.26f, new Vector3(0.006f, 0.006f, 0.3f), lineM);
                        // a watering can for water, a bag for soil
                        bool water = step.T.ToLowerInvariant().Contains("water");
                        // The source hangs 0.42 up and 0.13 to the side; UpdateRig tilts it while
                        // pouring.
                        _src = Prim(water ? PrimitiveType.Cylinder : PrimitiveType.Cube,
                            w + Vector3.up * 0.42f + _right * 0.13f,
                            water ? new Vector3(0.1f, 0.08f, 0.1f) : new Vector3(0.14f, 0.2f, 0.07f),
                            water ? Mt("can", new Color(0.25f, 0.55f, 0.3f), 0.4f, 0.6f) : Mt("bag", new Color(0.45f, 0.33f, 0.2f)));
                        _stream = Prim(PrimitiveType.Cylinder, w + Vector3.up * 0.3f, new Vector3(0.018f, 0.1f, 0.018f), liquid);
                        // The stream stays hidden until the mouse is held.
                        _stream.gameObject.SetActive(false);
                        break;
                    }
                    _bedPour = false;
                    {
                        // vessel on the station, liquid level rising, pitcher above
                        _vessel = Prim(PrimitiveType.Cylinder, w + Vector3.up * 0.14f, new Vector3(0.17f, 0.14f, 0.17f), glass);
                        // Any other pour or shake uses a glass vessel on a steel base. Its fill
                        // rises 0.27 per unit of level, and a line ring sits at 0.01 + 0.27 × A.
                        Prim(PrimitiveType.Cylinder, w + Vector3.up * 0.004f, new Vector3(0.18f, 0.004f, 0.18f), steel);
                        _fill = Prim(PrimitiveType.Cylinder, w + Vector3.up * 0.01f, new Vector3(0.155f, 0.001f, 0.155f), liquid);
                        if (step.K == SK.Pour)
                        {
                            _line = Prim(PrimitiveType.Cylinder, w + Vector3.up * (0.01f + 0.27f * step.A),
                                new Vector3(0.2f, 0.003f, 0.2f), Gl("line", new Color(0.3f, 1f, 0.45f)));
                            bool soil = step.T.ToLowerInvariant().Contains("soil");
                            _src = Prim(soil ? PrimitiveType.Cube : PrimitiveType.Cylinder,
                                w + Vector3.up * 0.42f + _right * 0.13f,
                                soil ? new Vector3(0.14f, 0.2f, 0.07f) : new Vector3(0.07f, 0.1f, 0.07f),
                                soil ? Mt("bag", new Color(0.45f, 0.33f, 0.2f)) : Mt("bottle", Color.Lerp(liq, Color.white, 0.3f), 0.1f, 0.9f));
                            _stream = Prim(PrimitiveType.Cylinder, w + Vector3.up * 0.3f, new Vector3(0.018f, 0.1f, 0.018f), liquid);
                            _stream.gameObject.SetActive(false);
                        }
                        else // shaking: a closed jar
                        {
                            // For a shake the vessel becomes the jar. The lid and contents are
                            // parented to it so they rock with it.
                            _jar = _vessel;
                            var lid = Prim(PrimitiveType.Cylinder, w + Vector3.up * 0.30f, new Vector3(0.12f, 0.02f, 0.12f), dark);
                            lid.SetParent(_jar, true);
                            _fill.SetParent(_jar, true);
                        }
                        break;
                    }

                case SK.Stir:
                case SK.Heat:
                    // a pot, with a burner under it when heating
                    _pot = Prim(PrimitiveType.Cylinder, w + Vector3.up * 0.08f, new Vector3(0.24f, 0.08f, 0.24f), steel);
                    // Pot for stirring and heating, with a liquid disc near its rim.
                    _surface = Prim(PrimitiveType.Cylinder, w + Vector3.up * 0.155f, new Vector3(0.215f, 0.01f, 0.215f), liquid);
                    if (step.K == SK.Stir)
                    {
                        _spoon = Prim(PrimitiveType.Cylinder, w + Vector3.up * 0.30f,
                            new Vector3(0.018f, 0.16f, 0.018f), Mt("wood", new Color(0.6f, 0.45f, 0.28f)));
                        // The spoon starts a little off centre, at the height of the stir plane.
                        _spoonAt = w + Vector3.up * 0.16f + _right * 0.06f;
                    }
                    else
                    {
                        // A heat step adds a burner plate and six flames in a ring of radius
                        // 0.075.
                        Prim(PrimitiveType.Cylinder, w - Vector3.up * 0.01f, new Vector3(0.27f, 0.015f, 0.27f), dark);
                        for (int i = 0; i < 6; i++)
                        {
                            float a = i / 6f * Mathf.PI * 2f;
                            _flames.Add(Prim(PrimitiveType.Capsule, w + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * 0.075f + Vector3.up * 0.01f,
                                new Vector3(0.03f, 0.03f, 0.03f), Gl("flame", new Color(1f, 0.55f, 0.15f))));
                        }
                        // a standing tube with the allowed band marked on it
                        Vector3 tubeAt = w + _right * 0.30f + Vector3.up * 0.20f;
                        // A thermometer tube spanning 0.2 above and below its centre. The band
                        // covers A..B on that scale: for 0.45..0.64 it is centred 0.018 above the
                        // middle and 0.076 tall, and a red mark near the top shows where heat
                        // burns.
                        _tube = Prim(PrimitiveType.Cylinder, tubeAt, new Vector3(0.035f, 0.20f, 0.035f), glass);
                        _bandT = Prim(PrimitiveType.Cylinder, tubeAt + Vector3.up * (-0.2f + 0.4f * (step.A + step.B) * 0.5f),
                            new Vector3(0.05f, 0.2f * (step.B - step.A), 0.05f), Gl("band", new Color(0.3f, 1f, 0.45f, 1f)));
                        Prim(PrimitiveType.Cylinder, tubeAt + Vector3.up * 0.19f, new Vector3(0.05f, 0.012f, 0.05f),
                            Gl("hot", new Color(1f, 0.2f, 0.15f)));
                        _merc = Prim(PrimitiveType.Cylinder, tubeAt - Vector3.up * 0.2f, new Vector3(0.02f, 0.001f, 0.02f), Gl("merc", new Color(0.95f, 0.25f, 0.2f)));
                        // Five bubbles, hidden until UpdateRig turns them on near the band.
                        for (int i = 0; i < 5; i++)
                        {
                            var b = Prim(PrimitiveType.Sphere, w, Vector3.one * 0.02f, Mt("bub", Color.Lerp(liq, Color.white, 0.5f)));
                            b.gameObject.SetActive(false);
                            _bubbles.Add(b);
                        }
                    }
                    break;

                case SK.Click:
                    // a tray that fills as the spots are hit
                    _vessel = Prim(PrimitiveType.Cube, w + Vector3.up * 0.02f - _fwd * 0.12f, new Vector3(0.32f, 0.04f, 0.2f), steel);
                    // A tray whose fill widens from one side as targets are hit.
                    _fill = Prim(PrimitiveType.Cube, w + Vector3.up * 0.042f - _fwd * 0.12f, new Vector3(0.001f, 0.004f, 0.18f), liquid);
                    NewTarget3D(step);
                    break;

                case SK.Time:
                {
                    // the zone and a marker sliding back and forth along a gauge
                    var rail = Prim(PrimitiveType.Cube, w + Vector3.up * 0.03f, new Vector3(0.5f, 0.03f, 0.05f), dark);
                    // Gauge, green zone and slider with a knob. UpdateRig moves the zone and
                    // slider across ±0.22 of the 0.5-wide rail.
                    _zoneT = Prim(PrimitiveType.Cube, w + Vector3.up * 0.05f, new Vector3(0.07f, 0.012f, 0.06f),
                        Gl("zone", new Color(0.3f, 1f, 0.45f)));
                    _slider = Prim(PrimitiveType.Cube, w + Vector3.up * 0.09f, new Vector3(0.03f, 0.10f, 0.07f), steel);
                    Prim(PrimitiveType.Cylinder, w + Vector3.up * 0.16f, new Vector3(0.05f, 0.02f, 0.05f), Mt("knob", new Color(0.8f, 0.15f, 0.12f))).SetParent(_slider, true);
                    break;
                }
            }
            // Recorded last. If the station object is gone early on, _rig stays null and UpdateRig
            // stops.
            _rigFor = _si;
        }

        /// <summary>
        /// Replaces the click target at a random point up to 0.22 to either side and 0.02–0.16
        /// toward the viewer. It keeps its collider so the mouse ray can hit it.
        /// </summary>
        private static void NewTarget3D(Step step)
        {
            if (_rig == null) return;
            if (_target != null) { try { UnityEngine.Object.Destroy(_target.gameObject); } catch { } }
            Vector3 at = _work + _right * ((float)_rng.NextDouble() * 0.44f - 0.22f) +
                _fwd * ((float)_rng.NextDouble() * 0.14f + 0.02f) + Vector3.up * 0.03f;
            _target = Prim(PrimitiveType.Sphere, at, new Vector3(0.05f, 0.035f, 0.05f),
                Gl("target", Color.Lerp(Liquid(step), Color.white, 0.15f)), true);
        }

        /// <summary>
        /// The mouse y is flipped against Screen.height before ScreenPointToRay, which counts from
        /// the bottom. With no main camera, a ray from the origin along +z is returned.
        /// </summary>
        private static Ray MouseRay()
        {
            var m = Ui.MousePos;
            var c = Camera.main;
            if (c == null) return new Ray(Vector3.zero, Vector3.forward);
            return c.ScreenPointToRay(new Vector3(m.x, Screen.height - m.y, 0f));
        }

        /// <summary>
        /// Spoon point on the stir plane, set by StepsTick and read by UpdateRig.
        /// </summary>
        private static Vector3 _spoonAt;

        private static void UpdateRig()
        {
            if (!StepsActive) return;
            var step = _steps[Mathf.Min(_si, _steps.Count - 1)];
            // Rebuilds when the step changes. The camera is taken only once per session.
            if (_rig == null || _rigFor != _si) { BuildRig(step); if (!_camOn) CamOn(); }
            if (_rig == null) return;

            Vector3 w = _work;
            float t = Time.unscaledTime;
            // Once the step is done, held reads false, so the pouring pose and stream stop.
            bool held = InputUtil.MouseHeld(0) && _doneAt < 0f;

            switch (step.K)
            {
                case SK.Pour:
                {
                    // The fill height follows _v on the same scale as the line: 0.12 for beds and
                    // 0.27 for vessels, scaled down to match each primitive's size.
                    float fillv = (_bedPour ? 0.12f : 0.27f) * Mathf.Clamp01(_v);
                    if (_bedPour)
                    {
                        _fill.position = w + Vector3.up * (0.01f + fillv * 0.5f);
                        _fill.localScale = new Vector3(0.5f, Mathf.Max(0.002f, fillv), 0.3f);
                    }
                    else
                    {
                        _fill.position = w + Vector3.up * (0.01f + fillv * 0.5f);
                        _fill.localScale = new Vector3(0.155f, Mathf.Max(0.001f, fillv * 0.5f), 0.155f);
                    }
                    // The source tips to 115° while pouring and back to 15°, eased at 8 per
                    // second.
                    float tilt = held ? 115f : 15f;
                    _src.rotation = Quaternion.Slerp(_src.rotation,
                        Quaternion.AngleAxis(tilt, _fwd) * Quaternion.LookRotation(_fwd, Vector3.up),
                        Time.unscaledDeltaTime * 8f);
                    Vector3 mouth = _src.position + _src.up * 0.10f;
                    // The stream runs from level with the source's mouth down to the fill surface,
                    // centred between them.
                    _stream.gameObject.SetActive(held);
                    if (held)
                    {
                        Vector3 top = w + Vector3.up * (0.01f + fillv);
                        Vector3 d = new Vector3(w.x, mouth.y, w.z);
                        _stream.position = (d + top) * 0.5f;
                        _stream.localScale = new Vector3(0.016f, Mathf.Max(0.01f, (d.y - top.y) * 0.5f), 0.016f);
                    }
                    break;
                }
                case SK.Shake:
                {
                    // The jar rocks only as much as recent shaking warrants; at rest it settles.
                    float rock = Mathf.Sin(t * 38f) * 0.02f * Mathf.Clamp01(_shakeRecent * 0.02f);
                    _jar.position = w + Vector3.up * 0.14f + _right * rock;
                    _jar.rotation = Quaternion.AngleAxis(rock * 400f, _fwd) * Quaternion.LookRotation(_fwd, Vector3.up);
                    // the layers settle back out while the jar is still
                    float still = Mathf.Clamp01(_shake / 5200f);
                    // The contents wobble less as total shaking nears 5200.
                    _fill.localScale = new Vector3(0.155f, 0.06f + 0.02f * Mathf.Sin(t * 20f) * (1 - still), 0.155f);
                    break;
                }
                case SK.Stir:
                {
                    _spoon.position = _spoonAt + Vector3.up * 0.10f;
                    // The spoon leans toward its offset from the pot's centre.
                    _spoon.rotation = Quaternion.LookRotation(_fwd, (Vector3.up + (_spoonAt - (w + Vector3.up * 0.16f)) * 2f).normalized);
                    float total01 = Mathf.Clamp01(_ang / (step.A * Mathf.PI * 2f));
                    var rend = _surface.GetComponent<Renderer>();
                    // The surface darkens as stirring nears its total. Each new colour is a new
                    // cached material from Mt.
                    if (rend != null) rend.sharedMaterial = Mt("liq", Color.Lerp(Liquid(step), Liquid(step) * 0.6f + new Color(0.1f, 0.08f, 0.05f), total01), 0.05f, 0.85f);
                    _surface.rotation = Quaternion.AngleAxis(_ang * Mathf.Rad2Deg * 0.5f, Vector3.up) *
                        Quaternion.LookRotation(_fwd, Vector3.up);
                    break;
                }
                case SK.Heat:
                {
                    for (int i = 0; i < _flames.Count; i++)
                    {
                        // Flame height follows the heat with a per-flame flicker, and the base
                        // stays on the burner.
                        float h = (0.02f + 0.11f * _v) * (0.8f + 0.2f * Mathf.Sin(t * 13f + i * 1.7f));
                        _flames[i].localScale = new Vector3(0.03f, h, 0.03f);
                        _flames[i].position = new Vector3(_flames[i].position.x, w.y + 0.005f + h * 0.5f, _flames[i].position.z);
                    }
                    float lvl = 0.40f * Mathf.Clamp01(_v);
                    // The mercury grows from the bottom of the tube, 0.40 at full heat, on the
                    // band's scale.
                    _merc.position = w + _right * 0.30f + Vector3.up * (0f + lvl * 0.5f);
                    _merc.localScale = new Vector3(0.02f, Mathf.Max(0.001f, lvl * 0.5f), 0.02f);
                    for (int i = 0; i < _bubbles.Count; i++)
                    {
                        // Bubbles show once the heat passes 90% of the band's low end, and swell
                        // 1.8 times above 0.94.
                        bool on = _v > step.A * 0.9f;
                        _bubbles[i].gameObject.SetActive(on);
                        if (on)
                        {
                            float life = ((t * (0.8f + _v * 2f) + i * 0.37f) % 1f);
                            float ang = i * 2.1f + t * 0.3f;
                            _bubbles[i].position = w + Vector3.up * 0.16f +
                                new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * 0.05f * (float)((i % 3) + 1) * 0.6f +
                                Vector3.up * life * 0.02f;
                            _bubbles[i].localScale = Vector3.one * (0.012f + 0.010f * life) * (_v > 0.94f ? 1.8f : 1f);
                        }
                    }
                    break;
                }
                case SK.Click:
                {
                    // The tray fills in proportion to hits out of A, growing from one side.
                    float frac = Mathf.Clamp01(_hits / Mathf.Max(1f, step.A));
                    _fill.localScale = new Vector3(Mathf.Max(0.001f, 0.30f * frac), 0.004f + 0.020f * frac, 0.18f);
                    _fill.position = _vessel.position + Vector3.up * (0.022f + 0.010f * frac) - _right * (0.15f - 0.15f * frac);
                    if (_target != null) _target.localScale = new Vector3(0.05f, 0.035f, 0.05f) * (1f + 0.12f * Mathf.Sin(t * 6f));
                    break;
                }
                case SK.Time:
                    // Zone and slider move across ±0.22 of the rail as zone and marker go from 0
                    // to 1.
                    _zoneT.position = w + Vector3.up * 0.05f + _right * (-0.22f + 0.44f * _zone);
                    _slider.position = w + Vector3.up * 0.09f + _right * (-0.22f + 0.44f * _marker);
                    break;
            }
        }

        // --- drawing the step panel and the setup on screen -------------------

        private static int _recScroll;
        /// <summary>
        /// Station the scroll position was last set for; a different station resets the scroll in
        /// Draw.
        /// </summary>
        private static LabStations.Station _recFor;
        /// <summary>
        /// Frame and time when Show ran, read by Update's grace checks.
        /// </summary>
        private static int _openedFrame;
        private static float _openedAt;
        /// <summary>
        /// Smoothed shaking speed, used only for the jar's rocking.
        /// </summary>
        private static float _shakeRecent;
        /// <summary>
        /// Chosen in BuildRig, it tells UpdateRig which pour fill scale to use.
        /// </summary>
        private static bool _bedPour;
        /// <summary>
        /// Set by DevDemo to hold a step in place and cleared by StepsCleanup and DevComplete.
        /// While set, StepsTick updates the rig but reads no input.
        /// </summary>
        private static bool _devFreeze;

        /// <summary>
        /// Ticks the session before drawing. The tick can finish or cancel the session, so
        /// StepsActive is checked again.
        /// </summary>
        private static void DrawSteps(StationSpec spec)
        {
            StepsTick();
            if (!StepsActive) return;
            var step = _steps[Mathf.Min(_si, _steps.Count - 1)];

            Ui.Fill(R(220f, 0f, 800f, 92f), new Color(0.05f, 0.055f, 0.06f, 0.72f));
            Label(236f, 6f, 600f, 30f, spec.Name.ToUpperInvariant() + "  -  STEP " +
                (_si + 1) + " OF " + _steps.Count, 15, Head);
            Label(236f, 32f, 760f, 30f, step.T, 22, Color.white);
            string hint = step.H;
            int split = hint.LastIndexOf('|');
            // Drops the '|' and hold time from a heat hint before showing it.
            if (split >= 0) hint = hint.Substring(0, split);
            Label(236f, 62f, 760f, 24f, hint, 14, Sub, TextAnchor.MiddleLeft, false);
            if (Button(1030f, 8f, 120f, 34f, "Stop (Esc)", Steel, true, 14)) { CancelSteps(); return; }

            string meter = null;
            switch (step.K)
            {
                case SK.Click: meter = _hits + " / " + (int)step.A; break;
                case SK.Time: meter = _presses + " / " + (int)step.A; break;
                case SK.Stir: meter = Mathf.RoundToInt(Mathf.Clamp01(_ang / (step.A * Mathf.PI * 2f)) * 100) + "%"; break;
                case SK.Shake: meter = Mathf.RoundToInt(Mathf.Clamp01(_shake / 5200f) * 100) + "%"; break;
                case SK.Heat:
                {
                    float dur = 8f;
                    try { dur = float.Parse(step.H.Substring(step.H.LastIndexOf('|') + 1),
                        System.Globalization.CultureInfo.InvariantCulture); } catch { }
                    bool on = _v >= step.A && _v <= step.B;
                    // Counts down from hold time + 1.5 s, the same end point StepsTick uses.
                    meter = Mathf.Max(0f, dur + 1.5f - _t).ToString("0.0") + " s  " +
                        (_v > 0.94f ? "TOO HOT!" : on ? "in the green" : _v < step.A ? "too cool" : "too hot");
                    break;
                }
            }
            if (meter != null) Label(1030f, 50f, 190f, 34f, meter, 16, Color.white);

            // Messages starting with "Burnt", "It over" or "Sloppy" are red; all others are green.
            if (_stepMsg != null)
                Label(220f, 790f, 800f, 50f, _stepMsg, 26,
                    _stepMsg.StartsWith("Burnt") || _stepMsg.StartsWith("It over") || _stepMsg.StartsWith("Sloppy") ? Bad : Good,
                    TextAnchor.MiddleCenter);
        }

        /// <summary>Opens the hands-on session at a step as if the player had
        /// just loaded that batch, with that step in progress, and holds it there.</summary>
        internal static string DevDemo(string station, int recipe, int step, float prog)
        {
            // Finds the first placed station whose name contains the text, ignoring case, opens
            // the window on it if needed, and builds its session directly, without the pocket
            // checks LoadByHand makes.
            var st = LabStations.All.Find(x => x.P?.Go != null && x.Spec != null &&
                x.Spec.Name.IndexOf(station, StringComparison.OrdinalIgnoreCase) >= 0);
            if (st == null) return "no placed station " + station;
            if (!Open) Show(st);
            _st = st;
            recipe = Mathf.Clamp(recipe, 0, st.Spec.Recipes.Length - 1);
            _sel = recipe;
            var r = st.Spec.Recipes[recipe];
            _steps = StepsFor(st.Spec, r);
            _score = new float[_steps.Count];
            _gSt = st; _gRecipe = recipe; _gN = 1; _gR = r;
            _burnt = false;
            _soil = IsGrow(st.Spec) ? "soil" : null;
            _stepMsg = null;
            _si = Mathf.Clamp(step, 0, _steps.Count - 1);
            // Steps before the chosen one count as done at 0.90.
            for (int i = 0; i < _si; i++) _score[i] = 0.90f;
            ResetStep();
            var s = _steps[_si];
            // Puts the chosen step at fraction prog of its progress. For example, a stir with prog
            // 0.5 and A = 4 starts at 4π rad.
            switch (s.K)
            {
                case SK.Pour: _v = prog; _poured = true; break;
                case SK.Stir: _ang = prog * s.A * Mathf.PI * 2f; _stirAll = 1f; _stirIn = 0.9f; break;
                case SK.Heat: _v = prog; _t = 3f; break;
                case SK.Click: _hits = (int)(prog * s.A); break;
                case SK.Time: _marker = prog; _presses = (int)(prog * s.A); break;
                case SK.Shake: _shake = prog * 5200f; break;
            }
            _devFreeze = true;
            // Forces a rebuild so the rig matches the seeded step.
            _rigFor = -1;
            return st.Spec.Name + " / " + r.Name + ": step " + (_si + 1) + " of " + _steps.Count + ": " + s.T;
        }

        /// <summary>Finishes the open hands-on session as if every step had been
        /// done at the given score.</summary>
        internal static string DevComplete(float score)
        {
            // Gives every step the same score and finishes. A score of 0 or less counts as burnt.
            if (!StepsActive) return "no steps open";
            _devFreeze = false;
            for (int i = 0; i < _score.Length; i++) _score[i] = score;
            _burnt = score <= 0f;
            var st = _gSt;
            // Queue length is read before loading so the returned text can show the change.
            int q0 = st.Queue.Count;
            FinishSteps();
            return "queue " + q0 + " -> " + st.Queue.Count + (st.Queue.Count > 0 ? " last q " + st.Queue[st.Queue.Count - 1] : "") + " | " + _toast;
        }

        /// <summary>
        /// Ends any session, frozen or not, with no load.
        /// </summary>
        internal static string DevUnfreeze()
        { StepsCleanup(); return "ok"; }
    }
}
