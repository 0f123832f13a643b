using System.Linq;
using So.Sim.Crew;

namespace So.Sim.Logistics;

/// <summary>
/// One hand of the crew a line names: who they are, and what that name does aboard.
/// </summary>
public readonly record struct StoryCrew(string Name, string Role);

/// <summary>
/// Fills a line's text: real names where the line asked for someone addressable, and
/// the ship in the pilot's hand.
/// <para>
/// Tokens have the shape <c>{who}</c> or <c>{who:arg}</c> - no conditionals, no nesting,
/// no loops. <c>{ship}</c> is the ship's name, or "your ship" without one. <c>{crew}</c>
/// is the first of the line's crew in its seeded order, <c>{crew:3}</c> the third, and
/// <c>{crew:pilot}</c> the first hand with that role. <c>{roster}</c> and
/// <c>{roster:3}</c> are names made from the seed, none of them worn by the crew.
/// Any other token is looked up in the values by its own name. A token that is none
/// of these, or that asks for something the line never gave, is left in the text:
/// missing information shows, it is never guessed.
/// </para>
/// </summary>
public static class StoryText
{
    private const ulong CrewRosterSlot = 2119650;
    private const ulong CrewPickSlot = 37316;

    /// <summary>The highest crew or roster index a token may ask for.</summary>
    public const int MaxRoster = 24;

    /// <summary>
    /// How a line and an account become one line's seed: the same pair always gives the
    /// same seed.
    /// </summary>
    public static ulong SeedFor(string lineId, System.Guid account)
        => SplitMix.Mix(StoryVerbs.Seed(lineId), StoryVerbs.Seed(account.ToString("N")), 0);

    public static string Fill(string text, System.Collections.Generic.IReadOnlyList<StoryCrew> crew, ulong seed,
        string? shipName = null, string people = "sol",
        System.Collections.Generic.IReadOnlyDictionary<string, string>? values = null)
    {
        // With no opening brace there is no token, so the text comes back as the same string,
        // unscanned.
        if (text.IndexOf('{') < 0) return text;

        var order = Order(crew, seed);
        // Every raw crew name is taken from the start, so no roster name can ever match a crew
        // member's name.
        var taken = new System.Collections.Generic.HashSet<string>(crew.Select(c => c.Name), System.StringComparer.Ordinal);
        // Remembers each roster index once drawn, so a repeated {roster:3} in one text gives the
        // same name both times.
        var roster = new System.Collections.Generic.Dictionary<int, string>();
        var b = new System.Text.StringBuilder(text.Length + 32);

        // One pass, left to right, token handling in one place. The unknown ones are
        // copied through untouched.
        int p = 0;
        while (p < text.Length)
        {
            int open = text.IndexOf('{', p);
            if (open < 0) { b.Append(text, p, text.Length - p); break; }
            int close = text.IndexOf('}', open + 1);
            // A '{' with no closing '}' after it is not a token; the rest of the text is copied as
            // it stands.
            if (close < 0) { b.Append(text, p, text.Length - p); break; }
            b.Append(text, p, open - p);
            string token = text[(open + 1)..close];
            // An unresolved token is copied back with its braces, so it stays visible in the
            // output.
            b.Append(ResolveToken(token) ?? text.Substring(open, close - open + 1));
            p = close + 1;
        }
        return b.ToString();

        string? ResolveToken(string token)
        {
            string who, arg; int colon = token.IndexOf(':');
            if (colon < 0) { who = token; arg = ""; }
            else { who = token[..colon]; arg = token[(colon + 1)..]; }

            switch (who)
            {
                case "ship":
                    // {ship:x} is no known form and stays in the text.
                    if (arg.Length != 0) return null;
                    return string.IsNullOrWhiteSpace(shipName) ? "your ship" : shipName;
                case "crew":
                    if (arg.Length == 0) return Hand(1);
                    // A number outside 1..MaxRoster is not a spot; it falls through to the role
                    // check and, failing that, stays in the text.
                    if (int.TryParse(arg, out int n) && n >= 1 && n <= MaxRoster) return Hand(n);
                    // Role, not a spot: {crew:pilot} is the crew's pilot however the order
                    // fell. With no hand wearing it, the first hand answers.
                    return CrewRoles.Is(arg) ? order.FirstOrDefault(m => m.Role == arg).Name ?? Hand(1) : null;
                case "roster":
                    if (arg.Length == 0) return Person(1);
                    return int.TryParse(arg, out int r) && r >= 1 && r <= MaxRoster ? Person(r) : null;
            }
            // Values answer only bare tokens; {hub:x} is left as written.
            return arg.Length == 0 && values is not null && values.TryGetValue(who, out var v) ? v : null;
        }

        string? Hand(int n)
        {
            // A spot past the crew borrows a roster name from above MaxRoster, so it cannot clash
            // with {roster:1..24}: with two hands, {crew:3} draws Person(27).
            if (n < 1 || n > order.Count) return Person(MaxRoster + n); // never guessed, never blank
            return order[n - 1].Name;
        }

        string? Person(int n)
        {
            if (roster.TryGetValue(n, out var known)) return known;
            // Salts are tried in order until a name is free. Because taken grows as tokens
            // resolve, the name an index gets can depend on the tokens before it.
            for (ulong salt = 0; ; salt++)
            {
                var name = CrewNames.Make(people, SplitMix.Mix(seed, CrewRosterSlot + (ulong)n, salt));
                if (taken.Add(name)) return roster[n] = name; // claim a name nobody else here wears
            }
        }
    }

