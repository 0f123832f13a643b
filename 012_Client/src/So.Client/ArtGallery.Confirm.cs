/*
 * Draws the jobs tab of a logistics panel for a client holding two reserved delivery jobs and an
 * empty board, optionally with the abandon step armed for the first job or in journal mode. After
 * drawing it prints any text overflows and the drop and abort controls recorded by the audited UI
 * context.
 */
using System;
using System.Linq;
using So.Client.Gfx;
using So.ClientCore;
using So.Contracts;
using So.UI;

namespace So.Client;

internal static partial class ArtGallery
{
    public static int RunConfirm(Renderer renderer, UiRenderer uiRenderer, UiFont title, UiFont body, UiFont small, string outPath, bool journal, bool armed)
    {
        int width = renderer.Width, height = renderer.Height;
        var ui = new UiContext { Audit = true };
        using var conn = new GameClient("127.0.0.1", 9, "gallery");
        // Both jobs end 2400 seconds, 40 minutes, from now, matching their 40-minute deadline.
        long until = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 2400;
        JobInfo Job(string id, JobKindCode kind, string target, long reward) => new()
        {
            Id = id, Kind = kind, Faction = "sol", Item = "food", Quantity = 6,
            Reward = reward, IssuerSystem = 9, IssuerBody = 1, TargetSystem = 9, TargetBody = 1, TargetName = target,
            Status = JobStatusCode.Reserved, UntilUnixSeconds = until, DeadlineMinutes = 40,
        };
        var jobs = new[] { Job("9.1.100.4", JobKindCode.Delivery, "Tidepool", 1900), Job("9.1.100.5", JobKindCode.Delivery, "Wetdock", 1200) };
        typeof(GameClient).GetProperty("Jobs").SetValue(conn, jobs);
        typeof(GameClient).GetProperty("Board").SetValue(conn, new JobBoard { SystemId = 9, BodyId = 1, Offers = [], MaxActive = 5 });
        var panel = new LogisticsPanel();
        panel.Show(conn, LogisticsPanel.Tab.Jobs);
        panel.ShowBoardForSheet();
        // armed passes the first job's id; with journal alone the id is empty and only the journal
        // flag is passed.
        if (armed || journal) panel.ArmAbandonForSheet(armed ? jobs[0].Id : "", journal);
        var sky = new SkyConstants { Camera = new System.Numerics.Vector4(0f, 0f, width / 140f, 0f), Screen = new System.Numerics.Vector4(width, height, 0f, 0f) };
        for (int frame = 0; frame < 3; frame++)
        {
            renderer.BeginClassicFrame(in sky);
            ui.BeginFrame(width, height);
            panel.Draw(ui, title, body, small, conn, "Wetdock");
            uiRenderer.Render(ui.Draw, width, height);
        }
        foreach (string overflow in ui.Overflows)
            Console.WriteLine("Overflow: " + overflow);
        // Only controls whose id contains "drop" or "abort" are listed, each as id=label.
        Console.WriteLine("Controls: " + string.Join(", ", ui.Controls.Where(c => c.Id.Contains("drop") || c.Id.Contains("abort")).Select(c => c.Id + "=" + c.Label)));
        return UiGallery.Finish(renderer, outPath);
    }
}
