/*
 * Forwards each throat lookup to the given ThroatBook, or computes it from the galaxy through
 * Wormholes when the book is null.
 */
namespace So.Sim.World;

public static class Throats
{
    public static Throat In(Galaxy galaxy, ThroatBook? book, uint system, long tick)
    {
        // The null book is the only branch that uses the galaxy.
        if (book is null)
            return Wormholes.In(galaxy, system, tick);

        return book.In(system, tick);
    }

    public static Throat Of(Galaxy galaxy, ThroatBook? book, int line, long cycle)
    {
        if (book is null)
            return Wormholes.Of(galaxy, line, cycle);

        return book.Of(line, cycle);
    }

    public static IEnumerable<Throat> Open(Galaxy galaxy, ThroatBook? book, long tick)
    {
        if (book is null)
            return Wormholes.Open(galaxy, tick);

        return book.Open(tick);
    }
}
