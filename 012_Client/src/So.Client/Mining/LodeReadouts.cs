using System.Numerics;
using So.ClientCore;
using So.Contracts;
using So.Sim;
using So.Sim.Mining;
using So.Sim.Net;
using So.UI;

namespace So.Client.Mining;

/// <summary>The <c>lode</c> variant's guidance surfaces as they reach the
/// client: the tone lode rows share with the rock card, the rock card's lode
/// rows, the Crack lode button's label, and the map marks and labels the
/// pilot's skills decide. Nothing here decides what a skill level affords:
/// every gate is read off LodeSkills in the sim.</summary>
internal static class LodeReadouts
{
    /// <summary>Colour for a lode's rows and marks: a warm yellow.</summary>
    public static readonly uint LodeColour = Theme.Rgba(245, 196, 70, 255);

    /// <summary>Colour for the rows and marks of what is highlighted as worth mining:
    /// grade 55% and up. A lighter tone of the lode yellow rather than the UI's
    /// green <c>Theme.Good</c>, so a rich lode still reads as a lode.</summary>
    public static readonly uint RichColour = Theme.Rgba(255, 230, 140, 255);

    /// <summary>Colour for The Richest Five's marks: cyan, so they look clearly
    /// different from the lode marks at a glance.</summary>
    public static readonly uint RichestColour = Theme.Rgba(110, 220, 235, 255);

    /// <summary>Range the Richest Five are picked from.</summary>
    public const double RichestRange = 5000;

    /// <summary>How many rocks the Richest Five marks.</summary>
    public const int RichestCount = 5;

    /// <summary>The ore a pilot already knows a rock to hold: its pinged ore, or
    /// the lode's ore when the pilot's skills mark lode rocks.</summary>
    private static OreType? KnownOre(GameClient c, AsteroidView rock, LodeSite? lode, LodeSkills k) =>
        rock.OreKnown ? rock.Ore : (lode is not null && k.MarksLodeRocks ? lode.Ore : null);

