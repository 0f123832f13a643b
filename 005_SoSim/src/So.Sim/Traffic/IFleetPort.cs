using So.Sim.Fleet;
using So.Sim.Mining;

namespace So.Sim.Traffic;

/// <summary>
/// What traffic needs of a place to trade at.
/// </summary>
public interface IFleetPort
{
    /// <summary>Whether this one is logged in.</summary>
    bool OwnerOnline(Guid owner) => true;
    /// <summary>The owner's risk view.</summary>
    RiskView View(Guid owner);
    /// <summary>To a station or warehouse's cargo. What was taken.</summary>
    double Unload(Worker w, uint system, uint body, string item, double tonnes);
    /// <summary>From a station or warehouse's cargo, at most max. What was put into the ship.</summary>
    double Load(Worker w, uint system, uint body, string item, double max);
    /// <summary>Whether this ship may sell.</summary>
    bool MaySell(Worker w);
    /// <summary>Buys up to max tonnes here at or under maxPrice. 0 = none.</summary>
    double Buy(Worker w, uint system, uint body, string item, double max, long maxPrice) => 0;
    /// <summary>Takes units of fuel and their cost, if the account has it.</summary>
    bool BuyFuel(Worker w, uint system, uint body, double units, long cost);
    /// <summary>Records a sale of tonnes of item for credits.</summary>
    void Sold(Worker w, uint system, uint body, string item, double tonnes, long credits);
    /// <summary>How many pilots are in a system.</summary>
    int PilotsIn(uint system);
    /// <summary>Pays for repair. False if it can't.</summary>
    bool PayRepair(Worker w, uint system, uint body, long cost) => true;
    /// <summary>Delivers to a colony. What was delivered.</summary>
    double ToColony(Worker w, uint system, uint body, string item, double quantity) => 0;
    /// <summary>What a colony needs of item; 0 where it needs none.</summary>
    double ColonyNeed(Worker w, uint system, uint body, string item, ColonyGoods goods) => 0;
    /// <summary>The item a colony is shortest of, or null.</summary>
    string? NeediestItem(Worker w, uint system, uint body, ColonyGoods goods, uint fromSystem, uint fromBody)
        => null;
    /// <summary>Where a colony is shortest of item, or null.</summary>
    (uint SystemId, uint BodyId)? NeediestWorld(Worker w, string item, ColonyGoods goods) => null;
    /// <summary>A field's deposit left: -1 if there is none.</summary>
    double LodeLeft(Worker w, uint system, int field) => -1;
    /// <summary>Takes tonnes from a field, and hands back what was taken.</summary>
    OreHold LodeTake(Worker w, uint system, int field, double tonnes, bool richestFirst) => default;
    /// <summary>The lode site with this number, or null.</summary>
    LodeSite? LodeSiteOf(Worker w, uint system, int number) => null;
}
