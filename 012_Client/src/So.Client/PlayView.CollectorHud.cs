/*
 * Builds centered one-line HUD strips for three things: the passive collector, the fuel skimmer,
 * and the galaxy's shredding event. Each reads a status snapshot from GameClient and uses its
 * status code to choose the text and accent color. Each strip is as wide as the measured text plus
 * padding, and it is centered horizontally at the y the caller passes. The skim strip also carries
 * a button that moves the skim mode to the next one through SetSkimMode. Event and glitch times
 * are stored as orbit ticks and shown as days through DaysTo, which asks the client for the orbit
 * tick at the given sim tick.
 */
using So.ClientCore;
using So.Contracts;
using So.Sim.Mining;
using So.UI;
using So.Sim.Skills;

namespace So.Client;

/// <summary>
/// What the passive collector is doing: it builds stock with no input, and every reason it is not building (the hold is full,
/// the pool is drawn down, the pilot cannot use it) belongs on screen.
/// </summary>
internal static class CollectorHud
{
    /// <summary>
    /// Accent for the active states: collecting, skimming and shredding debris.
    /// </summary>
    private static readonly uint Good = Theme.Rgba(140, 230, 160);

    public static void Draw(UiContext ui, UiFont font, GameClient online, long simTick, float y)
    {
        CollectorStatus s = online.Collector;
        // Nothing is drawn when the client reports no collector material.
        if (online.CollectorMaterial is not { } mat) return;
        string name = Loc.Name(mat.Name);
        // For example, stock 12.34 and cap 50 read "pool 12.3 / 50 u".
        string pile = Loc.F("pool {0:0.#} / {1:0} u", s.Stock, s.Cap);
        string text = s.Code switch
        {
            CollectorStatusCode.Collecting => Loc.F("COLLECTING {0}: {1:0.0} u/h · {2} · +{3:0.0} u", name, s.UnitsPerHour, pile, s.Collected),
            CollectorStatusCode.Unpowered => Loc.F("{0}: collector spinning up · {1}", name, pile),
            CollectorStatusCode.NoSkill => Loc.F("{0}: needs {1} to collect · {2}", name, SkillName(online, mat.Cell), pile),
            CollectorStatusCode.WrongCollector => Loc.F("{0}: fit a {1} to collect · {2}", name, FamilyName(mat.Collector), pile),
            CollectorStatusCode.TooFast => Loc.F("{0}: slow below {1:0} m/s to collect · {2}", name, 150d, pile),
            CollectorStatusCode.HoldFull => Loc.F("{0}: hold full · {1}", name, pile),
            CollectorStatusCode.PoolEmpty => Loc.F("{0}: pool drawn down, regrowing · {1}", name, pile),
            _ => Loc.F("{0} · {1}", name, pile),
        };
        if (s.RegrowPerDay > 0) text += " · " + Loc.F("regrows {0:0.#} u/day", s.RegrowPerDay);
        // A negative tick means no glitch suffix is added.
        if (s.NextGlitchOrbitTick >= 0) text += " · " + Loc.F("next glitch in {0:0.0} days", DaysTo(online, simTick, s.NextGlitchOrbitTick));

        // Collecting shows green, Idle shows plain text color, and every other code shows the
        // warning color.
        uint accent = s.Code == CollectorStatusCode.Collecting ? Good : s.Code == CollectorStatusCode.Idle ? Theme.Text : Theme.Warning;
        float pad = 16 * ui.Scale;
        float width = font.Measure(text.AsSpan()) + pad * 2;
        // The height is the line height plus 10 scaled units, and the text is drawn 5 units down,
        // so it sits centered vertically.
        var r = new UiRect((ui.Width - width) / 2f, y, width, font.LineHeight + 10 * ui.Scale);
        ui.Draw.Rect(r, DrawList.WithAlpha(Theme.Rgba(4, 10, 8), .8f));
        // The border is the UI scale rounded, but never thinner than 1 pixel.
        ui.Draw.Border(r, MathF.Max(1f, MathF.Round(ui.Scale)), accent);
        ui.Draw.Text(font, r.X + pad, r.Y + 5 * ui.Scale, text, accent);
    }

