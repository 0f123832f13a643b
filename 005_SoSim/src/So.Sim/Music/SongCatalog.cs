/*
 * Holds the loaded songs and the guard minutes, and indexes songs by id for Find. It also supplies
 * the fixed lists that Validate checks against (moment names, sources, groups and file extensions)
 * plus the size limits for ids, titles and labels. SystemNamed resolves a system name against a
 * Galaxy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using So.Sim.World;

namespace So.Sim.Music;

/// <summary>The music catalog: every song with its homes, and the guard time
/// between arrivals, read from songs.json.</summary>
public sealed partial class SongCatalog
{
    public const string FirstHull = "first_hull";
    public const string ProtectionBought = "protection_bought";
    public const string Wanted = "wanted";
    public const string Cloak = "cloak";
    public const string Boarding = "boarding";
    public const string HullBreach = "hull_breach";
    public const int MaxId = 48;
    public const int MaxTitle = 100;
    public const int MaxWhere = 64;
    private const double DefaultGuard = 45;

    /// <summary>The moments a song's home may name.</summary>
    public static readonly IReadOnlyList<string> MomentNames =
        ["first_hull", "protection_bought", "wanted", "cloak", "boarding",
         "hull_breach", "siege_window", "capital_inbound", "after_the_fire",
         "spring_tide", "threat_six"];

    /// <summary>
    /// An array copy of MomentNames, which Validate searches ordinally for a home's moment.
    /// </summary>
    private static readonly string[] Moments = [.. MomentNames];
    private static readonly string[] Sources = ["suno", "ace-step", "code"];
    private static readonly string[] Groups = ["install", "music", "local"];
    private static readonly string[] Extensions = [".mp3", ".ogg"];
    /// <summary>
    /// Property names match case-insensitively, so camel-case keys such as guardMinutes fill the
    /// DTO properties, and comments in the file are skipped.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNameCaseInsensitive = true, ReadCommentHandling = JsonCommentHandling.Skip,
    };

    private readonly Dictionary<string, SongDef> _byId;

    public SongCatalog(IReadOnlyList<SongDef> songs, double guardMinutes)
    {
        Songs = songs;
        GuardMinutes = guardMinutes;
        // Grouping keeps the first song for each id, so duplicate ids do not make the dictionary
        // throw; Validate is what reports them.
        _byId = songs.GroupBy(s => s.Id).ToDictionary(g => g.Key, g => g.First());
    }

    public IReadOnlyList<SongDef> Songs { get; }

    public double GuardMinutes { get; }

    public SongDef? Find(string id) => _byId.GetValueOrDefault(id);

    /// <summary>A system by name: the galaxy's own lookup first, then the first
    /// origin-region system whose name matches ignoring case.</summary>
    public static StarSystem? SystemNamed(Galaxy galaxy, string name)
    {
        // The fallback searches only origin regions, comparing names case-insensitively.
        var system = galaxy.FindByName(name);
        if (system is null)
            system = galaxy.Origins.SelectMany(r => r.Systems)
                .FirstOrDefault(s => s.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        return system;
    }
}
