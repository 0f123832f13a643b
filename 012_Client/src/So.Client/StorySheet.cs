/*
 * Renders one story line to a PNG proof sheet, with sample values standing in for every token in
 * its texts. Run looks the line up and picks a sheet height for it. It merges that line's sample
 * dictionary over a shared base set and builds a Fill closure that every section uses to resolve
 * tokens. Each step's job rows and main text go down the left Column. Scenes, alternatives and the
 * line's own extra section, drawn by one of the per-line Sheet methods, go down the right Column.
 * The Sample methods only produce values and the Sheet methods only draw, moving each Column's
 * cursor in call order, so reordering calls reorders the page.
 */
using System.Numerics;
using So.Audio;
using So.ClientCore;
using So.Client.Gfx;
using So.Contracts;
using So.Sim;
using So.Sim.Crew;
using So.Sim.Encounters;
using So.Sim.Fitting;
using So.Sim.Logistics;
using So.UI;

namespace So.Client;

/// <summary>
/// Holds no mutable state of its own; the only static data is the readonly SampleChoices table, so
/// every call to Run builds its layout from scratch.
/// </summary>
internal static class StorySheet
{
    /// <summary>
    /// Sheet width in pixels; the renderer size, the panel and both column positions are derived
    /// from it. With 1800 the panel spans x 16 to 1784 and each column is (1800 - 96) / 2 = 852
    /// wide.
    /// </summary>
    private const int W = 1800;

