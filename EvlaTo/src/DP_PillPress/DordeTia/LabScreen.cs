/*
 * Runs the window for one placed station, plus the hands-on mixing steps that set a batch's
 * quality before it is loaded. Show and Close flip the shared Open flag, register the menu and
 * suppress other input. Update closes the window on Esc, on the use key, or when the station's
 * object is gone, and hands control to StepsTick while steps are active. Draw lays the panel out
 * at a 1240x900 design size scaled to the screen, and sends load buttons through LoadByHand.
 * LoadByHand either loads at once or fills the _g* fields and a step list. StepsTick scores each
 * step from the mouse, UpdateRig animates the primitives built on the station, and FinishSteps
 * turns the scores into StepShift around one LabStations.Load call.
 */
using System;
using System.Collections.Generic;
using DP_PillPress.ElleFen;
using DP_PillPress.ZenroLix;
using UnityEngine;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.PlayerScripts;
using MelonLoader;

namespace DP_PillPress.DordeTia
{
    // Window for one station: pick a recipe, check the pockets for the mats, see
    // what it makes, and set it going. Nothing is taken until you press a button.
    internal static class LabScreen
    {
        /// <summary>
        /// Key passed to both FortifyApi.OpenMenu and FortifyApi.CloseMenu, so the open and close
        /// calls must use this same string to pair up.
        /// </summary>
        const string MenuName = "DordeTiacreen";
        /// <summary>
        /// Shared open flag: Show returns early while it is set, so only one window exists at a
        /// time, and Update and Draw do nothing while it is false.
        /// </summary>
        public static bool Open;
        /// <summary>
        /// Station being shown; Close clears it, and Update closes the window as soon as it or its
        /// placed object is gone.
        /// </summary>
        static LabStations.Station _st;
        /// <summary>
        /// Index of the recipe on display in the right-hand panel; it can differ from st.Recipe,
        /// the one the station is running.
        /// </summary>
        static int _sel;
        /// <summary>
        /// Index of the first of the five recipe rows drawn; Draw clamps it to 0..Recipes.Length-5.
        /// </summary>
        static int _recScroll;
        /// <summary>
        /// Station the scroll position was last set up for; a different station in _st makes Draw
        /// recentre the list on _sel.
        /// </summary>
        static LabStations.Station _recFor;
        /// <summary>
        /// Frame of opening; Update ignores all keys for the first two frames after Show.
        /// </summary>
        static int _openedFrame;
        /// <summary>
        /// Unscaled time of opening; the use key only closes the window once 0.3 s have passed
        /// since then.
        /// </summary>
        static float _openedAt;
        /// <summary>
        /// Frame at which a deferred close runs; -1 means none is pending. Esc sets it three frames
        /// ahead.
        /// </summary>
        static int _closeAt = -1;
        /// <summary>
        /// Panel origin in screen pixels and its scale, recomputed at the start of every Draw and
        /// read by R, F and MouseV; before the first Draw they are zero offset and scale 1.
        /// </summary>
        static float _ox, _oy, _s = 1f;
        /// <summary>
        /// Panel colours, fixed at load and shared by every draw call.
        /// </summary>
        static readonly Color Bg = new Color(0.055f, 0.06f, 0.065f, 0.97f);
        static readonly Color Row = new Color(0.12f, 0.13f, 0.14f, 1f);
        static readonly Color Sub = new Color(0.70f, 0.72f, 0.75f);
        static readonly Color Dim = new Color(0.2f, 0.21f, 0.22f);
        static readonly Color Steel = new Color(0.27f, 0.29f, 0.32f);
        static readonly Color Good = new Color(0.45f, 0.85f, 0.5f);
        static readonly Color Bad = new Color(0.95f, 0.45f, 0.4f);
        static readonly Color Gold = new Color(0.95f, 0.75f, 0.3f);
        static readonly Color GameBlue = new Color(0.22f, 0.47f, 0.86f);
        static readonly Color Head = new Color(0.64f, 0.68f, 0.74f);
        /// <summary>
        /// Unscaled time after which the toast stops being drawn.
        /// </summary>
        static float _toastUntil;
        /// <summary>
        /// Message under the panel; null shows nothing, and each Toast call replaces the previous
        /// one.
        /// </summary>
        static string _toast;
        /// <summary>
        /// Next unscaled time the worker and shelf button labels are rebuilt; setting it to 0
        /// forces a rebuild on the next Draw.
        /// </summary>
        static float _labelsAt;
        /// <summary>
        /// Cached button captions from LabWorkers; they start empty, so the first Draw fills them
        /// because _labelsAt begins at 0.
        /// </summary>
        static string _wLabel = "";
        static string _sLabel = "";
        static string _oLabel = "";

        /// <summary>
        /// Highlight colour for selected rows, primary buttons and progress; it resolves to
        /// GameBlue.
        /// </summary>
        static Color Accent
        {
            get { return GameBlue; }
        }

        /// <summary>
        /// Opens the window on a station and resets per-open state; a second call while already
        /// open, or with a null station, is ignored.
        /// </summary>
        public static void Show(LabStations.Station st)
        {
            // Guards against re-entry, so the menu is registered and input suppressed only once
            // per open.
            if (Open || st == null) return;
            Open = true;
            _st = st;
            // Clears any close left pending by Esc in an earlier open, so the new window doesn't
            // shut on a stale frame number.
            _closeAt = -1;
            _toast = null;
            _labelsAt = 0f;
            // Open at the batch they are running, so changing one is a click and
            // not a hunt through the list.
            _sel = st.Queue.Count > 0 ? st.Recipe
                : Mathf.Clamp(st.Recipe, 0, System.Math.Max(0, st.Spec.Recipes.Length - 1));
            // Recorded so Update can ignore keys for the first frames and the use key for the
            // first 0.3 s after opening.
            _openedFrame = Time.frameCount;
            _openedAt = Time.unscaledTime;
            // Registers the menu, switches off the rest of the game's input handling through
            // InputUtil, and sets typing mode; a Typing failure is swallowed so the window still
            // opens.
            FortifyApi.OpenMenu(MenuName);
            InputUtil.Suppressed = true;
            try { FortifyApi.Typing(true); }
            catch { }
        }

        /// <summary>
        /// Closes the window: any hands-on steps are torn down first (rig, camera override, step
        /// state), then input and typing mode are handed back and the menu is unregistered.
        /// </summary>
        public static void Close()
        {
            // Makes Close safe to call more than once, since Update, Draw and the dev buttons can
            // all reach it.
            if (!Open) return;
            // Runs before _st is cleared so a batch being mixed is dropped with nothing loaded and
            // the camera override is released.
            StepsCleanup();
            Open = false;
            _closeAt = -1;
            _st = null;
            InputUtil.Suppressed = false;
            try { FortifyApi.Typing(false); }
            catch { }
            FortifyApi.CloseMenu(MenuName);
        }

        /// <summary>
        /// Per-frame control: it closes on a lost station, defers to the steps while they run,
        /// carries out a pending close, and otherwise watches Esc and the use key.
        /// </summary>
        public static void Update()
        {
            if (!Open) return;
            // The placed station can be removed while the window is open; without this check the
            // drawing would dereference a missing object.
            if (_st == null || _st.P == null || _st.P.Go == null)
            {
                Close();
                return;
            }
            // While steps are active their own tick handles Esc (cancelling the steps) and nothing
            // else here runs.
            if (StepsActive)
            {
                StepsTick();
                return;
            }
            // A pending close waits for its frame; all other input is ignored until then.
            if (_closeAt >= 0)
            {
                if (Time.frameCount >= _closeAt) Close();
                return;
            }
            // The first two frames after Show are skipped, so a key press reported on the opening
            // frame isn't acted on.
            if (Time.frameCount - _openedFrame < 2) return;

            // Esc counts through Input System polling.
            if (InputUtil.RawDown(KeyCode.Escape))
            {
                // Esc doesn't close at once: the close runs three frames later in the branch
                // above.
                _closeAt = Time.frameCount + 3;
                return;
            }
            // The use key closes the window, but only once 0.3 s of unscaled time have passed
            // since opening.
            if (Time.unscaledTime - _openedAt > 0.3f
                && InputUtil.RawDown(FortifyApi.UseKey)) Close();
        }

        // ----- drawing -----
        // Scaled with the screen so the panel keeps its shape. Laid out at 1080p.

        static void Toast(string s)
        {
            // Sets the message drawn at the bottom of the panel for the next five seconds of
            // unscaled time, replacing any earlier one.
            _toast = s;
            _toastUntil = Time.unscaledTime + 5f;
        }

        /// <summary>
        /// Maps layout units to screen pixels using the scale and origin set by Draw. For example,
        /// at 1920x1080 the scale is 1.1 and the origin (278, 45), so R(28, 16, ...) starts at x =
        /// 308.8.
        /// </summary>
        static Rect R(float x, float y, float w, float h)
        {
            return new Rect(_ox + x * _s, _oy + y * _s, w * _s, h * _s);
        }

        /// <summary>
        /// Scales a layout font size, with a floor of 9 px so text stays readable on small screens;
        /// for example, size 12 at scale 0.5 gives 6, raised to 9.
        /// </summary>
        static int F(int size)
        {
            return Mathf.Max(9, Mathf.RoundToInt(size * _s));
        }

        /// <summary>
        /// Draws text in layout units; it defaults to middle-left and bold, and most descriptive
        /// lines here pass bold false.
        /// </summary>
        static void Label(float x, float y, float w, float h, string text, int size,
            Color c, TextAnchor a = TextAnchor.MiddleLeft, bool bold = true)
        {
            Ui.Text(R(x, y, w, h), text, F(size), c, a, bold);
        }

        /// <summary>
        /// Draws a flat button and returns true only for a click while enabled. A disabled button
        /// is drawn Dim with grey text and never reports a click, which is what keeps the worker
        /// buttons below from acting on a null job.
        /// </summary>
        static bool Button(float x, float y, float w, float h, string label, Color col,
            bool enabled = true, int size = 16, bool selected = false)
        {
            Rect r = R(x, y, w, h);
            bool hover = enabled && Ui.Hover(r);
            // Hovering lightens the base colour 18% toward white; a disabled button ignores hover.
            Color c = !enabled ? Dim
                : hover ? Color.Lerp(col, Color.white, 0.18f) : col;
            Ui.Fill(r, c);
            // A null label draws just the coloured block.
            if (label != null)
            {
                Ui.Text(r, label, F(size),
                    enabled ? Color.white : new Color(0.5f, 0.5f, 0.52f),
                    TextAnchor.MiddleCenter);
            }
            return enabled && Ui.Click(r);
        }

        // The recipe's item picture, or a plain swatch when there isn't one yet.
        static void Icon(float x, float y, float size, Sprite sp, Color fallback)
        {
            Ui.Fill(R(x, y, size, size), new Color(0.08f, 0.085f, 0.09f));
            try
            {
                if (sp != null && sp.texture != null)
                {
                    Ui.Image(R(x + 2f, y + 2f, size - 4f, size - 4f), sp.texture);
                    return;
                }
            }
            catch { }
            Ui.Fill(R(x + size * 0.25f, y + size * 0.25f, size * 0.5f, size * 0.5f), fallback);
        }

        /// <summary>
        /// Formats game minutes as text. The value is rounded and negatives become 0: 125.4 gives
        /// "2 h 5 min", 120 gives "2 h", 59.6 rounds to 60 and gives "1 h", and 42 gives "42 min".
        /// </summary>
        public static string Dur(float minutes)
        {
            int m = Mathf.Max(0, Mathf.RoundToInt(minutes));
            if (m >= 60)
            {
                int h = m / 60;
                m = m % 60;
                return m == 0 ? h + " h" : h + " h " + m + " min";
            }
            return m + " min";
        }

