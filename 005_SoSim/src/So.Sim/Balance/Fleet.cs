using So.Catalog;

namespace So.Sim.Balance;

// The PlayerSim fleet: player accounts, their money book and the fleet configuration.

/// <summary>One player's account: people, join day, hours per week, hull.</summary>
public sealed class PlayerAgent
{
    public int Id;
    public Guid Account;
    public int Origin;                 // the starting people
    public AgentRole Role, StartRole;
    public PlayProfile Profile;
    public int JoinDay;
    public int Tier;                   // 0 unstarted
    public So.Sim.Fitting.HullSpec Hull;
    public long Credits;
    public double Cargo;               // volume of the goods a trader carries for the current leg
    public int Location;               // the system the player is in
    public int Home;
    public double PlayHours;
    public double Xp;                  // progression XP
    public readonly Dictionary<string, int> Ranks = new(StringComparer.Ordinal); // rank per ladder
    public bool Wanted;
    public readonly So.Sim.Social.StandingBook Standing = new();
    public int Fines;
    public int Losses, Wins, Escapes;  // lifetime counts
    public int Kills;                  // lifetime ships destroyed
    public bool Turned;
    public bool Quit;                  // left play for good before the horizon
    public bool Broke;                 // ran out of money
    public double BrokeHours;

    /// <summary>The player's insurance; PvP losses are not covered.</summary>
    public readonly So.Sim.Loss.InsurancePolicy Policy = new() { PvpCover = false };
    /// <summary>Peoples the player has met and hours per language spoken.</summary>
    public readonly HashSet<int> PeoplesMet = [];
    public readonly Dictionary<int, double> LanguageHours = new();
    public long Earned, Spent;         // lifetime credits earned and spent
    /// <summary>
    /// Each player draws from its own stream, so one player's draws do not shift another's.
    /// </summary>
    public SplitMix Rng;                               // this player's stream, split from the seed
    public readonly List<int> Claims = [];         // claim ids
    public double ModuleSpend;          // lifetime credits on upgrades
    public readonly HashSet<int> Visited = [];   // systems this player has reached
    /// <summary>
    /// There are seven entries, one for each tier index 0 to 6. Any entry still at -1 is a tier the
    /// player has not reached.
    /// </summary>
    public double[] TierHours = [.. Enumerable.Repeat(-1.0, 7)]; // hours played when each tier was reached; -1 until reached
}

/// <summary>A player's money by faucet and sink line, per month and in total.</summary>
public sealed class MoneyBook
{
    /// <summary>The faucet and sink lines of the money taxonomy.</summary>
    public static readonly string[] Faucets = ["npc_market_sales", "mission_rewards", "bounties", "chart_sales", "insurance_payouts", "colony_output", "loot_sales"];
    public static readonly string[] Sinks = ["npc_market_buys", "hulls", "modules", "insurance_premiums", "sale_fees", "refinery_fees", "broker_fees", "fines", "fuel", "repairs", "claims", "upkeep", "deposits_lost"];
    public readonly Dictionary<string, long> Month = new(StringComparer.Ordinal), Total = new(StringComparer.Ordinal);
    public void Add(string what, long credits)
    {
        // A zero amount creates no key, so a line with no movement is absent from Month and Total
        // rather than reading 0. A negative amount subtracts.
        if (credits == 0) return;
        Month[what] = Month.GetValueOrDefault(what) + credits;
        Total[what] = Total.GetValueOrDefault(what) + credits;
    }
}

/// <summary>The fleet configuration: count, origin share and seed. Everything random comes from Seed.</summary>
public sealed record FleetConfig(int Agents, double[] OriginShare, ulong Seed)
{
    public const double SecondsPerJump = 30;
    public const double DockSeconds = 90;
    public const int Reach = 5;
    public static readonly string[] OriginIds = ["sol", "ai", "organic"];
    public static readonly string[] HullPeople = ["sol", "ai", "organic"]; // hull canon per people
    public static readonly double[] HoursPerWeek = [25, 12, 5, 40];
    /// <summary>
    /// These four shares, one for each HoursPerWeek entry, sum to 1.00.
    /// </summary>
    public static readonly double[] ProfileShare = [.15, .45, .35, .05]; // profile mix
    /// <summary>
    /// These eight shares sum to 1.00.
    /// </summary>
    public static readonly double[] RoleShare = [.20, .18, .15, .10, .07, .08, .12, .10]; // career mix, every role a starting share
    /// <summary>
    /// There are two waves, each a tenth of the fleet, joining at day 180 and day 360.
    /// </summary>
    public static readonly (double Share, int AtDay)[] Joiners = [(.10, 180), (.10, 360)];   // players keep arriving: share and join day
    /// <summary>
    /// Each read of Even or Uneven builds a new array, so a caller may change the one it gets
    /// without touching anyone else's.
    /// </summary>
    public static double[] Even => [1d / 3, 1d / 3, 1d / 3];
    public static double[] Uneven => [.6, .25, .15];
}
