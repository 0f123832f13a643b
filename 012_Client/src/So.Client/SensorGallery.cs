using So.Sim;
using So.Sim.Mining;
using So.Sim.Net;
using So.Client.Gfx;
using So.ClientCore;
using So.Sim.Survey;
using So.UI;

namespace So.Client;

/// <summary>
/// CI render of the sensor screen off dummy data: contacts across the size
/// classes and roles, known and unknown rocks, and a set of sensor filters.
/// </summary>
internal static class SensorGallery
{
    /// <summary>Renders the frame and hands it to <see cref="UiGallery.Finish"/> - returns its result.</summary>
    public static int Run(Renderer renderer, UiRenderer uiRenderer, UiFont title, UiFont body, UiFont small,
        UiFont tiny, float uiScale, bool colourBlind, string outPath, string goldenPath, bool updateGolden)
    {
        // The frame is the renderer's full size.
        int width = renderer.Width;
        int height = renderer.Height;
        var ui = new UiContext();
        var hud = new Hud(title, body, small, tiny);

        // Theme.ColourBlind is global state - set for the render and restored afterwards.
        bool cb = Theme.ColourBlind;
        Theme.ColourBlind = colourBlind;
        try
        {
            var zoom = new RadarZoom();
            // These match the frame's ViewWidth and DetectionRange (2,000 and 6,000) below; keep
            // the two in step if either changes.
            zoom.Zoom(-1, 2_000, 6_000);
            var filters = new RadarFilters { Slots = 3, Open = true };
            // This is the same filter as the "M1 rocks" option offered below, so one listed option
            // is already set when the frame draws.
            filters.Toggle(new SensorFilter(FilterChannel.Tier, 1));
            // One reading is shared by every contact fixture, so only the marks differ between
            // them.
            var plain = new CombatView(255, 255, 255, ShipFlags.None, 0);

            // Between them the five contacts cover size classes 0–3, all three brightness values
            // and every role flag, so a change to any mark shows in the golden image.
            List<HudContact> contacts = new()
            {
                Contact(1, -1_500, 1_600, ContactMarks.Plain, ref plain),
                Contact(2, 1_400, 1_700, ContactMarks.Plain with { Friendly = true, SizeClass = 1 }, ref plain),
                Contact(3, 2_200, -600, ContactMarks.Plain with { Hostile = true, SizeClass = 2, Brightness = 1, Roles = ContactRoles.Miner, Threat = true }, ref plain),
                Contact(4, -2_400, -1_200, ContactMarks.Plain with { SizeClass = 0, Brightness = -1, Roles = ContactRoles.Armed }, ref plain),
                Contact(5, -600, -2_600, ContactMarks.Plain with { SizeClass = 3, Roles = ContactRoles.Miner | ContactRoles.Bays }, ref plain),
            };
            // Unknown rocks on three rings - tiers and families cycle, the outer ring reads nothing -
            // then three known ores near the centre.
            List<AsteroidView> rocks = new();
            // Each Rock call takes the next id through the ref counter: 21 rocks in all, one id
            // each.
            uint rid = 16_777_216;
            for (int i = 0; i < 6; i++)
            {
                // There are six spokes 60° apart. The middle and outer rings are turned 0.4 and
                // 0.8 rad further so the rings do not line up.
                double a = i * Math.PI / 3;
                // On the inner ring, tiers cycle 0, 1, 2 and no family is read.
                rocks.Add(Rock(600 * Math.Cos(a), 600 * Math.Sin(a), default, false, ref rid, (sbyte)(i % 3), -1));
                // On the middle ring, both tier and family are read, with families cycling 0–3.
                rocks.Add(Rock(1_000 * Math.Cos(a + 0.4), 1_000 * Math.Sin(a + 0.4), default, false, ref rid, (sbyte)(i % 3), (sbyte)(i % 4)));
                // The outer ring keeps the -1 defaults, so these rocks read nothing.
                rocks.Add(Rock(1_300 * Math.Cos(a + 0.8), 1_300 * Math.Sin(a + 0.8), default, false, ref rid));
            }
            // Known rocks get their tier and family forced to -1 inside Rock, whatever is passed.
            rocks.Add(Rock(300, 200, OreType.PhosphateRock, true, ref rid));
            rocks.Add(Rock(-350, 250, OreType.Titanium, true, ref rid));
            rocks.Add(Rock(200, -380, OreType.SingingQuartz, true, ref rid));

            var frame = new HudFrame
            {
                Sector = "Barnard's Star", Security = 0.4, LawSpace = false, Credits = 12_400,
                ShipName = "Mara Voss  ·  Kestrel", Fuel = 0.8, FuelText = "4 J",
                Contacts = contacts, Combat = true, Rocks = rocks,
                Band = SensorBand.P4, Zoom = zoom, ViewWidth = 2_000, DetectionRange = 6_000,
                Filters = filters, FilterOptions = new[]
                {
                    (Loc.Name("Copper"), new SensorFilter(FilterChannel.Ore, 2)),
                    (Loc.F("{0} family", Loc.T("Circuit")), new SensorFilter(FilterChannel.Family, 1)),
                    (Loc.F("M{0} rocks", (byte)1), new SensorFilter(FilterChannel.Tier, 1)),
                    (Loc.T("Heavy hulls"), new SensorFilter(FilterChannel.HullClass, 2)),
                    (Loc.T("Wrecks"), new SensorFilter(FilterChannel.Wrecks, 0)),
                },
            };

            var screen = new SkyConstants
            {
                Camera = new System.Numerics.Vector4(0, 0, width / 140f, 0),
                Screen = new System.Numerics.Vector4(width, height, 0, 0),
            };
            // Render the frame twice and keep the last - the first pass is a warm-up.
            for (int warm = 0; warm < 2; warm++)
            {
                renderer.BeginClassicFrame(screen);
                ui.BeginFrame(width, height, uiScale, new System.Numerics.Vector2(4, 4), false, 0);
                hud.DrawFlight(ui, frame);
                uiRenderer.Render(ui.Draw, width, height);
            }
            // Runs inside the try, so Theme.ColourBlind is restored even when Finish throws.
            return UiGallery.Finish(renderer, outPath, goldenPath, updateGolden);
        }
        finally
        {
            Theme.ColourBlind = cb;
        }
    }

    /// <summary>A contact fixture at (x, y), heading up, drawn with the given marks.</summary>
    private static HudContact Contact(uint id, double x, double y, ContactMarks marks, ref CombatView plainRead) =>
        new(id, $"Ship {id}", new Vec2(x, y), new Vec2(0, 1), plainRead, marks.Hostile, null, null, null, default, marks);

    /// <summary>A rock fixture - a known rock shows its ore and no tier/family; an unknown one carries the given tier/family.</summary>
    /// <param name="tier">The tier an unknown rock reads; <c>-1</c> (the default) for none.</param>
    /// <param name="family">The family an unknown rock reads; <c>-1</c> (the default) for none.</param>
    private static AsteroidView Rock(double x, double y, OreType ore, bool known, ref uint nextId,
        sbyte tier = -1, sbyte family = -1)
    {
        // Every fixture shares the remaining arguments, so only position, ore, known, tier and
        // family vary. An unknown rock's ore is always the default.
        return new AsteroidView(nextId++, new Vec2(x, y), 20, known ? ore : default, 60, 100, known, false,
            known ? (sbyte)-1 : tier, known ? (sbyte)-1 : family, 0);
    }
}
