// Stand-in for game namespaces that the mods import without using a type from them (yet).
// Il2CppScheduleOne.Customer is one of them, beside the Economy.Customer class: stand-in code inside
// an Il2CppScheduleOne.* namespace names that class in full.
namespace Il2CppScheduleOne.Clothing { internal static class NamespaceOnly { } }
namespace Il2CppScheduleOne.Core { internal static class NamespaceOnly { } }
namespace Il2CppScheduleOne.PlayerTasks { internal static class NamespaceOnly { } }
namespace Il2CppScheduleOne.Core.Items.Framework { internal static class NamespaceOnly { } }
namespace Il2CppScheduleOne.AvatarFramework.Equipping { internal static class NamespaceOnly { } }
namespace Il2CppScheduleOne.Audio { internal static class NamespaceOnly { } }
namespace Il2CppScheduleOne.Combat { internal static class NamespaceOnly { } }
namespace Il2CppScheduleOne.Core.Weather { internal static class NamespaceOnly { } }
namespace Il2CppScheduleOne.Customer { internal static class NamespaceOnly { } }
namespace Il2CppScheduleOne.Dialogue { internal static class NamespaceOnly { } }
namespace Il2CppScheduleOne.Growing { internal static class NamespaceOnly { } }
namespace Il2CppScheduleOne.Stealth { internal static class NamespaceOnly { } }
namespace Il2CppScheduleOne.UI.Phone.Calls { internal static class NamespaceOnly { } }
namespace Il2CppScheduleOne.VoiceOver { internal static class NamespaceOnly { } }
