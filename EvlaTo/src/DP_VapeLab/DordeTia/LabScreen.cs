/*
 * Runs the in-game screen for a lab station and the hands-on bench work that can stand between
 * choosing a load and the load itself. Show opens the screen for one station, Update watches the
 * keys that close it, and Draw paints the recipe list, the recipe's inputs, worker settings,
 * progress and the finished tray every GUI pass. When hands-on loading applies, LoadByHand stores
 * the pending load in static fields and starts a list of steps. While those steps are active,
 * Update and DrawSteps both call StepsTick, which grades mouse input, and UpdateRig, which keeps a
 * temporary 3D rig and camera on the station in step with the work. FinishSteps turns the average
 * grade into StepShift for the one LabStations.Load call that takes the items from the player's
 * pockets; Close and StepsCleanup tear the rig and camera down again.
 */
using System;
using System.Collections.Generic;
using DP_VapeLab.ElleFen;
using DP_VapeLab.ZenroLix;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.Packaging;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.UI.Phone;
using Il2CppScheduleOne.VoiceOver;
using MelonLoader;
using MelonLoader.TinyJSON;
using UnityEngine;
using Object = UnityEngine.Object;

namespace DP_VapeLab.DordeTia
{
    /// <summary>
    /// The screen for a lab station: pick a recipe, load it with what you're
    /// carrying, take what's done.
    /// </summary>
    internal static class LabScreen
    {
        /// <summary>
        /// Name passed to FortifyApi.OpenMenu and CloseMenu, so both calls must use this same
        /// value.
        /// </summary>
        private const string MenuName = "DordeTiacreen";
        /// <summary>
        /// True from Show until Close. Show returns early while it is set, so only one station
        /// screen is open at a time.
        /// </summary>
        public static bool Open;
        /// <summary>
        /// Station the screen shows. Close sets it to null, and Update closes the screen once its
        /// game object is gone.
        /// </summary>
        static LabStations.Station _st;
        /// <summary>
        /// Index of the recipe shown on the right. It can be out of range, because Show keeps the
        /// station's running recipe unclamped, so every read of it clamps it first.
        /// </summary>
        static int _sel;
        /// <summary>
        /// First visible row of the five-row recipe list, clamped every Draw to
        /// 0..Recipes.Length-5.
        /// </summary>
        static int _recScroll;
        /// <summary>
        /// Station the scroll position was last set up for. When it differs from _st, Draw scrolls
        /// the list so the selected recipe is visible.
        /// </summary>
        static LabStations.Station _recFor;
        /// <summary>
        /// Frame and time of opening. Update uses them to ignore keys for two frames and the use
        /// key for 0.3 s.
        /// </summary>
        static int _openedFrame;
        static float _openedAt;
        /// <summary>
        /// Frame at which a pending close happens, or -1 when none is pending. Escape sets it three
        /// frames ahead.
        /// </summary>
        static int _closeAt = -1;
        /// <summary>
        /// Offset and scale that map the 1240x900 design layout onto the real screen, recomputed at
        /// the start of each Draw.
        /// </summary>
        static float _ox, _oy, _s = 1f;
        /// <summary>
        /// A toast shows until _toastUntil, which is five seconds of unscaled time after Toast is
        /// called.
        /// </summary>
        static float _toastUntil;
        static string _toast;
        /// <summary>
        /// Time after which the three worker button labels are rebuilt. Setting it to 0 forces a
        /// rebuild on the next Draw.
        /// </summary>
        static float _labelsAt;
        static string _wLabel = "", _sLabel = "", _oLabel = "";
        /// <summary>
        /// Preference for hands-on loading. When it is null or reading it throws, HandsOn counts as
        /// on.
        /// </summary>
        internal static MelonPreferences_Entry<bool> HandsOnPref;
        /// <summary>
        /// Quality shift for the load in progress. FinishSteps sets it around its LabStations.Load
        /// call and resets it to 0 in a finally block, so no other load sees the value.
        /// </summary>
        internal static int StepShift;
        internal static bool HandsOn { get { try { return HandsOnPref == null
            || HandsOnPref.Value; } catch { return true; } } }

        /// <summary>
        /// Palette for the screen, as RGBA values from 0 to 1. Bg is almost opaque so the world
        /// behind barely shows through.
        /// </summary>
        static readonly Color Bg = new Color(0.055f, 0.06f, 0.065f, 0.97f);
        static readonly Color Row = new Color(0.12f, 0.13f, 0.14f, 1f);
        static readonly Color Sub = new Color(0.7f, 0.72f, 0.75f);
        static readonly Color Dim = new Color(0.2f, 0.21f, 0.22f);
        static readonly Color Steel = new Color(0.27f, 0.29f, 0.32f);
        static readonly Color Good = new Color(0.45f, 0.85f, 0.5f);
        static readonly Color Bad = new Color(0.95f, 0.45f, 0.4f);
        static readonly Color Gold = new Color(0.95f, 0.75f, 0.3f);
        static readonly Color GameBlue = new Color(0.22f, 0.47f, 0.86f);
        static readonly Color Head = new Color(0.64f, 0.68f, 0.74f);
        /// <summary>
        /// The highlight colour, used for selected rows, progress bars, primary buttons and
        /// fallback output icons.
        /// </summary>
        static Color Accent => GameBlue;

        /// <summary>
        /// Opens the screen for one station and returns early if a screen is already open or the
        /// station is null. If a queue is running, the selection starts on the running recipe;
        /// otherwise it starts on the stored recipe clamped into range. With no recipes the range
        /// becomes 0..0.
        /// </summary>
        public static void Show(LabStations.Station st)
        {
            if (Open || st == null) return;
            Open = true;
            // Clears any pending close, old toast and cached worker labels, so nothing from an
            // earlier station carries over.
            _st = st; _closeAt = -1; _toast = null; _labelsAt = 0f;
            _sel = st.Queue.Count > 0 ? st.Recipe : Mathf.Clamp(st.Recipe, 0, Math.Max(0, st.Spec.Recipes.Length - 1));
            _openedFrame = Time.frameCount;
            _openedAt = Time.unscaledTime;
            FortifyApi.OpenMenu(MenuName);
            // Sets InputUtil.Suppressed, which Close clears again. FortifyApi.Typing is wrapped in
            // try so a failure there cannot stop the screen from opening.
            InputUtil.Suppressed = true;
            try { FortifyApi.Typing(true); } catch { }
        }

        /// <summary>
        /// Closes the screen and also ends any bench steps that are running, without loading
        /// anything. A second call does nothing.
        /// </summary>
        public static void Close()
        {
            if (!Open) return;
            StepsCleanup();
            Open = false; _closeAt = -1; _st = null;
            InputUtil.Suppressed = false;
            try { FortifyApi.Typing(false); } catch { }
            FortifyApi.CloseMenu(MenuName);
        }

        /// <summary>
        /// Runs every frame while the screen is open. In order, it closes if the station's object
        /// has gone, hands over to StepsTick while bench steps run, waits out a scheduled close,
        /// ignores the first two frames after opening, and then checks Escape and the use key.
        /// </summary>
        public static void Update()
        {
            if (!Open) return;
            if (_st?.P?.Go == null) { Close(); return; }
            if (StepsActive) { StepsTick(); return; }
            // While a close is pending nothing else is checked. The screen closes on the first
            // frame at or after _closeAt.
            if (_closeAt >= 0) { if (Time.frameCount >= _closeAt) Close(); return; }
            if (Time.frameCount - _openedFrame < 2) return;
            // Escape schedules the close three frames ahead rather than closing at once.
            if (InputUtil.RawDown(KeyCode.Escape)) { _closeAt = Time.frameCount + 3; return; }
            // The use key closes the screen only after 0.3 s of unscaled time have passed since
            // Show.
            if (Time.unscaledTime - _openedAt > 0.3f && InputUtil.RawDown(FortifyApi.UseKey)) Close();
        }

        /// <summary>
        /// Shows a message along the bottom of the screen for five seconds. A new toast replaces
        /// the old one.
        /// </summary>
        static void Toast(string s) { _toast = s; _toastUntil = Time.unscaledTime + 5f; }

        /// <summary>
        /// Maps a rectangle in the 1240x900 design space to screen pixels. With _s = 1.1, _ox = 278
        /// and _oy = 45 (a 1920x1080 screen), R(28, 16, 800, 44) becomes x 308.8, y 62.6, w 880, h
        /// 48.4.
        /// </summary>
        static Rect R(float x, float y, float w, float h)
            => new Rect(_ox + x * _s, _oy + y * _s, w * _s, h * _s);

        /// <summary>
        /// Scales a font size by _s with a floor of 9 px. Size 12 at _s = 0.5 gives 6, which is
        /// raised to 9.
        /// </summary>
        static int F(int size) => Mathf.Max(9, Mathf.RoundToInt(size * _s));

        static void Label(float x, float y, float w, float h, string text, int size, Color c,
            TextAnchor a = TextAnchor.MiddleLeft, bool bold = true)
            => Ui.Text(R(x, y, w, h), text, F(size), c, a, bold, true);

        /// <summary>
        /// Draws a filled button and returns true only when it is enabled and clicked this pass.
        /// Hovering lightens the colour by 18% toward white; a disabled button is drawn in Dim with
        /// grey text and never reports a click.
        /// </summary>
        static bool Button(float x, float y, float w, float h, string label, Color col,
            bool enabled = true, int size = 16, bool selected = false)
        {
            var rect = R(x, y, w, h);
            bool hover = enabled && Ui.Hover(rect);
            var c = !enabled ? Dim : hover ? Color.Lerp(col, Color.white, 0.18f) : col;
            Ui.Fill(rect, c);
            if (label != null) Ui.Text(rect, label, F(size),
                enabled ? Color.white : new Color(0.5f, 0.5f, 0.52f), TextAnchor.MiddleCenter, true, true);
            return enabled && Ui.Click(rect);
        }

        // A product/ingredient thumbnail: the game's icon on a dark tile,
        // falling back to a coloured square when it has none.
        static void Icon(float x, float y, float size, Sprite sp, Color fallback)
        {
            // The dark tile is drawn first, so the image or the fallback square sits on top of it.
            Ui.Fill(R(x, y, size, size), new Color(0.08f, 0.085f, 0.09f));
            // Any exception from reading the sprite or its texture is caught, and the coloured
            // square is drawn instead, covering the middle half of the tile.
            try { if (sp != null && sp.texture != null) { Ui.Image(R(x + 2, y + 2, size - 4, size - 4), sp.texture); return; } }
            catch { }
            Ui.Fill(R(x + size * 0.25f, y + size * 0.25f, size * 0.5f, size * 0.5f), fallback);
        }

        /// <summary>
        /// Formats game minutes, rounded and floored at 0. Examples: 45.4 gives "45 min", 120 gives
        /// "2 h", 135 gives "2 h 15 min", and -3 gives "0 min".
        /// </summary>
        public static string Dur(float minutes)
        {
            int m = Mathf.Max(0, Mathf.RoundToInt(minutes));
            if (m >= 60) { int h = m / 60; m %= 60; return m == 0 ? h + " h" : h + " h " + m + " min"; }
            return m + " min";
        }

