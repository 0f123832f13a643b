using System.Globalization;
using So.Sim.Fitting;
using So.Sim.Fleet;
using So.Sim.Skills;

namespace So.Sim.Crafting;

public sealed class RigsDef
{
    public IReadOnlyList<RigRow> Rows { get; init; } = Array.Empty<RigRow>();
    /// <summary>
    /// Filled only by From, alongside Rows. A RigsDef built any other way, Empty included, finds no
    /// row by code.
    /// </summary>
    private Dictionary<string, RigRow> _byCode = new(StringComparer.Ordinal);
    /// <summary>
    /// Ordered by rank. BandFor returns the last band whose rank is reached, and a banded code's
    /// digit is its 1-based index here.
    /// </summary>
    public IReadOnlyList<(int Rank, double Up, double Cost)> Bands { get; init; } =
        new[] { (1, 0.10, 0.15), (4, 0.15, 0.20) };
    public double MasterUp { get; init; } = 0.08;
    public double MasterCost { get; init; } = 0.20;
    public int OverclockRank { get; init; } = 3;
    public double OverclockUp { get; init; } = 0.12;
    public IReadOnlyList<(int Rank, double Hours)> OverclockHours { get; init; } =
        new[] { (3, 10d), (5, 15d) };
    public double MasterHours { get; init; } = 20d;
    /// <summary>
    /// Indexed by cheap-substitutes rank minus one, clamped to the table. BodgeHours follows the
    /// same index, so the two tables must be the same length.
    /// </summary>
    public IReadOnlyList<double> BodgeShares { get; init; } = new[] { 0.25, 0.25, 1d / 3d };
    public IReadOnlyList<double> BodgeHours { get; init; } = new[] { 20d, 30d, 30d };
    public double RepairScale { get; init; } = 2d;
    public double SecondsPerSeu { get; init; } = 600d;

    /// <summary>The fixed self-hack bands: their upsides (band 0 takes the module offline)
    /// and the seconds each runs for.</summary>
    public static readonly double[] SelfHackUp = { -1d, 0.10, 0.12 };
    /// <summary>
    /// Index-aligned with SelfHackUp: band 0 runs 60 s, band 1 runs 600 s, band 2 runs 900 s.
    /// </summary>
    public static readonly int[] SelfHackSeconds = { 60, 600, 900 };

    /// <summary>The scrap a rig job takes per size unit of the module.</summary>
    public double ScrapPerSeu { get; init; } = 2d;

    /// <summary>The share of a module's value a rig job's credits come to.</summary>
    public double CreditShare { get; init; } = 0.25;

    /// <summary>The share of scrap and credits a re-rig costs a master rigger of rank 2 or more.</summary>
    public double RerigShare { get; init; } = 0.5;

    /// <summary>A burnt-out unit's scrap recipe: this share of the unit's mass, ≥ 0.01t.</summary>
    public double BurntScrapShare { get; init; } = 0.3;

    public static RigsDef Empty { get; } = new();

    /// <summary>The row a bodged build carries.</summary>
    public static readonly RigRow BodgeRow = new(BodgeCode, "", "Bodged build", RigKind.Bodge, Array.Empty<string>(), "wear");

    /// <summary>A catalogue row by code; null for an unknown code.</summary>
    public RigRow Row(string code) => _byCode.GetValueOrDefault(code);

    /// <summary>The longest a wearing rig can run, in seconds: the longest of the master,
    /// overclock and bodge hours.</summary>
    public int MaxSeconds
        => (int)Math.Ceiling(Math.Max(Math.Max(MasterHours, OverclockHours.Count == 0 ? 0 : OverclockHours.Max(h => h.Hours)),
            BodgeHours.Count == 0 ? 0 : BodgeHours.Max()) * 3600d);

    public const string RigPrefix = "rig.";
    public const string BurntPrefix = "burnt.";
    public const string RerigPrefix = "rerig.";
    public const string BodgePrefix = "bodge.";
    public const string UnrigPrefix = "unrig.";
    public const string ModulePrefix = "core:module/";
    public const int SettleSeconds = 600;

    public static string Short(string moduleId)
        => moduleId.StartsWith(ModulePrefix, StringComparison.Ordinal) ? moduleId[ModulePrefix.Length..] : moduleId;

    public static string Long(string shortId) => ModulePrefix + shortId;

    /// <summary>The fitted id of a rigged module: its row code and the seconds it has left.</summary>
    public static string RigId(string plain, string code, int seconds)
        => string.Create(CultureInfo.InvariantCulture, $"{RigPrefix}{Short(plain)}#{code}.{Math.Max(0, seconds)}");

    public static string BurntId(string plain) => BurntPrefix + Short(plain);

    public static bool IsRigged(string id) => id.StartsWith(RigPrefix, StringComparison.Ordinal);

    public static bool IsBurnt(string id) => id.StartsWith(BurntPrefix, StringComparison.Ordinal);

    public static bool IsRigWork(string id) => IsRigged(id) || IsBurnt(id);

