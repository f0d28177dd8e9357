/*
 * Decides whether a product lab is open by mapping a product type name to a required rank and
 * tier, then checking it through WsRank. The other members return fixed values: CrewWar and Peace
 * report false, BenziesAround is true, and S2State reports every flag as set and ignores SetFlag.
 */
namespace Schedule2.Game;

internal static class CrewWar {
    public static bool Active => false;
}

internal static class Gate {
    public static bool BenziesAround => true;

    // Product types unknown to the rank table are always open.
    public static bool LabOpen(string t) {
        string s = (t ?? "").ToLowerInvariant();
        int rank = -1, tier = 1;
        // Matching is by lowercase substring in a fixed order, and the first hit wins. For
        // example, "Vape Pen" needs rank 2 tier 1, and "LSD" needs rank 3 tier 3.
        if (s.Contains("tobacco") || s.Contains("pre-roll") || s.Contains("preroll") || s.Contains("edible")) rank = 1;
        else if (s.Contains("vape")) rank = 2;
        else if (s.Contains("pill")) rank = 3;
        else if (s.Contains("lsd")) { rank = 3; tier = 3; }
        else if (s.Contains("dmt")) rank = 4;
        else if (s.Contains("angel") || s.Contains("poppy")) rank = 5;
        else if (s.Contains("supernova")) rank = 8;
        if (rank < 0) return true;
        return WsRank.Reached(rank, tier);
    }

    public static bool RankOf(string t, out int rank, out int tier) {
        string s = (t ?? "").ToLowerInvariant();
        rank = -1; tier = 1;
        if (s.Contains("tobacco") || s.Contains("pre-roll") || s.Contains("preroll") || s.Contains("edible")) rank = 1;
        else if (s.Contains("vape")) rank = 2;
        else if (s.Contains("pill")) rank = 3;
        else if (s.Contains("lsd")) { rank = 3; tier = 3; }
        else if (s.Contains("dmt")) rank = 4;
        else if (s.Contains("angel") || s.Contains("poppy")) rank = 5;
        else if (s.Contains("supernova")) rank = 8;
        // Uses the same table and returns false when the name matches none of it, leaving rank at
        // -1 and tier at 1.
        return rank > 0;
    }

    public static bool AnyLabOpen() => WsRank.Reached(1, 1);
}

internal static class Peace {
    public static bool Quiet => false;
}

public sealed class S2State {
    public static readonly S2State Current = new S2State();
    public bool Flag(string k) => true;
    public void SetFlag(string k) { }
}
