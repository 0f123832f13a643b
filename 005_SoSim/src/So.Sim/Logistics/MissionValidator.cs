/*
 * Validate collects every broken rule in a mission file as a message prefixed with the kind or
 * template id, and returns the whole list without stopping at the first failure. It first checks
 * the kinds, then each template against its own kind, then that every kind is used by some
 * template. Template checks ask MissionCapabilities which verbs run, which verbs count and where a
 * verb works, and use the crafting and economy catalogues only when they are passed. Placement is
 * a separate pass that tries pickable templates against market specs through JobBoards.
 */
using System.Text.RegularExpressions;
using So.Sim.Crafting;
using So.Sim.Economy;
using So.Sim.Territory;

namespace So.Sim.Logistics;

/// <summary>
/// Checks mission kinds and templates against their rules and against the
/// crafting and market catalogues, and checks that every pickable template
/// fits some market board.
/// </summary>
public static class MissionValidator
{
    /// <summary>
    /// Bounds for a kind's KType. MaxK also caps the step rules' SilentUnder further down.
    /// </summary>
    public const double MinK = 0.8;
    public const double MaxK = 1.5;

    /// <summary>
    /// Allowed place holders. "outlaw" is accepted only with the frontier region.
    /// </summary>
    public static readonly string[] Holders =
    {
        "any", "law", "people", "pirate", "independent", "outlaw",
    };

    /// <summary>
    /// Allowed place regions. Placement only walks sol, ai and organic, and it skips frontier
    /// templates.
    /// </summary>
    public static readonly string[] Regions =
    {
        "any", "sol", "ai", "organic", "pocket", "frontier",
    };

    public static readonly string[] Trees =
    {
        "commerce", "flight", "survey", "leadership", "weapons",
        "manufacturing", "mining", "salvage",
    };

    /// <summary>
    /// "target" is required by deliver steps, while pickup, build and live templates need "issuer".
    /// </summary>
    public static readonly string[] HandIns = { "issuer", "target" };

    /// <summary>
    /// "none" is rejected for kinds handed in at the target, and "law" demands a frontier region.
    /// </summary>
    public static readonly string[] Targets =
    {
        "none", "near", "gate", "gap", "front", "world", "fort", "law", "visitor",
    };