    /// <summary>The passive fuel skimmer as a HUD line: what the band under the ship pays, what it has added to the tanks, the Helium-3 the
    /// holds carry, and the one button that changes what is pulled in. A ship without a fuel scoop has no line at all.</summary>
    public static void DrawSkim(UiContext ui, UiFont font, GameClient online, float y)
    {
        SkimStatus s = online.Skim;
        // Both a skim source and a fitted fuel scoop are needed, or no line is drawn.
        if (s.Source == SkimSourceCode.None || !online.HasFuelScoop) return;
        string source = s.Source switch
        {
            SkimSourceCode.Star => Loc.T("star skim band"),
            SkimSourceCode.GasGiant => Loc.T("gas giant skim band"),
            SkimSourceCode.IceGiant => Loc.T("ice giant skim band"),
            _ => Loc.T("glow"),
        };
        // Any mode other than Helium-3 or Hydrogen is labeled as going into the fuel tanks.
        string mode = s.Mode == SkimModeCode.Helium3 ? Loc.T("Helium-3") : s.Mode == SkimModeCode.Hydrogen ? Loc.T("Hydrogen") : Loc.T("fuel tanks");
        string text = s.Code switch
        {
            SkimStatusCode.Skimming => s.Mode == SkimModeCode.Fuel
                ? Loc.F("SCOOPING {0}: {1:0.0} fuel u/h into the tanks · +{2:0.00} u", source, s.Rate, s.Taken)
                : Loc.F("SKIMMING {0}: {1:0.00} t/h of {2} · +{3:0.00} t", source, s.Rate, mode, s.Taken),
            SkimStatusCode.NoSkill => Loc.F("{0}: no skill to skim into {1} here", source, mode),
            SkimStatusCode.TooFast => Loc.F("{0}: slow below {1:0} m/s to skim", source, 150d),
            SkimStatusCode.TanksFull => Loc.F("{0}: tanks full", source),
            SkimStatusCode.HoldFull => Loc.F("{0}: hold full", source),
            SkimStatusCode.NoStock => Loc.F("{0}: Helium-3 drawn down, refilling", source),
            _ => Loc.F("{0} · scoop into {1}", source, mode),
        };
        if (s.Source == SkimSourceCode.Star && s.Code == SkimStatusCode.Skimming) text += " · " + Loc.T("the band burns the hull");
        // A negative Helium-3 value hides the hold figure.
        if (s.Helium3 >= 0) text += " · " + Loc.F("Helium-3 {0:N0} t", s.Helium3);

        uint accent = s.Code == SkimStatusCode.Skimming ? Good : Theme.Warning;
        float pad = 16 * ui.Scale;
        float button = 120 * ui.Scale;
        // The width adds a third pad and the button width, so the button fits to the right of the
        // text.
        float width = font.Measure(text.AsSpan()) + pad * 3 + button;
        var r = new UiRect((ui.Width - width) / 2f, y, width, font.LineHeight + 10 * ui.Scale);
        ui.Draw.Rect(r, DrawList.WithAlpha(Theme.Rgba(4, 10, 8), .8f));
        ui.Draw.Border(r, MathF.Max(1f, MathF.Round(ui.Scale)), accent);
        ui.Draw.Text(font, r.X + pad, r.Y + 5 * ui.Scale, text, accent);
        // The button moves through Hydrogen, then Helium-3, then Fuel, then back to Hydrogen; any
        // other mode goes to Hydrogen.
        SkimModeCode next = s.Mode == SkimModeCode.Hydrogen ? SkimModeCode.Helium3 : s.Mode == SkimModeCode.Helium3 ? SkimModeCode.Fuel : SkimModeCode.Hydrogen;
        // The button sits 8 scaled units in from the right edge and 3 units in from the top and
        // bottom, and it shows the current mode, not the next one.
        if (ui.Button("hud.skim.mode", new UiRect(r.Right - button - 8 * ui.Scale, r.Y + 3 * ui.Scale, button, r.H - 6 * ui.Scale),
                Loc.F("Into: {0}", mode), font))
        {
            online.SetSkimMode(next);
        }
    }

