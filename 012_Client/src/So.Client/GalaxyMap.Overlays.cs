/*
 * Draws the galaxy map's overlays and supplies the colours and labels they use. The overlays are
 * wormhole throats, radar signals near the player's system, the player's recoverable rare wrecks,
 * and a galaxy news panel. Throats are drawn as the client's throat readings when the galaxy has a
 * plan, and otherwise as open throats charted inside the Web region. Every map overlay takes a
 * projection `at` from map coordinates to screen points and scales its sizes by `ui.Scale`. Wreck
 * drawing depends on a query whose answer arrives later in `online.Wrecks`, and the `_wrecksAsked`
 * field keeps that query from being sent again.
 */
namespace So.Client;

using So.Sim.World;
using System.Numerics;
using So.UI;
using So.ClientCore;
using So.Sim;
using System;
using System.Linq;
using System.Collections.Generic;
using So.Contracts;

public sealed partial class GalaxyMap : IFullPanel
{
    static uint ThroatColour => MapPalette.Signal;

    // Known throats inside the Web, for a pilot with enough wormhole skill.
    static void DrawThroats(UiContext ui, UiFont small, GameClient online, Galaxy galaxy,
        IReadOnlySet<uint> known, OriginRegion web, Func<Vec2, Vector2> at, float time)
    {
        var d = ui.Draw;
        var s = ui.Scale;
        // With a plan, throats are readings, not charted ends.
        if (galaxy.Plan != null)
        {
            DrawThroatReadings(d, s, small, online, galaxy, known, at, time);
            return;
        }

        // This skill gate applies only to charted throats; the reading path above returns before
        // it is reached.
        if (online.Skills.LiveRank("flight.wormhole") < 3) return;

        foreach (var throat in Wormholes.Open(galaxy, online.Tick))
        {
            uint? near = null;
            // A throat counts only if one of its ends is a known system where the pilot's wormhole
            // phenomenon depth is at least 1. If both ends qualify, end A is used.
            if (known.Contains(throat.A) && (int)online.PhenomenonDepth(throat.A, "wormhole") >= 1) near = throat.A;
            else if (known.Contains(throat.B) && (int)online.PhenomenonDepth(throat.B, "wormhole") >= 1) near = throat.B;
            if (near is not uint sysId) continue;
            // The near end must lie in the Web region itself, compared by reference with the
            // region passed in, so throats opening from other regions are skipped.
            if (!ReferenceEquals(galaxy.RegionOf(sysId), web)) continue;

            var far = throat.FarSide(sysId).System;
            if (galaxy.Locate(sysId) is not { } from || galaxy.Locate(far) is not { } to) continue;
            var a = at(from.MapPosition);
            var b = at(to.MapPosition);
            // Alpha swings between 0.1 and 1.0 as the sine runs from -1 to 1, which makes the line
            // pulse over time.
            var pulse = 0.55f + 0.45f * MathF.Sin(time * 2.2f);
            // The dash offset grows with time, so the dashes crawl along the line from the near
            // end.
            d.DashedLine(a, b, 1.8f * s, 3f * s, 4f * s, DrawList.WithAlpha(ThroatColour, pulse), time * 6f * s);

            // Mark the system it opens onto, with its name.
            if (!known.Contains(far))
            {
                d.Ring(b, 5f * s, 1.2f * s, DrawList.WithAlpha(ThroatColour, 0.8f));
                d.Text(small, b.X + 9f * s, b.Y - small.LineHeight / 2f, to.Name,
                    DrawList.WithAlpha(ThroatColour, 0.9f));
            }

            // Ticks are divided by 30 to get seconds, and the difference is clamped so a throat
            // past its closing tick shows zero. For example, 2,721,600 ticks left gives 90,720 s,
            // which shows as 1 d and 1 h because the 4,320 s remainder is 1 h.
            var secondsLeft = Math.Max(0L, throat.Closes - online.Tick) / 30L;
            var note = Loc.F("Throat · unstable · {0} d {1} h left", secondsLeft / 86400L, secondsLeft % 86400L / 3600L);
            var mid = (a + b) * 0.5f;
            d.Text(small, mid.X - small.Measure(note) / 2f, mid.Y - small.LineHeight - 3f * s, note,
                DrawList.WithAlpha(ThroatColour, 0.95f));
        }
    }

