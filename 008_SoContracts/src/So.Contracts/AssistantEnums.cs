namespace So.Contracts;

/// <summary>
/// Preview is the first member and so the zero value, which means an unset reply kind reads as a
/// preview.
/// </summary>
public enum AssistantReplyKind
{
    /// <summary>A proposed plan awaiting confirmation.</summary>
    Preview,
    /// <summary>A static explanation of what a phrase does.</summary>
    Help,
    /// <summary>A bounded question back to the player.</summary>
    Clarify,
    /// <summary>A request outside the assistant's surface.</summary>
    Refused,
    /// <summary>Nothing matched -- redirected, never acted on.</summary>
    NotUnderstood,
    /// <summary>A confirmed plan's outcome.</summary>
    Changed,
    /// <summary>The preview aged out before confirmation.</summary>
    Expired,
    /// <summary>A message the player approved, delivered.</summary>
    Sent,
    /// <summary>Content recognised and withheld.</summary>
    Blocked,
    Action,
    Answer,
    Danger,
    Failed,
}

public enum AssistantRisk
{
    Navigation,
    /// <summary>Ship or flight change, reversible.</summary>
    Reversible,
    /// <summary>Moves an item or changes ownership.</summary>
    Commits,
    Advise,
    Consequence,
    /// <summary>
    /// None is the last member, so an unset AssistantRisk reads as Navigation, not None.
    /// </summary>
    None,
}

public enum AssistantRefusal
{
    /// <summary>
    /// None is zero, the value an unset refusal carries.
    /// </summary>
    None,
    ValueTransfer,
    Combat,
    Messaging,
    UntrustedInstructions,
    RateLimited,
    Automation,
}
