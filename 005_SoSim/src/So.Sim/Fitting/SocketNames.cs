namespace So.Sim.Fitting;

// How a socket NAME reads to a human: "socket_outfit_paint.r1c6" reads
// "Internal paint · r1c6". Visible geometry names pass through with the
// conventional prefix dropped.
public static class SocketNames
{
    /// <summary>
    /// Only names with this prefix count as internal.
    /// </summary>
    public const string OutfitPrefix = "socket_outfit_";

    public static bool IsInternal(string socket) => socket.StartsWith(OutfitPrefix, StringComparison.Ordinal);

    public static string Label(string socket)
    {
        if (IsInternal(socket))
        {
            var rest = socket[OutfitPrefix.Length..];
            var dot = rest.IndexOf('.');
            // Only the first dot splits; "socket_outfit_paint" reads "Internal paint".
            return dot < 0 ? $"Internal {rest}" : $"Internal {rest[..dot]} · {rest[(dot + 1)..]}";
        }

        // "socket_nose_gun" reads "Nose gun"; an empty name comes back empty.
        var bare = socket.StartsWith("socket_", StringComparison.Ordinal)
            ? socket["socket_".Length..] : socket;
        bare = bare.Replace('_', ' ');
        return bare.Length == 0 ? bare : char.ToUpperInvariant(bare[0]) + bare[1..];
    }
}
