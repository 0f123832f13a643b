using System.Text.Json;
using So.Sim.Economy;
using So.Sim.Fleet;
using So.Sim.Logistics;

namespace So.Sim.Crafting;

/// <summary>The industry settings: the queue sizes, the cancellation penalty, the berth upgrade, the printer, and
/// the yards a hull may be laid in. Upgrade and printer input lines are checked against the known items. A missing
/// section gives Empty: no facilities and no hull tiers.</summary>
public sealed record IndustryDef
{
    // The four yard queue sizes, each at least one.
    public IReadOnlyList<int> QueueOrders { get; init; } = [3, 5, 5, 8];
    // The share of inputs lost when a yard job is cancelled, and its reduced form (each from 0 to 1).
    public double CancelLoss { get; init; } = 0.5;
    public double CancelLossCut { get; init; } = 0.25;
    // The highest hull tier the yards lay in; the assembly hours by tier (index = tier; 0 unused); the cap of the
    // hull bonus.
    public int HullMaxTier { get; init; }
    public IReadOnlyList<double> AssemblyHours { get; init; } = [];
    public double HullBonusCap { get; init; } = 0.3;
    // The kits each hull recipe draws (count scaled by hull class), the pattern share and highest pattern tier,
    // and the commissioning share and the tier it starts at.
    public IReadOnlyList<(string Kind, int Count)> Kits { get; init; } = [];
    public double PatternShare { get; init; } = 0.8;
    public int PatternMaxTier { get; init; }
    public double CommissioningShare { get; init; } = 0.25;
    public int CommissioningFromTier { get; init; } = 2;
    // The rent of a slip and its multiple.
    public double SlipRent { get; init; } = 150;
    public double SlipRentFactor { get; init; } = 2.4;
    // The yards, in table order.
    public IReadOnlyList<HullFacilityDef> Facilities { get; init; } = [];
    // The berth upgrade: its credits and hours, the research it needs, the skill and rank, and the inputs by item
    // id (sorted by id).
    public long UpgradeCredits { get; init; }
    public double UpgradeHours { get; init; }
    public string UpgradeResearch { get; init; } = "";
    public string UpgradeSkill { get; init; } = "";
    public int UpgradeSkillRank { get; init; }
    public IReadOnlyList<(string Id, double Qty)> UpgradeInputs { get; init; } = [];
    // The printer: the base seconds per job, the seconds per tier, and the inputs per job (sorted by id).
    public double PrintSeconds { get; init; } = 300;
    public double PrintPerTier { get; init; } = 300;
    public IReadOnlyList<(string Id, double Qty)> PrintInputs { get; init; } = [];

	/// <summary>The facility of this kind, or null.</summary>
	public HullFacilityDef? Facility(HullFacility kind) => Facilities.FirstOrDefault(f => f.Kind == kind);

    /// <summary>The item id of a kit of this kind at this tier.</summary>
    public static string KitItem(string kind, int tier) => $"kit.{kind}_t{tier}";

