using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Runtime.CompilerServices;

namespace So.Sim.History;

/// <summary>The authored surfaces of an elder's works: the find lines, the read and unread lines,
/// the guard line, and the salvage a template yields.</summary>
public sealed class ElderContent
{
    public string Template { get; set; } = "";
    public Dictionary<string, string> Find { get; set; } = new();  // keyed by FindKey
    public string Unread { get; set; } = "";
    public string[] Read { get; set; } = Array.Empty<string>();
    /// <summary>Yield per unit of site size.</summary>
    public double SalvagePerSize { get; set; }
    public SalvageShare[] Salvage { get; set; } = Array.Empty<SalvageShare>();
    public string Guard { get; set; } = "";
}

public sealed class SalvageShare { public string Item { get; set; } = ""; public double Share { get; set; } }

public sealed class ArchiveWeights { public int Salvage { get; set; } public int Warnings { get; set; } public int Occupied { get; set; } }
public sealed class ArchiveSalvage { public double Stock { get; set; } public SalvageShare[] Yield { get; set; } = Array.Empty<SalvageShare>(); public string[] Lines { get; set; } = Array.Empty<string>(); }
public sealed class ArchiveOccupied { public string[] Occupants { get; set; } = Array.Empty<string>(); public string[] Lines { get; set; } = Array.Empty<string>(); }
public sealed class ArchiveContents
{
    public ArchiveWeights Weights { get; set; } = new();
    public ArchiveSalvage Salvage { get; set; } = new();
    public string[][] Warnings { get; set; } = Array.Empty<string[]>();
    public ArchiveOccupied Occupied { get; set; } = new();
}

public static class ElderContents
{
    const ulong Salt = 4993440094742655025;

    // Loaded once from a JSON resource embedded in this assembly. The check lists every
    // problem with the shape at once.
    static readonly JsonSerializerOptions Options = new() { PropertyNameCaseInsensitive = true, ReadCommentHandling = JsonCommentHandling.Skip };

    sealed class FileShape { public ElderContent[] Elders { get; set; } = Array.Empty<ElderContent>(); public ArchiveContents Archives { get; set; } = new(); }
    static FileShape? _file;
    /// <summary>
    /// The file loads on first use, and a bad file throws from whichever member touches it first. A
    /// throw leaves _file null, so the next access tries the load again.
    /// </summary>
    static FileShape File => _file ??= Load();

    static FileShape Load()
    {
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("So.Sim.History.elder_contents.json")
            ?? throw new InvalidOperationException("elder_contents.json is not embedded");
        var file = JsonSerializer.Deserialize<FileShape>(stream, Options) ?? throw new FormatException("elder_contents.json is empty");
        var problems = Validate(file);
        if (problems.Count > 0) throw new FormatException("elder_contents.json: " + string.Join("; ", problems));
        return file;
    }

    static List<string> Validate(FileShape f)
    {
        var problems = new List<string>();
        foreach (var t in Enum.GetValues<ElderTemplate>())
        {
            var entry = f.Elders.FirstOrDefault(x => x.Template == t.ToString());
            if (entry == null) { problems.Add($"no entry for {t}"); continue; }
            if (!entry.Find.ContainsKey("Megasite")) problems.Add($"{t}: no Megasite find line");   // the unconditional fallback
            if (entry.Read.Length == 0 || entry.Unread.Length == 0 || entry.Guard.Length == 0) problems.Add($"{t}: read, unread and guard lines are required");
            // Shares are checked only for templates that yield salvage at all.
            if (entry.SalvagePerSize > 0 && Math.Abs(entry.Salvage.Sum(s => s.Share) - 1) > 1e-9) problems.Add($"{t}: salvage shares must sum to 1");
        }
        var a = f.Archives;
        if (a.Weights.Salvage <= 0 || a.Weights.Warnings <= 0 || a.Weights.Occupied <= 0) problems.Add("every archive kind needs a weight");
        if (a.Salvage.Stock <= 0 || Math.Abs(a.Salvage.Yield.Sum(s => s.Share) - 1) > 1e-9 || a.Salvage.Lines.Length == 0) problems.Add("the salvage archive needs a stock, shares summing to 1 and lines");
        if (a.Warnings.Length == 0 || a.Warnings.Any(w => w.Length == 0)) problems.Add("the warnings archive needs warnings");
        if (a.Occupied.Occupants.Length == 0 || a.Occupied.Lines.Length == 0) problems.Add("the occupied archive needs occupants and lines");
        return problems;
    }

    /// <summary>
    /// First cannot miss once loading succeeds, because validation requires an entry for every
    /// template.
    /// </summary>
    public static ElderContent Of(ElderTemplate t) => File.Elders.First(x => x.Template == t.ToString());
    public static ArchiveContents Archives => File.Archives;

    /// <summary>
    /// The site's kind decides before its form. Only kinds not listed here fall back to the form.
    /// </summary>
    public static string FindKey(SiteKind kind, ElderForm form) => kind switch
    {
        SiteKind.ElderMegasite => "Megasite",
        SiteKind.GateRing => "Ring",
        SiteKind.ElderBeacon => "Beacon",
        _ => form == ElderForm.Megasite ? "Megasite" : form.ToString(),
    };

    /// <summary>The line the scanner reads at a site. Structures without a known maker have no
    /// line.</summary>
    public static string FindLine(HistoryRecord record, HistorySite site)
    {
        var e = record.ElderOf(site.Elder);
        return e != null && Of(e.Template).Find.TryGetValue(FindKey(site.Kind, site.Form), out var line) ? line : "";
    }

