/*
 * Renders the gallery sheets for visual checks. Each public Run method builds fixed sample data,
 * opens the real panels or HUD on a fresh UiContext, and draws a few frames. Every frame follows
 * the same order: BeginClassicFrame on the renderer, BeginFrame on the context, the panel draws,
 * then UiRenderer.Render. Only the last frame stays in the back buffer. Finish then saves that
 * buffer as a PNG and, when a golden path is given, either overwrites the golden or compares
 * against it, returning 0 for success and 1 for a failed comparison. The Canned and InsuredFleet
 * helpers supply the sample data, and CannedCrew is used by both the crew and bar sheets.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using So.Assistant;
using So.Client.Gfx;
using So.Client.Mining;
using So.ClientCore;
using So.Contracts;
using So.UI;
using So.Sim;
using So.Sim.Fitting;
using So.Sim.Music;
using So.Sim.World;
using So.Sim.Economy;
using So.Sim.Mining;
using So.Sim.Net;
using So.Sim.Skills;
using So.Sim.Social;
using StbImageSharp;
using BodyKind = So.Sim.World.BodyKind;

namespace So.Client;

/// <summary>--gallery: the interface standard's sheets, rendered through the real UiContext and
/// compared to a golden.</summary>
internal static class UiGallery
{
    /// <summary>
    /// Ten cargo names that Run cycles through to fill its forty-row list. Row i uses entry i % 10,
    /// so every name appears four times.
    /// </summary>
    private static readonly string[] Cargo =
    {
        "Hull plating", "Refined fuel", "Survey data", "Ice cores", "Medical gel",
        "Reactor coils", "Water", "Basalt fibre", "Spore cultures", "Machine parts",
    };

    /// <summary>--gallery classcards: the real classification lines of one star per spectral family
    /// and of sample worlds, each world drawn through the HUD's own selection card.</summary>
    public static int RunClassCards(Renderer renderer, UiRenderer uiRenderer, UiFont title, UiFont body, UiFont small, UiFont tiny, string outPath)
    {
        // The width and height come from the renderer's back buffer, and every rectangle on this
        // sheet is laid out against them.
        int w = renderer.Width, h = renderer.Height;
        var ui = new UiContext();
        var hud = new Hud(title, body, small, tiny);
        var galaxy = Galaxy.Launch;
        // Lists every system by probing ids 0 to AllCount − 1. OfType<StarSystem>() drops any null
        // result from Find, so gaps in the id range leave no holes in the list.
        var systems = Enumerable.Range(0, galaxy.AllCount).Select(i => galaxy.Find((uint)i)).OfType<StarSystem>().ToList();

        // The home system and three named homes, then the first generated system of each remaining family.
        var stars = new List<StarSystem> { galaxy.Systems[0], galaxy.HomeNamed("ai", "Clockface")!, galaxy.HomeNamed("ai", "Coldstore")!, galaxy.HomeNamed("organic", "Tidepool")! };
        // One predicate per star family, tested in this order. A, B and O spectral letters share
        // one slot, and the last four slots test the star class rather than the spectral letter.
        Func<StarSystem, bool>[] starPicks = { s => s.Spectral.Letter == 'K', s => s.Spectral.Letter == 'M', s => s.Spectral.Letter == 'F',
            s => s.Spectral.Letter is 'A' or 'B' or 'O', s => s.Star == StarClass.Supermassive, s => s.Star == StarClass.NeutronStar,
            s => s.Star == StarClass.BlackHole, s => s.Star == StarClass.HotSupergiant };
        foreach (var pick in starPicks)
        {
            // Only generated systems are searched, so a hand-built home already on the list cannot
            // be picked again. A family with no generated match adds no card and leaves no gap.
            var found = systems.FirstOrDefault(s => !s.HandBuilt && pick(s));
            if (found is not null) stars.Add(found);
        }

        // Named worlds of the home system and the two homes, then the first generated world of each class.
        var worlds = new List<(StarSystem, SystemBody)>();
        // Single throws unless exactly one body in the home system has this name. A renamed or
        // duplicated body therefore stops the sheet rather than drawing the wrong world.
        worlds.Add((galaxy.Systems[0], galaxy.Systems[0].Bodies.Single(b => b.Name == "Earth")));
        worlds.Add((galaxy.Systems[0], galaxy.Systems[0].Bodies.Single(b => b.Name == "Mars")));
        worlds.Add((galaxy.Systems[0], galaxy.Systems[0].Bodies.Single(b => b.Name == "Jupiter")));
        worlds.Add((galaxy.Systems[0], galaxy.Systems[0].Bodies.Single(b => b.Name == "Venus")));
        // This is the same exact-name lookup used for the home-system worlds, applied to any
        // system. It also throws on zero or several matches.
        Func<StarSystem, string, SystemBody> find = (s, name) => s.Bodies.Single(b => b.Name == name);
        worlds.Add((galaxy.HomeNamed("ai", "Coldstore")!, find(galaxy.HomeNamed("ai", "Coldstore")!, "Coldstore")));
        worlds.Add((galaxy.HomeNamed("organic", "Tidepool")!, find(galaxy.HomeNamed("organic", "Tidepool")!, "Tidepool")));
        // One predicate per world class, each taking the system as well as the body. This lets the
        // Snowball pick exclude hand-built systems and the Ocean pick require a Calcine planet.
        Func<StarSystem, SystemBody, bool>[] worldPicks =
        {
            (_, b) => b.Sudarsky is SudarskyClass.I or SudarskyClass.II,
            (_, b) => b.Size == SizeClass.Terran && b.Class == PlanetClass.Rock,
            (_, b) => b.Class == PlanetClass.Ice,
            (_, b) => b.Class == PlanetClass.Frozen,
            (s, b) => b.Class == PlanetClass.Snowball && !s.HandBuilt,
            (s, b) => b.Class == PlanetClass.Ocean && s.Faction == "Calcine" && b.Kind == BodyKind.Planet,
        };
        foreach (var pick in worldPicks)
        {
            // Flattens all systems into (system, body) pairs in id order and takes the first
            // generated match. With no match, FirstOrDefault on a tuple yields (null, null), which
            // the next line tests through hit.s.
            var hit = systems.SelectMany(s => s.Bodies.Select(b => (s, b)))
                .FirstOrDefault(x => !x.s.HandBuilt && pick(x.s, x.b));
            if (hit.s is not null) worlds.Add(hit);
        }

        // The same sky constants are built in every sheet from the back-buffer size alone. The
        // background drawn by BeginClassicFrame therefore depends only on the resolution.
        var camera = new SkyConstants
        {
            Camera = new Vector4(0f, 0f, w / 140f, 0f),
            Screen = new Vector4(w, h, 0f, 0f),
        };
        // The star cards fill a 400 px column at the left edge. The world cards use 300 px columns
        // with a 16 px gap, starting at x = 450.
        const int StarCardW = 400, Gap = 16, ColumnW = 300;
        // Both frames redo the whole layout from scratch, because the star and world y positions
        // are local to the frame body.
        for (int frame = 0; frame < 2; frame++)
        {
            renderer.BeginClassicFrame(in camera);
            // Scale is 1, the pointer sits at (4, 4) with the button up, and the wheel is 0. No
            // input changes between the two frames.
            ui.BeginFrame(w, h, 1f, new Vector2(4f, 4f), false, wheel: 0f);
            // The full-screen dark fill is drawn first so every later panel and label sits on top
            // of it.
            ui.Draw.Rect(new UiRect(0, 0, w, h), Theme.Rgba(6, 9, 15, 255));
            ui.Label(title, 24f, 18f, "PW7 / PW8 · real classification and suitability", Theme.Text);
            ui.Label(small, 24f, 18f + title.LineHeight, "Star lines as the galaxy and sector map cards show them; world cards are the HUD's own selection card (Classification, Suitability).", Theme.TextDim);

            // The first star card starts 30 px plus one title line and one small line from the
            // top. That leaves 12 px between the subtitle and the cards.
            float yStars = 30f + title.LineHeight + small.LineHeight;
            foreach (var s in stars)
            {
                // Card height is 12 + small line + body line + 10 px of padding. With a 16 px
                // small font and a 20 px body font, a card is 58 px tall, and yStars advances by
                // 66 px per card.
                var r = new UiRect(24f, yStars, StarCardW, 12f + small.LineHeight + body.LineHeight + 10f);
                ui.Panel(r);
                ui.Label(small, r.X + 10f, r.Y + 6f, s.Name.ToUpperInvariant() + "  ·  " + s.Faction, Theme.Accent);
                // The class line comes from ClassificationText.Star with the star's class and
                // spectral type, the same helper named in the sheet's subtitle.
                ui.Label(body, r.X + 10f, r.Y + 8f + small.LineHeight, ClassificationText.Star(s.Star, s.Spectral), Theme.Text);
                yStars += r.H + 8f;
            }

            // This frame state is reused for every world card. Each iteration overwrites its
            // sector, position and body lines before drawing.
            var frameState = new HudFrame { Position = new Vec2(1e9, 1e9), Sector = "" };
            float y0 = 30f + title.LineHeight + small.LineHeight;
            // Four running column bottoms for a masonry layout, all starting at the same top as
            // the star column.
            var y = new float[4] { y0, y0, y0, y0 };
            for (int i = 0; i < worlds.Count; i++)
            {
                var (s, b) = worlds[i];
                // Chooses the shortest column, and Array.IndexOf takes the leftmost one on a tie.
                // For example, with bottoms {300, 250, 250, 400}, the card goes in column 1.
                int col = Array.IndexOf(y, y.Min());
                frameState.Sector = s.Name;
                // The ship stands just outside the body, so the card reads as a close selection.
                frameState.Position = b.Position + new Vec2(b.Radius + 2400d, 0);
                // The lambda ignores the id it is given and always returns the lines of the
                // current world. Since b is declared inside the loop, each card's lambda captures
                // its own body.
                frameState.BodyLines = id => ClassificationText.Lines(b);
                // Column x positions are 450 + col × 316, giving 450, 766, 1082 and 1398 px.
                hud.CardAt = new Vector2(450f + col * (ColumnW + Gap), y[col]);
                // The card-drawing call returns the height it used. Adding 10 px keeps a gap under
                // each card in that column.
                y[col] += hud.DrawBodyCardForSheet(ui, frameState, b.ToBody()) + 10f;
                // The loop stops only when a card placed in column 3 ends below the screen. Column
                // 3 was the shortest before that card, so the other three columns already reach at
                // least its previous bottom.
                if (col == 3 && y[col] > h) break;
            }
            // Hands the frame's draw list to the GPU renderer. Nothing from this frame shows in
            // the saved image until this call.
            uiRenderer.Render(ui.Draw, w, h);
        }
        // No golden path is passed, so the class-card sheet is only saved and the method returns
        // 0.
        return Finish(renderer, outPath, null, false);
    }

    /// <summary>Draws the sheets with the compiled UI and returns 0 when the golden matches.</summary>
    public static int Run(Renderer renderer, UiRenderer uiRenderer, UiFont title, UiFont body, UiFont small, bool pseudo, string outPath, string? goldenPath, bool updateGolden)
    {
        int w = renderer.Width, h = renderer.Height;
        var ui = new UiContext();

        // Each of the 40 rows gets a localized name and a quantity of i × 7 % 23 + 1, which ranges
        // from 1 to 23. For example, i = 5 gives 35 % 23 = 12, so the row reads ×13.
        var cargo = Enumerable.Range(0, 40)
            .Select(i => Localize(Cargo[i % Cargo.Length]) + $"  ×{i * 7 % 23 + 1}").ToList();
        // The list receives the scroll offset by reference, so a change made in frame 0 is still
        // in place when frame 1 draws.
        float scroll = 0f;

        var camera = new SkyConstants
        {
            Camera = new Vector4(0f, 0f, w / 140f, 0f),
            Screen = new Vector4(w, h, 0f, 0f),
        };
        // Rendered twice: the first frame warms the glyph atlas.
        for (int frame = 0; frame < 2; frame++)
        {
            renderer.BeginClassicFrame(in camera);
            // The pointer at (560, 240) lies inside the cargo list's rectangle, (448, 64) to (788,
            // 384). The −2 wheel value is passed only on frame 0, and frame 1 draws with a zero
            // wheel.
            ui.BeginFrame(w, h, scale: 1f, new Vector2(560f, 240f), false, wheel: frame == 0 ? -2f : 0f);

            ui.Label(title, 24f, 20f, Localize("Interface gallery (So.UI, slice 0)"), Theme.Accent);
            // The card's first action is formatted with the key currently bound to Interact, so
            // the sheet follows the active key bindings.
            ui.Card("station", new UiRect(24, 64, 400, 240), title, body,
                Localize("Brannock Relay"),
                Localize("Independent trade station orbiting a cold moon. Sells hull plating, fuel and survey data. Docking is free for licensed pilots."),
                new[] { Loc.F("Dock ({0})", KeyBindings.Key(GameAction.Interact)), Localize("Hail"), Localize("More") });

            // The cargo list spans 340 × 320 px, directly to the right of the station card.
            ui.List("cargo", new UiRect(448, 64, 340, 320), cargo, body, ref scroll, 7);
            ui.Panel(new UiRect(812, 64, 440, 240));
            ui.Label(title, 828, 76, Localize("Lesson 2: braking"), Theme.Accent);
            float py = 108f;
            // The wrap width is 408 px: the 440 px panel minus 16 px of inset on each side,
            // matching the 828 px label x against the 812 px panel x.
            foreach (string line in small.Wrap(Localize("Hold S to turn your ship around and burn against your motion. The ship stops itself when it is slow enough. Press Space to pause the lesson, or R to rewind to the last step."), 408f))
            {
                ui.Label(small, 828, py, line, Theme.Text);
                py += small.LineHeight;
            }
            // The two buttons sit at y = 330, just under the station card, which ends at 64 + 240
            // = 304 px.
            ui.Button("accept", new UiRect(24, 330, 190, 40), Localize("Accept job"), body);
            ui.Button("decline", new UiRect(234, 330, 190, 40), Localize("Decline"), body);

            uiRenderer.Render(ui.Draw, w, h);
        }
        // The comparison result becomes Run's result: 0 when the golden matches or is updated, 1
        // otherwise.
        return Finish(renderer, outPath, goldenPath, updateGolden);
    }

    /// <summary>
    /// The pilot value picks a canned skill profile: "fresh", "veteran", "pirate", "calcine",
    /// "ossari", or anything else, including null, for a mid-level miner. The tab, explainer,
    /// piracy, route and search values then change what the panel shows.
    /// </summary>
    public static int RunSkills(Renderer renderer, UiRenderer uiRenderer, UiFont title, UiFont body, UiFont small, bool pseudo, string outPath, string? goldenPath, bool updateGolden, UiFont? tiny = null, float scale = 1f, string? pilot = null, string? tab = null, bool explainer = false, bool piracy = false, string? route = null, string? search = null)
    {
        var tr = Loc.Translator;
        int w = renderer.Width, h = renderer.Height;
        var ui = new UiContext();
        var skills = new So.Sim.Skills.SkillSet();
        // At most one of these five flags is true, because each compares the same string with a
        // different literal.
        bool fresh = pilot == "fresh";
        bool veteran = pilot == "veteran";
        bool pirate = pilot == "pirate";
        bool calcine = pilot == "calcine";
        bool ossari = pilot == "ossari";
        // The calcine profile gets ai origin and tech access and three manufacturing skills, with
        // swarm assembly selected. Later profiles are tested only when earlier ones are false.
        if (calcine)
        {
            // The with expression copies the Pilot.None record with the two tech fields changed
            // and leaves Pilot.None itself as it was.
            skills.TechAccess = () => So.Sim.Skills.TechLines.Pilot.None with { Origin = "ai", ActiveTech = "ai" };
            skills.Restore("manufacturing.systems_fab", 2, 0L);
            skills.Restore("manufacturing.hull_assembly", 2, 0L);
            skills.Restore("manufacturing.swarm_assembly", 1, 0L);
            skills.Select("manufacturing.swarm_assembly");
        }
        else if (ossari)
        {
            // The ossari profile sets only the active tech line to organic, leaving origin as in
            // Pilot.None.
            skills.TechAccess = () => So.Sim.Skills.TechLines.Pilot.None with { ActiveTech = "organic" };
            skills.Restore("leadership.crew_command", 2, 0L);
            skills.Restore("leadership.combat_drones", 1, 0L);
            skills.Restore("leadership.symbiont_bonding", 1, 0L);
            skills.Select("leadership.symbiont_bonding");
        }
        else if (pirate)
        {
            // The pirate pilot: line access 2 and a few flight and survey ranks.
            skills.LineAccess = () => 2;
            skills.Restore("flight.running_dark", 2, 0L);
            skills.Restore("flight.jump_drive", 1, 0L);
            skills.Restore("survey.patrol_watch", 1, 300L);
        }
        else if (veteran)
        {
            // The veteran profile restores five mining skills, with extraction at the highest
            // level of any profile shown here.
            skills.Restore("mining.mineral", 5, 0L);
            skills.Restore("mining.extraction", 9, 200000L);
            skills.Restore("mining.small_laser_efficiency", 3, 0L);
            skills.Restore("mining.refining", 6, 0L);
            skills.Restore("mining.metal_ore", 3, 0L);
            skills.Select("mining.extraction");
        }
        else if (!fresh)
        {
            // This branch runs only when no named profile matched and the pilot is not fresh. A
            // fresh pilot therefore keeps an empty SkillSet.
            skills.Restore("mining.extraction", 3, 900L);
            skills.Restore("mining.small_laser_efficiency", 1, 420L);
            skills.Restore("mining.mineral", 1, 640L);
            skills.Restore("mining.refining", 1, 0L);
            skills.Restore("mining.metal_ore", 2, 0L);
            skills.Select("mining.small_laser_efficiency");
        }

        // The panel starts explained unless the explainer sheet is requested; ShowExplainer is
        // then called further down.
        var panel = new SkillsPanel { T = tr, Explained = !explainer };
        // An explicit tab overrides the profile's default line. Pirate's faction name is set only
        // in the no-tab case, while the profile's skills still apply whatever tab is shown.
        if (tab is not null)
            panel.Show(tab);
        else if (fresh)
            panel.Show("flight", "flight.approach");      // a named goal opens on the line where it lies
        else if (veteran)
            panel.Show("mining", "mining.extraction");
        else if (calcine)
            panel.Show("manufacturing", "manufacturing.swarm_assembly");
        else if (ossari)
            panel.Show("leadership", "leadership.symbiont_bonding");
        else if (pirate)
        {
            panel.PirateFaction = "Tithers";
            panel.Show("flight", "flight.patrol_slipping");
        }
        else
            panel.Show("mining", "mining.auto_mine");
        // These three calls run after the opening Show, so they act on the line already chosen
        // above.
        if (explainer) panel.ShowExplainer();
        if (piracy) panel.ShowLine("piracy", true);
        // Tech lines are given the finished SkillSet after all Restore and Select calls on it.
        panel.SetTechLines(skills);
        // A route whose id is not in the skill catalog is ignored without any message. A known
        // route becomes the panel's goal at level 1 before ShowRoute draws it.
        if (route is not null && skills.Catalog.Find(route) is not null)
        {
            panel.Goal = (route, 1);
            panel.ShowRoute(route);
        }
        // A search string is typed into the panel before the first frame, so both frames draw the
        // filtered view.
        if (search is not null) panel.TypeSearchForSheet(search);
        var toast = new XpToast { T = tr };
        if (!fresh && !veteran && !pirate && !calcine && !ossari && tab is null && !explainer)   // the mouth and training sheets don't carry the toast
        {
            // Two toast entries for the default miner: one naming small laser efficiency with 12
            // and one naming metal ore with 2.
            toast.Add(skills.Catalog, "mining.small_laser_efficiency", 12L, 0, 0d);
            toast.Add(skills.Catalog, "mining.metal_ore", 0L, 2, 0d);
        }

        var camera = new SkyConstants
        {
            Camera = new Vector4(0f, 0f, w / 140f, 0f),
            Screen = new Vector4(w, h, 0f, 0f),
        };
        // The skills sheet draws the panel first and the toast second, so the toast lies over the
        // panel.
        for (int frame = 0; frame < 2; frame++)
        {
            renderer.BeginClassicFrame(in camera);
            // The scale argument goes straight to BeginFrame, so the same sheet can be rendered at
            // other UI scales.
            ui.BeginFrame(w, h, scale: scale, new Vector2(4f, 4f), false, wheel: 0f);
            panel.Draw(ui, title, body, small, skills, null, tiny);
            // The toast is centred horizontally and its baseline offset also scales: 24 px at
            // scale 1, 48 px at scale 2. A fixed now of 1.0 gives the same toast state on every
            // run.
            toast.Draw(ui, small, w / 2f, h - 24f * scale, now: 1.0);
            uiRenderer.Render(ui.Draw, w, h);
        }
        return Finish(renderer, outPath, goldenPath, updateGolden);
    }

    /// <summary>--gallery notices: the notice stack beside the flight HUD, holding a recap, a custody
    /// notice, aggregated deliveries, a two-state fleet incident and a wanted notice, with the first tip
    /// card.</summary>
    public static int RunNotices(Renderer renderer, UiRenderer uiRenderer, UiFont title, UiFont body, UiFont small,
        UiFont tiny, bool pseudo, string outPath, string? goldenPath, bool updateGolden)
    {
        // Formats the folded fleet-fight card from the per-outcome counts. It reads the "lost" and
        // "away" keys that the two Incident calls below pass, and GetValueOrDefault yields 0 for
        // an absent key.
        string Fight(IReadOnlyDictionary<string, int> r) => NoticeFeed.FightText("Wolf 359", r.GetValueOrDefault("lost"), r.GetValueOrDefault("away"));
        var tr = Loc.Translator;
        int w = renderer.Width, h = renderer.Height;
        var ui = new UiContext();
        var hud = new Hud(title, body, small, tiny);
        // These skills feed only the goal line in the frame state below.
        var skills = new SkillSet();
        skills.Restore("mining.extraction", 3, 900L);
        skills.Restore("mining.small_laser_efficiency", 1, 420L);

        var notices = new So.ClientCore.NoticeStack();
        // The recap is posted at time 0 as urgent, with its summary and two detail lines.
        // resumeAll is false.
        notices.Recap(So.ClientCore.NoticeLevel.Urgent, Loc.F("While you were away: {0} deliveries ({1:0.#} t), {2} ship lost, {3} reports", 6, 84.5d, 1, 9),
            new[] { Loc.F("{0} delivered {1:0.#} t of {2} in {3}", "Kite", 14d, Loc.Name("Iron"), "Sol"), Loc.F("{0} was destroyed in {1} by {2}", "Moth", "Barnard's Star", "Red Saint") }, resumeAll: false, now: 0);
        // The custody notice nests one Loc.F inside another for the day count and passes an empty
        // string as the third argument.
        notices.Post(So.ClientCore.NoticeLevel.Note, Loc.F("Your goods in custody at {0} go to a recovery auction in {1}{2}.", "Earth", Loc.F("{0} days", 3), ""), now: 1,
            subject: So.ClientCore.NoticeSubject.Custody, subjectId: 0u);
        // Three deliveries are posted at times 2, 3 and 4, each marked as a completion with the
        // same Trader subject and id 0.
        foreach (var (who, ends) in new[] { ("Kite", 2.0), ("Wren", 3.0), ("Heron", 4.0) })
            notices.Post(So.ClientCore.NoticeLevel.Info, Loc.F("{0} delivered {1:0.#} t of {2} in {3}", who, 12d, Loc.Name("Iron"), "Sol"), now: ends,
                subject: So.ClientCore.NoticeSubject.Trader, subjectId: 0u, completion: true);
        // One fleet fight, two ships: both incidents share a key, so they fold into one card.
        notices.Incident("fleet-fight:7", "away", So.ClientCore.NoticeLevel.Note, Fight, Loc.F("{0} was attacked in {1} and got away ({2:P0} hull)", "Kite", "Wolf 359", 0.4), now: 5, subject: So.ClientCore.NoticeSubject.Incident, subjectId: 0u);
        // The second outcome for the same key arrives one time unit later and at urgent level. The
        // incident card that both calls feed can therefore reach the urgent level.
        notices.Incident("fleet-fight:7", "lost", So.ClientCore.NoticeLevel.Urgent, Fight, Loc.F("{0} was destroyed in {1} by {2}", "Wren", "Wolf 359", "Red Saint"), now: 6, subject: So.ClientCore.NoticeSubject.Incident, subjectId: 0u);
        // The template uses its arguments out of order, {0} then {2} then {1}. The duration text
        // for 1800 is therefore placed before the bounty amount.
        notices.Post(So.ClientCore.NoticeLevel.Urgent, Loc.F("You are Wanted by the {0} for {2}. Police will pursue you; a bounty of {1:N0} Cr is on you.", Loc.Name("Sol Union"), 4200, So.ClientCore.GameClient.DurationWords(1800L)), now: 7, subject: So.ClientCore.NoticeSubject.Sentence, subjectId: 0u);
        var stack = new NoticeStackView { T = tr };
        // The stack is opened at time 8, after every notice was posted (times 0 to 7). It is drawn
        // at time 9.
        stack.Toggle(notices, now: 8.0);
        var tips = new So.ClientCore.TipBook();
        // One tip occasion is raised at time 8 so the tip card has something to show.
        tips.Occasion("rock", now: 8.0);
        var tipView = new TipView { T = tr };

        // The only contact has id 7, and that id is also the target and the subject of the neutral
        // warning, with combat on.
        var fs = new HudFrame
        {
            Sector = "Wolf 359", Security = 0.4, LawSpace = false,
            Credits = 48210, ShipName = "Mara Voss  ·  Kestrel", Fuel = 0.6, FuelText = "3 J",
            Contacts = [new HudContact(7, "Kestrel Dawn", new Vec2(400d, 300d), new Vec2(0d, 1d),
                new CombatView(0xFF, 0xC8, 0xFF, 0, 0), false)],
            Target = 7, NeutralWarningFor = 7, Combat = true,
            Objective = Loc.F("Deliver {0:0.#} t of {1} to {2}", 12d, Loc.Name("Iron"), "Earth"),
            Goal = SkillsPanel.GoalLine(skills, ("mining.auto_mine", 1), tr),
            Hint = CameraHud.Strip(CameraHud.KeyStrip, KeyBindings.Hint(GameAction.Fire, "fire"), KeyBindings.Hint(GameAction.NextTarget, "target")),
            NowPlaying = ("Requiem for a Dead Sun", "Graveyard of Carriers"),
        };
        var camera = new SkyConstants
        {
            Camera = new Vector4(0f, 0f, w / 140f, 0f),
            Screen = new Vector4(w, h, 0f, 0f),
        };
        for (int frame = 0; frame < 2; frame++)
        {
            renderer.BeginClassicFrame(in camera);
            ui.BeginFrame(w, h, scale: 1f, new Vector2(4f, 4f), false, wheel: 0f);
            hud.DrawFlight(ui, fs);
            // The stack starts below the goal line and stops above the right-hand column.
            float stackTop = NoticeStackView.Top(ui, tiny) + hud.GoalHeight(ui, fs);
            // The same small font is passed twice, and the stack is limited to 8 px above the
            // HUD's right-hand column. Both GoalHeight and RightColumnTop are read after
            // DrawFlight in the same frame.
            stack.Draw(ui, small, small, notices, now: 9.0, quiet: false, top: stackTop, limit: hud.RightColumnTop - 8f);
            tipView.Draw(ui, body, small, tips, now: 9.0);
            uiRenderer.Render(ui.Draw, w, h);
        }
        return Finish(renderer, outPath, goldenPath, updateGolden);
    }

    /// <summary>--gallery blast: the flight HUD with the blast banner and key strip, over the rock card
    /// as the blast panel renders it, with its card lines and warnings.</summary>
    public static int RunBlast(Renderer renderer, UiRenderer uiRenderer, UiFont title, UiFont body, UiFont small,
        UiFont tiny, bool pseudo, string outPath, string? goldenPath, bool updateGolden)
    {
        int w = renderer.Width, h = renderer.Height;
        var ui = new UiContext();
        var hud = new Hud(title, body, small, tiny);
        // The mining HUD draws the rock card separately from the flight HUD, so both are drawn
        // into the same UI frame.
        var mining = new Client.Mining.MiningHud(title, body, small);
        // The rock's Id is reused below as the HUD target, with TargetIsRock set, so the flight
        // HUD and the rock card refer to the same object.
        var rock = new AsteroidView(16_777_300, new Vec2(160, 90), 22, OreType.Platinum, 640, 1100, true, true, -1, -1, 0x74);
        // The card lines come from the same helper the game draws them with.
        var lines = So.ClientCore.BlastHud.CardLines(rock, 2, ModuleSize.S, 577).Select(l => (l.Text, Client.Mining.BlastReadouts.Tone(l.Tone))).ToList();
        // The warnings name a ship in the line of fire, leave the friendly-in-range slot empty,
        // and report another ship, Kite, 84 m away.
        var warnings = new So.ClientCore.BlastWarnings(InLine: "Halden Mire", FriendlyInRange: null, NearName: "Kite", NearMetres: 84);
        // The banner carries these warnings and goes to the HUD through the frame's Blast field.
        var banner = BlastBanner.Build(Loc.F("BLAST MODE  ·  {0}", Loc.Name("Ore-buster Slugs")), ring: false, w: warnings, holding: true, ordinaryRockets: true,
            law: true, hit: null);
        var fs = new HudFrame
        {
            Sector = "Sol", Security = 1.0, LawSpace = true,
            Credits = 48210, ShipName = "Mara Voss  ·  Kestrel", Fuel = 0.6, FuelText = "3 J",
            Target = rock.Id, TargetIsRock = true, Combat = true, Blast = banner,
            Hint = CameraHud.Strip(CameraHud.KeyStrip, KeyBindings.Hint(GameAction.Fire, "fire"), KeyBindings.Hint(GameAction.NextTarget, "target")),
        };
        var camera = new SkyConstants
        {
            Camera = new Vector4(0f, 0f, w / 140f, 0f),
            Screen = new Vector4(w, h, 0f, 0f),
        };
        for (int frame = 0; frame < 2; frame++)
        {
            renderer.BeginClassicFrame(in camera);
            ui.BeginFrame(w, h, scale: 1f, new Vector2(4f, 4f), false, wheel: 0f);
            hud.DrawFlight(ui, fs);
            // The rock card is anchored at 62% of the width and 55% of the height, draws the
            // prepared card lines, and uses the hostile colour.
            mining.DrawTarget(ui, rock, new Vector2(w * 0.62f, h * 0.55f), 70f, 120d, null,
                out _, null, lines, null, null, Theme.Hostile);
            uiRenderer.Render(ui.Draw, w, h);
        }
        return Finish(renderer, outPath, goldenPath, updateGolden);
    }

    /// <summary>--gallery trackplayer: the now-playing flight row, then the same row after asking to
    /// ban the track, the song offer with and without a player, and the sound settings' song
    /// collection scrolled down.</summary>
    public static int RunTrackPlayer(Renderer renderer, UiRenderer uiRenderer, UiFont title, UiFont body, UiFont small,
        UiFont tiny, bool pseudo, string outPath)
    {
        // Builds a sibling output path. For example, out/sheet.png with the suffix _song becomes
        // <full path of out>/sheet_song.png.
        string Named(string suffix) => Path.Combine(Path.GetDirectoryName(Path.GetFullPath(outPath))!,
            Path.GetFileNameWithoutExtension(outPath) + suffix + Path.GetExtension(outPath));
        int w = renderer.Width, h = renderer.Height;
        var ui = new UiContext();
        var hud = new Hud(title, body, small, tiny);
        var fs = new HudFrame
        {
            Sector = "Wolf 359", Security = 0.4, LawSpace = false,
            Credits = 48210, ShipName = "Mara Voss  ·  Kestrel", Fuel = 0.6, FuelText = "3 J",
            Bodies = [new Body(3, "Wolf 359 II", new Vec2(900, 400), 700, BodyKind.Planet)],
            NowPlaying = ("Requiem for a Dead Sun", "Graveyard of Carriers"),
        };
        var camera = new SkyConstants
        {
            Camera = new Vector4(0f, 0f, w / 140f, 0f),
            Screen = new Vector4(w, h, 0f, 0f),
        };
        // Pass 0 saves the plain now-playing row to outPath. Pass 1 reuses the same HUD after
        // AskToBan and saves to the _ask file, so the ban state carries into the second pass.
        for (int pass = 0; pass < 2; pass++)
        {
            // AskToBan receives the second string of the now-playing pair. The null-forgiving !
            // relies on NowPlaying being set in the frame state above.
            if (pass == 1) hud.AskToBan(fs.NowPlaying!.Value.Item2);
            for (int frame = 0; frame < 2; frame++)
            {
                renderer.BeginClassicFrame(in camera);
                ui.BeginFrame(w, h, scale: 1f, new Vector2(4f, 4f), false, wheel: 0f);
                hud.DrawFlight(ui, fs);
                uiRenderer.Render(ui.Draw, w, h);
            }
            // Finish's return value is ignored here and no golden is passed. The track-player
            // sheets are only written, and the method returns 0 at its end.
            Finish(renderer, pass == 0 ? outPath : Path.Combine(Path.GetDirectoryName(Path.GetFullPath(outPath))!,
                Path.GetFileNameWithoutExtension(outPath) + "_ask" + Path.GetExtension(outPath)), null, false);
        }
        // The song offer on a fresh HUD, once with the player row and once without.
        var ship = new Hud(title, body, small, tiny);
        foreach (var (suffix, row) in new (string, (string, string)?)[] { ("_song", fs.NowPlaying), ("_song_no_player", null) })
        {
            // fs is shared across all passes, so these two fields stay set for everything drawn
            // after this loop.
            fs.NowPlaying = row;
            fs.SongOffer = "Lanterns at the Last Safe Dock";
            for (int frame = 0; frame < 2; frame++)
            {
                renderer.BeginClassicFrame(in camera);
                ui.BeginFrame(w, h, scale: 1f, new Vector2(4f, 4f), false, wheel: 0f);
                ship.DrawFlight(ui, fs);
                uiRenderer.Render(ui.Draw, w, h);
            }
            Finish(renderer, Named(suffix), null, false);
        }
        // The collection view with three owned songs, one in rotation.
        var songs = SongCatalog.Current.Songs;
        // The settings panel gets a save path in the temp folder with a fresh GUID in the name on
        // each run. Its shelf lists every catalog song marked "shown", three songs are owned with
        // only stars_lanterns in rotation, and song previews do nothing.
        var settings = new SettingsPanel(null, null)
        {
            AudioSavePath = Path.Combine(Path.GetTempPath(), "so-gallery-sound-" + Guid.NewGuid().ToString("N") + ".json"),
            Shelf = new SongShelf(songs.Select(x => new SongEntry(x.Id, x.Title, x.Album, x.Kind, x.Source, x.File, "shown"))),
            OwnedSongs = new Dictionary<string, SongOwned>
            {
                ["stars_lanterns"] = new SongOwned { SongId = "stars_lanterns", Where = "Lamp Post", InRotation = true },
                ["stars_light"] = new SongOwned { SongId = "stars_light", Where = "Wolf 359" },
                ["stars_pressure"] = new SongOwned { SongId = "stars_pressure", Where = "Gravel Run" },
            },
            PreviewSong = _ => { },
        };
        // The sound tab is opened before the first frame.
        settings.Show(SettingsTab.Sound);
        // Three frames: frame 0 draws the unscrolled list, and the scroll applied in frame 1 means
        // frames 1 and 2 draw the moved collection. Only frame 2 is saved.
        for (int frame = 0; frame < 3; frame++)
        {
            renderer.BeginClassicFrame(in camera);
            ui.BeginFrame(w, h, scale: 1f, new Vector2(4f, 4f), false, wheel: 0f);
            if (frame == 1) settings.ScrollCollection(10000f);
            settings.Draw(ui, title, body, small, null, null);
            uiRenderer.Render(ui.Draw, w, h);
        }
        Finish(renderer, Named("_collection"), null, false);
        // The sound sheets have no golden, so the method returns 0 once all five images are
        // written.
        return 0;
    }

    /// <summary>--gallery camera: the flight buttons with a jump destination, the free-camera bar, the
    /// bottom key strip and the cursor hover over a body.</summary>
    public static int RunCamera(Renderer renderer, UiRenderer uiRenderer, UiFont title, UiFont body, UiFont small,
        bool pseudo, string outPath, string? goldenPath, bool updateGolden)
    {
        var tr = Loc.Translator;
        int w = renderer.Width, h = renderer.Height;
        var ui = new UiContext();
        var camera = new SkyConstants
        {
            Camera = new Vector4(0f, 0f, w / 140f, 0f),
            Screen = new Vector4(w, h, 0f, 0f),
        };
        for (int frame = 0; frame < 2; frame++)
        {
            renderer.BeginClassicFrame(in camera);
            // The mouse sits near the hover's anchor.
            ui.BeginFrame(w, h, scale: 1f, new Vector2(w * 0.42f + 40f, h * 0.55f + 30f), false, wheel: 0f);
            // Both the button row and the free-camera bar discard their out results, so nothing on
            // this sheet reacts to them.
            CameraHud.DrawFlightButtons(ui, body, small, new DestinationLine("Alpha Centauri", 2, false, true), out _, tr);
            CameraHud.DrawFreeBar(ui, title, body, small, out _, tr);
            // The bottom strip, centred on its measured width.
            string strip = CameraHud.KeyStrip;
            // For example, with w = 1280 and a 400 px strip, the strip starts at x = 440, one
            // small line plus 8 px above the bottom edge.
            ui.Label(small, (w - small.Measure(strip)) / 2f, h - small.LineHeight - 8f, strip, Theme.TextDim);
            // The hover is anchored at 42% of the width and 55% of the height with a 60 px size.
            // The pointer given to BeginFrame sits 40 px right of it and 30 px below.
            CameraHud.DrawHover(ui, small, new FocusTarget("Earth", Vec2.Zero, 100d, FocusKind.Body, 1), new Vector2(w * 0.42f, h * 0.55f), 60f, tr);
            uiRenderer.Render(ui.Draw, w, h);
        }
        return Finish(renderer, outPath, goldenPath, updateGolden);
    }

    /// <summary>--gallery you: the local profile page with skills, ledger, ships, holdings, colonies
    /// and reports.</summary>
    public static int RunYou(Renderer renderer, UiRenderer uiRenderer, UiFont title, UiFont body, UiFont small,
        bool pseudo, string outPath, string? goldenPath, bool updateGolden)
    {
        var tr = Loc.Translator;
        int w = renderer.Width, h = renderer.Height;
        var ui = new UiContext();
        var skills = new So.Sim.Skills.SkillSet();
        skills.Restore("mining.extraction", 3, 900L);
        skills.Restore("mining.mineral", 1, 640L);
        skills.Restore("mining.refining", 1, 0L);
        skills.Select("mining.mineral");
        // Three owned colonies cover different states. Hale's Rest is a finished settlement with
        // trade on. Cinder IV is mid-atmosphere stage, short of ice.water, with 0.8 days of
        // runway. Varn has no stage at 15% progress.
        var colonies = new[]
        {
            new ColonyInfo { Name = "Hale's Rest", SystemName = "Kestrel Reach", YouOwn = true, Terraformable = true,
                Stage = TerraformStageCode.Settlement, StageProgress = 1.0, Quality = 0.82, HabitableMark = 0.5,
                Population = 1840, PopulationCap = 5000, Tier = ColonyTierCode.Settlement, Output = 1.0,
                RunwayDays = 12.5, TradeOn = true, AllowancePerWeek = 25000, SpentThisWeek = 9400, ReserveDays = 7.0 },
            new ColonyInfo { Name = "Cinder IV", SystemName = "Kestrel Reach", YouOwn = true, Terraformable = true,
                Stage = TerraformStageCode.Atmosphere, StageProgress = 0.42, StageDaysLeft = 6.3, Quality = 0.31,
                HabitableMark = 0.5, Output = 1.0, ShortOf = "ice.water", RunwayDays = 0.8 },
            new ColonyInfo { Name = "Varn", SystemName = "Ostrava", YouOwn = true, Terraformable = true,
                Stage = TerraformStageCode.None, StageProgress = 0.15, StageDaysLeft = 11,
                Quality = 0.04, HabitableMark = 0.5, Output = 1.0, RunwayDays = 9.0 },
        };
        // Ledger lines come from the Line helper, where the third argument is a count and a
        // missing count means 1. Holdings carry their own colour: good, plain or warning.
        var data = new YouData
        {
            Name = "Mara Voss", Hull = "BI-18 Workboat", Tier = YouPanel.HullTier(HullDef.Starter.Id, tr), Face = "",
            Skills = skills, Credits = 48210,
            Ledger = new LedgerSummary { Balance = 48210, Saved = true,
                Week = new[] { Line("trade", 31550, 14), Line("colony", -12_800, 6),
                    Line("fleet", 8200, 3), Line("territory", -4000, 1), Line("fuel", -640, 5) },
                Recent = new[] { Line("trade", 2340, 1), Line("colony", -1800, 1), Line("fuel", -120, 1) } },
            Ships =
            [
                new YouShip("Prospector", "BI-18 Workboat", tr("Working · Belt 2, Kestrel Reach · hold 64% · hull 100%")),
                new YouShip("Long Haul", "BI-18 Workboat", tr("Returning · Ostrava to Kestrel Reach · hull 87%")),
            ],
            Holdings =
            [
                new YouHolding("Kestrel Reach: " + string.Format(tr("{0} holdings"), 3) + "  ·  " + tr("you control it"), Theme.Good),
                new YouHolding("Ostrava: " + string.Format(tr("{0} holding"), 1) + "  ·  " + string.Format(tr("controlled by {0}"), "Iron Covenant"), Theme.Text),
                new YouHolding("Tamsin Gate: " + string.Format(tr("{0} holding"), 1) + "  ·  " + tr("CONTESTED"), Theme.Warning),
            ],
            Colonies = colonies,
            Reports =
            [
                YouPanel.ReportText(Report(ColonyReportCode.Imports, "Cinder IV", "ice.water"), tr),
                YouPanel.ReportText(Report(ColonyReportCode.Arrival, "Hale's Rest", "Settlement", 1520), tr),
                tr("Tamsin Gate is under attack by Iron Covenant."),
                YouPanel.ReportText(Report(ColonyReportCode.Fledged, "Hale's Rest", value: 0.5), tr),
                YouPanel.ReportText(Report(ColonyReportCode.Founded, "Varn"), tr),
            ],
        };
        var you = new YouPanel { T = tr };
        // Toggle opens the panel before the first frame. Without it, Draw would be given a closed
        // panel.
        you.Toggle();

        var camera = new SkyConstants
        {
            Camera = new Vector4(0f, 0f, w / 140f, 0f),
            Screen = new Vector4(w, h, 0f, 0f),
        };
        for (int frame = 0; frame < 2; frame++)
        {
            renderer.BeginClassicFrame(in camera);
            ui.BeginFrame(w, h, scale: 1f, new Vector2(4f, 4f), false, wheel: 0f);
            you.Draw(ui, title, body, small, data);
            uiRenderer.Render(ui.Draw, w, h);
        }
        return Finish(renderer, outPath, goldenPath, updateGolden);
    }

    /// <summary>--gallery looks: every portrait frame against every backdrop, and the looks page over
    /// a set of owned skins.</summary>
    public static int RunLooks(Renderer renderer, UiRenderer uiRenderer, UiFont title, UiFont body, UiFont small,
        bool pseudo, string outPath)
    {
        int w = renderer.Width, h = renderer.Height;
        var ui = new UiContext();
        // Eight owned skins cover hull, nameplate, lamp, frame, portrait background, backdrop, HUD
        // and module slots. The two choices put frame_bone and bg_blood on the profile, and
        // ProfileLook.Own later reads them.
        var skins = new OwnedSkins { Skins = new[]
        {
            new OwnedSkin { ItemId = "nightfall_bi18", HullType = "bi18_workboat", Name = "Nightfall", AcquiredMs = 1761000000000L },
            new OwnedSkin { ItemId = "navy_band", HullType = "sol", Slot = "nameplate", Name = "Navy Band", AcquiredMs = 1761500000000L },
            new OwnedSkin { ItemId = "lamp_sodium", HullType = "any", Slot = "lamp", Name = "Sodium Lamp", AcquiredMs = 1761600000000L },
            new OwnedSkin { ItemId = "frame_bone", HullType = "profile", Slot = "frame", Name = "Bone Teeth", AcquiredMs = 1762000000000L },
            new OwnedSkin { ItemId = "bg_blood", HullType = "profile", Slot = "portrait_bg", Name = "Blood Scan", AcquiredMs = 1762100000000L },
            new OwnedSkin { ItemId = "backdrop_reef", HullType = "profile", Slot = "backdrop", Name = "Old Reef", AcquiredMs = 1762200000000L },
            new OwnedSkin { ItemId = "theme_ember", HullType = "hud", Slot = "hud", Name = "Ash and Ember", AcquiredMs = 1763000000000L },
            new OwnedSkin { ItemId = "kit_sol_rust", HullType = "kit.sol", Slot = "modules", Name = "Rusted Sol modules", AcquiredMs = 1763100000000L },
        }, Choices = new[] { new SkinChoice { HullType = "profile", ItemId = "frame_bone", AssetRef = "frame.bone_teeth", Slot = "frame" },
            new SkinChoice { HullType = "profile", ItemId = "bg_blood", AssetRef = "bg.blood_scan", Slot = "portrait_bg" } } };
        // Rows are built for a hangar holding only bi18_workboat, which is also the current hull.
        var rows = LooksPanel.Rows(skins, new HashSet<string> { "bi18_workboat" }, "bi18_workboat");
        var panel = new LooksPanel();
        panel.Show("Sable Wake");
        var camera = new SkyConstants
        {
            Camera = new Vector4(0f, 0f, w / 140f, 0f),
            Screen = new Vector4(w, h, 0f, 0f),
        };
        for (int frame = 0; frame < 2; frame++)
        {
            renderer.BeginClassicFrame(in camera);
            ui.BeginFrame(w, h, scale: 1f, new Vector2(4f, 4f), false, wheel: 0f);
            // One row per frame: the frame without a backdrop, then with each backdrop, then a small
            // deep-navy sample at text height.
            float hy = 16;
            // One row per frame style, each 58 px below the last. That is a 48 px portrait plus 10
            // px of space.
            foreach (var frameStyle in So.Contracts.ProfileLooks.Frames)
            {
                float x = 16;
                // The cast to IEnumerable<string?> lets Prepend add null, so the first column
                // shows the frame with no backdrop and the later columns follow the backdrop order
                // in ProfileLooks.Backgrounds.
                foreach (string? bg in (IEnumerable<string?>)So.Contracts.ProfileLooks.Backgrounds.Select(b => b.Id).Prepend(null))
                {
                    // Every portrait is drawn with an empty name in a 48 px square; x advances by
                    // 58 px per backdrop.
                    PilotPortraits.Draw(ui.Draw, "", new ProfileLook(Frame: frameStyle.Id, Background: bg), new UiRect(x, hy, 48, 48), 3f, 1f);
                    x += 58;
                }
                // The text-height sample is centred on the 48 px row. With a 20 px body line, it
                // sits at hy + 14 and measures 20 × 20.
                PilotPortraits.Draw(ui.Draw, "", new ProfileLook(Frame: frameStyle.Id, Background: "bg.deep_navy"), new UiRect(x + 6, hy + (48 - body.LineHeight) / 2, body.LineHeight, body.LineHeight), 2f, 1f);
                hy += 58;
            }
            // The looks page is drawn after the portrait grid, so it lies on top of any part of
            // the grid it overlaps.
            panel.Draw(ui, title, body, small, rows, "", ProfileLook.Own(skins));
            uiRenderer.Render(ui.Draw, w, h);
        }
        // The looks sheet has no golden; it is written and the method returns 0.
        return Finish(renderer, outPath, null, false);
    }

    /// <summary>--gallery hangar: the hangar screen on its looks tab or its fitting tab.</summary>
    public static int RunHangar(Renderer renderer, UiRenderer uiRenderer, UiFont title, UiFont body, UiFont small,
        bool looks, string outPath)
    {
        int w = renderer.Width, h = renderer.Height;
        var ui = new UiContext();
        var hangar = new HangarPanel();
        // The looks flag picks the hangar tab, and the ship name is passed along with it.
        hangar.Show(looks ? HangarTab.Looks : HangarTab.Fit, "Sable Wake");
        // Skins are enabled on the fitting page for this sheet, whichever tab is shown.
        hangar.Fit.SkinsEnabled = true;
        var ownedSkins = new OwnedSkins { Skins = new[]
        {
            new OwnedSkin { ItemId = "nightfall_bi18", HullType = "bi18_workboat", Name = "Nightfall", AcquiredMs = 1761000000000L },
            new OwnedSkin { ItemId = "lamp_sodium", HullType = "any", Slot = "lamp", Name = "Sodium Lamp", AcquiredMs = 1761600000000L },
            new OwnedSkin { ItemId = "theme_ember", HullType = "hud", Slot = "hud", Name = "Ash and Ember", AcquiredMs = 1763000000000L }
        } };
        // The hangar holds only bi18_workboat, which is also the current hull. Only three skins
        // are owned here.
        var lookRows = LooksPanel.Rows(ownedSkins, new HashSet<string> { "bi18_workboat" }, "bi18_workboat");
        var stock = new FitStock(new Dictionary<string, int>(), new[] { (1, "Mining"), (2, "Escort") }, 4);
        var camera = new SkyConstants
        {
            Camera = new Vector4(0f, 0f, w / 140f, 0f),
            Screen = new Vector4(w, h, 0f, 0f),
        };
        for (int frame = 0; frame < 2; frame++)
        {
            renderer.BeginClassicFrame(in camera);
            ui.BeginFrame(w, h, scale: 1f, new Vector2(4f, 4f), false, wheel: 0f);
            // Content and End are drawn only when Begin returns true, and End is always paired
            // with a successful Begin. Render runs either way.
            if (hangar.Begin(ui, title, body, small, "Ceres"))
            {
                // Both pages draw into hangar.Area, which is read after Begin for this frame.
                if (looks)
                    hangar.Looks.Draw(ui, title, body, small, lookRows, "", default, area: hangar.Area);
                else
                    hangar.Fit.Draw(ui, title, body, small, Fit.Starter, "Ceres", "", Theme.TextDim, stock, area: hangar.Area);
                hangar.End(ui);
            }
            uiRenderer.Render(ui.Draw, w, h);
        }
        return Finish(renderer, outPath, null, false);
    }

    /// <summary>--gallery dock: the docking card over a planet, with the canned postcard image as its
    /// hero band, in its ship-bound or normal layout.</summary>
    public static int RunDock(Renderer renderer, UiRenderer uiRenderer, UiFont title, UiFont body, UiFont small,
        UiFont tiny, bool shipBound, string outPath, string? goldenPath, bool updateGolden)
    {
        int w = renderer.Width, h = renderer.Height;
        var ui = new UiContext();
        var hud = new Hud(title, body, small, tiny);
        // The image is registered at 1056 × 297, the same size CannedPostcard builds. Its pixel
        // buffer holds 1056 × 297 × 4 bytes.
        var skyImage = uiRenderer.AddImage(1056, 297, CannedPostcard());
        // The docking target is a planet body with id 4 at the default position.
        var station = new Body(4, "Cinder II", default, 700, BodyKind.Planet);
        var camera = new SkyConstants
        {
            Camera = new Vector4(0f, 0f, w / 140f, 0f),
            Screen = new Vector4(w, h, 0f, 0f),
        };
        for (int frame = 0; frame < 2; frame++)
        {
            renderer.BeginClassicFrame(in camera);
            ui.BeginFrame(w, h, scale: 1f, new Vector2(4f, 4f), false, wheel: 0f);
            // The postcard image and the shipBound flag are the last two arguments; the rest are
            // fixed for this sheet.
            hud.DrawDocking(ui, station, null, null, "Ossari Reach", true, out _, true, null, true, null, "sol", null, null, true,
                null, null, false, false, null, false, skyImage, shipBound);
            uiRenderer.Render(ui.Draw, w, h);
        }
        // The image is released after the last Render call and before the back buffer is saved,
        // which still holds the drawn frame.
        uiRenderer.RemoveImage(skyImage);
        return Finish(renderer, outPath, goldenPath, updateGolden);
    }

    /// <summary>A synthetic 1056x297 RGBA picture: a dark sky gradient, a lit disc rising from the
    /// lower right with a bright rim, scattered field stars and one short bright bar.</summary>
    internal static byte[] CannedPostcard()
    {
        // These sizes must match the AddImage call in RunDock, which uploads this buffer as a 1056
        // × 297 image.
        int w = 1056, h = 297;
        // Pixels are stored row by row, four bytes each, in red, green, blue, alpha order.
        var rgba = new byte[w * h * 4];
        // The disc is centred below and right of the image, so only its upper-left part shows.
        double cx = w * 0.86, cy = h * 1.45, rWash = h * 1.25;
        for (int y = 0; y < h; y++)
        {
            // The background brightens slightly from top to bottom: red 4 to 10, green 6 to 14,
            // blue 12 to 26.
            double warm = 4 + 6.0 * y / h, cool = 6 + 8.0 * y / h;
            for (int x = 0; x < w; x++)
            {
                // Index of the pixel's red byte in the row-major buffer.
                int i = (y * w + x) * 4;
                double r = warm, g = cool, b = 12 + 14.0 * y / h;
                // The offsets are normalised by the disc radius, so rad < 1 is inside the disc and
                // rad in [1, 1.04) is the rim.
                double dx = (x - cx) / rWash, dy = (y - cy) / rWash;
                double rad = Math.Sqrt(dx * dx + dy * dy);
                if (rad < 1)
                {
                    // Light comes from the upper left. At the disc's top point (dx = 0, dy = −1),
                    // lum = 0.15 + 0.85 × 0.6 = 0.66. At the centre it is 0.15, and toward the
                    // lower right it clamps to 0.
                    double lum = Math.Clamp(0.15 + 0.85 * (-dx * 0.8 - dy * 0.6), 0, 1);
                    // A sine of a slanted coordinate gives diagonal bands between 0 and 1 that
                    // shift the red and blue channels.
                    double grain = 0.5 + 0.5 * Math.Sin((y + x * 0.15) * 0.11);
                    r = 20 + 120 * lum * (0.6 + 0.4 * grain); g = 40 + 110 * lum; b = 60 + 90 * lum * (1 - 0.3 * grain);
                }
                else if (rad < 1.04)
                {
                    // The rim fades linearly from full at rad 1 to nothing at rad 1.04, adding to
                    // the background colour. At rad 1.02, fade is 0.5, so red gains 30, green 55
                    // and blue 80.
                    double fade = (1.04 - rad) / 0.04;
                    r += 60 * fade; g += 110 * fade; b += 160 * fade;
                }
                // The coordinate products can exceed int range. In C#'s default unchecked context
                // they wrap, and the uint cast keeps the modulo non-negative, so the same pixels
                // turn into stars on every run.
                if ((uint)(x * 73856093 ^ y * 19349663) % 2903u == 0 && rad >= 1.04) { r = 200; g = 205; b = 215; }   // a field star, clear of the disc and its rim
                // The bar is tested last, so it also covers any star inside it. It covers x from
                // 342 to 377 and y from 160 to 167, a 36 × 8 px block around (359.04, 163.35).
                if (Math.Abs(x - w * 0.34) < 18 && Math.Abs(y - h * 0.55) < 4) { r = 150; g = 156; b = 164; }
                // Each channel is clamped before the byte cast, so rim additions above 255
                // saturate rather than wrap. Alpha is always fully opaque.
                rgba[i] = (byte)Math.Clamp(r, 0, 255); rgba[i + 1] = (byte)Math.Clamp(g, 0, 255);
                rgba[i + 2] = (byte)Math.Clamp(b, 0, 255); rgba[i + 3] = 255;
            }
        }
        return rgba;
    }

    /// <summary>--gallery crew: the hangar's crew page on its roster, hiring or offers section.</summary>
    public static int RunCrew(Renderer renderer, UiRenderer uiRenderer, UiFont title, UiFont body, UiFont small,
        bool faces, string section, string outPath, string? goldenPath, bool updateGolden)
    {
        int w = renderer.Width, h = renderer.Height;
        var ui = new UiContext();
        var hangar = new HangarPanel();
        hangar.Show(HangarTab.Crew, "");
        var crew = hangar.Crew;
        // Any section other than "hiring" or "offers", including misspellings, opens the roster.
        var open = section switch
        {
            "hiring" => CrewPanel.Section.Hiring,
            "offers" => CrewPanel.Section.Offers,
            _ => CrewPanel.Section.Roster,
        };
        crew.Show(open);
        var view = CannedCrew();
        // CrewCard.ArtFaces is static, so the caller's value is saved here and restored in the
        // finally block. Later sheets keep that value even if drawing throws.
        bool wasArt = CrewCard.ArtFaces;
        CrewCard.ArtFaces = faces;
        try
        {
            var camera = new SkyConstants
            {
                Camera = new Vector4(0f, 0f, w / 140f, 0f),
                Screen = new Vector4(w, h, 0f, 0f),
            };
            for (int frame = 0; frame < 2; frame++)
            {
                renderer.BeginClassicFrame(in camera);
                ui.BeginFrame(w, h, scale: 1f, new Vector2(4f, 4f), false, wheel: 0f);
                // The crew page draws only when Begin succeeds, and End is called inside the same
                // branch.
                if (hangar.Begin(ui, title, body, small, "Kestrel Port"))
                {
                    hangar.Crew.Draw(ui, title, body, small, view, hangar.Area, "", false);
                    hangar.End(ui);
                }
                uiRenderer.Render(ui.Draw, w, h);
            }
        }
        finally { CrewCard.ArtFaces = wasArt; }
        return Finish(renderer, outPath, goldenPath, updateGolden);
    }

    /// <summary>Three mercenary offers for the bar's mercenary section, the last one locked.</summary>
    internal static MercenaryOfferInfo[] CannedMercenaries() => new[]
    {
        new MercenaryOfferInfo { OfferId = "f.1", HullId = "courier", Name = "Grey Tithe", Tier = 1, Wage = 1350, Agent = false, Locked = "" },
        new MercenaryOfferInfo { OfferId = "a.7", HullId = "interceptor", Name = "Old Debt", Tier = 2, Wage = 2480, Agent = true, Locked = "" },
        new MercenaryOfferInfo { OfferId = "f.2", HullId = "frigate", Name = "Cold Ledger", Tier = 3, Wage = 4620, Agent = false, Locked = "above your Escort Command" },
    };

    /// <summary>--gallery bar: the port bar on its book, hire, mercenaries, broker or back section.</summary>
    public static int RunBar(Renderer renderer, UiRenderer uiRenderer, UiFont title, UiFont body, UiFont small,
        bool faces, string section, string outPath, string? goldenPath, bool updateGolden)
    {
        int w = renderer.Width, h = renderer.Height;
        var ui = new UiContext();
        var bar = new BarPanel();
        // Unknown section names fall back to the book section, as the crew sheet falls back to the
        // roster.
        bar.ShowForSheet(section switch
        {
            "hire" => BarPanel.Section.Hire,
            "mercenaries" => BarPanel.Section.Mercenaries,
            "broker" => BarPanel.Section.Broker,
            "back" => BarPanel.Section.Back,
            _ => BarPanel.Section.Book,
        });
        var view = CannedBar();
        var crew = CannedCrew();
        // The same static art-face switch as the crew sheet is saved and restored around the
        // frames.
        bool wasArt = CrewCard.ArtFaces;
        CrewCard.ArtFaces = faces;
        try
        {
            var camera = new SkyConstants
            {
                Camera = new Vector4(0f, 0f, w / 140f, 0f),
                Screen = new Vector4(w, h, 0f, 0f),
            };
            for (int frame = 0; frame < 2; frame++)
            {
                renderer.BeginClassicFrame(in camera);
                ui.BeginFrame(w, h, scale: 1f, new Vector2(4f, 4f), false, wheel: 0f);
                // The bar view, the crew view and the mercenary offers are all canned, so the
                // sheet depends on no server state.
                bar.DrawView(ui, title, body, small, view, crew, 48_250, "", CannedMercenaries());
                uiRenderer.Render(ui.Draw, w, h);
            }
        }
        finally { CrewCard.ArtFaces = wasArt; }
        return Finish(renderer, outPath, goldenPath, updateGolden);
    }

    /// <summary>A smoke bar at a fixed moment: the current betting round, two rumours, one job and two
    /// hands for hire.</summary>
    internal static So.Contracts.BarView CannedBar()
    {
        // A fixed clock makes the round, the betting card and all derived times the same on every
        // run.
        const long Now = 1_790_000_000;
        const long Cycle = 900L;
        // The round end below is computed here as (round + 1) × 900, not read from PortBars.
        long round = PortBars.RoundAt(Now);
        // The betting card is built for system 3, body 4 and this round, matching the ids set on
        // the view.
        var card = PortBars.Card(BarKind.Hush, system: 3, body: 4, round);
        // This view records a last round equal to the current round, with pick 1, winner 2 and
        // nothing paid.
        return new()
        {
            SystemId = 3, BodyId = 4, Kind = BarKindCode.Smoke,
            NowUnixSeconds = Now, Round = round, RoundEndsUnixSeconds = (round + 1) * Cycle,
            Entrants = card.Entrants, OddsMilli = card.OddsMilli, StakedToday = 250, StakeCap = 3000,
            MinStake = 50, LastRound = round, LastPick = 1, LastWinner = 2, LastStake = 250, LastPaid = 0,
            RumourPrices = PortBars.RumourPrices, StoryPrice = 2500,
            Rumours = new[] { "charted|-1|||", "remains|50|deep|Ilse Marrow|Kettle's Reach" },
            Jobs = new[]
            {
                new BarJobInfo { Id = "3.4.20717.x0", Kind = JobKindCode.Investigate, Giver = 1, TargetSystem = 9, TargetName = "Barnard's Star", Reward = 18400, Deposit = 18400, Tier = 2 },
            },
            Hands = new So.Contracts.CrewCandidateInfo[]
            {
                new() { Key = "r.pb2.1", Name = "Marta Quill", People = "sol", Role = "gunner", Level = 3, Fee = 9900, Source = "bar" },
                new() { Key = "r.pb2.2", Name = "Oren Slate", People = "league", Role = "engineer", Level = 2, Fee = 6300, Quirk = "q07", Source = "bar" },
            },
            RememberedPilot = "Hal Brennan", RememberedPlace = "Wolf 359",
        };
    }

    /// <summary>A crew covering every roster status, with three board candidates and one pod offer.</summary>
    internal static So.Contracts.CrewView CannedCrew()
    {
        // Derives the progress fields from level: Xp = level × 12, XpNext = level × 30, Crises =
        // level and Boardings = level / 2 with integer division. Level 3 gives 36, 90, 3 and 1.
        static So.Contracts.CrewMemberInfo M(string key, string name, string people, string role, int level, string status, string quirk, string[] service)
            => new()
            {
                Key = key, Name = name, People = people, Role = role, Level = level, Status = status, Quirk = quirk, Service = service,
                Xp = level * 12, XpNext = level * 30, JoinedUnixSeconds = 1_786_544_000,
                Crises = level, Boardings = level / 2,
            };
        // Eight members hold the statuses aboard (twice), ashore, taken, cloning, training, pod
        // and dead. Each one adds only its status-specific fields with a with expression on the M
        // result.
        return new()
        {
            Seats = 4, HullSeats = 2, Berths = 2, CabinsForCrew = true, Reserve = 8, Docked = true, Medical = 1,
            NowUnixSeconds = 1_790_000_000, CloneFeePerLevel = 900, HealFee = 400, TrainFeePerLevel = 1_200,
            RansomFeePerLevel = 5_000,
            Members = new[]
            {
                M("crew.pb1.1", "Wren Halvorsen", "sol", "gunner", 3, "aboard", "q05", new[] { $"join:{1_786_544_000L}:board", "crisis:crew.fever:fine", "level:3" })
                    with { CloneUnixSeconds = 1_789_222_400, CloneLevel = 3, CloneKind = "medical", CanClone = true },
                M("crew.pb1.2", "Teth-212", "ai", "pilot", 2, "aboard", "q12", new[] { $"join:{1_787_408_000L}:rescue", "wounded:breach" })
                    with { WoundedUntilUnixSeconds = 1_790_018_000 },
                M("crew.pb1.3", "Bile Under-Reef", "organic", "medic", 4, "ashore", "q13", new[] { $"join:{1_784_816_000L}:survivor", "second:scientist", "level:4" })
                    with { Second = "scientist" },
                M("crew.pb1.4", "Hollow Rao", "tithers", "marine", 3, "taken", "q08", new[] { $"join:{1_788_272_000L}:encounter", "boarding:survived", "taken:4127" })
                    with { System = 4127, UntilUnixSeconds = 1_790_259_200 },
                M("crew.pb1.5", "Kemi Okafor", "league", "engineer", 1, "cloning", "q03", new[] { $"join:{1_788_963_200L}:board", "died:crisis" })
                    with { UntilUnixSeconds = 1_790_072_000 },
                M("crew.pb1.6", "Ines Varga", "independent", "quartermaster", 2, "training", "q16", new[] { $"join:{1_788_704_000L}:passenger" })
                    with { UntilUnixSeconds = 1_790_025_200 },
                M("crew.pb1.7", "Ayla Ferreira", "sol", "scientist", 1, "pod", "q10", new[] { $"join:{1_789_568_000L}:board", "pod" })
                    with { UntilUnixSeconds = 1_790_002_400 },
                M("crew.pb1.8", "Saul Drozd", "sol", "salvager", 2, "dead", "q06", new[] { $"join:{1_782_224_000L}:board", "died:boarding" }),
            },
            Board = new[]
            {
                new So.Contracts.CrewCandidateInfo { Key = "board.pb1.1", Name = "Rhea Castellan", People = "sol", Role = "pilot", Level = 2, Fee = 4_800, Quirk = "q02", Source = "board" },
                new So.Contracts.CrewCandidateInfo { Key = "board.pb1.2", Name = "Voss-88", People = "ai", Role = "engineer", Level = 1, Fee = 2_400, Source = "board" },
                new So.Contracts.CrewCandidateInfo { Key = "board.pb1.3", Name = "Gall of-Cold-Seep", People = "organic", Role = "marine", Level = 3, Fee = 7_200, Quirk = "q14", Source = "board" },
            },
            Offers = new[]
            {
                new So.Contracts.CrewCandidateInfo { Key = "offer.pb1.1", Name = "Dagny Marsh", People = "sol", Role = "medic", Level = 2, Source = "pod" },
            },
        };
    }

    /// <summary>--gallery assistant: the assistant panel showing its fast answer to a purchase request
    /// while docked at a market.</summary>
    public static int RunAssistant(Renderer renderer, UiRenderer uiRenderer, UiFont title, UiFont body, UiFont small,
        bool pseudo, string outPath, string? goldenPath, bool updateGolden)
    {
        var tr = Loc.Translator;
        int w = renderer.Width, h = renderer.Height;
        var ui = new UiContext();
        // The assistant sees Sol with the ship docked at Earth, 5000 credits, 40 of free hold and
        // a single water market line at ask 40 and bid 30. Every economy commodity is offered as a
        // nameable item.
        var view = new AssistantView
        {
            SystemId = 0, SystemName = "Sol", DockedBodyId = 1, DockedName = "Earth", Credits = 5000, HoldFree = 40d,
            Bodies = [new ViewBody(1, "Earth", "planet") { HasMarket = true }],
            Items = EconomyCatalog.Default.Commodities.Select(c => new ViewNamed(c.Id, c.Name)).ToList(),
            Market = [new MarketLine { Commodity = "ice.water", Ask = 40d, Bid = 30d }],
        };
        // Fixed ids keep the rendered reply stable between runs.
        var reply = new AssistantEngine(HelpCorpus.Default, null).AnswerFast("buy 10 water ice", view, false).Reply with
        {
            RequestId = new Guid("00000000-0000-7000-8000-000000000001"),
            PlanId = new Guid("00000000-0000-7000-8000-000000000002"),
        };
        var panel = new AssistantPanel { T = tr };
        // The panel is opened, then focus is cleared before any frame is drawn.
        panel.Show(ui, false);
        // Focus is cleared after Show so the frames are drawn with no element focused.
        ui.Focus(null);
        var camera = new SkyConstants
        {
            Camera = new Vector4(0f, 0f, w / 140f, 0f),
            Screen = new Vector4(w, h, 0f, 0f),
        };
        for (int frame = 0; frame < 2; frame++)
        {
            renderer.BeginClassicFrame(in camera);
            ui.BeginFrame(w, h, scale: 1f, new Vector2(4f, 4f), false, wheel: 0f);
            panel.Draw(ui, title, body, small, reply, false, false, "");
            uiRenderer.Render(ui.Draw, w, h);
        }
        return Finish(renderer, outPath, goldenPath, updateGolden);
    }

    /// <summary>--gallery controls: the controls settings page with one key rebound.</summary>
    public static int RunControls(Renderer renderer, UiRenderer uiRenderer, UiFont title, UiFont body, UiFont small,
        string outPath, string? goldenPath, bool updateGolden)
    {
        int w = renderer.Width, h = renderer.Height;
        var ui = new UiContext();
        // A fresh accessibility settings object, so only the one rebinding below differs from its
        // defaults.
        var access = new AccessibilitySettings();
        // Fire is rebound before the panel is built, so the controls page shows the changed
        // binding from the first frame.
        access.Keys.Set(GameAction.Fire, 9, true);
        // Unlike the sound sheet, this settings file has a fixed name in the temp folder, so every
        // run uses the same path.
        var settings = new SettingsPanel(access, Path.Combine(Path.GetTempPath(), "so-controls-gallery.json"));
        settings.Show(SettingsTab.Controls);
        var camera = new SkyConstants
        {
            Camera = new Vector4(0f, 0f, w / 140f, 0f),
            Screen = new Vector4(w, h, 0f, 0f),
        };
        for (int frame = 0; frame < 2; frame++)
        {
            renderer.BeginClassicFrame(in camera);
            ui.BeginFrame(w, h, scale: 1f, new Vector2(4f, 4f), false, wheel: 0f);
            settings.Draw(ui, title, body, small, null, null);
            uiRenderer.Render(ui.Draw, w, h);
        }
        return Finish(renderer, outPath, goldenPath, updateGolden);
    }

    /// <summary>Saves the back buffer, then updates or compares the golden.</summary>
    internal static int Finish(Renderer renderer, string outPath, string? goldenPath = null, bool updateGolden = false)
    {
        // The PNG is written before any golden handling, so outPath exists even when the
        // comparison later fails.
        renderer.SaveBackBufferPng(outPath);
        return FinishFile(outPath, goldenPath, updateGolden);
    }

    /// <summary>Copies an already written image over the golden, or compares it against the golden.</summary>
    internal static int FinishFile(string outPath, string? goldenPath, bool updateGolden)
    {
        // With no golden path, nothing is compared and the result is 0.
        if (goldenPath is null) return 0;
        // Updating creates the golden's folder if needed and overwrites any existing golden with
        // this output, returning 0 without comparing.
        if (updateGolden)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(goldenPath))!);
            File.Copy(outPath, goldenPath, overwrite: true);
            Console.WriteLine("Golden updated: " + goldenPath);
            return 0;
        }
        // Otherwise the result is Compare's 0 for a match or 1 for a missing, resized or differing
        // golden.
        return Compare(outPath, goldenPath);
    }

    /// <summary>Counts pixels whose red, green or blue differs by more than 16; the images match when
    /// at most 0.2% of pixels differ.</summary>
    private static int Compare(string actualPath, string goldenPath)
    {
        // A missing golden counts as a failure, not as a first run, and returns 1.
        if (!File.Exists(goldenPath))
        {
            Console.WriteLine("GOLDEN MISSING: " + goldenPath);
            return 1;
        }
        // Both files are decoded to four-channel RGBA, so the two buffers have the same layout and
        // can be walked with one index.
        var actual = ImageResult.FromMemory(File.ReadAllBytes(actualPath), ColorComponents.RedGreenBlueAlpha);
        var golden = ImageResult.FromMemory(File.ReadAllBytes(goldenPath), ColorComponents.RedGreenBlueAlpha);
        // Different sizes fail at once, before any pixel is read.
        if (actual.Width != golden.Width || actual.Height != golden.Height)
        {
            Console.WriteLine($"GOLDEN SIZE MISMATCH: {actual.Width}x{actual.Height} vs {golden.Width}x{golden.Height}");
            return 1;
        }
        int differing = 0;
        // The loop steps four bytes per pixel and reads only red, green and blue, so alpha
        // differences are never counted.
        for (int i = 0; i < actual.Data.Length; i += 4)
        {
            // A pixel counts as different when any one channel differs by more than 16 of 255. A
            // change of exactly 16 is tolerated.
            if (Math.Abs(actual.Data[i] - golden.Data[i]) > 16
                || Math.Abs(actual.Data[i + 1] - golden.Data[i + 1]) > 16
                || Math.Abs(actual.Data[i + 2] - golden.Data[i + 2]) > 16)
                differing++;
        }
        // The share is taken over all pixels. A 1280 × 720 image has 921,600 pixels, so up to 1843
        // differing pixels still match and 1844 fail.
        double share = (double)differing / (actual.Width * actual.Height);
        bool match = share <= 0.002;
        // The P3 format prints the share as a percentage with three decimals, for example 0.200%.
        Console.WriteLine($"Golden {(match ? "MATCH" : "MISMATCH")}: {differing} pixels differ ({share:P3})");
        return match ? 0 : 1;
    }

    /// <summary>--gallery throats: six readings of wormhole throats from a fixed-seed plan galaxy, each
    /// card beside a strip drawn the way the galaxy map draws that throat.</summary>
    public static int RunThroatCards(Renderer renderer, UiRenderer uiRenderer, UiFont title, UiFont body, UiFont small, string outPath)
    {
        int w = renderer.Width, h = renderer.Height;
        var ui = new UiContext();
        // A fixed seed regenerates the same universe and plan galaxy on each run, so the chosen
        // throats and exit stay the same.
        const ulong Seed = 6003095174085957721UL;
        var universe = GalaxyGenerator.Generate(Seed, false);
        var galaxy = PlanGalaxy.Build(GalaxyPlanner.Build(Seed, 10000, SolStamp.Of(universe), null), universe);
        var plan = galaxy.Plan;
        var anchors = ThroatBook.Anchors(plan);
        // First throws if the plan has no anchor of a kind. The sheet therefore needs a wandering,
        // an outlet and a stable throat in this galaxy.
        var wandering = anchors.First(a => a.Kind == ThroatKind.Wandering);
        var outlet = anchors.First(a => a.Kind == ThroatKind.Outlet);
        var calm = anchors.First(a => a.Kind == ThroatKind.Stable);
        // The exit: the first system 120 hops from the transit mouth with a danger tier of at least 4.
        var hops = plan.Bfs(new[] { (int)wandering.System });
        // The exit is the lowest-numbered system exactly 120 hops out with danger tier 4 or more.
        // First throws if no system qualifies.
        uint hopUnscanned = (uint)Enumerable.Range(0, plan.Count).First(i =>
            hops[i] == 120 && ThroatBook.Tier(plan, (uint)i) >= 4);
        // The area centre and radius around that exit feed only the third row's reading.
        var (ax, ay, ar) = ThroatBook.Area(plan, hopUnscanned, 24301UL);
        // Six rows: the first has no reading, and each later row gives the card a different kind
        // of reading for one of the three mouths.
        var rows = new[]
        {
            ("Unscanned mouth", wandering.System, (ThroatReadingInfo?)null),
            ("Mouth scan, no skills (±30 min)", wandering.System, new ThroatReadingInfo { MouthSystem = wandering.System,
                FromScan = true, Low = 2400, High = 6000, Danger = ThroatBook.Tier(plan, hopUnscanned), Kind = (byte)ThroatKind.Wandering }),
            ("Wormhole Transit 3, not visited: the area", wandering.System, new ThroatReadingInfo { MouthSystem = wandering.System,
                FromScan = true, Low = 3900, High = 4500, Danger = ThroatBook.Tier(plan, hopUnscanned),
                AreaX = ax, AreaY = ay, AreaRadius = ar }),
            ("Probe reading: the exact system", wandering.System, new ThroatReadingInfo { MouthSystem = wandering.System,
                ExitSystem = hopUnscanned, Low = 4200, High = 4200, Exact = true, Danger = ThroatBook.Tier(plan, hopUnscanned) }),
            ("Civilization outlet, scanned", outlet.System, new ThroatReadingInfo { MouthSystem = outlet.System,
                FromScan = true, Low = 1200, High = 4800, Danger = 5, Kind = (byte)ThroatKind.Outlet }),
            ("Naturally stable", calm.System, new ThroatReadingInfo { MouthSystem = calm.System,
                FromScan = true, Danger = 4, Kind = (byte)ThroatKind.Stable, Exact = true }),
        };
        // The signal colour is used for every travel line, ring and caption in the strips.
        var accent = MapPalette.Signal;
        var camera = new SkyConstants
        {
            Camera = new Vector4(0f, 0f, w / 140f, 0f),
            Screen = new Vector4(w, h, 0f, 0f),
        };
        for (int frame = 0; frame < 2; frame++)
        {
            renderer.BeginClassicFrame(in camera);
            ui.BeginFrame(w, h, scale: 1f, new Vector2(4f, 4f), false, wheel: 0f);
            var dc = ui.Draw;
            dc.Rect(new UiRect(0, 0, w, h), Theme.Rgba(6, 9, 15, 255));
            ui.Label(title, 24f, 18f, Localize("WH-2 · what a pilot sees of a throat (plan galaxy)"), Theme.Text);
            ui.Label(small, 24f, 18f + title.LineHeight, Localize("Sector map card lines from the host's readings; the strip beside each is the galaxy map's throat drawing. The client never computes a far end."), Theme.TextDim);
            // The rows start 16 px below the subtitle, that is 34 px plus one title line and one
            // small line.
            float y0 = 34f + title.LineHeight + small.LineHeight;
            float cardW = 560f;       // the card column; the strip takes the rest of the row
            // Six cards in two columns make three rows, sharing the height left under the heading
            // minus 16 px. Each card is 14 px shorter than its row.
            float rowH = (h - y0 - 16f) / 3f;
            for (int i = 0; i < rows.Length; i++)
            {
                var (where, mouth, reading) = rows[i];
                // Card i goes in column i % 2 and row i / 2. For example, with w = 1920, column 1
                // starts at x = 24 + 936 = 960.
                int col = i % 2;
                // Columns split the width between 24 px margins into two halves of (w − 48) / 2 px
                // each.
                float x = 24f + col * (w - 48) / 2f, ry = y0 + (i / 2) * rowH;
                var bg = new UiRect(x, ry, cardW, rowH - 14);
                ui.Panel(bg);
                ui.Label(small, bg.X + 12f, bg.Y + 8f, Localize(where).ToUpperInvariant(), Theme.Accent);   // the kicker
                ui.Label(body, bg.X + 12f, bg.Y + 12f + small.LineHeight, Loc.F("Wormhole throat · {0}", galaxy.Locate(mouth)?.Item1 ?? ""), Theme.Text);
                float ty = bg.Y + 18f + small.LineHeight + body.LineHeight;
                foreach (var line in ThroatCard.PlanLines(galaxy, mouth, reading))
                {
                    ui.Label(small, bg.X + 12f, ty, line, Theme.TextDim); ty += small.LineHeight + 4f;
                }
                // The strip beside the card: the mouth star's dot, and for readings with an exit or an
                // area, the travel line to it.
                var strip = new UiRect(bg.X + cardW + 12f, ry, (w - 48) / 2f - cardW - 24f, rowH - 14);
                // The strip fills the rest of the half column after the 560 px card and 24 px of
                // gaps. With w = 1920 that is 936 − 560 − 24 = 352 px.
                dc.Rect(strip, Theme.Rgba(3, 5, 10, 255));
                // The mouth dot sits at 22% across and 60% down the strip, and the exit point at
                // 72% and 42%, so every travel line rises to the right.
                var mp = new Vector2(strip.X + strip.W * 0.22f, strip.Y + strip.H * 0.6f);
                var ep = new Vector2(strip.X + strip.W * 0.72f, strip.Y + strip.H * 0.42f);
                dc.Circle(mp, 4f, Theme.Rgba(220, 230, 255, 255));
                ui.Label(small, mp.X - 30f, mp.Y + 8f, galaxy.Locate(mouth)?.Item1 ?? "", Theme.TextDim);
                // The unscanned row has no reading, so its strip shows only the mouth dot and
                // name.
                if (reading is not null)
                {
                    // Every dashed line and ring uses the same fixed phase, so the dashes land in
                    // the same places on every run.
                    float dashPhase = 0.6f * 6f;
                    // An exit id of 0 counts as no exit, so only the probe row, which names the
                    // exact system, takes this branch.
                    if (reading.ExitSystem != 0)
                    {   // exact: a dashed line to a ringed exit, named
                        dc.DashedLine(mp, ep, 1.8f, 3f, 4f, DrawList.WithAlpha(accent, 0.9f), dashPhase);
                        dc.Ring(ep, 5f, 1.2f, DrawList.WithAlpha(accent, 0.8f));
                        ui.Label(small, ep.X + 9f, ep.Y - small.LineHeight / 2f, galaxy.Locate(reading.ExitSystem)?.Item1 ?? "", accent);
                    }
                    else if (reading.AreaRadius > 0)
                    {   // an area: a dashed line to a dashed ring around where the exit may be
                        // The area ring's radius is 32% of the strip's height, capped at 60 px.
                        float r = MathF.Min(strip.H * 0.32f, 60f);
                        dc.DashedLine(mp, ep, 1.4f, 3f, 5f, DrawList.WithAlpha(accent, 0.7f), dashPhase);
                        dc.DashedRing(ep, r, 1.6f, 5f, 5f, DrawList.WithAlpha(accent, 0.85f), 0f);
                        ui.Label(small, ep.X - 60f, ep.Y - small.LineHeight / 2f, Localize("Throat: somewhere in here"), accent);
                    }
                    else
                    {
                        // Readings with neither an exact exit nor an area reach this branch: the
                        // no-skills scan, the outlet and the stable rows. The continue skips the
                        // caption below.
                        ui.Label(small, strip.X + 12f, strip.Y + 10f, Localize("No line on the map: the danger tier and time only"), Theme.TextDim);
                        continue;
                    }
                    // The danger tier is added to the caption only when it is above 0.
                    string caption = reading.Danger > 0
                        ? Loc.F("Throat · {0} · danger T{1}", ThroatCard.Range(reading), reading.Danger)
                        : Loc.F("Throat · {0}", ThroatCard.Range(reading));
                    var mid = (mp + ep) * 0.5f;
                    // The caption is centred on the midpoint of the travel line and placed one
                    // small line plus 6 px above it.
                    ui.Label(small, mid.X - small.Measure(caption) / 2f, mid.Y - small.LineHeight - 6f, caption, accent);
                }
            }
            uiRenderer.Render(dc, w, h);
        }
        return Finish(renderer, outPath, null, false);
    }

    /// <summary>--gallery void: the fleet tab's insurance rows beside the warning card shown on
    /// entering a system that holds a black hole.</summary>
    public static int RunVoidWarning(Renderer renderer, UiRenderer uiRenderer, UiFont title, UiFont body, UiFont small, string outPath)
    {
        int w = renderer.Width, h = renderer.Height;
        var ui = new UiContext();
        // A fleet where ship 2 is the insured tender, not the void-lost gunship.
        var fleet = InsuredFleet(voidShip: false);
        var fleets = new FleetPanel();
        var tips = new TipView();
        var camera = new SkyConstants
        {
            Camera = new Vector4(0f, 0f, w / 140f, 0f),
            Screen = new Vector4(w, h, 0f, 0f),
        };
        // Rendered three times, presenting the first two, so the captured frame is settled.
        for (int frame = 0; frame < 3; frame++)
        {
            // These three frames follow the same classic-frame then UI-frame order as the other
            // sheets.
            renderer.BeginClassicFrame(in camera);
            // The pointer is placed far off screen with the button up, so no row is hovered in the
            // captured frame.
            ui.BeginFrame(w, h, scale: 1f, new Vector2(-1000f, -1000f), mouseDown: false, wheel: 0f);
            ui.Draw.Rect(new UiRect(0, 0, w, h), Theme.Rgba(6, 9, 15, 255));
            ui.Label(title, 24f, 18f, Localize("VT-1 · black-hole losses are never insured"), Theme.Text);
            ui.Label(small, 24f, 18f + title.LineHeight,
                Localize("Left: the Fleet tab's insurance rows. Bottom: the card on entering a system that holds a black hole."), Theme.TextDim);
            float py = 30f + title.LineHeight + small.LineHeight;
            fleets.Show(false);
            // The panel is shown and ship 2 selected on every frame, before the panel is drawn.
            fleets.SelectFleetId(2);
            // The fleet panel stops 200 px above the bottom edge, where the warning card is drawn.
            fleets.Draw(ui, title, body, small, fleet, new UiRect(24f, py, w - 48, h - py - 200f));
            tips.DrawWarning(ui, body, small, Localize("A black hole is in this system. Insurance does not cover a ship lost to it: horizon or tidal shear."));
            uiRenderer.Render(ui.Draw, w, h);
            // Frames 0 and 1 are presented. Frame 2 is left in the back buffer for Finish to save.
            if (frame < 2) renderer.Present();
        }
        return Finish(renderer, outPath, null, false);
    }

    /// <summary>A fleet with an insured flown gunship and two ships: the starter and either a small
    /// insured tender or, with voidShip, the gunship hull marked as lost to the void.</summary>
    internal static StationSheet.SheetFleet InsuredFleet(bool voidShip)
    {
        // The gunship hull is looked up by its full id and serves as the flown ship's insured
        // hull.
        var large = Hulls.Find("core:hull/sol_ow5_gunship");
        // The tender is the first tier-1 sol hull that is not a craft. First throws if the hull
        // list has none.
        var tiny = Hulls.All.First(h => h.Tier == 1 && !h.IsCraft && h.Faction == "sol");
        var fleet = new StationSheet.SheetFleet();
        // The PvP unit price is the hull price × 1.15, rounded. A price of 200,000 gives 230,000.
        fleet.FlownInsurance = new FlownInsuranceView { HullId = large.Id, Coverable = true,
            KeepInsured = true, ReplaceIfUninsured = true, Units = 1,
            UnitPrice = large.Price, PvpUnitPrice = (long)Math.Round(large.Price * 1.15),
            InsuredValue = large.Price, Appraisal = large.Price };
        // With voidShip, the flown ship is also marked as lost to the void, with the same "armour"
        // value as ship 2.
        fleet.FlownVoid = voidShip ? "armour" : "";
        // Ship 1 is the starter hull with full shares and no insurance fields. Ship 2 switches
        // name, hull and Void marking on voidShip, and takes its insurance prices from the tier-1
        // hull in both cases.
        fleet.Fleet = new FleetView { RangeJumps = 3, MinersAllowed = 1, HaulersAllowed = 1, ScoutsAllowed = 1,
            EscortsAllowed = 1, Ships = new FleetShipInfo[] {
                new() { FleetId = 1, Name = "Sable Wake", Hull = HullDef.Starter.Id, SystemId = 1, BodyId = 4,
                    HullShare = 1, ShieldShare = 1, ArmourShare = 1 },
                new() { FleetId = 2, Name = voidShip ? "Night Hollow" : "Ore Tender Kessa", Hull = voidShip ? large.Id : tiny.Id, SystemId = 1, BodyId = 4,
                    HullShare = 1, ShieldShare = 1, ArmourShare = 1, Order = new FleetOrderInfo(),
                    KeepInsured = true, Units = 1, UnitPrice = tiny.Price,
                    PvpUnitPrice = (long)Math.Round(tiny.Price * 1.15), InsuredValue = tiny.Price,
                    Void = voidShip ? "armour" : "" },
            } };
        return fleet;
    }

    /// <summary>
    /// Every fixed sheet string goes through Loc.T, so the sheets render in the active language.
    /// </summary>
    internal static string Localize(string s) => Loc.T(s);

    /// <summary>
    /// Builds one ledger line. A missing count defaults to 1.
    /// </summary>
    internal static LedgerLine Line(string kind, long amount, int count = 1) => new() { Kind = kind, Amount = amount, Count = count };

    /// <summary>
    /// Builds a colony report with an empty item and a value of 0 unless they are given.
    /// </summary>
    internal static ColonyReport Report(ColonyReportCode kind, string body, string item = "", double value = 0)
        => new() { Kind = kind, BodyName = body, Item = item, Value = value };
}
