using System;
using Schedule2.Game;
using UnityEngine;

namespace BattingCage;

/// <summary>
/// The cage's sounds are all generated: small AudioClips synthesized once and cached.
/// </summary>
internal static class CageSound
{
    // One place to push the whole mod a little louder or quieter (on top of the
    // per-call volumes).
    public const float Master = 0.6f;
    const float Tau = 2f * Mathf.PI;

    /// <summary>
    /// Each clip is built on first access and cached.
    /// </summary>
    static AudioClip _ding, _swish, _crack, _tick, _thump, _whir, _net, _clank, _thud;
    static AudioClip _glass, _alarm, _cheer;

    /// <summary>Shatter: filtered noise with a cluster of high pings (broken glass).</summary>
    public static AudioClip Glass => _glass ??= Make("bc_glass", 1.4f, Shatter);

    /// <summary>Car alarm: a square-wave siren sweeping up and back down.</summary>
    public static AudioClip Alarm => _alarm ??= Make("bc_alarm", 1.2f,
        (t, _, s) =>
        {
            // Sweeps 700 to 1600 Hz over 0.6 s, then back to 700 Hz by 1.2 s. At t = 0.3 it is
            // 1150 Hz.
            float f = t < 0.6f ? 700f + 900f * (t / 0.6f) : 1600f - 900f * ((t - 0.6f) / 0.6f);
            // Accumulating phase keeps the sweep continuous. 22050 must equal the sample rate in
            // Make.
            s.Phase += Tau * f / 22050f;
            // The sign of a sine gives a square wave, with an octave sine added on top.
            return Mathf.Sign(Mathf.Sin(s.Phase)) * 0.35f + Mathf.Sin(s.Phase * 2f) * 0.15f;
        });

    /// <summary>Derby homer: a swelling, rolling noise (cheering).</summary>
    public static AudioClip Cheer => _cheer ??= Make("bc_cheer", 2.6f,
        (t, r, s) => s.Low((float)(r.NextDouble() * 2 - 1), 0.35f)
            * Mathf.Clamp01(t * 2.5f) * Mathf.Clamp01((2.6f - t) * 1.2f)
            * (0.75f + 0.25f * Mathf.Sin(Tau * 3.1f * t + Mathf.Sin(t * 11f))) * 0.9f);

    /// <summary>Handbell: struck fundamental with upper partials, over a second.</summary>
    public static AudioClip Ding => _ding ??= Make("bc_ding", 1.6f,
        (t, _, s) => Bell(t, 1318.5f) * 0.45f + (t > 0.16f ? Bell(t - 0.16f, 1760f) * 0.45f : 0f));

    /// <summary>The machine: a low noise filter-up, fading, once per pitch.</summary>
    public static AudioClip Swish => _swish ??= Make("bc_swish", 0.25f,
        (t, r, s) => s.Low((float)(r.NextDouble() * 2 - 1), 0.18f) * Mathf.Sin((t / 0.25f) * Mathf.PI) * 0.8f);
    /// <summary>Wood on a batted ball: a sharp noise burst and a short ring.</summary>
    public static AudioClip Crack => _crack ??= Make("bc_crack", 0.5f, (t, r, s) =>
     {
         var bz = ((float)r.NextDouble() * 2 - 1) * Mathf.Exp(-t * 90f) * 0.9f;
         var bell = (Mathf.Sin(1250f * Tau * t) * 0.5f + Mathf.Sin(2310f * Tau * t) * 0.3f + Mathf.Sin(640f * Tau * t) * 0.35f) * Mathf.Exp(-t * 16f);
         return bz + bell;
     });

    /// <summary>A short tick: a click with a quick high tone.</summary>
    public static AudioClip Tick => _tick ??= Make("bc_tick", 0.25f, (t, r, s) =>
        ((float)(r.NextDouble() * 2 - 1) * Mathf.Exp(-t * 120f)) * 0.6f
        + Mathf.Sin(900f * Tau * t) * Mathf.Exp(-t * 30f) * 0.25f);

    /// <summary>A dull thud with a falling pitch.</summary>
    public static AudioClip Thump => _thump ??= Make("bc_thump", 0.35f, (t, r, s) =>
        Mathf.Sin(Tau * (95f - 40f * t) * t) * Mathf.Exp(-t * 14f) * 0.8f
        + ((float)(r.NextDouble() * 2 - 1)) * Mathf.Exp(-t * 60f) * 0.3f);

    /// <summary>The pitching machine: a low mechanical hum that spins up and down.</summary>
    public static AudioClip Whir => _whir ??= Make("bc_whir", 0.8f, (t, r, s) =>
        ((Mathf.Sin(Tau * ((180f + 220f * t) * t)) * 0.25f)
         + (Mathf.Sin(Tau * ((360f + 440f * t) * t)) * 0.10f)
         + (((float)(r.NextDouble() * 2) - 1f) * 0.06f))
         * Mathf.Clamp01(t * 6) * Mathf.Clamp01((0.8f - t) * 8)); // spin-up, spin-down

