using System;

namespace So.Audio;

/// <summary>
/// The built-in effects, synthesised: each returns interleaved stereo floats
/// at <see cref="AudioMixer.SampleRate"/> for <see cref="AudioMixer.Load"/>,
/// <paramref name="seconds"/> long. A seed picks the noise, so the same call
/// gives the same sound. The engine and mining loops join end to start.
/// </summary>
public static class Synth
{
    private const int Rate = AudioMixer.SampleRate;

    public static float[] Laser(float seconds) =>
        Render(seconds, (t, p) => 0.5 * Sine(Glide(t, seconds, 1800, 300)) * Decay(t, 6 / seconds));

    public static float[] Shot(float seconds)
    {
        var n = Noise(1);
        return Render(seconds, (t, p) => (0.5 * Sine(Glide(t, seconds, 220, 80)) + 0.4 * n()) * Decay(t, 5 / seconds));
    }

    public static float[] Explosion(int seed, float seconds)
    {
        var low = LowNoise(seed, 0.04);
        return Render(seconds, (t, p) => (1.6 * low() + 0.4 * Sine(45 * t)) * Attack(t, 0.005) * Decay(t, 4 / seconds));
    }

    public static float[] ShieldHit(int seed, float seconds)
    {
        var n = Noise(seed);
        return Render(seconds, (t, p) => (0.4 * Sine(Glide(t, seconds, 900, 500)) + 0.15 * n()) * Decay(t, 6 / seconds));
    }

    public static float[] ArmourHit(int seed, float seconds)
    {
        var low = LowNoise(seed, 0.1);
        return Render(seconds, (t, p) => 0.25 * Sine(320 * t) * Decay(t, 5 / seconds)
            + 0.15 * Sine(741 * t) * Decay(t, 9 / seconds) + 0.1 * Sine(1130 * t) * Decay(t, 14 / seconds)
            + 0.8 * low() * Decay(t, 20 / seconds));
    }

    public static float[] HullAlarm(float seconds) =>
        Render(seconds, (t, p) => 0.3 * Math.Sign(Sine((int)(t / 0.175) % 2 == 0 ? 880 * t : 660 * t)) * Fade(t, seconds, 0.01));

    public static float[] DockingClamp(int seed, float seconds)
    {
        var low = LowNoise(seed, 0.06);
        double clank = 0.35 * seconds;
        return Render(seconds, (t, p) => (0.6 * Sine(80 * t) + 0.8 * low()) * Decay(t, 8)
            + (t < clank ? 0 : (0.2 * Sine(940 * t) + 0.15 * Sine(1510 * t)) * Decay(t - clank, 10)));
    }

    public static float[] Launch(int seed, float seconds)
    {
        var low = LowNoise(seed, 0.08);
        return Render(seconds, (t, p) => (0.3 * Sine(Glide(t, seconds, 100, 600)) + 1.2 * low()) * Math.Sin(Math.PI * p));
    }

    public static float[] TargetLock(float seconds) =>
        Render(seconds, (t, p) => p * 6 % 2 < 1 ? 0.3 * Sine(1200 * t) : 0);

    public static float[] UiClick(float seconds) =>
        Render(seconds, (t, p) => 0.4 * Sine(2000 * t) * Decay(t, 8 / seconds));

    public static float[] JumpWarp(int seed, float seconds)
    {
        var n = Noise(seed);
        return Render(seconds, (t, p) => (0.4 * Sine(Glide(t, seconds, 80, 1600)) + 0.15 * n()) * Math.Pow(Math.Sin(Math.PI * p), 2));
    }

    public static float[] RockImpact(int seed, float seconds)
    {
        var low = LowNoise(seed, 0.08);
        return Render(seconds, (t, p) => (1.4 * low() + 0.3 * Sine(Glide(t, seconds, 120, 60))) * Decay(t, 7 / seconds));
    }

    /// <summary><paramref name="level"/> pulses, higher for each level.</summary>
    public static float[] HazardWarning(int level, float seconds) =>
        Render(seconds, (t, p) => p * level * 2 % 2 < 1 ? 0.3 * Sine((520 + 120 * level) * t) : 0);

    public static float[] RockChip(int seed, float seconds)
    {
        var n = Noise(seed);
        return Render(seconds, (t, p) => 0.4 * n() * Decay(t, 25 / seconds) + 0.2 * Sine(3200 * t) * Decay(t, 40 / seconds));
    }

    public static float[] IceSteam(int seed, float seconds)
    {
        var n = Noise(seed);
        double low = 0;
        return Render(seconds, (t, p) =>
        {
            double s = n();
            low += 0.1 * (s - low);
            return 0.4 * (s - low) * Math.Sin(Math.PI * p);
        });
    }

