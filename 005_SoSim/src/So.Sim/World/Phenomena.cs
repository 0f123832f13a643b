using So.Catalog;

namespace So.Sim.World;

/// <summary>One anomaly that can turn up wandering in a system. They're not rolled into the world
/// up front, they only exist once you get there.</summary>
public sealed record Phenomenon(string Id, string Nickname, string Family, int Tier, StarClass? Requires = null)
{
    /// Whether this one was written after the first cut of the catalog — those stay out of the
    /// regular draws until the player picks them up themselves or an event brings them in.
    public bool Later { get; init; }
    /// How likely it is to come up in a system that has one at all, relative to the other ones,
    /// on top of their tier's own chance.
    public double Share { get; init; }

    /// Whether this one belongs to the last stretch of things you can learn, past the later
    /// draws too, and stays out of every one of those until the player picks it up themselves
    /// or an event brings it in.
    public bool Elder { get; init; }

    /// Which set of draws this one belongs to: 1 is the first catalog and its later-ones, 2 and 3
    /// are further sets, each with its own later draw.
    public int Wave { get; init; } = 1;
}

/// <summary>
/// Static tables of the anomaly catalogue. Only entries marked Later carry a Share; the rest, Elder
/// ones included, keep Share at 0 and Wave at 1. LaterOnes puts wave 1 first: black_widow and
/// shifting_gate (tier 4) lead, then its tier 3s, then its tier 2s. Wave 2 follows with
/// sentient_nebula (tier 5) first, and the wave 3 pulsating_variable comes last.
/// </summary>
public static class Phenomena
{
    /// The per-tier chances, 1..3 — what an anomaly-bearing system rolls for one of them; tiers
    /// outside that range roll nothing.
    public static double Chance(int tier)
    {
        // Tiers 4 and 5 fall through to 0 here, so entries such as the magnetar, the wormhole or
        // the Undertow never come up from a tier roll alone.
        return tier switch
        {
            1 => 0.12,
            2 => 0.03,
            3 => 0.005,
            _ => 0.0,
        };
    }

    /// Every phenomenon the simulation knows about.
    public static readonly IReadOnlyList<Phenomenon> Catalogue =
    [
        new("accreting_black_hole", "sinkhole", "black holes", 3, StarClass.BlackHole),
        new("dormant_black_hole", "quiet sink", "black holes", 3, StarClass.BlackHole),
        new("micro_black_hole", "pinhole", "black holes", 2),

        new("pulsar", "lighthouse", "dead stars", 3, StarClass.NeutronStar),
        new("magnetar", "screamer", "dead stars", 4, StarClass.NeutronStar),
        new("microquasar", "searchlight", "dead stars", 4, StarClass.NeutronStar),

        new("flare_star", "spitter", "space weather", 1, StarClass.M),
        new("ion_storm", "static front", "space weather", 1),
        new("supernova_shock", "blastwall", "space weather", 3),
        new("wolf_rayet", "pinwheel", "space weather", 4, StarClass.O),

        new("dark_nebula", "ink", "gas and dust", 2),
        new("glowing_nebula", "glow", "gas and dust", 1),
        new("dust_lanes", "nursery", "gas and dust", 2),
        new("comet_tail", "smear", "gas and dust", 1),
        new("radiation_belt", "hot ring", "gas and dust", 1),

        new("trojan_swarm", "tagalongs", "rocks and visitors", 1),
        new("interstellar_visitor", "drifter", "rocks and visitors", 2),

        new("lens_ghost", "mirage", "signals and illusions", 2),
        new("repeating_signal", "tick", "signals and illusions", 2),

        new("null_zone", "dead air", "strange space", 2),
        new("time_pocket", "slow water", "strange space", 3),
        new("gravity_eddy", "whirlpool", "strange space", 2),
        new("spatial_seam", "seam", "strange space", 3),
        new("wormhole", "throat", "strange space", 4),

        // the creatures
        new("grazers", "grazers", "creatures", 3),

        // the Undertow, and the black widow, a later draw of its own
        new("the_undertow", "the Undertow", "black holes", 5),
        new("black_widow", "widow's wake", "dead stars", 4, StarClass.NeutronStar) { Later = true, Share = 0.002 },

        // the first catalog's later-ones
        new("eclipsing_binary", "the dead hour", "space weather", 2) { Later = true, Share = 0.01 },
        new("static_chorus", "static chorus", "space weather", 2) { Later = true, Share = 0.01 },
        new("flux_tube", "flux tube", "space weather", 2) { Later = true, Share = 0.01 },
        new("polarity_line", "polarity line", "strange space", 2) { Later = true, Share = 0.01 },
        new("herbig_spears", "Herbig spears", "gas and dust", 3) { Later = true, Share = 0.005 },
        new("recurrent_nova", "recurrent nova", "space weather", 3, StarClass.WhiteDwarf) { Later = true, Share = 0.005 },
        new("wrong_dark", "the wrong dark", "strange space", 3) { Later = true, Share = 0.005 },
        new("ash_bloom", "ash bloom", "gas and dust", 2) { Later = true, Share = 0.01 },
        new("slow_hour", "the slow hour", "strange space", 3) { Later = true, Share = 0.005 },
        new("shifting_gate", "shifting gate", "strange space", 4) { Later = true, Share = 0.002 },

        // the last stretch of the catalog, the rarest things there
        new("quark_star", "strange star", "dead stars", 5, StarClass.NeutronStar) { Elder = true },
        new("white_hole", "the fountain", "strange space", 5) { Elder = true },
        new("cosmic_string", "the thread", "strange space", 5) { Elder = true },
        new("dyson_fragment", "shell ribs", "old works", 4) { Elder = true },
        new("ringworld_arc", "broken ring", "old works", 5) { Elder = true },
        new("ancient_gate_network", "dead rings", "old works", 5) { Elder = true },

        // further waves, each with its own later draw
        new("dimensional_tear", "rip", "strange space", 4) { Later = true, Share = 0.002, Wave = 2 },
        new("echo_field", "mirror", "signals and illusions", 4) { Later = true, Share = 0.002, Wave = 2 },
        new("singing_glass", "singing glass", "rocks and visitors", 4) { Later = true, Share = 0.002, Wave = 2 },
        new("sentient_nebula", "the watcher", "gas and dust", 5) { Later = true, Share = 0.001, Wave = 2 },
        new("pulsating_variable", "breathing star", "space weather", 1) { Later = true, Share = 0.008, Wave = 3 },
    ];

    /// The later-ones, ordered by wave, then highest tier first, then catalog order.
    public static IReadOnlyList<Phenomenon> LaterOnes { get; } = [.. Catalogue.Select((p, i) => (p, i))
        .Where(x => x.p.Later).OrderBy(x => x.p.Wave).ThenByDescending(x => x.p.Tier).ThenBy(x => x.i).Select(x => x.p)];

    /// <summary>
    /// The match is exact and case-sensitive, and the first entry with the id wins. An id not in
    /// the catalogue gives null (FirstOrDefault's default), so the result needs a null check.
    /// </summary>
    public static Phenomenon Find(string id) => Catalogue.FirstOrDefault(p => p.Id == id);
}