        /// <summary>
        /// Paints the whole station screen, top to bottom: header, recipe list, recipe details with
        /// load buttons, worker panel, current work, finished tray, toast and dev buttons. When
        /// bench steps are running it draws only the step overlay. It runs on every GUI event, so
        /// each Button or Ui.Click call is also where that control's click gets handled.
        /// </summary>
        public static void Draw()
        {
            if (!Open || _st == null) return;
            // Fits the layout to the smaller of the height and width ratios against 1920x1080,
            // times 1.1, clamped to 0.5..2. The 1240x900 panel is then centred.
            var sm = Mathf.Min(Screen.height / 1080f, Screen.width / 1920f) * 1.1f;
            _s = Mathf.Clamp(sm, 0.5f, 2f);
            _ox = (Screen.width - 1240f * _s) / 2f;
            _oy = (Screen.height - 900f * _s) / 2f;
            var st = _st; var spec = st.Spec;
            if (StepsActive) { DrawSteps(spec); return; }
            Ui.Fill(R(0, 0, 1240, 900), Bg);

            Label(28, 16, 800, 44, spec.Name.ToUpperInvariant(), 30, Color.white);
            Label(28, 56, 1000, 22, LabHost.Def.Title + ". Load batches from your pockets or give it to a worker. It runs in game time and keeps what it makes until you take it.", 14, Sub, TextAnchor.MiddleLeft, false);
            if (Button(1080, 18, 132, 40, "Close (Esc)", Steel, size: 15)) { Close(); return; }

            Label(28, 96, 330, 24, "RECIPES", 14, Head);
            // The list shows five rows, so the last scroll position puts the final recipe at the
            // bottom. For 12 recipes, maxScroll is 7.
            int maxScroll = Math.Max(0, spec.Recipes.Length - 5);
            // On the first Draw for a station, scrolls so the selected recipe is the last visible
            // row. With _sel 7 and 12 recipes the scroll is 3, so rows 3..7 show.
            if (_recFor != st) { _recFor = st; _recScroll = Mathf.Clamp(_sel - 5 + 1, 0, maxScroll); }
            try
            {
                var ev = Event.current;
                // A wheel event over the list area moves it by one row for each event, whatever
                // the delta's size. ev.Use stops the event from reaching other controls.
                if (ev != null && ev.type == EventType.ScrollWheel && R(28, 124, 330, 380).Contains(ev.mousePosition))
                {
                    _recScroll += ev.delta.y > 0 ? 1 : -1;
                    ev.Use();
                }
            }
            catch { }
            // Clamped after the wheel so every path below sees a valid value. This also covers the
            // list getting shorter.
            _recScroll = Mathf.Clamp(_recScroll, 0, maxScroll);
            if (maxScroll > 0)
            {
                // Previous and More page by five rows at a time, stopping at the ends. They are
                // only drawn when the list needs scrolling.
                if (Button(28, 508, 160, 40, "Previous", Steel, size: 15, enabled: _recScroll > 0))
                    _recScroll = Mathf.Max(0, _recScroll - 5);
                if (Button(198, 508, 160, 40, "More", Steel, size: 15, enabled: _recScroll < maxScroll))
                    _recScroll = Mathf.Min(maxScroll, _recScroll + 5);
                // The range uses 1-based numbers. With scroll 3 and 12 recipes it reads "4-8 of 12
                // recipes".
                Label(28, 550, 330, 22, $"{_recScroll + 1}-{Math.Min(spec.Recipes.Length, _recScroll + 5)} of {spec.Recipes.Length} recipes (scroll for more)",
                    12, Sub, TextAnchor.MiddleLeft, false);
            }
            for (int li = _recScroll; li < spec.Recipes.Length && li < _recScroll + 5; li++)
            {
                var r = spec.Recipes[li];
                // Each row takes 76 design units: 68 for the tile and 8 of gap.
                float ry = 124 + (li - _recScroll) * 76;
                bool picked = li == _sel;
                var rr = R(28, ry, 330, 68);
                bool hov = Ui.Hover(rr);
                Ui.Fill(rr, picked ? new Color(Accent.r * 0.6f, Accent.g * 0.6f, Accent.b * 0.6f, 1f)
                    : hov ? new Color(0.17f, 0.18f, 0.2f) : Row);
                Icon(36, ry + 8, 52, LabInv.IconOfOutput(r), Accent);
                Label(98, ry + 6, 254, 30, r.Name, 17, Color.white);
                Label(98, ry + 34, 254, 26, $"Makes {r.OutQty}, {Dur(LabStations.Minutes(r))} a batch", 13, Sub, TextAnchor.MiddleLeft, false);
                // A green stripe marks the recipe the station's queue is running, which may differ
                // from the one selected.
                if (st.Queue.Count > 0 && st.Recipe == li)
                    Ui.Fill(R(28, ry, 5, 68), Good);
                if (Ui.Click(rr)) {
                    _sel = li;
                    // Picking another recipe re-points a stationed worker
                    if (st.Job != null && !string.IsNullOrEmpty(st.Job.Worker) && st.Job.Recipe != li)
                    {
                        // Only a staffed job on a different recipe is changed. Clicking the recipe
                        // it already makes shows no toast.
                        st.Job.Recipe = li; LabStations.Store(st);
                        Toast("Your worker makes " + r.Name + " from now on.");
                    }
                }
            }

            // sel is null only when the station has no recipes. Otherwise _sel is clamped here,
            // because Show can leave it out of range.
            var sel = spec.Recipes.Length == 0 ? null
                : spec.Recipes[Mathf.Clamp(_sel, 0, spec.Recipes.Length - 1)];
            Ui.Fill(R(384, 96, 828, 470), Row);
            if (sel != null)
            {
                Label(404, 104, 788, 34, sel.Name, 24, Color.white);
                if (!string.IsNullOrEmpty(sel.Note))
                    Label(404, 136, 788, 22, sel.Note, 14, Sub, TextAnchor.MiddleLeft, false);
                Label(404, 166, 300, 22, "TAKES, EACH BATCH", 13, Head);
                float iy = 192;
                // Number of batches the pockets can supply, from LabStations.CanMake. It enables
                // the load buttons below.
                int can = LabStations.CanMake(sel);
                foreach (var inp in sel.Inputs)
                {
                    int have = LabInv.Have(inp);
                    // An input turns red as soon as the pockets hold less than one batch's worth
                    // of it.
                    bool ok = have >= inp.Qty;
                    Icon(404, iy, 46, LabInv.IconOf(inp), Steel);
                    Label(462, iy, 420, 46, $"{inp.Qty} x {LabInv.NameOf(inp)}", 18, Color.white);
                    Label(952, iy, 240, 46, $"you have {have}", 16, ok ? Good : Bad, TextAnchor.MiddleRight);
                    iy += 54;
                }
                iy += 6;
                Label(404, iy, 300, 22, "MAKES", 13, Head);
                iy += 26;
                Icon(404, iy, 46, LabInv.IconOfOutput(sel), Accent);
                // The output name comes from the item when OutProduct is null, and from the
                // product definition otherwise. A missing definition gives a null name.
                string outName = sel.OutProduct == null ? LabInv.ItemName(sel.OutItem)
                    : LabHost.Def.Product(sel.OutProduct)?.Name;
                Label(462, iy, 460, 46, $"{sel.OutQty} x {outName}", 18, Color.white);
                bool typed = false;
                // typed is set when any input is a specific product or any product of a type,
                // which means the output quality follows what goes in.
                foreach (var n in sel.Inputs) if (n.Product != null || n.AnyOfType) typed = true;
                // Items that are not products show no quality. Without typed inputs the recipe's
                // fixed Quality is shown; with them, Boost above 0 means one step better than the
                // input, else the same as the input.
                string qNote = sel.OutProduct == null ? ""
                    : !typed ? "quality: " + LabInv.QualityName(sel.Quality)
                    : sel.Boost > 0 ? "quality: one step better than what goes in"
                    : "quality: as good as what goes in";
                Label(882, iy, 310, 46, qNote, 14, Sub, TextAnchor.MiddleRight, false);
                iy += 62;

                // While the queue runs another recipe, the load buttons are replaced by a warning.
                // More of the running recipe can still be loaded, because then st.Recipe equals
                // _sel.
                if (st.Queue.Count > 0 && st.Recipe != _sel)
                    Label(404, iy, 788, 40, "Busy with " + st.Current?.Name + ". Wait for it to finish to start another recipe (you can still load more of that one).", 15, Gold, TextAnchor.MiddleLeft, false);
                else
                {
                    // Each load button is enabled only when the pockets cover that many batches.
                    // They all go through LoadByHand, which may start bench steps before anything
                    // is taken.
                    if (Button(404, iy, 210, 46, "Load 1 batch", Accent, enabled: can >= 1, size: 17)) LoadByHand(st, _sel, 1, sel);
                    if (Button(628, iy, 210, 46, "Load 5 batches", Steel, enabled: can >= 5, size: 17)) LoadByHand(st, _sel, 5, sel);
                    // "Load all" is capped at 50 batches. When can is 0 the label drops its count
                    // and the button is disabled.
                    int all = Math.Min(can, 50);
                    if (Button(852, iy, 230, 46, all <= 0 ? "Load all I can" : $"Load all I can ({all})", Steel, enabled: all >= 1, size: 17)) LoadByHand(st, _sel, all, sel);
                    if (can < 1) Label(1096, iy, 96, 46, "Not enough in your pockets.", 14, Bad, TextAnchor.MiddleLeft, false);
                }
            }

            Ui.Fill(R(28, 584, 1184, 106), Row);
            Label(48, 592, 120, 22, "WORKER", 13, Head);
            var job = st.Job;
            bool staffed = job != null && !string.IsNullOrEmpty(job.Worker);
            // The worker, supply-shelf and output-shelf labels are rebuilt at most every half
            // second instead of on every GUI event.
            if (Time.unscaledTime >= _labelsAt)
            {
                _labelsAt = Time.unscaledTime + 0.5f;
                _wLabel = LabWorkers.WorkerLabel(st);
                _sLabel = LabWorkers.ShelfLabel(st, false);
                _oLabel = LabWorkers.ShelfLabel(st, true);
            }
            // The {3} is a constant in an interpolated string, so the text always reads "up to 3
            // batches".
            Label(150, 592, 1040, 22, staffed
                ? $"Keeps up to {3} batches of {LabWorkers.RecipeOf(st)?.Name} loaded from a shelf and puts what's made on a shelf. Click a recipe to change it."
                : "Give the station to one of your workers: they keep it loaded from a shelf and put what's made on a shelf.", 13, Sub, TextAnchor.MiddleLeft, false);
            // Each button cycles to the next worker or shelf and toasts the result, then clears
            // _labelsAt so the new name shows on the next pass.
            if (Button(48, 620, 330, 40, _wLabel, staffed ? Accent : Steel, size: 15)) { Toast(LabWorkers.NextWorker(st, _sel)); _labelsAt = 0; }
            if (Button(392, 620, 330, 40, _sLabel, Steel, enabled: staffed, size: 15)) { Toast(LabWorkers.NextShelf(st, false)); _labelsAt = 0; }
            if (Button(736, 620, 290, 40, _oLabel, Steel, enabled: staffed, size: 15)) { Toast(LabWorkers.NextShelf(st, true)); _labelsAt = 0; }
            // With no job, restock reads as on. The button is disabled unless staffed, which keeps
            // job non-null whenever the click handler runs.
            bool restock = job == null || job.Restock;
            // The "on" colour is Good mixed 55/45 with black, a darker green.
            if (Button(1040, 620, 152, 40, restock ? "Restock: on" : "Restock: off",
                restock ? Good * 0.55f + Color.black * 0.45f : Steel, size: 15, enabled: staffed))
            {
                job.Restock = !restock; LabStations.Store(st);
                Toast(job.Restock ? "The lab's own supplies on the supply shelf are bought from the bank when they run low. What goes in from you never is." : "Restock off: keep the supply shelf stocked yourself.");
            }
            // Why the worker is waiting, in words
            if (staffed && !string.IsNullOrEmpty(job.Status))
                Label(48, 664, 1144, 22, job.Status, 14, job.Problem ? Gold : Good, TextAnchor.MiddleLeft, false);

            Ui.Fill(R(28, 704, 1184, 168), Row);
            Label(48, 712, 400, 22, "AT THE STATION", 13, Head);
            var cur = st.Current;
            if (st.Working && cur != null)
            {
                // Progress through the current batch, from 0 to 1. Time left counts the rest of
                // this batch plus every queued batch after it at the same length.
                float p = LabStations.Progress(st);
                float left = (1f - p) * LabStations.Minutes(cur) + (st.Queue.Count - 1) * LabStations.Minutes(cur);
                // The quality shown is st.Queue[0], the entry for the batch now running.
                Label(48, 736, 700, 30, $"{spec.Verb}: {cur.Name}, {st.Queue.Count} batch{(st.Queue.Count == 1 ? "" : "es")} to go ({LabInv.QualityName(st.Queue[0])})", 18, Color.white);
                Ui.Fill(R(48, 772, 620, 18), new Color(0.06f, 0.06f, 0.07f));
                Ui.Fill(R(48, 772, 620 * p, 18), Accent);
                // The time for this batch divides the total left by the batches left. With 3
                // batches, p 0.25 and 40 min each: left is 110, and this batch is 110 x 0.75 /
                // 2.75 = 30 min. The 0.001 guard stops a division by zero when the count equals p.
                Label(680, 766, 420, 30, $"{p * 100f:0}%   this batch done in {Dur(st.Queue.Count - p > 0.001f ? left * (1f - p) / (st.Queue.Count - p) : 0f)}   all done in {Dur(left)}", 14, Sub, TextAnchor.MiddleLeft, false);
            }
            else
                Label(48, 736, 900, 30, "Idle. Pick a recipe and load a batch.", 18, Sub, TextAnchor.MiddleLeft, false);

            // Lists every finished stack as "N x name". Quality is added in brackets only when Q
            // is 0 or more.
            if (st.Tray.Count > 0)
            {
                var sb = new System.Text.StringBuilder("Ready: ");
                for (int i = 0; i < st.Tray.Count; i++)
                {
                    var t = st.Tray[i];
                    if (i > 0) sb.Append(", ");
                    sb.Append(t.N).Append(" x ").Append(LabInv.ItemName(t.Id));
                    if (t.Q >= 0) sb.Append(" (").Append(LabInv.QualityName(t.Q)).Append(')');
                }
                Label(48, 804, 880, 40, sb.ToString(), 16, Good, TextAnchor.MiddleLeft);
                if (Button(940, 802, 252, 46, "Take everything", Accent, size: 17))
                {
                    // Take returns how many it moved into the pockets. If the tray is still not
                    // empty afterwards, the pockets ran out of room partway through.
                    int took = LabStations.Take(st);
                    Toast(took > 0 ? $"Took {took}.{(st.Tray.Count > 0 ? " Your pockets are full; the rest stays here." : "")}" : "No room in your pockets.");
                }
            }
            else
                Label(48, 804, 700, 40, "Nothing ready yet.", 15, Sub, TextAnchor.MiddleLeft, false);

            // The toast stays on screen until its time runs out. Nothing clears _toast when it
            // expires.
            if (_toast != null && Time.unscaledTime < _toastUntil)
                Label(28, 874, 1184, 22, _toast, 15, Gold, TextAnchor.MiddleCenter);

            // Dev tools, dev mode only
            if (FortifyApi.DevKeys)
            {
                // Dev buttons are drawn over the subtitle line and act right away, with no
                // confirmation.
                if (Button(462, 60, 140, 28, LabWorkers.DevOnShift ? "Dev: shift ON" : "Dev: shift off", Dim, size: 12, enabled: true))
                    LabWorkers.DevOnShift = !LabWorkers.DevOnShift;
                if (Button(612, 60, 140, 28, "Dev: stock shelf", Dim, size: 12, enabled: true))
                    LabWorkers.DevStock(st);
                if (Button(762, 60, 140, 28, "Dev: finish", Dim, size: 12, enabled: true))
                    LabStations.DevFinish(st);
                if (Button(912, 60, 140, 28, "Dev: give all", Dim, size: 12, enabled: true))
                    LabHost.DevGiveAll();
                if (Button(1062, 60, 140, 28, "Dev: customer", Dim, size: 12, enabled: true))
                {
                    // The screen is closed before the dev customer is spawned.
                    Close();
                    LabNpcs.DevCustomer();
                }
            }
        }

