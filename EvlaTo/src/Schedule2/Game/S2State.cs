/*
 * One shared S2State instance whose Flag returns true for every key and whose SetFlag stores
 * nothing.
 */
using S1 = Il2CppScheduleOne;
using PT = Il2CppScheduleOne.PlayerTasks;

namespace Schedule2.Game
{
    public sealed class S2State
    {
        public static readonly S2State Current = new();
        public bool Flag(string k) => true;
        public void SetFlag(string k) { }
    }
}
