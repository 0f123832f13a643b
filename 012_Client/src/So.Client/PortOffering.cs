using So.ClientCore;
using So.Sim.World;
using So.UI;

namespace So.Client;

/// <summary>What a port has for this visit: whether it is restricted, its trade, its workshop and its
/// online services with the live set, whether it gives shelter, and its bar with whether the bar
/// can be built.</summary>
internal readonly record struct PortOffer(bool Restricted, bool Trade, bool Workshop, bool Online, IReadOnlySet<string>? Live = null,
    bool Shelter = false, string? Bar = null, bool BarBuild = false);
