/*
 * Module sizes rise from S at zero to XXL at four, so numeric comparison follows size.
 */
namespace So.Sim.Fitting;

public enum ModuleSize : byte { S, M, L, XL, XXL }
