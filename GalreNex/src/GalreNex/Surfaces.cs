using System.Collections.Generic;
using UnityEngine;

namespace GalreNex
{
    /// <summary>
    /// The uGUI counterpart of the Fill hook: a flat panel (an Image with no sprite) that is large,
    /// dark and near-grey takes the game's panel colour, by the same rule as Core.Panel. Screens are
    /// built after a load, so a scan runs every 2 seconds from 5 seconds after "Main" loads, and
    /// each panel is recoloured once.
    /// </summary>
    internal static class Surfaces
    {
        /// <summary>When "Main" loaded (unscaled seconds). Core ticks only in "Main".</summary>
        public static float LoadedAt;
        static readonly HashSet<int> Done = new HashSet<int>();
        static float _next;

        public static void Reset() { Done.Clear(); _next = 0f; }

        public static void Tick()
        {
            float now = Time.unscaledTime;
            if (now < LoadedAt + 5f || now < _next) return;
            _next = now + 2f;
            foreach (UnityEngine.UI.Image img in Object.FindObjectsOfType<UnityEngine.UI.Image>(true))
            {
                if (img == null || img.sprite != null || img.rectTransform == null || !Done.Add(img.GetInstanceID())) continue;
                img.color = Core.Panel(img.color, img.rectTransform.rect);
            }
        }
    }
}
