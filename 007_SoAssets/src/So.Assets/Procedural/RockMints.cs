/*
 * Declares byte-backed rock shape archetypes and minerals, each numbered from zero in declaration
 * order.
 */
using System.Numerics;
using So.Assets;

namespace So.Assets.Procedural;

public enum RockArchetype : byte
{
    Cratered, Smooth, Angular, ContactBinary, RubblePile, Slab, Spindle, Pitted, Grooved, Cleaved, Trilobe, DrusCrust,
}

public enum RockMineral : byte
{
    Iron, NickelIron, Copper, WaterIce,
}
