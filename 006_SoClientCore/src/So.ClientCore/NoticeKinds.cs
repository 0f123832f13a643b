namespace So.ClientCore;

/// <summary>How loud a notice is, quietest first: a run of parts takes the loudest of them
/// (<see cref="NoticeStack.Incident"/>).</summary>
public enum NoticeLevel : byte
{
    Info, Good, Note, Work, Check, Warning, Trouble, Urgent,
}

/// <summary>What a notice is about, for the button that goes to it.</summary>
public enum NoticeSubject
{
    None, Body, Hull, Ship, Fleet, Cargo, Court, Custody, Exploration, Incident, Mail, Sentence, Territory, Trader,
}
