using System.Globalization;
using So.Sim.Fitting;
using So.Sim.History;

namespace So.Sim.Economy;

/// <summary>
/// A COLONY-BUILT SPECIALTY MODULE: a plain module whose standout field is
/// boosted by a small fraction. The id is the plain id, the marker ~, a
/// three-letter stat code and the boost in hundredths of a percent
/// (at most 5%). The name carries the readable boost.
/// </summary>
public static class SpecialtyBuilds {
	/// <summary>
	/// The marker separates the plain id from the stat code and boost, so a plain module id must
	/// never contain it.
	/// </summary>
	public const char Mark = '~';

	private const double MaxBoost = 0.05;

	private static ModuleDef IfPositive(ModuleDef module, double have, Func<ModuleDef> change) {
		if (!(have > 0)) return null;
		return change();
	}

	public static IEnumerable<string> StatTexts => Stats.Select(s => s.Text);

	private static Stat StatOf(string text) => Stats.FirstOrDefault(s => s.Text == text);

	/// <summary>
	/// The id a colony builds for <paramref name="module"/>: the first of the
	/// people's specialties whose stat the module carries, or the plain id.
	/// </summary>
	public static string IdFor(ModuleDef module, HistorySpecies people) {
		// An id that already carries the marker is returned unchanged, so a specialty is never
		// boosted a second time.
		if (people == null || module.Id.Contains(Mark)) return module.Id;
		foreach (HistorySpecialty specialty in people.Specialties) {
			Stat stat = StatOf(specialty.Standout);
			// The 0.01 boost is only a probe: Apply returns null when the module lacks the stat.
			if (stat != null && stat.Apply(module, 0.01) != null) {
				// Clamped to 0..5% and kept in hundredths of a percent, e.g. 0.025 becomes 250 and
				// "x" becomes "x~son250". A zero boost moves on to the next specialty.
				int boost = (int)Math.Round(Math.Clamp(specialty.StandoutPct, 0, MaxBoost) * 10000);
				if (boost > 0)
					return module.Id + Mark + stat.Code + boost.ToString(CultureInfo.InvariantCulture);
			}
		}
		return module.Id;
	}

	/// <summary>
	/// Builds the specialty module named by <paramref name="id"/> from its plain
	/// module, or null when the id is not a valid specialty id.
	/// </summary>
	public static ModuleDef Resolve(string id, Func<string, ModuleDef> plain) {
		int at = id.IndexOf(Mark);
		// The marker needs a non-empty plain id before it and a three-letter code after it; an
		// empty boost fails the parse below.
		if (at <= 0 || at + 4 > id.Length) return null;
		ModuleDef baseDef = plain(id.Substring(0, at));
		if (baseDef == null || baseDef.Id.Contains(Mark)) return null;
		string code = id.Substring(at + 1, 3);
		Stat stat = Stats.FirstOrDefault(s => s.Code == code);
		// NumberStyles.None rejects signs and spaces, and the boost must lie in 1..500.
		if (stat == null
			|| !int.TryParse(id.AsSpan(at + 4), NumberStyles.None, CultureInfo.InvariantCulture, out int boost)
			|| boost <= 0 || boost > (int)Math.Round(MaxBoost * 10000))
			return null;
		ModuleDef built = stat.Apply(baseDef, boost / 10000.0);
		if (built == null) return null;
		// BaseId keeps pointing at the root module. A boost of 250 reads "+2.5%".
		return built with {
			Id = id,
			Name = $"{baseDef.Name} (+{boost / 100.0:0.#}% {stat.Label})",
			BaseId = baseDef.BaseId ?? baseDef.Id,
		};
	}

	public static string PlainId(string id) {
		int at = id.IndexOf(Mark);
		if (at <= 0) return id;
		return id.Substring(0, at);
	}

