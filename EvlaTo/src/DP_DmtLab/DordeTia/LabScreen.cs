using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using MelonLoader;
using UnityEngine;

using DP_DmtLab.ZenroLix;
namespace DP_DmtLab.DordeTia;

/// <summary>
///     The lab's own screen, every piece sized to where it stands.
///     Recipes up top, the inputs the picked one takes, what it
///     makes, and the input buttons at the bottom.
/// </summary>
internal static class LabScreen
{
    private const string MenuName = "DordeTiacreen";

    public static bool Open;

    private static LabStations.Station _st;

    // The recipe picked on the screen, which need not be the one in
    // flight.
    private static int _sel;
    private static int _recScroll;
    private static LabStations.Station _recFor;

    private static int _openedFrame;
    private static float _openedAt;
    private static float _ox, _oy;

    private static float _toastUntil;
    private static string _toast;

    // When the worker and shelf labels are next refreshed.
    private static float _labelsAt;

    // The screen's colours.
    private static readonly Color Bg = new(0.055f, 0.06f, 0.065f, 0.97f);
    private static readonly Color Row = new(0.12f, 0.13f, 0.14f);
    private static readonly Color Sub = new(0.7f, 0.72f, 0.75f);
    private static readonly Color Dim = new(0.2f, 0.21f, 0.22f);
    private static readonly Color Steel = new(0.27f, 0.29f, 0.32f);
    private static readonly Color Good = new(0.45f, 0.85f, 0.5f);
    private static readonly Color Bad = new(0.95f, 0.45f, 0.4f);
    private static readonly Color Gold = new(0.95f, 0.75f, 0.3f);

    private static Color Accent => GameBlue;

    // An Esc close waits a few frames, so the press is over before
    // the screen stops drawing.
    private static int _closeAt = -1;
    private static float _s = 1f;

    // The worker and shelf button labels, refreshed every half second
    // while the screen is up.
    private static string _wLabel = "";
    private static string _sLabel = "";
    private static string _oLabel = "";

    // The game's own blue, for the buttons that mean "the game's".
    private static readonly Color GameBlue = new(0.22f, 0.47f, 0.86f);
    private static readonly Color Head = new(0.64f, 0.68f, 0.74f);

    public static void Show(LabStations.Station st)
    {
        if (Open || st == null) return;
        Open = true;
        _st = st;
        _closeAt = -1;
        _toast = null;
        _labelsAt = 0f;
        // The screen opens on the recipe in flight, if any.
        _sel = st.Queue.Count > 0 ? st.Recipe : Mathf.Clamp(st.Recipe, 0, Math.Max(0, st.Spec.Recipes.Length - 1));
        _openedFrame = Time.frameCount;
        _openedAt = Time.unscaledTime;
        ElleFen.FortifyApi.OpenMenu(MenuName);
        // Game input is held off and typing mode is asked for while the screen is up, and Close
        // undoes both. A Typing call that throws is ignored, so the screen still opens.
        InputUtil.Suppressed = true;
        try { ElleFen.FortifyApi.Typing(true); } catch { }
    }

    public static void Close()
    {
        if (!Open) return;
        // Any hands-on run is torn down first, so the camera override and the props never outlive
        // the screen.
        StepsCleanup();
        Open = false;
        _closeAt = -1;
        _st = null;
        InputUtil.Suppressed = false;
        try { ElleFen.FortifyApi.Typing(false); } catch { }
        ElleFen.FortifyApi.CloseMenu(MenuName);
    }

    public static void Update()
    {
        if (!Open) return;

        // The table was stored away while it stood, or the scene
        // changed. Nothing this screen could still do has anything to
        // act on, so it lets go.
        if (_st?.P?.Go == null) { Close(); return; }

        // The hands-on steps own the screen while they run.
        if (StepsActive) { StepsTick(); return; }

        // Esc only schedules the close three frames ahead, while the use key closes at once.
        // Neither key is read in the first two frames after opening.
        if (_closeAt >= 0)
        {
            if (Time.frameCount >= _closeAt) Close();
        }
        else if (Time.frameCount - _openedFrame >= 2)
        {
            // Raw reads, since the game's own input is held off while
            // the screen is up.
            if (InputUtil.RawDown(KeyCode.Escape)) { _closeAt = Time.frameCount + 3; return; }
            // A grace period first, so the keypress that opened it
            // cannot also close it.
            if (Time.unscaledTime - _openedAt > 0.3f && InputUtil.RawDown(ElleFen.FortifyApi.UseKey)) Close();
        }
    }

    private static void Toast(string s)
    {
        _toast = s;
        // Toasts last five seconds of unscaled time, so they still run out while game time is
        // stopped.
        _toastUntil = Time.unscaledTime + 5f;
    }

    /// <summary>
    /// Turns panel coordinates into screen pixels with the current scale and offset, so every
    /// position below is written in the 1240 by 900 grid.
    /// </summary>
    private static Rect R(float x, float y, float w, float h)
        => new(_ox + x * _s, _oy + y * _s, w * _s, h * _s);

    /// <summary>
    /// Font sizes scale with the panel but never drop below 9. Size 14 at half scale would be 7, so
    /// 9 is used.
    /// </summary>
    private static int F(int size) => Mathf.Max(9, Mathf.RoundToInt(size * _s));

    private static void Label(float x, float y, float w, float h, string text, int size,
        Color c, TextAnchor a = TextAnchor.MiddleLeft, bool bold = true)
        => Ui.Text(R(x, y, w, h), text, F(size), c, a, bold);

    private static bool Button(float x, float y, float w, float h, string label, Color col,
        bool enabled = true, int size = 16, bool selected = false)
    {
        var r = R(x, y, w, h);
        var hover = enabled && Ui.Hover(r);
        // Hover lifts the colour 18 percent toward white. A disabled button is drawn in Dim and
        // never reports a click.
        var c = !enabled ? Dim : hover ? Color.Lerp(col, Color.white, 0.18f) : col;
        Ui.Fill(r, c);
        if (label != null)
            Ui.Text(r, label, F(size), enabled ? Color.white : new Color(0.5f, 0.5f, 0.52f),
                TextAnchor.MiddleCenter);
        return enabled && Ui.Click(r);
    }

    /// <summary>
    ///     An item's icon from the game's ItemData, or a bare square
    ///     of its own if it has none to show.
    /// </summary>
    private static void Icon(float x, float y, float size, Sprite sp, Color fallback)
    {
        // The dark well is always drawn. The fallback square fills the middle half of it.
        Ui.Fill(R(x, y, size, size), new Color(0.08f, 0.085f, 0.09f));
        try
        {
            // Reading the sprite or its texture can throw for a destroyed object. Any throw falls
            // through to the fallback square.
            if (sp != null && sp.texture != null)
            {
                Ui.Image(R(x + 2, y + 2, size - 4, size - 4), sp.texture);
                return;
            }
        }
        catch { }
        Ui.Fill(R(x + size * 0.25f, y + size * 0.25f, size * 0.5f, size * 0.5f), fallback);
    }

    public static string Dur(float minutes)
    {
        // Rounds to whole minutes and treats anything negative as zero. 135.4 gives "2 h 15 min",
        // 120 gives "2 h", and 59.6 rounds to 60 and gives "1 h".
        var m = Mathf.Max(0, Mathf.RoundToInt(minutes));
        if (m >= 60)
        {
            var h = m / 60;
            m %= 60;
            return m == 0 ? h + " h" : h + " h " + m + " min";
        }
        return m + " min";
    }