    /// <summary>
    /// An empty result means the file passes. A null crafting or economy catalogue skips only the
    /// checks that need it.
    /// </summary>
    public static IReadOnlyList<string> Validate(
        MissionFile file, CraftingCatalog? crafting = null, EconomyCatalog? economy = null)
    {
        List<string> errors = new();

        // Add returns false on each later copy, so three kinds with one id give two duplicate
        // messages.
        HashSet<string> ids = new(StringComparer.Ordinal);
        foreach (MissionKindDef k in file.Kinds)
        {
            // The local function captures k, so each message names the kind being checked, or "?"
            // when the id is empty.
            void Fail(string m) => errors.Add("kind " + (k.Id.Length > 0 ? k.Id : "?") + ": " + m);

            // Ids must start with a lower-case letter. "cargo_run2" passes, while "Cargo" and
            // "2run" fail.
            if (!Regex.IsMatch(k.Id, "^[a-z][a-z0-9_]*$")) { Fail("id must be lower-case words"); }
            if (!ids.Add(k.Id)) { Fail("duplicate id"); }
            if (k.Name.Length is > 32 or 0) { Fail("name must be 1-32 characters"); }
            if (!Trees.Contains(k.Primary) || !Trees.Contains(k.Support)) { Fail($"trees '{k.Primary}' and '{k.Support}' must be skill trees"); }
            // The 1e-9 slack lets values that round just past 0.8 or 1.5 still pass.
            if (k.KType < MinK - 1e-9 || k.KType > MaxK + 1e-9) { Fail($"K_type {k.KType} outside the bible's {MinK}-{MaxK}"); }
            if (k.KXp is <= 0 or > 2) { Fail("K_xp must be in (0, 2]"); }
            // The negated range pattern also rejects NaN, because both relational tests are false
            // for it.
            if (k.StandingK is not (> 0 and <= 1) || k.StandingCapMinutes < 0
                || k.StandingTier is < -1 or > 6)
            {
                Fail("standingK must be in (0, 1], standingCapMinutes not negative"
                    + " and standingTier -1 to 6");
            }
            if (!HandIns.Contains(k.HandIn)) { Fail("handIn '" + k.HandIn + "'"); }
            if (!Regex.IsMatch(k.Marker, "^#[0-9a-fA-F]{6}$")) { Fail("marker must be #rrggbb"); }
            // Desks need at least one entry, each 1-32 characters long, with no exact repeats.
            if (k.Desks.Length == 0 || k.Desks.Any(d => d.Length is > 32 or 0) || k.Desks.Distinct().Count() != k.Desks.Length) { Fail("desks: at least one, 1-32 characters, no repeats"); }
        }

        // Template ids get their own set, so a template may share an id with a kind.
        HashSet<string> tids = new(StringComparer.Ordinal);
        foreach (MissionTemplate t in file.Templates)
        {
            void Fail(string m) => errors.Add((t.Id.Length > 0 ? t.Id : "?") + ": " + m);

            if (!Regex.IsMatch(t.Id, "^[a-z][a-z0-9_]*$")) { Fail("id must be lower-case words"); }
            if (!tids.Add(t.Id)) { Fail("duplicate id"); }
            MissionKindDef? k = file.Kinds.FirstOrDefault(k => k.Id == t.Kind);
            // Every later check reads k, so a template with an unknown kind stops here after one
            // message.
            if (k is null)
            {
                Fail("kind '" + t.Kind + "' is not a kind");
                continue;
            }
            if (!k.Desks.Contains(t.Desk))
            {
                Fail($"desk '{t.Desk}' is not one of {t.Kind}'s desks");
            }

            if (t.Line.Length is > 160 or 0) { Fail("line must be 1-160 characters"); }
            // A negative TierMax is caught through TierMin > TierMax, because TierMin is already
            // at least 0.
            if (t.TierMin is < 0 or > 6 || t.TierMax is > 6 || t.TierMin > t.TierMax) { Fail("tier range must sit inside 0-6"); }
            // The length test runs first, and || short-circuits, so Qty[0] and Qty[1] are only
            // read when both exist. For example, [3, 2] fails and [1, 1000] passes.
            if (t.Qty.Length != 2 || t.Qty[0] is < 1 || t.Qty[1] < t.Qty[0] || t.Qty[1] > 1000) { Fail("qty must be [min, max] with 1 <= min <= max <= 1000"); }
            if (t.Share is not (> 0 and <= 1)) { Fail("share must be in (0, 1]"); }
            if (t.Lesson is { } lesson && (lesson.After is < 1 or > 5 || lesson.Credits < 0 || lesson.Origin.Length == 0))
            {
                Fail("a lesson follows intro row 1-5 and pays no less than 0");
            }
            if (t.PartySize is < 1 or > 4) { Fail("party size 1-4"); }
            if (!Targets.Contains(t.Target)) { Fail("target '" + t.Target + "'"); }
            if (k.HandIn == "target" && t.Target == "none")
            {
                Fail("a kind handed in at the target needs a target");
            }

            MissionPlace place = t.Place;
            // If the first parse fails, the second is never tried. lo > hi compares the enum's
            // underlying values.
            if (!Enum.TryParse(place.ClassMin, out MarketClass lo)
                || !Enum.TryParse(place.ClassMax, out MarketClass hi) || lo > hi)
            {
                Fail("place class range " + place.ClassMin + "-" + place.ClassMax);
            }

            if (!Holders.Contains(place.Holder)) { Fail("place holder '" + place.Holder + "'"); }
            if (!Regions.Contains(place.Region)) { Fail("place region '" + place.Region + "'"); }
            // As with tiers, a negative SecurityMax is caught by SecurityMin > SecurityMax.
            if (place.SecurityMin is < 0 or > 1 || place.SecurityMax is > 1 || place.SecurityMin > place.SecurityMax)
            {
                Fail("place security band must sit inside 0-1");
            }
            if (t.Steps.Length is > 4 or 0)
            {
                Fail("1-4 steps");
            }
            // This is worked out once, because the freight rules below each test it.
            bool deliver = t.Steps.Any(s => s.Verb == "deliver");
            foreach (MissionStepDef s in t.Steps)
            {
                // The message lists the running verbs in sorted order, so the hint is the same
                // from run to run.
                if (!MissionCapabilities.Verbs.Contains(s.Verb))
                {
                    Fail($"step verb '{s.Verb}' is not run by this build (runs: "
                        + string.Join(", ", MissionCapabilities.Verbs.Order()) + ")");
                }
                if (s.N < 0) { Fail("a step's n cannot be negative"); }
            }
            if (t.Steps.Count(s => MissionCapabilities.Counts(s.Verb)) > 1)
            {
                Fail("at most one counting step (craft, hail, build, deposit,"
                    + " liberate, front, strike or accompany)");
            }
            // Freight rules: a deliver step needs cargo, a carry kind and a target hand-in. Cargo
            // must be explained by deliver, SpendsFreight or Fetches. Pickup and build both need
            // an issuer hand-in and rule out deliver.
            if (deliver && (t.Cargo is null || k.HandIn != "target" || !k.Carry))
            {
                Fail("a deliver step needs freight, a carry kind and a target hand-in");
            }
            if (!deliver && !t.SpendsFreight && !t.Fetches && t.Cargo is not null)
            {
                Fail("freight with no deliver step");
            }
            // A pickup also needs a near target and rules out a build step.
            if (t.Fetches && (t.Cargo is null || !k.Carry || k.HandIn != "issuer"
                || t.Target != "near" || deliver || t.SpendsFreight))
            {
                Fail("a pickup step needs freight, a carry kind handed in at the"
                    + " issuer, a near target, and no deliver or build step");
            }
            if (t.SpendsFreight && (t.Cargo is null || !k.Carry || k.HandIn != "issuer" || deliver))
            {
                Fail("a build step needs freight, a carry kind handed in at the"
                    + " issuer, and no deliver step");
            }
            foreach (MissionStepDef s in t.Steps)
            {
                // TargetOf gives the one target a verb must run at, or null when it runs anywhere.
                // The only exception is deposit, which may also run at a fort.
                string? at = MissionCapabilities.TargetOf(s.Verb);
                if (at is not null && t.Target != at
                    && !(s.Verb == "deposit" && t.Target == "fort"))
                {
                    Fail($"step verb '{s.Verb}' works at target '{at}', not '{t.Target}'");
                }
            }
            if (t.Live)
            {
                // A live template must have exactly one step with a fixed target. Zero such steps
                // and two such steps both fail.
                if (t.Steps.Count(s => MissionCapabilities.TargetOf(s.Verb) is not null) != 1)
                {
                    Fail("a live target needs exactly one step that works there");
                }
            }
            if (t.Live && k.HandIn != "issuer")
            {
                Fail("a live target is a place in space, not a station: the kind"
                    + " is handed in at the issuer");
            }
            // The length guard keeps a malformed qty from throwing here, since it is already
            // reported above.
            if (t.Steps.Any(s => s.Verb is "build" or "liberate")
                && t.Qty.Length >= 2 && (t.Qty[0] != 1 || t.Qty[1] != 1))
            {
                Fail("a build or liberate step is one piece of work (qty [1, 1])");
            }
            if (t.MaxOpen is < 0 or > 10) { Fail("maxOpen must be 0-10"); }
            // Sealed orders only work with a near target and no lesson.
            if (t.Sealed && (t.Target != "near" || t.Lesson is not null))
            {
                Fail("sealed orders hide a near target until the run is taken");
            }
            if (t.Target == "law" && t.Place.Region != "frontier")
            {
                Fail("a law target is picked by a frontier board: the region"
                    + " must be frontier");
            }
            if (t.Place.Holder == "outlaw" && t.Place.Region != "frontier")
            {
                Fail("an outlaw holder (a pirate base or a black market) is a frontier"
                    + " board's");
            }

            StepRules rules = t.Rules;
            // These five step-rule fields must stay at their defaults. A template honours only
            // deadline, noFire, silentUnder and tolerance.
            if (rules.KeepCargo || rules.RipenMinutes != 0
                || rules.AtTide || rules.ReopenMinutes != 0 || rules.RestartLine)
            {
                Fail("a mission template runs deadlineMinutes, noFire, silentUnder"
                    + " and tolerance of the step rules");
            }
            if (rules.DeadlineMinutes is < 0 or > 10080) { Fail("deadlineMinutes must be 0-10080"); }
            if (rules.SilentUnder is < 0 or > MaxK) { Fail("silentUnder must be 0-1.5 (the emission scale, 0 cold and still)"); }
            if (rules.Tolerance is < 0 or > 0.05) { Fail("tolerance must be 0-0.05 (the share of the freight that may be short)"); }
            // Tolerance applies only to delivered freight, so it needs a deliver step.
            if (rules.Tolerance > 0 && !deliver) { Fail("a tolerance watches freight the template delivers"); }
            if ((rules.NoFire || rules.SilentUnder > 0) && t.Lesson is not null) { Fail("a lesson is never watched"); }

            MissionReward reward = t.Reward;
            // Writing !(x > 0) also rejects a NaN base as well as zero and negative values.
            if (!(reward.BaseMinutes > 0) || reward.PerUnitMinutes < 0 || reward.PerJump < 0
                || reward.Deposit is < 0 or > 1)
            {
                Fail("price model: base > 0, per-unit and per-jump >= 0, deposit 0-1");
            }

            if (t.Cargo is { } cargo)
            {
                // The ordinal prefix test is case-sensitive, so "mission.crate" passes and
                // "Mission.crate" fails.
                if (!cargo.Item.StartsWith("mission.", StringComparison.Ordinal))
                {
                    Fail("freight '" + cargo.Item + "' must be a mission.* id"
                        + " (mission freight cannot be sold)");
                }
                if (economy is not null && economy.Find(cargo.Item) is not null)
                {
                    Fail("freight '" + cargo.Item + "' is a market good");
                }
                if (cargo.Tonnes is not (> 0 and <= 100)) { Fail("freight tonnes must be in (0, 100]"); }
            }

            if (t.Steps.Any(s => s.Verb == "craft"))
            {
                // Emptiness and repeats are checked even without a crafting catalogue. Only the
                // recipe lookup is skipped.
                if (t.Pool.Length == 0) { Fail("a craft step needs a pool of recipes"); }
                if (t.Pool.Distinct().Count() != t.Pool.Length) { Fail("pool repeats"); }
                foreach (string id in t.Pool)
                {
                    if (crafting is null)
                    {
                        continue;
                    }
                    // This fails when the recipe is missing or when either Module or Starter is
                    // false.
                    if (crafting.Recipe(id) is not { Module: true, Starter: true })
                    {
                        Fail("pool '" + id + "' is not a starter module recipe");
                    }
                }
            }
            else if (t.Steps.Any(s => s.Verb == "deposit"))
            {
                if (t.Pool.Length == 0) { Fail("a deposit step needs a pool of bill lines"); }
                if (t.Pool.Distinct().Count() != t.Pool.Length) { Fail("pool repeats"); }
                foreach (string id in t.Pool)
                {
                    bool atFort = t.Target == "fort";
                    // At a fort, pool ids must be star-fort parts. Anywhere else they must match
                    // the Item of a tier-0 line in GateWorks.BaseBill.
                    bool free = atFort
                        ? !StarForts.IsPart(id)
                        : !GateWorks.BaseBill.Any(l => l.Tier == 0 && l.Item == id);
                    if (free)
                    {
                        Fail("pool '" + id + "' is not a named line of a gate end's bill");
                    }
                }
            }
            else if (t.Pool.Length > 0)
            {
                Fail("only a craft or a deposit step takes a pool");
            }
        }

        // A kind no template posts is dead content.
        foreach (MissionKindDef k in file.Kinds)
        {
            // Templates that name unknown kinds were already reported, so this only flags kinds
            // that have no template at all.
            if (!file.Templates.Any(t => t.Kind == k.Id))
            {
                errors.Add("kind " + k.Id + ": no template posts it");
            }
        }
        return errors;
    }

