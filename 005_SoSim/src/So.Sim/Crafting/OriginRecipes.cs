/*
 * Derives origin variants of the crafting catalog. After the catalog recipes load, Append copies
 * each base module recipe into grown, printed and adapted variants, copies plated build kits into
 * grown kits, and gives each fort material grown and printed twin items and recipes. Grown
 * variants rewrite their bill through Grown, and grow.* twins also take GrowthTime times as long.
 * KnownFor widens a character's known recipes by origin and grants, using VersionId and Stem to
 * rebuild the ids Append produced, so the prefixes must stay in step across these methods.
 */
using So.Sim.Fitting;
using So.Sim.Territory;

namespace So.Sim.Crafting;

public static class OriginRecipes
{
    /// <summary>
    /// Id prefixes shared by Append, VersionId, KnownFor and Stem. The rung prefixes below are
    /// built from AdaptPrefix, so KnownFor's adapt.* exclusion covers all three rungs.
    /// </summary>
    public const string GrowPrefix = "grow.";
    public const string PrintPrefix = "print.";
    public const string AdaptPrefix = "adapt.";
    public const string ProtocolToSol = AdaptPrefix + "ps.";
    public const string GrownToSol = AdaptPrefix + "gs.";
    public const string GrownToAi = AdaptPrefix + "ga.";
    /// <summary>
    /// The grant names are also AdaptPrefix ids; PeopleOfGrant maps each to the origin string it
    /// belongs to.
    /// </summary>
    public const string ProtocolGrant = AdaptPrefix + "protocol";
    public const string GrownGrant = AdaptPrefix + "grown";
    public const string NutrientGel = "mat.nutrient_gel";
    public const string GraftCulture = "mat.graft_culture";
    /// <summary>
    /// Multiplier on Seconds for grow.* twins and grown kits only; printed and adapted variants
    /// keep the base time.
    /// </summary>
    public const double GrowthTime = 1.5;
    /// <summary>
    /// The ratios of these reference figures set the conversion rates. One tonne of R0 stock gives
    /// 138/188 ≈ 0.734 t of gel, magnet alloy gives 470/704 ≈ 0.668 t of culture, and battery
    /// lithium gives 322/704 ≈ 0.457 t of culture. BasinFeedShare is the fraction of each R0 line
    /// diverted into gel.
    /// </summary>
    public const double R0Reference = 138, GelReference = 188, CultureReference = 704,
        MagnetAlloyReference = 470, BatteryLithiumReference = 322, BasinFeedShare = 0.1;
    public const double GelPerR0Tonne = R0Reference / GelReference,
        CulturePerMagnetAlloy = MagnetAlloyReference / CultureReference,
        CulturePerBatteryLithium = BatteryLithiumReference / CultureReference;
    public const string AmberResin = "mat.amber_resin", DriftAlloy = "mat.drift_alloy", SootWeave = "mat.soot_weave";
    /// <summary>
    /// Plating becomes resin at fixed rates: 6 t of drift alloy give 5 t of resin, and 18 t of soot
    /// weave give 11 t.
    /// </summary>
    public const double ResinPerDriftAlloy = 5.0 / 6.0, ResinPerSootWeave = 11.0 / 18.0;

    // The conversion rule itself: R0 stock gives a share to nutrient gel, plating turns
    // into amber resin, magnet alloy and battery lithium into graft culture.
    public static IReadOnlyList<(string Item, double Qty)> Grown(IReadOnlyList<(string Item, double Qty)> bill)
    {
        // Lines are handled one by one, so an item listed twice is converted twice. The three
        // derived materials are summed across the whole bill and appended once each, after the
        // kept lines.
        var inputs = new List<(string Item, double Qty)>();
        double gel = 0, culture = 0, resin = 0;
        foreach (var (item, qty) in bill)
            if (R0.Contains(item))
            {
                // An R0 line keeps 90% and feeds 10% into gel. For example, 10 t of steel becomes
                // 9 t of steel plus 10 × 0.1 × 0.734 = 0.734 t of gel. The gel sum uses the
                // unrounded qty and is only rounded to four places at the end.
                inputs.Add((item, Math.Round(qty * (1 - BasinFeedShare), 4)));
                gel += qty * BasinFeedShare * GelPerR0Tonne;
            }
            else if (item == DriftAlloy) resin += qty * ResinPerDriftAlloy;
            else if (item == SootWeave) resin += qty * ResinPerSootWeave;
            else if (item == "mat.magnet_alloy") culture += qty * CulturePerMagnetAlloy;
            else if (item == "mat.battery_lithium") culture += qty * CulturePerBatteryLithium;
            else inputs.Add((item, qty));
        // A derived material is only added when its sum is positive, so a bill with nothing to
        // convert comes back with the same lines in the same order.
        if (gel > 0) inputs.Add((NutrientGel, Math.Round(gel, 4)));
        if (culture > 0) inputs.Add((GraftCulture, Math.Round(culture, 4)));
        if (resin > 0) inputs.Add((AmberResin, Math.Round(resin, 4)));
        return inputs;
    }

