using So.Catalog;

namespace So.Sim.Strategy;

/// <summary>A standing edge between two empires: opinion, its tick and the truce term.</summary>
public sealed class Relation
{
    public int A { get; set; }
    public int B { get; set; }
    public double Value { get; set; }
    public long Tick { get; set; }
    public long TruceUntil { get; set; }
}

/// <summary>
/// The two sides are not interchangeable. Score, Goal, StartA/StartB, TakenA/TakenB and
/// FirstA/FirstB are all read from A's or B's side, so swapping A and B flips their meaning.
/// </summary>
public sealed class War
{
    public int A { get; set; }
    public int B { get; set; }
    public long Start { get; set; }
    /// <summary>
    /// For example, -3 means B is ahead by three.
    /// </summary>
    public int Score { get; set; }              // positive favours A
    public bool Coalition { get; set; }
    public double StartA { get; set; }
    public double StartB { get; set; }
    public int TakenA { get; set; }
    public int TakenB { get; set; }             // by A's hand and by B's
    public List<int> Goal { get; set; } = new(); // A's standing aims in the war
    public string Reason { get; set; } = "";     // how the war began, frozen for the news when it ends
    public int JoinedFor { get; set; } = -1;
    public int FirstA { get; set; } = -1;
    public int FirstB { get; set; } = -1;        // each side's first take of the war
    /// <summary>
    /// Starts at -1000 so a gap measured from it at tick zero already reads 1000.
    /// </summary>
    public long LastNews { get; set; } = -1000;
}

public sealed class Pact
{
    public int A { get; set; }
    public int B { get; set; }
    public PactKind Kind { get; set; }
    public long Since { get; set; }
    public string Reason { get; set; } = "";
}

public sealed class Rebellion
{
    public int Id { get; set; }
    public int Civ { get; set; }
    public int Seat { get; set; }
    public long Start { get; set; }
    public double Momentum { get; set; }
    public List<int> Members { get; set; } = new();
}

/// <summary>One news line.</summary>
public sealed class NewsItem
{
    public long Id { get; set; }
    public long Tick { get; set; }
    public NewsKind Kind { get; set; }
    public int CivA { get; set; } = -1;
    public int CivB { get; set; } = -1;
    public int System { get; set; } = -1;
    public string Text { get; set; } = "";
}