    /// <summary>The plain module id under a rigged or burnt id; null for anything else.</summary>
    public static string PlainOf(string id)
    {
        // A bare "burnt." with nothing after it has no module, so it gives null.
        if (IsBurnt(id)) return id.Length <= BurntPrefix.Length ? null : Long(id[BurntPrefix.Length..]);
        if (!IsRigged(id)) return null;
        int hash = id.IndexOf('#');
        // The hash must come after at least one character of module id. "rig.#x.0" gives null.
        return hash <= RigPrefix.Length ? null : Long(id[RigPrefix.Length..hash]);
    }

    /// <summary>A rigged id read back: its plain module, row, band, upside, cost and seconds
    /// left; null when the id is not a valid rig.</summary>
    public RigPattern? Pattern(string id)
    {
        if (!IsRigged(id) || PlainOf(id) is not { } plain) return null;
        // PlainOf has already proved a '#' exists past the prefix.
        string rest = id[(id.IndexOf('#') + 1)..];
        // Codes hold no dots (From allows only lower-case letters), so the last dot always splits
        // the code from the seconds. A dot at 0 means an empty code.
        int dot = rest.LastIndexOf('.');
        // NumberStyles.None rejects signs and spaces, so negative or padded seconds never parse.
        if (dot <= 0 || !int.TryParse(rest.AsSpan(dot + 1), NumberStyles.None, CultureInfo.InvariantCulture, out int seconds)) return null;
        string code = rest[..dot];
        RigRow row;
        int band = 0;
        // The bodge code is checked first because From refuses any catalogue row with that code.
        if (code == BodgeCode) row = BodgeRow;
        else if (Row(code) is { } exact && exact.Kind is not (RigKind.TradeOff or RigKind.SelfHack)) row = exact;
        else if (code.Length > 1 && char.IsAsciiDigit(code[^1]) && Row(code[..^1]) is { Kind: RigKind.TradeOff or RigKind.SelfHack } banded)
        {
            row = banded;
            band = code[^1] - '0';
        }
        else return null;
        bool wears = row.Kind is RigKind.Overclock or RigKind.Bodge or RigKind.SelfHack;
        // A wearing rig must have 1 to MaxSeconds left, and a non-wearing rig must carry exactly
        // 0. On the default tables MaxSeconds is max(20, 15, 30) h = 108000 s.
        if (wears ? seconds < 1 || seconds > MaxSeconds : seconds != 0) return null;
        // A self-hack may never hold more than its band's seconds, for example at most 600 s in
        // band 1.
        if (row.Kind == RigKind.SelfHack && (band >= SelfHackUp.Length || seconds > SelfHackSeconds[band])) return null;
        var (up, cost) = row.Kind switch
        {
            RigKind.TradeOff when band >= 1 && band <= Bands.Count => (Bands[band - 1].Up, Bands[band - 1].Cost),
            RigKind.Master => (MasterUp, MasterCost),
            RigKind.Overclock => (OverclockUp, 0d),
            RigKind.Bodge => (0d, 0d),
            RigKind.SelfHack => (SelfHackUp[band], 0d),
            _ => (-2d, 0d),
        };
        // The -2 marker from the default arm (a trade-off band outside 1..Bands.Count) rejects the
        // id. A self-hack band 0 at exactly -1 passes.
        return up < -1d ? null : new RigPattern(plain, row, band, up, cost, seconds);
    }

    /// <summary>A row's code in a fitted id, with the band appended for banded rows.</summary>
    public static string CodeOf(RigRow row, int band)
        => row.Kind is RigKind.TradeOff or RigKind.SelfHack ? row.Code + band.ToString(CultureInfo.InvariantCulture) : row.Code;

    /// <summary>The facility rig, re-rig and bodge jobs run at.</summary>
    public const string Facility = "rigshop";

    // The skills the jobs and hours depend on.
    public const string JuryRiggingId = "manufacturing.jury_rigging";
    public const string CheapSubstitutesId = "manufacturing.cheap_substitutes";
    public const string MasterRiggerId = "manufacturing.master_rigger";
    public const string OverchargedGunsId = "weapons.overcharge";

    /// <summary>The skill stat that scales how fast a rigged weapon wears.</summary>
    public const string WeaponWearStat = "rig_weapon_wear";

    /// <summary>The bodge row's code.</summary>
    public const string BodgeCode = "bdg";

    /// <summary>The family of rows that fit every rigable module.</summary>
    public const string AnyFamily = "any";

    public const string Scrap = "scrap.repair";

    /// <summary>Why a module can never be rigged, or empty if it can.</summary>
    public static string NeverRigged(ModuleDef m)
        => m.Unique is not null ? "a unique" : m.Id.Contains('~') ? "a specialty build"
        : m.GridPu > 0 ? "grid output" : m.LongJumpSkip > 0 || m.ChainJumps > 0 || m.FuelUnits > 0 ? "jump range"
        : m.CloakStrength > 0 ? "a cloak" : m.Interdiction is not null ? "an interdiction field"
        : m.Dampener is not null ? "a drive dampener" : m.DampenerResist > 0 ? "a drive stabiliser"
        : m.Type.Size is ModuleSize.XL or ModuleSize.XXL ? "a yard's work (xl and xxl)"
        : m.HullBoost > 0 ? "hull strength" : !m.Id.StartsWith(ModulePrefix, StringComparison.Ordinal) ? "not a module" : "";

