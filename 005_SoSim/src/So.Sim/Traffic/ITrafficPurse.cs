using So.Sim.Economy;

namespace So.Sim.Traffic;

/// <summary>The civs' purses NPC trade is paid from: who holds a system, what a civ can pay, and the
/// credits and goods a sale moves between two civs. The strategic layer fills it.</summary>
public interface ITrafficPurse
{
    /// <summary>The civ whose treasury a system's trade goes through, or -1.</summary>
    int CivAt(uint system);

    /// <summary>What a civ holds, 0 for none.</summary>
    long Treasury(int civ);

    /// <summary>Moves credits from one civ to another, no more than the payer holds; returns what moved.</summary>
    long Pay(int fromCiv, int toCiv, long credits);

    /// <summary>Burns credits from a civ; returns what was spent.</summary>
    long Spend(int civ, long credits);

    /// <summary>Moves tonnes of a commodity from one civ's stock to another's.</summary>
    void Goods(int fromCiv, int toCiv, Commodity commodity, double tonnes);
}
