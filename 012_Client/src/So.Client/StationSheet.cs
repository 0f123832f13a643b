using System.Numerics;
using So.Client.Gfx;
using So.ClientCore;
using So.Contracts;
using So.Sim.World;
using So.UI;

namespace So.Client;

/// <summary>
/// The station sheet capture (<c>--station NAME</c>): a docked station's head and its Fleet
/// tab, drawn from a fleet given offline (<see cref="SheetFleet"/>), by default the insured
/// sample fleet, and saved as a PNG.
/// </summary>
internal static class StationSheet
{
    /// <summary>A fleet for the sheet without a server: what the Fleet tab reads, set by the
    /// caller; every command it could send is accepted and goes nowhere.</summary>
    internal sealed class SheetFleet : IFleetControl
    {
        public FleetView Fleet { get; set; } = new();
        public FlownInsuranceView? FlownInsurance { get; set; }
        public string FlownVoid { get; set; } = "";
        public IReadOnlySet<uint> Known { get; } = new HashSet<uint>();
        /// <summary>
        /// Credits start at 250,000 unless the caller sets them.
        /// </summary>
        public long Credits { get; set; } = 250_000;
        public bool IsDocked => true;
        public ShipyardView? Shipyard => null;
        public int ShipyardViews => 0;
        public CommandReceipt? LastReceipt => null;
        /// <summary>
        /// A system id the launch galaxy lacks shows as its number, for example #42.
        /// </summary>
        public string SystemName(uint id) => Galaxy.Launch.Find(id)?.Name ?? $"#{id}";
        /// <summary>
        /// Each command returns a fresh id and changes nothing; LastReceipt stays null, so no
        /// receipt ever arrives.
        /// </summary>
        public Guid QueryShipyard() => Guid.NewGuid();
        public Guid BuyShip(string hullId, string name = "") => Guid.NewGuid();
        public Guid SetFleetOrder(uint fleetId, FleetOrderInfo order) => Guid.NewGuid();
        public Guid RecallShip(uint fleetId) => Guid.NewGuid();
        public Guid ReplaceShip(uint fleetId) => Guid.NewGuid();
        public Guid RedeployShip(uint fleetId) => Guid.NewGuid();
        public Guid CommandEscort(uint fleetId, EscortCommandCode command) => Guid.NewGuid();
    }

    public static int Run(Renderer renderer, UiRenderer uiRenderer, UiFont title, UiFont body, UiFont small,
        UiFont tiny, float uiScale, string station, string outPath, SheetFleet? fleet)
    {
        int w = renderer.Width, h = renderer.Height;
        // With no fleet given, the insured sample fleet is used, with no voided ship.
        fleet ??= UiGallery.InsuredFleet(voidShip: false);
        var ui = new UiContext();
        var fleets = new FleetPanel();
        var sky = new SkyConstants
        {
            Camera = new Vector4(0f, 0f, w / 140f, 0f),
            Screen = new Vector4(w, h, 0f, 0f),
        };
        // Drawn three times, the first two presented, so the captured frame is settled.
        for (int frame = 0; frame < 3; frame++)
        {
            renderer.BeginClassicFrame(in sky);
            // The pointer is parked off screen so no row reads as hovered in the capture.
            ui.BeginFrame(w, h, uiScale, new Vector2(-1000f, -1000f), false, 0f);
            float s = ui.Scale, pad = 16f * s;
            var panel = new UiRect(24f * s, 24f * s, w - 48f * s, h - 48f * s);
            var head = StationChrome.BackBar(ui, panel, title, body, small, [station, Loc.T("Fleet")], "sheet", pad);
            fleets.Show(false);
            fleets.Draw(ui, title, body, tiny, fleet,
                new UiRect(panel.X + pad, head.Below + 12f * s, panel.W - 2 * pad, panel.Bottom - head.Below - 12f * s - pad));
            uiRenderer.Render(ui.Draw, w, h);
            // The third frame stays unpresented; it is the one UiGallery.Finish saves.
            if (frame < 2) renderer.Present();
        }
        Console.WriteLine($"Station sheet {station} -> {outPath}");
        return UiGallery.Finish(renderer, outPath, null, false);
    }
}
