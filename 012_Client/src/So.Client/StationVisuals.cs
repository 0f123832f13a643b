using System.Numerics;
using System.Runtime.CompilerServices;
using System.Text;
using So.Assets;
using So.Client.Gfx;
using So.ClientCore;
using So.Contracts;
using So.Sim;
using So.Sim.Colonies;
using So.Sim.Economy;
using So.Sim.Fitting;
using So.Sim.History;
using So.Sim.Social;
using So.Sim.Territory;
using So.Sim.World;
using So.UI;
using BodyKind = So.Sim.World.BodyKind;

namespace So.Client;

/// <summary>
/// Stations you can see and fly to, drawn from the art catalogue. A station
/// is one of the bodies of kind <see cref="BodyKind.Station"/> in the
/// system's body list, at its own place. The model is picked by what the
/// place is, and by the class of its market.
/// </summary>
internal sealed class StationVisuals : IDisposable
{
    public const string PlayerBase = "station_player_base";
    /// <summary>The fixed core hub every founded outpost grows out of.</summary>
    public const string SectionCore = "station_section_sol_core_hub";
    /// <summary>The collar that carries an outpost's docks.</summary>
    public const string SectionDock = "station_section_sol_dock_collar";
    public const string PlayerResearch = "station_player_research";
    /// <summary>The science complex of a colony, stage 3.</summary>
    public const string PlayerComplex = "station_player_complex";
    /// <summary>The vat bolted onto a stage-3 complex when the colony runs vats.</summary>
    public const string PlayerComplexVat = "station_player_complex_vat";
    public const string SolPort = "station_sol_port";        // the old/free stations of Sol
    public const string Refinery = "station_refinery";    // a rock company's smelter
    public const string TradeOutpost = "station_trade_outpost"; // an independent outpost
    public const string PirateDen = "station_pirate_den";   // pirates, and the low-security holds
    // Sol in four sizes: the capital, a hub, a colony depot and an outpost.
    public const string SolCapital = "station_sol_capital";
    public const string SolHub = "station_sol_hub";
    public const string SolColonyDepot = "station_sol_colony_depot";
    public const string SolOutpost = "station_sol_outpost";
    public const string Waystation = "station_frontier_waystation";   // a faction's outpost
    // Hubs: a fuel depot stands beside ports, hubs and capitals, a shipyard
    // beside hubs and capitals.
    public const string Shipyard = "station_shipyard";
    public const string FuelDepot = "station_fuel_depot";
    // Holdings: a battery, a claim beacon, a colony habitat.
    public const string DefencePlatform = "struct_defense_platform";
    public const string ClaimBeacon = "struct_claim_beacon";
    public const string ColonyHabitat = "struct_colony_habitat";
    /// <summary>The Calcine family's defence platform.</summary>
    public const string CalcineDefencePlatform = "ai_32_defence_platform";
    /// <summary>The Calcine family's standing kit: fuel depot, shipyard,
    /// gate, claim marker and colony habitat. Each falls back to the
    /// generic model when its art is missing.</summary>
    public const string CalcineFuelDepot = "station_ai_fuel_depot";
    public const string CalcineShipyard = "station_ai_shipyard";
    public const string CalcineGate = "station_ai_gate";
    public const string CalcineClaim = "station_ai_claim";
    public const string CalcineHabitat = "station_ai_habitat";
    /// <summary>The Calcine refits: a colony or an outpost of the Calcine
    /// family leads with its own redo model.</summary>
    public const string CalcineColonyRedo = "station_ai_colony_redo";
    public const string CalcineOutpostRedo = "station_ai_outpost_redo";
    public const string ZipperLab = "station_ai_zipper_lab";
    // The scaffold a fort stands in while it is being founded.
    public const string FortSiteScaffold = "fort_site_scaffold";
    public const string OrganicDefencePlatform = "organic_32_defence_platform";
    public const string OrganicFuelDepot = "station_organic_fuel_depot";
    public const string OrganicShipyard = "station_organic_shipyard";
    public const string OrganicGate = "station_organic_gate";
    public const string OrganicClaim = "station_organic_claim";
    public const string OrganicHabitat = "station_organic_habitat";
    // The yards a colony grows as it stands up.
    public const string PlanetBay = "struct_planet_bay";
    public const string PlanetBay2 = "struct_planet_bay_2";
    public const string ColonyDrydock = "struct_drydock";
    public const string GreatSlip = "struct_great_slip";
    public const string ColonyRefinery = "struct_refinery";
    public const string ColonyRefinery2 = "struct_refinery_2";
    // The finished gate, and a gate still being built.
    public const string GateFinished = "station_sol_gate";
    public const string GateSite = "struct_gate_site";
    public const string SolDefencePlatform = "sol_32_defence_platform";
    /// <summary>Every station draws at the size the rest of the art is drawn
    /// at: the draw scale is renderer pixels per metre times this.</summary>
    public const float Scale = 1.5f;
    // The security below which a system's places read as pirate holds.
    public const double LowSecurity = 0.75;

    private readonly ShipCatalogue _catalogue;
    private Dictionary<string, CatalogueShip> _byName;

    public const string MiningRig = "ruin_mining_rig";
    public const string RogueCampProp = "prop_rogue_camp";
    public const string HideoutRockProp = "prop_pirate_hideout_rock";
    public const string HiddenColonyProp = "prop_hidden_colony";
    public const string QuarantineBeaconProp = "prop_quarantine_beacon";
    public const string SingingGlassSpire = "scenery_singing_glass_spire";

    /// <summary>How far a colony's science station stands clear of its body.</summary>
    public const double ScienceStationClear = 1500.0;

    /// <summary>
    /// The system whose colonies _colonyAsked covers; a change of system clears the set.
    /// </summary>
    private uint _colonyAskedIn;
    /// <summary>
    /// At most this many of each bay kind are drawn, however many a colony has.
    /// </summary>
    private const int MaxBaysDrawn = 3;
    /// <summary>How far a colony's yards stand clear of its body.</summary>
    public const double YardClearance = 1800.0;
    /// <summary>
    /// The length of one warm-and-cool cycle of a gate's lamp, in the time units GateLookOf is
    /// given.
    /// </summary>
    public const double EmberPeriod = 7.0;
    /// <summary>
    /// Beats per time unit of a hacked gate's flicker; each beat draws new gaps and arcs.
    /// </summary>
    public const double StutterRate = 9.0;
    /// <summary>How near a model's own turret must stand to a weapon socket
    /// for the socket to count as already armed.</summary>
    public const float BuiltInTurretReach = 6f;
    /// <summary>
    /// The least gap between two defence platforms on one ring, measured as a chord.
    /// </summary>
    public const double PlatformGap = 320.0;
    /// <summary>
    /// How much further out each next ring of platforms stands than the last.
    /// </summary>
    public const double RingStep = 420.0;
    public const int MaxPerRing = 8;
    /// <summary>
    /// How far a recipe piece's highest point sits below the plane.
    /// </summary>
    public const float BelowPlane = 40f;
    public const string GibbetBuoy = "prop_gibbet_buoy";

    public static readonly string[] SectionPool =
    {
        "station_section_sol_habitat",
        "station_section_sol_cargo",
        "station_section_sol_refinery",
        "station_section_sol_solar_wing",
        "station_section_sol_turret_mount",
        "station_section_sol_orbital_bay",
    };
    // The pool pieces that carry a fore socket of their own, so a further
    // section can be bolted on after them. The bay does not.
    private static readonly HashSet<string> GoesOn = new()
    {
        "station_section_sol_habitat",
        "station_section_sol_cargo",
        "station_section_sol_refinery",
        "station_section_sol_solar_wing",
        "station_section_sol_turret_mount",
    };

    // The faction models, by a token of the faction's name.
    private static readonly (string Token, string Model)[] FactionModels =
    {
        ("tither", "station_tithers"),
        ("glint", "station_glints"),
        ("hush", "station_hush"),
        ("abyss", "station_abyssal"),
        ("raptor", "station_raptor"),
        ("organic", "station_organic"),
        ("ossari", "station_organic"),
    };

    /// <summary>What science kind each market carries, keyed by its place.
    /// Built on first read.</summary>
    private static readonly Lazy<Dictionary<(uint SystemId, uint BodyId), string>> ScienceKinds = new(() =>
        MarketBuilder.Cached(Galaxy.Launch, EconomyCatalog.Default)
            .Where(m => m.ScienceKind.Length > 0)
            .ToDictionary(m => (m.SystemId, m.BodyId), m => m.ScienceKind));

    // One lazy read of the same markets: the class of each place.
    private static readonly Lazy<Dictionary<(uint SystemId, uint BodyId), MarketClass>> Classes = new(() =>
        MarketBuilder.Cached(Galaxy.Launch, EconomyCatalog.Default)
            .ToDictionary(m => (m.SystemId, m.BodyId), m => m.Class));

    /// <summary>The faction families that have class tiers.</summary>
    private static readonly HashSet<string> ClassFamilies = new(StringComparer.Ordinal)
    {
        "station_ai", "station_organic", "station_tithers", "station_glints",
        "station_hush", "station_raptor", "station_abyssal",
    };

    // Where a colony's science station stands from its body.
    public static readonly Vec2 ScienceStationDir = new(-0.7071, 0.7071);

    /// <summary>
    /// Cycled in this order over a platform's empty weapon sockets.
    /// </summary>
    public static readonly ModuleClass[] PlatformWeapons =
    {
        ModuleClass.Beam, ModuleClass.Energy, ModuleClass.Kinetic, ModuleClass.Missile,
    };

    /// <summary>The station families whose arms a holder wears, by a token of
    /// the holder's name.</summary>
    private static readonly (string Prefix, string Family)[] ArmsFamilies =
    {
        ("tither", "tithers"),
        ("glint", "glints"),
        ("hush", "hush"),
        ("abyss", "abyssal"),
        ("raptor", "raptor"),
        ("organic", "organic"),
    };

    /// <summary>
    /// Keyed by the root's mesh list, compared by reference, and by text naming which part drew
    /// with which mesh list.
    /// </summary>
    private readonly Dictionary<(List<GpuMesh> Meshes, string Key), ShipModel> _composed = new();
    /// <summary>
    /// Rebuilt each frame by Draw. DrawEffects lights it, and DrawGates reads its last entry.
    /// </summary>
    private readonly List<(ShipModel Model, Matrix4x4 World, uint Id, bool Lane)> _drawn = new();
    /// <summary>
    /// Cleared each frame; a gate is added only when its model drew and it glows or arcs.
    /// </summary>
    private readonly Dictionary<uint, (GateRing Ring, GateInfo Gate)> _gateLooks = new();
    private readonly Dictionary<uint, StructureNote> _notes = new();
    /// <summary>
    /// Only models that drew this frame have bounds, so culled places cannot be picked.
    /// </summary>
    private readonly Dictionary<uint, (Vector3 Centre, double Radius)> _bounds = new();
    public CapitalDocks Docks { get; } = new();
    private readonly List<Vector3> _markers = new();
    /// <summary>
    /// Body ids already asked for a colony while in _colonyAskedIn.
    /// </summary>
    private readonly HashSet<uint> _colonyAsked = new();
    internal StationTurn Turning { get; } = new();
    public Dictionary<uint, PeopleWorlds.Pick> PeoplePicks { get; } = new();
    private readonly List<(Vec2[] Points, Vector4 Colour)> _tethers = new();

    public StationVisuals(string baseDir, string repoRoot)
    {
        _catalogue = new ShipCatalogue(baseDir, repoRoot, "stations");
        // Names are matched ordinally; ToDictionary throws if two catalogue entries share a name.
        _byName = _catalogue.All.ToDictionary(s => s.Name, StringComparer.Ordinal);
    }

    /// <summary>One attached part of a composed station: the models it may
    /// draw, the part it hangs from (-1 for the root) and the socket there.</summary>
    internal readonly record struct Attach(string[] Names, int Parent, string Socket, float Fit = 0f);

    public ShipCatalogue? Skins { get; set; }

    /// <summary>A station as it is worn: the paint and model looks its skin
    /// names for it.</summary>
    public CatalogueShip Wearing(CatalogueShip station, StationSkin? worn)
    {
        // With no skin, or no skin catalogue to read it from, the station is left as it is.
        if (worn is null || Skins is not { } skins)
        {
            return station;
        }
        string? paint = null;
        string? model = null;
        foreach (var look in worn.Looks)
        {
            // Only looks aimed at this station with an asset count; for each slot the last such
            // look wins.
            if (look.Target != station.Name || look.AssetRef.Length == 0)
            {
                continue;
            }
            if (look.Slot == "paint")
            {
                paint = look.AssetRef;
            }
            else if (look.Slot == "model")
            {
                model = look.AssetRef;
            }
        }
        return paint is not null || model is not null
            ? _catalogue.WearingFrom(skins, station, paint, model)
            : station;
    }

    public bool Available => _catalogue.Available;

    public FitModels? Arms { get; set; }

    public void AddRoot(string root)
    {
        // Counted on every call, even one that adds nothing.
        ArtRoots++;
        // The name index is rebuilt only when the root brought new entries.
        if (_catalogue.AddRoot(root) > 0)
        {
            _byName = _catalogue.All.ToDictionary(s => s.Name, StringComparer.Ordinal);
        }
    }

    public int ArtRoots { get; private set; }

    public IReadOnlyList<CatalogueShip> All => _catalogue.All;

    public CatalogueShip? ByName(string name) => _byName.GetValueOrDefault(name);

    public CatalogueShip SkinnedIn(CatalogueShip station, string dir) => _catalogue.SkinnedIn(station, dir);

    public CatalogueShip? PaintedBy(CatalogueShip station, string paint) =>
        Skins is { } skins ? _catalogue.PaintFrom(skins, station, paint) : null;

    internal ShipCatalogue Catalogue => _catalogue;

    public bool Synchronous
    {
        get => _catalogue.Synchronous;
        set => _catalogue.Synchronous = value;
    }

    public int MaxTextureSize
    {
        get => _catalogue.MaxTextureSize;
        set => _catalogue.MaxTextureSize = value;
    }

