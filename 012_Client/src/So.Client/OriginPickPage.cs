using System;
using System.Collections.Generic;
using System.Linq;
using So.UI;

namespace So.Client;

/// <summary>
/// The page a new character chooses their origin on, and their profile card after.
///
/// One column per origin, each with its picture and emblem, who you are, how you start, the
/// starting port and ship, what is easy and what is hard, the language, and how the law treats
/// you at home. Open origins can be picked, and their realms are offered as buttons beneath them.
/// Locked origins show a disabled button.
///
/// The profile card shows what you chose. Begin confirms it; Back is never locked.
/// </summary>
internal static class OriginPickPage
{
    private static readonly uint Good = Theme.Rgba(120, 220, 140);
    private static readonly uint Bad = Theme.Rgba(240, 90, 80);

    /// <summary>The account page profiles are changed on, for when that door opens.</summary>
    public static string? AccountPageUrl;

    /// <summary>Each origin's own colour, so a sheet can look like the thing it came from.</summary>
    public static uint ColourOf(string id) => id switch
    {
        "ai" => Theme.Rgba(110, 185, 255),
        "organic" => Theme.Rgba(255, 170, 60),
        _ => Theme.Rgba(240, 110, 40),
    };

    /// <summary>An origin's emblem and art are named after the origin.</summary>
    public static string ArtNameOf(string id) => id switch
    {
        "ai" => "calcine",
        "organic" => "ossari",
        _ => id,
    };

    /// <summary>
    /// Every origin's column, side by side. Returns the pick when you start an origin: the
    /// origin, plus the realm when you picked one of its realms.
    /// </summary>
    public static OriginPicked? Draw(
        UiContext ui, UiFont title, UiFont body, UiFont small, UiFont tiny,
        OriginPickText text, OriginChoice choice,
        Func<string, string>? tr = null)
    {
        Func<string, string> T = tr ?? Loc.Translator;
        float s = ui.Scale;
        ui.Draw.Rect(new UiRect(0, 0, ui.Width, ui.Height), Theme.Rgba(2, 4, 9, 205));

        // Side padding is 3% of the width, kept between 16 and 48 units.
        float sidePad = Math.Max(16f * s, Math.Min(48f * s, ui.Width * 0.030f));
        float top = Math.Max(12f * s, ui.Height * 0.030f);

        string head = T(text.Title);
        ui.Label(title, MathF.Round((ui.Width - title.Measure(head)) / 2), top, head, Theme.Text);
        top += title.LineHeight + 4f * s;

        foreach (string line in small.Wrap(T(text.Subtitle), MathF.Min(900f * s, ui.Width - 2 * sidePad)))
        {
            ui.Label(small, MathF.Round((ui.Width - small.Measure(line)) / 2), top, line, Theme.TextDim);
            top += small.LineHeight;
        }
        top += 10f * s;

        // What every origin has in common, set once rather than under each column.
        var shared = small.Wrap(T(text.Shared), MathF.Min(1000f * s, ui.Width - 2 * sidePad));
        float sharedHeight = shared.Count * small.LineHeight + 14f * s;

        // One column an origin, side by side and centred.
        float gap = 14f * s;
        int count = text.Origins.Count;
        // Columns are capped at 460 units, otherwise they share the width. At width 1920 and scale
        // 1 with three origins, the share is (1920 - 96 - 28) / 3 ≈ 599, so they are capped at
        // 460. They are then centred from left = 256.
        float colW = MathF.Min(460f * s, (ui.Width - 2 * sidePad - (count - 1) * gap) / count);
        float left = MathF.Round((ui.Width - count * colW - (count - 1) * gap) / 2);
        // Columns stop above the shared text block and an 8-unit gap.
        float colH = ui.Height - top - sharedHeight - 8f * s;

        OriginPicked? picked = null;
        for (int i = 0; i < count; i++)
        {
            var page = text.Origins[i];
            // A locked origin gets no realms, so its column reserves only the one button row.
            bool open = choice.Open.Contains(page.Id);
            var realms = open
                ? choice.Realms.Where(r => r.Origin == page.Id).ToList()
                : new List<RealmStartRow>();
            var rect = new UiRect(left + i * (colW + gap), top, colW, colH);
            var off = Column(ui, title, body, small, tiny, text, page, open, realms, rect, T);
            // If more than one column reports a pick, the later column wins.
            if (off is { } pick)
            {
                picked = pick;
            }
        }

        // The shared text, set once at the bottom.
        float note = ui.Height - sharedHeight + 4f * s;
        foreach (string line in shared)
        {
            ui.Label(small, MathF.Round((ui.Width - small.Measure(line)) / 2), note, line, Theme.TextDim);
            note += small.LineHeight;
        }
        return picked;
    }

