using System.Text.Json;
using System.Text.Json.Serialization;
using So.Sim.Logistics;
using So.Sim.World;

namespace So.Sim.World;

/// <summary>What a nebula holds: the kind of content, the lobe it sits in, and its centre.</summary>
public sealed record NebulaContent(
  NebulaContentKind Kind, int Lobe, Vec2 Centre
)
{
  /// <summary>Whether there is anything here; false only for the empty kind, so nothing has to
  /// spell out which kind means the empty one.</summary>
  public bool Any => Kind != NebulaContentKind.None;
  /// <summary>
  /// One shared instance for "nothing here": kind None, lobe 0, centre at the origin.
  /// </summary>
  public static NebulaContent Empty { get; } = new(NebulaContentKind.None, 0, Vec2.Zero);
}
