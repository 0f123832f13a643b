/*
 * Renders the job board of a logistics panel and a news list over a sky frame, using a client
 * whose board and news list are filled in through reflection. It then prints how many icons and
 * portraits loaded and returns UiGallery.Finish's result. One offer is built per JobKindCode value
 * and one headline per NewsKindCode value, so every kind appears once.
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
    public static int RunBoards(Renderer renderer, UiRenderer uiRenderer, UiFont title, UiFont body, UiFont small, string outPath)
    {
        int width = renderer.Width, height = renderer.Height;
        var ui = new UiContext();
        ArtImages.Synchronous = true;
        using var conn = new GameClient("127.0.0.1", 9, "gallery");
        string[] factions = ["sol", "league", "independent", "tithers"];
        // Offer i gets id "g"+i, the faction at i mod 4, quantity 10+i, reward 1200+350i and
        // danger 0.2+0.1i; for i = 5 that is "g5", "league", 15, 2950 and 0.7.
        var offers = Enum.GetValues<JobKindCode>().Select((k, i) => new JobInfo
        {
            Id = "g" + i, Kind = k, Faction = factions[i % factions.Length],
            Quantity = 10 + i, TargetName = "Mars Orbital", Item = "ore.iron",
            Reward = 1200 + 350 * i, DeadlineMinutes = 30 + i, Danger = 0.2 + i * 0.1
        }).ToArray();
        // The news list is reached as a non-public instance field and appended to, not replaced.
        typeof(GameClient).GetProperty("Board").SetValue(conn, new JobBoard { SystemId = 0, BodyId = 18, Offers = offers, MaxActive = 5 });
        ((System.Collections.Generic.List<GalaxyHeadline>)typeof(GameClient).GetField("_news", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(conn)).AddRange(
            Enum.GetValues<NewsKindCode>().Select((k, i) => new GalaxyHeadline { Id = i, Kind = k, Text = $"{k}: a canned headline for the gallery" }));
        var panel = new LogisticsPanel();
        panel.Show(conn, LogisticsPanel.Tab.Jobs);
        var sky = new SkyConstants { Camera = new System.Numerics.Vector4(0f, 0f, width / 140f, 0f), Screen = new System.Numerics.Vector4(width, height, 0f, 0f) };
        for (int frame = 0; frame < 3; frame++)
        {
            renderer.BeginClassicFrame(in sky);
            ui.BeginFrame(width, height);
            panel.Draw(ui, title, body, small, conn, "Luna Station");
            GalaxyMap.DrawNews(ui, small, conn, 10, 10, 16);
            uiRenderer.Render(ui.Draw, width, height);
        }
        Console.WriteLine($"Art boards: {ArtImages.Loaded("icons")} icons, {ArtImages.Loaded("portraits")} portraits loaded");
        return UiGallery.Finish(renderer, outPath);
    }
}
