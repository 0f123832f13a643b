/*
 * Holds the view's zoom width, free-look centre and orbit pose, and eases them toward goals each
 * frame. Input calls such as Wheel, Drag, Nudge, FocusOn and the Orbit methods only set targets.
 * Update is called once per frame with the width by ref; it runs UpdateOrbit and then moves width
 * and Centre toward those targets. The view is either attached to the ship, where only the width
 * changes, or free with its own Centre. Zooming out past AttachedMaxWidth or calling Toggle frees
 * it; SnapBack, a matching zoom-in or Observe reattaches it.
 */
namespace So.Client;

using System;
using System.Collections.Generic;
using System.Numerics;
using So;
using So.Client.Gfx;
using So.Sim;

public sealed class CameraRig
{
    public const double DefaultWidth = 220; // attached follow width
    public const double AttachedMinWidth = 30;    // lower edge while attached
    public const double AttachedMaxWidth = 1800;  // upper edge of attached follow; zooming out past it enters free-look
    /// <summary>Lower edge of free-look zoom.</summary>
    public const double MinWidth = 25;
    /// <summary>The widest the view spans when framing a focus target.</summary>
    public const double FocusMaxWidth = 2700;
    /// <summary>
    /// One step multiplies the width by 0.88; two steps outward divide it by 0.7744, about 29%
    /// wider.
    /// </summary>
    public const double WheelStep = 0.88; // width factor per wheel detent
    public const float DragThreshold = 5;   // pixels a held click travels before it reads as a pan
    /// <summary>
    /// For example, at width 2000 the centre may sit up to 160 from the ship.
    /// </summary>
    public const double ReturnTolerance = 0.08; // fraction of the width the centre may sit from the ship for a zoom-in to hand back to following

    /// <summary>Camera pitch in degrees while following in flight; 90 looks straight down.</summary>
    public static double FlightTilt { get; set; } = 78;
    /// <summary>The lowest pitch the orbit view can be dragged to.</summary>
    public const double OrbitMinPitch = 24;
    /// <summary>Degrees of yaw per pixel dragged. <see cref="OrbitDrag"/> is handed the pixels the pointer travelled since it was last seen, and this is what turns those into the goal yaw.</summary>
    public const double OrbitYawPerPixel = 0.3;
    /// <summary>Degrees of pitch per pixel dragged.</summary>
    public const double OrbitPitchPerPixel = 0.25;
    /// <summary>Rate, per second, the view eases its pose toward its goal, so a drag is weighted rather than instant.</summary>
    public const double OrbitEase = 10;
    /// <summary>Rate, per second, the orbit's offset from its pivot relaxes to nothing, so a change of pivot does not snap the view.</summary>
    public const double PivotEase = 5;

    public bool Free { get; private set; }
    public bool ByZoom { get; private set; }    // entered free-look by zooming out
    public bool Tracking { get; private set; }  // following the ship while free, zooming about it
    public bool Dragging => _dragging;
    public Vec2 Centre { get; private set; }
    public bool Orbiting { get; private set; }
    /// <summary>
    /// The follow width saved by EnterFree and restored by SnapBack.
    /// </summary>
    public double AttachedWidth { get; private set; } = DefaultWidth;

    /// <summary>
    /// A FocusOn destination and framing width; Cancel clears both, and while free Update serves
    /// them before any wheel target.
    /// </summary>
    Vec2? _goal;
    double? _goalWidth;
    /// <summary>
    /// The width the wheel asked for, with the screen pixel and world point that a free zoom keeps
    /// together.
    /// </summary>
    double? _zoomTarget;
    Vector2 _zoomPx;
    Vec2 _zoomAnchor;
    /// <summary>
    /// _held is set on press; _dragging only starts once the pointer leaves _pressPx by the
    /// threshold, and _grab is the world point the pan keeps under the pointer.
    /// </summary>
    bool _held;
    bool _dragging;
    Vector2 _pressPx;
    Vec2 _grab;
    ShipEvents? _last;

