using System.Text.Json;
using System.Text.Json.Nodes;
using So.ClientCore;
using So.Sim.Mining;
using So.Sim.Net;
using So.Sim.Survey;
using So.UI;

namespace So.Client;

/// <summary>The radar's filter set and its widget: a small multi-select of what the pilot wants the
///  sensors to show, remembered per pilot.</summary>
internal sealed class RadarFilters
{
    /// <summary>The dropdown's rows for the current client state.</summary>
    public static List<(string Label, SensorFilter Filter)> Options(GameClient c)
    {
        // Rows come in a fixed order: ores, families, tiers, hull classes, then the fixed and
        // skill-gated channels.
        var d = new List<(string Label, SensorFilter Filter)>();
        // Known materials first, then the families, then the rock sizes your sweeps put on record;
        // a swept rock whose ore is unknown contributes only its sweep tier and family.
        var ores = new SortedSet<int>();
        var families = new SortedSet<int>();
        var tiers = new SortedSet<int>();
        foreach (var r in c.Asteroids)
            if (r.OreKnown) { ores.Add((byte)r.Ore); families.Add((int)Ores.Family(r.Ore)); tiers.Add(Ores.Tier(r.Ore)); }
            else if (r.Swept)
            {
                tiers.Add(r.SweepTier);
                // A negative sweep family means the sweep did not settle a family.
                if (r.SweepFamily >= 0) families.Add(r.SweepFamily);
            }
        foreach (int o in ores) d.Add((Loc.Name(Ores.Name((OreType)o)), new SensorFilter(FilterChannel.Ore, (byte)o)));
        foreach (int f in families) d.Add((Loc.F("{0} family", Loc.T(((OreFamily)f).ToString())), new SensorFilter(FilterChannel.Family, (byte)f)));
        foreach (int t in tiers) d.Add((Loc.F("M{0} rocks", t), new SensorFilter(FilterChannel.Tier, (byte)t)));
        if ((SensorView.Layers(c) & ContactLayers.Tier) != 0)
            for (int k = 0; k < 4; k++) d.Add((Loc.T(ClassNames[k]), new SensorFilter(FilterChannel.HullClass, (byte)k)));
        d.Add((Loc.T("Wrecks"), new SensorFilter(FilterChannel.Wrecks)));
        d.Add((Loc.T("Lodes"), new SensorFilter(FilterChannel.Lodes)));
        d.Add((Loc.T("Mission places"), new SensorFilter(FilterChannel.Missions)));
        d.Add((Loc.T("Phenomena"), new SensorFilter(FilterChannel.Phenomena)));
        // Surveying's faint channels filter only once the ranks that open them are held.
        if (c.Skills.LiveRank("survey.ship_scanning") >= 5)
            d.Add((Loc.T("Wanted pilots"), new SensorFilter(FilterChannel.Wanted)));
        if (c.Skills.LiveRank("survey.planetary_survey") >= 5)
        {
            d.Add((Loc.T("Shelters"), new SensorFilter(FilterChannel.Hidden, (byte)HiddenKind.Shelter)));
            d.Add((Loc.T("Peoples under the ice"), new SensorFilter(FilterChannel.Hidden, (byte)HiddenKind.HiddenPeople)));
        }
        // Hidden colonies open at the planetary survey rank their gate names.
        if (c.Skills.LiveRank("survey.planetary_survey") >= HiddenColonies.Gate.Rank)
            d.Add((Loc.T("Hidden colonies"), new SensorFilter(FilterChannel.Hidden, (byte)HiddenKind.HiddenColony)));
        if (c.Skills.LiveRank("survey.deep_scanning") >= 4)
            d.Add((Loc.T("Buried wrecks"), new SensorFilter(FilterChannel.Hidden, (byte)HiddenKind.BuriedSite)));
        if (LatentLodes.Gate.Met(c.Skills.LiveRank))
            d.Add((Loc.T("Latent lodes"), new SensorFilter(FilterChannel.Hidden, (byte)HiddenKind.LatentLode)));
        // Anywhere sites: each is a filter the moment its gate is met.
        if (AnywhereSites.CoronaGate.Met(c.Skills.LiveRank))
            d.Add((Loc.T("Corona sites"), new SensorFilter(FilterChannel.Hidden, (byte)HiddenKind.Corona)));
        if (AnywhereSites.DeepCloudGate.Met(c.Skills.LiveRank))
            d.Add((Loc.T("Deep-cloud sites"), new SensorFilter(FilterChannel.Hidden, (byte)HiddenKind.DeepCloud)));
        if (AnywhereSites.VeiledNebulaGate.Met(c.Skills.LiveRank))
            d.Add((Loc.T("Veiled sites"), new SensorFilter(FilterChannel.Hidden, (byte)HiddenKind.Veiled)));
        if (AnywhereSites.DarkBodyGate.Met(c.Skills.LiveRank))
            d.Add((Loc.T("Dark bodies"), new SensorFilter(FilterChannel.Hidden, (byte)HiddenKind.DarkBody)));
        return d;
    }