        /// <summary>
        /// Reports a hand load. A count of 0 or less means the pockets could not cover even one
        /// batch.
        /// </summary>
        internal static void Loaded(int n, RecipeSpec r)
        {
            if (n <= 0) { Toast("Not enough in your pockets for a batch."); return; }
            Toast($"Loaded {n} batch{(n == 1 ? "" : "es")} of {r.Name}.");
        }

        // ---- the bench work: do the step, the product is what you did ----

        enum SK { Pour, Stir, Heat, Click, Time, Shake }
        /// <summary>
        /// One bench step. T is the title and H the hint, and A and B depend on K: for Pour, A is
        /// the target fill level from 0 to 1; for Stir, A is full turns; for Heat, A and B are the
        /// green band and H ends with "|seconds"; for Click, A is the number of targets; for Time,
        /// A is the number of presses.
        /// </summary>
        sealed class Step { public SK K; public string T, H; public float A, B;
            public Step(SK k, string t, string h, float a = 0, float b = 0) { K=k; T=t; H=h; A=a; B=b; } }

        /// <summary>
        /// Steps for the load in progress. Bench work counts as active exactly while this list is
        /// not null.
        /// </summary>
        static List<Step> _steps;
        /// <summary>
        /// Flame and bubble pieces of the heat rig, kept so UpdateRig can animate them and cleared
        /// with the rig.
        /// </summary>
        static readonly List<Transform> _flames = new List<Transform>(), _bubbles = new List<Transform>();
        /// <summary>
        /// Index of the step the rig was built for. -1, or any other index, makes UpdateRig rebuild
        /// it.
        /// </summary>
        static int _rigFor = -1;
        static int _si;
        /// <summary>
        /// Grade from 0 to 1 for each step, in the same order as _steps. FinishSteps averages it.
        /// </summary>
        static float[] _score;
        /// <summary>
        /// The load waiting for the steps to finish: station, recipe index, batch count and recipe.
        /// Nothing is taken from the pockets until FinishSteps.
        /// </summary>
        static LabStations.Station _gSt;
        static int _gRecipe, _gN;
        static RecipeSpec _gR;
        /// <summary>
        /// Set when a heat step burns. It overrides the averaged grade with a two-step drop.
        /// </summary>
        static bool _burnt;
        static string _soil;
        /// <summary>
        /// Verdict shown under the overlay after a step ends, cleared when the next step begins.
        /// </summary>
        static string _stepMsg;

        internal static bool StepsActive => _steps != null;

        /// <summary>
        /// Builders for each kind of step, with default hints. H adds the duration of the heat
        /// window to the hint after a '|', written with invariant culture so the parses in
        /// StepsTick and DrawSteps read it back the same way.
        /// </summary>
        static Step P(string t, float line, string h = "Hold the mouse to pour, let go at the line.") => new Step(SK.Pour, t, h, line, 0f);
        static Step S(string t, float rounds, string h = "Move the mouse round in circles, not too fast, not too slow.") => new Step(SK.Stir, t, h, rounds);
        static Step H(string t, float lo, float hi, float secs, string h = "Hold the mouse to turn the heat up, let go to let it cool. Keep it in the green.") => new Step(SK.Heat, t, h + "|" + secs.ToString(System.Globalization.CultureInfo.InvariantCulture), lo, hi);
        static Step C(string t, int n, string h = "Click each spot as it shows up.") => new Step(SK.Click, t, h, n);
        static Step T(string t, int n, string h = "Click when the marker is in the green.") => new Step(SK.Time, t, h, n);
        static Step K(string t, string h = "Move the mouse quickly left and right.") => new Step(SK.Shake, t, h, 1f);

        /// <summary>
        /// Grow stations are recognised by the exact verb "Growing". They need a watering can, pour
        /// into a bed, and get the feeding bonus.
        /// </summary>
        static bool IsGrow(StationSpec s) => s != null && s.Verb == "Growing";

