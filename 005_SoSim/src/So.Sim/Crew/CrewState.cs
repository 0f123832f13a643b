/*
 * Lowercase string constants for a character's state. Because they are const, each value is copied
 * into the code that uses it, so changing one means rebuilding every dependent assembly.
 */
namespace So.Sim.Crew;

// Character state strings.
public static class CrewState {
    public const string Aboard = "aboard";
    public const string Ashore = "ashore";
    public const string Waiting = "waiting";
    public const string Pod = "pod";
    public const string Taken = "taken";
    public const string Dead = "dead";
    public const string Cloning = "cloning";
    public const string Training = "training";
}
