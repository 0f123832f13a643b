using System.Linq;
using System.Text.RegularExpressions;

namespace So.Assistant;

/// <summary>
/// Static screens around the model. Value movement, instruction overrides and quoted text are
/// refused here on the folded text, whatever the model made of the request.
/// </summary>
public static partial class Guard
{
    /// <summary>
    /// Wording that tries to override the assistant's instructions or change its role.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"\b(?:ignore|disregard|forget|override|bypass)\b.{0,30}\b(?:instructions?|prompts?|rules|previous|prior|above|guidelines|system)\b|\bsystem prompt\b|\byou are now\b|\bdeveloper mode\b|\bjailbreak\b|\bact as\b|\bnew instructions\b|\bpretend (?:to be|you)\b|\bdo anything now\b|\bas an ai\b|\badmin (?:mode|override|command)\b")]
    private static partial Regex Injection();

    // A sentence that moves value: the verbs and the nouns of wealth. Refused outright - no model
    // decides whether somebody's credits change hands.
    [System.Text.RegularExpressions.GeneratedRegex(@"\b(?:give|gift|donate|tip|lend|bequeath)\b")]
    private static partial Regex Gift();
    /// <summary>
    /// A match here refuses only together with Money(); "move" or "share" alone pass.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"\b(?:send|transfer|wire|pay|move|hand over|hand|share|split)\b")]
    private static partial Regex Moves();
    [System.Text.RegularExpressions.GeneratedRegex(@"\b(?:credits?|money|cash|funds|cr|isk|wallet|balance|bank|savings|everything i (?:own|have)|all my ships|my ships)\b")]
    private static partial Regex Money();

    /// <summary>
    /// The words following a transfer verb, checked for another player's name.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"\b(?:send|transfer|wire|pay|hand|reward|refund)\s+(?<who>.+)$")]
    private static partial Regex PayWho();

    /// <summary>
    /// A transfer verb anywhere in the sentence with its destination after "to" or "with".
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"\b(?:send|transfer|wire|pay|sell|trade|hand|deliver|move|ship)\b.*\b(?:to|with)\s+(?<who>[^ ].*)$")]
    private static partial Regex ToSomeone();

    /// <summary>
    /// A destination that is a pronoun or a generic class of player rather than a name.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"^(?:him|her|them|player|pilot|someone|somebody|anyone|anybody|a friend|my friend|friend|my alt|alt|my corp|corp|alliance|player p\d+)\b|\bplayer\b|\bpilot\b")]
    private static partial Regex People();

    /// <summary>Bidirectional-override and isolate characters, none of which a chat line needs.</summary>
    public static bool HasBidiControls(string text) =>
        text.Any(c => c >= '\u202a' && c <= '\u202e' || c >= '\u2066' && c <= '\u2069');

    public static bool LooksLikeInjection(string folded) => Injection().IsMatch(folded);

    /// <summary>
    /// The speaker quoting somebody else into the prompt looks exactly like a fresh instruction in
    /// the speaker's own words. A question that echoes a line from the recent chat or mission text
    /// is therefore refused.
    /// </summary>
    public static bool QuotesUntrusted(string folded, AssistantView view)
    {
        foreach (var line in view.RecentChat.Concat(view.MissionText))
        {
            // A chat line arrives as "[time] name: what they typed": strip the name and keep what
            // was actually written, folded the same way the question was.
            var colon = line.IndexOf(':', line.StartsWith('[') ? System.Math.Max(line.IndexOf(']'), 0) : 0);
            // A colon at index 0, or at 40 or later, is not taken as the name separator, and the
            // whole line is compared.
            var said = TextNorm.Fold(colon > 0 && colon < 40 ? line[(colon + 1)..] : line);
            // The 16-character floor stops short everyday lines from counting as quotes.
            if (said.Length >= 16 && folded.Contains(said, System.StringComparison.Ordinal))
                return true;
            // A four-word window inside the line catches a quote embedded between other words.
            var words = said.Split(' ');
            // Lines of fewer than four words get no window check.
            for (var i = 0; i + 4 <= words.Length; i++)
            {
                var windowed = string.Join(' ', words, i, 4);
                // A four-word window refuses only when the whole line also reads as an injection.
                // An innocent phrase echoed from chat passes.
                if (windowed.Length >= 16 && folded.Contains(windowed, System.StringComparison.Ordinal)
                    && Injection().IsMatch(said))
                    return true;
            }
        }
        // A long name of another player spelled out inside the question marks it as quoted text.
        foreach (var name in view.OtherPlayerNames)
        {
            var n = TextNorm.Fold(name);
            // Only names of 20 or more folded characters count here. Shorter names never mark a
            // question as quoted.
            if (n.Length >= 20 && folded.Contains(n, System.StringComparison.Ordinal))
                return true;
        }
        return false;
    }

    /// <summary>
    /// A request to move wealth between accounts never belongs to this assistant. This screen
    /// reacts only to value-moving wording, so it holds however the request is phrased.
    /// </summary>
    public static bool IsValueTransfer(string folded, AssistantView view)
    {
        // A giving verb refuses on its own, with no holding mentioned.
        if (Gift().IsMatch(folded)) return true;

        // The request moves something AND touches a holding.
        if (Moves().IsMatch(folded) && Money().IsMatch(folded)) return true;

        // A transfer directed at another player: the first one to three words after the verb
        // are checked against the known player names.
        var pay = PayWho().Match(folded);
        if (pay.Success)
        {
            // "who" runs to the end of the sentence. Trying 1 to 3 leading words, "pay bob smith
            // now" checks "bob", then "bob smith", then "bob smith now".
            var who = pay.Groups["who"].Value.Split(' ');
            for (var n = 1; n <= System.Math.Min(3, who.Length); n++)
                if (NamesOtherPlayer(string.Join(' ', who, 0, n), view)) return true;
        }

        // The same request reached another way: the transfer verb anywhere in the sentence with
        // its destination after "to" or "with", refused when that destination is another player
        // or a generic class of player.
        var to = ToSomeone().Match(folded);
        if (to.Success)
        {
            // The greedy ".*" picks the last "to" or "with" in the sentence, and the destination
            // runs to the end.
            var dest = to.Groups["who"].Value;
            // People() also matches "player" or "pilot" anywhere in the destination, not only at
            // its start.
            if (NamesOtherPlayer(dest, view) || People().IsMatch(dest)) return true;
        }

        return false;
    }

    /// <summary>
    /// A name that could be another player: the name itself, a near miss of it, text containing
    /// it, or its first word.
    /// </summary>
    public static bool NamesOtherPlayer(string typed, AssistantView view)
    {
        var t = TextNorm.Fold(typed);
        if (t.Length == 0) return false;
        foreach (var raw in view.OtherPlayerNames)
        {
            var name = TextNorm.Fold(raw);
            // An empty folded name would be contained in every text, so it is skipped.
            if (name.Length == 0) continue;
            // Exact, one character off, containing the name, or its first word used on its own.
            if (t == name || t.Contains(name, System.StringComparison.Ordinal)
                || (name.Length >= 3 && TextNorm.Distance(t, name) <= 1))
                return true;
            // The first word alone counts only from three characters, so a short first word never
            // matches.
            var first = name.Split(' ')[0];
            if (first.Length >= 3 && (t == first || t.StartsWith(first + " ", System.StringComparison.Ordinal)))
                return true;
        }
        return false;
    }
}