    /// <summary>The catalogue families one module belongs to, in catalogue order.</summary>
    public static IEnumerable<string> FamiliesOf(ModuleDef m)
    {
        if (m.Beam is not null && m.PointDefence is null) yield return "beam";
        if (m.Driver is not null) yield return "driver";
        if (m.ThrustKn > 0) yield return "engine";
        if (m.ShieldBoost > 0) yield return "shield";
        if (m.ArmourBoost > 0) yield return "armour";
        if (m.DetectionKm > 0 && m.Beam is null && m.Driver is null) yield return "scanner";
        if (m.Mining is not null) yield return "mining";
        if (m.Scoop is not null) yield return "scoop";
        if (m.Tractor is not null) yield return "tractor";
    }

    /// <summary>Every catalogue row that fits: its families and `any`; empty for an unrigable module.</summary>
    public IEnumerable<RigRow> RowsFor(ModuleDef m)
    {
        // An unrigable module gets no rows at all, even "any" rows.
        if (NeverRigged(m).Length > 0) return Array.Empty<RigRow>();
        var families = FamiliesOf(m).ToHashSet(StringComparer.Ordinal);
        return Rows.Where(r => r.Family == AnyFamily || families.Contains(r.Family));
    }

    /// <summary>A module with one stat scaled by a factor; null if the module has no such stat.</summary>
    public static ModuleDef Scale(ModuleDef m, string stat, double f) => stat switch
    {
        "damage" => m.Beam is { } b ? m with { Beam = b with { Dps = b.Dps * f } } : m.Driver is { } dr ? m with { Driver = dr with { Damage = dr.Damage * f } } : null,
        "range" => m.Beam is { } b ? m with { Beam = b with { Range = b.Range * f } } : m.Driver is { } dr ? m with { Driver = dr with { Range = dr.Range * f } } : null,
        "tracking" => m.Beam is { } b ? m with { Beam = b with { TrackPerTick = Math.Max(1, (int)Math.Round(b.TrackPerTick * f, MidpointRounding.AwayFromZero)) } } : null,
        "rate" => m.Driver is { } dr ? m with { Driver = dr with { CooldownTicks = Math.Max(1, (int)Math.Ceiling(dr.CooldownTicks / f - 1e-9)) } } : null,
        "thrust" => m.ThrustKn > 0 ? m with { ThrustKn = m.ThrustKn * f } : null,
        "capacity" => m.ShieldBoost > 0 ? m with { ShieldBoost = m.ShieldBoost * f } : null,
        "regen" => m.ShieldRegenBoost > 0 ? m with { ShieldRegenBoost = m.ShieldRegenBoost * f } : null,
        "armour" => m.ArmourBoost > 0 ? m with { ArmourBoost = m.ArmourBoost * f } : null,
        "detection" => m.DetectionKm > 0 ? m with { DetectionKm = m.DetectionKm * f } : null,
        "cut" => m.Mining is { } mn ? m with { Mining = mn with { TonnesPerMinute = mn.TonnesPerMinute * f } } : null,
        "intake" => m.Scoop is { } s ? m with { Scoop = s with { TonnesPerMinute = s.TonnesPerMinute * f } } : null,
        "reach" => m.Mining is { } mn ? m with { Mining = mn with { Range = mn.Range * f } } : m.Scoop is { } s ? m with { Scoop = s with { Range = s.Range * f } } : m.Tractor is { } tr ? m with { Tractor = tr with { Range = tr.Range * f } } : null,
        "pull" => m.Tractor is { } tr ? m with { Tractor = tr with { PullKn = tr.PullKn * f } } : null,
        "security" => m with { Hardened = true },
        _ => null,
    };

    /// <summary>The stats a row can raise or lower.</summary>
    public static readonly string[] Stats =
        { "damage", "range", "tracking", "rate", "thrust", "capacity", "regen", "armour", "detection", "cut", "intake", "reach", "pull", "security" };

    /// <summary>The costs a row can carry besides a stat.</summary>
    public static readonly string[] Prices = { "draw", "mass", "scan", "repair", "wear" };

