namespace So.UI;

/// <summary>
/// A `DrawList`.Text record: the text + its ink rect in interface points + the covering clip rect (the enclosing container's inner area) at draw
/// time. Reference: ui_drawlist.py.
/// </summary>
public readonly record struct DrawnText(string Text, UiRect Rect, UiRect? Clip);
