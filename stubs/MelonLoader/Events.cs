// Stand-in for MelonLoader's events (MelonEvents): handlers subscribed to a scene load hear it when
// the host loads a scene, as the mods' own OnSceneWasLoaded do.
using System.Collections.Generic;

namespace MelonLoader
{
    public delegate void LemonAction<T1, T2>(T1 arg1, T2 arg2);

    public sealed class MelonEvent<T1, T2>
    {
        readonly List<LemonAction<T1, T2>> _handlers = new();
        public void Subscribe(LemonAction<T1, T2> action, int priority = 0, bool unsubscribeOnFirstInvocation = false) => _handlers.Add(action);

        internal void Invoke(T1 arg1, T2 arg2)
        {
            foreach (var h in _handlers.ToArray())
            {
                try { h(arg1, arg2); }
                catch (System.Exception e) { MelonLogger.Error("MelonEvents handler threw: " + e); }
            }
        }
    }

    public static class MelonEvents
    {
        public static readonly MelonEvent<int, string> OnSceneWasLoaded = new();
    }
}