    /// <summary>
    /// How many lines a column's text takes in a given font: one label line for each of the
    /// seven groups, plus every wrapped line of their contents.
    /// </summary>
    private static int Lines(UiFont f, OriginPage p, float w, Func<string, string> T)
    {
        string[] rows =
        {
            p.Who, p.Start, p.Port, p.Ship, p.Language, p.Law,
        };
        // Seven label lines, one per group, plus every wrapped line. The six single rows and the
        // Good and Bad lists are all counted. For example, six one-line rows with two strengths
        // and two weaknesses give 7 + 10 = 17.
        return 7 + rows.Concat(p.Good).Concat(p.Bad).Sum(l => f.Wrap(T(l), w).Count);
    }

    /// <summary>One origin's column: its sign, its colours, everything it asks, and the pick.</summary>
    private static OriginPicked? Column(
        UiContext ui, UiFont title, UiFont body, UiFont small, UiFont tiny,
        OriginPickText text, OriginPage page, bool open,
        IReadOnlyList<RealmStartRow> realms, UiRect r, Func<string, string> T)
    {
        float s = ui.Scale;
        uint colour = ColourOf(page.Id);
        ui.Panel(r, 8f * s, open ? colour : null);
        float pad = 12f * s;

        // The picture, at the top of the inside of every column.
        float inner = r.W - 2 * pad;
        // One 40-unit row per button: one for a locked or realm-less origin, and one more per
        // realm. When there are realms, the two note lines above them are reserved too.
        float buttons = (open ? 1 + realms.Count : 1) * (34f * s + 6f * s)
                      + (realms.Count > 0 ? 2 * tiny.LineHeight : 0);

        // The column gives its height up to the text before it gives up the picture: the face
        // knocks down first, and the art only shrinks within its bounds.
        float signBlock = 56f * s * 0.4f + 4f * s + title.LineHeight + small.LineHeight + 6f * s;
        float floor = MathF.Round(r.H * 0.13f);
        // One spare line and 28 units of padding on top of the text's own lines.
        float used(UiFont f) => (Lines(f, page, inner, T) + 1) * f.LineHeight + 28f * s;
        UiFont Face()
        {
            // Body text is kept only if the art can still be full height, 0.5625 of the column
            // width. Otherwise small is used if the art keeps at least its floor, and tiny if not.
            if (r.H - pad - buttons - signBlock - used(body) >= r.W * 0.5625f)
            {
                return body;
            }
            return r.H - pad - buttons - signBlock - used(small) >= floor ? small : tiny;
        }
        UiFont face = Face();
        float artwork = r.H - pad - buttons - signBlock - used(face) - 8f * s;
        // The art takes what the text leaves, held between the floor and full height.
        float artHeight = MathF.Round(Math.Clamp(artwork, floor, r.W * 0.5625f));
        var artRect = new UiRect(r.X + 1, r.Y + 1, r.W - 2, artHeight);
        // When the picture cannot be drawn, a darkened panel in the origin's colour fills its
        // place. Locked origins draw the art greyed.
        if (!ArtImages.Cover(ui.Draw, "pictures", "fe_origin_" + ArtNameOf(page.Id),
                artRect, 1024, 8f * s, open ? uint.MaxValue : Theme.Rgba(150, 150, 150)))
        {
            ui.Draw.RoundRect(artRect, 8f * s, Theme.Shade(colour, 0.25f));
        }

        // The emblem lifts it off the picture, its lower part hanging over the bottom edge.
        float emblem = MathF.Round(MathF.Min(56f * s, artRect.H * 0.5f));
        ArtImages.Cover(ui.Draw, "pictures", "fe_emblem_" + ArtNameOf(page.Id),
            new UiRect(artRect.X + pad, artRect.Bottom - emblem * 0.6f, emblem, emblem), 256, 0, uint.MaxValue);

        // The origin's name and its people line, in the origin's own colour.
        float y = artRect.Bottom + MathF.Max(8f * s, emblem * 0.4f + 4f * s);
        ui.Label(title, r.X + pad, y, T(page.Name), Theme.Text);
        y += title.LineHeight;
        ui.Label(small, r.X + pad, y, T(page.People), colour);
        y += small.LineHeight + 6f * s;

        void Group(string label, IEnumerable<string> lines, uint ink)
        {
            ui.Label(face, r.X + pad, y, label, colour);
            y += face.LineHeight;
            foreach (string raw in lines)
            {
                foreach (string wrapped in face.Wrap(raw, inner))
                {
                    // This group stops once its next line would reach the button band.
                    if (y + face.LineHeight > r.Bottom - pad - buttons)
                    {
                        return;
                    }
                    ui.Label(face, r.X + pad, y, wrapped, ink);
                    y += face.LineHeight;
                }
            }
            y += 4f * s;
        }

        Group(T("Who you are"), new[] { T(page.Who) }, Theme.Text);
        Group(T("How you start"), new[] { T(page.Start) }, Theme.Text);
        Group(T("Start port and ship"), new[] { T(page.Port), T(page.Ship) }, Theme.Text);
        Group(T("Strengths"), page.Good.Select(g => "+ " + T(g)), Good);
        Group(T("Weaknesses"), page.Bad.Select(b => "- " + T(b)), Bad);
        Group(T("Language"), new[] { T(page.Language) }, Theme.Text);
        Group(T("Law at home"), new[] { T(page.Law) }, Theme.Text);

        // The buttons at the bottom of the column.
        float halfH = 34f * s;
        float bottom = r.Bottom - pad;

        if (!open)
        {
            // A locked origin gets a disabled button and always returns null, so it never yields a
            // pick.
            ui.Button($"origin.locked.{page.Id}", new UiRect(r.X + pad, bottom - halfH, inner, halfH),
                T(text.Locked), body, 6f * s, false);
            return null;
        }

        float pick_y = bottom - halfH;
        OriginPicked? pick = null;
        if (ui.Button($"origin.pick.{page.Id}", new UiRect(r.X + pad, pick_y, inner, halfH),
            string.Format(T(text.Pick), T(page.Name)), body, 6f * s, true, colour))
        {
            // An empty realm id and name mean the origin alone. The profile card tests the id to
            // choose its wording.
            pick = new OriginPicked(page.Id, Guid.Empty, "");
        }

        if (realms.Count == 0)
        {
            return pick;
        }

        // The realms under an open origin, above that origin's button. The row is the origin
        // and the realm together, so each one names both.
        float cy = pick_y - realms.Count * (halfH + 6f * s);
        var note = tiny.Wrap(T(text.RealmNote), inner);
        // The realm note is cut to two lines, the same two that the button band reserved.
        float noteY = cy - Math.Min(note.Count, 2) * tiny.LineHeight - 2f * s;
        foreach (string line in note.Take(2))
        {
            ui.Label(tiny, r.X + pad, noteY, line, Theme.TextDim);
            noteY += tiny.LineHeight;
        }
        foreach (var row in realms)
        {
            if (ui.Button($"origin.realm.{row.Id:N}", new UiRect(r.X + pad, cy, inner, halfH),
                string.Format(T(text.RealmLine), row.Name), small, 6f * s))
            {
                // Checked after the origin button, so a realm click replaces the plain origin
                // pick.
                pick = new OriginPicked(page.Id, row.Id, row.Name);
            }
            cy += halfH + 6f * s;
        }
        return pick;
    }

