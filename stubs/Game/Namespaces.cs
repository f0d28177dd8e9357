// Stand-in for game namespaces that the mods import without using a type from them (yet).
namespace Il2CppScheduleOne.Levelling { internal static class NamespaceOnly { } }
namespace Il2CppScheduleOne.NPCs { internal static class NamespaceOnly { } }
