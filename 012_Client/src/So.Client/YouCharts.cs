/*
 * Builds the Charts tab's data from the game client's state in one call to From, which returns an
 * immutable snapshot for the panel to draw. The server's chart view supplies held charts, library
 * entries, offers, sale fees and the status flags. Known hidden sites and lanes, charted sectors
 * and throat readings come from the client's own records, so they are filled even when that view
 * is null. Chart sharing ranks decide which share, file and age details appear, and Hazard
 * charting rank 2 and up adds hazard edge counts.
 */
using So.ClientCore;
using So.Contracts;
using So.Sim.Skills;

namespace So.Client;

/// <summary>
/// The pure shape of the You panel's Charts tab: hidden sites and lanes you know about, the sectors
/// you have charted, the charts you hold, the library this world shares, the cartographer's offers,
/// the throat readings you hold, and the note from the last thing that happened.
/// </summary>
internal sealed record YouCharts
{
    public IReadOnlyList<YouChartSite> Sites { get; init; } = [];
    public IReadOnlyList<YouChartSector> Sectors { get; init; } = [];
    public IReadOnlyList<YouChartEntry> Held { get; init; } = [];
    public IReadOnlyList<YouChartEntry> Library { get; init; } = [];
    public IReadOnlyList<YouChartEntry> Offers { get; init; } = [];
    /// <summary>
    /// Each reading is its id, the exit line and the joined detail line.
    /// </summary>
    public IReadOnlyList<(Guid, string, string)> Readings { get; init; } = [];
    public string Network { get; init; } = "";
    public int Probes { get; init; }
    public bool MouthInReach { get; init; }
    public bool Police { get; init; }
    public int SalesLeft { get; init; }
    /// <summary>
    /// A copy fee of zero turns off the copy option on every site and sector row.
    /// </summary>
    public long CopyFee { get; init; }
    public string Note { get; init; } = "";
    /// <summary>
    /// False while the client has no chart view yet; the view-backed lists are then empty and the
    /// flags stay at their defaults.
    /// </summary>
    public bool Loaded { get; init; }

    /// <summary>The display name of a hidden site's kind.</summary>
    public static string KindName(HiddenKindCode k, Func<string, string> T) => k switch
    {
        HiddenKindCode.Shelter => T("Shelter"),
        HiddenKindCode.Buried => T("Buried wreck"),
        HiddenKindCode.UnderIce => T("People under the ice"),
        HiddenKindCode.Camp => T("Rogue camp"),
        HiddenKindCode.HiddenColony => T("Hidden colony"),
        HiddenKindCode.Vein => T("Rare vein"),
        HiddenKindCode.LatentLode => T("Latent lode"),
        HiddenKindCode.Corona => T("Corona site"),
        HiddenKindCode.DeepCloud => T("Deep-cloud site"),
        HiddenKindCode.Veiled => T("Veiled site"),
        HiddenKindCode.DarkBody => T("Dark body"),
        _ => T("Hidden site"),
    };

    /// <summary>Seconds → "2 d 5 h" / "4 h 10 min" / "17 min", for a throat's window.</summary>
    private static string Span(long seconds, Func<string, string> T)
    {
        // 190800 s is 2 days with 18000 s over, so the result is "2 d 5 h". The smaller unit is
        // truncated, not rounded.
        if (seconds >= 86400) return string.Format(T("{0} d {1} h"), seconds / 86400, seconds % 86400 / 3600);
        // 15000 s gives "4 h 10 min".
        if (seconds >= 3600) return string.Format(T("{0} h {1} min"), seconds / 3600, seconds % 3600 / 60);
        // Integer division truncates toward zero, so -120 s gives -2; Math.Max then clamps it to
        // "0 min".
        return string.Format(T("{0} min"), Math.Max(0L, seconds / 60));
    }

