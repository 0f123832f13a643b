/*
 * Renders a fixed list of planet entries, each under six star and camera variants, into one PNG
 * contact sheet, and returns a process exit code. Set turns a set name into entries. Run sizes the
 * sheet, then for each entry and variant calls Shot to draw a one-body scene and Caption to stamp
 * text over that same frame and copy its pixels into the sheet buffer. The static Cell size is
 * written by Run and read by Shot, OrbitClose and Caption, so it must be set before any shot.
 * Caption reads back the frame Shot drew, so it has to follow Shot before anything else presents.
 */
using System.Numerics;
using So.Client.Gfx;
using So.Contracts;
using So.Sim;
using So.Sim.World;
using So.UI;
using BodyKind = So.Sim.World.BodyKind;

namespace So.Client;

// The shaped-planets CONTACT SHEET. Every variant is invisible until you can see it, so this
// builds a set that captures each of them in one image: an orbit view AND a close shot per
// class. Deterministic by construction — same picks, same salts, no clock — so the committed
// sheet IS the diff.
internal static class PeopleWorldsGallery
{
    /// <summary>
    /// Sheet columns given to each entry, one per row of the variants table in Run; the column math
    /// there assumes the two counts agree.
    /// </summary>
    private const int CellsPerEntry = 6;
    /// <summary>
    /// Fixed scene time passed to the camera frame and both draw calls, so every shot shows the
    /// same instant.
    /// </summary>
    private const double Time = 20d;

    /// <summary>
    /// Builds a Pick with the shared defaults a1 = 0.37 and a2 = 0.62; the constructor takes a1 and
    /// a2 before form, unlike this helper's parameter order.
    /// </summary>
    private static PeopleWorlds.Pick P(PeopleWorlds.WorldPeople p, int stage, float cov,
        bool fallen = false, PeopleWorlds.ElderForm form = PeopleWorlds.ElderForm.Plain,
        float a1 = 0.37f, float a2 = 0.62f)
        => new(p, stage, cov, fallen, a1, a2, form);

    /// <summary>
    /// Kind and Rings are passed straight into the SystemBody that Shot builds; Rings also widens
    /// the far camera there.
    /// </summary>
    public sealed record Entry(string Title, PeopleWorlds.Pick Pick, PlanetClass Class,
        BodyKind Kind = default, bool Rings = false);

