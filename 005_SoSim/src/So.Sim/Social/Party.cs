/*
 * Sizes party reward pools, splits them among members and picks a loot recipient from a seed.
 * Split gives present members half the pool, or all of it when no one contributed, and shares the
 * rest by contribution, after first dropping members below about a tenth of the total
 * contribution. Shares are floored, and the leftover units go to the member with the largest raw
 * share. Party treats its first listed member as leader.
 */
namespace So.Sim.Social;

public static class PartyRules
{
  public const int MaxSize = 4;

  public const double ContributionFloor = 0.10;

  /// <summary>
  /// The bonus grows by 5% per extra member and stops at 15%, but n itself is not clamped. Example:
  /// solo 100 with n 3 gives 100 × 3 × 1.10 = 330.
  /// </summary>
  public static long Pool(long solo, int n) =>
    (long)Math.Round(solo * n * (1 + 0.05 * (Math.Clamp(n, 1, MaxSize) - 1)));

  public readonly record struct Share(Guid Member, bool Present, double Contribution);

  public static IReadOnlyDictionary<Guid, long> Split(long pool, IReadOnlyList<Share> members)
  {
    var outShares = new Dictionary<Guid, long>();
    if (pool <= 0 || members.Count == 0)
      return outShares;
    var total = members.Sum(m => Math.Max(0, m.Contribution));
    var significant = members
      .Where(m => total <= 0 ? m.Present : m.Contribution / total >= 0.099999999)
      .ToArray();
    // If no one qualifies, the first member in list order who contributed or is present takes the
    // whole pool.
    if (significant.Length == 0)
      significant = members
        .Where(m => m.Contribution > 0 || m.Present)
        .Take(1)
        .ToArray();
    if (significant.Length == 0)
      return outShares;
    var present = significant.Where(m => m.Present).ToArray();
    var sign = significant.Sum(m => Math.Max(0, m.Contribution));
    var appShare = present.Length == 0 ? 0 : sign > 0 ? 0.5 : 1;
    var signShare = 1 - appShare;
    var raw = new Dictionary<Guid, double>();
    foreach (var m in significant)
    {
      var part = 0.0;
      if (m.Present && present.Length > 0)
        part += pool * appShare / present.Length;
      // Example: pool 1000, A present with contribution 3, B absent with contribution 1. A gets
      // 500 + 500 × 3/4 = 875 and B gets 500 × 1/4 = 125.
      if (sign > 0)
        part += pool * signShare * Math.Max(0, m.Contribution) / sign;
      else if (appShare == 0)
        part += pool / (double)significant.Length;
      raw[m.Member] = part;
    }

    foreach (var (k, v) in raw)
      outShares[k] = (long)Math.Floor(v);
    // Flooring only rounds down, so the remainder is never negative. Ties for the largest raw
    // share go to the smaller Guid.
    var remainder = pool - outShares.Values.Sum();
    var top = raw.OrderByDescending(kv => kv.Value).ThenBy(kv => kv.Key).First().Key;
    outShares[top] += remainder;
    return outShares;
  }

  public static Guid AutoRoll(ulong seed, uint piece, IReadOnlyList<Guid> members)
  {
    if (members.Count == 0)
      return Guid.Empty;
    // Sorting first makes the pick independent of the caller's order. The same seed, piece and
    // roster always pick the same member.
    var ordered = members.OrderBy(m => m).ToArray();
    var rng = new SplitMix(SplitMix.Mix(seed, piece, (ulong)ordered.Length));
    return ordered[(int)(rng.Next() % (ulong)ordered.Length)];
  }
}

public sealed class Party
{
  public Guid Id { get; } = Guid.CreateVersion7();

  public List<Guid> Members { get; } = [];
  /// <summary>
  /// The earliest added member leads. With no members, Leader is Guid.Empty.
  /// </summary>
  public Guid Leader => Members.Count > 0 ? Members[0] : Guid.Empty;

  public HashSet<Guid> Invited { get; } = [];

  /// <summary>
  /// Sets bit 63.
  /// </summary>
  public ulong Key => unchecked((ulong)Id.GetHashCode()) | (1UL << 63);

  public bool Full => Members.Count >= PartyRules.MaxSize;
}
