using System.Text.Json.Nodes;
using So.UI;

namespace So.Client;

/// <summary>The radar's range policy: auto tracks the viewport — the default —
///  and manual is a number the scroll wheel owns until auto comes back.</summary>
internal sealed class RadarZoom
{
    public bool Auto { get; private set; } = true;
    public double Range { get; private set; } = 2000;
    public const double Min = 500, Step = 1.5;

    /// <summary>The auto range: 2.5 times the viewport width, clamped to 1000..8000. A manual range
    ///  is clamped between Min and the detection range.</summary>
    public static double Follow(double viewWidth) => Math.Clamp(viewWidth * 2.5, 1000, 8000);
    /// <summary>
    /// Math.Max keeps the upper bound at least Min, so a detection range below 500 yields 500
    /// instead of Math.Clamp throwing.
    /// </summary>
    public double Inner(double viewWidth, double detection)
        => Auto ? Follow(viewWidth) : Math.Clamp(Range, Min, Math.Max(Min, detection));

    /// <summary>Zoom by a number of steps. Any zoom leaves auto, starting from the range that was
    ///  showing.</summary>
    public void Zoom(int steps, double viewWidth, double detection)
    {
        if (steps == 0) return;
        double inner = Inner(viewWidth, detection);
        // Positive steps zoom in: one step from 2000 gives 2000 / 1.5 ≈ 1333.
        Range = Math.Clamp(inner * Math.Pow(Step, -steps), Min, Math.Max(Min, detection));
        Auto = false;
    }

    public void Reset() => Auto = true;
}
