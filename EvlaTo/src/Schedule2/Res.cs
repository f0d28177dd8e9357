/*
 * Opens a manifest resource from this or a given assembly and inflates it in memory when it is
 * gzip data.
 */
using System.Reflection;
using System.IO;
using System.IO.Compression;

namespace Schedule2;

static class Res
{
    static readonly Assembly Asm = typeof(Res).Assembly;

    public static Stream Open(string name) => Open(Asm, name);

    public static Stream Open(Assembly asm, string name)
    {
        var r = asm.GetManifestResourceStream(name);
        if (r == null) return null;
        int b0 = r.ReadByte(), b1 = r.ReadByte();
        r.Position = 0;
        // The gzip magic bytes 0x1f 0x8b mark compressed data; anything else, including an empty
        // resource, comes back rewound to its start.
        if (b0 != 0x1f || b1 != 0x8b) return r; // raw
        var m = new MemoryStream();
        using (var gz = new GZipStream(r, CompressionMode.Decompress)) gz.CopyTo(m);
        m.Position = 0;
        return m;
    }
}
