namespace So.ClientCore.Bot;

/// <summary>
/// Controls the agent is never allowed to click, enforced on the client where the agent runs.
/// </summary>
public static class AgentRules
{
    /// <summary>
    /// Matched as prefixes, so "admin" also blocks any id that merely begins with it.
    /// </summary>
    public static readonly string[] ForbiddenPrefixes =
    [
        "store.", "account.", "signout", "quit", "admin", "keybind", "controls.bind",
        "gamemenu.store", "gamemenu.quit", "gamemenu.switch", "gamemenu.report", "gamemenu.bot",
        "settings.tab.account", "report.",
    ];

    /// <summary>
    /// Case-insensitive; any id containing ".delete" is also blocked, and a null id throws.
    /// </summary>
    public static bool IsForbiddenClick(string id) => ForbiddenPrefixes.Any(p => id.StartsWith(p, StringComparison.OrdinalIgnoreCase))
        || id.Contains(".delete", StringComparison.OrdinalIgnoreCase);
}
