using System;
using System.Collections.Generic;
using System.Text.Json;

namespace So.Sim.Logistics;

/// <summary>
/// A ship that arrives, as the scene data itself. It sits at a bearing and either holds still
/// to be intercepted (<see cref="To"/>) or keeps moving along <see cref="Facing"/>.
/// <see cref="Reach"/> says how far it watches and <see cref="Arc"/> how wide.
/// </summary>
public sealed record EscapeSpawn(string Name, EscapeThing Kind, string Label, double Along, double Across)
{
    /// <summary>Which way it presents — an angle off the nose; zero puts it dead ahead.</summary>
    public double Facing { get; init; }

    /// <summary>How fast it is already moving, in metres a second.</summary>
    public double Speed { get; init; }

    /// <summary>A follower holds a roughly constant offset and velocity against the player.</summary>
    public bool Follow { get; init; }

    /// <summary>Where it holds still to be met, or none.</summary>
    public (double Along, double Across)? To { get; init; }

    /// <summary>How far it watches; zero means it does not watch.</summary>
    public double Reach { get; init; }

    /// <summary>How wide <see cref="Reach"/> is.</summary>
    public double Arc { get; init; }

    /// <summary>A wider lens used until the player is that close; zero has one lens.</summary>
    public double Sweep { get; init; }

    /// <summary>Whether it draws on the player.</summary>
    public bool Hostile { get; init; }

    /// <summary>The ship's hull; empty when none is named.</summary>
    public string Hull { get; init; } = "";

    /// <summary>The faction as the world's faction graph sees it.</summary>
    public string Faction { get; init; } = "sol";

    /// <summary>How far behind it resets once the forward lens has gone — for one being followed.</summary>
    public double ResetBehind { get; init; }

    /// <summary>Whether it watches at all — true when it has a reach.</summary>
    public bool Watches => Reach > 0;
}

/// <summary>
/// One scene of the escape, as data: the frame it plays in, how the ship begins, and the ordered steps of its arc.
/// </summary>
public sealed record EscapeScenarioDef(string Id, EscapeFrame Frame, EscapeStart Start,
    IReadOnlyList<EscapeStepDef> Steps);

/// <summary>
/// How a scene begins, in the frame it plays in: docked or not, where the ship sits, which way it faces and how fast it moves.
/// </summary>
public sealed record EscapeStart(bool Docked, double Along = 0, double Across = 0, double Facing = 0,
    double Speed = 0);

/// <summary>
/// One step of a scene's arc. It waits on one check; it may bring ships in and mark itself onto
/// the sector chart. A step that meets <see cref="Fail"/> ends the run instead of advancing.
/// </summary>
public sealed record EscapeStepDef(string Id, EscapeCheck Wait)
{
    /// <summary>The ships that arrive with this step; none means the step is one the crew moves through.</summary>
    public IReadOnlyList<EscapeSpawn> Spawns { get; init; } = Array.Empty<EscapeSpawn>();

    /// <summary>The sector chart's id for what this step names, or empty.</summary>
    public string Marker { get; init; } = "";

    /// <summary>A check that fails the scene instead of advancing it, or none.</summary>
    public EscapeCheck? Fail { get; init; }

    /// <summary>A card the player continues past, rather than the engine advancing behind it.</summary>
    public bool Card => Wait.Goal == EscapeGoal.Continue;
}

/// <summary>How a step is met.</summary>
public sealed record EscapeCheck(EscapeGoal Goal, double Value = 0, string Target = "", double SpeedBelow = 0);