    public static float[] Pickup(float seconds) =>
        Render(seconds, (t, p) =>
        {
            int step = Math.Min(2, (int)(p * 3));
            return 0.3 * Sine((step == 0 ? 660 : step == 1 ? 880 : 1320) * t) * Decay(t - step * seconds / 3, 12 / seconds);
        });

    public static float[] PulsarTick(float seconds)
    {
        var n = Noise(5);
        return Render(seconds, (t, p) => 0.4 * Sine(3000 * t) * Decay(t, 40) + 0.2 * n() * Decay(t, 80));
    }

    public static float[] ChoirHail(float seconds) =>
        Render(seconds, (t, p) =>
        {
            double vibrato = 1 + 0.004 * Math.Sin(2 * Math.PI * 5 * t);
            return 0.12 * (Sine(220 * t * vibrato) + Sine(277.2 * t * vibrato) + Sine(329.6 * t * vibrato) + Sine(440 * t * vibrato))
                * Math.Min(1, t / 0.4) * Math.Clamp((seconds - t) / 0.6, 0, 1);
        });

    public static float[] BellChime(float seconds) =>
        Render(seconds, (t, p) => Attack(t, 0.002) * (0.3 * Sine(523 * t) * Decay(t, 0.4)
            + 0.15 * Sine(523 * 2.76 * t) * Decay(t, 0.9) + 0.08 * Sine(523 * 5.4 * t) * Decay(t, 2)
            + 0.05 * Sine(523 * 8.93 * t) * Decay(t, 4)));

    public static float[] Charge(int seed, float seconds)
    {
        var n = Noise(seed);
        return Render(seconds, (t, p) => (0.35 * Sine(Glide(t, seconds, 200, 1200)) + 0.1 * n()) * p);
    }

    public static float[] EngineThrust(int seed, float seconds)
    {
        var low = LowNoise(seed, 0.03);
        return Loop(Render(seconds, (t, p) => 1.5 * low() + 0.25 * Sine(55 * t) + 0.12 * Sine(110 * t)));
    }

    public static float[] MiningHum(int seed, float seconds)
    {
        var n = Noise(seed);
        return Loop(Render(seconds, (t, p) => (0.25 * Sine(110 * t) + 0.15 * Sine(220 * t) + 0.08 * Sine(330 * t))
            * (0.8 + 0.2 * Math.Sin(2 * Math.PI * 6 * t)) + 0.03 * n()));
    }

    /// <summary>One mono voice, <paramref name="f"/> of time and progress (0..1), in both channels.</summary>
    private static float[] Render(float seconds, Func<double, double, double> f)
    {
        int frames = Math.Max(1, (int)(seconds * Rate));
        var pcm = new float[frames * 2];
        for (var i = 0; i < frames; i++)
            pcm[2 * i] = pcm[2 * i + 1] = (float)Math.Clamp(f((double)i / Rate, (double)i / frames), -1, 1);
        return pcm;
    }

    /// <summary>Crossfades the last tenth into the start, so the sound loops without a click.</summary>
    private static float[] Loop(float[] pcm)
    {
        int frames = pcm.Length / 2, fade = frames / 10;
        var loop = new float[(frames - fade) * 2];
        Array.Copy(pcm, loop, loop.Length);
        for (var i = 0; i < fade; i++)
        {
            float w = (float)i / fade;
            for (var c = 0; c < 2; c++)
                loop[2 * i + c] = pcm[2 * i + c] * w + pcm[2 * (frames - fade + i) + c] * (1 - w);
        }
        return loop;
    }

    private static double Sine(double cycles) => Math.Sin(2 * Math.PI * cycles);

    /// <summary>Cycles so far of a tone gliding from <paramref name="from"/> to <paramref name="to"/> Hz over <paramref name="seconds"/>.</summary>
    private static double Glide(double t, double seconds, double from, double to)
    {
        double k = Math.Log(to / from) / seconds;
        return Math.Abs(k) < 1e-9 ? from * t : from * (Math.Exp(k * t) - 1) / k;
    }

    private static double Decay(double t, double rate) => t < 0 ? 0 : Math.Exp(-t * rate);

    private static double Attack(double t, double seconds) => Math.Min(1, t / seconds);

    private static double Fade(double t, double length, double edge) =>
        Math.Min(1, Math.Min(t / edge, (length - t) / edge));

    /// <summary>Seeded white noise in -1..1.</summary>
    private static Func<double> Noise(int seed)
    {
        uint state = (uint)seed * 2654435761u + 1;
        return () =>
        {
            state ^= state << 13;
            state ^= state >> 17;
            state ^= state << 5;
            return state / (double)uint.MaxValue * 2 - 1;
        };
    }

    /// <summary>Noise through a one-pole low-pass; smaller <paramref name="k"/> is darker.</summary>
    private static Func<double> LowNoise(int seed, double k)
    {
        var n = Noise(seed);
        double low = 0;
        return () => low += k * (n() - low);
    }
}
