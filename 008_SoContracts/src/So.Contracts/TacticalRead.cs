/*
 * Message record with one target's shield, armour and hull, each paired with its maximum, plus
 * grid load, what it is aiming at, and jump-charge and cloak flags.
 */
using System.Runtime.CompilerServices;

#nullable enable

namespace So.Contracts
{
/// <summary>
/// Tactical read of the locked target: its defences, grid load
/// and state.
/// </summary>
[Message(6672u)]
public sealed record TacticalRead
{
	/// <summary>
	/// Id of the target this read describes.
	/// </summary>
	[Field(1)] public uint Target { get; init; }
	/// <summary>
	/// Current value; its maximum is the next field.
	/// </summary>
	[Field(2)] public double Shield { get; init; }
	[Field(3)] public double ShieldMax { get; init; }
	[Field(4)] public double Armour { get; init; }
	[Field(5)] public double ArmourMax { get; init; }
	[Field(6)] public double Hull { get; init; }
	[Field(7)] public double HullMax { get; init; }
	[Field(8)] public double GridLoad { get; init; }
	[Field(9)] public uint Aiming { get; init; }
	[Field(10)] public bool JumpCharging { get; init; }
	[Field(11)] public bool Cloaked { get; init; }
	[Field(12)] public int Weakest { get; init; }
}
}
