/*
 * Holds the state and bookkeeping for one sector's simulation. Ships live in parallel lists
 * indexed by slot, with side tables keyed by ship id. Asteroids are kept in ascending id order,
 * with a bounding box, a coarse cell set and a grid for spatial lookups. Ship ids and asteroid ids
 * share one uint range split at 16777216: the NextShipId setter stops short of it, asteroid ids
 * start there, and AddRock refuses ids out of order, which AsteroidIndex's binary search depends
 * on. ForgetCombat and HashCombat walk the same combat tables, one to clear a ship's entries and
 * one to feed them, in a fixed order, to a mix callback.
 */
using So.Catalog;
using So.Sim.Combat;
using So.Sim.Fitting;
using So.Sim.Flight;
using So.Sim.Mining;
using So.Sim.Survey;

namespace So.Sim.World;

/// <summary>One sector's tick, owned by one shard.</summary>
public sealed partial class SectorWorld
{
    /// <summary>Counts each slot's EMP charge down by the steps taken, never below zero.</summary>
    private void RechargeEmp(int i, int steps)
    {
        // _ids[i] maps the slot to its ship id, and ships with no charge entry are skipped. The
        // array is changed in place, so the dictionary entry needs no write-back. For example,
        // charges [3, 0, 1] with steps 2 become [1, 0, 0].
        if (!_empCharge.TryGetValue(_ids[i], out var left)) return;
        for (var s = 0; s < left.Length; s++)
            if (left[s] > 0) left[s] = Math.Max(0, left[s] - steps);
    }

    /// <summary>
    /// With refit set, only slot-bound state is dropped: EMP charge, point-defence and decoy
    /// cooldowns, and missile lock. The flag is also passed to the uniques, ammo and calcine
    /// helpers. Status effects on the ship (Ossari, support, EMP effect, venom, extra disable)
    /// survive a refit and are cleared only when refit is false.
    /// </summary>
    private void ForgetCombat(uint id, bool refit = false)
    {
        _empCharge.Remove(id);
        _pdCooldowns.Remove(id);
        _decoyCooldowns.Remove(id);
        _missileLock.Remove(id);
        ForgetUniques(id, refit);
        ForgetAmmo(id, refit);
        ForgetCalcine(id, refit);
        if (refit) return;
        ForgetOssari(id);
        ForgetSupport(id);
        _emp.Remove(id);
        _venom.Remove(id);
        _disableExtra.Remove(id);
    }

    /// <summary>
    /// Values are mixed in a fixed table order, so reordering these lines changes every hash. Each
    /// Count check skips the lookup when a table is empty. A ship with no entry mixes nothing, so
    /// it hashes differently from a ship whose entry holds zeros.
    /// </summary>
    private void HashCombat(uint id, Action<ulong> mix)
    {
        // ArmedFrom then ThawFrom, each cast from long to ulong. A negative value wraps to a large
        // number but stays deterministic.
        if (_emp.Count > 0 && _emp.TryGetValue(id, out var e)) { mix((ulong)e.ArmedFrom); mix((ulong)e.ThawFrom); }
        if (_empCharge.Count > 0 && _empCharge.TryGetValue(id, out var ec)) foreach (var c in ec) mix((ulong)c);
        if (_pdCooldowns.Count > 0 && _pdCooldowns.TryGetValue(id, out var pc)) foreach (var c in pc) mix((ulong)c);
        if (_decoyCooldowns.Count > 0 && _decoyCooldowns.TryGetValue(id, out var dc)) foreach (var c in dc) mix((ulong)c);
        // Target is mixed before Held.
        if (_missileLock.Count > 0 && _missileLock.TryGetValue(id, out var lk)) { mix(lk.Target); mix((ulong)lk.Held); }
        if (_venom.Count > 0 && _venom.TryGetValue(id, out var v)) mix((ulong)v);
        if (_disableExtra.Count > 0 && _disableExtra.TryGetValue(id, out var x)) mix((ulong)x);
        HashUniques(id, mix);
        HashAmmo(id, mix);
        HashCalcine(id, mix);
        HashOssari(id, mix);
        HashSupport(id, mix);
    }

    /// <summary>The tick the simulation is on.</summary>
    public long Tick { get; private set; }

    /// <summary>Last tick this ship fired, or -1 if it never has.</summary>
    public long LastFired(uint ship) => _firedAt.TryGetValue(ship, out var t) ? t : -1;