    /// <summary>The assembly recipes (hull.{hull}) for every hull the yards may lay in: its kits at the hull's
    /// tier scaled by class, relic weave for a tier-5 dreadnought, and its engines; inputs sorted by id.</summary>
    internal IEnumerable<RecipeDef> HullRecipes(
        IReadOnlyList<So.Sim.Fitting.HullDef> hulls, IReadOnlyDictionary<string, double> classK,
        IReadOnlyDictionary<string, ItemDef> items)
    {
        foreach (So.Sim.Fitting.HullDef h in hulls)
        {
            if (h.Tier < 1 || h.Tier > HullMaxTier) continue;                    // a berth yard's hull tiers
            // Limited hulls below tier 6 are laid in only when a story line awards their pattern.
            if (h.Limited && h.Tier < 6 && !StoryLines.AwardsPattern(h.Id)) continue;
            if (!Buildable(h)) continue;
            // AssemblyHours is indexed by tier, so a hull whose tier lies past the table is
            // skipped rather than read out of range below.
            if (h.Tier >= AssemblyHours.Count) continue;
            string id = "hull." + h.Id;                                          // bp.hull.{hull} reserves the prefix
            // The id must still fit 64 characters once "bp." is put in front, so "hull." plus at
            // most 56 characters of hull id (61 in all).
            if (id.Length > 64 - "bp.".Length) continue;
            // A class absent from classK scales kits by 1.
            double k = classK.GetValueOrDefault(h.ClassName, 1);
            var ins = new List<(string Item, double Qty)>();
            foreach ((string kind, int count) in Kits)                           // the canonical kits, count by class
            {
                string kit = KitItem(kind, h.Tier);
                // A missing kit item fails the whole load, while a missing engine item only skips
                // that hull.
                if (!items.ContainsKey(kit))
                    throw new FormatException("Hull recipes: no kit item " + kit + ".");
                // Kit counts are rounded half away from zero and never drop below one: count 3 at
                // factor 0.5 gives 1.5, which rounds to 2; count 1 at factor 0.3 gives 0.3, which
                // rounds to 0 and is raised to 1.
                ins.Add((kit, Math.Max(1, Math.Round(count * k, MidpointRounding.AwayFromZero))));
            }
            // A tier-5 dreadnought also takes relic weave.
            if (h.Tier == 5 && h.ClassName == "dreadnought" && items.ContainsKey("mat.relic_weave"))
                ins.Add(("mat.relic_weave", 6));
            IReadOnlyList<So.Sim.Fitting.LayoutEntry> engines = EnginesOf(h);    // its engines
            if (engines.Any(e => !items.ContainsKey(e.Module))) continue;        // every engine must be an item
            // Repeated engines of one module become a single line whose quantity is the number of
            // sockets holding it.
            foreach (var grp in engines.GroupBy(e => e.Module))
                ins.Add((grp.Key, grp.Count()));
            // Hours become seconds: 2.5 hours gives 9000.
            yield return new RecipeDef(id, "Assemble " + h.Name, "hull", h.Tier,
                AssemblyHours[h.Tier] * 3600.0, false, false,
                ins.OrderBy(i => i.Item, StringComparer.Ordinal).ToList(), []) { Hull = h.Id };
        }
    }

    /// <summary>
    /// A hull counts as buildable when it can be bought, or is tier 6 or higher, not a craft, not
    /// NPC-only and priced, or has its pattern awarded by a story line.
    /// </summary>
    public static bool Buildable(So.Sim.Fitting.HullDef h) =>
        Shipyards.Buyable(h) || (h.Tier >= 6 && !h.IsCraft && !h.NpcOnly && h.Price > 0) ||
        StoryLines.AwardsPattern(h.Id);                                              // the one-off builds

    /// <summary>The factory modules sitting in sockets that accept engines.</summary>
    public static IReadOnlyList<So.Sim.Fitting.LayoutEntry> EnginesOf(So.Sim.Fitting.HullDef h) =>
        h.Factory.Where(e => h.Sockets.FirstOrDefault(s => s.Name == e.Socket) is So.Sim.Fitting.SocketDef d
            && d.Accepts.Any(a => a.Kind == So.Sim.Fitting.ModuleKind.Engine)).ToArray();

