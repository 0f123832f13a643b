using System;
using System.Collections.Generic;
using System.Linq;

namespace So.Sim.Fleet;

// An order an officer gives a group of ships. What to do, with which ships, how dangerously; and what to do once — standing orders that keep repeating need no further say.

/// <summary>
/// An order an officer gives a group of ships. What to do, with which ships, how dangerously; and what to do once — standing orders that keep repeating need no further say.
/// </summary>
public sealed record FleetOrder
{
    /// <summary>What to do.</summary>
    public FleetOrderKind Kind { get; init; }

    /// <summary>How far into unknown space it may go.</summary>
    public AllowedRisk Risk { get; init; }

    /// <summary>What to do when an enemy is met where the work is.</summary>
    public IfAttacked IfAttacked { get; init; }

    /// <summary>What to do once the work is all finished.</summary>
    public WhenDone WhenDone { get; init; }

    /// <summary>Where the group is based and reports from.</summary>
    public uint HomeSystem { get; init; }

    /// <summary>The body to stand at in <see cref="HomeSystem"/>.</summary>
    public uint HomeBody { get; init; }

    /// <summary>The system the work is in.</summary>
    public uint TargetSystem { get; init; }

    /// <summary>The target body — the prize for a haul, the belt to mine, the patrol stop.</summary>
    public uint TargetBody { get; init; }

    /// <summary>The belt to mine in <see cref="TargetSystem"/>.</summary>
    public int Belt { get; init; }

    /// <summary>Where a delivery order's goods go.</summary>
    public uint DestSystem { get; init; }

    /// <summary>The body at <see cref="DestSystem"/> to put them down on.</summary>
    public uint DestBody { get; init; }

    /// <summary>The item a delivery order carries.</summary>
    public string Item { get; init; } = "";

    /// <summary>The whole amount of it — not what one group's holds take.</summary>
    public double Tonnes { get; init; }

    /// <summary>Every system to visit, in the order drawn.</summary>
    public IReadOnlyList<uint> Systems { get; init; } = Array.Empty<uint>();

    /// <summary>Hold <see cref="Systems"/> as a watch, standing at each in turn.</summary>
    public bool Watch { get; init; }

    /// <summary>How long a watching patrol idles at each jump before flying on, in seconds.</summary>
    public const int WatchLegSeconds = 30 * 60;

    /// <summary>The system <paramref name="tick"/> falls to in a watch — the first two, in turn; a one-system watch stands still.</summary>
    public uint WatchPost(long tick)
        => Systems.Count == 0 ? 0u : Systems[Systems.Count < 2 ? 0 : (int)(Math.Max(0, tick) / (WatchLegSeconds * SimConstants.SimulationTickHz) % 2)];

    /// <summary>What a group does with the goods it brings home.</summary>
    public UnloadTo UnloadTo { get; init; }

    /// <summary>The most the purchasing department will pay for the whole buy, in credits.</summary>
    public long Budget { get; init; } = 5000;

    /// <summary>Which group the order goes to.</summary>
    public uint Group { get; init; }

    /// <summary>Dedicated protection for each convoy flown under the order.</summary>
    public IReadOnlyList<uint> Guards { get; init; } = Array.Empty<uint>();

    /// <summary>Make each convoy its own order, carrying only its own guard. Off, the groups fly as one.</summary>
    public bool SplitGuards { get; init; }

    /// <summary>The most to pay for the item at any one body, in credits a tonne. 0 is no ceiling.</summary>
    public long MaxPrice { get; init; }

    /// <summary>Whether the group may be sent to help.</summary>
    public bool MayHelp { get; init; } = true;

    /// <summary>Where to be when help is wanted. 0 is the order's own place.</summary>
    public uint HelpSystem { get; init; }

    /// <summary>The body to stand off at in <see cref="HelpSystem"/>.</summary>
    public uint HelpBody { get; init; }

    /// <summary>The hours of the day the group works.</summary>
    public WorkWindow Window { get; init; }

    /// <summary>What to do next, once this order is done.</summary>
    public FleetOrder? Then { get; init; }

    /// <summary>Further colonies the group may be based at, after its home.</summary>
    public IReadOnlyList<HomePlace> MoreHomes { get; init; } = Array.Empty<HomePlace>();

