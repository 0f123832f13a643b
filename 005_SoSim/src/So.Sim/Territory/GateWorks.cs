namespace So.Sim.Territory;

/// <summary>A gate is built in four equal stages. Each stage needs its share of the bill in
/// stock and its labour-seconds before the next one starts. A tier line (an empty item)
/// builds with <b>any</b> item of the line's tier.</summary>
public static class GateWorks
{
    /// <summary>The credit bill of a build, before any leg surcharge.</summary>
    public const long EndCredits = 29_400_000;
    /// <summary>The item key under which credits are deposited.</summary>
    public const string Credits = "credits";

    /// <summary>One stage's share of the bill; every stage is equal.</summary>
    public const double StageShare = 0.25;
    /// <summary>
    /// StageShare must stay equal to one over this.
    /// </summary>
    public const int Stages = 4;
    /// <summary>Base labour-seconds for the whole build, three weeks: a build is real time,
    /// not a turn.</summary>
    public const double BuildSeconds = 21 * 24 * 60 * 60;
    public const int PlayerProjects = 1, AllianceProjects = 2;
    /// <summary>A claim costs a fifth of every line of the bill.</summary>
    public const double ClaimShare = 0.20;
    /// <summary>A full restore costs a tenth of every line and takes three days.</summary>
    public const double RestoreShare = 0.10;
    public const double RestoreSeconds = 3 * 24 * 60 * 60;

    /// <summary>An established gate's hull and shield caps.</summary>
    public const double GateHp = 80_000, GateShield = 40_000;
    /// <summary>An established gate's shield comes back at this share of its cap a minute,
    /// once nothing has hit it for the quiet time.</summary>
    public const double ShieldRegenPerMinute = 0.01;
    public const double ShieldQuietSeconds = 5 * 60;
    /// <summary>Under attack a build stops; without a blow for this long it runs again.</summary>
    public const double AttackPauseSeconds = 60;

    /// <summary>A razed site gives back 60% of every delivery as salvage.</summary>
    public const double SiteSalvageShare = 0.60;
    /// <summary>A wreck from tier 3 up gives back 40% of its hull bill.</summary>
    public const double WreckShare = 0.40;
    public const int WreckFromTier = 3;

    /// <summary>The stage names and the full bill at material factor 1.</summary>
    public static readonly string[] StageNames = { "Frame", "Ring", "Throat", "Tuning" };
    /// <summary>
    /// An empty item marks a tier line, filled by any item of that tier.
    /// </summary>
    public static readonly GateLine[] BaseBill =
    {
        new("mat.hull_steel", 0, 10000), new("mat.steel", 0, 10000), new("mat.titanium_bar", 0, 6000),
        new("mat.iridium_bar", 0, 600),
        new("", 3, 80), new("", 4, 120),
    };
    /// <summary>Gate Engineering takes 10% off the materials at level 4 and 20% at level 5.</summary>
    public static double MaterialFactor(int gateEngineering) => gateEngineering >= 5 ? 0.8 : gateEngineering >= 4 ? 0.9 : 1.0;
    /// <summary>
    /// Quantities are rounded to three decimals.
    /// </summary>
    public static IReadOnlyList<GateLine> Bill(double materialFactor) =>
        BaseBill.Select(l => l with { Quantity = Math.Round(l.Quantity * materialFactor, 3) }).ToArray();

    /// <summary>One stage's bill: a quarter of every line.</summary>
    public static IReadOnlyList<GateLine> StageLines(double materialFactor) =>
        BaseBill.Select(l => l with { Quantity = Math.Round(l.Quantity * materialFactor * StageShare, 3) }).ToArray();

    /// <summary>A build with a credit bill adds a quarter of it to each stage.</summary>
    public static IReadOnlyList<GateLine> StageLines(GateBuild b) =>
        b.CreditBill > 0
        ? [.. StageLines(b.MaterialFactor), new GateLine(Credits, 0, b.CreditBill * StageShare)]
        : StageLines(b.MaterialFactor);

    /// <summary>Orbital Construction from level 2 takes 10% off the labour.</summary>
    public static double TimeFactor(int orbitalConstruction) => orbitalConstruction >= 2 ? 0.9 : 1.0;

