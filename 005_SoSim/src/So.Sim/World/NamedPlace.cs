namespace So.Sim.World;

/// <summary>
/// A written-in site that deserves an individual line against its tile rather than only the
/// theoretical landmark the catalogue derives. These are zoned places whose name is on every map
/// and overlay but whose kind is not something a module silhouette can say: a capital's fortress,
/// the organic capital hung off its planet, or the named seats that are hand-placed rather than
/// generated. Each row is a proper noun with the archetype it presents as; the stand-in model and
/// its witness importance stay with the landmark, nothing is duplicated here.
/// </summary>
public sealed record NamedPlace(string Id, string Nickname, string Official, string Kind, string System, string Body);