    /// <summary>The length a part is fitted to when its socket names no fit of its own.</summary>
    public static float SeatFit(string type) => type switch
    {
        "utility_xxl" => 28f,
        "utility_xl" => 20f,
        _ => 9f,
    };

    /// <summary>Bolts the parts onto a root model at their sockets and
    /// registers the result as one model, cached by the parts that drew.</summary>
    private ShipModel Compose(Renderer renderer, ShipModel root, IReadOnlyList<Attach> parts,
        Func<CatalogueShip, CatalogueShip> paint)
    {
        // With no parts, or a root with a tier set, the root is drawn as it is.
        if (parts.Count == 0 || root.Tier != default)
        {
            return root;
        }
        var models = new ShipModel?[parts.Count];
        var transforms = new Matrix4x4[parts.Count];
        var key = new StringBuilder();
        bool missing = false;
        for (int i = 0; i < parts.Count; i++)
        {
            var part = parts[i];
            // A part hangs from the root or from an earlier part. One that names a later part, or
            // a parent that did not draw, is skipped.
            var parent = part.Parent < 0 ? root : part.Parent < i ? models[part.Parent] : null;
            var socket = parent?.Sockets.FirstOrDefault(s => s.Name == part.Socket);
            if (socket is null)
            {
                continue;
            }
            var ship = First(part.Names);
            if (ship is null)
            {
                continue;
            }
            // A negative Fit takes the socket type's seat fit; zero means the part keeps its own
            // size.
            float fit = part.Fit < 0f ? SeatFit(socket.Type) : part.Fit;
            float scale = renderer.PixelsPerMetre * Scale
                * (fit > 0f ? MathF.Max(root.Length, root.Width) / fit : 1f);
            var model = _catalogue.Model(renderer, paint(ship), scale);
            if (model is null)
            {
                missing = true;
            }
            else if (model.Tier == default && model.Meshes.Count != 0)
            {
                // Shrinks the part so its longest side is the fit: a fit of 9 on an 18-long part
                // gives 0.5. The 0.001 floor keeps an empty part from dividing by zero.
                float size = fit > 0f ? fit / MathF.Max(0.001f, MathF.Max(model.Length, model.Width)) : 1f;
                // Scale in the part's own space, seat at the socket, then apply the parent's
                // transform, so a part hung on a part lands in root space.
                transforms[i] = Matrix4x4.CreateScale(size) * socket.Transform
                    * (part.Parent < 0 ? Matrix4x4.Identity : transforms[part.Parent]);
                models[i] = model;
                // An identity hash of the mesh list, so the same part reloaded as a new list makes
                // a new key.
                key.Append(i).Append(':').Append(RuntimeHelpers.GetHashCode(model.Meshes)).Append(';');
            }
        }
        // Nothing drew, so there is nothing to merge.
        if (key.Length == 0)
        {
            return root;
        }
        // The tuple compares the root's list by reference and the part text by value.
        var cacheKey = (root.Meshes, key.ToString());
        if (_composed.TryGetValue(cacheKey, out var composed))
        {
            return composed;
        }
        var meshes = new List<GpuMesh>(root.Meshes);
        var lights = new List<ShipLight>(root.Lights);
        for (int i = 0; i < parts.Count; i++)
        {
            if (models[i] is not { } model)
            {
                continue;
            }
            foreach (var mesh in model.Meshes)
            {
                meshes.Add(FitModels.Placed(mesh, transforms[i], null, null, null));
            }
            foreach (var light in model.Lights)
            {
                // Both corners are moved and the min and max taken again, since a rotation can
                // swap which corner is lowest.
                var lo = Vector3.Transform(light.BoundsMin, transforms[i]);
                var hi = Vector3.Transform(light.BoundsMax, transforms[i]);
                // Socket and Anim named places in the part's own frame, so they are dropped.
                lights.Add(light with
                {
                    Centre = Vector3.Transform(light.Centre, transforms[i]),
                    BoundsMin = Vector3.Min(lo, hi),
                    BoundsMax = Vector3.Max(lo, hi),
                    Socket = null,
                    Anim = null,
                });
            }
        }
        // The composed model keeps only the root's sockets, lamps and nozzles, so docks and lanes
        // come from the root.
        composed = ShipModel.Register(meshes, root.Nozzles, root.NozzleRadius, root.PortLights, root.StarboardLights,
            root.StrobeLights, root.Sockets, root.EngineColour, lights, null, root.Markers, root.NozzleSockets,
            root.ArtName, root.Lod, root.MovingLights, root.Decals);
        // A part still loading is not cached, so it is composed again once it arrives.
        if (!missing)
        {
            _composed[cacheKey] = composed;
        }
        return composed;
    }

    /// <summary>A fort module's own model: module_{look}_fort_{kind}_l.</summary>
    public static string FortModuleModel(FortLook look, FortModuleKind kind)
    {
        // Protocol with a gun gives module_ai_fort_gun_battery_l; any look not listed reads as
        // sol.
        string lookName = look switch
        {
            FortLook.Protocol => "ai",
            FortLook.Grown => "organic",
            _ => "sol",
        };
        string kindName = kind switch
        {
            FortModuleKind.Gun => "gun_battery",
            FortModuleKind.Shield => "shield_projector",
            FortModuleKind.Armour => "armour_plate",
            FortModuleKind.Dock => "dock_bay",
            FortModuleKind.Field => "interdiction",
            FortModuleKind.Sensor => "sensor_array",
            FortModuleKind.Depot => "depot",
            FortModuleKind.Core => "computer_core",
            _ => "none",
        };
        return $"module_{lookName}_fort_{kindName}_l";
    }

    /// <summary>The modules a standing fort carries, each seated at its slot.</summary>
    public static List<Attach> FortModuleParts(FortInfo f)
    {
        var parts = new List<Attach>();
        FortLook look = default;
        FortModuleKind kind = default;
        FortSize size = default;
        foreach (var line in f.Modules)
        {
            // Empty module lines are skipped. Slots count from zero and seats from one, so slot 0
            // sits at module_seat_1. A fit of -1 takes the seat's own fit.
            if (line.Item.Length > 0 && FortModules.TryModule(line.Item, out size, out look, out kind))
            {
                parts.Add(new Attach(new[] { FortModuleModel(look, kind) }, -1, $"module_seat_{line.Slot + 1}", -1f));
            }
        }
        return parts;
    }

    /// <summary>How many sections a founded outpost carries for its class.</summary>
    public static int SectionCount(MarketClass cls, uint seed)
    {
        int count = cls switch
        {
            MarketClass.Capital => 6,
            MarketClass.Hub => 4,
            MarketClass.Port => 3,
            _ => 2,
        };
        // The seed adds 0 or 1: a port gets 3 or 4, and a capital stays at 6.
        return Math.Min(6, count + (int)(Mix(seed) % 2ul));
    }

    /// <summary>A founded outpost's sections: the dock collar, then pool
    /// pieces in a seeded order on the open sockets.</summary>
    public static List<Attach> SolSections(uint seed, MarketClass cls)
    {
        // The dock collar always takes the root's fore socket, and counts as one of the sections.
        var parts = new List<Attach> { new(new[] { SectionDock }, -1, "section_fore", 0f) };
        // A seeded shuffle: each name's hash goes into the high bits beside the seed, so one seed
        // gives one order on every run.
        var pool = SectionPool.OrderBy(n => Mix(seed ^ ((ulong)(uint)StableHash(n) << 32))).ToList();
        // Filled breadth first: the root's three side sockets, then each piece's fore socket in
        // the order the pieces were added.
        var open = new Queue<(int Parent, string Socket)>(new[]
        {
            (-1, "section_port"), (-1, "section_starboard"), (-1, "section_aft"),
        });
        // Stops at the section count, or when sockets or pool pieces run out.
        for (int left = SectionCount(cls, seed) - 1; left > 0 && open.Count > 0 && pool.Count > 0; left--)
        {
            var (parent, socket) = open.Dequeue();
            string name = pool[0];
            pool.RemoveAt(0);
            parts.Add(new Attach(new[] { name }, parent, socket, 0f));
            // The bay has no fore socket, so nothing further is queued behind it.
            if (GoesOn.Contains(name))
            {
                open.Enqueue((parts.Count - 1, "section_fore"));
            }
        }
        return parts;
    }

    /// <summary>The models a founded place tries: the core hub when every
    /// section piece is there, then the player base, then the usual ones.</summary>
    public string[] FoundedModels(string[] usual)
    {
        // Every pool piece, the core and the collar must be in the catalogue. Otherwise the core
        // is not offered, so a half set never composes.
        if (!SectionPool.Append(SectionCore).Append(SectionDock).All(_byName.ContainsKey))
        {
            return [PlayerBase, .. usual];
        }
        return [SectionCore, PlayerBase, .. usual];
    }

    /// <summary>Whether a place was founded by a player: body ids from 1000 up.</summary>
    public static bool Founded(uint bodyId) => bodyId >= 1000u;

    /// <summary>
    /// A fixed bit mix: the same input gives the same output on every machine and run.
    /// </summary>
    private static ulong Mix(ulong x)
    {
        x += 0x9E3779B97F4A7C15ul;
        x = (x ^ (x >> 30)) * 0xBF58476D1CE4E5B9ul;
        x = (x ^ (x >> 27)) * 0x94D049BB133111EBul;
        return x ^ (x >> 31);
    }

    private static int StableHash(string s)
    {
        // unchecked is needed because the constant is above int.MaxValue. string.GetHashCode is
        // randomised per process, so it could not seed a stable order.
        int hash = unchecked((int)2166136261);
        foreach (char c in s)
        {
            hash = (hash ^ c) * 16777619;
        }
        return hash;
    }

    /// <summary>Delivered science variants.</summary>
    public static string? ScienceModel(string? kind) => kind switch
    {
        "archive_lab" => "station_science_archive_lab",
        "medical" => "station_science_medical",
        "research" => "station_science_research",
        "xeno_lab" => "station_science_xeno_lab",
        "growing_basin" => "station_science_growing_basin",
        _ => null,
    };

    /// <summary>
    /// A place with no science kind reads as empty, which ScienceModel maps to null.
    /// </summary>
    public static string ScienceKindOf(SceneSystem system, uint bodyId) =>
        ScienceKinds.Value.GetValueOrDefault((system.Id, bodyId), "");

    internal IEnumerable<StructurePick> Structures()
    {
        foreach (var (id, note) in _notes)
        {
            // A noted structure that did not draw this frame yields nothing.
            if (_bounds.TryGetValue(id, out var bounds))
            {
                yield return new StructurePick(id, note, StructurePicks.OnPlane(bounds.Centre), bounds.Centre.Y, bounds.Radius);
            }
        }
    }

    internal (Vector3 Centre, double Radius)? DrawnBounds(uint id) =>
        _bounds.TryGetValue(id, out var bounds) ? bounds : null;

    internal StructurePick? StructureOf(uint id)
    {
        if (!_notes.TryGetValue(id, out var note) || !_bounds.TryGetValue(id, out var bounds))
        {
            return null;
        }
        return new StructurePick(id, note, StructurePicks.OnPlane(bounds.Centre), bounds.Centre.Y, bounds.Radius);
    }

    /// <summary>A place's class, by system and body.</summary>
    public static MarketClass ClassOf(SceneSystem system, uint bodyId) =>
        ClassOf(system.Id, bodyId, system.Faction);

    /// <summary>One definition of a place's class, for every caller. A place
    /// the markets do not class reads by its holder alone: Sol and the
    /// unheld are ports, everything else an outpost.</summary>
    public static MarketClass ClassOf(uint systemId, uint bodyId, string faction) =>
        Classes.Value.TryGetValue((systemId, bodyId), out var cls)
            ? cls
            : faction is "" or "Sol" ? MarketClass.Port : MarketClass.Outpost;

    /// <summary>The model a place falls back to when nothing better stands.</summary>
    public static string LegacyModelFor(SceneSystem system) =>
        system.Id == 0 ? SolPort
        : system.Faction == "pirate" || Holders.IsPirate(system.Faction) || system.Security < LowSecurity ? PirateDen
        : system.Archetype is Archetype.WorkingSystem or Archetype.LoneGiant ? Refinery
        : TradeOutpost;

    /// <summary>The faction a civilisation's places are drawn as.</summary>
    public static string FactionFor(StrategicCivInfo? civ, string fallback)
    {
        if (civ is null)
        {
            return fallback;
        }
        // Sol and the ai style map to fixed names before the token search.
        if (civ.Style == "sol")
        {
            return "Sol";
        }
        if (civ.Style == "ai")
        {
            return "ai";
        }
        foreach (var (token, _) in FactionModels)
        {
            if (civ.Style == token)
            {
                return token;
            }
        }
        // Any other style falls back to the civilisation's own name, which ModelFor then searches
        // for tokens.
        return civ.Name;
    }

    /// <summary>
    /// The order matters: Sol's own system first, then faction tokens, the Calcine, pirates,
    /// Sol-held systems, secure outposts, and last the legacy model.
    /// </summary>
    public static string ModelFor(SceneSystem system, MarketClass cls)
    {
        if (system.Id == 0)
        {
            // Sol's own stations wear the class ladder.
            return cls switch
            {
                MarketClass.Capital => SolCapital,
                MarketClass.Hub => SolHub,
                MarketClass.Colony => SolColonyDepot,
                MarketClass.Outpost => SolOutpost,
                _ => SolPort,
            };
        }

        // Lowered once, then matched ordinally. The first token in FactionModels order wins, so a
        // name holding two tokens takes the earlier one.
        var faction = system.Faction.ToLowerInvariant();
        foreach (var (token, model) in FactionModels)
        {
            // Substring, so every body of one civilisation wears the same face.
            if (faction.Contains(token, StringComparison.Ordinal))
            {
                return model;
            }
        }
        if (faction == "ai" || faction.Contains("artificial", StringComparison.Ordinal)
            || faction.Contains("calcine", StringComparison.Ordinal))
        {
            return "station_ai";
        }
        if (faction == "pirate")
        {
            return PirateDen;
        }
        // Compared with its own case, so only "Sol" exactly takes the ladder here.
        if (system.Faction == "Sol")
        {
            return cls switch
            {
                MarketClass.Capital => SolCapital,
                MarketClass.Hub => SolHub,
                MarketClass.Colony => SolColonyDepot,
                MarketClass.Outpost => SolOutpost,
                _ => SolPort,
            };
        }
        // An outpost in a system at or above LowSecurity is a waystation; anything else falls back
        // to the legacy model.
        if (cls == MarketClass.Outpost && system.Security >= LowSecurity)
        {
            return Waystation;
        }
        return LegacyModelFor(system);
    }

