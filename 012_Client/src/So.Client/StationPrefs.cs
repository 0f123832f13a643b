using System.Linq;
using So.Contracts;
using So.Sim.Economy;

namespace So.Client;

/// <summary>This player's docked-service choices, kept with their settings: which chores to start
/// unasked at the pier, and which cargo to bring back up to a number of tonnes. Plain data with a
/// small JSON file beside the rest — the station screen and the auto-run step read it.</summary>
internal sealed class StationPrefs
{
    /// <summary>How many cargo lines one player may keep topped up at once, so a station order
    /// stays a short list.</summary>
    public const int MaxKeep = 12;

    /// <summary>
    /// Null keeps the choices in memory only: Save then writes nothing and reports success.
    /// </summary>
    private readonly string _path;
    private readonly System.Collections.Generic.HashSet<DockChore> _always = new();

    // Ordinal-sorted: the order the rows and the saved file both read in, stable in every locale.
    private readonly System.Collections.Generic.SortedDictionary<string, double> _keep = new(
        System.StringComparer.Ordinal);

    public StationPrefs(string path = null)
    {
        _path = path;
    }

    public static string DefaultPath => So.ClientCore.UserFolder.SettingsPath;

    public System.Collections.Generic.IReadOnlySet<DockChore> Always => _always;

    public System.Collections.Generic.IReadOnlyDictionary<string, double> Keep => _keep;

    public void SetAlways(DockChore chore, bool on)
    {
        // Saves only when the set actually changed.
        if (on ? _always.Add(chore) : _always.Remove(chore))
            Save();
    }

    /// <summary>Keeps on board at least this many tonnes of the commodity; zero or less stops
    /// keeping it. False — and nothing saved — for an unknown commodity, an item (items have no
    /// market here), or once the list holds its limit.</summary>
    public bool SetKeep(string commodity, double tonnes)
    {
        // Checked only when adding, so clearing a line that is no longer keepable still works.
        if (tonnes > 0 && !Keepable(commodity))
            return false;
        if (tonnes <= 0)
        {
            if (_keep.Remove(commodity))
                Save();
            return true;
        }
        // A line already kept may always be changed; only a new line is refused at the limit.
        if (!_keep.ContainsKey(commodity) && _keep.Count >= MaxKeep)
            return false;
        // Rounded to the 0.1 t that TopUp buys in: 2.46 is kept as 2.5.
        _keep[commodity] = System.Math.Round(tonnes, 1);
        Save();
        return true;
    }

    /// <summary>True for a real tradable cargo line: a catalogue commodity that is not an item.</summary>
    public static bool Keepable(string commodity)
    {
        // Contraband is refused, and so is any commodity with a non-empty ClassOf result for
        // "sol".
        var c = EconomyCatalog.Default.Find(commodity);
        return c != null && c.Class != GoodClass.Contraband
            && EconomyCatalog.Default.ClassOf(commodity, "sol").Length == 0;
    }

    public static StationPrefs Load(string path)
    {
        var prefs = new StationPrefs(path);
        if (path == null)
            return prefs;
        try
        {
            // A missing file, or one with no station object, gives empty choices rather than an
            // error.
            if (!System.IO.File.Exists(path)
                || System.Text.Json.Nodes.JsonNode.Parse(System.IO.File.ReadAllText(path))
                    ?["station"] is not System.Text.Json.Nodes.JsonObject station)
                return prefs;
            // Unknown chore names and non-string entries are skipped one by one.
            if (station["alwaysOnDock"] is System.Text.Json.Nodes.JsonArray always)
                foreach (var node in always)
                    if (node is System.Text.Json.Nodes.JsonValue v
                        && v.TryGetValue(out string s)
                        && System.Enum.TryParse(s, out DockChore chore))
                        prefs._always.Add(chore);
            // Held to the same rules as SetKeep: finite, positive and keepable, and at most
            // MaxKeep lines. Entries past the limit are dropped in the file's order.
            if (station["keepOnBoard"] is System.Text.Json.Nodes.JsonObject keep)
                foreach (var (commodity, node) in keep)
                    if (node is System.Text.Json.Nodes.JsonValue v
                        && v.TryGetValue(out double tonnes)
                        && double.IsFinite(tonnes) && tonnes > 0
                        && Keepable(commodity) && prefs._keep.Count < MaxKeep)
                        prefs._keep[commodity] = System.Math.Round(tonnes, 1);
        }
        catch (System.Exception ex) when (ex is System.IO.IOException
            or System.UnauthorizedAccessException
            or System.Text.Json.JsonException
            or System.InvalidOperationException
            or System.FormatException)
        {
            // A read that fails part way keeps nothing from it rather than half a list.
            prefs._always.Clear();
            prefs._keep.Clear();
        }
        return prefs;
    }

