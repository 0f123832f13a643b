using System.Linq;
using So.Sim.World;

namespace So.Client;

/// <summary>
/// A star system the renderers draw from: its name, star, anchor bodies and its overlaid
/// phenomena, built from a <see cref="StarSystem"/> of the galaxy.
/// </summary>
internal sealed record SceneSystem(
    uint Id, string Name, StarClass Star, IReadOnlyList<string> Phenomena,
    IReadOnlyDictionary<uint, SystemBody> Bodies, IReadOnlyList<PhenomenonSite> Sites,
    Archetype Archetype = Archetype.Frontier, double Security = 1.0, string Faction = "")
{
    /// <summary>
    /// The stars the system is lit by; by default the lone star of its class.
    /// </summary>
    public IReadOnlyList<StarBody> Stars { get; init; } = StarBody.Alone(Star);

    /// <summary>
    /// The regions the system is built from. Empty unless set.
    /// </summary>
    public IReadOnlyList<SpaceField> Zones { get; init; } = Array.Empty<SpaceField>();

    /// <summary>The radius of the system's sector.</summary>
    public double SectorRadius { get; init; }

    /// <summary>Whether something stands outside the system's known space, and how.</summary>
    public StrangeKind Strange { get; init; }

    /// <summary>
    /// Bodies are re-keyed by Id, so a system with two bodies sharing an Id makes ToDictionary
    /// throw. The init block replaces the lone-star default with the stars read from the system
    /// itself.
    /// </summary>
    public static SceneSystem From(StarSystem s) =>
        new(s.Id, s.Name, s.Star, s.Phenomena, s.Bodies.ToDictionary(b => b.Id), s.Sites, s.Archetype, s.Security, s.Faction)
        {
            Stars = StarBody.Of(s), Zones = s.Fields, Strange = StrangeKinds.Of(s), SectorRadius = s.SectorRadius
        };

    /// <summary>
    /// Exact, case-sensitive match by a linear scan of the list; a differently cased name reads as
    /// absent.
    /// </summary>
    public bool Has(string phenomenon) => Phenomena.Contains(phenomenon);

    /// <summary>
    /// The first system of the launch galaxy, built once.
    /// </summary>
    public static SceneSystem Sol { get; } = From(Galaxy.Launch.Systems[0]);
}
