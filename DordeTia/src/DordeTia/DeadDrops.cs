/*
 * Keeps a fixed table of dead-drop names and guids. Guid turns a typed name or guid into a guid.
 * NameOf turns a guid back into a name. FirstFree walks the table in order to find the next drop
 * not already in use. Names lists every name for display.
 */
using System;
using System.Linq;

namespace DordeTia;

// Dead drops by name and guid, so a drop can be typed by name.
internal static class DeadDrops
{
    static readonly (string name, string guid)[] All =
    {
        ("BehindSupermarket","fe1782b0-64e5-4ae6-a3f9-56af509af104"),
        ("BehindMotelOffice","d66b3fd6-7b7f-4e98-b000-6d5a197f7437"),
        ("SkatePark","eda8c6a4-07be-4d8f-97f4-ddd6dfca19df"),
        ("BehindGasMart","64d10032-64a9-4cd9-8750-8048d71c5029"),
        ("UnderWestBridge","0fd91cf3-ac6a-41ce-968f-1f356f996a83"),
        ("BehindCasino","f5614c42-2c74-42d5-bee2-025e84718792"),
        ("TacoTicklersExteriorWall","79200bb6-7d39-44d9-ab22-c63f136d8cdf"),
        ("TownHallFountain","d28c727e-5175-4989-8c33-2a36c159c817"),
        ("PawnShopWestWall","fde97bca-d21a-476c-bf03-b00768a45030"),
        ("BehindSlopShop","58ec86b5-647e-456d-9266-4cd77413e9c3"),
        ("Gazebo","94eef741-d688-4380-ac64-cf190e812b10"),
        ("BehindRandysBaitAndTackle","baf08ceb-a0e7-4e4a-baa8-6b4cc992cb15"),
        ("BehindBank","e5399b56-22a5-4a2c-a254-cc81e3ab2f75"),
        ("BehindCrimsonCanary","51e8f8ec-adcb-4800-8020-55cc24f9ba40"),
        ("BehindThompsonConstruction","766389cd-b2e3-44ec-84fe-9c59eccfcdd7"),
        ("CentralCanal","4ac50ff1-ad3c-415b-aa77-c80249dfa473"),
        ("NorthArcadeWall","dd3d22f1-da56-4673-9203-640eeaf915fc"),
        ("BrownApartmentBlock","b77ed1a0-c729-41d5-b8a2-81b480ca971f"),
        ("BehindMedicalPractice","683fa5b9-c55d-4b3f-8026-6f29857d09d1"),
        ("BehindLaundromat","555e565d-2f65-4882-9edb-7167168b2e00"),
        ("BehindAutoShop","aaea12a7-ee38-47ba-aeb8-fb0d45a03957"),
        ("GreyDocksBuilding","eff8fff2-0f89-4936-aef5-c4d383ea4f50"),
        ("BehindGroceryStore","5aeef10c-955d-4fdb-9061-38f4ad7a6289"),
        ("BehindFireStation","86835825-f5f8-454d-9c74-c31e257f9cc2"),
        ("BehindTopTattoo","3ed706ba-458d-44b5-95cd-d65e4a699043"),
    };

    public static string Names => string.Join(", ", System.Linq.Enumerable.Select(All, d => d.name));
    // Whatever's typed may be a full guid, a raw name, or one spelled with spaces and capitals.
    private static string Key(string s) => new string((s ?? "").Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();

    // The next drop after 'after' that isn't taken, wrapping round.
    public static string FirstFree(System.Collections.Generic.IEnumerable<string> taken, string after)
    {
        // Taken guids are compared ignoring case, and a null collection counts as nothing taken.
        var have = new System.Collections.Generic.HashSet<string>(taken ?? System.Array.Empty<string>(), System.StringComparer.OrdinalIgnoreCase);
        // at is -1 when 'after' isn't in the table. Max(at, 0) then starts the search at the
        // second entry, and the first entry is tried last.
        int at = System.Array.FindIndex(All, d => string.Equals(d.guid, after, System.StringComparison.OrdinalIgnoreCase));
        // Visits every entry once, starting just after 'after' and wrapping at the end; with 25
        // entries and at = 24, i = 1 looks at index 0. 'after' itself is always skipped.
        for (int i = 1; i <= All.Length; i++)
        {
            var c = All[(System.Math.Max(at, 0) + i) % All.Length];
            if (!have.Contains(c.guid) && !string.Equals(c.guid, after, System.StringComparison.OrdinalIgnoreCase)) return c.guid;
        }
        return null;  // all taken
    }

    public static string Guid(string name)
    {
        // A name matches once normalised by Key; the input also matches a guid after trimming,
        // ignoring case. So "skate park" returns the SkatePark guid, and an unknown input returns
        // null.
        string k = Key(name);
        foreach (var d in All)
            if (Key(d.name) == k || string.Equals(d.guid, (name ?? "").Trim(), StringComparison.OrdinalIgnoreCase)) return d.guid;
        return null;
    }

    // The name for a guid, or the guid itself when it isn't known.
    public static string NameOf(string guid)
    {
        // Matching ignores case; a null guid gives an empty string.
        foreach (var d in All)
            if (string.Equals(d.guid, guid, StringComparison.OrdinalIgnoreCase)) return d.name;
        return guid ?? "";
    }
}
