using System.Numerics;
using So.Client.Gfx;
using So.ClientCore;
using So.Sim;
using So.Sim.Mining;
using So.Sim.Net;
using So.UI;

namespace So.Client;

/// <summary>
/// The scan card capture (<c>--scan-card</c>): the flight scan card over a sample asteroid,
/// unscanned or <paramref name="scanned"/>, as the offer has it (a first scan, a scan again, or
/// nothing left to learn), optionally with the hold line, saved as a PNG.
/// </summary>
internal static class ScanGallery
{
    /// <summary>
    /// Draws the scan card alone, with the mouse parked off screen, and returns whatever
    /// UiGallery.Finish returns for the saved image.
    /// </summary>
    public static int Run(Renderer renderer, UiRenderer uiRenderer, UiFont title, UiFont body, UiFont small,
        bool scanned, string outPath, ScanOffer offer, bool withCargo)
    {
        int w = renderer.Width, h = renderer.Height;
        // The same sample rock every run. Both its ore and its size become known only when the
        // capture is asked to show it as scanned.
        var rock = new AsteroidView(Asteroid.FirstId + 7, new Vec2(1200, -300), 38, OreType.Iron, 640, 900,
            OreKnown: scanned, SizeKnown: scanned);
        // The two lines mirror what DrawFlight builds for a real asteroid, so the capture matches
        // the live card.
        var lines = new List<(string Text, uint Color)>
        {
            (scanned ? Loc.T("Scanned: ore and size known") : Loc.T("Not scanned"), Theme.TextDim),
            (scanned ? Loc.F("{0}  ·  {1} left", ScanText.OreName(rock), ScanText.Remaining(rock))
                     : Loc.F("Unknown ore  ·  {0} left", ScanText.Remaining(rock)),
             scanned ? Theme.Text : ScanText.UnknownColour),
        };
        // The hold figures are fixed sample values; they only show how the card looks with a hold
        // line added.
        if (withCargo) lines.Add((Loc.F("Hold: {0} of {1} t", 12, 40), Theme.TextDim));
        // A complete offer hides the button and shows the NothingDeeper outcome as the status. Any
        // other offer keeps the button, labelled by whether a scan has been done before.
        var (showScan, label, status) = offer switch
        {
            ScanOffer.Complete => (false, (string?)null, (string?)ScanText.Outcome(So.Contracts.ScanOutcomeCode.NothingDeeper)),
            ScanOffer.Again => (true, Loc.T("Scan again"), null),
            _ => (true, Loc.T("Scan"), null),
        };
        var ui = new UiContext();
        var sky = new SkyConstants
        {
            Camera = new Vector4(0f, 0f, w / 140f, 0f),
            Screen = new Vector4(w, h, 0f, 0f),
        };
        // Three identical frames are drawn. Only the first two are presented; the third is left
        // undrawn-over for UiGallery.Finish to take.
        for (int frame = 0; frame < 3; frame++)
        {
            renderer.BeginClassicFrame(in sky);
            // The pointer at (-1000, -1000) lies off every control, so no button is drawn hovered
            // or pressed in the capture.
            ui.BeginFrame(w, h, 1f, new Vector2(-1000f, -1000f), false, 0f);
            // No progress, not scanning, scan allowed and no sample button. The card is placed at
            // its normal home because no bottom is given.
            ScanUi.CardWithSample(ui, title, body, small, Loc.T("Asteroid"), lines, null, status,
                false, true, null, false, out _, showScan, label);
            uiRenderer.Render(ui.Draw, w, h);
            if (frame < 2) renderer.Present();
        }
        return UiGallery.Finish(renderer, outPath, null, false);
    }
}
