using System.Collections.Generic;
using System.Linq;

namespace So.Sim.Fitting;

/// <summary>
/// Species socket builds: propulsion, power and reactor sockets are never
/// traded. The largest tradeable socket shrinks one size; frames whose
/// tradeable sockets are all the smallest size instead lose their last mining
/// socket, else utility, weapon, then cargo socket.
/// </summary>
public static class VolumeBuilder
{
    public static readonly IReadOnlySet<string> Species =
        new HashSet<string>(["organic", "tithers", "kepporan", "murmuration"]);

    public static bool Has(string species) => Species.Contains(species);

    /// <summary>The species template with its largest tradeable socket one
    /// size down (or one small socket removed), or unchanged when none is tradeable.</summary>
    public static IReadOnlyList<SocketDef> Apply(IReadOnlyList<SocketDef> template)
    {
        // Only the first accepted kind decides tradeability. Sockets that accept nothing are never
        // tradeable.
        bool Tradeable(SocketDef s) => s.Accepts.Count > 0 && s.Accepts[0].Kind
            is not ModuleKind.Engine;
        var spare = template.Select((s, i) => (Socket: s, Index: i)).Where(x => Tradeable(x.Socket)).ToArray();
        // This returns the caller's own list, not a copy. The same applies at the end of the
        // method.
        if (spare.Length == 0) return template;
        var largest = spare.Max(x => x.Socket.Accepts.Max(a => a.Size));
        var outp = template.ToList();
        if (largest > ModuleSize.S)
        {
            // Drive tank: the last of the largest sockets, one size down.
            var (s, i) = spare.Last(x => x.Socket.Accepts.Max(a => a.Size) == largest);
            // Only entries of the largest size shrink, and the socket keeps its slot. The
            // decrement relies on consecutive ModuleSize values. Since only sizes above S reach
            // here, the result stays at S or above.
            outp[i] = s with
            {
                Accepts = s.Accepts.Select(a => a.Size == largest
                    ? a with { Size = (ModuleSize)((byte)largest - 1) }
                    : a).ToArray(),
            };
            return outp;
        }
        // Smallest-size frames drop their last mining socket — or, failing
        // that, their last utility, weapon, then cargo socket.
        ModuleKind[] regime = [ModuleKind.Mining, ModuleKind.Utility, ModuleKind.Weapon, ModuleKind.Cargo];
        foreach (var kind in regime)
        {
            // The weapon pass skips sockets that also accept mining.
            var pick = spare.LastOrDefault(x => x.Socket.Accepts.Any(a => a.Kind == kind)
                && !(kind == ModuleKind.Weapon && x.Socket.Accepts.Any(a => a.Kind == ModuleKind.Mining)));
            if (kind == ModuleKind.Mining)
                pick = spare.LastOrDefault(x => x.Socket.Accepts.Any(a => a.Kind == ModuleKind.Mining));
            // When nothing matches, LastOrDefault returns a default tuple whose Socket is null.
            if (pick.Socket is not null)
            {
                // Removing a socket shifts every later socket down one index.
                outp.RemoveAt(pick.Index);
                return outp;
            }
        }
        return template;
    }

    /// <summary>The hull's SEU budget: sum of non-outfit socket capacities.</summary>
    public static double Seu(IEnumerable<SocketDef> sockets)
        => sockets.Where(s => s.Accepts.Count > 0 && !s.IsOutfit)
            .Sum(s => HullCatalog.Seu(s.Accepts.Max(a => a.Size)));
}
