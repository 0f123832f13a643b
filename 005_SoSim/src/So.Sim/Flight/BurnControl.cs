namespace So.Sim.Flight;

/// <summary>
/// <c>DESIGN/MISC.md</c> §31.6 <b>Burn Control</b> (<see cref="Id"/>) — a per-pilot
/// afterburner skill: letting go of a burn early banks the unused ticks, and from
/// Rank 3 a burn is split into a lit part and a banked part that a later light spends.
/// </summary>
public static class BurnControl
{
    public const string Id = "flight.burn_control";

    /// <summary>Lit-state draw multiplier (§31.6 table: 3.0 at R1, 2.6 from R2).</summary>
    public static double BurningDraw(int rank) => rank >= 2 ? 2.6 : 3.0;

    /// <summary>
    /// One light decision — the caller (<see cref="ShipController.Step"/>) owns the
    /// edges: which burn just ignited, which one is still burning.
    /// </summary>
    public static (int Afterburn, int Bank) Light(int afterburn, int bank, bool pressed, HullStats hull)
    {
        // A hull with no afterburner clears both the burn and the bank.
        if (hull.AfterburnerTicks <= 0) return (0, 0);
        var re = hull.AfterburnerTicks;
        // Rank 3 example: 5 afterburner ticks light 3 now and bank 2, so an odd count favours the
        // lit part.
        if (afterburn == 0 && pressed)
            return hull.BurnControl < 3
                ? (re, 0)  // below Rank 3: the whole burn lit at once
                : ((re + 1) / 2, re - (re + 1) / 2);  // Rank 3: half lit now, the rest banked
        // Mid-cooldown with a bank, the bank lights and the remaining cooldown is parked as a
        // negative bank for End to resume.
        if ((afterburn < 0 && bank > 0) && pressed && hull.BurnControl >= 3)
            return (bank, afterburn);  // spend what's banked
        if (afterburn > 0 && !pressed && hull.BurnControl >= 1)
            return End(afterburn, bank, hull);  // Rank 1+: let go early — the unused ticks are banked
        return (afterburn, bank);
    }

    /// <summary>
    /// One countdown step: a lit burn counts down and ends through <see cref="End"/>,
    /// a cooldown counts up to zero.</summary>
    public static (int Afterburn, int Bank) Tick(int afterburn, int bank, HullStats hull)
    {
        // Afterburn sign: positive is lit ticks left, negative is cooldown ticks left, zero is
        // idle.
        if (afterburn > 1) return (afterburn - 1, bank);
        if (afterburn == 1) return End(0, bank, hull);
        // Finishing a cooldown also drops whatever is banked.
        if (afterburn < 0) return afterburn + 1 == 0 ? (0, 0) : (afterburn + 1, bank);
        return (0, bank > 0 ? 0 : bank);
    }

    private static (int Afterburn, int Bank) End(int unused, int bank, HullStats hull)
    {
        var banked = hull.BurnControl >= 1 ? unused : 0;  // Rank 1+: unused ticks shorten the cooldown
        // A parked cooldown resumes less the unused ticks, never below one tick; parked 4 with 1
        // unused gives 3.
        if (bank < 0) return (-Math.Max(1, -bank - banked), 0);
        if (hull.BurnControl >= 3 && bank > 0)
            return (-hull.AfterburnerCooldownTicks, bank + unused);  // Rank 3: the plain cooldown, the remainder stays banked
        // A cooldown of 10 with 3 unused ticks banked becomes 7.
        return (-Math.Max(1, hull.AfterburnerCooldownTicks - banked), 0);
    }
}