    /// <summary>Every model a place could draw: the place's own authored
    /// landmark first, then its class form, then the faction model, then
    /// the placeless fallback.</summary>
    public static IEnumerable<string> ModelsFor(SceneSystem system, Body body)
    {
        // In Sol, a body that is not a station leads with the capital.
        if (system.Id == 0 && body.Kind != BodyKind.Station) yield return SolCapital;
        // A capital landmark is offered only for a body that is not itself a station.
        if (Landmarks.StationOf(system.Id, system.Name, body.Id) is { } landmark
            && (!landmark.Landmark.Capital || body.Kind != BodyKind.Station))
        {
            foreach (var model in ModelsOf(landmark.Landmark))
            {
                yield return model;
            }
        }
        var cls = ClassOf(system, body.Id);
        var own = ModelFor(system, cls);

        // The class form goes ahead of the plain faction model when the family has tiers.
        if (ClassModel(own, cls) is { } bigger)
        {
            yield return bigger;
        }
        yield return own;
        // The legacy model is always last, so every place has a final fallback.
        yield return LegacyModelFor(system);
    }

    /// <summary>A landmark's model, then its stand-ins.</summary>
    public static string[] ModelsOf(Landmark landmark)
    {
        var authored = landmark.Model;
        var standIns = landmark.StandIns;
        string[] models = [authored, .. standIns];
        return models;
    }

    /// <summary>A station's model names, place-first: its own authored
    /// landmark's art ahead of the generic ladder.</summary>
    public static string[] StationModels(SceneSystem system, uint bodyId, MarketClass cls)
    {
        // Built from the back: the class form, then a Calcine redo ahead of it, then science ahead
        // of both. On a landmark's station the landmark's models lead all.
        var own = ModelFor(system, cls);
        var classModel = ClassModel(own, cls);
        string[] ordered = classModel is not null ? [classModel] : [];
        // A Calcine colony or outpost leads with its redo.
        if (own == "station_ai" && cls == MarketClass.Colony)
        {
            ordered = [CalcineColonyRedo, .. ordered];
        }
        else if (own == "station_ai" && cls == MarketClass.Outpost)
        {
            ordered = [CalcineOutpostRedo, .. ordered];
        }
        // A delivered science variant leads the search.
        if (ScienceModel(ScienceKindOf(system, bodyId)) is { } science)
        {
            ordered = [science, .. ordered];
        }
        return Landmarks.StationOf(system.Id, system.Name, bodyId) is { OnStation: true } station
            ? [.. ModelsOf(station.Landmark), .. ordered, own, LegacyModelFor(system)]
            : [.. ordered, own, LegacyModelFor(system)];
    }

    /// <summary>The Tithers family's tiers, when a place draws the Tithers model.</summary>
    public static string? TithersClassModel(string ownModel, MarketClass cls) =>
        ownModel != "station_tithers" ? null
        : cls switch
        {
            MarketClass.Outpost => "station_tithers_outpost",
            MarketClass.Colony => "station_tithers_colony",
            MarketClass.Hub => "station_tithers_hub",
            MarketClass.Capital => "station_tithers_pawnshop",
            _ => null,
        };

    /// <summary>The class form of a faction model, derived off its base name.</summary>
    public static string? ClassModel(string ownModel, MarketClass cls)
    {
        // Only a faction family has tiers; never invent a base.
        if (!ClassFamilies.Contains(ownModel))
        {
            return null;
        }
        // The explicit Tithers tiers win where they exist.
        if (TithersClassModel(ownModel, cls) is { } tithers)
        {
            return tithers;
        }
        // For a family base, station_glints with Hub gives station_glints_hub; a port has no class
        // form.
        return cls switch
        {
            MarketClass.Outpost => $"{ownModel}_outpost",
            MarketClass.Colony => $"{ownModel}_colony",
            MarketClass.Hub => $"{ownModel}_hub",
            MarketClass.Capital => $"{ownModel}_capital",
            _ => null,
        };
    }

    /// <summary>The model a place wears as a plain port.</summary>
    public static string ModelFor(SceneSystem system) => ModelFor(system, MarketClass.Port);

    /// <summary>The direction a station faces away from what it orbits.</summary>
    public static Vec2 Outward(SceneSystem system, Body station, IReadOnlyList<Body>? live = null)
    {
        var centre = Vec2.Zero;
        // Only a station with a parent faces away from it; one with no parent faces away from the
        // origin.
        if (system.Bodies.TryGetValue(station.Id, out var sb) && sb.Parent != 0
            && system.Bodies.TryGetValue(sb.Parent, out var parent))
        {
            // The parent's live position when given, otherwise its stored one.
            centre = LiveAt(live, parent.Id) ?? parent.Position;
        }
        var outward = station.Position - centre;
        // Not normalised; Placement reads only its direction. Under one unit apart, it faces +Y.
        return outward.Length < 1 ? new Vec2(0, 1) : outward;
    }

    /// <summary>The main dock socket, or the first dock, or the origin.</summary>
    public static Vector3 DockMain(ShipModel model)
    {
        // dock_main first, otherwise the first dock_ socket in the model's order.
        var socket = model.Sockets.FirstOrDefault(s => s.Name == "dock_main")
            ?? model.Sockets.FirstOrDefault(IsDock);
        return socket?.Position ?? Vector3.Zero;
    }

    private static bool IsDock(ShipSocketDef s) => s.Name.StartsWith("dock_", StringComparison.Ordinal);

    public static Matrix4x4 Placement(ShipModel model, Vec2 dockAt, Vec2 outward, float yawExtra = 0f) =>
        Placement(DockMain(model), dockAt, outward, yawExtra);

    public static Matrix4x4 Placement(Vector3 dockMain, Vec2 dockAt, Vec2 outward, float yawExtra = 0f) =>
        Placement(dockMain, dockAt, outward, yawExtra, dockMain, 1f);

    /// <summary>Seats a model with its dock at the place, facing outward, and
    /// turned by yawExtra about the pivot.</summary>
    public static Matrix4x4 Placement(Vector3 dockMain, Vec2 dockAt, Vec2 outward, float yawExtra, Vector3 pivot,
        float size = 1f)
    {
        // Outward (0, 1) gives yaw 0, the model's own heading; (1, 0) gives -π/2.
        float yaw = MathF.Atan2(-(float)outward.X, (float)outward.Y);
        // Sim X stays X, sim Y becomes world -Z, and the height is 0.
        var at = new Vector3((float)dockAt.X, 0f, (float)-dockAt.Y);
        var facing = Matrix4x4.CreateScale(Scale * size) * Matrix4x4.CreateRotationY(yaw);
        // Where the pivot lands when the dock sits at dockAt with no extra yaw. The turned
        // placement below keeps the pivot there, so with the pivot on the dock, the dock stays put
        // however far it turns.
        var pivotAt = Vector3.Transform(pivot, facing) - Vector3.Transform(dockMain, facing) + at;
        var turned = Matrix4x4.CreateScale(Scale * size) * Matrix4x4.CreateRotationY(yaw + yawExtra);
        return turned * Matrix4x4.CreateTranslation(pivotAt - Vector3.Transform(pivot, turned));
    }

    /// <summary>Seats a tilted model with its highest corner on the plane.</summary>
    public static Matrix4x4 Placement(Vector3 lo, Vector3 hi, Vec2 at, Vec2 outward, float tiltDegrees, float size = 1f)
    {
        float yaw = MathF.Atan2(-(float)outward.X, (float)outward.Y);
        // The tilt is applied after the yaw, about world X.
        var m = Matrix4x4.CreateScale(Scale * size) * Matrix4x4.CreateRotationY(yaw)
            * Matrix4x4.CreateRotationX(-tiltDegrees * MathF.PI / 180f);
        float top = float.MinValue;
        // The eight corners of the bounds box, one bit of the corner index per axis.
        for (int corner = 0; corner < 8; corner++)
        {
            var v = new Vector3((corner & 1) == 0 ? lo.X : hi.X, (corner & 2) == 0 ? lo.Y : hi.Y,
                (corner & 4) == 0 ? lo.Z : hi.Z);
            top = MathF.Max(top, Vector3.Transform(v, m).Y);
        }
        // Lowered by its highest corner, so the whole model hangs below the plane with that corner
        // touching it.
        return m * Matrix4x4.CreateTranslation((float)at.X, -top, (float)-at.Y);
    }

    /// <summary>Draws every station, holding, fort, gate, site and landmark
    /// of the system.</summary>
    public void Draw(Renderer renderer, SceneSystem system, IReadOnlyList<Body> bodies, bool solScenery,
        GameClient? online = null)
    {
        // Every per-frame list is cleared first, even when no art is available, so nothing stale
        // is drawn or picked.
        _drawn.Clear();
        _gateLooks.Clear();
        _notes.Clear();
        _bounds.Clear();
        _markers.Clear();
        Docks.BeginFrame();
        if (!Available)
        {
            return;
        }
        _catalogue.Pump(renderer);
        foreach (var body in bodies)
        {
            if (body.Kind != BodyKind.Station)
            {
                continue;
            }
            var cls = ClassOf(system, body.Id);
            var outward = Outward(system, body, bodies);
            bool founded = Founded(body.Id);
            var models = StationModels(system, body.Id, cls);
            // A founded place (body id 1000 and up) tries the composed core first and gets seeded
            // sections by its class.
            Place(renderer, founded ? FoundedModels(models) : models, body.Id, body.Position, outward, true,
                online?.SkinOfStation(system.Id, body.Id),
                look: FactionLooks.HolderLook(online?.CivOf(system.Id), system.Faction),
                turns: true, held: DockBusy(online, body.Id, body.Position),
                parts: founded ? SolSections(body.Id, cls) : null);
            // Gibbets hang wherever the system's legacy model is the pirate den, whichever model
            // the station drew.
            if (LegacyModelFor(system) == PirateDen)
            {
                DrawGibbets(renderer, body.Id, body.Position, outward);
            }

            // The fuel depot and the shipyard stand to either side of the port.
            var side = new Vec2(-outward.Y, outward.X);
            // A unit vector square to outward; a zero outward falls back to +X.
            side = side.Length < 1e-6 ? new Vec2(1, 0) : side * (1 / side.Length);
            bool calcine = ModelFor(system, cls) == "station_ai";
            bool organic = ModelFor(system, cls) == "station_organic";
            var holder = HolderOf(online, system.Id, body.Id, system.Faction);
            var depotNote = new StructureNote(Loc.T("Fuel depot"), holder,
                Loc.F("Sells fuel to ships docked at {0}", body.Name), false, "");
            var yardNote = new StructureNote(Loc.T("Shipyard"), holder,
                Loc.F("Builds ships for {0}", body.Name), false, "");
            if (cls is MarketClass.Port or MarketClass.Hub or MarketClass.Capital)
            {
                var depot = calcine ? new[] { CalcineFuelDepot, FuelDepot }
                    : organic ? new[] { OrganicFuelDepot, FuelDepot }
                    : new[] { FuelDepot };
                // The body id with high bits flipped gives the depot and the yard pick ids apart
                // from the station's own.
                Place(renderer, depot, body.Id ^ 0x50000000u, body.Position + side * 450, outward, false,
                    note: depotNote);
            }
            if (cls is MarketClass.Hub or MarketClass.Capital)
            {
                var yard = calcine ? new[] { CalcineShipyard, Shipyard }
                    : organic ? new[] { OrganicShipyard, Shipyard }
                    : new[] { Shipyard };
                Place(renderer, yard, body.Id ^ 0x60000000u, body.Position - side * 450, outward, false,
                    note: yardNote);
            }
        }
        // Drawn offline too; everything in the branch below needs the client.
        DrawPeopleOrbit(renderer, system, bodies, online);
        if (online is not null)
        {
            DrawStructures(renderer, system, online, bodies);
            DrawSites(renderer, system, online);
            DrawStoryProps(renderer, system, online, bodies);
            DrawForts(renderer, system, online, bodies);
            DrawGates(renderer, system, online);
        }
        DrawTailings(renderer, system);
        DrawElderFields(renderer, system);
        DrawLattices(renderer, system);
        DrawLandmarks(renderer, system, bodies, solScenery);
    }

    /// <summary>The landmarks standing free of any station. Tilted ones draw
    /// only when hung scenery is on.</summary>
    private void DrawLandmarks(Renderer renderer, SceneSystem system, IReadOnlyList<Body> bodies, bool hung)
    {
        var placed = Landmarks.In(system.Id, system.Name);
        for (int i = 0; i < placed.Count; i++)
        {
            var p = placed[i];
            // Landmarks on a station are drawn by Draw through StationModels. Tilted ones wait for
            // hung scenery.
            if (p.OnStation || (p.Landmark.TiltDegrees != 0 && !hung))
            {
                continue;
            }
            Vec2? parentAt = null;
            if (p.ParentAt.HasValue && system.Bodies.TryGetValue(p.BodyId, out var sb))
            {
                // Parent 0 is the star at the origin. Otherwise this is the parent's live
                // position, then its stored one, else none.
                parentAt = sb.Parent == 0
                    ? Vec2.Zero
                    : LiveAt(bodies, sb.Parent)
                      ?? (system.Bodies.TryGetValue(sb.Parent, out var parent) ? (Vec2?)parent.Position : null);
            }
            var bodyAt = LiveAt(bodies, p.BodyId) ?? p.BodyAt;
            var (at, outward) = p.Pose(bodyAt, parentAt);
            var (tilt, length) = LandmarkDraw(p.Landmark, First(new[] { p.Landmark.Model }) is not null);
            // Pick ids count up from a fixed base by the landmark's index.
            var drawn = Place(renderer, ModelsOf(p.Landmark), 0xFFF90000u + (uint)i, at, outward, false,
                arms: (p.Landmark.Origin, 0), note: LandmarkNote(p, system), traverse: true, tilt: tilt,
                atLength: length);
            // Capital docks are registered only for a drawn model carrying dock_bay_ sockets.
            if (p.Landmark.Capital && drawn is { } d
                && d.Model.Sockets.Any(s => s.Name.StartsWith("dock_bay_", StringComparison.Ordinal)))
            {
                Docks.Placed(d.Model, d.World, tilt, p.Landmark.Origin, bodyAt);
            }
        }
    }