    /// <summary>The close read a standing record gives, one salted pick per site.</summary>
    public static string ReadLine(HistoryRecord record, HistorySite site)
    {
        var e = record.ElderOf(site.Elder);
        if (e == null) return "";
        var pool = Of(e.Template).Read;
        // The read pool is never empty after validation. The sub-keys 2 to 6 give each kind of
        // pick its own draw from the same site.
        return pool[SplitMix.Mix(record.GalaxySeed, Salt, SplitMix.Mix(2, (ulong)site.Id)) % (ulong)pool.Length];
    }

    /// <summary>The authored salvage stock, scaled by the site's size. Salvage archives carry a
    /// single stock, flat across size; the other archives hold none.</summary>
    public static double Stock(HistoryRecord record, HistorySite site)
    {
        var e = record.ElderOf(site.Elder);
        if (e == null) return 0;
        // A site that is not an archive has a null kind and takes the per-size yield. A size below
        // 1 counts as 1, so with 4 per size and size 3 the stock is 12.
        return ArchiveKindOf(record, site) switch
        {
            ArchiveKind.Salvage => Archives.Salvage.Stock,
            ArchiveKind.Warnings or ArchiveKind.Occupied => 0,
            _ => Of(e.Template).SalvagePerSize * Math.Max(1, site.Size),
        };
    }

    /// <summary>The authored salvage yield. Salvage archives carry their own yield; the other
    /// archives yield nothing.</summary>
    public static IReadOnlyList<(string Item, double Share)> Yield(HistoryRecord record, HistorySite site)
    {
        var e = record.ElderOf(site.Elder);
        if (e == null) return Array.Empty<(string, double)>();
        return (ArchiveKindOf(record, site) switch
        {
            ArchiveKind.Salvage => Archives.Salvage.Yield,
            ArchiveKind.Warnings or ArchiveKind.Occupied => Array.Empty<SalvageShare>(),
            _ => Of(e.Template).Salvage,
        }).Select(s => (s.Item, s.Share)).ToList();
    }

    static readonly ConditionalWeakTable<HistoryRecord, Dictionary<int, ArchiveKind>> Kinds = new();

    /// <summary>Every archive's kind, assigned once per record. Each elder's archives open with
    /// one of each kind in a salted order; whatever it raised beyond that is salted against the
    /// weights. Nothing is read from the site's body, so a site keeps its kind.</summary>
    public static ArchiveKind? ArchiveKindOf(HistoryRecord record, HistorySite site)
    {
        if (site.Form != ElderForm.LockedArchive) return null;
        var kinds = Kinds.GetValue(record, Build);
        // The kinds come from the sites present when the table was first built. A locked archive
        // absent then reads null.
        lock (kinds) return kinds.TryGetValue(site.Id, out var k) ? k : null;
    }

    static Dictionary<int, ArchiveKind> Build(HistoryRecord record)
    {
        var kinds = new Dictionary<int, ArchiveKind>();
        var w = Archives.Weights;
        // Validation makes every weight positive, so this total is never zero and is safe to use
        // as a modulus.
        var weight = w.Salvage + w.Warnings + w.Occupied;
        foreach (var stronghold in record.Sites.Where(s => s.Form == ElderForm.LockedArchive).GroupBy(s => s.Elder))
        {
            // Rotating by first fixes a salted order for an elder's opening three archives by id.
            // For example, first 1 assigns kinds 1, 2, 0.
            var first = (int)(SplitMix.Mix(record.GalaxySeed, Salt, SplitMix.Mix(3, (ulong)stronghold.Key)) % 3);
            var index = 0;
            foreach (var archive in stronghold.OrderBy(s => s.Id))
            {
                if (index < 3)
                    kinds[archive.Id] = (ArchiveKind)((index + first) % 3);
                else
                {
                    // With weights 5, 3 and 2, a draw of 0–4 gives salvage, 5–7 gives warnings and
                    // 8–9 gives occupied.
                    var d = (int)(SplitMix.Mix(record.GalaxySeed, Salt, SplitMix.Mix(4, (ulong)archive.Id)) % (ulong)weight);
                    kinds[archive.Id] = d < w.Salvage
                        ? ArchiveKind.Salvage : d < w.Salvage + w.Warnings ? ArchiveKind.Warnings : ArchiveKind.Occupied;
                }
                index++;
            }
        }
        return kinds;
    }

    /// <summary>The lines at a site: one salvage line, a group of warnings, or the occupied
    /// archive's single line. Salted per site so a line does not move between reports.</summary>
    public static IReadOnlyList<string> ArchiveLines(HistoryRecord record, HistorySite site)
    {
        var h = SplitMix.Mix(record.GalaxySeed, Salt, SplitMix.Mix(5, (ulong)site.Id));
        return ArchiveKindOf(record, site) switch
        {
            ArchiveKind.Salvage => new[] { Archives.Salvage.Lines[h % (ulong)Archives.Salvage.Lines.Length] },
            ArchiveKind.Warnings => Archives.Warnings[h % (ulong)Archives.Warnings.Length],
            ArchiveKind.Occupied => new[] { Archives.Occupied.Lines[h % (ulong)Archives.Occupied.Lines.Length] },
            _ => Array.Empty<string>(),
        };
    }

    /// <summary>The occupant the occupied archive holds — one per site, salted and memoryless
    /// like every other pick here.</summary>
    public static string? OccupantOf(HistoryRecord record, HistorySite site)
    {
        if (ArchiveKindOf(record, site) != ArchiveKind.Occupied) return null;
        var pool = Archives.Occupied.Occupants;
        return pool[SplitMix.Mix(record.GalaxySeed, Salt, SplitMix.Mix(6, (ulong)site.Id)) % (ulong)pool.Length];
    }
}