        /// <summary>
        /// Draws the whole window each call. In steps mode it draws only the step header (which
        /// also ticks the steps); otherwise it draws the recipe list, the recipe detail, the worker
        /// row, the station progress, the toast and the dev row.
        /// </summary>
        public static void Draw()
        {
            if (!Open || _st == null) return;
            // The scale is the smaller of the height/1080 and width/1920 ratios times 1.1, clamped
            // to 0.5..2, so the 1240x900 panel keeps its shape. For example, at 2560x1440 the
            // scale is 1.333x1.1 = 1.467.
            _s = Mathf.Clamp(Mathf.Min(Screen.height / 1080f, Screen.width / 1920f) * 1.1f,
                0.5f, 2f);
            // Centres the scaled panel; on a screen narrower than the scaled panel the origin goes
            // negative and the edges are cut off.
            _ox = (Screen.width - 1240f * _s) * 0.5f;
            _oy = (Screen.height - 900f * _s) * 0.5f;

            var st = _st;
            var spec = st.Spec;
            // Steps mode hides the panel so the camera's view of the station stays clear.
            if (StepsActive)
            {
                DrawSteps(spec);
                return;
            }
            Ui.Fill(R(0f, 0f, 1240f, 900f), Bg);

            Label(28f, 16f, 800f, 44f, spec.Name.ToUpperInvariant(), 30, Color.white);
            Label(28f, 56f, 1000f, 22f,
                LabHost.Def.Title + ". Load batches from your pockets or give it to a worker. It runs in game time and keeps what it makes until you take it.",
                14, Sub, TextAnchor.MiddleLeft, false);

            // Returns straight after Close so nothing below reads the now-null _st.
            if (Button(1080f, 18f, 132f, 40f, "Close (Esc)", Steel, true, 15)) { Close(); return; }

            // ----- recipes -----
            Label(28f, 96f, 330f, 24f, "RECIPES", 14, Head);
            // Five rows fit, so with 12 recipes maxScroll is 7 and the last page shows recipes 8
            // to 12; with 5 or fewer it is 0 and the paging buttons are hidden.
            int maxScroll = Math.Max(0, spec.Recipes.Length - 5);
            // When the station changes, the scroll is set so the selected recipe is visible: with
            // _sel 8 it becomes 4, putting the selection on the fifth row.
            if (_recFor != st)
            {
                _recFor = st;
                _recScroll = Mathf.Clamp(_sel - (5 - 1), 0, maxScroll);
            }
            // The mouse wheel over the list area moves it one row per event, and the event is used
            // up so nothing else also scrolls. The try guards against Event access failing.
            try
            {
                Event ev = Event.current;
                if (ev != null && ev.type == EventType.ScrollWheel)
                {
                    Rect listR = R(28f, 124f, 330f, 380f);
                    if (listR.Contains(ev.mousePosition))
                    {
                        _recScroll += ev.delta.y > 0f ? 1 : -1;
                        ev.Use();
                    }
                }
            }
            catch { }
            // Clamped after any wheel change, so scrolling past either end stops at 0 or
            // maxScroll.
            _recScroll = Mathf.Clamp(_recScroll, 0, maxScroll);
            if (maxScroll > 0)
            {
                // Paging moves five rows, clamped at the ends; for example, from scroll 5 of max
                // 7, "More" goes to 7 and "Previous" goes to 0.
                if (Button(28f, 508f, 160f, 40f, "Previous", Steel, _recScroll > 0, 15))
                    _recScroll = Mathf.Max(0, _recScroll - 5);
                if (Button(198f, 508f, 160f, 40f, "More", Steel, _recScroll < maxScroll, 15))
                    _recScroll = Mathf.Min(maxScroll, _recScroll + 5);
                // Shows the visible range, for example "6-10 of 12 recipes" at scroll 5.
                Label(28f, 550f, 330f, 22f,
                    (_recScroll + 1) + "-" + Math.Min(spec.Recipes.Length, _recScroll + 5)
                    + " of " + spec.Recipes.Length + " recipes (scroll for more)",
                    12, Sub, TextAnchor.MiddleLeft, false);
            }
            // Draws up to five rows 76 units apart starting at y 124; each row is 68 tall, leaving
            // an 8-unit gap.
            for (int i = _recScroll; i < spec.Recipes.Length && i < _recScroll + 5; i++)
            {
                var r = spec.Recipes[i];
                float y = 124 + (i - _recScroll) * 76;
                bool on = i == _sel;
                Rect h = R(28f, y, 330f, 68f);
                bool hover = Ui.Hover(h);
                // The shown recipe is filled with the accent at 60% brightness, a hovered row is
                // lightened, and others use the plain row colour.
                Ui.Fill(h, on ? new Color(Accent.r * 0.6f, Accent.g * 0.6f, Accent.b * 0.6f, 1f)
                    : hover ? new Color(0.17f, 0.18f, 0.2f) : Row);
                Icon(36f, y + 8, 52f, LabInv.IconOfOutput(r), Accent);
                Label(98f, y + 6f, 254f, 30f, r.Name, 17, Color.white);
                Label(98f, y + 34f, 254f, 26f,
                    "Makes " + r.OutQty + ", " + Dur(LabStations.Minutes(r)) + " a batch",
                    13, Sub, TextAnchor.MiddleLeft, false);
                // A mark on the one being made, beside the highlight for the one
                // showing, so they never look like the same choice.
                if (st.Queue.Count > 0 && st.Recipe == i)
                    Ui.Fill(R(28f, y, 5f, 68f), Good);
                // A click only changes which recipe is displayed; nothing is loaded here.
                if (Ui.Click(h))
                {
                    _sel = i;
                    // Pick it for them while they're busy too, so the change isn't
                    // a mystery three hours later.
                    if (st.Job != null && !string.IsNullOrEmpty(st.Job.Worker)
                        && st.Job.Recipe != i)
                    {
                        // A station with an assigned worker has its job switched to the clicked
                        // recipe and saved via LabStations.Store, with a toast to say so.
                        st.Job.Recipe = i;
                        LabStations.Store(st);
                        Toast("Your worker makes " + r.Name + " from now on.");
                    }
                }
            }

            // ----- what it takes / what it makes -----
            var cur = spec.Recipes.Length == 0
                ? null
                : spec.Recipes[Mathf.Clamp(_sel, 0, spec.Recipes.Length - 1)];
            // The detail block; cur is null only when the station has no recipes, and _sel is
            // clamped before indexing so a stale selection can't go out of range.
            Ui.Fill(R(384f, 96f, 828f, 470f), Row);
            if (cur != null)
            {
                Label(404f, 104f, 788f, 34f, cur.Name, 24, Color.white);
                if (!string.IsNullOrEmpty(cur.Note))
                    Label(404f, 136f, 788f, 22f, cur.Note, 14, Sub, TextAnchor.MiddleLeft, false);

                Label(404f, 166f, 300f, 22f, "TAKES, EACH BATCH", 13, Head);
                float iy = 192f;
                // Computed once per draw and used to enable the load buttons below.
                int canMake = LabStations.CanMake(cur);
                foreach (var inp in cur.Inputs)
                {
                    // Each input row shows the per-batch quantity and the amount held, green when
                    // it covers one batch and red when it doesn't.
                    int have = LabInv.Have(inp);
                    bool ok = have >= inp.Qty;
                    Icon(404f, iy, 46f, LabInv.IconOf(inp), Steel);
                    Label(462f, iy, 420f, 46f, inp.Qty + " x " + LabInv.NameOf(inp),
                        18, Color.white);
                    Label(952f, iy, 240f, 46f, "you have " + have, 16, ok ? Good : Bad,
                        TextAnchor.MiddleRight);
                    iy += 54f;
                }

                // What it makes comes right under it, so the eye doesn't go
                // hunting across the panel to see what a recipe is worth.
                iy += 6f;
                Label(404f, iy, 300f, 22f, "MAKES", 13, Head);
                iy += 26f;
                Icon(404f, iy, 46f, LabInv.IconOfOutput(cur), Accent);
                // An item output is named through LabInv; a product output is looked up in the
                // definition, and a lookup that finds nothing leaves the name empty.
                string outProd = cur.OutProduct == null
                    ? LabInv.ItemName(cur.OutItem)
                    : LabHost.Def.Product(cur.OutProduct)?.Name;
                Label(462f, iy, 460f, 46f, cur.OutQty + " x " + outProd,
                    18, Color.white);
                // Any input that is a specific product, or any-of-a-type, means the output quality
                // follows the inputs rather than the recipe's fixed Quality.
                bool fromInput = false;
                foreach (var x in cur.Inputs)
                    if (x.Product != null || x.AnyOfType) fromInput = true;
                // Picks the quality note: blank for an item output, the fixed quality when nothing
                // comes from inputs, otherwise a note that Boost > 0 gives one step up.
                string how = cur.OutProduct == null ? ""
                    : !fromInput ? "quality: " + LabInv.QualityName(cur.Quality)
                    : cur.Boost > 0 ? "quality: one step better than what goes in"
                    : "quality: as good as what goes in";
                Label(882f, iy, 310f, 46f, how, 14, Sub, TextAnchor.MiddleRight, false);
                iy += 62f;

                // Busy on something else, so this one can't be loaded.
                if (st.Queue.Count > 0 && st.Recipe != _sel)
                {
                    // Shown instead of the load buttons when the station is busy on another
                    // recipe; the running recipe itself stays loadable, because the condition also
                    // checks st.Recipe against _sel.
                    Label(404f, iy, 788f, 40f, "Busy with " + st.Current?.Name + ". Wait for it to finish to start another recipe (you can still load more of that one).",
                        15, Gold, TextAnchor.MiddleLeft, false);
                }
                else
                {
                    // Each load button goes through LoadByHand, which may open the mixing steps
                    // instead of loading at once; one batch needs canMake ≥ 1 and five need
                    // canMake ≥ 5.
                    if (Button(404f, iy, 210f, 46f, "Load 1 batch", Accent, canMake >= 1, 17))
                        LoadByHand(st, _sel, 1, cur);
                    if (Button(628f, iy, 210f, 46f, "Load 5 batches", Steel, canMake >= 5, 17))
                        LoadByHand(st, _sel, 5, cur);
                    // "Load all" is capped at 50 batches: canMake 73 loads 50, and canMake 0
                    // disables the button and drops the count from its label.
                    int all = Math.Min(canMake, 50);
                    if (Button(852f, iy, 230f, 46f,
                            all <= 0 ? "Load all I can" : "Load all I can (" + all + ")",
                            Steel, all >= 1, 17))
                        LoadByHand(st, _sel, all, cur);
                    // Shows a red note when even one batch can't be made.
                    if (canMake < 1)
                        Label(1096f, iy, 96f, 46f, "Not enough in your pockets.", 14, Bad,
                            TextAnchor.MiddleLeft, false);
                }
            }

            // ----- worker -----
            Ui.Fill(R(28f, 584f, 1184f, 106f), Row);
            // The worker row; has is true only for a job with a named worker, and it gates the
            // shelf and restock buttons.
            Label(48f, 592f, 120f, 22f, "WORKER", 13, Head);
            var j = st.Job;
            bool has = j != null && !string.IsNullOrEmpty(j.Worker);
            // Walk the shelf list at most twice a second, not every frame: a lot of
            // shelves on the map means a lot of walking.
            if (Time.unscaledTime >= _labelsAt)
            {
                // Labels are rebuilt at most every 0.5 s of unscaled time, or on the next draw
                // after a button resets _labelsAt.
                _labelsAt = Time.unscaledTime + 0.5f;
                _wLabel = LabWorkers.WorkerLabel(st);
                _sLabel = LabWorkers.ShelfLabel(st, false);
                _oLabel = LabWorkers.ShelfLabel(st, true);
            }
            Label(150f, 592f, 1040f, 22f,
                !has ? "Give the station to one of your workers: they keep it loaded from a shelf and put what's made on a shelf."
                : "Keeps up to 3 batches of " + LabWorkers.RecipeOf(st)?.Name
                    + " loaded from a shelf and puts what's made on a shelf. Click a recipe to change it.",
                13, Sub, TextAnchor.MiddleLeft, false);
            // Cycles the worker (passing the shown recipe) and toasts the result; resetting
            // _labelsAt makes the new names show on the next draw instead of up to half a second
            // later.
            if (Button(48f, 620f, 330f, 40f, _wLabel, has ? Accent : Steel, true, 15))
            {
                Toast(LabWorkers.NextWorker(st, _sel));
                _labelsAt = 0f;
            }
            // Input and output shelf pickers; they are disabled until a worker is assigned.
            if (Button(392f, 620f, 330f, 40f, _sLabel, Steel, has, 15))
            {
                Toast(LabWorkers.NextShelf(st, false));
                _labelsAt = 0f;
            }
            if (Button(736f, 620f, 290f, 40f, _oLabel, Steel, has, 15))
            {
                Toast(LabWorkers.NextShelf(st, true));
                _labelsAt = 0f;
            }

            // With no job, restock reads as on, but the button is disabled because has is false,
            // so j.Restock is never reached with a null j.
            bool restock = j == null || j.Restock;
            if (Button(1040f, 620f, 152f, 40f,
                    restock ? "Restock: on" : "Restock: off",
                    restock ? Good * 0.55f + Color.black * 0.45f : Steel, has, 15))
            {
                // Flips restock, saves the station and explains the new mode in a toast.
                j.Restock = !restock;
                LabStations.Store(st);
                Toast(j.Restock
                    ? "The lab's own supplies on the supply shelf are bought from the bank when they run low. What goes in from you never is."
                    : "Restock off: keep the supply shelf stocked yourself.");
            }
            // The worker status line is gold when the job reports a problem and green otherwise.
            if (has && !string.IsNullOrEmpty(j.Status))
                Label(48f, 664f, 1144f, 22f, j.Status, 14, j.Problem ? Gold : Good,
                    TextAnchor.MiddleLeft, false);

            // ----- progress / ready -----
            Ui.Fill(R(28f, 704f, 1184f, 168f), Row);
            Label(48f, 712f, 400f, 22f, "AT THE STATION", 13, Head);

            // The progress section runs only while the station reports it is working and has a
            // current recipe; otherwise it shows the idle line.
            var cr = st.Current;
            if (st.Working && cr != null)
            {
                float p = LabStations.Progress(st);
                // Time left is the unfinished part of this batch plus every queued batch after it.
                // For example, 3 batches of 60 min at p = 0.25 gives 45 + 120 = 165, shown as "2 h
                // 45 min".
                float left = (1f - p) * LabStations.Minutes(cr)
                    + ((st.Queue.Count - 1) * LabStations.Minutes(cr));
                // The queue holds one entry per batch, and its first entry is shown through
                // QualityName as the current batch's quality.
                Label(48f, 736f, 700f, 30f,
                    spec.Verb + ": " + cr.Name + ", " + st.Queue.Count + " batch"
                    + (st.Queue.Count == 1 ? "" : "es") + " to go ("
                    + LabInv.QualityName(st.Queue[0]) + ")",
                    18, Color.white);
                Ui.Fill(R(48f, 772f, 620f, 18f), new Color(0.06f, 0.06f, 0.07f));
                // The bar's filled width is 620 layout units times the batch progress p.
                Ui.Fill(R(48f, 772f, 620f * p, 18f), Accent);
                // This batch's remaining time is derived from the total: with the numbers above,
                // 165 x 0.75 / 2.75 = 45 min. The 0.001 guard returns 0 when the queue count
                // barely exceeds p, to avoid dividing by about zero.
                Label(680f, 766f, 420f, 30f,
                    ((p * 100f).ToString("0")) + "%   this batch done in " + Dur(st.Queue.Count - p > 0.001f
                        ? (left * (1f - p)) / (st.Queue.Count - p) : 0f)
                    + "   all done in " + Dur(left),
                    14, Sub, TextAnchor.MiddleLeft, false);
            }
            else
            {
                Label(48f, 736f, 900f, 30f, "Idle. Pick a recipe and load a batch.",
                    18, Sub, TextAnchor.MiddleLeft, false);
            }

            // Lists each tray entry as count, name and, when its quality Q is 0 or more, the
            // quality in brackets.
            if (st.Tray.Count > 0)
            {
                var ready = new System.Text.StringBuilder("Ready: ");
                for (int i = 0; i < st.Tray.Count; i++)
                {
                    var e = st.Tray[i];
                    if (i > 0) ready.Append(", ");
                    ready.Append(e.N).Append(" x ").Append(LabInv.ItemName(e.Id));
                    if (e.Q >= 0) ready.Append(" (").Append(LabInv.QualityName(e.Q)).Append(')');
                }
                Label(48f, 804f, 880f, 40f, ready.ToString(), 16, Good,
                    TextAnchor.MiddleLeft, true);
                if (Button(940f, 802f, 252f, 46f, "Take everything", Accent, true, 17))
                {
                    // Take returns how many were moved; a tray that still has entries afterwards
                    // means the pockets filled up partway.
                    int took = LabStations.Take(st);
                    Toast(took > 0
                        ? ("Took " + took + "." + (st.Tray.Count > 0
                            ? " Your pockets are full; the rest stays here." : ""))
                        : "No room in your pockets.");
                }
            }
            else
            {
                Label(48f, 804f, 700f, 40f, "Nothing ready yet.", 15, Sub,
                    TextAnchor.MiddleLeft, false);
            }

            // ----- a note under everything -----
            if (_toast != null && Time.unscaledTime < _toastUntil)
                Label(28f, 874f, 1184f, 22f, _toast, 15, Gold,
                    TextAnchor.MiddleCenter);

            // Developer buttons, drawn only when FortifyApi.DevKeys is set; the customer button
            // closes this window before acting.
            if (FortifyApi.DevKeys)
            {
                if (Button(462f, 60f, 140f, 28f,
                        LabWorkers.DevOnShift ? "Dev: shift ON" : "Dev: shift off", Dim, true, 12))
                    LabWorkers.DevOnShift = !LabWorkers.DevOnShift;
                if (Button(612f, 60f, 140f, 28f, "Dev: stock shelf", Dim, true, 12))
                    LabWorkers.DevStock(st);
                if (Button(762f, 60f, 140f, 28f, "Dev: finish", Dim, true, 12))
                    LabStations.DevFinish(st);
                if (Button(912f, 60f, 140f, 28f, "Dev: give all", Dim, true, 12))
                    LabHost.DevGiveAll();
                if (Button(1062f, 60f, 140f, 28f, "Dev: customer", Dim, true, 12))
                {
                    Close();
                    LabNpcs.DevCustomer();
                }
            }
        }

