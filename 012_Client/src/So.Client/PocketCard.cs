using So.Client.Gfx;
using So.ClientCore;
using So.Contracts;
using So.UI;

namespace So.Client;

/// <summary>The hidden gate pockets, on the card and in the space you fly through: the connect prompt
/// with its handshake notice; the broken gate's card, a red bar and a plain
/// sentence while someone is breaking it; the dormant ring out in the pocket.</summary>
internal static class PocketCard
{
    /// <summary>The breach mark's red (#d61c2c).</summary>
    public static readonly uint Breach = Theme.Rgba(214, 28, 44);

    /// <summary>The card area's height for this gate and signal, so the card (live and gallery) lays its
    /// two regions the same way: the copy above, the prompt's two buttons or the dormant ring's note.</summary>
    public static float Height(GateInfo g, PocketSignal? prompt, UiFont small, float s)
    {
        // Each branch's height must match what Draw lays out. The prompt needs two copy lines, a
        // 26-unit button row and 12 units of padding. A hidden gate needs one copy line, or three
        // while it is being broken (the breach sentence plus a bar slot one line tall), then the
        // button row and 14 units of padding. The dormant ring needs one line. Any other pocket
        // state takes no room.
        if (prompt != null) return 2 * small.LineHeight + 26 * s + 12 * s;
        return g.Pocket == Sim.World.PocketGate.Hidden ? (g.HackProgress > 0 ? 3 : 1) * small.LineHeight + 26 * s + 14 * s
            : g.Pocket == Sim.World.PocketGate.Inside ? small.LineHeight + 6 * s : 0;
    }

    /// <summary>The connect prompt's two lines: the question and the handshake notice.</summary>
    public static (string, string) PromptLines(PocketSignal prompt)
    {
        // The handshake's time shown in days.
        return (Loc.T("A signal answers this gate from somewhere no chart reaches. Connect to it?"),
                Loc.F("The handshake takes {0:0} days, the same for every pilot. Keep the gate standing until it ends; if it falls, the attempt dies with it.",
                      prompt.Seconds / 86_400));
    }

    /// <summary>The broken gate's card sentence over a breach of <paramref name="g"/>.<see cref="GateInfo.HackProgress"/>
    /// (0..1, the gate's bar).</summary>
    public static string HackLine(GateInfo g) => Loc.F("Someone is breaking this gate's signal: {0:P0}. Find the gate doing it and destroy it, or the signal is theirs.", g.HackProgress);

    /// <summary>Hit-tests the card area in <paramref name="area"/> (live, or one gallery cell of
    /// <see cref="Height"/>), drawing it; the caller dispatches the press. The copy above the controls:
    /// the connect prompt over a hidden unresolved end, the bar-and-sentence over a broken gate, the
    /// hold line over the dormant ring out in the pocket; the buttons and the bar are widgets.</summary>
    public static PocketPress Draw(UiContext ui, UiFont small, UiRect area, GateInfo g, PocketSignal? prompt)
    {
        var s = ui.Scale;
        var y = area.Y + 4 * s;
        void Line(string text, uint colour)
        {
            ui.Label(small, area.X, y, Hud.Fit(small, text, area.W), colour);
            y += small.LineHeight;
        }
        var h = 26 * s;
        var half = (132 * s);
        if (prompt != null)
        {
            // A thin accent rule just left of the area marks the prompt, stopping 4 units short of
            // the bottom.
            ui.Draw.Rect(new UiRect(area.X - 6 * s, area.Y, 3 * s, area.H - 4 * s), Theme.Accent);
            var (a, b) = PromptLines(prompt);
            Line(a, Theme.Accent);
            Line(b, Theme.TextDim);
            y += 4 * s;
            // The Decline button is only issued when Connect was not pressed this frame, so a
            // Connect press never reaches Decline in the same frame.
            return ui.Button($"pocket-connect-{g.GateId}", new UiRect(area.X, y, half, h), Loc.T("Connect"), small) ? PocketPress.Connect
                : ui.Button($"pocket-decline-{g.GateId}", new UiRect(area.X + half + 8 * s, y, half, h), Loc.T("Decline"), small) ? PocketPress.Decline : PocketPress.None;
        }
        // The dormant ring only has a note, with no controls, so it never reports a press.
        if (g.Pocket == Sim.World.PocketGate.Inside)
        {
            Line(Loc.T("A dormant ring, cold for longer than anyone has charted. It leads back to the gate that holds its signal, and nowhere else."), Theme.TextDim);
            return PocketPress.None;
        }
        // Any pocket state other than Hidden, Inside or a pending prompt draws nothing, matching
        // the zero height from Height.
        if (g.Pocket != Sim.World.PocketGate.Hidden) return PocketPress.None;
        Line(Loc.T("This gate holds a hidden signal: a way into the pocket for you, your alliance and friends who are friends back. No toll."), Theme.Text);
        if (g.HackProgress > 0)
        {
            Line(HackLine(g), Breach);
            // The bar track is capped at 360 units wide so it stays short on wide cards.
            var track = new UiRect(area.X, y + 4 * s, MathF.Min(area.W, 360 * s), 6 * s);
            ui.Draw.Rect(track, Theme.BarTrack);
            // The clamp keeps a progress value outside 0..1 from drawing past the track or
            // backwards.
            ui.Draw.Rect(track with { W = track.W * (float)Math.Clamp(g.HackProgress, 0.0, 1.0) }, Breach);
            // The bar takes a full line of height, which is the third line Height counts for a
            // broken gate.
            y += small.LineHeight;
        }
        y += 4 * s;
        // The Enter button is 1.3 times a prompt button's width.
        return ui.Button($"pocket-enter-{g.GateId}", new UiRect(area.X, y, half * 1.3f, h), Loc.T("Enter the pocket"), small,
                   g.Status == GateStatusCode.Active)
            ? PocketPress.Enter : PocketPress.None;
    }
}