    /// <summary>Last tick this ship discharged a reserve, or -1, like <see cref="LastFired"/>.</summary>
    public long LastDischarged(uint ship) => _dischargedAt.TryGetValue(ship, out var t) ? t : -1;

    // ---- Ammunition ----------------------------------------------------------------------------

    private readonly SortedDictionary<uint, AmmoState> _ammo = new();
    private readonly SortedDictionary<uint, double> _npcGunnery = new();
    private readonly SortedDictionary<uint, double> _ammoMass = new();

    /// <summary>
    /// One sector, one tick.
    /// </summary>
    public SectorWorld(long startTick = 0)
    {
        Tick = startTick;
    }

    /// <summary>The id the next ship spawns under.</summary>
    public uint NextShipId
    {
        get => _nextId;
        set
        {
            // Lowering the next id would hand out ids already in use, so only equal or larger
            // values are accepted.
            if (value < _nextId) throw new ArgumentOutOfRangeException(nameof(value), "Ship ids only grow.");
            // 16777216 is also the first value of _nextAsteroidId, so rejecting it here keeps ship
            // ids and asteroid ids from ever overlapping.
            if (value >= 16777216u)
                throw new ArgumentOutOfRangeException(nameof(value), "Ship ids stay below the asteroid ids.");
            _nextId = value;
        }
    }

    /// <summary>Ships this world currently owns.</summary>
    public int Count => _ids.Count;

    /// <summary>Fractured rocks, and the tick each fracture lasts until.</summary>
    private readonly SortedDictionary<uint, long> _fractured = new();
    private readonly Dictionary<uint, uint> _cutting = new();
    private readonly SortedDictionary<(uint Miner, uint Rock), RockHitEntry> _beamPending = new();
    private readonly SortedDictionary<uint, (uint Target, long Since, long Last)[]> _beamWarm = new();
    private readonly List<RockHitEntry> _rockHits = new();
    private readonly List<RockBreak> _rockBreaks = new();
    private readonly List<ShotHit> _shotHits = new();

    private readonly SortedDictionary<uint, ScreenState> _screens = new();

    /// <summary>Whose mark each ship is under, and until when.</summary>
    private readonly SortedDictionary<uint, (uint Clan, long Until)> _marks = new();

    // EMP effects on ships: until when, and how strong.
    private readonly SortedDictionary<uint, (long ArmedFrom, long ThawFrom)> _emp = new();

    // Per-ship EMP charge in slot order: ticks left on each slot. Unfitted ships have no entry.
    private readonly SortedDictionary<uint, int[]> _empCharge = new();

    // Per-ship point-defence cooldown in ticks, in the fit's slot order.
    private readonly SortedDictionary<uint, int[]> _pdCooldowns = new();
    private readonly SortedDictionary<uint, int[]> _decoyCooldowns = new();

    private readonly SortedDictionary<uint, (uint Target, int Held)> _missileLock = new();

    private readonly SortedDictionary<uint, long> _venom = new();
    private readonly SortedDictionary<uint, int> _disableExtra = new();
    private readonly List<CombatEvent> _combatEvents = new();
    private readonly List<Field> _fields = new();
    private readonly List<int> _rockField = new();
    private readonly List<uint> _removedRocks = new();

