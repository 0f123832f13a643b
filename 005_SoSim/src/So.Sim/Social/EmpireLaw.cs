namespace So.Sim.Social;

/// <summary>
/// The pure rules of an Empire — the thing one web can raise over the ones it conquered.
/// No state, no I/O, no clock they cannot be handed.
/// </summary>
public static class EmpireLaw
{
    /// <summary>What the origin word makes.</summary>
    public static EmpireIdentity IdentityOf(string origin) => origin switch
    {
        "sol" => EmpireIdentity.Human,
        "ai" => EmpireIdentity.Machine,
        "organic" => EmpireIdentity.Living,
        _ => EmpireIdentity.None,
    };

    /// <summary>And back.</summary>
    public static string? OriginOf(EmpireIdentity identity) => identity switch
    {
        EmpireIdentity.Human => "sol",
        EmpireIdentity.Machine => "ai",
        EmpireIdentity.Living => "organic",
        _ => null,
    };

    /// <summary>The word for it, in the world: "Empire of all Humans".</summary>
    public static string Word(EmpireIdentity identity) => identity switch
    {
        EmpireIdentity.Human => "human",
        EmpireIdentity.Machine => "machine",
        EmpireIdentity.Living => "living",
        _ => "undeclared",
    };

    /// <summary>
    /// An acceptance declares the faction's web the Empire's identity — once, for ever.
    /// False, with nothing moved, when an identity was already declared; false too when
    /// the capital's origin names none.
    /// </summary>
    public static bool Declare(EmpireState s, string capitalWebOrigin)
    {
        if (s.Identity != EmpireIdentity.None)
        {
            return false;
        }
        // An origin naming no identity leaves None, so a later acceptance may still declare.
        s.Identity = IdentityOf(capitalWebOrigin);
        return s.Identity != EmpireIdentity.None;
    }

    /// <summary>
    /// Control, as the engine counts it: the largest connected body of controlled systems,
    /// the outposts beyond it, and the count — the body plus at most the rules' outposts.
    /// </summary>
    public static (int Main, int Outposts, int Counted) Count(
        IReadOnlyCollection<uint> controlled, Func<uint, IReadOnlyList<uint>> neighbours, EmpireRules rules)
    {
        // Duplicates collapse here, so Count measures distinct systems. The root loop skips
        // repeats through seen.
        var set = controlled as IReadOnlySet<uint> ?? controlled.ToHashSet();
        var seen = new HashSet<uint>();
        var main = 0;
        var queue = new Queue<uint>();
        foreach (var root in controlled.Order()) // the largest component is the main body
        {
            if (!seen.Add(root))
            {
                continue;
            }
            var size = 0;
            queue.Enqueue(root);
            while (queue.TryDequeue(out var u))
            {
                size++;
                foreach (var v in neighbours(u))
                {
                    // Neighbours outside the controlled set neither join nor link components.
                    if (set.Contains(v) && seen.Add(v))
                    {
                        queue.Enqueue(v);
                    }
                }
            }
            main = Math.Max(main, size);
        }
        // Everything controlled outside the largest body is an outpost. E.g. 12 controlled with a
        // largest body of 9 gives 3 outposts; with OutpostsCounted 2, the count is 11. An empty
        // collection gives (0, 0, 0).
        var outposts = set.Count - main;
        return (main, outposts, main + Math.Min(outposts, rules.OutpostsCounted));
    }

    /// <summary>The row to claim: enough systems counted and enough active members.</summary>
    public static bool Meets(EmpireTally t, EmpireRules r) => t.Counted >= r.Systems && t.ActiveMembers >= r.MinActiveMembers;

    /// <summary>Near the row, with the members: the claim's clock pauses rather than lapses.</summary>
    public static bool Near(EmpireTally t, EmpireRules r) => t.Counted >= r.Systems * r.PauseBelow - 1e-9 && t.ActiveMembers >= r.MinActiveMembers;

    /// <summary>Held: enough of the row counted and the Capital standing.</summary>
    public static bool Holds(EmpireTally t, EmpireRules r) => t.Counted >= r.Systems * r.SuspendBelow - 1e-9 && t.CapitalHeld;

    /// <summary>A reason a player can read without the law in their head.</summary>
    private static string Short(EmpireTally t, EmpireRules r) =>
        t.Counted < r.Systems ? $"{t.Counted} of {r.Systems} systems counted" : $"{t.ActiveMembers} of {r.MinActiveMembers} active members";