    /// <summary>
    /// Returns 1 when the line id cannot be found and 0 after the PNG is written. The renderer is
    /// resized to W by the line's height before any drawing. The title font is used for the banner,
    /// body for headings and small for paragraphs.
    /// </summary>
    public static int Run(Renderer renderer, UiRenderer uiRenderer, UiFont title, UiFont body, UiFont small, UiFont tiny,
        string outPath, string lineId)
    {
        // A null id falls back to the hull_came_back line, so a call without an id still produces
        // a sheet. An id that Find cannot match ends the run before the renderer is resized.
        StoryLineDef? line = StoryLines.Find(lineId ?? "hull_came_back");
        if (line == null)
        {
            Console.WriteLine($"Story sheet: no line {lineId}.");
            return 1;
        }

        // The height is chosen by comparing against each known line object. Column never compares
        // its cursor with hH, so when a line's text grows, its number here has to grow with it.
        // For example, Unshared.Line gets 7300, while any line not listed, such as
        // HullCameBack.Line, Depreciation.Line or Overwinter.WatchLine, gets 2900.
        int hH = line == WakeGarden.Line ? 4600 : line == Lodger.Line ? 4950 : line == SunderedStandard.Line ? 3000
            : line == Bell.Line ? 2000 : line == TrophyRoad.Line ? 3000 : line == Auditor.Line ? 3400
            : line == Choir.Line ? 4900 : line == Overwinter.Line ? 6400 : line == Unshared.Line ? 7300
            : line == Unsated.Line ? 6400 : 2900;
        renderer.Resize(W, hH);

        // Fixed crew passed to every Fill call, so each sheet is filled with the same three people
        // in the same order.
        var crew = new[]
        {
            new StoryCrew("Pell Ardent", "medic"),
            new StoryCrew("Tomas Rell", "pilot"),
            new StoryCrew("Dagny Hale", "engineer"),
        };
        // Base token values shared by every line. Several keys share one place name: hub, navy and
        // home are all Coldharbour. The survivor entries index Depreciation.Survivors at 8, 0 and
        // 5, so that list needs at least nine entries. The lien is formatted N0 with the invariant
        // culture, which gives comma thousands separators whatever the machine's locale.
        var values = new Dictionary<string, string>
        {
            ["hauler"] = HullCameBack.Haulers[0],
            ["colony"] = SecondSour.Colonies[0],
            ["guest"] = "Lowmarrow", ["hub"] = "Coldharbour", ["wreck"] = "HIP 41210", ["notes"] = "HIP 41210", ["vault"] = "Gliese 3302", ["stock"] = "TYC 4410-0071-1",
            ["navy"] = "Coldharbour", ["office"] = "Varrow Reach", ["home"] = "Coldharbour", ["survivor1"] = Depreciation.Survivors[8].Name, ["survivor2"] = Depreciation.Survivors[0].Name, ["survivor3"] = Depreciation.Survivors[5].Name,
            ["lien"] = Depreciation.Lien(3).ToString("N0", System.Globalization.CultureInfo.InvariantCulture),
        };
        // At most one of these merges runs, because each one tests a different line. A merge
        // overwrites base keys as well as adding new ones: Unsated replaces colony, Lodger
        // replaces guest and Wake replaces notes. Overwinter's values are also merged for its
        // watch line, so that line's steps get the same sample.
        if (line == Overwinter.Line || line == Overwinter.WatchLine)
            foreach (var (key, value) in OverwinterSample()) values[key] = value;
        if (line == Unshared.Line) foreach (var (key, value) in UnsharedSample()) values[key] = value;
        if (line == Choir.Line) foreach (var (key, value) in ChoirSample()) values[key] = value;
        if (line == Auditor.Line) foreach (var (key, value) in AuditorSample()) values[key] = value;
        if (line == Bell.Line) foreach (var (key, value) in BellSample()) values[key] = value;
        if (line == Lodger.Line) foreach (var (key, value) in LodgerSample()) values[key] = value;
        if (line == WakeGarden.Line) foreach (var (key, value) in WakeSample()) values[key] = value;
        if (line == SunderedStandard.Line) foreach (var (key, value) in StandardSample()) values[key] = value;
        if (line == TrophyRoad.Line) foreach (var (key, value) in TrophySample()) values[key] = value;
        if (line == Unsated.Line) foreach (var (key, value) in UnsatedSample()) values[key] = value;
        // Every section resolves its text through this closure. The seed 20958 is the same number
        // OverwinterSample passes to TableOf, and the ship name Kestrel matches the name several
        // sections pass explicitly.
        string Fill(string t) => StoryText.Fill(t, crew, 20958UL, "Kestrel", line.People, values);

        // One UiContext serves both passes; BeginFrame is called on it at the top of each pass
        // before anything is queued.
        var ui = new UiContext();
        var frame = new SkyConstants { Camera = new Vector4(0f, 0f, 12.857142f, 0f), Screen = new Vector4(W, hH, 0f, 0f) };
        // The whole sheet is laid out and rendered twice with the same content, and only what the
        // second pass leaves in the back buffer is saved. The Columns are created inside the loop,
        // so each pass starts both cursors again at y = 80.
        for (int pass = 0; pass < 2; pass++)
        {
            renderer.BeginClassicFrame(in frame);
            ui.BeginFrame(W, hH, 1f, new Vector2(-1000f, -1000f), false);

            // The panel is inset 16 px on every side, so for a 2900 px sheet it covers y 16 to
            // 2884.
            ui.Panel(new UiRect(16, 16, W - 32, hH - 32));
            ui.Draw.Text(title, 32, 28, $"{line.Name}  ·  story sheet (canned)", Theme.Text);

            // The left column starts at x 32. The right column starts at 32 + 852 + 32 = 916,
            // which leaves a 32 px gutter and ends at 1768, 16 px inside the panel's right edge.
            var left = new Column(ui, 32, 80, (W - 96) / 2);
            var right = new Column(ui, 32 + (W - 96) / 2 + 32, 80, (W - 96) / 2);
            // For each step, the left column gets a heading, one job row per ending and the filled
            // step text. The right column gets that step's scenes and any alternatives that carry
            // a scene. The two cursors advance independently, so the columns do not line up step
            // by step.
            foreach (StoryStepDef step in line.Steps)
            {
                left.Head(body, $"Step {step.Number}: {step.Title}");
                for (int k = 0; k < step.Endings; k++)
                {
                    // Each ending becomes a sample JobInfo, so the row text comes from
                    // GameClient.IntroText and is followed by the ending's reward. The id is built
                    // from the line id, step number and ending index, with 0 as the last argument.
                    StoryStepDef ending = step.Ending(k);
                    JobInfo row = new()
                    {
                        Id = StoryLines.JobId(line.Id, step.Number, k, 0),
                        Kind = JobKindCode.StoryStep,
                        Grade = StoryLines.GradeOf(ending.Verb),
                        Item = ending.Target ?? "",
                        Quantity = ending.Quantity,
                        Progress = step.Number == 3 && k == 0 ? 45 : 0,   // a canned in-progress picture
                        TargetName = ending.Place is "q1port" or "q7port" or "q2port"
                                         or "q2moot" or "q4office" or "q10buyer"
                                         or "q4hub" or "q5relay" or "q10drop" or "q10moot"
                                         or "q2buyer" ? "Coldharbour III"
                            : ending.Place.StartsWith("q7reef", StringComparison.Ordinal) ? "Brinewell Basin"
                            : "TYC 1303-1427-1",
                        Reward = ending.Reward,
                        SiteX = 61200.0, SiteY = -14800.0,
                    };
                    // Line only forwards to Para, so a long job row wraps at the column width like
                    // any paragraph.
                    left.Line(small, $"Jobs: {GameClient.IntroText(row)}  ·  {ending.Reward:N0} cr", Theme.Accent);
                }
                // The line name, step number and title are joined to the step text before Fill
                // runs, so tokens in the title are filled too.
                left.Para(small, Fill($"{line.Name}, step {step.Number}: {step.Title}. {step.Text}"), Theme.Text);
                // A scene with a NeedsFlag is tagged with that flag in brackets; any other scene
                // is tagged [scene]. A null Scenes list draws nothing.
                foreach (StoryScene scene in step.Scenes ?? [])
                    right.Para(small, $"{(scene.NeedsFlag != null ? $"[{scene.NeedsFlag}] " : "[scene] ")}{Fill(scene.Text)}", Theme.TextDim);
                // Alternatives without a scene are filtered out here, which is why the
                // null-forgiving operator on Scene below holds.
                foreach (StoryAlt alternative in step.Alternatives.Where(a => a.Scene != null))
                    right.Para(small, $"[{alternative.Title}] {Fill(alternative.Scene!)}", Theme.TextDim);
            }

            // Hull Came Back has no Sheet method of its own, so its extra texts are drawn inline
            // here, below the step scenes in the right column.
            if (line == HullCameBack.Line)
            {
                right.Head(body, "The Almanac contact");
                right.Para(small, HullCameBack.AlmanacText(values["hauler"], "TYC 1303-1427-1"), Theme.Text);
                // One heading per log point, with six log entries under each. With three logs the
                // headings read first time, walk-away 1, and walk-away 2 and later, because only
                // the last index gets the suffix.
                for (int point = 0; point < HullCameBack.Logs.Length; point++)
                {
                    right.Head(body, point == 0 ? "The second deck's log (first time)" : $"The log after walk-away {point}{(point == HullCameBack.Logs.Length - 1 ? " and later" : "")}");
                    for (int i = 1; i <= 6; i++) right.Para(small, Fill(HullCameBack.Log(point, i)), Theme.Text);
                }
                // In these sections Theme.Hull is used for damage, penalty and loss texts, set
                // apart from the plain Text and TextDim paragraphs.
                right.Para(small, HullCameBack.ArmourText(5), Theme.Hull);
                right.Head(body, "Walk-away, the cup, the extra voice");
                right.Para(small, HullCameBack.WalkAwayText(values["hauler"]), Theme.TextDim);
                right.Para(small, HullCameBack.CupText("Mara Voss", false), Theme.TextDim);
                right.Para(small, HullCameBack.FollowText("Mara Voss", HullCameBack.EndingName(2)), Theme.TextDim);
                // Each whisper entry is passed straight to Fill as text rather than looked up.
                foreach (string id in HullCameBack.Whispers) right.Para(small, Fill(id), Theme.TextDim);
            }

            if (line == SecondSour.Line)
            {
                right.Head(body, "The medical call");
                right.Para(small, SecondSour.CallText(values["colony"]), Theme.Text);
                // The format {24d:0} prints the number with no decimals, so the heading reads 24
                // h.
                right.Head(body, $"The reef rots in colour (a quarter, half, three quarters of {24d:0} h)");
                foreach (string beat in SecondSour.Beats) right.Para(small, Fill(beat), Theme.Text);
                right.Head(body, "Stay and Share: each minute");
                right.Para(small, SecondSour.ShareText(2), Theme.Hull);
                right.Head(body, "The moon lost (the clock ran out)");
                // The colony token here resolves to the first entry of SecondSour.Colonies,
                // through the base values.
                right.Para(small, Fill("{colony} is lost. The reef blooms violet from pole to pole and every voice on it sings one note, sweetly, asking you in. The tender seals the lanes and writes your name in the record, under the moon's."), Theme.Hull);
                // This line is built with direct interpolation rather than Fill, reading the
                // colony straight from the values dictionary.
                right.Para(small, $"Records tab: \"The Second Sour: {values["colony"]}, lost\" (numbered; your number shown).", Theme.TextDim);
                right.Head(body, "The party, the Gland");
                right.Para(small, SecondSour.FollowText("Mara Voss", SecondSour.EndingName(1)), Theme.TextDim);
                // The pattern matches only when the module exists and has a non-null Unique part,
                // and it binds both. If the module is missing, the line is silently left out.
                if (Modules.Find("core:module/quarantine_gland_m") is { Unique: { } gland } gm)
                    right.Para(small, $"{gm.Name}: {gland.Strength} {gland.Cost}", Theme.TextDim);
            }

            if (line == Depreciation.Line)
            {
                right.Head(body, "The posting (a Hollis & Venn office)");
                right.Para(small, Depreciation.PostingText("Coldharbour Ring"), Theme.Text);
                right.Head(body, "The repossession, and the walk-out");
                right.Para(small, Depreciation.RepoText("Kestrel"), Theme.Hull);
                right.Para(small, Fill("Hollis & Venn regret your early termination. Clause 31: the advance against {ship} falls due at once. A bailiff has been engaged. The contract will be posted again in 7 days."), Theme.Hull);
                // Only the first step of the lien line is shown. Its scenes are tagged [fought
                // off] and its alternatives by their titles. An alternative with a null scene
                // prints its title with empty text after it.
                StoryStepDef lienStep = Depreciation.LienLine.Steps[0];
                right.Para(small, Fill($"{Depreciation.LienLine.Name}: {lienStep.Title}. {lienStep.Text}"), Theme.Text);
                foreach (StoryScene scene in lienStep.Scenes ?? [])
                    right.Para(small, $"[fought off] {Fill(scene.Text)}", Theme.TextDim);
                foreach (StoryAlt alternative in lienStep.Alternatives)
                    right.Para(small, $"[{alternative.Title}] {Fill(alternative.Scene ?? "")}", Theme.TextDim);
                right.Para(small, "The bailiff breaks off on the hour, exactly a day after it started. Hollis & Venn write the lien off. Somewhere a column changes by one line.", Theme.TextDim);
                right.Head(body, "The party, the broker's week");
                right.Para(small, Depreciation.FollowText("Mara Voss", Depreciation.EndingName(2)), Theme.TextDim);
                right.Para(small, Depreciation.BrokerText("Coldharbour Ring"), Theme.TextDim);
                right.Head(body, "On file: the survivors who sign on (three a round, from twelve)");
                // Every survivor in the list is drawn with name, role, level and the quirk text
                // CrewTexts.Quirk returns for its Story, so this block grows with the list.
                foreach (NamedCrew survivor in Depreciation.Survivors)
                    right.Para(small, $"{survivor.Name} ({survivor.Role}, level {survivor.Level}): {CrewTexts.Quirk(survivor.Story)}", Theme.TextDim);
                // Same guard as the quarantine gland: the three Write-off Cell lines appear only
                // if the module is found and has a Unique part.
                if (Modules.Find("core:module/writeoff_cell_m") is { Unique: { } cell } cm)
                {
                    right.Para(small, $"{cm.Name}: {cell.Strength} {cell.Cost}", Theme.TextDim);
                    right.Para(small, "The Write-off Cell dumps its whole charge into your shields at once. The casing splits as it goes. Your hull loses a little of itself until the cell is replaced.", Theme.Hull);
                    right.Para(small, "The yard swaps your spent Write-off Cell for a fresh one from Hollis & Venn stock. The old one is written off.", Theme.TextDim);
                }
            }

            // The per-line sections run after the step loop, so they sit below the step scenes in
            // the right column. Each one gets the same Fill, so it resolves tokens from the same
            // sample values.
            if (line == Overwinter.Line)
                OverwinterSheet(right, body, small, Fill);
            // Unshared also gets the UiContext and the left column, because it draws frame
            // previews there beneath the steps.
            if (line == Unshared.Line)
                UnsharedSheet(ui, left, right, body, small, Fill);
            if (line == Choir.Line)
                ChoirSheet(right, body, small, Fill);
            if (line == Auditor.Line)
                AuditorSheet(right, body, small, Fill);
            // Bell, Lodger, Wake and Standard declare their small font before body, so the
            // arguments are passed in that order here.
            if (line == Bell.Line)
                BellSheet(right, small, body, Fill);
            if (line == Lodger.Line)
                LodgerSheet(right, small, body, Fill);
            if (line == WakeGarden.Line)
                WakeSheet(right, small, body, Fill);
            if (line == SunderedStandard.Line)
                StandardSheet(right, small, body, Fill);
            if (line == TrophyRoad.Line)
                TrophySheet(right, body, small, Fill);
            // Unsated also writes boss figures into the left column, after the step job rows.
            if (line == Unsated.Line)
                UnsatedSheet(left, right, body, small, Fill);

            // Submits everything queued on ui.Draw during this pass at the full sheet size.
            uiRenderer.Render(ui.Draw, W, hH);
        }
        // Writes the back buffer left by the second pass to outPath, then reports the path on the
        // console.
        renderer.SaveBackBufferPng(outPath);
        Console.WriteLine($"Story sheet: {outPath}");
        return 0;
    }

