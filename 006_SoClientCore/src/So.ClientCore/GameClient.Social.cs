/*
 * Handles the client's social layer: standing, law, party, alliance, chat, roster badges and
 * songs. Outgoing requests go through Command, which builds a message around a fresh command id
 * and returns that id. Typed chat lines are first offered to TryChatCommand, which turns slash
 * words into those requests. Server replies enter through HandleSocial and HandleSongs, which
 * store the latest view and bump a counter so screens can tell something new arrived. Static
 * helpers turn standing, wanted, protection and law notices into plain text for the dashboard and
 * chat.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using So.Assistant;
using LiteNetLib;
using LiteNetLib.Utils;
using So.Catalog;
using So.Contracts;
using So.Sim.Social;

namespace So.ClientCore;

/// <summary>Faction standing, wanted, protection, and the law notices that explain them.</summary>
public sealed partial class GameClient
{
    /// <summary>
    /// Set by the /returnhome chat command. Nothing in this file resets it, so whatever opens the
    /// You screen must clear it.
    /// </summary>
    public bool ReturnHomeOpenRequested { get; set; }
    /// <summary>
    /// Holds the latest StartOverManifest from HandleSocial. StartOverUpdates rises on every
    /// arrival, so a screen can spot a new manifest even when its contents match the last one.
    /// </summary>
    public StartOverManifest? StartOver { get; private set; }
    public int StartOverUpdates { get; private set; }

    /// <summary>
    /// Reads the badge table that each Roster rebuilds from scratch. A ship missing from the last
    /// roster gets ("", "").
    /// </summary>
    public (string Allegiance, string AllianceTag) BadgeOf(uint shipId) =>
        _badges.GetValueOrDefault(shipId, ("", ""));

    public bool IsReturned(uint shipId) => _returned.Contains(shipId);

    /// <summary>
    /// The roster grade is checked first, then the NPC table, then 0. Roster grades are stored only
    /// when positive, so a pilot sent with grade 0 falls through to the NPC lookup.
    /// </summary>
    public int GradeOf(uint shipId) => _grades.TryGetValue(shipId, out int g) ? g
        : _npcs.TryGetValue(shipId, out NpcShipEntry n) ? n.Grade : 0;

    /// <summary>Ask for the standing list.</summary>
    public Guid QueryStanding() => Command(id => new StandingQuery { CommandId = id });

    /// <summary>Ask for the records.</summary>
    public Guid QueryRecords() => Command(id => new RecordsQuery { CommandId = id });

    /// <summary>Choose a faction for reputation, leave it, or name your home sphere.</summary>
    public Guid FactionAction(FactionCommandCode kind, string faction = "", bool leaveWarring = false) =>
        Command(id => new FactionCommand { CommandId = id, Kind = kind, Faction = faction, LeaveWarring = leaveWarring });

    /// <summary>
    /// Asks for chat history. The reply is a ChatHistory, which HandleSocial appends to the local
    /// chat buffer.
    /// </summary>
    public Guid QueryChatHistory() => Command(id => new ChatHistoryQuery { CommandId = id });
    /// <summary>
    /// The reply is a ReturnHomeManifest, stored in ReturnHome with ReturnHomeUpdates bumped.
    /// </summary>
    public Guid QueryReturnHome() => Command(id => new ReturnHomeQuery { CommandId = id });
    /// <summary>
    /// Sends the stamp through unchanged inside a ReturnHomeConfirm.
    /// </summary>
    public Guid ConfirmReturnHome(long stamp) =>
        Command(id => new ReturnHomeConfirm { CommandId = id, Stamp = stamp });

    /// <summary>
    /// When no party id is given, Guid.Empty is sent. TryChatCommand passes the first pending
    /// invite's id for accept and decline.
    /// </summary>
    public Guid PartyAction(PartyCommandCode kind, string name = "", Guid party = default) =>
        Command(id => new PartyCommand { CommandId = id, Kind = kind, Name = name, PartyId = party });

    /// <summary>
    /// Fields a command kind does not use are left at empty, zero or false. Callers use named
    /// arguments such as amount: or flag: to skip over them.
    /// </summary>
    public Guid AllianceAction(AllianceCommandCode kind, string name = "", string tag = "",
        long amount = 0, Guid alliance = default, bool flag = false) =>
        Command(id => new AllianceCommand
        {
            CommandId = id, Kind = kind, Name = name, Tag = tag, Amount = amount, AllianceId = alliance, Flag = flag
        });

    /// <summary>Accept a job, for yourself or for the party.</summary>
    public Guid AcceptJob(string job, bool forParty) =>
        Command(id => new AcceptJob { CommandId = id, JobId = job, ForParty = forParty });

    /// <summary>
    /// The name and flag are passed as given. /hide and /show both use the Hide kind and differ
    /// only in the flag.
    /// </summary>
    public Guid SocialAction(SocialCommandCode kind, string name = "", bool flag = false) =>
        Command(id => new SocialCommand { CommandId = id, Kind = kind, Name = name, Flag = flag });

    /// <summary>Send chat. Returns why not, so the terminal can say it without guessing.</summary>
    public ChatSendResult SendChat(string text, ChatChannel channel, string to = "")
    {
        // A null Welcome means the client is not connected. This check runs before any text work.
        if (Welcome is null) return ChatSendResult.NotConnected;
        string clean = ChatText.Sanitize(text);
        if (clean.Length == 0) return ChatSendResult.Empty;
        // The 200-character limit applies to the sanitized text, not the raw input.
        if (clean.Length > 200) return ChatSendResult.TooLong;
        // A version 7 Guid, which orders by creation time.
        Guid id = Guid.CreateVersion7();
        // The id goes into a set for lookup and into a queue that keeps send order. Both are
        // filled before Send, so the id is already recorded when a reply arrives.
        _chatCommands.Add(id);
        _chatCommandOrder.Enqueue(id);
        // The text is already sanitized. Only the recipient is trimmed here.
        Send(new ChatSay { CommandId = id, Text = clean, Channel = channel, To = to.Trim() });
        return ChatSendResult.Sent;
    }

    /// <summary>
    /// The stored view is shown only while it names the current SystemId. After a system change it
    /// reads as null without being cleared.
    /// </summary>
    public SovereignView? Sovereign => _sovereign?.SystemId == SystemId ? _sovereign : null;
    public SovereignHail? StewardHail => _hail?.SystemId == SystemId ? _hail : null;
    /// <summary>
    /// This file never changes this counter. It is only read here.
    /// </summary>
    public int StewardHails { get; private set; }

    /// <summary>
    /// Indexes 0 to 7 pick a fixed line. Any other value, including a negative one, gives "Leave.".
    /// </summary>
    public static string StewardLine(int line) => line switch
    {
        0 => ClientText.T("You were not summoned. Leave while leaving is still yours."),
        1 => ClientText.T("This system is closed. It was closed before your kind had names for the stars."),
        2 => ClientText.T("Turn back. What waits here does not bargain, and it does not miss."),
        3 => ClientText.T("You are counted now. When the count ends, so does your ship."),
        4 => ClientText.T("Others came for the vault. The dust you flew through was them."),
        5 => ClientText.T("The light in the crater is kept for the oldest of you. Do not be the oldest."),
        6 => ClientText.T("Go back down your lane. There is no other way out, and it is closing."),
        7 => ClientText.T("It has waited a long time. It has never needed to fire twice at the same ship."),
        _ => ClientText.T("Leave."),
    };

    /// <summary>/p /a /w and the long commands. True when the line was a command.</summary>
    public bool TryChatCommand(string line)
    {
        // Lines without a leading '/' are not commands, and neither is anything typed while
        // disconnected. Both return false.
        if (!line.StartsWith('/') || Welcome is null) return false;
        string body = line[1..];
        // Splits into at most three pieces: the command, the first argument and the untouched
        // remainder. For example, "/w Ann hello there" becomes ["w", "Ann", "hello there"].
        string[] parts = body.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
        string A(int i) => parts.Length > i ? parts[i] : "";
        string Rest(int i) => string.Join(' ', parts.Skip(i));
        // Catches "/" on its own or a slash followed only by spaces.
        if (parts.Length == 0) return false;
        // Origin and realm commands get the full word list and the first chance to claim the line.
        // Any word they accept is never reached by the switch below.
        if (OriginCommand(body.Split(' ', StringSplitOptions.RemoveEmptyEntries))) return true;
        if (RealmCommand(body.Split(' ', StringSplitOptions.RemoveEmptyEntries))) return true;
        // Only the first pending party or alliance invite is used. With no invite, Guid.Empty is
        // sent.
        Guid pending = Party?.Invites.FirstOrDefault()?.PartyId ?? Guid.Empty;
        Guid allianceDue = Alliance?.Invites.FirstOrDefault()?.AllianceId ?? Guid.Empty;
        switch (parts[0].ToLowerInvariant())
        {
            case "p": SendChat(Rest(1), ChatChannel.Party); return true;
            case "a": SendChat(Rest(1), ChatChannel.Alliance); return true;
            // The recipient is a single word and the message is everything after it. "/w Ann hello
            // there" whispers "hello there" to "Ann".
            case "w":
                string[] whisper = body.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
                SendChat(whisper.Length > 2 ? whisper[2] : "", ChatChannel.Whisper, A(1)); return true;
            case "invite": PartyAction(PartyCommandCode.Invite, Rest(1)); return true;
            case "accept": PartyAction(PartyCommandCode.Accept, "", pending); return true;
            case "decline": PartyAction(PartyCommandCode.Decline, "", pending); return true;
            case "leave": PartyAction(PartyCommandCode.Leave); return true;
            case "kick": PartyAction(PartyCommandCode.Kick, Rest(1)); return true;
            case "lead": PartyAction(PartyCommandCode.MakeLeader, Rest(1)); return true;
            // Alliance subcommands need every word, so the body is split again without a limit.
            case "alliance":
                string[] all = body.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                string sub = all.Length > 1 ? all[1].ToLowerInvariant() : "";
                string arg = string.Join(' ', all.Skip(2));
                switch (sub)
                {
                    // The last word is the tag and the words between are the name. "/alliance
                    // create Iron Dawn ID" gives name "Iron Dawn" and tag "ID". With fewer than
                    // four words, the line falls to the default case.
                    case "create" when all.Length >= 4:
                        AllianceAction(AllianceCommandCode.Create,
                            string.Join(' ', all.Skip(2).SkipLast(1)), all[^1]);
                        break;
                    case "invite": AllianceAction(AllianceCommandCode.Invite, arg); break;
                    case "kick": AllianceAction(AllianceCommandCode.Kick, arg); break;
                    case "promote": AllianceAction(AllianceCommandCode.Promote, arg); break;
                    case "demote": AllianceAction(AllianceCommandCode.Demote, arg); break;
                    case "accept": AllianceAction(AllianceCommandCode.Accept, "", "", 0, allianceDue); break;
                    case "decline": AllianceAction(AllianceCommandCode.Decline, "", "", 0, allianceDue); break;
                    case "leave": AllianceAction(AllianceCommandCode.Leave); break;
                    // The flag is true unless the argument is "off", so a bare "/alliance capital"
                    // pledges.
                    case "capital": AllianceAction(AllianceCommandCode.PledgeCapital, flag: arg.ToLowerInvariant() != "off"); break;
                    case "empire": AllianceAction(AllianceCommandCode.EmpireStatus); break;
                    // Unknown or short alliance subcommands go to CrownCommand with the full word
                    // list. Its answer becomes this method's result.
                    default: return CrownCommand(all);
                }
                return true;
            case "fund":
                // "/fund deposit 500" and "/fund pay <name> 100": amounts are whole Cr.
                string[] f = body.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                // The subcommand words are case-sensitive here. Amounts are parsed as plain
                // integers in invariant culture, so "1,000" fails. For pay, the last word is the
                // amount and the middle words are the name: "/fund pay Ann Lee 100" pays "Ann Lee"
                // 100. Any other shape returns false.
                if (f.Length >= 3 && f[1] == "deposit" && long.TryParse(f[2], System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture, out long dep))
                    AllianceAction(AllianceCommandCode.Deposit, amount: dep);
                else if (f.Length >= 4 && f[1] == "pay" && long.TryParse(f[^1], System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture, out long pay))
                    AllianceAction(AllianceCommandCode.Spend, string.Join(' ', f.Skip(2).SkipLast(1)), amount: pay);
                else return false;
                return true;
            case "report":
                // Everything after the command word, trimmed, or "" when nothing follows.
                string rest = body.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries) is [_, var r] ? r.Trim() : "";
                // Longest known pilot name at the start, so a name with spaces works.
                string? who = _names.Values.Where(n => rest.Equals(n, StringComparison.OrdinalIgnoreCase)
                        || rest.StartsWith(n + " ", StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(n => n.Length).FirstOrDefault() ?? A(1);
                // If no known name prefixes the text, the first word is used. With no word at all,
                // the line is not treated as a report.
                if (who.Length == 0) return false;
                // The note is whatever follows the name. With known names "Ann" and "Ann Lee",
                // "/report Ann Lee spamming" picks the longer "Ann Lee" and sends the note
                // "spamming".
                Report(ReportKindCode.PilotName, who, 0, category: ReportCategoryCode.ToPolice,
                    note: rest.Length > who.Length ? rest[who.Length..].Trim() : "");
                return true;
            case "friend": SocialAction(SocialCommandCode.AddFriend, Rest(1)); return true;
            case "unfriend": SocialAction(SocialCommandCode.RemoveFriend, Rest(1)); return true;
            case "ignore": SocialAction(SocialCommandCode.Ignore, Rest(1)); return true;
            case "unignore": SocialAction(SocialCommandCode.Unignore, Rest(1)); return true;
            case "hide": SocialAction(SocialCommandCode.Hide, flag: true); return true;
            case "show": SocialAction(SocialCommandCode.Hide, flag: false); return true;
            // This case matches only a lowercase "on" or "off". "off" sends flag true to the
            // NewsAnonymous kind. Any other argument reaches the final return false.
            case "newsname" when A(1) is "off" or "on":
                SocialAction(SocialCommandCode.NewsAnonymous, flag: A(1) == "off"); return true;
            // A second argument of exactly "leave" sets leaveWarring.
            case "join": FactionAction(FactionCommandCode.Join, A(1),
                leaveWarring: A(2) == "leave"); return true;
            case "quit": FactionAction(FactionCommandCode.Leave, A(1)); return true;
            case "primary": FactionAction(FactionCommandCode.SetPrimary, A(1)); return true;
            // Without an argument, the fine is paid to the faction id "sol".
            case "fine": FactionAction(FactionCommandCode.PayFine, A(1).Length > 0 ? A(1) : "sol"); return true;
            case "amnesty": FactionAction(FactionCommandCode.Amnesty, A(1)); return true;
            case "protection": FactionAction(FactionCommandCode.BuyProtection); return true;
            case "surrender": FactionAction(FactionCommandCode.Surrender); return true;
            case "flee": FactionAction(FactionCommandCode.Flee); return true;
            case "purge": Purge(); return true;
            // The flag makes HandleSocial print the next StandingView to chat.
            case "standing": _printStanding = true; QueryStanding(); return true;
            case "history": QueryChatHistory(); return true;
            // Only raises a flag and explains. No command is sent from chat.
            case "returnhome":
                // The full questionnaire lives on the You screen. Chat cannot confirm it.
                ReturnHomeOpenRequested = true;
                Line(ClientText.T("Return home opens on the You screen: five steps, the last one typed. Chat cannot confirm it."));
                return true;
        }
        // Unknown command words return false.
        return false;
    }

    // ---------- Social handling. ----------

    /// <summary>Standing, records, party, alliance, social, return-home, law, chat and roster replies.
    /// False for anything else.</summary>
    private bool HandleSocial(object message)
    {
        // Each recognised reply replaces the stored view. Most also bump a counter the UI can
        // watch.
        switch (message)
        {
            // Realm lists are passed whole to HandleRealms, and its result is returned.
            case RealmList: return HandleRealms(message);
            case StandingView v:
                // Realm names are recorded before the view is stored, so FactionName can resolve
                // them when the view is read or printed.
                foreach (FactionStandingInfo f in v.Factions) NoteRealmName(f.Faction, f.Name);
                Standing = v;
                StandingUpdates++;
                // The first StandingView after /standing is printed, whatever caused it. The flag
                // is cleared first, so a later view is not printed again.
                if (_printStanding)
                {
                    _printStanding = false;
                    foreach (string l in StandingLines(v)) Line(l);
                }
                return true;

            case RecordsView v: Records = v; return true;

            case PartyView v: Party = v; PartyUpdates++; return true;
            case AllianceView v: Alliance = v; AllianceUpdates++; return true;
            case SocialView v: Social = v; return true;

            case ReturnHomeManifest v: ReturnHome = v; ReturnHomeUpdates++; return true;
            case StartOverManifest v: StartOver = v; StartOverUpdates++; return true;
            // Law notices are stored, counted and written into chat as text.
            case LawNotice n:
                LastLawNotice = n;
                LawNotices++;
                // Law lands in chat too, so it is in the history you scroll back through.
                _chat.Add(new ChatLine { Kind = ChatKind.Law, Text = LawText(n) });
                // One line was added, so removing the single oldest line keeps the buffer at
                // MaxChatHistory.
                if (_chat.Count > MaxChatHistory) _chat.RemoveAt(0);
                ChatReceived++;
                return true;
            // A batch can exceed the cap, so the front is trimmed in a loop. ChatReceived rises
            // once per batch, not once per line.
            case ChatHistory h:
                foreach (ChatLine l in h.Lines) _chat.Add(l);
                while (_chat.Count > MaxChatHistory) _chat.RemoveAt(0);
                ChatReceived++;
                return true;
            // Each roster fully replaces the badge, grade and returned tables. Ships absent from
            // it lose their entries.
            case Roster r:
                _badges.Clear();
                _grades.Clear();
                _returned.Clear();
                foreach (RosterEntry pilot in r.Pilots)
                {
                    _badges[pilot.ShipId] = (pilot.Allegiance, pilot.AllianceTag);
                    if (pilot.Grade > 0) _grades[pilot.ShipId] = pilot.Grade;
                    if (pilot.Returned) _returned.Add(pilot.ShipId);
                }
                // False so the caller's own Roster handling runs too.
                return false;
        }
        // Any message type not listed here is left for other handlers.
        return false;
    }

    /// <summary>
    /// Bumped on each ReturnHomeManifest, even when its contents repeat.
    /// </summary>
    public int ReturnHomeUpdates { get; private set; }

    // ---------- Faction names for people. ----------

    /// <summary>A plain-words standing level. The faction's own word wins; the fixed words are the fallback.</summary>
    public static string LevelName(FactionStandingInfo f) =>
        f.LevelWord.Length > 0 ? ClientText.T(f.LevelWord) : LevelName(f.Level);

    /// <summary>A plain-words standing level.</summary>
    public static string LevelName(StandingLevelCode level) => ClientText.T(
        System.Enum.IsDefined(level)
            ? So.Sim.Social.Factions.LevelWordFor(null, (So.Sim.Social.StandingLevel)(byte)level)
            : "Unknown");

    /// <summary>One faction's line: the dashboard rows, chat's /standing, anywhere asked.</summary>
    public static string FactionLine(FactionStandingInfo f, string primary) =>
        ClientText.F("{0}: {1} ({2:+0;-0;0})",
            FactionName(f.Faction), LevelName(f), f.Points)
        + (f.Member ? "  ·  " + (f.Faction == primary ? ClientText.T("primary allegiance") : ClientText.T("member")) : "") +
        (f.Rank > 0 ? "  ·  " + (f.RankTitle.Length > 0 ? ClientText.T(f.RankTitle) : ClientText.F("rank {0}", f.Rank)) : "");

    /// <summary>Whole minutes until a Unix time, rounded up so "0 min left" never appears early.</summary>
    public static long MinutesUntil(long unixSeconds) =>
        Math.Max(0, (unixSeconds - DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 59) / 60);

    /// <summary>One wanted record's line, with its local fine.</summary>
    public static string WantedLine(WantedInfo w) => ClientText.F("Wanted by the {0}: {1} min left  ·  fine {2:N0} Cr",
        FactionName(w.Faction), MinutesUntil(w.UntilUnixSeconds), w.Fine);

    /// <summary>
    /// An UntilUnixSeconds of 0 means protection with no timer, tied to the sector. Any other value
    /// shows minutes left via MinutesUntil.
    /// </summary>
    public static string ProtectionLine(ProtectionInfo p) => p.UntilUnixSeconds != 0
        ? ClientText.F("Protected by {0}: {1} min left", ClientText.Name(p.Group), MinutesUntil(p.UntilUnixSeconds))
        : ClientText.F("Protected by {0} in this sector", ClientText.Name(p.Group));

    /// <summary>Chat's /standing reply, one line per fact.</summary>
    public static IReadOnlyList<string> StandingLines(StandingView v)
    {
        // The order is: header, factions by points from high to low, a note when there is no
        // primary allegiance, then wanted records, then protection.
        var lines = new List<string> { ClientText.T("Your standing:") };
        if (v.Factions.Length == 0) lines.Add(ClientText.T("No faction knows you yet."));
        foreach (FactionStandingInfo f in v.Factions.OrderByDescending(f => f.Points))
            lines.Add(FactionLine(f, v.Primary));
        if (v.Primary.Length == 0) lines.Add(ClientText.T("No primary allegiance."));
        foreach (WantedInfo w in v.Wanted) lines.Add(WantedLine(w));
        foreach (ProtectionInfo p in v.Protection) lines.Add(ProtectionLine(p));
        return lines;
    }

    /// <summary>One faction's name for a pilot: a known realm's name as it is; otherwise the
    /// faction's short name, a people's name, or the id, through the name translation.</summary>
    public static string FactionName(string id)
    {
        // Realm names are returned as they are. Other ids try the faction catalogue's short name,
        // then the people names, then the raw id, and all of those go through ClientText.Name.
        if (RealmNames.TryGetValue(id, out string? realm)) return realm;
        string? trade = So.Sim.Social.Factions.All.FirstOrDefault(f => f.Id == id)?.ShortName;
        trade ??= PeopleNames.TryGetValue(id, out string? people) ? people : id;
        return ClientText.Name(trade);
    }

    /// <summary>Seconds of customs time left on a hail, from the time the server named.</summary>
    private static long CustomsSeconds(LawNotice n) =>
        Math.Max(0, n.UntilUnixSeconds - DateTimeOffset.UtcNow.ToUnixTimeSeconds());

    /// <summary>A wanted length in plain words, for a law notice's sentence.</summary>
    public static string WantedLength(LawNotice n) => DurationWords(CustomsSeconds(n));

    /// <summary>A sentence length in plain words.</summary>
    public static string DurationWords(long seconds)
    {
        // Seconds are rounded to minutes, and hours are used only from 90 minutes or at exactly
        // 60. Math.Round rounds halves to even, so 90 minutes gives 2 hours and 150 minutes also
        // gives 2 hours. 61 to 89 minutes stay as minutes. Anything that rounds to 0 or 1 minute
        // reads "1 minute".
        long m = (long)Math.Round(seconds / 60.0);
        if (m >= 90 || m == 60)
        {
            long h = (long)Math.Round(m / 60.0);
            return h == 1 ? ClientText.T("1 hour") : ClientText.F("{0} hours", h);
        }
        return m > 1 ? ClientText.F("{0} minutes", m) : ClientText.T("1 minute");
    }

    /// <summary>A server law notice as one line of text, for chat.</summary>
    public static string LawText(LawNotice n) => n.Kind switch
    {
        LawNoticeCode.Wanted => n.Amount > 0
            ? ClientText.F("You are Wanted by the {0} for {2}. Police will pursue you; a bounty of {1:N0} Cr is on you.",
                FactionName(n.Faction), n.Amount, WantedLength(n))
            : ClientText.F("You are Wanted by the {0} for {1}. Police will pursue you.",
                FactionName(n.Faction), WantedLength(n)),
        LawNoticeCode.Cleared => ClientText.F("You are no longer Wanted by the {0}.", FactionName(n.Faction)),
        LawNoticeCode.BountyPaid => ClientText.F("Bounty collected: {0:N0} Cr for {1}.", n.Amount, n.Name),
        LawNoticeCode.ContrabandFound => ClientText.F("A {0} patrol found contraband. Fined {1:N0} Cr; cargo confiscated, contract failed.",
            FactionName(n.Faction), n.Amount),
        LawNoticeCode.ProtectionBought => ClientText.F("Protection bought from the {0} for {1:N0} Cr.", FactionName(n.Faction), n.Amount),
        LawNoticeCode.ProtectionLost => ClientText.F("Your protection from the {0} has ended.", FactionName(n.Faction)),
        LawNoticeCode.DockingRefused => ClientText.F("Docking refused: the {0} bar you.", FactionName(n.Faction)),
        LawNoticeCode.CustomsStop => n.Points > 0
            ? ClientText.F("A {0} patrol found contraband and stops you. Surrender: a {1:N0} Cr fine, class B and C cargo confiscated. Flee: Wanted for {3}. Type /surrender or /flee within {2} s; docking or waiting it out counts as surrender.",
                FactionName(n.Faction), n.Amount, CustomsSeconds(n), DurationWords((long)LawRules.FledFor.TotalSeconds))
            : ClientText.F("A {0} patrol found contraband and stops you. Surrender: a {1:N0} Cr fine, the cargo stays aboard. Flee: Wanted for {3}. Type /surrender or /flee within {2} s; docking or waiting it out counts as surrender.",
                FactionName(n.Faction), n.Amount, CustomsSeconds(n), DurationWords((long)LawRules.FledFor.TotalSeconds)),
        LawNoticeCode.Surrendered => n.Points > 0
            ? ClientText.F("You surrendered to the {0}: fined {1:N0} Cr. Contraband confiscated, contract failed.",
                FactionName(n.Faction), n.Amount)
            : ClientText.F("You surrendered to the {0}: fined {1:N0} Cr.", FactionName(n.Faction), n.Amount),
        LawNoticeCode.TrespassWarning => ClientText.F("A hail from the people of this system: you are in their home. Leave within {0} s, or their ships will remove you.",
            CustomsSeconds(n)),
        LawNoticeCode.TrespassAttack => ClientText.T("You stayed. The people of this system open fire, and they will not stop while you are here."),
        LawNoticeCode.BarredWarning => ClientText.F("A hail from the {0}: you are barred from their space. Leave this system within {1} s, or their patrols will open fire.",
            FactionName(n.Faction), CustomsSeconds(n)),
        LawNoticeCode.BarredAttack => ClientText.F("You stayed. The {0} patrols and garrisons here open fire, and they will not stop while you are in this system.",
            FactionName(n.Faction)),
        LawNoticeCode.TrespassComplied => ClientText.F("They hold fire. Leave this system within {0} s.", CustomsSeconds(n)),
        LawNoticeCode.PassageBought => ClientText.F("Passage paid: {0:N0} Cr. You may stay in their home for a day.", n.Amount),
        LawNoticeCode.Fled => ClientText.F("You fled the {0} patrol: Wanted for {1}. Police will pursue you.",
            FactionName(n.Faction), WantedLength(n)),
        _ => ClientText.F("Standing with {0} {1}{2:0}.", FactionName(n.Faction), n.Points >= 0 ? "+" : "", n.Points),
    };

    /// <summary>
    /// A StartOverRequest without a stamp. The reply is a StartOverManifest stored in StartOver.
    /// </summary>
    public Guid PreviewStartOver() => Command(id => new StartOverRequest { CommandId = id });

    /// <summary>
    /// The same request type, now carrying a stamp.
    /// </summary>
    public Guid ConfirmStartOver(long stamp) =>
        Command(id => new StartOverRequest { CommandId = id, Stamp = stamp });

    // ---------- Songs. ----------

    public IReadOnlyDictionary<string, SongOwned>? Songs => SongsKnown ? _songs : null;

    /// <summary>False until the server sends the song collection.</summary>
    public bool SongsKnown { get; private set; }

    /// <summary>
    /// Rises on every local or server change to the song table, so views can redraw after it moves.
    /// </summary>
    public int SongsRevision { get; private set; }

    /// <summary>The oldest unshown song unlock, by song id.</summary>
    public string? TakeSongArrival() =>
        _songArrivals.TryDequeue(out string? s) ? s : null;

    /// <summary>
    /// Does nothing for a song not owned or a rotation already in the wanted state. Otherwise it
    /// updates the local copy before telling the server.
    /// </summary>
    public void SetSongRotation(string songId, bool on)
    {
        if (!_songs.TryGetValue(songId, out SongOwned? s) || s.InRotation == on) return;
        _songs[songId] = s with { InRotation = on };
        SongsRevision++;
        Send(new SetSongRotation { SongId = songId, On = on });
    }

    /// <summary>Tell the server a song this player does not own was heard. Sent once per song; repeats are dropped locally.</summary>
    public void SongHeardInFight(string songId)
    {
        // Owned songs are skipped. Each other id is sent at most once, because _songsHeard is
        // never cleared in this file.
        if (_songs.ContainsKey(songId) || !_songsHeard.Add(songId)) return;
        Send(new SongHeard { SongId = songId });
    }

    /// <summary>The server's next music cue, or null when none waits.</summary>
    public MusicCue? TakeMusicCue() =>
        _musicCues.TryDequeue(out MusicCue? c) ? c : null;

    /// <summary>
    /// Handles song replies in the same way HandleSocial handles social ones: true when the message
    /// is handled here.
    /// </summary>
    private bool HandleSongs(object message)
    {
        switch (message)
        {
            // The collection replaces the whole table. SongsKnown turns true only now.
            case SongCollection set:
                _songs.Clear();
                foreach (SongOwned song in set.Songs) _songs[song.SongId] = song;
                SongsKnown = true;
                SongsRevision++;
                return true;
            case SongUnlocked arrived:
                // The new entry carries only the id and Where, with other fields at their
                // defaults. An entry already present for that id is overwritten.
                _songs[arrived.SongId] = new SongOwned { SongId = arrived.SongId, Where = arrived.Where };
                // Queued for TakeSongArrival, oldest first.
                _songArrivals.Enqueue(arrived.SongId);
                SongsRevision++;
                return true;
            case MusicCue cue:
                // Once 16 cues are waiting, new cues are dropped, though the message still counts
                // as handled.
                if (_musicCues.Count < 16) _musicCues.Enqueue(cue);
                return true;
        }
        // Any other message is left for other handlers.
        return false;
    }
}
