using Vortice.DXGI;

namespace So.Client.Gfx;

/// <summary>
/// Which graphics adapter the client renders through. A multi-GPU machine should get
/// its strongest GPU; the user can override by index or name, and every adapter can be
/// listed at boot.
/// </summary>
public static class AdapterChoice
{
    public const uint Nvidia = 0x10DE;
    public const uint Amd = 0x1002;
    public const uint Intel = 0x8086;

    /// <summary>One card in the boot listing. <c>Software</c> marks a software adapter
    /// (Microsoft Basic Render Driver), so the pick skips it — also when a user asks for
    /// it by index.</summary>
    public readonly record struct Card(int Index, string Name, uint VendorId, long DedicatedMb, bool Software);

    /// <summary>The pick from a listing. <paramref name="asked"/> is a user override: a listing
    /// index ("1") or a name substring ("nvidia") — unmatchable text falls through to the
    /// heuristic. The heuristic: the first card in the DXGI 1.6 high-performance order, else
    /// the card with the most dedicated memory (lowest index on a tie). Null when no hardware
    /// card exists.</summary>
    public static Card? Pick(IReadOnlyList<Card> cards, IReadOnlyList<int> byPreference, string? asked = null)
    {
        // Software cards are dropped before the override is read, so asking for one by index or
        // name falls through to the automatic choice.
        var hw = cards.Where(c => !c.Software).ToList();
        if (hw.Count == 0) return null;
        if (!string.IsNullOrWhiteSpace(asked))
        {
            // FirstOrDefault on this struct yields a default Card with a null Name when nothing
            // matches, so the Name pattern tells a hit from a miss.
            if (int.TryParse(asked, out var idx) && hw.FirstOrDefault(c => c.Index == idx) is { Name: not null } byIdx)
                return byIdx;
            // A numeric ask that matches no index is still tried as a name substring.
            if (hw.FirstOrDefault(c => c.Name.Contains(asked, StringComparison.OrdinalIgnoreCase)) is { Name: not null } byName)
                return byName;
            // Unmatchable text: use the automatic choice below.
        }
        foreach (var idx in byPreference)
            if (hw.FirstOrDefault(c => c.Index == idx) is { Name: not null } pref)
                return pref;
        return hw.OrderByDescending(c => c.DedicatedMb).ThenBy(c => c.Index).First();
    }

    /// <summary>The boot listing: the factory's adapter walk, and the DXGI 1.6
    /// high-performance order mapped onto that listing's indices. Adapters come back as
    /// live COM objects for the caller to open and dispose.</summary>
    public static (List<Card> Cards, List<int> ByPreference, List<IDXGIAdapter1> Adapters) List(IDXGIFactory1 factory)
    {
        var cards = new List<Card>();
        var adapters = new List<IDXGIAdapter1>();
        // Enumeration stops at the first failed index, so the position in both lists always equals
        // Card.Index.
        for (uint i = 0; factory.EnumAdapters1(i, out var a).Success && a is not null; i++)
        {
            var desc = a.Description1;
            adapters.Add(a);
            // Bytes to whole MiB, truncated: 8589934592 bytes gives 8192.
            cards.Add(new Card((int)i, desc.Description.Trim(), desc.VendorId,
                (long)(desc.DedicatedVideoMemory / (1024 * 1024)),
                (desc.Flags & AdapterFlags.Software) != 0));
        }
        var pref = new List<int>();
        try
        {
            // Null before DXGI 1.6, leaving the preference order empty.
            using var f6 = factory.QueryInterfaceOrNull<IDXGIFactory6>();
            if (f6 is not null)
                for (uint i = 0;
                     f6.EnumAdapterByGpuPreference<IDXGIAdapter1>(i, GpuPreference.HighPerformance, out var a).Success && a is not null;
                     i++)
                {
                    // Copy the LUID before disposing. This is a separate COM object, so it is
                    // matched to the listing by LUID, not by reference.
                    var luid = a.Description1.Luid;
                    a.Dispose();
                    var idx = adapters.FindIndex(x => { var d = x.Description1; return d.Luid.Equals(luid); });
                    if (idx >= 0) pref.Add(idx);
                }
        }
        catch (Exception) { pref.Clear(); }   // no preference order then
        return (cards, pref, adapters);
    }

    public static string Describe(IEnumerable<Card> cards) =>
        string.Join("; ", cards.Select(c => $"{c.Index} {c.Name} {c.DedicatedMb} MB{(c.Software ? " (software)" : "")}"));
}
