/*
 * Draws a docking screen for a station and then, over it, every portrait and picture id gathered
 * from GameArt: faces in columns from the top-left, pictures in rows of four from the top-right.
 * Any image that Cover does not draw is outlined in the warning colour, so gaps show on the
 * captured frame, and the load counts are printed afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using So.Client.Gfx;
using So.ClientCore;
using So.Contracts;
using SUI = So.UI.Theme;
using So.Sim.World;
using So.UI;
using Body = So.Sim.World.Body;
using BodyKind = So.Sim.World.BodyKind;

namespace So.Client;

internal static partial class ArtGallery
{
    public static int RunFaces(Renderer renderer, UiRenderer uiRenderer, UiFont title, UiFont body, UiFont small, string outPath)
    {
        int width = renderer.Width, height = renderer.Height;
        var ui = new UiContext();
        ArtImages.Synchronous = true;
        var hud = new Hud(title, body, small);
        var port = new Body(18, "Luna Station", default, 50, BodyKind.Station);
        string portPic = GameArt.FirstFound("pictures", GameArt.StationPictures(port.Name, "station_sol_port"));
        var faceIds = new List<string>();
        faceIds.AddRange(GameArt.CelebrityPortraits.Values.SelectMany(c => new[] { c.Owner, c.Captain }));
        faceIds.AddRange(GameArt.PortraitFactions.Select(f => GameArt.RolePortrait("rep", f)));
        faceIds.AddRange(GameArt.AllRoleFaces("missions"));
        // Clerk faces are limited to ids starting with clerk_sol or clerk_league, compared
        // ordinally.
        faceIds.AddRange(GameArt.AllRoleFaces("clerk").Where(c => c.StartsWith("clerk_sol", StringComparison.Ordinal) || c.StartsWith("clerk_league", StringComparison.Ordinal)));
        faceIds.AddRange(GameArt.AllPilotFaces());
        faceIds.AddRange(GameArt.Families.Select(GameArt.SpeciesPortrait));
        string[] faces = faceIds.ToArray();
        var pictureIds = new List<string>();
        pictureIds.AddRange(Enum.GetValues<CivStageCode>().Select(GameArt.StagePicture));
        pictureIds.AddRange(Enum.GetValues<HistorySiteKindCode>().Select(k => GameArt.SitePicture(k)));
        pictureIds.AddRange(GameArt.Families.Select(f => "station_" + f));
        pictureIds.Add("station_earth"); pictureIds.Add("station_luna"); pictureIds.Add("station_sol_port");
        pictureIds.Add("station_sol_hub"); pictureIds.Add("station_frontier_waystation");
        string[] pictures = pictureIds.ToArray();
        var sky = new SkyConstants { Camera = new System.Numerics.Vector4(0f, 0f, width / 140f, 0f), Screen = new System.Numerics.Vector4(width, height, 0f, 0f) };
        for (int frame = 0; frame < 3; frame++)
        {
            renderer.BeginClassicFrame(in sky);
            ui.BeginFrame(width, height);
            hud.DrawDocking(ui, port, null, null, "Sol", true, out _, true, null, true, portPic, "sol");
            // The faces, top-left.
            float fx = 10, fy = 10, fr = faces.Length > 30 ? 52 : 72;
            foreach (string id in faces)
            {
                var rect = new UiRect(fx, fy, fr, fr);
                if (!ArtImages.Cover(ui.Draw, "portraits", id, rect, 256, 4, 0xFFFFFFFF))
                    ui.Draw.RoundBorder(rect, 4, 1f, SUI.Warning);
                fy += fr + 6;
                // A column wraps when the next tile would pass the bottom edge; at height 720 with
                // 52-pixel tiles and a 58-pixel step, tops run 10, 68 and on to 648, and the next
                // top 706 would end at 758, so each column holds 12 faces.
                if (fy + fr > height) { fy = 10; fx += fr + 6; }
            }
            // Pictures, top-right.
            float pwid = 160, phei = 90, px = width - 10 - (4 * (pwid + 6)), py = 10;
            // Null ids from the picture lists are skipped.
            foreach (string id in pictures.Where(p => p != null))
            {
                var rect = new UiRect(px, py, pwid, phei);
                if (!ArtImages.Cover(ui.Draw, "pictures", id, rect, 1024, 4, 0xFFFFFFFF))
                    ui.Draw.RoundBorder(rect, 4, 1f, SUI.Warning);
                px += pwid + 6;
                if (px + pwid > width) { px = width - 10 - (4 * (pwid + 6)); py += phei + 6; }
            }
            uiRenderer.Render(ui.Draw, width, height);
        }
        Console.WriteLine($"Art faces: {ArtImages.Loaded("portraits")} portraits, {ArtImages.Loaded("pictures")} pictures loaded");
        return UiGallery.Finish(renderer, outPath);
    }
}
