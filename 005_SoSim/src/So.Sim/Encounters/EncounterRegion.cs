/*
 * Sixteen encounter region names stored in a byte; Protected is the zero value.
 */
namespace So.Sim.Encounters;

public enum EncounterRegion : byte { Protected, Core, Near, Middle, Deep, Graveyard, Drift, Ice, Gravity, BoundaryReef, Cache, Archive, Abyss, Wilds, Hushed, Crime }
