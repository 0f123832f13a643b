namespace So.Contracts;

/// <summary>One faction's standing as the server computes it — distance from factions just
/// discovered (an explored faction you've met, upward to allied), a player rank within it, the
/// mission tier cap, and modifiers (criminality, influence, bribery). The <see cref="FactionStandingInfo.Faction"/> is a
/// display or map code only, never an address; <see cref="FactionStandingInfo.LevelWord"/> and <see cref="FactionStandingInfo.RankTitle"/>
/// are precomputed so a client renders the same grammar.</summary>
[Message(1501)]
public sealed record StandingView
{
    /// <summary>
    /// Defaults to an empty array rather than null, so a view built without this field still
    /// enumerates as an empty list. Its cap of 16 matches Wanted, and Protection is capped lower at
    /// 8.
    /// </summary>
    [Field(1, MaxLength = 16)] public FactionStandingInfo[] Factions { get; init; } = System.Array.Empty<FactionStandingInfo>();

    /// <summary>The primary faction's 3-char code — the one whose law and HQ the character answers to,
    /// i.e. the bounty faction your legal status is about. Empty when you have not committed to one.</summary>
    [Field(2, MaxLength = 16)] public string Primary { get; init; } = "";

    /// <summary>When setting a new primary costs nothing — zero is now.</summary>
    [Field(3)] public long PrimaryFreeUnixSeconds { get; init; }

    /// <summary>Your wanted status at each faction with extant order — what you are owed a bounty for
    /// in that system, and your bounty faction exactly when one of them is the primary (§4.3). A fine,
    /// if levied, is nobody's tool: it buys out a later bounty claim.</summary>
    [Field(4, MaxLength = 16)] public WantedInfo[] Wanted { get; init; } = System.Array.Empty<WantedInfo>();

    /// <summary>Protection, one line per faction group whose dues are current — since then your stalls
    /// in that group's systems pay nothing. Grouped by the faction that holds peace, wherever it is
    /// spoken here (a satellite's).</summary>
    [Field(5, MaxLength = 8)] public ProtectionInfo[] Protection { get; init; } = System.Array.Empty<ProtectionInfo>();

    /// <summary>The peoples spaces your people's governments govern — what they will and will not carry,
    /// and what their own cargo they have committed carries there through an inspection (§1.8, §7.4).</summary>
    [Field(6, MaxLength = 96)] public PeopleSpaceInfo[] Peoples { get; init; } = System.Array.Empty<PeopleSpaceInfo>();

    /// <summary>Recent civil war between your people's governments: members mid-disorder, a secession
    /// declared and not yet born, or a restoration's grace running. Each the wartime grace the
    /// citizens' licence settlement honours through the grace — display only, carrying no standing.</summary>
    [Field(7, MaxLength = 32)] public string[] CivWars { get; init; } = System.Array.Empty<string>();
}

/// <summary>One standing line. Level is the tier and rank reached in that faction; LevelWord is a
/// precomputed word (zero of neutral plus the seven rising); RankTitle is set only while a member;
/// Name is set when it differs from the map code.</summary>
[Message(1502)]
public sealed record FactionStandingInfo
{
    /// <summary>The 3-char code — a display or map code, never an address.</summary>
    [Field(1, MaxLength = 16)] public string Faction { get; init; } = "";

    /// <summary>
    /// Held as a double, so a standing can carry fractions that the integer Rank cannot.
    /// </summary>
    [Field(2)] public double Points { get; init; }

    /// <summary>
    /// An unset value reads as the enum's zero member, because value-type properties in a record
    /// default to zero.
    /// </summary>
    [Field(3)] public StandingLevelCode Level { get; init; }

    /// <summary>0..6; 0 standing, 6 quasi-governmental.</summary>
    [Field(4)] public int Rank { get; init; }

    /// <summary>
    /// Read together with RankTitle, which its summary leaves empty while this is false. A client
    /// should not expect a title for a non-member.
    /// </summary>
    [Field(5)] public bool Member { get; init; }

    /// <summary>
    /// Zero when unset, as with every numeric field in these messages. The view has no separate
    /// marker to tell an absent cap from a cap of zero.
    /// </summary>
    [Field(6)] public int MaxMissionTier { get; init; }

    [Field(7)] public double KRep { get; init; }

    /// <summary>zero of neutral, else .. perfect — the 0..6 rising</summary>
    [Field(8, MaxLength = 24)] public string LevelWord { get; init; } = "";

    /// <summary>the member's rank title; empty while not a member</summary>
    [Field(9, MaxLength = 24)] public string RankTitle { get; init; } = "";

    /// <summary>the faction's name, when it differs from the code</summary>
    [Field(10, MaxLength = 48)] public string Name { get; init; } = "";
}

