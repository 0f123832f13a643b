/*
 * Holds the constants, feed texts and pay helpers for a salvage-contract story line, together with
 * the two line definitions that use them. Line runs eight steps: signing at Hub, then recovery, a
 * scan, a vault, a station hold, a three-way choice at step 6, a bailiff at step 7 and a return
 * home at step 8, where the scene shown depends on flags set earlier. Every payout inside Line and
 * LienLine is computed by Pay at band 3 while the static fields initialize, so those figures are
 * fixed. Fine and Lien take a band as an argument. LienLine is a separate single-step line with
 * its own bailiff step, and the step-number constants and branch mappers let callers address steps
 * and endings by number.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace So.Sim.Logistics;

/// <summary>
/// Jobs & Jurisdiction Q4: The Fine Print. Hollis & Venn, a reclamation broker, post salvage contracts at a tenth over the
/// going rate with an advance against the hull, and a clause 14 attrition allowance of 40%.
/// </summary>
public static class Depreciation
{
    /// <summary>
    /// Id of the main contract line, passed as the first argument of Line.
    /// </summary>
    public const string LineId = "depreciation";
    /// <summary>
    /// Id of LienLine. It is distinct from LineId, so the lien runs as its own line rather than as
    /// a step of the contract.
    /// </summary>
    public const string LienLineId = "depreciation_lien";
    public const int QuestLine = 4;

    /// <summary>Every place this chain uses.</summary>
    public const string Hub = "q4hub", Wreck = "q4wreck", Notes = "q4notes", Vault = "q4vault", Stock = "q4stock", Navy = "q4navy", Beacon = "q4beacon", Office = "q4office", Home = "q4home";
    /// <summary>
    /// The nine place ids in declaration order, Hub first and Home last. Each is used by at least
    /// one step or alternative of Line: Beacon only by step 6's sabotage alternative, and Office
    /// also by LienLine.
    /// </summary>
    public static readonly IReadOnlyList<string> Places = new[] { Hub, Wreck, Notes, Vault, Stock, Navy, Beacon, Office, Home };

    /// <summary>The alt-footprint overlay: your ship stencilled with the firm's sigil.</summary>
    public const string Overlay = "enc.overlay.depreciated_stencil";
    /// <summary>The line's title tag.</summary>
    public const string Title = "enc.title.fine_print";
    /// <summary>The Write-off Cell module.</summary>
    public const string Cell = "core:module/writeoff_cell_m";

    /// <summary>Flags set along the line and at its endings.</summary>
    public const string FlagRead = "enc.depreciation.read", FlagObeyed = "enc.depreciation.obeyed", FlagReported = "enc.depreciation.reported", FlagSabotaged = "enc.depreciation.sabotaged", FlagBroker = "enc.depreciation.broker", FlagSigned = "enc.depreciation.signed", FlagLien = "enc.depreciation.lien";

    /// <summary>Hollis & Venn keep an office at the higher market classes held by sol, league or independent, and at ports held by league or independent.</summary>
    public static bool IsOffice(So.Sim.Economy.MarketClass cls, string holder) =>
        cls is So.Sim.Economy.MarketClass.Hub or So.Sim.Economy.MarketClass.Capital ? holder is "sol" or "league" or "independent" : cls == So.Sim.Economy.MarketClass.Port && holder is "league" or "independent";
    /// <summary>A contract window within this many jumps of the line's work opens the line.</summary>
    public const int OfficeReach = 20;
    /// <summary>A refused contract is posted again after this many days.</summary>
    public const double ReopenDays = 7;

    /// <summary>How long the Lien runs, in hours.</summary>
    public const double LienHours = 24;
    /// <summary>The bailiff's arrival time and range.</summary>
    public const double RepoArriveSeconds = 20, RepoRange = 4_500;
    /// <summary>First-drop minutes pay at 110%.</summary>
    public const double FirstDropPremium = 1.10;
    /// <summary>The minutes the fine and the lien pay.</summary>
    public const double FineMinutes = 10, LienMinutes = 15;

    /// <summary>How long the Navy Board inquiry is held.</summary>
    public const double InquirySeconds = 600;
    /// <summary>How long the standby station is held.</summary>
    public const double StockSeconds = 120;
    /// <summary>Standing change for reporting and for sabotage.</summary>
    public const double ReportStanding = +200, SabotageStanding = -120;
    /// <summary>Broker contracts a week.</summary>
    public const int BrokerJobs = 3;
    /// <summary>
    /// The span over which the BrokerJobs count of three contracts applies: seven days, the same
    /// figure as ReopenDays. One is a TimeSpan and the other a plain double of days, so changing
    /// one leaves the other as it was.
    /// </summary>
    public static readonly TimeSpan BrokerWeek = TimeSpan.FromDays(7);
    /// <summary>The job kinds the broker feed offers.</summary>
    public static readonly JobKind[] BrokerKinds = { JobKind.Salvage, JobKind.Rescue, JobKind.Delivery };

    /// <summary>The count key of the bailiff; RepoModel picks its hull by band.</summary>
    public const string RepoTarget = "repo";
    /// <summary>
    /// Picks the bailiff's hull from the band: 2 or lower gives the salvage hull, exactly 3 the
    /// frigate, and anything above 3 the destroyer. After Band clamps a hull tier to 2..4, tier 1
    /// maps to salvage, tier 3 to frigate, and tiers 4 and 6 both map to destroyer.
    /// </summary>
    public static string RepoModel(int band) => band <= 2 ? "tithers_08_salvage" : band == 3 ? "tithers_10_frigate" : "tithers_11_destroyer";

    /// <summary>The named crew held as standby stock.</summary>
    public static readonly IReadOnlyList<So.Sim.Crew.NamedCrew> Survivors = new[]
    {
        new So.Sim.Crew.NamedCrew("q4.ottilie", "Ottilie Brandvold", "salvager", "crew_survivor_01", "fp01", 3, "sol"),
        new So.Sim.Crew.NamedCrew("q4.teodor", "Teodor Maas", "engineer", "crew_survivor_02", "fp02", 2, "sol"),
        new So.Sim.Crew.NamedCrew("q4.wren", "Wren Achebe", "medic", "crew_survivor_03", "fp03", 2, "sol"),
        new So.Sim.Crew.NamedCrew("q4.casimir", "Casimir Dunlevy", "gunner", "crew_survivor_04", "fp04", 2, "sol"),
        new So.Sim.Crew.NamedCrew("q4.imke", "Imke Sorensen", "pilot", "crew_survivor_05", "fp05", 3, "sol"),
        new So.Sim.Crew.NamedCrew("q4.rafe", "Rafe Okonkwo", "quartermaster", "crew_survivor_06", "fp06", 2, "sol"),
        new So.Sim.Crew.NamedCrew("q4.lenka", "Lenka Paz", "scientist", "crew_survivor_01", "fp07", 2, "sol"),
        new So.Sim.Crew.NamedCrew("q4.bastian", "Bastian Ure", "marine", "crew_survivor_02", "fp08", 3, "sol"),
        new So.Sim.Crew.NamedCrew("q4.marit", "Marit Velasco", "salvager", "crew_survivor_03", "fp09", 2, "sol"),
        new So.Sim.Crew.NamedCrew("q4.hadrien", "Hadrien Kofi", "engineer", "crew_survivor_04", "fp10", 2, "sol"),
        new So.Sim.Crew.NamedCrew("q4.solveig", "Solveig Arrant", "pilot", "crew_survivor_05", "fp11", 2, "sol"),
        new So.Sim.Crew.NamedCrew("q4.nils", "Nils Ferreira", "medic", "crew_survivor_06", "fp12", 2, "sol"),
    };
    public const string JoinedHow = "standby";

    /// <summary>Posted when the pilot walks out of the contract.</summary>
    public const string WalkOutText = "Hollis & Venn regret your early termination. Clause 31: the advance against {ship} falls due at once. A bailiff has been engaged. The contract will be posted again in 7 days.";
    /// <summary>Posted when the lien's day runs out.</summary>
    public const string LienLapsedText = "The bailiff breaks off on the hour, exactly a day after it started. Hollis & Venn write the lien off. Somewhere a column changes by one line.";
    /// <summary>
    /// Feed text for the Cell module discharging. Unlike WalkOutText and the step texts, it has no
    /// placeholders.
    /// </summary>
    public const string CellBurstText = "The Write-off Cell dumps its whole charge into your shields at once. The casing splits as it goes. Your hull loses a little of itself until the cell is replaced.";
    /// <summary>
    /// Feed text for a yard replacing a spent Cell; it pairs with CellBurstText and also has no
    /// placeholders.
    /// </summary>
    public const string CellSwapText = "The yard swaps your spent Write-off Cell for a fresh one from Hollis & Venn stock. The old one is written off.";

    /// <summary>
    /// Rounds minutes × the band's paid rate × premium to whole credits. The band is clamped to a
    /// valid index of JobBoards.PaidRate, so band -1 reads entry 0 and a band past the end reads
    /// the last entry. Math.Round sends an exact .5 to the nearest even whole number, so 12.5
    /// becomes 12 and 13.5 becomes 14. Example: the first drop at band 3 is 10 minutes ×
    /// PaidRate[3] × 1.10, which is eleven minutes' worth at that rate.
    /// </summary>
    public static long Pay(double minutes, int band, double premium = 1) => (long)Math.Round(minutes * JobBoards.PaidRate[Math.Clamp(band, 0, JobBoards.PaidRate.Length - 1)] * premium);
    /// <summary>
    /// The fine is FineMinutes (10) at the band's rate with no premium. It equals what steps 1 and
    /// 7 of Line pay, although those amounts are fixed at band 3 when Line is built.
    /// </summary>
    public static long Fine(int band) => Pay(FineMinutes, band);
    /// <summary>
    /// The lien is LienMinutes (15) at the band's rate, so before rounding it is one and a half
    /// times Fine at the same band.
    /// </summary>
    public static long Lien(int band) => Pay(LienMinutes, band);

    /// <summary>The contract's hull band: the hull tier clamped to 2..4.</summary>
    public static int Band(int hullTier) => Math.Clamp(hullTier, 2, 4);

    /// <summary>Three survivors, picked off the site seed, the line seed and the round.</summary>
    public static IReadOnlyList<So.Sim.Crew.NamedCrew> SurvivorsFor(ulong siteSeed, ulong lineSeed, int round) => So.Sim.Crew.CrewRoster.Pick(Survivors, SplitMix.Mix(siteSeed, lineSeed, (ulong)round), 3);

    /// <summary>The firm itself speaking on the feed.</summary>
    public static string PostingText(string office) => "Hollis & Venn Reclamation, Sol charter, posting at " + office + ": salvage contractors wanted for a wreck cluster. A tenth over the going rate. An advance against your hull. Terms at the desk.";
    /// <summary>
    /// Broker-ending feed text with the office spliced in. The "three contracts" and "this week"
    /// are written into the string and do not follow BrokerJobs or BrokerWeek, just as WalkOutText
    /// states 7 days outright rather than reading ReopenDays.
    /// </summary>
    public static string BrokerText(string office) => "Hollis & Venn, broker terms: three contracts on the board at " + office + " this week, for you or for crews of your choosing. Attrition is no longer your concern. It is your margin.";

    /// <summary>
    /// The bailiff's hail with the ship's name spliced in; the inner quotes are escaped so the hail
    /// reads as quoted speech. Unlike WalkOutText, it takes the name as an argument instead of a
    /// {ship} placeholder.
    /// </summary>
    public static string RepoText(string ship) => "Hollis Refit bailiff on an open band: \"Lien on " + ship + ", clause 31, enforced on behalf of Hollis & Venn. Heave to. We prefer the hull intact. We will take it either way.\"";

    /// <summary>Told when someone else already answered the line's choice for the crew.</summary>
    public static string FollowText(string chooser, string ending) => chooser + " answered for your crew: " + ending + ". One ledger, one answer. It counts as yours.";

    /// <summary>
    /// Maps a branch number to an ending name. 1 is step 6's Beacon alternative and 2 its Hub
    /// alternative, in the order those alternatives are listed. Every other value, including 0,
    /// negatives and numbers above 2, falls to the main path, Report It.
    /// </summary>
    public static string EndingName(int branch) => branch switch { 1 => "Burn the Beacon", 2 => "Keep the Ledger", _ => "Report It" };
    /// <summary>
    /// Uses the same mapping as EndingName, but returns the branch's flag. Step 6's alternatives
    /// set FlagSabotaged and FlagBroker themselves, and FileStep's scenes are keyed by FlagReported
    /// and FlagSabotaged, so the three must stay in agreement.
    /// </summary>
    public static string EndingFlag(int branch) => branch switch { 1 => FlagSabotaged, 2 => FlagBroker, _ => FlagReported };

    /// <summary>
    /// Rules shared by steps 2 through 7 of Line. Step 1 (signing) and step 8 (the return home)
    /// carry none, and LienLine's step has its own StepRules. The field sits above Line because
    /// static initializers run in textual order; declared below it, the field would not yet be set
    /// when Line's steps are built.
    /// </summary>
    private static readonly StepRules Signed = new(false, 0, false, 0, 0, 0, false, 10_080, true);

    // ===== The contract line =================================================================================
    public static readonly StoryLineDef Line = new(LineId, "Depreciation", "sol", StoryWho.NamedPerson, 3, So.Sim.Social.StandingLevel.Trusted, false, TimeSpan.Zero,
        new[]
        {
        new StoryStepDef(1, "", "The Fine Print", "Sign at the Hollis & Venn desk in {hub}. The rate is good and the advance is secured against {ship}. Clause 14 sets an attrition allowance of 40%. Nobody mentions it.", StoryVerb.Talk, Hub, 1, FineMinutes, Pay(FineMinutes, 3), Scenes: new[] { new StoryScene("The clerk slides the pen over without looking up. 'Clause 14 is standard. Forty per cent is an allowance, not a forecast. Most crews come in under it.' Your copy is stamped ASSET.") }),
        new StoryStepDef(2, "", "First Drop", "First drop: three crates from a wreck in the cluster at {wreck}. Ordinary work. Hollis & Venn pay a tenth over the going rate, because they can.", StoryVerb.Recover, Wreck, 3, FineMinutes, Pay(FineMinutes, 3, FirstDropPremium), Rules: Signed, Target: "crates", Scenes: new[] { new StoryScene("The crates come out clean. The firm's receipt reaches you before you dock: 'Drop one closed. Attrition this drop: nil. Thank you for choosing Hollis & Venn.' Somebody typed nil by hand.") }),
        new StoryStepDef(3, "", "Turn Back", "Second site. A hull at {notes} is covered in hand lettering from the crews before you. Clause 22: contractors shall not read, record or act on markings found at a site.", StoryVerb.Scan, Notes, 45, 8, Pay(8, 3), Rules: Signed, Target: "body",
            Scenes: new[] { new StoryScene("Paint, grease, a burned fingertip. TURN BACK. THEY COUNT YOU. {roster:1} WAS HERE. DONT SIGN THE SECOND ONE. Under it, newer, in a steadier hand: they kept us. we are on file.") },
            Alts: new[] { new StoryAlt(Notes, "Obey the Contract", StoryVerb.Recover, 2, Pay(8, 3), "plate", 0, FlagObeyed, "You cut only where there is no writing. It takes longer than it should. There is not much hull without writing on it.") }),
        new StoryStepDef(4, "", "The Asset", "The contract's real object: a sealed data vault in a wreck at {vault}. Cut it free and do not open it. The firm wants it back exactly as it is.", StoryVerb.Recover, Vault, 1, 8, Pay(8, 3), Rules: Signed, Target: "data vault", Scenes: new[] { new StoryScene("It opens anyway. A memo, one row a crew: cost per head, recovery value, expected loss. {roster:1} is on it, struck through. The last row is {ship}, expected loss 40%. Footnote: standby stock, {stock}.", FlagRead), new StoryScene("It opens anyway. A memo, one row a crew: cost per head, recovery value, expected loss. Most rows are struck through. The last row is {ship}, expected loss 40%. Footnote: standby stock, {stock}.") }),
        new StoryStepDef(5, "", "Standby Stock", "The footnote leads to a mothballed station at {stock}, dark, still drawing air. Hold in the system while its lights come up. The firm calls what it keeps there standby stock.", StoryVerb.Hold, Stock, StockSeconds, 6, Pay(6, 3), Rules: Signed, Scenes: new[] { new StoryScene("Forty bunks, three warm. {survivor1}, {survivor2}, {survivor3}. Not prisoners: on file, fed, counted at dawn. {survivor1} smiles at you the whole time. The smile does not move when the face does.") }),
        new StoryStepDef(6, "", "Report It", "You hold the ledger. Take it to a Navy Board office at {navy} and wait out their questions. Burn the firm's beacon so it calls no more crews. Or keep the ledger, and the firm.", StoryVerb.Hold, Navy, InquirySeconds, 12, Pay(12, 3), Rules: Signed,
            Scenes: new[] { new StoryScene("A lieutenant reads the memo twice, then asks you to read it to her. The Board takes your statement three times and fines you for signing. Then she stands, and the room stands with her.") }, Grants: new[] { Overlay },
            Alts: new[]
            {
                new StoryAlt(Beacon, "Burn the Beacon", StoryVerb.Scan, 60, Pay(8, 3), "body", 0, FlagSabotaged, "Your guns take the beacon apart one repeater at a time. It goes on calling for contractors until the last one, in the firm's own voice, offering a tenth over the going rate.", new[] { new StandingDelta("sol", SabotageStanding) }, null, new[] { Overlay }),
                new StoryAlt(Hub, "Keep the Ledger", StoryVerb.Talk, 1, Pay(4, 3), null, 0, FlagBroker, "Mr Venn reads the memo, initials it, and slides a new contract across. 'Broker terms. Three jobs a week, crews of your choosing.' The forty per cent is still there. It is in your favour now.", null, null, new[] { Overlay }),
            }),
        new StoryStepDef(7, "", "Fight It Off", "Clause 31: the advance against {ship} falls due on a breach. Hollis & Venn say you breached. A bailiff is coming for it. Fight it off, or settle {lien} cr at {office}.", StoryVerb.Survey, Office, 1, FineMinutes, Pay(FineMinutes, 3), Rules: Signed, Target: RepoTarget, Alts: new[] { new StoryAlt(Office, "Settle the Lien", StoryVerb.Talk, 1, 0, Scene: "You pay at the counter. The bailiff stands down without a word and swings its ram away. Your receipt lists the lien as settled, and {ship} as yours, provisionally.") },
            Scenes: new[] { new StoryScene("The bailiff breaks up slowly, apologising on an open band for the inconvenience and quoting the clause. Its last transmission is an invoice, stamped paid in full, which is one way to put it.") }),
        new StoryStepDef(8, "", "On File", "Come back to {home} for the people on file. {survivor1}, {survivor2} and {survivor3} are on nobody's manifest. They have asked for yours.", StoryVerb.Talk, Home, 1, 4, Pay(4, 3), Grants: new[] { Title }, Scenes: new[]
        {
            new StoryScene("The survivors take the firm's last shuttle home, wherever home was. {survivor1} looks back from the hatch and smiles. The posting is already up again, with a new allowance.", FlagSigned),
            new StoryScene("The Board writes Hollis & Venn up in a file so thick it needs a second clerk. Nobody is arrested. {survivor1} reads the charge sheet and keeps smiling. They sign your manifest on a navy desk.", FlagReported),
            new StoryScene("Without its beacon the cluster goes quiet and no crews come. Hollis & Venn post the contract at another office, with another beacon. The three sign your manifest in pencil, in case.", FlagSabotaged),
            new StoryScene("The firm's books carry three fewer heads on standby and one more broker. {survivor1} signs on last and asks, politely, what your attrition allowance is."),
        }),
        }, null, false, true, default, 0, null, TimeSpan.FromDays(7), false);

    /// <summary>
    /// Number of the signing step, the Talk at Hub. This and the constants below are written
    /// separately from the StoryStepDef numbers in Line and must be kept equal to them by hand.
    /// </summary>
    public const int SignStep = 1;
    /// <summary>
    /// Number of the choice step. Its main path is the inquiry at Navy, and its two alternatives
    /// are Burn the Beacon and Keep the Ledger. All three outcomes grant Overlay, because the main
    /// step and each alternative list it.
    /// </summary>
    public const int DecisionStep = 6;
    /// <summary>
    /// Number of the bailiff step, a Survey aimed at RepoTarget at Office. Its only alternative,
    /// Settle the Lien, pays 0.
    /// </summary>
    public const int RepoStep = 7;
    /// <summary>
    /// Number of the last step, the Talk at Home that grants Title. Three of its four scenes are
    /// keyed by FlagSigned, FlagReported and FlagSabotaged, and the fourth has no flag.
    /// </summary>
    public const int FileStep = 8;

    /// <summary>The bailiff line that follows a walk-out.</summary>
    public static readonly StoryLineDef LienLine = new(LienLineId, "Depreciation: the Lien", "independent", StoryWho.NamedPerson, 3, So.Sim.Social.StandingLevel.Trusted, false, TimeSpan.Zero,
        new[]
        {
        new StoryStepDef(1, "", "Fight It Off", "You walked out on Hollis & Venn. The advance against {ship} falls due. A bailiff will hunt you for a day. Fight it off, or settle {lien} cr at {office}.", StoryVerb.Survey, Office, 1, FineMinutes, Pay(FineMinutes, 3), Target: RepoTarget, Rules: new StepRules(false, 0, false, 1_560, 0, 0, false, 0, false),
            Scenes: new[] { new StoryScene("The bailiff comes apart quoting clause 31. The lien dies with it. Hollis & Venn record the loss of one bailiff under acceptable attrition, and thank you for your business.") }, Alts: new[] { new StoryAlt(Office, "Settle the Lien", StoryVerb.Talk, 1, 0, Scene: "You pay at the counter. The bailiff turns its ram away mid-burn. Hollis & Venn send a receipt, a survey of your satisfaction, and the next posting.") }),
        }, null, false, true, default, 0, null, TimeSpan.FromMinutes(1), false);
}
