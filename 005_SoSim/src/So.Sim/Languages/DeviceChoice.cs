namespace So.Sim.Languages;

/// <summary>
/// What the voice speaks over — the single decision Reach hearing and the §17.3
/// SET_SPEECH tool both read, so a reported rate and a heard slab can never name
/// different carriers: the device with the greatest points, ties to the modality's
/// character form (the mic — the register that gets NAMED), then the registry order
/// (GetOwned is ordered by key, so a character OUTSIDE Gear — such_and_such, a
/// Showcase debris spawn — never jumps a case tie).
/// </summary>
public static class DeviceChoice
{
    /// <summary>The carrier, or null when nothing in the set can speak this modality —
    /// and the registry key's name point leg in points.</summary>
    public static (TranslatorDevice Device, double Points)? Best(IEnumerable<TranslatorDevice> devices,
        Modality m, Func<string, double> calibrationLp)
    {
        (TranslatorDevice d, double pts)? best = null;
        foreach (var device in devices)
        {
            var cap = device.CapFor(m);
            if (cap <= 0.0) continue;
            // Points never exceed the capacity: cap 3 with calibration points 5 gives 3.
            var pts = Math.Min(cap, Comprehension.Points(calibrationLp(device.Key)));
            // A device replaces the leader only if it scores more than 1e-9 higher, or ties within
            // 1e-9 as a character form against a non-character. Any other tie keeps the earlier
            // device.
            if (best == null || pts > best.Value.pts + 1e-9
                || (Math.Abs(pts - best.Value.pts) <= 1e-9 && device.Character && !best.Value.d.Character))
                best = (device, pts);
        }
        // Null when the sequence is empty or no device has positive capacity.
        return best;
    }
}