    // Two pools, one end: asteroid ids are minted here, above every ship id the shards can reach.
    private uint _nextAsteroidId = 16777216u;
    private readonly List<ScrapPiece> _scrap = new();
    private readonly List<byte> _scrapStage = new();
    private uint _nextScrapId = 1u;
    private readonly List<uint> _ids = new();
    private readonly List<ShipState> _states = new();
    private readonly List<DefenseStats> _defenseStats = new();
    private readonly List<Defenses> _defenses = new();
    private readonly List<uint> _targets = new();
    private readonly List<Fit> _fits = new();
    private readonly List<int[]> _cooldowns = new();
    private readonly List<bool> _beaming = new();
    private readonly List<PilotState> _pilots = new();
    private readonly List<int[]> _turrets = new();
    private readonly List<Body> _bodies = new();
    private readonly List<Projectile> _projectiles = new();
    private readonly List<OreHold> _ore = new();
    private readonly List<bool> _mining = new();
    private readonly List<Asteroid> _asteroids = new();
    private uint _nextId = 1u;
    private readonly HashSet<uint> _invulnerable = new();
    private readonly HashSet<uint> _noSalvage = new();
    private readonly Dictionary<uint, (ulong Party, ulong Alliance)> _sides = new();
    private uint _nextProjectileId = 1u;
    private readonly List<List<(uint Id, double Amount)>> _damageBy = new();
    private readonly Dictionary<uint, (uint, long)> _lastHit = new();
    private readonly List<int> _disabledTicks = new();
    private readonly List<int> _quiet = new();
    private readonly List<(ShipId, RockContact)> _rockContacts = new();
    private readonly HashSet<uint> _recoveryHold = new();
    private readonly HashSet<uint> _collectors = new();
    private readonly List<SalvagePickup> _pickups = new();
    private readonly Dictionary<uint, long> _firedAt = new();
    private readonly Dictionary<uint, long> _dischargedAt = new();
    private readonly List<GravityWell> _wells = new();
    private readonly List<StarBody> _stars = new();
    private readonly List<SpaceField> _spaceFields = new();
    /// <summary>
    /// Indexed by ship slot; EnvironmentAt reads any index past its end as Calm.
    /// </summary>
    private FieldEffect[] _env = Array.Empty<FieldEffect>();
    private readonly List<(ShipId, Vec2)> _ejected = new();
    private readonly List<ShipId> _wellLosses = new();
    private readonly HashSet<long> _rockCells = new();
    private readonly List<DockPad> _pads = new();
    /// <summary>
    /// Cache filled by DockBodies; AddPad empties it to force a reallocation.
    /// </summary>
    private Body[] _dockBodies = Array.Empty<Body>();
    private Vec2[] _orbitAt = Array.Empty<Vec2>();
    private readonly SortedDictionary<uint, HazardResist> _harvesting = new();

    public double AmbientReach { get; private set; } = 1d;

    private readonly SortedDictionary<uint, (long Until, HackSystem System)> _disrupted = new();
    private readonly SortedDictionary<uint, List<(uint, long)>> _locks = new();
    private readonly SortedDictionary<uint, double> _cloaked = new();
    private readonly List<(ShipId, CloakReveal)> _cloakReveals = new();
    private ShipInput[] _resolved = Array.Empty<ShipInput>();
    private readonly List<ScrapPiece> _unclaimed = new();
    private readonly HashSet<uint> _rockProof = new();
    private readonly Dictionary<uint, List<uint>> _tractorLocks = new();
    private readonly SortedDictionary<uint, uint> _collect = new();
    private readonly HashSet<uint> _autoTools = new();
    private readonly SortedDictionary<uint, (int, int)> _handshake = new();
    private readonly SortedDictionary<uint, int> _lights = new();
    private readonly SortedDictionary<uint, TetherLine> _tethers = new();
    private readonly SortedDictionary<uint, long> _tetherReady = new();

    private readonly SortedDictionary<uint, (long, long, double)> _blinded = new();
    private readonly SortedDictionary<uint, long> _corroded = new();
    private readonly SortedDictionary<uint, long> _shieldVenom = new();
    private readonly SortedDictionary<uint, List<Latched>> _latches = new();

    // Rocks by grid cell, for finding the rocks near a point.
    private readonly Dictionary<long, List<uint>> _rockGrid = new();
    private readonly Dictionary<uint, (int minx, int maxx, int miny, int maxy)> _rockSpan = new();
    private readonly List<int> _gridIndices = new();
    private readonly HashSet<uint> _gridSeen = new();
    private readonly List<Asteroid> _gridRocks = new();

    private readonly SortedDictionary<uint, Burn> _burning = new();
    private readonly SortedDictionary<uint, double> _streamFuel = new();
    private readonly HashSet<uint> _streamDry = new();

    private readonly SortedDictionary<uint, double> _banked = new();

    private readonly SortedDictionary<uint, double> _vanePu = new();

    // The tick each ship was last hurt at.
    private readonly SortedDictionary<uint, long> _lastHurt = new();

    private readonly SortedDictionary<uint, double> _repairBudget = new();
    private readonly SortedDictionary<uint, uint> _repairing = new();

    private readonly Dictionary<int, int> _beamsOn = new();

    private readonly SortedDictionary<uint, uint> _dampLocks = new();
    private readonly SortedDictionary<uint, DampedDrive> _damped = new();
    private readonly HashSet<uint> _dampBiting = new();

