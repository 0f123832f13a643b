namespace So.Contracts;

public enum AllianceRoleCode
{
    /// <summary>
    /// Member is zero, so a role left at its default value reads as Member rather than Officer or
    /// Leader.
    /// </summary>
    Member = 0,
    Officer = 1,
    Leader = 2,
}

public enum AllianceCommandCode
{
    /// <summary>
    /// Create is zero, so a command code left at its default value reads as Create. Values run
    /// without gaps from 0 to 26. A new command appended at 27 leaves every existing meaning
    /// unchanged.
    /// </summary>
    Create = 0,
    Invite = 1,
    Accept = 2,
    Decline = 3,
    Leave = 4,
    Kick = 5,
    Promote = 6,
    Demote = 7,
    Deposit = 8,
    Spend = 9,
    OfficersMaySpend = 10,
    /// <summary>A member's pre-authorised share of every deposit.</summary>
    PledgeCapital = 11,
    /// <summary>The whole empire: sectors, treasury, and each member's pledge.</summary>
    EmpireStatus = 12,
    /// <summary>Set your own pledge, as a fraction of your earnings.</summary>
    Pledge = 13,
    /// <summary>Where each member's standing comes from, this week.</summary>
    Portfolio = 14,
    /// <summary>Who governs which sector. Leader only.</summary>
    Governor = 15,
    /// <summary>Ask a member's governor to send its sector's taxes up.</summary>
    Levy = 16,
    // ---- The Crown: the state above the guild -------------------------------
    /// <summary>Put this sector on the Crown's trade lane.</summary>
    CrownDock = 17,
    /// <summary>Offer your guild's military help to another, in the Crown's name.</summary>
    PactOffer = 18,
    /// <summary>Accept another guild's offer.</summary>
    PactAccept = 19,
    /// <summary>End a pact. Either side may; there is no refusal.</summary>
    PactEnd = 20,
    /// <summary>The Crown's dock and its pacts, as this guild can answer them.</summary>
    CrownStatus = 21,
    // ---- Civilisations: allies of allies, which the guild pact stops at -----
    /// <summary>Say to another guild that you will treat its friends as your own.</summary>
    CivPact = 22,
    /// <summary>End a pact of civilisations.</summary>
    CivPactEnd = 23,
    /// <summary>Join a war.</summary>
    CivWar = 24,
    /// <summary>Step out of a war.</summary>
    CivPeace = 25,
    /// <summary>The civilisations this one belongs to, and the wars it is in.</summary>
    CivStatus = 26,
}
