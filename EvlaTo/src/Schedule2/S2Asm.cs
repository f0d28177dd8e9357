/*
 * T searches every loaded assembly for a type by full name, skipping assemblies that throw. Is
 * matches an assembly's simple name against two fixed names.
 */
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Schedule2;

static class S2Asm
{
    internal static System.Type? T(string name)
    {
        foreach (var a in System.AppDomain.CurrentDomain.GetAssemblies())
            try { var t = a.GetType(name, false); if (t != null) return t; } catch { }
        return null;
    }

    internal static bool Is(Assembly? a)
    {
        if (a == null) return false;
        try { var n = a.GetName().Name; return n == "HoldTheFort" || n == "EldeLio.Schedule2"; } catch { return false; }
    }
}
