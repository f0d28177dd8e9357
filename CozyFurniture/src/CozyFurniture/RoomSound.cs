using System;
using System.Collections.Generic;
using Schedule2.Game;
using UnityEngine;

namespace CozyFurniture;

/// <summary>
/// The rooms' sounds, all made in code: small clips synthesised once and cached. One-offs play at
/// a point; running water and machines loop from a source on the piece while they run.
/// </summary>
internal static class RoomSound
{
    // One place to make every room sound a little louder or quieter (on top of the per-call volumes).
    public const float Master = 0.6f;
    const float Tau = 2f * Mathf.PI;
    const int Rate = 22050;

    static readonly Dictionary<string, AudioClip> Made = new();

    /// <summary>A dull knock: the plug pulled, a door shut.</summary>
    public static AudioClip Thud => Get("cf_thud", 0.3f, (t, r, s) =>
        s.Low(Noise(r), 0.12f) * Mathf.Exp(-t * 20f) * 1.6f + Mathf.Sin(Tau * 90f * t) * Mathf.Exp(-t * 22f) * 0.45f);

    /// <summary>A machine's switch or the recliner's catch: a short knock with a hard edge.</summary>
    public static AudioClip Clunk => Get("cf_clunk", 0.3f, (t, r, s) =>
        Mathf.Sin(Tau * (190f - 80f * t) * t) * Mathf.Exp(-t * 18f) * 0.6f + Noise(r) * Mathf.Exp(-t * 70f) * 0.4f);

    /// <summary>A wooden door creaking open: a rough tone that sticks and slips, wandering in pitch.</summary>
    public static AudioClip Creak => Get("cf_creak", 0.7f, (t, r, s) =>
    {
        s.Phase += Tau * (300f + 110f * Mathf.Sin(Tau * 1.3f * t)) / Rate;
        var saw = Mathf.Repeat(s.Phase / Tau, 1f) * 2f - 1f;
        return saw * (0.5f + 0.5f * Mathf.Sin(Tau * 28f * t)) * Mathf.Sin(t / 0.7f * Mathf.PI) * 0.35f;
    });

    /// <summary>The machine is done: three short high beeps.</summary>
    public static AudioClip Chime => Get("cf_chime", 1.1f, (t, r, s) =>
    {
        var k = t % 0.35f;
        return t < 1.05f && k < 0.2f ? Mathf.Sin(Tau * 1568f * t) * Mathf.Clamp01(k * 200f) * Mathf.Clamp01((0.2f - k) * 200f) * 0.35f : 0f;
    });

    /// <summary>Bath water running away: a low gurgle with bubbles (a loop).</summary>
    public static AudioClip Drain => Get("cf_drain", 2f, (t, r, s) =>
        s.Low(Noise(r), 0.06f) * (0.9f + 0.5f * Mathf.Sin(Tau * 3f * t)) * 1.4f
        + Mathf.Sin(Tau * (220f + 90f * Mathf.Sin(Tau * 7f * t)) * t) * Mathf.Max(0f, Mathf.Sin(Tau * 5f * t)) * 0.08f);

    /// <summary>The dryer: a low hum with the washing tumbling over twice a second (a loop).</summary>
    public static AudioClip Dry => Get("cf_dry", 2f, (t, r, s) =>
        Mathf.Sin(Tau * 60f * t) * 0.12f + s.Low(Noise(r), 0.05f) * 0.5f
        + Mathf.Sin(Tau * 80f * t) * Mathf.Exp(-(t % 0.5f) * 14f) * 0.3f);

    /// <summary>The tub filling: a full, soft rush of water (a loop).</summary>
    public static AudioClip Fill => Get("cf_fill", 2f, (t, r, s) =>
        s.Low(Noise(r), 0.25f) * (0.9f + 0.1f * Mathf.Sin(Tau * 2f * t)) * 0.9f);

    /// <summary>A flush: a rush of water that swells, gurgles and fades.</summary>
    public static AudioClip Flush => Get("cf_flush", 2.5f, (t, r, s) =>
        s.Low(Noise(r), 0.2f) * Mathf.Clamp01(t * 6f) * Mathf.Exp(-t * 1.1f) * (0.85f + 0.15f * Mathf.Sin(Tau * 9f * t)) * 1.2f);

    /// <summary>The fridge door's seal letting go.</summary>
    public static AudioClip FridgeOpen => Get("cf_fridge_open", 0.35f, (t, r, s) =>
        s.Low(Noise(r), 0.3f) * Mathf.Exp(-t * 25f) * 0.8f + Mathf.Sin(Tau * 140f * t) * Mathf.Exp(-t * 30f) * 0.3f);

    /// <summary>The fridge door shutting on its seal: a soft thump.</summary>
    public static AudioClip FridgeShut => Get("cf_fridge_shut", 0.4f, (t, r, s) =>
        s.Low(Noise(r), 0.1f) * Mathf.Exp(-t * 16f) * 1.5f + Mathf.Sin(Tau * 70f * t) * Mathf.Exp(-t * 14f) * 0.5f);

