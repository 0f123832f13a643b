using So.Sim.History;

namespace So.Sim.World;

/// <summary>The indexed overlay plan: per-system level rows with the (id, pin) order
/// baked in.</summary>
public sealed class StarOverlay
{
	/// <summary>Yearly refusal gentles.</summary>
	public const string QuietRow = "choir_quiet";

	public IReadOnlyList<OverlayRow> Rows { get; }
	private readonly Dictionary<uint, StarLevelRow[]> _bySystem;
	private ulong? _hash;

	/// <summary>The choir's share of its normal ships. The floor keeps the choir from vanishing.</summary>
	public static double QuietShare(uint singers) => Math.Max(0.5, 1 - 0.1 * singers);

	/// <summary>
	/// Rows and the per-system arrays are fixed here and never change, which lets Hash cache its
	/// result.
	/// </summary>
	public StarOverlay(IEnumerable<OverlayRow> rows)
	{
		// Catalogue order; unknown ids sort last but are not dropped.
		var order = Phenomena.Catalogue.Select((c, i) => (c.Id, i)).ToDictionary(x => x.Id, x => x.i, StringComparer.Ordinal);
		// Duplicate rows collapse. The sort is by system, then catalogue position, then pin, so
		// any input order gives the same Rows and the same hash.
		Rows = [.. rows.Distinct().OrderBy(r => r.System).ThenBy(r => order.GetValueOrDefault(r.Id, int.MaxValue)).ThenBy(r => r.Pin)];
		_bySystem = Rows.GroupBy(r => r.System)
			.ToDictionary(g => g.Key, g => (from r in g select new StarLevelRow(r.Id, r.Pin, r.Hint)).ToArray());
	}

	/// <summary>
	/// An unknown system gets an empty list, never null.
	/// </summary>
	public IReadOnlyList<StarLevelRow> At(uint system) =>
		_bySystem.TryGetValue(system, out var a) ? a : Array.Empty<StarLevelRow>();

	/// <summary>The plan carries overlay rows.</summary>
	public bool Any => Rows.Count > 0;

	/// <summary>Order-sensitive: a different overlay ID must not share the base system's
	/// view-cache key.</summary>
	public ulong Hash()
	{
		// The cached value is safe to reuse because Rows never changes after construction.
		if (_hash is { } a) return a;
		a = ComputeHash();
		_hash = a;
		return a;
	}

	private ulong ComputeHash()
	{
		var h = new Fnv();
		// Mixing the count first keeps a shorter plan from hashing like the opening rows of a
		// longer one.
		h.Mix((ulong)Rows.Count);
		foreach (var r in Rows)
		{
			h.Mix(r.System);
			h.S(r.Id);
			h.Mix((ulong)(r.Pin + 1));
			h.Mix(r.Hint);
		}
		return h.Value;
	}

	/// <summary>Hand-raised phenomena map through their sites' body hints; a phenomenon
	/// without a site gets hint 0. [off] takes phenomena away per dive. [extra] is the yearly
	/// refusal gentles.</summary>
	public static StarOverlay From(HistoryRecord history, Galaxy galaxy,
		IReadOnlySet<string>? off = null, IEnumerable<OverlayRow>? extra = null)
	{
		// Extra rows may go in first, because the constructor re-sorts everything and drops exact
		// duplicates.
		var a = new List<OverlayRow>(extra ?? []);
		foreach (var p in StarPhenomena.Of(history, galaxy))
		{
			if (off?.Contains(p.Id) == true) continue;
			// The first site with a matching id supplies the hint. A site id of zero or below, or
			// one with no matching site, gives 0.
			uint hint = p.Site > 0 && history.Sites.FirstOrDefault(s => s.Id == p.Site) is { } s ? s.BodyHint : 0;
			a.Add(new((uint)p.System, p.Id, p.Site, hint));
		}
		return new(a);
	}

	/// <summary>The plan with no rows.</summary>
	public static readonly StarOverlay Empty = new(Array.Empty<OverlayRow>());
}
