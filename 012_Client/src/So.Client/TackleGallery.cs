/*
 * Renders one still scene of the tackle effects and the flight HUD to an image at outPath,
 * returning whatever UiGallery.Finish returns. Run builds a fixed HUD frame around a single
 * targeted contact and plans a max-skill hunter cruiser fit. It then draws the world pass (two
 * tethers, a sprite at each end) and the UI pass (flight HUD, three hold note boxes, the fit's
 * hold rows) over it. The same frame is drawn twice before finishing.
 */
using So.ClientCore;
using So.Contracts;
using So.Sim;
using So.Sim.Balance;
using So.Sim.Fitting;
using So.Sim.Net;
using So.UI;
using System.Numerics;
using So.Client.Gfx;

namespace So.Client;

/// <summary>
/// The tackle at rest, rendered to an image: two tethers, the hold
/// notes on the target and the player, and the fit's hold rows.
/// </summary>
internal static class TackleGallery {
    public static int Run(Renderer renderer, UiRenderer uiRenderer,
        UiFont title, UiFont body, UiFont small, UiFont tiny, string outPath) {
        int w = renderer.Width, h = renderer.Height;
        var ui = new UiContext();
        var hud = new Hud(title, body, small, tiny);
        // The contact's id 77 is also put into the frame's Target, which is what makes the HUD
        // treat it as the selected target.
        var quarry = new HudContact(77, "Plumb Line",
            new Vec2(1100, 500), new Vec2(0, 1), new CombatView(180, 240, 255, ShipFlags.None, 0), true);
        // TargetHold ignores the contact it is given and always returns the same two hold notes.
        var frame = new HudFrame {
            Sector = "Wolf 359", Security = 0.4, LawSpace = false,
            Credits = 48210, ShipName = "Mara Voss  ·  Harrow",
            Fuel = 0.6, FuelText = "3 J",
            Contacts = new[] { quarry }, Target = quarry.Id, Combat = true,
            TargetHold = _ => new[] {
                ClientText.T("DAMPENED by you"),
                ClientText.T("JUMP HELD by you") },
            Hint = CameraHud.Strip(CameraHud.KeyStrip,
                KeyBindings.Hint(GameAction.Fire, "fire"),
                KeyBindings.Hint(GameAction.Tackle, "hold target")),
        };
        var fit = FightBook.Plan("sol", "cruiser",
            Archetype.Hunter, SkillLevel.Max).NewFit();
        var cam = new SpaceCamera(Vector3.Zero, viewWidth: 2600, w, h,
            pitch: 55);
        for (int frame_i = 0; frame_i < 2; frame_i++) {
            // The camera frame at 0.4 is copied with its Star cleared, so the scene draws with no
            // star.
            renderer.BeginFrame(cam.Frame(0.4) with { Star = default });
            // Tethers take plane coordinates, while the sprites below take 3D points at (x, 1,
            // -y). For example, the tether end (-600, -160) gets its sprite at (-600, 1, 160),
            // lifted one unit.
            WeaponFx.Tether(renderer.Fx, new(-600, -160),
                new Vec2(420, 220), TackleLinkKind.Pin, 0.4);
            WeaponFx.Tether(renderer.Fx, new(-500, 380),
                new Vec2(420, 60), TackleLinkKind.Field, 0.4);
            renderer.Fx.Sprite(new Vector3(-600, 1, 160), 26, new(0.7f, 0.8f, 1f, 1f));
            renderer.Fx.Sprite(new Vector3(420, 1, -220), 26, new(1f, 0.7f, 0.6f, 1f));
            renderer.Fx.Sprite(new Vector3(-500, 1, -380), 26, new(0.7f, 0.8f, 1f, 1f));
            renderer.Fx.Sprite(new Vector3(420, 1, -60), 26, new(1f, 0.7f, 0.6f, 1f));
            renderer.EndFrame();
            // The UI pass starts only after the world frame has ended, so the HUD is laid over the
            // rendered scene.
            ui.BeginFrame(w, h, 1f, new Vector2(4, 4), false, 0f);
            hud.DrawFlight(ui, frame);
            LogoutList.DrawNoteBoxes(ui, small, new (string, uint)[] {
                (ClientText.F("Drive dampened: top speed {0:0}%, thrust {1:0}%. Break away to shake it.", 70, 80), Theme.Hostile),
                (ClientText.T("Interdicted: your jump charge is held."), Theme.Hostile),
                (ClientText.F("Interdiction Field running ({0:0} s). You are shown within 20 km.", 42), Theme.Fuel) });
            // Hold rows start 240 px above the bottom edge, and the 800 by 110 backing starts 8 px
            // above the first row.
            float y = h - 240;
            ui.Draw.Rect(new UiRect(300, y - 8, 800, 110),
                Theme.Backing(217));
            // Each row puts its dimmed key at x 312 and its value at x 480, then steps down by the
            // small font's line height plus 6.
            foreach (var (key, value, _, _) in FitPanel.HoldRows(fit)) {
                ui.Draw.Text(small, 312, y, key, Theme.TextDim);
                ui.Draw.Text(small, 480, y, value, Theme.Text);
                y += small.LineHeight + 6;
            }
            uiRenderer.Render(ui.Draw, w, h);
        }
        return UiGallery.Finish(renderer, outPath);
    }
}