    // A throat reading: drawn to the system it opens onto, or to the area it opens somewhere in.
    static void DrawThroatReadings(DrawList d, float s, UiFont small, GameClient online, Galaxy galaxy,
        IReadOnlySet<uint> known, Func<Vec2, Vector2> at, float time)
    {
        foreach (var t in online.ThroatReadings)
        {
            if (galaxy.Locate(t.MouthSystem) is not { } from) continue;
            var a = at(from.MapPosition);
            var pulse = 0.55f + 0.45f * MathF.Sin(time * 2.2f);
            Vector2 b;
            // An `ExitSystem` of 0 means no exit system is known. The reading then falls back to
            // its area, and with neither an exit nor an area it is skipped without a label.
            if (t.ExitSystem != 0 && galaxy.Locate(t.ExitSystem) is { } to)
            {
                b = at(to.MapPosition);
                d.DashedLine(a, b, 1.8f * s, 3f * s, 4f * s, DrawList.WithAlpha(ThroatColour, pulse), time * 6f * s);
                if (!known.Contains(t.ExitSystem))
                {
                    d.Ring(b, 5f * s, 1.2f * s, DrawList.WithAlpha(ThroatColour, 0.8f));
                    d.Text(small, b.X + 9f * s, b.Y - small.LineHeight / 2f, to.Name,
                        DrawList.WithAlpha(ThroatColour, 0.9f));
                }
            }
            else if (t.AreaRadius > 0)
            {
                var center = new Vec2(t.AreaX, t.AreaY);
                b = at(center);
                // The area radius is turned into screen pixels by projecting a point offset by
                // `AreaRadius` along x, so the ring follows the map's zoom. The ring below is
                // never drawn smaller than 6 scaled pixels.
                var r = Vector2.Distance(b, at(center + new Vec2(t.AreaRadius, 0)));
                d.DashedLine(a, b, 1.4f * s, 3f * s, 5f * s, DrawList.WithAlpha(ThroatColour, pulse * 0.8f), time * 6f * s);
                d.DashedRing(b, MathF.Max(6f * s, r), 1.6f * s, 5f * s, 5f * s, DrawList.WithAlpha(ThroatColour, 0.85f));
                var region = Loc.T("Throat: somewhere in here");
                d.Text(small, b.X - small.Measure(region) / 2f, b.Y - small.LineHeight / 2f, region,
                    DrawList.WithAlpha(ThroatColour, 0.9f));
            }
            else continue;
            // The danger tier is added to the label only when it is positive.
            var head = t.Danger > 0 ? Loc.F("Throat · {0} · danger T{1}", ThroatCard.Range(t), t.Danger) : Loc.F("Throat · {0}", ThroatCard.Range(t));
            var mid = (a + b) * 0.5f;
            d.Text(small, mid.X - small.Measure(head) / 2f, mid.Y - small.LineHeight - 3f * s, head,
                DrawList.WithAlpha(ThroatColour, 0.95f));
        }
    }

    // A radar signal near you, with what made it when that's known.
    static uint SignalColour => MapPalette.Signal;

    static void DrawSignals(UiContext ui, UiFont small, GameClient online, Galaxy galaxy, Func<Vec2, Vector2> at)
    {
        var d = ui.Draw;
        var s = ui.Scale;
        // Each result gives a system, its jump count, an optional next slot and an optional
        // source. The search depends on the player's current system, their signal-hunting rank and
        // the current orbit time.
        foreach (var (sys, hops, nextSlot, source) in
            GameClient.SignalsNear(galaxy, online.SystemId, online.Skills.LiveRank("survey.signal_hunting"), online.OrbitNow))
        {
            if (galaxy.Locate(sys) is not { } place) continue;
            var p = at(place.MapPosition);
            d.Ring(p, 7f * s, 1.4f * s, DrawList.WithAlpha(SignalColour, 0.85f));
            var note = Loc.F("Signal · {0} j", hops);
            // The slot is split with /60 and %60 into two fields, the second padded to two digits,
            // so a slot of 125 reads "next 2:05".
            if (nextSlot is long slot) note += Loc.F(" · next {0}:{1:00}", slot / 60, slot % 60);
            // A null source adds nothing. Any source that is neither a ruin nor a wreck reads as a
            // living thing.
            if (source is SignalSource kind) note += " · " + kind switch
            {
                SignalSource.Ruin => Loc.T("a ruin"),
                SignalSource.Wreck => Loc.T("a wreck"),
                _ => Loc.T("a living thing"),
            };
            d.Text(small, p.X + 10f * s, p.Y + 2f * s, note, DrawList.WithAlpha(SignalColour, 0.9f));
        }
    }

