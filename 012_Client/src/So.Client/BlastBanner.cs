using System;
using System.Collections.Generic;
using So.ClientCore;
using So.UI;

namespace So.Client;

/// <summary>
/// The banner's wording, one line at a time, each line with its own colour.
/// </summary>
internal readonly record struct BlastLine(string Text, BlastTone Tone, bool Headline = false);

/// <summary>
/// One built banner: its lines in display order, the loudest alarm, and whether to show the law
/// mark.
/// </summary>
internal sealed record BlastBanner(IReadOnlyList<BlastLine> Lines, BlastAlarm Alarm, bool LawMark)
{
	/// <summary>
	/// What each tone looks like, in one place.
	/// </summary>
	public static uint Colour(BlastTone tone) => tone switch
	{
		BlastTone.Danger => Theme.Hostile,
		BlastTone.Warning => Theme.Warning,
		BlastTone.Good => Theme.Good,
		_ => Theme.Text,
	};

	/// <summary>
	/// The banner's wording and its loudest alarm, built in one pure place (no drawing). In a
	/// protected ring only the offline notice shows; otherwise the mode leads, followed by the line
	/// of fire, a friendly in range, a ship near the rock and ordinary rockets; a hit comes last.
	/// </summary>
	public static BlastBanner? Build(
		string? mode, bool ring,
		BlastWarnings w, bool holding, bool ordinaryRockets,
		bool? law,
		(string text, BlastTone tone)? hit)
	{
		var lines = new List<BlastLine>();
		if (ring)
		{
			lines.Add(new(Loc.T("Weapons offline in protected space: use the mining laser."),
				BlastTone.Warning, Headline: true));
		}
		else if (mode is not null)
		{
		if (w.InLine is { } inLine)
		{
			lines.Add(new(Loc.F("SHIP IN LINE OF FIRE: {0}", inLine), BlastTone.Danger, Headline: true));
			if (law == true)
			{
				lines.Add(new(Loc.T("Law space: a hit on a ship makes you Wanted."), BlastTone.Warning));
			}
			if (holding)
			{
				lines.Add(new(Loc.T("Holding fire: a ship is in the line of fire."), BlastTone.Danger));
			}
		}
		if (w.FriendlyInRange is { } fr)
		{
			lines.Add(new(Loc.F("Friendly in range: {0}", fr), BlastTone.Warning,
				Headline: lines.Count == 0));
		}
		// A ship already named as in the line of fire or as the friendly in range is not listed
		// again as near the rock.
		if (w.NearName is { } near && near != w.InLine && near != w.FriendlyInRange)
		{
			lines.Add(new(Loc.F("Ship near rock: {0}, {1} m",
				near, Math.Round(w.NearMetres)), BlastTone.Warning));
		}
		if (ordinaryRockets)
		{
			lines.Add(new(Loc.T("Ordinary rockets loaded: their blast reaches 60 m."), BlastTone.Warning));
		}
		// The mode leads, above every warning
		lines.Insert(0, new(mode, BlastTone.Info, Headline: lines.Count == 0));
		}
		if (hit is { } endTally)
		{
			lines.Add(new(endTally.text, endTally.tone, Headline: lines.Count == 0));
		}
		// Null when there is nothing to show: not in a ring, no mode and no hit.
		if (lines.Count == 0)
		{
			return null;
		}
		// A protected ring is always amber and no mode is always none; only with a mode do the
		// warnings pick the alarm.
		var alarm = ring ? BlastAlarm.Amber : mode is null ? BlastAlarm.None : w.Alarm;
		// A hit in the status tone raises the alarm whatever the warnings said
		if (hit is { tone: BlastTone.Danger })
		{
			alarm = BlastAlarm.Red;
		}
		// The mark needs law known to be false; a null law never sets it.
		bool lawMark = law == false && w.InLine is not null;
		return new BlastBanner(lines, alarm, lawMark);
	}
}
