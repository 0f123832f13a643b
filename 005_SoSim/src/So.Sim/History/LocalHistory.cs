namespace So.Sim.History;

// A folk's own history, read out of the shared record.
public static class LocalHistory
{
    // A people's worst enemy: the other people met most often in wars,
    // raids and border falls, then by summed magnitude, then by lowest id;
    // 0 when there is none.
    public static int OldFoe(HistoryRecord record, int people)
    {
        var tally = new Dictionary<int, (int n, int mag)>();
        foreach (HistoryEvent e in record.Events)
        {
            int other;
            switch (e.Kind)
            {
            case EventKind.War:
            case EventKind.Raid:
            case EventKind.BorderFall:
                // -1 when this people is on neither side.
                other = e.A == people ? e.B : e.B == people ? e.A : -1;
                // Skips self-pairings, ids below 1 and peoples the record has no species for.
                if (other >= 1 && other != people && record.SpeciesOf(other) != null)
                {
                    var t = tally.GetValueOrDefault(other);
                    // Each clash weighs at least 1, so zero or negative magnitudes still count.
                    tally[other] = (t.n + 1, t.mag + Math.Max(1, e.Magnitude));
                }
                break;
            }
        }
        if (tally.Count == 0) return 0;
        return tally.OrderByDescending(kv => kv.Value.n).ThenByDescending(kv => kv.Value.mag).ThenBy(kv => kv.Key).First().Key;
    }

    // A people's latest war as ("war", other); otherwise ("fall", 0) when
    // they once collapsed, and ("", 0) when the record holds neither.
    public static (string Kind, int Other) OldWar(HistoryRecord record, int people)
    {
        HistoryEvent? best = null;
        foreach (HistoryEvent e in record.Events)
            if (e.Kind == EventKind.War && (e.A == people || e.B == people) && (best == null || e.YearsAgo < best.YearsAgo || (e.YearsAgo == best.YearsAgo && e.Id < best.Id))) best = e;
        if (best != null)
        {
            int other = best.A == people ? best.B : best.A;
            // A war against an unknown people falls through to the collapse check.
            if (other >= 1 && record.SpeciesOf(other) != null) return ("war", other);
        }
        return record.Events.Any(e => e.Kind == EventKind.Collapse && e.A == people) ? ("fall", 0) : ("", 0);
    }

    // A people whose species has died out.
    public static bool Gone(HistorySpecies? s) => s is { Status: SpeciesStatus.Extinct };
}