    /// <summary>
    /// Extra leg seconds are added before the quarter, so they spread over all stages. With no
    /// extra and time factor 0.9: 1,814,400 × 0.9 / 4 = 408,240 seconds a stage.
    /// </summary>
    public static double StageSecondsFor(GateBuild b) => (BuildSeconds * b.TimeFactor + b.ExtraSeconds) * StageShare;

    /// <summary>A claim's bill: a fifth of every line.</summary>
    public static IReadOnlyList<GateLine> ClaimBill(double materialFactor) =>
        BaseBill.Select(l => l with { Quantity = Math.Round(l.Quantity * materialFactor * ClaimShare, 3) }).ToArray();
    /// <summary>A restore's bill: a tenth of every line, scaled by how broken the gate is.</summary>
    public static IReadOnlyList<GateLine> RestoreBill(double materialFactor, double fraction = 1) =>
        BaseBill.Select(l => l with { Quantity = Math.Round(l.Quantity * materialFactor * RestoreShare * Math.Clamp(fraction, 0, 1), 3) }).ToArray();
    /// <summary>A site's hull by finished stage: 20,000 at first, rising to 60,000 from the
    /// third stage on.</summary>
    public static double SiteHp(int stage) => 20_000 + 40_000 * Math.Clamp(stage, 0, Stages - 1) / (double)(Stages - 1);

    /// <summary>
    /// Only whether the whole list could be paid, not what.
    /// </summary>
    public static bool Has(IReadOnlyDictionary<string, double> stock, IReadOnlyList<GateLine> lines) => Take(stock, lines) != null;
    /// <summary>What would be paid now, per item, or nothing if the stock cannot cover it:
    /// a tier line resolves over every item of the tier held (TierLines.Resolve), a plain line
    /// by its own item.</summary>
    public static IReadOnlyList<(string Item, double Quantity)>? Take(IReadOnlyDictionary<string, double> stock, IReadOnlyList<GateLine> lines)
    {
        var u = new List<(string, double)>();
        foreach (var l in lines)
        {
            if (l.Tier > 0)
            {
                // A tier line is met across every held item of its tier; a null result fails the
                // whole take.
                var r = Crafting.TierLines.Resolve(l.Tier, l.Quantity, i => stock.GetValueOrDefault(i, 0));
                if (r == null) return null;
                u.AddRange(r);
            }
            else
            {
                // The tolerance lets stock that matches a rounded quantity pass.
                if (stock.GetValueOrDefault(l.Item, 0) < l.Quantity - 1e-9) return null;
                u.Add((l.Item, l.Quantity));
            }
        }
        return u;
    }
    /// <summary>Whether an item is accepted against the base bill; the material factor
    /// changes the quantities, not the items.</summary>
    public static bool Accepts(string item, double materialFactor) => Accepts(item, BaseBill);
    /// <summary>Whether an item is accepted by a given set of lines.</summary>
    public static bool Accepts(string item, IReadOnlyList<GateLine> lines) =>
        lines.Any(l => l.Tier > 0 ? Crafting.TierLines.TierOf(item) == l.Tier : l.Item == item);
    public static GateBuild NewBuild(int gateEngineering, int orbitalConstruction) => new()
    {
        MaterialFactor = MaterialFactor(gateEngineering),
        TimeFactor = TimeFactor(orbitalConstruction),
    };

    /// <summary>A build across a leg with void jumps: the leg's surcharge on the materials
    /// and its extra seconds on the labour.</summary>
    public static GateBuild NewBuild(int gateEngineering, int orbitalConstruction, GateLeg? leg) =>
        leg is { VoidJumps: > 0 } g
        ? new() { MaterialFactor = MaterialFactor(gateEngineering) * g.Surcharge, TimeFactor = TimeFactor(orbitalConstruction), ExtraSeconds = g.ExtraSeconds }
        : NewBuild(gateEngineering, orbitalConstruction);
    /// <summary>
    /// A surcharge of 1.5 gives 44,100,000.
    /// </summary>
    public static long EndCreditsFor(GateLeg? leg) => (long)Math.Round(EndCredits * (leg?.Surcharge ?? 1.0));

