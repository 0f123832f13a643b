using System.Collections.Generic;
using So.Sim.Logistics;

namespace So.ClientCore.Tutorial;

/// <summary>The guide's voice — one line at the moment it is wanted, then silence (Game Design.md §5 "the guide is cheap and lazy").
/// The first hop's hand-holding walked everyone through every control in order; things this build teaches on their own (the chat, the map...)
/// nag instead. So the guide now speaks only where a player would otherwise be *stuck* — needs called over and over, a body reached but not
/// the job — and the verb the player is being shown (<see cref="GuideInput.Step"/>) pins its specific control for as long as it lasts,
/// above the stuck-buckets. What is taught (lessons, order, substitutes) stays in Data tables; this is how it is told (architecture §14:
/// tutorial state machine UI-only, transient — a closed panel just stops speaking).</summary>
public sealed record GuideHint(string Topic, string Beat, string Text, string? Tile = null, string? Show = null)
{
    /// <summary>The guide line's own id, for the audio layer — the same scheme every other Dialogue line uses
    /// (<see cref="Tutorial.LineId"/>), so the speaking(bank/clip) table covers these without knowing the guide exists.</summary>
    public string LineId => Guidance.LineId(Beat);
}

/// <summary>What the guide may listen to on one frame — the player's own facts only (Game Design.md §5), so this is a pure function of
/// state the client already has and lives in ClientCore beside the prompt text.</summary>
public readonly record struct GuideInput(
    bool Enabled, bool Ready, double Now,
    uint SystemId, bool Flying, uint DockedBody,
    JobGoal? Goal, IntroVerb? Step,
    // Judgement from facts, not guesses (Game Design.md §1 "the world can also be right where a script said otherwise"): the distance the
    // world itself measures from the ship to the needed spot, whether to have gone past it, and the speed that says how slowly it is being
    // done. All optional — a frame with none of it (no route, no buoy, no observer built) grades nothing that needs it, and the line it does
    // give is used as it always was.
    double? GoalDistance = null, bool OverGoal = false, double Speed = 0,
    // What the other gear says (Facts* in Data — substitutes.yml), as raw fact tokens exactly as the world says them: `Ready` folds over the
    // buddy's radio, the galaxy map and the skill window (the manual), and a panel being open in the way of the hand prompt nags to close what
    // stays in the way (a window under a tile guides nobody). Absent (Sample, and every hand-built test) is not "over" and no window open.
    bool GalaxyOpen = false, bool JumpClear = false, bool JumpCharging = false, bool PanelOpen = false,
    // What the crafting dialog says is around the bench: does an unqueued ON this one exists that the craft could use — the screen's own list
    // (Concepts.md "Content binds to others'"), so CraftTile never points at a tile with nothing on it (a deed checked, never only read off a
    // shelf). Default true (absent — Sample, tests — is not "nothing there": the first hint stands), the same give-the-benefit reading as the
    // neighbours above.
    bool CraftingTile = true,
    // What the ship's autopilot says (memory aae3: the observer's autopilot — Autopilot.cs — is the mouse pointer's `as direct`): whether the
    // ship is flying a planned route, so Autopilot's line names the two things the manual says (set it a route, keep the map open) instead of
    // the stick in controls.yml. Default true (absent — Sample and every hand-built test — reads as flying a route).
    bool Routed = true,
    // And the speech layer's own fact gate (memory db83 — one source of `when` vocabulary): the SAME token set the dialog conductor tests a
    // condition against, so a hint gated `@flagged:arrived_at` or `@at-orbit` is told exactly when that test says it holds, not by a private
    // repeat of the same test. Absent (Sample, and every hand-built test) is no facts at all — a hint naming one simply never fires.
    IReadOnlySet<string>? Facts = null);
