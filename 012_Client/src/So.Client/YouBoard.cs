namespace So.Client
{
    using So.ClientCore;
    using So.Contracts;
    using So.Sim.Encounters;
    using So.Sim.Heists;
    using So.Sim.World;
    using So.UI;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// What the Heists tile draws: the heist in hand, how far along it is, the
    /// crew, and, for the leader when nobody has been picked yet, the jobs to
    /// offer. Built from the pilot's own view and the receipt of the last hire.
    /// </summary>
    internal sealed record YouBoard
    {
        /// <summary>The heist id, or empty when nobody has been picked yet.</summary>
        public string Heist { get; init; } = "";

        /// <summary>What happens next, for the whole crew alike.</summary>
        public HeistPhaseCode Phase { get; init; } = HeistPhaseCode.None;

        /// <summary>Whether the pilot may hire.</summary>
        public bool Leader { get; init; }

        /// <summary>The heist's name.</summary>
        public string Title { get; init; } = "";

        /// <summary>What stage it is at.</summary>
        public string PhaseName { get; init; } = "";

        /// <summary>Its setting and the tense moment, filled in with this run's values.</summary>
        public string Blurb { get; init; } = "";

        /// <summary>How it ends for the stage it is at, or "" where there is none.</summary>
        public string Ending { get; init; } = "";

        /// <summary>The pilot's share while announced, or the wanted time once held. Empty where there is nothing to show.</summary>
        public string Pay { get; init; } = "";

        /// <summary>The job id, the name, and its one-line pitch, one per job running.</summary>
        public IReadOnlyList<(string id, string name, string blurb)> Offers { get; init; } = Array.Empty<(string, string, string)>();

        /// <summary>The crew: name, the roles they hold, and whether they are the pilot and whether they lead it.</summary>
        public IReadOnlyList<(string name, string roles, bool you, bool leader)> Crew { get; init; } = Array.Empty<(string, string, bool, bool)>();

        /// <summary>The roles the encounter asks for, and who holds each one.</summary>
        public IReadOnlyList<(string id, string name, string who)> Roles { get; init; } = Array.Empty<(string, string, string)>();

        /// <summary>Where each lead stands, right now.</summary>
        public IReadOnlyList<YouBoardLine> Prep { get; init; } = Array.Empty<YouBoardLine>();

        /// <summary>The finale's parts, and who is holding each.</summary>
        public IReadOnlyList<YouBoardLine> Finale { get; init; } = Array.Empty<YouBoardLine>();

        /// <summary>Every stop from now to the close: where, and whether it is the job itself.</summary>
        public IReadOnlyList<(string text, bool finale)> Schedule { get; init; } = Array.Empty<(string, bool)>();

        /// <summary>Why the last hire was turned away, or "" when there is nothing to say.</summary>
        public string Refusal { get; init; } = "";

        /// <summary>The board for one pilot's link, or null while the link knows no heists.</summary>
        public static YouBoard? From(GameClient online, Func<string, string> T)
        {
            // No heist view yet means no board at all, not an empty one.
            HeistBoardView? v = online.HeistBoard;
            return v == null ? null : YouBoard.From(v, online.LastReceipt, online.SystemName, T);
        }

        /// <summary>The board from one view and the receipt of the last hire, which is the only piece the view does not carry.</summary>
        public static YouBoard From(HeistBoardView v, CommandReceipt? receipt, Func<uint, string> systemName, Func<string, string> T)
        {
            // A refused hire carries the heist id, so a declined heist says why here
            // rather than only in the log.
            string refusal = receipt is { Accepted: false, Reason: ReasonCode.HeistUnknown } && receipt.ReasonParams is [var id, ..] ? HeistTexts.Refusal(id) : "";
            // With no phase or no heist id, only the job offers are shown. Leader stays false and
            // Heist stays empty, and the refusal note is still carried. Offer blurbs get no run
            // values ([]).
            if (v.Phase == HeistPhaseCode.None || v.Heist.Length == 0)
            {
                return new YouBoard { Offers = v.Offers.Select(o => (o, HeistTexts.Title(o), HeistTexts.Blurb(o, []))).ToArray(), Refusal = refusal };
            }

            // def is null for a heist the catalog does not know; Roles is then empty, while the
            // tasks still fill Prep and Finale.
            EncounterCatalog reg = EncounterCatalog.Default;
            HeistDef? def = reg.Heist(v.Heist);
            // Read once, so every schedule row is measured against the same instant. A stop counts
            // as current for StartsUnixSeconds <= now < EndsUnixSeconds. Minutes are floored, e.g.
            // 150 s left shows "2 min left". A stop already past shows "in 0 min" rather than a
            // negative count.
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            YouBoard board = new()
            {
                Heist = v.Heist,
                Phase = v.Phase,
                Leader = v.Leader,
                Title = HeistTexts.Title(v.Heist),
                PhaseName = HeistTexts.Phase(v.Phase),
                Blurb = HeistTexts.Blurb(v.Heist, v.Vars),
                Ending = HeistTexts.Ending(v.Heist, v.Phase, v.Vars),
                Pay = v.Phase == HeistPhaseCode.Announced ? string.Format(T("Your share: {0:N0} cr of {1:N0}"), v.Paid, v.Pool) : v.Phase == HeistPhaseCode.Held && v.WantedMinutes > 0 ? string.Format(T("Wanted for {0:0} minutes, every one of you"), v.WantedMinutes) : "",
                Crew = v.Crew.Select(c => (c.Name, string.Join(", ", c.Roles.Select(HeistTexts.Role)), c.You, c.Leader)).ToArray(),
                Roles = (def?.Roles ?? Array.Empty<HeistRoleDef>()).Select(r => (r.Id, HeistTexts.Role(r.Id), v.Tasks.FirstOrDefault(t => t.Key == "role:" + r.Id)?.Who ?? "")).ToArray(),
                Prep = v.Tasks.Where(t => t.Key == "scope" || t.Key.StartsWith("prep:", StringComparison.Ordinal)).Select(t => Line(t)).ToArray(),
                Finale = v.Tasks.Where(t => t.Key.StartsWith("role:", StringComparison.Ordinal)).Select(t => Line(t)).ToArray(),
                Schedule = v.Schedule.Select(st => (st.StartsUnixSeconds <= now && now < st.EndsUnixSeconds
                    ? string.Format(T("{0}: there now, {1} min left"), systemName(st.System), Math.Max(0, (st.EndsUnixSeconds - now) / 60))
                    : string.Format(T("{0}: in {1} min"), systemName(st.System), Math.Max(0, (st.StartsUnixSeconds - now) / 60)), st.Finale)).ToArray(),
                Refusal = refusal,
            };
            return board;
            // An unplaced task shows no place. Body 0, or a body not found in that system, shows
            // the system name alone; otherwise it reads "body, system".
            string When(bool placed, uint system, uint body)
            {
                if (!placed)
                {
                    return "";
                }

                string sys = systemName(system);
                SystemBody? b = body == 0 ? null : Galaxy.Launch.Find(system)?.Bodies.FirstOrDefault(x => x.Id == body);
                return b == null ? sys : Loc.Name(b.Name) + ", " + sys;
            }

            // Done wins over progress. Held time is shown only when both Needed and Held are above
            // zero, e.g. "12/30 s"; otherwise the text is "now" or "to do".
            string How(HeistTaskInfo t)
            {
                if (t.Done)
                {
                    return T("done");
                }

                if (t.Needed > 0 && t.Held > 0)
                {
                    return string.Format(T("{0:0}/{1:0} s"), t.Held, t.Needed);
                }

                return t.Now ? T("now") : T("to do");
            }

            // The holder is appended after the status only when Who is non-empty. Tasks keyed
            // other than "scope", "prep:…" or "role:…" appear in neither Prep nor Finale.
            YouBoardLine Line(HeistTaskInfo t) => new(t.Key, HeistTexts.Label(v.Heist, t.Key), HeistTexts.Line(v.Heist, t.Key, v.Vars), When(t.Placed, t.System, t.Body), t.Who.Length > 0 ? How(t) + "  ·  " + t.Who : How(t), t.Done, t.Now);
        }
    }
}