    /// <summary>Deposits up to what the build still wants of an item; returns the build and
    /// the amount taken.</summary>
    public static (GateBuild, double) Deposit(GateBuild b, string item, double quantity, Guid who)
    {
        // Finished builds, non-positive or NaN quantities and unaccepted items take nothing.
        if (b.Stage >= Stages || !(quantity > 0) || !Accepts(b, item)) return (b, 0);
        // Only what is still wanted is taken; the caller keeps the rest.
        var take = Math.Min(quantity, Wanted(b, item));
        // A remainder below the tolerance counts as nothing and leaves the build unchanged.
        return take > 1e-9 ? (Record(b, item, take, who), take) : (b, 0);
    }

    /// <summary>Deposits against a given bill rather than the base one, at that bill's own
    /// quantities.</summary>
    public static (GateBuild, double) Deposit(GateBuild b, string item, double quantity, Guid who,
        IReadOnlyList<GateLine> lines)
    {
        // The lines carry their own quantities, so Wanted runs at factor 1.
        if (!(quantity > 0) || !Accepts(item, lines)) return (b, 0);
        var take = Math.Min(quantity, Wanted(b, item, lines, 1));
        return take > 1e-9 ? (Record(b, item, take, who), take) : (b, 0);
    }

    public static GateBuild Record(GateBuild b, string item, double take, Guid who)
    {
        // Stock is consumed by stages. Delivered only grows, and Wanted and site salvage read it.
        var s = new Dictionary<string, double>(b.Stock) { [item] = b.Stock.GetValueOrDefault(item) + take };
        var d = new Dictionary<string, double>(b.Delivered) { [item] = b.Delivered.GetValueOrDefault(item) + take };
        var log = b.Log.ToList();
        // One log entry per depositor and item; repeat deposits add to it in place.
        var i = log.FindIndex(c => c.Who == who && c.Item == item);
        if (i >= 0) log[i] = log[i] with { Quantity = log[i].Quantity + take };
        else log.Add(new(who, item, take));
        // Only the last 128 entries are kept.
        return b with { Stock = s, Delivered = d, Log = log.TakeLast(128).ToArray() };
    }

    /// <summary>What is still wanted of an item, at the build's material factor.</summary>
    public static double Wanted(GateBuild b, string item)
    {
        // Credits lie outside the base bill and count against the build's credit bill.
        if (item == Credits)
            return b.CreditBill <= 0 ? 0 : Math.Max(0, b.CreditBill - b.Delivered.GetValueOrDefault(Credits));
        return Wanted(b, item, BaseBill, b.MaterialFactor);
    }

    /// <summary>
    /// Credits are accepted only when the build has a credit bill.
    /// </summary>
    public static bool Accepts(GateBuild b, string item) =>
        item == Credits ? b.CreditBill > 0 : Accepts(item, BaseBill);
    /// <summary>One line counted against whichever requirement it has: a tier line counts
    /// every delivered item of its tier, a plain line its own item.</summary>
    public static double Wanted(GateBuild b, string item, IReadOnlyList<GateLine> lines, double factor)
    {
        foreach (var l in lines)
        {
            // Lines are checked in bill order and the first match decides, so in the base bill an
            // item matching a plain line never counts against a tier line.
            if (l.Tier > 0 ? Crafting.TierLines.TierOf(item) != l.Tier : l.Item != item) continue;
            var need = l.Quantity * factor;
            // A tier line counts every delivered item of its tier together. At factor 0.9, the
            // tier-3 line wants 72; with 50 of one tier-3 item and 10 of another delivered, 12
            // more of any tier-3 item are wanted.
            var got = l.Tier > 0 ? b.Delivered.Where(kv => Crafting.TierLines.TierOf(kv.Key) == l.Tier).Sum(kv => kv.Value)
                                 : b.Delivered.GetValueOrDefault(item);
            return Math.Max(0, need - got);
        }
        // An item no line matches is wanted at zero.
        return 0;
    }

