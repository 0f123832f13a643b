/*
 * Turns a phenomenon id and a scan depth into the lines a scan readout shows, drawing facts from a
 * static table keyed by id. The table is built once into an ordinal dictionary; ToDictionary
 * throws on a repeated id, so each id may appear only once. Describe is the main path: it looks up
 * the facts, stops at a single category label for a Quick scan or an unknown id, and otherwise
 * adds a title, an effects list and a danger-edge line. Deeper scans add field or well details,
 * rewards and research value. FieldEdge, FieldDetails and NebulaDetails turn field data into text,
 * and Km renders distances; frame counts are turned into seconds, minutes or hours by dividing by
 * 30 frames a second.
 */
using So.Sim.World;
using static So.Sim.SimText;

namespace So.Sim.Survey;

/// <summary>
/// What the player is taught about each catalog phenomenon, and how much of it the scan depth reveals.
///
/// What a scan reveals grows with its depth. The phenomenon registry holds the facts; this picks them apart
/// for display, so the authored numbers and the text can never disagree.
/// </summary>
public static class PhenomenonKnowledge
{
    /// <summary>Every catalog phenomenon's facts, by id. Exposed so the contract tests can prove none is missing.</summary>
    public static PhenomenonFacts Find(string id) => Facts.GetValueOrDefault(id);

    /// <summary>What it offers someone not doing science, for the source tooltips ("phenomenon:&lt;id&gt;").</summary>
    public static string OffersOf(string id) => Phenomena.Find(id)?.Family switch
    {
        "black holes"        => "Exotic plasma, research, capture mission",
        "dead stars"         => "Navigation research",
        "space weather"      => "Heavy elements, carbon dust",
        "gas and dust"       => "Gas, ice, isotopes, hiding places",
        "rocks and visitors" => "Mining, a timed race for rare materials",
        "signals and illusions" => "Missions, ruins, language leads",
        "strange space"      => "Research, ambush ground, shortcuts",
        "old works"          => "Salvage, ruins, language leads",
        "creatures"          => "Research by non-lethal harvesting only",
        _ => "None known",
    };

    /// <summary>Which instrument class answers for this phenomenon; the readout's color and the class's
    /// answer line are keyed by it, and an id with no facts is a class with no instrument.
    /// The one mapping, so a rule can never exist in two places.</summary>
    public static ScanCategory CategoryOf(string id) => Find(id)?.Category ?? ScanCategory.Exotic;

    /// <summary>What a scan that could not be categorized says.</summary>
    public static string UnknownLabel(ScanCategory c) => c switch
    {
        ScanCategory.Stellar       => T("Unknown stellar activity"),
        ScanCategory.Remnant       => T("Unknown stellar remnant"),
        ScanCategory.Gravitational => T("Unknown gravitational source"),
        ScanCategory.PlasmaRadiation => T("Unknown plasma or radiation source"),
        ScanCategory.NebulaDust    => T("Unknown nebula or dust"),
        ScanCategory.SmallBodies   => T("Unknown small bodies"),
        ScanCategory.Planetary     => T("Unknown planetary feature"),
        ScanCategory.Transient     => T("Unknown transient source"),
        ScanCategory.Artificial    => T("Unknown artificial object"),
        _                          => T("Unknown exotic reading"),
    };

    /// <summary>The mechanics-effect codes (Phenomena.Data) in readable form.</summary>
    public static string EffectText(string code) => code switch
    {
        "GRV" => T("gravity well (pull, slingshots)"),
        "SWR" => T("sideways current"),
        "PSH" => T("radial push"),
        "DRG" => T("drag zone"),
        "DOT" => T("damage over time"),
        "DIS" => T("disrupts systems"),
        "TRV" => T("travel aid"),
        "TMP" => T("local time effects"),
        "SNS" => T("sensor clutter"),
        "CLK" => T("affects cloaks"),
        "JMP" => T("affects jumps"),
        "PUL" => T("timed events"),
        "TF"  => T("affects colonies"),
        _     => T(code),
    };

    /// <summary>The mechanics effects a ship feels (the rest are consequences, not hazards).</summary>
    public static IEnumerable<string> Hazards(PhenomenonFacts f) =>
        f.Effects.Where(e => e is not ("RES" or "RSH" or "MSN"));

