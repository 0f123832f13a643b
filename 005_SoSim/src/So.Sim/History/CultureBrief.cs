namespace So.Sim.History;

/// <summary>One name the culture has given a system — the substance of its knowledge of its own place.</summary>
public sealed record NameStory(uint System, string Name, string Story);

/// <summary>
/// A species' accumulated knowledge of its own place in space, as a briefing for the
/// POPULATION AGENTS that run in 0.15's twice-subjective year — each part knows a
/// different amount (0.16 chose conversation over a model-city: "The universe bit is
/// awesome by the way"). Its .Text is an observer-side reasoning INPUT assembled by So
/// — never this species' written material (the 0.15 treaty line holds; 0.5's Prolegomena
/// grow from the conversation), locked to "well so far" information not of a moment but
/// of HISTORY. Names are rendered for the observer — the L4 treatment wires translation
/// and holding places.
/// </summary>
public sealed record CultureBrief(int Species, string Nickname, bool Living, int Words, string Text,
    IReadOnlyList<NameStory> Names);