    /// <summary>The fitted module for a rigged or burnt id: a burnt unit keeps only the plain
    /// module's type and mass; a rig scales its upsides, then applies its cost. Null when the
    /// id or its module cannot be rigged.</summary>
    public ModuleDef Resolve(string id, Func<string, ModuleDef> plainOf)
    {
        // The plain module must itself be rigable. A burnt or rigged id of an unrigable module
        // resolves to null.
        ModuleDef plain = PlainOf(id) is { } p ? plainOf(p) : null;
        if (plain is null || NeverRigged(plain).Length > 0) return null;
        if (IsBurnt(id)) return new ModuleDef(id, $"Burnt-out {plain.Name}", plain.Type, 0,
            plain.MassTonnes) { Standard = plain.Standard, BaseId = plain.BaseId ?? plain.Id, InternalOk = plain.InternalOk, Compact = plain.Compact, AltKind = plain.AltKind, AdaptedFrom = plain.AdaptedFrom };
        if (Pattern(id) is not { } q) return null;
        var m = plain;
        if (q.Row.Kind == RigKind.SelfHack)
        {
            var stats = SelfHackStats(plain);
            if (stats is null || stats.Count == 0) return null;
            // The factor is 1 + Up floored at 0. Band 0 (Up -1) scales every stat to 0, and band 2
            // scales them by 1.12.
            foreach (var s in stats) if ((m = Scale(m, s, Math.Max(0d, 1d + q.Up))) is null) return null;
        }
        else if (q.Row.Kind != RigKind.Bodge)
        {
            // A fitted id can name any row, so the family is rechecked here and a row from another
            // family resolves to null.
            if (q.Row.Family != AnyFamily && !FamiliesOf(plain).Contains(q.Row.Family)) return null;
            // Every upside must exist on the module. Scale returns null for a missing stat, and
            // the whole rig then resolves to null.
            foreach (var s in q.Row.Up) if ((m = Scale(m, s, 1d + q.Up)) is null) return null;
            switch (q.Row.Cost)
            {
                // Repair cost is not a module stat. RepairFactor charges it from the fitted ids
                // instead.
                case "repair": break;
                // Wear is not a module stat either. Worn counts it down through the id's seconds.
                case "wear": break;
                case "draw": m = m with { DrawPu = m.DrawPu * (1d + q.Cost) }; break;
                case "mass": m = m with { MassTonnes = m.MassTonnes * (1d + q.Cost) }; break;
                // Scan cost takes points off concealment instead of a share. A cost of 0.2 lowers
                // it by 0.2.
                case "scan": m = m with { Concealment = m.Concealment - q.Cost }; break;
                // A stat cost scales that stat down. A cost of 0.2 multiplies it by 0.8.
                default: if ((m = Scale(m, q.Row.Cost, 1d - q.Cost)) is null) return null; break;
            }
        }
        return m with
        {
            // The rigged id is the module's Id, so two builds of a module never share a key.
            Id = id,
            Name = plain.Name + ", " + (q.Row.Kind switch
            {
                RigKind.Bodge => "bodged",
                RigKind.SelfHack => q.Band == 0 ? "hacked offline" : "self-hacked",
                _ => "rigged",
            }),
            BaseId = plain.BaseId ?? plain.Id,
        };
    }

    /// <summary>The stats a self-hack scales on a module: the upside of the overclock row of
    /// the first of its families that has one; null if none does.</summary>
    public IReadOnlyList<string> SelfHackStats(ModuleDef plain)
    {
        // Families are tried in FamiliesOf order, then rows in catalogue order, and the first
        // overclock row found wins.
        foreach (var f in FamiliesOf(plain))
            foreach (var r in Rows)
                if (r.Kind == RigKind.Overclock && r.Family == f) return r.Up;
        return null;
    }

    /// <summary>The fitted id of a self-hack of a module in a band, at the band's seconds;
    /// null without a self-hack row or for a band out of range.</summary>
    public string SelfHackId(string plainModule, int band)
    {
        // Only the first self-hack row in the catalogue is used.
        if (Rows.FirstOrDefault(r => r.Kind == RigKind.SelfHack) is not { } row) return null;
        if (band < 0 || band >= SelfHackUp.Length) return null;
        return RigId(plainModule, CodeOf(row, band), SelfHackSeconds[band]);
    }

    /// <summary>A pattern's upsides and cost as a phrase.</summary>
    public string Describe(RigPattern p)
    {
        if (p.Row.Kind == RigKind.Bodge) return "built from scrap";
        var bits = p.Row.Up.Select(s => $"+{p.Up * 100:0.#}% {StatWord(s)}");
        string what = p.Row.Cost switch
        {
            "wear" => "wears out with use",
            "draw" => $"+{p.Cost * 100:0.#}% power draw",
            "mass" => $"+{p.Cost * 100:0.#}% mass",
            "scan" => $"scans and customs read it {p.Cost * 100:0.#} points easier",
            "repair" => $"repairs cost {p.Cost * RepairScale * 100:0.#}% more",
            _ => $"−{p.Cost * 100:0.#}% {StatWord(p.Row.Cost)}",
        };
        return string.Join(", ", bits) + ", " + what;
    }

    /// <summary>A stat's name in prose.</summary>
    public static string StatWord(string stat) => stat switch { "rate" => "rate of fire", "capacity" => "shield capacity", "regen" => "shield recharge", "detection" => "detection range", "cut" => "cutting rate", "intake" => "intake rate", "reach" => "reach", "pull" => "pull", _ => stat };

    /// <summary>The repair cost factor of fitted modules: 1 plus each repair-cost rig's cost,
    /// scaled by the repair scale.</summary>
    public double RepairFactor(IEnumerable<string> fitted)
    {
        double f = 1d;
        // Each repair-cost rig adds Cost × RepairScale. Two rigs at cost 0.15 with scale 2 give 1
        // + 0.3 + 0.3 = 1.6.
        foreach (var id in fitted) if (IsRigged(id) && Pattern(id) is { } p && p.Row is { } r && r.Cost == "repair") f += p.Cost * RepairScale;
        return f;
    }

    /// <summary>A fitted module's cutting-rate factor from a rig that raises it; 1 otherwise.</summary>
    public double CutFactor(string id)
        => IsRigged(id) && Pattern(id) is { } p && p.Row.Up.Contains("cut") ? 1d + p.Up : 1d;

