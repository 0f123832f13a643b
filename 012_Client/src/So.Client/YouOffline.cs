namespace So.Client;

/// <summary>One line of a contract's read-only board.</summary>
/// <param name="Key">Marker key.</param>
/// <param name="Label">Short marker label.</param>
/// <param name="Text">Read-only progress line.</param>
/// <param name="Where">Where the marker is.</param>
/// <param name="State">Marker state.</param>
/// <param name="Done">Completion flag.</param>
/// <param name="Now">Current flag.</param>
internal readonly record struct YouBoardLine(
    string Key, string Label, string Text, string Where, string State, bool Done, bool Now);