    // A found hull of your own, waiting to be recovered.
    static uint WreckColour => MapPalette.Caution;

    /// <summary>
    /// While `online.Wrecks` is null, the first call sends `QueryWrecks` and sets `_wrecksAsked`,
    /// so later calls return quietly until the answer arrives. Nothing is drawn until then.
    /// </summary>
    void DrawRareWrecks(UiContext ui, UiFont small, GameClient online, Galaxy galaxy,
        IReadOnlySet<uint> known, Func<Vec2, Vector2> at)
    {
        // Only with the rare-hull recovery skill.
        if (online.Skills.LiveRank("salvage.rare_hull_recovery") < 1) return;

        // Asked once per map opening — a found hull doesn't change fast enough to repeat.
        if (online.Wrecks == null) { if (!_wrecksAsked) { _wrecksAsked = true; online.QueryWrecks(); } return; }
        var d = ui.Draw;
        var s = ui.Scale;
        // Wall clock for the remaining time.
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        foreach (var w in online.Wrecks.Wrecks)
        {
            // Only wrecks still in the Found state and lying in known systems are marked.
            if (w.State != RareWreckStateCode.Found || !known.Contains(w.SystemId)) continue;
            if (galaxy.Locate(w.SystemId) is not { } place) continue;
            var p = at(place.MapPosition);
            d.Ring(p, 11f * s, 1.6f * s, WreckColour);
            // Time left comes from the wall clock, not from game ticks, and is clamped at zero.
            // For example, 5,400 s left shows as "1.5 h".
            var left = Math.Max(0L, w.DeadlineUnix - now) / 3600.0;
            var note = Loc.F("Wreck of your {0} · {1} sections · {2:0.0} h", w.HullName, w.Sections, left);
            d.Text(small, p.X + 14f * s, p.Y + 4f * s, note, WreckColour);
        }
    }

    static uint FrontColour =>
        Theme.Swap(Theme.Rgba(235, 80, 70), Theme.Hostile);

    static uint UnrestColour => MapPalette.Caution;

