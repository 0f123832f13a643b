
namespace So.Contracts;

/// <summary>Grant-specific limits.</summary>
public static class AdminGrantRules
{
    /// <summary>The per-request credit ceiling.</summary>
    public const long MaxCredits = 10_000_000;

    /// <summary>How long a grant may stay pending.</summary>
    public static readonly TimeSpan PendingFor = TimeSpan.FromDays(7);

    /// <summary>The role that may approve a grant.</summary>
    public const AdminRole Approver = AdminRole.Admin;
}
