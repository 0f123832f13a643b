using So.Catalog;

namespace So.Sim.Fitting;

/// <summary>
/// The colony's one real hull, at the rung above its rafts (DESIGN.md
/// §52). A colony only ever flew the scrap teardrop beside them; a second
/// hull is made of parts it was already carrying, and the reason to build
/// it is that a workboat runs out of deck before it runs out of work. Its
/// loud starting rung is the same machine's wake, so borrowing it costs
/// the fiction nothing and gives the yard something honest to read.
///
/// <para/>
/// The pair exists because a player skin and an NPC hull are both a
/// <see cref="ShipSkin"/> with a <see cref="models.SkinModel"/> path, and
/// painting one hull's symbols onto the other's art is the cheat
/// <c>skinned_weapon_hardpoints</c> pins against. Fitting and sensors read
/// hull <em>stats</em>, never the skin, so the two may differ freely while
/// the play-only rendering actually being purchased — the rig a bought
/// band is drawn on — has one source and one coordinate system.
/// </para>
/// </summary>
public static class SkinArt
{
	/// <summary>The starter workboat's art.</summary>
	public const string Starter = "bi18_workboat";

	/// <summary>The art a skin's own hull has, defaulting to the hull itself.</summary>
	public static string Of(string hullId) =>
		hullId == HullDef.Starter.Id ? Starter :
		hullId == HullDef.LightCarrier.Id ? "sol_12_light_carrier" :
		HullCatalog.Spec(hullId)?.Model is { Length: > 0 } m ? m : hullId;
}
