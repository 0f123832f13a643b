using So.ClientCore;
using So.Contracts;
using So.UI;

namespace So.Client;

/// <summary>
/// Turns the client's notice channels into lines on the notice stack.
/// Each channel keeps a consumed count, so only newly arrived notices are
/// posted; a new client or a restarted count resets it.
/// </summary>
internal sealed class NoticeFeed
{
    private GameClient? _client;
    private int _fleet; // online.NoticeCount consumed: a COUNT
    private int _summaries = 0;
    private int _admin;
    private int _price; // online.PriceNoticesReceived consumed (a monotone count)
    private int _territory; // online.TerritoryNoticeCount consumed: a COUNT
    private int _law; // online.LawNotices consumed: a monotone total
    private int _pod; // online.PodNotices consumed: a monotone total
    private int _hazard; // online.HazardNotices consumed: a monotone total
    private int _later; // online.EncounterLaters consumed: a monotone total
    private int _intro; // online.IntroNotices consumed: a monotone total
    private int _readings; // online.SignalReadingCount consumed: a monotone total
    private int _fauna; // online.FaunaNotices consumed (monotone total)
    private int _sovereign; // online.SovereignNotices consumed (monotone total)
    private int _watch; // online.WatchAlerts consumed: a monotone total
    private int _hiddenFinds; // online.HiddenFinds consumed: a monotone total
    private int _shelter; // online.ShelterNoticeCount consumed: a monotone total
    private int _camp; // online.CampNoticeCount consumed: a monotone total
    private int _pocket; // online.PocketSignalCount consumed: a monotone total
    private int _lanes; // online.ChartNoticeCount consumed: a COUNT
    private int _origin;
    private int _results;
    private int _claims;
    private int _server;
    private AuctionNotice? _auction; // the newest auction notice already posted
    // One throttle for the hazard lines, so they can't flood the feed.
    private double _burnAt = double.NegativeInfinity;

