/*
 * Maps the map's dead drops between names and GUIDs, accepting loosely typed names, and picks the
 * next free drop by going round the table in its fixed order. GUIDs compare without case; names
 * also ignore blanks and symbols.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DP_VapeLab.DordeTia;

/// <summary>
/// The game's dead drops, by name and GUID.
/// </summary>
internal static class DeadDrops
{
    /// <summary>
    /// The order matters: FirstFree walks this table as a ring.
    /// </summary>
    static readonly (string Name, string Guid)[] All =
    {
        ("BehindSupermarket", "fe1782b0-64e5-4ae6-a3f9-56af509af104"),
        ("BehindMotelOffice", "d66b3fd6-7b7f-4e98-b000-6d5a197f7437"),
        ("SkatePark", "eda8c6a4-07be-4d8f-97f4-ddd6dfca19df"),
        ("BehindGasMart", "64d10032-64a9-4cd9-8750-8048d71c5029"),
        ("UnderWestBridge", "0fd91cf3-ac6a-41ce-968f-1f356f996a83"),
        ("BehindCasino", "f5614c42-2c74-42d5-bee2-025e84718792"),
        ("TacoTicklersExteriorWall", "79200bb6-7d39-44d9-ab22-c63f136d8cdf"),
        ("TownHallFountain", "d28c727e-5175-4989-8c33-2a36c159c817"),
        ("PawnShopWestWall", "fde97bca-d21a-476c-bf03-b00768a45030"),
        ("BehindSlopShop", "58ec86b5-647e-456d-9266-4cd77413e9c3"),
        ("Gazebo", "94eef741-d688-4380-ac64-cf190e812b10"),
        ("BehindRandysBaitAndTackle", "baf08ceb-a0e7-4e4a-baa8-6b4cc992cb15"),
        ("BehindBank", "e5399b56-22a5-4a2c-a254-cc81e3ab2f75"),
        ("BehindCrimsonCanary", "51e8f8ec-adcb-4800-8020-55cc24f9ba40"),
        ("BehindThompsonConstruction", "766389cd-b2e3-44ec-84fe-9c59eccfcdd7"),
        ("CentralCanal", "4ac50ff1-ad3c-415b-aa77-c80249dfa473"),
        ("NorthArcadeWall", "dd3d22f1-da56-4673-9203-640eeaf915fc"),
        ("BrownApartmentBlock", "b77ed1a0-c729-41d5-b8a2-81b480ca971f"),
        ("BehindMedicalPractice", "683fa5b9-c55d-4b3f-8026-6f29857d09d1"),
        ("BehindLaundromat", "555e565d-2f65-4882-9edb-7167168b2e00"),
        ("BehindAutoShop", "aaea12a7-ee38-47ba-aeb8-fb0d45a03957"),
        ("GreyDocksBuilding", "eff8fff2-0f89-4936-aef5-c4d383ea4f50"),
        ("BehindGroceryStore", "5aeef10c-955d-4fdb-9061-38f4ad7a6289"),
        ("BehindFireStation", "86835825-f5f8-454d-9c74-c31e257f9cc2"),
        ("BehindTopTattoo", "3ed706ba-458d-44b5-95cd-d65e4a699043"),
    };

    /// <summary>
    /// Comma-separated names in table order.
    /// </summary>
    public static string Names => string.Join(", ", All.Select(d => d.Name));

    /// <summary>Case, blanks and symbols ignored, so `behind gas mart`, `BehindGasMart` and
    /// `behind-gasmart` ask for the same one.</summary>
    static string Key(string? s) => new string((s ?? "").Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();

    /// <summary>The next drop after <paramref name="after"/>, going round the list, whose GUID is not
    /// taken, or null when every one of them is.</summary>
    public static string? FirstFree(IEnumerable<string> taken, string? after)
    {
        HashSet<string> used = new(taken ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
        // -1 when after is null or not in the table.
        int i = Array.FindIndex(All, d => string.Equals(d.Guid, after, StringComparison.OrdinalIgnoreCase));
        // Starts one past after and wraps. When after is unknown it starts at index 1, so the
        // first entry is tried last: with nothing taken, the second drop is returned.
        for (int n = 1; n <= All.Length; n++)
        {
            (string name, string guid) = All[(Math.Max(i, 0) + n) % All.Length];
            // after itself is never returned, even when it is missing from taken.
            if (!used.Contains(guid) && !string.Equals(guid, after, StringComparison.OrdinalIgnoreCase))
            {
                return guid;
            }
        }
        return null;
    }

    /// <returns>The GUID for a name or a pasted GUID, or nothing when the name is not one of these.</returns>
    public static string? Guid(string? name)
    {
        string key = Key(name);
        foreach ((string n, string g) in All)
        {
            // Matches a name by its key, or the trimmed input against each GUID, so a pasted GUID
            // with spaces round it still resolves.
            if (Key(n) == key || string.Equals(g, (name ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
            {
                return g;
            }
        }
        return null;
    }

    /// <summary>
    /// An unknown GUID comes back unchanged, and null becomes an empty string.
    /// </summary>
    public static string NameOf(string? guid)
    {
        foreach ((string n, string g) in All)
        {
            if (string.Equals(g, guid, StringComparison.OrdinalIgnoreCase))
            {
                return n;
            }
        }
        return guid ?? "";
    }
}
