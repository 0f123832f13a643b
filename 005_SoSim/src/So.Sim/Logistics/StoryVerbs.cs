using System;
using So.Sim.Crew;
using So.Sim.Encounters;

namespace So.Sim.Logistics;

/// <summary>
/// The rules behind the story verbs: how far a scan reaches, when a watch or a scene is
/// open, whether a pilot holds formation, and what breaks a step.
/// </summary>
public static class StoryVerbs
{
    /// <summary>
    /// Keeps a scene's phase apart from a watch's phase for the same key and system, since the
    /// watch mixes with salt 0.
    /// </summary>
    private const ulong SceneSalt = 380574;

    /// <summary>How far a wreck's beacon reaches, in metres.</summary>
    public const double ScanMetres = 3000;

    /// <summary>
    /// Noise fraction below which a hull is quiet.
    /// </summary>
    public const double SilentThreshold = 0.25;

    /// <summary>
    /// A watch opens once in this many seconds - six hours.
    /// </summary>
    public const long WitnessPeriodSeconds = 21600;

    /// <summary>How long a watch stands open within a period.</summary>
    public const long WitnessWindowSeconds = 900;

    /// <summary>
    /// A shot fired inside this many seconds counts as having fired.
    /// </summary>
    public const double FiredSeconds = 5;

    /// <summary>
    /// How far off the middle of a cruiser pair a pilot may hold and still be in
    /// formation, as a fraction of the pair's width - see <see cref="HoldOffset"/>.
    /// </summary>
    public const double HoldDeviation = 0.25;

    /// <summary>
    /// The least width a cruiser pair is taken to have, in metres, so two cruisers on top
    /// of each other do not put every pilot out of formation.
    /// </summary>
    public const double HoldMinSeparation = 400;

    /// <summary>
    /// The delay before a count is told, in seconds.
    /// </summary>
    public const long CountTellSeconds = 30;

    /// <summary>
    /// The first id a Hold step's formation slot is given - see <see cref="FormationSlot"/>.
    /// </summary>
    public const int FormationIdBase = 250;

    /// <summary>How many formation slots there are.</summary>
    public const int FormationSlots = 6;

    /// <summary>
    /// The step verbs beyond the original four.
    /// </summary>
    public static bool IsNew(StoryVerb v) => v is StoryVerb.Scan or StoryVerb.Salvage or StoryVerb.Survive
        or StoryVerb.Witness or StoryVerb.Silent or StoryVerb.Hold or StoryVerb.Count or StoryVerb.Escort
        or StoryVerb.Vigil or StoryVerb.Window or StoryVerb.SetPiece;

    /// <summary>
    /// Whether a verb's deed has to be held, with the pilot there, rather than recorded
    /// once.
    /// </summary>
    public static bool IsHeld(StoryVerb v) => v is StoryVerb.Scan or StoryVerb.Survive or StoryVerb.Silent or StoryVerb.Hold;

    /// <summary>
    /// How far the pilot is from the middle of the two cruisers, as a fraction of the
    /// distance between them. That distance is floored at <see cref="HoldMinSeparation"/>,
    /// so two ships on the same spot do not shut every pilot out.
    /// </summary>
    public static double HoldOffset(Vec2 pilot, Vec2 cruiserA, Vec2 cruiserB)
    {
        var mid = (cruiserA + cruiserB) * 0.5;
        // Cruisers at (0,0) and (1000,0) with the pilot at (250,0) give mid 500, width 1000 and
        // offset 0.25, which is just in formation by default. Cruisers on one spot give width 400,
        // so 100 m off is 0.25.
        var width = Math.Max(HoldMinSeparation, (cruiserA - cruiserB).Length);
        return (pilot - mid).Length / width;
    }
    public static bool HoldsFormation(Vec2 pilot, Vec2 cruiserA, Vec2 cruiserB, double deviation = HoldDeviation)
        => HoldOffset(pilot, cruiserA, cruiserB) <= deviation + 1e-12;

    /// <summary>
    /// Which formation slot a line's Hold step takes: its position among the Hold steps of
    /// every line, in file order, as an id from <see cref="FormationIdBase"/>. -1 past
    /// <see cref="FormationSlots"/> or when the step is not a Hold.
    /// </summary>
    public static int FormationSlot(string line, int step)
    {
        var slot = 0;
        foreach (var l in StoryLines.Lines)
            foreach (var st in l.Steps)
                if (st.Verb == StoryVerb.Hold)
                {
                    // Slots follow StoryLines.Lines order, so inserting a Hold step earlier shifts
                    // every later one. The seventh Hold step and those after it get -1.
                    if (l.Id == line && st.Number == step) return slot < FormationSlots ? FormationIdBase + slot : -1;
                    slot++;
                }
        return -1;
    }

