using So.Catalog;

namespace So.Sim.Economy;

/// <summary>One account's share of a market line, in tonnes.</summary>
public readonly record struct MarketShare(Guid Account, int Line, double Tonnes);

/// <summary>A module's named throughput shortfall.</summary>
public readonly record struct MakerShortfall(string Module, double Units);

public readonly record struct DemandKeys(Guid Account, Guid Install = default,
												 Guid Network = default)
{
	/// <summary>
	/// A bare Guid converts to account-only keys, leaving Install and Network at their defaults.
	/// </summary>
	public static implicit operator DemandKeys(Guid account) => new(account);
}

public sealed class PriceBook
{
	public readonly record struct Point(long Hour, double Bid, double Ask, double Volume);
	readonly Dictionary<(uint system, uint body, string commodity), List<Point>> _points = new();
	readonly HashSet<(uint system, uint body, string commodity, long hour)> _dirty = new();

	public void Record(uint system, uint body, string commodity, long hour,
										double bid, double ask, double volume)
	{
		var key = (system, body, commodity);
		if (!_points.TryGetValue(key, out var list)) _points[key] = list = new List<Point>();
		if (list.Count > 0 && list[^1].Hour == hour)
		{
			// The hour re-reconciled: refresh its price, accumulate its volume.
			var p = list[^1];
			// A negative bid or ask means no new price, so the previous one is kept. Appended
			// points clamp it to zero instead.
			list[^1] = new Point(hour,
														bid >= 0 ? bid : p.Bid,
														ask >= 0 ? ask : p.Ask,
														p.Volume + volume);
		}
		else if (list.Count == 0 || list[^1].Hour < hour)
		{
			// Strictly later hour: append.
			list.Add(new Point(hour, Math.Max(0, bid), Math.Max(0, ask), volume));
		}
		// else: a stale reconciliation of an earlier hour is ignored.
		else return;
		while (list.Count > 0 && list[0].Hour < hour - 720) list.RemoveAt(0);
		// This prunes to the 30-day window measured from the recorded hour. For example, recording
		// hour 1000 drops points before hour 280.
		_dirty.Add((system, body, commodity, hour));
	}

	/// <summary>
	/// Record one sample from saved history: appended only if strictly later
	/// than the line's last point.
	/// </summary>
	public void Load(uint system, uint body, string commodity, Point p)
	{
		var key = (system, body, commodity);
		if (!_points.TryGetValue(key, out var list)) _points[key] = list = new List<Point>();
		// Out-of-order samples are ignored so the list stays sorted. Loading neither prunes nor
		// marks anything dirty.
		if (list.Count == 0 || list[^1].Hour < p.Hour) list.Add(p);
	}

	/// <summary>Number of commodity lines in the book.</summary>
	public int Lines => _points.Count;
	public int Count => _points.Values.Sum(l => l.Count);

	public void MergeSaved(PriceBook saved)
	{
		foreach (var (key, theirs) in saved._points)
		{
			if (!_points.TryGetValue(key, out var mine) || mine.Count == 0)
			{ _points[key] = theirs; continue; }
			var first = mine[0].Hour;
			// Saved history strictly EARLIER than our window only; saved points
			// at-or-after our first hour are left out.
			var i = theirs.FindIndex(p => p.Hour >= first);
			mine.InsertRange(0, i < 0 ? theirs : theirs.GetRange(0, i));
		}
		saved._points.Clear();
	}

	// Display — finer near, coarser far. Buckets: full 48h (hourly), mid
	// 48h–7d (6-hour), beyond 7d (daily), beyond the 30d horizon: gone. Existing
	// points are NEVER re-sampled — each hour falls in exactly one bucket as the
	// horizon advances, so thinning is stable and idempotent: what survives is
	// each bucket's LAST point, with the volume summed across its members.
	static (int Tier, long Bucket) BucketOf(long hour, long nowHour)
	{
		var age = nowHour - hour;
		if (age <= HourlyHours) return (0, hour);          // full: hourly buckets
		if (age <= SixHourlyHours) return (1, hour / 6);   // mid: 6h buckets
		return (2, hour / 24);                             // coarse: daily buckets
	}