    /// <summary>Whether any fitted id is a rig that wears.</summary>
    public bool AnyWearing(IEnumerable<string> fitted)
        => fitted.Any(id => IsRigged(id) && Pattern(id) is { Wears: true });

    /// <summary>A weapon's wear factor off the wear stat, capped by the skill catalogue and
    /// floored at five percent; 1 for anything else or without skills.</summary>
    public static double WearFactor(ModuleDef plain, SkillSet skills)
    {
        if (plain.Type.Kind != ModuleKind.Weapon || skills is null) return 1d;
        double factor = skills.Stat(WeaponWearStat);
        // The cap limits the size and keeps the sign. With a cap of 0.5, a stat of -0.8 becomes
        // -0.5.
        if (skills.Catalog.CapOf(WeaponWearStat) is { } cap && Math.Abs(factor) > cap.Cap) factor = Math.Sign(factor) * cap.Cap;
        // The floor keeps the factor positive. A stat of -0.99 gives 0.05, so wear never stops or
        // runs backwards.
        return Math.Max(0.05, 1d + factor);
    }

    /// <summary>A fitted id with `seconds × factor` of running taken off it (a self-hack at
    /// factor 1): the rig with what is left, the plain id once a self-hack runs out, the burnt
    /// id once any other rig does; any other id unchanged.</summary>
    public string Worn(string id, double seconds, double factor)
    {
        // Non-positive seconds, an unreadable id and a non-wearing rig all come back unchanged.
        if (seconds <= 0 || Pattern(id) is not { } p || !p.Wears) return id;
        // A self-hack always runs on the clock, whatever the weapon's wear skill.
        if (p.Row.Kind == RigKind.SelfHack) factor = 1d;
        // The 1e-9 stops float noise from rounding a whole second up. For 100 s left with 30 s run
        // at factor 1.5, 100 - 45 gives 55.
        int left = (int)Math.Ceiling(p.SecondsLeft - seconds * factor - 1e-9);
        // An expired self-hack returns the plain module. Any other expired wearing rig becomes the
        // burnt unit.
        return left > 0 ? RigId(p.Plain, CodeOf(p.Row, p.Band), left) : p.Row.Kind == RigKind.SelfHack ? p.Plain : BurntId(p.Plain);
    }

    /// <summary>The least wear-adjusted seconds left among the fitted wearing rigs; null if
    /// none wears.</summary>
    public double? FirstBurnout(IEnumerable<string> fitted, Func<string, ModuleDef> plainOf, SkillSet skills)
    {
        double? least = null;
        // Seconds left are divided by the wear factor to give running time. 3600 s left at factor
        // 2 burns out after 1800 s.
        foreach (var id in fitted) if (IsRigged(id) && Pattern(id) is { } p && p.Wears && plainOf(p.Plain) is { } plain) { double r = p.SecondsLeft / WearFactor(plain, skills); least = least is { } v ? Math.Min(v, r) : r; }
        return least;
    }

    /// <summary>The hours an overclock runs on these skills: the master hours at master rank 3,
    /// else the overclock hours of the highest rank reached.</summary>
    public double OverclockHoursFor(SkillSet skills)
    {
        // Master rigger rank 3 overrides the jury-rigging table completely.
        if ((skills?.LiveRank(MasterRiggerId) ?? 0) >= 3)
            return MasterHours;
        int rank = skills?.LiveRank(JuryRiggingId) ?? 0;
        // The first entry is the floor even below its rank. The 10 h fallback only matters for an
        // empty table, which From refuses.
        double hours = OverclockHours.Count > 0 ? OverclockHours[0].Hours : 10d;
        // The last entry reached wins, so the table must run in ascending rank. On the defaults,
        // rank 4 gives 10 h and rank 5 gives 15 h.
        foreach (var (at, h) in OverclockHours) if (rank >= at) hours = h;
        return hours;
    }

    /// <summary>
    /// Rank 0 and rank 1 both read entry 0, and ranks past the table read the last entry. The
    /// default rank 2 gives 30 h.
    /// </summary>
    public double BodgeHoursFor(SkillSet skills)
        => BodgeHours[Math.Clamp((skills?.LiveRank(CheapSubstitutesId) ?? 0) - 1, 0, BodgeHours.Count - 1)];

    public double BodgeShareFor(SkillSet skills)
        => BodgeShares[Math.Clamp((skills?.LiveRank(CheapSubstitutesId) ?? 0) - 1, 0, BodgeShares.Count - 1)];

    /// <summary>A wearing rig that is not a self-hack, restamped with full hours under the
    /// rigger's ranks — bodge hours for a bodge, overclock hours otherwise; any other item
    /// unchanged.</summary>
    public string Stamp(string item, SkillSet skills)
        => Pattern(item) is not { } p || !p.Wears || p.Row.Kind == RigKind.SelfHack ? item
        : RigId(p.Plain, CodeOf(p.Row, p.Band), (int)Math.Round((p.Row.Kind == RigKind.Bodge ? BodgeHoursFor(skills) : OverclockHoursFor(skills)) * 3600d));