    /// <summary>What a scan of this depth on this phenomenon says, most revealing last: every revealing
    /// layer carries something the shallower one did not.</summary>
    public static IReadOnlyList<string> Describe(string id, ScanDepth depth,
                                                 GravityWell well = null, SpaceField field = null)
    {
        // Null for an id missing from the table; every later step must handle that case.
        PhenomenonFacts f = Find(id);
        // Falls back to Exotic when there are no facts, the same rule CategoryOf applies, so the
        // label and the readout colour agree.
        ScanCategory c = f?.Category ?? ScanCategory.Exotic;
        // A Quick scan reveals only the class; an unknown id reveals no more even at a deeper
        // depth. Example: "pulsar" at Quick yields one line, the Remnant label "Unknown stellar
        // remnant".
        if (depth == ScanDepth.Quick || f == null)
        {
            // A one-element list, so callers can treat every depth's result the same way.
            return [UnknownLabel(c)];
        }
        // The display registry is separate from the facts table, so this can be null even when
        // facts exist.
        Phenomenon p = Phenomena.Find(id);
        // The first line is the title and the taught nickname, as in Title("black_hole") giving
        // "Black hole". Without a registry entry, the raw id is shown instead.
        List<string> lines =
        [
            p == null ? id : F("{0} (\"{1}\")", Name(Title(p.Id)), Name(Nickname(p))),
        ];
        // Hazards drops RES, RSH and MSN before the codes become text. Example:
        // accreting_black_hole's seven codes leave five phrases. trojan_swarm keeps only "travel
        // aid". repeating_signal keeps none.
        List<string> effects = Hazards(f).Select(EffectText).ToList();
        // An empty hazard list reads "Effects: little" rather than an empty join.
        lines.Add(effects.Count == 0 ? T("Effects: little") : F("Effects: {0}", string.Join(", ", effects)));
        // A gravity well takes priority, then a bounded field. With neither, the line depends only
        // on whether any hazard survived: none gives "none", otherwise "throughout the system".
        // The tidal radius goes through Km, while the horizon is printed as whole metres.
        lines.Add(well != null ? F("Danger edge: {0} (tidal shear), horizon {1:0} m", Km(well.TidalRadius), well.HorizonRadius)
                  : field != null ? F("Danger edge: {0}", FieldEdge(field))
                  : T(effects.Count == 0 ? "Danger edge: none" : "Danger edge: throughout the system"));

        // Relies on the enum order, so any depth ordered at or after Deep gets these extra lines.
        if (depth >= ScanDepth.Deep)
        {
            // A field and a well can both be given, and each adds its own lines independently.
            if (field != null)
            {
                // FieldDetails tests its arms top to bottom, so arms keyed to one phenomenon id
                // must stay above the general arm for the same kind. For example, a black_widow
                // belt reaches its own text before the generic RadiationBelt arm. A kind with no
                // arm yields an empty text after "Details: ".
                lines.Add(F("Details: {0}", FieldDetails(field)));
            }
            // Jets are reported only when the well has a positive jet length. The period is in
            // frames, so 5400 frames is 5400 / 30 = 180 s, and 180 / 60.0 = 3 min.
            if (well is { JetLength: > 0 })
            {
                // at 30 frames a second
                lines.Add(F("Jets: {0} long, {1:0} damage/s on the axis, one sweep every {2:0} min",
                    Km(well.JetLength), well.JetDps, well.JetPeriod / 30 / 60.0));
            }
            // Well details are added after the jets, so the jet line sits above the pull and reach
            // line.
            if (well != null)
            {
                // The proximity and influence radii both go through Km. Example: 2500 m reads "2.5
                // km", and 800 m reads "800 m".
                lines.Add(F("Details: pull felt inside {0}, reach {1}, {2:0} damage/s at the horizon",
                    Km(well.ProximityRadius), Km(well.InfluenceRadius), well.TidalDamagePerSecond));
            }
            // The size-scaling warning appears only when the well actually deals tidal damage.
            if (well is { TidalDamagePerSecond: > 0 })
            {
                // A fixed sentence with no numbers, so it reads the same for every well.
                lines.Add(T("Tidal shear: the damage is a starter's; it grows with a hull's size and length, so long hulls tear apart far sooner"));
            }
            // Rewards come from the facts entry, not the registry, so a phenomenon with facts
            // always gets this line at depth.
            lines.Add(F("Rewards: {0}", T(f.Offers)));
            // There are three outcomes. A research subject plus either RSH among the effects or
            // the "black holes" family gives the full line with tier and rarity. No subject gives
            // "none known". Otherwise the line reads "some X data". Examples: pulsar (RSH,
            // "navigation, sensors and computing") gets the full line, magnetar gets "some
            // navigation data", and flare_star gets "none known". Rarity maps tiers 1, 2 and 3 to
            // "common", "uncommon" and "rare", and any other tier to "very rare". Without a
            // registry entry the tier slot is empty and rarity uses tier 1.
            lines.Add(f.Research != null && (f.Effects.Contains("RSH") || p?.Family == "black holes")
                ? F("Research value: {0} data, tier {1} ({2})", T(f.Research), p?.Tier, Rarity(p?.Tier ?? 1))
                : f.Research == null ? T("Research value: none known") : F("Research value: some {0} data", T(f.Research)));
        }
        // A Quick scan gives one line and an ordinary scan three. A Deep scan adds at least the
        // rewards and research lines, plus any field or well lines.
        return lines;
    }