    public static void Draw()
    {
        if (!Open || _st == null) return;

        // The panel is laid out on a 1240 by 900 grid and scaled to fit the screen, 10 percent
        // over a 1920x1080 fit, and held between half and double size. At 1920x1080 the scale is
        // 1.1, so the panel comes out 1364 by 990 pixels.
        _s = Mathf.Clamp(Mathf.Min(Screen.height / 1080f, Screen.width / 1920f) * 1.1f, 0.5f, 2f);
        // Centres the scaled panel: at 1920x1080 the offset is 278 by 45 pixels. A panel larger
        // than the screen gets a negative offset.
        _ox = (Screen.width - 1240 * _s) * 0.5f;
        _oy = (Screen.height - 900 * _s) * 0.5f;

        var st = _st;
        var spec = st.Spec;

        // The hands-on steps draw their own whole screen.
        if (StepsActive) { DrawSteps(spec); return; }

        // The panel's background, so it reads against a busy world.
        Ui.Fill(R(0, 0, 1240, 900), Bg);

        Label(28, 16, 800, 44, spec.Name.ToUpperInvariant(), 30, Color.white);
        Label(28, 56, 1000, 22, LabHost.Def.Title + ". Load batches from your pockets or give it to a worker. It runs in game time and keeps what it makes until you take it.", 14, Sub, bold: false);

        if (Button(1080, 18, 132, 40, "Close (Esc)", Steel, size: 15)) { Close(); return; }

        // Recipe list, left. Scrolls a few at a time, so any number
        // of them fits.
        Label(28, 96, 330, 24, "RECIPES", 14, Head);
        // Five rows of 76 fill the 380-high list area from 124 to 504. Inside Draw, this constant
        // hides the Show method.
        const int Show = 5;
        var maxScroll = Math.Max(0, spec.Recipes.Length - Show);
        // The scroll is set again only when a different station is shown, and it places the picked
        // recipe as the last visible row. Picking recipe 7 of 12 gives a scroll of 3, which shows
        // rows 3 to 7.
        if (!ReferenceEquals(_recFor, st))
        {
            _recFor = st;
            _recScroll = Mathf.Clamp(_sel - Show + 1, 0, maxScroll);
        }
        // The wheel over the list scrolls it.
        try
        {
            var e = Event.current;
            // Only a wheel turn over the list moves it, one row per notch. The event is used up,
            // so nothing else under it reacts. Anything thrown while reading the event is ignored.
            if (e != null && e.type == EventType.ScrollWheel && R(28, 124, 330, 380).Contains(e.mousePosition))
            {
                _recScroll += e.delta.y > 0 ? 1 : -1;
                e.Use();
            }
        }
        catch { }
        // Clamped after the wheel, so the scroll always stays between 0 and the start of the last
        // full page.
        _recScroll = Mathf.Clamp(_recScroll, 0, maxScroll);
        if (maxScroll > 0)
        {
            // These buttons move a whole page of five, where the wheel moves one row. Both stop at
            // the ends.
            if (Button(28, 508, 160, 40, "Previous", Steel, _recScroll > 0, size: 15)) _recScroll = Mathf.Max(0, _recScroll - Show);
            if (Button(198, 508, 160, 40, "More", Steel, _recScroll < maxScroll, size: 15)) _recScroll = Mathf.Min(maxScroll, _recScroll + Show);
            // Shown one-based: a scroll of 3 over 12 recipes reads "4-8 of 12 recipes".
            Label(28, 550, 330, 22, $"{_recScroll + 1}-{Math.Min(spec.Recipes.Length, _recScroll + Show)} of {spec.Recipes.Length} recipes (scroll for more)", 12, Sub, bold: false);
        }
        for (var i = _recScroll; i < spec.Recipes.Length && i < _recScroll + Show; i++)
        {
            var r = spec.Recipes[i];
            var y = 124 + (i - _recScroll) * 76;
            var on = i == _sel;
            var rr = R(28, y, 330, 68);
            var hoverR = Ui.Hover(rr);
            // The picked recipe wears the accent colour; the one
            // running gets a green edge.
            Ui.Fill(rr, on ? new Color(Accent.r * 0.6f, Accent.g * 0.6f, Accent.b * 0.6f)
                : hoverR ? new Color(0.17f, 0.18f, 0.2f) : Row);
            Icon(36, y + 8, 52, LabInv.IconOfOutput(r), Accent);
            Label(98, y + 6, 254, 30, r.Name, 17, Color.white);
            Label(98, y + 34, 254, 26, $"Makes {r.OutQty}, {Dur(LabStations.Minutes(r))} a batch", 13, Sub, bold: false);
            // The green edge needs batches queued, since Recipe keeps its value even when the
            // queue is empty.
            if (st.Queue.Count > 0 && st.Recipe == i)
                Ui.Fill(R(28, y, 5, 68), Good);
            if (Ui.Click(rr))
            {
                _sel = i;
                // If one of your workers makes this table's things,
                // picking a recipe here changes what *they* make.
                if (st.Job != null && !string.IsNullOrEmpty(st.Job.Worker) && st.Job.Recipe != i)
                {
                    // Only runs when a worker holds the station and its recipe differs. The change
                    // is stored at once, so it holds after the screen closes.
                    st.Job.Recipe = i;
                    LabStations.Store(st);
                    Toast($"Your worker makes {r.Name} from now on.");
                }
            }
        }

        // Clamped again here, since _sel may still point past the end of the list. With no recipes
        // the card stays empty.
        var sel = spec.Recipes.Length > 0
            ? spec.Recipes[Mathf.Clamp(_sel, 0, spec.Recipes.Length - 1)]
            : null;

        // The picked recipe's card, right and large.
        Ui.Fill(R(384, 96, 828, 470), Row);
        if (sel != null)
        {
            Label(404, 104, 788, 34, sel.Name, 24, Color.white);
            if (!string.IsNullOrEmpty(sel.Note))
                Label(404, 136, 788, 22, sel.Note, 14, Sub, bold: false);

            Label(404, 166, 300, 22, "TAKES, EACH BATCH", 13, Head);
            var y = 192f;
            // Compared below against batch counts: one, five, and the number the last button
            // loads.
            var canLoad = LabStations.CanMake(sel);
            foreach (var inp in sel.Inputs)
            {
                var have = LabInv.Have(inp);
                var enough = have >= inp.Qty;
                Icon(404, y, 46, LabInv.IconOf(inp), Steel);
                Label(462, y, 420, 46, $"{inp.Qty} x {LabInv.NameOf(inp)}", 18, Color.white);
                Label(952, y, 240, 46, $"you have {have}", 16, enough ? Good : Bad, TextAnchor.MiddleRight);
                y += 54;
            }

            y += 6;
            Label(404, y, 300, 22, "MAKES", 13, Head);
            y += 26;
            Icon(404, y, 46, LabInv.IconOfOutput(sel), Accent);
            var outName = sel.OutProduct == null ? LabInv.ItemName(sel.OutItem) : LabHost.Def.Product(sel.OutProduct)?.Name;
            Label(462, y, 460, 46, $"{sel.OutQty} x {outName}", 18, Color.white);
            // What the quality line says depends on whether the table's
            // things are a product or a flat item, and on whether a
            // product goes in: then it comes out one step better when
            // the recipe boosts it, else as good as what went in.
            var hasProductInput = false;
            // An input that takes any of a type counts as a product going in, the same as one that
            // names a product.
            foreach (var pin in sel.Inputs) if (pin.Product != null || pin.AnyOfType) hasProductInput = true;
            var quality = sel.OutProduct == null ? ""
                : !hasProductInput ? "quality: " + LabInv.QualityName(sel.Quality)
                : sel.Boost > 0 ? "quality: one step better than what goes in"
                : "quality: as good as what goes in";
            Label(882, y, 310, 46, quality, 14, Sub, TextAnchor.MiddleRight, bold: false);
            y += 62;

            // A batch goes in through the hands-on steps when they are on.
            if (st.Queue.Count > 0 && st.Recipe != _sel)
            {
                // Another recipe is refused while batches of a different one are queued. The
                // running recipe can still be topped up below.
                Label(404, y, 788, 40, "Busy with " + st.Current?.Name + ". Wait for it to finish to start another recipe (you can still load more of that one).", 15, Gold, bold: false);
            }
            else
            {
                if (Button(404, y, 210, 46, "Load 1 batch", Accent, canLoad >= 1, 17))
                    LoadByHand(st, _sel, 1, sel);
                if (Button(628, y, 210, 46, "Load 5 batches", Steel, canLoad >= 5, 17))
                    LoadByHand(st, _sel, 5, sel);
                // The last button loads at most fifty at a time, so with 73 possible it loads 50.
                var many = Math.Min(canLoad, 50);
                if (Button(852, y, 230, 46, many > 0 ? $"Load all I can ({many})" : "Load all I can", Steel, many >= 1, 17))
                    LoadByHand(st, _sel, many, sel);
                if (canLoad < 1)
                    Label(1096, y, 96, 46, "Not enough in your pockets.", 14, Bad, bold: false);
            }
        }

        // The worker given the station, and its shelves. Each click
        // picks the next one.
        Ui.Fill(R(28, 584, 1184, 106), Row);
        Label(48, 592, 120, 22, "WORKER", 13, Head);
        var job = st.Job;
        var has = job != null && !string.IsNullOrEmpty(job.Worker);
        // The three labels are worked out only twice a second. A click on one of them sets the
        // time back to zero, so the next frame shows the new choice.
        if (Time.unscaledTime >= _labelsAt)
        {
            _labelsAt = Time.unscaledTime + 0.5f;
            _wLabel = LabWorkers.WorkerLabel(st);
            _sLabel = LabWorkers.ShelfLabel(st, false);
            _oLabel = LabWorkers.ShelfLabel(st, true);
        }
        Label(150, 592, 1040, 22, !has
                ? "Give the station to one of your workers: they keep it loaded from a shelf and put what's made on a shelf."
                : $"Keeps up to {LabWorkers.JobQ} batches of {LabWorkers.RecipeOf(st)?.Name} loaded from a shelf and puts what's made on a shelf. Click a recipe to change it.",
            13, Sub, bold: false);
        if (Button(48, 620, 330, 40, _wLabel, has ? Accent : Steel, size: 15))
        { Toast(LabWorkers.NextWorker(st, _sel)); _labelsAt = 0; }
        if (Button(392, 620, 330, 40, _sLabel, Steel, has, 15))
        { Toast(LabWorkers.NextShelf(st, false)); _labelsAt = 0; }
        if (Button(736, 620, 290, 40, _oLabel, Steel, has, 15))
        { Toast(LabWorkers.NextShelf(st, true)); _labelsAt = 0; }
        // No job reads as restock on. The button is disabled without a worker, so job is set
        // whenever the click goes through.
        var restock = job?.Restock ?? true;
        if (Button(1040, 620, 152, 40, restock ? "Restock: on" : "Restock: off",
            restock ? Good * 0.55f + Color.black * 0.45f : Steel, has, 15))
        {
            job.Restock = !restock;
            LabStations.Store(st);
            Toast(job.Restock
                ? "The lab's own supplies on the supply shelf are bought from the bank when they run low. What goes in from you never is."
                : "Restock off: keep the supply shelf stocked yourself.");
        }
        if (has && !string.IsNullOrEmpty(job.Status))
            Label(48, 664, 1144, 22, job.Status, 14, job.Problem ? Gold : Good, bold: false);

        // What the table is doing.
        Ui.Fill(R(28, 704, 1184, 168), Row);
        Label(48, 712, 400, 22, "AT THE STATION", 13, Head);
        var cur = st.Current;
        if (st.Working && cur != null)
        {
            var frac = LabStations.Progress(st);
            // What is left of this batch plus every queued batch after it, all timed at the
            // current recipe. A 30-minute batch 40 percent through with 3 queued leaves 18 + 60 =
            // 78 minutes, shown as "1 h 18 min".
            var remaining = (1f - frac) * LabStations.Minutes(cur) + ((st.Queue.Count - 1) * LabStations.Minutes(cur));
            Label(48, 736, 700, 30, $"{spec.Verb}: {cur.Name}, {st.Queue.Count} batch{(st.Queue.Count == 1 ? "" : "es")} to go ({LabInv.QualityName(st.Queue[0])})", 18, Color.white);
            Ui.Fill(R(48, 772, 620, 18), new Color(0.06f, 0.06f, 0.07f));
            Ui.Fill(R(48, 772, 620 * frac, 18), Accent);
            Label(680, 766, 420, 30, $"{frac * 100f:0}%   this batch done in {Dur((LabStations.Minutes(cur) * (1f - frac)))}   all done in {Dur(remaining)}", 14, Sub, bold: false);
        }
        else
        {
            Label(48, 736, 900, 30, "Idle. Pick a recipe and load a batch.", 18, Sub, bold: false);
        }

        // What it has made, taken one click at a time.
        if (st.Tray.Count > 0)
        {
            var sb = new System.Text.StringBuilder("Ready: ");
            for (var i = 0; i < st.Tray.Count; i++)
            {
                var pile = st.Tray[i];
                if (i > 0) sb.Append(", ");
                sb.Append(pile.N).Append(" x ").Append(LabInv.ItemName(pile.Id));
                // A pile with a negative quality is listed with no quality.
                if (pile.Q >= 0) sb.Append(" (").Append(LabInv.QualityName(pile.Q)).Append(')');
            }
            Label(48, 804, 880, 40, sb.ToString(), 16, Good);
            if (Button(940, 802, 252, 46, "Take everything", Accent, size: 17))
            {
                var t = LabStations.Take(st);
                // Anything still on the tray after a take is read as full pockets. Nothing taken
                // at all means no room.
                Toast(t > 0
                    ? st.Tray.Count > 0 ? $"Took {t}. Your pockets are full; the rest stays here." : $"Took {t}."
                    : "No room in your pockets.");
            }
        }
        else Label(48, 804, 700, 40, "Nothing ready yet.", 15, Sub, bold: false);

        if (_toast != null && Time.unscaledTime < _toastUntil)
            Label(28, 874, 1184, 22, _toast, 15, Gold, TextAnchor.MiddleCenter);

        if (ElleFen.FortifyApi.DevKeys)
        {
            if (Button(462, 60, 140, 28, LabWorkers.DevOnShift ? "Dev: shift ON" : "Dev: shift off", Dim, size: 12)) LabWorkers.DevOnShift = !LabWorkers.DevOnShift;
            if (Button(612, 60, 140, 28, "Dev: stock shelf", Dim, size: 12)) LabWorkers.DevStock(st);
            if (Button(762, 60, 140, 28, "Dev: finish", Dim, size: 12)) LabStations.DevFinish(st);
            if (Button(912, 60, 140, 28, "Dev: give all", Dim, size: 12)) LabHost.DevGiveAll();
            if (Button(1062, 60, 140, 28, "Dev: customer", Dim, size: 12)) { Close(); LabNpcs.DevCustomer(); }
        }
    }

