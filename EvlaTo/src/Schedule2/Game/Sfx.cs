/*
 * Passes clip creation and sample upload straight to Unity's AudioClip, except that SetData gives
 * false for a null clip without calling it.
 */
using UnityEngine;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace Schedule2.Game
{
    static class Sfx
    {
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => AudioClip.Create(name, lengthSamples, channels, frequency, stream);
        public static bool SetData(AudioClip clip, Il2CppStructArray<float> data, int offset)
            => clip != null && clip.SetData(data, offset);
    }
}
