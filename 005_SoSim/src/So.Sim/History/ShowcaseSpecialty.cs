/*
 * Holds a showcase's specialty as init-only text fields that each default to empty, with no
 * behavior of its own.
 */
namespace So.Sim.History;

public sealed class ShowcaseSpecialty
{
    public string Name { get; init; } = "";

    public string Gloss { get; init; } = "";

    /// <summary>optional_export_slot or utility_tail_or_muzzle.</summary>
    public string Slot { get; init; } = "";

    public string Formation { get; init; } = "";

    /// <summary>One short phrase.</summary>
    public string Standout { get; init; } = "";
}