    /// <summary>Build stages off the site's stock; a stage starts only with its line complete.</summary>
    public static GateBuild Advance(GateBuild b, double seconds, double now)
    {
        if (b.Stage >= Stages || !(seconds > 0) || !double.IsFinite(seconds)) return b;
        // Within a minute of the last blow the build makes no progress, and the seconds passed in
        // are spent, not banked.
        if (now - b.LastHit < AttackPauseSeconds) return b;
        var st = b.Stage; var sec = b.StageSeconds;
        var stock = b.Stock;
        var stageLines = StageLines(b);
        var need = StageSecondsFor(b);
        var left = seconds;
        while (left > 0 && st < Stages)
        {
            // A stage gains labour only while its whole share of the bill is in stock. The stock
            // is taken only when the stage completes, so stock that runs short mid-call stops the
            // loop and the remaining seconds are dropped.
            var take = Take(stock, stageLines);
            if (take == null) break;
            // Seconds beyond the current stage carry into the next one within the same call.
            var step = Math.Min(left, need - sec);
            sec += step; left -= step;
            // The tolerance keeps float drift from leaving a stage a hair short of done.
            if (sec < need - 1e-6) break;
            // Copied before subtracting, so the caller's build keeps its stock.
            stock = new Dictionary<string, double>(stock);
            foreach (var (i, q) in take)
                stock[i] = Math.Max(0, stock.GetValueOrDefault(i) - q);
            st++; sec = 0;
        }
        // Returns the same instance when neither stage nor seconds moved.
        return st != b.Stage || sec != b.StageSeconds ? b with { Stage = st, StageSeconds = sec, Stock = stock } : b;
    }

    public static bool Finished(GateBuild b) => b.Stage >= Stages;

    /// <summary>At most one project per player and, inside an alliance, two per alliance.</summary>
    public static bool UnderCap(int playerProjects, int sideProjects, bool inAlliance) =>
        playerProjects < PlayerProjects && (!inAlliance || sideProjects < AllianceProjects);

    /// <summary>The caps: a site's hull from its stage and no shield, an established gate's
    /// full hull and shield.</summary>
    public static double MaxHp(Jumpgate g) => g.Build is { } b ? SiteHp(b.Stage) : GateHp;
    /// <summary>
    /// A site has no shield.
    /// </summary>
    public static double MaxShield(Jumpgate g) => g.Build == null ? GateShield : 0;
    public static double Hp(Jumpgate g) => Math.Max(0, MaxHp(g) - g.Damage);
    public static double Shield(Jumpgate g) => Math.Max(0, MaxShield(g) - g.ShieldDamage);

    /// <summary>One blow at a gate: a standing star fort takes it whole, otherwise the living
    /// defences absorb it in turn, then the shield, then the hull. A site has no shield, so
    /// every blow past the defences lands on its hull. A site brought to zero hull is
    /// destroyed; an established gate brought to zero hull becomes damaged.</summary>
    public readonly record
        struct Hit(Jumpgate Gate, DefenceUnit[] Defences, bool Destroyed, bool BecameDamaged);

    public static Hit Damage(Jumpgate g, DefenceUnit[] defences, double damage, double now)
    {
        // A non-positive or NaN blow, or one at an abandoned gate, changes nothing.
        if (!(damage > 0) || g.Abandoned) return new(g, defences, false, false);
        // Copied so the caller's defence array is left as it was.
        var def = defences.ToArray();
        var left = damage;
        if (StarForts.Stands(def))   // a standing star fort takes the whole blow, as in a siege
        {
            (def, _) = TerritoryRules.Siege(def, left);
            // Nothing passes the fort to the other defences, the shield or the hull.
            left = 0;
        }
        // Living defences absorb in array order; dead ones are skipped.
        for (var i = 0; i < def.Length && left > 0; i++)
            if (def[i].Alive)
            {
                var s = Math.Min(def[i].Hp, left);
                def[i] = def[i] with { Hp = def[i].Hp - s };
                left -= s;
            }
        var shield = g.ShieldDamage;
        if (left > 0 && MaxShield(g) > 0)
        {
            var s = Math.Min(Shield(g), left);
            shield += s; left -= s;
        }

        // Read before the new damage is added, so an established gate already at zero hull does
        // not report becoming damaged again.
        var wasSunk = g.Build is null && Hp(g) <= 0;   // already at zero before this blow
        // Damage may exceed the hull cap; Hp clamps at zero, and RestoreFraction caps at one.
        var hurt = g.Damage + left;
        var after = g with { Damage = hurt, ShieldDamage = shield, LastHit = now };
        // The site also records the blow, which pauses Advance for the attack pause.
        after.Build = g.Build is { } site ? site with { LastHit = now } : null;
        var damaged = Hp(after) <= 0;
        return new(after, def,
            Destroyed: damaged && g.Build is not null,
            BecameDamaged: damaged && g.Build is null && !wasSunk);
    }

