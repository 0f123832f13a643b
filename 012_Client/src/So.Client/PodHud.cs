using System.Numerics;
using So.ClientCore;
using So.Contracts;
using So.Sim;
using So.UI;

namespace So.Client;

/// <summary>The escape pod's overlay: a marker flying from where the pod left toward its landing, with
/// a stub of its heading line, and a card with the pod's lines over the world.</summary>
internal static class PodHud
{
    /// <summary>The pod's cruise speed in the client's estimate of where it flies.</summary>
    public const double PodSpeed = 450;

    /// <summary>The time the pod spends accelerating to <see cref="PodSpeed"/> in that estimate.</summary>
    public const double BurnSeconds = 4;

    public static void Draw(UiContext ui, UiFont body, UiFont small, in So.Client.Gfx.SpaceCamera camera, GameClient online)
    {
        // With no pod lines, neither the marker nor the card is drawn.
        var lines = online.PodLines();
        if (lines.Count == 0) return;
        // The scale is floored at 1, so the card and marker never shrink below unit size.
        var s = MathF.Max(1, ui.Scale);
        if (online.InPod)
        {
            var p = online.LastPodNotice;
            // The marker is only drawn while the pod started from the system being viewed.
            if (p != null && online.PodFrom.System == online.SystemId)
            {
                // The pod's travel: the burn's ease, then the cruise leg.
                var after = Math.Max(0, p.Seconds - (online.PodDocksAt - Environment.TickCount64 / 1000.0));
                var from = online.PodFrom.Position;
                var forward = Heading(online, p, from);
                // Constant acceleration up to PodSpeed over BurnSeconds (112.5 per second
                // squared), then cruise. At 4 s the pod has covered 900 under both formulas, so
                // the two legs join without a jump. At 10 s it has covered 450 × 8 = 3,600.
                var along = after < BurnSeconds
                    ? 0.5 * (PodSpeed / BurnSeconds) * after * after
                    : PodSpeed * (after - BurnSeconds / 2);
                var here = from + forward * along;
                // If the projection fails there is no marker, and the heading stub and label are
                // skipped too.
                if (camera.ProjectPlane(here.X, here.Y, 0) is { } marker)
                {
                    if (camera.ProjectPlane(from.X, from.Y, 0) is { } origin)
                    {
                        var toward = Vector2.Lerp(origin, marker, 0.4f); // a stub of the heading line, not the whole arrow
                        ui.Draw.Line(toward, marker, 1.5f * s, Theme.Warning.WithAlpha(0.6f));
                    }
                    ui.Draw.Circle(marker, 3.5f * s, Theme.Warning);
                    ui.Draw.Circle(marker, 7 * s, Theme.Warning.WithAlpha(0.25f));
                    ui.Draw.Text(small, marker.X + 10 * s, marker.Y - small.LineHeight / 2, Loc.T("Escape pod"), Theme.Warning);
                }
            }
        }
        var head = online.InPod ? Loc.T("SHIP LOST") : Loc.T("ESCAPE POD DOCKED");
        // The card is as wide as its widest line, whether the heading or a pod line, plus 16-unit
        // margins on each side.
        var w = MathF.Max(body.Measure(head.AsSpan()), lines.Max(l => small.Measure(l.AsSpan()))) + 32 * s;
        var h = body.LineHeight + lines.Count * (small.LineHeight + 2 * s) + 22 * s;
        var card = new UiRect((ui.Width - w) / 2, 220 * s, w, h);
        ui.Draw.Rect(card, Theme.Rgba(14, 8, 6).WithAlpha(0.88f));
        // The border is twice the rounded UI scale, and never thinner than 2.
        ui.Draw.Border(card, MathF.Max(1, MathF.Round(ui.Scale)) * 2, online.InPod ? Theme.Hostile : Theme.Warning);
        var y = card.Y + 8 * s;
        ui.Draw.Text(body, card.X + 16 * s, y, head, online.InPod ? Theme.Hostile : Theme.Warning);
        y += body.LineHeight + 6 * s;
        foreach (var line in lines)
        {
            ui.Draw.Text(small, card.X + 16 * s, y, line, Theme.Text);
            y += small.LineHeight + 2 * s;
        }
    }

    /// <summary>The pod's heading: toward the landing body when it is in this system, else along the
    /// chart from this system to the landing one, else straight up the plane; always unit length.</summary>
    internal static Vec2 Heading(GameClient online, PodNotice p, Vec2 from)
    {
        // A zero-length direction falls back to straight up the plane, so the result is always
        // unit length.
        static Vec2 Unit(Vec2 v) => v.Length > 1e-6 ? v * (1 / v.Length) : new Vec2(0, 1);
        if (p.SystemId == online.SystemId)
        {
            var body = online.Bodies.FirstOrDefault(b => b.Id == p.BodyId);
            // A body Id of 0 means no body matched, and the heading falls through to the chart.
            if (body.Id > 0) return Unit(body.Position - from);
        }
        var here = online.Galaxy.Find(online.SystemId);
        var to = here == null ? null : online.Galaxy.Find(p.SystemId);
        // The target is only looked up when this system was found, so a non-null target means this
        // system is non-null too.
        return to != null ? Unit(to.MapPosition - here!.MapPosition) : new Vec2(0, 1);
    }
}
