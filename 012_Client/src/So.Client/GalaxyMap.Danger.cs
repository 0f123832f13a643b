/*
 * Builds the galaxy map's jump status banner, star and danger colours, danger ring marks with
 * their legend, a system's danger reading as coloured lines, and each system's territory owner.
 * The online DrawJumpStatus reads the client's jump state and passes it to the general overload,
 * which takes its words from JumpStatusText and draws a centred card. DangerColour is shared by
 * the rings, the legend and the reading lines, so one danger level looks the same everywhere.
 * OwnerOf picks a system's owner by a fixed precedence, and HolderOwner colours a holder by its
 * ledger role; PeopleBox reuses OwnerOf with galaxy data alone.
 */
using System.Numerics;
using So.Sim;
using So.ClientCore;
using So.Contracts;
using So.Sim.Social;
using So.Sim.World;
using So.UI;

namespace So.Client;

public sealed partial class GalaxyMap : IFullPanel
{
    // Jump progress/refusal line: the same "why not" whenever a jump is held
    // back: fuel, cloak, interdiction, grounded.
    public static void DrawJumpStatus(UiContext ui, UiFont font, GameClient? online, Galaxy galaxy, float y)
    {
        // With no client, or no jump under way, there is nothing to show, so the banner is
        // skipped.
        JumpStatus? j = online?.Jump;
        if (j == null) return;
        // A too-close refusal with a route set and no distance left to clear
        // says nothing new, so it stays silent.
        bool clear = j != null && j.State == JumpState.Refused && j.Refusal == JumpRefusal.NotClear;
        // The distance still to clear is asked for only while flying and undocked; otherwise it
        // stays 0 and no kilometre hint is added.
        double gap = clear && online!.Flying && !online.DockedBody.HasValue ? online.JumpClearMetres() : 0;
        // The silence applies only while a route is set; with an empty route the too-close message
        // still shows, even with no distance left.
        if (clear && gap <= 0 && online!.Route.Count > 0) return;
        // While a route is set, every state but charging is hidden unless it is the too-close
        // refusal, so route hops do not flash refusals. pausedAt is filled only while the jump is
        // paused, which selects the paused wording.
        DrawJumpStatus(ui, font, j, galaxy, online!.JumpSecondsLeft, hide: j.State != JumpState.Charging && online.Route.Count > 0 && !clear,
            y, clearMetres: gap, pausedAt: online.JumpPaused ? online.JumpSpeed : null, escortsPace: online.JumpEscortsPace,
            chain: online.ChainHop, online);
    }

    public static void DrawJumpStatus(UiContext ui, UiFont font, JumpStatus? j, Galaxy galaxy,
        double secondsLeft, bool hide, float y, double clearMetres = 0, double? pausedAt = null, bool escortsPace = false, (int, int)? chain = null, GameClient? online = null)
    {
        // The kilometre hint is appended before the hide test, so a hidden banner drops its hint
        // too.
        string? text = JumpStatusText(j, galaxy, secondsLeft, pausedAt, escortsPace, chain, online);
        // For example, 2350 m to go reads "2.4 km to clear space".
        if (text != null && clearMetres > 0)
            text += " " + Loc.F("{0:0.0} km to clear space (the dashed ring).", clearMetres / 1000);
        if (text == null || hide) return;
        // The card is the text width plus 16 px of scaled padding on each side, centred across the
        // screen at the given y, with 7 px above and below the line.
        float w = font.Measure(text) + 32f * ui.Scale;
        var box = new UiRect((ui.Width - w) / 2f, y, w, font.LineHeight + 14f * ui.Scale);
        ui.Draw.Rect(box, DrawList.WithAlpha(MapPalette.CardBack, 0.85f));
        // The border is at least 1 px and follows the scale rounded; it takes the route colour
        // while charging and the caution colour for any refusal.
        ui.Draw.Border(box, MathF.Max(1f, MathF.Round(ui.Scale)), j!.State == JumpState.Charging ? RouteColour : MapPalette.Caution);
        ui.Draw.Text(font, box.X + 16f * ui.Scale, box.Y + 7f * ui.Scale, text, Theme.Text);
    }

