// Stand-in for S1API's clock (S1API.GameTime): the game's time of day, days elapsed and night.
using Il2CppScheduleOne.DevUtilities;

namespace S1API.GameTime
{
    public static class TimeManager
    {
        public static int CurrentTime => NetworkSingleton<Il2CppScheduleOne.GameTime.TimeManager>.Instance?.CurrentTime ?? 0;
        public static int ElapsedDays => NetworkSingleton<Il2CppScheduleOne.GameTime.TimeManager>.Instance?.ElapsedDays ?? 0;
        public static bool IsNight => NetworkSingleton<Il2CppScheduleOne.GameTime.TimeManager>.Instance?.IsNight ?? false;
    }
}