    /// <summary>The entries of each set; an unknown set gives none.</summary>
    public static List<Entry> Set(string set)
    {
        var e = new List<Entry>();
        // Each branch crosses a list of titled picks with a list of planet classes, adding one
        // entry per pair titled "pick · class".
        if (set == "calcine")
        {
            var lifecycle = new (string, PeopleWorlds.Pick)[]
            {
                ("C1 lattice", P(PeopleWorlds.WorldPeople.Calcine, 1, 0.2f)),
                ("C2 plated", P(PeopleWorlds.WorldPeople.Calcine, 2, 0.5f)),
                ("C3 machined", P(PeopleWorlds.WorldPeople.Calcine, 3, 0.9f)),
                ("C4 cold archive", P(PeopleWorlds.WorldPeople.Calcine, 4, 1f)),
                ("CX dead machinery", P(PeopleWorlds.WorldPeople.Calcine, 3, 0.6f, fallen: true)),
            };
            // Five picks × three classes plus the ring entry below gives 16 entries, so Run lays
            // this set out one entry per row.
            foreach (var (title, p) in lifecycle)
            {
                foreach (PlanetClass c in new[] { PlanetClass.Rock, PlanetClass.Ice, PlanetClass.Ocean })
                    e.Add(new Entry($"{title} · {c}", p, c));
            }
            // Coverage is 0 here, and the Rings flag makes Shot's far camera sit 6 radii out
            // instead of 3.6.
            e.Add(new Entry("C3 machined · ColdGiant (ring)", P(PeopleWorlds.WorldPeople.Calcine, 3, 0f), PlanetClass.ColdGiant, Rings: true));
        }
        else if (set == "ossari")
        {
            var lifecycle = new (string, PeopleWorlds.Pick)[]
            {
                ("O1 rooted", P(PeopleWorlds.WorldPeople.Ossari, 1, 0.22f)),
                ("O2 reefed", P(PeopleWorlds.WorldPeople.Ossari, 2, 0.5f)),
                ("O3 grown world", P(PeopleWorlds.WorldPeople.Ossari, 3, 0.88f)),
                ("OX withered", P(PeopleWorlds.WorldPeople.Ossari, 2, 0.5f, fallen: true)),
            };
            foreach (var (title, p) in lifecycle)
            {
                // Four picks × four classes gives 16 entries.
                foreach (PlanetClass c in new[] { PlanetClass.Ocean, PlanetClass.Giant, PlanetClass.Rock, PlanetClass.Garden })
                    e.Add(new Entry($"{title} · {c}", p, c));
            }
        }
        else if (set == "sol")
        {
            var mix = new (string, PeopleWorlds.Pick)[]
            {
                ("S1 settled", P(PeopleWorlds.WorldPeople.Sol, 1, 0.3f)),
                ("S2 industrial", P(PeopleWorlds.WorldPeople.Sol, 2, 0.7f)),
                ("S3 mining", P(PeopleWorlds.WorldPeople.Sol, 3, 0.4f)),
                ("SX dead colony", P(PeopleWorlds.WorldPeople.Sol, 1, 0.5f, fallen: true)),
            };
            foreach (var (title, p) in mix)
                foreach (PlanetClass c in new[] { PlanetClass.Garden, PlanetClass.Rock })
                    e.Add(new Entry($"{title} · {c}", p, c));
            // The stage is cast to CivStageCode only for the title text; the pick gets the raw int
            // 1 through 9. With the pairs above and below, sol has 4×2 + 9 + 7×2 = 31 entries,
            // over 20, so Run puts two entries per row.
            for (int stage = 1; stage <= 9; stage++)
                e.Add(new Entry($"Minor {(CivStageCode)stage} · Garden", P(PeopleWorlds.WorldPeople.Minor, stage, 0.3f), PlanetClass.Garden));
            var shape = new (string, PeopleWorlds.Pick)[]
            {
                ("Elder megasite", P(PeopleWorlds.WorldPeople.Elder, 1, 1f, a1: 0.7f)),
                ("Elder work", P(PeopleWorlds.WorldPeople.Elder, 2, 1f)),
                ("Elder Setters", P(PeopleWorlds.WorldPeople.Elder, 1, 1f, form: PeopleWorlds.ElderForm.Setters)),
                ("Elder Shellwrights", P(PeopleWorlds.WorldPeople.Elder, 1, 1f, form: PeopleWorlds.ElderForm.Shellwrights)),
                ("Elder Breakers", P(PeopleWorlds.WorldPeople.Elder, 1, 1f, form: PeopleWorlds.ElderForm.Breakers)),
                ("Elder Sowers", P(PeopleWorlds.WorldPeople.Elder, 1, 1f, form: PeopleWorlds.ElderForm.Sowers)),
                ("Elder Latchmakers", P(PeopleWorlds.WorldPeople.Elder, 1, 1f, form: PeopleWorlds.ElderForm.Latchmakers)),
            };
            foreach (var (title, p) in shape)
                foreach (PlanetClass c in new[] { PlanetClass.Ice, PlanetClass.Rock })
                    e.Add(new Entry($"{title} · {c}", p, c));
        }
        else if (set == "orbit")
        {
            // Orbit entries use one class each; the set name also makes Run use 440-px cells and
            // Shot use the orbit camera poses.
            e.Add(new Entry("C1 lattice · Ice (relay)", P(PeopleWorlds.WorldPeople.Calcine, 1, 0.2f), PlanetClass.Ice));
            e.Add(new Entry("C2 plated · Rock (6 stations)", P(PeopleWorlds.WorldPeople.Calcine, 2, 0.5f), PlanetClass.Rock));
            e.Add(new Entry("C3 machined · Ice (ring + 12)", P(PeopleWorlds.WorldPeople.Calcine, 3, 0.9f), PlanetClass.Ice));
            e.Add(new Entry("C4 cold archive · Ice (sunshade)", P(PeopleWorlds.WorldPeople.Calcine, 4, 1f), PlanetClass.Ice));
            e.Add(new Entry("O1 rooted · Ocean (bladders)", P(PeopleWorlds.WorldPeople.Ossari, 1, 0.22f), PlanetClass.Ocean));
            e.Add(new Entry("O2 reefed · Ocean (seed cloud)", P(PeopleWorlds.WorldPeople.Ossari, 2, 0.5f), PlanetClass.Ocean));
            e.Add(new Entry("O3 grown · Ocean (tethers)", P(PeopleWorlds.WorldPeople.Ossari, 3, 0.88f), PlanetClass.Ocean));
            e.Add(new Entry("S2 industrial · Garden (yard)", P(PeopleWorlds.WorldPeople.Sol, 2, 0.7f), PlanetClass.Garden));
            e.Add(new Entry("Minor Computing · Garden (shell)", P(PeopleWorlds.WorldPeople.Minor, 6, 0.3f), PlanetClass.Garden));
        }
        return e;
    }

    // ─── Run ────────────────────────────────────────────────────────────────

    private static int Cell = 300; // px per shot; "orbit" cells are wider for the big giants