    internal static void Loaded(int n, RecipeSpec r)
    {
        // A count of zero or less always means the pockets fell short.
        if (n <= 0) { Toast("Not enough in your pockets for a batch."); return; }
        Toast($"Loaded {n} batch{(n == 1 ? "" : "es")} of {r.Name}.");
    }

    // ===================================================================
    //  PUTTING THE STATION IN ORDER BY HAND.
    //
    //  Before a batch goes into the station it is made ready by a few
    //  short acts: pouring to a line, stirring, holding a heat, clicking
    //  spots, timing a marker, shaking. How well they went shapes the
    //  result: quality up, quality the same, quality down, burnt.
    //
    //  The acts are built as plain props on the station and watched
    //  through the game's own camera. The menu setting turns the whole
    //  thing off and each batch goes in straight.
    // ===================================================================

    /// <summary>Whether loading a station is done by hand. The menu setting, default on.</summary>
    internal static MelonPreferences_Entry<bool> HandsOnPref;

    /// <summary>
    ///     What one run of the steps adds to the quality of the finished
    ///     things, passed through <see cref="LabStations.Load"/>. Never
    ///     left holding anything between runs.
    /// </summary>
    internal static int StepShift;

    /// <summary>
    /// Read on each use. A missing setting, or one that throws when read, counts as on.
    /// </summary>
    internal static bool HandsOn
    {
        get { try { return HandsOnPref == null || HandsOnPref.Value; } catch { return true; } }
    }

    /// <summary>
    /// A run is in progress exactly while _steps is set. StepsCleanup clearing it is what ends a
    /// run everywhere.
    /// </summary>
    internal static bool StepsActive => _steps != null;

    // The run in progress.
    private static List<Step> _steps;
    private static int _si;
    private static float[] _score;
    private static LabStations.Station _gSt;
    private static int _gRecipe;
    private static int _gN;
    private static RecipeSpec _gR;
    private static bool _burnt;
    private static string _soil;
    private static string _stepMsg;

    // The state of the step being done.
    private static float _v;
    private static float _t;
    private static float _ang;
    private static float _inBand;
    private static float _hot;
    private static float _marker;
    private static float _zone;
    private static float _pressSum;
    private static float _shake;
    private static float _stirIn;
    private static float _stirAll;
    private static int _hits;
    private static int _misses;
    private static int _presses;
    private static Vector2 _target2;
    private static bool _poured;
    private static float _dir = 1f;
    private static float _doneAt = -1f;
    private static float _released = -1f;
    private static float _lastAng = float.NaN;
    private static float _lastX = float.NaN;
    private static float _shakeRecent;
    private static int _tickFrame = -1;
    private static System.Random _rng = new();

    // The props on the station.
    private static GameObject _rig;
    private static Transform _vessel;
    private static Transform _fill;
    private static Transform _src;
    private static Transform _stream;
    private static Transform _line;
    private static Transform _spoon;
    private static Transform _flame;
    private static Transform _tube;
    private static Transform _merc;
    private static Transform _bandT;
    private static Transform _slider;
    private static Transform _zoneT;
    private static Transform _jar;
    private static Transform _target;
    private static Transform _pot;
    private static Transform _surface;
    private static Vector3 _work;
    private static Vector3 _fwd;
    private static Vector3 _right;
    private static float _top;
    private static Vector3 _spoonAt;
    private static bool _bedPour;
    private static bool _devFreeze;

    // The acts and the stations they are seen against.
    private enum SK { Pour, Stir, Heat, Click, Time, Shake }

    private sealed class Step
    {
        /// <summary>
        /// K is the act, T the title and H the help line. A and B depend on the act: Pour has the
        /// line to reach, from 0 to 1; Stir has the full turns; Heat has the low and high edges of
        /// the green; Click has the spots and Time the presses to make. Shake has A set to 1, and
        /// nothing reads it.
        /// </summary>
        public SK K; public string T, H; public float A, B;
        public Step(SK k, string t, string h, float a = 0, float b = 0)
        { K = k; T = t; H = h; A = a; B = b; }
    }

    private static Step P(string t, float line, string h = "Hold the mouse to pour, let go at the line.") => new(SK.Pour, t, h, line);
    private static Step S(string t, float rounds, string h = "Move the mouse round in circles, not too fast, not too slow.") => new(SK.Stir, t, h, rounds);
    /// <summary>
    /// A heat step's length rides at the end of its help, after a bar. It is written with the
    /// invariant culture so it parses back on any locale: 8 seconds gives "...green.|8". StepsTick
    /// and DrawSteps parse it, and DrawSteps cuts it off the help it shows.
    /// </summary>
    private static Step H(string t, float lo, float hi, float secs, string h = "Hold the mouse to turn the heat up, let go to let it cool. Keep it in the green.") => new(SK.Heat, t, h + "|" + secs.ToString(System.Globalization.CultureInfo.InvariantCulture), lo, hi);
    private static Step C(string t, int n, string h = "Click each spot as it shows up.") => new(SK.Click, t, h, n);
    private static Step T(string t, int n, string h = "Click when the marker is in the green.") => new(SK.Time, t, h, n);
    private static Step K(string t, string h = "Move the mouse quickly left and right.") => new(SK.Shake, t, h, 1f);

    /// <summary>
    /// A station counts as a grow bed by its verb alone, compared exactly.
    /// </summary>
    private static bool IsGrow(StationSpec s) => s != null && s.Verb == "Growing";

    /// <summary>
    ///     The order for one recipe, read off the station it is made
    ///     at and, where a station makes several kinds of thing, off
    ///     the recipe's name. Anything the name does not place gets
    ///     the general order: fill it, then mix it.
    /// </summary>
    private static List<Step> StepsFor(StationSpec spec, RecipeSpec r)
    {
        var st = spec?.Name ?? "";
        var rn = r?.Name ?? "";
        // A case-blind search anywhere in the recipe name, so "Slow" also matches "slowly". Where
        // a station has several workings, the first check that matches wins: a name holding both
        // "Cigar" and "Pod" gets the cigar order.
        bool Has(string w) => rn.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0;

        // Stations are told apart by exact, case-sensitive name. Any name not listed falls to the
        // general order at the end.
        switch (st)
        {
            // --- the grow beds -------------------------------------
            case "Poppy Planter":
                return new List<Step>
                {
                    P("Fill the planter with soil", 0.82f),
                    C("Press the seeds into the soil", 5),
                    P("Water it up to the line", 0.68f),
                };
            case "Tobacco Grow Bed":
                return new() { P("Fill the bed with soil", 0.82f), C("Sow the seeds", 6), P("Water it up to the line", 0.66f) };

            // --- boiling them down for the resin -------------------
            case "Resin Kettle":
                return new()
                {
                    P("Scrape the pods into the kettle", 0.74f),
                    H("Simmer it down", 0.45f, 0.64f, 8f),
                    S("Stir until it thickens", 4f),
                    P("Pour it into the tin to set", 0.6f),
                };
            case "Curing Rack":
                return new()
                {
                    C("Hang the leaves on the hooks", 8),
                    H(Has("Slow") ? "Keep the barn warm and steady" : "Set the vents for a slow, even dry",
                      0.4f, 0.6f, Has("Slow") ? 9f : 6f),
                };

            // --- the rolling and the smoke shop --------------------
            case "Smoke Shop Bench":
                // Three workings share this table, told from the
                // recipe's own name.
                if (Has("Cigar"))
                    return new()
                    {
                        S("Shred the binder leaf", 3f),
                        C("Lay the filler leaves", 5),
                        T("Roll it tight - click on the green", 3),
                        C("Band the cigars", 4),
                    };
                if (Has("Pod"))
                    return new()
                    {
                        S("Shred the cured leaf fine", 3f),
                        P("Fill the pods to the line", 0.7f),
                        C("Snap the caps on", 5),
                    };
                return new()
                {
                    S("Shred the cured leaf", 3f),
                    P("Fill the tubes to the line", 0.7f),
                    T("Roll each one - click on the green", 4),
                    C("Pack them", 5),
                };

            // --- the still -----------------------------------------
            case "Dew Still":
                return new()
                {
                    P("Pour the base into the flask", 0.7f),
                    H("Hold the still in the green", 0.5f, 0.68f, 10f),
                    T("Stop the drip at the mark", 3),
                };
            case "Blotter Press":
                if (Has("Sugar"))
                    return new()
                    {
                        C("Drop onto each sugar cube", 8),
                        T("Let them set - click on the green", 2),
                    };
                return new()
                {
                    C("Drop onto each square of the sheet", 10),
                    T("Press the lid down - click on the green", 2),
                    C("Cut the sheet into tabs", 6),
                };

            // --- the bench and the mill -----------------------------
            case "Spirit Extractor":
                return new()
                {
                    S("Grind the bark", 4f),
                    P("Pour in the solvent", 0.7f),
                    K("Shake the jar"),
                    P("Draw off the top layer - stop at the line", 0.5f,
                        "Hold the mouse to draw it up, let go at the line. Go past it and you pull the bottom layer too."),
                    C("Scrape the crystals off the dish", 6),
                };
            case "Blending Table":
                if (Has("Pen"))
                    return new() { S("Mix it down", 3f), P("Fill each pen to the line", 0.65f), C("Cap the pens", 5) };
                if (Has("Gumm"))
                    return new(){ H("Melt the gummy base", 0.45f, 0.6f, 6f), S("Stir it in", 3f), P("Fill the molds", 0.7f) };
                return new() { S("Mix the blend", 4f), P("Pack it to the line", 0.72f) };
            case "Cloud Mill":
                return new() { P("Load the hopper", 0.76f), S("Crank the mill", 5f), K("Sift it fine") };
            case "Fine Mill":
                return new() { P("Load the hopper", 0.76f), S("Crank the mill slow", 6f), K("Sift it fine") };

            // --- the kilns and the press ----------------------------
            case "Halo Kiln":
                if (Has("Stick") || Has("Seraph"))
                    return new()
                    {
                        T("Dip each stick - click on the green", 4),
                        H("Dry them in the kiln", 0.4f, 0.6f, 6f),
                    };
                return new()
                {
                    P("Spread it on the tray", 0.6f),
                    H("Bake it - hold the kiln in the green", 0.55f, 0.72f, 10f),
                    C("Break it into rocks", 7),
                };
            case "Pill Press":
                return new()
                {
                    P("Fill the hopper", 0.75f),
                    S("Mix in the binder", 3f),
                    T("Pull the lever on the green", 5),
                    C("Pick out the good pills", 6),
                };
            case "Rolling Machine":
                if (Has("Blunt"))
                    return new()
                    {
                        S("Grind the weed", 3f),
                        C("Lay the wrap out flat", 3),
                        P("Fill the wrap to the line", 0.7f),
                        T("Roll it up - click on the green", 3),
                    };
                if (Has("Gold"))
                    return new()
                    {
                        S("Grind the weed", 3f),
                        P("Fill the cones to the line", 0.7f),
                        C("Tamp them down", 5),
                        C("Brush on the gold leaf", 5),
                    };
                return new()
                {
                    S("Grind the weed", 3f),
                    P("Fill the cones to the line", 0.7f),
                    C("Tamp them down", 5),
                    T("Twist the tops - click on the green", 3),
                };
            case "Humidor":
                return new()
                {
                    C("Shelve the cigars", 6),
                    H("Keep the humidity in the green", 0.55f, 0.7f, 8f,
                        "Hold the mouse to add moisture, let go to let it dry. Keep it in the green."),
                };
            case "Rosin Press":
                return new()
                {
                    C("Bag the flower", 4),
                    H("Bring the plates up to heat", 0.5f, 0.65f, 6f),
                    P("Pull the handle to the line", 0.72f,
                        "Hold the mouse to press, let go at the line. Too much pressure scorches it."),
                    C("Scrape the rosin off the paper", 6),
                };
            case "Cart Filling Station":
                return new() { C("Line up the empty carts", 5), P("Fill the carts to the line", 0.66f), C("Cap them", 5) };

            // --- the kitchen ----------------------------------------
            case "Butter Infuser":
                return new()
                {
                    H("Melt the butter on low", 0.35f, 0.5f, 5f),
                    S("Stir in the weed", 4f),
                    H("Keep it low and slow", 0.35f, 0.5f, 8f),
                    P("Strain it into the jar", 0.7f),
                };
            case "Bakery Oven":
                return new()
                {
                    S("Mix the batter", 4f),
                    P("Pour it into the tray", 0.7f),
                    T("Take it out on time - click on the green", 1),
                    C("Cut it up", 6),
                };
            case "Candy Kettle":
                return new()
                {
                    H("Bring the sugar up to the green", 0.6f, 0.75f, 8f),
                    S("Stir in the butter", 3f),
                    P("Fill the molds", 0.7f),
                };

            // --- the brewery ----------------------------------------
            case "Jug Fermenter":
            case "Glass Carboy":
            case "Fermenting Bucket":
                return new() { P("Pour in the juice", 0.76f), P("Add sugar up to the line", 0.5f), C("Pitch the yeast", 3), C("Fit the airlock", 1) };
            case "Copper Pot Still":
            case "Reflux Column Still":
                return new()
                {
                    P("Fill the still", 0.7f),
                    H("Bring it up slow", 0.5f, 0.65f, 10f),
                    T("Throw out the first run - click on the green", 1),
                    T("Stop before the tails - click on the green", 1),
                };
            case "Oak Barrel":
                return new() { P("Fill the barrel", 0.8f), C("Hammer the bung in", 4) };
            case "Chest Freezer":
                return new() { P("Fill the tub", 0.7f), C("Skim off the ice", 6) };

            // --- any other station -----------------------------------
            default:
                return new() { P("Load it up to the line", 0.72f), S("Mix it", 3f) };
        }
    }

