// Stand-in for Il2CppInterop's runtime helpers: delegates convert by rebinding the same method,
// since managed delegates stand for the native ones here.
using System;

namespace Il2CppInterop.Runtime
{
    public static class DelegateSupport
    {
        public static T ConvertDelegate<T>(Delegate d) where T : class
        {
            if (d == null) return null;
            if (!typeof(Il2CppSystem.Delegate).IsAssignableFrom(typeof(T))) return (T)(object)Delegate.CreateDelegate(typeof(T), d.Target, d.Method);
            var w = (Il2CppSystem.Delegate)Activator.CreateInstance(typeof(T));
            w.Managed = d;
            return (T)(object)w;
        }
    }

    /// <summary>A type's native counterpart: the managed type stands for it, as GetIl2CppType gives.</summary>
    public static class Il2CppType
    {
        public static Type Of<T>() => typeof(T);
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    /// <summary>Registers managed classes with the native runtime; nothing to register here. The mods import its namespace.</summary>
    public static class ClassInjector
    {
    }
}
