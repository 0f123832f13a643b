using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using So.Sim.World;

namespace So.Sim.Fitting;

/// <summary>
/// The module set, as one file: modules.json, kept beside the rest of the data the game ships.
///
/// The file holds one object per module and only what differs from a blank object of its
/// shape; the blank values are the ones listed in Blanks.
/// </summary>
public static class ModuleCatalog
{
    public const int Schema = 1;
    public const string FileName = "modules.json";

    /// <summary>One blank stats instance per shape, to compare against when writing.</summary>
    private static readonly Dictionary<Type, object> Blanks = new()
    {
        [typeof(ModuleDef)] = new ModuleDef("", "", default, 0, 0),
        [typeof(BeamStats)] = new BeamStats(0, 0, 0, 0, 0, 0, 0, 0),
        [typeof(DriverStats)] = new DriverStats(0, 0, 0, 0, 0, 0, 0),
        [typeof(MiningStats)] = new MiningStats(0, 0),
        [typeof(ScoopStats)] = new ScoopStats(0, 0),
        [typeof(TractorStats)] = new TractorStats(0, 0, 1),
        [typeof(BayStats)] = new BayStats(0),
        [typeof(LightStats)] = new LightStats(0, 0, 0),
        [typeof(CollectorStats)] = new CollectorStats(default, 0, 0),
        [typeof(PointDefenceStats)] = new PointDefenceStats(0, 0, 0),
        [typeof(DecoyStats)] = new DecoyStats(0, 0, 1),
        [typeof(EmpStats)] = new EmpStats(0, 0, 0),
        [typeof(InterdictionStats)] = new InterdictionStats(0, 0, 0, 0, 0, 0),
        [typeof(DampenerStats)] = new DampenerStats(0, 0, 0),
        [typeof(ShardScreenStats)] = new ShardScreenStats(0, 0, 0),
        [typeof(RepairBeamStats)] = new RepairBeamStats(0, 0),
        [typeof(ScannerStats)] = new ScannerStats(default, 0, 0, 0),
        [typeof(UniqueStats)] = new UniqueStats(),
        [typeof(HazardResist)] = default(HazardResist),
    };

    /// <summary>
    /// The properties are settable so the reader can fill them. Modules starts empty, so a file
    /// with no modules key loads as no modules rather than null.
    /// </summary>
    private sealed class FileModel
    {
        public int Schema { get; set; }
        public List<ModuleDef> Modules { get; set; } = [];
    }

    /// Leaves the computed properties out of the file - Multiplier and NameRoot are
    /// written from Factor and id, so a hand-edit of those would not survive the
    /// reload and is refused rather than honoured.
    private static void SkipComputed(JsonTypeInfo info)
    {
        if (info.Kind != JsonTypeInfoKind.Object) return;
        var ctor = CtorNames(info.Type);
        // Walks backwards so that RemoveAt does not shift the entries still to be checked.
        for (int i = info.Properties.Count - 1; i >= 0; i--)
            if (info.Properties[i].Set == null && !ctor.Contains(info.Properties[i].Name))
                info.Properties.RemoveAt(i);
    }

    /// Ctor parameters name the wire: declared members are PascalCase and the
    /// camel-case policy maps them to the file's own names.
    private static HashSet<string> CtorNames(Type type) =>
        new(type.GetConstructors().MaxBy(c => c.GetParameters().Length)?.GetParameters()
            .Select(p => p.Name) ?? [], StringComparer.OrdinalIgnoreCase);

    private static void OmitBlanks(JsonTypeInfo info)
    {
        // Types missing from Blanks write every field, even in the compact form.
        if (info.Kind != JsonTypeInfoKind.Object || !Blanks.TryGetValue(info.Type, out var blank)) return;
        var ctor = CtorNames(info.Type);
        // Constructor parameters are always written, and only the other readable members are
        // compared with the blank.
        foreach (var p in info.Properties)
            if (!ctor.Contains(p.Name) && p.Get != null)
            {
                // The blank's value is read once, when the contract is built, and each write
                // compares against it.
                var defaults = p.Get(blank);
                p.ShouldSerialize = (_, v) => !Equals(v, defaults);
            }
    }