    /// <summary>
    /// Builds the Overwinter tokens from a seeded seat table and a walk through SampleChoices.
    /// state.Count feeds table, and 9 - state.Count feeds chairs in lower case, so a count of 6
    /// gives the word for 3. The lookups need at least eight seats and at least one entry in
    /// state.Gone.
    /// </summary>
    private static Dictionary<string, string> OverwinterSample()
    {
        var seats = Overwinter.TableOf(20958, 0);
        Overwinter.TableState state = Overwinter.Walk(SampleChoices, 0);
        return new Dictionary<string, string>
        {
            ["outpost"] = Overwinter.Outposts[0], ["relay"] = "Coldharbour", ["table"] = Overwinter.Word(state.Count), ["chairs"] = Overwinter.Word(9 - state.Count).ToLowerInvariant(),
            ["rota"] = Overwinter.RotaOf(seats, state.Alive), ["warden"] = seats[0].Name, ["engineer"] = seats[1].Name, ["keeper"] = seats[2].Name, ["listener"] = seats[3].Name,
            ["cook"] = seats[4].Name, ["youngest"] = seats[5].Name, ["lost1"] = seats[1].Name, ["lost2"] = seats[7].Name, ["gone"] = seats[state.Gone[0]].Name, ["keeper2"] = seats[0].Name,
            ["named"] = Overwinter.NameFor(seats[state.Gone[0]].Surname, 0),
        };
    }

    /// <summary>
    /// Draws Overwinter's extra texts in a fixed order: the ping, the arrival beats, the weekly
    /// rota, the endings, the watch line and finally every winterer's two voice lines.
    /// </summary>
    private static void OverwinterSheet(Column right, UiFont body, UiFont small, Func<string, string> Fill)
    {
        right.Head(body, "The ping, the first run, the winter");
        right.Para(small, Overwinter.PingText(Overwinter.Outposts[0], "Coldharbour", 0), Theme.Text);
        right.Para(small, Overwinter.PingText(Overwinter.Outposts[0], "Coldharbour", 1), Theme.TextDim);
        // These arrival beats use the outpost and relay tokens, which OverwinterSample sets to the
        // first outpost and Coldharbour.
        string[] arrival = ["Static takes the band at the edge of the dead air. Your nav drifts a degree, corrects, drifts back. Every voice you have ever had on the comm goes quiet at once.",
            "The crates go down on a winch cable you cannot see the end of. Far below, a hand signal in a lit doorway. Then the door shuts, to keep the heat.",
            "The relay's clerk marks the lost crates against your name and loads four more tonnes. 'They will still be hungry when you get there.'",
            "Seven weeks of winter, the way {outpost} counts them: a week is a day out here. Come when you can, at any hour. A login over the outpost or docked at {relay} counts. Seven days with nobody, and it is gone."];
        foreach (string beat in arrival) right.Para(small, Fill(beat), Theme.TextDim);
        right.Head(body, "The rota that gets shorter (a beat a week)");
        foreach (string beat in Overwinter.WeekBeats) right.Para(small, Fill(beat), Theme.Text);
        right.Head(body, "Never asked; the rescue; the loss; the party");
        right.Para(small, Fill("You never asked. Not once. At first light {warden} sets nine places without being told, stands by the door, and does not look at you. There is one more line on your list than there should be."), Theme.Accent);
        right.Para(small, Overwinter.RescueArmourText(3), Theme.Hull);
        right.Para(small, Fill("{outpost} has stopped answering. The next hull through finds the door open, the table laid, frost on the plates, and all the chairs. The relay strikes the name and posts a new muster in 14 days."), Theme.Hull);
        // The party line names the ending EndingName returns for 5 and 0.
        right.Para(small, Overwinter.FollowText("Mara Voss", Overwinter.EndingName(5, 0)), Theme.TextDim);
        right.Para(small, Fill("{named}. The lamps are out. The name is still burned into the door frame, and the frost has started on it."), Theme.TextDim);
        // Only the watch line's first step is shown: its text, then every scene it has.
        StoryStepDef watch = Overwinter.WatchLine.Steps[0];
        right.Head(body, "The Long Dark");
        right.Para(small, Fill(watch.Text), Theme.Text);
        foreach (StoryScene scene in watch.Scenes ?? [])
            right.Para(small, Fill(scene.Text), Theme.TextDim);
        right.Head(body, "The nine of one season, and the nine of the next: their voices");
        // Every winterer in every seat group adds two paragraphs, breakfast then gone, so this
        // block grows with both counts.
        foreach (IReadOnlyList<Winterer> seat in Overwinter.Seats)
            foreach (Winterer member in seat)
            {
                right.Para(small, member.Breakfast, Theme.Text);
                right.Para(small, member.Gone, Theme.TextDim);
            }
    }

    /// <summary>
    /// Supplies the Unsated tokens. colony overrides the base value with the first Unsated colony,
    /// and dead is the flat name list the log line prints.
    /// </summary>
    private static Dictionary<string, string> UnsatedSample() => new()
    {
        ["colony"] = Unsated.Colonies[0], ["herd"] = "TYC 1303-1427-1", ["kill1"] = "HIP 41210", ["kill2"] = "Gliese 3302", ["kill3"] = "TYC 4410-0071-1",
        ["port"] = "Coldharbour", ["moot"] = "Wetdock", ["buyer"] = "Lees", ["outpost"] = "Lowmarrow",
        ["dead"] = "Hana Vey, Piet Orrin, Ilse Marr and 41 more; Tomasz Quill, Sefa Dray, Ren Oake and 17 more", ["moved"] = "1",
    };