	/// <summary>The 30-day horizon — nothing older survives.</summary>
	public const int MaxDays = 30;
	public const int HourlyHours = 48;
	public const int SixHourlyHours = 168;

	public int Thin(long nowHour, List<(uint, uint, string, long)>? removed = null)
	{
		var dropped = 0;
		var horizon = nowHour - MaxDays * 24;
		foreach (var ((system, body, commodity), list) in _points)
		{
			if (list.Count == 0) continue;
			// If even the oldest point is within 48 hours, nothing on the line can fold or expire.
			if (list[0].Hour >= nowHour - HourlyHours) continue;
			var keep = 0;
			for (var i = 0; i < list.Count; i++)
			{
				var p = list[i];
				var expired = p.Hour < horizon;
				// a point followed by another of ITS bucket is folded into that one
				if (!expired && nowHour - p.Hour > HourlyHours && i + 1 < list.Count)
				{
					var next = list[i + 1];
					// The tuple includes the tier, so two points merge only when both the tier and
					// the bucket match. For example, with nowHour 200, hours 97 and 101 both fall
					// in tier 1, bucket 16.
					if (BucketOf(next.Hour, nowHour) == BucketOf(p.Hour, nowHour))
					{
						expired = true;
						// Folding carries the dropped point's volume forward and marks the
						// survivor dirty, so persistence rewrites the summed volume.
						if (p.Volume > 0) { list[i + 1] = list[i + 1] with { Volume = list[i + 1].Volume + p.Volume }; _dirty.Add((system, body, commodity, list[i + 1].Hour)); }
						removed?.Add((system, body, commodity, p.Hour));
					}
				}
				if (expired) { dropped++; continue; }
				// Survivors are compacted in place, keeping their hour order, and the tail is cut
				// afterwards.
				list[keep++] = p;
			}
			if (keep < list.Count) list.RemoveRange(keep, list.Count - keep);
		}
		return dropped;
	}

	public IReadOnlyList<Point> Points(uint system, uint body, string commodity, long fromHour)
		=> _points.TryGetValue((system, body, commodity), out var list)
			? list.Where(p => p.Hour >= fromHour).ToArray()
			: Array.Empty<Point>();

	/// <summary>
	/// The point sampled at or BEFORE the hour, within the 30-day horizon only;
	/// beyond it, null.
	/// </summary>
	public System.Nullable<Point> At(uint system, uint body, string commodity, long hour)
	{
		if (!_points.TryGetValue((system, body, commodity), out var list))
			return null;
		for (var i = list.Count - 1; i >= 0; i--)
		{
			if (list[i].Hour > hour) continue;
			// Lists are kept in ascending hour order, so the first match scanning backward is the
			// latest point at or before the hour.
			return list[i].Hour < hour - 720 ? null : list[i];
		}
		return null;
	}

	// Persistence drains the changed points once per snapshot interval.
	public IReadOnlyList<(uint system, uint body, string commodity, Point point)> TakeDirty()
	{
		var changes = new List<(uint, uint, string, Point)>();
		foreach (var (system, body, commodity, hour) in _dirty)
			if (_points.TryGetValue((system, body, commodity), out var l)
				&& l.FirstOrDefault(p => p.Hour == hour) is { Hour: > 0 } p)
				changes.Add((system, body, commodity, p));
		_dirty.Clear();
		return changes;
	}
}

/// <summary>One event's price and stock factors this hour.</summary>
public readonly record struct EventFactor(double Ask, double Bid, double Stock,
													bool Crisis = false, bool Need = false)
{
	public static readonly EventFactor None = new(1, 1, 1);

	/// <summary>The larger factor when both raise, else the smaller.</summary>
	public double Share => Ask >= 1 && Bid >= 1 ? Math.Max(Ask, Bid) : Math.Min(Ask, Bid);

	/// <summary>Both factors move the same way, or are equal.</summary>
	public static bool NeedShaped(double ask, double bid) =>
		(ask > 1 && bid > 1) || (ask < 1 && bid < 1) || ask == bid;
}
