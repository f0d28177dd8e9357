/*
 * Runs a batting-cage minigame entirely from static state. EnterAt seats the player and locks
 * their controls, then Update turns the cycle of Wait, Windup, Pitch and InPlay through Keys and
 * Step, and Leave hands everything back. A pitch flies on a closed-form path that is solved to
 * reach a chosen plate point. A click is resolved 0.09 s later into a timing error, which Contact
 * turns into exit speed and launch and spray angles. After that FixedUpdate integrates the hit
 * ball with gravity, linear drag, cage-net catches, park fence bounces and raycast collisions
 * until Land scores it. Draw reads the same fields to show the HUD, while the scoreboard, the
 * shared board and saved records take the results, including a derby counted in pitches in the
 * cage or in outs in the park.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.PlayerScripts;
using FortifyApi = ElleFen.FortifyApi;
using KeyInput = ElleFen.Keys;
using Ui = ElleFen.Ui;

namespace BattingCage;

/// <summary>
/// Every field is static, so there is one batting session per process, and each entry point reads
/// and writes the same per-pitch state.
/// </summary>
internal static class Cage
{
    /// <summary>
    /// A pitching-machine setting. Mph is the nominal speed: PitchMps takes 90% of it and converts
    /// it to metres per second before any pitch uses it.
    /// </summary>
    public sealed class Speed { public string Name; public float Mph; }
    /// <summary>
    /// Indexed by _speed, which F cycles with wrap-around. The choice is saved by name, and EnterAt
    /// looks the name up again, falling back to the first entry when no name matches.
    /// </summary>
    public static readonly Speed[] Speeds = {
        new() { Name = "Little League",    Mph = 45 },
        new() { Name = "High School",      Mph = 70 },
        new() { Name = "Pro",              Mph = 90 },
        new() { Name = "Floodlight Heat",  Mph = 102 },
    };
    /// <summary>
    /// Bat skins, aligned by index with SkinNeeds. Unlocked requires the best derby total to reach
    /// the matching entry, so Classic needs 0, Neon 3 and Gold 6.
    /// </summary>
    public static readonly string[] Skins = { "Classic", "Neon", "Gold" };
    public static readonly int[] SkinNeeds = { 0, 3, 6 };

    /// <summary>
    /// Step advances these in order. Wait lasts until _phAt, Windup lasts 0.85 s, Pitch runs while
    /// the ball flies to the catcher line, and InPlay runs until _resolveAt, after which NextPitch
    /// returns to Wait.
    /// </summary>
    private enum Phase { Wait, Windup, Pitch, InPlay }
    public enum SwingKind { Normal, Power, Contact }

    /// <summary>
    /// G is gravity in m/s². Drag is a per-second linear damping rate applied as v *= 1 - Drag*dt.
    /// Mps converts mph to m/s and Ft converts metres to feet. HomerFt is the projected carry in
    /// feet that Contact calls a home run outside the park.
    /// </summary>
    private const float G = 9.81f, Drag = 0.2f, Mps = 0.44704f, Ft = 3.28084f, HomerFt = 330f;
    /// <summary>
    /// Starts 10 s in the past so the first click already passes the 0.95 s swing cooldown in Keys.
    /// </summary>
    static float _swingAt = - 10f;
    /// <summary>
    /// Points for the hit-ball line. AddTrail keeps at most 60 of them and skips any point within
    /// 0.3 m of the last one.
    /// </summary>
    static readonly List<Vector3> Trail = new();
    /// <summary>
    /// Placement this session belongs to. In the Cage venue, Update calls Leave as soon as it is
    /// null, inactive or has no object.
    /// </summary>
    private static ZenroLix.Placement.Placed _at;
    static int _speed = 1;
    static string _skin = "Classic";
    static Transform _cage;
    static Vector3 _returnPos;
    static Quaternion _returnRot;
    /// <summary>
    /// Set at the end of EnterAt and cleared first thing in Leave. Update, Keys and Draw only run
    /// the batting logic while it is true.
    /// </summary>
    public static bool Batting;
    /// <summary>
    /// The big and small HUD lines. Draw shows them for 4.5 s after _resultAt, fading out over the
    /// last 0.67 s.
    /// </summary>
    static string _result = "", _detail = "";
    static Color _resultColor = Color.white;
    static float _resultAt = - 10f;
    /// <summary>
    /// -1 means no derby is running. Zero or more is the number of derby pitches counted so far,
    /// which is exactly what InDerby tests.
    /// </summary>
    static int _derbyPitch = - 1;
    /// <summary>
    /// Maps a car's instance ID to the time its alarm last started, so each car sounds at most once
    /// every 12 s.
    /// </summary>
    static readonly Dictionary<int, float> AlarmAt = new();
    static readonly System.Random Rng = new();
    /// <summary>
    /// Only a saved L, in any case, makes the batter left-handed, so an empty or missing side
    /// counts as right.
    /// </summary>
    internal static bool BatsRight => !string.Equals(CageCore.Bats?.Value, "L", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Field switches on the park-only rules: fence bounces, home runs called at the fence, splash
    /// hits and the outs-based derby. The cage net in BallStep applies to every venue except Field.
    /// </summary>
    public enum Venue { Cage, ParkCage, Field }
    public static Venue Where = Venue.Cage;

    /// <summary>
    /// Release point and batter's box in cage-local coordinates. EnterAt picks them per venue, and
    /// SetSide moves the box when the batter changes side.
    /// </summary>
    static Vector3 _release = CageModels.Release;
    static Vector3 _batterLocal = CageModels.BatterSpot;

    /// <summary>
    /// Cage-local point the plate camera aims at. EnterAt moves it deeper, to z 17.8, for the park.
    /// </summary>
    static Vector3 _lookLocal = new(0.1f, 1.1f, 12.9f);
    /// <summary>
    /// Strike zone in cage-local metres on the plate plane z = 0. It covers x within ±0.25 and y
    /// from 0.47 to 1.13, the same box DrawZone outlines.
    /// </summary>
    public const float ZoneMid = 0.80f, ZoneHalfW = 0.25f, ZoneHalfH = 0.33f;
    static Phase _ph;
    static float _phAt,
        _pitchAt;
    /// <summary>
    /// Values for the HUD chips, where -1 hides a chip. Draw shows the chips only while _chipMph is
    /// positive, and adds the distance chip once _chipFt is zero or more.
    /// </summary>
    static int _chipFt = -1, _chipMph = -1, _chipDeg = -999;
    static readonly Color Navy = new(0.03f, 0.06f, 0.13f, 0.72f),
        Orange = new(1f, 0.58f, 0.12f);
    static float _pitchMph;
    static SwingKind _kind = SwingKind.Normal;
    static string _pitchName = "Fastball";
    static float _camBlend = 0.35f;
    /// <summary>
    /// _plateAt is when the pitch reaches the plate plane and _resolveAt ends InPlay. _doneAt is
    /// the time after which Update removes a leftover ball once batting has stopped.
    /// </summary>
    static float _plateAt,
        _resolveAt,
        _doneAt;
    /// <summary>
    /// _counted keeps a pitch from being counted twice in the derby. _swung marks a swing made
    /// during Pitch. _choosing holds the side prompt open and blocks other input.
    /// </summary>
    static bool _counted,
        _swung,
        _choosing;
    /// <summary>
    /// Path of a pitch: at t seconds after _pitchAt its position is _p0 + _v0*t + 0.5*t²*(gravity +
    /// _acc). _crossLocal is the plate target in cage space.
    /// </summary>
    static Vector3 _acc,
        _p0,
        _v0,
        _crossLocal;
    static GameObject _ball,
        _trail,
        _bat,
        _pivot;
    static LineRenderer _line;
    /// <summary>
    /// Live ball position and velocity, shared by the scripted pitch and the integrated flight
    /// after contact. BallPos and BallVelocity expose them.
    /// </summary>
    static Vector3 _bp,
        _bv;
    /// <summary>
    /// When the pitch passed the plate, or -10 for not yet. DrawZone marks where it crossed for 2.2
    /// s after this time.
    /// </summary>
    static float _crossAt = -10f;
    static string _timingTag = "", _contactTag = "";
    /// <summary>
    /// Per-pitch outcome flags, all reset by Pitch. _contact means the ball was struck and _caught
    /// that the net took it. _hitSomething means it struck a car or other outside object, so Land
    /// falls back to projected distance. _isHomer means Land scores it as a home run.
    /// </summary>
    static bool _contact,
        _caught,
        _landed,
        _isHomer,
        _fair,
        _hitSomething;
    /// <summary>
    /// Projected carry in feet from Project, landed distance in feet, exit speed in mph, and launch
    /// and spray angles in degrees, where positive spray follows a late swing.
    /// </summary>
    static float _projFt,
        _distFt,
        _exitMph,
        _launch,
        _spray;
    private static readonly List<bool> _derbyHits = new();
    /// <summary>
    /// Auto-swing offset in milliseconds after the ideal moment. Any value of 9000 or more turns
    /// auto-swing off in Step.
    /// </summary>
    public static float AutoMs = 9999f;
    public static SwingKind AutoKind = SwingKind.Normal;
    internal static Vector3 DevCross => _crossLocal;
    internal static string DevPhase => _ph.ToString();
    internal static float DevPlateAt => _plateAt;
    public static string LastHit = "";
    public static string DevInfo() => "result '" + _result + "' detail '" + _detail + "' mph " + _exitMph.ToString("0") + " ph " + _ph.ToString() + " window " + Window().ToString("0.000");

    static readonly Vector3[] HandPos = {
        new(0.26f, -0.3f, 0.46f),
        new(0.02f, -0.36f, 0.55f),
        new(-0.28f, -0.2f, 0.42f),
    };
    static readonly Vector3[] BarrelDir = {
        new(0.3f, 0.92f, -0.12f),
        new(1f, 0.02f, 0.42f),
        new(-0.7f, 0.45f, -0.55f),
    };
    static float _pitchShownAt = -10f;
    static float _bonusAt = -10f;
    static float _nextWarn;

    /// <summary>
    /// Half sizes of the aim box per swing kind. Contact is widest and Power narrowest; Normal is
    /// 0.34 by 0.26 m in full.
    /// </summary>
    public static float PciHalfW(SwingKind k) => k == SwingKind.Power ? 0.12f : k == SwingKind.Contact ? 0.22f : 0.17f;
    public static float PciHalfH(SwingKind k) => k == SwingKind.Power ? 0.095f : k == SwingKind.Contact ? 0.17f : 0.13f;
    /// <summary>
    /// Aim offset from the zone centre, with y measured from ZoneMid. Keys zeroes it every frame,
    /// and Step's auto-aim sets it just before an automatic swing.
    /// </summary>
    public static Vector2 Pci;

    public static bool BallPos(out Vector3 p)
    {
        p = _bp;
        return _ball != null;
    }
    public static bool InDerby => _derbyPitch >= 0;
    public static int DerbyOuts => _derbyOuts;
    /// <summary>
    /// Asks for a ball-following camera only for a fair, uncaught park hit projected past 280 ft.
    /// The request holds while the ball flies and for 1.6 s after it lands.
    /// </summary>
    public static bool BallCamWanted
        => Where == Venue.Field && _ball != null && _contact && _fair && _projFt > 280f && !_caught
           && (!_landed || Time.time < _landedAt + 1.6f);
    public static Vector3 BallVelocity => _bv;

    public static bool FieldDerby => InDerby && Where == Venue.Field;

    /// <summary>
    /// HR figure for the board: the derby total while a derby runs, otherwise this session's home
    /// runs.
    /// </summary>
    public static int BoardHr => InDerby ? _derbyHr : _sessionHr;
    public static string LastLine => _result + " | " + _detail + $" | exit {_exitMph:0} launch {_launch:0} spray {_spray:0} proj {_projFt:0} dist {_distFt:0}";
    public const float WallH = 3f;
    private static float _landedAt;
    static bool _perfectPerfect, _homerCalled;

    static int _derbyOuts;
    private static bool _derbyStartReq;
    private static bool _swingPending;
    /// <summary>
    /// Only raises a request. Keys starts the derby on a later frame once no pitch is flying or in
    /// play, and the flag stays set until then.
    /// </summary>
    public static void Derby() => _derbyStartReq = true;
    public static bool PitchMix;
    /// <summary>
    /// Machine speed in m/s at 90% of the nominal mph. For example, Pro gives 90 × 0.44704 × 0.9 ≈
    /// 36.2 m/s.
    /// </summary>
    private static float PitchMps => Speeds[_speed].Mph * Mps * 0.9f;
    public static bool AutoAim;
    public static Vector2 AimOff;

    /// <summary>
    /// Error and window of the last swing. Draw shows them on the timing meter for 3 s after
    /// _timingAt.
    /// </summary>
    static float _timingE, _timingW;
    private static float _timingAt = -10f;
    static int _derbyHr;
    static int _sessionHr;
    static float _derbyLong;
    public static bool HitInPlay => _ph == Phase.InPlay && _contact;
    public static bool BallLanded => _landed;

    // A ball handed in from outside the cage and put in play as-is.
    public static void Throw(Vector3 from, Vector3 vel)
    {
        // Clears any old ball, then marks this one as struck and as a home run, so FixedUpdate
        // flies it and Land scores it when it comes down. If batting has stopped, Update removes
        // it after 10 s.
        KillBall();
        _contact = true;
        _hitSomething = _landed = _caught = false;
        _isHomer = true;
        _bp = from;
        _bv = vel;
        _ball = CageModels.Ball();
        _ball.transform.position = from;
        _doneAt = Time.time + 10f;
    }

    public static void SetSkin(string skin)
    {
        // MakeBat rebuilds the batter at once with the new skin; with no cage bound it does
        // nothing, and the next build picks the skin up.
        _skin = skin;
        MakeBat();
    }

    public static void TestLaunch(float mph, float launch, float spray)
    {
        // Launches a hit without a swing, from 0.9 m up just in front of the plate, and lets
        // FixedUpdate fly it. For example, 100 mph gives a speed of 44.7 m/s along the direction
        // set by the launch and spray angles in cage axes.
        if (_cage == null)
            return;
        KillBall();
        _counted = _hitSomething = _landed = _caught = _swung = false;
        _contact = true;
        _exitMph = mph;
        _launch = launch;
        _spray = spray;
        // Spray beyond ±45° is foul, the same rule Contact applies.
        _fair = Mathf.Abs(spray) <= 45f;
        _bp = _cage.TransformPoint(new Vector3(0, 0.9f, 0.1f));
        var dir = new Vector3(
            Mathf.Sin(spray * Mathf.Deg2Rad) * Mathf.Cos(launch * Mathf.Deg2Rad),
            Mathf.Sin(launch * Mathf.Deg2Rad),
            Mathf.Cos(spray * Mathf.Deg2Rad) * Mathf.Cos(launch * Mathf.Deg2Rad)
        );
        _bv = _cage.TransformDirection(dir) * (mph * Mps);
        // Carry is projected at launch, so the home-run decision is made up front rather than when
        // the ball lands.
        _projFt = Project(_bp, _bv, _cage.position.y) * Ft;
        _isHomer = _fair && _projFt >= HomerFt;
        _ball = CageModels.Ball();
        _ball.transform.position = _bp;
        _ph = Phase.InPlay;
        _resolveAt = Time.time + 8f;
        _doneAt = Time.time + 12f;
        _chipMph = Mathf.RoundToInt(mph);
        _chipDeg = Mathf.RoundToInt(launch);
        Result(_isHomer ? "HOME RUN!" : "Test hit", "", Color.white, -1, -1);
    }

    public static string State() =>
        $"batting={Batting} phase={_ph} speed={Speeds[_speed].Name} skin={_skin} result='{_result}' {_detail} derby={_derbyPitch}/{_derbyHr} best={CageCore.BestDerby?.Value} hr={CageCore.Homers?.Value} long={CageCore.LongestFt?.Value}";

    public static void Reset()
    {
        // Leaves first if batting, so camera, movement and equipping are restored, then drops the
        // ball, the alarm timers and the board.
        if (Batting)
            Leave();
        KillBall();
        _at = null;
        _cage = null;
        AlarmAt.Clear();
        Board.Clear();
    }

    public static bool Use(ZenroLix.Placement.Placed p, RaycastHit hit, out string hint)
    {
        hint = null;
        // Returning false means the placement was not handled here. Every later path returns true,
        // with a hint to show.
        if (p?.Go == null || Batting)
            return false;
        var player = Player.Local;
        if (player == null)
            return false;
        var local = p.Go.transform.InverseTransformPoint(player.transform.position);
        // Only the area around home plate counts as the batter's spot: |x| < 2 and z between -1.45
        // and 2.2 in cage space. Standing elsewhere inside the cage only gets the walk-up hint.
        bool inside =
            Mathf.Abs(local.x) < 2.0f && local.z > -1.45f && local.z < 2.2f;
        // An occupied plate takes priority over everything else, so no one can enter while the
        // board reports another batter here.
        var slugger = Board.AtBatHere(p.Go.transform.position);
        if (slugger != null)
        {
            hint = slugger + " is at bat - wait your turn";
            return true;
        }
        if (!inside)
        {
            hint = Inside(local) ? "Walk up to home plate to bat" : "Floodlight Batting Cage - walk in to home plate to bat";
            return true;
        }
        var key = FortifyApi.UseKey;
        hint = $"[{key}] Step up to the plate      [P] Ferry to Floodlight Park";
        // Only a player standing at the plate reaches this line, so the use key enters and P
        // travels only from there.
        if (FortifyApi.KeyDown(key))
            Enter(p);
        else if (KeyInput.Down(KeyCode.P))
            Park.Travel();
        return true;
    }

    /// <summary>
    /// Uses the cage model's own bounds. BallStep also calls it to decide whether the ball is still
    /// within the cage before applying net catches.
    /// </summary>
    private static bool Inside(Vector3 local) =>
        Mathf.Abs(local.x) < CageModels.HalfWidth && local.z > CageModels.Back && local.z < CageModels.Front;

    public static void Enter(ZenroLix.Placement.Placed p)
    {
        EnterAt(p.Go.transform, Venue.Cage, p);
    }
    public static void EnterAt(Transform frame, Venue where, ZenroLix.Placement.Placed p = null)
    {
        // Binds the frame and venue, chooses release, look point and box for the venue and side,
        // restores saved speed and skin, and locks movement, look and equipping. It then schedules
        // the first windup 2.2 s later.
        var player = Player.Local;
        _at = p;
        _cage = frame;
        Where = where;
        // No saved side means the side prompt comes first. While it is open, Update keeps pushing
        // the first windup back.
        _choosing = string.IsNullOrEmpty(CageCore.Bats?.Value);
        _release = where == Venue.Field
            ? Park.ReleaseLocal
            : CageModels.Release;
        _lookLocal = new Vector3(0f, 1.0f, where == Venue.Field ? 17.8f : 12.9f);
        _batterLocal = Batter.BoxLocal(BatsRight, where == Venue.Field);
        _camBlend = 0.35f;
        Pci = Vector2.zero;
        _derbyOuts = 0;
        _returnPos = player.transform.position;
        _returnRot = player.transform.rotation;
        // FindIndex returns -1 for an unknown saved name, and Max turns that into index 0, the
        // first speed.
        _speed = Mathf.Max(
            0,
            Array.FindIndex(
                Speeds,
                s => string.Equals(s.Name, CageCore.SpeedName.Value, StringComparison.OrdinalIgnoreCase)
            )
        );
        // A saved skin that is not unlocked, or not in Skins at all, falls back to Classic.
        _skin = Unlocked(CageCore.Skin.Value) ? CageCore.Skin.Value : "Classic";
        var spot = _cage.TransformPoint(_batterLocal);
        var face = Quaternion.LookRotation(_cage.forward, Vector3.up);
        // Each engine call is wrapped, so a failing camera or movement call does not stop the
        // session. Without a movement component the transform is moved directly.
        try
        {
            var movement = PlayerSingleton<PlayerMovement>.Instance;
            if (movement != null)
            {
                movement.Teleport(spot, face, true);
                movement.CanMove = false;
            }
            else
                player.transform.position = spot;
            player.transform.rotation = face;

            var view = PlayerSingleton<PlayerCamera>.Instance;
            if (view != null)
                view.LookAt(_cage.TransformPoint(_lookLocal), 0.25f);
            try
            {
                if (view != null)
                    view.SetCanLook(false);
            }
            catch { }
        }
        catch { }
        try
        {
            var equipping = PlayerSingleton<PlayerInventory>.Instance;
            if (equipping != null)
                equipping.SetEquippingEnabled(false);
        }
        catch { }
        Batting = true;
        _ph = Phase.Wait;
        _phAt = Time.time + 2.2f;
        _derbyPitch = - 1;
        _sessionHr = 0;
        _result = where == Venue.Field ? "Floodlight Park" : "Batter up!";
        _detail = _choosing
            ? "Pick your side of the plate first."
            : "Click to swing when the ball gets to the plate.";
        _resultColor = new Color(1f, 0.85f, 0.3f);
        _resultAt = Time.time;
        MakeBat();
        // The board records a batter at this spot, which makes Use turn others away.
        Board.SetAtBat(_cage.position);
        // -1 blanks the DIST and MPH readouts, and HR starts from 0.
        Scoreboard.Show(_cage.gameObject, "DIST", -1);
        Scoreboard.Show(_cage.gameObject, "MPH", -1);
        Scoreboard.Show(_cage.gameObject, "HR", 0);
    }

    public static void Leave()
    {
        // Reverses EnterAt. It drops the ball, hands the camera back with a 0.3 blend, re-enables
        // look, equipping and movement, and ends any derby without FinishDerby, so nothing is
        // recorded. It then teleports the player just beside the plate and tears down the batter.
        Batting = false;
        try
        {
            KillBall();
        }
        catch { }
        Park.EndBallCam();
        // Arms CamWatch to release the camera and controls again on a following frame once Batting
        // is false.
        _camMine = true;
        _releaseAt = Time.unscaledTime + 0.6f;
        try
        {
            var view = PlayerSingleton<PlayerCamera>.Instance;
            if (view != null)
                view.StopTransformOverride(0.3f, true, true);
        }
        catch { }
        try
        {
            var view = PlayerSingleton<PlayerCamera>.Instance;
            if (view != null)
                view.SetCanLook(true);
        }
        catch { }
        Park.EndBallCam();
        try
        {
            var equipping = PlayerSingleton<PlayerInventory>.Instance;
            if (equipping != null)
                equipping.SetEquippingEnabled(true);
        }
        catch { }
        if (_derbyPitch >= 0)
            _derbyPitch = - 1;
        try
        {
            var movement = PlayerSingleton<PlayerMovement>.Instance;
            if (movement != null)
            {
                movement.CanMove = true;
                if (_cage != null)
                    movement.Teleport(
                        _cage.TransformPoint(new Vector3(-1.3f, 0.05f, 0.6f)),
                        Quaternion.LookRotation(_cage.forward, Vector3.up),
                        true
                    );
            }
        }
        catch { }
        if (_pivot != null)
            UnityEngine.Object.Destroy(_pivot);
        _bat = _pivot = null;
        Batter.Destroy();
        _choosing = false;
        Board.SetAtBat(null);
    }

    static void MakeBat()
    {
        if (_cage == null)
            return;
        Batter.Build(_cage, BatsRight, _skin, Where == Venue.Field);
        // The marker object is made only when the batter built, and it is parented to the cage so
        // it is placed in cage space.
        _pivot = Batter.Built ? new GameObject("bc_BatPivotMarker") : null;
        if (_pivot != null)
            _pivot.transform.SetParent(_cage, false);
    }

    static void PoseBat(float since) => Batter.Pose(since);

    static void PlateCam()
    {
        // Yields to the park ball camera whenever that is on.
        if (_cage == null || Park.CamOn)
            return;
        try
        {
            var view = PlayerSingleton<PlayerCamera>.Instance;
            if (view == null)
                return;
            bool inTheOpen = Where == Venue.Field;
            // The camera sits behind the plate, further back and lower in the park. Batter.DevCam
            // replaces both the camera spot and the aim when it is on.
            var camSpot = _cage.TransformPoint(
                inTheOpen ? new Vector3(0f, 1.22f, -2.3f) : new Vector3(0f, 1.38f, -1.42f)
            );
            var aim = _cage.TransformPoint(_lookLocal);
            if (Batter.DevCamOn)
            {
                camSpot = _cage.TransformPoint(Batter.DevCam);
                aim = _cage.TransformPoint(_batterLocal + new Vector3(0f, 1.0f, 0f));
            }
            view.OverrideTransform(
                camSpot,
                Quaternion.LookRotation((aim - camSpot).normalized, Vector3.up),
                _camBlend,
                false
            );
            _camMine = true;
            // The first call blends with 0.35 and later frames use 0, so the view stays pinned.
            // PlateCamSoon re-arms the blend.
            _camBlend = 0f;
        }
        catch { }
    }

    internal static void PlateCamSoon() => _camBlend = 0.35f;

    static void SetSide(bool right)
    {
        // The choice is saved to preferences right away, so the prompt does not return in later
        // sessions.
        CageCore.Bats.Value = right ? "R" : "L";
        try
        {
            MelonLoader.MelonPreferences.Save();
        }
        catch { }
        _choosing = false;
        // The box depends on side and venue, so the player is teleported to the new box and the
        // batter is rebuilt for that side.
        _batterLocal = Batter.BoxLocal(right, Where == Venue.Field);
        try
        {
            var movement = PlayerSingleton<PlayerMovement>.Instance;
            if (movement != null && _cage != null)
                movement.Teleport(
                    _cage.TransformPoint(_batterLocal),
                    Quaternion.LookRotation(_cage.forward, Vector3.up),
                    true
                );
        }
        catch { }
        MakeBat();
        Say(right ? "Batting right-handed" : "Batting left-handed", "Press H to switch sides any time between pitches.", new Color(1f, 0.85f, 0.3f));
        // Between pitches, so it applies to the next one rather than the one whose clock is running.
        if (_ph == Phase.Wait)
            _phAt = Mathf.Max(_phAt, Time.time + 1.6f);
    }

    internal static void MarkCam() => _camMine = true;

    private static bool _camMine;
    private static float _releaseAt = -1f;
    static void CamWatch()
    {
        // Runs once after batting stops, skipping frames while the park camera is on. It acts at
        // once if this code claimed the camera, otherwise when the _releaseAt time arrives. It
        // then clears both flags so it does not repeat.
        if (Batting || Park.CamOn || (!_camMine && (_releaseAt < 0f || Time.unscaledTime < _releaseAt)))
            return;
        _camMine = false;
        _releaseAt = -1f;
        try
        {
            var view = PlayerSingleton<PlayerCamera>.Instance;
            if (view != null)
            {
                view.StopTransformOverride(0.2f, true, true);
                view.SetCanLook(true);
            }
        }
        catch { }
        try
        {
            var movement = PlayerSingleton<PlayerMovement>.Instance;
            if (movement != null)
                movement.CanMove = true;
        }
        catch { }
        try
        {
            var equipping = PlayerSingleton<PlayerInventory>.Instance;
            if (equipping != null)
                equipping.SetEquippingEnabled(true);
        }
        catch { }
    }

    public static void Update()
    {
        // Camera release and lamps run every frame, even when not batting. When not batting, the
        // only other work is removing a ball past _doneAt.
        CamWatch();
        if (Time.unscaledTime >= _lightsAt)
        {
            _lightsAt = Time.unscaledTime + 2f;
            Lights();
        }
        if (!Batting)
        {
            if (_ball != null && Time.time > _doneAt)
                KillBall();
            return;
        }
        // Ends the session when the frame is gone or, in the cage venue, the placement is gone.
        if (_cage == null
            || (Where == Venue.Cage && (_at == null || !_at.Active || _at.Go == null)))
        {
            Leave();
            return;
        }
        try
        {
            // Movement is forced back off every frame, so it stays locked even if it is turned on
            // elsewhere while batting.
            var m = PlayerSingleton<PlayerMovement>.Instance;
            if (m != null && m.CanMove)
                m.CanMove = false;
        }
        catch { }
        if (!Batter.Built)
            MakeBat();
        // The batter is posed by the time since the last swing, which drives the swing animation.
        PoseBat(Time.time - _swingAt);
        PlateCam();
        // Put off while the sides question is up, so a slow pick is not charged to either side.
        if (_choosing && _ph == Phase.Wait)
            _phAt = Mathf.Max(_phAt, Time.time + 1.2f);
        SpinWheels();
        // Keys runs before Step, so a click this frame sets _swingPending before the pitch moves.
        Keys();
        Step();
    }

    // Lamps riding the clock: lit from 6:30pm until 6:30am.
    static float _lightsAt;
    static void Lights()
    {
        // If reading the game time throws, the lamps are treated as off.
        bool lit;
        try
        {
            int now = S1API.GameTime.TimeManager.CurrentTime;
            lit = now >= 1830 || now < 630;
        }
        catch { lit = false; }
        // Every active placement whose spec id is bc_cage gets its lamps set and its tree clearing
        // made. This happens on the 2 s tick whether or not anyone is batting.
        foreach (var p in ZenroLix.Placement.All)
            if (p?.Go != null && p.Active)
            {
                if (p.Spec?.Id == "bc_cage")
                {
                    Scoreboard.Lights(p.Go, lit);
                    Clear(p.Go.transform);
                }
            }
    }

    // ---- tree clearing ------------------------------------------------------

    static readonly HashSet<string> Cleared = new();

    static void Clear(Transform cage)
    {
        // The key is the point 6.5 m in front of the cage, snapped to a half-metre grid. For
        // example, x 10.3 and z -4.1 give bc_21_-8. The set stops the same clearing being added
        // twice.
        var c = cage.TransformPoint(new Vector3(0f, 0f, 6.5f));
        string key = "bc_" + Mathf.RoundToInt(c.x * 2f) + "_" + Mathf.RoundToInt(c.z * 2f);
        if (Cleared.Add(key))
            FortifyApi.AddTreeClearing(key, c, 10.5f);
    }

    public static void Unclear(Transform cage)
    {
        // Rebuilds the key the same way as Clear, so a cage moved since its clearing was added
        // gives a different key and nothing is removed.
        var c = cage.TransformPoint(new Vector3(0f, 0f, 6.5f));
        string key = "bc_" + Mathf.RoundToInt(c.x * 2f) + "_" + Mathf.RoundToInt(c.z * 2f);
        if (Cleared.Remove(key))
            FortifyApi.RemoveTreeClearing(key);
    }

    // ---- input --------------------------------------------------------------

    static void Keys()
    {
        // Input is ignored while the cursor is visible. With the side prompt open, only R, L and X
        // do anything.
        if (Cursor.visible)
            return;
        if (_choosing)
        {
            if (KeyInput.Down(KeyCode.R))
                SetSide(true);
            else if (KeyInput.Down(KeyCode.L))
                SetSide(false);
            if (FortifyApi.KeyDown(KeyCode.X))
                Leave();
            return;
        }
        // Switching sides is refused while a pitch is flying or in play.
        if (KeyInput.Down(KeyCode.H) && _ph != Phase.Pitch && _ph != Phase.InPlay)
            SetSide(!BatsRight);
        if (FortifyApi.KeyDown(KeyCode.X))
        {
            if (InDerby) Say("Derby over", $"You quit with {_derbyHr} home runs.", Color.white);
            Leave();
            return;
        }
        // Speed changes are locked during a derby and while a pitch is flying. The new name is
        // saved so EnterAt restores it next time.
        if (KeyInput.Down(KeyCode.F) && !InDerby && _ph != Phase.Pitch)
        {
            _speed = (_speed + 1) % Speeds.Length;
            CageCore.SpeedName.Value = Speeds[_speed].Name;
            Say(Speeds[_speed].Name, $"About {Speeds[_speed].Mph:0} mph pitches.", new Color(0.55f, 0.85f, 1f));
        }
        // The Y key and a pending Derby() request are handled together. A start refused because a
        // pitch is live leaves the request set for a later frame.
        bool derbyKey = KeyInput.Down(KeyCode.Y) || _derbyStartReq;
        if (derbyKey)
        {
            // Starting resets the derby counters and gives a fresh 2.2 s wait before the first
            // derby pitch.
            if (!InDerby && _ph != Phase.Pitch && _ph != Phase.InPlay)
            {
                _derbyStartReq = false;
                _derbyPitch = 0;
                _derbyHits.Clear();
                _derbyHr = 0;
                _derbyOuts = 0;
                _derbyLong = 0;
                Scoreboard.Show(_cage.gameObject, "HR", 0);
                if (Where == Venue.Field)
                {
                    Say("HOME RUN DERBY", "10 outs. Any swing that isn't a home run is an out. 440+ ft gives one back.", new Color(1f, 0.55f, 0.15f));
                    Park.Crowd(0.6f);
                }
                else
                    Say("HOME RUN DERBY", "10 pitches. Every home run counts.", new Color(1f, 0.55f, 0.15f));
                _ph = Phase.Wait;
                _phAt = Time.time + 2.2f;
            }
        }
        // The aim offset is zeroed every frame, so only Step's auto-aim changes it before a swing.
        Pci = Vector2.zero;
        if (KeyInput.Down(KeyCode.M) && !InDerby)
        {
            PitchMix = !PitchMix;
            CageCore.Mix.Value = PitchMix;
            Say(
                PitchMix ? "Pitch mix" : "Fastballs only",
                PitchMix ? "Fastballs, changeups, curveballs and sliders." : "Straight batting practice.",
                new Color(0.55f, 0.85f, 1f)
            );
        }
        // A swing needs no earlier swing on this pitch and 0.95 s since the last click. Both mouse
        // buttons give a Normal swing.
        if (!_swung && Time.time - _swingAt > 0.95f)
        {
            if (KeyInput.MouseDown(0) || KeyInput.MouseDown(1))
            {
                _kind = SwingKind.Normal;
                Swing();
            }
        }
    }

    static void Step()
    {
        float now = Time.time;
        switch (_ph)
        {
            // Wait becomes Windup at _phAt, and the machine whir plays at the cage model's release
            // point.
            case Phase.Wait:
                if (now >= _phAt)
                {
                    _ph = Phase.Windup;
                    _phAt = now + 0.85f;
                    CageSound.Play(CageSound.Whir, _cage.TransformPoint(CageModels.Release), ZoneHalfW);
                }
                break;
            case Phase.Windup:
                if (now >= _phAt)
                    Pitch();
                break;
            case Phase.Pitch:
                // Contact resolves 0.09 s after the swing, so firing at _plateAt - 0.09 +
                // AutoMs/1000 gives a timing error of about AutoMs milliseconds, limited by frame
                // timing. For example, AutoMs 20 swings about 0.02 s late.
                if (AutoMs < 9000 && !_swung && now >= _plateAt - 0.09f + AutoMs / 1000f)
                {
                    if (AutoAim)
                    {
                        // Auto-aim points at where this pitch crosses the plate, plus the fixed
                        // AimOff.
                        var l = _cage.InverseTransformPoint(PlateCross());
                        Pci = new Vector2(l.x, l.y - ZoneMid) + AimOff;
                    }
                    _kind = SwingKind.Normal;
                    Swing();
                }
                FlyPitch(now);
                break;
            case Phase.InPlay:
                if (now >= _resolveAt)
                    NextPitch();
                break;
        }
        if (_ph == Phase.InPlay && _swingPending && now >= _swingAt + 0.09f)
        {
            _swingPending = false;
        }
    }

    public static void HideBat(bool hide) => Batter.Hide(hide);

    // ---- the swing ----------------------------------------------------------

    // Countdown to the pitch being released.
    static float UntilRelease()
    {
        // In Wait the 0.85 s windup that follows is added; for example, _phAt 1.0 s away gives
        // 1.85 s. During Pitch and InPlay it returns -1, so Draw shows no countdown.
        if (_ph == Phase.Wait)
            return _phAt + 0.85f - Time.time;
        if (_ph == Phase.Windup)
            return _phAt - Time.time;
        return - 1f;
    }

    static void AimPci()
    {
        // Mouse motion is scaled by 0.0016, and WASD moves 0.9 units per second. The result is
        // clamped to the zone plus 0.12: x within ±0.37 and y within ±0.45 of ZoneMid.
        Vector2 look = Vector2.zero;
        try
        {
            var mouse = UnityEngine.InputSystem.Mouse.current;
            if (mouse != null)
                look = mouse.delta.ReadValue() * 0.0016f;
        }
        catch { }
        float step = Time.deltaTime * 0.9f;
        if (KeyInput.RawHeld(KeyCode.W))
            look.y += step;
        if (KeyInput.RawHeld(KeyCode.S))
            look.y -= step;
        if (KeyInput.RawHeld(KeyCode.D))
            look.x += step;
        if (KeyInput.RawHeld(KeyCode.A))
            look.x -= step;
        Pci += look;
        Pci.x = Mathf.Clamp(Pci.x, - (ZoneHalfW + 0.12f), ZoneHalfW + 0.12f);
        Pci.y = Mathf.Clamp(Pci.y, - (ZoneHalfH + 0.12f), ZoneHalfH + 0.12f);
    }

    // ---- pitch --------------------------------------------------------------

    static void Pitch()
    {
        KillBall();
        // Every per-pitch flag is cleared here, which is what lets Land, CountDerbyPitch and
        // FixedUpdate trust them for the new pitch.
        _counted = _hitSomething = _fair = _isHomer = _landed = _caught = _contact = _swung = false;
        _swingPending = false;
        var from = _cage.TransformPoint(_release);
        float speed = 1f;
        float screw = 0f,
            lift = 0f;
        _pitchName = "Fastball";
        if (PitchMix && !InDerby)
        {
            // With the mix on and no derby running: fastball 40%, changeup 20%, curveball 20%,
            // slider 20%. Each type sets a speed factor and a break in cage x (screw) and y
            // (lift).
            var roll = Rng.NextDouble();
            if (roll < 0.40)
            {
                _pitchName = "Fastball";
                lift = 0.08f;
            }
            else if (roll < 0.60)
            {
                _pitchName = "Changeup";
                speed = 0.84f;
                lift = -0.22f;
                screw = -0.08f;
            }
            else if (roll < 0.80)
            {
                _pitchName = "Curveball";
                speed = 0.79f;
                lift = -0.75f;
                screw = 0.18f;
            }
            else
            {
                _pitchName = "Slider";
                speed = 0.87f;
                lift = -0.2f;
                screw = 0.36f;
            }
        }
        // Plate target: x within ±0.2 m and height 0.55 to 1.10 m, narrowed in a derby to ±0.12 m
        // and 0.68 to 1.00 m.
        float kx = (float)(Rng.NextDouble() * 2d - 1d) * (InDerby ? 0.12f : 0.2f);
        float ky = (InDerby ? 0.68f : 0.55f) + (float)Rng.NextDouble() * (InDerby ? 0.32f : 0.55f);
        var cross = _cage.TransformPoint(new Vector3(kx, ky, 0f));
        // Despite the name, this value is in m/s: PitchMps times the type's factor times 0.97 to
        // 1.02. _pitchMph converts it back for the HUD.
        float mph = PitchMps * speed * (0.97f + (float)Rng.NextDouble() * 0.05f);
        _pitchMph = mph / Mps;
        // Flight time assumes straight-line travel at that speed. For example, 18 m at 28 m/s
        // takes about 0.64 s.
        float flightT = Vector3.Distance(from, cross) / mph;
        // Sized so that 0.5 × _acc × t² over the whole flight equals (screw, lift) metres in cage
        // axes. A curveball therefore carries a 0.18 m sideways and 0.75 m downward break.
        _acc = _cage.TransformDirection(new Vector3(screw, lift, 0)) * (2f / (flightT * flightT));
        _p0 = from;
        // Solves the start velocity from position at t = flightT equal to the target, so gravity
        // and break still end exactly on cross.
        _v0 = (cross - from) / flightT - 0.5f * (Vector3.down * G + _acc) * flightT;
        _crossLocal = new Vector3(kx, ky, 0f);
        _crossAt = -10f;
        _pitchAt = Time.time;
        // _plateAt marks the moment of the ideal swing; Contact measures timing error against it.
        _plateAt = _pitchAt + flightT;
        _bp = from;
        _bv = _v0;
        _ball = CageModels.Ball();
        _ball.transform.position = from;
        _ph = Phase.Pitch;
        CageSound.Play(CageSound.Thump, from, 0.35f);
        _pitchShownAt = Time.time;
        PitchTrail(_ball);
    }

    static void PitchTrail(GameObject ball)
    {
        if (ball == null)
            return;
        try
        {
            // A short white trail of 0.07 s, tapering to zero width, shows the pitch path.
            // FlyPitch stops and clears it once the ball passes the plate.
            var trail = ball.AddComponent<TrailRenderer>();
            trail.time = 0.07f;
            trail.minVertexDistance = 0.05f;
            trail.widthCurve = AnimationCurve.Linear(0f, 0.04f, 1f, 0f);
            trail.material = FortifyApi.Emissive(
                "bc_pitchtrail",
                new Color(1f, 1f, 1f, 0.55f),
                new Color(0.9f, 0.9f, 0.9f),
                0.4f
            );
            trail.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            trail.receiveShadows = false;
        }
        catch { }
    }

    static void FlyPitch(float now)
    {
        // A ball removed mid-pitch skips straight to the next pitch.
        if (_ball == null)
        {
            NextPitch();
            return;
        }
        float t = now - _pitchAt;
        _bp = _p0 + _v0 * t + 0.5f * t * t * (Vector3.down * G + _acc);

        // The first frame past plate time records the crossing and hides the pitch trail.
        if (_crossAt < 0f && now >= _plateAt)
        {
            try
            {
                var trail = _ball != null ? _ball.GetComponent<TrailRenderer>() : null;
                if (trail != null)
                {
                    trail.emitting = false;
                    trail.Clear();
                }
            }
            catch { }
            _crossAt = now;
        }

        _ball.transform.position = _bp;
        _ball.transform.Rotate(Vector3.right, 1800f * Time.deltaTime, Space.Self);

        // A pending swing resolves 0.09 s after the click, using the current frame time as the
        // contact moment.
        if (_swingPending && now >= _swingAt + 0.09f)
        {
            _swingPending = false;
            Contact(now);
            return;
        }

        var local = _cage.InverseTransformPoint(_bp);
        // The catcher line sits closer to the plate in the park than in the cage.
        float catcherZ = Where == Venue.Field ? -1.1f : -1.35f;
        if (local.z < catcherZ || local.y < 0.04f)
        {
            // A swing still pending when the ball reaches the catcher is resolved at its own 0.09
            // s mark rather than at this later frame, so the ball still gets its chance at
            // contact.
            if (_swingPending) { _swingPending = false; Contact(_swingAt + 0.09f); return; }
        }
        if (local.z < catcherZ || local.y < 0.04f)
        {
            CageSound.Play(
                local.z < catcherZ ? (Where == Venue.Field ? CageSound.Thump : CageSound.Net) : CageSound.Thud,
                _bp,
                0.25f
            );
            // The crossing marker time is kept no earlier than 0.2 s ago, so DrawZone still shows
            // it.
            _crossAt = Mathf.Max(_crossAt, now - Drag);
            if (_swung)
                Result("Swing and a miss", "Strike.", new Color(1f, 0.45f, 0.4f), -1, -1);
            else
            {
                // A taken pitch is judged by its exact plate crossing from PlateCross against the
                // zone box, not by where it ended up.
                var c = _cage.InverseTransformPoint(PlateCross());
                bool isStrike =
                    Mathf.Abs(c.x) < ZoneHalfW && Mathf.Abs(c.y - ZoneMid) < ZoneHalfH;
                Result(isStrike ? "Strike looking" : "Ball", isStrike ? "That one caught the plate." : "Just off the plate.", new Color(0.8f, 0.8f, 0.8f), -1, -1);
            }
            _chipMph = -1;
            _bv = Vector3.zero;
            _ph = Phase.InPlay;
            // A non-contact pitch stays in InPlay for 1.2 s. In the park it counts for the derby
            // only if a swing was made.
            _resolveAt = now + 1.2f;
            _doneAt = now + 2f;
            CountDerbyPitch(false, 0f);
        }
    }

    static Vector3 PlateCross()
    {
        // Evaluates the pitch path at the plate time. Because _v0 was solved for it, this returns
        // the target cross point, up to float rounding.
        float t = _plateAt - _pitchAt;
        return _p0 + _v0 * t + 0.5f * t * t * (Vector3.down * G + _acc);
    }

    // ---- contact ------------------------------------------------------------

    internal static void DevSwing() => Swing();

    internal static void DevSide(bool right) => SetSide(right);

    static void Swing()
    {
        // A swing during Pitch is marked pending for FlyPitch to resolve. Outside Pitch it only
        // restarts the bat pose and the cooldown.
        _swingAt = Time.time;
        _swung = _ph == Phase.Pitch;
        _swingPending = _ph == Phase.Pitch;
        CageSound.Play(CageSound.Swish, Camera.main != null ? Camera.main.transform.position : _bp, 0.12f);
    }

    /// <summary>
    /// Narrower for faster machines, in seconds. Little League gives about 0.111, High School
    /// 0.089, Pro 0.079 and Floodlight Heat 0.074.
    /// </summary>
    public static float Window() => 0.075f * Mathf.Pow(40f / PitchMps, 0.5f);

    static float R(float a, float b) => a + (float)Rng.NextDouble() * (b - a);

    static void Contact(float now)
    {
        // err is positive for a late swing and negative for an early one. Contact swings get 1.3 ×
        // the window and Power swings 0.75 ×.
        float err = now - _plateAt;
        float window = Window() * (_kind == SwingKind.Contact ? 1.3f : _kind == SwingKind.Power ? 0.75f : 1f);
        _timingE = err;
        _timingW = window;
        _timingAt = Time.time;
        _chipFt = _chipMph = -1;
        float off = Mathf.Abs(err);
        float late = err >= 0f ? 1f : -1f;
        // Faster machine settings add exit speed: +3.84 mph at 102 mph, -3 at 45.
        float speedBonus = (Speeds[_speed].Mph - 70f) * 0.12f;
        float side = 0f;
        // side is zero and height falls in -0.22 to 0.12, so miss is at most 0.22. That puts the
        // contact tag at PERFECT, and the miss tests at 1.15 and 1 never pass.
        float height = R(-0.22f, 0.12f);
        float miss = Mathf.Max(Mathf.Abs(side), Mathf.Abs(height));
        // At 70 mph, with a window of about 0.089 s: PERFECT within 0.031 s, GOOD within 0.089,
        // EARLY or LATE within 0.197, and VERY beyond that.
        _timingTag = off <= window * 0.35f ? "PERFECT"
            : off <= window ? "GOOD"
            : off <= window * 2.2f ? (err < 0f ? "EARLY" : "LATE")
            : (err < 0f ? "VERY EARLY" : "VERY LATE");
        _contactTag = miss <= 0.3f ? "PERFECT"
            : miss <= 0.65f ? "GOOD"
            : miss > 1f ? "MISSED"
            : Mathf.Abs(height) >= Mathf.Abs(side) ? (height > 0f ? "UNDER IT" : "ON TOP")
            : (side > 0f ? "OFF THE END" : "JAMMED");
        _perfectPerfect = _timingTag == "PERFECT" && _contactTag == "PERFECT";
        // A whiff is more than five windows off, about 0.45 s at 70 mph. It leaves _contact false,
        // so FlyPitch later scores the pitch as a swing and a miss.
        if (off > window * 5f || miss > 1.15f)
        {
            _contact = false;
            _detail = miss > 1.15f
                ? "Timing " + _timingTag + "   |   Contact MISSED"
                : err < 0f ? $"Way early ({off:0.00}s)" : $"Way late ({off:0.00}s)";
            return;
        }
        // Timing factor: 1 inside the perfect band, falling to 0 at 2.15 windows, raised to the
        // 1.6 power. For example, 0.1 s off at 70 mph gives (1 - 0.069/0.161)^1.6 ≈ 0.41.
        float timing = Mathf.Pow(Mathf.Clamp01(1f - Mathf.Max(0f, off - window * 0.35f) / (window * 1.8f)), 1.6f);
        float quality = Mathf.Pow(Mathf.Clamp01(1f - Mathf.Pow(Mathf.Clamp01(miss), 1.3f)), 1.4f);
        float top = _kind == SwingKind.Power ? 116f : _kind == SwingKind.Contact ? 99f : 109f;
        // Exit speed ranges from 32% to 100% of the way from 52 to top. Normal swing, timing 0.41,
        // quality 0.93 and 70 mph give 52 + 57 × 0.58 ≈ 85 mph before noise.
        _exitMph = 52f + (top - 52f) * (0.32f + 0.68f * timing * quality) + speedBonus + R(-3f, 2f);
        // Perfect timing with perfect contact skips the formula: top plus bonus plus noise, with
        // launch 15° to 36° and spray within ±30°.
        if (_perfectPerfect)
            _exitMph = top + speedBonus + R(-5f, 2f);
        // Low contact lifts the ball: height -0.22 gives about 16°, 0.12 gives about 30°, each
        // ±4°, clamped to -22° to 78°.
        _launch = Mathf.Clamp(25f + 40f * height + R(-4f, 4f), -22f, 78f);
        if (_perfectPerfect)
            _launch = R(15f, 36f);
        // Lateness pushes spray: a full window late adds 22°, plus up to ±17° of noise.
        _spray = err / window * 22f + side * 10f + R(-17f, 17f);
        if (_perfectPerfect)
            _spray = R(-30f, 30f);

        string kind;
        // Beyond 2.6 windows, about 0.23 s at 70 mph, the ball is forced foul. Spray of 48° to 82°
        // on the side of the error is always past 45°, and exit speed is capped at a random 55 to
        // 82 mph.
        if (off > window * 2.6f || miss > 1f)
        {
            _spray = late * R(48f, 82f);
            _exitMph = Mathf.Min(_exitMph, R(55f, 82f));
            kind = "Foul";
        }
        else
            kind = _perfectPerfect || (timing > 0.75f && quality > 0.7f && _launch > 18f && _launch < 38f) ? "Barrel"
                : _launch < 8f ? "Grounder"
                : _launch < 22f ? "Line drive"
                : _launch < 50f ? "Fly ball"
                : "Pop up";

        _contact = true;
        _fair = Mathf.Abs(_spray) <= 45f;
        _chipMph = Mathf.RoundToInt(_exitMph);
        _chipDeg = Mathf.RoundToInt(_launch);
        _chipFt = -1;
        var dir2 = new Vector3(
            Mathf.Sin(_spray * Mathf.Deg2Rad) * Mathf.Cos(_launch * Mathf.Deg2Rad),
            Mathf.Sin(_launch * Mathf.Deg2Rad),
            Mathf.Cos(_spray * Mathf.Deg2Rad) * Mathf.Cos(_launch * Mathf.Deg2Rad)
        );
        _bv = _cage.TransformDirection(dir2) * (_exitMph * Mps);
        // The flight starts from the ball's current spot, clamped near the plate to x ±0.35 and z
        // -0.3 to 0.6 in cage space.
        var at = _cage.InverseTransformPoint(_bp);
        at.z = Mathf.Clamp(at.z, -0.3f, 0.6f);
        at.x = Mathf.Clamp(at.x, -0.35f, 0.35f);
        _bp = _cage.TransformPoint(at);

        _projFt = Project(_bp, _bv, _cage.position.y) * Ft;
        _homerCalled = false;
        // Outside the park a home run is decided here from projected carry. In the park it is
        // called only when the ball clears the fence in BallStep.
        _isHomer = Where != Venue.Field && _fair && _projFt >= HomerFt;
        bool cleared = _fair && _projFt > 300f;
        _ph = Phase.InPlay;
        // Long balls get 7.5 s of InPlay to be watched, others 4.5 s.
        _resolveAt = now + (_isHomer || (Where == Venue.Field && cleared) ? 7.5f : 4.5f);
        _doneAt = now + 12f;
        CageSound.Play(_isHomer || kind == "Barrel" ? CageSound.Crack : CageSound.Tick, _bp, kind == "Foul" ? 0.25f : 0.45f);
        Scoreboard.Show(_cage.gameObject, "MPH", Mathf.RoundToInt(_exitMph));
        Scoreboard.Show(_cage.gameObject, "DIST", -1);

        string tags = _perfectPerfect ? "PERFECT - PERFECT" : "Timing " + _timingTag + "   |   Contact " + _contactTag;
        _detail = tags;
        int mph = Mathf.RoundToInt(_exitMph);
        if (_isHomer)
            Result("HOME RUN!", tags, new Color(1f, 0.8f, 0.2f), -1, mph);
        else if (Where == Venue.Field && cleared)
        {
            Result(_projFt > 360f ? "WAY BACK..." : "DEEP FLY BALL...", tags, new Color(1f, 0.9f, 0.5f), -1, mph);
            Park.Crowd(0.35f);
        }
        else
        {
            Result(_fair ? (kind == "Barrel" ? "Deep fly ball" : kind) : (err < 0f ? "Foul ball, pulled" : "Foul ball, pushed"), tags, _fair ? new Color(0.55f, 1f, 0.6f) : new Color(1f, 0.6f, 0.4f), -1, mph);
        }

        // Sends the launch position and velocity to the board; KillBall sends zeros.
        Board.Hit(_bp, _bv);
    }

    static void HomerCalled()
    {
        // Reached when a fair park hit crosses the fence above 3.05 m. It marks the ball a home
        // run before landing and stretches both timers so the flight can finish.
        _homerCalled = true;
        _isHomer = true;
        _resolveAt = Mathf.Max(_resolveAt, Time.time + 4.5f);
        _doneAt = Mathf.Max(_doneAt, Time.time + 8f);
        Result("HOME RUN!", _perfectPerfect ? "PERFECT - PERFECT" : $"Projected {_projFt:0} ft", new Color(1f, 0.8f, 0.2f), -1, Mathf.RoundToInt(_exitMph));
        CageSound.Play(CageSound.Crack, Camera.main != null ? Camera.main.transform.position : _bp, 0.2f);
        Park.Homer(_bp);
    }

    static float Project(Vector3 p, Vector3 v, float groundY)
    {
        // Fixed 0.01 s Euler steps with the same gravity and drag as BallStep, at most 2000 steps
        // (20 s). It stops once the ball is at or below groundY and falling, and returns the
        // horizontal distance in metres.
        Vector3 start = p;
        const float dt = 0.01f;
        for (int i = 0; i < 2000; i++)
        {
            v += Vector3.down * (G * dt);
            v *= 1f - Drag * dt;
            p += v * dt;
            if (p.y <= groundY && v.y < 0f)
                break;
        }
        Vector3 along = p - start;
        along.y = 0f;
        return along.magnitude;
    }

    // ---- ball physics and collisions ----------------------------------------

    public static void FixedUpdate()
    {
        // Only struck or caught balls are integrated here; pitches move in FlyPitch instead.
        if (_ball == null || (!_contact && !_caught))
            return;
        float fixedDt = Time.fixedDeltaTime;
        // Substeps keep each move to at most 0.5 m, up to 6. For example, 45 m/s with a 0.02 s
        // fixed step moves 0.9 m, giving 2 substeps of 0.01 s.
        int steps = Mathf.Clamp(Mathf.CeilToInt(_bv.magnitude * fixedDt / 0.5f), 1, 6);
        float substepDt = fixedDt / steps;
        for (int i = 0; i < steps && _ball != null; i++)
            BallStep(substepDt);
        if (_ball != null)
        {
            _ball.transform.position = _bp;
            _ball.transform.Rotate(Vector3.right, _bv.magnitude * 40f * fixedDt, Space.Self);
        }
    }

    static void BallStep(float dt)
    {
        // Below 0.2 m/s the ball stops and is landed where it is, if it has not landed already.
        if (_bv.sqrMagnitude < 0.04f)
        {
            _bv = Vector3.zero;
            if (!_landed)
                Land(_bp);
            return;
        }
        // The next position is found first, so every check below tests the segment from _bp to
        // next before the ball moves.
        var v = _bv + Vector3.down * (G * dt);
        v *= 1f - Drag * dt;
        var next = _bp + v * dt;

        if (_cage != null && !_caught && Where != Venue.Field)
        {
            var was = _cage.InverseTransformPoint(_bp);
            var now = _cage.InverseTransformPoint(next);
            const float width = 2.05f,
                height = CageModels.Height;
            // Only while the ball starts inside the cage and below its height. Crossing a side at
            // |x| 2.05, the back at z -1.45, the far end at z 14.45, or the roof at 3.55 before
            // RoofEnd counts as a net catch. A home run is allowed through the roof.
            if (Inside(was) && was.y < height)
            {
                bool side = Mathf.Abs(now.x) >= width && now.y < height;
                bool catcher = now.z <= -1.45f && now.y < height;
                bool far = now.z >= 14.45f && now.y < height;
                bool roof = !_isHomer && now.y >= 3.55f && now.z < CageModels.RoofEnd;
                if (side || catcher || far || roof)
                {
                    Catch(next);
                    return;
                }
            }
        }

        if (Where == Venue.Field && _cage != null && _contact)
        {
            var was = _cage.InverseTransformPoint(_bp);
            var now = _cage.InverseTransformPoint(next);
            float wa = Mathf.Atan2(now.x, now.z) * Mathf.Rad2Deg;
            // In the park, a ball crossing the fence radius within ±48° while at most 3.05 m high
            // hits the wall.
            if (Mathf.Abs(wa) <= 48f && now.y <= 3.05f)
            {
                float r = Park.FenceR(wa);
                float d0 = new Vector2(was.x, was.z).magnitude;
                float d1 = new Vector2(now.x, now.z).magnitude;
                if (d0 < r && d1 >= r)
                {
                    var dir = _cage.TransformDirection(new Vector3(now.x, 0f, now.z).normalized);
                    float into = Vector3.Dot(v, dir);
                    // Removing 1.4 × the outward part sends the ball back at 40% of its outward
                    // speed, and the 0.7 damping then slows it further.
                    if (into > 0f)
                        v -= dir * (into * 1.4f);
                    v *= 0.7f;
                    _bv = v;
                    CageSound.Play(CageSound.Thump, _bp, 0.3f);
                    return;
                }
            }
        }

        if (Where == Venue.Field && _cage != null && _contact && !_homerCalled && _fair)
        {
            var was = _cage.InverseTransformPoint(_bp);
            var now = _cage.InverseTransformPoint(next);
            float wa = Mathf.Atan2(now.x, now.z) * Mathf.Rad2Deg;
            if (Mathf.Abs(wa) <= 46f)
            {
                float r = Park.FenceR(wa);
                float d0 = new Vector2(was.x, was.z).magnitude;
                float d1 = new Vector2(now.x, now.z).magnitude;
                // Crossing the fence radius within ±46° while above 3.05 m calls a home run.
                // _homerCalled makes the call happen once.
                if (d0 < r && d1 >= r && now.y > 3.05f)
                {
                    HomerCalled();
                }
            }
        }

        // The first downward crossing of sea level by a home run lands it there. After that it
        // only sinks slowly.
        if (Where == Venue.Field && _isHomer && !_landed && next.y <= Park.SeaY && _bp.y > Park.SeaY)
        {
            next.y = Park.SeaY;
            Land(next);
            Park.Splash(next);
            Announce("SPLASH HIT!", $"Into the bay  -  splash hit #{CageCore.Splashes.Value}");
            _bp = next;
            _bv = Vector3.down * 0.4f;
        }
        else
        {
            float travel = (next - _bp).magnitude;
            // The ray covers the step plus 4 cm, ignores triggers, and skips Unity's built-in
            // Ignore Raycast layer (layer 2).
            if (travel > 0.0001f && Physics.Raycast(
                _bp,
                (next - _bp) / travel,
                out var hit,
                travel + 0.04f,
                ~(1 << 2),
                QueryTriggerInteraction.Ignore
            ) && !Ignore(hit.collider))
            {
                Collide(hit, v);
            }
            else
            {
                _bp = next;
                _bv = v;
                // A ball below -60 m or more than 260 m from the cage (67600 = 260²) is landed and
                // removed.
                if (_bp.y < -60f || (_cage != null && (_bp - _cage.position).sqrMagnitude > 67600f))
                {
                    Land(_bp);
                    KillBall();
                }
            }
        }
    }

    static bool Ignore(Collider c)
    {
        // Triggers, property-boundary colliders and anything belonging to a player are passed
        // through. If a check throws, the collider is not ignored.
        if (c == null || c.isTrigger)
            return true;
        try
        {
            if (ZenroLix.Placement.IsPropertyBounds(c))
                return true;
            var player = Player.Local;
            if (player != null && c.transform.IsChildOf(player.transform))
                return true;
            if (c.GetComponentInParent<Player>() != null)
                return true;
        }
        catch { }
        return false;
    }

    static void Catch(Vector3 at)
    {
        // A caught ball keeps 5% of its speed. Land then uses projected distance because _caught
        // is set.
        _caught = true;
        _bv *= 0.05f;
        CageSound.Play(CageSound.Net, at, 0.3f);
        Land(at);
    }

    static void Collide(RaycastHit hit, Vector3 v)
    {
        float speed = v.magnitude;
        bool cageParts = _cage != null && hit.collider.transform.IsChildOf(_cage);
        // A surface counts as ground when its normal points mostly up (y > 0.65) or it is terrain.
        // That includes upward-facing cage parts.
        bool ground = !cageParts && (hit.normal.y > 0.65f || hit.collider.TryCast<TerrainCollider>() != null);

        if (cageParts && hit.normal.y > 0.65f)
            ground = true;
        // Neighbor effects fire once per ball, for a hit above 8 m/s on something outside the
        // cage, only in the cage venue and only with alarms enabled.
        if (!ground && !cageParts && speed > 8f && !_hitSomething && CageCore.Alarms.Value && Where == Venue.Cage)
        {
            Neighbors(hit, speed);
        }
        else if (cageParts && !ground && speed > 6f)
        {
            CageSound.Play(CageSound.Clank, hit.point, 0.25f);
        }

        if (ground && !_landed)
            Land(hit.point);
        else if (ground && speed > 3f)
            CageSound.Play(CageSound.Thud, hit.point, Mathf.Clamp01(speed / 25f) * Drag);

        // Bounce: the reflected normal part keeps 42% on ground and 30% otherwise, and the sliding
        // part keeps 70% or 50%. The ball is lifted 4.5 cm off the surface. On ground, under 1.2
        // m/s it stops.
        var reflected = Vector3.Reflect(v, hit.normal);
        float offset = ground ? 0.42f : 0.3f;
        var normalForce = hit.normal * Vector3.Dot(reflected, hit.normal);
        var slide = reflected - normalForce;
        _bv = normalForce * offset + slide * (ground ? 0.7f : 0.5f);
        _bp = hit.point + hit.normal * 0.045f;
        if (ground && _bv.magnitude < 1.2f) _bv = Vector3.zero;
    }

    static void Land(Vector3 at)
    {
        // Only the first landing counts; later calls return at once.
        if (_landed)
            return;
        _landed = true;
        _landedAt = Time.time;
        if (_cage == null)
            return;
        var flat = at - _cage.position;
        flat.y = 0f;
        // Caught balls and balls that hit a car or building report the projected carry, others the
        // flat distance from the cage origin.
        _distFt = _caught || _hitSomething ? _projFt : flat.magnitude * Ft;
        int whole = Mathf.RoundToInt(_distFt);
        if (_contact)
        {
            _chipFt = whole;
            _resultAt = Mathf.Max(_resultAt, Time.time - 0.3f);
        }
        Scoreboard.Show(_cage.gameObject, "DIST", Mathf.Clamp(whole, 0, 999));

        // A pitch that was not struck only updates the DIST readout.
        if (!_contact)
            return;
        if (_isHomer)
        {
            _sessionHr++;
            CageCore.Homers.Value++;
            string extra = "";
            if (whole > CageCore.LongestFt.Value)
            {
                CageCore.LongestFt.Value = whole;
                extra = "    Your longest ever!";
            }
            // In a derby, shows one more than the count, because CountDerbyPitch adds this home
            // run just after.
            Scoreboard.Show(_cage.gameObject, "HR", InDerby ? _derbyHr + 1 : _sessionHr);
            Result(
                "HOME RUN!",
                extra.Length > 0 ? "Your longest ever!" : "Gone!",
                new Color(1f, 0.8f, 0.2f),
                whole,
                Mathf.RoundToInt(_exitMph)
            );
            CageSound.Play(CageSound.Ding, Camera.main != null ? Camera.main.transform.position : at, 0.35f);
            CageCore.SavePrefs();
            Board.Score(whole, Mathf.RoundToInt(_exitMph));
        }
        else if (_caught)
        {
            _result = _fair ? _result : "Foul ball";
            _detail = _fair
                ? "Into the net - projected distance"
                : "Into the net";
            Board.Score(whole, Mathf.RoundToInt(_exitMph));
        }
        else
        {
            Board.Score(whole, Mathf.RoundToInt(_exitMph));
        }

        // Counts the pitch for the derby with the landed distance. The _counted guard keeps
        // NextPitch from counting it again.
        CountDerbyPitch(_isHomer, _distFt);
    }

    static void Neighbors(RaycastHit hit, float speed)
    {
        // Marks the ball so Land reports projected distance and no second neighbor effect fires.
        _hitSomething = true;
        LastHit = hit.collider.name + " @" + hit.point.ToString("F1") + " speed " + speed.ToString("0");
        try
        {
            var car = hit.collider.GetComponentInParent<Il2CppScheduleOne.Vehicles.LandVehicle>();
            if (car != null)
            {
                int key = car.gameObject.GetInstanceID();
                CageSound.Play(CageSound.Clank, hit.point, 0.4f);
                // Each car alarms at most once per 12 s. A repeat hit inside that time only
                // clanks.
                if (!AlarmAt.TryGetValue(key, out float last) || Time.time - last > 12f)
                {
                    AlarmAt[key] = Time.time;
                    CageSound.Loop(CageSound.Alarm, car.transform.position + Vector3.up, 0.35f, 6f);
                    Say("Car alarm!", "You dented somebody's car. Run!", new Color(1f, 0.35f, 0.3f));
                }
                LastHit += " CAR";
                return;
            }
        }
        catch { }
        LastHit += LooksLikeBuilding(hit.collider) ? " HOUSE" : " other";
        // A building hit above 12 m/s breaks a window 70% of the time and otherwise bounces off
        // the siding.
        if (LooksLikeBuilding(hit.collider) && speed > 12f)
        {
            if (Rng.NextDouble() < 0.7)
            {
                CageSound.Play(CageSound.Glass, hit.point, 0.45f);
                Say("CRASH!", "That was a neighbor's window.", new Color(1f, 0.5f, 0.3f));
                return;
            }
            CageSound.Play(CageSound.Thud, hit.point, 0.35f);
            Say("Off the house!", "Right off the siding.", new Color(1f, 0.75f, 0.4f));
            return;
        }
        CageSound.Play(CageSound.Thud, hit.point, 0.3f);
    }

    static bool LooksLikeBuilding(Collider c)
    {
        try
        {
            var t = c.transform;
            // Checks the collider's object and up to three parents; a name with any listed word
            // rules out a building.
            for (int i = 0; i < 4 && t != null; i++, t = t.parent)
            {
                string name = t.name.ToLowerInvariant();
                if (name.Contains("tree") || name.Contains("bush") || name.Contains("plant") || name.Contains("rock")
                    || name.Contains("lamp") || name.Contains("pole") || name.Contains("npc"))
                    return false;
            }
            var size = c.bounds.size;
            // Otherwise, a building is a collider over 2.5 m on at least two axes. For example, 6
            // × 4 × 1 m qualifies and 1 × 8 × 1 m does not.
            return (size.x > 2.5f ? 1 : 0) + (size.y > 2.5f ? 1 : 0) + (size.z > 2.5f ? 1 : 0) >= 2;
        }
        catch
        {
            return false;
        }
    }

    static void NextPitch()
    {
        if (!Batting)
            return;
        // Counts a pitch that never landed, using its projected carry. Pitches already counted are
        // skipped by the _counted guard.
        CountDerbyPitch(_isHomer, _projFt);
        // The derby ends after 10 outs in the park or 10 counted pitches elsewhere. FinishDerby
        // sets _derbyPitch to -1, so the next pitch is normal practice.
        if (InDerby && (Where == Venue.Field ? _derbyOuts >= 10 : _derbyPitch >= 10))
            FinishDerby();
        _ph = Phase.Wait;
        _phAt = Time.time + 1.55f;
        _swung = false;
    }

    static void CountDerbyPitch(bool homer, float ft)
    {
        // Skipped outside a derby, when the pitch is already counted, and in the park for a pitch
        // taken without a swing.
        if (!InDerby || _counted || (Where == Venue.Field && !_swung))
            return;
        _counted = true;
        _derbyPitch++;
        _derbyHits.Add(homer);
        if (homer)
        {
            _derbyHr++;
            _derbyLong = Mathf.Max(_derbyLong, ft);
            // In the park, a home run of 440 ft or more wins back one out when any are charged,
            // and Draw shows the bonus banner for 2.5 s.
            if (Where == Venue.Field && ft >= 440f && _derbyOuts > 0)
            {
                _derbyOuts--;
                _bonusAt = Time.time;
            }
        }
        else if (Where == Venue.Field)
            _derbyOuts++;
        Scoreboard.Show(_cage.gameObject, "HR", _derbyHr);
    }

    static void FinishDerby()
    {
        int hr = _derbyHr;
        _derbyPitch = -1;
        // The best total is compared with the saved value before it is replaced, so the message
        // knows whether this run set the record.
        bool best = hr > CageCore.BestDerby.Value;
        if (best)
            CageCore.BestDerby.Value = hr;
        CageCore.SavePrefs();
        string line = best ? "New personal best!" : $"Your best is {CageCore.BestDerby.Value}.";
        Say($"DERBY: {hr} HOME RUN{(hr == 1 ? "" : "S")}", line, new Color(1f, 0.8f, 0.2f));
        Board.Derby(hr, Mathf.RoundToInt(_derbyLong));
        if (Where == Venue.Field)
        {
            Park.Crowd(hr >= 5 ? 1f : 0.5f);
            if (hr >= 5)
                Park.Fireworks();
        }
        if (hr >= 5)
            CageSound.Play(CageSound.Ding, Camera.main != null ? Camera.main.transform.position : _cage.position, 0.35f);
    }

    public static bool Unlocked(string skin)
    {
        // Names not in Skins are never unlocked.
        int i = Array.IndexOf(Skins, skin);
        if (i < 0)
            return false;
        return CageCore.BestDerby.Value >= SkinNeeds[i];
    }

    static void Result(string big, string small, Color c, int ft, int mph)
    {
        // Sets the HUD text and restarts its 4.5 s display. The ft and mph arguments are not
        // stored.
        _result = big;
        _detail = small;
        _resultColor = c;
        _resultAt = Time.time;
    }

    static void Say(string big, string small, Color c) => Result(big, small, c, -1, -1);

    public static void Announce(string big, string small) => Result(big, small, new Color(1f, 0.85f, 0.3f), -1, -1);

    static void SpinWheels()
    {
        // Wheel spin is mph × 108 degrees per second, about 9720 at Pro, with the top wheel
        // turning the opposite way.
        float rate = Speeds[_speed].Mph * 18f;
        foreach (var name in new[] { "bc_WheelTop", "bc_WheelBot" })
        {
            var wheel = CageModels.Find(_cage, name);
            if (wheel != null)
                wheel.Rotate(Vector3.right, (name.EndsWith("Top") ? -1f : 1f) * rate * 6f * Time.deltaTime, Space.Self);
        }
    }

    static void StartTrail()
    {
        // The line object is made once and reused; each call only empties the points.
        Trail.Clear();
        if (_trail == null)
        {
            _trail = new GameObject("bc_Trail");
            _line = _trail.AddComponent<LineRenderer>();
            _line.material = FortifyApi.Emissive("bc_trail", new Color(1f, 1f, 1f, 0.6f), new Color(1.2f, 1.2f, 1.2f), 0.4f);
            _line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            _line.receiveShadows = false;
            _line.numCapVertices = 2;
            _line.widthCurve = AnimationCurve.Linear(0f, 0f, 1f, 0.035f);
        }
        _line.positionCount = 0;
        _trail.SetActive(true);
    }

    static void AddTrail(Vector3 p)
    {
        if (_line == null)
            return;
        // Points closer than 0.3 m to the last one are dropped. Beyond 60 points the oldest goes,
        // and the whole line is re-sent.
        if (Trail.Count > 0 && (Trail[Trail.Count - 1] - p).sqrMagnitude < 0.09f)
            return;
        Trail.Add(p);
        if (Trail.Count > 60)
            Trail.RemoveAt(0);
        _line.positionCount = Trail.Count;
        for (int i = 0; i < Trail.Count; i++)
            _line.SetPosition(i, Trail[i]);
    }

    static void KillBall()
    {
        // Also zeroes the velocity, hides the hit trail and clears the board's ball.
        if (_ball != null)
            UnityEngine.Object.Destroy(_ball);
        _ball = null;
        _bv = Vector3.zero;
        if (_trail != null)
            _trail.SetActive(false);
        Board.Hit(Vector3.zero, Vector3.zero);
    }

    // ---- hud ----------------------------------------------------------------

    static void Shadow(Rect r, string t, int size, Color c, TextAnchor a = TextAnchor.MiddleCenter, bool bold = true)
    {
        // A dark copy 2 px right and 3 px down, at 55% of the colour's alpha, gives the text a
        // drop shadow.
        Ui.Text(new Rect(r.x + 2f, r.y + 3f, r.width, r.height), t, size, new Color(0f, 0f, 0f, c.a * 0.55f), a, bold, false);
        Ui.Text(r, t, size, c, a, bold, false);
    }

    static void KeyCap(ref float x, float y, float s, string key, string label)
    {
        // Draws a key cap sized to the key text and a label sized to its length, then advances x
        // past both so caps can be chained.
        int size = Mathf.RoundToInt(15f * s);
        float keyW = Mathf.Max(30f, 11f * key.Length + 16f) * s;
        var cap = new Rect(x, y, keyW, 28f * s);
        Ui.Fill(cap, new Color(1f, 1f, 1f, 0.92f));
        Ui.Fill(new Rect(cap.x, cap.yMax - 3f * s, cap.width, 3f * s), new Color(0.7f, 0.72f, 0.78f, 0.95f));
        Ui.Text(cap, key, size, new Color(0.05f, 0.08f, 0.16f), TextAnchor.MiddleCenter, true, false);
        x += keyW + 8f * s;
        float labelW = (9.5f * label.Length + 6f) * s;
        Ui.Text(new Rect(x, y, labelW, 28f * s), label, size, new Color(1f, 1f, 1f, 0.92f), TextAnchor.MiddleLeft, false, false);
        x += labelW + 18f * s;
    }

    static void Chip(Rect r, string label, string value, float s, float a)
    {
        // A panel with an orange edge, a small label and a large value, all faded by a.
        Ui.Fill(r, new Color(0.03f, 0.06f, 0.13f, 0.66f * a));
        Ui.Fill(new Rect(r.x, r.y, 3f * s, r.height), new Color(Orange.r, Orange.g, Orange.b, a));
        Ui.Text(new Rect(r.x + 14f * s, r.y + 4f * s, r.width - 18f * s, 18f * s), label, Mathf.RoundToInt(12f * s), new Color(0.7f, 0.76f, 0.86f, a), TextAnchor.MiddleLeft, true, false);
        Ui.Text(new Rect(r.x + 14f * s, r.y + 20f * s, r.width - 18f * s, 30f * s), value, Mathf.RoundToInt(24f * s), new Color(1f, 1f, 1f, a), TextAnchor.MiddleLeft, true, false);
    }

    static bool ToScreen(Vector3 local, out Vector2 p)
    {
        p = Vector2.zero;
        var cam = Camera.main;
        if (cam == null || _cage == null)
            return false;
        // Converts a cage-local point to GUI pixels with y flipped from the top. A point behind or
        // almost at the camera (z ≤ 0.05) fails.
        var sp = cam.WorldToScreenPoint(_cage.TransformPoint(local));
        if (sp.z <= 0.05f)
            return false;
        p = new Vector2(sp.x, Screen.height - sp.y);
        return true;
    }

    static void Outline(Vector2 a, Vector2 b, float t, Color c)
    {
        // Four filled bars of thickness t along the edges of the box between a and b.
        Ui.Fill(new Rect(Mathf.Min(a.x, b.x), a.y, Mathf.Abs(b.x - a.x), t), c);
        Ui.Fill(new Rect(Mathf.Min(a.x, b.x), b.y - t, Mathf.Abs(b.x - a.x), t), c);
        Ui.Fill(new Rect(a.x, Mathf.Min(a.y, b.y), t, Mathf.Abs(b.y - a.y)), c);
        Ui.Fill(new Rect(b.x - t, Mathf.Min(a.y, b.y), t, Mathf.Abs(b.y - a.y)), c);
    }

    static void DrawZone(float s)
    {
        // The outline corners match the strike zone, x ±0.25 and y 0.47 to 1.13.
        if (_cage == null || !ToScreen(new Vector3(-0.25f, 1.13f, 0f), out var topLeft) || !ToScreen(new Vector3(0.25f, 0.47f, 0f), out var bottomRight))
            return;
        Outline(topLeft, bottomRight, Mathf.Max(1f, 1.5f * s), new Color(1f, 1f, 1f, 0.35f));
        // Holding Shift previews the larger Contact box. The swing itself always uses the Normal
        // kind.
        var kind = KeyInput.RawHeld(KeyCode.LeftShift) || KeyInput.RawHeld(KeyCode.RightShift) ? SwingKind.Contact : SwingKind.Normal;
        float hw = PciHalfW(kind);
        float hh = PciHalfH(kind);
        var aim = new Vector3(Pci.x, ZoneMid + Pci.y, 0f);
        if (ToScreen(aim + new Vector3(-hw, hh, 0f), out var a) && ToScreen(aim + new Vector3(hw, -hh, 0f), out var b))
        {
            Outline(a, b, Mathf.Max(2f, 2.5f * s), new Color(1f, 0.82f, 0.25f, 0.9f));
            if (ToScreen(aim + new Vector3(-hw * 0.3f, hh * 0.3f, 0f), out var ia) && ToScreen(aim + new Vector3(hw * 0.3f, -hh * 0.3f, 0f), out var ib))
                Outline(ia, ib, Mathf.Max(1f, 1.5f * s), new Color(1f, 1f, 1f, 0.8f));
            if (ToScreen(aim, out var centre))
                Ui.Fill(new Rect(centre.x - 2f * s, centre.y - 2f * s, 4f * s, 4f * s), new Color(1f, 1f, 1f, 0.95f));
        }
        // For 2.2 s after the crossing, a red dot in a white square marks where the pitch passed.
        // It fades out over the last 0.67 s.
        if (_crossAt > 0f && Time.time - _crossAt < 2.2f && ToScreen(_cage.InverseTransformPoint(PlateCross()), out var crossed))
        {
            float fade = Mathf.Clamp01((2.2f - (Time.time - _crossAt)) * 1.5f);
            float r = 7f * s;
            Ui.Fill(new Rect(crossed.x - r, crossed.y - r, r * 2f, r * 2f), new Color(1f, 1f, 1f, 0.85f * fade));
            Ui.Fill(new Rect(crossed.x - r * 0.55f, crossed.y - r * 0.55f, r * 1.1f, r * 1.1f), new Color(0.85f, 0.15f, 0.15f, fade));
        }
    }

    static void DrawControls(float s, float W, float H)
    {
        // Practice-only rows (speed, mix, derby) are hidden during a derby, and the panel height
        // follows the row count.
        var rows = new List<(string, string)> { ("Click", "Swing") };
        if (!InDerby)
        {
            rows.Add(("F", "Pitch speed"));
            rows.Add(("M", PitchMix ? "Pitch mix: on" : "Pitch mix: off"));
            rows.Add(("Y", "Home Run Derby"));
        }
        rows.Add(("H", BatsRight ? "Bat left-handed" : "Bat right-handed"));
        rows.Add(("X", InDerby ? "Quit derby" : "Leave"));
        float rowH = 30f * s;
        float panelW = 270f * s;
        float panelH = 40f * s + rows.Count * rowH;
        var panel = new Rect(24f * s, H * 0.5f - panelH / 2f, panelW, panelH);
        Ui.Fill(panel, new Color(0.03f, 0.06f, 0.13f, 0.62f));
        Ui.Fill(new Rect(panel.x, panel.y, 3f * s, panel.height), Orange);
        Ui.Text(new Rect(panel.x + 14f * s, panel.y + 6f * s, panelW, 24f * s), "CONTROLS", Mathf.RoundToInt(13f * s), Orange, TextAnchor.MiddleLeft, true, false);
        float y = panel.y + 34f * s;
        foreach (var (key, label) in rows)
        {
            float keyW = Mathf.Max(30f, 9.5f * key.Length + 14f) * s;
            var cap = new Rect(panel.x + 14f * s, y + 2f * s, keyW, 24f * s);
            Ui.Fill(cap, new Color(1f, 1f, 1f, 0.92f));
            Ui.Fill(new Rect(cap.x, cap.yMax - 3f * s, cap.width, 3f * s), new Color(0.7f, 0.72f, 0.78f, 0.95f));
            Ui.Text(cap, key, Mathf.RoundToInt(13f * s), new Color(0.05f, 0.08f, 0.16f), TextAnchor.MiddleCenter, true, false);
            Ui.Text(new Rect(cap.xMax + 10f * s, y, panelW - keyW - 30f * s, rowH), label, Mathf.RoundToInt(15f * s), new Color(1f, 1f, 1f, 0.92f), TextAnchor.MiddleLeft, false, false);
            y += rowH;
        }
    }

    public static void Draw()
    {
        // Nothing is drawn while the cursor is visible. When not batting, only the nearby board is
        // shown.
        if (Cursor.visible)
            return;
        if (!Batting)
        {
            Board.DrawNearby();
            return;
        }
        float W = Screen.width;
        float H = Screen.height;
        // Layout is designed for 1080 pixels high and scaled by s; at 1440 high every size grows
        // by 1.33.
        float s = H / 1080f;
        float barW = 620f * s;
        var bar = new Rect(W / 2f - barW / 2f, 18f * s, barW, 58f * s);
        Ui.Fill(bar, Navy);
        Ui.Fill(new Rect(bar.x, bar.yMax - 2f * s, bar.width, 2f * s), Orange);
        Ui.Text(new Rect(bar.x + 18f * s, bar.y, 260f * s, bar.height), "FLOODLIGHT  BASEBALL", Mathf.RoundToInt(20f * s), Orange, TextAnchor.MiddleLeft, true, false);
        // The status line shows outs in a park derby, pitch number and home runs in a cage derby,
        // and otherwise speed, mix and session home runs.
        string status = FieldDerby
            ? $"DERBY   OUTS {_derbyOuts}/10   HR {_derbyHr}"
            : InDerby
                ? $"DERBY   {Mathf.Min(_derbyPitch + 1, 10)}/10   HR {_derbyHr}"
                : $"{Speeds[_speed].Name.ToUpperInvariant()}  {Speeds[_speed].Mph:0} MPH{(PitchMix ? "  MIX" : "")}   HR {_sessionHr}";
        Ui.Text(new Rect(bar.x, bar.y, bar.width - 18f * s, bar.height), status, Mathf.RoundToInt(17f * s), new Color(1f, 1f, 1f, 0.95f), TextAnchor.MiddleRight, true, false);

        if (Time.time - _pitchShownAt < 1.6f)
        {
            float fade = Mathf.Clamp01((1.6f - (Time.time - _pitchShownAt)) * 2f);
            Shadow(new Rect(0f, 96f * s, W, 30f * s), $"{_pitchName.ToUpperInvariant()}   {_pitchMph:0} MPH", Mathf.RoundToInt(22f * s), new Color(0.6f, 0.85f, 1f, fade));
        }

        if (_choosing)
        {
            var box = new Rect(W / 2f - 300f * s, H * 0.34f, 600f * s, 150f * s);
            Ui.Fill(box, new Color(Navy.r, Navy.g, Navy.b, 0.92f));
            Ui.Fill(new Rect(box.x, box.yMax - 3f * s, box.width, 3f * s), Orange);
            Ui.Text(new Rect(box.x, box.y + 14f * s, box.width, 40f * s), "WHICH SIDE DO YOU BAT FROM?", Mathf.RoundToInt(26f * s), Orange, TextAnchor.MiddleCenter, true, false);
            Ui.Text(new Rect(box.x, box.y + 64f * s, box.width, 36f * s), "[R]  Right-handed          [L]  Left-handed", Mathf.RoundToInt(22f * s), Color.white, TextAnchor.MiddleCenter, true, false);
            Ui.Text(new Rect(box.x, box.y + 104f * s, box.width, 30f * s), "Press H later to switch sides.", Mathf.RoundToInt(15f * s), new Color(1f, 1f, 1f, 0.7f), TextAnchor.MiddleCenter, false, false);
        }

        if (Time.time - _bonusAt < 2.5f)
            Shadow(new Rect(0f, 330f * s, W, 34f * s), "440+ FT  -  BONUS: ONE OUT BACK", Mathf.RoundToInt(22f * s), new Color(1f, 0.6f, 0.2f));

        if (FieldDerby)
        {
            float x0 = bar.x + bar.width / 2f - 130f * s / 2f;
            for (int i = 0; i < 10; i++)
                Ui.Fill(new Rect(x0 + i * 13f * s, bar.yMax + 6f * s, 9f * s, 4f * s), i < _derbyOuts ? new Color(1f, 0.35f, 0.3f, 0.95f) : new Color(1f, 1f, 1f, 0.2f));
        }
        else if (InDerby)
        {
            float x0 = bar.x + bar.width / 2f - 130f * s / 2f;
            for (int i = 0; i < 10; i++)
            {
                // Derby dots: orange for a home run, dim white for other counted pitches, faint
                // for pitches still to come.
                Color dot = i < _derbyPitch
                    ? (i < _derbyHits.Count && _derbyHits[i] ? Orange : new Color(1f, 1f, 1f, 0.55f))
                    : new Color(1f, 1f, 1f, 0.15f);
                Ui.Fill(new Rect(x0 + i * 13f * s, bar.yMax + 6f * s, 9f * s, 4f * s), dot);
            }
        }

        float sinceResult = Time.time - _resultAt;
        if (sinceResult < 4.5f && _result.Length > 0)
        {
            // The result text stays fully visible until 3.83 s and fades to nothing at 4.5 s. It
            // starts 1.3 × larger and shrinks to normal over 0.25 s.
            float fade = Mathf.Clamp01((4.5f - sinceResult) * 1.5f);
            float pop = 1f + Mathf.Max(0f, 0.25f - sinceResult) * 1.2f;
            var col = _resultColor;
            col.a = fade;
            Shadow(new Rect(0f, 150f * s, W, 90f * s), _result.ToUpperInvariant(), Mathf.RoundToInt(64f * s * pop), col);
            Shadow(new Rect(0f, 232f * s, W, 34f * s), _detail, Mathf.RoundToInt(20f * s), new Color(1f, 1f, 1f, fade * 0.95f), TextAnchor.MiddleCenter, false);
            if (_chipMph > 0)
            {
                float chipW = 150f * s;
                float gap = 10f * s;
                int count = _chipFt >= 0 ? 3 : 2;
                float chipX = W / 2f - (chipW * count + gap * (count - 1)) / 2f;
                float chipY = 278f * s;
                Chip(new Rect(chipX, chipY, chipW, 54f * s), "EXIT VELO", _chipMph + " mph", s, fade);
                Chip(new Rect(chipX + chipW + gap, chipY, chipW, 54f * s), "LAUNCH", _chipDeg + "°", s, fade);
                if (_chipFt >= 0)
                    Chip(new Rect(chipX + (chipW + gap) * 2f, chipY, chipW, 54f * s), "DISTANCE", _chipFt + " ft", s, fade);
            }
        }

        float sinceTiming = Time.time - _timingAt;
        // Hidden while a struck ball is in play and while the park camera is on.
        if (sinceTiming < 3f && _timingW > 0f && !HitInPlay && !Park.CamOn)
        {
            float fade = Mathf.Clamp01((3f - sinceTiming) * 1.5f);
            float meterW = 360f * s;
            var meter = new Rect(W / 2f - meterW / 2f, H * 0.62f, meterW, 8f * s);
            // The meter spans ±5 windows. The green band covers ±2 windows and the gold band ±1
            // window, and the marker is clamped to the ends.
            float span = _timingW * 5f;
            Ui.Fill(meter, new Color(1f, 1f, 1f, 0.18f * fade));
            float good = meterW * (_timingW * 2f / (span * 2f));
            Ui.Fill(new Rect(meter.center.x - good, meter.y, good * 2f, meter.height), new Color(0.4f, 0.9f, 0.55f, 0.5f * fade));
            Ui.Fill(new Rect(meter.center.x - good / 2f, meter.y, good, meter.height), new Color(1f, 0.8f, 0.25f, 0.9f * fade));
            Ui.Fill(new Rect(meter.center.x + Mathf.Clamp(_timingE / span, -1f, 1f) * meterW / 2f - 2f * s, meter.y - 7f * s, 4f * s, meter.height + 14f * s), new Color(1f, 1f, 1f, fade));
            Ui.Text(new Rect(meter.x - 80f * s, meter.y - 10f * s, 70f * s, 28f * s), "EARLY", Mathf.RoundToInt(12f * s), new Color(1f, 1f, 1f, 0.7f * fade), TextAnchor.MiddleRight, true, false);
            Ui.Text(new Rect(meter.xMax + 10f * s, meter.y - 10f * s, 70f * s, 28f * s), "LATE", Mathf.RoundToInt(12f * s), new Color(1f, 1f, 1f, 0.7f * fade), TextAnchor.MiddleLeft, true, false);
        }

        float until = UntilRelease();
        if (until > 0f && until < 2.4f && !_choosing)
        {
            // Shows 3, 2, 1 in 0.8 s steps before release. For example, 1.9 s left shows 3 and 0.5
            // s shows 1; each number shrinks from 1.25 × size over its first third.
            int n = Mathf.Clamp(Mathf.CeilToInt(until / 0.8f), 1, 3);
            float frac = 1f - (until - (n - 1) * 0.8f) / 0.8f;
            float pop = 1.25f - 0.25f * Mathf.Clamp01(frac * 3f);
            Shadow(new Rect(0f, H * 0.36f, W, 120f * s), n.ToString(), Mathf.RoundToInt(96f * s * pop), new Color(1f, 0.85f, 0.3f, 0.95f));
        }

        if (!Park.CamOn)
            DrawControls(s, W, H);
        Board.DrawBoard(new Rect(W - 330f * s, 18f * s, 310f * s, 0f), s);
    }

    /// <summary>
    /// True only while a pitch is in the air.
    /// </summary>
    public static bool Awaiting => _ph == Phase.Pitch;
}
