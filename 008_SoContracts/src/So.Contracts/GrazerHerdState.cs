namespace So.Contracts;

/// <summary>Periodic `GrazerInfo` snapshot of one system's herd, sent while the
/// system shell is open. Full snapshot (drift-free against the locally-derived
/// authoritative state), not a delta.</summary>
[Message(951)]
public sealed record GrazerHerdState
{
    [Field(1)] public uint SystemId { get; init; }
    [Field(2)] public long ServerTick { get; init; }
    [Field(3, MaxLength = 48)] public GrazerInfo[] Grazers { get; init; } = [];
    [Field(4)] public bool Skittish { get; init; }
    [Field(5)] public double GroundX { get; init; }
    [Field(6)] public double GroundY { get; init; }
    [Field(7)] public double GroundRadius { get; init; }

    /// <summary>How many of the herd are in each mood, indexed by the mood's value.</summary>
    public int[] Mood
    {
        get
        {
            // Sized to the highest mood value plus one, e.g. moods 0 to 3 give 4 counters; a new
            // array is built on every read.
            var counts = new int[Enum.GetValues<GrazerMood>().Max(m => (int)m) + 1];
            // A Mood value above the highest defined one throws IndexOutOfRangeException.
            foreach (var g in Grazers) counts[(int)g.Mood]++;
            return counts;
        }
    }

    /// <summary>The herd's size.</summary>
    public int Total => Grazers.Length;
}