	/// <summary>The largest ratio of any boostable stat, variant over plain.</summary>
	public static double StatRatio(ModuleDef plain, ModuleDef variant) {
		// A plain value of zero or less counts as ratio 1, so a stat the module lacks never
		// becomes the largest.
		static double R(double x, double y) => x > 0 ? y / x : 1;
		return new[] {
			R(plain.DetectionKm, variant.DetectionKm),
			R(plain.SensorFactor, variant.SensorFactor),
			R(plain.Tractor?.PullKn ?? 0, variant.Tractor?.PullKn ?? 0),
			R(plain.Tractor?.Range ?? 0, variant.Tractor?.Range ?? 0),
			R(plain.GridPu, variant.GridPu),
			R(plain.ArmourBoost, variant.ArmourBoost),
			R(plain.HullBoost, variant.HullBoost),
			R(plain.ArmourRegrowth, variant.ArmourRegrowth),
			R(plain.PoolRegrowth, variant.PoolRegrowth),
			R(plain.ShieldRegenBoost, variant.ShieldRegenBoost),
			R(plain.FuelScoop, variant.FuelScoop),
		}.Max();
	}

	/// <summary>
	/// Order matters, because IdFor takes the first match. Codes must stay unique and three letters
	/// long for Resolve.
	/// </summary>
	private static readonly Stat[] Stats = {
		new("sonar sensor range", "son", "sensor range",
			(m, p) => IfPositive(m, m.DetectionKm, () => m with { DetectionKm = m.DetectionKm * (1 + p) })),
		new("sensor clarity", "clr", "sensor clarity",
			(m, p) => IfPositive(m, m.DetectionKm, () => m with { SensorFactor = m.SensorFactor * (1 + p) })),
		new("magnet coil field", "mcf", "magnet pull", (m, p) => {
			TractorStats tractor = m.Tractor;
			if (tractor == null || !(tractor.PullKn > 0)) return null;
			return m with { Tractor = tractor with { PullKn = tractor.PullKn * (1 + p) } };
		}),
		new("magnet strength", "mst", "magnet reach", (m, p) => {
			TractorStats tractor = m.Tractor;
			if (tractor == null || !(tractor.Range > 0)) return null;
			return m with { Tractor = tractor with { Range = tractor.Range * (1 + p) } };
		}),
		new("capacitor output", "cap", "grid output",
			(m, p) => IfPositive(m, m.GridPu, () => m with { GridPu = m.GridPu * (1 + p) })),
		new("armour hardness", "arm", "armour",
			(m, p) => IfPositive(m, m.ArmourBoost, () => m with { ArmourBoost = m.ArmourBoost * (1 + p) })),
		new("plate strength", "pls", "hull strength",
			(m, p) => IfPositive(m, m.HullBoost, () => m with { HullBoost = m.HullBoost * (1 + p) })),
		new("plate armour", "pla", "armour",
			(m, p) => IfPositive(m, m.ArmourBoost, () => m with { ArmourBoost = m.ArmourBoost * (1 + p) })),
		new("repair rate", "rep", "plate regrowth",
			(m, p) => IfPositive(m, m.ArmourRegrowth, () => m with { ArmourRegrowth = m.ArmourRegrowth * (1 + p) })),
		new("hull regrowth", "reg", "hull regrowth",
			(m, p) => IfPositive(m, m.PoolRegrowth, () => m with { PoolRegrowth = m.PoolRegrowth * (1 + p) })),
		new("coolant mass", "col", "shield recharge",
			(m, p) => IfPositive(m, m.ShieldRegenBoost, () => m with { ShieldRegenBoost = m.ShieldRegenBoost * (1 + p) })),
		new("fuel economy", "fue", "fuel intake",
			(m, p) => IfPositive(m, m.FuelScoop, () => m with { FuelScoop = m.FuelScoop * (1 + p) })),
	};

	private sealed record Stat(string Text, string Code, string Label, Func<ModuleDef, double, ModuleDef> Apply);
}