/// <summary>--pocket-gallery: the pocket widgets without a server. Writes two sheets into the output
/// directory: the gate card cases (the connect prompt, the signal yours, the signal being broken, the
/// dormant ring) with the pocket notices passed through NoticeFeed.PocketText, and the gate model in
/// space, dormant and being broken, at chosen moments of its animation.</summary>
internal static class PocketGallery
{
    private const int CellW = 800, CellH = 450;

    /// <summary>
    /// The card sheet is drawn first, and a nonzero code from it is returned without attempting the
    /// gate sheet.
    /// </summary>
    public static int Run(So.Client.Gfx.Renderer renderer, So.Client.Gfx.UiRenderer uiRenderer,
        UiFont title, UiFont body, UiFont small, StationVisuals stations, string outDir)
    {
        Directory.CreateDirectory(outDir);
        var card = Card(renderer, uiRenderer, title, body, small, Path.Combine(outDir, "mgb_card.png"));
        return card != 0 ? card : Gates(renderer, uiRenderer, title, small, stations, Path.Combine(outDir, "mgb_gates.png"));
    }

    // Stand-in system names for the notices, in place of a chart.
    private static string Name(uint id) => id switch { 7 => "Harrow's Reach", 9 => "Thornfield", 12 => "Coldwater Verge", _ => $"system {id}" };

    /// <summary>
    /// Seconds and Level default to 0 for notices that carry no clock or breach level.
    /// </summary>
    internal static PocketSignal Sig(PocketSignalKind k, uint gate, uint system, double seconds = 0, int level = 0)
    {
        return new PocketSignal { Kind = k, GateId = gate, SystemId = system, Seconds = seconds, Level = level };
    }

