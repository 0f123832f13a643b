/*
 * Holds a hull, layout and skill effects as a plan that rebuilds a fit on each use for appraisal
 * and gunnery.
 */
using System.Collections.Generic;

namespace So.Sim.Balance;

public sealed record FitPlan(
	So.Sim.Fitting.HullDef Hull,
	Archetype Archetype,
	SkillLevel Level,
	IReadOnlyList<So.Sim.Fitting.LayoutEntry> Entries,
	So.Sim.Skills.SkillEffects Effects,
	double JumpCut,
	int CombatJumps,
	string? Unmet,
	string Refused)
{
	public bool Valid => Unmet == null && Refused.Length == 0;

	/// <summary>
	/// Every call builds a new fit, so Appraisal and Guns each build their own.
	/// </summary>
	public So.Sim.Fitting.Fit NewFit() => So.Sim.Fitting.Fit.Create(Hull, Entries).WithSkills(Effects);

	public long Appraisal => So.Sim.Fleet.Shipyards.Appraisal(NewFit());

	public string Label => Archetype.ToString();

	/// <summary>The gunnery the plan's fit fires with.</summary>
	public So.Sim.Combat.Gunnery Guns => So.Sim.Combat.Gunnery.Of(NewFit());
}