    // Names the paused speed in whole m/s.
    public static string? JumpStatusText(JumpStatus? j, Galaxy galaxy, double secondsLeft, double? pausedAt = null,
        bool escortsPace = false, (int, int)? chain = null, GameClient? online = null)
    {
        // The destination's player given name beats the generator's.
        string? destinationName = online?.PlaceName(j!.DestinationSystemId) ?? galaxy.Locate(j!.DestinationSystemId)?.Name ?? "?";
        string dest = destinationName;
        // The countdown never shows below zero, even when the charge has run past its end.
        double left = Math.Max(0, secondsLeft);
        // The arms are tried in order and the first match wins. A paused charge therefore always
        // shows the paused text, even on a chain or long jump. A chain hop past the first shows
        // fuel, while the first hop falls to the next arm and may add the escort note. For
        // example, Skipped 2, one escort riding, none left behind, 3.5 fuel and 4.21 s left read
        // "Long jump to X, skipping 2 systems (3.5 u fuel, 1 escort aboard): 4.2 s". States other
        // than charging, refused or cancelled give null.
        string? text = j!.State switch
        {
            JumpState.Charging when pausedAt is { } paused =>
                Loc.F("Calculating jump to {0}: paused. Ease off to {1:0} m/s ({2:0.0} s left).", dest, Math.Floor(paused), left),
            JumpState.Charging when j.Skipped == 0 && chain is ({ } n, { } of) && n > 1 =>
                Loc.F("Chain jump {0} of {1} to {2} ({3:0.#} u fuel): {4:0.0} s", n, of, dest, j.Fuel, left),
            JumpState.Charging when j.Skipped == 0 && chain is ({ } n, { } of) =>
                Loc.F("Chain jump {0} of {1} to {2}: {3:0.0} s", n, of, dest, left)
                + (escortsPace ? " " + Loc.T("(escorts set the pace)") : ""),
            JumpState.Charging when j.Skipped > 0 =>
                (j.Skipped == 1 ? Loc.F("Long jump to {0}, skipping {1} system ({2:0.#} u fuel", dest, j.Skipped, j.Fuel)
                    : Loc.F("Long jump to {0}, skipping {1} systems ({2:0.#} u fuel", dest, j.Skipped, j.Fuel))
                + (j.Riding.Length > 0 ? ", " + (j.Riding.Length == 1 ? Loc.F("{0} escort aboard", j.Riding.Length) : Loc.F("{0} escorts aboard", j.Riding.Length)) : "")
                + (j.LeftBehind.Length > 0 ? ", " + Loc.F("{0} left behind", j.LeftBehind.Length) : "") + "): " + Loc.F("{0:0.0} s", Math.Max(0, secondsLeft)),
            JumpState.Charging when escortsPace =>
                Loc.F("Calculating jump to {0}: {1:0.0} s (escorts set the pace)", dest, left),
            JumpState.Charging =>
                Loc.F("Calculating jump to {0}: {1:0.0} s", dest, left),
            JumpState.Refused or JumpState.Cancelled => j.Refusal switch
            {
                JumpRefusal.NotClear => Loc.T("Too close to the star, a body or a black hole to jump. Fly clear first."),
                JumpRefusal.Docked => Loc.T("Launch before jumping."),
                JumpRefusal.Disabled => Loc.T("The jump drive is down."),
                JumpRefusal.Emp => Loc.T("An EMP knocked the jump drive offline. It comes back when the effect ends."),
                JumpRefusal.Interdicted => Loc.T("Interdicted: a field or a tractor lock holds the jump charge. Break away or wait it out."),
                JumpRefusal.Surging => Loc.T("The Surge Drive is running. Jump once the surge is spent."),
                JumpRefusal.NoLane => Loc.F("No lane to {0}.", dest),
                JumpRefusal.UnknownSystem => Loc.F("{0} is not on your charts.", dest),
                JumpRefusal.ByPilot => Loc.T("Jump cancelled."),
                JumpRefusal.NoFuel => Loc.T("Not enough fuel to jump. Buy fuel at a station (Services); core stations top you up to one jump."),
                JumpRefusal.NoLongJump => Loc.T("A long jump needs a long-jump drive and Route Planning 3 (5 to skip two systems)."),
                JumpRefusal.Unsurveyed => Loc.F("A long jump only reaches a system you have visited yourself; {0} is not one.", dest),
                JumpRefusal.EscortsLeftBehind => j.Skipped == 0
                    ? (j.LeftBehind.Length == 1 ? Loc.F("{0} escort cannot ride aboard for the chain hop", j.LeftBehind.Length) : Loc.F("{0} escorts cannot ride aboard for the chain hop", j.LeftBehind.Length))
                        + Loc.F(" ({0:0.#} u fuel). Jump again to go: they follow by ordinary jumps.", j.Fuel)
                    : (j.LeftBehind.Length == 1 ? Loc.F("{0} escort can neither make the jump nor fit aboard", j.LeftBehind.Length) : Loc.F("{0} escorts can neither make the jump nor fit aboard", j.LeftBehind.Length))
                        + Loc.F(" ({0:0.#} u fuel, {1} skipped). Long jump again to go: they follow by ordinary jumps.", j.Fuel, j.Skipped),
                _ => Loc.T("Jump refused."),
            },
            _ => null,
        };
        // Null means no banner, which the drawing overload treats as nothing to draw.
        return text;
    }

