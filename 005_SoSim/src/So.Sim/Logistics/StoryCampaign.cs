using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace So.Sim.Logistics;

/// <summary>One authored step. Not generated: the writer says what the job is and where it leads,
/// and the simulator works out how it plays.</summary>
public sealed record StoryStepDef(
    int Number,
    string Chapter,
    string Title,
    string Text,
    StoryVerb Verb,
    string Place,
    double Quantity,
    double Minutes,
    long Reward,
    string? Alternative = null,
    string? AlternativeTitle = null,
    /// <summary>One line on a faction board for the step's run.</summary>
    string? Target = null,
    /// <summary>The role rules the step plays by. Left empty, the step plays by <see cref="StepRules.None"/>.</summary>
    StepRules? Rules = null,
    /// <summary>Where to go instead, in authored order. Left empty, the single
    /// <see cref="Alternative"/> stands in, if any.</summary>
    IReadOnlyList<StoryAlt>? Alts = null,
    /// <summary>The stretch the ship carries to get there.</summary>
    string? Cargo = null,
    /// <summary>Scenes that belong to the step.</summary>
    IReadOnlyList<StoryScene>? Scenes = null,
    /// <summary>What the clear sets.</summary>
    IReadOnlyList<string>? Grants = null)
{
    /// <summary>What the clear sets. Empty when nothing does, never null.</summary>
    public IReadOnlyList<string> Rewards => Grants ?? Array.Empty<string>();

    /// <summary>The role rules the step plays by. None when the step has none.</summary>
    public StepRules Rule => Rules ?? StepRules.None;

    /// <summary>Where to go instead, in the order the choice reads. Empty when the step has none.</summary>
    public IReadOnlyList<StoryAlt> Alternatives =>
        Alts ?? (Alternative is null ? Array.Empty<StoryAlt>()
            : new[] { new StoryAlt(Alternative, AlternativeTitle ?? Title) });

    /// <summary>How this step ends, counting the one it began with, so a step with no alternatives
    /// ends one way.</summary>
    public int Endings => 1 + Alternatives.Count;

    /// <summary>One ending as a step of its own: the title and the place are the ending's. The verb,
    /// the quantity and the reward are the ending's own when it names one, else the step's. An ending
    /// that names a verb keeps neither the step's target nor its cargo unless it names its own.
    /// Branch 0, or one out of range, is the step itself.</summary>
    public StoryStepDef Ending(int branch)
    {
        // Branches count from 1 because 0 is the step itself. Anything outside
        // 1..Alternatives.Count returns the step unchanged rather than throwing. With two
        // alternatives, branches 1 and 2 read Alternatives[0] and [1], and 3 or -1 return this.
        if (branch <= 0 || branch > Alternatives.Count) return this;
        // The index is offset by one to skip the step's own ending.
        var a = Alternatives[branch - 1];
        // The copy keeps the step's Number, Chapter, Text, Minutes, Rules, Scenes, Grants and
        // alternatives. So the ending still reports the same Endings and Places. The ending's
        // Cost, Flag, Scene, Standing, Grants and NeedsFlag are never copied onto it. A named verb
        // drops the inherited Target and Cargo, which belong to the step's own run; the ending's
        // own Target or Cargo still wins. With no verb named, both fall back to the step's.
        return this with
        {
            Title = a.Title,
            Place = a.Place,
            Verb = a.Verb ?? Verb,
            Quantity = a.Quantity ?? Quantity,
            Reward = a.Reward ?? Reward,
            Target = a.Target ?? (a.Verb.HasValue ? null : Target),
            Cargo = a.Cargo ?? (a.Verb.HasValue ? null : Cargo),
        };
    }

    /// <summary>Every place the step can name, its own and each ending's, so the map
    /// draws each.</summary>
    public IEnumerable<string> Places => new[] { Place }.Concat(Alternatives.Select(a => a.Place));
}

/// <summary>One way off a step. A choice between two is two of these, in the order they are read;
/// everything it does apart from where to go is what that way of finishing leaves behind.</summary>
public sealed record StoryAlt(
    /// <summary>Where the ending takes the step.</summary>
    string Place,

    /// <summary>The ending's headline.</summary>
    string Title,

    /// <summary>A second way to run the step. Left empty, the step's own verb runs.</summary>
    StoryVerb? Verb = null,
    double? Quantity = null,
    long? Reward = null,
    /// <summary>One line on a faction board for this way's run, like the step's own.</summary>
    string? Target = null,
    /// <summary>What the way costs before it starts.</summary>
    long Cost = 0,
    /// <summary>A flag this way sets when run through.</summary>
    string? Flag = null,
    /// <summary>A scene this way opens with.</summary>
    string? Scene = null,
    /// <summary>Reputation this way changes, by faction.</summary>
    IReadOnlyList<StandingDelta>? Standing = null,
    /// <summary>What the ending leaves aboard.</summary>
    string? Cargo = null,
    /// <summary>What the ending sets.</summary>
    IReadOnlyList<string>? Grants = null,
    /// <summary>A flag that must be set before this ending is offered.</summary>
    string? NeedsFlag = null);

/// <summary>Reputation one way of finishing a job leaves behind, by faction key.</summary>
public sealed record StandingDelta(string Faction, double Points);