    /// <summary>A landmark's tilt and length: a delivered model keeps its own
    /// length, a capital stand-in is drawn at the landmark's length, and any
    /// other stand-in draws flat at its own size.</summary>
    internal static (float Tilt, float Length) LandmarkDraw(Landmark landmark, bool delivered)
    {
        // A delivered model keeps its own length (0 asks for no resize).
        if (delivered)
        {
            return ((float)landmark.TiltDegrees, 0f);
        }
        return landmark.Capital ? ((float)landmark.TiltDegrees, (float)landmark.Length) : (0f, 0f);
    }

    /// <summary>The history sites with a model: a wreck kit scattered round
    /// the site, a recipe, or one model with its stand-ins.</summary>
    private void DrawSites(Renderer renderer, SceneSystem system, GameClient online)
    {
        foreach (var site in online.ModelledSitesHere)
        {
            if (site.SystemId != system.Id)
            {
                continue;
            }
            // The site's position, carried along with its body.
            var at = online.CarriedWithBody(site.SystemId, site.BodyId, new Vec2(site.X, site.Y));
            var outward = at.Length < 1 ? new Vec2(0, 1) : at;
            // A kit's pieces share this id, with the piece index shifted into bits 12 and up.
            uint id = 0xFFFB0000u ^ site.SiteId;
            bool station = site.Kind == HistorySiteKindCode.DerelictStation;
            if (KitOn(site.Model, _byName.ContainsKey) is { } kit)
            {
                bool any = false;
                for (int k = 0; k < kit.Count; k++)
                {
                    // Pieces are numbered from 01, so a 6-piece kit runs prefix01 to prefix06;
                    // missing numbers are skipped.
                    var name = $"{kit.Prefix}{k + 1:00}";
                    if (!_byName.ContainsKey(name))
                    {
                        continue;
                    }
                    any = true;
                    // A bearing step that is not a simple fraction of a turn, offset per site by
                    // SiteId mod 64, spreads the pieces round the site. Each piece sits 45 further
                    // out than the last, starting at 60.
                    double bearing = k * 2.399 + site.SiteId % 64u;
                    var dir = new Vec2(Math.Cos(bearing), Math.Sin(bearing));
                    Place(renderer, new[] { name }, id ^ ((uint)k << 12), at + dir * (60 + 45 * k), dir, false,
                        note: SiteNote(site));
                }
                // A kit with no piece in the catalogue shows a glowing marker instead.
                if (!any)
                {
                    _markers.Add(new Vector3((float)at.X, 0f, (float)-at.Y));
                }
                continue;
            }
            var names = station
                ? new[] { site.Model + "_redo", site.Model, FamilyPort(site.Model) }
                : WithStandIns(site.Model);
            // A recipe that draws replaces the single model.
            if (!station && DrawRecipe(renderer, site, at, names))
            {
                continue;
            }
            if (names.Any(_byName.ContainsKey))
            {
                Place(renderer, names, id, at, outward, station, note: SiteNote(site), turns: station,
                    held: station && DockBusy(online, 0, at));
            }
            else
            {
                _markers.Add(new Vector3((float)at.X, 0f, (float)-at.Y));
            }
        }
    }

    /// <summary>Rogue camps, hidden colonies and quarantine beacons.</summary>
    private void DrawStoryProps(Renderer renderer, SceneSystem system, GameClient online, IReadOnlyList<Body> bodies)
    {
        foreach (var found in online.HiddenIn(system.Id))
        {
            string[]? names = found.Kind switch
            {
                HiddenKindCode.Camp => found.Camp == CampStateCode.Abandoned
                    ? new[] { HideoutRockProp, RogueCampProp }
                    : new[] { RogueCampProp, HideoutRockProp },
                HiddenKindCode.HiddenColony => new[] { HiddenColonyProp },
                _ => null,
            };
            if (names is null)
            {
                continue;
            }
            var at = online.HiddenPositionNow(found);
            // Faces away from its body when that body is in the list. Otherwise the centre is its
            // own place, which gives the +Y fallback.
            var centre = bodies.Any(b => b.Id == found.BodyId) ? bodies.First(b => b.Id == found.BodyId).Position : at;
            var outward = at - centre;
            outward = outward.Length < 1e-6 ? new Vec2(0, 1) : outward * (1 / outward.Length);
            var note = found.Kind == HiddenKindCode.Camp
                ? new StructureNote(found.Camp == CampStateCode.Abandoned ? Loc.T("Rogue camp (empty)") : Loc.T("Rogue camp"),
                    "", Loc.T("A gang's hideout, dug into the world"), false, "")
                : new StructureNote(found.Name.Length > 0 ? found.Name : Loc.T("Hidden colony"), "",
                    Loc.T("A settlement nobody filed"), false, "");
            // Stands 80 out from where the find is.
            Place(renderer, names, 0xFFFC0000u ^ found.SiteId, at + outward * 80, outward, false, note: note);
        }

        foreach (var (bodyId, mark) in online.BodyMarksIn(system.Id))
        {
            // Only quarantined bodies in the given list get a beacon.
            if (mark != BodyMarkCode.Quarantined || !bodies.Any(b => b.Id == bodyId))
            {
                continue;
            }
            var body = bodies.First(b => b.Id == bodyId);
            // The beacon stands 300 past the body's surface, on the line from the origin through
            // the body.
            var dir = body.Position.Length < 1e-6 ? new Vec2(0, 1) : body.Position * (1 / body.Position.Length);
            Place(renderer, new[] { QuarantineBeaconProp }, 0xFFFD0000u ^ bodyId,
                body.Position + dir * (body.Radius + 300), dir, false,
                note: new StructureNote(Loc.T("Quarantine beacon"), "",
                    Loc.T("Every lane to the moon is sealed. Nobody lands there again."), false, ""));
        }
    }

    private static StructureNote LandmarkNote(PlacedLandmark p, SceneSystem system)
    {
        var name = p.Landmark.Model.Replace('_', ' ');
        // old_relay becomes "Old relay"; an empty model name reads as Landmark.
        string title = name.Length > 0 ? char.ToUpperInvariant(name[0]) + name.Substring(1) : Loc.T("Landmark");
        return new StructureNote(title, system.Faction,
            Loc.F("A landmark standing by {0} in {1}",
                p.Landmark.Body.Length > 0 ? p.Landmark.Body : Loc.T("the star"), system.Name),
            p.Landmark.TiltDegrees != 0,
            p.Landmark.TiltDegrees != 0 ? Loc.T("Its guns hold the approach") : "");
    }

    private static StructureNote SiteNote(HistorySiteInfo site) =>
        new(site.Label.Length > 0 ? site.Label : Loc.T("Ruins"), "",
            site.Snippet.Length > 0 ? site.Snippet : Loc.T("A site of the old peoples"), false, "");

    /// <summary>The numbered wreck kit a ruin model belongs to, and its size.</summary>
    public static (string Prefix, int Count)? Kit(string model)
    {
        // Checked in this order; the first prefix that matches wins.
        if (model.StartsWith("ruin_wreck_piece_", StringComparison.Ordinal)) return ("ruin_wreck_piece_", 6);
        if (model.StartsWith("ruin_debris_", StringComparison.Ordinal)) return ("ruin_debris_", 4);
        if (model.StartsWith("ruin_organic_wreck_", StringComparison.Ordinal)) return ("ruin_organic_wreck_", 7);
        if (model.StartsWith("ruin_bone_debris_", StringComparison.Ordinal)) return ("ruin_bone_debris_", 4);
        if (model.StartsWith("ruin_nest_growth_", StringComparison.Ordinal)) return ("ruin_nest_growth_", 3);
        return null;
    }

    /// <summary>The kit of a model or of its stand-in, whichever has a piece
    /// in the catalogue.</summary>
    public static (string Prefix, int Count)? KitOn(string model, Func<string, bool> has)
    {
        foreach (var candidate in new[] { model, Ruins.StandIn(model) })
        {
            if (candidate.Length > 0 && Kit(candidate) is { } kit
                && Enumerable.Range(1, kit.Count).Any(k => has($"{kit.Prefix}{k:00}")))
            {
                return kit;
            }
        }
        // With no piece present, the model's own kit is still returned, so DrawSites falls back to
        // its marker.
        return Kit(model);
    }

    /// <summary>The family port of a station model: station_{family}.</summary>
    public static string FamilyPort(string model)
    {
        // station_ai_gate gives station_ai. A name with under three parts, or not starting with
        // station, comes back unchanged.
        var parts = model.Split('_');
        if (parts.Length < 3 || parts[0] != "station")
        {
            return model;
        }
        return "station_" + parts[1];
    }

    /// <summary>The spires of every singing lattice in the system.</summary>
    private void DrawLattices(Renderer renderer, SceneSystem system)
    {
        if (!_byName.ContainsKey(SingingGlassSpire))
        {
            return;
        }
        for (int z = 0; z < system.Zones.Count; z++)
        {
            var field = system.Zones[z];
            if (field.Kind != FieldKind.Lattice)
            {
                continue;
            }
            for (int i = 0; i < field.Count; i++)
            {
                // The same spreading step as a kit's pieces, offset by the zone index.
                double bearing = i * 2.399 + z;
                var note = new StructureNote(Loc.T("Singing glass spire"), "",
                    Loc.T("A crystal spire of the singing lattice"), false, "");
                // 64 ids to a zone.
                Place(renderer, new[] { SingingGlassSpire }, 0xFFF40000u + (uint)(z * 64 + i), field.SpireAt(i),
                    new Vec2(Math.Cos(bearing), Math.Sin(bearing)), false, note: note);
            }
        }
    }

    /// <summary>An abandoned mining rig at every tailings belt.</summary>
    private void DrawTailings(Renderer renderer, SceneSystem system)
    {
        if (!_byName.ContainsKey(MiningRig) || Galaxy.Launch.Find(system.Id) is not { } star)
        {
            return;
        }
        for (int i = 0; i < star.Belts.Count; i++)
        {
            if (!star.Belts[i].Tailings)
            {
                continue;
            }
            var note = new StructureNote(Loc.T("Abandoned mining rig"), "",
                Loc.T("What an old power left at a tailings belt: unarmed, long dead"), false, "");
            // Faces along the belt's centre, away from the star.
            Place(renderer, new[] { MiningRig }, 0xFFFA0000u + (uint)i, star.Belts[i].Centre, star.Belts[i].Centre,
                false, note: note);
        }
    }

    /// <summary>The defence platform models a holder's guns stand in.</summary>
    public static string[] DefenderModels(HolderKindCode ownerKind, string ownerName)
    {
        // Sol's holdings try their own platform first; a family with no platform of its own uses
        // the generic one.
        if (SolHeld(ownerKind, ownerName))
        {
            return new[] { SolDefencePlatform, DefencePlatform };
        }
        return ArmsFamily(ownerKind, ownerName) switch
        {
            "ai" => new[] { CalcineDefencePlatform, DefencePlatform },
            "organic" => new[] { OrganicDefencePlatform, DefencePlatform },
            _ => new[] { DefencePlatform },
        };
    }

    public static bool SolHeld(HolderKindCode ownerKind, string ownerName) =>
        ownerKind == HolderKindCode.Faction && ownerName == "Sol";

    private static Vec2? LiveAt(IReadOnlyList<Body>? live, uint id)
    {
        if (live is null)
        {
            return null;
        }
        foreach (var body in live)
        {
            if (body.Id == id)
            {
                return body.Position;
            }
        }
        return null;
    }

