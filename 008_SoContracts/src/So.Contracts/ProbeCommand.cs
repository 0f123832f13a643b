namespace So.Contracts;

using System;
using System.Buffers;

/// <summary>A probe command.</summary>
[Message(6655)]
public sealed record ProbeCommand
{
  /// <summary>The command's identifier.</summary>
  [Field(1)]
  public Guid CommandId { get; init; }
}