    private readonly List<Hulk> _hulks = new();
    private readonly List<HulkDelivery> _deliveries = new();
    private readonly HashSet<uint> _towing = new();
    private readonly Dictionary<uint, int> _towCount = new();
    private readonly Dictionary<uint, (Vec2 At, double Speed)> _towLead = new();
    private readonly Dictionary<uint, (uint Wreck, int Maximum)> _dismantle = new();

    private readonly SortedDictionary<uint, (int Parts, long DueTick)> _audit = new();

    private readonly SortedDictionary<uint, (uint Gun, int Slot, long Since)> _ramp = new();

    private readonly SortedDictionary<uint, double> _trophy = new();

    private readonly SortedDictionary<uint, long> _refusalWeak = new();
    private readonly SortedSet<uint> _veiled = new();
    private readonly SortedSet<uint> _refusalArmed = new();

    private readonly SortedSet<uint> _cellSpent = new();

    public IReadOnlyList<Projectile> Projectiles => _projectiles;

    public IReadOnlyList<Body> Bodies => _bodies;

    public Func<uint, uint, bool>? MayDock { get; set; }

    public IReadOnlyList<GravityWell> Wells => _wells;

    public void AddWell(GravityWell well)
    {
        // The well is stored already placed at OrbitTick. _drifting is only ever set here, so one
        // drifting well keeps PlaceWells updating from then on.
        _wells.Add(well.At(OrbitTick));
        _drifting |= well.Drifts;
    }

    private void PlaceWells()
    {
        // With no drifting well added, positions never change and the loop is skipped.
        if (!_drifting) return;
        for (var i = 0; i < _wells.Count; i++)
            if (_wells[i].Drifts) _wells[i] = _wells[i].At(OrbitTick);
    }

    public double Edge { get; set; }

    public IReadOnlyList<StarBody> Stars => _stars;

    public void AddStar(StarBody star) => _stars.Add(star);

    public IReadOnlyList<SpaceField> Zones => _spaceFields;

    public void AddZone(SpaceField field) => _spaceFields.Add(field);

    public void RemoveZone(SpaceField field) => _spaceFields.Remove(field);

    public void ReplaceZone(SpaceField field)
    {
        // A zone is matched by seed, phenomenon and centre, and only the first match is replaced.
        // If nothing matches, nothing is added.
        var at = _spaceFields.FindIndex(z => z.Seed == field.Seed && z.Phenomenon == field.Phenomenon && z.Centre == field.Centre);
        if (at >= 0) _spaceFields[at] = field;
    }

    /// <summary>
    /// An index past the array reads as Calm instead of throwing; EnvironmentOf guards the negative
    /// case before calling this.
    /// </summary>
    public FieldEffect EnvironmentAt(int index) => index >= _env.Length ? FieldEffect.Calm : _env[index];

    public FieldEffect EnvironmentOf(ShipId id)
    {
        var i = IndexOf(id);
        return i < 0 ? FieldEffect.Calm : EnvironmentAt(i);
    }

    public Func<uint, bool>? HorizonEscape { get; set; }

    public IReadOnlyList<(ShipId, Vec2)> Ejected => _ejected;

    public IReadOnlyList<ShipId> WellLosses => _wellLosses;

    public IReadOnlyList<Asteroid> Asteroids => _asteroids;

    public IReadOnlyList<uint> RemovedAsteroids => _removedRocks;

    public IReadOnlyList<ScrapPiece> Scrap => _scrap;

    /// <summary>
    /// Counts the respawn ticks queued across all fields, one per removed field rock.
    /// </summary>
    public int PendingRespawns => _fields.Sum(f => f.Due.Count);

    public void AddAsteroids(IEnumerable<Asteroid> rocks)
    {
        // Field index -1 marks a free rock: it never respawns and RockRate gives it the field-less
        // rates.
        foreach (var rock in rocks) AddRock(rock, -1);
    }

    public Asteroid[] AddField(AsteroidFieldSpec spec)
    {
        // Ids are minted from _nextAsteroidId, and existing rocks are passed in. Each new rock is
        // then added under the index of the field just appended.
        var rocks = AsteroidField.Generate(spec, _nextAsteroidId, _asteroids);
        _fields.Add(new Field(spec) { StartTonnes = rocks.Sum(r => r.StartTonnes) });
        foreach (var rock in rocks) AddRock(rock, _fields.Count - 1);
        return rocks;
    }

