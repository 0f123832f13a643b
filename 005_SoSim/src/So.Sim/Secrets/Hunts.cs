/*
 * Holds the data for hunts. HuntDef is one definition with string-coded settings and a pool of
 * HuntGood rows. HuntState is one running instance that records its origin and target, its leg
 * counter, its start and close times, and free-form string variables. The only logic here is three
 * derived properties: the tier code, whether the target is a system, and whether the instance is
 * still open.
 */
namespace So.Sim.Secrets;

/// <summary>A hunt definition.</summary>
public sealed class HuntDef
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string Tier { get; set; } = "player";
    public string Start { get; set; } = "search";
    public string[] From { get; set; } = [];
    public int Legs { get; set; } = 1;
    public double Chance { get; set; }
    public int Min { get; set; }
    public int Max { get; set; }
    public bool Keepsake { get; set; } = false;
    public string[] Sites { get; set; } = [];       // empty: the target is a system
    public string Anchor { get; set; } = "start";
    public int Range { get; set; }
    public string Clue { get; set; } = "";
    public HuntGood[] Goods { get; set; } = [];
    public int Picks { get; set; } = 1;
    public string Reveal { get; set; } = "";
    public double Bait { get; set; }
    public string Flag { get; set; } = "";
    public string Finale { get; set; } = "";
    public bool Shrine { get; set; } = false;
    public string Needs { get; set; } = "";
    public int MaxOpen { get; set; } = 3;
    /// <summary>
    /// Any Tier text other than exactly "chapter" or "myth" falls to Player, including empty or
    /// differently cased text.
    /// </summary>
    public SecretTier TierCode => Tier switch { "chapter" => SecretTier.Chapter, "myth" => SecretTier.Myth, _ => SecretTier.Player };
    public bool SystemTarget => Sites.Length == 0;
}

/// <summary>A hunt's good pool row.</summary>
public sealed class HuntGood
{
    public string Good { get; set; } = "";
    /// <summary>
    /// Min and Max both default to 1.
    /// </summary>
    public double Min { get; set; } = 1;
    public double Max { get; set; } = 1;
}

/// <summary>An active hunt instance.</summary>
public sealed class HuntState
{
    public long Serial { get; set; }
    public string Hunt { get; set; } = "";
    public int Chapter { get; set; }
    public int StartSite { get; set; }              // origin site index
    public int Target { get; set; }                 // target site index
    public uint TargetSystem { get; set; }
    public int Leg { get; set; } = 1;
    public string End { get; set; } = "";
    public bool Bait { get; set; }
    public long Started { get; set; }
    public long Closed { get; set; }
    /// <summary>
    /// Closed stays 0 while the hunt runs, and any nonzero close time marks it finished.
    /// </summary>
    public bool Open => Closed == 0;
    /// <summary>
    /// Keys compare ordinally, so "Foo" and "foo" are separate variables.
    /// </summary>
    public Dictionary<string, string> Vars { get; set; } = new(StringComparer.Ordinal);
}
