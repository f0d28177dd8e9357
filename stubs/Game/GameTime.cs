// Stand-in for the game's clock (Il2CppScheduleOne.GameTime): the days elapsed in the loaded world
// and the time of day (HHMM), as the save left them, and whether a sleep is under way. The host
// runs the clock each frame, a game minute per second.
using Il2CppScheduleOne.DevUtilities;

namespace Il2CppScheduleOne.GameTime
{
    public sealed class TimeManager : NetworkSingleton<TimeManager>
    {
        public int ElapsedDays { get; set; }
        public int CurrentTime { get; private set; }
        float _seconds;

        /// <summary>The game's part of a frame: seconds pass as game minutes, midnight starts a new day.</summary>
        internal void Pass(float seconds)
        {
            _seconds += seconds;
            while (_seconds >= 1f)
            {
                _seconds -= 1f;
                int m = CurrentTime / 100 * 60 + CurrentTime % 100 + 1;
                if (m >= 1440) { m = 0; ElapsedDays++; }
                CurrentTime = m / 60 * 100 + m % 60;
            }
        }
        public void SetTime(int time) => CurrentTime = time;
    }

    public sealed class SleepController : NetworkSingleton<SleepController>
    {
        public bool IsSleepInProgress { get; private set; }
        public void StartSleep() => IsSleepInProgress = true;
    }
}