    /// <summary>
    /// The crew in a line's own order: named hands only, each name once, shuffled by the
    /// seed, ties broken by name.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<StoryCrew> Order(System.Collections.Generic.IReadOnlyList<StoryCrew> crew, ulong seed)
        => crew.Where(c => !string.IsNullOrWhiteSpace(c.Name))
            .DistinctBy(c => c.Name)
            .OrderBy(c => SplitMix.Mix(seed, StoryVerbs.Seed(c.Name), 0))
            .ThenBy(c => c.Name, System.StringComparer.Ordinal)
            .ToList();

    /// <summary>
    /// The curly tokens in a text that neither the fill itself nor <see cref="LineTokens"/>
    /// knows, in the order they appear.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<string> UnknownTokens(string text)
    {
        var unknown = new System.Collections.Generic.List<string>();
        // Every allowed line token maps to its own bare name, so it loses its braces. Crew and
        // roster tokens resolve against an empty crew, so the only braces left belong to unknown
        // tokens.
        var filled = Fill(text, System.Array.Empty<StoryCrew>(), 1, null, "sol", LineTokens.ToDictionary(t => t, t => t));
        int open = filled.IndexOf('{');
        while (open >= 0)
        {
            int close = filled.IndexOf('}', open + 1);
            // An unclosed '{' is not reported; the scan moves on to the next one.
            if (close > 0) unknown.Add(filled.Substring(open, close - open + 1));
            open = filled.IndexOf('{', open + 1);
        }
        return unknown;
    }

    /// <summary>
    /// Up to <paramref name="count"/> distinct names made from the seed, none of them in
    /// <paramref name="exclude"/>. Gives up after 64 draws per name asked for.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<string> Roster(ulong seed, int count, string people = "sol", System.Collections.Generic.IEnumerable<string>? exclude = null)
    {
        var taken = new System.Collections.Generic.HashSet<string>(exclude ?? System.Array.Empty<string>(), System.StringComparer.Ordinal);
        var names = new System.Collections.Generic.List<string>(count);
        // At most 64 draws per name asked for, counted in long so a large count cannot overflow.
        // If draws run out, fewer than count names come back.
        for (ulong salt = 0; names.Count < count && salt < (ulong)(count * 64L); salt++)
        { var n = CrewNames.Make(people, SplitMix.Mix(seed, CrewRosterSlot, salt)); if (taken.Add(n)) names.Add(n); }
        return names;
    }

    /// <summary>
    /// One of several variants, chosen by the seed: which one-liner, which song. The same
    /// seed always picks the same entry.
    /// </summary>
    public static T Pick<T>(System.Collections.Generic.IReadOnlyList<T> roster, ulong seed)
        => roster[(int)(SplitMix.Mix(seed, CrewPickSlot, 0) % (ulong)roster.Count)];

    /// <summary>
    /// The tokens a line's text is allowed to use beyond the fill's own. The fill leaves a
    /// <c>{...}</c> it does not recognise verbatim, so this list is what tells a misspelt
    /// token from a known one - see <see cref="UnknownTokens"/>.
    /// </summary>
    public static readonly System.Collections.Generic.IReadOnlyList<string> LineTokens =
        ["hauler",
         "colony", "guest", "hub", "wreck", "notes", "vault", "stock",
         "navy", "office",
         "home",
         "survivor1", "survivor2", "survivor3", "lien", "outpost", "relay", "table",
         "chairs", "rota", "warden", "engineer", "keeper",
         "listener", "cook", "youngest", "lost1", "lost2",
         "gone",
         "keeper2", "named", "cell", "cellsystem", "drop",
         "moot", "buyer", "given", "firstport", "lastport", "jobs",
         "herd", "kill1", "kill2", "kill3", "port",
         "dead", "moved", "voice", "seam", "lost3", "lost4", "lost5", "lost6",
         "said1", "said2", "said3", "days",
         "hulk", "coldstore", "receipt", "stamp", "aboard", "acted", "carried", "left",
         "beacon1", "beacon2", "beacon3", "fourth", "cross",
         "bellport", "beacons", "garden", "nextvault", "ring", "guestship", "day",
         "firstplace", "ago", "due",
         "pocket", "archive", "fleet", "oldname", "hunter", "buoy", "hall", "field",
         "bonfire", "tally", "warlord", "fort", "power", "count", "freighter", "people", "other",
         "People", "Other"];
}
