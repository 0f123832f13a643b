using System;

namespace So.Sim.Survey;

/// <summary>The four shareable chart items (§18.4.2 / §44.4.4).</summary>
public static class SiteCharts
{
    /// <summary>The Site chart item base name (§18.4.2).</summary>
    public const string SiteItem = "chart.site";

    /// <summary>The Throat chart item base name (§18.4.2).</summary>
    public const string ThroatItem = "chart.throat";

    /// <summary>The Sector chart item base name (§18.4.2).</summary>
    public const string SectorItem = "chart.sector";

    /// <summary>The Lane chart item base name (§18.4.2).</summary>
    public const string LaneItem = "chart.lane";

    /// <summary>Tonnes per authored hull unit (§19.3).</summary>
    public const double UnitTonnes = 0.01;

    /// <summary>The Department of Survey skill that gates the two survey charts (§18.4.2).</summary>
    public const string CartographyId = "survey.cartography";

    /// <summary>The skill that gates chart sharing and sale (§18.6).</summary>
    public const string ChartSharingId = "survey.chart_sharing";

    /// <summary>The Drone Interface Requirement skill that gates the throat probe and drone specialisation (§18.6).</summary>
    public const string DroneLinkId = "remote.drone_link";

    /// <summary>The skill that gates the anomaly charts (§18.6) — Cartography's child.</summary>
    public const string AnomalyId = "survey.anomaly";

    /// <summary>Chart sharing is rank 1 to copy (§18.4.2.4).</summary>
    public const int CopyRank = 1;

    /// <summary>Chart sharing is rank 1 for a direct share (§18.4.2.4).</summary>
    public const int ShareRank = 1;

    /// <summary>Chart sharing is rank 2 to file a stored chart to a player library (§18.4.2.4).</summary>
    public const int FileRank = 2;

    /// <summary>Chart sharing is rank 3 to sell or clear from the hall (§18.4.2.4).</summary>
    public const int SellRank = 3;

    /// <summary>Site/Lane first read: port hours per chart (§18.4.2.5).</summary>
    public const double SaleHours = 0.3;

    /// <summary>Later visits: 10% of the first read fee (§18.4.2.5).</summary>
    public const double LaterNetworkShare = 0.1;

    /// <summary>The 1.5-times cap on the first paid fee (§18.4.2.5).</summary>
    public const double CapShare = 1.5;

    /// <summary>The hall's price: 0.5 port hours per chart (§18.4.2.6).</summary>
    public const double PriceHours = 0.5;

    /// <summary>Copy: 0.05 port hours per reading (§18.4.2.6).</summary>
    public const double CopyHours = 0.05;

    /// <summary>Sale passes per day (§18.4.2.5).</summary>
    public const int SalesPerDay = 6;

    /// <summary>The shared, oldest-out library cap shared with Relic books (§13.8.3 B4 / C5).</summary>
    public const int LibraryCap = 48;

    /// <summary>Lane chart richness: one hit raises the candidates' pool score by this (§18.3.2 F2).</summary>
    public const double LaneRichness = 2.0;

    /// <summary>Lane chart price: three times the base chart price (§18.6).</summary>
    public const double LanePriceShare = 3.0;

    /// <summary>Lane chart copies per port market refresh (§18.6).</summary>
    public const int LaneCopiesPerWeek = 2;

    /// <summary>The refresh clock in seconds (§24.8).</summary>
    public const double WeekSeconds = 604_800;

    /// <summary>Lane charting: 0.1 hours per lane vet at a vetting port (§18.6).</summary>
    public const double ReportHours = 0.1;

    /// <summary>Raid interval floor in game-day hours (§18.6).</summary>
    public const int RaidMinHours = 24;

    /// <summary>Raid interval ceiling in game-day hours (§18.6).</summary>
    public const int RaidMaxHours = 72;

    /// <summary>The item a kind delivers (§18.4.2).</summary>
    public static string ItemOf(ChartKind kind)
    {
        // This is a linear scan over the four-entry table; a kind missing from it throws rather
        // than returning an empty name.
        foreach (var it in Items)
        {
            if (it.Kind == kind)
            {
                return it.Item;
            }
        }

        throw new System.ArgumentOutOfRangeException(nameof(kind), kind, "no chart item for this kind");
    }

    /// <summary>The cargo item name of a subject's chart (§18.4.2.1).</summary>
    public static string ItemId(ChartKind kind, System.Guid id)
        => ItemOf(kind) + "#" + id.ToString("N");

    /// <summary>Splits a cargo item name; false for anything that is not a chart item.</summary>
    public static bool TryItem(string item, out ChartKind kind, out System.Guid id)
    {
        // The outputs are set before any return, so a false result always leaves Site and the
        // empty Guid.
        kind = ChartKind.Site;
        id = System.Guid.Empty;
        // The split is at the first '#'. Any later '#' stays in the id part, which then fails to
        // parse.
        var split = item.IndexOf('#', System.StringComparison.Ordinal);
        if (split < 0)
        {
            return false;
        }

        var head = item.AsSpan(0, split);
        var matched = false;
        foreach (var it in Items)
        {
            // The base name must match exactly, case included.
            if (head.SequenceEqual(it.Item.AsSpan()))
            {
                kind = it.Kind;
                matched = true;
                break;
            }
        }

        // The "N" format (32 hex digits, no hyphens) matches what ItemId writes, so every ItemId
        // result parses back.
        return matched && System.Guid.TryParseExact(item.AsSpan(split + 1), "N", out id);
    }