    /// <summary>Ball into the net: a low fabric thud.</summary>
    public static AudioClip Net => _net ??= Make("bc_net", 0.45f,
        (t, r, s) => s.Low((float)(r.NextDouble() * 2 - 1), 0.25f) * Mathf.Exp(-t * 9f) * 0.9f);

    /// <summary>A metallic clank with a ringing tail.</summary>
    public static AudioClip Clank => _clank ??= Make("bc_clank", 0.6f, (t, r, s) =>
        (Mathf.Sin(520f * Tau * t) * 0.4f
           + Mathf.Sin(1370f * Tau * t) * 0.3f
           + Mathf.Sin(2890f * Tau * t) * 0.15f) * Mathf.Exp(-t * 7f)
        + ((float)(r.NextDouble() * 2) - 1.0f) * Mathf.Exp(-t * 80f) * 0.4f);

    /// <summary>The ball on the ground at the plate: a dead low thud with a quick body decay.</summary>
    public static AudioClip Thud => _thud ??= Make("bc_thud", 0.3f, (t, r, s) =>
        s.Low((float)(r.NextDouble() * 2 - 1), 0.12f) * Mathf.Exp(-t * 20f) * 1.6f
        + Mathf.Sin(110f * Tau * t) * Mathf.Exp(-t * 25f) * 0.4f);

    /// <summary>
    /// Overtones are slightly off 2x and 3x. The Clamp01(t * 400) term is a 2.5 ms attack so the
    /// strike does not click.
    /// </summary>
    static float Bell(float t, float f) =>
        (Mathf.Sin(Tau * f * t) + 0.35f * Mathf.Sin(Tau * f * 2.01f * t)
         + 0.12f * Mathf.Sin(Tau * f * 3.02f * t)) * Mathf.Exp(-t * 3.2f) * Mathf.Clamp01(t * 400);

    /// <summary>
    /// Uniform noise in [-1, 1).
    /// </summary>
    static float Noise(System.Random r) => (float)(r.NextDouble() * 2 - 1);

    static float Shatter(float t, System.Random r, St s)
    {
        float n = Noise(r) * Mathf.Exp(-t * 30f) * 0.8f;
        float p = 0;
        for (int i = 0; i < 9; i++)
        {
            // Ping onsets are spaced about 0.11 s apart with a small jitter. i = 1 starts at 0.04
            // + 0.11 + 2 x 0.013 = 0.176 s.
            float t0 = 0.04f + i * 0.11f + (i * 37 % 7) * 0.013f;
            float dt = t - t0;
            if (dt > 0 && dt < 0.25f)
                p += Mathf.Sin(Tau * (2600f + i * 410f) * dt) * Mathf.Exp(-dt * 28f) * (0.35f - i * 0.025f);
        }
        return n + p + Noise(r) * Mathf.Exp(-t * 4f) * 0.08f;
    }

    static AudioClip Make(string name, float seconds, Func<float, System.Random, St, float> f)
    {
        try
        {
            const int rate = 22050;
            // Rounds up. Example: 0.25 s gives 5512.5, so 5513 samples.
            int n = Mathf.CeilToInt(seconds * rate);
            // The seed comes from the name's hash. On .NET 6 string hashes change per process, so
            // the noise pattern differs between launches.
            var rng = new System.Random(name.GetHashCode());
            // A fresh filter state per clip, so one clip's low-pass memory never carries into
            // another.
            var st = new St();
            var data = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<float>(n);
            for (int i = 0; i < n; i++)
                data[i] = Mathf.Clamp(f(i / (float)rate, rng, st), -1f, 1f);
            var clip = Sfx.Create(name, n, 1, rate, false);
            Sfx.SetData(clip, data, 0);
            // Keeps the cached clip alive through unused-asset unloads.
            clip.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return clip;
        }
        catch { return null; }
    }

    public static void Play(AudioClip c, Vector3 at, float volume)
    {
        if (c == null) return;
        // Example: volume 1 plays at 1 x 0.6 x 0.5 = 0.3.
        try { AudioSource.PlayClipAtPoint(c, at, volume * Master * 0.5f); } catch { }
    }

    /// <summary>A looping clip at a point that dies on its own after the given
    /// seconds, so callers don't track states.</summary>
    public static void Loop(AudioClip c, Vector3 at, float volume, float seconds)
    {
        if (c == null) return;
        try
        {
            var go = new GameObject("bc_Loop") { transform = { position = at } };
            var src = go.AddComponent<AudioSource>();
            src.clip = c; src.loop = true; src.volume = volume * Master * 0.5f;
            // Fully 3D, with linear falloff from 4 m to silence at 120 m.
            src.spatialBlend = 1f; src.minDistance = 4; src.maxDistance = 120;
            src.rolloffMode = AudioRolloffMode.Linear;
            src.Play();
            // The object is destroyed after the given seconds, which also stops the loop.
            UnityEngine.Object.Destroy(go, seconds);
        }
        catch { }
    }

    sealed class St
    {
        public float L, Phase;
        /// <summary>
        /// One-pole low-pass filter: L moves fraction k of the way toward the input each sample. A
        /// smaller k gives a duller sound.
        /// </summary>
        public float Low(float x, float k) => L += (x - L) * k;
    }
}