    // Single-output build.* kits whose bill carries drift alloy or soot weave plating.
    public static bool GrownKit(RecipeDef r) => r.Kit && r.Outputs.Count == 1
        && r.Inputs.Any(i => i.Item == DriftAlloy || i.Item == SootWeave)
        && r.Id.StartsWith("build.", StringComparison.Ordinal);

    // Runs once after the catalog recipes load: each base module's grown and printed
    // twins and its adapted rungs, the grown kits, and the fort materials' grown /
    // printed twins.
    internal static void Append(List<RecipeDef> recipes, Dictionary<string, ItemDef> items)
    {
        // ToArray snapshots the list because Add appends to it during the loop. Original, recycle
        // and multi-output recipes are skipped.
        foreach (var recipe in recipes.Where(r => r.Module && !r.Recycle && !r.Original && r.Outputs.Count == 1).ToArray())
        {
            // Only outputs that Modules.Find resolves to a module with no BaseId are used; every
            // other recipe is skipped.
            if (Modules.Find(recipe.Outputs[0].Item) is not { BaseId: null } module) continue;
            // The stem drops a leading craft., so craft.x yields grow.x and print.x, while an id
            // without that prefix is used whole.
            string stem = recipe.Id.StartsWith("craft.", StringComparison.Ordinal) ? recipe.Id["craft.".Length..] : recipe.Id;
            // The grown twin gets the Grown bill and GrowthTime-scaled seconds. Starter is cleared
            // on every variant, so none counts as a starter in KnownFor.
            if (OriginModules.VersionOf(module, SocketStandard.Organic) is { } grown)
                Add(recipe with
                {
                    Id = GrowPrefix + stem,
                    Name = "Grow " + grown.Name,
                    Seconds = recipe.Seconds * GrowthTime,
                    Starter = false,
                    Inputs = Grown(recipe.Inputs),
                    Outputs = [(grown.Id, recipe.Outputs[0].Qty)],
                }, grown, recipes, items);
            // This is skipped when VersionOf hands back the module itself, so no print.* copy
            // makes the same item as the base recipe. The bill and time are unchanged.
            if (OriginModules.VersionOf(module, SocketStandard.Ai) is { } printed && printed != module)
                Add(recipe with
                {
                    Id = PrintPrefix + stem,
                    Name = "Print " + printed.Name,
                    Starter = false,
                    Outputs = [(printed.Id, recipe.Outputs[0].Qty)],
                }, printed, recipes, items);

            // The protocol rung starts from the Ai-standard module. That is the module itself when
            // it is Ai, else its distinct Ai version, else none. Its Sol adaptation is then built
            // from the unchanged bill.
            var baseModule = module.Standard == SocketStandard.Ai ? module
                : OriginModules.VersionOf(module, SocketStandard.Ai) is { } ai && ai != module ? ai
                : null;
            if (baseModule != null && OriginModules.AdaptedOf(baseModule, SocketStandard.Sol) is { } sol)
                Add(recipe with
                {
                    Id = ProtocolToSol + stem,
                    Name = "Build " + sol.Name,
                    Starter = false,
                    Outputs = [(sol.Id, recipe.Outputs[0].Qty)],
                }, sol, recipes, items);
            // Both grown rungs start from the organic version and use the Grown bill, but unlike
            // the grow.* twin they keep the base time.
            if (OriginModules.VersionOf(module, SocketStandard.Organic) is { } painted)
            {
                if (OriginModules.AdaptedOf(painted, SocketStandard.Sol) is { } soli)
                    Add(recipe with
                    {
                        Id = GrownToSol + stem,
                        Name = "Build " + soli.Name,
                        Starter = false,
                        Inputs = Grown(recipe.Inputs),
                        Outputs = [(soli.Id, recipe.Outputs[0].Qty)],
                    }, soli, recipes, items);
                if (OriginModules.AdaptedOf(painted, SocketStandard.Ai) is { } aia)
                    Add(recipe with
                    {
                        Id = GrownToAi + stem,
                        Name = "Build " + aia.Name,
                        Starter = false,
                        Inputs = Grown(recipe.Inputs),
                        Outputs = [(aia.Id, recipe.Outputs[0].Qty)],
                    }, aia, recipes, items);
            }
        }

        // Grown twins of the plated build.* kits.
        var grownKits = recipes.Where(GrownKit).ToArray();
        // The kit snapshot is taken after the module pass, and a kit whose grow.-prefixed id
        // already exists is left alone. New ids keep the build. part, so build.x becomes
        // grow.build.x, which is also what VersionId yields for build.x.
        for (int k = 0; k < grownKits.Length; k++)
        {
            var r = grownKits[k];
            if (recipes.Any(x => x.Id == GrowPrefix + r.Id)) continue;
            recipes.Add(r with
            {
                Id = GrowPrefix + r.Id,
                Name = r.Name.Replace("Build ", "Grow ", StringComparison.Ordinal),
                Seconds = r.Seconds * GrowthTime,
                Starter = false,
                Inputs = Grown(r.Inputs),
            });
        }

        // Each fort material gets a grown twin (its non-fort inputs grown, its fort parts
        // swapped for their grown twins) and a printed twin (fort parts swapped for their
        // printed twins).
        foreach (var recipe in recipes.Where(r => r.Outputs.Count == 1 && r.Outputs[0].Item.StartsWith("fort.", StringComparison.Ordinal)).ToArray())
        {
            // An output fort.<stem> gives the items fort_g.<stem> and fort_p.<stem>. The items
            // indexer throws KeyNotFoundException if the output item is not in the dictionary.
            var stem = recipe.Outputs[0].Item["fort.".Length..];
            var mat = items[recipe.Outputs[0].Item];
            var grownItem = "fort_g." + stem;
            // The twin items copy the material's definition under a new id and name, and TryAdd
            // keeps any entry that already exists.
            items.TryAdd(grownItem, mat with { Id = grownItem, Name = "Grown " + mat.Name });
            // Grown bill: only non-part inputs go through Grown. Fort parts keep their quantity
            // but are renamed by FortTwin, so fort.p becomes fort_g.p.
            recipes.Add(recipe with
            {
                Id = GrowPrefix + grownItem,
                Name = "Grow " + mat.Name,
                Seconds = recipe.Seconds * GrowthTime,
                Starter = false,
                Inputs = [.. Grown(recipe.Inputs.Where(i => !StarForts.IsPart(i.Item)).ToArray()),
                       .. recipe.Inputs.Where(i => StarForts.IsPart(i.Item)).Select(i => (FortTwin(i.Item, "fort_g."), i.Qty))],
                Outputs = [(grownItem, recipe.Outputs[0].Qty)],
            });
            var printedItem = "fort_p." + stem;
            items.TryAdd(printedItem, mat with { Id = printedItem, Name = "Printed " + mat.Name });
            // Printed bill: every input passes through FortTwin, which renames only fort.* items;
            // other items and all quantities stay as they are.
            recipes.Add(recipe with
            {
                Id = PrintPrefix + printedItem,
                Name = "Print " + mat.Name,
                Starter = false,
                Inputs = [.. recipe.Inputs.Select(i => (FortTwin(i.Item, "fort_p."), i.Qty))],
                Outputs = [(printedItem, recipe.Outputs[0].Qty)],
            });
        }
    }