    /// <summary>
    /// Classes without their own word fall back to the class letter, so G reads "G-class".
    /// </summary>
    private static string StarName(StarClass c) => c switch
    {
        StarClass.BrownDwarf => Loc.T("Brown dwarf"),
        StarClass.WhiteDwarf => Loc.T("White dwarf"),
        StarClass.NeutronStar => Loc.T("Neutron"),
        StarClass.BlackHole => Loc.T("Black hole"),
        StarClass.Starless => Loc.T("No"),
        StarClass.Giant => Loc.T("Giant"),
        _ => Loc.F("{0}-class", c),
    };

    // The colour of each star class at a glance: hot stars blue-white, cool
    // ones red.
    private static uint StarColour(StarClass c) => c switch
    {
        StarClass.O or StarClass.B => Theme.Rgba(160, 190, 255),   // blue
        StarClass.A => Theme.Rgba(214, 226, 255),                  // blue-white
        StarClass.F => Theme.Rgba(248, 246, 236),                  // white
        StarClass.G => Theme.Rgba(255, 236, 170),                  // yellow (sun-like)
        StarClass.K => Theme.Rgba(255, 196, 120),                  // orange
        StarClass.M => Theme.Rgba(255, 140, 96),                   // red
        StarClass.BrownDwarf => Theme.Rgba(170, 100, 80),
        StarClass.WhiteDwarf => Theme.Rgba(230, 240, 255),         // hot, tiny
        _ => Theme.Rgba(200, 200, 210),
    };

    /// <summary>Offline only: a system's danger reading, keyed by system id.
    /// Online the client's own reading is used instead.</summary>
    public Func<uint, DangerReading>? OfflineDanger { get; set; }

    /// <summary>How a danger level reads: hostile in the hostile colour, any
    /// other trouble as amber, safe as a cool blue, anything else plain.</summary>
    public static uint DangerColour(Danger danger) => danger switch
    {
        Danger.Hostile => Theme.Hostile,
        Danger.Dangerous => Theme.Swap(Theme.Rgba(246, 170, 46), Theme.Rgba(240, 228, 66)),
        Danger.Safe => Theme.Swap(Theme.Rgba(132, 202, 255), Theme.Rgba(86, 180, 233)),
        _ => Theme.Rgba(226, 229, 236),
    };

    /// <summary>
    /// Every level not listed, Caution included, reads "Neutral", which is why the legend labels
    /// its Caution row "Neutral".
    /// </summary>
    public static string ShortWord(Danger danger) => danger switch
    {
        Danger.Hostile => Loc.T("Hostile"),
        Danger.Dangerous => Loc.T("Dangerous"),
        Danger.Safe => Loc.T("Safe"),
        _ => Loc.T("Neutral"),
    };

    // Online the client's reading for the pilot's own standing; offline the
    // given source, else a neutral pilot's reading from the galaxy alone.
    private static Func<uint, DangerReading> DangerSource(GameClient? online, Galaxy galaxy, Func<uint, DangerReading>? offline)
    {
        // Online, the client's own reading is used and any offline source is ignored.
        if (online != null)
        {
            // The standing is read once, when the source is built, and every later lookup through
            // the returned function reuses it.
            PilotStanding who = online.DangerStanding();
            return id => online.DangerOf(id, who);
        }
        // With neither a client nor an offline source, the reading is for a neutral pilot, using
        // the book at that system and no hazards.
        return offline ?? (id => MapDanger.DangerTo(PilotStanding.Neutral, galaxy, id,
            MapDanger.BookAt(galaxy, id), DangerHazards.None));
    }

