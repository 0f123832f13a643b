namespace So.ClientCore.Tutorial;

/// Something the lesson asks of the colony.
public readonly record struct TutorialColonyCommand(string Kind, string Item = null, bool On = true);
