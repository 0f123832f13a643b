using So.Sim.Combat;
using So.Sim.Licences;

namespace So.Sim.Fitting;

/// <summary>
/// A hull as the sim flies it: its sockets and factory layout, the flight numbers of the
/// factory fit, its defense maxima and what the market knows of it. Catalog hulls are built
/// by <see cref="HullCatalog"/> from hulls.json; the starter and the craft are coded here.
/// </summary>
public sealed record HullDef(string Id, string Name, IReadOnlyList<SocketDef> Sockets)
{
    /// <summary>The layout the hull comes off the dock with.</summary>
    public IReadOnlyList<LayoutEntry> Factory { get; init; } = [];
    public double FittedMass { get; init; }
    public double FittedThrust { get; init; }
    public double TurnTorque { get; init; }
    public double MaxTurnDegrees { get; init; } = Flight.HullStats.DefaultMaxTurnDegrees;
    /// <summary>How much faster the hull bleeds rotation once told to stop than it picks it up.</summary>
    public double TurnStopFactor { get; init; } = 2;
    public double BrakeThrust { get; init; } = 1;
    public double MaxSpeed { get; init; }
    public double HoldTonnes { get; init; }
    public double GridPu { get; init; }
    public double DetectionKm { get; init; }
    public double FuelCapacity { get; init; }
    public double FuelPerJump { get; init; }
    public DefenseStats Defenses { get; init; } = DefenseStats.Starter;
    public int Tier { get; init; }
    public HullFamily Family { get; init; }
    public string ClassName { get; init; } = "";
    public string Faction { get; init; } = "";
    public long Price { get; init; }
    public string Model { get; init; } = "";
    public IReadOnlyList<string> Sellers { get; init; } = [];
    public string MinStanding { get; init; } = "";
    public bool NpcOnly { get; init; }
    public string Maker { get; init; } = "";
    public string Species { get; init; } = "";
    public string VariantOf { get; init; } = "";
    /// <summary>An operating (equipped) range of a standard hull.</summary>
    public bool Equipped { get; init; }
    public FrameSpecial Special { get; init; }
    public SocketStandard Standard { get; init; }
    /// <summary>A deployable craft (the interceptor, the drones), not a ship a pilot docks.</summary>
    public bool IsCraft { get; init; }

    /// <summary>Limited supply: no shipyard sells it.</summary>
    public bool Limited => Sellers.Count == 0;

    /// <summary>Whether the hull's class carries a trait (<see cref="HullTraits"/>).</summary>
    public bool Has(string trait) => HullTraits.Has(ClassName, trait);

    /// <summary>The index of the socket with this name, -1 when the hull has none.</summary>
    public int SocketIndex(string name)
    {
        for (int i = 0; i < Sockets.Count; i++)
            if (Sockets[i].Name == name) return i;
        return -1;
    }

    private static SocketDef Socket(string name, double ahead, double starboard, params ModuleType[] accepts) =>
        new(name, new Mount(ahead, starboard), accepts);

    private static HullDef Craft(string id, string name, double mass, double speed, double turn, double ramp,
        double brake, double hold, DefenseStats defense, SocketDef[] sockets, LayoutEntry[] factory) =>
        new(id, name, sockets)
        {
            Factory = factory,
            FittedMass = mass,
            FittedThrust = mass * speed,
            TurnTorque = mass * turn / ramp,
            MaxTurnDegrees = turn,
            BrakeThrust = brake,
            MaxSpeed = speed,
            HoldTonnes = hold,
            GridPu = 4,
            Defenses = defense,
            Faction = "sol",
            Species = "sol",
            ClassName = "craft",
            IsCraft = true,
        };

    /// <summary>The pilot's first ship (<see cref="Flight.HullStats.Starter"/>'s numbers).</summary>
    public static HullDef Starter { get; } = new("core:hull/starter", "Starter",
        [
            Socket("engine", -6, 0, ModuleType.EngineS),
            Socket("weapon", 5, 0, ModuleType.WeaponS),
            Socket("mining", 4, 1.5, ModuleType.MiningS),
            Socket("utility", 0, -1.5, ModuleType.UtilityS),
            Socket("cargo", -2, 0, ModuleType.CargoS),
        ])
    {
        Factory =
        [
            new("engine", "core:module/ion_thruster_s"),
            new("weapon", "core:module/laser_turret_s"),
            new("mining", "core:module/mining_laser_cx20"),
        ],
        FittedMass = 100,
        FittedThrust = Flight.HullStats.StarterThrust,
        TurnTorque = Flight.HullStats.StarterTurnTorque,
        MaxTurnDegrees = Flight.HullStats.StarterMaxTurn,
        BrakeThrust = Flight.HullStats.StarterBrakeThrust,
        MaxSpeed = Flight.HullStats.StarterMaxSpeed,
        HoldTonnes = 35,
        GridPu = 10,
        DetectionKm = 30,
        FuelCapacity = 10,
        FuelPerJump = 1,
        Defenses = DefenseStats.Starter,
        Family = HullFamily.None,
        ClassName = "starter",
        Faction = "sol",
        Species = "sol",
    };

