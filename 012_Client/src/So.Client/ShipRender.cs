/*
 * Renders every distinct gun model to a 1024-square PNG, together with two tab-separated tables
 * and a contact sheet. An empty scene is rendered once against a dark clear colour and once
 * against a light one. Each piece is then rendered against both, and the difference between the
 * two gives per-pixel coverage, which is composited over a radial gradient. Run returns 0 when
 * every piece renders and 4 when any fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text;
using So.Client.Gfx;
using So.Sim.Fitting;

namespace So.Client;

/// <summary>Renders every gun piece to a cut-out image over a soft backdrop, writes the piece and module
/// tables and a contact sheet of all pieces.</summary>
static class GunRenders {
    /// <summary>
    /// Width and height of each render in pixels; the compositing maths assumes this value.
    /// </summary>
    public const int Size = 1024;
    internal const float Yaw = -38f;
    internal const float Pitch = 24f;

    public static readonly ModuleClass[] Guns = { ModuleClass.Kinetic, ModuleClass.Energy, ModuleClass.Missile, ModuleClass.Beam };

    internal static readonly Vector4 ClearDark  = new(0.004f, 0.006f, 0.012f, 1f);
    internal static readonly Vector4 ClearLight = new(0.35f, 0.3f, 0.25f, 1f);

    // Backdrop gradient, centre to edge.
    static readonly double[] Centre = { 44d, 82d, 128d };
    static readonly double[] Edge   = { 9d, 19d, 38d };

    public static int Run(Renderer renderer, FitModels fits, string dir, string sheetPath) {
        Directory.CreateDirectory(dir);
        using StageTarget target = renderer.CreateStageTarget(Size, Size);

        (SpaceCamera emptyCamera, Matrix4x4 emptyWorld) = ShipStage.View((Vector3.Zero, 1f), Yaw, Pitch, 1f, Size, Size, 0.8f, 1.15f);
        // The empty-scene frames give the background spread that each pixel's coverage is measured
        // against.
        byte[] darkBg  = Read(renderer, target, emptyCamera, emptyWorld, ClearDark, null);
        byte[] lightBg = Read(renderer, target, emptyCamera, emptyWorld, ClearLight, null);

        // Keyed by file name in ordinal order, so pieces sharing a model and paint are drawn once
        // and the sheet has a stable order. A null value marks a failed render.
        var pieces = new SortedDictionary<string, byte[]?>(StringComparer.Ordinal);
        var pieceLog = new StringBuilder("file\tkit model\tpaint\tset\tclass\tband\tsource\tfirst seen as\n");
        int failed = 0;

        foreach ((string people, string label) in ModuleGallery.Families) {
            foreach (ModuleClass cls in Guns) {
                foreach (ModuleSize moduleSize in new[] { ModuleSize.S, ModuleSize.L, ModuleSize.XL }) {
                    // Combinations that have no preview or no kit pick are skipped without being
                    // logged.
                    if (fits.Preview(people, cls, moduleSize, 0, null) is not { } preview) continue;
                    if (Key(fits, preview) is not { } key) continue;
                    if (pieces.ContainsKey(key.File)) continue;

                    byte[]? image = Render(renderer, target, preview.Item1, darkBg, lightBg, Path.Combine(dir, key.File + ".png"));
                    pieces[key.File] = image;
                    if (image == null) failed++;

                    KitPick? pick = preview.Item4;
                    pieceLog.Append($"{key.File}.png\t{key.Model}\t{pick?.Paint}\t{pick?.Set}\t{ModuleVisuals.Word(cls)}\t{pick?.Band}\t{pick?.Source}\t{label} {ModuleVisuals.Word(cls)} {moduleSize.ToString().ToLowerInvariant()}\n");
                }
            }
        }
        File.WriteAllText(Path.Combine(dir, "_pieces.tsv"), pieceLog.ToString());

        var moduleLog = new StringBuilder("module id\tname\tclass\tsize\tpeople\tbase or family\ticon key (GameArt.IconFor)\trender\tkit model\tsource\tscale\n");
        int mapped = 0;
        // Every gun-class module gets a row, including modules whose preview yields no picture.
        foreach (ModuleDef def in Modules.All.OrderBy(x => x.Id, StringComparer.Ordinal)) {
            if (ModuleVisuals.ClassOf(def) is not { } cls || !Guns.Contains(cls)) continue;

            string people = ModuleKits.PeopleOf(def.Standard);
            var preview = fits.Preview(people, cls, def.Type.Size, 0, ModuleVisuals.FamilyWord(def.Id));
            var key = preview is { } found ? Key(fits, found) : null;
            KitPick? pick = preview?.Item4;

            moduleLog.Append($"{def.Id}\t{def.Name}\t{ModuleVisuals.Word(cls)}\t{def.Type.Size.ToString().ToLowerInvariant()}\t{people}\t{def.BaseId ?? def.Unique?.Family}\t{GameArt.IconFor(def.Id)}\t{(key is { } k ? k.File + ".png" : "(nothing drawn)")}\t{key?.Model}\t{pick?.Source}\t{pick?.Scale:0.##}\n");
            mapped++;
        }
        File.WriteAllText(Path.Combine(dir, "_gun_modules.tsv"), moduleLog.ToString());

        const int Thumb = 256, Columns = 6;
        string[] names = pieces.Keys.ToArray();
        // Rows are the rounded-up number of pieces divided by 6, with at least one so the sheet is
        // never empty.
        int rows = Math.Max(1, (names.Length + Columns - 1) / Columns);
        byte[] sheet = new byte[Columns * Thumb * rows * Thumb * 4];
        for (int n = 0; n < names.Length; n++) {
            byte[]? image = pieces[names[n]];
            if (image == null) continue;
            for (int y = 0; y < Thumb; y++) {
                for (int x = 0; x < Thumb; x++) {
                    // Nearest-neighbour shrink by taking every fourth pixel, since 1024 / 256 = 4.
                    // Cells for failed pieces stay all-zero.
                    Buffer.BlockCopy(image, (y * Size / Thumb * Size + x * Size / Thumb) * 4,
                                     sheet, ((n / Columns * Thumb + y) * Columns * Thumb + n % Columns * Thumb + x) * 4, 4);
                }
            }
        }
        PngWriter.WriteRgba(sheetPath, Columns * Thumb, rows * Thumb, sheet);

        Console.WriteLine($"Gun renders: {pieces.Count} pieces ({failed} failed), {mapped} weapon modules mapped, in {dir}; contact sheet {sheetPath}");
        return failed == 0 ? 0 : 4;
    }

    /// <summary>
    /// Returns null when the preview has no kit pick.
    /// </summary>
    static (string File, string Model)? Key(FitModels fits, (ShipModel, string, KitPick, KitPick) preview) {
        KitPick? pick = preview.Item4;
        if (pick == null) return null;
        // Legacy picks map their class to a pack name (defaulting to "weapon"), then the pack to a
        // model, keeping the pick's own model when the pack is unknown.
        string model = pick.Source == KitSource.Legacy
            ? fits.Kits.LegacyPacks.GetValueOrDefault(fits.Kits.Legacy.GetValueOrDefault(pick.Class, "weapon"), pick.Model)
            : pick.Model;
        string? paint = pick.Paint;
        // The paint is appended to the file name so differently painted copies stay separate,
        // while the model column keeps the bare name.
        return (paint != null ? model + "_" + paint : model, model);
    }

    internal static byte[] Read(Renderer renderer, StageTarget target, SpaceCamera camera, Matrix4x4 world, Vector4 clear, ShipModel? model) {
        FrameConstants frame = camera.Frame(0d);
        // The star light is zeroed so that only scene lighting and the clear colour reach the
        // image.
        frame.Star = Vector4.Zero;
        renderer.RenderStage(target, in frame, clear, r => {
            if (model == null) return;
            foreach (GpuMesh mesh in model.Meshes) {
                // Meshes with the "proxy" material are left out of the picture.
                if (mesh.MaterialName != "proxy") r.Draw(mesh, world, null, 0f);
            }
        });
        return renderer.ReadStage(target);
    }

    /// <summary>Renders the model over both clear colours, recovers its coverage from the difference and
    /// composites it over the backdrop gradient. Null when too little of the frame is covered.</summary>
    internal static byte[]? Render(Renderer renderer, StageTarget target, ShipModel model, byte[] darkBg, byte[] lightBg, string? path) {
        (SpaceCamera camera, Matrix4x4 world) = ShipStage.View(ShipStage.Bounds(model), Yaw, Pitch, 1f, Size, Size, 0.92f, 1f);
        byte[] dark  = Read(renderer, target, camera, world, ClearDark, model);
        byte[] light = Read(renderer, target, camera, world, ClearLight, model);

        byte[] rgba = new byte[Size * Size * 4];
        int covered = 0;
        for (int y = 0; y < Size; y++) {
            for (int x = 0; x < Size; x++) {
                int i = (y * Size + x) * 4;
                double bgSpread = 0d, fgSpread = 0d;
                for (int c = 0; c < 3; c++) {
                    // Channel differences are summed over RGB. An opaque pixel looks the same on
                    // both clears, so fgSpread is 0 and alpha is 1. A bare pixel matches the empty
                    // scene, giving alpha 0, and half the spread gives 0.5.
                    bgSpread += lightBg[i + c] - darkBg[i + c];
                    fgSpread += light[i + c] - dark[i + c];
                }
                // Where the backgrounds barely differ, the pixel counts as covered, which also
                // avoids dividing by zero.
                double alpha = bgSpread <= 1d ? 1d : Math.Clamp(1d - fgSpread / bgSpread, 0d, 1d);
                if (alpha > 0.5) covered++;

                // The gradient centre is (0.5, 0.44) of the frame and its radius is 0.62 of the
                // width.
                double u = (x - 512d) / 634.88;
                double v = (y - 450.56) / 634.88;
                double d = Math.Clamp(Math.Sqrt(u * u + v * v), 0d, 1d);
                // A smoothstep eases the transition from centre colour to edge colour.
                d = d * d * (3d - 2d * d);
                for (int c = 0; c < 3; c++) {
                    double bg = Centre[c] + (Edge[c] - Centre[c]) * d;
                    // Subtracting the uncovered share of the dark background leaves the model's
                    // own contribution, which is then laid over the gradient.
                    double fg = dark[i + c] - (1d - alpha) * darkBg[i + c];
                    rgba[i + c] = (byte) Math.Clamp(Math.Round(fg + (1d - alpha) * bg), 0d, 255d);
                }
                rgba[i + 3] = 255;
            }
        }

        // The PNG is written before the coverage test, so rejected pieces still leave a file.
        if (path != null) PngWriter.WriteRgba(path, Size, Size, rgba);
        // A piece needs more than 2621 pixels (a quarter of a percent) above half coverage to
        // count as rendered.
        return covered > Size * Size / 400 ? rgba : null;
    }
}
