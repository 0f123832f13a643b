using So.Contracts;
using So.ClientCore;
using static So.ClientCore.CrewTexts;
using So.UI;
using C = So.UI.Theme;

namespace So.Client;

/// <summary>What one card shows. The roster and the hiring list both reduce to
/// these facts, so the card cannot tell which of them it is drawing and the
/// two screens cannot quietly disagree about how a captain or a crewmate reads.</summary>
internal sealed record CrewCardInfo(string Key, string Name, string Role, int Level,
    string People, string Portrait, string Status, bool Wounded, string Tag)
{
    /// <summary>One of your crew.</summary>
    public static CrewCardInfo Of(CrewMemberInfo m, long now) =>
        new(m.Key, m.Name, m.Role, m.Level, m.People, m.Portrait, m.Status,
            m.WoundedUntilUnixSeconds > now, "");

    /// <summary>Someone the port could put aboard: the fee when hiring, otherwise
    /// where they come from.</summary>
    public static CrewCardInfo Of(CrewCandidateInfo c, bool hire) =>
        new(c.Key, c.Name, c.Role, c.Level, c.People, c.Portrait, "", false,
            hire ? Loc.F("{0:N0} cr", c.Fee) : Source(c.Source));

    /// <summary>What a card's line under the badge says: where the person stands
    /// when there is a roster behind them, otherwise the tag.</summary>
    public string Foot => Status.Length > 0 ? StatusWord(Status, Wounded) : Tag;
    public string RoleLine => Loc.F("{0} {1}", CrewTexts.Role(Role), Level);
}

/// <summary>One card: a face, a name, what the person is, and where they stand
/// or what they cost. The picture when the portrait atlas has one for the
/// member; the silhouette and the monogram otherwise.</summary>
internal static class CrewCard
{
    public const float Width = 132f, Height = 186f;

    /// <summary>One card's colour, for anything painted around it rather than in it.</summary>
    public static uint Colour(CrewCardInfo c) =>
        c.Status.Length == 0 ? C.Accent : StatusTone(c.Status, c.Wounded) switch
        {
            StateTone.Good => C.Good,
            StateTone.Neutral => C.Neutral,
            StateTone.Warning => C.Warning,
            _ => C.Hostile,
        };

    public static bool Draw(UiContext ui, UiFont body, UiFont small, CrewCardInfo c,
        UiRect r, bool selected, string idPrefix = "crew.card")
    {
        var s = ui.Scale;
        var dead = c.Status == "dead";
        ui.Panel(r, 6 * s, selected ? C.Accent : null);

        var face = r.W - 12 * s;
        // The portrait is square at most. It shrinks so the name, the role line, the foot line and
        // their padding still fit below it.
        var portrait = new UiRect(r.X + 6 * s, r.Y + 6 * s, face,
            MathF.Min(face, r.H - body.LineHeight - small.LineHeight * 2 - 20 * s));
        Face(ui, small, c, portrait);
        // The shade goes over the face after it is drawn, so the art and the silhouette alike are
        // dimmed.
        if (dead) ui.Draw.Rect(portrait, C.Rgba(0, 0, 0, 150));

        var y = portrait.Bottom + 4 * s;
        var w = r.W - 12 * s;
        ui.Label(body, r.X + 6 * s, y, Hud.Fit(body, c.Name, w), dead ? C.TextDim : C.Text);
        y += body.LineHeight;
        ui.Label(small, r.X + 6 * s, y, Hud.Fit(small, c.RoleLine, w), C.TextDim);
        y += small.LineHeight + 2 * s;
        var tone = Colour(c);
        ui.Draw.Rect(new UiRect(r.X + 6 * s, y + 2 * s, 4 * s, small.LineHeight - 4 * s), tone);
        ui.Label(small, r.X + 14 * s, y, Hud.Fit(small, c.Foot, w - 8 * s), tone);
        return ui.Named(Loc.F("{0}, {1}: {2}", c.Name, c.RoleLine, c.Foot)).ClickArea(idPrefix + "." + c.Key, r);
    }