    /// <summary>
    /// Call once per frame. Most channels compare a monotone total with what this feed has
    /// consumed. The fresh notices are the last (total - consumed) entries of the client's list, so
    /// each loop starts at Count - fresh. With 5 held, a total of 12 and 9 consumed, entries 2..4
    /// are posted. When more arrived than the list still holds, the start clamps to 0 and the
    /// trimmed ones are never shown. A total below the consumed count means the client restarted
    /// it. When the totals are equal the start equals Count and nothing posts.
    /// </summary>
    public void Pump(GameClient online, NoticeStack stack, double now)
    {
        // A different client object starts every count from zero, so whatever its lists already
        // hold is posted as new. The burn throttle is not reset.
        if (!ReferenceEquals(online, _client))
        {
            _client = online;
            _fleet = 0;
            _summaries = 0;
            _admin = 0;
            _price = 0;
            _territory = 0;
            _law = 0;
            _pod = 0;
            _hazard = 0;
            _later = 0;
            _intro = 0;
            _readings = 0;
            _fauna = 0;
            _sovereign = 0;
            _watch = 0;
            _hiddenFinds = 0;
            _shelter = 0;
            _camp = 0;
            _pocket = 0;
            _lanes = 0;
            _origin = 0;
            _results = 0;
            _claims = 0;
            _server = 0;
            _auction = null;
        }
        Fleet(online, stack, now);
        ServerNotices(online, stack, now);
        Discovery(online, stack, now);

        // A new logout summary is shown once, then cleared.
        if (online.Summaries != _summaries && online.Summary is { } sum)
        {
            // The count is consumed only when a summary is present. While Summary is null the
            // change is retried on the next frame.
            _summaries = online.Summaries;
            Recap(online, stack, sum, now);
            // Once cleared, a later count change with no new summary posts nothing.
            online.ClearSummary();
        }

        // Administrators see the moderation trail.
        if (_admin > online.AdminNotices.Count) _admin = 0; // dropped on reconnect
        // Here the list length itself is the count. Entries are posted by index, and a list
        // shorter than the consumed count restarts from its first entry.
        while (_admin < online.AdminNotices.Count)
        {
            stack.Post(NoticeLevel.Warning, AdminPanel.NoticeText(online.AdminNotices[_admin]), now);
            _admin++;
        }

        // Price notices: only those arrived since the last frame; any already
        // trimmed from the list are skipped, none is announced twice.
        if (online.PriceNoticesReceived < _price) _price = 0; // reconnected: counts restart
        for (int p = Math.Max(0, online.PriceNotices.Count - (online.PriceNoticesReceived - _price));
            p < online.PriceNotices.Count; p++)
            stack.Post(NoticeLevel.Info, TradePanel.NoticeText(online.PriceNotices[p]), now, NoticeSubject.Cargo);
        _price = online.PriceNoticesReceived;
        Territory(online, stack, now);
        Pocket(online, stack, now);
        Lanes(online, stack, now);
        // Only the newest law notice is posted. Several arriving between frames give one line, and
        // the rest are consumed unseen. The pod, hazard, encounter and intro channels below work
        // the same way.
        if (online.LawNotices != _law) { _law = online.LawNotices;
            if (online.LastLawNotice is { } law) stack.Post(LawLevel(law.Kind),
                GameClient.LawText(law), now, NoticeSubject.Court); }
        // The alien channels: pod notices and corridor hazards, newest only.
        if (online.PodNotices != _pod) { _pod = online.PodNotices;
            // Impounded pods file under Court, and every other pod notice files under Fleet.
            if (online.LastPodNotice is { } pod)
            { var pt = AlienComms.PodText(online, pod);
                stack.Post(pt.Level, pt.Text, now,
                    pod.Kind == PodNoticeCode.Impounded ? NoticeSubject.Court : NoticeSubject.Fleet); } }
        if (online.HazardNotices != _hazard) { _hazard = online.HazardNotices;
            if (online.LastHazardNotice is { } haz)
            { var ht = AlienComms.HazardText(online, haz);
                stack.Post(ht.Level, ht.Text, now); } }
        // The wild announcing itself: the dangerous ones as warnings.
        if (online.FaunaNotices < _fauna) _fauna = 0;
        var fauna = online.FaunaLog;
        for (int i = Math.Max(0, fauna.Count - (online.FaunaNotices - _fauna));
            i < fauna.Count; i++)
        {
            var (t, warn) = GameClient.FaunaLine(fauna[i]);
            stack.Post(warn ? NoticeLevel.Warning : NoticeLevel.Info, t, now);
        }
        _fauna = online.FaunaNotices;
        // The apex channel: the same way, empty lines skipped.
        if (online.SovereignNotices < _sovereign) _sovereign = 0;
        var sov = online.SovereignLog;
        for (int i = Math.Max(0, sov.Count - (online.SovereignNotices - _sovereign));
            i < sov.Count; i++)
        {
            var (v, warn) = GameClient.SovereignLine(sov[i]);
            // Lines that come back empty are consumed but not posted.
            if (v.Length > 0) stack.Post(warn ? NoticeLevel.Warning : NoticeLevel.Info, v, now);
        }
        _sovereign = online.SovereignNotices;
        // Signals: the newest answer from the system you're in, while flying.
        if (online.SignalReadingCount != _readings) { _readings = online.SignalReadingCount;
            // The count is consumed even when the reading is from another system or the ship is
            // not flying. Such a reading is dropped, not shown later.
            if (online.LastSignalReading is { } r && r.SystemId == online.SystemId && online.Flying)
                stack.Post(NoticeLevel.Good, AlienComms.ReadingText(online, r), now); }
        if (online.EncounterLaters != _later) { _later = online.EncounterLaters;
            if (online.LastEncounterLater is { } lat)
            { var lt = AlienComms.EncounterLaterText(lat);
                stack.Post(lt.Level, lt.Text, now, NoticeSubject.Mail); } }
        // The character's origin beat.
        if (online.IntroNotices != _intro) { _intro = online.IntroNotices;
            if (online.LastIntro is { } intro)
            { var it = AlienComms.IntroText(intro, online.Origin);
                stack.Post(it.Level, it.Text, now, NoticeSubject.Incident,
                    0, false, true, "intro"); } }
        // The origin story's ordinary beats; other kinds in that channel are
        // not shown here.
        if (online.OriginNotices != _origin) { _origin = online.OriginNotices;
            // Only BeatReceived and AwaitingReply with non-empty text are posted, and any other
            // kind still advances the count. Only BeatReceived carries the "story" tag.
            if (online.LastOriginNotice is { } note
                && note.Kind is OriginNoticeCode.BeatReceived
                    or OriginNoticeCode.AwaitingReply
                && note.Text.Length > 0)
                stack.Post(NoticeLevel.Info, note.Text, now, NoticeSubject.Incident,
                    note.SystemId, false, true, note.Kind == OriginNoticeCode.BeatReceived
                        ? "story" : null); }
        // The hauling contract's final word on each trip; a completed job
        // is spoken.
        if (online.JobResults != _results) { _results = online.JobResults;
            if (online.LastJobResult is { } jr)
            {
                var text = LogisticsPanel.JobResultText(jr).Text;
                if (jr.Outcome == JobStatusCode.Done)
                    stack.Post(NoticeLevel.Good, text, now,
                        NoticeSubject.Incident, 0, true);
                else
                    stack.Post(NoticeLevel.Info, text, now, NoticeSubject.Incident);
            }
        }
        if (_claims > online.ClaimsReceived) _claims = 0; // reconnect restart
        for (int i = Math.Max(0, online.Claims.Count - (online.ClaimsReceived - _claims));
            i < online.Claims.Count; i++)
        {
            var c = online.Claims[i];
            // Claims with FleetId 0 are skipped, as are those OwnedClaimText returns null for.
            // Both still count as consumed.
            if (c.FleetId == 0) continue;
            string? t = GameClient.OwnedClaimText(c);
            if (t is not null)
                stack.Post(c.Paid ? NoticeLevel.Good : NoticeLevel.Info,
                    t, now, NoticeSubject.Fleet);
        }
        _claims = online.ClaimsReceived;
        // Auction notices have no count. The newest entry is compared by reference, so a line
        // posts only when a new object is at the end. That gives at most one line per frame, and
        // older entries arriving with it are not shown.
        if (online.AuctionNotices.Count > 0 &&
            !ReferenceEquals(online.AuctionNotices[^1], _auction))
        {
            _auction = online.AuctionNotices[^1];
            stack.Post(NoticeLevel.Info, online.AuctionNoticeText(_auction),
                now, NoticeSubject.Cargo);
        }
    }

