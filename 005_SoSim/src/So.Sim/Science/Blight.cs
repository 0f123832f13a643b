namespace So.Sim.Science;

using So.Sim.Skills;
using So.Sim.Social;
using So.Sim.Territory;

/// <summary>A blight on a holding: the cut in force, when it started and ends, the lockout after it, and who released it from where.</summary>
public sealed record BlightState
{
    /// <summary>The cut, already reduced at release.</summary>
    public double Cut { get; init; }
    public double StartedAt { get; init; }
    public double EndsAt { get; init; }
    public double LockoutUntil { get; init; }
    public Guid By { get; init; }
    public uint FromSystem { get; init; }

    /// <summary>Whether the cut is in force at this moment.</summary>
    public bool ActiveAt(double now) => Cut > 0 && now < EndsAt;

    /// <summary>Hours left while active, else zero.</summary>
    public double HoursLeft(double now) => ActiveAt(now) ? (EndsAt - now) / 3600.0 : 0;
}

/// <summary>What a canister is worth: its cut and its hours.</summary>
public readonly record struct BlightStamp(double Cut, double Hours);

/// <summary>The owner's defence at the moment of release, read off their live skill set — an absent node reading as rank 0.</summary>
public readonly record struct BlightDefence(int Countermeasures, int DeconResearch, int QuarantineScreen)
{
    public static BlightDefence None => new();

    public static BlightDefence Of(SkillSet set) => new(
        set.LiveRank(BlightRules.Countermeasures),
        set.LiveRank(BlightRules.DeconResearch),
        set.LiveRank(BlightRules.QuarantineScreen));
}

/// <summary>The blight rules: canister skus and stamps, the release verdict, defences, cleansing, expiry with its lockout, the production factor and the customs fine.</summary>
public static class BlightRules
{
    public const string Deployment = "science.blight_deployment";
    public const string Potency = "science.blight_potency";
    public const string Countermeasures = "science.blight_countermeasures";
    public const string DeconResearch = "science.decon_research";
    public const string Cleansing = "science.holding_cleansing";
    public const string PlanetaryScreening = "science.planetary_screening";
    public const string QuarantineScreen = "leadership.quarantine_screen";
    public const string ContagionScanning = "survey.contagion_scanning";
    public const string Decontamination = "science.decontamination";
    public const string QuarantineDiscipline = "science.quarantine";
    public const string Canister = "blight.canister";
    public const string Recipe = "craft.blight_canister";

    /// <summary>A made canister's board name — distinct skus by deployment and potency. Clamped to the three tables, so an out-of-range rank cannot mint a sku with no row.</summary>
    public static string StampedItem(int deployment, int potency) =>
        $"{Canister}#{Math.Clamp(deployment, 1, 3)}.{Math.Clamp(potency, 0, 3)}";

    /// <summary>Any canister — the base board name or a stamped sku. One place the test lives, so the verdict and the listing cannot drift.</summary>
    public static bool IsCanister(string item) => item == Canister || item.StartsWith(Canister + "#", StringComparison.Ordinal);

    /// <summary>A sku's ranks, or null off the family. The base board name reads (1,0). A sku whose ranks are out of range reads null, so it cannot index past a table.</summary>
    public static (int Deployment, int Potency)? RanksOf(string item)
    {
        if (item == Canister) return (1, 0);
        if (!item.StartsWith(Canister + "#", StringComparison.Ordinal)) return null;
        var ranks = item[(Canister.Length + 1)..].Split('.');
        return ranks is [{ } d, { } p] && int.TryParse(d, out var dep) && int.TryParse(p, out var pot)
               && dep is >= 1 and <= 3 && pot is >= 0 and <= 3 ? (dep, pot) : null;
    }

    /// <summary>A canister's teeth: how hard and how long it bites, each under its cap. Null for a deployment rank below 1.</summary>
    public static BlightStamp? Stamp(BlightNumbers n, int deployment, int potency)
    {
        if (deployment < 1) return null;
        var dep = Math.Clamp(deployment, 1, 3);
        var pot = Math.Clamp(potency, 0, 3);
        return new BlightStamp(
            Math.Min(n.MaxCut, n.DeploymentCut[dep] + pot * n.PotencyCut),
            Math.Min(n.MaxHours, n.DeploymentHours[dep] + pot * n.PotencyHours));
    }

