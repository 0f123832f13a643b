namespace So.UI;

/// <summary>
/// Double-tapping thrust latches cruise (§8.4.6). Two presses within Window latch it on; any press
/// while it is on drops it again. Stopping, cancelling or losing permission drops the latch.
/// </summary>
public sealed class ThrustCruise
{
    public const double Window = 0.2;

    /// <summary>
    /// Negative infinity means no pending tap. now minus it is infinite and never falls within
    /// Window.
    /// </summary>
    private double _lastTap = double.NegativeInfinity;

    public bool On { get; private set; }

    /// <summary>
    /// `enabled` drops a latch when cruise is no longer allowed, and clears any pending tap so a stale
    /// tap cannot re-latch once it is allowed again. `stop` and `cancel` drop a latch without starting
    /// a new run.
    /// </summary>
    public bool Update(bool enabled, bool thrustPressed, bool stop, bool cancel, double now)
    {
        if (!enabled || stop || cancel)
        {
            // A stop or cancel while off keeps a pending tap. Only disabling, or dropping an
            // active latch, clears it.
            if (On || !enabled) { _lastTap = double.NegativeInfinity; }
            On = false;
            return false;
        }

        if (!thrustPressed) { return On; }

        // A second press only counts inside the window. Done or cancelled, the tap is one-shot.
        if (On)
        {
            On = false;
            _lastTap = double.NegativeInfinity;
        }
        else if (now - _lastTap <= Window)
        {
            On = true;
            _lastTap = double.NegativeInfinity;
        }
        else
        {
            // A first tap, or one too late, starts a new window.
            _lastTap = now;
        }

        return On;
    }
}