    /// <summary>
    /// Whether this moment breaks a step's rules: a shot where none was allowed, noise
    /// over the quiet limit, or cargo short of what was to be carried.
    /// </summary>
    public static StoryBreach Breach(StepRules rules, bool inSystem, bool firedNow, double emission, double cargoAboard, double cargo)
    {
        // Shots and noise count only in system; cargo counts anywhere. When several apply, Fired
        // is reported before TooLoud, and TooLoud before CargoLost.
        if (inSystem && rules.NoFire && firedNow) return StoryBreach.Fired;
        // A SilentUnder of zero or less switches the noise rule off.
        if (inSystem && rules.SilentUnder > 0 && emission > rules.SilentUnder + 1e-9) return StoryBreach.TooLoud;
        // Cargo 100 with tolerance 0.05 lapses below 95. The tolerance is floored at 1e-9, so zero
        // still allows rounding.
        if (rules.CarriesCargo && cargoAboard < cargo * (1 - Math.Max(rules.Tolerance, 1e-9)) - 1e-9)
            return StoryBreach.CargoLost;
        return StoryBreach.None;
    }

    /// <summary>
    /// Contract wording replaces the three rule causes; every other cause keeps the step's words.
    /// </summary>
    public static string ContractBreachText(StoryBreach b) => b == StoryBreach.Fired
        ? "You fired. The contract asked for no shots."
        : b == StoryBreach.TooLoud
        ? "You ran loud where the contract asked for quiet."
        : b == StoryBreach.CargoLost
        ? "The freight is short of the count the contract asked for."
        : BreachText(b);

    /// <summary>The words shown when a step lapses - a different one for each cause.</summary>
    public static string BreachText(StoryBreach b) => b switch
    {
        StoryBreach.Fired => "You fired. The step asked for no shots.",
        StoryBreach.TooLoud => "You ran loud where the step asked for quiet.",
        StoryBreach.CargoLost => "The cargo is no longer aboard.",
        StoryBreach.Ward => "The ward was lost, or you were not with it when it docked.",
        StoryBreach.Late => "The time ran out.",
        StoryBreach.Lapsed => "Nobody came back in time. The watch was not kept.",
        StoryBreach.Caught => "You were still inside when it closed.",
        _ => "",
    };

    /// <summary>
    /// The fraction of noise a hull makes. Speed is normalised by the hull's
    /// <c>maxSpeed</c> so the fast and the slow are judged by the same rule.
    ///
    /// <para>
    /// With no drives lit only <paramref name="silentRunningShare"/> of the reading is
    /// left; at the default of one, thrust makes no difference to that share.
    /// </para>
    /// </summary>
    public static double Emission(double speed, double maxSpeed, bool thrusting, bool firedRecently, double concealment, double silentRunningShare = 1)
    {
        // Speed 100 of a 200 maximum while thrusting gives 0.6 × 0.5 + 0.3 = 0.6. Concealment 0.6
        // brings that to 0.24, just under SilentThreshold. A zero maxSpeed counts as still.
        var kinetic = maxSpeed > 1e-9 ? Math.Clamp(speed / maxSpeed, 0, 1.5) : 0;
        var raw = 0.6 * kinetic + (thrusting ? 0.3 : 0) + (firedRecently ? 1 : 0);
        // Concealment damps what one's own drives say, never below four tenths.
        var v = raw * (1 - Math.Clamp(concealment, 0, 0.6));
        // The silent-running share applies only with drives dark.
        return thrusting ? v : v * Math.Clamp(silentRunningShare, 0, 1);
    }

    /// <summary>A quiet target; what does not parse as a positive number is <see cref="SilentThreshold"/>.</summary>
    public static double ThresholdOf(string item)
        => double.TryParse(item, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var t) && t > 0 ? t : SilentThreshold;

    /// <summary>
    /// This watch's window weighed against the regional event's. With no regional window
    /// the watch's own stands; otherwise the one that opens first from now answers, the
    /// regional one when they open together.
    /// </summary>
    public static (long Start, long End) WitnessWindow(string key, uint system, long unix, So.Sim.World.Galaxy galaxy)
    {
        var (own, theirs) = (WitnessWindow(key, system, unix), So.Sim.Encounters.RegionalEvents.WitnessWindow(galaxy, system, unix, WitnessPeriodSeconds, null));
        if (theirs is not (long ts, long te)) return own;
        var otherFrom = Math.Max(ts, unix);
        // A regional window opening at the same moment as the watch's own wins the tie, since only
        // a strictly later regional opening gives way.
        return otherFrom > Math.Max(own.Start, unix) ? own : (ts, te);
    }

    /// <summary>Whether the window of <see cref="WitnessWindow(string,uint,long,So.Sim.World.Galaxy)"/> is open now.</summary>
    public static bool Witnessing(string key, uint system, long unix, So.Sim.World.Galaxy galaxy)
    {
        var (start, end) = WitnessWindow(key, system, unix, galaxy);
        return unix >= start && unix < end;
    }