        // The work itself, per station and recipe. The inputs are still what
        // they were: this only changes what you do with them
        static List<Step> StepsFor(StationSpec spec, RecipeSpec r)
        {
            string sn = spec?.Name ?? "", rn = r?.Name ?? "";
            bool Has(string w) => rn.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0;
            switch (sn)
            {
                case "Poppy Planter":
                    return new List<Step> { P("Fill the planter with soil", 0.82f, "Hold the mouse to pour, let go at the line."), C("Press the seeds into the soil", 5), P("Water it up to the line", 0.68f, "Hold the mouse to pour, let go at the line.") };
                case "Tobacco Grow Bed":
                    return new List<Step> { P("Fill the bed with soil", 0.82f, "Hold the mouse to pour, let go at the line."), C("Sow the seeds", 6), P("Water it up to the line", 0.66f, "Hold the mouse to pour, let go at the line.") };
                case "Resin Kettle":
                    return new List<Step> { P("Scrape the pods into the kettle", 0.74f, "Hold the mouse to pour, let go at the line."), H("Simmer it down", 0.45f, 0.64f, 8f), S("Stir until it thickens", 4f), P("Pour it into the tin to set", 0.6f, "Hold the mouse to pour, let go at the line.") };
                case "Curing Rack":
                    return new List<Step> { C("Hang the leaves on the hooks", 8), H(Has("Slow") ? "Keep the barn warm and steady" : "Set the vents for a slow, even dry", 0.4f, 0.6f, Has("Slow") ? 9f : 6f) };
                case "Smoke Shop Bench":
                    if (Has("Cigar"))
                        return new List<Step> { S("Shred the binder leaf", 3f), C("Lay the filler leaves", 5), T("Roll it tight - click on the green", 3), C("Band the cigars", 4) };
                    if (Has("Pod"))
                        return new List<Step> { S("Shred the cured leaf fine", 3f), P("Fill the pods to the line", 0.7f, "Hold the mouse to pour, let go at the line."), C("Snap the caps on", 5) };
                    return new List<Step> { S("Shred the cured leaf", 3f), P("Fill the tubes to the line", 0.7f, "Hold the mouse to pour, let go at the line."), T("Roll each one - click on the green", 4), C("Pack them", 5) };
                case "Dew Still":
                    return new List<Step> { P("Pour the base into the flask", 0.7f, "Hold the mouse to pour, let go at the line."), H("Hold the still in the green", 0.5f, 0.68f, 10f), T("Stop the drip at the mark", 3) };
                case "Blotter Press":
                    if (Has("Sugar"))
                        return new List<Step> { C("Drop onto each sugar cube", 8), T("Let them set - click on the green", 2) };
                    return new List<Step> { C("Drop onto each square of the sheet", 10), T("Press the lid down - click on the green", 2), C("Cut the sheet into tabs", 6) };
                case "Spirit Extractor":
                    return new List<Step> { S("Grind the bark", 4f), P("Pour in the solvent", 0.7f, "Hold the mouse to pour, let go at the line."), K("Shake the jar", "Move the mouse quickly left and right."), P("Draw off the top layer - stop at the line", 0.5f, "Hold the mouse to draw it up, let go at the line. Go past it and you pull the bottom layer too."), C("Scrape the crystals off the dish", 6) };
                case "Blending Table":
                    if (Has("Pen"))
                        return new List<Step> { S("Mix it down", 3f), P("Fill each pen to the line", 0.65f, "Hold the mouse to pour, let go at the line."), C("Cap the pens", 5) };
                    if (Has("Gumm"))
                        return new List<Step> { H("Melt the gummy base", 0.45f, 0.6f, 6f), S("Stir it in", 3f), P("Fill the molds", 0.7f, "Hold the mouse to pour, let go at the line.") };
                    return new List<Step> { S("Mix the blend", 4f), P("Pack it to the line", 0.72f, "Hold the mouse to pour, let go at the line.") };
                case "Cloud Mill":
                    return new List<Step> { P("Load the hopper", 0.76f, "Hold the mouse to pour, let go at the line."), S("Crank the mill", 5f), K("Sift it fine", "Move the mouse quickly left and right.") };
                case "Fine Mill":
                    return new List<Step> { P("Load the hopper", 0.76f, "Hold the mouse to pour, let go at the line."), S("Crank the mill slow", 6f), K("Sift it fine", "Move the mouse quickly left and right.") };
                case "Halo Kiln":
                    if (Has("Stick") || Has("Seraph"))
                        return new List<Step> { T("Dip each stick - click on the green", 4), H("Dry them in the kiln", 0.4f, 0.6f, 6f) };
                    return new List<Step> { P("Spread it on the tray", 0.6f, "Hold the mouse to pour, let go at the line."), H("Bake it - hold the kiln in the green", 0.55f, 0.72f, 10f), C("Break it into rocks", 7) };
                case "Pill Press":
                    return new List<Step> { P("Fill the hopper", 0.75f, "Hold the mouse to pour, let go at the line."), S("Mix in the binder", 3f), T("Pull the lever on the green", 5), C("Pick out the good pills", 6) };
                case "Rolling Machine":
                    if (Has("Blunt"))
                        return new List<Step> { S("Grind the weed", 3f), C("Lay the wrap out flat", 3), P("Fill the wrap to the line", 0.7f, "Hold the mouse to pour, let go at the line."), T("Roll it up - click on the green", 3) };
                    if (Has("Gold"))
                        return new List<Step> { S("Grind the weed", 3f), P("Fill the cones to the line", 0.7f, "Hold the mouse to pour, let go at the line."), C("Tamp them down", 5), C("Brush on the gold leaf", 5) };
                    return new List<Step> { S("Grind the weed", 3f), P("Fill the cones to the line", 0.7f, "Hold the mouse to pour, let go at the line."), C("Tamp them down", 5), T("Twist the tops - click on the green", 3) };
                case "Humidor":
                    return new List<Step> { C("Shelve the cigars", 6), H("Keep the humidity in the green", 0.55f, 0.7f, 8f, "Hold the mouse to add moisture, let go to let it dry. Keep it in the green.") };
                case "Rosin Press":
                    return new List<Step> { C("Bag the flower", 4), H("Bring the plates up to heat", 0.5f, 0.65f, 6f), P("Pull the handle to the line", 0.72f, "Hold the mouse to press, let go at the line. Too much pressure scorches it."), C("Scrape the rosin off the paper", 6) };
                case "Cart Filling Station":
                    return new List<Step> { C("Line up the empty carts", 5), P("Fill the carts to the line", 0.66f, "Hold the mouse to pour, let go at the line."), C("Cap them", 5) };
                case "Butter Infuser":
                    return new List<Step> { H("Melt the butter on low", 0.35f, 0.5f, 5f), S("Stir in the weed", 4f), H("Keep it low and slow", 0.35f, 0.5f, 8f), P("Strain it into the jar", 0.7f, "Hold the mouse to pour, let go at the line.") };
                case "Bakery Oven":
                    return new List<Step> { S("Mix the batter", 4f), P("Pour it into the tray", 0.7f, "Hold the mouse to pour, let go at the line."), T("Take it out on time - click on the green", 1), C("Cut it up", 6) };
                case "Candy Kettle":
                    return new List<Step> { H("Bring the sugar up to the green", 0.6f, 0.75f, 8f), S("Stir in the butter", 3f), P("Fill the molds", 0.7f, "Hold the mouse to pour, let go at the line.") };
                case "Jug Fermenter": case "Glass Carboy": case "Fermenting Bucket":
                    return new List<Step> { P("Pour in the juice", 0.76f, "Hold the mouse to pour, let go at the line."), P("Add sugar up to the line", 0.5f, "Hold the mouse to pour, let go at the line."), C("Pitch the yeast", 3), C("Fit the airlock", 1) };
                case "Copper Pot Still": case "Reflux Column Still":
                    return new List<Step> { P("Fill the still", 0.7f, "Hold the mouse to pour, let go at the line."), H("Bring it up slow", 0.5f, 0.65f, 10f), T("Throw out the first run - click on the green", 1), T("Stop before the tails - click on the green", 1) };
                case "Oak Barrel":
                    return new List<Step> { P("Fill the barrel", 0.8f, "Hold the mouse to pour, let go at the line."), C("Hammer the bung in", 4) };
                case "Chest Freezer":
                    return new List<Step> { P("Fill the tub", 0.7f, "Hold the mouse to pour, let go at the line."), C("Skim off the ice", 6) };
                default:
                    return new List<Step> { P("Load it up to the line", 0.72f, "Hold the mouse to pour, let go at the line."), S("Mix it", 3f) };
            }
        }

        /// <summary>
        /// Pocket count of one item id. It returns 0 when there is no inventory or the lookup
        /// throws, so callers treat a failure as "none".
        /// </summary>
        static int HaveItem(string id)
        {
            try { var inv = LabInv.Inv; return inv == null ? 0 : (int)inv.GetAmountOfItem(id); }
            catch { return 0; }
        }

        /// <summary>
        /// Returns the first id the pockets hold at least one of, in the order given, or null when
        /// none are held.
        /// </summary>
        static string FirstHave(params string[] ids)
        {
            foreach (var id in ids) if (HaveItem(id) > 0) return id;
            return null;
        }

        /// <summary>
        /// Starts a load by hand. n of 0 or less only shows the "not enough" toast. When hands-on
        /// is off, the player is a guest, step lookup fails or no steps come back, it loads
        /// straight away. A grow station without a watering can stops with a toast and loads
        /// nothing. Otherwise the load is kept as pending and the first step begins.
        /// </summary>
        static void LoadByHand(LabStations.Station st, int recipe, int n, RecipeSpec r)
        {
            if (n <= 0) { Loaded(0, r); return; }
            List<Step> steps = null;
            try { if (HandsOn && !FortifyApi.IsGuest) steps = StepsFor(st.Spec, r); }
            catch { steps = null; }
            if (steps == null || steps.Count == 0) { Loaded(LabStations.Load(st, recipe, n), r); return; }
            _soil = null;
            if (IsGrow(st.Spec) && HaveItem("wateringcan") < 1)
            { Toast("You need a watering can to water it (Dan's Hardware sells them)."); return; }
            // A new score array per run, so scores from an earlier run never count in this one's
            // average.
            _steps = steps; _si = 0; _score = new float[steps.Count];
            _gSt = st; _gRecipe = recipe; _gN = n; _gR = r; _burnt = false; _stepMsg = null;
            ResetStep();
        }

        /// <summary>
        /// Clears all per-step input state before a step begins. The timing zone starts at a random
        /// spot in 0.2..0.8.
        /// </summary>
        static void ResetStep()
        {
            _v = 0; _t = 0; _ang = 0; _inBand = 0; _hot = 0; _marker = 0; _dir = 1;
            _pressSum = 0; _shake = 0; _doneAt = -1; _released = -1; _lastAng = float.NaN; _lastX = float.NaN;
            _stirIn = 0f; _stirAll = 0f;
            _hits = 0; _misses = 0; _presses = 0; _poured = false;
            _zone = 0.2f + (float)_rng.NextDouble() * 0.6f;
            NewTarget();
        }

        /// <summary>
        /// Randomness for target spots, the timing zone and its moves after each press.
        /// </summary>
        static System.Random _rng = new System.Random();
        /// <summary>
        /// _v is the fill or heat level (0..1), _t the seconds in the step, _ang the stirred
        /// radians, _inBand the seconds in the green, _hot the seconds spent too hot, and _marker
        /// and _dir the timing slider and its direction.
        /// </summary>
        static float _v, _t, _ang, _inBand, _hot, _marker, _dir = 1f, _zone;
        /// <summary>
        /// _pressSum adds up timing press scores, _shake is total sideways mouse travel, and
        /// _stirIn and _stirAll are the seconds stirred at a good pace and at any counted pace.
        /// </summary>
        static float _pressSum, _shake, _stirIn, _stirAll;
        /// <summary>
        /// Smoothed recent shake speed. It only drives how much the jar sways.
        /// </summary>
        static float _shakeRecent;
        /// <summary>
        /// Time the current step ended, or -1 while it runs. StepDone uses it to accept only the
        /// first result.
        /// </summary>
        static float _doneAt = -1f;
        /// <summary>
        /// When the pour was let go, or -1 while pouring or before any pour.
        /// </summary>
        static float _released = -1f;
        /// <summary>
        /// NaN means there is no previous sample, so the next one starts a fresh measurement
        /// instead of counting a jump.
        /// </summary>
        static float _lastAng = float.NaN, _lastX = float.NaN;
        static int _hits, _misses, _presses;
        static Vector2 _target2;
        static bool _poured;

        // The 3D bench: the station, and what you're doing at it, shown in
        // the game world. The screen keeps the lesson running; the rig keeps
        // the view in sync with the work.
        static GameObject _rig;
        /// <summary>
        /// Pieces of the rig that UpdateRig moves. Each is null unless the current step's kind
        /// built it.
        /// </summary>
        static Transform _vessel, _fill, _src, _stream, _line, _spoon, _flame, _tube, _merc, _bandT, _slider, _zoneT;
        static Transform _jar, _target, _pot, _surface;
        /// <summary>
        /// _work is the point on the station where the rig stands, and _fwd and _right are flat
        /// axes facing the camera. Place sets them all.
        /// </summary>
        static Vector3 _work, _fwd, _right;
        /// <summary>
        /// Height of the surface the rig stands on, found by Place.
        /// </summary>
        static float _top;
        /// <summary>
        /// Set only when the camera override took effect, so CamOff restores it just once.
        /// </summary>
        static bool _camOn;

        /// <summary>
        /// Where the stir spoon touches the pot, set by StepsTick and read by UpdateRig.
        /// </summary>
        static Vector3 _spoonAt;

        /// <summary>
        /// Random point in design coordinates, x 470..1150 and y 250..680.
        /// </summary>
        static void NewTarget()
        {
            _target2 = new Vector2(470 + (float)(_rng.NextDouble() * 680), 250 + (float)(_rng.NextDouble() * 430));
        }

        /// <summary>
        /// Ends the current step with a grade clamped to 0..1. Only the first call per step counts,
        /// because _doneAt is set here. Without a message, the verdict comes from the grade: 0.85
        /// or more is "Perfect.", 0.6 or more "Good.", 0.4 or more "Okay.", and anything lower
        /// "Sloppy.".
        /// </summary>
        static void StepDone(float score, string msg = null)
        {
            if (_doneAt >= 0) return;
            _score[_si] = Mathf.Clamp01(score);
            _doneAt = Time.unscaledTime;
            _stepMsg = msg ?? (score >= 0.85f ? "Perfect." : score >= 0.6f ? "Good." : score >= 0.4f ? "Okay." : "Sloppy.");
        }

        /// <summary>
        /// Nothing has been taken yet at this point, since only FinishSteps calls Load, so stopping
        /// just removes the rig and camera.
        /// </summary>
        static void CancelSteps() { StepsCleanup(); Toast("Stopped. Nothing was used."); }

