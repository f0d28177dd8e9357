/*
 * Draws the station window each frame, and Update polls the keys on its own to close it. Show and
 * Close set and clear the shared static state and switch input suppression on and off. Load
 * buttons go through LoadByHand. It either loads straight away through LabStations.Load or, with
 * hands-on on, starts a run of mini-steps played on a temporary 3D rig set on the station, with
 * the camera brought in close. During a run, StepsTick reads the mouse once a frame, UpdateRig
 * moves the props and DrawSteps replaces the main window. FinishSteps then turns the average score
 * into a quality shift that StepShift carries through the load, so only one window and one run
 * exist at a time.
 */
using System;
using System.Collections.Generic;
using MelonLoader;
using UnityEngine;
using DP_LsdLab.ElleFen;
using DP_LsdLab.ZenroLix;

namespace DP_LsdLab.DordeTia
{
    // The station window: pick a recipe and load batches from your own pockets, see what it is working on, and
    // give the whole thing to a worker.
    internal static class LabScreen
    {
        /// <summary>
        /// The same name goes to FortifyApi.OpenMenu in Show and to CloseMenu in Close, so both
        /// calls must keep using this one constant.
        /// </summary>
        private const string MenuName = "DordeTiacreen";
        /// <summary>
        /// Set by Show and cleared by Close. Draw and Update return at once while it is false, and
        /// Show ignores a second open while it is true.
        /// </summary>
        public static bool Open;
        /// <summary>
        /// The station being shown, null once closed. Update closes the window as soon as this
        /// station's game object is gone.
        /// </summary>
        private static LabStations.Station _st;
        /// <summary>
        /// Index of the chosen recipe in the station's recipe list. Draw clamps it before reading
        /// the list, so a stale value shows the nearest end of the list rather than failing.
        /// </summary>
        private static int _sel;
        private static int _recScroll;          // first recipe shown: a lab can have more than five
        private static LabStations.Station _recFor; // which station the scroll and selection belong to
        private static int _openedFrame;        // see Update(): the key that opened the window must not close it the same frame
        private static float _openedAt = 0f;    // realtime when it opened; Update ignores the use key until a moment after
        private static int _closeAt = -1;       // Esc closes a few frames later rather than at once
        private static float _s = 1f;           // window scale: fits any monitor
        private static float _ox, _oy;          // where the window's top left corner is, in screen pixels
        /// <summary>
        /// Realtime until which the toast is drawn. Toast sets it five seconds ahead of the moment
        /// the message was set.
        /// </summary>
        private static float _toastUntil;
        private static string _toast;
        /// <summary>
        /// Cached button texts for the worker and the two shelves, refreshed from LabWorkers at
        /// most every half second. They start empty, so the buttons draw blank until the first
        /// lookup.
        /// </summary>
        private static string _wLabel = "", _sLabel = "", _oLabel = "";
        private static float _labelsAt;         // when the three shelf/worker boxes were last looked up
        // The colours.
        private static readonly Color Bg = new Color(0.055f, 0.06f, 0.065f, 0.97f);
        /// <summary>
        /// Returned by Accent. It tints the selected recipe row, the main load button, the progress
        /// bar and the output icon's fallback square.
        /// </summary>
        private static readonly Color GameBlue = new Color(0.22f, 0.47f, 0.86f);
        private static readonly Color Row = new Color(0.12f, 0.13f, 0.14f, 1f);
        private static readonly Color Sub = new Color(0.70f, 0.72f, 0.75f);
        private static readonly Color Head = new Color(0.64f, 0.68f, 0.74f);
        private static readonly Color Dim = new Color(0.20f, 0.21f, 0.22f);
        private static readonly Color Steel = new Color(0.27f, 0.29f, 0.32f);
        /// <summary>
        /// Good and Bad colour the "you have" counts, the step grade messages and the status lines,
        /// depending on whether things are going well.
        /// </summary>
        private static readonly Color Good = new Color(0.45f, 0.85f, 0.5f);
        private static readonly Color Bad = new Color(0.95f, 0.45f, 0.4f);
        private static readonly Color Gold = new Color(0.95f, 0.75f, 0.3f);
        // Whether loading by hand walks through the steps. Read on each use so flipping it applies at once.
        internal static MelonPreferences_Entry<bool> HandsOnPref;
        // The quality shift the finished steps give the batches being loaded; 0 outside of that load.
        internal static int StepShift;
        /// <summary>
        /// A property rather than a field, so every accent use reads the one colour it returns.
        /// </summary>
        private static Color Accent { get { return GameBlue; } }

        /// <summary>
        /// Opens on a station unless a window is already open or the station is null. A second Show
        /// while open is ignored rather than switching stations.
        /// </summary>
        public static void Show(LabStations.Station st)
        {
            if (Open || st == null)
            {
                return;
            }
            Open = true;
            _st = st;
            // A pending Esc close and any old toast are dropped, and _labelsAt is zeroed so the
            // first Draw looks up the worker and shelf labels at once.
            _closeAt = -1;
            _toast = null;
            _labelsAt = 0;
            // Open on what it is already (or last) making, so nobody hunts for their own recipe.
            _sel = st.Queue.Count > 0 ? st.Recipe : Mathf.Clamp(st.Recipe, 0, Math.Max(0, st.Spec.Recipes.Length - 1));
            _openedFrame = Time.frameCount;
            _openedAt = Time.unscaledTime;
            // Registers the menu under MenuName. Close closes the same name.
            FortifyApi.OpenMenu(MenuName);
            // Our own mouse and keys only while this is open.
            InputUtil.Suppressed = true;
            // Any exception from FortifyApi.Typing is swallowed so opening still completes. Close
            // makes the matching Typing(false) call the same way.
            try { FortifyApi.Typing(true); } catch { }
        }
        /// <summary>
        /// Does nothing unless open, so calling it twice is harmless. Running hands-on steps are
        /// torn down first, so the rig and the camera override go away with the window.
        /// </summary>
        public static void Close()
        {
            if (Open)
            {
                LabScreen.StepsCleanup();
                Open = false;
                _closeAt = -1;
                _st = null;
                // Suppression set in Show is lifted here. This is the only place in this class
                // that turns it off.
                InputUtil.Suppressed = false;
                try { FortifyApi.Typing(false); } catch { }
                FortifyApi.CloseMenu(MenuName);
            }
        }

        // Poll the keys: draws run inside Fortify's own IMGUI pass, where Input reads are not reliable.
        public static void Update()
        {
            if (!Open)
            {
                return;
            }
            // The station or its game object has gone, for example after being picked up or
            // destroyed, so the window shuts itself.
            if (_st?.P?.Go == null)
            {
                Close();
                return;
            }
            // While a run is active the step logic owns Esc and the mouse, and the normal close
            // keys below are not read at all.
            if (StepsActive)
            {
                // Draw also calls StepsTick through DrawSteps. StepsTick's own frame check makes
                // the second call in the same frame do nothing.
                StepsTick();
                return;
            }
            if (_closeAt >= 0)
            {
                // Esc was pressed: finish a few frames later.
                if (Time.frameCount >= _closeAt)
                {
                    Close();
                }
                return;
            }
            // The press that opened the window must not close it again the same frame.
            if (Time.frameCount - _openedFrame >= 2)
            {
                // Esc only schedules the close three frames ahead. Until then the branch above
                // returns early every frame, so no other key is read.
                if (InputUtil.RawDown(KeyCode.Escape))
                {
                    _closeAt = Time.frameCount + 3;
                }
                else if (Time.unscaledTime - _openedAt > 0.3f && InputUtil.RawDown(FortifyApi.UseKey))
                {
                    Close();
                }
            }
        }

        /// <summary>
        /// Replaces any message already showing. Draw prints it at the foot of the window until
        /// five realtime seconds have passed.
        /// </summary>
        static void Toast(string s)
        {
            _toast = s;
            _toastUntil = Time.unscaledTime + 5f;
        }

        // Design units (1240 x 900): the window scales as one, centred, so every screen looks the same.
        static Rect R(float x, float y, float w, float h)
        {
            // With _s = 0.5 and _ox = 340, design x 28 lands at pixel 354 and a width of 330
            // becomes 165 pixels.
            return new Rect(_ox + x * _s, _oy + y * _s, w * _s, h * _s);
        }
        /// <summary>
        /// Font sizes scale with the window but never drop below 9. Size 14 at scale 0.5 gives 7,
        /// which is raised to 9.
        /// </summary>
        static int F(int size) { return Mathf.Max(9, Mathf.RoundToInt(size * _s)); }
        static void Label(float x, float y, float w, float h, string text, int size, Color c,
                          TextAnchor a = TextAnchor.MiddleLeft, bool bold = true)
        {
            // Every label goes through R and F, so text moves and scales with the window like the
            // boxes around it.
            Ui.Text(R(x, y, w, h), text, F(size), c, a, bold, true);
        }
        // One button: hover lifts, disabled fades, and the click is the only way to trigger it.
        static bool Button(float x, float y, float w, float h, string label, Color col, bool enabled = true, int size = 16, bool selected = false)
        {
            Rect r = R(x, y, w, h);
            bool hot = enabled && Ui.Hover(r);
            // A disabled button is drawn in Dim whatever colour it was given. Hover mixes the
            // given colour 18% toward white.
            Color c = !enabled ? Dim : (hot ? Color.Lerp(col, Color.white, 0.18f) : col);
            Ui.Fill(r, c);
            if (label != null)
            {
                Ui.Text(r, label, F(size), enabled ? Color.white : new Color(0.5f, 0.5f, 0.52f), TextAnchor.MiddleCenter, true, true);
            }
            // A click is reported only when the button is enabled, so a disabled button draws but
            // its action can never run.
            return enabled && Ui.Click(r);
        }
        /// <summary>
        /// Draws a dark square, then the sprite's texture inset by 2 units. If the sprite or its
        /// texture is missing, or reading them throws, a centred half-size square in the fallback
        /// colour is drawn instead.
        /// </summary>
        static void Icon(float x, float y, float size, Sprite sp, Color fallback)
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
        /// Rounds to whole minutes and treats negative values as 0. 59.6 gives "1 h", 135 gives "2
        /// h 15 min" and 42 gives "42 min".
        /// </summary>
        public static string Dur(float minutes)
        {
            int total = Mathf.Max(0, Mathf.RoundToInt(minutes));
            if (total >= 60)
            {
                int h = total / 60;
                total %= 60;
                return total == 0 ? h + " h" : h + " h " + total + " min";
            }
            return total + " min";
        }