    /// <summary>How many of this item the pockets hold.</summary>
    private static int HaveItem(string id)
    {
        try
        {
            var inv = LabInv.Inv;
            // No inventory, or a call that throws, reads as none held.
            return (int)(inv == null ? 0 : inv.GetAmountOfItem(id));
        }
        catch { return 0; }
    }

    /// <summary>The first of these the pockets hold, null if none.</summary>
    private static string FirstHave(params string[] ids)
    {
        // Tried in the order given, so the first id held wins.
        foreach (var i in ids) if (HaveItem(i) > 0) return i;
        return null;
    }

    /// <summary>
    ///     Begin loading <paramref name="n"/> batches by hand: work
    ///     through the station's steps in order, and only then put the
    ///     batches in and let it run.
    ///
    ///     With the setting off, or with no steps to do, the batches go
    ///     in straight away.
    /// </summary>
    private static void LoadByHand(LabStations.Station st, int recipe, int n, RecipeSpec r)
    {
        if (n <= 0) { Loaded(0, r); return; }
        List<Step> steps = null;
        try
        {
            // Guests never get the steps. If building the order throws, the batches go in
            // straight.
            if (HandsOn && !ElleFen.FortifyApi.IsGuest)
                steps = StepsFor(st.Spec, r);
        }
        catch { steps = null; }
        if (steps == null || steps.Count == 0)
        {
            Loaded(LabStations.Load(st, recipe, n), r);
            return;
        }
        // Growing needs a watering can in the pockets.
        _soil = null;
        // Checked before the run starts. If it fails, no steps begin and nothing is taken from the
        // pockets.
        if (IsGrow(st.Spec) && HaveItem("wateringcan") < 1)
        { Toast("You need a watering can to water it (Dan's Hardware sells them)."); return; }
        // Nothing is loaded or taken until FinishSteps. The station, recipe and count wait here
        // for it.
        _steps = steps;
        _si = 0;
        _score = new float[steps.Count];
        _gSt = st; _gRecipe = recipe; _gN = n; _gR = r;
        _burnt = false;
        _stepMsg = null;
        ResetStep();
    }

    private static void ResetStep()
    {
        _v = _t = _ang = _inBand = _hot = _marker = 0f;
        _dir = 1f;
        _pressSum = _shake = 0f;
        _doneAt = -1f;
        _released = -1f;
        _lastAng = float.NaN;
        _lastX = float.NaN;
        _stirIn = _stirAll = 0f;
        _hits = _misses = _presses = 0;
        _poured = false;
        // The first green zone of a timing step sits between 0.2 and 0.8 of the meter. Each press
        // rolls a new one.
        _zone = 0.2f + ((float)_rng.NextDouble() * 0.6f);
        NewTarget();
    }

    /// <summary>
    /// A random spot in panel coordinates, x from 470 to 1150 and y from 250 to 680, inside the
    /// work area.
    /// </summary>
    private static void NewTarget()
    {
        // Inside the work area, and clear of the edges.
        _target2 = new Vector2(470f + (float)_rng.NextDouble() * 680f,
            250f + (float)_rng.NextDouble() * (680f - 250f));
    }

    private static void StepDone(float score, string msg = null)
    {
        // Only the first grade of a step counts. Later calls are ignored until ResetStep clears
        // _doneAt.
        if (_doneAt >= 0f) return;
        _score[_si] = Mathf.Clamp01(score);
        _doneAt = Time.unscaledTime;
        // The message follows the unclamped score: 0.85 or more is Perfect, 0.6 Good, 0.4 Okay,
        // and anything lower Sloppy.
        _stepMsg = msg ?? (score >= 0.85f ? "Perfect." : score >= 0.6f ? "Good." : score >= 0.4f ? "Okay." : "Sloppy.");
    }

    private static void CancelSteps()
    {
        // Nothing was put in, so nothing is taken out.
        StepsCleanup();
        Toast("Stopped. Nothing was used.");
    }

    private static void FinishSteps()
    {
        // Everything needed is copied out before StepsCleanup clears _steps and _gSt.
        var st = _gSt;
        var r = _gR;
        var recipe = _gRecipe;
        var n = _gN;
        var scores = _score;
        var burnt = _burnt;
        StepsCleanup();
        if (st == null) return;
        float total = 0;
        foreach (var s in scores) total += s;
        // The mean of the step scores, with the Max guard keeping an empty list from dividing by
        // zero. Scores of 0.9, 0.8 and 1.0 average 0.9, which is one step up.
        total /= Mathf.Max(1, scores.Length);
        // Burnt takes two steps off, clean work gives one, sloppy
        // work takes one.
        var shift = burnt ? -2 : total >= 0.85f ? 1 : total < 0.45f ? -1 : 0;
        // A grow takes one PGR or fertilizer from the pockets, if
        // there is one, for a step more.
        var fed = "";
        // Only a grow bed looks, and PGR is tried before fertilizer. Together with clean work this
        // makes two steps up.
        var pgr = IsGrow(st.Spec) ? FirstHave("pgr", "fertilizer") : null;
        if (pgr != null) shift++;
        // StepShift holds the run's result only for the length of the Load call. The finally puts
        // it back to zero even if Load throws.
        StepShift = shift;
        int made;
        try { made = LabStations.Load(st, recipe, n); }
        finally { StepShift = 0; }
        // A short load leaves the PGR or fertilizer in the pockets.
        if (made <= 0) { Toast("Not enough in your pockets for a batch."); return; }
        // Taken only after the load went in. If the removal throws, the batches stay loaded and
        // the toast leaves the feed out.
        if (pgr != null)
        { try { LabInv.Inv.RemoveAmountOfItem(pgr, 1); fed = ", fed with " + LabInv.ItemName(pgr); } catch { } }
        // Burnt is checked first, so a burnt grow fed with PGR, at a shift of -1, still reads as
        // burnt.
        var outcome = burnt ? "Burnt it: quality down two steps."
            : shift >= 2 ? "Great work: quality up two steps."
            : shift == 1 ? "Clean work: quality up a step."
            : shift < 0 ? "Sloppy: quality down a step."
            : "Decent work: normal quality.";
        Toast($"{outcome} Loaded {made} batch{(made == 1 ? "" : "es")} of {r.Name}{fed}.");
    }

    private static Vector2 MouseV()
    {
        var m = Ui.MousePos;
        // The mouse in panel coordinates, the inverse of R. The floor on the scale keeps the
        // division finite.
        return new Vector2((m.x - _ox) / Mathf.Max(0.01f, _s), (m.y - _oy) / Mathf.Max(0.01f, _s));
    }

    private static readonly Rect Area = new(404, 150, 808, 600);

    private static readonly Color Glass = new(0.78f, 0.84f, 0.9f, 0.55f);
    private static readonly Color Well = new(0.17f, 0.18f, 0.2f);

    /// <summary>What the thing under the hands looks like, by what it holds.</summary>
    private static Color Liquid(Step st)
    {
        var titl = st.T.ToLowerInvariant();
        if (titl.Contains("soil")) return new Color(0.33f, 0.22f, 0.14f);
        if (titl.Contains("water")) return new Color(0.3f, 0.55f, 0.9f);
        if (titl.Contains("sugar")) return new Color(0.93f, 0.92f, 0.88f);
        var w = (LabHost.Def?.Title ?? "").ToLowerInvariant();
        if (w.Contains("lsd")) return new Color(0.62f, 0.45f, 0.92f);
        if (w.Contains("dmt")) return new Color(0.95f, 0.76f, 0.36f);
        if (w.Contains("angel")) return new Color(0.86f, 0.87f, 0.95f);
        if (w.Contains("poppy")) return new Color(0.36f, 0.2f, 0.1f);
        if (w.Contains("tobacco")) return new Color(0.58f, 0.4f, 0.2f);
        if (w.Contains("pill")) return new Color(0.55f, 0.75f, 0.95f);
        if (w.Contains("roll")) return new Color(0.42f, 0.6f, 0.26f);
        if (w.Contains("vape")) return new Color(0.95f, 0.7f, 0.22f);
        if (w.Contains("edible")) return new Color(0.48f, 0.3f, 0.16f);
        if (w.Contains("brew")) return new Color(0.86f, 0.56f, 0.16f);
        return new Color(0.4f, 0.6f, 0.9f);
    }