    /// <summary>The danger edge of a bounded field, as the ordinary scan tells it.</summary>
    static string FieldEdge(SpaceField f) => f.Kind switch
    {
        FieldKind.IonStorm => F("a moving front {0} thick, forecast on the map", Km(f.Length * 2)),
        FieldKind.Blastwall => F("an expanding shell {0} thick, out to {1}", Km(f.Length * 2), Km(f.Radius)),
        FieldKind.CometTail => F("a tail {0} long behind the head", Km(f.Radius)),
        FieldKind.RadiationBelt => f.Phenomenon == "quark_star"
            ? F("a compact ring {0} to {1} from the star", Km(f.Radius - f.HalfWidth), Km(f.Radius + f.HalfWidth))
            : F("a ring {0} to {1} from its planet", Km(f.Radius - f.HalfWidth), Km(f.Radius + f.HalfWidth)),
        FieldKind.Seam => f.Phenomenon == "cosmic_string" ? F("a thread {0} long, its lens {1} either side", Km(f.Length * 2), Km(f.Radius))
            : f.Phenomenon == "dimensional_tear" ? F("a tear {0} long, {1} either side of it", Km(f.Length * 2), Km(f.Radius))
            : F("{0} either side of a {1} crack", Km(f.Radius), Km(f.Length * 2)),
        FieldKind.Beam => F("two beams out to {0}, {1} wide at their ends", Km(f.Radius), Km(2 * (f.HalfWidth + f.Spread * f.Radius))),
        FieldKind.Magnetar => F("a field {0} round the star; giant flares reach the whole sector", Km(f.Radius)),
        FieldKind.Flare => F("a wave rolling out to {0}, {1} thick", Km(f.Radius), Km(2 * f.HalfWidth)),
        FieldKind.Eclipse => F("the dark across the whole sector; the glare within {0} of the pair", Km(f.Radius)),
        FieldKind.Tube => F("a line {0} wide from a moon to its giant", Km(2 * f.HalfWidth)),
        FieldKind.Spear => F("two jets out to {0} from the nursery, {1} wide at their ends", Km(f.Radius), Km(2 * (f.HalfWidth + f.Spread * f.Radius))),
        FieldKind.Gate => F("a mouth {0} across that opens within {1} of here", Km(2 * f.Radius), Km(f.Length)),
        FieldKind.Fountain => F("a push felt out to {0}; the lip stands {1} out", Km(f.Radius), Km(f.Length)),
        FieldKind.Ribs => F("{0} ribs on an arc {1} from the star, each {2} long", f.Count, Km(f.Radius), Km(f.Length * 2)),
        FieldKind.Arc => F("an arc of the old structure {0} from the star, {1} thick", Km(f.Radius), Km(f.HalfWidth * 2)),
        FieldKind.Ring => F("a dead ring {0} across", Km(f.Radius * 2)),
        FieldKind.Echo => F("a disc {0} across where contacts are doubled and ships that passed are shown again", Km(f.Radius * 2)),
        FieldKind.Lattice => F("a crystal lattice {0} across, {1} spires", Km(f.Radius * 2), f.Count),
        FieldKind.Pulse => F("a star that swells and shrinks every {0:0} min", f.Period / 30.0 / 60.0),
        _ => F("a zone {0} across in radius", Km(f.Radius)),
    };