    private static void UnsatedSheet(Column left, Column right, UiFont body, UiFont small, Func<string, string> Fill)
    {
        // Runs Fill first, then replaces any remaining {voice} and {mate} tokens with two of the
        // fixed crew names; the corridor texts below use it.
        string Voice(string id) => Fill(id).Replace("{voice}", "Pell Ardent", StringComparison.Ordinal).Replace("{mate}", "Tomas Rell", StringComparison.Ordinal);

        right.Head(body, "The bounty, and the improved batch");
        right.Para(small, Unsated.HookText(Unsated.Colonies[0], false), Theme.Text);
        right.Para(small, Unsated.HookText(Unsated.Colonies[0], true), Theme.TextDim);
        right.Head(body, "Held at the sites (the recordings)");
        // Steps 1 to 5 of the kill branch, each beat tagged with its step number so the order is
        // readable on the sheet.
        foreach (int step in new[] { 1, 2, 3, 4, 5 })
            foreach (string id in Unsated.BeatsOf(step, Unsated.KillBranch))
                right.Para(small, $"[step {step}] {Fill(id)}", Theme.TextDim);
        right.Para(small, "[burned] You put the torch through the junction boxes. The intercom gets out half a name before it goes. The next one is a different voice, and the next. It takes longer than you thought and you do not get to stop hearing them.", Theme.TextDim);
        right.Head(body, "Low water, and the hull");
        // Mixes literal beats with texts taken from Unsated, such as ThroughText and the first two
        // WallBeats, so WallBeats needs at least two entries. Every element is passed through Fill
        // when drawn.
        string[] held =
        [
            "Low water, and nothing to bring it with. It does not come for an empty hold. Render the glands: lantern cargo, in your hold.",
            "The lantern cargo goes over the side. It is a soft, sick, even light, and it carries a long way. The water is as low as it gets.",
            "The tide is turning. The lantern is still burning in the water, and nothing has come. Nothing is lost. It knows where the lamp was. Be here at the next low water.",
            "Something lands on the hull. It does not bounce. Then it walks, aft to fore, in no hurry, and {crew} looks up at the ceiling and follows it along with their eyes. Turrets only, and only when it opens.",
            "It stops drilling. It is opening. Two seconds.",
            "It is open and it is eating. Fire now. Everything you have that can bear.",
            "It has shut. Fire goes off its back like rain. Burn hard to tear it loose, or wait.",
            "It comes off the hull and tumbles aft, mouth first, already turning back. A fixed gun can reach it now, and only now.",
            Unsated.ThroughText("Laser Turret", "weapon 1"),
            "It is through into a room. The lamp in there is still on. {crew} is hurt, and is shouting something, and the voice on the intercom is shouting it back a little before they do.",
            Unsated.WallBeats[0],
            Unsated.WallBeats[1],
            "You were told not to scan it this close. The trace comes back with something added. It has had a look at how you look at things. It is working faster now.",
            "It lets go at the first sign you are leaving, and it goes under the dark like something going under water. It was only ever here for the lamp. It will come to low water again.",
        ];
        foreach (string beat in held) right.Para(small, Fill(beat), Theme.Text);
        right.Head(body, "Through the lock");
        right.Para(small, "The drilling stops. The aft lock cycles, from the outside, the proper way, the way you would. It knows doors.", Theme.Text);
        right.Para(small, Unsated.BoardedOtherText("Mara Voss"), Theme.TextDim);
        // The corridor block is drawn only when the encounter catalogue has this id; otherwise it
        // is skipped without a note.
        if (EncounterCatalog.Default.Find("setpiece.unsated_corridor") is { } corridor)
        {
            right.Para(small, $"[{corridor.Hook.Speaker}] {Voice(corridor.Hook.Text)}", Theme.Text);
            foreach (StepDef step in corridor.Steps)
            {
                right.Para(small, Voice(step.Text), Theme.Text);
                foreach (ChoiceDef choice in step.Choices)
                {
                    // A choice that requires a flag not to be set is marked with that flag, and a
                    // choice with a crew test shows its role and risk.
                    string gone = choice.Requires?.NotFlag is { } markNeed ? $"  [gone if {markNeed}]" : "";
                    right.Para(small, $"> {choice.Label}{(choice.Crew is { } z ? $"  [{z.Role}, {z.Risk}]" : "")}{gone}", Theme.Accent);
                    // AllOutcomes is used here, whereas the other encounter blocks print
                    // choice.Outcomes.
                    foreach (OutcomeDef outcome in choice.AllOutcomes) right.Para(small, Voice(outcome.Text), Theme.TextDim);
                }
            }
            // The leave option is printed only when the corridor defines one.
            if (corridor.Leave is { } leave) right.Para(small, $"> Leave: {leave.Text}", Theme.TextDim);
        }
        right.Head(body, "The sac, and after");
        string[] extentLines =
        [
            "It comes out through the plating, trailing what it has left, and it runs: not from you. There is a grazer hulk on the far side of this system with something in it that it wants to get back to. Follow it.",
            "It stops. It curls round the sac and looks at you through the tears in its own ribs, and the light in them is low. It will not fight now. {ship} is the only thing moving. Decide.",
            "It takes a long time to stop. The light in the ribs goes out from the bottom up. Somewhere in the sac something answers it, and then that stops too. Report it. They will want to pay you first.",
            "The sac comes loose in one piece, heavy and warm, and goes into your hold. It lets you. The thing round it follows as far as the lock, and waits there, and you close it.",
            "It feeds. There is nobody on the outpost, and it feeds anyway, on the walls and the old recordings. You log everything: how it opens, how it learns. There is a buyer who wants the log. It watches you go.",
            Unsated.FollowText("Mara Voss", Unsated.EndingName(2)),
            "Your log has them by name, every one you heard: {dead}.",
            "Your log has a count where the names should be. You burned the rest.",
        ];
        // The ending lines include the dead token, which UnsatedSample fills with the flat name
        // list.
        foreach (string beat in extentLines) right.Para(small, Fill(beat), Theme.Text);
        right.Head(body, "When it goes wrong");
        right.Para(small, Unsated.LostText("Oake Station", "Hana Vey, Piet Orrin, Ilse Marr and 41 more"), Theme.Hull);
        right.Para(small, Unsated.MovedText("Oake Station", "Hana Vey, Piet Orrin, Ilse Marr and 41 more"), Theme.Hull);
        left.Head(body, "The boss at T4, solo, by what the trail did");
        // Three sample trails through the same Numbers call. The first two arguments and the sixth
        // and eighth stay fixed; each row varies only step, story, heard and the mark flag. Open
        // time is shown against the whole cycle, open plus closed seconds, and the hull phase is
        // computed against a hull value of 1074.
        foreach (var (label, step, story, heard, mark) in new[]
        {
            ("Burned all three", 1, 1, 1, false),
            ("Heard them all", 2, 2, 2, false),
            ("The improved batch", 0, 0, 0, true),
        })
        {
            Unsated.BossNumbers numbers = Unsated.Numbers(4, 1, step, story, heard, 0, mark, false);
            left.Para(small,
                $"{label}: {numbers.Health:N0} hp, open {numbers.OpenSeconds:0} s of {numbers.OpenSeconds + numbers.ClosedSeconds:0}, boards at {numbers.BoardShare:P0}, {numbers.StrokesPerModule} strokes a module, {Unsated.HullDamagePerSecond(numbers):0} damage a second, hull phase {Unsated.HullSeconds(numbers, 1074d):0} s at the cruiser's 1,074.",
                Theme.TextDim);
        }
    }

    /// <summary>
    /// tally and days set sample values here, but the count lines below replace the {tally} token
    /// before Fill runs.
    /// </summary>
    private static Dictionary<string, string> TrophySample() => new()
    {
        ["hunter"] = TrophyRoad.Hunters[0], ["buoy"] = "HIP 41210", ["hall"] = "TYC 4410-0071-1", ["port"] = "Lees",
        ["field"] = "Gliese 3302", ["bonfire"] = "Bonfire", ["tally"] = "14 kills", ["days"] = "7",
    };