        /// <summary>
        /// Draws the whole window on every call and handles its clicks in the same pass, so each
        /// button's action runs inside drawing. During a hands-on run it draws only the step strip.
        /// </summary>
        public static void Draw()
        {
            if (!Open || _st == null)
            {
                return;
            }
            LabStations.Station st = _st;
            StationSpec spec = st.Spec;
            // Scale to whichever screen it is on: fit the window to the screen, height and width both,
            // between half and twice its design size.
            _s = Mathf.Clamp(Mathf.Min(Screen.height / 1080f, Screen.width / 1920f) * 1.1f, 0.5f, 2f);
            // Centres the 1240 x 900 design. On a 1920 x 1080 screen _s is 1.1, so the window is
            // 1364 x 990 pixels with its corner at (278, 45).
            _ox = (Screen.width - 1240f * _s) / 2f;
            _oy = (Screen.height - 900f * _s) / 2f;
            if (StepsActive)
            {
                // DrawSteps also ticks the run, so a run keeps advancing even on frames where
                // Update has not run.
                DrawSteps(spec);   // its own window for the run: the main one is not where the work happens
                return;
            }
            Ui.Fill(R(0, 0, 1240, 900), Bg);

            Label(28, 16, 800, 44, spec.Name.ToUpperInvariant(), 30, Color.white);
            Label(28, 56, 1000, 22,
                 LabHost.Def.Title + ". Load batches from your pockets or give it to a worker. It runs in game time and keeps what it makes until you take it.",
                14, Sub, TextAnchor.MiddleLeft, false);
            // Returning right after Close means nothing else is drawn or clicked in this pass once
            // the window is shut.
            if (Button(1080, 18, 132, 40, "Close (Esc)", Steel, true, 15))
            {
                Close();
                return;
            }

            // ---------------- recipes: a list with pictures on the left ----------------
            Label(28, 96, 330, 24, "RECIPES", 14, Head);
            const int pageSize = 5;                       // five rows of seventy-six points always fit
            // With 12 recipes maxScroll is 7, so the last page shows recipes 8 to 12. With five or
            // fewer recipes it is 0 and no paging buttons appear.
            int maxScroll = Math.Max(0, spec.Recipes.Length - pageSize);
            if (!ReferenceEquals(_recFor, st))            // a new station starts on the page with its own recipe
            {
                _recFor = st;
                // Scrolls so the selected recipe is the bottom row when it does not fit on the
                // first page. _sel 7 gives scroll 3, which shows indices 3 to 7.
                _recScroll = Mathf.Clamp(_sel - pageSize + 1, 0, maxScroll);
            }
            try
            {
                Event wheel = Event.current;              // scroll the recipe list with the wheel over it
                if (wheel != null && wheel.type == EventType.ScrollWheel
                    && R(28, 124, 330, 380).Contains(wheel.mousePosition))
                {
                    // One wheel notch moves one row either way. The event is used so nothing else
                    // reacts to it, and the clamp below keeps the scroll in range.
                    _recScroll += wheel.delta.y > 0 ? 1 : -1;
                    wheel.Use();
                }
            }
            catch { }
            _recScroll = Mathf.Clamp(_recScroll, 0, maxScroll);
            if (maxScroll > 0)                            // more recipes than five rows: page a few at a time
            {
                // Previous and More jump a whole page at a time and stop at the ends, while the
                // wheel moves a single row.
                if (Button(28, 508, 160, 40, "Previous", Steel, _recScroll > 0, 15)) _recScroll = Math.Max(0, _recScroll - pageSize);
                if (Button(198, 508, 160, 40, "More", Steel, _recScroll < maxScroll, 15)) _recScroll = Math.Min(maxScroll, _recScroll + pageSize);
                // At scroll 5 with 12 recipes this reads "6-10 of 12 recipes". The Min keeps the
                // upper number at 12 on the last page.
                Label(28, 550, 330, 22, (_recScroll + 1) + "-" + Math.Min(spec.Recipes.Length, _recScroll + pageSize)
                      + " of " + spec.Recipes.Length + " recipes (scroll for more)", 12, Sub, TextAnchor.MiddleLeft, false);
            }
            for (int i = _recScroll; i < spec.Recipes.Length && i < _recScroll + pageSize; i++)
            {
                RecipeSpec r = spec.Recipes[i];
                // Rows are 76 units apart and 68 tall, so five rows span 124 to 496 and leave room
                // for the paging buttons at 508.
                float y = 124 + (i - _recScroll) * 76;
                bool selected = i == _sel;
                Rect row = R(28, y, 330, 68);
                bool hot = Ui.Hover(row);
                // The selected row gets the accent at 60% brightness. A hovered row is lightened
                // slightly, and any other row uses the plain Row colour.
                Ui.Fill(row, selected ? new Color(Accent.r * 0.6f, Accent.g * 0.6f, Accent.b * 0.6f, 1f)
                             : (hot ? new Color(0.17f, 0.18f, 0.2f) : Row));
                Icon(36, y + 8, 52, LabInv.IconOfOutput(r), Accent);
                Label(98, y + 6, 254, 30, r.Name, 17, Color.white);
                // LabStations.Minutes gives the time of one batch of this recipe, and Dur formats
                // it.
                Label(98, y + 34, 254, 26, "Makes " + r.OutQty + ", " + Dur(LabStations.Minutes(r)) + " a batch", 13, Sub, TextAnchor.MiddleLeft, false);
                // The green stripe marks the recipe the station is running right now, which may
                // differ from the one selected in the panel.
                if (st.Queue.Count > 0 && st.Recipe == i)
                {
                    Ui.Fill(R(28, y, 5, 68), Good);
                }
                if (Ui.Click(row))
                {
                    // With no worker, clicking only changes what the panel shows. The station's
                    // own running recipe is not changed here.
                    _sel = i;
                    // Choosing a recipe for a station a worker runs redirects that worker too: say so outright,
                    // since that changes the whole run's work and we do not want it to happen by accident.
                    if (st.Job != null && !string.IsNullOrEmpty(st.Job.Worker) && st.Job.Recipe != i)
                    {
                        // The job is stored and announced only when its recipe actually changes,
                        // so clicking the worker's current recipe stores nothing and shows no
                        // toast.
                        st.Job.Recipe = i;
                        LabStations.Store(st);
                        Toast("Your worker makes " + r.Name + " from now on.");
                    }
                }
            }

            // ---------------- the selected recipe: what it takes, what it makes, and the load buttons ----------------
            RecipeSpec sel = spec.Recipes.Length == 0 ? null : spec.Recipes[Mathf.Clamp(_sel, 0, spec.Recipes.Length - 1)];
            Ui.Fill(R(384, 96, 828, 470), Row);
            if (sel != null)
            {
                Label(404, 104, 788, 34, sel.Name, 24, Color.white);
                if (!string.IsNullOrEmpty(sel.Note))
                {
                    Label(404, 136, 788, 22, sel.Note, 14, Sub, TextAnchor.MiddleLeft, false);
                }
                Label(404, 166, 300, 22, "TAKES, EACH BATCH", 13, Head);
                float y = 192;
                // The number of batches the pockets allow, as LabStations.CanMake reports it. It
                // enables or disables the three load buttons below.
                int howMay = LabStations.CanMake(sel);
                foreach (var inp in sel.Inputs)
                {
                    int have = LabInv.Have(inp);
                    // Each input row turns red when the pockets hold less than one batch needs,
                    // regardless of the other inputs.
                    bool enough = have >= inp.Qty;
                    Icon(404, y, 46, LabInv.IconOf(inp), Steel);
                    Label(462, y, 420, 46, inp.Qty + " x " + LabInv.NameOf(inp), 18, Color.white);
                    Label(952, y, 240, 46, "you have " + have, 16, enough ? Good : Bad, TextAnchor.MiddleRight);
                    y += 54;
                }
                y += 6;
                Label(404, y, 300, 22, "MAKES", 13, Head);
                y += 26;
                Icon(404, y, 46, LabInv.IconOfOutput(sel), Accent);
                // An item output is named by its item id. A product output is looked up in
                // LabHost.Def, and if the product is not found the label shows the quantity with
                // no name after it.
                string outName = sel.OutProduct == null
                    ? LabInv.ItemName(sel.OutItem)
                    : LabHost.Def.Product(sel.OutProduct)?.Name;
                Label(462, y, 460, 46, sel.OutQty + " x " + outName, 18, Color.white);
                bool typed = false;
                foreach (var inp in sel.Inputs)
                {
                    // A recipe counts as typed when any input is a specific product or accepts any
                    // product of a type. Its output quality then follows the inputs instead of
                    // being fixed.
                    if (inp.Product != null || inp.AnyOfType)
                    {
                        typed = true;
                    }
                }
                // Plain item outputs get no quality line. An untyped recipe shows its fixed
                // sel.Quality, and a typed one shows quality following the input, one step up when
                // Boost is positive.
                string grade = sel.OutProduct == null ? ""
                             : !typed ? "quality: " + LabInv.QualityName(sel.Quality)
                             : sel.Boost > 0 ? "quality: one step better than what goes in"
                             : "quality: as good as what goes in";
                Label(882, y, 310, 46, grade, 14, Sub, TextAnchor.MiddleRight, false);
                y += 62;

                // A busy station only takes more of the recipe it is already running. Selecting
                // another recipe shows this notice instead of the load buttons.
                if (st.Queue.Count > 0 && st.Recipe != _sel)
                {
                    Label(404, y, 788, 40, "Busy with " + st.Current?.Name + ". Wait for it to finish to start another recipe (you can still load more of that one).", 15, Gold, TextAnchor.MiddleLeft, false);
                }
                else
                {
                    // All three buttons go through LoadByHand with the selected index, so hands-on
                    // steps apply to every manual load.
                    if (Button(404, y, 210, 46, "Load 1 batch", Accent, howMay >= 1, 17)) LoadByHand(st, _sel, 1, sel);
                    if (Button(628, y, 210, 46, "Load 5 batches", Steel, howMay >= 5, 17)) LoadByHand(st, _sel, 5, sel);
                    // Load all is capped at 50 batches. With enough for 73 it offers 50, and with
                    // 0 the button is disabled and shows no count.
                    int all = Math.Min(howMay, 50);
                    if (Button(852, y, 230, 46, all <= 0 ? "Load all I can" : "Load all I can (" + all + ")", Steel, all >= 1, 17)) LoadByHand(st, _sel, all, sel);
                    if (howMay < 1)
                    {
                        Label(1096, y, 96, 46, "Not enough in your pockets.", 14, Bad, TextAnchor.MiddleLeft, false);
                    }
                }
            }

            // ---------------- the worker ----------------
            Ui.Fill(R(28, 584, 1184, 106), Row);
            Label(48, 592, 120, 22, "WORKER", 13, Head);
            var job = st.Job;
            // A worker is assigned only when a job exists and names a worker. A job with an empty
            // worker counts as no worker.
            bool hasWorker = job != null && !string.IsNullOrEmpty(job.Worker);
            // Three boxes that want lookups: the worker's name, the two shelf nicknames. Do them at most twice
            // a second, not every frame the window is open.
            if (Time.unscaledTime >= _labelsAt)
            {
                _labelsAt = Time.unscaledTime + 0.5f;
                _wLabel = LabWorkers.WorkerLabel(st);
                _sLabel = LabWorkers.ShelfLabel(st, false);
                _oLabel = LabWorkers.ShelfLabel(st, true);
            }
            // The batch count of 3 in the text is fixed here, and the recipe shown is whatever
            // LabWorkers.RecipeOf returns for this station.
            Label(150, 592, 1040, 22, hasWorker
                ? "Keeps up to " + 3 + " batches of " + LabWorkers.RecipeOf(st)?.Name + " loaded from a shelf and puts what's made on a shelf. Click a recipe to change it."
                : "Give the station to one of your workers: they keep it loaded from a shelf and put what's made on a shelf.",
                13, Sub, TextAnchor.MiddleLeft, false);
            // The three boxes share one row.
            if (Button(48, 620, 330, 40, _wLabel, hasWorker ? Accent : Steel, true, 15))
            {
                // The worker button stays enabled even with no worker, so it is the way to assign
                // one. The text LabWorkers.NextWorker returns becomes the toast.
                Toast(LabWorkers.NextWorker(st, _sel));
                // Zeroing _labelsAt makes the next frame look the labels up again instead of
                // waiting out the half second, so the change shows at once.
                _labelsAt = 0;
            }
            // The shelf buttons need a worker. The bool given to NextShelf and ShelfLabel chooses
            // which of the two shelves is changed.
            if (Button(392, 620, 330, 40, _sLabel, Steel, hasWorker, 15))
            {
                Toast(LabWorkers.NextShelf(st, false));
                _labelsAt = 0;
            }
            if (Button(736, 620, 290, 40, _oLabel, Steel, hasWorker, 15))
            {
                Toast(LabWorkers.NextShelf(st, true));
                _labelsAt = 0;
            }
            // With no job the button reads "Restock: on", but it is disabled then because
            // hasWorker is false. job is therefore non-null whenever the click below runs.
            bool restocking = job == null || job.Restock;
            // The "on" colour is Good mixed 55/45 with black, a darker green than the status text.
            if (Button(1040, 620, 152, 40, restocking ? "Restock: on" : "Restock: off", restocking ? Good * 0.55f + Color.black * 0.45f : Steel, hasWorker, 15))
            {
                // The flip is stored at once through LabStations.Store, and the toast explains
                // what the new setting means.
                job.Restock = !restocking;
                LabStations.Store(st);
                Toast(job.Restock
                    ? "The lab's own supplies on the supply shelf are bought from the bank when they run low. What goes in from you never is."
                    : "Restock off: keep the supply shelf stocked yourself.");
            }
            // A job's status line is drawn in gold when job.Problem is set and in green otherwise.
            if (hasWorker && !string.IsNullOrEmpty(job.Status))
            {
                Label(48, 664, 1144, 22, job.Status, 14, job.Problem ? Gold : Good, TextAnchor.MiddleLeft, false);
            }

            // ---------------- the station: its queue and its tray ----------------
            Ui.Fill(R(28, 704, 1184, 168), Row);
            Label(48, 712, 400, 22, "AT THE STATION", 13, Head);
            LabStations.Ready cur = st.Current;
            // Both st.Working and st.Current must hold for the progress view. In every other case
            // the idle line is drawn.
            if (st.Working && cur != null)
            {
                float prog = LabStations.Progress(st);
                // Remaining time is the unfinished part of this batch plus every later batch at
                // full length. Three queued 20-minute batches at 25% give 15 + 40 = 55 minutes.
                float rem = (1f - prog) * LabStations.Minutes(cur) + (st.Queue.Count - 1) * LabStations.Minutes(cur);
                // The quality shown is that of the first queued batch, the one in progress.
                Label(48, 736, 700, 30, spec.Verb + ": " + cur.Name + ", " + st.Queue.Count + " batch" + (st.Queue.Count == 1 ? "" : "es") + " to go (" + LabInv.QualityName(st.Queue[0]) + ")", 18, Color.white);
                Ui.Fill(R(48, 772, 620, 18), new Color(0.06f, 0.06f, 0.07f));
                // The bar fills 620 design units at 100%, so 40% progress draws 248 units of
                // accent.
                Ui.Fill(R(48, 772, 620 * prog, 18), Accent);
                Label(680, 766, 420, 30, (prog * 100f).ToString("0") + "%   this batch done in " + Dur((1f - prog) * LabStations.Minutes(cur))
                      + "   all done in " + Dur(rem), 14, Sub, TextAnchor.MiddleLeft, false);
            }
            else
            {
                Label(48, 736, 900, 30, "Idle. Pick a recipe and load a batch.", 18, Sub, TextAnchor.MiddleLeft, false);
            }
            if (st.Tray.Count > 0)
            {
                System.Text.StringBuilder have = new System.Text.StringBuilder("Ready: ");
                for (int i = 0; i < st.Tray.Count; i++)
                {
                    LabStations.Ready rd = st.Tray[i];
                    if (i > 0)
                    {
                        have.Append(", ");
                    }
                    have.Append(rd.N).Append(" x ").Append(LabInv.ItemName(rd.Id));
                    // A negative Q means the item has no quality, so no bracket is added after it.
                    if (rd.Q >= 0)
                    {
                        have.Append(" (").Append(LabInv.QualityName(rd.Q)).Append(')');
                    }
                }
                Label(48, 804, 880, 40, have.ToString(), 16, Good);
                if (Button(940, 802, 252, 46, "Take everything", Accent, true, 17))
                {
                    // LabStations.Take returns how many items it moved. Anything still left in
                    // st.Tray afterwards is reported as left behind because the pockets were full.
                    int took = LabStations.Take(st);
                    Toast(took <= 0 ? "No room in your pockets." : "Took " + took + "." + (st.Tray.Count > 0 ? " Your pockets are full; the rest stays here." : ""));
                }
            }
            else
            {
                Label(48, 804, 700, 40, "Nothing ready yet.", 15, Sub, TextAnchor.MiddleLeft, false);
            }

            // The toast is drawn only until _toastUntil. After that it stays stored but is not
            // shown until Toast replaces it.
            if (_toast != null && Time.unscaledTime < _toastUntil)
            {
                Label(28, 874, 1184, 22, _toast, 15, Gold, TextAnchor.MiddleCenter, true);
            }

            // Dev keys (only with the dev-tools flag): shift on/off, shelf stock, finish the job, give all, a customer.
            if (FortifyApi.DevKeys)
            {
                if (Button(462, 60, 140, 28, LabWorkers.DevOnShift ? "Dev: shift ON" : "Dev: shift off", Dim, true, 12)) LabWorkers.DevOnShift = !LabWorkers.DevOnShift;
                if (Button(612, 60, 140, 28, "Dev: stock shelf", Dim, true, 12)) LabWorkers.DevStock(st);
                if (Button(762, 60, 140, 28, "Dev: finish", Dim, true, 12)) LabStations.DevFinish(st);
                if (Button(912, 60, 140, 28, "Dev: give all", Dim, true, 12)) LabHost.DevGiveAll();
                // The window is closed before the customer is spawned, so its input suppression
                // and menu are gone first.
                if (Button(1062, 60, 140, 28, "Dev: customer", Dim, true, 12)) { Close(); LabNpcs.DevCustomer(); }
            }
        }