    /// <summary>An established gate's shield creeps back while nobody is attacking: a share
    /// of the cap per minute, once the quiet time has passed. Sites do not regenerate.</summary>
    public static Jumpgate Regen(Jumpgate g, double now, double seconds = 60) =>
        g.Build is null && g.ShieldDamage > 0 && now - g.LastHit >= ShieldQuietSeconds
        ? g with { ShieldDamage = Math.Max(0, g.ShieldDamage - GateShield * ShieldRegenPerMinute * seconds / 60) }
        : g;

    /// <summary>An established gate whose hull is down to nothing.</summary>
    public static bool IsDamaged(Jumpgate g) => g.Build is null && Hp(g) <= 0;
    /// <summary>
    /// At least a tenth, at most the whole. Damage 20,000 gives 0.25, an 18-hour restore. Damage
    /// 4,000 would give 0.05 and is raised to 0.1. A site gives zero.
    /// </summary>
    public static double RestoreFraction(Jumpgate g) => g.Build is null
        ? Math.Clamp(g.Damage / GateHp, RestoreShare, 1) : 0;
    /// <summary>Starts restoring an established gate: three days for a fully broken one,
    /// scaled by how broken it is; needs Gate Engineering 2.</summary>
    public static (Jumpgate, GateWorkRefusal) StartRestore(Jumpgate g, int gateEngineering, double now)
    {
        if (g.Build is not null || g.Abandoned) return (g, GateWorkRefusal.NoGate);
        if (gateEngineering < 2) return (g, GateWorkRefusal.NotEngineered);
        if (g.Damage <= 0) return (g, GateWorkRefusal.NoDamage);
        // A restore already running is refused; zero means none is set.
        if (g.RestoreEnds > now) return (g, GateWorkRefusal.Busy);
        return (g with { RestoreEnds = now + RestoreSeconds * RestoreFraction(g) }, GateWorkRefusal.Done);
    }
    /// <summary>
    /// Clears the hull damage wholly; shield damage is left to Regen.
    /// </summary>
    public static Jumpgate FinishRestore(Jumpgate g, double now) =>
        g.RestoreEnds > 0 && now >= g.RestoreEnds ? g with { Damage = 0, RestoreEnds = 0 } : g;

    /// <summary>Salvage pieces: a share of every line, cut into pieces of about an eighth,
    /// none heavier than the given tonnes, each with its weight.</summary>
    public static IReadOnlyList<(string Item, double Quantity, double Tonnes)> SalvageChunks(
        IEnumerable<(string Item, double Quantity)> lines, double share, double maxPieceTonnes = double.PositiveInfinity)
    {
        var o = new List<(string, double, double)>();
        // Ordinal order keeps the pieces in the same order on every run.
        foreach (var (item, q0) in lines.OrderBy(l => l.Item, StringComparer.Ordinal))
        {
            var q = Math.Round(q0 * share, 3);
            if (q <= 1e-6) continue;
            var unit = Crafting.CraftingCatalog.Default.UnitTonnes(item);
            // About an eighth of the amount, at least 0.001, and no heavier than the tonne limit.
            // For 100 units at 2 tonnes with a 20-tonne limit, the pieces are 10 units.
            var span = Math.Min(Math.Max(q / 8, 1e-3), maxPieceTonnes / Math.Max(unit, 1e-6));
            for (var left = q; left > 1e-6;)
            {
                // Rounding can yield zero; the break stops an endless loop.
                var take = Math.Round(Math.Min(span, left), 3);
                if (take <= 0) break;
                o.Add((item, take, Math.Round(take * unit, 3)));
                left -= take;
            }
        }
        return o;
    }
    /// <summary>
    /// Anything in Delivered is salvaged at 60%, credits included.
    /// </summary>
    public static IReadOnlyList<(string Item, double Quantity, double Tonnes)> SiteSalvage(GateBuild b) =>
        SalvageChunks(b.Delivered.Select(kv => (kv.Key, kv.Value)), SiteSalvageShare);