    /// <summary>The rock card's own lines for the lode variant: the lode rock's
    /// grade, its mix, tier and core where the ore is known, the lode's stock,
    /// an active crack, the last refused crack and the return forecast when the
    /// rock is part of a lode, otherwise the field's stock and the ore odds,
    /// the stock of both swarms, and the belt rotation's suggestion, each as the
    /// pilot's skills allow. Null under None or when there is nothing to say.</summary>
    public static List<(string Text, uint Colour)>? CardLines(GameClient c, AsteroidView rock)
    {
        var k = c.LodeSkills;
        // Without any lode skill the card has no lode section at all.
        if (k == LodeSkills.None)
            return null;
        var lines = new List<(string Text, uint Colour)>();
        var lode = c.LodeOf(rock.Id);
        var known = KnownOre(c, rock, lode, k);
        if (known is { } ko)
        {
            // Grade is a fraction. Grade 0.62 reads "Mix: 62% ore, 38% matrix", and only a grade
            // of exactly 1 gives the single-ore line.
            var grade = Asteroid.GradeOf(rock.Id, ko);
            // Only when the ore comes from the lode mark rather than a ping.
            if (lode is not null && k.MarksLodeRocks && !rock.OreKnown)
                lines.Add((Loc.F("Lode rock: {0}, grade {1:0}%", Loc.Name(Ores.Name(ko)), grade * 100),
                    grade >= 0.55 && k.HighlightRich ? RichColour : LodeColour));
            if (k.OreMix)
                lines.Add((grade < 1
                        ? Loc.F("Mix: {0:0}% {1}, {2:0}% {3}",
                            grade * 100, Loc.Name(Ores.Name(ko)), (1 - grade) * 100, Loc.Name(Ores.Name(Ores.Matrix(ko))))
                        : Loc.F("Mix: 100% {0}", Loc.Name(Ores.Name(ko))), Theme.TextDim));
            // Any tier other than 1 or 2 reads as common. Only tier 2 and up takes the rich
            // colour.
            if (k.TonnesAndCore)
                lines.Add((Ores.Tier(ko) switch { 1 => Loc.T("Tier: uncommon (M1)"), 2 => Loc.T("Tier: rare (M2)"), _ => Loc.T("Tier: common (M0)") },
                    Ores.Tier(ko) >= 2 ? RichColour : Theme.TextDim));
            if (k.TonnesAndCore)
                lines.Add((LodeSkills.RicherCore(ko, grade) ? Loc.T("Richer at the core") : Loc.T("No richer core"), Theme.TextDim));
        }
        if (lode is not null)
        {
            // With no stock reported yet, the row falls back to the figures from when the lode was
            // found.
            var s = c.StockOf(lode.Field);
            if (k.LodeTonnage)
                lines.Add((s is not null
                    ? Loc.F("Lode: {0} rocks, {1:0} of {2:0} t left", s.Rocks, s.Tonnes, s.StartTonnes)
                    : Loc.F("Lode: {0} rocks, {1:0} t when found", lode.RockCount, lode.StartTonnes), Theme.TextDim));
            var crackLeft = c.CrackSecondsLeft(lode);
            if (crackLeft > 0)
                lines.Add((Loc.F("Cracked: +50% for {0}:{1:00}", crackLeft / 60, crackLeft % 60), LodeColour));
            // The last refusal, for this lode or any: the breaker says why, once the
            // skill lets the pilot act on it at all.
            if (c.CrackRefused is { } refusal && k.Cracking >= 1)
                lines.Add(((refusal.Reason switch
                {
                    ReasonCode.CrackNoCharge => Loc.T("No Cracking Charge in the hold"),
                    ReasonCode.CrackMiningLaserTooSmall => Loc.T("Cracking Charges need an m or larger mining laser"),
                    ReasonCode.CrackAlreadyCracked => Loc.T("This lode is already cracked"),
                    ReasonCode.CrackOutOfRange => Loc.T("Too far from the lode to set a charge"),
                    _ => Loc.T("The charge could not be set"),
                }), Theme.Warning));
            if (k.ReturnForecast)
                lines.Add((lode.Returns
                    ? Loc.F("If worked out: back after about {0} days", lode.ReturnDays)
                    : Loc.T("If worked out: this lode will not return"), Theme.TextDim));
        }
        else if (k.BeltStock && c.Galaxy.Find(c.SystemId) is { } sys)
        {
            // Outside a lode: how much of the field is left and whether it refills.
            var fields = AsteroidFieldSpec.SectorFields(sys);
            // Lode fields are left out here, since their stock is reported by the lode rows. The
            // StartTonnes > 0 pattern keeps the percentage from dividing by zero: 3000 of 12000 t
            // shows 25%, and a RefillSeconds of 600 shows 10 min.
            var field = SectorBeltFields.FieldOf(fields, rock.Position);
            if (c.StockOf(field) is { StartTonnes: > 0 } s && !s.Lode)
                lines.Add((s.RefillSeconds > 0
                    ? Loc.F("Field stock {0:0}%; a rock comes back {1:0} min after it breaks up", s.Tonnes / s.StartTonnes * 100, s.RefillSeconds / 60.0)
                    : Loc.F("Field stock {0:0}%; it does not refill", s.Tonnes / s.StartTonnes * 100), Theme.TextDim));
            // The ore odds for this system's belt.
            if (BeltOres.RowFor(sys) is { } row)
                lines.Add((Loc.F("Odds here: {0}", BeltOres.OddsText(row)), Theme.TextDim));
        }
        // Looked up again rather than reusing sys, because this section also runs for rocks inside
        // a lode.
        if (k.BothSwarms && c.Galaxy.Find(c.SystemId) is { } beltSys)
        {
            // Both swarms at once, where the pilot is in one: each's stock, so the
            // pilot can judge which belt to work.
            var swarms = AsteroidFieldSpec.SectorFields(beltSys);
            var mine = SectorBeltFields.FieldOf(swarms, rock.Position);
            // The bounds check keeps a FieldOf result outside the list from indexing it. The other
            // swarms are shown only when the pilot's own field is a trojan one.
            if (mine >= 0 && mine < swarms.Count && swarms[mine].Trojan)
                for (var i = 0; i < swarms.Count; i++)
                {
                    // The loop index doubles as the field number passed to StockOf, as FieldOf's
                    // result does above.
                    if (!swarms[i].Trojan) continue;
                    if (c.StockOf(i) is { StartTonnes: > 0 } s)
                        lines.Add((Loc.F(i == mine ? "This swarm: {0:0}% stock" : "Other swarm: {0:0}% stock",
                            s.Tonnes / s.StartTonnes * 100), Theme.TextDim));
                }
        }
        // Known may be null here, when the rock's ore is not known.
        if (k.BeltRotation >= 2 && c.BeltSuggestion(known) is { } suggestion)
            lines.Add((suggestion, Theme.TextDim));
        // Empty becomes null, so the card draws no lode section rather than an empty one.
        return lines.Count > 0 ? lines : null;
    }

    /// <summary>The card's button label when the rock is part of a lode and
    /// Cracking is set; null otherwise.</summary>
    public static string? CrackButton(GameClient c, AsteroidView rock) =>
        c.LodeSkills.Cracking >= 1 && c.LodeOf(rock.Id) is not null ? Loc.T("Crack lode") : null;

