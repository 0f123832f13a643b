
namespace So.Contracts;

/// <summary>
/// One place a courier could be found, with how far away it is and what the run would cost.
/// </summary>
[Message(2706)]
public sealed record CourierTarget
{
	/// <summary>Where it is.</summary>
	[Field(1)]
	public uint SystemId { get; init; }

	/// <summary>Its body there.</summary>
	[Field(2)]
	public uint BodyId { get; init; }

	/// <summary>What it is called.</summary>
	[Field(3, MaxLength = 64)]
	public string Name { get; init; } = "";

	/// <summary>Jumps from where the colony is.</summary>
	[Field(4)]
	public int Jumps { get; init; }

	/// <summary>Shipping cost per pod.</summary>
	[Field(5)]
	public long ShippingPerPod { get; init; }

	/// <summary>In-game seconds of flying to it.</summary>
	[Field(6)]
	public double Seconds { get; init; }
}
