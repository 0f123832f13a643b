using System.Text;
using So.Contracts;
using So.Sim.Skills;
using So.UI;

namespace So.Client;

/// <summary>
/// Turns a refused command back into a sentence a player can read. The reason
/// arrives as a code plus the parameters the receipt carries.
/// </summary>
public static class ReasonText
{
    /// <summary>Same words <see cref="Of(ReasonCode, IReadOnlyList{string})"/> gives, read off the receipt.</summary>
    public static string Of(CommandReceipt r) => Of(r.Reason, r.ReasonParams);

    /// <summary>
    /// The sentence for a refusal. <paramref name="p"/> holds the parameters the
    /// server sent with it (skill ids for skill refusals); an OK reason gives an
    /// empty string. Codes without a sentence of their own are spelled out
    /// from their name.
    /// </summary>
    public static string Of(ReasonCode code, IReadOnlyList<string> p = null)
    {
        p ??= [];
        switch (code)
        {
            case ReasonCode.None:
                return "";
            case ReasonCode.SkillTooLow:
            case ReasonCode.NeedsSkill:
            case ReasonCode.MissingSkill:
                string skill = Skill(p);
                return skill.Length > 0 ? Loc.F("Needs {0}.", skill)
                    : code == ReasonCode.SkillTooLow
                        ? Loc.T("You have not learned to do that yet.")
                        : Loc.T("You need a skill you have not learned for that.");
            case ReasonCode.StandingTooLow:
                return First(Loc.T("Your standing with them is too low."));
            case ReasonCode.GrammarTooLow:
            case ReasonCode.LanguageTooLow:
                return First(Loc.T("You do not understand their language well enough yet."));
            case ReasonCode.Invalid: return First(Loc.T("That cannot be done."));
            case ReasonCode.Denied: return Loc.T("That cannot be done.");
            case ReasonCode.RateLimited: return Loc.T("Too fast: wait a moment and try again.");
            case ReasonCode.ServiceDisabled: return Loc.T("That is switched off on the server for now.");
            case ReasonCode.NotEnoughCredits: return Loc.T("Not enough credits.");
            case ReasonCode.OutOfRange:
            case ReasonCode.TooFar: return Loc.T("Out of range: come closer.");
            case ReasonCode.NotDocked: return Loc.T("Dock at a port first.");
            case ReasonCode.NotAtStation:
                return p.Count > 0 && p[0].Length > 0
                    ? Loc.F("You've left {0}. Dock there to take this job.", p[0])
                    : Loc.T("Dock at that port first.");
            case ReasonCode.NoCargoSpace: return Loc.T("Not enough room in the hold.");
            case ReasonCode.NotEnoughCargo: return Loc.T("You do not have enough of that here.");
            case ReasonCode.NoService: return Loc.T("That service is not offered here.");
            case ReasonCode.PriceMoved: return Loc.T("The price moved; try again.");
            case ReasonCode.Conflict: return Loc.T("Still recording the last change; try again.");
            case ReasonCode.NoFacility: return Loc.T("There is no facility for that here.");
            case ReasonCode.CapReached:
                return p.Count > 0 ? Loc.F("You already hold the most of those you can ({0}).", p[0]) : Loc.T("You already hold the most you can.");
            case ReasonCode.NotAvailable: return Loc.T("Not available here.");
            case ReasonCode.Expired: return Loc.T("That has expired.");
            case ReasonCode.WrongKind: return Loc.T("That socket does not take that kind of module.");
            case ReasonCode.NoModule: return Loc.T("That socket is already empty.");
            case ReasonCode.NoHose: return Loc.T("Fit a Fuel Transfer Hose to pump fuel to another ship.");
            case ReasonCode.TooMany: return Loc.T("You are not qualified for that yet.");
            case ReasonCode.ProlificCap: return Loc.T("No more ships of that kind allowed.");
            case ReasonCode.CaptureInProgress: return Loc.T("Held for a capture: it is the escort you picked to abandon if the capture works.");
            case ReasonCode.NotLicensed: return Loc.T("You are not licensed to fly that hull yet.");
            case ReasonCode.NotOwner:
            case ReasonCode.NotOwned: return Loc.T("That is not yours.");
            case ReasonCode.NotPermitted:
            case ReasonCode.NoAccess: return Loc.T("You do not have permission for that.");
            case ReasonCode.NotFound:
            case ReasonCode.NoSuchListing:
            case ReasonCode.UnknownContact: return Loc.T("That is no longer there.");
            case ReasonCode.Muted: return Loc.T("You are muted.");
            case ReasonCode.AccountKindNotAllowed: return Loc.T("Staff accounts cannot do that.");
            case ReasonCode.AccountDisabled: return Loc.T("That account is frozen.");
            case ReasonCode.StoreClosed: return Loc.T("The store is closed right now; try again later.");
            case ReasonCode.StoreDailyLimit: return Loc.T("You have reached today's limit for that.");
            case ReasonCode.StorageFull: return Loc.T("Your storage here is full.");
            case ReasonCode.RestrictedGood: return Loc.T("Restricted goods cannot be traded here.");
            case ReasonCode.NoCabins: return Loc.T("No free passenger cabins: fit or free a cabin first.");
            case ReasonCode.NoDataSpace: return Loc.T("No free data units aboard.");
            case ReasonCode.NoBerth:
                return p.Count > 0 ? Loc.F("You cannot carry more of those ({0} at most).", p[0]) : Loc.T("You cannot carry more of those.");
            case ReasonCode.AtWar: return Loc.T("Refused while you are at war with them.");
            case ReasonCode.Barred: return Loc.T("You are barred here.");
            case ReasonCode.Damaged: return Loc.T("Repair the ship first.");
            case ReasonCode.NeedsAdapter: return Loc.T("A foreign module needs a Technology Adapter with room for it.");
            case ReasonCode.Quarantined: return Loc.T("Refused: you are under quarantine.");
            case ReasonCode.QueueFull: return Loc.T("The queue is full; try again later.");
            case ReasonCode.NoSuchItem: return Loc.T("That is not for sale.");
            case ReasonCode.AlreadyOwned: return Loc.T("You already own that.");
            case ReasonCode.AlreadyContractor:
            case ReasonCode.AlreadyClaimed: return Loc.T("Someone already holds that claim.");
            case ReasonCode.DefencesUp: return Loc.T("Its defences are still up.");
            case ReasonCode.Responders: return Loc.T("Not while it is under attack.");
            case ReasonCode.FacilityLimit:
                return p.Count > 0 ? Loc.F("Every bay slot is used ({0} at this colony's size), or the yard already stands.", p[0]) : Loc.T("Every slot for that yard is used.");
            case ReasonCode.ColonyTooSmall:
                return Loc.T("The colony here is too small for that yard: it needs more people.");
            case ReasonCode.NoBuildKit:
                return Loc.T("That yard needs M3 and rarer materials, which nobody can make yet.");
            case ReasonCode.FacilityBusy:
                return Loc.T("A yard is already being built here.");
            case ReasonCode.RouteTooLong:
                return Loc.T("The route has more points or systems than your Patrol Routes rank allows.");
            case ReasonCode.NotFriendlyHere:
                return Loc.T("Every patrol point must be a holding your side holds, starting from one of your own.");
            case ReasonCode.GateDamaged:
                return Loc.T("That gate is damaged: it routes nothing until Gate Engineering 2 restores it.");
            case ReasonCode.GateUnconnected:
                return Loc.T("That gate is still being built: the pair opens when both ends are finished.");
            case ReasonCode.ProjectLimit:
                return Loc.T("One gate project per pilot and two per alliance can be under construction at a time.");
            case ReasonCode.ProjectNotAvailable:
                return Loc.T("There is nothing to do there.");
            case ReasonCode.GateDead:
                return Loc.T("That is a dead ring of the old makers: it routes nothing, and nobody can claim or build on it. It can only be woken.");
            case ReasonCode.RingLanguageTooLow:
                return Loc.T("Waking a ring needs Technical comprehension of its makers' proto-language, read through research and gear.");
            case ReasonCode.RingNeedsResearch:
                return Loc.T("Waking a ring needs the T6 project Old-ring Reactivation.");
            case ReasonCode.RingNeedsMaterials:
                return Loc.T("Waking a ring takes 20 u of M5 and 150 u of M4 from your hold, at the ring.");
            case ReasonCode.RingNotHeld:
                return Loc.T("Waking a ring needs your side to hold its whole system.");
            case ReasonCode.FortExists:
                return Loc.T("One star fort a place, and one in a system for each owner.");
            case ReasonCode.GateSizeCap:
                return Loc.T("A gate end carries a fort up to a Bastion, never a Citadel.");
            case ReasonCode.FortMetalArtifact:
                return Loc.T("A grown structure takes only grown parts.");
            case ReasonCode.FortNeedsAdapter:
                return Loc.T("A grown part goes on a metal structure only through a large Technology Adapter from your hold.");
            case ReasonCode.FortPartSurplus:
                return Loc.T("That component is already at the site.");
            case ReasonCode.FortSlotMismatch:
                return Loc.T("That module does not fit this fort: another size's, a dock or a field below a Bastion, a dock at a gate end, or the field a Citadel carries built in.");
            case ReasonCode.FortModuleTwice:
                return Loc.T("One of those is all a fort can use.");
            case ReasonCode.NotClaimable:
                return Loc.T("That cannot be claimed.");
            case ReasonCode.NotYetClaimable:
                return Loc.T("Not while the window is open.");
            case ReasonCode.MissingBuildKit:
            case ReasonCode.KitConsumed:
                return Loc.T("You need the kit for that in your hold.");
            case ReasonCode.NeedGoods:
                return Loc.T("Some of the goods it needs are missing.");
            default:
                return Spelled(code);
        }

        // The server's own words win over the fallback when it sent any.
        string First(string fallback) => p.Count > 0 && p[0].Length > 0 ? Sentence(p[0]) : fallback;
    }

