/*
 * Converts a markdown showcase document into a JSON file of records, and turns that JSON back into
 * ShowcaseRecord objects. Extract scans the indented `minor_species:` block line by line, keeping
 * each field's value and trailing comment apart. It then joins a specialty onto each record from a
 * pipe table, matched by nickname, and serializes the result with sorted keys and "\n" line
 * endings. Load deserializes the same model and maps each entry through From. From uses the List
 * and Map flow-list parsers and the word-to-enum lookups to build typed fields, with a default for
 * anything missing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using So.Sim.Economy;
using So.Sim.Mining;

namespace So.Sim.History;

/// <summary>
/// Turns species_showcase.md into species_showcase.json and reads that JSON
/// back into showcase records.
///
/// The structured fields are pulled out of the `minor_species:` block and
/// re-emitted as JSON, trailing comments ride along in their own section,
/// and the resource index is read for each species' specialty.
/// </summary>
public static class ShowcaseSource
{
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    private sealed class FileModel
    {
        public int Version { get; set; } = 1;

        /// <summary>
        /// Records keep the order they appear in the source, and Load numbers them from 1 in that
        /// order.
        /// </summary>
        public List<Entry> Records { get; set; } = [];
    }

    /// <summary>One showcase record: its keys are the YAML's, verbatim.</summary>
    private sealed class Entry
    {
        public string Id { get; set; } = "";

        /// <summary>
        /// Ordinal sorted dictionaries make the JSON key order fixed whatever the source order, so
        /// the same input always serializes to the same bytes.
        /// </summary>
        public SortedDictionary<string, string> Fields { get; set; } =
            new(StringComparer.Ordinal);

        // Trailing comments of the plain fields, by field key.
        public SortedDictionary<string, string> Comments { get; set; } =
            new(StringComparer.Ordinal);

        /// <summary>
        /// Stays null when no resource-table row matches the record's nickname; From then leaves
        /// Specialty null.
        /// </summary>
        public SortedDictionary<string, string>? Specialty { get; set; }
    }

    public static string Extract(string speciesShowcase, string resourcesIndustry)
    {
        FileModel model = new();
        // Line endings are normalized first so that the indent counts and TrimEnd comparisons
        // below see the same text on any platform.
        string[] lines = speciesShowcase.Replace("\r\n", "\n").Split('\n');

        // The header must sit at exactly two spaces of indent; only trailing whitespace is
        // ignored.
        var start = Array.FindIndex(lines, l => l.TrimEnd() == "  minor_species:");
        if (start < 0)
        {
            throw new InvalidDataException("species_showcase.md has no minor_species block.");
        }

        // Records run until the next key at two-space indent.
        Entry? current = null;
        for (int i = start + 1; i < lines.Length; i++)
        {
            var line = lines[i];
            if (line.Trim().Length == 0)
            {
                continue;
            }
            // Indent counts leading whitespace characters, so a tab counts as one.
            int indent = line.Length - line.TrimStart().Length;
            // Any non-blank line at two spaces or less closes the block, so later top-level keys
            // are never read as fields.
            if (indent <= 2)
            {
                break;
            }
            var text = line.Trim();
            if (indent == 4 && text.StartsWith("- id:", StringComparison.Ordinal))
            {
                // A record begins at four spaces with "- id:". For example, "    - id: abc" gives
                // Id "abc".
                current = new Entry { Id = text["- id:".Length..].Trim() };
                model.Records.Add(current);
                // The id is also copied into Fields, so it is serialized with the other fields as
                // well as in Id.
                current.Fields["id"] = current.Id;
                continue;
            }
            // Lines before the first record, and lines nested deeper than six spaces, are skipped
            // rather than attached to a field.
            if (current is null || indent != 6)
            {
                continue;
            }
            // colon > 0 requires a non-empty key; a later line with the same key overwrites the
            // earlier one.
            var colon = text.IndexOf(':');
            if (colon > 0)
            {
                var key = text[..colon].Trim();
                var (value, comment) = StripComment(text[(colon + 1)..].Trim());
                // A field with only a comment stores the comment and no value, so From's F reads
                // it as "".
                if (value.Length > 0)
                {
                    current.Fields[key] = value;
                }
                if (comment.Length > 0)
                {
                    current.Comments[key] = comment;
                }
            }
        }

        // The specialty is a resource-index column, not a showcase field, so
        // it is read from its source and joined back in by species.
        foreach (var raw in resourcesIndustry.Replace("\r\n", "\n").Split('\n'))
        {
            // Only table body lines beginning with "| " are considered; prose and other markdown
            // are skipped.
            if (!raw.StartsWith("| ", StringComparison.Ordinal))
            {
                continue;
            }
            var cells = raw.Trim().Trim('|').Split('|').Select(c => c.Trim()).ToArray();
            // | Species | Species specialty | Best gameplay slot | Inspiration | Standout goods |
            if (cells.Length != 5 || cells[0] == "Species" || cells[0].StartsWith("---", StringComparison.Ordinal))
            {
                continue;
            }
            // The specialty cell must read like Name ("gloss"). Without an opening parenthesis the
            // row is ignored.
            var open = cells[1].IndexOf('(');
            if (open < 0)
            {
                continue;
            }
            var name = cells[1][..open].Trim();
            // The gloss is everything after the "(" with the trailing ")" removed and surrounding
            // quotes and spaces trimmed.
            var gloss = cells[1][(open + 1)..].Trim().TrimEnd(')').Trim('"', ' ');
            foreach (var entry in model.Records)
            {
                // A row matches when the species cell contains the nickname, ignoring case. A
                // later matching row replaces an earlier one, and one row may match several
                // records.
                if (entry.Fields.TryGetValue("nickname", out var nick) &&
                    cells[0].Contains(nick, StringComparison.OrdinalIgnoreCase))
                {
                    entry.Specialty = new SortedDictionary<string, string>(StringComparer.Ordinal)
                    {
                        ["name"] = name,
                        ["gloss"] = gloss,
                        ["slot"] = cells[2],
                        ["inspiration"] = cells[3],
                        ["standout"] = cells[4],
                    };
                }
            }
        }

        // Checked only after the join, since an empty block is the only way to reach here with no
        // records.
        if (model.Records.Count == 0)
        {
            throw new InvalidDataException("no showcase records found.");
        }

        // Serializer line endings are forced to "\n" and a final newline is added, so the output
        // is byte-stable across platforms.
        return JsonSerializer.Serialize(model, Options).ReplaceLineEndings("\n") + "\n";
    }

    /// <summary>
    /// Splits a field value into value and trailing comment at the first "#" that is outside quotes
    /// and brackets and is at the start or follows a space. For example, [a#b, "x # y"] # note
    /// gives value [a#b, "x # y"] and comment "note".
    /// </summary>
    private static (string Value, string Comment) StripComment(string s)
    {
        // A [#] inside a quoted string or a bracketed list is data, not a
        // comment.
        var depth = 0;
        var quoted = false;
        for (var i = 0; i < s.Length; i++)
        {
            var c = s[i];
            if (c == '"')
            {
                // A double quote toggles quoting; escaped quotes are not recognized.
                quoted = !quoted;
            }
            else if (!quoted && c is '[' or '{')
            {
                depth++;
            }
            else if (!quoted && c is ']' or '}')
            {
                depth--;
            }
            else if (!quoted && depth == 0 && c == '#' && (i == 0 || s[i - 1] == ' '))
            {
                return (s[..i].Trim(), s[(i + 1)..].Trim());
            }
        }
        // No comment marker found: the whole trimmed text is the value and the comment is "".
        return (s.Trim(), "");
    }

    // ------------------------------------------------------------------
    // Read-back.
    // ------------------------------------------------------------------

    /// <summary>A flow list or a single value. [[]] and [""] are empty lists.</summary>
    public static string[] List(string raw)
    {
        // Text that is not bracketed becomes a one-item list holding the unquoted value, while
        // empty text gives an empty list.
        raw = raw.Trim();
        if (raw.Length == 0)
        {
            return [];
        }
        if (!raw.StartsWith('[') || !raw.EndsWith(']'))
        {
            return [Unquote(raw)];
        }
        var items = new List<string>();
        var depth = 0;
        var quoted = false;
        var start = 1;
        // The scan runs between the outer brackets and splits on commas only at depth zero outside
        // quotes. For example, [a, "b, c", [d]] gives a, b, c as one item, and [d].
        for (var i = 1; i < raw.Length - 1; i++)
        {
            var c = raw[i];
            if (c == '"')
            {
                quoted = !quoted;
            }
            else if (!quoted && c is '[' or '{')
            {
                depth++;
            }
            else if (!quoted && c is ']' or '}')
            {
                depth--;
            }
            else if (!quoted && depth == 0 && c == ',')
            {
                items.Add(Unquote(raw[start..i].Trim()));
                start = i + 1;
            }
        }
        // Whatever follows the last comma is the final item. A lone [] or "" as the only item
        // counts as an empty list, so [[]] and [""] both return none.
        var last = raw[start..^1].Trim();
        if (last.Length > 0 && !(items.Count == 0 && last is "[]" or "\"\""))
        {
            items.Add(Unquote(last));
        }
        return items.ToArray();
    }

    /// <summary>
    /// Parses a flow map by reusing List on the same contents in brackets, then splitting each
    /// entry at its first colon. For example, {to: "x", y: z} gives to=x and y=z. Entries without a
    /// key are dropped, and non-map text gives an empty map.
    /// </summary>
    public static IReadOnlyDictionary<string, string> Map(string raw)
    {
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        raw = raw.Trim();
        if (!raw.StartsWith('{') || !raw.EndsWith('}'))
        {
            return map;
        }
        foreach (var entry in List("[" + raw[1..^1] + "]"))
        {
            var colon = entry.IndexOf(':');
            if (colon > 0)
            {
                map[entry[..colon].Trim()] = Unquote(entry[(colon + 1)..].Trim());
            }
        }
        return map;
    }

    /// <summary>
    /// Removes one pair of surrounding double quotes; a lone quote or unquoted text is returned
    /// unchanged.
    /// </summary>
    private static string Unquote(string s) =>
        s.Length >= 2 && s[0] == '"' && s[^1] == '"' ? s[1..^1] : s;

    /// <summary>Rebuilds records from the generated JSON.</summary>
    public static IReadOnlyList<ShowcaseRecord> Load(string json)
    {
        var model = JsonSerializer.Deserialize<FileModel>(json, Options)
            ?? throw new InvalidDataException("empty showcase file");
        // Ordinals are 1-based positions in the file's record list.
        return model.Records.Select((e, i) => From(e, i + 1)).ToArray();
    }

    private static ShowcaseRecord From(Entry e, int ordinal)
    {
        // A missing field reads as "", so every parser below must handle empty input.
        string F(string key) => e.Fields.GetValueOrDefault(key, "");
        // Invariant culture; anything that does not parse takes the fallback.
        static int Int(string raw, int fallback = 0) => int.TryParse(
            raw, System.Globalization.NumberStyles.Integer, CultureInfo.InvariantCulture, out int v)
            ? v
            : fallback;
        static double Dbl(string raw, double fallback = 0) => double.TryParse(
            raw, System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out double v)
            ? v
            : fallback;

        // StageOf throws on an unknown stage word, so one bad record fails the whole Load.
        var (kind, stage, peak) = StageOf(F("stage"));

        // Only a minor whose peak lies past its stage has fallen; an unset
        // fall time reads as -3000.
        var fell = kind == ShowcaseKind.People && peak > stage
            ? Math.Max(0, -Int(F("fell_at_t"), -3000))
            : 0;

        var jumps = Int(F("jumps_from_core"), 0);
        var systemsRaw = Int(F("systems"), 1);

        var traits = new PeopleTraits
        {
            FuelPriceMult = Dbl(F("fuel_price_mult"), 1),
            ExactDayPremium = Dbl(F("exact_day_delivery_premium"), 0),
            BuysPremium = List(F("buys_premium")),
        };

        // The "to" key of language_link is preferred, then the "link" key of language, then "".
        var language = Map(F("language_link"));
        var languageLink = language.GetValueOrDefault("to") ??
                           Map(F("language")).GetValueOrDefault("link", "");

        // Hex colours in the order the record lists them; unparsable or zero
        // entries are dropped.
        var palette = F("palette")
            .Split(["#"], StringSplitOptions.RemoveEmptyEntries)
            .Skip(1)
            .Select(p => p.Length >= 6 &&
                            uint.TryParse(p.AsSpan(0, 6), System.Globalization.NumberStyles.HexNumber,
                                          CultureInfo.InvariantCulture, out uint c) ? c : 0u)
            .Where(c => c != 0)
            .ToArray();

        // DnaTrait comes from the trailing comment of dna_ref, not its value: underscores become
        // spaces and ", " becomes "; ".
        var dna = e.Comments.GetValueOrDefault("dna_ref", "").Replace('_', ' ').Replace(", ", "; ");

        ShowcaseSpecialty? specialty = null;
        // The specialty keys are read with the indexer, so they must all exist; Extract always
        // writes all five.
        if (e.Specialty is { } s)
        {
            specialty = new ShowcaseSpecialty
            {
                Name = s["name"],
                Gloss = s["gloss"],
                Slot = SlotIdOf(s["slot"]),
                Formation = FormationOf(s["inspiration"]),
                Standout = s["standout"],
            };
        }

        return new ShowcaseRecord
        {
            Id = e.Id,
            Ordinal = ordinal,
            Nickname = F("nickname"),
            NicknameForm = F("nickname_form"),
            Kind = kind,
            Stage = stage,
            Peak = peak,
            Biology = BiologyOf(F("body_plan")),
            Habitat = HabitatOf(e, BiologyOf(F("body_plan"))),
            NamingFocus = F("naming_focus").Replace('_', ' '),
            Rarity = F("rarity"),
            Systems = Math.Max(1, systemsRaw),
            Region = RegionOf(F("region"), jumps),
            FoundedYearsAgo = fell > 0 ? 9000 : F("stage") == "singular" ? 60000 : FoundedByStage[(byte)stage],
            FellYearsAgo = fell,
            Sense = SenseOf(e),
            Seeds = List(F("seeds")),
            Sells = List(F("sells")),
            Makers = F("makers"),
            HullSlot = F("dna_ref"),
            DnaTrait = dna,
            Palette = palette.ToArray(),
            Traits = traits,
            StageLock = F("history_lock").Length > 0 ? "scheduled" : "",
            LanguageLink = languageLink,
            Specialty = specialty,
            InElderHulk = F("stage") == "singular",
        };
    }

    /// <summary>Founding year by stage when nothing in the record pins it.</summary>
    // Indexed by Stage. A lookup, not an arithmetic series: the steps are
    // unequal and this must round-trip byte-identically.
    private static readonly int[] FoundedByStage = [0, 20000, 9000, 4000, 2500, 1800, 1200, 900, 700, 600];

    /// <summary>The stage words the records say, each split into the kind of
    /// showcase, the stage the record sits at now and the peak it reached.</summary>
    public static (ShowcaseKind Kind, Stage Stage, Stage Peak) StageOf(string word) => word switch
    {
        "fallen_orbital" => (ShowcaseKind.People, Stage.Industrial, Stage.Orbital),
        "singular" => (ShowcaseKind.People, Stage.Orbital, Stage.Orbital),
        "space_fauna" => (ShowcaseKind.Fauna, Stage.StoneAge, Stage.StoneAge),
        "wildlife_world" => (ShowcaseKind.Wildlife, Stage.StoneAge, Stage.StoneAge),
        "stone_age" => (ShowcaseKind.People, Stage.StoneAge, Stage.StoneAge),
        "neolithic_early_metal" => (ShowcaseKind.People, Stage.Farming, Stage.Farming),
        "pre_industrial" => (ShowcaseKind.People, Stage.PreIndustrial, Stage.PreIndustrial),
        "pre_industrial_fallen" => (ShowcaseKind.People, Stage.PreIndustrial, Stage.Spacefaring),
        "industrial" => (ShowcaseKind.People, Stage.Industrial, Stage.Industrial),
        "electric_to_computing" => (ShowcaseKind.People, Stage.Electric, Stage.Electric),
        "orbital_single_system" => (ShowcaseKind.People, Stage.Orbital, Stage.Orbital),
        "minor_spacefaring" => (ShowcaseKind.People, Stage.Spacefaring, Stage.Spacefaring),
        "minor_power" => (ShowcaseKind.People, Stage.MinorPower, Stage.MinorPower),
        _ => throw new InvalidDataException($"unknown showcase stage '{word}'"),
    };

    /// <summary>
    /// Body-plan words map to Biology values by this table; an unknown word throws.
    /// </summary>
    public static Biology BiologyOf(string word) => word switch
    {
        "colonial" => Biology.Colonial,
        "tetrapod" => Biology.Tetrapod,
        "biped" => Biology.Biped,
        "aquatic" => Biology.Electric,
        "serpentine" => Biology.Serpentine,
        "hexapod" => Biology.Plated,
        "floater" => Biology.Floating,
        "lithic" => Biology.Lithic,
        "radial" => Biology.Radial,
        "sessile" => Biology.Rooted,
        // A body carried in a borrowed shell counts as plated.
        "shell_borrower" => Biology.Plated,
        _ => throw new InvalidDataException($"unknown showcase body plan '{word}'"),
    };

    /// <summary>
    /// Unknown or missing region words do not throw; they give an empty origin with both bands
    /// Near. The jump count passes through unchanged.
    /// </summary>
    private static ShowcaseRegion RegionOf(string region, int jumps) => region switch
    {
        "sol_near_frontier" => new ShowcaseRegion("sol", ShowcaseBand.Near, ShowcaseBand.Near, jumps),
        "sol_near_mid_frontier" => new ShowcaseRegion("sol", ShowcaseBand.Near, ShowcaseBand.Middle, jumps),
        "mid_frontier" or "near_mid_frontier_belts" => new ShowcaseRegion("sol", ShowcaseBand.Middle, ShowcaseBand.Middle, jumps),
        "deep_frontier" => new ShowcaseRegion("sol", ShowcaseBand.Deep, ShowcaseBand.Deep, jumps),
        "tide_frontier" => new ShowcaseRegion("organic", ShowcaseBand.Near, ShowcaseBand.Near, jumps),
        "inside_org_alloc" => new ShowcaseRegion("ai", ShowcaseBand.Near, ShowcaseBand.Near, jumps),
        _ => new ShowcaseRegion("", ShowcaseBand.Near, ShowcaseBand.Near, jumps),
    };

    /// <summary>
    /// The native world's climate, read off the record's world, habitats and
    /// home fields; the body plan is the fallback where none of them names a
    /// climate.
    /// </summary>
    private static Habitat HabitatOf(Entry e, Biology bio)
    {
        // The three fields are joined with spaces and searched as one string, so a climate word in
        // any of them counts.
        var prose = $"{e.Fields.GetValueOrDefault("world", "")} " +
                    $"{e.Fields.GetValueOrDefault("habitats", "")} " +
                    e.Fields.GetValueOrDefault("home", "");
        // Order matters where a record names two: the first match wins.
        (string Word, Habitat Habitat)[] climates =
        [
            ("gas_giant", Habitat.GasGiant),
            ("volcanic", Habitat.Volcanic),
            ("archipelago", Habitat.Ocean),
            ("hot_desert", Habitat.Desert),
            ("cold_heavy", Habitat.Tundra),
            ("cloud_wrapped", Habitat.Stratosphere),
            ("ice_moon", Habitat.IceMoon),
            ("ancient_hull", Habitat.Hull),
            ("circumbinary", Habitat.Circumbinary),
        ];
        foreach (var (word, habitat) in climates)
        {
            if (prose.Contains(word, StringComparison.Ordinal))
            {
                return habitat;
            }
        }
        // When no climate word appears, the body plan decides; body plans not listed here default
        // to Garden.
        return bio switch
        {
            Biology.Radial => Habitat.Ocean,
            Biology.Plated => Habitat.Caverns,
            Biology.Rooted => Habitat.Tundra,
            Biology.Lithic => Habitat.Volcanic,
            Biology.Floating => Habitat.GasGiant,
            _ => Habitat.Garden,
        };
    }

    /// <summary>What the record senses through, read off its senses and
    /// modality fields.</summary>
    private static string SenseOf(Entry e)
    {
        // Senses and modality are searched together as one string.
        var m = e.Fields.GetValueOrDefault("senses", "") + " " +
                e.Fields.GetValueOrDefault("modality", "");
        // The checks run in priority order. For example, "vocal seismic" skips the first branch
        // and gives "touch and vibration". Text with none of the keywords falls through to
        // "sound".
        if (m.Contains("echolocation", StringComparison.Ordinal) ||
            (m.Contains("vocal", StringComparison.Ordinal) && !m.Contains("seismic", StringComparison.Ordinal)))
        {
            return "sound";
        }
        if (m.Contains("seismic", StringComparison.Ordinal) || m.Contains("vibration", StringComparison.Ordinal))
        {
            return "touch and vibration";
        }
        if (m.Contains("lateral_line", StringComparison.Ordinal))
        {
            return "pressure";
        }
        return m.Contains("eye", StringComparison.Ordinal) ||
               m.Contains("photosynthetic", StringComparison.Ordinal) ||
               m.Contains("calcite", StringComparison.Ordinal)
            ? "colour"
            : "sound";
    }

    /// <summary>A slot cell names a commodity or exotic material, possibly with
    /// prose before it. Matched by name, case-folded; a miss is "".</summary>
    public static string SlotIdOf(string cell)
    {
        // The name follows the last "as ".
        static string Tail(string s)
        {
            // Text after the last "as " is taken as the name. For example, "sold as Salt" gives
            // "Salt"; without "as " the whole cell is used.
            var at = s.LastIndexOf("as ", StringComparison.Ordinal);
            return at >= 0 ? s[(at + 3)..].Trim() : s.Trim();
        }

        var name = Tail(cell);
        // Commodities are searched before exotic materials, so a name in both resolves to the
        // commodity id.
        var commodity = EconomyCatalog.Default.Commodities
            .FirstOrDefault(c => c.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (commodity is not null)
        {
            return commodity.Id;
        }
        return ExoticMaterials.All
            .FirstOrDefault(m => m.Name.Equals(name, StringComparison.OrdinalIgnoreCase))?.Id ?? "";
    }

    public static string FormationOf(string cell)
    {
        // The first formation in list order with any keyword found in the cell wins, ignoring
        // case. No match gives "".
        foreach (var f in Specialties.Formations)
        {
            if (f.Keywords.Any(k => cell.Contains(k, StringComparison.OrdinalIgnoreCase)))
            {
                return f.Id;
            }
        }
        return "";
    }
}