    // Which variant a recipe hands out, by origin: the fort fold-outs go through
    // their grown / printed material twins, module tiers through their craft.* /
    // grow.* / print.* siblings. Null for other origins.
    public static string? VersionId(string recipeId, string origin)
    {
        // The id build.fort.<stem> maps to the material twin recipes Append names,
        // grow.fort_g.<stem> or print.fort_p.<stem>.
        if (recipeId.StartsWith("build.fort.", StringComparison.Ordinal))
        {
            var stem = recipeId[("build.".Length + "fort.".Length)..];
            return origin switch { "organic" => GrowPrefix + "fort_g." + stem, "ai" => PrintPrefix + "fort_p." + stem, _ => null };
        }
        // Other ids lose a leading craft., so craft.x gives grow.x or print.x, and build.y gives
        // grow.build.y.
        var s = recipeId.StartsWith("craft.", StringComparison.Ordinal) ? recipeId["craft.".Length..] : recipeId;
        return origin switch { "organic" => GrowPrefix + s, "ai" => PrintPrefix + s, _ => null };
    }

    /// <summary>
    /// R0 stock items, matched ordinally. Grown splits each such line into kept stock and gel.
    /// </summary>
    public static readonly IReadOnlySet<string> R0 = new HashSet<string>(StringComparer.Ordinal)
    {
        "mat.steel", "mat.hull_steel", "mat.copper_wire", "mat.purified_water", "mat.aluminium", "mat.glass",
        "mat.silicon_stock", "mat.carbon_fibre", "mat.refined_sulphur", "mat.fertilizer",
    };