    /// <summary>The credits a rig/re-rig job costs: the credit share of the module's value,
    /// times the re-rig share for a re-rig by a master rigger of rank 2 or more.</summary>
    public long Credits(string recipe, SkillSet skills)
    {
        bool rerig = recipe.StartsWith(RerigPrefix, StringComparison.Ordinal);
        if (!rerig && !recipe.StartsWith(RigPrefix, StringComparison.Ordinal)) return 0;
        int hash = recipe.IndexOf('#');
        int start = rerig ? RerigPrefix.Length : RigPrefix.Length;
        // An empty module part or an unknown module makes the job free.
        if (hash <= start || Modules.Find(Long(recipe[start..hash])) is not { } plain) return 0;
        // Only a re-rig by a master rigger of rank 2 or more is discounted. A first rig always
        // pays the full share.
        double rerigShare = rerig && (skills?.LiveRank(MasterRiggerId) ?? 0) >= 2 ? RerigShare : 1d;
        // The share is rounded half away from zero. A value of 1010 at share 0.25 gives 252.5,
        // charged as 253.
        return (long)Math.Round(Shipyards.ModuleValue(plain) * CreditShare * rerigShare, MidpointRounding.AwayFromZero);
    }

    /// <summary>The inputs a job demands on this rigger's ranks: a re-rig by a master rigger of
    /// rank 2 or more takes its scrap at the re-rig share; a bodge takes its bodge inputs.
    /// Null when the recipe's own inputs stand.</summary>
    public IReadOnlyList<(string Id, double Amount)> Inputs(RecipeDef recipe, CraftingCatalog catalog, SkillSet skills)
    {
        if (recipe.Id.StartsWith(RerigPrefix, StringComparison.Ordinal)
            && (skills?.LiveRank(MasterRiggerId) ?? 0) >= 2)
            return recipe.Inputs.Select(i => (i.Item, i.Qty * (i.Item == Scrap ? RerigShare : 1d))).ToArray();
        if (recipe.Id.StartsWith(BodgePrefix, StringComparison.Ordinal)
            && catalog.Recipe(recipe.Id[BodgePrefix.Length..]) is { } plain)
            return BodgeInputs(plain, catalog, BodgeShareFor(skills));
        return null;
    }

    /// <summary>The bodge job's inputs: each input cut by the share, the share's tonnage added
    /// as scrap, the lines ordered by id.</summary>
    private static IReadOnlyList<(string Id, double Amount)> BodgeInputs(RecipeDef plain, CraftingCatalog catalog, double share)
    {
        // The share of the plain inputs' tonnage comes back as scrap. For 4 units at 0.5 t plus 2
        // scrap at 1 t with a share of 0.25, that is 4 t × 0.25 = 1 t.
        double value = plain.Inputs.Sum(i => i.Qty * catalog.UnitTonnes(i.Item)) * share;
        // Rounded to 4 places. Lines cut to zero are dropped, so a share of 1 leaves scrap only.
        var kept = plain.Inputs.Select(i => (i.Item, Math.Round(i.Qty * (1d - share), 4))).Where(l => l.Item2 > 0).ToList();
        double tonnes = Math.Round(value, 4);
        int scrap = kept.FindIndex(l => l.Item == Scrap);
        // Existing scrap is merged rather than listed twice. In the example, 1.5 kept scrap plus 1
        // t gives 2.5.
        if (scrap >= 0) kept[scrap] = (Scrap, kept[scrap].Item2 + tonnes); else kept.Add((Scrap, tonnes));
        // Sorted by ordinal id so the line order never depends on the recipe's input order.
        return kept.OrderBy(l => l.Item, StringComparer.Ordinal).ToArray();
    }

    /// <summary>The tech tier of a module: the tier of the recipe that builds it, else its own
    /// tier, at least 1.</summary>
    private static int TierOf(ModuleDef plain, CraftingCatalog catalog)
        => catalog.Recipes.FirstOrDefault(r => r.Module && !r.Recycle && r.Outputs.Count == 1 && r.Outputs[0].Item == plain.Id)?.Tier
           ?? Math.Max(1, ModuleTier.Of(plain));

