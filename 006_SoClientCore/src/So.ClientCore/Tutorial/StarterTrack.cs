using System.Text.Json;

namespace So.ClientCore.Tutorial;

/// <summary>The starter track (starter_track.json beside guidance.json): the mentor's topics, each
/// said once when the state it listens for holds.</summary>
public sealed class StarterTrack
{
    static readonly JsonSerializerOptions Options = new() { PropertyNameCaseInsensitive = true };

    private readonly IReadOnlyList<TrackTopic> _topics;

    public StarterTrack(IReadOnlyList<TrackTopic> topics) => _topics = topics;

    public static readonly StarterTrack Empty = new(Array.Empty<TrackTopic>());

    private sealed record TrackFile(TrackTopic[]? Topics);

    /// <summary>Read the track; a file that is absent or unreadable is the empty track.</summary>
    public static StarterTrack Load(string file)
    {
        try
        {
            if (!File.Exists(file)) return Empty;
            var read = JsonSerializer.Deserialize<TrackFile>(File.ReadAllText(file), Options);
            return read?.Topics is { Length: > 0 } topics ? new StarterTrack(topics) : Empty;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { return Empty; }
    }

    /// <summary>Whether a topic is one of this track's.</summary>
    public bool Has(string topic) => _topics.Any(t => t.Topic == topic);

    /// <summary>The first topic not yet seen whose topic before it is seen and whose state holds:
    /// "world" at any time, any other <c>when</c> while the facts name it; one with a port tile only
    /// while docked.</summary>
    public TrackTopic? Pick(IReadOnlySet<string> facts, IReadOnlySet<string> seen, bool docked) =>
        _topics.FirstOrDefault(t => !seen.Contains(t.Topic)
            && (t.After is null || _topics.Where(a => a.Id == t.After).All(a => seen.Contains(a.Topic)))
            && (t.When == "world" || facts.Contains(t.When))
            && (t.Tile is null || docked));
}
