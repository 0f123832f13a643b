namespace So.Sim.World;

/// <summary>
/// One anchor of a Throat -- a real bargain forbearing the canonical line
/// (doc/STAR_CATALOGUE_THROATS.md §3).
/// </summary>
/// <param name="Line">The catalogue line forborne -- displacing a neighbour's star at its end.</param>
/// <param name="System">The System's Id.</param>
/// <param name="Kind">Its own kind of anchor -- neither end's star's class.</param>
/// <param name="Origin">The grid cell a throat's line starts in (-1 for a non-throat anchor): throat
/// construction registers a mirror anchor at the opposite cell, and realization reads this, not its
/// position, to find the line's sole String-end cell-local body to displace (§3.1, §3.5).</param>
public sealed record ThroatAnchor(int Line, uint System, ThroatKind Kind, int Origin = -1);