    private static int Card(So.Client.Gfx.Renderer renderer, So.Client.Gfx.UiRenderer uiRenderer,
        UiFont title, UiFont body, UiFont small, string outPath)
    {
        // The card sheet uses a fixed 1280 by 860 target, whatever the window size.
        renderer.Resize(1280, 860);
        int w = renderer.Width, h = renderer.Height;
        var ui = new UiContext();
        // 172,800 seconds is two days, so the prompt's handshake line reads "2 days".
        var changeCard = Sig(PocketSignalKind.GateConnect, 4107, 7, 172_800);
        var yours = new GateInfo { GateId = 4107, OwnerName = "you", YouOwn = true, Status = GateStatusCode.Active,
            LinkSystemName = "Harrow's Reach", LegJumps = 58, BaseToll = 1200, Pocket = Sim.World.PocketGate.Hidden };
        // The first case is an Available gate with a prompt, which exercises the prompt branch of
        // Height and Draw.
        var cases = new (string Head, string Chart, GateInfo G, PocketSignal? Prompt)[]
        {
            (Loc.T("A finished end in range of a pocket: the prompt"), "Gate 4107  ·  yours  ·  active  ·  to Harrow's Reach (58 jumps)  ·  toll 1,200 cr",
                yours with { Pocket = Sim.World.PocketGate.Available }, changeCard),
            (Loc.T("The signal is yours"), "Gate 4107  ·  yours  ·  active  ·  to Harrow's Reach (58 jumps)  ·  toll 1,200 cr",
                yours, null),
            (Loc.T("The signal is being broken (the holder's card only)"), "Gate 4107  ·  yours  ·  active  ·  to Harrow's Reach (58 jumps)  ·  toll 1,200 cr",
                yours with { HackProgress = 0.63 }, null),
            (Loc.T("Inside the pocket: the dormant ring"), "Gate 536870915  ·  dormant  ·  no link",
                new GateInfo { GateId = 536_870_915, Status = GateStatusCode.Dead, Pocket = Sim.World.PocketGate.Inside }, null),
        };
        // One notice of each kind, the breach at three levels with its clock running down.
        var notices = new[]
        {
            Sig(PocketSignalKind.GateNear, 4107, 7, 172_800), Sig(PocketSignalKind.Lost, 4107, 7, 172_800),
            Sig(PocketSignalKind.GateProgress, 4107, 7), Sig(PocketSignalKind.Connecting, 4107, 9, 170_000, 1),
            Sig(PocketSignalKind.Connecting, 4107, 9, 86_000, 2), Sig(PocketSignalKind.Connecting, 4107, 9, 2_000, 3),
            Sig(PocketSignalKind.HackEnded, 4107, 7), Sig(PocketSignalKind.GateRested, 0, 12),
        };

        for (int row = 0; row < 2; row++)
        {
            // An empty 3D frame with the star cleared is ended at once, so the UI sheet draws over
            // a blank scene.
            renderer.BeginFrame(new SpaceCamera(System.Numerics.Vector3.Zero, 2600, w, h).Frame(0.4) with { Star = default });
            renderer.EndFrame();
            // The pointer is placed off-screen at scale 1, so no widget in the sheet shows hover
            // or a press.
            ui.BeginFrame(w, h, 1, new System.Numerics.Vector2(-100, -100), false);
            ui.Draw.Rect(new UiRect(0, 0, w, h), Theme.Backing(255));
            float y = 14;
            ui.Label(title, 20, y, Loc.T("Hidden gate pockets: the gate card"), Theme.Text);
            y += title.LineHeight + 8;
            foreach (var (head, chart, g, prompt) in cases)
            {
                ui.Label(small, 20, y, head, Theme.Accent);
                y += small.LineHeight + 2;
                // The panel height is the card area plus the chart line above it and 10 units of
                // padding.
                var areaH = PocketCard.Height(g, prompt, small, 1) + small.LineHeight + 10;
                ui.Draw.Rect(new UiRect(20, y, w - 40, areaH), Theme.Panel.WithAlpha(0.6f));
                ui.Label(small, 28, y + 4, chart, g.Status == GateStatusCode.Active ? Theme.TextDim : Theme.Warning);
                PocketCard.Draw(ui, small, new UiRect(40, y + small.LineHeight + 8, w - 72, PocketCard.Height(g, prompt, small, 1)), g, prompt);
                y += areaH + 10;
            }
            y += 6;
            ui.Label(body, 20, y, Loc.T("The notices"), Theme.Text);
            y += body.LineHeight + 4;
            foreach (var p in notices)
            {
                var (text, level) = NoticeFeed.PocketText(p, Name);
                // Warnings use the warning colour, Trouble uses the breach red, and everything
                // else is dimmed.
                var tint = level switch { NoticeLevel.Warning => Theme.Warning, NoticeLevel.Trouble => PocketCard.Breach, _ => Theme.TextDim };
                ui.Draw.Rect(new UiRect(20, y + 3, 6, small.LineHeight - 6), tint);
                ui.Label(small, 34, y, Loc.F("{0}  ·  {1}", level, text), level == NoticeLevel.Info ? Theme.TextDim : Theme.Text);
                y += small.LineHeight + 4;
            }
            uiRenderer.Render(ui.Draw, w, h);
        }
        return UiGallery.Finish(renderer, outPath, null, false);
    }

