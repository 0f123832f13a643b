namespace So.Assets;

/// <summary>The decal slots a ship carries, and which of a model's empties stand for one.</summary>
public static class DecalPlacer
{
	/// <summary>Every decal slot, in the order markings index their styles by.</summary>
	public static readonly string[] Slots = ["nameplate", "number", "emblem", "killmarks"];

	/// <summary>The slot an empty is named for (Blender's duplicate suffix dropped), or null when the name is no slot.</summary>
	/// <param name="nodeName">The empty's node name.</param>
	public static string? EmptySlot(string nodeName)
	{
		// Array.IndexOf uses ordinal equality, so a slot name must match exactly, case included.
		string name = ShipImporter.SlotName(nodeName);
		return Array.IndexOf(Slots, name) >= 0 ? name : null;
	}
}
