namespace So.Sim.Survey;

/// <summary>A shelter site's size, smallest first (<see cref="Shelters.SizeOf"/> rolls it).</summary>
public enum ShelterSize { Small, Medium, Large }
