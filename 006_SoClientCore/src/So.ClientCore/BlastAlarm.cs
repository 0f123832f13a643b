namespace So.ClientCore;

/// <summary>The Blast panel's loudest line, as a VALUE: the UI maps it to its own
/// colour and sound. Red: your shot would hit a ship; Amber: a friendly is in
/// range or a ship is close to the rock</summary>
public enum BlastAlarm { None, Amber, Red }
