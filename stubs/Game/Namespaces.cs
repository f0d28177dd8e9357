// Stand-in for game namespaces that the mods import without using a type from them (yet).
namespace Il2CppScheduleOne.Combat { internal static class NamespaceOnly { } }
namespace Il2CppScheduleOne.Dialogue { internal static class NamespaceOnly { } }
namespace Il2CppScheduleOne.Product { internal static class NamespaceOnly { } }
namespace Il2CppScheduleOne.Vehicles { internal static class NamespaceOnly { } }