    /// <summary>Wartime: a contested holding, or a held one the user is sieging.</summary>
    public static bool Wartime(Holding h, bool userSieging) =>
        h.Phase == HoldingPhase.Contested || (h.Phase == HoldingPhase.Held && userSieging);

    /// <summary>The verdict at release: what is simply not there to release on first, then the places that are protected or open, then the refusals of a stronger blight in force or a lockout.</summary>
    public static BlightRefusal CanRelease(Holding h, Guid user, bool userSieging, bool core, bool refuge, BlightStamp stamp, double now)
    {
        if (!h.Claimable) return BlightRefusal.NotAHolding;
        if (h.Protected || core) return BlightRefusal.Protected;
        if (refuge) return BlightRefusal.Refuge;
        if (h.Phase == HoldingPhase.Open || !h.Owner.IsPlayer) return BlightRefusal.Open;                // the system's own ground
        if (h.OnOwnerSide(Holder.Player(user))) return BlightRefusal.OwnSide;
        if (!Wartime(h, userSieging)) return BlightRefusal.NotWartime;

        var b = h.Blight;
        if (b is not null)
        {
            if (b.ActiveAt(now) && b.Cut >= stamp.Cut - 1e-9) return BlightRefusal.Weaker;
            if (!b.ActiveAt(now) && now < b.LockoutUntil) return BlightRefusal.LockedOut;
        }
        return BlightRefusal.None;
    }

    /// <summary>A defence's combined reading against the cut: the countermeasure table, the decon research from rank 1, and the quarantine screen from rank 3 — under a hard cap, since no stacking of defences makes a system immune.</summary>
    public static double Weaken(BlightNumbers n, BlightDefence d) => Math.Min(
        n.DefenceCap,
        n.Countermeasures[Math.Clamp(d.Countermeasures, 0, 3)] +
        (d.DeconResearch >= 1 ? n.DeconWeaker : 0) +
        (d.QuarantineScreen >= 3 ? n.ScreenWeaker : 0));

    /// <summary>What the same defences do to the hours: the countermeasure table and the decon research from rank 2; the screen does not shorten.</summary>
    public static double Shorten(BlightNumbers n, BlightDefence d) => Math.Min(
        n.DefenceCap,
        n.Countermeasures[Math.Clamp(d.Countermeasures, 0, 3)] +
        (d.DeconResearch >= 2 ? n.DeconShorter : 0));

    /// <summary>The release itself: the stamp reduced once, and at once, by the defender's defence.</summary>
    public static BlightState Release(BlightNumbers n, BlightStamp stamp, BlightDefence d, double now, Guid by, uint fromSystem)
    {
        var cut = Math.Round(stamp.Cut * (1 - Weaken(n, d)), 4);
        var hours = stamp.Hours * (1 - Shorten(n, d));
        return new BlightState { Cut = cut, StartedAt = now, EndsAt = now + hours * 3600, By = by, FromSystem = fromSystem };
    }

    /// <summary>Cleansing shortens the time an active blight has left, by a per-hour share from the rank's table, scaled for a guard; the cut itself is untouched.</summary>
    public static BlightState Cleanse(BlightNumbers n, BlightState b, double now, double hours, int rank, bool guard)
    {
        if (!b.ActiveAt(now) || hours <= 0 || rank <= 0) return b;
        var each = n.CleansingPerHour[Math.Clamp(rank, 0, 3)] * (guard ? n.GuardCleansingShare : 1);
        if (each <= 0) return b;
        // Time left scaled down by (1 − each)^hours: closed form, ticking or not.
        var left = (b.EndsAt - now) * Math.Pow(1 - each, hours);
        return b with { EndsAt = now + left };
    }

    /// <summary>A blight that has run out leaves a lockout, of its own length when the owner's countermeasures reach rank 3; after the lockout the holding forgets it.</summary>
    public static BlightState Expire(BlightNumbers n, BlightState b, double now, int ownerCountermeasures)
    {
        if (b is null) return null;
        if (b.Cut > 0 && now >= b.EndsAt)
        {
            var hours = ownerCountermeasures >= 3 ? n.LockoutHoursCountermeasures : n.LockoutHours;
            b = new BlightState { LockoutUntil = b.EndsAt + hours * 3600, By = b.By, FromSystem = b.FromSystem };
        }
        return b.Cut <= 0 && now >= b.LockoutUntil ? null : b;
    }

