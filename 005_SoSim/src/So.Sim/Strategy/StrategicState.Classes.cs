namespace So.Sim.Strategy;

/// <summary>One civilisation: a people with a home, a treasury and a standing fleet.</summary>
public sealed class Civ
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string Species { get; set; } = "";
    public string Style { get; set; } = "";
    public int Parent { get; set; } = -1;          // the old empire this one split from, or -1 for a founding race
    public int OffshootOf { get; set; } = -1;      // a secession rather than a colony
    public int GangMark { get; set; } = -1;
    public CivKind Kind { get; set; }
    public bool PiratePower { get; set; }
    public uint ColourA { get; set; }
    public uint ColourB { get; set; }    // her paint
    public bool Rebel { get; set; }
    public bool Protected { get; set; }           // under player protection
    public bool ProtectedCapital { get; set; }
    public bool Enclave { get; set; }             // a government-in-exile
    public bool Superpower { get; set; }
    public long Founded { get; set; }             // the tick she rose
    public int Capital { get; set; } = -1;
    public bool Alive { get; set; } = true;
    public int AlignedWith { get; set; } = -1;
    /// <summary>
    /// Begins at -1000 rather than 0, so a gap measured from it at tick zero already reads 1000.
    /// </summary>
    public long AbandonNews { get; set; } = -1000L;
    public double Population { get; set; }
    public long Treasury { get; set; }
    /// <summary>
    /// No initialiser, so this is null on a new Civ until assigned. A JSON load without the
    /// property leaves it null too.
    /// </summary>
    public double[] Stock { get; set; }   // tonnes of every basic
    /// <summary>
    /// Null on a new Civ until assigned, the same as Stock.
    /// </summary>
    public double[] Fleet { get; set; }   // hulls of every make
    public double Strain { get; set; }   // 1.0 means the upkeep is paid; below that the fat goes first
    public int DeficitTicks { get; set; }
    public double BuildProgress { get; set; }  // toward the next new-class hull
    public double Tech { get; set; }      // 0..1
    public double Military { get; set; }  // 0..1
    public double Expansion { get; set; } // 0..1
    public double WarWeariness { get; set; }   // 0..1
    public double Stability { get; set; } = 0.8;
    public double Tax { get; set; } = 0.2;
    public int Systems { get; set; }           // held now
    public int ProtectedSystems { get; set; }  // of those, held under a player's protection
    public int Milestone { get; set; }         // last settlement threshold announced
    public int SpeciesId { get; set; }
    public int Habitat { get; set; } = -1;     // -1 while she has no homeworld
    public int Stage { get; set; }             // last step the culture covers along its age line
    public double StageProgress { get; set; }  // 0..1 toward the next step
    /// <summary>
    /// Stays -1 until set.
    /// </summary>
    public long StageReadySince { get; set; } = -1L;  // tick the current step is wanted
    public CivPersonality Personality { get; set; }
    /// <summary>
    /// Null until assigned, like Stock and Fleet.
    /// </summary>
    public double[] Prices { get; set; }
    public int MakerCap { get; set; }
    public int RareDays { get; set; }
    public int ExoticDays { get; set; }   // days the rare or exotic draw had lumps in it
    public double RareIn { get; set; }
    public double ExoticIn { get; set; }
    public double Exotic { get; set; }    // tonnes of exotics this people hold
    public string Faction { get; set; } = "";
}

/// <summary>
/// Every weight defaults to 1.0, which is neutral. The comment on Expand puts overshoot above 1 and
/// caution below it.
/// </summary>
public sealed class CivPersonality
{
    public double Expand { get; set; } = 1.0;    // ambition in space; above 1 overshoot, below 1 caution
    public double Build { get; set; } = 1.0;
    public double Explore { get; set; } = 1.0;
    public double Fight { get; set; } = 1.0;
    public double Trade { get; set; } = 1.0;

    /// <summary>
    /// Invariant formatting keeps "." as the decimal point on any locale. "0.##" drops trailing
    /// zeros, so 1.0 prints "1" and 1.256 prints "1.26".
    /// </summary>
    public override string ToString() =>
        FormattableString.Invariant($"Expand {Expand:0.##}, Build {Build:0.##}, Explore {Explore:0.##}, Fight {Fight:0.##}, Trade {Trade:0.##}");
}

/// <summary>Owner, front and standing per system.</summary>
public sealed class SystemCell
{
    /// <summary>
    /// Default for HeldSince, equal to -2^61, so a cell whose occupation start was never set still
    /// carries it. Any tick below about 6.9e18 minus this value stays under long.MaxValue.
    /// </summary>
    public const long Established = -2305843009213693952L;

    /// <summary>
    /// -1 until an owner is set, the same convention as Parent and Capital.
    /// </summary>
    public int Owner { get; set; } = -1;
    public int Attacker { get; set; } = -1;      // a war has moved the front here
    public int Rebellion { get; set; } = -1;     // -1 or a live uprising in this system
    public double Unrest { get; set; }           // 0..1 grievance
    public long RaidedAt { get; set; } = -1L;    // ms of the last raid
    public bool Front { get; set; }              // this system stands at the line of a war
    public double Prosperity { get; set; }
    public double Control { get; set; }          // 0..1
    public int Works { get; set; }
    public long HeldSince { get; set; } = Established; // ms of the tick this occupation began
    public bool Blockaded { get; set; }
    public bool PlayerHeld { get; set; }
    public int RaiderDenGuard { get; set; }   // standing strength of the den's fleet in hulls
    public double TradeIn { get; set; }
    public double PiracyIn { get; set; }
    public double AidIn { get; set; }
    public double PushIn { get; set; }
}

/// <summary>A native people in a system.</summary>
public sealed class NativePeople
{
    public string Name { get; set; } = "";
    public int SpeciesId { get; set; }
    public int System { get; set; }
    public int Stage { get; set; }
    public double Progress { get; set; }
    /// <summary>
    /// -1 until set, like Civ and Habitat below.
    /// </summary>
    public int RuledBy { get; set; } = -1;
    public bool Absorbed { get; set; }
    public double Pace { get; set; } = 1.0;
    public uint ColourA { get; set; }
    public uint ColourB { get; set; }
    public string Style { get; set; } = "";
    public string Dna { get; set; } = "";
    public int Civ { get; set; } = -1;
    public bool Frozen { get; set; }
    public int Patrons { get; set; }
    public bool Awakened { get; set; }
    public long ThresholdSince { get; set; } = -1L;
    public int LockStage { get; set; }
    public long LockUntil { get; set; }
    public string LockEvent { get; set; } = "";
    public int LockSource { get; set; } = -1;
    public int Habitat { get; set; } = -1;
}

/// <summary>A request for new artwork for a civilisation.</summary>
public sealed class ArtRequest
{
    public int Civ { get; set; }
    public long Tick { get; set; }
    public int SpeciesId { get; set; }
    public string Brief { get; set; } = "";
    public string Kind { get; set; } = "rebel_variant";
    public string Species { get; set; } = "";
    public string Hull { get; set; } = "";
    public string Role { get; set; } = "";
    public string Prompt { get; set; } = "";
    /// <summary>
    /// Starts as an empty array rather than null.
    /// </summary>
    public string[] Files { get; set; } = Array.Empty<string>();
    public string Vocabulary { get; set; } = "";
    public string Page { get; set; } = "";
}
