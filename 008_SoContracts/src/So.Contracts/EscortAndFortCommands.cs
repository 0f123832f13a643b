#pragma warning disable CS1591 // Missing XML comment for publicly visible type or member

using System;

namespace So.Contracts
{
  /// <summary>
  /// Message ids 790, 791, 6673 and 6674 identify these records on the wire, so each must stay
  /// distinct.
  /// </summary>
  [Message(790)]
  public sealed record EscortCommand
  {
    [Field(1)] public Guid CommandId { get; init; }
    [Field(2)] public uint FleetId { get; init; }
    [Field(3)] public EscortCommandCode Command { get; init; }
    [Field(4)] public double X { get; init; }
    [Field(5)] public double Y { get; init; }
    [Field(6)] public int Half { get; init; }
  }

  /// <summary>An order to collect a wreck piece, to stop collecting it, or to mark
  /// or pin it.</summary>
  [Message(791)]
  public sealed record CollectWreck
  {
    [Field(1)] public Guid CommandId { get; init; }
    [Field(2)] public uint PieceId { get; init; }
    /// <summary>
    /// Stop, Mark and Pin are independent flags. Nothing in the record prevents more than one being
    /// set.
    /// </summary>
    [Field(3)] public bool Stop { get; init; }
    [Field(4)] public bool Mark { get; init; }
    [Field(5)] public bool Pin { get; init; }
  }

  /// <summary>
  /// A command to a fort. Kind says what the fort is to do; the other fields
  /// carry what that command needs.
  /// </summary>
  [Message(6673)]
  public sealed record FortCommand
  {
    [Field(1)] public Guid CommandId { get; init; }
    /// <summary>
    /// Every field travels with every Kind, so a field the command does not use arrives at its
    /// default: zero, false or an empty string.
    /// </summary>
    [Field(2)] public FortCommandCode Kind { get; init; }
    [Field(3)] public uint FortId { get; init; }
    [Field(4)] public uint BodyId { get; init; }
    [Field(5)] public uint GateId { get; init; }
    [Field(6)] public FortSizeCode Size { get; init; }
    [Field(7, MaxLength = 64)] public string Item { get; init; } = "";
    /// <summary>
    /// Quantity is a double, so fractional amounts are representable.
    /// </summary>
    [Field(8)] public double Quantity { get; init; }
    [Field(9)] public bool FromFund { get; init; }
    [Field(10)] public int Slot { get; init; }
    [Field(11)] public FortTargetCode Target { get; init; }
    [Field(12)] public bool HoldFire { get; init; }
    [Field(13)] public bool On { get; init; }
  }

  /// <summary>
  /// One part on a fort — its role, the item, and whether it has been delivered
  /// and fitted.
  /// </summary>
  [Message(6674)]
  public sealed record FortPartLine
  {
    [Field(1, MaxLength = 32)] public string Role { get; init; } = "";
    [Field(2, MaxLength = 64)] public string Item { get; init; } = "";
    /// <summary>
    /// Delivered and Fitted are separate flags. The record itself does not require Delivered before
    /// Fitted.
    /// </summary>
    [Field(3)] public bool Delivered { get; init; }
    [Field(4)] public bool Fitted { get; init; }
  }
}