    /// <summary>The hull bill a wreck of a tier stands for: iridium bars and raw tier-3
    /// material, scaled by class; nothing below tier 3 or above tier 6.</summary>
    public static (double Bars, double Plates)? HullBill(int tier, double classK) => tier switch
    {
        3 => (80 * classK, 0),
        4 => (250 * classK, 24 * classK),
        5 => (900 * classK, 160 * classK),
        6 => (3500 * classK, 640 * classK),
        _ => null,
    };
    public static IReadOnlyList<(string Item, double Quantity, double Tonnes)> WreckRecovery(int tier, double classK)
    {
        // Tiers below 3 or above 6 give nothing.
        if (tier < WreckFromTier || HullBill(tier, classK) is not var (bars, plates))
            return Array.Empty<(string, double, double)>();
        var lines = new List<(string, double)> { ("mat.iridium_bar", bars) };
        // Plates become the first raw tier-3 item; with none, they are dropped.
        if (plates > 0 && Crafting.TierLines.RawOf(3).FirstOrDefault() is { } raw) lines.Add((raw, plates));
        // Tier 4 at class 1 gives 100 bars and 9.6 plates.
        return SalvageChunks(lines, WreckShare, double.PositiveInfinity);
    }

    /// <summary>One leg's toll under a standing schedule: the base toll the policy holds,
    /// scaled by the caller's class share, divided across the escorts it keeps.</summary>
    public static double Toll(double baseToll, TollSchedule schedule, TollClass c, bool hunterOnContract, int escorts) =>
        Jumpgates.Toll(Math.Max(0, baseToll) * schedule.Share(c, hunterOnContract), escorts);

    /// <summary>The default toll for a leg: the NPC default (Jumpgates.NpcDefaultToll) over
    /// the jumps saved, at most one and a half times the leg.</summary>
    public static long DefaultToll(int jumpsSaved, int leg) =>
        (long)Jumpgates.NpcDefaultToll(0, (int)Math.Min(Math.Max(1, jumpsSaved), Math.Max(1, leg) * 1.5));

    // ---- the toll policy ----

    /// <summary>Who a jump through a gate counts as for its toll.</summary>
    public enum TollClass : byte { Owner, Officer, Member, Ally, Stranger, Citizen }

    /// <summary>What a gate asks per caller class, in percent of the base toll: the owner
    /// goes free, officers free by default, members half, allies 80%, strangers full, and
    /// citizens at the empire's default.</summary>
    public sealed record TollSchedule
    {
        /// <summary>
        /// Officers default to zero, that is, free.
        /// </summary>
        public int Officer { get; init; }
        public int Member { get; init; } = 50;
        public int Ally { get; init; } = 80;
        public int Stranger { get; init; } = 100;
        public int Citizen { get; init; } = So.Sim.Social.EmpireRules.Default.CitizenToll;
        /// <summary>Whether a hunter on contract jumps free.</summary>
        public bool HuntersFree { get; init; } = true;
        /// <summary>
        /// One shared default instance; being a record, changes go through with.
        /// </summary>
        public static TollSchedule Default { get; } = new();
        /// <summary>
        /// Every percentage is held to 0–200.
        /// </summary>
        public TollSchedule Clamped() => this with
        {
            Officer = Math.Clamp(Officer, 0, 200), Member = Math.Clamp(Member, 0, 200), Ally = Math.Clamp(Ally, 0, 200),
            Stranger = Math.Clamp(Stranger, 0, 200), Citizen = Math.Clamp(Citizen, 0, 200),
        };
        /// <summary>
        /// The owner, and a hunter on contract while hunters are free, pay nothing whatever the
        /// class. Any other class pays the stranger rate.
        /// </summary>
        public double Share(TollClass c, bool hunterOnContract) =>
            c == TollClass.Owner || hunterOnContract && HuntersFree ? 0 :
            (c switch { TollClass.Officer => Officer, TollClass.Member => Member, TollClass.Ally => Ally,
                        TollClass.Citizen => Citizen, _ => Stranger }) / 100.0;
    }
}
