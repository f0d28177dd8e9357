// Stand-in for Unity's audio: a clip keeps its samples, and a source keeps its settings. Nothing is
// heard: playing does nothing.
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        float[] _data;
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, _data = new float[lengthSamples * channels] };

        public bool SetData(Il2CppStructArray<float> data, int offsetSamples)
        {
            float[] d = data;
            System.Array.Copy(d, 0, _data, offsetSamples * channels, System.Math.Min(d.Length, _data.Length - offsetSamples * channels));
            return true;
        }

        public bool GetData(float[] data, int offsetSamples)
        {
            System.Array.Copy(_data, offsetSamples * channels, data, 0, System.Math.Min(data.Length, _data.Length - offsetSamples * channels));
            return true;
        }
    }

    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public sealed class AudioSource : Behaviour
    {
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; }
        public float volume { get; set; } = 1f;
        public float spatialBlend { get; set; }
        public bool playOnAwake { get; set; } = true;
        public void PlayOneShot(AudioClip clip, float volumeScale) { }
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume) { }
        public AudioClip clip { get; set; }
        public bool loop { get; set; }
        /// <summary>Playing from Play until Stop (nothing is heard).</summary>
        public bool isPlaying { get; private set; }
        /// <summary>
        /// Unlike Unity, where isPlaying turns false once a non-looping clip has played to its end,
        /// here it stays true until Stop is called.
        /// </summary>
        public void Play() => isPlaying = clip != null;
        public void Stop() => isPlaying = false;
    }
}