    /// <summary>Lode markers drawn over the sector's map, as the pilot's skills
    /// allow: a mark with its grade on every lode rock within detection range
    /// (or anywhere under Lode Cutting), a larger mark on the Richest Five known
    /// rocks within range, and a label over each lode site giving its ore, band
    /// and rock count, or whether a worked-out lode comes back.
    /// <c>toScreen</c> maps world metres to screen points.</summary>
    public static void Marks(GameClient c, Vec2 own,
        Func<Vec2, Vector2> toScreen, double pixelsPerMetre,
        List<(Vector2 Centre, float Radius, uint Colour, string? Text)> marks,
        List<(Vector2 At, string Text, uint Colour)> labels)
    {
        var k = c.LodeSkills;
        if (k == LodeSkills.None)
            return;
        // DetectionKm is in kilometres, and every distance here is in metres.
        var detect = c.OwnFit.DetectionKm * 1000;
        // Every remaining rock of a known lode, marked with its grade.
        if (k.MarksLodeRocks)
            foreach (var r in c.Asteroids)
            {
                if (r.Tonnes <= 0) continue;
                if (c.LodeOf(r.Id) is not { } lode) continue;
                // Without Lode Cutting, only rocks within detection range.
                if (k.LodeCutting < 1 && (r.Position - own).Length > detect) continue;
                var grade = Asteroid.GradeOf(r.Id, lode.Ore);
                var rich = k.HighlightRich && grade >= 0.55;
                marks.Add((toScreen(r.Position), (float)(r.Radius * pixelsPerMetre), rich ? RichColour : LodeColour,
                    $"{grade * 100:0}%"));
            }
        // The Richest Five: every rock within range whose ore is known, ranked by
        // tier first and then by value, using the known tonnage or the rock's share
        // of the field's start tonnage; the top five get a larger mark.
        if (k.RichestFive)
        {
            var scored = new List<(int Tier, double Value, AsteroidView Rock)>();
            foreach (var r in c.Asteroids)
            {
                if (r.Tonnes <= 0) continue;
                if ((r.Position - own).Length > RichestRange) continue;
                var lode = c.LodeOf(r.Id);
                if (KnownOre(c, r, lode, k) is not { } ore) continue;
                // An unsized rock is valued on an estimate: a share of 0.02 of a 50,000 t start
                // gives 1,000 t.
                var tonnes = r.SizeKnown ? r.Tonnes : r.Share * r.StartTonnes;
                scored.Add((Ores.Tier(ore), Lodes.Value(ore, tonnes, Asteroid.GradeOf(r.Id, ore)), r));
            }
            // Tier outranks value, so a small tier-2 rock beats a large tier-0 one. The Id
            // tie-break keeps equal scores picking the same rocks every frame.
            foreach (var (_, _, r) in scored.OrderByDescending(x => x.Tier).ThenByDescending(x => x.Value)
                         .ThenBy(x => x.Rock.Id).Take(RichestCount))
                marks.Add((toScreen(r.Position), (float)(r.Radius * pixelsPerMetre) + 6, RichestColour, null));
        }
        // Labels over the lode sites: within detection range, or anywhere in this
        // system once the pilot has worked a lode here under System Lodes.
        if (!k.LodeBands && !k.ReturnForecast && !k.SystemLodes)
            return;
        // Roaming lifts the detection-range limit for labels.
        var roaming = k.SystemLodes && c.WorkedLodeIn(c.SystemId);
        foreach (var site in c.Lodes)
        {
            var near = (site.Centre - own).Length <= detect;
            var stock = c.StockOf(site.Field);
            // Labels sit 40 points above the site so they clear its rock marks.
            var centre = toScreen(site.Centre) - new Vector2(0, 40);
            // A worked-out lode, with whether and when it comes back.
            if (stock?.Rocks == 0 && k.ReturnForecast && (near || roaming))
                labels.Add((centre,
                    site.Returns
                        ? Loc.F("{0} lode worked out: back in about {1} days", Loc.Name(Ores.Name(site.Ore)), site.ReturnDays)
                        : Loc.F("{0} lode worked out: it will not return", Loc.Name(Ores.Name(site.Ore))),
                    Theme.TextDim));
            else if ((k.LodeBands && near) || roaming)
                labels.Add((centre,
                    k.LodeBands
                        ? Loc.F("{0} lode, grade {1}, {2} rocks", Loc.Name(Ores.Name(site.Ore)), site.RichBand ? "50-70%" : "30-50%", site.RockCount)
                        : Loc.F("{0} lode", Loc.Name(Ores.Name(site.Ore))),
                    LodeColour));
        }
    }
}