    /// <summary>Merges the station block into the whole settings file — another block's fields are
    /// left exactly as they stand — and writes it. True when there is nothing to write to.</summary>
    public bool Save()
    {
        if (_path == null)
            return true;
        try
        {
            System.Text.Json.Nodes.JsonObject file;
            try
            {
                // The whole file is read back so the other blocks survive. A file that does not
                // parse, or whose root is not an object, is replaced by one holding only the
                // station block.
                file = System.IO.File.Exists(_path)
                    ? System.Text.Json.Nodes.JsonNode.Parse(System.IO.File.ReadAllText(_path))
                        as System.Text.Json.Nodes.JsonObject ?? new System.Text.Json.Nodes.JsonObject()
                    : new System.Text.Json.Nodes.JsonObject();
            }
            catch (System.Text.Json.JsonException)
            {
                file = new System.Text.Json.Nodes.JsonObject();
            }
            var keep = new System.Text.Json.Nodes.JsonObject();
            foreach (var (commodity, tonnes) in _keep)
                keep[commodity] = tonnes;
            // Chores are written in enum order and the keep lines in ordinal order, so the same
            // choices always write the same text.
            file["station"] = new System.Text.Json.Nodes.JsonObject
            {
                ["alwaysOnDock"] = new System.Text.Json.Nodes.JsonArray(
                    _always.OrderBy(c => c).Select(
                        c => System.Text.Json.Nodes.JsonValue.Create(c.ToString())).ToArray()),
                ["keepOnBoard"] = keep
            };
            System.IO.Directory.CreateDirectory(
                System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(_path)));
            return SettingsFile.Write(_path, file.ToJsonString(
                new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
        }
        catch (System.Exception ex) when (ex is System.IO.IOException
                                              or System.UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>What a merchant's to-hold step buys to bring this player's kept cargo back up,
    /// priced as the step prices its order: every kept commodity the system's own market lists and
    /// trades to the player (ask above zero), bought in the step's 0.1 t granularity, bounded by the
    /// hold's free space, the stock on offer, and the credits on <paramref name="credits"/>.</summary>
    public static System.Collections.Generic.List<(string Commodity, double Tonnes, long Price)>
        TopUp(MarketView market,
        System.Collections.Generic.IReadOnlyDictionary<string, double> keep, long credits)
    {
        var plan = new System.Collections.Generic.List<(string, double, long)>();
        // Free space is never negative, even when the hold reads over capacity.
        var space = System.Math.Max(0, market.HoldCapacity
            - market.Hold.Sum(l => l.Tonnes));
        var money = credits;
        foreach (var (id, want) in keep)
        {
            if (!Keepable(id))
                continue;
            var line = market.Lines.FirstOrDefault(l => l.Commodity == id);
            if (line is null || line.Ask <= 0)
                continue;
            var have = market.Hold.Where(l => l.Commodity == id).Sum(l => l.Tonnes);
            // Already holding the amount or more gives zero or less, which the 0.1 t check drops.
            var tonnes = System.Math.Min(want - have, space);
            // A negative stock bounds nothing; a stock of zero stops the line.
            if (line.Stock >= 0)
                tonnes = System.Math.Min(tonnes, line.Stock);
            // What the credits cover, floored to 0.1 t: 1,000 credits at an ask of 300 buy 3.3 t.
            tonnes = System.Math.Min(tonnes,
                System.Math.Floor(money / line.Ask * 10) / 10);
            // The 1e-9 keeps a value like 0.3 held as 0.29999… from flooring to 0.2.
            tonnes = System.Math.Floor(tonnes * 10 + 1e-9) / 10;
            if (tonnes < 0.1)
                continue;
            // Rounded up to whole credits: 3.3 t at 300 costs 990.
            var price = (long)System.Math.Ceiling(tonnes * line.Ask);
            plan.Add((id, tonnes, price));
            // Each line lowers space and money for the next, so lines earlier in the dictionary's
            // order are served first.
            space -= tonnes;
            money -= price;
        }
        return plan;
    }
}