    public static int Run(Renderer renderer, UiRenderer uiRenderer, UiFont label, UiFont small,
                          WorldScene scene, string output, string set)
    {
        var entries = Set(set);
        // An empty list means an unknown set name; nothing is rendered and 1 is returned as
        // failure.
        if (entries.Count == 0)
        {
            Console.WriteLine($"People worlds gallery: unknown set {set} (calcine, ossari, sol, orbit).");
            return 1;
        }
        // For example, orbit's 9 entries at 440 px, one per row, give a 2640 × 3960 sheet.
        Cell = set == "orbit" ? 440 : 300;
        scene.Stations.Synchronous = true;

        // Long sets put two entries on a row to keep the sheet compact.
        int perRow = entries.Count > 20 ? 2 : 1;
        int cellsPerRow = perRow * CellsPerEntry;
        // Ceiling division: sol's 31 entries at two per row give 16 rows, the last holding one
        // entry; its empty half stays zero until the alpha pass.
        int rows = (entries.Count + perRow - 1) / perRow;
        int w = cellsPerRow * Cell, h = rows * Cell;
        // Four bytes per pixel in row-major order, the layout PngWriter.WriteRgba receives.
        var sheet = new byte[w * h * 4];
        // The render target is one cell in size, so each read-back frame fills one sheet cell.
        renderer.Resize(Cell, Cell);
        scene.SyncSky = true; // headless: every compute lands this frame
        var ui = new UiContext();
        bool orbit = set == "orbit";
        for (int i = 0; i < entries.Count; i++)
        {
            var en = entries[i];
            // col is the first of the entry's six columns; e.g. i = 5 at two per row gives row 2,
            // col 6.
            int row = i / perRow, col = (i % perRow) * CellsPerEntry;
            (string Tag, bool Shaped, StarClass Star, bool Close)[] variants =
            [
                // The same seed under the natural sheet, G, K and M star, then natural and
                // shaped again at CLOSE-IN under G.
                ("natural, G", false, StarClass.G, false),
                ("G star", true, StarClass.G, false),
                ("K star", true, StarClass.K, false),
                ("M star", true, StarClass.M, false),
                ("close natural, G", false, StarClass.G, true),
                ("close, G", true, StarClass.G, true),
            ];
            for (int v = 0; v < variants.Length; v++)
            {
                var (tag, shaped, star, close) = variants[v];
                // salt = i*10 + v, e.g. entry 3, variant 4 gives 34; Shot names the body pw34 and
                // divides back to system id 9103, so all six variants of an entry share one system
                // id while v stays under 10.
                Shot(renderer, scene, en, shaped, star, close, orbit, salt: (uint)(i * 10 + v));
                // Only the first variant's cell carries the entry title; every cell gets its
                // variant tag.
                Caption(renderer, uiRenderer, ui, sheet, w, col + v, row,
                    v == 0 ? en.Title : null, tag, label, small);
            }
        }
        // Sets every alpha byte to 255 so the PNG is opaque, including cells never drawn and
        // whatever alpha the read-back carried.
        for (int p = 3; p < sheet.Length; p += 4) sheet[p] = 255;
        // The full path is taken first so a bare file name still yields a directory to create.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(output))!);
        PngWriter.WriteRgba(output, w, h, sheet);
        // Clears the picks Shot left forced on the shared scene so they do not override later
        // rendering.
        scene.ForcedPeople = null;
        scene.ForcedVariant = null;
        Console.WriteLine($"People worlds gallery ({set}): {entries.Count} entries -> {output}");
        return 0;
    }

