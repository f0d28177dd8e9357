/*
 * Sets up the rental logic when the mod starts and then drives it from every frame. At start it
 * hooks the logic to the load, save and scene-change events and patches the sell and door methods.
 * A failure during setup ends with one error log. A failure during an update is warned about once
 * per key, so a fault that recurs every frame shows up only once.
 */
using System;
using MelonLoader;
using Il2CppScheduleOne.GameTime;
using S1API.Lifecycle;

[assembly: MelonInfo(typeof(Landlord.LandlordMod), "Landlord", "1.0.0", "EldeLio")]

namespace Landlord
{
    public sealed class LandlordMod : MelonMod
    {
        internal static MelonLogger.Instance Log;

        public override void OnInitializeMelon()
        {
            Log = LoggerInstance;
            try
            {
                GameLifecycle.OnLoadComplete += Rentals.Loaded;
                GameLifecycle.OnSaveStart += Rentals.Save;
                GameLifecycle.OnPreSceneChange += Rentals.Reset;
                Rentals.PatchSellProperty(HarmonyInstance);
                Rentals.PatchDoors(HarmonyInstance);
                Log.Msg("Landlord loaded. Open the Landlord app on your phone to rent out a property.");
            }
            catch (Exception e)
            {
                Log.Error("Landlord couldn't start: " + e.Message + ". It needs MelonLoader 0.7 and S1API (Bars fork) 3.2.3 or newer.");
            }
        }

        public override void OnUpdate()
        {
            try { Rentals.Update(); } catch (Exception e) { Rentals.WarnOnce("update", e); }
        }
    }
}
