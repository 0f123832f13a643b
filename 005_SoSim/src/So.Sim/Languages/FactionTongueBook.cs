/*
 * Counts contacts per (faction, language) pair, with the time of the latest, and remembers which
 * pairs changed so a saver can collect only those. Note bumps a count and marks its pair dirty.
 * Load seeds a row without marking it, so restored rows are not written back. TakeDirty hands over
 * the current values of the changed rows and clears the set.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace So.Sim.Languages;

/// <summary>
/// Per (faction, language) contact counts, with the rows changed since
/// the last save.
/// </summary>
public sealed class FactionTongueBook
{
    /// <summary>
    /// A pair counts as familiar from its third contact on.
    /// </summary>
    public const int FamiliarContacts = 3;

    private readonly Dictionary<(string Faction, string Language), (long Contacts, long LastMs)> _rows = new();
    private readonly HashSet<(string Faction, string Language)> _dirty = new();

    public int Count => _rows.Count;

    /// <summary>Counts one contact; returns the new total.</summary>
    public long Note(string faction, string language, long nowMs)
    {
        // A missing pair leaves row at its default (0, 0), so the first Note returns 1.
        _rows.TryGetValue((faction, language), out var row);
        row = (row.Contacts + 1, nowMs);
        _rows[(faction, language)] = row;
        _dirty.Add((faction, language));
        return row.Contacts;
    }

    public long Contacts(string faction, string language) =>
        _rows.TryGetValue((faction, language), out var row) ? row.Contacts : 0;

    public long LastMs(string faction, string language) =>
        _rows.TryGetValue((faction, language), out var row) ? row.LastMs : 0;

    public bool Familiar(string faction, string language) =>
        Contacts(faction, language) >= FamiliarContacts;

    /// <summary>A faction's languages, most contacted first.</summary>
    public IEnumerable<(string, long)> Of(string faction) =>
        _rows.Where(kv => kv.Key.Faction == faction)
            .OrderByDescending(kv => kv.Value.Contacts)
            .ThenBy(kv => kv.Key.Language, StringComparer.Ordinal)
            .Select(kv => (kv.Key.Language, kv.Value.Contacts));

    public void Load(string faction, string language, long contacts, long lastMs)
    {
        // This overwrites any existing row and leaves _dirty untouched, so a pair noted before a
        // Load stays dirty with the loaded values.
        _rows[(faction, language)] = (contacts, lastMs);
    }

    /// <summary>Returns the changed rows and forgets them.</summary>
    public List<(string, string, long, long)> TakeDirty()
    {
        // Values are read at take time, so several Notes between saves yield one row with the
        // latest total and time.
        var taken = _dirty
            .Select(k => (k.Faction, k.Language, _rows[k].Contacts, _rows[k].LastMs))
            .ToList<(string, string, long, long)>();
        _dirty.Clear();
        return taken;
    }
}