        /// <summary>
        /// Loads the pending batches once the last step is graded. The pending fields are copied
        /// first because StepsCleanup clears _gSt and _steps.
        /// </summary>
        static void FinishSteps()
        {
            var st = _gSt; var r = _gR; int recipe = _gRecipe, n = _gN; var score = _score;
            bool burnt = _burnt;
            StepsCleanup();
            if (st == null) return;
            float avg = 0;
            foreach (var v in score) avg += v;
            // The average is taken over every step. Math.Max keeps an empty array from dividing by
            // zero.
            avg /= Math.Max(1, score.Length);
            // What you did shows on the final product's quality: a great run
            // lands a step higher, a sloppy one a step lower, a burn two lower.
            int shift = burnt ? -2 : avg >= 0.85f ? 1 : avg < 0.45f ? -1 : 0;
            // A grow station fed with pgr or fertilizer lands a step higher still
            string fed = "";
            // pgr is checked before fertilizer, so a player holding both uses pgr. One unit is
            // only removed after the load succeeds.
            var starter = IsGrow(st.Spec) ? FirstHave("pgr", "fertilizer") : null;
            if (starter != null) shift += 1;
            StepShift = shift;
            int got;
            // StepShift is only non-zero during this call, and the finally block resets it even if
            // Load throws.
            try { got = LabStations.Load(st, recipe, n); }
            finally { StepShift = 0; }
            if (got <= 0) { Toast("Not enough in your pockets for a batch."); return; }
            if (starter != null) { try { LabInv.Inv.RemoveAmountOfItem(starter, 1u); fed = ", fed with " + LabInv.ItemName(starter); } catch { } }
            // The burn message wins over the shift: a burnt run fed with pgr (shift -1) still
            // reads "Burnt it".
            string tail = burnt ? "Burnt it: quality down two steps." :
                shift >= 2 ? "Great work: quality up two steps." : shift == 1 ? "Clean work: quality up a step." :
                shift < 0 ? "Sloppy: quality down a step." : "Decent work: normal quality.";
            Toast(tail + $" Loaded {got} batch{(got == 1 ? "" : "es")} of {r.Name}{fed}.");
        }

        /// <summary>
        /// Converts the GUI mouse position into the 1240x900 design space, the inverse of R. The
        /// 0.01 floor on _s stops a division by zero.
        /// </summary>
        static Vector2 MouseV() { var m = Ui.MousePos; return new Vector2((m.x - _ox) / Mathf.Max(0.01f, _s), (m.y - _oy) / Mathf.Max(0.01f, _s)); }

        /// <summary>
        /// Colour of what is poured. It comes first from words in the step title and then from
        /// words in the host title; the first match wins, and blue is the default.
        /// </summary>
        static Color Liquid(Step st)
        {
            var a = st.T.ToLowerInvariant();
            if (a.Contains("soil")) return new Color(0.33f, 0.22f, 0.14f);
            if (a.Contains("water")) return new Color(0.3f, 0.55f, 0.9f);
            if (a.Contains("sugar")) return new Color(0.93f, 0.92f, 0.88f);
            var b = (LabHost.Def?.Title ?? "").ToLowerInvariant();
            if (b.Contains("lsd")) return new Color(0.62f, 0.45f, 0.92f);
            if (b.Contains("dmt")) return new Color(0.95f, 0.76f, 0.36f);
            if (b.Contains("angel")) return new Color(0.86f, 0.87f, 0.95f);
            if (b.Contains("poppy")) return new Color(0.36f, 0.2f, 0.1f);
            if (b.Contains("tobacco")) return new Color(0.58f, 0.4f, 0.2f);
            if (b.Contains("pill")) return new Color(0.55f, 0.75f, 0.95f);
            if (b.Contains("roll")) return new Color(0.42f, 0.6f, 0.26f);
            if (b.Contains("vape")) return new Color(0.95f, 0.7f, 0.22f);
            if (b.Contains("edible")) return new Color(0.48f, 0.3f, 0.16f);
            if (b.Contains("brew")) return new Color(0.86f, 0.56f, 0.16f);
            return new Color(0.4f, 0.6f, 0.9f);
        }

        /// <summary>
        /// Advances the bench work by one frame. Both Update and DrawSteps call it, and DrawSteps
        /// can run several times a frame, so the frame check keeps the step from advancing more
        /// than once per frame. The rig is updated before the dev freeze check, so a frozen demo is
        /// still drawn.
        /// </summary>
        static void StepsTick()
        {
            if (_tickFrame == Time.frameCount) return;
            _tickFrame = Time.frameCount;
            UpdateRig();
            if (_devFreeze) return;
            if (InputUtil.RawDown(KeyCode.Escape)) { CancelSteps(); return; }
            if (_gSt?.P?.Go == null) { StepsCleanup(); return; }
            // Frame time is capped at 0.1 s so a stall cannot jump the fill, the heat or the
            // timers forward in one go.
            float dt = Mathf.Min(0.1f, Time.unscaledDeltaTime);
            if (_doneAt >= 0f)
            {
                // A finished step keeps its verdict on screen for 0.9 s before the next begins.
                // After the last step, FinishSteps loads.
                if (Time.unscaledTime - _doneAt > 0.9f)
                {
                    _si++;
                    if (_si >= _steps.Count) { FinishSteps(); return; }
                    ResetStep(); _stepMsg = null;
                }
                return;
            }
            var step = _steps[_si];
            bool hold = InputUtil.MouseHeld(0);
            bool click = InputUtil.MouseDown(0);
            var m = MouseV();
            bool on = Area.Contains(m);
            _t += dt;

            switch (step.K)
            {
                case SK.Pour:
                    // Only a pour that actually happened scores, and only once
                    // you've let go of it
                    if (hold) { _v += dt * (0.22f + _v * 0.12f); _poured = true; _released = -1f; }
                    else if (_poured)
                    {
                        if (_released < 0) _released = Time.unscaledTime;
                        else if (Time.unscaledTime - _released > 0.6f) Grade(step);
                    }
                    // Reaching full fill ends the step at once with a grade of 0.1, even before
                    // release.
                    if (_v >= 1f) { _v = 1f; StepDone(0.1f, "It overflowed."); return; }
                    break;
                case SK.Stir:
                    // The mouse ray is cast onto a level plane at the pot's surface. Stirring is
                    // only measured when the pot rig exists.
                    if (_pot != null)
                    {
                        var ray = MouseRay();
                        var plane = new Plane(Vector3.up, _work + Vector3.up * 0.16f);
                        if (plane.Raycast(ray, out var pd))
                        {
                            var p = ray.GetPoint(pd);
                            var pos = _work + Vector3.up * 0.16f; // the pot's surface height
                            // The spoon is held within 0.09 m of the centre.
                            var off = p - pos; off.y = 0f; if (off.magnitude > 0.09f) off = off.normalized * 0.09f; // no further past the pot's rim
                            _spoonAt = pos + off;
                            if (off.magnitude > 0.025f) // only count it away from the centre
                            {
                                float ang = Mathf.Atan2(off.z, off.x);
                                if (!float.IsNaN(_lastAng))
                                {
                                    // DeltaAngle gives the shortest signed turn, so crossing from
                                    // +180 to -180 degrees counts as a small step rather than a
                                    // full circle.
                                    float da = Mathf.DeltaAngle(_lastAng * Mathf.Rad2Deg, ang * Mathf.Rad2Deg) * Mathf.Deg2Rad;
                                    float rate = Mathf.Abs(da) / Mathf.Max(0.001f, dt); // rad/s
                                    if (Mathf.Abs(da) < 1.5f) { _ang += Mathf.Abs(da); // skip spoon-behind-cursor jumps
                                    // Only turning faster than 0.5 rad/s is timed, and 2..11 rad/s
                                    // counts as a good pace. Either direction counts.
                                    if (rate > 0.5f) { _stirAll += dt; if (rate >= 2f && rate <= 11f) _stirIn += dt; } }
                                }
                                _lastAng = ang;
                            }
                            else _lastAng = float.NaN; // at rest: not a circuit, so don't carry the angle across a pause
                        }
                    }
                    // A rounds target of 4 means 8π, about 25.1 rad. The grade is 0.35 + 0.65
                    // times the share of time at a good pace. With no timed turning at all it is
                    // 1.
                    if (_ang >= step.A * Mathf.PI * 2) { StepDone(_stirAll > 0 ? 0.35f + 0.65f * (_stirIn / _stirAll) : 1f); return; }
                    break;
                case SK.Heat:
                    {
                        float window = 8f;
                        // The window length comes after the last '|' in the hint, and the default
                        // is 8 s.
                        try { window = float.Parse(step.H.Substring((step.H.LastIndexOf('|') + 1)), System.Globalization.CultureInfo.InvariantCulture); } catch { }
                        float noise = Mathf.PerlinNoise(Time.unscaledTime * 0.7f, 3.3f) - 0.5f;
                        // Holding raises the heat by 0.38 per second and letting go lowers it by
                        // 0.26, with Perlin noise adding a slow drift.
                        _v += dt * (hold ? 0.38f : -0.26f) + noise * dt * 0.18f;
                        _v = Mathf.Clamp01(_v);
                        // Time in the green counts only after a 1.5 s grace at the start.
                        if (_t > 1.5f && _v >= step.A && _v <= step.B) _inBand += dt;
                        // Over 0.94 the _hot timer climbs, and below it drains at the same rate.
                        // More than 1.2 s of net overheat burns the batch with a grade of 0.
                        if (_v > 0.94f) { _hot += dt; if (_hot > 1.2f) { _burnt = true; StepDone(0, "Burnt it!"); } }
                        else _hot = Mathf.Max(0f, _hot - dt);
                        // The step lasts window + 1.5 s. Its grade is the green seconds over the
                        // window: 6 s of 8 gives 0.75.
                        if (_t >= window + 1.5f) { StepDone(_inBand / window); return; }
                        break;
                    }
                case SK.Click:
                    if (click)
                    {
                        bool hit = false;
                        try
                        {
                            // Every hit along the ray within 4 m, triggers included, is checked,
                            // so a piece in front of the target does not hide it.
                            var hits = Physics.RaycastAll(MouseRay(), 4f, -1, QueryTriggerInteraction.Collide);
                            if (_target != null) foreach (var h in hits) if (h.transform == _target) { hit = true; break; }
                        }
                        catch { }
                        // A hit moves the target to a new spot until the last one, which is
                        // destroyed. A click that finds no target counts as a miss.
                        if (hit) { _hits++; if (_hits < step.A) NewTarget3D(step);
                            else if (_target != null) { Object.Destroy(_target.gameObject); _target = null; }
                        }
                        else _misses++;
                    }
                    // The grade is accuracy times speed plus 0.15. With 5 targets, 1 miss and 6 s:
                    // 5 / 5.6 = 0.893, times clamp(1.25 - 6/10) = 0.65, is 0.58, plus 0.15 gives
                    // 0.73, "Good.".
                    if (_hits >= step.A) { StepDone(Mathf.Clamp01(_hits / (_hits + _misses * 0.6f)) * Mathf.Clamp01(1.25f - _t / (step.A * 1.6f + 2f)) + 0.15f); return; }
                    break;
                case SK.Time:
                    // The marker moves back and forth across 0..1 at 0.95 per second, reversing at
                    // each end.
                    _marker += _dir * dt * 0.95f;
                    if (_marker > 1) { _marker = 1; _dir = -1; } else if (_marker < 0) { _marker = 0; _dir = 1; }
                    if (click)
                    {
                        float d = Mathf.Abs(_marker - _zone);
                        // A press within 0.06 of the zone scores 1, falling to 0 at a distance of
                        // 0.36. At 0.21 it scores 1 - 0.15/0.3 = 0.5. The zone then moves to a new
                        // random spot in 0.15..0.85.
                        _pressSum += Mathf.Clamp01(1f - Mathf.Max(0f, d - 0.06f) / 0.3f);
                        _presses++;
                        _zone = 0.15f + (float)_rng.NextDouble() * 0.7f;
                        if (_presses >= step.A) { StepDone(_pressSum / _presses); return; }
                    }
                    break;
                case SK.Shake:
                    // Sideways mouse travel is added up in design units. Direction does not
                    // matter, only distance.
                    if (!float.IsNaN(_lastX)) { float d = Mathf.Abs(m.x - _lastX); _shake += d; _shakeRecent = Mathf.Lerp(_shakeRecent, d / Mathf.Max(0.001f, dt) * 0.02f, 0.3f); }
                    _lastX = m.x;
                    // 5200 units of travel finish the step. The grade is clamp(1.3 - t/9) + 0.2,
                    // so 6 s gives 0.83, and 2.7 s or less gives the full clamped 1.
                    if (_shake >= 5200f) StepDone(Mathf.Clamp01(1.3f - _t / 9f) + 0.2f);
                    break;
            }
        }

