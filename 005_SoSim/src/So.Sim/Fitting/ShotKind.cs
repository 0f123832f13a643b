/*
 * Ten shot kinds stored in a byte; Slug is the zero value.
 */
namespace So.Sim.Fitting;

public enum ShotKind : byte { Slug, Bolt, Rocket, Missile, Mine, Torpedo, Laser, Quantum, Bomb, MicroMissile }
