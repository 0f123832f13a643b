/*
 * Renders weapon charge and fire effects offscreen into one RGBA contact sheet, saved as a PNG,
 * plus two single-row PNGs cut from it. Run sizes the renderer to one cell and fills the first two
 * rows with ship rows, one cell per entry of Moments. The remaining rows hold one cell per gun
 * from Families, four to a row. Each cell is built by stepping frames up to its moment and leaving
 * the last frame unpresented; Caption then draws labels over it, reads the back buffer and copies
 * it into the sheet at its column and row. All cells share one renderer, UI context and sheet, so
 * they are drawn and read back strictly one after another.
 */
namespace So.Client;

using System.Numerics;
using So.Assets;
using So.Client.Gfx;
using So.Sim;
using Flight = So.Sim.Flight;
using So.Sim.Fitting;
using So.UI;

/// <summary>
/// Stills of charging and firing, for approving the weapon charge and muzzle work: one row per player
/// ship at whatever mounts it really sizes, then one representative gun per <see cref="WeaponLook"/>
/// family, at a moment near fire and just after.
/// </summary>
internal static class ChargeGallery
{
    /// <summary>
    /// At is the time in seconds before the shot: 0.13 stops the run 0.13 s before firing, while
    /// the negative -0.03 runs past the shot so the flare and shot appear.
    /// </summary>
    internal static readonly (string Caption, double At)[] Moments =
    [
        ("charge begins", 0.13),
        ("charge gathers", 0.07),
        ("charge full, the shot is due", 0.012),
        ("fired: flare and shot", -0.03),
    ];

    /// <summary>
    /// Cols is 4, so one row of cells is 1920 pixels wide and 360 high.
    /// </summary>
    const int CellW = 480, CellH = 360, Cols = 4;

    /// <summary>
    /// One frame at 60 per second; every run below advances its clock by this step.
    /// </summary>
    const float Dt = 1f / 60f;

    /// <summary>Where the charge gallery sits beside the given weapon gallery png.</summary>
    public static string PathFor(string weaponGalleryOut) => Path.Combine(
        Path.GetDirectoryName(Path.GetFullPath(weaponGalleryOut))!,
        Path.GetFileNameWithoutExtension(weaponGalleryOut) + "_charge.png");

