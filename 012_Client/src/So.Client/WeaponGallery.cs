using System.Numerics;
using So.Client.Gfx;
using So.Sim;
using So.Sim.Fitting;
using So.UI;

namespace So.Client;

/// <summary>
/// Every weapon per the folk that make it, each at every tier, as ONE PNG per palette - the whole of the look work
/// seen at once, which is what shows the tiers are a ramp, and is the way to answer "can I tell a Calcine ring from
/// a Sol one" without being in a fight.
/// </summary>
internal static class WeaponGallery
{
    // Columns are a label, then a cell per tier, a markers key at the end; rows are a header then a row per
    // weapon set.
    public const int CellW = 300, CellH = 150;

    // The size each cell's frame is rendered at: the runtime's own 1920 x 1080, so the effects match what the game
    // draws. A cell is cut from the frame's centre.
    public const int FullW = 1920, FullH = 1080;

    // A row's lanes: each names a weapon, the word its lane is captioned with, and its kind of fire (a null kind is
    // a beam). Sol's set - a beam, a bolt and a slug - is the one most rows share.
    private static (string Weapon, string Caption, ShotKind? Kind)[] SolLanes =>
        [("laser_turret", "beam", null), ("pulse_laser", "bolt", ShotKind.Bolt), ("mass_driver", "slug", ShotKind.Slug)];

    /// <summary>
    /// Five tier columns. Render indexes its size labels by the same position, so a sixth tier
    /// needs a sixth label or the header throws.
    /// </summary>
    public static readonly int[] Tiers = [0, 2, 3, 4, 5];

    /// <summary>
    /// A row holds at most three lanes, since DrawFire has three lane offsets. Rows may share a
    /// people: the pirates row uses Sol's band, and the last row differs from the first only by
    /// reduce flashing.
    /// </summary>
    public static readonly Row[] Rows =
    [
        new("Sol", WeaponPeople.Sol, SolLanes),
        new("Calcine", WeaponPeople.Calcine,
            [("protocol_laser_turret", "beam", null), ("protocol_pulse_laser", "bolt", ShotKind.Bolt),
             ("protocol_mass_driver", "slug", ShotKind.Slug)]),
        new("Ossari", WeaponPeople.Ossari,
            [("acid_lance", "beam", null), ("spore_mine_layer", "mine", ShotKind.Mine),
             ("thorn_spitter", "slug", ShotKind.Slug)]),
        new("Hush", WeaponPeople.Hush, SolLanes),
        new("Glints", WeaponPeople.Glints, SolLanes),
        new("Vhar", WeaponPeople.Vhar, SolLanes),
        new("Abyssal", WeaponPeople.Abyssal, SolLanes),
        new("Tithers / pirates", WeaponPeople.Sol, SolLanes),
        new("Sol, reduce flashing", WeaponPeople.Sol, SolLanes, ReduceFlashing: true)
    ];

    /// <summary>How many columns the sheet has: the label, one per tier, the markers key.</summary>
    public static int Columns => Tiers.Length + 2;

    /// <summary>The sheet's pixel size.</summary>
    public static (int W, int H) SheetSize => (Columns * CellW, (Rows.Length + 1) * CellH);

    /// <summary>Where the colour-blind sheet is written - a sibling of the normal one rather than a second path a
    /// caller has to thread.</summary>
    public static string ColourBlindPath(string outPath) =>
        Path.Combine(Path.GetDirectoryName(Path.GetFullPath(outPath))!, Path.GetFileNameWithoutExtension(outPath) + "_colourblind" + Path.GetExtension(outPath));

    /// <summary>Renders the gallery twice - in the NORMAL palette to <paramref name="outPath"/> and in the
    /// colour-blind one beside it (<see cref="ColourBlindPath"/>) - as one PNG per palette: a header row, then a
    /// row per weapon set with a cell per tier. No world is built, and the palette and reduce-flashing settings are
    /// left as they were found. Returns 0.</summary>
    /// <param name="renderer">the pipeline the cells draw through</param>
    /// <param name="uiRenderer">the markers' and the captions' pass</param>
    /// <param name="outPath">the NORMAL-palette sheet's file - any directory that does not exist is made</param>
    public static int Run(Renderer renderer, UiRenderer uiRenderer, UiFont label, UiFont small, string outPath)
    {
        // Both settings are read before anything writes them, so the finally block can put them
        // back.
        bool colourBlind = Theme.ColourBlind, flashing = Access.ReduceFlashing;
        renderer.SetNebula(null, null);
        try {
            // The NORMAL palette's sheet first, the colour-blind one after it, from the SAME cell draws - the only
            // thing that changes is the palette the markers and the shots are PAINTED in.
            foreach (var (path, blind) in new[] { (outPath, false), (ColourBlindPath(outPath), true) }) {
                // Set before Render, since the markers key reads Theme's colours while the sheet
                // is drawn.
                Theme.ColourBlind = blind;
                var sheet = Render(renderer, uiRenderer, label, small, blind);
                // Made for each path in turn. CreateDirectory does nothing when the directory
                // already exists.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
                var (w, h) = SheetSize;
                PngWriter.WriteRgba(path, w, h, sheet);
                Console.WriteLine($"Weapon gallery: {Rows.Length} rows x {Tiers.Length} tiers ({(blind ? "colour-blind" : "normal")} markers) saved to {path}");
            }
        } finally {
            // The palette and the motion gate are left as they were found: this wrote them ONLY to paint the sheet,
            // and a later action in the same process would draw with them.
            Theme.ColourBlind = colourBlind;
            Access.ReduceFlashing = flashing;
        }

        // Always 0. A failure throws out instead, after the finally block has restored both
        // settings.
        return 0;
    }

