using System.Text.RegularExpressions;
using So.Sim;
using So.Sim.World;

namespace So.ClientCore.Tutorial;

/// <summary>
/// One lesson, read as any origin's.
///
/// Every lesson is authored against this galaxy's world, its star and its planet. It does
/// not have to be. The lesson asks "has a drop been claimed?" and the galaxy answers yes or
/// no; the lesson never hears Sol. So a track built for one system is a track for them all,
/// and the only sentences that are wrong are the ones that name what they stand beside.
///
/// Adapting it is saying three things in the origin's own tongue: where the system is, what
/// its star and its body are called, and which body the lesson points at. Everything else -
/// the vocabulary, the field, the fleet and the wreck - stays in the owner's words, because
/// they describe that same circle set anywhere.
/// </summary>
public static class OriginLessons
{
    /// <summary>The canonical system, found by name whatever list it came from.</summary>
    public static StarSystem? SystemNamed(Galaxy galaxy, string name) => galaxy.FindByName(name)
        ?? galaxy.Origins.Select(r => r.Named(name)).FirstOrDefault(s => s is not null);

    /// <summary>
    /// Returns the lesson as given when it names no system or the origin maps none. Throws
    /// InvalidDataException when either system or the anchor body cannot be found. The input lesson
    /// is never changed; a new record is built with "with".
    /// </summary>
    public static Lesson Adapt(Lesson lesson, LessonWorld world, Galaxy galaxy)
    {
        if (lesson.System is not { } tag || !world.Systems.TryGetValue(tag, out var target))
        {
            return lesson;                        // none named, or an origin that keeps
        }                                         // its own name: nothing to say

        var from = SystemNamed(galaxy, tag)
            ?? throw new InvalidDataException($"Lesson {lesson.Id}: no system '{tag}'.");
        var to = SystemNamed(galaxy, target)
            ?? throw new InvalidDataException($"Lesson {lesson.Id}: the origin's world has no system '{target}'.");

        // d is how far the anchor moved between the systems. An anchor at (100, 0) here and (400,
        // 300) there gives d = (300, 300), so a start at (120, 10) becomes (420, 310).
        var anchor = AnchorOf(lesson, from, world);
        // AnchorOf only returns names of this system's bodies, so First finds one.
        var anchorAt = from.SimBodies().First(b => b.Name == anchor).Position;
        var toAnchor = to.SimBodies().Where(b => b.Name == (world.Bodies.GetValueOrDefault(anchor, anchor)))
            .Select(b => (Vec2?)b.Position).FirstOrDefault()
            ?? throw new InvalidDataException($"Lesson {lesson.Id}: '{target}' has no body '{world.Bodies.GetValueOrDefault(anchor, anchor)}'.");
        var d = toAnchor - anchorAt;

        // Every canonical name a lesson can say, mapped to its word in this system's
        // tongue. Where a name is given twice, the first pairing wins.
        var words = world.Bodies
            .Concat(world.Words ?? new Dictionary<string, string>())
            .Append(new KeyValuePair<string, string>(tag, target))
            .GroupBy(kv => kv.Key)
            .ToDictionary(g => g.Key, g => g.First().Value, StringComparer.Ordinal);

        // Whole words only, longest first, so naming the Sun cannot catch the Sun out of
        // "Sunflower" and a planet is not rewritten inside a longer one.
        var pattern = new Regex("\\b(" + string.Join("|",
            words.Keys.OrderByDescending(k => k.Length).Select(Regex.Escape)) + ")\\b");
        // Every match is one of the dictionary's own keys, and the system tag is always among
        // them, so the alternation is never empty and the lookup cannot miss.
        string Word(string s) => pattern.Replace(s, m => words[m.Value]);

        // What step/wait said, where its body has one: the anchor itself (that IS the
        // destination), a pocket of it by name, a module by name, or a place that knows
        // nothing of this world - which is itself, as before.
        string? Body(string? n) => n is null ? null : world.Bodies.GetValueOrDefault(n, n);
        string? Target(string kind, string? target)
        {
            if (target is null)
            {
                // A jump step with no destination named goes to the origin's jump system.
                return kind is "galaxy_plotted" or "arrived" ? world.Jump : null;
            }
            // Only a target with exactly one '=' is treated as socket=module. Either side without
            // a mapping, or with null maps, stays as written, and an empty module stays empty.
            if (kind == "fitted" && target.Split('=') is [var socket, var module])
            {
                return $"{world.Sockets?.GetValueOrDefault(socket, socket) ?? socket}=" +
                    $"{(module.Length > 0 ? world.Modules?.GetValueOrDefault(module, module) ?? module : "")}";
            }
            // Any other target goes through the body names. One that is not a body passes
            // unchanged.
            return world.Bodies.GetValueOrDefault(target, target);
        }

        // The answer is discovered by hauling them out of a field or a wreck wherever this
        // galaxy actually put them; the stock here is only a head start.
        StockDef At(StockDef s) => s with { At = Body(s.At) };
        FleetDef FleetAt(FleetDef s) => s with { At = Body(s.At) };

        var result = lesson with
        {
            System = to.Name,
            Summary = lesson.Summary is { } s ? Word(s) : null,
            Start = lesson.Start is { } p ? p with { X = p.X + d.X, Y = p.Y + d.Y } : null,
            // A field on one of the system's belts goes to the same belt there; any
            // other field moves with the anchor.
            Field = lesson.Field is { } f ? FieldIn(f, from, to, d) : null,
            Storage = lesson.Storage?.Select(At).ToArray(),
            Fleet = lesson.Fleet?.Select(FleetAt).ToArray(),
            // This is what makes the lesson read in the right tongue. Without it a
            // Dagon-born world's tutorial instructs them to boost "from Earth" and ack
            // "Earth arrived" while the game says "from Saturn" and arrives at Ouranos -
            // honest state, wrong words, which is the whole point missed.
            Steps = lesson.Steps.Select(s => s with
            {
                Say = Word(s.Say),
                Wait = s.Wait with { Target = Target(s.Wait.Kind, s.Wait.Target) },
                Spawn = s.Spawn?.Select(x => x with { X = x.X + d.X, Y = x.Y + d.Y }).ToArray(),
                Marker = s.Marker is { } m
                    // A marker on a body moves with it.
                    ? m.Target is { } mt
                        ? m with { Target = Body(mt) }
                        : m with { X = m.X + d.X, Y = m.Y + d.Y }
                    : null,
            }).ToArray(),
        };
        return result;
    }