    private static JsonSerializerOptions Options(bool omitBlanks)
    {
        var resolver = new DefaultJsonTypeInfoResolver { Modifiers = { SkipComputed } };
        if (omitBlanks) resolver.Modifiers.Add(OmitBlanks);
        // Reading is strict: numbers in quotes, enum integers and unknown keys all throw. Comments
        // and trailing commas are let through.
        return new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            WriteIndented = true,
            IgnoreReadOnlyProperties = true,
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
            NumberHandling = JsonNumberHandling.Strict,
            UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
            Converters = { new ModuleTypeConverter(), new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, allowIntegerValues: false) },
            TypeInfoResolver = resolver,
        };
    }

    private static readonly JsonSerializerOptions Compact = Options(omitBlanks: true);
    private static readonly JsonSerializerOptions Full = Options(omitBlanks: false);

    /// <summary>ModuleType writes as its code and parses through ModuleType.TryParse, which
    /// every shape speaks - no second name for a type, and an unknown one is refused.</summary>
    private sealed class ModuleTypeConverter : JsonConverter<ModuleType>
    {
        /// <summary>
        /// A null or non-string token is refused as well, with its token type standing in for the
        /// name in the message.
        /// </summary>
        public override ModuleType Read(ref Utf8JsonReader reader, Type t, JsonSerializerOptions o) =>
            reader.TokenType == JsonTokenType.String && ModuleType.TryParse(reader.GetString(), out var x)
                ? x
                : throw new JsonException("unknown module type " + (reader.TokenType == JsonTokenType.String ? reader.GetString() : reader.TokenType.ToString()));

        public override void Write(Utf8JsonWriter writer, ModuleType value, JsonSerializerOptions o) =>
            writer.WriteStringValue(value.Code);
    }

    /// <summary>The file as committed: blanks omitted, one module per line.</summary>
    public static string Write(IReadOnlyList<ModuleDef> modules) => JsonSerializer.Serialize(new FileModel
    {
        Schema = Schema,
        Modules = modules.ToList(),
    }, Compact).ReplaceLineEndings("\n") + "\n";

    /// <summary>Every field written out - for diffing a constructed catalog against a
    /// reloaded one, where an omitted blank would hide a changed field.</summary>
    public static string Dump(IReadOnlyList<ModuleDef> modules) => JsonSerializer.Serialize(modules, Full);

    /// <summary>Parses and validates a document. Throws FormatException with a location.</summary>
    public static IReadOnlyList<ModuleDef> Load(string json)
    {
        FileModel file;
        try
        {
            // A document that is the literal null deserializes to null and is reported as empty.
            file = JsonSerializer.Deserialize<FileModel>(json, Compact)
                ?? throw new FormatException("modules.json is empty");
        }
        catch (JsonException e) { throw new FormatException("modules.json: " + e.Message); }

        // This is checked only after a full parse, so a file of another schema whose shape no
        // longer fits fails on the JSON error instead.
        if (file.Schema != Schema)
            throw new FormatException($"modules.json: schema {file.Schema}, this build reads {Schema}");

        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var m in file.Modules)
        {
            if (m == null) throw new FormatException("modules.json: an empty row");
            // The prefix alone is refused: at least one character must follow it.
            if (!m.Id.StartsWith("core:module/", StringComparison.Ordinal) || m.Id.Length <= "core:module/".Length)
                throw new FormatException("modules.json: bad id '" + m.Id + "'");
            if (!ids.Add(m.Id)) throw new FormatException("modules.json: " + m.Id + " appears twice");
            if (string.IsNullOrWhiteSpace(m.Name))
                throw new FormatException("modules.json: " + m.Id + " has no name");
            // NaN and the infinities are refused, while zero is allowed for both.
            if (!double.IsFinite(m.DrawPu) || m.DrawPu < 0 || !double.IsFinite(m.MassTonnes) || m.MassTonnes < 0)
                throw new FormatException("modules.json: " + m.Id + " draw or mass is not a finite, non-negative number");
            // A people's version is made from its source at load, never listed: a
            // listed one would be a second row that could drift from it.
            if (m.BaseId != null || m.AdaptedFrom.HasValue)
                throw new FormatException("modules.json: " + m.Id + " is a people's version; those lines are derived, never listed");
        }
        return file.Modules;
    }
}