    /// <summary>
    /// One count of the periodic job — the whole of the life cycle, as a pure function so
    /// every clock is a test's to give.
    /// </summary>
    public static EmpireEvent Step(EmpireState s, EmpireTally t, DateTimeOffset now, EmpireRules r)
    {
        s.LastTally = now;
        s.Controlled = t.Controlled;
        s.MainBody = t.MainBody;
        s.Counted = t.Counted;
        var ev = EmpireEvent.None;
        switch (s.Status)
        {
            case EmpireStatus.None:
            case EmpireStatus.Fallen:
                // A fallen faction may claim again from scratch.
                if (Meets(t, r))
                {
                    s.Status = EmpireStatus.Claimant;
                    s.ClaimSince = now;
                    s.PausedSince = null;
                    s.Reason = "";
                    ev = EmpireEvent.Claimed;
                }
                break;
            case EmpireStatus.Claimant:
                if (Near(t, r))
                {
                    if (s.PausedSince is { } p) // unpaused — the paused time does not count
                    {
                        // Shift the claim's start forward by the time spent paused, so only
                        // unpaused time counts. E.g. claimed on day 0, paused on day 10, resumed
                        // on day 13: the start becomes day 3, and on day 13 ten days have counted.
                        s.ClaimSince = (s.ClaimSince ?? p) + (now - p);
                        s.PausedSince = null;
                    }
                    var since = s.ClaimSince ??= now;
                    if (!Meets(t, r))
                    {
                        s.Reason = Short(t, r); // short of the row: the clock pauses too
                        // Near but short of the row: mark a pause with no event. The next near
                        // tally resumes it through the shift above, so the clock stands still. If
                        // the tally drops below near instead, this pause carries on, and no
                        // ClaimPaused is raised.
                        s.PausedSince = now;
                    }
                    else if (now - since < TimeSpan.FromDays(r.HeldDays))
                    {
                        s.Reason = ""; // the held days still running
                    }
                    else if (!t.CapitalHeld)
                    {
                        s.Reason = t.CapitalProblem; // the held days are not enough
                    }
                    else
                    {
                        // The Capital is checked only once the held days are complete.
                        s.Status = EmpireStatus.Empire;
                        s.PromotedAt = now;
                        s.Reason = "";
                        ev = EmpireEvent.Promoted;
                    }
                }
                else
                {
                    s.Reason = Short(t, r);
                    if (s.PausedSince is { } paused)
                    {
                        // Strictly longer than PauseDays. The pause runs from the tick it began,
                        // which may be a near-but-short tick.
                        if (now - paused > TimeSpan.FromDays(r.PauseDays))
                        {
                            // Quiet too long: the time is gone.
                            s.Status = EmpireStatus.None;
                            s.ClaimSince = s.PausedSince = null;
                            ev = EmpireEvent.ClaimLost;
                        }
                    }
                    else
                    {
                        s.PausedSince = now;
                        ev = EmpireEvent.ClaimPaused;
                    }
                }
                break;
            case EmpireStatus.Empire:
                if (!Holds(t, r))
                {
                    s.Status = EmpireStatus.Suspended;
                    s.SuspendedSince = now;
                    s.Reason = t.CapitalHeld ? Short(t, r) : t.CapitalProblem;
                    ev = EmpireEvent.Suspended;
                }
                break;
            case EmpireStatus.Suspended:
                if (Holds(t, r))
                {
                    s.Status = EmpireStatus.Empire;
                    s.SuspendedSince = null;
                    s.Reason = "";
                    ev = EmpireEvent.Restored;
                }
                else
                {
                    s.Reason = t.CapitalHeld ? Short(t, r) : t.CapitalProblem;
                    // With no suspension time recorded, no time has elapsed, so it falls only when
                    // GraceDays is zero or less.
                    if (now - (s.SuspendedSince ?? now) >= TimeSpan.FromDays(r.GraceDays))
                    {
                        // Fall does nothing unless the faction is standing. Reason was set just
                        // above either way.
                        ev = Fall(s, now, s.Reason);
                    }
                }
                break;
        }
        return ev;
    }

    /// <summary>Fall, at once. Nothing moves for a faction that is not standing.</summary>
    public static EmpireEvent Fall(EmpireState s, DateTimeOffset now, string reason)
    {
        if (!s.Standing)
        {
            return EmpireEvent.None;
        }
        s.Status = EmpireStatus.Fallen;
        s.FellAt = now;
        s.ClaimSince = s.PausedSince = s.SuspendedSince = null;
        s.Reason = reason;
        return EmpireEvent.Fallen;
    }

    /// <summary>
    /// A daily fee's holders' cut, rounded down and never past the fee.
    /// </summary>
    public static long HolderShare(long fee, double share, double cap) =>
        fee > 0 && share > 0 ? Math.Min(fee, (long)Math.Floor((fee * Math.Clamp(Math.Min(share, cap), 0, 1)) + 1e-9)) : 0L;
}
