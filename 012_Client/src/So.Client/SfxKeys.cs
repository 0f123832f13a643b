namespace So.Client;

/// <summary>
/// The one place the sound catalogue's keys are put together.
///
/// Every shipping instrument speaks in the voice of the people who flew it:
/// the Ossari growl, the Calcine chirp, Sol plays it straight.
/// </summary>
internal static class SfxKeys
{
    /// <summary>The "ossari" of "fire_beam_ossari".</summary>
    public static readonly string[] Layers = ["sol", "calcine", "ossari"];

    /// <summary>The weapon instrument classes the catalogue sets apart.</summary>
    public static readonly string[] Families = ["beam", "slug", "rocket", "missile", "mine", "arc", "emp"];

    /// <summary>
    /// Abyssal shares the Ossari voice. Any other people, including ones added later, falls to Sol,
    /// so every result stays inside Layers and All() already covers it.
    /// </summary>
    public static string LayerOf(WeaponPeople people) => people switch
    {
        WeaponPeople.Calcine => "calcine",
        WeaponPeople.Ossari or WeaponPeople.Abyssal => "ossari",
        _ => "sol",
    };

    /// <summary>A ship speaks as its faction's people when it has one, else as
    /// the people who set its standard; Sol as itself.</summary>
    public static string LayerOf(So.Sim.Fitting.HullDef hull, string faction)
    {
        // A faction's people win over the hull's socket standard. The standard is consulted only
        // when the faction names no people.
        var people = WeaponLooks.PeopleOfFaction(faction);
        if (people is not null) return LayerOf(people.Value);
        return hull.Standard switch
        {
            So.Sim.Fitting.SocketStandard.Ai => "calcine",
            So.Sim.Fitting.SocketStandard.Organic => "ossari",
            _ => "sol",
        };
    }

    /// <summary>
    /// Kinds not listed fall to "slug". The "arc" and "emp" families never come from here; "arc" is
    /// chosen by BeamFamilyOf.
    /// </summary>
    public static string FamilyOf(So.Sim.Fitting.ShotKind kind) => kind switch
    {
        So.Sim.Fitting.ShotKind.Bolt => "beam",
        So.Sim.Fitting.ShotKind.Rocket => "rocket",
        So.Sim.Fitting.ShotKind.Missile => "missile",
        So.Sim.Fitting.ShotKind.Mine => "mine",
        _ => "slug",
    };

    /// <summary>A lance or an arc, not a laser.</summary>
    public static string BeamFamilyOf(So.Sim.Fitting.ModuleDef module) =>
        WeaponLooks.FamilyOf(module) == "arc_projector" ? "arc" : "beam";

    /// <summary>fire_beam_ossari.</summary>
    public static string Fire(string family, string layer) => "fire_" + family + "_" + layer;

    /// <summary>charge_heavy_ or charge_missile_, then the layer.</summary>
    public static string Charge(So.Sim.Fitting.ModuleDef module, string layer)
    {
        // A module with no driver always gets the heavy charge. A guided driver counts as a
        // missile whatever its kind.
        var driver = module.Driver;
        return ((driver is not null && (driver.Kind == So.Sim.Fitting.ShotKind.Missile || driver.Guided))
            ? "charge_missile_" : "charge_heavy_") + layer;
    }

    /// <summary>
    /// Order matters: Explosion indexes this array by band. Tier 0 or below gives small, 2–3
    /// medium, 4 large, and 5 or more capital, so tier 3 gives "explode_medium".
    /// </summary>
    public static readonly string[] Explosions =
        ["explode_small", "explode_medium", "explode_large", "explode_capital"];

    /// <summary>The size bands the catalogue sets apart.</summary>
    public static string Explosion(int tier) => Explosions[tier <= 1 ? 0 : tier <= 3 ? 1 : tier == 4 ? 2 : 3];

    /// <summary>A ship's own engine note, by the people whose nozzle it burns.</summary>
    public static string Engine(string layer) => layer switch
    {
        "calcine" => "engine_calcine",
        "ossari" => "engine_ossari",
        _ => "engine_sol",
    };