        /// <summary>
        /// Reports a load's result. n is the batch count that was loaded, and 0 or less means
        /// nothing went in.
        /// </summary>
        internal static void Loaded(int n, RecipeSpec r)
        {
            if (n <= 0)
            {
                Toast("Not enough in your pockets for a batch.");
            }
            else
            {
                Toast("Loaded " + n + " batch" + (n == 1 ? "" : "es") + " of " + r.Name + ".");
            }
        }

        // Loading by hand walks through the recipe's steps before the batches go in.
        internal static bool HandsOn
        {
            // With no preference registered, or if reading it throws, hands-on counts as on.
            get { try { return HandsOnPref == null || HandsOnPref.Value; } catch { return true; } }
        }

        // ---- the hands-on steps --------------------------------------------------------------
        // A small 3D rig built on the station's own top with the camera brought in close: the steps read as
        // a process you can see, not flat slider games painted over the screen.
        enum SK { Pour, Stir, Heat, Click, Time, Shake }
        /// <summary>
        /// One step of a run. K selects how StepsTick reads the mouse and how BuildRig and
        /// UpdateRig draw it. Steps are built only through the P, S, H, C, T and K helpers below.
        /// </summary>
        sealed class Step
        {
            public SK K;
            public string T, H;     // what to do, and the hint for how (a heat step carries its seconds after a '|')
            public float A, B;      // the target: a fill height, a band, how many clicks, how much to turn about
            public Step(SK k, string t, string h, float a = 0, float b = 0) { K = k; T = t; H = h; A = a; B = b; }
        }
        static readonly Rect Area = new Rect(404, 150, 808, 600);   // where the steps are played, in design units
        static readonly Color Glass = new Color(0.78f, 0.84f, 0.9f, 0.55f);
        static readonly Color Well = new Color(0.17f, 0.18f, 0.2f);
        /// <summary>
        /// The run in progress. It is non-null exactly while a run is active, which is what
        /// StepsActive reports.
        /// </summary>
        static List<Step> _steps;
        /// <summary>
        /// Index of the step being played. StepsTick moves it on once a finished step's grade has
        /// shown for 0.9 seconds.
        /// </summary>
        static int _si;
        /// <summary>
        /// One score from 0 to 1 per step, written once by StepDone and averaged by FinishSteps.
        /// </summary>
        static float[] _score;
        static LabStations.Station _gSt;        // the load the steps are for
        /// <summary>
        /// The recipe index, batch count and recipe to load once every step is done. They are kept
        /// apart from _sel so changing the panel cannot change the pending load.
        /// </summary>
        static int _gRecipe;
        static int _gN;
        static RecipeSpec _gR;
        /// <summary>
        /// Set when a heat step overheats. FinishSteps then drops quality two steps, whatever the
        /// scores were.
        /// </summary>
        static bool _burnt;
        static string _soil;
        /// <summary>
        /// The grade text under the strip. It is cleared when the next step starts.
        /// </summary>
        static string _stepMsg;
        /// <summary>
        /// Per-step working values, all zeroed by ResetStep. _v is the pour or heat level from 0 to
        /// 1, _t the seconds in the step, and _ang the radians stirred. The remaining fields track
        /// heat time in band or overheated, timed-press positions and shake travel.
        /// </summary>
        static float _v, _t, _ang, _inBand, _hot, _marker, _zone, _pressSum, _shake, _stirIn, _stirAll;
        /// <summary>
        /// Click hits and misses and timed presses for the current step. Both are compared against
        /// the step's A count.
        /// </summary>
        static int _hits, _misses, _presses;
        static Vector2 _target2;
        /// <summary>
        /// True once the mouse has been held on a pour step, so letting go before ever pouring does
        /// not grade the step.
        /// </summary>
        static bool _poured;
        static float _dir = 1f;                 // the timed press: where its marker is going
        /// <summary>
        /// _doneAt is the realtime a step finished, or -1 while it is being played. _released is
        /// when the mouse came up on a pour, or -1 while it is held.
        /// </summary>
        static float _doneAt = -1f, _released = -1f;
        /// <summary>
        /// NaN means there is no previous sample yet for the stir angle or the shake position, so
        /// the first frame adds no movement.
        /// </summary>
        static float _lastAng = float.NaN, _lastX = float.NaN;
        /// <summary>
        /// The frame StepsTick last ran. Update and DrawSteps both call it, and this keeps a frame
        /// from counting twice.
        /// </summary>
        static int _tickFrame = -1;
        static System.Random _rng = new System.Random();
        // The rig and its moving parts.
        static GameObject _rig;
        /// <summary>
        /// Only the parts the current step's kind builds are set. KillRig nulls them all before the
        /// next step is built.
        /// </summary>
        static Transform _vessel, _fill, _src, _stream, _line, _spoon, _flame, _tube, _merc, _bandT, _slider, _zoneT, _jar, _target, _pot, _surface;
        static Vector3 _work, _fwd, _right;     // the spot on the station's top, toward the player, and across
        /// <summary>
        /// Height of the surface the work sits on, found by Place.
        /// </summary>
        static float _top;
        /// <summary>
        /// True while CamOn's override is in place. CamOff does nothing otherwise, so it can be
        /// called freely.
        /// </summary>
        static bool _camOn;
        /// <summary>
        /// Where the spoon's tip is over the pot, moved by the stir step and read by UpdateRig.
        /// </summary>
        static Vector3 _spoonAt;
        /// <summary>
        /// Cached transparent glass, built once by GlassM and reused for every later rig.
        /// </summary>
        static Material _glassM;
        /// <summary>
        /// Smoothed sideways mouse speed during a shake. It only drives how hard the jar sways.
        /// </summary>
        static float _shakeRecent;
        /// <summary>
        /// True when the current pour fills a flat grow bed instead of a glass. UpdateRig then uses
        /// the bed's shallower fill scale.
        /// </summary>
        static bool _bedPour;
        /// <summary>
        /// Set by DevDemo. StepsTick still updates the rig but reads no input, so a step is held at
        /// a chosen point.
        /// </summary>
        static bool _devFreeze;
        /// <summary>
        /// Flames and bubbles are kept so UpdateRig can animate them. KillRig clears both lists
        /// with the rig.
        /// </summary>
        static readonly List<Transform> _flames = new List<Transform>();
        static readonly List<Transform> _bubbles = new List<Transform>();
        /// <summary>
        /// The step index the rig was built for, or -1 for none. UpdateRig rebuilds whenever it
        /// differs from _si.
        /// </summary>
        static int _rigFor = -1;

        internal static bool StepsActive { get { return _steps != null; } }

