namespace So.Sim.Strategy;

/// <summary>One standing contract a government's procurement desk opened when its pull on a
/// good went unmet.</summary>
public sealed class CivOrder
{
    public Guid Id { get; set; }
    public int Civ { get; set; }
    public int System { get; set; }
    public int Group { get; set; }
    public int Tier { get; set; }
    public int TierGap { get; set; }
    public string Item { get; set; } = "";
    public bool Crisis { get; set; }             // opened under a real emergency rather than routine procurement
    public double Quantity { get; set; }
    public double Reserved { get; set; }
    public double Posted { get; set; }
    /// <summary>
    /// The cast to double comes before the division, so a Price of 150 against a Reference of 100
    /// gives 1.5, not 1. A Reference of zero or below gives 1.0 instead of infinity.
    /// </summary>
    public double Premium => Reference > 0 ? (double)Price / Reference : 1.0;
    public long Price { get; set; }              // credits per tonne offered
    public long Opening { get; set; }
    public long Ceiling { get; set; }
    /// <summary>
    /// Premium divides by this, so zero or negative means no premium.
    /// </summary>
    public long Reference { get; set; }
    public long Escrow { get; set; }
    public long ReservedCredits { get; set; }
    public long HaulBudget { get; set; }
    public long PostedTick { get; set; }         // when the banner went up
    public long Ends { get; set; }               // past this tick the banner comes down
    public double FilledByPlayers { get; set; }  // tonnes loaded by players
    public double FilledByNpcs { get; set; }     // tonnes hauled by NPCs
}
