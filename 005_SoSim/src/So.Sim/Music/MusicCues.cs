using System;
using System.Collections.Generic;
using System.Linq;
using So.Sim.Encounters;
using So.Sim.History;
using So.Sim.World;

namespace So.Sim.Music;

// Every choice below is deterministic, so any client agrees.

// A song's recorded home: the place and system it is set in, the site kinds it is known by, and how the spot is labelled.
public sealed record SongHome(string Place = null, string System = null, IReadOnlyList<SiteKind> SiteKinds = null,
    string DeadSite = null, string Moment = null, bool Guarded = false, int Census = 0,
    bool StandIn = false,
    string Label = "",
    string Event = null,
    string Arrive = null);

public static class MusicCues
{
    public const string SiegeWindow = "siege_window";
    public const string CapitalInbound = "capital_inbound";
    public const string AfterTheFire = "after_the_fire";
    public const string SpringTide = "spring_tide";
    public const string ThreatSix = "threat_six";
    public const string Chase = "chase";

    public const double AfterTheFireCalmSeconds = 60;
    public const double FightCueHoldSeconds = 10 * 60;
    public const int ThreatTier = 6;
    public const string SpringTideSystem = "Tidepool";

    // The salt mixed with the galaxy seed to pick a chapter's Spring Tide day.
    const ulong SpringSalt = 6003388778084258884UL;

    // A cue kind is an index into Names; 0 where no cue is live.
    public static readonly IReadOnlyList<string> Names = [ "", SiegeWindow, CapitalInbound, AfterTheFire, SpringTide, ThreatSix ];
    /// <summary>
    /// Names[0] is an empty placeholder, so kind 0 and any kind outside the list give null, never
    /// an empty string.
    /// </summary>
    public static string NameOf(int kind) => kind <= 0 || kind >= Names.Count ? null : Names[kind];
    public static int KindOf(string name)
    {
        // The search starts at 1, so an empty or unknown name gives 0. Chase is not in Names
        // either, so it also gives 0.
        for (int i = 1; i < Names.Count; i++) if (Names[i] == name) return i;
        return 0;
    }

    public static bool IsFight(string name) => name is SiegeWindow or CapitalInbound;

    public static bool IsCalm(string tag) => tag is AfterTheFire or SpringTide or ThreatSix;

    // The chapter whose Spring Tide day contains this time, if any.
    public static int? SpringTideAt(Galaxy galaxy, long unix)
    {
        int chapter = Chapters.Of(unix);
        // A result of 0 or below means the time is in no chapter, so no Spring Tide can be live.
        if (chapter <= 0) return null;
        var (day, _) = SpringTideDay(galaxy, chapter);
        // The day is half-open: its first second counts and the second 86,400 later does not.
        return unix < day || unix >= day + 86_400 ? null : chapter;
    }

    // A chapter's day inside its own span, picked by mixing the galaxy seed with the chapter.
    public static (long, long) SpringTideDay(Galaxy galaxy, int chapter)
    {
        (long start, long end) = Chapters.Span(chapter);
        // A span shorter than one day would give 0 here and make the modulo below divide by zero.
        // With a 10-day span the offset lands on days 0 to 9.
        long days = Math.Max(1, (end - start) / 86_400);
        long day = start + (long)(SplitMix.Mix(galaxy.Seed ^ SpringSalt, (ulong)chapter) % (ulong)days) * 86_400;
        return (day, day + 86_400);
    }
}
