using System.Reflection;

namespace So.Client;

/// <summary>What this build calls itself where it reports to the studio's services (crash
/// reports, bug reports, the QA ledger): the assembly's informational version, the commit
/// suffix dropped, or "dev" for a build that carries none.</summary>
internal static class Cloud
{
    public static string Version { get; } =
        typeof(Cloud).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion is { Length: > 0 } v
            ? v.Split('+')[0] : "dev";
}