    private static void Shot(Renderer renderer, WorldScene scene, Entry en, bool shaped,
                             StarClass star, bool close, bool orbit, uint salt)
    {
        // Giant classes get the doubled 1400 radius, except MiniNeptune and IceGiant, which stay
        // at 700.
        bool large = PeopleWorlds.Giant(en.Class)
                     && en.Class != PlanetClass.MiniNeptune && en.Class != PlanetClass.IceGiant;
        double radius = large ? 1400d : 700d;
        var at = new Vec2(6000, 6000);
        var body = new SystemBody(1, $"pw{salt}", en.Kind, en.Class, at, radius,
                                  false, 0, en.Rings);
        // salt / 10 drops the variant digit, leaving 9100 + entry index.
        var sys = new SceneSystem(9100 + salt / 10, "pw", star, [],
            new Dictionary<uint, SystemBody> { [1] = body }, [], Archetype.Frontier, 1.0, "");
        scene.SetSystem(renderer, sys, null);
        // The planet variant is pinned to None for every shot and the people pick is forced only
        // for shaped variants, so natural and shaped shots of one entry differ only by the pick.
        scene.ForcedVariant = PlanetVariants.Pick.None;
        scene.ForcedPeople = shaped ? en.Pick : PeopleWorlds.Pick.None;
        SpaceCamera cam;
        if (!close)
        {
            // E.g. radius 700 gives 2520 without rings and 4200 with them; the orbit set uses (700
            // + 2600) × 2.2 = 7260 instead. The 2D (x, y) plane maps to (x, 0, −y) here as in
            // every camera below.
            cam = new SpaceCamera(new Vector3((float)at.X, 0, (float)-at.Y),
                orbit ? (radius + 2600) * 2.2 : radius * (en.Rings ? 6.0 : 3.6), Cell, Cell);
        }
        else if (!orbit)
        {
            // outward is the unit vector from the origin to the body, tangent is it turned 90°;
            // for radius 700 the eye sits 245 outward and 385 sideways of the centre, viewed from
            // 770.
            var outward = at * (1.0 / at.Length);
            var tangent = new Vec2(-outward.Y, outward.X);
            var eye = at + outward * (radius * 0.35) + tangent * (radius * 0.55);
            cam = new SpaceCamera(new Vector3((float)eye.X, 0, (float)-eye.Y), radius * 1.1, Cell, Cell);
        }
        else
        {
            // OrbitClose reads en.Pick even for the natural variant, so both close orbit shots of
            // an entry share one pose.
            cam = OrbitClose(en, at, radius, sys.Id);
        }
        // Scene pass, then effects pass, then EndFrame; Caption draws over this frame before
        // reading it back.
        renderer.BeginFrame(cam.Frame(Time));
        scene.Draw(renderer, cam, [body.ToBody()], Time, orbit);
        renderer.BeginEffects(); scene.DrawEffects(renderer, Time, orbit, [body.ToBody()]); renderer.EndFrame();
    }

    /// <summary>The close pose for the orbit set: at the pick's first orbital slot, or beside
    /// the body when the pick has none.</summary>
    private static SpaceCamera OrbitClose(Entry en, Vec2 at, double radius, uint systemId)
    {
        // Slots are computed from the pick, the body radius and the system id; only the first is
        // used.
        var slots = PeopleOrbit.For(en.Pick, radius, systemId, 1);
        // With no slot, the camera sits one radius along +x from the centre, at distance 1.6
        // radii.
        if (slots.Count == 0)
            return new SpaceCamera(new Vector3((float)(at.X + radius), 0, (float)-at.Y), radius * 1.6, Cell, Cell);
        var s = slots[0];
        // The slot angle gives a unit direction and the point lies s.Radius from the body centre;
        // the distance of 380 does not scale with the body.
        var out2d = new Vec2(Math.Cos(s.Angle), Math.Sin(s.Angle));
        var p = at + out2d * s.Radius;
        return new SpaceCamera(new Vector3((float)p.X, 0, (float)-p.Y), 380, Cell, Cell);
    }

    /// <summary>Stamp the caption strip into the body's cell, then blit it into the sheet.</summary>
    private static void Caption(Renderer renderer, UiRenderer uiRenderer, UiContext ui, byte[] sheet,
                                int sheetW, int col, int row, string? title, string caption,
                                UiFont label, UiFont small)
    {
        // The pointer is placed far outside the cell so no hover state changes the drawing.
        ui.BeginFrame(Cell, Cell, 1f, new Vector2(-1000, -1000), false, 0f);
        if (title is not null) ui.Draw.Text(label, 8, 6, title, Theme.Text);
        ui.Draw.Text(small, 8, Cell - 6 - small.LineHeight, caption, Theme.TextDim);
        // One-pixel lines on the bottom and right edges become grid lines between neighbouring
        // cells on the sheet.
        ui.Draw.Rect(new UiRect(0, Cell - 1, Cell, 1), Theme.Rgba(40, 52, 68));
        ui.Draw.Rect(new UiRect(Cell - 1, 0, 1, Cell), Theme.Rgba(40, 52, 68));
        uiRenderer.Render(ui.Draw, Cell, Cell);

        // Read back after the UI render so the caption is in the pixels, and only then present.
        var (cw, ch, cell) = renderer.ReadBackBuffer();
        renderer.Present();
        // Rows are copied one by one, clamped to Cell in both directions; e.g. row 1, col 2, y 0
        // with Cell 300 and sheetW 1800 starts at (300·1800 + 600)·4 = 2162400.
        for (int y = 0; y < Math.Min(ch, Cell); y++)
            Buffer.BlockCopy(cell, y * cw * 4, sheet, ((row * Cell + y) * sheetW + col * Cell) * 4, Math.Min(cw, Cell) * 4);
    }
}
