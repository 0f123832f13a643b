namespace So.ClientCore;

/// <summary>A rock lost part of itself at this range: the roar's three cones, or a
/// fracture toss's one. The view draws the cracks; the sound answers.</summary>
public readonly record struct RockChipped(So.Sim.Net.AsteroidView Rock, double ShareLost, bool Fractured);
