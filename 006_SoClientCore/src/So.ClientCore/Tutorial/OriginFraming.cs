using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using So.Sim.Fitting;

namespace So.ClientCore.Tutorial;

/// <summary>Where an account starts, told in the words it hears. One file per origin holds the framing.</summary>
/// <param name="Origin"><c>"organic"</c> or <c>"ai"</c>.</param>
/// <param name="Voice">The named speaker for this origin. Empty leaves the lesson's own.</param>
/// <param name="Before">What happened before minute zero, for lesson one.</param>
/// <param name="Lessons">Lesson id to an opening line for the quest.</param>
/// <param name="Steps">Optional origin-specific wording for a step's <c>say</c>: <c>"sim-intro.0"</c> to a line.</param>
/// <param name="World">Optional: the ship, the systems, and the bodies this origin stands in. Unset, every origin sees the sim's defaults.</param>
public sealed record OriginFraming(
    string Origin,
    string Voice,
    string Before,
    Dictionary<string, string> Lessons,
    Dictionary<string, string> Steps = null,
    LessonWorld World = null
)
{
    static readonly JsonSerializerOptions Options = new() { PropertyNameCaseInsensitive = true };   // Case-insensitive so the JSON may write the camel style too.

    /// <summary>Read the framing for <paramref name="origin"/>, or null when it names no origin.</summary>
    public static OriginFraming Load(string folder, string origin)
    {
        // Only these two exact, case-sensitive names are read, so any other origin returns null
        // before the disk is touched.
        if (origin != "ai" && origin != "organic") return null;

        string path = Path.Combine(folder, origin + ".json");
        // A missing file gives null like an unknown origin, while malformed JSON throws from
        // Deserialize.
        return File.Exists(path) ? JsonSerializer.Deserialize<OriginFraming>(File.ReadAllText(path), Options) : null;
    }   // Load

    /// <summary>The framing folder, beside the lessons folder.</summary>
    public static string FolderFor(string lessonsFolder) =>
        Path.Combine(Path.GetDirectoryName(Path.GetFullPath(lessonsFolder)), "framing");

    /// <summary>The opening line for <paramref name="lesson"/>, or null.</summary>
    public string Beat(Lesson lesson) => Lessons.GetValueOrDefault(lesson.Id);

    /// <summary>A step's prompt in this origin's words: what preceded minute zero (lesson one's first step only), then the lesson's beat on the first step, then the step's own line.</summary>
    public string Say(Lesson lesson, int stepIndex, string say)
    {
        // The key joins lesson id and step index, so lesson "sim-intro" step 0 looks up
        // "sim-intro.0". A match replaces the step's own line outright.
        string own = Steps != null && Steps.TryGetValue($"{lesson.Id}.{stepIndex}", out string made) ? made : say;
        string text = ClientText.T(own);

        // The beat prefixes only the first step. On lesson one step 0 the result reads Before,
        // beat, then the line, space-joined.
        if (stepIndex == 0)
        {
            string beat = Beat(lesson);
            // A lesson without a beat keeps the step's line alone.
            if (beat != null) text = ClientText.T(beat) + " " + text;
        }

        // Before frames lesson one only.
        return stepIndex == 0 && lesson.Number == 1 && Before.Length > 0 ? ClientText.T(Before) + " " + text : text;
    }
}   // OriginFraming

/// <summary>An origin's starting ship, systems, and bodies: what a step's <c>look</c> and <c>app</c> names, so the lesson lands on this account's world.</summary>
public sealed record LessonWorld(
    string StarterHull,
    Dictionary<string, string> Systems,
    Dictionary<string, string> Bodies,
    Dictionary<string, string> Sockets = null,
    Dictionary<string, string> Modules = null,
    string Jump = null,
    Dictionary<string, string> Words = null)
{
    /// <summary>The starting ship; the sim's own starter when the framing names none it knows.</summary>
    public HullDef Hull => Hulls.Find(StarterHull) ?? HullDef.Starter;
}   // LessonWorld
