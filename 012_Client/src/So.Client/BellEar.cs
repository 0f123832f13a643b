using System;
using System.Collections.Generic;
using System.Linq;
using So.Contracts;
using So.Sim.Logistics;

namespace So.Client;

/// <summary>
/// The bell at your ear. Fed the current job board every tick, it finds the late-bell job and reports
/// how many ticks and whether a strike fall in the span since the last call. It only watches: the
/// memory is wiped once the job is gone or points at another system, and re-anchored on the job's
/// own progress when that has moved further than Slack from what it heard.
/// </summary>
internal sealed class BellEar
{
	public const double Slack = 15d;

	private double? _heard;

	public (int ticks, bool strikes) Step(IEnumerable<JobInfo> jobs, uint system, double dt)
	{
		// Only step 7 of the "bell_rings_late" branch is watched; any other job clears the memory
		// below.
		JobInfo firstMile = jobs.FirstOrDefault(j => StoryLines.ParseBranch(j.Id) is { } p
			&& p.Item1 == "bell_rings_late" && p.Item2 == 7);
		if (firstMile is null || firstMile.TargetSystem != system)
		{
			_heard = null;
			return (0, false);
		}
		// A first sighting, or drift past Slack, re-anchors silently: heard 100 against progress
		// 120 differs by 20, so it re-anchors and reports nothing.
		if (_heard is not { } heard || Math.Abs(heard - firstMile.Progress) > Slack)
		{
			_heard = firstMile.Progress;
			return (0, false);
		}
		// Advances on its own memory by dt rather than reading progress each tick.
		double now = heard + dt;
		_heard = now;
		return (Bell.TicksBetween(heard, now), Bell.StrikesBetween(heard, now));
	}
}