    /// <summary>Renders one sheet cell by cell and assembles it into one RGBA buffer.</summary>
    private static byte[] Render(Renderer renderer, UiRenderer uiRenderer, UiFont label, UiFont small, bool colourBlind)
    {
        var (w, h) = SheetSize;
        // Four bytes a pixel. With 7 columns and 10 rows the sheet is 2100 by 1500, so 12,600,000
        // bytes.
        var sheet = new byte[w * h * 4];
        var ui = new UiContext();
        // Every cell renders a full frame at this size and keeps only its centre.
        renderer.Resize(FullW, FullH);
        Cell(renderer, ui, uiRenderer, sheet, w, 0, 0, null, d => {
            d.Text(label, 10, 10, colourBlind ? "Weapon fire (colour-blind)" : "Weapon fire by tier", Theme.Text);
            d.Text(small, 10, 16 + label.LineHeight, "WeaponLooks, ADR 0090", Theme.TextDim);
            d.Text(small, 10, CellH - small.LineHeight - 8, "people / tier", Theme.TextDim);
        });
        string[] sizes = ["s", "m", "l", "xl", "xxl"];
        for (int g = 0; g < Tiers.Length; g++) {
            int t = g;
            Cell(renderer, ui, uiRenderer, sheet, w, (g + 1) * CellW, 0, null, d => {
                d.Text(label, 138, CellH / 2 - label.LineHeight, $"T{Tiers[t]}", Theme.Text);
                d.Text(small, 128, CellH / 2 + 4, "size " + sizes[t], Theme.TextDim);
            });
        }

        Cell(renderer, ui, uiRenderer, sheet, w, (Tiers.Length + 1) * CellW, 0, null, d => {
            d.Text(label, 10, 10, "Markers", Theme.Text);
            d.Text(small, 10, 16 + label.LineHeight, colourBlind ? "colour-blind palette" : "normal palette", Theme.TextDim);
        });
        for (int r = 0; r < Rows.Length; r++) {
            var row = Rows[r];
            int y = (r + 1) * CellH;
            // Reduce flashing is set for that row's cells and cleared after; Run restores the setting as it was
            // found.
            Access.ReduceFlashing = row.ReduceFlashing;
            Cell(renderer, ui, uiRenderer, sheet, w, 0, y, null, d => {
                d.Text(label, 10, 8, row.Label, Theme.Text);
                for (int g = 0; g < row.Lanes.Length; g++)
                    d.Text(small, 10, 14 + label.LineHeight + g * (small.LineHeight + 4),
                        row.Lanes[g].Caption + ": " + row.Lanes[g].Weapon, Theme.TextDim);
            });
            for (int t = 0; t < Tiers.Length; t++) {
                int tier = Tiers[t];
                // Tier cells pass no text, so they get no backdrop and show the rendered fire
                // directly.
                Cell(renderer, ui, uiRenderer, sheet, w, (t + 1) * CellW, y,
                    fx => DrawFire(fx, row, tier), null);
            }

            Cell(renderer, ui, uiRenderer, sheet, w, (Tiers.Length + 1) * CellW, y, null, d => Markers(d, small));
            // Cleared after every row, so each following row starts with reduce flashing off,
            // whatever Run found.
            Access.ReduceFlashing = false;
        }

        // Every alpha byte is forced to 255, so the PNG is opaque whatever alpha the back buffer
        // held.
        for (int i = 3; i < sheet.Length; i += 4)
            sheet[i] = 255;

        return sheet;
    }

    // The VIEW's half-width in world units, as a cell shows it: the shots are laid out as shares of it.
    public static double ViewWidth => 34.375;

    /// <summary>Each of a row's weapons in one cell, a lane each: a beam drawn across the cell, any other kind as
    /// two shots flying right.</summary>
    private static void DrawFire(FxBatch fx, Row row, int tier)
    {
        double half = ViewWidth;
        // One offset per lane, 4.5 units apart. A fourth lane would index past the end.
        double[] across = [4.5, 0, -4.5];
        for (int i = 0; i < row.Lanes.Length; i++) {
            var (weapon, _, kind) = row.Lanes[i];
            var look = WeaponLooks.For(weapon, tier, row.People);
            double y = across[i];
            // With ViewWidth at 34.375, the beam runs from about -14.4 to 12.4.
            if (kind is null) {
                // The beam reaches across most of the cell, so its length and colour read.
                WeaponFx.Beam(fx, new Vec2(-half * 0.42, y), new Vec2(half * 0.36, y), look);
            } else {
                // Spores stay near the weapon; the others fly off towards the right.
                var to = new Vec2(kind == ShotKind.Mine ? 30 : 900, 0);
                // Only the direction of to reaches the drawing. now is fixed at 1 so every cell
                // shows the same instant. Ids 3 and 5 give the two mines different pulse phases.
                // The shots start at -4.125 and 9.625.
                WeaponFx.Shot(fx, new Vec2(-half * 0.12, y), to, kind.Value, 1, 3, look);
                WeaponFx.Shot(fx, new Vec2(half * 0.28, y), to, kind.Value, 1, 5, look);
            }
        }
    }

