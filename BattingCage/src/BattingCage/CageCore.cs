/*
 * Sets up the Floodlight Batting Cage mod in MelonLoader: it places the park, creates the saved
 * preferences, registers the cage kit and its use and removal hooks, and then routes the game's
 * frame callbacks into Cage, Board, Park and NightLook. The catalog entry, the preferences and the
 * Host.Ok flag are all set inside one try block, so a failure at any step leaves Host.Ok unset.
 * The fixed-update and GUI paths check Host.Ok, so after a failed start they stay idle. Loaded and
 * Unloaded are handed to Host.Init as callbacks and reset the shared static state of the cage and
 * the park.
 */
using MelonLoader;
using UnityEngine;
using ElleFen;
using ZenroLix;

[assembly: MelonInfo(typeof(BattingCage.CageCore), "Floodlight Batting Cage", "1.0.0", "EldeLio")]

namespace BattingCage;

/// <summary>
/// Floodlight Batting Cage. A buildable ground item sold as a kit. Walk in, press E at
/// the plate to take swings: the pitching machine throws, and you hit.
/// </summary>
public sealed class CageCore : MelonMod
{
    /// <summary>
    /// Catalog id of the kit, also checked in the removal hook so that only this mod's placed items
    /// are handled.
    /// </summary>
    internal const string CageId = "bc_cage";

    // Preferences.
    internal static MelonPreferences_Entry<float> Price;
    internal static MelonPreferences_Entry<float> ParkLights;
    internal static MelonPreferences_Entry<int> Splashes;
    internal static MelonPreferences_Entry<int> BestDerby;
    internal static MelonPreferences_Entry<int> Homers;
    internal static MelonPreferences_Entry<int> LongestFt;
    internal static MelonPreferences_Entry<string> Skin;
    internal static MelonPreferences_Entry<string> SpeedName;
    internal static MelonPreferences_Entry<bool> Alarms;
    internal static MelonPreferences_Entry<bool> Mix;
    internal static MelonPreferences_Entry<bool> BallCam;
    internal static MelonPreferences_Entry<string> ReturnTo;

    /// <summary>
    /// Errors while writing are swallowed. Before _cat is assigned, or if startup failed before
    /// that point, this does nothing.
    /// </summary>
    internal static void SavePrefs() { try { _cat?.SaveToFile(false); } catch { } }
    internal static MelonPreferences_Entry<string> Bats;
    internal static MelonPreferences_Entry<bool> NightPark;

    static MelonPreferences_Category _cat;

    /// <summary>
    /// Starting at -100 lets the first error be logged right away: at an unscaled time near 0, 0 -
    /// (-100) = 100, which is more than the 30-second gap.
    /// </summary>
    static float _warnedAt = -100;

