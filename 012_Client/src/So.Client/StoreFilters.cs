using So.Assets;
using So.Contracts;
using So.Sim.Fitting;

namespace So.Client;

/// <summary>A hull and what fits it: its people, its kit set and, where it carries flight
/// craft, the craft's people.</summary>
internal readonly record struct HullFit(string Hull, string? People, string? KitSet, string? CraftPeople);

/// <summary>The looks list's rules, as pure functions of the catalogue rows and what the player
/// owns.</summary>
internal static class StoreFilters
{
    /// <summary>The dropdown's entries, in order.</summary>
    public static readonly string[] Shows = { "All looks", "Ships I own", "Pick a ship" };

    /// <summary>Whether this row is sold out to someone else. Its stock is gone, the player
    /// does not own it, and it is not in the given holding set.</summary>
    public static bool SoldToOther(StoreItemInfo item, IReadOnlySet<string>? holding = null) =>
        item.Stock > 0 && item.Remaining == 0 && !item.Owned && (holding is null || !holding.Contains(item.ItemId));

    /// <summary>What fits one hull: its people, its kit set and, for a hull that carries flight
    /// craft, the craft's people.</summary>
    public static HullFit FitOf(string hull, ModuleKits kits)
    {
        string? people = MarkingPeople.OfArt(hull);
        // A hull with no module family of its own takes its people's name as its family.
        var family = ModuleKits.FamilyOf(hull) ?? people;
        // The kit set comes from the family's entry in the kits; without one, the people's name
        // stands in as the set.
        string? set = family is not null && kits.Families.TryGetValue(family, out var f) ? f.Set : people;
        // Only a hull with a socket that takes flight modules has craft people.
        var h = HullCatalog.ForModel(hull);
        string? craft = h is not null && h.Sockets.Any(s => s.Accepts.Any(t => t.Kind == ModuleKind.Bay))
            ? CraftNames.PeopleOf(family!) ?? people : null;
        return new HullFit(hull, people, set, craft);
    }

    /// <summary>Whether a target names a hull. The target must not be empty. It must not be
    /// "any", "profile" or "hud", a kit set, a craft, a station or a people's name.</summary>
    public static bool IsHullTarget(string target) =>
        target.Length > 0 && target is not ("any" or "profile" or "hud") &&
        StoreSlots.KitSet(target) is null && !StoreSlots.IsCraftTarget(target) && !StoreSlots.IsStationTarget(target) &&
        !MarkingPeople.All.Contains(target);

    /// <summary>Whether a look fits the given hull. A look bound to that hull always fits. A
    /// bundle fits when one of its parts does. Otherwise the look's kind decides. A hull look
    /// fits when it targets "any". A suit fits "any" or the hull's people. A module look fits the
    /// hull's kit set. A HUD look fits a craft target of the hull's craft people.</summary>
    public static bool Fits(StoreItemInfo item, HullFit fit, IReadOnlyDictionary<string, StoreItemInfo>? byId = null)
    {
        // A look bound to this exact hull fits before anything else is checked, so even a bundle
        // bound to it fits.
        if (item.HullType == fit.Hull) return true;
        // Parts are looked up by id, and a part that is itself a bundle is skipped, so only one
        // level is followed. Without byId, a bundle never fits here.
        if (item.Slot == "bundle")
            return byId is not null && item.Parts.Any(p => byId.TryGetValue(p, out var part) && part.Slot != "bundle" && Fits(part, fit));
        return item.Kind switch
        {
            SkinKindCode.Ship => item.HullType == "any",
            SkinKindCode.Suit => item.HullType == "any" || fit.People is not null && item.HullType == fit.People,
            SkinKindCode.Module => fit.KitSet is not null && StoreSlots.KitSet(item.HullType) == fit.KitSet,
            SkinKindCode.Hud => fit.CraftPeople is not null && StoreSlots.IsCraftTarget(item.HullType) && MarkingPeople.OfArt(item.HullType) == fit.CraftPeople,
            _ => false,
        };
    }

    /// <summary>The items a show keeps. Depending on the show, it keeps every row not sold to
    /// someone else, the rows that fit any owned hull, or the rows that fit the picked hull.
    /// When a group is given, only that group's rows remain.</summary>
    public static List<StoreItemInfo> Apply(IReadOnlyList<StoreItemInfo> items, StoreShow show,
        IReadOnlyCollection<HullFit> owned, HullFit? picked, int group = -1, string? flownHull = null,
        IReadOnlySet<string>? holding = null)
    {
        // Rows that share an id keep only the first one, so duplicate ids cannot break the
        // dictionary.
        var byId = items.GroupBy(i => i.ItemId, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
        return items
            .Where(i => show switch
            {
                StoreShow.Mine => owned.Any(f => Fits(i, f, byId)),
                StoreShow.Ship => picked is { } f && Fits(i, f, byId),
                _ => !SoldToOther(i, holding),
            })
            .Where(i => group < 0 || LooksPanel.GroupOf(i.HullType, i.Slot, flownHull) == group)
            .ToList();
    }

    /// <summary>Which ships the third view can pick. The owned hulls come first, then every
    /// other hull sold in the listing, once each. Each part is sorted.</summary>
    public static List<string> Hulls(IReadOnlyList<StoreItemInfo> items, IReadOnlyCollection<string> owned)
    {
        // Owned hulls are listed even when the listing sells nothing for them.
        var mine = owned.Where(IsHullTarget).Order(StringComparer.Ordinal).ToList();
        // Hulls already in the owned part are removed, so no hull appears twice.
        var others = items.Select(i => i.HullType).Where(IsHullTarget).Distinct(StringComparer.Ordinal)
            .Except(mine, StringComparer.Ordinal).Order(StringComparer.Ordinal);
        return [..mine, ..others];
    }

    /// <summary>The group steps in use: each row's group at the flown hull, once each, sorted.</summary>
    public static List<int> Groups(IEnumerable<StoreItemInfo> items, string? flownHull) =>
        items.Select(i => LooksPanel.GroupOf(i.HullType, i.Slot, flownHull)).Distinct().Order().ToList();

    /// <summary>A hull's display name from the balance catalogue. A hull without one shows its
    /// model name.</summary>
    public static string HullName(string hull) => HullCatalog.SpecForModel(hull)?.Name is { Length: > 0 } n ? n : hull;
}