    private static int Gates(So.Client.Gfx.Renderer renderer, So.Client.Gfx.UiRenderer uiRenderer,
        UiFont label, UiFont small, StationVisuals stations, string outPath)
    {
        // A missing gate model skips the gate sheet and still returns 0. Only a model that exists
        // but fails to load returns 1.
        var def = stations.All.FirstOrDefault(s => s.Name == "station_sol_gate");
        if (def == null) { Console.WriteLine("Pocket proof: no gate model here (assets_local/stations); the gate sheet is skipped."); return 0; }
        renderer.Resize(CellW, CellH);
        var model = stations.ModelNow(renderer, def);
        if (model == null) { Console.WriteLine("Pocket proof: the gate model failed to load."); return 1; }
        var changeDormant = new GateInfo { GateId = 4107, Status = GateStatusCode.Dead, Pocket = Sim.World.PocketGate.Inside };
        var hacking = new GateInfo { GateId = 4107, Status = GateStatusCode.Active, Pocket = Sim.World.PocketGate.Hidden, HackProgress = 0.78 };
        const uint human = 0xFFF6100Bu;
        // The first moment, from two seconds on, at which the gate shows the wanted look.
        double Find(Func<double, bool> want)
        {
            // Candidate moments are scanned from 2 to 60 seconds at 1/60-second steps. If no
            // moment matches, the sheet falls back to 2 seconds.
            for (var tt = 2.0; tt < 60; tt += 1.0 / 60) if (want(tt)) return tt;
            return 2;
        }
        var whenLit = Find(t =>
        {
            var l = StationVisuals.GateLookOf(hacking, t, human);
            // "Lit" means the lights are fully on while the arcs sit mid-range, between 0.3 and
            // 0.6.
            return l.Lights == 1 && l.Arcs is > 0.3f and < 0.6f;
        });
        var whenStutter = Find(t =>
        {
            var l = StationVisuals.GateLookOf(hacking, t, human);
            return l.Lights < 0.5f && l.Arcs > 0.9f;
        });
        var cases = new (string Title, GateInfo G, double T)[]
        {
            ("Dormant ring, ember at its height", changeDormant, Find(t => StationVisuals.GateLookOf(changeDormant, t, human).Ember > 0.95f)),
            ("Dormant ring, ember at its lowest", changeDormant, Find(t => StationVisuals.GateLookOf(changeDormant, t, human).Ember < 0.22f)),
            ("Signal being broken (78%): lights up", hacking, whenLit),
            ("Signal being broken (78%): stutter, arcs", hacking, whenStutter),
        };
        // This is ceiling division: 4 cases in 2 columns give 2 rows.
        int cols = 2, gridRows = (cases.Length + cols - 1) / cols;
        // The grid holds 4 bytes per pixel. With 2 by 2 cells of 800 by 450, that is 1600 × 900 ×
        // 4 = 5,760,000 bytes.
        byte[] grid = new byte[cols * CellW * gridRows * CellH * 4];
        var ui = new UiContext();
        var from = new Sim.Vec2(-0.7, -0.45);
        for (int i = 0; i < cases.Length; i++)
        {
            var (title, g, t) = cases[i];
            var m = StationVisuals.Placement(model, Sim.Vec2.Zero, from, 0);
            var radius = MathF.Max(model.Length, model.Width) * 1.5f;
            // The camera centre is flattened onto the plane (Y = 0).
            var centre = StationVisuals.GateRing.Of(model, m).Centre with { Y = 0 };
            var camera = new SpaceCamera(centre, radius * 2.3f, CellW, CellH);
            renderer.BeginFrame(camera.Frame(t) with { Star = default });
            stations.Draw(renderer, SceneSystem.Sol, Array.Empty<Sim.World.Body>(), false);
            stations.DrawGateForProof(renderer, model, m, human, g);
            renderer.BeginEffects();
            stations.DrawEffects(renderer, t);
            renderer.EndFrame();
            ui.BeginFrame(CellW, CellH, 1, new System.Numerics.Vector2(-1000, -1000), false);
            ui.Draw.Text(label, 14, 10, Loc.T(title), Theme.Text);
            var l = StationVisuals.GateLookOf(g, t, human);
            ui.Draw.Text(small, 14, 12 + label.LineHeight, Loc.F("t {0:0.00} s  ·  lights {1:0.00}  ·  ember {2:0.00}  ·  arcs {3:0.00}", t, l.Lights, l.Ember, l.Arcs), Theme.TextDim);
            uiRenderer.Render(ui.Draw, CellW, CellH);
            var (wd, ht, bgra) = renderer.ReadBackBuffer();
            renderer.Present();
            int ox = (i % cols) * CellW, oy = (i / cols) * CellH;
            // Each row is copied into its grid cell, clipped to the cell in case the back buffer's
            // size differs from CellW by CellH.
            for (int y = 0; y < Math.Min(ht, CellH); y++)
                Buffer.BlockCopy(bgra, y * wd * 4, grid, ((oy + y) * cols * CellW + ox) * 4, Math.Min(wd, CellW) * 4);
        }
        // Every alpha byte is forced to 255 so the written sheet is fully opaque.
        for (int i = 3; i < grid.Length; i += 4) grid[i] = 255;
        PngWriter.WriteRgba(outPath, cols * CellW, gridRows * CellH, grid);
        Console.WriteLine("Pocket proof: " + outPath);
        return 0;
    }
}
