using So.Sim.Mining;

namespace So.Sim.World;

/// <summary>
/// A system's layout together with caches derived from it. A with-expression copies the cached
/// fields, and only setting Sites drops the site-derived ones.
/// </summary>
public sealed record StarSystem(
	uint Id,
	string Name,
	Vec2 MapPosition,
	StarClass Star,
	Archetype Archetype,
	double SectorRadius,
	double StarKeepOut,
	int CoreDepth,
	double Security,
	string Faction,
	IReadOnlyList<SystemBody> Bodies,
	IReadOnlyList<AsteroidFieldSpec> Belts,
	IReadOnlyList<string> Phenomena,
	string Signature,
	bool HandBuilt)
{
	/// <summary>
	/// Jumps are refused within body radius + 1500 of any body.
	/// </summary>
	public const double BodyKeepOut = 1500.0;

	/// <summary>
	/// Clearance added beyond the outermost body or belt when placing the transit radius.
	/// </summary>
	public const double TransitMargin = 2500.0;

	/// <summary>The hand-built home system. Compared as a flag, not by name, so a renamed system
	/// doesn't stop being home.</summary>
	public bool IsWebCapital => HandBuilt && Archetype == Archetype.Home;

	/// <summary>How the phenomenon / core-depth tables are read.</summary>
	public Spectral Spectral { get; init; }

	// ── Layout-derived, memoized. These are read for every active fleet every tick, so each is
	// computed once and cached. Setting Sites drops the site-derived caches.

	public double Edge => _edge ??= SystemEdge.RadiusOf(this);

	private double? _edge;

	/// <summary>The derived phenomenon sites. Setting them drops every cache that reads them.</summary>
	public IReadOnlyList<PhenomenonSite> Sites {
		// The init runs after a with-expression copies the caches, so the stale site-derived
		// values are dropped here.
		get => _sites;
		init {
			_sites = value;
			_wells = null;
			_fields = null;
			_stars = null;
		}
	}

	/// <summary>
	/// Defaults to empty, so readers never see null.
	/// </summary>
	private readonly IReadOnlyList<PhenomenonSite> _sites = Array.Empty<PhenomenonSite>();

	/// <summary>The system's stars as bodies (see <see cref="StarBody.Compute"/>).</summary>
	public IReadOnlyList<StarBody> Stars => _stars ??= StarBody.Compute(this);

	private IReadOnlyList<StarBody>? _stars;

	/// <summary>No star's glare band at this point. One keep-out per member, not one for the union.</summary>
	public bool StarsClear(Vec2 p, double margin = 0) {
		// Each star is tested against its own glare radius, so a point between two stars can pass.
		foreach (var b in Stars) if ((p - b.Centre).Length < b.GlareRadius + margin) return false;
		return true;
	}

	// ── Star-level wells ──────────────────────────────────────────────────────

	/// <summary>The gravity wells in this view — one per black-hole site. Derived once per view
	/// (<see cref="Sites"/> is fixed at construction).</summary>
	public IReadOnlyList<GravityWell> Wells => _wells ??=
		Sites.Where(s => s.IsBlackHole).Select(s => GravityWell.For(s, this)).ToArray();

	private GravityWell[]? _wells;

	/// <summary>The spatial phenomena in this view. Derived once per view, alongside <see cref="Wells"/>.</summary>
	public IReadOnlyList<SpaceField> Fields => _fields ??= SpaceFields.Of(this);

	private IReadOnlyList<SpaceField>? _fields;

	/// <summary>The per-system star-level rows, set by the world build (<see cref="SetStarLevel"/>).
	/// Empty when there are none.</summary>
	public IReadOnlyList<StarLevelRow> StarLevel { get; private set; } = Array.Empty<StarLevelRow>();

	/// <summary>The distinct star-level ids, without the quiet level.</summary>
	public IEnumerable<string> StarLevelIds => StarLevel.Select(r => r.Id).Where(id => id != "choir_quiet").Distinct();

	private IReadOnlyDictionary<string, NebulaVariant>? _nebulae;

	/// <summary>The system's variant of a phenomenon, if it has one — else null.</summary>
	public NebulaVariant? NebulaOf(string phenomenon)
		=> _nebulae is not null && _nebulae.TryGetValue(phenomenon, out var v) ? v : null;

	/// <summary>
	/// This drops only the field cache. Wells and stars do not read the variants.
	/// </summary>
	internal void SetNebulae(IReadOnlyDictionary<string, NebulaVariant> variants) {
		_nebulae = variants;
		_fields = null; // the fields read the variants — re-derive once they land
	}

	internal void SetStarLevel(IReadOnlyList<StarLevelRow> rows) {
		// When there were no rows and none arrive, returning early keeps the built caches.
		if (StarLevel.Count == 0 && rows.Count == 0) return;
		StarLevel = rows;
		_fields = null;       // derived once per view — the rows arrive after, so re-derive
		_edge = null;         // and the edge
	}

	/// <summary>May a jump complete at this point?</summary>
	public bool JumpClear(Vec2 p) => JumpClear(p, 0L);
	public bool JumpClear(Vec2 p, long orbitTick) {       // the stepping callers pass the tick their bodies stand at
		// Checks run from cheapest to dearest. The star keep-out comes first and the field scan
		// last.
		if (p.Length < StarKeepOut) return false;
		if (Stars.Count > 1 && !StarsClear(p)) return false; // a multi-star system: no point in any member's glare band
		// Up to 128 bodies fit on the stack. Beyond that a heap array is used.
		var bodies = Bodies.Count <= 128 ? stackalloc Vec2[Bodies.Count] : new Vec2[Bodies.Count];
		// At tick 0 the list positions are used without touching the orbit table.
		if (orbitTick == 0) for (var i = 0; i < Bodies.Count; i++) bodies[i] = Bodies[i].Position;
		else Orbits.Fill(orbitTick, bodies); // a body's keep-out reaches the place it stands at that tick
		for (var i = 0; i < Bodies.Count; i++) if ((p - bodies[i]).Length < Bodies[i].Radius + BodyKeepOut) return false;
		// A well's proximity band refuses a jump; so does a null zone's disc and a tearing band's no-jump area.
		var wells = Wells;
		for (var i = 0; i < wells.Count; i++)
			if ((p - wells[i].Centre).Length < wells[i].ProximityRadius + 1000.0) return false;
		var fields = Fields;
		for (var i = 0; i < fields.Count; i++) {
			var f = fields[i];
			// A null zone refuses its whole disc. A tearing band refuses only where NoJumpAt says
			// so.
			if (f.Kind == FieldKind.NullZone ? (p - f.Centre).Length < f.Radius : f.Kind == FieldKind.TearingBand && f.NoJumpAt(p)) return false;
		}
		return true;
	}

	/// <summary>Where a ship coming from <paramref name="from"/> arrives: the first clear point along the
	/// bearing, else the farthest point short of the edge.</summary>
	public Vec2 ArrivalPoint(StarSystem from) => ArrivalPoint(from, 0L);
	public Vec2 ArrivalPoint(StarSystem from, long orbitTick) {
		var dir = from.MapPosition - MapPosition;
		var dist = dir.Length;
		// When both systems share a map position, the bearing defaults to (0, −1).
		var unit = dist > 1e-9 ? dir * (1.0 / dist) : new Vec2(0, -1);
		var max = Edge - 3000;
		// The walk starts at keep-out + 500 in 500-unit steps. For example, keep-out 3000 and Edge
		// 10 000 try 3500 to 7000.
		for (var r = StarKeepOut + 500; ; r += 500) {
			var q = unit * r;
			if (ArrivalClear(q, orbitTick)) return q;
			// Never returns inside the keep-out, even when Edge − 3000 is smaller.
			if (r + 500 > max) return unit * Math.Max(StarKeepOut + 500, max);
		}
	}

	// The transit radius — past every body's keep-out and every belt, plus a margin, clamped short of the edge.
	public double TransitRadius => _transit ??= ComputeTransitRadius();
	private double? _transit;

	private double ComputeTransitRadius() {
		double r = StarKeepOut;
		foreach (var b in Bodies) {
			var n = b.Position.Length;
			if (b.Parent != 0)
				foreach (var host in Bodies)
					if (host.Id == b.Parent) { n = host.Position.Length + 2 * (b.Position - host.Position).Length; break; }
			r = Math.Max(r, n + b.Radius + BodyKeepOut);
		}
		foreach (var belt in Belts)
			r = Math.Max(r, belt.Centre.Length + Math.Max(belt.RadiusAlong, belt.RadiusAcross));
		// Clamped to [keep-out + 500, Edge − 3500]. If the two limits cross, the keep-out bound
		// wins.
		return Math.Max(StarKeepOut + 500, Math.Min(r + TransitMargin, Edge - 3000 - 500));
	}

	// The point a jump toward another system leaves from: the first clear point outward from the
	// transit radius, else inward from it, else the arrival point.
	public Vec2 TransitPoint(StarSystem other, long orbitTick = 0L) {
		var dir = other.MapPosition - MapPosition;
		var dist = dir.Length;
		var unit = dist > 1e-9 ? dir * (1.0 / dist) : new Vec2(0, -1);
		var max = Edge - 3000;
		// The walk first goes outward to Edge − 3000, then inward from just under the transit
		// radius, staying above keep-out + 500.
		for (var r = TransitRadius; r <= max; r += 500)
			if (ArrivalClear(unit * r, orbitTick)) return unit * r;
		for (var r = TransitRadius - 500; r > StarKeepOut + 500; r -= 500)
			if (ArrivalClear(unit * r, orbitTick)) return unit * r;
		return ArrivalPoint(other, orbitTick);
	}

	/// <summary>
	/// This is stricter than JumpClear: it also refuses magnetar fields, a quark star's core,
	/// fountains and damaging banks, all read at tick 0.
	/// </summary>
	public bool ArrivalClear(Vec2 p, long orbitTick) =>
		JumpClear(p, orbitTick)
		&& !Fields.Any(f =>
			(f.Kind == FieldKind.Magnetar && f.FieldStrength(p) > 0)
			|| (f.Phenomenon == "quark_star" && f.DepthAt(p, 0L, out _, null).Item1 >= FieldZone.Core) // a quark star's core
			|| (f.Kind == FieldKind.Fountain && f.DepthAt(p, 0L, out _, null).Item1 != FieldZone.None) // inside a fountain
			|| (f.Variant is { Shroud: ShroudForm.Bank, Damaging: true } && f.DepthAt(p, 0L, out _, null).Item1 != FieldZone.None)); // inside a damaging bank

	/// <summary>Heading from this system toward <paramref name="to"/>. Zero when the two systems share a
	/// position — there is no bearing to fly.</summary>
	public int JumpBearing(StarSystem to) {
		var d = to.MapPosition - MapPosition;
		// Coincident systems give heading 0.
		return d.Length > 1e-9 ? FixedAngle.HeadingOf(d.X, d.Y) : 0;
	}

	/// <summary>The bodies as simulation bodies, at their list positions.</summary>
	public IEnumerable<Body> SimBodies() => Bodies.Select(b => b.ToBody());

	/// <summary>The system's orbit-displacement table.</summary>
	public OrbitTable Orbits => So.Sim.World.Orbits.For(this);

	/// <summary>Positions of every body, by list index, at a tick. Tick 0 returns the list's own positions.</summary>
	public Vec2[] PositionsAt(long orbitTick) => orbitTick == 0 ? Bodies.Select(b => b.Position).ToArray()
		: Orbits.PositionsAt(orbitTick);

	/// <summary>Every body where it stands at <paramref name="orbitTick"/>; the list itself at tick 0
	/// or when nothing moves.</summary>
	public IReadOnlyList<SystemBody> BodiesAt(long orbitTick) =>
		orbitTick == 0 || !Orbits.Moves ? Bodies : [.. PositionsAt(orbitTick).Select((p, i) => Bodies[i] with { Position = p })];

	/// <summary>One body, as a simulation body, where it stands at the tick — null if no body has the id.</summary>
	public Body? SimBodyAt(uint id, long orbitTick) {
		for (var i = 0; i < Bodies.Count; i++)
			if (Bodies[i].Id == id) {
				if (orbitTick == 0 || !Orbits.Moves) return Bodies[i].ToBody();
				// Positions are filled for every body only to read body i.
				var at = Bodies.Count <= 128 ? stackalloc Vec2[Bodies.Count] : new Vec2[Bodies.Count];
				Orbits.Fill(orbitTick, at);
				return (Bodies[i] with { Position = at[i] }).ToBody();
			}
		return null;
	}

	/// <summary>Every body, as a simulation body, where it stands at the tick.</summary>
	public IEnumerable<Body> SimBodiesAt(long orbitTick) => BodiesAt(orbitTick).Select(b => b.ToBody());

	/// <summary>Moves a point by a body's orbit travel up to the tick. Tick 0, body id 0, a system that
	/// moves nothing or an unknown body id return the point unchanged.</summary>
	public Vec2 Carried(uint bodyId, Vec2 point, long orbitTick) {
		// Tick 0, id 0, or a table that moves nothing all mean no travel.
		if (orbitTick == 0 || bodyId == 0 || !Orbits.Moves) return point;
		for (var i = 0; i < Bodies.Count; i++)
			if (Bodies[i].Id == bodyId) return point + (Orbits.PositionsAt(orbitTick)[i] - Bodies[i].Position);
		return point;
	}

	/// <summary>A body's own position at the tick, by id. Null when no body has the id.</summary>
	public Vec2? BodyPositionAt(uint id, long orbitTick) {
		for (var i = 0; i < Bodies.Count; i++)
			if (Bodies[i].Id == id)
				return orbitTick == 0 || !Orbits.Moves ? Bodies[i].Position : Orbits.PositionsAt(orbitTick)[i];
		return null;
	}
}