    /// <summary>What a hull lit by this fit sounds like: the first fitted thruster
    /// decides, Sol when nothing lit is.</summary>
    public static string EngineOf(So.Sim.Fitting.Fit fit)
    {
        // Module order decides: the first lit thruster wins. Modules with no engine look are
        // passed over.
        foreach (var mounted in fit.Modules)
        {
            var look = EngineLooks.For(mounted.Module);
            if (look is { Unlit: false })
                return Engine(LayerOf(WeaponLooks.PeopleOf(mounted.Module, null)));
        }
        // With no lit thruster the hull's layer decides, with no faction given.
        return Engine(LayerOf(fit.Hull, null));
    }

    public const string HitShield = "hit_shield", HitArmour = "hit_armour", HitHull = "hit_hull";
    public const string DockClamp = "dock_clamp", Undock = "undock_release", Jump = "jump";

    /// <summary>The bed that says where you are stood: the bar when its door is
    /// open and the body has one, else the body itself by what runs it. Null
    /// when there is no dock.</summary>
    public static string? DockBed(So.ClientCore.GameClient? online, bool barOpen)
    {
        // With no client, or when not docked, there is no bed.
        if (online?.DockedBody is not So.Sim.World.Body body) return null;
        var bar = online.BarHere(online.SystemId, body.Id);
        if (barOpen && bar is not null && BarBed(bar.Kind) is { } bed) return bed;
        // A Hush or Pit bar makes the port a pirate base even while its door is shut.
        if (bar?.Kind is So.Contracts.BarKindCode.Hush or So.Contracts.BarKindCode.Pit) return PortPirateBase;
        // The market counts only if it belongs to this body. Otherwise the class is null and the
        // port reads as an outpost unless the faction decides.
        var market = online.Market;
        return PortBed(
            market is not null && market.SystemId == online.SystemId && market.BodyId == body.Id
                ? (So.Sim.Economy.MarketClass)market.Class : null,
            So.Sim.Social.Factions.OfSystem(online.Galaxy.Find(online.SystemId)));
    }

    public static string DroneLaunch(string layer) => "drone_launch_" + layer;

    public const string PortTradeHub = "port_trade_hub", PortOutpost = "port_outpost",
        PortPirateBase = "port_pirate_base", PortCalcineHall = "port_calcine_hall",
        PortOssariHive = "port_ossari_hive";

    /// <summary>The bed that says where you are: these people's hall, these
    /// pirates' refectory, else what the body is — a trade hub or a plain
    /// outpost.</summary>
    public static string PortBed(So.Sim.Economy.MarketClass? cls, string faction) => faction switch
    {
        "ai" => PortCalcineHall,
        "organic" => PortOssariHive,
        "tithers" or "hush" => PortPirateBase,
        _ => cls is >= So.Sim.Economy.MarketClass.Hub ? PortTradeHub : PortOutpost,
    };

    /// <summary>Each bar keeps its own song.</summary>
    public static string? BarBed(So.Contracts.BarKindCode kind) => kind switch
    {
        So.Contracts.BarKindCode.Sol => "bar_sol",
        So.Contracts.BarKindCode.Calcine => "bar_calcine",
        So.Contracts.BarKindCode.Ossari => "bar_ossari",
        So.Contracts.BarKindCode.Hush => "bar_hush",
        So.Contracts.BarKindCode.Pit => "bar_pit",
        _ => null,
    };

    /// <summary>Every name the catalogue must hold.</summary>
    public static IEnumerable<string> All()
    {
        // This must list every key the methods above can build. Families × Layers is 7 × 3 = 21
        // fire names.
        foreach (var family in Families)
            foreach (var faction in Layers)
                yield return Fire(family, faction);
        foreach (var faction in Layers)
        {
            // These must match the prefixes in Charge.
            yield return "charge_heavy_" + faction;
            yield return "charge_missile_" + faction;
            yield return Engine(faction);
            yield return DroneLaunch(faction);
        }
        foreach (var name in new[] { HitShield, HitArmour, HitHull, DockClamp, Undock, Jump,
            PortTradeHub, PortOutpost, PortPirateBase, PortCalcineHall, PortOssariHive })
            yield return name;
        foreach (var explosion in Explosions) yield return explosion;
        foreach (var kind in Enum.GetValues<So.Contracts.BarKindCode>())
            if (BarBed(kind) is { } bed) yield return bed;
    }
}
