/*
 * Links a mod's progress file to the save currently loaded, using the save's creation time in
 * ticks as its identity. A caller stores the stamp from Current with its progress, and asks
 * IsStale when reading the file back. When IsStale says the file belongs to another save, the
 * caller moves it aside with Retire. Each method catches its own errors and falls back to the
 * harmless answer.
 */
using System;
using System.IO;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Persistence;

namespace ElleFen;

/// <summary>
/// Ties a mod's progress file to the live save through the save's DateCreated stamp, so a
/// progress file left over from a wiped save can be recognised and set aside.
/// </summary>
internal static class SaveStamp
{
    /// <summary>The live save's creation stamp (SaveInfo.DateCreated ticks), empty when unknown.</summary>
    public static string Current()
    {
        try
        {
            var info = Singleton<LoadManager>.Instance?.ActiveSaveInfo;
            if (info == null) return "";
            long t = info.DateCreated.Ticks;
            // A zero or negative tick count, such as an unset DateCreated, counts as unknown.
            return t > 0 ? t.ToString() : "";
        }
        catch { return ""; }
    }

    /// <summary>
    /// True when the progress file on disk is provably NOT this save's own: a stored stamp disagrees,
    /// or no stamp is stored and the file was last written more than two minutes before the save's
    /// creation. Unknown never counts (false).
    /// </summary>
    public static bool IsStale(string path, string stored)
    {
        try
        {
            var live = Current();
            if (live.Length == 0 || path == null || !File.Exists(path)) return false;
            // With a stored stamp, only exact string equality with the live ticks counts as the
            // same save.
            if (!string.IsNullOrEmpty(stored)) return stored != live;
            var info = Singleton<LoadManager>.Instance.ActiveSaveInfo;
            // The tick count becomes a DateTime. The Kind check below picks UTC or local file time
            // to match it.
            var when = new DateTime(info.DateCreated.Ticks);
            bool utc = false;
            try { utc = info.DateCreated.Kind == Il2CppSystem.DateTimeKind.Utc; } catch { }
            var written = utc ? File.GetLastWriteTimeUtc(path) : File.GetLastWriteTime(path);
            // Margin for a file written just before the save's stamp: a file written one minute
            // before creation is kept, and one written three minutes before is stale.
            return written < when - TimeSpan.FromMinutes(2);
        }
        catch { return false; }
    }

    /// <summary>
    /// Moves a stale file out of the read path; the previous bytes survive as
    /// "&lt;path&gt;.previous-game". Failures are ignored and leave the file in place.
    /// </summary>
    public static void Retire(string path)
    {
        try
        {
            var asideTo = path + ".previous-game";
            // Any earlier copy is deleted first because File.Move throws when the target exists,
            // so only one previous-game file is kept.
            if (File.Exists(asideTo)) File.Delete(asideTo);
            File.Move(path, asideTo);
        }
        catch { }
    }
}