        // The helpers that build each kind of step, with their default hints.
        static Step P(string t, float line, string h = "Hold the mouse to pour, let go at the line.") { return new Step(SK.Pour, t, h, line); }
        /// <summary>
        /// S("Mix it", 3f) finishes after three full turns, 6π radians of stirring.
        /// </summary>
        static Step S(string t, float rounds, string h = "Move the mouse round in circles, not too fast, not too slow.") { return new Step(SK.Stir, t, h, rounds); }
        /// <summary>
        /// The hold time rides in the hint after a '|'. InvariantCulture keeps a decimal point that
        /// the float.Parse calls in StepsTick and DrawSteps can read.
        /// </summary>
        static Step H(string t, float lo, float hi, float secs, string h = "Hold the mouse to turn the heat up, let go to let it cool. Keep it in the green.")
            { return new Step(SK.Heat, t, h + "|" + secs.ToString(System.Globalization.CultureInfo.InvariantCulture), lo, hi); }
        /// <summary>
        /// C("Sow the seeds", 6) needs six hits on the moving target. Misses lower its score but
        /// never end it.
        /// </summary>
        static Step C(string t, int n, string h = "Click each spot as it shows up.") { return new Step(SK.Click, t, h, n); }
        /// <summary>
        /// A timed step ends after A presses, wherever the marker was for each one.
        /// </summary>
        static Step T(string t, int n, string h = "Click when the marker is in the green.") { return new Step(SK.Time, t, h, n); }
        /// <summary>
        /// A shake ignores A. It finishes after a fixed 5200 design units of sideways mouse travel.
        /// </summary>
        static Step K(string t, string h = "Move the mouse quickly left and right.") { return new Step(SK.Shake, t, h, 1); }
        // Growing stations need a watering can, and a fertiliser in your pockets lifts the crop.
        static bool IsGrow(StationSpec s) { return s != null && s.Verb == "Growing"; }
        /// <summary>
        /// Returns a fresh list on every call, so each run owns its own. Station names must match
        /// exactly, while recipe checks through Has are case-insensitive substring tests.
        /// </summary>
        static List<Step> StepsFor(StationSpec spec, RecipeSpec r)
        {
            string sname = spec?.Name ?? "";
            string rn = r?.Name ?? "";
            bool Has(string w) { return rn.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0; }
            // Each station's run, the recipe's name picking between variants. A station with no run of its own
            // gets the general shape below.
            switch (sname)
            {
                case "Poppy Planter":
                    return new List<Step> { P("Fill the planter with soil", 0.82f), C("Press the seeds into the soil", 5),
                                            P("Water it up to the line", 0.68f) };
                case "Tobacco Grow Bed":
                    return new List<Step> { P("Fill the bed with soil", 0.82f), C("Sow the seeds", 6),
                                            P("Water it up to the line", 0.66f) };
                case "Resin Kettle":
                    return new List<Step> { P("Scrape the pods into the kettle", 0.74f), H("Simmer it down", 0.45f, 0.64f, 8),
                                            S("Stir until it thickens", 4f), P("Pour it into the tin to set", 0.6f) };
                case "Curing Rack":
                    // A recipe name containing "Slow" gets a different title and holds the band
                    // for 9 seconds instead of 6.
                    return new List<Step> { C("Hang the leaves on the hooks", 8), H(Has("Slow") ? "Keep the barn warm and steady" : "Set the vents for a slow, even dry", 0.4f, 0.6f, Has("Slow") ? 9f : 6f) };
                case "Smoke Shop Bench":
                    // The checks run in order, so a recipe name containing both "Cigar" and "Pod"
                    // gets the cigar run.
                    if (Has("Cigar"))
                        return new List<Step> { S("Shred the binder leaf", 3f), C("Lay the filler leaves", 5),
                                                T("Roll it tight - click on the green", 3), C("Band the cigars", 4) };
                    if (Has("Pod"))
                        return new List<Step> { S("Shred the cured leaf fine", 3f), P("Fill the pods to the line", 0.7f), C("Snap the caps on", 5) };
                    return new List<Step> { S("Shred the cured leaf", 3f), P("Fill the tubes to the line", 0.7f), T("Roll each one - click on the green", 4), C("Pack them", 5) };
                case "Dew Still":
                    return new List<Step> { P("Pour the base into the flask", 0.7f), H("Hold the still in the green", 0.5f, 0.68f, 10), T("Stop the drip at the mark", 3) };
                case "Blotter Press":
                    if (Has("Sugar"))
                        return new List<Step> { C("Drop onto each sugar cube", 8), T("Let them set - click on the green", 2) };
                    return new List<Step> { C("Drop onto each square of the sheet", 10), T("Press the lid down - click on the green", 2), C("Cut the sheet into tabs", 6) };
                case "Spirit Extractor":
                    // Drawing off the top layer is a pour step with a lower line of 0.5 and its
                    // own hint. It is graded like any other pour.
                    return new List<Step> { S("Grind the bark", 4f), P("Pour in the solvent", 0.7f), K("Shake the jar"), P("Draw off the top layer - stop at the line", 0.5f, "Hold the mouse to draw it up, let go at the line. Go past it and you pull the bottom layer too."), C("Scrape the crystals off the dish", 6) };
                case "Blending Table":
                    // "Pen" is checked before "Gumm". Any other recipe at this table falls through
                    // to the two-step mix and pack.
                    if (Has("Pen"))
                        return new List<Step> { S("Mix it down", 3f), P("Fill each pen to the line", 0.65f), C("Cap the pens", 5) };
                    if (Has("Gumm"))
                        return new List<Step> { H("Melt the gummy base", 0.45f, 0.6f, 6), S("Stir it in", 3f), P("Fill the molds", 0.7f) };
                    return new List<Step> { S("Mix the blend", 4f), P("Pack it to the line", 0.72f) };
                case "Cloud Mill":
                    return new List<Step> { P("Load the hopper", 0.76f), S("Crank the mill", 5f), K("Sift it fine") };
                case "Fine Mill":
                    return new List<Step> { P("Load the hopper", 0.76f), S("Crank the mill slow", 6f), K("Sift it fine") };
                case "Halo Kiln":
                    if (Has("Stick") || Has("Seraph"))
                        return new List<Step> { T("Dip each stick - click on the green", 4), H("Dry them in the kiln", 0.4f, 0.6f, 6) };
                    return new List<Step> { P("Spread it on the tray", 0.6f), H("Bake it - hold the kiln in the green", 0.55f, 0.72f, 10), C("Break it into rocks", 7) };
                case "Pill Press":
                    return new List<Step> { P("Fill the hopper", 0.75f), S("Mix in the binder", 3f), T("Pull the lever on the green", 5), C("Pick out the good pills", 6) };
                case "Rolling Machine":
                    if (Has("Blunt"))
                        return new List<Step> { S("Grind the weed", 3f), C("Lay the wrap out flat", 3), P("Fill the wrap to the line", 0.7f), T("Roll it up - click on the green", 3) };
                    if (Has("Gold"))
                        return new List<Step> { S("Grind the weed", 3f), P("Fill the cones to the line", 0.7f), C("Tamp them down", 5), C("Brush on the gold leaf", 5) };
                    return new List<Step> { S("Grind the weed", 3f), P("Fill the cones to the line", 0.7f), C("Tamp them down", 5), T("Twist the tops - click on the green", 3) };
                case "Humidor":
                    return new List<Step> { C("Shelve the cigars", 6), H("Keep the humidity in the green", 0.55f, 0.7f, 8, "Hold the mouse to add moisture, let go to let it dry. Keep it in the green.") };
                case "Rosin Press":
                    return new List<Step> { C("Bag the flower", 4), H("Bring the plates up to heat", 0.5f, 0.65f, 6), P("Pull the handle to the line", 0.72f, "Hold the mouse to press, let go at the line. Too much pressure scorches it."), C("Scrape the rosin off the paper", 6) };
                case "Cart Filling Station":
                    return new List<Step> { C("Line up the empty carts", 5), P("Fill the carts to the line", 0.66f), C("Cap them", 5) };
                case "Butter Infuser":
                    return new List<Step> { H("Melt the butter on low", 0.35f, 0.5f, 5), S("Stir in the weed", 4f), H("Keep it low and slow", 0.35f, 0.5f, 8), P("Strain it into the jar", 0.7f) };
                case "Bakery Oven":
                    return new List<Step> { S("Mix the batter", 4f), P("Pour it into the tray", 0.7f), T("Take it out on time - click on the green", 1), C("Cut it up", 6) };
                case "Candy Kettle":
                    return new List<Step> { H("Bring the sugar up to the green", 0.6f, 0.75f, 8), S("Stir in the butter", 3f), P("Fill the molds", 0.7f) };
                // Three station names share one run, so a change here affects all three.
                case "Jug Fermenter": case "Glass Carboy": case "Fermenting Bucket":
                    return new List<Step> { P("Pour in the juice", 0.76f), P("Add sugar up to the line", 0.5f), C("Pitch the yeast", 3), C("Fit the airlock", 1) };
                case "Copper Pot Still": case "Reflux Column Still":
                    return new List<Step> { P("Fill the still", 0.7f), H("Bring it up slow", 0.5f, 0.65f, 10),
                                            T("Throw out the first run - click on the green", 1), T("Stop before the tails - click on the green", 1) };
                case "Oak Barrel":
                    return new List<Step> { P("Fill the barrel", 0.8f), C("Hammer the bung in", 4) };
                case "Chest Freezer":
                    return new List<Step> { P("Fill the tub", 0.7f), C("Skim off the ice", 6) };
            }
            // No own run: pour it up, mix it, done.
            return new List<Step> { P("Load it up to the line", 0.72f), S("Mix it", 3f) };
        }
        /// <summary>
        /// Pocket count of an item id. It is 0 when the inventory is missing or the lookup throws.
        /// </summary>
        static int HaveItem(string id)
        {
            try { var inv = LabInv.Inv; return inv == null ? 0 : (int)inv.GetAmountOfItem(id); } catch { return 0; }
        }
        /// <summary>
        /// Returns the first id, in argument order, with at least one in the pockets, or null if
        /// there is none.
        /// </summary>
        static string FirstHave(params string[] ids)
        {
            foreach (var id in ids) { if (HaveItem(id) > 0) return id; }
            return null;
        }

        // Every load the player starts by hand ends up here. With hands-on on, the steps play first and the
        // batches are loaded once they are done (FinishSteps), with the quality the steps gave them.
        static void LoadByHand(LabStations.Station st, int recipe, int n, RecipeSpec r)
        {
            // A count of zero or less only reports "not enough" and loads nothing.
            if (n <= 0)
            {
                Loaded(0, r);
                return;
            }
            List<Step> run = null;
            // Guests and players with hands-on off skip the steps. An exception while building the
            // run also falls back to a straight load.
            try { if (HandsOn && !FortifyApi.IsGuest) run = StepsFor(st.Spec, r); } catch { run = null; }
            if (run == null || run.Count == 0)
            {
                Loaded(LabStations.Load(st, recipe, n), r);   // straight in, no steps
                return;
            }
            // Growing needs a watering can before any step starts.
            _soil = null;
            // The watering-can check blocks only the hands-on path. With steps off, a grow load
            // has already gone straight in above.
            if (IsGrow(st.Spec) && HaveItem("wateringcan") < 1)
            { Toast("You need a watering can to water it (Dan's Hardware sells them)."); return; }
            // From here the run is live. StepsActive turns true, Draw switches to DrawSteps and
            // Update hands its frames to StepsTick, but nothing is loaded yet.
            _steps = run;
            _si = 0;
            // Scores start at 0 for every step and are filled in one by one as steps finish.
            _score = new float[run.Count];
            _gSt = st;
            _gRecipe = recipe;
            _gN = n;
            _gR = r;
            _burnt = false;
            _stepMsg = null;
            ResetStep();
        }

        /// <summary>
        /// Clears the per-step state before each step. It is called when a run starts, when
        /// StepsTick moves on, and by DevDemo before it presets values.
        /// </summary>
        static void ResetStep()
        {
            _v = 0; _t = 0; _ang = 0; _inBand = 0; _hot = 0; _marker = 0; _dir = 1;
            _pressSum = 0; _shake = 0;
            _doneAt = -1; _released = -1;
            _lastAng = float.NaN; _lastX = float.NaN;
            _stirIn = 0; _stirAll = 0;
            _hits = 0; _misses = 0; _presses = 0;
            _poured = false;
            // The first green zone lands between 0.2 and 0.8 of the track. Later zones chosen by
            // the timed step use a wider 0.15 to 0.85.
            _zone = 0.2f + (float)_rng.NextDouble() * 0.6f;   // the green zone, away from the edges
            NewTarget();
        }
        static void NewTarget()
        {
            // a target somewhere in the play area
            _target2 = new Vector2(470 + (float)_rng.NextDouble() * 680, 250 + (float)_rng.NextDouble() * 430);
        }

        /// <summary>
        /// Records a step's score once. Later calls before the step advances are ignored, so an
        /// overflow and a release grade in the same step cannot both count.
        /// </summary>
        static void StepDone(float score, string msg = null)
        {
            if (_doneAt >= 0) return;
            _score[_si] = Mathf.Clamp01(score);
            _doneAt = Time.unscaledTime;
            // The score is clamped for storage, but the default message uses the raw value: 0.9
            // gives "Perfect.", 0.7 "Good.", 0.5 "Okay." and 0.3 "Sloppy.".
            _stepMsg = msg ?? (score >= 0.85f ? "Perfect." : score >= 0.6f ? "Good." : score >= 0.4f ? "Okay." : "Sloppy.");
        }

        /// <summary>
        /// Nothing is loaded until FinishSteps, so cancelling only has to take the run down and
        /// tell the player.
        /// </summary>
        static void CancelSteps()
        {
            StepsCleanup();   // the rig comes down and the camera goes back
            Toast("Stopped. Nothing was used.");
        }

