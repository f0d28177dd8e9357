/*
 * Runs a modal screen for one lab station, drawn each frame with immediate-mode calls on a fixed
 * 1240x900 canvas that is scaled and centred on the display. Show opens it, Update watches the
 * close keys, and Draw lays out the recipe list, the selected recipe's inputs and output, the load
 * buttons, the worker controls, the progress of the current batch and the tray of finished goods.
 * Loading by hand can instead start a hands-on minigame. LoadByHand picks a list of steps by
 * station and recipe name, and StepsTick scores each step from the mouse. UpdateRig builds and
 * animates primitives in front of the station while the game camera points at them. FinishSteps
 * turns the average score into a quality shift, which it hands to the load through StepShift. All
 * state is static, so only one screen and one run of steps exist at a time, and StepsCleanup has
 * to run to destroy the rig and give the camera back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using DP_PoppyLab.ElleFen;
using DP_PoppyLab.ZenroLix;
using HarmonyLib;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.PlayerScripts;
using MelonLoader;
using UnityEngine;

namespace DP_PoppyLab.DordeTia;

internal static class LabScreen
{
    /// <summary>
    /// Passed to both FortifyApi.OpenMenu and FortifyApi.CloseMenu, so the two calls name the same
    /// menu.
    /// </summary>
    private const string MenuName = "DordeTiacreen";

    // ===== The lab's own colours: dark greys, one blue for what is
    //       happening, green and red for what you have and lack =====

    private static readonly Color Bg = new Color(0.055f, 0.06f, 0.065f, 0.97f);
    /// <summary>
    /// Fill for the panels and for unselected, unhovered recipe rows.
    /// </summary>
    private static readonly Color Row = new Color(0.12f, 0.13f, 0.14f, 1f);
    private static readonly Color Sub = new Color(0.7f, 0.72f, 0.75f);
    private static readonly Color Dim = new Color(0.2f, 0.21f, 0.22f);
    private static readonly Color Steel = new Color(0.27f, 0.29f, 0.32f);
    private static readonly Color Good = new Color(0.45f, 0.85f, 0.5f);
    private static readonly Color Bad = new Color(0.95f, 0.45f, 0.4f);
    private static readonly Color Gold = new Color(0.95f, 0.75f, 0.3f);

    /// <summary>
    /// Public open flag; Show returns early while it is set, so a Show for another station is
    /// ignored until Close runs.
    /// </summary>
    public static bool Open;
    /// <summary>
    /// -1 means no close is pending; Update closes once Time.frameCount reaches this frame.
    /// </summary>
    private static int _closeAt = -1; // close a few frames after Escape, so
                                      // the press does not reach the world

    private static LabStations.Station _st;
    /// <summary>
    /// Index into the station's recipes of the one shown in full; Draw clamps it when it reads the
    /// recipe.
    /// </summary>
    private static int _sel;
    /// <summary>
    /// Index of the first recipe row in the five-row window, clamped to 0..last on every Draw.
    /// </summary>
    private static int _recScroll;
    /// <summary>
    /// The station the scroll position was set for; when Draw meets a different station, it scrolls
    /// anew so that _sel is visible.
    /// </summary>
    private static LabStations.Station _recFor;
    /// <summary>
    /// Frame and time of opening: Update ignores keys for two frames, and it ignores the use key
    /// for 0.3 seconds after opening.
    /// </summary>
    private static int _openedFrame;
    private static float _openedAt;
    /// <summary>
    /// Canvas origin and scale, recomputed at the start of each Draw; R, F and MouseV all read
    /// them, so before the first Draw they hold their defaults.
    /// </summary>
    private static float _ox, _oy, _s = 1f;
    /// <summary>
    /// A toast stays on screen until this unscaled time, which Toast sets to five seconds after the
    /// message.
    /// </summary>
    private static float _toastUntil;
    private static string _toast;
    /// <summary>
    /// Next time the worker and shelf captions are rebuilt; setting it to 0 forces a rebuild on the
    /// next Draw.
    /// </summary>
    private static float _labelsAt;
    private static string _wLabel = "";
    private static string _sLabel = "";
    private static string _oLabel = "";
    private static readonly Color GameBlue = new Color(0.22f, 0.47f, 0.86f);
    private static readonly Color Head = new Color(0.64f, 0.68f, 0.74f);

    /// <summary>
    /// The colour for primary buttons, the progress bar and the icon fallback, taken from GameBlue.
    /// </summary>
    private static Color Accent => GameBlue;

    public static void Show(LabStations.Station st)
    {
        // Does nothing while already open or for a null station, so the selection and timers of an
        // open screen are never reset halfway.
        if (Open || st == null) return;
        Open = true;
        _st = st;
        _closeAt = -1;
        _toast = null;
        _labelsAt = 0;
        // While batches are queued, the selection starts on the recipe in work as stored.
        // Otherwise the stored recipe is clamped to the list, for example 7 with three recipes
        // becomes 2. Math.Max keeps the upper bound at 0 when there are no recipes.
        _sel = st.Queue.Count > 0 ? st.Recipe : Mathf.Clamp(st.Recipe, 0, Math.Max(0, st.Spec.Recipes.Length - 1));
        _openedFrame = Time.frameCount;
        _openedAt = Time.unscaledTime;
        // Opens the named menu and holds back normal input; a failure of the typing call is
        // swallowed so the screen still opens.
        FortifyApi.OpenMenu(MenuName);
        InputUtil.Suppressed = true;
        try { FortifyApi.Typing(true); } catch { }
    }

    public static void Close()
    {
        if (!Open) return;
        // The hands-on steps are torn down first, so the rig and the camera override are gone
        // before the station reference is dropped.
        StepsCleanup();
        Open = false;
        _closeAt = -1;
        _st = null;
        InputUtil.Suppressed = false;
        try { FortifyApi.Typing(false); } catch { }
        FortifyApi.CloseMenu(MenuName);
    }

    public static void Update()
    {
        if (!Open) return;
        // If the chain from the station to Go breaks anywhere (a null station, P or Go), the
        // screen closes itself instead of drawing for something that no longer exists.
        if (_st?.P?.Go == null) { Close(); return; }
        // While the hands-on steps run, they read the keys themselves.
        if (StepsActive) { StepsTick(); return; }
        // A pending Escape close waits here until its frame comes, and no other key is read in the
        // meantime.
        if (_closeAt >= 0) { if (Time.frameCount >= _closeAt) Close(); }
        else if (Time.frameCount - _openedFrame >= 2)
        {
            // Escape closes a few frames later; the use key closes the
            // screen only once it has been up for a moment, so the press
            // that opened it does not close it again.
            if (InputUtil.RawDown(KeyCode.Escape)) _closeAt = Time.frameCount + 3;
            else if (Time.unscaledTime - _openedAt > 0.3f &&
                     InputUtil.RawDown(FortifyApi.UseKey)) Close();
        }
    }

    /// <summary>
    /// Replaces any earlier message at once; only the latest toast is ever shown.
    /// </summary>
    private static void Toast(string s)
    {
        _toast = s;
        _toastUntil = Time.unscaledTime + 5f;
    }

    // ===== drawing - laid out on a 1240x900 space =====

    private static Rect R(float x, float y, float w, float h)
        => new(_ox + x * _s, _oy + y * _s, w * _s, h * _s);

    /// <summary>
    /// Font size scaled with the canvas, never below 9: size 14 at a scale of 0.55 gives 7.7, which
    /// rounds to 8 and is raised to 9.
    /// </summary>
    private static int F(int size) => Mathf.Max(9, Mathf.RoundToInt(size * _s));

    /// <summary>
    /// Text placed in canvas units; by default it is left-aligned and bold.
    /// </summary>
    private static void Label(float x, float y, float w, float h, string text, int size, Color c,
        TextAnchor a = TextAnchor.MiddleLeft, bool bold = true)
        => Ui.Text(R(x, y, w, h), text, F(size), c, a, bold);

    /// <summary>
    /// Draws a filled button and returns true only on a click while enabled. A disabled button is
    /// drawn in Dim with grey text and never reports a click. Hovering lightens the colour 18%
    /// toward white.
    /// </summary>
    private static bool Button(float x, float y, float w, float h, string label, Color col,
        bool enabled = true, int size = 16, bool selected = false)
    {
        Rect r = R(x, y, w, h);
        bool hover = enabled && Ui.Hover(r);
        Color c = !enabled ? Dim : (hover ? Color.Lerp(col, Color.white, 0.18f) : col);
        Ui.Fill(r, c);
        if (label != null)
            Ui.Text(r, label, F(size), enabled ? Color.white : new Color(0.5f, 0.5f, 0.52f),
                TextAnchor.MiddleCenter);
        return enabled && Ui.Click(r);
    }

    /// <summary>
    /// A dark backing square with the sprite inset by 2 units on each side. With no sprite or
    /// texture, or if drawing throws, a square of the fallback colour is drawn instead, half the
    /// size and centred.
    /// </summary>
    private static void Icon(float x, float y, float size, Sprite sp, Color fallback)
    {
        Ui.Fill(R(x, y, size, size), new Color(0.08f, 0.085f, 0.09f));
        try { if (sp != null && sp.texture != null) { Ui.Image(R(x + 2f, y + 2f, size - 4f, size - 4f), sp.texture); return; } }
        catch { }
        Ui.Fill(R(x + size * 0.25f, y + size * 0.25f, size * 0.5f, size * 0.5f), fallback);
    }

    /// <summary>
    /// Formats game minutes. The value is rounded and negatives become 0; 125.4 gives "2 h 5 min",
    /// 120 gives "2 h" and 45 gives "45 min".
    /// </summary>
    public static string Dur(float minutes)
    {
        int m = Mathf.Max(0, Mathf.RoundToInt(minutes));
        if (m >= 60) { int h = m / 60; m %= 60; return m == 0 ? $"{h} h" : $"{h} h {m} min"; }
        return $"{m} min";
    }

    /// <summary>
    /// Redraws the whole screen on every call. A button acts on the call in which Ui.Click reports
    /// the click, and any action that closes the screen returns at once, because _st is null
    /// afterwards.
    /// </summary>
    public static void Draw()
    {
        if (!Open || _st == null) return;
        // Everything is laid out on a 1240x900 space and scaled by height
        // or width, whichever is tighter, so nothing overflows the screen.
        _s = Mathf.Clamp(Mathf.Min(Screen.height / 1080f, Screen.width / 1920f) * 1.1f, 0.5f, 2f);
        _ox = (Screen.width - 1240f * _s) * 0.5f;
        _oy = (Screen.height - 900f * _s) * 0.5f;

        LabStations.Station st = _st;
        StationSpec spec = st.Spec;

        // While steps run, their overlay replaces the whole screen, and the recipe panel is not
        // drawn.
        if (StepsActive) { DrawSteps(spec); return; }

        Ui.Fill(R(0, 0, 1240, 900), Bg);
        Label(28, 16, 800, 44, spec.Name.ToUpperInvariant(), 30, Color.white);
        Label(28, 56, 1000, 22,
            LabHost.Def.Title + ". Load batches from your pockets or give it to a worker. It runs in " +
            "game time and keeps what it makes until you take it.", 14, Sub, TextAnchor.MiddleLeft, false);

        // Returns right after Close, since the rest of Draw needs the station.
        if (Button(1080, 18, 132, 40, "Close (Esc)", Steel, true, 15)) { Close(); return; }

        // ----- recipes: a window five recipes tall with buttons to page
        // through it; the mouse wheel scrolls one at a time. -----
        Label(28, 96, 330, 24, "RECIPES", 14, Head);
        // The highest first-row index. With 12 recipes it is 7 (rows 7 to 11); with five or fewer
        // it is 0, and the paging buttons are hidden.
        int last = Math.Max(0, spec.Recipes.Length - 5);
        if (!ReferenceEquals(_recFor, st))
        {
            _recFor = st;
            // For example, with _sel 8 the window starts at 4 and shows rows 4 to 8, so the
            // selected row sits at the bottom.
            _recScroll = Mathf.Clamp(_sel - 5 + 1, 0, last); // keep the selected recipe in view
        }
        try
        {
            Event wev = Event.current;
            // The wheel counts only over the recipe list. Each event moves the window by one row,
            // down for a positive delta, and Use stops the event from reaching other GUI code.
            if (wev != null && wev.type == EventType.ScrollWheel && R(28, 124, 330, 380).Contains(wev.mousePosition))
            {
                _recScroll += (wev.delta.y > 0 ? 1 : -1);
                wev.Use();
            }
        }
        catch { }
        // Clamped after the wheel, so scrolling past either end has no effect.
        _recScroll = Mathf.Clamp(_recScroll, 0, last);
        if (last > 0)
        {
            // The paging buttons jump a whole window of five rows, clamped to the ends, and each
            // is disabled when already at its end.
            if (Button(28, 508, 160, 40, "Previous", Steel, _recScroll > 0, 15)) _recScroll = Math.Max(0, _recScroll - 5);
            if (Button(198, 508, 160, 40, "More", Steel, _recScroll < last, 15)) _recScroll = Math.Min(last, _recScroll + 5);
            Label(28, 550, 330, 22,
                $"{_recScroll + 1}-{Math.Min(spec.Recipes.Length, _recScroll + 5)} of {spec.Recipes.Length} recipes (scroll for more)", 12, Sub,
                TextAnchor.MiddleLeft, false);
        }
        for (int i = _recScroll; i < spec.Recipes.Length && i < _recScroll + 5; i++)
        {
            RecipeSpec r = spec.Recipes[i];
            // Rows are 68 units tall on a 76-unit pitch, so the fifth row ends at y 504, just
            // above the paging buttons at 508.
            float y = 124 + (i - _recScroll) * 76;
            bool selected = i == _sel;
            Rect row = R(28, y, 330, 68);
            bool hov = Ui.Hover(row);
            Ui.Fill(row, selected ? new Color(GameBlue.r * 0.6f, GameBlue.g * 0.6f, GameBlue.b * 0.6f, 1f)
                : hov ? new Color(0.17f, 0.18f, 0.2f) : Row);
            Icon(36, y + 8, 52, LabInv.IconOfOutput(r), Accent);
            Label(98, y + 6, 254, 30, r.Name, 17, Color.white);
            Label(98, y + 34, 254, 26, $"Makes {r.OutQty}, {Dur(LabStations.Minutes(r))} a batch", 13, Sub,
                TextAnchor.MiddleLeft, false);
            // A green strip on the left edge marks the recipe the station is working on, which can
            // differ from the selected one.
            if (st.Queue.Count > 0 && st.Recipe == i)
                Ui.Fill(R(28, y, 5, 68), Good); // the one it is making now
            if (Ui.Click(row))
            {
                _sel = i;
                // A click always selects the recipe. If a named worker holds the job on another
                // recipe, the job is also switched to this one and stored right away, so a click
                // here retargets the worker.
                if (st.Job != null && !string.IsNullOrEmpty(st.Job.Worker) && st.Job.Recipe != i)
                {
                    st.Job.Recipe = i;
                    LabStations.Store(st);
                    Toast("Your worker makes " + r.Name + " from now on.");
                }
            }
        }

        // ----- the selected recipe in full -----
        RecipeSpec cur = spec.Recipes.Length == 0 ? null
            : spec.Recipes[Mathf.Clamp(_sel, 0, spec.Recipes.Length - 1)];

        Ui.Fill(R(384, 96, 828, 470), Row);
        if (cur != null)
        {
            Label(404, 104, 788, 34, cur.Name, 24, Color.white);
            if (!string.IsNullOrEmpty(cur.Note)) Label(404, 136, 788, 22, cur.Note, 14, Sub, TextAnchor.MiddleLeft, false);

            Label(404, 166, 300, 22, "TAKES, EACH BATCH", 13, Head);
            float y = 192;
            // Batches that can be made from what is in your pockets; it enables the load buttons
            // and caps "Load all".
            int can = LabStations.CanMake(cur);
            foreach (InputSpec inp in cur.Inputs)
            {
                int have = LabInv.Have(inp);
                // Each input line shows in green when the pockets hold at least one batch's worth,
                // and in red otherwise.
                bool enough = have >= inp.Qty;
                Icon(404, y, 46, LabInv.IconOf(inp), Steel);
                Label(462, y, 420, 46, $"{inp.Qty} x {LabInv.NameOf(inp)}", 18, Color.white);
                Label(952, y, 240, 46, $"you have {have}", 16, enough ? Good : Bad, TextAnchor.MiddleRight);
                y += 54;
            }

            // ----- what comes out -----
            y += 6;
            Label(404, y, 300, 22, "MAKES", 13, Head);
            y += 26;
            Icon(404, y, 46, LabInv.IconOfOutput(cur), Accent);
            // The name comes from the item for an item output, otherwise from the product
            // definition, which can yield null when that product is not found.
            string outName = cur.OutProduct == null ? LabInv.ItemName(cur.OutItem) : LabHost.Def.Product(cur.OutProduct)?.Name;
            Label(462, y, 460, 46, $"{cur.OutQty} x {outName}", 18, Color.white);
            // Where the quality comes from: a fixed quality when no product
            // goes in, otherwise the quality of what goes in, raised a step
            // by recipes that boost it.
            bool hasQuality = false;
            // Any product input, or any input that takes any item of a type, means the output
            // quality follows what goes in.
            foreach (InputSpec qi in cur.Inputs) if (qi.Product != null || qi.AnyOfType) hasQuality = true;
            // For example, a product recipe whose inputs carry quality and that has Boost 1 shows
            // "one step better than what goes in". For an item output the line stays empty.
            string qline = cur.OutProduct == null ? ""
                : !hasQuality ? "quality: " + LabInv.QualityName(cur.Quality)
                : cur.Boost > 0 ? "quality: one step better than what goes in"
                : "quality: as good as what goes in";
            Label(882, y, 310, 46, qline, 14, Sub, TextAnchor.MiddleRight, false);
            y += 62;

            // ----- loading by hand -----
            if (st.Queue.Count > 0 && st.Recipe != _sel)
            {
                // Busy with another recipe: loading is refused for the selected one, while the
                // recipe in work can still be loaded more.
                Label(404, y, 788, 40, "Busy with " + st.Current?.Name
                    + ". Wait for it to finish to start another recipe (you can still load more of that one).",
                    15, Gold, TextAnchor.MiddleLeft, false);
            }
            else
            {
                if (Button(404, y, 210, 46, "Load 1 batch", Accent, can >= 1, 17)) LoadByHand(st, _sel, 1, cur);
                if (Button(628, y, 210, 46, "Load 5 batches", Steel, can >= 5, 17)) LoadByHand(st, _sel, 5, cur);
                // "Load all" loads at most 50 batches per click, even when more can be made.
                int max = Math.Min(can, 50);
                if (Button(852, y, 230, 46, max <= 0 ? "Load all I can" : $"Load all I can ({max})", Steel, max >= 1, 17)) LoadByHand(st, _sel, max, cur);
                if (can < 1) Label(1096, y, 96, 46, "Not enough in your pockets.", 14, Bad, TextAnchor.MiddleLeft, false);
            }
        }

        // ----- the worker -----
        Ui.Fill(R(28, 584, 1184, 106), Row);
        Label(48, 592, 120, 22, "WORKER", 13, Head);
        LabWorkers.Job job = st.Job;
        // The worker controls are live only when the job names a worker; without one, only the
        // worker button works.
        bool active = job != null && !string.IsNullOrEmpty(job.Worker);

        // The worker and shelf captions are refreshed twice a second and
        // right after a click, not every frame.
        if (Time.unscaledTime >= _labelsAt)
        {
            _labelsAt = Time.unscaledTime + 0.5f;
            _wLabel = LabWorkers.WorkerLabel(st);
            _sLabel = LabWorkers.ShelfLabel(st, false);
            _oLabel = LabWorkers.ShelfLabel(st, true);
        }
        // The text always states three batches kept loaded, and the recipe name comes from the
        // worker's job.
        Label(150, 592, 1040, 22,
            !active ? "Give the station to one of your workers: they keep it loaded from a shelf and put what's made on a shelf."
            : $"Keeps up to {3} batches of {LabWorkers.RecipeOf(st)?.Name} loaded from a shelf and puts what's made on a shelf. Click a recipe to change it.",
            13, Sub, TextAnchor.MiddleLeft, false);

        // Each click moves the station to the next worker, shows the message that call returns,
        // and forces the captions to refresh at once.
        if (Button(48, 620, 330, 40, _wLabel, active ? Accent : Steel, true, 15))
        {
            Toast(LabWorkers.NextWorker(st, _sel));
            _labelsAt = 0;
        }
        if (Button(392, 620, 330, 40, _sLabel, Steel, active, 15)) { Toast(LabWorkers.NextShelf(st, false)); _labelsAt = 0; }
        if (Button(736, 620, 290, 40, _oLabel, Steel, active, 15)) { Toast(LabWorkers.NextShelf(st, true)); _labelsAt = 0; }
        // The button reads "on" when there is no job yet. Button returns true only while enabled,
        // and enabling needs an active job, so the toggle below always has a job to change.
        bool restock = job == null || job.Restock;
        if (Button(1040, 620, 152, 40, restock ? "Restock: on" : "Restock: off",
            restock ? (Good * 0.55f + Color.black * 0.45f) : Steel, active, 15))
        {
            job.Restock = !restock;
            LabStations.Store(st);
            Toast(job.Restock
                ? "The lab's own supplies on the supply shelf are bought from the bank when they run low. What goes in from you never is."
                : "Restock off: keep the supply shelf stocked yourself.");
        }
        if (active && !string.IsNullOrEmpty(job.Status))
            Label(48, 664, 1144, 22, job.Status, 14, job.Problem ? Gold : Good, TextAnchor.MiddleLeft, false);

        // ----- what it is doing and what is waiting -----
        Ui.Fill(R(28, 704, 1184, 168), Row);
        Label(48, 712, 400, 22, "AT THE STATION", 13, Head);
        RecipeSpec run = st.Current;
        if (st.Working && run != null)
        {
            float p = LabStations.Progress(st);
            // Minutes left: the unfinished part of this batch plus every batch behind it. With
            // three batches queued, p at 0.25 and 40 minutes each, this gives 0.75 x 40 + 2 x 40 =
            // 110.
            float left = (1f - p) * LabStations.StMinutes(st, run) + (st.Queue.Count - 1) * LabStations.StMinutes(st, run);
            // The quality shown is that of the first queued batch, the one in progress.
            Label(48, 736, 700, 30, $"{spec.Verb}: {run.Name}, {st.Queue.Count} batch{(st.Queue.Count == 1 ? "" : "es")} to go ({LabInv.QualityName(st.Queue[0])})", 18, Color.white);
            Ui.Fill(R(48, 772, 620, 18), new Color(0.06f, 0.06f, 0.07f));
            Ui.Fill(R(48, 772, 620 * p, 18), Accent);
            // "This batch" is left x (1 - p) / (count - p), which equals (1 - p) times one batch's
            // minutes. In the example that is 110 x 0.75 / 2.75 = 30. The guard avoids dividing by
            // almost zero when only a nearly finished batch remains.
            Label(680, 766, 420, 30,
                $"{(p * 100f):0}%   this batch done in {Dur(st.Queue.Count - p > 0.001f ? left * (1f - p) / (st.Queue.Count - p) : 0f)}   all done in {Dur(left)}",
                14, Sub, TextAnchor.MiddleLeft, false);
        }
        else Label(48, 736, 900, 30, "Idle. Pick a recipe and load a batch.", 18, Sub, TextAnchor.MiddleLeft, false);

        // Lists each tray entry as count, item name and, where known, quality.
        if (st.Tray.Count > 0)
        {
            System.Text.StringBuilder sb = new("Ready: ");
            for (int i = 0; i < st.Tray.Count; i++)
            {
                LabStations.Ready rd = st.Tray[i];
                if (i > 0) sb.Append(", ");
                sb.Append(rd.N).Append(" x ").Append(LabInv.ItemName(rd.Id));
                // A negative quality leaves the parenthesis out.
                if (rd.Q >= 0) sb.Append(" (").Append(LabInv.QualityName(rd.Q)).Append(')');
            }
            Label(48, 804, 880, 40, sb.ToString(), 16, Good, TextAnchor.MiddleLeft, true);
            if (Button(940, 802, 252, 46, "Take everything", Accent, true, 17))
            {
                // Take returns how many items moved. A non-empty tray afterwards means the pockets
                // filled up, and the message says so.
                int took = LabStations.Take(st);
                Toast(took <= 0 ? "No room in your pockets." : $"Took {took}." + (st.Tray.Count > 0 ? " Your pockets are full; the rest stays here." : ""));
            }
        }
        else Label(48, 804, 700, 40, "Nothing ready yet.", 15, Sub, TextAnchor.MiddleLeft, false);

        // Feedback, as a plain label redrawn every frame.
        if (_toast != null && Time.unscaledTime < _toastUntil)
            Label(28, 874, 1184, 22, _toast, 15, Gold, TextAnchor.MiddleCenter);

        // Dev keys only.
        if (FortifyApi.DevKeys)
        {
            // Debug buttons, drawn only when dev keys are on; each changes the state of the game
            // directly.
            if (Button(462, 60, 140, 28, LabWorkers.DevOnShift ? "Dev: shift ON" : "Dev: shift off", Dim, true, 12))
                LabWorkers.DevOnShift = !LabWorkers.DevOnShift;
            if (Button(612, 60, 140, 28, "Dev: stock shelf", Dim, true, 12)) LabWorkers.DevStock(st);
            if (Button(762, 60, 140, 28, "Dev: finish", Dim, true, 12)) LabStations.DevFinish(st);
            if (Button(912, 60, 140, 28, "Dev: give all", Dim, true, 12)) LabHost.DevGiveAll();
            // The screen closes before the customer is spawned.
            if (Button(1062, 60, 140, 28, "Dev: customer", Dim, true, 12)) { Close(); LabNpcs.DevCustomer(); }
        }
    }

    /// <summary>
    /// Reports a direct load: a count of zero or less means nothing could be taken from the
    /// pockets.
    /// </summary>
    internal static void Loaded(int n, RecipeSpec r)
    {
        if (n <= 0) { Toast("Not enough in your pockets for a batch."); return; }
        Toast($"Loaded {n} batch{(n == 1 ? "" : "es")} of {r.Name}.");
    }

    // ================== hands-on steps ==================
    //
    // Loading by hand can be a short run of steps - pour to the line, stir,
    // hold the heat in the green, click the spots, time a press, shake.
    // Their score shapes the loaded batch: a clean run lands one quality
    // higher, a sloppy one a step lower and a burnt one two steps lower.

    internal static MelonLoader.MelonPreferences_Entry<bool> HandsOnPref;

    /// <summary>The quality shift of the batch being loaded from the steps;
    /// set for the load and reset right after.</summary>
    internal static int StepShift;

    /// <summary>
    /// Hands-on loading is on when the preference is missing, or when reading it throws.
    /// </summary>
    internal static bool HandsOn
    {
        get { try { return HandsOnPref == null || HandsOnPref.Value; } catch { return true; } }
    }

    /// <summary>
    /// The steps run exactly while a step list is set; StepsCleanup clears it.
    /// </summary>
    internal static bool StepsActive => _steps != null;

    // ===== The steps of each recipe, by what you do at the station =====

    private static Step P(string t, float line, string h = "Hold the mouse to pour, let go at the line.") => new(SK.Pour, t, h, line);
    /// <summary>
    /// A stir step: A is the number of full turns needed.
    /// </summary>
    private static Step S(string t, float rounds, string h = "Move the mouse round in circles, not too fast, not too slow.") => new(SK.Stir, t, h, rounds);
    /// <summary>
    /// A heat step: A and B bound the green band. The seconds to hold are appended to the how-to
    /// text after a '|' in invariant culture, so the value always uses '.' when StepsTick and
    /// DrawSteps parse it back.
    /// </summary>
    private static Step H(string t, float lo, float hi, float secs, string h = "Hold the mouse to turn the heat up, let go to let it cool. Keep it in the green.") => new(SK.Heat, t, h + "|" + secs.ToString(CultureInfo.InvariantCulture), lo, hi);
    /// <summary>
    /// A click step: A is the number of spots to click.
    /// </summary>
    private static Step C(string t, int n, string h = "Click each spot as it shows up.") => new(SK.Click, t, h, n);
    /// <summary>
    /// A timing step: A is the number of presses.
    /// </summary>
    private static Step T(string t, int n, string h = "Click when the marker is in the green.") => new(SK.Time, t, h, n);
    private static Step K(string t, string h = "Move the mouse quickly left and right.") => new(SK.Shake, t, h, 1);

    /// <summary>
    /// Stations count as growing when their Verb is exactly "Growing"; this turns on the bed rig,
    /// the watering-can check and the fertiliser bonus.
    /// </summary>
    private static bool IsGrow(StationSpec s) => s != null && s.Verb == "Growing";

    /// <summary>What a recipe asks of the person making it, in order.</summary>
    private static List<Step> StepsFor(StationSpec spec, RecipeSpec r)
    {
        // Null specs or recipes become empty names, which end up in the default steps.
        string sn = spec?.Name ?? "", rn = r?.Name ?? "";
        // A case-insensitive substring test on the recipe name. Tests run in the order written, so
        // a recipe whose name holds both "Cigar" and "Pod" gets the cigar steps.
        bool Has(string w) => rn.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0;
        // Matches the exact station name; any station not listed falls through to the default of a
        // pour and a stir.
        switch (sn)
        {
            case "Poppy Planter":
                return new() { P("Fill the planter with soil", 0.82f), C("Press the seeds into the soil", 5), P("Water it up to the line", 0.68f) };
            case "Tobacco Grow Bed":
                return new() { P("Fill the bed with soil", 0.82f), C("Sow the seeds", 6), P("Water it up to the line", 0.66f) };
            case "Resin Kettle":
                return new() {
                    P("Scrape the pods into the kettle", 0.74f),
                    H("Simmer it down", 0.45f, 0.64f, 8f),
                    S("Stir until it thickens", 4f),
                    P("Pour it into the tin to set", 0.6f) };
            case "Curing Rack":
                return new() {
                    C("Hang the leaves on the hooks", 8),
                    H(Has("Slow") ? "Keep the barn warm and steady" : "Set the vents for a slow, even dry",
                        0.4f, 0.6f, Has("Slow") ? 9f : 6f) };
            case "Smoke Shop Bench":
                if (Has("Cigar")) return new() { S("Shred the binder leaf", 3f), C("Lay the filler leaves", 5), T("Roll it tight - click on the green", 3), C("Band the cigars", 4) };
                if (Has("Pod")) return new() { S("Shred the cured leaf fine", 3f), P("Fill the pods to the line", 0.7f), C("Snap the caps on", 5) };
                return new() { S("Shred the cured leaf", 3f), P("Fill the tubes to the line", 0.7f), T("Roll each one - click on the green", 4), C("Pack them", 5) };
            case "Dew Still":
                return new() {
                    P("Pour the base into the flask", 0.7f),
                    H("Hold the still in the green", 0.5f, 0.68f, 10f),
                    T("Stop the drip at the mark", 3) };
            case "Blotter Press":
                if (Has("Sugar")) return new() { C("Drop onto each sugar cube", 8), T("Let them set - click on the green", 2) };
                return new() { C("Drop onto each square of the sheet", 10), T("Press the lid down - click on the green", 2), C("Cut the sheet into tabs", 6) };
            case "Spirit Extractor":
                return new() {
                    S("Grind the bark", 4f), P("Pour in the solvent", 0.7f), K("Shake the jar"),
                    P("Draw off the top layer - stop at the line", 0.5f, "Hold the mouse to draw it up, let go at the line. Go past it and you pull the bottom layer too."),
                    C("Scrape the crystals off the dish", 6) };
            case "Blending Table":
                if (Has("Pen")) return new() { S("Mix it down", 3f), P("Fill each pen to the line", 0.65f), C("Cap the pens", 5) };
                if (Has("Gumm")) return new() { H("Melt the gummy base", 0.45f, 0.6f, 6f), S("Stir it in", 3f), P("Fill the molds", 0.7f) };
                return new() { S("Mix the blend", 4f), P("Pack it to the line", 0.72f) };
            case "Cloud Mill":
                return new() { P("Load the hopper", 0.76f), S("Crank the mill", 5f), K("Sift it fine") };
            case "Fine Mill":
                return new() { P("Load the hopper", 0.76f), S("Crank the mill slow", 6f), K("Sift it fine") };
            case "Halo Kiln":
                if (Has("Stick") || Has("Seraph")) return new() { T("Dip each stick - click on the green", 4), H("Dry them in the kiln", 0.4f, 0.6f, 6f) };
                return new() {
                    P("Spread it on the tray", 0.6f), H("Bake it - hold the kiln in the green", 0.55f, 0.72f, 10f),
                    C("Break it into rocks", 7) };
            case "Pill Press":
                return new() {
                    P("Fill the hopper", 0.75f),
                    S("Mix in the binder", 3f), T("Pull the lever on the green", 5), C("Pick out the good pills", 6) };
            case "Rolling Machine":
                if (Has("Blunt")) return new() { S("Grind the weed", 3f), C("Lay the wrap out flat", 3), P("Fill the wrap to the line", 0.7f), T("Roll it up - click on the green", 3) };
                if (Has("Gold")) return new() { S("Grind the weed", 3f), P("Fill the cones to the line", 0.7f), C("Tamp them down", 5), C("Brush on the gold leaf", 5) };
                return new() { S("Grind the weed", 3f), P("Fill the cones to the line", 0.7f), C("Tamp them down", 5), T("Twist the tops - click on the green", 3) };
            case "Humidor":
                return new() { C("Shelve the cigars", 6), H("Keep the humidity in the green", 0.55f, 0.7f, 8f, "Hold the mouse to add moisture, let go to let it dry. Keep it in the green.") };
            case "Rosin Press":
                return new() {
                    C("Bag the flower", 4),
                    H("Bring the plates up to heat", 0.5f, 0.65f, 6f),
                    P("Pull the handle to the line", 0.72f, "Hold the mouse to press, let go at the line. Too much pressure scorches it."),
                    C("Scrape the rosin off the paper", 6) };
            case "Cart Filling Station":
                return new() { C("Line up the empty carts", 5), P("Fill the carts to the line", 0.66f), C("Cap them", 5) };
            case "Butter Infuser":
                return new() {
                    H("Melt the butter on low", 0.35f, 0.5f, 5f),
                    S("Stir in the weed", 4f),
                    H("Keep it low and slow", 0.35f, 0.5f, 8f),
                    P("Strain it into the jar", 0.7f) };
            case "Bakery Oven":
                return new() { S("Mix the batter", 4f), P("Pour it into the tray", 0.7f), T("Take it out on time - click on the green", 1), C("Cut it up", 6) };
            case "Candy Kettle":
                return new() {
                    H("Bring the sugar up to the green", 0.6f, 0.75f, 8f),
                    S("Stir in the butter", 3f), P("Fill the molds", 0.7f) };
            case "Jug Fermenter":
            case "Glass Carboy":
            case "Fermenting Bucket":
                return new() { P("Pour in the juice", 0.76f), P("Add sugar up to the line", 0.5f),
                    C("Pitch the yeast", 3), C("Fit the airlock", 1) };
            case "Copper Pot Still":
            case "Reflux Column Still":
                return new() {
                    P("Fill the still", 0.7f),
                    H("Bring it up slow", 0.5f, 0.65f, 10f),
                    T("Throw out the first run - click on the green", 1),
                    T("Stop before the tails - click on the green", 1) };
            case "Oak Barrel":
                return new() { P("Fill the barrel", 0.8f), C("Hammer the bung in", 4) };
            case "Chest Freezer":
                return new() { P("Fill the tub", 0.7f), C("Skim off the ice", 6) };
            // The fallback pours to 0.72 and stirs three turns.
            default:
                return new() { P("Load it up to the line", 0.72f), S("Mix it", 3f) };
        }
    }


    // ===== using what you have =====

    /// <summary>What you are carrying of an item, by id.</summary>
    private static int HaveItem(string id)
    {
        // Counts zero when the inventory is missing or the lookup throws; the amount is cast to
        // int.
        try { var inv = LabInv.Inv; return inv == null ? 0 : (int)inv.GetAmountOfItem(id); }
        catch { return 0; }
    }

    /// <summary>The first of the given items you are carrying any of.</summary>
    private static string FirstHave(params string[] ids)
    {
        // The order of the arguments is the priority: the first id held in any amount wins, and
        // null means none are held.
        foreach (string id in ids) if (HaveItem(id) > 0) return id;
        return null;
    }

    // ===== state =====

    private static int _si;
    /// <summary>
    /// One score per step, each clamped to 0..1 by StepDone, and averaged by FinishSteps.
    /// </summary>
    private static float[] _score;
    /// <summary>
    /// The load that was picked, captured when the steps start, so FinishSteps loads that station,
    /// recipe and count even if the screen's selection changes in the meantime.
    /// </summary>
    private static LabStations.Station _gSt;
    private static int _gRecipe, _gN;
    private static RecipeSpec _gR;
    /// <summary>
    /// Set by a heat step that overheats; it forces a shift of -2 whatever the other scores are.
    /// </summary>
    private static bool _burnt;
    private static string _soil;
    private static string _stepMsg;
    /// <summary>
    /// The working values of the current step, all zeroed by ResetStep. _v is the pour level or the
    /// heat, _ang the stirred angle in radians, and the others are timers and tallies for the
    /// scoring.
    /// </summary>
    private static float _v, _t, _ang, _inBand, _hot, _marker, _zone, _pressSum, _shake, _stirIn, _stirAll;
    private static int _hits, _misses, _presses;
    private static Vector2 _target2;
    private static bool _poured;
    /// <summary>
    /// The root object of the rig; every part is parented to it, so destroying it removes them all.
    /// </summary>
    private static GameObject _rig;
    private static Transform _vessel, _fill, _src, _stream, _line, _spoon, _flame, _tube, _merc, _bandT, _slider, _zoneT, _jar, _target, _pot, _surface;
    /// <summary>
    /// Where the work sits and a horizontal frame facing the player; Place sets them before each
    /// rig is built.
    /// </summary>
    private static Vector3 _work, _fwd, _right;
    private static float _top;
    private static bool _camOn;
    private static Vector3 _spoonAt;
    private static float _shakeRecent;
    private static bool _bedPour;
    /// <summary>
    /// Set only by DevDemo: StepsTick still updates the rig but skips input and scoring.
    /// </summary>
    private static bool _devFreeze;
    /// <summary>
    /// The step index the current rig was built for; -1 or a different index makes UpdateRig build
    /// a new rig.
    /// </summary>
    private static int _rigFor = -1;

    /// <summary>Load what was picked by hand: through the hands-on steps
    /// when they are on, straight away otherwise.</summary>
    private static void LoadByHand(LabStations.Station st, int recipe, int n, RecipeSpec r)
    {
        // A count of zero or less reports "not enough" without starting anything.
        if (n <= 0) { Loaded(0, r); return; }
        List<Step> steps = null;
        // Guests, and players with hands-on off, skip the steps; if building them throws, the
        // batch loads directly.
        try { if (HandsOn && !FortifyApi.IsGuest) steps = StepsFor(st.Spec, r); } catch { steps = null; }
        if (steps == null || steps.Count == 0) { Loaded(LabStations.Load(st, recipe, n), r); return; }
        _soil = null;
        // Growing stations need a watering can before the steps start. Without one, only a toast
        // is shown and nothing loads.
        if (IsGrow(st.Spec) && HaveItem("wateringcan") < 1)
        { Toast("You need a watering can to water it (Dan's Hardware sells them)."); return; }
        _steps = steps;
        _si = 0;
        // One score slot per step, all starting at 0.
        _score = new float[steps.Count];
        _gSt = st; _gRecipe = recipe; _gN = n; _gR = r;
        _burnt = false;
        _stepMsg = null;
        ResetStep();
    }

    private static void ResetStep()
    {
        // Clears everything one step uses, including the debounce markers (NaN means no earlier
        // sample). It also places the timing zone at random between 0.2 and 0.8.
        _v = 0; _t = 0; _ang = 0; _inBand = 0; _hot = 0; _marker = 0; _dir = 1;
        _pressSum = 0; _shake = 0; _doneAt = -1; _released = -1; _lastAng = float.NaN; _lastX = float.NaN;
        _stirIn = 0; _stirAll = 0;
        _hits = 0; _misses = 0; _presses = 0; _poured = false;
        _zone = 0.2f + (float)_rng.NextDouble() * 0.6f;
        NewTarget();
    }

    /// <summary>
    /// A random point in canvas units, x 470..1150 and y 250..680.
    /// </summary>
    private static void NewTarget() =>
        _target2 = new Vector2(470 + (float)_rng.NextDouble() * 680f, 250 + (float)_rng.NextDouble() * 430f);

    /// <summary>
    /// Ends the current step only once; later calls are ignored until ResetStep clears _doneAt. The
    /// default message follows the score: 0.7, for example, gives "Good.".
    /// </summary>
    private static void StepDone(float score, string msg = null)
    {
        if (_doneAt >= 0) return;
        _score[_si] = Mathf.Clamp01(score);
        _doneAt = Time.unscaledTime;
        _stepMsg = msg ?? (score >= 0.85f ? "Perfect." : score >= 0.6f ? "Good." : score >= 0.4f ? "Okay." : "Sloppy.");
    }

    /// <summary>
    /// Tears down without calling Load, so nothing leaves the pockets.
    /// </summary>
    private static void CancelSteps()
    {
        StepsCleanup();
        Toast("Stopped. Nothing was used.");
    }

    /// <summary>Load the batch once the steps are done. The score becomes a
    /// step shift for the load only and is reset right after: a batch
    /// loaded any other way must not inherit it.</summary>
    private static void FinishSteps()
    {
        // Copied out first because StepsCleanup clears _gSt, and the rest of the method still
        // needs the load.
        LabStations.Station st = _gSt; RecipeSpec r = _gR; int recipe = _gRecipe; int n = _gN;
        float[] sc = _score; bool burnt = _burnt;
        StepsCleanup();
        if (st == null) return;
        float avg = 0;
        foreach (float x in sc) avg += x;
        // Mean step score. Scores of 0.9, 0.8 and 1.0 average 0.9, which gives a shift of +1.
        avg /= Math.Max(1, sc.Length);
        // A burn always means -2. Otherwise a mean of 0.85 or more gives +1, a mean under 0.45
        // gives -1, and anything between gives 0.
        int shift = burnt ? -2 : avg >= 0.85f ? 1 : avg < 0.45f ? -1 : 0;
        string fed = "";
        // Growing stations use up one PGR or, failing that, fertiliser for one more step. A clean
        // run with fertiliser gives +2 and "Great work".
        string grain = IsGrow(st.Spec) ? FirstHave("pgr", "fertilizer") : null;
        if (grain != null) shift += 1;
        StepShift = shift;
        int loaded;
        // StepShift is live only during this one Load, and finally resets it even if Load throws,
        // so later loads do not inherit it.
        try { loaded = LabStations.Load(st, recipe, n); }
        finally { StepShift = 0; }
        if (loaded <= 0) { Toast("Not enough in your pockets for a batch."); return; }
        // The fertiliser is removed only after a load succeeds, and a failure to remove it is
        // swallowed.
        if (grain != null)
        {
            try { LabInv.Inv.RemoveAmountOfItem(grain, 1); fed = ", fed with " + LabInv.ItemName(grain); } catch { }
        }
        string judged = burnt ? "Burnt it: quality down two steps."
            : shift >= 2 ? "Great work: quality up two steps."
            : shift == 1 ? "Clean work: quality up a step."
            : shift < 0 ? "Sloppy: quality down a step."
            : "Decent work: normal quality.";
        Toast(judged + $" Loaded {loaded} batch{(loaded == 1 ? "" : "es")} of {r.Name}{fed}.");
    }

    /// <summary>
    /// The inverse of R: screen pixels back to canvas units. The Max keeps a zero scale from
    /// dividing by zero.
    /// </summary>
    private static Vector2 MouseV()
    {
        Vector2 m = Ui.MousePos;
        return new Vector2((m.x - _ox) / Mathf.Max(0.01f, _s), (m.y - _oy) / Mathf.Max(0.01f, _s));
    }

    // ===== the work, built from primitives in front of the station =====

    private static readonly List<Transform> _flames = new();
    private static readonly List<Transform> _bubbles = new();

    /// <summary>The colour of what is being worked: by the step first,
    /// then by the lab.</summary>
    private static Color Liquid(Step st)
    {
        // The colour follows keywords in the step title first (soil, water, sugar), then keywords
        // in the lab's title; the first match wins, and a blue default covers the rest.
        string t = st.T.ToLowerInvariant();
        if (t.Contains("soil")) return new Color(0.33f, 0.22f, 0.14f);
        if (t.Contains("water")) return new Color(0.30f, 0.55f, 0.90f);
        if (t.Contains("sugar")) return new Color(0.93f, 0.92f, 0.88f);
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

    private static void StepsTick()
    {
        // StepsTick is called from both Update and DrawSteps; this guard keeps it to one run per
        // frame, so input and timers advance only once.
        if (_tickFrame == Time.frameCount) return;
        _tickFrame = Time.frameCount;
        // The rig is updated before the freeze check, so a frozen dev demo is still built and
        // drawn.
        UpdateRig();
        if (_devFreeze) return;
        if (InputUtil.RawDown(KeyCode.Escape)) { CancelSteps(); return; }
        if (_gSt?.P?.Go == null) { StepsCleanup(); return; }
        Step st = _steps[_si];
        // Delta time is capped at 0.1 s, so a frame hitch cannot jump a pour or a heat value far
        // in one tick.
        float dt = Mathf.Min(0.1f, Time.unscaledDeltaTime);

        // Finished: brief feedback, then the next step or the load.
        if (_doneAt >= 0) { if (Time.unscaledTime - _doneAt > 0.9f) { _si++; if (_si >= _steps.Count) FinishSteps(); else { ResetStep(); _stepMsg = null; } } return; }

        // Held is true every frame the button is down; down is true only on the frame it is
        // pressed. Clicks and timing use down.
        bool held = InputUtil.MouseHeld(0);
        bool down = InputUtil.MouseDown(0);
        Vector2 m = MouseV();
        bool inArea = Area.Contains(m);
        _t += dt;

        switch (st.K)
        {
            case SK.Pour:
                // Pouring speeds up as it fills: 0.22 per second plus 0.12 times the level. After
                // a release, Grade runs once the mouse has stayed up for 0.6 s, and pressing again
                // restarts that wait.
                if (held) { _v += dt * (0.22f + _v * 0.12f); _poured = true; _released = -1f; }
                else if (_poured) { if (_released < 0f) _released = Time.unscaledTime; else if (Time.unscaledTime - _released > 0.6f) Grade(st); }
                // Reaching the top ends the step as an overflow, with a score of 0.1.
                if (_v >= 1f) { _v = 1f; StepDone(0.1f, "It overflowed."); }
                break;
            case SK.Stir:
                if (_pot != null)
                {
                    // The mouse ray is cut with a level plane at the height of the pot's surface.
                    Ray ray = MouseRay();
                    Plane pl = new(Vector3.up, _work + Vector3.up * 0.16f);
                    if (pl.Raycast(ray, out float d))
                    {
                        Vector3 p = ray.GetPoint(d), c = _work + Vector3.up * 0.16f;
                        Vector3 dd = p - c; dd.y = 0;
                        // keep the spoon inside the pot
                        if (dd.magnitude > 0.09f) dd = dd.normalized * 0.09f;
                        _spoonAt = c + dd;
                        // Points within 0.025 of the centre give no usable angle, so the angle
                        // history is reset there instead of counting a jump.
                        if (dd.magnitude > 0.025f)
                        {
                            float a = Mathf.Atan2(dd.z, dd.x);
                            if (!float.IsNaN(_lastAng))
                            {
                                // DeltaAngle gives the shortest signed change, so moving across
                                // the ±180° seam counts as a small step.
                                float da = Mathf.DeltaAngle(_lastAng * Mathf.Rad2Deg, a * Mathf.Rad2Deg) * Mathf.Deg2Rad;
                                float speed = Mathf.Abs(da) / Mathf.Max(0.001f, dt);  // radians a second
                                // a wrap-around jump is not a turn
                                if (Mathf.Abs(da) < 1.5f)
                                {
                                    // The size of the change is added whatever its direction, so
                                    // turning back and forth also counts toward the turns.
                                    _ang += Mathf.Abs(da);
                                    // time spent stirring at a steady rate
                                    // counts toward the score; too slow or
                                    // too fast does not.
                                    if (speed > 0.5f)
                                    {
                                        // Time moving faster than 0.5 rad/s counts as stirring;
                                        // only time between 2 and 11 rad/s counts as good
                                        // stirring.
                                        _stirAll += dt;
                                        if (speed >= 2f && speed <= 11f) _stirIn += dt;
                                    }
                                }
                            }
                            _lastAng = a;
                        }
                        else _lastAng = float.NaN;
                    }
                }
                // After A full turns, the score is 0.35 plus 0.65 times the share of good
                // stirring. Eight seconds stirred with six in the band gives 0.35 + 0.65 x 0.75 =
                // 0.84.
                if (_ang >= st.A * Mathf.PI * 2f)
                    StepDone(_stirAll > 0 ? 0.35f + 0.65f * (_stirIn / _stirAll) : 1f);
                break;
            case SK.Heat:
            {
                // The seconds to hold it ride on the how-to line after a '|'.
                float need = 8f;
                // Falls back to 8 seconds when the suffix is missing or cannot be parsed.
                try { need = float.Parse(st.H[(st.H.LastIndexOf('|') + 1)..], CultureInfo.InvariantCulture); } catch { }
                // Perlin noise adds a slow random drift of up to about ±0.09 per second on top of
                // the player's control.
                float wig = Mathf.PerlinNoise(Time.unscaledTime * 0.7f, 3.3f) - 0.5f;
                // Holding heats at 0.38 per second and letting go cools at 0.26 per second; the
                // result is clamped to 0..1.
                _v += dt * (held ? 0.38f : -0.26f) + wig * dt * 0.18f;
                _v = Mathf.Clamp01(_v);
                // The first 1.5 seconds are grace time and do not count toward time in the band.
                if (_t > 1.5f && _v >= st.A && _v <= st.B) _inBand += dt;
                // Burns after more than 1.2 s above 0.94. Time below that limit drains the counter
                // at the same rate, so brief spikes are forgiven.
                if (_v > 0.94f) { _hot += dt; if (_hot > 1.2f) { _burnt = true; StepDone(0f, "Burnt it!"); } }
                else _hot = Mathf.Max(0f, _hot - dt);
                // The step ends at the hold time plus the grace time, scoring time in band divided
                // by the hold time. For example, 6 of 8 seconds gives 0.75.
                if (_t >= need + 1.5f) StepDone(_inBand / need);
                break;
            }
            case SK.Click:
                if (down)
                {
                    bool hit = false;
                    try
                    {
                        // Casts 4 units through every layer, triggers included. Other colliders
                        // can be hit, so only a hit on the current target counts, and any other
                        // click counts as a miss.
                        foreach (RaycastHit rh in Physics.RaycastAll(MouseRay(), 4f, -1, QueryTriggerInteraction.Collide))
                            if (_target != null && rh.transform == _target) { hit = true; break; }
                    }
                    catch { }
                    if (hit)
                    {
                        _hits++;
                        // Each hit before the last spawns a new target elsewhere; the last hit
                        // removes the target.
                        if (_hits < (int)st.A) { NewTarget3D(st); }
                        else if (_target != null) { UnityEngine.Object.Destroy(_target.gameObject); _target = null; }
                    }
                    else _misses++;
                }
                // Accuracy (each miss weighs 0.6 of a hit) times a speed factor, plus 0.15. Five
                // hits and one miss in 6 s with A = 5 give 5 / 5.6 = 0.89, then 1.25 - 6 / 10 =
                // 0.65, so 0.58 + 0.15 = 0.73.
                if (_hits >= (int)st.A) StepDone(Mathf.Clamp01(_hits / (_hits + _misses * 0.6f)) * Mathf.Clamp01(1.25f - _t / (st.A * 1.6f + 2f)) + 0.15f);
                break;
            case SK.Time:
                // The marker sweeps between 0 and 1 at 0.95 per second and turns back at each end.
                _marker += _dir * dt * 0.95f;
                if (_marker > 1f) { _marker = 1f; _dir = -1f; }
                else if (_marker < 0f) { _marker = 0f; _dir = 1f; }
                if (down)
                {
                    float off = Mathf.Abs(_marker - _zone);
                    // A press within 0.06 of the zone scores 1, falling to 0 at 0.36 away. An
                    // offset of 0.21 gives 1 - 0.15 / 0.3 = 0.5.
                    _pressSum += Mathf.Clamp01(1f - Mathf.Max(0f, off - 0.06f) / 0.3f);
                    _presses++;
                    // After every press the zone moves to a new random place between 0.15 and
                    // 0.85.
                    _zone = 0.15f + (float)_rng.NextDouble() * 0.7f;
                    if (_presses >= (int)st.A) StepDone(_pressSum / _presses);
                }
                break;
            case SK.Shake:
                // Adds up the horizontal mouse travel in canvas units, skipping the first frame
                // after a reset; the step needs 5200 units.
                if (!float.IsNaN(_lastX))
                {
                    float dx = Mathf.Abs(m.x - _lastX);
                    _shake += dx;
                    // A smoothed recent speed, used only to size the jar's wobble in UpdateRig.
                    _shakeRecent = Mathf.Lerp(_shakeRecent, (dx / Mathf.Max(0.001f, dt)) * 0.02f, 0.3f);
                }
                _lastX = m.x;
                // The score drops with time taken. At 4.5 s, 1.3 - 0.5 gives 0.8, plus 0.2 makes
                // 1.0; at 9 s it is 0.4 + 0.2 = 0.6.
                if (_shake >= 80f * 65f) StepDone(Mathf.Clamp01(1.3f - _t / 9f) + 0.2f);
                break;
        }
    }

    private static void Grade(Step step)
    {
        // Within 0.025 of the line is perfect; the score falls to nothing
        // a little over 0.24 away.
        float off = Mathf.Abs(_v - step.A);
        // Stopping at 0.8 with the line at 0.7 is 0.1 off, which gives 1 - 0.075 / 0.22 = 0.66,
        // graded "Good.".
        StepDone(Mathf.Clamp01(1f - Mathf.Max(0f, off - 0.025f) / 0.22f));
    }

    // ===== the rig =====

    private static Material Mt(string k, Color c, float met = 0.1f, float sm = 0.5f)
    {
        // The key joins the name with the RGBA hex of the colour, so each colour has its own key.
        // Null comes back if the call throws, and Prim then leaves the primitive's own material.
        string key = "ws_steps_" + k + "_" + ColorUtility.ToHtmlStringRGBA(c);
        try { return FortifyApi.Mat(key, c, met, sm); } catch { return null; }
    }

    /// <summary>A see-through material for the glass parts.</summary>
    private static Material _glassM;

    /// <summary>
    /// Built once from a copy of an opaque material and switched to alpha blending with no depth
    /// writes. Returns null when there is no base, so callers fall back to an opaque glass
    /// material.
    /// </summary>
    private static Material GlassM()
    {
        if (_glassM != null) return _glassM;
        Material src = Mt("glass_t", new Color(0.80f, 0.88f, 0.95f), 0.1f, 0.95f);
        if (src == null) return null;
        _glassM = new Material(src);
        try
        {
            if (_glassM.HasProperty("_Surface")) _glassM.SetFloat("_Surface", 1f);
            _glassM.SetOverrideTag("RenderType", "Transparent");
            _glassM.SetInt("_SrcBlend", 5);      // SrcAlpha
            _glassM.SetInt("_DstBlend", 10);     // OneMinusSrcAlpha
            _glassM.SetInt("_ZWrite", 0);
            _glassM.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            // 3000 is Unity's Transparent queue, so the glass draws after opaque objects.
            _glassM.renderQueue = 3000;
            Color g = new Color(0.80f, 0.88f, 0.95f, 0.22f);
            if (_glassM.HasProperty("_BaseColor")) _glassM.SetColor("_BaseColor", g);
            if (_glassM.HasProperty("_Color")) _glassM.SetColor("_Color", g);
        }
        catch { }
        return _glassM;
    }

    /// <summary>
    /// Glow materials are keyed like Mt's; if the glow call throws, a plain material of the same
    /// colour is used.
    /// </summary>
    private static Material Gl(string k, Color c)
    {
        // A glowing material, falling back to a plain one.
        try { return FortifyApi.Glow("ws_steps_glow_" + k + "_" + ColorUtility.ToHtmlStringRGBA(c), c); }
        catch { return Mt(k, c, 0.1f, 0.5f); }
    }

    /// <summary>One part of the rig; it goes when the rig does.</summary>
    private static Transform Prim(PrimitiveType t, Vector3 pos, Vector3 scale, Material m,
        bool keepCol = false, Quaternion? rot = null)
    {
        // Needs _rig to exist. Colliders are stripped unless keepCol is set, which only the click
        // target uses. Parts face _fwd unless a rotation is given, and they cast no shadows.
        GameObject g = GameObject.CreatePrimitive(t);
        g.name = "WS_Step";
        if (!keepCol) { Collider c = g.GetComponent<Collider>(); if (c != null) UnityEngine.Object.Destroy(c); }
        g.transform.SetParent(_rig.transform, true);
        g.transform.position = pos;
        g.transform.rotation = rot ?? Quaternion.LookRotation(_fwd, Vector3.up);
        g.transform.localScale = scale;
        Renderer rr = g.GetComponent<Renderer>();
        if (rr != null)
        {
            if (m != null) rr.sharedMaterial = m;
            rr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }
        return g.transform;
    }

    /// <summary>Find where the work goes: in front of the station on the
    /// side the player looks from, on top of the station's own surface
    /// when it has one.</summary>
    private static void Place(LabStations.Station st)
    {
        // The bounds cover the station's enabled renderers, but not rig parts named WS_Step, so an
        // existing rig does not enlarge them.
        GameObject go = st.P.Go;
        Bounds b = new(go.transform.position, Vector3.zero);
        bool got = false;
        foreach (Renderer rr in go.GetComponentsInChildren<Renderer>())
        {
            if (rr == null || !rr.enabled || rr.name == "WS_Step") continue;
            if (!got) { b = rr.bounds; got = true; }
            else b.Encapsulate(rr.bounds);
        }
        // Stands in for the player as 2 units in front of the station when neither a main camera
        // nor the local player can be read.
        Vector3 player = go.transform.position + go.transform.forward * 2f;
        try
        {
            if (Camera.main != null) player = Camera.main.transform.position;
            else if (Player.Local != null) player = Player.Local.transform.position;
        }
        catch { }
        // A horizontal direction from the station's centre toward the viewer. If the viewer stands
        // almost exactly above the centre, the station's own forward is used instead.
        _fwd = player - b.center; _fwd.y = 0;
        if (_fwd.sqrMagnitude < 0.01f) _fwd = go.transform.forward;
        _fwd.Normalize();
        // _right completes a left-handed frame with up and _fwd; the rig uses it for sideways
        // offsets.
        _right = Vector3.Cross(Vector3.up, _fwd);
        // Front of the bounds, seen from where the player stands.
        float front = Mathf.Abs(Vector3.Dot(b.extents, new Vector3(Mathf.Abs(_fwd.x), 0, Mathf.Abs(_fwd.z))));
        // The top of the station's own colliders holds the work; with
        // nothing solid there, it goes in front at bench height.
        Vector3 site = new Vector3(b.center.x, 0, b.center.z) + _fwd * Mathf.Max(0.05f, front - 0.2f);
        // NaN means no surface found yet. The site tested lies 0.2 in from the front face along
        // _fwd (at least 0.05 from the centre), and the casts below look for the highest flat part
        // of the station there.
        _top = float.NaN;
        try
        {
            // Casts down from 0.5 above the top of the station, far enough to pass its bottom,
            // ignoring triggers; only colliders belonging to the station count.
            foreach (RaycastHit rh in Physics.RaycastAll(new Vector3(site.x, b.max.y + 0.5f, site.z),
                Vector3.down, b.size.y + 1f, -1, QueryTriggerInteraction.Ignore))
            {
                if (rh.collider == null || !rh.collider.transform.IsChildOf(go.transform)) continue;
                if (rh.point.y > b.min.y + 1.3f) continue;        // too high to work on
                if (rh.normal.y < 0.7f) continue;                  // a wall is not a surface
                // Keeps the highest surface that passes the height and slope tests.
                if (float.IsNaN(_top) || rh.point.y > _top) _top = rh.point.y;
            }
        }
        catch { }
        // With no surface, or one lower than 0.25 above the base, the work floats at 0.9 above the
        // base, 0.25 beyond the front face.
        if (float.IsNaN(_top) || _top < b.min.y + 0.25f) // nothing solid
        {
            _top = b.min.y + 0.9f;
            site = new Vector3(b.center.x, 0, b.center.z) + _fwd * (front + 0.25f);
        }
        _work = new Vector3(site.x, _top, site.z);
    }

    /// <summary>Swing the game's own camera round to the work, and turn the
    /// player's look off so the mouse drives the work instead.</summary>
    private static void CamOn()
    {
        // The camera aims 0.1 above the work, from 0.8 toward the viewer and 0.55 up.
        Vector3 lens = _work + Vector3.up * 0.1f;
        Vector3 pos = _work + _fwd * 0.8f + Vector3.up * 0.55f;
        // Pull the camera in before anything between it and the work,
        // ignoring the station itself and the player.
        try
        {
            Vector3 to = pos - lens;
            float dist = to.magnitude;
            // Casts from 0.25 out from the work back toward the camera. Hits on the station or on
            // objects whose root name starts with "Player" are ignored; any other hit pulls the
            // camera to 0.08 short of it, never closer than 0.45.
            foreach (RaycastHit rh in Physics.RaycastAll(lens + to / dist * 0.25f, to / dist, dist - 0.25f,
                -1, QueryTriggerInteraction.Ignore))
            {
                if (rh.collider == null) continue;
                if (_gSt?.P?.Go != null && rh.collider.transform.IsChildOf(_gSt.P.Go.transform)) continue;
                if ((rh.collider.transform.root?.name ?? "").StartsWith("Player")) continue;
                float d = Vector3.Distance(lens, rh.point) - 0.08f;
                if (d < dist) dist = Mathf.Max(0.45f, d);
            }
            pos = lens + to / to.magnitude * dist;
        }
        catch { }
        Quaternion rot = Quaternion.LookRotation(lens - pos, Vector3.up);
        try
        {
            var c = Il2CppScheduleOne.DevUtilities.PlayerSingleton<Il2CppScheduleOne.PlayerScripts.PlayerCamera>.Instance;
            if (c != null)
            {
                // Moves and narrows the game camera over 0.4 s and turns mouse look off. _camOn is
                // set only when the camera was found, and CamOff restores only in that case.
                c.OverrideTransform(pos, rot, 0.4f, false);
                c.OverrideFOV(58f, 0.4f);
                c.SetCanLook(false);
                _camOn = true;
            }
        }
        catch { }
    }

    private static void CamOff()
    {
        // Only undoes an override that CamOn actually applied, so calling it twice is harmless.
        if (!_camOn) return;
        _camOn = false;
        try
        {
            var c = Il2CppScheduleOne.DevUtilities.PlayerSingleton<Il2CppScheduleOne.PlayerScripts.PlayerCamera>.Instance;
            if (c != null) { c.StopTransformOverride(0.4f, true, true); c.StopFOVOverride(0.4f); }
        }
        catch { }
    }

    private static void KillRig()
    {
        // Destroys the root with all its parts, then drops every part reference and empties the
        // flame and bubble lists. Setting _rigFor to -1 makes UpdateRig build afresh.
        if (_rig != null) { try { UnityEngine.Object.Destroy(_rig); } catch { } }
        _rig = null; _rigFor = -1;
        _flames.Clear(); _bubbles.Clear();
        _surface = _pot = _target = null;
        _jar = _zoneT = _slider = _bandT = _merc = _tube = _flame = _spoon = _line = _stream = _src = _fill = _vessel = null;
    }

    /// <summary>
    /// Ends the steps: clearing _steps turns StepsActive off. Close and FinishSteps both come
    /// through here, as does cancelling.
    /// </summary>
    internal static void StepsCleanup()
    {
        KillRig();
        CamOff();
        _steps = null;
        _gSt = null;
        _devFreeze = false;
    }

    /// <summary>One step's rig, built fresh in front of the station.</summary>
    private static void BuildRig(Step step)
    {
        // Each step gets a new rig, and Place runs again, so the work follows the station and the
        // viewer's side.
        KillRig();
        if (_gSt?.P?.Go == null) return;
        Place(_gSt);
        _rig = new GameObject("WS_LabStepsRig");
        Color liq = Liquid(step);
        // Uses the transparent glass when it can be built, and an opaque glass-coloured material
        // otherwise.
        Material glass = GlassM() ?? Mt("glass", new Color(0.82f, 0.88f, 0.92f), 0.2f, 0.95f);
        Material steel = Mt("steel", new Color(0.55f, 0.57f, 0.60f), 0.85f, 0.6f);
        Material dark = Mt("dark", new Color(0.12f, 0.12f, 0.13f), 0.4f, 0.4f);
        Material liqm = Mt("liq", liq, 0.05f, 0.85f);
        Vector3 w = _work;
        switch (step.K)
        {
            case SK.Pour:
            case SK.Shake:
                // Growing: a wide bed filled from a bag or a watering can.
                if (step.K == SK.Pour && IsGrow(_gSt.Spec))
                {
                    _bedPour = true;
                    // The bed's soil or water starts as a thin slab that UpdateRig grows upward.
                    _fill = Prim(PrimitiveType.Cube, w + Vector3.up * 0.01f, new Vector3(0.5f, 0.002f, 0.3f), liqm);
                    // The line to fill to, as a green frame round the bed.
                    float line = 0.01f + 0.12f * step.A;
                    // The frame sits at 0.01 + 0.12 x A, the same height the bed fill reaches at
                    // level A in UpdateRig, so the fill meets the frame when the level is on the
                    // line.
                    Material lg = Gl("line", new Color(0.30f, 1f, 0.45f));
                    Prim(PrimitiveType.Cube, w + Vector3.up * line + _fwd * 0.15f, new Vector3(0.52f, 0.006f, 0.006f), lg);
                    Prim(PrimitiveType.Cube, w + Vector3.up * line - _fwd * 0.15f, new Vector3(0.52f, 0.006f, 0.006f), lg);
                    Prim(PrimitiveType.Cube, w + Vector3.up * line + _right * 0.26f, new Vector3(0.006f, 0.006f, 0.30f), lg);
                    Prim(PrimitiveType.Cube, w + Vector3.up * line - _right * 0.26f, new Vector3(0.006f, 0.006f, 0.30f), lg);
                    bool water = step.T.ToLowerInvariant().Contains("water");
                    _src = Prim(water ? PrimitiveType.Cylinder : PrimitiveType.Cube,
                        w + Vector3.up * 0.42f + _right * 0.13f,
                        water ? new Vector3(0.10f, 0.08f, 0.10f) : new Vector3(0.14f, 0.20f, 0.07f),
                        water ? Mt("can", new Color(0.25f, 0.55f, 0.30f), 0.4f, 0.6f) : Mt("bag", new Color(0.45f, 0.33f, 0.20f), 0.1f, 0.5f));
                    _stream = Prim(PrimitiveType.Cylinder, w + Vector3.up * 0.3f, new Vector3(0.018f, 0.1f, 0.018f), liqm);
                    _stream.gameObject.SetActive(false);
                    break;
                }
                _bedPour = false;
                // A glass vessel on a steel base, with the level rising inside.
                _vessel = Prim(PrimitiveType.Cylinder, w + Vector3.up * 0.14f, new Vector3(0.17f, 0.14f, 0.17f), glass);
                Prim(PrimitiveType.Cylinder, w + Vector3.up * 0.004f, new Vector3(0.18f, 0.004f, 0.18f), steel);
                _fill = Prim(PrimitiveType.Cylinder, w + Vector3.up * 0.01f, new Vector3(0.155f, 0.001f, 0.155f), liqm);
                // The green ring sits at 0.01 + 0.27 x A. UpdateRig fills a cylinder (2 units tall
                // at scale 1) to a top of 0.01 + 0.27 x level, so both meet on the line.
                if (step.K == SK.Pour)
                {
                    // The line you are pouring to, lit green.
                    _line = Prim(PrimitiveType.Cylinder, w + Vector3.up * (0.01f + 0.27f * step.A), new Vector3(0.2f, 0.003f, 0.2f), Gl("line", new Color(0.30f, 1f, 0.45f)));
                    // Soil pours from a bag-shaped cube and anything else from a bottle; the
                    // stream starts hidden and shows only while pouring.
                    bool soil = step.T.ToLowerInvariant().Contains("soil");
                    _src = Prim(soil ? PrimitiveType.Cube : PrimitiveType.Cylinder,
                        w + Vector3.up * 0.42f + _right * 0.13f,
                        soil ? new Vector3(0.14f, 0.20f, 0.07f) : new Vector3(0.07f, 0.1f, 0.07f),
                        soil ? Mt("bag", new Color(0.45f, 0.33f, 0.20f), 0.1f, 0.5f) : Mt("bottle", Color.Lerp(liq, Color.white, 0.3f), 0.1f, 0.9f));
                    _stream = Prim(PrimitiveType.Cylinder, w + Vector3.up * 0.3f, new Vector3(0.018f, 0.1f, 0.018f), liqm);
                    _stream.gameObject.SetActive(false);
                }
                else
                {
                    // The vessel becomes a lidded jar; lid and contents
                    // move with it.
                    _jar = _vessel;
                    // The lid and the fill are parented to the jar, so moving the jar in UpdateRig
                    // shakes them along with it.
                    Prim(PrimitiveType.Cylinder, w + Vector3.up * 0.30f, new Vector3(0.12f, 0.02f, 0.12f), dark).SetParent(_jar, true);
                    _fill.SetParent(_jar, true);
                    break;
                }
                break;
            case SK.Stir:
            case SK.Heat:
                // Stir and heat share a pot with a liquid surface at 0.155, the height the stir
                // plane in StepsTick uses.
                _pot = Prim(PrimitiveType.Cylinder, w + Vector3.up * 0.08f, new Vector3(0.24f, 0.08f, 0.24f), steel);
                _surface = Prim(PrimitiveType.Cylinder, w + Vector3.up * 0.155f, new Vector3(0.215f, 0.01f, 0.215f), liqm);
                if (step.K == SK.Stir)
                {
                    // The spoon follows the mouse round the pot.
                    _spoon = Prim(PrimitiveType.Cylinder, w + Vector3.up * 0.3f, new Vector3(0.018f, 0.16f, 0.018f), Mt("wood", new Color(0.6f, 0.45f, 0.28f), 0.1f, 0.5f));
                    // The spoon starts just off centre, at the height of the stir plane.
                    _spoonAt = w + Vector3.up * 0.16f + _right * 0.06f;
                }
                else
                {
                    // The hob under the pot and a ring of flames that grow
                    // with the heat.
                    Prim(PrimitiveType.Cylinder, w - Vector3.up * 0.01f, new Vector3(0.27f, 0.015f, 0.27f), dark);
                    // Six flames sit evenly on a ring of radius 0.075 under the pot; UpdateRig
                    // scales them with the heat.
                    for (int i = 0; i < 6; i++)
                    {
                        float a = i / 6f * Mathf.PI * 2f;
                        _flames.Add(Prim(PrimitiveType.Capsule,
                            w + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * 0.075f + Vector3.up * 0.010f,
                            new Vector3(0.03f, 0.03f, 0.03f), Gl("flame", new Color(1f, 0.55f, 0.15f))));
                    }
                    // The thermometer tube spans 0.4 units from the work height, so a heat value v
                    // maps to a height of 0.4 x v. The band and the column both use that mapping.
                    Vector3 ms = w + _right * 0.30f + Vector3.up * 0.2f;
                    // A thermometer beside the pot with the green band to
                    // keep the heat in.
                    _tube = Prim(PrimitiveType.Cylinder, ms, new Vector3(0.035f, 0.2f, 0.035f), glass);
                    // The band is centred at the middle of A and B and is 0.4 x (B - A) tall, so
                    // it covers exactly the heights of the green values.
                    _bandT = Prim(PrimitiveType.Cylinder, ms + Vector3.up * (-0.2f + 0.4f * (step.A + step.B) * 0.5f),
                        new Vector3(0.05f, 0.2f * (step.B - step.A), 0.05f), Gl("band", new Color(0.30f, 1f, 0.45f, 1f)));
                    // A red mark near the top: too hot.
                    Prim(PrimitiveType.Cylinder, ms + Vector3.up * 0.19f, new Vector3(0.05f, 0.012f, 0.05f), Gl("hot", new Color(1f, 0.2f, 0.15f)));
                    // The column that rises with the heat.
                    _merc = Prim(PrimitiveType.Cylinder, ms - Vector3.up * 0.2f, new Vector3(0.02f, 0.001f, 0.02f), Gl("merc", new Color(0.95f, 0.25f, 0.20f)));
                    // Bubbles, shown once it is at heat.
                    for (int i = 0; i < 5; i++)
                    {
                        // Five bubbles are created hidden and shown by UpdateRig once the heat
                        // nears the band.
                        var bg = Prim(PrimitiveType.Sphere, w, Vector3.one * 0.02f, Mt("bub", Color.Lerp(liq, Color.white, 0.5f), 0.1f, 0.5f));
                        bg.gameObject.SetActive(false);
                        _bubbles.Add(bg);
                    }
                }
                break;
            case SK.Click:
                // A tray that fills up as the spots are clicked.
                _vessel = Prim(PrimitiveType.Cube, w + Vector3.up * 0.02f - _fwd * 0.12f, new Vector3(0.32f, 0.04f, 0.20f), steel);
                // The fill strip starts almost zero wide at the left end of the tray and widens as
                // hits add up.
                _fill = Prim(PrimitiveType.Cube, w + Vector3.up * 0.042f - _fwd * 0.12f, new Vector3(0.001f, 0.004f, 0.18f), liqm);
                NewTarget3D(step);
                break;
            case SK.Time:
                Prim(PrimitiveType.Cube, w + Vector3.up * 0.03f, new Vector3(0.5f, 0.03f, 0.05f), dark);
                // The bar is 0.5 wide. The zone and the slider move along ±0.22 of it, mapped from
                // 0..1 in UpdateRig.
                _zoneT = Prim(PrimitiveType.Cube, w + Vector3.up * 0.05f, new Vector3(0.07f, 0.012f, 0.06f), Gl("zone", new Color(0.30f, 1f, 0.45f)));
                _slider = Prim(PrimitiveType.Cube, w + Vector3.up * 0.09f, new Vector3(0.03f, 0.1f, 0.07f), steel);
                Prim(PrimitiveType.Cylinder, w + Vector3.up * 0.16f, new Vector3(0.05f, 0.02f, 0.05f), Mt("knob", new Color(0.8f, 0.15f, 0.12f), 0.1f, 0.5f)).SetParent(_slider, true);
                break;
        }
        // The rig is marked as built for this step, so UpdateRig does not rebuild it every frame.
        _rigFor = _si;
    }

    private static void NewTarget3D(Step step)
    {
        if (_rig == null) return;
        if (_target != null) { try { UnityEngine.Object.Destroy(_target.gameObject); } catch { } }
        // Targets appear at random within ±0.22 to either side and between 0.02 and 0.16 toward
        // the viewer, just above the work.
        Vector3 at = _work + _right * ((float)_rng.NextDouble() * 0.44f - 0.22f)
                   + _fwd * ((float)_rng.NextDouble() * 0.14f + 0.02f) + Vector3.up * 0.03f;
        _target = Prim(PrimitiveType.Sphere, at, new Vector3(0.05f, 0.035f, 0.05f),
            Gl("target", Color.Lerp(Liquid(step), Color.white, 0.15f)), true);
    }

    /// <summary>The mouse position as a ray into the world.</summary>
    private static Ray MouseRay()
    {
        // The y is flipped because ScreenPointToRay counts from the bottom of the screen. Without
        // a main camera, a fixed ray from the world origin is returned.
        Vector2 m = Ui.MousePos;
        Camera cam = Camera.main;
        if (cam == null) return new Ray(Vector3.zero, Vector3.forward);
        return cam.ScreenPointToRay(new Vector3(m.x, Screen.height - m.y, 0f));
    }

    /// <summary>Per frame: build the rig for the current step when needed
    /// and move its parts to match the step's state.</summary>
    private static void UpdateRig()
    {
        if (!StepsActive) return;
        // The index is clamped, so a frame where _si has just passed the last step still finds a
        // step.
        Step step = _steps[Mathf.Min(_si, _steps.Count - 1)];
        // A new rig is built whenever the step changes; the camera is pointed at the work only the
        // first time.
        if (_rig == null || _rigFor != _si) { BuildRig(step); if (!_camOn) CamOn(); }
        if (_rig == null) return;
        Vector3 w = _work;
        float now = Time.unscaledTime;
        // The pouring visuals follow the held mouse only until the step is graded.
        bool pouring = InputUtil.MouseHeld(0) && _doneAt < 0;
        switch (step.K)
        {
            case SK.Pour:
            {
                // The level height is 0.12 for a bed and 0.27 for a vessel, times the clamped
                // level; both the slab and the cylinder keep their bottom at 0.01.
                float lvl = (_bedPour ? 0.12f : 0.27f) * Mathf.Clamp01(_v);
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
                // The source tips over while pouring.
                float tip = pouring ? 115f : 15f;
                // The source tips toward 115° while pouring and settles back to 15°, eased over a
                // few frames.
                _src.rotation = Quaternion.Slerp(_src.rotation,
                    Quaternion.AngleAxis(tip, _fwd) * Quaternion.LookRotation(_fwd, Vector3.up), Time.unscaledDeltaTime * 8f);
                // The stream runs from the height of the mouth straight down to the current
                // surface, stretched to fill the gap.
                Vector3 mouth = _src.position + _src.up * 0.1f;
                _stream.gameObject.SetActive(pouring);
                if (pouring)
                {
                    Vector3 bottom = w + Vector3.up * (0.01f + lvl);
                    Vector3 top = new(w.x, mouth.y, w.z);
                    _stream.position = (top + bottom) * 0.5f;
                    _stream.localScale = new Vector3(0.016f, Mathf.Max(0.01f, (top.y - bottom.y) * 0.5f), 0.016f);
                }
                break;
            }
            case SK.Shake:
            {
                // The wobble grows with recent shaking speed, up to 0.02 sideways.
                float cur = Mathf.Sin((now) * 38f) * 0.020f * Mathf.Clamp01(_shakeRecent * 0.02f);
                _jar.position = w + Vector3.up * 0.14f + _right * cur;
                _jar.rotation = Quaternion.AngleAxis(cur * 400f, _fwd) * Quaternion.LookRotation(_fwd, Vector3.up);
                // The contents settle as the shaking gets done.
                float done = Mathf.Clamp01(_shake / (80f * 65f));
                // The fill ripples less as the shaking nears done, and stands still at the end.
                _fill.localScale = new Vector3(0.155f, 0.06f + 0.02f * Mathf.Sin(now * 20f) * (1f - done), 0.155f);
                break;
            }
            case SK.Stir:
            {
                // The spoon follows the mouse; the surface darkens and turns
                // as the stirring gets done.
                _spoon.position = _spoonAt + Vector3.up * 0.10f;
                // The spoon leans outward the further it is from the centre of the pot.
                _spoon.rotation = Quaternion.LookRotation(_fwd,
                    (Vector3.up + (_spoonAt - (w + Vector3.up * 0.16f)) * 2f).normalized);
                // The share of turns done, 0..1, which shades the liquid darker and turns the
                // surface.
                float turn = Mathf.Clamp01(_ang / (step.A * Mathf.PI * 2f));
                Renderer sr = _surface.GetComponent<Renderer>();
                // A material is asked for each time the blend changes, with the blended colour in
                // its key.
                if (sr != null) sr.sharedMaterial = Mt("liq", Color.Lerp(Liquid(step), Liquid(step) * 0.6f + new Color(0.1f, 0.08f, 0.05f), turn), 0.05f, 0.85f);
                _surface.rotation = Quaternion.AngleAxis(_ang * Mathf.Rad2Deg * 0.5f, Vector3.up) * Quaternion.LookRotation(_fwd, Vector3.up);
                break;
            }
            case SK.Heat:
            {
                for (int i = 0; i < _flames.Count; i++)
                {
                    // the flames grow with the heat and flicker
                    float amp = (0.02f + 0.11f * _v) * (0.8f + 0.2f * Mathf.Sin(now * 13 + i * 1.7f));
                    // Each flame's height follows the heat, with a flicker of ±20% offset per
                    // flame; its base stays on the hob.
                    _flames[i].localScale = new Vector3(0.030f, amp, 0.030f);
                    var p = _flames[i].position;
                    _flames[i].position = new Vector3(p.x, w.y + 0.005f + amp * 0.5f, p.z);
                }
                // The column rises 0.4 x heat on the same scale as the band, so it enters the
                // green exactly when the heat is in the band.
                float riseM = 0.4f * Mathf.Clamp01(_v);
                _merc.position = w + _right * 0.3f + Vector3.up * (0f + riseM * 0.5f);
                _merc.localScale = new Vector3(0.02f, Mathf.Max(0.001f, riseM * 0.5f), 0.02f);
                // Bubbles only once it is near the band.
                for (int i = 0; i < _bubbles.Count; i++)
                {
                    // Bubbles show once the heat passes 90% of the band's low edge, and grow
                    // larger past the burn limit of 0.94.
                    bool boil = _v > step.A * 0.9f;
                    _bubbles[i].gameObject.SetActive(boil);
                    if (!boil) continue;
                    // Each bubble loops a 0..1 rise, faster with more heat, offset so that they do
                    // not move together.
                    float life = (now * (0.8f + _v * 2f) + i * 0.37f) % 1f;
                    float a = i * 2.1f + now * 0.3f;
                    _bubbles[i].position = w + Vector3.up * 0.16f
                                           + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * 0.05f * (i % 3 + 1) * 0.6f
                                           + Vector3.up * life * 0.02f;
                    _bubbles[i].localScale = Vector3.one * (0.012f + 0.01f * life) * (_v > 0.94f ? 1.8f : 1f);
                }
                break;
            }
            case SK.Click:
            {
                // The tray strip fills in proportion to hits out of the spots needed.
                float done = Mathf.Clamp01(_hits / Mathf.Max(1f, step.A));
                _fill.localScale = new Vector3(Mathf.Max(0.001f, 0.30f * done), 0.004f + 0.02f * done, 0.18f);
                _fill.position = _vessel.position + Vector3.up * (0.022f + 0.01f * done) - _right * (0.15f - 0.15f * done);
                if (_target != null)
                    _target.localScale = new Vector3(0.05f, 0.035f, 0.05f) * (1f + 0.12f * Mathf.Sin(now * 6f));
                break;
            }
            case SK.Time:
                // Both map 0..1 onto ±0.22 along the bar, so a marker value equal to the zone
                // value lines them up.
                _zoneT.position = w + Vector3.up * 0.05f + _right * (-0.22f + 0.44f * _zone);
                _slider.position = w + Vector3.up * 0.09f + _right * (-0.22f + 0.44f * _marker);
                break;
        }
    }

    private static void DrawSteps(StationSpec spec)
    {
        // Ticks from the GUI pass too, guarded to once per frame. If that tick finished or
        // cancelled the steps, nothing is drawn.
        StepsTick();
        if (!StepsActive) return;
        Step st = _steps[Mathf.Min(_si, _steps.Count - 1)];
        Ui.Fill(R(220, 0, 800, 92), new Color(0.05f, 0.055f, 0.06f, 0.72f));
        Label(236, 6, 600, 30, spec.Name.ToUpperInvariant() + "  -  STEP " + (_si + 1) + " OF " + _steps.Count, 15, Head);
        Label(236, 32, 760, 30, st.T, 22, Color.white);
        // The how-to line, without the seconds a heat step carries.
        string how = st.H;
        // The seconds after the '|' are for the code only and are cut before showing the text.
        int cut = how.LastIndexOf('|');
        if (cut >= 0) how = how.Substring(0, cut);
        Label(236, 62, 760, 24, how, 14, Sub, TextAnchor.MiddleLeft, false);
        if (Button(1030, 8, 120, 34, "Stop (Esc)", Steel, true, 14)) { CancelSteps(); return; }

        string readout = null;
        switch (st.K)
        {
            case SK.Click: readout = $"{_hits} / {(int)st.A}"; break;
            case SK.Time: readout = $"{_presses} / {(int)st.A}"; break;
            case SK.Stir: readout = Mathf.RoundToInt(Mathf.Clamp01(_ang / (st.A * Mathf.PI * 2f)) * 100) + "%"; break;
            case SK.Shake: readout = Mathf.RoundToInt(Mathf.Clamp01(_shake / (80f * 65f)) * 100) + "%"; break;
            case SK.Heat:
            {
                // The seconds are parsed as in StepsTick, with the same fallback of 8, so the
                // countdown ends as the step does.
                float need = 8f;
                try { need = float.Parse(st.H[(st.H.LastIndexOf('|') + 1)..], CultureInfo.InvariantCulture); } catch { }
                bool inBand = _v >= st.A && _v <= st.B;
                readout = Mathf.Max(0f, need + 1.5f - _t).ToString("0.0") + " s  " + (_v > 0.94f ? "TOO HOT!" : inBand ? "in the green" : _v < st.A ? "too cool" : "too hot");
                break;
            }
        }
        if (readout != null) Label(1030, 50, 190, 34, readout, 16, Color.white);

        // Failure messages are matched by how they begin and shown in red; all others show in
        // green.
        if (_stepMsg != null)
            Label(220, 790, 800, 50, _stepMsg, 26, _stepMsg.StartsWith("Burnt") || _stepMsg.StartsWith("It over") || _stepMsg.StartsWith("Sloppy") ? Bad : Good, TextAnchor.MiddleCenter);
    }

    // ===== dev mode =====

    /// <summary>Stage the named station's steps at one step and progress,
    /// frozen so it can be looked at.</summary>
    internal static string DevDemo(string station, int recipe, int step, float prog)
    {
        // Finds the first placed station whose name contains the text, ignoring case.
        LabStations.Station st = LabStations.All.Find(x => x.P?.Go != null && x.Spec != null
            && x.Spec.Name.IndexOf(station, StringComparison.OrdinalIgnoreCase) >= 0);
        if (st == null) return "no placed station " + station;
        if (!Open) Show(st);
        _st = st; recipe = Mathf.Clamp(recipe, 0, st.Spec.Recipes.Length - 1); _sel = recipe;
        RecipeSpec r = st.Spec.Recipes[recipe];
        _steps = StepsFor(st.Spec, r);
        _score = new float[_steps.Count];
        _gSt = st; _gRecipe = recipe; _gN = 1; _gR = r; _burnt = false;
        _soil = IsGrow(st.Spec) ? "soil" : null;
        _stepMsg = null;
        _si = Mathf.Clamp(step, 0, _steps.Count - 1);
        // Earlier steps count as scoring 0.9, so completing from here averages high.
        for (int i = 0; i < _si; i++) _score[i] = 0.9f;
        ResetStep();
        Step sp = _steps[_si];
        switch (sp.K)
        {
            case SK.Pour: _v = prog; _poured = true; break;
            // Each kind is pre-set to the given progress; stirring is marked as 90% good.
            case SK.Stir: _ang = prog * sp.A * Mathf.PI * 2f; _stirAll = 1f; _stirIn = 0.9f; break;
            case SK.Heat: _v = prog; _t = 3; break;
            case SK.Click: _hits = (int)(prog * sp.A); break;
            case SK.Time: _marker = prog; _presses = (int)(prog * sp.A); break;
            case SK.Shake: _shake = prog * 80 * 65; break;
        }
        // Frozen so the staged state holds still; _rigFor -1 forces the rig to be built for the
        // new step.
        _devFreeze = true;
        _rigFor = -1;
        return st.Spec.Name + " / " + r.Name + ": step " + (_si + 1) + " of " + _steps.Count + ": " + sp.T;
    }

    internal static string DevComplete(float score)
    {
        if (!StepsActive) return "no steps open";
        _devFreeze = false;
        // Every step gets the same score, and a score of 0 or less counts as burnt, which means a
        // shift of -2.
        for (int i = 0; i < _score.Length; i++) _score[i] = score;
        _burnt = score <= 0;
        LabStations.Station st = _gSt;
        // The queue length before and after, plus the last queued quality and the toast, let the
        // result be checked from outside.
        int before = st.Queue.Count;
        FinishSteps();
        return "queue " + before + " -> " + st.Queue.Count + (st.Queue.Count > 0 ? " last q " + st.Queue[st.Queue.Count - 1] : "") + " | " + _toast;
    }

    internal static string DevUnfreeze()
    {
        StepsCleanup();
        return "ok";
    }

    #region The hands-on loading steps

    private enum SK { Pour, Stir, Heat, Click, Time, Shake }

    /// <summary>
    /// A single step. A and B mean different things per kind: the fill line for a pour, turns for a
    /// stir, the band's low and high for heat, and counts of spots or presses for click and timing.
    /// </summary>
    private sealed class Step
    {
        public SK K;
        public string T;     // shown as the title
        public string H;     // shown as the how-to line
        public float A, B;

        public Step(SK k, string t, string h, float a = 0f, float b = 0f)
        {
            K = k;
            T = t;
            H = h;
            A = a;
            B = b;
        }
    }

    private static List<Step> _steps;
    /// <summary>
    /// The canvas rectangle of the work area, in the same units as R and MouseV.
    /// </summary>
    private static readonly Rect Area = new(404f, 150f, 808f, 600f);
    private static readonly Color Glass = new(0.78f, 0.84f, 0.9f, 0.55f);
    private static readonly Color Well = new(0.17f, 0.18f, 0.2f);
    /// <summary>
    /// Per-step markers reset by ResetStep. A _doneAt of -1 means the step is still running,
    /// _released -1 means no release is pending, and NaN means no earlier mouse sample.
    /// </summary>
    private static float _dir = 1f, _doneAt = -1f, _released = -1f, _lastAng = float.NaN, _lastX = float.NaN;
    /// <summary>
    /// The frame StepsTick last ran on, for its once-per-frame guard.
    /// </summary>
    private static int _tickFrame = -1;
    /// <summary>
    /// One shared generator for target spots, zones and timing.
    /// </summary>
    private static System.Random _rng = new();

    #endregion
}
