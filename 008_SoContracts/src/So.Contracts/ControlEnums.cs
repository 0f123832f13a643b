namespace So.Contracts;

/// <summary>Commands for the alert relay itself.</summary>
public enum AlertCommandCode
{
    /// <summary>
    /// Members take implicit values from 0, so inserting a member renumbers every later one.
    /// </summary>
    EmailOn,     // turn email alerts back on
    EmailOff,    // turn email alerts off
    PushOffAll,  // silence push notifications for every subscriber
    StopAll,     // stop the whole relay
    NotifyOwn,
}
