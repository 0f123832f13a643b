using System;
using System.Collections.Generic;
using System.Linq;
using So.Contracts;
using So.Sim.Logistics;

namespace So.ClientCore;

/// <summary>
/// Where a job needs the ship, as a status row's destination: a system,
/// and either a body, a site in the system, or the system's belt.
/// </summary>
public readonly record struct JobGoal(
    string JobId,
    uint System,
    uint Body,
    // A site in the system instead of a body.
    double SiteX,
    double SiteY,
    bool Site,
    // A belt goal has no body — the ship rides to the field.
    bool Belt,
    // The job is ready: the goal is where it is handed in.
    bool HandIn,
    // The target's name, or empty when the goal is not the target.
    string TargetName)
{
    /// <summary>True when the mission is pointing somewhere at all.</summary>
    public bool HasPlace => Body != 0 || Site || Belt;
}

public static class JobWaypoints
{
    /// <summary>The goal a job needs the ship to go to, or null when it
    /// has none.</summary>
    public static JobGoal? For(JobInfo j)
    {
        // A ready job is handed in where Sim says it is ready.
        if (j.Ready && j.Kind is not (JobKindCode.Tow or JobKindCode.Escape))
            return new JobGoal(j.Id, j.ReadyAtSystem, j.ReadyAtBody, 0, 0,
                false, false, true, j.ReadyAtBody == j.TargetBody
                                    && j.ReadyAtSystem == j.TargetSystem ? j.TargetName : "");
        // A story line step reads its own verb.
        if (StoryLines.Parse(j.Id) is (var line, var number, _))
        {
            // An unknown story line falls through to the rules below.
            var def = StoryLines.Find(line);
            if (def != null)
            {
                var step = def.Steps.FirstOrDefault(s => s.Number == number);
                // A step number the line lacks still points at the target planet.
                if (step == null) return Planet(j);
                // While bit 32 of Stage is clear, the goal is the issuer's body rather than the
                // target.
                if (step.Verb == StoryVerb.Arrive && (j.Stage & 32) == 0)
                    return new JobGoal(j.Id, j.IssuerSystem, j.IssuerBody,
                        0, 0, false, false, false, ""); // not at the handshake's gate yet
                // && binds tighter than ||: Visit is always marked, while Craft, Deliver and
                // Collect are marked only once a site is synced.
                if (step.Verb == StoryVerb.Visit
                    || step.Verb is StoryVerb.Craft or StoryVerb.Deliver or StoryVerb.Collect && HasSite(j))
                    return Marked(j);
                return Planet(j);
            }
        }
        // An escape follows its current step's spawn; the @rock marker
        // points at the belt.
        if (j.Kind == JobKindCode.Escape)
        {
            var wakeUp = EscapeQuest.Find(j.Item);
            // Grade is the step index. An out-of-range index or a card step has no place.
            if (wakeUp == null || j.Grade < 0 || j.Grade >= wakeUp.Steps.Count
                || wakeUp.Steps[j.Grade].Card)
                return null;
            var st = wakeUp.Steps[j.Grade];
            if (st.Marker == "@rock")
                return new JobGoal(j.Id, j.TargetSystem, 0, 0, 0, false, true, false, j.TargetName);
            if (j.SiteX == 0 && j.SiteY == 0) return null; // not synced yet
            // The label comes from the spawn the marker names, else the target's name.
            var label = st.Spawns.FirstOrDefault(s => s.Name == st.Marker)?.Label ?? j.TargetName;
            return new JobGoal(j.Id, j.TargetSystem, 0, j.SiteX, j.SiteY, true, false, false, label);
        }
        if (j.Item.StartsWith("celebrity.", StringComparison.Ordinal))
            return Planet(j);
        // A paid hand posted by a player has no place of its own.
        if (j.Kind == JobKindCode.Commission && j.Poster.Length > 0 &&
            j.ContractKind == PlayerContractKindCode.HireWork)
            return null;
        // A chained expedition routes to its current leg.
        if (j.Kind == JobKindCode.ExpeditionLeg
            && JobBoards.ExpeditionLegs(j.Item) is { Length: > 0 } legs)
        {
            // The epsilon keeps a float just under a whole number on the right leg: 1.9999999999
            // gives leg 2. Past the end it clamps, so progress 5 with three legs gives leg 2.
            var leg = Math.Clamp((int)Math.Floor(j.Progress + 1e-9), 0, legs.Length - 1);
            return new(j.Id, legs[leg], 0, 0, 0, false, false, false,
                       legs[leg] == j.TargetSystem ? j.TargetName : "");
        }
        // Ferry and Move never point anywhere. Haul without a synced site goes to the planet.
        return j.Kind switch
        {
            JobKindCode.MinePhase => Belt(j),
            JobKindCode.Ferry or JobKindCode.Move => null,
            JobKindCode.Pickup when !MissionTexts.HasPlace(j) => null,
            JobKindCode.Salvage or JobKindCode.Float => Marked(j),
            JobKindCode.Haul or JobKindCode.TransferHaul when HasSite(j) => Marked(j),
            _ => Planet(j),
        };
    }

    /// <summary>Whether the job's waypoint site is synced (JobInfo.SiteX/Y).</summary>
    private static bool HasSite(JobInfo j) =>
        j.TargetBody == 0 && (j.SiteX != 0 || j.SiteY != 0);

    private static JobGoal Marked(JobInfo j) =>
        new(j.Id, j.TargetSystem, 0, j.SiteX, j.SiteY, true, false, false, j.TargetName);

    private static JobGoal Belt(JobInfo j) =>
        new(j.Id, j.TargetSystem, 0, 0, 0, false, true, false, j.TargetName);

    private static JobGoal Planet(JobInfo j) =>
        new(j.Id, j.TargetSystem, j.TargetBody, 0, 0, false, false, false, j.TargetName);

    /// <summary>Every live job's goal, in job order.</summary>
    public static List<JobGoal> All(IReadOnlyList<JobInfo> jobs)
    {
        // Jobs without a goal are skipped, so list positions need not match job positions.
        var list = new List<JobGoal>(jobs.Count);
        foreach (var j in jobs) if (For(j) is { } g) list.Add(g);
        return list;
    }

    /// <summary>The intro verb this job's kind maps to, if any.</summary>
    public static IntroVerb? IntroVerbOf(JobInfo j) =>
        IntroChain.VerbOf((JobKind)j.Kind);
}