    /// <summary>Mutes and dims a star colour.</summary>
    public static uint DimStar(uint rgba)
    {
        // The packing puts red in the low byte, then green, then blue, with alpha in the top byte;
        // alpha passes through unchanged.
        float r = (float)(rgba & 0xFFu);
        float g = (float)((rgba >> 8) & 0xFFu);
        float b = (float)((rgba >> 16) & 0xFFu);
        byte a = (byte)(rgba >> 24);
        // A weighted grey, with green counting most and blue least.
        float grey = (0.30f * r) + (0.59f * g) + (0.11f * b);
        byte Mix(float c)
        {
            // Each channel keeps a quarter of its distance from grey and is then dimmed to 62%.
            // Pure red (255, 0, 0) has grey 76.5, so red becomes 121.1 × 0.62 ≈ 75 and green and
            // blue 57.4 × 0.62 ≈ 35.
            float muted = grey + ((c - grey) * 0.25f);
            float dimmed = muted * 0.62f;
            return (byte)Math.Clamp(dimmed, 0f, 255f);
        }
        return Theme.Rgba(Mix(r), Mix(g), Mix(b), a);
    }

    /// <summary>One system's danger mark on a map: safe a double ring,
    /// danger a dashed ring, hostile a thick ring with four spikes, anything
    /// else a faint ring, each in its own colour.</summary>
    public static void DangerRing(DrawList d, Vector2 c, float radius, float s, Danger danger)
    {
        // The same colour as the legend and the reading lines, so a ring matches its words.
        uint colour = DangerColour(danger);
        if (danger == Danger.Safe)
        {
            // Safe gets a solid ring plus a thinner ring 3.4 scaled px outside it.
            d.Ring(c, radius, 2.6f * s, colour);
            d.Ring(c, radius + 3.4f * s, 1.1f * s, colour);
        }
        else if (danger == Danger.Dangerous)
        {
            // Dashed: eight arc dashes around the ring.
            for (int i = 0; i < 8; i++)
            {
                // Dashes start a quarter turn back from angle zero and are spaced an eighth of a
                // turn apart. Each spans 0.483 rad of the 0.785 rad step, so about 62% is dash and
                // the rest gap.
                float a = i * (MathF.PI / 4) - MathF.PI / 2;
                d.ArcBetween(c, radius, a, a + 0.48332196f, 2.6f * s, colour);
            }
        }
        else if (danger == Danger.Hostile)
        {
            // Hostile uses the thickest ring, 3.2 scaled px against 2.6 for the others.
            d.Ring(c, radius, 3.2f * s, colour);
            for (int i = 0; i < 4; i++)
            {
                // The four spikes sit on the diagonals, starting an eighth of a turn in. Each runs
                // from 1.2 to 4.2 scaled px outside the radius, so it is 3 px long and clear of
                // the ring.
                float a = i * MathF.PI / 2 + MathF.PI / 4;
                Vector2 iv = new(MathF.Cos(a), MathF.Sin(a));
                d.Line(c + (iv * (radius + 1.2f * s)), c + (iv * (radius + 4.2f * s)), 1.8f * s, colour);
            }
        }
        else
        {
            // Anything else is only a faint ring.
            d.Ring(c, radius, 2.6f * s, DrawList.WithAlpha(colour, 0.92f));
        }
    }

    /// <summary>The lower-left key pairing the map's system rings with their
    /// meaning; returns its top edge.</summary>
    private static float DrawDangerLegend(UiContext ui, UiFont small, float x, float bottom)
    {
        float s = ui.Scale;
        // The two arrays pair by index, so they must keep the same order and length; the Caution
        // row is the one labelled "Neutral".
        Danger[] danger = [Danger.Hostile, Danger.Dangerous, Danger.Caution, Danger.Safe];
        string[] names = [Loc.T("Hostile: attacks you, refuses docking"),
            Loc.T("Dangerous: pirates or hazards"), Loc.T("Neutral"),
            Loc.T("Safe or protected")];
        string title = Loc.T("DANGER TO YOU");
        float w = small.Measure(title) + 16f * s;
        // The width fits the title with 16 px spare and each label with 40 px, leaving room for
        // the key mark at 18 px and the text at 32 px.
        foreach (string n in names) w = Math.Max(w, small.Measure(n) + 40f * s);
        float lh = small.LineHeight + 4f * s;
        // The card grows upward from the given bottom: a title row, one row per level, and 8 px
        // padding. With a 20 px row at scale 1 that is 5 × 20 + 8 = 108 px.
        var box = new UiRect(x, bottom - ((danger.Length + 1) * lh) - 8f * s, w, ((danger.Length + 1) * lh) + 8f * s);
        ui.Panel(box);
        ui.Draw.Text(small, box.X + 8f * s, box.Y + 4f * s, title, Theme.TextDim);
        for (int i = 0; i < danger.Length; i++)
        {
            // Row i + 1 leaves the first row for the title.
            float row = box.Y + 4f * s + ((i + 1) * lh);
            var at = new Vector2(box.X + 18f * s, row + (small.LineHeight / 2f));
            // Key dot and ring over the card.
            ui.Draw.Circle(at, 2.4f * s, DimStar(Theme.Rgba(255, 170, 110)));
            DangerRing(ui.Draw, at, 6f * s, s, danger[i]);
            ui.Draw.Text(small, box.X + 32f * s, row, names[i], Theme.Text);
        }

        // Returning the top edge lets the caller stack more above the legend.
        return box.Y;
    }

