/*
 * Builds a fixed table of hull marking styles, one per id, covering nameplate, number, emblem and
 * killmark slots for each people. Static initialisation runs in a set order: the list is built,
 * indexed by id, and a per-(people, slot) default table is filled from a whitelist. Lookups then
 * go through Find, Default and For; For decides whether a style the hull is wearing may replace
 * the people's default. RaceTeams adds three styles per team, all filed under the people "sol",
 * and gives their ids.
 */
namespace So.Contracts;

/// <summary>
/// The handwriting each people puts on a hull: name plates, hull numbers, emblems and
/// kill tallies, looked up by id. Each people has a default per slot, and a worn style
/// is used instead when it fits the slot and was either earned or belongs to that people.
/// </summary>
public static class MarkingStyles
{
    /// <summary>
    /// Colour values shared by several styles below, so changing one changes every style that uses
    /// it (Navy is the plate of both default Sol nameplate and number styles; Bone and Black appear
    /// across Sol, pirate and tither entries).
    /// </summary>
    const uint Navy = 0x1C2A46, Bone = 0xE8E6DC, Black = 0x141210;

    // ----------------------------------------------------------------- the table

    /// <summary>Every style the build knows by id.</summary>
    public static readonly IReadOnlyList<MarkingStyle> All = Build();

    /// <summary>
    /// Static field initialisers run in textual order, so All is already built here; moving this
    /// above All would pass null to ToDictionary. Ids are matched ordinally and case-sensitively,
    /// and a duplicate id, including one produced by two race teams with the same Key, throws
    /// during type initialisation and leaves the whole class unusable.
    /// </summary>
    static readonly Dictionary<string, MarkingStyle> ById = All.ToDictionary(s => s.Id, StringComparer.Ordinal);

    /// <summary>
    /// The default for (people, slot): every style whose id ends in ".default" or is listed
    /// in <see cref="DefaultIds"/>.
    /// </summary>
    static readonly Dictionary<(string people, string slot), MarkingStyle> Defaults = [];

    /// <summary>
    /// Only ids listed here become defaults. An id with no matching style in All registers nothing
    /// and raises no error, and two ids for the same (people, slot) would overwrite each other. As
    /// listed, each people has at most one entry per slot.
    /// </summary>
    static readonly HashSet<string> DefaultIds =
    [
        "sol.civil_name", "sol.hull_number", "sol.roundel", "sol.navy_kills",
        "pirate.crude_name", "pirate.victim_number", "pirate.skull", "pirate.scratched_tally",
        "tithers.name_plate", "tithers.number", "tithers.clan_bands", "tithers.debt_tally",
        "hush.lot_number",
        "glints.trophy_name", "glints.lineage_bands", "glints.prize_gems",
        "raptor.house_sigil", "raptor.kill_sigils",
        "abyssal.photophores",
        "organic.lineage_scars", "organic.bone_spines",
        "ai.version_suffix", "ai.engagement_lines",
        "minora.calendar_ticks", "minorb.voyage_streamers", "minorc.altitude_bands",
        "minord.guild_bands", "minord.guild_notches", "minore.sonar_rings",
        "minorf.contract_etch", "minorg.speckle", "minorh.eye_rings", "minori.light_chain",
        "minorj.herd_brand",
        "chime.house_ring", "unattended.petition",
        "lodgers.room_number",
    ];

    /// <summary>
    /// Runs after every field initialiser above, so All, Defaults and DefaultIds are all populated
    /// by the time the loop reads them.
    /// </summary>
    static MarkingStyles()
    {
        // Styles are visited in list order, so if two qualify for the same (people, slot), the
        // later one wins. None of the ids built here end in ".default", so as the table stands
        // only DefaultIds decides.
        foreach (var s in All.Where(s => s.Id.EndsWith(".default", StringComparison.Ordinal) || DefaultIds.Contains(s.Id)))
            Defaults[(s.People, s.Slot)] = s;
    }

