/*
 * Intercepts PropertyManager.LoadProperty so PropKit properties without a built Prop keep their
 * data, string and save file on their spec instead of loading.
 */
using HarmonyLib;
using Il2CppScheduleOne.Persistence.Datas;
using Il2CppScheduleOne.Property;

namespace Schedule2.Game
{
    [HarmonyPatch(typeof(PropertyManager), "LoadProperty")]
    internal static class PropKitHold
    {
        private static bool Prefix(PropertyData propertyData, ref string propertyDataString)
        {
            // Any exception falls back to the game's normal load.
            try
            {
                _ = propertyData?.PropertyCode;
                // OurLoad lets PropKit's own later load pass straight through.
                if (PropKit.OurLoad || propertyData == null || !PropKit.IsOurs(propertyData.PropertyCode)) return true;
                var spec = PropKit.Find(propertyData.PropertyCode);
                if (spec?.Prop != null) return true;
                // An unknown code gets a spec named after itself to hold the pending data.
                if (spec == null)
                    Specs(propertyData.PropertyCode, spec = new PropKit.Spec { Code = propertyData.PropertyCode, Name = propertyData.PropertyCode });
                spec.Pending = propertyData;
                spec.PendingJson = propertyDataString;
                try { spec.PendingFile = PropKitSave.FindFile(propertyData.PropertyCode); } catch { }
                S2Game.L.Msg($"Properties: {propertyData.PropertyCode} waits for its home to be built before loading.");
                // False skips the original LoadProperty.
                return false;
            }
            catch { return true; }
        }

        private static void Specs(string code, PropKit.Spec spec) => PropKit.Specs[code] = spec;
    }
}
