// Stand-in for S1API's clock (S1API.GameTime): the game's time of day and days elapsed, and the
// days of the week.
using Il2CppScheduleOne.DevUtilities;

namespace S1API.GameTime
{
    public enum Day { Monday, Tuesday, Wednesday, Thursday, Friday, Saturday, Sunday }

    public static class TimeManager
    {
        public static int CurrentTime => NetworkSingleton<Il2CppScheduleOne.GameTime.TimeManager>.Instance?.CurrentTime ?? 0;
        public static int ElapsedDays => NetworkSingleton<Il2CppScheduleOne.GameTime.TimeManager>.Instance?.ElapsedDays ?? 0;
        public static bool IsNight => CurrentTime >= 1800 || CurrentTime < 600;
        public static int GetMinutesFrom24HourTime(int hhmm) => hhmm / 100 * 60 + hhmm % 100;
    }
}