    /// <summary>The sentence for one chart notice, in the reader's language.</summary>
    private static string NoticeText(ChartNotice n, Func<string, string> T) => n.Code switch
    {
        ChartNoticeCode.SharedWithYou => string.Format(T("{0} shared a site with you."), n.Name),
        ChartNoticeCode.Shared => string.Format(T("Shared with {0} of your party."), n.Count),
        ChartNoticeCode.Filed => T("Filed in the alliance chart library."),
        ChartNoticeCode.Withdrawn => T("Withdrawn from the library. Those who read it keep it."),
        ChartNoticeCode.Read => T("Read: the site is in your record."),
        ChartNoticeCode.Sold => string.Format(T("Sold to the {0} cartographer for {1:N0} cr."), n.Name, n.Credits),
        ChartNoticeCode.Bought => string.Format(T("Bought a chart from the {0} cartographer for {1:N0} cr."), n.Name, n.Credits),
        ChartNoticeCode.Copied => string.Format(T("Copied a chart for {0:N0} cr."), n.Credits),
        ChartNoticeCode.Reported => string.Format(T("Reported to {0} police for {1:N0} cr. A raid follows within days."), n.Name, n.Credits),
        ChartNoticeCode.ProbeLaunched => T("Probe launched into the mouth."),
        ChartNoticeCode.ProbeLost => T("The probe was crushed on exit."),
        ChartNoticeCode.ReadingWritten => T("Reading written as a chart."),
        ChartNoticeCode.ThroatShifted => T("The throat shifted before the probe arrived."),
        ChartNoticeCode.EdgesCharted => n.Count == 1
            ? T("A hazard edge charted. Your maps mark where it starts.")
            : string.Format(T("{0} hazard edges charted. Your maps mark where they start."), n.Count),
        ChartNoticeCode.Learned =>
            string.Format(T("Read: {0} is charted in your record, as someone else saw it."), n.Name),
        ChartNoticeCode.LaneFound => NoticeFeed.LaneText(n),
        ChartNoticeCode.SiteShifted => ThroatCard.ShiftText(n),
    _ => "",
    };

