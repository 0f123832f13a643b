/*
 * Draws the in-flight scan card and its sweep effects for whatever the ship is looking at: a
 * targeted asteroid first, otherwise a selected or nearest planet or moon. DrawFlight gathers
 * knowledge, resource, hidden-site and hint lines from GameClient. It then picks a status from
 * scan progress, the last scan result, scanner blockers or an active sample, and hands everything
 * to CardWithSample. CardWithSample lays out the panel and reports button clicks, which DrawFlight
 * turns into Scan or ToggleSample calls. The flash fields make each completed scan flash once, and
 * _selected pins the card to a body chosen through Select until ClearSelection.
 */
using System.Numerics;
using So.ClientCore;
using So.Contracts;
using So.Sim;
using So.Sim.Mining;
using So.Sim.Survey;
using So.Sim.World;
using So.UI;
using BodyKind = So.Sim.World.BodyKind;

namespace So.Client;

internal sealed class ScanUi
{
    /// <summary>
    /// Command id of the last completed scan that started a flash; comparing against it keeps one
    /// finished scan from restarting the burst every frame.
    /// </summary>
    private Guid _flashFor;
    /// <summary>
    /// Starts well in the past so no flash shows until a completed scan sets it.
    /// </summary>
    private double _flashAt = -10;
    /// <summary>
    /// Position captured when the flash began, so the ring stays where the object was even if the
    /// card moves to another object within the 0.7 seconds.
    /// </summary>
    private Vec2 _flashWhere;
    /// <summary>
    /// Set only by Select for bodies; CardBody honours it only while the ship is in the same
    /// system.
    /// </summary>
    private (uint System, uint Body)? _selected;