    /// <summary>
    /// Draws the trophy road in order: the hook and count, the run, the rack, the plate, the
    /// hanging and the walk-away.
    /// </summary>
    private static void TrophySheet(Column right, UiFont body, UiFont small, Func<string, string> Fill)
    {
        right.Head(body, "The mark and the count");
        right.Para(small, TrophyRoad.HookText(TrophyRoad.Hunters[0]), Theme.Text);
        // Replace runs before Fill, so each paragraph puts its own count where {tally} was, and
        // the sample 14 kills never appears in these lines. The first count is the literal Three.,
        // and the rest come from CountWord for 2, 1 and 0.
        foreach (string line in new[] { "Three.", TrophyRoad.CountWord(2), TrophyRoad.CountWord(1), TrophyRoad.CountWord(0) })
            right.Para(small, Fill("Open channel, in colour, rendered by every translator in the system: {hunter} counts {ship}. {tally}".Replace("{tally}", line)), Theme.TextDim);
        right.Para(small, Fill("The buoy comes apart. Another one lights in the same place. {hunter}, in colour: 'Clumsy [...] whole. A hull is worth [...] whole.' The number has not changed."), Theme.Hull);
        right.Head(body, "The run");
        right.Para(small, Fill("A fast boat drops in behind you, and a cache lamp lights on your plot. It is exactly as far off your line as you can afford. {crew} wants to know who told them that."), Theme.Text);
        right.Para(small, Fill("The boat stops firing the second your armour is gone and comes alongside. A cutting arm takes your emblem off the plate, cleanly, with the paint round it. It leaves. {crew}: 'That's all it took. Why's that all it took?'"), Theme.Hull);
        right.Para(small, Fill("The last cache is empty but for a chart, cut by hand, one bearing on it: {hall}. Nobody has ever held this chart who was meant to do anything but come."), Theme.Text);
        right.Head(body, "The rack: eight hooks");
        // Each rack line goes through Fill, so hunter and the other tokens resolve from
        // TrophySample.
        foreach (string line in TrophyRoad.RackLines) right.Para(small, Fill(line), Theme.Text);
        right.Para(small, Fill("Your emblem is on the eighth hook with a Glint cutting hook through its centre. {hunter}: 'Returned. Nobody takes [...] from a hull they are not finished with.' You can wear it. It will always show the hole."), Theme.TextDim);
        right.Head(body, "The plate");
        right.Para(small, Fill("{hunter} comes in slow through the drag and stops at the wreck with your name on it. Its panels go over the plate colour by colour. It is reading. You will not have this long again."), Theme.Text);
        right.Para(small, Fill("The colours stop. {hunter}, on the open channel, in no hurry at all: 'Read. Now [...] you.'"), Theme.TextDim);
        right.Para(small, Fill("{hunter} goes dark and drifts. Its skin comes up slow, a small white. You know that one now: count me or hang me. Hold your fire and it hangs. Fire and it is counted."), Theme.Text);
        right.Para(small, Fill("{hunter}, on the open channel: 'Broken. A waste, and you [...] wasted it. Mend. Come back. The hook keeps.'"), Theme.Hull);
        right.Head(body, "Ten minutes on the hook");
        foreach (string line in TrophyRoad.HangingLines) right.Para(small, Fill(line), Theme.Text);
        // The same template with a final count substituted the same way, before Fill.
        right.Para(small, Fill("Open channel, in colour, rendered by every translator in the system: {hunter} counts {ship}. {tally}".Replace("{tally}", "Hung. Eight of eight.")), Theme.TextDim);
        right.Para(small, Fill("You stop answering. The buoys go dark along the whole road. {hunter} does not hunt what will not run. The eighth hook stays empty for {days} days, and then someone starts counting you again."), Theme.Hull);
    }

    /// <summary>
    /// Supplies the pocket, archive, fleet and old-name tokens; fleet and oldname take the first
    /// entry of their lists.
    /// </summary>
    private static Dictionary<string, string> StandardSample() => new()
    {
        ["pocket"] = "Molasses", ["archive"] = "HD 80606", ["fleet"] = SunderedStandard.Fleets[0].Name, ["oldname"] = SunderedStandard.OldNames[0],
        ["days"] = "4",
    };

    private static void StandardSheet(Column right, UiFont small, UiFont body, Func<string, string> Fill)
    {
        right.Head(body, "The table");
        right.Para(small, SunderedStandard.HookText("Molasses", "3 days"), Theme.Text);
        right.Head(body, "The order");
        right.Para(small, Fill("It comes up on your board as text, no carrier, no voice. You can read it. '{oldname}. You are out of position. Hold the mark and fire on nothing. Report when relieved.' It knows your ship. It has a different name for it."), Theme.Text);
        right.Para(small, Fill("It comes up on your board as a figure: lines of small hulls, one out of place. Yours. An arrow to a mark. A bar through a weapon. Then one line of script, addressed to something it thinks you are. {crew} does not like the arrow."), Theme.TextDim);
        right.Head(body, "The decks");
        // Each deck beat pairs a time in seconds with a text, and the time prints with no
        // decimals.
        foreach (var (secs, beat) in SunderedStandard.DeckBeats) right.Para(small, $"[{secs:0} s] {Fill(beat)}", Theme.Text);
        // The woken lines are drawn in Accent so they stand apart from the timed deck beats.
        foreach (string line in SunderedStandard.WokenLines) right.Para(small, Fill(line), Theme.Accent);
        right.Para(small, Fill("Five minutes aboard. The slow bolts outside are not as slow as they were. Something is coming up to speed, and it is you. {crew}: 'We have stayed too long. I do not know how I know that.'"), Theme.TextDim);
        right.Head(body, "The last order");
        right.Para(small, Fill("'All ships. The enemy is destroyed. Hold position until relieved.' Dated by the pocket's clock one second ago. They won. What they are firing at has been dead since before there was a road here. Nobody ever came to relieve them."), Theme.Accent);
        right.Head(body, "Kept");
        right.Para(small, Fill("It closes, without a sound. {crew} is in the middle of a word. Then a dock's lights, a starter's cold seat, a clerk saying a claim was filed. Your ship is in {pocket}, with its hold. It comes back in {days} days."), Theme.Text);
        right.Para(small, Fill("The port goes out like a bad frame. You are in your own seat in {pocket}, the hull cold, every board dark. {crew}'s word finishes. To them it is the same second. The hold is as it was. The chronometer disagrees with everything."), Theme.Text);
        right.Para(small, Fill("The boards come up one at a time. The coffee is still warm. Behind you the count of the fleet has gone up by one more than you left, and it is not you. Go."), Theme.Text);
        // WreckText is called with fixed arguments and drawn without Fill.
        right.Para(small, SunderedStandard.WreckText("Sundered Standard", "Handfast", 123456), Theme.TextDim);
    }

    /// <summary>
    /// notes is built from two NoteText results joined by NotesText, and it replaces the base notes
    /// value used by other lines.
    /// </summary>
    private static Dictionary<string, string> WakeSample() => new()
    {
        ["garden"] = "HIP 40702", ["nextvault"] = "TYC 2210-0914-1", ["keeper"] = WakeGarden.Keepers[0],
        ["herd"] = "12",
        ["notes"] = WakeGarden.NotesText([WakeGarden.NoteText(1, 3, 3), WakeGarden.NoteText(0, 1, 1)]),
    };