    /// <summary>A flag colour from a packed RGB value.</summary>
    public static uint FlagColour(uint rgb, byte alpha = 255)
        => Theme.Rgba((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb, alpha);

    /// <summary>The flag colour a realm is painted with: the colour-blind palette by civ id,
    /// or the realm's own colour.</summary>
    public static uint FlagColour(StrategicCivInfo civ, byte alpha = 255)
        => FlagColour(Theme.ColourBlind
            ? ColourBlindFlags[(int)((uint)civ.CivId % (uint)ColourBlindFlags.Length)]
            : TerritoryField.Condition(civ.ColourA), alpha);

    /// <summary>True when this realm overflows the colour-blind palette, so a surface that
    /// names it must also name it.</summary>
    public static bool SecondCycle(StrategicCivInfo civ)
        => Theme.ColourBlind && (uint)civ.CivId >= (uint)ColourBlindFlags.Length;

    /// <summary>The galaxy's latest headlines, newest first, coloured by kind.</summary>
    public static void DrawNews(UiContext ui, UiFont font, GameClient online, float x, float y, int lines = 7)
    {
        var s = ui.Scale;
        // The list is reversed before the first `lines` entries are taken, so the last entries of
        // `online.News` are shown first. An empty list draws no panel at all.
        var latest = online.News.Reverse().Take(lines).ToList();
        if (latest.Count == 0) return;
        // Headlines get an icon when the art is there.
        var iconOk = !ArtImages.Disabled
            && GameArt.FirstFound("icons", GameArt.NewsIcon(NewsKindCode.WarDeclared)) != null;
        // The icon is at least one line tall and at least 22 scaled pixels, rounded to whole
        // pixels.
        var iconPx = MathF.Round(MathF.Max(font.LineHeight, 22f * s));
        var textH = iconOk ? iconPx : font.LineHeight;
        var rowH = textH + 4f * s;
        // The height is the header line, a gap, the rows and bottom padding. With scale 1, a line
        // height of 16 and no icons, each row is 20, so seven rows give 16 + 4 + 140 + 14 = 174.
        var height = font.LineHeight + 4f * s + latest.Count * rowH + 14f * s;
        var panel = new UiRect(x, y, 420f * s + (iconOk ? iconPx + 6f * s : 0), height);
        ui.Draw.Rect(panel, DrawList.WithAlpha(MapPalette.CardBack, 0.85f));
        ui.Draw.Text(font, x + 10f * s, y + 6f * s, Loc.T("GALAXY NEWS"), Theme.TextDim);
        var row = y + 6f * s + font.LineHeight + 4f * s;
        foreach (var h in latest)
        {
            var textX = x + 10f * s;
            // Text moves right past the icon only when `Cover` reports that it drew it, so a
            // missing icon leaves the text at the left margin.
            if (iconOk && ArtImages.Cover(ui.Draw, "icons", GameArt.NewsIcon(h.Kind),
                    new UiRect(textX, row, iconPx, iconPx), 128, 3f * s))
                textX += iconPx + 6f * s;
            // In icon rows the text is centred vertically against the icon.
            var ty = iconOk ? row + (iconPx - font.LineHeight) / 2f : row;
            var colour = h.Kind switch
            {
                NewsKindCode.WarDeclared or NewsKindCode.Battle or NewsKindCode.FrontShifted or NewsKindCode.Skirmish
                    => FrontColour,
                NewsKindCode.Bereavement or NewsKindCode.Blockade or NewsKindCode.Uprising or NewsKindCode.Tribunal or NewsKindCode.Disorder
                    => UnrestColour,
                NewsKindCode.Allegiance or NewsKindCode.Peace or NewsKindCode.Relief
                    => Theme.Rgba(120, 230, 150),
                NewsKindCode.Election or NewsKindCode.PactSigned or NewsKindCode.AllianceJoins or NewsKindCode.Recognition
                    => HistoryColour,
                _ => Theme.Text,
            };
            // Keep within the panel: cut and mark the cut with an ellipsis.
            var shown = h.Text;
            // The available width is the panel's right edge, less 10 scaled pixels of padding,
            // less the text start. The first pass drops four characters and adds an ellipsis, and
            // each later pass drops the old ellipsis plus three characters, so the text shrinks by
            // three per pass. It stops once the text fits or is four characters or fewer long.
            while (shown.Length > 4 && font.Measure(shown) > x + panel.W - 10f * s - textX)
                shown = shown[..^4] + "…";
            ui.Draw.Text(font, textX, ty, shown, colour);
            row += rowH;
        }
    }

    public bool Politics { get; set; }

    /// <summary>
    /// The fitted label is cached per id. It is reused only while the width is the same and the
    /// source string is the same instance, so a new string with equal text is fitted again.
    /// </summary>
    string LabelFor(UiFont font, Galaxy galaxy, GameClient? online, uint id, float width)
    {
        var shown = Shown(galaxy, online, id);
        if (_labelFit.TryGetValue(id, out var cached) && cached.Width == width && ReferenceEquals(cached.Source, shown))
            return cached.Label;
        var fitted = Hud.Fit(font, shown, width);
        _labelFit[id] = (width, fitted, shown);
        return fitted;
    }

    /// <summary>
    /// The name comes from the client's place name first, then from the galaxy's system name, and
    /// finally "?".
    /// </summary>
    internal static string Shown(Galaxy galaxy, GameClient? online, uint id) =>
        online?.PlaceName(id) ?? galaxy.Locate(id)?.Name ?? "?";

    /// <summary>
    /// Frontier nodes are checked before star systems. An id matching neither gives a default
    /// `MapEntry`.
    /// </summary>
    static MapEntry Entry(Galaxy galaxy, uint id)
    {
        if (galaxy.Frontier.Node(id) is FrontierNode node)
            return new MapEntry(id, node.Name, node.MapPosition, node.Star);

        if (galaxy.Find(id) is StarSystem system)
            return new MapEntry(id, system.Name, system.MapPosition, system.Star);

        return default;
    }
}