    /// <summary>The holdings' platforms and claim markers, and every colony's
    /// habitat, yards and science station.</summary>
    private void DrawStructures(Renderer renderer, SceneSystem system, GameClient online, IReadOnlyList<Body> bodies)
    {
        // A system with no territory view has no holdings, but its colonies below still draw.
        online.TerritoryViews.TryGetValue(system.Id, out var view);
        foreach (var holding in view?.Holdings ?? Array.Empty<HoldingInfo>())
        {
            if (!system.Bodies.TryGetValue(holding.BodyId, out var claimed))
            {
                continue;
            }
            // A copy of the body at its live position, when the list has one.
            var body = claimed with { Position = LiveAt(bodies, claimed.Id) ?? claimed.Position };
            // The beacon stands 700 past the surface, due -X of the body.
            double beaconClear = body.Radius + 700;
            var claimNote = new StructureNote(Loc.T("Claim beacon"), holding.OwnerName,
                Loc.F("Marks {0} as claimed", holding.Name), false, "");
            var family = ArmsFamily(holding.OwnerKind, holding.OwnerName);
            var guardNote = new StructureNote(Loc.T("Defence platform"), holding.OwnerName,
                Loc.F("Guards {0}", holding.Name), true, Loc.F("{0} standing over it", PlatformsDrawn(holding)));
            var spots = DefenderSpots(PlatformsDrawn(holding), body.Radius, holding.BodyId);
            for (int i = 0; i < spots.Count; i++)
            {
                var (dir, radius) = spots[i];
                // 64 platform ids per body.
                uint id = 0xFFFE0000u + holding.BodyId * 64u + (uint)i;
                Place(renderer, DefenderModels(holding.OwnerKind, holding.OwnerName), id, body.Position + dir * radius,
                    dir, false, arms: (family, i), note: guardNote);
            }

            var beaconAt = body.Position + new Vec2(-beaconClear, 0);
            uint beaconId = 0xFFFD0000u + holding.BodyId;
            // A player gets the plain beacon, and Calcine and organic holders their own before the
            // colony phase. Nothing goes on a station body.
            if (holding.OwnerKind == HolderKindCode.Player && body.Kind != BodyKind.Station)
            {
                Place(renderer, new[] { ClaimBeacon }, beaconId, beaconAt, new Vec2(-1, 0), false, note: claimNote);
            }
            else if (family == "ai" && holding.Phase != HoldingPhaseCode.Colony && body.Kind != BodyKind.Station)
            {
                Place(renderer, new[] { CalcineClaim, ClaimBeacon }, beaconId, beaconAt, new Vec2(-1, 0), false,
                    note: claimNote);
            }
            else if (family == "organic" && holding.Phase != HoldingPhaseCode.Colony && body.Kind != BodyKind.Station)
            {
                Place(renderer, new[] { OrganicClaim, ClaimBeacon }, beaconId, beaconAt, new Vec2(-1, 0), false,
                    note: claimNote);
            }
        }

        // Each colony is asked for once per system visited.
        if (_colonyAskedIn != system.Id)
        {
            // Moving to another system forgets what was asked, so each colony is asked once per
            // visit.
            _colonyAsked.Clear();
            _colonyAskedIn = system.Id;
        }
        // Asked only while the client is in this system, and only once per body through the set.
        if (online.SystemId == system.Id)
        {
            foreach (var holding in view?.Holdings ?? Array.Empty<HoldingInfo>())
            {
                if (holding.Phase == HoldingPhaseCode.Colony && _colonyAsked.Add(holding.BodyId))
                {
                    online.QueryColony(holding.BodyId);
                }
            }
        }

        foreach (var sb in system.Bodies.Values)
        {
            // Colony is null until an answer arrives, so such a body draws nothing here before
            // then.
            if (sb.Kind == BodyKind.Station || online.Colony(system.Id, sb.Id) is not { } colony)
            {
                continue;
            }
            var at = LiveAt(bodies, sb.Id) ?? sb.Position;
            var holder = HolderOf(online, system.Id, sb.Id, colony.YouOwn ? Loc.T("you") : "");
            var habitatNote = new StructureNote(Loc.T("Colony habitat"), holder,
                Loc.F("Houses the colony on {0}", sb.Name), false, Loc.F("Population {0:N0}", colony.Population));
            // The habitat needs a colony that is yours or has people; yards and science draw
            // regardless.
            if (colony.YouOwn || colony.Population > 0)
            {
                bool calcine = view is not null && view.Holdings.Any(x =>
                    x.BodyId == sb.Id && ArmsFamily(x.OwnerKind, x.OwnerName) == "ai");
                bool organic = view is not null && view.Holdings.Any(x =>
                    x.BodyId == sb.Id && ArmsFamily(x.OwnerKind, x.OwnerName) == "organic");
                var habitat = calcine ? new[] { CalcineHabitat, ColonyHabitat }
                    : organic ? new[] { OrganicHabitat, ColonyHabitat }
                    : new[] { ColonyHabitat };
                Place(renderer, habitat, 0xFFFC0000u + sb.Id, at + new Vec2(0, -(sb.Radius + 1200)), new Vec2(0, -1),
                    false, note: habitatNote);
            }
            DrawYards(renderer, sb.Id, at, sb.Radius, colony.Bays, colony.Bays2, colony.Drydock, colony.GreatSlip,
                colony.Refinery, holder, sb.Name);

            var scienceAt = at + ScienceStationDir * (sb.Radius + ScienceStationClear);
            var scienceNote = new StructureNote(
                colony.ScienceStage >= 3 ? Loc.T("Science Complex") : Loc.T("Research Station"), holder,
                Loc.F("A player science station over {0}", sb.Name), false, "");
            // A vat needs stage 3, and stage 2 draws the research station; below that nothing
            // draws.
            string[]? science = colony.ScienceStage >= 3 && colony.ScienceVat
                ? new[] { PlayerComplexVat, PlayerComplex, PlayerResearch }
                : colony.ScienceStage >= 3 ? new[] { PlayerComplex, PlayerResearch }
                : colony.ScienceStage == 2 ? new[] { PlayerResearch }
                : null;
            if (science is not null)
            {
                Place(renderer, science, 0xFFF30000u + sb.Id, scienceAt, ScienceStationDir, false, note: scienceNote,
                    turns: true);
            }
        }
    }

    /// <summary>A colony's standing yards, in the order they stand: second
    /// bays, bays, the refinery, the drydock, the great slip. At most three
    /// of each bay kind draw.</summary>
    public static List<PlanetFacility> YardsOf(int bays, int bays2, bool drydock, bool greatSlip, int refinery)
    {
        var yards = new List<PlanetFacility>();
        // Second bays first, then first bays, each capped at three. A refinery of 2 or more draws
        // as the second kind.
        for (int i = 0; i < Math.Min(bays2, MaxBaysDrawn); i++)
        {
            yards.Add(PlanetFacility.BayII);
        }
        for (int i = 0; i < Math.Min(bays, MaxBaysDrawn); i++)
        {
            yards.Add(PlanetFacility.BayI);
        }
        if (refinery >= 2)
        {
            yards.Add(PlanetFacility.RefineryII);
        }
        else if (refinery == 1)
        {
            yards.Add(PlanetFacility.RefineryI);
        }
        if (drydock)
        {
            yards.Add(PlanetFacility.Drydock);
        }
        if (greatSlip)
        {
            yards.Add(PlanetFacility.GreatSlip);
        }
        return yards;
    }

    /// <summary>The width and depth of each drawn yard.</summary>
    public static (double Width, double Depth) YardSize(PlanetFacility yard) => yard switch
    {
        PlanetFacility.BayI => (260, 112),
        PlanetFacility.BayII => (380, 124),
        PlanetFacility.Drydock => (700, 296),
        PlanetFacility.GreatSlip => (1600, 588),
        PlanetFacility.RefineryI => (165, 87),
        PlanetFacility.RefineryII => (240, 156),
        _ => (0.0, 0.0),
    };

    /// <summary>Where each of a body's standing yards stands, as a bearing
    /// round the body and a radius. The yards follow one another round the
    /// body with a gap between their depths.</summary>
    public static List<(Vec2 Outward, double Radius)> YardSpots(
        IReadOnlyList<PlanetFacility> yards, double bodyRadius)
    {
        var spots = new List<(Vec2 Outward, double Radius)>(yards.Count);
        // Every yard's inner edge stands this far from the surface; each yard's centre is half its
        // width further out.
        double radius = bodyRadius + YardClearance;
        double bearing = 2.4;
        for (int i = 0; i < yards.Count; i++)
        {
            (double width, double depth) = YardSize(yards[i]);
            if (i > 0)
            {
                // Steps round by half the last depth, half this one and 200, as an arc over the
                // radius. For a body of radius 1000 the radius is 2800, and two first bays stand
                // (56 + 56 + 200) / 2800, about 0.11 rad, apart.
                bearing += (YardSize(yards[i - 1]).Depth / 2 + depth / 2 + 200) / radius;
            }
            spots.Add((new Vec2(Math.Cos(bearing), Math.Sin(bearing)), radius + width / 2));
        }
        return spots;
    }

    /// <summary>Where a body's standing yards are drawn.</summary>
    private void DrawYards(Renderer renderer, uint bodyId, Vec2 at, double radius, int bays, int bays2,
        bool drydock, bool greatSlip, int refinery, string holder = "", string bodyName = "")
    {
        var yards = YardsOf(bays, bays2, drydock, greatSlip, refinery);
        if (yards.Count == 0)
        {
            return;
        }
        var marks = YardSpots(yards, radius);
        for (int i = 0; i < yards.Count; i++)
        {
            var (outward, center) = marks[i];
            Vec2 yardAt = at + outward * center;
            // 16 yard ids per body.
            uint id = 0xFFF70000u + bodyId * 16u + (uint)i;
            switch (yards[i])
            {
                case PlanetFacility.BayI:
                    Place(renderer, new[] { PlanetBay }, id, yardAt, outward, false,
                        note: YardNote(yards[i], holder, bodyName)); break;
                case PlanetFacility.BayII:
                    Place(renderer, new[] { PlanetBay2, PlanetBay }, id, yardAt, outward, false,
                        note: YardNote(yards[i], holder, bodyName)); break;
                case PlanetFacility.Drydock:
                    Place(renderer, new[] { ColonyDrydock, PlanetBay2 }, id, yardAt, outward, false,
                        note: YardNote(yards[i], holder, bodyName)); break;
                case PlanetFacility.GreatSlip:
                    Place(renderer, new[] { GreatSlip, ColonyDrydock }, id, yardAt, outward, false,
                        note: YardNote(yards[i], holder, bodyName)); break;
                case PlanetFacility.RefineryI:
                    Place(renderer, new[] { ColonyRefinery }, id, yardAt, outward, false,
                        note: YardNote(yards[i], holder, bodyName)); break;
                case PlanetFacility.RefineryII:
                    Place(renderer, new[] { ColonyRefinery2, ColonyRefinery }, id, yardAt, outward, false,
                        note: YardNote(yards[i], holder, bodyName)); break;
            }
        }
    }

    /// <summary>What reading a colony's standing yard tells a player: the
    /// yard, and whose it is.</summary>
    internal static StructureNote YardNote(PlanetFacility yard, string holder, string bodyName) =>
        yard switch
        {
            PlanetFacility.BayI => new StructureNote(Loc.T("Planet bay"), holder,
                Loc.F("Production bay of {0}", bodyName), false, ""),
            PlanetFacility.BayII => new StructureNote(Loc.T("Planet bay II"), holder,
                Loc.F("Production bay of {0}", bodyName), false, ""),
            PlanetFacility.Drydock => new StructureNote(Loc.T("Drydock"), holder,
                Loc.F("Builds and refits large hulls for {0}", bodyName), false, ""),
            PlanetFacility.GreatSlip => new StructureNote(Loc.T("Great slip"), holder,
                Loc.F("Builds capital hulls for {0}", bodyName), false, ""),
            PlanetFacility.RefineryI => new StructureNote(Loc.T("Refinery"), holder,
                Loc.F("Refines ore for {0}", bodyName), false, ""),
            _ => new StructureNote(Loc.T("Refinery II"), holder,
                Loc.F("Refines ore for {0}", bodyName), false, ""),
        };

    /// <summary>A structure's holder is the owner of the holding on its body;
    /// fallback when there is none.</summary>
    internal static string HolderOf(GameClient? online, uint systemId, uint bodyId, string fallback = "")
    {
        if (online is not null && online.TerritoryViews.TryGetValue(systemId, out var view))
        {
            foreach (var h in view.Holdings)
            {
                if (h.BodyId == bodyId && h.OwnerName.Length > 0)
                {
                    return h.OwnerName;
                }
            }
        }

        return fallback;
    }

    /// <summary>Every fort's own mark card: its size, its holder, and whether
    /// it stands.</summary>
    internal static StructureNote FortNote(FortInfo f, string overName)
    {
        // A standing, lit fort with no layers, or whose last layer is above zero, shows as
        // shielded.
        bool shielded = f.State == FortStateCode.Standing && !f.Dark
            && (f.Layers is [] or [.., > 0]);
        string function = f.State switch
        {
            FortStateCode.Site or FortStateCode.Restoring =>
                Loc.T("A fort being built or restored: unarmed until it stands"),
            FortStateCode.Wreck => Loc.T("A wrecked fort: no guns, no shield"),
            _ => overName.Length > 0
                ? Loc.F("Holds {0} with guns and shield", overName)
                : Loc.T("Holds this place with guns and shield"),
        };
        return new StructureNote(Loc.F("Star fort: {0}", FortCard.SizeName(f.Size)), f.OwnerName, function,
            shielded, FortCard.Status(f));
    }

    /// <summary>How many build stages of a gate show: a site shows one more
    /// than it has finished, up to four; any other gate shows all four.</summary>
    public static int GateStagesShown(GateInfo gate) =>
        gate.Status == GateStatusCode.Site ? Math.Clamp(gate.Stage + 1, 1, 4) : 4;

    /// <summary>The model a gate draws: the site while it is built, nothing
    /// for a rebel gate, otherwise the finished gate.</summary>
    public static string? GateModel(GateStatusCode status) => status switch
    {
        GateStatusCode.Site => GateSite,
        GateStatusCode.Rebel => null,
        _ => GateFinished,
    };

    /// <summary>A gate's models: a faction's own gate ahead of the shared one
    /// for a finished gate that has an owner.</summary>
    public static string[] GateModels(GateInfo g)
    {
        var model = GateModel(g.Status);
        if (model is null)
        {
            return Array.Empty<string>();
        }
        // A site, or a gate with no owner, draws only the shared model.
        if (g.Status == GateStatusCode.Site || g.OwnerName.Length == 0)
        {
            return new[] { model };
        }
        var names = ArmsFamily(HolderKindCode.Faction, g.OwnerName) switch
        {
            "ai" => new[] { CalcineGate, model },
            "organic" => new[] { OrganicGate, model },
            _ => new[] { model },
        };
        return names;
    }

    /// <summary>The writing under a gate's mark.</summary>
    internal static StructureNote GateNote(GateInfo g) => g.Status switch
    {
        GateStatusCode.Site when g.OwnerName == "bridge" => new StructureNote(
            Loc.T("Bridge gate, unpowered"), Loc.T("no one's"),
            Loc.T("Anyone may deposit materials or credits. Once powered it is open to everyone, free, for good."),
            false, Loc.F("Stage {0} of 4", Math.Clamp(g.Stage + 1, 1, 4))),
        GateStatusCode.Site => new StructureNote(
            Loc.T("Jumpgate site"), g.OwnerName,
            Loc.T("A jumpgate being built, stage by stage"),
            false, Loc.F("Stage {0} of 4", Math.Clamp(g.Stage + 1, 1, 4))),
        GateStatusCode.Damaged => new StructureNote(
            Loc.T("Jumpgate"), g.OwnerName,
            g.LinkSystemName.Length > 0 ? Loc.F("Ring to {0}", g.LinkSystemName) : Loc.T("A ring with no link"),
            false, Loc.T("Damaged: it routes nothing until restored")),
        _ => new StructureNote(Loc.T("Jumpgate"), g.OwnerName,
            g.LinkSystemName.Length > 0 ? Loc.F("Ring to {0}", g.LinkSystemName) : Loc.T("A ring with no link"),
            false, ""),
    };

