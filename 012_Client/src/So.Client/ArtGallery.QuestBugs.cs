/*
 * Draws the jobs tab with a retrieve job and a delivery on the board and a reserved intro relief
 * job in progress. With done off it opens the retrieve job's detail; with done on it posts a
 * job-result notice and an intro-chain notice and draws them over the panel.
 */
using System;
using System.IO;
using So.Client.Gfx;
using So.ClientCore;
using So.ClientCore.Tutorial;
using So.Contracts;
using So.Sim.Logistics;
using So.UI;

namespace So.Client;

internal static partial class ArtGallery
{
    public static int RunQuestBugs(Renderer renderer, UiRenderer uiRenderer, UiFont title, UiFont body, UiFont small, string outPath, bool done)
    {
        int width = renderer.Width, height = renderer.Height;
        var ui = new UiContext();
        ArtImages.Synchronous = true;
        string dir = AppContext.BaseDirectory;
        // Walks up from the app's base directory until a folder holds So.slnx;
        // Path.GetDirectoryName returns null past the root, which ends the loop.
        for (; dir != null && !File.Exists(Path.Combine(dir, "So.slnx")); dir = Path.GetDirectoryName(dir)) { }
        // When no such folder is found, DispatcherLines.Current is left as it was.
        if (dir != null)
            DispatcherLines.Current = DispatcherLines.Load(DispatcherLines.PathFor(Path.Combine(dir, "assets", "tutorial", "lessons")));
        using var conn = new GameClient("127.0.0.1", 9, "gallery");
        // The item comes from MissionCatalog for dead_sites_2 and the target name from the
        // client's name for system 4.
        var manual = new JobInfo
        {
            Id = "9.1.100.m7", Kind = JobKindCode.Retrieve, Faction = "organic",
            Item = MissionCatalog.ItemOf("dead_sites_2", ""), Quantity = 2, Reward = 4860,
            IssuerSystem = 9, IssuerBody = 1, TargetSystem = 4, TargetBody = 0,
            TargetName = conn.SystemName(4), Tier = 2, MaxTierForYou = 6,
            DeadlineMinutes = 90, Danger = 0.4,
        };
        var delivered = new JobInfo
        {
            Id = "9.1.100.4", Kind = JobKindCode.Delivery, Faction = "organic", Quantity = 6,
            TargetName = "Tidepool", Reward = 1900, DeadlineMinutes = 45, Danger = 0.3, Item = "cargo",
        };
        typeof(GameClient).GetProperty("Board").SetValue(conn, new JobBoard { SystemId = 9, BodyId = 1, Offers = [manual, delivered], MaxActive = 5 });
        // The intro job id is built by IntroChain.JobId(3, 0) and its reservation runs 2400
        // seconds from now.
        var intro = new JobInfo
        {
            Id = IntroChain.JobId(3, 0), Kind = JobKindCode.DeliverRelief, Faction = "organic",
            Quantity = 10, Reward = 600, IssuerSystem = 9, IssuerBody = 1, TargetSystem = 9, TargetBody = 1,
            TargetName = "Wetdock", Status = JobStatusCode.Reserved,
            UntilUnixSeconds = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 2400,
        };
        typeof(GameClient).GetProperty("Jobs").SetValue(conn, new[] { intro });
        var panel = new LogisticsPanel();
        panel.Show(conn, LogisticsPanel.Tab.Jobs);
        panel.ShowBoardForSheet();
        if (!done) panel.OpenDetailForSheet(manual.Id);
        var notices = new NoticeStack();
        var view = new NoticeStackView();
        if (done)
        {
            // A Done result worth 450 credits and 120 XP is turned into notice text by
            // LogisticsPanel.JobResultText and posted as a good notice.
            notices.Post(NoticeLevel.Good,
                LogisticsPanel.JobResultText(new JobResult { Outcome = JobStatusCode.Done, Credits = 450, Xp = 120 }).Text,
                0, NoticeSubject.Exploration, 0, true);
            (string text, NoticeLevel level) = AlienComms.IntroText(new IntroNotice { Step = 3, Steps = 5, Done = 1, Lessons = 1 }, "organic");
            notices.Post(level, text, 0, NoticeSubject.Exploration, 0, sticky: true);
        }
        var sky = new SkyConstants { Camera = new System.Numerics.Vector4(0f, 0f, width / 140f, 0f), Screen = new System.Numerics.Vector4(width, height, 0f, 0f) };
        for (int frame = 0; frame < 3; frame++)
        {
            renderer.BeginClassicFrame(in sky);
            ui.BeginFrame(width, height);
            panel.Draw(ui, title, body, small, conn, "Wetdock");
            if (done)
                view.DrawOverPanel(ui, small, small, notices, 2);
            uiRenderer.Render(ui.Draw, width, height);
        }
        return UiGallery.Finish(renderer, outPath);
    }
}