    private static void WakeSheet(Column right, UiFont small, UiFont body, Func<string, string> Fill)
    {
        right.Head(body, "The tick");
        right.Para(small, WakeGarden.HookText("HIP 40702"), Theme.Text);
        // The approach beats are literal texts whose only tokens are keeper and crew.
        string[] approach =
        [
            "An old band, no call sign. '{keeper}. Slow down. Under sixty. They only ask the once, and it does not feel like asking.'",
            "Every filament on the nearest of them comes round to point at you. Then the pulse. Your shields go down by a third and the ship is somewhere else. {keeper}: 'Sixty. I did say.'",
            "{keeper}: 'That one is falling sunward. Nothing wrong with it but gravity. Get between it and the star and lean. Slowly. It has been falling for a while and it can wait.'",
            "{keeper}: 'That one has come off the end of the row. Get round the far side of it, the outside, and walk it home. It weighs more than your whole family has ever owned.'",
            "The shell rolls the wrong way under your bow, a very long way, without any sound. {keeper}: 'Other side. You are pushing it where it was already going.'",
            "It settles back. A shell that size does not notice being moved. You have now done, once, the only job anything here has ever had.",
        ];
        foreach (string line in approach) right.Para(small, Fill(line), Theme.Text);
        right.Head(body, "The harvest, the wither, the pod of the day");
        string[] lines =
        [
            "The rows have filled in where you cut. It would have done that if you had never come, and if nobody ever had. {keeper}: 'One. Good. You can count. Most do it once and then find they have to think about it.'",
            "The rows you cut from have gone grey as far out as you can read. The herd has gone round the far side and your scanner cannot find it. {keeper}: 'A week. It comes back. Nobody here is angry, nobody here is keeping track of you.'",
            "Still grey. Nothing is ripe and the herd does not come round. {keeper}: 'Give it the week. It has had worse than you. It had a war once. You can see the rows they lost.'",
            "The grey has gone out of the rows. The herd comes back round at the same pace, on the same line. {keeper}: 'There. It has already forgotten. Have you?'",
            "A single Ancestor Seed, in your hold, in a kernel like a black river stone. Whatever is in it died out before your star had planets. {crew} wants it strapped down, and is not sure why.",
            "One pod in the near row has split down its seam. It was not ripe yesterday. Lie against it for twenty seconds, under sixty, and take what it lets go.",
            "The shell gives up its kernels, cold and hard as shot. It will be another day before the next one. {keeper}: 'Sell it, plant it, I do not care. It was never for you. It was never for anyone who is still around.'",
            "The kernels drift off your bow and go on drifting. You have no room for them. {keeper}: 'Clear your hold. There is plenty of time. It is the only thing there is plenty of.'",
            "Nobody says anything for a minute, on any ship in the system. Whoever aboard was hurt is not hurt now. Nobody here did that. Nobody thinks to log it.",
            "The bearing runs on past the charts you carry, toward nothing anyone has written down. {crew} rules the line off anyway. Somebody ought to have it.",
        ];
        foreach (string line in lines) right.Para(small, Fill(line), Theme.Text);
        right.Head(body, "The wait and the wake");
        foreach (string line in WakeGarden.VisitTexts) right.Para(small, Fill(line), Theme.Text);
        right.Para(small, Fill("They have stopped grazing. All {herd} of them are coming round, from every side, into a line about a point. It has taken a minute for you to understand that it is a ring, and that there is a place in it with nobody there. {keeper}: 'Well. Go on, then.'"), Theme.Accent);
        // Here the seconds are printed as they are, without the :0 format the other timed lists
        // use.
        foreach (var (secs, beat) in WakeGarden.WakeBeats) right.Para(small, $"[{secs} s] {Fill(beat)}", Theme.Text);
        right.Para(small, Fill("The ring comes apart round you, not in any hurry. Every filament is on you. {keeper}: 'Thirty-one years and it has never done that for me. Try again, and try being nobody.'"), Theme.TextDim);
        // Each garden encounter is drawn only if the catalogue has it. Speaker and hook text both
        // go through Fill.
        foreach (string id in new[] { "garden.harvest", "garden.bloom", "garden.message" })
            if (EncounterCatalog.Default.Find(id) is { } scenario)
            {
                right.Para(small, $"[{Fill(scenario.Hook.Speaker)}] {Fill(scenario.Hook.Text)}", Theme.Text);
                foreach (StepDef step in scenario.Steps)
                {
                    right.Para(small, Fill(step.Text), Theme.Text);
                    foreach (var choice in step.Choices)
                    {
                        right.Para(small, $"> {Fill(choice.Label)}", Theme.Accent);
                        // ReferenceEquals picks out the first choice by identity, so only that
                        // choice's first outcome is printed, and only when its text is not empty.
                        // The first choice therefore needs at least one outcome.
                        if (ReferenceEquals(choice, step.Choices[0]) && choice.Outcomes[0].Text.Length > 0)
                            right.Para(small, Fill(choice.Outcomes[0].Text), Theme.TextDim);
                    }
                }
            }
        right.Para(small, Fill("When you start your drive the plume runs a dull green, thick with spores that should not live in hard vacuum. They have got into the bells. {crew} says it will burn out. It does not burn out."), Theme.Text);
        right.Para(small, Fill("In the dust in the gap, cut by others who have stood there. {notes}"), Theme.TextDim);
    }

    /// <summary>
    /// guest replaces the base value with the first lodger's captain. day 212, ago 211 days and
    /// DueText(212, true) are given matching numbers.
    /// </summary>
    private static Dictionary<string, string> LodgerSample() => new()
    {
        ["hulk"] = "HIP 18002", ["ring"] = "TYC 2210-0914-1", ["port"] = "LP 955-30", ["guest"] = Lodger.Guests[0].Captain,
        ["guestship"] = Lodger.Guests[0].Ship, ["day"] = "212", ["firstplace"] = "HIP 15897",
        ["ago"] = "211 days", ["due"] = Lodger.DueText(212, true),
    };

    private static void LodgerSheet(Column right, UiFont small, UiFont body, Func<string, string> Fill)
    {
        right.Head(body, "The greeting");
        right.Para(small, Lodger.HookText("HIP 18002"), Theme.Text);
        right.Head(body, "The table");
        right.Para(small, Fill("The dock arm takes you before you have asked, and shuts. Every alarm aboard goes at once. Plates split, the shields go out like a lamp. Then it is very quiet and the lock is open, and someone is holding a towel."), Theme.Accent);
        // Unlike the garden block, every outcome of every choice is printed for these scenarios.
        foreach (string id in new[] { "lodger.table", "lodger.table_soft", "lodger.count", "lodger.choice" })
            if (EncounterCatalog.Default.Find(id) is { } scenario)
            {
                right.Para(small, $"[{Fill(scenario.Hook.Speaker)}] {Fill(scenario.Hook.Text)}", Theme.Text);
                foreach (StepDef step in scenario.Steps)
                {
                    right.Para(small, Fill(step.Text), Theme.Text);
                    foreach (var choice in step.Choices)
                    {
                        right.Para(small, $"> {Fill(choice.Label)}", Theme.Accent);
                        foreach (OutcomeDef outcome in choice.Outcomes) right.Para(small, Fill(outcome.Text), Theme.TextDim);
                    }
                }
                // The table's aftermath is drawn right after lodger.table, so these texts sit
                // between it and lodger.table_soft.
                if (id == "lodger.table")
                {
                    right.Para(small, Fill("Your shields come up by themselves, cleanly, with nobody at the board. {crew}: 'I did not do that.' Nobody at the table looks round."), Theme.Text);
                    right.Para(small, Fill("The plates the arm split are lying flat again. {crew} goes down to look with a torch and comes back without saying what they saw."), Theme.Text);
                    right.Para(small, Fill("Your hull reads whole. It reads better than it did when you came in. Something in your own mouth tastes of the ship. The frame across from you folds every joint it has into the shape of a smile. It learned that from a recording too."), Theme.Accent);
                    right.Para(small, Fill(Lodger.SharedFoodText("Kestrel")), Theme.TextDim);
                    right.Para(small, Fill("Nobody raises a voice. The dish goes back. Ithe folds its frame down to your height. 'You were not hungry. We will remember that, and in seven days we will ask again.' The arm opens and you are outside with your hull still split."), Theme.TextDim);
                }
            }
        right.Head(body, "The last room");
        // Guest beats are timed in seconds and printed with no decimals.
        foreach (var (secs, beat) in Lodger.GuestBeats) right.Para(small, $"[{secs:0} s] {Fill(beat)}", Theme.Text);
        right.Para(small, Fill("The deck lets go of {guest} with a sound like a tooth. The lights go down in the order they move in spring, and the hull begins to come apart, politely, room by room. Each room has someone in it and each one is coming for you."), Theme.Accent);
        right.Para(small, Fill("The rooms go home, one lit door after another. They were never in a hurry. {guest} is back in his deck when you look. 'Don't,' he says. 'It is all right. You tried. Sit a minute.'"), Theme.TextDim);
        right.Para(small, Lodger.WreckText(Lodger.Guests[0].Ship, "LP 955-30"), Theme.Text);
        right.Para(small, Lodger.NewsText("Kestrel", "HIP 18002"), Theme.TextDim);
        right.Para(small, "Ithe's parting gift has been sitting in your lock for some time. Two ingots of old-maker alloy in a clean cloth, folded in a way nobody on your ship knows how to fold. It is warm.", Theme.Text);
        right.Head(body, "The year");
        // The beat on day 365 is drawn in Accent, and every other day in plain text.
        foreach (var (day, beat) in Lodger.YearBeats) right.Para(small, $"[day {day}] {Fill(beat)}", day == 365 ? Theme.Accent : Theme.Text);
        right.Para(small, Fill("Two pieces of the Landlady have come out of the dark under their own power, whole compartments with the lights on, and someone is standing in each lit door. They have brought a towel. Nobody here is angry. Run or kill them."), Theme.Accent);
        right.Head(body, "The hail, ever after");
        // Three alternative hails are drawn one after another, each through Fill.
        foreach (string line in new[]
        {
            "'Occupied,' says the carrier, as it says to anyone. Then, on a band nobody else has: 'Your room is aired. Your feet are not wiped. Good evening.'",
            "'Welcome home,' says the carrier, without being asked, and there is a voice behind it talking at a table. You know the voice. It is asking someone to pass the salt. {crew} turns it down and does not look at you.",
            "The lit window goes dark as you come into range and stays dark until you leave. The carrier says one word, once, and it is not the polite one. There is a room's width of hull missing, and the household has already closed up round it.",
        }) right.Para(small, Fill(line), Theme.Text);
    }

