using System.Numerics;
using So.Client.Gfx;
using So.ClientCore;
using So.Sim;
using So.Sim.World;
using So.UI;

namespace So.Client;

/// <summary>
/// Presentation for the whole jump sequence above the galaxy map: the charge buildup
/// around the docking bay, the wormhole at departure, the system appearing around
/// you on arrival, and the discovery banner of the first contact.
/// </summary>
/// <remarks>
/// Everything here is triggered by observed transitions rather than by feeling for clocks:
/// <see cref="GameClient.JumpSecondsLeft"/> drops to zero at exactly the moment
/// <see cref="GameClient.Flying"/> becomes true, which would put the departure flare at
/// frame-timing resolution. The fields record when each transition was <i>seen</i> and
/// the eased windows work either side of those instants.
/// </remarks>
internal sealed class JumpFx
{
    /// <summary>How long the departure wormhole plays, seconds.</summary>
    public const double DepartureSeconds = 0.6;

    /// <summary>How long the arrival expansion plays, seconds.</summary>
    public const double ArrivalSeconds = 0.9;

    /// <summary>
    /// Fixed pool of flashes; Add overwrites the oldest slot when all eight are in use.
    /// </summary>
    private readonly Flash[] _flashes = new Flash[8];
    /// <summary>
    /// -1 means no status seen yet, so any non-negative update count on the first frame counts as
    /// new.
    /// </summary>
    private int _seenUpdates = -1;
    /// <summary>
    /// A negative _chargeStart means no charge; Charging and the charge drawing key off this sign.
    /// </summary>
    private double _chargeStart = -1, _chargeEnd;
    private uint _chargeTo;
    private bool _departed;
    /// <summary>
    /// NaN marks that no frame has been seen, so the first Update holds nothing.
    /// </summary>
    private double _lastNow = double.NaN;
    private bool _arrivalPending;
    private int _seenContacts;
    private string _banner;
    private double _bannerUntil;

    /// <summary>The authored wake flash, from the sector's day theme. A null flash colour falls back to the standard bloom.</summary>
    public ShipLights Lights { get; set; }

    /// <summary>Whether a charge is in progress.</summary>
    public bool Charging => _chargeStart >= 0;

    /// <summary>The window of the charge in progress, for third-party presentation.</summary>
    public (double From, double Until) ChargeWindow => (_chargeStart, _chargeEnd);

    /// <summary>Starts, or continues, a charge toward <paramref name="destination"/>, ending at <paramref name="now"/>+<paramref name="secondsLeft"/>.</summary>
    public void OnCharging(uint destination, double now, double secondsLeft)
    {
        // A repeat status for the same destination keeps the original start, so the buildup keeps
        // growing instead of restarting. A new destination restarts it and re-arms the departure
        // flare.
        if (_chargeStart < 0 || destination != _chargeTo)
        {
            _chargeStart = now;
            _departed = false;
        }
        _chargeTo = destination;
        // At least 0.2 s remain, so a zero countdown still leaves the departure check 0.08 s ahead
        // of now.
        _chargeEnd = now + Math.Max(0.2, secondsLeft);
    }

    /// <summary>Pushes the charge's end later; used while it is paused by combat.</summary>
    public void Hold(double seconds)
    {
        // Ignored when no charge is running, and for zero or negative spans.
        if (_chargeStart >= 0 && seconds > 0)
        {
            _chargeEnd += seconds;
        }
    }