    /// <summary>
    /// The private gate's signal moods: hail, handshake begun, won, hack
    /// progress, and the loss.
    /// </summary>
    private void Pocket(GameClient online, NoticeStack stack, double now)
    {
        if (_pocket > online.PocketSignalCount) _pocket = 0; // reconnect restart
        var s = online.PocketSignals;
        for (int i = Math.Max(0, s.Count - (online.PocketSignalCount - _pocket));
            i < s.Count; i++)
        {
            var (text, level) = PocketText(s[i], online.SystemName);
            // Hack progress keeps ONE line per gate, updated in place, never
            // a burst.
            if (s[i].Kind == PocketSignalKind.HackProgress)
                stack.Incident($"pocket-hack:{s[i].GateId}", "warning", level,
                    _ => text, text, now, NoticeSubject.Territory,
                    s[i].SystemId);
            else
                stack.Post(level, text, now, NoticeSubject.Territory,
                    s[i].SystemId);
        }
        _pocket = online.PocketSignalCount;
    }

    /// <summary>
    /// Chart notices: newly found hidden lanes, and control shifts.
    /// </summary>
    private void Lanes(GameClient online, NoticeStack stack, double now)
    {
        // Unlike the other channels, a count that went backwards is treated as fully consumed.
        // Entries still held after a restart are not posted again.
        if (_lanes > online.ChartNoticeCount) _lanes = online.ChartNoticeCount;
        var l = online.ChartNotices;
        // Codes other than the two below are consumed without a line.
        for (int i = Math.Max(0, l.Count - (online.ChartNoticeCount - _lanes));
            i < l.Count; i++)
        {
            // A hidden lane is news; a control shift is a warning.
            if (l[i].Code == ChartNoticeCode.HazardLane)
                stack.Post(NoticeLevel.Info, LaneText(l[i]), now);
            else if (l[i].Code == ChartNoticeCode.ControlShifted)
                stack.Post(NoticeLevel.Warning, ThroatCard.ShiftText(l[i]),
                    now);
        }
        _lanes = online.ChartNoticeCount;
    }