    /// <summary>
    /// Returns the top edge for stacking further panels: bottom unchanged when nothing is drawn
    /// (not flying, docked, or nothing to show), else the top reported by CardWithSample.
    /// </summary>
    public float DrawFlight(UiContext ui, UiFont title, UiFont body, UiFont small, GameClient online, Vec2 own,
        IReadOnlyList<Body> bodies, Func<Vec2, Vector2> toScreen, double pixelsPerMetre, double now, float bottom)
    {
        if (!online.Flying || online.DockedBody is not null) return bottom;
        var system = online.SystemId;
        // DetectionKm is in kilometres and positions in metres, so 12 km becomes 12000.
        var reach = online.OwnFit.DetectionKm * 1000.0;
        var lines = new List<(string Text, uint Color)>();

        string heading; Vec2 at; double radius; uint object_; ScanKindCode kind;
        // A targeted asteroid wins over any body, and its knowledge line always passes true for
        // being in range, unlike the body branch.
        if (online.FindAsteroid(online.Target) is { } asteroid)
        {
            heading = Loc.T("Asteroid"); object_ = asteroid.Id; at = asteroid.Position; radius = asteroid.Radius;
            kind = ScanKindCode.Rock;
            lines.Add((online.KnowledgeLine(kind, system, object_, true), Theme.TextDim));
            lines.Add((asteroid.OreKnown
                ? Loc.F("{0}  ·  {1} left", Loc.Name(Ores.Name(asteroid.Ore)), ScanText.Remaining(asteroid))
                : Loc.F("Unknown ore  ·  {0} left", ScanText.Remaining(asteroid)),
                asteroid.OreKnown ? Theme.Text : ScanText.UnknownColour));
        }
        else if (CardBody(bodies, own, system, online.Target != 0, reach) is { } planet)
        {
            heading = planet.Kind == BodyKind.Moon ? Loc.T("Moon") : Loc.T("Planet");
            object_ = planet.Id; at = planet.Position; radius = planet.Radius;
            kind = ScanKindCode.Body;
            // Distance runs to the surface, not the centre: a planet of radius 6000 centred 15000
            // away is 9000 off, inside a 12 km reach.
            var inside = (planet.Position - own).Length - planet.Radius <= reach;
            lines.Add((online.KnowledgeLine(kind, system, object_, inside), Theme.TextDim));
            foreach (var line in online.BodyResourceLines(system, object_))
                lines.Add((line, Theme.Text));
            foreach (var line in online.GiantLines(system, object_))
                lines.Add((line, Theme.Text));
            foreach (var site in online.HiddenOn(system, object_))
                lines.Add((GameClient.HiddenLine(site), Theme.Accent));
            // Alien text layer lines depend only on the system, not on the chosen body, and keep
            // their own colours.
            foreach (var layer in AlienTextView.LayerLines(online, system))
                lines.Add(layer);
        }
        else return bottom;

        var offer = online.ScanOfferFor(kind, system, object_);
        var note = online.ScanMark(kind, system, object_);
        // A scan mark note takes priority over the offer's hint; at most one of them is shown.
        if (note is not null) lines.Add((note, Theme.Accent));
        else if (offer.Hint is { } hint) lines.Add((hint, Theme.TextDim));

        var progress = online.ScanProgress(kind, object_);
        // Matching kind and object keeps a completion on some other object from flashing over this
        // one.
        if (online.LastScan is { Outcome: ScanOutcomeCode.Done } mine && mine.CommandId != _flashFor
            && mine.Kind == kind && mine.ObjectId == object_)
        {
            _flashFor = mine.CommandId; _flashAt = now; _flashWhere = at;
        }
        // DrawSweep returns at once when progress is null, so the sweep only shows while a scan is
        // running.
        DrawSweep(ui, toScreen(at), (float)(radius * pixelsPerMetre), progress, now);
        // The fraction passed on runs from 0 to 1 over the 0.7 seconds.
        if (now - _flashAt < 0.7)
            Flash(ui, toScreen(_flashWhere), (float)(radius * pixelsPerMetre), (float)((now - _flashAt) / 0.7));

        var scanner = Sensors.HasScanner(online.OwnFit);
        var scanReach = Sensors.ScanRange(online.OwnFit);
        var distance = (at - own).Length - radius;
        // A null blocker is what enables the scan button further down (canScan).
        var blocker = ScanText.Blocker(scanner, scanReach, distance);
        // Status priority: live progress percentage, then a not-Done outcome of the last scan on
        // this object, then the blocker if the button is offered, otherwise no status line.
        var status = progress is { } runningFraction ? Loc.F("Scanning {0:0}%", runningFraction * 100)
            : online.LastScan is { } last && last.Kind == kind && last.ObjectId == object_
              && last.Outcome != ScanOutcomeCode.Done
                ? ScanText.Outcome(last.Outcome)
                : offer.ShowButton ? blocker : null;

        var sourceKind = kind == ScanKindCode.Rock ? SampleSourceCode.Rock : SampleSourceCode.Body;
        string? sampleLabel = null;
        var sampleCancel = false;
        // Sampling controls appear only at rank 1 or higher in field sampling.
        if (online.Skills.LiveRank("science.field_sampling") >= 1)
        {
            // Only a sample on this same source kind and object counts as active for this card.
            var active = online.ActiveSample is { } sample && sample.Source == sourceKind
                && sample.ObjectId == object_ ? sample : null;
            sampleLabel = active is null ? Loc.T("Take sample")
                : Loc.F("Sampling {0:0}% · Cancel", SampleProgress(online, active) * 100);
            // Enabled to cancel a running sample, or to start one only while no scan is in
            // progress.
            sampleCancel = active is not null || progress is null;
            // Sample status overrides the scan status; an older sample result replaces it only
            // when no scan is running.
            if (active is not null) status = ScienceTexts.Outcome(active);
            else if (online.LastSample is { } mineSample
                && mineSample.Source == sourceKind && mineSample.ObjectId == object_ && progress is null)
                status = ScienceTexts.Outcome(mineSample);
        }

        var (clicked, sampleClicked) = CardWithSample(ui, title, body, small, heading, lines, progress, status,
            progress is not null, blocker is null,
            sampleLabel, sampleCancel, out var top, offer.ShowButton, offer.ButtonLabel, bottom);
        if (clicked) online.Scan(kind, object_, offer.Deep);
        if (sampleClicked) online.ToggleSample(sourceKind, object_);
        return top;
    }

