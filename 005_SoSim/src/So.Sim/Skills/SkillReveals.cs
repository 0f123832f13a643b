using System.Text.Json;
using So.Catalog;
using So.Sim.Fitting;

namespace So.Sim.Skills;

/// <summary>
/// What knowing something shows a culture that knows lesser things — the
/// culture's word for a kind it has met. Neighbour exchange (O.10) carries
/// these books outward, and a carried archetype answers a stranger's gaze at
/// the kind rung (spath-О11 step 3d): a culture that has learned what Beam is
/// names a Helios beam as a beam before it names its make.
///
/// The key is <c>kind:id</c> (a skill, a fitting kind) and the value is a
/// list of kinds it reveals; one level is all anyone teaches, the model's own
/// rule — the chain the player climbs is the chain they teach.
/// </summary>
public static class SkillReveals
{
    public static readonly CatalogPart<IReadOnlyDictionary<string, string[]>> Part =
        new("reveals", Load);

    /// <summary>
    /// Looked up through the current catalog set on every access, so nothing is cached here.
    /// </summary>
    public static IReadOnlyDictionary<string, string[]> Table
        => CatalogSet.Current.Get(Part);

    private static IReadOnlyDictionary<string, string[]> Load(CatalogSet set)
    {
        using var stream = set.Files.Open("reveals.json");
        var file = JsonSerializer.Deserialize<File>(stream, new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            ReadCommentHandling = JsonCommentHandling.Skip
        });
        // A file that reads as null gives an empty table. Keys compare ordinally, so their case
        // matters.
        return new Dictionary<string, string[]>(file?.Reveals ?? [], StringComparer.Ordinal);
    }

    /// <summary>
    /// An unknown key reveals nothing rather than throwing.
    /// </summary>
    public static IReadOnlyList<string> For(string key)
        => Table.TryGetValue(key, out string[] v) ? v : [];

    /// <summary>
    /// The kind keys a fitting kind reveals: its sort, and (unless
    /// <paramref name="kindOnly"/>) the properties the spec sheet prints for
    /// it — engine, jump/tractor/interdiction drive, detection, sensor, cloak,
    /// counter-stealth, screens, the solar-point shelf. Used at the end of the
    /// tick to make carried books answer the kind rung of the gaze.
    /// </summary>
    public static IEnumerable<string> ModuleKeys(ModuleDef m, bool kindOnly = false)
    {
        var keys = new List<string>();
        if (m.Beam != null) keys.Add("beam");
        if (m.Driver is { } d)
            keys.Add(d.Kind switch { ShotKind.Bolt => "pulse", ShotKind.Rocket or ShotKind.Mine => "rocket",
                ShotKind.Missile => "missile", _ => d.AimHalfArc > 0 ? "pulse" : "driver" });
        if (m.Mining != null) keys.Add(m.RootId.Contains("rock_drill", StringComparison.Ordinal)
            ? "rock_drill" : "mining");
        if (m.Scoop != null) keys.Add("scoop");
        if (m.Bay != null) keys.Add("bay");
        // A codex kind reveals only its sort (kindOnly): its modifiers (heat,
        // strength, ships, the rng word) belong to the sight that reads it.
        if (kindOnly) { foreach (string k in keys) yield return "module:" + k; yield break; }
        // The "what it is" keys, learned only when the board actually has one —
        // the Engines row tints a thruster a culture met, the rest of the chain
        // unknown.
        if (m.ThrustKn > 0) keys.Add("engine");
        if (m.Tractor != null) keys.Add("tractor");
        if (m.Interdiction != null) keys.Add("interdiction");
        if (m.Dampener != null) keys.Add("dampener");
        if (m.Collector != null) keys.Add("collector");
        if (m.FuelScoop > 0) keys.Add("fuel_scoop");
        if (m.Afterburner) keys.Add("afterburner");
        if (m.LongJumpSkip > 0) keys.Add("long_jump");
        // The same rule as the Engines row: the module turns the value it
        // establishes — an opaque piece meets detection when it carries one.
        if (m.DetectionKm > 0 || m.SensorFactor != 1) keys.Add("sensor");
        if (m.TranslatorCap > 0) keys.Add("translator");
        if (m.AdapterModules > 0) keys.Add("adapter");
        if (m.FieldRefineryTph > 0) keys.Add("field_refinery");
        if (m.Concealment > 0) keys.Add("concealment");
        if (m.CloakStrength > 0) keys.Add("cloak");
        if (m.TrackerStrength > 0) keys.Add("tracker");
        if (m.JammerStrength > 0) keys.Add("jammer");
        if (m.IntrusionRange > 0) keys.Add("intrusion");
        if (m.Counter != null) keys.Add("counter");
        if (m.Standard == SocketStandard.Organic) keys.Add("grown");
        if (m.PointDefence != null) keys.Add("point_defence");
        if (m.Decoy != null) keys.Add("decoy");
        if (m.Emp != null) keys.Add("emp");
        if (m.ShieldBoost > 0) keys.Add("shield");
        if (m.ArmourBoost > 0 || m.HullBoost > 0) keys.Add("armour");
        if (m.EmpProtection > 0) keys.Add("emp_shielding");
        if (m.BoardingPoints > 0) keys.Add("clamp");
        if (m.HatchGuard > 0) keys.Add("guard");
        // S and any other size add no suffix, and XL and XXL share one. A beam on an M module
        // yields "module:beam" and "module:beam.m".
        string size = m.Type.Size switch { ModuleSize.M => ".m", ModuleSize.L => ".l",
            ModuleSize.XL or ModuleSize.XXL => ".capital", _ => "" };
        foreach (string k in keys)
        {
            yield return "module:" + k;
            if (size.Length > 0)
                yield return "module:" + k + size;
        }
    }

    /// <summary>
    /// The kind keys someone met that this culture already knows, with what
    /// each reveals added — how many it met (for the note in the log).
    /// </summary>
    public static int Meet(SkillSet set, IEnumerable<string> keys)
    {
        int hits = 0;
        foreach (string key in keys)
        foreach (string kind in For(key))
            if (set.Encounter(kind)) hits++;
        return hits;
    }

    private sealed class File
    {
        public Dictionary<string, string[]> Reveals { get; set; } = new();
    }
}
