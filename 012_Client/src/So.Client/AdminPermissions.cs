// Which staff commands the server lets this person use: AdminStatus carries
// the first 32 actions as bits of Allowed (bit n = action n) and any action
// numbered from 32 up listed in More.

using So.Contracts;

namespace So.Client;

public static class AdminPermissions
{
    public static bool Allowed(uint allowed, uint[] more, AdminAction action)
    {
        uint n = (uint)action;
        // Action 5 tests mask 32; actions from 32 up are searched in more, which must then be
        // non-null.
        if (n < 32) return (allowed & (1u << (int)n)) != 0;
        return Array.IndexOf(more, n) >= 0;
    }
}
