using System;
using System.Buffers;

namespace So.Contracts;

/// <summary>One node in the kinship graph.</summary>
[Message(6643)]
public sealed record FamilyNode
{
  [Field(1)] public uint Handle { get; init; }
  [Field(2)] public FamilyNodeKind Kind { get; init; }
  /// <summary>
  /// Defaults to empty, so a node built without a name carries no null Name.
  /// </summary>
  [Field(3, MaxLength = 64)] public string Name { get; init; } = "";
  [Field(4)] public uint Group { get; init; }
  [Field(5)] public int Depth { get; init; }
}

/// <summary>One directed relation.</summary>
[Message(6644)]
public sealed record FamilyEdge
{
  [Field(1)] public uint From { get; init; }
  [Field(2)] public uint To { get; init; }
  [Field(3)] public FamilyEdgeKind Kind { get; init; }
  [Field(4)] public int Percent { get; init; }
}

/// <summary>Request the kinship graph.</summary>
[Message(6645)]
public sealed record FamilyGraphQuery;

/// <summary>The kinship graph: its nodes, its edges, and whether it was cut short.</summary>
[Message(6646)]
public sealed record FamilyGraphView
{
  /// <summary>
  /// Both arrays default to empty rather than null when unset; MaxLength caps Nodes at 96 and Edges
  /// at 192, and Truncated tells the reader the graph was cut short.
  /// </summary>
  [Field(1, MaxLength = 96)] public FamilyNode[] Nodes { get; init; } = Array.Empty<FamilyNode>();
  [Field(2, MaxLength = 192)] public FamilyEdge[] Edges { get; init; } = Array.Empty<FamilyEdge>();
  [Field(3)] public bool Truncated { get; init; }
}
