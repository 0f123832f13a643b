using So.Client.Gfx;
using So.Contracts;
using So.Sim;
using So.Sim.Economy;
using So.Sim.Territory;
using So.Sim.World;
using So.UI;
using System.Numerics;

namespace So.Client;

/// <summary>proof a3: the structure sheets. Every held structure and every named site, rendered into PNG sheets
/// two cells across, each cell captioned with its name and view width. One sheet per family: forts under each look
/// and seated on a module socket, the player-base stages, Sol bases rolled per market class, the dead gate ring and
/// the gate yard, the Elder megasites, and the story props.
/// Hand-only and synchronous, like the other proofs: no saved world, no network.</summary>
internal static class StructureGallery
{
    const int CellW = 960, CellH = 540;    // one pane: two across on the 1920 sheet

    /// <summary>One model on a cell: its name, the world width the view spans, the placement, and the socket the
    /// camera aims at (none: the origin).</summary>
    private readonly record struct Cell(string Name, float View, System.Action<Renderer> Draw, string? Socket = null);

    /// <summary>
    /// The five sheet results are OR-ed together, so the run returns nonzero if any sheet does.
    /// </summary>
    public static int Run(Renderer renderer, UiRenderer uiRenderer, UiFont label, UiFont small, StationVisuals stations, string outDir)
    {
        // With no stations there is nothing to draw: the run writes nothing and still returns 0,
        // the success code.
        if (!stations.Available) { System.Console.WriteLine("A3 proof: no hand-built stations here; nothing to render."); return 0; }
        // The flag is not reset here, so the stations stay synchronous after the run returns.
        stations.Synchronous = true;                 // hand-only: build on this thread
        Directory.CreateDirectory(outDir);
        // One light and one direction for the whole gallery, so every structure reads the same way round.
        var east = new Vec2(-0.7, -0.45);

        // Bitwise OR keeps every nonzero bit from any sheet, so a later zero cannot clear an
        // earlier failure.
        int Fail(int acc, int next) => acc | next;

        // 1. Forts: the standard look at every size and the protocol look at the two largest, planted on plain Sol.
        var forts = new[]
        {
            Fort(FortSizeCode.Watchpost, FortLook.Standard, 160), Fort(FortSizeCode.Bastion, FortLook.Standard, 280),
            Fort(FortSizeCode.Citadel, FortLook.Standard, 520), Fort(FortSizeCode.Epic, FortLook.Standard, 900),
            Fort(FortSizeCode.Citadel, FortLook.Protocol, 520), Fort(FortSizeCode.Epic, FortLook.Protocol, 900),
            // Seated on a module socket: the camera aims at the seat.
            Fort(FortSizeCode.Watchpost, FortLook.Standard, 40, "module_seat_1"),
            Fort(FortSizeCode.Citadel, FortLook.Standard, 80, "module_seat_1"),
            Fort(FortSizeCode.Citadel, FortLook.Protocol, 80, "module_seat_1"),
            Fort(FortSizeCode.Epic, FortLook.Protocol, 110, "module_seat_2"),
        };
        int result = Sheet(renderer, uiRenderer, label, small, stations, Path.Combine(outDir, "a3_forts.png"), forts);

        // 2. Player bases, the whole ladder, one stage per cell.
        var stages = new[]
        {
            new Cell("station_player_base (a founded base without the sections)", 260, r => stations.PlaceForReview(r, ["station_player_base"], 1, Vec2.Zero, east)),
            new Cell("station_player_research (stage 2, beside a held world)", 320, r => stations.PlaceForReview(r, ["station_player_research"], 1, Vec2.Zero, east)),
            new Cell("station_player_complex (stage 3)", 440, r => stations.PlaceForReview(r, ["station_player_complex"], 1, Vec2.Zero, east)),
            // The vat has no model yet: the complex stands in, the fallback PlaceForReview takes from the list.
            new Cell("station_player_complex_vat: not delivered, the complex stands in", 440, r => stations.PlaceForReview(r, ["station_player_complex_vat", "station_player_complex"], 1, Vec2.Zero, east)),
        };
        result = Fail(result, Sheet(renderer, uiRenderer, label, small, stations, Path.Combine(outDir, "a3_player_station.png"), stages));

        // 3. Sol bases: one rolled appearance per market class, seeded by the id.
        var soCells = new[]
        {
            Sol(MarketClass.Colony, 1000), Sol(MarketClass.Hub, 1001),
            Sol(MarketClass.Outpost, 1002), Sol(MarketClass.Port, 1003),
        };
        result = Fail(result, Sheet(renderer, uiRenderer, label, small, stations, Path.Combine(outDir, "a3_sol_sections.png"), soCells));

        // 4. The Elder ring: a gate ring field built here, and the gate yard megasite.
        var ring = new SpaceField("ancient_gate_network", FieldKind.Ring, Vec2.Zero, 1200, 0xC0FFEEu) { HalfWidth = 150 };
        var ringCells = new[]
        {
            new Cell("a dead gate ring field (FieldKind.Ring): segments, gaps closed by ends, nodes, the mast", 3400, r => stations.PiecesForReview(r, SiteRecipes.GateRing(ring), Vec2.Zero, 100)),
            new Cell("the Gatewright megasite: the gate yard's nested rings round the gantry", 6800,
                     r => stations.PiecesForReview(r, SiteRecipes.Of("ruin_elder_gate_yard_gantry", 21, true), Vec2.Zero, 100)),
        };
        result = Fail(result, Sheet(renderer, uiRenderer, label, small, stations, Path.Combine(outDir, "a3_elder_ring.png"), ringCells));

        // 5. The Elder megasites, one cell each at the model's own reading.
        string[] megasites = ["ruin_elder_shell_arc_seg_a", "ruin_elder_breaker_bastion", "ruin_elder_bell_tower",
                              "ruin_elder_setter_tooth_ring", "ruin_elder_sower_husk", "ruin_elder_latch_cube"];
        // The shell arc gets a 17000 m view and every other megasite 7600 m. The caption's recipe
        // uses the same arguments as the draw (21, true).
        result = Fail(result, Sheet(renderer, uiRenderer, label, small, stations, Path.Combine(outDir, "a3_elder_megasites.png"),
                          megasites.Select(m => new Cell($"megasite recipe: {m} ({SiteRecipes.Of(m, 21, true).Count} pieces)",
                                                  m == "ruin_elder_shell_arc_seg_a" ? 17000f : 7600f,
                                                  r => stations.PiecesForReview(r, SiteRecipes.Of(m, 21, true), Vec2.Zero, 100))).ToArray()));

        // 6. Story props: the ladder car and the breached door drawn through the site builder, the clock site, the gibbet buoy.
        var propCells = new[]
        {
            new Cell("the Grave Ladder: its urn ring, the cable and the car", 1300, r => stations.PiecesForReview(r, SiteRecipes.Of("site_grave_ladder_car", 5, false), Vec2.Zero, 100)),
            new Cell("a locked archive (occupied): the breached door, falling back to the door", 3000, r => stations.PiecesForReview(r, SiteRecipes.Of("ruin_elder_latch_door_breached", 5, false), Vec2.Zero, 100)),
            new Cell("site_clock_under_the_ice (the clock event's standing site)", 1300, r => stations.PlaceForReview(r, ["site_clock_under_the_ice"], 1, Vec2.Zero, east)),
            new Cell("prop_gibbet_buoy (a pirate den's approach)", 90, r => stations.PlaceForReview(r, ["prop_gibbet_buoy"], 1, Vec2.Zero, east)),
        };
        return Fail(result, Sheet(renderer, uiRenderer, label, small, stations, Path.Combine(outDir, "a3_story_prop.png"), propCells));

        // The model name is built from the look and the size: Protocol with Citadel gives
        // "fort_protocol_citadel". Each module part is captioned by its first name, with "module_"
        // and "_l" taken out, so "module_gun_l" reads "gun".
        Cell Fort(FortSizeCode size, FortLook look, float view, string? seat = null)
        {
            string model = $"fort_{(look == FortLook.Protocol ? "protocol" : "standard")}_{size.ToString().ToLowerInvariant()}";
            // The parts come from a record with every slot filled, so the caption counts all of
            // the size's slots.
            var parts = StationVisuals.FortModuleParts(Built(size, look));
            return new Cell($"{model} · {parts.Count} modules: {string.Join(", ",
                    parts.Select(p => p.Names[0].Replace("module_", "").Replace("_l", "")))}", view,
                r => stations.PlaceForReview(r, [model], 1, Vec2.Zero, east, parts), seat);
        }

        // The id is both the appearance seed and the instance id given to PlaceForReview. Ids 1000
        // to 1003 keep the four rolls apart.
        Cell Sol(MarketClass cls, uint id)
        {
            var parts = StationVisuals.SolSections(id, cls);
            return new Cell($"founded {cls} #{id}: hub + {parts.Count} sections ({string.Join(", ",
                    parts.Select(p => p.Names[0].Replace("station_section_sol_", "")))})", 900f,
                r => stations.PlaceForReview(r, ["station_section_sol_core_hub"], id, Vec2.Zero, east, parts));
        }
    }

    /// <summary>Render the cells into a grid and write it as one PNG, through the renderer's own readback, so the bytes
    /// are the GPU image, not a screen copy. Each cell's caption and view line are drawn over its scene before the readback.</summary>
    static int Sheet(Renderer renderer, UiRenderer uiRenderer, UiFont label, UiFont small, StationVisuals stations, string outPath, Cell[] cells)
    {
        const int cx = 2;                                      // two across
        const int cols = cx;
        // Ceiling division: 10 cells make 5 rows, so the sheet is 1920 x 2700. 3 cells make 2
        // rows, and the empty half of the last row stays zero.
        int rows = (cells.Length + cols - 1) / cols;
        int w = CellW * cols, h = CellH * rows;
        // Four bytes per pixel, RGBA. A cell never drawn keeps zero RGB and comes out black once
        // alpha is set to 255.
        var canvas = new byte[w * h * 4];
        // The renderer is left at cell size when the sheet is done.
        renderer.Resize(CellW, CellH);
        var ui = new UiContext();
        for (int k = 0; k < cells.Length; k++)
        {
            // Two passes: the first places the structure and finds where its socket was drawn,
            // the second is the shot, aimed there and read back.
            Vector3 aim = Vector3.Zero;
            for (int pass = 0; pass < 2; pass++)
            {
                // Only the socket's X and Z are used; the aim is dropped onto the plane. The first
                // pass always aims at the origin.
                var cam = new SpaceCamera(aim with { Y = 0 }, cells[k].View, CellW, CellH);
                // The star term is cleared, so only the scene's own light falls on the structure.
                renderer.BeginFrame(cam.Frame(2.0) with { Star = default });
                stations.Draw(renderer, SceneSystem.Sol, [], false);
                cells[k].Draw(renderer);
                renderer.BeginEffects();
                stations.DrawEffects(renderer, 2.0);
                renderer.EndFrame();
                if (pass == 0)
                {
                    // With no drawn socket, the shot stays on the origin.
                    aim = stations.DrawnAt(1, cells[k].Socket) ?? Vector3.Zero;
                    renderer.Present();                        // present through: the second pass reads a fresh one
                    continue;
                }
                ui.BeginFrame(CellW, CellH, 1f, new Vector2(-1000, -1000));
                ui.Draw.Text(small, 14, 10, cells[k].Name, Theme.Text);
                ui.Draw.Text(small, 14, 12 + small.LineHeight, $"view {cells[k].View:N0} m across", Theme.TextDim);
                uiRenderer.Render(ui.Draw, CellW, CellH);
                (int gw, int gh, byte[] rgba) = renderer.ReadBackBuffer();
                renderer.Present();                            // and present the shot on, so the live renderer carries on over a current frame
                int ox = (k % cx) * CellW, oy = (k / cx) * CellH;
                // Rows are clamped to the smaller of readback and cell, so a larger backbuffer
                // cannot spill into the next cell. Cell k = 3 lands at x 960, y 540.
                for (int y = 0; y < Math.Min(gh, CellH); y++)
                    System.Buffer.BlockCopy(rgba, y * gw * 4, canvas, ((oy + y) * w + ox) * 4, Math.Min(gw, CellW) * 4);
            }
            System.Console.WriteLine("  " + cells[k].Name);
        }
        for (int p = 3; p < canvas.Length; p += 4) canvas[p] = 255;       // the sheet is a picture, nothing reads its alpha
        PngWriter.WriteRgba(outPath, w, h, canvas);
        System.Console.WriteLine($"A3 proof: {outPath}");
        // The sheet always reports 0.
        return 0;
    }

    /// <summary>
    /// The fixed order sets which kind each slot takes: slot i takes Kinds[i % 8].
    /// </summary>
    static readonly FortModuleKind[] Kinds = [FortModuleKind.Dock, FortModuleKind.Depot, FortModuleKind.Armour,
        FortModuleKind.Core, FortModuleKind.Shield, FortModuleKind.Gun, FortModuleKind.Field, FortModuleKind.Sensor];

    /// <summary>A fort's record for a sheet cell, with every slot filled: the kinds run in Kinds' fixed order,
    /// folding back onto the start when the slots outnumber them.</summary>
    internal static FortInfo Built(FortSizeCode size, FortLook look) => new()
    {
        Size = size,
        Look = (FortLookCode)look,
        State = FortStateCode.Standing,
        Modules = Enumerable.Range(0, FortModules.Slots((FortSize)size))
            .Select(i => new FortModuleLine { Slot = i, Item = FortModules.Id((FortSize)size, Kinds[i % Kinds.Length], look) })
            .ToArray(),
    };
}
