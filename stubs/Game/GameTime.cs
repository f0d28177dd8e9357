// Stand-in for the game's clock (Il2CppScheduleOne.GameTime): the days elapsed in the loaded world.
using Il2CppScheduleOne.DevUtilities;

namespace Il2CppScheduleOne.GameTime
{
    public sealed class TimeManager : NetworkSingleton<TimeManager>
    {
        public int ElapsedDays { get; set; }
    }
}