    /// <summary>
    /// Supplies the Bell tokens, including the beacons count given as the string 412.
    /// </summary>
    private static Dictionary<string, string> BellSample() => new()
    {
        ["beacon1"] = "TYC 2210-0914-1", ["beacon2"] = "HIP 40233", ["beacon3"] = "Gliese 411", ["fourth"] = "HD 80606",
        ["cross"] = "LHS 1140", ["bellport"] = "Handfast", ["beacons"] = "412",
    };

    private static void BellSheet(Column right, UiFont small, UiFont body, Func<string, string> Fill)
    {
        right.Head(body, "The logged tick");
        right.Para(small, Bell.HookText("TYC 2210-0914-1", "HIP 40233"), Theme.Text);
        // The heading shows how many ticks Bell.Ticks holds, and the stroke time prints as 1140.
        right.Head(body, $"The chime: {Bell.Ticks.Length} ticks closing up, one stroke at {1140d:0} s");
        // The beat at exactly 1140 seconds is drawn in Accent to match the heading. The test is an
        // exact double comparison, so a beat at 1140.5 would be drawn plainly.
        foreach (var (secs, beat) in Bell.Beats)
            right.Para(small, $"[{secs:0} s] {Fill(beat)}", secs == 1140d ? Theme.Accent : Theme.Text);
        right.Head(body, "The chart");
        right.Para(small, Bell.RungOnText("Kestrel", "LHS 1140"), Theme.Text);
        // The interpolated string has no holes, so it prints exactly as written.
        right.Para(small, $"Three sheets and no room in the hold for one more sheet of anything. Cade looks at your manifest, reads the bearings into your log instead, and burns the sheets. 'Now it is only you who knows. Try not to die.'", Theme.TextDim);
        right.Para(small, Bell.NewsText("Kestrel", "LHS 1140"), Theme.TextDim);
    }

    /// <summary>
    /// Every Auditor value is a ready-made string: left is already 1,200 with its separator, and
    /// carried is a whole sentence.
    /// </summary>
    private static Dictionary<string, string> AuditorSample() => new()
    {
        ["hulk"] = "TYC 2210-0914-1", ["coldstore"] = "Coldstore", ["receipt"] = "Handshake",
        ["stamp"] = "14:06:11.000", ["aboard"] = "4", ["acted"] = "7", ["left"] = "1,200",
        ["carried"] = "Coldstore shelves the seat a few degrees above nothing, beside the others. The archivist reads your certificate. 'Accurate. It will wake if a vote wakes it.' A pause. 'No vote will.'",
        ["days"] = "14",
    };

    private static void AuditorSheet(Column right, UiFont body, UiFont small, Func<string, string> Fill)
    {
        string D(string t) => Fill(t).Replace("{witness}", Fill("You moved at line {acted}. We have no column for that. We are asking you anyway."));

        right.Head(body, "The call and the clock");
        right.Para(small, Auditor.HookText("TYC 2210-0914-1"), Theme.Text);
        right.Para(small, Fill("The chime from {hulk}, on the second. {left} seconds remain in the closing. It will not wait for you, and it will not hurry."), Theme.TextDim);

        right.Head(body, "Deck two: twelve lines, held still");
        // The petitions are drawn as they are, without Fill.
        foreach (string line in Auditor.Petitions) right.Para(small, line, Theme.Text);
        right.Para(small, Fill("The reading stops. 'Action logged at line {acted}. A witness does not act. The count returns to one.' Then, at the same spacing: 'We had eleven years to make that mistake. We did not make it.'"), Theme.Hull);

        right.Head(body, "The seat");
        // For the seat encounter only the choice labels are shown, with no outcomes; hook and step
        // texts go through D.
        if (EncounterCatalog.Default.Find("auditor.seat") is { } pick)
        {
            right.Para(small, $"[{pick.Hook.Speaker}] {D(pick.Hook.Text)}", Theme.Text);
            foreach (StepDef step in pick.Steps)
            {
                right.Para(small, D(step.Text), Theme.Text);
                foreach (ChoiceDef choice in step.Choices) right.Para(small, $"> {choice.Label}", Theme.Accent);
            }
        }
        right.Para(small, Fill("You received twelve lines and did nothing. It is the only thing we have in common."), Theme.TextDim);

        right.Head(body, "The ends");
        right.Para(small, Auditor.DeckClosedText(3), Theme.TextDim);
        right.Para(small, Fill("'Burn at forty seconds from your mark. Recommended standoff 1,500 m. This is not a threat. It is a figure.'"), Theme.TextDim);
        right.Para(small, Fill("Coldstore shelves it as an archive. It answers queries. You ask about the Low Grove reservoir and it returns the reading, correct, at once, with no flag and no note. That is what kind came to."), Theme.Text);
        // 614 seconds at 12 cr is exactly 7,368. The next receipt shows the rounded-down 7,000.
        // Both use Replace alone, not Fill.
        right.Para(small, "Receipt. Witnessed {count} seconds at 12 cr: {paid} cr, exact. No rounding was applied.".Replace("{count}", "614").Replace("{paid}", "7,368"), Theme.Text);
        right.Para(small, "Receipt. Witnessed {count} seconds at 12 cr. Certificate: kind, so the sum is rounded down, to {paid} cr. The difference has been allocated to nothing.".Replace("{count}", "614").Replace("{paid}", "7,000"), Theme.Text);
        right.Para(small, Fill("The chime stops, on the second. {hulk} has completed itself: three decks, one core, no witness. Entered: 'No witness present. Nothing is owed.' The Tally will call again in {days} days. It has other closings."), Theme.Hull);
    }

    /// <summary>
    /// Indexes Choir.LostShips from 0 to 5, so it needs at least six entries. said1 and said3
    /// repeat the fourth and second lost ships.
    /// </summary>
    private static Dictionary<string, string> ChoirSample() => new()
    {
        ["seam"] = "TYC 1303-1427-1", ["port"] = "Coldharbour",
        ["days"] = 19.ToString(System.Globalization.CultureInfo.InvariantCulture),
        ["lost1"] = Choir.LostShips[0], ["lost2"] = Choir.LostShips[1], ["lost3"] = Choir.LostShips[2],
        ["lost4"] = Choir.LostShips[3], ["lost5"] = Choir.LostShips[4], ["lost6"] = Choir.LostShips[5],
        ["said1"] = Choir.LostShips[3], ["said2"] = "Dagny Hale", ["said3"] = Choir.LostShips[1],
    };

    private static void ChoirSheet(Column right, UiFont body, UiFont small, Func<string, string> Fill)
    {
        // Runs Fill, then replaces the name, asked, crew and ship tokens with fixed values, with
        // asked taken from Choir.Ordinal(3).
        string Dialog(string t) => Fill(t).Replace("{name1}", Choir.LostShips[3]).Replace("{name2}", Choir.LostShips[0])
            .Replace("{name3}", "Dagny Hale").Replace("{asked}", Choir.Ordinal(3))
            .Replace("{crewname2}", "Tomas Rell").Replace("{crewname}", "Dagny Hale").Replace("{shipname}", "Kestrel");

        right.Head(body, "The note");
        right.Para(small, Choir.HookText("Coldharbour", "TYC 1303-1427-1"), Theme.Text);
        // Only steps 3 and 7 show their held beats, each under its own heading.
        foreach (int step in new[] { 3, 7 })
        {
            right.Head(body, $"Held at step {step}");
            foreach (string line in Choir.BeatsOf(step)) right.Para(small, $"[held] {Fill(line)}", Theme.TextDim);
        }
        right.Para(small, Fill("Small pieces of hull turn slowly round the wreck. Nothing here has been salvaged. Everyone who came this far had something else to do."), Theme.TextDim);

        var catalog = EncounterCatalog.Default;
        // Five story scenes from Choir.SceneOf plus the copy scene. Each one present in the
        // catalogue is titled and drawn with every choice and outcome passed through Dialog.
        foreach (string id in new[] { Choir.SceneOf(2), Choir.SceneOf(4), Choir.SceneOf(5), Choir.SceneOf(6), Choir.SceneOf(7), "choir.copy" })
            if (catalog.Find(id) is { } scenario)
            {
                right.Head(body, scenario.Title);
                right.Para(small, $"[{Dialog(scenario.Hook.Speaker)}] {Dialog(scenario.Hook.Text)}", Theme.Text);
                foreach (StepDef step in scenario.Steps)
                {
                    right.Para(small, Dialog(step.Text), Theme.Text);
                    foreach (ChoiceDef choice in step.Choices)
                    {
                        right.Para(small, $"> {Dialog(choice.Label)}", Theme.Accent);
                        foreach (OutcomeDef outcome in choice.Outcomes) right.Para(small, Dialog(outcome.Text), Theme.TextDim);
                    }
                }
            }

        right.Head(body, "After the choice");
        right.Para(small, Fill("The dead air at {seam} draws in. Not far. Every pilot after you will find the edge is not where it was, and will not know why. It is in the Almanac now, with your name and not the seam's."), Theme.Text);
        right.Para(small, Fill("It sings your three names back to you, better than you did. One of them was never asked for. The dead air at {seam} does not move, and something in it thanks you for the new one."), Theme.Text);
        right.Para(small, "The dead air here knows the tune. Something hums the first bar as you come in, and stops when you listen.", Theme.TextDim);
        // Hallucination lines are tagged [answered] and follow lines [silent], so both endings'
        // texts can be read side by side.
        foreach (string line in Choir.Hallucination) right.Para(small, $"[answered] {Fill(line)}", Theme.TextDim);
        foreach (string line in Choir.FollowLines) right.Para(small, $"[silent] {Fill(line)}", Theme.TextDim);

        right.Head(body, "Walked out (back in 3 days)");
        right.Para(small, Fill("The comm comes back on the way out. Your log says you were never hailed. Something kept what it had: a second of your voice, your ship's ID, how you press the key. In three days {seam} will be calling again."), Theme.Hull);
    }