    /// <summary>The first carrier: bays for drones, a light gun pair.</summary>
    public static HullDef LightCarrier { get; } = new("core:hull/light_carrier", "Light Carrier",
        [
            Socket("engine", -20, 0, ModuleType.EngineM),
            Socket("weapon_port", 10, -4, ModuleType.WeaponS),
            Socket("weapon_starboard", 10, 4, ModuleType.WeaponS),
            Socket("bay", 0, 0, ModuleType.BayL),
        ])
    {
        Factory =
        [
            new("engine", "core:module/ion_thruster_m"),
            new("weapon_port", "core:module/laser_turret_s"),
            new("weapon_starboard", "core:module/laser_turret_s"),
            new("bay", "core:module/drone_bay_l"),
        ],
        FittedMass = 1200,
        FittedThrust = 1200 * 175 / 3.7,
        TurnTorque = 1200 * 65 / 0.7,
        MaxTurnDegrees = 65,
        BrakeThrust = 0.4,
        MaxSpeed = 175,
        HoldTonnes = 200,
        GridPu = 40,
        DetectionKm = 45,
        FuelCapacity = 30,
        FuelPerJump = 3,
        Defenses = new DefenseStats(900, 6, 700, 900, 30),
        Tier = 2,
        Family = HullFamily.Warship,
        ClassName = "light_carrier",
        Faction = "sol",
        Species = "sol",
        Price = 450000,
        Sellers = ["sol"],
    };

    /// <summary>The pilot's own interceptor, flown from a carrier's bay.</summary>
    public static HullDef InterceptorCraft { get; } = Craft("core:craft/interceptor", "Interceptor Craft",
        60, 345, 220, 0.12, 0.6, 15, new DefenseStats(120, 1, 60, 90, 5),
        [Socket("engine", -4, 0, ModuleType.EngineS), Socket("weapon", 3, 0, ModuleType.WeaponS)],
        [new("engine", "core:module/ion_thruster_s"), new("weapon", "core:module/laser_turret_s")]);

    public static HullDef CombatDrone { get; } = Craft("core:craft/combat_drone", "Combat Drone",
        12, 300, 240, 0.1, 0.6, 0, new DefenseStats(40, 0.5, 20, 40, 2),
        [Socket("weapon", 1, 0, ModuleType.WeaponS)],
        [new("weapon", "core:module/drone_laser")]);

    public static HullDef LightMiningDrone { get; } = Craft("core:craft/mining_drone", "Light Mining Drone",
        15, 220, 180, 0.15, 0.5, 5, new DefenseStats(30, 0.3, 20, 40, 2),
        [Socket("mining", 1, 0, ModuleType.MiningS), Socket("scoop", -1, 0, ModuleType.UtilityS)],
        [new("mining", "core:module/drone_mining_laser_s"), new("scoop", "core:module/drone_scoop_s")]);

    public static HullDef MediumMiningDrone { get; } = Craft("core:craft/mining_drone_m", "Medium Mining Drone",
        40, 200, 150, 0.2, 0.5, 15, new DefenseStats(60, 0.5, 40, 80, 3),
        [Socket("mining", 1.5, 0, ModuleType.MiningM), Socket("scoop", -1.5, 0, ModuleType.UtilityM)],
        [new("mining", "core:module/drone_mining_laser_m"), new("scoop", "core:module/drone_scoop_m")]);

    public static HullDef HeavyMiningDrone { get; } = Craft("core:craft/mining_drone_l", "Heavy Mining Drone",
        110, 180, 120, 0.3, 0.45, 40, new DefenseStats(120, 1, 80, 160, 5),
        [Socket("mining", 2.5, 0, ModuleType.MiningL), Socket("scoop", -2.5, 0, ModuleType.UtilityL)],
        [new("mining", "core:module/drone_mining_laser_l"), new("scoop", "core:module/drone_scoop_l")]);

    public static HullDef SalvageDrone { get; } = Craft("core:craft/salvage_drone", "Salvage Drone",
        15, 220, 180, 0.15, 0.5, 5, new DefenseStats(30, 0.3, 20, 40, 2),
        [Socket("scoop", 1, 0, ModuleType.UtilityS), Socket("tractor", -1, 0, ModuleType.UtilityS)],
        [new("scoop", "core:module/salvage_scoop_s"), new("tractor", "core:module/tractor_beam_s")]);

    public static HullDef MediumSalvageDrone { get; } = Craft("core:craft/salvage_drone_m", "Medium Salvage Drone",
        40, 200, 150, 0.2, 0.5, 15, new DefenseStats(60, 0.5, 40, 80, 3),
        [Socket("scoop", 1.5, 0, ModuleType.UtilityM), Socket("tractor", -1.5, 0, ModuleType.UtilityM)],
        [new("scoop", "core:module/salvage_scoop_m"), new("tractor", "core:module/tractor_beam_m")]);

    public static HullDef HeavySalvageDrone { get; } = Craft("core:craft/salvage_drone_l", "Heavy Salvage Drone",
        110, 180, 120, 0.3, 0.45, 40, new DefenseStats(120, 1, 80, 160, 5),
        [Socket("scoop", 2.5, 0, ModuleType.UtilityL), Socket("tractor", -2.5, 0, ModuleType.UtilityL)],
        [new("scoop", "core:module/salvage_scoop_l"), new("tractor", "core:module/tractor_beam_l")]);
}
