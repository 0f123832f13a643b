/*
 * Checks alliance names and tags, decides which roles may invite, kick, promote and spend, and
 * holds one alliance's mutable state. AllianceState keeps the members, a fund and a log capped at
 * LogLength entries. When the leader leaves, Remove hands leadership to the earliest-joined
 * officer, or to the earliest-joined member if there is no officer. A member counts as active for
 * fourteen days after the later of LastSeen and Joined.
 */
namespace So.Sim.Social;

public static class AllianceRules
{
  public const int MinName = 3;
  public const int MaxName = 32;

  public const int MinTag = 2;
  public const int MaxTag = 5;

  public const int LogLength = 50;

  public static readonly TimeSpan ActiveWindow = TimeSpan.FromDays(14);

  public static bool ValidName(string name)
  {
    // Length is tested first, so the character scan runs only on names of 3 to 32 characters. Any
    // Unicode letter or digit passes, plus space, apostrophe and hyphen.
    return name.Length is >= MinName and <= MaxName
      && name.All(c => char.IsLetterOrDigit(c) || c is ' ' or '\'' or '-');
  }

  public static bool ValidTag(string tag)
  {
    // Only ASCII capitals and digits pass, so "ab" fails while "AB1" passes.
    return tag.Length is >= MinTag and <= MaxTag
      && tag.All(c => c is >= 'A' and <= 'Z' or >= '0' and <= '9');
  }

  /// <summary>
  /// Follows AllianceRole's numeric order: every role whose value is at or above Officer may
  /// invite.
  /// </summary>
  public static bool MayInvite(AllianceRole r) => r >= AllianceRole.Officer;

  /// <summary>
  /// A leader may kick anyone except a leader. An officer may kick only plain members, and every
  /// other role may kick no one.
  /// </summary>
  public static bool MayKick(AllianceRole by, AllianceRole target) =>
    by == AllianceRole.Leader
      ? target != AllianceRole.Leader
      : by == AllianceRole.Officer && target == AllianceRole.Member;

  public static bool MayPromote(AllianceRole by) => by == AllianceRole.Leader;

  public static bool MaySpend(AllianceRole by, bool officersMaySpend) =>
    by == AllianceRole.Leader || (by == AllianceRole.Officer && officersMaySpend);
}

public sealed class AllianceState
{
  public Guid Id { get; set; }

  public string Name { get; set; } = "";

  public string Tag { get; set; } = "";

  public List<AllianceMember> Members { get; set; } = [];

  public long Fund { get; set; }

  public bool OfficersMaySpend { get; set; } = true;

  public List<AllianceEntry> Log { get; set; } = [];

  public EmpireState Empire { get; set; }

  public List<Pact> Pacts { get; set; } = [];

  public long LevyEarned { get; set; }

  /// <summary>
  /// Forces bit 62 on. A negative hash code sign-extends in the cast, so the upper bits may also be
  /// set.
  /// </summary>
  public ulong Key => unchecked((ulong)Id.GetHashCode()) | (1UL << 62);

  public AllianceMember? Find(Guid account) =>
    Members.FirstOrDefault(m => m.Account == account);

  /// <summary>
  /// With a null callback only the activity window counts. Otherwise the callback can also mark a
  /// member as active.
  /// </summary>
  public int ActiveMembers(DateTimeOffset now, Func<Guid, bool>? online = null) =>
    Members.Count(m => m.ActiveAt(now) || (online?.Invoke(m.Account) ?? false));

  public void Note(string by, long amount, string to, DateTimeOffset at)
  {
    Log.Add(new AllianceEntry(by, amount, to, at));
    // With 51 entries, RemoveRange(0, 1) drops the oldest one and keeps the newest 50.
    if (Log.Count > AllianceRules.LogLength)
      Log.RemoveRange(0, Log.Count - AllianceRules.LogLength);
  }

  /// <summary>
  /// Returns whether any members remain. It is false after the last member leaves. An unknown
  /// account changes nothing and reports whether the list is non-empty.
  /// </summary>
  public bool Remove(Guid account)
  {
    var who = Find(account);
    if (who is null)
      return Members.Count > 0;
    Members.Remove(who);
    if (Members.Count == 0)
      return false;
    if (who.Role == AllianceRole.Leader)
    {
      // OrderBy is stable, so members with equal Joined times keep their list order when the
      // successor is picked.
      var next = Members.Where(x => x.Role == AllianceRole.Officer)
          .OrderBy(x => x.Joined).FirstOrDefault()
        ?? Members.OrderBy(x => x.Joined).First();
      next.Role = AllianceRole.Leader;
    }
    return true;
  }

  public sealed class AllianceMember
  {
    public Guid Account { get; set; }

    public string Name { get; set; } = "";

    public AllianceRole Role { get; set; }

    public DateTimeOffset Joined { get; set; }

    public List<uint> Governs { get; set; } = [];

    public Portfolio Portfolios { get; set; }
    public DateTimeOffset LastSeen { get; set; }

    public bool ActiveAt(DateTimeOffset now) =>
      now - (LastSeen > Joined ? LastSeen : Joined) <= AllianceRules.ActiveWindow;
  }

  public sealed record AllianceEntry(string By, long Amount, string To, DateTimeOffset At);
}