    /// <summary>The group stands off at home, holding it, until there is something to be seen.</summary>
    public bool HoldingHome { get; init; }

    /// <summary>The strength at which the group breaks off a fight; 0 takes the default.</summary>
    public double FleeAt { get; init; }

    /// <summary>A <i>Guard</i> order: put the group down at the target's colony until the order ends.</summary>
    public bool ToColony { get; init; }

    /// <summary>A <i>Guard</i> order takes <i>any</i> occupied world in the system.</summary>
    public bool AnyWorld { get; init; }

    /// <summary>The goods a move carries.</summary>
    public ColonyGoods Goods { get; init; }

    /// <summary>The first stopping amount.</summary>
    public int Lode { get; init; }

    /// <summary>The second stopping amount.</summary>
    public int Lode2 { get; init; }

    /// <summary>A patrol's stops after the target: the place to visit at each leg.</summary>
    public IReadOnlyList<HomePlace> Route { get; init; } = Array.Empty<HomePlace>();

    /// <summary>How long a flying patrol holds each leg, in seconds.</summary>
    public const int PatrolLegSeconds = 2 * 60;

    /// <summary>Every place a patrol stops at — the target first, then the route; none without a route.</summary>
    public IEnumerable<HomePlace> PatrolPoints()
    {
        // Without a route the order is no patrol, not a patrol with one stop.
        if (Route.Count == 0)
        {
            yield break;
        }

        yield return new HomePlace(TargetSystem, TargetBody);
        foreach (var place in Route)
        {
            yield return place;
        }
    }

    /// <summary>The patrol leg <paramref name="tick"/> falls in: 0 is the target, then each stop of the route in turn.</summary>
    public int PatrolLeg(long tick)
        => Route.Count == 0 ? 0 : (int)(Math.Max(0, tick) / (PatrolLegSeconds * SimConstants.SimulationTickHz) % (Route.Count + 1));

    /// <summary>The tick the patrol leg after <paramref name="tick"/> starts at.</summary>
    public static long NextPatrolLeg(long tick)
    {
        // Example with leg length L = 120 s × tick rate: tick 0 gives L, and tick L gives 2L. A
        // tick exactly on a boundary moves to the following leg. Negative ticks count as 0.
        const long leg = PatrolLegSeconds * SimConstants.SimulationTickHz;
        return (Math.Max(0, tick) / leg + 1) * leg;
    }

    /// <summary>The shortest hop count to each body over all the tables; a negative entry is unreachable.</summary>
    /// <param name="tables">One per system of the group's departure routes.</param>
    /// <returns>The best arrival time for each body.</returns>
    public static int[] NearestHops(IReadOnlyList<int[]> tables)
    {
        // A single table is returned as is, not copied, so writing to the result writes to that
        // table. At least one table is required.
        if (tables.Count == 1)
        {
            return tables[0];
        }

        // Cloned so tables[0] is left untouched. Entries past the shorter of two tables keep the
        // value already in result.
        var result = (int[])tables[0].Clone();
        for (var i = 1; i < tables.Count; i++)
        {
            for (var k = 0; k < result.Length && k < tables[i].Length; k++)
            {
                // Negative means unreachable. Keep the smallest non-negative hop count. Example:
                // -1 then 3 then 2 ends at 2.
                if (tables[i][k] >= 0 && (result[k] < 0 || tables[i][k] < result[k]))
                {
                    result[k] = tables[i][k];
                }
            }
        }

        return result;
    }

    /// <summary>The strength at which the group breaks off a fight: <see cref="FleeAt"/> when set, else a quarter.</summary>
    public double BreakOff => FleeAt > 0 ? FleeAt : 0.25;

    /// <summary>Every colony a guard group may be sent to — its home first, then the others.</summary>
    public IEnumerable<HomePlace> Homes()
    {
        // The home always comes first, so FleetOrderCheck's Distinct count spots a duplicate of it
        // in MoreHomes.
        yield return new HomePlace(HomeSystem, HomeBody);
        foreach (var place in MoreHomes)
        {
            yield return place;
        }
    }

