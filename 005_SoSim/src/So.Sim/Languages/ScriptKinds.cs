namespace So.Sim.Languages;

// The stroke vocabulary a writing system draws with.
public enum StrokeStyle { Angular, Curved, Looped, Notched }

/// <summary>
/// This enum is int-backed; Alphabet is 0, the default for an unset system.
/// </summary>
public enum ScriptSystem { Alphabet, Syllabary, Logographic, Signal }
