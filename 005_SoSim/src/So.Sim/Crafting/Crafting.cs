using System;
using System.Collections.Generic;
using System.Linq;
using So.Catalog;

namespace So.Sim.Crafting;

public sealed class CraftingCatalog
{
    /// <summary>Prefix of a blueprint's item id.</summary>
    public const string BlueprintPrefix = "bp.";

    /// <summary>Prefix of a hull's build recipe id.</summary>
    public const string HullRecipePrefix = "hull.";

    /// <summary>Tonnes a blueprint weighs.</summary>
    public const double BlueprintTonnes = 0.01;

    public const string FertilizerRecipe = "combine.fertilizer";
    public const double ModuleBuildCap = 0.3;
    public const double RecycleBase = 0.4;
    public const double RecycleCap = 0.6;
    public const double RecycleTime = 0.5;
    public const string RecyclePrefix = "recycle.";

    public int MaxRuns { get; init; }

    /// <summary>Cut from a module job's time per rank of <c>ModuleTimeSkill</c> from <c>ModuleTimeFromRank</c> on.</summary>
    public double ModuleTimePerRank { get; init; }

    /// <summary>The rank at which <c>ModuleTimePerRank</c> starts to apply.</summary>
    public int ModuleTimeFromRank { get; init; }
    public double ResearchHours { get; init; }

    /// <summary>The skill tree crafting Xp goes to by default.</summary>
    public string XpTree { get; init; } = "manufacturing";

    /// <summary>The skill that speeds module jobs. Blank means none.</summary>
    public string ModuleTimeSkill { get; init; } = "";

    /// <summary>Craft Xp earned for time online (half the rate per hour, at most
    /// one hour), within what remains of today's budget of twice the rate.</summary>
    public static double CraftXp(double xpr, double onlineSeconds, double paidToday)
    { return Math.Max(0, Math.Min(0.5 * xpr * Math.Clamp(onlineSeconds / 3600, 0, 1), 2d * xpr - paidToday)); }

    public required IReadOnlyList<FacilityDef> Facilities { get; init; }
    public required IReadOnlyList<ItemDef> Items { get; init; }
    public required IReadOnlyList<RecipeDef> Recipes { get; init; }
    public required IReadOnlyList<ResearchDef> Research { get; init; }
    public IndustryDef Industry { get; init; } = IndustryDef.Empty;
    public OriginalsDef Originals { get; init; } = OriginalsDef.Empty;
    public RigsDef Rigs { get; init; } = RigsDef.Empty;
    public IReadOnlyList<ResearchDef> ReverseProjects { get; init; } = Array.Empty<ResearchDef>();
    public RecyclingDef Recycling { get; init; } = RecyclingDef.Empty;

    Dictionary<string, ItemDef> _items = new(StringComparer.Ordinal);
    Dictionary<string, RecipeDef> _recipes = new(StringComparer.Ordinal);
    Dictionary<string, ResearchDef> _research = new(StringComparer.Ordinal);

    public static readonly CatalogPart<CraftingCatalog> Part = new("crafting",
        s => { var (hulls, k) = Fitting.HullCatalog.DefsOf(s);
               return Load(s.Files.Text("crafting.json"), s.Get<Economy.EconomyCatalog>(Economy.EconomyCatalog.Part),
                   hulls, k, s.Get<Science.ScienceCatalog>(Science.ScienceCatalog.Part)); });

    /// <summary>Modules of the starter hull's factory layout, which never get a
    /// recycling recipe.</summary>
    public static readonly IReadOnlySet<string> Unrecyclable =
        new HashSet<string>(Fitting.HullDef.Starter.Factory.Select(e => e.Module), StringComparer.Ordinal);

