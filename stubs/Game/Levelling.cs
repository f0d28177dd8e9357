// Stand-in for the game's ranks (Il2CppScheduleOne.Levelling): a full rank is a rank and a tier,
// ordered rank first; the level manager keeps the player's.
using System;
using Il2CppScheduleOne.DevUtilities;

namespace Il2CppScheduleOne.Levelling
{
    public enum ERank { Street_Rat, Hoodlum, Peddler, Hustler, Bagman, Enforcer, Shot_Caller, Block_Boss, Underlord, Baron, Kingpin }

    public struct FullRank : IComparable<FullRank>, IEquatable<FullRank>
    {
        public ERank Rank;
        public int Tier;
        public FullRank(ERank rank, int tier) { Rank = rank; Tier = tier; }
        public int CompareTo(FullRank o) => Rank != o.Rank ? Rank.CompareTo(o.Rank) : Tier.CompareTo(o.Tier);
        public bool Equals(FullRank o) => Rank == o.Rank && Tier == o.Tier;
        public override bool Equals(object o) => o is FullRank r && Equals(r);
        public override int GetHashCode() => HashCode.Combine(Rank, Tier);
        public override string ToString() => Rank.ToString().Replace('_', ' ') + " " + Tier;
        public static bool operator >=(FullRank a, FullRank b) => a.CompareTo(b) >= 0;
        public static bool operator <=(FullRank a, FullRank b) => a.CompareTo(b) <= 0;
        public static bool operator >(FullRank a, FullRank b) => a.CompareTo(b) > 0;
        public static bool operator <(FullRank a, FullRank b) => a.CompareTo(b) < 0;
        public static bool operator ==(FullRank a, FullRank b) => a.Equals(b);
        public static bool operator !=(FullRank a, FullRank b) => !a.Equals(b);
    }

    public sealed class LevelManager : NetworkSingleton<LevelManager>
    {
        public ERank Rank;
        public int Tier = 1;
        public FullRank GetFullRank() => new FullRank(Rank, Tier);
    }
}
