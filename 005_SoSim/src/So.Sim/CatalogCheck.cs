using So.Catalog;
using So.Sim.Crafting;
using So.Sim.Creatures;
using So.Sim.Encounters;
using So.Sim.Fitting;
using So.Sim.Economy;
using So.Sim.Logistics;
using So.Sim.Music;
using So.Sim.Skills;
using So.Sim.Science;
using So.Sim.World;

namespace So.Sim;

/// When a catalog has been put somewhere and not yet swapped in: make each of its parts,
/// return every way it falls short, and change nothing.
public static class CatalogCheck
{
    /// <summary>
    /// With no argument, checks whichever set is current right now.
    /// </summary>
    public static IReadOnlyList<string> Run() => Run(CatalogSet.Current);

    /// <summary>Check a set's files as they stand. The set is in use while its parts are built,
    /// and the check releases it before it returns.</summary>
    public static IReadOnlyList<string> Run(CatalogSet set)
    {
        var errors = new List<string>();
        var catalog = set.Files;

        // The schema first, and when it falls short, there is nothing else to check: a part reports
        // "not loaded" where its real answer is that the name is wrong.
        foreach (var name in CatalogSchema.Required)
            if (!catalog.Has(name)) errors.Add(name + ": missing");
        foreach (var name in catalog.Names)
            if (!CatalogSchema.Known(name)) errors.Add(name + ": not a catalog file this build reads");
        // The set is never put in use when its file names are wrong, so no part is built from it.
        if (errors.Count > 0) return errors;

        // Every step below runs with this set in use, and it is released on whichever path
        // returns.
        using var check = CatalogSet.Use(set);

        Step(errors, "economy.json", () => _ = EconomyCatalog.Default);
        Step(errors, "skills.json", () => _ = SkillCatalog.Default);
        Step(errors, "reveals.json", () => _ = SkillReveals.Table);
        Step(errors, "modules.json", () =>
        {
            _ = Modules.All;
            // Derivation adds modules of its own, so a name that was unique in the file need not
            // be unique once it has run; check what it has produced rather than what it was handed.
            var twice = Modules.All.GroupBy(m => m.Id, StringComparer.Ordinal).FirstOrDefault(g => g.Count() > 1);
            // Ids are compared ordinally, so ids that differ only by case both stand, and only the
            // first repeated id is named.
            if (twice is not null) throw new FormatException(twice.Key + " appears twice once the peoples' lines are derived");
            var rules = UniqueRules.Problems(Modules.Shared);
            if (rules.Count > 0) throw new FormatException(string.Join("; ", rules));
            // The derived accessors build at first use and check their own line, so they are
            // exercised here and every disagreement is reported with its module.
            foreach (var type in new[] { typeof(Modules), typeof(SensorModules) })
                foreach (var prop in type.GetProperties(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public))
                    if (prop.PropertyType == typeof(ModuleDef))
                        try { prop.GetValue(null); }
                        // The accessor threw as itself; naming the property around it says
                        // nothing the message doesn't.
                        catch (System.Reflection.TargetInvocationException caught) when (caught.InnerException is { } inner) { throw inner; }
        });
        Step(errors, "hulls.json", () =>
        {
            // Every hull's factory fit must fit its hull, and the starter fit must build.
            foreach (var hull in Hulls.All)
                if (hull.Factory.Count > 0)
                {
                    // The built fit is discarded; only whether the factory list fits, and why not,
                    // matters here.
                    var refused = Fit.TryCreate(hull, hull.Factory, out _, out var reason);
                    if (refused != FitError.None)
                        throw new FormatException($"{hull.Id}: the factory fit does not fit ({refused}: {reason})");
                }
            _ = Fit.Starter;
        });
        Step(errors, "crafting.json", () => _ = CraftingCatalog.Default);
        Step(errors, "encounters", () =>
        {
            // The contract checked here is the one the game runs by: the structural rules, and
            // nothing else.
            var broken = EncounterValidator.Validate(EncounterCatalog.Load(catalog), SkillCatalog.Default, EconomyCatalog.Default);
            // Only the first 20 problems are listed; with 27, twenty are listed and "; and 7 more"
            // is appended.
            if (broken.Count > 0) throw new FormatException(string.Join("; ", broken.Take(20)) + (broken.Count > 20 ? $"; and {broken.Count - 20} more" : ""));
            _ = EncounterCatalog.Default;
        });
        Step(errors, "missions.json", () =>
        {
            if (!catalog.Has("missions.json")) return; // its removal is a validation error, not a load error
            var broken = MissionValidator.Validate(
                System.Text.Json.JsonSerializer.Deserialize<MissionFile>(catalog.Text("missions.json"), MissionCatalog.Json) ?? new(),
                CraftingCatalog.Default, EconomyCatalog.Default);
            if (broken.Count > 0) throw new FormatException(string.Join("; ", broken.Take(20)));
            _ = MissionCatalog.Default;
        });
        Step(errors, "parts.json", () => _ = EncounterGenerator.Parts);
        Step(errors, "voices.json", () => VoicePacks.Preload(set));
        Step(errors, "happenings.json", () => _ = Happenings.All);
        Step(errors, "songs.json", () => set.Get(SongCatalog.Part));
        Step(errors, "regional_events.json", () =>
        {
            // References that point nowhere are named rather than left for the draw to find.
            var species = set.Get(FaunaCatalog.Part).Concat(set.Get(FaunaCatalog.BoundPart)).ToList();
            // An escalation's follow-up event is checked by the same rules as the event it hangs
            // from.
            foreach (var ev in set.Get(RegionalEvents.Part).SelectMany(b => (b.Escalation?.Event is { } tail) ? new[] { b, tail } : new[] { b }))
            {
                // An empty fauna name means the event names no species, so it is not looked up.
                if (ev.Fauna.Length > 0 && species.All(s => s.Id != ev.Fauna))
                    throw new FormatException(ev.Id + ": the fauna " + ev.Fauna + " is not a species");
                foreach (var good in ev.Market.Concat(ev.Phases.SelectMany(p => p.Market)).SelectMany(m => m.Goods)
                                           .Concat(ev.Fix?.Goods ?? System.Array.Empty<string>()))
                    if (EconomyCatalog.Default.Find(good) is null)
                        throw new FormatException(ev.Id + ": " + good + " is not a good");
            }
        });
        Step(errors, "fauna.json", () =>
        {
            // A reward that names no good loads silently and pays nothing.
            foreach (var species in set.Get(FaunaCatalog.Part))
            {
                if (species.Reward is { } reward && EconomyCatalog.Default.Find(reward.Good) is null)
                    throw new FormatException(species.Id + ": the reward " + reward.Good + " is not a good");
                if (species.Feed is { } feed && EconomyCatalog.Default.Find(feed.Good) is null)
                    throw new FormatException(species.Id + ": the feeding gift " + feed.Good + " is not a good");
            }
        });
        Step(errors, "science.json", () =>
        {
            // A domain's item is what the archive counts it by, and the first sale keys off
            // it; a name that is not a good sinks the domain and its ledger with it.
            var science = set.Get(ScienceCatalog.Part);
            foreach (var domain in science.Domains)
                foreach (var good in new[] { domain.Item, domain.First })
                    if (EconomyCatalog.Default.Find(good) is null)
                        throw new FormatException($"domain {domain.Id}: {good} is not a good");
            // A named sample is a crafted rarity or an ordinary good, so a misspelling is loud here.
            foreach (var named in science.Named)
                if (EconomyCatalog.Default.Find(named.Item) is null && CraftingCatalog.Default.Item(named.Item) is null)
                    throw new FormatException("named sample " + named.Item + " is not an item");
            // A sample names where its subject is found, and a name that resolves to nothing
            // is one the gather can never be offered for.
            foreach (var subject in science.Subjects)
            {
                var colon = subject.Source.IndexOf(':');
                // "fauna:x" splits into kind "fauna" and value "x"; a source without a colon is
                // all kind with an empty value. Only the phenomenon and fauna kinds are looked up.
                var (kind, value) = colon >= 0
                    ? (subject.Source.Substring(0, colon), subject.Source.Substring(colon + 1))
                    : (subject.Source, "");
                if (kind == "phenomenon" && Phenomena.Find(value) is null)
                    throw new FormatException($"subject {subject.Id}: {value} is not a phenomenon");
                if (kind == "fauna" && set.Get(FaunaCatalog.Part).All(f => f.Id != value))
                    throw new FormatException($"subject {subject.Id}: {value} is not a species");
            }
        });
        Step(errors, "retired.json", () =>
        {
            var retired = set.Get(RetiredRows.Part);
            if (!retired.Any) return;
            // The retired rows are checked against this set itself.
            var live = CatalogIds.Of(set);
            // The same ids serve as both sides of the diff, so only the retired rows can report
            // anything missing.
            var missed = CatalogDiff.Run(live, live, retired);
            if (missed.Count > 0) throw new System.FormatException(string.Join("; ", missed));
        });
        return errors;
    }

    /// <summary>
    /// Each step catches its own failure, so one broken file never stops the steps after it from
    /// running.
    /// </summary>
    private static void Step(List<string> errors, string what, System.Action check)
    {
        try { check(); }
        catch (Exception caught)
        {
            // A catalog that throws in its static initializer surfaces wrapped in
            // TypeInitializationException, possibly nested; unwrapping down to the first other
            // exception reports the real cause.
            var inner = caught;
            while (inner is TypeInitializationException && inner.InnerException is { } cause) inner = cause;
            // The same fault, reached through several steps, is reported once.
            if (!errors.Any(e => e.EndsWith(": " + inner.Message, System.StringComparison.Ordinal)))
                errors.Add(what + ": " + inner.Message);
        }
    }
}
