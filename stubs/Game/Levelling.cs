// Stand-in for the game's ranks (Il2CppScheduleOne.Levelling): a rank and tier, compared in order,
// and the local player's rank, which the host's save load sets.
using System;
using Il2CppScheduleOne.DevUtilities;

namespace Il2CppScheduleOne.Levelling
{
    public enum ERank { Street_Rat, Hoodlum, Peddler, Hustler, Bagman, Enforcer, Shot_Caller, Block_Boss, Underlord, Baron, Kingpin }

    public struct FullRank : IComparable<FullRank>
    {
        public ERank Rank;
        public int Tier;
        public FullRank(ERank rank, int tier) { Rank = rank; Tier = tier; }
        public int CompareTo(FullRank o) => Rank != o.Rank ? Rank.CompareTo(o.Rank) : Tier.CompareTo(o.Tier);
        public static bool operator >=(FullRank a, FullRank b) => a.CompareTo(b) >= 0;
        public static bool operator <=(FullRank a, FullRank b) => a.CompareTo(b) <= 0;
        public static bool operator >(FullRank a, FullRank b) => a.CompareTo(b) > 0;
        public static bool operator <(FullRank a, FullRank b) => a.CompareTo(b) < 0;
        public static bool operator ==(FullRank a, FullRank b) => a.CompareTo(b) == 0;
        public static bool operator !=(FullRank a, FullRank b) => a.CompareTo(b) != 0;
        public override string ToString() => Rank.ToString().Replace('_', ' ') + " " + Tier;
    }

    public sealed class LevelManager : NetworkSingleton<LevelManager>
    {
        public ERank Rank;
        public int Tier = 1;
        public FullRank GetFullRank() => new FullRank(Rank, Tier);
    }
}