    /// <summary>What a scan's Details line says about a field, in play numbers.</summary>
    static string FieldDetails(SpaceField f) => f.Kind switch
    {
        FieldKind.Nebula => f.Phenomenon switch
        {
            "ash_bloom" => F("spores through every layer up to {0:0.0}/s, sensors down to 64%; it breathes every {1:0} min",
                f.Dps, f.Period / 30 / 60),
            "sentient_nebula" => F("drag up to 0.10/s, sensors down to 70%; it breathes every {0:0} min and turns toward ships inside it; it harms nothing", f.Period / 30.0 / 60),
            _ when f.Variant is { Authored: false } v => NebulaDetails(v),
            _ => T(f.Phenomenon switch
            {
                "dark_nebula" => "drag up to 0.30/s, sensors down to 46%",
                "glowing_nebula" => "drag up to 0.12/s, shields burn 2.5/s, sensors down to 70%",
                _ => "drag up to 0.5/s in the dust rings, clear gaps between them",
            }),
        },
        FieldKind.NullZone when f.Phenomenon == "wrong_dark" => T("no starlight: sensors blind, no jump starts; shields and weapons work"),
        FieldKind.TimePocket when f.Phenomenon == "slow_hour" => F("time at {0:0}% inside; a ship that passes through comes out with its clock behind the stations'", f.Rate * 100),
        FieldKind.Seam when f.Phenomenon == "polarity_line" => T("contacts doubled or displaced, sensors down to 52%; energy weapons at 30% on the line itself"),
        FieldKind.RadiationBelt when f.Phenomenon == "quark_star" => F("radiation up to {0:0.0}/s through every layer, shields recharge at half; the strange-matter trace and the Quark Matter pool lie in the ring", f.Dps),
        FieldKind.RadiationBelt when f.Phenomenon == "static_chorus" => T("no shield recharge deep in, lasers at 80%; ships flying close in the ring arc into each other"),
        FieldKind.RadiationBelt when f.Phenomenon == "black_widow" => F("radiation up to {0:0.0}/s through every layer, shields recharge at half", f.Dps),
        FieldKind.Flare when f.Phenomenon == "recurrent_nova" => F("an eruption every {0:0.#} h after a {1:0}-minute warning; the wave pushes {2:0} m/s² outward with {3:0.0}/s radiation",
            f.Period / 30 / 3600.0, f.Warning / 30 / 60, 9 * f.Rate, f.Dps),
        FieldKind.Eclipse => F("every {0:0} min: a {1:0} s warning, {2:0} s of dark (sensors down to 58%), then the glare ({3:0}/s on shields near the pair)",
            f.Period / 30 / 60, f.Warning / 30, f.Active * 2 / 3 / 30, 2),
        FieldKind.Tube => F("radiation up to {0:0}/s through every layer, a current up to {1:0} m/s² toward the giant",
            f.Dps, 22),
        FieldKind.Spear => F("every {0:0} min a {1:0} s warning, then {2:0} s of fire: {3:0} m/s² along the jet, {4:0}/s radiation, drag",
            f.Period / 30 / 60, f.Warning / 30, f.Active / 30, 14, f.Dps),
        FieldKind.Gate => F("open {0:0} min of every {1:0} h, at a new point each time; it collapses behind the first ship through",
            f.Active / 30 / 60, f.Period / 30 / 3600.0),
        FieldKind.Fountain => F("a constant push outward, {0:0} m/s² at the lip and falling by inverse square; larger and finite inside; no damage, so a ship is only held out", 140),
        FieldKind.Ribs => F("derelict-scale plates of Old-maker Alloy; cut one holding still beside it ({0:0.0} u); the star's light is {1:0}% across the arc they cover", 0.5, f.Dim * 100),
        FieldKind.Arc => T("a fixed structure of the old makers at the system's edge: a landmark with nothing to take"),
        FieldKind.Ring => T("a dead gate ring of the old makers: it routes nothing and cannot be claimed or built on"),
        FieldKind.Echo => F("contacts inside doubled until a deep scan resolves them; the field shows each ship that passed again, {0:0} s late (the last {1} ships over {2} min are kept)",
            f.Period / 30.0, 20, 10),
        FieldKind.Lattice => F("shield recharge down to a tenth at the heart, energy weapons down to 40%, shields drained up to {0:0.0}/s; the field rings a little lower on each pass a ship makes (to a quarter); the Glass Choir sings in it", f.Dps),
        FieldKind.Pulse => F("nothing a ship feels: the star's light swings between {0:0}% and 100% on its period (the scoop's skim band and the Sun-vane Array read it); watch the disc swell to know the hour", 55),
        FieldKind.CometTail => T("drag up to 0.35/s, hides ships (sensors down to 64%)"),
        FieldKind.IonStorm => F("shields drain {0:0}/s and do not recharge, sensors down to 52%; the front moves at {1:0} m/s every {2:0} min",
            3, f.Speed, f.Period / 30 / 60),
        FieldKind.Blastwall => F("outward push up to {0:0} m/s², shields burn {1:0}/s; a new shock every {2:0} min", 12, 3, f.Period / 30 / 60),
        FieldKind.Eddy => F(f.Rate > 0 ? "a sideways current up to {0:0} m/s², turning anticlockwise" : "a sideways current up to {0:0} m/s², turning clockwise", 16),
        FieldKind.Beam => F("radiation {0:0}/s through every layer on the axis; one turn every {1:0} s", f.Dps, f.Period / 30.0),
        FieldKind.Magnetar => F("shields drain {0:0}/s near the star, no recharge deep in, lasers down to 25%; a giant flare every {1:0.#} h after a {2:0}-minute warning ({3:0}/s drain, {4:0}/s radiation for {5:0} s)",
            f.Dps, f.Period / 30 / 3600.0, f.Warning / 30 / 60, 12, 3, f.Active / 30),
        FieldKind.Lens => T("contacts inside are doubled or displaced; this deep scan resolves them"),
        FieldKind.NullZone => T("no shield recharge, energy weapons at half power, no jump starts"),
        FieldKind.TimePocket => F("regeneration and weapon cooldowns at {0:0}% speed", f.Rate * 100),
        FieldKind.Seam => f.Phenomenon switch
        {
            "cosmic_string" => F("contacts near it doubled or displaced; a jump started within {0:0} s of crossing its heart is shifted to a known neighbour, the same one each time; seam threading picks it", 30),
            "dimensional_tear" => F("misjump chance up to {0:0}% for jumps started near it, and a misjump may land {1} jumps from the origin or the destination (known systems only); contacts doubled (glimpses of elsewhere), sensors down to 70%; shields recharge at half on the crack", 80, 2),
            _ => F("misjump chance up to {0:0}% for jumps started near it; shields recharge at half rate on the crack", 50),
        },
        FieldKind.RadiationBelt => F("radiation up to {0:0.0}/s through every layer in the middle of the ring; it goes where its planet goes", f.Dps),
        FieldKind.Flare => F("a flare every {0:0} min after a {1:0} s glow; the wave pushes {2:0} m/s² outward with {3:0.0}/s radiation, at {4:0} m/s",
            f.Period / 30 / 60, f.Warning / 30, 9, f.Dps, f.Speed),
        _ => "",
    };