    /// <summary>
    /// Null or unknown ids both give null, so callers can pass a stored id straight through without
    /// checking it first.
    /// </summary>
    public static MarkingStyle? Find(string? id) => id is not null && ById.TryGetValue(id, out var s) ? s : null;

    /// <summary>The people's default style for a slot, or null when it has none.</summary>
    public static MarkingStyle? Default(string people, string slot)
        => people is not null && Defaults.TryGetValue((people, slot), out var s) ? s : null;

    /// <summary>
    /// What a hull should wear for (people, slot). The worn style wins when it exists, names
    /// this slot and is either earned or the people's own; otherwise the people's default.
    /// </summary>
    public static MarkingStyle? For(string people, string slot, string? worn)
    {
        // A worn id that is null or unknown gives null here and falls through to the default.
        var w = Find(worn);
        // All three tests must pass. For people "pirate", worn "enc.mirror" in slot "emblem" wins
        // because it is earned. Worn "sol.navy_band" fails because it is neither earned nor
        // pirate, so the hull falls back to "pirate.skull". Worn "enc.mirror_broker" in slot
        // "emblem" fails the slot test. Race styles are not earned and are filed under "sol", so
        // only Sol hulls can wear them.
        if (w is not null && w.Slot == slot && (w.Earned || w.People == people)) return w;
        // Can still be null. "hush", for example, has a default only for "number", so its
        // nameplate, emblem and killmark slots get nothing.
        return Default(people, slot);
    }

    // ----------------------------------------------------------------- the styles