    double _yaw, _pitch;            // what is being drawn this frame
    double _yawGoal, _pitchGoal;    // what the orbit eases toward
    // The pivot the orbit turns about, the key it was taken under, and how far the view sits off it.
    // A new key folds the jump between pivots into the offset, which then decays.
    Vec2 _target;
    /// <summary>
    /// uint.MaxValue after a reset, so the next pivot with any other key counts as a change of
    /// pivot.
    /// </summary>
    uint _targetKey = uint.MaxValue;
    Vec2 _offset;
    /// <summary>
    /// Set by OrbitReset while the pose eases back; UpdateOrbit ends the orbit once it settles.
    /// </summary>
    bool _returning;

    /// <summary>
    /// While attached and orbiting, the view looks at the eased pivot plus its decaying offset, not
    /// the ship itself.
    /// </summary>
    public Vec2 Effective(Vec2 ship)
    {
        if (Free) return Centre;
        return Orbiting ? _target + _offset : ship;
    }

    public static double TiltFor(bool topDown) => topDown ? 90 : 78;

    public static double PitchAt(double width) => PitchAt(width, FlightTilt);

    public static double PitchAt(double width, double flightTilt) => PitchForBlend(SectorMap.BlendAt(width), flightTilt);

    /// <summary>
    /// Blend 0 gives flightTilt and 1 gives 90. For example, tilt 78 at blend 0.5 gives 84; blend
    /// is clamped to 0..1.
    /// </summary>
    public static double PitchForBlend(double blend, double flightTilt) => flightTilt + (90d - flightTilt) * Math.Clamp(blend, 0d, 1d);

    public static Vec2 GroundPoint(Vec2 centre, double width, int w, int h, Vector2 px) => GroundPoint(centre, width, w, h, px, FlightTilt);

    public static Vec2 GroundPoint(Vec2 centre, double width, int w, int h, Vector2 px, double flightTilt)
        => GroundPointAt(centre, width, w, h, px, PitchAt(width, flightTilt), 0);

    /// <summary>
    /// Casts the ray through px from a camera at the origin and meets the plane Y = 0 at t =
    /// -origin.Y / dir.Y. It then shifts the hit by centre, with world Y taken from the negated
    /// camera Z.
    /// </summary>
    public static Vec2 GroundPointAt(Vec2 centre, double width, int w, int h, Vector2 px, double pitch, double yaw)
    {
        var camera = new SpaceCamera(Vector3.Zero, width, w, h, pitch, false, yaw);
        var (origin, dir) = camera.PixelRay(px);
        var t = -(double)origin.Y / dir.Y;
        return new Vec2(centre.X + origin.X + dir.X * t, centre.Y - (origin.Z + dir.Z * t));
    }

    public static Vec2 Offset(double width, int w, int h, Vector2 px) => GroundPoint(Vec2.Zero, width, w, h, px);

    public static Vec2 CentreHolding(Vec2 world, double width, int w, int h, Vector2 px) => world - Offset(width, w, h, px);

    /// <summary>
    /// Same ray cast, but with this rig's orbit pose blended for the width, so yaw counts.
    /// </summary>
    public Vec2 Ground(Vec2 centre, double width, int w, int h, Vector2 px)
    {
        var (pitch, yaw) = PoseAt(width);
        return GroundPointAt(centre, width, w, h, px, pitch, yaw);
    }

    /// <summary>
    /// Grounds nine screen samples (corners, edge midpoints, centre) and returns their axis-aligned
    /// box.
    /// </summary>
    public (Vec2 Min, Vec2 Max) GroundBounds(Vec2 centre, double width, int w, int h)
    {
        var min = new Vec2(double.MaxValue, double.MaxValue);
        var max = new Vec2(double.MinValue, double.MinValue);
        foreach (var fx in new[] { 0f, 0.5f, 1f })
        {
            foreach (var fy in new[] { 0f, 0.5f, 1f })
            {
                var p = Ground(centre, width, w, h, new Vector2(fx * w, fy * h));
                min = new Vec2(Math.Min(min.X, p.X), Math.Min(min.Y, p.Y));
                max = new Vec2(Math.Max(max.X, p.X), Math.Max(max.Y, p.Y));
            }
        }
        return (min, max);
    }