    public override void OnInitializeMelon()
    {
        // The park placement is set before the try block, so these values hold even if
        // registration fails.
        Park.OnMap = true;
        Park.Origin = new Vector3(-285f, -4.8f, 72f);
        Park.Yaw = 270f;
        Park.BobLift = 1.3f;
        try
        {
            Host.Init(this, "BattingCage", "Floodlight Batting Cage", "bc_",
                 null, Loaded, Unloaded);

            // Reuses an existing category of the same name, so the entries below attach to it and
            // no second category is created.
            var cat = MelonPreferences.GetCategory("BattingCage")
                  ?? MelonPreferences.CreateCategory("BattingCage", "Floodlight Batting Cage");
            _cat = cat;
            Price = cat.CreateEntry("PriceMultiplier", 1f,
                 "Price multiplier", "Multiplies the kit price (1 = $2,500, 0 = free). Applies after a game restart.");
            Alarms = cat.CreateEntry("CarAlarms", true,
                 "Car alarms and broken windows", "Balls you hit out of the cage can set off car alarms and break house windows.");
            SpeedName = cat.CreateEntry("PitchSpeed", "High School",
                 "Pitch speed", "Little League, High School, Pro or Floodlight Heat. You can also change it in the cage with F.");
            Mix = cat.CreateEntry("PitchMix", false,
                 "Pitch mix", "Fastballs, changeups, curveballs and sliders in free batting (M in the cage). The derby is always batting practice fastballs.");
            ParkLights = cat.CreateEntry("ParkLights", 1f,
                 "Floodlight Park lights", "Brightness of the light towers at Floodlight Park (1 = normal, 2 = twice as bright).");
            BallCam = cat.CreateEntry("BallCam", true,
                 "Ball cam", "At Floodlight Park the camera follows long fly balls, like a TV broadcast.");
            // Hidden entries hold state rather than options: a saved return spot, here, and the
            // derby records below.
            ReturnTo = cat.CreateEntry("ReturnSpot", "",
                 "", "", is_hidden: true);
            NightPark = cat.CreateEntry("NightPark", true,
                 "Night at Floodlight Park", "Floodlight Park is always a night game: the sky goes dark and the light towers light the field. Off = the park follows the time of day in town.");
            Bats = cat.CreateEntry("Bats", "",
                 "Batting side", "R to bat right-handed, L to bat left-handed. Empty asks the first time you step up.");
            Skin = cat.CreateEntry("BatSkin", "Classic",
                 "Bat", "Classic, Neon or Gold (Neon and Gold unlock in the Home Run Derby).");
            Splashes = cat.CreateEntry("SplashHits", 0, "", "", is_hidden: true);
            BestDerby = cat.CreateEntry("BestDerby", 0, "Best derby", "", is_hidden: true);
            Homers = cat.CreateEntry("CareerHomers", 0, "Career home runs", "", is_hidden: true);
            LongestFt = cat.CreateEntry("LongestHomer", 0, "Longest home run (ft)", "", is_hidden: true);

            // Clamped at zero and read on each call: a value of -2 gives 0, and if Price is still
            // null the multiplier is 1.
            Kit.PriceMultiplier = () => Mathf.Max(0f, Price?.Value ?? 1f);
            FortifyApi.SetNotifyIcon(CageId);

            Catalog.Add(new ItemSpec
            {
                Id = CageId,
                Name = "Floodlight Batting Cage",
                Price = 2500f,
                Kind = PlaceKind.Ground,
                StackLimit = 1,
                RotateStep = 15f,
                IconColor = new Color(0.05f, 0.15f, 0.45f),
                BuildModel = CageModels.Cage,
                IconModel = CageModels.CageIcon,
                Description = "A full backyard batting cage kit: netting, a two-wheel pitching machine, "
                         + "home plate, a bat rack, a scoreboard and two floodlights. Needs about "
                         + "5 x 17 m of flat ground. Walk in and press E at the plate to bat, "
                         + "or P to take the ferry to Floodlight Park for the Home Run Derby on a real field.",
            });
            // Using a placed kit goes to Cage.Use, and Busy reports whether a batting session is
            // under way.
            Kit.Use[CageId] = Cage.Use;
            Kit.Busy = () => Cage.Batting;
            Kit.Removed += p =>
            {
                // Null-safe on both the placed item and its spec. Items from other mods are
                // ignored.
                if (p?.Go != null && p.Spec?.Id == CageId) Cage.Unclear(p.Go.transform);
            };

            Host.WhereToBuyNote = "Floodlight Batting Cage: the kit is at Dan's Hardware and Handy Hank's Hardware.";
            // Set only once every registration step above has succeeded.
            Host.Ok = true;
            LoggerInstance.Msg("Floodlight Batting Cage loaded. The kit is at Dan's Hardware and Handy Hank's Hardware.");
        }
        catch (System.Exception e)
        {
            // Any exception during setup ends up here, leaving the mod unregistered; only the
            // message is logged.
            LoggerInstance.Error("Floodlight Batting Cage couldn't start: " + e.Message
                          + ". It needs MelonLoader 0.7 and S1API (Bars fork) 3.2.3 or newer.");
        }
    }

    static void Loaded()
    {
        // The session state is reset first, and the saved pitch-mix choice is copied in afterwards
        // so it applies from the start of play.
        Cage.Reset();
        Cage.PitchMix = Mix.Value;
        Park.OnLoaded();
    }
    /// <summary>
    /// Unlike Loaded, this also resets NightLook.
    /// </summary>
    static void Unloaded() { NightLook.Reset(); Cage.Reset(); Park.Reset(); }

    public override void OnLateUpdate()
    {
        try { NightLook.LateUpdate(); } catch { }
    }

    public override void OnUpdate()
    {
        // Host.Update gates the whole frame update; if it returns false, Cage, Board and Park are
        // not updated.
        if (!Host.Update()) return;
        // The three updates share one try block, so an exception in Cage skips Board and Park for
        // that frame.
        try { Cage.Update(); Board.Update(); Park.Update(); }
        catch (System.Exception e)
        {
            // Log at most once every 30 seconds so a bug doesn't rain a warning on the
            // console every frame.
            if (Time.unscaledTime - _warnedAt > 30f)
            {
                _warnedAt = Time.unscaledTime;
                LoggerInstance.Warning("Batting Cage: " + e.Message + " " + e.StackTrace);
            }
        }
    }

    // Called once per physics step for the cage and the park.
    public override void OnFixedUpdate()
    {
        // Unlike OnUpdate, physics-step errors are swallowed without logging.
        if (!Host.Ok || !FortifyApi.InGame) return;
        try { Cage.FixedUpdate(); Park.FixedUpdate(); }
        catch { }
    }

    public override void OnGUI()
    {
        // The hint is drawn before the Ok and in-game check, so it still shows when startup failed
        // or outside a game.
        Host.DrawHint();
        if (!Host.Ok || !FortifyApi.InGame) return;
        try { Cage.Draw(); Park.Draw(); }
        catch { }
    }
}
