namespace So.Contracts;

/// <summary>The obvious reading of a symbol.</summary>
public enum AlienIntent
{
    None,
    Greeting,
    Offer,
    Warning,
    Notice,
    Farewell,
    Demand,
}

/// <summary>What a run of symbols stands for. Not a word-for-word mapping.</summary>
public enum AlienRunKind
{
    Word,
    Number,
    Name,
    Punctuation,
    Heard,
    Unknown,
    /// <summary>
    /// This is the last member, so inserting a member anywhere earlier would shift the implicit
    /// values of every member after it.
    /// </summary>
    WordStart,
}