    /// <summary>Observes the jump state for this frame and ages the local effects.</summary>
    public void Update(GameClient online, Vec2 ownAt, Vec2 forward, double now)
    {
        // The end moves out by the frame's duration, so the remaining time stays frozen while
        // paused.
        if (!double.IsNaN(_lastNow) && online.JumpPaused)
        {
            Hold(now - _lastNow); // a charge stops while combat is in the system
        }
        _lastNow = now;

        // Watch for a new status, which is how charge start, arrival and refusal all
        // arrive; keeping their transitions separate from the live countdown is what
        // keeps the departure flare and the arrival burst from firing twice or late.
        if (online.JumpUpdates != _seenUpdates)
        {
            var j = online.Jump;
            if (j != null)
            {
                // The counter is taken only with a status present; a change that arrives with no
                // status is looked at again next frame.
                _seenUpdates = online.JumpUpdates;
                switch (j.State)
                {
                    case Contracts.JumpState.Charging:
                        OnCharging(j.DestinationSystemId, now, online.JumpSecondsLeft);
                        break;
                    case Contracts.JumpState.Departed:
                        // The arrival burst waits for Flying rather than firing here.
                        _chargeStart = -1; // the countdown has run out on both ends
                        _arrivalPending = true;
                        break;
                    default:
                        _chargeStart = -1;
                        break;
                }
            }
        }

        // The flare fires 0.12 s before the charge ends, and _departed limits it to once per
        // charge.
        if (Charging && !_departed && now >= _chargeEnd - 0.12)
        {
            _departed = true;
            Add(Kind.Departure, ownAt, forward, now, online.SystemId);
        }
        if (_arrivalPending && online.Flying)
        {
            _arrivalPending = false;
            Add(Kind.Arrival, ownAt, forward, now, online.SystemId);
            // The echo is stored with a future Start; Draw skips it until that moment arrives.
            if (Lights.EchoSeconds > 0)
            {
                // a second expansion a moment behind the first: the drive's echo
                Add(Kind.Arrival, ownAt, forward, now + Lights.EchoSeconds, online.SystemId);
            }
        }

        // The count is recorded only when a contact is present, so a change without one is
        // retried.
        if (online.Contacts != _seenContacts && online.LastContact is { } c)
        {
            _seenContacts = online.Contacts;
            var name = online.Galaxy.Exists(c.SystemId) ? online.PlaceName(c.SystemId) : "?";
            // A repeat visit without a scan sets null, which clears any banner still showing.
            _banner = c.First
                ? $"First contact: you are the first pilot to {(c.Scan ? "scan" : "reach")} {name}."
                : c.Scan
                    ? $"Scan complete: {name} charted."
                    : null;
            _bannerUntil = now + 6.0;
        }

        for (int i = 0; i < _flashes.Length; i++)
        {
            // Only departure flashes are tied to a system; arrival flashes stay when the system
            // changes.
            if (_flashes[i].Kind == Kind.Departure && _flashes[i].System != online.SystemId)
            {
                _flashes[i].Kind = Kind.None; // it belonged to a place you have left
            }
        }
    }

    private void Add(Kind kind, Vec2 at, Vec2 dir, double now, uint system)
    {
        // reuse the oldest slot; there are never more than a couple of these alive
        int slot = 0;
        // Take the first free slot; otherwise keep the one with the earliest Start.
        for (int i = 0; i < _flashes.Length; i++)
        {
            if (_flashes[i].Kind == Kind.None) { slot = i; break; }
            if (_flashes[i].Start < _flashes[slot].Start) slot = i;
        }
        _flashes[slot] = new Flash { Kind = kind, At = at, Dir = dir, Start = now, System = system, Colour = Lights.JumpFlash };
    }

    /// <summary>
    /// Maps the plane to world space: plane Y becomes negative Z, and the height goes on Y.
    /// </summary>
    private static Vector3 W(Vec2 p, float height = 2f) => new((float)p.X, height, (float)-p.Y);