        static void Grade(Step step)
        {
            float e = Mathf.Abs(_v - step.A);
            StepDone(Mathf.Clamp01(1f - Mathf.Max(0f, e - 0.025f) / 0.22f));
        }

        // ---- the station, in the world ----

        static Material Mt(string k, Color c, float met = 0.1f, float sm = 0.5f)
        {
            var n = "ws_steps_" + k + "_" + ColorUtility.ToHtmlStringRGBA(c);
            try { return FortifyApi.Mat(n, c, met, sm); } catch { return null; }
        }

        static Material _glassM;
        // Clear glass, so you can see what you put in
        static Material GlassM()
        {
            if (_glassM != null) return _glassM;
            var tpl = Mt("glass_t", new Color(0.8f, 0.88f, 0.95f), 0.1f, 0.95f);
            if (tpl == null) return null;
            _glassM = new Material(tpl);
            try
            {
                if (_glassM.HasProperty("_Surface")) _glassM.SetFloat("_Surface", 1f);
                _glassM.SetOverrideTag("RenderType", "Transparent");
                _glassM.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
                _glassM.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                _glassM.SetInt("_ZWrite", 0);
                _glassM.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
                _glassM.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
                var c = new Color(0.8f, 0.88f, 0.95f, 0.22f);
                if (_glassM.HasProperty("_BaseColor")) _glassM.SetColor("_BaseColor", c);
                if (_glassM.HasProperty("_Color")) _glassM.SetColor("_Color", c);
            }
            catch { }
            return _glassM;
        }

        /// <summary>
        /// Glowing material for lines, bands, flames and targets. If FortifyApi.Glow throws it
        /// falls back to a plain material of the same colour.
        /// </summary>
        static Material Gl(string k, Color c)
        {
            try { return FortifyApi.Glow("ws_steps_glow_" + k + "_" + ColorUtility.ToHtmlStringRGBA(c), c); }
            catch { return Mt(k, c, 0.1f, 0.5f); }
        }

