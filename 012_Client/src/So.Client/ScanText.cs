using So.Client.Mining;
using So.Contracts;
using So.Sim.Mining;
using So.Sim.Net;
using So.UI;

namespace So.Client;

/// <summary>The words and colours the scan card, the mining HUD and the sensor marks share
/// for a rock and for a scan's outcome.</summary>
internal static class ScanText
{
    /// <summary>The colour of anything whose ore is still unknown.</summary>
    public static readonly uint UnknownColour = Theme.Rgba(150, 156, 166);

    /// <summary>The rock's ore glow as a UI colour, brightest channel at full; unknown ore is grey.</summary>
    public static uint OreColour(AsteroidView rock)
    {
        // An unknown ore never reveals its glow; it always takes the shared grey.
        if (!rock.OreKnown) return UnknownColour;
        var glow = AsteroidRenderer.OreGlow(rock.Ore);
        // The brightest channel of the glow sets the scale for all three.
        float top = MathF.Max(glow.X, MathF.Max(glow.Y, glow.Z));
        // Each channel is scaled so the brightest reaches 255. A glow of (0.5, 0.25, 0.1) becomes
        // (255, 128, 51).
        byte C(float v) => (byte)Math.Clamp(MathF.Round(v / top * 255f), 0, 255);
        return Theme.Rgba(C(glow.X), C(glow.Y), C(glow.Z));
    }

    /// <summary>
    /// The ore name is hidden until the ore is known, matching OreColour.
    /// </summary>
    public static string OreName(AsteroidView rock)
        => rock.OreKnown ? Loc.Name(Ores.Name(rock.Ore)) : Loc.T("Unknown ore");

    /// <summary>Tonnes left, or "?" while the size is unknown.</summary>
    public static string Remaining(AsteroidView rock)
        => rock.SizeKnown ? Loc.F("{0:0} t", Math.Max(0, rock.Tonnes)) : "?";

    /// <summary>Why a scan cannot start from here: no scanner, or too far; null when it can.</summary>
    public static string? Blocker(bool scanner, double scanReach, double distance)
        => !scanner ? Loc.T("No scanner fitted")
         : distance > scanReach ? Loc.F("Out of scan range ({0:0.0} km)", scanReach / 1000.0)
         : null;

    /// <summary>
    /// A code not listed here gives an empty string, not a message.
    /// </summary>
    public static string Outcome(ScanOutcomeCode outcome) => outcome switch
    {
        ScanOutcomeCode.Started => Loc.T("Scanning"),
        ScanOutcomeCode.Done => Loc.T("Scan complete"),
        ScanOutcomeCode.NoScanner => Loc.T("No scanner fitted"),
        ScanOutcomeCode.OutOfRange => Loc.T("Out of scan range"),
        ScanOutcomeCode.NoDeepScan => Loc.T("A deep scan needs a better scanner"),
        ScanOutcomeCode.NoSuchObject => Loc.T("Nothing there to scan"),
        ScanOutcomeCode.Cancelled => Loc.T("Scan cancelled"),
        ScanOutcomeCode.NothingDeeper => Loc.T("Nothing more to learn here"),
        ScanOutcomeCode.Docked => Loc.T("Cannot scan while docked"),
        _ => "",
    };
}
