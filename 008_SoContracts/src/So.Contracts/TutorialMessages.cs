/*
 * Checks the form of lesson ids and separates guide ids from lessons by an ordinal prefix test.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace So.Contracts;

public static class TutorialRules
{
    public const int MaxLessons = 128;
    public const int MaxLessonId = 48;

    public const string GuidePrefix = "guide_";

    /// <summary>
    /// Accepts 1 to 48 characters of lowercase ASCII letters, digits or underscores. For example,
    /// "guide_intro" passes, while "Guide" fails on its capital letter.
    /// </summary>
    public static bool ValidLessonId(string? id) =>
        id is { Length: > 0 and <= MaxLessonId } &&
        id.All(c => c is >= 'a' and <= 'z' or >= '0' and <= '9' or '_');

    public static bool IsGuide(string id) => id.StartsWith(GuidePrefix, StringComparison.Ordinal);

    /// <summary>
    /// Filters lazily and keeps only ids without the "guide_" prefix.
    /// </summary>
    public static IEnumerable<string> Lessons(IEnumerable<string> ids) => ids.Where(id => !IsGuide(id));
}
