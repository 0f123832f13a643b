using So.ClientCore;
using So.Sim;
using So.Sim.Mining;
using So.Sim.Net;
using So.UI;

namespace So.Client.Mining;

/// <summary>The timed-charge reticle's readouts: the rock card's lines for a rock
/// in that reticle, in the card's tones, and the Fragment card for the nearest
/// ore fragment.</summary>
internal static class BlastReadouts
{
    /// <summary>The range the reticle is drawn at, and the reach behind the card's
    /// rows and Fragment card.</summary>
    public const double CardReach = 600;

    /// <summary>
    /// Returns null whenever BlastHud.CardLines does. Each line's tone becomes a theme colour
    /// through Tone.
    /// </summary>
    public static List<(string Text, uint Colour)>? CardLines(GameClient c, AsteroidView rock) =>
        BlastHud.CardLines(rock, c.Skills.LiveRank(Blasting.PrecisionBlastingId), BlastHud.HeaviestWeapon(c.OwnFit), c.FractureSecondsLeft(rock.Id))
            .Select(l => (l.Text, Tone(l.Tone))).ToList();

    public static uint Tone(BlastTone tone) => tone switch
    {
        BlastTone.Bad => Theme.Hostile,
        BlastTone.Warning => Theme.Warning,
        BlastTone.Lode => LodeReadouts.LodeColour,
        _ => Theme.TextDim,
    };

    /// <summary>The Fragment card in the timed charge's reticle, for the nearest
    /// chunk within 600 m.</summary>
    public static (string Title, List<(string Text, uint Colour)> Lines)? FragmentCard(
        IReadOnlyList<ScrapView> scrap, Vec2 own)
    {
        ScrapView? nearest = null;
        // 600 squared, i.e. CardReach, because distances are compared squared. With "<=", the
        // later of two equally near fragments wins.
        var best = 360000d;
        foreach (var s in scrap)
        {
            var d = (s.Position - own).LengthSquared;
            if (s.IsFragment && d <= best) { best = d; nearest = s; }
        }
        if (nearest is not { IsFragment: true } sc || sc.Kind >= 22) return null;
        var lines = new List<(string Text, uint Colour)>();
        var ore = (OreType)sc.Kind;
        lines.Add((Loc.F("{0}: {1:0.0} t in this chunk", Loc.Name(Ores.Name(ore)), sc.Tonnes), MiningHud.OreColour(ore)));
        // The fragments around it together, which is what matters when choosing
        // where to scoop.
        var near = 0.0;
        var count = 0;
        foreach (var other in scrap)
        {
            // 200 m squared. The chunk itself is within range, so count is at least 1 and only a
            // count above 1 means neighbours.
            if (!other.IsFragment || (other.Position - sc.Position).LengthSquared > 200 * 200) continue;
            near += other.Tonnes;
            count++;
        }
        if (count > 1) lines.Add((Loc.F("{0} chunks within 200 m: {1:0.0} t", count, near), Theme.TextDim));
        lines.Add(sc.ClaimedByOther ? (Loc.T("Claimed by another pilot: wait for the claim to end"), Theme.Warning)
            : sc.ClaimedForYou ? (Loc.T("Your claim: only your side can take it for now"), Theme.Good)
            : (Loc.T("Free to take: fly over it or scoop it"), Theme.TextDim));
        return (Loc.T("Ore fragments"), lines);
    }
}
