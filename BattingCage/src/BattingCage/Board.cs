/*
 * Keeps a shared batting-cage leaderboard in step between the host and guests, and mirrors other
 * batters' balls and last swings locally. Update, on a timer, builds this player's line; a guest
 * sends it to the host and reads back the shared board, while the host collects guest lines,
 * parses them into Rows and republishes them joined by ';'. Read is the only parser and fills
 * Rows, which Mirror, DrawBoard and AtBatHere all read. Clear drops every row and destroys any
 * ghost balls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Il2CppScheduleOne.PlayerScripts;
using UnityEngine;
using ElleFen;
using ZenroLix;

namespace BattingCage;

// ==== Live sync across clients ==========================================
// Everyone at the complex shows up in one leaderboard, and you can watch
// the batter's ball fly from across the lot. Guests send their line to
// the host as a request; the host gathers all lines and shares the whole
// board back as shared state.
//
// State per player:  <name>=<cage x,z|->|<best>|<homers>|<longest>|
//   <dist>|<mph>|<hr>|<ball x,y,z|->
static class Board
{
    /// <summary>
    /// Rows are keyed by player name, so two players with the same cleaned name share one row.
    /// </summary>
    static readonly Dictionary<string, Row> Rows = new();
    sealed class Row
    {
        public string Name;
        public bool AtBat;
        public Vector2 Cage;
        public int Best, Homers, Longest, Hr;
        // The batter's flight right now, if people are watching from here.
        public bool HasBall;
        public Vector3 Ball;
        /// <summary>
        /// Set to the local unscaledTime on every parse, so age checks measure time since this
        /// client last read the row, not since the batter acted.
        /// </summary>
        public float Seen;
        // Their ball, drawn where it is from this cage.
        public GameObject Ghost;
        // The batter's last swing, shown on the scoreboard of their cage.
        public int Dist = -1, Mph = -1;
        /// <summary>
        /// The last DIST/MPH/HR signature written to a cage scoreboard, so a scoreboard is only
        /// rewritten when the swing changes.
        /// </summary>
        public string Shown = "";
    }

    /// <summary>
    /// -1 means no swing since the player last stepped in or out of a cage.
    /// </summary>
    static int _dist = -1, _mph = -1;
    static Vector3? _atBat;

    static string MyName
    {
        // Falls back to "You" when there is no local player, no name, or the lookup throws.
        get { try { var p = Player.Local; return Clean((p != null ? p.PlayerName : null) ?? "You"); } catch { return "You"; } }
    }
    /// <summary>
    /// Strips every character the wire format uses as a separator, so a name cannot split a line or
    /// a field.
    /// </summary>
    static string Clean(string s) => (s ?? "").Replace("|", "").Replace(";", "").Replace("=", "").Replace(",", "");

    public static void SetAtBat(Vector3? cagePos)
    {
        _atBat = cagePos;
        // Changing cages resets the last swing so an old distance is not shown at a new cage.
        _dist = _mph = -1;
    }
    public static void Score(int ft, int mph) { _dist = ft; _mph = mph; }
    public static void Derby(int hr, int longest) { }
    public static void Hit(Vector3 p, Vector3 v) { }

    /// <summary>
    /// Last sent request and last published board, compared so identical text is not sent again.
    /// </summary>
    static string _sent = "", _pub = "";
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    // The name of another player batting at this cage, if any.
    public static string AtBatHere(Vector3 cage)
    {
        string me = MyName;
        foreach (var r in Rows.Values)
            if (r.AtBat && r.Name != me && Time.unscaledTime - r.Seen < 6f
                && (new Vector2(cage.x, cage.z) - r.Cage).sqrMagnitude < 4f)
                return r.Name;
        return null;
    }

    static string MyLine()
    {
        string me = MyName;
        // Cage x and z are rounded to one decimal with the invariant culture, so decimal commas
        // cannot break the comma split in Read.
        string cage = _atBat.HasValue ? _atBat.Value.x.ToString("0.0", Inv) + "," + _atBat.Value.z.ToString("0.0", Inv) : "-";
        string ball = "-";
        if (Cage.Batting && Cage.BallPos(out var p))
            ball = p.x.ToString("0.00", Inv) + "," + p.y.ToString("0.00", Inv) + "," + p.z.ToString("0.00", Inv);
        // Produces the eight '|' fields Read expects after the name, e.g.
        // "Ann=12.0,-3.5|4|7|412|380|96|2|1.20,3.40,-5.00".
        return me + "=" + cage + "|" + CageCore.BestDerby.Value + "|" + CageCore.Homers.Value + "|"
             + CageCore.LongestFt.Value + "|" + _dist + "|" + _mph + "|" + Cage.BoardHr + "|" + ball;
    }

    static float _next;

    /// <summary>
    /// Called every frame; sends occasionally, and reads whatever the
    /// host has shared.
    /// </summary>
    public static void Update()
    {
        // Mirror sits below this gate, so ghost balls and scoreboards only update on send ticks,
        // not every frame.
        if (Time.unscaledTime < _next) return;
        _next = Time.unscaledTime + (Cage.Batting ? 0.1f : 0.25f);   // flight needs to look smooth
        try
        {
            string mine = MyLine();
            if (FortifyApi.IsGuest)
            {
                if (mine != _sent) { _sent = mine; FortifyApi.SendRequest("bc_play", mine); }
                // The own line is read after the shared board so this client's row reflects its
                // latest state rather than the host's older copy.
                foreach (var line in (FortifyApi.SharedState("bc_board") ?? "").Split(';')) Read(line);
                Read(mine);
            }
            else
            {
                foreach (var line in FortifyApi.TakeRequests("bc_play")) Read(line);
                Read(mine);
                var sb = new List<string>();
                // Only rows read in the last 15 minutes (900 s) are republished; older ones stay
                // in Rows but drop off the board.
                foreach (var r in Rows.Values) if (Time.unscaledTime - r.Seen < 900f) sb.Add(Line(r));
                string pub = string.Join(";", sb);
                if (pub != _pub) { _pub = pub; FortifyApi.ShareState("bc_board", pub); }
            }
        }
        catch { }
        Mirror();
    }

    static string Line(Row r)
    {
        // Relayed with the host's own staleness, as the guests stamp Seen on every read: at bat
        // for 6 s after the row's last line, its ball for 2 s.
        float age = Time.unscaledTime - r.Seen;
        // Cage and ball are blanked once stale so guests, who restamp Seen on each read, do not
        // keep showing a batter who has left.
        string cage = r.AtBat && age < 6f ? r.Cage.x.ToString("0.0", Inv) + "," + r.Cage.y.ToString("0.0", Inv) : "-";
        string b = r.HasBall && age < 2f ? r.Ball.x.ToString("0.00", Inv) + "," + r.Ball.y.ToString("0.00", Inv) + "," + r.Ball.z.ToString("0.00", Inv) : "-";
        return r.Name + "=" + cage + "|" + r.Best + "|" + r.Homers + "|" + r.Longest + "|" + r.Dist + "|" + r.Mph + "|" + r.Hr + "|" + b;
    }

    static void Read(string s)
    {
        if (string.IsNullOrEmpty(s)) return;
        int eq = s.IndexOf('=');
        // A missing '=' or an empty name makes the line unusable.
        if (eq <= 0) return;
        string name = s.Substring(0, eq);
        var f = s.Substring(eq + 1).Split('|');
        // Fewer than eight fields means a malformed or truncated line, which is ignored without
        // touching Rows.
        if (f.Length < 8) return;
        if (!Rows.TryGetValue(name, out var r)) Rows[name] = r = new Row { Name = name };
        r.Seen = Time.unscaledTime;
        r.AtBat = f[0] != "-";
        if (r.AtBat)
        {
            var cxz = f[0].Split(',');
            // If the cage coordinates fail to parse, the row stays at bat with its previous cage
            // position.
            if (cxz.Length == 2 && float.TryParse(cxz[0], NumberStyles.Float, Inv, out float cx) &&
                float.TryParse(cxz[1], NumberStyles.Float, Inv, out float cz)) r.Cage = new Vector2(cx, cz);
        }
        // A field that fails to parse sets its value to 0.
        int.TryParse(f[1], out r.Best); int.TryParse(f[2], out r.Homers);
        int.TryParse(f[3], out r.Longest); int.TryParse(f[4], out r.Dist);
        int.TryParse(f[5], out r.Mph); int.TryParse(f[6], out r.Hr);
        // Cleared first so a line without a valid ball position hides the ghost.
        r.HasBall = false;
        if (f[7] != "-")
        {
            var v = f[7].Split(',');
            if (v.Length == 3 && float.TryParse(v[0], NumberStyles.Float, Inv, out float x) &&
                float.TryParse(v[1], NumberStyles.Float, Inv, out float y) &&
                float.TryParse(v[2], NumberStyles.Float, Inv, out float z))
            { r.HasBall = true; r.Ball = new Vector3(x, y, z); }
        }
    }

    /// <summary>
    /// Draws the other person's ball where it is, and puts their last
    /// swing (DIST / MPH / HR) on the scoreboard of the cage they bat in.
    /// </summary>
    static void Mirror()
    {
        string me = MyName;
        foreach (var r in Rows.Values)
        {
            // Ghost balls are only drawn for other players, and only while their row was read
            // within the last 2 s.
            if (r.Name != me && r.HasBall && Time.unscaledTime - r.Seen < 2f)
            {
                if (r.Ghost == null) r.Ghost = CageModels.Ball();
                // Moves 60% of the remaining gap per tick, e.g. from 0 to 10 m it goes to 6 m,
                // then 8.4 m, smoothing between updates.
                r.Ghost.transform.position = Vector3.Lerp(r.Ghost.transform.position, r.Ball, 0.6f);
            }
            else if (r.Ghost != null) { UnityEngine.Object.Destroy(r.Ghost); r.Ghost = null; }

            // Scoreboards are only written for other batters read within 6 s.
            if (r.Name == me || !r.AtBat || Time.unscaledTime - r.Seen > 6f) continue;
            string sig = r.Dist + "/" + r.Mph + "/" + r.Hr;
            if (sig == r.Shown) continue;
            r.Shown = sig;
            foreach (var p in Placement.All)
            {
                if (p?.Go == null || p.Spec?.Id != "bc_cage") continue;
                // Only cages within 2 m of the batter's reported cage receive the swing.
                if ((new Vector2(p.Go.transform.position.x, p.Go.transform.position.z) - r.Cage).sqrMagnitude >= 4f) continue;
                // Cages carry a live indicator (DIST / MPH / HR).
                Scoreboard.Show(p.Go, "DIST", r.Dist);
                Scoreboard.Show(p.Go, "MPH", r.Mph);
                Scoreboard.Show(p.Go, "HR", r.Hr);
            }
        }
    }

    /// <summary>
    /// Draws the board. The leader's rank is orange.
    /// </summary>
    public static void DrawBoard(Rect at, float s)
    {
        var list = new List<Row>(Rows.Values);
        list.RemoveAll(r => Time.unscaledTime - r.Seen > 900f);
        // Orders by derby best, highest first, with ties broken by the longer longest hit.
        list.Sort((a, b) => a.Best == b.Best ? b.Longest.CompareTo(a.Longest) : b.Best.CompareTo(a.Best));
        if (list.Count == 0) return;

        var orange = new Color(1f, 0.58f, 0.12f);
        float row = 26f * s;
        // Shows at most six rows; with s = 1 and three rows the box is 58 + 78 + 6 = 142 px tall.
        int n = Mathf.Min(list.Count, 6);
        var box = new Rect(at.x, at.y, at.width, 58f * s + row * n + 6f * s);
        Ui.Fill(box, new Color(0.03f, 0.06f, 0.13f, 0.72f));
        Ui.Fill(new Rect(box.x, box.y, box.width, 2f * s), orange);     // orange top bar
        Ui.Text(new Rect(box.x + 14f * s, box.y + 6f * s, box.width, 24f * s), "LEADERBOARD", Mathf.RoundToInt(14f * s), orange, TextAnchor.MiddleLeft, true);

        int fs = Mathf.RoundToInt(14f * s);
        var muted = new Color(0.62f, 0.68f, 0.8f);
        float y = box.y + 32f * s;
        float dCol = box.x + box.width * 0.56f, lCol = box.x + box.width * 0.72f, hCol = box.x + box.width * 0.87f;
        Ui.Text(new Rect(box.x + 14f * s, y, 120f * s, 20f * s), "PLAYER", Mathf.RoundToInt(11f * s), muted, TextAnchor.MiddleLeft, true);
        Ui.Text(new Rect(dCol - 30f * s, y, 60f * s, 20f * s), "DERBY", Mathf.RoundToInt(11f * s), muted, TextAnchor.MiddleCenter, true);
        Ui.Text(new Rect(lCol - 30f * s, y, 60f * s, 20f * s), "LONG", Mathf.RoundToInt(11f * s), muted, TextAnchor.MiddleCenter, true);
        Ui.Text(new Rect(hCol - 30f * s, y, 60f * s, 20f * s), "HR", Mathf.RoundToInt(11f * s), muted, TextAnchor.MiddleCenter, true);
        y += 24f * s;
        string me = MyName;
        for (int i = 0; i < n; i++)
        {
            var r = list[i];
            if (i % 2 == 0) Ui.Fill(new Rect(box.x, y, box.width, row), new Color(1f, 1f, 1f, 0.04f));
            bool mine = r.Name == me;
            var nameCol = mine ? new Color(1f, 0.86f, 0.5f) : Color.white;
            // Names longer than 14 characters are cut to 13 plus a period.
            string nm = r.Name.Length > 14 ? r.Name.Substring(0, 13) + "." : r.Name;
            Ui.Text(new Rect(box.x + 14f * s, y, 24f * s, row), (i + 1).ToString(), fs, i == 0 ? orange : muted, TextAnchor.MiddleLeft, true);
            Ui.Text(new Rect(box.x + 36f * s, y, box.width * 0.45f, row), nm + (r.AtBat ? "  ●" : ""), fs, nameCol, TextAnchor.MiddleLeft, mine);
            Ui.Text(new Rect(dCol - 30f * s, y, 60f * s, row), r.Best.ToString(), fs, nameCol, TextAnchor.MiddleCenter, true);
            // A longest hit of 0 or less shows as "-", otherwise feet with an apostrophe.
            Ui.Text(new Rect(lCol - 30f * s, y, 60f * s, row), r.Longest > 0 ? r.Longest + "'" : "-", fs, nameCol, TextAnchor.MiddleCenter, false, false);
            Ui.Text(new Rect(hCol - 30f * s, y, 60f * s, row), r.Homers.ToString(), fs, nameCol, TextAnchor.MiddleCenter, false, false);
            y += row;
        }
    }

    /// <summary>
    /// Shows the leaderboard when you are standing in a batting cage.
    /// </summary>
    public static void DrawNearby()
    {
        // Hidden while the cursor is visible.
        var player = Player.Local; if (player == null || Cursor.visible) return;
        foreach (var p in Placement.All)
        {
            if (p?.Go == null || p.Spec?.Id != "bc_cage") continue;
            var d = p.Go.transform.InverseTransformPoint(player.transform.position);
            // The player's position is tested in the cage's own frame: within 4.5 m sideways and
            // between -5 and 16 m along its forward axis.
            if (Mathf.Abs(d.x) >= 4.5f || d.z <= -5f || d.z >= 16f) continue;
            // Scales against a 1080-pixel-high screen, so at 1080p the board is 310 px wide, 20 px
            // from the right edge.
            float s = Screen.height / 1080f;
            DrawBoard(new Rect(Screen.width - 330f * s, 18f * s, 310f * s, 0), s);
            // Only one board is drawn, even when the player stands inside several overlapping
            // cages.
            return;
        }
    }

    public static void Clear()
    {
        foreach (var r in Rows.Values) if (r.Ghost != null) UnityEngine.Object.Destroy(r.Ghost);
        Rows.Clear();
        _atBat = null;
        // Emptying _sent makes the next Update resend this player's line even if it is unchanged.
        _sent = "";
    }
}
