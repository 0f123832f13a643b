using So.Sim.Strategy;

namespace So.Sim.Traffic;

/// The versioned component over the generated galaxy: agent pull, unrest, security, blockades, faction
/// relations, settlement holdings and player-capture counts.
public sealed class GalaxyState
{
    /// Per-system, per-AgentKind summed political pull toward hostile (0..1) — the abstraction memory.
    public double[][] AgentPull { get; }
    /// Per-system unrest/instability (0..1): the cold scale the hot events feed and the world-field scalar.
    public double[] Unrest { get; }
    /// Per-system security modifier the incident rates read.
    public double[] SecurityShift { get; }
    /// Cold per-system blockade marks.
    public bool[] Blockaded { get; }
    /// Pairwise faction stance, keyed independent of order.
    public SortedDictionary<(string, string), int> Relations { get; } = new();
    /// Settlement holdings keyed by system and body.
    public SortedDictionary<(uint System, uint Body), string> Holdings { get; } = new();
    /// Bodies each non-player holder has lost to players, with ordinal keys.
    public SortedDictionary<string, int> LostToPlayers { get; } = new(StringComparer.Ordinal);
    /// Raid pressure per owner, replaced wholesale when set; empty until then.
    public IReadOnlyDictionary<uint, double> RaidPressure { get; set; } = new Dictionary<uint, double>();

    /// <summary>
    /// Every per-system array is sized by systems and indexed by system number.
    /// </summary>
    public GalaxyState(int systems)
    {
        Unrest = new double[systems];
        SecurityShift = new double[systems];
        Blockaded = new bool[systems];
        // The three major factions start fully hostile to pirates.
        SetRelation("sol", "pirate", -100);
        SetRelation("ai", "pirate", -100);
        SetRelation("organic", "pirate", -100);
        // One row per AgentKind value, each row sized to systems.
        AgentPull = Enumerable.Range(0, Enum.GetValues<AgentKind>().Length)
            .Select(_ => new double[systems]).ToArray();
    }

    /// One relation, both directions one stored edge. Positive cooperates; negative is hostile.
    public int Relation(string a, string b) => a == b ? 100 : Relations.GetValueOrDefault(Key(a, b));

    public void SetRelation(string a, string b, int value) =>
        Relations[Key(a, b)] = Math.Clamp(value, -100, 100);

    public void RecordHolding(uint system, uint body, string holder, string previous, bool byPlayer)
    {
        Holdings[(system, body)] = holder;
        // Counts only a player capture from a non-player holder. An unheld body (empty previous)
        // and a player-to-player transfer add nothing.
        if (byPlayer && previous.Length > 0 && !previous.StartsWith("player:", StringComparison.Ordinal))
            LostToPlayers[previous] = LostToPlayers.GetValueOrDefault(previous) + 1;
    }

    /// <summary>
    /// Ordinal ordering makes (a, b) and (b, a) the same key.
    /// </summary>
    static (string A, string B) Key(string a, string b) =>
        string.CompareOrdinal(a, b) <= 0 ? (a, b) : (b, a);
}
