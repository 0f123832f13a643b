using System.Text.Json;
using So.Catalog;
using So.Sim.World;

namespace So.Sim.Music;

public sealed partial class SongCatalog
{
    public const string FileName = "songs.json";

    /// <summary>
    /// Read through CatalogSet.Current on every access, so it follows whatever set is current.
    /// </summary>
    public static SongCatalog Current => CatalogSet.Current.Get(Part);

    /// <summary>The catalog part: a set without songs.json gets an empty
    /// catalog, while <see cref="Load"/> still throws on a bad file.</summary>
    public static readonly CatalogPart<SongCatalog> Part = new("songs", set =>
        set.Files.Has(FileName) ? Load(set.Files.Text(FileName)) : new SongCatalog([], DefaultGuard));
}
