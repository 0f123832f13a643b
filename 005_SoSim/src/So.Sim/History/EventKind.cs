/*
 * Thirty history event kinds with implicit values 0 to 29, so inserting one in the middle shifts
 * every later value by one.
 */
namespace So.Sim.History;

public enum EventKind : byte { Emergence, StageUp, FirstOrbit, JumpInsight, Claim, Settle, Contact, War, Battle, ColonyLost, Collapse, Extinction, Diaspora, Absorption, Rule, Monument, Probe, Catastrophe, HumanContact, Peace, Raid, BorderFall, Subjugation, Treaty, Truce, NaturalMotif, MoverLaunch, Supernova, GammaBurst, CometStorm }
