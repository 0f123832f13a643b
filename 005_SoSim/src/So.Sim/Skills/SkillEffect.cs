namespace So.Sim.Skills;

/// <summary>
/// Compiled output of one reflection <c>stat_buff</c>: additive totals indexed by rank.
/// </summary>
/// <param name="Stat">The buffed stat key.</param>
/// <param name="Totals">The running sum per rank, clamped to the last authored rank.</param>
public sealed record SkillEffect(string Stat, IReadOnlyList<double> Totals)
{
    /// <summary>
    /// The increment beyond the last authored rank.
    /// </summary>
    public double Tail { get; init; }

    /// <summary>
    /// The total at this rank, zero at rank zero or on short input.
    /// </summary>
    public double At(int rank)
    {
        // Empty totals would index -1.
        if (rank <= 0 || Totals.Count == 0)
        {
            return 0;
        }

        // Ranks are one-based and clamp to the last entry: with three totals, rank 5 reads
        // Totals[2].
        return Totals[Math.Min(rank, Totals.Count) - 1];
    }
}
