using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace So.ClientCore.Bot;

/// <summary>
/// The words of a QA finding: the signature it is filed under and the report text.
/// One bug seen twice has one signature: numbers in the message (a frame rate, a
/// position, a count) do not make it another bug.
/// </summary>
public static class QaText
{
    public static string SignatureOf(QaDetector detector, string window, QaSituation situation, string message)
    {
        var key = $"{detector}|{window}|{situation.Key}|{Regex.Replace(message, "[0-9]+([.,][0-9]+)?", "#")}";
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key))).ToLowerInvariant();
    }

    /// <summary>The first eight characters: enough to tell findings apart in a file name or a log line.</summary>
    public static string ShortId(string signature) => signature.Length <= 8 ? signature : signature[..8];

    /// <summary>The report text for the host, cut at 3900 characters like the agent's.</summary>
    public static string Describe(QaFinding f, int seen)
    {
        var sit = f.Situation;
        var sb = new StringBuilder();
        sb.Append("[Bot QA] ").Append(f.Category).Append(": ").Append(f.Message).Append('\n');
        sb.Append("Window: ").Append(f.Window.Length > 0 ? f.Window : "-").Append('\n');
        sb.Append("Situation: ").Append(sit.Docked ? "docked" : "in flight");
        if (sit.Port.Length > 0) sb.Append(" at ").Append(sit.Port);
        if (sit.System.Length > 0) sb.Append(", system ").Append(sit.System);
        sb.Append(", task ").Append(sit.Task);
        if (sit.Doing.Length > 0) sb.Append(", ").Append(sit.Doing);
        sb.Append('\n');
        if (f.Details.Length > 0) sb.Append("Details: ").Append(f.Details).Append('\n');
        if (seen > 1) sb.Append("Seen ").Append(seen).Append(" times\n");
        sb.Append("Signature: ").Append(ShortId(f.Signature)).Append(" (detector ").Append(f.Detector).Append(')');
        var text = sb.ToString();
        return text.Length <= 3900 ? text : text[..3900];
    }
}
