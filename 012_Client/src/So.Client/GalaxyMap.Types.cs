using System.Collections.Generic;
using System.Linq;
using So.ClientCore;
using So.UI;

namespace So.Client;

public sealed partial class GalaxyMap : IFullPanel
{
    // The territory overlay's rendered RGBA plus what it needs to be re-blitted
    // under the current view (its Box).
    internal sealed record TerritoryPicture(byte[] Rgba, int W, int H,
        (double X0, double Y0, double X1, double Y1) Box, int Level, int Version,
        int[] Idx, uint[] Rgb, double Ms);

    internal readonly record struct MapRoute(IReadOnlyList<uint> Systems, IReadOnlyList<uint> Via,
        IReadOnlySet<uint> FuelStops, double Tolls, bool FuelShort)
    {
        /// <summary>
        /// Only nonzero Via entries are counted, so a zero entry is a leg that does not count as a
        /// gate leg.
        /// </summary>
        public int GateLegs => Via.Count(v => v != 0);
        /// <summary>
        /// Shared empty route with no systems, zero tolls and FuelShort false.
        /// </summary>
        public static readonly MapRoute None = new([], [], new HashSet<uint>(), 0, false);
    }
}

public readonly record struct TerritoryOwner(string Key, string Name, uint Rgb);