        /// <summary>
        /// Copies the run's state into locals before StepsCleanup nulls the fields, then does the
        /// load with those copies.
        /// </summary>
        static void FinishSteps()
        {
            LabStations.Station st = _gSt;
            RecipeSpec r = _gR;
            int recipe = _gRecipe, n = _gN;
            float[] score = _score;
            bool burnt = _burnt;
            StepsCleanup();
            if (st == null)
            {
                return;
            }
            float total = 0;
            foreach (var s in score)
            {
                total += s;
            }
            // The Max keeps an empty score array from dividing by zero. Such a run averages to 0.
            total /= Mathf.Max(1, score.Length);
            // The grade moves the quality of what is made: burnt knocks two off, a sloppy run one off,
            // a clean one adds one.
            int shift = burnt ? -2 : total >= 0.85f ? 1 : total < 0.45f ? -1 : 0;
            string extra = "";
            // Growing: a fertiliser in your pockets adds a step and is spent once the batches are loaded.
            var feed = IsGrow(st.Spec) ? FirstHave("pgr", "fertilizer") : null;
            // Fertiliser adds one step on top of the grade, so a clean run with fertiliser reaches
            // +2. A burnt run with fertiliser ends at -1.
            if (feed != null) shift += 1;
            // StepShift is read during LabStations.Load. The finally below puts it back to 0 even
            // if the load throws, so no other load picks it up.
            StepShift = shift;
            int made;
            try { made = LabStations.Load(st, recipe, n); }
            finally { StepShift = 0; }
            // If the pockets no longer hold enough for a batch, nothing is loaded and the
            // fertiliser is kept.
            if (made <= 0)
            {
                Toast("Not enough in your pockets for a batch.");
                return;
            }
            if (feed != null)
            {
                // The fertiliser is removed only after a successful load, one unit of whichever
                // kind FirstHave found first.
                try { LabInv.Inv.RemoveAmountOfItem(feed, 1u); extra = ", fed with " + LabInv.ItemName(feed); }
                catch { }
            }
            // The message follows the final shift, so "up two steps" appears only when a clean run
            // was also fed.
            string how = burnt ? "Burnt it: quality down two steps." : shift >= 2 ? "Great work: quality up two steps."
                       : shift == 1 ? "Clean work: quality up a step." : shift < 0 ? "Sloppy: quality down a step." : "Decent work: normal quality.";
            Toast(how + " Loaded " + made + " batch" + (made == 1 ? "" : "es") + " of " + r.Name + extra + ".");
        }

        // ---- working over the real thing --------------------------------------------------------
        static Vector2 MouseV()   // the mouse in this window's own units, scale and offset taken off
        {
            Vector2 m = Ui.MousePos;
            // The Max keeps the division finite if the scale is ever zero.
            return new Vector2((m.x - _ox) / Mathf.Max(0.01f, _s), (m.y - _oy) / Mathf.Max(0.01f, _s));
        }
        /// <summary>
        /// Picks a colour first from words in the step's text, then from words in LabHost.Def's
        /// title, and falls back to blue. The first match wins.
        /// </summary>
        static Color Liquid(Step st)
        {
            if (st.T.ToLowerInvariant().Contains("soil")) return new Color(0.33f, 0.22f, 0.14f);
            if (st.T.ToLowerInvariant().Contains("water")) return new Color(0.30f, 0.55f, 0.9f);
            if (st.T.ToLowerInvariant().Contains("sugar")) return new Color(0.93f, 0.92f, 0.88f);
            string title = (LabHost.Def?.Title ?? "").ToLowerInvariant();
            if (title.Contains("lsd")) return new Color(0.62f, 0.45f, 0.92f);
            if (title.Contains("dmt")) return new Color(0.95f, 0.76f, 0.36f);
            if (title.Contains("angel")) return new Color(0.86f, 0.87f, 0.95f);
            if (title.Contains("poppy")) return new Color(0.36f, 0.20f, 0.10f);
            if (title.Contains("tobacco")) return new Color(0.58f, 0.40f, 0.20f);
            if (title.Contains("pill")) return new Color(0.55f, 0.75f, 0.95f);
            if (title.Contains("roll")) return new Color(0.42f, 0.60f, 0.26f);
            if (title.Contains("vape")) return new Color(0.95f, 0.70f, 0.22f);
            if (title.Contains("edible")) return new Color(0.48f, 0.30f, 0.16f);
            if (title.Contains("brew")) return new Color(0.86f, 0.56f, 0.16f);
            return new Color(0.40f, 0.60f, 0.90f);
        }

        // Once a frame (Update and Draw both call it): the rig follows the step, then the step reads the mouse.
        static void StepsTick()
        {
            // A second call in the same frame returns here, so Update and DrawSteps together still
            // advance the run only once per frame.
            if (_tickFrame == Time.frameCount) return;
            _tickFrame = Time.frameCount;
            UpdateRig();
            // The rig is still updated while frozen, but no input is read and no timer moves.
            if (_devFreeze) return;
            // Esc cancels the run at any time, even while a grade is showing.
            if (InputUtil.RawDown(KeyCode.Escape))
            {
                CancelSteps();
                return;
            }
            // The station has gone, so the run is dropped without loading and without a toast.
            if (_gSt?.P?.Go == null)
            {
                StepsCleanup();
                return;
            }
            // dt is capped at 0.1 seconds, so a frame hitch cannot jump a pour or heat level far
            // in one step.
            float dt = Mathf.Min(0.1f, Time.unscaledDeltaTime);
            if (_doneAt >= 0)
            {
                // a moment to read the grade, then on to the next step
                if (Time.unscaledTime - _doneAt > 0.9f)
                {
                    // Once the last step has shown its grade, FinishSteps loads the batches and
                    // ends the run.
                    _si++;
                    if (_si >= _steps.Count)
                    {
                        FinishSteps();
                        return;
                    }
                    ResetStep();
                    _stepMsg = null;
                }
                return;
            }
            Step step = _steps[_si];
            bool held = InputUtil.MouseHeld(0);
            bool down = InputUtil.MouseDown(0);
            Vector2 m = MouseV();
            _t += dt;
            switch (step.K)
            {
                case SK.Pour:
                    if (held)
                    {
                        // Pouring speeds up as it fills, from 0.22 per second when empty to 0.34
                        // when full. Reaching a 0.7 line takes about 2.7 seconds of holding.
                        _v += dt * (0.22f + _v * 0.12f);
                        _poured = true;
                        _released = -1;
                    }
                    else if (_poured)
                    {
                        // Letting go starts a 0.6 second wait, and holding again within it resets
                        // the wait. Only after the wait does Grade score the level.
                        if (_released < 0) _released = Time.unscaledTime;
                        else if (Time.unscaledTime - _released > 0.6f) Grade(step);
                    }
                    if (_v >= 1f)
                    {
                        _v = 1f;
                        // Reaching the top ends the step at 0.1 with its own message, whether or
                        // not the mouse is still held.
                        StepDone(0.1f, "It overflowed.");
                    }
                    break;
                case SK.Stir:
                    // Stirring is read only once the rig has built the pot. Before that no turns
                    // are counted.
                    if (_pot != null)
                    {
                        Ray ray = MouseRay();
                        // The mouse ray meets a horizontal plane 0.16 above the work, at the pot's
                        // surface.
                        Vector3 centre = _work + Vector3.up * 0.16f;
                        Plane plane = new Plane(Vector3.up, centre);
                        if (plane.Raycast(ray, out float dist))
                        {
                            Vector3 off = ray.GetPoint(dist) - centre;
                            off.y = 0;
                            // The spoon is held within 0.09 of the centre however far out the
                            // mouse goes.
                            if (off.magnitude > 0.09f) off = off.normalized * 0.09f;
                            _spoonAt = centre + off;
                            // Within 0.025 of the centre the angle is not meaningful, so the
                            // sample is dropped and the next one starts fresh.
                            if (off.magnitude > 0.025f)
                            {
                                float ang = Mathf.Atan2(off.z, off.x);
                                if (!float.IsNaN(_lastAng))
                                {
                                    float turn = Mathf.DeltaAngle(_lastAng * Mathf.Rad2Deg, ang * Mathf.Rad2Deg) * Mathf.Deg2Rad;
                                    float speed = Mathf.Abs(turn) / Mathf.Max(0.001f, dt);
                                    // A jump of 1.5 radians or more in one frame is thrown away
                                    // rather than counted as stirring.
                                    if (Mathf.Abs(turn) < 1.5f)
                                    {
                                        _ang += Mathf.Abs(turn);
                                        // Only motion above 0.5 radians per second counts toward
                                        // timing. The share of that time spent between 2 and 11
                                        // radians per second becomes the quality.
                                        if (speed > 0.5f)
                                        {
                                            _stirAll += dt;
                                            if (speed >= 2f && speed <= 11f) _stirIn += dt;   // not too fast, not too slow
                                        }
                                    }
                                }
                                _lastAng = ang;
                            }
                            else
                            {
                                _lastAng = float.NaN;
                            }
                        }
                    }
                    if (_ang >= step.A * Mathf.PI * 2f)
                    {
                        // With 6 of 8 timed seconds in range the score is 0.35 + 0.65 × 0.75 =
                        // 0.84. If no motion was ever timed, the step scores 1.
                        StepDone(_stirAll > 0 ? 0.35f + 0.65f * (_stirIn / _stirAll) : 1f);
                    }
                    break;
                case SK.Heat:
                {
                    float secs = 8f;
                    // The hold time is parsed from the hint's tail after the '|'. If that fails, 8
                    // seconds is used.
                    try { secs = float.Parse(step.H.Substring(step.H.LastIndexOf('|') + 1), System.Globalization.CultureInfo.InvariantCulture); } catch { }
                    // Perlin drift of up to about 0.09 per second pushes the level around, so it
                    // has to be watched even when steady.
                    float drift = Mathf.PerlinNoise(Time.unscaledTime * 0.7f, 3.3f) - 0.5f;
                    // Holding raises the level by 0.38 per second and letting go lowers it by
                    // 0.26, before drift. The clamp keeps it between 0 and 1.
                    _v += dt * (held ? 0.38f : -0.26f) + drift * dt * 0.18f;
                    _v = Mathf.Clamp01(_v);
                    // The first 1.5 seconds are a warm-up that does not count toward the band. The
                    // end time below adds the same 1.5 seconds.
                    if (_t > 1.5f && _v >= step.A && _v <= step.B) _inBand += dt;
                    // More than 1.2 seconds above 0.94 burns the batch. The count drains at the
                    // same rate while below, so brief spikes do not add up.
                    if (_v > 0.94f)
                    {
                        _hot += dt;
                        if (_hot > 1.2f)
                        {
                            _burnt = true;
                            StepDone(0f, "Burnt it!");
                        }
                    }
                    else
                    {
                        _hot = Mathf.Max(0, _hot - dt);
                    }
                    if (_t >= secs + 1.5f)
                    {
                        // The score is the share of the hold time spent in the band. 6 of 8
                        // seconds gives 0.75.
                        StepDone(_inBand / secs);
                    }
                    break;
                }
                case SK.Click:
                    if (down)
                    {
                        bool hit = false;
                        try
                        {
                            // Casts up to 4 units and includes triggers. Only the current target
                            // counts as a hit, since it is the prop that keeps its collider.
                            foreach (RaycastHit h in Physics.RaycastAll(MouseRay(), 4f, -1, QueryTriggerInteraction.Collide))
                            {
                                if (_target != null && h.transform == _target)
                                {
                                    hit = true;
                                    break;
                                }
                            }
                        }
                        catch { }
                        if (hit)
                        {
                            _hits++;
                            // Each hit moves the target until the count is reached. The last hit
                            // removes it.
                            if (_hits < (int)step.A) NewTarget3D(step);
                            else if (_target != null)
                            {
                                UnityEngine.Object.Destroy(_target.gameObject);
                                _target = null;
                            }
                        }
                        else
                        {
                            // Any press that does not hit the target is a miss, including clicks
                            // on empty space.
                            _misses++;
                        }
                    }
                    if (_hits >= (int)step.A)
                    {
                        // The score is accuracy times speed plus 0.15. With 5 hits and 1 miss
                        // accuracy is 5/5.6 = 0.89. Finishing in 6 seconds on a count of 5 gives a
                        // speed factor of 1.25 − 6/10 = 0.65, so the score is about 0.73.
                        StepDone(Mathf.Clamp01(_hits / (_hits + _misses * 0.6f)) * Mathf.Clamp01(1.25f - _t / (step.A * 1.6f + 2f)) + 0.15f);
                    }
                    break;
                case SK.Time:
                    // The marker sweeps from 0 to 1 and back at 0.95 per second, turning around at
                    // each end.
                    _marker += _dir * dt * 0.95f;
                    if (_marker > 1f) { _marker = 1f; _dir = -1f; }
                    else if (_marker < 0f) { _marker = 0f; _dir = 1f; }
                    if (down)
                    {
                        float off = Mathf.Abs(_marker - _zone);
                        // Within 0.06 of the zone's centre a press scores 1, falling to 0 at 0.36
                        // away. A press 0.21 off scores 0.5.
                        _pressSum += Mathf.Clamp01(1f - Mathf.Max(0, off - 0.06f) / 0.3f);
                        _presses++;
                        // The zone moves after every press, so each press has to be aimed anew.
                        _zone = 0.15f + (float)_rng.NextDouble() * 0.7f;
                        if (_presses >= (int)step.A)
                        {
                            StepDone(_pressSum / _presses);
                        }
                    }
                    break;
                case SK.Shake:
                    if (!float.IsNaN(_lastX))
                    {
                        float moved = Mathf.Abs(m.x - _lastX);
                        _shake += moved;
                        // Only the sway animation uses this smoothed speed. Grading depends on
                        // total travel and time alone.
                        _shakeRecent = Mathf.Lerp(_shakeRecent, moved / Mathf.Max(0.001f, dt) * 0.02f, 0.3f);
                    }
                    _lastX = m.x;
                    // 5200 design units is a little over four full sweeps across the 1240-wide
                    // window.
                    if (_shake >= 5200f)
                    {
                        // Faster is better. Finishing at 4.5 seconds gives 1.3 − 0.5 + 0.2 = 1.0,
                        // and at 9 seconds 0.3 + 0.2 = 0.5.
                        StepDone(Mathf.Clamp01(1.3f - _t / 9f) + 0.2f);
                    }
                    break;
            }
        }