    private static FieldDef FieldIn(FieldDef f, StarSystem from, StarSystem to, Vec2 d)
    {
        // A field within 1 unit of a belt centre here goes to the belt with the same index there.
        // Only indices both systems have are tried.
        for (var b = 0; b < from.Belts.Count && b < to.Belts.Count; b++)
        {
            if ((from.Belts[b].Centre - new Vec2(f.X, f.Y)).Length < 1)
            {
                return f with { X = to.Belts[b].Centre.X, Y = to.Belts[b].Centre.Y };
            }
        }
        return f with { X = f.X + d.X, Y = f.Y + d.Y };    // on no belt: it moves
    }                                                     // with the anchor

    /// <summary>
    /// The body a lesson keeps pointing at.
    ///
    /// A circle joins its system where the player is, so it has to go where the lesson is
    /// - and that is at the planet it was written beside. Two lessons earn it without
    /// saying so: the field's orbit is a time measured around a star, and naming a body or
    /// setting down a marker means that body has to be on the map. So of every body the
    /// lesson names, the first one it names is the one it lives by.
    ///
    /// Earth when the lesson does not name one - the tutorial is about Earth's restarted
    /// circles. A system that does not carry Earth falls back to its first body.
    /// </summary>
    private static string AnchorOf(Lesson lesson, StarSystem system, LessonWorld world)
    {
        // The first body named by a marker, a wait target, storage or the fleet (in that order)
        // counts only if this system has it and the world maps it.
        var names = system.SimBodies().Select(b => b.Name).ToHashSet(StringComparer.Ordinal);
        var said = lesson.Steps.SelectMany(s => new[] { s.Marker?.Target, s.Wait.Target })
            .Concat(lesson.Storage?.Select(s => s.At) ?? Array.Empty<string?>())
            .Concat(lesson.Fleet?.Select(f => f.At) ?? Array.Empty<string?>())
            .FirstOrDefault(n => n is not null && names.Contains(n) && world.Bodies.ContainsKey(n));
        // names.First() throws on a system with no bodies.
        return said ?? (names.Contains("Earth") ? "Earth" : names.First());
    }
}
