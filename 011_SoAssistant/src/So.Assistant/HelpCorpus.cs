using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace So.Assistant;

/// <summary>One piece of built-in game help: a topic with its answer.</summary>
public sealed record HelpEntry(string Id, string Title,
    IReadOnlyList<string> Keywords, IReadOnlyList<string> Body, string Action);

/// <summary>
/// Game questions answered from curated text instead of from the model. A corpus of
/// hand-written topics is certain, and its action line can open the right window on its own.
/// </summary>
public sealed class HelpCorpus
{
    private readonly List<HelpEntry> _entries;
    /// <summary>Per-entry term frequencies: title and keywords weigh three times the body.</summary>
    private readonly List<Dictionary<string, int>> _terms = new();
    private readonly List<int> _lengths = new();
    private readonly Dictionary<string, int> _docFreq = new(StringComparer.Ordinal);
    private readonly double _avgLength;
    /// <summary>A floor in BM25 units, not a percentage of the best topic.</summary>
    public const double MinScore = 1.0;

    public IReadOnlyList<HelpEntry> Entries => _entries;

    /// <summary>Indexes the entries for BM25 ranking.</summary>
    public HelpCorpus(IEnumerable<HelpEntry> entries)
    {
        _entries = entries.ToList();
        foreach (var entry in _entries)
        {
            var tf = new Dictionary<string, int>(StringComparer.Ordinal);
            void Add(string text, int weight)
            {
                foreach (var term in Terms(text))
                    tf[term] = tf.GetValueOrDefault(term) + weight;
            }
            Add(entry.Title, 3);
            foreach (var keyword in entry.Keywords) Add(keyword, 3);
            foreach (var body in entry.Body) Add(KeyToken.Replace(body, " "), 1);
            _terms.Add(tf);
            // Length is the weighted term count, so title and keyword terms also count three times
            // toward length.
            _lengths.Add(tf.Values.Sum());
            // df counts entries, once per entry however often the term occurs in it.
            foreach (var term in tf.Keys) _docFreq[term] = _docFreq.GetValueOrDefault(term) + 1;
        }
        // An empty corpus would make Average throw. 1 keeps the division defined.
        _avgLength = _lengths.Count == 0 ? 1 : _lengths.Average();
    }

    public HelpEntry? Find(string id) => _entries.FirstOrDefault(e => e.Id == id);

    public static readonly So.Catalog.CatalogPart<HelpCorpus> Part =
        new("help", s => Load(s.Files));
    public static HelpCorpus Default => So.Catalog.CatalogSet.Current.Get(Part);

    public static HelpCorpus LoadEmbedded() => Load(So.Catalog.CatalogSet.Current.Files);

    private static HelpCorpus Load(So.Catalog.CatalogFiles files)
    {
        // A set without this file makes Bytes throw FileNotFoundException.
        using var stream = files.Open("help_en.json");
        using var doc = System.Text.Json.JsonDocument.Parse(stream);
        var entries = new List<HelpEntry>();
        foreach (var e in doc.RootElement.GetProperty("entries").EnumerateArray())
            entries.Add(new HelpEntry(
                e.GetProperty("id").GetString()!,
                e.GetProperty("title").GetString()!,
                e.GetProperty("keywords").EnumerateArray().Select(k => k.GetString()!).ToList(),
                e.GetProperty("body").EnumerateArray().Select(k => k.GetString()!).ToList(),
                e.TryGetProperty("action", out var a) ? a.GetString() ?? "" : ""));
        return new HelpCorpus(entries);
    }

    // Tokenisation uses the shared text normaliser, including its stem fold. The stop list
    // keeps the common words out so the score weighs the ones that actually separate the topics.
    private static readonly HashSet<string> Stop = new() {
        "how", "do", "does", "did", "i", "you", "a", "an", "the", "to", "is", "are",
        "what", "whats", "why", "when", "who", "can", "my", "me", "of", "in", "on",
        "at", "for", "and", "or", "it", "this", "that", "with", "be", "get", "make",
        "use", "there", "any", "some", "about", "tell", "explain", "help", "please",
        "should", "will", "would", "could", "your", "from", "out", "up", "go", "work",
        "works" };

    /// <summary>Body lines contain key tokens like {keys:Alt}; they are blanked before
    /// indexing so they do not count as content.</summary>
    private static readonly Regex KeyToken = new(@"\{keys?:\w+\}", RegexOptions.Compiled);

    private static IEnumerable<string> Terms(string text) =>
        TextNorm.Tokens(text).Where(t => !Stop.Contains(t)).Select(TextNorm.Stem);

    public IReadOnlyList<(HelpEntry entry, double score)> Search(string question, int top = 3)
    {
        // Distinct stops a repeated question word from adding its score twice.
        var qterms = Terms(question).Distinct().ToList();
        var n = _entries.Count;
        var scores = new List<(HelpEntry e, double s, int i)>();
        for (var i = 0; i < n; i++)
        {
            double s = 0;
            foreach (var t in qterms)
            {
                if (!_terms[i].TryGetValue(t, out var f)) continue;
                // Any term in an entry's tf was also counted in _docFreq, so this lookup cannot
                // miss.
                var df = _docFreq[t];
                // The 1 + inside the log keeps idf positive even for a term in every entry: n =
                // 10, df = 10 gives log(1 + 0.5/10.5) ≈ 0.047.
                var idf = Math.Log(1 + (n - df + 0.5) / (df + 0.5));
                // BM25 with k1 = 1.2 and b = 0.75, where 2.2 is k1 + 1. Example: f = 3 at average
                // length gives 3 × 2.2 / (3 + 1.2) ≈ 1.57 times idf.
                s += idf * f * 2.2 / (f + 1.2 * (0.25 + 0.75 * _lengths[i] / _avgLength));
            }
            // Entries scoring zero are dropped, so Search may return fewer than top, or none.
            if (s > 0) scores.Add((_entries[i], s, i));
        }
        // Equal scores fall back to corpus order, so results do not vary between runs.
        return scores.OrderByDescending(s => s.s).ThenBy(s => s.i)
            .Take(top).Select(s => (s.e, s.s)).ToList();
    }

    public Plan Answer(string question)
    {
        var hits = Search(question);
        // MinScore is absolute: a corpus whose best match is weak still answers "none".
        if (hits.Count == 0 || hits[0].score < MinScore)
            return new Plan(new Contracts.AssistantReply
            {
                Kind = Contracts.AssistantReplyKind.Help, Title = Strings.CreateLine("title.help"),
                Lines = [Strings.CreateLine("help.none")], Signature = "help:none",
            });

        // One topic is the norm; a second is attached only when it scored close
        // to the first, so an unrelated question still gets exactly one guide.
        var picked = hits.Where(h => h.score >= hits[0].score * 0.6).Take(2).Select(h => h.entry).ToList();
        // picked[0] is always the top hit, since it meets its own 60% bar. With a top of 5.0, a
        // second topic needs at least 3.0.
        return new Plan(new Contracts.AssistantReply
        {
            Kind = Contracts.AssistantReplyKind.Help, Title = Strings.CreateLine("title.help"),
            HelpIds = picked.Select(e => e.Id).ToArray(),
            ClientAction = picked[0].Action,
            Risk = Contracts.AssistantRisk.Advise, Signature = "help:" + picked[0].Id,
        });
    }
}