    /// <summary>
    /// The largest axis distance from centre to the box's sides, one number bounding the view.
    /// </summary>
    public double GroundReach(Vec2 centre, double width, int w, int h)
    {
        var (min, max) = GroundBounds(centre, width, w, h);
        return Math.Max(
            Math.Max(Math.Abs(min.X - centre.X), Math.Abs(max.X - centre.X)),
            Math.Max(Math.Abs(min.Y - centre.Y), Math.Abs(max.Y - centre.Y)));
    }

    /// <summary>
    /// Uses the live pose so a dragged or zoom-anchored world point stays under its pixel.
    /// </summary>
    Vec2 CentreHoldingNow(Vec2 world, double width, int w, int h, Vector2 px) => world - Ground(Vec2.Zero, width, w, h, px);

    /// <summary>
    /// For example, a station of radius 100 frames at 600; a body of radius 800 asks for 3360 and
    /// is capped to 2700.
    /// </summary>
    public static double FrameWidth(FocusTarget t)
    {
        var width = t.Kind switch
        {
            FocusKind.Ship => 160d,
            FocusKind.Station => Math.Clamp(t.Radius * 6d, 160d, 900d),
            FocusKind.Body => Math.Max(300d, t.Radius * 4.2),
            _ => Math.Max(300d, t.Radius * 2.6),
        };
        return Math.Min(FocusMaxWidth, width);
    }

    public static int PickRank(FocusKind k) => k == FocusKind.Structure ? 1 : (int)k;

    /// <summary>
    /// A target counts only if screen returns a spot within max(radius, minPickPx) of the mouse.
    /// The lowest PickRank wins, and ties go to the nearer target. Returns null if none is in
    /// reach.
    /// </summary>
    public static FocusTarget? Pick(IReadOnlyList<FocusTarget> targets, Func<FocusTarget, (Vector2 At, float Radius)?> screen, Vector2 mouse, float minPickPx = 14f)
    {
        FocusTarget? best = null;
        var bestRank = int.MaxValue;
        var bestDist = float.MaxValue;
        foreach (var t in targets)
        {
            if (screen(t) is not { } s) continue;
            var dist = Vector2.Distance(mouse, s.At);
            if (dist > Math.Max(s.Radius, minPickPx)) continue;
            var rank = PickRank(t.Kind);
            if (rank < bestRank || rank == bestRank && dist < bestDist)
            {
                best = t;
                bestRank = rank;
                bestDist = dist;
            }
        }
        return best;
    }

    public double OrbitYaw => Orbiting ? _yaw : 0;
    public double OrbitPitch => Orbiting ? _pitch : FlightTilt;

    /// <summary>
    /// Pitch rises toward 90 as blend rises, while yaw unwinds in step. For example, pitch 60 and
    /// yaw 40 at blend 0.25 give 67.5 and 30.
    /// </summary>
    public (double Pitch, double Yaw) PoseFor(double blend)
    {
        var u = Math.Clamp(blend, 0d, 1d);
        var p = OrbitPitch;
        return (p + (90d - p) * u, OrbitYaw * (1 - u));
    }

    public (double Pitch, double Yaw) PoseAt(double width) => PoseFor(SectorMap.BlendAt(width));