    /// <summary>The generated recipe for an unrig, bodge, rig or re-rig job id; null for any
    /// other id or one that cannot be built.</summary>
    public RecipeDef RecipeFor(CraftingCatalog catalog, string id)
    {
        if (id.StartsWith(UnrigPrefix, StringComparison.Ordinal))
        {
            // An unrig takes the burnt unit of the module named after the prefix.
            string burnt = BurntPrefix + id[UnrigPrefix.Length..];
            if (Modules.Find(burnt) is not { } plain) return null;
            return new RecipeDef(id, $"Break down {plain.Name}", "workshop", 0, 60, true, false,
                new[] { (burnt, 1d) }, new[] { (Scrap, Math.Max(0.01, Math.Round(plain.MassTonnes * BurntScrapShare, 4))) });
        }
        if (id.StartsWith(BodgePrefix, StringComparison.Ordinal))
        {
            // A bodge: the plain module's recipe on the bodge's inputs, made at the rigshop.
            if (catalog.Recipe(id[BodgePrefix.Length..]) is not { } plain || !plain.Module || plain.Recycle || plain.Original || plain.Kit || plain.Hull != "" || plain.Id.StartsWith(BodgePrefix, StringComparison.Ordinal)
                || plain.Outputs.Count != 1 || plain.Outputs[0].Qty != 1d || Modules.Find(plain.Outputs[0].Item) is not { } outPlain || NeverRigged(outPlain).Length > 0) return null;
            // The product is the bodged module's fitted id.
            return plain with { Id = id, Name = "Bodge " + outPlain.Name, Facility = Facility, Skill = CheapSubstitutesId, SkillRank = 1, Starter = true,
                Inputs = BodgeInputs(plain, catalog, BodgeShares[0]), Outputs = new[] { (RigId(outPlain.Id, BodgeCode, (int)Math.Round(BodgeHours[0] * 3600d)), 1d) } };
        }
        var reRig = id.StartsWith(RerigPrefix, StringComparison.Ordinal);
        if (!reRig && !id.StartsWith(RigPrefix, StringComparison.Ordinal)) return null;
        int hash = id.IndexOf('#');
        int start = reRig ? RerigPrefix.Length : RigPrefix.Length;
        // A job id ends at the row code. A dot after the '#' marks a fitted id with seconds, not a
        // job.
        if (hash <= start || id.IndexOf('.', hash) >= 0) return null;
        string plainId = Long(id[start..hash]), catId = id[(hash + 1)..];
        // The catalogue module's own id must match the requested id exactly.
        if (Modules.Find(plainId) is not { } module || module.Id != plainId || NeverRigged(module).Length > 0) return null;
        var onRow = Row(catId);
        // Overclocks get the lowest-rank hours because Pattern needs seconds on a wearing rig.
        // Every other row gets 0. A self-hack code therefore fails Pattern here.
        string stamped = RigId(plainId, catId, onRow is { Kind: RigKind.Overclock } ? (int)Math.Round(OverclockHoursFor(null) * 3600d) : 0);
        if (Pattern(stamped) is not { Row.Kind: not RigKind.Bodge } p) return null;
        // Resolving here refuses rows whose stats the module lacks.
        if (Resolve(stamped, Modules.Find) is null) return null;
        // Only trade-offs reach the default arm, and Pattern guarantees their band is in
        // 1..Bands.Count.
        var (skill, rank) = p.Row.Kind switch { RigKind.Master => (MasterRiggerId, 1), RigKind.Overclock => (JuryRiggingId, OverclockRank), _ => (JuryRiggingId, Bands[p.Band - 1].Rank) };
        var seu = HullCatalog.Seu(module.Type.Size);
        return new RecipeDef(id, $"{(reRig ? "Re-rig" : "Rig")} {module.Name}: {p.Row.Name}",
            Facility, TierOf(module, catalog), SecondsPerSeu * seu, true, false,
            new[] { (reRig ? BurntId(plainId) : plainId, 1d), (Scrap, Math.Round(ScrapPerSeu * seu, 4)) },
            new[] { (stamped, 1d) }) { Skill = skill, SkillRank = rank };
    }

    /// <summary>The job id of a rig/re-rig of a plain module with a row and a band.</summary>
    public static string JobId(string plain, RigRow row, int band, bool rerig)
        => (rerig ? RerigPrefix : RigPrefix) + Short(plain) + "#" + CodeOf(row, band);

    /// <summary>The band a rigger qualifies for: the last of the catalogue's bands whose rank
    /// it reaches, counted from 1; 0 for none.</summary>
    public int BandFor(SkillSet skills)
    {
        int rank = skills?.LiveRank(JuryRiggingId) ?? 0, band = 0;
        // On the default bands, rank 0 gives 0, ranks 1 to 3 give band 1 and rank 4 or more gives
        // band 2.
        for (int i = 0; i < Bands.Count; i++) if (rank >= Bands[i].Rank) band = i + 1;
        return band;
    }

