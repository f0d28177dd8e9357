// Stand-in for S1API namespaces that the mods import without using a type from them (yet).
namespace S1API.Time { internal static class NamespaceOnly { } }
namespace S1API.Effects { internal static class NamespaceOnly { } }
namespace S1API.Internal.Utils { internal static class NamespaceOnly { } }