	/// <summary>
	/// A null model gives Empty; any bad facility, queue size, loss share, skill or input line
	/// throws FormatException.
	/// </summary>
	internal static IndustryDef From(Model? m, IReadOnlyDictionary<string, ItemDef> items, Func<string, bool> known)
	{
		if (m is null) return Empty;
		var fac = new List<HullFacilityDef>();
		foreach (FacilityModel f in m.Facilities)
		{
			HullFacility kind = f.Id switch
			{
				"berth" => HullFacility.Berth, "upgraded" => HullFacility.Upgraded, "slip" => HullFacility.Slip,
				"bay" => HullFacility.Bay, "bay2" => HullFacility.Bay2, "drydock" => HullFacility.Drydock,
				"great_slip" => HullFacility.GreatSlip, "mobile_yard" => HullFacility.MobileYard,
				_ => throw new FormatException("Industry: unknown facility " + f.Id + ".")
			};
			// The negated test also rejects a NaN speed.
			if (f.MaxTier < 1 || f.MaxTier > 6 || !(f.Speed > 0))
				throw new FormatException("Industry facility " + f.Id + ": bad tier or speed.");
			fac.Add(new(kind, f.Name, f.MaxTier, f.Speed, f.MinClass));
		}
		// There must be exactly four queue sizes, one per yard queue.
		if (m.QueueOrders.Length != 4 || m.QueueOrders.Any(q => q < 1))
			throw new FormatException("Industry: queueOrders needs four positive counts.");
		if (m.CancelLoss is < 0 or > 1 || m.CancelLossCut is < 0 or > 1)
			throw new FormatException("Industry: cancel loss out of range.");

		// "craft:3": the skill and its rank
		string skill = ""; int rank = 0;
		if (m.Upgrade?.Skill is { Length: > 0 } sk)
		{
			// The last colon splits the string, so the skill name may itself hold colons;
			// "craft:3" gives "craft" and 3, and a leading colon is rejected.
			int colon = sk.LastIndexOf(':');
			if (colon <= 0 || !int.TryParse(sk.AsSpan(colon + 1), out rank))
				throw new FormatException("Industry upgrade: bad skill " + sk + ".");
			skill = sk[..colon];
		}
		return new() { QueueOrders = m.QueueOrders, CancelLoss = m.CancelLoss, CancelLossCut = m.CancelLossCut,
			HullMaxTier = m.HullMaxTier, AssemblyHours = m.AssemblyHours, HullBonusCap = m.HullBonusCap,
			Kits = m.Kits.Select(k => (k.Kind, k.Count)).ToList(), PatternShare = m.PatternShare,
			PatternMaxTier = m.PatternMaxTier, CommissioningShare = m.CommissioningShare,
			CommissioningFromTier = m.CommissioningFromTier, SlipRent = m.SlipRent, SlipRentFactor = m.SlipRentFactor,
			Facilities = fac,
			UpgradeCredits = m.Upgrade?.Credits ?? 0, UpgradeHours = m.Upgrade?.Hours ?? 0,
			UpgradeResearch = m.Upgrade?.Research ?? "", UpgradeSkill = skill, UpgradeSkillRank = rank,
			UpgradeInputs = Lines(m.Upgrade?.In, "upgrade"),
			PrintSeconds = m.Print?.Seconds ?? 300, PrintPerTier = m.Print?.PerTier ?? 300,
			PrintInputs = Lines(m.Print?.In, "print")
		};

		List<(string Item, double Qty)> Lines(Dictionary<string, double>? lines, string owner)
		{
			var l = new List<(string, double)>();
			// Null lines give an empty list.
			foreach ((string id, double q) in lines ?? new())
			{
				// The negated test rejects zero, negative and NaN quantities.
				if (!(q > 0) || !known(id)) throw new FormatException($"Industry {owner}: bad line {id}.");
				l.Add((id, q));
			}
			return l.OrderBy(x => x.Item1, StringComparer.Ordinal).ToList();
		}
	}

	/// <summary>
	/// Empty keeps the record defaults: HullMaxTier 0 makes HullRecipes yield nothing, and there
	/// are no facilities.
	/// </summary>
	public static IndustryDef Empty { get; } = new();

	public sealed class Model
	{
		public string? Comment { get; set; }
		public int[] QueueOrders { get; set; } = [3, 5, 5, 8];
		public double CancelLoss { get; set; } = 0.50;
		public double CancelLossCut { get; set; } = 0.25;
		public int HullMaxTier { get; set; }
		public double[] AssemblyHours { get; set; } = [];
		public double HullBonusCap { get; set; } = 0.30;
		public List<KitModel> Kits { get; set; } = [];
		public double PatternShare { get; set; } = 0.8;
		public int PatternMaxTier { get; set; }
		public double CommissioningShare { get; set; } = 0.25;
		public int CommissioningFromTier { get; set; } = 2;
		public double SlipRent { get; set; } = 150;
		public double SlipRentFactor { get; set; } = 2.4;
		public List<FacilityModel> Facilities { get; set; } = [];
		public UpgradeModel? Upgrade { get; set; }
		public PrintModel? Print { get; set; }
	}

	public sealed class KitModel { public string Kind { get; set; } = ""; public int Count { get; set; } }

	public sealed class FacilityModel
	{
		public string Id { get; set; } = "";
		public string Name { get; set; } = "";
		public int MaxTier { get; set; }
		public double Speed { get; set; }
		public MarketClass MinClass { get; set; }
	}

	public sealed class UpgradeModel
	{
		public long Credits { get; set; }
		public double Hours { get; set; }
		public string? Research { get; set; }
		public string? Skill { get; set; }
		public Dictionary<string, double>? In { get; set; }
	}

	public sealed class PrintModel
	{
		public double Seconds { get; set; }
		public double PerTier { get; set; }
		public Dictionary<string, double>? In { get; set; }
	}
}
