namespace So.Sim.World;

/// <summary>
/// Can you go down? The client reads HOW and WHERE (chart 17c §2): a
/// Port with a pad, a Scenic world you can look at but not set foot on,
/// or no landing at all, checked by the server before a ship is allowed
/// to descend.
/// </summary>
public static class LandingRules
{
    /// <summary>
    /// NoLanding while SystemBody.Restricted. Else a Station is a port;
    /// a Dangerous PlanetClass (a giant, Lava, a ToxicGreenhouse) is none
    /// however the hand-made set is spelt; else a hand-made port, or a
    /// body whose So.Sim.Colonies.ColonyRules.NaturalQuality clears zero:
    /// Port; else Scenic.
    /// </summary>
    public static LandingClass Of(SystemBody b)
        => b.Restricted ? LandingClass.NoLanding
         : b.Kind == BodyKind.Station ? LandingClass.Port
         : Dangerous(b.Class) ? LandingClass.NoLanding
         : So.Sim.Colonies.ColonyRules.NaturalQuality(b) > 0 || HandMadePort(b.Name)
             ? LandingClass.Port
             : LandingClass.Scenic;
    /// <summary>
    /// How a body hosts people AT ALL (chart 17c J18 §5): Stations are
    /// always Walk; a hand-made port is Walk when the system's holder is
    /// of these people (null people meaning "sol"); otherwise Walk where
    /// the body's fit for the people reaches 0.5, ShipBound below.
    /// </summary>
    public static So.Sim.Colonies.StayKind Stay(string people, SystemBody b,
                                                         string systemFaction)
    {
        // This check comes before the hand-made check, so a station is Walk for any people, and it
        // never reaches the fit check.
        if (b.Kind == BodyKind.Station) return So.Sim.Colonies.StayKind.Walk;
        // A hand-made port keeps its authored look for its own faction's
        // people: they skip the fit gate. Everyone else goes through the
        // same fit decision fresh worlds do.
        if (HandMadePort(b.Name)
            && So.Sim.Colonies.WorldFit.PeopleOfHolder(systemFaction)
               == (people ?? "sol")) return So.Sim.Colonies.StayKind.Walk;
        // The threshold is inclusive, so a fit of exactly 0.5 gives Walk.
        return So.Sim.Colonies.WorldFit.For(people, b) >= 0.5
             ? So.Sim.Colonies.StayKind.Walk : So.Sim.Colonies.StayKind.ShipBound;
    }
    /// <summary>The giants and the hot worlds: any giant, Lava, and
    /// ToxicGreenhouse (the Venus analogue) allow no landing.</summary>
    public static bool Dangerous(PlanetClass c)
        => So.Sim.Territory.TerritoryRules.IsGiant(c)
        || c is PlanetClass.Lava or PlanetClass.ToxicGreenhouse;
    /// <summary>A hand-made port keeps its look whatever its climate
    /// numbers say: any name listed in EconomyCatalog's BodyClasses
    /// (chart 3.0f TH4).</summary>
    public static bool HandMadePort(string name)
        => So.Sim.Economy.EconomyCatalog.Default.BodyClasses
            .ContainsKey(name);

    /// <summary>The words the shell can show verbatim, locale-light
    /// like D20's CannotGroundReason.</summary>
    public static string Words(LandingClass c) => c switch
    {
        LandingClass.Port => "Port",
        LandingClass.Scenic => "Scenic world: survey and sampling, no port",
        _ => "No landing: orbit only (scan, sample, skim)",
    };
}