    /// <summary>Whether the card paints a face from the portrait atlas at all;
    /// off, every card shows the silhouette and the monogram.</summary>
    internal static bool ArtFaces { get; set; } = true;

    /// <summary>The face, from the member's data first and what they are after:
    /// the same match the world uses, so an atlas built to a published roster
    /// lights up the crew at the port and aboard alike.</summary>
    public static void Face(UiContext ui, UiFont small, CrewCardInfo c, UiRect r)
    {
        if (ArtFaces)
        {
            var frame = So.Client.GameArt.CrewFace(c.Portrait, c.People, c.Role, c.Key, c.Name);
            // When the cover fails, the code falls through to the silhouette.
            if (frame != null && ArtImages.Cover(ui.Draw, "portraits", frame, r, 256,
                6 * ui.Scale, uint.MaxValue)) return;
        }
        ui.Panel(r, 6 * ui.Scale, C.Rgba(90, 120, 150, 140));
        var initial = Initials(c.Name);
        ui.Label(small, r.X + (r.W - small.Measure(initial.AsSpan())) / 2, r.Y + (r.H - small.LineHeight) / 2,
            initial, C.TextDim);
    }

    /// <summary>
    /// Takes up to two capitals from the words that start with a letter, so "Ada-Lin Voss" gives
    /// "AL" and "3rd Mate" gives "M". An empty name gives an empty string.
    /// </summary>
    public static string Initials(string name) =>
        string.Concat(name.Split(' ', '-').Where(p => p.Length > 0 && char.IsLetter(p[0])).Take(2)
            .Select(p => char.ToUpperInvariant(p[0])));

    /// <remarks>One page of the port's cards, who the captain picked on it, and
    /// the furthest the scroll can go for the pages there are. Hiring, the roster and
    /// the officers for the post each want the same page with different things
    /// in it, so the numbers they all had to agree by were one spelling away
    /// from answering to three different panels. <paramref name="idPrefix"/> is
    /// what tells one panel's cards from another's, so a press a frame is laid
    /// against cannot be a card of a different panel that happens to line up.</remarks>
    public static (string? Picked, int Scroll) Grid(UiContext ui, UiFont body, UiFont small,
        IReadOnlyList<CrewCardInfo> cards, UiRect area, string? selected, int scroll,
        string idPrefix = "crew.card")
    {
        var s = ui.Scale;
        var gap = 8 * s;
        // Columns are as many whole cells plus gaps as fit, never fewer than one. At scale 1 in a
        // 560 wide area: (560 + 8) / (132 + 8) = 4.05, so 4 columns.
        var cols = Math.Max(1, (int)((area.W + gap) / (Width * s + gap)));
        // Cells share the width left after the gaps, but stop at 1.25 times the card width so a
        // wide area with few columns doesn't stretch the cards. In the example: (560 - 24) / 4 =
        // 134.
        var cellW = MathF.Min((area.W - gap * (cols - 1)) / cols, Width * s * 1.25f);
        // Height follows the width at the card's own proportions: 186 × 134 / 132 ≈ 188.8.
        var cellH = Height * s * cellW / (Width * s);
        var rows = (cards.Count + cols - 1) / cols;
        // At least one row counts as visible, even when the area is shorter than a card.
        var visible = Math.Max(1, (int)((area.H + gap) / (cellH + gap)));
        // Clamped so that a shorter list or a taller area cannot leave the page scrolled past its
        // last row.
        scroll = Math.Clamp(scroll, 0, Math.Max(0, rows - visible));
        string? picked = null;
        // Only the cards in the visible rows are drawn, starting from the first card of the
        // scrolled-to row.
        for (var i = scroll * cols; i < cards.Count && i < (scroll + visible) * cols; i++)
        {
            var r = new UiRect(area.X + i % cols * (cellW + gap), area.Y + (i / cols - scroll) * (cellH + gap), cellW, cellH);
            if (Draw(ui, body, small, cards[i], r, cards[i].Key == selected, idPrefix)) picked = cards[i].Key;
        }
        // This is the furthest the scroll can go, not the clamped scroll used above.
        return (picked, Math.Max(0, rows - visible));
    }
}
