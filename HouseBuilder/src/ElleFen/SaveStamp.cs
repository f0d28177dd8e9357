using System;
using System.IO;

namespace ElleFen;

internal static class SaveStamp
{
    /// <summary>The active save's creation ticks as text; "" until a save exists.</summary>
    public static string Current()
    {
        try
        {
            var li = Il2CppScheduleOne.DevUtilities.Singleton<Il2CppScheduleOne.Persistence.LoadManager>.Instance;
            var si = li != null ? li.ActiveSaveInfo : null;
            if (si == null) return "";
            long t = si.DateCreated.Ticks;
            // Zero ticks, a default DateTime, is treated as no save.
            return t > 0 ? t.ToString() : "";
        }
        catch { return ""; }
    }

    /// <summary>True when the file belongs to another game: its stored stamp disagrees with
    /// the running save, or, with no stamp, it was written more than two minutes before the
    /// save was created.</summary>
    public static bool IsStale(string path, string stored)
    {
        try
        {
            string now = Current();
            // No save, no path or no file means never stale.
            if (now.Length == 0 || path == null || !File.Exists(path)) return false;
            if (!string.IsNullOrEmpty(stored)) return stored != now;
            var si = Il2CppScheduleOne.DevUtilities.Singleton<
                Il2CppScheduleOne.Persistence.LoadManager>.Instance.ActiveSaveInfo;
            // new DateTime(ticks) drops Kind, so the file time is read as UTC or local to match
            // the save's Kind.
            var made = new DateTime(si.DateCreated.Ticks);
            bool utc = false;
            try { utc = si.DateCreated.Kind == Il2CppSystem.DateTimeKind.Utc; } catch { }
            DateTime written = utc ? File.GetLastWriteTimeUtc(path) : File.GetLastWriteTime(path);
            // Two minutes of leeway: a file written one minute before creation is not stale.
            return written < made - TimeSpan.FromMinutes(2);
        }
        catch { return false; }
    }

    public static void Retire(string path)
    {
        try
        {
            // Any older aside copy is deleted first because File.Move fails if the target exists.
            // Only one previous copy is kept.
            string aside = path + ".previous-game";
            if (File.Exists(aside)) File.Delete(aside);
            File.Move(path, aside);
        }
        catch { }
    }
}