        /// <summary>
        /// Toasts the result of a load: zero or fewer batches reads as not enough materials,
        /// otherwise the count with "batch" pluralised and the recipe name.
        /// </summary>
        internal static void Loaded(int n, RecipeSpec r)
        {
            if (n <= 0) Toast("Not enough in your pockets for a batch.");
            else Toast("Loaded " + n + " batch" + (n == 1 ? "" : "es") + " of " + r.Name + ".");
        }

        // ============================================================
        // Making the batch by hand: the mixing steps.
        // ============================================================
        // Each recipe shows a few small activities first ("Find the balance",
        // "Pull the lever on the green"...). Nail them and what comes out is
        // better than what went in; make a mess and it isn't worth keeping. The
        // minigame only decides quality, it is not how resources are spent.

        internal static bool HandsOn
        {
            // True when no preference entry was registered or reading it throws, so the hands-on
            // steps default to on.
            get
            {
                try { return HandsOnPref == null || HandsOnPref.Value; }
                catch { return true; }
            }
        }

        /// <summary>
        /// Preference entry for hands-on mode; it may stay null, which HandsOn treats as on.
        /// </summary>
        internal static MelonPreferences_Entry<bool> HandsOnPref;

        // How many quality steps the hands-on work adds or takes away while a
        // batch is loaded.
        internal static int StepShift;

        /// <summary>
        /// Steps are active exactly while _steps is non-null; StepsCleanup sets it back to null.
        /// </summary>
        internal static bool StepsActive
        {
            get { return _steps != null; }
        }

        /// <summary>
        /// One activity. K picks its kind, T is the title and H the hint. A and B depend on K: for
        /// Pour, A is the target level 0..1; for Stir, the number of turns; for Heat, the low and
        /// high edge of the band; for Click and Time, the count. Heat hints carry "|seconds" at the
        /// end.
        /// </summary>
        sealed class Step
        {
            public SK K;
            public string T;
            public string H;
            public float A, B;
            public Step(SK k, string t, string h, float a = 0, float b = 0)
            { K = k; T = t; H = h; A = a; B = b; }
        }
        /// <summary>
        /// The six activity kinds; each one has its own branch in BuildRig, UpdateRig, StepsTick
        /// and the DrawSteps readout.
        /// </summary>
        enum SK { Pour, Stir, Heat, Click, Time, Shake }

        /// <summary>
        /// Picks a liquid colour. Words in the step title (soil, water, sugar) take priority, then
        /// words in the definition's title; anything else is a default blue.
        /// </summary>
        static UnityEngine.Color Liquid(Step st)
        {
            string t = st.T.ToLowerInvariant();
            if (t.Contains("soil")) return new UnityEngine.Color(0.33f, 0.22f, 0.14f);
            if (t.Contains("water")) return new UnityEngine.Color(0.30f, 0.55f, 0.90f);
            if (t.Contains("sugar")) return new UnityEngine.Color(0.93f, 0.92f, 0.88f);
            // A missing definition or title becomes an empty string, so the checks below fall
            // through to the default.
            string name = (LabHost.Def?.Title ?? "").ToLowerInvariant();
            if (name.Contains("lsd")) return new UnityEngine.Color(0.62f, 0.45f, 0.92f);
            if (name.Contains("dmt")) return new UnityEngine.Color(0.95f, 0.76f, 0.36f);
            if (name.Contains("angel")) return new UnityEngine.Color(0.86f, 0.87f, 0.95f);
            if (name.Contains("poppy")) return new UnityEngine.Color(0.36f, 0.20f, 0.10f);
            if (name.Contains("tobacco")) return new UnityEngine.Color(0.58f, 0.40f, 0.20f);
            if (name.Contains("pill")) return new UnityEngine.Color(0.55f, 0.75f, 0.95f);
            if (name.Contains("roll")) return new UnityEngine.Color(0.42f, 0.60f, 0.26f);
            if (name.Contains("vape")) return new UnityEngine.Color(0.95f, 0.70f, 0.22f);
            if (name.Contains("edible")) return new UnityEngine.Color(0.48f, 0.30f, 0.16f);
            if (name.Contains("brew")) return new UnityEngine.Color(0.86f, 0.56f, 0.16f);
            return new UnityEngine.Color(0.40f, 0.60f, 0.90f);
        }

        /// <summary>
        /// _dir is the timing marker's direction (+1 or -1); _doneAt is the time the current step
        /// finished, -1 while it is still running; _released is the time the mouse was let go
        /// during a pour, -1 while held.
        /// </summary>
        static float _dir = 1f, _doneAt = -1f, _released = -1f;
        /// <summary>
        /// NaN means there is no previous stir angle or shake x yet, so the first sample only
        /// records a position.
        /// </summary>
        static float _lastAng = float.NaN, _lastX = float.NaN;
        /// <summary>
        /// StepsTick can be reached from both Update and DrawSteps in one frame; this frame number
        /// makes the second call a no-op, so no step advances twice.
        /// </summary>
        static int _tickFrame = -1;
        static readonly Rect Area = new Rect(404f, 150f, 808f, 600f);
        static readonly Color Glass = new Color(0.78f, 0.84f, 0.9f, 0.55f);
        static readonly Color Well = new Color(0.17f, 0.18f, 0.2f);

        static bool _poured;
        static float _zone;
        static float _v, _t, _ang, _inBand, _hot, _marker, _pressSum, _shake;
        static float _stirIn, _stirAll;
        static float _shakeRecent;
        static int _hits, _misses, _presses;
        static Vector2 _target2;
        /// <summary>
        /// One shared generator for zone positions and click targets.
        /// </summary>
        static System.Random _rng = new System.Random();
        /// <summary>
        /// Set by DevDemo: StepsTick still updates the rig but skips input, Esc and scoring.
        /// </summary>
        static bool _devFreeze;

        // Hands-on pieces: on the placed station while its step is open. Built
        // from primitives the way the rest of the world is built, not as text.
        static GameObject _rig;
        /// <summary>
        /// Handles to the rig's moving pieces; each step kind sets only the ones it builds, and
        /// KillRig nulls them all.
        /// </summary>
        static Transform _stream, _line, _spoon, _surface, _flame, _tube, _merc;
        static Transform _bandT, _slider, _zoneT, _jar, _target, _pot, _vessel, _fill;
        static Transform _src;
        /// <summary>
        /// Burner flames and bubbles for a heat step; cleared in KillRig alongside the rig they
        /// belong to.
        /// </summary>
        static readonly List<Transform> _flames = new List<Transform>();
        static readonly List<Transform> _bubbles = new List<Transform>();
        /// <summary>
        /// Step index the rig was built for; -1 forces UpdateRig to rebuild on the next tick.
        /// </summary>
        static int _rigFor = -1;
        /// <summary>
        /// True when the current pour uses the flat planting tray, which fills to 0.12 instead of
        /// the glass's 0.27.
        /// </summary>
        static bool _bedPour;
        /// <summary>
        /// Worktop point and the horizontal frame set by Place: _fwd points from the station toward
        /// the viewer, and _right is up × _fwd.
        /// </summary>
        static Vector3 _work, _fwd, _right;
        /// <summary>
        /// Worktop height found by Place, NaN while it is being searched for.
        /// </summary>
        static float _top;
        /// <summary>
        /// True only while this code holds a camera override, so CamOff releases only what CamOn
        /// took.
        /// </summary>
        static bool _camOn;
        /// <summary>
        /// Where the spoon tip sits over the pot; the stir step moves it with the mouse.
        /// </summary>
        static Vector3 _spoonAt;
        /// <summary>
        /// Cached transparent glass material, built once by GlassM.
        /// </summary>
        static Material _glassM;