    /// <summary>Skill names for a skill blocker: one skill with its level, or several joined by commas.</summary>
    public static string Skill(IReadOnlyList<string> p)
    {
        if (p.Count == 0 || SkillCatalog.Default.Find(p[0]) is not { } def)
        {
            return "";
        }
        if (p.Count == 2 && int.TryParse(p[1], out int level))
        {
            return $"{Loc.Name(def.Name)} {level}";
        }
        return string.Join(", ", p.Select(id => SkillCatalog.Default.Find(id)?.Name)
            .Where(n => n is not null).Select(n => Loc.Name(n!)));
    }

    /// <summary>A code with no sentence of its own: spell its name out.</summary>
    public static string Spelled(ReasonCode code) =>
        int.TryParse(code.ToString(), out _) ? Loc.T("That was refused.")
            : Loc.T(Words(code.ToString()) + ".");

    /// <summary>Any code by name, for text the server hands over as a string.</summary>
    public static string Spelled(string name) => Loc.T(Words(name));

    private static string Words(string name)
    {
        var sb = new StringBuilder(name.Length + 8);
        for (int i = 0; i < name.Length; i++)
        {
            char c = name[i];
            if (i > 0 && char.IsUpper(c))
            {
                sb.Append(' ');
                sb.Append(char.ToLowerInvariant(c));
            }
            else
            {
                sb.Append(c);
            }
        }
        return sb.ToString();
    }

    private static string Sentence(string text)
    {
        string t = text.Trim();
        if (t.Length == 0)
        {
            return t;
        }
        t = char.ToUpperInvariant(t[0]) + t[1..];
        return t.EndsWith('.') ? t : t + ".";
    }
}