    /// <summary>Draws the charge buildup around you and the departure/arrival effects.</summary>
    public void Draw(FxBatch fx, Vec2 ownAt, Vec2 forward, double now)
    {
        if (Charging)
        {
            // A gathering point of light at the bay, the drive writhing under it: the
            // whole ship is about to be pulled through a wormhole, and that has to be
            // performed rather than reported by a number ticking down.
            float f = (float)Math.Clamp((now - _chargeStart) / Math.Max(0.1, _chargeEnd - _chargeStart), 0, 1);
            var c = W(ownAt);
            // Brightness swings between 0.7 and 1.0, and the swing speeds up as f rises.
            float flicker = 0.85f + 0.15f * MathF.Sin((float)now * (8f + 24f * f));
            fx.Sprite(c, 10f + 26f * f, new Vector4(0.35f, 0.8f, 1.6f, 1f) * (0.25f + 1.2f * f * f) * flicker);
            // The orbiting points close from radius 104 at f = 0 to 14 at f = 1.
            float r = 90f * (1f - f) + 14f;
            for (int i = 0; i < 10; i++)
            {
                float a = i * MathF.PI * 2 / 10 + (float)now * (1.5f + 4f * f);
                var p = c + new Vector3(MathF.Cos(a) * r, 0, MathF.Sin(a) * r);
                fx.Sprite(p, 2.2f + 2f * f, new Vector4(0.5f, 1f, 1.8f, 1f) * (0.3f + 0.9f * f));
            }
            if (f > 0.7f) // the last of it: a streak racing ahead
            {
                // Rescales f from 0.7–1 to 0–1. At f = 0.85, t = 0.5, and the streak runs from 14
                // to 94 ahead.
                float t = (f - 0.7f) / 0.3f;
                fx.Streak(W(ownAt + forward * 14), W(ownAt + forward * (14 + 160 * t)),
                    2.5f * t, 0.2f, new Vector4(1.2f, 1.8f, 2.6f, 1f) * t, new Vector4(0.2f, 0.5f, 1.2f, 0));
            }
        }

        for (int i = 0; i < _flashes.Length; i++)
        {
            ref var g = ref _flashes[i];
            if (g.Kind == Kind.None) continue;
            double span = g.Kind == Kind.Departure ? DepartureSeconds : ArrivalSeconds;
            float t = (float)((now - g.Start) / span);
            // Not started yet; only an echo can be here.
            if (t < 0) continue;
            // A finished flash frees its slot.
            if (t >= 1) { g.Kind = Kind.None; continue; }
            // Quadratic fade: at t = 0.5 it is 0.25.
            float ease = (1 - t) * (1 - t);
            var at = W(g.At);
            // The wake colour a system author set; the blue-white flare keeps the same
            // structure at its own hot temperature.
            var (flash, wake, hot, cool) = g.Colour is { } c
                ? (new Vector4(c * 2.2f + new Vector3(1.2f), 1), new Vector4(c * 0.9f, 1),
                   new Vector4(c * 2f + new Vector3(0.8f), 1), new Vector4(c * 0.7f, 0))
                : (new Vector4(3.5f, 4.5f, 6f, 1), new Vector4(0.4f, 0.9f, 2f, 1),
                   new Vector4(2.5f, 3.4f, 5f, 1), new Vector4(0.3f, 0.6f, 1.6f, 0));
            if (g.Kind == Kind.Departure)
            {
                // The ship folding away: a flare, an expanding sphere of wake, and a
                // streak running along its drift.
                fx.Sprite(at, 20 + 70 * t, flash * Access.Flash(MathF.Max(0, 1 - t * 2.5f)));
                fx.Sprite(at, 40 + 120 * t, wake * ease);
                fx.Streak(at, W(g.At + g.Dir * (200 + 2400 * t)), 9f * (1 - t), 0.5f, hot * ease, cool);
            }
            else
            {
                // The system resolving around you: a streak closing in along your heading,
                // the flare, and a ring of wake opening outward.
                float len = 1600f * ease + 30f;
                fx.Streak(W(g.At - g.Dir * len), at, 0.5f, 7f * (1 - t), cool, hot * ease);
                // This flare is gone by t = 0.625.
                fx.Sprite(at, 60f * (1 - t) + 12f, flash * 0.88f * Access.Flash(MathF.Max(0, 1 - t * 1.6f)));
                float ring = 30f + 260f * t;
                for (int k = 0; k < 16; k++)
                {
                    float a = k * MathF.PI * 2 / 16;
                    fx.Sprite(at + new Vector3(MathF.Cos(a) * ring, 0, MathF.Sin(a) * ring),
                        6f * (1 - t) + 1f, wake * ease);
                }
            }
        }
    }

    private static readonly uint ClearColour = Theme.Rgba(90, 210, 230);
    private static readonly uint BlockedColour = Theme.Rgba(246, 178, 52);

