// Stand-in for MelonCoroutines: the host steps every running coroutine once a frame. A yielded
// null waits a frame, WaitForSeconds and WaitForSecondsRealtime wait their seconds (of the unscaled
// clock, which the host advances with game time), and a yielded IEnumerator runs to its end before
// its caller goes on.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace MelonLoader
{
    public static class MelonCoroutines
    {
        sealed class Routine
        {
            public readonly Stack<IEnumerator> Frames = new();
            public float WaitUntil;
        }

        static readonly List<Routine> Running = new();

        public static object Start(IEnumerator routine)
        {
            var r = new Routine();
            r.Frames.Push(routine);
            Running.Add(r);
            return r;
        }

        /// <summary>Runs each coroutine up to its next wait. The host calls it once a frame.</summary>
        internal static void Process(float now)
        {
            foreach (var r in Running.ToArray())
            {
                if (!Running.Contains(r) || now < r.WaitUntil) continue;
                while (r.Frames.Count > 0)
                {
                    var top = r.Frames.Peek();
                    if (!top.MoveNext()) { r.Frames.Pop(); continue; }
                    if (top.Current is IEnumerator nested) { r.Frames.Push(nested); continue; }
                    if (top.Current is YieldInstruction w) r.WaitUntil = now + w.Seconds;
                    break;
                }
                if (r.Frames.Count == 0) Running.Remove(r);
            }
        }
    }
}
