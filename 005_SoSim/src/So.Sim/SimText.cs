namespace So.Sim;

/// <summary>Localization and identity-safe display names.
///
/// <see cref="F"/> formats for humans through the installed localizer
/// (identity passthrough until installed) — never call it inside identity
/// payloads. <see cref="Name"/> is the identity gate: it must stay the
/// identity function.</summary>
public static class SimText
{
    /// <summary>Human-facing formatter. Display-only — never in identity
    /// payloads.</summary>
    public static string F(string key, params object[] args)
        => string.Format(System.Globalization.CultureInfo.CurrentCulture, T(key), args);
    /// <summary>
    /// F runs the key through T before formatting, and T is the identity until replaced. Translated
    /// strings need placeholders matching the args passed.
    /// </summary>
    public static Func<string, string> T { get; set; } = static s => s;

    /// <summary>The identity-gated name formatter — keep it the identity.</summary>
    public static Func<string, string> Name { get; set; } = static s => s;
}
