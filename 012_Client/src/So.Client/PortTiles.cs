namespace So.Client;

/// Which port services are up. Tiles that are not live are shown greyed, with an "Opens later" note.
internal static class PortTiles
{
    /// <summary>
    /// This order is the order tiles appear in the menu.
    /// </summary>
    public static readonly string[] Ids = ["Trade", "Ship", "Crafting", "Jobs", "Services", "Bar"];

    /// A tile in the port menu.
    internal sealed record Tile(string Id, string Label, string Note, bool Live);

/// The display word for a tile. The wire name `Crafting` is shown to the player as `Workshop`.
public static string Label(string id) => id == "Crafting" ? UI.Loc.T("Workshop") : UI.Loc.T(id);

/// The tiles to offer for this port, in the catalog's order.
public static IReadOnlyList<Tile> For(PortOffer offer)
    {
        // A restricted port offers no tiles at all, not greyed ones.
        if (offer.Restricted) return [];
        var tiles = new List<Tile>();
        foreach (var id in Ids)
        {
            if (offer.Shelter && id is "Trade" or "Crafting" or "Jobs")
                continue; // the mainship's services, not a smuggler's hideout
            // A workshop tile only where the port has a workshop.
            if (id == "Crafting" && !offer.Workshop)
                continue;
            // Only a port with a bar, or a room to build one in, carries the tile.
            if (id == "Bar")
            {
                if (offer.Shelter || !offer.Online || (offer.Bar is null && !offer.BarBuild))
                    continue;
                // Skips only when a Live list exists and omits Bar; a null list keeps the tile. A
                // shown bar tile is never greyed.
                if (offer.Live?.Contains(id) == false)
                    continue;
                tiles.Add(new Tile(id, offer.Bar ?? UI.Loc.T("Bar"),
                    offer.Bar is null ? UI.Loc.T("Build a bar here") : UI.Loc.T("Hire, bets, rumours"), Live: true));
                continue;
            }
            // With no Live list, Trade follows the Trade flag and every other tile follows Online.
            // Once a Live list is given, it alone decides, and a listed tile is live even offline.
            var live = offer.Live?.Contains(id) ?? (id is "Trade" ? offer.Trade : offer.Online);
            tiles.Add(new Tile(id, Label(id),
                live ? id switch
                {
                    "Trade" => UI.Loc.T("Market, broker, auctions"),
                    "Ship" => UI.Loc.T("Fit, fleet, yard"),
                    "Crafting" => UI.Loc.T("Make and research"),
                    "Jobs" => UI.Loc.T("Missions"),
                    _ => offer.Shelter ? UI.Loc.T("Stash, field repair, refuel") : UI.Loc.T("Repair, storage, shipping"),
                }
                : UI.Loc.T("Opens later"), live));
        }
        return tiles;
    }
}
