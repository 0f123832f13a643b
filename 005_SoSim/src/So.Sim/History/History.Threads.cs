using System.Collections.Generic;
using System.Linq;
using So.Sim.Languages;

namespace So.Sim.History;

/// <summary>One of a thread's landings, resolved to its token and system. <c>Site</c> is the
/// site the token was pinned to, or -1 when there is none.</summary>
public sealed record ThreadSpot(string Token, uint System, int Site = -1);

/// <summary>A thread built from a <see cref="ThreadTemplate"/>, linking <c>People</c> with
/// <c>Other</c> through the record numbered <c>Record</c>, along its <c>Spots</c>.</summary>
public sealed record HistoryThread(ThreadTemplate Template, int People, int Other, int Record,
    IReadOnlyList<ThreadSpot> Spots)
{
    /// <summary>
    /// When several spots share a token, the first in list order wins; an unknown token gives null.
    /// </summary>
    public ThreadSpot? Spot(string token) => Spots.FirstOrDefault(s => s.Token == token);

    /// <summary>
    /// Spots must hold at least one entry, since indexing an empty list throws rather than
    /// returning a default system.
    /// </summary>
    public uint First => Spots[0].System;

    /// <summary>The flag that marks this thread as already told.</summary>
    public string DoneFlag => $"enc.thread.{HistoryThreads.Def(Template).Key}.{Record}";
}

/// <summary>One thread's shape and its written halves. The line is <c>thread_{key}</c>.
/// <c>OtherBand</c> is the other person's band when it differs from <c>Band</c>.</summary>
public sealed record ThreadDef(ThreadTemplate Template, string Key, string Name,
    string Trigger, string Records, LanguageBand Band, LanguageBand? OtherBand,
    string Reward, string RewardNow)
{
    public string LineId => "thread_" + Key;

    /// <summary>
    /// A key "dock" gives "thread:dock", the colon keeping it apart from the LineId form.
    /// </summary>
    public string Place => "thread:" + Key;
}