    internal static string LaneText(ChartNotice n) => n.Count > 1
        ? Loc.F("New paths discovered. From {0}, {1} lanes no chart shows run out into the dark. Only you know they are there.", n.Name, n.Count)
        : Loc.F("New path discovered. From {0} a lane no chart shows runs out into the dark. Only you know it is there.", n.Name);

    internal static (string Text, NoticeLevel Level) PocketText(
        PocketSignal s, Func<uint, string> systemName)
    {
        // SystemId 0 gives an empty place name; only Lost has its own wording for that case.
        string at = s.SystemId != 0 ? systemName(s.SystemId) : "";
        // Seconds is shown in days, so 172800 reads as "2". Hack levels 3 and 2 have their own
        // wording, and any other level reads as just begun. Kinds not listed fall to the one-way
        // route line.
        return s.Kind switch
        {
            PocketSignalKind.Prompt => (Loc.F("A signal answers your gate in {0}. Connect to it? Open the gate card to answer.", at), NoticeLevel.Info),
            PocketSignalKind.Connecting => (Loc.F("Handshake begun at your gate in {0}: {1:0} days. Keep the gate standing until it ends.", at, s.Seconds / 86400.0), NoticeLevel.Good),
            PocketSignalKind.Connected => (Loc.F("The signal is yours. Your gate in {0} now opens a way no chart shows.", at), NoticeLevel.Info),
            PocketSignalKind.HackProgress => (s.Level switch
                {
                    3 => Loc.F("Someone is breaking your gate signal through a gate in {0}. Less than an hour left.", at),
                    2 => Loc.F("Someone is breaking your gate signal through a gate in {0}. Half done.", at),
                    _ => Loc.F("Someone has begun working at your gate signal's encryption through a gate in {0}.", at),
                }, NoticeLevel.Warning),
            PocketSignalKind.Lost => (at.Length > 0
                ? Loc.F("The signal slipped away from your gate in {0}.", at)
                : Loc.T("The signal is gone. Its gate has fallen, and it will not answer again."), NoticeLevel.Warning),
            _ => (Loc.F("A way out shows on your board: a one-way route to {0}. There is no coming back by it.", at), NoticeLevel.Warning),
        };
    }

