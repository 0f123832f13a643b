using So.Sim.World;

namespace So.Sim.Encounters;

/// <summary>One read-only hail choice in the offer.</summary>
public sealed record ChoiceOffer(
    int Index, ChoiceDef Def, EncounterOdds Odds,
    string ChipSkill, int ChipRank, string ChipItem,
    CrewOffer? Crew = null);

/// <summary>A crewmate in the encounter crew panel — KIN or CREW — who
/// lays in odds on this department, flagged by what the stop needs.</summary>
public sealed record CrewOffer(
    string Role, string Band, IReadOnlyList<string> Keys,
    int Points, EncounterOdds OddsWith,
    bool Needed, bool Away);

/// <summary>What taking a hail actually did.</summary>
public sealed record ChoiceOutcome(
    EncounterRefusal Refusal, string Ref = "",
    EncounterResult Result = EncounterResult.None,
    IReadOnlyList<EncounterLine>? Lines = null,
    bool Closed = false, string NextStep = "", bool Awaiting = false)
{
    /// <summary>What the engine says happened — the module's fiction
    /// text, as plain labelled lines.</summary>
    public IReadOnlyList<EncounterLine> Effects => Lines ?? Array.Empty<EncounterLine>();
}