    /// <summary>The production factor: one less the cut while a blight is active, else one.</summary>
    public static double ProductionFactor(BlightState b, double now) => b is { } x && x.ActiveAt(now) ? 1 - x.Cut : 1;

    /// <summary>A blight-carrier's customs fine: a set number of hours of its hull's support, rounded up.</summary>
    public static long CustomsFine(BlightNumbers n, int hullTier) => (long)Math.Ceiling(Rates.Nph[Math.Clamp(hullTier, 0, 6)] * n.CustomsFineHours);
}

/// <summary>Contamination rules: what can be purged and how long it takes, what scans show, and the disciplined mark hours.</summary>
public static class Contamination
{
    /// <summary>Whether a source can be purged.</summary>
    public static bool Purgeable(ContaminationSource s) => s is ContaminationSource.Monoculture or ContaminationSource.Contagion;

    /// <summary>The purge time from the rank's table, the rank clamped to 0–3.</summary>
    public static double PurgeSeconds(ExoticNumbers x, int rank) => x.PurgeSeconds[Math.Clamp(rank, 0, 3)];

    /// <summary>The scan shows contamination from rank 1; a holding's scan shows it to its owner, and to others from rank 3.</summary>
    public static bool ScanShows(int contagionScanning) => contagionScanning >= 1;

    public static bool HoldingScanShows(int contagionScanning, bool owner) => owner || contagionScanning >= 3;

    /// <summary>The mark's hours, capped at the disciplined hours once discipline reaches rank 1.</summary>
    public static double MarkHours(ExoticNumbers x, double markHours, int discipline) =>
        discipline >= 1 ? Math.Min(markHours, x.DisciplinedMarkHours) : markHours;
}

/// <summary>A living hull's history and current state, kept together as one record and saved as JSON.</summary>
public sealed class LivingHull
{
    public string Hull { get; set; } = "";

    /// <summary>Stamps, in order.</summary>
    public List<string> Biohacks { get; set; } = [];

    /// <summary>Scars, keyed by socket.</summary>
    public Dictionary<string, long> Scars { get; set; } = new(StringComparer.Ordinal);

    public double Minutes { get; set; }

    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public VoidMark? Void { get; set; }

    public bool IsEmpty => Minutes <= 0 && Biohacks.Count == 0 && Scars.Count == 0 && Void is null;

    static readonly System.Text.Json.JsonSerializerOptions Json = new() { PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase, PropertyNameCaseInsensitive = true };

    public string ToJson() => System.Text.Json.JsonSerializer.Serialize(this, Json);

    /// <summary>A malformed record, or one for another hull, reads as a fresh hull rather than raising.</summary>
    public static LivingHull FromJson(string? json, string hull)
    {
        LivingHull? h = null;
        if (!string.IsNullOrWhiteSpace(json))
            try { h = System.Text.Json.JsonSerializer.Deserialize<LivingHull>(json, Json); }
            catch (System.Text.Json.JsonException) { /* fresh below */ }
        return h is null || h.Hull != hull ? new LivingHull { Hull = hull } : h;
    }

    public LivingHull Copy() => new()
    {
        Hull = Hull, Minutes = Minutes, Biohacks = [.. Biohacks],
        Scars = new Dictionary<string, long>(Scars, StringComparer.Ordinal), Void = Void?.Copy()
    };
}

/// <summary>What the hull is doing just now, as factors on its stats. <c>None</c> is the neutral set.</summary>
public sealed record LivingMods
{
    public double Armour { get; init; } = 1;
    public double Regrowth { get; init; } = 1;
    public int RegrowthDelayTicks { get; init; } = 0;
    public double Turn { get; init; } = 1;
    public double TopSpeed { get; init; } = 1;
    public double Draw { get; init; } = 1;
    public double Hazard { get; init; } = 1;
    public double StarvedOutput { get; init; }

    /// <summary>Which sockets are scarred, joined by '|' into a string so the value stays comparable.</summary>
    public string Scarred { get; init; } = "";
    public double ScarOutput { get; init; } = 1;
    public bool IsNone => this == None;
    public bool IsScarred(string socket) => Scarred.Length > 0 && Array.IndexOf(Scarred.Split('|'), socket) >= 0;

    public LivingMods() { }

    public static readonly LivingMods None = new();
}