    // "the X", unless the name already starts with "the".
    private static string The(string name) => name.StartsWith("the ", StringComparison.OrdinalIgnoreCase) ? name : "the " + name;

    // The faction's own word for a standing level.
    private static string LevelWord(string book, StandingLevel level) => Loc.T(Factions.LevelWordFor(book, level));

    /// <summary>
    /// Barred and anything lower read "attack on sight"; every level above Known reads "safe to
    /// dock".
    /// </summary>
    private static string Gloss(StandingLevel level) => level switch
    {
        <= StandingLevel.Barred => Loc.T("attack on sight"),
        StandingLevel.Unwelcome => Loc.T("docking refused"),
        StandingLevel.Listed => Loc.T("no work for you"),
        StandingLevel.Known => Loc.T("neutral"),
        _ => Loc.T("safe to dock"),
    };

    /// <summary>A system's danger reading in words, each line with its
    /// colour; the first line gives security and the overall level, with the
    /// frontier band when there is one.</summary>
    public static List<(string Text, uint Colour)> DangerLines(DangerReading r, int band = 0)
    {
        bool Has(DangerReason why) => r.Reasons.Contains(why);
        // Security is clamped to 0..1 for display, whatever range the reading carries.
        double security = Math.Clamp(r.Security, 0, 1);
        // A band of 0 or less gives no frontier note; 1 takes the singular and more the plural, so
        // band 3 reads "frontier, 3 jumps out".
        string line0 = band <= 0
            ? Loc.F("Security {0:0.00}  ·  {1}", security, ShortWord(r.Level))
            : band == 1
                ? Loc.F("Security {0:0.00}  ·  frontier, {1} jump out  ·  {2}", security, band, ShortWord(r.Level))
                : Loc.F("Security {0:0.00}  ·  frontier, {1} jumps out  ·  {2}", security, band, ShortWord(r.Level));
        var lines = new List<(string, uint)> { (line0, DangerColour(r.Level)) };
        // A colonial system is one whose holder is also its pirate faction. The holder block is
        // then skipped, and the pirate line names "X space" and is marked dangerous.
        bool colonial = r.Book != null && r.Book == r.PirateBook;
        // If a holder exists but no tier is known, no holder line is written at all, not even
        // "Held by nobody".
        if (r.Book != null && r.Tier is { } t && !colonial)
        {
            string name = GameClient.FactionName(r.Book);
            // Wanted wins over Barred, so at most one hostile holder line appears.
            if (Has(DangerReason.HolderWanted)) lines.Add((Loc.F("Hostile to you: Wanted by {0}", name), Theme.Hostile));
            else if (Has(DangerReason.HolderBarred)) lines.Add((Loc.F("Hostile to you: Barred by {0} (docking refused)", name), Theme.Hostile));
            // At Unwelcome or below the gloss is left off. The colour is safe from Trusted up,
            // hostile at Unwelcome or below, dangerous at Listed, and plain text between Listed
            // and Trusted.
            lines.Add((t <= StandingLevel.Unwelcome
                    ? Loc.F("Held by {0}  ·  they see you as {1}", The(name), LevelWord(r.Book, t))
                    : Loc.F("Held by {0}  ·  they see you as {1} ({2})", The(name), LevelWord(r.Book, t), Gloss(t)),
                t >= StandingLevel.Trusted ? DangerColour(Danger.Safe) : t <= StandingLevel.Listed ? DangerColour(t <= StandingLevel.Unwelcome ? Danger.Hostile : Danger.Dangerous) : Theme.Text));
            if (Has(DangerReason.HolderWarned)) lines.Add((Loc.T("Protected core: its police look after you"), DangerColour(Danger.Safe)));
            if (Has(DangerReason.AtWarWithYours)) lines.Add((Loc.F("{0} are at war with a faction you belong to", The(name)), DangerColour(Danger.Dangerous)));
        }
        else if (r.Book == null)
            lines.Add((Loc.T("Held by nobody"), Theme.TextDim));
        // Exactly one pirate line is written, checked as Wanted, then friendly, then protected,
        // then the default. The default is dangerous when colonial or low security and caution
        // otherwise.
        if (r.PirateBook != null)
        {
            string raiders = GameClient.FactionName(r.PirateBook);
            string prowl = colonial ? Loc.F("{0} space", raiders) : Loc.F("{0} prowl here", raiders);
            if (Has(DangerReason.WantedByPirates)) lines.Add((Loc.F("Hostile to you: Wanted by {0}", The(raiders)), Theme.Hostile));
            else if (Has(DangerReason.PiratesFriendly)) lines.Add((prowl + "  ·  " + Loc.T("pirates ignore you"), DangerColour(Danger.Safe)));
            else if (Has(DangerReason.PiratesWardTravel)) lines.Add((prowl + "  ·  " + Loc.T("your protection holds"), DangerColour(Danger.Safe)));
            else lines.Add((prowl + "  ·  " + Loc.T("pirates attack you unless protected"), DangerColour(colonial || Has(DangerReason.LowSecurity) ? Danger.Dangerous : Danger.Caution)));
        }
        // These reasons come after the faction lines, always in this fixed order.
        if (Has(DangerReason.LowSecurity)) lines.Add((Loc.T("Low security: raiders hunt here"), DangerColour(Danger.Dangerous)));
        if (Has(DangerReason.BlackHole)) lines.Add((Loc.T("A black hole: deadly near the core"), DangerColour(Danger.Dangerous)));
        if (Has(DangerReason.Sovereign)) lines.Add((Loc.T("The Pale Sovereign's station: stay away"), Theme.Hostile));
        return lines;
    }