    /// <summary>The readable name the player is taught for a catalog phenomenon: one place, so the detail
    /// panel and the dock's research page (which can only see the opened identity) always agree.</summary>
    public static string Nickname(Phenomenon p) => p.Id == "interstellar_visitor" ? "Stranger" : p.Nickname;

    /// <summary>From an internal name: "black_hole" to "Black hole".</summary>
    public static string Title(string id)
    {
        // Only underscores become spaces, so "black_hole" becomes "black hole" and other
        // characters are kept.
        string t = id.Replace('_', ' ');
        // An empty string is returned as is, which avoids indexing t[0]. Otherwise only the first
        // character is upper-cased with the invariant culture, giving "Black hole".
        return t.Length == 0 ? t : char.ToUpperInvariant(t[0]) + t[1..];
    }

    /// <summary>A catalog tier to the research file's word for it.</summary>
    static string Rarity(int tier) => T(tier switch { 1 => "common", 2 => "uncommon", 3 => "rare", _ => "very rare" });

    /// <summary>One generated nebula, in the panel's words.</summary>
    public static string NebulaDetails(NebulaVariant v)
    {
        // Each following check adds a phrase only when its effect departs from neutral: a rate
        // above zero, a multiplier below 1, or a flag that is set. The phrases always appear in
        // this fixed order.
        NebulaEffect e = v.Effect;
        // Stays empty for an effect with nothing set. The result then ends right after the colon.
        List<string> parts = [];
        // Lane drag selects the dust-ring wording, but both drag phrases print e.Drag. The else-if
        // makes sure at most one drag phrase is added.
        if (e.LaneDrag > 0)
        {
            parts.Add(F("drag up to {0:0.00}/s in the dust rings, clear gaps between them", e.Drag));
        }
        else if (e.Drag > 0)
        {
            // Plain drag without lanes, two decimals, as in 0.3 reading "0.30/s".
            parts.Add(F("drag up to {0:0.00}/s", e.Drag));
        }
        // Shield burn from glow is reported apart from the drain below, since the two are separate
        // fields.
        if (e.GlowDps > 0)
        {
            // One decimal, so 2.5 reads "2.5/s".
            parts.Add(F("shields burn {0:0.0}/s", e.GlowDps));
        }
        // The drain is listed after the glow burn even when both are set.
        if (e.DrainDps > 0)
        {
            // Same one-decimal form as the burn, so the two read alike side by side.
            parts.Add(F("shields drained {0:0.0}/s", e.DrainDps));
        }
        // Regen is a multiplier where 1 means unchanged, so only values below 1 are shown.
        if (e.Regen < 1)
        {
            // Shown as a whole percent: 0.4 reads "40%", and 0 reads "0%".
            parts.Add(F("shield recharge down to {0:0}%", e.Regen * 100));
        }
        // Spore damage that reaches every layer is named separately from shield-only effects.
        if (e.RadDps > 0)
        {
            // Example: 1.25 is shown to one decimal, reading "1.3/s" or "1.2/s" depending on
            // midpoint rounding.
            parts.Add(F("spores through every layer up to {0:0.0}/s", e.RadDps));
        }
        // Corrosion reaches armour and hull only, so the phrase says shields are untouched.
        if (e.CorrodeDps > 0)
        {
            // Two decimals, because corrosion rates are small enough to vanish at one.
            parts.Add(F("armour and hull eaten {0:0.00}/s, shields untouched", e.CorrodeDps));
        }
        // Heat is reported separately from corrosion and spores.
        if (e.HeatDps > 0)
        {
            // Names the order heat works through, shields first and then armour and hull, and that
            // heat sinks reduce it.
            parts.Add(F("heat up to {0:0.0}/s, shields first, then armour and hull; heat sinks cut it", e.HeatDps));
        }
        // Cycle is a multiplier where 1 means unchanged; it covers both guns and recharge.
        if (e.Cycle < 1)
        {
            // Example: 0.75 reads "guns and recharge down to 75%".
            parts.Add(F("guns and recharge down to {0:0}%", e.Cycle * 100));
        }
        // A separate laser multiplier, added after the general cycle.
        if (e.Lasers < 1)
        {
            // Example: 0.8 reads "lasers down to 80%".
            parts.Add(F("lasers down to {0:0}%", e.Lasers * 100));
        }
        // Misjump is a chance between 0 and 1, shown only when above zero.
        if (e.Misjump > 0)
        {
            // Shown as a whole percent: 0.25 reads "up to 25%".
            parts.Add(F("a jump started inside may misjump, up to {0:0}%", e.Misjump * 100));
        }
        // A flag, so it adds a fixed sentence with no number.
        if (e.CoreNoJump)
        {
            // Limits jump starts only at the dense core, not across the whole nebula.
            parts.Add(T("no jump starts at the dense core"));
        }
        // Lensing is a fraction of ghost contacts, shown only when above zero.
        if (e.Lensing > 0)
        {
            // Example: 0.3 reads "ghost contacts up to 30%", which a deep scan then resolves.
            parts.Add(F("ghost contacts up to {0:0}% until a deep scan resolves them", e.Lensing * 100));
        }
        // Another flag, with a fixed sentence and no number.
        if (e.Ink)
        {
            // The only effect phrased as a gain rather than a penalty.
            parts.Add(T("cloaks work better in it"));
        }
        // Clutter is stored as a strength, not as the sensor share that remains.
        if (e.Clutter > 0)
        {
            // The remaining sensor share is 1 − 0.6 × Clutter. Clutter 0.5 gives 70%, and Clutter
            // 1 gives the floor of 40%.
            parts.Add(F("sensors down to {0:0}%", (1 - 0.6 * e.Clutter) * 100));
        }
        // Full reports its share of the family's strength, so 0.6 reads "60%". Any form not listed
        // gives an empty role.
        string role = v.Shroud switch
        {
            ShroudForm.Full => F("the whole sector lies in it, at {0:0}% of the family's strength", v.ShroudShare * 100),
            ShroudForm.Core => T("a dense core of the shroud, at full strength"),
            ShroudForm.Bank => T("a great bank over part of the sector, with a clear side"),
            _               => "",
        };
        // An empty role leaves out the parentheses. Example: a Full shroud reads "<family> nebula
        // (the whole sector lies in it, at 60% of the family's strength): drag up to 0.30/s,
        // sensors down to 70%".
        return F("{0} nebula{1}: {2}", T(NebulaFamilies.Name(v.Family)), role.Length > 0 ? " (" + role + ")" : "", string.Join(", ", parts));
    }

