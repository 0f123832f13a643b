using So.Sim;

namespace So.ClientCore;

/// <summary>The client's vocabulary seams, shared with So.Sim's SimText, ONE set
/// for the whole client. <see cref="T"/> maps an English key to its display text;
/// <see cref="Name"/> maps a catalog/server-authored name to its display form.</summary>
public static class ClientText
{
    public static Func<string, string> T
    {
        // Both accessors forward to SimText, so setting one here also replaces the sim's, and the
        // whole client shares one mapping.
        get => SimText.T;
        set => SimText.T = value;
    }

    public static Func<string, string> Name
    {
        get => SimText.Name;
        set => SimText.Name = value;
    }

    /// <summary>Like <see cref="string.Format(string,object?)"/> but through
    /// <see cref="T"/>; formats in the current culture</summary>
    public static string F(string key, params object[] args)
        => string.Format(System.Globalization.CultureInfo.CurrentCulture, T(key), args);
}