    /// <summary>
    /// Draws what you need to be able to tell before you burn for it, on the galaxy map:
    /// the same planar circles the server measures with, whether you are clear to make the
    /// jump right now, and how far in they have you if you are not.
    /// </summary>
    public void DrawUi(UiContext ui, UiFont font, in SpaceCamera camera, GameClient online,
                       Vec2 ownAt, double viewWidth, double now, float bannerY)
    {
        float px = Math.Max(1f, ui.Scale);
        if (_banner is { } banner && now < _bannerUntil)
        {
            float w = font.Measure(banner) + 32 * ui.Scale;
            var r = new UiRect((ui.Width - w) / 2, bannerY, w, font.LineHeight + 14 * ui.Scale);
            ui.Draw.Rect(r, DrawList.WithAlpha(Theme.Rgba(4, 8, 16), 0.85f));
            ui.Draw.Border(r, Math.Max(1, MathF.Round(ui.Scale)), Theme.Rgba(110, 220, 140));
            ui.Draw.Text(font, r.X + 16 * ui.Scale, r.Y + 7 * ui.Scale, banner, Theme.Text);
        }

        // Nothing below is drawn while docked, when not flying, or with no charge and no route.
        if (!online.Flying || online.DockedBody is not null ||
            (!Charging && online.Route.Count == 0) ||
            online.Galaxy.Find(online.SystemId) is not { } sys) return;

        bool clear = sys.JumpClear(ownAt, online.OrbitTickAt(online.Tick));
        uint colour = DrawList.WithAlpha(clear ? ClearColour : BlockedColour, clear ? 0.35f : 0.7f);
        float width = (clear ? 1.1f : 1.6f) * px;
        // Rings whose nearest edge is more than 1.5 view widths from the ship are skipped.
        double near = viewWidth * 1.5;

        // Rings far outside the view are skipped.
        var camera2 = camera;
        double worst = 0; // how far inside the nearest no-go ring the ship sits, for the readout
        void Circle(Vec2 centre, double radius)
        {
            double d = (ownAt - centre).Length;
            if (d - radius > near) return;
            // Keeps the deepest overlap across every ring the ship is inside.
            if (d < radius) worst = Math.Max(worst, radius - d);
            Ring(ui, camera2, centre, radius, colour, width, dashed: !clear);
        }
        Circle(Vec2.Zero, sys.StarKeepOut);
        // Bodies get 1500 beyond their radius; wells get 1000 beyond their proximity radius.
        foreach (var body in online.Bodies) Circle(body.Position, body.Radius + 1500);
        foreach (var w in sys.Wells) Circle(w.Centre, w.ProximityRadius + 1000);

        // No readout when the ship's own point doesn't project.
        if (camera.ProjectPlane(ownAt.X, ownAt.Y, 0) is not { } at) return;
        string txt = clear
            ? (Charging ? "Jump clear · drive charging" : "Jump clear")
            : $"Not clear to jump · {worst / 1000:0.0} km to the ring";
        ui.Draw.Text(font, at.X - font.Measure(txt) / 2, at.Y + 46 * px, txt,
            DrawList.WithAlpha(clear ? ClearColour : BlockedColour, 0.9f));
    }

    // A ring of the plane traced through the camera; dashed draws every other segment.
    private static void Ring(UiContext ui, in SpaceCamera camera, Vec2 centre, double radius, uint colour, float width, bool dashed)
    {
        const int steps = 128;
        Span<Vector2> pair = stackalloc Vector2[2];
        Vector2? prev = null;
        // Running to i == steps brings the angle back to 2π, which closes the ring.
        for (int i = 0; i <= steps; i++)
        {
            double a = i * Math.PI * 2 / steps;
            var p = camera.ProjectPlane(centre.X + Math.Cos(a) * radius, centre.Y + Math.Sin(a) * radius, 0);
            if (p is { } q)
            {
                // Dashed keeps only segments that end on an even step, 64 of 128. A failed
                // projection resets prev, so no segment bridges it.
                if (prev is { } pp && (!dashed || i % 2 == 0))
                {
                    pair[0] = pp; pair[1] = q;
                    ui.Draw.Polyline(pair, width, colour);
                }
                prev = q;
            }
            else prev = null;
        }
    }

    private enum Kind : byte { None, Departure, Arrival }
    private struct Flash { public Kind Kind; public Vec2 At, Dir; public double Start; public uint System; public Vector3? Colour; }
}