    /// <summary>
    /// Always returns 0; rows whose ship art or fit is missing are filled by EmptyRow, so the sheet
    /// keeps its layout.
    /// </summary>
    public static int Run(Renderer renderer, UiRenderer uiRenderer, UiFont label, UiFont small,
        ShipCatalogue ships, FitModels fits, string outPath)
    {
        var families = Families();
        // Two ship rows, then the families rounded up to whole rows: 9 families give 2 + (9 + 3) /
        // 4 = 5 rows.
        var rows = 2 + (families.Count + Cols - 1) / Cols;
        // Four bytes per pixel, over CellW times Cols pixels across and CellH times rows lines.
        var sheet = new byte[CellW * 4 * CellH * rows * 4];
        renderer.Resize(CellW, CellH);
        renderer.SetNebula(null, null);
        var ui = new UiContext();

        // The small pulse laser is placed on every hidden emitter socket of the racer.
        var pulse = Modules.Find("core:module/pulse_laser_s");

        // the ships really fitted: the racer's hidden guns, then the starter's turret
        var racer = ships.Named("sol_38_racer");
        var racerModel = racer != null ? ships.ModelNow(renderer, racer) : null;
        var racerHull = racerModel != null ? HullCatalog.ForModel("sol_38_racer") : null;
        if (racerModel != null && racerHull != null)
        {
            // Only hidden sockets that carry an emitter count as guns here.
            var emitters = racerModel.Sockets.Where(s => s.Hidden && s.Emitter != null).Select(s => s.Name).ToArray();
            Console.WriteLine($"  sol_38_racer: hidden emitter sockets {string.Join(", ", emitters)}; {racerModel.EmitterPorts.Count} emitter ports");
            var layout = emitters.Select(s => new LayoutEntry(s, pulse.Id)).ToArray();
            var racerFit = Fit.Create(racerHull, layout)!;
            ShipRow(renderer, uiRenderer, ui, sheet, 0, label, small,
                fits.OnHull(racerModel, racerFit, null, null), racerFit, pulse,
                "sol_38_racer: hidden guns, nose emitter ports");
        }
        else EmptyRow(renderer, uiRenderer, ui, sheet, 0, label, small, "sol_38_racer: no art on this machine");

        var starter = ships.Starter;
        var starterModel = starter != null ? ships.ModelNow(renderer, starter) : null;
        // The starter row needs both the model and at least one driver, since its first driver
        // picks the gun to show.
        if (starterModel != null && Fit.Starter.Drivers.Count > 0)
        {
            var fit = Fit.Starter;
            ShipRow(renderer, uiRenderer, ui, sheet, 1, label, small, fits.OnHull(starterModel, fit, null, null), fit,
                fit.Drivers[0].Module, $"BI-18 starter: visible turret, {fit.Drivers[0].Module.Name}");
        }
        else EmptyRow(renderer, uiRenderer, ui, sheet, 1, label, small, "BI-18 starter: no art on this machine");

        for (var f = 0; f < families.Count; f++)
            FamilyCell(renderer, uiRenderer, ui, sheet, f % Cols, 2 + f / Cols, families[f], label, small);

        // Every alpha byte is forced to 255, so the sheet is opaque whatever alpha the read-back
        // held.
        for (var i = 3; i < sheet.Length; i += 4) sheet[i] = 255;
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(outPath))!);
        PngWriter.WriteRgba(outPath, CellW * Cols, rows * CellH, sheet);

        // the two ship rows on their own: the hidden guns and the turret
        var single = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(outPath))!,
            Path.GetFileNameWithoutExtension(outPath));
        // One full-width row of cells; the racer occupies the first and the starter the second,
        // and these are split out as their own images.
        var rowBytes = CellW * Cols * 4 * CellH;
        PngWriter.WriteRgba(single + "_hidden.png", CellW * Cols, CellH, sheet.AsSpan(0, rowBytes).ToArray());
        PngWriter.WriteRgba(single + "_turret.png", CellW * Cols, CellH,
            sheet.AsSpan(rowBytes, rowBytes).ToArray());
        Console.WriteLine($"Charge gallery: 2 ship rows and {families.Count} weapon families saved to {outPath}");
        return 0;
    }

    /// <summary>The middle-sized gun of each weapon family, ordered by people, then a medium gun in each faction's look.</summary>
    internal static List<(ModuleDef M, string? Faction)> Families()
    {
        // Each family is sorted by size and the element at index Count / 2 is taken: with sizes S,
        // M and L that is M, with two it is the larger. Beams sort before driven guns, since false
        // sorts before true.
        var list = Modules.All
            .Where(m => m.Type.Kind == ModuleKind.Weapon && (m.Driver != null || m.Beam != null)
                && !m.AdaptedFrom.HasValue)
            .GroupBy(WeaponLooks.FamilyOf)
            .Select(g => g.OrderBy(m => m.Type.Size).ElementAt(g.Count() / 2))
            .OrderBy(m => WeaponLooks.PeopleOf(m))
            .ThenBy(m => m.Beam == null)
            .ThenBy(m => m.Id, StringComparer.Ordinal)
            .Select(m => ValueTuple.Create(m, (string?)null))
            .ToList();
        // a medium gun in each faction's look
        var med = Modules.Find("core:module/pulse_laser_m");
        // The same medium gun is added once per named faction, so it appears four times with
        // different looks.
        if (med != null) foreach (var f in new[] { "hush", "glints", "raptor", "abyssal" })
                list.Add((med, f));
        return list;
    }

    /// <summary>
    /// Draws the four moments of one ship as cells 0 to 3 of the given row, with the title only on
    /// the first.
    /// </summary>
    static void ShipRow(Renderer renderer, UiRenderer uiRenderer, UiContext ui, byte[] sheet, int row,
        UiFont label, UiFont small, ShipModel model, Fit fit, ModuleDef gun, string title)
    {
        // The camera frames 2.6 times the larger of length and width, so a 10-long hull gets a
        // view of 26.
        var framing = MathF.Max(model.Length, model.Width) * 2.6f;
        // Only drivers carrying the shown gun are lit; other modules on the fit stay dark.
        var mounted = fit.Drivers.Where(d => d.Module == gun).ToList();
        var look = WeaponLooks.For(gun);
        var stats = gun.Driver!;
        var size = WeaponCharge.SizeOf(gun);
        for (var m = 0; m < Moments.Length; m++)
        {
            // Fresh visuals and detail effects for each moment keep one cell's built-up glow out
            // of the next.
            var ship = new ShipVisuals();
            var detail = new DetailFx();
            var cam = new SpaceCamera(new Vector3(0, 0, -model.Length * 0.2f), framing, CellW, CellH);
            var state = new Flight.ShipState(Vec2.Zero, Vec2.Zero, 0, 0);
            // half a second of charge runs up to the moment so the trailing glow has built; only the last
            // frame is drawn in full and kept
            var tail = -Moments[m].At;
            // Steps run from -0.5 up to -At: for At 0.13 that is about 23 frames, and for -0.03
            // the last step is about 1/60 s after the shot.
            for (var step = -0.5; step <= tail + 1e-9; step += Dt)
            {
                // The small epsilon absorbs drift in the summed steps, so exactly one frame counts
                // as last.
                var lastFrame = step + Dt > tail + 1e-9;
                renderer.BeginFrame(cam.Frame(1 + step) with { Star = default });
                ship.Draw(renderer, model, 77, Vec2.Zero, 0, 0, thrustLevel: 0f, now: 1 + step,
                    frameDt: Dt, still: false);
                // Seconds left before the shot are divided by the tick length, turning them into
                // simulation ticks for the charge phase.
                var phase = WeaponCharge.Phase(-step / (1.0 / SimConstants.SimulationTickHz), stats.CooldownTicks, true);
                var flare = WeaponCharge.Flare(step);
                for (var d = 0; d < mounted.Count; d++)
                {
                    // Muzzle position under the current aim first, then the socket's mount on the
                    // model, then the fit's own mount.
                    var mount = model.MuzzleAt(mounted[d].Socket.Name, 0, ship.AimOf(77))
                        ?? model.MountAt(mounted[d].Socket.Name) ?? mounted[d].Mount;
                    var pos = mount.At(state);
                    detail.Charge((uint)d, pos, Vec2.Zero, look.Glow, phase, size, Dt);
                    // Earlier frames only feed the trailing detail glow; the charge and shot
                    // effects go into the kept frame alone.
                    if (!lastFrame) continue;
                    WeaponFx.Charge(renderer.Fx, pos, phase, flare, look, size, 1 + step, (uint)d);
                    // After firing, the shot is placed Speed times elapsed seconds ahead along the
                    // ship's heading.
                    if (step >= 0) WeaponFx.Shot(renderer.Fx, pos + state.Forward * (stats.Speed * step),
                        state.Forward * stats.Speed, stats.Kind, 1 + step, (uint)d, look);
                }
                detail.Update(Dt);
                if (lastFrame) detail.DrawAdditive(renderer.Fx);
                renderer.EndFrame();
                // The kept frame is not presented here, because Caption draws over it and reads it
                // back first.
                if (!lastFrame) renderer.Present();
            }
            Caption(renderer, uiRenderer, ui, sheet, m, row, m == 0 ? title : null,
                Moments[m].Caption, label, small);
        }
    }

    /// <summary>One gun charging near fire, its shot just leaving the muzzle.</summary>
    /// <remarks>
    /// Beams have no charge, so they show a flare and the beam instead of a shot.
    /// </remarks>
    static void FamilyCell(Renderer renderer, UiRenderer uiRenderer, UiContext ui, byte[] sheet,
        int col, int row, (ModuleDef M, string? Faction) family, UiFont label, UiFont small)
    {
        // A null faction means the gun's own look and people.
        var (m, faction) = family;
        var look = WeaponLooks.For(m, faction);
        var size = WeaponCharge.SizeOf(m);
        var detail = new DetailFx();
        var cam = new SpaceCamera(Vector3.Zero, 30, CellW, CellH);
        var mount = new Vec2(-6, -2);
        // Steps run from -0.30 to about 0, so the drawn frame sits at the moment of fire.
        for (var step = -0.30; step <= 1e-9; step += Dt)
        {
            var lastFrame = step + Dt > 1e-9;
            renderer.BeginFrame(cam.Frame(1) with { Star = default });
            var stats = m.Driver;
            // the charge is shown at least well under way
            var phase = stats != null
                ? WeaponCharge.Phase(Math.Max(0.4, -step / (1.0 / SimConstants.SimulationTickHz)), Math.Max(1, stats.CooldownTicks), true)
                : 0f;
            detail.Charge(1, mount, Vec2.Zero, look.Glow, phase, size, Dt);
            detail.Update(Dt);
            if (lastFrame)
            {
                detail.DrawAdditive(renderer.Fx);
                if (stats != null)
                {
                    WeaponFx.Charge(renderer.Fx, mount, phase, 0f, look, size, 1, 1);
                    // Roughly a 30-degree heading; the shot starts 11 units out along it and the
                    // beam's end offset points the same way.
                    var dir = new Vec2(0.87, 0.5);
                    WeaponFx.Shot(renderer.Fx, mount + dir * 11, dir * stats.Speed, stats.Kind, 1, 3, look);
                }
                else
                {
                    // a beam has no charge: only the flare, then the beam itself
                    WeaponFx.Charge(renderer.Fx, mount, 0f, 0.6f, look, size, 1, 1);
                    WeaponFx.Beam(renderer.Fx, mount, mount + new Vec2(16, 9), look);
                }
            }
            renderer.EndFrame();
            if (!lastFrame) renderer.Present();
        }
        // For a faction entry the people comes from the faction, otherwise from the gun.
        var people = faction != null
            ? WeaponLooks.PeopleOfFaction(faction)!.Value.ToString()
            : WeaponLooks.PeopleOf(m).ToString();
        // Beams are noted as flare-only; other guns note whether they make a charge sound.
        var beam = m.Beam != null ? ", beam: flare only" : WeaponCharge.Hums(m) ? ", charge sound" : "";
        Caption(renderer, uiRenderer, ui, sheet, col, row, m.Name,
            $"{people}, size {m.Type.Size}{beam}", label, small);
    }

    /// <summary>
    /// Fills a row with blank frames so a missing ship still leaves captioned, bordered cells.
    /// </summary>
    static void EmptyRow(Renderer renderer, UiRenderer uiRenderer, UiContext ui, byte[] sheet, int row,
        UiFont label, UiFont small, string title)
    {
        var cam = new SpaceCamera(Vector3.Zero, 30, CellW, CellH);
        for (var m = 0; m < Moments.Length; m++)
        {
            renderer.BeginFrame(cam.Frame(1) with { Star = default });
            renderer.EndFrame();
            Caption(renderer, uiRenderer, ui, sheet, m, row, m == 0 ? title : null, "", label, small);
        }
    }

    /// <summary>
    /// Draws the labels and 1-pixel right and bottom borders over the frame already in the back
    /// buffer, reads it back, presents, and copies it into the sheet.
    /// </summary>
    static void Caption(Renderer renderer, UiRenderer uiRenderer, UiContext ui, byte[] sheet,
        int col, int row, string? title, string caption, UiFont label, UiFont small)
    {
        ui.BeginFrame(CellW, CellH, 1, new Vector2(-1000, -1000));
        if (title != null) ui.Draw.Text(label, 10, 8, title, Theme.Text);
        ui.Draw.Text(small, 10, CellH - 8 - small.LineHeight, caption, Theme.TextDim);
        ui.Draw.Rect(new UiRect(0, CellH - 1, CellW, 1), Theme.Rgba(40, 52, 68, 255));
        ui.Draw.Rect(new UiRect(CellW - 1, 0, 1, CellH), Theme.Rgba(40, 52, 68, 255));
        uiRenderer.Render(ui.Draw, CellW, CellH);
        var (w, h, rgba) = renderer.ReadBackBuffer();
        renderer.Present();
        for (var y = 0; y < Math.Min(h, CellH); y++)
            Buffer.BlockCopy(rgba, y * w * 4, sheet,
                ((row * CellH + y) * (CellW * Cols) + col * CellW) * 4, Math.Min(w, CellW) * 4);
    }
}
