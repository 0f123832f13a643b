/*
 * Builds an offline client filled with invented jobs, boards, story lines and contracts, then
 * draws the Logistics panel on one chosen sheet and saves it as an image. Run takes its systems
 * from the galaxy: home is system 0, a far system lies exactly three jumps away, and a third
 * system sits one jump off the route to it. It fills GameClient through its own methods and
 * through reflection writes to the members named "LiveBoards", "Plan", "Jobs", "Stories",
 * "MyContracts" and "_known", and to the panel fields "_postReward" and "_postNpc". Renaming any
 * of these fails only at run time.
 */
using System.Reflection;
using System.Collections.Generic;
using System.Linq;
using So.ClientCore;
using So.Contracts;
using So.Client.Gfx;
using So.Sim.Fleet;
using So.Sim.Logistics;
using So.Sim.World;
using So.UI;
using Vortice.Direct3D11;
using BodyKind = So.Sim.World.BodyKind;

namespace So.Client;

/// <summary>The jobs-and-contracts surface at the states a player meets them. Each sheet has
/// its own view off the Logistics tabs.</summary>
internal static class JobsGallery
{
    /// <summary>
    /// Writes a public GameClient property by name through reflection. An unknown name makes
    /// GetProperty return null, and the null-forgiving call then throws; a value of the wrong type
    /// throws from SetValue.
    /// </summary>
    private static void Set(GameClient online, string property, object value)
    {
        typeof(GameClient).GetProperty(property)!.SetValue(online, value);
    }

