using So.Sim.Survey;

namespace So.ClientCore;

/// <summary>What one remote ship tells the sensors, already made safe to show. <c>-1</c> and an
/// empty set are this type's own "withheld" for things the earned layers do not reveal.</summary>
public readonly record struct ContactMarks(
	bool Hostile,
	bool Friendly,
	int SizeClass,
	int Brightness,
	ContactRoles Roles,
	bool Threat)
{
	/// <summary>Nothing earned: no colour, no outline, no threat, nothing sensed about it.</summary>
	public static ContactMarks Plain { get; } = new(false, false, -1, 0, ContactRoles.None, false);
}