    private void Discovery(GameClient online, NoticeStack stack, double now)
    {
        // Your grid's other sensors — one plain line each.
        if (_watch > online.WatchAlerts) _watch = 0; // reconnect restart
        for (int i = Math.Max(0, online.WatchLog.Count - (online.WatchAlerts - _watch));
            i < online.WatchLog.Count; i++)
            stack.Post(NoticeLevel.Info, Loc.F("Watch: {0}", online.WatchLog[i].Text), now);
        _watch = online.WatchAlerts;
        // Remote bases: shelters and camps.
        if (_shelter > online.ShelterNoticeCount) _shelter = 0;
        if (_camp > online.CampNoticeCount) _camp = 0;
        for (int i = Math.Max(0, online.ShelterNotices.Count - (online.ShelterNoticeCount - _shelter));
            i < online.ShelterNotices.Count; i++)
        {
            var n = online.ShelterNotices[i];
            switch (n.Code)
            {
                case ShelterNoticeCode.Burn:
                    // The shelter burn and the four camp burns share _burnAt. Across both lists at
                    // most one burn line shows in any five seconds. Skipped burns are consumed,
                    // not deferred. The first burn always posts, since now minus negative infinity
                    // is never under 5.
                    if (now - _burnAt < 5) continue;
                    _burnAt = now;
                    stack.Post(NoticeLevel.Warning, Loc.T("The world burns your hull outside the marked corridor. Stay in the lane."), now);
                    break;
                case ShelterNoticeCode.Lapsed:
                    stack.Post(NoticeLevel.Info, Loc.F("Your stash at a shelter lapsed after 60 days: {0:0.#} t lost.", n.Value), now);
                    break;
                case ShelterNoticeCode.Spied:
                    stack.Post(NoticeLevel.Info, n.Value > 1
                        ? Loc.F("Your holdfast picket logged {0:0} deep surveys by unknown ships.", n.Value)
                        : Loc.T("Your holdfast picket logged it: deep-surveyed by an unknown ship."), now);
                    break;
                case ShelterNoticeCode.Disturbed:
                    stack.Post(NoticeLevel.Good, Loc.T("Whatever lived in the shelter is gone."), now);
                    break;
            }
        }
        _shelter = online.ShelterNoticeCount;
        for (int i = Math.Max(0, online.CampNotices.Count - (online.CampNoticeCount - _camp));
            i < online.CampNotices.Count; i++)
        {
            var n = online.CampNotices[i];
            switch (n.Code)
            {
                case CampNoticeCode.CoronaBurn:
                case CampNoticeCode.StormBurn:
                case CampNoticeCode.VeilBurn:
                case CampNoticeCode.ColdBurn:
                    if (now - _burnAt < 5) break; // ONE line at most every
                    _burnAt = now;                // five seconds, never a volley
                    stack.Post(NoticeLevel.Warning, n.Code switch
                    {
                        CampNoticeCode.CoronaBurn => Loc.T("The corona is cooking your armour off. Finish or burn clear."),
                        CampNoticeCode.StormBurn => Loc.T("Lightning through the hull. The storm has found you."),
                        CampNoticeCode.VeilBurn => Loc.T("Something in the veil is eating your armour."),
                        _ => Loc.T("The cold is cracking your armour plate by plate."),
                    }, now);
                    break;
                case CampNoticeCode.LodeStruck:
                    stack.Post(NoticeLevel.Good, Loc.F("It gives way. {0:0.#} t bursts out where it lay. Gather it before the place gathers you.", n.Tonnes), now);
                    break;
                default:
                    // Cleared and RaidPaid are Good and every other code here is Info. Any code
                    // not named in the inner switch reads as the raid that found nothing.
                    stack.Post(n.Code is CampNoticeCode.Cleared or CampNoticeCode.RaidPaid ? NoticeLevel.Good : NoticeLevel.Info,
                        n.Code switch
                        {
                            CampNoticeCode.Cleared => Loc.F("The camp is broken. Its stash, {0:0.#} t, bursts across the pad. The caves are yours to land in.", n.Tonnes),
                            CampNoticeCode.Abandoned => Loc.T("Nobody here. Cold stoves, drag marks, the guns gone. The gang moved on."),
                            CampNoticeCode.RaidPaid => Loc.F("The police broke the place you reported. Bounty share: {0:N0} cr.", n.Credits),
                            _ => Loc.T("The police raid you reported found the camp already gone. No bounty."),
                        }, now);
                    break;
            }
        }
        _camp = online.CampNoticeCount;
        if (online.HiddenFinds != _hiddenFinds)
        {
            // Only LastHiddenFinds is read, however far the count moved since the last frame.
            _hiddenFinds = online.HiddenFinds;
            // At most three of the player's own finds per arrival; remote
            // ones are left out.
            foreach (var s in online.LastHiddenFinds.Where(s => !s.Remote).Take(3))
                stack.Post(NoticeLevel.Info, Loc.F("Deep survey: {0}", GameClient.HiddenLine(s)), now);
        }
    }

    private void Fleet(GameClient online, NoticeStack stack, double now)
    {
        if (_fleet > online.NoticeCount) _fleet = 0; // feed restart
        while (_fleet < online.NoticeCount)
        {
            // n counts back from the newest, and n = 1 is Notices[^1]. A notice already trimmed
            // from the list (n greater than Count) must still be consumed, or the loop would never
            // end. With a total of 10, 7 consumed and two held, n = 3 is skipped, then [^2] and
            // [^1] post.
            int n = online.NoticeCount - _fleet; _fleet++; // BEFORE the guard
            if (n <= online.Notices.Count)
                Report(online, stack, online.Notices[^n], now);
        }
    }