    public Func<uint, TerritoryOwner?>? OfflineTerritory { get; set; }

    internal static bool TerritorySynchronous { get; set; }
    public (int Width, int Height, int Systems, double Ms) TerritoryLast { get; private set; }
    public int TerritoryBuilds { get; private set; }

    // One system's owner for painting: a player's claim first, then a
    // civilisation, then the people's bloc over unheld or Independent space,
    // then the system's own holder.
    internal static TerritoryOwner? OwnerOf(Galaxy g, uint id, SystemTerritory? player, StrategicCivInfo? civ, string? peopleBook)
    {
        // A player claim counts only with a controller name or a realm. Its key and label prefer
        // the realm, then the tag, then the controller, with the tag shown in brackets. For
        // example, no realm and tag "ABC" give key "p:ABC" and label "[ABC]". Your own control
        // takes the fleet colour, then a non-zero flag, then the default territory colour.
        if (player is { } p && (p.ControllerName.Length > 0 || p.Realm.Length > 0))
            return new TerritoryOwner("p:" + (p.Realm.Length > 0 ? p.Realm : p.Tag.Length > 0 ? p.Tag : p.ControllerName),
                p.Realm.Length > 0 ? p.Realm : p.Tag.Length > 0 ? "[" + p.Tag + "]" : p.ControllerName,
                TerritoryField.FromTheme(p.YouControl ? FleetColour : p.Colour != 0 ? RealmColour(p.Colour) : TerritoryColour));
        // A civilisation whose name the holder ledger lists with a role other than Civ or
        // Unclaimed is painted as that holder. Otherwise it gets its own key and its name, falling
        // back to its species when the name is empty.
        if (civ != null)
        {
            if (Holders.Of(civ.Name) is { Role: not (HolderRole.Civ or HolderRole.Unclaimed) } pre)
                return HolderOwner(pre.Name, pre);
            return new TerritoryOwner(CivKeyPrefix + civ.CivId, civ.Name.Length > 0 ? civ.Name : civ.Species,
                TerritoryField.FromTheme(FlagColour(civ, 255)));
        }
        string holder = Holders.At(g, id);
        HolderInfo? info = Holders.Of(holder);
        // The people's bloc takes over only when its book differs from the holder's, the holder is
        // missing, Unclaimed or Independent, and the faction is found. Its colour is hashed from
        // its key, so it stays stable for each book.
        if (peopleBook != null && peopleBook != info?.Book
            && info?.Role is null or HolderRole.Unclaimed or HolderRole.Independent
            && Factions.Find(peopleBook) is { } people)
            return new TerritoryOwner("b:" + peopleBook, people.Name, TerritoryField.Hashed("b:" + peopleBook));
        // An empty holder or an Unclaimed one gives no owner.
        if (string.IsNullOrEmpty(holder) || info?.Role == HolderRole.Unclaimed)
            return default;
        return HolderOwner(holder, info);
    }

