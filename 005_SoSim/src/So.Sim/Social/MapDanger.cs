using System;
using System.Collections.Generic;
using System.Linq;
using So.Sim.Fleet;
using So.Sim.World;

namespace So.Sim.Social;

/// <summary>
/// One pilot's standing as the danger read needs it: the tier they hold with a book, whether they sit
/// in one, and the systems where they travel under protection. <see cref="CivWar"/> marks the books
/// they are at civil war with.
/// </summary>
public sealed record PilotStanding(Func<string, StandingLevel> Level, Func<string, bool> Member, Func<uint, bool> Protected)
{
    /// <summary>
    /// The fallback reader: every book reads as Listed, the pilot is in no book and travels under
    /// protection nowhere.
    /// </summary>
    public static readonly PilotStanding Neutral = new(_ => StandingLevel.Listed, _ => false, _ => false);
    /// <summary>
    /// Defaults to no civil war with any book. It is set with init, so Of and Neutral leave it off
    /// unless a caller adds it.
    /// </summary>
    public Func<string, bool> CivWar { get; init; } = _ => false;

    /// <summary>The reader over one pilot's book — the read every caller needed, written once.</summary>
    public static PilotStanding Of(StandingBook book, Func<uint, bool>? protectedIn = null)
        => new(book.LevelOf, book.IsMember, protectedIn ?? (_ => false));
}

/// <summary>What staying in a system <i>means</i> to one pilot — the "should I be here" everything else was missing.</summary>
public sealed record DangerReading(
    Danger Level,
    string? Book,                        // the book that holds the system
    StandingLevel? Tier,                 // your tier with that book
    string? PirateBook,                  // the pirate book that runs the system, if any
    IReadOnlyList<DangerReason> Reasons, // in the order they were found
    double Security);

/// <summary>Reads who holds a system and how dangerous it is to a given pilot. Static: no instance and no network.</summary>
public static class MapDanger
{
    /// <summary>
    /// Who holds a system: <paramref name="realm"/> when given, else the system's own holder.
    /// <paramref name="peopleBook"/> applies only where no holder or only an independent one stands and
    /// the system lies outside the protected core, and only when it names a known faction.
    /// </summary>
    public static string BookAt(Galaxy g, uint system, Func<uint, string?>? peopleBook = null, string? realm = null)
    {
        // A given realm wins outright, even over a pirate holder or the protected core.
        if (realm != null) return realm;
        var h = Holders.Of(Holders.At(g, system));
        // The people's book is used only outside the protected core and only where the holder is
        // missing, unclaimed or independent. It must name a faction Factions.Find knows. Otherwise
        // the holder's book is returned, which may be null.
        if (peopleBook != null && (h?.Role is null or HolderRole.Unclaimed or HolderRole.Independent)
            && !g.IsProtectedCore(system) && peopleBook(system) is { } book && Factions.Find(book) != null)
            return book;
        return h?.Book;
    }

    /// <summary>The pirate book that runs a system, or null where none does.</summary>
    public static string? PirateBookAt(Galaxy g, uint system)
    {
        // Systems that do not exist and web capitals never have a pirate book.
        if (!g.Exists(system) || g.IsWebCapital(system)) return null;
        if (g.RegionOf(system) != null && g.IsProtectedCore(system)) return null;
        // A pirate holder runs the system even above the security cut. Where it carries no book,
        // the local pirate power's book stands in.
        if (Holders.Of(Holders.At(g, system)) is { IsPirate: true } h) return h.Book ?? PiratePowers.Here(g, system)?.Book;
        // Written negated so a NaN security returns null. The cut sits a hair above 0.85, so a
        // system rounding to exactly 0.85 still counts.
        if (!(RoutePlanner.SecurityOf(g, system) <= 0.850000001)) return null;
        return PiratePowers.Here(g, system)?.Book;
    }