    internal static void Report(GameClient online, NoticeStack stack, FleetReport r, double now)
    {
        string text = online.ReportText(r);
        // Lost and Forced share one incident per system. Their tally keys "lost" and "away" feed
        // FightText, so two losses and one escape read as a single line with 2 lost and 1 got
        // away.
        if (r.Kind is FleetReportCode.Lost or FleetReportCode.Forced)
        {
            // Incident keyed on the system: fights there gather into one
            // counted line instead of a burst.
            var where = online.SystemName(r.SystemId);
            stack.Incident($"fleet-fight:{r.SystemId}",
                r.Kind == FleetReportCode.Lost ? "lost" : "away",
                r.Kind == FleetReportCode.Lost ? NoticeLevel.Warning : NoticeLevel.Info,
                t => FightText(where, t.GetValueOrDefault("lost"),
                    t.GetValueOrDefault("away")),
                text, now, NoticeSubject.Fleet, r.FleetId);
        }
        // A hold with a reason, and arrivals, stand as their own lines; the
        // rest join the progress counter.
        else if (r.Kind is FleetReportCode.Arrived or FleetReportCode.ArrivedHere
            || (r.Kind == FleetReportCode.Held && r.Reason != FleetWaitCode.None))
            stack.Post(NoticeLevel.Info, text, now, NoticeSubject.Fleet,
                r.FleetId);
        else stack.Post(NoticeLevel.Good, text, now, NoticeSubject.Fleet,
            r.FleetId, true);
    }

    /// <summary>
    /// lost and away are the incident's tallies. The singular wordings apply only when the other
    /// tally is zero.
    /// </summary>
    internal static string FightText(string @where, int lost, int away) => lost > 0
        ? away > 0
            ? Loc.F("Your ships attacked in {0}: {1} lost, {2} got away", @where, lost, away)
            : lost == 1 ? Loc.F("A ship of yours was destroyed in {0}", where)
            : Loc.F("Your ships attacked in {0}: {1} lost", @where, lost)
        : away == 1 ? Loc.F("A ship of yours was attacked in {0} and got away", where)
        : Loc.F("Your ships attacked in {0}: {1} got away", @where, away);

    internal static void Recap(GameClient online, NoticeStack stack, LogoutSummary sum, double now)
    {
        // days measures the local clock against SinceUnix. When SinceUnix is 0 the recap never
        // opens, whatever days comes to.
        double days = (DateTimeOffset.UtcNow.ToUnixTimeSeconds() - sum.SinceUnix) / 86400.0;
        string head = sum.Losses == 1
            ? Loc.F("While you were away: {0} deliveries ({1:0.#} t), {2} ship lost, {3} reports", sum.Deliveries, sum.TonnesDelivered, sum.Losses, sum.Reports.Length)
            : Loc.F("While you were away: {0} deliveries ({1:0.#} t), {2} ships lost, {3} reports", sum.Deliveries, sum.TonnesDelivered, sum.Losses, sum.Reports.Length);
        // At most twelve reports are shown, taken from the end of the array in reverse order. The
        // recap opens when the player was away 30 days or more.
        stack.Recap(sum.Losses > 0 ? NoticeLevel.Warning : NoticeLevel.Info, head,
            sum.Reports.Reverse().Take(12).Select(online.ReportText),
            sum.SinceUnix > 0 && !(days < 30), now); // over a month away → open
    }

