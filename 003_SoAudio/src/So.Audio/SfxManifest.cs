using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace So.Audio;

/// <summary>
/// The sound catalogue: each effect key (<c>fire_beam_sol</c>, <c>dock_clamp</c>, ...) with the
/// file a sound pack may provide for it, the built-in synth that stands in without one, and
/// whether it loops. Read from <c>sfx_manifest.json</c>, shipped inside this assembly.
/// </summary>
public sealed class SfxManifest
{
    /// <summary>One key: its file (relative to a sound folder), its synth's name (null: none), whether it loops.</summary>
    public sealed record Entry(string Key, string File, string? Synth, bool Loop);

    private readonly Dictionary<string, Entry> _entries;

    public SfxManifest(IEnumerable<Entry> entries) =>
        _entries = entries.ToDictionary(e => e.Key, StringComparer.Ordinal);

    /// <summary>The catalogue in use; the shipped one unless replaced.</summary>
    public static SfxManifest Current { get; set; } = Shipped();

    public Entry? Find(string key) => _entries.GetValueOrDefault(key);

    /// <summary>The entry's file in the first of <paramref name="dirs"/> that holds it, or null.</summary>
    public static string? FileIn(Entry entry, IEnumerable<string> dirs) =>
        dirs.Select(d => Path.Combine(d, entry.File)).FirstOrDefault(File.Exists);

    /// <summary>Reads <c>{ "key": { "file": ..., "synth": ..., "loop": ... } }</c>.</summary>
    public static SfxManifest Parse(string json)
    {
        using var doc = JsonDocument.Parse(json);
        return new(doc.RootElement.EnumerateObject().Select(p => new Entry(p.Name,
            p.Value.GetProperty("file").GetString()!,
            p.Value.TryGetProperty("synth", out var synth) ? synth.GetString() : null,
            p.Value.TryGetProperty("loop", out var loop) && loop.GetBoolean())));
    }

    private static SfxManifest Shipped()
    {
        using var stream = typeof(SfxManifest).Assembly.GetManifestResourceStream("So.Audio.sfx_manifest.json")!;
        return Parse(new StreamReader(stream).ReadToEnd());
    }
}
