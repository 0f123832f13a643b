using So.Sim.Net;

namespace So.Sim.Licences;

// A coarse class read, not a ship-class taxonomy.
public enum HullFamily : byte { None, Warship, Industrial, Freight, Explorer }
