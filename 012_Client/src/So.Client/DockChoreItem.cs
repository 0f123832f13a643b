namespace So.Client;

/// <summary>One thing the station can do on arrival, with what it costs or brings.</summary>
internal readonly record struct DockChoreItem(DockChore Kind, long Amount);
