// Stand-in for the game's clock (Il2CppScheduleOne.GameTime): the days elapsed in the loaded world
// and the time of day (HHMM, 0 after a load until set), night, and whether a sleep is under way.
using Il2CppScheduleOne.DevUtilities;

namespace Il2CppScheduleOne.GameTime
{
    public sealed class TimeManager : NetworkSingleton<TimeManager>
    {
        public int ElapsedDays { get; set; }
        public int CurrentTime { get; private set; }
        public void SetTime(int time) => CurrentTime = time;
        /// <summary>Night runs from 18:00 to 6:00.</summary>
        public bool IsNight => CurrentTime >= 1800 || CurrentTime < 600;
    }

    public sealed class SleepController : NetworkSingleton<SleepController>
    {
        public bool IsSleepInProgress { get; private set; }
        public void StartSleep() => IsSleepInProgress = true;
    }
}