    static IReadOnlyList<MarkingStyle> Build()
    {
        // List order is the order of All, and it decides which style wins when two qualify as the
        // same default.
        var l = new List<MarkingStyle>();
        // Keeps each entry to one call; every style below goes through here.
        void add(MarkingStyle s) => l.Add(s);

        // ---------------------------------------------------------- the civil coast (Sol)
        add(new MarkingStyle { Id = "sol.civil_name", Slot = "nameplate", People = "sol", Name = "Compact civil stencil", Ink = Bone, Plate = Navy });
        // HullNumbers.Format fills {0} with the number, {1} with number / 100 and {2} with number
        // % 100. Here 42 becomes "SC-0042".
        add(new MarkingStyle { Id = "sol.hull_number", Slot = "number", People = "sol", Name = "Compact hull number", Ink = Bone, Plate = Navy, NumberFormat = "SC-{0:0000}" });
        add(new MarkingStyle { Id = "sol.roundel", Slot = "emblem", People = "sol", Name = "Compact roundel", Shape = MarkShape.Roundel, Ink = 0x233A6A, Plate = Bone });
        add(new MarkingStyle { Id = "sol.navy_kills", Slot = "killmarks", People = "sol", Name = "Navy kill stencils", Shape = MarkShape.Silhouette, Ink = Bone, PlayerShape = MarkShape.Pip, PlayerInk = 0xD9662B });
        add(new MarkingStyle { Id = "sol.navy_band", Slot = "emblem", People = "sol", Name = "Navy recognition band", Shape = MarkShape.Band, Ink = 0xD2552A, Repeat = 1 });
        // A custom "000" pads but never truncates, so 1234 formats as "NB 1234", not three digits.
        add(new MarkingStyle { Id = "sol.navy_number", Slot = "number", People = "sol", Name = "Navy Board pennant number", Ink = 0x0E1420, Plate = Bone, AlwaysPlate = true, NumberFormat = "NB {0:000}" });
        add(new MarkingStyle { Id = "sol.charter_name", Slot = "nameplate", People = "sol", Name = "Charter stamp", Ink = 0x10161F, Plate = 0xE2A32C, AlwaysPlate = true });
        add(new MarkingStyle { Id = "sol.rebel_flag", Slot = "emblem", People = "sol", Name = "Breakaway flag", Shape = MarkShape.Flag, Ink = 0xC9C26A, Plate = 0x3D4A2A });
        add(new MarkingStyle { Id = "sol.rebel_tally", Slot = "killmarks", People = "sol", Name = "Breakaway kill wall", Shape = MarkShape.Silhouette, Ink = 0xC9C26A, PlayerShape = MarkShape.Slash, PlayerInk = 0xE0A23A });

        // ---------------------------------------------------------- the controlled frontier (Scavenger Pirates)
        add(new MarkingStyle { Id = "pirate.crude_name", Slot = "nameplate", People = "pirate", Name = "Crude stencil", Ink = 0xD8D0BE, Plate = Black });
        // HullNumbers.Flown and Npc give 1..9999, so "0000" always fits: 7 becomes "0007".
        add(new MarkingStyle { Id = "pirate.victim_number", Slot = "number", People = "pirate", Name = "Victim's hull number", Ink = 0xD8D0BE, Plate = 0x5A1712, NumberFormat = "{0:0000}" });
        add(new MarkingStyle { Id = "pirate.skull", Slot = "emblem", People = "pirate", Name = "Crew skull", Shape = MarkShape.Skull, Ink = 0xD8D0BE, Plate = Black });
        // KillTally.Marks splits kills into named and unnamed marks, up to KillTally.MaxMarks;
        // this style gives different shapes and inks for the two kinds.
        add(new MarkingStyle { Id = "pirate.scratched_tally", Slot = "killmarks", People = "pirate", Name = "Scratched tally", Shape = MarkShape.Hash, Ink = 0xD8D0BE, PlayerShape = MarkShape.Skull, PlayerInk = 0xB8B0A0 });
        add(new MarkingStyle { Id = "pirate.shark_mouth", Slot = "emblem", People = "pirate", Name = "Shark mouth", Shape = MarkShape.Teeth, Ink = 0xECE6D6, Plate = 0x6E1A16 });

        // ---------------------------------------------------------- the assay corridor (Tither Belt)
        add(new MarkingStyle { Id = "tithers.name_plate", Slot = "nameplate", People = "tithers", Name = "Collector's plate", Ink = Black, Plate = 0xC99A2E, AlwaysPlate = true });
        // A number of 1..9999 can be four digits, so this prints "T-007" for 7 but "T-1234" for
        // 1234.
        add(new MarkingStyle { Id = "tithers.number", Slot = "number", People = "tithers", Name = "Lane number", Ink = 0xC99A2E, Plate = Black, NumberFormat = "T-{0:000}" });
        add(new MarkingStyle { Id = "tithers.clan_bands", Slot = "emblem", People = "tithers", Name = "Clan bands", Shape = MarkShape.Band, Ink = 0xC99A2E, Plate = Black, Repeat = 2 });
        add(new MarkingStyle { Id = "tithers.debt_tally", Slot = "killmarks", People = "tithers", Name = "Debt tally", Shape = MarkShape.Hash, Ink = 0xE8B820, PlayerShape = MarkShape.Seal, PlayerInk = 0xE8B820 });
        add(new MarkingStyle { Id = "tithers.toll_seal", Slot = "emblem", People = "tithers", Name = "Toll seal", Shape = MarkShape.Seal, Ink = 0xE8B820, Plate = Black });
        // Tither nameplate other than the default; For lets only tither hulls wear it.
        add(new MarkingStyle { Id = "tithers.slagpit_nickname", Slot = "nameplate", People = "tithers", Name = "Slagpit nickname", Ink = 0xE8B820, Plate = Black });

        // ---------------------------------------------------------- the Hush
        add(new MarkingStyle { Id = "hush.lot_number", Slot = "number", People = "hush", Name = "Lot number", Mode = MarkMode.Etch, NumberFormat = "LOT {0:0000}", FadePixels = 260f });

        // -------------------- the Glints
        uint[] lineages =
        [
            0xC7782A, 0x2E9A7E, 0x2452D6, 0xC8102E, 0x7A3FC4, 0xD4A92A,
        ];
        // Variants and VariantRepeats are parallel arrays of six, matched by index, so adding a
        // lineage means adding to both. Here the fourth lineage is the one repeated twice.
        add(new MarkingStyle
        {
            Id = "glints.lineage_bands",
            Slot = "emblem",
            People = "glints",
            Name = "Lineage bands",
            Shape = MarkShape.Band,
            Ink = 0xC8102E,
            Variants = lineages,
            VariantRepeats = [1, 1, 1, 2, 1, 1],
        });
        // Listed in DefaultIds, so it is the default glints nameplate; AlwaysPlate is set, as on
        // the other gold-on-dark plates.
        add(new MarkingStyle { Id = "glints.trophy_name", Slot = "nameplate", People = "glints", Name = "Gold trophy plate", Ink = 0x1A1206, Plate = 0xD4A92A, AlwaysPlate = true });
        // Both named and unnamed marks use the gem shape and differ only in ink.
        add(new MarkingStyle
        {
            Id = "glints.prize_gems",
            Slot = "killmarks",
            People = "glints",
            Name = "Prize gems",
            Shape = MarkShape.Gem,
            Ink = 0xF2D16B,
            PlayerShape = MarkShape.Gem,
            PlayerInk = 0x9FE3FF,
        });
        // Its ink and repeat count equal the fourth entry of lineages and its VariantRepeats
        // value, so a change to one should be matched in the other.
        add(new MarkingStyle { Id = "glints.twice_red", Slot = "emblem", People = "glints", Name = "Twice Red lineage", Shape = MarkShape.Band, Ink = 0xC8102E, Repeat = 2 });

        // ---------------- the single lineages
        add(new MarkingStyle { Id = "glints.cobalt", Slot = "emblem", People = "glints", Name = "Cobalt lineage", Shape = MarkShape.Band, Ink = 0x2452D6 });
        // Each single lineage reuses one ink from the lineages array above; the values are copied
        // by hand, not read from the array.
        add(new MarkingStyle { Id = "glints.verdigris", Slot = "emblem", People = "glints", Name = "Verdigris lineage", Shape = MarkShape.Band, Ink = 0x2E9A7E });
        add(new MarkingStyle { Id = "glints.ochre", Slot = "emblem", People = "glints", Name = "Ochre lineage", Shape = MarkShape.Band, Ink = 0xC7782A });
        add(new MarkingStyle { Id = "glints.violet", Slot = "emblem", People = "glints", Name = "Violet lineage", Shape = MarkShape.Band, Ink = 0x7A3FC4 });
        add(new MarkingStyle { Id = "glints.gold", Slot = "emblem", People = "glints", Name = "Gold lineage", Shape = MarkShape.Band, Ink = 0xD4A92A });
        // Not a band, so it does not come from the lineages array; it shares its shape with the
        // earned trophy emblems.
        add(new MarkingStyle { Id = "glints.trophy_plate", Slot = "emblem", People = "glints", Name = "Trophy plate", Shape = MarkShape.TrophyPlate, Ink = 0xD4A92A, Plate = 0x2A1A08 });

        // -------------------- the Raptor Family
        add(new MarkingStyle
        {
            Id = "raptor.house_sigil",
            Slot = "emblem",
            People = "raptor",
            Name = "House sigil",
            Shape = MarkShape.Sigil,
            Ink = 0xC9A13B,
            Plate = 0x2F4A3A,
            Variants = [0xC9A13B, 0xE8DFC8, 0x121212],
            VariantPlates = [0x2F4A3A, 0x6E1A1A, 0x9C6B30],
        });
        // Listed in DefaultIds, so it is the raptor killmark default; named marks use the same
        // Sigil shape as the house emblems.
        add(new MarkingStyle
        {
            Id = "raptor.kill_sigils",
            Slot = "killmarks",
            People = "raptor",
            Name = "Enemy-house kill sigils",
            Shape = MarkShape.KillSigil,
            Ink = 0xE8DFC8,
            PlayerShape = MarkShape.Sigil,
            PlayerInk = 0xC9A13B,
        });
        // Each house's own sigil, in the colours of the house sigil's variants.
        add(new MarkingStyle { Id = "raptor.verdigrave", Slot = "emblem", People = "raptor", Name = "Verdigrave sigil", Shape = MarkShape.Sigil, Ink = 0xC9A13B, Plate = 0x2F4A3A });
        // Uses the second ink/plate pair of raptor.house_sigil's Variants and VariantPlates;
        // verdigrave above uses the first pair and aurelith below the third.
        add(new MarkingStyle { Id = "raptor.sanguine", Slot = "emblem", People = "raptor", Name = "Sanguine sigil", Shape = MarkShape.Sigil, Ink = 0xE8DFC8, Plate = 0x6E1A1A });
        // Third pair of raptor.house_sigil's variants, copied by hand.
        add(new MarkingStyle { Id = "raptor.aurelith", Slot = "emblem", People = "raptor", Name = "Aurelith sigil", Shape = MarkShape.Sigil, Ink = 0x121212, Plate = 0x9C6B30 });
        // Same colours as the sanguine sigil but with the Teeth shape that pirate.shark_mouth also
        // uses.
        add(new MarkingStyle { Id = "raptor.sanguine_teeth", Slot = "emblem", People = "raptor", Name = "Sanguine teeth", Shape = MarkShape.Teeth, Ink = 0xE8DFC8, Plate = 0x6E1A1A });

        // ---------------------------------------------------------- the deep (Abyss)
        add(new MarkingStyle { Id = "abyssal.photophores", Slot = "emblem", People = "abyssal", Name = "Photophore pattern", Mode = MarkMode.Glow, Shape = MarkShape.Photophore, Ink = 0x9B5CFF, Pattern = true, Gain = 1.8f, Variants = [0x9B5CFF, 0xC04BD0, 0x7E6BFF] });
        // Single glow mark with no Pattern flag, unlike the photophore styles beside it.
        add(new MarkingStyle { Id = "abyssal.lure", Slot = "emblem", People = "abyssal", Name = "Hunter's lure", Mode = MarkMode.Glow, Shape = MarkShape.Lure, Ink = 0xC04BD0, Gain = 2f });
        // Same shape, Pattern flag and Gain as the default photophores, with one fixed ink and no
        // Variants.
        add(new MarkingStyle { Id = "abyssal.deep_magenta", Slot = "emblem", People = "abyssal", Name = "Deep magenta photophores", Mode = MarkMode.Glow, Shape = MarkShape.Photophore, Ink = 0xB03FB8, Pattern = true, Gain = 1.8f });

        // ---------------------------------------------------------- the immortals (Organic Codex)
        // Scars are drawn as texture over the paint rather than painted on top of it.
        add(new MarkingStyle { Id = "organic.lineage_scars", Slot = "emblem", People = "organic", Name = "Lineage scars", Mode = MarkMode.Scar, Shape = MarkShape.Scar });
        // No Ink or PlayerInk is set, so both kinds of mark fall back to whatever MarkingStyle
        // defaults to.
        add(new MarkingStyle { Id = "organic.bone_spines", Slot = "killmarks", People = "organic", Name = "Bone spines", Mode = MarkMode.Scar, Shape = MarkShape.BoneSpine, PlayerShape = MarkShape.Barb });

        // ---------------------------------------------------------- the Minds (The Echo)
        // A version suffix plus glowing engagement lines.
        add(new MarkingStyle { Id = "ai.version_suffix", Slot = "number", People = "ai", Name = "Version suffix", Mode = MarkMode.Etch, NumberFormat = "v{1}.{2:00}" });
        // With {1} and {2} taken from HullNumbers.Format, 1234 becomes "v12.34" and 7 becomes
        // "v0.07".
        add(new MarkingStyle { Id = "ai.engagement_lines", Slot = "killmarks", People = "ai", Name = "Engagement lines", Mode = MarkMode.Glow, Shape = MarkShape.LightLine, Ink = 0x8F7BFF, PlayerShape = MarkShape.LightLine, PlayerInk = 0xC3B6FF, Gain = 1.6f });

        // ---------------------------------------------------------- the Reefwatch (Brightwater)
        add(new MarkingStyle { Id = "minora.calendar_ticks", Slot = "killmarks", People = "minora", Name = "Calendar ticks", Shape = MarkShape.Tick, Ink = 0xE2B13C, PlayerInk = 0xF0D070 });

        // ---------------------------------------------------------- the Silver Stream (Stormglass)
        add(new MarkingStyle { Id = "minorb.voyage_streamers", Slot = "killmarks", People = "minorb", Name = "Voyage streamers", Shape = MarkShape.Streamer, Ink = 0x7FB2D9 });

        // ---------------------------------------------------------- the aerial professionals (Lattice)
        add(new MarkingStyle { Id = "minorc.altitude_bands", Slot = "emblem", People = "minorc", Name = "Altitude bands", Shape = MarkShape.Band, Ink = 0xC48A3A, Repeat = 3, Variants = [0xC48A3A, 0xC46A78, 0x5A6A7A] });

        // ---------------------------------------------------------- the Civic Echo (Covenant)
        // Doubled guild bands and notches.
        add(new MarkingStyle { Id = "minord.guild_bands", Slot = "emblem", People = "minord", Name = "Guild bands", Shape = MarkShape.Band, Ink = 0xA0452A, Plate = 0xC08A2E, Repeat = 2 });
        // PlayerInk and Ink take the two colours of guild_bands the other way round.
        add(new MarkingStyle { Id = "minord.guild_notches", Slot = "killmarks", People = "minord", Name = "Doubled notches", Shape = MarkShape.Notch, Ink = 0xC08A2E, PlayerInk = 0xA0452A });

        // ---------------------------------------------------------- the open-water salvage line (Freehold)
        add(new MarkingStyle { Id = "minore.sonar_rings", Slot = "killmarks", People = "minore", Name = "Sonar rings", Shape = MarkShape.Ring, Ink = 0x1F6F78 });

        // ---------------------------------------------------------- the flatfolk (Records)
        add(new MarkingStyle { Id = "minorf.contract_etch", Slot = "number", People = "minorf", Name = "Finished statements", Mode = MarkMode.Etch, NumberFormat = "{0:00000}" });

        // ---------------------------------------------------------- the Luminous Flock (flocking carcasses)
        add(new MarkingStyle { Id = "minorg.speckle", Slot = "emblem", People = "minorg", Name = "Flock speckle", Mode = MarkMode.Glow, Shape = MarkShape.Photophore, Ink = 0xB48CE6, Pattern = true, Gain = 1.2f });

        // ---------------------------------------------------------- the Keel (two-eye hulls)
        add(new MarkingStyle { Id = "minorh.eye_rings", Slot = "killmarks", People = "minorh", Name = "Ambush eye rings", Shape = MarkShape.EyeRing, Ink = 0x7A1E1E });

        // ---------------------------------------------------------- the Call (researcher SUVs)
        add(new MarkingStyle { Id = "minori.light_chain", Slot = "emblem", People = "minori", Name = "Calling light chain", Mode = MarkMode.Glow, Shape = MarkShape.Photophore, Ink = 0xE0A040, Repeat = 5, Gain = 1.6f });

        // ---------------------------------------------------------- the Kinetoplast (vehicle ecology)
        add(new MarkingStyle { Id = "minorj.herd_brand", Slot = "emblem", People = "minorj", Name = "Herd brand", Mode = MarkMode.Scar, Shape = MarkShape.Brand });

        // ---------------------------------------------------------- Chime
        add(new MarkingStyle { Id = "chime.house_ring", Slot = "emblem", People = "chime", Name = "House note ring", Shape = MarkShape.Ring, Ink = 0xC9A13B, Plate = 0xF0EEE6 });

        // ---------------------------------------------------------- The Unattended
        add(new MarkingStyle { Id = "unattended.petition", Slot = "nameplate", People = "unattended", Name = "Petition to the Tally", Ink = 0x3A3A3A, Plate = 0xD9D0BC, AlwaysPlate = true });

        // ---------------------------------------------------------- The Lodgers
        add(new MarkingStyle { Id = "lodgers.room_number", Slot = "number", People = "lodgers", Name = "Room number", Ink = 0xD9D0BC, Plate = 0x2A2622, NumberFormat = "RM {0:000}" });

        // ---------------------------------------------------------- the encounter rewards
        // Earned styles for any people; they carry no hull restriction.
        add(new MarkingStyle { Id = "enc.mirror", Slot = "emblem", People = "any", Name = "The Mirror", Shape = MarkShape.Mirror, Ink = 0xB8C4D4, Plate = 0x0C0E12, Earned = true });
        // The earned styles are filed under People "any". Default never looks them up, so they
        // reach a hull only through For, where Earned lets every people wear them.
        add(new MarkingStyle { Id = "enc.emblem.crown_ring", Slot = "emblem", People = "any", Name = "Crown Ring", Shape = MarkShape.TrophyPlate, Ink = 0xC9A24A, Plate = 0x0A0A0C, Earned = true });
        // Shares its shape with glints.trophy_plate; only colours and the Earned flag differ.
        add(new MarkingStyle { Id = "enc.emblem.trophy_hook", Slot = "emblem", People = "any", Name = "Trophy Hook", Shape = MarkShape.TrophyPlate, Ink = 0xD8B24A, Plate = 0x0C0E12, Earned = true });
        // Same Plate value as enc.mirror and enc.emblem.trophy_hook.
        add(new MarkingStyle { Id = "enc.emblem.sundered_standard", Slot = "emblem", People = "any", Name = "Sundered Standard", Shape = MarkShape.TrophyPlate, Ink = 0x9A8A6C, Plate = 0x0C0E12, Earned = true });
        // Paired with enc.watchers_eye below: same shape, different ink and a higher Gain.
        add(new MarkingStyle { Id = "enc.watchers_eye_first", Slot = "emblem", People = "any", Name = "The Watcher's Eye, Opened", Mode = MarkMode.Glow, Shape = MarkShape.Eye, Ink = 0x7FE0C8, Gain = 2.4f, Earned = true });
        // Lower-Gain counterpart of the "_first" style; For treats the two as unrelated ids.
        add(new MarkingStyle { Id = "enc.watchers_eye", Slot = "emblem", People = "any", Name = "The Watcher's Eye", Mode = MarkMode.Glow, Shape = MarkShape.Eye, Ink = 0x5FB8A8, Gain = 1.1f, Earned = true });
        // A nameplate whose Lead puts the Mirror shape in front; same ink and plate as the
        // enc.mirror emblem.
        add(new MarkingStyle { Id = "enc.mirror_broker", Slot = "nameplate", People = "any", Name = "The Mirror, with the Broker's Call Sign", Ink = 0xB8C4D4, Plate = 0x0C0E12, AlwaysPlate = true, Lead = MarkShape.Mirror, Earned = true });
        // Paired with enc.forged_manifest: close colours and a larger Slant.
        add(new MarkingStyle { Id = "enc.forged_manifest_first", Slot = "nameplate", People = "any", Name = "The Lure-Maker's Script", Ink = 0x3A1A0E, Plate = 0xD8C49A, AlwaysPlate = true, Slant = 0.28f, Earned = true });
        // Lower-Slant counterpart of the "_first" script; both are earned nameplates.
        add(new MarkingStyle { Id = "enc.forged_manifest", Slot = "nameplate", People = "any", Name = "Forged-Manifest Script", Ink = 0x4A2A16, Plate = 0xCDB98E, AlwaysPlate = true, Slant = 0.22f, Earned = true });


        // ---------------------------------------------------------- Race Teams
        // Each team gets a tag, a race number and a team mark. A race hull's people is
        // SOL regardless of which stable ran the ship up.
        foreach (var team in RaceTeams.All)
        {
            // Ids come from team.StyleId, the same method RaceTeam.Style uses, so a team's
            // Style(slot) id always resolves through Find. People is the literal "sol", which has
            // to stay equal to RaceTeams.People. The tag swaps the team's two colours against the
            // number plate below.
            add(new MarkingStyle { Id = team.StyleId("nameplate"), Slot = "nameplate", People = "sol", Name = team.Ship + " tag", Ink = team.Secondary, Plate = team.Primary, AlwaysPlate = true, Slant = 0.26f, Team = true });
            // "{0}" adds no padding, so the race number prints exactly as passed after
            // HullNumbers.Format clamps it to 0..99999.
            add(new MarkingStyle { Id = team.StyleId("number"), Slot = "number", People = "sol", Name = team.Ship + " race number", Ink = team.Primary, Plate = team.Secondary, AlwaysPlate = true, NumberFormat = "{0}", Team = true });
            // Shape and repeat count come from the team record, so each team can have a different
            // mark.
            add(new MarkingStyle { Id = team.StyleId("emblem"), Slot = "emblem", People = "sol", Name = team.Ship + " team mark", Shape = team.Mark, Ink = team.Secondary, Plate = team.Primary, Repeat = team.MarkRepeat, Team = true });
        }

        // Returned as IReadOnlyList; ById and Defaults are built once from this list and are never
        // refreshed.
        return l;
    }
}

