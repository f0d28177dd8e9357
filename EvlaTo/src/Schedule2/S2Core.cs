/*
 * DevSkip is a shared set of strings that always starts empty.
 */
using System.Collections.Generic;

namespace Schedule2;

static class S2Core
{
    static HashSet<string> Load() => new();

    internal static readonly HashSet<string> DevSkip = Load();
}