    /// <summary>The same order, for a group whose home has changed.</summary>
    public FleetOrder ReturningTo(HomePlace home)
    {
        // Same home returns this very instance, so reference comparisons still hold.
        if (home.System == HomeSystem && home.Body == HomeBody)
        {
            return this;
        }

        // The old home moves into MoreHomes and the new one is removed from it. Example: home A
        // with more [B, C], returning to B, gives home B with more [A, C]. The follow-on is
        // rehomed too.
        return this with
        {
            HomeSystem = home.System,
            HomeBody = home.Body,
            MoreHomes = Homes().Where(h => h != home).ToArray(),
            Then = Then?.ReturningTo(home),
        };
    }

    /// <summary>Whether orders of this kind send ships away on trips.</summary>
    public static bool MakesTrips(FleetOrderKind kind)
        => kind is FleetOrderKind.Gather or FleetOrderKind.PirateHaul or FleetOrderKind.Mine or FleetOrderKind.Hunt or FleetOrderKind.Confiscate;

    /// <summary>This order as a group without standing orders can fly it: a trip order left to the default end returns and waits.</summary>
    public FleetOrder Effective(FleetSkills skills)
        => !MakesTrips(Kind) || skills.StandingOrders >= 1 || WhenDone != WhenDone.RemainIdle
            ? this
            : this with { WhenDone = WhenDone.ReturnAndWait };

    /// <summary>The next order's own plan, with this one's plan behind it — shown to the player as one order again.</summary>
    public FleetOrder Swapped()
        => Then is { } next ? next with { Then = this with { Then = null } } : this;

    /// <summary>Where a group fights for: the help system if one is named, else the order's own place.</summary>
    public (uint System, uint Body) GuardPost() => HelpSystem != 0 ? (HelpSystem, HelpBody) : (TargetSystem, TargetBody);

    /// <summary>Where the group means to be at <paramref name="tick"/>: a patrol's current stop when no help system is named; otherwise <see cref="GuardPost()"/>.</summary>
    /// <param name="tick">The tick of the placement.</param>
    /// <returns>The system and body to occupy.</returns>
    public (uint System, uint Body) GuardPost(long tick)
    {
        // A named help system beats the route, and an order with no route stands at one fixed
        // post.
        if (HelpSystem != 0 || Route.Count == 0)
        {
            return GuardPost();
        }

        // Leg 0 is the target, and leg n is Route[n - 1].
        var leg = this.PatrolLeg(tick);
        return leg == 0
            ? (TargetSystem, TargetBody)
            : (Route[leg - 1].System, Route[leg - 1].Body);
    }

    /// <summary>An order of <paramref name="kind"/> worked at home: guards fight, the others flee.</summary>
    /// <param name="kind">What to do.</param>
    /// <param name="homeSystem">Where it stands.</param>
    /// <param name="homeBody">The body to stand at.</param>
    /// <returns>The order.</returns>
    public static FleetOrder Default(FleetOrderKind kind, uint homeSystem, uint homeBody) => new()
    {
        Kind = kind,
        HomeSystem = homeSystem,
        HomeBody = homeBody,
        TargetSystem = homeSystem,
        TargetBody = homeBody,
        IfAttacked = kind == FleetOrderKind.Guard ? IfAttacked.Fight : IfAttacked.Flee,
    };

    /// <summary>
    /// Record equality compares list properties by reference. The lists are blanked on both sides
    /// and compared element by element instead. Then is compared recursively.
    /// </summary>
    public bool Equivalent(FleetOrder o) =>
        this with { Systems = Array.Empty<uint>(), Guards = Array.Empty<uint>(), Then = null, MoreHomes = Array.Empty<HomePlace>(), Route = Array.Empty<HomePlace>() }
            == o with { Systems = Array.Empty<uint>(), Guards = Array.Empty<uint>(), Then = null, MoreHomes = Array.Empty<HomePlace>(), Route = Array.Empty<HomePlace>() }
        && Systems.SequenceEqual(o.Systems) && Guards.SequenceEqual(o.Guards) && MoreHomes.SequenceEqual(o.MoreHomes) && Route.SequenceEqual(o.Route)
        && (Then is not null ? o.Then is not null && Then.Equivalent(o.Then) : o.Then is null);
}