    // ---------------------------------------------------------------
    //  FRAME LOGIC AND DRAWING.
    //
    //  The steps read the mouse and the keys themselves. The props
    //  under the hands are plain primitives put on the station, with
    //  no collider save the click target, and the game's camera is
    //  pointed at them for the time the steps run.
    // ---------------------------------------------------------------

    private static readonly System.Collections.Generic.List<Transform> _flames = new();
    private static readonly System.Collections.Generic.List<Transform> _bubbles = new();
    private static int _rigFor = -1;

    private static bool _camOn;

    /// <summary>
    ///     One frame of the steps: the build of each step's props, the
    ///     mouse read, the grading and the hand onto the next step or
    ///     the finish. Runs once a frame at most.
    /// </summary>
    private static void StepsTick()
    {
        if (_tickFrame == Time.frameCount) return;
        _tickFrame = Time.frameCount;
        UpdateRig();
        // A dev demo holds the step where it is: nothing is read and
        // nothing is graded.
        if (_devFreeze) return;
        // Esc stops the steps.
        if (InputUtil.RawDown(KeyCode.Escape)) { CancelSteps(); return; }

        // The station is gone: the steps are dropped and nothing is
        // loaded.
        if (_gSt?.P?.Go == null) { StepsCleanup(); return; }

        // One frame counts for at most a tenth of a second, so a hitch cannot jump a pour past its
        // line or a heat into the red.
        var dt = Mathf.Min(0.1f, Time.unscaledDeltaTime);
        // After the step has been passed, hold on the finished thing
        // for a moment, then move on or, at the last, make them.
        if (_doneAt >= 0f)
        {
            // A graded step holds on its result for 0.9 seconds. Then the next step is built, or
            // after the last one the batches go in.
            if (Time.unscaledTime - _doneAt > 0.9f)
            {
                _si++;
                if (_si >= _steps.Count) { FinishSteps(); return; }
                ResetStep();
                _stepMsg = null;
            }
            return;
        }
        var st = _steps[_si];
        var down = InputUtil.MouseHeld(0);
        var pressed = InputUtil.MouseDown(0);
        var m = MouseV();
        _t += dt;

        switch (st.K)
        {
            case SK.Pour:
                // The pour speeds up as it fills: 0.22 a second when empty and 0.28 at half full.
                // Holding again cancels a pending release.
                if (down) { _v += dt * (0.22f + _v * 0.12f); _poured = true; _released = -1f; }
                else if (_poured)
                {
                    // The pour is graded 0.6 seconds after the mouse is let go, so a brief lift
                    // can be followed by more pouring.
                    if (_released < 0f) _released = Time.unscaledTime;
                    else if (Time.unscaledTime - _released > 0.6f) Grade(st);
                }
                // Reaching the top ends the step at once with a score of 0.1.
                if (_v >= 1f) { _v = 1f; StepDone(0.1f, "It overflowed."); return; }
                break;

            case SK.Stir:
                // Round the middle of the pot. The mouse ray meets the
                // plane of the surface, and the spoon follows it.
                if (_pot != null)
                {
                    var ray = MouseRay();
                    // The plane sits at the broth surface, 0.16 above the work spot, the same
                    // height the spoon is kept at.
                    var plane = new Plane(Vector3.up, _work + Vector3.up * 0.16f);
                    if (plane.Raycast(ray, out var d))
                    {
                        var hit = ray.GetPoint(d);
                        var center = _work + Vector3.up * 0.16f;
                        var off = hit - center;
                        off.y = 0;
                        // The spoon is held within 0.09 of the middle. Within 0.025 of the middle
                        // the angle is too unsteady to use, so the last angle is dropped and no
                        // turn is counted.
                        if (off.magnitude > 0.09f) off = off.normalized * 0.09f;
                        _spoonAt = center + off;
                        if (off.magnitude > 0.025f)
                        {
                            var ang = Mathf.Atan2(off.z, off.x);
                            if (!float.IsNaN(_lastAng))
                            {
                                // DeltaAngle takes the short way round, so crossing from +180 to
                                // -180 degrees counts as a small turn.
                                var dAng = Mathf.DeltaAngle(_lastAng * Mathf.Rad2Deg, ang * Mathf.Rad2Deg) * Mathf.Deg2Rad;
                                var rate = Mathf.Abs(dAng) / Mathf.Max(0.001f, dt);
                                // Only plausible movement counts, not a
                                // jump across the pot.
                                if (Mathf.Abs(dAng) < 1.5f)
                                {
                                    _ang += Mathf.Abs(dAng);
                                    // Turning slower than 0.5 radians a second still adds to the
                                    // turns, but not to the timing. A rate of 2 to 11 radians a
                                    // second, about a third of a turn to under two turns a second,
                                    // is timed as good.
                                    if (rate > 0.5f)
                                    {
                                        _stirAll += dt;
                                        // Brisk is good: not crawling,
                                        // not flicking.
                                        if (rate >= 2f && rate <= 11f) _stirIn += dt;
                                    }
                                }
                            }
                            _lastAng = ang;
                        }
                        else _lastAng = float.NaN;
                    }
                }
                // Done after A full turns; 4 turns is about 25.1 radians. The score runs from 0.35
                // with no good stirring to 1 with all of it. With no timed movement at all, it is
                // 1.
                if (_ang >= st.A * Mathf.PI * 2f) { StepDone(_stirAll > 0 ? 0.35f + (_stirIn / _stirAll * 0.65f) : 1f); return; }
                break;

            case SK.Heat:
                // Holding the mouse turns the heat up, letting go lets
                // it cool; a little random wander, and the reading comes
                // from how long it is kept inside the green.
                var dur = 8f;
                // A help line without a readable length leaves the step at 8 seconds.
                try { dur = float.Parse(st.H.Substring(st.H.LastIndexOf('|') + 1), System.Globalization.CultureInfo.InvariantCulture); } catch { }
                // Perlin noise drifts the reading by up to 0.09 a second either way, so a steady
                // hold does not sit still.
                var wander = Mathf.PerlinNoise(Time.unscaledTime * 0.7f, 3.3f) - 0.5f;
                // Held, the reading climbs 0.38 a second. Let go, it falls 0.26 a second. Both are
                // before the drift.
                _v += dt * (down ? 0.38f : -0.26f) + wander * dt * 0.18f;
                _v = Mathf.Clamp01(_v);
                // The first 1.5 seconds do not count, which leaves time to bring the reading up
                // into the green.
                if (_t > 1.5f && _v >= st.A && _v <= st.B) _inBand += dt;
                // Staying above 0.94 for 1.2 seconds in all burns the batch. Below 0.94 the
                // overheat time drains at one second per second, so short spikes are forgiven.
                // Burnt scores zero and marks the whole run, not just this step.
                if (_v > 0.94f) { _hot += dt; if (_hot > 1.2f) { _burnt = true; StepDone(0f, "Burnt it!"); return; } }
                else _hot = Mathf.Max(0f, _hot - dt);
                // The step runs its length plus the 1.5-second lead-in. At most its length can
                // count in the green, so the score tops out at 1: six seconds in the green of 8
                // gives 0.75.
                if (_t >= dur + 1.5f) { StepDone(_inBand / dur); return; }
                break;

            case SK.Click:
                if (pressed)
                {
                    // On the target itself, found by the ray it
                    // casts; a miss is remembered.
                    var hitTarget = false;
                    try
                    {
                        // Every hit within 4 metres, on all layers and including triggers, is
                        // checked against the target, so other colliders in front do not block it.
                        foreach (var h in Physics.RaycastAll(MouseRay(), 4f, -1, QueryTriggerInteraction.Collide))
                            if (_target != null && h.transform == _target) { hitTarget = true; break; }
                    }
                    catch { }
                    if (hitTarget)
                    {
                        _hits++;
                        // A new target appears after each hit until the last, whose target is
                        // removed.
                        if (_hits < (int)st.A) NewTarget3D(st);
                        else if (_target != null) { UnityEngine.Object.Destroy(_target.gameObject); _target = null; }
                    }
                    else _misses++;
                }
                // Accuracy times speed, plus 0.15. Accuracy is hits over hits plus 0.6 per miss.
                // Speed stays full up to a quarter of 1.6A + 2 seconds and reaches zero at 1.25
                // times that. Five spots with one miss in 6 seconds: 5 / 5.6 = 0.89, times 0.65,
                // plus 0.15 gives about 0.73.
                if (_hits >= (int)st.A) { StepDone(Mathf.Clamp01(_hits / (_hits + _misses * 0.6f)) * Mathf.Clamp01(1.25f - _t / ((st.A * 1.6f) + 2)) + 0.15f); return; }
                break;

            case SK.Time:
                // The marker sweeps the meter at 0.95 a second and turns back at each end.
                _marker += _dir * dt * 0.95f;
                if (_marker > 1f) { _marker = 1f; _dir = -1f; }
                else if (_marker < 0f) { _marker = 0f; _dir = 1f; }
                if (pressed)
                {
                    var off = Mathf.Abs(_marker - _zone);
                    // Each press scores 1 within 0.06 of the zone, falling to 0 at 0.36 off. A
                    // press 0.16 off gives 1 - 0.1 / 0.3, about 0.67.
                    _pressSum += Mathf.Clamp01(1f - Mathf.Max(0f, off - 0.06f) / 0.3f);
                    _presses++;
                    // The zone moves after every press, to anywhere from 0.15 to 0.85. The step's
                    // score is the mean over its presses.
                    _zone = 0.15f + (float)_rng.NextDouble() * 0.7f;
                    if (_presses >= (int)st.A) { StepDone(_pressSum / _presses); return; }
                }
                break;

            case SK.Shake:
                if (!float.IsNaN(_lastX))
                {
                    // Only sideways travel counts, summed in panel units in either direction.
                    var dx = Mathf.Abs(m.x - _lastX);
                    _shake += dx;
                    // A smoothed speed that only drives the jar's wobble. It plays no part in the
                    // score.
                    _shakeRecent = Mathf.Lerp(_shakeRecent, dx / Mathf.Max(0.001f, dt) * 0.02f, 0.3f);
                }
                _lastX = m.x;
                // 5200 panel units of travel ends the step. Finishing within 2.7 seconds scores 1,
                // and 9 seconds scores 0.5. The least is 0.2, since the time term bottoms out at
                // zero.
                if (_shake >= 5200f) StepDone(Mathf.Clamp01(1.3f - _t / 9f) + 0.2f);
                break;
        }
    }

    private static void Grade(Step step)
    {
        // How close the pour is to where it needed to be: full marks
        // at the line, fewer off it either way.
        var off = Mathf.Abs(_v - step.A);
        // Full marks within 0.025 of the line, over or under, falling to zero at 0.245 off. A line
        // of 0.7 left at 0.8 gives 1 - 0.075 / 0.22, about 0.66.
        StepDone(Mathf.Clamp01(1f - Mathf.Max(0f, off - 0.025f) / 0.22f));
    }

