/*
 * Three immutable records that compare equal whenever all their fields match.
 */
using So.Sim.Mining;

namespace So.Client
{
    public sealed record ArtFile(string Path, bool Dds);

    public sealed record WorldPictureKey(string People, string Stage, string Group);

    /// <summary>
    /// Ore may be null, so an entry need not name an ore type.
    /// </summary>
    public sealed record OreArt(string Key, OreType? Ore, string File, float Luminance);
}
