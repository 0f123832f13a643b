namespace So.ClientCore;

/// <summary>
/// The law-space warning line is spelled out for the first entries, then only
/// its short form shows. Counted per run.
/// </summary>
public sealed class LawSpaceLine
{
    /// <summary>Entries after this count show the line's short form, not its words</summary>
    public const int Spelled = 3;

    private bool _wasRed;

    /// <summary>How many times this client has entered red law space this run</summary>
    public int Shown { get; private set; }

    /// <summary>What the line shows THIS frame: nothing (null) outside red law
    /// space, spelled (true) for the first entries, short (false) after; counts
    /// each new ENTRY, where this frame just became red in law space.
    /// <paramref name="red"/> is the blast panel's own red: the same predicate,
    /// this frame, no second calculation.</summary>
    public bool? Frame(bool red, bool lawSpace)
    {
        var now = red && lawSpace;
        // Only the frame that turns red counts. Staying red counts once, and leaving and coming
        // back counts again.
        if (now && !_wasRed) Shown++;
        _wasRed = now;
        if (!now) return null;
        // With Spelled at 3, entries one to three are spelled out and the fourth shows the short
        // form.
        return Shown <= Spelled;
    }
}
