using UnityEngine;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace Schedule2.Game
{
    /// <summary>
    /// Fixed answers: Quiet is always false, and the gates below always report open.
    /// </summary>
    static class Peace
    {
        public static bool Quiet => false;
    }

    static class CrewWar
    {
        public static bool Active => false;
    }

    static class Gate
    {
        public static bool BenziesAround => true;
        public static bool LabOpen(string t) => true;
    }

    static class Sfx
    {
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => AudioClip.Create(name, lengthSamples, channels, frequency, stream);
        public static bool SetData(AudioClip clip, Il2CppStructArray<float> data, int offset)
            => clip != null && clip.SetData(data, offset);
    }
}
