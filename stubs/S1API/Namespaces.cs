// Stand-in for S1API namespaces that the mods import without using a type from them (yet).
namespace S1API.Time { internal static class NamespaceOnly { } }