/// <summary>One faction order against the character: a bounty for an uncleared record, and the fine
/// (if levied) that would end it. The faction is a 3-char code on a map (see §4.5 at <see cref="FactionStandingInfo.Faction"/>).</summary>
[Message(1503)]
public sealed record WantedInfo
{
    /// <summary>
    /// Uses the same 16-character cap as FactionStandingInfo.Faction, StandingView.Primary and
    /// FactionCommand.Faction. Any code that fits one of them fits the others, so codes can be
    /// matched across these messages.
    /// </summary>
    [Field(1, MaxLength = 16)] public string Faction { get; init; } = "";

    /// <summary>0 while fleeing (no expiry: submit to the law or keep running).</summary>
    [Field(2)] public long UntilUnixSeconds { get; init; }

    /// <summary>0 if none levied.</summary>
    [Field(3)] public long Fine { get; init; }
}

/// <summary>Protection current from one faction group (§4.1). Since the server converts each paid
/// period to its own clock — player-skipped time earns nothing — the seconds here and in
/// <see cref="StandingView.PrimaryFreeUnixSeconds"/> are the character's forward reading of those
/// times, and a client that wants to display one must convert forward through its own changes.</summary>
[Message(1504)]
public sealed record ProtectionInfo
{
    /// <summary>The faction group, as <see cref="FactionCommand.Faction"/> names it — its own current
    /// code, so an announced renaming never invalidates what the player has paid for.</summary>
    [Field(1, MaxLength = 16)] public string Group { get; init; } = "";

    /// <summary>The system the purchase was made in — its own reading until told otherwise.</summary>
    [Field(2)] public uint SystemId { get; init; }

    /// <summary>The forward reading of when the protection ends.</summary>
    [Field(3)] public long UntilUnixSeconds { get; init; }

    /// <summary>What the next period costs in this system — for one's own systems, one's own, read by
    /// the clock the character knows (vassal's own pay, no controller of their terms): zero upholds
    /// the record, and a wholly unpaid one costs a full period's scaled dues.</summary>
    [Field(4)] public long PriceHere { get; init; }
}

/// <summary>The faction verbs a client may command (§4.1) — the decisions an actuated faction makes,
/// collapsed to the characters' named facts. The reasoning stays the server's: the server derives the
/// target's threat tier, conservativity, tension and inferred kind from its economies and ledger.
/// Buying protection is <c>PurchaseCommand</c> Protection.</summary>
[Message(1505)]
public sealed record FactionCommand
{
    /// <summary>
    /// Unlike the string fields here, this has no initializer, so a sender that never sets it sends
    /// the type's default value.
    /// </summary>
    [Field(1)] public System.Guid CommandId { get; init; }

    /// <summary>
    /// Kind decides whether LeaveWarring matters. That field's summary limits it to
    /// RescindMembership, so setting it alongside any other verb is documented as ignored.
    /// </summary>
    [Field(2)] public FactionCommandCode Kind { get; init; }

    /// <summary>The commanded faction's 3-char code — its name in the player's space, which the
    /// server resolves to the authority's own key; the code is a map rendering, never an address
    /// the server trusts.</summary>
    [Field(3, MaxLength = 16)] public string Faction { get; init; } = "";

    /// <summary>RescindMembership only: destroy the character's equipment the price papers will not
    /// cover (§5.4) — the one price a player pays in a crew rather than in a fine. Ignored for
    /// every other verb.</summary>
    [Field(4)] public bool LeaveWarring { get; init; }
}

/// <summary>A faction law point, announced once to the character in the system. A fine as notified
/// is a hypothesis the per-character ledger checks at its own horizon (§4.2, §7.5).</summary>
[Message(1506)]
public sealed record LawNotice
{
    /// <summary>
    /// Kind decides which later fields mean anything. Amount is for fine notices, Name and Points
    /// are for SystemHostility, and UntilUnixSeconds is for BribeComplete. Fields a kind does not
    /// use are left at their defaults, zero or the empty string.
    /// </summary>
    [Field(1)] public LawNoticeCode Kind { get; init; }

    /// <summary>The faction's 3-char code — a map rendering the playing cast shares; players resolve
    /// their name through the code from their own galaxy data, like every map faction.</summary>
    [Field(2, MaxLength = 16)] public string Faction { get; init; } = "";

    /// <summary>Fine notices only: the amount the levy hypothesis is checked for, at the same horizon.</summary>
    [Field(3)] public long Amount { get; init; }

    /// <summary>SystemHostility only: the area's name.</summary>
    [Field(4, MaxLength = 32)] public string Name { get; init; } = "";

    /// <summary>SystemHostility only: the area's current points; the notice rises back through −30,
    /// falls clear on the way to −43 (the hub: −60), and leaves what was not announced unannounced.</summary>
    [Field(5)] public double Points { get; init; }

    /// <summary>BribeComplete only: <see cref="EpochCalibration"/>.<c>Now</c> by the emitter's clock.
    /// A client holding its own skew (<see cref="TimeView.UnixSeconds"/> against local now) shows the
    /// mark in its own space, exactly as standings are shown.</summary>
    [Field(6)] public long UntilUnixSeconds { get; init; }
}