    // The recipes a character of this origin knows: the known ones plus, for the
    // organic and ai origins, the existing grown / printed version of every starter or
    // known module, fort or grown-kit recipe. The adapt.protocol grant adds the
    // adapt.ps.* rungs, the adapt.grown grant the adapt.gs.* and adapt.ga.* rungs.
    public static IEnumerable<string> KnownFor(CraftingCatalog catalog, string origin,
        IEnumerable<string> known, IEnumerable<string>? grants = null)
    {
        // The result starts from every known id, so known recipes are always returned and
        // duplicates collapse in the set.
        var all = known.ToHashSet(StringComparer.Ordinal);
        var granted = grants?.ToHashSet(StringComparer.Ordinal) ?? [];
        // The ladder holds the recipes the variants hang from: module, fort-build and grown-kit
        // recipes that are starters or known, excluding recycle and adapt.* recipes.
        var ladder = catalog.Recipes.Where(r => (r.Module || r.Id.StartsWith("build.fort.", StringComparison.Ordinal) || GrownKit(r))
            && !r.Recycle && (r.Starter || all.Contains(r.Id)) && !r.Id.StartsWith(AdaptPrefix, StringComparison.Ordinal)).ToArray();
        if (origin is "organic" or "ai")
            foreach (var r in ladder)
            {
                // A variant is added only when the catalog holds it, since Append skips modules
                // that lack such a version.
                var version = VersionId(r.Id, origin);
                if (version != null && catalog.Recipe(version) != null) all.Add(version);
            }
        foreach (var r in ladder)
        {
            // Stem also strips grow. and print., so knowing grow.x or print.x unlocks the same
            // adapt rungs as knowing craft.x.
            var stem = Stem(r.Id);
            if (granted.Contains(ProtocolGrant) && catalog.Recipe(ProtocolToSol + stem) != null)
                all.Add(ProtocolToSol + stem);
            if (granted.Contains(GrownGrant))
                foreach (var prefix in new[] { GrownToSol, GrownToAi })
                    if (catalog.Recipe(prefix + stem) != null) all.Add(prefix + stem);
        }
        return all;
    }

    private static string Stem(string id) =>
        id.StartsWith("craft.", StringComparison.Ordinal) ? id["craft.".Length..]
        : id.StartsWith(GrowPrefix, StringComparison.Ordinal) ? id[GrowPrefix.Length..]
        : id.StartsWith(PrintPrefix, StringComparison.Ordinal) ? id[PrintPrefix.Length..]
        : id;

    /// <summary>
    /// Maps a grant id back to the origin string KnownFor compares against; any other grant gives
    /// null.
    /// </summary>
    public static string? PeopleOfGrant(string grant) => grant switch
    {
        ProtocolGrant => "ai",
        GrownGrant => "organic",
        _ => null,
    };

    /// <summary>
    /// Renames a fort.* item into the twin family given by prefix; any other item is returned
    /// unchanged.
    /// </summary>
    internal static string FortTwin(string item, string prefix) =>
        item.StartsWith("fort.", StringComparison.Ordinal) ? prefix + item["fort.".Length..] : item;

    // Folds derived from crafted modules: dedup, append, make sure the output item exists.
    private static void Add(RecipeDef recipe, ModuleDef output, List<RecipeDef> recipes, Dictionary<string, ItemDef> items)
    {
        // The first recipe with a given id wins. Its output module gets an ItemDef of kind Module,
        // with the module's mass, only if no item with that id exists yet.
        if (recipes.Any(x => x.Id == recipe.Id)) return;
        recipes.Add(recipe);
        items.TryAdd(output.Id, new ItemDef(output.Id, output.Name, ItemKind.Module, output.MassTonnes));
    }
}
