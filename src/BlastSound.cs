/*
 * Synthesizes a five-second mono explosion sound in memory and plays it at a world position.
 * BlastWind builds the samples from a fixed-seed noise source and one-pole filters. Finish
 * soft-clips, normalizes and fades them. Warm wraps the result in an AudioClip that is cached
 * after the first call. Play calls Warm itself, so callers need no setup, and each call spawns its
 * own AudioSource object that destroys itself after the clip ends.
 */
using System;
using UnityEngine;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace StationShip;

internal static class BlastSound
{
    private const int Rate = 44100;
    private static AudioClip _clip;

    public static void Warm()
    {
        if (_clip != null) return;
        var s = BlastWind(5f);
        _clip = AudioClip.Create("orbital_blastwind", s.Length, 1, Rate, false);
        _clip.SetData(new Il2CppStructArray<float>(s), 0);
        // The clip is cached in _clip and reused by every Play, so it is flagged to stay loaded
        // even while no scene object references it.
        _clip.hideFlags = HideFlags.DontUnloadUnusedAsset;
    }

    public static void Play(Vector3 from, float volume)
    {
        Warm();
        var go = new GameObject("StationShip_BlastWind") { transform = { position = from } };
        var a = go.AddComponent<AudioSource>();
        a.clip = _clip;
        a.volume = Mathf.Clamp01(volume);
        a.spatialBlend = 0.5f;
        // With both distances near 100 km, linear rolloff never lowers the level at game ranges.
        // The half-3D blend still pans the sound toward the blast.
        a.minDistance = 100000f;
        a.maxDistance = 100001f;
        a.rolloffMode = AudioRolloffMode.Linear;
        a.dopplerLevel = 0f;
        a.priority = 0;
        a.playOnAwake = false;
        a.Play();
        // The object outlives playback slightly: a 5 s clip gives a 5.5 s lifetime.
        UnityEngine.Object.Destroy(go, _clip.length + 0.5f);
    }

    private static float Exp(float x) => (float)System.Math.Exp(x);

    private static float[] Finish(float[] d, float drive)
    {
        // Dividing by tanh(drive) maps ±1 to exactly ±1. With drive 1.8, an input of 0.5 becomes
        // tanh(0.9)/tanh(1.8) ≈ 0.716/0.947 ≈ 0.76.
        float den = (float)System.Math.Tanh(drive);
        for (int i = 0; i < d.Length; i++) d[i] = (float)System.Math.Tanh(d[i] * drive) / den;

        // The peak starts at 0.0001 rather than 0, so the gain stays finite for a silent or empty
        // buffer. The loudest sample is then scaled to 0.95.
        float m = 0.0001f;
        foreach (float v in d) m = Math.Max(m, Math.Abs(v));
        float g = 0.95f / m;
        for (int i = 0; i < d.Length; i++) d[i] *= g;

        // The last 2205 samples (50 ms at 44100 Hz) fade linearly. The final sample is multiplied
        // by 0, which ends on silence without a click.
        int ln = Math.Min(d.Length, 2205);
        for (int i = 0; i < ln; i++) d[d.Length - 1 - i] *= i / (float)ln;
        return d;
    }

    /// <summary>
    /// Five seconds of blast wind: a low thump that sags in pitch, a filtered noise roar
    /// that darkens as it fades, and a sparse crackle on top.
    /// </summary>
    public static float[] BlastWind(float seconds = 5f)
    {
        int n = (int)(seconds * Rate);
        var o = new float[n];

        // The seed is fixed, so every call produces the identical waveform.
        var r = new Rng(91);
        var f0 = new Lp();
        var f1 = new Lp();
        var f2 = new Lp();
        var no = new Lp();
        var no2 = new Lp();
        var ck = new Lp();
        var fog = new Lp();
        var hp = new Hp();
        var ec = new Hp();

        double p1 = 0;
        double p2 = 0;

        for (int i = 0; i < n; i++)
        {
            float t = i / (float)Rate;
            float x = r.N();
            // The thump ramps in over the first 3 ms (about 132 samples) instead of starting at
            // full level.
            float rise = t < 0.003f ? t / 0.003f : 1f;

            // The thump sags in pitch as it decays.
            float sag = 35f + 75f * Exp(-t / 0.06f);
            // Phase is accumulated per sample instead of computing sin(2π·f·t), so the falling
            // frequency bends smoothly without phase jumps. sag starts at 110 Hz and settles
            // toward 35 Hz.
            p1 += 2 * Math.PI * sag / Rate;
            p2 += 2 * Math.PI * (28f + 20f * Exp(-t / 0.2f)) / Rate;
            float thump = ((float)Math.Sin(p1) * 2.6f * Exp(-t / 0.3f) +
                         (float)Math.Sin(p2) * 1.6f * Exp(-t / 0.7f) +
                         no2.Run(no.Run(x, 600f), 600f) * 3f * Exp(-t / 0.15f)) * rise;

            // Noise low-passed at 3 Hz wanders slowly, making the tail's loudness surge and ebb.
            float boil = fog.Run(r.N(), 3f) * 4f;

            // The cutoff starts at 900 Hz and falls toward 250 Hz, and three cascaded low-passes
            // darken the roar. The 50 Hz high-pass then strips the lowest rumble.
            float cut = 250f + 650f * Exp(-t / 1f);
            float tail = hp.Run(f2.Run(f1.Run(f0.Run(x, cut), cut), cut), 50f) *
                         (t < 0.06f ? t / 0.06f : 1f) * Exp(-t / 1.6f) *
                         (1.2f + boil) * 2.6f;
            // A per-sample draw leaves about 2% of samples at full level and the rest at 0.1,
            // which makes sparse pops.
            float crack = ec.Run(ck.Run(x, 2200f), 500f) *
                          (r.U() < 0.02f ? 1f : 0.1f) * Exp(-t / 0.9f) * 0.35f;

            o[i] = thump + tail + crack;
        }

        return Finish(o, 1.8f);
    }

    private sealed class Rng
    {
        private readonly System.Random _r;

        public Rng(int seed) => _r = new System.Random(seed);

        public float N() => (float)(_r.NextDouble() * 2 - 1);

        public float U() => (float)_r.NextDouble();
    }

    /// <summary>
    /// This is a one-pole low-pass whose state lives in the struct. Each filter therefore needs its
    /// own local variable; sharing one would mix the signals.
    /// </summary>
    private struct Lp
    {
        private float _s;

        public float Run(float x, float hz)
        {
            // The coefficient comes from the cutoff: at 600 Hz, k = 1 − exp(−2π·600/44100) ≈
            // 0.082.
            float k = 1f - (float)System.Math.Exp(-2 * Math.PI * hz / Rate);
            _s += k * (x - _s);
            return _s;
        }
    }

    private struct Hp
    {
        private Lp _lp;

        /// <summary>
        /// A high-pass is formed as the input minus its own low-passed copy.
        /// </summary>
        public float Run(float x, float hz) => x - _lp.Run(x, hz);
    }
}
