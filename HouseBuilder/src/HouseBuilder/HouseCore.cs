/*
 * A MelonLoader mod entry point that wires the house kit into the game. OnInitializeMelon reads
 * the key and price preferences and hooks placement loading, saving and unloading to FortifyApi's
 * AfterLoad, BeforeSave and Unloaded events. It then applies the Harmony patches, and sets _ok
 * only if every step succeeds. Each frame in game, OnUpdate registers items, adds them to the
 * shops and ticks each subsystem inside its own try block, so one failing system does not stop the
 * rest. OnGUI draws the placement hint and the pickup hold bar.
 */
using System;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using ElleFen;
using HarmonyLib;
using MelonLoader;
using MelonLoader.Utils;
using UnityEngine;

[assembly: MelonInfo(typeof(HouseBuilder.HouseCore), "House Builder", "1.0.0", "EldeLio")]

namespace HouseBuilder;

public sealed class HouseCore : MelonMod
{
    /// <summary>
    /// Assigned first in OnInitializeMelon, so the catch block there can still log a failed start.
    /// </summary>
    internal static MelonLogger.Instance Log;

    static MelonPreferences_Entry<string> _rotate;
    static MelonPreferences_Entry<string> _paint;
    static MelonPreferences_Entry<float> _price;

    internal static KeyCode RotateKey { get; private set; } = KeyCode.R;
    internal static KeyCode PaintKey { get; private set; } = KeyCode.P;
    internal static KeyCode BrightKey { get; private set; } = KeyCode.B;
    /// <summary>
    /// Before _price exists this falls back to 1, and negative settings clamp to 0 (a value of -0.5
    /// gives 0, which is free).
    /// </summary>
    internal static float PriceMultiplier => Mathf.Max(0f, _price?.Value ?? 1f);
    /// <summary>
    /// Becomes true only after the whole init block has run without throwing; until then OnUpdate
    /// and OnGUI return at once.
    /// </summary>
    static bool _ok;
    /// <summary>
    /// Makes the "other kit installed" message appear once per session, not once per frame.
    /// </summary>
    static bool _linkedTold;

    public override void OnInitializeMelon()
    {
        Log = LoggerInstance;
        try
        {
            FortifyApi.Init(this, "HouseBuilder", "House Builder");
            FortifyApi.SetNotifyIcon("woodensquare");
            var settings = MelonPreferences.GetCategory("HouseBuilder");
            _rotate = settings.CreateEntry("RotateKey", "R", "Rotate key", "Turns the piece in your hand.");
            _paint = settings.CreateEntry("PaintKey", "P", "Paint key", "Changes a wall's siding colour.");
            _price = settings.CreateEntry("PriceMultiplier", 1f, "Price multiplier", "Multiplies every piece's shop price (1 = normal, 0 = free). Applies after a game restart.");
            // Kit reads the multiplier through this delegate, so it always sees HouseCore's
            // clamped value rather than a number copied at this point.
            Kit.PriceMultiplier = () => PriceMultiplier;
            RotateKey = Keys.Parse(_rotate.Value, KeyCode.R);
            PaintKey = Keys.Parse(_paint.Value, KeyCode.P);
            BrightKey = Keys.Parse(settings.CreateEntry("BrightnessKey", "B", "Light brightness key", "Changes a House Builder light's brightness.").Value, KeyCode.B);
            FortifyApi.AfterLoad += OnLoaded;
            // Placement state is written just before the game saves, and it is read back in
            // OnLoaded after a load.
            FortifyApi.BeforeSave += Placement.Save;
            FortifyApi.Unloaded += OnUnloaded;
            FloorGrids.Patch(HarmonyInstance);
            FybKit.Patch(HarmonyInstance);
            LookThrough.Patch(HarmonyInstance);
            // Reached only if every call above succeeded.
            _ok = true;
            Log.Msg("House Builder loaded. The house kit is at Dan's Hardware and Handy Hank's Hardware.");
        }
        catch (Exception e)
        {
            Log.Error("House Builder couldn't start: " + e.Message + ". It needs MelonLoader 0.7 and S1API (Bars fork) 3.2.3 or newer.");
        }
    }

    static void OnLoaded()
    {
        // Registration is reset before Placement.Load so the new scene starts from a clean slate.
        // The shelter check and the icon-rendering coroutine come after the pieces are loaded.
        Registration.ResetForNewScene();
        Placement.Load();
        FortifyApi.AddShelter("house_builder", Placement.UnderRoof);
        MelonCoroutines.Start(Registration.RenderIcons());
    }

    static void OnUnloaded() { Placement.Reset(); Shelter.Reset(); FloorGrids.Reset(); }

    public override void OnUpdate()
    {
        if (!_ok) return;
        // Runs before the InGame check, so items can register outside a loaded save; any failure
        // is swallowed and tried again next frame.
        try { Registration.TryRegister(); } catch { }
        if (!FortifyApi.InGame) return;
        FortifyApi.Frame();
        // When the other kit is linked, TryAddToShops receives true instead of false.
        if (FortifyApi.Linked)
        {
            if (!_linkedTold)
            {
                _linkedTold = true;
                Log.Msg("Fortify Your Base is installed and sells its own house kit, so House Builder doesn't add a second set to the shops. Your House Builder houses still stand.");
            }
            Registration.TryAddToShops(true);
        }
        else
        {
            Registration.TryAddToShops(false);
        }
        try { CoopMirror.Update(); } catch { }
        try { FloorGrids.Tick(); } catch { }
        try { Placement.Update(); }
        catch (Exception e) { if (Time.frameCount % 600 == 0) Log.Warning("House Builder: " + e.Message); }
        try { Decor.Update(); Doors.Update(); } catch { }
        try { Building.ShelterTick(); }
        catch (Exception e) { if (Time.frameCount % 600 == 0) Log.Warning("House Builder: " + e.Message); }
        if (!FortifyApi.DevKeys || !FortifyApi.KeyHeld(KeyCode.LeftAlt)) return;
        if (FortifyApi.KeyDown(KeyCode.U)) Placement.DevGive();
        if (FortifyApi.KeyDown(KeyCode.I))
        {
            try { Building.DevSample(Il2CppScheduleOne.PlayerScripts.Player.Local); }
            catch (Exception e) { Log.Warning("Dev house: " + e.Message); }
        }
    }

   public override void OnGUI()
    {
        if (!_ok || !FortifyApi.InGame) return;
        try
        {
            FortifyApi.Hint(Placement.Hint);
            if (PickupHold.Showing)
            {
                // The bar is 220 px wide and centred, just below screen centre. At 1920x1080, x =
                // 960 - 110 = 850 and y = 1080 * 0.68 + 40 = 774.4.
                float w = 220f, x = Screen.width * 0.5f - w * 0.5f, y = Screen.height * 0.68f + 40f;
                FortifyApi.UiFill(new Rect(x, y, w, 8f), new Color(0f, 0f, 0f, 0.6f));
                // The white fill scales with Progress, so at 0.5 it is 110 px over the dark 220 px
                // track.
                FortifyApi.UiFill(new Rect(x, y, w * PickupHold.Progress, 8f), new Color(1f, 1f, 1f, 0.9f));
            }
        }
        catch { }
    }
}