    /// <summary>A gas burner lighting: three igniter clicks, then the flame catching.</summary>
    public static AudioClip Ignite => Get("cf_ignite", 0.8f, (t, r, s) =>
        (t < 0.3f ? Noise(r) * Mathf.Exp(-(t % 0.1f) * 300f) * 0.7f : 0f)
        + (t > 0.3f ? s.Low(Noise(r), 0.15f) * Mathf.Clamp01((t - 0.3f) * 10f) * Mathf.Exp(-(t - 0.3f) * 3f) * 1.2f : 0f));

    /// <summary>The shower: a bright hiss of spray (a loop).</summary>
    public static AudioClip Shower => Get("cf_shower", 2f, (t, r, s) =>
        s.Low(Noise(r), 0.6f) * (0.95f + 0.05f * Mathf.Sin(Tau * 4f * t)) * 0.45f);

    /// <summary>The washer's spin: a high whine over the drum's rumble (a loop).</summary>
    public static AudioClip Spin => Get("cf_spin", 2f, (t, r, s) =>
        Mathf.Sin(Tau * 440f * t) * 0.12f + Mathf.Sin(Tau * 880f * t) * 0.05f + s.Low(Noise(r), 0.08f) * 0.5f);

    /// <summary>A tap running into a basin: a thin stream (a loop).</summary>
    public static AudioClip Tap => Get("cf_tap", 2f, (t, r, s) =>
        (Noise(r) - s.Low(Noise(r), 0.1f)) * (0.85f + 0.15f * Mathf.Sin(Tau * 6f * t)) * 0.3f);

    /// <summary>The washer turning the washing: water sloshing back and forth (a loop).</summary>
    public static AudioClip Wash => Get("cf_wash", 2f, (t, r, s) =>
        s.Low(Noise(r), 0.1f) * Mathf.Abs(Mathf.Sin(Tau * 0.5f * t)) * 1.2f + Mathf.Sin(Tau * 55f * t) * 0.06f);

    /// <summary>The kettle singing: a high whistle that rises and wavers.</summary>
    public static AudioClip Whistle => Get("cf_whistle", 2.5f, (t, r, s) =>
    {
        s.Phase += Tau * (1750f + 250f * Mathf.Clamp01(t) + 25f * Mathf.Sin(Tau * 6f * t)) / Rate;
        return Mathf.Sin(s.Phase) * Mathf.Clamp01(t * 1.5f) * Mathf.Clamp01((2.5f - t) * 4f) * 0.3f + Noise(r) * 0.03f;
    });

    /// <summary>Makes every clip now, so the first use doesn't stall while one is synthesised.</summary>
    public static void Ensure()
    {
        _ = new[] { Thud, Clunk, Creak, Chime, Drain, Dry, Fill, Flush, FridgeOpen, FridgeShut, Ignite, Shower, Spin, Tap, Wash, Whistle };
    }

    /// <summary>Plays a clip once at a point.</summary>
    public static void At(Vector3 at, AudioClip clip, float volume)
    {
        if (clip == null) return;
        try { AudioSource.PlayClipAtPoint(clip, at, volume * Master); } catch { }
    }

    /// <summary>A looping source on a piece, at a point in the piece's own space, silent until
    /// <see cref="Loop"/> gives it a clip.</summary>
    public static AudioSource LoopOn(GameObject go, string name, Vector3 local)
    {
        var holder = new GameObject(name);
        holder.transform.SetParent(go.transform, false);
        holder.transform.localPosition = local;
        var src = holder.AddComponent<AudioSource>();
        src.playOnAwake = false; src.loop = true; src.spatialBlend = 1f;
        return src;
    }

    /// <summary>Per frame: the loop plays the clip at the volume, or stops for none. A new clip
    /// starts from its beginning; the same one keeps going.</summary>
    public static void Loop(AudioSource src, AudioClip clip, float volume)
    {
        if (src == null) return;
        if (clip == null) { if (src.isPlaying) src.Stop(); return; }
        src.volume = volume * Master;
        if (src.clip != clip || !src.isPlaying) { src.clip = clip; src.Play(); }
    }

    /// <summary>
    /// Uniform noise in [-1, 1).
    /// </summary>
    static float Noise(System.Random r) => (float)(r.NextDouble() * 2 - 1);

    /// <summary>A clip by name, made on first use and again if it was destroyed.</summary>
    static AudioClip Get(string name, float seconds, Func<float, System.Random, St, float> f)
        => Made.TryGetValue(name, out var c) && c != null ? c : Made[name] = Make(name, seconds, f);

    static AudioClip Make(string name, float seconds, Func<float, System.Random, St, float> f)
    {
        try
        {
            int n = Mathf.CeilToInt(seconds * Rate);
            // A fixed seed, so each clip's noise is the same every run.
            var rng = new System.Random(1);
            var st = new St();
            var data = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<float>(n);
            for (int i = 0; i < n; i++)
                data[i] = Mathf.Clamp(f(i / (float)Rate, rng, st), -1f, 1f);
            var clip = Sfx.Create(name, n, 1, Rate, false);
            Sfx.SetData(clip, data, 0);
            // Kept through unused-asset unloads, since only this cache holds it.
            clip.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return clip;
        }
        catch { return null; }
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
