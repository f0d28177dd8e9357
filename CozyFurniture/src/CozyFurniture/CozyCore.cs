/*
 * Registers this mod's furniture with the shared host when MelonLoader loads it, then drives the
 * per-frame updates and the on-screen hints. OnInitializeMelon sets up Host, a price setting, and
 * every item spec from Cozy, Rooms, Posters and Garage, with their use handlers in Kit.Use.
 * Host.Ok is set only after all of that, and OnGUI checks it. OnUpdate runs the room systems only
 * when Host.Update allows it, and stores the sitting hint in _sitHint for OnGUI to show. Update
 * exceptions share one warning timer, _warnedAt.
 */
using UnityEngine;
using ZenroLix;
using ElleFen;
using MelonLoader;

[assembly: MelonInfo(typeof(CozyFurniture.CozyCore), "Cozy Furniture", "1.0.0", "EldeLio")]

namespace CozyFurniture;

// ---------------------------------------------------------------- Cozy Furniture: living room set (sofa, coffee table, cushion). A sofa to sit on
public sealed class CozyCore : MelonLoader.MelonMod
{
    public override void OnInitializeMelon()
    {
        try
        {
            // The last argument is a reset callback that calls Cozy.StandUp(false) before clearing
            // the Cozy, Rooms and Posters state, so the stand-up runs while the old state still
            // exists.
            Host.Init(this, "CozyFurniture", "Cozy Furniture",
                "cf_",
                "Fortify Your Base is installed and sells the living room set, so Cozy Furniture doesn't add a second one to the shops. Its bathroom, kitchen, bedroom, dining and other living room pieces are still for sale, and furniture you placed with Cozy Furniture still works.",
                null, () => { Cozy.StandUp(false); Cozy.Reset(); Rooms.Reset(); Posters.Reset(); });
            Host.LinkedInGameNote = "Fortify Your Base sells the living room set. The bathroom, kitchen, bedroom and dining furniture is at the hardware stores.";
            // Prices: set PriceMultiplier to 0 for free pieces.
            _price = MelonLoader.MelonPreferences.GetCategory("CozyFurniture")
                .CreateEntry("PriceMultiplier", 1f, "Price multiplier", "Multiplies the shop prices (1 = normal, 0 = free). Applies after a game restart.");
            // The entry is read on every call rather than copied, so a null _price falls back to
            // 1.
            Kit.PriceMultiplier = () => (_price?.Value ?? 1f);
            ElleFen.FortifyApi.SetNotifyIcon("bed");
            // Cozy specs are requested with the rug included, and each of their ids maps to
            // Cozy.TryUse.
            foreach (var spec in Cozy.Specs(withRug: true)) { Catalog.Add(spec); Kit.Use[spec.Id] = Cozy.TryUse; }
            foreach (var spec in Rooms.Specs()) { Catalog.Add(spec); Kit.Use[spec.Id] = Rooms.TryUse; }
            var framed = Posters.Spec();
            Catalog.Add(framed);
            Kit.Use[framed.Id] = Posters.TryUse;
            var pinboardSpec = Posters.CarSpec();
            Catalog.Add(pinboardSpec);
            Kit.Use[pinboardSpec.Id] = Posters.TryUse;
            // Garage pieces go into Catalog with no Kit.Use entry.
            foreach (var spec in Garage.Specs()) Catalog.Add(spec);   // red garage tools
            Kit.Busy = () => Cozy.Sitting;
            Kit.CanPickUp = p => !Cozy.Sitting;   // can't pack up a sofa under the player
            // Developer give key
            Kit.DevGiveKey = KeyCode.F;
            // This is set last, so if any step above throws, OnGUI draws nothing.
            Host.Ok = true;
            LoggerInstance.Msg($"Cozy Furniture loaded: {Catalog.Items.Count} pieces, at Dan's Hardware and Handy Hank's Hardware.");
        }
        catch (System.Exception ex) { LoggerInstance.Error($"Cozy Furniture couldn't start: {ex.Message}. It needs MelonLoader 0.7 and S1API (Bars fork) 3.2.3 or newer."); }
    }

    /// <summary>
    /// Written by OnUpdate each frame and read by OnGUI while the player sits.
    /// </summary>
    private static string _sitHint;

    public override void OnUpdate()
    {
        if (!Host.Update()) return;
        try
        {
            // Sitting is updated before the other systems, so their updates see this frame's
            // sitting state.
            _sitHint = Cozy.UpdateSitting();
            Cozy.Update();
            Rooms.Update();
            Posters.Update();
            // Developer shortcuts (only with developer keys on): Alt+Backslash - showroom; Alt+Home - activate
            if (ElleFen.FortifyApi.DevKeys && ElleFen.FortifyApi.KeyHeld(KeyCode.LeftAlt) && ElleFen.FortifyApi.KeyDown(KeyCode.Backslash))
                Rooms.DevShowroom();
            if (ElleFen.FortifyApi.DevKeys && ElleFen.FortifyApi.KeyHeld(KeyCode.LeftAlt) && ElleFen.FortifyApi.KeyDown(KeyCode.Home))
                Rooms.DevActivate();
        }
        catch (System.Exception ex)
        {
            // The -100 start value makes the first error log at once: unscaledTime near 0 minus
            // -100 is 100, which is over 30. After that, at most one warning is logged per 30
            // seconds.
            if (Time.unscaledTime - _warnedAt > 30f) { _warnedAt = Time.unscaledTime; LoggerInstance.Warning($"Furniture: {ex.Message}"); }
        }
    }

    public override void OnGUI()
    {
        if (!Host.Ok || !ElleFen.FortifyApi.InGame) return;
        // UI capture failures are swallowed so the hint below still draws.
        try { Ui.Capture(); } catch { }
        // While seated, the sit hint replaces Host's hint, and the return skips Host.DrawHint.
        if (Cozy.Sitting)
        {
            try { ElleFen.FortifyApi.Hint(_sitHint); } catch { }
            return;
        }
        Host.DrawHint();
    }

    private static float _warnedAt = -100f;
    private static MelonLoader.MelonPreferences_Entry<float> _price;
}
