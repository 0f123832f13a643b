using System.Numerics;
using So.Client.Gfx;
using So.Sim;
using So.Sim.World;
using So.UI;

namespace So.Client;

/// <summary>
/// The nebulae's sector-scale surfaces, previewable off-screen: the warning
/// line per family, and the sector map at a viewport where a nebula is
/// comparable in size to the card it is drawn on.
/// </summary>
internal static class NebulaHudGallery
{
    /// <summary>
    /// Draws the same frame on each of two passes and returns what UiGallery.Finish returns for
    /// outPath.
    /// </summary>
    public static int Run(Renderer renderer, UiRenderer uiRenderer,
        UiFont title, UiFont body, UiFont small, string outPath)
    {
        int w = renderer.Width, h = renderer.Height;
        var ui = new UiContext();
        var camera = new SpaceCamera(Vector3.Zero, 2600, w, h, 55, false, 0);
        // A small world with a modest sector, so a nebula inside it is large
        // against the card.
        var system = Galaxy.Launch.Systems[5] with
        {
            SectorRadius = 60_000,
            Security = 0.5,
        };
        var fields = new List<(StarSystem, SpaceField)>();
        var fronts = new[]
        {
            NebulaShapeClass.Filament, NebulaShapeClass.Lobed,
            NebulaShapeClass.Elongated, NebulaShapeClass.Round,
        };
        // fi walks the four fronts in turn, so a fifth family wraps back to Filament.
        int fi = 0;
        foreach (var family in Enum.GetValues<NebulaFamily>())
        {
            var shapeClass = fronts[fi++ % fronts.Length];
            // Each family borrows the shape of the first system whose variant
            // matches the front, is large enough and holds contents.
            var catalog = family is NebulaFamily.Ink or NebulaFamily.Pyre or NebulaFamily.Veil
                ? "dark_nebula"
                : family == NebulaFamily.Lanes
                    ? "dust_lanes"
                    : "glowing_nebula";
            NebulaVariant? variant = null;
            StarSystem borrowed = null!;
            // Probes ids 100 to 5999 and stops at the first match. If none qualifies, variant
            // stays null and the dereference below throws.
            for (uint home = 100; variant == null && home < 6000; home++)
            {
                var probe = system with { Id = home };
                var v = NebulaVariants.Of(probe, catalog);
                // Shapes with a bound under 5500 are skipped, so every borrowed nebula is large on
                // its card.
                if (v.ShapeClass != shapeClass || v.Shape.Bound < 5500) continue;
                var cand = new SpaceField(catalog, FieldKind.Nebula, Vec2.Zero,
                    v.Shape.Bound, home)
                    { Edge = 1200, Variant = v };
                if (NebulaContents.Of(probe, cand).Any) { variant = v; borrowed = probe; }
            }
            // The family and its own values are kept; only the shape, shape class and contents
            // seed are borrowed. The field below always uses id 7.
            var u = new NebulaVariant(family, 0.7, 0.40, [], variant!.Shape,
                variant.ShapeClass, variant.ContentsSeed);
            fields.Add((borrowed,
                new SpaceField(catalog, FieldKind.Nebula, Vec2.Zero, u.Shape.Bound, 7)
                    { Edge = 1200, Variant = u }));
        }

        // The map dims its site marks while an analysis is armed, so the swatches
        // prove the marks stay what they are under any wash.
        Func<string, int> armed = id => id == "survey.anomaly" ? 2 : 0;
        Func<string, int> plainArmed = _ => 0;

        for (int pass = 0; pass < 2; pass++)
        {
            renderer.BeginFrame(camera.Frame(0.4) with { Star = default });
            renderer.EndFrame();
            ui.BeginFrame(w, h, 1f, new Vector2(4f, 4f), false, 0f);
            ui.Draw.Rect(new UiRect(0, 0, w, h), Theme.Backing(0xFF));
            ui.Label(title, 20, 8, Loc.T("Flyable nebulae: the warning line and the sector map"), Theme.Text);
            var y = 8 + title.LineHeight + 8f;

            // The warning line for each family, one row each.
            foreach (var (_, f) in fields)
            {
                HazardHud.DrawZone(ui, body, camera, [f],
                    f.Centre, 0, 0.4, y, null, null, null, 0, 0);
                y += body.LineHeight + 20f;
            }

            // The map at map scale: a compact viewport where the nebula covers
            // a good part of the card, one tile per family plus two repeated
            // without an analysis armed.
            var rect = new UiRect(20, y + 6, w - 40, h - y - 18);
            const int tiles = 6;
            float tile = rect.W / tiles;
            // Two extra tiles past the families. At six per row and half the rect per row, at most
            // twelve tiles fit.
            for (int i = 0; i < fields.Count + 2; i++)
            {
                // The extra tiles reuse fields[1] and fields[3], so at least four families must
                // exist.
                var (sys, f) = fields[i < fields.Count ? i : i == fields.Count ? 1 : 3];
                var sub = new UiRect(rect.X + (i % tiles) * tile, rect.Y + (i / tiles) * (rect.H / 2),
                    tile - 8, rect.H / 2 - 8);
                ui.Draw.Rect(sub, DrawList.WithAlpha(MapPalette.CardBack, 0.9f));
                ui.Draw.Border(sub, 1, DrawList.WithAlpha(Theme.Accent, 0.4f));
                double cap = f.Variant.Shape.Bound;
                // The shape's bound maps to 46% of the tile's shorter side. A 200 px tile with
                // bound 6000 gives 92 / 6000 ≈ 0.0153 px per unit.
                double ppm = Math.Min(sub.W, sub.H) * 0.46 / cap;
                ui.Draw.PushClip(sub);
                var c = new Vector2(sub.X + sub.W / 2, sub.Y + sub.H / 2);
                SectorMap.DrawNebula(ui.Draw, small, f, f.Variant, sys,
                    i < fields.Count ? armed : plainArmed,
                    NebulaFamilies.Name(f.Variant.Family) + (i < fields.Count ? "" : " (no analysis)"),
                    p => new Vector2(c.X + (float)(p.X * ppm), c.Y - (float)(p.Y * ppm)), ppm, 1f, 1f);
                ui.Draw.PopClip();
            }
            uiRenderer.Render(ui.Draw, w, h);
        }
        return UiGallery.Finish(renderer, outPath);
    }
}