    /// <summary>The IFF palette's key and the icon marks' - the colours that meet in space, each swatch in the
    /// current palette, which is what lets the colour-blind sheet be compared with the normal one.</summary>
    private static void Markers(Plate d, UiFont small)
    {
        var swatches = new (string, uint)[]
        {
            ("friend", Theme.Friendly), ("hostile", Theme.Hostile), ("neutral", Theme.Neutral),
            ("own icon", Rgb(IconMarks.Colour(IconFaction.Own))), ("friendly icon", Rgb(IconMarks.Colour(IconFaction.Friendly))),
            ("hostile icon", Rgb(IconMarks.Colour(IconFaction.Hostile)))
        };
        // Two columns, so six swatches fit the cell's height.
        for (int i = 0; i < swatches.Length; i++) {
            // Two columns 144 apart and rows 44 apart. The sixth swatch sits at (154, 100) and
            // ends at 126, inside the 150-high cell.
            int x = 10 + i % 2 * 144, y = 12 + i / 2 * 44;
            d.Rect(new UiRect(x, y, 26, 26), swatches[i].Item2);
            d.Text(small, x + 32, y + 5, swatches[i].Item1, Theme.TextDim);
        }
    }

    /// <summary>
    /// Clamped before the byte cast, so a channel above 1 saturates at 255.
    /// </summary>
    private static uint Rgb(Vector3 c) => Theme.Rgba((byte)Math.Clamp(c.X * 255, 0, 255),
        (byte)Math.Clamp(c.Y * 255, 0, 255), (byte)Math.Clamp(c.Z * 255, 0, 255), 255);

    /// <summary>One cell of the sheet: the fire rendered through the pipeline with a fixed camera, the caption
    /// and the rules drawn over it, the frame read back and its centre copied into the sheet at
    /// (<paramref name="x0"/>, <paramref name="y0"/>).</summary>
    private static void Cell(Renderer renderer, UiContext ui, UiRenderer uiRenderer, byte[] sheet, int sheetW, int x0, int y0,
        Action<FxBatch>? fire, Action<Plate>? text)
    {
        // A fixed camera, the same for every cell so the size tiers compare, and no star lighting the cell.
        var frame = new SpaceCamera(Vector3.Zero, 220, FullW, FullH, 78, false, 0).Frame(0) with {
            Star = Vector4.Zero
        };
        renderer.BeginFrame(frame);

        renderer.BeginEffects();
        fire?.Invoke(renderer.Fx);
        renderer.EndFrame();
        // The cell is the frame's centre.
        int px = (FullW - CellW) / 2, py = (FullH - CellH) / 2;
        ui.BeginFrame(FullW, FullH, 1, new Vector2(-1000, -1000), false, 0);
        // A BACKDROP lifts the caption clear of the frame, so the caption and the key draw over their own flat
        // ground.
        if (text is not null) {
            // The cell is x 810 to 1110 and y 465 to 615 of the 1920 by 1080 frame.
            ui.Draw.Rect(new UiRect(px, py, CellW, CellH), Theme.Rgba(6, 9, 14, 255));
        }

        // The cell's lower and right edges are a one-pixel rule.
        ui.Draw.Rect(new UiRect(px, py + CellH - 1, CellW, 1), Theme.Rgba(40, 52, 68, 255));
        ui.Draw.Rect(new UiRect(px + CellW - 1, py, 1, CellH), Theme.Rgba(40, 52, 68, 255));
        text?.Invoke(new Plate(ui.Draw, px, py));
        uiRenderer.Render(ui.Draw, FullW, FullH);
        // Read the back buffer back and copy the cell's rows into the sheet.
        var (fw, _, pixels) = renderer.ReadBackBuffer();
        var srcStride = fw * 4;
        renderer.Present();
        // Each row copies 1200 bytes, using the stride from the width the read-back reports, into
        // the sheet at (x0, y0 + row).
        for (int row = 0; row < CellH; row++)
            Buffer.BlockCopy(pixels, (py + row) * srcStride + px * 4, sheet,
                ((y0 + row) * sheetW + x0) * 4, CellW * 4);
    }

    /// <summary>One gallery row: its caption, its people's look set, and its lanes - a weapon, the word its lane is
    /// captioned with, and its kind of fire (null = a beam). <paramref name="ReduceFlashing"/> draws the row with
    /// reduce flashing on.</summary>
    internal sealed record Row(string Label, WeaponPeople People, (string Weapon, string Caption, ShotKind? Kind)[] Lanes, bool ReduceFlashing = false);
}