    /// <summary>
    /// Colonies and houses: some answer you must see now (siege, blockade,
    /// shortage), some narrate your stewardship. Trouble at one settlement
    /// keeps one counted line, keyed by its system and body.
    /// </summary>
    private void Territory(GameClient online, NoticeStack stack, double now)
    {
        if (_territory > online.TerritoryNoticeCount) _territory = 0; // relogin
        int fresh = online.TerritoryNoticeCount - _territory;
        var tn = online.TerritoryNotices;
        for (int i = Math.Max(0, tn.Count - fresh); i < tn.Count; i++)
        {
            var n = tn[i];
            string line = TerritoryPanel.NoticeText(n);
            var level = TerritoryLevel(n.Kind);
            // Trouble kinds group per system and body, with the kind's name as the tally key. Once
            // the tallies sum past one the line gains a count: two Shortage and one Drought read
            // "(3 events)".
            if (n.Kind is TerritoryNoticeCode.ColonyTrouble or TerritoryNoticeCode.ShortageBegan
                or TerritoryNoticeCode.Shortage or TerritoryNoticeCode.DroughtBegan
                or TerritoryNoticeCode.Drought or TerritoryNoticeCode.SporeBegan)
                stack.Incident($"holding:{n.SystemId}:{n.BodyId}",
                    n.Kind.ToString(), level,
                    t => t.Values.Sum() > 1
                        ? Loc.F("{0} ({1} events)", line, t.Values.Sum()) : line,
                    line, now, NoticeSubject.Territory, n.SystemId);
            else
                stack.Post(level, line, now, NoticeSubject.Territory,
                    n.SystemId);
        }
        _territory = online.TerritoryNoticeCount;
    }

    /// <summary>
    /// Any kind not listed here is Good.
    /// </summary>
    internal static NoticeLevel TerritoryLevel(TerritoryNoticeCode kind) => kind switch
    {
        TerritoryNoticeCode.ColonyTrouble or TerritoryNoticeCode.Abandoned
            or TerritoryNoticeCode.ShortageBegan or TerritoryNoticeCode.Shortage
            or TerritoryNoticeCode.SiegeEnded or TerritoryNoticeCode.DroughtBegan
            or TerritoryNoticeCode.SporeBegan or TerritoryNoticeCode.CacheUpset
            or TerritoryNoticeCode.SurveyCache or TerritoryNoticeCode.NestCleared
            or TerritoryNoticeCode.Besieged or TerritoryNoticeCode.Blockaded
            or TerritoryNoticeCode.Raided
                => NoticeLevel.Warning,
        TerritoryNoticeCode.UpkeepArrears or TerritoryNoticeCode.Quiet
            or TerritoryNoticeCode.InnPaid or TerritoryNoticeCode.ShortageEnded
            or TerritoryNoticeCode.Quarrel or TerritoryNoticeCode.WitchBloom
            or TerritoryNoticeCode.DroughtEnded or TerritoryNoticeCode.SearchReport
                => NoticeLevel.Info,
        _ => NoticeLevel.Good,
    };

    /// <summary>
    /// The town's bulletin: decrees, arrests, ambushes and the legion's
    /// coming and going warn; board policy and the jurat's seating inform;
    /// the rest is good news.
    /// </summary>
    internal static NoticeLevel LawLevel(LawNoticeCode kind) => kind switch
    {
        LawNoticeCode.Decreed or LawNoticeCode.Arrested
            or LawNoticeCode.Ambushed or LawNoticeCode.LegionCamped
            or LawNoticeCode.Path
            or LawNoticeCode.LegionDeparted => NoticeLevel.Warning,
        LawNoticeCode.BoardPolicy or LawNoticeCode.JuratSeated => NoticeLevel.Info,
        _ => NoticeLevel.Good, // Contraband — a find, not a fight
    };

    private void ServerNotices(GameClient online, NoticeStack stack, double now)
    {
        if (online.ServerNoticesReceived < _server) _server = 0; // reconnect restart
        var history = online.ServerNoticeHistory;
        for (int i = Math.Max(0, history.Count - (online.ServerNoticesReceived - _server));
            i < history.Count; i++)
        {
            // Filing decides the level, subject and flag for each kind; the text is posted as
            // received.
            var (level, subject, warranted) =
                GameClient.Filing(history[i].Kind);
            stack.Post(level, history[i].Text, now, subject, 0, warranted);
        }
        _server = online.ServerNoticesReceived;
    }
}
