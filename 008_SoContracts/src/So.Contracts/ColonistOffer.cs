
namespace So.Contracts;

/// <summary>
/// What a colony ship offers to colonists: where it is, whether it is recruiting, its pods and fee, and where couriers could be
/// found.
/// </summary>
[Message(865)]
public sealed record ColonistOffer
{
	/// <summary>The system the ship is in.</summary>
	[Field(1)]
	public uint SystemId { get; init; }

	/// <summary>The body it is at.</summary>
	[Field(2)]
	public uint BodyId { get; init; }

	/// <summary>Whether it is recruiting colonists.</summary>
	[Field(3)]
	public bool Recruiting { get; init; }

	/// <summary>Pods still available.</summary>
	[Field(4)]
	public int PodsAvailable { get; init; }

	/// <summary>The fee charged per colonist.</summary>
	[Field(5)]
	public long FeePerColonist { get; init; }

	/// <summary>People per pod.</summary>
	[Field(6)]
	public int PodPeople { get; init; }

	/// <summary>Tonnes per pod.</summary>
	[Field(7)]
	public double PodTonnes { get; init; }

	/// <summary>Life-support pods aboard.</summary>
	[Field(8)]
	public int LifeSupportPods { get; init; }

	/// <summary>Pods aboard when this was written.</summary>
	[Field(9)]
	public int PodsAboard { get; init; }

	/// <summary>Where couriers could be found.</summary>
	[Field(10, MaxLength = 16)]
	public CourierTarget[] Couriers { get; init; } = [];
}