    /// <summary>Builds the rigs from the decoded catalogue, checking every row and table;
    /// throws a FormatException on a bad one.</summary>
    internal static RigsDef From(Model m)
    {
        // A missing catalogue gives Empty, which has no rows, so nothing can be rigged.
        if (m is null) return Empty;
        var rows = new List<RigRow>();
        var byCode = new Dictionary<string, RigRow>(StringComparer.Ordinal);
        foreach (var x in m.Rows)
        {
            // Codes must not end in a digit because Pattern reads a trailing digit as a band. The
            // bodge code is reserved.
            if (string.IsNullOrWhiteSpace(x.Code) || x.Code.Length > 6 || x.Code == BodgeCode
                || !char.IsDigit(x.Code[^1]) is false || !x.Code.All(char.IsAsciiLetterLower))
                throw new FormatException($"Rig row {x.Code}: a code is 1-6 lower-case letters.");
            // Bodge is never a catalogue kind; it has only the built-in BodgeRow.
            if (!Enum.TryParse<RigKind>(x.Kind, true, out var kind) || kind == RigKind.Bodge)
                throw new FormatException($"Rig row {x.Code}: bad kind {x.Kind}.");
            // A master row raises two stats and a self-hack raises none (it borrows an overclock
            // row's through SelfHackStats). Every other kind raises one.
            if (x.Up.Count != (kind == RigKind.Master ? 2 : kind == RigKind.SelfHack ? 0 : 1)
                || x.Up.Any(s => !Stats.Contains(s))) throw new FormatException($"Rig row {x.Code}: bad upside.");
            // Overclock and self-hack rows always wear, whatever cost the data gives.
            string cost = kind == RigKind.Overclock || kind == RigKind.SelfHack ? "wear" : x.Cost;
            // Only those two kinds may wear, and a row may not charge a stat it raises.
            if (!Stats.Contains(cost) && !Prices.Contains(cost)
                || (kind != RigKind.Overclock && kind != RigKind.SelfHack && cost == "wear") || x.Up.Contains(cost))
                throw new FormatException($"Rig row {x.Code}: bad cost {x.Cost}.");
            // A self-hack row must be of family "any" so SelfHackId can serve every module.
            if (kind == RigKind.SelfHack && x.Family != AnyFamily)
                throw new FormatException($"Rig row {x.Code}: a self-hack row is of family {AnyFamily}.");
            if (string.IsNullOrWhiteSpace(x.Family) || string.IsNullOrWhiteSpace(x.Name))
                throw new FormatException($"Rig row {x.Code}: needs a family and a name.");
            var row = new RigRow(x.Code, x.Family, x.Name, kind, x.Up, cost);
            // Duplicate codes are refused so Row is unambiguous.
            if (!byCode.TryAdd(row.Code, row)) throw new FormatException($"Rig row {x.Code}: two rows.");
            rows.Add(row);
        }
        // Each band's cost must be at least 1.33 times its upside, with 1e-9 for float error. An
        // upside of 0.15 needs 0.1995 or more, so 0.20 passes.
        if (m.Bands.Count == 0 || m.Bands.Any(b => b.Up <= 0 || b.Cost < b.Up * 1.33 - 1e-9 || b.Rank < 1))
            throw new FormatException("Rigs: every band pays at least 1.33x its upside.");
        // A master raises two stats, so its cost must be at least 2 × up × 1.25. An upside of 0.08
        // needs 0.20, which the tolerance lets pass exactly.
        if (m.Master.Up <= 0 || m.Master.Cost < 2d * m.Master.Up * 1.25 - 1e-9) throw new FormatException("Rigs: the master band's price is too small.");
        // BodgeHoursFor and BodgeShareFor clamp into these tables and cannot work on empty ones.
        if (m.BodgeShares.Count == 0 || m.BodgeShares.Count != m.BodgeHours.Count || m.OverclockHours.Count == 0)
            throw new FormatException("Rigs: bodge and overclock tables.");
        return new RigsDef
        {
            Rows = rows, _byCode = byCode,
            Bands = m.Bands.Select(b => (b.Rank, b.Up, b.Cost)).ToArray(),
            MasterUp = m.Master.Up, MasterCost = m.Master.Cost,
            OverclockRank = m.Overclock.Rank, OverclockUp = m.Overclock.Up,
            OverclockHours = m.OverclockHours.Select(h => (h.Rank, h.Hours)).ToArray(),
            MasterHours = m.MasterHours, BodgeShares = m.BodgeShares,
            BodgeHours = m.BodgeHours, RepairScale = m.RepairScale,
            SecondsPerSeu = m.Job.SecondsPerSeu, ScrapPerSeu = m.Job.ScrapPerSeu,
            CreditShare = m.Job.CreditShare, RerigShare = m.Job.RerigShare, BurntScrapShare = m.BurntScrapShare,
        };
    }

    /// <summary>The decoded catalogue — what the loader deserialises and <see cref="From"/> checks.</summary>
    public sealed class Model
    {
        public string Comment { get; set; }
        public List<BandModel> Bands { get; set; } = new();
        public BandModel Master { get; set; } = new();
        public BandModel Overclock { get; set; } = new();
        public List<HoursModel> OverclockHours { get; set; } = new();
        public double MasterHours { get; set; }
        public List<double> BodgeShares { get; set; } = new();
        public List<double> BodgeHours { get; set; } = new();
        public double RepairScale { get; set; } = 2d;
        public double BurntScrapShare { get; set; } = 0.3;
        public JobModel Job { get; set; } = new();
        public List<RowModel> Rows { get; set; } = new();
    }

    public sealed class BandModel
    {
        public int Rank { get; set; }
        public double Up { get; set; }
        public double Cost { get; set; }
    }

    public sealed class HoursModel
    {
        public int Rank { get; set; }
        public double Hours { get; set; }
    }

    public sealed class JobModel
    {
        public double SecondsPerSeu { get; set; } = 600d;
        public double ScrapPerSeu { get; set; } = 2d;
        /// <summary>
        /// A catalogue without a job block uses 0.10 here, not the 0.25 a RigsDef defaults to.
        /// </summary>
        public double CreditShare { get; set; } = 0.10;
        public double RerigShare { get; set; } = 0.5;
    }

    public sealed class RowModel
    {
        public string Code { get; set; } = "";
        public string Family { get; set; } = "";
        public string Name { get; set; } = "";
        public string Kind { get; set; } = "";
        public List<string> Up { get; set; } = new();
        public string Cost { get; set; } = "";
    }
}
