using System.Collections.Concurrent;
using System.Text.Json;
using So.Catalog;

namespace So.Sim.Encounters;

/// <summary>
/// Phases must be non-empty and in time order for Start and End to hold, and Systems must be sorted
/// ascending because Covers binary-searches it.
/// </summary>
public sealed record RegionalEvent(RegionalEventDef Def, long Number, uint Centre,
  uint[] Systems, uint Lane, string Origin, RegionalPhase[] Phases, ulong Seed,
  int Quarter)
{
  public string Key => $"{Def.Id}.{Number}";
  public long Start => Phases[0].Start;
  public long End => Phases[^1].End;
  public bool Major => Def.Major;
  public bool LiveAt(long unix) => unix >= Start && unix < End;
  public bool Covers(uint system) => Array.BinarySearch(Systems, system) >= 0;
  /// <summary>
  /// Throws when no phase is marked as the window, and Zero relies on it.
  /// </summary>
  public RegionalPhase Window => Phases.First(p => p.Def.Window);
  public RegionalPhase? PhaseAt(long unix)
  {
    // If phases overlap, the earliest listed running phase wins.
    foreach (var p in Phases) if (p.RunningAt(unix)) return p;
    return null;
  }

public uint[] Route { get; init; } = [];

  /// <summary>The route leg at this instant, or -1 with no route or outside the epoch.
  /// The epoch is split into equal legs: at instant t the leg is
  /// ⌊(t − Start) · n / duration⌋, computed in integers so it truncates once.</summary>
  public int LegAt(long unix) => Route.Length == 0 || !LiveAt(unix) ? -1
    : (int)Math.Min(Route.Length - 1, (unix - Start) * Route.Length / Math.Max(1L, End - Start));

  /// <summary>A route leg's [from, to) wall-clock bounds; leg i+1's start is leg i's
  /// end, so consecutive legs tile the epoch.</summary>
  public (long From, long To) Leg(int leg) => (
    Start + (End - Start) * leg / Route.Length,
    Start + (End - Start) * (leg + 1) / Route.Length);


  /// <summary>The route system of the current leg, or null with no route or outside
  /// the epoch.</summary>
  public uint? ConvoyAt(long unix) => LegAt(unix) is var leg && leg >= 0 ? Route[leg] : null;
  public long Zero => Window.Start;
  public IReadOnlyList<MarketEffectDef> MarketAt(long unix)
  {
    if (PhaseAt(unix) is not { } p) return [];
    // A phase with no market effects of its own falls back to the event's.
    return p.Def.Market.Length == 0 ? Def.Market : p.Def.Market;
  }
  public bool ContractsAt(long unix) => Def.Fix is not null && PhaseAt(unix) is { Def.Contracts: true };
  /// <summary>
  /// Event zero has a fixed tag; any other event gets 10 to 99 from its seed, since the mix modulo
  /// 90 is 0 to 89.
  /// </summary>
  public string LaneTag => Number == 0 ? "Lane 41" : $"Lane {10 + (int)(SplitMix.Mix(Seed, 6734, 0) % 90)}";
  public uint Revealed
  {
    get
    {
      var ring = Systems.Where(s => s != Centre && s != Lane).ToArray();
      // The pick excludes the centre and the lane system; with nothing left it falls back to Lane.
      return ring.Length == 0 ? Lane : ring[(int)(SplitMix.Mix(Seed, 6192801, 0) % (ulong)ring.Length)];
    }
  }
  // Systems are ordered centre first, then by id; names are shuffled by seed and paired in that order.
  public IReadOnlyList<(string Name, uint System)> Ballot
  {
    get
    {
      if (Def.Names.Length == 0) return [];
      var where = Systems.OrderBy(s => s == Centre ? 0 : 1).ThenBy(s => s).ToArray();
      // Capped by candidates, names and systems alike, so every chosen name pairs with its own
      // system.
      var take = Math.Min(Math.Min(Def.Candidates, Def.Names.Length), where.Length);
      return Def.Names.Select((n, i) => (n, Mix: SplitMix.Mix(Seed, 47633, (ulong)i)))
        .OrderBy(x => x.Mix).Take(take).Select(x => x.n).ToArray()
        .Select((n, i) => (n, where[i])).ToArray();
    }
  }
}