    /// <summary>
    /// Distances under 1000 m are whole metres, and 1000 m or more are kilometres to one decimal.
    /// So 999 reads "999 m", 1000 reads "1.0 km", and 1500 reads "1.5 km".
    /// </summary>
    static string Km(double m) => m >= 1000 ? F("{0:0.0} km", m / 1000) : F("{0:0} m", m);

    /// <summary>Key = the registry id, checked exhaustively by the contract test.</summary>
    static readonly Dictionary<string, PhenomenonFacts> Facts = new PhenomenonFacts[]
    {
        new("accreting_black_hole", ScanCategory.Gravitational, ["GRV", "SWR", "DOT", "SNS", "JMP", "RES", "RSH"], "exotic physics"),
        new("dormant_black_hole", ScanCategory.Gravitational, ["GRV", "SNS", "JMP"], "exotic physics"),
        new("micro_black_hole", ScanCategory.Gravitational, ["GRV", "DOT", "PUL", "RES", "MSN"], "exotic physics"),
        new("pulsar", ScanCategory.Remnant, ["DOT", "DIS", "PUL", "SNS", "RSH"], "navigation, sensors and computing"),
        new("magnetar", ScanCategory.Remnant, ["DIS", "SNS", "PUL", "DOT"], "navigation"),
        new("microquasar", ScanCategory.Remnant, ["DOT", "PUL", "JMP"], "navigation"),
        new("flare_star", ScanCategory.Stellar, ["PSH", "DOT", "PUL", "TF"], null),
        new("ion_storm", ScanCategory.PlasmaRadiation, ["DIS", "SNS", "PUL"], null),
        new("supernova_shock", ScanCategory.Remnant, ["PSH", "DOT", "SNS", "RES", "RSH"], "materials"),
        new("wolf_rayet", ScanCategory.Stellar, ["PSH", "DOT", "SNS", "RES"], "materials"),
        new("dark_nebula", ScanCategory.NebulaDust, ["SNS", "CLK", "DRG"], null),
        new("glowing_nebula", ScanCategory.NebulaDust, ["DOT", "SNS", "RES"], null),
        new("dust_lanes", ScanCategory.NebulaDust, ["DRG", "RES", "TRV"], null),
        new("comet_tail", ScanCategory.SmallBodies, ["DRG", "SNS", "RES"], null),
        new("radiation_belt", ScanCategory.PlasmaRadiation, ["DOT", "SNS", "RES"], null),
        new("trojan_swarm", ScanCategory.SmallBodies, ["RES", "TRV"], null),
        new("interstellar_visitor", ScanCategory.SmallBodies, ["RES", "MSN", "PUL"], null),
        new("lens_ghost", ScanCategory.Gravitational, ["SNS", "MSN"], "sensors and computing"),
        new("repeating_signal", ScanCategory.Transient, ["RSH", "MSN"], null),
        new("null_zone", ScanCategory.Exotic, ["DIS", "JMP", "SNS"], "exotic physics"),
        new("time_pocket", ScanCategory.Exotic, ["TMP", "RSH", "MSN"], "exotic physics"),
        new("gravity_eddy", ScanCategory.Exotic, ["SWR", "GRV", "TRV"], "propulsion"),
        new("spatial_seam", ScanCategory.Exotic, ["JMP", "SNS", "DIS", "RSH"], "exotic physics"),
        new("wormhole", ScanCategory.Exotic, ["JMP", "TRV", "MSN"], "exotic physics"),
        new("grazers", ScanCategory.Exotic, ["PSH", "DIS"], null),
        new("the_undertow", ScanCategory.Gravitational, ["GRV", "SWR", "SNS", "JMP", "RSH", "MSN"], "exotic physics"),
        new("black_widow", ScanCategory.Remnant, ["DOT", "DIS", "RES"], "navigation"),
        new("eclipsing_binary", ScanCategory.Stellar, ["DOT", "SNS"], null),
        new("static_chorus", ScanCategory.PlasmaRadiation, ["DIS"], null),
        new("flux_tube", ScanCategory.PlasmaRadiation, ["DOT", "TRV"], "propulsion"),
        new("polarity_line", ScanCategory.Exotic, ["SNS", "DIS"], "sensors and computing"),
        new("herbig_spears", ScanCategory.NebulaDust, ["PSH", "DOT", "DRG"], "materials"),
        new("recurrent_nova", ScanCategory.Stellar, ["PSH", "DOT", "RES"], "materials"),
        new("wrong_dark", ScanCategory.Exotic, ["SNS", "JMP"], "exotic physics"),
        new("ash_bloom", ScanCategory.NebulaDust, ["DOT", "SNS"], null),
        new("slow_hour", ScanCategory.Exotic, ["TMP"], "exotic physics"),
        new("shifting_gate", ScanCategory.Exotic, ["JMP", "TRV", "MSN"], "exotic physics"),
        new("quark_star", ScanCategory.Remnant, ["DOT", "RSH", "MSN"], "exotic physics"),
        new("white_hole", ScanCategory.Gravitational, ["PSH", "RSH", "MSN"], "exotic physics"),
        new("cosmic_string", ScanCategory.Exotic, ["SNS", "JMP", "RSH", "MSN"], "exotic physics"),
        new("dyson_fragment", ScanCategory.Artificial, ["SNS", "RES", "RSH", "MSN"], "materials"),
        new("ringworld_arc", ScanCategory.Artificial, ["RSH", "MSN"], "materials"),
        new("ancient_gate_network", ScanCategory.Artificial, ["RSH", "MSN"], "exotic physics"),
        new("dimensional_tear", ScanCategory.Exotic, ["JMP", "SNS", "DIS", "RSH", "MSN"], "exotic physics"),
        new("echo_field", ScanCategory.Exotic, ["SNS", "RSH", "MSN"], "sensors and computing"),
        new("singing_glass", ScanCategory.Exotic, ["DIS", "SNS", "RES", "RSH"], "materials"),
        new("sentient_nebula", ScanCategory.NebulaDust, ["DRG", "SNS", "RSH", "MSN"], "exotic physics"),
        new("pulsating_variable", ScanCategory.Stellar, ["PUL", "TF", "DOT", "RSH"], null),
    }.ToDictionary(f => f.Id, StringComparer.Ordinal);
}
