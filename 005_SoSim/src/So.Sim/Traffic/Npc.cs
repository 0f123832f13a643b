using So.Catalog;
using So.Sim;
using So.Sim.Combat;
using So.Sim.Fitting;
using So.Sim.Fleet;
using So.Sim.Social;
using So.Sim.Strategy;

namespace So.Sim.Traffic;

/// <summary>The life an ambient NPC is living, in whole ticks. <see cref="NpcActivity.Cruise"/> is straight-line flight
/// from <see cref="From"/> to <see cref="To"/>. Every other activity holds still at <see cref="To"/>, an owned
/// <see cref="NpcActivity.Mine"/> run longer than one hop moving between rocks around it.</summary>
public sealed class Npc
{
    /// <summary>
    /// Marks "no system". HasDest compares DestSystem against this value, so the two must stay
    /// equal.
    /// </summary>
    public const uint NoSystem = uint.MaxValue;
    /// <summary>
    /// One leg of a long owned mining run lasts this many ticks, and the first MineHopFlyTicks of
    /// it are spent flying.
    /// </summary>
    public const long MineHopTicks = 7200;
    public const long MineHopFlyTicks = 600;
    /// <summary>
    /// Rocks land between 0.3 and 1.0 of this radius from To, so 360 to 1200.
    /// </summary>
    public const double MineHopRadius = 1200;

    private uint _system;
    private long _end;
    private uint _shipId;

    /// <summary>The heading this captain rolled the last time he pulled into a system, -1 before he has one.</summary>
    public int ArrivalHeading { get; set; } = -1;

    /// <summary>The tick this captain arrived in his current system.</summary>
    public long ArrivedTick { get; set; } = long.MinValue;

    public required uint Id { get; init; }
    public required NpcRole Role { get; init; }
    public required string Faction { get; set; }
    public string Name { get; set; } = "";
    public required uint Home { get; set; }
    public uint HomeBody { get; set; }
    public int Generation { get; set; }
    public string Hull { get; set; } = "";
    /// <summary>
    /// The model is told only on a real change, and it gets the system the ship left.
    /// </summary>
    public uint System { get { return _system; } set { if (_system == value) return; var from = _system; _system = value; Model?.Moved(this, from); } }
    public List<uint> Route { get; } = new();

    /// <summary>The sun a run ends at. <see cref="uint.MaxValue"/> outside one.</summary>
    public uint DestSystem { get; set; } = uint.MaxValue; public bool HasDest { get { return DestSystem != NoSystem; } }
    public NpcActivity Activity { get; set; }
    public CruiseGoal Goal { get; set; }
    public Vec2 From { get; set; }
    public Vec2 To { get; set; }
    public long Start { get; set; }
    /// <summary>
    /// Every set reschedules through the model, even one that writes the same value.
    /// </summary>
    public long End { get { return _end; } set { _end = value; Model?.Due(this); } }
    public uint Body { get; set; }
    public uint NextSystem { get; set; }
    public uint ViaGate { get; set; }
    public uint DestBody { get; set; }
    public string Cargo { get; set; }
    public double CargoTonnes { get; set; }
    public long CargoPaid { get; set; }
    public So.Sim.Mining.OreHold Ore { get; set; }
    public double Tonnage { get { return CargoTonnes + Ore.Total + CharterTonnes; } }
    public double HullShare { get; set; } = 1.0;

    /// <summary>
    /// The model hears of every id change. Dropping to 0, which leaves Real, also reschedules the
    /// ship.
    /// </summary>
    public uint ShipId { get { return _shipId; } set { var old = _shipId; _shipId = value; if (old != value) Model?.RealChanged(this, old); if (old != 0 && value == 0) Model?.Due(this); } }
    internal TrafficSim Model { get; set; }
    public long Deliveries { get; set; }
    public long Kills { get; set; }

    /// <summary>The pilot's person: rank, skills, XP and credits. Seeded once
    /// (<see cref="So.Sim.Traffic.NpcProgress.Seeded"/>) and saved with the book.</summary>
    public NpcProgress Progress { get; set; }