    /// <summary>
    /// Lists every pickable template that fits no market of a region it may
    /// be drawn in, and every kind no board can post.
    /// </summary>
    public static IReadOnlyList<string> Placement(
        MissionCatalog catalog, JobBoards boards, IEnumerable<MarketSpec> specs)
    {
        List<string> errors = new();
        // The specs are materialised once, because they are walked again for every template,
        // region and kind.
        MarketSpec[] all = specs.ToArray();
        // Lesson templates and frontier templates are left out of this pass.
        foreach (MissionTemplate t in catalog.Templates
                     .Where(t => t.Lesson is null && t.Place.Region != "frontier"))
        {
            foreach (string region in new[] { "sol", "ai", "organic" })
            {
                // A region is skipped when the template is tied to another region, or when some
                // market in it fits and has targets. For example, a template in "ai" is tested
                // only for ai, while an "any" template must fit in all three regions.
                if ((t.Place.Region != "any" && t.Place.Region != region)
                    || all.Any(s =>
                        boards.RegionKey(s.SystemId) == region && boards.MissionFits(s, t)
                        && boards.MissionTargetsExist(s, t)))
                {
                    continue;
                }
                // Live templates also need a target to send the work to, so their message says so.
                errors.Add(t.Id + ": fits no market in the " + region + " region"
                    + (t.Live ? " with a place to send the work" : ""));
            }
        }

        foreach (MissionKindDef k in catalog.Kinds)
        {
            // A kind is reported only if it has a pickable non-frontier template and none of its
            // lesson-free templates, frontier ones included, fits any market at all.
            if (catalog.Templates.Any(
                    t => t.Kind == k.Id && t.Lesson is null && t.Place.Region != "frontier")
                && !catalog.Templates.Where(t => t.Kind == k.Id && t.Lesson is null).Any(
                    t => all.Any(
                        s => boards.MissionFits(s, t) && boards.MissionTargetsExist(s, t))))
            {
                errors.Add("kind " + k.Id + ": no board posts it");
            }
        }
        return errors;
    }
}

/// <summary>
/// A positional record of five fields. Value equality compares all five.
/// </summary>
public sealed record Winterer(int Seat, string Name, string Surname, string Breakfast, string Gone);
