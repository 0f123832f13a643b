namespace So.Sim.Fleet;

// Which goods a colony upkeep voyage carries.
public enum ColonyGoods : byte { None, Upkeep, Terraform, Rigs }
