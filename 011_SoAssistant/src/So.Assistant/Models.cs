using So.Contracts;

namespace So.Assistant;

/// <summary>What one model call produced, with what it cost whether or not it succeeded.</summary>
/// <param name="Intent">The fully-resolved intent — nested "at the side of" / "the X near the Y" references already flattened into world coordinates and graph ids before this comes out.</param>
public sealed record ModelResult(Intent Intent, ModelOutcome Outcome, long InputTokens = 0, long OutputTokens = 0, string Detail = "");

/// <summary>
/// One proper noun a caller knows about — "Great Attractor", "the Drum", "Sovereign", "Graug",
/// "Rock 216". Kind is what the resolver looks it up against (a system, a body, a fleet) and what
/// narrows resolution when the same name exists in more than one place. An alias the caller was not
/// handed is not guessed at; an utterance can only name things that are actually there.
/// </summary>
public sealed record Alias(string Key, string Kind, string Id, string Name);