        /// <summary>
        /// Creates one rig piece under _rig at a world position, facing _fwd by default, with
        /// shadows off. _rig must exist before the call. Only the click targets pass keepCol.
        /// </summary>
        static Transform Prim(PrimitiveType t, Vector3 pos, Vector3 scale, Material m, bool keepCol = false, Quaternion? rot = null)
        {
            var go = GameObject.CreatePrimitive(t);
            go.name = "WS_Step";
            // Only the pieces you click keep their collider
            if (!keepCol)
            {
                var col = go.GetComponent<Collider>();
                if (col != null) Object.Destroy(col);
            }
            go.transform.SetParent(_rig.transform, true);
            go.transform.position = pos;
            go.transform.rotation = rot ?? Quaternion.LookRotation(_fwd, Vector3.up);
            go.transform.localScale = scale;
            var r = go.GetComponent<Renderer>();
            if (r != null)
            {
                // the material can be missing: only assign one we have
                if (m != null) r.sharedMaterial = m;
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
            return go.transform;
        }

        // Orient to the station: the side of it pointing at the camera
        static void Place(LabStations.Station st)
        {
            var go = st.P.Go;
            var b = new Bounds(go.transform.position, Vector3.zero);
            bool got = false;
            foreach (var r in go.GetComponentsInChildren<Renderer>())
            {
                if (r == null || !r.enabled || r.name == "WS_Step") continue;
                if (!got) { b = r.bounds; got = true; } else b.Encapsulate(r.bounds);
            }
            var toCam = go.transform.position + go.transform.forward * 2f;
            try { var cam = Camera.main; if (cam != null) toCam = cam.transform.position;
                else { var pl = Il2CppScheduleOne.PlayerScripts.Player.Local; if (pl != null) toCam = pl.transform.position; } }
            catch { }
            // The direction is flattened to horizontal. When the camera is almost straight above
            // the centre, the station's forward is used.
            var fwd = toCam - b.center; fwd.y = 0f;
            if (fwd.sqrMagnitude < 0.01f) fwd = go.transform.forward;
            fwd.Normalize();
            _fwd = fwd;
            _right = Vector3.Cross(Vector3.up, fwd);
            // Extent of the bounds along the facing direction. For extents (0.6, y, 0.4) facing +z
            // this is 0.4, and the spot sits 0.2 inside the front face, or at least 0.05 from the
            // centre.
            float back = Mathf.Abs(Vector3.Dot(b.extents, new Vector3(Mathf.Abs(fwd.x), 0f, Mathf.Abs(fwd.z))));
            var spot = new Vector3(b.center.x, 0f, b.center.z) + fwd * Mathf.Max(0.05f, back - 0.2f);
            // where the lid is: the highest geometry under that spot that
            // belongs to the station (not the floor, not whatever's behind it)
            _top = float.NaN;
            try
            {
                // Casts down from above the bounds and keeps the highest roughly level hit
                // (normal.y 0.7 or more) on the station's own colliders, no more than 1.3 above
                // its base.
                var hits = Physics.RaycastAll(new Vector3(spot.x, b.max.y + 0.5f, spot.z), Vector3.down, b.size.y + 1f, -1, QueryTriggerInteraction.Ignore);
                foreach (var h in hits)
                    if (h.collider != null && h.collider.transform.IsChildOf(go.transform)
                        && h.point.y <= b.min.y + 1.3f && h.normal.y >= 0.7f)
                        if (float.IsNaN(_top) || h.point.y > _top) _top = h.point.y;
            }
            catch { }
            // With no usable surface, or one under 0.25 above the base, the rig goes at 0.9 above
            // the base, 0.25 in front of the station.
            if (float.IsNaN(_top) || _top < b.min.y + 0.25f)
            {
                _top = b.min.y + 0.9f;
                spot = new Vector3(b.center.x, 0f, b.center.z) + fwd * (back + 0.25f);
            }
            _work = new Vector3(spot.x, _top, spot.z);
        }

        /// <summary>
        /// Moves the game camera to look at the rig from 0.8 in front and 0.55 above, blending over
        /// 0.4 s at a 58° field of view, and turns off looking around.
        /// </summary>
        static void CamOn()
        {
            var look = _work + Vector3.up * 0.1f;
            var pos = _work + _fwd * 0.8f + Vector3.up * 0.55f;
            // pull in if the bench is against a wall
            try
            {
                // The station and the player's own body don't count as a wall
                var dir = pos - look; float maxd = dir.magnitude;
                // Casts from the look point toward the camera spot. The nearest other hit, less
                // 0.08, shortens the distance, which never drops below 0.45. Colliders on the
                // station, or under a root whose name starts with "Player", are skipped.
                foreach (var h in Physics.RaycastAll(look + dir / maxd * 0.25f, dir / maxd, maxd - 0.25f, -1, QueryTriggerInteraction.Ignore))
                    if (h.collider != null && !(_gSt?.P?.Go != null && h.collider.transform.IsChildOf(_gSt.P.Go.transform)) && !((h.collider.transform.root.name ?? "").StartsWith("Player")))
                    { float d = Vector3.Distance(look, h.point) - 0.08f; if (d < maxd) maxd = Mathf.Max(0.45f, d); }
                pos = look + dir / dir.magnitude * maxd;
            }
            catch { }
            var rot = Quaternion.LookRotation(look - pos, Vector3.up);
            try
            {
                var cam = Il2CppScheduleOne.DevUtilities.PlayerSingleton<Il2CppScheduleOne.PlayerScripts.PlayerCamera>.Instance;
                // _camOn is set only after the override calls succeed, so CamOff does not undo an
                // override that never happened.
                if (cam != null) { cam.OverrideTransform(pos, rot, 0.4f, false); cam.OverrideFOV(58f, 0.4f); cam.SetCanLook(false); _camOn = true; }
            }
            catch { }
        }

        static void CamOff()
        {
            // Clears _camOn before restoring, so a second call or a throwing restore cannot run it
            // again.
            if (!_camOn) return; _camOn = false;
            try { var cam = Il2CppScheduleOne.DevUtilities.PlayerSingleton<Il2CppScheduleOne.PlayerScripts.PlayerCamera>.Instance;
                if (cam != null) { cam.StopTransformOverride(0.4f, true, true); cam.StopFOVOverride(0.4f); }
            } catch { }
        }

        /// <summary>
        /// Destroys the rig and nulls every piece reference. Resetting _rigFor makes UpdateRig
        /// rebuild for whatever step comes next.
        /// </summary>
        static void KillRig()
        {
            if (_rig != null) { try { Object.Destroy(_rig); } catch { } }
            _rig = null; _rigFor = -1; _flames.Clear(); _bubbles.Clear();
            _surface = null; _pot = null; _target = null; _jar = null;
            _zoneT = null; _slider = null; _bandT = null; _merc = null; _tube = null;
            _flame = null; _spoon = null; _line = null; _stream = null; _src = null; _fill = null; _vessel = null;
        }

        /// <summary>
        /// Ends the bench work: removes the rig, gives back the camera, drops the steps and the
        /// pending station, and clears the dev freeze. It takes nothing from the pockets.
        /// </summary>
        internal static void StepsCleanup()
        {
            KillRig(); CamOff(); _steps = null; _gSt = null; _devFreeze = false;
        }

        /// <summary>
        /// Set when the current pour fills a bed, which changes how UpdateRig scales the fill.
        /// </summary>
        static bool _bedPour;
        /// <summary>
        /// Set by DevDemo. While true, StepsTick only updates the rig and ignores all input.
        /// </summary>
        static bool _devFreeze;

        /// <summary>
        /// Rebuilds the rig for one step at the station. It returns with no rig when the pending
        /// station's object is gone. Pieces are sized in metres around _work.
        /// </summary>
        static void BuildRig(Step step)
        {
            KillRig();
            if (_gSt?.P?.Go == null) return;
            Place(_gSt);
            _rig = new GameObject("WS_LabStepsRig");
            var liq = Liquid(step);
            var glassM = GlassM() ?? Mt("glass", new Color(0.82f, 0.88f, 0.92f), 0.2f, 0.95f);
            var steel = Mt("steel", new Color(0.55f, 0.57f, 0.6f), 0.85f, 0.6f);
            var dark = Mt("dark", new Color(0.12f, 0.12f, 0.13f), 0.4f, 0.4f);
            var liqM = Mt("liq", liq, 0.05f, 0.85f);
            var w = _work;
            switch (step.K)
            {
                case SK.Pour:
                case SK.Shake:
                    // A grow station pours into a raised bed; everything else
                    // into a glass vessel, which Shake uses as the jar
                    if (step.K == SK.Pour && IsGrow(_gSt.Spec))
                    {
                        // The bed fills from its own bottom up to the planting line
                        _bedPour = true;
                        _fill = Prim(PrimitiveType.Cube, w + Vector3.up * 0.01f, new Vector3(0.5f, 0.002f, 0.3f), liqM);
                        // The bed line sits at 0.01 + 0.12 x A. A = 0.82 puts it at 0.108 m,
                        // matching the top of the fill at full pour.
                        var lineY = 0.01f + 0.12f * step.A;
                        var lineM = Gl("line", new Color(0.3f, 1f, 0.45f));
                        Prim(PrimitiveType.Cube, w + Vector3.up * lineY + _fwd * 0.15f, new Vector3(0.52f, 0.006f, 0.006f), lineM);
                        Prim(PrimitiveType.Cube, w + Vector3.up * lineY - _fwd * 0.15f, new Vector3(0.52f, 0.006f, 0.006f), lineM);
                        Prim(PrimitiveType.Cube, w + Vector3.up * lineY + _right * 0.26f, new Vector3(0.006f, 0.006f, 0.3f), lineM);
                        Prim(PrimitiveType.Cube, w + Vector3.up * lineY - _right * 0.26f, new Vector3(0.006f, 0.006f, 0.3f), lineM);
                        // A watering can or a bag of soil over the bed
                        bool water = step.T.ToLowerInvariant().Contains("water");
                        _src = Prim(water ? PrimitiveType.Cylinder : PrimitiveType.Cube, w + Vector3.up * 0.42f + _right * 0.13f,
                            water ? new Vector3(0.1f, 0.08f, 0.1f) : new Vector3(0.14f, 0.2f, 0.07f),
                            water ? Mt("can", new Color(0.25f, 0.55f, 0.3f), 0.4f, 0.6f) : Mt("bag", new Color(0.45f, 0.33f, 0.2f), 0.1f, 0.5f));
                        _stream = Prim(PrimitiveType.Cylinder, w + Vector3.up * 0.3f, new Vector3(0.018f, 0.1f, 0.018f), liqM);
                        _stream.gameObject.SetActive(false);
                    }
                    else
                    {
                        _bedPour = false;
                        _vessel = Prim(PrimitiveType.Cylinder, w + Vector3.up * 0.14f, new Vector3(0.17f, 0.14f, 0.17f), glassM);
                        Prim(PrimitiveType.Cylinder, w + Vector3.up * 0.004f, new Vector3(0.18f, 0.004f, 0.18f), steel);
                        // The fill cylinder starts almost flat and UpdateRig raises it. The line
                        // sits at 0.01 + 0.27 x A, where the fill's top will be when the level
                        // equals A.
                        _fill = Prim(PrimitiveType.Cylinder, w + Vector3.up * 0.01f, new Vector3(0.155f, 0.001f, 0.155f), liqM);
                        if (step.K == SK.Pour)
                        {
                            _line = Prim(PrimitiveType.Cylinder, w + Vector3.up * (0.01f + 0.27f * step.A), new Vector3(0.2f, 0.003f, 0.2f), Gl("line", new Color(0.3f, 1f, 0.45f)));
                            // A bottle, or a bag of soil, over the vessel
                            bool soil = step.T.ToLowerInvariant().Contains("soil");
                            _src = Prim(soil ? PrimitiveType.Cube : PrimitiveType.Cylinder, w + Vector3.up * 0.42f + _right * 0.13f,
                                soil ? new Vector3(0.14f, 0.2f, 0.07f) : new Vector3(0.07f, 0.1f, 0.07f),
                                soil ? Mt("bag", new Color(0.45f, 0.33f, 0.2f), 0.1f, 0.5f) : Mt("bottle", Color.Lerp(liq, Color.white, 0.3f), 0.1f, 0.9f));
                            _stream = Prim(PrimitiveType.Cylinder, w + Vector3.up * 0.3f, new Vector3(0.018f, 0.1f, 0.018f), liqM);
                            _stream.gameObject.SetActive(false);
                        }
                        else
                            { _jar = _vessel; Prim(PrimitiveType.Cylinder, w + Vector3.up * 0.3f, new Vector3(0.12f, 0.02f, 0.12f), dark).SetParent(_jar, true); _fill.SetParent(_jar, true); }
                    }
                    break;
                case SK.Stir:
                case SK.Heat:
                    _pot = Prim(PrimitiveType.Cylinder, w + Vector3.up * 0.08f, new Vector3(0.24f, 0.08f, 0.24f), steel);
                    _surface = Prim(PrimitiveType.Cylinder, w + Vector3.up * 0.155f, new Vector3(0.215f, 0.01f, 0.215f), liqM);
                    if (step.K == SK.Stir)
                    {
                        _spoon = Prim(PrimitiveType.Cylinder, w + Vector3.up * 0.3f, new Vector3(0.018f, 0.16f, 0.018f), Mt("wood", new Color(0.6f, 0.45f, 0.28f), 0.1f, 0.5f));
                        _spoonAt = w + Vector3.up * 0.16f + _right * 0.06f; // resting at the rim, until stirring starts
                    }
                    else
                    {
                        Prim(PrimitiveType.Cylinder, w - Vector3.up * 0.01f, new Vector3(0.27f, 0.015f, 0.27f), dark);
                        for (int i = 0; i < 6; i++)
                        {
                            // Six flames spaced 60° apart on a ring of 0.075 m under the pot.
                            float a = i / 6f * Mathf.PI * 2f;
                            _flames.Add(Prim(PrimitiveType.Capsule, w + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * 0.075f + Vector3.up * 0.01f, new Vector3(0.03f, 0.03f, 0.03f), Gl("flame", new Color(1f, 0.55f, 0.15f))));
                        }
                        var tubePos = w + _right * 0.3f + Vector3.up * 0.2f;
                        _tube = Prim(PrimitiveType.Cylinder, tubePos, new Vector3(0.035f, 0.2f, 0.035f), glassM);
                        // The thermometer runs from -0.2 to +0.2 around the tube's centre, so
                        // level v maps to -0.2 + 0.4v. Band 0.45..0.64 is centred at 0.018, with a
                        // cylinder scale of 0.038 for 0.076 m of height.
                        float bandY = -0.2f + 0.4f * (step.A + step.B) * 0.5f;
                        _bandT = Prim(PrimitiveType.Cylinder, tubePos + Vector3.up * bandY, new Vector3(0.05f, 0.2f * (step.B - step.A), 0.05f), Gl("band", new Color(0.3f, 1f, 0.45f, 1f)));
                        Prim(PrimitiveType.Cylinder, tubePos + Vector3.up * 0.19f, new Vector3(0.05f, 0.012f, 0.05f), Gl("hot", new Color(1f, 0.2f, 0.15f)));
                        _merc = Prim(PrimitiveType.Cylinder, tubePos - Vector3.up * 0.2f, new Vector3(0.02f, 0.001f, 0.02f), Gl("merc", new Color(0.95f, 0.25f, 0.2f)));
                        // Five bubbles are made hidden. UpdateRig shows them when the heat nears
                        // the band.
                        for (int i = 0; i < 5; i++) { var b = Prim(PrimitiveType.Sphere, w, Vector3.one * 0.02f, Mt("bub", Color.Lerp(liq, Color.white, 0.5f), 0.1f, 0.5f)); b.gameObject.SetActive(false); _bubbles.Add(b); }
                    }
                    break;
                case SK.Click:
                    _vessel = Prim(PrimitiveType.Cube, w + Vector3.up * 0.02f - _fwd * 0.12f, new Vector3(0.32f, 0.04f, 0.2f), steel);
                    // A sliver now, so the marking starts nowhere: it grows with your hits
                    _fill = Prim(PrimitiveType.Cube, w + Vector3.up * 0.042f - _fwd * 0.12f, new Vector3(0.001f, 0.004f, 0.18f), liqM);
                    NewTarget3D(step);
                    break;
                case SK.Time:
                    Prim(PrimitiveType.Cube, w + Vector3.up * 0.03f, new Vector3(0.5f, 0.03f, 0.05f), dark);
                    _zoneT = Prim(PrimitiveType.Cube, w + Vector3.up * 0.05f, new Vector3(0.07f, 0.012f, 0.06f), Gl("zone", new Color(0.3f, 1f, 0.45f)));
                    _slider = Prim(PrimitiveType.Cube, w + Vector3.up * 0.09f, new Vector3(0.03f, 0.1f, 0.07f), steel);
                    // The knob is parented to the slider so it moves with it.
                    Prim(PrimitiveType.Cylinder, w + Vector3.up * 0.16f, new Vector3(0.05f, 0.02f, 0.05f), Mt("knob", new Color(0.8f, 0.15f, 0.12f), 0.1f, 0.5f)).SetParent(_slider, true);
                    break;
            }
            // Records which step this rig is for, so UpdateRig does not rebuild it every frame.
            _rigFor = _si;
        }

        /// <summary>
        /// Replaces the click target with one at a random spot: ±0.22 m sideways and 0.02..0.16 m
        /// forward of _work. It keeps its collider so the ray in StepsTick can hit it. Nothing
        /// happens without a rig.
        /// </summary>
        static void NewTarget3D(Step step)
        {
            if (_rig == null) return;
            if (_target != null) { try { Object.Destroy(_target.gameObject); } catch { } }
            var p = _work + _right * ((float)_rng.NextDouble() * 0.44f - 0.22f) + _fwd * ((float)_rng.NextDouble() * 0.14f + 0.02f) + Vector3.up * 0.03f;
            _target = Prim(PrimitiveType.Sphere, p, new Vector3(0.05f, 0.035f, 0.05f), Gl("target", Color.Lerp(Liquid(step), Color.white, 0.15f)), true);
        }

        /// <summary>
        /// The GUI mouse has y measured from the top and screen rays have it from the bottom, so y
        /// is flipped. With no main camera it returns a ray from the origin.
        /// </summary>
        static Ray MouseRay() { var m = Ui.MousePos; var cam = Camera.main;
            return cam != null ? cam.ScreenPointToRay(new Vector3(m.x, Screen.height - m.y, 0f)) : new Ray(Vector3.zero, Vector3.forward); }

        /// <summary>
        /// Keeps the rig in step with the work, rebuilding it and turning on the camera when the
        /// step index changes. The index is clamped, since _si can briefly be past the last step.
        /// </summary>
        static void UpdateRig()
        {
            if (!StepsActive) return;
            var step = _steps[Mathf.Min(_si, _steps.Count - 1)];
            if (_rig == null || _rigFor != _si) { BuildRig(step); if (!_camOn) CamOn(); }
            if (_rig == null) return;
            var w = _work;
            float now = Time.unscaledTime;
            bool hold = InputUtil.MouseHeld(0) && _doneAt < 0f; // stop when the step is done, so what you see matches what's scored
            switch (step.K)
            {
                case SK.Pour:
                    // Level 0..1 maps to a height of 0.27 m in the vessel or 0.12 m in the bed.
                    // The vessel's scale is halved because a Unity cylinder is 2 units tall and a
                    // cube 1, so both fill tops end up at 0.01 + height.
                    float sz = (_bedPour ? 0.12f : 0.27f) * Mathf.Clamp01(_v);
                    // The level rises from the bottom: the bed by the soil's
                    // depth, the vessel's cylinder by half its scale
                    if (_bedPour)
                    {
                        _fill.position = w + Vector3.up * (0.01f + sz * 0.5f);
                        _fill.localScale = new Vector3(0.5f, Mathf.Max(0.002f, sz), 0.3f);
                    }
                    else
                    {
                        _fill.position = w + Vector3.up * (0.01f + sz * 0.5f);
                        _fill.localScale = new Vector3(0.155f, Mathf.Max(0.001f, sz * 0.5f), 0.155f);
                    }
                    float tilt = hold ? 115f : 15f; // bottle: pouring down, or resting
                    // The source turns toward 115° while pouring and back to 15° at rest, smoothed
                    // over frames.
                    _src.rotation = Quaternion.Slerp(_src.rotation, Quaternion.AngleAxis(tilt, _fwd) * Quaternion.LookRotation(_fwd, Vector3.up), Time.unscaledDeltaTime * 8f);
                    var mouth = _src.position + _src.up * 0.1f; // end of the bottle's long axis
                    _stream.gameObject.SetActive(hold);
                    if (hold)
                    {
                        // The stream runs from the source's mouth height down to the top of the
                        // fill.
                        var endp = w + Vector3.up * (0.01f + sz);
                        var landp = new Vector3(w.x, mouth.y, w.z);
                        _stream.position = (landp + endp) * 0.5f;
                        _stream.localScale = new Vector3(0.016f, Mathf.Max(0.01f, (landp.y - endp.y) * 0.5f), 0.016f);
                    }
                    break;
                case SK.Shake:
                    // Sway grows with recent shake speed, up to 0.02 m, and the jar tilts with it.
                    float sway = Mathf.Sin(now * 38f) * 0.02f * Mathf.Clamp01(_shakeRecent * 0.02f);
                    _jar.position = w + Vector3.up * 0.14f + _right * sway;
                    _jar.rotation = Quaternion.AngleAxis(sway * 400f, _fwd) * Quaternion.LookRotation(_fwd, Vector3.up);
                    float blend = Mathf.Clamp01(_shake / 5200f);
                    // The liquid sloshes less as the shake total nears 5200.
                    _fill.localScale = new Vector3(0.155f, 0.06f + 0.02f * Mathf.Sin(now * 20f) * (1f - blend), 0.155f);
                    break;
                case SK.Stir:
                    _spoon.position = _spoonAt + Vector3.up * 0.1f;
                    // The spoon leans outward from the pot's centre in the direction it is
                    // stirring.
                    _spoon.rotation = Quaternion.LookRotation(_fwd, (Vector3.up + (_spoonAt - (w + Vector3.up * 0.16f)) * 2f).normalized);
                    float stirred = Mathf.Clamp01(_ang / (step.A * Mathf.PI * 2));
                    var sr = _surface.GetComponent<Renderer>();
                    // The surface darkens as stirring nears its target. A material name is
                    // requested for each new shade.
                    if (sr != null) sr.sharedMaterial = Mt("liq", Color.Lerp(Liquid(step), Liquid(step) * 0.6f + new Color(0.1f, 0.08f, 0.05f), stirred), 0.05f, 0.85f);
                    _surface.rotation = Quaternion.AngleAxis(_ang * Mathf.Rad2Deg * 0.5f, Vector3.up) * Quaternion.LookRotation(_fwd, Vector3.up);
                    break;
                case SK.Heat:
                    for (int i = 0; i < _flames.Count; i++)
                    {
                        // Flames grow with heat from 0.02 to 0.13 and flicker out of phase, and
                        // each is lifted so its base stays on the burner.
                        float s = (0.02f + 0.11f * _v) * (0.8f + 0.2f * Mathf.Sin(now * 13f + i * 1.7f));
                        _flames[i].localScale = new Vector3(0.03f, s, 0.03f);
                        var fp = _flames[i].position; _flames[i].position = new Vector3(fp.x, w.y + 0.005f + s * 0.5f, fp.z);
                    }
                    {
                        // Mercury height is 0.4 x the level from the tube bottom, so its top meets
                        // the green band when the level is inside A..B.
                        float u = 0.4f * Mathf.Clamp01(_v);
                        var tubePos = w + _right * 0.3f + Vector3.up * 0.2f;
                        _merc.position = tubePos - Vector3.up * 0.2f + Vector3.up * (0f + u * 0.5f);
                        _merc.localScale = new Vector3(0.02f, Mathf.Max(0.001f, u * 0.5f), 0.02f);
                    }
                    for (int i = 0; i < _bubbles.Count; i++)
                    {
                        // Bubbles show from 90% of the band's lower edge, and double in size above
                        // 0.94, the overheat level.
                        bool boil = _v > step.A * 0.9f;
                        _bubbles[i].gameObject.SetActive(boil);
                        if (boil)
                        {
                            float life = (now * (0.8f + _v * 2f) + i * 0.37f) % 1f;
                            float ang = i * 2.1f + now * 0.3f;
                            _bubbles[i].position = w + Vector3.up * 0.16f + new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * 0.05f * (i % 3 + 1) * 0.6f + Vector3.up * (life * 0.02f);
                            _bubbles[i].localScale = Vector3.one * (0.012f + 0.01f * life) * (_v > 0.94f ? 1.8f : 1f);
                        }
                    }
                    break;
                case SK.Click:
                    // The marked strip grows from the tray's left edge as targets are hit. The Max
                    // guard stops a division by zero.
                    float filled = Mathf.Clamp01(_hits / Mathf.Max(1f, step.A));
                    _fill.localScale = new Vector3(Mathf.Max(0.001f, 0.3f * filled), 0.004f + 0.02f * filled, 0.18f);
                    _fill.position = _vessel.position + Vector3.up * (0.022f + 0.01f * filled) - _right * (0.15f - 0.15f * filled);
                    if (_target != null) _target.localScale = new Vector3(0.05f, 0.035f, 0.05f) * (1f + 0.12f * Mathf.Sin(now * 6f));
                    break;
                case SK.Time:
                    // Zone and slider values 0..1 map to -0.22..0.22 m along the track.
                    _zoneT.position = w + Vector3.up * 0.05f + _right * (-0.22f + 0.44f * _zone);
                    _slider.position = w + Vector3.up * 0.09f + _right * (-0.22f + 0.44f * _marker);
                    break;
            }
        }

        /// <summary>
        /// Draws the step overlay as a translucent band across the top so the rig below stays
        /// visible. It ticks the step too, and if that tick ends the work nothing more is drawn.
        /// </summary>
        static void DrawSteps(StationSpec spec)
        {
            StepsTick();
            if (!StepsActive) return;
            var step = _steps[Mathf.Min(_si, _steps.Count - 1)];
            // A band across the top, so the bench below stays in view
            Ui.Fill(R(220, 0, 800, 92), new Color(0.05f, 0.055f, 0.06f, 0.72f));
            Label(236, 6, 600, 30, $"{spec.Name.ToUpperInvariant()}  -  STEP {_si + 1} OF {_steps.Count}", 15, Head);
            Label(236, 32, 760, 30, step.T, 22, Color.white);
            // The heat duration is cut off the hint at the last '|' before the hint is shown.
            var hint = step.H; int bar = hint.LastIndexOf('|'); if (bar >= 0) hint = hint.Substring(0, bar);
            Label(236, 62, 760, 24, hint, 14, Sub, TextAnchor.MiddleLeft, false);
            if (Button(1030, 8, 120, 34, "Stop (Esc)", Steel, size: 14)) { CancelSteps(); return; }
            string note = null;
            switch (step.K)
            {
                case SK.Click: note = $"{_hits} / {(int)step.A}"; break;
                case SK.Time: note = $"{_presses} / {(int)step.A}"; break;
                case SK.Stir: note = Mathf.RoundToInt(Mathf.Clamp01(_ang / (step.A * Mathf.PI * 2)) * 100) + "%"; break;
                case SK.Shake: note = Mathf.RoundToInt(Mathf.Clamp01(_shake / 5200f) * 100) + "%"; break;
                case SK.Heat:
                    float window = 8f;
                    try { window = float.Parse(step.H.Substring(step.H.LastIndexOf('|') + 1), System.Globalization.CultureInfo.InvariantCulture); } catch { }
                    bool inBand = _v >= step.A && _v <= step.B;
                    // The countdown covers the 1.5 s grace plus the window and stops at 0.0. Above
                    // 0.94 the label reads TOO HOT! even when the band's upper edge is lower.
                    note = Mathf.Max(0f, window + 1.5f - _t).ToString("0.0") + " s  " + (_v > 0.94f ? "TOO HOT!" : inBand ? "in the green" : _v < step.A ? "too cool" : "too hot");
                    break;
            }
            if (note != null) Label(1030, 50, 190, 34, note, 16, Color.white);
            if (_stepMsg != null)
            {
                // The verdict is red for burns, overflows and "Sloppy", and green for every other
                // verdict.
                Label(220, 790, 800, 50, _stepMsg, 26, _stepMsg.StartsWith("Burnt") || _stepMsg.StartsWith("It over") || _stepMsg.StartsWith("Sloppy") ? Bad : Good, TextAnchor.MiddleCenter);
            }
        }

        // Dev tools, dev mode only: see the bench as a player would, without
        // filling a tank. Returns a line for the console either way.
        internal static string DevDemo(string station, int recipe, int step, float prog)
        {
            var st = LabStations.All.Find(x => x.P?.Go != null && x.Spec != null && x.Spec.Name.IndexOf(station, StringComparison.OrdinalIgnoreCase) >= 0);
            if (st == null) return "no placed station " + station;
            if (!Open) Show(st);
            // The recipe index is clamped, and _sel follows it so the screen behind shows the same
            // recipe.
            _st = st; recipe = Mathf.Clamp(recipe, 0, st.Spec.Recipes.Length - 1); _sel = recipe;
            var r = st.Spec.Recipes[recipe];
            _steps = StepsFor(st.Spec, r); _score = new float[_steps.Count];
            _gSt = st; _gRecipe = recipe; _gN = 1; _gR = r; _burnt = false; _soil = IsGrow(st.Spec) ? "soil" : null; _stepMsg = null;
            _si = Mathf.Clamp(step, 0, _steps.Count - 1);
            for (int i = 0; i < _si; i++) _score[i] = 0.9f;
            ResetStep();
            var s = _steps[_si];
            switch (s.K)
            {
                case SK.Pour: _v = prog; _poured = true; break;
                case SK.Stir: _ang = prog * s.A * Mathf.PI * 2; _stirAll = 1f; _stirIn = 0.9f; break;
                case SK.Heat: _v = prog; _t = 3; break;
                case SK.Click: _hits = (int)(prog * s.A); break;
                case SK.Time: _marker = prog; _presses = (int)(prog * s.A); break;
                case SK.Shake: _shake = prog * 5200f; break;
            }
            // Clearing _rigFor makes the next UpdateRig build the rig for the demo step.
            _devFreeze = true; _rigFor = -1;
            return st.Spec.Name + " / " + r.Name + ": step " + (_si + 1) + " of " + _steps.Count + ": " + s.T;
        }
        /// <summary>
        /// Frame number of the last StepsTick, which keeps it to one advance per frame.
        /// </summary>
        static int _tickFrame = -1;
        /// <summary>
        /// Work area of the overlay in design coordinates, used with MouseV.
        /// </summary>
        static readonly Rect Area = new Rect(404f, 150f, 808f, 600f);
        static readonly Color Glass = new Color(0.78f, 0.84f, 0.9f, 0.55f), Well = new Color(0.17f, 0.18f, 0.2f);

        /// <summary>
        /// Dev helper: gives every step the same grade, treats 0 or less as a burn, and loads the
        /// pending batches from the pockets through FinishSteps. It returns the queue length before
        /// and after, the last queued entry and the toast.
        /// </summary>
        internal static string DevComplete(float score)
        {
            if (!StepsActive) return "no steps open";
            _devFreeze = false;
            for (int i = 0; i < _score.Length; i++) _score[i] = score;
            _burnt = score <= 0f;
            var st = _gSt; int before = st.Queue.Count;
            FinishSteps();
            return "queue " + before + " -> " + st.Queue.Count + (st.Queue.Count > 0 ? " last q " + st.Queue[st.Queue.Count - 1] : "") + " | " + _toast;
        }

        /// <summary>
        /// Drops a frozen demo, or any running steps, without loading.
        /// </summary>
        internal static string DevUnfreeze() { StepsCleanup(); return "ok"; }
    }

}
