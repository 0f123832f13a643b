using So.Sim.Fitting;

namespace So.Sim.Economy;

/// <summary>
/// Tuning for starter ore: the price multiplier's base and per-cluster
/// values, the selling window, how long a mining tag lasts, and the highest
/// hull tier it applies to.
/// </summary>
public sealed record StarterOreSpec {
	public double BaseMult { get; init; } = 1.5;
	public double PerCluster { get; init; } = 0.944;
	public double WindowHours { get; init; } = 2;
	public double TagHours { get; init; } = 24;
	public int MaxHullTier { get; init; } = 1;
}

public static class StarterOre {
	/// <summary>
	/// Depth factor for a sale: the larger of the base and the per-cluster
	/// multiplier over Protected Core content, blended by the tagged share.
	/// 1.0 when nothing is tagged.
	/// </summary>
	public static double Depth(EconomyCatalog catalog, int clusters, double taggedShare) {
		StarterOreSpec spec = catalog.StarterOre;
		if (taggedShare <= 0 || catalog.ProtectedCoreQh <= 0) return 1;
		// Clusters below 1 count as 1. With the defaults, 3 clusters and ProtectedCoreQh 2, the
		// result is max(1.5, 2.832) / 2 = 1.416.
		double mult = Math.Max(spec.BaseMult, spec.PerCluster * Math.Max(1, clusters)) / catalog.ProtectedCoreQh;
		// Only the tagged share is repriced: share 0.5 with mult 1.416 gives 1.208.
		return 1 + (mult - 1) * Math.Clamp(taggedShare, 0, 1);
	}
}

/// <summary>Tracks how much of a ship's hold was mined as starter ore.</summary>
public sealed class StarterOreTag {
	public uint Ship { get; private set; }
	public double Tonnes { get; private set; }
	public long Since { get; private set; }
	public double HoldAt { get; private set; }

	public void Mined(uint ship, double gained, double holdNow, long tick) {
		if (gained <= 0) return;
		// The tag restarts when the ship changes, the tag is empty, or the hold changed by
		// anything other than this mining since the last record.
		if (ship != Ship || Math.Abs(holdNow - gained - HoldAt) > 1e-6 || Tonnes <= 0) {
			Ship = ship;
			Tonnes = 0;
			Since = tick;
		}
		Tonnes += gained;
		HoldAt = holdNow;
	}

	public double Valid(uint ship, double holdNow, long tick, long tagTicks) {
		// Any other hold change, a different ship or expiry voids the tag for good.
		if (ship != Ship || Tonnes <= 0 || tick - Since > tagTicks || Math.Abs(holdNow - HoldAt) > 1e-6) {
			Tonnes = 0;
			return 0;
		}
		return Math.Min(Tonnes, holdNow);
	}

	public void Sold(double tonnes, double holdNow) {
		Tonnes = Math.Max(0, Tonnes - tonnes);
		HoldAt = holdNow;
	}
}

/// <summary>Recent starter-ore sales per body and line, by selling cluster.</summary>
public sealed class StarterOreBook {
	private readonly Dictionary<(uint System, uint Body, int Line), List<(Guid Cluster, long Tick)>> _lines = new();

	public int Clusters(uint system, uint body, int line, Guid seller, long tick, long windowTicks) {
		if (!_lines.TryGetValue((system, body, line), out var sales)) return 1;
		sales.RemoveAll(e => tick - e.Tick > windowTicks);
		// The seller counts as one cluster, and each other cluster with a sale inside the window
		// adds one.
		int count = 1;
		foreach (var sale in sales)
			if (sale.Cluster != seller) count++;
		return count;
	}

	public void Sold(uint system, uint body, int line, Guid cluster, long tick, long windowTicks) {
		if (!_lines.TryGetValue((system, body, line), out var sales))
			_lines[(system, body, line)] = sales = new List<(Guid Cluster, long Tick)>();
		// Each cluster keeps at most one entry, so a repeat sale only refreshes its tick.
		sales.RemoveAll(e => e.Cluster == cluster || tick - e.Tick > windowTicks);
		sales.Add((cluster, tick));
	}

	public static Guid ClusterOf(DemandKeys who) {
		// Network takes precedence, then install, then account.
		if (who.Network != Guid.Empty) return who.Network;
		if (who.Install != Guid.Empty) return who.Install;
		return who.Account;
	}
}