    private double RockRate(int i)
    {
        // A fracture counts only while its until-tick is still ahead of Tick; expired entries are
        // simply ignored.
        var fractured = _fractured.Count > 0 && _fractured.TryGetValue(_asteroids[i].Id, out var until) && until > Tick;
        var field = _rockField[i];
        // Free rocks mine at 1.75 when fractured, otherwise 1.
        if (field < 0) return fractured ? 1.75 : 1d;
        // Field rocks multiply a tailings bonus of 1.25 by Blasting.CombinedRate of the rock's
        // fracture and the field's crack. For example, a tailings field that is neither fractured
        // nor cracked gives 1.25 times CombinedRate(false, false).
        return (_fields[field].Spec.Tailings ? 1.25 : 1d) * Blasting.CombinedRate(fractured, _fields[field].CrackedUntil > Tick);
    }

    private bool RockHot(int i)
    {
        var field = _rockField[i];
        return field >= 0 && _fields[field].Spec.Hot;
    }

    public bool IsHotRock(uint id)
    {
        var i = AsteroidIndex(id);
        return i >= 0 && RockHot(i);
    }

    private void AddRock(Asteroid rock, int field)
    {
        // Ids must be asteroid ids and strictly increasing, which also rejects duplicates. This
        // keeps _asteroids sorted for AsteroidIndex.
        if (!Asteroid.IsAsteroidId(rock.Id) || rock.Id < _nextAsteroidId)
            throw new ArgumentException($"Asteroid id {rock.Id} is out of order or below Asteroid.FirstId.");
        // The counter advances before the depleted check, so a depleted rock uses up its id but is
        // never stored.
        _nextAsteroidId = rock.Id + 1u;
        if (rock.Depleted) return;

        // The rock's square bounding box, radius on each side of its centre.
        var reach = new Vec2(rock.Radius, rock.Radius);
        var lo = rock.Position - reach;
        var hi = rock.Position + reach;
        // The first rock sets the bounds and later rocks only widen them. RemoveRockAt does not
        // shrink the bounds or clear cells, which is why RockCellsNear speaks of cells that have
        // held a rock.
        if (!_haveBounds)
        {
            _rocksMin = lo;
            _rocksMax = hi;
            _haveBounds = true;
        }
        else
        {
            _rocksMin = new Vec2(Math.Min(_rocksMin.X, lo.X), Math.Min(_rocksMin.Y, lo.Y));
            _rocksMax = new Vec2(Math.Max(_rocksMax.X, hi.X), Math.Max(_rocksMax.Y, hi.Y));
        }
        MarkRockCells(lo, hi);
        GridAdd(rock);
        _asteroids.Add(rock);
        _rockField.Add(field);
    }

    /// <summary>
    /// cx fills the high 32 bits and cy, as uint, the low 32, so the XOR acts as an OR. For
    /// example, (1, -1) gives 0x00000001FFFFFFFF.
    /// </summary>
    private static long CellKey(int cx, int cy) => ((long)cx << 32) ^ (uint)cy;

    private void MarkRockCells(Vec2 lo, Vec2 hi)
    {
        // Floor, not truncation, so a negative coordinate such as -0.5 cells lands in cell -1
        // rather than 0.
        var x0 = (int)Math.Floor(lo.X / RockCell);
        var x1 = (int)Math.Floor(hi.X / RockCell);
        var y0 = (int)Math.Floor(lo.Y / RockCell);
        var y1 = (int)Math.Floor(hi.Y / RockCell);
        for (var x = x0; x <= x1; x++)
            for (var y = y0; y <= y1; y++)
                _rockCells.Add(CellKey(x, y));
    }

    // True when any cell the segment's padded box covers has held a rock; too large a box counts as near.
    private bool RockCellsNear(Vec2 a, Vec2 b, double pad)
    {
        var x0 = (int)Math.Floor((Math.Min(a.X, b.X) - pad) / RockCell);
        var x1 = (int)Math.Floor((Math.Max(a.X, b.X) + pad) / RockCell);
        var y0 = (int)Math.Floor((Math.Min(a.Y, b.Y) - pad) / RockCell);
        var y1 = (int)Math.Floor((Math.Max(a.Y, b.Y) + pad) / RockCell);
        // The product is taken in long so it cannot overflow. For example, a box of 17 by 16 cells
        // is 272, above 256, so it returns true without scanning.
        if ((long)(x1 - x0 + 1) * (y1 - y0 + 1) > 256) return true;
        for (var x = x0; x <= x1; x++)
            for (var y = y0; y <= y1; y++)
                if (_rockCells.Contains(CellKey(x, y))) return true;
        return false;
    }

