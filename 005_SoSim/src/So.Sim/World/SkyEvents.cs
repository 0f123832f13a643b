using So.Catalog;
using So.Sim.Encounters;

namespace So.Sim.World;

/// <summary>
/// How the regional sky events surface as travelling state - all pure, like <see cref="SpaceFields"/>.
/// Nothing here feeds the jump seam or the hash folds; the bridge paints saved events inside their spawn cylinders
/// from their manifest sizes, and this (and the hopper) cover the wide tails they don't.
/// </summary>
public static class SkyEvents
{
    // Gravitational wave - every rule below is measured along jump-burn routes from the centre.
    /// <summary>A jump can misfire during the unsteady phase - a seeded coin per (ship, unix) attempt within reach.</summary>
    public const double Misjump = 0.25;

    /// <summary>Reach in jumps isn't a catalogue number - a seeded band, so every gw is felt somewhere.</summary>
    public const int ReachMin = 20;
    /// <summary>
    /// Reach runs 20..40 jumps, with hash % 21 adding 0..20.
    /// </summary>
    public const int ReachSpan = 21;

    /// <summary>Systems inside the burst seam - the centre first, the rest seeded.</summary>
    public const int SeamsMin = 1;
    public const int SeamsMax = 3;

    /// <summary>The phase kinds - the phase IS the state, no travelling state beyond what `PhaseAt` already says.</summary>
    public const string RipplesPhase = "ripples";
    public const string UnsteadyPhase = "unsteady";
    public const string FlashPhase = "flash";

    /// <summary>How long a lone signal sounds, real seconds - a charted set-piece, not weather.</summary>
    public const int SignalSeconds = 72;

    /// <summary>The record a lone signal unlocks, for hearing it.</summary>
    public const string HeardRecord = "heard_it";

    /// <summary>A seeded hash onto a unit fraction.</summary>
    private static double Unit(ulong h) => (h >> 11) * (1.0 / 9007199254740992.0);

    /// <summary>A gw's reach in jumps - a seeded band (20 + hash%21).</summary>
    public static int Reach(RegionalEvent e) => ReachMin + (int)(SplitMix.Mix(e.Seed, 0xC819) % ReachSpan);

    /// <summary>
    /// Whether this system feels the unsteady phase: a gw chirp, in its unsteady phase, within reach of its centre
    /// along jump-burn route hops.
    /// </summary>
    public static bool Unsteady(Galaxy galaxy, RegionalEvent e, uint system, long unix)
    {
        if (e.Def.Kind != "gw_chirp" || e.PhaseAt(unix) is not { Def.Id: UnsteadyPhase })
            return false;
        int[] hops = galaxy.JumpHops(e.Centre);
        // Hops are indexed by system id. A negative count is treated as unreached, and ids past
        // the table feel nothing.
        return system < hops.Length && hops[system] >= 0 && hops[system] <= Reach(e);
    }

    /// <summary>The seam - the systems the anomalies burst in, a pure function of the event.</summary>
    public static uint[] Seams(RegionalEvent e)
    {
        // The centre keys 0 and every other system keys at least 1, and the shift keeps the sum
        // from overflowing. So the centre always sorts first and survives the Take.
        var byHops = e.Systems.OrderBy(s => s == e.Centre ? 0UL : 1UL + (SplitMix.Mix(e.Seed, 0x5EA3, s) >> 8)).ToArray();
        // This gives 1..3 seams, capped by the event's system count. An event with no systems
        // gives none.
        var count = Math.Min(byHops.Length, 1 + (int)(SplitMix.Mix(e.Seed, 0x5EA4) % (ulong)(SeamsMax - SeamsMin + 1)));
        // The result is in ascending id order, so the centre need not come first.
        return byHops.Take(count).Order().ToArray();
    }

    /// <summary>The ripples phase's intensity - ramping 0→1 across it, zero after.</summary>
    public static double Ripple(RegionalEvent e, double unix)
    {
        if (e.Def.Kind != "gw_chirp")
            return 0;
        var rippleStart = e.Phases[0].Start;
        var windowStart = e.Window.Start;
        // The range test excludes every time when the two starts coincide, so the division never
        // sees zero. With ripples at 1000 and the window at 1100, unix 1025 gives 0.25.
        return unix < rippleStart || unix >= windowStart ? 0 : Math.Clamp((unix - rippleStart) / (windowStart - rippleStart), 0, 1);
    }

    /// <summary>The signal's start - a seeded real-second within the window, leaving room for the sounding.</summary>
    public static long SignalStart(RegionalEvent e)
    {
        var w = e.Window;
        // The floor of 1 keeps the modulo defined. A window shorter than the sounding starts it at
        // the window's start. A 600 s window draws from its first 528 s.
        var span = Math.Max(1L, w.End - w.Start - SignalSeconds);
        return w.Start + (long)(SplitMix.Mix(e.Seed, 0x5167) % (ulong)span);
    }

    /// <summary>Whether a lone signal is sounding now - 72 seconds from its seeded start.</summary>
    public static bool SignalLive(RegionalEvent e, double unix)
    {
        if (e.Def.Kind != "lone_signal")
            return false;
        var start = SignalStart(e);
        return unix >= start && unix < start + SignalSeconds;
    }

    /// <summary>
    /// The signal's waveform (-1..1) - a sum of seeded sweeping sines under one sine half-arch, scaled by 0.7 and clamped.
    /// Only heard inside `SignalSeconds` of the start, `t` along the burst.
    /// </summary>
    public static double Waveform(RegionalEvent e, double t)
    {
        if (t < 0 || t >= SignalSeconds)
            return 0;
        var s = e.Seed;
        // The arch is silent at both ends of the burst and full at 36 s.
        var arch = Math.Sin(Math.PI * t / SignalSeconds);
        double tone = 0;
        for (var k = 0; k < ToneCount; k++)
        {
            // Separate hash keys per draw and per k give each sine its own rate (0.6..6 Hz), drift
            // (±0.02 Hz/s) and phase.
            var rate = ToneRateMin + (ToneRateMax - ToneRateMin) * Unit(SplitMix.Mix(s, 0x57A0, (ulong)k));
            var sweep = ToneSweep * (Unit(SplitMix.Mix(s, 0x57A1, (ulong)k)) - 0.5);
            var phase = Unit(SplitMix.Mix(s, 0x57A2, (ulong)k)) * Math.Tau;
            tone += Math.Sin(Math.Tau * (rate + sweep * t) * t + phase) / (k + 1.5);
        }
        // The weights 1/1.5, 1/2.5, 1/3.5 and 1/4.5 sum to about 1.58. At 0.7 gain that can reach
        // about 1.1, hence the clamp.
        return Math.Clamp(arch * tone * ToneGain, -1, 1);
    }

    /// <summary>How many sines the waveform sums.</summary>
    private const int ToneCount = 4;

    /// <summary>The bottom of the sweeping sine's rate band, Hz.</summary>
    private const double ToneRateMin = 0.6;

    /// <summary>The top of the sweep's rate band - `ToneRateMin`'s partner.</summary>
    private const double ToneRateMax = 6.0;

    /// <summary>The sweep's drift across the burst, Hz per second.</summary>
    private const double ToneSweep = 0.04;

    /// <summary>The burst's loudness.</summary>
    private const double ToneGain = 0.7;

    /// <summary>Where a traveller sees a signal's burst lit, radians - a seeded angle.</summary>
    public static double SkyAngle(RegionalEvent e) => Unit(SplitMix.Mix(e.Seed, 0x5_167F)) * Math.Tau;
}