    // Fraction of the sample's ticks already elapsed, held between 0 and 1.
    public static double SampleProgress(GameClient online, SampleStatus s)
        => s.EndTick > s.StartTick ? Math.Clamp((double)(online.Tick - s.StartTick) / (s.EndTick - s.StartTick), 0.0, 1.0) : 1.0;

    /// <summary>Lock the scan card onto the body you clicked.</summary>
    public void Select(uint system, FocusTarget t)
    {
        // Focus targets other than bodies leave the current selection in place.
        if (t.Kind == FocusKind.Body) _selected = (system, t.Id);
    }

    public void ClearSelection() => _selected = null;

    /// <summary>
    /// A selected planet or moon in this system wins regardless of range; otherwise the nearest
    /// body by surface distance, which must be a planet or moon and, while something is targeted,
    /// lie within detection range, or no card is shown.
    /// </summary>
    private Body? CardBody(IReadOnlyList<Body> bodies, Vec2 own, uint system, bool targeting, double detection)
    {
        // If the selected id is absent from bodies or is not a planet or moon, this falls through
        // to the nearest search.
        if (_selected is { } selected && selected.System == system)
            foreach (var b in bodies)
                if (b.Id == selected.Body && b.Kind is BodyKind.Planet or BodyKind.Moon)
                    return b;

        if (Nearest(bodies, own) is not { Kind: BodyKind.Planet or BodyKind.Moon } nearest) return null;
        if (targeting && !((nearest.Position - own).Length - nearest.Radius <= detection)) return null;
        return nearest;
    }

    /// <summary>
    /// Compares surface distances, so a big body can beat a closer small one: radius 5000 at 8000
    /// (3000) beats radius 100 at 3500 (3400). Ties keep the earlier body; an empty list gives
    /// null.
    /// </summary>
    private static Body? Nearest(IReadOnlyList<Body> bodies, Vec2 at)
    {
        Body? nearest = null;
        foreach (var b in bodies)
            if (nearest is not { } best
                || (b.Position - at).Length - b.Radius < (best.Position - at).Length - best.Radius)
                nearest = b;
        return nearest;
    }

    /// <summary>
    /// Scan-only form with no sample button and no bottom anchor, so the card takes its default
    /// placement.
    /// </summary>
    public static bool Card(UiContext ui, UiFont title, UiFont body, UiFont small, string heading,
        IReadOnlyList<(string Text, uint Color)> lines, double? progress, string? status, bool scanning, bool canScan)
        => CardWithSample(ui, title, body, small, heading, lines, progress, status, scanning, canScan,
            null, false, out _).Scan;

