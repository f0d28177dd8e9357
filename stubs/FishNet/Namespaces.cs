// Stand-in for FishNet namespaces that the mods import without using a type from them (yet).
namespace Il2CppFishNet.Connection { internal static class NamespaceOnly { } }
namespace Il2CppFishNet.Managing { internal static class NamespaceOnly { } }
