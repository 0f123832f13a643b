using System;
using System.Collections.Generic;
using So.Catalog;

namespace So.Sim.Logistics;

/// what a line shows you, and asks.
///
/// `NeedsFlag` narrows a line to one reading of the world. a scene
/// without it belongs to the line at every turn; a scene with it
/// belongs to the line only while that flag is set, and the engine
/// reads the right one. one line, several readings — the year
/// Sunstream's books go dry and the year they do not are not two
/// stories, they are one story with a war in its middle.
public sealed record StoryScene(
    [property: Field, HelpMatrix] string Text,
    [property: Field, HelpMatrix] string NeedsFlag = null
);

/// one story that belongs to a person — plot and character.
///
/// the line is what a story *is*, not how it is shown. where it is
/// shown — through a person, a noticeboard, a paper someone picked up
/// off the ground — is a separate question, and `Who` names
/// which one, so "a beggar asks you for three sheep" is not capable
/// of being screen text.
///
/// steps are in order. the engine never guesses what comes next.
public sealed record StoryLineDef(
    [property: Field, HelpMatrix] string Id,
    [property: Field, HelpMatrix] string Name,
    [property: Field, HelpMatrix] string People,
    [property: Field, HelpMatrix] StoryWho Who,
    [property: Field, HelpMatrix] int Tier,
    [property: Field, HelpMatrix] So.Sim.Social.StandingLevel MinLevel,
    [property: Field, HelpMatrix] bool Watchline,
    [property: Field, HelpMatrix] TimeSpan Gap,
    [property: Field, HelpMatrix] IReadOnlyList<StoryStepDef> Steps,
    [property: Field, HelpMatrix] string Reward = null,
    [property: Field, HelpMatrix] bool NeedsWorkingLanguage = false,
    [property: Field, HelpMatrix] bool Hooked = false,
    // which road the watchline puts you on.
    // meaningless for a flag watcher.
    [property: Field, HelpMatrix] StoryRoad Road = StoryRoad.Combat,
    // above zero makes it a flag watcher.
    [property: Field, HelpMatrix] int OpensAfterPapers = 0,
    // the formations a notional watcher may be to have stood here.
    [property: Field, HelpMatrix] IReadOnlyList<string> Patterns = null,
    // how long the world waits before this whole story happens again.
    //
    // zero is the default and the honest one: a story is a thing that
    // happened once, and once it is done it is never a noticeboard again.
    // a story written to be the same *thing* every week — the scream in the
    // same cellar, the disappearance in the same lane — is not a story with
    // a second edition coming out, it is a natural law in a tilted hat.
    [property: Field, HelpMatrix] TimeSpan Repeat = default,
    // takes the last step's *place* as well as its words. that is the
    // single meaning of the flag, and a story should not set it and then
    // decorate it back to the start.
    [property: Field, HelpMatrix] bool AfterChain = false
)
{
    /// <summary>
    /// only a strictly positive gap repeats, so the default of zero and any negative span both
    /// leave the story as a thing that happens once. a Repeat of seven days repeats; zero or minus
    /// one day does not.
    /// </summary>
    public bool Repeats => Repeat > TimeSpan.Zero;
    /// <summary>
    /// a negative count reads the same as zero, a story that is not a flag watcher. IsRoad hangs on
    /// this test: a watchline with OpensAfterPapers of 0 is a road, while the same line with 2 is
    /// not, whatever its Road says.
    /// </summary>
    public bool IsFlag => OpensAfterPapers > 0;

    /// a road. a flag is not somewhere you stand — it is the same to
    /// everybody, which is the entire distinction the game is built on.
    public bool IsRoad => Watchline && !IsFlag;
}