    /// <summary>Whether this cargo item is one of the four chart items.</summary>
    public static bool IsChart(string item)
        => TryItem(item, out _, out _);

    /// <summary>The base item name, or null for a non-chart item.</summary>
    public static string? BaseOf(string item)
        => !TryItem(item, out var kind, out _) ? null : ItemOf(kind);

    /// <summary>Hidden-content kind richness for the sector chart (§18.3.2 F1).</summary>
    public static double Richness(HiddenKind kind) => kind switch
    {
        HiddenKind.HiddenPeople => 2.0,
        HiddenKind.HiddenColony => 2.0,
        HiddenKind.Corona => 2.0,
        HiddenKind.Veiled => 2.0,
        HiddenKind.DarkBody => 2.0,
        HiddenKind.Vein => 0.5,
        HiddenKind.LatentLode => 0.5,
        _ => 1.0,
    };

    /// <summary>
    /// The tier is clamped into the table, so out-of-range tiers take the first or last rate.
    /// </summary>
    private static double Nph(int tier)
        => Social.Rates.Nph[System.Math.Clamp(tier, 0, Social.Rates.Nph.Length - 1)];

    /// <summary>The first-visit read fee (§18.4.2.4 R1): 0.3 port hours, times richness.</summary>
    public static long FirstFee(int tier, HiddenKind kind) => FirstFee(tier, Richness(kind));

    /// <summary>The first-visit read fee at a given richness (Lane and Sector charts).</summary>
    public static long FirstFee(int tier, double richness)
        => (long)System.Math.Round(SaleHours * Nph(tier) * richness, System.MidpointRounding.AwayFromZero);

    /// <summary>What one visit pays toward a chart of this richness (§18.4.2.5 S1) — also the lane endpoint's (§18.6 T1).</summary>
    /// <remarks>0 once the cap binds.</remarks>
    public static long Pay(int tier, HiddenKind kind, long firstPaid, long paidSoFar)
        => Pay(tier, Richness(kind), firstPaid, paidSoFar);

    /// <summary>What one visit pays toward a chart of this richness (§18.4.2.5 S1) — also the lane endpoint's (§18.6 T1).</summary>
    public static long Pay(int tier, double richness, long firstPaid, long paidSoFar)
    {
        // The first visit pays the full fee; later visits pay 10% of it, rounded away from zero.
        // With a fee of 100, a later visit pays 10.
        var share = firstPaid <= 0 ? FirstFee(tier, richness) : (long)System.Math.Round(LaterNetworkShare * FirstFee(tier, richness), System.MidpointRounding.AwayFromZero);
        // Before any first payment there is no cap. Afterwards the total is held to 1.5 × the
        // first payment: with first 100 and 140 paid so far, 10 remains.
        var cap = firstPaid <= 0 ? long.MaxValue : (long)System.Math.Round(CapShare * firstPaid, System.MidpointRounding.AwayFromZero) - paidSoFar;
        // A negative remainder, once more than the cap has been paid, becomes 0 rather than a
        // negative pay.
        return System.Math.Max(0L, System.Math.Min(share, cap));
    }

    /// <summary>The hall's daily price for a Site chart (§18.4.2.5): 0.5 port hours times richness-by-kind.</summary>
    public static long Price(int portTier, HiddenKind kind) => Price(portTier, Richness(kind));

    /// <summary>The hall's daily price of a chart at a given richness (Sector, Lane).</summary>
    public static long Price(int portTier, double richness)
        => (long)System.Math.Round(PriceHours * Nph(portTier) * richness, System.MidpointRounding.AwayFromZero);

    /// <summary>The lane chart's daily price: three times the base chart price (§18.6).</summary>
    public static long LanePrice(int portTier)
        => (long)System.Math.Round(LanePriceShare * Price(portTier, 1.0), System.MidpointRounding.AwayFromZero);

    /// <summary>A reader's copy fee (§18.4.2.5 S3): 0.05 port hours, at the sale station's tier.</summary>
    public static long CopyFee(int portTier)
        => (long)System.Math.Round(CopyHours * Nph(portTier), System.MidpointRounding.AwayFromZero);

    /// <summary>A vet's charting fee (§18.6): 0.1 port hours, at the vetting station's tier.</summary>
    public static long ReportFee(int tier)
        => (long)System.Math.Round(ReportHours * Nph(tier), System.MidpointRounding.AwayFromZero);

    /// <summary>Each chart kind with its item base name.</summary>
    public static readonly System.Collections.Generic.IReadOnlyList<(ChartKind Kind, string Item)> Items =
    [
        (ChartKind.Site, SiteItem),
        (ChartKind.Throat, ThroatItem),
        (ChartKind.Sector, SectorItem),
        (ChartKind.Lane, LaneItem),
    ];
}