    /// <summary>The number of filter slots the widget offers; three by default.</summary>
    public int Slots { get; set; } = 3;
    private readonly List<SensorFilter> _active = [];
    private string _pilot = "";
    public IReadOnlyList<SensorFilter> Active => _active;
    /// <summary>The dropdown is pulled open below the radar.</summary>
    public bool Open { get; set; }

    /// <summary>The active filters the pilot sees — capped at Slots so a widget shrunk from a
    ///  wider past never over-selects what is drawn (the stored slots stay for when it grows back).</summary>
    public IEnumerable<SensorFilter> Live => _active.Take(Slots);
    /// <summary>
    /// False when Slots is 0, even while stored filters remain.
    /// </summary>
    public bool Any => Slots > 0 && _active.Count > 0;
    public bool Has(SensorFilter f) => _active.Contains(f);
    /// <summary>Add or remove one chosen filter: false only when adding is refused
    ///  by the widget being full.</summary>
    public bool Toggle(SensorFilter f)
    {
        // Removal always succeeds, even for a stored filter beyond Slots.
        if (_active.Remove(f)) return true;
        // Hidden stored filters count toward the limit, so a shrunk widget refuses adds until some
        // are removed.
        if (_active.Count >= Slots) return false;
        _active.Add(f);
        return true;
    }
    public bool Matches(AsteroidView rock) => Live.Any(f => SensorPicture.RockMatches(f, rock));

    /// <summary>A contact against the active filters: only size-class filters match a contact.</summary>
    public bool Matches(ContactMarks m) => m.SizeClass >= 0
        && Live.Any(f => f.Channel == FilterChannel.HullClass && f.Class == m.SizeClass);

    public bool Wrecks => Live.Any(f => f.Channel == FilterChannel.Wrecks);
    public bool Missions => Live.Any(f => f.Channel == FilterChannel.Missions);
    public bool Phenomena => Live.Any(f => f.Channel == FilterChannel.Phenomena);
    /// <summary>Any of the ore, family, tier or lode filters live.</summary>
    public bool RockChannel => Live.Any(f => f.Channel is FilterChannel.Ore or FilterChannel.Family or FilterChannel.Tier
        or FilterChannel.Lodes);
    public bool ContactChannel => Live.Any(f => f.Channel == FilterChannel.HullClass);

    public static readonly string[] ClassNames = ["Light hulls", "Medium hulls", "Heavy hulls", "Capital hulls"];

    /// <summary>Remember the filters per pilot in the settings file. Best-effort: an unreadable
    ///  file leaves no filters set.</summary>
    public void Load(string path, string pilot)
    {
        _pilot = pilot;
        _active.Clear();
        try
        {
            // A missing file, a missing pilot entry, or a non-array entry leaves no filters set.
            if (!File.Exists(path) || JsonNode.Parse(File.ReadAllText(path))?["radarFilters"]?[pilot] is not JsonArray a) return;
            foreach (var o in a)
                if (o is JsonValue v && v.TryGetValue<int>(out int wide) && wide > 0 && wide <= 0xFFFF
                    && Enum.IsDefined((FilterChannel)(byte)(wide >> 8)) && (byte)(wide >> 8) != 0 && _active.Count < 8)
                    _active.Add(new SensorFilter((FilterChannel)(byte)(wide >> 8), (byte)wide));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException) { _active.Clear(); }
    }
    public bool Save(string path)
    {
        // Nothing is saved until Load has named a pilot.
        if (_pilot.Length == 0) return false;
        try
        {
            JsonObject root;
            // Other settings in the file are kept. An unparsable file, or a root that is not an
            // object, starts over as an empty object.
            try { root = File.Exists(path) && JsonNode.Parse(File.ReadAllText(path)) is JsonObject o ? o : []; }
            catch (JsonException) { root = []; }
            if (root["radarFilters"] is not JsonObject one) root["radarFilters"] = one = [];
            var arr = new JsonArray();
            // Every stored filter is written, including any beyond Slots, in the same packed form
            // Load reads.
            foreach (var f in _active) arr.Add(((int)f.Channel << 8) | f.Value);
            one[_pilot] = arr;
            // GetFullPath gives a bare file name a directory to create.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            return SettingsFile.Write(path, root.ToJsonString(new() { WriteIndented = true }));
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }
}
