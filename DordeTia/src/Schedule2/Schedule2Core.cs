/*
 * Opens embedded resources, inflating gzipped ones into memory, and finds types by full name
 * across every loaded assembly. S2Asm.Is recognises two fixed assembly names, and S2Core holds an
 * empty skip set.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;

namespace Schedule2;

// Embedded resources; gzipped ones come back unpacked.
internal static class Res {
    static readonly Assembly Asm = typeof(Res).Assembly;

    public static Stream Open(string name) {
        var s = Asm.GetManifestResourceStream(name);
        if (s == null) return null;
        int b0 = s.ReadByte(), b1 = s.ReadByte();
        s.Position = 0;
        // The first two bytes are compared with the gzip magic. The stream is rewound either way,
        // so plain resources come back from the start.
        if (b0 != 0x1f || b1 != 0x8b) return s;
        var ms = new MemoryStream();
        using (var gz = new GZipStream(s, CompressionMode.Decompress)) gz.CopyTo(ms);
        ms.Position = 0;
        return ms;
    }
}

internal static class S2Asm {
    internal static System.Type T(string name) {
        foreach (var a in System.AppDomain.CurrentDomain.GetAssemblies()) {
            try { var t = a.GetType(name, false); if (t != null) return t; } catch { }
        }
        return null;
    }

    internal static bool Is(Assembly a) {
        if (a == null) return false;
        try {
            var n = a.GetName().Name;
            return n == "HoldTheFort" || n == "EldeLio.Schedule2";
        } catch { return false; }
    }
}

internal static class S2Core {
    static HashSet<string> Load() => new();
    internal static readonly HashSet<string> DevSkip = Load();
}