    public uint Patron { get; set; } public uint Charter { get; set; }
    public long HireUntil { get; set; }
    public double CharterTonnes { get; set; }
    public Worker Work { get; set; }
    public bool Owned { get { return Work != null; } }
    /// <summary>
    /// Every activity but Cruise sits at To. A zero-length cruise sits at From before Start and at
    /// To from Start on.
    /// </summary>
    public bool Real { get { return ShipId != 0; } } public Vec2 PositionAt(long tick)
    {
        // An owned miner on a run longer than one hop moves between rocks around his mine.
        if (Activity == NpcActivity.Mine && Work != null && !Real && End - Start > MineHopTicks && tick > Start)
            return MineHopAt(tick);
        if (Activity != NpcActivity.Cruise || End <= Start)
            return Activity == NpcActivity.Cruise && tick < Start ? From : To;
        if (tick <= Start) return From;
        if (tick >= End) return To;
        // Linear between the ends. With Start 0, End 100 and tick 25 the ship is a quarter of the
        // way from From to To.
        return From + (To - From) * ((tick - Start) / (double)(End - Start));
    }

    /// <summary>One leg of a long mine's run per <see cref="MineHopTicks"/>: flown straight in
    /// <see cref="MineHopFlyTicks"/>, then held at the rock until the next flight to the next. Every rock is drawn
    /// from the captain and his start alone, so the run is a pure function of him; the first rock is
    /// <see cref="To"/> itself.</summary>
    private Vec2 MineHopAt(long tick)
    {
        Vec2 Rock(long k)
        {
            if (k == 0) return To;
            // The seed comes only from Id, Start and k, so every call recomputes the same rock.
            var r = new SplitMix(SplitMix.Mix(Id, (ulong)Start, (ulong)k));
            int ang = r.NextAngle();
            double rng = MineHopRadius * (0.3 + 0.7 * r.NextDouble());
            return To + new Vec2(FixedAngle.Cos(ang) * rng, FixedAngle.Sin(ang) * rng);
        }
        // With Start 0 and End 20000, total is 2 and k stops at 2, so the ship rests at the last
        // rock until End.
        long total = (End - Start) / MineHopTicks;
        long k = Math.Min((tick - Start) / MineHopTicks, total);
        // At tick 7500, k is 1 and into is 300: halfway from rock 0 to rock 1. At tick 8000, into
        // is 800 and the ship holds at rock 1.
        long into = tick - Start - k * MineHopTicks;
        Vec2 here = Rock(k);
        // Leg 0 is never flown, because the run starts at To.
        if (k <= 0 || into >= MineHopFlyTicks) return here;
        return Rock(k - 1) + (here - Rock(k - 1)) * (into / (double)MineHopFlyTicks);
    }

    public int GuardUnit { get; set; } = -1;
    public uint GuardBody { get; set; }
    public bool GuardRoam { get; set; }
    public bool GuardPolice { get; set; }
    public bool Garrison { get { return GuardBody != 0; } }
    public bool SetPiece { get; set; }
    public string EnemyOf { get; set; } = "";
    public uint Engaged { get; set; }
    public AgentKind? Agent { get; set; }
    public uint ErrandSystem { get; set; }
    public uint ErrandBody { get; set; }
    public string Clue { get; set; } = "";
    public bool InScene { get; set; }
    public bool HoldsFire { get; set; }
    public int PatrolGroup { get; set; }
    public uint CampBody { get; set; }
    public Vec2 CampOffset { get; set; }
    public bool CampGun { get; set; }
    public uint CampTarget { get; set; }
    public uint CampId { get; set; }
    public int CampProwl { get; set; }
    public bool CampDocked { get; set; }
    public bool Turncoat { get; set; }
    public int Celebrity { get; set; }
    public int Grade { get; set; }
    public bool Worn { get; set; }
    public int PeopleAgent { get; set; } = -1;
    public string NamePeople { get; set; } = "";
    public bool StarterFit { get; set; }
    public bool Responder { get; set; }
    internal int SystemSlot { get; set; } = -1;
    public bool Resident { get; set; }
    public string Book { get; set; }
    public bool Encounter { get; set; } public uint Escorting { get; set; }
    public bool Disabled { get; set; }
    public long FellAt { get; set; }
}