    // Materials, keyed by name and colour.
    private static Material Mt(string k, Color c, float met = 0.1f, float sm = 0.5f)
    {
        // The colour is part of the key, so each name and shade asks for a material of its own. If
        // the call throws, null comes back and the prop keeps its default material.
        var key = "ws_steps_" + k + "_" + ColorUtility.ToHtmlStringRGBA(c);
        try { return ElleFen.FortifyApi.Mat(key, c, met, sm); } catch { return null; }
    }

    private static Material _glassM;

    private static Material GlassM()
    {
        if (_glassM != null) return _glassM;
        var src = Mt("glass_t", new Color(0.8f, 0.88f, 0.95f), 0.1f, 0.95f);
        if (src == null) return null;
        // A copy of the opaque material, switched to transparent.
        var g = new Material(src);
        // Copied, so the opaque material handed out for this key stays as it is. Each property is
        // set only where the shader has it. A throw leaves the copy as far as it got, and it is
        // still cached.
        try
        {
            if (g.HasProperty("_Surface")) g.SetFloat("_Surface", 1f);
            g.SetOverrideTag("RenderType", "Transparent");
            g.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
            g.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            g.SetInt("_ZWrite", 0);
            g.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            // Queue 3000 is where Unity draws transparent things, after the opaque ones.
            g.renderQueue = 3000;
            var glassCol = new Color(0.8f, 0.88f, 0.95f, 0.22f);
            if (g.HasProperty("_BaseColor")) g.SetColor("_BaseColor", glassCol);
            if (g.HasProperty("_Color")) g.SetColor("_Color", glassCol);
        }
        catch { }
        _glassM = g;
        return g;
    }

    private static Material Gl(string k, Color c)
    {
        // Where no glowing material can be had, a plain one of the same colour stands in.
        try { return ElleFen.FortifyApi.Glow("ws_steps_glow_" + k + "_" + ColorUtility.ToHtmlStringRGBA(c), c); }
        catch { return Mt(k, c); }
    }

