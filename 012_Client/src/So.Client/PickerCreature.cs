using So.Sim.Creatures;

namespace So.Client;

/// <summary>
/// One creature as the picker lists it: its species, name, detail line and behaviour.
/// </summary>
internal sealed record PickerCreature(FaunaSpecies Species, string Name, string Detail, string Behaviour);