        // A pour is graded on how close to the line it stopped.
        static void Grade(Step step)
        {
            float off = Mathf.Abs(_v - step.A);
            // Stopping within 0.025 of the line scores 1, falling to 0 at 0.245 away. Stopping at
            // 0.78 against a 0.7 line scores 1 − 0.055/0.22 = 0.75.
            StepDone(Mathf.Clamp01(1f - Mathf.Max(0, off - 0.025f) / 0.22f));
        }

        /// <summary>
        /// The name is built from the key and the colour's hex, so each distinct colour asks
        /// FortifyApi.Mat for its own material. Null is returned if that call throws.
        /// </summary>
        static Material Mt(string key, Color c, float met = 0.1f, float sm = 0.5f)
        {
            string name = "ws_steps_" + key + "_" + ColorUtility.ToHtmlStringRGBA(c);
            try { return FortifyApi.Mat(name, c, met, sm); } catch { return null; }
        }
        // A see-through copy of the glass material, made once.
        static Material GlassM()
        {
            if (_glassM != null) return _glassM;
            Material mat = Mt("glass_t", new Color(0.8f, 0.88f, 0.95f), 0.1f, 0.95f);
            // If not even the base material exists there is no glass, and BuildRig falls back to a
            // plain opaque glass material.
            if (mat == null) return null;
            // Works on a copy so the shared material from Mt keeps its own settings.
            mat = new Material(mat);
            try
            {
                // Switches the copy to alpha blending with no depth writes in the transparent
                // queue. Each property is checked first or guarded, so shaders lacking one still
                // get the rest.
                if (mat.HasProperty("_Surface")) mat.SetFloat("_Surface", 1f);
                mat.SetOverrideTag("RenderType", "Transparent");
                mat.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
                mat.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                mat.SetInt("_ZWrite", 0);
                mat.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
                mat.renderQueue = 3000;
                Color tint = new Color(0.8f, 0.88f, 0.95f, 0.22f);
                // The tint with alpha 0.22 is set on whichever of the two colour properties the
                // shader has.
                if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", tint);
                if (mat.HasProperty("_Color")) mat.SetColor("_Color", tint);
            }
            catch { }
            // Cached even if some settings above threw, so later calls reuse it rather than
            // building a new one.
            _glassM = mat;
            return mat;
        }
        static Material Gl(string key, Color c)
        {
            // Falls back to a plain material of the same colour if the glow material cannot be
            // made.
            try { return FortifyApi.Glow("ws_steps_glow_" + key + "_" + ColorUtility.ToHtmlStringRGBA(c), c); }
            catch { return Mt(key, c); }
        }
        // One part of the rig, facing the player, with no collider unless it is to be clicked.
        static Transform Prim(PrimitiveType type, Vector3 pos, Vector3 scale, Material mat, bool keepCol = false, Quaternion? rot = null)
        {
            GameObject go = GameObject.CreatePrimitive(type);
            go.name = "WS_Step";
            // Colliders are removed unless keepCol is set. Click targets keep theirs so the
            // raycast in StepsTick can find them.
            if (!keepCol)
            {
                Collider col = go.GetComponent<Collider>();
                if (col != null) UnityEngine.Object.Destroy(col);
            }
            // Parented to the rig with its world position kept, so KillRig destroys it with the
            // rig. _rig must already exist when this is called.
            go.transform.SetParent(_rig.transform, true);
            go.transform.position = pos;
            // With no rotation given, each part faces _fwd, toward the player.
            go.transform.rotation = rot ?? Quaternion.LookRotation(_fwd, Vector3.up);
            go.transform.localScale = scale;
            Renderer ren = go.GetComponent<Renderer>();
            if (ren != null)
            {
                if (mat != null) ren.sharedMaterial = mat;
                // Props cast no shadows.
                ren.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
            return go.transform;
        }

        // Where the work goes: the station's top, on the side facing the player.
        static void Place(LabStations.Station st)
        {
            GameObject go = st.P.Go;
            Bounds b = new Bounds(go.transform.position, Vector3.zero);
            bool any = false;
            // Bounds cover every enabled renderer under the station except parts named WS_Step.
            // Destroy runs at the end of the frame, so parts of a rig just killed can still be
            // found here.
            foreach (Renderer ren in go.GetComponentsInChildren<Renderer>())
            {
                if (ren == null || !ren.enabled || ren.name == "WS_Step") continue;
                if (!any)
                {
                    b = ren.bounds;
                    any = true;
                }
                else
                {
                    b.Encapsulate(ren.bounds);
                }
            }
            // The viewer is the main camera, else the local player, else a point 2 units in front
            // of the station.
            Vector3 viewer = go.transform.position + go.transform.forward * 2f;
            try
            {
                Camera cam = Camera.main;
                if (cam != null)
                {
                    viewer = cam.transform.position;
                }
                else
                {
                    var pl = Il2CppScheduleOne.PlayerScripts.Player.Local;
                    if (pl != null) viewer = pl.transform.position;
                }
            }
            catch { }
            _fwd = viewer - b.center;
            _fwd.y = 0;
            // If the viewer is almost straight above the centre, the station's own forward is used
            // instead.
            if (_fwd.sqrMagnitude < 0.01f) _fwd = go.transform.forward;
            _fwd.Normalize();
            _right = Vector3.Cross(Vector3.up, _fwd);
            // depth is the station's half-size along _fwd.
            float depth = Mathf.Abs(Vector3.Dot(b.extents, new Vector3(Mathf.Abs(_fwd.x), 0, Mathf.Abs(_fwd.z))));
            // The work spot is 0.2 in from the station's near edge, but never closer than 0.05 to
            // its centre.
            Vector3 spot = new Vector3(b.center.x, 0, b.center.z) + _fwd * Mathf.Max(0.05f, depth - 0.2f);
            // the highest flat face of the station under that spot, within reach
            _top = float.NaN;
            try
            {
                // Casts down from half a unit above the station. A hit counts only if it belongs
                // to the station, lies at most 1.3 above its base and faces mostly up, and the
                // highest such hit wins.
                foreach (RaycastHit h in Physics.RaycastAll(new Vector3(spot.x, b.max.y + 0.5f, spot.z), Vector3.down, b.size.y + 1f, -1, QueryTriggerInteraction.Ignore))
                {
                    if (h.collider == null || !h.collider.transform.IsChildOf(go.transform) || h.point.y > b.min.y + 1.3f || h.normal.y < 0.7f) continue;
                    if (float.IsNaN(_top) || h.point.y > _top) _top = h.point.y;
                }
            }
            catch { }
            // A top lower than 0.25 above the base counts as no top.
            if (float.IsNaN(_top) || _top < b.min.y + 0.25f)
            {
                // no top to work on: a spot in front of it at bench height
                _top = b.min.y + 0.9f;
                // The fallback spot stands 0.25 past the station's front edge.
                spot = new Vector3(b.center.x, 0, b.center.z) + _fwd * (depth + 0.25f);
            }
            _work = new Vector3(spot.x, _top, spot.z);
        }

        // The camera comes in over the work, pulled closer if something stands between.
        static void CamOn()
        {
            Vector3 look = _work + Vector3.up * 0.1f;
            // The eye sits 0.8 toward the player and 0.55 up, looking at a point 0.1 above the
            // work.
            Vector3 eye = _work + _fwd * 0.8f + Vector3.up * 0.55f;
            try
            {
                Vector3 dir = eye - look;
                float len = dir.magnitude;
                // The ray starts 0.25 out from the work, so props right at the work do not pull
                // the camera in.
                foreach (RaycastHit h in Physics.RaycastAll(look + dir / len * 0.25f, dir / len, len - 0.25f, -1, QueryTriggerInteraction.Ignore))
                {
                    if (h.collider == null) continue;
                    // Hits on the station itself, or on anything whose root name starts with
                    // "Player", do not pull the camera in.
                    if (_gSt?.P?.Go != null && h.collider.transform.IsChildOf(_gSt.P.Go.transform)) continue;
                    if ((h.collider.transform.root.name ?? "").StartsWith("Player")) continue;
                    float d = Vector3.Distance(look, h.point) - 0.08f;
                    // The camera is pulled in front of anything else in the way, but never closer
                    // than 0.45.
                    if (d < len) len = Mathf.Max(0.45f, d);
                }
                eye = look + dir / dir.magnitude * len;
            }
            catch { }
            Quaternion rot = Quaternion.LookRotation(look - eye, Vector3.up);
            try
            {
                var cam = Il2CppScheduleOne.DevUtilities.PlayerSingleton<Il2CppScheduleOne.PlayerScripts.PlayerCamera>.Instance;
                if (cam != null)
                {
                    // A 0.4 second blend to the close view, with free look turned off for the run.
                    cam.OverrideTransform(eye, rot, 0.4f, false);
                    cam.OverrideFOV(58f, 0.4f);
                    cam.SetCanLook(false);
                    // _camOn is set only once the camera was found, so CamOff reverses only an
                    // override that was actually made.
                    _camOn = true;
                }
            }
            catch { }
        }
        static void CamOff()
        {
            if (!_camOn) return;
            _camOn = false;
            try
            {
                var cam = Il2CppScheduleOne.DevUtilities.PlayerSingleton<Il2CppScheduleOne.PlayerScripts.PlayerCamera>.Instance;
                if (cam != null)
                {
                    // Returns over 0.4 seconds, matching the blend in CamOn.
                    cam.StopTransformOverride(0.4f, true, true);
                    cam.StopFOVOverride(0.4f);
                }
            }
            catch { }
        }

        /// <summary>
        /// Destroys the rig and nulls every part reference. With _rigFor back at -1, the next
        /// UpdateRig builds afresh.
        /// </summary>
        static void KillRig()
        {
            if (_rig != null)
            {
                try { UnityEngine.Object.Destroy(_rig); } catch { }
            }
            _rig = null;
            _rigFor = -1;
            _flames.Clear();
            _bubbles.Clear();
            _surface = null;
            _pot = null;
            _target = null;
            _jar = null;
            _zoneT = null;
            _slider = null;
            _bandT = null;
            _merc = null;
            _tube = null;
            _flame = null;
            _spoon = null;
            _line = null;
            _stream = null;
            _src = null;
            _fill = null;
            _vessel = null;
        }
        /// <summary>
        /// Ends a run on every path: finishing, cancelling, losing the station, Close and the dev
        /// unfreeze. With _steps null, StepsActive turns false.
        /// </summary>
        internal static void StepsCleanup()
        {
            KillRig();
            CamOff();
            _steps = null;
            _gSt = null;
            _devFreeze = false;
        }

        // The props for one step, built fresh each step.
        static void BuildRig(Step step)
        {
            KillRig();
            // With no station object no rig is built, and UpdateRig returns early every frame.
            if (_gSt?.P?.Go == null) return;
            Place(_gSt);
            _rig = new GameObject("WS_LabStepsRig");
            Color liq = Liquid(step);
            // Transparent glass if it could be made, otherwise the plain glass material.
            Material glass = GlassM() ?? Mt("glass", new Color(0.82f, 0.88f, 0.92f), 0.2f, 0.95f);
            Material steel = Mt("steel", new Color(0.55f, 0.57f, 0.6f), 0.85f, 0.6f);
            Material dark = Mt("dark", new Color(0.12f, 0.12f, 0.13f), 0.4f, 0.4f);
            Material liquid = Mt("liq", liq, 0.05f, 0.85f);
            Vector3 w = _work;
            switch (step.K)
            {
                case SK.Pour:
                case SK.Shake:
                    if (step.K == SK.Pour && IsGrow(_gSt.Spec))
                    {
                        // a grow bed: a flat tray that fills up to the green line round its edge
                        _bedPour = true;
                        _fill = Prim(PrimitiveType.Cube, w + Vector3.up * 0.01f, new Vector3(0.5f, 0.002f, 0.3f), liquid);
                        // The bed is 0.12 deep, so a line at 0.82 sits 0.1084 above the work.
                        // UpdateRig fills it on the same scale, so the soil reaches the line
                        // exactly when _v equals A.
                        float lineY = 0.01f + 0.12f * step.A;
                        Material line = Gl("line", new Color(0.3f, 1f, 0.45f));
                        Prim(PrimitiveType.Cube, w + Vector3.up * lineY + _fwd * 0.15f, new Vector3(0.52f, 0.006f, 0.006f), line);
                        Prim(PrimitiveType.Cube, w + Vector3.up * lineY - _fwd * 0.15f, new Vector3(0.52f, 0.006f, 0.006f), line);
                        Prim(PrimitiveType.Cube, w + Vector3.up * lineY + _right * 0.26f, new Vector3(0.006f, 0.006f, 0.3f), line);
                        Prim(PrimitiveType.Cube, w + Vector3.up * lineY - _right * 0.26f, new Vector3(0.006f, 0.006f, 0.3f), line);
                        bool water = step.T.ToLowerInvariant().Contains("water");
                        // Water pours from a can-shaped cylinder and anything else from a
                        // bag-shaped cube, both set off to the right above the bed.
                        _src = Prim(water ? PrimitiveType.Cylinder : PrimitiveType.Cube, w + Vector3.up * 0.42f + _right * 0.13f,
                                    water ? new Vector3(0.1f, 0.08f, 0.1f) : new Vector3(0.14f, 0.2f, 0.07f),
                                    water ? Mt("can", new Color(0.25f, 0.55f, 0.3f), 0.4f, 0.6f) : Mt("bag", new Color(0.45f, 0.33f, 0.2f)));
                        _stream = Prim(PrimitiveType.Cylinder, w + Vector3.up * 0.3f, new Vector3(0.018f, 0.1f, 0.018f), liquid);
                        // The stream is hidden until the mouse is held.
                        _stream.gameObject.SetActive(false);
                    }
                    else
                    {
                        _bedPour = false;
                        _vessel = Prim(PrimitiveType.Cylinder, w + Vector3.up * 0.14f, new Vector3(0.17f, 0.14f, 0.17f), glass);
                        Prim(PrimitiveType.Cylinder, w + Vector3.up * 0.004f, new Vector3(0.18f, 0.004f, 0.18f), steel);
                        _fill = Prim(PrimitiveType.Cylinder, w + Vector3.up * 0.01f, new Vector3(0.155f, 0.001f, 0.155f), liquid);
                        if (step.K == SK.Pour)
                        {
                            // The line uses the same 0.27 scale as UpdateRig's fill height, so the
                            // liquid's top meets the line exactly when _v equals A.
                            _line = Prim(PrimitiveType.Cylinder, w + Vector3.up * (0.01f + 0.27f * step.A), new Vector3(0.2f, 0.003f, 0.2f), Gl("line", new Color(0.3f, 1f, 0.45f)));
                            bool soil = step.T.ToLowerInvariant().Contains("soil");
                            _src = Prim(soil ? PrimitiveType.Cube : PrimitiveType.Cylinder, w + Vector3.up * 0.42f + _right * 0.13f,
                                        soil ? new Vector3(0.14f, 0.2f, 0.07f) : new Vector3(0.07f, 0.1f, 0.07f),
                                        soil ? Mt("bag", new Color(0.45f, 0.33f, 0.2f)) : Mt("bottle", Color.Lerp(liq, Color.white, 0.3f), 0.1f, 0.9f));
                            _stream = Prim(PrimitiveType.Cylinder, w + Vector3.up * 0.3f, new Vector3(0.018f, 0.1f, 0.018f), liquid);
                            _stream.gameObject.SetActive(false);
                        }
                        else
                        {
                            // the shake: the glass gets a lid and its contents move with it
                            _jar = _vessel;
                            Prim(PrimitiveType.Cylinder, w + Vector3.up * 0.3f, new Vector3(0.12f, 0.02f, 0.12f), dark).SetParent(_jar, true);
                            _fill.SetParent(_jar, true);
                        }
                    }
                    break;
                case SK.Stir:
                case SK.Heat:
                    // Stir and heat share the pot and its liquid surface. Only the spoon or the
                    // burner differ.
                    _pot = Prim(PrimitiveType.Cylinder, w + Vector3.up * 0.08f, new Vector3(0.24f, 0.08f, 0.24f), steel);
                    _surface = Prim(PrimitiveType.Cylinder, w + Vector3.up * 0.155f, new Vector3(0.215f, 0.01f, 0.215f), liquid);
                    if (step.K == SK.Stir)
                    {
                        _spoon = Prim(PrimitiveType.Cylinder, w + Vector3.up * 0.3f, new Vector3(0.018f, 0.16f, 0.018f), Mt("wood", new Color(0.6f, 0.45f, 0.28f)));
                        _spoonAt = w + Vector3.up * 0.16f + _right * 0.06f;
                    }
                    else
                    {
                        // the burner with its ring of flames, and a thermometer beside the pot
                        Prim(PrimitiveType.Cylinder, w - Vector3.up * 0.01f, new Vector3(0.27f, 0.015f, 0.27f), dark);
                        // Six flames in a ring of radius 0.075 round the burner. UpdateRig scales
                        // their heights with the heat.
                        for (int i = 0; i < 6; i++)
                        {
                            float ang = i / 6f * Mathf.PI * 2f;
                            _flames.Add(Prim(PrimitiveType.Capsule, w + new Vector3(Mathf.Cos(ang), 0, Mathf.Sin(ang)) * 0.075f + Vector3.up * 0.01f,
                                             new Vector3(0.03f, 0.03f, 0.03f), Gl("flame", new Color(1f, 0.55f, 0.15f))));
                        }
                        // The thermometer tube spans 0.4 units. A level v sits 0.4·v above its
                        // bottom, so the green band, the red mark near the top and the mercury all
                        // use the same 0-to-1 scale as _v.
                        Vector3 therm = w + _right * 0.3f + Vector3.up * 0.2f;
                        _tube = Prim(PrimitiveType.Cylinder, therm, new Vector3(0.035f, 0.2f, 0.035f), glass);
                        _bandT = Prim(PrimitiveType.Cylinder, therm + Vector3.up * (-0.2f + 0.4f * (step.A + step.B) * 0.5f),
                                      new Vector3(0.05f, 0.2f * (step.B - step.A), 0.05f), Gl("band", new Color(0.3f, 1f, 0.45f, 1f)));
                        Prim(PrimitiveType.Cylinder, therm + Vector3.up * 0.19f, new Vector3(0.05f, 0.012f, 0.05f), Gl("hot", new Color(1f, 0.2f, 0.15f)));
                        _merc = Prim(PrimitiveType.Cylinder, therm - Vector3.up * 0.2f, new Vector3(0.02f, 0.001f, 0.02f), Gl("merc", new Color(0.95f, 0.25f, 0.2f)));
                        // Five bubbles are made hidden and shown only once the level is near the
                        // band.
                        for (int i = 0; i < 5; i++)
                        {
                            Transform bubble = Prim(PrimitiveType.Sphere, w, Vector3.one * 0.02f, Mt("bub", Color.Lerp(liq, Color.white, 0.5f)));
                            bubble.gameObject.SetActive(false);
                            _bubbles.Add(bubble);
                        }
                    }
                    break;
                case SK.Click:
                    // The tray sits 0.12 back from the work, leaving room in front for the
                    // targets.
                    _vessel = Prim(PrimitiveType.Cube, w + Vector3.up * 0.02f - _fwd * 0.12f, new Vector3(0.32f, 0.04f, 0.2f), steel);
                    _fill = Prim(PrimitiveType.Cube, w + Vector3.up * 0.042f - _fwd * 0.12f, new Vector3(0.001f, 0.004f, 0.18f), liquid);
                    // The first click target appears when the rig is built. Hits then move it.
                    NewTarget3D(step);
                    break;
                case SK.Time:
                    // a track with a green zone and a slider running along it
                    Prim(PrimitiveType.Cube, w + Vector3.up * 0.03f, new Vector3(0.5f, 0.03f, 0.05f), dark);
                    _zoneT = Prim(PrimitiveType.Cube, w + Vector3.up * 0.05f, new Vector3(0.07f, 0.012f, 0.06f), Gl("zone", new Color(0.3f, 1f, 0.45f)));
                    _slider = Prim(PrimitiveType.Cube, w + Vector3.up * 0.09f, new Vector3(0.03f, 0.1f, 0.07f), steel);
                    Prim(PrimitiveType.Cylinder, w + Vector3.up * 0.16f, new Vector3(0.05f, 0.02f, 0.05f), Mt("knob", new Color(0.8f, 0.15f, 0.12f))).SetParent(_slider, true);
                    break;
            }
            // Recording the step here stops UpdateRig from rebuilding the rig on every frame.
            _rigFor = _si;
        }

        // A new spot to click, somewhere on the work in front of the tray.
        static void NewTarget3D(Step step)
        {
            // Nothing is placed before the rig exists. BuildRig calls this again once it does.
            if (_rig == null) return;
            if (_target != null)
            {
                try { UnityEngine.Object.Destroy(_target.gameObject); } catch { }
            }
            // A random spot across 0.44 of the width and between 0.02 and 0.16 toward the player.
            Vector3 at = _work + _right * ((float)_rng.NextDouble() * 0.44f - 0.22f) + _fwd * ((float)_rng.NextDouble() * 0.14f + 0.02f) + Vector3.up * 0.03f;
            // keepCol is true, so this sphere is the only prop the click raycast can hit.
            _target = Prim(PrimitiveType.Sphere, at, new Vector3(0.05f, 0.035f, 0.05f), Gl("target", Color.Lerp(Liquid(step), Color.white, 0.15f)), true);
        }

        static Ray MouseRay()
        {
            Vector2 m = Ui.MousePos;
            Camera cam = Camera.main;
            // With no main camera the ray points nowhere useful, so no target can be hit.
            if (cam == null) return new Ray(Vector3.zero, Vector3.forward);
            // ScreenPointToRay counts y from the bottom, so the mouse y is flipped against the
            // screen height first.
            return cam.ScreenPointToRay(new Vector3(m.x, Screen.height - m.y, 0));
        }

        // Moves the props to match where the step is: the fill, the pour, the flames, the slider.
        static void UpdateRig()
        {
            if (!StepsActive) return;
            // The Min keeps the index in range for the frame between the last step finishing and
            // the run ending.
            Step step = _steps[Mathf.Min(_si, _steps.Count - 1)];
            if (_rig == null || _rigFor != _si)
            {
                BuildRig(step);
                // The camera is brought in once, with the first rig. Later rebuilds leave it where
                // it is.
                if (!_camOn) CamOn();
            }
            if (_rig == null) return;
            Vector3 w = _work;
            float now = Time.unscaledTime;
            // Pouring is shown only while the mouse is held and the step is still being played.
            bool pouring = InputUtil.MouseHeld(0) && _doneAt < 0;
            switch (step.K)
            {
                case SK.Pour:
                {
                    float h = (_bedPour ? 0.12f : 0.27f) * Mathf.Clamp01(_v);
                    if (_bedPour)
                    {
                        _fill.position = w + Vector3.up * (0.01f + h * 0.5f);
                        _fill.localScale = new Vector3(0.5f, Mathf.Max(0.002f, h), 0.3f);
                    }
                    else
                    {
                        _fill.position = w + Vector3.up * (0.01f + h * 0.5f);
                        _fill.localScale = new Vector3(0.155f, Mathf.Max(0.001f, h * 0.5f), 0.155f);
                    }
                    // The source tips to 115 degrees while pouring and back to 15 when released,
                    // easing toward the target angle at a rate set by frame time.
                    float tilt = pouring ? 115f : 15f;
                    _src.rotation = Quaternion.Slerp(_src.rotation, Quaternion.AngleAxis(tilt, _fwd) * Quaternion.LookRotation(_fwd, Vector3.up), Time.unscaledDeltaTime * 8f);
                    Vector3 lip = _src.position + _src.up * 0.1f;
                    _stream.gameObject.SetActive(pouring);
                    if (pouring)
                    {
                        // The stream stretches from the source's lip down to the current fill
                        // surface, so it shortens as the level rises.
                        Vector3 bottom = w + Vector3.up * (0.01f + h);
                        Vector3 top = new Vector3(w.x, lip.y, w.z);
                        _stream.position = (top + bottom) * 0.5f;
                        _stream.localScale = new Vector3(0.016f, Mathf.Max(0.01f, (top.y - bottom.y) * 0.5f), 0.016f);
                    }
                    break;
                }
                case SK.Shake:
                {
                    // The sway amplitude grows with recent shaking speed, up to 0.02 either side.
                    float sway = Mathf.Sin(now * 38f) * 0.02f * Mathf.Clamp01(_shakeRecent * 0.02f);
                    _jar.position = w + Vector3.up * 0.14f + _right * sway;
                    _jar.rotation = Quaternion.AngleAxis(sway * 400f, _fwd) * Quaternion.LookRotation(_fwd, Vector3.up);
                    float done = Mathf.Clamp01(_shake / 5200f);
                    // The contents ripple less as the shake nears done, settling at 0.06 when
                    // complete.
                    _fill.localScale = new Vector3(0.155f, 0.06f + 0.02f * Mathf.Sin(now * 20f) * (1f - done), 0.155f);
                    break;
                }
                case SK.Stir:
                {
                    _spoon.position = _spoonAt + Vector3.up * 0.1f;
                    // The spoon leans toward where its tip is, away from the pot's centre.
                    _spoon.rotation = Quaternion.LookRotation(_fwd, (Vector3.up + (_spoonAt - (w + Vector3.up * 0.16f)) * 2f).normalized);
                    float done = Mathf.Clamp01(_ang / (step.A * Mathf.PI * 2f));
                    Renderer ren = _surface.GetComponent<Renderer>();
                    if (ren != null)
                    {
                        // it darkens as it comes together
                        ren.sharedMaterial = Mt("liq", Color.Lerp(Liquid(step), Liquid(step) * 0.6f + new Color(0.1f, 0.08f, 0.05f), done), 0.05f, 0.85f);
                    }
                    // The surface turns at half the stirred angle, so it visibly swirls with the
                    // spoon.
                    _surface.rotation = Quaternion.AngleAxis(_ang * Mathf.Rad2Deg * 0.5f, Vector3.up) * Quaternion.LookRotation(_fwd, Vector3.up);
                    break;
                }
                case SK.Heat:
                {
                    for (int i = 0; i < _flames.Count; i++)
                    {
                        // Flame height runs from 0.02 when cold to 0.13 when at full heat, with a
                        // flicker of 20% that is offset per flame.
                        float fh = (0.02f + 0.11f * _v) * (0.8f + 0.2f * Mathf.Sin(now * 13f + i * 1.7f));
                        _flames[i].localScale = new Vector3(0.03f, fh, 0.03f);
                        Vector3 at = _flames[i].position;
                        _flames[i].position = new Vector3(at.x, w.y + 0.005f + fh * 0.5f, at.z);
                    }
                    float merc = 0.4f * Mathf.Clamp01(_v);
                    _merc.position = w + _right * 0.3f + Vector3.up * (merc * 0.5f);
                    _merc.localScale = new Vector3(0.02f, Mathf.Max(0.001f, merc * 0.5f), 0.02f);
                    for (int i = 0; i < _bubbles.Count; i++)
                    {
                        // Bubbles show once the level passes 90% of the band's lower edge. They
                        // grow to 1.8 times their size once it is above 0.94, the burning zone.
                        bool boiling = _v > step.A * 0.9f;
                        _bubbles[i].gameObject.SetActive(boiling);
                        if (boiling)
                        {
                            float rise = (now * (0.8f + _v * 2f) + i * 0.37f) % 1f;
                            float round = i * 2.1f + now * 0.3f;
                            _bubbles[i].position = w + Vector3.up * 0.16f + new Vector3(Mathf.Cos(round), 0, Mathf.Sin(round)) * 0.05f * (i % 3 + 1) * 0.6f + Vector3.up * rise * 0.02f;
                            _bubbles[i].localScale = Vector3.one * (0.012f + 0.01f * rise) * (_v > 0.94f ? 1.8f : 1f);
                        }
                    }
                    break;
                }
                case SK.Click:
                {
                    // The tray's fill grows from its left edge in step with hits. Five of ten hits
                    // fills half its width.
                    float done = Mathf.Clamp01(_hits / Mathf.Max(1f, step.A));
                    _fill.localScale = new Vector3(Mathf.Max(0.001f, 0.3f * done), 0.004f + 0.02f * done, 0.18f);
                    _fill.position = _vessel.position + Vector3.up * (0.022f + 0.01f * done) - _right * (0.15f - 0.15f * done);
                    if (_target != null)
                    {
                        _target.localScale = new Vector3(0.05f, 0.035f, 0.05f) * (1f + 0.12f * Mathf.Sin(now * 6f));
                    }
                    break;
                }
                case SK.Time:
                    // Zone and slider use the same mapping, so a marker value equal to _zone puts
                    // the slider over the centre of the green.
                    _zoneT.position = w + Vector3.up * 0.05f + _right * (-0.22f + 0.44f * _zone);
                    _slider.position = w + Vector3.up * 0.09f + _right * (-0.22f + 0.44f * _marker);
                    break;
            }
        }

        // The run's own window: a strip at the top with the step, its hint and how far along it is.
        static void DrawSteps(StationSpec spec)
        {
            // Ticks here too. StepsTick's frame check stops a second advance when Update has
            // already run it.
            StepsTick();
            // The tick may have just finished or cancelled the run, in which case there is nothing
            // left to draw.
            if (!StepsActive) return;
            Step step = _steps[Mathf.Min(_si, _steps.Count - 1)];
            Ui.Fill(R(220, 0, 800, 92), new Color(0.05f, 0.055f, 0.06f, 0.72f));
            Label(236, 6, 600, 30, spec.Name.ToUpperInvariant() + "  -  STEP " + (_si + 1) + " OF " + _steps.Count, 15, Head);
            Label(236, 32, 760, 30, step.T, 22, Color.white);
            string hint = step.H;
            int bar = hint.LastIndexOf('|');
            // The hint shown drops the seconds a heat step carries after the '|'.
            if (bar >= 0) hint = hint.Substring(0, bar);
            Label(236, 62, 760, 24, hint, 14, Sub, TextAnchor.MiddleLeft, false);
            if (Button(1030, 8, 120, 34, "Stop (Esc)", Steel, true, 14))
            {
                CancelSteps();
                return;
            }
            string count = null;
            switch (step.K)
            {
                case SK.Click:
                    count = _hits + " / " + (int)step.A;
                    break;
                case SK.Time:
                    count = _presses + " / " + (int)step.A;
                    break;
                case SK.Stir:
                    count = Mathf.RoundToInt(Mathf.Clamp01(_ang / (step.A * Mathf.PI * 2f)) * 100f) + "%";
                    break;
                case SK.Shake:
                    count = Mathf.RoundToInt(Mathf.Clamp01(_shake / 5200f) * 100f) + "%";
                    break;
                case SK.Heat:
                {
                    float secs = 8f;
                    try { secs = float.Parse(step.H.Substring(step.H.LastIndexOf('|') + 1), System.Globalization.CultureInfo.InvariantCulture); } catch { }
                    bool inBand = _v >= step.A && _v <= step.B;
                    // The countdown includes the 1.5 second warm-up, so an 8 second hold starts at
                    // 9.5.
                    count = Mathf.Max(0, secs + 1.5f - _t).ToString("0.0") + " s  "
                          + (_v > 0.94f ? "TOO HOT!" : inBand ? "in the green" : _v < step.A ? "too cool" : "too hot");
                    break;
                }
            }
            if (count != null)
            {
                Label(1030, 50, 190, 34, count, 16, Color.white);
            }
            if (_stepMsg != null)
            {
                // Messages that start with "Burnt", "It over" or "Sloppy" are drawn in the bad
                // colour and the rest in the good colour.
                Label(220, 790, 800, 50, _stepMsg, 26,
                      _stepMsg.StartsWith("Burnt") || _stepMsg.StartsWith("It over") || _stepMsg.StartsWith("Sloppy") ? Bad : Good,
                      TextAnchor.MiddleCenter, true);
            }
        }

        // Dev: open a station's run at a given step and progress and hold it there.
        internal static string DevDemo(string station, int recipe, int step, float prog)
        {
            // Finds the first placed station whose name contains the given text, ignoring case.
            LabStations.Station st = LabStations.All.Find(x => x.P?.Go != null && x.Spec != null
                                                              && x.Spec.Name.IndexOf(station, StringComparison.OrdinalIgnoreCase) >= 0);
            if (st == null)
            {
                return "no placed station " + station;
            }
            if (!Open) Show(st);
            _st = st;
            // The recipe index is clamped into the station's list before use.
            recipe = Mathf.Clamp(recipe, 0, st.Spec.Recipes.Length - 1);
            _sel = recipe;
            RecipeSpec r = st.Spec.Recipes[recipe];
            _steps = StepsFor(st.Spec, r);
            _score = new float[_steps.Count];
            _gSt = st;
            _gRecipe = recipe;
            _gN = 1;
            _gR = r;
            _burnt = false;
            _soil = IsGrow(st.Spec) ? "soil" : null;
            _stepMsg = null;
            _si = Mathf.Clamp(step, 0, _steps.Count - 1);
            // Earlier steps are given 0.9, so finishing from here grades as if they went well.
            for (int i = 0; i < _si; i++)
            {
                _score[i] = 0.9f;
            }
            ResetStep();
            Step cur = _steps[_si];
            // Presets the step's progress from prog. A pour at 0.7 sits at 70% full, and a 5-count
            // click step gets 3 hits.
            switch (cur.K)
            {
                case SK.Pour:
                    _v = prog;
                    _poured = true;
                    break;
                case SK.Stir:
                    _ang = prog * cur.A * Mathf.PI * 2f;
                    _stirAll = 1f;
                    _stirIn = 0.9f;
                    break;
                case SK.Heat:
                    _v = prog;
                    _t = 3f;
                    break;
                case SK.Click:
                    _hits = (int)(prog * cur.A);
                    break;
                case SK.Time:
                    _marker = prog;
                    _presses = (int)(prog * cur.A);
                    break;
                case SK.Shake:
                    _shake = prog * 5200f;
                    break;
            }
            // Frozen so the step holds its preset state. The forced _rigFor makes the next
            // UpdateRig build its rig.
            _devFreeze = true;
            _rigFor = -1;
            return st.Spec.Name + " / " + r.Name + ": step " + (_si + 1) + " of " + _steps.Count + ": " + cur.T;
        }

        // Dev: finish the open run with every step at the given score.
        internal static string DevComplete(float score)
        {
            if (!StepsActive)
            {
                return "no steps open";
            }
            _devFreeze = false;
            for (int i = 0; i < _score.Length; i++)
            {
                _score[i] = score;
            }
            // A score of 0 or less marks the run burnt, so FinishSteps drops quality two steps.
            _burnt = score <= 0f;
            LabStations.Station st = _gSt;
            // The queue count before loading is kept, so the reply shows how many batches went in.
            int before = st.Queue.Count;
            FinishSteps();
            // The reply includes the last queued batch's quality and the toast FinishSteps set.
            return "queue " + before + " -> " + st.Queue.Count
                 + (st.Queue.Count > 0 ? " last q " + st.Queue[st.Queue.Count - 1] : "") + " | " + _toast;
        }

        internal static string DevUnfreeze()
        {
            // Ends the held run through StepsCleanup without loading anything.
            StepsCleanup();
            return "ok";
        }
    }
}