    /// <summary>
    /// The watch's own window: once every <see cref="WitnessPeriodSeconds"/>, open for
    /// <see cref="WitnessWindowSeconds"/>, phased by the key and the system. The window
    /// open now, or else the next one.
    /// </summary>
    public static (long Start, long End) WitnessWindow(string key, uint system, long unix)
    {
        // The phase always falls in 0..21599 seconds.
        var phase = (long)(SplitMix.Mix(Seed(key), system, 0) % (ulong)WitnessPeriodSeconds);
        // Division truncates toward zero. With phase 1000 and unix 500 this gives start 1000,
        // which lies in the future. Stepping back gives −20600, already shut, so the window
        // returned is 1000..1900.
        var start = (unix - phase) / WitnessPeriodSeconds * WitnessPeriodSeconds + phase;
        // The division can land a window's start in the future; step back to the one
        // before it, and on to the next if that one is already shut.
        if (start > unix) start -= WitnessPeriodSeconds;
        if (unix >= start + WitnessWindowSeconds) start += WitnessPeriodSeconds;
        return (start, start + WitnessWindowSeconds);
    }

    public static bool Witnessing(string key, uint system, long unix)
    {
        var (start, end) = WitnessWindow(key, system, unix);
        return unix >= start && unix < end;
    }

    /// <summary>
    /// The vigil target: the check-in period in whole seconds.
    /// </summary>
    public static string VigilTarget(double checkInSeconds)
        => checkInSeconds.ToString("0", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>The vigil target back to seconds - 0 if it does not parse as a positive number.</summary>
    public static double VigilPeriod(string item)
        => double.TryParse(item, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var p) && p > 0 ? p : 0;

    /// <summary>
    /// A vigil's state as a pure function of its record: the seconds held so far, whether
    /// it is kept, and whether it is lost. It is lost when the time from the last
    /// check-in to now - or to the vigil's end, if earlier - exceeds the period, and kept
    /// when the full time has passed without that.
    /// </summary>
    public static (double Seconds, bool Kept, bool Lost) KeptVigil(long issuedUnix, long lastCheckInUnix, long nowUnix, double seconds, double period)
    {
        var ticking = Math.Max(0, nowUnix - issuedUnix);
        var prevCheck = Math.Max(issuedUnix, lastCheckInUnix);
        // Silence after the vigil's end does not count toward a gap.
        var alarmAt = Math.Min(nowUnix, issuedUnix + (long)Math.Ceiling(seconds));
        // A period of zero or less means the vigil can never be lost. Issued at 0 for 600 s with
        // period 120, a last check at 100 and now 250 leaves a 150 s gap, so it is lost.
        var gap = period > 0 && alarmAt - prevCheck > period;
        // Seconds held never exceed the vigil's length.
        return (Math.Min(ticking, seconds), !gap && ticking >= seconds, gap);
    }

    /// <summary>
    /// The window target: period and window length, both as whole seconds, as
    /// <c>period:window</c>.
    /// </summary>
    public static string WindowTarget(double periodSeconds, double windowSeconds)
        => periodSeconds.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + ":"
            + windowSeconds.ToString("0", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>The schedule back to seconds - null unless it parses as <c>period:window</c> with a window shorter than the period.</summary>
    public static (long Period, long Window)? WindowSchedule(string item)
    {
        var parts = item.Split(':');
        // Reads what WindowTarget writes, already rounded to whole seconds. A window as long as
        // the period is refused.
        if (parts.Length != 2 || !long.TryParse(parts[0], out var period)
            || !long.TryParse(parts[1], out var window) || period <= 0 || window <= 0 || window >= period) return null;
        return (period, window);
    }

    /// <summary>
    /// A recurring scene's window, phased by the key and the system like the watch's,
    /// but with its own salt and an authored period and length.
    /// </summary>
    public static (long Start, long End) SceneWindow(string key, uint system, long unix, long period, long length)
    {
        // Period must be positive; a zero period divides by zero here.
        var phase = (long)(SplitMix.Mix(Seed(key), system, SceneSalt) % (ulong)period);
        var start = (unix - phase) / period * period + phase;
        if (start > unix) start -= period;
        if (unix >= start + length) start += period;
        return (start, start + length);
    }

    /// <summary>
    /// What the <c>window</c> verb reads from one tick: caught inside when it closed,
    /// holding inside while it is open, escaped once held and out, otherwise waiting.
    /// </summary>
    public static WindowTick Window(bool open, bool inside, bool wasInside, bool held)
    {
        // Closing with the pilot inside is Caught whatever was held, so this check must come
        // first.
        if (!open) return wasInside ? WindowTick.Caught : WindowTick.Waiting;
        if (inside) return WindowTick.Holding;
        return held ? WindowTick.Escaped : WindowTick.Waiting;
    }

    public enum WindowTick : byte
    {
        Waiting,
        Holding,
        Escaped,
        Caught,
    }

    /// <summary>
    /// A job's key as <c>line.step</c>, or the job id itself when it does not parse.
    /// </summary>
    public static string KeyOf(string jobId)
        => StoryLines.Parse(jobId) is (var line, var step, _) ? $"{line}.{step}" : jobId;

    /// <summary>
    /// 64-bit FNV-1a over UTF-16 chars, not bytes. Changing it moves every seed, phase and shuffle
    /// built on it.
    /// </summary>
    public static ulong Seed(string text)
    {
        // FNV-1a over the text's chars.
        ulong h = 0xcbf29ce484222325;
        foreach (var ch in text)
        {
            h ^= ch;
            h *= 0x100000001b3;
        }
        return h;
    }
}