    // The map bounds of one people's own systems (resident or enclave
    // holders), or null when it holds none.
    internal static System.ValueTuple<double, double, double, double>? PeopleBox(GalaxyMapIndex index, string? origin)
    {
        // The sentinels are replaced by the first kept system; the any flag tells "none kept"
        // apart from a real box.
        double minX = double.MaxValue, minY = double.MaxValue;
        double maxX = double.MinValue, maxY = double.MinValue;
        bool any = false;
        for (int i = 0; i < index.Count; i++)
        {
            // With no player, civ or people data passed, only the galaxy's holder decides. A
            // system is kept when that holder is Major or Aligned and belongs to the given people;
            // a null origin matches holders with no people.
            if (OwnerOf(index.Galaxy, index.Ids[i], null, null, null) is not { } o
                || Holders.Of(o.Name) is not { Role: HolderRole.Major or HolderRole.Aligned } info
                || info.People != origin)
                continue;
            any = true;
            minX = Math.Min(minX, index.X[i]);
            maxX = Math.Max(maxX, index.X[i]);
            minY = Math.Min(minY, index.Y[i]);
            maxY = Math.Max(maxY, index.Y[i]);
        }
        // The tuple is ordered minX, minY, maxX, maxY, which differs from the order the variables
        // are declared in.
        return any ? (minX, minY, maxX, maxY) : null;
    }

    /// <summary>A player realm's colour from its rgb flag.</summary>
    public static uint RealmColour(uint rgb, byte alpha = 255) => FlagColour(TerritoryField.Condition(rgb, false), alpha);

    /// <summary>Each pirate people's own territory colour, by its faction book.</summary>
    internal static uint PirateRgb(string? book) => book switch
    {
        "tithers" => TerritoryField.Condition(0xD87A1Eu, false),
        "hush" => TerritoryField.Condition(0x9046D2u, false),
        "glints" => TerritoryField.Condition(0xE8BE28u, false),
        _ => TerritoryField.Condition(0xC8781Eu, false),
    };

    // One holder's colour by its role in the parsed ledger.
    private static TerritoryOwner HolderOwner(string holder, HolderInfo? info)
    {
        // The "h:" prefix keeps holder keys apart from the "p:" and "b:" keys in OwnerOf.
        string key = "h:" + holder;
        // Aligned holders are a variant of their people's Major colour, and PiratePower takes its
        // book's colour. A gang's first offset is hash % 5 × 15 − 30, one of −30, −15, 0, 15 or
        // 30, and its second is 0.12, 0.20 or 0.28 from hash / 7 % 3. A hash of 37 gives 0 and
        // 0.28. A null info, or any unlisted role, falls back to a colour hashed from the key.
        uint colour = (info?.Role) switch
        {
            HolderRole.Major => TerritoryField.Condition(
                TerritoryField.FromTheme(HolderColour(info.People ?? "")), true),
            HolderRole.Aligned => TerritoryField.Variant(
                TerritoryField.FromTheme(HolderColour(info.People ?? "")), 26f, 0.08f),
            HolderRole.PiratePower => PirateRgb(info.Book),
            // The pirate people's hue, varied per holder so neighbouring
            // havens tell apart.
            HolderRole.Gang => TerritoryField.Variant(
                PirateRgb(PiratePowers.OfOrigin(info.People)?.Book),
                (int)(GameArt.StableHash(holder) % 5 * 15 - 30),
                0.12f + GameArt.StableHash(holder) / 7 % 3 * 0.08f),
            HolderRole.Independent => IndependentRgb,
            _ => TerritoryField.Hashed(key),
        };
        return new TerritoryOwner(key, holder, colour);
    }
}