    /// <summary>
    /// A fresh orbit starts from the flight pose and, while attached, pins the pivot on the ship.
    /// Mid-orbit it only ends a return. Goals are matched to the drawn pose so nothing jumps.
    /// </summary>
    public void OrbitBegin(Vec2 ship)
    {
        if (!Orbiting)
        {
            _yaw = 0;
            _pitch = FlightTilt;
            if (!Free)
            {
                _target = ship;
                _offset = Vec2.Zero;
                _targetKey = uint.MaxValue;
            }
        }
        Orbiting = true;
        _returning = false;
        (_yawGoal, _pitchGoal) = (_yaw, _pitch);
    }

    /// <summary>
    /// A drag during a return restarts from the pose reached. For example, 40 px right adds 12° of
    /// yaw goal; pitch stays clamped.
    /// </summary>
    public void OrbitDrag(double dxPixels, double dyPixels, Vec2 ship)
    {
        if (!Orbiting || _returning) OrbitBegin(ship);
        _yawGoal += dxPixels * OrbitYawPerPixel;
        _pitchGoal = Math.Clamp(_pitchGoal + dyPixels * OrbitPitchPerPixel, OrbitMinPitch, Math.Max(90d, FlightTilt));
    }

    public void OrbitSet(double yaw, double pitch, Vec2 ship)
    {
        OrbitBegin(ship);
        _yaw = _yawGoal = yaw;
        _pitch = _pitchGoal = Math.Clamp(pitch, OrbitMinPitch, 90d);
    }

    /// <summary>
    /// Wraps yaw into [-180, 180) so the return turns the short way; 350 becomes -10.
    /// </summary>
    public void OrbitReset()
    {
        if (!Orbiting) return;
        _returning = true;
        _yaw = (_yaw % 360d + 540d) % 360d - 180d;
        _yawGoal = 0;
        _pitchGoal = FlightTilt;
    }

    public void OrbitCancel()
    {
        Orbiting = false;
        _returning = false;
        _yaw = _yawGoal = 0;
        _pitch = _pitchGoal = FlightTilt;
        _offset = Vec2.Zero;
    }

    /// <summary>
    /// Eases frame-rate independently; at dt 0.016, k ≈ 0.15 of the gap per frame. While attached,
    /// the pivot is want, or the ship when returning or no want is given. A new key adds the jump
    /// between pivots to _offset, which decays at PivotEase. A return ends within 0.05° and, when
    /// attached, once the offset is under 0.25.
    /// </summary>
    public void UpdateOrbit(double dt, Vec2? ship, Vec2? want = null, uint wantKey = 0)
    {
        if (!Orbiting) return;
        var k = 1 - Math.Exp(-dt * OrbitEase);
        _yaw += (_yawGoal - _yaw) * k;
        _pitch += (_pitchGoal - _pitch) * k;
        var settled = _returning && Math.Abs(_yaw - _yawGoal) < 0.05 && Math.Abs(_pitch - _pitchGoal) < 0.05;
        if (Free)
        {
            if (settled) OrbitCancel();
            return;
        }

        var pivot = _returning ? ship : want ?? ship;
        var key = _returning || !want.HasValue ? 0u : wantKey;
        if (pivot is { } p)
        {
            if (key != _targetKey) _offset += _target - p;
            _target = p;
            _targetKey = key;
        }
        _offset *= Math.Exp(-dt * PivotEase);
        if (settled && _offset.Length < 0.25) OrbitCancel();
    }

    /// <summary>
    /// Clears only the focus goal; callers drop _zoomTarget themselves.
    /// </summary>
    void Cancel()
    {
        _goal = null;
        _goalWidth = null;
    }

    /// <summary>
    /// Saves a pending wheel target in preference to the width, clamped to the attached range, then
    /// centres on the ship.
    /// </summary>
    public void EnterFree(Vec2 ship, double width)
    {
        if (Free) return;
        AttachedWidth = Math.Clamp(_zoomTarget ?? width, AttachedMinWidth, AttachedMaxWidth);
        Free = true;
        ByZoom = Tracking = false;
        Centre = ship;
        Cancel();
        _zoomTarget = null;
        _held = _dragging = false;
    }

