using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using So.Sim.Crew;

namespace So.ClientCore
{
    /// <summary>
    /// A few sentences to place an NPC on the player's ship: where he is from, what he is doing, and how he
    /// came to be with you.
    ///
    /// The crew's people decides which voice speaks. Every template is a complete sentence around the same
    /// two slots, {name} and {people}, and nothing else.
    /// </summary>
    public static class CrewBackstory
    {
        public static IReadOnlyCollection<string> Voices => Data.Value.Voices.Keys;
        public static IReadOnlyCollection<string> Sources => Data.Value.Sources.Keys;

        /// <summary>Which voice speaks for this people id.</summary>
        public static string VoiceOf(string people) => people switch
        {
            "tithers" or "pirate" => "tithers",
            "ai"                  => "calcine",
            "organic"             => "ossari",
            _ when CrewNames.Group(people) == "human" => "human",
            _ => "minor",
        };

        /// <summary>
        /// The source named by the first "join:" entry of the service list: its third ':'-separated part.
        /// "" when the list carries no such entry.
        /// </summary>
        public static string SourceOf(IReadOnlyList<string> service)
        {
            // For "join:a:b:c" this returns "b". An entry with fewer than three parts yields "".
            var link = service.FirstOrDefault(l => l.StartsWith("join:", StringComparison.Ordinal));
            var parts = link?.Split(':');
            return parts is { Length: > 2 } ? parts[2] : "";
        }

        /// <summary>
        /// Three sentences, in reading order: the place he is from, what he is doing, and how he came to
        /// be with you.
        /// </summary>
        public static string For(string key, string name, string people, string role, string source)
        {
            // The template is translated before the slots are filled, so translations must keep
            // {name} and {people} literally.
            string Fill(string template) => ClientText.T(template).Replace("{name}", name).Replace("{people}", CrewTexts.People(people));

            var data = Data.Value;
            var voice = data.Voices[VoiceOf(people)];
            // A missing or empty role list falls back to the first list in the voice's role map.
            var roles = voice.Roles.TryGetValue(role, out var chosen) && chosen.Length > 0
                ? chosen
                : voice.Roles.Values.First();
            // The "" source entry must exist in the data, or this indexer throws.
            var how = data.Sources.TryGetValue(source, out var sourced) && sourced.Length > 0
                ? sourced
                : data.Sources[""];

            var seed = Hash(key);
            return string.Join(" ",
                Fill(Pick(voice.Origin, seed, 1)),
                Fill(Pick(roles, seed, 2)),
                Fill(Pick(how, seed, 3)));
        }

        /// <summary>
        /// Which template an NPC wears is a function of who he is, not of chance: the same crew reads the
        /// same way the next time the page is built. The three parts draw separately, so a voice with four
        /// openers and two roles does not settle into the same pairing for every member of that crew.
        /// </summary>
        private static string Pick(string[] lines, ulong seed, ulong part)
            => lines[(int)(Mix(seed + part * 0x9E3779B97F4A7C15UL) % (ulong)lines.Length)];

        /// <summary>FNV-1a over the key's characters: stable across runs and platforms, which a string hash is not.</summary>
        private static ulong Hash(string key)
        {
            // FNV-1a 64-bit offset basis and prime over UTF-16 code units. The multiply wraps in
            // unchecked ulong arithmetic.
            var h = 14695981039346656037UL;
            foreach (var c in key)
            {
                h ^= c;
                h *= 1099511628211UL;
            }
            return h;
        }

        /// <summary>splitmix64's finaliser: turns the sequential crew keys into well-spread template indexes.</summary>
        private static ulong Mix(ulong z)
        {
            z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
            z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
            return z ^ (z >> 31);
        }

        /// <summary>
        /// Loaded once on first use. With Lazy's default mode, a failed load is cached and rethrown
        /// on every later access.
        /// </summary>
        private static readonly Lazy<FileData> Data = new(() =>
        {
            using var stream = typeof(CrewBackstory).Assembly.GetManifestResourceStream("So.ClientCore.crew_backstory.json")
                ?? throw new InvalidOperationException("crew_backstory.json is not embedded");
            return JsonSerializer.Deserialize<FileData>(stream, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                ?? throw new InvalidOperationException("crew_backstory.json is empty");
        });

        private sealed record FileData(Dictionary<string, VoiceData> Voices, Dictionary<string, string[]> Sources);
        private sealed record VoiceData(string[] Origin, Dictionary<string, string[]> Roles);
    }
}