    /// <summary>The system's gates, and the ring looks of those that glow.</summary>
    private void DrawGates(Renderer renderer, SceneSystem system, GameClient online)
    {
        var view = online.Gates;
        if (view is null || view.SystemId != system.Id)
        {
            return;
        }
        foreach (var gate in view.Gates)
        {
            var names = GateModels(gate);
            if (names.Length == 0)
            {
                continue;
            }
            var at = new Vec2(gate.X, gate.Y);
            // Faces away from the origin; a gate within a unit of it faces +Y.
            var outward = at.Length < 1 ? new Vec2(0, 1) : at;
            uint id = 0xFFF60000u + gate.GateId;
            var look = GateLookOf(gate, 0, id, true);
            // Only a finished gate with no lamp cycle gets the approach lane and dock glyphs.
            Place(renderer, names, id, at, outward, gate.Status != GateStatusCode.Site && look.Ember == 0f,
                stages: GateStagesShown(gate), note: GateNote(gate));
            // Only when this gate's model actually drew: DrawModel culls what is out of view, so
            // the last entry may belong to another place.
            if ((look.Ember > 0f || look.Arcs > 0f) && _drawn.Count > 0 && _drawn[^1].Id == id)
            {
                var (model, world, _, _) = _drawn[^1];
                _gateLooks[id] = (GateRing.Of(model, world), gate);
            }
        }
    }

    internal void DrawGateForProof(Renderer renderer, ShipModel model, Matrix4x4 world, uint id, GateInfo g)
    {
        var look = GateLookOf(g, 0, id, true);
        DrawModel(renderer, model, world, id, look.Ember == 0f, false, int.MaxValue, 0f, 1f);
        if ((look.Ember > 0f || look.Arcs > 0f) && _drawn.Count > 0 && _drawn[^1].Id == id)
        {
            _gateLooks[id] = (GateRing.Of(model, world), g);
        }
    }

    /// <summary>A gate's light state. A site or a rebel gate is plainly lit.
    /// A gate in a pocket, or open, warms and cools a lamp on a slow cycle.
    /// A gate being hacked flickers with arcs that grow with the hack.</summary>
    internal static GateLook GateLookOf(GateInfo g, double time, uint id, bool reduceFlashing = false)
    {
        // A site or a rebel gate gets full running lights, no lamp and no arcs.
        if (g.Status is GateStatusCode.Site or GateStatusCode.Rebel)
        {
            return new GateLook(1f, 0f, 0f);
        }
        if (g.Pocket == 1 || g.Status == GateStatusCode.Open)
        {
            // The id's remainder by 97 staggers each gate's phase within the cycle.
            double cycle = (time / EmberPeriod + (id % 97) / 97.0) % 1.0;
            double warm = 0.5 - 0.5 * Math.Cos(cycle * 2 * Math.PI);
            // Cubing keeps the lamp low for most of the cycle: 0.18 at its coolest, 1.0 at its
            // peak, and about 0.28 halfway.
            return new GateLook(0, (float)(0.18 + 0.82 * warm * warm * warm), 0);
        }
        // A gate not being hacked gets plain running lights.
        if (g.HackProgress <= 0)
        {
            return new GateLook(1f, 0f, 0f);
        }
        float heat = (float)Math.Clamp(g.HackProgress, 0, 1);
        if (reduceFlashing)
        {
            // With flashing reduced, the lights dim and the arcs grow steadily with the hack, with
            // no random gaps.
            return new GateLook(1f - 0.55f * heat, 0f, 0.35f + 0.65f * heat);
        }
        // One beat per 1/StutterRate; the same id and beat always give the same draw.
        ulong subBeat = (ulong)Math.Floor(time * StutterRate);
        // The top 53 bits scaled into [0, 1). A gap comes with a chance of 0.18 plus 0.55 of the
        // heat, up to 0.73.
        bool gap = (SplitMix.Mix(id, subBeat, 0x6A7Eul) >> 11) * 1.1102230246251565e-16
            < 0.18 + 0.55 * heat;
        double dip = (SplitMix.Mix(id, subBeat, 0x6A7Ful) >> 11) * 1.1102230246251565e-16;
        // In a gap the lights nearly go out and the arcs run full; between gaps the arcs drop to
        // 35 to 100 percent.
        return new GateLook(gap ? 0.06f : 1f, 0f, (0.3f + 0.7f * heat) * (float)(gap ? 1 : 0.35 + 0.65 * dip));
    }

    /// <summary>The ring looks, drawn over the models.</summary>
    private void DrawGateLooks(FxBatch fx, double time)
    {
        foreach (var (id, (ring, gate)) in _gateLooks)
        {
            var look = GateLookOf(gate, time, id, Access.ReduceFlashing);
            float r = ring.Radius;

            // The warm lamps round both faces of the ring.
            if (look.Ember > 0)
            {
                // 48 lamps round each face of the ring.
                for (int i = 0; i < 48; i++)
                {
                    float pulse = 0.7f + 0.3f * MathF.Sin((float)time * 0.9f + i * 2.3f);
                    foreach (float s in new[] { 1f, -1f })
                    {
                        fx.Sprite(ring.At(i * (MathF.PI * 2) / 48, side: s), r * 0.04f,
                            new Vector4(2.6f, 0.42f, 0.06f, 1f) * look.Ember * pulse);
                    }
                }

                fx.Sprite(ring.Centre, r * 1.05f, new Vector4(0.42f, 0.04f, 0.01f, 1f) * look.Ember * 0.5f);

                for (int st = 0; st < 5; st++)
                {
                    float flick = 0.5f + 0.5f * MathF.Sin((float)time * 0.55f + st * 1.7f);
                    // Five brighter flickers on alternating faces, placed by the id so that gates
                    // differ.
                    fx.Sprite(ring.At((st * 1.9f + id % 13) % (MathF.PI * 2), side: st % 2 == 0 ? 1 : -1),
                        r * 0.09f, new Vector4(3.4f, 0.9f, 0.12f, 1f) * flick * look.Ember);
                }
            }

            // The arcs of a gate being hacked, new each beat.
            if (look.Arcs > 0)
            {
                var pinker = new Vector4(1.9f, 0.22f, 3.2f, 1f) * look.Arcs;
                var hot = new Vector4(2.6f, 2f, 3.4f, 1f) * look.Arcs;
                ulong beat = (ulong)Math.Floor(time * StutterRate);
                for (int j = 0; j < 8; j++)
                {
                    ulong h = SplitMix.Mix(id, beat, (ulong)j);
                    // A start angle in tenths of a degree and an arc length of 0.3 to 0.99
                    // radians, all from one hash.
                    float t = (h % 3600ul) / 3600f * MathF.PI * 2;
                    float len = 0.3f + ((h >> 16) % 100ul) / 100f * 0.7f;
                    float side = j % 2 == 0 ? 1 : -1;
                    var at = ring.At(t, side: side);
                    const int seg = 6;
                    for (int k = 1; k <= seg; k++)
                    {
                        float f = k / (float)seg;
                        // Each segment's radius wobbles by up to 12 percent either way.
                        float wob = 1f + ((int)((h >> (8 + k * 5)) % 25ul) - 12) / 100f;
                        var next = ring.At(t + len * f, wob, side);
                        fx.Streak(at, next, r * 0.02f, r * 0.014f, pinker, hot);
                        at = next;
                    }
                    fx.Sprite(at, r * 0.07f, hot * 0.8f);
                }

                // One long arc across the ring once the arcs are strong.
                if (look.Arcs > 0.6f)
                {
                    ulong h = SplitMix.Mix(id, beat, 99ul);
                    float t0 = (h % 3600ul) / 3600f * MathF.PI * 2;
                    var a0 = ring.At(t0, side: 0f);
                    // Roughly opposite the start, within 0.3 radians, in the ring's middle plane.
                    var a1 = ring.At(t0 + MathF.PI + ((int)((h >> 20) % 60ul) - 30) / 100f, side: 0f);
                    var b0 = a0;
                    const int segs = 8;
                    for (int k = 1; k <= segs; k++)
                    {
                        float f = k / (float)segs;
                        // Sideways jitter of up to a tenth of the radius, eased to nothing at both
                        // ends by the sine.
                        float jitter = (((int)((h >> (k * 3)) % 21ul) - 10) / 100f) * r;
                        var next = Vector3.Lerp(a0, a1, f) + ring.U * jitter * MathF.Sin(f * MathF.PI);
                        fx.Streak(b0, next, r * 0.016f, r * 0.01f, pinker, hot);
                        b0 = next;
                    }
                }

                fx.Sprite(ring.Centre, r * 0.95f, new Vector4(0.35f, 0.02f, 0.6f, 1f) * look.Arcs * 0.45f);
            }
        }
    }

    /// <summary>The model a fort stands in when its own does not draw: a yard
    /// while it is built, a beacon when broken, otherwise a station by size.</summary>
    public static string StandIn(FortSizeCode size, FortStateCode state) => state switch
    {
        FortStateCode.Site or FortStateCode.Restoring => Shipyard,
        FortStateCode.Wreck => ClaimBeacon,
        _ => size switch
        {
            FortSizeCode.Watchpost => DefencePlatform,
            FortSizeCode.Redoubt => SolOutpost,
            FortSizeCode.Bastion => Waystation,
            _ => SolHub,
        },
    };

    /// <summary>The system's forts, each over its body.</summary>
    private void DrawForts(Renderer renderer, SceneSystem system, GameClient online, IReadOnlyList<Body> bodies)
    {
        foreach (var fort in online.FortsHere)
        {
            var centre = new Vec2(fort.X, fort.Y);
            // A fort with no body stands 900 from its own point; a fort over a body stands 1400
            // past the surface.
            double clear = 900;
            if (fort.BodyId != 0 && system.Bodies.TryGetValue(fort.BodyId, out var sb))
            {
                centre = LiveAt(bodies, sb.Id) ?? sb.Position;
                clear = sb.Radius + 1400;
            }
            var dir = new Vec2(0.7071, 0.7071);
            // A dark fort draws as a wreck whatever its state.
            var state = fort.Dark ? FortStateCode.Wreck : fort.State;
            bool standing = fort.State == FortStateCode.Standing && !fort.Dark;
            var names = standing
                ? new[]
                {
                    fort.Model,
                    "fort_" + fort.Look.ToString().ToLowerInvariant() + "_" + fort.Size.ToString().ToLowerInvariant(),
                    StandIn(fort.Size, state),
                }
                : fort.State == FortStateCode.Site && !fort.Dark
                    ? new[] { FortSiteScaffold, StandIn(fort.Size, state) }
                    : new[] { StandIn(fort.Size, state) };
            var note = FortNote(fort,
                fort.BodyId != 0 && system.Bodies.TryGetValue(fort.BodyId, out var over) ? over.Name : "");
            var look = fort.Npc ? FactionLooks.HolderLook(online.CivOf(system.Id), system.Faction) : null;
            // Skins are worn only by a standing player fort; an NPC fort takes its holder's look
            // instead.
            Place(renderer, names, 0xFFF50000u + fort.FortId, centre + dir * clear, dir, false,
                standing && !fort.Npc ? online.SkinOfStation(system.Id, StoreSlots.FortSkinKey(fort.FortId)) : null,
                look: look, note: note, parts: standing ? FortModuleParts(fort) : null);
        }
    }

    /// <summary>
    /// The first name found in the catalogue, in the order given; null when none is.
    /// </summary>
    public CatalogueShip? First(string[] names) =>
        names.Select(n => _byName.GetValueOrDefault(n)).FirstOrDefault(x => x != null);

    /// <summary>
    /// Draw a station as the first of its models that stands, at the place
    /// its body stands. Returns the model as loaded and where it was drawn.
    /// </summary>
    private (ShipModel Model, Matrix4x4 World)? Place(Renderer renderer, string[] names, uint id, Vec2 dockAt, Vec2 outward,
        bool lane = true, StationSkin? worn = null,
        (string Family, int Count)? arms = null, int stages = int.MaxValue, string? look = null,
        StructureNote? note = null, bool turns = false, bool held = false,
        IReadOnlyList<Attach>? parts = null, bool traverse = false, float tilt = 0f,
        float atLength = 0f)
    {
        var station = First(names);
        if (station is null)
        {
            return null;
        }
        float lightFit = 0f;
        // A faction look repaints the stock model only when no skin is worn,
        // and never a place that keeps its original.
        bool heldPaint = look is not null && worn is null && Skins != null
            && !FactionLooks.Current.KeepsOriginal(id);
        CatalogueShip Paint(CatalogueShip s)
        {
            s = Wearing(s, worn);
            if (heldPaint && FactionLooks.Current.Painted(Skins!, _catalogue, s, look!, true) is { } painted)
            {
                return painted;
            }
            return s;
        }
        // The skin goes on first, then the faction look. Parts composed later are painted the same
        // way.
        station = Paint(station);

        // The look's own light colour for the port lamps.
        if (look is not null)
        {
            lightFit = FactionLooks.Current.StationLight(
                look, FactionLooks.PeopleOf(station.Name));
        }

        // A null model draws nothing and keeps no note this frame.
        var root = _catalogue.Model(renderer, station, renderer.PixelsPerMetre * Scale);
        if (root is null)
        {
            return null;
        }

        var model = root;
        if (parts is { Count: > 0 })
        {
            model = Compose(renderer, root, parts, Paint);
        }
        if (arms is { } arm && Arms is { } fit)
        {
            // Arms go on after composing, so the sockets armed are the composed model's, which are
            // the root's.
            model = fit.Armed(model, arm.Family, PlatformArms(model, arm.Count));
        }
        if (note is not null)
        {
            _notes[id] = note;
        }

        // This is 1 unless a length is asked for.
        float size = SizeFor(model, atLength);
        float longest = MathF.Max(model.Length, model.Width) * Scale * size;
        // Only a turning place turns; an angle of 0 leaves the pivot on the dock.
        float angle = turns ? Turning.Angle(id, model, longest, renderer.Time, held) : 0f;
        var pivot = DockMain(model);
        // A turning station pivots about its own middle rather than about its
        // dock, blending back to the dock as it comes to rest.
        var middle = angle == 0f ? pivot : Vector3.Lerp(ModelMiddle(model), pivot, Turning.Held(id));
        // A tilted model is seated by its box and does not turn.
        var world = tilt != 0f && model.Meshes.Count > 0
            ? Placement(ModelLo(model), ModelHi(model), dockAt, outward, tilt, size)
            : Placement(pivot, dockAt, outward, angle, middle, size);
        DrawModel(renderer, model, world, id, lane, traverse, stages, lightFit, size);
        // The root is returned, not the composed or armed model.
        return (root, world);
    }