    /// <summary>
    ///     A primitive for the props, given its size and place, and
    ///     no collider unless asked, so the player walks through it.
    /// </summary>
    private static Transform Prim(PrimitiveType t, Vector3 pos, Vector3 scale, Material m, bool keepCol = false, Quaternion? rot = null)
    {
        var g = GameObject.CreatePrimitive(t);
        // Place skips renderers with this name, so props left on the station never count toward
        // its size.
        g.name = "WS_Step";
        if (!keepCol)
        {
            var col = g.GetComponent<Collider>();
            if (col != null) UnityEngine.Object.Destroy(col);
        }
        // The rig is the parent, so destroying it takes every prop with it. World position is
        // kept.
        g.transform.SetParent(_rig.transform, true);
        g.transform.position = pos;
        // Faces the player unless a rotation is given.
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

    /// <summary>
    ///     Where the props go: up on the station's work surface, on the
    ///     side the player looks at it from. Measured from the station's
    ///     own renderers and colliders every run.
    /// </summary>
    private static void Place(LabStations.Station st)
    {
        var go = st.P.Go;
        // The station's bounds, from every enabled renderer but the
        // step props.
        var b = new Bounds(go.transform.position, Vector3.zero);
        // The bounds start from the first enabled renderer, so the size-less box at the pivot
        // never stretches them. A station with no renderers keeps that zero-size box.
        var any = false;
        foreach (var r in go.GetComponentsInChildren<Renderer>())
        {
            if (r == null || !r.enabled || r.name == "WS_Step") continue;
            if (!any) { b = r.bounds; any = true; }
            else b.Encapsulate(r.bounds);
        }

        // The work faces the way the player walks up to it.
        var toward = go.transform.position + go.transform.forward * 2f;
        // The player's view decides the front: the main camera, else the local player, else two
        // metres along the station's own forward.
        try
        {
            var cam = Camera.main;
            if (cam != null) toward = cam.transform.position;
            else
            {
                var pl = Il2CppScheduleOne.PlayerScripts.Player.Local;
                if (pl != null) toward = pl.transform.position;
            }
        }
        catch { }
        // Flattened onto the ground. If less than about 0.1 m is left, the station's own forward
        // is used instead.
        _fwd = toward - b.center;
        _fwd.y = 0;
        if (_fwd.sqrMagnitude < 0.01f) _fwd = go.transform.forward;
        _fwd.Normalize();
        _right = Vector3.Cross(Vector3.up, _fwd);

        // Back to the face toward the player, down to the surface.
        var depth = Mathf.Abs(Vector3.Dot(b.extents,
            new Vector3(Mathf.Abs(_fwd.x), 0, Mathf.Abs(_fwd.z))));

        // The surface the work stands on: the highest flat part of the
        // station under that spot, read by a ray down through it.
        var probe = new Vector3(b.center.x, 0, b.center.z) + _fwd * Mathf.Max(0.05f, depth - 0.2f);
        // The probe stands 0.2 back from the face toward the player, and never closer than 0.05 to
        // the centre. Depth is the box's half-size along that direction.
        _top = float.NaN;
        try
        {
            // The ray starts half a metre above the top and runs the full height plus a metre, so
            // it reaches past the bottom.
            var origin = new Vector3(probe.x, b.max.y + 0.5f, probe.z);
            foreach (var h in Physics.RaycastAll(origin, Vector3.down, b.size.y + 1f, -1, QueryTriggerInteraction.Ignore))
            {
                if (h.collider == null) continue;
                // Only the station's own colliders count, no higher than 1.3 above its base and
                // tilted no more than about 45 degrees from level. The highest such hit wins.
                if (!h.collider.transform.IsChildOf(go.transform)) continue;
                // Too high to be a work surface, or not flat.
                if (h.point.y > b.min.y + 1.3f) continue;
                if (h.normal.y < 0.7f) continue;
                if (float.IsNaN(_top) || h.point.y > _top) _top = h.point.y;
            }
        }
        catch { }
        // With no such surface, or one under 0.25 above the base, the work goes 0.9 above the base
        // and 0.25 out past the face, in front of the station.
        if (float.IsNaN(_top) || _top < b.min.y + 0.25f)
        {
            _top = b.min.y + 0.9f;
            probe = new Vector3(b.center.x, 0, b.center.z) + _fwd * (depth + 0.25f);
        }
        _work = new Vector3(probe.x, _top, probe.z);
    }

    /// <summary>
    ///     The view of the work the steps run at, from above and in
    ///     front of it, so the player is looking at what they are
    ///     doing rather than turning round to find it.
    /// </summary>
    private static void CamOn()
    {
        // The camera sits 0.8 out toward the player and 0.55 up, aimed 0.1 above the work spot.
        var aim = _work + Vector3.up * 0.1f;
        var pos = _work + _fwd * 0.8f + Vector3.up * 0.55f;
        // Pulled in short of anything in the way that is not the
        // station itself or the player.
        try
        {
            var seg = pos - aim;
            var len = seg.magnitude;
            // The cast starts 0.25 out from the aim point, so anything that close is never
            // counted.
            var hits = Physics.RaycastAll(aim + seg / len * 0.25f, seg / len, len - 0.25f,
                -1, QueryTriggerInteraction.Ignore);
            foreach (var h in hits)
            {
                if (h.collider == null) continue;
                if (_gSt?.P?.Go != null && h.collider.transform.IsChildOf(_gSt.P.Go.transform)) continue;
                var root = h.collider.transform.root;
                // Anything under a root whose name starts with Player is skipped too.
                if ((root != null ? root.name : "").StartsWith("Player")) continue;
                var d = Vector3.Distance(aim, h.point) - 0.08f;
                // Pulled in to 8 cm short of the nearest block, but never nearer than 0.45 to the
                // aim.
                if (d < len) len = Mathf.Max(0.45f, d);
            }
            pos = aim + seg / seg.magnitude * len;
        }
        catch { }
        var rot = Quaternion.LookRotation(aim - pos, Vector3.up);
        try
        {
            var cam = Il2CppScheduleOne.DevUtilities.PlayerSingleton<Il2CppScheduleOne.PlayerScripts.PlayerCamera>.Instance;
            if (cam != null)
            {
                // Blends in over 0.4 seconds at a field of view of 58, with looking round turned
                // off.
                cam.OverrideTransform(pos, rot, 0.4f, false);
                cam.OverrideFOV(58f, 0.4f);
                cam.SetCanLook(false);
                // Set only when the camera was found, so CamOff undoes only an override that was
                // made.
                _camOn = true;
            }
        }
        catch { }
    }

    private static void CamOff()
    {
        if (!_camOn) return;
        _camOn = false;
        try
        {
            var cam = Il2CppScheduleOne.DevUtilities.PlayerSingleton<Il2CppScheduleOne.PlayerScripts.PlayerCamera>.Instance;
            if (cam != null) { cam.StopTransformOverride(0.4f); cam.StopFOVOverride(0.4f); }
        }
        catch { }
    }

    /// <summary>Tears the built rig down, without closing the steps.</summary>
    private static void KillRig()
    {
        if (_rig != null) { try { UnityEngine.Object.Destroy(_rig); } catch { } }
        _rig = null;
        _rigFor = -1;
        _flames.Clear();
        _bubbles.Clear();
        _surface = _pot = _target = _jar = _zoneT = _slider = _bandT = _merc = _tube = _flame = _spoon = _line = _stream = _src = _fill = _vessel = null;
    }

    internal static void StepsCleanup()
    {
        KillRig();
        CamOff();
        _steps = null;
        _gSt = null;
        // The dev freeze is dropped too, so a later run is read and graded normally.
        _devFreeze = false;
    }

    /// <summary>
    ///     The props for one step, built fresh when the step changes.
    /// </summary>
    private static void BuildRig(Step step)
    {
        KillRig();
        if (_gSt?.P?.Go == null) return;
        // The surface is measured again for every step, so the props follow if the station moved
        // between steps.
        Place(_gSt);
        _rig = new GameObject("WS_LabStepsRig");
        var liquid = Liquid(step);
        var glass = GlassM() ?? Mt("glass", new Color(0.82f, 0.88f, 0.92f), 0.2f, 0.95f);
        var steel = Mt("steel", new Color(0.55f, 0.57f, 0.6f), 0.85f, 0.6f);
        var dark = Mt("dark", new Color(0.12f, 0.12f, 0.13f), 0.4f, 0.4f);
        var liq = Mt("liq", liquid, 0.05f, 0.85f);
        var p = _work;
        switch (step.K)
        {
            case SK.Pour:
            case SK.Shake:
            {
                // A grow bed is poured flat: a wide layer on the bed,
                // the line a green frame round it, and a can or a bag
                // to pour from.
                if ((step.K == SK.Pour) && IsGrow(_gSt.Spec))
                {
                    _bedPour = true;
                    _fill = Prim(PrimitiveType.Cube, p + Vector3.up * 0.01f, new Vector3(0.5f, 0.002f, 0.3f), liq);
                    // The bed's line is a green frame 0.01 + 0.12 A above the surface, matching
                    // the 0.12 full depth the layer rises to. A line of 0.82 sits about 0.11 up.
                    var h = 0.01f + 0.12f * step.A;
                    var gl = Gl("line", new Color(0.3f, 1f, 0.45f));
                    Prim(PrimitiveType.Cube, p + Vector3.up * h + _fwd * 0.15f, new Vector3(0.52f, 0.006f, 0.006f), gl);
                    Prim(PrimitiveType.Cube, p + Vector3.up * h - _fwd * 0.15f, new Vector3(0.52f, 0.006f, 0.006f), gl);
                    Prim(PrimitiveType.Cube, p + Vector3.up * h + _right * 0.26f, new Vector3(0.006f, 0.006f, 0.3f), gl);
                    Prim(PrimitiveType.Cube, p + Vector3.up * h - _right * 0.26f, new Vector3(0.006f, 0.006f, 0.3f), gl);
                    var water = step.T.ToLowerInvariant().Contains("water");
                    _src = Prim(water ? PrimitiveType.Cylinder : PrimitiveType.Cube,
                        p + Vector3.up * 0.42f + _right * 0.13f,
                        water ? new Vector3(0.1f, 0.08f, 0.1f) : new Vector3(0.14f, 0.2f, 0.07f),
                        water ? Mt("can", new Color(0.25f, 0.55f, 0.3f), 0.4f, 0.6f) : Mt("bag", new Color(0.45f, 0.33f, 0.2f), 0.1f, 0.5f));
                    _stream = Prim(PrimitiveType.Cylinder, p + Vector3.up * 0.3f, new Vector3(0.018f, 0.1f, 0.018f), liq);
                    _stream.gameObject.SetActive(false);
                }
                else
                {
                    _bedPour = false;
                    // The glass vessel the work goes in, on a steel base.
                    _vessel = Prim(PrimitiveType.Cylinder, p + Vector3.up * 0.14f, new Vector3(0.17f, 0.14f, 0.17f), glass);
                    Prim(PrimitiveType.Cylinder, p + Vector3.up * 0.004f, new Vector3(0.18f, 0.004f, 0.18f), steel);
                    _fill = Prim(PrimitiveType.Cylinder, p + Vector3.up * 0.01f, new Vector3(0.155f, 0.001f, 0.155f), liq);
                    // The vessel's mark is 0.01 + 0.27 A up, matching the 0.27 full height the
                    // fill rises to in UpdateRig. A line of 0.7 sits about 0.2 up.
                    if (step.K == SK.Pour)
                    {
                        // The mark to pour to, as a green ring.
                        _line = Prim(PrimitiveType.Cylinder, p + Vector3.up * (0.01f + 0.27f * step.A),
                            new Vector3(0.2f, 0.003f, 0.2f), Gl("line", new Color(0.3f, 1f, 0.45f)));
                        // The bag or bottle it runs from, up above.
                        var fromBag = step.T.ToLowerInvariant().Contains("soil");
                        _src = Prim(fromBag ? PrimitiveType.Cube : PrimitiveType.Cylinder,
                            p + Vector3.up * 0.42f + _right * 0.13f,
                            fromBag ? new Vector3(0.14f, 0.2f, 0.07f) : new Vector3(0.07f, 0.1f, 0.07f),
                            fromBag ? Mt("bag", new Color(0.45f, 0.33f, 0.2f), 0.1f, 0.5f) : Mt("bottle", Color.Lerp(liquid, Color.white, 0.3f), 0.1f, 0.9f));
                        _stream = Prim(PrimitiveType.Cylinder, p + Vector3.up * 0.3f, new Vector3(0.018f, 0.1f, 0.018f), liq);
                        _stream.gameObject.SetActive(false);
                    }
                    else
                    {
                        // A shake closes the vessel with a lid, and the
                        // lid and the fill move with it.
                        _jar = _vessel;
                        // The lid and the fill are parented to the jar with their world positions
                        // kept, so moving the jar carries them.
                        Prim(PrimitiveType.Cylinder, p + Vector3.up * 0.3f, new Vector3(0.12f, 0.02f, 0.12f), dark).SetParent(_jar, true);
                        _fill.SetParent(_jar, true);
                    }
                }
            }
                break;

            case SK.Stir:
            case SK.Heat:
                _pot = Prim(PrimitiveType.Cylinder, p + Vector3.up * 0.08f, new Vector3(0.24f, 0.08f, 0.24f), steel);
                _surface = Prim(PrimitiveType.Cylinder, p + Vector3.up * 0.155f, new Vector3(0.215f, 0.01f, 0.215f), liq);
                if (step.K == SK.Stir)
                {
                    _spoon = Prim(PrimitiveType.Cylinder, p + Vector3.up * 0.3f, new Vector3(0.018f, 0.16f, 0.018f), Mt("wood", new Color(0.6f, 0.45f, 0.28f), 0.1f, 0.5f));
                    _spoonAt = p + Vector3.up * 0.16f + _right * 0.06f;
                }
                else
                {
                    // The burner: a plate and a ring of flames under
                    // the pot.
                    Prim(PrimitiveType.Cylinder, p - Vector3.up * 0.01f, new Vector3(0.27f, 0.015f, 0.27f), dark);
                    for (var i = 0; i < 6; i++)
                    {
                        // Six flames, evenly spaced round a 0.075 ring under the pot.
                        var a = i / 6f * Mathf.PI * 2f;
                        _flames.Add(Prim(PrimitiveType.Capsule, p + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * 0.075f + Vector3.up * 0.01f,
                            new Vector3(0.03f, 0.03f, 0.03f), Gl("flame", new Color(1f, 0.55f, 0.15f))));
                    }
                    var tubeAt = p + _right * 0.3f + Vector3.up * 0.2f;
                    // The gauge stands 0.3 to the side and is 0.4 tall, mapping the reading from 0
                    // at the bottom to 1 at the top. The green band is centred at the middle of A
                    // and B: a green of 0.45 to 0.64 is centred 0.22 above the bottom and is 0.076
                    // tall.
                    _tube = Prim(PrimitiveType.Cylinder, tubeAt, new Vector3(0.035f, 0.2f, 0.035f), glass);
                    // The green band, where the heat should sit.
                    _bandT = Prim(PrimitiveType.Cylinder, tubeAt + Vector3.up * (-0.2f + 0.4f * (step.A + step.B) * 0.5f), new Vector3(0.05f, 0.2f * (step.B - step.A), 0.05f), Gl("band", new Color(0.3f, 1f, 0.45f, 1f)));
                    // The red line above it, near the top.
                    Prim(PrimitiveType.Cylinder, tubeAt + Vector3.up * 0.19f, new Vector3(0.05f, 0.012f, 0.05f), Gl("hot", new Color(1f, 0.2f, 0.15f)));
                    _merc = Prim(PrimitiveType.Cylinder, tubeAt - Vector3.up * 0.2f, new Vector3(0.02f, 0.001f, 0.02f), Gl("merc", new Color(0.95f, 0.25f, 0.2f)));
                    // Bubbles in the broth, hidden until it boils.
                    for (var i = 0; i < 5; i++)
                    {
                        var b = Prim(PrimitiveType.Sphere, p, Vector3.one * 0.02f, Mt("bub", Color.Lerp(liquid, Color.white, 0.5f), 0.1f, 0.5f));
                        b.gameObject.SetActive(false);
                        _bubbles.Add(b);
                    }
                }
                break;

            case SK.Click:
                // The tray the pieces land on.
                _vessel = Prim(PrimitiveType.Cube, p + Vector3.up * 0.02f - _fwd * 0.12f, new Vector3(0.32f, 0.04f, 0.2f), steel);
                // What has been put in, growing as each lands.
                _fill = Prim(PrimitiveType.Cube, p + Vector3.up * 0.042f - _fwd * 0.12f, new Vector3(0.001f, 0.004f, 0.18f), liq);
                NewTarget3D(step);
                break;

            case SK.Time:
                // A meter along the counter, with the green zone and a
                // slider that runs the length of it.
                Prim(PrimitiveType.Cube, p + Vector3.up * 0.03f, new Vector3(0.5f, 0.03f, 0.05f), dark);
                _zoneT = Prim(PrimitiveType.Cube, p + Vector3.up * 0.05f, new Vector3(0.07f, 0.012f, 0.06f), Gl("zone", new Color(0.3f, 1f, 0.45f)));
                _slider = Prim(PrimitiveType.Cube, p + Vector3.up * 0.09f, new Vector3(0.03f, 0.1f, 0.07f), steel);
                Prim(PrimitiveType.Cylinder, p + Vector3.up * 0.16f, new Vector3(0.05f, 0.02f, 0.05f), Mt("knob", new Color(0.8f, 0.15f, 0.12f), 0.1f, 0.5f)).SetParent(_slider, true);
                break;
        }
        _rigFor = _si;
    }

    /// <summary>A fresh target for the click step, somewhere over the work, with a collider so a click can hit it.</summary>
    private static void NewTarget3D(Step step)
    {
        if (_rig == null) return;
        if (_target != null) { try { UnityEngine.Object.Destroy(_target.gameObject); } catch { } }
        // Anywhere within 0.22 to either side, and 0.02 to 0.16 out toward the player. The old
        // target is destroyed first, so only one stands at a time.
        var at = _work
            + _right * ((float)_rng.NextDouble() * 0.44f - 0.22f)
            + _fwd * ((float)_rng.NextDouble() * 0.14f + 0.02f)
            + Vector3.up * 0.03f;
        // The target alone keeps its collider, so the click ray can find it.
        _target = Prim(PrimitiveType.Sphere, at, new Vector3(0.05f, 0.035f, 0.05f),
            Gl("target", Color.Lerp(Liquid(step), Color.white, 0.15f)), true);
    }

    /// <summary>The world ray under the mouse, for the few that need one.</summary>
    private static Ray MouseRay()
    {
        var m = Ui.MousePos;
        var cam = Camera.main;
        if (cam == null) return new Ray(Vector3.zero, Vector3.forward);
        // Ui.MousePos counts from the top of the screen and the camera counts from the bottom, so
        // y is flipped. With no main camera, a fixed ray comes back from the origin.
        return cam.ScreenPointToRay(new Vector3(m.x, Screen.height - m.y, 0f));
    }

    private static void UpdateRig()
    {
        if (!StepsActive) return;
        var st = _steps[Mathf.Min(_si, _steps.Count - 1)];
        // A rig is built whenever the step index moves on. The camera is turned on only once per
        // run.
        if (_rig == null || _rigFor != _si)
        {
            BuildRig(st);
            if (!_camOn) CamOn();
        }
        if (_rig == null) return;
        var p = _work;
        var t = Time.unscaledTime;
        // A graded step reads as not held, so the source stops pouring while the result is shown.
        var down = InputUtil.MouseHeld(0) && _doneAt < 0f;
        switch (st.K)
        {
            case SK.Pour:
                // The level rises with the pour, the source tips over
                // while the mouse is held, and the stream runs from its
                // height down to the level.
                var lvl = (_bedPour ? 0.12f : 0.27f) * Mathf.Clamp01(_v);
                // The level is full at 0.12 on a bed and 0.27 in a vessel. The vessel fill is a
                // cylinder, two units tall at scale 1, hence its halved scale.
                if (_bedPour)
                {
                    _fill.position = p + Vector3.up * (0.01f + lvl * 0.5f);
                    _fill.localScale = new Vector3(0.5f, Mathf.Max(0.002f, lvl), 0.3f);
                }
                else
                {
                    _fill.position = p + Vector3.up * (0.01f + lvl * 0.5f);
                    _fill.localScale = new Vector3(0.155f, Mathf.Max(0.001f, lvl * 0.5f), 0.155f);
                }
                // Tipped to 115 degrees while pouring and back to 15 otherwise, eased at 8 per
                // second.
                var tilt = down ? 115f : 15f;
                _src.rotation = Quaternion.Slerp(_src.rotation,
                    Quaternion.AngleAxis(tilt, _fwd) * Quaternion.LookRotation(_fwd, Vector3.up),
                    Time.unscaledDeltaTime * 8f);
                var mouth = _src.position + _src.up * 0.1f;
                _stream.gameObject.SetActive(down);
                if (down)
                {
                    var end = p + Vector3.up * (0.01f + lvl);
                    var top = new Vector3(p.x, mouth.y, p.z);
                    _stream.position = (top + end) * 0.5f;
                    // The stream runs from the source's mouth height down to the level. Its scale
                    // is half that gap because a cylinder is two units tall.
                    _stream.localScale = new Vector3(0.016f, Mathf.Max(0.01f, (top.y - end.y) * 0.5f), 0.016f);
                }
                break;

            case SK.Shake:
                // The jar in the hand, bobbing with each shake so there is
                // something moving while the mouse is swung about.
                var jb = Mathf.Sin(t * 38f) * 0.02f * Mathf.Clamp01(_shakeRecent * 0.02f);
                _jar.position = p + Vector3.up * 0.14f + _right * jb;
                _jar.rotation = Quaternion.AngleAxis(jb * 400f, _fwd) * Quaternion.LookRotation(_fwd, Vector3.up);
                // The fill settles back level as the shaking goes on.
                var settle = Mathf.Clamp01(_shake / 5200f);
                // The wobble fades out as the shake nears 5200.
                _fill.localScale = new Vector3(0.155f, 0.06f + 0.02f * Mathf.Sin(t * 20f) * (1 - settle), 0.155f);
                break;

            case SK.Stir:
                _spoon.position = _spoonAt + Vector3.up * 0.1f;
                // The handle leans away from the middle of the pot, the
                // way the hand moves it.
                _spoon.rotation = Quaternion.LookRotation(_fwd, (Vector3.up + (_spoonAt - (p + Vector3.up * 0.16f)) * 2f).normalized);
                // The broth darkens toward its finished colour as the turns add up.
                var done = Mathf.Clamp01(_ang / (st.A * Mathf.PI * 2f));
                var mat = _surface.GetComponent<Renderer>();
                if (mat != null) mat.sharedMaterial = Mt("liq", Color.Lerp(Liquid(st), Liquid(st) * 0.6f + new Color(0.1f, 0.08f, 0.05f), done), 0.05f, 0.85f);
                _surface.rotation = Quaternion.AngleAxis(_ang * Mathf.Rad2Deg * 0.5f, Vector3.up) * Quaternion.LookRotation(_fwd, Vector3.up);
                break;

            case SK.Heat:
                for (var i = 0; i < _flames.Count; i++)
                {
                    var amp = (0.02f + 0.11f * _v) * (0.8f + 0.2f * Mathf.Sin(t * 13f + i * 1.7f));
                    _flames[i].localScale = new Vector3(0.03f, amp, 0.03f);
                    _flames[i].position = new Vector3(_flames[i].position.x, p.y + 0.005f + amp * 0.5f, _flames[i].position.z);
                }
                // The mercury rises with the heat.
                var rise = 0.4f * Mathf.Clamp01(_v);
                _merc.position = p + _right * 0.3f + Vector3.up * (0f + rise * 0.5f);
                _merc.localScale = new Vector3(0.02f, Mathf.Max(0.001f, rise * 0.5f), 0.02f);
                // Bubbles in the broth, more as it boils.
                for (var i = 0; i < _bubbles.Count; i++)
                {
                    // Bubbles show once the reading passes 90 percent of the green's low edge, and
                    // grow larger above 0.94.
                    var show = _v > st.A * 0.9f;
                    _bubbles[i].gameObject.SetActive(show);
                    if (show)
                    {
                        var rate = t * (0.8f + _v * 2f) + i * 0.37f;
                        var ph = rate % 1f;
                        var a = i * 2.1f + t * 0.3f;
                        _bubbles[i].position = p + Vector3.up * 0.16f + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * 0.05f * ((i % 3) + 1) * 0.6f + Vector3.up * ph * 0.02f;
                        _bubbles[i].localScale = Vector3.one * (0.012f + 0.01f * ph) * (_v > 0.94f ? 1.8f : 1f);
                    }
                }
                break;

            case SK.Click:
            {
                var cf = Mathf.Clamp01(_hits / Mathf.Max(1f, st.A));
                // The fill grows along the tray as the clicks land.
                _fill.localScale = new Vector3(Mathf.Max(0.001f, 0.3f * cf), 0.004f + 0.02f * cf, 0.18f);
                _fill.position = _vessel.position + Vector3.up * (0.022f + 0.01f * cf) - _right * (0.15f - 0.15f * cf);
                if (_target != null) _target.localScale = new Vector3(0.05f, 0.035f, 0.05f) * (1f + 0.12f * Mathf.Sin(t * 6f));
                break;
            }

            case SK.Time:
            {
                // The zone and the slider run across 0.44 of the meter's 0.5 width.
                _zoneT.position = p + Vector3.up * 0.05f + _right * (-0.22f + 0.44f * _zone);
                _slider.position = p + Vector3.up * 0.09f + _right * (-0.22f + 0.44f * _marker);
                break;
            }
        }
    }

    /// <summary>The working screen, while the steps run, placed to suit it.</summary>
    private static void DrawSteps(StationSpec spec)
    {
        // Driven here as well as from Update, so the steps keep running
        // while the screen draws; the tick guards itself so it still
        // runs only once a frame.
        StepsTick();
        // The tick may have finished or stopped the run, and then nothing more is drawn.
        if (!StepsActive) return;
        var step = _steps[Mathf.Min(_si, _steps.Count - 1)];
        // A sign across the top for what to do, with its own clock
        // and the way out, and the last result at the bottom.
        Ui.Fill(R(220, 0, 800, 92), new Color(0.05f, 0.055f, 0.06f, 0.72f));
        Label(236, 6, 600, 30, $"{spec.Name.ToUpperInvariant()}  -  STEP {_si + 1} OF {_steps.Count}", 15, Head);
        Label(236, 32, 760, 30, step.T, 22, Color.white);
        var help = step.H;
        // A heat step carries its length after a bar; only the words
        // before it are shown.
        var bar = help.LastIndexOf('|');
        if (bar >= 0) help = help.Substring(0, bar);
        Label(236, 62, 760, 24, help, 14, Sub, bold: false);
        if (Button(1030, 8, 120, 34, "Stop (Esc)", Steel, true, 14, false))
        {
            CancelSteps();
            return;
        }
        string clock = null;
        switch (step.K)
        {
            case SK.Click:
                clock = $"{_hits} / {(int)step.A}";
                break;
            case SK.Time:
                clock = $"{_presses} / {(int)step.A}";
                break;
            case SK.Stir:
                clock = Mathf.RoundToInt(Mathf.Clamp01(_ang / (step.A * Mathf.PI * 2f)) * 100f) + "%";
                break;
            case SK.Shake:
                clock = Mathf.RoundToInt(Mathf.Clamp01(_shake / 5200f) * 100f) + "%";
                break;
            case SK.Heat:
            {
                var dur = 8f;
                try { dur = float.Parse(step.H.Substring(step.H.LastIndexOf('|') + 1), System.Globalization.CultureInfo.InvariantCulture); } catch { }
                var inBand = _v >= step.A && _v <= step.B;
                // Counts down the same length plus lead-in that the step itself runs.
                clock = Mathf.Max(0f, dur + 1.5f - _t).ToString("0.0") + " s  "
                    + (_v > 0.94f ? "TOO HOT!" : inBand ? "in the green" : _v < step.A ? "too cool" : "too hot");
                break;
            }
        }
        if (clock != null) Label(1030, 50, 190, 34, clock, 16, Color.white);
        // Coloured by the message's first words: burnt, overflow and sloppy in red, everything
        // else green.
        if (_stepMsg != null)
            Label(220, 790, 800, 50, _stepMsg, 26,
                _stepMsg.StartsWith("Burnt") || _stepMsg.StartsWith("It over") || _stepMsg.StartsWith("Sloppy") ? Bad : Good,
                TextAnchor.MiddleCenter);
    }

    // ---------------------------------------------------------------
    //  DEV HOOKS.
    // ---------------------------------------------------------------

    /// <summary>
    ///     Opens a placed station's steps at a given recipe and step,
    ///     with the step's progress set, and holds it there.
    /// </summary>
    internal static string DevDemo(string station, int recipe, int step, float prog)
    {
        var st = LabStations.All.Find(x => x.P?.Go != null && x.Spec != null
            && x.Spec.Name.IndexOf(station, StringComparison.OrdinalIgnoreCase) >= 0);
        if (st == null) return "no placed station " + station;
        // The screen is opened only if it is shut. An open screen is just pointed at the found
        // station.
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
        // Steps before the demo one are scored 0.9, so completing the demo gives a sensible
        // result.
        for (var i = 0; i < _si; i++) _score[i] = 0.9f;
        ResetStep();
        var s = _steps[_si];
        switch (s.K)
        {
            case SK.Pour:
                _v = prog;
                _poured = true;
                break;
            case SK.Stir:
                _ang = prog * s.A * Mathf.PI * 2f;
                _stirAll = 1f;
                _stirIn = 0.9f;
                break;
            case SK.Heat:
                _v = prog;
                _t = 3f;
                break;
            case SK.Click:
                _hits = (int)(prog * s.A);
                break;
            case SK.Time:
                _marker = prog;
                _presses = (int)(prog * s.A);
                break;
            case SK.Shake:
                _shake = prog * 5200f;
                break;
        }
        // The freeze stops all reading and grading. Setting _rigFor to -1 makes the next tick
        // rebuild the rig.
        _devFreeze = true;
        _rigFor = -1;
        return st.Spec.Name + " / " + r.Name + ": step " + (_si + 1) + " of " + _steps.Count + ": " + s.T;
    }

    /// <summary>Finishes the open steps with every step given the same score.</summary>
    internal static string DevComplete(float score)
    {
        if (!StepsActive) return "no steps open";
        _devFreeze = false;
        for (var i = 0; i < _score.Length; i++) _score[i] = score;
        // A score of zero or less counts as burnt, which is two steps down.
        _burnt = score <= 0f;
        var st = _gSt;
        // The queue is read before and after, so the report shows how many batches went in.
        var before = st.Queue.Count;
        FinishSteps();
        return "queue " + before + " -> " + st.Queue.Count
            + (st.Queue.Count > 0 ? " last q " + st.Queue[st.Queue.Count - 1] : "")
            + " | " + _toast;
    }

    /// <summary>Drops a held demo.</summary>
    internal static string DevUnfreeze()
    {
        StepsCleanup();
        return "ok";
    }
}
