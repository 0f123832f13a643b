using So.Contracts;
using So.Sim.Colonies;
using So.Sim.Survey;
using So.Sim.World;
using static So.ClientCore.ClientText;
using BodyKind = So.Sim.World.BodyKind;

namespace So.ClientCore
{

public static class KnowledgeText
{
    // The two progression prerequisites only the client reads. The
    // ids themselves are plain data id strings.
    public const string OrbitalProspectingId = "survey.orbital_prospecting";
    public const string DepositMappingId    = "mining.planetary_deposits";

    /// <summary>
    /// The phenomenon's name as its category wants it. An unscanned
    /// one keeps the word we earned grading a read ("nebula", not
    /// "phenomenon"); a scanned one answers to the name the map
    /// gave it.
    ///
    /// The threshold separates "we know what it is" from "we know
    /// how to talk about it": grading the class already names the
    /// category, and that naming is worth showing before the depth
    /// is.
    /// </summary>
    public static string Signature(StarSystem system, GameClient? client)
    {
        // Only the first phenomenon is considered.
        var p = system.Phenomena.Count > 0
            ? Phenomena.Find(system.Phenomena[0]) : null;
        // A signature that is not the phenomenon's nickname is shown unchanged.
        if (p is null || p.Nickname != system.Signature)
            return system.Signature;

        // With no client, or no depth known, the lowercased unknown-category label stands in for
        // the name.
        return client is not null
            && client.PhenomenonDepth(system.Id, p.Id) > 0
            ? system.Signature
            : PhenomenonKnowledge.UnknownLabel(
                PhenomenonKnowledge.CategoryOf(p.Id)).ToLowerInvariant();
    }

    /// <summary>
    /// One line per deposit, with Orbital Prospecting's size and Deep
    /// Mineral Scanning's depth folded onto it when we hold the skill
    /// for them. The quantities stay hidden either way: the surveyed
    /// body report exists to say *what* is down there, and the
    /// *how much* question is what scanning is for.
    ///
    /// Deep Mineral Scanning reads the *type* as well, because the
    /// only thing standing between us and a hazard is the decision to
    /// build a plant able to work it (or not to) and we cannot make
    /// that decision about a hazard we will not be told about. That
    /// gates for its own reason, apart from Atmospherics (14.8, which
    /// supplies the report's atmosphere list) because the two can be
    /// held independently.
    ///
    /// The two skills answer the same question differently, and the
    /// difference is the point: Atmospherics tells us which worlds to
    /// go to, Deep Mineral Scanning tells us what is there before we
    /// commit to being.
    /// </summary>
    public static IReadOnlyList<string> DepositLines(
        SystemBody? body, uint system, bool scanned, int prospecting, int mapping)
    {
        // Hidden until the body is scanned, the same convention as
        // the atmosphere and indigenous-life lines: the phenomenon
        // knowledge below has its own reasons for showing before the
        // scan (someone else's survey, and the outer gates still read
        // the cached body list), and those pass `deposits` too.
        if (!scanned)
        {
            // Returned before any deposit lookup, so an unscanned body costs nothing.
            return
            [
                T("Resources: unknown (scan to survey)"),
            ];
        }

        // Only planets and moons carry deposits; a null or other body has none.
        IReadOnlyList<Deposit> deposits = body is { Kind: BodyKind.Planet or BodyKind.Moon } b
            ? PlanetaryMining.DepositsOf(
                system, b.Id, b.Class, ColonyRules.SizeOf(b), b.Kind == BodyKind.Moon, flareStar: false)
            : System.Array.Empty<Deposit>();

        if (deposits.Count == 0) return
        [
            T("Resources: no surface deposits"),
        ];

        // With neither skill, the line names the skill that reads deposits.
        if (prospecting <= 0 && mapping <= 0) return
        [
            T("Resources: Orbital Prospecting (Survey) reads deposits"),
        ];

        // Example: prospecting 3 with mapping 0 shows size but not depth. Mapping 2 alone shows
        // both.
        var quantity = prospecting >= 2
                    || mapping     >= 2;
        var depth    = prospecting >= 4
                    || mapping     >= 2;

        // One extra slot for the header line.
        var lines = new List<string>(deposits.Count + 1)
        {
            F("Resources: {0} deposits", deposits.Count),
        };

        foreach (var d in deposits)
        {
            var line = new List<string> { DepositName(d.Kind) };

            // The size factors into how long a plant takes to fill
            // out, which is the information that decides what we run
            // it for: a slow plant on a small deposit is a poor buy
            // and a fast one on a rich deposit is the reason to go.
            if (quantity) line.Add(d.Size switch
            {
                DepositSize.Small => T("small"),
                DepositSize.Rich  => T("rich"),
                _                 => T("medium"),
            });

            // The depth word only shows once depth is unlocked above.
            if (depth)
                line.Add(d.Deep ? T("deep crust") : T("surface"));

            // After the quantities: kind, richness and depth are what
            // the deposit *is*, and this is what the ground above it
            // will do to a plant. Written last so a line that did not
            // gain by being read the other way round reads the same.
            if (mapping >= 3
                && d.Hazard != DepositHazard.None)
            {
                // Hazards need mapping 3; prospecting alone never shows them. Any hazard not
                // listed reads "storms".
                line.Add(d.Hazard switch
                {
                    DepositHazard.Heat       => T("heat"),
                    DepositHazard.Corrosion  => T("corrosion"),
                    DepositHazard.Cold       => T("cold"),
                    _                        => T("storms"),
                });
            }

            // The two-space indent sets each deposit under the header.
            lines.Add("  " + string.Join("  ·  ", line));
        }

        return lines;
    }

    /// <summary>
    /// Any kind not listed reads as Helium-3.
    /// </summary>
    public static string DepositName(DepositKind k) => k switch
    {
        DepositKind.CrustMetal      => T("Crust metals"),
        DepositKind.Uranium        => T("Uranium crust"),
        DepositKind.Evaporite  => T("Evaporite flats"),
        DepositKind.Ice         => T("Ice"),
        DepositKind.Carbon => T("Carbon and phosphate beds"),
        DepositKind.Volcanic     => T("Volcanic sulphur"),
        _                       => T("Helium-3 regolith"),
    };
}
}