    /// <summary>
    /// Supplies the Unshared tokens; named comes from ChemicalName with fixed arguments.
    /// </summary>
    private static Dictionary<string, string> UnsharedSample() => new()
    {
        ["cell"] = Unshared.Cells[0], ["cellsystem"] = "TYC 1303-1427-1", ["drop"] = "Coldharbour", ["moot"] = "Wetdock",
        ["buyer"] = "Lees", ["given"] = "Dagny Hale", ["firstport"] = "Wetdock", ["lastport"] = "Coldharbour", ["jobs"] = "214",
        ["named"] = Unshared.ChemicalName(2, 1, 1, 0),
    };

    private static void UnsharedSheet(UiContext ui, Column left, Column right, UiFont body, UiFont small, Func<string, string> Fill)
    {
        right.Head(body, "The beacon, the moot's notice, the bearing");
        right.Para(small, Unshared.BeaconText("Coldharbour", false), Theme.Text);
        right.Para(small, Unshared.NoticeText(Unshared.Cells[0]), Theme.Text);
        right.Para(small, Unshared.BeaconText("Coldharbour", true), Theme.TextDim);
        right.Para(small, Fill("A bearing to {cell} comes up on your plot. Nobody sent it. The site is marked now, with no lamp and no registry, in {cellsystem}."), Theme.TextDim);
        right.Head(body, "Refused or walked out on (back in 7 days)");
        right.Para(small, Fill("The vial is gone from your hold. Nobody moved it. In seven days the beacon at {drop} starts again. It still has the name."), Theme.Hull);

        var catalog = EncounterCatalog.Default;
        // Beats 2 to 6 are headed Taste 1 to 5 by subtracting one. A beat whose scene is not in
        // the catalogue is skipped whole, held lines included.
        foreach (int beat in new[] { 2, 3, 4, 5, 6 })
            if (catalog.Find(Unshared.SceneOf(beat)) is { } scenario)
            {
                right.Head(body, $"Taste {beat - 1}: {scenario.Title}");
                foreach (string line in Unshared.BeatsOf(beat)) right.Para(small, $"[held] {Fill(line)}", Theme.TextDim);
                right.Para(small, $"[{scenario.Hook.Speaker}] {Fill(scenario.Hook.Text)}", Theme.Text);
                foreach (StepDef step in scenario.Steps)
                {
                    right.Para(small, Fill(step.Text), Theme.Text);
                    foreach (ChoiceDef choice in step.Choices)
                    {
                        // Labels are printed without Fill, while hook, step and outcome texts are
                        // filled.
                        right.Para(small, $"> {choice.Label}", Theme.Accent);
                        foreach (OutcomeDef outcome in choice.Outcomes) right.Para(small, Fill(outcome.Text), Theme.TextDim);
                    }
                }
            }

        right.Head(body, "The decision, the party, the end");
        right.Para(small, Fill("One band, very quiet, from every thread in {cell} at once. They say I in every breath. They have said I for four hundred years. 'If you take it home,' they say, 'forgive us.'"), Theme.Text);
        right.Para(small, Unshared.FollowText("Mara Voss", Unshared.EndingName(2)), Theme.TextDim);
        right.Para(small, Fill("The Brine has a word for you now: {named}. A word in Brine is a thing that has been tasted. You read a little more of it than you did this morning."), Theme.TextDim);
        right.Para(small, Fill("The Brine has a word for you now: {named}. You know how it tastes. You know who else has it in their mouth."), Theme.TextDim);
        right.Para(small, "The vial is in your hold. You lost that hold. It is sealed, and it swirls when you look, and it has the name.", Theme.TextDim);

        left.Head(body, "The frame 'Tasted' (the stand-in in code), at its sizes");
        // Reserves 190 px in the left column, which fits the largest 176 px preview plus its 4 px
        // top offset.
        var band = left.Take(190);
        float sx = band.X;
        // Each preview is scaled against a base size of 96: 176 draws at about 1.83, 96 at 1 and
        // 56 at about 0.58. The cells start at offsets 0, 204 and 328, with 28 px between them.
        foreach (float size in new[] { 176f, 96f, 56f })
        {
            var cell = new UiRect(sx, band.Y + 4, size, size);
            // A dark backing rectangle is drawn first, so the frame is seen against a fixed colour
            // at every size.
            ui.Draw.Rect(cell, Theme.Rgba(26, 28, 34, 255));
            ProfileFrames.DrawFrame(ui.Draw, "enc.frame.tasted", cell, size / 96f);
            sx += size + 28;
        }
    }

    /// <summary>
    /// (Step, Pick) pairs for steps 2 to 8, passed to Overwinter.Walk. Changing them changes the
    /// sample table count and which seat is first in Gone.
    /// </summary>
    private static readonly (int Step, int Pick)[] SampleChoices =
    [
        (2, 1), (3, 1), (4, 1), (5, 0), (6, 0), (7, 1), (8, 0),
    ];

    /// <summary>
    /// A top-down text cursor over one fixed-width strip of the sheet. Every method draws at the
    /// current _y and then moves it down, and nothing moves it back up, so the layout is decided
    /// purely by call order.
    /// </summary>
    private sealed class Column
    {
        public Column(UiContext ui, float x, float y, float width)
        {
            this.ui = ui;
            this.x = x;
            this.width = width;
            this._y = y;
        }
        /// <summary>
        /// Leaves 8 px above the heading and font.LineHeight + 2 below it, and always draws in
        /// Theme.Text whatever the section.
        /// </summary>
        public void Head(UiFont font, string text)
        {
            _y += 8;
            ui.Draw.Text(font, x, _y, text, Theme.Text);
            _y += font.LineHeight + 2;
        }
        public void Line(UiFont font, string text, uint colour) { Para(font, text, colour); }
        // A block this column leaves free, so a picture can sit where the words stop.
        public UiRect Take(float height)
        {
            var rect = new UiRect(x, _y, width, height);
            _y += height;
            return rect;
        }
        /// <summary>
        /// Wraps the text to the column width and moves down one line height per wrapped line, then
        /// adds 4 px. Three wrapped lines at a line height of 20 move the cursor by 64.
        /// </summary>
        public void Para(UiFont font, string text, uint colour)
        {
            foreach (string line in font.Wrap(text, width))
            {
                ui.Draw.Text(font, x, _y, line, colour);
                _y += font.LineHeight;
            }
            _y += 4;
        }
        /// <summary>
        /// x and width are fixed when the column is built; _y is its only changing state and is
        /// shared by every call on this column.
        /// </summary>
        private readonly UiContext ui;
        private readonly float x;
        private readonly float width;
        private float _y;
    }
}