    /// <summary>A model's scale factor to bring its longest side to
    /// atLength; 1 when no length is asked for.</summary>
    internal static float SizeFor(ShipModel model, float atLength) =>
        SizeFor(MathF.Max(model.Length, model.Width), atLength);

    /// <summary>
    /// An atLength of 600 on a 200-long model gives 3. No length, or a model under 0.001, gives 1.
    /// </summary>
    internal static float SizeFor(float modelLength, float atLength) =>
        atLength > 0 && modelLength > 0.001f
            ? atLength / modelLength
            : 1f;

    /// <summary>The point a model turns about: the middle of all its
    /// geometry.</summary>
    private static Vector3 ModelMiddle(ShipModel model) => new(
        (model.Meshes.Min(m => m.BoundsMin.X) + model.Meshes.Max(m => m.BoundsMax.X)) * 0.5f,
        (model.Meshes.Min(m => m.BoundsMin.Y) + model.Meshes.Max(m => m.BoundsMax.Y)) * 0.5f,
        (model.Meshes.Min(m => m.BoundsMin.Z) + model.Meshes.Max(m => m.BoundsMax.Z)) * 0.5f);

    /// <summary>The ship we are flying, if we are flying one.</summary>
    public Vec2? OwnShip { get; set; }

    /// <summary>Whether anything is moored at the given place.</summary>
    private bool DockBusy(GameClient? online, uint bodyId, Vec2 at) =>
        DockBusy(OwnShip, online, bodyId, at);

