namespace So.Sim.Mining;

/// <summary>What a ship struck in free flight: the rock, the contact point and the impact speed.</summary>
public readonly record struct RockContact(uint RockId, Vec2 Point, double Speed)
{
/// <summary>
/// A default contact has speed 0 and so counts as untouched. Only a positive impact speed marks a
/// strike.
/// </summary>
public bool Touched => Speed > 0;
}
