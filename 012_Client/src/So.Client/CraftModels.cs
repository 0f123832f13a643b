using So.Assets;
using So.Sim.Fleet;

namespace So.Client;

/// <summary>
/// How each craft is dressed up in the 3D fleet view: which hull of the model catalogue
/// and how big on screen it should be.
/// </summary>
internal static class CraftModels
{
    /// <summary>
    /// A probe is drawn with its drone's hull, scaled down by this share so it is told
    /// apart from the drone.
    /// </summary>
    public const float ProbeShare = 0.7f;

    /// <summary>
    /// Drawn size: the craft's length in metres over the model's own length, times
    /// <see cref="ProbeShare"/> for a probe; 1 when the craft is not in the table or the
    /// model has no length.
    /// </summary>
    public static float Scale(CraftDef craft, ShipModel model) =>
        Table.TryGetValue(LookOf(craft).Id, out var look) && model.Length > 0
            ? look.LengthMetres * (craft.Kind == CraftKind.Probe ? ProbeShare : 1f) / model.Length
            : 1f;

    /// <summary>
    /// For each craft, the hull names it may take under each people's flag, most specific
    /// first, and its length in metres (4 when none is known).
    /// </summary>
    public static readonly IReadOnlyDictionary<string, Look> Table = CraftCatalog.All.ToDictionary(
        c => c.Id,
        c => new Look(
            ByPeople: CraftNames.Peoples.ToDictionary(p => p, p => CraftNames.Candidates(c.Id, p).ToArray()),
            LengthMetres: CraftNames.ForCraft(c.Id)?.Length ?? 4f));

    /// <param name="ByPeople">flag (persona of the current faction) mapped to hull names, most specific name first</param>
    internal sealed record Look(IReadOnlyDictionary<string, string[]> ByPeople, float LengthMetres);

    /// <summary>
    /// Which catalogued hull to draw for this craft under this flag: the first candidate
    /// name the catalogue holds, else the lowest-numbered hull of the flag's faction, else
    /// the starter hull.
    /// </summary>
    public static CatalogueShip Pick(ShipCatalogue catalogue, CraftDef craft, string family = "sol")
    {
        // Candidates use the drawn craft's id, so a probe gets its drone's names. They come most
        // specific first, so the first one the catalogue holds wins.
        foreach (var name in CraftNames.Candidates(LookOf(craft).Id, family))
        {
            var named = catalogue.Named(name);
            if (named != null) return named;
        }
        // no named match: the craft's own flag, then the starter hull
        string faction = family == "pirate" ? "pirate" : CraftNames.PeopleOf(family) ?? "sol";
        // Among the faction's hulls the lowest Number is drawn. When the faction has no hulls the
        // query yields null and the starter hull is used.
        return catalogue.All.Where(s => s.Faction == faction).OrderBy(s => s.Number).FirstOrDefault()
            ?? catalogue.Starter;
    }

    /// <summary>
    /// The craft whose look is drawn: a probe rides on its drone's.
    /// </summary>
    private static CraftDef LookOf(CraftDef craft) =>
        craft.Kind == CraftKind.Probe ? CraftCatalog.CombatDrone : craft;
}