    private void RemoveRockAt(int i)
    {
        var field = _rockField[i];
        // Respawn is queued only for field rocks whose spec has positive RespawnSeconds, due at
        // Tick plus RespawnTicks.
        if (field >= 0 && _fields[field].Spec.RespawnSeconds > 0)
            _fields[field].Due.Add(Tick + _fields[field].Spec.RespawnTicks);
        var id = _asteroids[i].Id;
        _removedRocks.Add(id);
        // _dormant may be null, hence the conditional call.
        _dormant?.Remove(id);
        if (_fractured.Count > 0) _fractured.Remove(id);
        GridRemove(id);
        // RemoveAt keeps the remaining rocks in id order, so the binary search stays valid, and
        // _rockField stays aligned by removing the same index.
        _asteroids.RemoveAt(i);
        _rockField.RemoveAt(i);
    }

    public Asteroid? FindAsteroid(uint id)
    {
        var i = AsteroidIndex(id);
        return i < 0 ? null : _asteroids[i];
    }

    // Rocks are kept in id order, so a binary search finds one.
    private int AsteroidIndex(uint id)
    {
        // Non-asteroid ids, such as ship ids, return -1 without searching.
        if (!Asteroid.IsAsteroidId(id)) return -1;
        var lo = 0;
        var hi = _asteroids.Count - 1;
        while (lo <= hi)
        {
            // Standard halving over the sorted ids. For example, with ids [A, A+1, A+5], searching
            // A+5 checks index 1, then index 2.
            var mid = (lo + hi) >> 1;
            var at = _asteroids[mid].Id;
            if (at == id) return mid;
            if (at < id) lo = mid + 1;
            else hi = mid - 1;
        }
        return -1;
    }

    public void AddBody(Body body) => _bodies.Add(body);

    /// <summary>Turns a scenic body into a dockable port; false if it is missing or not scenic.</summary>
    public bool SetPort(uint id)
    {
        for (var i = 0; i < _bodies.Count; i++)
        {
            if (_bodies[i].Id != id) continue;
            // Only the first body with this id is considered; a non-scenic match returns false
            // without looking further.
            if (_bodies[i].Landing != LandingClass.Scenic) return false;
            // The with-expression builds a changed copy, which replaces the list element and also
            // clears NoDock.
            _bodies[i] = _bodies[i] with { Landing = LandingClass.Port, NoDock = false };
            return true;
        }
        return false;
    }

    public IReadOnlyList<DockPad> Pads => _pads;

    public void AddPad(DockPad pad)
    {
        // A pad whose id is already present is ignored and the first one kept.
        if (_pads.Any(p => p.Id == pad.Id)) return;
        _pads.Add(pad);
        // The empty array no longer matches the total size, so the next DockBodies call allocates
        // a new array.
        _dockBodies = Array.Empty<Body>();
    }

    public Body? PadBody(uint id)
    {
        foreach (var pad in _pads)
            if (pad.Id == id) return PadOf(pad);
        return null;
    }

    private Body PadOf(DockPad p)
    {
        // If no body has the parent id, the pad is placed at its offset from the origin.
        var parent = Vec2.Zero;
        foreach (var body in _bodies)
        {
            if (body.Id == p.Parent)
            {
                parent = body.Position;
                break;
            }
        }
        // Built fresh on each call, so a pad follows its parent's current position.
        return new Body(p.Id, p.Name, parent + p.Offset, p.Radius, BodyKind.Station, 0d, false, LandingClass.Port);
    }

    // Pads first, then the bodies, in one reused array.
    private IReadOnlyList<Body> DockBodies()
    {
        // With no pads, the live _bodies list itself is returned, not a copy.
        if (_pads.Count == 0) return _bodies;
        // The array is reallocated only when the pad or body count changes, which also covers
        // AddBody. Its contents are rewritten on every call, so callers share one array that the
        // next call overwrites.
        if (_dockBodies.Length != _pads.Count + _bodies.Count)
            _dockBodies = new Body[_pads.Count + _bodies.Count];
        for (var i = 0; i < _pads.Count; i++) _dockBodies[i] = PadOf(_pads[i]);
        for (var i = 0; i < _bodies.Count; i++) _dockBodies[_pads.Count + i] = _bodies[i];
        return _dockBodies;
    }
}