    /// <summary>
    /// Height adds padding, heading, one body line per text line, an optional status line and an
    /// optional action row; top tells the caller where to stack the next item.
    /// </summary>
    public static (bool Scan, bool Sample) CardWithSample(UiContext ui, UiFont title, UiFont body, UiFont small,
        string heading, IReadOnlyList<(string Text, uint Color)> lines, double? progress, string? status,
        bool scanning, bool canScan, string? sampleLabel, bool canSample, out float top,
        bool showScan = true, string? scanLabel = null, float? bottom = null, float? floor = null)
    {
        var s = ui.Scale;
        var pad = 10f * s; var width = 300f * s;
        var actionRow = MathF.Round(small.LineHeight + 10f * s);
        var wantsActions = showScan || sampleLabel is not null;
        var height = pad * 2 + small.LineHeight + 6f * s + lines.Count * body.LineHeight
            + (status is null ? 0 : small.LineHeight + 4f * s)
            + (wantsActions ? 8f * s + actionRow : 0);
        // The card sits just above the given bottom when it fits there; otherwise it
        // keeps its normal home, which also serves as the default floor.
        var minBelow = 48f * s + small.LineHeight + 128f * s + small.LineHeight * 2 + 18f * s;
        // At scale 1 with a small line height of 14, minBelow is 48+14+128+28+18 = 236; a card 120
        // tall with bottom 400 sits at 270, since 400-10-120 = 270 is at least 236.
        var below = bottom.HasValue && bottom.Value - 10f * s - height >= (floor ?? minBelow);
        var rect = new UiRect(ui.Width - width - 16f * s, below ? bottom!.Value - 10f * s - height : minBelow,
            width, height);
        // When the card falls back to its normal home, top reports bottom, or the card's own Y
        // without one, so a stacking caller keeps its position.
        top = below ? rect.Y : (bottom ?? rect.Y);
        ui.Panel(rect, 5f * s);

        var cy = rect.Y + pad;
        ui.Label(small, rect.X + pad, cy, Loc.F("SCAN  ·  {0}", heading.ToUpperInvariant()), Theme.Accent);
        cy += small.LineHeight + 6f * s;
        foreach (var (text, colour) in lines)
        {
            ui.Label(body, rect.X + pad, cy, text, colour);
            cy += body.LineHeight;
        }
        if (status is not null)
        {
            // Accent colour while scanning, warning colour otherwise.
            ui.Label(small, rect.X + pad, cy + 2 * s, status, scanning ? Theme.Accent : Theme.Warning);
            cy += small.LineHeight + 4f * s;
        }
        if (progress is { } fraction)
            ui.Meter(new UiRect(rect.X + pad, cy + 2 * s, rect.W - pad * 2, MathF.Max(3f, MathF.Round(4f * s))),
                fraction, Theme.Accent);
        // With no action wanted, no button is drawn and both clicks report false.
        if (!wantsActions) return (false, false);

        var zone = new UiRect(rect.X + pad, rect.Bottom - pad - actionRow, rect.W - pad * 2, actionRow);
        var scanText = scanLabel ?? Loc.T("Scan");
        // Sample-only layout taking the whole row; sampleLabel is non-null here because
        // wantsActions needed it once showScan is false.
        if (!showScan)
            return (false, ui.Button("sample-object", zone, sampleLabel!, small, 4 * s, canSample));
        // Scan-only layout; the button is disabled while scanning or when canScan is false.
        if (sampleLabel is null)
            return (ui.Button("scan-object", zone, scanning ? Loc.T("Scanning...") : scanText, small, 4f * s,
                    canScan && !scanning),
                false);

        // Two equal actions side by side, one pad apart, so a long sample status
        // never runs across the scan button.
        var half = (zone.W - pad) / 2;
        var scan = ui.Button("scan-object", new UiRect(zone.X, zone.Y, half, actionRow),
            scanning ? Loc.T("Scanning...") : scanText, small, 4f * s, canScan && !scanning);
        var sample = ui.Button("sample-object", new UiRect(zone.X + pad + half, zone.Y, half, actionRow),
            sampleLabel, small, 4f * s, canSample);
        return (scan, sample);
    }

    /// <summary>
    /// The ring closes in as progress rises: at scale 1, a 20 px object at progress 0.5 gives
    /// max(24, 10) + 30 = 54 px. The bright arc spans 1.1 radians and turns at 4 radians per
    /// second, wrapped to one turn.
    /// </summary>
    public static void DrawSweep(UiContext ui, Vector2 c, float radiusPx, double? progress, double now)
    {
        if (progress is null) return;
        var s = ui.Scale;
        var radius = MathF.Max(radiusPx * 1.2f, 10 * s) + (1f - (float)progress.Value) * 60 * s;
        ui.Draw.Ring(c, radius, 1.2f * s, Theme.Rgba(0x60, 0xc0, 0xff, 0x96));
        var angle = (float)(now * 4 % (Math.PI * 2));
        ui.Draw.ArcBetween(c, radius, angle, angle + 1.1f, 2.5f * s, Theme.Rgba(0x8c, 0xdc, 0xff, 0xdc));
    }

    private static void Flash(UiContext ui, Vector2 c, float radiusPx, float t)
    {
        var s = ui.Scale;
        // As t goes from 0 to 1 the ring grows by up to 30 units while its width falls from 4
        // units plus 1 to 1 and its alpha from 230 to 0.
        var radius = MathF.Max(radiusPx * 1.2f, 10 * s) + t * 30 * s;
        ui.Draw.Ring(c, radius, (1f - t) * 4 * s + 1f, Theme.Rgba(0xc8, 0xf0, 0xff, (byte)(230 * (1f - t))));
    }
}