        /// <summary>
        /// Gets a shared material keyed by name and RGBA colour, so the same colour reuses one key;
        /// a failure returns null, which Prim accepts by leaving the primitive's default material.
        /// </summary>
        static Material Mt(string k, Color c, float met = 0.1f, float sm = 0.5f)
        {
            string key = "ws_steps_" + k + "_" + ColorUtility.ToHtmlStringRGBA(c);
            try { return FortifyApi.Mat(key, c, met, sm); }
            catch { return null; }
        }
        // A real transparent glass material for a container, so you can see the
        // liquid through it.
        static Material GlassM()
        {
            // Built once and cached; later calls return the same material.
            if (_glassM != null) return _glassM;
            var src = Mt("glass_t", new UnityEngine.Color(0.8f, 0.88f, 0.95f), 0.1f, 0.95f);
            if (src == null) return null;
            // Works on a new copy of the source material, so the shared opaque one keeps its
            // settings.
            var m = new Material(src);
            try
            {
                // URP Lit transparent: surface 1, alpha blending, render in transparent.
                if (m.HasProperty("_Surface")) m.SetFloat("_Surface", 1f);
                m.SetOverrideTag("RenderType", "Transparent");
                m.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
                m.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                // Depth writes are off so the liquid inside stays visible through the glass.
                m.SetInt("_ZWrite", 0);
                m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
                m.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
                // Tint with alpha 0.22, set on whichever colour property the shader exposes.
                var gc = new UnityEngine.Color(0.8f, 0.88f, 0.95f, 0.22f);
                if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", gc);
                if (m.HasProperty("_Color")) m.SetColor("_Color", gc);
            }
            catch { }
            _glassM = m;
            return m;
        }
        // Glowing, but still a real material.
        static Material Gl(string k, Color c)
        {
            // A glowing material from FortifyApi; if that call throws, it falls back to a plain
            // material in the same colour.
            try { return FortifyApi.Glow("ws_steps_glow_" + k + "_" + ColorUtility.ToHtmlStringRGBA(c), c); }
            catch { return Mt(k, c, 0.1f, 0.5f); }
        }
        /// <summary>
        /// Makes one rig piece. The collider is removed unless keepCol is set (click targets keep
        /// theirs so the mouse ray can hit them). The piece is parented to _rig in world space,
        /// faces _fwd unless a rotation is given, and casts no shadow. It needs _rig to exist.
        /// </summary>
        static Transform Prim(PrimitiveType t, Vector3 pos, Vector3 scale, Material m,
            bool keepCol = false, Quaternion? rot = null)
        {
            var g = GameObject.CreatePrimitive(t);
            g.name = "WS_Step";
            if (!keepCol)
            {
                var c = g.GetComponent<Collider>();
                if (c != null) UnityEngine.Object.Destroy(c);
            }
            // worldPositionStays true, so the position set next is in world coordinates.
            g.transform.SetParent(_rig.transform, true);
            g.transform.position = pos;
            g.transform.rotation = rot ?? Quaternion.LookRotation(_fwd, Vector3.up);
            g.transform.localScale = scale;
            var r = g.GetComponent<Renderer>();
            if (r != null)
            {
                if (m != null) r.sharedMaterial = m;
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
            return g.transform;
        }

        // Where the thing sits, from its own render bounds rather than the spawn
        // anchor (which floats above the worktop), and what counts as its top and
        // its front, so the rig lands on the bench the player is looking at.
        static void Place(LabStations.Station st)
        {
            // Finds the station's visible extent, a facing direction toward the viewer, and a
            // worktop point on its front edge, then stores them in _fwd, _right, _top and _work.
            var go = st.P.Go;
            // What you can actually see of it. The pipes and levers hung off a
            // station have no collider at all, so colliders learn nothing about
            // them, and a transform position is wherever the centre happens to be.
            var u = new Bounds(go.transform.position, Vector3.zero);
            // Encapsulates the bounds of every enabled renderer under the station except rig
            // pieces named WS_Step. With none found, the bounds stay a zero-size box at the
            // transform's position.
            bool has = false;
            foreach (var r in go.GetComponentsInChildren<Renderer>())
            {
                if (r == null || !r.enabled || r.name == "WS_Step") continue;
                if (!has) { u = r.bounds; has = true; }
                else u.Encapsulate(r.bounds);
            }

            // Fallback aim point 2 m in front of the station, replaced by the main camera or else
            // the local player when one is found.
            Vector3 toward = go.transform.position + go.transform.forward * 2f;
            try
            {
                var cam = UnityEngine.Camera.main;
                if (cam != null) toward = cam.transform.position;
                else
                {
                    var p = Il2CppScheduleOne.PlayerScripts.Player.Local;
                    if (p != null) toward = p.transform.position;
                }
            }
            catch { }
            // Direction flattened to the ground; with the viewer nearly overhead (under 0.1 m away
            // horizontally) it uses the station's own forward.
            _fwd = toward - u.center; _fwd.y = 0f;
            if (_fwd.sqrMagnitude < 0.01f) _fwd = go.transform.forward;
            _fwd.Normalize();
            _right = Vector3.Cross(Vector3.up, _fwd);

            // How far the front of its own bounds reaches out from where it sits.
            float d = Mathf.Abs(Vector3.Dot(u.extents,
                new Vector3(Mathf.Abs(_fwd.x), 0f, Mathf.Abs(_fwd.z))));
            // The front point sits d - 0.2 out from the centre, but at least 0.05. For example,
            // extents (0.6, 0.4, 0.3) and _fwd (0.8, 0, 0.6) give d = 0.66 and an offset of 0.46.
            Vector3 middle = new Vector3(u.center.x, 0f, u.center.z);
            Vector3 origin = middle + _fwd * Mathf.Max(0.05f, d - 0.2f);

            // The worktop itself, by ray. The ray only counts surfaces of the
            // station that both point up and sit inside the station's own
            // height, so the floor under it isn't picked.
            _top = float.NaN;
            // Casts straight down from 0.5 above the bounds through the full height plus 1, and
            // keeps the highest hit on the station's own colliders that lies within 1.3 of its
            // base and faces upward (normal y ≥ 0.7, about 45°).
            try
            {
                foreach (var h in Physics.RaycastAll(
                    new Vector3(origin.x, u.max.y + 0.5f, origin.z),
                    Vector3.down, u.size.y + 1.0f, -1,
                    QueryTriggerInteraction.Ignore))
                {
                    if (h.collider == null) continue;
                    if (!h.collider.transform.IsChildOf(go.transform)) continue;
                    if (h.point.y > u.min.y + 1.3f) continue;
                    if (h.normal.y < 0.7f) continue;
                    if (float.IsNaN(_top) || h.point.y > _top) _top = h.point.y;
                }
            }
            catch { }
            // Nothing checked out, so put a worktop at bench height above the
            // base, brought out to the front.
            if (float.IsNaN(_top) || _top < u.min.y + 0.25f)
            {
                // Fallback worktop 0.9 above the base and 0.25 beyond the front edge, used when no
                // surface was found or the one found is within 0.25 of the base.
                _top = u.min.y + 0.9f;
                middle = new Vector3(u.center.x, 0f, u.center.z);
                origin = middle + _fwd * (d + 0.25f);
            }
            // The point every rig piece and the camera are placed from.
            _work = new Vector3(origin.x, _top, origin.z);
        }

        // Put the camera over the worktop, looking down at it, with mouse-look
        // switched off.
        static void CamOn()
        {
            // The camera looks back at a point 10 cm above the worktop from 0.8 toward the viewer
            // and 0.55 up, a distance of about 0.97.
            Vector3 eye = _work + Vector3.up * 0.1f;
            Vector3 want = _work + _fwd * 0.8f + Vector3.up * 0.55f;

            // Pull back from anything that isn't one of the workbench's own
            // pieces. Ray out and take the nearest hit, set the camera a touch
            // before it. Skips the player's own body.
            try
            {
                // The ray starts 0.25 out from the worktop to skip the station's own near parts.
                // Each other hit pulls the camera to 8 cm before it, but no closer than 0.45; for
                // example, a wall at 0.7 gives a distance of 0.62.
                Vector3 dV = want - eye;
                float dist = dV.magnitude;
                var hits = Physics.RaycastAll(eye + (dV / dist) * 0.25f, dV / dist,
                    dist - 0.25f, -1, QueryTriggerInteraction.Ignore);
                foreach (var h in hits)
                {
                    if (h.collider == null) continue;
                    var t = h.collider.transform;
                    // Colliders under the station and under any root whose name starts with
                    // "Player" don't pull the camera in.
                    bool ours = _gSt != null && _gSt.P != null && _gSt.P.Go != null
                        && t.IsChildOf(_gSt.P.Go.transform);
                    if (ours) continue;
                    var root = t.root;
                    if (root != null && (root.name ?? "").StartsWith("Player")) continue;
                    float along = Vector3.Distance(eye, h.point) - 0.08f;
                    if (along < dist) dist = Mathf.Max(0.45f, along);
                }
                want = eye + (dV / dV.magnitude) * dist;
            }
            catch { }

            // Looks from the camera position back toward the eye point.
            Quaternion rot = Quaternion.LookRotation(eye - want, Vector3.up);
            try
            {
                var pc = PlayerSingleton<PlayerCamera>.Instance;
                if (pc != null)
                {
                    // Blends to the override over 0.4 s at 58° FOV and turns off mouse look;
                    // _camOn is set only when the player camera was found.
                    pc.OverrideTransform(want, rot, 0.4f, false);
                    pc.OverrideFOV(58f, 0.4f);
                    pc.SetCanLook(false);
                    _camOn = true;
                }
            }
            catch { }
        }

        // Hand the camera back.
        static void CamOff()
        {
            // Does nothing unless CamOn succeeded, then blends the transform and FOV back over 0.4
            // s.
            if (!_camOn) return;
            _camOn = false;
            try
            {
                var pc = PlayerSingleton<PlayerCamera>.Instance;
                if (pc != null)
                {
                    pc.StopTransformOverride(0.4f, true, true);
                    pc.StopFOVOverride(0.4f);
                }
            }
            catch { }
        }

        // Take the rig down and forget its pieces.
        static void KillRig()
        {
            // Destroys the rig root, which takes its parented pieces with it, and clears every
            // handle so UpdateRig doesn't touch destroyed objects; _rigFor -1 makes the next
            // UpdateRig rebuild.
            if (_rig != null)
            {
                try { UnityEngine.Object.Destroy(_rig); }
                catch { }
            }
            _rig = null;
            _rigFor = -1;
            _flames.Clear();
            _bubbles.Clear();
            _surface = _pot = _target = _jar = null;
            _zoneT = _slider = _bandT = _merc = _tube = _flame = _spoon = _line = null;
            _stream = _src = _fill = _vessel = null;
        }

        // Leave the steps: the rig, the camera and the state of the batch.
        internal static void StepsCleanup()
        {
            // Shared exit for Close, cancel, finish and the dev calls: it removes the rig,
            // restores the camera and drops the step state, which ends StepsActive.
            KillRig();
            CamOff();
            _steps = null;
            _gSt = null;
            _devFreeze = false;
        }

        // Build what the step needs to be seen on top of the station.
        static void BuildRig(Step st)
        {
            // Rebuilt for each step, and Place runs each time, so the rig follows the station's
            // and the viewer's position at that moment.
            KillRig();
            // Without a placed station object there is nowhere to put a rig; _rig stays null and
            // UpdateRig returns.
            if (_gSt == null || _gSt.P == null || _gSt.P.Go == null) return;
            Place(_gSt);
            _rig = new GameObject("WS_LabStepsRig");

            Color liq = Liquid(st);
            // The transparent glass when available, otherwise a plain pale material.
            var matGlass = GlassM() ?? Mt("glass", new UnityEngine.Color(0.82f, 0.88f, 0.92f), 0.2f, 0.95f);
            var matMetal = Mt("steel", new UnityEngine.Color(0.55f, 0.57f, 0.6f), 0.85f, 0.6f);
            var matDark = Mt("dark", new UnityEngine.Color(0.12f, 0.12f, 0.13f), 0.4f, 0.4f);
            var matLiq = Mt("liq", liq, 0.05f, 0.85f);
            Vector3 w = _work;

            switch (st.K)
            {
                case SK.Pour:
                case SK.Shake:
                    // Planting pours use a flat soil tray, with a green outline at the target
                    // height and a bag or can above it; other pours and shakes use a glass vessel.
                    if (st.K == SK.Pour && IsGrow(_gSt.Spec))
                    {
                        // A tray of potting mix with a bag of it above and seeds/
                        // drops off to the side, so this reads as planting.
                        _bedPour = true;
                        // The soil layer starts 2 mm thick; UpdateRig grows it to 0.12 x _v.
                        _fill = Prim(PrimitiveType.Cube,
                            w + Vector3.up * 0.01f,
                            new Vector3(0.50f, 0.002f, 0.30f), matLiq);
                        // The outline height matches the fill at _v = A: for A = 0.82 it sits at
                        // 0.01 + 0.098 = 0.108.
                        float over = 0.01f + 0.12f * st.A;
                        var mL = Gl("line", new UnityEngine.Color(0.30f, 1f, 0.45f));
                        Prim(PrimitiveType.Cube, w + Vector3.up * over + _fwd * 0.15f,
                            new Vector3(0.52f, 0.006f, 0.006f), mL);
                        Prim(PrimitiveType.Cube, w + Vector3.up * over - _fwd * 0.15f,
                            new Vector3(0.52f, 0.006f, 0.006f), mL);
                        Prim(PrimitiveType.Cube, w + Vector3.up * over + _right * 0.26f,
                            new Vector3(0.006f, 0.006f, 0.3f), mL);
                        Prim(PrimitiveType.Cube, w + Vector3.up * over - _right * 0.26f,
                            new Vector3(0.006f, 0.006f, 0.3f), mL);
                        // A watering step shows a can (cylinder); otherwise a soil bag (cube).
                        bool water = st.T.ToLowerInvariant().Contains("water");
                        _src = Prim(
                            water ? PrimitiveType.Cylinder : PrimitiveType.Cube,
                            w + Vector3.up * 0.42f + _right * 0.13f,
                            water ? new Vector3(0.10f, 0.08f, 0.1f)
                                  : new Vector3(0.14f, 0.20f, 0.07f),
                            water ? Mt("can", new UnityEngine.Color(0.25f, 0.55f, 0.30f), 0.4f, 0.6f)
                                  : Mt("bag", new UnityEngine.Color(0.45f, 0.33f, 0.2f), 0.1f, 0.5f));
                        // The stream stays hidden until the mouse is held, and UpdateRig then
                        // stretches it down to the surface.
                        _stream = Prim(PrimitiveType.Cylinder,
                            w + Vector3.up * 0.30f, new Vector3(0.018f, 0.1f, 0.018f), matLiq);
                        _stream.gameObject.SetActive(false);
                    }
                    else
                    {
                        _bedPour = false;
                        // Glass vessel on a metal base, with a flat liquid disc UpdateRig raises
                        // as _v grows.
                        _vessel = Prim(PrimitiveType.Cylinder,
                            w + Vector3.up * 0.14f, new Vector3(0.17f, 0.14f, 0.17f), matGlass);
                        Prim(PrimitiveType.Cylinder, w + Vector3.up * 0.004f,
                            new Vector3(0.18f, 0.004f, 0.18f), matMetal);
                        _fill = Prim(PrimitiveType.Cylinder,
                            w + Vector3.up * 0.01f,
                            new Vector3(0.155f, 0.001f, 0.155f), matLiq);

                        // The fill line sits at 0.01 + 0.27 x A, where UpdateRig's fill top lands
                        // when _v equals A; for A = 0.7 that is 0.199.
                        if (st.K == SK.Pour)
                        {
                            // The level it has to stop at, seen as a line across
                            // the glass, and the jug to pour from above it.
                            _line = Prim(PrimitiveType.Cylinder,
                                w + Vector3.up * (0.01f + 0.27f * st.A),
                                new Vector3(0.2f, 0.003f, 0.2f),
                                Gl("line", new UnityEngine.Color(0.30f, 1f, 0.45f)));
                            bool soil = st.T.ToLowerInvariant().Contains("soil");
                            _src = Prim(soil ? PrimitiveType.Cube : PrimitiveType.Cylinder,
                                w + Vector3.up * 0.42f + _right * 0.13f,
                                soil ? new Vector3(0.14f, 0.20f, 0.07f) : new Vector3(0.07f, 0.1f, 0.07f),
                                soil ? Mt("bag", new UnityEngine.Color(0.45f, 0.33f, 0.2f), 0.1f, 0.5f)
                                     : Mt("bottle", Color.Lerp(liq, UnityEngine.Color.white, 0.3f), 0.1f, 0.9f));
                            _stream = Prim(PrimitiveType.Cylinder,
                                w + Vector3.up * 0.30f, new Vector3(0.018f, 0.1f, 0.018f), matLiq);
                            _stream.gameObject.SetActive(false);
                        }
                        else
                        {
                            // A lid on the jar, and the contents move with it.
                            _jar = _vessel;
                            Prim(PrimitiveType.Cylinder, w + Vector3.up * 0.30f,
                                new Vector3(0.12f, 0.02f, 0.12f), matDark)
                                .SetParent(_jar, true);
                            // The lid and the contents are parented to the jar, so they sway with
                            // it in the shake step.
                            _fill.SetParent(_jar, true);
                        }
                    }
                    break;

                case SK.Stir:
                case SK.Heat:
                    // Pot with a liquid surface disc just under its rim; stir and heat both use
                    // it.
                    _pot = Prim(PrimitiveType.Cylinder, w + Vector3.up * 0.08f,
                        new Vector3(0.24f, 0.08f, 0.24f), matMetal);
                    _surface = Prim(PrimitiveType.Cylinder,
                        w + Vector3.up * 0.155f,
                        new Vector3(0.215f, 0.01f, 0.215f), matLiq);

                    if (st.K == SK.Stir)
                    {
                        // The spoon, set into the liquid.
                        _spoon = Prim(PrimitiveType.Cylinder,
                            w + Vector3.up * 0.30f, new Vector3(0.018f, 0.16f, 0.018f),
                            Mt("wood", new UnityEngine.Color(0.6f, 0.45f, 0.28f), 0.1f, 0.5f));
                        // The spoon starts 6 cm off centre at liquid height.
                        _spoonAt = w + Vector3.up * 0.16f + _right * 0.06f;
                    }
                    else
                    {
                        // The burner ring under the pot with flames on it, and a
                        // tube beside it with a mark for where the heat has to be
                        // and a red line for where it must not be.
                        Prim(PrimitiveType.Cylinder, w - Vector3.up * 0.01f,
                            new Vector3(0.27f, 0.015f, 0.27f), matDark);
                        // Six flames spaced 60° apart on a ring of radius 0.075 under the pot.
                        for (int i = 0; i < 6; i++)
                        {
                            float ang = i / 6f * Mathf.PI * 2f;
                            _flames.Add(Prim(PrimitiveType.Capsule,
                                w + new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * 0.075f
                                    + Vector3.up * 0.01f,
                                new Vector3(0.03f, 0.03f, 0.03f),
                                Gl("flame", new UnityEngine.Color(1f, 0.55f, 0.15f))));
                        }
                        // Unity's cylinder is two units tall, so scale 0.2 makes a 0.4-high tube
                        // centred 0.2 above the worktop, from worktop level up to 0.4.
                        Vector3 tb = w + _right * 0.30f + Vector3.up * 0.20f;
                        _tube = Prim(PrimitiveType.Cylinder, tb,
                            new Vector3(0.035f, 0.2f, 0.035f), matGlass);
                        // The green band sits between heat A and B on that tube: A 0.45, B 0.64
                        // gives a centre 0.018 above the tube's middle and a height of 0.076.
                        _bandT = Prim(PrimitiveType.Cylinder,
                            tb + Vector3.up * (-0.2f + 0.4f * (st.A + st.B) * 0.5f),
                            new Vector3(0.05f, 0.2f * (st.B - st.A), 0.05f),
                            Gl("band", new UnityEngine.Color(0.30f, 1f, 0.45f, 1f)));
                        // Red mark near the top of the tube, around the overheat level StepsTick
                        // counts toward burning.
                        Prim(PrimitiveType.Cylinder, tb + Vector3.up * 0.19f,
                            new Vector3(0.05f, 0.012f, 0.05f),
                            Gl("hot", new UnityEngine.Color(1f, 0.2f, 0.15f)));
                        // The heat column starts flat at the tube's bottom; UpdateRig grows it to
                        // 0.4 x _v.
                        _merc = Prim(PrimitiveType.Cylinder, tb - Vector3.up * 0.20f,
                            new Vector3(0.02f, 0.001f, 0.02f),
                            Gl("merc", new UnityEngine.Color(0.95f, 0.25f, 0.2f)));

                        // Bubbles are made hidden and shown by UpdateRig once the heat nears the
                        // band.
                        for (int i = 0; i < 5; i++)
                        {
                            var b = Prim(PrimitiveType.Sphere, w,
                                Vector3.one * 0.02f,
                                Mt("bub", Color.Lerp(liq, UnityEngine.Color.white, 0.5f), 0.1f, 0.5f));
                            b.gameObject.SetActive(false);
                            _bubbles.Add(b);
                        }
                    }
                    break;

                case SK.Click:
                    // Click steps get a shallow tray on the far side of the worktop, whose fill
                    // strip widens from the left as hits add up.
                    _vessel = Prim(PrimitiveType.Cube,
                        w + Vector3.up * 0.02f - _fwd * 0.12f,
                        new Vector3(0.32f, 0.04f, 0.2f), matMetal);
                    _fill = Prim(PrimitiveType.Cube,
                        w + Vector3.up * 0.042f - _fwd * 0.12f,
                        new Vector3(0.001f, 0.004f, 0.18f), matLiq);
                    // The first target is placed at build; later ones come from StepsTick after
                    // each hit.
                    NewTarget3D(st);
                    break;

                case SK.Time:
                    // The gauge is laid along your side of the station, not
                    // pointed at you face on: facing you it took over the view.
                    Prim(PrimitiveType.Cube,
                        w + Vector3.up * 0.03f, new Vector3(0.5f, 0.03f, 0.05f), matDark);
                    // The green zone and the slider both move along _right within ±0.22 of the
                    // worktop point, placed from _zone and _marker in UpdateRig.
                    _zoneT = Prim(PrimitiveType.Cube, w + Vector3.up * 0.05f,
                        new Vector3(0.07f, 0.012f, 0.06f),
                        Gl("zone", new UnityEngine.Color(0.30f, 1f, 0.45f)));
                    _slider = Prim(PrimitiveType.Cube, w + Vector3.up * 0.09f,
                        new Vector3(0.03f, 0.1f, 0.07f), matMetal);
                    Prim(PrimitiveType.Cylinder, w + Vector3.up * 0.16f,
                        new Vector3(0.05f, 0.02f, 0.05f),
                        Mt("knob", new UnityEngine.Color(0.8f, 0.15f, 0.12f), 0.1f, 0.5f))
                        .SetParent(_slider, true);
                    break;
            }
            // Records the step built, so UpdateRig won't rebuild until _si changes.
            _rigFor = _si;
        }

        // A fresh glowing mark for the current click step, somewhere over the
        // part of the station where the click is actually made.
        static void NewTarget3D(Step st)
        {
            // Only runs with a rig to parent to; the previous target is destroyed first, so one
            // exists at a time.
            if (_rig == null) return;
            if (_target != null)
            {
                try { UnityEngine.Object.Destroy(_target.gameObject); }
                catch { }
            }
            // Random spot within ±0.22 sideways and 0.02 to 0.16 toward the viewer, 3 cm above the
            // worktop.
            Vector3 at = _work
                + _right * ((float)_rng.NextDouble() * 0.44f - 0.22f)
                + _fwd * ((float)_rng.NextDouble() * 0.14f + 0.02f)
                + Vector3.up * 0.03f;
            // It keeps its collider, since StepsTick finds a click on it by raycast.
            _target = Prim(PrimitiveType.Sphere, at,
                new Vector3(0.05f, 0.035f, 0.05f),
                Gl("target", Color.Lerp(Liquid(st), UnityEngine.Color.white, 0.15f)),
                keepCol: true);
        }

        // The mouse ray for raycasting a hot spot.
        static Ray MouseRay()
        {
            // The y flip turns Ui.MousePos, treated here as measured from the top, into the
            // bottom-up screen space ScreenPointToRay expects.
            var m = Ui.MousePos;
            var cam = UnityEngine.Camera.main;
            // With no main camera it returns a fixed ray from the origin.
            if (cam == null) return new Ray(Vector3.zero, Vector3.forward);
            return cam.ScreenPointToRay(new Vector3(m.x, Screen.height - m.y, 0f));
        }

        static void UpdateRig()
        {
            // Moves the rig's pieces to match the current step's state; StepsTick calls it every
            // tick, even when frozen.
            if (!StepsActive) return;
            // The index is clamped to the list, so a stale _si can't index past the end.
            var st = _steps[Mathf.Min(_si, _steps.Count - 1)];
            // Rebuilds whenever the step changes or the rig was removed; the camera moves in only
            // the first time, and stays for later steps.
            if (_rig == null || _rigFor != _si)
            {
                BuildRig(st);
                if (!_camOn) CamOn();
            }
            if (_rig == null) return;

            Vector3 w = _work;
            float now = Time.unscaledTime;
            // After a step finishes, holding the mouse no longer counts, so the source tips back
            // and the stream hides.
            bool held = InputUtil.MouseHeld(0) && _doneAt < 0f;

            switch (st.K)
            {
                case SK.Pour:
                {
                    // Fill height is the clamped pour value times 0.12 for a tray or 0.27 for
                    // glass, centred on half its height so it grows upward from the base.
                    float lvl = (_bedPour ? 0.12f : 0.27f)
                        * Mathf.Clamp01(_v);
                    if (_bedPour)
                    {
                        _fill.position = w + Vector3.up * (0.01f + lvl * 0.5f);
                        _fill.localScale = new Vector3(0.5f, Mathf.Max(0.002f, lvl), 0.3f);
                    }
                    else
                    {
                        _fill.position = w + Vector3.up * (0.01f + lvl * 0.5f);
                        _fill.localScale = new Vector3(0.155f, Mathf.Max(0.001f, lvl * 0.5f), 0.155f);
                    }
                    // The source tips toward 115° while held and settles at 15° otherwise, closing
                    // about 8/s of the gap so the motion is smooth.
                    float tilt = held ? 115f : 15f;
                    _src.rotation = Quaternion.Slerp(_src.rotation,
                        Quaternion.AngleAxis(tilt, _fwd)
                        * Quaternion.LookRotation(_fwd, Vector3.up),
                        Time.unscaledDeltaTime * 8f);
                    // The spout is 0.1 along the source's tilted up axis; the stream runs from
                    // that height down to the fill's top.
                    Vector3 at = _src.position + _src.up * 0.1f;
                    _stream.gameObject.SetActive(held);
                    if (held)
                    {
                        Vector3 top = w + Vector3.up * (0.01f + lvl);
                        Vector3 low = new Vector3(w.x, at.y, w.z);
                        _stream.position = (low + top) * 0.5f;
                        _stream.localScale = new Vector3(0.016f, Mathf.Max(0.01f, (low.y - top.y) * 0.5f), 0.016f);
                    }
                    break;
                }
                case SK.Shake:
                {
                    // Jar sway follows the smoothed shake speed and reaches full 2 cm amplitude at
                    // a _shakeRecent of 50.
                    float sw = Mathf.Sin(now * 38f) * 0.02f
                        * Mathf.Clamp01(_shakeRecent * 0.02f);
                    _jar.position = w + Vector3.up * 0.14f + _right * sw;
                    _jar.rotation = Quaternion.AngleAxis(sw * 400f, _fwd)
                        * Quaternion.LookRotation(_fwd, Vector3.up);
                    // The contents slosh less as they get shaken together.
                    float done = Mathf.Clamp01(_shake / 5200f);
                    // The fill bobs at 20 Hz with amplitude 0.02, falling to zero as _shake
                    // reaches 5200.
                    _fill.localScale = new Vector3(0.155f, 0.06f + 0.02f * Mathf.Sin(now * 20f)
                        * (1f - done), 0.155f);
                    break;
                }
                case SK.Stir:
                {
                    // The spoon hangs 10 cm above its tip and tilts outward as the tip moves from
                    // the centre.
                    _spoon.position = _spoonAt + Vector3.up * 0.10f;
                    // along the direction of travel, dipped into the liquid
                    _spoon.rotation = Quaternion.LookRotation(_fwd,
                        (Vector3.up + (_spoonAt - (w + Vector3.up * 0.16f)) * 2f).normalized);
                    // Fraction of the required turns done: A = 4 needs 8π radians, so 4π done
                    // gives 0.5.
                    float fr = Mathf.Clamp01(_ang / (st.A * Mathf.PI * 2f));
                    // the surface darkens and changes as it thickens
                    var r = _surface.GetComponent<Renderer>();
                    // The surface colour slides from the liquid toward a darker brown as stirring
                    // progresses; each colour asks Mt for its own keyed material.
                    if (r != null) r.sharedMaterial = Mt("liq",
                        Color.Lerp(Liquid(st), Liquid(st) * 0.6f + new UnityEngine.Color(0.1f, 0.08f, 0.05f), fr), 0.05f, 0.85f);
                    // The surface spins at half the stirred angle.
                    _surface.rotation = Quaternion.AngleAxis(_ang * Mathf.Rad2Deg * 0.5f, Vector3.up)
                        * Quaternion.LookRotation(_fwd, Vector3.up);
                    break;
                }
                case SK.Heat:
                {
                    for (int i = 0; i < _flames.Count; i++)
                    {
                        // Flame height grows from 0.02 to 0.13 with the heat, with a ±20% flicker
                        // each; each flame is lifted so its base stays on the burner.
                        float f = (0.02f + 0.11f * _v)
                            * (0.8f + 0.2f * Mathf.Sin(now * 13f + i * 1.7f));
                        _flames[i].localScale = new Vector3(0.03f, f, 0.03f);
                        Vector3 p = _flames[i].position;
                        _flames[i].position = new Vector3(p.x, w.y + 0.005f + f * 0.5f, p.z);
                    }
                    // The heat column rises to 0.4 x _v from worktop level, the tube's bottom.
                    float lvl = 0.4f * Mathf.Clamp01(_v);
                    _merc.position = w + _right * 0.30f
                        + Vector3.up * (0.0f + lvl * 0.5f);
                    _merc.localScale = new Vector3(0.02f, Mathf.Max(0.001f, lvl * 0.5f), 0.02f);
                    for (int i = 0; i < _bubbles.Count; i++)
                    {
                        // Bubbles show once the heat passes 90% of the band's low edge.
                        bool boiling = _v > st.A * 0.9f;
                        _bubbles[i].gameObject.SetActive(boiling);
                        if (boiling)
                        {
                            // Each bubble rises 2 cm in a cycle that speeds up with heat, circling
                            // at one of three radii.
                            float ph = (now * (0.8f + _v * 2f) + i * 0.37f) % 1f;
                            float bx = i * 2.1f + now * 0.3f;
                            _bubbles[i].position = w + Vector3.up * 0.16f
                                + new Vector3(Mathf.Cos(bx), 0f, Mathf.Sin(bx)) * 0.05f * (i % 3 + 1) * 0.6f
                                + Vector3.up * ph * 0.02f;
                            // Above 0.94, the level StepsTick counts toward burning, bubbles grow
                            // 1.8x.
                            _bubbles[i].localScale = Vector3.one
                                * (0.012f + 0.01f * ph) * (_v > 0.94f ? 1.8f : 1f);
                        }
                    }
                    break;
                }
                case SK.Click:
                {
                    // The strip's width and thickness scale with hits over the required count; A
                    // is floored at 1 to avoid dividing by zero.
                    float p = Mathf.Clamp01(_hits / Mathf.Max(1f, st.A));
                    _fill.localScale = new Vector3(Mathf.Max(0.001f, 0.3f * p),
                        0.004f + 0.02f * p, 0.18f);
                    // The strip is anchored at the tray's left edge and widens rightward.
                    _fill.position = _vessel.position + Vector3.up * (0.022f + 0.01f * p)
                        - _right * (0.15f - 0.15f * p);
                    // The live target pulses ±12% so it stands out.
                    if (_target != null)
                        _target.localScale = new Vector3(0.05f, 0.035f, 0.05f)
                            * (1f + 0.12f * Mathf.Sin(now * 6f));
                    break;
                }
                case SK.Time:
                    // The zone and slider move to their 0..1 positions mapped to -0.22..+0.22
                    // along the gauge.
                    _zoneT.position = w + Vector3.up * 0.05f
                        + _right * (-0.22f + 0.44f * _zone);
                    _slider.position = w + Vector3.up * 0.09f
                        + _right * (-0.22f + 0.44f * _marker);
                    break;
            }
        }

        // ---- steps screen state ----
        static List<Step> _steps;
        /// <summary>
        /// Index of the current step; it can reach _steps.Count only in the tick that calls
        /// FinishSteps.
        /// </summary>
        static int _si;
        /// <summary>
        /// Per-step scores, 0..1, averaged in FinishSteps; a step cancelled before it finishes
        /// leaves its entry at 0.
        /// </summary>
        static float[] _score;
        /// <summary>
        /// The station, recipe index, batch count and recipe captured by LoadByHand, so FinishSteps
        /// loads the batch that was asked for.
        /// </summary>
        static LabStations.Station _gSt;
        static int _gRecipe;
        static int _gN;
        static RecipeSpec _gR;
        /// <summary>
        /// Set when a heat step overheats; FinishSteps takes two quality steps off.
        /// </summary>
        static bool _burnt;
        /// <summary>
        /// Set by the step code and DevDemo; nothing shown here reads it.
        /// </summary>
        static string _soil;
        /// <summary>
        /// Result line for the finished step, shown until the next step starts.
        /// </summary>
        static string _stepMsg;

        /// <summary>
        /// Short builders for each step kind; the hint text is only a default, since StepsFor
        /// passes its own.
        /// </summary>
        static Step P(string t, float line,
            string h = "Hold the mouse to pour, let go at the line.")
        { return new Step(SK.Pour, t, h, line); }
        static Step S(string t, float rounds,
            string h = "Move the mouse round in circles, not too fast, not too slow.")
        { return new Step(SK.Stir, t, h, rounds); }
        /// <summary>
        /// The hold time is appended to the hint after a '|', written with the invariant culture so
        /// StepsTick's parse reads it the same way in any locale; DrawSteps cuts it off before
        /// showing the hint.
        /// </summary>
        static Step H(string t, float lo, float hi, float secs,
            string h = "Hold the mouse to turn the heat up, let go to let it cool. Keep it in the green.")
        { return new Step(SK.Heat, t, h + "|" + secs.ToString(System.Globalization.CultureInfo.InvariantCulture), lo, hi); }
        static Step C(string t, int n,
            string h = "Click each spot as it shows up.")
        { return new Step(SK.Click, t, h, n); }
        static Step T(string t, int n,
            string h = "Click when the marker is in the green.")
        { return new Step(SK.Time, t, h, n); }
        /// <summary>
        /// Shake has no target; A is set to 1 and not read.
        /// </summary>
        static Step K(string t,
            string h = "Move the mouse quickly left and right.")
        { return new Step(SK.Shake, t, h, 1f); }

        // Growing and cultivating read as soil first.
        static bool IsGrow(StationSpec s)
        {
            // A station counts as growing when its verb is exactly "Growing".
            return s != null && s.Verb == "Growing";
        }

        // The activities for a recipe, by station and by what the recipe is
        // called.
        static List<Step> StepsFor(StationSpec spec, RecipeSpec r)
        {
            // Null station or recipe names become empty strings, which fall to the default list.
            string n = (spec?.Name ?? "");
            string rn = (r?.Name ?? "");
            // Case-insensitive substring test on the recipe name, used to pick a variant within
            // one station.
            bool Has(string w)
            {
                return rn.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0;
            }
            // Matches the station's name exactly; any name not listed gets the default two steps.
            switch (n)
            {
                case "Poppy Planter":
                    return new List<Step> {
                        P("Fill the planter with soil", 0.82f, "Hold the mouse to pour, let go at the line."),
                        C("Press the seeds into the soil", 5, "Click each spot as it shows up."),
                        P("Water it up to the line", 0.68f, "Hold the mouse to pour, let go at the line."),
                    };
                case "Tobacco Grow Bed":
                    return new List<Step> {
                        P("Fill the bed with soil", 0.82f, "Hold the mouse to pour, let go at the line."),
                        C("Sow the seeds", 6, "Click each spot as it shows up."),
                        P("Water it up to the line", 0.66f, "Hold the mouse to pour, let go at the line."),
                    };
                case "Resin Kettle":
                    return new List<Step> {
                        P("Scrape the pods into the kettle", 0.74f, "Hold the mouse to pour, let go at the line."),
                        H("Simmer it down", 0.45f, 0.64f, 8f, "Hold the mouse to turn the heat up, let go to let it cool. Keep it in the green."),
                        S("Stir until it thickens", 4f, "Move the mouse round in circles, not too fast, not too slow."),
                        P("Pour it into the tin to set", 0.6f, "Hold the mouse to pour, let go at the line."),
                    };
                case "Curing Rack":
                    return new List<Step> {
                        C("Hang the leaves on the hooks", 8, "Click each spot as it shows up."),
                        H(Has("Slow") ? "Keep the barn warm and steady" : "Set the vents for a slow, even dry", 0.4f, 0.6f,
                            Has("Slow") ? 9f : 6f, "Hold the mouse to turn the heat up, let go to let it cool. Keep it in the green."),
                    };
                case "Smoke Shop Bench":
                    // Recipe variants are checked in order, so a name matching more than one
                    // keyword takes the first list that matches.
                    if (Has("Cigar"))
                        return new List<Step> {
                            S("Shred the binder leaf", 3f, "Move the mouse round in circles, not too fast, not too slow."),
                            C("Lay the filler leaves", 5, "Click each spot as it shows up."),
                            T("Roll it tight - click on the green", 3, "Click when the marker is in the green."),
                            C("Band the cigars", 4, "Click each spot as it shows up."),
                        };
                    if (Has("Pod"))
                        return new List<Step> {
                            S("Shred the cured leaf fine", 3f, "Move the mouse round in circles, not too fast, not too slow."),
                            P("Fill the pods to the line", 0.7f, "Hold the mouse to pour, let go at the line."),
                            C("Snap the caps on", 5, "Click each spot as it shows up."),
                        };
                    return new List<Step> {
                        S("Shred the cured leaf", 3f, "Move the mouse round in circles, not too fast, not too slow."),
                        P("Fill the tubes to the line", 0.7f, "Hold the mouse to pour, let go at the line."),
                        T("Roll each one - click on the green", 4, "Click when the marker is in the green."),
                        C("Pack them", 5, "Click each spot as it shows up."),
                    };
                case "Dew Still":
                    return new List<Step> {
                        P("Pour the base into the flask", 0.7f, "Hold the mouse to pour, let go at the line."),
                        H("Hold the still in the green", 0.5f, 0.68f, 10f, "Hold the mouse to turn the heat up, let go to let it cool. Keep it in the green."),
                        T("Stop the drip at the mark", 3, "Click when the marker is in the green."),
                    };
                case "Blotter Press":
                    if (Has("Sugar"))
                        return new List<Step> {
                            C("Drop onto each sugar cube", 8, "Click each spot as it shows up."),
                            T("Let them set - click on the green", 2, "Click when the marker is in the green."),
                        };
                    return new List<Step> {
                        C("Drop onto each square of the sheet", 10, "Click each spot as it shows up."),
                        T("Press the lid down - click on the green", 2, "Click when the marker is in the green."),
                        C("Cut the sheet into tabs", 6, "Click each spot as it shows up."),
                    };
                // The only lists with a shake step are this one and the two mills.
                case "Spirit Extractor":
                    return new List<Step> {
                        S("Grind the bark", 4f, "Move the mouse round in circles, not too fast, not too slow."),
                        P("Pour in the solvent", 0.7f, "Hold the mouse to pour, let go at the line."),
                        K("Shake the jar", "Move the mouse quickly left and right."),
                        P("Draw off the top layer - stop at the line", 0.5f,
                            "Hold the mouse to draw it up, let go at the line. Go past it and you pull the bottom layer too."),
                        C("Scrape the crystals off the dish", 6, "Click each spot as it shows up."),
                    };
                case "Blending Table":
                    if (Has("Pen"))
                        return new List<Step> {
                            S("Mix it down", 3f, "Move the mouse round in circles, not too fast, not too slow."),
                            P("Fill each pen to the line", 0.65f, "Hold the mouse to pour, let go at the line."),
                            C("Cap the pens", 5, "Click each spot as it shows up."),
                        };
                    if (Has("Gumm"))
                        return new List<Step> {
                            H("Melt the gummy base", 0.45f, 0.6f, 6f, "Hold the mouse to turn the heat up, let go to let it cool. Keep it in the green."),
                            S("Stir it in", 3f, "Move the mouse round in circles, not too fast, not too slow."),
                            P("Fill the molds", 0.7f, "Hold the mouse to pour, let go at the line."),
                        };
                    return new List<Step> {
                        S("Mix the blend", 4f, "Move the mouse round in circles, not too fast, not too slow."),
                        P("Pack it to the line", 0.72f, "Hold the mouse to pour, let go at the line."),
                    };
                case "Cloud Mill":
                    return new List<Step> {
                        P("Load the hopper", 0.76f, "Hold the mouse to pour, let go at the line."),
                        S("Crank the mill", 5f, "Move the mouse round in circles, not too fast, not too slow."),
                        K("Sift it fine", "Move the mouse quickly left and right."),
                    };
                case "Fine Mill":
                    return new List<Step> {
                        P("Load the hopper", 0.76f, "Hold the mouse to pour, let go at the line."),
                        S("Crank the mill slow", 6f, "Move the mouse round in circles, not too fast, not too slow."),
                        K("Sift it fine", "Move the mouse quickly left and right."),
                    };
                // Either keyword picks the dip-and-dry list; everything else made here is baked
                // and broken up.
                case "Halo Kiln":
                    if (Has("Stick") || Has("Seraph"))
                        return new List<Step> {
                            T("Dip each stick - click on the green", 4, "Click when the marker is in the green."),
                            H("Dry them in the kiln", 0.4f, 0.6f, 6f, "Hold the mouse to turn the heat up, let go to let it cool. Keep it in the green."),
                        };
                    return new List<Step> {
                        P("Spread it on the tray", 0.6f, "Hold the mouse to pour, let go at the line."),
                        H("Bake it - hold the kiln in the green", 0.55f, 0.72f, 10f,
                            "Hold the mouse to turn the heat up, let go to let it cool. Keep it in the green."),
                        C("Break it into rocks", 7, "Click each spot as it shows up."),
                    };
                case "Pill Press":
                    return new List<Step> {
                        P("Fill the hopper", 0.75f, "Hold the mouse to pour, let go at the line."),
                        S("Mix in the binder", 3f, "Move the mouse round in circles, not too fast, not too slow."),
                        T("Pull the lever on the green", 5, "Click when the marker is in the green."),
                        C("Pick out the good pills", 6, "Click each spot as it shows up."),
                    };
                case "Rolling Machine":
                    if (Has("Blunt"))
                        return new List<Step> {
                            S("Grind the weed", 3f, "Move the mouse round in circles, not too fast, not too slow."),
                            C("Lay the wrap out flat", 3, "Click each spot as it shows up."),
                            P("Fill the wrap to the line", 0.7f, "Hold the mouse to pour, let go at the line."),
                            T("Roll it up - click on the green", 3, "Click when the marker is in the green."),
                        };
                    if (Has("Gold"))
                        return new List<Step> {
                            S("Grind the weed", 3f, "Move the mouse round in circles, not too fast, not too slow."),
                            P("Fill the cones to the line", 0.7f, "Hold the mouse to pour, let go at the line."),
                            C("Tamp them down", 5, "Click each spot as it shows up."),
                            C("Brush on the gold leaf", 5, "Click each spot as it shows up."),
                        };
                    return new List<Step> {
                        S("Grind the weed", 3f, "Move the mouse round in circles, not too fast, not too slow."),
                        P("Fill the cones to the line", 0.7f, "Hold the mouse to pour, let go at the line."),
                        C("Tamp them down", 5, "Click each spot as it shows up."),
                        T("Twist the tops - click on the green", 3, "Click when the marker is in the green."),
                    };
                case "Humidor":
                    return new List<Step> {
                        C("Shelve the cigars", 6, "Click each spot as it shows up."),
                        H("Keep the humidity in the green", 0.55f, 0.7f, 8f,
                            "Hold the mouse to add moisture, let go to let it dry. Keep it in the green."),
                    };
                case "Rosin Press":
                    return new List<Step> {
                        C("Bag the flower", 4, "Click each spot as it shows up."),
                        H("Bring the plates up to heat", 0.5f, 0.65f, 6f,
                            "Hold the mouse to turn the heat up, let go to let it cool. Keep it in the green."),
                        P("Pull the handle to the line", 0.72f, "Hold the mouse to press, let go at the line. Too much pressure scorches it."),
                        C("Scrape the rosin off the paper", 6, "Click each spot as it shows up."),
                    };
                case "Cart Filling Station":
                    return new List<Step> {
                        C("Line up the empty carts", 5, "Click each spot as it shows up."),
                        P("Fill the carts to the line", 0.66f, "Hold the mouse to pour, let go at the line."),
                        C("Cap them", 5, "Click each spot as it shows up."),
                    };
                case "Butter Infuser":
                    return new List<Step> {
                        H("Melt the butter on low", 0.35f, 0.5f, 5f, "Hold the mouse to turn the heat up, let go to let it cool. Keep it in the green."),
                        S("Stir in the weed", 4f, "Move the mouse round in circles, not too fast, not too slow."),
                        H("Keep it low and slow", 0.35f, 0.5f, 8f, "Hold the mouse to turn the heat up, let go to let it cool. Keep it in the green."),
                        P("Strain it into the jar", 0.7f, "Hold the mouse to pour, let go at the line."),
                    };
                case "Bakery Oven":
                    return new List<Step> {
                        S("Mix the batter", 4f, "Move the mouse round in circles, not too fast, not too slow."),
                        P("Pour it into the tray", 0.7f, "Hold the mouse to pour, let go at the line."),
                        T("Take it out on time - click on the green", 1, "Click when the marker is in the green."),
                        C("Cut it up", 6, "Click each spot as it shows up."),
                    };
                case "Candy Kettle":
                    return new List<Step> {
                        H("Bring the sugar up to the green", 0.6f, 0.75f, 8f, "Hold the mouse to turn the heat up, let go to let it cool. Keep it in the green."),
                        S("Stir in the butter", 3f, "Move the mouse round in circles, not too fast, not too slow."),
                        P("Fill the molds", 0.7f, "Hold the mouse to pour, let go at the line."),
                    };
                // Three station names share one list.
                case "Jug Fermenter":
                case "Glass Carboy":
                case "Fermenting Bucket":
                    return new List<Step> {
                        P("Pour in the juice", 0.76f, "Hold the mouse to pour, let go at the line."),
                        P("Add sugar up to the line", 0.5f, "Hold the mouse to pour, let go at the line."),
                        C("Pitch the yeast", 3, "Click each spot as it shows up."),
                        C("Fit the airlock", 1, "Click each spot as it shows up."),
                    };
                case "Copper Pot Still":
                case "Reflux Column Still":
                    return new List<Step> {
                        P("Fill the still", 0.7f, "Hold the mouse to pour, let go at the line."),
                        H("Bring it up slow", 0.5f, 0.65f, 10f, "Hold the mouse to turn the heat up, let go to let it cool. Keep it in the green."),
                        T("Throw out the first run - click on the green", 1, "Click when the marker is in the green."),
                        T("Stop before the tails - click on the green", 1, "Click when the marker is in the green."),
                    };
                case "Oak Barrel":
                    return new List<Step> {
                        P("Fill the barrel", 0.8f, "Hold the mouse to pour, let go at the line."),
                        C("Hammer the bung in", 4, "Click each spot as it shows up."),
                    };
                case "Chest Freezer":
                    return new List<Step> {
                        P("Fill the tub", 0.7f, "Hold the mouse to pour, let go at the line."),
                        C("Skim off the ice", 6, "Click each spot as it shows up."),
                    };
                // Fallback for any station not named above.
                default:
                    return new List<Step> {
                        P("Load it up to the line", 0.72f, "Hold the mouse to pour, let go at the line."),
                        S("Mix it", 3f, "Move the mouse round in circles, not too fast, not too slow."),
                    };
            }
        }

        // What someone is carrying, for the ones that decide what a recipe
        // becomes.
        static int HaveItem(string id)
        {
            // Quantity held of an item id; no inventory, or a call that throws, counts as 0.
            try
            {
                var inv = LabInv.Inv;
                return inv == null ? 0 : (int)inv.GetAmountOfItem(id);
            }
            catch { return 0; }
        }

        // The first of a list they actually have. Nothing it does is required,
        // so it never decides whether a batch loads, only what comes out of it.
        static string FirstHave(params string[] ids)
        {
            // Returns the first id, in the order given, that is held at all; for example, with
            // both held, "pgr" wins over "fertilizer".
            foreach (var id in ids) if (HaveItem(id) > 0) return id;
            return null;
        }

        // Do the batch the player asked for, with the hands. When the steps
        // can't be opened in this state, or there are none for the recipe,
        // it loads straight off: nobody should end up stuck in a menu.
        static void LoadByHand(LabStations.Station st, int recipe, int n, RecipeSpec r)
        {
            // Loads or starts the steps for n batches. Zero or fewer only shows the not-enough
            // toast, with nothing loaded.
            if (n <= 0)
            {
                Loaded(0, r);
                return;
            }
            List<Step> steps = null;
            try
            {
                // Steps are only offered when hands-on is on and the player isn't a guest; if
                // building the list throws, the batch loads directly.
                if (HandsOn && !FortifyApi.IsGuest) steps = StepsFor(st.Spec, r);
            }
            catch { steps = null; }
            // No steps means a direct load, with its result reported by Loaded.
            if (steps == null || steps.Count == 0)
            {
                Loaded(LabStations.Load(st, recipe, n), r);
                return;
            }
            // Growing needs a watering can to water what is planted.
            _soil = null;
            // A growing recipe needs a watering can; without one it toasts and stops here, loading
            // nothing and opening no steps.
            if (IsGrow(st.Spec) && HaveItem("wateringcan") < 1)
            {
                Toast("You need a watering can to water it (Dan's Hardware sells them).");
                return;
            }
            // Captures what FinishSteps will load; nothing is taken from the pockets until then.
            _steps = steps;
            _si = 0;
            // One score slot per step, starting at 0.
            _score = new float[steps.Count];
            _gSt = st;
            _gRecipe = recipe;
            _gN = n;
            _gR = r;
            _burnt = false;
            _stepMsg = null;
            // Starts the first step fresh; setting _steps above is what turns on StepsActive.
            ResetStep();
        }

        static void ResetStep()
        {
            // Clears every per-step counter, so nothing carries over between steps.
            _v = 0;
            _t = 0;
            _ang = 0;
            _inBand = 0;
            _hot = 0;
            _marker = 0;
            _dir = 1;
            _pressSum = 0;
            _shake = 0;
            _doneAt = -1;
            _released = -1;
            _lastAng = _lastX = float.NaN;
            _stirIn = _stirAll = 0;
            _hits = _misses = _presses = 0;
            _poured = false;
            // Where the good zone is, somewhere it isn't too easy.
            _zone = 0.2f + (float)_rng.NextDouble() * 0.6f;
            // Also picks a fresh 2D target in panel units.
            NewTarget();
        }

        static void NewTarget()
        {
            // A point in layout units inside the panel's middle area.
            _target2 = new Vector2(
                470f + (float)_rng.NextDouble() * 680f,
                250f + (float)_rng.NextDouble() * 430f);
        }

        static void StepDone(float score, string msg = null)
        {
            // Only the first call for a step counts; later calls in its 0.9 s result pause are
            // ignored.
            if (_doneAt >= 0) return;
            // Stored clamped to 0..1, so the bonuses and floors in the formulas below can't push
            // it out of range.
            _score[_si] = Mathf.Clamp01(score);
            _doneAt = Time.unscaledTime;
            // Default messages by score: 0.85 or more is "Perfect.", 0.6 "Good.", 0.4 "Okay.",
            // anything lower "Sloppy."; for example, 0.7 gives "Good.".
            _stepMsg = msg ?? (score >= 0.85f ? "Perfect." : score >= 0.6f ? "Good."
                : score >= 0.4f ? "Okay." : "Sloppy.");
        }

        // One frame of the step being played, at most once a frame.
        static void StepsTick()
        {
            // Runs at most once per frame, however many callers reach it.
            if (_tickFrame == Time.frameCount) return;
            _tickFrame = Time.frameCount;
            UpdateRig();
            // In the frozen dev view the rig is shown but input, Esc and scoring are skipped.
            if (_devFreeze) return;
            // Esc cancels the steps, with nothing loaded, and leaves the station window open.
            if (InputUtil.RawDown(KeyCode.Escape))
            {
                CancelSteps();
                return;
            }
            // If the station vanished mid-step, the steps are dropped and nothing is loaded.
            if (_gSt == null || _gSt.P == null || _gSt.P.Go == null)
            {
                StepsCleanup();
                return;
            }
            // The time step is capped at 0.1 s, so a hitch can't jump a pour past its line or add
            // a large slice of heat.
            float dt = Mathf.Min(0.1f, Time.unscaledDeltaTime);
            // A finished step shows its result for 0.9 s, then the next step starts, or
            // FinishSteps runs after the last one.
            if (_doneAt >= 0f)
            {
                // Show how it went for a moment, then the next step.
                if (Time.unscaledTime - _doneAt > 0.9f)
                {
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

            var st = _steps[_si];
            bool held = InputUtil.MouseHeld(0);
            bool down = InputUtil.MouseDown(0);
            // Mouse position in layout units; only the shake step uses it.
            Vector2 mouse = MouseV();
            _t += dt;

            switch (st.K)
            {
                case SK.Pour:
                    if (held)
                    {
                        // Pouring speeds up as it fills, at 0.22 + 0.12 x level per second: from
                        // empty it reaches 0.7 after about 2.7 s of holding.
                        _v += dt * (0.22f + _v * 0.12f);
                        _poured = true;
                        _released = -1f;
                    }
                    else if (_poured)
                    {
                        // A pour is graded 0.6 s after letting go; pressing again within that time
                        // clears the timer, so topping up is allowed.
                        if (_released < 0f) _released = Time.unscaledTime;
                        else if (Time.unscaledTime - _released > 0.6f) Grade(st);
                    }
                    // Reaching full ends the step at once with a score of 0.1.
                    if (_v >= 1f)
                    {
                        _v = 1f;
                        StepDone(0.1f, "It overflowed.");
                    }
                    break;

                case SK.Stir:
                    // The spoon follows the mouse over the pot; going round counts,
                    // at a steady pace counts best.
                    if (_pot != null)
                    {
                        // The mouse ray is cut against the horizontal plane at the liquid's
                        // height, and the spoon is held within 9 cm of the pot's centre.
                        Ray ray = MouseRay();
                        Vector3 mid = _work + Vector3.up * 0.16f;
                        var plane = new Plane(Vector3.up, mid);
                        float hit;
                        if (plane.Raycast(ray, out hit))
                        {
                            Vector3 off = ray.GetPoint(hit) - mid;
                            off.y = 0f;
                            if (off.magnitude > 0.09f) off = off.normalized * 0.09f;
                            _spoonAt = mid + off;
                            // Within 2.5 cm of the centre the angle is too jumpy to use, so
                            // tracking restarts once the mouse moves out again.
                            if (off.magnitude > 0.025f)
                            {
                                float ang = Mathf.Atan2(off.z, off.x);
                                if (!float.IsNaN(_lastAng))
                                {
                                    // The turn since the last frame, wrapped to ±180° and
                                    // converted to radians; jumps of 1.5 rad (about 86°) or more
                                    // in one frame don't count.
                                    float turn = Mathf.DeltaAngle(_lastAng * Mathf.Rad2Deg, ang * Mathf.Rad2Deg) * Mathf.Deg2Rad;
                                    float speed = Mathf.Abs(turn) / Mathf.Max(0.001f, dt);
                                    if (Mathf.Abs(turn) < 1.5f)
                                    {
                                        _ang += Mathf.Abs(turn);
                                        // Only motion faster than 0.5 rad/s counts as stirring
                                        // time, and 2 to 11 rad/s counts as the right pace.
                                        if (speed > 0.5f)
                                        {
                                            _stirAll += dt;
                                            if (speed >= 2f && speed <= 11f) _stirIn += dt;
                                        }
                                    }
                                }
                                _lastAng = ang;
                            }
                            else _lastAng = float.NaN;
                        }
                    }
                    // The step ends after A full turns, scoring 0.35 + 0.65 x the share of time at
                    // the right pace: 60% gives 0.74, and with no timed stirring it scores 1.
                    if (_ang >= st.A * Mathf.PI * 2f)
                        StepDone(_stirAll > 0f ? 0.35f + 0.65f * (_stirIn / _stirAll) : 1f);
                    break;

                case SK.Heat:
                {
                    // Hold time is read from the hint's "|seconds" suffix; a parse failure keeps 8
                    // s.
                    float hold = 8f;
                    try { hold = float.Parse(st.H.Substring(st.H.LastIndexOf('|') + 1), System.Globalization.CultureInfo.InvariantCulture); }
                    catch { }
                    // Perlin noise adds a slow drift of up to ±0.09 per second, so the level won't
                    // sit still by itself.
                    float drift = Mathf.PerlinNoise(Time.unscaledTime * 0.7f, 3.3f) - 0.5f;
                    // Holding raises the heat 0.38 per second, releasing drops it 0.26 per second,
                    // and the result is clamped to 0..1.
                    _v += dt * (held ? 0.38f : -0.26f) + drift * dt * 0.18f;
                    _v = Mathf.Clamp01(_v);
                    // The first 1.5 s are a grace period and don't count toward time in the band.
                    if (_t > 1.5f && _v >= st.A && _v <= st.B) _inBand += dt;
                    // Over 0.94 the overheat timer grows; 1.2 s in total ends the step at 0 and
                    // marks the batch burnt. Below that the timer drains at the same rate.
                    if (_v > 0.94f)
                    {
                        _hot += dt;
                        if (_hot > 1.2f)
                        {
                            _burnt = true;
                            StepDone(0f, "Burnt it!");
                        }
                    }
                    else _hot = Mathf.Max(0f, _hot - dt);
                    // After hold + 1.5 s the score is the time spent in the band over the hold
                    // time: 6 s in an 8 s hold gives 0.75.
                    if (_t >= hold + 1.5f)
                        StepDone(_inBand / hold);
                    break;
                }

                case SK.Click:
                    if (down)
                    {
                        bool onTarget = false;
                        try
                        {
                            // Any press checks a 4 m mouse ray, including trigger colliders,
                            // against the live target; anything else counts as a miss.
                            foreach (var h in Physics.RaycastAll(MouseRay(), 4f, -1,
                                QueryTriggerInteraction.Collide))
                            {
                                if (_target != null && h.transform == _target)
                                {
                                    onTarget = true;
                                    break;
                                }
                            }
                        }
                        catch { }
                        if (onTarget)
                        {
                            _hits++;
                            // A new target appears until the count is reached; the last hit
                            // removes the target.
                            if (_hits < (int)st.A) NewTarget3D(st);
                            else if (_target != null)
                            {
                                UnityEngine.Object.Destroy(_target.gameObject);
                                _target = null;
                            }
                        }
                        else _misses++;
                    }
                    // Accuracy times a speed factor, plus 0.15. For 5 targets with 1 miss in 5 s:
                    // 5/5.6 = 0.893 and 1.25 - 5/10 = 0.75, giving 0.67 + 0.15 = 0.82.
                    if (_hits >= (int)st.A)
                        StepDone(Mathf.Clamp01(_hits / (_hits + _misses * 0.6f))
                            * Mathf.Clamp01(1.25f - _t / (st.A * 1.6f + 2f)) + 0.15f);
                    break;

                case SK.Time:
                    // The marker sweeps at 0.95 per second and bounces between 0 and 1.
                    _marker += _dir * dt * 0.95f;
                    if (_marker > 1f)
                    {
                        _marker = 1f;
                        _dir = -1f;
                    }
                    else if (_marker < 0f)
                    {
                        _marker = 0f;
                        _dir = 1f;
                    }
                    if (down)
                    {
                        float miss = Mathf.Abs(_marker - _zone);
                        // A press scores fully within 0.06 of the zone, falling linearly to 0 at
                        // 0.36; a miss of 0.16 gives 0.667.
                        _pressSum += Mathf.Clamp01(1f - Mathf.Max(0f, miss - 0.06f) / 0.3f);
                        _presses++;
                        // The zone moves to a random spot between 0.15 and 0.85 after every press.
                        _zone = 0.15f + (float)_rng.NextDouble() * 0.7f;
                        // The score is the mean of all presses once the count is reached.
                        if (_presses >= (int)st.A)
                            StepDone(_pressSum / _presses);
                    }
                    break;

                case SK.Shake:
                    if (!float.IsNaN(_lastX))
                    {
                        // Adds up sideways mouse travel in layout units; 5200 finishes the step,
                        // about nine 600-unit swings. _shakeRecent is a smoothed speed used only
                        // for the jar's sway.
                        float dx = Mathf.Abs(mouse.x - _lastX);
                        _shake += dx;
                        _shakeRecent = Mathf.Lerp(_shakeRecent, dx / Mathf.Max(0.001f, dt) * 0.02f, 0.3f);
                    }
                    _lastX = mouse.x;
                    // Faster is better: 1.3 - t/9 clamped, plus 0.2, so 6 s gives 0.833 and 9 s or
                    // more gives 0.2.
                    if (_shake >= 5200f)
                        StepDone(Mathf.Clamp01(1.3f - _t / 9f) + 0.2f);
                    break;
            }
        }

        // How close to the line the pour stopped.
        static void Grade(Step step)
        {
            // Full marks within 0.025 of the line, falling to 0 at a miss of 0.245: stopping at
            // 0.78 for a 0.7 line gives 0.75.
            float miss = Mathf.Abs(_v - step.A);
            StepDone(Mathf.Clamp01(1f - Mathf.Max(0f, miss - 0.025f) / 0.22f));
        }

        static void CancelSteps()
        {
            // Nothing was loaded yet, since loading happens only in FinishSteps, so dropping the
            // state is enough.
            StepsCleanup();
            Toast("Stopped. Nothing was used.");
        }

        static void FinishSteps()
        {
            // Copies the captured batch details first, because StepsCleanup clears _gSt and
            // _steps.
            var st = _gSt;
            var r = _gR;
            int rec = _gRecipe;
            int n = _gN;
            var scores = _score;
            bool burnt = _burnt;
            StepsCleanup();
            if (st == null) return;

            // Plain mean of the step scores; the Max guard keeps an empty array from dividing by
            // zero.
            float avg = 0f;
            foreach (var s2 in scores) avg += s2;
            avg /= Mathf.Max(1, scores.Length);

            // How many steps it boils down to: where their combined quality lands
            // decides how many good or bad rungs the batch gets.
            int shift = burnt ? -2 : avg >= 0.85f ? +1 : avg < 0.45f ? -1 : 0;
            // A growing batch while holding "pgr" or "fertilizer" gets one more step up; burnt
            // gives -2, an average of 0.85 or more +1, below 0.45 -1. For example, 0.9 with feed
            // gives +2.
            string feed = "";
            string feedId = IsGrow(st.Spec) ? FirstHave("pgr", "fertilizer") : null;
            if (feedId != null) shift += 1;

            // StepShift is only non-zero during this Load call; the finally resets it even if Load
            // throws.
            StepShift = shift;
            int made;
            try { made = LabStations.Load(st, rec, n); }
            finally { StepShift = 0; }
            // Load returning nothing means the materials ran out during the steps, so the shift is
            // dropped and no feed is used.
            if (made <= 0)
            {
                Toast("Not enough in your pockets for a batch.");
                return;
            }
            // One feed item is removed only after a successful load; a failed removal just leaves
            // the note off the message.
            if (feedId != null)
            {
                try
                {
                    LabInv.Inv.RemoveAmountOfItem(feedId, 1u);
                    feed = ", fed with " + LabInv.ItemName(feedId);
                }
                catch { }
            }
            // The message is chosen from the final shift, so a feed bonus can turn a decent result
            // into "up a step".
            string how = burnt ? "Burnt it: quality down two steps."
                : shift >= 2 ? "Great work: quality up two steps."
                : shift == 1 ? "Clean work: quality up a step."
                : shift < 0 ? "Sloppy: quality down a step." : "Decent work: normal quality.";
            Toast(how + " Loaded " + made + " batch" + (made == 1 ? "" : "es")
                + " of " + r.Name + feed + ".");
        }

        // The mouse in the panel's own layout units, so it lines up with what
        // R() draws at any screen size.
        static Vector2 MouseV()
        {
            // Inverse of R: screen mouse position back into layout units, with the scale floored
            // at 0.01 to avoid dividing by zero.
            var m = Ui.MousePos;
            return new Vector2((m.x - _ox) / Mathf.Max(0.01f, _s),
                (m.y - _oy) / Mathf.Max(0.01f, _s));
        }

        static void DrawSteps(StationSpec spec)
        {
            // The activity happens on the real station. This only shows what
            // to do, how it is going, and a way out.
            StepsTick();
            // The tick above may have finished or cancelled the steps, so drawing stops there.
            if (!StepsActive) return;

            // The index is clamped because _si can point one past the end only on the frame the
            // last step completes.
            var st = _steps[Mathf.Min(_si, _steps.Count - 1)];
            // A slim header strip only, so the station and rig stay in view.
            Ui.Fill(R(220f, 0f, 800f, 92f), new Color(0.05f, 0.055f, 0.06f, 0.72f));
            Label(236f, 6f, 600f, 30f,
                spec.Name.ToUpperInvariant() + "  -  STEP " + (_si + 1) + " OF " + _steps.Count,
                15, Head);
            Label(236f, 32f, 760f, 30f, st.T, 22, Color.white);
            {
                // Cuts the heat step's "|seconds" suffix off before showing the hint.
                string hint = st.H;
                int cut = hint.LastIndexOf('|');
                if (cut >= 0) hint = hint.Substring(0, cut);
                Label(236f, 62f, 760f, 24f, hint, 14, Sub, TextAnchor.MiddleLeft, false);
            }
            // Same as Esc: cancels the steps with nothing used.
            if (Button(1030f, 8f, 120f, 34f, "Stop (Esc)", Steel, true, 14, false))
            { CancelSteps(); return; }

            // a readout that matches the step
            string read = null;
            // Progress text per kind: counts for click and timing, percent for stir and shake,
            // countdown and state for heat.
            switch (st.K)
            {
                case SK.Click: read = _hits + " / " + (int)st.A; break;
                case SK.Time: read = _presses + " / " + (int)st.A; break;
                case SK.Stir: read = Mathf.RoundToInt(Mathf.Clamp01(_ang / (st.A * Mathf.PI * 2f)) * 100f) + "%"; break;
                case SK.Shake: read = Mathf.RoundToInt(Mathf.Clamp01(_shake / 5200f) * 100f) + "%"; break;
                case SK.Heat:
                {
                    float hold = 8f;
                    try { hold = float.Parse(st.H.Substring(st.H.LastIndexOf('|') + 1), System.Globalization.CultureInfo.InvariantCulture); }
                    catch { }
                    bool inb = _v >= st.A && _v <= st.B;
                    // The heat countdown runs from hold + 1.5 s, matching the time StepsTick ends
                    // the step.
                    read = Mathf.Max(0f, hold + 1.5f - _t).ToString("0.0") + " s  "
                        + (_v > 0.94f ? "TOO HOT!" : inb ? "in the green" : _v < st.A ? "too cool" : "too hot");
                    break;
                }
            }
            // Pour steps get no readout; the glass and line show progress.
            if (read != null) Label(1030f, 50f, 190f, 34f, read, 16, Color.white);

            // Echo the outcome here instead of drawing a panel that hides the
            // mixing itself.
            if (_stepMsg != null)
                Label(220f, 790f, 800f, 50f, _stepMsg, 26,
                    _stepMsg.StartsWith("Burnt") || _stepMsg.StartsWith("It over") || _stepMsg.StartsWith("Sloppy")
                        ? Bad : Good, TextAnchor.MiddleCenter);
        }

        // ============================================================
        // Developer aid: open one activity's step on a placed station and
        // hold it there, for checking placement without playing it by hand.
        // ============================================================
        internal static string DevDemo(string station, int recipe, int step, float prog)
        {
            // Takes the first placed station whose name contains the given text, ignoring case.
            var st = LabStations.All.Find(x => x.P?.Go != null && x.Spec != null
                && x.Spec.Name.IndexOf(station, StringComparison.OrdinalIgnoreCase) >= 0);
            if (st == null) return "no placed station " + station;
            // Opens the window if needed; when one is already open, Show is skipped and only _st
            // is switched below.
            if (!Open) Show(st);
            _st = st;
            // Out-of-range recipe and step indexes are clamped into the lists.
            recipe = Mathf.Clamp(recipe, 0, st.Spec.Recipes.Length - 1);
            _sel = recipe;
            var r = st.Spec.Recipes[recipe];
            // The steps are set up directly, so the hands-on preference, guest check and
            // watering-can check in LoadByHand are skipped.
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
            // Earlier steps count as scored 0.9, as if already played.
            for (int i = 0; i < _si; i++) _score[i] = 0.9f;
            ResetStep();
            var s = _steps[_si];
            // Presets the chosen step to the given progress: a fraction of the level, turns, hits,
            // marker travel or shake distance.
            switch (s.K)
            {
                case SK.Pour: _v = prog; _poured = true; break;
                case SK.Stir: _ang = prog * s.A * Mathf.PI * 2f; _stirAll = 1f; _stirIn = 0.9f; break;
                case SK.Heat: _v = prog; _t = 3f; break;
                case SK.Click: _hits = (int)(prog * s.A); break;
                case SK.Time: _marker = prog; _presses = (int)(prog * s.A); break;
                case SK.Shake: _shake = prog * 5200f; break;
            }
            // Frozen, so the rig is shown but doesn't react; clearing _rigFor makes the next tick
            // rebuild it for this step.
            _devFreeze = true;
            _rigFor = -1;
            return st.Spec.Name + " / " + r.Name + ": step " + (_si + 1) + " of " + _steps.Count
                + ": " + s.T;
        }

        // Finish the aimed batch with a chosen score: exercises FinishSteps.
        internal static string DevComplete(float score)
        {
            // Gives every step the given score (0 or less also counts as burnt) and runs
            // FinishSteps, returning the queue size before and after, plus the toast.
            if (!StepsActive) return "no steps open";
            _devFreeze = false;
            for (int i = 0; i < _score.Length; i++) _score[i] = score;
            _burnt = score <= 0f;
            var st2 = _gSt;
            // The station is held in a local, since FinishSteps clears _gSt through StepsCleanup.
            int before = st2.Queue.Count;
            FinishSteps();
            return "queue " + before + " -> " + st2.Queue.Count
                + (st2.Queue.Count > 0 ? " last q " + st2.Queue[st2.Queue.Count - 1] : "")
                + " | " + _toast;
        }

        /// <summary>
        /// Drops any frozen or open steps, releasing the rig and the camera.
        /// </summary>
        internal static string DevUnfreeze()
        {
            StepsCleanup();
            return "ok";
        }
    }
}
