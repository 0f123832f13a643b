namespace So.Sim.Science;

/// <summary>Comment 636's sample ledger, kept off the ship document: its sample sickness is a
/// per-object daily cap, and the rare-object buy market asks who sold one first.</summary>
public sealed class ScienceBook
{
    /// <summary>Raw samples taken this run.</summary>
    public int SamplesTaken { get; set; }

    /// <summary>Processed samples produced this run.</summary>
    public int Analysed { get; set; }

    /// <summary>Last sample per object, for the per-object cap.</summary>
    public Dictionary<string, long> Sampled { get; set; } = new(StringComparer.Ordinal);

    /// <summary>Samples this day per cap key.</summary>
    public Dictionary<string, int> Taken { get; set; } = new(StringComparer.Ordinal);

    /// <summary>Research subject ids, oldest first.</summary>
    public List<string> Subjects { get; set; } = [];

    /// <summary>Rare-object kinds already sold, by anyone in the pool.</summary>
    public List<string> SoldFirst { get; set; } = [];

    /// <summary>Per-system degrade from settlement building (comment 2970).</summary>
    public Dictionary<string, double> Decay { get; set; } = new(StringComparer.Ordinal);

    /// <summary>
    /// A take is allowed if the key is new, its window has expired, or fewer than perObject were
    /// taken in the window. Example: with perObject 3 and a cooldown of 86400, a fourth take inside
    /// a day is refused.
    /// </summary>
    public bool CanTake(string key, long now, long cooldownSeconds, int perObject) =>
        !Sampled.TryGetValue(key, out var seen) || now - seen >= cooldownSeconds
        || Taken.GetValueOrDefault(key, 0) < perObject;

    public void Took(string key, long now, long cooldownSeconds)
    {
        // Sampled holds the window's start, not the last take, because it is only written when a
        // new window opens.
        if (!Sampled.TryGetValue(key, out var seen) || now - seen >= cooldownSeconds)
        {
            Sampled[key] = now;
            Taken[key] = 0;
        }

        Taken[key] = Taken.GetValueOrDefault(key, 0) + 1;
        SamplesTaken++;
        // Only expired windows are pruned, so the map can stay above 512 entries after pruning.
        if (Sampled.Count > 512)
        {
            Prune(now, cooldownSeconds);
        }
    }

    /// <summary>Drop per-object entries whose cooldown has run out.</summary>
    public void Prune(long now, long cooldownSeconds)
    {
        // The entries are copied first because keys are removed while looping. Taken is cleared
        // with Sampled so a stale count never outlives its window.
        foreach (var (key, seen) in Sampled.ToArray())
        {
            if (now - seen >= cooldownSeconds)
            {
                Sampled.Remove(key);
                Taken.Remove(key);
            }
        }
    }
}
