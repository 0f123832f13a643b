/*
 * Draws a fixed set of jump status lines and a route card of charge times per hull onto a UI
 * frame, then writes the image to outPath through UiGallery.Finish and returns 0. The sample
 * statuses are built once, before any drawing. The local Line draws each one through
 * GalaxyMap.DrawJumpStatus and moves a shared y cursor down, and the route-card rows move the same
 * cursor. The frame is built twice by the pass loop, and Finish runs only after both passes.
 */
using So.Client.Gfx;
using So.Sim;
using So.ClientCore;
using So.Contracts;
using So.Sim.Fitting;
using So.Sim.World;
using So.UI;

namespace So.Client;

/// <summary>
/// Renders the galaxy map's jump status lines and a route card of charge times per hull
/// class, and writes the image to the given path.
/// </summary>
internal static class JumpGallery
{
    public static int Run(Gfx.Renderer renderer, UiRenderer uiRenderer, UiFont title, UiFont body, UiFont small, string outPath)
    {
        int w = renderer.Width, h = renderer.Height;
        var ui = new UiContext();
        var sky = new SkyConstants
        {
            Camera = new System.Numerics.Vector4(0f, 0f, w / 140f, 0f),
            Screen = new System.Numerics.Vector4(w, h, 0f, 0f),
        };
        var galaxy = Galaxy.Launch;
        // Every sample status jumps to this system, the first neighbour of system 0 in the launch
        // galaxy.
        uint go = galaxy.Neighbours(0)[0];
        var departed = new JumpStatus { State = JumpState.Charging, DestinationSystemId = go, DepartTick = 0 };
        // The with copy changes only the listed members, so it keeps departed's Charging state and
        // destination.
        var ridden = departed with { Skipped = 1, Fuel = 12.5, Riding = new uint[] { 7 }, LeftBehind = Array.Empty<uint>() };
        var jumped = new JumpStatus { State = JumpState.Refused, DestinationSystemId = go, Refusal = JumpRefusal.NotDocked };
        string[] hulls = ["starter", "courier", "gunship", "medium_freighter", "cruiser", "battleship", "flagship", "worldship"];

        for (int pass = 0; pass < 2; pass++)
        {
            renderer.BeginClassicFrame(in sky);
            ui.BeginFrame(w, h, 1f, new System.Numerics.Vector2(-100f, -100f), false, 0f);
            ui.Draw.Text(title, 40f, 24f, Loc.T("Jump calculation lines (ADR 0195)"), Theme.Text);
            // y is declared inside the loop, so each pass starts its layout from the same top
            // position.
            float y = 80f;
            Line(departed, 2.7);
            Line(departed, 4.2, paused: 132);
            Line(departed, 3, escorts: true);
            Line(departed with { Fuel = 170.1 }, 1.5, chain: (2, 3));
            Line(ridden, 5.4);
            Line(jumped, 0);
            // All eight hull classes: charge time with no skills and with a quarter off.
            y += 10f;
            ui.Draw.Text(title, 40f, y, Loc.T("Route card: Jump calc (no skills / JDO 3 + Mastery 3)"), Theme.Text);
            y += title.LineHeight + 10f;
            foreach (var cls in hulls)
            {
                var hull = cls == "starter" ? HullDef.Starter : HullOf(cls);
                // The two route-calc columns differ only in the second argument to Ticks, 0 versus
                // 0.25, and both pass a chain of 0.
                string txt = $"{cls,-18} T{hull.Tier} {JumpCharge.ClassOf(hull),-6}  {GalaxyMap.RouteCalcText(JumpCharge.Ticks(hull, 0, 1, false), 0)}  /  {GalaxyMap.RouteCalcText(JumpCharge.Ticks(hull, 0.25, 1, false), 0)}";
                ui.Draw.Text(body, 60f, y, txt, Theme.TextDim);
                y += body.LineHeight + 6f;
            }
            // The larger hulls on a relay chain.
            foreach (var (cls, chain) in new (string, int)[] { ("battleship", 2), ("flagship", 3) })
            {
                var hull = HullOf(cls);
                // These rows use the same no-skill ticks as the card above but give RouteCalcText
                // the chain length instead of 0.
                string txt = $"{cls} + CD-{chain}  {GalaxyMap.RouteCalcText(JumpCharge.Ticks(hull, 0, 1, false), chain)}";
                ui.Draw.Text(body, 60f, y, txt, Theme.TextDim);
                y += body.LineHeight + 6f;
            }
            uiRenderer.Render(ui.Draw, w, h);

            // Draws at the current y, then moves y down by one body line plus 30, so the calls
            // stack in the order they are made.
            void Line(JumpStatus line, double left, double? paused = null, bool escorts = false, (int, int)? chain = null)
            {
                GalaxyMap.DrawJumpStatus(ui, body, line, galaxy, left, hide: false, y, 0,
                    pausedAt: paused, escortsPace: escorts, chain: chain);
                y += body.LineHeight + 30f;
            }
        }
        UiGallery.Finish(renderer, outPath, null, false);
        System.Console.WriteLine("Jump lines: " + outPath);
        return 0;

        // First throws when no non-craft, Sol-standard hull has this class name, and that
        // exception ends the run.
        static HullDef HullOf(string cls) => Hulls.All.First(x => !x.IsCraft && x.ClassName == cls && x.Standard == SocketStandard.Sol);
    }
}
