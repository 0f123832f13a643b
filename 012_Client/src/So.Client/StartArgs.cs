using System;
using System.Collections.Generic;
using System.Linq;

namespace So.Client;

/// <summary>
/// What the command line asks of a client start, kept pure so it is testable.
///
/// The plain start is the game's front door: it opens on the start-up prompt, and only what the parser cannot
/// defer — the Velopack hook verbs, and lobby bots — skips it. <c>--sign-in</c> exists so a relaunch can ask
/// for the prompt anyway; <c>--no-launcher</c> for the instances that must never show it.
/// </summary>
public static class StartArgs
{
    /// Relaunch as though freshly started, and ask where to begin rather than resuming.
    public const string SignInOption = "--sign-in";

    /// Start as given and never show the prompt: the --bot lobby instances, and anything that must not block.
    public const string NoLauncherOption = "--no-launcher";

    /// <summary>
    /// Prefix match, ignoring case: any argument starting with --velo or --squirrel counts as an
    /// installer hook.
    /// </summary>
    public static bool IsSystem(string arg)
        => arg.StartsWith("--velo", StringComparison.OrdinalIgnoreCase)
           || arg.StartsWith("--squirrel", StringComparison.OrdinalIgnoreCase);

    /// Anything that is not a launcher concern: start the game with the same arguments.
    public static bool IsNormalStart(string[] args) => !args.Any(a => a.StartsWith("--", StringComparison.Ordinal) && !IsSystem(a) && !PlayerOptions.Contains(a));

    /// <summary>
    /// Exact match ignoring case; a value glued on with = does not count.
    /// </summary>
    public static bool SkipsLauncher(string[] args) => args.Contains(NoLauncherOption, StringComparer.OrdinalIgnoreCase);

    /// Back to the start-up prompt from inside a running game: the switches a restart keeps, then the sign-in
    /// flag so the prompt is shown.
    public static string[] BackToLauncher(string[] args)
    {
        string[] fwd = RestartArgs(args);
        // One slot more than the kept switches, for the sign-in flag, which always goes last.
        var argv = new string[1 + fwd.Length];
        int at = 0;
        Array.Copy(fwd, 0, argv, at, fwd.Length); at += fwd.Length;
        argv[at] = SignInOption;
        return argv;
    }

    /// The switches a relaunch keeps, so a restart comes back as the same game.
    public static string[] RestartArgs(string[] args)
    {
        var kept = new List<string>();
        for (int i = 0; i < args.Length; i++)
        {
            // Anything outside PlayerOptions is dropped, and so is a loose value that no kept
            // option consumed.
            if (!PlayerOptions.Contains(args[i])) continue;
            kept.Add(args[i]);
            // A value is taken only if one follows. --bot keeps its next argument only when QaPlan
            // or AgentRunner accepts it as a mode name; otherwise it stays a lone switch.
            if (WithValue.Contains(args[i]) && i + 1 < args.Length) kept.Add(args[++i]);
            else if (args[i].Equals("--bot", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length &&
                     (QaPlan.IsModeName(args[i + 1]) || AgentRunner.IsModeName(args[i + 1])))
                kept.Add(args[++i]);
        }
        return kept.ToArray();
    }

    /// The options the game itself reads, so the relauncher cannot quietly drop one.
    public static readonly IReadOnlySet<string> PlayerOptions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "--content-dir", "--no-update", "--mute", "--bot", "--bot-mode", "--window",
        "--low", "--high", "--fps", "--profile", "--no-focus", "--gpu",
        "--render-scale", "--agent-timeout", "--persona", "--join", "--catalog-key",
    };

    /// The options whose next argument must survive a relaunch with them; anything else is a lone switch.
    private static readonly IReadOnlySet<string> WithValue = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "--content-dir", "--window", "--fps", "--profile", "--bot-mode", "--gpu",
        "--render-scale", "--agent-timeout", "--persona", "--join", "--catalog-key",
    };
}