    /// <summary>
    /// Whether anything is at a place: our own ship near it, the body we are
    /// docked at, our predicted position near it, or another player near it.
    /// </summary>
    internal static bool DockBusy(Vec2? ownShip, GameClient? online, uint bodyId, Vec2 at)
    {
        // Within 450 of the place counts as being at it. The same reach holds for the predicted
        // ship and for other players.
        if (ownShip is { } own && (own - at).Length < 450)
        {
            return true;
        }
        if (online is null)
        {
            return false;
        }
        if (online.DockedBody is { } docked && docked.Id == bodyId)
        {
            return true;
        }
        if ((online.Predicted.Position - at).Length < 450)
        {
            return true;
        }
        foreach (var r in online.Remotes)
        {
            if ((r.Present.Position - at).Length < 450)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>The weapons a model's empty gun sockets wear: one per weapon
    /// socket that no turret of the model's own already holds, cycling the
    /// platform weapons, large sockets and small ones counted apart.</summary>
    public static List<(string Type, ModuleClass Class, ModuleSize Size)> PlatformArms(
        IReadOnlyList<ShipSocketDef> sockets, IReadOnlyList<(string? Name, Vector3? Pivot)> parts, int index)
    {
        var arms = new List<(string, ModuleClass, ModuleSize)>();
        int major = 0, minor = 0;
        foreach (var s in sockets)
        {
            // Skipped: sockets that are not weapon sockets, sockets FitModels would not show, and
            // any socket a part already holds, either by name or with its pivot within
            // BuiltInTurretReach.
            if (WeaponSize(s.Type) is not { } size || !FitModels.ShowsModules(s)
                || parts.Any(p => p.Name == s.Name
                    || (p.Pivot is { } pivot && Vector3.Distance(pivot, s.Position) < BuiltInTurretReach)))
            {
                continue;
            }
            // Large sockets count from 2 × index and small ones from index, so neighbouring
            // platforms start on different weapons. Index 1 gives a first large socket Kinetic and
            // a first small one Energy. The double modulo keeps a negative count in range.
            int n = size >= ModuleSize.L ? major++ + 2 * index : minor++ + index;
            arms.Add((s.Name, PlatformWeapons[((n % PlatformWeapons.Length) + PlatformWeapons.Length)
                % PlatformWeapons.Length], size));
        }
        return arms;
    }

    /// <summary>The same, with the parts read off the model's own meshes.</summary>
    public static List<(string Type, ModuleClass Class, ModuleSize Size)> PlatformArms(ShipModel model, int index) =>
        PlatformArms(model.Sockets, model.Meshes.Where(m => m.Socket is not null || m.Anim is not null)
            .Select(m => (m.Socket, m.Anim?.Pivot)).ToList(), index);

    /// <summary>The size a weapon socket's type names; null for any other socket.</summary>
    public static ModuleSize? WeaponSize(string type)
    {
        if (!type.StartsWith("weapon", StringComparison.Ordinal))
        {
            return null;
        }
        var m = ModuleSize.S;
        // weapon_xl gives XL; plain weapon, weapon_, or any other suffix gives S.
        if (type.Length > 6 && type[6] == '_')
        {
            m = type[7..] switch
            {
                "m" => ModuleSize.M,
                "l" => ModuleSize.L,
                "xl" => ModuleSize.XL,
                "xxl" => ModuleSize.XXL,
                _ => ModuleSize.S,
            };
        }
        return m;
    }

    /// <summary>
    /// Which family's arms a holder wears: a faction by a token of its name,
    /// the Calcine by theirs, and everyone else Sol's.
    /// </summary>
    public static string ArmsFamily(HolderKindCode ownerKind, string ownerName)
    {
        if (ownerKind != HolderKindCode.Faction)
        {
            return "sol";
        }
        // Lowered and matched ordinally; the first token in list order wins.
        var o = ownerName.ToLowerInvariant();
        foreach (var (prefix, family) in ArmsFamilies)
        {
            if (o.Contains(prefix, StringComparison.Ordinal))
            {
                return family;
            }
        }
        // A faction with no token reads as Sol's unless it names the AI or the Calcine.
        return o == "ai" || o.Contains("calcine", StringComparison.Ordinal)
            || o.Contains("artificial", StringComparison.Ordinal) ? "ai" : "sol";
    }

    /// <summary>The platforms a holding has standing, never below zero.</summary>
    public static int PlatformsDrawn(HoldingInfo h) =>
        Math.Max(0, h.Platforms);

    /// <summary>Where a holding's defence platforms stand: on rings round the
    /// body, as many to a ring as fit with a fixed gap, up to eight.</summary>
    public static List<(Vec2 Outward, double Radius)> DefenderSpots(int count, double bodyRadius,
        uint bodyId)
    {
        // A count of zero or less gives an empty list.
        var spots = new List<(Vec2 Outward, double Radius)>(Math.Max(0, count));
        int ring = 0;
        while (spots.Count < count)
        {
            // The first ring stands 700 past the surface, and each next one RingStep further out.
            double radius = bodyRadius + 700 + ring * RingStep;
            // How many fit at PlatformGap apart as a chord. A radius of 1700 gives 320 / 3400 =
            // 0.094, asin ≈ 0.094 and π / 0.094 ≈ 33, which is then capped at MaxPerRing. The Min
            // keeps asin defined; the 1e-9 keeps an exact fit.
            int max = (int)Math.Floor(Math.PI
                / Math.Asin(Math.Min(1, PlatformGap / (2 * radius))) + 1e-9);
            // At least one per ring, so the loop always moves on.
            int shown = Math.Min(Math.Clamp(max, 1, MaxPerRing), count - spots.Count);
            for (int i = 0; i < shown; i++)
            {
                // The offset keeps rings from lining up on one bearing.
                double bearing = 0.9 + bodyId + ring * 0.5 + i * 2 * Math.PI / shown;
                spots.Add((new Vec2(Math.Cos(bearing), Math.Sin(bearing)), radius));
            }
            ring++;
        }
        return spots;
    }

    /// <summary>
    ///     Draw one model where it stands, with its animated parts posed.
    ///     Meshes of later build stages than <paramref name="stages" /> are
    ///     left out.
    /// </summary>
    public void DrawModel(Renderer renderer, ShipModel model, Matrix4x4 world, uint id, bool lane = true,
        bool traverse = false, int stages = int.MaxValue, float light = 0f, float reachScale = 1f)
    {
        // Culled by the renderer's view test at the dock point with 1.2 times the model's drawn
        // reach. A culled model joins neither _drawn nor _bounds.
        float clear = MathF.Max(model.Length, model.Width) * Scale * reachScale;
        if (!renderer.InView(Vector3.Transform(DockMain(model), world), clear * 1.2f))
        {
            return;
        }

        // The id offsets the animation clock, so places with the same model do not move in step.
        double animTime = renderer.Time + ShipVisuals.AnimOffset(id);
        // Gun-aim poses for the places whose turrets slowly sweep.
        Span<float> aims = stackalloc float[24];
        // Only traversing places pose their aim parts; the others play their parts' own animation.
        var parts = traverse ? model.Aims : Array.Empty<PartAnim>();
        for (int i = 0; i < parts.Length; i++)
        {
            aims[i] = Watching(parts[i], i, renderer.Time);
        }
        foreach (var mesh in model.Meshes)
        {
            // Meshes with no Ship are skipped, and so is any mesh of a later build stage.
            if (mesh.Ship is null || mesh.Stage > stages)
            {
                continue;
            }
            var animated = mesh.Anim is { } a
                ? (a.IsAim && parts.Length != 0 ? model.AimPose(a, aims[..parts.Length]) : a.Evaluate(animTime)) * world
                : world;
            renderer.DrawShip(mesh, animated, new Vector4(1, 1, 1, 0), id * 0.37f, Vector2.Zero, light);
        }
        _drawn.Add((model, world, id, lane));
        if (model.Meshes.Count > 0)
        {
            _bounds[id] = StructurePicks.Bounds(world,
                ModelLo(model), ModelHi(model));
        }
    }

    internal static Vector3 ModelLo(ShipModel model) => new(
        model.Meshes.Min(m => m.BoundsMin.X),
        model.Meshes.Min(m => m.BoundsMin.Y),
        model.Meshes.Min(m => m.BoundsMin.Z));

    internal static Vector3 ModelHi(ShipModel model) => new(
        model.Meshes.Max(m => m.BoundsMax.X),
        model.Meshes.Max(m => m.BoundsMax.Y),
        model.Meshes.Max(m => m.BoundsMax.Z));

    /// <summary>
    /// Where a watching part is pointing right now, in radians from centre:
    /// two slow sines so the sweep never loops on camera, clamped to the
    /// part's range. A valve only turns a little to one side.
    /// </summary>
    public static float Watching(PartAnim part, int index, double time)
    {
        // Two sines at slow, unrelated rates. A pitch part instead nods gently round 0.14. Both
        // are clamped to the part's own range.
        float angle = (float)Math.Sin(time * 0.05 + index * 2.399) * 0.7f
            + (float)Math.Sin(time * 0.017 + index) * 0.35f;
        if (part.Kind == PartAnimKind.AimPitch)
        {
            angle = 0.14f + 0.1f * (float)Math.Sin(time * 0.03 + index * 1.3);
        }
        return Math.Clamp(angle, part.Min, part.Max);
    }

    /// <summary>Lights, dock glyphs, approach lanes and gate looks.</summary>
    public void DrawEffects(Renderer renderer, double time)
    {
        var fx = renderer.Fx;
        Docks.DrawLights(fx, time);
        DrawTethers(fx, time);

        // The port lamps flash for 0.14 of every 1.6, and never while flashing is reduced.
        bool lamp = time % 1.6 < 0.14 && !Access.ReduceFlashing;
        float occupied = 0.75f + 0.25f * MathF.Sin((float)(time * 1.3));
        foreach (var at in _markers)
        {
            fx.Sprite(at, 9f * occupied, new Vector4(2.2f, 1.6f, 0.55f, 0.7f) * occupied);
        }

        foreach (var (model, world, id, lane) in _drawn)
        {
            Vector3 P(Vector3 v) => Vector3.Transform(v, world);
            // A gate's own look dims its running lights.
            double animTime = time + ShipVisuals.AnimOffset(id);
            Vector3 L(Vector3 v) => P(model.LightAt(v, animTime));
            // Places that are not glowing gates keep full running lights.
            float lit = _gateLooks.TryGetValue(id, out var look)
                ? GateLookOf(look.Gate, time, id, Access.ReduceFlashing).Lights : 1f;
            if (lit > 0.01f)
            {
                foreach (var v in model.PortLights)
                {
                    fx.Sprite(L(v), lamp ? 2.6f : 1.2f,
                        (lamp ? new Vector4(9f, 0.35f, 0.2f, 1f) : new Vector4(0.9f, 0.04f, 0.03f, 1f)) * lit);
                }
            }

            // The strobe flash, withheld while a gate is dimmed.
            if (lit > 0.5f && ShipVisuals.StrobeOn(time + id * 0.37f))
            {
                foreach (var v in model.StrobeLights)
                {
                    var at = L(v);
                    fx.Sprite(at, 0.9f, new Vector4(16f, 16f, 18f, 1f));
                    fx.Sprite(at, 3.2f, new Vector4(1.2f, 1.3f, 1.5f, 0.3f));
                }
            }

            // Docking-bay glyphs.
            float twinkle = 0.6f + 0.4f * MathF.Sin((float)(time * 2.2 + id));
            // Dock glyphs and the lane draw only for places drawn with a lane.
            if (lane)
            {
                foreach (var s in model.Sockets.Where(IsDock))
                {
                    fx.Sprite(P(s.Position), 2.2f * twinkle + 1.2f,
                        new Vector4(0.25f, 1.1f, 0.8f, 0.5f) * twinkle);
                }

                // The approach lane, from lane_start to the main dock.
                var start = model.Sockets.FirstOrDefault(s => s.Name == "lane_start");
                if (start is not null)
                {
                    var a = P(start.Position);
                    var b = P(DockMain(model));
                    var lane_colour = new Vector4(0.25f, 0.7f, 1f, 0.1f);
                    fx.Streak(a, b, 1.1f, 0.8f, lane_colour, lane_colour);
                    for (int p = 0; p < 6; p++)
                    {
                        // Six dots run from lane_start to the main dock, each fading in and out
                        // along the way.
                        float t = (float)((p + time * 0.35) % 6) / 6f;
                        float fade = MathF.Sin(MathF.PI * t);
                        fx.Sprite(Vector3.Lerp(a, b, t), 1.1f,
                            new Vector4(0.35f, 0.85f, 1.2f, 0.6f) * fade);
                    }
                }
            }
        }

        DrawGateLooks(fx, time);
    }

    public ShipModel? ModelNow(Renderer renderer, CatalogueShip station) => _catalogue.ModelNow(renderer, station);

    public ShipModel? ModelReady(Renderer renderer, CatalogueShip station) => _catalogue.ModelReady(renderer, station);

    public void Clear() => _catalogue.Clear();

    public void Dispose() => _catalogue.Dispose();

    /// <summary>The orbital works a people keeps over its worlds, and the
    /// tethers of those that hang from their body.</summary>
    private void DrawPeopleOrbit(Renderer renderer, SceneSystem system, IReadOnlyList<Body> bodies, GameClient? online)
    {
        _tethers.Clear();
        foreach (var body in bodies)
        {
            // Stations, and bodies with no pick or an empty one, get no orbital works.
            if (body.Kind == BodyKind.Station || !PeoplePicks.TryGetValue(body.Id, out var pick) || !pick.Any)
            {
                continue;
            }
            var slots = PeopleOrbit.For(pick, body.Radius, system.Id, body.Id);
            if (slots.Count == 0)
            {
                continue;
            }
            var holder = HolderOf(online, system.Id, body.Id, system.Faction);
            for (int i = 0; i < slots.Count; i++)
            {
                var slot = slots[i];
                var dir = new Vec2(Math.Cos(slot.Angle), Math.Sin(slot.Angle));
                var at = body.Position + dir * slot.Radius;
                var note = slot.Kind switch
                {
                    PeopleOrbit.Kind.CalcineRelay => new StructureNote(Loc.T("Calcine relay"), holder,
                        Loc.F("Holds an exact orbit over {0}", body.Name), false, ""),
                    PeopleOrbit.Kind.CalcineRing => new StructureNote(Loc.T("Calcine station ring"), holder,
                        Loc.F("One of {0} on one orbit over {1}, spaced exactly evenly", slots.Count, body.Name),
                        false, ""),
                    PeopleOrbit.Kind.OssariBladder => new StructureNote(Loc.T("Seed bladder"), holder,
                        Loc.F("A warm, water-filled bladder tethered to {0}", body.Name), false, ""),
                    PeopleOrbit.Kind.SolYard => new StructureNote(Loc.T("Orbital yard"), holder,
                        Loc.F("Builds and breaks ships over {0}", body.Name), false, ""),
                    _ => new StructureNote(Loc.T("Orbital bay"), holder,
                        Loc.F("Works over {0}", body.Name), false, ""),
                };
                // 32 ids per body.
                Place(renderer, slot.Models, 0xFFF60000u + body.Id * 32u + (uint)i, at, dir, false, note: note);
                if (slot.Tether)
                {
                    var colour = pick.People == PeopleWorlds.WorldPeople.Ossari
                        ? new Vector4(1f, 0.46f, 0.06f, 1f)
                        : Vector4.One;
                    // Seeded by body and slot, so each tether keeps its shape from frame to frame.
                    _tethers.Add((PeopleOrbit.TetherPoints(body.Position, body.Radius, at, body.Id * 31u + (uint)i, 10),
                        colour));
                }
            }
        }
    }

    /// <summary>Each tether as a soft wide glow with a brighter core,
    /// widening toward its end and pulsing along its length.</summary>
    private void DrawTethers(FxBatch fx, double time)
    {
        foreach (var (points, colour) in _tethers)
        {
            var solid = new Vector4(colour.X, colour.Y, colour.Z, 1f);
            for (int i = 0; i + 1 < points.Length; i++)
            {
                var a = new Vector3((float)points[i].X, 0f, (float)-points[i].Y);
                var b = new Vector3((float)points[i + 1].X, 0f, (float)-points[i + 1].Y);
                // The width grows from 9 at the first point to 25 at the last; the core is a
                // quarter of that.
                float ta = i / (float)(points.Length - 1);
                float tb = (i + 1) / (float)(points.Length - 1);
                float pulse = 0.55f + 0.45f * MathF.Sin((float)(time * 0.9) - i * 0.7f);
                float wa = 9f + 16f * ta;
                float wb = 9f + 16f * tb;
                fx.Streak(a, b, wa, wb, solid * 0.1f * pulse, solid * 0.1f * pulse);
                fx.Streak(a, b, wa * 0.25f, wb * 0.25f, solid * 0.55f * pulse, solid * 0.55f * pulse);
            }
        }
    }

    /// <summary>A site drawn from its recipe of pieces, when the hero model
    /// and every other piece are in the catalogue.</summary>
    private bool DrawRecipe(Renderer renderer, HistorySiteInfo site, Vec2 at, string[] heroNames)
    {
        var pieces = SiteRecipes.Of(site.Model, site.SiteId, site.Kind == HistorySiteKindCode.Battlefield);
        if (pieces is null)
        {
            return false;
        }
        if (First(heroNames) is null || pieces.Skip(1).Any(x => !_byName.ContainsKey(x.Model)))
        {
            return false;
        }
        var note = SiteNote(site);
        // The site id is spread by a multiplier; each piece adds its own step and keeps the low 16
        // bits.
        uint seed = 0xFFF20000u ^ (site.SiteId * 2654435761u);
        for (int i = 0; i < pieces.Count; i++)
        {
            var piece = pieces[i];
            PlacePiece(renderer, i == 0 ? heroNames : new[] { piece.Model },
                0xFFF20000u | ((seed + (uint)(i * 40503)) & 0xFFFFu), at + piece.At, piece.Facing, piece.Size, note);
        }
        return true;
    }

    /// <summary>A ruin model and up to three of its stand-ins in turn.</summary>
    public static string[] WithStandIns(string model)
    {
        var names = new List<string> { model };
        for (var next = Ruins.StandIn(model); next.Length > 0 && !names.Contains(next) && names.Count < 4;
             next = Ruins.StandIn(next))
        {
            names.Add(next);
        }
        return names.ToArray();
    }

    /// <summary>The ruins of the old makers' fields: dead gate rings, shell
    /// ribs and broken rings.</summary>
    private void DrawElderFields(Renderer renderer, SceneSystem system)
    {
        for (int z = 0; z < system.Zones.Count; z++)
        {
            var field = system.Zones[z];
            (List<SiteRecipes.Piece> Pieces, Vec2 Origin, StructureNote Note)? elder = field.Kind switch
            {
                FieldKind.Ring => (SiteRecipes.GateRing(field), field.Centre,
                    new StructureNote(Loc.T("Dead gate ring"), "", Loc.T("A dead ring of the old gates: it routes nothing"),
                        false, "")),
                FieldKind.Ribs => (SiteRecipes.Ribs(field), Vec2.Zero,
                    new StructureNote(Loc.T("Shell ribs"), "",
                        Loc.T("Plates of an old shell round the star, the size of ships"), false, "")),
                FieldKind.Arc => (SiteRecipes.ArcSegments(field), Vec2.Zero,
                    new StructureNote(Loc.T("Broken ring"), "", Loc.T("A landmark of the old makers"), false, "")),
                _ => null,
            };
            if (elder is not { } e)
            {
                continue;
            }
            for (int i = 0; i < e.Pieces.Count; i++)
            {
                var piece = e.Pieces[i];
                if (_byName.ContainsKey(piece.Model))
                {
                    // Pieces missing from the catalogue are left out; the rest still draw.
                    PlacePiece(renderer, new[] { piece.Model }, 0xFFF10000u | (uint)((z * 977 + i) & 0xFFFF),
                        e.Origin + piece.At, piece.Facing, piece.Size, e.Note);
                }
            }
        }
    }

    /// <summary>The gibbet buoys hung on a pirate den's approach.</summary>
    private void DrawGibbets(Renderer renderer, uint bodyId, Vec2 dock, Vec2 outward)
    {
        if (!_byName.ContainsKey(GibbetBuoy))
        {
            return;
        }
        var dir = outward.Length < 1e-6 ? new Vec2(0, 1) : outward * (1 / outward.Length);
        var side = new Vec2(-dir.Y, dir.X);
        var note = new StructureNote(Loc.T("Gibbet buoy"), "",
            Loc.T("What the den caught last, hung on its approach for every pilot coming in to see"), false, "");
        // Two buoys, or three for an odd body id.
        for (int i = 0; i < (int)(2u + bodyId % 2u); i++)
        {
            // Each buoy stands 380 further out than the last, starting at 700, swung 220 to
            // alternate sides of the approach.
            Place(renderer, new[] { GibbetBuoy }, 0xFFF00000u + bodyId * 4u + (uint)i,
                dock + dir * (700 + 380 * i) + side * (i % 2 == 0 ? 220 : -220), side, false, note: note);
        }
    }

    /// <summary>One piece of a recipe, sunk below the plane by its top.</summary>
    private void PlacePiece(Renderer renderer, string[] names, uint id, Vec2 at, Vec2 facing, float size,
        StructureNote? note)
    {
        var ship = First(names);
        // A piece with no size, or with no model in the catalogue, is not drawn.
        if (ship is null || size <= 0f)
        {
            return;
        }
        var model = _catalogue.Model(renderer, ship, renderer.PixelsPerMetre * Scale * size);
        if (model is null || model.Meshes.Count == 0)
        {
            return;
        }
        // The model's highest point goes to PieceWorld, which sinks it below the plane.
        DrawModel(renderer, model, PieceWorld(model.Meshes.Max(m => m.BoundsMax.Y), at, facing, size), id, false,
            false, int.MaxValue, 0f, size);
        if (note is not null)
        {
            _notes[id] = note;
        }
    }

    internal void PlaceForReview(Renderer renderer, string[] names, uint id, Vec2 at, Vec2 outward,
        IReadOnlyList<Attach>? parts = null, string? look = null) =>
        Place(renderer, names, id, at, outward, false, look: look, parts: parts);

    /// <summary>Where a drawn model stands, or where one of its sockets does.</summary>
    internal Vector3? DrawnAt(uint id, string? socket = null)
    {
        foreach (var (model, world, drawnId, _) in _drawn)
        {
            if (drawnId != id)
            {
                continue;
            }
            if (socket is not null)
            {
                var found = model.Sockets.FirstOrDefault(s => s.Name == socket);
                return found is null ? null : (Vector3?)Vector3.Transform(found.Position, world);
            }
            // With no socket asked for, the bounds' centre is used, or else the model's origin.
            return _bounds.TryGetValue(id, out var bounds) ? bounds.Centre : Vector3.Transform(Vector3.Zero, world);
        }
        return null;
    }

    internal void PiecesForReview(Renderer renderer, IReadOnlyList<SiteRecipes.Piece> pieces, Vec2 origin, uint idBase)
    {
        for (int i = 0; i < pieces.Count; i++)
        {
            PlacePiece(renderer, i == 0 ? WithStandIns(pieces[i].Model) : new[] { pieces[i].Model },
                idBase + (uint)i, origin + pieces[i].At, pieces[i].Facing, pieces[i].Size, null);
        }
    }

    /// <summary>A piece's placement: scaled, facing its way, with its top
    /// sunk below the plane.</summary>
    public static Matrix4x4 PieceWorld(float top, Vec2 at, Vec2 facing, float size)
    {
        float scale = Scale * size;
        float yaw = MathF.Atan2(-(float)facing.X, (float)facing.Y);
        // The scaled top plus BelowPlane is taken off the height, so the highest point sits
        // BelowPlane under the plane.
        return Matrix4x4.CreateScale(scale) * Matrix4x4.CreateRotationY(yaw)
            * Matrix4x4.CreateTranslation((float)at.X, -top * scale - BelowPlane, (float)-at.Y);
    }

    /// <summary>A gate's ring in the world: its centre, the two axes of its
    /// plane, its radius, and the offset to either face.</summary>
    internal readonly record struct GateRing(Vector3 Centre, Vector3 U, Vector3 V, float Radius, Vector3 Face)
    {
        public Vector3 At(float angle, float scale = 1f, float side = 1f) =>
            Centre + (U * MathF.Cos(angle) + V * MathF.Sin(angle)) * Radius * scale + Face * side;

        /// <summary>The ring of a drawn gate model: its thinnest axis is the
        /// ring's normal.</summary>
        public static GateRing Of(ShipModel model, Matrix4x4 world)
        {
            var lo = ModelLo(model);
            var hi = ModelHi(model);
            var extent = hi - lo;
            // The thinnest axis is the normal; the other two span the ring's plane.
            var (u, v, across) = extent.X <= extent.Y && extent.X <= extent.Z
                ? (Vector3.UnitY, Vector3.UnitZ, MathF.Min(extent.Y, extent.Z))
                : extent.Y <= extent.Z
                    ? (Vector3.UnitX, Vector3.UnitZ, MathF.Min(extent.X, extent.Z))
                    : (Vector3.UnitX, Vector3.UnitY, MathF.Min(extent.X, extent.Y));
            var mid = (lo + hi) * 0.5f;
            var centre = Vector3.Transform(mid, world);
            var du = Vector3.Transform(mid + u, world) - centre;
            var dv = Vector3.Transform(mid + v, world) - centre;
            // 0.45 of the narrower in-plane extent, brought into world units by the world's scale
            // along U.
            float radius = across * 0.45f * du.Length();
            var normal = Vector3.Normalize(Vector3.Cross(du, dv));
            float thin = extent.X <= extent.Y && extent.X <= extent.Z ? extent.X
                : extent.Y <= extent.Z ? extent.Y : extent.Z;
            // Half the thickness in world units plus 6, so the face lamps sit just off each face.
            float face = thin * 0.5f * du.Length() + 6f;
            return new GateRing(centre, Vector3.Normalize(du), Vector3.Normalize(dv), radius, normal * face);
        }
    }

    /// <summary>A gate's light state: running lights, warm lamp, arcs.</summary>
    internal readonly record struct GateLook(float Lights, float Ember, float Arcs);
}