    /// <summary>
    /// Returns the width to draw: unchanged while attached, otherwise AttachedWidth.
    /// </summary>
    public double SnapBack(double width)
    {
        if (!Free) return width;
        OrbitCancel();
        Free = false;
        ByZoom = Tracking = false;
        Cancel();
        _zoomTarget = null;
        _held = _dragging = false;
        return AttachedWidth;
    }

    /// <summary>
    /// While attached and orbiting, a press only starts the orbit's return.
    /// </summary>
    public double Toggle(Vec2 ship, double width)
    {
        if (Free) return SnapBack(width);
        if (Orbiting)
        {
            OrbitReset();
            return width;
        }
        EnterFree(ship, width);
        return width;
    }

    /// <summary>
    /// Steps compound on any pending target. While attached, zooming out from at least 1798.2 past
    /// AttachedMaxWidth, with a ship given and no orbit, starts tracking free-look. While free,
    /// zooming in below AttachedMaxWidth from at least 1798.2 reattaches if tracking or centred
    /// within ReturnTolerance of the ship.
    /// </summary>
    public void Wheel(double width, double steps, Vector2 px, int w, int h, double maxWidth, Vec2? ship = null)
    {
        var current = _zoomTarget ?? width;
        var next = current * Math.Pow(WheelStep, steps);
        Cancel();
        if (!Free)
        {
            if (ship is not { } start || Orbiting || steps >= 0 || next <= AttachedMaxWidth || current < 1798.2)
            {
                _zoomTarget = Math.Clamp(next, AttachedMinWidth, AttachedMaxWidth);
                return;
            }
            EnterFree(start, width);
            ByZoom = Tracking = true;
        }
        else if (ship is { } s && steps > 0 && current >= 1798.2 && next < AttachedMaxWidth
                 && (Tracking || (Centre - s).Length <= width * ReturnTolerance))
        {
            Free = false;
            ByZoom = Tracking = false;
            _held = _dragging = false;
            AttachedWidth = AttachedMaxWidth;
            _zoomTarget = Math.Clamp(next, AttachedMinWidth, AttachedMaxWidth);
            return;
        }

        // Tracking zooms about the screen centre on the ship; otherwise the world point under the
        // cursor is held.
        _zoomTarget = Math.Clamp(next, MinWidth, Math.Max(maxWidth, AttachedMaxWidth));
        if (Tracking)
        {
            _zoomPx = new Vector2(w / 2f, h / 2f);
            _zoomAnchor = Centre;
            return;
        }
        _zoomPx = px;
        _zoomAnchor = Ground(Centre, width, w, h, px);
    }

    /// <summary>
    /// Releasing the button or being attached ends any grab. Once past the threshold, panning
    /// cancels tracking, focus and zoom.
    /// </summary>
    public void Drag(bool held, Vector2 px, double width, int w, int h, float threshold = DragThreshold)
    {
        if (!held || !Free)
        {
            _held = _dragging = false;
            return;
        }
        if (!_held)
        {
            _held = true;
            _pressPx = px;
            _grab = Ground(Centre, width, w, h, px);
        }
        if (!_dragging && Vector2.Distance(px, _pressPx) >= threshold)
        {
            _dragging = true;
            Tracking = false;
            Cancel();
            _zoomTarget = null;
        }
        if (_dragging) Centre = CentreHoldingNow(_grab, width, w, h, px);
    }

    /// <summary>
    /// Moves relative to the view's yaw at 0.6 widths per second; at width 500 and dt 0.1, a unit
    /// dir moves 30.
    /// </summary>
    public void Nudge(Vec2 dir, double width, double dt)
    {
        if (!Free || dir.LengthSquared < 1e-9) return;
        Cancel();
        Tracking = false;
        var yaw = PoseAt(width).Yaw * Math.PI / 180d;
        var turned = new Vec2(dir.X * Math.Cos(yaw) - dir.Y * Math.Sin(yaw), dir.X * Math.Sin(yaw) + dir.Y * Math.Cos(yaw));
        Centre += turned * (width * 0.6 * dt);
    }