    /// <summary>
    /// A profile, as a card: your face, your name, your origin and where it puts you.
    /// Back is never locked; Begin confirms the choice.
    /// </summary>
    public static ProfileCardAction DrawProfile(
        UiContext ui, UiFont title, UiFont body, UiFont small,
        string name, string face, OriginPage? origin, OriginPicked pick,
        Func<string, string>? tr = null)
    {
        Func<string, string> T = tr ?? Loc.Translator;
        float s = ui.Scale;
        ui.Draw.Rect(new UiRect(0, 0, ui.Width, ui.Height), Theme.Rgba(2, 4, 9, 190));

        float maxW = MathF.Min(560f * s, ui.Width - 32f * s);
        float pad = 24f * s;
        float portrait = MathF.Round(MathF.Min(200f * s, ui.Height * 0.30f));

        // The note shows only while there is no account link, and then the account button is
        // disabled.
        var note = AccountPageUrl == null
            ? small.Wrap(T("Your picture and name live on your GarsaLio account. The link to change them is not ready yet."), maxW - 2 * pad)
            : new List<string>();

        float buttons = 40f * s;
        // This total must follow the rows drawn below. The Back and Begin row is placed from the
        // bottom edge of the panel.
        float panelH = 2 * pad + portrait + 16f * s + title.LineHeight + small.LineHeight * 3
                     + 18f * s + buttons + 10f * s + note.Count * small.LineHeight + 10f * s + buttons;
        // Set 45% of the way into the free height, a little above centre, and never closer than 16
        // units to the top.
        var r = new UiRect(MathF.Round((ui.Width - maxW) / 2), MathF.Round(MathF.Max(16f * s, (ui.Height - panelH) * 0.45f)), maxW, panelH);
        uint colour = origin == null ? Theme.Accent : ColourOf(origin.Id);
        ui.Panel(r, 10f * s, colour);

        float y = r.Y + pad;
        var portraitRect = new UiRect(MathF.Round(r.X + (maxW - portrait) / 2), y, portrait, portrait);
        PilotPortraits.Draw(ui.Draw, face, portraitRect, 10f * s);
        y += portrait + 16f * s;

        // An empty name shows as "Pilot".
        string nameText = name.Length > 0 ? name : T("Pilot");
        ui.Label(title, MathF.Round(r.X + (maxW - title.Measure(nameText)) / 2), y, nameText, Theme.Text);
        y += title.LineHeight;

        // With no origin the second line is blank. A realm pick names the realm, otherwise the
        // origin's port is shown.
        string line2 = origin == null ? ""
            : (pick.Realm != Guid.Empty
                ? string.Format(T("{0}, then the realm {1}"), T(origin.Name), pick.RealmName)
                : string.Format(T("{0}, starting at {1}"), T(origin.Name), T(origin.Port)));
        ui.Label(small, MathF.Round(r.X + (maxW - small.Measure(line2)) / 2), y, line2, colour);
        y += small.LineHeight * 1.5f;

        string line3 = T("This is you in every GarsaLio game.");
        ui.Label(small, MathF.Round(r.X + (maxW - small.Measure(line3)) / 2), y, line3, Theme.TextDim);
        y += small.LineHeight * 1.5f + 18f * s;

        // The buttons are checked in order, so a later one's result replaces an earlier one.
        var result = ProfileCardAction.None;
        if (ui.Button("profile.account", new UiRect(r.X + pad, y, maxW - 2 * pad, buttons),
            T("Change on your account page"), body, 6f * s, AccountPageUrl != null))
        {
            result = ProfileCardAction.AccountPage;
        }
        y += buttons + 6f * s;
        foreach (string line in note)
        {
            ui.Label(small, MathF.Round(r.X + (maxW - small.Measure(line)) / 2), y, line, Theme.TextDim);
            y += small.LineHeight;
        }

        y = r.Bottom - pad - buttons;
        // Back and Begin split the row evenly, with a 12-unit gap between them.
        float half = (maxW - 2 * pad - 12f * s) / 2;
        if (ui.Button("profile.back", new UiRect(r.X + pad, y, half, buttons), T("Back"), body, 6f * s))
        {
            result = ProfileCardAction.Back;
        }
        if (ui.Button("profile.begin", new UiRect(r.Right - pad - half, y, half, buttons), T("Begin"), body, 6f * s, true, colour))
        {
            result = ProfileCardAction.Begin;
        }
        return result;
    }
}
