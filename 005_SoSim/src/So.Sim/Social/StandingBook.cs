/*
 * Tracks a player's faction standing points, memberships, primary faction and daily earning caps.
 * Change applies the faction's multipliers and a 0.8 damp on gains with major factions other than
 * the origin. It then clamps the result to −20,000..150,000 and returns the real delta. Mission,
 * presence and kill rewards all go through Change. Roll resets presence minutes and kill counts
 * when the UTC day number changes, which limits Presence to 240 minutes and EnemyKilled to 40
 * kills per faction per day. Join and SetPrimary return null on success or a short reason string.
 */
namespace So.Sim.Social;

using System.Linq;

public sealed class StandingBook
{
  public Dictionary<string, double> Points { get; set; } =
    new(StringComparer.Ordinal);

  public string? Primary { get; set; }

  public DateTimeOffset? PrimarySince { get; set; }

  public Dictionary<string, DateTimeOffset> Members { get; set; } =
    new(StringComparer.Ordinal);

  public long Day { get; set; }

  public Dictionary<string, double> PresenceMinutes { get; set; } =
    new(StringComparer.Ordinal);

  public Dictionary<string, int> EnemyKills { get; set; } =
    new(StringComparer.Ordinal);

  public Dictionary<string, long> ProtectionPaidDay { get; set; } =
    new(StringComparer.Ordinal);

  public List<string> Served { get; set; } = [];

  public bool IntroDone { get; set; }
  public string? Origin { get; set; }

  /// <summary>
  /// A null Origin is treated as "sol".
  /// </summary>
  public string OriginId => Origin ?? "sol";
  public string? RealmTrip { get; set; }

  public DateTimeOffset? RealmTripAt { get; set; }

  public bool RealmHomeUsed { get; set; }

  public string? RealmStart { get; set; }

  /// <summary>
  /// Fails only when the faction has neither a membership nor points. Otherwise it drops the
  /// membership, any primary status and the points, and records the name in Served once.
  /// </summary>
  public bool RetireRealm(string faction, string name)
  {
    if (!Members.ContainsKey(faction) && !Points.ContainsKey(faction))
      return false;
    Leave(faction);
    Points.Remove(faction);
    if (!Served.Contains(name))
      Served.Add(name);
    return true;
  }

  public double Of(string faction) => Points.GetValueOrDefault(faction);

  public StandingLevel LevelOf(string faction) => StandingRules.Level(Of(faction));

  /// <summary>
  /// Uses the same range as Change but applies no multipliers or damping.
  /// </summary>
  public void Set(string faction, double points) =>
    Points[faction] =
      Math.Clamp(points, -20_000, 150_000);

  public double Change(string faction, double raw)
  {
    var def = Factions.Find(faction);
    if (def is null || raw == 0)
      return 0;
    var before = Of(faction);
    // Example: a raw gain of 100 with a major non-origin faction and GainMult 1.5 adds 100 × 0.8 ×
    // 1.5 = 120. Losses are never damped.
    var damp =
      raw > 0 && def.Kind == FactionKind.Major && def.Id != OriginId
        ? 0.8
        : 1.0;
    var after =
      Math.Clamp(
        before + raw * damp * (raw > 0 ? def.GainMult : def.LossMult),
        -20_000,
        150_000
      );
    Points[faction] = after;
    // The delta is measured after clamping, so a change at the cap returns 0.
    return after - before;
  }

  public void MissionDone(string issuer, double gain)
  {
    Change(issuer, gain);
    // Each faction at war with the issuer loses half the raw gain. The loss goes through Change,
    // so that faction's LossMult applies.
    foreach (var b in Factions.Books)
      if (Factions.AtWar(b.Id, issuer))
        Change(b.Id, -0.5 * gain);
  }

  public void Roll(DateTimeOffset now)
  {
    // Whole UTC days since the Unix epoch.
    var day = now.ToUnixTimeSeconds() / 86_400;
    if (day == Day)
      return;
    Day = day;
    PresenceMinutes.Clear();
    EnemyKills.Clear();
  }

  public double Presence(string faction, int tier, double minutes, DateTimeOffset now)
  {
    Roll(now);
    var used = PresenceMinutes.GetValueOrDefault(faction);
    // Example: with 200 minutes already used, a request for 60 takes only 40. Standing rises 0.2
    // per hour, multiplied by StandingRules.FR(tier).
    var take = Math.Min(minutes, 240 - used);
    if (take <= 0)
      return 0;
    PresenceMinutes[faction] = used + take;
    return Change(faction, 0.2 * StandingRules.FR(tier) * take / 60);
  }

  public void EnemyKilled(string victimFaction, int targetTier, DateTimeOffset now)
  {
    Roll(now);
    foreach (var book in Factions.Books)
    {
      if (!Factions.AtWar(book.Id, victimFaction))
        continue;
      var done = EnemyKills.GetValueOrDefault(book.Id);
      // Each warring faction has its own count, so a faction already at 40 kills today is skipped
      // while others may still gain.
      if (done >= 40)
        continue;
      EnemyKills[book.Id] = done + 1;
      Change(book.Id, 0.05 * StandingRules.FR(targetTier));
    }
  }

  public bool IsMember(string faction) => Members.ContainsKey(faction);

  public string? Join(string faction, DateTimeOffset now, bool leaveWarring)
  {
    if (Factions.Find(faction) is null)
      return "unknown";
    if (IsMember(faction))
      return "member";
    // Relies on StandingLevel's order: every level below Trusted is refused.
    if (LevelOf(faction) < StandingLevel.Trusted)
      return "standing";
    var warring = Members.Keys.Where(m => Factions.AtWar(m, faction)).ToArray();
    if (warring.Length > 0 && !leaveWarring)
      return "war";
    // Warring factions are left only after every check has passed, and Leave also clears Primary
    // if it was one of them.
    foreach (var m in warring)
      Leave(m);
    Members[faction] = now;
    return null;
  }

  public bool Leave(string faction)
  {
    if (!Members.Remove(faction))
      return false;
    if (Primary == faction)
      Primary = null;
    return true;
  }

  public string? SetPrimary(string? faction, DateTimeOffset now)
  {
    if (faction is not null && !IsMember(faction))
      return "not_member";
    // Choosing the current primary again, including null for null, succeeds without restarting the
    // cooldown.
    if (faction == Primary)
      return null;
    // Setting a first primary from null is never blocked. Switching away from an existing primary,
    // or clearing it, waits out the cooldown.
    if (Primary is not null && PrimarySince is { } since && now - since < StandingRules.AllegianceCooldown)
      return "cooldown";
    Primary = faction;
    PrimarySince = now;
    return null;
  }

  /// <summary>
  /// Served, IntroDone, Day, RealmTripAt, RealmHomeUsed and RealmStart are kept, while all
  /// standing, membership and daily tallies are wiped.
  /// </summary>
  public void ReturnHome(string origin)
  {
    Points.Clear();
    Members.Clear();
    Primary = null;
    PrimarySince = null;
    PresenceMinutes.Clear();
    EnemyKills.Clear();
    ProtectionPaidDay.Clear();
    Origin = origin;
    RealmTrip = null;
  }
}