/// <summary>
/// One team's hand on a race hull.
/// </summary>
public sealed record RaceTeam(
    string Ship,
    string Stable,
    uint Primary,
    uint Secondary,
    int Number,
    MarkShape Mark,
    int MarkRepeat)
{
    /// <summary>
    /// Lower-cases invariantly and replaces only spaces: "Third Strike" becomes "third_strike".
    /// Punctuation is kept, and two ships that reduce to the same key would collide in ById.
    /// </summary>
    public string Key => Ship.ToLowerInvariant().Replace(' ', '_');
    /// <summary>
    /// "race." + key + "." + slot, for example "race.lantern_jack.number". MarkingStyles.Build
    /// registers styles under exactly these ids.
    /// </summary>
    public string StyleId(string slot) => "race." + Key + "." + slot;

    /// <summary>The team's style id for a nameplate, number or emblem slot; null for any other slot.</summary>
    public string? Style(string slot) => slot is "nameplate" or "number" or "emblem" ? StyleId(slot) : null;
}

/// <summary>
/// Hull and People are the only constants race code shares; Build writes "sol" directly and does
/// not read People.
/// </summary>
public static class RaceTeams
{
    /// <summary>The only hull a stable runs up for races.</summary>
    public const string Hull = "sol_38_racer";

    /// <summary>The people every team's hull registers under, whatever the stable's own register.</summary>
    public const string People = "sol";

    /// <summary>
    /// Yields a team only for the exact racer hull and an ordinal, case-sensitive ship name match;
    /// any other input yields null. The ! operators let that null pass under the non-nullable
    /// return type, so callers must test for it. With duplicate ship names the first entry would be
    /// returned.
    /// </summary>
    public static RaceTeam Of(string? name, string hull)
        => hull == Hull && name is not null ? All.FirstOrDefault(t => string.Equals(t.Ship, name, StringComparison.Ordinal))! : null!;

    /// <summary>
    /// Each entry adds three styles in MarkingStyles.Build, so Ship names must stay distinct after
    /// Key's lower-casing to keep style ids unique.
    /// </summary>
    public static readonly IReadOnlyList<RaceTeam> All =
    [
        new("Third Strike", "the Marchetti stable", 0x7E0F14, 0xE6DFCC, 3, MarkShape.Sigil, 3),
        new("Lantern Jack", "a Ceres betting syndicate", 0x0E0D0B, 0xE08A1E, 13, MarkShape.Brand, 1),
    ];
}
