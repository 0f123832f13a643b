/*
 * Maturity rises from Young at zero to Old, so numeric order follows age.
 */
namespace So.Sim.Science;

public enum Maturity : byte { Young, Mature, Old }