    /// <summary>
    /// Ticks already past are clamped to zero; for example, 5.184e6 ticks ahead divided by 2.592e6
    /// gives 2.0 days.
    /// </summary>
    private static double DaysTo(GameClient online, long simTick, long orbitTick)
        => Math.Max(0L, orbitTick - online.OrbitTickAt(simTick)) / 2.592e6;

    /// <summary>The galaxy's current serial event as a news line, or null when nothing is happening anywhere.</summary>
    public static string? ShreddingNews(GameClient online, long simTick)
    {
        ShreddingNotice s = online.Shredding;
        // Any phase other than the three listed returns null.
        return s.Phase switch
        {
            ShreddingPhaseCode.Growing => Loc.F("A star is being torn apart at {0}: its system-wide flare comes in {1:0.0} days and lasts 48 hours.",
                s.SystemName, DaysTo(online, simTick, s.FlareOrbitTick)),
            ShreddingPhaseCode.Flaring => Loc.F("The shredding at {0} is flaring: radiation across the system for {1:0} more hours.",
                s.SystemName, DaysTo(online, simTick, s.FlareEndOrbitTick) * 24),
            ShreddingPhaseCode.Debris => Loc.F("The shredding at {0} left debris: Black Hole Plasma round the hole and M3 pools regrowing three times as fast, for {1:0} days.",
                s.SystemName, DaysTo(online, simTick, s.DebrisEndOrbitTick)),
            _ => null,
        };
    }

    public static void DrawShredding(UiContext ui, UiFont font, GameClient online, long simTick, float y)
    {
        ShreddingNotice s = online.Shredding;
        // Any phase other than Growing or Flaring, including none, falls through to the debris
        // text.
        var (text, accent) = s.Phase switch
        {
            ShreddingPhaseCode.Growing => (Loc.F("A STAR IS BEING TORN APART HERE: the flare comes in {0:0.0} days and lasts 48 h", DaysTo(online, simTick, s.FlareOrbitTick)), Theme.Warning),
            ShreddingPhaseCode.Flaring => (Loc.F("SHREDDING FLARE: radiation across the system · {0:0} h left · shields hold it, unshielded ships leave", DaysTo(online, simTick, s.FlareEndOrbitTick) * 24), Theme.Hostile),
            _ => (Loc.F("SHREDDING DEBRIS: plasma round the hole · M3 pools regrow ×3 · {0:0} days left", DaysTo(online, simTick, s.DebrisEndOrbitTick)), Good),
        };
        float pad = 16 * ui.Scale;
        float width = font.Measure(text.AsSpan()) + pad * 2;
        var r = new UiRect((ui.Width - width) / 2f, y, width, font.LineHeight + 10 * ui.Scale);
        ui.Draw.Rect(r, DrawList.WithAlpha(Theme.Rgba(16, 6, 4), .85f));
        // The border is doubled in thickness while the flare is active.
        ui.Draw.Border(r, MathF.Max(1f, MathF.Round(ui.Scale)) * (s.Phase == ShreddingPhaseCode.Flaring ? 2 : 1), accent);
        ui.Draw.Text(font, r.X + pad, r.Y + 5 * ui.Scale, text, accent);
    }

    private static string SkillName(GameClient online, string id)
    {
        // When the catalog has no such skill, the raw id is shown.
        SkillDef? def = online.Skills.Catalog.Find(id);
        return def is null ? id : Loc.Name(def.Name);
    }

    /// <summary>
    /// Any family not listed is named shock sieve.
    /// </summary>
    public static string FamilyName(CollectorFamily f) => f switch
    {
        CollectorFamily.IsotopeSieve => Loc.T("isotope sieve"),
        CollectorFamily.VolatileScoop => Loc.T("volatile scoop"),
        CollectorFamily.DustNet => Loc.T("dust net"),
        CollectorFamily.GasScoop => Loc.T("gas scoop"),
        CollectorFamily.PlasmaCollector => Loc.T("plasma collector"),
        _ => Loc.T("shock sieve"),
    };
}