    /// <summary>
    /// What coming through <paramref name="system"/> means to <paramref name="pilot"/>: the worst of
    /// every reason that bears on it, not the first match. Safe only where a protecting claim stands
    /// and no pirates are looking.
    /// </summary>
    public static DangerReading DangerTo(PilotStanding pilot, Galaxy g, uint system, string? book, DangerHazards hazards = DangerHazards.None)
    {
        var reasons = new List<DangerReason>();
        // The reading starts at Caution. It drops to Safe only in the final step, and only when no
        // reason pushed it higher.
        var worst = Danger.Caution;
        void Worse(Danger d, DangerReason why)
        {
            reasons.Add(why);
            if (d > worst) worst = d;
        }
        bool protectedClaim = false, notPair = false;
        var security = RoutePlanner.SecurityOf(g, system);
        bool lowsec = security < 0.4;
        var f = Factions.Find(book);
        var tier = book != null ? pilot.Level(book) : (StandingLevel?)null;
        if (book is not null && !Factions.IsPirateBook(book))
        {
            // The first matching tier decides. Only Trusted and above, or a neutral tier in a
            // lawful protected core, gives a protecting claim.
            if (tier <= StandingLevel.Wanted) Worse(Danger.Hostile, DangerReason.HolderWanted);
            else if (tier == StandingLevel.Barred) Worse(Danger.Hostile, DangerReason.HolderBarred);
            else if (tier == StandingLevel.Unwelcome) Worse(Danger.Dangerous, DangerReason.HolderUnwelcome);
            else if (tier >= StandingLevel.Trusted) { reasons.Add(DangerReason.HolderTrusted); protectedClaim = true; }
            else if (g.IsProtectedCore(system) && f?.Law == true) { protectedClaim = true; reasons.Add(DangerReason.HolderWarned); }
            else reasons.Add(DangerReason.HolderNeutral);
            // War between the holder and any book the pilot sits in.
            if (f != null && f.Wars.Any(pilot.Member)) Worse(Danger.Dangerous, DangerReason.AtWarWithYours);
            // This can add AtWarWithYours a second time, so Reasons may hold duplicates.
            if (pilot.CivWar(book)) Worse(Danger.Hostile, DangerReason.AtWarWithYours);
        }
        var pirateBook = PirateBookAt(g, system);
        // Held by a pirate: the book in charge is a pirate one, or the system's own holder is.
        var heldByPirate = Factions.IsPirateBook(book) || Holders.IsPirate(Holders.At(g, system));
        if (pirateBook != null)
        {
            // Being wanted by the pirates outranks every friendly or protected case below.
            if (pilot.Level(pirateBook) <= StandingLevel.Wanted) Worse(Danger.Hostile, DangerReason.WantedByPirates);
            else if (Factions.PirateFriend(pilot.Level, pilot.Member, pirateBook))
            {
                reasons.Add(DangerReason.PiratesFriendly);
                // Friendly pirates protect only where they, or a pirate holder, actually hold the
                // system.
                if (heldByPirate) protectedClaim = true;
            }
            else if (pilot.Protected(system)) { reasons.Add(DangerReason.PiratesWardTravel); if (heldByPirate) protectedClaim = true; }
            else if (heldByPirate) Worse(Danger.Dangerous, DangerReason.PirateSpace);
            else if (lowsec) Worse(Danger.Dangerous, DangerReason.LowSecurity);
            else { reasons.Add(DangerReason.PiratesLooking); if (!g.IsProtectedCore(system)) notPair = true; }
        }
        else if (lowsec) Worse(Danger.Dangerous, DangerReason.LowSecurity);
        if (g.StarOf(system) == StarClass.BlackHole) Worse(Danger.Dangerous, DangerReason.BlackHole);
        // Sovereign space is Dangerous, and Hostile where a warning has been raised over it.
        if (hazards.HasFlag(DangerHazards.Sovereign)) Worse(hazards.HasFlag(DangerHazards.SovereignWarned) ? Danger.Hostile : Danger.Dangerous, DangerReason.Sovereign);
        // Any reason above Caution sets the level. Otherwise Safe needs a protecting claim and no
        // pirates looking outside the core. A Trusted holder with pirates looking in open space
        // therefore still reads Caution.
        return new DangerReading(worst > Danger.Caution ? worst : (protectedClaim && !notPair ? Danger.Safe : Danger.Caution), book, tier, pirateBook, reasons, security);
    }
}