    /// <param name="sheet">Anything else shows the Port tray; one of <c>mywork</c>, <c>system</c>,
    /// <c>elsewhere</c>, <c>route</c>, <c>pilots</c>, <c>missions</c>, <c>post</c>, <c>schedule</c>,
    /// <c>quest</c> or <c>offer</c> holds a single surface instead, so each has a picture of its own.</param>
    public static int Run(Renderer renderer, UiRenderer uiRenderer, UiFont title, UiFont body,
                          UiFont small, string outPath, string sheet)
    {
        int w = renderer.Width, h = renderer.Height;
        // With Audit on, the context collects text that overflows its space into ui.Overflows,
        // which are printed after the last frame.
        var ui = new UiContext { Audit = true };
        ArtImages.Synchronous = true;
        using GameClient online = new("127.0.0.1", 9, "gallery", "so-client/0.1");

        var g = online.Galaxy;
        uint sol = 0;
        // Every deadline, timer and sighting below is an offset from this one timestamp, so the
        // countdowns read the same on every run.
        long now = System.DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // hops is indexed by system; Enumerable.First throws if no system is exactly three jumps
        // from home.
        var hops = g.Hops(sol);
        // A system three jumps out is the far end of the hauls.
        uint far = (uint)Enumerable.First(Enumerable.Range(0, hops.Length), i => hops[i] == 3);
        // Later code reads route[1] and route[2] and skips the first entry for the plan, so the
        // route must hold at least three systems.
        var route = g.JumpRoute(sol, far, null)!;
        // A system off the route, one jump from it.
        uint off = Enumerable.First(g.Systems.Select(x => x.Id),
            id => !route.Contains(id) && route.Any(c => g.JumpLinked(c, id)));
        uint at = route[1];

        string SystemName(uint system) => online.SystemName(system);
        // Picks the system's first planet or moon, and falls back to body 1 when the system is
        // unknown or has neither.
        uint BodyOf(uint system)
            => g.Find(system)?.Bodies.FirstOrDefault(b => b.Kind is BodyKind.Planet or BodyKind.Moon)?.Id ?? 1u;
        // Builds an available offer issued from home body 1 that expires in an hour. Its deadline
        // is twice the planner minutes plus 20, so 25 minutes gives 70. Only BringMineral and Haul
        // carry cargo tonnes; other kinds show 0. The target name falls back to the system name
        // when no body name is found.
        JobInfo Offer(string id, JobKindCode kind, uint to, long reward, double minutes, double tonnes,
                      string item = "cargo", string poster = "", double danger = 0.4)
            => new()
            {
                Id = id, Kind = kind, Faction = "sol", Item = item, Quantity = tonnes,
                Reward = reward, IssuerSystem = sol, IssuerBody = 1,
                TargetSystem = to, TargetBody = BodyOf(to),
                TargetName = g.Find(to)?.Bodies.FirstOrDefault(b => b.Id == BodyOf(to))?.Name ?? SystemName(to),
                Tier = 1, MaxTierForYou = 6,
                DeadlineMinutes = minutes * 2 + 20, PlannerMinutes = minutes,
                CargoTonnes = kind is JobKindCode.BringMineral or JobKindCode.Haul ? tonnes : 0,
                Danger = danger, Poster = poster,
                ContractKind = PlayerContractKindCode.Offered, Status = JobStatusCode.Available,
                UntilUnixSeconds = now + 3600,
            };
        // Turns an offer into an active job with 30 planner minutes; the default 41 minutes left
        // puts UntilUnixSeconds 2460 seconds ahead.
        JobInfo Mine(string id, JobKindCode kind, uint to, long reward, string item, double tonnes,
                     string poster = "", int minutesLeft = 41)
            => Offer(id, kind, to, reward, 30, tonnes, item, poster) with
            {
                Status = JobStatusCode.Active, UntilUnixSeconds = now + minutesLeft * 60,
            };
        // Offers the first step of a story line as a meet request, paying that step's reward.
        static JobInfo StoryOffer(StoryLineDef l)
            => new()
            {
                Id = StoryLines.OfferId(l.Id, 1), Kind = JobKindCode.MeetRequest,
                Reward = l.Steps[0].Reward, Faction = l.People, MaxTierForYou = 6,
                Status = JobStatusCode.Available, DeadlineMinutes = 60,
            };

        // Seven Port offers covering a hop along the route, a mission aimed at home body 0, a
        // player-posted titanium job, a riskier far haul, a job off the route, bulk ore and a
        // pirate hunt. The offer sheet opens offers[2].
        JobInfo[] offers =
        [
            Offer("0.1.100.1", JobKindCode.BringMineral, at, 6240, 25, 18,
                  "med", danger: 0.4),
            new()
            {
                Id = "0.1.100.m7", Kind = JobKindCode.Mission, Faction = "sol",
                Item = MissionCatalog.ItemOf("dead_sites_2", ""), Quantity = 2, Reward = 9800,
                IssuerSystem = sol, IssuerBody = 1, TargetSystem = sol, TargetBody = 0,
                TargetName = SystemName(sol), Tier = 1, MaxTierForYou = 6,
                DeadlineMinutes = 90, PlannerMinutes = 40, Danger = 0.4,
                Status = JobStatusCode.Available,
            },
            Offer("pc.0001", JobKindCode.BringMineral, route[2], 12000, 30, 40,
                  "titanium", "Rook", danger: 0.4),
            Offer("0.1.100.2", JobKindCode.Haul, far, 31500, 72, 20,
                  "water_ice", danger: 1.4),
            Offer("0.1.100.3", JobKindCode.BringMineral, off, 5100, 35, 4,
                  danger: 0.4),
            Offer("0.1.100.4", JobKindCode.BringMineral, far, 9900, 40, 70,
                  "ore", danger: 0.4),
            Offer("0.1.100.5", JobKindCode.HuntPirate, far, 22000, 50, 1,
                  item: "Tithers raider", danger: 1.2),
        ];
        // The board must be shown here first, because the story offers are later added by copying
        // online.Board.
        online.ShowBoardForSheet(new JobBoard
        {
            SystemId = sol, BodyId = 1, MaxActive = 16, RollEndsUnixSeconds = now + 420,
            Offers = offers,
        });
        // A second board at body 2, flagged Remote. Its passenger offer drops cargo and takes two
        // cabins instead.
        var remote = new JobBoard
        {
            SystemId = sol, BodyId = 2, Remote = true,
            RollEndsUnixSeconds = now + 720,
            Offers =
            [
                Offer("0.2.100.1", JobKindCode.Passenger, at, 4400, 22, 2,
                      danger: 0.4) with
                {
                    IssuerBody = 2, CargoTonnes = 0, Cabins = 2,
                },
                Offer("0.2.100.2", JobKindCode.BringMineral, route[2], 7300, 31, 12, danger: 0.4)
                    with { IssuerBody = 2 },
            ],
        };
        Set(online, "LiveBoards", new BoardsView { SystemId = sol, AtUnixSeconds = now,
            Boards = [remote] });
        // Remembered with a time 2400 seconds in the past, so this board from the next system
        // reads as forty minutes old.
        online.SeenBoards.Remember(new JobBoard
        {
            SystemId = route[1], BodyId = BodyOf(route[1]), Remote = true,
            Offers =
            [
                Offer("n.1", JobKindCode.BringMineral, far, 8800, 28, 22, danger: 0.4)
                    with { IssuerSystem = route[1] },
                Offer("n.2", JobKindCode.Shuttle, off, 3900, 20, 4, danger: 0.4)
                    with { IssuerSystem = route[1] },
            ],
        }, now - 2400);
        // The plan follows the route without its starting system, and no leg is short of fuel.
        Set(online, "Plan", new PlannedRoute(sol,
            route.Skip(1).Select(x => new RouteStep(x, 0)).ToList(), [], 0, FuelShort: false));
        // The first story line with more than one step becomes the thread the player owes; First
        // throws if there is none.
        var owed = StoryLines.Lines.First(l => l.Steps.Count > 1);
        // Four active jobs. The story meeting has 13 × 24 × 60 = 18720 minutes left, and jobs[1]
        // is the one the quest sheet opens.
        JobInfo[] jobs =
        [
            Mine(StoryLines.JobId(owed.Id, 1, 0, 0), JobKindCode.MeetRequest, at, owed.Steps[0].Reward, "", 0,
                 minutesLeft: 13 * 24 * 60) with { Faction = owed.People },
            Mine("0.1.99.4", JobKindCode.BringMineral, route[2], 8420, "parts", 12),
            Mine("pc.0002", JobKindCode.BringMineral, route[1], 12000, "titanium", 40, "Rook",
                minutesLeft: 22 * 60),
            Mine("0.1.99.5", JobKindCode.HuntPirate, far, 19500, "Grey Tithe", 1, minutesLeft: 110),
        ];
        Set(online, "Jobs", jobs);
        // Six threads, one per state a journal shows.
        var stories = StoryLines.Lines.Where(l => l.Steps.Count > 2).Take(6).ToList();
        // stories must hold at least six lines, or the indexing throws. stories[0] goes unused
        // because the owed line takes the first slot. The examined line was set aside 172800
        // seconds (two days) ago, and the open line has every step done.
        Set(online, "Stories", new StoryLineInfo[]
        {
            new StoryLineInfo { Line = owed.Id, Done = 0, State = StoryLineStateCode.InProgress, Main = true },
            new StoryLineInfo { Line = stories[1].Id, Done = 0, State = StoryLineStateCode.Examined, Main = true,
                SetAsideUnixSeconds = now - 172800 },
            new StoryLineInfo { Line = stories[2].Id, Done = 0, State = StoryLineStateCode.Heard },
            new StoryLineInfo { Line = stories[3].Id, Done = 2, State = StoryLineStateCode.Told },
            new StoryLineInfo { Line = stories[4].Id, Done = 0, State = StoryLineStateCode.Closed },
            new StoryLineInfo { Line = stories[5].Id, Done = stories[5].Steps.Count, State = StoryLineStateCode.Open },
        });
        // The local tray also carries two story offers.
        online.ShowBoardForSheet(online.Board with { Offers =
        [
            .. offers, StoryOffer(stories[1]), StoryOffer(stories[2]),
        ] });
        // The route and the system off it count as known.
        {
            // _known is read and filled in place rather than replaced; the cast throws if the
            // field holds another type.
            var known = (SortedSet<uint>)typeof(GameClient)
                .GetField("_known", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(online)!;
            foreach (uint x in route.Append(off)) known.Add(x);
        }
        // One contract is taken and has a carrier. The other is still open, with an NPC time 20
        // minutes ahead of its 100-minute end. The far warehouse stock of 120 water ice matches
        // what the schedule sheet posts.
        Set(online, "MyContracts", new ContractView
        {
            Limit = 5,
            Contracts =
            [
                new()
                {
                    // A fresh Guid is drawn on each run, so contract ids differ between runs.
                    Id = System.Guid.NewGuid(), Item = "water_ice", Quantity = 120,
                    FromSystem = far, FromBody = BodyOf(far), ToSystem = sol, ToBody = 1,
                    Reward = 14000, EndsUnixSeconds = now + 22 * 3600, Taken = true,
                    Carrier = "Rook", FromName = SystemName(far), ToName = "Earth",
                },
                new()
                {
                    Id = System.Guid.NewGuid(), Item = "titanium", Quantity = 40,
                    FromSystem = sol, FromBody = 1, ToSystem = route[2], ToBody = BodyOf(route[2]),
                    Reward = 12000, EndsUnixSeconds = now + 100 * 60,
                    NpcAtUnixSeconds = now + 20 * 60, FromName = "Earth", ToName = SystemName(route[2]),
                },
            ],
            Storage =
            [
                new()
                {
                    SystemId = sol, BodyId = 1, Name = "Earth",
                    Items = [new ItemStack { Item = "titanium", Quantity = 40 }],
                },
                new()
                {
                    SystemId = far, BodyId = BodyOf(far), Name = SystemName(far), Remote = true,
                    Items =
                    [
                        new ItemStack { Item = "water_ice", Quantity = 120 },
                        new ItemStack { Item = "titanium", Quantity = 40 },
                    ],
                },
            ],
        });

        var q = new LogisticsPanel();
        var quest = new QuestWindow();
        // The panel opens on the Jobs tab before the switch narrows it to one sheet.
        q.Show(online, LogisticsPanel.Tab.Jobs);
        switch (sheet)
        {
            case "mywork": q.ShowTabForSheet(LogisticsPanel.JobsView.Active); break;
            // What's here, what's elsewhere, and what lies along the route.
            case "system": q.ShowJobsForSheet(LogisticsPanel.JobsScope.System, LogisticsPanel.JobsSource.All); break;
            case "elsewhere": q.ShowJobsForSheet(LogisticsPanel.JobsScope.Elsewhere, LogisticsPanel.JobsSource.All); break;
            case "route": q.ShowJobsForSheet(LogisticsPanel.JobsScope.Route, LogisticsPanel.JobsSource.All); break;
            case "pilots": q.ShowJobsForSheet(LogisticsPanel.JobsScope.Port, LogisticsPanel.JobsSource.Pilots); break;
            // The Missions tab is every thread a person is on.
            case "missions": q.ShowTabForSheet(LogisticsPanel.JobsView.Missions); break;
            // The posting form.
            case "post":
                // Post needs ShowView to set up the form before the tab is selected.
                q.ShowView(online, LogisticsPanel.JobsView.Post, LogisticsPanel.JobsScope.Port);
                q.ShowTabForSheet(LogisticsPanel.JobsView.Post);
                break;
            // Posting straight from a warehouse, with the fare typed in and an NPC carrier chosen.
            case "schedule":
                // Posts the 120 water ice held in the far warehouse. The reward is then written as
                // the text "14000" and the NPC option is switched on through private fields, as
                // typed input would leave them.
                q.SchedulePost(online, far, BodyOf(far), "water_ice", 120);
                foreach (var (fieldName, value) in new (string, object)[]
                {
                    ("_postReward", "14000"), ("_postNpc", true),
                })
                    typeof(LogisticsPanel).GetField(fieldName,
                        BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(q, value);
                q.ShowTabForSheet(LogisticsPanel.JobsView.Post);
                break;
            // The quest page over the Active view.
            case "quest": q.ShowTabForSheet(LogisticsPanel.JobsView.Active); quest.Show(jobs[1].Id); break;
            // The titanium offer opened beside the Port tray.
            case "offer":
                q.ShowJobsForSheet(LogisticsPanel.JobsScope.Port, LogisticsPanel.JobsSource.All);
                // Opens the player-posted titanium offer in the quest window beside the tray.
                quest.ShowOffer(offers[2]);
                break;
            default:
                // Any sheet name not listed above falls back to the Port tray with every source.
                q.ShowJobsForSheet(LogisticsPanel.JobsScope.Port, LogisticsPanel.JobsSource.All);
                break;
        }

        // Screen carries the frame's pixel size to the sky pass.
        var s = new SkyConstants { Camera = new System.Numerics.Vector4(0, 0, w / 140f, 0),
            Screen = new System.Numerics.Vector4(w, h, 0, 0) };
        // Three full frames are drawn from the same state before the image is finished.
        for (int frame = 0; frame < 3; frame++)
        {
            renderer.BeginClassicFrame(s);
            ui.BeginFrame(w, h, 1f, new System.Numerics.Vector2(4, 4), false);
            q.Draw(ui, title, body, small, online, "Earth Docks");
            // The quest window is drawn after the panel and is handed the panel itself; only the
            // quest and offer sheets open it.
            if (quest.Open) quest.Draw(ui, title, body, small, online, q);
            uiRenderer.Render(ui.Draw, w, h);
        }
        // Lists the overflows that Audit collected during the three frames.
        foreach (string over in ui.Overflows) System.Console.WriteLine("Overflow: " + over);
        // Run returns whatever UiGallery.Finish returns for this image.
        return UiGallery.Finish(renderer, outPath);
    }
}
