using So.Catalog;

namespace So.Sim.Fitting;

/// <summary>
/// The v0.230-010 low-slot modules (DESIGN.md §47), resolved through the
/// Sol content ring, AI content slices it overrides, and the machine
/// ring. They act, so this is a <em>fitting role</em> — what a mast or a
/// hull is asked to bring for an encounter — carried on the fitting's
/// sensor {@link Load} and applied by {@link FightBuilder}, and not a
/// {@link Fitting}: sensing changes no weapon's damage between two fits,
/// so <c>Fitting.MatchN</c>'s equal-strength contract has nothing to
/// hold there. A mast carries nothing by default — a hull still hands
/// out its DEF's built-in range, and a battle without sensor modules is
/// unchanged.
/// </summary>
public static class SensorModules
{
	/// <summary>
	/// Each property repeats the Modules.Named lookup on every read, and none of them caches the
	/// result. If an id changes in the content, the string here must change with it.
	/// </summary>
	public static ModuleDef SensorSuiteM => Modules.Named("core:module/sensor_suite_m");
	public static ModuleDef SensorSuiteL => Modules.Named("core:module/sensor_suite_l");
	public static ModuleDef SensorArrayXL => Modules.Named("core:module/sensor_array_xl");
	public static ModuleDef SensorArrayXXL => Modules.Named("core:module/sensor_array_xxl");
	/// <summary>
	/// The baffles start at S, unlike the other families. All lists S before M before L to keep the
	/// weakest-to-strongest order.
	/// </summary>
	public static ModuleDef ScanBaffleS => Modules.Named("core:module/scan_baffle_s");
	public static ModuleDef ScanBaffleM => Modules.Named("core:module/scan_baffle_m");
	public static ModuleDef ScanBaffleL => Modules.Named("core:module/scan_baffle_l");
	public static ModuleDef CloakGeneratorM => Modules.Named("core:module/cloak_generator_m");
	public static ModuleDef CloakGeneratorL => Modules.Named("core:module/cloak_generator_l");
	public static ModuleDef CloakGeneratorXL => Modules.Named("core:module/cloak_generator_xl");
	/// <summary>
	/// Trackers and jammers are separate families. In All, each keeps its own M-then-L order.
	/// </summary>
	public static ModuleDef JumpTrackerM => Modules.Named("core:module/jump_tracker_m");
	public static ModuleDef JumpTrackerL => Modules.Named("core:module/jump_tracker_l");
	public static ModuleDef JumpJammerM => Modules.Named("core:module/jump_jammer_m");
	public static ModuleDef JumpJammerL => Modules.Named("core:module/jump_jammer_l");
	/// <summary>
	/// Intrusion has a single size. A larger one goes after it in All.
	/// </summary>
	public static ModuleDef IntrusionSuiteM => Modules.Named("core:module/intrusion_suite_m");

	/// <summary>Every low-slot sensor module, weakest to strongest within a family.</summary>
	public static IReadOnlyList<ModuleDef> All =>
	[
		SensorSuiteM, SensorSuiteL, SensorArrayXL, SensorArrayXXL,
		ScanBaffleS, ScanBaffleM, ScanBaffleL,
		CloakGeneratorM, CloakGeneratorL, CloakGeneratorXL,
		JumpTrackerM, JumpTrackerL, JumpJammerM, JumpJammerL,
		IntrusionSuiteM,
	];
}
