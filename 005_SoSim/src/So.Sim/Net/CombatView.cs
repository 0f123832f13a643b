namespace So.Sim.Net;

/// <summary>
/// the client's view of a ship's combat status, compact: shield, armour and hull each
/// given as a one-byte share of that ship's own max (the viewer never learns the max
/// itself), the ship's flags, and the combat target id (0 none).
/// </summary>
public readonly record struct CombatView(byte Shield, byte Armour, byte Hull, ShipFlags Flags, uint Target)
{
	/// <summary>
	/// a share of value over max, rounded onto 0..255: 0 for a zero or negative max.
	/// </summary>
	public static byte Share(double value, double max)
	{
		// Without this, a zero max would divide into infinity or NaN.
		if (max <= 0) return 0;
		// Clamp keeps values above max or below 0 inside a byte; e.g. 50 of 100 gives 127.5,
		// rounding to 128.
		return (byte)Math.Clamp(Math.Round(value / max * 255.0), 0.0, 255.0);
	}
}