    /// <summary>
    /// Builds each section separately from the client and its chart view, and leaves all text to T
    /// for translation. Every section is capped or filtered here, so the panel gets bounded lists.
    /// </summary>
    public static YouCharts From(GameClient online, Func<string, string> T)
    {
        ChartView? view = online.Charts;
        SkillSet skills = online.Skills;
        // The rank gates stack. Rank 1 allows sharing with your party, rank 2 also allows filing
        // to the alliance library, and rank 3 also adds read ages.
        bool share = skills.LiveRank("survey.chart_sharing") >= 1;
        bool file = skills.LiveRank("survey.chart_sharing") >= 2;
        bool showAge = skills.LiveRank("survey.chart_sharing") >= 3;

        // The read note on a chart row once Chart sharing reaches rank 3: the time since the read.
        string Age(uint s) => showAge && s > 0 ? "  ·  " + string.Format(T("read {0} ago"), Span(s, T)) : "";

        // Keys the site sales by site id, leaving out lane and sector sales, which are matched in
        // their own lookups below. ToDictionary throws if two remaining sales share a site id. A
        // null view gives an empty map, so every fee falls back to 0.
        Dictionary<uint, ChartSaleInfo> sales = view?.Sales
            .Where(x => x.Chart != ChartKindCode.Lane && x.Chart != ChartKindCode.Sector)
            .ToDictionary(x => x.SiteId) ?? [];

        // Takes at most 48 sites, ordered by system and then site id, and appends at most 24
        // lanes. A camp that is abandoned or cleared is shown as empty. A row can be shared only
        // at rank 1 while in a party, and filed only at rank 2 while in an alliance.
        YouChartSite[] sites = online.HiddenSites.Values
            .OrderBy(s => s.SystemId).ThenBy(s => s.SiteId).Take(48)
            .Select(s => new YouChartSite(s.SiteId,
                s.Kind == HiddenKindCode.Camp && s.Camp is CampStateCode.Abandoned or CampStateCode.Cleared ? T("Rogue camp (empty)") : KindName(s.Kind, T), online.SystemName(s.SystemId),
                GameClient.LearnedLine(s.Learned),
                view != null && view.CopyFee > 0, share && (view?.InParty ?? false), file && (view?.InAlliance ?? false),
                sales.GetValueOrDefault(s.SiteId)?.Fee ?? 0L, sales.GetValueOrDefault(s.SiteId)?.ReportFee ?? 0L))
            .Concat(online.HiddenLanes.Take(24).Select(l =>
            {
                // Lane rows carry site id 0 and a report fee of 0, and they keep the lane's system
                // pair. The sale match is directional: a sale recorded from B to A does not price
                // a lane held as A to B.
                return new YouChartSite(0, T("Hidden lane"), string.Format(T("{0} to {1}"),
                    online.SystemName(l.Item1), online.SystemName(l.Item2)), T("a lane no public chart shows"),
                    view != null && view.CopyFee > 0, share && (view?.InParty ?? false), file && (view?.InAlliance ?? false),
                    view?.Sales.FirstOrDefault(x => x.Chart == ChartKindCode.Lane && x.SystemId == l.Item1 && x.OtherSystemId == l.Item2)?.Fee ?? 0L,
                    0L, l);
            }))
            .ToArray();

        // Gives the singular text at exactly 1 and the bare "worlds and phenomena" at 0. Every
        // other count, including a negative one, takes the plural form.
        static string EdgeNote(Func<string, string> T, int n) => n switch
        {
            1 => T("worlds, phenomena and 1 hazard edge"),
            0 => T("worlds and phenomena"),
            _ => string.Format(T("worlds, phenomena and {0} hazard edges"), n),
        };

        // The title and note depend on the chart kind, checked in this order: sector, lane,
        // throat, then site. A sealed lane or site hides its endpoints or kind until it is read. A
        // throat reading with no seconds left reads "expired". Held rows never carry the mine flag
        // or a price.
        YouChartEntry[] held = (view?.Held ?? []).Select(h =>
            new YouChartEntry(h.EntryId, h.Chart == ChartKindCode.Sector ? string.Format(T("Sector chart: {0}"), online.SystemName(h.SystemId))
                : h.Chart == ChartKindCode.Lane ? (h.Sealed ? T("Lane chart (sealed)") : string.Format(T("Lane chart: {0} to {1}"), online.SystemName(h.SystemId), online.SystemName(h.OtherSystemId)))
                : h.Throat ? T("Throat reading")
                : (h.Sealed ? T("Site chart (sealed)") : string.Format(T("Site chart: {0}"), KindName(h.Kind, T))),
                h.Chart == ChartKindCode.Sector ? EdgeNote(T, h.Edges)
                : h.Chart == ChartKindCode.Lane ? (h.Sealed ? T("read it to learn where the lane runs") : T("a lane you know"))
                : h.Throat ? (h.SecondsLeft > 0 ? string.Format(T("{0} left"), Span(h.SecondsLeft, T)) : T("expired"))
                : (h.Sealed ? T("read it to learn what it marks") : T("a site you know")), false, 0L)).ToArray();

        // Library rows keep the filer's mine flag and have no price. The read age is appended only
        // at rank 3 and only when the age is above zero.
        YouChartEntry[] library = (view?.Library ?? []).Select(e =>
            new YouChartEntry(e.EntryId, e.Chart == ChartKindCode.Lane ? T("Lane chart") : string.Format(T("{0} chart"), KindName(e.Kind, T)),
                string.Format(T("filed by {0}"), e.Filer) + Age(e.AgeSeconds), e.Mine, 0L)).ToArray();

        // Offers carry the cartographer's price. Lane and site offers say they are sealed, while
        // sector offers show the edge note.
        YouChartEntry[] offers = (view?.Offers ?? []).Select(e => e.Chart switch
        {
            ChartKindCode.Sector => new YouChartEntry(e.EntryId, string.Format(T("Sector chart: {0}"), online.SystemName(e.SystemId)), EdgeNote(T, e.Edges) + Age(e.AgeSeconds), false, e.Price),
            ChartKindCode.Lane => new YouChartEntry(e.EntryId, T("Lane chart"), T("sealed: a hidden lane on this arm, read it to learn where") + Age(e.AgeSeconds), false, e.Price),
             _ => new YouChartEntry(e.EntryId, string.Format(T("{0} chart"), KindName(e.Kind, T)), T("sealed: read it to learn where") + Age(e.AgeSeconds), false, e.Price),
            }).ToArray();

        // Hazard edges are counted only at Hazard charting rank 2 and above; below that, every
        // sector reads as "worlds and phenomena".
        bool edgeRank = skills.LiveRank("survey.hazard_charting") >= 2;
        // Keyed by system, so a sector with no sale entry gets a fee of 0 from GetValueOrDefault
        // below.
        Dictionary<uint, long> sectorFees = (view?.Sales ?? []).Where(x => x.Chart == ChartKindCode.Sector)
            .ToDictionary(x => x.SystemId, x => x.Fee);
        // Only local sector scans count here, not remote ones. They are ordered by ascending Age
        // and capped at 48.
        YouChartSector[] sectors = (from k in online.Scans where k.Key.Kind == ScanKindCode.Sector && !k.Value.Remote orderby k.Value.Age select k)
            .Take(48).Select(k =>
        {
            uint id = k.Key.Id;
            // Counts every hazard edge scan in this sector's system. This rescans all scan keys
            // once per sector row.
            int edges = edgeRank ? online.Scans.Keys.Count(x => x.Kind == ScanKindCode.HazardEdge && x.System == id) : 0;
            return new YouChartSector(id, online.SystemName(id), EdgeNote(T, edges), view != null && view.CopyFee > 0, sectorFees.GetValueOrDefault(id));
        }).ToArray();

        (Guid id, string exit, string note)[] readings = [.. online.ThroatReadings.Select(r =>
        {
            // The exit line tries three cases in order: a known exit system with coordinates
            // rounded to whole numbers, then a marked area when the radius is positive, then
            // unknown. The detail parts that come out empty are dropped before joining, so no
            // stray separators appear.
            return (r.ReadingId,
                r.ExitSystem != 0 ? string.Format(T("Exit: {0} at {1:0}, {2:0}"), online.SystemName(r.ExitSystem), r.ExitX, r.ExitY)
                : r.AreaRadius > 0 ? string.Format(T("Exit: somewhere in a marked area (danger T{0})"), r.Danger)
                : string.Format(T("Exit: unknown (danger T{0})"), r.Danger),
                string.Join("  ·  ", (new[]
                {
                    online.Galaxy.Plan != null ? ThroatCard.Range(r)
                    : string.Format(r.Exact ? T("collapses in {0}") : T("collapses in about {0}"), Span(Math.Max(0L, (r.ClosesTick - online.Tick) / Sim.SimConstants.SimulationTickHz), T)),
                    r.MassLimit > 0 ? string.Format(T("hulls over {0:0} t cannot pass"), r.MassLimit) : "",
                    r.Hazards.Length > 0 ? string.Format(T("hazards at the exit: {0}"), string.Join(", ", r.Hazards)) : "",
                    r.From.Length > 0 ? string.Format(T("from {0}"), r.From) : "",
                    r.Second ? T("second reading") : "",
                }).Where(x => x.Length > 0)));
        })];

        // Only the newest chart notice becomes the note; an empty notice list leaves it blank.
        YouCharts charts = new()
        {
            Sites = sites,
            Sectors = sectors,
            Held = held,
            Library = library,
            Offers = offers,
            Readings = readings,
            Network = view?.Network ?? "",
            Probes = view?.Probes ?? 0,
            MouthInReach = view?.MouthInReach ?? false,
            Police = view?.Police ?? false,
            SalesLeft = view?.SalesLeft ?? 0,
            CopyFee = view?.CopyFee ?? 0,
            Note = online.ChartNotices.Count > 0 ? NoticeText(online.ChartNotices[^1], T) : "",
            Loaded = view != null,
        };
        // The returned record is a snapshot. Later changes to the client need another call to
        // From.
        return charts;
    }
}
