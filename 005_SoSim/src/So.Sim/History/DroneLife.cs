using So.Catalog;

namespace So.Sim.History;

// Where a drone sits and on which layer.
public readonly record struct DroneSite(Vec2 At, DroneLayer Layer);
