using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace So.Sim.Encounters;

/// <summary>The one place encounter prose is assembled (event-depth.md, "Presentation").
/// Text is assembled here, never assigned: a line belongs to the event that speaks it
/// (<see cref="EncounterLine.Speaker"/>).</summary>
public static class EncounterText
{
    /// <summary>The phrase for an unnamed group of speakers: <c>{0}</c> is the group's name
    /// after its leading <c>@</c>.</summary>
    public const string UnnamedPeople = "the speakers of {0}";

    /// <summary>Render an event's text.
    ///
    /// <para>Each <c>{token}</c> is filled once: an outcome's credits and cargo from its own
    /// lines, everything else from the recipe's variables, translated through
    /// <paramref name="content"/> where the token is prose. A brace that names no resolution
    /// is not a placeholder and is left as written.</para>
    ///
    /// <para><paramref name="goodName"/> is a layer over the base, not a rewrite of it.
    /// Without it the token fills with the catalogue key itself.</para></summary>
    public static string Fill(string text, IReadOnlyDictionary<string, string> vars,
        IReadOnlyList<EncounterLine>? lines = null, Func<string, string>? goodName = null,
        Func<string, string>? content = null)
    {
        var q = new Resolver(content, vars, goodName, lines);

        // Text without any opening brace is returned as the same instance, with nothing built.
        if (text.IndexOf('{') < 0) return text;
        return FillOnce(text, q.Key, lines, goodName);
    }

    /// <summary>
    /// Also serves the nested fill of `who`, whose lookup resolves only `people`; there credits,
    /// good and t still fill, and every other token stays as written.
    /// </summary>
    static string FillOnce(string text, Func<string, string?> lookup,
        IReadOnlyList<EncounterLine>? lines, Func<string, string>? goodName)
    {
        // Repeated here because the nested fill from Resolver.Key enters without passing through
        // Fill.
        if (text.IndexOf('{') < 0) return text;

        // Credits and cargo are read off the outcome's own lines.
        var credits = lines?.FirstOrDefault(l => l.Kind == EncounterLineKind.Credits);
        // Only the first Credits line and the first Cargo line count. With no lines, or none of a
        // kind, their tokens fill with an empty string and vanish.
        var cargo = lines?.FirstOrDefault(l => l.Kind == EncounterLineKind.Cargo);

        var b = new StringBuilder(text.Length + 16);
        for (var i = 0; i < text.Length; i++)
        {
            // An opening brace with no closing brace after it is copied as a plain character. The
            // key runs to the first closing brace, so "{a{b}" reads the key "a{b".
            var close = text[i] == '{' ? text.IndexOf('}', i + 1) : -1;
            if (close < 0)
            {
                b.Append(text[i]);
                continue;
            }

            // Amounts below are shown without sign, so credits of -1500 read "1,500" and the
            // wording must carry the direction.
            var key = text[(i + 1)..close];
            // Ours first: an outcome's credits and cargo. Then the recipe's own variables.
            string? token = key switch
            {
                "credits" => credits is null
                    ? ""
                    : Math.Abs(credits.Amount).ToString("N0", CultureInfo.InvariantCulture),
                // Without catalogue vocabulary `good` fills with the item id itself.
                "good" => cargo is null ? "" : goodName?.Invoke(cargo.Item) ?? cargo.Item,
                // `t` is the cargo amount itself.
                "t" => cargo is null
                    ? ""
                    : Math.Abs(cargo.Amount).ToString("0.#", CultureInfo.InvariantCulture),
                _ => lookup(key),
            };
            // Null keeps the whole braced span, braces included; an empty string erases it.
            b.Append(token ?? text[i..(close + 1)]);
            // Resume after the closing brace, so a filled value is never rescanned and braces
            // inside it stay literal.
            i = close;
        }
        return b.ToString();
    }

    /// <summary>Resolves a recipe variable into prose in the language <c>content</c>
    /// translates to; without it, English stands.</summary>
    /// <param name="content">The language's own translation of a base string, or null
    /// for English.</param>
    /// <param name="vars">The recipe's variables.</param>
    /// <param name="goodName">Catalogue vocabulary for a good's own name; see
    /// <see cref="Fill"/>.</param>
    /// <param name="lines">The outcome's lines, for a nested fill.</param>
    sealed class Resolver(
        Func<string, string>? content,
        IReadOnlyDictionary<string, string> vars,
        Func<string, string>? goodName,
        IReadOnlyList<EncounterLine>? lines)
    {
        string Translate(string english) => content?.Invoke(english) ?? english;

        /// <summary>The names the event speaks as. A name starting with <c>@</c> is an
        /// unnamed group and is read through <see cref="UnnamedPeople"/>.</summary>
        public string? People()
        {
            if (vars.GetValueOrDefault("people") is not { } people) return null;
            if (!people.StartsWith('@')) return vars.GetValueOrDefault("people");
            // The name goes in after translating, so a translation must keep "{0}"; "@crew" reads
            // "the speakers of crew" in English.
            return Translate(UnnamedPeople).Replace("{0}", people[1..]);
        }

        /// <summary>Resolve one token's key; a key that resolves to nothing is left
        /// as written by the caller.</summary>
        public string? Key(string key) => key switch
            {
                // Known words are rendered in their own wording.
                _ when LocalWords.Is(key) => vars.GetValueOrDefault(key) is { } value
                    ? LocalWords.Render(key, value, Translate, goodName) : null,
                "people" => People(),
                "kind" or "star" or "region" or "keepsake" =>
                    vars.GetValueOrDefault(key) is { } word ? Translate(word) : null,
                // `who` is prose of its own, which may name the people in turn.
                "who" => vars.GetValueOrDefault("who") is { } who
                    ? FillOnce(Translate(who), k => k == "people" ? People() : null, lines, goodName)
                    : null,
                _ when key.StartsWith("voice.", StringComparison.Ordinal) =>
                    VoicePacks.Line(vars.GetValueOrDefault("voice"), key[6..]) is { } line
                        ? Translate(line) : null,
                _ => vars.GetValueOrDefault(key),
            };
    }
}