    static readonly System.Text.Json.JsonSerializerOptions Options = new()
    {
        PropertyNameCaseInsensitive = true, ReadCommentHandling = System.Text.Json.JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() }
    };

    sealed class FileModel
    {
        public int MaxRuns { get; set; }
        public string XpTree { get; set; } = "manufacturing";
        public string? ModuleTimeSkill { get; set; }
        public double ModuleTimePerRank { get; set; }
        public int ModuleTimeFromRank { get; set; } = 2;
        public double ResearchHours { get; set; }
        public IndustryDef.Model? Industry { get; set; }
        public OriginalsDef.Model? Originals { get; set; }
        public RigsDef.Model? Rigs { get; set; }
        public RecyclingDef.Model? Recycling { get; set; }
        public List<FacilityModel> Facilities { get; set; } = [];
        public List<ItemModel> Items { get; set; } = [];
        public List<RecipeModel> Recipes { get; set; } = [];
        public List<ResearchModel> Research { get; set; } = [];
    }

    sealed class FacilityModel { public string Id { get; set; } = ""; public string Name { get; set; } = ""; public Economy.MarketClass MinClass { get; set; } }
    sealed class ItemModel { public string Id { get; set; } = ""; public string Name { get; set; } = ""; public ItemKind Kind { get; set; } public double UnitTonnes { get; set; } public bool Perishable { get; set; } }
    sealed class RecipeModel
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string Facility { get; set; } = "";
        public int Tier { get; set; }
        public double Seconds { get; set; }
        public bool Starter { get; set; }
        public bool Module { get; set; }
        public Dictionary<string, double>? In { get; set; }
        public Dictionary<string, double>? Out { get; set; }
        public string? Combine { get; set; }
        public string? Skill { get; set; }
        public bool Kit { get; set; }
        public bool Original { get; set; }
    }
    sealed class ResearchModel
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public int Tier { get; set; }
        public double Complexity { get; set; }
        public string[] Needs { get; set; } = Array.Empty<string>();
        public Dictionary<string, double>? In { get; set; }
        public string[] Unlocks { get; set; } = Array.Empty<string>();
        /// <summary>Which skill tree this project grows (catalog data); null = industry.</summary>
        public string? Domain { get; set; }
        /// <summary>What the project grants besides recipes.</summary>
        public string[] Grants { get; set; } = Array.Empty<string>();
    }

    /// <summary>Load the current catalog set's crafting file.</summary>
    public static CraftingCatalog LoadEmbedded()
    {
        // No science catalog is passed in, so ScienceOf falls back to the default one.
        return Load(CatalogSet.Current.Files.Text("crafting.json"), Economy.EconomyCatalog.Default,
            Fitting.HullCatalog.Defs, Fitting.HullCatalog.ClassK, null);
    }

    /// <summary>Load from JSON. Every recipe must name known items and a known
    /// facility; every non-starter recipe must be reachable through research.</summary>
    public static CraftingCatalog Load(string json, Economy.EconomyCatalog economy,
        IReadOnlyList<Fitting.HullDef>? hulls = null, IReadOnlyDictionary<string, double>? classK = null,
        Science.ScienceCatalog? science = null)
    {
        // A JSON literal null deserialises to null, so that case is turned into an error here.
        var f = System.Text.Json.JsonSerializer.Deserialize<FileModel>(json, Options)
                ?? throw new FormatException("Empty crafting file.");
        var facilities = f.Facilities.Select(x => new FacilityDef(x.Id, x.Name, x.MinClass)).ToList();
        // An empty list is refused, as is any repeated facility id.
        if (facilities.Count == 0 || facilities.Select(x => x.Id).Distinct().Count() != facilities.Count)
            throw new FormatException("Facilities must be unique and present.");

        var items = new Dictionary<string, ItemDef>(StringComparer.Ordinal);
        foreach (var x in f.Items)
        {
            // An id may not reuse a non-ammo economy good's id, and may not start with "bp.",
            // because blueprint ids are derived from recipe ids.
            if (!ValidId(x.Id) || (economy.Find(x.Id) is { Ammo: false })
                || x.Id.StartsWith(BlueprintPrefix, StringComparison.Ordinal)
                || !items.TryAdd(x.Id, new ItemDef(x.Id, x.Name, x.Kind, x.UnitTonnes) { Perishable = x.Perishable }))
                throw new FormatException($"Bad or duplicate item id '{x.Id}'.");
            // The negated test also rejects a NaN mass.
            if (x.Kind == ItemKind.Blueprint || !(x.UnitTonnes > 0))
                throw new FormatException($"Item {x.Id}: needs a mass and a non-blueprint kind.");
        }

        var recipes = new List<RecipeDef>();
        var recipeIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var r in f.Recipes)
        {
            // A recipe id is capped at 61 characters so its blueprint id "bp." + id still passes
            // the 64-character ValidId limit.
            if (!ValidId(r.Id) || r.Id.Length > 64 - BlueprintPrefix.Length || !recipeIds.Add(r.Id))
                throw new FormatException($"Bad or duplicate recipe id '{r.Id}'.");
            if (facilities.All(x => x.Id != r.Facility)) throw new FormatException($"Recipe {r.Id}: unknown facility {r.Facility}.");
            if (!(r.Seconds > 0) || r.Tier is < 0 or > 6) throw new FormatException($"Recipe {r.Id}: bad time or tier.");
            int combine;
            // A null combine becomes -1, which IsRefining reads as "not a combine". "C0" through
            // "C5" map to 0–5.
            if (r.Combine is null) combine = -1;
            else if (r.Combine.Length == 2 && r.Combine[0] == 'C' && r.Combine[1] is >= '0' and <= '5') combine = r.Combine[1] - '0';
            else throw new FormatException($"Recipe {r.Id}: bad combine class {r.Combine}.");
            string skill = ""; int skillRank = 0;
            if (r.Skill is { Length: > 0 } s)
            {
                // The last colon splits the value, so a skill name may itself contain colons. For
                // example, "mining.x:3" gives skill mining.x at rank 3. A leading colon (empty
                // skill) is refused.
                var colon = s.LastIndexOf(':');
                if (colon <= 0 || !int.TryParse(s[(colon + 1)..], out skillRank) || skillRank < 1)
                    throw new FormatException($"Recipe {r.Id}: bad skill {s}.");
                skill = s[..colon];
            }
            if (r.Original && (r.Starter || r.Kit))
                throw new FormatException($"Recipe {r.Id}: an original's recipe is never a starter or a kit.");
            recipes.Add(new RecipeDef(r.Id, r.Name, r.Facility, r.Tier, r.Seconds, r.Starter, r.Module,
                Priced(r.In, r.Id, outputs: false), Priced(r.Out, r.Id, outputs: true))
            { Combine = combine, Skill = skill, SkillRank = skillRank, Kit = r.Kit, Original = r.Original });
        }

        // Recycling recipes exist before research is checked, so an unlock that names one is
        // refused because it is a starter. Hull and origin recipes are added later, so research
        // can never unlock them either.
        AppendRecycling(recipes);

        var research = new List<ResearchDef>();
        var taken = new HashSet<string>(StringComparer.Ordinal);
        foreach (var p in f.Research)
        {
            if (!ValidId(p.Id) || research.Any(x => x.Id == p.Id))
                throw new FormatException($"Bad or duplicate research id '{p.Id}'.");
            if (p.Tier is < 1 or > 6 || !(p.Complexity > 0)) throw new FormatException($"Research {p.Id}: bad tier or complexity.");
            if (p.Unlocks.Length == 0 && p.Grants.Length == 0) throw new FormatException($"Research {p.Id}: unlocks nothing.");
            foreach (var u in p.Unlocks)
            {
                // An unlock must name a recipe already loaded that is not a starter. A missing
                // recipe also fails this pattern. Each recipe may be unlocked by at most one
                // project.
                if (recipes.FirstOrDefault(r => r.Id == u) is not { Starter: false })
                    throw new FormatException($"Research {p.Id}: unlocks {u}, which is not a learnable recipe.");
                if (!taken.Add(u)) throw new FormatException($"Recipe {u} is unlocked by two projects.");
            }
            research.Add(new ResearchDef(p.Id, p.Name, p.Tier, p.Complexity, p.Needs,
                Priced(p.In, p.Id, outputs: false), p.Unlocks) { Domain = string.IsNullOrEmpty(p.Domain) ? "industry" : p.Domain, Grants = p.Grants });
        }
        foreach (var p in research)
            foreach (var n in p.Needs)
                if (research.All(x => x.Id != n)) throw new FormatException($"Research {p.Id}: needs unknown {n}.");
        foreach (var r in recipes)
            if (!r.Starter && !r.Original && !taken.Contains(r.Id) && r.Id != "craft.lantern_cargo")
                throw new FormatException($"Recipe {r.Id}: not a starter and no research unlocks it.");

        taken = new HashSet<string>(StringComparer.Ordinal);
        // Projects are released in layers: each pass takes every project whose needs are all
        // taken. A pass that finds nothing while projects remain means a cycle, and that includes
        // a project that needs itself. The unknown-needs check above must run first, or a missing
        // need would be reported as a cycle.
        while (taken.Count < research.Count)
        {
            var ready = research.Where(p => !taken.Contains(p.Id) && p.Needs.All(taken.Contains)).ToList();
            if (ready.Count == 0) throw new FormatException("The research graph has a cycle.");
            foreach (var p in ready) taken.Add(p.Id);
        }
        if (f.MaxRuns < 1 || !(f.ResearchHours > 0)) throw new FormatException("maxRuns and researchHours must be positive.");

        // Only recipes added by OriginRecipes get recycling here. The ones counted before already
        // passed through AppendRecycling, and running it again would only skip on id clashes.
        var assembledFrom = recipes.Count;
        OriginRecipes.Append(recipes, items);
        AppendRecycling(recipes.Skip(assembledFrom));

        var industry = IndustryDef.From(f.Industry, items, id => items.ContainsKey(id) || economy.Find(id) is not null);
        foreach (var r in industry.HullRecipes(hulls ?? Array.Empty<Fitting.HullDef>(),
                                               classK ?? new Dictionary<string, double>(), items))
            if (recipeIds.Add(r.Id)) recipes.Add(r);
        var originals = OriginalsDef.From(f.Originals, recipes, id => items.ContainsKey(id) || economy.Find(id) is not null);
        foreach (var r in recipes.Where(r => r.Original))
            if (originals.Row(r.Id) is null) throw new FormatException($"Recipe {r.Id}: an original's recipe needs an originals row.");
        // A derived reverse project with the id of a catalog project is dropped. Both sets share
        // one lookup below, and ToDictionary throws on a duplicate id.
        var reverseProjects = ReverseEngineering.Derive(recipes).Where(p => research.All(x => x.Id != p.Id)).ToList();
        var rigs = RigsDef.From(f.Rigs);
        var recycling = RecyclingDef.From(f.Recycling,
            id => items.ContainsKey(id) || economy.Find(id) is not null
                  || (Science.ScienceCatalog.IsSampleId(id) && (science is null || science.SampleDef(id) is not null)));
        // This check runs last, but any match still refuses the whole file.
        if (facilities.Any(x => x.Id == "rigshop")) throw new FormatException("Facility rigshop is the host's, never a station class's.");
        return new CraftingCatalog
        {
            Facilities = facilities, Items = items.Values.ToList(), Recipes = recipes, Research = research,
            MaxRuns = f.MaxRuns, XpTree = f.XpTree, ModuleTimeSkill = f.ModuleTimeSkill ?? "",
            ModuleTimePerRank = f.ModuleTimePerRank, ModuleTimeFromRank = f.ModuleTimeFromRank,
            ResearchHours = f.ResearchHours, Industry = industry, Originals = originals,
            ReverseProjects = reverseProjects, _science = science, Rigs = rigs, Recycling = recycling,
            _items = items, _recipes = recipes.ToDictionary(r => r.Id, StringComparer.Ordinal),
            _research = research.Concat(reverseProjects).ToDictionary(p => p.Id, StringComparer.Ordinal)
        };

        static bool ValidId(string id) => !string.IsNullOrWhiteSpace(id) && id.Length <= 64;

        List<(string, double)> Priced(Dictionary<string, double>? lines, string owner, bool outputs)
        {
            // Every recipe and project needs at least one line, each quantity must be in (0, 1 000
            // 000], and NaN is rejected. Outputs must be crafting items. Inputs may also be
            // economy goods.
            if (lines is null || lines.Count == 0) throw new FormatException(owner + ": needs " + (outputs ? "outputs" : "inputs") + ".");
            foreach (var (id, qty) in lines)
            {
                if (!(qty > 0) || qty > 1_000_000) throw new FormatException(owner + ": bad quantity for " + id + ".");
                if (outputs ? !items.ContainsKey(id) : !(items.ContainsKey(id) || economy.Find(id) is not null))
                    throw new FormatException(owner + ": unknown item " + id + ".");
            }
            // Sorted, so the slice and a save's encoding never depend on JSON order.
            return lines.OrderBy(kv => kv.Key, StringComparer.Ordinal).Select(kv => (kv.Key, kv.Value)).ToList();
        }

        // `from` may be a lazy view of `recipes`, which this loop appends to. ToArray snapshots it
        // first so the list is not changed while it is being enumerated.
        void AppendRecycling(IEnumerable<RecipeDef> from)
        {
            // One recycling recipe per single-output module recipe, derived, so a
            // new module needs no code here; it gives back RecycleBase of the inputs.
            foreach (var r in from.ToArray())
            {
                if (!r.Module || r.Recycle || r.Outputs.Count != 1 || r.Outputs[0].Qty != 1
                    || Unrecyclable.Contains(r.Outputs[0].Item)) continue;
                var id = RecyclePrefix + (r.Id.StartsWith("craft.", StringComparison.Ordinal)
                                            ? r.Id[6..] : r.Id);
                // The derived id obeys the same blueprint-length cap. An id that is too long, or
                // one that clashes with an existing recipe id, skips that module without an error.
                if (id.Length > 64 - BlueprintPrefix.Length || !recipeIds.Add(id)) continue;
                var name = items.TryGetValue(r.Outputs[0].Item, out var def) ? def.Name : r.Outputs[0].Item;
                // Recycling runs in the workshop at half the build time, never under 1 s. It is
                // flagged starter, so research never unlocks it and the reachability check passes
                // it. It is not a module recipe, so it never recycles itself. It consumes the one
                // module and returns RecycleBase of each input, rounded to 4 places. For example,
                // 5 steel becomes 2 steel.
                recipes.Add(new RecipeDef(id, "Recycle " + name, "workshop", r.Tier,
                        Math.Max(1, r.Seconds * 0.5), true, false,
                        [(r.Outputs[0].Item, 1)], r.Inputs.Select(i => (i.Item, Math.Round(i.Qty * RecycleBase, 4))).ToList())
                    { Recycle = true });
            }
        }
    }

    public RecipeDef? HullRecipe(string hullId) => Recipe(HullRecipePrefix + hullId);

    /// <summary>An item's definition: the catalog's own, a science sample, or
    /// one derived from the item it is a variant of; null when unknown.</summary>
    public ItemDef? Item(string id)
    {
        // Sources are tried in this order, and the first that matches decides. Variants copy their
        // base definition under the asked id.
        var own = _items.GetValueOrDefault(id);
        if (own is not null) return own;
        if (Science.ScienceCatalog.IsSampleId(id)) return ScienceOf.SampleDef(id);
        if (Science.BlightRules.RanksOf(id).HasValue && _items.GetValueOrDefault("blight.canister") is { } canister)
            return canister with { Id = id };
        if (Survey.SiteCharts.BaseOf(id) is { } baseId && _items.GetValueOrDefault(baseId) is { } site)
            return site with { Id = id };
        if (RigsDef.PlainOf(id) is { } plain && Fitting.Modules.Find(id) is { } module)
            return _items.GetValueOrDefault(plain) is { } plainItem
                ? plainItem with { Id = id, Name = module.Name }
                : new ItemDef(id, module.Name, ItemKind.Module, Math.Max(BlueprintTonnes, module.MassTonnes));
        return null;
    }

    /// <summary>The science catalog samples and data are read from; the default
    /// one when none was given.</summary>
    public Science.ScienceCatalog ScienceOf { get => _science ?? Science.ScienceCatalog.Default; init => _science = value; }
    Science.ScienceCatalog? _science;

    /// <summary>A catalog recipe, or the outcome of a rig JOB — the parts
    /// and the labour, derived per rig and bill (Crafting.Rigs).</summary>
    public RecipeDef? Recipe(string id)
    {
        var r = _recipes.GetValueOrDefault(id);
        // Rig job ids are not table rows. They are derived on demand from the rigs catalog.
        if (r is null && IsRigJob(id)) r = Rigs.RecipeFor(this, id);
        return r;
    }

    /// <summary>What an item is worth: its own price, else the cheapest cost per
    /// unit of making it from priced inputs, looking <paramref name="depth"/>
    /// recipes deep; 0 when no price is found.</summary>
    public double MadeValue(string item, Func<string, double> price, int depth = 3)
    {
        // A positive price ends the search. Depth counts down per level, so a cycle of recipes
        // cannot recurse forever.
        var own = price(item);
        if (own > 0) return own;
        if (depth <= 0) return 0;
        double best = 0;
        foreach (var r in Recipes)
        {
            // Recycling and original recipes are skipped, so a module's value never comes from
            // taking it apart.
            if (r.Recycle || r.Original) continue;
            double q = r.Outputs.Where(o => o.Item == item).Sum(o => o.Qty);
            if (q <= 0) continue;
            double cost = 0;
            foreach (var (i, qty) in r.Inputs)
            {
                var up = MadeValue(i, price, depth - 1);
                // A single input with no value disqualifies the whole recipe.
                if (up <= 0) { cost = -1; break; }
                cost += up * qty;
            }
            // The cost is per unit made. For example, 3 inputs at 10 that make 2 units give 15
            // each. The cheapest recipe wins.
            if (cost > 0 && (best <= 0 || cost / q < best)) best = cost / q;
        }
        return best;
    }

    /// <summary>A rig's recipe ids are derived per job, not lookup rows; their
    /// item lines come from the rigs catalog.</summary>
    public static bool IsRigJob(string id) => id.StartsWith("rig.", StringComparison.Ordinal)
        || id.StartsWith("rerig.", StringComparison.Ordinal) || id.StartsWith("bodge.", StringComparison.Ordinal)
        || id.StartsWith("unrig.", StringComparison.Ordinal);

    /// <summary>
    /// This also finds derived reverse-engineering projects, not only catalog research.
    /// </summary>
    public ResearchDef? Project(string id) => _research.GetValueOrDefault(id);

    public IEnumerable<RecipeDef> StarterRecipes => Recipes.Where(r => r.Starter);

    /// <summary>The blueprint item a recipe's teacher carries.</summary>
    public static string BlueprintOf(string recipeId) => BlueprintPrefix + recipeId;

    /// <summary>The recipe an item teaches when used — a world-prebuilt
    /// blueprint "bp.&lt;recipe&gt;"; null for anything else (including an
    /// original, whose recipe a pattern READS, never teaches).</summary>
    public RecipeDef? Teaches(string item)
    {
        if (!item.StartsWith(BlueprintPrefix, StringComparison.Ordinal)) return null;
        var r = Recipe(item[BlueprintPrefix.Length..]);
        // An original's blueprint teaches nothing, even though the recipe exists.
        return r is not null && !r.Original ? r : null;
    }

    /// <summary>Tonnes one unit of an item takes in a hold. Lexicon entries,
    /// light keeps, blueprints and patterns weigh <see cref="BlueprintTonnes"/>;
    /// science data weighs what its rules say; anything unknown one tonne.</summary>
    public double UnitTonnes(string item)
    {
        // Lexicon entries and light keeps weigh BlueprintTonnes even before the item lookup runs.
        if (item.StartsWith("lexicon:", StringComparison.Ordinal)
            || Logistics.StoryLines.IsLightKeep(item)) return BlueprintTonnes;
        if (Item(item) is { } def) return def.UnitTonnes;
        if (Teaches(item) is not null || Originals.Pattern(this, item) is not null) return BlueprintTonnes;
        return Science.ScienceCatalog.IsData(item) && ScienceOf.DataDomainOf(item) is not null
            ? ScienceOf.Rules.DataUnitTonnes : 1;
    }

    /// <summary>Does this item decay? Only what the catalog says is perishable.</summary>
    public bool Perishable(string item) => Item(item)?.Perishable ?? false;

    /// <summary>The facilities a port of this class has.</summary>
    public IEnumerable<FacilityDef> FacilitiesAt(Economy.MarketClass cls) =>
        Facilities.Where(f => cls >= f.MinClass);

    /// <summary>Seconds <paramref name="runs"/> runs of this recipe take, after
    /// the character's skills.</summary>
    public long CraftSeconds(RecipeDef recipe, int runs, Skills.SkillSet? skills = null)
    {
        double time = 1;
        if (recipe.Module && skills is not null)
        {
            double bonus = 0;
            if (ModuleTimeSkill.Length > 0 && skills.Catalog.Find(ModuleTimeSkill)?.Effects
                    .Any(e => e.Stat == "build_time") == true)
                bonus += skills.Stat("build_time");
            else if (ModuleTimeSkill.Length > 0)
                bonus -= ModuleTimePerRank * Math.Clamp(skills.Rank(ModuleTimeSkill) - ModuleTimeFromRank + 1,
                                                        0, 5 - ModuleTimeFromRank + 1);
            var family = FamilyTimeStat(recipe);
            if (family is not null) bonus += skills.Stat(family);
            if (MachineModule(recipe)) bonus += skills.Stat("build_time_machine");
            // However the bonuses add up, a module job is at most 30% faster.
            time += Math.Max(-0.3, bonus);
        }
        else if (skills is not null && recipe.Outputs.Any(o => o.Item == DriveCore))
        {
            time += Math.Max(-0.3, skills.Stat(BuildTimeLongJump));
        }
        else if (skills is not null && IsAmmunition(recipe))
        {
            time += Math.Max(-0.3, skills.Stat(BuildTimeAmmunition));
        }
        if (recipe.Id == FertilizerRecipe && skills is not null && skills.LiveRank("mining.organics") >= 3) time *= 0.75;
        if (recipe.Recycle && skills is not null)
        {
            // Each rank of salvage recycling cuts 10%, and then the family's recycle_time_ factor
            // applies. At rank 3 with no family stat the factor is 0.7.
            time *= (1 - RefineryServiceShare * skills.LiveRank("salvage.recycling")) * RecycleTimeFactor(recipe, skills);
        }
        // Refinery practice rank 1 gives 0.9. Rank 2 and up use OwnedRefineryFailure (0.8) as the
        // time factor.
        if (IsRefining(recipe) && skills?.LiveRank("mining.refinery_practice") is { } wp and >= 1) time *= wp == 1 ? 0.9 : OwnedRefineryFailure;
        time *= RefiningRules.C0BatchFactor(recipe, skills);
        time *= ModuleLines.TimeFactor(recipe, skills, this);
        // Ceiling drops 1e-9 first so floating noise does not add a second. For example, 100 s × 3
        // runs × 0.9 gives 270.00000000000003, which rounds up to 270 and not 271. A product that
        // is already a whole number is kept as it is.
        return (long)Math.Ceiling(recipe.Seconds * runs * time - 1e-9);
    }

    /// <summary>Is this a module recipe whose module is of the AI socket standard?</summary>
    public static bool MachineModule(RecipeDef recipe) =>
        recipe.Module && recipe.Outputs.Count > 0
        && Fitting.Modules.Find(recipe.Outputs[0].Item) is { Standard: Fitting.SocketStandard.Ai };

    /// <summary>A refinery run that is not a combine.</summary>
    public static bool IsRefining(RecipeDef recipe) => recipe.Facility == "refinery" && recipe.Combine < 0;

    /// <summary>Build-time stat for a recipe's family, from what the recipe
    /// makes; null when none applies.</summary>
    public static string? FamilyTimeStat(RecipeDef recipe)
    {
        foreach (var o in recipe.Outputs)
        {
            if (o.Item == DriveCore) return BuildTimeLongJump;
            if (Fitting.Modules.Find(o.Item) is not { } m) continue;
            if (m.LongJumpSkip > 0 || m.ChainJumps > 0) return BuildTimeLongJump;
            if (m.ShieldBoost > 0) return "build_time_shields";
            if (m.ArmourBoost > 0 || m.HullBoost > 0 || m.EmpProtection > 0) return "build_time_armour";
            if (m.Beam is not null || m.Driver is not null || m.Emp is not null || m.PointDefence is not null || m.Decoy is not null) return "build_time_weapons";
            if (m.Mining is not null) return "build_time_mining_tools";
            if (m.ThrustKn > 0) return "build_time_engines";
            if (m.DetectionKm > 0 || m.TranslatorCap > 0) return "build_time_sensors";
            if (m.CargoTonnes > 0 || m.ColonistPods > 0) return "build_time_cargo";
            if (m.Bay is not null || m.BoardingPoints > 0 || m.EscortUnits > 0 || m.HoseRate > 0) return "build_time_utility";
        }
        return null;
    }

    public long ResearchSeconds(ResearchDef project)
        => (long)Math.Ceiling(ResearchHours * 3600 * Math.Pow(3, project.Tier) * project.Complexity - 1e-9);

    public CraftRefusal CanCraft(string recipeId, int runs, IReadOnlySet<string> known, IEnumerable<string> facilitiesHere,
                                 Func<string, double> have, Skills.SkillSet? skills = null, int originalUses = 0)
    {
        // The checks run in this order so the first failing gate decides the refusal that is
        // reported.
        if (Recipe(recipeId) is not { } recipe) return CraftRefusal.Unknown;
        if (runs < 1 || runs > ModuleLines.RunCap(recipe, skills, this)) return CraftRefusal.BadRuns;
        // An original is gated by the uses remaining, not by knowing it. Any other recipe needs to
        // be a starter or known.
        if (recipe.Original ? originalUses < runs : !recipe.Starter && !known.Contains(recipe.Id))
            return CraftRefusal.NotKnown;
        if (IsRigJob(recipe.Id) && runs != 1) return CraftRefusal.BadRuns;
        // A bodge job of a non-starter recipe also requires knowing the recipe it bodges.
        if (recipe.Id.StartsWith("bodge.", StringComparison.Ordinal)
            && Recipe(recipe.Id["bodge.".Length..]) is { Starter: false } of && !known.Contains(of.Id))
            return CraftRefusal.NotKnown;
        if (!CombineAllowed(recipe, skills)) return CraftRefusal.NeedsSkill;
        if (recipe.Skill.Length > 0 && (skills?.LiveRank(recipe.Skill) ?? 0) < recipe.SkillRank)
            return CraftRefusal.NeedsSkill;
        if (recipe.Kit && !IndustryRules.KitAllowed(recipe.Tier, skills)) return CraftRefusal.NeedsSkill;
        if (recipe.Hull.Length > 0 && !IndustryRules.HullAllowed(recipe.Tier, skills)) return CraftRefusal.NeedsSkill;
        if (!ModuleLines.Allowed(recipe, skills)) return CraftRefusal.NeedsSkill;
        if (!facilitiesHere.Contains(recipe.Facility)) return CraftRefusal.NoFacility;
        // The 1e-9 slack keeps a stock that is equal to the need but off by floating noise from
        // being refused.
        foreach (var (item, qty) in Inputs(recipe, runs, skills)) if (have(item) + 1e-9 < qty) return CraftRefusal.MissingInputs;
        return CraftRefusal.None;
    }

    /// <summary>Which skill + rank stands between a character and a recipe, or
    /// null. The same gates CanCraft checks, as one lookup for messages that need
    /// to say what is missing, not merely that something is.</summary>
    public static (string Skill, int Rank)? MissingSkill(RecipeDef r, Skills.SkillSet? skills)
    {
        // This mirrors CombineAllowed. Below C3, or when the certification rank is two or more
        // under attunement, the certification skill at attunement − 1 is what is missing.
        // Otherwise exotic processing is.
        if (!CombineAllowed(r, skills))
            return r.Combine < 3 || CombineClasses[r.Combine].Atune - (skills?.LiveRank("mining.advanced_refining") ?? 0) >= 2
                ? (CombineSkill(r.Combine), CombineClasses[r.Combine].Atune - 1)
                : ("mining.exotic_processing", ExoticRank[r.Combine]);
        if (r.Skill.Length > 0 && (skills?.LiveRank(r.Skill) ?? 0) < r.SkillRank)
            return (r.Skill, r.SkillRank);
        if (r.Kit && IndustryRules.HullCellFor(r.Tier, skills, true) is { } kit) return kit;
        if (r.Hull.Length > 0 && IndustryRules.HullCellFor(r.Tier, skills, false) is { } cell) return cell;
        return ModuleLines.Missing(r, skills);
    }

    /// <summary>What <paramref name="runs"/> runs of a recipe consume, after the
    /// character's skills.</summary>
    public static IReadOnlyList<(string Item, double Qty)> Inputs(RecipeDef recipe, int runs,
        Skills.SkillSet? skills)
    {
        // A rig job's parts come from the rigs catalog, not a recipe row.
        if (IsRigJob(recipe.Id) && Default.Rigs.Inputs(recipe, Default, skills) is { } rig)
            return rig.Select(i => (i.Id, i.Amount * runs)).ToArray();
        var factor = ModuleLines.InputFactor(recipe, skills) * runs;
        var fort = recipe.Outputs.Count > 0 && Territory.StarForts.IsPart(recipe.Outputs[0].Item)
            ? Territory.StarForts.MaterialFactor(skills?.LiveRank("manufacturing.fortification") ?? 0) : 1d;
        // For star-fort parts only the fortification factor applies, and it skips inputs that are
        // themselves star-fort parts. The module-line, drift and ordnance factors are not applied
        // on this path.
        if (fort != 1) return recipe.Inputs.Select(i => (i.Item, i.Qty * runs * (Territory.StarForts.IsPart(i.Item) ? 1d : fort))).ToArray();
        double drift = skills is not null && recipe.Outputs.Any(o => o.Item == DriveCore)
            ? 1 + skills.Stat(DriftAlloyInput) : 1;
        if (skills is not null && GuidedOrdnance(recipe)) factor *= 1 + skills.Stat(OrdnanceMaterials);
        // The drive-core drift factor scales only the drift alloy line.
        return recipe.Inputs.Select(i => (i.Item, i.Qty * factor * (i.Item == DriftAlloy ? drift : 1))).ToArray();
    }

    /// <summary>A run whose outputs are all ammunition.</summary>
    public static bool IsAmmunition(RecipeDef recipe) =>
        !recipe.Recycle && recipe.Outputs.Count > 0 &&
        recipe.Outputs.All(o => o.Item.StartsWith("ammo.", StringComparison.Ordinal));

    /// <summary>An ammunition run of guided rounds only — missiles, decoys,
    /// torpedoes.</summary>
    public static bool GuidedOrdnance(RecipeDef recipe) =>
        IsAmmunition(recipe) && recipe.Outputs.All(o => o.Item.StartsWith("ammo.missile_", StringComparison.Ordinal)
            || o.Item.StartsWith("ammo.decoy_", StringComparison.Ordinal) || o.Item == "ammo.torpedo");

    public const string OrdnanceMaterials = "ordnance_materials";
    public const string DriveCore = "part.drive_core";
    public const string DriftAlloy = "mat.drift_alloy";
    public const string DriftAlloyInput = "drift_alloy_input";
    public const string BuildTimeLongJump = "build_time_long_jump";

    public CraftRefusal CanResearch(string projectId, IReadOnlySet<string> done,
                                    IEnumerable<string> facilitiesHere, Func<string, double> have)
    {
        if (Project(projectId) is not { } p) return CraftRefusal.Unknown;
        if (done.Contains(p.Id)) return CraftRefusal.Done;
        if (p.Needs.Any(n => !done.Contains(n))) return CraftRefusal.NeedsResearch;
        if (!facilitiesHere.Contains("lab")) return CraftRefusal.NoFacility;
        foreach (var (item, qty) in p.Inputs) if (have(item) + 1e-9 < qty) return CraftRefusal.MissingInputs;
        return CraftRefusal.None;
    }

    public static CraftingCatalog Default => CatalogSet.Current.Get(Part);

    /// <summary>The recycling recipe that takes this module apart, or null.</summary>
    public RecipeDef? RecycleRecipeOf(string moduleId)
    {
        // The map is built once, on first use, keyed by the module a recycling recipe consumes. If
        // two recipes consume the same module, the first is kept.
        _recycleOf ??= Recipes.Where(r => r.Recycle && r.Inputs.Count > 0)
            .GroupBy(r => r.Inputs[0].Item, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
        return _recycleOf.GetValueOrDefault(moduleId);
    }
    Dictionary<string, RecipeDef>? _recycleOf;

    /// <summary>What recycling these modules returns of one item, at the given ranks.</summary>
    public double ReturnsOf(IEnumerable<string> modules, string item, Func<string, int> rankOf)
    {
        double amount = 0;
        foreach (var m in modules)
            if (RecycleRecipeOf(m) is { } r)
                foreach (var (i, v) in RecycleReturns(r, rankOf)) if (i == item) amount += v;
        return amount;
    }

    /// <summary>The re-fit certification fee's share of the modules' value.</summary>
    public const double CertificationShare = 0.15;

    /// <summary>The refinery's fee share of output value; also the recycling
    /// time cut per rank of salvage recycling.</summary>
    public const double RefineryServiceShare = 0.1;

    public const string ScrapRecipe = "recycle.scrap";
    public const double OwnedRefineryFailure = 0.8;
    public const string BuildTimeAmmunition = "build_time_ammunition";

    /// <summary>What building modules costs in certification — CertificationShare
    /// of the made modules' value.</summary>
    public static long CertificationFee(RecipeDef recipe, IEnumerable<(string Item, double Qty)> outputs)
    {
        if (!recipe.Module || recipe.Recycle) return 0;
        double value = outputs.Sum(o => Fitting.Modules.Find(o.Item) is { } m
            ? Fleet.Shipyards.ModuleValue(m) * o.Qty : 0);
        // The fee rounds half away from zero. For example, a value of 1003 gives 150.45, which
        // becomes 150.
        return (long)Math.Round(CertificationShare * value, MidpointRounding.AwayFromZero);
    }

    /// <summary>The skill tree a recipe's Xp goes to: salvage for recycling,
    /// mining for refining, else <paramref name="fallback"/>.</summary>
    public static string XpTreeOf(RecipeDef? recipe, string fallback)
    {
        if (recipe is not null && (recipe.Recycle || recipe.Id == ScrapRecipe)) return "salvage";
        if (recipe is not null && IsRefining(recipe)) return "mining";
        return fallback;
    }

    /// <summary>What a refinery charges for a run it does not own — a share of
    /// the outputs' price.</summary>
    public static long RefineryFee(RecipeDef recipe, IEnumerable<(string Item, double Qty)> outputs,
                                   bool ownedRefinery, Func<string, double> price)
    {
        if (!IsRefining(recipe) || ownedRefinery || recipe.Recycle) return 0;
        double value = outputs.Sum(o => price(o.Item) * o.Qty);
        return (long)Math.Round(RefineryServiceShare * value, MidpointRounding.AwayFromZero);
    }

    /// <summary>Multiplier on one output of a run: recycling share, scrap
    /// processing, or refining yield.</summary>
    public static double OutputFactor(RecipeDef recipe, string item, Skills.SkillSet? skills,
                                      bool ownedRefinery = false, bool grownHull = false)
    {
        if (!recipe.Recycle)
            return recipe.Id == ScrapRecipe ? ScrapFactor(skills) : RefineYield(recipe, skills, ownedRefinery, grownHull);
        // Recycling outputs were stored at RecycleBase of the inputs, so dividing the skill share
        // by RecycleBase rescales them. For example, a share of 0.5 / 0.4 = 1.25 turns a stored 2
        // steel into 2.5. Items a recycling run does not list as outputs keep a factor of 1.
        return recipe.Outputs.Any(o => o.Item == item) ? RecycleShare(item, skills) / RecycleBase : 1;
    }

    public static double ScrapFactor(Skills.SkillSet? skills)
        => 1 + 0.05 * Math.Min(2, skills?.LiveRank("salvage.scrap_processing") ?? 0);

    /// <summary>Per combine class C0–C5: the base failure chance, the least
    /// failure chance, and the certification rank the class is tuned for.</summary>
    public static readonly (double Exposure, double Waste, int Atune)[] CombineClasses =
        [(0, 0, 0), (.08, .01, 1), (.12, .02, 3), (.18, .04, 1), (.24, .06, 2), (.30, .08, 3)];
    /// <summary>The exotic processing rank each combine class needs.</summary>
    public static readonly int[] ExoticRank = [0, 0, 0, 1, 3, 3];
    /// <summary>The certification skill behind each smelter class (world content).</summary>
    public static string CombineSkill(int combine) =>
        combine < 3 ? "mining.combine_casting" : "mining.advanced_refining";

    /// <summary>A combine run is blocked without the submitter's certification —
    /// C0 needs none.</summary>
    public static bool CombineAllowed(RecipeDef recipe, Skills.SkillSet? skills) =>
        recipe.Combine <= 0 || ((skills?.LiveRank(CombineSkill(recipe.Combine)) ?? 0) >= CombineClasses[recipe.Combine].Atune - 1
                               && (skills?.LiveRank("mining.exotic_processing") ?? 0) >= ExoticRank[recipe.Combine]);

    /// <summary>The chance one combine run fails; 1 when the class cannot be run.</summary>
    public static double CombineFailure(RecipeDef recipe, Skills.SkillSet? skills, double facility = 1)
    {
        if (recipe.Combine <= 0) return 0;
        var (exposure, waste, atune) = CombineClasses[recipe.Combine];
        int rank = skills?.LiveRank(CombineSkill(recipe.Combine)) ?? 0;
        int short_ = atune - rank;
        if (short_ >= 2) return 1;                      // two and more below the attunement: it can't be run at all
        if (recipe.Combine >= 3)
        {
            // Each rank above attunement cuts the exposure by CertificationShare (15%). For C4
            // (exposure .24, attunement 2) at rank 4: 0.24 × 0.7 = 0.168. A large surplus can
            // drive f to zero or below, and the Waste floor then applies.
            double f = exposure * (1 - CertificationShare * Math.Max(0, rank - atune)) * facility
                     * RefiningRules.CombineFamilyFactor(recipe, skills);
            if (recipe.Combine == 3 && skills?.LiveRank("mining.exotic_processing") >= 2) f *= 0.85;
            if (short_ == 1) f *= 2;
            return Math.Max(waste, f);
        }
        // Classes C1–C2 scale by the combine_failure stat instead of rank surplus. Being one rank
        // short still doubles the chance, and the result never goes below Waste.
        double out_ = exposure * (1 + (skills?.Stat("combine_failure") ?? 0)) * RefiningRules.CombineFamilyFactor(recipe, skills) * facility;
        return Math.Max(waste, short_ == 1 ? out_ * 2 : out_);
    }

    /// <summary>How many of <paramref name="runs"/> fail at this failure chance,
    /// drawn from a generator seeded with <paramref name="seed"/>.</summary>
    public static int FailedRuns(double failure, int runs, ulong seed)
    {
        if (failure <= 0) return 0;
        if (failure >= 1) return runs;
        // The same seed always yields the same failure count. Each run is one independent draw.
        var rng = new SplitMix(seed);
        int failed = 0;
        for (int i = 0; i < runs; i++)
            if (rng.NextDouble() < failure) failed++;
        return failed;
    }

    public static ulong StableHash(string id)
    {
        // This is 64-bit FNV-1a over UTF-16 code units. Unlike string.GetHashCode, it gives the
        // same value in every process.
        const ulong fnvOffsetBasis = 14695981039346656037UL, prime = 1099511628211UL;
        ulong hash = fnvOffsetBasis;
        foreach (var c in id) { hash ^= c; hash *= prime; }
        return hash;
    }

    /// <summary>Output multiplier of a refining run, from skills, an owned
    /// refinery and a grown hull, capped.</summary>
    public static double RefineYield(RecipeDef recipe, Skills.SkillSet? skills, bool ownedRefinery = false, bool grownHull = false)
    {
        if (!IsRefining(recipe)) return 1;
        double y = skills is null ? 0
                 : recipe.Tier == 0 ? skills.Stat("refine_yield_r0")
                 : skills.Stat("refine_yield_r1r2");
        if (grownHull && skills is not null && recipe.Tier == 0) y += skills.Stat("refine_yield_grown");
        if (ownedRefinery) y += 0.05;
        // The bonus is capped at +8% whatever the sources. An owned refinery alone gives +5%.
        return 1 + Math.Min(y, 0.08);
    }

    /// <summary>Which ore family a material recycles into, or null.</summary>
    public static Mining.OreFamily? RecycleFamily(string item) => item switch
    {
        "mat.steel" or "mat.hull_steel" or "mat.aluminium"
        or "mat.carbon_fibre" or "mat.titanium_bar" or "mat.tungsten_rod" or "mat.iridium_bar" => Mining.OreFamily.Structure,
        "mat.glass" or "mat.magnet_alloy" or "mat.tuned_quartz" or "mat.copper_wire"
        or "mat.silicon_stock" or "mat.clean_silicon" or "mat.platinum_foil" or "mat.rare_earth_magnet" => Mining.OreFamily.Circuit,
        "mat.reactor_fuel" or "mat.ember_charge" or "part.power_cell" or "mat.battery_lithium" => Mining.OreFamily.Energy,
        "mat.refined_sulphur" or "mat.purified_water" or "mat.shiver_coolant" => Mining.OreFamily.Volatile,
        "mat.fertilizer" or "mat.nutrient_gel" or "mat.amber_resin" or "mat.graft_culture" => Mining.OreFamily.Life,
        _ => null,
    };

    /// <summary>A recycling skill's stat for a kind + a family — or 0 when no
    /// family applies.</summary>
    public static double RecycleStat(Skills.SkillSet skills, string kind, Mining.OreFamily? family) => family switch
    {
        Mining.OreFamily.Structure => skills.Stat(kind + "structure"),
        Mining.OreFamily.Circuit => skills.Stat(kind + "circuit"),
        Mining.OreFamily.Energy => skills.Stat(kind + "energy"),
        Mining.OreFamily.Volatile => skills.Stat(kind + "volatile"),
        Mining.OreFamily.Life => skills.Stat(kind + "life"),
        _ => 0,
    };

    public static double RecycleShare(string item, Skills.SkillSet? skills)
    {
        double s = RecycleBase;
        if (skills is null) return s;
        // Each recycling rank adds 0.02 and the family stat adds on top. The sum is capped at
        // RecycleCap. For example, rank 5 with no stat gives 0.4 + 0.1 = 0.5.
        s += 0.02 * skills.LiveRank("salvage.recycling");
        s += RecycleStat(skills, "recycle_points_", RecycleFamily(item));
        return Math.Min(RecycleCap, s);
    }

    /// <summary>Which family a recycling recipe mills in — its input's family,
    /// else the family making up most of its outputs.</summary>
    public Mining.OreFamily? RecycledModuleFamily(RecipeDef recipe)
    {
        if (recipe.Inputs.Count > 0 && Recycling.FamilyOf(recipe.Inputs[0].Item) is { } from) return from;
        Mining.OreFamily? best = null; var tonnes = 0d;
        var tally = new Dictionary<Mining.OreFamily, double>();
        // The family totals build up across output lines. Only a strictly larger total replaces
        // the leader, so on a tie the family that reached it first is kept.
        foreach (var o in recipe.Outputs)
            if (RecycleFamily(o.Item) is { } f && (tally[f] = tally.GetValueOrDefault(f) + o.Qty) > tonnes)
                (best, tonnes) = (f, tally[f]);
        return best;
    }

    /// <summary>A recycling job's time multiplier from the family's
    /// recycle_time_ stat.</summary>
    public double RecycleTimeFactor(RecipeDef recipe, Skills.SkillSet skills)
        => 1 + RecycleStat(skills, "recycle_time_", RecycledModuleFamily(recipe));

    /// <summary>What recycling <paramref name="recipe"/> returns for one run.</summary>
    public IEnumerable<(string Item, double Qty)> RecycleReturns(RecipeDef recipe, Skills.SkillSet? skills)
        => skills is null ? Array.Empty<(string Item, double Qty)>() : RecycleReturns(recipe, s => skills.LiveRank(s));

    /// <summary>What queueing <paramref name="recipe"/> shows: the product plus
    /// its recycling returns for the submitter's skills.</summary>
    public IEnumerable<(string Item, double Qty)> QueuedOutputs(RecipeDef recipe, Skills.SkillSet? skills)
        => recipe.Outputs.Concat(RecycleReturns(recipe, skills));

    /// <summary>One recycling run's extra returns at the given ranks: each
    /// return row that matches the module's standard, family or origin family
    /// pays its fixed amount plus its amount per tonne of the module.</summary>
    public IEnumerable<(string Item, double Qty)> RecycleReturns(RecipeDef recipe, Func<string, int> rankOf)
    {
        // This is an iterator, so none of it runs until the result is enumerated.
        if (!recipe.Recycle || recipe.Inputs.Count == 0 || Recycling.Returns.Count == 0) yield break;
        var moduleId = recipe.Inputs[0].Item;
        var fam = Fitting.OriginModules.FamilyOf(moduleId).Family;
        double tonnes = Item(moduleId)?.UnitTonnes ?? 0;
        var refined = RecycledModuleFamily(recipe);
        foreach (var r in Recycling.Returns)
        {
            if (rankOf(r.Skill) < r.Rank) continue;
            // A row keyed by socket standard matches only that standard. Failing that, a row keyed
            // by family compares with the family milled. Only after that is the origin family
            // checked against the row's module list.
            if (r.Standard is { } wanted
                ? Fitting.Modules.Find(moduleId)?.Standard != wanted
                : r.Family is { } need
                  ? refined != need
                  : !r.Modules.Contains(fam, StringComparer.Ordinal)) continue;
            // For example, Each 1 plus PerTonne 0.5 on a 4 t module pays 3. A module of unknown
            // mass counts as 0 t. Amounts that round to 0 are not returned.
            var amt = Math.Round(r.Each + r.PerTonne * tonnes, 4);
            if (amt > 0) yield return (r.Item, amt);
        }
    }
}
