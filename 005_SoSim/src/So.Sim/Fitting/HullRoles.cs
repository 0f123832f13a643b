namespace So.Sim.Fitting;

/// <summary>
/// The eleven hull roles a build is tuned for, and the speed/thrust/turn band a spec on
/// such a hull is held to. Chosen by the class's own tags rather than by a name or an
/// index, so a new class of a known role is tuned like the others, and one with no flight
/// tag falls to Workboat.
/// </summary>
public static class HullRoles
{
    /// <summary>The eleven roles a hull falls into. These are the builds, and the cargo is
    /// what a build carries rather than a separate hull.</summary>
    public enum Role : byte
    {
        /// <summary>
        /// Each role's value is its declaration position, Fast 0 to BulkCapital 10, and For reads
        /// Bands at that index, so this enum and the Bands rows must stay in the same order.
        /// </summary>
        Fast,
        Fighter,
        /// <summary>A mining boat: collectors, scoops and a mass deriction.</summary>
        Workboat,
        LightUtility,
        /// <summary>A capital screen: goods, no personnel, hull and shield above the present field.</summary>
        Escort,
        LightFreight,
        Line,
        MediumFreight,
        HeavyWork,
        Capital,
        /// <summary>The capital built for bulk rather than defence.</summary>
        BulkCapital,
    }

    /// <summary>The speed, thrust and turn factors a role's band pins, and the speed range
    /// a spec on such a hull is held to. MinFlip/MaxFlip pin the 180-degree flip time,
    /// which is speed-independent (mass / torque), so it is checked at the hull as built.
    /// The two are the same line, Roles.A1 table 1: the rule of the fleet and the rule of
    /// a spec on each hull.</summary>
    public sealed record Band(Role Role, double Speed, double Thrust, double Turn,
        double MinSpeed, double MaxSpeed, double MinFlip, double MaxFlip);

    /// <summary>The eleven bands, one per role. The speed, thrust and turn factors are the
    /// hull-speed factors - the same multipliers the build applies to the hull as built -
    /// and the class base is 1. The courier's 0.9 below is not from this field: its flip
    /// runs down the slow line, so it buys its higher speed at the cost of agility.</summary>
    private static readonly Band[] Bands =
    [
        new(Role.Fast,       1.00, 1.00, 1.00, 1.15, 1.95, 0.6, 2.2),
        new(Role.Fighter,    1.00, 1.00, 1.00, 1.00, 1.80, 0.6, 1.8),
        new(Role.Workboat,   1.00, 6 / 7.0, 0.9, 0.95, 1.30, 1.2, 2.3),
        new(Role.LightUtility,    1.00, 1.00, 1.00, 0.80, 1.20, 1.2, 3.0),
        new(Role.Escort,     1.00, 1.00, 1.00, 0.80, 1.15, 1.4, 3.6),
        new(Role.LightFreight,    0.85, 0.85, 1.00, 0.65, 0.95, 1.8, 4.0),
        new(Role.Line,       1.00, 1.00, 1.00, 0.65, 1.05, 3.0, 8.0),
        new(Role.MediumFreight,   0.80, 0.80, 1.00, 0.50, 0.78, 2.4, 6.5),
        new(Role.HeavyWork,   0.85, 0.85, 1.00, 0.45, 0.65, 5.0, 9.0),
        new(Role.Capital,    1.00, 1.00, 1.00, 0.35, 0.70, 6.5, 21),
        new(Role.BulkCapital,     0.80, 0.80, 1.00, 0.20, 0.45, 10, 31),
    ];

    /// <summary>Which role each class's tags name - the same test every table in this
    /// package uses, so the hull's role is read from its own data. Fastest first, so a
    /// hull that is both (none is today) takes the role it flies as.</summary>
    private static readonly (string Trait, Role Role)[] ByTrait =
    [
        (HullTraits.FlightFast, Role.Fast), (HullTraits.FlightFighter, Role.Fighter),
        (HullTraits.FlightLightUtility, Role.LightUtility), (HullTraits.FlightEscort, Role.Escort), (HullTraits.FlightLightFreight, Role.LightFreight),
        (HullTraits.FlightLine, Role.Line),
        (HullTraits.FlightMediumFreight, Role.MediumFreight),
        (HullTraits.FlightHeavyWork, Role.HeavyWork),
        (HullTraits.FlightCapital, Role.Capital),
        (HullTraits.FlightBulkCapital, Role.BulkCapital),
    ];

    /// <summary>The role a class flies as. Fast wins over Fighter, and a class with no
    /// flight trait is a Workboat.</summary>
    public static Role Of(string className) => Of(HullTraits.Current.Of(className));

    /// <summary>The role of a class's own trait set, read by whichever catalog came from
    /// its tag file rather than by a class name.</summary>
    public static Role Of(IReadOnlySet<string> traits)
    {
        // The first match in ByTrait order wins, so a set holding both flight_fast and
        // flight_fighter is Fast. Workboat has no entry there: it comes only from this fallback,
        // for an empty set, an unknown class, or tags that name no flight role.
        foreach (var (trait, role) in ByTrait)
            if (traits.Contains(trait)) return role;
        return Role.Workboat;
    }

    /// <summary>The band a role is held to.</summary>
    public static Band For(Role role) => Bands[(int)role];

    /// <summary>The band of the class's role.</summary>
    public static Band For(string className) => For(Of(className));

    /// <summary>All eleven bands, for the gate to load, check and document.</summary>
    public static IReadOnlyList<Band> All => Bands;

    /// <summary>Roles.A1: no unbuilt hull below T6; capital 1.25/1.17, bulk capital 1.5/1.23, no others.</summary>
    public static double T6Turn(int tier, string className) => T6Turn(tier, Of(className));

    /// <summary>
    /// Below tier 6 every role stays at 1.0, and from tier 6 up only Capital and BulkCapital
    /// change. A tier 7 Capital turns at 1.25 times, and a tier 5 Capital at 1.0.
    /// </summary>
    public static double T6Turn(int tier, Role role) => tier < 6 ? 1.0 : role switch
    {
        Role.Capital => 1.25,
        Role.BulkCapital => 1.5,
        _ => 1.0,
    };

    /// <summary>
    /// The role comes from HullTraits.Current, so an unlisted class is a Workboat and gets 1.0 at
    /// any tier.
    /// </summary>
    public static double T6Thrust(int tier, string className) => T6Thrust(tier, Of(className));

    /// <summary>
    /// Same tier gate as T6Turn with the thrust pair: a tier 6 BulkCapital gives 1.23, and any
    /// other role gives 1.0.
    /// </summary>
    public static double T6Thrust(int tier, Role role) => tier < 6 ? 1.0 : role switch
    {
        Role.Capital => 1.17,
        Role.BulkCapital => 1.23,
        _ => 1.0,
    };

    /// <summary>The pinned speed factor of a class's role (the courier keeps its own 0.9, below).</summary>
    public static double SpeedFactor(string className) => SpeedFactor(className, Of(className));

    /// <summary>The pinned speed factor of a role (the courier keeps its own 0.9, below).</summary>
    public static double SpeedFactor(string className, Role role) => className == "courier" ? 0.9 : For(role).Speed;

    /// <summary>The pinned thrust factor of a class's role (the courier keeps its own 0.9, below).</summary>
    public static double ThrustFactor(string className) => ThrustFactor(className, Of(className));

    /// <summary>The pinned thrust factor of a role (the courier keeps its own 0.9, below).</summary>
    public static double ThrustFactor(string className, Role role) => className == "courier" ? 0.9 : For(role).Thrust;
}