    public void PanTo(Vec2 p)
    {
        if (!Free) return;
        Cancel();
        Tracking = false;
        Centre = p;
    }

    public void FocusOn(FocusTarget t)
    {
        if (!Free) return;
        Cancel();
        Tracking = false;
        _zoomTarget = null;
        _goal = t.Position;
        _goalWidth = FrameWidth(t);
    }

    /// <summary>
    /// Orbit survives only without destruction, docking, a system change or the start of a jump.
    /// Free-look also snaps back on any health drop, then sets width and returns true. On the first
    /// call only destruction or docking act.
    /// </summary>
    public bool Observe(ShipEvents now, ref double width)
    {
        var prev = _last;
        _last = now;
        if (Orbiting)
        {
            var keep = !now.Destroyed && !now.Docked
                && (!prev.HasValue || now.SystemId == prev.Value.SystemId && (!now.Jumping || prev.Value.Jumping));
            if (!keep) OrbitCancel();
        }
        if (!Free) return false;

        var snap = now.Destroyed || now.Docked
            || prev.HasValue && (now.Health < prev.Value.Health - 1e-6 || now.SystemId != prev.Value.SystemId || now.Jumping && !prev.Value.Jumping);
        if (!snap) return false;
        width = SnapBack(width);
        return true;
    }

    /// <summary>
    /// While free, a focus goal outranks a wheel target. Both centre and width ease at rate 5.5 and
    /// snap once within max(0.5, 0.2% of width) and about 1% of width.
    /// </summary>
    public void Update(ref double width, double dt, int w, int h, Vec2? ship = null, Vec2? pivot = null, uint pivotKey = 0)
    {
        UpdateOrbit(dt, ship, pivot, pivotKey);
        if (Free && Tracking && ship is { } followed)
            Centre = _zoomAnchor = followed;

        if (!Free)
        {
            if (_zoomTarget is { } attachedTarget)
            {
                width = Ease(width, attachedTarget, dt, out var attachedDone);
                if (attachedDone) _zoomTarget = null;
            }
            return;
        }

        if (_goal is { } goal)
        {
            var k = 1 - Math.Exp(-dt * 5.5);
            Centre += (goal - Centre) * k;
            if (_goalWidth is { } easingWidth)
                width = Math.Exp(Math.Log(width) + (Math.Log(easingWidth) - Math.Log(width)) * k);
            var near = Math.Max(0.5, width * 0.002);
            var widthDone = _goalWidth is not { } checkWidth || Math.Abs(Math.Log(width / checkWidth)) < 0.01;
            if ((goal - Centre).Length < near && widthDone)
            {
                Centre = goal;
                if (_goalWidth is { } finalWidth) width = finalWidth;
                Cancel();
            }
        }
        else if (_zoomTarget is { } freeTarget)
        {
            width = Ease(width, freeTarget, dt, out var freeDone);
            if (freeDone) _zoomTarget = null;
            // Re-solves the centre after each width change to keep the anchor under _zoomPx.
            Centre = Tracking ? _zoomAnchor : CentreHoldingNow(_zoomAnchor, width, w, h, _zoomPx);
        }
    }

    /// <summary>
    /// Eases the log of width at rate 12 per second, so halfway from 100 to 400 is 200, not 250.
    /// Snaps to the target within about 0.2%.
    /// </summary>
    static double Ease(double width, double target, double dt, out bool done)
    {
        var k = 1 - Math.Exp(-dt * 12d);
        var next = Math.Exp(Math.Log(width) + (Math.Log(target) - Math.Log(width)) * k);
        done = Math.Abs(Math.Log(next / target)) < 0.002;
        return done ? target : next;
    }
}
