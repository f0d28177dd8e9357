/*
 * Runs a full-screen immediate-mode panel for one placed lab station. Show takes the game's menu
 * and input, Update watches for the keys that close it, and Draw paints the recipe list, load
 * buttons, worker settings and output tray on every GUI pass. When hands-on mode is on, loading by
 * hand starts a chain of mini-game steps instead of loading at once. StepsFor picks the steps,
 * StepsTick scores them once a frame, and UpdateRig builds and animates a small 3D rig at the
 * station while the camera is overridden. FinishSteps turns the average score into a quality
 * shift, held in StepShift only while LabStations.Load runs. All state is static, so there is one
 * screen and one step run at a time, and StepsCleanup is what removes the rig and returns the
 * camera.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using S1DataTypes = Il2CppScheduleOne.DevUtilities;
using UnityEngine.SceneManagement;

namespace DP_PreRollShop.DordeTia
{
    /// <summary>
    /// Every field below is static and outlives the screen: Show, Close and ResetStep reset only
    /// what they assign, so values such as the recipe scroll and its station survive a reopen.
    /// </summary>
    internal static class LabScreen
    {
        /// <summary>
        /// The same name is passed to OpenMenu in Show and CloseMenu in Close, so both calls refer
        /// to one menu entry.
        /// </summary>
        private const string MenuName = "DordeTiacreen";
        /// <summary>
        /// Both Show and Close check this flag first, so a second Show is ignored and a Close
        /// without a Show does nothing.
        /// </summary>
        public static bool Open;

        /// <summary>
        /// Panel palette. Dim also marks disabled buttons, and Good and Bad tint the
        /// have-versus-needed counts and the step verdict.
        /// </summary>
        private static readonly Color Bg = new Color(0.055f, 0.060f, 0.065f, 0.97f);
        private static readonly Color Row = new Color(0.12f, 0.13f, 0.14f, 1f);
        private static readonly Color Sub = new Color(0.7f, 0.72f, 0.75f);
        private static readonly Color Dim = new Color(0.2f, 0.21f, 0.22f);
        private static readonly Color Steel = new Color(0.27f, 0.29f, 0.32f);
        private static readonly Color Good = new Color(0.45f, 0.85f, 0.5f);
        private static readonly Color Bad = new Color(0.95f, 0.45f, 0.4f);
        private static readonly Color Gold = new Color(0.95f, 0.75f, 0.3f);
        /// <summary>
        /// The station being shown. It is null while the screen is closed, and Draw returns early
        /// on null.
        /// </summary>
        private static LabStations.Station _st;
        /// <summary>
        /// _sel is the recipe index highlighted on the left; _recScroll is the index of the first
        /// of the five visible recipe rows.
        /// </summary>
        private static int _sel, _recScroll;
        /// <summary>
        /// Remembers which station the scroll position was computed for, so switching stations
        /// re-centres the list once.
        /// </summary>
        private static LabStations.Station _recFor;
        /// <summary>
        /// _closeAt of -1 means no close is pending; otherwise it is the frame at which Update
        /// calls Close.
        /// </summary>
        private static int _openedFrame, _closeAt = -1;
        /// <summary>
        /// _s is the UI scale, and _ox and _oy place the top-left corner of the 1240 by 900 unit
        /// panel in screen pixels. _toastUntil is when the current toast expires.
        /// </summary>
        private static float _openedAt, _ox, _oy, _s = 1f, _toastUntil;
        /// <summary>
        /// Worker and shelf button captions, cached between refreshes. They start empty so the
        /// first Draw has something to show before the first refresh.
        /// </summary>
        private static string _toast, _wLabel = "", _sLabel = "", _oLabel = "";
        /// <summary>
        /// Unscaled time of the next caption refresh. Setting it to 0 forces a refresh on the next
        /// Draw.
        /// </summary>
        private static float _labelsAt;

        // Hands-on mini-games; on when the preference is missing.
        internal static MelonLoader.MelonPreferences_Entry<bool> HandsOnPref;
        // Quality steps added to batches loaded while a hands-on run finishes.
        internal static int StepShift;
        /// <summary>
        /// Selects the running recipe when the queue is busy. Otherwise it clamps the stored recipe
        /// into range: with four recipes and a stored 7, _sel becomes 3, and with no recipes it
        /// becomes 0.
        /// </summary>
        public static void Show(LabStations.Station st)
        {
            if (Open || st == null) return;
            Open = true; _st = st; _closeAt = -1; _toast = null; _labelsAt = 0f;
            _sel = st.Queue.Count > 0 ? st.Recipe : Mathf.Clamp(st.Recipe, 0, Math.Max(0, st.Spec.Recipes.Length - 1));
            // The frame and time of opening let Update ignore the key press that opened the
            // screen.
            _openedFrame = Time.frameCount;
            _openedAt = Time.unscaledTime;
            // Use the game's own menu stack (Fortify), so Escape/Use keyboard
            // events do not leak into the game while the screen is open.
            ElleFen.FortifyApi.OpenMenu(MenuName);
            // Keep the player still and swallow the game's mouse events under
            // the screen where the engine supports it.
            ZenroLix.InputUtil.Suppressed = true;
            // Any exception from Typing is swallowed, so Show still completes.
            try { ElleFen.FortifyApi.Typing(true); } catch { }
        }
        /// <summary>
        /// Undoes Show. StepsCleanup runs first, so a step run in progress loses its rig and camera
        /// override before the screen drops its station.
        /// </summary>
        public static void Close()
        {
            if (!Open) return;
            StepsCleanup();
            Open = false; _closeAt = -1; _st = null;
            ZenroLix.InputUtil.Suppressed = false;
            try { ElleFen.FortifyApi.Typing(false); } catch { }
            ElleFen.FortifyApi.CloseMenu(MenuName);
        }

        /// <summary>
        /// Called every frame. The order matters: a vanished station closes the screen, an active
        /// step run takes over all input, a pending delayed close waits for its frame, and only
        /// then are close keys read.
        /// </summary>
        public static void Update()
        {
            if (!Open) return;
            // If the station's game object is gone, nothing on the panel can act on it, so the
            // screen closes.
            if (_st?.P?.Go == null) { Close(); return; }
            // During a step run, Escape and clicks belong to the mini-game, so the normal close
            // keys are not read.
            if (StepsActive) { StepsTick(); return; }
            // Give the game's input listeners a frame to release the key -
            // closing synchronously is what made Escape or Use fall through.
            if (_closeAt >= 0) { if (Time.frameCount >= _closeAt) Close(); return; }
            // The first two frames after opening read no keys at all.
            if (Time.frameCount - _openedFrame < 2) return;
            // Escape only schedules the close. Pressed on frame 100, it closes on frame 103, and
            // every frame until then returns here without reading keys again.
            if (ZenroLix.InputUtil.RawDown(KeyCode.Escape)) { _closeAt = Time.frameCount + 3; return; }
            // The Use key closes at once, but only after 0.3 s, so the press that opened the
            // station does not also close it.
            if (Time.unscaledTime - _openedAt > 0.3f && ZenroLix.InputUtil.RawDown(ElleFen.FortifyApi.UseKey)) Close();
        }

        /// <summary>
        /// A toast shows for 5 s of unscaled time in the strip under the panel, and a newer one
        /// replaces it.
        /// </summary>
        private static void Toast(string s)
        {
            _toast = s; _toastUntil = Time.unscaledTime + 5f;
        }

        // ==================================================================
        //  Minigames. Every recipe is a chain of small timing and
        //  coordination exercises; how well they are done sets the quality.
        // ==================================================================
        //  Layout and drawing
        // ==================================================================

        private static Rect R(float x, float y, float w, float h) { return new Rect(_ox + x * _s, _oy + y * _s, w * _s, h * _s); }
        /// <summary>
        /// Font size scales with the panel but never drops below 9. For example, 14 at scale 0.5
        /// gives 7, which is raised to 9.
        /// </summary>
        private static int F(int size) { return Mathf.Max(9, Mathf.RoundToInt(size * _s)); }
        /// <summary>
        /// Every panel label goes through R and F, so all positions and sizes are given in unscaled
        /// panel units.
        /// </summary>
        private static void Label(float x, float y, float w, float h, string text, int size, Color c, TextAnchor a = TextAnchor.MiddleLeft, bool bold = true)
        { ZenroLix.Ui.Text(R(x, y, w, h), text, F(size), c, a, bold, true); }
        private static readonly Color GameBlue = new Color(0.22f, 0.47f, 0.86f);
        private static readonly Color Head = new Color(0.64f, 0.68f, 0.74f);
        private static Color Accent { get { return GameBlue; } }
        /// <summary>
        /// An immediate-mode button: it draws and reports a click in the same call, so the caller
        /// acts on the return value during this GUI pass. A disabled button is drawn in Dim and
        /// never reports a click; a hovered one is lightened 18% toward white.
        /// </summary>
        private static bool Button(float x, float y, float w, float h, string label, Color col, bool enabled = true, int size = 16, bool selected = false)
        {
            Rect rr = R(x, y, w, h);
            bool hov = enabled && ZenroLix.Ui.Hover(rr);
            Color c = !enabled ? Dim : hov ? Color.Lerp(col, Color.white, 0.18f) : col;
            ZenroLix.Ui.Fill(rr, c);
            if (label != null) ZenroLix.Ui.Text(rr, label, F(size), enabled ? Color.white : new Color(0.5f, 0.5f, 0.52f), TextAnchor.MiddleCenter, true, true);
            return enabled && ZenroLix.Ui.Click(rr);
        }
        /// <summary>
        /// Draws a dark square, then the sprite inset by 2 units. If the sprite or its texture is
        /// missing, or reading it throws, a half-size square in the fallback colour is centred
        /// instead.
        /// </summary>
        private static void Icon(float x, float y, float size, Sprite sp, Color fallback)
        {
            ZenroLix.Ui.Fill(R(x, y, size, size), new Color(0.08f, 0.085f, 0.09f));
            try { if (sp != null && sp.texture != null) { ZenroLix.Ui.Image(R(x + 2f, y + 2f, size - 4f, size - 4f), sp.texture); return; } } catch { }
            ZenroLix.Ui.Fill(R(x + size * 0.25f, y + size * 0.25f, size * 0.5f, size * 0.5f), fallback);
        }

        // ==================================================================
        //  Panel
        // ==================================================================

        public static void Draw()
        {
            // The scale and offsets are recomputed every GUI pass, so resizing the window takes
            // effect immediately.
            if (!Open || _st == null) return;
            // Fits the panel to the smaller screen ratio, plus 10%. At 1920x1080 the scale is 1.1;
            // at 1280x720 it is about 0.73. It is clamped to 0.5 to 2.
            _s = Mathf.Clamp(Mathf.Min(Screen.height / 1080f, Screen.width / 1920f) * 1.1f, 0.5f, 2f);
            _ox = (Screen.width - 1240f * _s) * 0.5f;
            _oy = (Screen.height - 900f * _s) * 0.5f;
            LabStations.Station st = _st;
            StationSpec spec = st.Spec;
            // While a step run is active, only the step overlay is drawn, and it also advances the
            // run.
            if (StepsActive) { DrawSteps(spec); return; }

            ZenroLix.Ui.Fill(R(0, 0, 1240, 900), Bg);
            Label(28, 16, 800, 44, spec.Name.ToUpperInvariant(), 30, Color.white);
            Label(28, 56, 1000, 22, LabHost.Def.Title + ". Load batches from your pockets or give it to a worker. It runs in game time and keeps what it makes until you take it.", 14, Sub, TextAnchor.MiddleLeft, false);
            // Returns right away because Close has cleared _st, which the rest of the method
            // reads.
            if (Button(1080, 18, 132, 40, "Close (Esc)", Steel, true, 15)) { Close(); return; }

            // Recipe list, five rows at a time
            Label(28, 96, 330, 24, "RECIPES", 14, Head);
            // The last valid scroll start. Twelve recipes give 7; five or fewer give 0, and the
            // paging controls are hidden.
            int maxScroll = Math.Max(0, spec.Recipes.Length - 5);
            // On the first draw for a station, scrolls so the selected recipe is the bottom
            // visible row. _sel 8 gives a start of 4, showing rows 4 to 8.
            if (_recFor != st) { _recFor = st; _recScroll = Mathf.Clamp(_sel - 5 + 1, 0, maxScroll); }
            try
            {
                // A wheel notch over the list area moves one row. Use() marks the event consumed.
                Event ev = Event.current;
                if (ev != null && ev.type == EventType.ScrollWheel && R(28, 124, 330, 380).Contains(ev.mousePosition))
                {
                    _recScroll += ev.delta.y > 0f ? 1 : -1;
                    ev.Use();
                }
            }
            catch { }
            // Clamped after the wheel so neither paging nor scrolling can leave the range.
            _recScroll = Mathf.Clamp(_recScroll, 0, maxScroll);
            if (maxScroll > 0)
            {
                // Paging moves five rows at a time, but stops at either end rather than wrapping.
                if (Button(28, 508, 160, 40, "Previous", Steel, _recScroll > 0, 15)) _recScroll = Mathf.Max(0, _recScroll - 5);
                if (Button(198, 508, 160, 40, "More", Steel, _recScroll < maxScroll, 15)) _recScroll = Mathf.Min(maxScroll, _recScroll + 5);
                // With 12 recipes and scroll 5, this reads "6-10 of 12 recipes".
                Label(28, 550, 330, 22, $"{_recScroll + 1}-{Math.Min(spec.Recipes.Length, _recScroll + 5)} of {spec.Recipes.Length} recipes (scroll for more)", 12, Sub, TextAnchor.MiddleLeft, false);
            }
            // Rows are 76 units apart and 68 tall, leaving an 8-unit gap between them.
            for (int i = _recScroll; i < spec.Recipes.Length && i < _recScroll + 5; i++)
            {
                RecipeSpec rec = spec.Recipes[i];
                float y = 124 + (i - _recScroll) * 76;
                bool chosen = i == _sel;
                Rect rowR = R(28, y, 330, 68);
                bool hov = ZenroLix.Ui.Hover(rowR);
                // The selected row is the accent colour at 60% brightness; a hovered row gets a
                // lighter grey.
                ZenroLix.Ui.Fill(rowR, chosen ? new Color(Accent.r * 0.6f, Accent.g * 0.6f, Accent.b * 0.6f, 1f) : hov ? new Color(0.17f, 0.18f, 0.2f) : Row);
                Icon(36, y + 8, 52, LabInv.IconOfOutput(rec), Accent);
                Label(98, y + 6, 254, 30, rec.Name, 17, Color.white);
                Label(98, y + 34, 254, 26, $"Makes {rec.OutQty}, {Dur(LabStations.Minutes(rec))} a batch", 13, Sub, TextAnchor.MiddleLeft, false);
                // A green edge marks the recipe the station is currently working through.
                if (st.Queue.Count > 0 && st.Recipe == i) ZenroLix.Ui.Fill(R(28, y, 5, 68), Good);
                // A click always selects the row. If a worker is assigned, the click also
                // retargets the worker's job and stores the station.
                if (ZenroLix.Ui.Click(rowR))
                {
                    _sel = i;
                    if (st.Job != null && !string.IsNullOrEmpty(st.Job.Worker) && st.Job.Recipe != i)
                    {
                        st.Job.Recipe = i;
                        LabStations.Store(st);
                        Toast("Your worker makes " + rec.Name + " from now on.");
                    }
                }
            }

            // The chosen recipe: what it takes, what it makes, load buttons
            RecipeSpec r = spec.Recipes.Length != 0 ? spec.Recipes[Mathf.Clamp(_sel, 0, spec.Recipes.Length - 1)] : null;
            // r is null only when the station has no recipes, and the index is clamped in case
            // _sel is out of range.
            ZenroLix.Ui.Fill(R(384, 96, 828, 470), Row);
            if (r != null)
            {
                Label(404, 104, 788, 34, r.Name, 24, Color.white);
                if (!string.IsNullOrEmpty(r.Note)) Label(404, 136, 788, 22, r.Note, 14, Sub, TextAnchor.MiddleLeft, false);
                Label(404, 166, 300, 22, "TAKES, EACH BATCH", 13, Head);
                float y = 192f;
                // CanMake gives how many whole batches the pockets can pay for. It drives which
                // load buttons are enabled.
                int can = LabStations.CanMake(r);
                foreach (InputSpec inp in r.Inputs)
                {
                    int have = LabInv.Have(inp);
                    Icon(404, y, 46, LabInv.IconOf(inp), Steel);
                    Label(462, y, 420, 46, $"{inp.Qty} x {LabInv.NameOf(inp)}", 18, Color.white);
                    // Green once the pockets hold at least one batch's worth of this input.
                    Label(952, y, 240, 46, $"you have {have}", 16, have >= inp.Qty ? Good : Bad, TextAnchor.MiddleRight);
                    y += 54f;
                }
                y += 6f;
                Label(404, y, 300, 22, "MAKES", 13, Head);
                y += 26f;
                Icon(404, y, 46, LabInv.IconOfOutput(r), Accent);
                // The output name comes from the item table for plain items, or from the product
                // definition when the recipe outputs a product.
                string outName = r.OutProduct == null ? LabInv.ItemName(r.OutItem) : LabHost.Def.Product(r.OutProduct)?.Name;
                Label(462, y, 460, 46, $"{r.OutQty} x {outName}", 18, Color.white);
                bool carries = false;
                // Any product input, or any input that takes any product of a type, means quality
                // carries over from what goes in.
                foreach (InputSpec inp in r.Inputs) if (inp.Product != null || inp.AnyOfType) carries = true;
                // Fixed-quality outputs name their quality. Carried outputs say whether Boost
                // lifts them one step. Non-product outputs show no quality.
                string qual = r.OutProduct == null ? "" : !carries ? "quality: " + LabInv.QualityName(r.Quality) : r.Boost > 0 ? "quality: one step better than what goes in" : "quality: as good as what goes in";
                Label(882, y, 310, 46, qual, 14, Sub, TextAnchor.MiddleRight, false);
                y += 62f;
                // A busy station only accepts more of its current recipe, so the load buttons are
                // replaced by a notice when another recipe is selected.
                if (st.Queue.Count > 0 && st.Recipe != _sel)
                {
                    Label(404, y, 788, 40, "Busy with " + st.Current?.Name + ". Wait for it to finish to start another recipe (you can still load more of that one).", 15, Gold, TextAnchor.MiddleLeft, false);
                }
                else
                {
                    // LoadByHand either loads at once or starts the step run. Nothing leaves the
                    // pockets until the run finishes.
                    if (Button(404, y, 210, 46, "Load 1 batch", Accent, can >= 1, 17)) LoadByHand(st, _sel, 1, r);
                    if (Button(628, y, 210, 46, "Load 5 batches", Steel, can >= 5, 17)) LoadByHand(st, _sel, 5, r);
                    // Capped at 50 batches: with enough for 73 batches the button offers 50, and
                    // with none it shows no count.
                    int all = Math.Min(can, 50);
                    if (Button(852, y, 230, 46, all <= 0 ? "Load all I can" : $"Load all I can ({all})", Steel, all >= 1, 17)) LoadByHand(st, _sel, all, r);
                    if (can < 1) Label(1096, y, 96, 46, "Not enough in your pockets.", 14, Bad, TextAnchor.MiddleLeft, false);
                }
            }

            // Worker
            ZenroLix.Ui.Fill(R(28, 584, 1184, 106), Row);
            Label(48, 592, 120, 22, "WORKER", 13, Head);
            LabWorkers.Job job = st.Job;
            // A job record with an empty worker name counts as not hired.
            bool hired = job != null && !string.IsNullOrEmpty(job.Worker);
            // Worker and shelf captions refresh at most twice a second; between refreshes the
            // cached strings are drawn.
            if (Time.unscaledTime >= _labelsAt)
            {
                _labelsAt = Time.unscaledTime + 0.5f;
                _wLabel = LabWorkers.WorkerLabel(st);
                _sLabel = LabWorkers.ShelfLabel(st, false);
                _oLabel = LabWorkers.ShelfLabel(st, true);
            }
            Label(150, 592, 1040, 22, !hired
                ? "Give the station to one of your workers: they keep it loaded from a shelf and put what's made on a shelf."
                : $"Keeps up to 3 batches of {LabWorkers.RecipeOf(st)?.Name} loaded from a shelf and puts what's made on a shelf. Click a recipe to change it.", 13, Sub, TextAnchor.MiddleLeft, false);
            // Each click moves to the next worker and shows the returned message. _labelsAt is
            // zeroed so the new caption appears on the next pass.
            if (Button(48, 620, 330, 40, _wLabel, hired ? Accent : Steel, true, 15)) { Toast(LabWorkers.NextWorker(st, _sel)); _labelsAt = 0f; }
            // Shelf buttons only work once a worker is hired. The false and true arguments pick
            // the supply and output shelf respectively.
            if (Button(392, 620, 330, 40, _sLabel, Steel, hired, 15)) { Toast(LabWorkers.NextShelf(st, false)); _labelsAt = 0f; }
            if (Button(736, 620, 290, 40, _oLabel, Steel, hired, 15)) { Toast(LabWorkers.NextShelf(st, true)); _labelsAt = 0f; }
            // With no job record, restock reads as on.
            bool restock = job == null || job.Restock;
            // The "on" colour is Good darkened about halfway toward black.
            if (Button(1040, 620, 152, 40, restock ? "Restock: on" : "Restock: off", restock ? Good * 0.55f + Color.black * 0.45f : Steel, hired, 15))
            {
                // job is not null here, because the button only reports a click when hired is
                // true.
                job.Restock = !restock;
                LabStations.Store(st);
                Toast(job.Restock ? "The lab's own supplies on the supply shelf are bought from the bank when they run low. What goes in from you never is." : "Restock off: keep the supply shelf stocked yourself.");
            }
            // The worker's status line turns gold when the job reports a problem.
            if (hired && !string.IsNullOrEmpty(job.Status)) Label(48, 664, 1144, 22, job.Status, 14, job.Problem ? Gold : Good, TextAnchor.MiddleLeft, false);

            // What the station is doing and what is ready
            ZenroLix.Ui.Fill(R(28, 704, 1184, 168), Row);
            Label(48, 712, 400, 22, "AT THE STATION", 13, Head);
            RecipeSpec cur = st.Current;
            if (st.Working && cur != null)
            {
                float prog = LabStations.Progress(st);
                // Minutes left for everything queued. For a 30-minute recipe at 40% with 3
                // batches, this is 0.6 x 30 + 2 x 30 = 78.
                float left = (1f - prog) * LabStations.Minutes(cur) + (st.Queue.Count - 1) * LabStations.Minutes(cur);
                // Queue[0] is passed to QualityName, so each queue entry holds the quality of one
                // batch.
                Label(48, 736, 700, 30, $"{spec.Verb}: {cur.Name}, {st.Queue.Count} batch{(st.Queue.Count == 1 ? "" : "es")} to go ({LabInv.QualityName(st.Queue[0])})", 18, Color.white);
                ZenroLix.Ui.Fill(R(48, 772, 620, 18), new Color(0.06f, 0.06f, 0.07f));
                ZenroLix.Ui.Fill(R(48, 772, 620 * prog, 18), Accent);
                // Works out the minutes left on the current batch alone. In the example above, 78
                // x 0.6 / 2.6 = 18, which is 0.6 x 30. The 0.001 guard avoids dividing by zero as
                // the last batch ends.
                float thisOne = st.Queue.Count - prog > 0.001f ? left * (1f - prog) / (st.Queue.Count - prog) : 0f;
                Label(680, 766, 420, 30, $"{prog * 100f:0}%   this batch done in {Dur(thisOne)}   all done in {Dur(left)}", 14, Sub, TextAnchor.MiddleLeft, false);
            }
            else Label(48, 736, 900, 30, "Idle. Pick a recipe and load a batch.", 18, Sub, TextAnchor.MiddleLeft, false);

            // Lists every tray entry with its count and, when Q is 0 or more, its quality.
            if (st.Tray.Count > 0)
            {
                var sb = new System.Text.StringBuilder("Ready: ");
                for (int i = 0; i < st.Tray.Count; i++)
                {
                    LabStations.Ready rd = st.Tray[i];
                    if (i > 0) sb.Append(", ");
                    sb.Append(rd.N).Append(" x ").Append(LabInv.ItemName(rd.Id));
                    if (rd.Q >= 0) sb.Append(" (").Append(LabInv.QualityName(rd.Q)).Append(')');
                }
                Label(48, 804, 880, 40, sb.ToString(), 16, Good);
                if (Button(940, 802, 252, 46, "Take everything", Accent, true, 17))
                {
                    // Take returns how many items were moved. A tray that still has items
                    // afterwards means the pockets filled up.
                    int took = LabStations.Take(st);
                    Toast(took > 0 ? (st.Tray.Count <= 0 ? $"Took {took}." : $"Took {took}. Your pockets are full; the rest stays here.") : "No room in your pockets.");
                }
            }
            else Label(48, 804, 700, 40, "Nothing ready yet.", 15, Sub, TextAnchor.MiddleLeft, false);

            // The toast sits below the 900-unit panel and disappears once its 5 seconds are up.
            if (_toast != null && Time.unscaledTime < _toastUntil) Label(28, 874, 1184, 22, _toast, 15, Gold, TextAnchor.MiddleCenter);

            // Developer buttons appear only when DevKeys is on.
            if (ElleFen.FortifyApi.DevKeys)
            {
                if (Button(462, 60, 140, 28, LabWorkers.DevOnShift ? "Dev: shift ON" : "Dev: shift off", Dim, true, 12)) LabWorkers.DevOnShift = !LabWorkers.DevOnShift;
                if (Button(612, 60, 140, 28, "Dev: stock shelf", Dim, true, 12)) LabWorkers.DevStock(st);
                if (Button(762, 60, 140, 28, "Dev: finish", Dim, true, 12)) LabStations.DevFinish(st);
                if (Button(912, 60, 140, 28, "Dev: give all", Dim, true, 12)) LabHost.DevGiveAll();
                // The panel closes before the customer is spawned.
                if (Button(1062, 60, 140, 28, "Dev: customer", Dim, true, 12)) { Close(); LabNpcs.DevCustomer(); }
            }
        }

        /// <summary>
        /// n is the number of batches actually loaded; zero or less is reported as a shortage.
        /// </summary>
        internal static void Loaded(int n, RecipeSpec r)
        {
            if (n <= 0) { Toast("Not enough in your pockets for a batch."); return; }
            Toast($"Loaded {n} batch{(n == 1 ? "" : "es")} of {r.Name}.");
        }

        // The mini-game toggle: on unless the preference turns it off.
        internal static bool HandsOn { get { try { return HandsOnPref == null || HandsOnPref.Value; } catch { return true; } } }

        /// <summary>
        /// Rounds to the nearest minute, clamps negatives to 0, and splits off hours. 135.4 gives
        /// "2 h 15 min", 120 gives "2 h", and 59.6 rounds to 60, giving "1 h".
        /// </summary>
        public static string Dur(float minutes)
        {
            int m = Mathf.Max(0, Mathf.RoundToInt(minutes));
            if (m >= 60) { int h = m / 60; m %= 60; return m == 0 ? $"{h} h" : $"{h} h {m} min"; }
            return $"{m} min";
        }
        // ==================================================================
        //  Controller: a recipe's step list is played out here, one exercise
        //  at a time, back to back, reusing the same panel.
        // ==================================================================
        internal static bool StepsActive { get { return _steps != null; } }

        /// <summary>
        /// The six exercise kinds. StepsTick scores each one, BuildRig builds its rig, and
        /// UpdateRig animates it.
        /// </summary>
        private enum SK { Pour, Stir, Heat, Click, Time, Shake }
        /// <summary>
        /// T is the title and H the hint. A and B depend on the kind: Pour uses A as the target
        /// level from 0 to 1, Stir as rounds, Click and Time as counts, Heat as the low and high
        /// ends of the band, and Shake stores 1, which is not read.
        /// </summary>
        private sealed class Step
        {
            public SK K; public string T, H; public float A, B;
            public Step(SK k, string t, string h, float a = 0, float b = 0) { K = k; T = t; H = h; A = a; B = b; }
        }
        /// <summary>
        /// Builder helpers that keep the recipe tables in StepsFor short. Each one fills in a
        /// default hint.
        /// </summary>
        private static Step P(string t, float line, string h = "Hold the mouse to pour, let go at the line.") { return new Step(SK.Pour, t, h, line); }
        private static Step S(string t, float rounds, string h = "Move the mouse round in circles, not too fast, not too slow.") { return new Step(SK.Stir, t, h, rounds); }
        /// <summary>
        /// The heat duration is packed into the hint after a '|', written with the invariant
        /// culture. StepsTick and DrawSteps parse it back the same way, and DrawSteps cuts it off
        /// before display.
        /// </summary>
        private static Step H(string t, float lo, float hi, float secs, string h = "Hold the mouse to turn the heat up, let go to let it cool. Keep it in the green.") { return new Step(SK.Heat, t, h + "|" + secs.ToString(System.Globalization.CultureInfo.InvariantCulture), lo, hi); }
        private static Step C(string t, int n, string h = "Click each spot as it shows up.") { return new Step(SK.Click, t, h, n); }
        private static Step T(string t, int n, string h = "Click when the marker is in the green.") { return new Step(SK.Time, t, h, n); }
        /// <summary>
        /// Shake stores 1 in A; the step ends on total mouse travel, not on this number.
        /// </summary>
        private static Step K(string t, string h = "Move the mouse quickly left and right.") { return new Step(SK.Shake, t, h, 1); }

        /// <summary>
        /// Grow stations are recognised by their verb. That one test switches on the watering-can
        /// check, the optional feed bag, and the planter-style pour rig.
        /// </summary>
        private static bool IsGrow(StationSpec s) { return s != null && s.Verb == "Growing"; }

        /// <summary>
        /// Matches the exact station name, and for some stations a case-insensitive substring of
        /// the recipe name. The first matching test wins, so order matters: on the Smoke Shop
        /// Bench, "Cigar" is tested before "Pod". Unknown stations get a two-step default, so the
        /// list is never empty.
        /// </summary>
        private static List<Step> StepsFor(StationSpec spec, RecipeSpec r)
        {
            // A null spec or recipe becomes an empty string, which falls through to the default
            // steps.
            string name = spec?.Name ?? "", rn = r?.Name ?? "";
            bool Has(string w) { return rn.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0; }
            switch (name)
            {
                // ---------------- growing rigs ----------------
                case "Poppy Planter":
                    return new List<Step> { P("Fill the planter with soil", 0.82f), C("Press the seeds into the soil", 5), P("Water it up to the line", 0.68f) };
                case "Tobacco Grow Bed":
                    return new List<Step> { P("Fill the bed with soil", 0.82f), C("Sow the seeds", 6), P("Water it up to the line", 0.66f) };
                // ---------------- cooking ----------------
                case "Resin Kettle":
                    return new List<Step> { P("Scrape the pods into the kettle", 0.74f), H("Simmer it down", 0.45f, 0.64f, 8f), S("Stir until it thickens", 4f), P("Pour it into the tin to set", 0.6f) };
                case "Curing Rack":
                    // Recipes whose name contains "Slow" get a different title and 9 s of heat
                    // instead of 6.
                    return new List<Step> { C("Hang the leaves on the hooks", 8), H(Has("Slow") ? "Keep the barn warm and steady" : "Set the vents for a slow, even dry", 0.4f, 0.6f, Has("Slow") ? 9f : 6f) };
                // ---------------- rolling and pressing ----------------
                case "Smoke Shop Bench":
                    // Cigar and pod recipes get their own chains; everything else on the bench is
                    // rolled in tubes.
                    if (Has("Cigar"))
                        return new List<Step> { S("Shred the binder leaf", 3), C("Lay the filler leaves", 5), T("Roll it tight - click on the green", 3), C("Band the cigars", 4) };
                    if (Has("Pod"))
                        return new List<Step> { S("Shred the cured leaf fine", 3), P("Fill the pods to the line", 0.7f), C("Snap the caps on", 5) };
                    return new List<Step> { S("Shred the cured leaf", 3), P("Fill the tubes to the line", 0.7f), T("Roll each one - click on the green", 4), C("Pack them", 5) };
                // ---------------- stills ----------------
                case "Dew Still":
                    return new List<Step> { P("Pour the base into the flask", 0.7f), H("Hold the still in the green", 0.5f, 0.68f, 10f), T("Stop the drip at the mark", 3) };
                // ---------------- pressing ----------------
                case "Blotter Press":
                    // Sugar-cube recipes skip the cutting step that sheets need.
                    if (Has("Sugar"))
                        return new List<Step> { C("Drop onto each sugar cube", 8), T("Let them set - click on the green", 2) };
                    return new List<Step> { C("Drop onto each square of the sheet", 10), T("Press the lid down - click on the green", 2), C("Cut the sheet into tabs", 6) };
                // ---------------- extracting ----------------
                case "Spirit Extractor":
                    // The draw-off pours to 0.5, lower than most pour lines, with its own hint
                    // about overshooting.
                    return new List<Step> { S("Grind the bark", 4), P("Pour in the solvent", 0.7f), K("Shake the jar"), P("Draw off the top layer - stop at the line", 0.5f, "Hold the mouse to draw it up, let go at the line. Go past it and you pull the bottom layer too."), C("Scrape the crystals off the dish", 6) };
                // ---------------- blending ----------------
                case "Blending Table":
                    // Pens are tested before gummies; any other blend gets the two-step mix and
                    // pack.
                    if (Has("Pen")) return new List<Step> { S("Mix it down", 3), P("Fill each pen to the line", 0.65f), C("Cap the pens", 5) };
                    if (Has("Gumm")) return new List<Step> { H("Melt the gummy base", 0.45f, 0.6f, 6f), S("Stir it in", 3), P("Fill the molds", 0.7f) };
                    return new List<Step> { S("Mix the blend", 4), P("Pack it to the line", 0.72f) };
                // ---------------- mills ----------------
                case "Cloud Mill":
                    return new List<Step> { P("Load the hopper", 0.76f), S("Crank the mill", 5), K("Sift it fine") };
                case "Fine Mill":
                    return new List<Step> { P("Load the hopper", 0.76f), S("Crank the mill slow", 6), K("Sift it fine") };
                // ---------------- finishing ----------------
                case "Halo Kiln":
                    // A name containing "Stick" or "Seraph" gets the dipping chain; other kiln
                    // recipes are baked and broken into rocks.
                    if (Has("Stick") || Has("Seraph"))
                        return new List<Step> { T("Dip each stick - click on the green", 4), H("Dry them in the kiln", 0.4f, 0.6f, 6f) };
                    return new List<Step> { P("Spread it on the tray", 0.6f), H("Bake it - hold the kiln in the green", 0.55f, 0.72f, 10f), C("Break it into rocks", 7) };
                case "Pill Press":
                    return new List<Step> { P("Fill the hopper", 0.75f), S("Mix in the binder", 3), T("Pull the lever on the green", 5), C("Pick out the good pills", 6) };
                case "Rolling Machine":
                    // Blunt is tested before gold; other recipes get the standard cone chain with
                    // a twist at the end.
                    if (Has("Blunt"))
                        return new List<Step> { S("Grind the weed", 3), C("Lay the wrap out flat", 3), P("Fill the wrap to the line", 0.7f), T("Roll it up - click on the green", 3) };
                    if (Has("Gold"))
                        return new List<Step> { S("Grind the weed", 3), P("Fill the cones to the line", 0.7f), C("Tamp them down", 5), C("Brush on the gold leaf", 5) };
                    return new List<Step> { S("Grind the weed", 3), P("Fill the cones to the line", 0.7f), C("Tamp them down", 5), T("Twist the tops - click on the green", 3) };
                case "Humidor":
                    return new List<Step> { C("Shelve the cigars", 6), H("Keep the humidity in the green", 0.55f, 0.7f, 8f, "Hold the mouse to add moisture, let go to let it dry. Keep it in the green.") };
                case "Rosin Press":
                    return new List<Step> { C("Bag the flower", 4), H("Bring the plates up to heat", 0.5f, 0.65f, 6f), P("Pull the handle to the line", 0.72f, "Hold the mouse to press, let go at the line. Too much pressure scorches it."), C("Scrape the rosin off the paper", 6) };
                case "Cart Filling Station":
                    return new List<Step> { C("Line up the empty carts", 5), P("Fill the carts to the line", 0.66f), C("Cap them", 5) };
                case "Butter Infuser":
                    return new List<Step> { H("Melt the butter on low", 0.35f, 0.5f, 5f), S("Stir in the weed", 4), H("Keep it low and slow", 0.35f, 0.5f, 8f), P("Strain it into the jar", 0.7f) };
                // ---------------- baked and confectionery ----------------
                case "Bakery Oven":
                    return new List<Step> { S("Mix the batter", 4), P("Pour it into the tray", 0.7f), T("Take it out on time - click on the green", 1), C("Cut it up", 6) };
                case "Candy Kettle":
                    return new List<Step> { H("Bring the sugar up to the green", 0.6f, 0.75f, 8f), S("Stir in the butter", 3), P("Fill the molds", 0.7f) };
                // ---------------- brewing and distilling ----------------
                case "Jug Fermenter":
                // Three fermenter names share one chain by falling through to the same return.
                case "Glass Carboy":
                case "Fermenting Bucket":
                    return new List<Step> { P("Pour in the juice", 0.76f), P("Add sugar up to the line", 0.5f), C("Pitch the yeast", 3), C("Fit the airlock", 1) };
                // Both still types share one chain: fill, heat, then two timing clicks.
                case "Copper Pot Still":
                case "Reflux Column Still":
                    return new List<Step> { P("Fill the still", 0.7f), H("Bring it up slow", 0.5f, 0.65f, 10f), T("Throw out the first run - click on the green", 1), T("Stop before the tails - click on the green", 1) };
                case "Oak Barrel":
                    return new List<Step> { P("Fill the barrel", 0.8f), C("Hammer the bung in", 4) };
                case "Chest Freezer":
                    return new List<Step> { P("Fill the tub", 0.7f), C("Skim off the ice", 6) };
                // Any station not named above gets this two-step chain.
                default:
                    return new List<Step> { P("Load it up to the line", 0.72f), S("Mix it", 3) };
            }
        }

        // Feed stuff that helps a grow along, one bag, and only if there
        // is one in the pockets.
        private static int HaveItem(string id)
        {
            // A missing inventory, or an exception while reading it, counts as zero of the item.
            try { var inv = LabInv.Inv; return inv == null ? 0 : (int)inv.GetAmountOfItem(id); } catch { return 0; }
        }
        /// <summary>
        /// Returns the first id held in the order given, so "pgr" is chosen over "fertilizer" when
        /// both are held.
        /// </summary>
        private static string FirstHave(params string[] ids)
        {
            foreach (string id in ids) if (HaveItem(id) > 0) return id;
            return null;
        }

        /// <summary>
        /// Loads at once when hands-on is off, when IsGuest is true, or when building the steps
        /// throws. Otherwise it records the request and starts the run; LabStations.Load is not
        /// called until FinishSteps.
        /// </summary>
        private static void LoadByHand(LabStations.Station st, int recipe, int n, RecipeSpec r)
        {
            if (n <= 0) { Loaded(0, r); return; }
            List<Step> steps = null;
            // steps stays null on any failure, which sends the request down the immediate load
            // path.
            try { if (HandsOn && !ElleFen.FortifyApi.IsGuest) steps = StepsFor(st.Spec, r); } catch { steps = null; }
            if (steps == null || steps.Count == 0) { Loaded(LabStations.Load(st, recipe, n), r); return; }
            _soil = null;
            // A grow station needs a watering can before the run starts. Without one, nothing is
            // loaded or started.
            if (IsGrow(st.Spec) && HaveItem("wateringcan") < 1)
            {
                Toast("You need a watering can to water it (Dan's Hardware sells them).");
                return;
            }
            // Everything FinishSteps needs is stored here, with one score slot per step, and the
            // burnt flag is cleared for the new run.
            _steps = steps; _si = 0;
            _score = new float[steps.Count]; _gSt = st; _gRecipe = recipe; _gN = n; _gR = r; _burnt = false;
            _stepMsg = null;
            ResetStep();
        }

        /// <summary>
        /// Non-null only while a run is active, and StepsActive tests exactly this field.
        /// </summary>
        private static List<Step> _steps;
        private static int _si;
        private static float[] _score;
        /// <summary>
        /// The station, recipe, batch count and recipe spec of the pending load, kept until
        /// FinishSteps.
        /// </summary>
        private static LabStations.Station _gSt;
        private static int _gRecipe, _gN;
        private static RecipeSpec _gR;
        /// <summary>
        /// Set by a heat step that overheats. It forces a two-step quality drop, whatever the
        /// scores are.
        /// </summary>
        private static bool _burnt;
        private static string _soil;
        // step state
        private static string _stepMsg;
        /// <summary>
        /// Per-step working values, zeroed by ResetStep. _v is the pour or heat level (0 to 1) and
        /// _t the seconds spent on the step. _ang is the radians stirred, _inBand the seconds
        /// inside the heat band, and _hot the seconds spent too hot. _marker, _zone and _dir drive
        /// the timing bar, _pressSum adds up press scores, and _shake is total horizontal mouse
        /// travel in panel units.
        /// </summary>
        private static float _v, _t, _ang, _inBand, _hot, _marker, _zone, _dir = 1f, _pressSum, _shake;
        private static float _doneAt = -1f;       // time the current step scored
        private static float _released = -1;      // pour: when the mouse came up off the line
        private static float _lastAng = float.NaN;
        private static float _lastX = float.NaN;
        private static float _stirIn, _stirAll;    // stir: seconds turning at a sensible pace, all of it
        private static float _shakeRecent;         // shake: recent mouse speed
        private static bool _devFreeze;            // dev dump: hold the step where it is
        private static int _hits, _misses, _presses;
        /// <summary>
        /// Rig parts that UpdateRig animates one by one. KillRig clears the lists along with the
        /// rig.
        /// </summary>
        private static readonly System.Collections.Generic.List<Transform> _flames = new System.Collections.Generic.List<Transform>();
        private static readonly System.Collections.Generic.List<Transform> _bubbles = new System.Collections.Generic.List<Transform>();
        private static Vector2 _target2;
        /// <summary>
        /// The last frame StepsTick ran on, used to skip a second call in the same frame.
        /// </summary>
        private static int _tickFrame = -1;
        private static System.Random _rng = new System.Random();

        /// <summary>
        /// Run before every step so no value from the previous step carries over. The timing zone
        /// starts at a random spot between 0.2 and 0.8.
        /// </summary>
        private static void ResetStep()
        {
            _v = 0f; _t = 0; _ang = 0; _inBand = 0; _hot = 0; _marker = 0; _dir = 1;
            _pressSum = 0; _shake = 0; _doneAt = -1; _released = -1; _lastAng = float.NaN; _lastX = float.NaN;
            _stirIn = 0; _stirAll = 0; _hits = 0; _misses = 0; _presses = 0; _poured = false;
            _zone = 0.2f + (float)_rng.NextDouble() * 0.6f;
            NewTarget();
        }

        /// <summary>
        /// Panel-unit rectangle for the work area; StepsTick checks the mouse against it.
        /// </summary>
        private static readonly Rect Area = new Rect(404f, 150f, 808f, 600f);
        private static readonly Color Glass = new Color(0.78f, 0.84f, 0.9f, 0.55f);
        private static readonly Color Well = new Color(0.17f, 0.18f, 0.2f);

        /// <summary>
        /// Picks a random point in panel units, x from 470 to 1150 and y from 250 to 680.
        /// </summary>
        private static void NewTarget()
        {
            _target2 = new Vector2(470f + (float)_rng.NextDouble() * 680f, 250f + (float)_rng.NextDouble() * 430f);
        }

        /// <summary>
        /// Only the first score for a step counts: once _doneAt is set, later calls return. Scores
        /// are clamped to 0 to 1, and without a message 0.7 reads "Good." and 0.3 reads "Sloppy.".
        /// </summary>
        private static void StepDone(float score, string msg = null)
        {
            if (_doneAt >= 0) return;
            _score[_si] = Mathf.Clamp01(score);
            _doneAt = Time.unscaledTime;
            _stepMsg = msg ?? (score >= 0.85f ? "Perfect." : score >= 0.6f ? "Good." : score >= 0.4f ? "Okay." : "Sloppy.");
        }

        /// <summary>
        /// Nothing is taken from the pockets before FinishSteps, so stopping only has to tear the
        /// run down.
        /// </summary>
        private static void CancelSteps()
        {
            StepsCleanup();
            Toast("Stopped. Nothing was used.");
        }

        /// <summary>
        /// The run's state is copied into locals first, because StepsCleanup nulls it.
        /// </summary>
        private static void FinishSteps()
        {
            LabStations.Station st = _gSt; RecipeSpec r = _gR; int recipe = _gRecipe, n = _gN;
            float[] sc = _score; bool burnt = _burnt;
            StepsCleanup();
            // If the station went away during cleanup, nothing is loaded.
            if (st == null) return;
            // Quality shift: a good run pushes one step up, a poor one one
            // step down, a burnt one two steps down.
            float avg = 0f; foreach (float x in sc) avg += x; avg /= Mathf.Max(1, sc.Length);
            // An average of 0.9 gives +1, 0.5 gives 0 and 0.3 gives -1. A burnt run is -2 whatever
            // its average.
            int shift = burnt ? -2 : avg >= 0.85f ? 1 : avg < 0.45f ? -1 : 0;
            string food = "";
            // One bag of fertilizer, spent now, nudges the quality up one
            // further. Only if there is one in the pockets, so it is never
            // required.
            string fed = IsGrow(st.Spec) ? FirstHave("pgr", "fertilizer") : null;
            // A held feed bag adds one more step, so a clean run plus feed gives +2.
            if (fed != null) shift += 1;
            // StepShift is set only for the length of this Load call, and the finally resets it to
            // 0 even if Load throws, so later loads are not shifted.
            StepShift = shift;
            int made;
            try { made = LabStations.Load(st, recipe, n); }
            finally { StepShift = 0; }
            // Load may find the pockets short by now. Then nothing loads and no feed bag is spent.
            if (made <= 0) { Toast("Not enough in your pockets for a batch."); return; }
            if (fed != null)
            {
                // The bag is removed only after a batch was actually loaded. A failure to remove
                // it is swallowed, and the toast then does not mention feeding.
                try { LabInv.Inv.RemoveAmountOfItem(fed, 1); food = ", fed with " + LabInv.ItemName(fed); } catch { }
            }
            // The verdict is picked from the burnt flag first, then the shift: 2 or more, exactly
            // 1, below 0, otherwise 0.
            string verdict = burnt ? "Burnt it: quality down two steps." : shift >= 2 ? "Great work: quality up two steps." : shift == 1 ? "Clean work: quality up a step." : shift < 0 ? "Sloppy: quality down a step." : "Decent work: normal quality.";
            Toast(verdict + $" Loaded {made} batch{(made == 1 ? "" : "es")} of {r.Name}{food}.");
        }

        /// <summary>
        /// Becomes true once the mouse has been held during a pour step, so grading only starts
        /// after a real pour.
        /// </summary>
        private static bool _poured;

        // Mouse position on the panel, in panel units.
        private static Vector2 MouseV()
        {
            // The inverse of R: screen pixels back to panel units, with the scale floored so it
            // never divides by zero.
            Vector2 m = ZenroLix.Ui.MousePos;
            return new Vector2((m.x - _ox) / Mathf.Max(0.01f, _s), (m.y - _oy) / Mathf.Max(0.01f, _s));
        }

        // The liquid colour for the thing being worked: soil, water, sugar
        // or the product itself, from the step's text and the product title.
        private static Color Liquid(Step st)
        {
            // The step title is checked first, then the product title. The first substring that
            // matches picks the colour, and the last line is the fallback.
            string a = st.T.ToLowerInvariant();
            if (a.Contains("soil")) return new Color(0.33f, 0.22f, 0.14f);
            if (a.Contains("water")) return new Color(0.3f, 0.55f, 0.9f);
            if (a.Contains("sugar")) return new Color(0.93f, 0.92f, 0.88f);
            string p = (LabHost.Def?.Title ?? "").ToLowerInvariant();
            if (p.Contains("lsd")) return new Color(0.62f, 0.45f, 0.92f);
            if (p.Contains("dmt")) return new Color(0.95f, 0.76f, 0.36f);
            if (p.Contains("angel")) return new Color(0.86f, 0.87f, 0.95f);
            if (p.Contains("poppy")) return new Color(0.36f, 0.2f, 0.1f);
            if (p.Contains("tobacco")) return new Color(0.58f, 0.4f, 0.2f);
            if (p.Contains("pill")) return new Color(0.55f, 0.75f, 0.95f);
            if (p.Contains("roll")) return new Color(0.42f, 0.6f, 0.26f);
            if (p.Contains("vape")) return new Color(0.95f, 0.7f, 0.22f);
            if (p.Contains("edible")) return new Color(0.48f, 0.3f, 0.16f);
            if (p.Contains("brew")) return new Color(0.86f, 0.56f, 0.16f);
            return new Color(0.4f, 0.6f, 0.9f);
        }

        /// <summary>
        /// Each frame it advances the current step: it builds or animates the rig, handles Stop and
        /// a vanished station, waits out the score pause, and then scores input by step kind.
        /// </summary>
        private static void StepsTick()
        {
            // Called from both Update and the draw pass; run once a frame so
            // one click is never counted twice.
            if (_tickFrame == Time.frameCount) return;
            _tickFrame = Time.frameCount;
            // The rig is built and animated even while frozen, so a frozen step is still shown in
            // the room.
            UpdateRig();
            if (_devFreeze) return;
            // Escape here stops the run, not the screen; the panel stays open afterwards.
            if (ZenroLix.InputUtil.RawDown(KeyCode.Escape)) { CancelSteps(); return; }
            // If the station disappears mid-run, the run is dropped without loading anything.
            if (_gSt?.P?.Go == null) { StepsCleanup(); return; }
            // Capped at 0.1 s so a frame hitch cannot jump a pour over its line or a heat step
            // past its limit.
            float dt = Mathf.Min(0.1f, Time.unscaledDeltaTime);

            // Score panel up for a moment, then on to the next step.
            if (_doneAt >= 0)
            {
                // The verdict stays up for 0.9 s before the next step is built.
                if (Time.unscaledTime - _doneAt > 0.9f)
                {
                    _si++;
                    // Moving past the last step ends the run and loads the batches.
                    if (_si >= _steps.Count) { FinishSteps(); return; }
                    ResetStep(); _stepMsg = null;
                }
                return;
            }

            Step st = _steps[_si];
            // down is the button held this frame; clicked is true only on the frame it went down.
            bool down = ZenroLix.InputUtil.MouseHeld(0);
            bool clicked = ZenroLix.InputUtil.MouseDown(0);
            Vector2 mp = MouseV();
            bool inArea = Area.Contains(mp);
            _t += dt;

            switch (st.K)
            {
                case SK.Pour:
                    // Hold to pour, let go to set it down. Overfilling fails.
                    if (down)
                    {
                        // The pour speeds up as it fills: the rate is 0.22 + 0.12 x level per
                        // second. From empty, 0.5 takes about 2 s and overflow at 1 about 3.6 s.
                        _v += dt * (0.22f + _v * 0.12f);
                        _poured = true;
                        // Pressing again restarts the settle timer, so pouring can be done in
                        // several short bursts.
                        _released = -1f;
                    }
                    else if (_poured)
                    {
                        // Give the surface a moment to settle, then score it.
                        if (_released < 0f) _released = Time.unscaledTime;
                        else if (Time.unscaledTime - _released > 0.6f) Grade(st);
                    }
                    // Reaching the top ends the step at 0.1, whether or not the mouse is still
                    // held.
                    if (_v >= 1f) { _v = 1f; StepDone(0.1f, "It overflowed."); return; }
                    break;

                case SK.Stir:
                    // Move the mouse in circles over the dish, at a steady pace
                    if (_pot != null)
                    {
                        // Projects the mouse ray onto a flat plane at the dish surface, then
                        // limits the point to 0.09 units from the centre.
                        Ray sr = MouseRay();
                        Plane pl = new Plane(Vector3.up, _work + Vector3.up * 0.16f);
                        if (pl.Raycast(sr, out float sd))
                        {
                            Vector3 w = sr.GetPoint(sd);
                            // The dish is small, so the spoon keeps to it
                            Vector3 c = _work + Vector3.up * 0.16f;
                            // Points within 0.025 of the centre reset the reference angle, because
                            // the angle there is too unstable to measure.
                            Vector3 o = w - c; o.y = 0f;
                            if (o.magnitude > 0.09f) o = o.normalized * 0.09f;
                            _spoonAt = c + o;
                            if (o.magnitude > 0.025f)
                            {
                                float ang = Mathf.Atan2(o.z, o.x);
                                if (!float.IsNaN(_lastAng))
                                {
                                    // The signed smallest angle change since the last frame, in
                                    // radians. Jumps of 1.5 rad or more in one frame are not
                                    // counted.
                                    float d = Mathf.DeltaAngle(_lastAng * Mathf.Rad2Deg, ang * Mathf.Rad2Deg) * Mathf.Deg2Rad;
                                    float rate = Mathf.Abs(d) / Mathf.Max(0.001f, dt);
                                    if (Mathf.Abs(d) < 1.5f)
                                    {
                                        _ang += Mathf.Abs(d);
                                        // Time turning faster than 0.5 rad/s counts toward the
                                        // total. Of that, time between 2 and 11 rad/s counts as
                                        // good pace.
                                        if (rate > 0.5f)
                                        {
                                            _stirAll += dt;
                                            if (rate >= 2f && rate <= 11f) _stirIn += dt;
                                        }
                                    }
                                }
                                _lastAng = ang;
                            }
                            else _lastAng = float.NaN;
                        }
                    }
                    // Needs A full turns; 4 rounds is about 25.1 rad. With half the time at good
                    // pace the score is 0.35 + 0.65 x 0.5 = 0.675, and with no timed turning it is
                    // 1.
                    if (_ang >= st.A * Mathf.PI * 2f)
                        StepDone(_stirAll > 0 ? 0.35f + 0.65f * (_stirIn / _stirAll) : 1f);
                    break;

                case SK.Heat:
                    {
                        // The hold length comes from the hint and falls back to 8 s if parsing
                        // fails.
                        float want = 8f;
                        try { want = float.Parse(st.H.Substring(st.H.LastIndexOf('|') + 1), System.Globalization.CultureInfo.InvariantCulture); } catch { }
                        // Perlin noise from -0.5 to 0.5 drifts the level, so it cannot simply be
                        // held still.
                        float wobble = Mathf.PerlinNoise(Time.unscaledTime * 0.7f, 3.3f) - 0.5f;
                        // Holding raises the level by 0.38 a second; letting go lowers it by 0.26.
                        _v += dt * (down ? 0.38f : -0.26f) + wobble * dt * 0.18f;
                        _v = Mathf.Clamp01(_v);
                        // The first 1.5 s is not scored, leaving time to bring the level up.
                        if (_t > 1.5f && _v >= st.A && _v <= st.B) _inBand += dt;
                        // Spending 1.2 s above 0.94 burns the run. Time below 0.94 drains this
                        // counter at the same rate, so short peaks are forgiven.
                        if (_v > 0.94f) { _hot += dt; if (_hot > 1.2f) { _burnt = true; StepDone(0f, "Burnt it!"); } }
                        else _hot = Mathf.Max(0, _hot - dt);
                        // The step lasts the hold length plus 1.5 s. 6 s in the band out of 8
                        // scores 0.75.
                        if (_t >= want + 1.5f) { StepDone(_inBand / want); return; }
                        break;
                    }

                case SK.Click:
                    if (clicked)
                    {
                        bool hit = false;
                        try
                        {
                            // Casts through every collider, triggers included, up to 4 units. Only
                            // the current target sphere counts; it keeps its collider because Prim
                            // is called with keepCol.
                            foreach (var hi in Physics.RaycastAll(MouseRay(), 4f, ~0, QueryTriggerInteraction.Collide))
                                if (_target != null && hi.transform == _target) { hit = true; break; }
                        }
                        catch { }
                        // A hit spawns the next target until the count is reached, then removes
                        // the last one.
                        if (hit) { _hits++; if (_hits < (int)st.A) NewTarget3D(st); else if (_target != null) { UnityEngine.Object.Destroy(_target.gameObject); _target = null; } }
                        else _misses++;
                    }
                    // Accuracy times speed, plus 0.15. Five hits, one miss and 6 s give 5/5.6 =
                    // 0.89 times (1.25 - 6/10) = 0.65, which is 0.58; adding 0.15 gives 0.73.
                    if (_hits >= (int)st.A) { StepDone(Mathf.Clamp01(_hits / (float)(_hits + _misses * 0.6f)) * Mathf.Clamp01(1.25f - _t / (st.A * 1.6f + 2f)) + 0.15f); return; }
                    break;

                case SK.Time:
                    // The marker bounces between 0 and 1 at 0.95 a second.
                    _marker += _dir * dt * 0.95f;
                    if (_marker > 1f) { _marker = 1; _dir = -1; }
                    else if (_marker < 0f) { _marker = 0; _dir = 1; }
                    if (clicked)
                    {
                        float d = Mathf.Abs(_marker - _zone);
                        // Within 0.06 of the zone scores 1, falling to 0 at 0.36 away. For
                        // example, 0.21 away scores 0.5.
                        _pressSum += Mathf.Clamp01(1f - Mathf.Max(0, d - 0.06f) / 0.3f);
                        _presses++;
                        // Every press moves the zone to a new random spot between 0.15 and 0.85.
                        _zone = 0.15f + (float)_rng.NextDouble() * 0.7f;
                        // The step's score is the average over all presses.
                        if (_presses >= (int)st.A) { StepDone(_pressSum / _presses); return; }
                    }
                    break;

                case SK.Shake:
                    // Skips the first frame, since there is no previous x to measure from.
                    if (!float.IsNaN(_lastX))
                    {
                        // Adds up horizontal movement in panel units, while the smoothed speed
                        // drives how hard the jar sways.
                        float mv = Mathf.Abs(mp.x - _lastX);
                        _shake += mv;
                        // Recent movement, which drives how hard the jar sways.
                        _shakeRecent = Mathf.Lerp(_shakeRecent, (mv / Mathf.Max(0.001f, dt)) * 0.02f, 0.3f);
                    }
                    _lastX = mp.x;
                    // Finishes at 5200 units of travel. Finishing in 4.5 s scores 0.8 + 0.2 = 1.0;
                    // finishing in 9 s scores 0.3 + 0.2 = 0.5.
                    if (_shake >= 5200f) StepDone(Mathf.Clamp01(1.3f - _t / 9f) + 0.2f);
                    break;
            }
        }

        private static void Grade(Step step)
        {
            // Full marks within 0.025 of the line, falling to 0 at 0.245 away. A line of 0.7
            // poured to 0.8 scores about 0.66.
            float err = Mathf.Abs(_v - step.A);
            StepDone(Mathf.Clamp01(1f - Mathf.Max(0, err - 0.025f) / 0.22f));
        }

        // ==================================================================
        //  The in-game rig: a 3D scene set up at the station's work spot,
        //  so the exercise happens in the room. The camera is pulled round
        //  to face the work while it is on.
        // ==================================================================
        private static GameObject _rig;
        /// <summary>
        /// Parts of the current rig. Each kind sets only the ones it uses, and the rest stay null.
        /// </summary>
        private static Transform _vessel, _fill, _src, _stream, _line, _spoon, _flame, _tube, _merc, _bandT, _slider, _zoneT, _jar, _target, _pot, _surface;
        /// <summary>
        /// The step index the rig was built for. -1 forces a rebuild on the next tick.
        /// </summary>
        private static int _rigFor = -1;
        /// <summary>
        /// _work is the point on the station surface where the rig sits; _fwd is level and points
        /// toward the viewer; _right is at right angles to both.
        /// </summary>
        private static Vector3 _work, _fwd, _right;
        private static float _top;
        /// <summary>
        /// True only after a camera override succeeded, which tells CamOff whether there is
        /// anything to undo.
        /// </summary>
        private static bool _camOn;
        /// <summary>
        /// Where the spoon sits, set by the stir scoring and read by UpdateRig.
        /// </summary>
        private static Vector3 _spoonAt;
        /// <summary>
        /// The transparent glass material, built once and then reused.
        /// </summary>
        private static Material _glassM;

        /// <summary>
        /// The id is made from the key and the colour, so the same key and colour always ask for
        /// the same id. It returns null on failure, and Prim then leaves the primitive's default
        /// material.
        /// </summary>
        private static Material Mt(string k, Color c, float met = 0.1f, float sm = 0.5f)
        {
            string id = "ws_steps_" + k + "_" + ColorUtility.ToHtmlStringRGBA(c);
            try { return ElleFen.FortifyApi.Mat(id, c, met, sm); } catch { return null; }
        }
        /// <summary>
        /// Copies an opaque material and switches it to alpha-blended transparency, with no depth
        /// writes and render queue 3000. If the source cannot be made, it returns null and BuildRig
        /// falls back to an opaque glass.
        /// </summary>
        private static Material GlassM()
        {
            if (_glassM != null) return _glassM;
            // Build a see-through material from an opaque Fortify one.
            Material src = Mt("glass_t", new Color(0.8f, 0.88f, 0.95f), 0.1f, 0.95f);
            if (src == null) return null;
            Material m = new Material(src);
            try
            {
                if (m.HasProperty("_Surface")) m.SetFloat("_Surface", 1f);
                m.SetOverrideTag("RenderType", "Transparent");
                m.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
                m.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                m.SetInt("_ZWrite", 0);
                m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
                m.renderQueue = 3000;
                Color c = new Color(0.8f, 0.88f, 0.95f, 0.22f);
                if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", c);
                if (m.HasProperty("_Color")) m.SetColor("_Color", c);
            }
            catch { }
            _glassM = m; return m;
        }
        /// <summary>
        /// Falls back to a plain material of the same colour if the glow material cannot be made.
        /// </summary>
        private static Material Gl(string k, Color c)
        {
            try { return ElleFen.FortifyApi.Glow("ws_steps_glow_" + k + "_" + ColorUtility.ToHtmlStringRGBA(c), c); }
            catch { return Mt(k, c); }
        }

        /// <summary>
        /// Creates a named primitive under the rig, keeping its world position, facing _fwd unless
        /// a rotation is given, with shadows off. Colliders are removed unless asked for, so rig
        /// parts do not get in the way of clicks. _rig must exist before this is called.
        /// </summary>
        private static Transform Prim(PrimitiveType t, Vector3 pos, Vector3 scale, Material m, bool keepCol = false, Quaternion? rot = null)
        {
            GameObject g = GameObject.CreatePrimitive(t);
            g.name = "WS_Step";
            if (!keepCol) { var c = g.GetComponent<Collider>(); if (c != null) UnityEngine.Object.Destroy(c); }
            g.transform.SetParent(_rig.transform, true);
            g.transform.position = pos;
            g.transform.rotation = rot ?? Quaternion.LookRotation(_fwd, Vector3.up);
            g.transform.localScale = scale;
            Renderer r = g.GetComponent<Renderer>();
            if (r != null) { if (m != null) r.sharedMaterial = m; r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; }
            return g.transform;
        }

        // Where the work happens: just in front of the machine, standing on
        // top of it. Not flung around the room like a prop.
        private static void Place(LabStations.Station st)
        {
            // Builds bounds from the station's enabled renderers, skipping rig parts. With none,
            // it is a zero-size box at the station's position.
            GameObject host = st.P.Go;
            Bounds b = new Bounds(host.transform.position, Vector3.zero);
            bool any = false;
            foreach (Renderer r in host.GetComponentsInChildren<Renderer>())
            {
                if (r == null || !r.enabled || r.name == "WS_Step") continue;
                if (!any) { b = r.bounds; any = true; }
                else b.Encapsulate(r.bounds);
            }
            // Faces the rig toward the main camera, else the local player, else 2 units ahead of
            // the station.
            Vector3 toward = host.transform.position + host.transform.forward * 2f;
            try
            {
                Camera c = Camera.main;
                if (c != null) toward = c.transform.position;
                else
                {
                    var player = Il2CppScheduleOne.PlayerScripts.Player.Local;
                    if (player != null) toward = player.transform.position;
                }
            }
            catch { }
            // Flattened to the ground plane. If the viewer is within 0.1 units of the centre
            // horizontally, the station's own forward is used.
            _fwd = toward - b.center; _fwd.y = 0;
            if (_fwd.sqrMagnitude < 0.01f) _fwd = host.transform.forward;
            _fwd.Normalize();
            _right = Vector3.Cross(Vector3.up, _fwd);

            // Start just inside the machine, on the side facing the player.
            float ext = Mathf.Abs(Vector3.Dot(b.extents, new Vector3(Mathf.Abs(_fwd.x), 0, Mathf.Abs(_fwd.z))));
            // ext is the half-depth of the bounds along _fwd. With extents (0.5, y, 0.3) facing
            // +x, ext is 0.5 and the point sits 0.3 in from the front face.
            Vector3 at = new Vector3(b.center.x, 0f, b.center.z) + _fwd * Mathf.Max(0.05f, ext - 0.2f);
            _top = float.NaN;
            try
            {
                // Top-down ray: the highest flat surface is the tray,
                // platform or hopper top the work should sit on.
                foreach (RaycastHit hi in Physics.RaycastAll(new Vector3(at.x, b.max.y + 0.5f, at.z), Vector3.down, b.size.y + 1f, ~0, QueryTriggerInteraction.Ignore))
                {
                    // Keeps only this station's colliders, below 1.3 above its base, with
                    // upward-facing normals, and takes the highest of those.
                    if (hi.collider == null) continue;
                    if (!hi.collider.transform.IsChildOf(host.transform)) continue;
                    if (hi.point.y > b.min.y + 1.3f) continue;        // not the roof
                    if (hi.normal.y < 0.7f) continue;                  // a side, not a face
                    if (float.IsNaN(_top) || hi.point.y > _top) _top = hi.point.y;
                }
            }
            catch { }
            // No surface, or one within 0.25 of the base, puts the work 0.9 above the base and
            // 0.25 beyond the front face.
            if (float.IsNaN(_top) || _top < b.min.y + 0.25f)
            {
                _top = b.min.y + 0.9f;                                 // no surface found: bench height, in front
                at = new Vector3(b.center.x, 0f, b.center.z) + _fwd * (ext + 0.25f);
            }
            _work = new Vector3(at.x, _top, at.z);
        }

        // ------------------------------------------------------------------
        //  The camera: set in front of and above the work, looking down
        //  at it.
        // ------------------------------------------------------------------
        private static void CamOn()
        {
            // The camera aims 0.1 above the work surface.
            Vector3 dish = _work + Vector3.up * 0.1f;

            // Anchor up and out in front of the work, aiming at it. If
            // anything solid sits between the work and the anchor, the
            // anchor is pulled in to just in front of it.
            Vector3 at = _work + _fwd * 0.8f + Vector3.up * 0.55f;
            // The first guess is 0.8 forward and 0.55 up from the work.
            try
            {
                Vector3 to = at - dish;
                float reach = to.magnitude;
                // Cast from just over the work, so the thing being worked on
                // never counts against the camera.
                Vector3 start = dish + to / reach * 0.25f;
                // Skips the station itself and anything under a root named with a "Player" prefix.
                // Any other hit pulls the camera in to 0.08 short of it, but never closer than
                // 0.45: a block at 0.6 leaves 0.52.
                foreach (RaycastHit hi in Physics.RaycastAll(start, to / reach, reach - 0.25f, ~0, QueryTriggerInteraction.Ignore))
                {
                    if (hi.collider == null) continue;
                    // The station being worked never blocks the camera.
                    if (_gSt?.P?.Go != null && hi.collider.transform.IsChildOf(_gSt.P.Go.transform)) continue;
                    string rootName = hi.collider.transform.root.name ?? "";
                    if (rootName.StartsWith("Player")) continue;
                    float keep = Vector3.Distance(dish, hi.point) - 0.08f;
                    if (keep < reach) reach = Mathf.Max(0.45f, keep);
                }
                // The final position lies on the same line, at the shortened distance.
                at = dish + to / to.magnitude * reach;
            }
            catch { }
            Quaternion rot = Quaternion.LookRotation(dish - at, Vector3.up);

            try
            {
                var cam = S1DataTypes.PlayerSingleton<Il2CppScheduleOne.PlayerScripts.PlayerCamera>.Instance;
                if (cam == null) return;
                // Blends to the new view and a 58 field of view over 0.4 s, and turns mouse look
                // off. _camOn is set only if all of this succeeded.
                cam.OverrideTransform(at, rot, 0.4f, false);
                cam.OverrideFOV(58f, 0.4f);
                cam.SetCanLook(false);
                _camOn = true;
            }
            catch { }
        }

        /// <summary>
        /// The flag is cleared before the calls, so a second call does nothing even if the first
        /// one threw.
        /// </summary>
        private static void CamOff()
        {
            if (!_camOn) return;
            _camOn = false;
            try
            {
                var cam = S1DataTypes.PlayerSingleton<Il2CppScheduleOne.PlayerScripts.PlayerCamera>.Instance;
                if (cam == null) return;
                // Both overrides are released over the same 0.4 s that CamOn blended in.
                cam.StopTransformOverride(0.4f, true, true);
                cam.StopFOVOverride(0.4f);
            }
            catch { }
        }

        /// <summary>
        /// Destroying the root removes every part. All references are nulled so UpdateRig never
        /// touches destroyed objects, and _rigFor is reset to force a rebuild.
        /// </summary>
        private static void KillRig()
        {
            if (_rig != null) { try { UnityEngine.Object.Destroy(_rig); } catch { } }
            _rig = null; _rigFor = -1;
            _flames.Clear(); _bubbles.Clear();
            _surface = null; _pot = null; _target = null; _jar = null; _zoneT = null; _slider = null; _bandT = null;
            _merc = null; _tube = null; _flame = null; _spoon = null; _line = null; _stream = null; _src = null; _fill = null; _vessel = null;
        }

        /// <summary>
        /// Ends a run from any path: finish, stop, vanished station or screen close. Repeated calls
        /// find nothing left to undo.
        /// </summary>
        internal static void StepsCleanup()
        {
            KillRig();
            CamOff();
            _steps = null; _gSt = null;
            // Winding the steps down must never leave them frozen: the
            // freeze guard lives in StepsTick(), so the cleanup drops it too.
            _devFreeze = false;
        }
        /// <summary>
        /// Set by BuildRig for planter pours, so UpdateRig grows a flat slab instead of a cylinder
        /// in a jar.
        /// </summary>
        private static bool _bedPour;   // a planter, not a container: pour in line, not on top

        /// <summary>
        /// A new rig is built for every step. The old one is removed first, and Place recomputes
        /// the work spot in case the viewer has moved.
        /// </summary>
        private static void BuildRig(Step step)
        {
            KillRig();
            if (_gSt?.P?.Go == null) return;
            Place(_gSt);
            _rig = new GameObject("WS_LabStepsRig");

            Color liq = Liquid(step);
            Material glass = GlassM() ?? Mt("glass", new Color(0.82f, 0.88f, 0.92f), 0.2f, 0.95f);
            Material steel = Mt("steel", new Color(0.55f, 0.57f, 0.6f), 0.85f, 0.6f);
            Material dark = Mt("dark", new Color(0.12f, 0.12f, 0.13f), 0.4f, 0.4f);
            Material liqm = Mt("liq", liq, 0.05f, 0.85f);
            Vector3 at = _work;

            switch (step.K)
            {
                case SK.Pour:
                case SK.Shake:
                    // A planter pour fills a flat slab inside four thin glowing bars that mark the
                    // target level.
                    if (step.K == SK.Pour && IsGrow(_gSt.Spec))
                    {
                        // Planting: pour soil or water inside the planter, to
                        // a line, not on top of it.
                        _bedPour = true;
                        _fill = Prim(PrimitiveType.Cube, at + Vector3.up * 0.01f, new Vector3(0.5f, 0.002f, 0.3f), liqm);
                        // The line height is 0.01 + 0.12 x A. A line of 0.82 sits about 0.108
                        // above the surface, the same height the slab reaches at that level in
                        // UpdateRig.
                        float want = 0.01f + 0.12f * step.A;
                        Material lm = Gl("line", new Color(0.3f, 1f, 0.45f));
                        Prim(PrimitiveType.Cube, at + Vector3.up * want + _fwd * 0.15f, new Vector3(0.52f, 0.006f, 0.006f), lm);
                        Prim(PrimitiveType.Cube, at + Vector3.up * want - _fwd * 0.15f, new Vector3(0.52f, 0.006f, 0.006f), lm);
                        Prim(PrimitiveType.Cube, at + Vector3.up * want + _right * 0.26f, new Vector3(0.006f, 0.006f, 0.3f), lm);
                        Prim(PrimitiveType.Cube, at + Vector3.up * want - _right * 0.26f, new Vector3(0.006f, 0.006f, 0.3f), lm);
                        // The pour comes in over the line from above: a can
                        // for water, a bag for soil.
                        bool bag = step.T.ToLowerInvariant().Contains("water");
                        // Water steps get a cylinder can; any other planter pour gets a cube bag.
                        // Both hang above and to the right of the work.
                        _src = Prim(bag ? PrimitiveType.Cylinder : PrimitiveType.Cube, at + Vector3.up * 0.42f + _right * 0.13f,
                            bag ? new Vector3(0.1f, 0.08f, 0.1f) : new Vector3(0.14f, 0.2f, 0.07f),
                            bag ? Mt("can", new Color(0.25f, 0.55f, 0.3f), 0.4f, 0.6f) : Mt("bag", new Color(0.45f, 0.33f, 0.2f), 0.1f, 0.5f));
                        // The stream is hidden until the mouse is held.
                        _stream = Prim(PrimitiveType.Cylinder, at + Vector3.up * 0.3f, new Vector3(0.018f, 0.1f, 0.018f), liqm);
                        _stream.gameObject.SetActive(false);
                    }
                    else
                    {
                        _bedPour = false;
                        // A jar on the bench with a level line, liquid filling
                        _vessel = Prim(PrimitiveType.Cylinder, at + Vector3.up * 0.14f, new Vector3(0.17f, 0.14f, 0.17f), glass);
                        // A steel base under a glass cylinder. The fill starts almost flat and
                        // grows in UpdateRig.
                        Prim(PrimitiveType.Cylinder, at + Vector3.up * 0.004f, new Vector3(0.18f, 0.004f, 0.18f), steel);
                        _fill = Prim(PrimitiveType.Cylinder, at + Vector3.up * 0.01f, new Vector3(0.155f, 0.001f, 0.155f), liqm);
                        if (step.K == SK.Pour)
                        {
                            // The line height is 0.01 + 0.27 x A, matching how high the fill rises
                            // at level A; a line of 0.7 sits at about 0.2.
                            _line = Prim(PrimitiveType.Cylinder, at + Vector3.up * (0.01f + 0.27f * step.A), new Vector3(0.2f, 0.003f, 0.2f), Gl("line", new Color(0.3f, 1f, 0.45f)));
                            // A bag for soil, a bottle for the rest, pouring
                            // in over the line
                            bool soil = step.T.ToLowerInvariant().Contains("soil");
                            // Soil comes from a cube bag; anything else comes from a bottle tinted
                            // lighter than the liquid.
                            _src = Prim(soil ? PrimitiveType.Cube : PrimitiveType.Cylinder, at + Vector3.up * 0.42f + _right * 0.13f,
                                soil ? new Vector3(0.14f, 0.2f, 0.07f) : new Vector3(0.07f, 0.1f, 0.07f),
                                soil ? Mt("bag", new Color(0.45f, 0.33f, 0.2f), 0.1f, 0.5f) : Mt("bottle", Color.Lerp(liq, Color.white, 0.3f), 0.1f, 0.9f));
                            _stream = Prim(PrimitiveType.Cylinder, at + Vector3.up * 0.3f, new Vector3(0.018f, 0.1f, 0.018f), liqm);
                            _stream.gameObject.SetActive(false);
                        }
                        else
                        {
                            // For shaking, the jar gets a dark lid, and the lid and liquid are
                            // parented to it so they sway together.
                            _jar = _vessel;
                            Prim(PrimitiveType.Cylinder, at + Vector3.up * 0.3f, new Vector3(0.12f, 0.02f, 0.12f), dark).SetParent(_jar, true);
                            _fill.SetParent(_jar, true);
                        }
                    }
                    break;
                case SK.Stir:
                case SK.Heat:
                    // A dish of the material at the machine, with a burner
                    _pot = Prim(PrimitiveType.Cylinder, at + Vector3.up * 0.08f, new Vector3(0.24f, 0.08f, 0.24f), steel);
                    // Stir and heat share the dish and its liquid surface.
                    _surface = Prim(PrimitiveType.Cylinder, at + Vector3.up * 0.155f, new Vector3(0.215f, 0.01f, 0.215f), liqm);
                    if (step.K == SK.Stir)
                    {
                        _spoon = Prim(PrimitiveType.Cylinder, at + Vector3.up * 0.3f, new Vector3(0.018f, 0.16f, 0.018f), Mt("wood", new Color(0.6f, 0.45f, 0.28f), 0.1f, 0.5f));
                        // The spoon starts just off the dish centre, and the stir scoring moves it
                        // from there.
                        _spoonAt = at + Vector3.up * 0.16f + _right * 0.06f;  // starts over the dish
                    }
                    else
                    {
                        // Heat adds a burner plate with six flames spaced evenly in a ring of
                        // radius 0.075.
                        Prim(PrimitiveType.Cylinder, at - Vector3.up * 0.01f, new Vector3(0.27f, 0.015f, 0.27f), dark);
                        for (int i = 0; i < 6; i++)
                        {
                            float a = i / 6f * Mathf.PI * 2f;
                            Vector3 p = at + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * 0.075f + Vector3.up * 0.01f;
                            _flames.Add(Prim(PrimitiveType.Capsule, p, new Vector3(0.03f, 0.03f, 0.03f), Gl("flame", new Color(1f, 0.55f, 0.15f))));
                        }
                        // thermometer in one corner of the bench, not in the dish
                        Vector3 tp = at + _right * 0.3f + Vector3.up * 0.2f;
                        // The thermometer stands 0.3 to the right. Its tube runs from 0.2 below to
                        // 0.2 above its centre.
                        _tube = Prim(PrimitiveType.Cylinder, tp, new Vector3(0.035f, 0.2f, 0.035f), glass);
                        // The green band maps A to B onto the tube. A band of 0.45 to 0.64 is
                        // centred about 0.018 above the middle and is 0.076 tall.
                        _bandT = Prim(PrimitiveType.Cylinder, tp + Vector3.up * (-0.2f + 0.4f * (step.A + step.B) * 0.5f), new Vector3(0.05f, 0.2f * (step.B - step.A), 0.05f), Gl("band", new Color(0.3f, 1f, 0.45f, 1f)));
                        // A red cap marks the top of the tube.
                        Prim(PrimitiveType.Cylinder, tp + Vector3.up * 0.19f, new Vector3(0.05f, 0.012f, 0.05f), Gl("hot", new Color(1f, 0.2f, 0.15f)));
                        // The mercury starts flat at the bottom of the tube; UpdateRig grows it
                        // with the heat.
                        _merc = Prim(PrimitiveType.Cylinder, tp - Vector3.up * 0.2f, new Vector3(0.02f, 0.001f, 0.02f), Gl("merc", new Color(0.95f, 0.25f, 0.2f)));
                        // Five bubbles are made hidden; UpdateRig shows them as the heat rises.
                        for (int i = 0; i < 5; i++)
                        {
                            var b = Prim(PrimitiveType.Sphere, at, Vector3.one * 0.02f, Mt("bub", Color.Lerp(liq, Color.white, 0.5f), 0.1f, 0.5f));
                            b.gameObject.SetActive(false); _bubbles.Add(b);
                        }
                    }
                    break;

                case SK.Click:
                    // A tray set back from the work, whose fill strip grows from the left as
                    // targets are hit.
                    _vessel = Prim(PrimitiveType.Cube, at + Vector3.up * 0.02f - _fwd * 0.12f, new Vector3(0.32f, 0.04f, 0.2f), steel);
                    _fill = Prim(PrimitiveType.Cube, at + Vector3.up * 0.042f - _fwd * 0.12f, new Vector3(0.001f, 0.004f, 0.18f), liqm);
                    // The first click target is placed as soon as the rig exists.
                    NewTarget3D(step);
                    break;

                case SK.Time:
                    // A bar with a glowing zone and a knobbed slider, both moved along _right by
                    // UpdateRig.
                    Prim(PrimitiveType.Cube, at + Vector3.up * 0.03f, new Vector3(0.5f, 0.03f, 0.05f), dark);
                    _zoneT = Prim(PrimitiveType.Cube, at + Vector3.up * 0.05f, new Vector3(0.07f, 0.012f, 0.06f), Gl("zone", new Color(0.3f, 1f, 0.45f)));
                    _slider = Prim(PrimitiveType.Cube, at + Vector3.up * 0.09f, new Vector3(0.03f, 0.1f, 0.07f), steel);
                    Prim(PrimitiveType.Cylinder, at + Vector3.up * 0.16f, new Vector3(0.05f, 0.02f, 0.05f), Mt("knob", new Color(0.8f, 0.15f, 0.12f), 0.1f, 0.5f)).SetParent(_slider, true);
                    break;
            }

            // Recording the step index stops UpdateRig from rebuilding every frame.
            _rigFor = _si;
        }

        /// <summary>
        /// Replaces the current target with one placed up to 0.22 either side and 0.02 to 0.16
        /// forward of the work. It keeps its collider so click raycasts can hit it.
        /// </summary>
        private static void NewTarget3D(Step step)
        {
            if (_rig == null) return;
            if (_target != null) { try { UnityEngine.Object.Destroy(_target.gameObject); } catch { } }
            Vector3 p = _work + _right * ((float)_rng.NextDouble() * 0.44f - 0.22f)
                + _fwd * ((float)_rng.NextDouble() * 0.14f + 0.02f) + Vector3.up * 0.03f;
            _target = Prim(PrimitiveType.Sphere, p, new Vector3(0.05f, 0.035f, 0.05f), Gl("target", Color.Lerp(Liquid(step), Color.white, 0.15f)), true);
        }
        /// <summary>
        /// Panel mouse coordinates run top-down while screen rays run bottom-up, so y is flipped.
        /// With no main camera, a placeholder ray is returned.
        /// </summary>
        private static UnityEngine.Ray MouseRay()
        {
            Vector2 m = ZenroLix.Ui.MousePos;
            Camera cam = Camera.main;
            if (cam == null) return new Ray(Vector3.zero, Vector3.forward);
            return cam.ScreenPointToRay(new Vector3(m.x, Screen.height - m.y, 0f));
        }

        /// <summary>
        /// Clamps the step index for the frame when _si has just passed the last step. It builds a
        /// rig when the step has changed, but turns the camera on only once per run.
        /// </summary>
        private static void UpdateRig()
        {
            if (!StepsActive) return;
            Step step = _steps[Mathf.Min(_si, _steps.Count - 1)];
            if (_rig == null || _rigFor != _si) { BuildRig(step); if (!_camOn) CamOn(); }
            if (_rig == null) return;

            Vector3 at = _work;
            float now = Time.unscaledTime;
            // Input stops driving the rig once the step is scored, so the pour source returns
            // upright during the verdict.
            bool down = ZenroLix.InputUtil.MouseHeld(0) && _doneAt < 0f;

            switch (step.K)
            {
                case SK.Pour:
                    // In a planter the pour climbs the inside of it from its
                    // floor, to the line; in a jar it pours in on top.
                    float rise = (_bedPour ? 0.12f : 0.27f) * Mathf.Clamp01(_v);
                    // rise equals the level times 0.12 in a planter or 0.27 in a jar, so at level
                    // A the fill top lands exactly on the line BuildRig drew.
                    if (_bedPour) { _fill.position = at + Vector3.up * (0.01f + rise * 0.5f); _fill.localScale = new Vector3(0.5f, Mathf.Max(0.002f, rise), 0.3f); }
                    else { _fill.position = at + Vector3.up * (0.01f + rise * 0.5f); _fill.localScale = new Vector3(0.155f, Mathf.Max(0.001f, rise * 0.5f), 0.155f); }
                    // The carton tips up and over to pour, and the stream
                    // runs from it down into the vessel only while down
                    float tip = down ? 115f : 15f;
                    // The source tips to 115 degrees while held and eases back to 15, turning at
                    // eight times the frame time each frame.
                    _src.rotation = Quaternion.Slerp(_src.rotation, Quaternion.AngleAxis(tip, _fwd) * Quaternion.LookRotation(_fwd, Vector3.up), Time.unscaledDeltaTime * 8f);
                    Vector3 mouth = _src.position + _src.up * 0.1f;
                    _stream.gameObject.SetActive(down);
                    // The stream reaches from the source's mouth height down to the liquid
                    // surface; the cylinder's scale is half its length.
                    if (down) { Vector3 surf = at + Vector3.up * (0.01f + rise); Vector3 top = new Vector3(at.x, mouth.y, at.z); _stream.position = (top + surf) * 0.5f; _stream.localScale = new Vector3(0.016f, Mathf.Max(0.01f, (top.y - surf.y) * 0.5f), 0.016f); }
                    break;

                case SK.Shake:
                    // Shake the jar side to side as fast as the mouse moves
                    float sw = Mathf.Sin(now * 38f) * 0.02f * Mathf.Clamp01(_shakeRecent * 0.02f);
                    // Sway reaches 0.02 units at full recent mouse speed, and the jar tilts with
                    // it.
                    _jar.position = at + Vector3.up * 0.14f + _right * sw;
                    _jar.rotation = Quaternion.AngleAxis(sw * 400f, _fwd) * Quaternion.LookRotation(_fwd, Vector3.up);
                    // The liquid sloshes less and less as the shaking finishes
                    float settle = Mathf.Clamp01(_shake / 5200f);
                    // The liquid wobbles less as shake travel approaches 5200, and is still once
                    // the step is done.
                    _fill.localScale = new Vector3(0.155f, 0.06f + 0.02f * Mathf.Sin(now * 20f) * (1f - settle), 0.155f);
                    break;

                case SK.Stir:
                    // The spoon in the dish, stirring round
                    _spoon.position = _spoonAt + Vector3.up * 0.1f;
                    // The spoon leans away from the dish centre in the direction of its offset.
                    _spoon.rotation = Quaternion.LookRotation(_fwd, (Vector3.up + (_spoonAt - (at + Vector3.up * 0.16f)) * 2f).normalized);
                    // The surface darkens and thickens as it is stirred
                    float done = Mathf.Clamp01(_ang / (step.A * Mathf.PI * 2f));
                    // The surface colour blends toward a darker tone as the rounds are completed,
                    // requesting a material for each new colour.
                    Renderer su = _surface.GetComponent<Renderer>();
                    if (su != null) su.sharedMaterial = Mt("liq", Color.Lerp(Liquid(step), Liquid(step) * 0.6f + new Color(0.1f, 0.08f, 0.05f), done), 0.05f, 0.85f);
                    // The surface turns at half the stirred angle, so stirring is visible on it.
                    _surface.rotation = Quaternion.AngleAxis(_ang * Mathf.Rad2Deg * 0.5f, Vector3.up) * Quaternion.LookRotation(_fwd, Vector3.up);
                    break;

                case SK.Heat:
                    // Flames under the dish grow while the heat is on, and the thermometer rises
                    for (int i = 0; i < _flames.Count; i++)
                    {
                        // Flame height runs from 0.02 to 0.13 with the heat, flickering 20% either
                        // way, and each flame is lifted so its base stays on the burner.
                        float fs = (0.02f + 0.11f * _v) * (0.8f + 0.2f * Mathf.Sin(now * 13f + i * 1.7f));
                        _flames[i].localScale = new Vector3(0.03f, fs, 0.03f);
                        Vector3 fp = _flames[i].position;
                        _flames[i].position = new Vector3(fp.x, at.y + 0.005f + fs * 0.5f, fp.z);
                    }
                    // The mercury grows up to 0.4, from the bottom of the tube upward.
                    float mh = 0.4f * Mathf.Clamp01(_v);
                    _merc.position = at + _right * 0.3f + Vector3.up * (0f + mh * 0.5f);
                    _merc.localScale = new Vector3(0.02f, Mathf.Max(0.001f, mh * 0.5f), 0.02f);
                    for (int i = 0; i < _bubbles.Count; i++)
                    {
                        // Bubbles appear once the heat passes 90% of the band's low end, and grow
                        // larger while the heat is in the burning zone.
                        bool on = _v > step.A * 0.9f;
                        _bubbles[i].gameObject.SetActive(on);
                        if (!on) continue;
                        // Each bubble loops upward through a 0.02 rise, faster as the heat climbs.
                        float lift = (now * (0.8f + _v * 2f) + i * 0.37f) % 1f;
                        float ang = i * 2.1f + now * 0.3f;
                        _bubbles[i].position = at + Vector3.up * 0.16f
                            + new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * 0.05f * (i % 3 + 1) * 0.6f
                            + Vector3.up * lift * 0.02f;
                        _bubbles[i].localScale = Vector3.one * (0.012f + 0.01f * lift) * (_v > 0.94f ? 1.8f : 1f);
                    }
                    break;

                case SK.Click:
                    // The fill in the tray tracks how many points there are so far
                    float got = Mathf.Clamp01(_hits / Mathf.Max(1f, step.A));
                    // The fill strip widens from the tray's left edge as the hit count approaches
                    // A.
                    _fill.localScale = new Vector3(Mathf.Max(0.001f, 0.3f * got), 0.004f + 0.02f * got, 0.18f);
                    _fill.position = _vessel.position + Vector3.up * (0.022f + 0.01f * got) - _right * (0.15f - 0.15f * got);
                    if (_target != null) _target.localScale = new Vector3(0.05f, 0.035f, 0.05f) * (1f + 0.12f * Mathf.Sin(now * 6f));
                    break;

                case SK.Time:
                    // Marker and zone values from 0 to 1 map to -0.22 to +0.22 along the bar.
                    _zoneT.position = at + Vector3.up * 0.05f + _right * (-0.22f + 0.44f * _zone);
                    _slider.position = at + Vector3.up * 0.09f + _right * (-0.22f + 0.44f * _marker);
                    break;
            }
        }

        /// <summary>
        /// Draws the step overlay. It ticks first, because StepsTick runs only once a frame
        /// whichever caller gets there first.
        /// </summary>
        private static void DrawSteps(StationSpec spec)
        {
            StepsTick();
            // The tick may have just finished or stopped the run.
            if (!StepsActive) return;
            Step st = _steps[Mathf.Min(_si, _steps.Count - 1)];

            ZenroLix.Ui.Fill(R(220, 0, 800, 92), new Color(0.05f, 0.055f, 0.06f, 0.72f));
            Label(236, 6, 600, 30, $"{spec.Name.ToUpperInvariant()}  -  STEP {_si + 1} OF {_steps.Count}", 15, Head);
            Label(236, 32, 760, 30, st.T, 22, Color.white);
            // Never the raw row: the seconds on the end are internal data,
            // not a player instruction.
            string hint = st.H;
            // Only the text before the '|' is shown.
            int hi = hint.LastIndexOf('|');
            if (hi >= 0) hint = hint.Substring(0, hi);
            Label(236, 62, 760, 24, hint, 14, Sub, TextAnchor.MiddleLeft, false);
            // Same as Escape: stops the run without loading anything.
            if (Button(1030, 8, 120, 34, "Stop (Esc)", Steel, true, 14)) { CancelSteps(); return; }

            string readout = null;
            switch (st.K)
            {
                case SK.Click: readout = $"{_hits} / {(int)st.A}"; break;
                case SK.Time: readout = $"{_presses} / {(int)st.A}"; break;
                // Stir and shake show their progress as a percentage of the goal.
                case SK.Stir: readout = Mathf.RoundToInt(Mathf.Clamp01(_ang / (st.A * Mathf.PI * 2f)) * 100) + "%"; break;
                case SK.Shake: readout = Mathf.RoundToInt(Mathf.Clamp01(_shake / 5200f) * 100) + "%"; break;
                case SK.Heat:
                    float want = 8f;
                    try { want = float.Parse(st.H.Substring(st.H.LastIndexOf('|') + 1), System.Globalization.CultureInfo.InvariantCulture); } catch { }
                    bool inB = _v >= st.A && _v <= st.B;
                    // Counts down the step's full length, including the 1.5 s lead-in, and names
                    // where the heat level is.
                    readout = Mathf.Max(0f, want + 1.5f - _t).ToString("0.0") + " s  " + (_v > 0.94f ? "TOO HOT!" : inB ? "in the green" : _v < st.A ? "too cool" : "too hot");
                    break;
            }
            if (readout != null) Label(1030, 50, 190, 34, readout, 16, Color.white);

            // A verdict starting with "Burnt", "It over" or "Sloppy" is drawn red; any other is
            // drawn green.
            if (_stepMsg != null)
                Label(220, 790, 800, 50, _stepMsg, 26, _stepMsg.StartsWith("Burnt") || _stepMsg.StartsWith("It over") || _stepMsg.StartsWith("Sloppy") ? Bad : Good, TextAnchor.MiddleCenter);
        }

        /// <summary>
        /// A developer hook. It opens the first placed station whose name contains the text, starts
        /// its recipe at a given step and progress, and freezes it there. Earlier steps are given
        /// 0.9.
        /// </summary>
        internal static string DevDemo(string station, int recipe, int step, float prog)
        {
            LabStations.Station st = LabStations.All.Find(x => x.P?.Go != null && x.Spec != null && x.Spec.Name.IndexOf(station, StringComparison.OrdinalIgnoreCase) >= 0);
            if (st == null) return "no placed station " + station;
            if (!Open) Show(st);
            _st = st;
            // The recipe index is clamped into range, so a bad index picks the first or last
            // recipe.
            recipe = Mathf.Clamp(recipe, 0, st.Spec.Recipes.Length - 1);
            _sel = recipe;
            RecipeSpec r = st.Spec.Recipes[recipe];
            _steps = StepsFor(st.Spec, r);
            _score = new float[_steps.Count]; _gSt = st; _gRecipe = recipe; _gN = 1; _gR = r; _burnt = false;
            _soil = IsGrow(st.Spec) ? "soil" : null;
            _stepMsg = null;
            _si = Mathf.Clamp(step, 0, _steps.Count - 1);
            for (int i = 0; i < _si; i++) _score[i] = 0.9f;    // the ones behind are already done
            ResetStep();
            Step s = _steps[_si];
            switch (s.K)
            {
                // Seeds the step so it looks a given fraction complete. A stir with 90% good pace
                // would score 0.935 if finished.
                case SK.Pour: _v = prog; _poured = true; break;
                case SK.Stir: _ang = prog * s.A * Mathf.PI * 2f; _stirAll = 1f; _stirIn = 0.9f; break;
                case SK.Heat: _v = prog; _t = 3f; break;
                case SK.Click: _hits = (int)(prog * s.A); break;
                case SK.Time: _marker = prog; _presses = (int)(prog * s.A); break;
                case SK.Shake: _shake = prog * 5200f; break;
            }
            // The step's progress numbers are per-second, so they never
            // finish inside the frames a dump runs over. Keep the reached
            // state steady until the dump moves on, or the cleanup has to
            // un-freeze it.
            _devFreeze = true;
            // Forces UpdateRig to build the rig for the chosen step on the next tick.
            _rigFor = -1;
            return st.Spec.Name + " / " + r.Name + ": step " + (_si + 1) + " of " + _steps.Count + ": " + s.T;
        }

        // Finish the batch now for the dev tour (no waiting on the clock).
        internal static string DevComplete(float score)
        {
            // Fills every score and finishes right away. A score of 0 or less counts as burnt, and
            // 0.9 gives the +1 shift.
            if (!StepsActive) return "no steps open";
            _devFreeze = false;
            for (int i = 0; i < _score.Length; i++) _score[i] = score;
            _burnt = score <= 0f;
            LabStations.Station st = _gSt;
            // The queue length before and after, plus the final toast, show what the finish did.
            int before = st.Queue.Count;
            FinishSteps();
            return "queue " + before + " -> " + st.Queue.Count + (st.Queue.Count > 0 ? " last q " + st.Queue[st.Queue.Count - 1] : "") + " | " + _toast;
        }
        // Return to the running game the moment the step dump ends.
        internal static string DevUnfreeze()
        {
            // Ends the run without loading, which also clears the freeze.
            StepsCleanup();
            return "ok";
        }
    }
}
